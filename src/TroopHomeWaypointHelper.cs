using UnityEngine;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;


[System.Serializable]
public class TroopHomeWaypointHelper : IWaypointReceiver
{
    // Try to keep the set of functions that need to be called to a minimum.
    // Users of waypointhelper should be able to initialize it with only a few lines of code.
    // waypointhelper = TroopHomeWaypointHelper(ec) etc

    // waypoints : List<Vector3> = Contains a series of points that tell the troop where it should be moving to.
    // allWaypoints : List<Vector3> = A list of all incoming points. We use this so we can refilter all the waypoints
    // we have already processed when new ones come along.
    // nextMoveLocation : Vector3 = Found by taking the next point in waypoints list.
    // distToTravel : float = Distance between the nextMoveLocation and the current position.
    // nextDirection : vector3 = nextMoveLocation - position, normalized.

    // Users of this class will have to first call AddWaypoint on all intended points.
    // Followed by OnAllWaypointsAdded to tell the utility to begin filtering waypoints.
    [SerializeField]
    private List<Vector3> m_waypoints;
    /// <summary>
    /// Holds processed waypoints only for debug drawing; ResetDebug empties it.
    /// </summary>
    private List<Vector3> finalWaypoints;
    [SerializeField]
    private bool m_allWaypointsAdded;
    private Vector3 m_nextMoveLocation;
    [SerializeField]
    private float m_distanceToTravel;
    private Vector3 m_nextDirection;
    public Action<EntityController> OnBlockingWallDetected;
    public Action<EntityController> OnBlockingBuildingDetected;
    public Action allWaypointsAddedCallback;
    // called after all wp have been processed.
    public Action OnAllWaypointsProcessed;
    public Action<Vector3> OnWaypointAdded = (Vector3 obj) => {};

    private EntityController ec;
    private World m_world;
    private bool m_deterministic;
    public EntityController homeBase;

    private float m_distanceTravelled;

    public bool moveEnabled = true;
    private List<Vector3> m_allWaypoints;

    private bool m_isMoving = false;

    public TroopHomeWaypointHelper(EntityController ec)
    {
        Init(ec, false);
    }

    public TroopHomeWaypointHelper(EntityController ec, bool deterministic)
    {
        Init(ec, deterministic);
    }

    private void Init(EntityController ec, bool deterministic)
    {
        m_world = Main.GetInstance().m_world;
        m_waypoints = new List<Vector3>();
        finalWaypoints = new List<Vector3>();

        m_allWaypoints = new List<Vector3>();

        this.ec = ec;
        m_deterministic = deterministic;
        m_allWaypointsAdded = false;
        m_isMoving = false;
    }

    public void ClearWaypoints()
    {
        Reset();
    }

    private List<Vector3> GetWaypoints()
    {
        return m_waypoints;
    }

    public Vector3 GetNextMoveLocation()
    {
        return m_nextMoveLocation;
    }

    private float GetDistanceToTravel()
    {
        return m_distanceToTravel;
    }

    private Vector3 GetNextDirection()
    {
        return m_nextDirection;
    }

    public float GetDistanceTravelled()
    {
        return m_distanceTravelled;
    }

    // Use the waypoints and positions to establish where the object receiveing a waypointhelper is
    // 1) at-> and 2) where it needs to go-> to reach the next point.
    private void Move(EntityController gameObject, float speed)
    {
        float fDeltaTime = Time.fixedDeltaTime;
        Vector3 pos = gameObject.isobody.position;
        // One fixed step: direction is normalized, so the step is speed * fixedDeltaTime long,
        // e.g. speed 2 at 0.02s moves 0.04 units.
        Vector3 target = pos + m_nextDirection * fDeltaTime * speed;
        // CHeck if were in bounds.
        var wpX = Main.GetInstance().GetWorld().GamePosToWorldPosX(target);
        var wpY = Main.GetInstance().GetWorld().GamePosToWorldPosY(target);
        // A step that would leave the world grid isn't taken, and the distance left drops to 0, so
        // the waypoint counts as reached and the next one is set up.
        if (
            wpX < 0 ||
            wpX >= Main.GetInstance().GetWorld().Width ||
            wpY < 0 ||
            wpY >= Main.GetInstance().GetWorld().Height
        )
        {
            m_distanceToTravel = 0;
            return;
        }
        gameObject.SetPosition(target);

        float distanceTravelled = m_nextDirection.magnitude * Time.fixedDeltaTime * speed;
        m_distanceTravelled += distanceTravelled;
        m_distanceToTravel -= distanceTravelled;
    }

