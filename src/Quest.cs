/*
 * Tracks one quest's progress from a QuestConfig. Update runs only at the peaceful home and picks
 * a refresh method by quest type; each method writes the progress value into m_currentAmount from
 * live game state. Completion is worked out from the stored total and current values. Every
 * counter is a FuzzedInt read and written through the shared static questCoefficients. Init must
 * set config before any other call, and PopulateStartingAmounts sets the baseline and target when
 * a quest begins. GetSaveData and LoadData move these values to and from a string-keyed
 * dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Quest
{
    /// <summary>
    /// Shared by every Quest instance and passed by ref to each FuzzedInt call, so all counters in
    /// all quests are read and written with the same coefficients. It can use the constants
    /// declared below because they are compile-time constants.
    /// </summary>
    public static FuzzingCoefficients questCoefficients = new FuzzingCoefficients() { random = FAKE_RANDOM, xor1 = QUEST_XOR1, xor2 = QUEST_XOR2 };
    private const int FAKE_RANDOM = 123456789;
    private const uint QUEST_XOR1 = 2729698545;
    private const uint QUEST_XOR2 = 2998125781;

    /// <summary>
    /// Values compared against config.quest_type. Update and the lifetime-stat predicates pick
    /// their behaviour by exact string equality.
    /// </summary>
    public const string QUEST_TYPE_NUM_BUILT = "num_built";
    public const string QUEST_TYPE_NUM_PLACED = "num_placed";
    public const string QUEST_TYPE_UPGRADE_COUNT = "upgrade_count";
    public const string QUEST_TYPE_UNIT_UNLOCKED = "unit_unlocked";
    public const string QUEST_TYPE_UNIT_UPGRADE = "unit_upgrade";
    public const string QUEST_TYPE_UNIT_COUNT = "unit_count";
    public const string QUEST_TYPE_TOTAL_UNIT_COUNT = "total_unit_count";
    public const string QUEST_TYPE_LIFETIME_STAT_ABSOLUTE = "lifetime_stat_absolute";
    public const string QUEST_TYPE_LIFETIME_STAT_DELTA = "lifetime_stat_delta";
    public const string QUEST_TYPE_LIFETIME_STAT_ZEROED = "lifetime_stat_zeroed";
    public const string QUEST_TYPE_SPELL_LEVEL = "spell_level";

    private List<TagEnum> m_tags;

    /// <summary>
    /// Baseline taken when the quest begins. Only delta and zeroed lifetime-stat quests set a
    /// nonzero value, and GetCurrentAmount and GetTotalAmount subtract it for those types.
    /// </summary>
    private FuzzedInt m_startingAmount;
    private FuzzedInt m_currentAmount;
    private FuzzedInt m_totalAmount;
    /// <summary>
    /// Cached goal. Zero means not yet resolved, and GetAppropriateGoalAmount fills it on first
    /// use.
    /// </summary>
    private FuzzedInt m_goalAmount;
    /// <summary>
    /// Holds 0 or 1 and is used as a flag. Update sets it once and never clears it.
    /// </summary>
    private FuzzedInt m_completedInTime;

    private double m_startTime;

    public QuestConfig config;
    /// <summary>
    /// Position of this object in QuestMgr's current quest collection, looked up on every access.
    /// </summary>
    public int slot { get { return QuestMgr.instance.GetCurrentQuests().IndexOf(this); } }

    /// <summary>
    /// Every counter starts at zero. config stays null until Init is called, and almost every other
    /// member reads config.
    /// </summary>
    public Quest()
    {
        m_tags = new List<TagEnum>();

        m_startingAmount = FuzzedInt.Create(ref questCoefficients, 0);
        m_currentAmount = FuzzedInt.Create(ref questCoefficients, 0);
        m_totalAmount = FuzzedInt.Create(ref questCoefficients, 0);
        m_goalAmount = FuzzedInt.Create(ref questCoefficients, 0);
        m_completedInTime = FuzzedInt.Create(ref questCoefficients, 0);
    }

    public void Update()
    {
        // Progress is refreshed only while the game is at the peaceful home. Elsewhere the
        // counters and the quest window are left as they are.
        if (!(Main.GetInstance().IsAtPeacefulHome()))
        {
            return;
        }

        // All three lifetime-stat types read the raw stat value here. Delta and zeroed quests only
        // report progress relative to m_startingAmount when values are read through
        // GetCurrentAmount.
        if (IsLifetimeStatAbsoluteQuest() || IsLifetimeStatDeltaQuest() || IsLifetimeStatZeroedQuest())
        {
            m_currentAmount.Set(ref questCoefficients, Main.GetInstance().pm.GetLifetimeQuestStat(GetLifetimeStatId()));
        }
        else if (GetQuestType() == QUEST_TYPE_UPGRADE_COUNT)
        {
            UpdateUpgradeCountQuest();
        }
        else if (GetQuestType() == QUEST_TYPE_NUM_BUILT)
        {
            UpdateBuiltQuest();
        }
        else if (GetQuestType() == QUEST_TYPE_NUM_PLACED)
        {
            UpdatePlacedQuest();
        }
        else if (GetQuestType() == QUEST_TYPE_UNIT_UNLOCKED)
        {
            UpdateUnitUnlockedQuest();
        }
        else if (GetQuestType() == QUEST_TYPE_UNIT_UPGRADE)
        {
            UpdateUnitUpgradeQuest();
        }
        else if (GetQuestType() == QUEST_TYPE_UNIT_COUNT)
        {
            UpdateUnitCountQuest();
        }
        else if (GetQuestType() == QUEST_TYPE_TOTAL_UNIT_COUNT)
        {
            UpdateTotalUnitCountQuest();
        }
        else if (GetQuestType() == QUEST_TYPE_SPELL_LEVEL)
        {
            UpdateSpellLevelQuest();
        }

        // Latches the in-time flag the first time the quest is seen complete while time remains.
        // After that, running out of time does not clear it.
        if (m_completedInTime.Get(ref questCoefficients) < 1 && IsComplete() && GetTimeRemaining() > 0){
    m_completedInTime.Set(ref questCoefficients, 1);
        }

        WinMgr.GetInstance().questWin.UpdateUI();
    }

    public string GetQuestType()
    {
        return config.quest_type;
    }

    public void UpdateSpellLevelQuest()
    {
        int level = 0;
        TagEnum spell = config.tag;
        // The generic spell tag means "any spell": the highest level among all configured spells
        // is used, and 0 if there are none.
        if (spell == TagEnum.spell)
        {
            foreach (SpellConfig spellConfig in Main.gameConfig.spells)
            {
                int spellLevel = SpellMgr.instance.GetSpellLevel(spellConfig.name);
                if (spellLevel > level)
                {
                    level = spellLevel;
                }
            }
        }
        else
        {
            level = SpellMgr.instance.GetSpellLevel(spell);
        }
        m_currentAmount.Set(ref questCoefficients, level);
    }

    /// <summary>
    /// Counts entities with the configured tag whose level is at least config.level. With
    /// config.level = 3 and units at levels 1, 3 and 5, progress becomes 2.
    /// </summary>
    public void UpdateUpgradeCountQuest()
    {
        int unitsAtLevel = 0;
        IList<EntityController> tagsList = Main.GetInstance().tagQuery.Get(config.tag);
        foreach (EntityController control in tagsList)
        {
            if (control.GetLevel() >= config.level)
            {
                unitsAtLevel++;
            }
        }
        m_currentAmount.Set(ref questCoefficients, unitsAtLevel);
    }
    public void UpdateTotalUnitCountQuest()
    {
        // Counts every entity tagged troop and ignores config.tag.
        IList<EntityController> tagsList = Main.GetInstance().tagQuery.Get(TagEnum.troop);
        m_currentAmount.Set(ref questCoefficients, tagsList.Count);
    }
    public void UpdateUnitCountQuest()
    {
        TagEnum unitTag = config.tag;
        IList<EntityController> tagsList = Main.GetInstance().tagQuery.Get(unitTag);
        m_currentAmount.Set(ref questCoefficients, tagsList.Count);
    }

    public void UpdateUnitUnlockedQuest()
    {
        TagEnum unitTag = config.tag;
        if (Main.GetInstance().pm.IsTroopUnlocked(unitTag))
        {
            m_currentAmount.Set(ref questCoefficients, 1);
        }
        else
        {
            m_currentAmount.Set(ref questCoefficients, 0);
        }
    }

    public void UpdateUnitUpgradeQuest()
    {
        TagEnum unitTag = config.tag;
        m_currentAmount.Set(ref questCoefficients, TroopConfig.GetUpgradeLevel(unitTag));
    }

    public void UpdatePlacedQuest()
    {
        TagEnum unitTag = config.tag;
        IList<EntityController> tagsList = Main.GetInstance().tagQuery.Get(unitTag);
        m_currentAmount.Set(ref questCoefficients, tagsList.Count);
    }

    /// <summary>
    /// Counting rules differ by kind. Wonders count only once constructed. Caravans count when
    /// constructed or above level 1. Anything else counts once its level is above 0.
    /// </summary>
    public void UpdateBuiltQuest()
    {
        IList<EntityController> tagsList = Main.GetInstance().tagQuery.Get(config.tag);
        int built = 0;
        foreach (EntityController control in tagsList)
        {
            if (Tag.HasTag(control, TagEnum.wonder))
            {
                if (control.IsConstructed())
                {
                    built++;
                }
            }
            else if (Tag.HasTag(control, TagEnum.caravan))
            {
                if (control.IsConstructed() || control.GetLevel() > 1)
                {
                    built++;
                }
            }
            else if (control.GetLevel() > 0)
            {
                built++;
            }
        }

        // A general is also counted when the castle has an active general, on top of any tagged
        // entities already counted.
        if (config.tag == TagEnum.general)  //Generals are evil and have to be special cased
        {
            EntityController castle = Main.GetInstance().tagQuery.GetOne(TagEnum.castle);
            if (castle != null && castle.GetActiveGeneral() != TagEnum.none)
            {
                built++;
            }
        }

        m_currentAmount.Set(ref questCoefficients, built);
    }

    public bool CanClaimReward()
    {
        return IsComplete();
    }

    public List<TagEnum> GetTags()
    {
        return m_tags;
    }

    public bool IsTimedQuest()
    {
        if (GetCategory() == TagEnum.timed_quest)
        {
            return true;
        }
        return false;
    }

    public TagEnum GetCategory()
    {
        return config.category;
    }
    public TagEnum GetQuestDifficulty()
    {
        return config.difficulty;
    }

    /// <summary>
    /// Format slot {0} gets the goal with digit grouping and {1} gets config.level. Summary and
    /// Failed below pass the goal ungrouped.
    /// </summary>
    public string GetDescription()
    {
        return string.Format(config.GetDescription(), NumericFormatter.ToDelimitedString(GetAppropriateGoalAmount()), config.level);
    }

    public string GetSummary()
    {
        return string.Format(config.GetSummary(), GetAppropriateGoalAmount(), config.level);
    }

    public string GetFailed()
    {
        return string.Format(config.GetFailed(), GetAppropriateGoalAmount(), config.level);
    }

    /// <summary>
    /// Returns this so construction and setup can be chained.
    /// </summary>
    public Quest Init(QuestConfig config)
    {
        this.config = config;
        return this;
    }

    /// <summary>
    /// Sets the baseline and the absolute target total. For zeroed quests the stat is 40 when the
    /// quest begins and the goal is 10, so starting and current become 40 and total becomes 50. For
    /// other quest types the baseline is 0 and the total is the goal itself.
    /// </summary>
    public void PopulateStartingAmounts()
    {
        if (IsLifetimeStatZeroedQuest())
        {
            m_currentAmount.Set(ref questCoefficients, Main.GetInstance().pm.GetLifetimeQuestStat(GetLifetimeStatId()));
            m_startingAmount.Set(ref questCoefficients, Main.GetInstance().pm.GetLifetimeQuestStat(GetLifetimeStatId()));
            m_totalAmount.Set(ref questCoefficients, m_startingAmount.Get(ref questCoefficients) + GetAppropriateGoalAmount());
        }
        else if (IsLifetimeStatDeltaQuest())
        {
            // Delta quests take their baseline from QuestMgr by quest name, while Update later
            // reads the raw lifetime stat from pm.
            m_currentAmount.Set(ref questCoefficients, QuestMgr.instance.GetLifetimeStatDeltaFromValue(config.name));
            m_startingAmount.Set(ref questCoefficients, QuestMgr.instance.GetLifetimeStatDeltaFromValue(config.name));
            m_totalAmount.Set(ref questCoefficients, m_startingAmount.Get(ref questCoefficients) + GetAppropriateGoalAmount());
        }
        else
        { 
            m_startingAmount.Set(ref questCoefficients, 0);
            m_totalAmount.Set(ref questCoefficients, GetAppropriateGoalAmount());
        }
    }

    //Some quests are filled in by functions, not pre-defined as requiring a fixed value.
    public int GetAppropriateGoalAmount()
    {
        if (m_goalAmount.Get(ref questCoefficients) > 0)
        {
            return m_goalAmount.Get(ref questCoefficients);
        }
        else if (config.requiresTroopSpace)
        {
            m_goalAmount.Set(ref questCoefficients, Main.GetInstance().troopMgr.GetTroopCapacityNoWarning());
            return m_goalAmount.Get(ref questCoefficients);
        }
        else
        {
            m_goalAmount.Set(ref questCoefficients, config.amount);
            return m_goalAmount.Get(ref questCoefficients);
        }
    }

    /// <summary>
    /// Only quests whose stat is tq_trophy_gain act here. That stat is set to the current rating,
    /// cast to int.
    /// </summary>
    public void ResetMedalStartCount()
    {
        if (config.lifetimeStatId == TagEnum.tq_trophy_gain)
        {
            QuestMgr.SetLifetimeStat(TagEnum.tq_trophy_gain, (int)Main.GetInstance().psm.rating);
        }
    }

    //Returns the real, showing timeout end, based on wall time.
    public double SetStartTimeAndGetEndTime()
    {
        m_startTime = Main.getTime();
        double endTime = m_startTime;
        switch (GetQuestDifficulty())
        {
            case TagEnum.easy_quest:
                endTime += GlobalVars.EasyTimedQuestCooldown;
                break;
            case TagEnum.medium_quest:
                endTime += GlobalVars.MediumTimedQuestCooldown;
                break;
            case TagEnum.hard_quest:
                endTime += GlobalVars.HardTimedQuestCooldown;
                break;
        }
        return endTime;
    }

    public double GetTimeRemaining()
    {
        // Deadline is m_startTime plus config.availableTime, clamped so the result is never
        // negative.
        double timeRemaining = (m_startTime + config.availableTime) - Main.getTime();
        if (timeRemaining < 0)
            timeRemaining = 0;

        return timeRemaining;
    }

    public TagEnum GetLifetimeStatId()
    {
        return config.lifetimeStatId;
    }

    /// <summary>
    /// Adds to the raw counter. For delta and zeroed quests the value is then compared with the
    /// baseline, not with zero.
    /// </summary>
    public void UpdateProgress(int val)
    {
        m_currentAmount.Add(ref questCoefficients, val);
    }

    public void SetProgress(int val)
    {
        m_currentAmount.Set(ref questCoefficients, val);
    }

    private bool IsLifetimeStatAbsoluteQuest()
    {
        return GetQuestType() == QUEST_TYPE_LIFETIME_STAT_ABSOLUTE;
    }

    private bool IsLifetimeStatDeltaQuest()
    {
        return GetQuestType() == QUEST_TYPE_LIFETIME_STAT_DELTA;
    }

    private bool IsLifetimeStatZeroedQuest()
    {
        return GetQuestType() == QUEST_TYPE_LIFETIME_STAT_ZEROED;
    }

    /// <summary>
    /// For delta and zeroed quests this returns the goal span rather than the absolute total. In
    /// the 40 + 10 example it returns 50 - 40 = 10.
    /// </summary>
    public int GetTotalAmount()
    {
        if (IsLifetimeStatDeltaQuest() || IsLifetimeStatZeroedQuest())
        {
            return m_totalAmount.Get(ref questCoefficients) - m_startingAmount.Get(ref questCoefficients);
        }
        return m_totalAmount.Get(ref questCoefficients);
    }

    /// <summary>
    /// With the stat at 47 in that example, this reports 47 - 40 = 7.
    /// </summary>
    public int GetCurrentAmount()
    {
        if (IsLifetimeStatDeltaQuest() || IsLifetimeStatZeroedQuest())
        {
            return m_currentAmount.Get(ref questCoefficients) - m_startingAmount.Get(ref questCoefficients);
        }
        return m_currentAmount.Get(ref questCoefficients);
    }

    /// <summary>
    /// Uses raw values with no baseline, so it is the same for every quest type. In the example 50
    /// - 47 leaves 3, and any value at or below 0 counts as complete.
    /// </summary>
    public int GetRemainingAmount()
    {
        return m_totalAmount.Get(ref questCoefficients) - m_currentAmount.Get(ref questCoefficients);
    }

    public bool IsComplete()
    {
        return GetRemainingAmount() <= 0;
    }

    public bool WasCompletedInTime(){
return m_completedInTime.Get(ref questCoefficients)>0;
    }

    /// <summary>
    /// The goal is saved only for troop-space quests, since other goals are rebuilt from
    /// config.amount. The in-time flag is stored as a bool and the quest is identified by
    /// config.name.
    /// </summary>
    public object GetSaveData()
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();

        parameters["startingAmount"] = m_startingAmount.Get(ref questCoefficients);
        parameters["currentAmount"] = m_currentAmount.Get(ref questCoefficients);
        parameters["totalAmount"] = m_totalAmount.Get(ref questCoefficients);
        if (config.requiresTroopSpace)
        {
            parameters["goalAmount"] = m_goalAmount.Get(ref questCoefficients);
        }
        parameters["name"] = config.name.ToString();
parameters["completedInTime"] = (m_completedInTime.Get(ref questCoefficients)>0);

        // May add half a unit to m_startTime itself when its integer rounding lies less than 0.01
        // above it. The change therefore lasts beyond this save, not only in the stored value.
        this.TryToFixCastedDouble();
        // A start time that is not positive is written as -1.001.
        parameters["startTime"] = (m_startTime > 0) ? m_startTime : -1.001;

        return parameters;
    }

    void TryToFixCastedDouble()
    {
        if ((m_startTime > 0) && (Convert.ToDouble(Convert.ToInt32(m_startTime)) - m_startTime < 0.01f))
        {
            m_startTime = m_startTime + .5;
        }
    }

    /// <summary>
    /// Same steps as LoadData, but values are read with Convert, so numbers stored as other numeric
    /// types are accepted. LoadData calls this when its direct casts throw.
    /// </summary>
    private void LoadDataFix(System.Object objData)
    {
        Dictionary<string, object> parameters = objData as Dictionary<string, object>;
        if (parameters == null)
        {
            return;
        }

        // Picks the config from the quest name, trying standard quests before timed ones. An
        // unknown name logs an error and leaves every counter untouched.
        TagEnum name = Tag.GetTagFromString((string)parameters["name"]);
        if (QuestMgr.instance.IsQuestValid(name))
        {
            config = QuestConfig.GetStandard(name);
        }
        else if (TimedQuestMgr.instance.IsTimedQuestValid(name))
        {
            config = QuestConfig.GetTimed(name);
        }
        else
        {
            DBG.Log("Tried to load a quest that was neither standard nor timed.", DBG.LogSeverity.ERROR) ;
            return;
        }

        // Each key is optional, and a missing key leaves that counter at its current value.
        if (parameters.ContainsKey("startingAmount"))
            m_startingAmount.Set(ref questCoefficients, Convert.ToInt32(parameters["startingAmount"]));
        if (parameters.ContainsKey("currentAmount"))
            m_currentAmount.Set(ref questCoefficients, Convert.ToInt32(parameters["currentAmount"]));
        if (parameters.ContainsKey("totalAmount"))
            m_totalAmount.Set(ref questCoefficients, Convert.ToInt32(parameters["totalAmount"]));
        if (parameters.ContainsKey("goalAmount"))
            m_goalAmount.Set(ref questCoefficients, Convert.ToInt32(parameters["goalAmount"]));
if (parameters.ContainsKey("completedInTime"))
                    m_completedInTime.Set(ref questCoefficients, ((Convert.ToBoolean(parameters["completedInTime"]))?(1):(0)));
        if (parameters.ContainsKey("startTime"))
            m_startTime = Convert.ToDouble(parameters["startTime"]);
    }

    /// <summary>
    /// Expects the exact boxed types: int counters, a bool flag and a double start time. Any
    /// mismatch or a missing name key throws, and the catch block then runs.
    /// </summary>
    public void LoadData(System.Object objData)
    {
        try{

        
        Dictionary<string, object> parameters = objData as Dictionary<string, object>;
        if (parameters == null)
        {
            return;
        }

        TagEnum name = Tag.GetTagFromString((string)parameters["name"]);
        // Config is assigned before any counter is read, so a cast failure further down still
        // leaves the quest with its config. The retry then sets the counters again.
        if (QuestMgr.instance.IsQuestValid(name))
        {
            config = QuestConfig.GetStandard(name);
        }
        else if (TimedQuestMgr.instance.IsTimedQuestValid(name))
        {
            config = QuestConfig.GetTimed(name);
        }
        else
        {
            DBG.Log("Tried to load a quest that was neither standard nor timed.", DBG.LogSeverity.ERROR) ;
            return;
        }

        if (parameters.ContainsKey("startingAmount"))
            m_startingAmount.Set(ref questCoefficients, (int)parameters["startingAmount"]);
        if (parameters.ContainsKey("currentAmount"))
            m_currentAmount.Set(ref questCoefficients, (int)parameters["currentAmount"]);
        if (parameters.ContainsKey("totalAmount"))
            m_totalAmount.Set(ref questCoefficients, (int)parameters["totalAmount"]);
        if (parameters.ContainsKey("goalAmount"))
            m_goalAmount.Set(ref questCoefficients, (int)parameters["goalAmount"]);
        if (parameters.ContainsKey("completedInTime"))
                    m_completedInTime.Set(ref questCoefficients, ((((bool)parameters["completedInTime"]))?(1):(0)));
        if (parameters.ContainsKey("startTime"))
            m_startTime = (double)parameters["startTime"];
        }catch(Exception e){
LoadDataFix(objData);
Main.GetInstance().DebugSavePlayerState();
            DBG.Log(e.ToString(), DBG.LogSeverity.SEVERE);
        }
    }
}
