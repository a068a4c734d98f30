using System;

/// <summary>
/// Binary min-heap of PriorityTreeNode: Pop returns the lowest priority, and among equal
/// priorities the one inserted first, since keys come from one counter that StaticInit restarts
/// (so a new world orders its searches the same way on every run).
/// </summary>
public class PriorityTree
{
	public PriorityTree()
	{
		this.Init();
	}

	public static void StaticInit()
	{
		PriorityTree.m_nextKey = 0u;
	}

	public void Init()
	{
		if (this.m_items == null)
		{
			this.m_items = new PriorityTreeNode[PriorityTree.INITIAL_SIZE];
		}
		this.Clear();
	}

	public int Count
	{
		get
		{
			return this.m_count;
		}
	}

	public void Clear()
	{
		Array.Clear(this.m_items, 0, this.m_count);
		this.m_count = 0;
	}

	public void Insert(int priority, object data)
	{
		if (this.m_count == this.m_items.Length)
		{
			Array.Resize<PriorityTreeNode>(ref this.m_items, this.m_count * 2);
		}
		PriorityTreeNode node;
		node.priority = priority;
		node.key = PriorityTree.m_nextKey++;
		node.data = data;
		int i = this.m_count++;
		while (i > 0)
		{
			int parent = (i - 1) / 2;
			if (!PriorityTree.Less(node, this.m_items[parent]))
			{
				break;
			}
			this.m_items[i] = this.m_items[parent];
			i = parent;
		}
		this.m_items[i] = node;
	}

	/// <summary>
	/// Removes and returns the first node; the tree must not be empty.
	/// </summary>
	public PriorityTreeNode Pop()
	{
		PriorityTreeNode result = this.m_items[0];
		PriorityTreeNode last = this.m_items[--this.m_count];
		this.m_items[this.m_count] = default(PriorityTreeNode);
		int i = 0;
		if (this.m_count > 0)
		{
			while (true)
			{
				int child = i * 2 + 1;
				if (child >= this.m_count)
				{
					break;
				}
				if (child + 1 < this.m_count && PriorityTree.Less(this.m_items[child + 1], this.m_items[child]))
				{
					child++;
				}
				if (!PriorityTree.Less(this.m_items[child], last))
				{
					break;
				}
				this.m_items[i] = this.m_items[child];
				i = child;
			}
			this.m_items[i] = last;
		}
		return result;
	}

	private static bool Less(PriorityTreeNode a, PriorityTreeNode b)
	{
		return a.priority < b.priority || (a.priority == b.priority && a.key < b.key);
	}

	private const int INITIAL_SIZE = 256;

	private PriorityTreeNode[] m_items;

	private int m_count;

	private static uint m_nextKey;
}
