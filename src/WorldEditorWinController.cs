/*
 * Builds and runs the world editor palette. Start creates one slot for each entity config that has
 * a matching helper config and files it under one of five category strings. It then wires the tabs
 * and the close button and shows the buildings tab and the current resources. SelectCategory shows
 * only the slots whose category matches and sizes the grid. The Set methods read UIInput.current,
 * so they only work as input callbacks; each overwrites a player stat or the level used when
 * placing objects.
 */
using UnityEngine;
using System.Collections.Generic;

public class WorldEditorWinController : MonoBehaviour 
{
	public const string BUILDINGS 	= "buildings";
	public const string UNITS 		= "units";
	public const string GOODIES		= "goodies";
	public const string DEBRIS 		= "debris";
	public const string EXPANSIONS	= "expansions";
	
	public GameObject		editorSlotContainer;
	public GameObject 		editorSlot;
	public UIScrollView		scrollView;
	
	public GameObject 		closeButton;
	public GameObject 		buildingsTab;
	public GameObject 		unitsTab;
	public GameObject 		goodiesTab;
	public GameObject 		debrisTab;
	public GameObject 		expansionsTab;
	
	public GameObject 		buildingsSelectedSprite;
	public GameObject 		unitsSelectedSprite;
	public GameObject 		goodiesSelectedSprite;
	public GameObject 		debrisSelectedSprite;
	public GameObject 		expansionsSelectedSprite;
	
	/// <summary>
	/// Every slot created in Start, in creation order. SelectCategory and ResetSelected walk this
	/// list rather than the container's children.
	/// </summary>
	List<WorldEditorSlotController> m_slotControllers = new List<WorldEditorSlotController>();
	
	string m_category;
	
	public UILabel goldInput;
	public UILabel foodInput;
	public UILabel crownsInput;
	public UILabel levelInput;
	/// <summary>
	/// Level passed to GameInput for newly placed objects. It starts at 1 and changes only through
	/// SetLevel.
	/// </summary>
	int m_level;
	
	// Use this for initialization
	public void Start () 
	{	
		NGUITools.SetActive(editorSlot, false);
		
		foreach(EntityConfig value in Main.gameConfig.entities.Values)
		{
			EntityConfig e = value;
			if(e!=null)
			{				
				string category = string.Empty;
				
				// Later checks override earlier ones, so the precedence is expansions, then
				// debris, goodies, units and buildings. An entity with both a building and an
				// expansion helper is filed under expansions.
				if(e.buildingHelperConfig!=null) 	category = BUILDINGS;
				if(e.troopHelperConfig!=null)		category = UNITS;	
				
				if(e.goldMineHelperConfig!=null || e.goodyHutHelperConfig != null || e.goodyCampHelperConfig != null ||
					e.huntableHelperConfig != null)		
				{
					category = GOODIES;
				}
				
				if(e.debrisHelperConfig!=null || e.decorationHelperConfig != null || e.gatherableHelperConfig != null)	
				{
					category = DEBRIS;	
				}
				
				if(e.expansionHelperConfig != null)	category = EXPANSIONS;							
					
				// Entities with none of these helper configs get no slot.
				if(category != string.Empty)
				{
					GameObject t = NGUITools.AddChild(editorSlotContainer, editorSlot);			
					t.name = e.tag.ToString();
					t.GetComponent<WorldEditorSlotController>().init(e.tag.ToString(), category);	
					m_slotControllers.Add(t.GetComponent<WorldEditorSlotController>());
					
					NGUITools.SetActive(t, true);
				}
			}
		}
		
		// 20 per line is only a first layout; the SelectCategory call at the end of Start
		// recomputes it.
		editorSlotContainer.GetComponent<UIGrid>().maxPerLine = 20;
		editorSlotContainer.GetComponent<UIGrid>().repositionNow = true;
		
		m_level = 1;
		Main.GetInstance().GameInput.SetObjectLevel(m_level);
		
		UIEventListener.Get(closeButton).onClick += (go)=>{
			WinMgr.GetInstance().ToggleWorldEditor();
			Main.GetInstance().GameInput.ToggleCreateSelectedMode(false);
		};
		
		UIEventListener.Get(buildingsTab).onClick += (go)=>{
			SelectCategory(BUILDINGS);
		};
		
		UIEventListener.Get(unitsTab).onClick += (go)=>{
			SelectCategory(UNITS);
		};
		
		UIEventListener.Get(goodiesTab).onClick += (go)=>{
			SelectCategory(GOODIES);
		};
		
		UIEventListener.Get(debrisTab).onClick += (go)=>{
			SelectCategory(DEBRIS);
		};
		
		UIEventListener.Get(expansionsTab).onClick += (go)=>{
			SelectCategory(EXPANSIONS);
		};
		
		SelectCategory(BUILDINGS);
		UpdateUI();
	}
	
