using System;
using System.Collections.Generic;
using UnityEngine;

namespace NemesisPathing
{
	/// <summary>
	/// A* over the world grid. A query with m_completeInstantly runs to the end at once; any other
	/// query runs up to NODES_PER_FRAME nodes at once and then goes on in Update, NODES_PER_FRAME
	/// nodes a frame shared by the waiting queries in order. The caller gets the finished context
	/// and must hand it back with CloseQuery.
	/// </summary>
	public class Astar : MonoBehaviour
	{
		public void Init(World world)
		{
			this.m_world = world;
			this.m_pending = new List<Astar.Query>();
			this.m_freeContexts = new Stack<AStarQueryContext>();
		}

		public void SetWorld(World world)
		{
			this.m_world = world;
		}

		public World GetWorld()
		{
			return this.m_world;
		}

		/// <summary>
		/// Cells are grid indices and are clamped onto the grid. The goal counts as reached on any
		/// cell within options.AllowedDistanceFromTarget steps of it.
		/// </summary>
		public void FindPath(int fromX, int fromY, int toX, int toY, IPathCostEvaluator evaluator, AStarQueryOptions options, bool immediate, Action<AStarQueryContext> onDone)
		{
			AStarQueryContext context = (this.m_freeContexts.Count > 0) ? this.m_freeContexts.Pop() : new AStarQueryContext();
			int width = this.m_world.Width;
			int height = this.m_world.Height;
			if (context.m_nodes == null || context.m_nodes.GetLength(0) != width || context.m_nodes.GetLength(1) != height)
			{
				context.m_nodes = new AStarNode[width, height];
			}
			context.m_evaluator = evaluator;
			context.m_completeInstantly = immediate;
			context.m_showDebug = options.ShowDebug;
			context.InitPath();
			context.m_openList.Init();
			Astar.Query q = new Astar.Query();
			q.m_context = context;
			q.m_options = new AStarQueryOptions();
			q.m_options.CopyFrom(options);
			q.m_fromX = Math.Clamp(fromX, 0, width - 1);
			q.m_fromY = Math.Clamp(fromY, 0, height - 1);
			q.m_toX = Math.Clamp(toX, 0, width - 1);
			q.m_toY = Math.Clamp(toY, 0, height - 1);
			q.m_onDone = onDone;
			q.m_start = this.GetNode(q, q.m_fromX, q.m_fromY);
			q.m_start.CostFromStart = 0;
			q.m_best = q.m_start;
			context.m_openList.Insert(q.m_start.CostToEnd, q.m_start);
			if (this.Search(q, immediate ? int.MaxValue : Astar.NODES_PER_FRAME))
			{
				this.Finish(q);
			}
			else
			{
				this.m_pending.Add(q);
			}
		}

		/// <summary>
		/// Returns the nodes to their pool and the context to this pather; a path still held by the
		/// context is released.
		/// </summary>
		public void CloseQuery(AStarQueryContext context)
		{
			this.m_pending.RemoveAll((Astar.Query q) => q.m_context == context);
			foreach (AStarNode node in context.m_addedNodes)
			{
				context.m_nodes[node.Coordinates.x, node.Coordinates.y] = null;
				AStarNode.Free(node);
			}
			context.m_addedNodes.Clear();
			context.m_openList.Clear();
			context.ReleasePath();
			context.m_evaluator = null;
			this.m_freeContexts.Push(context);
		}

		private void Update()
		{
			int budget = Astar.NODES_PER_FRAME;
			while (budget > 0 && this.m_pending.Count > 0)
			{
				Astar.Query q = this.m_pending[0];
				int popped = q.m_popped;
				if (!this.Search(q, budget))
				{
					break;
				}
				budget -= q.m_popped - popped;
				this.m_pending.RemoveAt(0);
				this.Finish(q);
			}
		}

		/// <summary>
		/// Returns false when the budget ran out first, true once the goal is reached, the open list
		/// is empty or MaxNodesToSearch nodes are closed.
		/// </summary>
		private bool Search(Astar.Query q, int budget)
		{
			PriorityTree open = q.m_context.m_openList;
			while (open.Count > 0)
			{
				if (budget-- <= 0)
				{
					return false;
				}
				q.m_popped++;
				PriorityTreeNode item = open.Pop();
				AStarNode node = (AStarNode)item.data;
				if (node.HasFlag(AStarNode.NodeFlag.Closed) || item.priority != node.CostFromStart + node.CostToEnd)
				{
					continue;
				}
				node.SetFlag(AStarNode.NodeFlag.Closed, true);
				q.m_closed++;
				if (node.CostToEnd < q.m_best.CostToEnd || (node.CostToEnd == q.m_best.CostToEnd && node.CostFromStart < q.m_best.CostFromStart))
				{
					q.m_best = node;
				}
				if (this.Distance(q, node.Coordinates.x, node.Coordinates.y) <= q.m_options.AllowedDistanceFromTarget)
				{
					q.m_end = node;
					return true;
				}
				if (q.m_closed >= q.m_options.MaxNodesToSearch)
				{
					return true;
				}
				this.Expand(q, node);
			}
			return true;
		}

