/*
 * A pooled grid node for A* search, holding its costs, the coordinates it was reached from, and a
 * bit set of NodeFlag values. GetNewItem takes a node from the pool, and Free resets it and
 * returns it, so a freed node must not be used again.
 */
using System;

namespace NemesisPathing
{
	public class AStarNode : SimplePoolable<AStarNode>
	{
		public AStarNode()
		{
		}

		private void Reset()
		{
			this.BaseCost = 0;
			this.CostFromStart = 0;
			this.CostToEnd = 0;
			this.Coordinates = null;
			this.ArrivedFromCoordinates = null;
			this.Flags = 0;
		}

		public static void StaticInit()
		{
			SimplePoolable<AStarNode>.SimplePoolableStaticInit(4000, 16000);
		}

		public static AStarNode GetNewItem()
		{
			AStarNode result = SimplePoolable<AStarNode>.SimplePoolableGet();
			return result;
		}

		public static void Free(AStarNode item)
		{
			item.Reset();
			SimplePoolable<AStarNode>.SimplePoolableFree(item);
		}

		public bool HasFlag(AStarNode.NodeFlag flag)
		{
			return ((int)this.Flags & (int)flag) > 0;
		}

		public void SetFlag(AStarNode.NodeFlag flag, bool onOff)
		{
			if (onOff)
			{
				this.Flags |= (ushort)flag;
			}
			else
			{
				// Clearing masks out only the given bits: Flags 5 (Blocked|Gate) with Gate cleared
				// becomes 1.
				this.Flags &= (ushort)(~(ushort)flag);
			}
		}

		public int BaseCost;

		public int CostFromStart;

		public int CostToEnd;

		public XYPair Coordinates;

		public XYPair ArrivedFromCoordinates;

		public ushort Flags;

		public enum NodeFlag
		{
			Blocked = 1,
			Closed,
			Gate = 4,
			PartialBlock = 16,
			Wall = 32
		}
	}
}
