/*
 * Runs a looping, auto-scrolling credits roll. Init clones one row per configured credit, sorts
 * the rows by ascending order, and precomputes the reset height. OnEnable registers the window and
 * starts the list below the view, and Update scrolls it each frame and wraps it back once it
 * passes the end.
 */
using UnityEngine;
using System.Collections.Generic;

public class CreditsWinController : MonoBehaviour
{
	public GameObject creditsSlotContainer;
	public GameObject creditsSlot;
	public GameObject closeButton;
	public UILabel windowTitle;
	List<CreditsSlotController> m_slotControllers = new List<CreditsSlotController>();
	int m_count;
	float m_resetPos, m_clippingSize;
	
	// Use this for initialization
	public void Init()
    {
        NGUITools.SetActive(creditsSlot, false);

        WinMgr.BlockInput(this.gameObject);

		// set text per language
		windowTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("credits_title");

		foreach(CreditConfig c in Main.gameConfig.credits)
		{
			GameObject go = NGUITools.AddChild(creditsSlotContainer, creditsSlot);
			go.name = c.name;
			go.GetComponent<CreditsSlotController>().Init(c.name, c.title, c.titleID, c.order);
			m_slotControllers.Add(go.GetComponent<CreditsSlotController>());
			NGUITools.SetActive(go, true);
		}
		
		creditsSlotContainer.GetComponent<UIGrid>().repositionNow = true;
		creditsSlotContainer.GetComponent<UIGrid>().sorting = UIGrid.Sorting.Custom;
		// Rows sort in ascending order; equal orders return 0.
		creditsSlotContainer.GetComponent<UIGrid>().onCustomSort += (Transform left, Transform right) =>
		{
			CreditsSlotController l = left.GetComponent<CreditsSlotController>();
			CreditsSlotController r = right.GetComponent<CreditsSlotController>();
			if (l.order > r.order)
			{
				return 1;
			}
			else if (l.order < r.order)
			{
				return -1;
			}
			else
			{
				return 0;
			}
		};

		m_clippingSize = creditsSlotContainer.GetComponent<UIPanel>().baseClipRegion.w;
		float slotHeight = (creditsSlot.collider as BoxCollider).size.y;
		int count = m_slotControllers.Count;
		// Scroll height at which the list has fully passed: half the clip height plus all rows.
		// Example: clip 400, row height 30 and 20 rows give 200 + 600 = 800.
		m_resetPos = m_clippingSize / 2 + slotHeight * count;
		
        UIEventListener.Get(closeButton).onClick +=  (GameObject go) => 
        {
			WinMgr.GetInstance().HideCreditsWin();
        };       
    }
    
    void OnEnable()
    {
		WinMgr.GetInstance().AddOpenedWindow(gameObject);
		creditsSlotContainer.GetComponent<UIScrollView>().ResetPosition();
		// Starts the list 7/8 of a clip height lower, so the first rows enter near the bottom.
		creditsSlotContainer.GetComponent<UIScrollView>().MoveRelative(new Vector3(0, -m_clippingSize * 7 / 8, 0));
    }
    
    void OnDisable()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
    }

	// Update is called once per frame
	void Update ()
	{
		// Moves a fixed 1.5 units per frame, so speed follows frame rate. Past m_resetPos the list
		// resets and drops one full clip height, so it scrolls in again from below.
		creditsSlotContainer.GetComponent<UIScrollView>().MoveRelative(new Vector3(0, 1.5f, 0));
		if (creditsSlotContainer.transform.localPosition.y > m_resetPos)
		{
			creditsSlotContainer.GetComponent<UIScrollView>().ResetPosition();
			creditsSlotContainer.GetComponent<UIScrollView>().MoveRelative(new Vector3(0, -m_clippingSize, 0));
		}
	}
}
