/*
 * Runs a building's general-defender behaviour. At a peaceful home, FixedUpdate occasionally shows
 * a reminder bubble when some general could be trained. In battle, with an active general and
 * defending enabled, FixedUpdate drives a three-state machine. The search state scans the AoE
 * manager's receivers in range. Spawn fills a progress bar over the configured initial delay,
 * spawns the general plus any tech-granted extra defenders, then goes inactive.
 * InitOnceOnCreateNew must run before Reset or any battle tick, because it creates the state
 * machine. Per-general cooldowns are kept as unwarped start times and round-trip through
 * GetSaveObject and LoadObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class GeneralHelper
{
    public const bool MAKE_DEFENDERS = true;

    private EntityController ec;
    private StateMachine m_stateMachine;

    public bool init = false;

    /// <summary>
    /// State keys registered with m_stateMachine in InitOnceOnCreateNew and written to its
    /// nextState to request a transition.
    /// </summary>
    private static string STATE_SEARCH_FOR_ENEMY = "search_for_enemy";
    private static string STATE_SPAWN_DEFENDER = "spawn_defender";
    private static string STATE_INACTIVE = "inactive";

    /// <summary>
    /// Seconds of fixed time added by FixedUpdate in battle while not locked down; zeroed on
    /// entering the spawn state and measured against Config().initialDelay.
    /// </summary>
    private double m_spawnCooldownTimeElapsed = 0;
    private int m_defendersCreated = 0;
    private List<EntityController> m_tempList;

    /// <summary>
    /// Guard set for the duration of _LookForEnemy so LookForEnemy does not start a second scan.
    /// </summary>
    private bool m_lookingForEnemy = false;

    /// <summary>
    /// Each general spawned by SpawnDefender since the last Reset; extra defenders from
    /// CreateDefenders are not added, so GetTotalDamageDealt counts only generals.
    /// </summary>
    private List<EntityController> m_spawnedDefenders;

    private StatsHelper2 m_stats;
    /// <summary>
    /// While set, FixedUpdate advances m_lockdownTimeElapsed instead of the spawn timer, the search
    /// state skips scanning, and CanCreateDefenders returns false; it clears itself once elapsed
    /// reaches m_durationLockdown.
    /// </summary>
    private bool m_lockdown = false;
    private double m_durationLockdown = 0;
    private double m_lockdownTimeElapsed = 0;

    private bool m_overlayInitialized = false;

    /// <summary>
    /// Maps a general to the unwarped time its cooldown started; a missing key reads as 0 through
    /// GetGeneralCooldown.
    /// </summary>
    private Dictionary<TagEnum, double> m_generalCooldowns;
    private TagEnum m_activeGeneral;
    /// <summary>
    /// General last put on cooldown since Reset; while it is not NULL, LoadObject keeps that
    /// general's saved cooldown and the saved active general from overwriting the current values.
    /// </summary>
    private TagEnum m_startCooldown = TagEnum.NULL;

    // for proc cooldown reset that still defends
    private bool m_shouldDefend;

    /// <summary>
    /// The reminder is due once the time since m_reminderStartTime exceeds m_reminderInterval;
    /// m_force makes the next due reminder show if the previous one was skipped by the random roll.
    /// </summary>
    private double m_reminderStartTime;
    private double m_reminderInterval;
    private bool m_force = false;

    /// <summary>
    /// Queue of extra defender types, one entry per unit, consumed from the front by
    /// CreateDefenders; m_defenderLevels holds the level for each type.
    /// </summary>
    private List<TagEnum> m_defenders;
    private Dictionary<TagEnum, int> m_defenderLevels;

    public GeneralHelper(EntityController ec)
    {
        this.ec = ec;
        this.m_stats = ec.GetStats();
        this.m_generalCooldowns = new Dictionary<TagEnum, double>();
        this.m_spawnedDefenders = new List<EntityController>();
    }

    /// <summary>
    /// Needs m_stateMachine from InitOnceOnCreateNew. The spawn timer and wave count are not
    /// cleared here; entering the spawn state clears them.
    /// </summary>
    public void Reset()
    {
        this.m_stats.Reset();
        this.m_generalCooldowns.Clear();
        this.m_spawnedDefenders.Clear();
        this.m_activeGeneral = TagEnum.NULL;
        this.m_overlayInitialized = false;
        this.m_lookingForEnemy = false;
        this.m_lockdown = false;
        this.m_stateMachine.nextState = (STATE_SEARCH_FOR_ENEMY);
        this.m_stateMachine.currentState = (STATE_SEARCH_FOR_ENEMY);
        this.m_startCooldown = TagEnum.NULL;
        this.m_shouldDefend = true;
        this.ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_defender);
    }

    public bool IsLockdown()
    {
        return m_lockdown;
    }

    /// <summary>
    /// Turning lockdown on restarts its timer with the new duration; turning it off leaves the old
    /// duration and elapsed values, which the next activation overwrites.
    /// </summary>
    public void SetLockdown(bool onoff, double duration)
    {
        if (onoff) {
            m_durationLockdown = duration;
            m_lockdownTimeElapsed = 0;
        }
        m_lockdown = onoff;
    }

    /// <summary>
    /// Also checks nextState, so FixedUpdate does not request a transition that is already pending.
    /// </summary>
    private bool IsInactive()
    {
        return m_stateMachine.currentState == STATE_INACTIVE || m_stateMachine.nextState == STATE_INACTIVE;
    }

    public void FixedUpdate()
    {
        if (Main.GetInstance().IsAtPeacefulHome()) {
            if (CanTrainGeneral()) {
                // Worked example with ReminderTime 60: the first check is due 60s after a start
                // time pushed up to 15s into the future. Each due check then adds another 60s to
                // the interval, so the gaps grow to 120s, 180s and so on.
                if (Main.getTime() - m_reminderStartTime > m_reminderInterval) {
                    int rand = Util.RandomRange(0, 100);
                    if (m_force || rand < 60) {
                        BubbleText.Fire(Main.GetInstance().miscMessagesMgr.GetWithLoc("reminder_general"), ec, Color.green);
                        m_force = false;
                    } else {
                        m_force = true;
                    }
                    m_reminderInterval += GlobalVars.ReminderTime;
                    m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween(0.0f, 15.0f);
                }
            }
        } else {
            // In battle nothing happens without an active general or when defending has been
            // switched off.
            if (m_activeGeneral == TagEnum.NULL) {
                return;
            }
            if (!m_shouldDefend) {
                return;
            }
            bool dead = ec.IsDead();
            bool upgrading = ec.IsUpgrading();
            // A dead or upgrading building is forced toward inactive from any state before the
            // machine ticks.
            if (dead || upgrading) {
                if (!IsInactive()) {
                    m_stateMachine.nextState = (STATE_INACTIVE);
                }
            }
            if (m_lockdown) {
                m_lockdownTimeElapsed += Time.fixedDeltaTime;
                if (m_lockdownTimeElapsed >= m_durationLockdown) {
                    m_lockdown = false;
                }
            } else {
                m_spawnCooldownTimeElapsed += Time.fixedDeltaTime;
            }
            m_stateMachine.Tick();
        }
    }

    /// <summary>
    /// True only when the building is not upgrading, has no active general, and at least one
    /// general listed by troopMgr is unlocked and off cooldown.
    /// </summary>
    private bool CanTrainGeneral()
    {
        if (ec.IsUpgrading()) {
            return false;
        }
        bool active = (m_activeGeneral != TagEnum.NULL);
        if (!active) {
            List<TagEnum> generalsThatCouldBeUsed = Main.GetInstance().troopMgr.GetGenerals();
            foreach (TagEnum general in generalsThatCouldBeUsed) {
                if (!IsGeneralOnCooldown(general) && ec.pm.IsTroopUnlocked(general)) {
                    return true;
                }
            }
        }
        return false;
    }

    private void LookForEnemy()
    {
        if (m_lookingForEnemy) {
            return;
        }
        _LookForEnemy();
    }

    /// <summary>
    /// The first receiver that lacks the defender tag and is not dead ends the scan and requests
    /// the spawn state. With no match the state stays on search and scans again next tick. Defender
    /// tags keep spawned generals from re-triggering the scan.
    /// </summary>
    private void _LookForEnemy()
    {
        bool enemySpotted = false;

        m_lookingForEnemy = true;
        m_tempList = Main.GetInstance().aoeManager.GetReceiversInRange(ec);
        foreach (EntityController entityController in m_tempList) {
            if (entityController != ec.gameObject && !entityController.GetTagComponent().HasTag(TagEnum.defender) && !Util.IsDead(entityController)) {
                enemySpotted = true;
                break;
            }
        }
        if (enemySpotted) {
            m_stateMachine.nextState = (STATE_SPAWN_DEFENDER);
        }
        m_lookingForEnemy = false;
    }

    /// <summary>
    /// Registers this building as an AoE source aimed at player troops with radius GetRange;
    /// _LookForEnemy later queries that registration.
    /// </summary>
    public void OnAddedToSimulation()
    {
        Main.GetInstance().aoeManager.RegisterAoeSource(ec, AoeManager.PossibleTargets.PlayerTroop, 0, GetRange());
    }

    /// <summary>
    /// Only Reset in this class moves the machine out of inactive, since inactive has no tick
    /// handler. Each entry into spawn restarts the initial delay and the wave count.
    /// </summary>
    public void InitOnceOnCreateNew()
    {
        ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_defender);
        ec.GetOverlayComponent().progressBar.GetComponent<UISlider>().value = 0f;

        m_stateMachine = new StateMachine();

        m_stateMachine.register(STATE_SEARCH_FOR_ENEMY, StateMachine.ON_TICK, () => {
            bool dead = ec.IsDead();
            bool upgrading = ec.IsUpgrading();
            if (dead || upgrading) {
                m_stateMachine.nextState = (STATE_INACTIVE);
                return;
            }
            if (m_lockdown) {
                return;
            }
            if (!m_lookingForEnemy) {
                LookForEnemy();
            }
            return;
        });

        m_stateMachine.register(STATE_SPAWN_DEFENDER, StateMachine.ON_ENTER, () => {
            m_defendersCreated = 0;
            m_spawnCooldownTimeElapsed = 0;
            ec.GetOverlayComponent().SetProgressBarActive(true, TagEnum.progress_bar_defender);
            m_overlayInitialized = true;
            return;
        });

        m_stateMachine.register(STATE_SPAWN_DEFENDER, StateMachine.ON_TICK, () => {
            SpawnTick();
            return;
        });

        m_stateMachine.register(STATE_INACTIVE, StateMachine.ON_ENTER, () => {
            if (ec.GetOverlayComponent().progressBar != null && ec.GetOverlayComponent().progressBar.activeSelf) {
                ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_defender);
            }
            return;
        });

        // Arms the first reminder one ReminderTime after a start time pushed up to 15s ahead.
        m_reminderInterval = GlobalVars.ReminderTime;
        m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween(0.0f, 15.0f);
    }

    public GeneralHelperConfig Config()
    {
        return ec.c.generalHelperConfig;
    }

    /// <summary>
    /// Worked example with initialDelay 5: at elapsed 2, timeLeft is 3 and the slider shows 0.4.
    /// Once elapsed reaches 5, the single wave member is spawned. Inactive is requested only when
    /// elapsed is strictly past the delay. With initialDelay 0, the first tick spawns at once, but
    /// inactive waits until elapsed grows above 0.
    /// </summary>
    private void SpawnTick()
    {
        bool dead = ec.IsDead();
        bool upgrading = ec.IsUpgrading();
        if (dead || upgrading) {
            m_stateMachine.nextState = (STATE_INACTIVE);
            return;
        }

        double initialDelay = Config().initialDelay;
        // Division by initialDelay only happens here, where elapsed is below it, so the delay is
        // positive.
        if (m_spawnCooldownTimeElapsed < initialDelay) {
            double timeLeft = initialDelay - m_spawnCooldownTimeElapsed;
            if (m_overlayInitialized) {
                Overlay overlay = ec.GetOverlayComponent();
                string spriteName = Util.GetUnitSpriteName(m_activeGeneral, GetDefenderLevel(), string.Empty);
                overlay.SetProgressBarIcon(spriteName, "isSpriteSpell");
                overlay.progressBar.GetComponent<UISlider>().value = UnityEngine.Mathf.Max(0f, (float)(1.0 - timeLeft / initialDelay));
            }
        } else if (CanCreateDefenders()) {
            SpawnDefender();
        }

        // Lockdown freezes the elapsed time and blocks spawning, so the wave pauses rather than
        // ending.
        if (m_spawnCooldownTimeElapsed > initialDelay && m_defendersCreated >= DefenderWaveSize()) {
            m_stateMachine.nextState = (STATE_INACTIVE);
        }
    }

    private bool CanCreateDefenders()
    {
        return !m_lockdown && m_defendersCreated < DefenderWaveSize();
    }

    /// <summary>
    /// The wave is fixed at one unit, so each activation spawns exactly one general.
    /// </summary>
    private int DefenderWaveSize()
    {
        return 1;
    }

    private int GetDefenderLevel()
    {
        return ec.pm.GetTroopLevel(m_activeGeneral);
    }

    public float GetTotalDamageDealt()
    {
        float total = 0f;
        foreach (EntityController defender in m_spawnedDefenders) {
            total += defender.GetTotalDamageDealt();
        }
        return total;
    }

    /// <summary>
    /// Spawns the active general at a random point on the edge of the building's bounds, at the
    /// player's level for that troop. The defender tag excludes it from the enemy scan. The
    /// garrisoned general is removed from the building last.
    /// </summary>
    private void SpawnDefender()
    {
        EntityController defender = GameObjectFactory.CreateEntityByConfig(m_activeGeneral, ec.pm);
        defender.ForcePosition(Util.GetRandomOnBoundsEdgeForBattle(ec.isobody.GetBounds(), false));
        defender.SetLevel(GetDefenderLevel());
        defender.SetAttackMode(true);

        defender.GetTagComponent().AddTag(TagEnum.defender);
        defender.GetTagComponent().AddTag(TagEnum.attackable);
        if (defender.GetTagComponent().HasTag(TagEnum.retarget_to_attacking_defender)) {
            defender.GetTagComponent().RemoveTag(TagEnum.retarget_to_attacking_defender);
        }
        if (defender.GetTagComponent().HasTag(TagEnum.can_charge)) {
            defender.GetTagComponent().RemoveTag(TagEnum.can_charge);
        }
        if (defender.GetTagComponent().HasTag(TagEnum.can_empower)) {
            defender.GetTagComponent().RemoveTag(TagEnum.can_empower);
        }

        m_spawnedDefenders.Add(defender);
        Main.GetInstance().AddToSimulation(defender);
        m_defendersCreated++;
        Main.GetInstance().battleMgr.RecordDefenderCreation();

        // Must run before the coroutine starts, because CreateDefenders reads m_defenders and
        // m_defenderLevels.
        PopulateDefenders();

        Main.GetInstance().StartCoroutine(CreateDefenders());

        Main.GetInstance().battleMgr.RecordGeneralDefenseActivation(defender);
        ec.RemoveGarrisonedGeneral();
    }

    /// <summary>
    /// Both collections stay empty unless TECH_GENERAL_DEFENDER_BONUS is positive, and then
    /// CreateDefenders ends immediately. Worked example: an entry of type X with amount 3 and level
    /// 2 queues X three times and sets level[X] to 2. A later entry with the same type overwrites
    /// that level.
    /// </summary>
    private void PopulateDefenders()
    {
        if (m_defenders == null) {
            m_defenders = new List<TagEnum>();
        } else {
            m_defenders.Clear();
        }
        if (m_defenderLevels == null) {
            m_defenderLevels = new Dictionary<TagEnum, int>();
        } else {
            m_defenderLevels.Clear();
        }
        int bonus = this.ec.pm.GetTotalStat(TagEnum.TECH_GENERAL_DEFENDER_BONUS);
        if (bonus > 0) {
            List<GeneralDefenderData> dd = TroopConfig.GetGeneralDefenders(m_activeGeneral, ec.GetNation(), GetDefenderLevel());
            foreach (var d in dd) {
                for (int i = 0, size = d.amount; i < size; i++) {
                    m_defenders.Add(d.type);
                }
                m_defenderLevels[d.type] = d.level;
            }
        }
    }

    /// <summary>
    /// Creates one queued defender at a time, yielding on fixed updates until it reports
    /// InSimulation before dequeuing it. The spawns spread over frames, and the loop reads the
    /// shared list live on each pass. These units get no defender tag and are not tracked in
    /// m_spawnedDefenders.
    /// </summary>
    private IEnumerator CreateDefenders()
    {
        while (m_defenders.Count > 0) {
            TagEnum defenderType = m_defenders[0];

            EntityController defender = GameObjectFactory.CreateEntityByConfig(defenderType, ec.pm);
            defender.SetLevel(m_defenderLevels[defenderType]);
            defender.SetAttackMode(true);
            defender.ForcePosition(Util.GetRandomOnBoundsEdgeForBattle(ec.isobody.GetBounds(), false));
            Main.GetInstance().AddToSimulation(defender);
            Main.GetInstance().battleMgr.RecordDefenderCreation();

            while (!defender.InSimulation) {
                yield return new WaitForFixedUpdate();
            }
            m_defenders.RemoveAt(0);
        }
    }

    /// <summary>
    /// Adds nothing without an active general. Otherwise it adds a full bar naming the defender
    /// type, and a second row for the initial delay only when that delay is positive.
    /// </summary>
    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
        if (m_activeGeneral != TagEnum.NULL) {
            InfoBarData defenderLevelData;

            defenderLevelData = new InfoBarData();
            defenderLevelData.current = 1f;
            defenderLevelData.max = 1f;
            defenderLevelData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_defender_type");
            defenderLevelData.title = TroopConfig.GetDisplayName(m_activeGeneral, ec.GetNation(), GetDefenderLevel());
            defenderLevelData.spriteId = "icon_action_defender_type";
            infoBarDataList.Add(defenderLevelData);

            if (Config().initialDelay > 0) {
                InfoBarData initialDelayData;

                initialDelayData = new InfoBarData();
                initialDelayData.current = 1f;
                initialDelayData.max = 1f;
                initialDelayData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_initial_delay");
                initialDelayData.title = UIMarkup.GetTimeString(Config().initialDelay);
                initialDelayData.spriteId = "icon_action_initial_delay";
                infoBarDataList.Add(initialDelayData);
            }
        }
    }

    /*
     *  Adding bounds.extents.x to the aggroRange is necessary
     *  because the decimal part of the center could amount to a half integer.
     */
    public int GetRange()
    {
        UnityEngine.Bounds bounds = ec.GetAttackBounds();
        // Worked example: aggroRange 6 with extents.x 1.5 gives 6 + ceil(1.5) = 8.
        return Config().aggroRange + (int)Math.Ceiling(bounds.extents.x);
    }

    public void SetActiveGeneral(TagEnum general)
    {
        this.m_activeGeneral = general;
        // UpdateEntity notifies Main after the change; DeactivateGeneral does not.
        Main.GetInstance().UpdateEntity(ec);
    }

    public void DeactivateGeneral()
    {
        this.m_activeGeneral = TagEnum.NULL;
    }

    public TagEnum GetActiveGeneral()
    {
        return m_activeGeneral;
    }

    /// <summary>
    /// Worked example with generalCooldown 600 and a 20 respawn bonus: the duration is 600*80/100 =
    /// 480. A cooldown started at 1000 therefore lasts until 1480. A general never started reads 0,
    /// so it is on cooldown only while unwarped time is below 480.
    /// </summary>
    private bool IsGeneralOnCooldown(TagEnum general)
    {
        double bonus = GlobalVars.generalCooldown * (100 - this.ec.pm.GetTotalStat(TagEnum.TECH_GENERAL_RESPAWN_BONUS)) / 100;
        if (Main.getUnwarpedTime() < (GetGeneralCooldown(general) + bonus)) {
            return true;
        }
        return false;
    }

    public double GetGeneralCooldown(TagEnum general)
    {
        if (m_generalCooldowns.ContainsKey(general)) {
            return m_generalCooldowns[general];
        }
        return 0;
    }

    /// <summary>
    /// A positive percent backdates the start by that share of the base cooldown. With base 600 and
    /// percent 50 at time 1000, the stored start is 700, so the cooldown ends 300 earlier. The
    /// active general is cleared, and m_startCooldown records this general for LoadObject.
    /// </summary>
    public void StartGeneralCooldown(TagEnum general, int percent)
    {
        this.m_startCooldown = general;
        this.m_activeGeneral = TagEnum.NULL;

        double unwarpedTime = Main.getUnwarpedTime();
        if (percent > 0) {
            unwarpedTime -= (GlobalVars.generalCooldown * percent / 100);
        }
        this.m_generalCooldowns[general] = unwarpedTime;
        Main.GetInstance().UpdateEntity(ec);
    }

    public void FinishGeneralCooldown(TagEnum general)
    {
        // Zero makes the general free once unwarped time passes the cooldown duration.
        this.m_generalCooldowns[general] = 0;
        Main.GetInstance().UpdateEntity(ec);
    }

    public void DeactivateAndRecooldownGeneral(TagEnum general, int percent)
    {
        // Worked example with GeneralDefensePercentBonus 20: percent 30 becomes 50, so troops are
        // removed and the cooldown starts half spent. A total of 100 or more does nothing, leaving
        // the general active.
        int realCooldownPercent = Math.Min(100, percent + GlobalVars.GeneralDefensePercentBonus);
        if (realCooldownPercent < 100) {
            ec.RemoveAllTroops();
            StartGeneralCooldown(general, realCooldownPercent);
        }
    }

    public bool ShouldGeneralDefend()
    {
        return this.m_shouldDefend;
    }

    public void SetGeneralDefend(bool shouldDefend)
    {
        this.m_shouldDefend = shouldDefend;
        Main.GetInstance().UpdateEntity(ec);
    }

    public object GetSaveObject()
    {
        Dictionary<string, object> dict = new Dictionary<string, object>();
        dict["m_generalCooldowns"] = this.m_generalCooldowns;
        dict["m_activeGeneral"] = Tag.GetStringFromTag(this.m_activeGeneral);
        dict["m_shouldDefend"] = this.m_shouldDefend.ToString();
        return dict;
    }

    public void LoadObject(object obj)
    {
        Dictionary<string, object> dict = obj as Dictionary<string, object>;
        if (dict.ContainsKey("m_generalCooldowns")) {
            Dictionary<string, object> cooldowns = (dict["m_generalCooldowns"]) as Dictionary<string, object>;
            if (cooldowns != null) {
                foreach (string key in cooldowns.Keys) {
                    TagEnum t = Tag.GetTagFromString(key);
                    if (m_startCooldown != t) {
                        m_generalCooldowns[t] = Convert.ToDouble(cooldowns[key]);
                    }
                }
            }
        }
        if (dict.ContainsKey("m_activeGeneral") && dict["m_activeGeneral"] is string && m_startCooldown == TagEnum.NULL) {
            m_activeGeneral = Tag.GetTagFromString((string)dict["m_activeGeneral"]);
        }
        if (dict.ContainsKey("m_shouldDefend")) {
            m_shouldDefend = bool.Parse((string)dict["m_shouldDefend"]);
        }
    }
}
