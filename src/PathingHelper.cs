using System;
using System.Collections;
using System.Collections.Generic;
using NemesisPathing;
using UnityEngine;

/// <summary>
/// Per-entity path requests on top of PatherInternal. FindPath and FindPathImmed ask at once;
/// FindPathQueued waits its turn in a shared queue that ProcessPathingQueue serves, a few
/// requests a frame, each searched to the end before its onComplete runs. A newer request, or
/// Stop, replaces or drops a request still waiting.
/// </summary>
public class PathingHelper
{
	public PathingHelper(EntityController ec, IWaypointReceiver waypointReceiver)
	{
		this.ec = ec;
		this.m_waypointReceiver = waypointReceiver;
		this.m_pather = new PatherInternal();
	}

	public static void StaticInit()
	{
		PathingHelper.m_queue = new Queue<PathingHelper>();
	}

	/// <summary>
	/// Without an evaluator (citizens) the traveler rules apply. Searches may end in a partial
	/// path, and look at no more nodes than the pathing grid has cells.
	/// </summary>
	public void Start(EntityController ec, IPathCostEvaluator evaluator)
	{
		this.ec = ec;
		if (evaluator == null)
		{
			evaluator = PathEvaluatorMgr.TravelerEvaluator;
		}
		this.m_pather.InitWithObject(ec, evaluator);
		this.m_options = new AStarQueryOptions();
		this.m_options.ComputePartialPath = true;
		this.m_options.MaxNodesToSearch = Main.PATHFINDING_GRID_SIZE * Main.PATHFINDING_GRID_SIZE;
		this.m_options.ShowDebug = PathingHelper.m_showDebug;
		evaluator.InitOptions(this.m_options);
	}

	public void Stop()
	{
		this.m_queued = false;
		this.m_pather.Stop();
	}

	public void FindPath(Vector3 toPos)
	{
		this.FindPath(this.ec.isobody.position, toPos, this.m_waypointReceiver);
	}

	public void FindPath(Vector3 fromPos, Vector3 toPos, IWaypointReceiver receiver)
	{
		this.m_queued = false;
		this.m_pather.FindPath(fromPos, toPos, receiver, this.m_options);
	}

	public void FindPathImmed(Vector3 fromPos, Vector3 toPos, IWaypointReceiver receiver)
	{
		this.m_queued = false;
		this.m_pather.FindPathImmed(fromPos, toPos, receiver, this.m_options);
	}

	public void FindPathQueued(Vector3 toPos, Action onComplete)
	{
		this.FindPathQueued(this.ec.isobody.position, toPos, this.m_waypointReceiver, onComplete);
	}

	public void FindPathQueued(Vector3 fromPos, Vector3 toPos, IWaypointReceiver receiver, Action onComplete)
	{
		this.m_queuedFrom = fromPos;
		this.m_queuedTo = toPos;
		this.m_queuedReceiver = receiver;
		this.m_queuedOnComplete = onComplete;
		if (!this.m_queued)
		{
			this.m_queued = true;
			PathingHelper.m_queue.Enqueue(this);
		}
	}

	public static void ClearPathingQueues()
	{
		foreach (PathingHelper helper in PathingHelper.m_queue)
		{
			helper.m_queued = false;
		}
		PathingHelper.m_queue.Clear();
	}

	/// <summary>
	/// Runs for the life of the game, serving PATHS_PER_FRAME queued requests a frame. An error in
	/// one request is logged and does not stop the queue.
	/// </summary>
	public static IEnumerator ProcessPathingQueue()
	{
		while (true)
		{
			int served = 0;
			while (served < PathingHelper.PATHS_PER_FRAME && PathingHelper.m_queue.Count > 0)
			{
				PathingHelper helper = PathingHelper.m_queue.Dequeue();
				if (!helper.m_queued)
				{
					continue;
				}
				helper.m_queued = false;
				served++;
				Action onComplete = helper.m_queuedOnComplete;
				helper.m_queuedOnComplete = null;
				try
				{
					helper.m_pather.FindPathImmed(helper.m_queuedFrom, helper.m_queuedTo, helper.m_queuedReceiver, helper.m_options);
					if (onComplete != null)
					{
						onComplete();
					}
				}
				catch (Exception e)
				{
					DBG.Log("PathingHelper: queued path failed: " + e, DBG.LogSeverity.ERROR);
				}
			}
			yield return null;
		}
	}

	public static bool m_showDebug;

	private const int PATHS_PER_FRAME = 8;

	private static Queue<PathingHelper> m_queue;

	private EntityController ec;

	private IWaypointReceiver m_waypointReceiver;

	private PatherInternal m_pather;

	private AStarQueryOptions m_options;

	private bool m_queued;

	private Vector3 m_queuedFrom;

	private Vector3 m_queuedTo;

	private IWaypointReceiver m_queuedReceiver;

	private Action m_queuedOnComplete;
}
