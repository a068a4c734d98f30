/*
 * Runs the trade-goods window for one building. Init wires close handling and hides the row and
 * cell templates; Show rebuilds one CollectionRowController per recipe of the building and one
 * CollectionCellController per configured collectible. UpdateUI refreshes every row and cell, the
 * mercenary cap and the blessings panel, and rows call it after a mercenary-camp delivery. Init
 * must run before Show, and Show before UpdateUI, because Show sets the building that UpdateUI
 * reads.
 */
using System.Collections.Generic;
using UnityEngine;

public class CollectionsWinController : MonoBehaviour
{
		public GameObject closeButton;
		public GameObject collectionRow;
		public GameObject displayBlessingsWin;
		public UIGrid grid;
		public UILabel descriptionLabel;
		public UILabel titleLabel;
		public UILabel subtitleLabel;
		public UILabel capLabel;
		public UILabel yourGoodsLabel;
		public UILabel itemCapLabel;
		public UILabel receiveLabel;
		public UILabel costLabel;
		public UILabel hintLabel;
		public UIScrollView scrollView;
		private List<CollectionRowController> m_rowControllers;
		public UILabel itemBucketTitle;
		public UIGrid itemBucket;
		public GameObject itemCell;
		private List<CollectionCellController> m_cellControllers;

		private EntityController m_tradeBuilding;
		/// <summary>
		/// Guards Show against re-running; Hide clears it.
		/// </summary>
		private bool m_shown;

		public void Init()
		{
				// The row and cell templates stay as hidden children of the window and are cloned
				// for each rebuild.
				Util.Parent(collectionRow.gameObject, gameObject);
				collectionRow.gameObject.SetActive(false);		
				Util.Parent(itemCell.gameObject, gameObject);
				itemCell.gameObject.SetActive(false);
				WinMgr.ModalInitHelper(gameObject, closeButton, Main.GetInstance().ShowMainCameraRender);
				subtitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("collections_trade_good_rewards");
				yourGoodsLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("collections_your_goods");
				receiveLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("collections_receive");
				costLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("collections_cost");
				hintLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("temple_hint_text");
				itemBucketTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("collections_current");
				m_shown = false;
				grid.Reposition();
				displayBlessingsWin.GetComponent<DisplayBlessingsWinController>().Init();
		}

		/// <summary>
		/// The grid is inactive while rows are added, so each row's OnEnable, which calls UpdateUI,
		/// waits until Init has stored its recipe and building.
		/// </summary>
		public void InitRecipeList(EntityController th)
		{
				grid.gameObject.SetActive(false);
				m_rowControllers = new List<CollectionRowController>();
				foreach(RecipeConfig recipe in th.GetRecipes().Values)
				{
						GameObject newRow = NGUITools.AddChild(grid.gameObject, collectionRow.gameObject);
						CollectionRowController row = newRow.GetComponent<CollectionRowController>();
						// Rows are named by minLevel, or by prereq tag when there is one, so the
						// alphabetic sort orders them by that text. A row named "10" therefore
						// sorts before one named "2".
						if(recipe.prereq == TagEnum.NULL)
						{
								row.name = recipe.minLevel.ToString();
						}
						else
						{
								row.name = Tag.GetStringFromTag(recipe.prereq);
						}
						m_rowControllers.Add(row);
						row.Init(th, recipe, this);
				}
				grid.sorting = UIGrid.Sorting.Alphabetic;
				grid.Reposition();
				grid.gameObject.SetActive(true);
		}

		/// <summary>
		/// Builds one cell per configured collectible under the item grid, and asks the grid to
		/// reposition on its next update.
		/// </summary>
		public void InitItems()
		{
				itemBucket.gameObject.SetActive(false);
				m_cellControllers = new List<CollectionCellController>();
				foreach(CollectibleConfig collectible in Main.gameConfig.collectibles)
				{
						TagEnum type = collectible.tag;
						GameObject newCell = NGUITools.AddChild(itemBucket.gameObject, itemCell.gameObject);
						CollectionCellController cell = newCell.GetComponent<CollectionCellController>();
						m_cellControllers.Add(cell);
						cell.Init(type);
				}
				itemBucket.repositionNow = true;
				itemBucket.gameObject.SetActive(true);
				if(displayBlessingsWin != null)
				{
						displayBlessingsWin.GetComponent<DisplayBlessingsWinController>().UpdateUI();
				}
		}

