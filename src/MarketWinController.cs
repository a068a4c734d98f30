/*
 * Builds and drives the store window: setup clones one slot per configured market item from a
 * hidden template, wires the close, back and five category buttons, and installs a grid sort that
 * puts enabled slots first and then keeps config order. Picking a category stores it in m_category
 * and the player model, and ShowSlots then activates only the matching slots, clears that tab's
 * notification and refreshes the badge panels. OnEnable either offers the town hall purchase slot
 * when no town hall exists or restores the last tab. ShowSlots and FixedUpdate do nothing until
 * _Init has set m_isInitialized.
 */
using UnityEngine;
using System.Collections.Generic;

public class MarketWinController : MonoBehaviour {
	public GameObject marketSlotContainer;
	public GameObject marketSlot;
	public GameObject categoriesWin;
	public GameObject dragWin;
	public GameObject closeButton;
	public GameObject backButton;
	public UILabel goldLabel;
	public UILabel foodLabel;
	public UILabel gemLabel;
	public UILabel citizenLabel;
	public UILabel treasureButtonLabel;
	public UILabel economyButtonLabel;
	public UILabel defenseButtonLabel;
	public UILabel armyButtonLabel;
	public UILabel wondersButtonLabel;

	public GameObject armyButton;
	public GameObject defensesButton;
	public GameObject economyButton;
	public GameObject wonderButton;
	public GameObject treasureButton;
	
	public GameObject armySelectedSprite;
	public GameObject defensesSelectedSprite;
	public GameObject economySelectedSprite;
	public GameObject wonderSelectedSprite;
	public GameObject treasureSelectedSprite;

	public GameObject armyNotifPanel;
	public GameObject defensesNotifPanel;
	public GameObject economyNotifPanel;
	public GameObject wonderNotifPanel;
	public GameObject treasureNotifPanel;

	/// <summary>
	/// One controller per market item, in config order. ShowSlots, RefreshSlots, badge counting and
	/// card resets all iterate this list, and the separate town hall slot is not in it.
	/// </summary>
	private List<MarketSlotController> m_slotControllers = new List<MarketSlotController>();
	/// <summary>
	/// Key of the selected tab, compared with each slot's category. _Init leaves it empty, which
	/// lets OnEnable fall back to the tab stored in the player model.
	/// </summary>
	private string m_category;

	/// <summary>
	/// Only the five tab keys are filled in, by _Init: each key maps to its badge panel and to the
	/// notifLabel child inside that panel.
	/// </summary>
	private Dictionary<string, GameObject> m_notifPanels = new Dictionary<string, GameObject>();
	private Dictionary<string, UILabel> m_notifLabels = new Dictionary<string, UILabel>();

	/// <summary>
	/// Category keys compared with MarketItemConfig.category strings. Only the first five have
	/// tabs, badge panels and stat tags; the rest appear only in exclusion checks and in
	/// CloseEventCheck.
	/// </summary>
	public const string ARMY = "army";
	public const string DEFENSES = "defenses";
	public const string ECONOMY = "economy";
	public const string WONDERS = "wonders";
	public const string TREASURE = "treasure";
	public const string CITIZENS = "citizens";
	public const string DUMMY = "dummy";
	public const string CROWNS = "crowns";
	public const string TREATY = "treaty";

	/// <summary>
	/// Separate slot outside m_slotControllers. ShowTownhall shows it when the player has no town
	/// hall, and every ShowSlots call hides it.
	/// </summary>
	public GameObject m_townhallSlot;

	private ItemPurchaser m_itemPurchaser;

	public ItemPurchaser itemPurchaser { get { return m_itemPurchaser; } }

	/// <summary>
	/// _Init sets m_isInitialized as its very last step. m_isInitializing is set by Init and
	/// cleared only by CancelInitializing.
	/// </summary>
	bool m_isInitialized;
	bool m_isInitializing;

	public bool IsInitialized() { return m_isInitialized; }
	public bool IsInitializing() { return m_isInitializing; }
	public void CancelInitializing() { m_isInitializing = false; }

	/// <summary>
	/// Runs the whole setup synchronously. A second call would add another full set of slots and
	/// attach the button handlers again.
	/// </summary>
	public void Init() {
		m_isInitializing = true;
		_Init();
	}

