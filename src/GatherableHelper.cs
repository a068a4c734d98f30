/*
 * Runs one gatherable map object through a repeating cycle of ready, gathering and regenerating. A
 * player action in the ready state assigns citizens and records a start time. FixedUpdate then
 * ticks the state machine, whose tick handlers compare the time since m_startTime with the boosted
 * gather or regen duration and call FinishGather or FinishRegenerate. FinishGather pays out the
 * base, tech and boost amounts, releases the citizens and re-bases the shared start time for the
 * regen phase. InitOnceOnCreateNew must run before anything else, because it caches the overlay
 * and registers every state handler.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class GatherableHelper
{
	public const string STATE_READY = "state_ready";
	public const string STATE_GATHERING = "state_gathering";
	public const string STATE_REGENERATING = "state_regenerating";

	/// <summary>
	/// The owning entity; it supplies the player model, the age-indexed config, the overlay and the
	/// display that this helper drives.
	/// </summary>
	private EntityController ec;

	/// <summary>
	/// Transitions are requested by assigning nextState, and currentState follows through the state
	/// machine. The code therefore tests currentState when it wants the state being shown, and
	/// tests nextState (see IsGathering) when it wants the state just requested.
	/// </summary>
	private StateMachine m_stateMachine;
	/// <summary>
	/// A single timestamp shared by both timed phases. It marks the start of gathering, and
	/// FinishGather re-bases it as the start of regeneration, so every time-left and progress value
	/// is measured from it.
	/// </summary>
	private double m_startTime;
	/// <summary>
	/// Set by OnAddedToSimulation; until then FixedUpdate does not tick, so no phase can finish.
	/// </summary>
	private bool m_inSimulation;
	/// <summary>
	/// Assigned only in InitOnceOnCreateNew, so Update, FinishGather, CancelGather and the
	/// selection methods depend on that call having run.
	/// </summary>
	private Overlay m_overlay; // cached off for performance

	/// <summary>
	/// Holds the road buff effect while it plays; null means no effect is active, which is how the
	/// road buff methods decide whether to start, read or stop it.
	/// </summary>
	private GameObject m_roadBuffParticle;

	/**
	 * GatherableHelper
	 */
	public GatherableHelper(EntityController ec)
	{
		this.ec = ec;
		// The machine starts with no handlers registered; InitOnceOnCreateNew adds them.
		this.m_stateMachine = new StateMachine ();
	}

	/**
	 * Reset
	 */
	public void Reset()
	{
		// Assigns both states directly instead of only nextState, so the object is ready at once
		// without waiting for a tick. ForceToBeReady calls UpdateDisplay itself right after this.
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_READY;
		m_roadBuffParticle = null;
	}
	
	/**
	 * NumCitizensConsumed
	 */
	public int NumCitizensConsumed()
	{
		// Read from the current age's config, so the number of workers a gather needs can change
		// when the entity ages.
		return m_numCitizens;
	}
	
	/**
	 * HasMarketData
	 */
	public bool HasMarketData() {
		return true;
	}
	
	/**
	 * OnMoveStart
	 */
	public void OnMoveStart()
	{
		// Each citizen assigned to this entity is told to hold still while the job site moves.
		// OnMoveComplete then sends them to the new position.
		List<EntityController> citizens = Main.GetInstance ().citizenManager.GetCitizensOnJob (ec);
		if (citizens.Count > 0)
		{
			foreach (EntityController citizen in citizens)
			{
				citizen.WaitWhileJobTargetMoving ();
			}
		}
	}
	
	/**
	 * OnMoveComplete
	 */
	public void OnMoveComplete(bool saveEntity)
	{
		// The entity is persisted only when the caller asks, and this happens before the waiting
		// citizens are redirected.
		if (saveEntity)
		{
			Main.GetInstance ().UpdateEntity (ec);
		}
		List<EntityController> citizens = Main.GetInstance().citizenManager.GetCitizensOnJob (ec);
		if (citizens.Count > 0)
		{
			foreach (EntityController citizen in citizens)
			{
				citizen.RushToMovedJobTarget ();
			}
		}
	}

	/**
	 * GetJobType
	 */
	public string GetJobType()
	{
		return "GATHERING";
	}
	
	/**
	 * GetJobSite
	 */
	public Bounds GetJobSite()
	{
		return ec.isobody.GetBounds ();
	}
	
	/**
	 * IsJobComplete
	 */
	public bool IsJobComplete()
	{
		// Any state other than gathering counts as complete, so ready and regenerating both report
		// that no job is running.
		return m_stateMachine.currentState != STATE_GATHERING;
	}
	
	/**
	 * CanBuyThrough
	 */
	public bool CanBuyThrough()
	{
		// Buy-through is offered only during the two timed phases, and only when the player's gems
		// cover the cost the entity reports.
		if (m_stateMachine.currentState == STATE_GATHERING || m_stateMachine.currentState == STATE_REGENERATING) {
			return ec.GetJobBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
		}

		return false;
	}
	
	/**
	 * DoJobBuyThrough
	 */
	public void DoJobBuyThrough()
	{
		int before = ec.pm.GetTotalStat(TagEnum.GEMS);
		// The gem balance is read before the subtraction so the spend event records the amount
		// held before paying.
		Analytics.Platform.SpendEvent("finish", "gatherable", "", TagEnum.GEMS, ec.GetJobBuyThroughCost(), Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), 1, before, 0, null);
		ec.pm.SimSubtract(TagEnum.GEMS, ec.GetJobBuyThroughCost());
		
		// Uses nextState, so a gather that was started but not yet ticked into currentState still
		// finishes as a gather. FinishGather itself returns early unless currentState is
		// gathering.
		if (IsGathering()) {
			FinishGather();
		} else {
			FinishRegenerate();
		}
	}

	public void DoFreeBuyThrough()
	{
		// Same branching as DoJobBuyThrough, but no gems are charged and no spend event is sent.
		if (IsGathering()) {
			FinishGather();
		} else {
			FinishRegenerate();
		}
	}

	/// <summary>
	/// Adds up to two icons depending on currentState. Ready gives only gather or mine. Gathering
	/// gives finish plus cancel. Regenerating gives only the buy-through icon, which is labelled
	/// ripen or prospect.
	/// </summary>
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		//----------------------------------------------------------------------
		if (m_stateMachine.currentState == STATE_READY) {
			ActionIconData data = new ActionIconData ();
			data.id = (m_resourceKey == TagEnum.FOOD) ? "action_gather" : "action_mine";
			data.title = (m_resourceKey == TagEnum.FOOD) ? Main.GetInstance ().miscMessagesMgr.GetWithLoc ("action_gather") : Main.GetInstance ().miscMessagesMgr.GetWithLoc ("action_mine");
			data.citizensConsumed = NumCitizensConsumed ();
			data.icon = (m_resourceKey == TagEnum.FOOD) ? "gather" : "mine";
			data.action = delegate() {
				// Citizen availability is checked when the icon is tapped, not when it is built.
				// If too few are free, the worker popup is shown with the available and required
				// counts instead.
				if (CanGather()) {
					StartGather ();
				} else {
					Analytics.GetEvent<DialogEvent>(null).View("worker_finish_popup", ec.name, ec.GetLevel());
					WinMgr.GetInstance ().ShowWorkerFinishPopup(Main.GetInstance().citizenManager.GetNumCitizensAvailable(), NumCitizensConsumed ());
				}
			};

			actionIconDataList.Add (data);
		}

		//----------------------------------------------------------------------
		if (m_stateMachine.currentState == STATE_GATHERING || m_stateMachine.currentState == STATE_REGENERATING) {
			ActionIconData data = new ActionIconData ();

			// A gather that has just finished has already queued regenerating as nextState. In
			// that case the icon shows the cooldown label rather than the plain finish label.
			if (m_stateMachine.nextState == STATE_REGENERATING) {
				data.id = (m_resourceKey == TagEnum.FOOD) ? "action_ripen" : "action_prospect";
				data.title = (m_resourceKey == TagEnum.FOOD) ? Main.GetInstance ().miscMessagesMgr.GetWithLoc ("action_ripen") : Main.GetInstance ().miscMessagesMgr.GetWithLoc ("action_prospect");
				data.icon = (m_resourceKey == TagEnum.FOOD) ? "finish_cooldown_food" : "finish_cooldown_gold";
			} else {
				data.id = "action_finish";
				data.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_finish");
				data.icon = "finish";
				
			}
			
			data.cost = ec.GetJobBuyThroughCost();
			data.costType = TagEnum.GEMS;
			data.action = delegate() {
				// Goes through the entity, not this helper, so the entity's own buy-through check
				// and dispatch decide the outcome.
				if (ec.CanBuyThrough()) {
					ec.DoBuyThrough();
				} else {
					WinMgr.GetInstance().NotEnoughCrowns();
				}
			};
			
			actionIconDataList.Add(data);
		}

		//----------------------------------------------------------------------
		if (m_stateMachine.currentState == STATE_GATHERING) {
			ActionIconData data = new ActionIconData ();
			data.id = "action_cancel";
			data.title = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("action_cancel");
			data.icon = "cancel";
			data.action = delegate() {
				string cancel = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("popup_cancel");
				string format = (m_resourceKey == TagEnum.FOOD) ? string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_gather_gather"), ec.GetDisplayName()) : string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_gather_mine"), ec.GetDisplayName());
			
				// The popup's timeout is set one second short of the job's remaining time, so it
				// closes before the gather would finish by itself.
				WinMgr.GetInstance ().ShowYesNoPopup (cancel, format, true, (float)ec.GetJobTimeLeft () - 1f, delegate() {
					// This is a bit hacky, but fine, I hope. We need to do final checks right here. The reason is that
					// a player might be instant confirming a popup that was shown at a time prior to the time when this
					// popup is relevant. Checking this here will ensure that taps on that old popup don't cause this to
					// execute even after the job has finished.
					if (IsGathering()) {
						CancelGather ();
					}
				});
			};
			
			actionIconDataList.Add(data);
		}
	}

	public void FixedUpdate()
	{
		// Ticking pauses outside the simulation and away from the peaceful home. Both phases
		// measure real elapsed time, though, so a phase whose duration passed meanwhile finishes
		// on the first tick after returning.
		if (!m_inSimulation) {
			return;
		}
		
		if(!Main.GetInstance().IsAtPeacefulHome()) {
			return;
		}
		
		m_stateMachine.Tick();
	}
	
	public void Update()
	{
		// Refreshes the overlay bar every frame for the timed phases. The regen bar shows the
		// fraction of time left, while the gather bar (UpdateProgressBar) shows the fraction of
		// time elapsed.
		if(m_stateMachine != null) {
			if(m_stateMachine.currentState == STATE_REGENERATING) {
				m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(GetRegenTimeLeft()));
				m_overlay.UpdateProgressBarSlider((float)(GetRegenTimeLeft() / GetRegenTime()));
			} else if(m_stateMachine.currentState == STATE_GATHERING) {
				UpdateProgressBar();
			}
		}
	}

	/**
	 * CanGather
	 */
	private bool CanGather()
	{
		// Compares free citizens with the current age's worker count; an equal number is enough.
		return Main.GetInstance().citizenManager.GetNumCitizensAvailable() >= NumCitizensConsumed ();
	}

	/**
	 * Start gathering
	 */
	private void StartGather()
	{
		// Citizens are committed first. Then the clock starts, gathering is requested, and the
		// entity is saved with that state.
		Main.GetInstance().citizenManager.StartCitizenJob (ec);

		m_startTime = Main.getTime ();
		m_stateMachine.nextState = STATE_GATHERING;
		Main.GetInstance ().UpdateEntity (ec);
	}
	
	/**
	 * Finish gathering
	 */
	private void FinishGather()
	{
		// Guards against running twice, for example when a buy-through and the tick handler both
		// arrive during the same gather.
		if (m_stateMachine.currentState != STATE_GATHERING) {
			return;
		}

		// The resource key is read once here, while the rest of the method calls the property
		// again. That property looks up the config for the current age each time.
		TagEnum key = m_resourceKey;

		// Get the amount with its multipliers
		int	baseAmount = GetBaseAmount();
		// The tech and boost parts are computed from the same randomized base and truncated
		// separately. Example: base 100 with a 20% tech bonus and a 15% boost gives 20 + 15, for a
		// payout of 135.
		int techAmount = GetTechAmount(baseAmount);
		int boostAmount = GetBoostAmount(baseAmount);

		int amount = baseAmount + techAmount + boostAmount;

		PlayerModel pm = ec.pm;
		
		int value = pm.GetTotalStat (m_resourceKey) + amount;
		int max = pm.GetTotalMaxStat (m_resourceKey);
		
		// Reaching or passing the cap only shows a capacity message; the full amount is still
		// added below.
		if (value >= max) {
			Util.ResourceCapacityErrorMessage (m_resourceKey);
		}

		Main main = Main.GetInstance ();

		// Gold gets its own particles, lifetime quest stat and sound. Every other resource gets
		// the fruit particles only.
		if (key == TagEnum.GOLD) {
			Util.fireGoldParticles(ec, amount);
			QuestMgr.AddLifetimeStat (TagEnum.explore_gold, amount);
			AudioMgr.Play (TagEnum.item_explored);
		} else {
			Util.fireFruitParticles(ec, amount);	
		}

		// Analytics 
		int before = ec.pm.GetTotalStat (key);
		int after = ec.pm.GetTotalStat (key);
		Analytics.Platform.EarnEvent("gather", "gatherable", "", key, amount, baseAmount, techAmount, boostAmount, Tag.GetStringFromTag(ec.entityId), ec.pm.GetAge(), 0, 1, before, after);

		// Update resources BEFORE updating bubble text
		main.pm.SimAdd (key, amount);

		// Bubble text
		string gains = "";
		
		if (HasBonus ()) {
			gains += UIMarkup.bonusColor;
		}
		gains += NumericFormatter.ToDelimitedString(amount) + UIMarkup.endMarkup + UIMarkup.GetResourceTextIcon(key);
		ec.AddBubbleText (gains);
						   
		// A collectible roll runs on every completed gather; an event is reported only when the
		// roll yields a positive count.
		KeyValuePair<TagEnum, int> kvp = Collectible.CollectibleRoll(ec, false);
		if (kvp.Value > 0) {
			int before2 = ec.pm.GetTotalStat (kvp.Key);
			int max2 = ec.pm.GetTotalMaxStat (TagEnum.COLLECTIBLE);
			
			Analytics.Platform.EarnEvent("gather", "gatherable", "", kvp.Key, kvp.Value, kvp.Value, 0, 0, Tag.GetStringFromTag(ec.entityId), ec.pm.GetAge(), 0, 1, before2, max2);
		}
		
		// Complete the job
		main.citizenManager.StopCitizenJob (ec);

		// Save progress
		main.SavePlayerState ();

		// Citizens are released and the player state saved before regen is requested and the start
		// time re-based, so the save records the state as it was when the gather ended.
		RailsMgr.Instance.OnFinishGather(amount);

		// Transition to the regenerate state
		m_stateMachine.nextState = STATE_REGENERATING;

		// Adjust the starting time for regeneration so that we don't just regenerate from
		// gathering time. This fixes cases where gather was set to a long value such that
		// the regeneration would be instantaneous.
		//
		// Put another way, adjust the new startTime so that at least the gather time has
		// elapsed within regeneration.
		double elapsed = Main.getTime() - m_startTime - GetGatherTime();
		// Overtime past the gather duration is carried into regeneration, and an early finish
		// carries nothing. Example: a 60 s gather started at t=100 and ticked at t=170 gives
		// elapsed 10, so the new start is t=160. A buy-through at t=130 gives -30, which is
		// clamped to 0, so regen starts fresh at t=130.
		if (elapsed < 0)
		{
			elapsed = 0;
		}
		m_startTime = Main.getTime () - elapsed;

		// If the entity is selected, the bar switches to the cooldown style; if not, it is hidden
		// until Select shows it again.
		if (ec.IsSelected ()) {
			m_overlay.ChangeProgressBars(TagEnum.progress_bar_cooldown);
		} else {
			m_overlay.SetProgressBarActive (false);
		}

		main.UpdateEntity (ec);
	}
	
	/**
	 * Finish regenerating
	 */
	private void FinishRegenerate()
	{
		// Regeneration needs no citizens, so finishing it only requests ready, hides the cooldown
		// bar, and saves.
		m_stateMachine.nextState = STATE_READY;
		m_overlay.SetProgressBarActive (false, TagEnum.progress_bar_cooldown);
		
		// Save progress
		Main.GetInstance().SavePlayerState();
		
		Main.GetInstance().UpdateEntity(ec);
	}

	/**
	 * IsGathering
	 */
	private bool IsGathering()
	{
		// Checks the requested state rather than the current one, so it is true from the moment
		// StartGather runs, even before the state machine ticks.
		return m_stateMachine.nextState == STATE_GATHERING;
	}

	/**
	 * CancelGather
	 */
	public void CancelGather()
	{
		// Ignored unless a gather is actually showing. Cancelling returns to ready with no payout
		// and no regen phase.
		if (m_stateMachine.currentState != STATE_GATHERING) {
			return;
		}

		m_stateMachine.nextState = STATE_READY;
		m_overlay.SetProgressBarActive (false);
		Main.GetInstance().citizenManager.StopCitizenJob (ec);
		Main.GetInstance().UpdateEntity(ec);
	}

	public void UpdateDisplay()
	{
		// Only regenerating shows the depleted "default" look; ready and gathering both show
		// "harvest".
		switch(m_stateMachine.currentState)
		{
		case STATE_REGENERATING:
			ec.display.changeState("default");
			break;
		default:
			ec.display.changeState("harvest");
			break;
		}
	}
	
	public void ForceToBeReady()
	{
		// Pays out any gather in progress first, since FinishGather does nothing in other states.
		// The state is then forced straight to ready, which also skips any regen that FinishGather
		// queued.
		FinishGather ();
		Reset ();
		UpdateDisplay ();
		m_overlay.SetProgressBarActive(false);
	}

	public void OnAddedToSimulation()
	{
		m_inSimulation = true;
		UpdateDisplay ();
	}

	private double GetRegenTimeLeft()
	{
		// Can go negative once the regen duration has passed; the tick handler finishes the phase
		// at that point.
		return GetRegenTime () - (Main.getTime () - m_startTime);
	}

	public double GetJobTimeTotal()
	{
		// Any state other than gathering, including ready, reports the regen duration.
		if (m_stateMachine.currentState == STATE_GATHERING) {
			return GetGatherTime ();
		}
		
		return GetRegenTime ();
	}

	public double GetJobTimeLeft()
	{
		return GetJobTimeTotal () - (Main.getTime () - m_startTime);
	}
	
	private bool CanShowProgress()
	{
		return m_stateMachine.currentState == STATE_REGENERATING;
	}
	
	private void UpdateProgressBar()
	{
		// The slider ratio is capped at 1 by the Min. The text shows the remaining seconds,
		// rounded.
		double elapsedTime = Main.getTime () - m_startTime;
		double totalTime = GetGatherTime ();
		
		if (totalTime <= 0) {
			return;
		}
		
		m_overlay.UpdateProgressBarSlider ((float)(System.Math.Min (elapsedTime, totalTime) / totalTime));
		m_overlay.UpdateProgressBarText (UIMarkup.GetTimeString (System.Math.Round (totalTime - elapsedTime)));
	}

	/**
	 * GetGatherTime - the full amount of time to gathering something
	 */
	private float GetGatherTime()
	{
		float time = m_gatherTime;

		// The player-wide boost percentage and every in-range boost building's gather-time bonus
		// are added together and cut the duration together. Example: 120 s with 25% gives 90 s.
		// The result never drops below 10 s, so 95% on 120 s gives 10, not 6.
		int hgBoostPct = ec.pm.GetTotalStat (TagEnum.boost_hunting_gathering);
		IList<EntityController> boosts = Main.GetInstance ().tagQuery.Get (TagEnum.boost);
		foreach (EntityController boost in boosts) {
			if (Util.AttackerRangeCheck (ec, boost, boost.GetRange ())) {
				hgBoostPct += boost.GetBoostAmount (TagEnum.boost_gather_collect_time);
			}
		}

		time = time * (100 - hgBoostPct) / 100;
		return Mathf.Max (10f, time);
	}

	/**
	 * GetRegenTime - the full amount of time to regenerating something
	 */
	private double GetRegenTime()
	{
		double time = m_regenTime;

		// Only boost buildings in range shorten regeneration; the player-wide boost stat has no
		// effect here.
		int gatherReductPct = 0;
		IList<EntityController> boosts = Main.GetInstance ().tagQuery.Get (TagEnum.boost);
		foreach (EntityController boost in boosts) {
			if (Util.AttackerRangeCheck (ec, boost, boost.GetRange ())) {
				gatherReductPct += boost.GetBoostAmount (TagEnum.boost_gather_regen_time);
			}
		}

		// Example: 300 s with 20% in range gives 240 s. As with gathering, the result is floored
		// at 10 s.
		float pct = 100 - gatherReductPct;
		time *= (pct / 100);
		
		return Mathf.Max (10f, (float)time);
	}

	/**
	 * GetRewardAmount
	 */
	public int GetRewardAmount()
	{
		// Each bonus is additive
		int techBonus = ec.pm.GetTotalStat(TagEnum.HUNTING_AND_GATHERING_BONUS);
		// Every percentage is added into one multiplier and applied once to a freshly randomized
		// base. FinishGather instead truncates the tech and boost parts separately, so the two can
		// differ by rounding. Example: a base of 100 with 35% in total gives 100 * 135 / 100 =
		// 135.
		int boostBonus = ec.pm.GetTotalStat(TagEnum.boost_hunting_gathering);
		int techFruitBonus = ec.GetTagComponent().HasTag(TagEnum.fruit_tree) ? ec.pm.GetTotalStat(TagEnum.TECH_FRUIT_TREE_BONUS) : 0;
		int techGoldBonus = ec.GetTagComponent().HasTag(TagEnum.mine) ? ec.pm.GetTotalStat(TagEnum.TECH_GOLD_MINE_BONUS) : 0;

		IList<EntityController> boosts = Main.GetInstance ().tagQuery.Get (TagEnum.boost);
		foreach (EntityController boost in boosts) {
			if (Util.AttackerRangeCheck (ec, boost, boost.GetRange ())) {
				boostBonus += boost.GetBoostAmount (TagEnum.boost_gather_amount);
			}
		}
		
		int bonusPct = 100 + techBonus + boostBonus + techFruitBonus + techGoldBonus;
		int baseAmount = m_amount;
		// A new variance is rolled on each call, so repeated calls can return different amounts.
		int amountWithVariance = Util.AddRewardVariance(baseAmount);
		int amountWithBonus = amountWithVariance * bonusPct / 100;
		return amountWithBonus;
	}
	
	/**
	 * GetBaseAmount
	 */
	private int GetBaseAmount()
	{
		int baseAmount = m_amount;
		// A fresh variance roll on each call; FinishGather calls this once and reuses the result
		// for every bonus.
		int amountWithVariance = Util.AddRewardVariance(baseAmount);
		return amountWithVariance;
	}

	/** 
	 * GetBoostAmount
	 */
	private int GetBoostAmount(int baseAmount)
	{
		// The quest stat counts only the player-wide boost share, computed before the in-range
		// buildings are added. Example: a base of 200 at 10% records 20, even if buildings then
		// raise the total boost to 25% for a payout of 50.
		int boostPct = ec.pm.GetTotalStat (TagEnum.boost_hunting_gathering);
	
		if (boostPct > 0) {
			QuestMgr.AddLifetimeStat (TagEnum.hunter_gather_boost_collected, baseAmount*boostPct/100);
		}

		IList<EntityController> boosts = Main.GetInstance ().tagQuery.Get (TagEnum.boost);
		foreach (EntityController boost in boosts) {
			if (Util.AttackerRangeCheck (ec, boost, boost.GetRange ())) {
				boostPct += boost.GetBoostAmount (TagEnum.boost_gather_amount);
			}
		}

		// Integer math truncates: a base of 55 at 10% gives 550 / 100 = 5.
		return (baseAmount*boostPct/100);
	}
	
	/**
	 * GetTechAmount
	 */
	private int GetTechAmount(int baseAmount)
	{		
		// Each bonus is additive
		int techBonus = ec.pm.GetTotalStat(TagEnum.HUNTING_AND_GATHERING_BONUS);
		// The fruit bonus applies only to entities tagged as fruit trees, and the gold bonus only
		// to those tagged as mines.
		int techFruitBonus = ec.GetTagComponent().HasTag(TagEnum.fruit_tree) ? ec.pm.GetTotalStat(TagEnum.TECH_FRUIT_TREE_BONUS) : 0;
		int techGoldBonus  = ec.GetTagComponent().HasTag(TagEnum.mine) ? ec.pm.GetTotalStat(TagEnum.TECH_GOLD_MINE_BONUS) : 0;
		
		int bonus = techBonus + techFruitBonus + techGoldBonus;
		// Integer math truncates: a base of 55 with a 10% bonus gives 5.
		return  (baseAmount*bonus/100);
	}

	/**
	 * HasBonus
	 */
	private bool HasBonus()
	{
		int techBonus = ec.pm.GetTotalStat(TagEnum.HUNTING_AND_GATHERING_BONUS);
		int boostBonus = ec.pm.GetTotalStat(TagEnum.boost_hunting_gathering);
		int techFruitBonus = ec.GetTagComponent().HasTag(TagEnum.fruit_tree) ? ec.pm.GetTotalStat(TagEnum.TECH_FRUIT_TREE_BONUS) : 0;
		int techGoldBonus = ec.GetTagComponent().HasTag(TagEnum.mine) ? ec.pm.GetTotalStat(TagEnum.TECH_GOLD_MINE_BONUS) : 0;
		// Turns the gains bubble text to the bonus colour. In-range boost buildings are not
		// counted here, so they alone do not trigger the colour.
		return techBonus + boostBonus + techFruitBonus + techGoldBonus > 0;
	}

	/**
	 * OnRemovedFromSimulation
	 */
	public void OnRemovedFromSimulation()
	{
		// Hides the road buff effect and forgets it, so a later StartRoadBuffMode creates a new
		// one.
		if (m_roadBuffParticle != null) {
			m_roadBuffParticle.SetActive(false);
			m_roadBuffParticle = null;
		}
	}
	
	/**
	 * InitOnceOnCreateNew
	 */
	public void InitOnceOnCreateNew()
	{
		// Every handler below uses m_overlay, so the overlay is cached before any of them is
		// registered.
		m_overlay = ec.GetOverlayComponent ();

		m_stateMachine.register (STATE_READY, StateMachine.ON_ENTER, delegate()
		{
			UpdateDisplay();
		});

		m_stateMachine.register (STATE_GATHERING, StateMachine.ON_ENTER, delegate()
		{
			m_overlay.SetProgressBarActive (true);
			m_overlay.SetProgressBarWorkers (ec);

			string icon = (m_resourceKey == TagEnum.FOOD) ? "gather" : "mine";
			m_overlay.SetProgressBarIcon (icon, "isSpriteSmall");
		});

		m_stateMachine.register (STATE_GATHERING, StateMachine.ON_TICK, delegate()
		{
			// Finishes once the gather time has passed. GetGatherTime is recalculated on every
			// tick, so boosts gained or lost during a gather change when it ends.
			if (Main.getTime() - m_startTime >= GetGatherTime()) {
				FinishGather();
			}
		});

		m_stateMachine.register (STATE_REGENERATING, StateMachine.ON_ENTER, delegate()
		{
			UpdateDisplay();
		});

		m_stateMachine.register (STATE_REGENERATING, StateMachine.ON_TICK, delegate()
		{
			// Checks elapsed time against the re-based start from FinishGather, so any overtime
			// from the gather already counts here.
			if (Main.getTime() - m_startTime >= GetRegenTime()) {
				FinishRegenerate();
			}
		});
	}

	public GatherableHelperConfig Config()
	{
		// Each m_ property below indexes this config by the entity's current age on every read.
		return ec.c.gatherableHelperConfig;
	}

	public int m_amount
	{
		get { return Config().configsByAge[ec.GetAge()].amount; }
	}
	
	public int m_numCitizens
	{
		get { return Config().configsByAge[ec.GetAge()].numCitizens; }
	}

	public TagEnum m_resourceKey
	{
		get { return Config().configsByAge[ec.GetAge()].resourceKey; }
	}

	public float m_gatherTime
	{
		get { return Config().configsByAge[ec.GetAge()].gatherTime; }
	}
	
	public double m_regenTime
	{
		get { return Config().configsByAge[ec.GetAge()].regenTime; }
	}

	public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
	{
		float gatherTime = GetGatherTime ();

		string subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("gatherable_reward_label");
		// Shows the unrandomized config amount, prefixed with "~", because the actual payout adds
		// variance.
		string value = NumericFormatter.ToDelimitedString(m_amount);
		InfoBarData infoBar;

		infoBar = new InfoBarData();
		infoBar.subtitle = subtitle; infoBar.title = "~" + value;
		if (m_resourceKey == TagEnum.GOLD) {
			infoBar.spriteId = "icon_action_reward_coin";
		} else if (m_resourceKey == TagEnum.FOOD) {
			infoBar.spriteId = "icon_action_reward_food";
		} else if (m_resourceKey == TagEnum.GEMS) {
			infoBar.spriteId = "icon_action_reward_gems";
		}
		infoBarDataList.Add(infoBar);

		// Bonus rows are skipped for gem sources. Each row shows m_amount times its own
		// percentage. Example: an amount of 100 at 15% shows +15.
		if (m_resourceKey != TagEnum.GEMS) {
			int techPct = ec.pm.GetTotalStat (TagEnum.HUNTING_AND_GATHERING_BONUS);
			techPct += ec.GetTagComponent ().HasTag (TagEnum.fruit_tree) ? ec.pm.GetTotalStat (TagEnum.TECH_FRUIT_TREE_BONUS) : 0;
			techPct += ec.GetTagComponent ().HasTag (TagEnum.mine) ? ec.pm.GetTotalStat (TagEnum.TECH_GOLD_MINE_BONUS) : 0;
			if (techPct > 0) {
				subtitle = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("tech_bonus");
				value = UIMarkup.bonusColor + "+" + NumericFormatter.ToDelimitedString (m_amount * techPct / 100) + UIMarkup.endMarkup;
				
				infoBar = new InfoBarData ();
				infoBar.subtitle = subtitle; infoBar.title = value;
				infoBar.spriteId = "icon_action_tech_bonus";
				infoBarDataList.Add (infoBar);
			}
			
			// Matches the player-wide share used in GetBoostAmount; the in-range buildings get
			// their own row below.
			int blessingPct = ec.pm.GetTotalStat (TagEnum.boost_hunting_gathering);
			if (blessingPct > 0) {
				subtitle = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("blessing_bonus");
				value = UIMarkup.bonusColor + "+" + NumericFormatter.ToDelimitedString (m_amount * blessingPct / 100) + UIMarkup.endMarkup;
				
				infoBar = new InfoBarData ();
				infoBar.subtitle = subtitle; infoBar.title = value;
				infoBar.spriteId = "icon_action_blessing_bonus";
				infoBarDataList.Add (infoBar);
			}
			
			int wonderPct = 0;
			IList<EntityController> boosts = Main.GetInstance ().tagQuery.Get (TagEnum.boost);
			foreach (EntityController boost in boosts) {
				if (Util.AttackerRangeCheck (ec, boost, boost.GetRange ())) {
					wonderPct += boost.GetBoostAmount (TagEnum.boost_gather_amount);
				}
			}
			if (wonderPct > 0) {
				subtitle = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("wonder_bonus");
				value = UIMarkup.bonusColor + "+" + NumericFormatter.ToDelimitedString (m_amount * wonderPct / 100) + UIMarkup.endMarkup;
				
				infoBar = new InfoBarData ();
				infoBar.subtitle = subtitle; infoBar.title = value;
				infoBar.spriteId = "icon_action_wonder_bonus";
				infoBarDataList.Add (infoBar);
			}
		}
		
		subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("gatherable_time_label");
		infoBar = new InfoBarData();
		infoBar.subtitle = subtitle; infoBar.title = UIMarkup.GetTimeString(gatherTime);
		infoBar.spriteId = "icon_action_time_bonus";
		infoBarDataList.Add(infoBar);
		
		// A trade-good row is added only when the entity has a trade-good key. It shows the lucky
		// share truncated to a whole percent: 3 of 8 marbles gives 37%.
		TagEnum tradeGoodType = Collectible.GetTradeGoodKey (ec);
		if (tradeGoodType != TagEnum.NULL)
		{
			int numMarbles = Collectible.GetLuckyMarbles(ec.entityId);
			int totalMarbles = Collectible.GetTotalMarbles(ec.entityId);
			
			infoBar = new InfoBarData();
			infoBar.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_available_trade_goods");
			infoBar.title = ((int)(((float)numMarbles/(float)totalMarbles)*100)).ToString() + "%";
			infoBar.spriteId = "icon_action_" + Tag.GetStringFromTag(tradeGoodType);
			infoBarDataList.Add(infoBar);
		}
	}

	/**
	 * Save object
	 */
	public object GetSaveObject() {
		Dictionary<string, object> dict = new Dictionary<string, object> ();
		// Saves the requested state, not the current one, so a transition that was queued but not
		// yet ticked survives a reload.
		dict ["nextState"] = m_stateMachine.nextState;
		// The start time is stored as a string and parsed back with Util.ParseSavedDouble in LoadObject.
		// Both sides must keep this format.
		dict ["m_startTime"] = m_startTime.ToString (CultureInfo.InvariantCulture);
		return dict;
	}
	
	/**
	 * Load object
	 */
	public void LoadObject(object obj){
		Dictionary<string, object> dict = obj as Dictionary<string, object>;
		// Restores the requested state and the shared start time. The state machine is then
		// re-entered, so the handlers for the restored state run again.
		m_stateMachine.nextState = (string) dict ["nextState"];
		m_startTime = Util.ParseSavedDouble ((string) dict ["m_startTime"]);

		if (m_stateMachine.nextState == "empty") // Used to be hash values, very rarely one could get to this version
		{
			m_stateMachine.nextState = STATE_READY;
		}

		m_stateMachine.ReenterCurrentState();
	}
	
	/**
	 * OnNewWorldWakeup
	 */
	public void OnNewWorldWakeup()
	{
		if(!Main.GetInstance().IsAtPeacefulHome()) {
			return;
		}
		
		// A gather restored from a save gets its assigned citizens back to work; other states need
		// no citizens.
		if (m_stateMachine.nextState == STATE_GATHERING) {
			Main.GetInstance().citizenManager.ContinueCitizenJob (ec);
		}
	}

	public bool CanBeSelected()
	{
		return true;
	}

	public void Select()
	{
		// Only the regen phase shows its cooldown bar based on selection. The gather bar is
		// managed by the gathering enter handler and FinishGather instead.
		switch(m_stateMachine.currentState)
		{
		case STATE_REGENERATING:
			m_overlay.SetProgressBarActive (true, TagEnum.progress_bar_cooldown);
			break;
		}
	}

	public void Unselect()
	{
		switch(m_stateMachine.currentState)
		{
		case STATE_REGENERATING:
			m_overlay.SetProgressBarActive (false, TagEnum.progress_bar_cooldown);
			break;
		}
	}

	public float GetRoadBuffModePlaybackPosition()
	{
		// Reads the playback time of the "sparkles" child so another road buff effect can be
		// started at the same point. Returns 0 when no effect is active.
		if (m_roadBuffParticle != null)
		{
			// Look for any; a particular one is a magic string so it's possible it could easily miss
			float time = m_roadBuffParticle.transform.FindChild("sparkles").GetComponent<ParticleSystem>().time;
			return time;
		}
		return 0;
	}

	public void StartRoadBuffMode(float time)
	{
		// Does nothing if an effect is already playing. Otherwise it starts one and moves every
		// child system to the given time, so the new effect lines up with others already running.
		if (m_roadBuffParticle == null) {
			TagEnum particleTag = TagEnum.roadBuffBuilding; // Re-using this because it's ideal except a gatherable needs a new one
			ParticleEffectsMgr.instance.Play(out m_roadBuffParticle, particleTag, ec);

			// Do this here because life time on the a gatherable starting in a roadbuff to get it to look as though it's always been there
			ParticleSystem[] systems = m_roadBuffParticle.GetComponentsInChildren<ParticleSystem>();
			foreach (ParticleSystem system in systems)
			{
				system.time = time;
			}
		}
	}

	public void EndRoadBuffMode()
	{
		if (m_roadBuffParticle != null) {
			// Stops and clears the root system together with its children, then releases the
			// reference so StartRoadBuffMode can create a new one.
			ParticleSystem sys = m_roadBuffParticle.GetComponent<ParticleSystem>();
			sys.Stop (true);
			sys.Clear(true);
			m_roadBuffParticle = null;
		}
	}
	
	public float GetBuildTime()
	{
		// Nope, no build time, these are instant.
		return 0f;
	}

	public TagEnum GetCostType()
	{
		// Gatherables don't have a cost ...
		return TagEnum.GEMS;
	}
	
	/// <summary>
	/// Reports a zero amount, so the gem cost type returned above has nothing to charge.
	/// </summary>
	public int GetCostAmount()
	{
		// Gatherables don't have a cost ...
		return 0;
	}
	
	/// <summary>
	/// Reports zero even though a gather commits the number of citizens given by
	/// NumCitizensConsumed.
	/// </summary>
	public int GetNumRequiredCitizens()
	{
		// Gatherables don't require any citizens
		return 0;
	}
}
