using System;
using System.Collections.Generic;

using UnityEngine;



/// <summary>
/// Recycling chat list: a fixed pool of slot objects shows a window of m_messages from
/// m_messagesTopIndex to m_messagesBottomIndex inclusive, and the scroll view callbacks shift that
/// window.
/// </summary>
[RequireComponent(typeof(UIScrollView))]
public class ChatInfiniteScrollController : MonoBehaviour
{
	public ChatWinController chatWinController;
	public GameObject chatSlotPrefab = null;
	public GameObject chatSlotContainer = null;
	public UIScrollView scrollView = null;
	public UIPanel panel = null;
	public UITable table = null;

	private List<IMessage> m_messages = new List<IMessage>();
	private Stack<Transform> m_slotPool = new Stack<Transform>();
	
	private int m_maxMessages = 250; //limit the number of local stored messages to 250

	//The current amount of buffered messages for replenishing
	private int m_BufferSize;
	
	//Range of messages currently shown in the list
	private int m_messagesTopIndex = 0;
	private int m_messagesBottomIndex = 0;

	//Counter to know how many slots we have
	private int m_maxSlotCount = 0;
	private int m_currentSlotCount = 0;
	
	
	#region Public Methods
		
	public void ChatListInit(List<IMessage> inData, int startIndex, int listSize, int bufferSize)
	{
		// An empty list returns before the scroll view callbacks are added, so an empty chat never
		// loads more items when scrolled.
		if(inData.Count == 0)
				return;
		
		// Boundary condition check. If it happens, just set it to the beginning.
		if(startIndex < 0 || startIndex > inData.Count)
		{
			DBG.Log("Start index out of range", DBG.LogSeverity.WARN);
			startIndex = 0;
		}
		
		// Add the scroll view callbacks.
		scrollView.CloseToBoundsEvent += LoadItemsIntoList;
		scrollView.ItemsAvailableToLoadEvent += ItemsAvailableToLoad;
		scrollView.GetInfiniteScrollbarPositionEvent += GetInfiniteScrollbarPosition;
		
		// Keep track of how many items we have and need.
		m_messagesTopIndex = startIndex;
		// The bottom starts one below the top and grows by one per activated slot, so it ends at
		// startIndex + shown count - 1.
		m_messagesBottomIndex = m_messagesTopIndex - 1; //The bottom will be one item back
		m_BufferSize = bufferSize;
		
		// Reverse this so new messages can be appending to the top
		inData.Reverse();
		
		//We need to keep track of how many slots to create and use
		m_maxSlotCount = listSize;
		// For example, 10 messages with listSize 30 show 10 slots, while 100 messages show 30.
		m_currentSlotCount = inData.Count < m_maxSlotCount ? inData.Count : m_maxSlotCount;
		
		// Create our initial child slots.
		for(int i = m_slotPool.Count; i < m_maxSlotCount; ++i)
		{
			GameObject go = NGUITools.AddChild(chatSlotContainer, chatSlotPrefab);
			NGUITools.SetActive(go, false);	
			m_slotPool.Push(go.transform);
		}
		
		// Clear any previous static messages
		ClearAllChatMessages();
		
		// Save our messages and update our first group of messages.
		m_messages = inData;
		for(int i = startIndex; i < startIndex + m_currentSlotCount; ++i)
		{
			ActivateChild(m_messages[i]);
			m_messagesBottomIndex++;
		}
		
		// This will force reposition on initial loading and will set everything in order.
		OnEnable();
	}

	void OnEnable()
	{
		table.Reposition(true);
		scrollView.ResetPosition();
		scrollView.UpdateScrollbars();
	}


	public void AddNewChatMessages( List<IMessage> newMessages )
	{
		if ( m_messages.Count == 0)
				return;
		for ( int i = 0; i < newMessages.Count; i++ ) {
			AddNewChatMessage ( newMessages [i] );
		}
	}
	
	public void AddNewChatMessage(IMessage newMessage)
	{
		// Check to make sure we don't already contain the item, if so don't add it.
		if(m_messages.Contains(newMessage))
		{
			Debug.LogWarning(string.Format( "Trying to add a chat message that has already be added. Message ID: {0}", newMessage.GetMessage().id));
			return;
		}
		
		// Insert the new message at the beginning of the list and update the scroll view
		m_messages.Insert(0, newMessage);
		chatWinController.SaveNewestMessageTime();
	
		// Check to see if we need to start removing children.
		if(m_messages.Count -1 < m_maxSlotCount)
		{
			ActivateChild(newMessage);
			m_messagesBottomIndex++;
		}
		else if(m_messagesTopIndex == 0)
		{
			bool removeFromBottom = true;
			DeactivateChildren(removeFromBottom, 1);
			ActivateChild(newMessage);
		}
		else
		{
			m_messagesTopIndex++;
			m_messagesBottomIndex++;
		}
		
		table.Reposition(true);
		
		// Keep track of the maximum amount of children.
		if(m_messages.Count > m_maxMessages)
		{
			// Messages beyond 250 are trimmed from the end, which holds the oldest ones.
			m_messages.RemoveRange( m_maxMessages, m_messages.Count - m_maxMessages);	
		}
	}
	
	
	void ActivateChildren(int startIndex, int bufferIncrement)
	{
		for(int i = startIndex; i < startIndex + bufferIncrement; ++i)
		{
			// Indexes outside the list are skipped, so a buffer that runs past either end is safe.
			if(i > m_messages.Count - 1 || i < 0)
					continue;
			ActivateChild(m_messages[i]);
		}
	}
	
