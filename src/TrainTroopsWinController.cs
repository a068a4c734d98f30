/*
 * Drives the troop-training window for one factory at a time. It fills a fixed grid of troop slots
 * and a queue grid, refreshes queue progress every physics step, and lets the player step through
 * the other factories. It also keeps per-troop-type buy and sell tallies, which are sent to
 * analytics when the window is disabled. Init must run first: it starts a coroutine that builds
 * the slots once the troop manager exists, then sets the initialized flag that Show waits on and
 * UpdateUI checks. SetTroopFactory picks the factory shown and rebuilds the carousel list, and the
 * update methods read that factory's queues and the player's troop totals.
 */
using UnityEngine;

public class TrainTroopsWinController : MonoBehaviour, IUIWindow {
	
	public GameObject troopWin;
	public GameObject troopGrid;
	/// <summary>
	/// Template for the troop slots: Init reparents it under this window and hides it, and _Init
	/// clones it into troopGrid.
	/// </summary>
	public GameObject troopSlot;
	
	public GameObject queueWin;
	public GameObject queueGrid;
	/// <summary>
	/// Template cloned into queueGrid; UpdateQueueWin shows or hides each clone according to the
	/// queue buckets.
	/// </summary>
	public GameObject queueSlot;
	
	public GameObject closeButton;
	public GameObject finishButton;
	public GameObject displayTroopsWin;
	public GameObject nextButton;
	public GameObject backButton;
	public UILabel finishButtonLabel;
	
	public UILabel titleLabel;
	
	public UILabel messageTitle;
	public UILabel messageBody;
	public UISprite messageSprite;
	
	public UISlider progressBar;
	public UILabel progressTimeLabel;
	public UILabel totalTimeLabel;
	public UILabel finishTrainingLabel;
	
	public UILabel capacityLabel;
	public UILabel troopFactoryTitleLabel;
	
	private EntityController m_troopFactory;
	/// <summary>
	/// Castles, spell factories, barracks and mercenary camps, in that order, rebuilt by
	/// SetTroopFactory; the next and back buttons walk this list.
	/// </summary>
	private System.Collections.Generic.List<EntityController> m_troopFactories;
	/// <summary>
	/// Position of m_troopFactory in m_troopFactories, or -1 from IndexOf when it is not in the
	/// list.
	/// </summary>
	private int m_currentFactoryIndex;
	
	/// <summary>
	/// Tallies per troop type since the window was last enabled; a sell of a type that has a buy
	/// entry is netted against that entry.
	/// </summary>
	private System.Collections.Generic.Dictionary<TagEnum, TroopEventData> m_buyEvents;
	private System.Collections.Generic.Dictionary<TagEnum, TroopEventData> m_sellEvents;
	
	/// <summary>
	/// _Init creates exactly this many children in each grid, and UpdateUI, RefreshSlots,
	/// UpdateQueueWin and FindTroopSlotController index the grid children by these counts.
	/// </summary>
	private int NUM_TROOP_SLOTS = 7;
	private int NUM_QUEUE_SLOTS = 7;
	
	private bool m_isInitialized = false;
	/// <summary>
	/// Set by Init and cleared only by CancelInitializing; _Init itself never clears it.
	/// </summary>
	private bool m_isInitializing = false;
	
	public bool IsInitialized()
	{
		return m_isInitialized;
	}
	
	public bool IsInitializing()
	{
		return m_isInitializing;
	}
	
	public void CancelInitializing()
	{
		m_isInitializing = false;
	}
	
