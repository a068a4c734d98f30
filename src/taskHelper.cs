/*
 * Terminal cheat commands for campaign files. Each command reads its arguments from a split
 * command line (args[0] is the command) and writes feedback to the terminal. Loading and saving
 * share the currentFileName field. Load runs as a coroutine with a fixed 15-second wait. Save
 * hashes the entity and player sections into the serialized state and writes it to that name. The
 * batch commands loop over a hard-coded list of campaign files, and for each file they load it,
 * wait, change a resource, save the player state and save the file. InitTaskHelper must run first,
 * because it builds that list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using JsonFx.Json;

// taskHelper
// Purpose: assist in writing new cheats that require a string to parse something and then MonoBehaviour operations

public class TaskHelper : MonoBehaviour 
	{
	#region Variables

	public Main main;
	public Terminal terminal;
	public TerminalHelper terminalHelper;
	
	#endregion
	
	
	#region MonoBehaviour operations
	
	void Start () 
		{
		
		}
	#endregion
	
	#region Initiation
	/// <summary>
	/// TerminalHelper calls this during its own init. It builds campaignFileList, so both batch
	/// commands need it to have run first.
	/// </summary>
	public void InitTaskHelper(TerminalHelper _terminalHelper)
		{
		
		this.terminalHelper = _terminalHelper;
		
		// get handle to main
		main = Main.GetInstance();
		
		InitCampaignFileList();
		currentFileName = string.Empty;
				
		}
	
	#endregion
	
	#region Core

	#endregion

	#region One Time Tasks
	#endregion
	
	#region Coroutines
	/// <summary>
	/// This overload takes an already running Coroutine and yields on it inside a new coroutine, so
	/// the wrapper ends when the given one does.
	/// </summary>
	public void StartCoroutine(Coroutine coroutine)
	{
		base.StartCoroutine(WaitForCoroutine(coroutine));
	}

	private IEnumerator WaitForCoroutine(Coroutine coroutine)
	{
		yield return coroutine;
	}

	private List<string> campaignFileList;
	private string currentFileName;

	/// <summary>
	/// Expects "NAME all RESOURCE AMOUNT"; see SetResources.
	/// </summary>
	public void SetCampaignResources(Terminal terminal, string[] args)
	{
		base.StartCoroutine (SetResources (terminal, args));

	}

	public void SetRandomTradeGood(Terminal terminal, string[] args)
	{
		base.StartCoroutine (SetTradeGoods (terminal, args));
	}

	// The level builder's commands (RandomLevelBuilder): loadfile NAME and savefile NAME go through LoadFile and
	// SaveFile below; setlevel TYPE LEVEL sets every entity of a type to a level.
	public void LoadFile(Terminal terminal, string[] args)
	{
		// Expects exactly the command and a file name.
		if (args.Length != 2)
		{
			terminal.AddString("Incorrect params passed to loadfile", "FF0000");
			return;
		}
		currentFileName = args[1];
		// StartCoroutine runs the iterator up to its first yield at once. The load and the editor
		// refresh have therefore happened before "Loaded" is printed, and only the 15-second wait
		// is still running.
		base.StartCoroutine(LoadFile());
		terminal.AddString("Loaded " + args[1], string.Empty);
	}

	public void SaveFile(Terminal terminal, string[] args)
	{
		if (args.Length != 2)
		{
			terminal.AddString("Incorrect params passed to savefile", "FF0000");
			return;
		}
		currentFileName = args[1];
		SaveFile();
		terminal.AddString("Saved " + args[1], string.Empty);
	}

	public void SetLevel(Terminal terminal, string[] args)
	{
		int level;
		// When there are not exactly three args, the type becomes NULL. The || then short-circuits
		// before args[2] is read, so short input cannot index out of range. An unknown type name
		// also gives NULL.
		TagEnum type = args.Length == 3 ? Tag.GetTagFromString(args[1]) : TagEnum.NULL;
		if (type == TagEnum.NULL || !int.TryParse(args[2], out level))
		{
			terminal.AddString("Incorrect params passed to setlevel", "FF0000");
			return;
		}
		// Every entity carrying the type tag is changed, and the reply reports how many there
		// were.
		List<EntityController> entities = main.tagQuery.Get(type);
		foreach (EntityController entity in entities)
			entity.SetLevel(level);
		terminal.AddString("Set " + entities.Count + " " + args[1] + " to level " + level, string.Empty);
	}

	/// <summary>
	/// args: [1] campaign name ("all" only), [2] amount. int.Parse throws on text that isn't a
	/// number.
	/// </summary>
	IEnumerator SetTradeGoods (Terminal terminal, string[] args) {

		int tradeGoodAmount = 0;
		// Starting at 3, a value that is already excluded, means the first file picks freely from
		// 1, 4, 5 and 6.
		int previousTradeGood = 3;
		
		if (args.Length != 3) 
		{
			terminal.AddString("Incorrect params passed to add", "FF0000");
			yield break;
		}
		
		string campaignName = args[1];
		tradeGoodAmount = int.Parse(args[2]);
		
		switch (campaignName)
		{
			case "all":
				if(tradeGoodAmount >= 0)
				{
					// Files are processed in list order. currentFileName is shared, so a loadfile
					// or savefile typed during this loop changes which file later saves write to.
					for(int i = 0; i < campaignFileList.Count; i++)
					{
						currentFileName = campaignFileList[i];
						base.StartCoroutine(LoadFile());
						// The 16-second wait is longer than the 15 seconds LoadFile waits after
						// loading, so the resource change is applied after the load coroutine has
						// finished.
						yield return new WaitForSeconds(16.0f);
						int tradeGood = Random.Range(1, 7);
						// Random.Range with ints excludes the upper bound, so this gives 1 to 6.
						// Values 2 and 3 and the previous file's value are rejected. After a file
						// that got 4, for example, only 1, 5 or 6 can follow.
						while(tradeGood == 2 || tradeGood == 3 || tradeGood == previousTradeGood)
						{
							tradeGood = Random.Range(1, 7);
						}

						if(campaignFileList[i] == "stoneCampaign_011" || campaignFileList[i] == "bronzeCampaign_011" ||
							campaignFileList[i] == "ironCampaign_012" || campaignFileList[i] == "classicalCampaign_014")
						{
							// These four files always get type 3. previousTradeGood then becomes
							// 3, which the rule already excludes, so the next file again picks
							// from four values.
							tradeGood = 3;
						}

						previousTradeGood = tradeGood;

						// For example, tradeGood 5 gives "collectible_type5". An unknown name
						// resolves to TagEnum.NULL.
						var collectibleName = "collectible_type" + tradeGood.ToString();
						Debug.Log(currentFileName + " Gets " + tradeGoodAmount + " of " + collectibleName);
						main.pm.DebugSetResource(Tag.GetTagFromString(collectibleName), tradeGoodAmount);
						Main.GetInstance().SavePlayerState();
						
						yield return new WaitForSeconds(1.0f);
						
						// currentFileName still holds this loop's campaign file, so the modified
						// state is written back over that file.
						SaveFile();
					}
				}
				break;
				
			default:
				Debug.Log("Didn't provide the right campaign name parameter");
				break;
		}
		
		Debug.Log("Finished setting random trade good");
	}

	// Set resources needed for a specific campaign file
	// Args are: campaign name, resource type, and amount of resources
	// all will modify all the campaign levels
	//
	// ie. campaign all gold 50000
	private IEnumerator SetResources (Terminal terminal, string[] args)
	{
		if (args.Length != 4) 
		{
			terminal.AddString("Incorrect params passed to add", "FF0000");
			yield break;
		}
		
		string campaignName = args[1];
		string resourceName = args[2];
		
		switch (campaignName)
		{
			case "all":
				// Amount is parsed only for "all", and int.Parse throws on non-numeric text. A
				// negative amount makes the command do nothing, without any message.
				int resourceAmount = int.Parse(args[3]);
				if(resourceAmount >= 0)
				{
					for(int i = 0; i < campaignFileList.Count; i++)
					{
						currentFileName = campaignFileList[i];
						base.StartCoroutine(LoadFile());
						yield return new WaitForSeconds(16.0f);
						// The resource is set to the amount in each file in the list; the amount
						// is not added to what is already there.
						main.pm.DebugSetResource(Tag.GetTagFromString(resourceName), resourceAmount);
						Main.GetInstance().SavePlayerState();
						
						yield return new WaitForSeconds(1.0f);
						
						SaveFile();
					}
				}
				break;
				
			default:
				Debug.Log("Didn't do anything to the files");
				break;
		}
	
	}
	
	private IEnumerator LoadFile()
	{
		// Only a null name skips the load. The editor refresh and the 15-second wait run in every
		// case.
		if(currentFileName != null)
		{
			Main.GetInstance().LoadEntireGameStateByFile(currentFileName);
		}
		WinMgr.GetInstance().RefreshWorldEditor();
		yield return new WaitForSeconds(15.0f);
	}
	
	private void SaveFile()
	{
		// A null or empty name writes nothing and only logs.
		if(currentFileName != null && currentFileName != string.Empty)
		{
			if(currentFileName == "startingmap")
			{
				// This static flag is set here for "startingmap" and is not cleared in this
				// method.
				Main.forceLevelZeroToOneOnSave = true;
				Debug.Log("FORCING ZERO TO ONE");
			}

			main.GetSaveData((object saveData) =>
				 {
				Dictionary<string,object> gameState = saveData as Dictionary<string, object>;
				// The indexer throws KeyNotFoundException if the save data lacks "entities" or
				// "player".
				object entitiesOriginal = gameState["entities"];
				object playerOriginal = gameState["player"];
				
				string entityHash;
				int entityHashSize;
				// Hashes are taken over the ToString text of each section.
				Util.GetHashForFile(entitiesOriginal.ToString(), out entityHash, out entityHashSize);
				
				string playerHash;
				int playerHashSize;
				Util.GetHashForFile(playerOriginal.ToString(), out playerHash, out playerHashSize);

				// Different header file keys that aren't really obvious
				gameState["a"] = entityHash;
				gameState["b"] = entityHashSize;
				gameState["c"] = playerHash;
				gameState["d"] = playerHashSize;
				
				// Serialization happens after the four header keys are added, so each hash covers
				// its section but not the other header values.
				string newSave = JsonWriter.Serialize(gameState);
				
				Util.saveToFile(newSave, currentFileName);
			});
		}else{
			Debug.Log("Didn't have a proper file name");
		}
	}
	
	// Put the campaign start file names into a list so my set resources function knows which ones to modify
	// Yeah it's not dynamic... at all
	private void InitCampaignFileList()
	{
		// List order is the processing order of both batch commands. The trade-good rule that
		// excludes the previous value depends on this order.
		campaignFileList = new List<string>();
		
		// stone campaigns
		campaignFileList.Add ("stoneCampaign_001");
		campaignFileList.Add ("stoneCampaign_002");
		campaignFileList.Add ("stoneCampaign_003");
		campaignFileList.Add ("stoneCampaign_004");
		campaignFileList.Add ("stoneCampaign_005");
		campaignFileList.Add ("stoneCampaign_006");
		campaignFileList.Add ("stoneCampaign_007");
		campaignFileList.Add ("stoneCampaign_008");
		campaignFileList.Add ("stoneCampaign_009");
		campaignFileList.Add ("stoneCampaign_010");
		campaignFileList.Add ("stoneCampaign_011");

		// bronze campaigns
		campaignFileList.Add ("bronzeCampaign_002");
		campaignFileList.Add ("bronzeCampaign_003");
		campaignFileList.Add ("bronzeCampaign_004");
		campaignFileList.Add ("bronzeCampaign_005");
		campaignFileList.Add ("bronzeCampaign_006");
		campaignFileList.Add ("bronzeCampaign_007");
		campaignFileList.Add ("bronzeCampaign_008");
		campaignFileList.Add ("bronzeCampaign_009");
		campaignFileList.Add ("bronzeCampaign_010");
		campaignFileList.Add ("bronzeCampaign_011");
		campaignFileList.Add ("bronzeCampaign_012");
		campaignFileList.Add ("bronzeCampaign_013");

		// iron campaigns
		campaignFileList.Add ("ironCampaign_002");
		campaignFileList.Add ("ironCampaign_003");
		campaignFileList.Add ("ironCampaign_004");
		campaignFileList.Add ("ironCampaign_005");
		campaignFileList.Add ("ironCampaign_006");
		campaignFileList.Add ("ironCampaign_007");
		campaignFileList.Add ("ironCampaign_008");
		campaignFileList.Add ("ironCampaign_009");
		campaignFileList.Add ("ironCampaign_010");
		campaignFileList.Add ("ironCampaign_011");
		campaignFileList.Add ("ironCampaign_012");
		campaignFileList.Add ("ironCampaign_013");

		// classical campaigns
		campaignFileList.Add ("classicalCampaign_002");
		campaignFileList.Add ("classicalCampaign_003");
		campaignFileList.Add ("classicalCampaign_004");
		campaignFileList.Add ("classicalCampaign_005");
		campaignFileList.Add ("classicalCampaign_006");
		campaignFileList.Add ("classicalCampaign_007");
		campaignFileList.Add ("classicalCampaign_008");
		campaignFileList.Add ("classicalCampaign_009");
		campaignFileList.Add ("classicalCampaign_010");
		campaignFileList.Add ("classicalCampaign_011");
		campaignFileList.Add ("classicalCampaign_012");
		campaignFileList.Add ("classicalCampaign_013");
		campaignFileList.Add ("classicalCampaign_014");

	}
	
	#endregion
	
	#region Getters
	
	#endregion
	
	#region Setters
	
	#endregion
		
	}
