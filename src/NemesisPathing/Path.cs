using System.Collections.Generic;

namespace NemesisPathing
{
	/// <summary>
	/// A pooled search result. The nodes are a stack with the start cell on top, so enumerating it
	/// walks from the start to the last cell. Valid means the goal (or a cell close enough to it)
	/// was reached; Partial means the path only leads to the cell nearest the goal that was found.
	/// </summary>
	public class Path : SimplePoolable<Path>
	{
		public Path()
		{
			this.m_nodes = new Stack<XYPair>();
		}

		public static void StaticInit()
		{
			SimplePoolable<Path>.SimplePoolableStaticInit(64, 512);
		}

		public static Path GetNewItem()
		{
			return SimplePoolable<Path>.SimplePoolableGet();
		}

		/// <summary>
		/// Clears the path and returns it to the pool; the caller must not use it afterwards.
		/// </summary>
		public void Release()
		{
			this.m_nodes.Clear();
			this.Valid = false;
			this.Partial = false;
			SimplePoolable<Path>.SimplePoolableFree(this);
		}

		public Stack<XYPair> GetNodes()
		{
			return this.m_nodes;
		}

		public bool Valid;

		public bool Partial;

		private Stack<XYPair> m_nodes;
	}
}