	private void _Init() {
		// Hides the template so that only its clones, each activated below, appear in the grid.
		NGUITools.SetActive (marketSlot, false);
		m_itemPurchaser = new ItemPurchaser();

		m_notifPanels [ARMY] = armyNotifPanel;
		m_notifPanels [DEFENSES] = defensesNotifPanel;
		m_notifPanels [ECONOMY] = economyNotifPanel;
		m_notifPanels [WONDERS] = wonderNotifPanel;
		m_notifPanels [TREASURE] = treasureNotifPanel;

		// Each panel needs a child named notifLabel that carries a UILabel. Otherwise FindChild
		// returns null and this line throws.
		m_notifLabels [ARMY] = armyNotifPanel.transform.FindChild ("notifLabel").GetComponent<UILabel>();
		m_notifLabels [DEFENSES] = defensesNotifPanel.transform.FindChild ("notifLabel").GetComponent<UILabel>();
		m_notifLabels [ECONOMY] = economyNotifPanel.transform.FindChild ("notifLabel").GetComponent<UILabel>();
		m_notifLabels [WONDERS] = wonderNotifPanel.transform.FindChild ("notifLabel").GetComponent<UILabel>();
		m_notifLabels [TREASURE] = treasureNotifPanel.transform.FindChild ("notifLabel").GetComponent<UILabel>();

		treasureButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("store_category_treasure");
		economyButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("store_category_economy");
		defenseButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("store_category_defense");
		armyButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("store_category_army");
		wondersButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("store_category_wonders");
		
		// order records each item's position in gameConfig.marketItems and serves as the secondary
		// sort key; for example, the third item gets order 2.
		int order = 0;
		foreach (MarketItemConfig item in Main.gameConfig.marketItems) {
			GameObject slot = NGUITools.AddChild (marketSlotContainer, marketSlot); // generate content (slot)
			// The clone is named after the item's tag, and init receives that same string as the
			// slot's identifier.
			slot.name = item.tag.ToString ();
			
			string category = item.category;
			
			// Every slot receives the same ItemPurchaser instance created above.
			slot.GetComponent<MarketSlotController>().init (itemPurchaser, slot.name, category);
			slot.GetComponent<MarketSlotController>().order = order;
			m_slotControllers.Add (slot.GetComponent<MarketSlotController>()); // store content controllers
			slot.GetComponent<MarketSlotController> ().marketItemConfig = item;
			NGUITools.SetActive (slot, true);
			++order;
		}
		// Calls GetStoreId on each special deal's helper config before the store items are
		// requested below; the returned id is not stored here.
		foreach (SpecialDealConfig item in Main.gameConfig.specialDeals) {
			SpecialDealHelperConfig helperConfig = EntityConfig.Get(item.packageKey).specialDealHelperConfig;
			helperConfig.GetStoreId();
		}

		Main.GetInstance().m_purchaseMgr.GetAllItemsFromStore();

		// Comparator for UIGrid. Enabled slots come before disabled ones, and within the same
		// state the lower order comes first. Example: a disabled slot with order 0 sorts after an
		// enabled slot with order 5, while two enabled slots with orders 3 and 1 end up as 1 then
		// 3.
		marketSlotContainer.GetComponent<UIGrid>().onCustomSort = 
			(Transform left, Transform right) => {
				// sort by enabled first
				MarketSlotController leftSlot = left.GetComponent<MarketSlotController>();
				MarketSlotController rightSlot = right.GetComponent<MarketSlotController>();
				if (leftSlot.IsEnabled() == true && rightSlot.IsEnabled() == false) return -1;
				else if (leftSlot.IsEnabled() == false && rightSlot.IsEnabled() == true) return 1;
				
				// then by order
				if (leftSlot.order > rightSlot.order) return 1;
				else if (leftSlot.order < rightSlot.order) return -1;
				else return 0;		
			};

		WinMgr.BlockInput(this.gameObject);

		// Close hides the slots first and then the window, logs a payment step if the player
		// leaves the crowns or treasure tab, and saves player state. OnEnable registers the same
		// steps as the window's close action.
		UIEventListener.Get(closeButton).onClick += delegate(GameObject go) {
			DBG.AddEventHistory("market_win_close_click");
			ShowSlots(false);
			WinMgr.GetInstance().HideMarket();

			CloseEventCheck();
			
			Main.GetInstance().SavePlayerState();
		};
		
		// Back only collapses the grid to the category list. m_category is kept, so the last tab's
		// highlight sprite stays lit.
		UIEventListener.Get(backButton).onClick += delegate(GameObject go) {
			ShowSlots(false);
			DBG.AddEventHistory("market_win_back_click");
		};

		// CloseEventCheck must run before SetCategory, because it compares the old m_category with
		// the new destination.
		UIEventListener.Get(armyButton).onClick += delegate(GameObject go) {
			DBG.AddEventHistory("market_win_army_click");
			CloseEventCheck(ARMY);

			SetCategory(ARMY);
			ShowSlots(true);		
		};
		
		UIEventListener.Get(defensesButton).onClick += delegate(GameObject go) {
			DBG.AddEventHistory("market_win_defenses_click");
			CloseEventCheck(DEFENSES);

			SetCategory(DEFENSES);
			ShowSlots(true);		
		};
		
		UIEventListener.Get(economyButton).onClick += delegate(GameObject go) {
			DBG.AddEventHistory("market_win_eco_click");
			CloseEventCheck(ECONOMY);

			SetCategory(ECONOMY);
			ShowSlots(true);		
		};

		UIEventListener.Get(wonderButton).onClick += delegate(GameObject go) {
			DBG.AddEventHistory("market_win_wonder_click");
			CloseEventCheck(WONDERS);

			SetCategory(WONDERS);
			ShowSlots(true);		
		};		

		UIEventListener.Get(treasureButton).onClick += delegate(GameObject go) {
			DBG.AddEventHistory("market_win_treasure_click");
			CloseEventCheck(TREASURE);

			SetCategory(TREASURE);
			ShowSlots(true);		
		};

		// Empty here, so the first OnEnable after setup loads the tab stored in the player model.
		m_category = string.Empty;
		m_isInitialized = true;
	}

