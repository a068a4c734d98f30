/*
 * Builds the achievements list window once and refreshes it each time it is shown. Init marks the
 * window as initializing and runs _Init as a coroutine on Main. _Init waits frame by frame for
 * AchievementMgr, clones one slot per achievement under the grid, sets up the Google Play social
 * button and sets the initialized flag. OnEnable registers the window with WinMgr and, once
 * initialized, starts _UpdateUI, which redraws each slot and scrolls toward a row with a claim
 * button.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class AchievementWinController : MonoBehaviour
{
	public GameObject achievementSlotContainer;
	public GameObject achievementSlot;
	public UILabel titleLabel;
	public UILabel completedTitleLabel;
	public UILabel completedLabel;
	public UILabel socialLabel;
	public GameObject socialButton;
	public UILabel socialButtonLabel;
	public GameObject gamecenterObj;
	public GameObject googleObj;
	
	bool m_isInitialized = false;
	bool m_isInitializing = false;
	List<AchievementSlotController> m_slotControllers = new List<AchievementSlotController>();
	
	public bool IsInitialized()
	{
		return m_isInitialized;
	}
	
	public bool IsInitializing()
	{
		return m_isInitializing;
	}
	
	public void CancelInitializing()
	{
		m_isInitializing = false;
	}
	
	public void Init()
	{
		m_isInitializing = true;
		// The coroutine runs on Main rather than on this component, so it can start while this
		// window is inactive.
		Main.GetInstance().StartCoroutine(_Init());
		
	}

	IEnumerator _Init()
	{
		while(AchievementMgr.instance == null)
		{
			yield return 0;
		}
		
		UIScrollView scrollView = achievementSlotContainer.GetComponent<UIGrid>().transform.parent.gameObject.GetComponent<UIScrollView>();
		scrollView.ResetPosition();
		
		titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("achievement_title_label");
		completedTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("achievement_completed_title_label");
		
		// The template is hidden before cloning, and each clone is activated only after its init.
		NGUITools.SetActive(achievementSlot, false);
		foreach(Achievement ach in AchievementMgr.instance.achievements)
		{
			GameObject slot = NGUITools.AddChild(achievementSlotContainer, achievementSlot);
			
			slot.name = ach.GetConfig().name.ToString();
			slot.GetComponent<AchievementSlotController>().init(ach);
			m_slotControllers.Add(slot.GetComponent<AchievementSlotController>());
			NGUITools.SetActive(slot, true);
			achievementSlotContainer.GetComponent<UIGrid>().Reposition();
		}
		
		UIEventListener.Get(socialButton).onClick += (go)=> 
		{
			SocialNetworkMgr.instance.ShowAchievements();
		};
	
		socialLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("achievement_social_label_android");
		socialButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("achievement_social_button_label_android");
		googleObj.SetActive(true);
		gamecenterObj.SetActive(false);
		
		scrollView.ResetPosition();
		
		m_isInitialized = true;
	}
	
	void OnEnable()
	{
		WinMgr.GetInstance().AddOpenedWindow(gameObject);
		
		// The slots don't exist until _Init finishes, so before that only the window registration
		// happens.
		if(!m_isInitialized)
		{
			return;
		}
		
		UpdateUI();
	}
	
	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
	}
	
	void UpdateUI()
	{
		StartCoroutine(_UpdateUI());
	}
	
	public IEnumerator _UpdateUI()
	{
		//Wait until the scroll view is active
		yield return 0;
		
		completedLabel.text = AchievementMgr.instance.GetNumCompleted() + "/" + AchievementMgr.instance.GetTotalAvailable();
		
		float autoScrollPosition = 0;
		// With 10 slots and a cell height of 100 the limit is 600, so a claimable row at index 8
		// would give 800 and be clamped to 600.
		float autoScrollMax = (m_slotControllers.Count - 4)  * achievementSlotContainer.GetComponent<UIGrid>().cellHeight;
		
		foreach(AchievementSlotController slot in m_slotControllers)
		{
			slot.GetComponent<AchievementSlotController>().UpdateUI();
			// The offset comes from a slot whose claim button is visible while the offset is still
			// zero, as that slot's index times the cell height.
			if(slot.GetComponent<AchievementSlotController>().claimButton.activeSelf && autoScrollPosition == 0)
			{
				autoScrollPosition = m_slotControllers.IndexOf(slot) *  achievementSlotContainer.GetComponent<UIGrid>().cellHeight;
			}
		}
		
		//Make sure we don't overflow the scroll bar content
		if(autoScrollPosition > autoScrollMax)
		{
			autoScrollPosition = autoScrollMax;
		}
		//Auto scroll if the window is visible
		if(gameObject.activeSelf)
		{
			UIScrollView scrollView = achievementSlotContainer.GetComponent<UIGrid>().transform.parent.gameObject.GetComponent<UIScrollView>();
			scrollView.ResetPosition();
			achievementSlotContainer.GetComponent<UIGrid>().Reposition();
			scrollView.MoveRelative(new Vector3(0, autoScrollPosition, 0));
		}
		
		WinMgr.GetInstance().laypWin.UpdateUI();
	}
}
