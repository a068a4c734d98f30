/*
 * Per-entity front end to the shared cached A* pather. It converts world positions to grid cells
 * by adding half the world size, sends path requests, and turns the returned grid nodes back into
 * world waypoints for an IWaypointReceiver. InitWithObject must run first to bind the entity,
 * pather, world and evaluator. The m_age counter goes up on every request and on Stop, and results
 * tagged with an older value are ignored.
 */
using System;
using System.Collections.Generic;
using NemesisPathing;
using UnityEngine;

public class PatherInternal
{
	public PatherInternal()
	{
		// Ids start at 1 and each instance takes the next one; GetPositionOffset mixes the id into
		// its hash.
		this.m_id = PatherInternal.m_nextId++;
	}

	public int Id
	{
		get
		{
			return this.m_id;
		}
	}

	~PatherInternal()
	{
		this.ReleaseDebugLastPath();
	}

	public void GetPositionOffset(XYPair waypoint, int waypointNum, out float offsetX, out float offsetY)
	{
		if (waypoint.positionEvent == XYPair.PositionEvent.PartialBlock)
		{
			offsetX = 0f;
			offsetY = 0f;
			int codes = this.m_world.GetCodes(waypoint.x + (int)this.m_worldOffset.x, waypoint.y + (int)this.m_worldOffset.y);
			// The cell's partial-block bits push the waypoint 0.4 cells along each axis. Negative
			// bits are checked last, so if both signs are set on one axis the offset is -0.4.
			if (World.CheckCodeBit(codes, World.GridCode.PartialPosX))
			{
				offsetX = 0.4f;
			}
			if (World.CheckCodeBit(codes, World.GridCode.PartialPosY))
			{
				offsetY = 0.4f;
			}
			if (World.CheckCodeBit(codes, World.GridCode.PartialNegX))
			{
				offsetX = -0.4f;
			}
			if (World.CheckCodeBit(codes, World.GridCode.PartialNegY))
			{
				offsetY = -0.4f;
			}
		}
		else if (waypointNum % 3 == 0)
		{
			int num = waypoint.x;
			int num2 = waypoint.y;
			// Every third ordinary waypoint gets a hash of its cell and the id. After wrapping
			// multiplication, masking to 0..255 and centring to -128..127, the value is scaled by
			// 1/256 and then by 0, so both offsets come out 0.
			int num3 = 40025767 * num2 + 2000007809 * (this.m_id + 1) + 10022069 * num;
			int num4 = 70000043 * num + 7919 * (this.m_id + 1) + 478391 * num2;
			num = num3;
			num2 = num4;
			num &= 255;
			num2 &= 255;
			num -= 128;
			num2 -= 128;
			offsetX = (float)num * 0.00390625f * 0f;
			offsetY = (float)num2 * 0.00390625f * 0f;
		}
		else
		{
			offsetX = 0f;
			offsetY = 0f;
		}
	}

	public void InitWithObject(EntityController gameObject, IPathCostEvaluator evaluator)
	{
		this.ec = gameObject;
		this.m_pather = Main.GetInstance().Pather;
		// Half the world size maps centred world coordinates to grid indices: in a 100x80 world,
		// position (-3.2, 5.6) becomes cell (47, 46) after rounding.
		this.m_worldOffset = new Vector3(Main.GetInstance().m_world.Width / 2f, Main.GetInstance().m_world.Height / 2f, 0f);
		this.m_world = Main.GetInstance().m_world;
		this.m_evaluator = evaluator;
	}

	private void ReleaseDebugLastPath()
	{
	}

	public void FindPath(Vector3 fromPos, Vector3 toPos, IWaypointReceiver receiver, AStarQueryOptions options)
	{
		this.m_receiver = receiver;
		toPos = new Vector3(toPos.x, toPos.y, 0f);
		this.ReleaseDebugLastPath();
		this.m_startingPosition = fromPos;
		this.m_moveToPosition = toPos;
		fromPos += this.m_worldOffset;
		toPos += this.m_worldOffset;
		// Without options, the search is capped at DEFAULT_NUM_NODES_SEARCH nodes and returns no
		// partial path.
		if (options == null)
		{
			options = new AStarQueryOptions();
			options.ComputePartialPath = false;
			options.MaxNodesToSearch = PatherInternal.DEFAULT_NUM_NODES_SEARCH;
		}
		this.m_age++;
		// The age is captured now, so a callback that arrives after a newer request or Stop is
		// discarded by onPathComplete.
		int ageWhenRequested = this.m_age;
		Action<Path> callback = delegate(Path _path)
		{
			this.onPathComplete(_path, ageWhenRequested);
		};
		this.m_pather.FindPath((int)Mathf.Round(fromPos.x), (int)Mathf.Round(fromPos.y), (int)Mathf.Round(toPos.x), (int)Mathf.Round(toPos.y), callback, this.ec, this.m_evaluator, options);
	}

