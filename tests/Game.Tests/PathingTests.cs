using System;
using System.Collections.Generic;
using NemesisPathing;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The pather as Main wires it (PatherInternal needs Main.GetInstance(), set only by the full boot): a World of
// GlobalVars' size, an Astar component and AstarWithCaching in front, with the options PathingHelper.Start sets.
public class PathingTests
{
	readonly World m_world = new World();
	readonly AstarWithCaching m_pather;
	bool m_done, m_valid, m_partial;
	List<XYPair> m_nodes;

	public PathingTests()
	{
		PriorityTree.StaticInit();
		NemesisPathing.Path.StaticInit();
		AStarNode.StaticInit();
		PathEvaluatorMgr.StaticInit();
		m_world.Init(GlobalVars.WorldWidth, GlobalVars.WorldHeight);
		Astar astar = new GameObject().AddComponent<Astar>();
		astar.Init(m_world);
		m_pather = new AstarWithCaching(astar);
		SetWall(30, 30, 15, 45);
	}

	void SetWall(int x0, int x1, int y0, int y1, bool on = true)
	{
		for (int x = x0; x <= x1; x++)
			for (int y = y0; y <= y1; y++)
				m_world.SetCode(x, y, World.GridCode.Wall, on);
	}

	// A ring of walls two cells round the goal.
	void WallInGoal()
	{
		SetWall(38, 42, 28, 32);
		SetWall(39, 41, 29, 31, false);
	}

	void Find(IPathCostEvaluator evaluator, bool partial = true, bool immediate = true)
	{
		AStarQueryOptions options = new AStarQueryOptions();
		options.ComputePartialPath = partial;
		options.MaxNodesToSearch = Main.PATHFINDING_GRID_SIZE * Main.PATHFINDING_GRID_SIZE;
		evaluator.InitOptions(options);
		m_done = false;
		Action<NemesisPathing.Path> done = p => { m_done = true; m_valid = p.Valid; m_partial = p.Partial; m_nodes = new List<XYPair>(p.GetNodes()); };
		if (immediate)
			m_pather.FindPathImmed(20, 30, 40, 30, done, null, evaluator, options);
		else
			m_pather.FindPath(20, 30, 40, 30, done, null, evaluator, options);
	}

	bool CrossesWall()
	{
		return m_nodes.Exists(n => World.CheckCodeBit(m_world.GetCodes(n.x, n.y), World.GridCode.Wall));
	}

	[Fact]
	public void WalkerGoesRoundTheWallAndWallSmasherGoesThrough()
	{
		Find(PathEvaluatorMgr.TravelerEvaluator);
		Assert.True(m_valid);
		Assert.False(CrossesWall());
		Assert.Equal((20, 30, 40, 30), (m_nodes[0].x, m_nodes[0].y, m_nodes[^1].x, m_nodes[^1].y));
		int roundabout = m_nodes.Count;
		Find(PathEvaluatorMgr.WallSmashEvaluator);
		Assert.True(m_valid);
		Assert.True(CrossesWall());
		Assert.True(m_nodes.Count < roundabout);
	}

	[Fact]
	public void WalledInGoalGivesPartialPathOrNone()
	{
		WallInGoal();
		Find(PathEvaluatorMgr.TravelerEvaluator);
		Assert.True(m_partial && !m_valid && !CrossesWall());
		Assert.Equal(3, Math.Max(Math.Abs(m_nodes[^1].x - 40), Math.Abs(m_nodes[^1].y - 30)));
		Find(PathEvaluatorMgr.TravelerEvaluator, false);
		Assert.False(m_partial || m_valid);
		Assert.Empty(m_nodes);
	}

	[Fact]
	public void CachedPathIsDroppedWhenTheGridChanges()
	{
		Find(PathEvaluatorMgr.TravelerEvaluator);
		Assert.True(m_valid);
		SetWall(30, 30, 0, 59);
		Find(PathEvaluatorMgr.TravelerEvaluator);
		Assert.False(m_valid);
	}

	[Fact]
	public void LongSearchFinishesInLaterFrames()
	{
		WallInGoal();
		Find(PathEvaluatorMgr.TravelerEvaluator, true, false);
		Assert.False(m_done);
		Engine.Run(3);
		Assert.True(m_done && m_partial);
	}
}
