/*
 * Turns a stream of path points into a pruned list of targets and steps an entity along them at
 * the fixed-step rate. Points arrive through AddWaypoint. After OnAllWaypointsAdded sets the flag,
 * the next AddWaypoint call is taken as the destination and triggers the rebuild: line-of-sight
 * pruning, wall and building checks, debug drawing and the OnAllWaypointsProcessed event. Update
 * then takes targets one at a time through TryToSetupNextWaypoint and advances with Move; the two
 * share the remaining distance and direction. ClearWaypoints returns the helper to its empty state
 * so it can be reused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class WaypointHelper : IWaypointReceiver
{
	// waypoint state
	[SerializeField]
	private List<Vector3> m_waypoints;
	private List<Vector3> db1;
	[SerializeField]
	private bool m_allWaypointsAdded;
	private Vector3 m_nextMoveLocation;
    /// <summary>
    /// Remaining distance to the current target; at or below 0.1 the target counts as reached.
    /// </summary>
    [SerializeField]
    private float m_distanceToTravel;
    private Vector3 m_nextDirection; // save off normalized direction instead of recalculating each time
    public Action<EntityController> OnBlockingWallDetected;
	public Action<EntityController> OnBlockingBuildingDetected;
	public Action<Vector3> OnWaypointAdded = delegate {};
	public Action allWaypointsAddedCallback;
	public Action OnAllWaypointsProcessed;
	
    /// <summary>
    /// False for citizen, citizen_female and caravan entities, which then keep their intermediate
    /// points during the rebuild.
    /// </summary>
    private bool m_shouldSmooth;

	private EntityController ec;
	private World m_world;
	/// <summary>
	/// Chooses Util.SquareIntersectForBattle over Util.SquareIntersect when a point on a passable
	/// wall is moved.
	/// </summary>
	private bool m_deterministic;
	public bool moveEnabled = true;
	private float m_distanceTravelled;
	/// <summary>
	/// Every point received since the last reset, unpruned, in arrival order.
	/// </summary>
	private List<Vector3> m_allWaypoints;

    public WaypointHelper(EntityController ec) 
	{
		Init(ec, false);
	}
	
	public WaypointHelper(EntityController ec, bool deterministic)
	{
		Init(ec, deterministic);	
	}
	
	private void Init(EntityController ec, bool deterministic)
	{
        m_world = Main.GetInstance().m_world;
		
		m_waypoints = new List<Vector3>();
		db1 = new List<Vector3>();
		m_allWaypoints = new List<Vector3>();
		
		this.ec = ec;
		m_deterministic = deterministic;
		
		m_allWaypointsAdded = false;

		// dirty hack
		m_shouldSmooth = !(ec.entityId == TagEnum.citizen || ec.entityId == TagEnum.citizen_female || ec.entityId == TagEnum.caravan);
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

	/// <summary>
	/// Steps along the saved direction by fixedDeltaTime × speed; speed 2 at 0.02 s moves 0.04. A
	/// step that would leave the world grid is dropped and the remaining distance is zeroed, so the
	/// next Update treats the target as reached and moves on.
	/// </summary>
	private void Move(EntityController gameObject, float speed)
	{
        float dt = Time.fixedDeltaTime;
		Vector3 curPos = gameObject.isobody.position;
		Vector3 newPos = curPos + m_nextDirection * dt * speed;
	
		int x = Main.GetInstance().GetWorld().GamePosToWorldPosX(newPos);
        int y = Main.GetInstance().GetWorld().GamePosToWorldPosY(newPos);
		if( x < 0 || x >= Main.GetInstance().GetWorld().Width || y < 0 || y >= Main.GetInstance().GetWorld().Height )
		{
			m_distanceToTravel = 0;
			return;
		}
		
		gameObject.SetPosition(newPos);
	
        // The direction is normalized, so its magnitude is 1, or 0 before any target is set, in
        // which case the credited distance is 0.
        float distanceTravelled = m_nextDirection.magnitude * Time.fixedDeltaTime * speed;
		m_distanceTravelled += distanceTravelled;
        m_distanceToTravel -= distanceTravelled;
	}

	/// <summary>
	/// True only once the final point has arrived, the queue is empty and the last target is within
	/// 0.1.
	/// </summary>
	public bool IsFinalDestinationReached()
	{
		return IsWaypointReached() && m_allWaypointsAdded && m_waypoints.Count == 0;
	}

	private bool IsWaypointReached()
	{
		return m_distanceToTravel <= 0.1f;
	}

	/// <summary>
	/// Takes the next target. If it lies within 0.7 of the entity and another target remains, that
	/// one is skipped too, at most once per call. Distance and direction are measured from the
	/// current position, not from the previous target.
	/// </summary>
	private bool TryToSetupNextWaypoint()
	{
        //  this functions throws away points that are too close to player
		if (m_waypoints.Count > 0)
		{
            Vector3 prevWaypoint = ec.isobody.position;
			m_nextMoveLocation = m_waypoints[0];
	
			m_waypoints.Remove(m_waypoints[0]);
			
			// check to see if the previous point in the path is too close and remove it if it is and there are any more
			if (Vector3.Distance(prevWaypoint, m_nextMoveLocation) < 0.7f && m_waypoints.Count > 0)
			{
				m_nextMoveLocation = m_waypoints[0];
				m_waypoints.Remove(m_waypoints[0]);
			}
			
			float distanceToTravel = Vector3.Distance(m_nextMoveLocation, ec.isobody.position);
			
            m_distanceToTravel = distanceToTravel;
            m_nextDirection = m_nextMoveLocation - ec.isobody.position;
            m_nextDirection.Normalize();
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
	db1.Clear();
}
	
	/// <summary>
	/// Leaves db1 and m_nextMoveLocation as they are, and re-enables movement.
	/// </summary>
	private void Reset()
	{
		m_waypoints.Clear();
		m_allWaypointsAdded = false;
        m_distanceToTravel = 0.0f;
		moveEnabled = true;
		m_distanceTravelled = 0;
		m_allWaypoints.Clear ();
        m_nextDirection = Vector3.zero;
	}

	/// <summary>
	/// Returns null until the path is complete, so callers never receive a partial list.
	/// </summary>
	public List<Vector3> GetAllWaypoints()
	{
		if( m_allWaypointsAdded )
			return m_allWaypoints;

		return null;
	}

	public void AddWaypoint(Vector3 waypoint)
	{
		// The first point after a reset also clears the debug points.
		if( m_allWaypoints.Count == 0 )
		{
			ResetDebug();
		}

		m_allWaypoints.Add(waypoint);
		OnWaypointAdded(waypoint);

		// Only a point added after OnAllWaypointsAdded triggers the rebuild, and that point
		// becomes the destination p0. At least two points must be stored, since index 1 is read.
		if( m_allWaypointsAdded )
		{
			Vector3 p0 = waypoint;

			// ensure waypoints goes through first point
			m_waypoints.Clear();
			m_waypoints.Add(m_allWaypoints[0]);

			// p1 is the candidate just before point i. It is kept only when the line from the last
			// kept point to point i is not clear. Example: with A,B,C,D, a clear line A→C and a
			// blocked line A→D, B is dropped, C is kept and D is appended as the destination,
			// giving A,C,D.
			Vector3 p1 = m_allWaypoints[1];

            for (int i = 2; i < m_allWaypoints.Count; ++i)
            {
                // if nothing is blocking the entity
                // then add the current waypoint
                // for any point that is blocked, go back to the previous
                // position and add that waypoint
                LineHelper lh = LineHelper.GetOne(m_waypoints[m_waypoints.Count - 1], m_allWaypoints[i], 0.25f);
                // The line is sampled every 0.25; the first sample, taken here, is not tested.
                Vector3 nextPointOnLine = lh.Next();
                while (!lh.Done())
                {
                    nextPointOnLine = lh.Next();

                    // With smoothing off, the first tested sample keeps the point, so points
                    // survive unless the line ends after a single sample.
                    if (!m_shouldSmooth || !m_world.IsCompletelyOpenGridSquare(m_world.GameXToWorldPosX(nextPointOnLine.x), m_world.GameYToWorldPosY(nextPointOnLine.y)))
                    {
                        // add stagger
						float offcntX = 0;
						float offcntY = 0;
						Util.GetPositionOffset(p1, out offcntX, out offcntY);
                        if (offcntX != 0 || offcntY != 0)
                        {
                            p1.x += offcntX;
                            p1.y += offcntY;
                        }

                        m_waypoints.Add(p1);
                        break;
                    }
                }
                // Returns the line helper to its pool.
                LineHelper.PutOneBack(lh);

                p1 = m_allWaypoints[i];
            }
			

			// make sure the destination is on the path
            m_waypoints.Add(p0);

            // Index 0 is the start and is never checked; the last point is exempt from both wall
            // handling and building reports.
            for (int i = 1; i < m_waypoints.Count; ++i)
            {
                // p holds the original position, so the building check below uses it even if the
                // wall step moved the point.
                Vector3 p = m_waypoints[i];

                // 1. check if point on walls
                EntityController wall = m_world.GetEntityWithTag(p, TagEnum.wall);
                if (wall != null)
                {
                    if (i + 1 <= m_waypoints.Count - 1)
                    {
                        if (!Util.CanMoveThroughWall(m_waypoints[i - 1], m_waypoints[i + 1], wall))
                        {   
                            if( OnBlockingWallDetected != null )
                                OnBlockingWallDetected(wall);
                        }
                        else
                        {
                            if (m_deterministic)
                            {
                                // The point is replaced by where the line from the previous point
                                // meets a 0.5×0.5 square around it.
                                m_waypoints[i] = Util.SquareIntersectForBattle(m_waypoints[i - 1], new Bounds(m_waypoints[i], new Vector3(0.5f, 0.5f, 0.0f)));
                            }
                            else
                            {
                                m_waypoints[i] = Util.SquareIntersect(m_waypoints[i - 1], new Bounds(m_waypoints[i], new Vector3(0.5f, 0.5f, 0.0f)));
                            }
                        }
                    }
                }

                EntityController building = m_world.GetEntityWithTag(p, TagEnum.building);
                if (building != null && i + 1 <= m_waypoints.Count - 1)
                {
					if( OnBlockingBuildingDetected != null )
						OnBlockingBuildingDetected(building);
                }
            }

			if( PathingHelper.m_showDebug )
			{
				foreach( var P in m_waypoints )
				{
					db1.Add(P);
				}
				Util.VisualizePoints(db1, db1, Color.yellow);
				Util.VisualizePoints(m_allWaypoints, m_allWaypoints, Color.red);
			}
			
			if( OnAllWaypointsProcessed != null )
				OnAllWaypointsProcessed();
		}
	}
	
	public bool AreAllWaypointsAdded()
	{
		return m_allWaypointsAdded;
	}
	
	/// <summary>
	/// Only sets the flag and runs the callback; the rebuild waits for the next AddWaypoint call.
	/// </summary>
	public void OnAllWaypointsAdded()
	{
		m_allWaypointsAdded = true;
		if( allWaypointsAddedCallback != null )
			allWaypointsAddedCallback();
			
	}
	
	/// <summary>
	/// Returns true only on a call that set up a new target. Move runs even when no new target was
	/// taken, continuing along the previous direction.
	/// </summary>
	public bool Update (EntityController gameObject, float speed)
	{
		bool returnedTrue = false;
		if( !IsFinalDestinationReached() )
		{
			if (IsWaypointReached())
			{
				returnedTrue = TryToSetupNextWaypoint();
			}

			// try to move
			Move(gameObject, speed);
		}
		return returnedTrue;
	}
}
