using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Recycles a fixed set of slot objects over a longer mail list. Only the range from
/// m_messagesTopIndex to m_messagesBottomIndex is live at any one time.
/// </summary>
[RequireComponent(typeof(UIScrollView))]
public class InboxInfiniteScrollController : MonoBehaviour 
{
	// local index of top and bot messages is our position in the inbox - kept consistent as we add/remove objects from the object pool, to avoid flashing
	private int m_messagesTopIndex;
    private int m_messagesBottomIndex;
			
    // Number of inbox messages to add to the list when we trigger a load
    private int m_BufferSize; 
    // Number of inbox messages to show up at once in the scroll view
    private int m_maxSlotCount; 
    // Number of inbox messages currently in the list
    private int m_currentSlotCount; 

	private List<Dictionary<string, object>> m_mailbox = new List<Dictionary<string, object>>();
	
	// Inbox will use this object to update the header on the attack history window
	public AttackHistoryWinController attackHistoryWinController;

	// We keep a stack of pooled objects, kept in sync with the message indices so we don't flash.
	private Stack<Transform> m_slotPool = new Stack<Transform>();

	public GameObject inboxSlotPrefab;
	public GameObject inboxSlotContainer;

	public UIScrollView scrollView;
	public UIPanel	panel;
	public UITable 	table;

    /// <summary>
    /// With empty data, nothing is registered or built. Every other call adds the scroll-view
    /// delegates again, so calling this twice makes them fire twice.
    /// </summary>
    public void InboxListInit(List<Dictionary<string, object>> inData, int startIndex, int listSize, int bufferSize)
    {
		if(inData.Count == 0)
		    return;
		
		// startIndex equal to inData.Count gets through this check, and the fill loop would then
		// index past the end.
		if(startIndex < 0 || startIndex > inData.Count)
		{
		    DBG.Log("Start index out of range", DBG.LogSeverity.WARN);
		    startIndex = 0;
		}

		// Register the infinite scrolling delegates with the UIScrollView
		scrollView.CloseToBoundsEvent += LoadItemsIntoList;
		scrollView.ItemsAvailableToLoadEvent += ItemsAvailableToLoad;
		scrollView.GetInfiniteScrollbarPositionEvent += GetInfiniteScrollbarPosition;
			
		// Set up our indices
		m_messagesTopIndex = startIndex;
		// Starts one below the top, so after n activations the bottom index is top + n - 1.
		m_messagesBottomIndex = m_messagesTopIndex - 1; // So that when we load in the first one, it'll go to the top index
		m_BufferSize = bufferSize;

		m_maxSlotCount = listSize;
		// Shows at most listSize slots; for example, 3 messages with listSize 10 gives 3 slots.
		if(inData.Count < m_maxSlotCount) m_currentSlotCount = inData.Count;
		else m_currentSlotCount = m_maxSlotCount;		

		// For n number of slots, we should be showing chat messages, where n = m_maxSlotCount, otherwise pop n from inData
		for(int i = m_slotPool.Count; i < m_maxSlotCount; i++)
		{
		    GameObject slot = NGUITools.AddChild(inboxSlotContainer, inboxSlotPrefab);
		    NGUITools.SetActive(slot, false);
		    m_slotPool.Push(slot.transform);
		}

        m_mailbox = inData;
	    for(int i = startIndex; i < (startIndex + m_currentSlotCount); i++)
	    {
	        ActivateChild(m_mailbox[i]);
	        m_messagesBottomIndex++;
	    }
		
	    OnEnable();
    }

	/// <summary>
	/// Runs on every enable as well as after init, so the table is laid out again and scrolled back
	/// to its start.
	/// </summary>
	void OnEnable()
	{					
	    table.Reposition(true);
	    scrollView.ResetPosition();
	    scrollView.UpdateScrollbars();
	}
	
	/// <summary>
	/// Indices outside the mailbox are skipped, so fewer than bufferIncrement slots may come on.
	/// </summary>
	void ActivateChildren(int startIndex, int bufferIncrement)
	{	
	    for (int i = startIndex; i < startIndex + bufferIncrement; ++i)
	    {
    		//Bounds check against the chat message list.
    		if (i > m_mailbox.Count - 1 || i < 0)
                continue;
	
            ActivateChild(m_mailbox[i]);
	    }
	}
	
	// Turn on an inbox message, adding a new slot to the pool if it is empty
	void ActivateChild(Dictionary<string, object> mail)
	{
		// An empty pool grows by one slot rather than failing. The new slot is pushed while still
		// active, and it is popped straight away.
		if(m_slotPool.Count == 0)
		{ 
		    Debug.LogError("Cannot activate chat message, chat window slot pool is empty. Adding a new one.");
		    GameObject slot = NGUITools.AddChild(inboxSlotContainer, inboxSlotPrefab);
		    m_slotPool.Push(slot.transform);
		}
		
		Transform slotTransform = m_slotPool.Pop();
		InboxSlotController slotClass = slotTransform.GetComponent<InboxSlotController>();
		
		NGUITools.SetActive(slotTransform.gameObject, true);
		slotClass.UpdateId();
		
		// Pass in all the attack history info to the inbox slot
		slotClass.Init(mail);
    }
	
	// Turn off local items according to buffer amount
    void DeactivateChildren(bool removeFromBottom, int bufferIncrement)
    {
        // Works on the table's child order, taking bufferIncrement children from either the end or
        // the start.
        int startIndex;
        int endIndex;

        if(removeFromBottom)
        {
            // For example, with 10 children and an increment of 3, children 7, 8 and 9 are turned
            // off.
            startIndex = table.transform.childCount - bufferIncrement;
            endIndex = table.transform.childCount;
        }
        else
        {
            startIndex = 0;
            endIndex = bufferIncrement;
        }
  
        for(int i = startIndex; i < endIndex; ++i)
        {
            DeactivateChild(table.transform.GetChild(i));
        }
    }