	void ActivateChild(IMessage message)
	{
		// If the pool runs dry, one more slot is created here instead of failing.
		if(m_slotPool.Count == 0)
		{
			Debug.LogError("Cannot activate chat message, chat window slot pool is empty. Adding a new one.");
			GameObject chatSlotInstance = NGUITools.AddChild(chatSlotContainer, chatSlotPrefab);
			m_slotPool.Push(chatSlotInstance.transform);
		}
		Transform childTransform = m_slotPool.Pop();
		ChatSlotController slotController = childTransform.GetComponent<ChatSlotController>();
		NGUITools.SetActive(childTransform.gameObject, true);
		
		message.Init(	chatSlotContainer, 
						slotController, 
						(IMessage s) => {FlagNewMessages(s);} );
		slotController.UpdateType();
	}
	
	public void ClearAllChatMessages()
	{
		if(m_messages.Count == 0)
			return;
		
		m_messages.Clear();
		
		// Deactivate all children.
		for(int i = table.transform.childCount - 1; i > 0; i--)
		{
			if(table.transform.GetChild(i).gameObject.activeSelf)
				DeactivateChild(table.transform.GetChild(i));
		}

		// Reset buffer indicies.
		m_messagesTopIndex = 0;
		m_messagesBottomIndex = -1;
		
		table.Reposition(true);
	}
	
	
	public void DeleteAllChatMessages()
	{
		m_messages.Clear();
		m_slotPool.Clear();

		// Deactivate all children.
		for(int i = table.transform.childCount - 1; i > 0; i--)
		{
			Destroy(table.transform.GetChild(i).gameObject);
		}

		m_messagesTopIndex = 0;
		m_messagesBottomIndex = -1;
		
		table.Reposition(true);
	}
	
	public void DeleteChatMessage(IMessage newMessage)
	{
		Debug.LogError("DeleteChatMessage " + newMessage);
		for(int i = 0; i < m_messages.Count; ++i)
		{
			Debug.LogError("Message id " + newMessage.GetMessage().id);
			
			// The list is matched by id and keeps looping after RemoveAt, so the element that
			// slides into index i is not checked.
			if(newMessage.GetMessage().id == m_messages[i].GetMessage().id)
			{
				Debug.LogError("Found id at idnex i " + i + " with top index " + m_messagesTopIndex + " and bottom index " + m_messagesBottomIndex);
				
				// Check to see if we have this item loaded in our scroll view
				if(m_messagesTopIndex <= i && i <= m_messagesBottomIndex)
				{
					DeactivateChild(newMessage.GetSlotController().transform);
					
					// Load a new item since this puts a hole in our table
					if(m_maxSlotCount > m_messages.Count)
					{
						m_messagesBottomIndex--;
					}
					else
					{
						int bufferIncrement = 1;
						ActivateChildren(m_messagesBottomIndex+1, bufferIncrement);
					}
				}
				else if(i < m_messagesTopIndex)
				{
					m_messagesTopIndex--;
					m_messagesBottomIndex--;
				}
				m_messages.RemoveAt(i);
			}
		}
	}
	
	void DeactivateChildren(bool removeFromBottom, int bufferIncrement)
	{
		// Determine which side of array/list we will be removing objects from.
		int startIndex, endIndex;
		if(removeFromBottom)
		{
			// Child indexes count table children, not messages; going up from the top starts at 1
			// because child 0 is never recycled.
			startIndex = table.transform.childCount - bufferIncrement;
			endIndex = table.transform.childCount - 1;
		}
		else
		{
			startIndex = 1;
			endIndex = bufferIncrement;
		}
		
        for(int i = startIndex; i <= endIndex; i++)
        {
        	DeactivateChild(table.transform.GetChild(i));
        }
	}

	void DeactivateChild(Transform child)
	{
		child.GetComponent<ChatSlotController>().Reset();

		// Clean up last object and deactivate.
		m_slotPool.Push(child);
		NGUITools.SetActive(child.gameObject, false);
	}
	
	#endregion
	
	#region Scroll View Stuff
	