	/// <summary>
	/// Runs on every physics step once setup is done. The citizen label shows available over total;
	/// for example, 3 free of 5 reads 3/5.
	/// </summary>
	public void FixedUpdate() {
		if(!m_isInitialized) return;

		PlayerModel playerModel = Main.GetInstance().pm;

		goldLabel.text = NumericFormatter.ToDelimitedString(playerModel.GetTotalStat(TagEnum.GOLD));
		foodLabel.text = NumericFormatter.ToDelimitedString(playerModel.GetTotalStat(TagEnum.FOOD));
		gemLabel.text = NumericFormatter.ToDelimitedString(playerModel.GetTotalStat(TagEnum.GEMS));
		citizenLabel.text = Main.GetInstance().citizenManager.GetNumCitizensAvailable() + "/" + Main.GetInstance().citizenManager.GetTotalCitizens();
	}

	/// <summary>
	/// The close action is registered with WinMgr even before initialization, so the window can be
	/// closed through WinMgr while setup is still pending.
	/// </summary>
	public void OnEnable () {
		System.Action closeAction = () => {
			DBG.AddEventHistory("market_win_close_click");
			ShowSlots(false);
			WinMgr.GetInstance().HideMarket();

			CloseEventCheck();
			
			Main.GetInstance().SavePlayerState();
		};

		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, closeAction);

		if(!m_isInitialized) return;

