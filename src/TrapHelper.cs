/*
 * Drives a trap entity through three states: idle, fire and spent. While in attack mode, each idle
 * tick looks for a living player troop in range, and finding one requests the fire state. Entering
 * fire applies whichever of ambush, area damage, slow and damage reduction have positive stats.
 * Slow and damage reduction only raise flags that other code reads through ShouldSlow and
 * ShouldDamageReduction. State queries, saving and rearming all work on the state machine's
 * nextState, so a requested transition counts at once. The class also fills UI rows and a
 * rearm-all action from the trap's stats, and InitOnceOnCreateNew must run before anything that
 * touches the state machine or display.
 */
using System.Collections.Generic;
using System.Xml;
using Holoville.HOTween;
using UnityEngine;

public class TrapHelper
{
    /// <summary>
    /// Only caches the entity and its stats here; the state machine is built later in
    /// InitOnceOnCreateNew, so Reset, LoadObject, FixedUpdate and the state queries depend on that
    /// call having happened first.
    /// </summary>
    public TrapHelper(EntityController ec)
    {
        this.ec = ec;
        m_stats = ec.m_stats;
        m_tempList = new List<EntityController>();
        m_spawnedDefenders = new List<EntityController>();
    }
    /// <summary>
    /// These names are compared against nextState by IsTrapFired and IsTrapSpent, and the saved
    /// state string is one of them.
    /// </summary>
    public static string STATE_IDLE = "idle";
    public static string STATE_FIRE = "fire";
    public static string STATE_SPENT = "spent";

    private TrapHelperConfig Config() { return ec.c.trapHelperConfig; }

    /// <summary>
    /// Setting both current and next state to idle and re-entering runs the idle enter handler,
    /// which refreshes the display. Clearing the spawned defender list and the damage total makes
    /// GetTotalDamageDealt start again from zero; the slow and damage-reduction flags are cleared
    /// in OnAddedToSimulation instead.
    /// </summary>
    public void Reset()
    {
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        m_stateMachine.ReenterCurrentState();

        m_spawnedDefenders.Clear();
        m_totalDamageDealt = 0;
    }

    public void InitOnceOnCreateNew()
    {
        InitStateMachine();  
        m_display = ec.display;
    }

    /// <summary>
    /// Must run before OnAddedToSimulation, Select or Unselect, which all use this graphic; it
    /// stays hidden until the trap is selected.
    /// </summary>
    public void InitRangeRadiusGraphic()
    {
        m_rangeRadiusGraphic = Util.AttachRangeRadiusToGameObject(ec);
        m_rangeRadiusGraphic.SetActive(false);
    }

    private void InitStateMachine()
    {
        m_stateMachine = new StateMachine();
        m_stateMachine.profilerId = this.GetType().ToString();

        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;

        m_stateMachine.register(STATE_IDLE, StateMachine.ON_ENTER, () =>
        {
            ec.UpdateDisplay();
        });

        // Ticks only arrive through FixedUpdate in attack mode, and even then the search is
        // skipped at the peaceful home or while upgrading.
        m_stateMachine.register(STATE_IDLE, StateMachine.ON_TICK, () =>
        {
            if (!Main.GetInstance().IsAtPeacefulHome() && !ec.IsUpgrading())
            {
                SearchForEnemy();
            }
        });

        // FireTrap runs once per entry into fire. Neither fire nor spent registers a tick handler,
        // so the code here leaves the trap in them until RearmTrap, LoadObject or Reset picks
        // another state.
        m_stateMachine.register(STATE_FIRE, StateMachine.ON_ENTER, () =>
        {
            FireTrap();
            ec.display.Show();
            ec.UpdateDisplay();
        });

        m_stateMachine.register(STATE_SPENT, StateMachine.ON_ENTER, () =>
        {
            ec.display.Show();
            ec.UpdateDisplay();
        });
    }

