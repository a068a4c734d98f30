using UnityEngine;

public class CustomerSupportWinController : MonoBehaviour
{
	public UILabel title;
	public UILabel descriptionLabel;
	public UILabel forumButtonLabel;
	public UILabel reportProblemButtonLabel;
	public UILabel latestUpdatesButtonLabel;
	public GameObject latestUpdatesButton;
	public GameObject forumsButton;
	public GameObject reportProblemButton;
        public GameObject closeButton;
	public GameObject FAQGrid;
	public GameObject FAQSlot;
	public GameObject CopyrightSlot;
	public CustomerSupportInfiniteScrollController infinitScrollController;
    public UIScrollView scrollView;
	
    // No assets should be loaded on here, this uses prefabs already loaded into the scene. Use for initialization.
	public void Init()
	{	
		title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("customer_support_title");
		forumButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("customer_support_forum_button_label");
		reportProblemButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("customer_support_report_issue_button_label");
		latestUpdatesButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("customer_support_latest_updates_button_label");
		descriptionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("customer_support_sub_label"), 
										Main.GetInstance().pm.GetPlayerID().id, Main.GetInstance().buildVersion.MasterVersionString);

		UIEventListener.Get(latestUpdatesButton).onClick += delegate (GameObject go)
        {	// Opens a link to a URL containing the latest updates about features added to the game
			Application.OpenURL(Main.GetInstance().miscMessagesMgr.GetWithLoc("url_updates"));
		};
		
		UIEventListener.Get(forumsButton).onClick += delegate (GameObject go)
        {	// Opens a link to the forums URL
			Application.OpenURL(Main.GetInstance().miscMessagesMgr.GetWithLoc("url_forums"));
		};
		
		UIEventListener.Get(reportProblemButton).onClick += delegate (GameObject go)
        {	// Closes the window and starts a customer support e-mail
			WinMgr.GetInstance().ToggleCustomerSupport();
			NativeServices.InitiateCSEmail();
		};
		
		UIEventListener.Get(closeButton).onClick += delegate (GameObject go)
        {	// Closes the window
			WinMgr.GetInstance().ToggleCustomerSupport();
		};
		
		for(int i = 0; i < GlobalVars.FAQCount; i++)
		{	// Initialize slot values for FAQ
			ActivateSlot(i, Main.GetInstance().miscMessagesMgr.GetWithLoc("faq_question_" + (i)), 
						 	Main.GetInstance().miscMessagesMgr.GetWithLoc("faq_answer_" + (i)), false);
		}
		
		string OSString = "ios";
		
#if UNITY_ANDROID		
		OSString = "android";
#endif
		
		for(int i = 0; i < GlobalVars.FAQDeviceCount; i++)
		{	// Initialize slot values for FAQ
			ActivateSlot(i, Main.GetInstance().miscMessagesMgr.GetWithLoc("faq_question_" + OSString + "_" + (i)), 
						 	Main.GetInstance().miscMessagesMgr.GetWithLoc("faq_answer_" + OSString + "_" + (i)), false);
		}
		
		ActivateSlot(999, Main.GetInstance().miscMessagesMgr.GetWithLoc("faq_copyright_title"), 
					 	Main.GetInstance().miscMessagesMgr.GetWithLoc("faq_copyright_notice"), true);
	}
	
	private void ActivateSlot(int questionNumber, string title, string body, bool isCopyright)
	{
		GameObject slot;
		
		if(!isCopyright)
		{
			slot = NGUITools.AddChild(FAQGrid, FAQSlot) as GameObject;
		}
		else
		{
			slot = NGUITools.AddChild(FAQGrid, CopyrightSlot) as GameObject;
		}

		CustomerSupportSlotController scrollSlot = slot.GetComponent<CustomerSupportSlotController>();
		scrollSlot.Init(questionNumber, title, body);
		NGUITools.SetActive(slot, true);
	}

	public void OnEnable()
	{	// adds the window to the opened window list and gives it a close function
		Invoke("UpdateUI", 0.01f); //HACK: Delay refresh to slots after one frame to ensure text is updated
		System.Action onClose = delegate() { gameObject.SetActive(false); };
        WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, onClose);
    }

    public void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
    
    // Updates the UI elements within enabled slots.
	public void UpdateUI()
	{
        scrollView.ResetPosition();
	}
}