    public bool IsFinalDestinationReached()
    {
        return IsWaypointReached() && m_waypoints.Count == 0;
    }

    private bool IsWaypointReached()
    {
        // Within 0.1 units counts as reached; one step can overshoot and leave the distance
        // negative.
        return m_distanceToTravel <= 0.1f;
    }

    private bool TryToSetupNextWaypoint()
    {
        if (m_waypoints.Count > 0)
        {
            // Once within range 1 of the home base, the troop jumps straight to the last waypoint
            // and drops the rest.
            if (Util.AttackerRangeCheck(this.homeBase, this.ec, 1f))
            {
                // with bigger troop camps, this is ok.
                // but on smaller camps, the units will stop and refuse to budge.
                // hence we clear it.
                this.m_nextMoveLocation = m_waypoints[m_waypoints.Count-1];
                m_waypoints.Clear();
            }
            else
            {
                var cur = this.ec.isobody.position;
                this.m_nextMoveLocation = m_waypoints[0];
                this.m_waypoints.Remove(m_waypoints[0]);
                // A waypoint closer than 0.7 is skipped for the one after it, if there is one, so
                // the troop doesn't stall on nearly reached points.
                if (Vector3.Distance(cur, this.m_nextMoveLocation) < 0.7f)
                {
                    if (m_waypoints.Count > 0)
                    {
                        this.m_nextMoveLocation = m_waypoints[0];
                        this.m_waypoints.Remove(m_waypoints[0]);
                    }
                }
            }

            float lastDistanceToTravel = Vector3.Distance(m_nextMoveLocation, ec.isobody.position);
            this.m_distanceToTravel = lastDistanceToTravel;
            // Direction is worked out from the current position, not the previous waypoint, so
            // drift from clamped moves is corrected.
            this.m_nextDirection = m_nextMoveLocation - ec.isobody.position;
            this.m_nextDirection.Normalize();

            return true;
        }

        return false;
    }

    public bool ShouldMove()
    {
        return this.moveEnabled && !this.IsFinalDestinationReached();
    }
    
    public void ResetDebug()
    {
        this.finalWaypoints.Clear();
    }

    private void Reset()
    {
        m_waypoints.Clear();
        m_allWaypointsAdded = false;
        m_distanceToTravel = 0f;
        moveEnabled = true;
        m_distanceTravelled = 0f;
        m_allWaypoints.Clear();
        m_nextDirection = Vector3.zero;
    }

    public List<Vector3> GetAllWaypoints()
    {
        // Returns null until OnAllWaypointsAdded has been called, not an empty list.
        if (m_allWaypointsAdded)
        {
            return m_allWaypoints;
        }
        return null;
    }