    /// <summary>
    /// Builds a display state from level and trap state, e.g. level 3 spent gives "level_3_sprung"
    /// and level 3 fired gives "level_3_fire"; both suffixes cannot apply together since each test
    /// matches a different nextState. If the display lacks that state, the current one is kept.
    /// </summary>
    public void UpdateDisplay()
    {
        int level = ec.GetLevel();
        string displayStateName = "level_" + level;

        if (ec.IsTrapSpent())
        {
            displayStateName += "_sprung";
        }

        if (ec.IsTrapFired())
        {
            displayStateName += "_fire";
        }

        if (m_display.HasState(displayStateName))
        {
            m_display.changeState(displayStateName, false, true);
        }
    }

    /// <summary>
    /// Scales the range circle by range divided by 3.5, so a range of 7 gives a scale of 2. Outside
    /// the peaceful home the trap is hidden until the fire or spent enter handler shows it.
    /// </summary>
    public void OnAddedToSimulation()
    {
        m_shouldSlow = false;
        m_shouldDamageReduction = false;

        m_rangeRadiusGraphic.transform.localScale = new Vector3(GetRange()/3.5f, GetRange()/3.5f, 1);

        if (Main.GetInstance().IsAtPeacefulHome())
        {
            ec.display.Show();
        }
        else
        {
            ec.display.Hide();
        }
    }

    public bool CanBeSelected() { return true; }

    /// <summary>
    /// The circle grows from 0.1 to its full scale over 0.25 seconds. The first selection of a
    /// spent trap starts the "trap_rearm" rail once; raising the stat to 1 and saving keeps it from
    /// running again.
    /// </summary>
    public void Select()
    {
        m_rangeRadiusGraphic.transform.localScale = new Vector3(0.1f, 0.1f, 1);
        HOTween.To(m_rangeRadiusGraphic.transform, 0.25f, new TweenParms().Prop("localScale", 
            new Vector3(GetRange()/3.5f, GetRange()/3.5f, 1)));

        m_rangeRadiusGraphic.SetActive(true);

        if (IsTrapSpent() && ec.pm.GetTotalStat(TagEnum.STAT_FTUE_TRAP_REARM) < 1)
        {
            RailsMgr.Instance.Go("trap_rearm", true);
            ec.pm.SimAdd(TagEnum.STAT_FTUE_TRAP_REARM, 1);
            Main.GetInstance().SavePlayerModel();
        }
    }

    public void Unselect()
    {
        m_rangeRadiusGraphic.SetActive(false);
    }

    /// <summary>
    /// Outside attack mode the state machine does not tick, so no enemy search happens.
    /// </summary>
    public void FixedUpdate()
    {
        if (ec.IsInAttackMode())
            m_stateMachine.Tick();
    }

    /// <summary>
    /// Sums the trap's own area damage with the damage reported by each defender it spawned since
    /// the last Reset.
    /// </summary>
    public float GetTotalDamageDealt()
    {
        float total = m_totalDamageDealt;

        foreach (EntityController spawnedEnt in m_spawnedDefenders)
        {
            total += spawnedEnt.GetTotalDamageDealt();
        }

        return total;
    }

    /// <summary>
    /// The analytics event records totals read before the cost is subtracted. Requesting idle
    /// before ec.UpdateDisplay makes the display drop the spent suffix at once, and the entity is
    /// then updated and the player state saved.
    /// </summary>
    public void RearmTrap()
    {
        int totalAmount = ec.pm.GetTotalStat(ec.GetRearmKey());
        int totalMaxAmount = ec.pm.GetTotalMaxStat(ec.GetRearmKey());
        Analytics.Platform.SpendEvent("rearm", "trap", string.Empty, ec.GetRearmKey(), ec.GetRearmCost(), Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), 1, totalAmount, totalMaxAmount, null);

        ec.pm.SimSubtract(ec.GetRearmKey(), ec.GetRearmCost());

        m_stateMachine.nextState = STATE_IDLE;
        ec.UpdateDisplay();

