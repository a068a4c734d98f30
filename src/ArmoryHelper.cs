/*
 * Tracks one research building's troop, general and spell research through a three-state machine:
 * idle, researching and finished. StartResearch charges the cost and either finishes at once or
 * records the item, its type and the start time; the researching tick derives time left from that
 * start time and moves the machine to the finished state when it reaches zero. Finishing,
 * cancelling and gem buy-through all clear the item and return the state to idle. FixedUpdate
 * ticks the machine and shows periodic research reminders, and GetSaveObject and LoadObject
 * persist the item, the start time and the pending state.
 */
using System.Collections.Generic;
using System.Globalization;
using GameMessages;
using UnityEngine;
using System;

public class ArmoryHelper
{
	/// <summary>
	/// These state names are saved as nextState and read back by LoadObject, so changing them
	/// breaks loading of existing saves.
	/// </summary>
	public static string STATE_IDLE = "idle";
	public static string STATE_RESEARCHING = "researching";
	public static string STATE_FINISHED_RESEARCHING = "finished_researching";
	
	/// <summary>
	/// TagEnum.NULL when nothing is being researched; it is saved as the string "null".
	/// </summary>
	private TagEnum m_itemBeingResearched;
	/// <summary>
	/// Measured with Main.getTime(); GetResearchTimeLeft subtracts the time elapsed since this
	/// value from the item's total research time.
	/// </summary>
	private double m_researchStartTime;
	private StateMachine m_stateMachine;
	/// <summary>
	/// Either TagEnum.troop, which covers troops and generals, or TagEnum.spell; it decides whether
	/// costs and times come from TroopConfig or SpellMgr.
	/// </summary>
	private TagEnum m_researchType;

	private EntityController ec;

	public ArmoryHelper(EntityController ec)
	{
		this.ec = ec;

		m_stateMachine = new StateMachine();
		m_stateMachine.profilerId = this.GetType().ToString();
		// Setting both fields starts the machine idle with no pending state change.
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
	}
	
	private ArmoryHelperConfig Config()
	{
		return ec.c.armoryHelperConfig;
	}
	
