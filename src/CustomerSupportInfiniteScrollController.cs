using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Recycles a fixed set of FAQ slots while scrolling, keeping only m_TopIndex through m_BottomIndex
/// of the question list active.
/// </summary>
public class CustomerSupportInfiniteScrollController : MonoBehaviour
{
	private int m_TopIndex;
	private int m_BottomIndex;
	public int m_BufferSize;
	public int m_listSize;
	public GameObject FAQContainer;
	public GameObject FAQSlot;
    public UIScrollView scrollView;
	public UITable table;
	public UIPanel panel;

	private List<string> m_questions = new List<string>();
	private List<string> m_answers = new List<string>();
	
	private Stack<Transform> m_slotPool = new Stack<Transform>(); //Stores all inactive objects

	void Start()
	{
		scrollView.CloseToBoundsEvent += LoadItemsIntoList;
		
		table.sorting = UITable.Sorting.SortingForInfinte;
		// Active slots sort after inactive ones, then by ascending question number, so the child
		// order matches the question order.
		table.onCustomSort += delegate(Transform transform1, Transform transform2) {
			CustomerSupportSlotController controller = transform1.GetComponent<CustomerSupportSlotController>();
			CustomerSupportSlotController controller2 = transform2.GetComponent<CustomerSupportSlotController>();
			
			//Check if enabled and place at top
			if(controller.enabled && !controller2.enabled)
			{
				return 1;
			}
			else if(!controller.enabled && controller2.enabled)
			{
				return -1;
			}
			
			if(controller.questionNumber > controller2.questionNumber)
			{
				return 1;
			}
			else if(controller.questionNumber < controller2.questionNumber)
			{
				return -1;
			}
			
			return 0;
		};
	}
	
	public void CustomerSupportInit(List<string> inQuestions, List<string> inAnswers,
									int startIndex, int listSize, int bufferSize)
	{	// There can't be any asset loading here. This function is called immediately on prefab generation.
		
		// Number of questions and answers should always be the same, but just in case...
		if(inQuestions.Count != inAnswers.Count)
		{
			DBG.Log("Customer Support Infinite Scroll Controller: The number of questions do not match up with the number of answers.", DBG.LogSeverity.ERROR);
			return;
		}
		
		// If list has no elements just quit function
		if(inQuestions.Count == 0 || inAnswers.Count == 0) { return; }
		
		if(startIndex < 0 || startIndex > inQuestions.Count) 
		{	// Start index is outside the bounds of the numbers in the question list or a negative value
			DBG.Log("Start index out of range", DBG.LogSeverity.WARN);
			startIndex = 0;
		}
		
		m_TopIndex = startIndex;
		// Starts one below the top so that each slot loaded below brings it to the last loaded
		// index; with startIndex 0 and 3 items it ends at 2.
		m_BottomIndex = m_TopIndex - 1; //Set back one so the start of the increment causes the FIRST element to be loaded
		m_BufferSize = bufferSize;
		m_listSize = listSize;
		m_questions = inQuestions;
		m_answers = inAnswers;
		m_listSize = listSize;
			
		// Only the local listSize is clamped; m_listSize keeps the requested count, so the loop
		// still builds that many slots and the extras go to the pool.
		if(inQuestions.Count < listSize) { listSize = inQuestions.Count; } //Reduce list size if list not big enough
		
		scrollView.CloseToBoundsEvent += LoadItemsIntoList;
		
		for(int i = startIndex; i < startIndex + m_listSize; i++)
		{	// Load items within the bounds of question list
			GameObject slot = NGUITools.AddChild(FAQContainer, FAQSlot) as GameObject;
			CustomerSupportSlotController scrollSlot = slot.GetComponent<CustomerSupportSlotController>();
			
			if(i < m_questions.Count)
			{	// Initialize slot values for FAQ
				scrollSlot.Init(i, m_questions[i], m_answers[i]);
				NGUITools.SetActive(slot, true);
				m_BottomIndex++; //Add one for the element being loaded
			}
			else 
			{	// Deactivate slots within buffer but outside range of list, push them onto the pool stack
				NGUITools.SetActive(slot, false);
				m_slotPool.Push(slot.transform); //Deactivate then push into cache for future repositioning (don't call on too many slots)
			}
		}
		table.Reposition(true);
	}
	
	private void ActivateChildren(int startIndex, int bufferIncrement)
	{	//Activates the children (does not check for pool, only called when moving spots)
		for(int i = startIndex; i < startIndex + bufferIncrement; i++)
		{	//Skips indexes outside the range of the List
			// Indexes outside the question list are skipped, so fewer than bufferIncrement slots
			// may be activated.
			if(i > m_questions.Count - 1 || i < 0) { continue; } //Don't load indexes out of range
			ActivateChild(i, m_questions[i], m_answers[i]);
		}
	}
	
