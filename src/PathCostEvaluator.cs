using System.Collections.Generic;
using NemesisPathing;

/// <summary>
/// Prices the grid for one kind of walker, set up in PathEvaluatorMgr: the first rule that matches
/// a cell's codes gives its cost, and a cell that no rule matches costs the ground cost.
/// </summary>
public class PathCostEvaluator : IPathCostEvaluator
{
	/// <summary>
	/// Walls and Buildings rules block (-1) unless the query's options let the walker through them.
	/// </summary>
	public enum Pass
	{
		Always,
		Walls,
		Buildings
	}

	private struct Rule
	{
		public World.GridCode m_anyOf;
		public World.GridCode m_noneOf;
		public int m_cost;
		public Pass m_pass;
	}

	public PathCostEvaluator(int groundCost, bool throughWalls, bool throughBuildings, bool allowDiagonals = true)
	{
		this.m_groundCost = groundCost;
		this.m_minCost = groundCost;
		this.m_throughWalls = throughWalls;
		this.m_throughBuildings = throughBuildings;
		this.m_allowDiagonals = allowDiagonals;
	}

	/// <summary>
	/// Adds the next rule: a cell with any of the codes anyOf and none of noneOf costs cost (-1: it
	/// cannot be entered).
	/// </summary>
	public PathCostEvaluator If(World.GridCode anyOf, int cost, Pass pass = Pass.Always, World.GridCode noneOf = 0)
	{
		Rule rule;
		rule.m_anyOf = anyOf;
		rule.m_noneOf = noneOf;
		rule.m_cost = cost;
		rule.m_pass = pass;
		this.m_rules.Add(rule);
		if (cost >= 0 && cost < this.m_minCost)
		{
			this.m_minCost = cost;
		}
		return this;
	}

	public void InitOptions(AStarQueryOptions options)
	{
		options.AllowPathingThroughWalls = this.m_throughWalls;
		options.AllowPathingThroughBuildings = this.m_throughBuildings;
	}

	public int GetCost(int codes, AStarQueryOptions options)
	{
		for (int i = 0; i < this.m_rules.Count; i++)
		{
			Rule rule = this.m_rules[i];
			if (World.CheckCodeBit(codes, rule.m_anyOf) && !World.CheckCodeBit(codes, rule.m_noneOf))
			{
				if ((rule.m_pass == Pass.Walls && !options.AllowPathingThroughWalls) || (rule.m_pass == Pass.Buildings && !options.AllowPathingThroughBuildings))
				{
					return -1;
				}
				return rule.m_cost;
			}
		}
		return this.m_groundCost;
	}

	public int MinCost
	{
		get
		{
			return this.m_minCost;
		}
	}

	public bool AllowDiagonals
	{
		get
		{
			return this.m_allowDiagonals;
		}
	}

	private List<Rule> m_rules = new List<Rule>();

	private int m_groundCost;

	private int m_minCost;

	private bool m_throughWalls;

	private bool m_throughBuildings;

	private bool m_allowDiagonals;
}
