/*
 * Drives a huntable animal entity through idle, hunting, harvesting and cleaning-up states.
 * StartHunt commits citizens, resets health to the configured maximum and requests hunting.
 * Citizen hits lower that health through HasCitizenAttackFinishedHunt, and Die moves a running
 * hunt into harvesting. Tick handlers call FinishHunt when either timer runs out. FinishHunt pays
 * out base, tech and boost rewards, frees the citizens, records stats and requests cleanup, which
 * fades the entity and removes it. Per-age values come from the entity's config keyed by its age,
 * and saves keep only the next state and the start time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class HuntableHelper
{
    /// <summary>
    /// Seconds spent in cleanup before the fade starts. The delayed removal waits FADE_TIME + 1,
    /// which is 3 seconds, after that.
    /// </summary>
    private const float FADE_TIME = 2;
	private EntityController ec;

	// State machine service
	private StateMachine m_stateMachine;
	/// <summary>
	/// LoadObject writes saved strings straight into nextState, so changing these values would stop
	/// previously saved states from matching a registered state.
	/// </summary>
	private static string STATE_IDLE = "state_idle";
	private static string STATE_HUNTING = "state_hunting";
	private static string STATE_HARVESTING = "state_harvesting";
	private static string STATE_CLEANING_UP = "cleaning_up";

	// Time when action started
	private double m_startTime;

	// Health
	public int m_maxHealth
	{ 
		// An age with no entry falls back to the entry at GlobalVars.NUM_AGES and logs a severe
		// message, so that key must exist in configsByAge.
		get { 
			if(Config().configsByAge.ContainsKey(ec.GetAge())) 
				return Config().configsByAge[ec.GetAge()].maxHealth;

			DBG.Log("Couldn't find huntable health for age " + ec.GetAge(), DBG.LogSeverity.SEVERE);
			return Config().configsByAge[GlobalVars.NUM_AGES].maxHealth;
		} 
	}

    //Health
    private const float MAX_HEALTH = 100; //Arbitrary max health chosen in order to use as numerator against other percentages (like HNG)
    /// <summary>
    /// Starts at 100, but StartHunt and OnAddedToSimulation overwrite it with the configured
    /// maximum health.
    /// </summary>
    private float m_health = MAX_HEALTH;

	// Optimization
	private bool m_inSimulation = false;

	// How many citizens are consumed
	public int numCitizensReadyToAttack = 0;
	private int m_numCitizensAttacked = 0;
	/// <summary>
	/// Unlike m_maxHealth, this and the accessors below index configsByAge directly, with no
	/// fallback for a missing age.
	/// </summary>
	public int m_numCitizensConsumed
	{ 
		get { 
			return Config().configsByAge[ec.GetAge()].numCitizensConsumed; 
		} 
	}

	// Progress computation
	public TagEnum m_resourceKey
	{ 
		get { 
			return Config().configsByAge[ec.GetAge()].resourceKey; 
		} 
	}
	public int m_rewardAmount
	{ 
		get { 
			return Config().configsByAge[ec.GetAge()].rewardAmount; 
		} 
	}
	public float m_totalHarvestTime
	{ 
		get { 
			return Config().configsByAge[ec.GetAge()].totalHarvestTime; 
		} 
	}

	public float m_totalHuntTime
	{ 
		get { 
			return Config().configsByAge[ec.GetAge()].totalHuntTime; 
		} 
	}

	/// <summary>
	/// Assigned only in InitOnceOnCreateNew. Harvest entry, UpdateProgressBar and FinishHunt all
	/// dereference it.
	/// </summary>
	Overlay m_overlay;


	/// <summary>
	/// Makes the fade and delayed removal get scheduled only once across cleanup ticks. Reset
	/// clears it.
	/// </summary>
	private bool m_dieing = false;
	
	public HuntableHelper(EntityController ec)
	{
		this.ec = ec;
		InitStateMachine ();
	}

	/// <summary>
	/// In this class, transitions are requested by writing nextState, while Update and GetJobSite
	/// read currentState.
	/// </summary>
	private void InitStateMachine()
	{
		m_stateMachine = new StateMachine();
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
		
		m_stateMachine.register(STATE_IDLE);
		
		m_stateMachine.register(STATE_HUNTING, StateMachine.ON_ENTER, delegate {
		});
		
		// When hunt time is over, finish the hunt
		m_stateMachine.register(STATE_HUNTING, StateMachine.ON_TICK, delegate {
			// If the hunt timer runs out, the hunt finishes directly from hunting and skips
			// harvesting. For example, with a 30 s hunt started at time 100, it finishes at time
			// 130 whether or not the animal was killed.
			if(Main.getTime() - m_startTime >= GetTotalHuntTime())
				FinishHunt();
		});
		
		// Shows the progress bar. The icon follows the resource key: food, gems, and anything else
		// gets the coin icon.
		m_stateMachine.register(STATE_HARVESTING, StateMachine.ON_ENTER, delegate {
			ec.ChangeDisplayState(TagEnum.die, TagEnum.n);

			m_overlay.SetProgressBarActive(true);
			m_overlay.SetProgressBarWorkers(ec);
			if(m_resourceKey == TagEnum.FOOD)
				m_overlay.SetProgressBarIcon("huntfood", "isSpriteSmall");
			else if(m_resourceKey == TagEnum.GEMS)
				m_overlay.SetProgressBarIcon ("huntcrown", "isSpriteSmall");
			else
				m_overlay.SetProgressBarIcon ("huntcoin", "isSpriteSmall");
			
			Main.GetInstance().UpdateEntity(ec);
		});
		
		// When harvest time is over, finish the hunt
		m_stateMachine.register(STATE_HARVESTING, StateMachine.ON_TICK, delegate {
			// The harvest length comes from GetTotalHarvestTime, so a hunting/gathering boost
			// shortens it.
			if(Main.getTime() - m_startTime >= GetTotalHarvestTime())
				FinishHunt();
		});
		
		// Kills the entity if it is not already in the die display. m_startTime is then reused as
		// the fade timer.
		m_stateMachine.register (STATE_CLEANING_UP, StateMachine.ON_ENTER, delegate {
			if(ec.display.GetState() != TagEnum.die.ToString())
				Die();
            Main.GetInstance().DeleteGameObject(ec);
            m_startTime = Main.getTime();

        });
		m_stateMachine.register (STATE_CLEANING_UP, StateMachine.ON_TICK, delegate {
			// FADE_TIME (2 s) after cleanup begins, the shadow is hidden and the fade starts.
			// Removal and deletion follow 3 seconds later.
			if (Main.getTime() - m_startTime >= FADE_TIME && !m_dieing) {
				m_dieing = true;
				ec.display.HideShadow();
				ec.display.FadeOut(new System.Action(() => {
				}));
				Util.WaitSeconds(FADE_TIME + 1f, delegate {
					Main.GetInstance ().RemoveFromSimulation (ec);
					Main.GetInstance().DeleteGameObject(ec);
				});
			}
		});
	}

	/// <summary>
	/// Returns to idle without touching health, start time or citizen counters.
	/// </summary>
	public void Reset()
	{
		m_dieing = false;
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
	}

	public bool EveryoneReadyToAttack()
	{
		return numCitizensReadyToAttack >= NumCitizensConsumed ();
	}

	/// <summary>
	/// Reads nextState, so a requested harvest reports HARVESTING before it is entered. Every other
	/// state, including idle and cleanup, reports HUNTING.
	/// </summary>
	public string GetJobType ()
	{
		if (m_stateMachine.nextState == STATE_HARVESTING) {
			return "HARVESTING";
		}
		return "HUNTING";
	}
	
	public int NumCitizensConsumed ()
	{
		return m_numCitizensConsumed;
	}
	
	public Bounds GetJobSite()
	{
		Bounds bounds = ec.isobody.GetBounds ();
		if (m_stateMachine.currentState == STATE_HUNTING) {
		}
		return bounds;
	}

	public float GetHealth ()
	{
		return m_health;
	}
	
	public float GetMaxHealth ()
	{
		return m_maxHealth;
	}
	
	/// <summary>
	/// Hits on a fleeing animal change nothing and return false, and hits on an already dead one
	/// return true. For example, health 10 with damage 4 leaves 6, plays the hurt sound and returns
	/// false. Damage 12 clamps to 0 and returns true with no hurt sound.
	/// </summary>
	public bool HasCitizenAttackFinishedHunt (int damage)
	{
		bool finished = false;
		if (!ec.IsDead ()) {
			if (!ec.IsFleeing()){
				m_numCitizensAttacked ++;
				m_health -= damage;
				if (m_health <= 0) {
					m_health = 0;
					finished = true;
				} else {
					AudioMgr.Play(ec.entityId, AudioClipAction.Hurt);
				}
				UpdateHealthBar(0);
			}
		} else {
			// Animal was already dead. Citizens probably won't realize this normally, but can through the characterizer.
			finished = true;
		}

		return finished;
	}

	/// <summary>
	/// The IsDead guard makes repeated calls do nothing. Only a requested hunt moves to harvesting
	/// with a fresh timer, so a kill in any other state leaves the state unchanged.
	/// </summary>
	public void Die () {
		if (!ec.IsDead ()) {
			
			AudioMgr.Play(ec.entityId, AudioClipAction.Die);
			m_health = 0;
			UpdateHealthBar (0);
			ec.OnKilled ();
			ec.ChangeDisplayState (TagEnum.die, TagEnum.n);
		
			if (m_stateMachine.nextState == STATE_HUNTING) {
				m_startTime = Main.getTime ();
				m_stateMachine.nextState = STATE_HARVESTING;
			}
		}
	}
	
	/// <summary>
	/// True in idle and cleanup.
	/// </summary>
	public bool IsJobComplete ()
	{
		return !(m_stateMachine.nextState == STATE_HUNTING || m_stateMachine.nextState == STATE_HARVESTING);
	}
	
	public bool CanBeSelected()
	{
		return m_stateMachine.nextState != STATE_CLEANING_UP;
	}
	
	/// <summary>
	/// Only during a hunt or harvest, and only when the gem balance covers the buy-through cost.
	/// </summary>
	public bool CanBuyThrough()
	{
		if (m_stateMachine.nextState == STATE_HUNTING || m_stateMachine.nextState == STATE_HARVESTING) {
			return ec.GetJobBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
		}
		return false;
	}
	
	/// <summary>
	/// Does nothing once cleanup is requested. The balance is read before the subtraction, so the
	/// spend event records the pre-spend balance.
	/// </summary>
	public void DoJobBuyThrough()
	{
		if(m_stateMachine.nextState == STATE_CLEANING_UP)
			return;
		
		int currencyBalance = ec.pm.GetTotalStat(TagEnum.GEMS);
		Analytics.Platform.SpendEvent("finish", Analytics.Category.huntable.ToString(), string.Empty,  TagEnum.GEMS, ec.GetJobBuyThroughCost(), Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), 1, currencyBalance);
		ec.pm.SimSubtract(TagEnum.GEMS,ec.GetJobBuyThroughCost());
		
		FinishHunt();
		ParticleEffectsMgr.instance.Play(TagEnum.ageUp, ec);
	}
	
	/// <summary>
	/// Finishes at no cost and without the cleanup guard that DoJobBuyThrough has.
	/// </summary>
	public void DoFreeBuyThrough()
	{
		FinishHunt();
		ParticleEffectsMgr.instance.Play(TagEnum.ageUp, ec);
	}

	/// <summary>
	/// Idle adds a hunt action, hunting or harvesting adds a gem-priced finish action, and cleanup
	/// adds nothing.
	/// </summary>
	public void FillActionIconDataList (List<ActionIconData> actionIconDataList)
	{
		if (m_stateMachine.nextState == STATE_IDLE) {
			ActionIconData info = new ActionIconData ();
			info.id = "action_hunt";
			info.title = Main.GetInstance ().miscMessagesMgr.GetWithLoc("action_hunt");
			info.citizensConsumed = NumCitizensConsumed();

			if(m_resourceKey == TagEnum.FOOD)
				info.icon = "huntfood";
			else if(m_resourceKey == TagEnum.GEMS)
				info.icon = "huntcrown";
			else
				info.icon = "huntcoin";

			info.action = delegate {
				if(ec.CanHunt())
				{
					ec.StartHunt();
					Main.GetInstance ().GameInput.DoUnselect (false);
				}
				else
				{
					Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", ec.name, ec.GetLevel());
					// Not enough citizens: the popup shows the available count against the count
					// this hunt needs.
					WinMgr.GetInstance ().ShowWorkerFinishPopup ( Main.GetInstance ().citizenManager.GetNumCitizensAvailable () , NumCitizensConsumed());
				}
				
			};

			actionIconDataList.Add (info);
		}

		if (m_stateMachine.nextState == STATE_HUNTING || m_stateMachine.nextState == STATE_HARVESTING) {
			ActionIconData info = new ActionIconData ();
			info.id = "action_finish";
			info.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_finish");
			info.icon = "finish";
			info.cost = ec.GetJobBuyThroughCost();
			info.costType = TagEnum.GEMS;
			info.action = delegate {
				if (ec.CanBuyThrough ()) {
					ec.DoBuyThrough ();
				} else {
					WinMgr.GetInstance ().NotEnoughCrowns ();
				}
				
			};
			actionIconDataList.Add (info);
		}
	}

	/// <summary>
	/// Timers compare against Main.getTime, so time away from a peaceful home still counts. The
	/// first tick after returning can finish a hunt or harvest at once.
	/// </summary>
	public void FixedUpdate () {
		if (!Main.GetInstance().IsAtPeacefulHome()) {
			return;
		}
		if (!m_inSimulation) {
			return;
		}
		m_stateMachine.Tick ();
	}

	/// <summary>
	/// Refreshes per-frame UI from currentState: the harvest progress bar, or the health display
	/// while hunting.
	/// </summary>
	public void Update()
	{
		if (m_stateMachine != null) {
			if (m_stateMachine.currentState == STATE_HARVESTING)
			{
				UpdateProgressBar();
			}
			else if (m_stateMachine.currentState == STATE_HUNTING) {
				UpdateHealthBar(0);
			}
		}
	}

	public bool CanHunt ()
	{
		return Main.GetInstance ().citizenManager.GetNumCitizensAvailable () >= NumCitizensConsumed ();
	}

	/// <summary>
	/// Citizens start their job before the timer and state are set. Health is reset to the
	/// configured maximum, not to MAX_HEALTH.
	/// </summary>
	public void StartHunt ()
	{
		// Reset
		numCitizensReadyToAttack = 0;
		Main.GetInstance().citizenManager.StartCitizenJob(ec);

		m_startTime = Main.getTime();
		m_stateMachine.nextState = STATE_HUNTING;
		m_health = GetMaxHealth();
		ec.UpdateHealth(0);
		Main.GetInstance().UpdateEntity(ec);
	}

	/// <summary>
	/// Gold fires gold particles. Any other resource, gems included, fires food particles.
	/// </summary>
	public void OnEnterJobState() {
		if (m_stateMachine.currentState == STATE_HARVESTING && Main.GetInstance ().IsAtPeacefulHome ()) {
			if (m_resourceKey == TagEnum.GOLD) {
				Util.fireGoldParticles(ec, 3);
			} else {
				Util.fireFoodParticles(ec, 3);
			}
		}
	}
	
	public HuntableHelperConfig Config()
	{
		return ec.c.huntableHelperConfig;
	}
	
	public void FinishHunt ()
	{
		m_overlay.SetProgressBarActive(false);
		
		// Each bonus is computed separately on the varied base with integer division. For example,
		// base 100 with 10% and 5% tech and a 20% boost gives 15 + 20, for 135. For gems the base
		// is the fixed reward and both bonuses are 0.
		int baseAmount = GetBaseAmount ();
		int bonusAmount = GetTechAmount (baseAmount);
		int boostAmount = GetBoostAmount (baseAmount);
		int amount = baseAmount + bonusAmount + boostAmount;

		string colorStr = string.Empty;
		// The amount text is colored when any boost or tech percent is positive.
		if (HasBonus())
		{
			colorStr += UIMarkup.bonusColor;
		}
		string res = colorStr + NumericFormatter.ToDelimitedString(amount) + UIMarkup.endMarkup + UIMarkup.GetResourceTextIcon(m_resourceKey);
		
		if (m_resourceKey == TagEnum.GOLD) {
			Util.fireGoldParticles (ec, amount);
		} else if (m_resourceKey == TagEnum.GEMS) {
			//Don't fire particles
		} else if (m_resourceKey == TagEnum.FOOD) {
			Util.fireFoodParticles (ec, amount);
		}

		ec.AddBubbleText (res);
		
		// Adjust health
		m_health = 0;
		ec.UpdateHealth (0);

        int earnBalanceAfter = ec.pm.GetTotalStat(m_resourceKey);
        int earnMaxAfter = ec.pm.GetTotalMaxStat(m_resourceKey);
        Analytics.Platform.EarnEvent("hunt", Analytics.Category.animal.ToString(), Analytics.Category.economy.ToString(), m_resourceKey, amount, baseAmount, bonusAmount, boostAmount, Tag.GetStringFromTag(ec.entityId), ec.pm.GetAge(), 0, 1, earnBalanceAfter, earnMaxAfter);

		ec.pm.SimAdd(m_resourceKey, amount);
		if (m_resourceKey == TagEnum.GEMS) {
			ParticleEffectsMgr.instance.Play(TagEnum.crown_burst, ec);
			Util.PlayParticleResourceAudio(TagEnum.crown_burst);
		}
		
		// Free up citizens
		Main.GetInstance().citizenManager.StopCitizenJob(ec);
		
		// Collectible Roll
		KeyValuePair<TagEnum, int> tradegoodRoll = Collectible.CollectibleRoll (ec, false);
		int tradegoods = tradegoodRoll.Value;
		// Only a positive roll is reported to analytics.
		if (tradegoods > 0) {
			TagEnum tradegoodKey = tradegoodRoll.Key;
            int tradegoodBalanceAfter = ec.pm.GetTotalStat(tradegoodKey);
            int tradegoodMaxAfter = ec.pm.GetTotalMaxStat(TagEnum.COLLECTIBLE);
            Analytics.Platform.EarnEvent("hunt", Analytics.Category.animal.ToString(), Analytics.Category.economy.ToString(), tradegoodKey, tradegoods, tradegoods, 0, 0, Tag.GetStringFromTag(ec.entityId), ec.pm.GetAge(), 0, 1, tradegoodBalanceAfter, tradegoodMaxAfter);
		}
		
		// Deselect
		if(Main.GetInstance().GameInput.isSelected(ec))
			Main.GetInstance().GameInput.DoUnselect(false);
		
		// Requesting cleanup makes DoJobBuyThrough and IsJobComplete treat the job as finished.
		m_stateMachine.nextState = STATE_CLEANING_UP;
		Main.GetInstance ().UpdateEntity (ec);

		RailsMgr.Instance.OnFinishHunt (1);

        // Quest stats count only after the initial FTUE stat is set. Any resource other than food
        // counts as hunt_gold, and only the first matching animal tag is counted.
        if (ec.pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0)
        {
            if (m_resourceKey == TagEnum.FOOD)
            {
                QuestMgr.AddLifetimeStat(TagEnum.hunt_food, amount);
            }
            else
            {
                QuestMgr.AddLifetimeStat(TagEnum.hunt_gold, amount);
            }

            //Kill any animal
            QuestMgr.AddLifetimeStat(TagEnum.kill_animal, 1);

            //Kill specific quest animals
            if (ec.GetTagComponent().HasTag(TagEnum.deer))
            {
                QuestMgr.AddLifetimeStat(TagEnum.kill_deer, 1);
            }
            else if (ec.GetTagComponent().HasTag(TagEnum.boar))
            {
                QuestMgr.AddLifetimeStat(TagEnum.kill_boar, 1);
            }
            else if (ec.GetTagComponent().HasTag(TagEnum.rabbit))
            {
                QuestMgr.AddLifetimeStat(TagEnum.kill_rabbit, 1);
            }
            else if (ec.GetTagComponent().HasTag(TagEnum.fox))
            {
                QuestMgr.AddLifetimeStat(TagEnum.kill_fox, 1);
            }
            else if (ec.GetTagComponent().HasTag(TagEnum.bear))
            {
                QuestMgr.AddLifetimeStat(TagEnum.kill_bear, 1);
            }
            else if (ec.GetTagComponent().HasTag(TagEnum.stag))
            {
                QuestMgr.AddLifetimeStat(TagEnum.kill_stag, 1);
            }
        }

		// A finished stag sets the stag time on the first huntable spawner, or logs a severe
		// message if there is none.
		if (ec.GetTagComponent().HasTag(TagEnum.stag)) {
			IList<EntityController> huntableSpawners = Main.GetInstance().tagQuery.Get(TagEnum.huntableSpawner);
			if(((ICollection<EntityController>)huntableSpawners).Count < 1)
			{
				DBG.Log("Trying to set Stag time, but Huntable Spawner not found",DBG.LogSeverity.SEVERE);
			}
			else
			{
				huntableSpawners[0].SetStagTime();
			}
		}
		
		// Save! The thing that hung around the home and started off the huntable is now gone, so this state needs to be saved.
		Main.GetInstance().SavePlayerState();
	}


	public void UpdateDisplay ()
	{
	}

	public void OnAddedToSimulation ()
	{
		// Health and the hit counter reset on every add, since saves do not keep them.
		m_health = GetMaxHealth();
		m_numCitizensAttacked = 0;
		m_inSimulation = true;
		
		UpdateDisplay ();
	}

	// progress bar business

	public double GetJobTimeLeft() {
		// Not clamped, so it goes negative once the hunt time has passed. For example, 30 s total
		// with 35 s elapsed gives -5.
		return GetTotalHuntTime() - (Main.getTime() - m_startTime);
	}

	public double GetHarvestTimeLeft() {
		double elapsedTime = Main.getTime() - m_startTime;
		double totalHarvestTime = GetTotalHarvestTime();
		if(totalHarvestTime <= 0)
		{
			return 0;
		}
		else
		{
			return totalHarvestTime - elapsedTime;
		}
	}
	
	private void UpdateProgressBar()
	{
		double elapsedTime = Main.getTime() - m_startTime;
		double totalHarvestTime = GetTotalHarvestTime();
		if(totalHarvestTime <= 0) return; // this sometimes gets called before start time is set
		// The fraction is capped at 1. For example, 6 s elapsed of 12 s gives 0.5.
		m_overlay.UpdateProgressBarSlider((float)(Math.Min(elapsedTime,totalHarvestTime) / totalHarvestTime));
		m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(GetHarvestTimeLeft()));
	}
	
	private void UpdateHealthBar(float delta)
	{
		ec.UpdateHealth (delta);
	}

	public float GetTotalHuntTime()
	{
		// While the rails system is enabled, every hunt uses the fixed FTUE hunt time.
		if(RailsMgr.Instance.IsEnabled())
		{
			return GlobalVars.FTUEHuntTime;
		}
		else
		{
			return m_totalHuntTime;
		}
	}

	/// <summary>
	/// The rails case returns 3 seconds and skips the 5-second floor below.
	/// </summary>
	private float GetTotalHarvestTime()
	{
		if (RailsMgr.Instance.IsEnabled()) {
			return 3;
		}
		float totalHarvestTime = m_totalHarvestTime;
		int stat = ec.pm.GetTotalStat (TagEnum.boost_hunting_gathering);
		// Float division, because MAX_HEALTH is a float. For example, 60 s with a 25% boost gives
		// 60 × 0.75 = 45 s. A boost of 96% or more hits the 5-second floor.
		totalHarvestTime = totalHarvestTime * ((100 - stat) / MAX_HEALTH);
		return Mathf.Max (5, totalHarvestTime);
	}

	/// <summary>
	/// Applies all percents to one freshly varied base in one step, so it can differ from
	/// FinishHunt's payout. For example, base 15 with 5% tech and 5% boost gives 15 × 110 / 100 =
	/// 16 here, but 15 + 0 + 0 = 15 in FinishHunt.
	/// </summary>
	public int GetRewardAmount ()
	{
		if (m_resourceKey == TagEnum.GEMS) {
			return m_rewardAmount;
		}

		int boostPercent = ec.pm.GetTotalStat (TagEnum.boost_hunting_gathering);
		int techPercent = ec.pm.GetTotalStat (TagEnum.HUNTING_AND_GATHERING_BONUS);
		int techHuntPercent = ec.pm.GetTotalStat (TagEnum.HUNTING_BONUS);
		int percent = (100 + boostPercent + techPercent + techHuntPercent);

		int baseAmount = Util.AddRewardVariance (m_rewardAmount);

		return baseAmount * percent / 100;
	}
	
	private int GetBaseAmount ()
	{
		// Gem rewards skip variance and are paid exactly as configured.
		if (m_resourceKey == TagEnum.GEMS) {
			return m_rewardAmount;
		}
		
		int baseAmount = Util.AddRewardVariance (m_rewardAmount);
		return baseAmount;
	}
	
	private int GetBoostAmount (int baseAmount)
	{
		if (m_resourceKey == TagEnum.GEMS) {
			return 0;
		}
		
		// Records the boosted amount as a quest stat on every call, so call this only once per
		// payout.
		int boostPercent = ec.pm.GetTotalStat (TagEnum.boost_hunting_gathering);
		if (boostPercent > 0) {
			QuestMgr.AddLifetimeStat(TagEnum.hunter_gather_boost_collected, baseAmount * boostPercent / 100);
		}
		return (baseAmount * boostPercent / 100);
	}
	
	private int GetTechAmount (int baseAmount)
	{
		if (m_resourceKey == TagEnum.GEMS) {
			return 0;
		}
		
		int techPercent = ec.pm.GetTotalStat (TagEnum.HUNTING_AND_GATHERING_BONUS);
		int techHuntPercent = ec.pm.GetTotalStat (TagEnum.HUNTING_BONUS);
		int techTotalPercent = (techPercent + techHuntPercent);
		return (baseAmount * techTotalPercent / 100);
	}

	private bool HasBonus() {
		if (m_resourceKey == TagEnum.GEMS) {
			return false;
		}
		int boostPercent = ec.pm.GetTotalStat (TagEnum.boost_hunting_gathering);
		int techPercent = ec.pm.GetTotalStat (TagEnum.HUNTING_AND_GATHERING_BONUS);
		int techHuntPercent = ec.pm.GetTotalStat (TagEnum.HUNTING_BONUS);
		return (boostPercent + techPercent + techHuntPercent > 0);
	}

	public void OnRemovedFromSimulation() {
	}

	public void InitOnceOnCreateNew ()
	{
		m_overlay = ec.GetOverlayComponent();
	}

	public void FillInfoBarDataList (List<InfoBarData> infoBarDataList)
	{
		// The rows use the unvaried configured reward, and bonuses are computed on it. The time
		// row shows the hunt time, not the harvest time.
		float time = GetTotalHuntTime();

		string subTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("huntable_reward_label");
		string title = NumericFormatter.ToDelimitedString(m_rewardAmount);
		InfoBarData info = new InfoBarData ();
		info.subtitle = subTitle;
		info.title = title;
		if (m_resourceKey == TagEnum.GOLD)
		{
			info.spriteId = "icon_action_reward_coin";
		} else if (m_resourceKey == TagEnum.FOOD) {
			info.spriteId = "icon_action_reward_food";
		} else if (m_resourceKey == TagEnum.GEMS) {
			info.spriteId = "icon_action_reward_gems";
		}
		infoBarDataList.Add(info);

		if (m_resourceKey != TagEnum.GEMS) {
			int boostPercent = ec.pm.GetTotalStat (TagEnum.boost_hunting_gathering);
			
			int techPercent = ec.pm.GetTotalStat (TagEnum.HUNTING_AND_GATHERING_BONUS);
			techPercent = techPercent + ec.pm.GetTotalStat (TagEnum.HUNTING_BONUS);
			if (techPercent > 0) {
				subTitle = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("tech_bonus");
				title = UIMarkup.bonusColor + "+" + NumericFormatter.ToDelimitedString (m_rewardAmount * techPercent / 100) + UIMarkup.endMarkup;
				InfoBarData techInfo = new InfoBarData ();
				techInfo.subtitle = subTitle;
				techInfo.title = title;
				techInfo.spriteId = "icon_action_tech_bonus";
				infoBarDataList.Add (techInfo);
			}
			
			if (boostPercent > 0) {
				subTitle = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("blessing_bonus");
				title = UIMarkup.bonusColor + "+" + NumericFormatter.ToDelimitedString (m_rewardAmount * boostPercent / 100) + UIMarkup.endMarkup;
				InfoBarData boostInfo = new InfoBarData ();
				boostInfo.subtitle = subTitle;
				boostInfo.title = title;
				boostInfo.spriteId = "icon_action_blessing_bonus";
				infoBarDataList.Add (boostInfo);
			}
		}
		
		subTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("huntable_time_label");
		title = UIMarkup.GetTimeString(time);
		InfoBarData timeInfo = new InfoBarData ();
		timeInfo.subtitle = subTitle;
		timeInfo.title = title;
		timeInfo.spriteId = "icon_action_time_bonus";
		infoBarDataList.Add(timeInfo);
		
		TagEnum tradeGoodKey = Collectible.GetTradeGoodKey(ec);
		if( tradeGoodKey != TagEnum.NULL )
		{
			int luckyMarbles = Collectible.GetLuckyMarbles(ec.entityId);
			int totalMarbles = Collectible.GetTotalMarbles(ec.entityId);
			
			InfoBarData tradegoodsInfo = new InfoBarData();
			tradegoodsInfo.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_available_trade_goods");
			// Chance shown is lucky over total marbles, truncated. For example, 3 of 8 shows 37%.
			tradegoodsInfo.title = ((int)(((float)luckyMarbles / (float)totalMarbles) * 100)).ToString() + "%";
			tradegoodsInfo.spriteId = "icon_action_" + Tag.GetStringFromTag(tradeGoodKey);
			infoBarDataList.Add(tradegoodsInfo);
		}
	}

	public object GetSaveObject() {
		// Health and citizen counters are not saved. OnAddedToSimulation and StartHunt rebuild
		// them.
		Dictionary<string,object> state = new Dictionary<string,object>();

		state ["nextState"] = m_stateMachine.nextState;
		// The time is stored as a string and read back with Util.ParseSavedDouble in LoadObject. The two
		// formats must stay matched.
		state ["m_startTime"] = m_startTime.ToString (CultureInfo.InvariantCulture);
		return state;
	}
	
	public void LoadObject(object obj) {
		Dictionary<string,object> state = obj as Dictionary<string,object>;
		m_stateMachine.nextState = (string)state ["nextState"];
		m_startTime = Util.ParseSavedDouble((string)state ["m_startTime"]);
		// An empty saved state maps to idle before the current state is re-entered.
		if (m_stateMachine.nextState == GlobalVars.EMPTY) {
			m_stateMachine.nextState = STATE_IDLE;
		}
		m_stateMachine.ReenterCurrentState ();
	}

	public void OnNewWorldWakeup() {
		if (!Main.GetInstance ().IsAtPeacefulHome ()) {
			return;
		}
		// A saved hunt resumes the citizens' job. An idle animal is repositioned: the FTUE deer to
		// the origin, others to a random point in the expansion area. Harvesting and cleanup are
		// left as they are.
		if (m_stateMachine.nextState == STATE_HUNTING) {
			Main.GetInstance ().citizenManager.ContinueCitizenJob (ec);
		} else if (m_stateMachine.nextState == STATE_IDLE) {
			if(!Tag.HasTag(ec, TagEnum.FTUE_deer))
				ec.ForcePosition(Util.GetRandomPointInExpansionArea());
			else
				ec.ForcePosition(Vector3.zero);
		}
	}
}