	public void UpdateUI()
	{
		goldInput.text = Main.GetInstance().pm.GetTotalStat(TagEnum.GOLD).ToString();
		foodInput.text = Main.GetInstance().pm.GetTotalStat(TagEnum.FOOD).ToString();
		crownsInput.text = Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS).ToString();
		levelInput.text = m_level.ToString();
	}
	
	public void SetFood()
	{
		// Sets food to the typed amount by removing the whole current total and then adding the
		// new value. With 1200 held and 500 typed, 1200 is subtracted and 500 added, leaving 500.
		// Non-numeric text makes int.Parse throw before either call, so the stat stays unchanged.
		int foodAmt = int.Parse(UIInput.current.value);
		int totalFood = Main.GetInstance().pm.GetTotalStat(TagEnum.FOOD);
		
		Main.GetInstance().pm.SimSubtract(TagEnum.FOOD, totalFood);
		Main.GetInstance().pm.SimAdd(TagEnum.FOOD, foodAmt);
	}
	
	public void SetGold()
	{
		int goldAmt = int.Parse(UIInput.current.value);
		int totalGold = Main.GetInstance().pm.GetTotalStat(TagEnum.GOLD);
		
		Main.GetInstance().pm.SimSubtract(TagEnum.GOLD, totalGold);
		Main.GetInstance().pm.SimAdd(TagEnum.GOLD, goldAmt);
	}
	
	public void SetCrowns()
	{
		// Same overwrite as SetFood, applied to gems, which the crowns field displays.
		int goldAmt = int.Parse(UIInput.current.value);
		int totalGold = Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
		
		Main.GetInstance().pm.SimSubtract(TagEnum.GEMS, totalGold);
		Main.GetInstance().pm.SimAdd(TagEnum.GEMS, goldAmt);
	}
	
	public void SetLevel()
	{		
		// As with the other setters, non-numeric input throws here and leaves the level unchanged.
		m_level = int.Parse(UIInput.current.value);
		Main.GetInstance().GameInput.SetObjectLevel(m_level);
	}
	
	public int GetLevel()
	{
		return m_level;
	}
	
	public void SelectCategory(string category)
	{
		// The scroll is reset first so that the new tab's list starts at its top.
		scrollView.ResetPosition();
		
		buildingsSelectedSprite.SetActive(false);
		unitsSelectedSprite.SetActive(false);
		goodiesSelectedSprite.SetActive(false);
		debrisSelectedSprite.SetActive(false);
		expansionsSelectedSprite.SetActive(false);
		
		m_category = category;
		
		// A category outside the five constants leaves every marker hidden, and the loop below
		// then hides every slot.
		switch(m_category)
		{
		case BUILDINGS:
			buildingsSelectedSprite.SetActive(true);
			break;
		case UNITS:
			unitsSelectedSprite.SetActive(true);
			break;
		case GOODIES:
			goodiesSelectedSprite.SetActive(true);
			break;
		case DEBRIS:
			debrisSelectedSprite.SetActive(true);
			break;
		case EXPANSIONS:
			expansionsSelectedSprite.SetActive(true);
			break;
		}
		
		int count = 0;
			
		foreach(WorldEditorSlotController slotController in m_slotControllers)
		{
			if(slotController.GetCategory() == m_category)
			{
				count++;
				slotController.gameObject.SetActive(true);
			}
			else
			{
				slotController.gameObject.SetActive(false);
			}
		}
		
		// Rows are sized to fill two lines, but never fewer than 8 per line. 30 slots give 15 per
		// line; 9 slots give 8; 5 slots give 8 on a single line.
		editorSlotContainer.GetComponent<UIGrid>().maxPerLine = Mathf.Max(8, (count+1)/2);
		editorSlotContainer.GetComponent<UIGrid>().repositionNow = true;
	}
	
	public void ResetSelected()
	{
		// Called from a slot's click handler to clear every title highlight before the clicked
		// slot highlights itself.
		foreach(WorldEditorSlotController slotController in m_slotControllers)
		{
			slotController.ResetSelected();
		}
	}
}
