/*
 * Contracts for a pathing helper ticked through FixedUpdate, and for a receiver fed waypoints one
 * at a time.
 */
using System;
using UnityEngine;

public interface ITroopHelperHelper
{
	void FixedUpdate();
	void CancelPathing();
    void PathTo(Vector3 location, Action onComplete = null);
}

public interface IWaypointReceiver
{
    void ClearWaypoints();
    void AddWaypoint(Vector3 waypoint);
    void OnAllWaypointsAdded();
}
