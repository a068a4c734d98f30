/*
 * Drives one troop's fixed-step behaviour: choosing a target, pathing toward it, deciding when to
 * attack and when to walk, and tracking the gates a defender opens on its way. FixedUpdate is the
 * entry point each tick. It handles death, the interrupt and knockback pauses and the attack
 * cooldown before FixedUpdate_Default makes the target, attack and move decisions. Targets come
 * from outside through SetCurrentTarget, SetAttackTarget, Rally, AttackType and Retarget. They
 * also come from the waypoint callbacks wired in InitPathingStuff, which collect blocking walls
 * and buildings while a path is processed and pick the next target once all waypoints are done.
 * Reset clears this shared target, gate and rally state and is the common fallback when a target
 * dies.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SoldierTroopAI : TroopAI
{
    /// <summary>
    /// Set once FixedUpdate sees the entity dead; from then on FixedUpdate does nothing until Reset
    /// clears it.
    /// </summary>
    bool m_isDead;

    bool m_isMoving;
    bool m_isAttacking;

    TroopAttackHelper attackHelper;

    private PathingHelper m_pathHelper;
    private WaypointHelper m_waypointer;

    private EntityController ec;

    private EntityController m_wallTarget; // wall target always takes precedent over all other targets
    /// <summary>
    /// Attackable building found blocking the current path; OnAllWaypointsProcessed may switch to
    /// it or to the wall target once the path is processed.
    /// </summary>
    private EntityController m_nextTarget;
    private EntityController m_currentTarget;

    /// <summary>
    /// Entity the troop was rallied to, or the target chosen by AttackType; Retarget returns to it
    /// while the troop is still rallying.
    /// </summary>
    private EntityController m_rallyTarget;

    /// <summary>
    /// Seconds until the next attack. FixedUpdate lowers it only while it is at least zero, so it
    /// settles just below zero, and walking is allowed only once it is negative.
    /// </summary>
    private float attackCooldown;
    /// <summary>
    /// Set to one second by ShootAtTarget; while it is positive, FixedUpdate only counts it down
    /// and skips all other logic.
    /// </summary>
    private float m_interruptTime;

    /// <summary>
    /// Slot beside the target returned by TroopSpreader, used as the path end when the troop
    /// spreads out.
    /// </summary>
    private Vector3 m_positionAroundTarget;

    /// <summary>
    /// True from OnAddedToSimulation until the first time all waypoints are processed, so the
    /// target marker effect plays once; Reset sets it false.
    /// </summary>
    private bool m_firstTarget;

    bool m_isRallying = false;

    bool m_isGateOnPath = false;
    private List<Pair<EntityController,bool>> m_gates; // First = gate, Second = is closed? (meaning the defender must open it before passing)
    /// <summary>
    /// Target position, and unit direction toward it from this troop, captured in SetCurrentTarget;
    /// FixedUpdate_Default compares against them to notice a moving target getting away.
    /// </summary>
    private Vector3 m_targetStartingLocation;
    private Vector3 m_targetStartingDirection;

    bool m_tryToSpread = false;
    bool m_tryToSpreadyOverride = false;
    /// <summary>
    /// When true, the troop stops walking and attacks once the target is within its attack radius,
    /// instead of waiting to reach the path end.
    /// </summary>
    bool m_attackAsSoonAsInRange = false;

    /// <summary>
    /// Seconds left before the cached speed is recomputed; counted down by UpdateSpeed and set back
    /// to two by GetSpeed.
    /// </summary>
    float m_cachedSpeedInvalidationCooldown = 2f;
    float m_cachedSpeed;
    bool m_cachedSpeedValid = false;

    TroopHelper troop;

    private EntityController m_buildingTarget;

    /// <summary>
    /// Caches the troop's entity and wires the waypoint callbacks at once, so the pathing helpers
    /// exist before OnAddedToSimulation starts them.
    /// </summary>
    public SoldierTroopAI(TroopHelper troop, TroopAttackHelper attackHelper)
    {
        this.troop = troop;
        ec = troop.ec;
        this.attackHelper = attackHelper;

        InitPathingStuff();
    }

    public WaypointHelper GetWaypointer()
    {
        return m_waypointer;
    }

    public override bool IsRallying()
    {
        return m_isRallying;
    }

    bool m_isDefender = false;
    /// <summary>
    /// Reads the defender tag, which Reset and the gate logic depend on, arms the first-target
    /// marker, and starts the path helper with the troop's evaluator. Blessing effects are shown
    /// only during an attack or a replay, and only for the attacking player's troops.
    /// </summary>
    public override void OnAddedToSimulation()
    {
        m_isDefender = ec.HasTag(TagEnum.defender);

        m_firstTarget = true;
        m_pathHelper.Start(ec, troop.evaluator);

        if (Main.GetInstance().IsInAttackState() || Main.GetInstance().IsInReplay())
        {
            if (ec.pm == Main.GetInstance().battleMgr.GetAttackerModel())
            {
                ShowBlessingBuffEffects();
            }
        }
    }

    // @HACK copypasta from TechCollector's TechTreeDisplayUI.ShowAttackBlessingBuffEffects
    public override void ShowBlessingBuffEffects()
    {
        // Runs the effect sequence on Main's coroutine runner, so each effect appears 0.75 seconds
        // after the previous one.
        Main.GetInstance().StartCoroutine(_ShowBlessingBuffEffects());
    }

    // @HACK copypasta from DealScreen.SetEntityIcon
    IEnumerator _ShowBlessingBuffEffects()
    {
        foreach (TagEnum activeBlessing in Main.GetInstance().battleMgr.GetAttackerModel().GetActiveTroopAttackBlessingBuffs())
        {
            Util.ShowBuffEffect(ec, activeBlessing);
            yield return new WaitForSeconds(0.75f); // stagger buff effects a bit
        }
    }

    public PathingHelper GetPathHelper()
    {
        return m_pathHelper;
    }

    public bool firstTarget
    {
        set
        {
            m_firstTarget = value;
        }

        get
        {
            return m_firstTarget;
        }
    }

    public void SetCurrentTarget(EntityController target)
    {
        SetCurrentTarget(target, () => {});
    }

    /// <summary>
    /// A dead target resets the AI instead, and OnComplete is then not called. Otherwise this drops
    /// pending wall and building targets and old waypoints, records the target's position and
    /// direction for the running-away check, and queues a path.
    /// </summary>
    private void SetCurrentTarget(EntityController target, System.Action OnComplete)
    {
        if (target.IsDead())
        {
            Reset();
            return;
        }

        m_wallTarget = null;
        m_nextTarget = null;

        m_currentTarget = target;
        m_waypointer.ClearWaypoints();
        m_targetStartingLocation = target.isobody.position;
        m_targetStartingDirection = m_targetStartingLocation - ec.isobody.position;
        m_targetStartingDirection.Normalize();

        ApproachTarget(m_currentTarget, OnComplete);
    }

    /// <summary>
    /// Only a troop that was mid-attack and is now outside its attack radius paths again.
    /// m_isMoving is cleared so the next tick that moves restarts the walk animation.
    /// </summary>
    public override void OnKnockbackWakeup()
    {
        // re-approach current target in case we got thrown off path
        if (m_isAttacking && m_currentTarget != null && !m_currentTarget.IsDead() && !Util.AttackerRangeCheck(m_currentTarget, ec, troop.attackRadius))
        {
            ApproachTarget(m_currentTarget, () => {});
        }

        m_isMoving = false;
    }

    /// <summary>
    /// Resets first so nothing from an earlier target survives; rallying blocks attacks and
    /// building detours until a tick ends without movement.
    /// </summary>
    public override void Rally(Vector3 target)
    {
        Reset();
        m_isRallying = true;
        PathTo(target);
    }

    /// <summary>
    /// A dead rally target falls back to walking to where it stands, and OnComplete then runs at
    /// once rather than after pathing.
    /// </summary>
    public override void Rally(EntityController target, System.Action OnComplete)
    {
        if (target.IsDead())
        {
            Rally(target.isobody.position);
            OnComplete();
            return;
        }

        Reset();
        m_isRallying = true;
        m_rallyTarget = target;

        ec.SetNearestBuilding(target);

        SetCurrentTarget(target, OnComplete);
    }

    public override bool IsAttacking(TagEnum tag)
    {
        if (m_currentTarget != null && m_currentTarget.HasTag(tag))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike SetCurrentTarget, a dead target is simply ignored here and the current state stays as
    /// it was.
    /// </summary>
    public override void SetAttackTarget(EntityController target)
    {
        DBG.Assert(target != null, string.Empty);
        if (target.IsDead()) return;

        m_wallTarget = null;
        m_nextTarget = null;

        m_waypointer.ClearWaypoints();

        m_currentTarget = target;

        ApproachTarget(m_currentTarget, () => {});
    }

    /// <summary>
    /// Fires at once without checking the cooldown, then freezes the AI for one second and adds a
    /// full attack interval to whatever cooldown remains, so repeated calls stack the wait.
    /// </summary>
    public override void ShootAtTarget(EntityController target)
    {
        m_interruptTime = 1.0f;

        attackHelper.attackTarget = target;
        attackHelper.Attack();

        attackCooldown += troop.attackSpeed;
    }

    /// <summary>
    /// Treated as a rally: setting m_isRallying keeps blocking buildings from diverting the troop
    /// and holds back the attack decision until it arrives. Nothing happens if no candidate
    /// qualifies.
    /// </summary>
    public override void AttackType(TagEnum pref)
    {
        EntityController target = FindNearestAliveByTag(pref);
        if (target != null)
        {
            if (target.IsDead())
            {
                Reset();
                return;
            }

            m_wallTarget = null;
            m_nextTarget = null;
            m_isRallying = true;

            m_rallyTarget = target;

            m_waypointer.ClearWaypoints();

            m_currentTarget = target;

            ec.SetNearestBuilding(target);

            ApproachTarget(m_currentTarget, () => {});
        }
    }

    /// <summary>
    /// Linear scan for the closest candidate with the tag that is alive, attackable and allowed by
    /// AttackLimiter; returns null when none qualifies. With candidates at distances 4 and 2.5, the
    /// second is returned; on equal distances the first one seen is kept.
    /// </summary>
    private EntityController FindNearestAliveByTag(TagEnum targetType)
    {
        Vector3 position = ec.isobody.position;
        float nearestDistance = float.MaxValue;
        EntityController nearest = null;

        IList<EntityController> candidates = Main.GetInstance().tagQuery.Get(targetType);
        if (candidates.Count > 0)
        {
            // Iterates over a copy of the query result, so a change to the query's list during the
            // loop cannot disturb the enumeration.
            List<EntityController> snapshot = new List<EntityController>();
            foreach (EntityController candidate in candidates)
            {
                snapshot.Add(candidate);
            }

            foreach (EntityController candidate in snapshot)
            {
                bool shouldAttack = AttackLimiter.ShouldAttack(ec, candidate);
                if (!candidate.IsDead() && shouldAttack && candidate.GetTagComponent().HasTag(TagEnum.attackable))
                {
                    float distance = (candidate.isobody.position - position).magnitude;
                    if (distance < nearestDistance)
                    {
                        nearest = candidate;
                        nearestDistance = distance;
                    }
                }
            }
        }

        return nearest;
    }

    /// <summary>
    /// Only a defender with gates on its path acts here. Gates it opened (Second true) and stands
    /// within one unit of are closed again, then the list is emptied. m_gates is non-null whenever
    /// m_isGateOnPath is true, because OnWaypointAdded creates the list before the flag can stay
    /// set.
    /// </summary>
    public override void OnDeath()
    {
        if (m_isDefender && m_isGateOnPath)
        {
            foreach (Pair<EntityController,bool> gate in m_gates)
            {
                if (gate.Second && Util.RangeCheck(1, ec.isobody.position, gate.First.isobody.position))
                {
                    m_isGateOnPath = false;
                    gate.First.OpenGate(false);
                }
            }

            m_gates.Clear();
        }
    }

    private void InitPathingStuff()
    {
        m_waypointer = new WaypointHelper(ec, true);

        m_pathHelper = new PathingHelper(ec, m_waypointer);

        // Keeps only the first live wall seen. Defenders never take a gate base as their wall
        // target, since they open gates instead.
        m_waypointer.OnBlockingWallDetected = delegate(EntityController wall) {
            if (wall.IsDead())
            {
                return;
            }

            if (m_wallTarget == null)
            {
                if (!m_isDefender || !wall.HasTag(TagEnum.gate_base))
                {
                    m_wallTarget = wall;
                }
            }
        };

        // Defenders only: each waypoint on a gate square adds that gate with Second false, meaning
        // this troop has not yet opened it. If no gate entity is there and none are recorded, the
        // flag is cleared again.
        m_waypointer.OnWaypointAdded = delegate(Vector3 waypoint) {
            if (m_isDefender && Main.GetInstance().CheckWorldCode(waypoint, World.GridCode.Gate))
            {
                World w = Main.GetInstance().GetWorld();

                int wx = w.GamePosToWorldPosX(waypoint);
                int wy = w.GamePosToWorldPosY(waypoint);

                m_isGateOnPath = true;
                EntityController gate = w.GetEntityWithTag(wx, wy, TagEnum.gate_base);
                if (gate != null)
                {
                    if (m_gates == null)
                    {
                        m_gates = new List<Pair<EntityController,bool>>();
                    }
                    m_gates.Add(new Pair<EntityController,bool>(gate, false));
                }
                else if (m_gates == null || m_gates.Count <= 0)
                {
                    m_isGateOnPath = false;
                }
            }
        };

        // Ignored for defenders, for dead or unattackable buildings, and while rallying. Otherwise
        // a building matching the preferred target type, or any type when the preference is NULL,
        // may become m_nextTarget.
        m_waypointer.OnBlockingBuildingDetected = delegate(EntityController building) {
            if (m_isDefender)
            {
                return;
            }

            if (building.IsDead())
            {
                return;
            }

            // traps are blockers so ignore them here
            if (!building.GetTagComponent().HasTag(TagEnum.attackable))
            {
                return;
            }

            if (m_isRallying)
            {
                return;
            }

            TagEnum pref = ec.GetPreferredTarget();
            if (m_currentTarget != building && m_nextTarget != building)
            {
                if (pref == TagEnum.NULL || building.HasTag(pref))
                {
                    // The building becomes the next target if there is none yet, or replaces it if
                    // the next target is within 3 grid squares of the current one.
                    if (m_nextTarget == null || (m_currentTarget != null && Util.GridRangeCheck(3, m_nextTarget.isobody.position, m_currentTarget)))
                    {
                        m_nextTarget = building;
                    }
                }
            }
        };


        // Runs after a path's waypoints are processed. For player troops: no blocker keeps the
        // plan; a wall alone becomes the target; a wall and a building pick the nearer by attack
        // distance, with a tie picking the wall; a building alone is taken unless rallying.
        m_waypointer.OnAllWaypointsProcessed = delegate {
            if (ec.HasTag(TagEnum.player_troop))
            {
                if (m_wallTarget == null && m_nextTarget == null) // nothing is in our way, continue as planned
                {
                }
                else if (m_wallTarget != null && m_nextTarget == null) // no converwalls seen so smash into wall
                {
                    SetCurrentTarget(m_wallTarget);
                }
                else if (m_wallTarget != null) // something on the path and a wall
                {
                    if (Util.GetAttackDistanceFromObject(m_wallTarget, ec) > Util.GetAttackDistanceFromObject(m_nextTarget, ec))
                    {
                        SetCurrentTarget(m_nextTarget);
                    }
                    else
                    {
                        SetCurrentTarget(m_wallTarget);
                    }
                }
                else if (!m_isRallying)
                {
                    SetCurrentTarget(m_nextTarget);
                }
            }

            // The marker effect plays only on the first completed path after OnAddedToSimulation,
            // and only if a player troop has a target by then.
            if (m_firstTarget)
            {
                if (m_currentTarget != null && ec.HasTag(TagEnum.player_troop))
                {
                    ParticleEffectsMgr.instance.Play(TagEnum.troop_target, m_currentTarget);
                }

                m_firstTarget = false;
            }
        };
    }

    /// <summary>
    /// At the peaceful home the troop is never reported dead, whatever m_isDead holds.
    /// </summary>
    public override bool IsDead()
    {
        if (Main.GetInstance().IsAtPeacefulHome())
        {
            return false;
        }

        return m_isDead;
    }

    /// <summary>
    /// Clears the current target and closes any gate this troop opened and is still within one unit
    /// of. It then forgets all recorded gates before queuing the new path; OnComplete is optional.
    /// </summary>
    public override void PathTo(Vector3 location, System.Action OnComplete = null)
    {
        m_currentTarget = null;

        m_isGateOnPath = false;
        if (m_gates != null)
        {
            foreach (Pair<EntityController,bool> gate in m_gates)
            {
                if (gate.Second && Util.RangeCheck(1, ec.isobody.position, gate.First.isobody.position))
                {
                    m_isGateOnPath = false;
                    gate.First.OpenGate(false);
                }
            }

            m_gates.Clear();
        }

        m_pathHelper.FindPathQueued(ec.isobody.position, location, m_waypointer, () => {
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

    // this is the function that creates the waypoints for the entity
    public override void ApproachTarget(EntityController go, System.Action OnComplete)
    {
        // Chooses between walking to a spread slot around the target and walking straight to it.
        // Defender and troop targets are approached directly. A ranged unit spreads whenever the
        // slot is open or partly blocked. A melee unit already within its attack radius goes
        // direct, otherwise it spreads when the slot is open.
        if (go == null || go.IsDead())
        {
            DBG.Log("Approaching dead or non existint target", DBG.LogSeverity.ERROR);
        }

        // A slot is requested on every approach, even when the direct path is chosen.
        m_positionAroundTarget = TroopSpreader.RequestPosition(ec, go);

        // if we are ranged and targeting a spot that has a building lets make sure we can still shoot at it
        if (go.GetTagComponent().HasTag(TagEnum.defender) || go.GetTagComponent().HasTag(TagEnum.troop))
        {
            m_tryToSpread = false;
        }
        else if (ec.IsRangedUnit())
        {
            if (Util.IsOpenOrPartialBlockedGridSquare(m_positionAroundTarget))
            {
                m_tryToSpread = true;
            }
            else
            {
                m_tryToSpread = false;
            }
        }
        else if (Util.GetAttackDistanceFromObject(go, ec) <= ec.GetAttackRadius())
        {
            m_tryToSpread = false;
        }
        else if (Util.IsOpenOrPartialBlockedGridSquare(m_positionAroundTarget))
        {
            m_tryToSpread = true;
        }
        else
        {
            m_tryToSpread = false;
        }


        if (m_tryToSpreadyOverride)
        {
            m_tryToSpreadyOverride = false;
            m_tryToSpread = false;
        }

        // A direct approach always attacks as soon as in range; when spreading, that holds only
        // for defender-tagged targets.
        if (m_tryToSpread)
        {
            if (go.HasTag(TagEnum.defender))
            {
                m_attackAsSoonAsInRange = true;
            }
            else
            {
                m_attackAsSoonAsInRange = false;
            }

            m_pathHelper.FindPathQueued(ec.isobody.position, m_positionAroundTarget, m_waypointer, () => { OnComplete(); });
        }
        else
        {
            m_attackAsSoonAsInRange = true;
            m_pathHelper.FindPathQueued(ec.isobody.position, go.isobody.position, m_waypointer, () => { OnComplete(); });
        }
    }

    /// <summary>
    /// Counts down the cache lifetime only while the cache is valid. Once two seconds of fixed
    /// steps pass, the next GetSpeed call recomputes; with fixedDeltaTime 0.02 that is 100 ticks.
    /// </summary>
    void UpdateSpeed()
    {
        if (m_cachedSpeedValid)
        {
            if (m_cachedSpeedInvalidationCooldown > 0f)
            {
                m_cachedSpeedInvalidationCooldown -= Time.fixedDeltaTime;

                if (m_cachedSpeedInvalidationCooldown <= 0f)
                {
                    m_cachedSpeedValid = false;
                }
            }
        }
    }

    // defenders special behaviors when walking around -- open gate if you have to, close it after, am in range and it's closed? stay there
    void WhileDefenderMovingLogic()
    {
        // Walks the gate list backwards because gates are removed during the loop. An unopened
        // gate is opened when the troop comes within 0.5 units. A gate it opened is closed and
        // dropped once the troop is farther than 0.5, and the flag clears when none remain.
        if (m_isGateOnPath)
        {
            for (int i = m_gates.Count - 1; i >= 0; --i)
            {
                var gate = m_gates[i];
                if (!gate.Second && Util.RangeCheck(0.5f, ec.isobody.position, gate.First.isobody.position))
                {
                    gate.Second = true; // to set the Second value on the Pair
                    gate.First.OpenGate(true);
                }
                else if (gate.Second && !Util.RangeCheck(0.5f, ec.isobody.position, gate.First.isobody.position))
                {
                    gate.First.OpenGate(false);
                    m_gates.RemoveAt(i);

                    if (m_gates.Count <= 0)
                    {
                        m_isGateOnPath = false;
                    }
                }
            }
        }
        else if (m_wallTarget != null && Util.AttackerRangeCheck(m_wallTarget, ec, 2.5f))
        {
            // Without gates on the path, a defender within 2.5 of its wall target resets after a
            // deterministic one-second wait, so it picks up a new target.
            Util.WaitSecondsDeterministic(1.0f, () => {
                    Reset(); // reset and wait for our next target
                    });
        }
    }

    /// <summary>
    /// Three stages run each tick: pick or refresh the target, decide whether to attack, then
    /// decide whether to walk. The early return leaves a troop that is still cooling down where it
    /// is.
    /// </summary>
    void FixedUpdate_Default()
    {
        // don't target something new until we're done attacking something
        if (attackCooldown > 0)
        {
            return;
        }

        // choose the next target
        if (m_currentTarget == null)
        {
            if (!m_isRallying)
            {
                EntityController newTarget = ec.GetNextTarget();
                if (newTarget != null)
                {
                    SetCurrentTarget(newTarget, () => {});
                }
            }
        }
        else
        {
            if (m_currentTarget.IsDead())
            {
                Reset();
                return;
            }

            // A moving target is retargeted when two things hold. The direction toward it has
            // turned more than about 41 degrees from the starting direction (dot below 0.75), and
            // it has moved at least 3 units from where it was first targeted. Retargeting
            // refreshes both reference values.
            if (m_currentTarget.Moves())
            {
                Vector3 moveDirection = m_currentTarget.isobody.position - ec.isobody.position;
                moveDirection.Normalize();

                float dot = Vector3.Dot(moveDirection, m_targetStartingDirection);
                float dist = Vector3.Distance(m_currentTarget.isobody.position, m_targetStartingLocation);

                if (dot < 0.75f && dist >= 3.0f)
                {
                    // we're running away!
                    EntityController target = m_currentTarget;
                    // The target was saved above because Reset clears m_currentTarget.
                    Reset();
                    SetCurrentTarget(target, () => {});
                }
            }
        }

        bool atDestination = m_waypointer.IsFinalDestinationReached();

        bool attack;

        if (attackCooldown > 0)
        {
            attack = false; // cooling down
        }
        else if (m_isRallying) // if we are rallying than we should not be attacking
        {
            attack = false;
        }
        else if (atDestination && !m_isMoving && m_currentTarget != null && !m_currentTarget.IsDead()) // check if we are at our destination (if we are, attack)
        {
            // A moving target is attacked only within the attack radius plus 3, e.g. within 5 for
            // a radius of 2.
            if (m_currentTarget.Moves())
            {
                // target is moving, so wait till they get closer to us
                if (Util.AttackerRangeCheck(m_currentTarget, ec, troop.attackRadius + 3))
                {
                    attack = true;
                }
                else
                {
                    attack = false;
                }
            }
            else
            {
                attack = true;
            }
        }
        else if (m_attackAsSoonAsInRange)
        {
            // Before reaching the path end, a troop set to attack as soon as in range attacks once
            // the target is within its plain attack radius.
            if (Util.AttackerRangeCheck(m_currentTarget, ec, troop.attackRadius)) // check if we are in range (if we are, attack)
            {
                attack = true;
            }
            else
            {
                attack = false;
            }
        }
        else // default
        {
            attack = false;
        }

        if (attack)
        {
            // The new cooldown is the attack interval scaled by the berserk multiplier and by one
            // plus the convert reduction, e.g. 1.5 × 0.5 × 1.2 = 0.9 seconds.
            attackCooldown = troop.attackSpeed;
            if (ec.IsBerserk())
            {
                 // These scale the cooldown set just above, so they change the next wait.
                 attackCooldown *= ec.BerserkAttackSpeedBonus();
            }
            if (ec.ConvertReduction() > 0)
            {
                attackCooldown *= 1 + ec.ConvertReduction();
            }

            // m_isAttacking stays true until the attack callback runs, which keeps the idle
            // animation below from replacing the attack.
            m_isAttacking = true;

            attackHelper.attackTarget = m_currentTarget; // @HACK: currentTarget could be null, e.g., it could have been a tower and got removed in a CC explosion

            // The callback ends the attack. Against a moving target now beyond 1.25 times the
            // attack radius (2.5 for a radius of 2), it walks after the target again.
            attackHelper.Attack(() => {
                m_isAttacking = false;
                // if we're still standing next to the moving unit, try to get near him now
                if (m_currentTarget != null && !m_currentTarget.IsDead() && m_currentTarget.Moves() && !Util.AttackerRangeCheck(m_currentTarget, ec, troop.attackRadius * 1.25f))
                {
                    ApproachTarget(m_currentTarget, () => {});
                }
            });
        }

        /*Update Move Status*/
        bool move = false;

        // Walking is decided only once the cooldown is negative; at zero or above, the troop
        // stands still this tick. A target with attack-as-soon-as-in-range stops the troop at its
        // radius, other targets are followed to the path end, and a rally without a target walks
        // until arrival.
        if (attackCooldown < 0)
        {
            if (atDestination)
            {
                move = false;
            }
            else if (m_currentTarget != null)
            {
                if (m_attackAsSoonAsInRange)
                {
                    // stop walking when you get to your attack range
                    if (Util.AttackerRangeCheck(m_currentTarget, ec, troop.attackRadius))
                    {
                        move = false;
                    }
                    else
                    {
                        move = true;
                    }
                }
                else
                {
                    move = true;
                }
            }
            else if (m_isRallying && !atDestination) // just go to it
            {
                move = true;
            }
            else
            {
                move = false;
            }
        }

        // A defender also halts within 1.5 units of its wall target.
        if (m_isDefender && move && m_wallTarget != null && Vector3.Distance(m_wallTarget.isobody.position, ec.isobody.position) < 1.5f)
        {
            move = false;
        }

        if (move)
        {
            if (!m_isMoving)
            {
                StartMoveAnimation();
                m_isMoving = true;
            }

            // Speed comes from the cache, so slows and bonuses can apply up to two seconds late.
            m_waypointer.Update(ec, GetSpeed());

            if (m_isDefender)
            {
                WhileDefenderMovingLogic();
            }
        }
        else
        {
            if (m_isMoving && !m_isAttacking)
            {
                StartIdleAnimation();
                m_isMoving = false;
            }

            // Any tick that ends without moving clears the rally and the troop's queued next
            // target, whatever kept it from moving.
            if (m_isRallying && !move) // no longer rallying once we arrive
            {
                m_isRallying = false;
                troop.ClearNextTarget();
            }
        }
    }

    public override void FixedUpdate()
    {
        // Death is handled first. The interrupt and knockback pauses return before the cooldown is
        // counted, so both also freeze the cooldown.
        if(m_isDead)
        {
            return;
        }

        if (ec.IsDead())
        {
            // Latching m_isDead makes ec.OnDeath run only once.
            m_isDead = true;

            ec.OnDeath(); // END (only other exit condition)

            // don't call Reset() here! DefenderTroopAI.OnDeath() calls Util.Explode()
            // which calls ec.OnDeath(), which calls Reset()
            return;
        }

        if (m_interruptTime > 0f)
        {
            m_interruptTime -= Time.fixedDeltaTime;
            return;
        }

        if(troop.IsBeingKnockedBack())
        {
            return;
        }

        // The cooldown stops falling once it is negative, e.g. 0.03 minus 0.02 twice ends at
        // -0.01, which is what lets the move check pass.
        if(attackCooldown >= 0)
        {
            attackCooldown -= Time.fixedDeltaTime;
        }

        UpdateSpeed();

        FixedUpdate_Default();
    }

    void StartMoveAnimation()
    {
        ec.ChangeDisplayState(TagEnum.walk);
    }

    void StartIdleAnimation()
    {
        ec.ChangeDisplayState(TagEnum.idle);
    }


    // method to reset state, usually need to reset the state of the AI at the end of attack cycle (when atacking an non moving entity
    public override void Reset()
    {
        // Closes every gate this troop opened, regardless of distance. It clears all targets,
        // rally and movement flags, zeros the cooldown and interrupt timers, and empties the
        // waypoints. m_firstTarget is set false, so no marker effect follows a reset.
        m_isDefender = ec.HasTag(TagEnum.defender);

        m_isDead = false;
        m_isMoving = false;
        m_isAttacking = false;

        m_tryToSpread = false;
        m_tryToSpreadyOverride = false;
        m_attackAsSoonAsInRange = false;

        m_firstTarget = false;

        m_isGateOnPath = false;
        m_cachedSpeedValid = false;
        if (m_gates != null)
        {
            foreach (Pair<EntityController,bool> gate in m_gates)
            {
                if (gate.Second)
                {
                    gate.First.OpenGate(false);
                }
            }
            m_gates.Clear();
        }

        attackCooldown = 0.0f;
        m_interruptTime = 0f;

        m_wallTarget = null;
        m_nextTarget = null;
        m_currentTarget = null;

        m_rallyTarget = null;

        m_isRallying = false;

        m_waypointer.ClearWaypoints();

        ec.ResetNumberOfPathingAttepts();
        ec.ClearNextTarget();
    }
    // FUNCTION: retarget better targets 99.9999 of the time called from TroopHelper.cs on HealCompleted observer function,
    // to make sure that the troops/defense/resources are skipping over enemy walls to attack the core buildings first
    //

    // note: this function is not called when ec is created, use OnAddedToSimulation instead. reason for this is
    //       PostCLientInit is different from InitLogic
    public override void Retarget()
    {
        // A defender retargets when it is walking, any other troop when its current target is a
        // wall, and nothing happens without a current target. After a deterministic 0.25-second
        // wait, the troop returns to its rally target if still rallying, otherwise it resets to
        // pick a new one.
        bool retargetWall = false;
        if (m_isDefender)
        {
            retargetWall = m_isMoving;
        }
        else if(m_currentTarget!=null)
        {
            retargetWall = m_currentTarget.IsWall();
        }
        if (m_currentTarget != null && retargetWall)
        {
            Util.WaitSecondsDeterministic(0.25f, () =>
            {
                if (m_isRallying && m_rallyTarget != null)
                {
                    SetCurrentTarget(m_rallyTarget);
                }
                else
                {
                    Reset();
                }
            });
        }
    }

    public EntityController GetWallTarget()
    {
        return m_wallTarget;
    }

    public override EntityController GetCurrentTarget()
    {
        return m_currentTarget;
    }

    float GetSpeed()
    {
        // Starts from the body's base speed, then applies the soldier tech bonus as a percentage,
        // the quick-march multiplier and one slow trap, and never goes below 0.1. E.g. base 2 with
        // a bonus of 25 gives 2.5, quick march 1.2 gives 3.0, and a slow of 40 gives 1.8.
        if (m_cachedSpeedValid)
        {
            return m_cachedSpeed;
        }

        float speed = ec.isobody.speed;

        if (ec.GetTagComponent().HasTag(TagEnum.soldier))
        {
            speed *= (100f + ec.pm.GetTotalStat(TagEnum.TECH_SOLDIER_SPEED_BONUS)) / 100f;
        }

        if (ec.IsQuickMarch())
        {
            speed *= ec.GetQuickMarchBonus();
        }

        // look for slow traps, apply the strongest slow trap if we're in range
        if (ec.GetTagComponent().HasTag(TagEnum.player_troop))
        {
            IList<EntityController> entities = Main.GetInstance().tagQuery.Get(TagEnum.trap_slow);

            foreach (EntityController trap in entities)
            {
                // Only the first trap in query order that is in range and currently slowing is
                // applied.
                if (Util.AttackerRangeCheck(ec, trap, trap.GetRange()) && trap.ShouldSlow())
                {
                    speed *= (100f - trap.GetSlow())/ 100f;
                    break; // ignore overlapping slow traps
                }
            }
        }

        // tradeoff: cache speed even when out of slow trap range for a bit.
        // reduces cost of checking if we're in range since we don't recheck every frame (or let us avoid polling distance checks)

        if (speed < 0.1f)
        {
            speed = 0.1f;
        }

        // The result is reused for two seconds of fixed steps; see UpdateSpeed.
        m_cachedSpeed = speed;
        m_cachedSpeedValid = true;
        m_cachedSpeedInvalidationCooldown = 2.0f;

        return m_cachedSpeed;
    }
}
