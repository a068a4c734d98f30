/*
 * Shows one cell per collectible defined in the game config, together with the collectible
 * capacity and a storage status line. Init sets up the hidden cell template and the title once.
 * Show destroys the existing cells and calls InitItems to rebuild them, and InitItems then calls
 * UpdateUI. UpdateUI refreshes every cell and both labels, and it needs InitItems to have run
 * first because it walks m_cellControllers. Enabling the window registers it with WinMgr together
 * with an action that simply deactivates it.
 */
using UnityEngine;
using System.Collections.Generic;

public class InventoryWinController : MonoBehaviour 
{
	public UIGrid	itemBucket;
	public GameObject itemCell;
	public UILabel	titleLabel;
	public UILabel maxLabel;
	public UILabel increaseLabel;

	private List<CollectionCellController> m_cellControllers;

	public void Init()
	{
		Util.Parent(itemCell.gameObject, gameObject);
		itemCell.gameObject.SetActive(false);
		titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_inventory_title_label");
	}

	public void InitItems()
	{
		m_cellControllers = new List<CollectionCellController>();
		// The capacity is the player's total max stat for collectibles, formatted with digit
		// delimiters.
		maxLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_inventory_max_label"), NumericFormatter.ToDelimitedString(Main.GetInstance().pm.GetTotalMaxStat(TagEnum.COLLECTIBLES)));

		foreach (CollectibleConfig c in Main.gameConfig.collectibles)
		{
			TagEnum tag = c.tag;
			GameObject cellGO = NGUITools.AddChild(itemBucket.gameObject, itemCell.gameObject);
			CollectionCellController ccc = cellGO.GetComponent<CollectionCellController>();
			m_cellControllers.Add(ccc);
			ccc.Init(tag);


			//Hack to fix an incorectly set background for this
			if(tag == TagEnum.vip_past_due_1 || tag == TagEnum.vip_past_due_2 || tag == TagEnum.vip_past_due_3) {
				GameObject bg = cellGO.transform.Find("SlotIconBackgroundSprite").gameObject;
				UISprite slot = bg.GetComponent<UISprite>();
				slot.spriteName = tag.ToString();
			}

		}
		itemBucket.repositionNow = true;
		UpdateUI();
	}

	public void OnEnable()
	{

		WinMgr.GetInstance().AddOpenedWindowWithAction(gameObject, delegate
		{
			gameObject.SetActive(false);
		});
	}

	public void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
	}

	public void UpdateUI()
	{
		foreach (CollectionCellController c in m_cellControllers)
		{
			c.UpdateUI();
		}
		maxLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_inventory_max_label"), NumericFormatter.ToDelimitedString(Main.GetInstance().pm.GetTotalMaxStat(TagEnum.COLLECTIBLES)));

		// The status line has three states. Below age 3 it shows as locked; from age 3 with no
		// trade_good_storage yet, it shows as available to open; once at least one exists, it
		// shows as upgradable.
		int age =  Main.GetInstance().pm.GetAge();

		if (GlobalVars.STOREHOUSE_ENABLED)
		{
			increaseLabel.gameObject.SetActive(true);
			
			if (age < 3)
			{
				increaseLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_inventory_status_label_locked");
			}
			else if (Main.GetInstance().tagQuery.Get(TagEnum.trade_good_storage).Count < 1)
			{
				increaseLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_inventory_status_label_open");
			}
			else 
			{
				increaseLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_inventory_status_label_upgrade");
			}
		}
		else
		{
			increaseLabel.gameObject.SetActive(false);
		}

	}

	public void Show()
	{
		// Cells are rebuilt from scratch on every Show, so m_cellControllers always matches the
		// current config list.
		Util.DestroyChildren(itemBucket.gameObject, true);
		InitItems();
	}
}