	/// <summary>
	/// Registers the window with WinMgr together with a close action, and resets the analytics
	/// tallies so that each opening is counted on its own.
	/// </summary>
	private void OnEnable()
	{
		System.Action action = delegate () {
			DBG.AddEventHistory("train_troops_close");
			WinMgr.GetInstance().HideTrainTroops();
		};
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, action);
		m_buyEvents.Clear();
		m_sellEvents.Clear();
	}
	
	public GameObject GetGameObject()
	{
		return gameObject;
	}
	
	public EntityController GetTroopFactory()
	{
		return m_troopFactory;
	}
	
	/// <summary>
	/// Unregisters from WinMgr, sends the accumulated tallies to analytics, then asks every
	/// troop_factory entity to persist if dirty. The tallies are kept until OnEnable clears them.
	/// </summary>
	private void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
		ProcessTroopBuyEvents();
		ProcessTroopSellEvents();
		foreach (EntityController troopFactoryCtrlr in Main.GetInstance().tagQuery.Get(TagEnum.troop_factory)) {
			troopFactoryCtrlr.ForcePersistIfDirty();
		}
	}
	
	/// <summary>
	/// The template is hidden before cloning. _Init runs on Main's coroutine runner instead of this
	/// object's, so it keeps running while this window is inactive.
	/// </summary>
	public void Init()
	{
		m_isInitializing = true;
		Util.Parent(troopSlot.gameObject, this.gameObject);
		NGUITools.SetActive(troopSlot, false);
		Main.GetInstance().StartCoroutine(_Init());
	}
	
	private System.Collections.IEnumerator _Init()
	{
		// Wait for the troop manager to be instantiated.
		while (Main.GetInstance().troopMgr == null) {
			yield return 0;
		}
		// Troop slot clones stay active; UpdateUI later binds each one to a troop type or marks it
		// invalid.
		for (int i = 0; i < NUM_TROOP_SLOTS; i++) {
			GameObject slot = NGUITools.AddChild(troopGrid, troopSlot);
			UIEventListener.Get(slot).onPress += delegate(GameObject go, bool state) {
				OnSlotPress();
			};
			slot.SetActive(true);
		}
		// Queue clones start hidden, and each controller gets a reference to this window for its
		// remove button.
		for (int i = 0; i < NUM_QUEUE_SLOTS; i++) {
			GameObject slot = NGUITools.AddChild(queueGrid, queueSlot);
			slot.SetActive(false);
			TroopQueueSlotController controller = slot.GetComponent<TroopQueueSlotController>();
			controller.Init(this);
		}
		NGUITools.SetActive(troopSlot, false);
		NGUITools.SetActive(queueSlot, false);
		
		// Finish buys out the queue and saves when the factory allows it. Otherwise it shows a
		// not-enough-gems message, but only when the cost exceeds the player's gems; any other
		// refusal does nothing.
		UIEventListener.Get(finishButton).onClick += delegate(GameObject go) {
			DBG.AddEventHistory("train_troops_finish");
			
			if (m_troopFactory.CanBuyThrough()) {
				m_troopFactory.DoBuyThrough();
				Main.GetInstance().SavePlayerState();
			} else if (m_troopFactory.GetBuyThroughCost() > Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS)) {
				GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_resource_not_enough"), UIMarkup.errorColor, UIMarkup.endMarkup, UIMarkup.GetResourceTextIcon(TagEnum.GEMS), UIMarkup.errorColor, UIMarkup.endMarkup));
			}
		};
		WinMgr.BlockInput(this.gameObject);
		InputHandler closeIH = closeButton.AddComponent("InputHandler") as InputHandler;
		closeIH.OnClickEventCallback += delegate {
			DBG.AddEventHistory("train_troops_close");
			WinMgr.GetInstance().HideTrainTroops();
		};
		InputHandler nextIH = nextButton.AddComponent("InputHandler") as InputHandler;
		nextIH.OnClickEventCallback += delegate {
			DBG.AddEventHistory("train_troops_next");
			if (m_troopFactories.Count < 2) {

				return;
			}
			// Wraps forward: with 3 factories and index 2, the first candidate is 0.
			int nextIndex = m_currentFactoryIndex < m_troopFactories.Count - 1 ? (m_currentFactoryIndex + 1) : 0;
			// Factories that are upgrading are skipped. If every other factory is upgrading, the
			// search comes back to the current index and stops there.
			while (nextIndex != m_currentFactoryIndex && m_troopFactories[nextIndex].IsUpgrading()) {					
				nextIndex = nextIndex < m_troopFactories.Count - 1 ? (nextIndex + 1) : 0;
			}
			//No Suitable factories left, abort
			if (nextIndex == m_currentFactoryIndex)
				return;
			
			// Castles, spell factories and mercenary camps open their own windows, so this one is
			// hidden first. Any other factory stays in this window through SetTroopFactory.
			if (m_troopFactories[nextIndex].GetTagComponent().HasTag(TagEnum.castle)){
				WinMgr.GetInstance().HideTrainTroops();
				WinMgr.GetInstance().ShowTrainGeneral(m_troopFactories[nextIndex]);
			} else if (m_troopFactories[nextIndex].GetTagComponent().HasTag(TagEnum.spell_factory)) {
				WinMgr.GetInstance().HideTrainTroops();
				WinMgr.GetInstance().ShowTrainSpells(m_troopFactories[nextIndex]);
			} else if (m_troopFactories[nextIndex].GetTagComponent().HasTag(TagEnum.mercenary_camp)) {
				WinMgr.GetInstance().HideTrainTroops();
				WinMgr.GetInstance().ShowMercWin(m_troopFactories[nextIndex]);
			} else {
				SetTroopFactory(m_troopFactories[nextIndex]);
			}
		};
		InputHandler backIH = backButton.AddComponent("InputHandler") as InputHandler;
		backIH.OnClickEventCallback += delegate {
			DBG.AddEventHistory("train_troops_back");
			if (m_troopFactories.Count < 2) {
				return;
			}
			// Mirror of next: it wraps backward, so index 0 with 3 factories goes to 2, and
			// upgrading factories are skipped.
			int nextIndex = m_currentFactoryIndex > 0 ? (m_currentFactoryIndex - 1) : (m_troopFactories.Count - 1);
			while (nextIndex != m_currentFactoryIndex && m_troopFactories[nextIndex].IsUpgrading()) {
				nextIndex = nextIndex > 0 ? (nextIndex - 1) : (m_troopFactories.Count - 1);
			}
			//No Suitable factories left, abort
			if (nextIndex == m_currentFactoryIndex)
				return;
			
			if (m_troopFactories[nextIndex].GetTagComponent().HasTag(TagEnum.castle)) {
				WinMgr.GetInstance().HideTrainTroops();
				WinMgr.GetInstance().ShowTrainGeneral(m_troopFactories[nextIndex]);
			} else if (m_troopFactories[nextIndex].GetTagComponent().HasTag(TagEnum.spell_factory)) {
				WinMgr.GetInstance().HideTrainTroops();
				WinMgr.GetInstance().ShowTrainSpells(m_troopFactories[nextIndex]);
			} else if (m_troopFactories[nextIndex].GetTagComponent().HasTag(TagEnum.mercenary_camp)) {
				WinMgr.GetInstance().HideTrainTroops();
				WinMgr.GetInstance().ShowMercWin(m_troopFactories[nextIndex]);
			} else {
				SetTroopFactory(m_troopFactories[nextIndex]);
			}
		};
		displayTroopsWin.GetComponent<DisplayTroopsWinController>().Init(Main.GetInstance().troopMgr);
		m_buyEvents = new System.Collections.Generic.Dictionary<TagEnum, TroopEventData>();
		m_sellEvents = new System.Collections.Generic.Dictionary<TagEnum, TroopEventData>();
		titleLabel.gameObject.SetActive(false);
		finishTrainingLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("traintroop_finish_training");
		// Set last, so Show and UpdateUI only proceed once every slot and handler above is in
		// place.
		m_isInitialized = true;
		yield return 0;
		yield break;
	}
	
	/// <summary>
	/// Makes troopFactory current and rebuilds the carousel list from tag queries on every call;
	/// the list's order decides what next and back reach.
	/// </summary>
	public void SetTroopFactory(EntityController troopFactory)
	{
		m_troopFactory = troopFactory;
		
		m_troopFactories = new System.Collections.Generic.List<EntityController>();
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.castle));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.spell_factory));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.barracks));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.mercenary_camp));
		
		m_currentFactoryIndex = m_troopFactories.IndexOf(m_troopFactory);
		
		UpdateUI();
	}
	
	public void Show()
	{
		Main.GetInstance().StartCoroutine(_Show());
	}

	/// <summary>
	/// Waits for _Init to finish, then activates the window, which triggers OnEnable, and fills it.
	/// </summary>
	private System.Collections.IEnumerator _Show()
	{
		while (!m_isInitialized) {
			yield return 0;
		}
		gameObject.SetActive(true);
		UpdateUI();
		RefreshSlots();
	}
	
	/// <summary>
	/// Does nothing before initialization. It binds one slot per troop type in order: with 4 types,
	/// slots 0 to 3 are bound and slots 4 to 6 are marked invalid.
	/// </summary>
	public void UpdateUI()
	{
		if (!m_isInitialized) {
			return;
		}
		troopFactoryTitleLabel.text = m_troopFactory.GetDisplayName();
		
		System.Collections.Generic.List<TagEnum> troopTypes = m_troopFactory.GetTroopTypes();
		int troopTypesIndex = 0;
		foreach (TagEnum type in troopTypes) {
			GameObject troopSlot = troopGrid.transform.GetChild(troopTypesIndex).gameObject;
			TrainTroopSlotController controller = troopSlot.GetComponent<TrainTroopSlotController>();
			controller.Init(type, m_troopFactory);
			troopSlot.name = Tag.GetStringFromTag(type) + "_slot";
			troopTypesIndex++;
		}
		for (int i = troopTypesIndex; i < NUM_TROOP_SLOTS; i++) {
			GameObject troopSlot = troopGrid.transform.GetChild(i).gameObject;
			TrainTroopSlotController controller = troopSlot.GetComponent<TrainTroopSlotController>();
			controller.SetValid(false);
		}
		if (m_troopFactories.Count >= 1) {
			ToggleCarousel (true);
		} else {
			ToggleCarousel (false);	
		}
		// Scrolls the troop list back to its start, so a newly chosen factory is shown from its
		// first slot.
		troopWin.GetComponent<UIScrollView>().ResetPosition();
		
		UpdateMessageWin();
		UpdateQueueWin();
		UpdateCapacityLabel();
		displayTroopsWin.GetComponent<DisplayTroopsWinController>().UpdateUI();
		WinMgr.GetInstance().ShowTrainingCurrentFood();
	}
	
	/// <summary>
	/// Refreshes only the slots that are bound to troop types, then lays out the grid again.
	/// </summary>
	public void RefreshSlots()
	{
		System.Collections.Generic.List<TagEnum> troopTypes = m_troopFactory.GetTroopTypes();
		for (int i = 0 ; i < troopTypes.Count ; ++i) {
			GameObject troopSlot = troopGrid.transform.GetChild(i).gameObject;
			TrainTroopSlotController controller = troopSlot.GetComponent<TrainTroopSlotController>();
			controller.UpdateUI();
		}
		troopGrid.GetComponent<UIGrid>().Reposition();
	}
	
	/// <summary>
	/// Runs every FixedUpdate and after queue edits; the whole queue panel is hidden when the
	/// factory has nothing enqueued.
	/// </summary>
	public void UpdateQueueWin()
	{
		int troopCount = m_troopFactory.GetEnqueuedTroopPopulation();
		bool showQueueUI = troopCount > 0;
		
		queueWin.SetActive(showQueueUI);
		
		if (showQueueUI) {
			// finish button
			finishButtonLabel.text = m_troopFactory.GetBuyThroughCost().ToString() + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);

			// totaltime label
			double totalTime = m_troopFactory.GetRemainingTimeInQueues() - (m_troopFactory.GetQueueTime() - m_troopFactory.GetRemainingTimeInQueue());
			// The total time subtracts the part of the current bucket already elapsed. With 300
			// left in all queues, a queue time of 60 and 20 left in the current bucket, the total
			// is 300 - 40 = 260. Negative results show as zero.
			totalTimeLabel.text = UIMarkup.GetTimeString(totalTime < 0 ? 0 : totalTime);
			
			System.Collections.Generic.List<TroopBucket> troopQueue = m_troopFactory.GetTroopBuckets();
			for (int i = 0; i < NUM_QUEUE_SLOTS; i++) {
				// Bucket i goes to child NUM_QUEUE_SLOTS-1-i, so with 7 slots the first bucket
				// fills the last child and the order is reversed.
				GameObject queueObject = queueGrid.transform.GetChild(NUM_QUEUE_SLOTS - 1 - i).gameObject;
				TroopQueueSlotController queueSlotController = queueObject.GetComponent<TroopQueueSlotController>();
				
				// Buckets beyond the slot count are never shown, and an empty bucket hides its
				// slot.
				bool showQueueSlot = (i < troopQueue.Count && troopQueue[i].Count > 0);
				if (showQueueSlot) {
					queueSlotController.amount = troopQueue[i].Count;
					queueSlotController.troopName = troopQueue[i].Type;
					
					// Only the first bucket drives the progress bar: 15 of 60 seconds remaining
					// gives 1 - 0.25 = 0.75.
					if (i == 0) {
						// progress bar value
						progressBar.value = 1.0f	- (float)(m_troopFactory.GetRemainingTimeInQueue() / m_troopFactory.GetQueueTime());
					
						// progresstime label
						int timeLeft = (int)m_troopFactory.GetRemainingTimeInQueue();
						// A negative remaining time shows the localized stopped message in error
						// colour instead of a time.
						if (timeLeft < 0) {
							progressTimeLabel.text = UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("train_stopped");
						} else {
							progressTimeLabel.text = UIMarkup.GetTimeString(timeLeft);
						}
					}
					queueSlotController.UpdateUI();
				}
				NGUITools.SetActive(queueSlotController.gameObject, showQueueSlot);
			}
			
			// repositionNow leaves the layout to the grid component's next update instead of
			// repositioning immediately.
			queueGrid.GetComponent<UIGrid>().repositionNow = true;
		}
	}
	
	/// <summary>
	/// Shows existing troops plus troops enqueued across all troop_factory entities against
	/// capacity; for example, 20 trained and 5 queued with capacity 30 show 25/30. The caption
	/// switches to the after-training wording whenever anything is enqueued.
	/// </summary>
	public void UpdateCapacityLabel()
	{
		int troopTotal = 0;
		System.Collections.Generic.IList<EntityController> troopFctries = Main.GetInstance().tagQuery.Get(TagEnum.troop_factory);
		foreach (EntityController fctry in troopFctries) {
			troopTotal += fctry.GetEnqueuedTroopPopulation();
		}
		int troopTotalWithinLimit = troopTotal + Main.GetInstance().troopMgr.GetTotalTroopPopulation();
		string capacityLabelText = Main.GetInstance().miscMessagesMgr.GetWithLoc("traintroop_capacity");
		if (troopTotal > 0) {
			capacityLabelText = Main.GetInstance().miscMessagesMgr.GetWithLoc("traintroop_after_training");
		}

		capacityLabel.text =
				 string.Format("{0}: {1}/{2}", capacityLabelText,
								NumericFormatter.ToDelimitedString(troopTotalWithinLimit),
								NumericFormatter.ToDelimitedString(Main.GetInstance().troopMgr.GetTroopCapacity()));
	}
	
	/// <summary>
	/// Shows a red limit warning when trained plus enqueued troops reach or exceed capacity, and a
	/// half-transparent white hint otherwise. With capacity 30, 25 trained plus 5 queued already
	/// count as the limit.
	/// </summary>
	public void UpdateMessageWin()
	{
		int troopTotal = 0;
		System.Collections.Generic.IList<EntityController> troopFctries = Main.GetInstance().tagQuery.Get(TagEnum.troop_factory);
		foreach (EntityController fctry in troopFctries) {
			troopTotal += fctry.GetEnqueuedTroopPopulation();
		}
		int troopTotalWithinLimit = Main.GetInstance().troopMgr.GetTotalTroopPopulation();
		int troopTotalCapacity = Main.GetInstance().troopMgr.GetTroopCapacity();
		if (troopTotalWithinLimit + troopTotal >= troopTotalCapacity) {
			messageTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("traintroop_hit_limit_title");
			messageBody.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("traintroop_hit_limit");
			Color newColor = new Color(1, 0, 0, 1);
			messageSprite.color = newColor;
		} else {
			messageTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("global_hint");
			messageBody.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("traintroop_hint");
			Color newColor = new Color(1, 1, 1, .5f);
			messageSprite.color = newColor;
		}
	}
	
	private System.Action OnSlotPress()
	{
		return delegate {
			UpdateQueueWin();
		};
	}
	
	/// <summary>
	/// Linear search over all troop slots by troop name; it returns null when no slot matches.
	/// </summary>
	public TrainTroopSlotController FindTroopSlotController(string troopName)
	{
		for (int i = 0; i < NUM_TROOP_SLOTS; i++) {
			GameObject troopslot = troopGrid.transform.GetChild(i).gameObject;
			TrainTroopSlotController controller = troopslot.GetComponent<TrainTroopSlotController>();
			if (controller.GetTroopName() == troopName) {
				return controller;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Keeps the queue progress and labels current on every physics step while the window is
	/// enabled.
	/// </summary>
	private void FixedUpdate()
	{
		UpdateQueueWin();
	}
	
	public void ToggleCarousel (bool val) {
		nextButton.SetActive(val);
		backButton.SetActive(val);
	}
	
	#region analytics

	/// <summary>
	/// The first buy of a type records the wallet size and cap at that moment. Later buys add to
	/// the cost and count but keep those first values, while resource and level are overwritten
	/// each time.
	/// </summary>
	public void OnTroopBuy(TagEnum troopKey, TagEnum resourceKey, int costAmount)
	{
		int walletSize = m_troopFactory.pm.GetTotalStat(resourceKey);
		int cap = m_troopFactory.pm.GetTotalMaxStat(resourceKey);
		if (m_buyEvents.ContainsKey(troopKey)) {
			m_buyEvents[troopKey].resourceKey = resourceKey;
			m_buyEvents[troopKey].costAmount += costAmount;
			m_buyEvents[troopKey].troopLevel = TroopConfig.GetUpgradeLevel(troopKey);
			++m_buyEvents[troopKey].quantity;
		} else {
			m_buyEvents[troopKey] = new TroopEventData();
			m_buyEvents[troopKey].resourceKey = resourceKey;
			m_buyEvents[troopKey].costAmount = costAmount;
			m_buyEvents[troopKey].troopLevel = TroopConfig.GetUpgradeLevel(troopKey);
			m_buyEvents[troopKey].quantity = 1;
			m_buyEvents[troopKey].walletSize = walletSize;
			m_buyEvents[troopKey].cap = cap;
		}
	}

	/// <summary>
	/// Types whose net quantity has dropped to zero or below through sells are not reported.
	/// </summary>
	private void ProcessTroopBuyEvents()
	{
		foreach (TagEnum key in m_buyEvents.Keys) {
			TroopEventData data = m_buyEvents[key];
			if (data.quantity > 0) {
				Analytics.Platform.SpendEvent(
						"buy", "troops", string.Empty,
						data.resourceKey, data.costAmount,
						Tag.GetStringFromTag(key), TroopConfig.GetUpgradeLevel(key), data.quantity,
						data.walletSize, data.cap, null);
			}
		}
	}

	/// <summary>
	/// A sell cancels a pending buy of the same type by lowering its cost and count. Only types not
	/// bought since the window opened collect in m_sellEvents.
	/// </summary>
	public void OnTroopSell(TagEnum troopKey, TagEnum resourceKey, int costAmount)
	{
		int walletSize = m_troopFactory.pm.GetTotalStat(resourceKey);
		int cap = m_troopFactory.pm.GetTotalMaxStat(resourceKey);
		if (m_buyEvents.ContainsKey(troopKey)) {
			m_buyEvents[troopKey].costAmount -= costAmount;
			--m_buyEvents[troopKey].quantity;
		} else if (m_sellEvents.ContainsKey(troopKey)) {
			m_sellEvents[troopKey].resourceKey = resourceKey;
			m_sellEvents[troopKey].costAmount += costAmount;
			m_sellEvents[troopKey].troopLevel = TroopConfig.GetUpgradeLevel(troopKey);
			++m_sellEvents[troopKey].quantity;
		} else {
			m_sellEvents[troopKey] = new TroopEventData();
			m_sellEvents[troopKey].resourceKey = resourceKey;
			m_sellEvents[troopKey].costAmount = costAmount;
			m_sellEvents[troopKey].troopLevel = TroopConfig.GetUpgradeLevel(troopKey);
			m_sellEvents[troopKey].quantity = 1;
			m_sellEvents[troopKey].walletSize = walletSize;
			m_sellEvents[troopKey].cap = cap;
		}
	}

	/// <summary>
	/// Sells are reported through the same "buy" event with cost and quantity negated; for example,
	/// 3 sold for 150 send -150 and -3.
	/// </summary>
	private void ProcessTroopSellEvents()
	{
		foreach (TagEnum key in m_sellEvents.Keys) {
			TroopEventData data = m_sellEvents[key];
			if (data.quantity > 0) {
				Analytics.Platform.SpendEvent(
						"buy", "troops", string.Empty,
						data.resourceKey, -data.costAmount,
						Tag.GetStringFromTag(key), TroopConfig.GetUpgradeLevel(key), -data.quantity,
						data.walletSize, data.cap, null);
			}
		}
	}
	
	#endregion

	/// <summary>
	/// Locking switches to custom movement with a zero vector, so drags do not move the view;
	/// unlocking restores horizontal scrolling.
	/// </summary>
	public void SetScrollLock(bool onoff)
	{	
		if (onoff) {
			troopWin.GetComponent<UIScrollView>().movement = UIScrollView.Movement.Custom;
			troopWin.GetComponent<UIScrollView>().customMovement.x = 0;
			troopWin.GetComponent<UIScrollView>().customMovement.y = 0;
		} else {
			troopWin.GetComponent<UIScrollView>().movement = UIScrollView.Movement.Horizontal;			
		}
	}
}

/// <summary>
/// Accumulated analytics figures for one troop type; walletSize and cap are captured when the entry
/// is created.
/// </summary>
public class TroopEventData {
	public TagEnum resourceKey;
	public int costAmount;
	public int troopLevel;
	public int quantity;
	public int walletSize;
	public int cap;
}
