using System;
using System.Collections.Generic;

/// <summary>
/// Keeps the player's social-network links (Facebook, Google Play, Game Center): the player's wish to
/// be connected (preference), whether the server holds a link (registered), and the network id and
/// name once signed in. No sign-in service is built in, so no network ever connects: ConnectTo and
/// OverwriteConnection report failure and IsConnectedTo is false. Facebook events are logged locally.
/// </summary>
public class SocialNetworkMgr
{
	private class NetworkState
	{
		public bool preference;
		public bool registered;
		public string id;
		public string socialName;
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
	/// Sign-in is not available, so the callback always reports failure.
	/// </summary>
	public void ConnectTo(SocialNetwork network, Action<bool> OnComplete)
	{
		DBG.Log("Social network " + network + " sign-in is not available", DBG.LogSeverity.WARN, DBG.Category.Player);
		if (OnComplete != null)
		{
			OnComplete(false);
		}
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
	/// Friends come from the game server; ids of friends on signed-in networks are passed along.
	/// </summary>
	public void RequestFriendList(string search, bool ordered, Action<List<SocialFriend>> OnComplete)
	{
		bool social = false;
		foreach (NetworkState state in m_networks.Values)
		{
			social |= state.id != null;
		}
		Main.GetInstance().GetServer().NetworkGetFriends(Main.GetInstance().player.id.id, search, ordered, social, null, OnComplete);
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
