/*
 * Shows a long leaderboard of top players, a league, friends or alliances through a limited set of
 * slot objects that are recycled as the user scrolls. Each ListInit method stores its data, picks
 * the matching Activate method as m_ActivateChild, and creates slots for the window from
 * m_TopIndex to m_BottomIndex. Near a scroll bound, LoadItemsIntoList recycles up to m_BufferSize
 * slots from the far end through m_slotPool, rebinds them to the next indices and offsets the
 * panel. The grid orders slots by each slot's count.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[RequireComponent(typeof(UIScrollView))]
public class LeaderboardInfiniteScrollController : MonoBehaviour 
{
	private List<LeaderboardWinController.LeaderboardData> m_TopPlayersList;
	private List<LeaderboardWinController.LeaderboardData> m_LeagueList;
	private List<SocialFriend> m_TopFriendsList;
	private List<Clan2> m_TopClanList;

	/// <summary>
	/// Inclusive data indices of the first and last rows currently bound to slots.
	/// </summary>
	private int m_TopIndex;
	private int m_BottomIndex;

	/// <summary>
	/// The largest number of rows swapped in one LoadItemsIntoList call.
	/// </summary>
	private int m_BufferSize;
	private int m_DataCount;

	public GameObject slotPrefab;
	public UIGrid slotContainer;
	public UIPanel panel;
	public UIGrid grid;

	private delegate void ActivateChildDel(int index, LeaderboardSlotController slotController);

	private ActivateChildDel m_ActivateChild;

	/// <summary>
	/// Slots that have been reset and are waiting to be rebound. Pushes and pops happen within the
	/// same LoadItemsIntoList call.
	/// </summary>
	private Stack<Transform> m_slotPool = new Stack<Transform>();

	/// <summary>
	/// Grid comparator that orders slots by their 1-based rank, so recycled slots move to the
	/// correct end after Reposition.
	/// </summary>
	public static int SortRank(Transform a, Transform b)
	{
		return a.GetComponent<LeaderboardSlotController>().count.CompareTo(b.GetComponent<LeaderboardSlotController>().count);
	}

	// Use this for initialization
	void Start () 
	{
		// The event's bool tells which end was reached; true loads rows above the window.
		slotContainer.GetComponent<UIScrollView>().CloseToBoundsEvent += LoadItemsIntoList;
		slotContainer.onCustomSort = LeaderboardInfiniteScrollController.SortRank;
		slotContainer.sorting = UIGrid.Sorting.Custom;
	}

	public void TopPlayerListInit(List<LeaderboardWinController.LeaderboardData> inData, int startIndex, int listSize, int bufferSize)
	{
		// An empty list leaves all state as it was and creates no slots.
		if (inData.Count > 0)
		{
			if (startIndex < 0 || startIndex > inData.Count)
			{
				DBG.Log("Start index out of range", DBG.LogSeverity.ERROR);
				startIndex = 0;
			}

			// An overlong request is clamped to the data size, and ActivateChildrenHelper also
			// skips any index outside the data.
			if (listSize + startIndex > inData.Count)
			{
				listSize = inData.Count;
			}

			m_TopIndex = startIndex;
			m_BottomIndex = startIndex + listSize - 1;
			m_BufferSize = bufferSize;
			m_DataCount = inData.Count;
			m_TopPlayersList = inData;
			m_ActivateChild = ActivateTopPlayer;

			ActivateChildrenHelper(startIndex, listSize);
			panel = slotContainer.GetComponent<UIScrollView>().panel;
		}
	}


	public void LeaguesListInit(List<LeaderboardWinController.LeaderboardData> inData, int startIndex, int listSize, int bufferSize)
	{
		if (inData.Count > 0)
		{
			if (startIndex < 0 || startIndex > inData.Count)
			{
				DBG.Log("Start index out of range", DBG.LogSeverity.ERROR);
				startIndex = 0;
			}
			
			if (listSize + startIndex > inData.Count)
			{
				listSize = inData.Count;
			}
			
			m_TopIndex = startIndex;
			m_BottomIndex = startIndex + listSize - 1;
			m_BufferSize = bufferSize;
			m_DataCount = inData.Count;
			m_LeagueList = inData;
			m_ActivateChild = ActivateLeague;
			
			ActivateChildrenHelper(startIndex, listSize);
			panel = slotContainer.GetComponent<UIScrollView>().panel;
		}
	}


	/// <summary>
	/// count is the 1-based rank used both for sorting and for the label, so index 0 shows "1.".
	/// </summary>
	private void ActivateLeague(int index, LeaderboardSlotController slotController)
	{
		slotController.LoadData(m_LeagueList[index]);
		slotController.name = m_LeagueList[index].id.name;
		slotController.count = index + 1;
		slotController.countLabel.text = (index + 1) + ".";
	}

	private void ActivateTopPlayer(int index, LeaderboardSlotController slotController)
	{
		slotController.LoadData(m_TopPlayersList[index]);
		slotController.name = m_TopPlayersList[index].id.name;
		slotController.count = index + 1;
		slotController.countLabel.text = (index + 1) + ".";
	}

	public void TopFriendsListInit(List<SocialFriend> inData, int startIndex, int listSize, int bufferSize)
	{
		if (inData.Count > 0)
		{
			if (startIndex < 0 || startIndex > inData.Count)
			{
				DBG.Log("Start index out of range", DBG.LogSeverity.ERROR);
				startIndex = 0;
			}
			
			if (listSize + startIndex > inData.Count)
			{
				listSize = inData.Count;
			}
			
			m_TopIndex = startIndex;
			// As with the player and league lists, this bottom index is inclusive: startIndex 0,
			// listSize 20 gives 19.
			m_BottomIndex = startIndex + listSize - 1;
			m_BufferSize = bufferSize;
			m_DataCount = inData.Count;
			m_TopFriendsList = inData;
			m_ActivateChild = ActivateTopFriend;
			
			ActivateChildrenHelper(startIndex, listSize);
			panel = slotContainer.GetComponent<UIScrollView>().panel;
		}
	}

	private void ActivateTopFriend(int index, LeaderboardSlotController slotController)
	{
		slotController.LoadData(m_TopFriendsList[index]);
		slotController.name = m_TopFriendsList[index].userId.ToString();
		slotController.count = index + 1;
		slotController.countLabel.text = (index + 1) + ".";
	}

	public void TopAllianceListInit(List<Clan2> inData, int startIndex, int listSize, int bufferSize)
	{
		if (inData.Count > 0)
		{
			if (startIndex < 0 || startIndex > inData.Count)
			{
				DBG.Log("Start index out of range", DBG.LogSeverity.ERROR);
				startIndex = 0;
			}
			
			if (listSize + startIndex > inData.Count)
			{
				listSize = inData.Count;
			}
			
			m_TopIndex = startIndex;
			m_BottomIndex = startIndex + listSize - 1;
			m_BufferSize = bufferSize;
			m_DataCount = inData.Count;
			m_TopClanList = inData;
			m_ActivateChild = ActivateTopAlliances;
			
			ActivateChildrenHelper(startIndex, listSize);
			panel = slotContainer.GetComponent<UIScrollView>().panel;
		}
	}

	private void ActivateTopAlliances(int index, LeaderboardSlotController slotController)
	{
		slotController.UpdateAlliance(m_TopClanList[index]);
		slotController.name = m_TopClanList[index].clanName;
		slotController.count = index + 1;
		slotController.countLabel.text = (index + 1) + ".";
	}

	/// <summary>
	/// Creates a new slot for each in-range index, binds it through m_ActivateChild and adds it
	/// under this object. With startIndex 10 and 12 items, only rows 10 and 11 are built, whatever
	/// listSize is.
	/// </summary>
	private void ActivateChildrenHelper(int startIndex, int listSize)
	{
		for (int i = startIndex; i < startIndex + listSize; i++) 
		{
			if (i <= m_DataCount - 1 && i >= 0)
			{
				GameObject o = Instantiate(slotPrefab) as GameObject;
				LeaderboardSlotController slotController = o.GetComponent<LeaderboardSlotController>();
				slotController.Init();
				m_ActivateChild(i, slotController);
				NGUITools.SetActive(o, true);
				NGUITools.AddExistingChild(gameObject, o);
			}
		}
	}

	/// <summary>
	/// When removing from the bottom, takes the grid's last bufferIncrement children, otherwise its
	/// first ones. Each is reset and pushed onto the pool, but stays in the grid to be reused in
	/// place. For example, 30 children with 10 taken from the bottom gives indices 20 to 29.
	/// </summary>
	private void RemoveChildren(bool removeFromBottom, int bufferIncrement)
	{
		int bottomIndex;
		int topIndex;
		
		if (removeFromBottom)
		{
			bottomIndex = grid.transform.childCount - bufferIncrement;
			topIndex = grid.transform.childCount - 1;
		}
		else
		{
			bottomIndex = 0;
			topIndex = bufferIncrement - 1;
		}
		
		for (int i = bottomIndex; i <= topIndex; i++)
		{
			Transform child = grid.transform.GetChild(i);
			child.GetComponent<LeaderboardSlotController>().Reset();
			m_slotPool.Push(grid.transform.GetChild(i));
		}
	}

	//make sure there are enough buffer elements before/after the list you want to display in
	public void LoadItemsIntoList(bool scrollToTop)
	{
		int itemsToSwap;
		int gradient = 1; //1 if scrolling down, -1 if scrolling up

		if (scrollToTop)
		{
			// Swaps at most m_BufferSize rows, and never more than exist above m_TopIndex. With
			// m_TopIndex 30 and a buffer of 10, bottom slots are rebound to indices 20 to 29 and
			// both indices drop by 10.
			itemsToSwap = m_BufferSize > m_TopIndex ? m_TopIndex : m_BufferSize;

			RemoveChildren(scrollToTop, itemsToSwap);

			for (int i = m_TopIndex - itemsToSwap; i < m_TopIndex; i++)
			{
				if (i <= m_DataCount - 1 && i >= 0)
				{
					Transform child = m_slotPool.Pop();

					LeaderboardSlotController slotController = child.GetComponent<LeaderboardSlotController>();
					m_ActivateChild(i, slotController);
				}
			}
			
			m_TopIndex -= itemsToSwap;
			m_BottomIndex -= itemsToSwap;
			
			gradient = -1;
		}
		else
		{
			// Counts the rows not yet shown below the window. With 100 items and m_BottomIndex 39
			// that leaves 60, so up to m_BufferSize top slots are rebound to index 40 onward.
			int bufferBelow = m_DataCount - (m_BottomIndex + 1);
			itemsToSwap = m_BufferSize > bufferBelow ? bufferBelow : m_BufferSize;
			
			RemoveChildren(scrollToTop, itemsToSwap);
			
			for (int i = m_BottomIndex + 1; i <= m_BottomIndex + itemsToSwap; i++)
			{
				if (i <= m_DataCount - 1 && i >= 0)
				{
					Transform child = m_slotPool.Pop();
					
					LeaderboardSlotController slotController = child.GetComponent<LeaderboardSlotController>();
					m_ActivateChild(i, slotController);
				}
			}
			
			m_TopIndex += itemsToSwap;    
			m_BottomIndex += itemsToSwap; 
		}

		// Reposition re-sorts the slots by their rebound counts, which moves the recycled slots to
		// the other end.
		slotContainer.Reposition();
		// Shifts the content by itemsToSwap row heights, negated when scrolling up; for example
		// cellHeight 80 and 10 rows down gives 800. The transform and clipOffset then move in
		// opposite directions, as NGUI's relative scroll moves do, offsetting the rows that were
		// moved.
		Vector3 newPositionDelta = new Vector3(0, slotContainer.cellHeight * itemsToSwap * gradient, 0);
		
		transform.localPosition -= newPositionDelta;
		
		Vector2 clipOffset = panel.clipOffset;
		clipOffset.y += newPositionDelta.y;
		panel.clipOffset = clipOffset;
	}
}