		/// <summary>
		/// The four sides first, then the corners when the evaluator allows diagonals. A corner step
		/// needs both cells beside it open, so it never slips between two walls or buildings.
		/// </summary>
		private void Expand(Astar.Query q, AStarNode node)
		{
			int x = node.Coordinates.x;
			int y = node.Coordinates.y;
			int steps = q.m_context.m_evaluator.AllowDiagonals ? 8 : 4;
			for (int i = 0; i < steps; i++)
			{
				int nx = x + Astar.DX[i];
				int ny = y + Astar.DY[i];
				if (nx < 0 || ny < 0 || nx >= this.m_world.Width || ny >= this.m_world.Height || Math.Max(Math.Abs(nx - q.m_fromX), Math.Abs(ny - q.m_fromY)) > q.m_options.MaxSearchRadius)
				{
					continue;
				}
				AStarNode next = this.GetNode(q, nx, ny);
				if (next.HasFlag(AStarNode.NodeFlag.Blocked | AStarNode.NodeFlag.Closed))
				{
					continue;
				}
				int cost = next.BaseCost;
				if (i >= 4)
				{
					if (!this.IsOpenCorner(q, nx, y) || !this.IsOpenCorner(q, x, ny))
					{
						continue;
					}
					cost = cost * 141 / 100;
				}
				cost += node.CostFromStart;
				if (cost < next.CostFromStart)
				{
					next.CostFromStart = cost;
					next.ArrivedFromCoordinates = node.Coordinates;
					q.m_context.m_openList.Insert(cost + next.CostToEnd, next);
				}
			}
		}

		private bool IsOpenCorner(Astar.Query q, int x, int y)
		{
			AStarNode node = this.GetNode(q, x, y);
			return !node.HasFlag(AStarNode.NodeFlag.Blocked | AStarNode.NodeFlag.Wall) && !PathEvaluatorMgr.IsSolid(this.m_world.GetCodes(x, y));
		}

		private AStarNode GetNode(Astar.Query q, int x, int y)
		{
			AStarNode node = q.m_context.m_nodes[x, y];
			if (node == null)
			{
				int codes = this.m_world.GetCodes(x, y);
				node = AStarNode.GetNewItem();
				node.Coordinates = new XYPair(x, y);
				node.BaseCost = q.m_context.m_evaluator.GetCost(codes, q.m_options);
				node.CostFromStart = int.MaxValue;
				int dx = Math.Abs(x - q.m_toX);
				int dy = Math.Abs(y - q.m_toY);
				// Octile distance with diagonals (the longer axis straight, the rest at 1.41), else
				// Manhattan, priced at the evaluator's cheapest cell so the estimate never overshoots.
				node.CostToEnd = q.m_context.m_evaluator.AllowDiagonals ? (Math.Max(dx, dy) * 100 + Math.Min(dx, dy) * 41) * q.m_context.m_evaluator.MinCost / 100 : (dx + dy) * q.m_context.m_evaluator.MinCost;
				node.SetFlag(AStarNode.NodeFlag.Blocked, node.BaseCost < 0);
				node.SetFlag(AStarNode.NodeFlag.Wall, World.CheckCodeBit(codes, World.GridCode.Wall));
				node.SetFlag(AStarNode.NodeFlag.Gate, World.CheckCodeBit(codes, World.GridCode.Gate));
				node.SetFlag(AStarNode.NodeFlag.PartialBlock, World.CheckCodeBit(codes, World.GridCode.PartialBlocked));
				q.m_context.m_nodes[x, y] = node;
				q.m_context.m_addedNodes.Add(node);
			}
			return node;
		}

		/// <summary>
		/// Steps from the cell to the goal: the longer axis with diagonals, both axes without.
		/// </summary>
		private int Distance(Astar.Query q, int x, int y)
		{
			int dx = Math.Abs(x - q.m_toX);
			int dy = Math.Abs(y - q.m_toY);
			return q.m_context.m_evaluator.AllowDiagonals ? Math.Max(dx, dy) : dx + dy;
		}

		/// <summary>
		/// Fills the path from the goal back to the start. Without the goal, a partial path leads to
		/// the closed node nearest the goal, when the options ask for one and it is not the start.
		/// </summary>
		private void Finish(Astar.Query q)
		{
			AStarQueryContext context = q.m_context;
			AStarNode end = q.m_end;
			if (end != null)
			{
				context.m_path.Valid = true;
			}
			else if (q.m_options.ComputePartialPath && q.m_best != q.m_start)
			{
				end = q.m_best;
				context.m_path.Partial = true;
			}
			Stack<XYPair> nodes = context.m_path.GetNodes();
			while (end != null)
			{
				end.Coordinates.positionEvent = end.HasFlag(AStarNode.NodeFlag.PartialBlock) ? XYPair.PositionEvent.PartialBlock : XYPair.PositionEvent.None;
				nodes.Push(end.Coordinates);
				XYPair from = end.ArrivedFromCoordinates;
				end = (from != null) ? context.m_nodes[from.x, from.y] : null;
			}
			if (context.m_showDebug)
			{
				DBG.Log(string.Format("Astar: ({0},{1}) to ({2},{3}) valid {4} partial {5}, {6} cells, {7} nodes closed", q.m_fromX, q.m_fromY, q.m_toX, q.m_toY, context.m_path.Valid, context.m_path.Partial, nodes.Count, q.m_closed));
			}
			q.m_onDone(context);
		}

		private const int NODES_PER_FRAME = 2000;

		private static readonly int[] DX = new int[] { 1, -1, 0, 0, 1, 1, -1, -1 };

		private static readonly int[] DY = new int[] { 0, 0, 1, -1, 1, -1, 1, -1 };

		private World m_world;

		private List<Astar.Query> m_pending;

		private Stack<AStarQueryContext> m_freeContexts;

		private class Query
		{
			public AStarQueryContext m_context;

			public AStarQueryOptions m_options;

			public Action<AStarQueryContext> m_onDone;

			public int m_fromX;

			public int m_fromY;

			public int m_toX;

			public int m_toY;

			public AStarNode m_start;

			public AStarNode m_best;

			public AStarNode m_end;

			public int m_closed;

			public int m_popped;
		}
	}
}
