using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System;
using UnityEngine;

/// <summary>
/// Store window listing the crown market items; Init must run before UpdateUI does anything, since
/// the slot list is built in _Init.
/// </summary>
public class CrownPurchaseWinController : MonoBehaviour 
{	
	public GameObject marketSlotContainer;
	public GameObject marketSlot;
	public GameObject dragWin;
	public ItemPurchaser itemPurchaser {get {return m_itemPurchaser;}}
	public GameObject closeButton;
	public UILabel titleLabel;
	private List<MarketSlotController> m_slotControllers = new List<MarketSlotController>();

	private bool m_isInitialized;
	private bool m_isInitializing;
	
	ItemPurchaser m_itemPurchaser = null;
	
	public bool IsInitialized() { return m_isInitialized; }
	public bool IsInitializing() { return m_isInitializing; }
	public void CancelInitializing() { m_isInitializing = false; }
	
	public void Init()
	{
		// Set before _Init so callers polling IsInitializing see the window as busy;
		// CancelInitializing only clears this flag and does not undo _Init.
		m_isInitializing = true;
		// No asset loading was done before this point. If any asset loading is required do that here first.
		_Init();
	}

	private void _Init()
	{
		titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("purchase_crowns_win_title");
		
		m_itemPurchaser = new ItemPurchaser();
		
		// Add a prefab for each crown market item
		int i=0;
		foreach (MarketItemConfig config in Main.gameConfig.marketItems)	
		{
			if(config.category == "crowns")
			{
				GameObject go = NGUITools.AddChild(marketSlotContainer, marketSlot) as GameObject;
				go.name = config.tag.ToString();
					
				string category = config.category;
				// Init receives the slot's tag string as the game object name, so the name must be
				// set before this call.
				go.GetComponent<MarketSlotController>().init(itemPurchaser, go.name, category);
				go.GetComponent<MarketSlotController>().order = i;
				m_slotControllers.Add(go.GetComponent<MarketSlotController>());
				go.GetComponent<MarketSlotController>().marketItemConfig = config;
				NGUITools.SetActive(go, true);
				i++;
			}
		}
		
		//Update Store Ids for marketItems
		foreach (SpecialDealConfig config in Main.gameConfig.specialDeals)
		{
			SpecialDealHelperConfig dealConfig = EntityConfig.Get(config.packageKey).specialDealHelperConfig;
			
			// Return value is unused; the call is made for its effect of resolving store ids
			// before the store is queried below.
			dealConfig.GetStoreId();
		}
		
		// Store items are requested after the slots exist so RefreshSlots has controllers to
		// update once the store replies.
		Main.GetInstance().m_purchaseMgr.GetAllItemsFromStore();
		
		// Handler is added on each _Init call, so calling Init twice would close and save twice
		// per click.
		UIEventListener.Get(closeButton).onClick += delegate (GameObject go) 
		{ 	// Listener for when the window's "Close" button has been clicked
			DBG.AddEventHistory("purchase_crowns_win_close_click");
			WinMgr.GetInstance().HidePurchaseCrowns();
            Main.GetInstance().SavePlayerModel();
		};
		
		m_isInitialized = true;
	}
	
	public void RefreshSlots() //to refresh slots after the market file has been loaded from the store
	{
		foreach (MarketSlotController slot in m_slotControllers)
		{
			slot.UpdateUI();
		}
		marketSlotContainer.GetComponent<UIGrid>().Reposition();
	}

    public void UpdateUI()
    {
        if (!m_isInitialized) return;

        foreach (MarketSlotController slot in m_slotControllers)
        {
            // The starter pack slot is hidden once the player has bought it at least once, and
            // skipped so its card is not reset.
            if (slot.GetEntityType() == TagEnum.purchased_crowns_starter && Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_STARTER_PACK_PURCHASED) > 0)
            {
                slot.gameObject.SetActive(false);
                continue;
            }
            
            slot.ResetFlipCard();
            slot.UpdateUI();
        }
        
        // Reposition after hiding slots so the grid closes the gaps, then reset the scroll so the
        // list starts at the top.
        marketSlotContainer.GetComponent<UIGrid>().Reposition();
        dragWin.GetComponent<UIScrollView>().ResetPosition();
    }
	
	void OnEnable()
	{	// adds the window to the opened window list and gives it a close function
		System.Action onClose = delegate() 
		{
			DBG.AddEventHistory("crown_purchase_window_close");
			WinMgr.GetInstance().HidePurchaseCrowns();
		};
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, onClose);
	}
	
	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
	
}
