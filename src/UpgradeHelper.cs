/*
 * Tracks a building's level and runs its timed construction, upgrade and age-up jobs through a
 * small state machine, which is stepped by FixedUpdate and saved and loaded as state names.
 * StartUpgrade charges the cost and either levels up at once or records a start time and schedules
 * the upgrading state. Once the elapsed time reaches GetUpgradeTime, FinishUpgrade levels the
 * building, or for a town hall at level 2 or more waits in the age-ready state until AgeUp runs.
 * Leveling applies the per-level stat deltas from the entity's upgrade config, using a shared
 * counter so each level's deltas are added once. Action icons, refunds, rebates, notifications and
 * progress display all read the same level, start time and config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class UpgradeHelper
{
	/// <summary>
	/// The helper shares the entity's stats object, so the level it reads and writes is the
	/// entity's own level stat; name holds the enum name of the entity id and is later used to
	/// build a stat name.
	/// </summary>
	public UpgradeHelper(EntityController ec)
	{
		this.ec = ec;
		this.type = ec.entityId;
		this.name = TagEnum.GetName(typeof(TagEnum), this.type);
		this.m_stats = ec.m_stats;
	}

	/// <summary>
	/// Reads and writes go straight to the level stat in m_stats, so setting it from Reset,
	/// LoadObject, _LevelUp or GetSaveObject also runs the shared-level raise below.
	/// </summary>
	public int level
	{
		get
		{
			return this.m_stats.Get(TagEnum.level);
		}
		set
		{
			this.m_stats.Set(TagEnum.level, value);
			// Any level change raises the shared market, mill or storehouse level to match this
			// building; it is never lowered here.
			if(this.ec.GetTagComponent().HasTag(TagEnum.gold_mine))
			{
				this.RaiseSharedLevel(TagEnum.market_level, value);
			}else if(this.ec.GetTagComponent().HasTag(TagEnum.food_storage)){
				this.RaiseSharedLevel(TagEnum.mill_level, value);
			}else if(this.ec.GetTagComponent().HasTag(TagEnum.trade_good_storage)){
				this.RaiseSharedLevel(TagEnum.storehouse_level, value);
			}
		}
	}

	/// <summary>
	/// Tops a player-wide stat up to value by adding only the difference. For example, with
	/// market_level at 2 and value 4 it adds 2; with value 1 it adds nothing.
	/// </summary>
	private void RaiseSharedLevel(TagEnum tag, int value)
	{
		int current = Main.GetInstance().pm.GetTotalStat(tag);
		if(value > current)
		{
			Main.GetInstance().pm.AddNonPersistent(tag, value - current);
		}
	}

	/// <summary>
	/// String names are used only in save data; the integer codes below are what the state machine
	/// runs on, and GetSaveObject and LoadObject convert between them.
	/// </summary>
	public static string STATE_IDLE = "state_idle";
	public static string STATE_UPGRADING = "state_upgrading";
	public static string STATE_AGE_READY = "state_age_ready";
	public static string STATE_WAKING_UP = "state_waking_up";

	public static int STATE_IDLE2 = 1;
	public static int STATE_UPGRADING2 = 2;
	public static int STATE_AGE_READY2 = 3;
	public static int STATE_WAKING_UP2 = 4;

	/// <summary>
	/// Level from which the nation-specific art prefix applies in GetDisplayPrefix; it is copied
	/// from the config in InitOnceOnCreateNew.
	/// </summary>
	public int nationLevel;
	public bool nationSpecific;
	/// <summary>
	/// Index of the first level whose non-persistent deltas have not yet been applied. The three
	/// UpdateNonPersistent methods share it, so each level's deltas are added only once until a
	/// caller resets it to 0.
	/// </summary>
	private int m_updatedLevelStats = 0;
	private EntityController ec;
	private TagEnum type;
	private string name;
	private StateMachine2 m_stateMachine;
	/// <summary>
	/// Time the current job began, in Main.getTime units; the elapsed time, remaining time and
	/// progress all derive from it.
	/// </summary>
	private double m_startTime;
	private StatsHelper2 m_stats;
	/// <summary>
	/// Set when a job finishes and cleared when the idle state's slot-0 handler runs, so
	/// IsUpgrading stops reporting true while the state change is still pending.
	/// </summary>
	private bool m_isTransitionState;
	private Overlay m_overlay;
	private Display m_display;
	private GuitarPickController m_guitarPick;
	/// <summary>
	/// Refund choice shown in the cancel popup. The popup callback downgrades it when the
	/// free-cancel window runs out while the popup is open.
	/// </summary>
	private bool m_fullRefund;
	/// <summary>
	/// Set when a town hall age-up is bought through; it is saved, so LoadObject can show the
	/// age-complete window again until AgeUp clears it.
	/// </summary>
	private bool m_needsAgeUpConfirmation;
	/// <summary>
	/// -1 marks the cached max upgrade level as unknown; InvalidateCaches puts it back to -1.
	/// </summary>
	private int m_maxUpgradeLevel = -1;

	/// <summary>
	/// Citizens needed for the next level come from the next level's config; at the top level there
	/// is no next entry and the result is 0.
	/// </summary>
	public int NumCitizensConsumed()
	{
		if(Config().upgradeConfigs.Count > (level + 1))
			return Config().upgradeConfigs[level + 1].numCitizens;
		return 0;
	}

	public string GetJobType()
	{
		if(this.ec.HasTag(TagEnum.caravan))
			return "GATHERING";
		// Level 0 means the building has not been finished yet, so its job is construction rather
		// than an upgrade.
		if(this.level == 0)
			return "BUILDING";
		return "UPGRADING";
	}

	public bool IsUpgrading()
	{
		// A job counts as running while the machine is in the upgrading state and has not just
		// finished, or while the upgrading state is scheduled as the next state, as it is right
		// after StartUpgrade.
		return (this.m_stateMachine.currentState == UpgradeHelper.STATE_UPGRADING2 && !this.m_isTransitionState) || this.m_stateMachine.nextState == UpgradeHelper.STATE_UPGRADING2;
	}

	public Bounds GetJobSite()
	{
		return this.ec.isobody.GetBounds();
	}

	public Bounds GetWorkSite()
	{
		return this.ec.isobody.GetBounds();
	}

	/// <summary>
	/// Any state other than upgrading counts as complete, including age-ready.
	/// </summary>
	public bool IsJobComplete()
	{
		return this.m_stateMachine.currentState != UpgradeHelper.STATE_UPGRADING2;
	}

	public bool IsBuilderJobComplete()
	{
		return this.m_stateMachine.currentState != UpgradeHelper.STATE_UPGRADING2;
	}

	/// <summary>
	/// Buying through is offered only during a running job, and only when the player's gems cover
	/// the current buy-through cost.
	/// </summary>
	public bool CanBuyThrough()
	{
		return this.m_stateMachine.currentState == UpgradeHelper.STATE_UPGRADING2 && this.ec.GetJobBuyThroughCost() <= this.ec.pm.GetTotalStat(TagEnum.GEMS);
	}

	/// <summary>
	/// Gems are subtracted before FinishUpgrade(true), and the forced flag makes a town hall ask
	/// for age-up confirmation.
	/// </summary>
	public void DoJobBuyThrough()
	{
		ParticleEffectsMgr.instance.Play(TagEnum.ageUp, this.ec);
		Analytics.GetEvent<SpendEvent>().FinishBuilding(this.ec);
		this.ec.pm.SimSubtract(TagEnum.GEMS, this.ec.GetJobBuyThroughCost());
		this.FinishUpgrade(true);
	}

	/// <summary>
	/// Same finish as a paid buy-through, without charging gems or logging a spend event.
	/// </summary>
	public void DoFreeBuyThrough()
	{
		ParticleEffectsMgr.instance.Play(TagEnum.ageUp, this.ec);
		this.FinishUpgrade(true);
	}

	/// <summary>
	/// Adds the finish and cancel icons, and only while a job runs. Cancel is left out when rails
	/// are enabled, unless they allow free actions.
	/// </summary>
	private void _FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		if(this.ec.IsUpgrading())
		{
			ActionIconData actionIconData = new ActionIconData();
			actionIconData.id = "action_finish";
			actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_finish");
			actionIconData.cost = this.ec.GetJobBuyThroughCost();
			actionIconData.costType = TagEnum.GEMS;
			actionIconData.icon = "finish";
			// The affordability check runs again when the icon is tapped, because gems may have
			// changed since the list was built.
			actionIconData.action = delegate ()
			{
				if(this.ec.CanBuyThrough())
				{
					this.ec.DoBuyThrough();
				}else{
					WinMgr.GetInstance().NotEnoughCrowns();
				}
			};
			actionIconDataList.Add(actionIconData);

			if(!RailsMgr.Instance.IsEnabled() || RailsMgr.Instance.AllowFreeUnderFive())
			{
				ActionIconData cancelActionIconData = new ActionIconData();
				cancelActionIconData.id = "action_cancel";
				cancelActionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cancel");
				cancelActionIconData.icon = "cancel";
				cancelActionIconData.action = delegate ()
				{
					// The refund kind is chosen at tap time: full if less than FREE_CANCEL_BUFFER
					// has passed since the job began, half otherwise. The amounts in the text come
					// from GetRefund, which makes the same time test on its own.
					string popupMsgKey = (this.ec.GetLevel() > 0) ? "popup_upgrade_refund_half" : "popup_construction_refund_half";
					this.m_fullRefund = false;
					double timeElapsed = this.GetUpgradeTime() - this.GetJobTimeLeft();
					if(timeElapsed < GlobalVars.FREE_CANCEL_BUFFER)
					{
						popupMsgKey = (this.ec.GetLevel() > 0) ? "popup_upgrade_refund_full" : "popup_construction_refund_full";
						this.m_fullRefund = true;
					}
					string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
					string body = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc(popupMsgKey), new object[]
					{
							NumericFormatter.ToDelimitedString(this.GetRefund().Value),
							UIMarkup.GetResourceTextIcon(this.GetRefund().Key)
					});
					// The first callback gets the open popup. If the free-cancel window has run
					// out while a full refund was shown, it switches to the half-refund text. The
					// second callback cancels only if the job is still running, since it may have
					// finished while the popup was open.
					WinMgr.GetInstance().ShowYesNoPopup(title, body, delegate (PopupWinController popupWinController)
					{
						if(this.m_fullRefund && (this.GetUpgradeTime() - this.GetJobTimeLeft()) > GlobalVars.FREE_CANCEL_BUFFER)
						{
							this.m_fullRefund = false;
							popupWinController.bodyLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_upgrade_refund_half"), new object[]
							{
									NumericFormatter.ToDelimitedString(this.GetRefund().Value),
									UIMarkup.GetResourceTextIcon(this.GetRefund().Key)
							});
						}
					},
					delegate
					{
						if(this.IsUpgrading())
						{
							this.ec.CancelUpgrade();
							// Cancelling at level 0 removes the building, so the town hall's road
							// connections are checked again.
							this.UpdateRoadConnections(true);
						}
					});
				};
				actionIconDataList.Add(cancelActionIconData);
			}
		}
	}

	/// <summary>
	/// Town hall variant: it shows an age-up icon in place of the plain upgrade icon, then the
	/// finish and cancel icons. Before the first-time flow is finished, rails can hide everything.
	/// </summary>
	public void FillActionIconDataListTownHall(List<ActionIconData> actionIconDataList)
	{
		bool ftueFinished = Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0;

		if (!ftueFinished && RailsMgr.Instance.IsEnabled() && !RailsMgr.Instance.AllowAgeUp())
		{
			return;
		}

		if(!this.ec.IsUpgrading())
		{
			ActionIconData actionIconData = this._GetActionIconData();
			if(this.HasNextUpgradeLevel())
			{
				actionIconData.id = "action_ageup";
				actionIconData.title = Age.GetShortAgeName(level + 1);
				// Icon follows the age being reached: level 3 shows "age4".
				switch(level)
				{
					case 1: actionIconData.icon = "age2"; break;
					case 2: actionIconData.icon = "age3"; break;
					case 3: actionIconData.icon = "age4"; break;
					case 4: actionIconData.icon = "age5"; break;
					case 5: actionIconData.icon = "age6"; break;
					case 6: actionIconData.icon = "age7"; break;
					case 7: actionIconData.icon = "age8"; break;
					default: actionIconData.icon = "age2"; break; //should not happen
				}
			}
			else
			{
				actionIconData.id = "action_ageup";
				int nextAge = level + 1;
				actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("age_" + nextAge);
				actionIconData.icon = "age" + nextAge;
				actionIconData.action = delegate ()
				{
					WinMgr.GetInstance().ShowComingSoonAgeWin(nextAge);
				};
			}
			actionIconDataList.Add(actionIconData);
		}
		this._FillActionIconDataList(actionIconDataList);
	}

	/// <summary>
	/// Builds the shared upgrade icon from the next level's cost type, amount and citizen need. An
	/// alliance gate below level 1 is labelled as a repair.
	/// </summary>
	private ActionIconData _GetActionIconData()
	{
		ActionIconData actionIconData = new ActionIconData();
		actionIconData.id = "action_upgrade";
		string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_upgrade");
		if(this.ec.HasTag(TagEnum.alliance_gate) && this.ec.GetLevel() < 1)
		{
			title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_repair");
		}
		actionIconData.title = title;
		actionIconData.icon = "upgrade";
		actionIconData.costType = this.GetUpgradeType();
		actionIconData.cost = this.GetUpgradeAmount();
		actionIconData.citizensConsumed = NumCitizensConsumed();
		actionIconData.action = delegate ()
		{
			WinMgr.GetInstance().ShowUpgradeWin(this.ec);
		};
		return actionIconData;
	}

	/// <summary>
	/// Citizen homes never get the upgrade icon from this method; the finish and cancel icons are
	/// still added during a job.
	/// </summary>
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		if(this.HasNextUpgradeLevel() && !this.ec.IsUpgrading() && !this.ec.GetTagComponent().HasTag(TagEnum.citizen_home))
		{
			ActionIconData actionIconData = this._GetActionIconData();
			actionIconDataList.Add(actionIconData);
		}
		this._FillActionIconDataList(actionIconDataList);
	}

	public void FixedUpdate()
	{
		// Outside the peaceful home the machine is not stepped, so no job finishes there. The
		// start time keeps counting, though, and an overdue job finishes on the first tick after
		// returning.
		if (!Main.GetInstance().IsAtPeacefulHome())
			return;
		this.m_stateMachine.Tick();
	}

	public void Update()
	{
		// The null check covers calls made before InitOnceOnCreateNew has built the state machine.
		if(this.m_stateMachine != null && this.m_stateMachine.currentState == UpgradeHelper.STATE_UPGRADING2)
			this.UpdateProgressBar();
	}

	/// <summary>
	/// Config index equals level, so a next level exists while level + 1 is no more than the last
	/// index.
	/// </summary>
	public bool HasNextUpgradeLevel()
	{
		return this.GetMaxLevel() >= this.level + 1;
	}

	/// <summary>
	/// All four must hold: enough free citizens, enough of the cost resource, below the player's
	/// level cap for this type, and the entity not researching.
	/// </summary>
	public bool CanUpgrade()
	{
		return Main.GetInstance().citizenManager.GetNumCitizensAvailable() >= NumCitizensConsumed()
			&& this.ec.pm.GetTotalStat(this.GetUpgradeType()) >= this.GetUpgradeAmount()
			&& !this.AtMaxUpgrades()
			&& !ec.IsResearching();
	}

	public void InvalidateCaches()
	{
		m_maxUpgradeLevel = -1;
	}

	/// <summary>
	/// The cap is the player's max stat named "LEVEL_" plus the upper-cased type name. A type named
	/// farm would read LEVEL_FARM. It is cached until InvalidateCaches.
	/// </summary>
	public int GetMaxUpgradeLevel()
	{
		if (m_maxUpgradeLevel == -1)
			m_maxUpgradeLevel = this.ec.pm.GetTotalMaxStat(Tag.GetTagFromString("LEVEL_" + this.name.ToUpper()));
		return m_maxUpgradeLevel;
	}

	public bool AtMaxUpgrades()
	{
		return this.m_stats.Get(TagEnum.level) >= GetMaxUpgradeLevel();
	}

	/// <summary>
	/// Order matters. The job and progress bar stop, the state drops to idle and the refund is
	/// paid. Then either the building is deleted, if it was never built, or the entity is saved.
	/// </summary>
	public void CancelUpgrade()
	{
		Main.GetInstance().citizenManager.StopCitizenJob(this.ec);
		this.m_overlay.SetProgressBarActive(false);
		this.m_stateMachine.currentState = this.m_stateMachine.nextState = UpgradeHelper.STATE_IDLE2;
		this.ec.UpdateDisplay();
			// The refund is taken while the level is still the pre-upgrade one, so it is based on
			// the cost of the level being cancelled.
			KeyValuePair<TagEnum, int> refund = this.GetRefund();
			int oldAmount = this.ec.pm.GetTotalStat(refund.Key);
			int oldMaxAmount = this.ec.pm.GetTotalMaxStat(refund.Key);
		Analytics.GetEvent<SpendEvent>().CancelBuilding(this.ec, refund.Key, refund.Value, oldAmount, oldMaxAmount);
		this.ec.pm.SimAdd(refund.Key, refund.Value);
		this.ec.CancelCurrentSpeedUpRequest();
		this.ec.ResetTends();

		// Cancelling a town hall at age 3 removes nation bonuses, and it removes the first bonus
		// troop's type from every barracks.
		if(ec.GetTagComponent().HasTag(TagEnum.town_hall) && ec.GetAge() == 3)
		{
			ec.pm.ClearNationBonuses();
			IList<EntityController> bonusTroops = Main.GetInstance().tagQuery.Get(TagEnum.bonus_troop);
			if(bonusTroops.Count > 0)
			{
				EntityController bonusEc = bonusTroops[0];
				TagEnum bonusType = bonusEc.entityId;
				IList<EntityController> barracks = Main.GetInstance().tagQuery.Get(TagEnum.barracks);
				foreach(EntityController barracksEc in barracks)
				{
					barracksEc.RemoveTroopType(bonusType);
				}
			}
		}
		// An unbuilt building is removed from the world. An alliance gate stays at level 0.
		if(this.level == 0 && !ec.GetTagComponent().HasTag(TagEnum.alliance_gate))
		{
			ActionWinController.GetInstance().HideActionWin();
			Main.GetInstance().RemoveFromSimulation(ec);
			Main.GetInstance().DeleteGameObject(this.ec);
		}else{
			Main.GetInstance().UpdateEntity(this.ec);
		}

		Main.GetInstance().SavePlayerState();
	}

	/// <summary>
	/// Archers are the only free unit. They are given only when the player has the
	/// ARCHERS_WITH_MIL_BUILDS stat and this is a military or defensive building.
	/// </summary>
	private TagEnum FindFreeUnitsGiven()
	{
		if(ec.pm.GetTotalStat(Tag.GetTagFromString("ARCHERS_WITH_MIL_BUILDS")) > 0)
			if(ec.IsMilitaryBuilding() || ec.IsDefensiveBuilding())
				return TagEnum.archer;
		return TagEnum.NULL;
	}

	/// <summary>
	/// Adds as many units as the matching stat's value. They come from this building if it is a
	/// barracks, otherwise from a barracks that TroopFactoryHelper finds.
	/// </summary>
	private void GiveFreeUnits(TagEnum freeUnit)
	{
		TagEnum attrib = TagEnum.NULL;
		if(freeUnit == TagEnum.archer)
			attrib = TagEnum.ARCHERS_WITH_MIL_BUILDS;
		EntityController BarracksToUse = ec;
		if(!ec.GetTagComponent().HasTag(TagEnum.barracks))
			BarracksToUse = TroopFactoryHelper.FindTroopFactoryEntity(TagEnum.barracks);
		for(int i = 0; i < ec.pm.GetTotalStat(attrib); i++)
		{
			Util.AddTroopToSimulation(BarracksToUse, freeUnit, TroopCampHelper.MethodToFormation.MOVE, true);
		}
	}

	/// <summary>
	/// Rebates are never given in gems or for roads, and need a positive BUILDING_REBATE_AMOUNT
	/// stat.
	/// </summary>
	private bool IsRebateAvailable()
	{
		if(this.GetRebate().Key == TagEnum.GEMS)
			return false;
		if(this.ec.GetTagComponent().HasTag(TagEnum.road))
			return false;
		if(this.ec.pm.GetTotalStat(TagEnum.BUILDING_REBATE_AMOUNT) > 0)
			return true;
		return false;
	}

	public bool IsConstructed()
	{
		return level > 0;
	}

	/// <summary>
	/// Credits the rebate to the player, logs it and posts a message. The message is a construction
	/// one at level 0, an upgrade one otherwise.
	/// </summary>
	private void GiveRebate()
	{
		KeyValuePair<TagEnum, int> rebate = this.GetRebate();
			int oldAmount = this.ec.pm.GetTotalStat(rebate.Key);
			int oldMaxAmount = this.ec.pm.GetTotalMaxStat(rebate.Key);		
		Analytics.GetEvent<EarnEvent>().Rebate(this.ec, rebate.Key, rebate.Value, oldAmount, oldMaxAmount);
		this.ec.pm.SimAdd(rebate.Key, rebate.Value);
		string message = string.Empty;
		if(this.ec.GetLevel() > 0)
			message = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_complete_rebate");
		else
			message = Main.GetInstance().miscMessagesMgr.GetWithLoc("construction_complete_rebate");
		GlobalMessage.Add(string.Format(
			message,
			new object[]{
				NumericFormatter.ToDelimitedString(rebate.Value),
				UIMarkup.GetResourceTextIcon(rebate.Key),
				this.ec.GetDisplayName()
			}));
	}

	/// <summary>
	/// The rebate is a percentage of the cost, truncated to an integer. With BUILDING_REBATE_AMOUNT
	/// 10 and a cost of 505, it gives 50. For level-0 ramping buildings, the cost is the ramping
	/// step after the current count of this type.
	/// </summary>
	private KeyValuePair<TagEnum, int> GetRebate()
	{
		KeyValuePair<TagEnum, int> rebate;
		if(this.level == 0 && MarketItemConfig.HasRampingCosts(this.ec.entityId))
		{
			int tcount = Main.GetInstance().tagQuery.Get(this.type).Count;
			TagEnum tag = MarketItemConfig.GetRampingCost(this.ec.entityId, tcount + 1).tag;
			int amount = MarketItemConfig.GetRampingCost(this.ec.entityId, tcount + 1).GetAmount();
			float percent = this.ec.pm.GetTotalStat(TagEnum.BUILDING_REBATE_AMOUNT) / 100f;
			int refund = (int)((float)amount * percent);
			rebate = new KeyValuePair<TagEnum, int>(tag, refund);
		}else{
			rebate = new KeyValuePair<TagEnum, int>(GetUpgradeType(), (int)((float)GetUpgradeAmount() * (ec.pm.GetTotalStat(TagEnum.BUILDING_REBATE_AMOUNT) / 100f)));
		}
		return rebate;
	}

	/// <summary>
	/// Refunds half the cost with integer division (999 refunds 499), or the full cost within
	/// FREE_CANCEL_BUFFER of the start.
	/// </summary>
	public KeyValuePair<TagEnum, int> GetRefund()
	{
		KeyValuePair<TagEnum, int> refund;
		int divider = 2;
		double timeElapsed = this.GetUpgradeTime() - this.GetJobTimeLeft();
		if(timeElapsed < GlobalVars.FREE_CANCEL_BUFFER)
			divider = 1;
		
		if(this.level == 0 && MarketItemConfig.HasRampingCosts(this.ec.entityId))
		{
			// The building being cancelled is still counted by tagQuery, so the count already
			// gives the ramping step StartUpgrade charged when the building was added.
			int tcount = Main.GetInstance().tagQuery.Get(this.type).Count;
			refund = new KeyValuePair<TagEnum, int>(MarketItemConfig.GetRampingCost(this.ec.entityId, tcount).tag, 
			                                        MarketItemConfig.GetRampingCost(this.ec.entityId, tcount).GetAmount() / divider);

		}else{
			refund = new KeyValuePair<TagEnum, int>(this.GetUpgradeType(), this.GetUpgradeAmount() / divider);
		}
		
		return refund;
	}

	/// <summary>
	/// Charges the normal upgrade cost, levels up at once and saves both the entity and the player.
	/// </summary>
	public void StartInstantUpgrade()
	{
		StartUpgrade (false, true, 0, false, true, true, true);
	}

	/// <summary>
	/// The job is instant if its time is 0.1 or less, if it is a road purchase, or if the caller
	/// forces it. Only a timed job assigns citizens. Costs are skipped in god mode and for
	/// buildings placed from the stash.
	/// </summary>
	public void StartUpgrade(bool fromStash = false, bool shouldLevel = true, int previouslyAddedThisUpdate = 0, bool roadPurchase = false, bool instantOverride = false, bool savePlayerState = true, bool saveEntity = true, int numCoalesced = 0)
	{
		bool instant = false;
		if(this.GetUpgradeTime() <= 0.1f)
			instant = true;
		if(roadPurchase)
			instant = true;
		if(instantOverride)
			instant = true;
		if(!instant)
		{
			Main.GetInstance().citizenManager.StartCitizenJob(this.ec);
			AudioMgr.Play(TagEnum.building, AudioClipAction.Upgrade);
		}
		if(!Main.godMode && !fromStash)
		{
			if(this.level == 0 && MarketItemConfig.HasRampingCosts(this.type))
			{
				// previouslyAddedThisUpdate makes buildings placed in the same update pay
				// successive ramping steps. With 3 built and 1 already added this update, tcount
				// is 4 and step 5 is charged.
				int tcount = Main.GetInstance().tagQuery.Get(this.type).Count + previouslyAddedThisUpdate;
				TagEnum tag = MarketItemConfig.GetRampingCost(this.type, tcount + 1).tag;
				int amount = MarketItemConfig.GetRampingCost(this.type, tcount + 1).GetAmount();
				int oldAmount = this.ec.pm.GetTotalStat(tag);
				int oldMaxAmount = this.ec.pm.GetTotalMaxStat(tag);
				// For a batch of coalesced placements, the spend event is logged once, on the
				// first, with the batch size as its count. Every placement still pays its own
				// cost.
				if(numCoalesced == 0 || previouslyAddedThisUpdate == 0) {
					int numAdded = numCoalesced == 0 ? 1 : numCoalesced;
					Analytics.GetEvent<SpendEvent>().StartBuilding(this.ec, tag, amount, oldAmount, oldMaxAmount, numAdded, 1);
				}
				this.ec.pm.SimSubtract(tag, amount);
			}else{
				TagEnum tag = this.GetUpgradeType();
				if(shouldLevel)
				{
					int oldAmount = this.ec.pm.GetTotalStat(tag);
					int oldMaxAmount = this.ec.pm.GetTotalMaxStat(tag);
					if(numCoalesced == 0 || previouslyAddedThisUpdate == 0) {
						int numAdded = numCoalesced == 0 ? 1 : numCoalesced;
						Analytics.GetEvent<SpendEvent>().StartBuilding(this.ec, tag, this.GetUpgradeAmount(), oldAmount, oldMaxAmount, numAdded, 1);
					}
					this.ec.pm.SimSubtract(tag, this.GetUpgradeAmount());
				}else{
					int amount = this.GetInitialCost();
					if(MarketItemConfig.HasRampingCosts(this.type))
					{
						int tcount = Main.GetInstance().tagQuery.Get(this.type).Count + previouslyAddedThisUpdate;
						amount = MarketItemConfig.GetRampingCost(this.type, tcount + 1).GetAmount();
					}
					int startAmount = Tag.HasTag(ec, TagEnum.road) ? 0 : 1;
					int oldAmount = this.ec.pm.GetTotalStat(tag);
					if(numCoalesced == 0 || previouslyAddedThisUpdate == 0) {
						int numAdded = numCoalesced == 0 ? 1 : numCoalesced;
						Analytics.GetEvent<SpendEvent>().StartBuilding(this.ec, tag, amount, oldAmount, numAdded, startAmount, 1);
					}
					this.ec.pm.SimSubtract(tag, amount);
				}
			}
		}
		
		if(instant)
		{
			ParticleEffectsMgr.instance.Play(TagEnum.buildingFinish, this.ec);
			AudioMgr.Play(TagEnum.building, AudioClipAction.Finish);
			AudioMgr.Play(TagEnum.buy_through);
			// DoEmissaryLogic runs before LevelUp, so its town hall check and age use the level
			// before this upgrade.
			if (shouldLevel)
			{
				this.ec.OnInstantUpgrade();
				DoEmissaryLogic(true);
				this.ec.LevelUp();
				this.ec.UpdateDisplay();
				if (saveEntity)
				{
					Main.GetInstance().UpdateEntity(this.ec);
				}
			}
		}else{
			// A timed job only schedules the upgrading state. Progress and finishing then come
			// from the state machine's ticks measured from m_startTime.
			this.m_startTime = Main.getTime();
			this.m_stateMachine.nextState = UpgradeHelper.STATE_UPGRADING2;
			if(saveEntity)
			{
				Main.GetInstance().UpdateEntity(this.ec);
			}
			
			DoEmissaryLogic();
		}

		if (savePlayerState)
		{
			Main.GetInstance().SavePlayerState();
		}
	}

	/// <summary>
	/// For a built town hall, age is the target age. STARTED_AGE, a string attribute, records the
	/// highest target already started, so each age's emissary rails start only once. For age 3 the
	/// else belongs to the inner if: an instant age-up gets the peace-treaty rails and a timed one
	/// the bronze rails.
	/// </summary>
	void DoEmissaryLogic(bool instant = false)
	{
		if(ec.GetTagComponent().HasTag(TagEnum.town_hall) && this.level > 0)
		{
			int age = ec.GetAge() + 1;
			int startedAge = int.Parse(ec.pm.attribs.attribs["STARTED_AGE"]);
			if(age > startedAge)
			{
				ec.pm.attribs.attribs["STARTED_AGE"] = age.ToString();
				if(age == 3)
					if(instant)
						RailsMgr.Instance.Go("emissary_bronze_and_peace_treaty", true);
				else
					RailsMgr.Instance.Go("emissary_bronze", true);
				
				if(age == 5)
					RailsMgr.Instance.Go("emissary_classical", true);
				
				if(age == 6)
					RailsMgr.Instance.Go("emissary_medieval", true);
				
				if(age == 7)
					RailsMgr.Instance.Go("emissary_gunpowder", true);
				
				if(age == 8)
					RailsMgr.Instance.Go("emissary_enlightenment", true);
			}
		}
	}

	/// <summary>
	/// Levels up without charging, effects or a player save; only the entity is saved.
	/// </summary>
	public void InstantUpgrade()
	{
		this.ec.LevelUp();
		this.ec.UpdateDisplay();
		Main.GetInstance().UpdateEntity(this.ec);
	}

	/// <summary>
	/// Secondary art is "construction" or "upgrade" while a job runs or is scheduled, otherwise
	/// "built". If the art has no such state, the secondary state is removed.
	/// </summary>
	public void UpdateSecondaryDisplay()
	{
		string secondaryState = string.Empty;
		if(this.m_stateMachine.currentState == UpgradeHelper.STATE_UPGRADING2 || this.m_stateMachine.nextState == UpgradeHelper.STATE_UPGRADING2)
		{
			if(this.level == 0)
				secondaryState = "construction";
			else
				secondaryState = "upgrade";
		}else{
			secondaryState = "built";
		}
		
		if(this.m_display.HasSecondaryState(secondaryState))
			this.m_display.ChangeSecondaryState(secondaryState);
		else
			this.m_display.RemoveCurrentState("secondary");
	}

	/// <summary>
	/// At level 0 the current display state is removed and the prefix is empty.
	/// </summary>
	public void UpdateDisplay()
	{
		if(this.level == 0) 
			this.m_display.RemoveCurrentState();
		string prefix = this.ec.GetDisplayPrefix();
		if(this.m_display.HasState(prefix))
			this.m_display.changeState(prefix, false, true);
		this.ec.UpdateSecondaryDisplay();
	}

	/// <summary>
	/// Level 3 gives "level_3". If the building is nation-specific, level 3 is at or above
	/// nationLevel and the nation art prefix P is not empty, it becomes "P_level_3".
	/// </summary>
	public string GetDisplayPrefix()
	{
		string prefix = string.Empty;
		if(this.level > 0)
		{
			prefix = "level_" + this.level.ToString();
			if(this.nationSpecific && this.level >= this.nationLevel && NationConfig.GetBuildingArtSetPrefix(this.ec) != string.Empty)
				prefix = NationConfig.GetBuildingArtSetPrefix(this.ec) + "_" + prefix;
		}
		return prefix;
	}

	/// <summary>
	/// Handlers are keyed by state code and slot. The waking-up state has no handlers.
	/// </summary>
	private void InitStateMachine()
	{
		this.m_stateMachine = new StateMachine2(4);
		this.m_stateMachine.register(UpgradeHelper.STATE_IDLE2, 0, delegate
		{
			this.ec.UpdateDisplay();
			this.m_isTransitionState = false;
		});
		// Slot 0 of the upgrading state shows the progress bar with its workers. For a road, every
		// road is also told which road is being upgraded.
		this.m_stateMachine.register(UpgradeHelper.STATE_UPGRADING2, 0, delegate
		{
			this.ec.UpdateDisplay();
			this.m_overlay.SetProgressBarActive(true);
			this.m_overlay.SetProgressBarWorkers(this.ec);
			this.m_overlay.SetProgressBarIcon("upgrade", "isSpriteSmall");
			if(this.ec.GetTagComponent().HasTag(TagEnum.road))
			{
				IList<EntityController> roadList = Main.GetInstance().tagQuery.Get(TagEnum.road);
				foreach(EntityController eController in roadList)
				{
					eController.SetUpgradingRoad(ec);
				}
			}
		});
		// Slot 2 finishes the job once the time since m_startTime reaches GetUpgradeTime;
		// FixedUpdate's Tick drives this check.
		this.m_stateMachine.register(UpgradeHelper.STATE_UPGRADING2, 2, delegate
		{
			if(Main.getTime() - this.m_startTime >= (double)this.GetUpgradeTime())
			{
				this.FinishUpgrade(false);
			}
		});
		// The age-ready handlers show the next-age icon on a pick created on first use, and hide
		// it again in slot 1.
		this.m_stateMachine.register(UpgradeHelper.STATE_AGE_READY2, 0, delegate
		{
			this.EnsureGuitarPick();
			Util.EnableGameObject(this.m_guitarPick.gameObject);
			string icon = "age" + (this.level + 1).ToString();
			this.m_guitarPick.SetIcon(icon);
		});
		this.m_stateMachine.register(UpgradeHelper.STATE_AGE_READY2, 1, delegate
		{
			if(this.m_guitarPick != null)
				Util.DisableGameObject(this.m_guitarPick.gameObject);
		});
	}

	private void EnsureGuitarPick()
	{
		if(this.m_guitarPick == null)
			m_guitarPick = Util.AttachGuitarpickToGameObject(ec, GuitarPick.Icon.Age);
	}

	/// <summary>
	/// A town hall at level 2 or more does not level here. It moves to age-ready and waits for
	/// AgeUp. A forced finish also sets the confirmation flag and opens the age-complete window.
	/// Every other building levels up right away and heads back to idle.
	/// </summary>
	private void FinishUpgrade(bool force = false)
	{
		AudioMgr.Play(TagEnum.building, AudioClipAction.Finish);
		if(this.ec.GetTagComponent().HasTag(TagEnum.town_hall) && this.ec.GetLevel() >= 2)
		{
			this.m_stateMachine.nextState = UpgradeHelper.STATE_AGE_READY2;

			if(force)
			{
				m_needsAgeUpConfirmation = true;
				WinMgr.GetInstance().ShowResearchCompleteAge(ec);
			}
		}else{
			this.ec.LevelUp();
			this.m_stateMachine.nextState = UpgradeHelper.STATE_IDLE2;
			this.m_isTransitionState = true;
		}
		// The shared market, mill and storehouse levels only rise to match this building; they are
		// never lowered here, and only Reset clears them.
		if(this.ec.GetTagComponent().HasTag(TagEnum.gold_mine))
		{
			this.RaiseSharedLevel(TagEnum.market_level, this.ec.GetLevel());
		}else if(this.ec.GetTagComponent().HasTag(TagEnum.food_storage)){
			this.RaiseSharedLevel(TagEnum.mill_level, this.ec.GetLevel());
		}else if(this.ec.GetTagComponent().HasTag(TagEnum.trade_good_storage)){
			this.RaiseSharedLevel(TagEnum.storehouse_level, this.ec.GetLevel());
		}
		// Clean-up runs on both paths: the bar is hidden, the citizens are released, speed-up
		// requests and tends are cleared, and the entity and player state are saved.
		this.m_overlay.SetProgressBarActive(false);
		Main.GetInstance().citizenManager.StopCitizenJob(this.ec);
		this.ec.CancelCurrentSpeedUpRequest();
		this.ec.ResetTends();
		Main.GetInstance().UpdateEntity(this.ec);
		Main.GetInstance().SavePlayerState();
	}

	public void OnAddedToSimulation()
	{
		ec.UpdateDisplay();
		UpdateRoadConnections(false);
	}

	/// <summary>
	/// Negative once the job is overdue; GetRefund and the notification delay both use it.
	/// </summary>
	public double GetJobTimeLeft()
	{
		double timeLeft = this.GetUpgradeTime() - (Main.getTime() - this.m_startTime);
		return timeLeft;
	}

	/// <summary>
	/// Moves the start time by delta. A delta of -60 finishes the job 60 units sooner, and a
	/// positive delta delays it.
	/// </summary>
	public void UpdateJobTime(double delta)
	{
		this.m_startTime += delta;
	}

	private void UpdateProgressBar()
	{
		double num = Main.getTime() - this.m_startTime;
		double upgradeTimeDouble = this.GetUpgradeTime();
		if(upgradeTimeDouble <= 0.0)//divide by 0 = this bad
			return;
		// The fraction is capped at 1. With 30 elapsed of 120 the slider shows 0.25 and the text
		// shows 90.
		float num2 = (float)(Math.Min(num, upgradeTimeDouble) / upgradeTimeDouble);
		this.m_overlay.UpdateProgressBarSlider(num2);
		this.m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(Math.Round(upgradeTimeDouble - num)));
	}


	/// <summary>
	/// Tapping a town hall is a harvest only while it waits in age-ready.
	/// </summary>
	public bool CanHarvest()
	{
		if(this.m_stateMachine.currentState == UpgradeHelper.STATE_AGE_READY2)
			return true;
		return false;
	}

	public bool ShouldHarvestOnTap()
	{
		if(this.m_stateMachine.currentState == UpgradeHelper.STATE_AGE_READY2)
			return true;
		return false;
	}

	/// <summary>
	/// Completes a waiting age-up, clears the confirmation flag, and releases citizens and the bar
	/// as FinishUpgrade does.
	/// </summary>
	public void AgeUp()
	{
		m_needsAgeUpConfirmation = false;
		this.ec.LevelUp();
		this.m_stateMachine.nextState = UpgradeHelper.STATE_IDLE2;
		this.m_isTransitionState = true;
		Main.GetInstance().citizenManager.StopCitizenJob(this.ec);
		this.m_overlay.SetProgressBarActive(false);
		Main.GetInstance().UpdateEntity(this.ec);
		Main.GetInstance().SavePlayerState();
	}

	/// <summary>
	/// The rebate is computed before the level rises, so it uses the cost of the level just
	/// reached. The deltas for the new level are then applied: the non-persistent ones once through
	/// the counter, and the persistent player ones directly.
	/// </summary>
	private void _LevelUp()
	{
		if(this.IsRebateAvailable())
			this.GiveRebate();
		this.level++;
		RailsMgr.Instance.OnFinishUpgrade(type, level);
		this.UpdateNonPersistentStats(true);
		this.ProcessPersistentLevelDelta(this.level);
		TagEnum freeUnit = this.FindFreeUnitsGiven();
		// Troop capacity is checked once, before the loop, so all free units are added when there
		// is any room.
		if((int)freeUnit != (int)TagEnum.NULL && !Main.GetInstance().troopMgr.IsAtTroopCapacity())
		{
			this.GiveFreeUnits(freeUnit);
		}
	}

	public void LevelUp()
	{
		_LevelUp();
		SelectedInfoWinController selectedInfoWinController = this.m_overlay.selectedInfoWin;
		if (selectedInfoWinController != null)
		{
			selectedInfoWinController.SetLevelLabel(ec);
		}
		
		// Only storage buildings report the age-up user event.
		if (ec.GetTagComponent().HasTag(TagEnum.storage_building))
		{
			Analytics.Platform.UserEvent(TagEnum.event_ageup);
		}
	}

	/// <summary>
	/// Config time is multiplied by 60; ramping build times for unbuilt buildings are used as they
	/// are. UPGRADE_BONUS is a percentage cut: with 20, a time of 600 becomes 480. The top level
	/// gives 0.
	/// </summary>
	public float GetUpgradeTime ()
	{
			if (!HasNextUpgradeLevel())
			{
			return 0;
			}
		float time = Config().upgradeConfigs[this.level + 1].time * 60f;
		if(this.level == 0 && MarketItemConfig.HasRampingBuildTimes(this.type))
		{
			// Once in the simulation this building counts itself, so the count is lowered to
			// exclude it; count + 1 is then its position among buildings of its type.
			int count = Main.GetInstance().tagQuery.Get(this.type).Count;
			if(this.ec.InSimulation)
				count--;
			time = MarketItemConfig.GetRampingBuildTime(this.type, count + 1);
		}
		int timeReduction = 100 - this.ec.pm.GetTotalStat(TagEnum.UPGRADE_BONUS);

		return time * (timeReduction/100f);
	}

	/// <summary>
	/// The cost type is the first cost delta's tag. Roads read the config at their current level,
	/// other buildings at the next level. It is NULL when that entry or its cost is missing.
	/// </summary>
	public TagEnum GetUpgradeType()
	{
		int startLevel = Tag.HasTag(ec, TagEnum.road) ? 0 : 1;
		int upgradeLevel = this.level + startLevel;

		if (Config().upgradeConfigs.Count <= upgradeLevel)
		{
			return TagEnum.NULL;
		}
		var tags = Config().upgradeConfigs[upgradeLevel].persistentCostDeltas;
		TagEnum result = TagEnum.NULL;
		if (tags.Count > 0)
		{
			result = tags[0].tag;
		}
		return result;
	}

	/// <summary>
	/// Only the first cost delta is used, reduced by percentage discounts with integer maths: cost
	/// 1000 with discounts 10 and 15 gives 1000 * 75 / 100 = 750.
	/// </summary>
	public int GetUpgradeAmount()
	{
		if (Config().upgradeConfigs.Count <= this.level + 1)
		{
			return 0;
		}
		List<DeltaConfig> persistentCostDeltas = Config().upgradeConfigs[this.level + 1].persistentCostDeltas;
		if (persistentCostDeltas.Count == 0)
		{
			return 0;
		}
		int upgradeCost = persistentCostDeltas[0].GetAmount();
		// calculate the discount
		int discount = 0;

		if (ec.GetTagComponent().HasTag(TagEnum.food_mine))
		{
			discount += ec.pm.GetTotalStat(TagEnum.FARM_COST_DISCOUNT);
		}

		if (ec.GetTagComponent().HasTag(TagEnum.town_hall))
		{
			discount += ec.pm.GetTotalStat(TagEnum.TECH_AGE_COST_REDUCTION);
		} else {
			discount += ec.pm.GetTotalStat(TagEnum.TECH_UPGRADE_COST_REDUCTION);
		}


		int result = (upgradeCost * (100 - discount) / 100);

		return result;
	}

	/// <summary>
	/// Needs a level-1 config with at least one cost delta.
	/// </summary>
	public int GetInitialCost()
	{
		return Config().upgradeConfigs[1].persistentCostDeltas[0].GetAmount();
	}

	/// <summary>
	/// Adds both player delta lists for one level to the player stats. XP is shown as bubble text
	/// when showMsg is set. A level beyond the config is ignored.
	/// </summary>
	private void ProcessNonPersistentPlayerLevelDelta(int level, bool showMsg = false)
	{
		TagEnum deltaTag = TagEnum.NULL;
		int deltaAmount = 0;
		if (level >= Config().upgradeConfigs.Count)
		{
			return;
		}
		UpgradeConfig upgradeConfig = Config().upgradeConfigs[level];
			foreach (DeltaConfig current in upgradeConfig.nonPersistentPlayerDeltas)
			{
				deltaTag = current.tag;
				deltaAmount = current.GetAmount();
				ec.pm.AddNonPersistent(deltaTag, deltaAmount);
				if (showMsg && deltaTag == TagEnum.XP)
				{
					string s = NumericFormatter.ToDelimitedString(deltaAmount);
					s += UIMarkup.xpIcon;
					ec.AddBubbleText(s);
				}
			}
			foreach (DeltaConfig current2 in upgradeConfig.nonPersistentMaxPlayerDeltas)
			{
				deltaTag = current2.tag;
				deltaAmount = current2.GetAmount();
				ec.pm.AddNonPersistent(deltaTag, deltaAmount);
				if (showMsg && deltaTag == TagEnum.XP)
				{
					string s2 = NumericFormatter.ToDelimitedString(deltaAmount);
					s2 += UIMarkup.xpIcon;
					ec.AddBubbleText(s2);
				}
			}
	}

	/// <summary>
	/// Max item deltas go to the entity's max stats and item deltas to its own stats; showMsg is
	/// not used here.
	/// </summary>
	private void ProcessNonPersistentItemLevelDelta(int level, bool showMsg = false)
	{
		TagEnum deltaTag = TagEnum.NULL;
		int deltaAmount = 0;
		if (level >= Config().upgradeConfigs.Count)
		{
			return;
		}
		UpgradeConfig upgradeConfig = Config().upgradeConfigs[level];
			foreach (DeltaConfig current in upgradeConfig.nonPersistentMaxtItemDeltas)
			{
				deltaTag = current.tag;
				deltaAmount = current.GetAmount();
				ec.m_maxStats.AddNonPersistent(deltaTag, deltaAmount);
			}
			foreach (DeltaConfig current2 in upgradeConfig.nonPersistentItemDeltas)
			{
				deltaTag = current2.tag;
				deltaAmount = current2.GetAmount();
				m_stats.AddNonPersistent(deltaTag, deltaAmount);
			}
	}

	/// <summary>
	/// Persistent player deltas are added with SimAdd; _LevelUp calls this once per new level.
	/// </summary>
	private void ProcessPersistentLevelDelta(int level)
	{
		if (level >= Config().upgradeConfigs.Count)
		{
			return;
		}
		UpgradeConfig upgradeConfig = Config().upgradeConfigs[level];
		foreach (DeltaConfig current in upgradeConfig.persistentPlayerDeltas)
		{
			ec.pm.SimAdd(current.tag, current.GetAmount());
		}
	}

	/// <summary>
	/// Cumulative total of attribName over levels 0 to level across all four non-persistent lists.
	/// +5 at level 1 and +3 at level 2 give 8 for level 2. level must be a valid config index.
	/// </summary>
	public int GetLevelAmount(int level, TagEnum attribName)
	{
		int amount = 0;
		for (int i = 0; i <= level; i++)
		{
			foreach (DeltaConfig current in Config().upgradeConfigs[i].nonPersistentItemDeltas)
			{
				if (current.tag == attribName)
				{
					amount += current.GetAmount();
				}
			}
			foreach (DeltaConfig current2 in Config().upgradeConfigs[i].nonPersistentMaxtItemDeltas)
			{
				if (current2.tag == attribName)
				{
					amount += current2.GetAmount();
				}
			}
			foreach (DeltaConfig current3 in Config().upgradeConfigs[i].nonPersistentPlayerDeltas)
			{
				if (current3.tag == attribName)
				{
					amount += current3.GetAmount();
				}
			}
			foreach (DeltaConfig current4 in Config().upgradeConfigs[i].nonPersistentMaxPlayerDeltas)
			{
				if (current4.tag == attribName)
				{
					amount += current4.GetAmount();
				}
			}
		}
		return amount;
	}

	/// <summary>
	/// Only the next level's own delta is returned, not a running total; it is 0 at the top level.
	/// </summary>
	public int GetNextLevelAmount(TagEnum attribName)
	{
		int nextLevel = ec.GetLevel() + 1;
		int amount = 0;
		if (nextLevel < Config().upgradeConfigs.Count)
		{
			foreach (DeltaConfig current in Config().upgradeConfigs[nextLevel].nonPersistentItemDeltas)
			{
				if (current.tag == attribName)
				{
					amount += current.GetAmount();
				}
			}
			foreach (DeltaConfig current2 in Config().upgradeConfigs[nextLevel].nonPersistentMaxtItemDeltas)
			{
				if (current2.tag == attribName)
				{
					amount += current2.GetAmount();
				}
			}
			foreach (DeltaConfig current3 in Config().upgradeConfigs[nextLevel].nonPersistentPlayerDeltas)
			{
				if (current3.tag == attribName)
				{
					amount += current3.GetAmount();
				}
			}
			foreach (DeltaConfig current4 in Config().upgradeConfigs[nextLevel].nonPersistentMaxPlayerDeltas)
			{
				if (current4.tag == attribName)
				{
					amount += current4.GetAmount();
				}
			}
		}
		return amount;
	}
	
	public int GetCurrentLevelAmount(TagEnum attribName)
	{
		return GetLevelAmount(this.ec.GetLevel(), attribName);
	}

	public int GetMaxLevelAmount(TagEnum attribName)
	{
		return GetLevelAmount(this.GetMaxLevel(), attribName);
	}

	/// <summary>
	/// Max player deltas for one level whose tag names lack "LEVEL"; later deltas for the same tag
	/// overwrite earlier ones.
	/// </summary>
	public Dictionary<TagEnum, int> GetQuantityIncreases(int level)
	{
		Dictionary<TagEnum, int> dictionary = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		if (Config().upgradeConfigs.Count <= level)
		{
			return dictionary;
		}
		UpgradeConfig upgradeConfig = Config().upgradeConfigs[level];
			foreach (DeltaConfig current in upgradeConfig.nonPersistentMaxPlayerDeltas)
			{
				string tag = current.tag.ToString();
				if (!tag.Contains("LEVEL"))
				{
					dictionary[current.tag] = current.GetAmount();
				}
			}
		return dictionary;
	}

	/// <summary>
	/// Tags containing "LEVEL" are mapped back to the unit tag by removing "LEVEL_" and
	/// lower-casing, so "LEVEL_ARCHER" becomes the archer tag.
	/// </summary>
	public Dictionary<TagEnum, int> GetLevelCapIncreases(int level)
	{
		Dictionary<TagEnum, int> dictionary = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		if (Config().upgradeConfigs.Count <= level)
		{
			return dictionary;
		}
		UpgradeConfig upgradeConfig = Config().upgradeConfigs[level];
			foreach (DeltaConfig current in upgradeConfig.nonPersistentMaxPlayerDeltas)
			{
				string text = current.tag.ToString();
				if (text.Contains("LEVEL"))
				{
					text = text.Replace("LEVEL_", string.Empty);
					text = text.ToLower();
					TagEnum tagFromString = Tag.GetTagFromString(text);
					dictionary[tagFromString] = current.GetAmount();
				}
			}
		return dictionary;
	}

	/// <summary>
	/// Uses the same keys as GetLevelCapIncreases, but each value is the blacksmith troop level for
	/// that tag at this level.
	/// </summary>
	public Dictionary<TagEnum, int> GetNewTroops(int level)
	{
		Dictionary<TagEnum, int> dictionary = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		if (Config().upgradeConfigs.Count <= level)
		{
			return dictionary;
		}
		UpgradeConfig upgradeConfig = Config().upgradeConfigs[level];
			foreach (DeltaConfig current in upgradeConfig.nonPersistentMaxPlayerDeltas)
			{
				string text = current.tag.ToString();
				if (text.Contains("LEVEL"))
				{
					text = text.Replace("LEVEL_", string.Empty);
					text = text.ToLower();
					TagEnum tagFromString = Tag.GetTagFromString(text);
					dictionary[tagFromString] = Util.GetBlacksmithTroopLevel(tagFromString, level);
				}
			}
		return dictionary;
	}

	/// <summary>
	/// Only buildings still at level 0 make the town hall check its road connections again.
	/// </summary>
	public void UpdateRoadConnections(bool showMessages = true)
	{
		if(this.level == 0 && Util.GetCurrentWorldTownHall() != null)
			Util.GetCurrentWorldTownHall().CheckTownHallConnections(showMessages);
	}

	/// <summary>
	/// Item deltas whose tag contains "UNLOCK" are mapped to the unlocked tag by removing "UNLOCK_"
	/// and lower-casing.
	/// </summary>
	public List<TagEnum> GetUnlocks(int level)
	{
		List<TagEnum> list = new List<TagEnum>();
		if (Config().upgradeConfigs.Count <= level)
		{
			return list;
		}
		UpgradeConfig upgradeConfig = Config().upgradeConfigs[level];
			foreach (DeltaConfig current in upgradeConfig.nonPersistentItemDeltas)
			{
				string text = current.tag.ToString();
				if (text.Contains("UNLOCK"))
				{
					text = text.Replace("UNLOCK_", string.Empty);
					text = text.ToLower();
					TagEnum tagFromString = Tag.GetTagFromString(text);
					list.Add(tagFromString);
				}
			}
		return list;
	}

	/// <summary>
	/// Level 0 is the unbuilt state at config index 0, so the highest level is the last index.
	/// </summary>
	public int GetMaxLevel()
	{
		return Config().upgradeConfigs.Count - 1;
	}

	/// <summary>
	/// Must run before any state-machine, overlay or display use: it builds the state machine and
	/// takes the overlay and display from the entity.
	/// </summary>
	public void InitOnceOnCreateNew()
	{
		this.nationSpecific = Config().nationSpecific;
		this.nationLevel = Config().nationLevel;
		UpgradeConfig config;
		if (Config().TryGetUpgradeConfigLevel(1, out config))
		{
			this.ec.InitMarketDataHelper(config);
		}
		this.m_overlay = this.ec.GetOverlayComponent();
		this.m_display = this.ec.display;
		this.InitStateMachine();
	}

	/// <summary>
	/// Clearing the counter lets the next update reapply every level's deltas. The building's
	/// shared player level is then taken down to zero by subtracting its whole total.
	/// </summary>
	public void Reset()
	{
		this.m_updatedLevelStats = 0;
		level = 0;
		this.m_stateMachine.currentState = this.m_stateMachine.nextState = UpgradeHelper.STATE_IDLE2;
		// Reentering runs the idle slot-0 handler, which refreshes the display and clears the
		// transition flag.
		this.m_stateMachine.ReenterCurrentState();
		this.m_fullRefund = false;
		if(this.m_guitarPick != null)
		{
			Util.DisableGameObject(this.m_guitarPick.gameObject);
			this.m_guitarPick = null;
		}
		if(this.ec.GetTagComponent().HasTag(TagEnum.gold_mine))
		{
			Main.GetInstance().pm.SubtractNonPersistent(TagEnum.market_level, Main.GetInstance().pm.GetTotalStat(TagEnum.market_level));
		}else if(this.ec.GetTagComponent().HasTag(TagEnum.food_storage)){
			Main.GetInstance().pm.SubtractNonPersistent(TagEnum.mill_level, Main.GetInstance().pm.GetTotalStat(TagEnum.mill_level));
		}else if(this.ec.GetTagComponent().HasTag(TagEnum.trade_good_storage)){
			Main.GetInstance().pm.SubtractNonPersistent(TagEnum.storehouse_level, Main.GetInstance().pm.GetTotalStat(TagEnum.storehouse_level));
		}
	}

	public bool IsNationSpecific()
	{
		return this.nationSpecific;
	}

	public UpgradeHelperConfig Config()
	{
		return this.ec.c.upgradeHelperConfig;
	}

	/// <summary>
	/// Saves the scheduled state as its string name, plus the start time and the confirmation flag.
	/// With forceLevelZeroToOneOnSave set, a level-0 building is raised to 1 through the level
	/// setter.
	/// </summary>
	public object GetSaveObject()
	{
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		if(Main.forceLevelZeroToOneOnSave && level == 0)
		{
			level = 1;
			Debug.Log("Level 0 detected Forcing to 1");
		}
		dictionary["m_needsAgeUpConfirmation"] = this.m_needsAgeUpConfirmation;
		int nextState = this.m_stateMachine.nextState;
		if(nextState == UpgradeHelper.STATE_IDLE2)
		{
			dictionary["nextState"] = UpgradeHelper.STATE_IDLE;
		}else if(nextState == UpgradeHelper.STATE_UPGRADING2)
		{
			dictionary["nextState"] = UpgradeHelper.STATE_UPGRADING;
		}else if(nextState == UpgradeHelper.STATE_WAKING_UP2)
		{
			dictionary["nextState"] = UpgradeHelper.STATE_WAKING_UP;
		}else if(nextState == UpgradeHelper.STATE_AGE_READY2)
		{
			dictionary["nextState"] = UpgradeHelper.STATE_AGE_READY;
		}
		// The start time is stored as a string and read back with Util.ParseSavedDouble, so both sides must
		// keep using the same text form.
		dictionary["m_startTime"] = this.m_startTime.ToString(CultureInfo.InvariantCulture);
		return dictionary;
	}

	/// <summary>
	/// "level" is optional and parsed from a string. "nextState" and "m_startTime" must be present.
	/// An unknown state name leaves nextState unchanged.
	/// </summary>
	public void LoadObject(object objData)
	{
		Dictionary<string, object> dictionary = objData as Dictionary<string, object>;
		if (dictionary.ContainsKey("level"))
		{
			level = int.Parse((string)dictionary["level"]);
		}
		string strNextState = Convert.ToString(dictionary["nextState"]);
		if(strNextState == UpgradeHelper.STATE_IDLE)
		{
			this.m_stateMachine.nextState = UpgradeHelper.STATE_IDLE2;
		}else if(strNextState == UpgradeHelper.STATE_UPGRADING)
		{
			this.m_stateMachine.nextState = UpgradeHelper.STATE_UPGRADING2;
		}else if(strNextState == UpgradeHelper.STATE_WAKING_UP)
		{
			this.m_stateMachine.nextState = UpgradeHelper.STATE_WAKING_UP2;
		}else if(strNextState == UpgradeHelper.STATE_AGE_READY)
		{
			this.m_stateMachine.nextState = UpgradeHelper.STATE_AGE_READY2;
		}
		this.m_startTime = Util.ParseSavedDouble((string)dictionary["m_startTime"]);

		if (dictionary.ContainsKey("m_needsAgeUpConfirmation"))
		{
			m_needsAgeUpConfirmation = (bool)dictionary["m_needsAgeUpConfirmation"];
		}

		// The age-complete window is shown again only for the local player's own entity.
		if (m_needsAgeUpConfirmation && ec.pm == Main.GetInstance().pm)
		{
			WinMgr.GetInstance().ShowResearchCompleteAge(ec);
		}

		// Reentering makes the loaded state's slot-0 handler run, for example turning the progress
		// bar back on for an unfinished job.
		this.m_stateMachine.ReenterCurrentState();
	}

	public void OnNewWorldWakeup()
	{
		if (!Main.GetInstance().IsAtPeacefulHome())
			return;
		
		if(this.m_stateMachine.nextState == UpgradeHelper.STATE_UPGRADING2)
		{
			// An overdue job gets no citizens back; the next tick finishes it.
			bool upgradeShouldBeDone = Main.getTime() - this.m_startTime >= this.GetUpgradeTime();
			if (!upgradeShouldBeDone)
			{
				Main.GetInstance().citizenManager.ContinueCitizenJob(this.ec);
			}
		}
	}

	/// <summary>
	/// Both of these reset the counter first, so the item or player deltas for levels 0 to level
	/// are applied in full again. With level 3 that is levels 0, 1, 2 and 3, leaving the counter at
	/// 4.
	/// </summary>
	public void FinalFactory()
	{
		this.m_updatedLevelStats = 0;
		this.UpdateNonPersistentItemStats();
	}

	public void OnPreAddedToSimulation()
	{
		this.m_updatedLevelStats = 0;
		this.UpdateNonPersistentPlayerStats();
	}

	/// <summary>
	/// After a level-up from 3 to 4 with the counter at 4, only level 4's deltas are applied, with
	/// XP bubble text when showMsg is set.
	/// </summary>
	private void UpdateNonPersistentStats(bool showMsg = false)
	{
		for(int i = this.m_updatedLevelStats; i <= level; i++)
		{
			ProcessNonPersistentPlayerLevelDelta(i, showMsg);
			ProcessNonPersistentItemLevelDelta(i, showMsg);
			this.m_updatedLevelStats = i + 1;
		}
	}

	private void UpdateNonPersistentPlayerStats(bool showMsg = false)
	{
		for(int i = this.m_updatedLevelStats; i <= level; i++)
		{
			ProcessNonPersistentPlayerLevelDelta(i, showMsg);
			this.m_updatedLevelStats = i + 1;
		}
	}

	private void UpdateNonPersistentItemStats(bool showMsg = false)
	{
		for(int i = this.m_updatedLevelStats; i <= level; i++)
		{
			ProcessNonPersistentItemLevelDelta(i, showMsg);
			this.m_updatedLevelStats = i + 1;
		}
	}

	/// <summary>
	/// No notification is scheduled before the first-time flow is finished.
	/// </summary>
	public bool HasLocalNotification()
	{
		if(Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) < 1)
			return false;
		return IsUpgrading();
	}

	/// <summary>
	/// A town hall age-up message takes priority over a construction message, which takes priority
	/// over an upgrade message. The notification is set to fire after the job's remaining time.
	/// </summary>
	public LocalNotification GetLocalNotification()
	{
		String body = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_upgrade_body"), ec.GetDisplayName());
		if(level < 1)
			body = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_construction_body"), ec.GetDisplayName());
		if(ec.GetTagComponent().HasTag(TagEnum.town_hall))
			body = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_age_up"), Age.GetAgeName(ec.GetLevel() + 1));
	
		return LocalNotificationFactory.Instance.CreateNotification(
			Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_upgrade_title"),
			body,
			GetJobTimeLeft()
		);
	}
}