		public void UpdateUI()
		{
				foreach(CollectionRowController row in m_rowControllers)
				{
						row.UpdateUI();
				}
				foreach(CollectionCellController cell in m_cellControllers)
				{
						cell.UpdateUI();
				}
				// Cap values are counted in blocks. For example, a mercenary population of 250, a
				// block size of 50 and a cap of 500 show 5/10.
				if(m_tradeBuilding.GetTagComponent().HasTag(TagEnum.mercenary_camp))
				{
						int usedCap = Main.GetInstance().troopMgr.GetTotalMercenaryPopulation() / GlobalVars.MercArmyBlockSize;
						int max = m_tradeBuilding.GetMercenaryCap() / GlobalVars.MercArmyBlockSize;
						capLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_merc_army_cap") + ": " + NumericFormatter.ToDelimitedString(usedCap) + "/" + NumericFormatter.ToDelimitedString(max);
				}
				grid.Reposition();
				if(displayBlessingsWin != null)
				{
						displayBlessingsWin.GetComponent<DisplayBlessingsWinController>().UpdateUI();
				}
		}

		public void Hide()
		{
				m_shown = false;
				gameObject.SetActive(false);
		}

		/// <summary>
		/// Clears and rebuilds all rows and cells for the given building. The grid stays hidden
		/// until the open animation finishes, then it is shown and the scroll view is reset to its
		/// start.
		/// </summary>
		public void Show(EntityController th)
		{
				if(m_shown)
				{
						return;
				}
				m_shown = false;
				m_tradeBuilding = th;
				ClearRows();
				Util.DestroyChildren(itemBucket.gameObject, true);
				InitRecipeList(m_tradeBuilding);
				InitItems();
				titleLabel.text = th.GetDisplayName();
				grid.gameObject.SetActive(false);
        
				WinMgr.GetInstance().SetActiveAnimated (gameObject, true, delegate {
					grid.gameObject.SetActive(true);
					scrollView.ResetPosition();
				});
				if(m_tradeBuilding.GetTagComponent().HasTag(TagEnum.mercenary_camp))
				{
						capLabel.gameObject.SetActive(true);
						int usedCap = Main.GetInstance().troopMgr.GetTotalMercenaryPopulation() / GlobalVars.MercArmyBlockSize;
						int max = m_tradeBuilding.GetMercenaryCap() / GlobalVars.MercArmyBlockSize;
						capLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_merc_army_cap") + ": " + NumericFormatter.ToDelimitedString(usedCap) + "/" + NumericFormatter.ToDelimitedString(max);
				}
				else
				{
						capLabel.gameObject.SetActive(false);
				}
				itemCapLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("collectible_max"), NumericFormatter.ToDelimitedString(Main.GetInstance().pm.GetTotalMaxStat(TagEnum.COLLECTIBLES)));
				grid.Reposition();
				if(displayBlessingsWin != null)
				{
						displayBlessingsWin.GetComponent<DisplayBlessingsWinController>().UpdateUI();
				}
		}

		public void ClearRows()
		{
				// Iterates from the last child down so that removing a child does not shift the
				// indices still to visit.
				for(int i = grid.gameObject.transform.childCount - 1; i >= 0; --i)
				{
						NGUITools.Destroy(grid.gameObject.transform.GetChild(i).gameObject);
				}
		}

		/// <summary>
		/// Turns every row back to its front side, but only while the window is open and its rows
		/// exist.
		/// </summary>
		public void ResetInfoBoxes()
		{
				if(gameObject.activeSelf && m_rowControllers != null)
				{
						foreach(CollectionRowController row in m_rowControllers)
						{
								row.ResetFlipCard();
						}
				}
		}

		/// <summary>
		/// Registers the window with WinMgr so it can be closed through Hide; OnDisable removes
		/// that entry.
		/// </summary>
		private void OnEnable()
		{
				WinMgr.GetInstance().AddOpenedWindowWithAction(gameObject, Hide);
		}

		private void OnDisable()
		{
				WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
		}
}