		// initialize what tab to see
		int townHallCount = Main.GetInstance().tagQuery.Get(TagEnum.town_hall).Count;
		if(townHallCount < 1) {			
			ShowTownhall();
		} else {
			if(string.IsNullOrEmpty(m_category)) {
				m_category = Main.GetInstance().pm.GetCurrentStoreTab();
			}

			ShowSlots(true);	
			// The treasure funnel is logged here because this path bypasses SetCategory, which
			// normally logs it.
			if(m_category == TREASURE) {
				Analytics.GetEvent<PaymentEvent>().EnterFunnel("market", "view_treasure_tab");
			}
		}
	}

	/// <summary>
	/// Pairs with the registration in OnEnable.
	/// </summary>
	void OnDisable () {
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}

	/// <summary>
	/// The funnel event fires only on a switch into treasure from a different tab, so selecting
	/// treasure again logs nothing. The choice is also handed to the player model's SetStoreTab.
	/// </summary>
	public void SetCategory(string category) {
		if(category == TREASURE && m_category != TREASURE) {
			Analytics.GetEvent<PaymentEvent>().EnterFunnel("market", "view_treasure_tab");
		}
		m_category = category;
		Main.GetInstance().pm.SetStoreTab(category);
	}

	/// <summary>
	/// Updates every slot, hidden ones included, and the town hall slot only while it is active,
	/// then repositions the grid.
	/// </summary>
	public void RefreshSlots() {
		foreach(MarketSlotController slot in m_slotControllers) {
			slot.UpdateUI();
		}
		if(m_townhallSlot.activeSelf) {
			m_townhallSlot.GetComponent<MarketSlotController>().UpdateUI();
		}
		marketSlotContainer.GetComponent<UIGrid>().Reposition();
	}

	/// <summary>
	/// With show true, each slot is activated only if its category equals m_category and it passes
	/// the two filters below; slots of other categories are deactivated. With show false, slot
	/// activation is left as it is and only the container is hidden.
	/// </summary>
	public void ShowSlots(bool show) {
		if(!m_isInitialized) return;
		int count = 0;
		dragWin.GetComponent<UIScrollView>().ResetPosition();
		if(show) {
			foreach(MarketSlotController slot in m_slotControllers) {		
				if(slot.GetCategory() == m_category) {
					int age = Main.GetInstance().pm.GetAge();
					// Treaty slots stay hidden while the player's age is below 3, so age 2 hides
					// them. The starter crowns slot is hidden once the starter-pack stat is above
					// zero. Neither case adds to count.
					if(slot.IsTreaty() &&
					   age<3) {
						slot.gameObject.SetActive(false);
					} else if (slot.GetEntityType() == TagEnum.purchased_crowns_starter &&
						Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_STARTER_PACK_PURCHASED) > 0) {
						slot.gameObject.SetActive(false);
					} else {
						count++;
						slot.gameObject.SetActive(true);
						// Only slots made visible here get UpdateUI.
						slot.UpdateUI();
					}
				}
				else {
					slot.gameObject.SetActive(false);
				}
			}
		}
		// The category list is visible in both modes, and the town hall slot is always hidden,
		// which undoes ShowTownhall.
		marketSlotContainer.SetActive(show);
		categoriesWin.SetActive(true);
		m_townhallSlot.SetActive(false);

		SetSelectedSprite(show);

		PlayerModel playerModel = Main.GetInstance().pm;
		// Opening a tab marks its notification as seen. A non-tab key converts to TagEnum.NULL.
		if (show) { // see those notifs known
			TagEnum type = ConvertUIStringToStatString(m_category);
			playerModel.DisableStoreNotification(type);
		}

		// Lays the slots out two per row, then resets the scroll view again after this layout.
		marketSlotContainer.GetComponent<UIGrid>().maxPerLine = 2;
		marketSlotContainer.GetComponent<UIGrid>().Reposition();
		dragWin.GetComponent<UIScrollView>().ResetPosition();

		// Badges are recomputed after the current tab's notification has been disabled above, so
		// its panel reflects that change.
		UpdateNotifPanels();
		ResetFlippedCards();
	}

	/// <summary>
	/// Clears all five highlight sprites and then lights the one for m_category. An empty or
	/// non-tab category leaves none lit.
	/// </summary>
	public void SetSelectedSprite(bool show)
	{
		armySelectedSprite.SetActive(false);
		defensesSelectedSprite.SetActive(false);
		economySelectedSprite.SetActive(false);
		wonderSelectedSprite.SetActive(false);
		treasureSelectedSprite.SetActive(false);

		switch (m_category) {
		case ARMY: armySelectedSprite.SetActive (true); break;
		case DEFENSES: defensesSelectedSprite.SetActive (true); break;
		case ECONOMY: economySelectedSprite.SetActive (true); break;
		case WONDERS: wonderSelectedSprite.SetActive (true); break;
		case TREASURE: treasureSelectedSprite.SetActive (true); break;
		}
	}
	
	/// <summary>
	/// Replaces the category view with the single town hall slot, hides the back button, and
	/// re-runs init on the slot with category initial each time.
	/// </summary>
	public void ShowTownhall() {
		categoriesWin.SetActive(false);
		
		foreach(MarketSlotController slot in m_slotControllers) {
			slot.gameObject.SetActive(false);
		}
		marketSlotContainer.SetActive(false);
		backButton.SetActive(false);
		
		m_townhallSlot.name = "town_hall";
		m_townhallSlot.GetComponent<MarketSlotController>().init(itemPurchaser, "town_hall", "initial");
		m_townhallSlot.SetActive(true);
		m_townhallSlot.GetComponent<MarketSlotController>().UpdateUI();
		
		dragWin.GetComponent<UIScrollView>().ResetPosition();
	}

	/// <summary>
	/// Counts, per tab, the slots with at least one unit available to build; a slot with 4
	/// available adds 1, not 4. Treasure and the non-tab categories are skipped, so the treasure
	/// count stays 0.
	/// </summary>
	public void UpdateNotifPanels() {
		// Calculate how many available offers there are for sale under each category
		Dictionary<string, int> availableCounts = new Dictionary<string, int> ();
		availableCounts.Add (ARMY, 0);
		availableCounts.Add (DEFENSES, 0);
		availableCounts.Add (ECONOMY, 0);
		availableCounts.Add (WONDERS, 0);
		availableCounts.Add (TREASURE, 0);
		foreach (MarketSlotController slot in m_slotControllers) {
			if (slot.GetCategory () != TREASURE && 
				slot.GetCategory () != DUMMY && 
				slot.GetCategory () != CITIZENS &&
				slot.GetCategory () != CROWNS &&
				slot.GetCategory () != TREATY) {
				availableCounts [slot.GetCategory ()] += slot.GetNumAvailableToBuild () > 0 ? 1 : 0;
			}
		}

		// Update notif panel # text if there are positive available, otherwise mark the notification as known
		PlayerModel playerModel = Main.GetInstance ().pm;
		// A tab with a positive count gets that number as its label text. A tab with zero has any
		// pending notification cleared.
		foreach (string uiKey in availableCounts.Keys) {
			if (availableCounts [uiKey] > 0) {
				m_notifLabels[uiKey].text = availableCounts[uiKey].ToString();
			} else {
				TagEnum statKey = ConvertUIStringToStatString(uiKey);
				if (playerModel.ShouldShowStoreNotification(statKey))
					playerModel.DisableStoreNotification(statKey);
			}
		}

		// Based on the notification status, enable or disable the notifications
		foreach (string uiTag in m_notifPanels.Keys) {
			TagEnum statTag = ConvertUIStringToStatString(uiTag);
			m_notifPanels[uiTag].SetActive(playerModel.ShouldShowStoreNotification(statTag));
		}
	}

	/// <summary>
	/// Adds one for each slot that can still be built and whose tab notification is pending,
	/// skipping treasure, citizens, crowns and treaty. Example: two buildable army slots with the
	/// army notification on, plus one buildable economy slot with its notification off, give 2.
	/// </summary>
	public int GetNotifPanelTotal() {
		int answer = 0;
		PlayerModel playerModel = Main.GetInstance ().pm;
		foreach (MarketSlotController slot in m_slotControllers) {
			TagEnum statKey = ConvertUIStringToStatString(slot.GetCategory());
			if (playerModel.ShouldShowStoreNotification (statKey) &&
			    slot.GetCategory () != TREASURE &&
				slot.GetCategory () != CITIZENS &&
				slot.GetCategory () != CROWNS &&
			    slot.GetCategory () != TREATY &&
			    slot.GetNumAvailableToBuild () > 0) {
				answer += 1;
			}
		}
		return answer;
	}

	/// <summary>
	/// Locking switches to custom movement with a zero vector so drags do not move the view.
	/// Unlocking always sets horizontal movement, whatever the mode was before.
	/// </summary>
	public void SetScrollLock (bool onoff) {
		if (onoff) {
			dragWin.GetComponent<UIScrollView>().movement = UIScrollView.Movement.Custom;
			dragWin.GetComponent<UIScrollView>().customMovement.x = 0f;
			dragWin.GetComponent<UIScrollView>().customMovement.y = 0f;
		} else {
			dragWin.GetComponent<UIScrollView>().movement = UIScrollView.Movement.Horizontal;
		}
	}

	/// <summary>
	/// Maps only the five tab keys to stat tags. Any other string, including empty or null, returns
	/// TagEnum.NULL.
	/// </summary>
	public TagEnum ConvertUIStringToStatString(string key) {
		switch (key) {
		case ARMY: return TagEnum.STAT_UI_TAB_ARMY;
		case DEFENSES: return TagEnum.STAT_UI_TAB_DEFENSES;
		case ECONOMY: return TagEnum.STAT_UI_TAB_ECONOMY;
		case WONDERS: return TagEnum.STAT_UI_TAB_WONDERS;
		case TREASURE: return TagEnum.STAT_UI_TAB_TREASURE;
		}
		return TagEnum.NULL;
	}

	/// <summary>
	/// Called at the end of every ShowSlots, so ResetFlipCard runs on every slot, hidden ones
	/// included.
	/// </summary>
	public void ResetFlippedCards() {
		foreach (MarketSlotController slot in m_slotControllers) {
			slot.ResetFlipCard();
		}
	}

	/// <summary>
	/// Returns early when the destination equals the current tab. Otherwise it logs close_packages
	/// when leaving crowns or treasure. The close handlers pass null, so closing while on treasure
	/// logs the step, while clicking the treasure tab from treasure does not.
	/// </summary>
	private void CloseEventCheck(string destination = null) {
		if(m_category == destination) {
			return;
		}
		
		if(m_category == CROWNS || m_category == TREASURE) {
			Analytics.GetEvent<PaymentEvent>().Step("close_packages");
		}
	}
}
