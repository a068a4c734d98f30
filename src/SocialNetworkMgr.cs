using System;
using System.Collections.Generic;

/// <summary>
/// Keeps the player's social-network links (Facebook, Google Play, Game Center): the player's wish to
/// be connected (preference), whether the server holds a link (registered), and the network id, name
/// and friends once signed in through the network's sign-in SDK. A sign-in is linked to the player on
/// the server (network/login), which may tell of another account already linked to it. Facebook events
/// are logged locally.
/// </summary>
public class SocialNetworkMgr
{
	private class NetworkState
	{
		public bool preference;
		public bool registered;
		public string id;
		public string socialName;
		public List<string> friends;
	}

	private static SocialNetworkMgr m_instance;

	private Dictionary<SocialNetwork, NetworkState> m_networks = new Dictionary<SocialNetwork, NetworkState>();

	private SocialNetworkMgr()
	{
		foreach (SocialNetwork network in Enum.GetValues(typeof(SocialNetwork)))
		{
			m_networks[network] = new NetworkState();
		}
	}

	public static SocialNetworkMgr instance
	{
		get
		{
			if (m_instance == null) m_instance = new SocialNetworkMgr();
			return m_instance;
		}
	}

	/// <summary>
	/// Connected means signed in with a network id.
	/// </summary>
	public bool IsConnectedTo(SocialNetwork network)
	{
		return m_networks[network].id != null;
	}

	/// <summary>
	/// Signs in to the network, then links the account to the player on the server; the callback tells
	/// whether both went through.
	/// </summary>
	public void ConnectTo(SocialNetwork network, Action<bool> OnComplete)
	{
		SocialSignIn.SignIn(network.ToString(), (SocialSignIn.Account account) =>
		{
			if (account == null)
			{
				DBG.Log("Social network " + network + ": nobody signed in", DBG.LogSeverity.WARN, DBG.Category.Player);
				if (OnComplete != null)
				{
					OnComplete(false);
				}
				return;
			}
			NetworkState state = m_networks[network];
			state.id = account.id;
			state.socialName = account.name;
			state.friends = account.friends;
			state.preference = true;
			Main.GetInstance().GetServer().NetworkLoginPlayer(Main.GetInstance().player.id.id, network, account.id, account.name, (bool success) =>
			{
				if (!success)
				{
					state.id = null;
				}
				if (OnComplete != null)
				{
					OnComplete(success);
				}
			});
		});
	}

	public void DisconnectFrom(SocialNetwork network)
	{
		NetworkState state = m_networks[network];
		state.id = null;
		state.socialName = null;
		state.preference = false;
	}

	/// <summary>
	/// Moves the network link to this account on the server; it needs a signed-in network id.
	/// </summary>
	public void OverwriteConnection(SocialNetwork network, Action<bool> OnComplete)
	{
		NetworkState state = m_networks[network];
		if (state.id == null)
		{
			if (OnComplete != null) OnComplete(false);
			return;
		}
		Main.GetInstance().GetServer().NetworkLoginPlayer(Main.GetInstance().player.id.id, network, state.id, state.socialName, OnComplete == null ? (Action<bool>)(b => { }) : OnComplete, true);
	}

	/// <summary>
	/// Silent sign-in at login for the networks the player chose to stay connected to.
	/// </summary>
	public void SoftConnect()
	{
		foreach (KeyValuePair<SocialNetwork, NetworkState> pair in m_networks)
		{
			if (pair.Value.preference && pair.Value.id == null)
			{
				ConnectTo(pair.Key, null);
			}
		}
	}

	/// <summary>
	/// There is no network SDK to wait for, so the check completes at once.
	/// </summary>
	public void NetworkInitCheck(Action OnComplete)
	{
		if (OnComplete != null)
		{
			OnComplete();
		}
	}

	public void SetPreference(SocialNetwork network, bool preference)
	{
		m_networks[network].preference = preference;
	}

	public void SetRegistered(SocialNetwork network, bool registered)
	{
		m_networks[network].registered = registered;
	}

	/// <summary>
	/// The network id, or null when not signed in.
	/// </summary>
	public string GetNetwork(SocialNetwork network)
	{
		return m_networks[network].id;
	}

	public string GetSocialName(SocialNetwork network)
	{
		return m_networks[network].socialName;
	}

	/// <summary>
	/// Signed-in networks by name with their ids, as the server sync expects.
	/// </summary>
	public Dictionary<string, string> GetNetworks()
	{
		Dictionary<string, string> networks = new Dictionary<string, string>();
		foreach (KeyValuePair<SocialNetwork, NetworkState> pair in m_networks)
		{
			if (pair.Value.id != null)
			{
				networks[pair.Key.ToString()] = pair.Value.id;
			}
		}
		return networks;
	}

	public string GetAndroidPlayerId()
	{
		string id = GetNetwork(SocialNetwork.GOOGLEPLAY);
		return id == null ? string.Empty : id;
	}

	/// <summary>
	/// Friends come from the game server, which finds the players behind the friend ids of the signed-in
	/// networks.
	/// </summary>
	public void RequestFriendList(string search, bool ordered, Action<List<SocialFriend>> OnComplete)
	{
		bool social = false;
		Dictionary<string, List<string>> friends = new Dictionary<string, List<string>>();
		foreach (KeyValuePair<SocialNetwork, NetworkState> pair in m_networks)
		{
			if (pair.Value.id != null)
			{
				social = true;
				friends[pair.Key.ToString()] = pair.Value.friends;
			}
		}
		Main.GetInstance().GetServer().NetworkGetFriends(Main.GetInstance().player.id.id, search, ordered, social, friends, OnComplete);
	}

	public void ShowAchievements()
	{
		if (!IsConnectedTo(SocialNetwork.GOOGLEPLAY))
		{
			GlobalMessage.Add(UIMarkup.errorColor + "Google Play Games is not connected.");
		}
	}

	public void LogEventFacebook(string eventName, float value, Dictionary<string, object> parameters = null)
	{
		DBG.Log("Facebook event " + eventName + " " + value + (parameters == null ? string.Empty : " (" + parameters.Count + " parameters)"), DBG.LogSeverity.INFO, DBG.Category.Omniata);
	}

	public void LogPurchaseFacebook(float amount, string currency, Dictionary<string, object> parameters)
	{
		DBG.Log("Facebook purchase " + amount + " " + currency, DBG.LogSeverity.INFO, DBG.Category.Omniata);
	}

	public object GetSaveObject()
	{
		Dictionary<string, object> node = new Dictionary<string, object>();
		foreach (KeyValuePair<SocialNetwork, NetworkState> pair in m_networks)
		{
			Dictionary<string, object> state = new Dictionary<string, object>();
			state["preference"] = pair.Value.preference;
			state["registered"] = pair.Value.registered;
			node[pair.Key.ToString()] = state;
		}
		return node;
	}

	/// <summary>
	/// Unknown network names and missing keys are skipped.
	/// </summary>
	public void Load(Dictionary<string, object> data)
	{
		if (data == null)
			return;

		foreach (KeyValuePair<SocialNetwork, NetworkState> pair in m_networks)
		{
			object value;
			Dictionary<string, object> state;
			if (!data.TryGetValue(pair.Key.ToString(), out value) || (state = value as Dictionary<string, object>) == null)
				continue;
			if (state.ContainsKey("preference")) pair.Value.preference = Convert.ToBoolean(state["preference"]);
			if (state.ContainsKey("registered")) pair.Value.registered = Convert.ToBoolean(state["registered"]);
		}
	}
}
