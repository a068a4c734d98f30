/*
 * Moves a wandering caravan through a string-keyed state machine: idle picks a random destination
 * and queues a path, moving walks the waypoints, and working waits WORK_TIME seconds before idle
 * repeats. Dropping loot switches it to fleeing toward the town hall, where it turns to combat
 * idle and hides. The waypoint callback records gate cells along each path, and FixedUpdate opens
 * each gate as the caravan comes within reach, then closes and forgets it once the caravan has
 * passed. Upgrading overrides the cycle in both directions at the end of every FixedUpdate.
 */
using System.Collections.Generic;
using Holoville.HOTween;
using Holoville.HOTween.Plugins.Core;
using UnityEngine;

public class CaravanHelper {
    /// <summary>
    /// Seconds spent in the working state before returning to idle, counted in fixed ticks.
    /// </summary>
    public static float WORK_TIME = 5f;

    public static string STATE_IDLE = "state_idle";
    public static string STATE_MOVING = "state_moving";
    public static string STATE_WORKING = "state_working";
    public static string STATE_COMBAT_IDLE = "state_combat_idle";
    public static string STATE_COMBAT_FLEE = "state_combat_flee";
    public static string STATE_UPGRADING = "state_upgrading";

    private EntityController ec;

    private WaypointHelper m_waypointer;
    private PathingHelper m_pathingHelper;

    private StateMachine m_stateMachine;

    private EntityController m_target;
    private float m_timeWorking;

    private Vector3 m_targetLoc;

    /// <summary>
    /// Gates met along the current path, each paired with a flag that turns true once this caravan
    /// has opened it.
    /// </summary>
    private List<Pair<EntityController, bool>> m_gates;
    private bool m_isGateOnPath;

    private const float FLEE_SPEED = 2.75f;

    /// <summary>
    /// Set once loot has been dropped; from then on the caravan reports no gold until Reset.
    /// </summary>
    private bool m_lootDropped;

    public CaravanHelper(EntityController ec) {
        this.ec = ec;
    }

    public bool IsUpgradable() {
        return false; //Upgrading not implemented yet.
    }

    private void ChangeDisplayState(TagEnum action) {
        ec.ChangeDisplayState(action, TagEnum.n);
    }

    public void Reset() {
        m_timeWorking = 0f;

        // Current and next are both forced to idle and the idle entry handler runs again, which
        // picks a fresh destination.
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        m_stateMachine.ReenterCurrentState();

        // return to life
        ec.display.Show();
        // Gold becomes available again.
        m_lootDropped = false;
    }

