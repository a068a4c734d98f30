/*
 * Spawns the player's donated troops as defenders around this entity once an enemy comes within
 * aggro range. A small state machine does the work. The search state scans receivers each tick.
 * The spawn state waits out the configured initial delay and then starts a coroutine that creates
 * the defenders one at a time. The inactive state has no tick handler, so the helper does nothing
 * further until Reset puts it back into search. InitOnceOnCreateNew has to run before Reset or
 * FixedUpdate, because it creates the state machine. Lockdown pauses both the search and the
 * spawn-delay timer.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class DonatedDefendersHelper
{
    private static string STATE_SEARCH_FOR_ENEMY = "search_for_enemy";
    private static string STATE_SPAWN_DEFENDER = "spawn_defender";
    private static string STATE_INACTIVE = "inactive";

    /// <summary>
    /// Every defender created by the coroutine; GetTotalDamageDealt sums over this list, and Reset
    /// clears it.
    /// </summary>
    private List<EntityController> m_spawnedDefenders = new List<EntityController>();
    private EntityController ec;
    private StateMachine m_stateMachine;

    public bool init;

    /// <summary>
    /// Seconds spent in the spawn state outside lockdown. The spawn state's enter handler sets it
    /// back to zero.
    /// </summary>
    private double m_spawnCooldownTimeElapsed;
    private List<EntityController> m_tempList;
    /// <summary>
    /// Raised during a search; because the search runs in one call, the flag is set and cleared
    /// within that same call.
    /// </summary>
    private bool m_lookingForEnemy;
    private StatsHelper2 m_stats;

    private bool m_lockdown;
    private double m_durationLockdown;
    private double m_lockdownTimeElapsed;

    /// <summary>
    /// Working copy of the donated troops that the coroutine takes from the front of, so the
    /// player's own list is left unchanged.
    /// </summary>
    private List<TroopModel> m_defenders;

    public DonatedDefendersHelper(EntityController ec)
    {
        this.ec = ec;
        m_stats = ec.GetStats();
    }

    public void Reset()
    {
        m_stats.Reset();
        m_lookingForEnemy = false;
        m_lockdown = false;
        // Both states are set to search so the next Tick starts scanning again, even after the
        // helper went inactive.
        m_stateMachine.nextState = STATE_SEARCH_FOR_ENEMY;
        m_stateMachine.currentState = STATE_SEARCH_FOR_ENEMY;
        m_spawnedDefenders.Clear();
    }

    public bool IsLockdown()
    {
        return m_lockdown;
    }

    public void SetLockdown(bool onoff, double duration)
    {
        if (onoff)
        {
            m_durationLockdown = duration;
            m_lockdownTimeElapsed = 0;
        }
        m_lockdown = onoff;
    }

    private bool IsInactive()
    {
        // Pending and current states are both checked, so the inactive request is not written
        // again while a change to it is still waiting.
        return m_stateMachine.currentState == STATE_INACTIVE || m_stateMachine.nextState == STATE_INACTIVE;
    }

    public void FixedUpdate()
    {
        if (Main.GetInstance().IsAtPeacefulHome()) return;
        // Nothing runs, not even the lockdown timer, when there are no donated troops.
        if (ec.GetDonatedTroops().Count < 1) return;

        bool isDead = ec.IsDead();
        // Death or an upgrade sends the machine to inactive, and it stays there until Reset.
        if (isDead || ec.IsUpgrading())
        {
            if (!IsInactive())
            {
                m_stateMachine.nextState = STATE_INACTIVE;
            }
        }

        if(m_lockdown)
        {
            // Lockdown uses its own elapsed counter, set to zero in SetLockdown, and the spawn
            // delay is frozen while it lasts.
            m_lockdownTimeElapsed += Time.fixedDeltaTime;
            if(m_lockdownTimeElapsed >= m_durationLockdown)
            {
                m_lockdown = false;
            }
        }
        else
        {
            m_spawnCooldownTimeElapsed += Time.fixedDeltaTime;
        }
        
        m_stateMachine.Tick();
    }

    public float GetTotalDamageDealt()
    {
        float totalDamage = 0;

        foreach(EntityController tempspawnedNioner in m_spawnedDefenders)
        {
            totalDamage += tempspawnedNioner.GetTotalDamageDealt();
        }

        return totalDamage;
    }

    private void LookForEnemy()
    {
        if (m_lookingForEnemy) return; //previous search is still running

        _LookForEnemy();
    }

    private void _LookForEnemy()
    {
        bool rangeCheckPass = false;

        m_lookingForEnemy = true;
        m_tempList = Main.GetInstance().aoeManager.GetReceiversInRange(ec);

        foreach (EntityController tempReceiver in m_tempList)
        {
            // Receivers tagged defender and dead receivers are skipped. The first remaining one
            // within GetRange ends the scan.
            if (tempReceiver != this.ec.gameObject
                && !tempReceiver.GetTagComponent().HasTag(TagEnum.defender)
                && !Util.IsDead(tempReceiver))
            {
                float distance = Vector3.Distance(ec.isobody.position, tempReceiver.isobody.position);
                // The distance is measured between body positions, so it is compared against
                // GetRange, which already includes the attack bounds' half-width.
                if (distance <= GetRange())
                {
                    rangeCheckPass = true;
                    break;
                }
            }
        }

        if(rangeCheckPass)
        {
            // Finding any enemy moves the machine to the spawn state. Otherwise it stays in search
            // and scans again on the next tick.
            m_stateMachine.nextState = STATE_SPAWN_DEFENDER;
        }
        m_lookingForEnemy = false;
    }

    public void OnAddedToSimulation()
    {
        Main.GetInstance().aoeManager.RegisterAoeSource(ec, AoeManager.PossibleTargets.PlayerTroop, 0, GetRange());
    }

    public void InitOnceOnCreateNew()
    {
        m_stateMachine = new StateMachine();

        m_stateMachine.register(STATE_SEARCH_FOR_ENEMY, StateMachine.ON_TICK, () =>
        {
            bool isDead = ec.IsDead();
            if (isDead || ec.IsUpgrading())
            {
                m_stateMachine.nextState = STATE_INACTIVE;
            }
            else
            {
                // Under lockdown the search is skipped, so no spawn can begin.
                if(m_lockdown)
                {
                    return;
                }
                if (!m_lookingForEnemy)
                {
                    LookForEnemy();
                }
            }
        });

        m_stateMachine.register(STATE_SPAWN_DEFENDER, StateMachine.ON_ENTER, () =>
        {
            // Entering the spawn state restarts the delay clock, so initialDelay is counted from
            // the moment the enemy was seen.
            m_spawnCooldownTimeElapsed = 0;
        });

        m_stateMachine.register(STATE_SPAWN_DEFENDER, StateMachine.ON_TICK, () =>
        {
            SpawnTick();
        });

        m_stateMachine.register(STATE_INACTIVE, StateMachine.ON_ENTER, () =>
        {
        });
    }

    public DonatedDefendersHelperConfig Config()
    {
        return ec.c.donatedDefendersHelperConfig;
    }

    private void SpawnTick()
    {
        bool isDead = ec.IsDead();
        if (isDead || ec.IsUpgrading())
        {
            m_stateMachine.nextState = STATE_INACTIVE;
            return;
        }

        // Example: with initialDelay 1.0 and fixed steps of 0.02 seconds, defenders spawn on about
        // the 50th unlocked step after entering the spawn state.
        double spawnDelay = Config().initialDelay;
        if (m_spawnCooldownTimeElapsed >= spawnDelay)
        {
            if (CanCreateDefenders())
            {
                SpawnDefenders();
                // Going inactive right after spawning means each activation spawns the donated
                // troops only once.
                m_stateMachine.nextState = STATE_INACTIVE;
            }
        }
    }
    
    private bool CanCreateDefenders()
    {
        return !m_lockdown;
    }

    private void SpawnDefenders()
    {
        PopulateDefenders();
        Main.GetInstance().StartCoroutine(CreateDefenders());
    }

    private void PopulateDefenders()
    {
        if(m_defenders == null)
        {
            m_defenders = new List<TroopModel>();
        }
        else
        {
            m_defenders.Clear();
        }

        foreach(TroopModel tempModel in ec.pm.GetDonatedTroops())
        {
            m_defenders.Add(tempModel);
        }
    }

    /// <summary>
    /// Builds one defender per loop from the front of the copied list. It waits on fixed updates
    /// until the defender is in the simulation, and only then removes that entry and moves on to
    /// the next.
    /// </summary>
    private IEnumerator CreateDefenders()
    {
        while (m_defenders.Count > 0)
        {
            TroopModel model = m_defenders[0];
            EntityController defender = GameObjectFactory.CreateEntityByConfig(model.troopType, ec.pm);
            defender.OverrideNation(model.nation);
            defender.SetLevel(model.level);
            defender.SetAttackMode(true);

            //generate random location
            Bounds bnds = ec.isobody.GetBounds();
            // Expand with a negative amount shrinks the bounds by 0.5 on each axis, so spawn
            // points sit slightly inside this entity's footprint edge.
            bnds.Expand(-0.5f);
            defender.ForcePosition(Util.GetRandomOnBoundsEdgeForBattle(bnds));

            defender.display.DoWarpInTween();
            // The tags mark the troop as an attackable donated defender. The tags removed below
            // take away retargeting, charge, empower and rally behaviour.
            defender.GetTagComponent().AddTag(TagEnum.defender);
            defender.GetTagComponent().AddTag(TagEnum.attackable);
            defender.GetTagComponent().AddTag(TagEnum.donated_troop);

            if(defender.GetTagComponent().HasTag(TagEnum.retarget_to_attacking_defender)) {
                defender.GetTagComponent().RemoveTag(TagEnum.retarget_to_attacking_defender);
            }

            if(defender.GetTagComponent().HasTag(TagEnum.can_charge)) {
                defender.GetTagComponent().RemoveTag(TagEnum.can_charge);
            }

            if(defender.GetTagComponent().HasTag(TagEnum.can_empower)) {
                defender.GetTagComponent().RemoveTag(TagEnum.can_empower);
            }

            if(defender.GetTagComponent().HasTag(TagEnum.rally_speed_high)) {
                defender.GetTagComponent().RemoveTag(TagEnum.rally_speed_high);
            }

            if(defender.GetTagComponent().HasTag(TagEnum.rally_speed_low)) {
                defender.GetTagComponent().RemoveTag(TagEnum.rally_speed_low);
            }

            if(defender.GetTagComponent().HasTag(TagEnum.can_rally)) {
                defender.GetTagComponent().RemoveTag(TagEnum.can_rally);
            }

            Main.GetInstance().AddToSimulation(defender);
            m_spawnedDefenders.Add(defender);
            // The battle manager is told about each defender as it is created.
            Main.GetInstance().battleMgr.RecordDefenderCreation();

            while (!defender.InSimulation)
            {
                yield return new WaitForFixedUpdate();
            }
            if(m_defenders.Count > 0) {
                m_defenders.RemoveAt(0);
            } else {
                DBG.Log("Donated Defender Helper tried to remove an element from an empty list.", DBG.LogSeverity.ERROR);
                break;
            }
        }
    }

    public int GetRange()
    {
        Bounds attackBounds = ec.GetAttackBounds();
        // Integer range: for example, aggroRange 5 with extents.x 1.2 gives 5 + 2 = 7.
        return Config().aggroRange + (int)System.Math.Ceiling(attackBounds.extents.x);
    }
}
