/*
 * Drives a troop entity that seeks out wounded allies, moves to the best one and uses its attack
 * helper on it while that ally is damaged and in range. A coroutine, started when the troop joins
 * a non-peaceful simulation, rescans allies and publishes the best candidate into a field; each
 * fixed tick FixedUpdate_Healer reads that field, retargets, paths and switches between walk and
 * idle animations. Rallying overrides all of this until the waypointer reports its final
 * destination. For defenders, waypoints on gate cells are recorded in a gate list that is cleared
 * on death, repathing or reset. Movement speed is derived from tech, quick march and slow traps,
 * then cached for two seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class SupplyWagonTroopAI : TroopAI
{
    /// <summary>
    /// Seconds left before the cached speed expires; UpdateSpeed counts it down and GetSpeed puts
    /// it back to 2 on each recompute.
    /// </summary>
    private float m_cachedSpeedInvalidationCooldown = 2f;

    /// <summary>
    /// ec is read from troop, so troop must not be null, and it must be set before InitPathingStuff
    /// because both pathing helpers are built around it.
    /// </summary>
    public SupplyWagonTroopAI(TroopHelper troop, TroopAttackHelper attackHelper)
        : base()
    {
        this.troop = troop;
        this.ec = this.troop.ec;
        this.attackHelper = attackHelper;
        InitPathingStuff();
    }

    public override bool IsRallying()
    {
        return m_isRallying;
    }

    /// <summary>
    /// At a peaceful home no search coroutine starts, so m_bestHealingCandidate stays null and
    /// FixedUpdate_Healer does nothing beyond rallying. Blessing effects play only for the
    /// attacker's own troops during an attack or replay.
    /// </summary>
    public override void OnAddedToSimulation()
    {
        m_pathHelper.Start(ec, troop.evaluator);
        if (Main.GetInstance().IsInAttackState() || Main.GetInstance().IsInReplay())
        {
            if (ec.pm == Main.GetInstance().battleMgr.GetAttackerModel())
            {
                ShowBlessingBuffEffects();
            }
        }
        if (!Main.GetInstance().IsAtPeacefulHome())
        {
            StartSearchingForWoundedTargets();
        }
    }

    private void StartSearchingForWoundedTargets()
    {
        // Stopping any earlier search keeps two coroutines from writing m_bestHealingCandidate if
        // the troop is added again.
        if (m_searchCoroutine != null)
        {
            Main.GetInstance().battleCoroutines.StopCoroutine(m_searchCoroutine);
        }
        m_searchCoroutine = Main.GetInstance().battleCoroutines.StartCoroutine(_StartSearchingForWoundedTargets());
    }

    /// <summary>
    /// Runs until m_isDead is set, yielding after every 10 allies so a large army is scanned over
    /// several fixed steps, then publishes the winner and waits one more step before rescanning.
    /// </summary>
    private IEnumerator _StartSearchingForWoundedTargets()
    {
        int troopSearchPerTick = 10;
        float distanceFactor = 0.2f;
        while (!m_isDead)
        {
            // Defenders look for soldier-tagged entities; every other troop looks for
            // attacker-tagged ones.
            TagEnum targetType = ec.GetTagComponent().HasTag(TagEnum.defender) ? TagEnum.soldier : TagEnum.attacker;
            // The query results are copied into a fresh list, so the foreach walks that list
            // across its yields rather than the query's own collection.
            List<EntityController> friendlyTroops = new List<EntityController>();
            friendlyTroops.AddRange(Main.GetInstance().tagQuery.Get(targetType));
            EntityController bestHealingCandidate = null;
            // Starting at zero means a candidate needs a positive weight; subtracting 0.01 from
            // health below still gives a full-health ally a tiny positive weight, for example
            // 100/100 gives 0.0001.
            float bestHealingWeight = 0f;
            int counter = 0;
            foreach (EntityController friendly in friendlyTroops)
            {
                // Dead entities and entities reporting IsHealer are skipped, but they still count
                // toward the yield counter below.
                if (!friendly.IsDead() && !friendly.IsHealer())
                {
                    float percentLeft = (friendly.GetHealth() - 1f / 100f) / friendly.GetMaxHealth();
                    float percentMissing = (1f - percentLeft);
                    // Squared distance, so the weight drops with the square of how far away the
                    // ally is.
                    float distance = Vector3.SqrMagnitude(friendly.isobody.position - ec.isobody.position);
                    // Example: ally at 50/100 health, 5 units away, gives 0.5001 / (1 + 25 * 0.2)
                    // ≈ 0.083; ally at 80/100, 1 unit away, gives 0.2001 / 1.2 ≈ 0.167, so the
                    // nearer, less hurt ally wins.
                    float healingWeight = percentMissing / (1f + distance * distanceFactor);
                    if (healingWeight > bestHealingWeight)
                    {
                        bestHealingWeight = healingWeight;
                        bestHealingCandidate = friendly;
                    }
                }
                if ((++counter % troopSearchPerTick) == 0)
                {
                    yield return new WaitForFixedUpdate();
                }
            }
            // Null when no ally qualified, which makes FixedUpdate_Healer return early.
            m_bestHealingCandidate = bestHealingCandidate;
            yield return new WaitForFixedUpdate();
        }
    }

    /**
    * Shows buff effects that became effective after we arrived to the battlefield
    */
    public override void ShowBlessingBuffEffects()
    {
        // Runs on Main's own coroutine runner, not battleCoroutines, and shows one effect per
        // active blessing, 0.75 s apart.
        Main.GetInstance().StartCoroutine(_ShowBlessingBuffEffects());
    }

    public override void AttackType(TagEnum type)
    {
    }

    private IEnumerator _ShowBlessingBuffEffects()
    {
        foreach (TagEnum activeBlessing in Main.GetInstance().battleMgr.GetAttackerModel().GetActiveTroopAttackBlessingBuffs())
        {
            Util.ShowBuffEffect(ec, activeBlessing);
            yield return new WaitForSeconds(.75f);
        }
    }

    private void SetCurrentTarget(EntityController target)
    {
        SetCurrentTarget(target, () =>
        {

        });
    }

    /// <summary>
    /// Records where the target stood and the unit direction from this troop to it at selection
    /// time; target must not be null.
    /// </summary>
    private void SetCurrentTarget(EntityController target, System.Action OnComplete)
    {
        // A dead target resets the whole AI instead of approaching it; the search coroutine keeps
        // running and picks the next ally.
        if (target.IsDead())
        {
            Reset();
            return;
        }
        m_currentTarget = target;
        // Old waypoints are dropped so the troop does not keep walking the previous path while the
        // new one is queued.
        m_waypointer.ClearWaypoints();
        m_targetStartingLocation = target.isobody.position;
        m_targetStartingDirection = m_targetStartingLocation - ec.isobody.position;
        m_targetStartingDirection.Normalize();
        ApproachTarget(m_currentTarget, OnComplete);
    }

    public override void OnKnockbackWakeup()
    {
        // Re-paths only when still attacking a living target that has moved out of attack radius;
        // clearing m_isMoving makes the next tick restart the walk or idle animation.
        if (m_isAttacking && m_currentTarget != null
            && !m_currentTarget.IsDead()
            && !Util.AttackerRangeCheck(m_currentTarget, ec, troop.attackRadius))
        {
            ApproachTarget(m_currentTarget, () =>
            {
            });
        }
        m_isMoving = false;
    }

    private void _Rally()
    {
        // While this flag is set, FixedUpdate_Healer only follows the rally path and skips
        // healing.
        m_isRallying = true;
        m_waypointer.ClearWaypoints();
        ec.SetNearestBuilding(null);
        if (m_isAttacking)
        {
            m_isAttacking = false;
        }
    }

    public override void Rally(Vector3 target)
    {
        // Clearing the target means that once the rally ends, FixedUpdate_Healer sees it differ
        // from the published candidate and paths back to that ally.
        m_currentTarget = null;
        _Rally();
        PathTo(target);
    }

    public override void Rally(EntityController target, System.Action OnComplete)
    {
        Rally(target.isobody.position);
        // Called right after the path is queued, not when the troop arrives.
        OnComplete();
    }

    public override bool IsAttacking(TagEnum tag)
    {
        if (m_currentTarget != null && m_currentTarget.HasTag(tag))
        {
            return true;
        }
        return false;
    }

    public override void SetAttackTarget(EntityController target)
    {
    }

    public override void OnDeath()
    {
        // m_isGateOnPath is only left true after a gate entity was added to m_gates, so the list
        // exists here.
        if (ec.HasTag(TagEnum.defender) && m_isGateOnPath)
        {
            foreach (Pair<EntityController, bool> pair in m_gates)
            {
                if (pair.Second && Util.RangeCheck(1f, ec.isobody.position, pair.First.isobody.position))
                {
                    m_isGateOnPath = false;
                    pair.First.OpenGate(false);
                }
            }
            m_gates.Clear();
        }
    }

    private void InitPathingStuff()
    {
        m_waypointer = new WaypointHelper(ec, true);
        m_pathHelper = new PathingHelper(ec, m_waypointer);
        // For defenders, each waypoint on a gate cell is mapped to grid coordinates and the
        // gate_base entity there is recorded with a false flag; if none is found and nothing is
        // recorded yet, the gate flag is withdrawn.
        m_waypointer.OnWaypointAdded = (Vector3 waypoint) =>
        {
            if (ec.HasTag(TagEnum.defender) && Main.GetInstance().CheckWorldCode(waypoint, World.GridCode.Gate))
            {
                World world = Main.GetInstance().GetWorld();
                int worldX = world.GamePosToWorldPosX(waypoint);
                int worldY = world.GamePosToWorldPosY(waypoint);
                m_isGateOnPath = true;
                EntityController gate = world.GetEntityWithTag(worldX, worldY, TagEnum.gate_base);
                if (gate != null)
                {
                    if (m_gates == null)
                    {
                        m_gates = new List<Pair<EntityController, bool>>();
                    }
                    m_gates.Add(new Pair<EntityController, bool>(gate, false));
                }
                else if (m_gates == null
                    || m_gates.Count <= 0)
                {
                    m_isGateOnPath = false;
                }
            }
        };
    }

    public override bool IsDead()
    {
        // At a peaceful home the troop always reports itself alive, whatever m_isDead holds.
        if (Main.GetInstance().IsAtPeacefulHome()) {
            return false;
        }
        return m_isDead;
    }

    public override void PathTo(Vector3 location, System.Action OnComplete = null)
    {
        // Target and gate bookkeeping are cleared before queuing, so gate entries from the old
        // path do not carry over to the new one.
        m_currentTarget = null;
        m_isGateOnPath = false;
        if (m_gates != null)
        {
            foreach (Pair<EntityController, bool> pair in m_gates)
            {
                if (pair.Second && Util.RangeCheck(1f, ec.isobody.position, pair.First.isobody.position))
                {
                    m_isGateOnPath = false;
                    pair.First.OpenGate(false);
                }
            }
            m_gates.Clear();
        }
        m_pathHelper.FindPathQueued(ec.isobody.position, location, m_waypointer, () =>
        {
            if (OnComplete != null)
            {
                OnComplete();
            }
        });
    }

    public override void CancelPathing()
    {
        m_pathHelper.Stop();
    }

    public override void ApproachTarget(EntityController go, System.Action OnComplete)
    {
        if(go == null || go.IsDead())
        {
            DBG.Log("Approaching dead or non existint target", DBG.LogSeverity.ERROR);
        }

        // OnComplete is called without a null check, which is why callers in this class pass empty
        // lambdas.
        m_pathHelper.FindPathQueued(ec.isobody.position, go.isobody.position, m_waypointer, () =>
        {
            OnComplete();
        });
    }

    private void UpdateSpeed()
    {
        // With a 0.02 s fixed step, the cache expires after 100 ticks, and GetSpeed then picks up
        // new trap or quick-march effects.
        if (m_cachedSpeedValid && m_cachedSpeedInvalidationCooldown > 0f)
        {
            m_cachedSpeedInvalidationCooldown -= Time.fixedDeltaTime;
            if (m_cachedSpeedInvalidationCooldown <= 0f)
            {
                m_cachedSpeedValid = false;
            }
        }
    }

    private void FixedUpdate_Healer()
    {
        if (IsRallying())
        {
            if (m_waypointer.IsFinalDestinationReached())
            {
                m_isRallying = false;
            }
            else
            {
                if (!m_isMoving)
                {
                    StartMoveAnimation();
                    m_isMoving = true;
                }
                m_waypointer.Update(ec, GetSpeed());
                return;
            }
        }

        if (m_bestHealingCandidate == null)
        {
            return;
        }

        // The range check uses the target held from the previous tick, before any retarget below.
        bool isAttackersTargetInRange = false;
        if (m_currentTarget != null)
        {
            isAttackersTargetInRange = Util.RangeCheck(troop.attackRadius, ec.isobody.position, m_currentTarget);
        }

        // Acts only on a living, damaged target in range. The cooldown is added to rather than
        // set, so overshoot carries: -0.01 plus an attackSpeed of 1 gives 0.99.
        if (attackCooldown <= 0f 
            && m_currentTarget != null
            && !m_currentTarget.IsDead()
            && isAttackersTargetInRange
            && m_currentTarget.GetHealth() < m_currentTarget.GetMaxHealth())
        {
            attackHelper.attackTarget = m_currentTarget;
            attackHelper.Attack();
            attackCooldown += troop.attackSpeed;
        }

        // Each time the search publishes a different ally, a new path toward it is queued.
        if (m_currentTarget != m_bestHealingCandidate) {
            m_currentTarget = m_bestHealingCandidate;
            ApproachTarget(m_currentTarget, () =>
            {
            });
        }

        // The troop stands idle once in range or at the path's end; otherwise it keeps walking at
        // the current speed.
        if (isAttackersTargetInRange
            || m_waypointer.IsFinalDestinationReached())
        {
            if (m_isMoving)
            {
                StartIdleAnimation();
                m_isMoving = false;
            }
        }
        else
        {
            if (!m_isMoving)
            {
                StartMoveAnimation();
                m_isMoving = true;
            }
            m_waypointer.Update(ec, GetSpeed());
        }
    }

    public override void FixedUpdate()
    {
        if (m_isDead)
        {
            return;
        }
        // On the first tick the entity is found dead, the AI marks itself dead, which also ends
        // the search loop, and calls OnDeath once; later ticks return at the first check.
        if (ec.IsDead())
        {
            m_isDead = true;
            ec.OnDeath();
            return;
        }
        // Interrupts and knockback freeze the whole AI, including the attack cooldown and the
        // speed cache timer.
        if (m_interruptTime > 0f)
        {
            m_interruptTime -= Time.fixedDeltaTime;
            return;
        }
        if (troop.IsBeingKnockedBack())
        {
            return;
        }

        // Counting down only while the cooldown is non-negative leaves it just below zero instead
        // of drifting further.
        if (attackCooldown >= 0f)
        {
            attackCooldown -= Time.fixedDeltaTime;
        }

        UpdateSpeed();
        FixedUpdate_Healer();
    }

    private void StartMoveAnimation()
    {
        // A battering ram that has used its skill uses the alternate walk state.
        if (ec.entityId == TagEnum.batteringram && ec.HasUsedBatteringRamSkill())
        {
            ec.ChangeDisplayState(TagEnum.walk2, TagEnum.n);
        }
        else
        {
            ec.ChangeDisplayState(TagEnum.walk, TagEnum.n);
        }
    }

    private void StartIdleAnimation()
    {
        if (ec.entityId == TagEnum.batteringram && ec.HasUsedBatteringRamSkill())
        {
            ec.ChangeDisplayState(TagEnum.idle2, TagEnum.n);
        }
        else
        {
            ec.ChangeDisplayState(TagEnum.idle, TagEnum.n);
        }
    }

    /// <summary>
    /// Does not clear m_bestHealingCandidate or restart the search coroutine, so with
    /// m_currentTarget null the next tick paths straight back to the published candidate.
    /// </summary>
    public override void Reset()
    {
        m_isDead = false;
        m_isMoving = false;
        m_isAttacking = false;
        m_isGateOnPath = false;
        m_cachedSpeedValid = false;
        if (m_gates != null) 
        { 
            m_gates.Clear(); 
        }
        attackCooldown = 0f;
        m_interruptTime = 0f;
        m_currentTarget = null;
        m_isRallying = false;
        m_waypointer.ClearWaypoints();
        ec.ResetNumberOfPathingAttepts();
        ec.ClearNextTarget();
    }

    public override void ShootAtTarget(EntityController target)
    {
    }

    public override void Retarget()
    {
    }

    public override EntityController GetCurrentTarget()
    {
        return m_currentTarget;
    }

    /// <summary>
    /// Example: base speed 2 with a 20 tech bonus gives 2.4, quick march at 1.5 gives 3.6, and a
    /// trap slowing by 50 gives 1.8; the result never falls below 0.1.
    /// </summary>
    private float GetSpeed()
    {
        if (m_cachedSpeedValid)
        {
            return m_cachedSpeed;
        }

        float speed = ec.isobody.speed;
        if (ec.GetTagComponent().HasTag(TagEnum.soldier))
        {
            speed *= ((100f + ec.pm.GetTotalStat(TagEnum.TECH_SOLDIER_SPEED_BONUS)) / 100f);
        }
        if (ec.IsQuickMarch())
        {
            speed *= ec.GetQuickMarchBonus();
        }

        if (ec.GetTagComponent().HasTag(TagEnum.player_troop))
        {
            // Only player_troop entities check slow traps, and only the first trap in range that
            // is slowing applies because of the break.
            IList<EntityController> slowTraps = Main.GetInstance().tagQuery.Get(TagEnum.trap_slow);
            foreach (EntityController trap in slowTraps)
            {
                if (Util.AttackerRangeCheck(ec, trap, trap.GetRange()) && trap.ShouldSlow())
                {
                    speed *= (100f - trap.GetSlow()) / 100f;
                    break;
                }
            }
        }

        if (speed < 0.1f)
        {
            speed = 0.1f;
        }
        m_cachedSpeed = speed;
        m_cachedSpeedValid = true;
        m_cachedSpeedInvalidationCooldown = 2f;

        return m_cachedSpeed;
    }

    private bool m_isDead;
    private bool m_isMoving;
    private bool m_isAttacking;
    private TroopAttackHelper attackHelper;
    private PathingHelper m_pathHelper;
    private WaypointHelper m_waypointer;
    private EntityController ec;
    private EntityController m_currentTarget;
    /// <summary>
    /// Seconds until the attack helper may fire again; it can sit slightly below zero.
    /// </summary>
    private float attackCooldown;
    /// <summary>
    /// While positive, FixedUpdate does nothing but count it down.
    /// </summary>
    private float m_interruptTime;
    private bool m_isRallying;
    private bool m_isGateOnPath;
    /// <summary>
    /// Gate entities met on the current path, each paired with a flag; created on first use.
    /// </summary>
    private List<Pair<EntityController, bool>> m_gates;
    private Vector3 m_targetStartingLocation;
    private Vector3 m_targetStartingDirection;
    private float m_cachedSpeed;
    private bool m_cachedSpeedValid;
    private TroopHelper troop;
    /// <summary>
    /// Written by the search coroutine and read each tick by FixedUpdate_Healer.
    /// </summary>
    private EntityController m_bestHealingCandidate;
    private EntityController m_buildingTarget;
    private Coroutine m_searchCoroutine;
}