	public void OnNewWorldWakeup ()
	{
		// Upgrading caravans keep their position. Any other caravan is placed on the edge of a
		// random road, or of a market or the town hall when no roads exist.
		if (!ec.IsUpgrading())
		{
			List<EntityController> beginnerTargets = new List<EntityController>();
			beginnerTargets.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.road));
			if ( beginnerTargets.Count < 1 )
			{
				beginnerTargets.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.market));
				beginnerTargets.Add( Util.GetCurrentWorldTownHall() );
			}
			EntityController firstTarget = beginnerTargets[Util.RandomRangeForBattle(0, beginnerTargets.Count)];
			ec.ForcePosition(Util.GetRandomOnBoundsEdgeForBattle(firstTarget.GetBounds()));
		}
	}

    public void InitOnceOnCreateNew()
    {
        m_stateMachine = new StateMachine();
        m_stateMachine.nextState = STATE_IDLE;

        m_waypointer = new WaypointHelper(ec);
        // Runs for each waypoint added, and only waypoints on a gate cell matter. A gate cell
        // holding a gate_base entity is recorded as not yet opened; if none is found and nothing
        // is recorded, the path counts as gate-free.
        m_waypointer.OnWaypointAdded = (Vector3 waypoint) => {
            if (Main.GetInstance().CheckWorldCode(waypoint, World.GridCode.Gate)) {
                World world = Main.GetInstance().GetWorld();

                int x = world.GamePosToWorldPosX(waypoint);
                int y = world.GamePosToWorldPosY(waypoint);

                m_isGateOnPath = true;

                EntityController gate = world.GetEntityWithTag(x, y, TagEnum.gate_base);
                if (gate != null) {
                    if (m_gates == null) {
                        m_gates = new List<Pair<EntityController, bool>>();
                    }
                    m_gates.Add(new Pair<EntityController, bool>(gate, false));
                } else {
                    if (m_gates == null || m_gates.Count <= 0) {
                        m_isGateOnPath = false;
                    }
                }
            }
        };

        m_pathingHelper = new PathingHelper(ec, m_waypointer);

        m_pathingHelper.Start(ec, PathEvaluatorMgr.TravelerEvaluator);

        m_stateMachine.register(STATE_IDLE, StateMachine.ON_ENTER, () => {
            // Below level 1 the caravan only shows idle and re-enters idle, so it never picks a
            // destination.
            if (ec.GetLevel() < 1) {
                ChangeDisplayState(TagEnum.idle);
                m_stateMachine.ReenterCurrentState();
                return;
            }

            if (ec.IsUpgrading()) {
                m_stateMachine.nextState = STATE_UPGRADING;
                return;
            }

            //find a new target
            // build a list of potential buildings we could travel to
            // prioritize roads, since all towns are connected
            // if there's no roads, head to the town hall
            var entitiesWithin = Main.GetInstance().m_world.GetBuildsInEntityOfType(ec, TagEnum.road);
            var possibleTargets = new List<EntityController>();
            // While standing on a road, destinations are the buildings connected by road from the
            // first road found; otherwise the fallback list always holds at least the town hall.
            if ( entitiesWithin.Count > 0 )
            {
                HashSet<EntityController> connectedBuildings;
                Util.GetBuildingsConnectedByRoad( entitiesWithin[0], out connectedBuildings );
                foreach ( var connectedBuilding in connectedBuildings )
                {
                    possibleTargets.Add( connectedBuilding );
                }
            }
            else
            {
                possibleTargets.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.road));
                if ( possibleTargets.Count < 1 )
                {
                    possibleTargets.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.market));
                    possibleTargets.Add( Util.GetCurrentWorldTownHall() );
                }
            }

            // NOTE: release list back to queryUtil
            Main.GetInstance().GetWorld().ReleaseLastList();

            //choose a random target from the list
            var chosenTarget = possibleTargets[Util.RandomRangeForBattle(0, possibleTargets.Count)];

            m_target = chosenTarget;
            // Path runs from the caravan's position to the target's base center.
            FindPath(Util.IsoPositionWithoutPartialOffset(ec), m_target.isobody.GetBaseCenter());

            //progress to moving state
            m_stateMachine.nextState = STATE_MOVING;
        });

        m_stateMachine.register(STATE_MOVING, StateMachine.ON_ENTER, () => {
            ChangeDisplayState(TagEnum.walk);
        });

        m_stateMachine.register(STATE_MOVING, StateMachine.ON_TICK, () => {
            if (m_target) {
                // Working starts when the caravan is within 1 unit of the target or has reached
                // the last waypoint, so an unreachable target still ends the walk.
                if (Util.RangeCheck(1f, ec.isobody.GetBaseCenter(), m_target) || m_waypointer.IsFinalDestinationReached()) {
                    m_stateMachine.nextState = STATE_WORKING;
                }
            } else { //target "destroyed"
                if (m_waypointer.IsFinalDestinationReached()) {
                    m_stateMachine.nextState = STATE_WORKING;
                }
            }
        });

        m_stateMachine.register(STATE_WORKING, StateMachine.ON_ENTER, () => {
            m_timeWorking = 0f;
            //play work animation
            ChangeDisplayState(TagEnum.idle);
        });

        m_stateMachine.register(STATE_WORKING, StateMachine.ON_TICK, () => {
            m_timeWorking += Time.fixedDeltaTime;
            // With WORK_TIME 5, the caravan returns to idle on the first tick after five seconds
            // have accumulated.
            if (m_timeWorking > WORK_TIME) {
                m_stateMachine.nextState = STATE_IDLE;
            }
        });

        m_stateMachine.register(STATE_COMBAT_FLEE, StateMachine.ON_ENTER, () => {
            EntityController town_hall = Util.GetCurrentWorldTownHall();
            m_target = town_hall;
            // The flee path always heads for the current world's town hall and replaces any
            // earlier target.
            FindPath (Util.IsoPositionWithoutPartialOffset(ec), m_target.isobody.GetBaseCenter());
        });

        m_stateMachine.register(STATE_COMBAT_FLEE, StateMachine.ON_TICK, () => {
            if (Util.RangeCheck (1f, ec.isobody.GetBaseCenter(), m_target)) {
                m_stateMachine.nextState = STATE_COMBAT_IDLE;
            }
        });

        m_stateMachine.register(STATE_COMBAT_IDLE, StateMachine.ON_ENTER, () => {
            ChangeDisplayState(TagEnum.idle); 
            // Stays hidden until Reset shows it again. Gates it opened and is still within 1 unit
            // of are closed, and the gate list is emptied.
            ec.display.Hide();

            if (m_isGateOnPath) {
                foreach (Pair<EntityController, bool> pair in m_gates) {
                    if (pair.Second && Util.RangeCheck(1f, ec.isobody.position, pair.First.isobody.position)) {
                        m_isGateOnPath = false;
                        pair.First.OpenGate(false);
                    }
                }
                m_gates.Clear();
            }
        });

        m_stateMachine.register(STATE_UPGRADING, StateMachine.ON_ENTER, () => {
            ChangeDisplayState(TagEnum.build);
        }); 
    }

    /// <summary>
    /// Closes any gate this caravan opened and is still within 1 unit of, then discards the old
    /// waypoints; new ones arrive through OnWaypointAdded once the queued search completes.
    /// </summary>
    private void FindPath(Vector3 from, Vector3 to) {
        m_isGateOnPath = false;
        if (m_gates != null) {
            foreach (Pair<EntityController, bool> pair in m_gates) {
                if (pair.Second && Util.RangeCheck(1f, ec.isobody.position, pair.First.isobody.position)) {
                    m_isGateOnPath = false;
                    pair.First.OpenGate(false);
                }
            }
        }

        m_waypointer.ClearWaypoints();
        m_pathingHelper.FindPathQueued(from, to, m_waypointer, () => {
        });
    }

    public void FixedUpdate()
    {
        m_stateMachine.Tick();

        if (m_stateMachine.currentState == STATE_MOVING) {
            // Moving walks at the body's speed; fleeing uses the fixed FLEE_SPEED.
            m_waypointer.Update(ec, ec.isobody.speed);
            ChangeDisplayState(TagEnum.walk);
        }

        if (m_stateMachine.currentState == STATE_COMBAT_FLEE) {
            m_waypointer.Update (ec, FLEE_SPEED);
            ChangeDisplayState(TagEnum.walk);
        }

        if (m_stateMachine.currentState == STATE_MOVING || m_stateMachine.currentState == STATE_COMBAT_FLEE) {
            if (m_isGateOnPath) {
                // Walks backward because entries are removed in place. A gate opens when the
                // caravan comes within 0.5 units, and is closed and dropped once the caravan is
                // beyond that distance again; dropping the last one marks the path gate-free.
                for (int i = m_gates.Count - 1; i >= 0; i--) {
                    EntityController gate = m_gates[i].First;
                    bool open = m_gates[i].Second;
                    if (!open && Util.RangeCheck (0.5f, ec.isobody.position, gate.isobody.position)) {
                        m_gates[i].Second = true;
                        gate.OpenGate(true);
                    } else if (open && !Util.RangeCheck(0.5f, ec.isobody.position, gate.isobody.position)) {
                        gate.OpenGate(false);
                        m_gates.RemoveAt(i);

                        if (m_gates.Count <= 0) {
                            m_isGateOnPath = false;
                        }
                    }
                }
            }
        }

        // Switches to upgrading whenever the entity starts upgrading; once upgrading has ended, a
        // pending switch to upgrading is replaced by idle.
        if (ec.IsUpgrading() && m_stateMachine.currentState != STATE_UPGRADING && m_stateMachine.nextState != STATE_UPGRADING) {
            m_stateMachine.nextState = STATE_UPGRADING;
        }

        if (m_stateMachine.nextState == STATE_UPGRADING && !ec.IsUpgrading()) {
            m_stateMachine.nextState = STATE_IDLE;
        }
    }

    public void UpdateDisplay()
    {
        ChangeDisplayState(TagEnum.idle);
    }

    public void OnMoveComplete()
    {
        // Move completion restarts the cycle only from moving or working; fleeing and combat idle
        // are left alone.
        if (m_stateMachine.currentState == STATE_MOVING || m_stateMachine.currentState == STATE_WORKING)
        {
            m_stateMachine.nextState = STATE_IDLE;
        }
    }

    public int GetAvailableBattleResources(TagEnum type) {
        // Only gold is carried, and none once the loot has been dropped, since it then sits in the
        // loot entity.
        if (type != TagEnum.GOLD) {
            return 0;
        }

        if (m_lootDropped) {
            return 0;
        }

        return ec.GetInitialBattleResourcesAvailable(TagEnum.GOLD);
    }

    public EntityController DropLoot() {
        // An upgrading caravan drops nothing and does not flee.
        if (ec.IsUpgrading()) {
            return null;
        }

        m_stateMachine.nextState = STATE_COMBAT_FLEE;

        EntityController loot = GameObjectFactory.CreateEntityByConfig(TagEnum.caravan_loot, ec.pm);
        loot.isobody.position = ec.isobody.position;
        Main.GetInstance().AddToSimulation(loot);
        // Building is started and completed at once so the loot is usable immediately; InitLoot
        // then copies the caravan's health, gold and fill level into it.
        Main.GetInstance().m_world.StartObjectBuilding(loot);
        Main.GetInstance().m_world.CompleteObjectBuilding(loot);
        loot.InitLoot(ec);

        m_lootDropped = true;
        return loot;
    }
}
