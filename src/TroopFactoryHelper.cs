/*
 * Runs one building's troop training queue. Queued units sit in ordered type-and-count buckets,
 * and index 0 is the unit being trained, timed from m_lastProcessedTimestamp against
 * Main.getTime(). FixedUpdate ticks a two-state idle/busy machine whose busy handler draws the
 * progress bar and calls SpawnUnitTick, which spawns at most one head unit per tick once its build
 * time has passed and capacity allows. Build times apply a training-time reduction stat, a general
 * requeue bonus and an optional boost, and scaling the boost in or out shifts the timestamp so
 * progress carries over. Queue edits mark the helper dirty, and FixedUpdate persists one second
 * after the last edit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class TroopFactoryHelper
{
	private const string STATE_IDLE = "idle";
	private const string STATE_BUSY = "busy";
	
	[SerializeField] StateMachine m_stateMachine;
	
	EntityController ec;
	/// <summary>
	/// Time the boost scaling began. Adding GetTrainingTimeBlessingDuration gives the expiry that
	/// IsTrainingTimeExpired and UnscaleTrainingTime test against.
	/// </summary>
	double m_trainingTimeBlessingTimeStamp = 0;
	/// <summary>
	/// While true, GetBuildTime uses the boosted time even if no boost entity is active. Cleared by
	/// UnscaleTrainingTime, or when the queue empties after expiry.
	/// </summary>
	bool m_scaleTrainingTime = false;
	
	/// <summary>
	/// Start time of the unit now training. A spawn advances it by the build time rather than
	/// setting it to now, so leftover time carries into the next unit.
	/// </summary>
	double m_lastProcessedTimestamp;
	[SerializeField] List<TroopBucket> m_troopBuckets;
	/// <summary>
	/// Percent taken off every queued unit's build time. RequeueGeneral sets it, and
	/// EnqueueTroopProduction and Reset zero it.
	/// </summary>
	int m_generalRequeueBonus = 0;
	/// <summary>
	/// Once set, LoadObject keeps the in-memory requeue bonus instead of the saved one.
	/// </summary>
	bool m_requeue = false;
	
	/// <summary>
	/// Set when a non-castle factory finds troop capacity full. The next spawn then restarts the
	/// timer at now, so time spent waiting at cap is not credited to the following unit.
	/// </summary>
	bool m_isAtCap = false;
	
	//Persistence batching
	bool m_dirty;
	/// <summary>
	/// Seconds left before a save may run. Each new dirty mark resets it to 1, so a burst of edits
	/// gives one save about a second after the last one.
	/// </summary>
	float m_persistCooldown;
	bool m_needsPersist;
	
	
	public TroopFactoryHelper(EntityController containerController)
	{
		ec = containerController;
	}
	
	/// <summary>
	/// Build time of the head unit under the current modifiers, or 0 when the queue is empty.
	/// </summary>
	public double QueueTime
	{
		get
		{
			return m_troopBuckets.Count > 0 ? GetBuildTime(m_troopBuckets[0].Type) : 0;
		}
	}
	
	/// <summary>
	/// For example, QueueTime 30 and a start 12 seconds ago gives 18. It goes negative when a
	/// finished unit cannot spawn.
	/// </summary>
	public double RemainingTimeInQueue
	{
		get
		{
			return m_troopBuckets.Count > 0 ? QueueTime - (Main.getTime() - m_lastProcessedTimestamp) : 0;
		}
	}

	/// <summary>
	/// Rescales elapsed time so the fraction done is kept under the shorter boosted build. With
	/// amount 25 the factor is 0.75, so 20 elapsed seconds become 15, which is 15/(0.75B) = 20/B
	/// when no other bonus applies.
	/// </summary>
	public void ScaleTrainingTime()
	{
		m_scaleTrainingTime = true;
		m_trainingTimeBlessingTimeStamp = Main.getTime();
		int amount = 100 - GetTrainingTimeBlessingAmount();
		m_lastProcessedTimestamp = Main.getTime() - (Main.getTime() - m_lastProcessedTimestamp) * (amount / 100.0f);
		Main.GetInstance().SavePlayerState();
	}
	
	/// <summary>
	/// Converts progress made under the boost to unboosted time. Example: boosted build 60,
	/// unboosted 80, start 30s before expiry gives progress 0.5, or 40s. Now being 10s past expiry
	/// gives 50, so the start becomes now - 50. This reads bucket 0, so the queue must not be
	/// empty.
	/// </summary>
	void UnscaleTrainingTime()
	{
		m_scaleTrainingTime = false;
		double modifiedBuildTime = GetModifiedBuildTime(m_troopBuckets[0].Type);
		double progress = (m_trainingTimeBlessingTimeStamp + GetTrainingTimeBlessingDuration() - m_lastProcessedTimestamp) / modifiedBuildTime;
		double regularBuildTime = GetBuildTime(m_troopBuckets[0].Type, false);
		double ratio = regularBuildTime * progress;
		double buildTimeAdjustor = (Main.getTime() - (m_trainingTimeBlessingTimeStamp + GetTrainingTimeBlessingDuration()));
		double realRatio = ratio + buildTimeAdjustor;
		m_lastProcessedTimestamp = Main.getTime() - realRatio;
		Main.GetInstance().SavePlayerState();
	}
	
	/// <summary>
	/// Config duration is multiplied by 60 before it is used as an offset from the scaling
	/// timestamp.
	/// </summary>
	double GetTrainingTimeBlessingDuration()
	{
		return Main.gameConfig.entities[TagEnum.boost_unit_training_time].boostHelperConfig.duration * 60;
	}
	
	int GetTrainingTimeBlessingAmount()
	{
		return Main.gameConfig.entities[TagEnum.boost_unit_training_time].boostHelperConfig.GetEffect(TagEnum.boost_unit_training_time).amount;
	}
	
	bool IsTrainingTimeExpired()
	{
		return Main.getTime() > m_trainingTimeBlessingTimeStamp + GetTrainingTimeBlessingDuration();
	}
	
	/// <summary>
	/// Empties the queue and forces both states to idle. The blessing fields and m_needsPersist are
	/// left as they are.
	/// </summary>
	public void Reset()
	{
		// Kill em all!
		if(m_troopBuckets != null)
			m_troopBuckets.Clear();
		if(ec.GetOverlayComponent() != null)
			ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_troop);
		
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
		m_lastProcessedTimestamp = Main.getTime();
		m_generalRequeueBonus = 0;
		m_requeue = false;
		
		m_dirty = false;
		m_persistCooldown = 1f;
		
		m_isAtCap = false;
	}
	
	/// <summary>
	/// Creates the empty queue and the state machine, and registers every state handler. Nothing
	/// ticks usefully before this runs.
	/// </summary>
	public void InitOnceOnCreateNew()
	{
		m_troopBuckets = new List<TroopBucket>();
		
		
		m_stateMachine = new StateMachine();
		m_stateMachine.nextState = STATE_IDLE; // This is the starting state.
		
		
		// Moves to busy only when creation is allowed and the queue holds population or a general.
		m_stateMachine.register(STATE_IDLE, StateMachine.ON_TICK, () =>
		{
			
			if(CanCreateTroops())
			{
				if(GetEnqueuedTroopPopulation() > 0 || IsGeneralQueued())
				{
					m_stateMachine.nextState = STATE_BUSY;
				}
			}
			
			// Drops the boost scaling once it has expired with nothing left queued.
			if(m_troopBuckets.Count <= 0 && m_scaleTrainingTime && IsTrainingTimeExpired())
			{
				m_scaleTrainingTime = false;
			}
		});

		m_stateMachine.register(STATE_BUSY, StateMachine.ON_ENTER, () =>
		{
			// Castles and upgrading buildings get no progress bar.
			if(!ec.GetTagComponent().HasTag(TagEnum.castle) &&
				! ec.IsUpgrading()) {
				ec.GetOverlayComponent().SetProgressBarActive(true, TagEnum.progress_bar_troop);
			}
		});
		
		m_stateMachine.register(STATE_BUSY, StateMachine.ON_TICK, () =>
		{
			if(CanCreateTroops())
			{
				// A zero build time gives nothing to time.
				if(!(QueueTime > 0.0))
				{
					return;
				}
				if(! ec.IsUpgrading()) {
					Overlay overlayComponent = ec.GetOverlayComponent();
					// The +1 means values below 1 are overdue units, usually blocked by capacity,
					// and for those the bar is hidden. The label is rounded and clamped to
					// QueueTime.
					double timeRemaining = RemainingTimeInQueue+1;
					if(timeRemaining < 1.0)
					{
						overlayComponent.SetProgressBarActive(false, TagEnum.progress_bar_troop);
					}
					else
					{
						string timeString = UIMarkup.GetTimeString(Math.Round(Math.Min(timeRemaining, QueueTime)));
						string spriteName = Util.GetUnitSpriteName(m_troopBuckets[0].Type, TroopConfig.GetUpgradeLevel(m_troopBuckets[0].Type));
						if(!ec.GetTagComponent().HasTag(TagEnum.castle))
						{
							if(overlayComponent.progressBar == null)
							{
								overlayComponent.SetProgressBarActive(true, TagEnum.progress_bar_troop);
							}
							if(overlayComponent.progressBar.GetComponent<UISlider>() != null)
							{
								overlayComponent.SetProgressBarIcon(spriteName, "isSpriteLarge");
								// Fill is the fraction done. For example, QueueTime 30 and
								// timeRemaining 12 gives 0.6.
								overlayComponent.progressBar.GetComponent<UISlider>().value = (float)(1.0 - (timeRemaining / QueueTime));
								overlayComponent.progressBar.transform.FindChild("Label").GetComponent<UILabel>().text = timeString;
							}
						}
					}
				}
				SpawnUnitTick();
			}
			
			// Leaves busy when creation stops being possible or the head build time is under 1.
			if(!CanCreateTroops() || QueueTime < 1)
			{
				m_stateMachine.nextState = STATE_IDLE;
			}
		});
		
		m_stateMachine.register(STATE_BUSY, StateMachine.ON_EXIT, () =>
		{
			ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_troop);
		});
	}
	
	public void FixedUpdate()
	{
		// The tick runs before the dirty check, so edits made inside state handlers are picked up
		// on the same frame.
		m_stateMachine.Tick();
		m_persistCooldown -= Time.fixedDeltaTime;
		if(m_dirty)
		{
			m_persistCooldown = 1;
			m_dirty = false;
			m_needsPersist = true;
		}

		if(m_needsPersist && m_persistCooldown <= 0)
		{
			m_needsPersist = false;
			Main.GetInstance().UpdateEntity(ec);
			Main.GetInstance().SavePlayerState();
			Main.GetInstance().GetServer().FlushBatch();
		}
	}
	
	/// <summary>
	/// Saves pending changes right away. The server batch is flushed even when nothing is pending.
	/// </summary>
	public void ForcePersistIfDirty()
	{
		if(m_needsPersist)
		{
			m_needsPersist = false;
			Main.GetInstance().UpdateEntity(ec);
			Main.GetInstance().SavePlayerState();
		}
		Main.GetInstance().GetServer().FlushBatch();
	}
	
	/// <summary>
	/// Adds one unit to the first bucket of that type, or appends a new bucket at the tail. The
	/// timer restarts when the queue held no population, so idle time is not credited.
	/// </summary>
	public void EnqueueTroopProduction(TagEnum troopType)
	{
		m_dirty = true;
		m_generalRequeueBonus = 0;
		if(GetEnqueuedTroopPopulation() == 0)
		{
			m_lastProcessedTimestamp = Main.getTime();
		}
		foreach(TroopBucket bucket in m_troopBuckets)
		{
			if(bucket.Type == troopType)
			{
				bucket.Count++;
				return;
			}
		}
		
		TroopBucket troopBucket = new TroopBucket()
		{
			Type = troopType,
			Count = 1
		};
		
		m_troopBuckets.Add(troopBucket);
	}
	
	/// <summary>
	/// Like EnqueueTroopProduction, but it keeps a health-based bonus and does not mark the helper
	/// dirty. For example, healthPercent 40 with no other reduction makes builds 60% of base.
	/// </summary>
	public void RequeueGeneral(TagEnum troopType, int healthPercent)
	{
		m_generalRequeueBonus = healthPercent;
		m_requeue = true;
		if(GetEnqueuedTroopPopulation() == 0)
		{
			m_lastProcessedTimestamp = Main.getTime();
		}
		foreach(TroopBucket bucket in m_troopBuckets)
		{
			if(bucket.Type == troopType)
			{
				bucket.Count++;
				return;
			}
		}
		
		TroopBucket troopBucket = new TroopBucket()
		{
			Type = troopType,
			Count = 1
		};
		
		m_troopBuckets.Add(troopBucket);
	}

	/// <summary>
	/// Takes one unit off the first bucket of that type and removes the bucket when it empties. If
	/// that was the head, the timer restarts so the next unit does not inherit elapsed time.
	/// </summary>
	public void DequeueTroopProduction(TagEnum troopType)
	{
		m_dirty = true;
		for(int i=0; i<m_troopBuckets.Count; ++i)
		{
			TroopBucket bucket = m_troopBuckets[i];
			if(bucket.Type == troopType)
			{
				if(--bucket.Count <= 0)
				{
					m_troopBuckets.RemoveAt(i);
					
					// as soon as the current unit is finished, record the current timestamp to make sure we dont build up hours worth of units
					if(i == 0)
					{
						m_lastProcessedTimestamp = Main.getTime();
						Main.GetInstance().UpdateEntity(ec);
					}
				}
				return;
			}
		}
	}
	
	/// <summary>
	/// Weighted by each type's Population, so this is queue cost, not a unit count.
	/// </summary>
	public int GetEnqueuedTroopPopulation()
	{
		int sum = 0;
		foreach(TroopBucket bucket in m_troopBuckets)
		{
			sum += (bucket.Count * bucket.Population);
		}
		
		return sum;
	}
	
	public int GetQueueCapacity()
	{
		return ec.GetMaxStats().Get(TagEnum.QUEUE);
	}
	
	public TroopFactoryHelperConfig Config()
	{
		return ec.c.troopFactoryHelperConfig;
	}
	
	public List<TagEnum> GetTroopTypes()
	{
		return Config().troopTypes;
	}
	
	public List<TroopBucket> GetTroopBuckets()
	{
		return m_troopBuckets;
	}
	
	/// <summary>
	/// Entity queue time minus its remaining time is the part of the head unit already elapsed. For
	/// example, a total of 100, queue time 30 and remaining 18 gives 100 - 12 = 88.
	/// </summary>
	public double GetRemainingTimeInQueuesTilCapacity()
	{
		double result = ec.GetRemainingTimeInQueues() - (ec.GetQueueTime() - ec.GetRemainingTimeInQueue());
		return result;
	}

	/// <summary>
	/// Each unit is priced at the build time under today's modifiers.
	/// </summary>
	public double GetRemainingTimeInQueues()
	{
		double sum = 0;
		foreach(TroopBucket bucket in m_troopBuckets)
		{
			sum += (bucket.Count * GetBuildTime(bucket.Type));
		}

		return sum;
	}
	
	public bool IsGeneralQueued()
	{
		foreach(TroopBucket bucket in m_troopBuckets)
		{
			if(TroopConfig.Get(bucket.Type).type == TagEnum.general && bucket.Count > 0)
			{
				return true;
			}
		}
		
		return false;
	}
	
	public bool IsTroopUnlocked(TagEnum type)
	{
		// Reads the stat named "UNLOCK_" plus the upper-cased type name, and the type is unlocked
		// at 1 or more.
		return (ec.GetStats().Get(Tag.GetTagFromString("UNLOCK_" + Tag.GetStringFromTag(type).ToUpper())) >= 1);
	}
	
	public int GetBuyThroughCost()
	{
		return BuyoutCalculator.ConvertTimeToGems(GetRemainingTimeInQueuesTilCapacity(), false);
	}
	
	public bool HasLocalNotification()
	{
		// No notification until the initial tutorial stat is set.
		if(Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) < 1)
		{
			return false;
		}
		
		return RemainingTimeInQueue > 0 && CanCreateTroops();
	}
	
	public LocalNotification GetLocalNotification()
	{
		return LocalNotificationFactory.Instance.CreateNotification(
			Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_troops_title"),
			Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_troops_body"),
			GetRemainingTimeInQueues() - (Main.getTime() - m_lastProcessedTimestamp));
	}

	public bool CanHoldTroop(TagEnum type)
	{
		// One more unit's queue cost for this nation, added to current global population, must fit
		// within global capacity.
		int requiredCapacity = TroopConfig.GetQueueCost(type, ec.GetNation(), 1) + Main.GetInstance().troopMgr.GetTotalTroopPopulation();
		int capacity = Main.GetInstance().troopMgr.GetTroopCapacity();

		return capacity >= requiredCapacity;
	}
	
	public bool CanBuyThrough()
	{
		return GetBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
	}
	
	public void DoBuyThrough()
	{
		// In time warp mode with rails off, game time is advanced by the whole queue and nothing
		// is charged here.
		if(GlobalVars.timeWarpMode && !RailsMgr.Instance.IsEnabled())
		{
			Main.GetInstance().TimeWarp(GetRemainingTimeInQueues());
		}
		else
		{
			string troopList = string.Empty;
			foreach(TroopBucket troop in m_troopBuckets)
			{
				if(troop.Count > 0)
				{
					troopList += troop.Type.ToString() + "_";
				}
			}
			int playerGem = ec.pm.GetTotalStat(TagEnum.GEMS);
			Analytics.Platform.SpendEvent("finish", "troops", string.Empty, TagEnum.GEMS, GetBuyThroughCost(), troopList, 0, 1, playerGem, 0, null);
			// The cost covers only the queue time that spawning actually removes. Units that stay
			// queued for lack of capacity are not charged.
			double queuedTime = GetRemainingTimeInQueuesTilCapacity();
			SpawnAllQueuedUnits();
			// For example, 88 seconds before and 20 after, with the rest still blocked, charges
			// for 68 seconds.
			ec.pm.SimSubtract(TagEnum.GEMS, BuyoutCalculator.ConvertTimeToGems(Math.Max(0.0, queuedTime - GetRemainingTimeInQueuesTilCapacity()), false));
		}
		if(ec.GetTagComponent().HasTag(TagEnum.castle))
    {
      WinMgr.GetInstance().trainGeneralWin.UpdateUI();
    }
	}
	
	/// <summary>
	/// Adds five each of five troop types, 25 in all, straight into the simulation without
	/// queueing.
	/// </summary>
	public void DoDebug()
	{
		for(int i=0; i<5; ++i)
		{
			Util.AddTroopToSimulation(ec, TagEnum.soldier, TroopCampHelper.MethodToFormation.SNAP, true);
			Util.AddTroopToSimulation(ec, TagEnum.archer, TroopCampHelper.MethodToFormation.SNAP, true);
			Util.AddTroopToSimulation(ec, TagEnum.rangedcav, TroopCampHelper.MethodToFormation.SNAP, true);
			Util.AddTroopToSimulation(ec, TagEnum.supplywagon, TroopCampHelper.MethodToFormation.SNAP, true);
			Util.AddTroopToSimulation(ec, TagEnum.batteringram, TroopCampHelper.MethodToFormation.SNAP, true);
		}
	}
	
	/// <summary>
	/// Spawns every queued unit this building can hold, plus all generals. Units that do not fit
	/// stay queued.
	/// </summary>
	void SpawnAllQueuedUnits()
	{
		for(int i=0; i<m_troopBuckets.Count; ++i)
		{
			TroopBucket bucket = m_troopBuckets[i];
			int numberToSpawn = 0;
			for(int j=0; j<bucket.Count; ++j)
			{
				if(ec.CanHoldTroop(bucket.Type) || TroopConfig.Get(bucket.Type).type == TagEnum.general)
				{
					++numberToSpawn;
					SpawnTroopUsingSpread(bucket.Type);
				}
			}
			bucket.Count -= numberToSpawn;
			
			if(bucket.Count <= 0)
			{
				m_troopBuckets.RemoveAt(i);
				// Steps back so the loop does not skip the bucket that slid into this index.
				--i;
			}
		}
		
		// The timer restarts because the remaining units start fresh.
		m_lastProcessedTimestamp = Main.getTime();
		
		m_stateMachine.nextState = STATE_IDLE;
		Main.GetInstance().UpdateEntity(ec);
	}
	
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		// NobunagaIntro - Prevent the user from queueing troops while upgrading
		if(ec.IsUpgrading()) {
			return;
		}
		// No train action on a building below level 1. Castles open the generals window instead.
		if(ec.GetLevel() < 1)
		{
			return;
		}
		ActionIconData aid = new ActionIconData();
		
		aid.id = ec.GetTagComponent().HasTag(TagEnum.castle) ? "action_generals" : "action_train";
		aid.title = Main.GetInstance().miscMessagesMgr.GetWithLoc(aid.id);
		aid.icon = ec.GetTagComponent().HasTag(TagEnum.castle) ? "helmet" : "train";
		aid.action = () =>
		{
			if(ec.GetTagComponent().HasTag(TagEnum.castle))
			{
				WinMgr.GetInstance().ShowTrainGeneral(ec);
			}
			else
			{
				WinMgr.GetInstance().ShowTrainTroops(ec);
			}
		};
		
		actionIconDataList.Add(aid);
	}
	
	public void DoDoubleTapAction()
	{
		// NobunagaIntro - Prevent the user from queueing troops while upgrading
		if(ec.IsUpgrading()) {
			return;
		}   
    // Prevent user from being able to queue troops while an upgrade is still in progress
    if (ec.IsResearching())
    {
      return;
    }
		if(ec.GetLevel() < 1)
		{
			return;
		}
		if(ec.GetTagComponent().HasTag(TagEnum.castle))
		{
			WinMgr.GetInstance().ShowTrainGeneral(ec);
		}
		else
		{
			WinMgr.GetInstance().ShowTrainTroops(ec);
		}
	}
	
	bool CanCreateTroops()
	{
		// Generals bypass the global troop cap. Any other unit needs room under it.
		return Main.GetInstance().IsAtPeacefulHome() && m_troopBuckets.Count > 0 &&
			(!Main.GetInstance().troopMgr.IsAtTroopCapacity() || IsGeneralQueued());
	}
	
	void SpawnUnitTick()
	{
		#region validation
		if(!m_isAtCap && !ec.GetTagComponent().HasTag(TagEnum.castle) &&
			Main.GetInstance().troopMgr.IsAtTroopCapacity())
		{
			m_isAtCap = true;
		}
		
		if(!CanCreateTroops())
			return;
		#endregion
		
		// An empty head bucket is removed with no spawn. The next unit begins on a later tick, and
		// scaling ends if no boost entity is active.
		TroopBucket bucket = m_troopBuckets[0];
		if(bucket.Count <= 0)
		{
			m_troopBuckets.RemoveAt(0);
			Main.GetInstance().UpdateEntity(ec);
			if (m_scaleTrainingTime)
			{
				if (IsBoostInSimulation() == false)
				{
  					m_scaleTrainingTime = false;
				}
			}
			return;
		}
		double buildTime = GetBuildTime(bucket.Type);
		double timeDelta = Main.getTime() - m_lastProcessedTimestamp;
		// If the scaled boost has expired and this unit would finish after expiry, the unit is
		// recomputed at the unboosted rate.
		if(m_scaleTrainingTime && IsTrainingTimeExpired() && m_lastProcessedTimestamp + GetBuildTime(bucket.Type) > m_trainingTimeBlessingTimeStamp + GetTrainingTimeBlessingDuration())
		{
			UnscaleTrainingTime();
			
			buildTime = GetBuildTime(bucket.Type, false);
			timeDelta = Main.getTime() - m_lastProcessedTimestamp;
		}
		
		// At most one unit per tick. For example, build 10 and elapsed 13 advances the start by
		// 10, leaving 3s credited to the next unit.
		if(timeDelta >= buildTime && CanCreateTroops() &&
			Main.GetInstance().troopMgr.HasRoomFor(bucket))
		{
			timeDelta -= buildTime;
			// also subtract the time from last timestamp (so if the last timestamp had slack, that is added to new one)
			m_lastProcessedTimestamp += buildTime;
			
			SpawnTroopUsingSpread(bucket.Type);
			bucket.Count--;


			if(m_isAtCap)
			{
				m_lastProcessedTimestamp = Main.getTime();
				m_isAtCap = false;
			}
			
			Main.GetInstance().UpdateEntity(ec);
		}
	}
	
	void SpawnTroopUsingSpread(TagEnum type)
	{
		// Spawns here when this building has room. Otherwise it goes to the constructed barracks
		// holding the fewest troops, starting from this building and taking only strictly fewer.
		if(ec.GetTroopCapacity() >= ec.GetTroopCount() + 1) // The plus one is because this troop hasn't been created yet.
		{
			SpawnTroopAtBarracks(type, ec);
			return;
		}
		EntityController target = ec;
		
		IList<EntityController> spawners = Main.GetInstance().tagQuery.Get(TagEnum.barracks);
		foreach(EntityController spawner in spawners)
		{
			if(target.GetTroopCount() > spawner.GetTroopCount() && spawner.IsConstructed())
			{
				target = spawner;
			}
		}
		SpawnTroopAtBarracks(type, target);
	}
	
	void SpawnTroopAtBarracks(TagEnum type, EntityController barracks)
	{
		// Each of the four named generals plays its own training sound. All other units share the
		// troop sound.
		if(type == TagEnum.general_alexander || type == TagEnum.general_cleopatra || type == TagEnum.general_napoleon || type == TagEnum.general_nobunaga)
			AudioMgr.Play(type, AudioClipAction.Train);
		else
			AudioMgr.Play(TagEnum.troop, AudioClipAction.Train);
		
		Util.AddTroopToSimulation(barracks, type, TroopCampHelper.MethodToFormation.MOVE, true);

		// Quest stats count only after the initial tutorial, adding one to the total and one to a
		// per-type "train_" stat.
		if(ec.pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0)
		{
			QuestMgr.AddLifetimeStat(TagEnum.train_troops, 1);
			QuestMgr.AddLifetimeStat(Tag.GetTagFromString("train_" + Tag.GetStringFromTag(type)), 1);
		}

		if(Util.IsGeneral(type))
		{
			// A general also gives this factory a garrisoned defender.
			ec.CreateGarrisonedDefender();
		}
		Main.GetInstance().UpdateEntity(barracks);
	}
	
	/// <summary>
	/// Boosted path when modify is true and either a boost entity is active or scaling is on.
	/// Otherwise, for example, base 60 with reduction 20 and bonus 0 gives 48.
	/// </summary>
	double GetBuildTime(TagEnum troopType, bool modify=true)
	{
		double baseTime = TroopConfig.GetBuildTime(troopType, ec.GetNation());
		bool isBoostInSimulation = IsBoostInSimulation() || m_scaleTrainingTime;
		if(isBoostInSimulation && modify) {
			return (GetModifiedBuildTime(troopType));
		}
		int bonusPercentage = 100 - ec.pm.GetTotalStat(TagEnum.TRAINING_TIME_REDUCTION) - m_generalRequeueBonus;
		return baseTime * bonusPercentage / 100.0;
	}
	
	double GetModifiedBuildTime(TagEnum troopType)
	{
		double baseTime = TroopConfig.GetBuildTime(troopType, ec.GetNation());
		// Also subtracts the boost amount. For example, 60 with amount 25 and reduction 20 gives
		// 33.
		int bonusPercentage = 100 - GetTrainingTimeBlessingAmount() - ec.pm.GetTotalStat(TagEnum.TRAINING_TIME_REDUCTION) - m_generalRequeueBonus;
		return baseTime * bonusPercentage / 100.0;
	}
	
	bool IsBoostInSimulation()
	{
		IList<EntityController> boosts = Main.GetInstance().tagQuery.Get(TagEnum.boost);
		foreach(EntityController boost in boosts) {
			if(boost.GetBoostAmount(TagEnum.boost_unit_training_time) > 0) {
				return true;
			}
		}
		return false;
	}
	
	#region accessors
	
	/// <summary>
	/// Picks a random entity carrying the tag, or null when there are none.
	/// </summary>
	public static EntityController FindTroopFactoryEntity(TagEnum troopFactoryType)
	{
		ICollection<EntityController> factories = Main.GetInstance().GetSimulationObjectsUsingTag(troopFactoryType);
		List<EntityController> legalTroopFactories = new List<EntityController>();
		foreach(EntityController factory in factories)
		{
			legalTroopFactories.Add(factory);
		}
		if(legalTroopFactories.Count > 0)
		{
			EntityController result = legalTroopFactories[Util.RandomRange(0, legalTroopFactories.Count)];
			return result;
		}
		return null;
	}
	
	#endregion
	
	#region persistence
	
	public object GetSaveObject()
	{
		// At home with creation blocked, the timer is moved to now before saving, so blocked time
		// is not counted after reload.
		if(Main.GetInstance().IsAtPeacefulHome() && ! CanCreateTroops())
		{
			m_lastProcessedTimestamp = Main.getTime();
		}
		Dictionary<string, object> root = new Dictionary<string, object>();
		root["m_troopBuckets"] = TroopBucket.GetSaveObject(m_troopBuckets);
		root["m_lastProcessedTimestamp"] = m_lastProcessedTimestamp.ToString(System.Globalization.CultureInfo.InvariantCulture);
		root["m_generalRequeueBonus"] = m_generalRequeueBonus.ToString();
		// Doubles are written in invariant culture so they parse back the same under any locale.
		root["m_trainingTimeBlessingTimeStamp"] = m_trainingTimeBlessingTimeStamp.ToString(System.Globalization.CultureInfo.InvariantCulture);
		root["m_scaleTrainingTime"] = m_scaleTrainingTime.ToString();
		return root;
	}
	
	public void LoadObject(object obj)
	{
		Dictionary<string,object> root = obj as Dictionary<string, object>;
		if(root == null)
		{
			return;
		}

		// Buckets are loaded into the existing list, so it must already be created. The timestamp
		// key is required, while the boost keys are optional.
		TroopBucket.LoadObject(m_troopBuckets, root["m_troopBuckets"] as object[]);
		m_lastProcessedTimestamp = Double.Parse((string)root["m_lastProcessedTimestamp"], System.Globalization.CultureInfo.InvariantCulture);
		if (root.ContainsKey("m_trainingTimeBlessingTimeStamp"))
		{
			m_trainingTimeBlessingTimeStamp = Double.Parse((string)root["m_trainingTimeBlessingTimeStamp"], System.Globalization.CultureInfo.InvariantCulture);
		}
		if (root.ContainsKey("m_scaleTrainingTime"))
		{
			m_scaleTrainingTime = Boolean.Parse((string)root["m_scaleTrainingTime"]);
		}

		if(!m_requeue && root.ContainsKey("m_generalRequeueBonus"))
		{
			m_generalRequeueBonus = int.Parse((string)root["m_generalRequeueBonus"]);
		}
	}
	#endregion
}
