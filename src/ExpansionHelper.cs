/*
 * Runs the clearing of one expansion entity through three named states on a StateMachine: idle,
 * clearing, and finished-clearing. StartClear charges a ramping resource cost and records the
 * start time and paid amount. It also fixes the index that sets how long the clear takes. The
 * clearing tick handler compares elapsed time to that duration, and FinishClear then spawns
 * objects, grants rewards, raises EXPANSIONS_PURCHASED and removes the entity. InitOnceOnCreateNew
 * must run before ticking or any overlay call, because it sets m_overlay and registers every state
 * handler. GetSaveObject and LoadObject carry nextState, start time, paid amount and the fixed
 * index across sessions.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using System;

public class ExpansionHelper
{
	private struct Costs
	{
		public TagEnum type;
		public int amount;
		public double time;

		public Costs(TagEnum type, int amount, double time)
		{
			this.type = type;
			this.amount = amount;
			this.time = time;
		}
	}

	/// <summary>
	/// These strings are the state machine keys, and GetSaveObject writes them out as nextState, so
	/// changing one stops older saves from matching it on load.
	/// </summary>
	public static string STATE_IDLE = "state_idle";
	public static string STATE_CLEARING = "state_clearing";
	public static string STATE_FINISHED_CLEARING = "state_finished_clearing";
	
	private EntityController ec;
	private StateMachine m_stateMachine;
	/// <summary>
	/// Time from Main.getTime when a timed clear began. CancelClear sets it back to zero, and the
	/// counting loops treat zero as "now". UpdateJobTime shifts it.
	/// </summary>
	private double m_startTime;
	/// <summary>
	/// Amount charged for the current timed clear and the base of GetRefund; it stays zero for
	/// instant clears and is zeroed on cancel.
	/// </summary>
	private int m_paid = 0;
	/// <summary>
	/// Ramping index fixed when a timed clear starts, so later changes to purchase or clearing
	/// counts don't change this job's duration. Zero makes GetRampingTime recompute the index live.
	/// </summary>
	private int m_currentExpansions;

	private Overlay m_overlay;
	private GuitarPickController m_guitarPick;
	
	/// <summary>
	/// Only creates the state machine; the overlay and all state handlers are attached later in
	/// InitOnceOnCreateNew.
	/// </summary>
	public ExpansionHelper(EntityController ec)
	{
		this.ec = ec;
		m_stateMachine = new StateMachine();
		m_stateMachine.profilerId = this.GetType().ToString();
	}

	public void OnAddedToSimulation()
	{
	
	}

	/// <summary>
	/// The machine ticks only at peaceful home. Elapsed time comes from Main.getTime, so a clear
	/// that ran out while away changes state on the first tick back home.
	/// </summary>
	public void FixedUpdate()
	{
		if(!Main.GetInstance().IsAtPeacefulHome())
		{
			return;
		}
		m_stateMachine.Tick();
	}

	public void Update()
	{
		if(m_stateMachine != null && m_stateMachine.currentState == STATE_CLEARING)
		{
			UpdateProgressBar();
		}
	}

	public int NumCitizensConsumed()
	{
		return Main.gameConfig.expansions.citizenCost;
	}

	public Bounds GetJobSite()
	{
		return ec.isobody.GetBounds();
	}
	public bool IsJobComplete()
	{
		return m_stateMachine.currentState != STATE_CLEARING;
	}
	
	public double GetJobStartTime()
	{
		return m_startTime;
	}

	/// <summary>
	/// Negative once the job is overdue. Example: a 600 s job started 200 s ago returns 400.
	/// </summary>
	public double GetJobTimeLeft()
	{
		double timeOffset = Main.getTime() - m_startTime;
		double totalTime = GetRampingTime();
		return totalTime - timeOffset;
	}

	/// <summary>
	/// Logs the spend and charges gems before stopping the citizen job and finishing. FinishClear
	/// then removes the entity, so nothing should touch ec's state afterwards.
	/// </summary>
	public void DoJobBuyThrough()
	{
		int currentGemsAfterBuyThrough = ec.pm.GetTotalStat(TagEnum.GEMS);
		Analytics.Platform.SpendEvent("finish", "expansion_item", string.Empty,TagEnum.GEMS, ec.GetJobBuyThroughCost(), Tag.GetStringFromTag(this.ec.entityId), ec.GetLevel(),1, currentGemsAfterBuyThrough,0, null);
		ec.pm.SimSubtract(TagEnum.GEMS, ec.GetJobBuyThroughCost());

		Main.GetInstance().citizenManager.StopCitizenJob(ec);
		FinishClear();
	}

	public void DoFreeBuyThrough()
	{
		Main.GetInstance().citizenManager.StopCitizenJob(ec);
		FinishClear();
	}
	/// <summary>
	/// Moving the start time later by delta adds delta to the time left; a negative delta shortens
	/// the job.
	/// </summary>
	public void UpdateJobTime(double delta)
	{
		m_startTime += delta;
	}

	public void StartInstantClear()
	{
		StartClear(true);
	}

	/// <summary>
	/// The cost is charged and the player state saved on both paths; only the timed path records
	/// m_paid, so an instant clear leaves nothing to refund.
	/// </summary>
	public void StartClear(bool instantOverride = false)
	{
		int amount = GetRampingCostAmount();
		int currentAmountBeforeClear = ec.pm.GetTotalStat(this.GetRampingCostType());
		int maxAmount = ec.pm.GetTotalMaxStat(this.GetRampingCostType());
		Analytics.Platform.SpendEvent("clear", "expansion_item", string.Empty,this.GetRampingCostType(), amount, Tag.GetStringFromTag(this.ec.entityId), ec.GetLevel(),1, currentAmountBeforeClear,maxAmount, null);
		ec.pm.SimSubtract(this.GetRampingCostType(), amount);
		Main.GetInstance().SavePlayerState();
		if(!instantOverride)
		{
			m_paid = amount;
			m_startTime = Main.getTime();
			m_stateMachine.nextState = STATE_CLEARING;

			m_currentExpansions = ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED);
			
			// Counts expansions in clearing whose job began no later than this one. Example: 5
			// purchased and 2 earlier clears running gives m_currentExpansions of 7.
			int numExpansionsBeingCleared = 0;
			foreach(EntityController expansion in Main.GetInstance().tagQuery.Get(TagEnum.expansion))
			{
				if(expansion.IsBeingCleared())
				{
					double forestStartTime = (m_startTime == 0 ? Main.getTime() : m_startTime);
					if(expansion.GetJobStartTime() <= forestStartTime )
					{
						numExpansionsBeingCleared++;
					}
				}
			}
			m_currentExpansions += numExpansionsBeingCleared;

			Main.GetInstance().citizenManager.StartCitizenJob(ec);
			Main.GetInstance().UpdateEntity(ec);
		}
		else
		{
			AudioMgr.Play(TagEnum.buy_through);
			this.FinishClear();
		}
	}

	/// <summary>
	/// GetRefund reads m_paid and the start time, so the refund must be granted before both are
	/// zeroed below. The analytics event logs the refund as a negative spend with a count of -1.
	/// </summary>
	private void CancelClear()
	{
		int currentAmountAfterCancel = ec.pm.GetTotalStat(this.GetRefund().Key);
		int maxAmount = ec.pm.GetTotalMaxStat(this.GetRefund().Key);
		Analytics.Platform.SpendEvent("clear", "expansion_item", string.Empty,GetRefund().Key, -GetRefund().Value, Tag.GetStringFromTag(this.ec.entityId), ec.GetLevel(),-1, currentAmountAfterCancel,maxAmount, null);
		ec.pm.SimAdd(GetRefund().Key, GetRefund().Value);
		m_startTime = 0;
		m_paid = 0;
		m_stateMachine.nextState = STATE_IDLE;
		
		m_overlay.SetProgressBarActive(false);
		Main.GetInstance().citizenManager.StopCitizenJob(ec);
		ec.CancelCurrentSpeedUpRequest();
		ec.ResetTends();
		Main.GetInstance().UpdateEntity(ec);
		Main.GetInstance().SavePlayerState();
	}

	/// <summary>
	/// Grants a full refund if cancelled within FREE_CANCEL_BUFFER seconds of the start, otherwise
	/// half. Integer division rounds down, so 75 paid gives back 37. Elapsed time works out to now
	/// minus m_startTime.
	/// </summary>
	public KeyValuePair<TagEnum,int> GetRefund()
	{
		const int fullAmountDivisor = 1;
		const int halfAmountDivisor = 2;

		int refundDivisor = halfAmountDivisor;
		double totalTime = GetRampingTime();
		double elapsedTime = totalTime - GetJobTimeLeft();
		if(elapsedTime < GlobalVars.FREE_CANCEL_BUFFER)
		{
			refundDivisor = fullAmountDivisor;
		}

		return new KeyValuePair<TagEnum, int>(this.GetRampingCostType(), m_paid / refundDivisor);
	}
	/// <summary>
	/// SpawnObjects runs before EXPANSIONS_PURCHASED is raised, so GetTier inside it sees the count
	/// from before this clear. The entity is deleted only after its base bounds have been used. The
	/// lifetime quest stat counts only once the initial FTUE stat is set.
	/// </summary>
	public void FinishClear()
	{
		AudioMgr.Play(TagEnum.forest_cleared);
		ParticleEffectsMgr.instance.Play(TagEnum.forest_clear, ec);
		m_overlay.SetProgressBarActive(false);

		SpawnObjects(ec.isobody.GetBaseBounds());
		ec.CancelCurrentSpeedUpRequest();
		ec.pm.SimAdd(TagEnum.EXPANSIONS_PURCHASED, 1);
		RailsMgr.Instance.OnFinishClear(1);

		if(ec.pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0)
		{
			QuestMgr.AddLifetimeStat(TagEnum.clear_forest, 1);
		}

		if(m_guitarPick != null)
		{
			Util.DisableGameObject (m_guitarPick.gameObject);
		}

		Main.GetInstance().DeleteGameObject(ec);
		Main.GetInstance().RemoveFromSimulation(ec);		
		Main.GetInstance().SavePlayerState();
		foreach(EntityController expansion in Main.GetInstance().tagQuery.Get(TagEnum.expansion))
		{
			expansion.HideOuterLayer();
		}
	}

	/// <summary>
	/// Fails on any bounds overlap with an already placed object; an empty list always passes.
	/// </summary>
	private bool IsValidPosition(EntityController go, List<EntityController> positionedObjects)
	{
		foreach(EntityController positioned in positionedObjects)
		{
			Bounds bounds = positioned.GetBounds();
			if(bounds.Intersects(go.GetBounds()))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Creates one entity per tag in the tier's config and places them largest footprint first.
	/// Each gets 11 random tries (the counter reaches 11 before the while test fails). If those
	/// fail, a scan over integer cells follows. As a last resort the entity keeps its last random
	/// position even if it overlaps. Config rewards are granted afterwards, and XP also shows
	/// bubble text.
	/// </summary>
	public void SpawnObjects(Bounds spawnBounds)
	{
		var expansionTier = GetTier();
		var forestObjects = new List<EntityController>();
		var positionedObjects = new List<EntityController>();
		var config = Main.gameConfig.expansions.GetExpansionClear(expansionTier);

		foreach(TagEnum tag in config.objectsSpawned)
		{
			EntityController ec = GameObjectFactory.CreateEntityByConfig(tag, this.ec.pm);
			forestObjects.Add(ec);
		}

		// Sorts in descending footprint order, so larger objects claim space while more of it is
		// free.
		forestObjects.Sort(delegate(EntityController ec1, EntityController ec2){
			return ec1.GetFootprintSize() > ec2.GetFootprintSize() ? -1 : 1;
		});

		foreach(EntityController fo in forestObjects)
		{
			const int MAX_ITERATIONS = 10;
			bool shouldContinue = false;

			Vector3 position = Vector3.zero;
			int currentIterations = 0;
			do
			{
				position = Util.ClampV3(Util.GetRandomInBounds(spawnBounds), 1f);
				fo.ForcePosition(position);

				currentIterations ++;
				shouldContinue = IsValidPosition(fo, positionedObjects);
				if(shouldContinue)
				{
					positionedObjects.Add(fo);	
				}
			}while(!shouldContinue && currentIterations <= MAX_ITERATIONS);

			if(!shouldContinue)
			{
				// The outer condition stops the column scan once placed, and the inner break
				// leaves the row loop; z stays 0.
				for (int x = (int)spawnBounds.min.x; !shouldContinue && x < (int)spawnBounds.max.x; ++x) 
				{
					for (int y = (int)spawnBounds.min.y; y < (int)spawnBounds.max.y; ++y) 
					{
						fo.ForcePosition(new Vector3(x,y,0));
						shouldContinue = IsValidPosition(fo, positionedObjects);
						if(shouldContinue)
						{
							positionedObjects.Add(fo);
							break;
						}
					}
				}
			}

			if(!shouldContinue)
			{
				fo.ForcePosition(position);
				positionedObjects.Add(fo);
			}

			fo.UpdateDisplay();
			Main.GetInstance().AddToSimulation(fo);
			fo.isobody.MarkPositionSafeForPersistence();
			Main.GetInstance().InsertEntity(fo);
		}

		foreach(DeltaConfig dc in config.rewards)
		{
			ec.pm.SimAdd(dc.tag, dc.GetAmount());
			if(dc.tag == TagEnum.XP)
			{
				string rewardText = dc.GetAmount().ToString() + UIMarkup.xpIcon;
				BubbleText.Fire(rewardText, ec);
			}
		}

	}

	/// <summary>
	/// Returns the purchased count capped at 38. Example: 12 gives 12 and 50 gives 38; the 0 and 1
	/// branches return the same value the general case would.
	/// </summary>
	private int GetTier()
	{
		int result = this.ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED);
		if(result == 0)
		{
			return 0;
		}

		if(result == 1)
		{
			return 1;
		}

		if(result < 38)
		{
			return result;
		}

		return 38;
	}

	public string GetJobType()
	{
		return "CLEARING";
	}

	/// <summary>
	/// Needs enough free citizens, enough of the ramping resource, and purchased plus in-progress
	/// expansions below the age limit. Example: limit 10, 8 bought, 2 clearing gives false.
	/// </summary>
	public bool CanClear()
	{
		return Main.GetInstance().citizenManager.GetNumCitizensAvailable() >= NumCitizensConsumed() 
			&& ec.pm.GetTotalStat(GetRampingCostType()) >= GetRampingCostAmount()
			&& ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED) + GetNumExpansionsBeingCleared() < Main.gameConfig.expansions.ageLimits[ec.pm.GetAge()];
	}

	public int GetAgeLimit(int age)
	{
		return Main.gameConfig.expansions.ageLimits[age];
	}

	public bool CanBuyThrough()
	{
		if(m_stateMachine.currentState == STATE_CLEARING)
		{
			return ec.GetJobBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
		}

		return false;
	}

	/// <summary>
	/// Math.Min caps the slider at 1 once time runs out; the text shows remaining seconds rounded.
	/// </summary>
	private void UpdateProgressBar()
	{
		double timeOffset = Main.getTime() - m_startTime;
		double totalTime = GetRampingTime();
		m_overlay.UpdateProgressBarSlider((float)(Math.Min(timeOffset, totalTime) / totalTime));
		m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(Math.Round(totalTime - timeOffset)));
	}

	public void InitOnceOnCreateNew()
	{
		m_overlay = ec.GetOverlayComponent();
		m_stateMachine.register(STATE_IDLE);
		m_stateMachine.register(STATE_CLEARING, StateMachine.ON_ENTER, delegate {
			m_overlay.SetProgressBarActive(true);
			m_overlay.SetProgressBarWorkers(this.ec);
			m_overlay.SetProgressBarIcon("clear", "isSpriteSmall");
		});
		// When time is up, ftue_forest entities finish at once. Others wait in finished-clearing
		// for a harvest tap, with the guitar pick shown.
		m_stateMachine.register(STATE_CLEARING, StateMachine.ON_TICK, delegate {
			if(Main.getTime() - m_startTime >= GetRampingTime())
			{
				if(ec.GetTagComponent().HasTag(TagEnum.ftue_forest))
				{
					FinishClear();
					Main.GetInstance().citizenManager.StopCitizenJob(ec);		
				}else
				{
					m_stateMachine.nextState = STATE_FINISHED_CLEARING;
					Main.GetInstance().citizenManager.StopCitizenJob(ec);		
					Main.GetInstance().UpdateEntity(ec);
				}
			}
		});
		m_stateMachine.register(STATE_CLEARING, StateMachine.ON_EXIT, delegate {
			m_overlay.SetProgressBarActive(false);
		});
		// The guitar pick is created lazily on first entry and only shown at peaceful home.
		m_stateMachine.register(STATE_FINISHED_CLEARING, StateMachine.ON_ENTER, delegate {
			if(Main.GetInstance().IsAtPeacefulHome())
			{
				EnsureGuitarPick();
				Util.EnableGameObject(m_guitarPick.gameObject);
			}
		});
	}

	private void EnsureGuitarPick()
	{
		if(m_guitarPick == null)
		{
			m_guitarPick = Util.AttachGuitarpickToGameObject(this.ec, GuitarPick.Icon.Expansion);
		}
	}

	/// <summary>
	/// Writes both current and next state directly. Zeroing m_currentExpansions makes the next
	/// duration lookup recompute from live counts.
	/// </summary>
	public void Reset()
	{
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
		m_currentExpansions = 0;
		if(m_guitarPick != null)
		{
			Util.DisableGameObject (m_guitarPick.gameObject);
		}
	}

	/// <summary>
	/// A rails step lacking allow_expansion_actions hides every action. Otherwise, idle offers
	/// clear, and clearing offers a gem finish plus cancel when rails are off.
	/// </summary>
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		if(RailsMgr.Instance.IsEnabled() && 
		   RailsMgr.Instance.CurrentStep() != null &&
		   !RailsMgr.Instance.CurrentStep().config.tags.Contains(TagEnum.allow_expansion_actions))
		   return;
		   
		if (m_stateMachine.currentState == STATE_IDLE) 
		{
			ActionIconData clear = new ActionIconData();
			clear.id = "action_clear";
			clear.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_clear");
			clear.cost = GetRampingCostAmount();
			clear.costType = GetRampingCostType();
			clear.citizensConsumed = this.NumCitizensConsumed();
			clear.icon = "clear";
			clear.action = delegate { WinMgr.GetInstance().ShowClearExpansionWin(this.ec); };
			actionIconDataList.Add(clear);
		}

		if (m_stateMachine.currentState == STATE_CLEARING) 
		{		
			ActionIconData finish = new ActionIconData ();
			finish.id = "action_finish";
			finish.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_finish");
			finish.cost = this.ec.GetJobBuyThroughCost();
			finish.costType = TagEnum.GEMS;
			finish.icon = "finish";
			finish.action = delegate {
				if(this.ec.CanBuyThrough())
				{
					this.ec.DoBuyThrough();
				}else
				{
					WinMgr.GetInstance().NotEnoughCrowns();
				}	
			};
			actionIconDataList.Add (finish);

			if(!RailsMgr.Instance.IsEnabled())
			{
				ActionIconData cancel = new ActionIconData ();
				cancel.id = "action_cancel";
				cancel.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cancel");
				cancel.icon = "cancel";
				cancel.action = delegate {
					
					// Picks the popup text with the same buffer rule GetRefund uses, so the
					// promised amount matches the refund.
					string popup = "popup_expansion_refund_half";
					double totalTime = GetRampingTime();
					double elapsedTime = totalTime - GetJobTimeLeft();
					if(elapsedTime < GlobalVars.FREE_CANCEL_BUFFER)
					{
						popup = "popup_expansion_refund_full";
					}

					string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
					string body = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc(popup),
					                            NumericFormatter.ToDelimitedString(this.GetRefund().Value), 
					                            UIMarkup.GetResourceTextIcon(this.GetRefund().Key));
					WinMgr.GetInstance().ShowYesNoPopup(title, body, true,  (float) this.ec.GetJobTimeLeft() - 1,
					       delegate {
							// Re-checks the state because the clear may have finished while the
							// popup was open.
							if(this.m_stateMachine.currentState == ExpansionHelper.STATE_CLEARING)
							{
								this.CancelClear();
							}
						}
					);
				};
				actionIconDataList.Add (cancel);
			}
		}
	}

	/// <summary>
	/// Looks up the resource at the purchased count plus one in the ramping table.
	/// </summary>
	public TagEnum GetRampingCostType()
	{
		int index = ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED) + 1;
		return ExpansionsConfig.GetRampingCost(index).resource;
	}

	/// <summary>
	/// The index is purchased plus clears started no later than this one. Past the table's end the
	/// max cost applies. The result is scaled by the discount percent and truncated: 1000 at 15
	/// discount gives 850.
	/// </summary>
	public int GetRampingCostAmount()
	{
		int index = ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED);
		int numExpansionsBeingCleared = 0;
		foreach(EntityController expansion in Main.GetInstance().tagQuery.Get(TagEnum.expansion))
		{
			if(expansion.IsBeingCleared())
			{
				double forestStartTime = (m_startTime == 0 ? Main.getTime() : m_startTime);
				if(expansion.GetJobStartTime() <= forestStartTime )
				{
					numExpansionsBeingCleared++;
				}
			}
		}
		index += numExpansionsBeingCleared;
		
		if(ExpansionsConfig.GetNumRampingCosts() > index)
		{
			return (int)(ExpansionsConfig.GetRampingCost(index).amount * ((100f - ec.pm.GetTotalStat(TagEnum.EXPANSION_COST_DISCOUNT))/100f));
		}
		else
		{
			return (int)(GetRampingCostMaxAmount()* ((100f - ec.pm.GetTotalStat(TagEnum.EXPANSION_COST_DISCOUNT))/100f));
		}
	}

	/// <summary>
	/// Reads nextState, so it is true right after StartClear before any tick. A finished clear
	/// awaiting harvest still counts.
	/// </summary>
	public bool IsBeingCleared()
	{
		if(m_stateMachine != null)
		{
			if(m_stateMachine.nextState == STATE_CLEARING ||
			   m_stateMachine.nextState == STATE_FINISHED_CLEARING)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Uses the frozen index when set, else the live count, plus rampingOffset. It reads table
	/// entry index-1, or the max entry past the end, converting minutes via SECONDS_IN_MIN.
	/// </summary>
	public double GetRampingTime(int rampingOffset = 0)
	{
		int index = 0;
		if(m_currentExpansions == 0)
		{
			index = ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED);
			
			int numExpansionsBeingCleared = 0;
			foreach(EntityController expansion in Main.GetInstance().tagQuery.Get(TagEnum.expansion))
			{
				if(expansion.IsBeingCleared())
				{
					double forestStartTime = (m_startTime == 0 ? Main.getTime() : m_startTime);
					if(expansion.GetJobStartTime() <= forestStartTime )
					{
						numExpansionsBeingCleared++;
					}
				}
			}
			index += numExpansionsBeingCleared;
		}else
		{
			index = m_currentExpansions;
		}
		index += rampingOffset;
		
		double result;
		if(ExpansionsConfig.GetNumRampingCosts() >= index)
		{
			result = ExpansionsConfig.GetRampingCost(index-1).time;
		}else
		{
			result = GetRampingTimeMax();
		}
		
		return result * GlobalVars.SECONDS_IN_MIN;
	}

	/// <summary>
	/// Counts every expansion in clearing or finished-clearing, with no start-time filter.
	/// </summary>
	public int GetNumExpansionsBeingCleared()
	{
		int numBeingCleared = 0;
		foreach(var expansion in Main.GetInstance().tagQuery.Get(TagEnum.expansion))
		{
			if(expansion.IsBeingCleared())
			{
				numBeingCleared++;
			}
		}

		return numBeingCleared;
	}
	
	/// <summary>
	/// Duration a newly started clear would get. Example: 4 purchased and 1 clearing give index 6,
	/// read from table entry 5.
	/// </summary>
	public double GetNextClearTime()
	{
		int index = ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED);
		index += GetNumExpansionsBeingCleared();
		index++;
		
		double result;
		if(ExpansionsConfig.GetNumRampingCosts() >= index)
		{
			result = ExpansionsConfig.GetRampingCost(index-1).time;
		}else
		{
			result = GetRampingTimeMax();
		}
		
		return result * GlobalVars.SECONDS_IN_MIN;
	}

	private TagEnum GetRampingCostMaxType()
	{
		return ExpansionsConfig.GetMaxRampingCost().resource;
	}

	private int GetRampingCostMaxAmount()
	{
		return ExpansionsConfig.GetMaxRampingCost().amount;
	}

	private double GetRampingTimeMax()
	{
		return ExpansionsConfig.GetMaxRampingCost().time;
	}

	public System.Object GetSaveObject()
	{
		Dictionary<string, System.Object> result = new Dictionary<string, System.Object>();
		result["nextState"] = m_stateMachine.nextState;
		// Invariant culture keeps the decimal separator stable across device locales; LoadObject
		// parses it back with Util.ParseSavedDouble.
		result["m_startTime"] = m_startTime.ToString(CultureInfo.InvariantCulture);
		result["m_paid"] = m_paid.ToString();
		result["m_currentExpansions"] = m_currentExpansions.ToString();
		return result;
	}

	public bool CanHarvest()
	{
		if(!Main.GetInstance().IsAtPeacefulHome())
		{
			return false;
		}
		if(m_stateMachine.currentState == STATE_FINISHED_CLEARING)
		{
			return true;
		}
		return false;
	}

	public bool ShouldHarvestOnTap()
	{
		if(!Main.GetInstance().IsAtPeacefulHome())
		{
			return false;
		}
		if(m_stateMachine.currentState == STATE_FINISHED_CLEARING)
		{
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// No notification until the initial FTUE stat is set, and only while clearing.
	/// </summary>
	public bool HasLocalNotification()
	{
		//FTUE CHECK
		if(Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) < 1)
		{
			return false;
		}
		return m_stateMachine.nextState == STATE_CLEARING;
	}
	
	public LocalNotification GetLocalNotification()
	{
		string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_expansion_title");
		string message = string.Format(
		                    Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_expansion_body"), 
		                    this.ec.GetDisplayName());

		return LocalNotificationFactory.Instance.CreateNotification(title, message, this.GetJobTimeLeft());
	}

	/// <summary>
	/// Restores nextState first and re-enters it; a saved "empty" maps to idle. A missing m_paid
	/// defaults to 0, but a missing m_currentExpansions keeps its current value.
	/// </summary>
	public void LoadObject(System.Object obj)
	{
		Dictionary<string, System.Object> dict = obj as Dictionary<string, System.Object>;
		m_stateMachine.nextState = (string) dict["nextState"];
		if(m_stateMachine.nextState == "empty")
		{
			m_stateMachine.nextState = STATE_IDLE;
		}
		m_stateMachine.ReenterCurrentState();
		m_startTime = Util.ParseSavedDouble((string)dict["m_startTime"]);

		if(dict.ContainsKey("m_paid"))
		{
			m_paid = int.Parse((string)dict["m_paid"]);
		}else
		{
			m_paid = 0;
		}
		if(dict.ContainsKey("m_currentExpansions"))
		{
			m_currentExpansions = Convert.ToInt32(dict["m_currentExpansions"]);
		}
	}

	/// <summary>
	/// Resumes the citizen job only for unexpired clears; expired ones move on at the next tick.
	/// </summary>
	public void OnNewWorldWakeup()
	{
		if(!Main.GetInstance().IsAtPeacefulHome())
		{
			return;
		}
		if(m_stateMachine.nextState == STATE_CLEARING)
		{
			bool done = Main.getTime() - m_startTime >= GetRampingTime();
			if(!done)	
			{
				Main.GetInstance().citizenManager.ContinueCitizenJob(ec);
			}
		}
	}

	public float GetBuildTime()
	{
		return 0f;
	}
	public TagEnum GetCostType()
	{
		return TagEnum.GEMS;
	}
	public int GetCostAmount()
	{
		return 0;
	}
	public int GetNumRequiredCitizens()
	{
		return 0;
	}
}