        Main.GetInstance().UpdateEntity(ec);
        Main.GetInstance().SavePlayerState();
    }

    /// <summary>
    /// Rearms every trap in the tag query that is spent, not just this one; each rearm's
    /// SavePlayerState call happens inside the DeferSavePlayerStateObject scope, which is disposed
    /// when the loop ends.
    /// </summary>
    public void RearmAllTraps()
    {
        IList<EntityController> traps = Main.GetInstance().tagQuery.Get(TagEnum.trap);

        using (new DeferSavePlayerStateObject())
        {
            foreach (EntityController trap in traps)
            {
                if (trap.IsTrapSpent())
                {
                    trap.RearmTrap();
                }
            }
        }
    }

    /// <summary>
    /// Because this reads nextState, it becomes true as soon as the search requests fire.
    /// </summary>
    public bool IsTrapFired()
    {
        return m_stateMachine.nextState == STATE_FIRE;
    }

    public bool IsTrapSpent()
    {
        return m_stateMachine.nextState == STATE_SPENT;
    }

    /// <summary>
    /// Adds nothing while upgrading or at level 0. Costs of all spent traps are summed under this
    /// trap's rearm key, which is the same global key for every trap; e.g. three spent traps
    /// costing 50 each give one action costing 150.
    /// </summary>
    public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
    {
        if (ec.IsUpgrading() || ec.GetLevel() == 0) { return; }

        IList<EntityController> traps = Main.GetInstance().tagQuery.Get(TagEnum.trap);

        // figure out how many spent traps there are
        int rearmCostTotal = 0;
        int spentTrapCount = 0;

        foreach (EntityController trap in traps)
        {
            if (trap.IsTrapSpent())
            {
                rearmCostTotal += trap.GetRearmCost();
                spentTrapCount++;
            }
        }

        if (spentTrapCount > 0)
        {
            ActionIconData actionData = new ActionIconData();
            actionData.id = "action_rearm_all";
            actionData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_rearm_all"); 
            actionData.cost = rearmCostTotal;
            actionData.costType = ec.GetRearmKey();
            actionData.icon = "rearmall";

            // The total is captured when the list is filled. If the player holds 100 of the
            // resource against 150, the missing 50 opens a buy popup that calls RearmAllTraps
            // afterwards; otherwise it rearms straight away.
            actionData.action = () =>
            {
                // get the missing amount needed
                int missingAmount = rearmCostTotal - ec.pm.GetTotalStat(ec.GetRearmKey());
                if (missingAmount > 0)
                {
                    WinMgr.GetInstance().ShowResourceBuyPopup(missingAmount, ec.GetRearmKey(), "trap", "rearm_all_traps",0, RearmAllTraps);
                }
                else
                {
                    RearmAllTraps();
                }
            };

            actionIconDataList.Add(actionData);
        }
    }

    /// <summary>
    /// Converts the trap's position to a world cell and asks for player troops within range. The
    /// first one that is not the trap, still carries the player_troop tag and is alive becomes the
    /// target, and fire is requested. If none qualifies the trap stays idle and searches again next
    /// tick.
    /// </summary>
    private void SearchForEnemy()
    {
        UnityEngine.Vector3 pos = ec.isobody.position;
        m_world = Main.GetInstance().GetWorld();
        int localX = m_world.GamePosToWorldPosX(pos);
        int localY = m_world.GamePosToWorldPosY(pos);

        m_tempList = m_world.GetUnitsInAreaOfType(localX, localY, GetRange(), TagEnum.player_troop);
        m_world.ReleaseLastList();

        foreach (EntityController ent in m_tempList)
        {
            if (ent != ec.gameObject && ent.GetTagComponent().HasTag(TagEnum.player_troop) && !Util.IsDead(ent))
            {
                m_currentTarget = ent;
                m_stateMachine.nextState = STATE_FIRE;

                break;
            }
        }
    }

    /// <summary>
    /// The target check uses the object's bool conversion. Effects run in a fixed order, ambush,
    /// damage, slow, then damage reduction, each only when its stat is positive. The entity update
    /// for live attacks on a real person happens even without a target.
    /// </summary>
    private void FireTrap()
    {
        if (m_currentTarget)
        {
            AudioMgr.Play(ec.entityId, AudioClipAction.Activate);

            if (GetAmbush() > 0)
            {
                DoAmbush();
            }

            if (GetDamage() > 0)
            {
                DoDamage();
            }

            if (GetSlow() > 0)
            {
                DoSlow();
            }

            if (GetDamageReduction() > 0)
            {
                DoDamageReduction();
            }

            BubbleText.Fire(ec.GetDisplayName() + "!", ec);
        }
        if (Main.GetInstance().IsAttackingRealPerson() && !Main.GetInstance().IsInReplay())
        {
            Main.GetInstance().UpdateEntity(ec);
        }
    }

    /// <summary>
    /// Hits every player troop in range at the moment of firing, not only the chosen target. Damage
    /// is counted as the drop in clamped health, e.g. if clamped health falls from 30 to 0 under a
    /// 50 hit, 30 is added, so overkill is not counted.
    /// </summary>
    private void DoDamage()
    {
        UnityEngine.Vector3 pos = ec.isobody.position;
        m_world = Main.GetInstance().GetWorld();
        int localX = m_world.GamePosToWorldPosX(pos);
        int localY = m_world.GamePosToWorldPosY(pos);

        m_tempList = m_world.GetUnitsInAreaOfType(localX, localY, GetRange(), TagEnum.player_troop);
        m_world.ReleaseLastList();

        foreach (EntityController ent in m_tempList)
        {
            float clampedHealth = ent.GetClampedHealth();
            ent.UpdateHealth(-GetDamage());

            m_totalDamageDealt += clampedHealth - ent.GetClampedHealth();
        }

        Main.GetInstance().ParticleGroundExplosion(IsoTransform.iso2Screen(pos), GetRange());
    }

    /// <summary>
    /// Spawns one defender per point of the ambush stat, which is re-read on each loop pass.
    /// </summary>
    private void DoAmbush()
    {
        for (int i = 0; i < GetAmbush(); i++)
        {
            SpawnDefender();
        }
    }

    /// <summary>
    /// Only raises the flag; the slowing itself is left to whatever reads ShouldSlow.
    /// </summary>
    private void DoSlow()
    {
        m_shouldSlow = true;
    }

    private void DoDamageReduction()
    {
        m_shouldDamageReduction = true;
    }

    /// <summary>
    /// The defender is owned by the trap's player model, placed at a random point on the edge of
    /// the trap's bounds and given the ambusher level. It is tracked so its damage counts toward
    /// GetTotalDamageDealt.
    /// </summary>
    private void SpawnDefender()
    {
        EntityController defender = 
            GameObjectFactory.CreateEntityByConfig(Config().defenderType, ec.pm);

        defender.ForcePosition(
            Util.GetRandomOnBoundsEdgeForBattle(ec.isobody.GetBounds(), false));
        defender.SetLevel(GetAmbusherLevel());
        defender.SetAttackMode(true);
        Main.GetInstance().battleMgr.RecordDefenderCreation();

        Main.GetInstance().AddToSimulation(defender);

        m_spawnedDefenders.Add(defender);
    }

    /// <summary>
    /// Adds one row per positive stat, with ambush adding two, for the defender type and the count.
    /// Current equals max in every row, and slow and damage reduction titles carry a percent sign.
    /// </summary>
    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
        if (GetDamage() > 0)
        {
            InfoBarData damageData = new InfoBarData();
            damageData.current = GetDamage();
            damageData.max = GetDamage();
            damageData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_damage");
            damageData.title = NumericFormatter.ToDelimitedString(GetDamage());
            damageData.spriteId = "icon_action_damage";
            infoBarDataList.Add(damageData);
        }

        if (GetAmbush() > 0)
        {
            InfoBarData ambusherData = new InfoBarData();
            ambusherData.current = 1;
            ambusherData.max = 1;
            ambusherData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_ambush_type");
            ambusherData.title = TroopConfig.GetDisplayName(Config().defenderType, ec.GetNation(), GetAmbusherLevel());
            ambusherData.spriteId = "icon_action_ambush_type";
            infoBarDataList.Add(ambusherData);

            InfoBarData ambushData = new InfoBarData();
            ambushData.current = 1;
            ambushData.max = 1;
            ambushData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_num_ambush");
            ambushData.title = NumericFormatter.ToDelimitedString(GetAmbush());
            ambushData.spriteId = "icon_action_num_ambush";
            infoBarDataList.Add(ambushData);
        }

        if (GetSlow() > 0)
        {
            InfoBarData slowData = new InfoBarData();
            slowData.current = 1;
            slowData.max = 1;
            slowData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_slows");
            slowData.title = NumericFormatter.ToDelimitedString(GetSlow()) + "%";
            slowData.spriteId = "icon_action_slows";
            infoBarDataList.Add(slowData);
        }

        if (GetDamageReduction() > 0)
        {
            InfoBarData drData = new InfoBarData();
            drData.current = GetDamageReduction();
            drData.max = GetDamageReduction();
            drData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_damage_reduction");
            drData.title = NumericFormatter.ToDelimitedString(GetDamageReduction()) + "%";
            drData.spriteId = "icon_action_damage";
            infoBarDataList.Add(drData);
        }
    }

    /// <summary>
    /// Same rows as FillInfoBarDataList, but max comes from the max-level amount, and changedAmount
    /// is set only when the next-level amount is positive.
    /// </summary>
    public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
    {
        if (GetDamage() > 0)
        {
            int curr = GetDamage();
            int next = ec.GetNextLevelAmount(TagEnum.DAMAGE);
            int max = ec.GetMaxLevelAmount(TagEnum.DAMAGE);
            InfoBarData damageData = new InfoBarData();
            damageData.current = curr;
            damageData.max = max;
            damageData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_damage");
            damageData.title = NumericFormatter.ToDelimitedString(curr);
            if (next > 0)
            {
                damageData.changedAmount = next.ToString();
            }
            damageData.spriteId = "icon_action_damage";
            infoBarDataList.Add(damageData);
        }

        if (GetAmbush() > 0)
        {
            {
                int curr = GetAmbusherLevel();
                // Unlike the other rows, next adds the current level to the next-level amount, so
                // changedAmount names the troop at an absolute level; e.g. level 2 plus 1 shows
                // the level 3 troop's name.
                int next = curr + ec.GetNextLevelAmount(TagEnum.DEFENDER_LEVEL);
                int max = ec.GetMaxLevelAmount(TagEnum.DEFENDER_LEVEL);
                InfoBarData ambusherData = new InfoBarData();
                ambusherData.current = curr;
                ambusherData.max = max;
                ambusherData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_ambush_type");
                ambusherData.title = TroopConfig.GetDisplayName(Config().defenderType, ec.GetNation(), curr);
                if (next > 0)
                {
                    ambusherData.negativeChange = 1;
                    ambusherData.changedAmount = TroopConfig.GetDisplayName(Config().defenderType, ec.GetNation(), next);
                }
                ambusherData.spriteId = "icon_action_ambush_type";
                infoBarDataList.Add(ambusherData);
            }

            {
                int curr = GetAmbush();
                int next = ec.GetNextLevelAmount(TagEnum.AMBUSH);
                int max = ec.GetMaxLevelAmount(TagEnum.AMBUSH);
                InfoBarData ambushData = new InfoBarData();
                ambushData.current = curr;
                ambushData.max = max;
                ambushData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_num_ambush");
                ambushData.title = curr.ToString();
                if (next > 0)
                {
                    ambushData.changedAmount = next.ToString();
                }
                ambushData.spriteId = "icon_action_num_ambush";
                infoBarDataList.Add(ambushData);
            }
        }

        if (GetSlow() > 0)
        {
            int curr = GetSlow();
            int next = ec.GetNextLevelAmount(TagEnum.SLOW);
            int max = ec.GetMaxLevelAmount(TagEnum.SLOW);
            InfoBarData slowData = new InfoBarData();
            slowData.current = curr;
            slowData.max = max;
            slowData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_slows");
            slowData.title = NumericFormatter.ToDelimitedString(curr);
            if (next > 0)
            {
                slowData.changedAmount = next.ToString() + "%";
            }
            slowData.spriteId = "icon_action_slows";
            infoBarDataList.Add(slowData);
        }

        if (GetDamageReduction() > 0)
        {
            int curr = GetDamageReduction();
            int next = ec.GetNextLevelAmount(TagEnum.DAMAGE_REDUCTION);
            int max = ec.GetMaxLevelAmount(TagEnum.DAMAGE_REDUCTION);
            InfoBarData drData = new InfoBarData();
            drData.current = curr;
            drData.max = max;
            drData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_damage_reduction");
            drData.title = NumericFormatter.ToDelimitedString(curr);
            if (next > 0)
            {
                drData.changedAmount = next.ToString() + "%";
            }
            drData.spriteId = "icon_action_damage";
            infoBarDataList.Add(drData);
        }
    }

    /// <summary>
    /// Every stat getter reads an int from the entity's stats, keyed by tag.
    /// </summary>
    private int GetDamage()
    {
        return m_stats.Get(TagEnum.DAMAGE);
    }

    public int GetRange()
    {
        return m_stats.Get(TagEnum.RANGE);
    }

    private int GetAmbush()
    {
        return m_stats.Get(TagEnum.AMBUSH);
    }

    private int GetAmbusherLevel()
    {
        return m_stats.Get(TagEnum.DEFENDER_LEVEL);
    }

    public int GetSlow()
    {
        return m_stats.Get(TagEnum.SLOW);
    }

    public int GetDamageReduction()
    {
        return m_stats.Get(TagEnum.DAMAGE_REDUCTION);
    }

    public bool ShouldSlow()
    {
        return m_shouldSlow;
    }

    public bool ShouldDamageReduction()
    {
        return m_shouldDamageReduction;
    }

    public int GetRearmCost()
    {
        return m_stats.Get(TagEnum.REARM_AMOUNT);
    }

    public TagEnum GetRearmKey()
    {
        return GlobalVars.TrapRearmCostKey;
    }

    /// <summary>
    /// Only the state is saved, and a fired trap is written as spent. A reload therefore restores
    /// it spent instead of running the fire enter handler, and FireTrap, again.
    /// </summary>
    public object GetSaveObject()
    {
        Dictionary<string, object> objDict = new Dictionary<string, object>();
        objDict["nextState"] = m_stateMachine.nextState;

        if (IsTrapFired())
        {
            objDict["nextState"] = STATE_SPENT; //rewind trap to before fired
        }
        
        return objDict;
    }

    /// <summary>
    /// The "empty" value is read as idle. If obj is not a string-keyed dictionary, or lacks a
    /// string "nextState", the lookup or cast throws.
    /// </summary>
    public void LoadObject(object obj)
    {
        Dictionary<string, object> objDict = obj as Dictionary<string, object>;

        m_stateMachine.nextState = (string)objDict["nextState"];

        if (m_stateMachine.nextState == "empty")
        {
            m_stateMachine.nextState = STATE_IDLE;
        }

        m_stateMachine.ReenterCurrentState();
    }

    private EntityController ec;
    /// <summary>
    /// Set by SearchForEnemy and read by FireTrap; it is not cleared by Reset.
    /// </summary>
    private EntityController m_currentTarget;
    private GameObject m_rangeRadiusGraphic;
    private Display m_display;
    private StatsHelper2 m_stats;
    private StateMachine m_stateMachine;
    private bool m_shouldSlow;
    private bool m_shouldDamageReduction;
    private World m_world;
    /// <summary>
    /// Replaced by each area query in SearchForEnemy and DoDamage.
    /// </summary>
    private List<EntityController> m_tempList;
    private List<EntityController> m_spawnedDefenders;
    private float m_totalDamageDealt;
    private XmlNode m_config;
}
