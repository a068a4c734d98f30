/*
 * Runs the alliance manager window. Init wires the close, back and four tab buttons, then
 * initialises the alliance, search, friends and create sub-views. Every tab switch goes through
 * ToggleView, which hides all views and tab highlights before showing one. RefreshAllianceView
 * passes a clan id on to AllianceViewController.UpdateUI unless that controller is still building
 * suggestion slots. backToAlliance, allianceDataDirty and the back button's visibility decide
 * where Back leads and whether the alliance tab reloads. OnEnable registers the window with WinMgr
 * and shows a clan queued by setClanToView or the player's own, and OnDisable unregisters it.
 */
using UnityEngine;

public class AllianceWinController : MonoBehaviour 
{
	[SerializeField]
	private GameObject closeButton;
	[SerializeField]
	private GameObject backButton;
	[SerializeField]	
	private GameObject allianceTab;
	[SerializeField]
	private GameObject searchAlliancesTab;
	[SerializeField]
	private GameObject friendsTab;
	[SerializeField]
	private GameObject createAllianceTab;
	
	[SerializeField]
	private GameObject allianceView;
	[SerializeField]
	private UILabel allianceTabLabel;
	[SerializeField]
	private UILabel searchTabLabel;
	[SerializeField]
	private UILabel friendsTabLabel;
	[SerializeField]
	private UILabel createTabLabel;	
	[SerializeField]
	private GameObject allianceTabActive;
	[SerializeField]
	private GameObject searchTabActive;
	[SerializeField]
	private GameObject friendsTabActive;
	[SerializeField]
	private GameObject createTabActive;
	[SerializeField]
	private GameObject searchAlliancesView;
	[SerializeField]
	private GameObject friendsView;
	[SerializeField]
	private GameObject createAllianceView;
	[SerializeField]
	private GameObject createAllianceTabSprite;
	[SerializeField]
	private GameObject createAllianceLabel;
	[SerializeField]
	private UILabel createAllianceTrophyReqLabel;

	public UILabel[] playerHeader;
	public UILabel[] allianceHeader;
	public UILabel[] rankHeader;
	public UILabel[] membersHeader;
	public UILabel[] medalsHeader;
	public UILabel[] donatedHeader;
	public UILabel[] recievedHeader;

	/// <summary>
	/// Set when Back returns to the search list; the next alliance tab click passes it as the
	/// reload flag and clears it.
	/// </summary>
	private bool allianceDataDirty = false;

	/// <summary>
	/// True sends Back to the player's own alliance, false to the search list; SetBackActive
	/// derives it from the search tab highlight.
	/// </summary>
	private bool backToAlliance = true;

	/// <summary>
	/// One-shot clan id read by OnEnable; -1 means none is queued, so the window opens on the
	/// player's own clan.
	/// </summary>
	private int clanToView = -1;

	/// <summary>
	/// 	Method called once at scene startup.
	/// </summary>
	public void Init()
	{
		// Closing does nothing while the rails system is enabled; the callback registered in
		// OnEnable repeats this check.
		UIEventListener.Get(closeButton).onClick += delegate(GameObject go) 
		{
			if(!RailsMgr.Instance.IsEnabled()){
				DBG.AddEventHistory("alliancemgr_close_click");
				Close();
				RailsMgr.Instance.TryAllianceFTUE();
			}
		};

		UIEventListener.Get(backButton).onClick = delegate(GameObject go)
		{
			backButton.SetActive(false);

			// Back is already hidden here, so RefreshAllianceView highlights the alliance tab
			// rather than search.
			if (backToAlliance)
			{
				RefreshAllianceView(Main.GetInstance().pm.GetClanId(), false);
			}
			else
			{
				// Makes the next alliance tab click pass reload as true.
				allianceDataDirty = true;
				ToggleView(searchAlliancesView);
				searchTabActive.SetActive(true);
			}
		};

		UIEventListener.Get(allianceTab).onClick = delegate(GameObject go)
		{
			// Read before Back is hidden, because afterwards activeSelf is false. Example: viewing
			// clan 12 from search with Back shown gives reload true.
			bool wasBackAParam = backButton.activeSelf;
			backButton.SetActive(false);
			RefreshAllianceView(Main.GetInstance().pm.GetClanId(), wasBackAParam || allianceDataDirty);
			allianceDataDirty = false;
		};

		UIEventListener.Get(searchAlliancesTab).onClick = delegate(GameObject go)
		{
			backButton.SetActive(false);
			ToggleView(searchAlliancesView);
			searchTabActive.SetActive(true);
		};

		UIEventListener.Get(friendsTab).onClick = delegate(GameObject go)
		{
			backButton.SetActive(false);
			ToggleView(friendsView);
			friendsTabActive.SetActive(true);
			friendsView.GetComponent<AllianceFriendsViewController>().SwitchToTab();
		};

		UIEventListener.Get(createAllianceTab).onClick = delegate(GameObject go)
		{
			backButton.SetActive(false);
			ToggleView(createAllianceView);
			createTabActive.SetActive(true);
		};

		// AllianceViewController.Init parents and hides its slot templates and wires its join and
		// leave buttons.
		allianceView.GetComponent<AllianceViewController>().Init();
		searchAlliancesView.GetComponent<AllianceSearchViewController>().Init();
		friendsView.GetComponent<AllianceFriendsViewController>().Init();
		createAllianceView.GetComponent<AllianceCreateController>().Init();
	}
	