    // Grab all waypoints which are the points we want to move towards.
    // Take all these points, find where intersections are with the obstacles
    // and filter them along a line.
    public void AddWaypoint(Vector3 waypoint)
    {
        // Have another list of points that we can work with that include intersections.
        // Waypointlist will have final result of filtered points

        if (m_allWaypoints.Count == 0)
        {
            // The first waypoint of a new path clears the old debug trail.
            ResetDebug();
        }
        m_allWaypoints.Add(waypoint);
        this.OnWaypointAdded(waypoint);

        // Continue processing
        if (m_allWaypointsAdded)
        {
            Vector3 final = waypoint;
            m_waypoints.Clear();
            m_waypoints.Add(m_allWaypoints[0]);
            // Reads index 1, so at least two points must be collected before filtering runs.
            Vector3 last = m_allWaypoints[1];
            for (var i = 2; i < m_allWaypoints.Count; i++)
            {
                var curWp = m_waypoints[m_waypoints.Count - 1];
				// Walks from the last kept point toward each raw point in 0.25 steps; on the first
				// grid square that isn't fully open, the previous raw point, nudged by
				// Util.GetPositionOffset, is kept as a corner.
				LineHelper line = LineHelper.GetOne(curWp, m_allWaypoints[i], 0.25f);
                var ret = line.Next();
                while (!line.Done())
                {
                    ret = line.Next();
                    if (!m_world.IsCompletelyOpenGridSquare(
                        m_world.GameXToWorldPosX(ret.x),
                        m_world.GameYToWorldPosY(ret.y)
                    ))
                    {
                        float tmpX = 0;
                        float tmpY = 0;
                        Util.GetPositionOffset(last, out tmpX, out tmpY);
                        if (tmpX != 0 || tmpY != 0)
                        {
                            last.x += tmpX;
                            last.y += tmpY;
                        }
                        m_waypoints.Add(last);
                        break;
                    }
                }
                // Pooled helper; it must go back even when the walk broke out early.
                LineHelper.PutOneBack(line);

                last = m_allWaypoints[i];
            }
            m_waypoints.Add(final);

            // Adjust points for obstacles
            for (var i = 1; i < m_waypoints.Count; i ++ )
            {
                var curWp = m_waypoints[i];
                var wall = m_world.GetEntityWithTag(curWp, TagEnum.wall);
                // The first and last points are never adjusted, only interior points with a
                // neighbour on each side.
                if (wall != null && i +1 <= m_waypoints.Count - 1)
                {
                    if (!Util.CanMoveThroughWall(m_waypoints[i-1], m_waypoints[i+1], wall, true))
                    {
                        if (OnBlockingWallDetected != null)
                        {
                            OnBlockingWallDetected(wall);
                        }
                    }
                    else
                    {
                        // Deterministic mode uses the battle intersection routine, so replays and
                        // battles compute the same points.
                        if (m_deterministic)
                        {
                            m_waypoints[i] = Util.SquareIntersectForBattle(
                                m_waypoints[i-1],
                                new Bounds(m_waypoints[i], new Vector3(0.5f, 0.5f)),
                                0, 0
                            );
                        }
                        else
                        {
                            m_waypoints[i] = Util.SquareIntersect(
                                m_waypoints[i-1],
                                new Bounds(m_waypoints[i], new Vector3(0.5f, 0.5f)),
                                0, 0
                            );
                        }
                    }
                }

                // Building check
                var building = m_world.GetEntityWithTag(curWp, TagEnum.building);
                if (building != null && i + 1 <= m_waypoints.Count - 1)
                {
                    if (OnBlockingBuildingDetected != null)
                    {
                        OnBlockingBuildingDetected(building);
                    }
                }
            }

            // Log the final waypoints
            if (PathingHelper.m_showDebug)
            {
                foreach (var wp in m_waypoints)
                {
                    this.finalWaypoints.Add(wp);
                }

                Util.VisualizePoints(finalWaypoints, finalWaypoints, Color.yellow);
                Util.VisualizePoints(m_allWaypoints, m_allWaypoints, Color.red);
            }

            // Fires on every refilter, not just once per path.
            if (OnAllWaypointsProcessed != null)
            {
                OnAllWaypointsProcessed();
            }
        }
    }

    public bool AreAllWaypointsAdded()
    {
        return m_allWaypointsAdded;
    }

    // Cannot accept new waypoints after this has been set.
    public void OnAllWaypointsAdded()
    {
        m_allWaypointsAdded = true;
        if (allWaypointsAddedCallback != null)
        {
            allWaypointsAddedCallback();
        }
    }

    public bool IsMoving()
    {
        return m_isMoving;
    }

    // Will move the gameobject if we are still on the path.
    // Otherwise will not move the gameobject.
    // Returns true if we acquire a new point.
    public bool Update(EntityController gameObject, float speed)
    {
        // With no home base set, the troop never moves and IsMoving stays as it was.
        if (this.homeBase == null)
        {
            return false;
        }

        m_isMoving = false;
        var r = false;
        if (!IsFinalDestinationReached())
        {
            // Near the home base a new waypoint is taken every tick, not only when the current one
            // is reached.
            if (IsWaypointReached() || Util.AttackerRangeCheck(this.homeBase, gameObject, 1f))
            {
                r = TryToSetupNextWaypoint();
            }

            Move(gameObject, speed);
            m_isMoving = true;
        }

        return r;
    }
}
