/*
 * Holds the signed-in player's id, local sound and music settings, payment fields and mailbox, and
 * applies each server sync reply to game state. Init must run first, because it assigns m_server
 * and m_mail, records the profile id locally, loads the settings and reads payment fields from a
 * preloaded dictionary. A coroutine started by StartPlayerStatusModelHeartbeat then calls
 * ServiceHeartbeat at a fixed interval. Each heartbeat stamps the status model and calls Sync,
 * whose server reply arrives in PlayerSyncCallback. That callback updates networks, alliance,
 * league, attacks, mail, gifts, purchases and system messages, and opens popups for many of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JsonFx.Json;
using UnityEngine;
public class Player
{

	private PlayerID m_id;
	private Clan m_clan;

	public PlayerID id
	{
		get { return m_id; }
		set { m_id = value; }
	}

	private ServerNXMREST m_server;
	/// <summary>
	/// Set by SetPlayerStatusModel. Heartbeats do nothing while it is null, and PlayerSyncCallback
	/// writes the rating into it only when it is non-null.
	/// </summary>
	private PlayerStatusModel m_playerStatusModel;

	private struct ProfileSettings
	{
		public bool MusicEnabled;
		public bool SoundEnabled;
	};

	/// <summary>
	/// Filled from the local profile root by FillSettings during Init. The setters write to the
	/// profile before they update this cached copy.
	/// </summary>
	private ProfileSettings m_settings;

	private string m_creationDateString;

	// for metric payers
	private bool m_payer;
	private int m_payTier;
	private int m_payAmt;
	private string m_lastPayDate;

	public static int WORLD_DATA_SAVE_VERSION = 1;
	public static string DEFAULT_PLAYER_NAME = "default";
	public static string NO_PLAYER_NAME = " ";

	public enum MessageType
	{ 
		TextMsg
	};

	public static string ROOMTYPE_GAME = "GameRoom";

	public static string SERVICE_ROOM_NAME = "$service-room$";

	/// <summary>
	/// Each entry is a deserialized JSON dictionary. AddPlayerMail and DeleteMail cast its "id" and
	/// "time" entries straight to string, so an entry without them throws there.
	/// </summary>
	private List<Dictionary<string, object>> m_mail;
	/// <summary>
	/// Counts added messages newer than the player model's last-seen mail time. ResetMailCount sets
	/// it to zero; deletions never lower it.
	/// </summary>
	public int unseenMailCount;

	public string CreationDate{ get {return m_creationDateString;} }
	public bool IsPayer { get { return m_payer; } }
	public int PayTier { get { return m_payTier; } }
	public int PayAmount { get { return m_payAmt; } }
	public string LastPaymentDate { get { return m_lastPayDate; } }
	private Action m_OnInitComplete;

	/// <summary>
	/// Initializes a new instance of the <see cref="Player"/> class.
	/// Initializes this object from a preloaded dictionary.
	/// Typically its data contents have been modified by C++,
	/// as a result of sending player data to the npservice,
	/// and getting the data back. That is why its fields  may not yet be named
	/// the correct way.
	/// </summary>
	/// <param name="data">Data.</param>
	public void Init(int id, Dictionary<string, object> data)
	{
		// A new PlayerID starts with id -1, and the real id is set below.
		m_id = new PlayerID();
		m_server = Main.GetInstance().GetServer();

		m_mail = new List<Dictionary<string, object>>();
		unseenMailCount = 0;
		// Must follow the m_server assignment, because SaveLastProfileId reads the server name
		// from it.
		SaveLastProfileId(id);
		FillSettings();

		m_id.name = DEFAULT_PLAYER_NAME;
		m_id.id = id;
		DBG.Log("Initing player as profile " + id.ToString(), DBG.LogSeverity.INFO, DBG.Category.Player);

		// The setter will automatically convert the int to the fuzzed version
		m_id.id = id;
		// These defaults stand when data is null or lacks a key. Each value read below must be a
		// string, or the cast throws. On unparseable text TryParse writes false or 0, so a "tier"
		// of "abc" gives m_payTier 0.
		m_creationDateString = "unknown";

		m_payer = false;
		m_payTier = 0;
		m_payAmt = 0;
		m_lastPayDate = "unknown";
		if (data != null)
		{
			if (data.ContainsKey("p"))
			{
				Boolean.TryParse((string)data["p"], out m_payer);
				DBG.Log("Setting user as purchaser with value: " + m_payer);
			}
			if (data.ContainsKey("created"))
			{
				m_creationDateString = (string)data["created"];
				DBG.Log("Setting user createdate with value: " + m_creationDateString);
			}
			if (data.ContainsKey("tier"))
			{
				int.TryParse((string)data["tier"], out m_payTier);
				DBG.Log("Setting user tier with value: " + m_payTier);
			}
			if (data.ContainsKey("pamt"))
			{
				int.TryParse((string)data["pamt"], out m_payAmt);
				DBG.Log("Setting user pamt with value: " + m_payAmt);
			}
			if (data.ContainsKey ( "lastp" ))
			{
				m_lastPayDate = (string)data["lastp"];
				DBG.Log("Setting user pamt with value: " + m_lastPayDate);
			}
			// In case there is an attack pending, when the game starts,
			// start attack.
			if (data.ContainsKey("pendingattack"))
			{
				// A false value leaves GlobalVars.isUnderAttack as it was instead of clearing it.
				bool isPending = (bool)data["pendingattack"];
				if (isPending)
					GlobalVars.isUnderAttack = true;
			}
		}

		// Runs even when data is null, since the callback never reads its argument.
		PlayerLoginCallback(data);
	}

	public void SetPlayerStatusModel (PlayerStatusModel psm)
	{
		m_playerStatusModel = psm;
	}

	public PlayerStatusModel GetPlayerStatusModel()
	{
		return m_playerStatusModel;
	}

	public void StartPlayerStatusModelHeartbeat (PlayerStatusModel playerStatusModel)
	{
		// The coroutine reads m_playerStatusModel, not this argument, and it runs on Main's
		// instance, so its lifetime follows that object.
		Main.GetInstance().StartCoroutine(coroutineHeartbeat());
	}
	public static bool IsValidPlayerName(string playerName)
	{
		return !string.IsNullOrEmpty ( playerName );
	}

	/// <summary>
	/// Sends a heartbeat at once and then once every ACTIVE_HEARTBEAT_TIME seconds, without end.
	/// Each extra start adds another loop, and so another Sync per interval.
	/// </summary>
	public IEnumerator coroutineHeartbeat()
	{
		while (true)
		{	
			ServiceHeartbeat();
			yield return new WaitForSeconds(Main.ACTIVE_HEARTBEAT_TIME);
		}
	}

	public void ServiceHeartbeat ()
	{
		//Get/set the time

		if (m_playerStatusModel != null &&
			m_playerStatusModel.playerId != null && 
			m_playerStatusModel.playerId.id != -1)
		{
			// The play time is stamped before Sync and before the local status update, so both see
			// the new value.
			m_playerStatusModel.lastTimePlayed = Main.getUnwarpedTime();

			Sync(m_playerStatusModel.playerId.id);

			//Update the LastTimePlayed variable in C++
			PlayerStatusQuery.Update(m_playerStatusModel);
		}
	}

	/// <summary>
	/// Gets the mail.
	/// </summary>
	/// <returns>The mail.</returns>
	public List<Dictionary<string,object>> GetMail()
	{
		return m_mail;
	}

	/// <summary>
	/// Adds the mail.
	/// </summary>
	/// <param name="mail">Mail.</param>
	private void AddPlayerMail ( string[] mail, string[] deletedMail )
	{
		// Set when any message is added or removed, so that the inbox window is refreshed once
		// after both loops.
		bool isDirty = false;

		if (mail != null)
		{
			// Read once, so every message in this batch is compared against the same last-seen
			// time.
			double lastMailSeenTime = Main.GetInstance ().pm.GetLastMailSeenTime();
			foreach( string message in mail )
			{
				Dictionary<string, object> newMessage = (Dictionary<string, object>) JsonReader.Deserialize (message);
				m_mail.Add(newMessage);
				// The message is already in m_mail before this parse, so a non-numeric "time"
				// throws but leaves it listed. Example: with a last-seen time of 100, times "90"
				// and "150" raise unseenMailCount by 1.
				double mailTime = double.Parse ( (string)newMessage["time"] );
				if (mailTime > lastMailSeenTime)
				{
					unseenMailCount++;
				}
				isDirty = true;
			}					
		}

		if (deletedMail != null)
		{	
			foreach( string deletedMessage in deletedMail )
			{
				Dictionary<string, object> deletedMessageDict = (Dictionary<string, object>) JsonReader.Deserialize (deletedMessage);
				string deletedId = (string)deletedMessageDict["id"];
				// Every entry with the matching id is removed, including duplicates, and an id
				// that is not listed is ignored.
				for (int i = 0; i < m_mail.Count; i++)
				{	
					Dictionary<string, object> mailMsg = m_mail[i];
					string mailId = (string)mailMsg["id"];
					if (mailId == deletedId)
					{
						m_mail.RemoveAt(i--);	// Need to adjust back one, since the list shortens by one.
						isDirty = true;
					}
				}		
			}
		}
		// Nothing is refreshed until the attack history window has been initialised. Otherwise the
		// inbox is marked dirty, and it is redrawn only if its tab is active now.
		if (isDirty && WinMgr.GetInstance ().IsAttackHistoryWinInit ())
		{
			WinMgr.GetInstance ().attackHistoryWin.SetInboxDirty ();
			if (WinMgr.GetInstance ().attackHistoryWin.inboxTabBack.gameObject.activeInHierarchy)
			{
				WinMgr.GetInstance ().attackHistoryWin.UpdateUI ();
			}
		}

	}

	/// <summary>
	/// Deletes the mail.
	/// </summary>
	/// <param name="id">Identifier.</param>
	public void DeleteMail(string id)
	{
		// Removes every entry whose "id" equals id. It does not change unseenMailCount or refresh
		// the inbox window.
		for (int i = 0; i < m_mail.Count; i++)
		{	
			Dictionary<string, object> mailMsg = m_mail[i];
			if (id.Equals( (string)mailMsg["id"] ))
			{
				// Delete it
				m_mail.RemoveAt(i--);	// Need to adjust back one, since the list shortens by one.
			}
		}

	}

	/// <summary>
	/// Resets the mail count.
	/// </summary>
	public void ResetMailCount()
	{
		unseenMailCount = 0;
		// Later batches in AddPlayerMail count only mail newer than this time, and the save keeps
		// that time in the player model.
		Main.GetInstance ().pm.SetLastMailSeenTime (Main.getTime ());
		Main.GetInstance().SavePlayerModel();

	}

	/// <summary>
	/// Playerss the login callback.
	/// At normal login we do nothing interesting now.
	/// </summary>
	/// <param name="retdata">Retdata.</param>
	private void PlayerLoginCallback(Dictionary<string, object> retdata)
	{
		// Ignores retdata and only completes the experiment analytics event and logs the login.
		Analytics.GetEvent<ExperimentEvent>().Complete();
		DBG.Log("Player logged in", DBG.LogSeverity.INFO);
		DBG.AddEventHistory("playerlogin");
	}

	/// <summary>
	/// Sync this instance.
	/// This gets called by the heartbeat - ServiceHeartbeat.
	/// It gets mail, and other odd/ends.
	/// So does a heartbeat.
	/// </summary>
	public void Sync(int playerId)
	{
		// Connected social networks are sent only once the player model has loaded; before that,
		// null is passed. The reply goes to PlayerSyncCallback.
		if ( Main.GetInstance().pm.HasBeenLoaded() )
		{
			m_server.SyncPlayer( playerId, PlayerSyncCallback, SocialNetworkMgr.instance.GetNetworks());
		}
		else
		{
			m_server.SyncPlayer( playerId, PlayerSyncCallback, null);
		}
	}


	private void PlayerLogoutCallback(ServerTransportData data)
	{
	}

	/// <summary>
	/// Applies one sync reply section by section, each section only when its key is present. data
	/// must be non-null, because ContainsKey is called on it. The pending attack flag is collected
	/// here and applied at the end.
	/// </summary>
	public void PlayerSyncCallback(Dictionary<string, object> data)
	{
		bool isUnderAttack = false;
		DBG.Log("Player Sync", DBG.LogSeverity.INFO, DBG.Category.Server);
		// Account conflicts on social networks are handled only when the player is at peaceful
		// home.
		if( data.ContainsKey( "existing_networks" ) && Main.GetInstance().IsAtPeacefulHome() )
		{
			Dictionary<string, object> connectedNetworks = (Dictionary<string,object>)data["existing_networks"];
			foreach(string networkName in connectedNetworks.Keys)
			{
				// Each key must be a SocialNetwork member name, or Enum.Parse throws.
				SocialNetwork network = (SocialNetwork)(int)Enum.Parse(typeof(SocialNetwork), networkName);

				// For recovery networks, the flags below choose between a login offer, a forced
				// disconnect and the account sync window.
				if (network.IsUsedForRecovery())
				{
					Dictionary<string, object> existingNetworkData = (Dictionary<string, object>)connectedNetworks[networkName];

					// Required: a missing key or a non-int value throws here.
					int existingNetworkUserId = (int)existingNetworkData["existing_network_id"];

					string existingNetworkPlayerName = string.Empty;
					int existingNetworkPlayerLevel = 0;
					int existingNetworkPlayerRating = 0;
					string existingNetworkPlayerAllianceName = string.Empty;

					bool currentLocked = false;
					bool existingLocked = false;
					bool currentAssociated = false;

                    // Each optional field keeps the default above when it is absent or null.
                    object currentLockedHack;
                    if( existingNetworkData.TryGetValue("current_locked", out currentLockedHack) && currentLockedHack != null)
                    {
                        currentLocked = (bool)currentLockedHack;
                    }

                    object existingLockedHack;
                    if(existingNetworkData.TryGetValue("existing_locked", out existingLockedHack) && existingLockedHack != null)
                    {
                        existingLocked = (bool)existingLockedHack;
                    }

                    object currentAssociatedHack;
                    if (existingNetworkData.TryGetValue("current_associated", out currentAssociatedHack) && currentAssociatedHack != null)
                    {
                        currentAssociated = (bool)currentAssociatedHack;
                    }

                    object playerNameHack;
                    if (existingNetworkData.TryGetValue("existing_network_player_name", out playerNameHack) && playerNameHack != null)
                    {
                        existingNetworkPlayerName = (string)playerNameHack;
                    }

                    object playerLevelHack;
                    if (existingNetworkData.TryGetValue("existing_network_player_level", out playerLevelHack) && playerLevelHack != null)
                    {
                        existingNetworkPlayerLevel = (int)playerLevelHack;
                    }

                    object playerRatingHack;
                    if (existingNetworkData.TryGetValue("existing_network_player_rating", out playerRatingHack) && playerRatingHack != null)
                    {
                        existingNetworkPlayerRating = (int)playerRatingHack;
                    }
					
                    object playerAllianceHack;
                    if (existingNetworkData.TryGetValue("existing_network_player_alliance_name", out playerAllianceHack) && playerAllianceHack != null)
                    {
                        existingNetworkPlayerAllianceName = (string)playerAllianceHack;
                    }

					// The existing account was associated before. Yes logs in as that account; No
					// disconnects the network and refreshes settings.
					if( currentAssociated == true )
					{
						WinMgr.GetInstance().ShowYesNoPopup(
							Main.GetInstance().miscMessagesMgr.GetWithLoc( "existing_account_title" ),
							string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "existing_account_body" ), networkName, existingNetworkPlayerName, Age.GetAgeName(existingNetworkPlayerLevel)),
							() => {
								Main.GetInstance().LoginByID(existingNetworkUserId, true);
							},
							() => {
								SocialNetworkMgr.instance.DisconnectFrom(network);
								WinMgr.GetInstance().UpdateSettingsWin ();
							} );
					}
					else
					{
						// With both accounts locked, both buttons only disconnect the network.
						if(currentLocked == true && existingLocked == true )
						{
							WinMgr.GetInstance().ShowOkClosePopup(
							Main.GetInstance().miscMessagesMgr.GetWithLoc( "existing_account_title" ),
							string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "existing_account_both_locked" ), networkName, networkName ),
							() => {
								SocialNetworkMgr.instance.DisconnectFrom(network);
								WinMgr.GetInstance().UpdateSettingsWin ();
							}, Main.GetInstance().miscMessagesMgr.GetWithLoc( "popup_ok" ), 
							() => {
								SocialNetworkMgr.instance.DisconnectFrom(network);
								WinMgr.GetInstance().UpdateSettingsWin ();
							} );						
						}
						else if( existingLocked == true )
						{
							// Only the existing account is locked, so the player is offered the
							// same login-or-disconnect choice as in the associated case.
							WinMgr.GetInstance().ShowYesNoPopup(
								Main.GetInstance().miscMessagesMgr.GetWithLoc( "existing_account_title" ),
								string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "existing_account_body" ), networkName, existingNetworkPlayerName, Age.GetAgeName(existingNetworkPlayerLevel)),
								() => {
									Main.GetInstance().LoginByID(existingNetworkUserId, true);
								},
								() => {
									SocialNetworkMgr.instance.DisconnectFrom(network);
									WinMgr.GetInstance().UpdateSettingsWin ();
								} );						
						}
						else
						{
							// Neither account is locked, so the sync window shows the existing
							// save beside the current one.
							WinMgr.GetInstance().ShowAccountSyncWin();
							
							WinMgr.GetInstance().accountSyncWin.DisplayGameFiles( existingNetworkUserId, existingNetworkPlayerName, existingNetworkPlayerAllianceName, existingNetworkPlayerLevel, existingNetworkPlayerRating );
						}
					}
				}
				else if(SocialNetworkMgr.instance.IsConnectedTo(network))
				{
					// For a network not used for recovery that is still connected, the player may
					// overwrite the old link or disconnect. The overwrite result is ignored.
					WinMgr.GetInstance().ShowYesNoPopup(
							Main.GetInstance().miscMessagesMgr.GetWithLoc( "existing_account_title" ),
							string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "existing_account_body_replace" ), networkName, networkName ),
							() => {
								SocialNetworkMgr.instance.OverwriteConnection(network, success => {
														});
							},
							() => {
								SocialNetworkMgr.instance.DisconnectFrom(network);
								WinMgr.GetInstance().UpdateSettingsWin ();
							} );
				}
			}
		}

		if( data.ContainsKey( "connected_networks" ) && Main.GetInstance().IsAtPeacefulHome() )
		{
			Dictionary<string, object> connectedNetworks = (Dictionary<string,object>)data["connected_networks"];
			foreach(string networkName in connectedNetworks.Keys)
			{
				SocialNetwork network = (SocialNetwork)(int)Enum.Parse(typeof(SocialNetwork), networkName);
				if(network == SocialNetwork.FACEBOOK)
				{
					// Only FACEBOOK entries are read, but every key is still parsed, so an unknown
					// name throws. An unregistered network also has its preference turned off.
					bool isRegistered = (bool)connectedNetworks[networkName];
					SocialNetworkMgr.instance.SetRegistered(network, isRegistered);
					if( !isRegistered )
					{
						SocialNetworkMgr.instance.SetPreference(network, false);
					}
				}

			}
		}

		// Check to see if there is an attack pending
		// If so, show a message that asks the player to defend.
		if (data.ContainsKey("pendingattack"))
		{
			isUnderAttack = (bool)data["pendingattack"];
		}
		if( data.ContainsKey("rating") )
		{
			// The value must be a boxed Int32, or the cast throws.
			Int32 rating = (Int32)data["rating"];
			if (m_playerStatusModel != null) {
				m_playerStatusModel.rating = rating;
			}
		}

		// Without an allianceId key these stay -1 and empty, so the comparison further down treats
		// the reply like one that reports no alliance.
		int allianceId = -1;
		string allianceName = string.Empty;
		int allianceCrest = 0;
		if( data.ContainsKey("allianceId") )
		{
			PlayerModel pm = Main.GetInstance().pm;
			allianceId = (int)data["allianceId"];
			// Can return allianceId = -1 and "alliance" = null
			// When player is kicked from alliance
			if( data.ContainsKey( "alliance" ) )
			{

				// The alliance must be loaded before its name and crest are read from pm.Alliance.
				pm.LoadAlliance (data["alliance"]);
				

				allianceName = pm.Alliance.clanName;
				allianceCrest = pm.Alliance.crest;
				// Name and crest are set here only when logged in and not in a replay.
				if (Main.GetInstance().IsLoggedIn() && !Main.GetInstance().IsInReplay())
				{
					pm.SetAllianceNameAndCrest(allianceName, allianceCrest);
				}

			}
			if( data.ContainsKey( "allianceRank" ) )
			{
				AllianceRank allianceRank = (AllianceRank)(int)data["allianceRank"];
				pm.SetAllianceRank(allianceRank);
			}
		}
		if (!GlobalVars.LeagueDebug)
		{
			int newLeagueId = -1;
			int newLeagueDivision = -1;
			int newLeagueSeason = -1;
			if (data.ContainsKey("leagueSeasonEnd"))
			{
				LeagueMgr.instance.leagueResetTime = (long)Convert.ToDouble (data["leagueSeasonEnd"]);
			}
			// All three keys must be present. Otherwise the new values stay -1, which leads to
			// ResetLeague below.
			if( data.ContainsKey("leagueId") &&
				data.ContainsKey("leagueDivision") &&
				data.ContainsKey("leagueSeason") )
			{
				newLeagueId = (int)data["leagueId"];
				newLeagueDivision = (int)data["leagueDivision"];
				newLeagueSeason = (int)data["leagueSeason"];
				LeagueMgr.instance.SetCurrentSeason(newLeagueSeason);
			}

			// Example: the player is in league 5, division 2, and the reply has no league keys, so
			// newLeagueId is -1 and ResetLeague runs.
			if( (Main.GetInstance().pm.GetLeague().id != newLeagueId) || 
                (Main.GetInstance().pm.GetLeague().division != newLeagueDivision) )
			{
				if( newLeagueId < 0 )
				{
					LeagueMgr.instance.ResetLeague();
				}
				else
				{
					LeagueMgr.instance.JoinLeague(newLeagueId, newLeagueDivision, newLeagueSeason, false);
				}
			}
			Analytics.GetEvent<LeagueEvent>().Update();
		}

		// Alliance changes are announced only while logged in, and only when the stored clan id
		// differs from the reply.
		if (Main.GetInstance().IsLoggedIn() && 
			Main.GetInstance().pm.GetClanId() != allianceId)
		{
			if( allianceId == -1 )
			{
				Util.GenericPopup( Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_kicked_title"),
				                  	Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_kicked"),
				                  null, null);
				Main.GetInstance().pm.SetClanId(-1);
				// Chat is restarted only if it was initialised, which drops the old clan's updates
				// and unseen notice.
				if(Cyletix.Chat.CTChat.IsInit())
				{
					Main.GetInstance().pm.EndChatUpdates();
					WinMgr.GetInstance().laypWin.HideAndResetUnseenClanChatNotifcation();
					Main.GetInstance().RestartChat();
				}
				Main.GetInstance().pm.SetAllianceNameAndCrest(String.Empty, 0);
				if(WinMgr.GetInstance().AllianceWin.gameObject.activeSelf)
				{
					WinMgr.GetInstance().AllianceWin.UpdateUI();
				}
				if( WinMgr.GetInstance().AllianceWin.IsAllianceViewActive() )
				{
					WinMgr.GetInstance().AllianceWin.RefreshAllianceView(-1, true);
				}
			}
			else
			{
				Main.GetInstance().pm.SetClanId(allianceId);
				Main.GetInstance().pm.SetAllianceNameAndCrest(allianceName, allianceCrest);

				// A nonzero GlobalVars.createdAlliance picks the "created" text. It is set back to
				// 0 below, so the next change shows "joined".
				string message = GlobalVars.createdAlliance == 0 ? 
					String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_joined"), allianceName) :
					String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_created"), allianceName);

				Util.GenericPopup( Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_kicked_title"),
				                  message,
				                  null, null);

				// Counted on every change to any alliance id other than -1.
				QuestMgr.AddLifetimeStat(TagEnum.alliances_joined, 1);
				if(WinMgr.GetInstance().AllianceWin.gameObject.activeSelf)
				{
					WinMgr.GetInstance().AllianceWin.UpdateUI();
				}
				if( WinMgr.GetInstance().AllianceWin.IsAllianceViewActive() )
				{
					WinMgr.GetInstance().AllianceWin.RefreshAllianceView(allianceId, true);
				}
				GlobalVars.createdAlliance = 0;
			}
		}
		

		if(Main.GetInstance().IsAtPeacefulHome()) 
		{
			object wrapped_attacks;
			data.TryGetValue("attacks", out wrapped_attacks);			
			// Only an exact Dictionary<string, object>[] is read; any other shape is skipped.
			if(wrapped_attacks != null && wrapped_attacks is Dictionary<string, object>[])
			{
				Dictionary<string, object>[] attacks = wrapped_attacks as Dictionary<string, object>[];

				foreach(Dictionary<string, object> attack in attacks)
				{
					AttackHistoryData ahData = new AttackHistoryData();

					ahData.LoadObject(attack);
                    
					// For each attack against this player, one unseen defense is added and the
					// model is saved at once.
					if (ahData.attackee.id == Main.GetInstance().pm.id.id)
					{
						Main.GetInstance().pm.IncrementUnseenDefenseHistories();
						Main.GetInstance().SavePlayerModel();
					}
					// Any attack with fewer than 1 star won is counted as a defense win.
					if( ahData.starsWon < 1 )
					{
						QuestMgr.AddLifetimeStat( TagEnum.win_multiplayer_defense, 1 );
					}

					// Unseen attacks are only logged here.
					if(!ahData.seen)
					{
						DBG.Log("NOTIFYING OF ACTIONS: ATTACKER: " + ahData.attacker.name + "; DEFENDER: " + ahData.attackee.name);
						DBG.Log(Util.CreateReplayLog(ahData), DBG.LogSeverity.WARN);
					}

				}
			}
		}


		// mail
		object wrapped_data;
		data.TryGetValue("mailbox", out wrapped_data);

		if (wrapped_data != null)
		{		

			// If "mailbox" is not a dictionary, mailbox is null and the next line throws. A "mail"
			// value that is not string[] becomes null, which AddPlayerMail skips.
			Dictionary<string, object> mailbox = wrapped_data as Dictionary<string, object>;
			string[] mail = mailbox["mail"] as string[];
			string[] deletedMail = null;
			if (mailbox.ContainsKey("deletedMail"))
			{
				deletedMail = mailbox["deletedMail"] as string[];
			}
			AddPlayerMail(mail, deletedMail);

		}

		object forceUpdate = null;
		data.TryGetValue("forceUpdate", out forceUpdate);
		// Any non-null value, even false, sets the needs-update flag.
		if(forceUpdate != null)
		{
			Main.GetInstance().SetNeedsUpdate();
			Debug.Log("Force update is true -- ontick set needs update");
		}

		object wrappedGifts = null;
		data.TryGetValue("gifts", out wrappedGifts);

		if( wrappedGifts != null && wrappedGifts is Dictionary<string,object>[] )
		{
			Dictionary<string,object>[] gifts = wrappedGifts as Dictionary<string,object>[];
			foreach(Dictionary<string,object> wrappedGift in gifts)
			{
				Dictionary<string,object> gift = (Dictionary<string,object>)wrappedGift["gift"];
				string itemType = (string)gift["item"];
				int itemQuantity = (int)gift["quantity"];
				string resourceGiftMsg = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_gift_received");

				// Each gift starts its own request for the Model blob. The popup below opens at
				// once, without waiting for the gift data to load and save.
				m_server.GetPlayerBlob(m_id, PlayerBlobType.Model, (Dictionary<string,object> blobdata) => {
					Main.GetInstance().pm.LoadResourceGiftData(blobdata);
					Main.GetInstance().SavePlayerModelImmediate();
					m_server.FlushBatch(ServerNXMREST.BatchType.NONE);
				});

				Util.GenericPopup( Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_gift_received_title"),
				                	String.Format(resourceGiftMsg, NumericFormatter.ToDelimitedString(itemQuantity), itemType),
				                  	() => {}, () => {});
			}
		}

		object wrappedCrownsAndStarter;
		data.TryGetValue("crownsAndStarter", out wrappedCrownsAndStarter);
		if(wrappedCrownsAndStarter != null && wrappedCrownsAndStarter is Dictionary<string,object>)
		{
			Dictionary<string,object> crownsAndStarter = wrappedCrownsAndStarter as Dictionary<string,object>;
			int serverCrowns = Convert.ToInt32(crownsAndStarter["serverCrowns"]);
			int[] serverDeals = crownsAndStarter["serverDeals"] as int[];

			Main.GetInstance().pm.SetServerStats(serverCrowns, serverDeals);
			// Purchases are checked only when the server reports at least one deal.
			if(serverDeals != null && serverDeals.Length > 0) {
				Main.GetInstance().EnsurePurchases();
			}
		}

		// Reset on every sync, whatever the reply holds.
		SpecialDealMgr.instance.ResetWaitingForSync();

		object wrapped_purchases;
		data.TryGetValue("purchases", out wrapped_purchases);
		if( wrapped_purchases != null && wrapped_purchases is int[] )
		{
			int[] purchases = (int[])wrapped_purchases;
			if( purchases.Length > 0 )
			{
	            Main main = Main.GetInstance();
                // Only the first element is read as the crown amount, and a message is added only
                // when it is above 0.
                int amount = purchases[0];
                DBG.Log("PURCHASES RETURNED! crowns = " + amount);
                if(amount > 0)
	            {
	                GlobalMessage.Add(String.Format(main.miscMessagesMgr.GetWithLoc("purchasedresource_purchased"), NumericFormatter.ToDelimitedString(amount.ToString()), UIMarkup.GetResourceTextIcon(TagEnum.GEMS)));
	            }
			}
		}


		object wrapped_system_messages;
		data.TryGetValue("system_messages", out wrapped_system_messages);
		if(wrapped_system_messages != null && wrapped_system_messages is Dictionary<string,object>[])
		{
			Dictionary<string,object>[] system_messages = (Dictionary<string,object>[])wrapped_system_messages;
			if(system_messages != null)
			{
				string composite_messages = String.Empty;
				// displayTime is read as milliseconds since the Unix epoch. For example, 86400000
				// gives the 2 January 1970 UTC date in local time.
				System.DateTime javaEpoc = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

				foreach(Dictionary<string,object> system_message in system_messages) 
				{
					object displayTimeVal;
					if(system_message.TryGetValue("displayTime", out displayTimeVal))
					{
						// Must be a boxed long, or the cast throws.
						long displayTime = (long)displayTimeVal;
						composite_messages += javaEpoc.AddMilliseconds(displayTime).ToLocalTime().ToShortDateString() + " - ";
					}
					object msgVal;
					if(system_message.TryGetValue("message", out msgVal))
					{
						string message = (string)msgVal;
						// Every message goes into one text, each optionally preceded by "date - "
						// and followed by a blank line, and one popup shows it all.
						composite_messages += message + "\n\n";
					}
				}
				DBG.Log("Messages = "+composite_messages);

				Util.GenericPopup(
					Main.GetInstance().miscMessagesMgr.GetWithLoc("system_message_title"),
					composite_messages,
					()=> {},
					()=> {});
			}						
		}
		





		// Runs last, after every other section. The flag is only ever raised here; without a
		// pending attack, forceLogin is cleared instead.
		if( isUnderAttack )
		{
			GlobalVars.isUnderAttack = true;
		}
		else
		{
			Main.GetInstance().forceLogin = false;
		}
		
	}

	/// <summary>
	/// The existing comment explains the layout. The last_profile write must follow the default
	/// profile load, and the server-name entry must follow the id profile load, so each value is
	/// stored under its profile.
	/// </summary>
	private void SaveLastProfileId( int foundid ) 
	{
		// Profiles are indexed by their id number. If we know this number,
		// we actually can move the profile directory into this naming convention.
		// Then, other calls to CreateOrLoadLocalProfile( profilename ) can look in
		// the dir with the corresponding id stored in default/last_profile.

		IOUtil.CreateOrLoadLocalProfile( "default");
		IOUtil.WriteValueToLocalProfile( "last_profile", foundid.ToString() );

		IOUtil.CreateOrLoadLocalProfile( foundid.ToString() );
		IOUtil.WriteIntValueToLocalProfile( m_server.GetServerName(), foundid );
	}

	private void FillSettings()
	{
		// Read from the profile root, so both apply across profiles and are true when the key is
		// absent.
		m_settings.MusicEnabled = IOUtil.ReadBoolFromLocalProfileRoot( "music", true );		// Music is ON by default
		m_settings.SoundEnabled = IOUtil.ReadBoolFromLocalProfileRoot( "sound", true );		// Sound is ON by default
	}


	/// <summary>
	/// Determines whether this instance is sound enabled.
	/// </summary>
	/// <returns><c>true</c> if this instance is sound enabled; otherwise, <c>false</c>.</returns>
	public bool IsSoundEnabled()
	{
		return m_settings.SoundEnabled;
	}


	/// <summary>
	/// Determines whether this instance is music enabled.
	/// </summary>
	/// <returns><c>true</c> if this instance is music enabled; otherwise, <c>false</c>.</returns>
	public bool IsMusicEnabled()
	{
		return m_settings.MusicEnabled;
	}

	/// <summary>
	/// Sets the music enabled.
	/// </summary>
	/// <param name="onoff">If set to <c>true</c> onoff.</param>
	public void SetMusicEnabled( bool onoff )
	{
		IOUtil.WriteBoolToLocalProfileRoot( "music", onoff );
		m_settings.MusicEnabled = onoff;
	}

	/// <summary>
	/// Sets the sound enabled.
	/// </summary>
	/// <param name="onoff">If set to <c>true</c> onoff.</param>
	public void SetSoundEnabled( bool onoff )
	{
		IOUtil.WriteBoolToLocalProfileRoot( "sound", onoff );
		m_settings.SoundEnabled = onoff;
	}


    /// <summary>
    /// Only Model is used in this class, by the gift handler in PlayerSyncCallback.
    /// </summary>
    public enum PlayerBlobType
    {
        Achievement = 0,
        Leaderboard = 1,
        Campaign = 2,
        Quest = 3,
        Model = 4,
        Spell = 5,
        SpeedUp = 6,
        PlayerStatusModel = 7,
        AttackHistoryRedeeem = 8,
        AttackHistoryRevenge = 9,
    }
}