	/// <summary>
	/// 	Show the back button; it returns to the list if the search tab is active, else to the alliance screen.
	/// </summary>
	public void SetBackActive(int clanId)
	{
		backButton.SetActive(true);
		// If the search tab is highlighted when Back appears, Back leads to the search list;
		// otherwise it leads to the player's alliance.
		backToAlliance = !searchTabActive.activeSelf;
	}
	
	/// <summary>
	/// 	Hide the back button and reset it to return to the alliance screen.
	/// </summary>
	public void SetBackButtonInactive()
	{
		backButton.SetActive(false);
		backToAlliance = true;
	}

	void OnEnable()
	{
		// Registered with WinMgr together with the window and removed again in OnDisable; it
		// applies the same rails check as the close button.
		System.Action closeCallback = delegate()
		{
			if(!RailsMgr.Instance.IsEnabled()){
				DBG.AddEventHistory("alliancemgr_close_click");
				Close();
				RailsMgr.Instance.TryAllianceFTUE();
			}
		};
		WinMgr.GetInstance().AddOpenedWindowWithAction(gameObject, closeCallback);

		UpdateUI();
		SetBackButtonInactive();

		// A queued clan is shown once and then reset, so the next open falls back to the player's
		// own clan.
		if (clanToView != -1)
		{
			RefreshAllianceView(clanToView, true);
			clanToView = -1;
		}
		else
		{
			RefreshAllianceView(Main.GetInstance().pm.GetClanId(), true);
		}
	}

	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
	}
	
	public void UpdateUI()
	{
		// Only the first label of each header array is null-checked; when it is null, the whole
		// array is skipped.
		if (playerHeader[0] != null)
		{
			foreach (UILabel lab in playerHeader)
			{
				lab.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_title_player");
			}
		}
		if (allianceHeader[0] != null)
		{
			foreach (UILabel lab in allianceHeader)
			{
				lab.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_title_alliance");
			}
		}
		if (rankHeader[0] != null)
		{
			foreach (UILabel lab in rankHeader)
			{
				lab.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_title_rank");
			}
		}
		if (membersHeader[0] != null)
		{
			foreach (UILabel lab in membersHeader)
			{
				lab.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_title_members");
			}
		}
		if (medalsHeader[0] != null)
		{
			foreach (UILabel lab in medalsHeader)
			{
				lab.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_title_trophies");
			}
		}
		if (donatedHeader[0] != null)
		{
			foreach (UILabel lab in donatedHeader)
			{
				lab.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_title_donated");
			}
		}
		if (recievedHeader[0] != null)
		{
			foreach (UILabel lab in recievedHeader)
			{
				lab.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_title_received");
			}
		}
		
		
		int myClanId = Main.GetInstance().pm.GetClanId();
		string allianceTabLocKey = "alliance_tab_true";
		if (myClanId == -1)
		{
			allianceTabLocKey = "alliance_tab_false";
		}

		bool isLeader = false;
		if (Main.GetInstance().pm.GetAllianceRank() == AllianceRank.LEADER)
		{
			isLeader = true;
		}

		bool showCreate = false;
		// The create tab needs a repaired alliance gate and either no alliance or the leader rank.
		// Example: clan id 7 with a non-leader rank gives false and hides the tab.
		if ((myClanId == -1 || isLeader) && Util.HasRepairedAllianceGate())
		{
			showCreate = true;
		}

		createAllianceTabSprite.SetActive(showCreate);
		createAllianceLabel.SetActive(showCreate);

		createAllianceTrophyReqLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_trophy_req");
		allianceTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc(allianceTabLocKey);
		searchTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_search_tab");
		friendsTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_friends_tab");
		// Leaders see the update label on the same tab instead of the create label.
		if (isLeader)
		{
			createTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_update_tab");
		}
		else
		{
			createTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_tab");
		}
	}
	
	public void Show()
	{
		WinMgr.GetInstance().ShowAllianceManagerWin();
	}
	
	public void Close()
	{
		// Hides the saving animation first. AllianceViewController tracks whether it showed it, so
		// closing during a suggestion load does not leave it on screen.
		allianceView.GetComponent<AllianceViewController>().HideLoadingAnimation();
		WinMgr.GetInstance().CloseAllianceManagerWin();
	}
	
	/// <summary>
	/// 	Show the My Alliance view and update with the supplied clan id.
	/// </summary>
	public void RefreshAllianceView(int clanId, bool reload = true)
	{
		//Switch view
		if (!allianceView.activeSelf)
			ToggleView(allianceView);
		
		//Active tab
		if (backButton.activeSelf && !backToAlliance)
		{
			// When Back leads to the search list, the viewed clan came from search, so the search
			// tab stays highlighted.
			allianceTabActive.SetActive(false);
			searchTabActive.SetActive(true);
		}
		else
		{
			allianceTabActive.SetActive(true);
			searchTabActive.SetActive(false);
		}
		int myClanId = Main.GetInstance().pm.GetClanId();

		//Title
		string allianceTabLocKey = "alliance_tab_false";
		// The owned-alliance title is used only for the player's own clan. A player in clan 7
		// viewing clan 12, or anyone viewing -1, gets the other title.
		if (clanId == myClanId && clanId != -1)
		{
			allianceTabLocKey = "alliance_tab_true";
		}
		allianceTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc(allianceTabLocKey);
		
		//Eat input while view is copying data
		if (!allianceView.GetComponent<AllianceViewController>().IsViewRefreshing())
		{
			// While suggestion slots are still being built, the request is dropped rather than
			// queued: only the loading animation is shown, and the call must be made again later.
			allianceView.GetComponent<AllianceViewController>().UpdateUI(clanId, reload);
		}
		else
		{
			allianceView.GetComponent<AllianceViewController>().ShowLoadingAnimation();
		}
	}
	
	/// <summary>
	/// 	Returns whether or not the alliance view is active in the alliance window.
	/// </summary>	
	public bool IsAllianceViewActive()
	{
		return allianceView.activeSelf;
	}
	
	
	public AllianceSlotController GetCurrentUserSlotController()
	{
		//Pass through if possible
		if (IsAllianceViewActive())
		{
			// Returns null whenever the alliance view is hidden.
			return allianceView.GetComponent<AllianceViewController>().GetCurrentUserSlotController();
		}
		//None found
		return null;
	}
	
	private void ToggleView(GameObject view)
	{
		DBG.AddEventHistory("alliancemgr" + view.name + "_click");

		// Switching to the view already shown does nothing, so its tab highlight and loading
		// animation stay unchanged.
		if(!view.activeSelf){
			allianceView.GetComponent<AllianceViewController>().HideLoadingAnimation();
			WinMgr.GetInstance().SetActiveAnimated(allianceView, false);
			allianceTabActive.SetActive(false);
			WinMgr.GetInstance().SetActiveAnimated(searchAlliancesView, false);
			searchTabActive.SetActive(false);
			WinMgr.GetInstance().SetActiveAnimated(friendsView, false);
			friendsTabActive.SetActive(false);
			WinMgr.GetInstance().SetActiveAnimated(createAllianceView, false);
			createTabActive.SetActive(false);
			// Only the target view is re-enabled; callers set its tab highlight afterwards.
			WinMgr.GetInstance().SetActiveAnimated(view, true);
		}
	}
	
	/// <summary>
	/// 	Hides the info win if it's active on the player slots or suggestions.
	/// We are assuming that you should only be able to hover over one slot at a time.
	/// </summary>
	public void HideInfoWins()
	{
		// Each active sub-view is checked separately, so more than one may be told to hide its
		// info window.
		if (allianceView.activeSelf)
		{
			allianceView.GetComponent<AllianceViewController>().HideInfoWins();
		}
		
		if (searchAlliancesView.activeSelf)
		{
			searchAlliancesView.GetComponent<AllianceSearchViewController>().HideInfoWins();
		}
		
		if (friendsView.activeSelf)
		{
			friendsView.GetComponent<AllianceFriendsViewController>().HideInfoWins();
		}
	}

	public void setClanToView(int clanId)
	{
		// Takes effect at the next OnEnable, which shows this clan instead of the player's own and
		// then resets the field to -1.
		clanToView = clanId;
	}
}
