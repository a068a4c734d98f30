/*
 * Sets up the debug terminal and connects its helper components. InitTerminal stores the Terminal,
 * initializes it, activates its object, initializes the TaskHelper on the same GameObject and
 * fills a table of named device resolutions. The remaining public methods pass straight through to
 * the Terminal. MemFlood creates entities in bulk and keeps them in a static list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Random = UnityEngine.Random;

// terminalHelper
// Purpose: contains methods meant to extend Terminal. Also acts as a database of saved strings that you can call through by name

public class TerminalHelper : MonoBehaviour 
	{
	#region Variables
	public Main main;
	public Terminal terminal;
	
	private Dictionary<string, KeyValuePair<int, int>> m_deviceResolutions;

	private GameObject m_pathObject;

	#region playAreaVariables
	private bool m_playAreaShow = false;
	#endregion

	/// <summary>
	/// The x and y values lay out a 3x3 grid of directions. Q is (-100, 100), up and left; W is
	/// straight up; C is (100, -100), down and right. All zoom speeds are zero.
	/// </summary>
	public const float Q_X_SPEED = -100.0f;
	public const float Q_Y_SPEED = 100.0f;
	public const float Q_ZOOM_SPEED = 0;
	
	public const float W_X_SPEED = 0;
	public const float W_Y_SPEED = 100.0f;
	public const float W_ZOOM_SPEED = 0;
	
	public const float E_X_SPEED = 100.0f;
	public const float E_Y_SPEED = 100.0f;
	public const float E_ZOOM_SPEED = 0;
	
	public const float A_X_SPEED = -100.0f;
	public const float A_Y_SPEED = 0;
	public const float A_ZOOM_SPEED = 0;
	
	public const float D_X_SPEED = 100.0f;
	public const float D_Y_SPEED = 0;
	public const float D_ZOOM_SPEED = 0;
	
	public const float Z_X_SPEED = -100.0f;
	public const float Z_Y_SPEED = -100.0f;
	public const float Z_ZOOM_SPEED = 0;
	
	public const float X_X_SPEED = 0;
	public const float X_Y_SPEED = -100.0f;
	public const float X_ZOOM_SPEED = 0;
	
	public const float C_X_SPEED = 100.0f;
	public const float C_Y_SPEED = -100.0f;
	public const float C_ZOOM_SPEED = 0;

	// Task helper to get object data, or messing with team materials
	private TaskHelper m_taskHelper;
	private RandomLevelBuilder m_randomLevelBuilder;

	/// <summary>
	/// Static, so entities created by MemFlood stay referenced across instances. Nothing in this
	/// class removes them.
	/// </summary>
	public static List<EntityController> memFloodList = new List<EntityController>();

	#endregion
	
	#region MonoBehaviour operations
	
	void Start () 
  		{

		}
	#endregion
	
	#region Terminal Setup and Misc. Features
	public void ExecuteTerminalCommand(string command)
		{
		terminal.ExecuteCommand(command);
		}
	
	public bool IsTerminalOpen()
	{
		return terminal.IsOpen();
	}
	
	public void OpenTerminal()
	{
		terminal.Open();
	}
	
	public void CloseTerminal()
	{
		terminal.Close();
	}
	
	/// <summary>
	/// The order matters: terminal is set before Init, and the TaskHelper component must already be
	/// on the terminal's GameObject, or GetComponent returns null and the init call throws.
	/// </summary>
	public void InitTerminal(Terminal terminal)
		{
		this.terminal = terminal;
		
		terminal.Init();
		
		// get handle to main
		main = Main.GetInstance();
		
		// activate self
		terminal.gameObject.SetActive(true);
		
		// get component that assists in adding new cheat functionality
		m_taskHelper = terminal.gameObject.GetComponent<TaskHelper>();
		m_taskHelper.InitTaskHelper(this);

		// Each value is a width and height pair in pixels, keyed by a short device name.
		m_deviceResolutions = new Dictionary<string, KeyValuePair<int, int>>
			{
				{"ipad", new KeyValuePair<int, int>(1024, 768)},  //iPad 1
				{"ipad2", new KeyValuePair<int, int>(1024, 768)}, //iPad 2 (aka iPad Mini)
				{"ipad3", new KeyValuePair<int, int>(2048, 1536)}, //iPad 3 - 4
				{"iphone4", new KeyValuePair<int, int>(960, 640)}, //iPhone 4 - 4S
				{"iphone5", new KeyValuePair<int, int>(1136, 640)}, //iPhone 5C
			};
		}

	/// <summary>
	/// Pauses for half a second whenever i is a multiple of 500, starting with the first entity.
	/// For num = 1200, the pauses fall at 0, 500 and 1000.
	/// </summary>
	private IEnumerator MemFlood(int num)
	{
		for(int i = 0; i < num; i++)
		{
			memFloodList.Add(GameObjectFactory.CreateEntityByConfig(TagEnum.gold_mine, Main.GetInstance().pm));
			if(i % 500 == 0)
			{
				yield return new WaitForSeconds(0.5f);
			}
		}
		GlobalMessage.Add("Flood done");
	}
	#endregion

	}
