using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Attack and defense log list that keeps a fixed set of slot rows and reuses them as the list
/// scrolls; the visible range is m_TopIndex to m_BottomIndex (inclusive). The caller empties the
/// grid before a new DefenseHistoryInit.
/// </summary>
[RequireComponent(typeof(UIScrollView))]
public class AttackHistoryInfiniteScrollController : MonoBehaviour
{
	private List<AttackHistoryData> m_historyList = new List<AttackHistoryData>();
	private bool m_isDefenseLog;

	private int m_TopIndex;
	private int m_BottomIndex;
	private int m_BufferSize;

	public GameObject slotPrefab;
	public UIGrid grid;

	private UIPanel m_panel;
	private Stack<Transform> m_slotPool = new Stack<Transform>();

	/// <summary>
	/// The lists come newest first, so rows are laid out by descending attack time.
	/// </summary>
	private static int SortByTime(Transform a, Transform b)
	{
		return b.GetComponent<AttackHistorySlotController>().GetAttackTime().CompareTo(a.GetComponent<AttackHistorySlotController>().GetAttackTime());
	}

	void Start()
	{
		grid.GetComponent<UIScrollView>().CloseToBoundsEvent += LoadItemsIntoList;
		grid.onCustomSort = AttackHistoryInfiniteScrollController.SortByTime;
		grid.sorting = UIGrid.Sorting.Custom;
	}

	public void DefenseHistoryInit(List<AttackHistoryData> inData, int startIndex, int listSize, int bufferSize, bool isDefenseLog)
	{
		m_slotPool.Clear();
		m_historyList = inData;
		m_isDefenseLog = isDefenseLog;
		m_TopIndex = 0;
		m_BottomIndex = -1;
		if (inData.Count == 0)
		{
			return;
		}

		if (startIndex < 0 || startIndex >= inData.Count)
		{
			DBG.Log("Start index out of range", DBG.LogSeverity.ERROR);
			startIndex = 0;
		}

		if (listSize + startIndex > inData.Count)
		{
			listSize = inData.Count - startIndex;
		}

		m_TopIndex = startIndex;
		m_BottomIndex = startIndex + listSize - 1;
		m_BufferSize = bufferSize;

		for (int i = startIndex; i < startIndex + listSize; i++)
		{
			GameObject o = NGUITools.AddChild(grid.gameObject, slotPrefab);
			NGUITools.SetActive(o, true);
			ActivateChild(i, o.GetComponent<AttackHistorySlotController>());
		}

		grid.Reposition();
		m_panel = grid.GetComponent<UIScrollView>().panel;
		grid.GetComponent<UIScrollView>().ResetPosition();
	}

	private void ActivateChild(int index, AttackHistorySlotController slotController)
	{
		slotController.defense = m_isDefenseLog;
		slotController.attack = !m_isDefenseLog;
		slotController.init(m_historyList[index]);
		slotController.ActivateClaim(m_historyList[index]);
		slotController.name = index.ToString("D4");
	}

	private void RemoveChildren(bool removeFromBottom, int bufferIncrement)
	{
		int first = removeFromBottom ? grid.transform.childCount - bufferIncrement : 0;
		for (int i = first; i < first + bufferIncrement; i++)
		{
			m_slotPool.Push(grid.transform.GetChild(i));
		}
	}

	/// <summary>
	/// Moves up to one buffer of rows from the far end of the list to the end being scrolled to,
	/// and shifts the view so the rows on screen do not jump.
	/// </summary>
	private void LoadItemsIntoList(bool scrollToTop)
	{
		int itemsToSwap;
		int gradient = 1;

		if (scrollToTop)
		{
			itemsToSwap = m_BufferSize > m_TopIndex ? m_TopIndex : m_BufferSize;
			if (itemsToSwap <= 0)
				return;
			RemoveChildren(true, itemsToSwap);
			for (int i = m_TopIndex - itemsToSwap; i < m_TopIndex; i++)
			{
				ActivateChild(i, m_slotPool.Pop().GetComponent<AttackHistorySlotController>());
			}
			m_TopIndex -= itemsToSwap;
			m_BottomIndex -= itemsToSwap;
			gradient = -1;
		}
		else
		{
			int bufferBelow = m_historyList.Count - (m_BottomIndex + 1);
			itemsToSwap = m_BufferSize > bufferBelow ? bufferBelow : m_BufferSize;
			if (itemsToSwap <= 0)
				return;
			RemoveChildren(false, itemsToSwap);
			for (int i = m_BottomIndex + 1; i <= m_BottomIndex + itemsToSwap; i++)
			{
				ActivateChild(i, m_slotPool.Pop().GetComponent<AttackHistorySlotController>());
			}
			m_TopIndex += itemsToSwap;
			m_BottomIndex += itemsToSwap;
		}
		m_slotPool.Clear();

		grid.Reposition();
		Vector3 newPositionDelta = new Vector3(0, grid.cellHeight * itemsToSwap * gradient, 0);
		transform.localPosition -= newPositionDelta;

		Vector2 clipOffset = m_panel.clipOffset;
		clipOffset.y += newPositionDelta.y;
		m_panel.clipOffset = clipOffset;
	}
}