	public void FindPathImmed(Vector3 fromPos, Vector3 toPos, IWaypointReceiver receiver, AStarQueryOptions options)
	{
		this.m_receiver = receiver;
		toPos = new Vector3(toPos.x, toPos.y, 0f);
		this.ReleaseDebugLastPath();
		this.m_startingPosition = fromPos;
		this.m_moveToPosition = toPos;
		fromPos += this.m_worldOffset;
		toPos += this.m_worldOffset;
		if (options == null)
		{
			options = new AStarQueryOptions();
			options.ComputePartialPath = false;
			options.MaxNodesToSearch = PatherInternal.DEFAULT_NUM_NODES_SEARCH;
		}
		this.m_age++;
		Action<Path> callback = delegate(Path _path)
		{
			this.onPathComplete(_path, this.m_age);
		};
		this.m_pather.FindPathImmed((int)Mathf.Round(fromPos.x), (int)Mathf.Round(fromPos.y), (int)Mathf.Round(toPos.x), (int)Mathf.Round(toPos.y), callback, this.ec, this.m_evaluator, options);
	}

	private void onPathComplete(Path p, int ageWhenRequested)
	{
		if (ageWhenRequested != this.m_age)
		{
			return;
		}
		if (p.Valid || p.Partial)
		{
			// Waypoints are added in this order: start, path nodes, then the requested target.
			// OnAllWaypointsAdded fires only for a full valid path, and before the target is
			// appended.
			this.m_receiver.ClearWaypoints();
			this.m_receiver.AddWaypoint(this.m_startingPosition);
			Stack<XYPair> nodes = p.GetNodes();
			// Subtracting the rounded offset turns grid nodes back into world positions: with
			// offset (50, 40), node (47, 46) becomes (-3, 6).
			int num = (short)Mathf.Round(this.m_worldOffset.x);
			int num2 = (short)Mathf.Round(this.m_worldOffset.y);
			Vector3 zero = Vector3.zero;
			foreach (XYPair xypair in nodes)
			{
				int num3 = xypair.x - num;
				int num4 = xypair.y - num2;
				zero.x = (float)num3;
				zero.y = (float)num4;
				this.m_receiver.AddWaypoint(zero);
			}
			if (!p.Partial && p.Valid)
			{
				this.m_receiver.OnAllWaypointsAdded();
			}
			this.m_receiver.AddWaypoint(this.m_moveToPosition);
		}
	}

	public void CloseQuery(AStarQueryContext context)
	{
		this.m_pather.GetAstar().CloseQuery(context);
	}

	public void Stop()
	{
		this.ReleaseDebugLastPath();
		// Bumping the age makes any pending result stale.
		this.m_age++;
	}

	public void ResetPaths()
	{
	}

	public Action<Vector3> OnDirectionChangeCallback = delegate(Vector3 direction)
	{
	};

	public void RenderDebug()
	{
	}

	private void _RenderDebug1()
	{
		if (!PathingHelper.m_showDebug)
		{
			return;
		}
		DBG.Log("PatherInternal: Trying to render debug but PATHER_INTERNAL_ENABLE_DEBUG isn't set", DBG.LogSeverity.WARN);
	}

	public const int DEFAULT_NUM_NODES_SEARCH = 100;

	private int m_id;

	public Vector3 targetPosition;

	private AstarWithCaching m_pather;

	public float m_speed = 5f;

	private string m_currentDirection;

	private Vector3 m_moveToPosition;

	private Vector3 m_worldOffset;

	private World m_world;

	private IPathCostEvaluator m_evaluator;

	private IWaypointReceiver m_receiver;

	private int m_age;

	public float nextWaypointDistance = 0.01f;

	private EntityController ec;

	private const float MAX_CELL_OFFSET_PERCENT = 0f;

	private const float oo_256 = 0.00390625f;

	private Vector3 m_startingPosition;

	private static int m_nextId = 1;

	public delegate void onEndOfPathReachedEvent();
}
