/*
 * Makes an idle troop wander near its assigned home and switches its idle animations on and off.
 * The constructor creates a waypoint helper and a pathing helper for the same entity, and queued
 * path requests feed waypoints into that waypoint helper. Each FixedUpdate advances the waypoint
 * helper, swaps the display state between walk and idle, and while standing still flips idle
 * animations on a random 3 to 8 second timer. SetTroopHome must be called before any movement
 * happens, because the waypoint helper's Update returns at once while it has no home base.
 */
using UnityEngine;
using System;

/**
 * This class helps coordinate the troop ai which acts
 * as idle helper.  It helps idle troops in the arena wander
 * around in a random pattern.
 */
[System.Serializable]
public class TroopHelper_HomeHelper : ITroopHelperHelper
{
    private PathingHelper m_pather;
    private TroopHomeWaypointHelper m_waypointer;
    private Vector3 m_positionInFormation;
    private EntityController ec;

    private float m_idleCooldown;
    private bool m_playingAnimations = false;
    private bool m_isMoving = false;

    public TroopHelper_HomeHelper(TroopHelper troop)
    {
        ec = troop.ec;
        m_waypointer = new TroopHomeWaypointHelper(ec);
        m_pather = new PathingHelper(ec, m_waypointer);

        // Starts the pather with the home evaluator, so home paths are judged differently from
        // battle paths.
        m_pather.Start(ec, PathEvaluatorMgr.TroopHomeEvaluator);
    }

    public void SetTroopHome(EntityController home)
    {
        m_waypointer.homeBase = home;
    }

    public void Reset()
    {
        m_isMoving = false;
        // Random start delay in seconds, so troops placed together do not all switch animations at
        // the same moment.
        m_idleCooldown = Util.RandomFloatBetween(3, 8);
        // Coin flip for the starting state, so the first time the timer runs out roughly half the
        // troops stop their animations and half start them.
        m_playingAnimations = Util.RandomFloatBetween(0, 1) > 0.5f ? true : false;
        m_waypointer.ClearWaypoints();
    }

    public void CancelPathing()
    {
        m_waypointer.ClearWaypoints();
    }

    public bool CanSalute()
    {
        return false;
    }

    public void PathTo(Vector3 location, System.Action onComplete)
    {
        // The request is queued and does not run at once, and a null onComplete is allowed.
        m_pather.FindPathQueued(ec.isobody.position, location, m_waypointer, () => {
            if (onComplete != null)
            {
                onComplete();
            }
        });
    }

    public void FixedUpdate()
    {
        m_waypointer.Update(ec, ec.isobody.speed);

        // Handle idle animation cooldown
        if (!m_isMoving)
        {
            // When the timer runs out, the animation state flips and the troop faces down again
            // before a new 3 to 8 second delay starts.
            if (m_idleCooldown <= 0)
            {
                if (m_playingAnimations)
                {
                    ec.isobody.direction = Vector3.down;
                    ec.ChangeDisplayState(TagEnum.idle);
                    ec.display.StopAnimations();
                    m_playingAnimations = false;
                }
                else
                {
                    ec.isobody.direction = Vector3.down;
                    ec.ChangeDisplayState(TagEnum.idle);
                    ec.display.PlayAnimations();
                    m_playingAnimations = true;
                }
                m_idleCooldown = Util.RandomFloatBetween(3, 8);
            }

            // Inside FixedUpdate, Unity's Time.deltaTime returns the fixed step, so this counts
            // down in physics time.
            m_idleCooldown -= Time.deltaTime;
        }
        else
        {
            // Holding the timer at 0 while walking means the animation flips on the first idle
            // tick after the troop stops.
            m_idleCooldown = 0;
        }

        // This is checked after the timer block, so m_isMoving only affects the timer on the next
        // tick.
        if (!m_waypointer.IsMoving())
        {
            m_isMoving = false;
            ec.ChangeDisplayState(TagEnum.idle);
        }
        else if (m_waypointer.IsMoving() && ec.currentDisplayAction != TagEnum.walk)
        {
            ec.ChangeDisplayState(TagEnum.walk);
            m_isMoving = true;
        }
    }
}
