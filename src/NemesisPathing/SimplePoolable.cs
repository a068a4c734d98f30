using System.Collections.Generic;

namespace NemesisPathing
{
	/// <summary>
	/// Generic free list for pooled items of type T. The pool starts with the initial count made
	/// up front and keeps at most the max count of freed items; beyond that a freed item is left to
	/// the garbage collector, and an empty pool makes a new item.
	/// </summary>
	public class SimplePoolable<T> where T : SimplePoolable<T>, new()
	{
		protected static void SimplePoolableStaticInit(int initialCount, int maxCount)
		{
			SimplePoolable<T>.m_maxCount = maxCount;
			SimplePoolable<T>.m_pool = new Stack<T>(initialCount);
			for (int i = 0; i < initialCount; i++)
			{
				SimplePoolable<T>.m_pool.Push(new T());
			}
		}

		protected static T SimplePoolableGet()
		{
			if (SimplePoolable<T>.m_pool != null && SimplePoolable<T>.m_pool.Count > 0)
			{
				return SimplePoolable<T>.m_pool.Pop();
			}
			return new T();
		}

		protected static void SimplePoolableFree(T item)
		{
			if (SimplePoolable<T>.m_pool != null && SimplePoolable<T>.m_pool.Count < SimplePoolable<T>.m_maxCount)
			{
				SimplePoolable<T>.m_pool.Push(item);
			}
		}

		private static Stack<T> m_pool;

		private static int m_maxCount;
	}
}
