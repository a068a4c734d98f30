/*
 * Runs the mercenary training window. Show rebuilds one recipe row per eligible recipe of the
 * given building and one cell per collectible, then animates the window in and fills the cap
 * labels. Next and back buttons, wired by a coroutine once troopMgr exists, cycle through the
 * castles, spell factories, barracks and mercenary camps collected by SetMercFactory. Targets with
 * a castle, spell factory or barracks tag are handed to their own training windows. UpdateUI
 * refreshes rows, cells, the cap label and the troop display, and relies on Show having set
 * m_tradeBuilding.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class MercWinController : MonoBehaviour
{
	public GameObject closeButton;
	public GameObject collectionRow;
	public UIGrid grid;
	public UILabel titleLabel;
	public UILabel bodyLabel;
	public UILabel capLabel;
	public UILabel yourGoodsLabel;
	public UILabel itemCapLabel;
	public UIScrollView scrollView;

	public GameObject displayTroopsWin;

	public GameObject nextButton;
	public GameObject backButton;

	/// <summary>
	/// Rebuilt by each InitRecipeList call. UpdateUI iterates it, so Show must run before UpdateUI.
	/// </summary>
	List<CollectionRowController> m_rowControllers;
	
	EntityController m_mercenaryCamp;

	/// <summary>
	/// Training buildings grouped in a fixed order: castle, spell factory, barracks, mercenary
	/// camp. m_currentFactoryIndex is the current camp's position, or -1 if the camp is not in the
	/// list.
	/// </summary>
	List<EntityController> m_troopFactories;
	int m_currentFactoryIndex;
	
	public UILabel itemBucketTitle;
	public UIGrid itemBucket;
	public GameObject itemCell;
	List<CollectionCellController> m_cellControllers;
	
	EntityController m_tradeBuilding;

	/// <summary>
	/// Init and Hide clear this flag, and Show returns at once while it is true.
	/// </summary>
	bool m_shown;
	
	/// <summary>
	/// Reparents the row and cell templates under this window and hides them; they serve only as
	/// sources for clones. The button wiring runs as a coroutine on Main, which is not stopped when
	/// this window's GameObject is deactivated.
	/// </summary>
	public void Init ()
	{
		Util.Parent(collectionRow.gameObject, this.gameObject);
		collectionRow.gameObject.SetActive(false);
		Util.Parent (itemCell.gameObject, this.gameObject);
		itemCell.gameObject.SetActive (false);
				
		WinMgr.ModalInitHelper (this.gameObject, closeButton, new Action(Main.GetInstance().ShowMainCameraRender));
		yourGoodsLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("collections_your_goods");
		bodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("trainmerc_hint");

		itemBucketTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("troops_current_army_label");

		m_shown = false;

		Main.GetInstance().StartCoroutine(_Init());
	}

	IEnumerator _Init() {
		// Waits one frame at a time until troopMgr exists, because the troop display Init at the
		// end needs it.
		while(Main.GetInstance().troopMgr == null) { yield return 0;}

		// init nav buttons 
		InputHandler nextIH = nextButton.AddComponent("InputHandler") as InputHandler;
		// Steps forward, wrapping from the last index to 0 and skipping upgrading factories.
		// Example: with 4 factories at index 3, the candidate is 0, and if 0 is upgrading, 1 is
		// tried. If the search lands back on the current index, nothing happens.
		nextIH.OnClickEventCallback += delegate () {
			DBG.AddEventHistory("train_mercs_next");
			// With fewer than two factories there is nowhere to move.
			if(m_troopFactories.Count < 2) {
				return;
			}
			
			int nextIndex = m_currentFactoryIndex < m_troopFactories.Count - 1 ? m_currentFactoryIndex + 1 : 0;
			while(m_troopFactories[nextIndex].IsUpgrading()) {
				nextIndex = nextIndex < m_troopFactories.Count - 1 ? nextIndex + 1 : 0;
			}
			
			if(nextIndex == m_currentFactoryIndex) {
				return;
			}
			if(m_troopFactories[nextIndex].GetTagComponent().HasTag(TagEnum.castle)) {
				WinMgr.GetInstance().HideMercWin();
				WinMgr.GetInstance().ShowTrainGeneral(m_troopFactories[nextIndex]);
			} else if(m_troopFactories[nextIndex].GetTagComponent().HasTag(TagEnum.spell_factory)) {
				WinMgr.GetInstance().HideMercWin();
				WinMgr.GetInstance().ShowTrainSpells(m_troopFactories[nextIndex]);
			} else if(m_troopFactories[nextIndex].GetTagComponent().HasTag(TagEnum.barracks)) {
				WinMgr.GetInstance().HideMercWin();
				WinMgr.GetInstance().ShowTrainTroops(m_troopFactories[nextIndex]);
			} else {
				// Any building without those three tags becomes the new camp in this same window.
				SetMercFactory(m_troopFactories[nextIndex]);
			}
		};

		InputHandler backIH = backButton.AddComponent("InputHandler") as InputHandler;
		// Mirrors next but steps backward, wrapping from 0 to the last index; with 4 factories at
		// index 0, the first candidate is 3.
		backIH.OnClickEventCallback += delegate() {
			DBG.AddEventHistory("train_mercs_back");
			if(m_troopFactories.Count < 2) {
				return;
			}
			
			int prevIndex = m_currentFactoryIndex > 0 ? m_currentFactoryIndex - 1 : m_troopFactories.Count - 1;
			while(m_troopFactories[prevIndex].IsUpgrading()) {
				prevIndex = prevIndex > 0 ? prevIndex - 1 : m_troopFactories.Count - 1;
			}
			
			if(prevIndex == m_currentFactoryIndex) {
				return;
			}
			
			if(m_troopFactories[prevIndex].GetTagComponent().HasTag(TagEnum.castle)) {
				WinMgr.GetInstance().HideMercWin();
				WinMgr.GetInstance().ShowTrainGeneral(m_troopFactories[prevIndex]);
			} else if(m_troopFactories[prevIndex].GetTagComponent().HasTag(TagEnum.spell_factory)) {
				WinMgr.GetInstance().HideMercWin();
				WinMgr.GetInstance().ShowTrainSpells(m_troopFactories[prevIndex]);
			} else if(m_troopFactories[prevIndex].GetTagComponent().HasTag(TagEnum.barracks)) {
				WinMgr.GetInstance().HideMercWin();
				WinMgr.GetInstance().ShowTrainTroops(m_troopFactories[prevIndex]);
			} else {
				SetMercFactory(m_troopFactories[prevIndex]);
			}
		};

		displayTroopsWin.GetComponent<DisplayTroopsWinController>().Init(Main.GetInstance().troopMgr);
		yield return 0;
	}

	/// <summary>
	/// Re-queries every group on each call, so the index is computed against the current set of
	/// buildings.
	/// </summary>
	public void SetMercFactory(EntityController mercenaryCamp) {
		m_mercenaryCamp = mercenaryCamp;
		m_troopFactories = new List<EntityController>();
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.castle));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.spell_factory));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.barracks));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.mercenary_camp));

		m_currentFactoryIndex = m_troopFactories.IndexOf(m_mercenaryCamp);
	}

	/// <summary>
	/// Keeps a recipe only if the building level is at or below maxLevel. Recipes whose first
	/// output is a SHIPMENT also need the level to be at least minLevel. Example: at level 3, a
	/// shipment recipe with min 2 and max 5 shows but one with min 4 does not, while a non-shipment
	/// recipe with max 5 shows regardless of minLevel.
	/// </summary>
	public void InitRecipeList(EntityController th)
	{
		grid.gameObject.SetActive(false);
		m_rowControllers = new List<CollectionRowController>();
		
		foreach (RecipeConfig recipe in th.GetRecipes().Values)
		{
			bool filterIn = false;
			int mplevel = th.GetLevel();
			if (mplevel <= recipe.maxLevel) {
				if (recipe.outputs.Count > 0 && recipe.outputs[0].type == TagEnum.SHIPMENT) {
					if(mplevel >= recipe.minLevel) {
						filterIn = true;
					} else {
						filterIn = false;
					}
				} else {
					filterIn = true;
				}
			}
			
			if (filterIn)
			{
				GameObject newRow = NGUITools.AddChild(grid.gameObject, collectionRow.gameObject);
				CollectionRowController rowController = newRow.GetComponent<CollectionRowController>();
				// Rows are named after their recipe, so the alphabetic sort below orders them by
				// recipe name.
				newRow.name = recipe.name;
				m_rowControllers.Add(rowController);
				rowController.Init(th, recipe, this);
			}
		}
		
		grid.sorting = UIGrid.Sorting.Alphabetic;
		grid.Reposition();
		grid.gameObject.SetActive(true);
	}

	/// <summary>
	/// Appends one cell per collectible in config order and never removes old ones; Show destroys
	/// itemBucket's children first.
	/// </summary>
	public void InitItems()
	{
		itemBucket.gameObject.SetActive(false);
		m_cellControllers = new List<CollectionCellController>();

		foreach (CollectibleConfig collectible in Main.gameConfig.collectibles)
		{			
			TagEnum cell = collectible.tag;
			
			GameObject newCell = NGUITools.AddChild(itemBucket.gameObject, itemCell.gameObject);
			CollectionCellController cellController = newCell.GetComponent<CollectionCellController>();
			m_cellControllers.Add(cellController);
			cellController.Init(cell);

		}
		
		itemBucket.Reposition();
		itemBucket.gameObject.SetActive(true);
	}

	public void UpdateUI()
	{
		foreach (CollectionRowController rowCtrlr in m_rowControllers)
		{
			rowCtrlr.UpdateUI();
		}

		foreach (CollectionCellController cellCtrlr in m_cellControllers)
		{
			cellCtrlr.UpdateUI();
		}

		// Only mercenary camps show a cap. Integer division drops partial blocks: with a block
		// size of 10, a population of 25 and a cap of 60 show as 2/6.
		if(m_tradeBuilding.GetTagComponent().HasTag(TagEnum.mercenary_camp)) {
			int mercPopulation = Main.GetInstance().troopMgr.GetTotalMercenaryPopulation() / GlobalVars.MercArmyBlockSize;
			int mercCap = m_tradeBuilding.GetMercenaryCap()  / GlobalVars.MercArmyBlockSize;

			capLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_merc_army_cap") + ": " + NumericFormatter.ToDelimitedString(mercPopulation) + "/" + NumericFormatter.ToDelimitedString(mercCap);
		}
		
		displayTroopsWin.GetComponent<DisplayTroopsWinController>().UpdateUI();
	}
	
	public void Hide()
	{
		m_shown = false;
		gameObject.SetActive(false);
	}

	/// <summary>
	/// InitRecipeList and InitItems only append, so old rows and cells are cleared first. The grid
	/// stays hidden until the open animation finishes, then it is shown and the scroll view is
	/// reset.
	/// </summary>
	public void Show(EntityController th)
	{
		if(m_shown) { 
			return;
		} else {
			m_shown = false;
		}

		m_tradeBuilding = th;
		ClearRows();
		Util.DestroyChildren(itemBucket.gameObject, true);
		InitRecipeList(m_tradeBuilding);
		InitItems();
		titleLabel.text = th.GetDisplayName();
		grid.gameObject.SetActive(false);

		WinMgr.GetInstance().SetActiveAnimated(gameObject, true, () => {
			grid.gameObject.SetActive(true);
			scrollView.ResetPosition();
		});

		// The UpdateUI call at the end of Show replaces this text with the same numbers formatted
		// with delimiters.
		if(m_tradeBuilding.GetTagComponent().HasTag(TagEnum.mercenary_camp)) {
			capLabel.gameObject.SetActive(true);
			int mercPopulation = Main.GetInstance().troopMgr.GetTotalMercenaryPopulation() / GlobalVars.MercArmyBlockSize;
			int mercCap = m_tradeBuilding.GetMercenaryCap()  / GlobalVars.MercArmyBlockSize;
		
			capLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_merc_army_cap") + ": " + mercPopulation + "/" + mercCap;
		} else {
			capLabel.gameObject.SetActive(false);
		}
		itemCapLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("collectible_max"), Main.GetInstance().pm.GetTotalMaxStat(TagEnum.COLLECTIBLES).ToString());

		UpdateUI();
	}

	/// <summary>
	/// Destroys from the last child to the first, so each removal does not shift the indices still
	/// to be visited.
	/// </summary>
	public void ClearRows()
	{
		for(int i = grid.gameObject.transform.childCount - 1; i >= 0; i--) {
			NGUITools.Destroy(grid.gameObject.transform.GetChild(i).gameObject);
		}
	}
	
	void OnEnable ()
	{
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, Hide);
	}
	
	void OnDisable ()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
}