	private void ActivateChild(int questionNumber, string question, string answer)
	{	//Called when checking for a slot in the pool
		// An empty pool grows by one new slot, and m_listSize counts it.
		if(m_slotPool.Count == 0) 
		{ 	
			Debug.LogError("Cannot activate slot, slot pool is empty. Adding a new one.");	
			GameObject slot = NGUITools.AddChild(FAQContainer, FAQSlot) as GameObject; 
			m_slotPool.Push(slot.transform);
			m_listSize++;
		}
		
		Transform child = m_slotPool.Pop();
		CustomerSupportSlotController slotScript = child.GetComponent<CustomerSupportSlotController>();
		slotScript.Init(questionNumber, question, answer);
		NGUITools.SetActive(child.gameObject, true);
	}
	
	private void DeactivateChildren(bool removeFromBottom, int bufferIncrement)
	{	//Deactivates the children at the top or bottom of the table and returns them to the pool
		int startIndex;
		int endIndex;
		
		if(removeFromBottom)
		{
			// Removes from the last bufferIncrement children, which relies on the table's children
			// being in sorted order.
			startIndex = table.transform.childCount - bufferIncrement;
			endIndex = table.transform.childCount;
		}
		else
		{
			startIndex = 0;
			endIndex = bufferIncrement;
		}
		
		for(int i = startIndex; i < endIndex; i++)
		{
			DeactivateChild(table.transform.GetChild(i));
		}
	}
	
	private void DeactivateChild(Transform child)
	{	//Returns a slot to the pool
		m_slotPool.Push(child);
		NGUITools.SetActive(child.gameObject, false);
	}
	
	public void LoadItemsIntoList(bool scrollToTop)
	{	// Called when current scroll position is outside the bounds of the panel and the inertial scroll value is 0
		// Runs at most once per scroll-view load cycle and only while the view is still moving;
		// the scroll view owns resetting itemsLoaded.
		if(scrollView.currentMomentum == Vector3.zero || scrollView.itemsLoaded) { return; }
		
		Transform referenceTransform;
		int bufferIncrement;
		
		if(scrollToTop)
		{	// Load items when scrolling up, remove children from bottom
            // Clamped to m_TopIndex so the top index never goes below zero.
            bufferIncrement = (m_BufferSize > m_TopIndex ? m_TopIndex : m_BufferSize);
			
			if(bufferIncrement <= 0) { return; }
			
			referenceTransform = table.transform.GetChild(0);

            // Passing true frees the bottom slots for reuse at the top.
            DeactivateChildren(scrollToTop, bufferIncrement);
            ActivateChildren(m_TopIndex - bufferIncrement, bufferIncrement);
            
			m_TopIndex -= bufferIncrement;
			m_BottomIndex -= bufferIncrement;
		}
		else
		{	// User is scrolling down, load items into bottom
            // Clamped to the count of questions left below the bottom index; for example, 20
            // questions, bottom 17 and buffer 5 give 2.
            bufferIncrement = (m_BufferSize > m_questions.Count - (m_BottomIndex + 1) ? m_questions.Count - (m_BottomIndex + 1) : m_BufferSize);
			
			if(bufferIncrement <= 0) { return; }
			
			referenceTransform = table.transform.GetChild(table.transform.childCount - 1);
			
            DeactivateChildren(scrollToTop, bufferIncrement);
            ActivateChildren(m_BottomIndex + 1, bufferIncrement);
			
			m_TopIndex += bufferIncrement;
			m_BottomIndex += bufferIncrement;
		}

        // Recorded before reposition so the content can be shifted back by how far the reference
        // slot moved, keeping the visible items in place.
        Vector3 oldPos = referenceTransform.localPosition;

        table.keepWithinPanel = false;
        table.Reposition(true);
        
        Vector3 delta = referenceTransform.localPosition - oldPos;
        
        //Adjust scroll view per change
        Vector3 localPos = transform.localPosition;
        // Moving the transform and the clip offset by opposite amounts keeps the on-screen view
        // still while the content is shifted.
        localPos.y -= delta.y;
        transform.localPosition = localPos;
        
        Vector3 panelOffset = panel.clipOffset;
        panelOffset.y += delta.y;
        panel.clipOffset = panelOffset;
		
		scrollView.UpdateScrollbars(true);
		scrollView.itemsLoaded = true;
	}
}