	public void LoadItemsIntoList(bool scrollToTop)
	{
		// Loading happens only while the scroll view is moving, and at most once until the scroll
		// view clears itemsLoaded.
		if(scrollView.currentMomentum == Vector3.zero || scrollView.itemsLoaded ) // Only load while a momentum is being handled
			return;		
		
		Transform t;
		int bufferIncrement;
		if(scrollToTop)
		{
			bufferIncrement = ItemsAvailableToLoad(scrollToTop);
			if(bufferIncrement <= 0)
				return;
			
			// Store the current upper position so we can move the scroll view.
			t = table.transform.GetChild(1);
			
			DeactivateChildren(scrollToTop, bufferIncrement);  //Search for empty slots
			ActivateChildren(m_messagesTopIndex - bufferIncrement, bufferIncrement);	//activate them with buffer children
			m_messagesTopIndex -= bufferIncrement; // Update our local top and bottom indices
			m_messagesBottomIndex -= bufferIncrement;
		}
		else // Scrolling down and need to update grid positions
		{
			bufferIncrement = ItemsAvailableToLoad(scrollToTop);
			if(bufferIncrement <= 0)
				return;
			
			// Store the current lower position so we can move the scroll view.
			t = table.transform.GetChild(table.transform.childCount-1);
			
			DeactivateChildren(scrollToTop, bufferIncrement);  //Search for empty slots
			ActivateChildren(m_messagesBottomIndex + 1, bufferIncrement);	//activate them with buffer children
			m_messagesTopIndex += bufferIncrement; // Update our local top and bottom indices
			m_messagesBottomIndex += bufferIncrement;
		}	
		
		// A surviving child's position is recorded before and after Reposition, and that
		// difference is taken off the container and the clip offset, so the content the player
		// sees does not jump.
		Vector3 pos = t.localPosition;
		bool wrapContent = false;
		table.Reposition(wrapContent);
		
		Vector3 tableDiff = t.localPosition - pos;
		
		// This allows us to counter act the change
		Vector3 containerPos = transform.localPosition;
		containerPos.y -= tableDiff.y;
		transform.localPosition = containerPos;
		
		Vector3 clipPos = (Vector3)panel.clipOffset;
		clipPos.y += tableDiff.y;
		panel.clipOffset = clipPos;

		scrollView.itemsLoaded = true;
	}
	
	public void GetInfiniteScrollbarPosition(out int listSize, out int listPosition)
	{
		List<Transform> onScreenMessages = new List<Transform>();
		
		// Find onscreen messages for the current panel. If its lower than the panel's bottom we don't count it as visible.
		if(table != null)
		{
			foreach(Transform t in table.children)
			{
				// Each slot needs a child named "DescLabel"; without it, Find returns null and
				// GetComponent throws.
				UILabel descLabel = t.Find("DescLabel").GetComponent<UILabel>();
				if (panel.IsVisible(descLabel))
				{
					onScreenMessages.Add(t);
				}
			}
		}
		if (onScreenMessages.Count > 0)
		{
			// Since we are iterating through the children. Deactivated/empty children won't show up. so we can rely on the first true one.
			Transform firstOnscreenMessage = onScreenMessages[0];
			string id = firstOnscreenMessage.GetComponent<ChatSlotController>().message.GetMessage().id;
			listPosition = m_messages.FindIndex(a => a.GetMessage().id == id);
		}
		else
		{
			listPosition = 0;
		}

		// This counts the messages that are not on screen. For example, 100 messages with 8
		// visible give 92.
		listSize = m_messages.Count - onScreenMessages.Count;
	}
	
	public int ItemsAvailableToLoad(bool scrollToTop)
	{
		int bufferIncrement;
		if(scrollToTop)
		{
			// The load amount is capped by what is left in the scroll direction. Scrolling up with
			// top index 3 and a buffer of 10 gives 3.
			bufferIncrement = m_BufferSize > m_messagesTopIndex ? m_messagesTopIndex : m_BufferSize;
		}
		else // Scrolling down and need to update grid positions
		{
			bufferIncrement = m_BufferSize > (m_messages.Count - (m_messagesBottomIndex + 1)) 
							? (m_messages.Count - (m_messagesBottomIndex + 1)) : m_BufferSize;
		}
		
		return bufferIncrement;
	}
	
	#endregion

	private void FlagNewMessages(IMessage message)
	{
		// A message counts as unseen only if it should be shown, is newer than the last seen time
		// and was not sent by the local player. Among those, the newest is tracked so its time can
		// be saved.
		if( message.ShouldBeShown()
			&& message.GetMessage().time > Main.GetInstance().pm.GetLastMessageSeenTime()
			&& message.GetMessage().messangerId != Main.GetInstance().player.id.id)
		{
			WinMgr.GetInstance().laypWin.IncrementUnseenClanMessageCount();

			if(chatWinController.newestMessage == null)
			{
				chatWinController.newestMessage = message;
			}
			else if(message.GetMessage().time > chatWinController.newestMessage.GetMessage().time)
			{
				chatWinController.newestMessage = message;
			}
			chatWinController.saveLastMessageTimeDirty = true;
		}
	}
}
