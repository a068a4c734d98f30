using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Leaderboard window with four tabs (top players, this player's league, friends, alliances) that
/// share one infinite-scroll list. A reply that arrives after another tab was picked is dropped.
/// </summary>
public class LeaderboardWinController : MonoBehaviour
{
	/// <summary>
	/// One player row, saved as the player's leaderboard blob and read back from the server lists.
	/// A league, division or season of -1 means none.
	/// </summary>
	public class LeaderboardData
	{
		public PlayerID id = new PlayerID();
		public TagEnum nation = TagEnum.DEFAULT;
		public int age;
		public int xp;
		public int trophies;
		public int league = -1;
		public int division = -1;
		public int season = -1;
		public string allianceName = string.Empty;
		public int allianceCrest;
		public int purchased_crowns;
		public int playerDataVersion;

		/// <summary>
		/// Keys must match LoadObject. id and name are flattened out of PlayerID.
		/// </summary>
		public object GetSaveObject()
		{
			Dictionary<string, object> node = new Dictionary<string, object>();
			node["id"] = id.id;
			node["name"] = id.name;
			node["nation"] = Tag.GetStringFromTag(nation);
			node["age"] = age;
			node["xp"] = xp;
			node["trophies"] = trophies;
			node["league"] = league;
			node["division"] = division;
			node["season"] = season;
			node["allianceName"] = allianceName;
			node["allianceCrest"] = allianceCrest;
			node["purchased_crowns"] = purchased_crowns;
			node["playerDataVersion"] = playerDataVersion;
			return node;
		}

		/// <summary>
		/// Missing keys keep their defaults.
		/// </summary>
		public void LoadObject(Dictionary<string, object> root)
		{
			if (root.ContainsKey("id")) id.id = Convert.ToInt32(root["id"]);
			if (root.ContainsKey("name")) id.name = Convert.ToString(root["name"]);
			if (root.ContainsKey("nation")) nation = Tag.GetTagFromString(Convert.ToString(root["nation"]));
			if (root.ContainsKey("age")) age = Convert.ToInt32(root["age"]);
			if (root.ContainsKey("xp")) xp = Convert.ToInt32(root["xp"]);
			if (root.ContainsKey("trophies")) trophies = Convert.ToInt32(root["trophies"]);
			if (root.ContainsKey("league")) league = Convert.ToInt32(root["league"]);
			if (root.ContainsKey("division")) division = Convert.ToInt32(root["division"]);
			if (root.ContainsKey("season")) season = Convert.ToInt32(root["season"]);
			// A null alliance name keeps the empty default, unlike the other strings.
			if (root.ContainsKey("allianceName") && root["allianceName"] != null) allianceName = Convert.ToString(root["allianceName"]);
			if (root.ContainsKey("allianceCrest")) allianceCrest = Convert.ToInt32(root["allianceCrest"]);
			if (root.ContainsKey("purchased_crowns")) purchased_crowns = Convert.ToInt32(root["purchased_crowns"]);
			if (root.ContainsKey("playerDataVersion")) playerDataVersion = Convert.ToInt32(root["playerDataVersion"]);
		}
	}

	private const int ALLIANCE_LIST_SIZE = 50;
	private enum Tab { TopPlayers, League, Friends, Alliances }

	public GameObject closeButton;
	public GameObject topPlayersTab;
	public GameObject leagueTab;
	public GameObject friendsTab;
	public GameObject alliancesTab;
	public UISprite[] tabBacks;
	public UILabel alliancesTabLabel;
	public GameObject emptyLabel;
	public LeaderboardInfiniteScrollController scrollController;

	private Tab m_tab = Tab.TopPlayers;
	/// <summary>
	/// Every ShowTab bumps this, including a re-pick of the same tab. Each callback compares its
	/// captured copy, so only the newest request fills the list.
	/// </summary>
	private int m_requestId = 0;

	public void Init()
	{
		alliancesTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("leaderboard_alliances_tab");
		WinMgr.ModalInitHelper(gameObject, closeButton);
		UIEventListener.Get(topPlayersTab).onClick += delegate(GameObject go) { DBG.AddEventHistory("leaderboard_top_tab"); ShowTab(Tab.TopPlayers); };
		UIEventListener.Get(leagueTab).onClick += delegate(GameObject go) { DBG.AddEventHistory("leaderboard_league_tab"); ShowTab(Tab.League); };
		UIEventListener.Get(friendsTab).onClick += delegate(GameObject go) { DBG.AddEventHistory("leaderboard_friends_tab"); ShowTab(Tab.Friends); };
		UIEventListener.Get(alliancesTab).onClick += delegate(GameObject go) { DBG.AddEventHistory("leaderboard_alliances_tab"); ShowTab(Tab.Alliances); };
	}

	/// <summary>
	/// Reloads the tab shown last; a player in a league opens on the league tab.
	/// </summary>
	public void UpdateUI()
	{
		// TopPlayers is both the default and a pickable tab, so a league player who reopens on it
		// is always moved to League.
		if (m_tab == Tab.TopPlayers && LeagueMgr.instance.IsInLeague())
		{
			m_tab = Tab.League;
		}
		ShowTab(m_tab);
	}

	public void HideInfoWins()
	{
		foreach (LeaderboardSlotController slot in scrollController.GetComponentsInChildren<LeaderboardSlotController>())
		{
			slot.SetEnableInfoWindow(false);
		}
	}

	private void ShowTab(Tab tab)
	{
		m_tab = tab;
		// Incremented before the request starts, so replies from every earlier call see a mismatch
		// and return untouched.
		int requestId = ++m_requestId;
		for (int i = 0; i < tabBacks.Length; i++)
		{
			// tabBacks is indexed by Tab, so its entries must follow the order TopPlayers, League,
			// Friends, Alliances.
			tabBacks[i].gameObject.SetActive(i == (int)tab);
		}
		// Old rows and the empty label are cleared before the request, so nothing from the
		// previous tab shows while loading.
		Util.DestroyChildren(scrollController.gameObject, true);
		emptyLabel.SetActive(false);
		WinMgr.GetInstance().ShowSavingAnimation();

		switch (tab)
		{
			case Tab.TopPlayers:
				Main.GetInstance().GetServer().GetLeaderboardData((List<Dictionary<string, object>> rows) => {
					if (requestId == m_requestId) ShowPlayers(rows, false);
				});
				break;
			case Tab.League:
				Main.GetInstance().GetServer().GetLeagueData((List<Dictionary<string, object>> rows) => {
					if (requestId == m_requestId) ShowPlayers(rows, true);
				});
				break;
			case Tab.Friends:
				SocialNetworkMgr.instance.RequestFriendList(string.Empty, true, (List<SocialFriend> friends) => {
					// A stale reply returns before Loaded and leaves the spinner to the newer
					// request.
					if (requestId != m_requestId) return;
					if (friends != null)
					{
						// Sorted by rating, highest first, so the first row is the top friend.
						friends.Sort((SocialFriend a, SocialFriend b) => b.rating.CompareTo(a.rating));
						scrollController.TopFriendsListInit(friends, 0, 20, 10);
					}
					// A null friend list counts as zero rows and shows the empty label.
					Loaded(friends == null ? 0 : friends.Count);
				});
				break;
			case Tab.Alliances:
				GetAlliancesListTELRILIOParameters parameters = new GetAlliancesListTELRILIOParameters();
				parameters.SetReturnSize(ALLIANCE_LIST_SIZE);
				Main.GetInstance().GetServer().GetAlliancesList(parameters, (List<Clan2> clans) => {
					if (requestId != m_requestId) return;
					if (clans != null)
					{
						clans.Sort((Clan2 a, Clan2 b) => b.rating.CompareTo(a.rating));
						scrollController.TopAllianceListInit(clans, 0, 20, 10);
					}
					Loaded(clans == null ? 0 : clans.Count);
				});
				break;
		}
	}

	private void ShowPlayers(List<Dictionary<string, object>> rows, bool isLeague)
	{
		List<LeaderboardData> list = new List<LeaderboardData>();
		// Expects a non-null row list. Keys missing from a row keep the LeaderboardData defaults.
		foreach (Dictionary<string, object> row in rows)
		{
			LeaderboardData data = new LeaderboardData();
			data.LoadObject(row);
			list.Add(data);
		}
		// Highest rating first, so the 1-based row number is the rank.
		list.Sort((LeaderboardData a, LeaderboardData b) => b.trophies.CompareTo(a.trophies));
		if (isLeague)
			scrollController.LeaguesListInit(list, 0, 20, 10);
		else
			scrollController.TopPlayerListInit(list, 0, 20, 10);
		Loaded(list.Count);
	}

	private void Loaded(int count)
	{
		WinMgr.GetInstance().HideSavingAnimation();
		emptyLabel.SetActive(count == 0);
		UIScrollView scrollView = scrollController.GetComponent<UIScrollView>();
		// The new slots are laid out first so ResetPosition measures the filled container.
		scrollController.slotContainer.Reposition();
		scrollView.ResetPosition();
	}

	void OnEnable()
	{
		// Paired with OnDisable so the window is listed as open only while enabled. The action
		// closes the leaderboard.
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, delegate { WinMgr.GetInstance().HideLeaderboard(); });
	}

	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
}
