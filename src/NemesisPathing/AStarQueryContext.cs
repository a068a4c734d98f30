/*
 * Holds the working state of one A* query: the open list, node grid, added-node list, evaluator
 * and result path. InitPath releases any held path before taking a new one from the pool, so at
 * most one path is held at a time.
 */
using System.Collections.Generic;

namespace NemesisPathing
{
	public class AStarQueryContext
	{
		public AStarQueryContext()
		{
			this.m_openList = new PriorityTree();
			this.m_showDebug = false;
			this.m_addedNodes = new List<AStarNode>();
		}

		public void InitPath()
		{
			this.ReleasePath();
			this.m_path = Path.GetNewItem();
		}

		public void ReleasePath()
		{
			if (this.m_path != null)
			{
				this.m_path.Release();
				this.m_path = null;
			}
		}

		public PriorityTree m_openList;

		public AStarNode[,] m_nodes;

		public bool m_completeInstantly;

		public bool m_showDebug;

		public Path m_path;

		public IPathCostEvaluator m_evaluator;

		public List<AStarNode> m_addedNodes;
	}
}
