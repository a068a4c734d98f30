/*
 * Holds helpers that an entity controller delegates to, plus two state machines they run on. The
 * spell factory keeps a queue of per-type buckets and builds only the front spell, one per tick,
 * from time elapsed since a stored timestamp; an idle/busy StateMachine ticked from FixedUpdate
 * drives its progress bar. The marker helper heals receivers in range at intervals for a set
 * duration, then removes its entity. The research helper pays the cost when research starts and
 * upgrades the spell when the time has passed or gems are paid. Helpers that save state write
 * dictionaries with invariant-culture number strings for LoadObject to read back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime;
using System.Globalization;
using System.Collections;

#region SpellFactoryHelper
/// <summary>
/// Queues spells per type and builds them in order against the SPELLS capacity stat. Its state
/// machine must exist, from InitOnceOnCreateNew or serialization, before Reset or FixedUpdate is
/// called, because both use it without a null check.
/// </summary>
[Serializable]
public class SpellFactoryHelper
{
    /// <summary>
    /// These strings are the keys registered in the state machine, so they must match the names
    /// passed to register exactly.
    /// </summary>
    const string STATE_IDLE = "idle";
    const string STATE_BUSY = "busy";

    [SerializeField]
    StateMachine m_stateMachine;

    EntityController ec;

    /// <summary>
    /// Start of the current reminder wait; each time it is set, 0 to 15 seconds of random jitter is
    /// added.
    /// </summary>
    double m_reminderStartTime;
    /// <summary>
    /// Grows by ReminderTime after each reminder check, so the waits become one, two, three times
    /// ReminderTime and so on. It drops back to one ReminderTime when the player opens the training
    /// window.
    /// </summary>
    double m_reminderInterval;
    /// <summary>
    /// Set when the random roll skips a reminder, so that the next eligible check shows the bubble
    /// whatever the roll.
    /// </summary>
    bool m_force;

    /// <summary>
    /// Moment the front spell started building. It is advanced by one build time per finished
    /// spell, so time left over carries into the next spell.
    /// </summary>
    double m_lastProcessedTimestamp;

    /// <summary>
    /// Ordered queue in which each entry holds a spell type and a count; only entry 0 is ever
    /// built.
    /// </summary>
    [SerializeField]
    List<SpellBucket> m_spellBuckets;

    public SpellFactoryHelper(EntityController containerController)
    {
        ec = containerController;
        m_spellBuckets = new List<SpellBucket>();
    }

    public double QueueTime
    {
        get
        {
            // Build time of a single spell of the front bucket's type, not of the whole queue; 0
            // when the queue is empty.
            return m_spellBuckets.Count > 0 ? GetBuildTime(m_spellBuckets[0].spellType) : 0.0;
        }
    }

    public double RemainingTimeInQueue
    {
        get
        {
            // With a build time of 30, a timestamp of 100 and a current time of 110, this gives 30
            // - 10 = 20. It goes negative once more than one build time has passed since the
            // timestamp.
            return m_spellBuckets.Count > 0 ? QueueTime - (Main.getTime() - m_lastProcessedTimestamp) : 0.0;
        }
    }

    public void Reset()
    {
        if (m_spellBuckets != null)
        {
            m_spellBuckets.Clear();
        }

        // Setting both states to idle means the next Tick sees no transition, so no exit or enter
        // handler runs. That is why the progress bar is hidden directly below.
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        m_lastProcessedTimestamp = Main.getTime();

        if (ec.GetOverlayComponent() != null)
        {
            ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_troop);
        }

    }

    public void InitOnceOnCreateNew()
    {
        m_spellBuckets = new List<SpellBucket>();
        // The constructor leaves currentState at "empty", so the first Tick runs empty's no-op
        // exit, then moves to idle.
        m_stateMachine = new StateMachine { nextState = STATE_IDLE };
        // Idle moves to busy only when production is allowed and at least one spell is queued.
        m_stateMachine.register(STATE_IDLE, StateMachine.ON_TICK, () =>
        {
            if (CanCreateSpells())
            {
                if (GetEnqueuedSpellCount() > 0)
                {
                    m_stateMachine.nextState = STATE_BUSY;
                    Main.GetInstance().UpdateEntity(ec);
                }
            }
        });
        m_stateMachine.register(STATE_BUSY, StateMachine.ON_ENTER, () =>
        {
            ec.GetOverlayComponent().SetProgressBarActive(true, TagEnum.progress_bar_troop);
        });
        m_stateMachine.register(STATE_BUSY, StateMachine.ON_TICK, () =>
        {
            if (CanCreateSpells())
            {
                // A front build time of zero would divide by zero in the slider value below.
                // Returning here leaves the whole handler for this tick, including the idle check
                // at its end.
                if (!(QueueTime > 0))
                {
                    return;
                }

                Overlay o = ec.GetOverlayComponent();

                if (o.progressBar == null)
                {
                    o.SetProgressBarActive(true, TagEnum.progress_bar_troop);
                }

                if (o.progressBar.GetComponent<UISlider>() != null)
                {
                    o.SetProgressBarIcon(m_spellBuckets[0].spellType, "isSpriteSpell");
                    // The slider shows the fraction done. With a build time of 30 and 20 left, 1 -
                    // 20/30 ≈ 0.33.
                    o.progressBar.GetComponent<UISlider>().value = (float)(1.0 - RemainingTimeInQueue / QueueTime);
                }

                string labelString = UIMarkup.GetTimeString(Math.Round(RemainingTimeInQueue));

                if (RemainingTimeInQueue < 0)
                {
                    // A negative remaining time means more than one build time has passed since
                    // the timestamp.
                    labelString = "Stopped";
                }

                o.progressBar.transform.FindChild("Label").GetComponent<UILabel>().text = labelString;

                // The bar and label are updated before the spell is completed, so they show
                // progress as it stood at the start of this tick.
                FinishSpellTick();
            }

            // Runs whether or not production was allowed above, so a full inventory, an upgrade or
            // an empty queue returns the factory to idle, whose exit handler hides the bar.
            if (!CanCreateSpells() || QueueTime < 1.0)
            {
                m_stateMachine.nextState = STATE_IDLE;
                Main.GetInstance().UpdateEntity(ec);
            }
        });
        m_stateMachine.register(STATE_BUSY, StateMachine.ON_EXIT, () =>
        {
            ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_troop);
        });

        m_reminderInterval = GlobalVars.ReminderTime;
        // Reminders start one ReminderTime after this jittered start time.
        m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween(0, 15);
    }

    public void LoadObject(object obj)
    {
        // Input that is not a string-keyed dictionary is ignored. If either key is missing, the
        // Dictionary indexer throws KeyNotFoundException.
        Dictionary<string, object> jsonComp = obj as Dictionary<string, object>;
        if (jsonComp == null)
        {
            return;
        }

        object[] spellBucketsObj = jsonComp["m_spellBuckets"] as object[];
        SpellBucket.LoadObject(m_spellBuckets, spellBucketsObj);
        // This parses with the invariant culture, matching the one used when saving.
        m_lastProcessedTimestamp = Double.Parse((string)jsonComp["m_lastProcessedTimestamp"], CultureInfo.InvariantCulture);
    }

    public void FixedUpdate()
    {
        if (!Main.GetInstance().IsAtPeacefulHome())
        {
            // Spell Factory should not run Fixed Update while at enemy base.
            return;
        }

        m_stateMachine.Tick();

        // A reminder is considered only for a built entity that is not upgrading, once the current
        // wait has passed.
        if (ec.GetLevel() > 0
            && !ec.IsUpgrading()
            && Main.getTime() - m_reminderStartTime > m_reminderInterval)
        {
            if (CanCreateAnySpell())
            {
                int dec = Util.RandomRange(0, 100);

                // A roll below 60 shows the bubble. A miss sets m_force instead, so two checks in
                // a row can never both stay silent.
                if (m_force || dec < 60)
                {
                    BubbleText.Fire(Main.GetInstance().miscMessagesMgr.GetWithLoc("reminder_tactics"), ec, Color.cyan);
                    m_force = false;
                }
                else if (!m_force)
                {
                    m_force = true;
                }
            }

            // The interval grows even when no spell could be made. From ReminderTime R, the next
            // check waits 2R past a new jittered start.
            m_reminderInterval += GlobalVars.ReminderTime;
            m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween(0, 15);
        }
    }

    /// <summary>
    /// True when the inventory plus the queue is below capacity and at least one unlocked spell
    /// costs strictly less than the player's stock of its cost resource. A cost equal to the stock
    /// does not count.
    /// </summary>
    bool CanCreateAnySpell()
    {
        // Uses the entity's own queue count and capacity methods, not the ones on this helper.
        if (SpellMgr.instance.GetTotalSpellCount() + ec.GetEnqueuedSpellCount() >= ec.GetQueueCapacity())
        {
            return false;
        }

        foreach (TagEnum spellType in GetSpellTypes())
        {
            if (IsSpellUnlocked(spellType))
            {
                int level = SpellMgr.instance.GetSpellLevel(spellType);
                TagEnum key = SpellConfig.Get(spellType).GetSpellLevel(level).buildCostKey;
                int amt = SpellConfig.Get(spellType).GetSpellLevel(level).buildCostAmount;

                int curAmt = ec.pm.GetTotalStat(key);
                if (amt < curAmt)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public void EnqueueSpell(TagEnum spellType)
    {
        if (GetEnqueuedSpellCount() == 0)
        {
            // The clock restarts only when the queue was empty, so adding to a queue that is
            // already busy keeps the front spell's progress.
            m_lastProcessedTimestamp = Main.getTime();
        }

        // A type already queued gets its count raised rather than a new bucket. Enqueueing A, B, A
        // gives [A×2, B×1], so both A spells build before B.
        foreach (SpellBucket sb in m_spellBuckets)
        {
            if (sb.spellType == spellType)
            {
                sb.count++;
                Main.GetInstance().UpdateEntity(ec);
                return;
            }
        }

        SpellBucket newItembucket = new SpellBucket(spellType, 1);
        m_spellBuckets.Add(newItembucket);

        Main.GetInstance().UpdateEntity(ec);
    }

    /// <summary>
    /// Lowers the count of the matching bucket and removes the bucket once the count reaches zero.
    /// The timestamp is left as it is, so time already spent on a removed front bucket counts
    /// toward the next one.
    /// </summary>
    public void DequeueSpell(TagEnum spellType)
    {
        for (int i = 0; i < m_spellBuckets.Count; i++)
        {
            SpellBucket sb = m_spellBuckets[i];

            if (sb.spellType == spellType)
            {
                if (--sb.count <= 0)
                {
                    m_spellBuckets.RemoveAt(i);
                    Main.GetInstance().UpdateEntity(ec);
                    return;
                }
            }
        }
        Main.GetInstance().UpdateEntity(ec);
    }

    public int GetEnqueuedSpellCount()
    {
        int total = 0;

        foreach (SpellBucket sb in m_spellBuckets)
        {
            total += sb.count;
        }

        return total;
    }

    public int GetQueueCapacity()
    {
        return ec.pm.GetTotalStat(TagEnum.SPELLS);
    }

    public bool IsAtSpellCapacity()
    {
        // Counts only finished spells against capacity; queued spells are left out.
        return SpellMgr.instance.GetTotalSpellCount() >= ec.pm.GetTotalStat(TagEnum.SPELLS);
    }

    public SpellFactoryHelperConfig Config()
    {
        return ec.c.spellFactoryHelperConfig;
    }

    public List<TagEnum> GetSpellTypes()
    {
        return Config().spellTypes;
    }

    public List<SpellBucket> GetSpellBuckets()
    {
        return m_spellBuckets;
    }

    public double GetRemainingTimeInQueuesTilCapacity()
    {
        // Subtracts the front spell's elapsed time (its build time minus its remaining time) from
        // the total queued time. A total of 90, a build time of 30 and 20 left give 90 - (30 - 20)
        // = 80.
        double timeLeft = ec.GetRemainingTimeInQueues() - (ec.GetQueueTime() - ec.GetRemainingTimeInQueue());

        return timeLeft;
    }

    public double GetRemainingTimeInQueues()
    {
        double total = 0;

        foreach (SpellBucket sb in m_spellBuckets)
        {
            // The sum of count × build time. A×2 at 30 plus B×1 at 60 gives 120.
            total += sb.count * GetBuildTime(sb.spellType);
        }

        return total;
    }

    public bool IsSpellUnlocked(TagEnum spellType)
    {
        string spellTypeInString = Tag.GetStringFromTag(spellType);
        // The unlock stat's name is built from the spell tag: a tag whose string is "abc" maps to
        // "UNLOCK_ABC". The spell counts as unlocked when that stat is at least 1.
        TagEnum unlockTag = Tag.GetTagFromString("UNLOCK_" + spellTypeInString.ToUpper());

        return ec.GetStats().Get(unlockTag) >= 1;
    }

    public int GetBuyThroughCost()
    {
        return BuyoutCalculator.ConvertTimeToGems(GetRemainingTimeInQueuesTilCapacity());
    }

    public bool CanBuyThrough()
    {
        int currSpellCount = GetEnqueuedSpellCount() + SpellMgr.instance.GetTotalSpellCount();
        int maxSpellCount = ec.pm.GetTotalStat(TagEnum.SPELLS);  // We want the upgradable value, not just current.
        // True when capacity is at least the number of finished plus queued spells.
        bool atCapacity = maxSpellCount >= currSpellCount;
        bool buyThroughCostMet = GetBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);

        // Buying through needs time left on the front spell, room as computed above and enough
        // gems for the cost.
        return RemainingTimeInQueue > 0 && atCapacity && buyThroughCostMet;
    }

    public void DoBuyThrough()
    {
        string spellsInQueue = String.Empty;

        foreach (SpellBucket spellBucket in m_spellBuckets)
        {
            // Builds an underscore-joined list of the queued types for the analytics event, for
            // example "a_b_".
            spellsInQueue += Tag.GetStringFromTag(spellBucket.spellType) + "_";
        }

        int gems = ec.pm.GetTotalStat(TagEnum.GEMS);
        Analytics.Platform.SpendEvent("finish",
                                      "spells",
                                      String.Empty,
                                      TagEnum.GEMS,
                                      GetBuyThroughCost(),
                                      spellsInQueue,
                                      0,
                                      1,
                                      gems,
                                      0);
        // The cost is charged before the queue is flushed, because FinishAllSpells clears the
        // queue and the cost is derived from the queue's remaining time.
        ec.pm.SimSubtract(TagEnum.GEMS, GetBuyThroughCost());
        FinishAllSpells();
    }

    /// <summary>
    /// Moves every queued spell into the inventory at once without checking capacity. It then
    /// clears the queue, restarts the clock, sets the next state to idle and saves.
    /// </summary>
    void FinishAllSpells()
    {
        foreach (SpellBucket spellBucket in m_spellBuckets)
        {
            for (int i = 0; i < spellBucket.count; i++)
            {
                SpellMgr.instance.AddToSpellInventory(spellBucket.spellType);
            }
        }

        m_spellBuckets.Clear();

        m_lastProcessedTimestamp = Main.getTime();
        m_stateMachine.nextState = STATE_IDLE;
        Main.GetInstance().UpdateEntity(ec);
        Main.GetInstance().SavePlayerState();
    }

    public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
    {
        if (ec.IsUpgrading())
        {
            return;
        }

        ActionIconData trainTacticsIcon = new ActionIconData()
        {
            title = Main.GetInstance().miscMessagesMgr.GetWithLoc("spell_factory_powers_button"),
            icon = "tactics",
            action = () =>
            {
                WinMgr.GetInstance().ShowTrainSpells(ec);
                m_reminderInterval = GlobalVars.ReminderTime;
                m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween(0, 15);
            }
        };
        actionIconDataList.Add(trainTacticsIcon);
    }

    public void DoDoubleTapAction()
    {
        if (ec.IsUpgrading())
        {
            return;
        }
        WinMgr.GetInstance().ShowTrainSpells(ec);
        m_reminderInterval = GlobalVars.ReminderTime;
        m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween(0, 15);
    }

    /// <summary>
    /// Production needs all four conditions: being at the home base, a non-empty queue, finished
    /// spells below capacity and no upgrade in progress.
    /// </summary>
    bool CanCreateSpells()
    {
        return Main.GetInstance().IsAtPeacefulHome()
            && m_spellBuckets.Count > 0
            && SpellMgr.instance.GetTotalSpellCount() < ec.pm.GetTotalStat(TagEnum.SPELLS)
            && !ec.IsUpgrading();
    }

    /// <summary>
    /// Completes at most one spell per call, so a long absence drains the queue one spell per tick.
    /// </summary>
    void FinishSpellTick(bool fromPersistence = false)
    {
        if (!CanCreateSpells())
        {
            return;
        }

        SpellBucket sb = m_spellBuckets[0];

        // A bucket whose count has reached zero is dropped without producing a spell; the next
        // tick starts on the following bucket.
        if (sb.count <= 0)
        {
            m_spellBuckets.RemoveAt(0);
            Main.GetInstance().UpdateEntity(ec);
        }
        else
        {
            double diff = Main.getTime() - m_lastProcessedTimestamp;
            double buildTime = GetBuildTime(sb.spellType);

            if (diff >= buildTime && CanCreateSpells())
            {
                // Advancing by the build time rather than to the current time keeps the surplus.
                // With a build time of 30 and 45 seconds elapsed, 15 seconds already count toward
                // the next spell.
                m_lastProcessedTimestamp += buildTime;

                SpellMgr.instance.AddToSpellInventory(sb.spellType);
                sb.count--;

                // Once the inventory is full, the timestamp jumps to the current time, so the
                // carried surplus is dropped.
                if (SpellMgr.instance.GetTotalSpellCount() >= ec.pm.GetTotalStat(TagEnum.SPELLS))
                {
                    m_lastProcessedTimestamp = Main.getTime();
                }

                Main.GetInstance().UpdateEntity(ec);
                Main.GetInstance().SavePlayerModel();
            }
        }
    }

    static double GetBuildTime(TagEnum spellType)
    {
        return SpellMgr.instance.GetBuildTime(spellType);
    }

    public object GetSaveObject()
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        result["m_spellBuckets"] = SpellBucket.GetSaveObject(m_spellBuckets);
        // Invariant culture keeps the decimal separator fixed so that LoadObject can parse it on
        // any locale.
        result["m_lastProcessedTimestamp"] = m_lastProcessedTimestamp.ToString(CultureInfo.InvariantCulture);

        return result;
    }

    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
        int enqueued = ec.GetEnqueuedSpellCount();
        int max = ec.GetQueueCapacity();
        // The current value counts queued and finished spells together, shown for example as "12 /
        // 20" against capacity.
        int spellInventoryCount = enqueued + SpellMgr.instance.GetTotalSpellCount();

        InfoBarData info;

        info = new InfoBarData();
        info.current = spellInventoryCount;
        info.max = max;
        info.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_spell_capacity");
        info.title = NumericFormatter.ToDelimitedString(spellInventoryCount) + " / " + NumericFormatter.ToDelimitedString(max);
        info.spriteId = "icon_action_spell_capacity";

        infoBarDataList.Add(info);
    }

    public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
    {
        int current = ec.pm.GetTotalStat(TagEnum.SPELLS);

        InfoBarData info;

        info = new InfoBarData();
        info.current = current;
        info.max = ec.GetMaxLevelAmount(TagEnum.SPELLS);
        info.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_spell_capacity");
        info.spriteId = "icon_action_spell_capacity";
        info.title = NumericFormatter.ToDelimitedString(current);

        // The change amount is filled in only when the next level gives a positive SPELLS amount.
        int tmp = ec.GetNextLevelAmount(TagEnum.SPELLS);

        if (tmp > 0)
        {
            info.changedAmount = tmp.ToString();
        }

        infoBarDataList.Add(info);
    }
}

#endregion

#region SpellMarkerHelper

/// <summary>
/// Drives a temporary entity that heals receivers in range every pulse seconds until duration has
/// passed, then removes itself. InitOnceOnCreateNew must run before Reset or FixedUpdate, and
/// InitMarker sets the values the pulses use.
/// </summary>
public class SpellMarkerHelper
{
    EntityController ec;
    TagEnum markerType;
    /// <summary>
    /// Heal strength as a percentage of the target's max health, before the tactic boost; see
    /// DoHeal.
    /// </summary>
    int amount;
    double duration;
    double pulse;
    float range;

    StateMachine m_stateMachine;

    /// <summary>
    /// Seconds accumulated from fixedDeltaTime since the last Reset; pulse times and duration are
    /// both measured on this clock.
    /// </summary>
    double m_battleTimer = 0;
    double m_pulseStart = 0;

    private static string STATE_IDLE = "idle";
    private static string STATE_ACTIVE = "active";
	private static string STATE_CLEANING_UP = "cleaning_up";

    public SpellMarkerHelper(EntityController ec)
    {
        this.ec = ec;
    }

    public void Reset()
    {
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        markerType = TagEnum.NULL;
        duration = 0;
        pulse = 0;
        amount = 0;
        range = 0;
        m_battleTimer = 0;
        m_pulseStart = 0;
    }

    public void InitOnceOnCreateNew()
    {
        InitStateMachine();
    }

    public void InitMarker(TagEnum type, int amount, double duration, double pulse, float range)
    {
        this.markerType = type;
        this.amount = amount;
        this.duration = duration;
        this.pulse = pulse;
        this.range = range;

        UpdateDisplay();
    }

    void UpdateDisplay()
    {
        if (markerType == TagEnum.heal)
        {
            ec.display.changeState("heal", false, true);
        }
    }

    public float GetRange()
    {
        return range;
    }

    void InitStateMachine()
    {
        m_stateMachine = new StateMachine();
        m_stateMachine.profilerId = this.GetType().ToString();
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;

        m_stateMachine.register(STATE_IDLE);
        m_stateMachine.register(STATE_ACTIVE, StateMachine.ON_TICK, () =>
        {
            // A pulse needs strictly more than pulse seconds since the last one. With pulse 1 and
            // a start of 0, the first heal comes on the first tick with the timer above 1.
            if (m_pulseStart + pulse < m_battleTimer)
            {
                IList<EntityController> receivers = Main.GetInstance().aoeManager.GetReceiversInRange(ec);

                foreach (EntityController receiver in receivers)
                {
                    if (markerType == TagEnum.heal)
                    {
                        DoHeal(receiver);
                    }
                }

                m_pulseStart = m_battleTimer;
            }

            // Duration is compared with the total timer, not with the time of the last pulse.
            if (m_battleTimer > duration)
            {
                m_stateMachine.nextState = STATE_CLEANING_UP;
            }
        });
		// The cleanup state has no tick handler; on entry it removes the entity, which in turn
		// unregisters the AOE source.
		m_stateMachine.register(STATE_CLEANING_UP, StateMachine.ON_ENTER, () =>
		{
			Main.GetInstance().RemoveFromSimulation(ec);
		});
    }
		
    public void OnAddedToSimulation()
    {
        // The switch to active happens on the next Tick, and pulses begin from there.
        m_stateMachine.nextState = STATE_ACTIVE;
        Main.GetInstance().aoeManager.RegisterAoeSource(ec, AoeManager.PossibleTargets.PlayerTroop, 0, GetRange());
        ec.SetEntityColor(Util.GetAttackerColor());
    }

    public void OnRemovedFromSimulation()
    {
        Main.GetInstance().aoeManager.UnregisterAoeSource(ec);
    }

    public void FixedUpdate()
    {
        // The timer advances before the tick, so the handlers see the time including this step.
        m_battleTimer += UnityEngine.Time.fixedDeltaTime;
        m_stateMachine.Tick();
    }

    void DoHeal(EntityController target)
    {
        float percentageHealth = target.GetHealth() / target.GetMaxHealth();
        bool isFullHealth = percentageHealth >= 1;
        int tacticBoostPercentage = ec.pm.GetTotalStat(TagEnum.TECH_TACTIC_DAMAGE);
        // With amount 10 and a boost of 20, 10 × 1.2 = 12, which is 12% of max health. For a max
        // health of 500 that is a heal of 60.
        float boostedHealAmount = amount * ((100.0f + tacticBoostPercentage) / 100.0f);
        boostedHealAmount = (boostedHealAmount / 100.0f) * target.GetMaxHealth();

        // Targets that are dead or already at full health are skipped, so they get no heal and no
        // animation.
        if (!isFullHealth && !target.IsDead())
        {
            target.UpdateHealth(boostedHealAmount);
            Util.ShowHealAnimation(target);
        }
    }
}
#endregion

#region SpellResearchHelper
/// <summary>
/// Runs one spell upgrade at a time. The cost is paid at the start, and the upgrade is applied when
/// the upgrade time has passed on a tick or when gems are paid. Only nextState is saved; LoadObject
/// replays entry into that state.
/// </summary>
[Serializable]
public class SpellResearchHelper
{
    const string STATE_IDLE = "idle";
    const string STATE_RESEARCHING = "researching";

    [SerializeField]
    StateMachine m_stateMachine;

    EntityController ec;
    TagEnum m_spellBeingResearched;
    /// <summary>
    /// Game time at which research started; the time left is measured from it.
    /// </summary>
    double m_startTime;

    public SpellResearchHelper(EntityController containerController)
    {
        ec = containerController;
    }

    public void Reset()
    {
        m_spellBeingResearched = TagEnum.NULL;
        m_startTime = 0;

        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
    }

    public void InitOnceOnCreateNew()
    {
        m_stateMachine = new StateMachine();
        m_stateMachine.register(STATE_IDLE);
        m_stateMachine.register(STATE_RESEARCHING, StateMachine.ON_TICK, () =>
        {
            if (GetResearchTimeLeft() <= 0)
            {
                FinishResearch();
            }
        });
    }

    public bool CanStartResearch(TagEnum spellType)
    {
        // The spell argument is not used. Checking nextState means a research started this frame
        // blocks another before the machine has ticked.
        return m_stateMachine.nextState == STATE_IDLE;
    }

    public void StartResearch(TagEnum spellType)
    {
        m_stateMachine.nextState = STATE_RESEARCHING;
        m_startTime = Main.getTime();
        m_spellBeingResearched = spellType;
        Main.GetInstance().UpdateEntity(ec);

        TagEnum key = SpellMgr.instance.GetUpgradeCostKey(spellType);
        int amt = SpellMgr.instance.GetUpgradeCostAmount(spellType);
        int curAmt = ec.pm.GetTotalStat(key);
        int curMax = ec.pm.GetTotalMaxStat(key);
        Analytics.Platform.SpendEvent("start",
                                      "spell_research",
                                      String.Empty,
                                      key,
                                      amt,
                                      Tag.GetStringFromTag(spellType),
                                      SpellMgr.instance.GetSpellLevel(spellType) + 1,
                                      1,
                                      curAmt,
                                      curMax);
        // The cost is subtracted after the analytics event, which reports the stock held before
        // payment.
        ec.pm.SimSubtract(key, amt);
        Main.GetInstance().SavePlayerState();
    }

    public void FinishResearch()
    {
        SpellMgr.instance.UpgradeSpell(m_spellBeingResearched);
        m_stateMachine.nextState = STATE_IDLE;
        Main.GetInstance().UpdateEntity(ec);
        Main.GetInstance().SavePlayerState();
        // The message is built before m_spellBeingResearched is cleared, because it reads the
        // spell's name.
        GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("spell_research_finished"), SpellMgr.instance.GetDisplayName(m_spellBeingResearched)));
        m_spellBeingResearched = TagEnum.NULL;
    }

    public double GetResearchTime()
    {
        return SpellMgr.instance.GetUpgradeTime(m_spellBeingResearched);
    }

    public float GetResearchTimeLeft()
    {
        // A start of 1000, a research time of 600 and a current time of 1450 leave 150. After
        // FinishResearch the spell is NULL, so this depends on the upgrade time SpellMgr gives for
        // NULL.
        return (float)(m_startTime + GetResearchTime() - Main.getTime());
    }

    public bool IsResearching()
    {
        // Requiring both states means this is false just after StartResearch until the next Tick,
        // and while a switch to idle is pending.
        return (m_stateMachine.currentState == STATE_RESEARCHING
            && m_stateMachine.nextState == STATE_RESEARCHING);
    }

    public int GetSpellLevelAllowed(TagEnum spellType)
    {
        // Reads the max-stat entry named "LEVEL_" plus the upper-cased spell tag string.
        TagEnum tag = Tag.GetTagFromString("LEVEL_" + Tag.GetStringFromTag(spellType).ToUpper());
        return ec.GetMaxStats().Get(tag);
    }

    public TagEnum GetSpellBeingResearched()
    {
        return m_spellBeingResearched;
    }

    public void OnRemovedFromSimulation()
    {
        Reset();
    }

    public void FixedUpdate()
    {
        m_stateMachine.Tick();
    }

    public int GetResearchBuyThroughCost()
    {
        return BuyoutCalculator.ConvertTimeToGems(GetResearchTimeLeft());
    }

    public bool CanResearchBuyThrough()
    {
        if (GetResearchTimeLeft() > 0f)
        {
            // Gems are checked only while time remains; once it has run out, the tick finishes the
            // research instead.
            return GetResearchBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
        }
        return false;
    }

    public void DoResearchBuyThrough()
    {
        int gems = ec.pm.GetTotalStat(TagEnum.GEMS);
        Analytics.Platform.SpendEvent("finish",
                                      "spell_research",
                                      String.Empty,
                                      TagEnum.GEMS,
                                      GetResearchBuyThroughCost(),
                                      Tag.GetStringFromTag(m_spellBeingResearched),
                                      SpellMgr.instance.GetSpellLevel(m_spellBeingResearched) + 1,
                                      1,
                                      gems,
                                      0);
        ec.pm.SimSubtract(TagEnum.GEMS, GetResearchBuyThroughCost());
        // FinishResearch sets idle, so the tick handler does not finish the same research a second
        // time.
        FinishResearch();
    }

    public void LoadObject(object obj)
    {
        Dictionary<string, object> state = obj as Dictionary<string, object>;
        if (state == null)
        {
            return;
        }

        // All three keys must be present; the Dictionary indexer throws on a missing one.
        m_spellBeingResearched = Tag.GetTagFromString((string)state["m_spellBeingResearched"]);
        m_startTime = Util.ParseSavedDouble((string)state["m_startTime"]);
        m_stateMachine.nextState = (string)state["nextState"];

        if (m_stateMachine.nextState == "empty")   // Recyling old StateMachine, needs to convert from "empty" state to "idle" state.
        {
            m_stateMachine.nextState = STATE_IDLE;
        }

        // Sets currentState to "empty", so the next Tick runs the loaded state's enter handler. A
        // saved "researching" state resumes that way and checks its time on the same tick.
        m_stateMachine.ReenterCurrentState();
    }

    public object GetSaveObject()
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        result["m_spellBeingResearched"] = Tag.GetStringFromTag(m_spellBeingResearched);
        result["m_startTime"] = m_startTime.ToString(CultureInfo.InvariantCulture);
        result["nextState"] = m_stateMachine.nextState;

        return result;
    }
}

#endregion

#region SplunkKeyValueDataParser

/// <summary>
/// Splits text of the form key="value" key2="value2" into a dictionary, using the two flags as a
/// two-state scanner.
/// </summary>
public class SplunkKeyValueDataParser
{
    public bool parsingKey;
    public bool parsingValue;

    public SplunkKeyValueDataParser()
    {
    }


    public Dictionary<string, string> Parse(string rawData)
    {
        // The flags are public and stay as they were at the end of the last parse.
        parsingKey = true;
        parsingValue = false;
        char[] characters = rawData.ToCharArray();
        StringBuilder buffer = new StringBuilder();

        Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();

        string key = string.Empty;
        string value = string.Empty;

        for (int i = 0; i < characters.Length; i++)
        {
            char currChar = characters[i];

            if (parsingKey)
            {
                if (currChar == '=')
                {
                    // Skips the character right after '=', which is expected to be the opening
                    // quote of the value.
                    i++;
                    key = buffer.ToString();
                    // Empties the buffer for the next token.
                    buffer.Length = 0;
                    buffer.Capacity = 0;
                    parsingKey = false;
                    parsingValue = true;
                }
                else if (currChar != ' ')
                {
                    buffer.Append(currChar);
                }
            }
            else if (parsingValue)
            {
                // The closing quote ends the value. A value with no closing quote is never stored.
                if (currChar == '"')
                {
                    value = buffer.ToString();
                    buffer.Length = 0;
                    buffer.Capacity = 0;
                    parsingKey = true;
                    parsingValue = false;
                    // The indexer overwrites existing keys, so for a repeated key the last value
                    // wins.
                    keyValuePairs[key] = value;
                }
                else
                {
                    if (currChar != ' ')
                    {
                        buffer.Append(currChar);
                    }
                }
            }
        }

        return keyValuePairs;
    }
}
#endregion

#region SpriteConfig
public class SpriteConfig
{
    public SpriteType Type;
    public string Path;
    public string Animation;
    public bool ShouldFlipHorizontal;
}
#endregion

#region StashableHelper
/// <summary>
/// Removes a built entity from the map and records it in the player's stash.
/// </summary>
public class StashableHelper
{
    EntityController ec;

    public StashableHelper(EntityController ec)
    {
        this.ec = ec;
    }

    public void Stash(bool saveState, bool unselect)
    {
        // The stash entry is recorded from the entity's name and level before the entity is
        // removed and deleted.
        ec.pm.AddToStash(ec.name, ec.GetLevel(), saveState);
        if (unselect)
        {
            Main.GetInstance().inputHandler.DoUnselect();
        }
        Main.GetInstance().RemoveFromSimulation(ec, true, true);
        Main.GetInstance().DeleteGameObject(ec);
        // Neighbouring tiles are updated last, after the entity has left the simulation.
        ec.UpdateAllAdjacentTiles();
    }

    public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
    {
        // Only entities with a level above 0 offer the stash action.
        if (ec.GetLevel() > 0)
        {
            ActionIconData stashIcon = new ActionIconData();
            stashIcon.id = "action_stash";
            stashIcon.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_stash");
            stashIcon.icon = "items";
            stashIcon.action = delegate()
            {
                ec.Stash(true, true);
            };
            actionIconDataList.Add(stashIcon);
        }
    }
}
#endregion

#region StateMachine
/// <summary>
/// String-keyed state machine in which each state has enter, exit and tick handlers, all no-ops
/// until registered. Callers set nextState; Tick applies the change.
/// </summary>
[Serializable]
public class StateMachine
{
    public string prevState;
    public string currentState;
    public string nextState;
    public Action OnTick;

    public string profilerId = string.Empty;
    private Dictionary<string, Dictionary<string, Action>> m_states = new Dictionary<string, Dictionary<string, Action>>();

    /// <summary>
    /// Starts in "empty", so the first Tick toward a registered state runs that state's enter
    /// handler.
    /// </summary>
    public StateMachine()
    {
        // "empty" state is reserved for initialization.
        createState("empty");
        currentState = nextState = "empty";
    }

    public static string ON_ENTER = "on_enter";
    public static string ON_EXIT = "on_exit";
    public static string ON_TICK = "on_tick";

    public int NumStates()
    {
        return m_states.Count;
    }

    /// <summary>
    /// Each call runs the OnTick hook, then any pending transition, then the tick handler of the
    /// resulting state, so a new state's tick runs in the same call as its enter.
    /// </summary>
    public void Tick()
    {
        if (OnTick != null)
        {
            OnTick();
        }

        // Both states must be registered; otherwise an exception naming the missing state is
        // thrown.
        if (nextState != currentState)
        {
            if (!m_states.ContainsKey(currentState))
            {
                throw new Exception(string.Format("Missing state {0}. State size is {1}", currentState, m_states.Count));
            }

            if (!m_states.ContainsKey(nextState))
            {
                throw new Exception(string.Format("Missing state {0}.  State size is {1}", nextState, m_states.Count));
            }

            // The old state's exit runs before currentState changes, and the new state's enter
            // runs after.
            m_states[currentState][ON_EXIT]();
            currentState = nextState;
            prevState = currentState;
            m_states[currentState][ON_ENTER]();
        }

        m_states[currentState][ON_TICK]();
    }

    /// <summary>
    /// Because currentState becomes "empty", the next Tick runs empty's no-op exit rather than the
    /// real state's exit, then enters nextState. If nextState is also "empty", nothing happens.
    /// </summary>
    public void ReenterCurrentState()
    {
        currentState = "empty";
    }

    public void register(string stateName)
    {
        if (!m_states.ContainsKey(stateName))
        {
            createState(stateName);
        }
    }

    /// <summary>
    /// Registering the same event again replaces the earlier handler. Tick only invokes the three
    /// event constants.
    /// </summary>
    public void register(string stateName, string eventType, Action func)
    {
        register(stateName);

        m_states[stateName][eventType] = func;
    }

    private void createState(string stateName)
    {
        m_states[stateName] = new Dictionary<string, Action>();
        m_states[stateName][ON_ENTER] = () => { };
        m_states[stateName][ON_EXIT] = () => { };
        m_states[stateName][ON_TICK] = () => { };
    }
}
#endregion

#region StateMachine2
// Faster version of StateMachine that uses an array instead of Dictionary lookups.
public class StateMachine2
{
    /// <summary>
    /// States are integer indexes from 0 to numStates - 1, and actions are indexes from 0 to 2;
    /// other values throw IndexOutOfRangeException.
    /// </summary>
    public const int NUM_STATE_ACTIONS = 3;  // OnEnter, OnExit, OnTick;
    public const int ON_ENTER = 0;
    public const int ON_EXIT = 1;
    public const int ON_TICK = 2;

    Action[,] m_states;
    /// <summary>
    /// Set by ReenterCurrentState and cleared on the next Tick, forcing exit and enter even when
    /// the state is unchanged.
    /// </summary>
    bool m_reenterCurrentState = false;

    public int prevState;
    /// <summary>
    /// Like currentState, this defaults to 0, so state 0 is where the machine starts.
    /// </summary>
    public int nextState;
    public int currentState;
    public Action OnTick;

    int m_numStates;

    /// <summary>
    /// Every slot is filled with a no-op, so Tick can call any handler without a null check.
    /// </summary>
    public StateMachine2(int numStates)
    {
        m_numStates = numStates;
        m_states = new Action[numStates, NUM_STATE_ACTIONS];

        for (int i = 0; i < numStates; i++)
        {
            for (int j = 0; j < NUM_STATE_ACTIONS; j++)
            {
                m_states[i, j] = () => { };
            }
        }
    }

    public int NumStates()
    {
        return m_numStates;
    }

    public void Tick()
    {
        if (OnTick != null)
        {
            OnTick();
        }

        // Unlike StateMachine, a re-enter request runs the current state's own exit handler before
        // its enter handler.
        if (nextState != currentState || m_reenterCurrentState)
        {
            m_reenterCurrentState = false;

            m_states[currentState, ON_EXIT]();
            currentState = nextState;
            prevState = currentState;
            m_states[currentState, ON_ENTER]();
        }

        m_states[currentState, ON_TICK]();
    }

    public void ReenterCurrentState()
    {
        m_reenterCurrentState = true;
    }

    public void NextState(int state)
    {
        nextState = state;
    }

    public void register(int state, int StateAction, Action func)
    {
        // Overwrites the slot, so a later registration for the same state and action replaces the
        // earlier one.
        m_states[state, StateAction] = func;
    }
}
#endregion