	// If a child ends up out of bounds, call this function to turn it off and add it to the pool for reuse!
	void DeactivateChild(Transform child)
	{
		m_slotPool.Push(child);
		
		NGUITools.SetActive(child.gameObject, false);
	}

	/// <summary>
	/// Shifts the window by up to one buffer in the scroll direction, then moves the view by
	/// however far the first child moved, so the visible content doesn't jump.
	/// </summary>
	public void LoadItemsIntoList(bool scrollToTop)
	{
        // -- the below prevents loading additional inbox items into the infinite scroll when the results are just "bouncing"
        // when you reach the end of the inbox, dragging more won't load repeatedly, it bounces once, and once you start dragging,
        // you can load items once next time you drag beyond the scroll limit
        Vector3 currVel = scrollView.currentMomentum;
        // Loads nothing while the view is at rest or after a load in this drag; itemsLoaded is set
        // true at the end and is cleared by the scroll view.
        if (currVel == Vector3.zero || scrollView.itemsLoaded == true)
        {
            return;
        }

        Transform prevFirstChild;
    
		if(scrollToTop)
		{
		    // Scrolling up can go back no further than index 0; for example, a top index of 2 with
		    // a buffer of 5 gives 2.
		    int bufferIncrement = ItemsAvailableToLoad(scrollToTop);
            if (bufferIncrement <= 0)
                return;

            // The anchor is sampled before the slots are swapped, and its movement after
            // Reposition drives the compensation below.
            prevFirstChild = table.transform.GetChild(0);
            		    
            // Needs To be changed if we want the inbox to load up grouped by number of unread messages
            DeactivateChildren(scrollToTop, bufferIncrement);
            // Top and bottom shift together, so the window keeps its size.
            ActivateChildren(m_messagesTopIndex - bufferIncrement, bufferIncrement);
            m_messagesTopIndex = m_messagesTopIndex - bufferIncrement;
            m_messagesBottomIndex = m_messagesBottomIndex - bufferIncrement;
		}
		else
		{
		    int bufferIncrement = ItemsAvailableToLoad(scrollToTop);
            if (bufferIncrement <= 0)
                return;
            
            prevFirstChild = table.transform.GetChild(table.transform.childCount - 1);
            		    
		    // Needs To be changed if we want the inbox to load up grouped by number of unread messages
	        DeactivateChildren(scrollToTop, bufferIncrement);
            ActivateChildren(m_messagesBottomIndex + 1, bufferIncrement);
            m_messagesTopIndex = m_messagesTopIndex + bufferIncrement;
            m_messagesBottomIndex = m_messagesBottomIndex + bufferIncrement;
		}

        Vector3 originalPosition = prevFirstChild.localPosition; 
        
        bool tableResizeOption = false;	
        table.Reposition(tableResizeOption);

        Vector3 differenceInPosition = prevFirstChild.localPosition - originalPosition;

        // Move the scroll view down so the child that was at the top stays in the exact same position
        Vector3 currentPosition = transform.localPosition;
        // The view moves one way and the clip offset the other by the same amount, which keeps the
        // anchor child fixed on screen.
        currentPosition.y -= differenceInPosition.y;
        transform.localPosition = currentPosition;
        
        // Move the panel down
        Vector3 currentClipOffset = panel.clipOffset;
        currentClipOffset.y += differenceInPosition.y;
        panel.clipOffset = currentClipOffset;
        
        scrollView.itemsLoaded = true;    
    }

    /// <summary>
    /// Always reports position 0; the size is the mail count minus the slots visible now.
    /// </summary>
    public void GetInfiniteScrollbarPosition(out int listSize, out int listPosition)
    {
        List<Transform> visibleChildren = new List<Transform>();

        if(table != null)
        {
            foreach(Transform child in table.children)
            {
                // Each table child needs a "NameLabel" child with a UILabel, or this line throws.
                UILabel label = child.Find("NameLabel").GetComponent<UILabel>();
                // UIPanel.IsVisible requires a minimum offset from the panel height, so are difference in position y has to be greater than that offset...
                
                if(panel.IsVisible(label))
                {
                    visibleChildren.Add(child);
                }
            }
        }
        
        if(visibleChildren.Count > 0)
        {
            int position = 0;
            listPosition = position;
        }
        else
        {
            listPosition = 0;
        }
                
        listSize = m_mailbox.Count - visibleChildren.Count;
    }
    
    /// <summary>
    /// Caps the step by the messages left in that direction: for example, 20 mails, bottom index 17
    /// and a buffer of 5 give 2 when scrolling down, and the result is 0 at either end.
    /// </summary>
    public int ItemsAvailableToLoad (bool scrollToTop)
    {
        int bufferIncrement;
        if(scrollToTop)
        {
            // If we are scrolling to top, we are moving upward to see earlier news items, so add m_BufferSize to our list as long as we have enough to make a new m_BufferSize, minus overlap
            bufferIncrement = (m_BufferSize > m_messagesTopIndex) ? m_messagesTopIndex : m_BufferSize;
        }
        else
        {
            // If we are NOT scrolling to top, we are moving downward to see newer news items, so add m_BufferSize to our list as long as we have enough to make a new m_BufferSize
            bufferIncrement = (m_BufferSize > (m_mailbox.Count - (m_messagesBottomIndex + 1))) ? m_mailbox.Count - (m_messagesBottomIndex + 1) : m_BufferSize;
        }
        return bufferIncrement;
    }
}