	public void Reset()
	{
		// Restarts the reminder cycle at its base interval, counted from now.
		m_reminderInterval = GlobalVars.ReminderTime;
		m_reminderStartTime = Main.getTime();
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
		if(ec.GetOverlayComponent() != null)
		{
			ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_research);
		}
		// The pick has to exist before it can be hidden, so it is created first if needed.
		EnsureGuitarPick();
		Util.DisableGameObject(m_guitarPick.gameObject);
		m_researchType = TagEnum.NULL;
	}
	
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		// Buildings that are upgrading or still at level 0 offer no research action.
		if(ec.IsUpgrading() || ec.GetLevel() == 0) // ignore tap if upgrading
			return;

		if(ec.GetTagComponent().HasTag(TagEnum.castle) == false)
		{
			ActionIconData data = new ActionIconData();
			data.id = "action_research";
			data.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_research");
			data.icon = "anvil";
			// Opening the research window also restarts the reminder cycle at its base interval,
			// so the player is not reminded right after acting.
			data.action = delegate()
			{
				WinMgr.GetInstance().ShowResearchTroopsWin(ec);
				
				m_reminderInterval = GlobalVars.ReminderTime;
				m_reminderStartTime = Main.getTime();
			};
			actionIconDataList.Add(data);
		}
	}

	public void DoDoubleTapAction()
	{	
		if(ec.IsUpgrading() || ec.GetLevel() == 0) // ignore tap if upgrading
			return;

		if(ec.GetTagComponent().HasTag(TagEnum.castle) == false)
		{
			WinMgr.GetInstance().ShowResearchTroopsWin(ec);
			
			m_reminderInterval = GlobalVars.ReminderTime;
			m_reminderStartTime = Main.getTime();
		}
	}

	#region load/save
	/// <summary>
	/// Nothing, including the state machine tick, runs away from the peaceful home, so research
	/// progress and completion are only processed there.
	/// </summary>
	public void FixedUpdate()
	{
		// Exit early if we are not at home.  Update won't be called.
		if(!Main.GetInstance().IsAtPeacefulHome())
			return;
		
		m_stateMachine.Tick();
		
		
		// Reminders are only considered after the current reminder interval has elapsed, and only
		// for a built building that is not upgrading.
		if( ec.GetLevel() > 0 
		 && ec.IsUpgrading() == false
		 && Main.getTime() - m_reminderStartTime > m_reminderInterval)
		{
			if( IsResearching() == false
			 && CanResearch())
			{
				int chance = Util.RandomRange(0, 100);
				// A reminder shows with an 85% chance; when it is skipped, m_force guarantees one
				// the next time the check passes, so at most one reminder in a row is skipped.
				if(m_force || chance < 85)
				{
					BubbleText.Fire(	Main.GetInstance().miscMessagesMgr.GetWithLoc("reminder_research"),
										ec,
										new Color(1, 1, 0.25f, 1));
					m_force = false;
				}
				else
				{
					m_force = true;
				}
			}
			
			// The interval grows by one base step per check: with a ReminderTime of 60, checks
			// come 60, 120 and then 180 seconds apart, until Reset or a player action sets it back
			// to 60.
			m_reminderInterval += GlobalVars.ReminderTime;
			m_reminderStartTime = Main.getTime();
		}
	}

	/// <summary>
	/// Returns true as soon as one item is affordable, allowed by the level of its gating building,
	/// and not at max level: troops are gated by this building's level, spells by the war academy
	/// and generals by the castle.
	/// </summary>
	private bool CanResearch()
	{
		List<TagEnum> troopTypes = ec.GetTroopTypes();

		foreach(var troopType in troopTypes)
		{
			TagEnum upgradeKey = TroopConfig.GetResearchCostType(troopType, ec.GetNation());
			int upgradeAmount = TroopConfig.GetResearchCostAmount(troopType, ec.GetNation());
			int requiredArmoryLevel = Util.GetBlacksmithRequirement(troopType);

			if( ec.pm.GetTotalStat(upgradeKey) >= upgradeAmount
			 && ec.GetLevel() >= requiredArmoryLevel
			 && !TroopConfig.UnitAtMaxLevel(troopType) )
			{
				return true;
			}
		}
			
		EntityController warAcademy = Main.GetInstance().tagQuery.GetOne(TagEnum.war_academy);
		// A missing war academy counts as level 0, so only spells that require level 0 can pass.
		int warAcademyLevel = (warAcademy == null) ? 0 : warAcademy.GetLevel();
			
		var spellTypes = Config().spellTypes;
		
		foreach(var spellType in spellTypes)
		{
			TagEnum upgradeKey = SpellMgr.instance.GetUpgradeCostKey(spellType);
			Int32 upgradeAmount = SpellMgr.instance.GetUpgradeCostAmount(spellType);
			Int32 requiredWarAcademyLevel = Util.GetTempleRequirement(spellType);
				
			if( ec.pm.GetTotalStat(upgradeKey) >= upgradeAmount
			 && warAcademyLevel >= requiredWarAcademyLevel
			 && SpellMgr.instance.IsMaxLevel(spellType) == false)
			{
				return true;
			}
		}
			
		EntityController castle = Main.GetInstance().tagQuery.GetOne(TagEnum.castle);
		// A missing castle counts as level 0 for the general requirement.
		int castleLevel = (castle == null) ? 0 : castle.GetLevel();
			
		var generalTypes = Config().generalTypes;
		
		foreach(var generalType in generalTypes)
		{
			TagEnum upgradeKey = TroopConfig.GetResearchCostType(generalType, ec.GetNation());
			int upgradeAmount = TroopConfig.GetResearchCostAmount(generalType, ec.GetNation());
			int requiredCastleLevel = Util.GetBlacksmithRequirement(generalType);
				
			if( ec.pm.GetTotalStat(upgradeKey) >= upgradeAmount
			 && castleLevel >= requiredCastleLevel
			 && !TroopConfig.UnitAtMaxLevel(generalType))
			{
				return true;
			}
		}
		
		return false;
	}
	
	public void InitOnceOnCreateNew()
	{
		// The handlers are attached to the state machine here, so this must run once before the
		// machine moves to any research state.
		m_stateMachine.register(STATE_IDLE, StateMachine.ON_ENTER, delegate()
		{
		});
		
		m_stateMachine.register(STATE_RESEARCHING, StateMachine.ON_ENTER, delegate()
		{
			// Exit early if we are the castle. Progress Bar disabled in Update too.
			if(ec.GetTagComponent().HasTag(TagEnum.castle))
				return;
			
			ec.GetOverlayComponent().SetProgressBarActive(true, TagEnum.progress_bar_research);
			
			string iconSpriteName = string.Empty;
			if(m_researchType == TagEnum.troop)
			{
				// The icon shows the level being researched: for an unlocked troop at upgrade
				// level 2 it uses level 3, while a locked troop shows its current level.
				int level = TroopConfig.GetUpgradeLevel(m_itemBeingResearched);
				if(ec.pm.IsTroopUnlocked(m_itemBeingResearched))
				{
					++level;
				}
				iconSpriteName = Util.GetUnitSpriteName(m_itemBeingResearched, level);
				if(string.IsNullOrEmpty(iconSpriteName))
				{
					DBG.Log("Missing unit sprite name: " + m_itemBeingResearched.ToString() + " level: " + level.ToString(), DBG.LogSeverity.ERROR);
				}
			}
			else if(m_researchType == TagEnum.spell)
			{
				iconSpriteName = Tag.GetStringFromTag(m_itemBeingResearched);
				if(string.IsNullOrEmpty(iconSpriteName))
				{
					DBG.Log("Missing research type sprite: " + m_itemBeingResearched.ToString(), DBG.LogSeverity.ERROR);
				}
			}
			else
			{
				DBG.Log("Something very wrong has happened", DBG.LogSeverity.ERROR);
			}
			ec.GetOverlayComponent().SetProgressBarIcon(iconSpriteName, "isSpriteLarge");
		});

		m_stateMachine.register(STATE_RESEARCHING, StateMachine.ON_TICK, delegate()
		{
			// GetResearchTimeLeft can go negative after long absences; any value of zero or less
			// finishes the research.
			float timeLeft = GetResearchTimeLeft();
			float totalTime = (float)GetResearchTime();
			
			if(timeLeft <= 0)
			{
				m_stateMachine.nextState = STATE_FINISHED_RESEARCHING;
				ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_research);
				Main.GetInstance().UpdateEntity(ec);
			}
			else if(ec.GetTagComponent().HasTag(TagEnum.castle) == false && totalTime > 0)
			{
				Overlay overlay = ec.GetOverlayComponent();
				
				// The bar is recreated if it is missing, for example when the state was re-entered
				// after loading.
				if(overlay.progressBar == null)
				{
					overlay.SetProgressBarActive(true, TagEnum.progress_bar_research);
				}
				
				UISlider slider = overlay.progressBar.GetComponent<UISlider>();
				// The slider shows the finished fraction: with 600 s in total and 150 s left, it
				// reads 1 − 0.25 = 0.75.
				slider.value = 1.0f - (timeLeft / totalTime);
				
				UILabel timeLeftLabel = overlay.progressBar.transform.FindChild("Label").GetComponent<UILabel>();
				timeLeftLabel.text = UIMarkup.GetTimeString(Math.Round(timeLeft));
			}
		});

		m_stateMachine.register(STATE_FINISHED_RESEARCHING, StateMachine.ON_ENTER, delegate()
		{						
			// The finished icon is only shown at the peaceful home; if the research window is
			// open, it is closed and the result is harvested straight away.
			if(Main.GetInstance().IsAtPeacefulHome())
			{
				EnsureGuitarPick();
				Util.EnableGameObject(m_guitarPick.gameObject);
				if(WinMgr.GetInstance().researchWin.gameObject.activeSelf)
				{
					WinMgr.GetInstance().HideResearchTroopsWin();
					ec.DoHarvest();
				}
			}
		});
		
		m_stateMachine.register(STATE_FINISHED_RESEARCHING, StateMachine.ON_EXIT, delegate()
		{
			// ON_EXIT hides the pick and refreshes the entity for every transition out of the
			// finished state.
			DBG.Assert(m_guitarPick != null, string.Empty);
			Util.DisableGameObject(m_guitarPick.gameObject);
			Main.GetInstance().UpdateEntity(ec);
		});
	}
	
	private void EnsureGuitarPick()
	{
		if(m_guitarPick == null)
		{
			// The upgradeFinished GuitarPick is special since it has special logic attached
			//  so we connect that to the entity instead of creating a new one.
			m_guitarPick = Util.AttachGuitarpickToGameObject(ec, GuitarPick.Icon.Armory);
		}
	}
	
	/// <summary>
	/// CanHarvest and ShouldHarvestOnTap check currentState, so they turn true only after the
	/// machine has entered the finished state.
	/// </summary>
	public bool CanHarvest()
	{
		if(m_stateMachine.currentState == STATE_FINISHED_RESEARCHING)
			return true;
		
		return false;
	}
	
	public bool ShouldHarvestOnTap()
	{
		if(m_stateMachine.currentState == STATE_FINISHED_RESEARCHING)
			return true;
		
		return false;
	}
	
	public List<TagEnum> GetTroopTypes()
	{
		return Config().troopTypes;
	}
	
	public List<TagEnum> GetSpellTypes()
	{
		return Config().spellTypes;
	}
	
	public List<TagEnum> GetGeneralTypes()
	{
		return Config().generalTypes;
	}
	
	/// <summary>
	/// Reads nextState rather than currentState, so a research started this frame already counts
	/// before the machine enters the researching state.
	/// </summary>
	public bool IsResearching()
	{
		return (m_stateMachine.nextState == STATE_RESEARCHING);
	}
	
	public float GetResearchTimeLeft()
	{
		double timeSinceResearchStarted = Main.getTime() - m_researchStartTime;
		double timeLeft = GetResearchTime() - timeSinceResearchStarted;
		return (float)timeLeft;
	}
	
	/// <summary>
	/// Anything other than a spell, including generals, takes its time from TroopConfig.
	/// </summary>
	public double GetResearchTime()
	{
		if(m_researchType == TagEnum.spell)
		{
			return SpellMgr.instance.GetUpgradeTime(m_itemBeingResearched);
		}
		return TroopConfig.GetResearchTime(m_itemBeingResearched);
	}
	
	public TagEnum GetTroopBeingResearched()
	{
		return m_itemBeingResearched;
	}
	
	public bool IsTroop(TagEnum type)
	{
		if(Config().troopTypes.Contains(type))
		{
			return true;
		}
		return false;
	}
	
	public bool IsSpell(TagEnum type)
	{
		if(Config().spellTypes.Contains(type))
		{
			return true;
		}
		return false;
	}
	
	public bool IsGeneral(TagEnum type)
	{
		if(Config().generalTypes.Contains(type))
		{
			return true;
		}
		return false;
	}
	
	public bool CanStartResearch(TagEnum troopType)
	{
		// Research can start only when the pending state is idle; a finished but unharvested
		// research blocks a new one.
		return m_stateMachine.nextState == STATE_IDLE;
	}
	
	public void StartInstantResearch(TagEnum itemType)
	{
		StartResearch(itemType, true);
	}

	/// <summary>
	/// The cost is removed in both modes; the instant mode applies the result immediately and
	/// leaves the state machine untouched, while the timed mode stores the item and start time and
	/// sets the pending state to researching.
	/// </summary>
	public void StartResearch(TagEnum itemType, bool instantOverride = false)
	{
		TagEnum researchType = TagEnum.NULL;
		int resourceCost = 0;
		TagEnum upgradeKey = TagEnum.NULL;
		// Generals count as troop research, so they share the troop cost, time and finish logic.
		if(Config().troopTypes.Contains(itemType) || Config().generalTypes.Contains(itemType))
		{
			researchType = TagEnum.troop;
			upgradeKey = TroopConfig.GetResearchCostType(itemType);
			resourceCost = TroopConfig.GetResearchCostAmount(itemType);
			int balance = ec.pm.GetTotalStat(upgradeKey);
			int maxBalance = ec.pm.GetTotalMaxStat(upgradeKey);
			Analytics.Platform.SpendEvent("upgrade", "troop_upgrade", string.Empty, upgradeKey, resourceCost, Tag.GetStringFromTag(itemType), TroopConfig.GetUpgradeLevel(itemType) + 1, 1, balance, maxBalance);
		}
		else if(Config().spellTypes.Contains(itemType))
		{
			researchType = TagEnum.spell;
			upgradeKey = SpellMgr.instance.GetUpgradeCostKey(itemType);
			resourceCost = SpellMgr.instance.GetUpgradeCostAmount(itemType);
			int balance = ec.pm.GetTotalStat(upgradeKey);
			int maxBalance = ec.pm.GetTotalMaxStat(upgradeKey);
			Analytics.Platform.SpendEvent("start", "spell_research", string.Empty, upgradeKey, resourceCost, Tag.GetStringFromTag(itemType), SpellMgr.instance.GetSpellLevel(itemType) + 1, 1, balance, maxBalance);
		}
		
		// Remove cost
		ec.pm.SimSubtract(upgradeKey, resourceCost);
		
		if(instantOverride)
		{
			if(researchType == TagEnum.troop)
			{
				FinishTroopResearch(itemType);
			}
			else if(researchType == TagEnum.spell)
			{
				FinishSpellResearch(itemType);
			}
			
			// Player info is rebuilt and the open research window refreshed because levels changed
			// immediately.
			Main.GetInstance().pm.GetPID().GeneratePlayerInfo();
			if(WinMgr.GetInstance().researchWin.gameObject.activeSelf == true)
			{
				WinMgr.GetInstance().researchWin.UpdateSlots();
			}
		}
		else
		{
			m_stateMachine.nextState = STATE_RESEARCHING;
			// The start time and item must be set together with the pending state, because the
			// researching handlers read them to compute time left and choose the icon.
			m_researchStartTime = Main.getTime();
			m_itemBeingResearched = itemType;
			m_researchType = researchType;
			
			Main.GetInstance().UpdateEntity(ec);
		}
		
		WinMgr.GetInstance().researchWin.UpdateResources();
		Main.GetInstance().SavePlayerState();
	}
	
	public void ShowResearchComplete()
	{
		// save the type for later
		var researchType = m_researchType;
		var itemBeingResearched = m_itemBeingResearched;
		
		// About to clear this stuff out...
		FinishResearch();
		
		if(researchType == TagEnum.spell)
		{
			int level = SpellMgr.instance.GetSpellLevel(itemBeingResearched);
			WinMgr.GetInstance().ShowSpellInfoWin(itemBeingResearched, level);
		}
		else
		{
			WinMgr.GetInstance().ShowTroopInfoWin(TroopConfig.Get(itemBeingResearched));
		}
	}
	
	public void CancelResearch()
	{
		// Event
		int balance = ec.pm.GetTotalStat(GetRefund().Key);
		int maxBalance = ec.pm.GetTotalMaxStat(GetRefund().Key);
		string upgradeEventType = m_researchType == TagEnum.spell ? "start" : "upgrade";
		string upgradeEventName = m_researchType == TagEnum.spell ? "spell_research" : "troop_upgrade";
		string upgradeItemName = Tag.GetStringFromTag(m_itemBeingResearched);
		int upgradeLevel = m_researchType == TagEnum.spell ? SpellMgr.instance.GetSpellLevel(m_itemBeingResearched) + 1 : TroopConfig.GetUpgradeLevel(m_itemBeingResearched) + 1;
		// The refund is logged as a negative spend with a count of −1, so it mirrors the event
		// logged by StartResearch.
		Analytics.Platform.SpendEvent(upgradeEventType, upgradeEventName, string.Empty, GetRefund().Key, -GetRefund().Value, upgradeItemName, upgradeLevel, -1, balance, maxBalance);
		
		// Add back cost
		ec.pm.SimAdd(GetRefund().Key, GetRefund().Value);
		
		// Cancelling returns straight to idle and never passes through the finished state.
		m_stateMachine.nextState = STATE_IDLE;
		m_itemBeingResearched = TagEnum.NULL;
		ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_research);
		
		m_reminderStartTime = Main.getTime();
		ec.CancelCurrentSpeedUpRequest();

		ec.ResetTends();
		
		Main.GetInstance().UpdateEntity(ec);
	}
	
	public KeyValuePair<TagEnum, int> GetRefund()
	{
		KeyValuePair<TagEnum, int> refund;
		// By default only half the cost is returned; cancelling within
		// GlobalVars.FREE_CANCEL_BUFFER of the start returns the full cost.
		int refundRate = 2;
		TagEnum upgradeKey = TagEnum.NULL;
		int upgradeAmount = 0;
		if(m_researchType == TagEnum.troop)
		{
			upgradeKey = TroopConfig.GetResearchCostType(m_itemBeingResearched, ec.GetNation());
			upgradeAmount = TroopConfig.GetResearchCostAmount(m_itemBeingResearched, ec.GetNation());
		}
		else if(m_researchType == TagEnum.spell)
		{
			upgradeKey = SpellMgr.instance.GetUpgradeCostKey(m_itemBeingResearched);
			upgradeAmount = SpellMgr.instance.GetUpgradeCostAmount(m_itemBeingResearched);
		}
		
		float timeLeft = GetResearchTimeLeft();
		float totalTime = (float)GetResearchTime();
		double timeBuildingFor = totalTime - timeLeft;
		
		if(timeBuildingFor < GlobalVars.FREE_CANCEL_BUFFER)
		{
			refundRate = 1;
		}
		// Integer division rounds down: a cost of 999 refunds 499 after the buffer and 999 within
		// it.
		refund = new KeyValuePair<TagEnum, int>(upgradeKey, upgradeAmount / refundRate);
		return refund;
	}

	/// <summary>
	/// Applies the stored item's unlock or upgrade, then clears the research, restarts the reminder
	/// clock and saves the player model; it is used both by ShowResearchComplete and by
	/// DoBuyThrough.
	/// </summary>
	public void FinishResearch() 
	{
		if(m_researchType == TagEnum.troop)
		{
			FinishTroopResearch(m_itemBeingResearched);
		}
		else if(m_researchType == TagEnum.spell)
		{
			FinishSpellResearch(m_itemBeingResearched);
		}

		ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_research);

		m_stateMachine.nextState = STATE_IDLE;
		m_itemBeingResearched = TagEnum.NULL;
		
		m_reminderStartTime = Main.getTime();

		Main.GetInstance().UpdateEntity(ec);
		Main.GetInstance().pm.GetPID().GeneratePlayerInfo();
		Main.GetInstance().SavePlayerModel();
		if(WinMgr.GetInstance().researchWin.gameObject.activeSelf == true)
		{
			WinMgr.GetInstance().researchWin.UpdateSlots();
			WinMgr.GetInstance().researchWin.UpdateUI();
		}
	}
	
	private void FinishTroopResearch(TagEnum itemType)
	{
		// The first research of a troop unlocks it; each later one raises its level by one.
		if (ec.pm.IsTroopUnlocked(itemType) == false)
		{
			ec.pm.UnlockTroop(itemType);
		}
		else
		{
			ec.pm.UpgradeTroopLevel(itemType);
			Util.UpdateTroopDisplay(itemType, true);
		}
		
		// The XP is looked up for the troop's level after the unlock or upgrade.
		int xpAmount = TroopConfig.GetUpgradeXP(itemType, ec.pm.GetTroopLevel(itemType), ec.GetNation());
		if(xpAmount > 0)
		{
			ec.pm.SimAdd(TagEnum.XP, xpAmount);
			string message = xpAmount.ToString() + UIMarkup.xpIcon;
			ec.AddBubbleText(message);
		}
		
		if(TroopConfig.Get(itemType).type == TagEnum.general)
		{
			// Reaching general level 3 also counts toward a separate lifetime stat.
			if(Main.GetInstance().pm.GetTroopLevel(itemType) == 3)
			{
				QuestMgr.AddLifetimeStat(TagEnum.general_upgrade_level3, 1);
			}
			QuestMgr.AddLifetimeStat(TagEnum.general_upgrade, 1);
			GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("armory_general"), ec.pm.GetTroopLevel(itemType)));
		}
		else
		{
			GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("armory_research"), TroopConfig.GetDisplayName(itemType, ec.GetNation())));
		}
		
		QuestMgr.AddLifetimeStat(TagEnum.troop_upgrade, 1);
	}
	
	private void FinishSpellResearch(TagEnum itemType)
	{	
		SpellMgr.instance.UpgradeSpell(itemType);

		// The XP comes from the spell's level after UpgradeSpell has raised it.
		int xpAmount = SpellConfig.Get(itemType).GetSpellLevel(SpellMgr.instance.GetSpellLevel(itemType)).xp;
		if(xpAmount > 0)
		{
			ec.pm.SimAdd(TagEnum.XP, xpAmount);
			string message = xpAmount.ToString() + UIMarkup.xpIcon;
			ec.AddBubbleText(message);
		}
		
		GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("spell_research_finished"), SpellMgr.instance.GetDisplayName(itemType)));
	}
	
	// Gems
	public bool CanBuyThrough()
	{
		// Buy-through is offered only while time remains and the player has at least the gem cost.
		if(GetResearchTimeLeft() > 0)
		{
			return GetBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
		}
		return false;
	}
	
	public int GetBuyThroughCost()
	{
		// The gem cost follows the remaining time, so it shrinks as the research runs.
		return BuyoutCalculator.ConvertTimeToGems(GetResearchTimeLeft(), true);
	}
	
	public void DoBuyThrough()
	{
		int balance = ec.pm.GetTotalStat(TagEnum.GEMS);
		string upgradeEventName = string.Empty;
		int upgradeLevel = 0;
		if(m_researchType == TagEnum.troop)
		{
			upgradeEventName = "troop_upgrade"; // Measurement requires this.
			upgradeLevel = TroopConfig.GetUpgradeLevel(m_itemBeingResearched) + 1;
		}
		else if(m_researchType == TagEnum.spell)
		{
			upgradeEventName = "troop_upgrade";
			upgradeLevel = SpellMgr.instance.GetSpellLevel(m_itemBeingResearched) + 1;
		}
		Analytics.Platform.SpendEvent("finish", upgradeEventName, string.Empty, TagEnum.GEMS, GetBuyThroughCost(), Tag.GetStringFromTag(m_itemBeingResearched), upgradeLevel, 1, balance, 0);
		
		ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_research);
		// Gems are charged at the cost for the time left at this call, then the research completes
		// through the normal finish path.
		ec.pm.SimSubtract(TagEnum.GEMS, GetBuyThroughCost());
		FinishResearch();
	}

	public object GetSaveObject()
	{
		Dictionary<string, object> dictionary = new Dictionary<string, object>();

		if(m_itemBeingResearched == TagEnum.NULL)
		{
			// The string "null" marks that no item is stored; LoadObject maps it back to
			// TagEnum.NULL.
			dictionary["m_itemBeingResearched"] = "null";
		}
		else
		{
			dictionary["m_itemBeingResearched"] = m_itemBeingResearched;
		}

		// The invariant culture keeps the decimal separator the same on every device locale,
		// matching the parser used on load.
		dictionary["m_researchStartTime"] = m_researchStartTime.ToString(CultureInfo.InvariantCulture);
		dictionary["nextState"]           = m_stateMachine.nextState;

		return dictionary;
	}

	public void LoadObject(object obj)
	{
		Dictionary<string, object> dictionary = obj as Dictionary<string, object>;
		
		// The older key m_troopBeingResearched is read first; a newer m_itemBeingResearched entry,
		// if present, overrides it.
		if(dictionary.ContainsKey("m_troopBeingResearched"))
		{
			if(dictionary["m_troopBeingResearched"] is string)
			{
				if((string)dictionary["m_troopBeingResearched"] == "null")
				{
					m_itemBeingResearched = TagEnum.NULL;
				}
				else
				{
					m_itemBeingResearched = Tag.GetTagFromString((string)dictionary["m_troopBeingResearched"]);
				}
			}
			else
			{
				// deprecated
				m_itemBeingResearched = (TagEnum)(int)dictionary["m_troopBeingResearched"];
			}
			
			// In this older branch only troop-list items count as troops, and everything else is
			// treated as a spell.
			if(IsTroop(m_itemBeingResearched))
			{
				m_researchType = TagEnum.troop;
			}
			else
			{
				m_researchType = TagEnum.spell;
			}
		}
		if(dictionary.ContainsKey("m_itemBeingResearched"))
		{
			if(dictionary["m_itemBeingResearched"] is string)
			{
				if((string)dictionary["m_itemBeingResearched"] == "null")
				{
					m_itemBeingResearched = TagEnum.NULL;
				}
				else
				{
					m_itemBeingResearched = Tag.GetTagFromString((string)dictionary["m_itemBeingResearched"]);
				}
			}
			else
			{
				// deprecated
				m_itemBeingResearched = (TagEnum)(int)dictionary["m_itemBeingResearched"];
			}
			
			// Troops and generals both load as troop research; any other item is treated as a
			// spell.
			if(IsTroop(m_itemBeingResearched) || IsGeneral(m_itemBeingResearched))
			{
				m_researchType = TagEnum.troop;
			}
			else
			{
				m_researchType = TagEnum.spell;
			}
		}
		// for old accounts, which didn't have this
		if(dictionary.ContainsKey("m_researchStartTime"))
		{
			// A start time stored as anything but a string resets to 0, which makes a loaded
			// research appear long finished.
			if(dictionary["m_researchStartTime"] is string)
			{
				m_researchStartTime = Util.ParseSavedDouble((string) dictionary["m_researchStartTime"]);
			}
			else
			{
				// deprecated
				m_researchStartTime = 0;
			}
		}

		m_stateMachine.nextState = (string)dictionary["nextState"];

		// The value "empty" is treated as idle.
		if(m_stateMachine.nextState == "empty")
			m_stateMachine.nextState = STATE_IDLE;

		// Re-entering the state makes its handlers run again so the progress bar or finished icon
		// reappears after loading.
		m_stateMachine.ReenterCurrentState();
	}
	#endregion	// save / load
	/// <summary>
	/// Reminder clock used by FixedUpdate: the start time and the current interval, both in
	/// Main.getTime() units.
	/// </summary>
	private double m_reminderStartTime;
	private double m_reminderInterval;
	/// <summary>
	/// Set when a reminder was skipped by chance, so the next eligible check shows one for certain.
	/// </summary>
	private bool m_force;
	
	/// <summary>
	/// Created lazily by EnsureGuitarPick and shown only while research is finished and waiting to
	/// be harvested.
	/// </summary>
	private GuitarPickController m_guitarPick;
	
}
