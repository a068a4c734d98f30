/*
 * Drives the spell training window: it builds the spell and queue slot grids once, wires the
 * finish, close, next and back buttons, and then shows whichever spell factory is passed to
 * SetSpellFactory. Init must run first. It starts _Init on Main, which waits for the troop
 * manager, clones the slot templates and sets m_isInitialized; UpdateUI does nothing until then.
 * SetSpellFactory fills the spell slots and refreshes the labels, while FixedUpdate redraws the
 * queue every physics step so timers and progress stay live. Next and back cycle through a shared
 * list of castles, spell factories, barracks and mercenary camps, and hand off to other training
 * windows when needed.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TrainSpellsWinController : MonoBehaviour
{
	public GameObject spellGrid;
	public GameObject spellWin;		// root gameobject
	public GameObject spellSlot;

	public GameObject queueWin;		// root gameobject
	public GameObject queueGrid;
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

	public UILabel capacityLabel;

	public UILabel spellFactoryTitleLabel;

	public UILabel totalTimeTitleLabel;
	public UILabel finishTrainingLabel;


	/// <summary>
	/// The spell slots in use are grid children 1 through this count, since SetSpellSlots and
	/// RefreshSlots start at child 1.
	/// </summary>
	private int NUM_SPELL_SLOTS = 7;	// don't include the top
	/// <summary>
	/// Queue slots are filled from the last grid child backwards, so this count also fixes the
	/// reverse index used in UpdateQueueWin.
	/// </summary>
	private int NUM_QUEUE_SLOTS = 7;

	private EntityController m_spellFactory;
	/// <summary>
	/// Holds castles, spell factories, barracks and mercenary camps in that order; it is rebuilt on
	/// every SetSpellFactory so next and back see the current buildings.
	/// </summary>
	private List<EntityController> m_troopFactories;
	/// <summary>
	/// Position of m_spellFactory in m_troopFactories, or -1 if it is absent, in which case next
	/// lands on index 0 and back on the last index.
	/// </summary>
	private int m_currentFactoryIndex;
	
	/// <summary>
	/// m_isInitialized is set only at the end of _Init; m_isInitializing is set by Init and cleared
	/// only by CancelInitializing.
	/// </summary>
	private bool m_isInitialized;
	private bool m_isInitializing;
	
	public bool IsInitialized()
	{
		return m_isInitialized;
	}
	
	public bool IsInitializing()
	{
		return m_isInitializing;
	}
	
	public EntityController GetSpellFactory
	{
		get
		{
			return m_spellFactory;
		}
	}
	
	public void CancelInitializing()
	{
		m_isInitializing = false;
	}

	/// <summary>
	/// Registers this window with WinMgr together with AndroidBackAction, which logs the close and
	/// hides the window.
	/// </summary>
	void OnEnable()
	{	
		System.Action AndroidBackAction = () => 
		{	
			DBG.AddEventHistory("spell_win_close");
			WinMgr.GetInstance().HideTrainSpells();
		};
		
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, AndroidBackAction);
	}
	
	/// <summary>
	/// Unregisters the window and saves player state each time the window is disabled.
	/// </summary>
	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);		
		Main.GetInstance().SavePlayerState();
	}
	
	public void Init()
	{
		m_isInitializing = true;

		totalTimeTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_spells_time_label");
		finishTrainingLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_spells_finish_button");

		// The coroutine runs on Main rather than on this component, so its waiting is not tied to
		// this object's active state.
		Main.GetInstance().StartCoroutine(_Init());
	}

	private IEnumerator _Init()	
	{	
		// Waits one frame at a time until the troop manager exists, because the troops display set
		// up at the end of this coroutine is initialized with it.
		while(Main.GetInstance().troopMgr == null)
		{
			yield return 0;
		}
		
		// Setting up SPELL SLOTS
		for(int i = 0; i < NUM_SPELL_SLOTS; i++)
		{
			GameObject slot = NGUITools.AddChild(spellGrid, spellSlot);
			UIEventListener.Get(slot).onPress += (GameObject go, bool state) => { this.OnSlotPress(); };
			slot.GetComponent<TrainSpellsSlotController>().Init();
			slot.SetActive(true);
		}
		
		// Setting up QUEUE SLOTS
		for(int i = 0; i < NUM_QUEUE_SLOTS; i++)
		{
			GameObject slot = NGUITools.AddChild(queueGrid, queueSlot);
			slot.SetActive(false);
			slot.GetComponent<SpellQueueSlotController>().Init();
		}
		
		// Hides the templates after cloning so that only the copies appear in the grids.
		NGUITools.SetActive(spellSlot, false);
		NGUITools.SetActive(queueSlot, false);
		
		
		UIEventListener.Get(finishButton).onClick += (GameObject go) =>
		{	
			// Buys through the whole queue when allowed. Otherwise the two messages separate
			// having too few gems from a case where the gem check passes but buy-through is still
			// refused.
			if(m_spellFactory.CanBuyThrough())
			{
				m_spellFactory.DoBuyThrough();	
				Main.GetInstance().SavePlayerState();
			}
			else if(m_spellFactory.GetBuyThroughCost() > Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS))
			{
				GlobalMessage.Add( string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_resource_not_enough"), UIMarkup.errorColor, UIMarkup.endMarkup, UIMarkup.GetResourceTextIcon(TagEnum.GEMS), UIMarkup.errorColor, UIMarkup.endMarkup) );
			}
			else
			{
				GlobalMessage.Add( Main.GetInstance().miscMessagesMgr.GetWithLoc("trainspell_exceed_max_spells") );
			}
		};
		
		WinMgr.BlockInput(this.gameObject);
		
		// Closing also hides the current food display that UpdateUI shows.
		InputHandler closeIH = (InputHandler)closeButton.AddComponent("InputHandler");
		closeIH.OnClickEventCallback += delegate() 
		{ 
			DBG.AddEventHistory("spell_win_close");
			WinMgr.GetInstance().HideTrainSpells(); 
			WinMgr.GetInstance().HideTrainingCurrentFood();
		};
		
		InputHandler nextIH = (InputHandler)nextButton.AddComponent("InputHandler");
		nextIH.OnClickEventCallback += delegate() 
		{ 
			DBG.AddEventHistory("spell_win_next");
			if(m_troopFactories.Count < 2)
			{
				return;
			}
			
			// Steps forward with wraparound, for example from index 3 in a list of 4 to index 0,
			// then skips any factory that is upgrading.
			int newIndex = (m_currentFactoryIndex < m_troopFactories.Count - 1) ? m_currentFactoryIndex + 1 : 0;
			
			while(m_troopFactories[newIndex].IsUpgrading())
			{
				newIndex = (newIndex < m_troopFactories.Count - 1) ? newIndex + 1 : 0;
			}
			
			// Landing back on the current index means no other factory is reachable, so nothing
			// changes.
			if(newIndex == m_currentFactoryIndex)
			{
				return;
			}
			
			// Castles, barracks and mercenary camps have their own windows, so this one is hidden;
			// any other entry is shown here in place through SetSpellFactory.
			if(m_troopFactories[newIndex].GetTagComponent().HasTag(TagEnum.castle))
			{
				WinMgr.GetInstance().HideTrainSpells();
				WinMgr.GetInstance().ShowTrainGeneral(m_troopFactories[newIndex]);
			}
			else if(m_troopFactories[newIndex].GetTagComponent().HasTag(TagEnum.barracks))
			{
				WinMgr.GetInstance().HideTrainSpells();
				WinMgr.GetInstance().ShowTrainTroops(m_troopFactories[newIndex]);
			}
			else if(m_troopFactories[newIndex].GetTagComponent().HasTag(TagEnum.mercenary_camp))
			{
				WinMgr.GetInstance().HideTrainSpells();
				WinMgr.GetInstance().ShowMercWin(m_troopFactories[newIndex]);
			}
			else
			{
				SetSpellFactory(m_troopFactories[newIndex]);
			}
		};
		
		InputHandler backIH = (InputHandler)backButton.AddComponent("InputHandler");
		backIH.OnClickEventCallback += delegate() 
		{ 
			DBG.AddEventHistory("spell_win_back");
			if(m_troopFactories.Count < 2)
			{
				return;
			}
			
			// Mirrors next: steps backward with wraparound, for example from index 0 in a list of
			// 4 to index 3, and skips upgrading factories.
			int newIndex = (m_currentFactoryIndex > 0) ? m_currentFactoryIndex - 1 : m_troopFactories.Count - 1;
			
			while(m_troopFactories[newIndex].IsUpgrading())
			{
				newIndex = (newIndex > 0) ? newIndex - 1 : m_troopFactories.Count - 1;
			}
			
			if(newIndex == m_currentFactoryIndex)
			{
				return;
			}

			if(m_troopFactories[newIndex].GetTagComponent().HasTag(TagEnum.castle))
			{
				WinMgr.GetInstance().HideTrainSpells();
				WinMgr.GetInstance().ShowTrainGeneral(m_troopFactories[newIndex]);
			}
			else if(m_troopFactories[newIndex].GetTagComponent().HasTag(TagEnum.barracks))
			{
				WinMgr.GetInstance().HideTrainSpells();
				WinMgr.GetInstance().ShowTrainTroops(m_troopFactories[newIndex]);
			}
			else if(m_troopFactories[newIndex].GetTagComponent().HasTag(TagEnum.mercenary_camp))
			{
				WinMgr.GetInstance().HideTrainSpells();
				WinMgr.GetInstance().ShowMercWin(m_troopFactories[newIndex]);
			}
			else
			{
				SetSpellFactory(m_troopFactories[newIndex]);
			}
		};
		
		displayTroopsWin.GetComponent<DisplayTroopsWinController>().Init(Main.GetInstance().troopMgr);

		m_isInitialized = true;
		yield return 0;
	}
	
	
	
	/// <summary>
	/// Points the window at a factory, rebuilds the cycling list and its index, fills the spell
	/// slots and refreshes the labels. The slots must already exist, so _Init has to have finished.
	/// </summary>
	public void SetSpellFactory(EntityController spellFactory)
	{
		m_spellFactory = spellFactory;
		
		m_troopFactories = new List<EntityController>();
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.castle));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.spell_factory));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.barracks));
		m_troopFactories.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.mercenary_camp));
		
		m_currentFactoryIndex = m_troopFactories.IndexOf(m_spellFactory);

		SetSpellSlots();
		UpdateUI();
	}
	
	/// <summary>
	/// Fills one slot per spell type the factory offers, starting at child 1, then hides the rest
	/// up to child NUM_SPELL_SLOTS; for example, 3 types fill children 1 to 3 and hide children 4
	/// to 7. More types than slots would run past the grid's children.
	/// </summary>
	public void SetSpellSlots()
	{
		List<TagEnum> spellTypes = m_spellFactory.GetSpellTypes();
		int count = 1;
		
		foreach(TagEnum type in spellTypes)
		{
			string typeString = Tag.GetStringFromTag(type);
			
			GameObject slot = spellGrid.transform.GetChild(count).gameObject;
			slot.SetActive(true);
			slot.GetComponent<TrainSpellsSlotController>().SetSpell(typeString, m_spellFactory);
			slot.name = typeString;
			
			count++;
		}
		
		// Shut down any unused slots
		for(int i = count; i <= NUM_SPELL_SLOTS; i++)
		{
			GameObject slot = spellGrid.transform.GetChild(i).gameObject;
			slot.SetActive(false);
		}
		
		// Repositions the grid so hidden slots leave no gaps, and resets the scroll view back to
		// its start.
		spellGrid.GetComponent<UIGrid>().Reposition();
		spellWin.GetComponent<UIScrollView>().ResetPosition();
	}
	
	/// <summary>
	/// Returns early before _Init completes, since the slots and the troops display are not set up
	/// yet.
	/// </summary>
	public void UpdateUI()
	{
		if(!m_isInitialized)
		{
			return;
		}
		
		spellFactoryTitleLabel.text = m_spellFactory.GetDisplayName();
		
		UpdateMessageWin();
		UpdateQueueWin();
		UpdateCapacityLabel();
		displayTroopsWin.GetComponent<DisplayTroopsWinController>().UpdateUI();
		
		spellGrid.GetComponent<UIGrid>().Reposition();
		
		WinMgr.GetInstance().ShowTrainingCurrentFood();
	}
	
	/// <summary>
	/// Refreshes only the slots SetSpellSlots filled, children 1 through the number of spell types,
	/// using the same indexing.
	/// </summary>
	public void RefreshSlots()
	{
		List<TagEnum> spellTypes = m_spellFactory.GetSpellTypes();
		
		for(int count = 1; count < spellTypes.Count + 1; count++)
		{
			GameObject slot = spellGrid.transform.GetChild(count).gameObject;
			slot.GetComponent<TrainSpellsSlotController>().UpdateUI();
		}
	}
	
	public void UpdateQueueWin()
	{
		int spellCount = m_spellFactory.GetEnqueuedSpellCount();
		bool showQueueWin = spellCount > 0;
		queueWin.SetActive(showQueueWin);
		
		// The count/capacity title is written before the early return, so it stays current even
		// while the queue panel is hidden.
		titleLabel.text = string.Empty + spellCount + "/" + m_spellFactory.GetQueueCapacity();
		
		if(!showQueueWin)
		{
			return;
		}

		
		finishButtonLabel.text = m_spellFactory.GetBuyThroughCost().ToString() + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
		
		
		// Takes the total remaining time minus the part of the current spell already elapsed; for
		// example, 300 s across all queues and a 60 s spell with 15 s left gives 300 - 45 = 255 s.
		// Negative results show as zero.
		double totalTimeLeft = m_spellFactory.GetRemainingTimeInQueues() - (m_spellFactory.GetQueueTime() - m_spellFactory.GetRemainingTimeInQueue());
		
		totalTimeLabel.text = UIMarkup.GetTimeString(totalTimeLeft < 0 ? 0 : totalTimeLeft);
		
		List<SpellBucket> buckets = m_spellFactory.GetSpellBuckets();
		

		for(int i = 0; i < NUM_QUEUE_SLOTS; i++)
		{
			// Bucket i goes to child NUM_QUEUE_SLOTS-1-i, so with 7 slots bucket 0, the one in
			// progress, is child 6 and bucket 1 is child 5.
			SpellQueueSlotController slotController = queueGrid.transform.GetChild(NUM_QUEUE_SLOTS-1-i).gameObject.GetComponent<SpellQueueSlotController>();
			
			// Slots beyond the bucket list, and slots for empty buckets, are hidden.
			bool setActive = i < buckets.Count && buckets[i].count > 0;
			
			if(setActive)
			{
				slotController.amount = buckets[i].count;
				slotController.spellName = Tag.GetStringFromTag(buckets[i].spellType);
				slotController.SetSpellFactory(m_spellFactory);
				
				if(i == 0)
				{
					// Only the first bucket drives the progress bar; a 60 s spell with 15 s left
					// gives 1 - 15/60 = 0.75.
					progressBar.value = 1.0f - (float)(m_spellFactory.GetRemainingTimeInQueue()/m_spellFactory.GetQueueTime());
					int remainingTimeInQueueProgress = (int)m_spellFactory.GetRemainingTimeInQueue();
					progressTimeLabel.text = UIMarkup.GetTimeString(remainingTimeInQueueProgress);
				}
				
				slotController.UpdateUI();
			}
			
			NGUITools.SetActive(slotController.gameObject, setActive);
		}
		
		queueGrid.GetComponent<UIGrid>().Reposition();
		
	}
	
	/// <summary>
	/// Counts spells queued in every spell factory plus spells already held, against this factory's
	/// queue capacity; for example, 2 queued and 3 held with capacity 6 reads 5/6.
	/// </summary>
	public void UpdateCapacityLabel()
	{
		int toBeTrainedPopulation = 0;
		
		IList<EntityController> spellFactories = Main.GetInstance().tagQuery.Get(TagEnum.spell_factory);
		foreach(EntityController spellFactory in spellFactories)
		{
			toBeTrainedPopulation += spellFactory.GetEnqueuedSpellCount();
		}
		
		int spellCapacity = m_spellFactory.GetQueueCapacity() ;
		int totalCapacity = toBeTrainedPopulation + SpellMgr.instance.GetTotalSpellCount();

		capacityLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_spell_capacity")+": {0}/{1}", NumericFormatter.ToDelimitedString(totalCapacity), NumericFormatter.ToDelimitedString(spellCapacity));
	}
	
	/// <summary>
	/// A factory at capacity gets a red warning that names it; otherwise a hint appears on a
	/// half-transparent white sprite.
	/// </summary>
	private void UpdateMessageWin()
	{
		if(m_spellFactory.IsAtTroopCapacity())
		{
			messageTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("trainspell_no_room");
			messageBody.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("trainspell_no_room_body"), m_spellFactory.GetDisplayName());
			
			Color color = new Color(1.0f, 0.0f, 0.0f, 1.0f);
			messageSprite.color = color;
		}
		else
		{
			messageTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("global_hint");
			messageBody.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("trainspell_hint");
			
			Color color = new Color(1.0f, 1.0f, 1.0f, 0.5f);
			messageSprite.color = color;
		}
	}
	
	/// <summary>
	/// Builds an action that redraws the queue window when it is invoked.
	/// </summary>
	System.Action OnSlotPress()
	{
		return () =>
		{
			UpdateQueueWin();
		};
	}
	
	/// <summary>
	/// Searches grid children 0 through NUM_SPELL_SLOTS-1 for a slot whose spell name matches, and
	/// returns null if none does.
	/// </summary>
	TrainSpellsSlotController FindSpellsSlotController(string spellName)
	{
		for(int i = 0; i < NUM_SPELL_SLOTS; i++)
		{
			GameObject go = spellGrid.transform.GetChild(i).gameObject;
			TrainSpellsSlotController slotController = go.GetComponent<TrainSpellsSlotController>();
		
			if(slotController.GetSpellName() == spellName)
			{
				return slotController;
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// Redraws the queue every physics step, so the timer, progress bar and counts follow training
	/// without any event.
	/// </summary>
	void FixedUpdate()
	{
		UpdateQueueWin();
	}
}
