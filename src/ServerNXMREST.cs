/*
 * Implements the game's server interface over a REST transport. Each public call builds a
 * ServerCallbacks pair, passes the request to the ServerDataTransferNXMREST object created in
 * Init, and reads the JSON reply in a lambda that ends by calling the caller's completion action.
 * Replies go through a family of status helpers that read status_code, show popups or start a soft
 * reset for some codes, and unwrap the data field. Player blob and game object reads and writes
 * are not sent at once: they are queued in a private batch of one type, GET or CHANGE, for one
 * player, and many direct calls flush that batch before sending their own request. Chat, troop and
 * speed-up fulfillments go through the CTChat client. GlobalVars.inPersistenceError and
 * m_numWaitingForEssentialServerData record error and loading state across calls, and Init has to
 * run before anything else.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

using System.Security.Cryptography;
using System.Text;

using JsonFx.Json;

using Cyletix.Chat;

/// <summary>
/// The error code constants below match the status_code values the server returns. The ranges in
/// the block comment group them, and the status helpers further down switch on them.
/// </summary>
public class ServerNXMREST : IServer
{
		 /* ERROR CODES
		 * 100-199 - Facebook errors
		 * 200-299 - OK
		 * 300-399 - General errors
		 * 400-499 - Api Method misc errors
		 * 500-599 - Server Errors  
		 * 1000-1999 - Alliance Errors
		 */


		//public errors
		public const int FACEBOOK_COMMUNICATION_ERROR = 100;
		public const int OAUTH_EXCEPTION = 101;
		public const int PURCHASE_VERIFICATION_ERROR = 102;
		public const int PURCHASE_VERIFICATION_FAILED = 103;
		public const int MOBAGE_COMMUNICATION_ERROR = 104;
		public const int FACEBOOK_OAUTH_EXCEPTION=105;

		/// <summary>
		/// OK is the only status for which CheckStatus and CheckStatusAndGetData return true. Every
		/// other code, listed or not, counts as failure there.
		/// </summary>
		public const int OK=200;

		//invalid session; couldn't look up userId in "sessions" table from user-supplied sessionId
		public const int INVALID_SESSION=300;

		//session expired
		public const int SESSION_EXPIRED=301;

		//data mismatch, edit_count does not match
		public const int DATA_MISMATCH=302;

		//user tried to upgrade guest to facebook account, but deviceId in the guest entry didn't match Player.device_id
		public const int UNKNOWN_DEVICE=303;

		//missing id,username, or rating_tier in one or more of the matchmaking POST parameters
		public const int INVALID_MATCHMAKING_PARAMETERS=304;

		//login fails, the client tries to set the facebookId on its account, but the existing row already has a different facebookId assigned.
		public const int FACEBOOK_ID_ALREADY_SET=305;

		//version check detects too old of a major version
		public const int DEPRECATED_VERSION=306;

		//json encoded POST data contains invalid body or is a non-array type
		public const int MALFORMED_DATA=307;

		//something on the client's batch post data does not match the expected format
		public const int STALE_API_VERSION=308;

		//cannot find config in Redis and Doc-Index
		public const int CONFIGURATION_ERROR=309;

		//the latest version on the s3 server has a greater major version than the client
		public const int FORCE_UPDATE=310;

		//in api.php, called from web server (e.g. index.php) rather than CLI, and expected POST or GET parameters not sent
		public const int MISSING_AUTH = 400;
		public const int MISSING_USER_ID = 401;
		public const int MISSING_POST_DATA = 402;
		public const int MISSING_GET_PARAMETERS = 403;

		//invalid api method
		public const int NOT_FOUND=404;

		//web server doesn't know the account's device's UUID yet, send log in info with POSTdata
		public const int MISSING_SESSION_ID=405;

		//sessionId matches an account that has a different deviceId.  Another device has logged in to this account.
		public const int OLD_DEVICE_GUID = 406;

		//server returns 503 "Service Unavailable" when internal error occurs, like MySQL down, etc
		public const int SERVICE_UNAVAILABLE=500;

		//exception thrown server-side
		public const int SERVER_EXCEPTION=501;

		//server version of session expired?  
		public const int SERVER_ERROR=502;

		//time error
		public const int TIME_ERROR=503;

		//server is down for emergency maintenance
		public const int SERVER_MAINTENANCE = 506;

		//matchmaking server is down/isn't returning any requests
		public const int MATCHMAKING_UNAVAILABLE = 507;

		//Alliance Error codes
		public const int TOO_MANY_DEFEATS=1000;

		//already attacked an enemy city.
		public const int ALREADY_ATTACKED=1001;

		//trying to join a different Alliance. Must leave current Alliance first
		public const int MEMBER_OF_OTHER_ALLIANCE=1002;

		//trying to join a full Alliance.
		public const int MEMBER_CAP_REACHED=1003;

		//tried to call "brag" without a current attack, ignored
		public const int NO_CURRENT_ATTACK=1004;

		//trying to join an Alliance you already belong to
		public const int MEMBER_OF_SAME_ALLIANCE=1005;

		//trying to make an Alliance include yourself
		public const int INVALID_TARGET=1006;

		//User does not have required Alliance permissions
		public const int MISSING_ALLIANCE_PERMISSIONS=1007;

		//User already made the limited number of Alliance requests allowed
		public const int TOO_MANY_ALLIANCE_JOIN_REQUESTS=1008;
		public const int ALLIANCE_CLOSED=1009;
		public const int MISSING_ALLIANCE_REQUIREMENTS=1010;
		public const int ALLIANCE_DOES_NOT_EXIST=1011;
		public const int MISSING_ALLIANCE_REQUEST=1012;
		public const int MAILBOX_FULL=1013;

		private const bool ESSENTIAL_SERVER_CALL = true;


		/// <summary>
		/// Kind of the pending batch. GET entries carry per-entry dictionary callbacks and are
		/// answered by index. CHANGE entries carry plain actions, which all run when the whole
		/// batch succeeds. NONE means no batch is open.
		/// </summary>
		public enum BatchType
		{
			GET,
			CHANGE,
			NONE,
		}

		public ServerNXMREST() {}

	
		/// <summary>
		/// Builds and sends every request. It is created in Init, so a server call made before Init
		/// reaches a null field.
		/// </summary>
		private ServerDataTransferNXMREST m_dataTransfer;
		/// <summary>
		/// Low-level HTTP transport shared with m_dataTransfer. The metric getters below and the
		/// log and analytics calls use it directly.
		/// </summary>
		private IServerTransport m_dataTransport;
		/// <summary>
		/// Kept from Init for GetBaseURL and for the chat endpoint built in InitChat.
		/// </summary>
		private ServerInitValues m_initValues;

		/// <summary>
		/// Count of essential requests still outstanding. SingleLogin and NetworkGetFriends raise
		/// it, and their serverNotificationCallback, OnEssentialDataReceived, lowers it.
		/// IsInLoadingScreenState reports true while it is above zero.
		/// </summary>
		private int m_numWaitingForEssentialServerData;

		public int GetLastResponseTimeMilliseconds()
		{			
			// Time the transport measured for its most recent response, in milliseconds.
			return m_dataTransport.GetLastResponseTimeMilliseconds();
		}

		public int GetBatchSize()
		{
			// Counts entries queued in the local batch, not requests in flight on the transport;
			// GetQueueSize reports the transport side.
			return batchQueue.Count;
		}
		
		public string GetErrorLog()
		{
			return m_dataTransport.GetErrorLog();
		}
		
		public string GetErrorType()
		{
			return m_dataTransport.GetErrorType();
		}

		public int GetQueueSize()
		{
			return m_dataTransport.GetQueueSize();
		}

		public double GetMedianLatency()
		{
			return m_dataTransport.GetMedianLatency();
		}
		
		public float GetWallTimeBehind()
		{
			return m_dataTransport.GetWallTimeBehind();
		}

		public float GetCPUTimeBehind()
		{
			return m_dataTransport.GetCPUTimeBehind();
		}

		public float GetSyncDelta()
		{
			return m_dataTransport.GetSyncDelta();
		}

		/// <summary>
		/// Creates the transport first so the timeout handler is registered, then gives that
		/// transport to the data-transfer layer. The init values are kept for later URL lookups.
		/// This must run before Update or any server call.
		/// </summary>
		public void Init(ServerInitValues initValues)
		{
			m_dataTransfer = new ServerDataTransferNXMREST();
			m_dataTransport = new ServerTransportBestHTTP();

			// OnTimeout is the only handler passed here, so every request timeout the transport
			// reports goes through it.
			m_dataTransport.InitTransport(initValues, OnTimeout);
			m_dataTransfer.InitDataTransfer(m_dataTransport, initValues);

			//backup
			m_initValues = initValues;
		}

		private void OnTimeoutOK( TimeoutRequestModel trm )
		{
		
		}

		private void OnTimeoutWarning( TimeoutRequestModel trm )
		{
			
		}

		/// <summary>
		/// Called by the transport when a request times out. It logs the URL, elapsed time and open
		/// request count, then checks for internet. In both cases it shows the same try-again popup
		/// bound to SoftReset and sets GlobalVars.inPersistenceError; the branches differ only in
		/// the analytics text and the log line.
		/// </summary>
		private void OnTimeout( TimeoutRequestModel trm )
		{		
			Util.ForceSplunkLog("OnTimeout\" type=\"ERROR\" uri=\"" + trm.url + "\" elapsed=\"" + trm.elapsedTime + "\" numRequests=\"" + trm.numOpenRequests);

			Util.HasInternetConnection(
				(bool yesNo) =>
			{				
				if(yesNo)
				{
					WinMgr.GetInstance().ShowConfirmPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("error_connection_title")
					                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("error_connection_body")
					                                      , Main.GetInstance().SoftReset
					                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again")
					                                      , null);

					// With this flag set, the batch callbacks in FlushBatch do not add an
					// out-of-sync popup on top of this one.
					GlobalVars.inPersistenceError = true;
					
					Analytics.GetEvent<ErrorEvent>().Error("network_connection_error", trm.url, "Server call timeout with internet");					
					// A failure in the log call is caught and logged locally, so the error path
					// still completes after the popup is shown.
					try
					{
						Util.ForceSplunkLog("Server Maintenance\" lastcall=" + trm.url);
					}
					catch (System.Exception e)
					{
						Debug.LogException(e);
					}
				}
				else
				{
					WinMgr.GetInstance().ShowConfirmPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("error_connection_title")
					                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("error_connection_body")
					                                      , Main.GetInstance().SoftReset
					                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again")
					                                      , null);
					
					GlobalVars.inPersistenceError = true;
					
					Analytics.GetEvent<ErrorEvent>().Error("network_connection_error", trm.url, "Server call timeout without internet");
					try
					{
						Util.ForceSplunkLog("Network connection error\" lastcall=" + trm.url);
					}
					catch (System.Exception e)
					{
						Debug.LogException(e);
					}
				}
			});
		}

		/// <summary>
		/// TIME_ERROR is the only code with shared handling. GetStatus and GetStatusAndGetData pass
		/// every parsed status here, while the CheckStatus variants call it only in their
		/// TIME_ERROR case.
		/// </summary>
		private void HandleUniversalErrors(int errorCode)
		{
			if(errorCode == ServerNXMREST.TIME_ERROR)
			{
				// Skipped while a soft reset is already running, so repeated TIME_ERROR replies do
				// not queue more resets.
				if (!GlobalVars.isInSoftReset) //handling time cheat
				{
					// Sets the persistence-error flag before the reset, which keeps FlushBatch
					// from adding an out-of-sync popup in the meantime.
					GlobalVars.inPersistenceError = true;
					
					Analytics.GetEvent<ErrorEvent>().Error("time_cheating_error", string.Empty, string.Empty);
					try
					{
						Util.ForceSplunkLog("Time cheating detected!");
					}
					catch (System.Exception e)
					{
						Debug.LogException(e);
					}
					
					// The soft reset is delayed by one second rather than run inside the response
					// callback.
					Util.WaitSeconds(1, ()=>Main.GetInstance().SoftReset());
				}
			}
		}

		public string GetBaseURL()
		{
			return m_initValues.baseURL;
		}

		/// <summary>
		/// The null check lets Close run even when Init never did. Chat is closed in either case.
		/// </summary>
		public void Close()  
		{ 
			if (m_dataTransfer != null)
			{
				m_dataTransfer.CloseDataTransfer();
			}

			CloseChat();
		}

		/// <summary>
		/// Drops every queued batch entry and callback without sending them, resets the batch type,
		/// then resets the data-transfer layer.
		/// </summary>
		public void ResetTransport()
		{
			batchQueue.Clear();
			batchCallbacks.Clear();
			batchDictCallbacks.Clear();
			m_batchType = BatchType.NONE;	
			
			if (m_dataTransfer != null)
			{
				m_dataTransfer.ResetTransport();
			}
		}

		/// <summary>
		/// Pumps the data-transfer layer each frame. The layer is created in Init, so this must not
		/// run before Init.
		/// </summary>
		public void Update()
		{
			m_dataTransfer.Update();
		}

		public bool IsConnected()
		{
			// Always reports connected. Request failures surface through OnTimeout and the status
			// helpers.
			return true;
		}

		public bool ConnectionFailed()
		{
			//wont have this problem with single connection
			return false;
		}

		public bool IsInLoadingScreenState()
		{
			// True while any essential request from SingleLogin or NetworkGetFriends has not yet
			// delivered its server notification.
			return m_numWaitingForEssentialServerData > 0;
		}

		public string GetServerName()
		{
			// Returns the fixed prefix followed by the build's branch name.
			return "TELRILIO" + Main.GetInstance().buildVersion.Branch;
		}

		public bool ShouldDeleteBlobsForNewPlayer()
		{
			//we dont need to submit this post data due to how login occurs
			return true;
		}

		public void GetMOTD(DataTransferCallback callback)
		{
			//motd - lol nothing seems to use its return value on the client
		}

		// IServer calls that this server does without: SingleLogin creates and logs in players,
		// and there is no file download, member update or attack history update call.
		public void CreatePlayer(string name, DataTransferCallback CreatePlayerDataCallback) {}
		public void LoginPlayer(int playerId, DataTransferCallback callback) {}
		public void LogoutPlayer(DataTransferCallback callback) {}
		public void FileSystemDownload(string filename, string destSubdir, DataTransferCallback callback) {}
		public void UpdateAllianceMember(ClanMember member, Action OnComplete) {}
		public void UpdateAttackHistory(PlayerID id, AttackHistoryData data, Action OnComplete) {}
		/// <summary>
		/// These give null to their callback at once, so callers waiting on it still complete.
		/// </summary>
		public void GetAllMessages(string roomName, Action<List<IMessage>> OnComplete) { OnComplete(null); }
		public void GetFulfillments(Action<PlayerModel.FulfillmentLists> OnComplete) { OnComplete(null); }
		public void GetFulfillmentUpdates(List<IMessage> fulfillmentMessages, Action<Dictionary<int, ChatWinController.FulfillmentUpdate>> OnComplete) { OnComplete(null); }
		public void GetAllPlayerBlobTypes(Player.PlayerBlobType blobType, Action<List<Dictionary<string, object>>> blobDatas) { blobDatas(null); }

		public bool IsExperiencingNetworkIssues()
		{
			// Delegates to ConnectionFailed, which is always false here.
			return ConnectionFailed();
		}

		public void RemoveAllianceMember(int allianceId, PlayerID playerId, Action OnComplete)
		{
			// Maps LeaveAlliance onto a plain completion; the success flag is dropped.
			LeaveAlliance(allianceId, playerId, (bool success) => OnComplete());
		}

		public void TroopRequestFullfilmentSave(TroopRequestFulfillmentModel model, Action<bool> OnComplete)
		{
			// Reports true only when TroopRequestFulfillmentSave2 got an OK status, because that
			// method passes null for every other status.
			TroopRequestFulfillmentSave2(model, Main.GetInstance().pm, (Dictionary<string, object> json) => OnComplete(json != null));
		}

		/// <summary>
		/// Logs in, or creates the session, in one request. The callback receives the status code,
		/// plus the data dictionary only when the status is OK.
		/// </summary>
		public void SingleLogin(int playerId
		                        , string uniqueDeviceId
		                        , int majorVersion
		                        , int minorVersion
		                        , string configHash
		                        , long configSeed
		                        , string s3Bucket
                                , string assetPool
		                        , string platform
		                        , string compression
		                        , string quality
		                        , string assetHash
		                        , string language
		                        , int locVersion
		                        , string analyticsKey
		                        , Action<int, Dictionary<string, object>> callback)
		{
			// Any pending batch is sent first, so queued blob writes reach the server before the
			// login request.
			FlushBatch(BatchType.NONE);
			
			DBG.Log("Login player " + playerId, DBG.LogSeverity.INFO, DBG.Category.Server);
						      
			ServerCallbacks callbacks;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> json;
				// GetStatusAndGetData also runs the TIME_ERROR handling. It returns -2 when the
				// body is not JSON and -3 when status_code is missing; those codes fall through
				// the switch untouched.
				int statusCode = GetStatusAndGetData (data, out json);
				
				switch (statusCode)
				{
				case ServerNXMREST.OK:
					// The version data in the reply goes to the data-transfer layer before the
					// caller sees the result.
					m_dataTransfer.QueryServerVersionCallback(json);
					callback.Invoke(statusCode, json);
					// Returning here skips the shared null-data callback at the end, so an OK
					// reply is reported exactly once.
					return;
						
				case ServerNXMREST.FORCE_UPDATE:
					DBG.Log("App out of date", DBG.LogSeverity.INFO, DBG.Category.Server);
					break;

				case ServerNXMREST.OLD_DEVICE_GUID:
					DBG.Log("Other device logged in to this account", DBG.LogSeverity.INFO, DBG.Category.Server);
					break;

				// These five codes share one network-error popup. Codes missing from this switch
				// go straight to the final callback with null data.
				case ServerNXMREST.DEPRECATED_VERSION:
				case ServerNXMREST.CONFIGURATION_ERROR:
				case ServerNXMREST.MISSING_POST_DATA:
				case ServerNXMREST.MISSING_GET_PARAMETERS:
				case ServerNXMREST.SERVICE_UNAVAILABLE:
					Util.ShowNetworkErrorPopup ("SingleLogin", Main.GetInstance().GetServer().GetErrorLog());
					DBG.Log(statusCode + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
					break;
						
				// Only this code changes the loading screen tooltip; the caller still receives the
				// status afterwards.
				case ServerNXMREST.SERVER_EXCEPTION:
					WinMgr.GetInstance().loadingWin.SetTooltip("501 Server exception");
					
					DBG.Log(statusCode + " Error, possibly invalid BuildMajor version or language setting " + data.URL, DBG.LogSeverity.SEVERE);
					break;
				}
				
				// Every non-OK path ends here, so the caller hears back once, with the code and
				// null data.
				callback.Invoke(statusCode, null);
			};

			// The request counts as essential, so the loading-screen state holds until this
			// notification decrements the counter raised on the next line.
			callbacks.serverNotificationCallback = OnEssentialDataReceived;
			m_numWaitingForEssentialServerData++;

			m_dataTransfer.SingleLogin (playerId
			                            , uniqueDeviceId
			                            , majorVersion
			                            , minorVersion
			                            , configHash
			                            , configSeed
							  			, s3Bucket
                                        , assetPool
		                                , platform
			                            , compression
			                            , quality
			                            , assetHash
			                            , language
			                            , locVersion
			                            , analyticsKey
			                            , callbacks);
		}

		/// <summary>
		/// Only a reply with OK status and a data field reaches the callback. On any failure the
		/// callback is not called.
		/// </summary>
		public void SyncPlayer(int playerId, Action<Dictionary<string, object>> callback, Dictionary<string, string> networks=null)
		{
			ServerCallbacks callbacks;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> json;
				if (CheckStatusAndGetData (data, out json, false))
				{
					callback.Invoke(json);
				}
			};

			callbacks.serverNotificationCallback = null;

			m_dataTransfer.SyncPlayer(playerId, callbacks, networks);
		}

		/// <summary>
		/// Sends the player id together with the analytics platform API key. The result is only
		/// logged.
		/// </summary>
		public void ApproveNotifications(int playerId)
		{
			ServerCallbacks callbacks;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				if (CheckStatus (data, false))
				{
					DBG.Log("Notifications approved!");
				}
			};
			
			callbacks.serverNotificationCallback = null;
			
			m_dataTransfer.ApproveNotifications(playerId, Analytics.Platform.GetAPIKey(),callbacks);
		}

		/// <summary>
		/// Same request shape as ApproveNotifications, for sending a notification; the result is
		/// only logged.
		/// </summary>
		public void SendNotification(int playerId)
		{
			ServerCallbacks callbacks;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				if (CheckStatus (data, false))
				{
					DBG.Log("Notificatoin sent!");
				}
			};

			callbacks.serverNotificationCallback = null;

			m_dataTransfer.SendNotification(playerId, Analytics.Platform.GetAPIKey(),callbacks);
		}

		/// <summary>
		/// Resolves a device-link token to an existing account. When the reply names an
		/// existing_network account, one of three popups is chosen from the current_locked and
		/// existing_associated flags, and OnComplete gets true whatever the player picks. A missing
		/// key or a non-OK status shows link_error and gives false.
		/// </summary>
		public void GetDeviceLinkUser(int playerId, SocialNetwork network, string networkId, string networkUsername, string token, Action<bool> OnComplete)
		{
			ServerCallbacks callbacks;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> json = new Dictionary<string, object>();
				int status = GetStatusAndGetData (data, out json);

				if (status == ServerNXMREST.OK)
				{
					if (json.ContainsKey("existing_network"))
					{
						// existing_network is read as the display name and existing_network_id as
						// the account to switch to; both are cast directly, so a reply with the
						// first key must also carry the second.
						string existingNetworkUsername = (string)json["existing_network"];
						int existingNetworkUserId = (int)json["existing_network_id"];
						
						// Optional fields default to empty, 0 or false when their key is absent or
						// holds null.
						string existingNetworkUserName = string.Empty;
						int existingNetworkLevel = 0;
						bool currentLocked = false;
						bool currentAssociated = false;
						object currentLockedObject;
						if(json.TryGetValue("current_locked", out currentLockedObject))
						{
							if(currentLockedObject != null)
								currentLocked = (bool)currentLockedObject;
						}
						object existingNetworkUserNameDataObject;
						if (json.TryGetValue("existing_network_player_name", out existingNetworkUserNameDataObject))
						{
							if(existingNetworkUserNameDataObject != null)
								existingNetworkUserName = (string)existingNetworkUserNameDataObject;
						}
						object existingNetworkLevelObject;
						if (json.TryGetValue("existing_network_player_level", out existingNetworkLevelObject))
						{
							if(existingNetworkLevelObject != null)
								existingNetworkLevel = (int)existingNetworkLevelObject;
						}
						object existingAssociatedObject;
						if (json.TryGetValue("existing_associated", out existingAssociatedObject))
						{
							if(existingAssociatedObject != null)
								currentAssociated = (bool)existingAssociatedObject;
						}


						WinMgr.GetInstance().HideLinkDeviceWin();
						// A locked current account is checked before an associated one. Only the
						// last branch lets the player switch accounts.
						if(currentLocked)
						{
							WinMgr.GetInstance().ShowOkClosePopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_title")
							                                       , string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("link_current_locked"), existingNetworkUsername)
							                                       , ()=>{}
							                                       , Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok")
							                                       , ()=>{});
						}
						else if(currentAssociated)
						{
							WinMgr.GetInstance().ShowOkClosePopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_title")
							                                       , string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("link_existing_associated"), existingNetworkUsername, existingNetworkUsername)
							                                       , ()=>{}
							                                       , Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok")
							                                       , ()=>{});
						}
						else
						{
							WinMgr.GetInstance().ShowYesNoPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_title")
							                                       , string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("link_account_body"), existingNetworkUsername, existingNetworkUserName, Age.GetAgeName(existingNetworkLevel))
							                                       , () =>
							{
								// Accepting re-links the network to the existing account with
								// overwrite set, then logs into that account by id.
								NetworkLoginPlayer(existingNetworkUserId, network, networkId, networkUsername, (bool success)=>{}, true);
								Main.GetInstance().LoginByID(existingNetworkUserId,true);
								
							}
							, ()=>{});
						}

						// Reports true as soon as the popup is shown, before the player chooses.
						OnComplete.Invoke(true);
					}
					else
					{
						GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("link_error"));
						OnComplete.Invoke(false);
					}
				}
				else
				{
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("link_error"));
					OnComplete.Invoke(false);
				}
			};
			
			callbacks.serverNotificationCallback = null;
			
			m_dataTransfer.GetDeviceLinkUser(playerId, network, token, callbacks);
		}

		/// <summary>
		/// Passes the token string when the reply is OK and contains a token key. Any other outcome
		/// shows link_token_error and passes null.
		/// </summary>
		public void GetDeviceLinkCode(int playerId, Action<string> OnComplete)
		{
			ServerCallbacks callbacks;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> json = new Dictionary<string, object>();
				int status = GetStatusAndGetData (data, out json);

				if (status == ServerNXMREST.OK)
				{
					if (json.ContainsKey("token"))
					{
						OnComplete.Invoke((string)json["token"]);
					}
					else
					{
						GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("link_token_error"));
						OnComplete.Invoke(null);
					}
				}
				else
				{
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("link_token_error"));
					OnComplete.Invoke(null);
				}
			};
			
			callbacks.serverNotificationCallback = null;
			
			m_dataTransfer.GetDeviceLinkCode(playerId, callbacks);
		}

		/// <summary>
		/// Connects a social network login to this player. If the server says the network already
		/// belongs to another account, recovery networks get a popup or the account sync window,
		/// chosen from the lock and association flags, and other networks get a
		/// replace-or-disconnect prompt. OnComplete reflects only the status check.
		/// </summary>
		public void NetworkLoginPlayer(int playerId, SocialNetwork network, string networkId, string networkUsername, Action<bool> OnComplete, bool overwrite = false)
		{
			ServerCallbacks callbacks;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> json = new Dictionary<string, object>();
				// The reply must pass the full status check with a data field. Without
				// existing_network the login simply succeeds.
				if(CheckStatusAndGetData (data, out json, false))
				{
					// create a window asking whether to use accounts with the existing network or delete that and create a new one
					if(json.ContainsKey("existing_network"))
					{
						string existingNetworkUsername = (string)json["existing_network"];
						int existingNetworkId = (int)json["existing_network_id"];
						
						// Recovery networks offer moving to the other account; other networks only
						// offer overwriting or dropping the connection.
						if(SocialNetworkExtensions.IsUsedForRecovery(network))
						{
							string existingNetworkPlayerName = string.Empty;
							int existingNetworkLevel = 0;
							int existingNetworkRating = 0;
							
							string existingNetworkAllianceName = string.Empty;
							
							bool currentLocked = false;
							bool existingLocked = false;
							bool currentAssociated = false;

							// Each flag and detail stays at its default when its key is missing or
							// null, so a sparse reply ends in the sync window branch.
							object currentLockedObject;
							if(json.TryGetValue("current_locked", out currentLockedObject))
							{
								if(currentLockedObject != null)
									currentLocked = (bool)currentLockedObject;
							}
							object existingLockedObject;
							if(json.TryGetValue("existing_locked", out existingLockedObject))
							{
								if(existingLockedObject != null)
									existingLocked = (bool)existingLockedObject;
							}
							object currentAssociatedObject;
							if (json.TryGetValue("current_associated", out currentAssociatedObject))
							{
								if(currentAssociatedObject != null)
									currentAssociated = (bool)currentAssociatedObject;
							}
							object existingNetworkPlayerNameObject;
							if (json.TryGetValue("existing_network_player_name", out existingNetworkPlayerNameObject))
							{
								if(existingNetworkPlayerNameObject != null)
									existingNetworkPlayerName = (string)existingNetworkPlayerNameObject;
							}
							object existingNetworkLevelObject;
							if (json.TryGetValue("existing_network_player_level", out existingNetworkLevelObject))
							{
								if(existingNetworkLevelObject != null)
									existingNetworkLevel = (int)existingNetworkLevelObject;
							}
							object existingNetworkRatingObject;
							if (json.TryGetValue("existing_network_player_rating", out existingNetworkRatingObject))
							{
								if(existingNetworkRatingObject != null)
									existingNetworkRating = (int)existingNetworkRatingObject;
							}
							object existingNetworkAllianceNameObject;
							if (json.TryGetValue("existing_network_player_alliance_name", out existingNetworkAllianceNameObject))
							{
								if(existingNetworkAllianceNameObject != null)
									existingNetworkAllianceName = (string)existingNetworkAllianceNameObject;
							}
							//some special cases
							if(currentAssociated)
							{
								WinMgr.GetInstance().ShowYesNoPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_title")
								                                    , string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_body"), existingNetworkUsername, existingNetworkPlayerName, Age.GetAgeName(existingNetworkLevel))
							                                        , () =>
								{
									// Choosing yes switches the session to the account that owns
									// the network.
									Main.GetInstance().LoginByID(existingNetworkId,true);
									
								}
								, () =>
								{
									// Choosing no drops the network connection and refreshes the
									// settings window so it shows the disconnected state.
									SocialNetworkMgr.instance.DisconnectFrom(network);
									WinMgr.GetInstance().UpdateSettingsWin();
								});
							}
							else if(currentLocked && existingLocked)
							{
								WinMgr.GetInstance().ShowOkClosePopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_title")
								                                       , string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_both_locked"), existingNetworkUsername, existingNetworkUsername)
								                                       , () =>
								{
									SocialNetworkMgr.instance.DisconnectFrom(network);
									WinMgr.GetInstance().UpdateSettingsWin();
								}
								, Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok")
								, () =>
								{
									SocialNetworkMgr.instance.DisconnectFrom(network);
									WinMgr.GetInstance().UpdateSettingsWin();
								});
							}
							else if(existingLocked)
							{
								WinMgr.GetInstance().ShowYesNoPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_title")
								                                       , string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_body"), existingNetworkUsername, existingNetworkPlayerName, Age.GetAgeName(existingNetworkLevel))
								                                       , () =>
								{
									Main.GetInstance().LoginByID(existingNetworkId,true);
									
								}
								, () =>
								{
									SocialNetworkMgr.instance.DisconnectFrom(network);
									WinMgr.GetInstance().UpdateSettingsWin();
								});

							}
							else
							{
								// Neither account is locked or associated, so the sync window
								// shows the other account's name, alliance, level and rating for
								// the player to choose from.
								WinMgr.GetInstance().ShowAccountSyncWin();
								WinMgr.GetInstance().accountSyncWin.DisplayGameFiles(existingNetworkId, existingNetworkPlayerName, existingNetworkAllianceName, existingNetworkLevel, existingNetworkRating);
							}
						}
						else
						{
							WinMgr.GetInstance().ShowYesNoPopup( Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_title")
							                                    , string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("existing_account_body_replace"), existingNetworkUsername, existingNetworkUsername)
							                                    , () =>
							{
								// Overwrite moves the network connection onto the current account;
								// its result is ignored.
								SocialNetworkMgr.instance.OverwriteConnection(network, (bool success)=>{});
								
							}
							, () =>
							{
								SocialNetworkMgr.instance.DisconnectFrom(network);
								WinMgr.GetInstance().UpdateSettingsWin();
							});
						}
					}
						
					OnComplete.Invoke(true);
				}
				else
				{
					OnComplete.Invoke(false);
				}
				
				// Uses the transport success flag, so a reply that arrived with an error status
				// still records the preference as true.
				SocialNetworkMgr.instance.SetPreference(network, data.Success);
			}; 
			
			callbacks.serverNotificationCallback = null;
			
			m_dataTransfer.NetworkLoginPlayer(playerId, network, networkId, networkUsername, overwrite, callbacks);
		}

		/// <summary>
		/// Parses the reply by hand instead of through the status helpers: status_code is not read,
		/// only data.friendPlayers. Null is passed when the transport failed, returned no content,
		/// or friendPlayers is absent. An empty list is passed when the key exists but is not an
		/// array of objects. The call is essential and holds the loading state until its
		/// notification arrives.
		/// </summary>
		public void NetworkGetFriends(int playerId, string search, bool ordered, bool social, Dictionary<string, List<string>> networkFriends, Action<List<SocialFriend>> OnComplete)
		{
			ServerCallbacks callbacks;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				if (!data.Success || data.RetCode == ServerTransportData.ReturnCode.NOCONTENT)
				{
					DBG.Log("Player session not found on server??", DBG.LogSeverity.ERROR, DBG.Category.Player);
					OnComplete.Invoke(null);
					return;
				}
				
				Dictionary<string, object> deserializedData = DeserializeStringData(data.StringData);

				
				Dictionary<string, object> retData = null;

				if (deserializedData != null)
				{	
					object dataObject;		
				
					deserializedData.TryGetValue("data", out dataObject);
					// A data field of any other type leaves retData null, which leads to the null
					// result below.
					retData = dataObject as Dictionary<string, object>;
				}

				if (retData != null && retData.ContainsKey("friendPlayers"))
				{
					object dataObject;
					retData.TryGetValue("friendPlayers", out dataObject);

					var friendsDictionary = dataObject as Dictionary<string, object>[];

				    var friendsList = new List<SocialFriend>();
				    if (friendsDictionary != null)
				    {
				        foreach (var friend in friendsDictionary)
				        {
				            // Null array entries are skipped rather than turned into friends.
				            if (friend != null)
				            {
				                friendsList.Add(new SocialFriend(friend));
				            }
				        }
				    }
				
				    OnComplete.Invoke(friendsList);
				}
				else
				{
				    OnComplete.Invoke(null);
				}
			};

			callbacks.serverNotificationCallback = OnEssentialDataReceived;
			m_numWaitingForEssentialServerData++;

			m_dataTransfer.NetworkGetFriends(playerId, search, ordered, social, networkFriends, callbacks);
		}

		public string GetLoadStringFromLoadItems(List<BlobDesc> items)
		{
			// These return empty strings; blob requests here are built by the batch methods
			// further down.
			return string.Empty;
		}

		public string GetSaveStringFromSaveItems(List<BlobDesc> items)
		{
			return string.Empty;
		}

		public string GetPlayerObjectNamespaceFromBlob(BlobDesc blob)
		{
			return string.Empty;
		}

		public string GetPlayerObjectKeyFromServerBlob(BlobDesc blob)
		{
			// The blob's own properties JSON serves as its key.
			return blob.GetBlobPropertiesJSON();
		}

		/// <summary>
		/// Fills model.blob, lastPlayerActive and lastTimeActive from the raid row. OnComplete runs
		/// after the reply whether or not the status check passed or the raid key existed.
		/// </summary>
		public void LoadAllianceRaidMapModel(ClanRaidMapModel model, Action OnComplete)
		{
			FlushBatch(BatchType.NONE);

			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> dictionaryData = new Dictionary<string, object>();
				if (CheckStatusAndGetData(data, out dictionaryData, false))
				{
					if(dictionaryData.ContainsKey("raid")) //nothing to load? i dunno, not sure how to handle this.
					{
					    Dictionary<string, object> raid = dictionaryData["raid"] as Dictionary<string, object>;
						if(raid.ContainsKey("blob"))
						{
							// The blob is stored as a JSON string inside the raid row and is
							// deserialized before it is put on the model.
							string blobAsJson = (string)raid["blob"];
							object blob = JsonReader.Deserialize(blobAsJson);
							model.blob = blob;
						}
                        
						// lastPlayerActive is reset to a new PlayerID before the check, so a row
						// without both id and name leaves it at its defaults.
						model.lastPlayerActive = new PlayerID();
                        if (raid.ContainsKey("lastPlayerActiveId") && raid.ContainsKey("lastPlayerActiveName"))
                        {
                            model.lastPlayerActive.id = (int)raid["lastPlayerActiveId"];
							model.lastPlayerActive.name = (string)raid["lastPlayerActiveName"];
                        }
                        
                        if (raid.ContainsKey("lastTimeActive"))
                        {
                            // lastTimeActive is cast directly to double, so the reply has to give
                            // it as a floating-point number.
                            model.lastTimeActive = (double)raid["lastTimeActive"];
                        }
					}
				}

				OnComplete();
			};

			m_dataTransfer.GetAllianceRaidMap(model.clanId, model.raidMap, callbacks);
		}
		
		/// <summary>
		/// Saves the whole raid map model. A failed status is only logged, and OnComplete runs
		/// either way.
		/// </summary>
		public void FullSaveAllianceRaidMapModel(ClanRaidMapModel model, Action OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				if(!CheckStatus (data, false))
				{
					DBG.Log("Failed to save alliance raid map, need ot handle this case", DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete();
			};
			
			m_dataTransfer.SaveAllianceRaidMap(model, callbacks);
		}

		/// <summary>
		/// Sends the periodic raid map update. As with the full save, failure is only logged and
		/// OnComplete still runs.
		/// </summary>
		public void HeartbeatSaveAllianceRaidMap(ClanRaidMapModel model, Action OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				if(!CheckStatus (data, false))
				{
					DBG.Log("Failed to update alliance raid map, need ot handle this case", DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete();
			};
			
			m_dataTransfer.UpdateAllianceRaidMap(model, callbacks);
		}
		
		/// <summary>
		/// Inserts a new raid map row. Failure is only logged and OnComplete runs either way.
		/// </summary>
		public void InsertNewAllianceRaidMap(ClanRaidMapModel model, Action OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				if(!CheckStatus (data, false))
				{
					DBG.Log("Failed to insert alliance raid map, need ot handle this case", DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete();
			};
			
			m_dataTransfer.InsertAllianceRaidMap(model, callbacks);
		}

		/// <summary>
		/// Passes the deserialized blob, or null when the status check fails or the raid or blob
		/// key is missing.
		/// </summary>
		public void LoadMasterRaidMapData(string raidMapName, Action<object> OnComplete)
		{
			FlushBatch(BatchType.NONE);

			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> dictionaryData = new Dictionary<string, object>();
				if (CheckStatusAndGetData(data, out dictionaryData, false))
				{
					if(dictionaryData.ContainsKey("raid")) //nothing to load? i dunno, not sure how to handle this.
					{
						Dictionary<string, object> raid = dictionaryData["raid"] as Dictionary<string, object>;
						if(raid.ContainsKey("blob"))
						{
							string blobAsJson = (string)raid["blob"];
							object blob = JsonReader.Deserialize(blobAsJson);
							
							OnComplete(blob);
						}
						else
						{
							OnComplete(null);
						}
					}
					else
					{
						OnComplete(null);
					}

				}
				else
				{
					OnComplete(null);					
				}
			};
			
			m_dataTransfer.GetMasterRaidMap(raidMapName, callbacks);
		}

		/// <summary>
		/// No completion callback: a failed status is only logged.
		/// </summary>
		public void UpdateMasterRaidMapData(string raidMapName, object raidMapData)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				if(!CheckStatus (data, false))
				{
					DBG.Log("Failed to update master raid map, need ot handle this case", DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
			};
			
			m_dataTransfer.UpdateMasterRaidMap(raidMapName, raidMapData, callbacks);
		}
		
		/// <summary>
		/// Insert counterpart of UpdateMasterRaidMapData, with the same logging-only failure
		/// handling.
		/// </summary>
		public void InsertMasterRaidMapData(string raidMapName, object raidMapData)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				if(!CheckStatus (data, false))
				{
					DBG.Log("Failed to update master raid map, need ot handle this case", DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
			};
			
			m_dataTransfer.InsertMasterRaidMap(raidMapName, raidMapData, callbacks);
		}

		/// <summary>
		/// Flushing with CHANGE sends a pending GET batch first. An open CHANGE batch stays open,
		/// and this update joins it.
		/// </summary>
		public void UpdatePlayerStatusQuery(PlayerStatusModel psm)
		{
			FlushBatch(BatchType.CHANGE);

			UpdatePlayerBlob(psm.playerId, Player.PlayerBlobType.PlayerStatusModel, psm.ToSerializable(), () => {});
		}

		/// <summary>
		/// Queues a GET entry instead of sending at once. The entry carries the requester id as
		/// well as the target. When the batch is answered, the matching entry's data field holds a
		/// JSON string that is deserialized into a PlayerStatusModel whose playerId comes from the
		/// argument.
		/// </summary>
		public void GetPlayerStatusData(PlayerID playerID, Action<PlayerStatusModel> OnComplete)
		{
			// A different player id flushes the current batch. An open CHANGE batch for the same
			// player is flushed so this GET can start a new one.
			CheckBatchPlayerId(playerID, BatchType.GET);
			
			Action<Dictionary<string, object>> CallBack = (Dictionary<string, object> data) =>
			{
				// This is the dictionary overload of CheckStatus, applied to this entry's part of
				// the batch reply.
				if (CheckStatus (data))
				{
					Dictionary<string, object> jsonData = JsonReader.Deserialize((string)data ["data"]) as Dictionary<string, object>;
					
					PlayerStatusModel psm = new PlayerStatusModel();
					psm.playerId = playerID;
					psm.FromSerializable(jsonData);
					OnComplete(psm);
				}
				else
				{
					OnComplete(null);
				}
			};
			
			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("requester",Main.GetInstance().pm.id.id);
			blob.Add("playerId", playerID.id);
			blob.Add("blobKey", 0);
			blob.Add("blobType", ServerDataTransferNXMREST.BlobTypeToServerString(Player.PlayerBlobType.PlayerStatusModel));
			AddBatchedBlobAction (blob, CallBack, BatchType.GET);
		}

		public void InsertPlayerStatusModel(PlayerStatusModel psm)
		{
			// Queued as an insert in the CHANGE batch, with a no-op completion.
			InsertPlayerBlob(psm.playerId, Player.PlayerBlobType.PlayerStatusModel, psm.ToSerializable(), () => {});	
		}

		public void TryToStartAttack(PlayerID playerToAttack, Action<bool> OnComplete)
		{
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;

			callbacks.dataReturnedCallback = (ServerTransportData data) =>
				{
					// Error replies are expected here, so a refused attack is reported as false
					// without an error log.
					const bool EXPECTED_ERROR = true;

					if (CheckStatus (data, EXPECTED_ERROR))
					{
						OnComplete(true);
					}
					else
					{
						OnComplete(false);
					}
				};

			// The attacker is always the local player's id.
			PlayerID myID = Main.GetInstance().player.id;
			m_dataTransfer.TryToStartAttack(myID, playerToAttack, callbacks);
		}

		/// <summary>
		/// This function notifies the server to unlock the players in this list for attack
		/// </summary>
		/// <param name="players">Identifiers.</param>
		public void UnlockPeopleForAttack(List<int> players, Action OnComplete)
		{
			FlushBatch(BatchType.NONE); // I'm lazy, if I don't do this I get called back with alliance routes... es mal.

			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				// OnComplete runs whatever the reply says.
				OnComplete();
			};
			
			PlayerID myID = Main.GetInstance().player.id;
			m_dataTransfer.UnlockPeopleForAttack(myID, players, callbacks);
		}

		/// <summary>
		/// Asks the server for opponents, excluding the given ids, between the two step bounds. The
		/// reply is parsed in FindPeopleToAttackCallback.
		/// </summary>
		public void FindPeopleToAttack(List<int> excludedPlayers, int lowerStep, int upperStep, Action<System.Collections.Generic.List<PlayerStatusModel>> OnComplete)
		{
			FlushBatch(BatchType.NONE); // I'm lazy, if I don't do this I get called back with alliance routes... es mal.

			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				FindPeopleToAttackCallback(data, OnComplete);
			};
			
			PlayerID myID = Main.GetInstance().player.id;
			m_dataTransfer.FindPeopleToAttack(myID, excludedPlayers, lowerStep, upperStep, callbacks);
		}

		/// <summary>
		/// Turns the matches list into PlayerStatusModels. ELO is a flat array with five rating
		/// deltas per match, so match i uses entries i*5 to i*5+4; for i = 1 those are indices 5 to
		/// 9. Null goes to OnComplete only when the status check fails; otherwise a list is
		/// returned, possibly empty.
		/// </summary>
		private void FindPeopleToAttackCallback(ServerTransportData data, Action<List<PlayerStatusModel>> OnComplete)
		{
			// Any batch queued while the search was in flight is sent before the results are
			// handed on.
			FlushBatch(BatchType.NONE);

			Dictionary<string, object> json;
			bool successStatus  = CheckStatusAndGetData (data, out json, false);
			
			if(!successStatus)
			{
				OnComplete (null);
				return;
			}
			
			// matches and ELO are read with direct indexing, so a successful reply must contain
			// both keys.
			Dictionary<string, object>[] leaguePlayerData = json["matches"] as Dictionary<string, object>[];
			int[] eloDataArray = json["ELO"] as int[];
            int[] lossEloDataArray; 

			// Without LossELO, each match's loss delta falls back to the third of its five ELO
			// entries; match 2 takes index 12.
			if (json.ContainsKey ("LossELO")) 
			{
				lossEloDataArray = json ["LossELO"] as int[];
			} 
			else 
			{
				lossEloDataArray = new int[leaguePlayerData.Length];
				for (int i = 0; i < lossEloDataArray.Length; ++i) 
				{
					lossEloDataArray [i] = eloDataArray [i * 5 + 2];
				}
			}

			List<PlayerStatusModel> retVal = new List<PlayerStatusModel>();

			// When matches is missing or not an array of objects, the empty list is returned.
			if (leaguePlayerData != null)
			{
				int leaguePlayerCount = leaguePlayerData.Length;
				
				for (int i = 0; i < leaguePlayerCount; ++i)
				{
					Dictionary<string, object> playerData = leaguePlayerData[i];
					int maxTransferred = eloDataArray[i];
					PlayerStatusModel friend = new PlayerStatusModel();
					friend.rating_delta[0] = eloDataArray[i * 5 + 0];
					friend.rating_delta[1] = eloDataArray[i * 5 + 1];
					friend.rating_delta[2] = eloDataArray[i * 5 + 2];
					friend.rating_delta[3] = eloDataArray[i * 5 + 3];
					friend.rating_delta[4] = eloDataArray[i * 5 + 4];
					if (playerData.ContainsKey("name"))
					{
						friend.playerId.name = playerData["name"] as string;
					}
					else
					{
						// A match without a name gets an empty string so later display code has a
						// non-null value.
						friend.playerId.name = string.Empty;
					}

					friend.rating = (int)playerData["rating"];
					friend.playerId.id = (int)playerData["userId"];
					DBG.Log("Found match player " + friend.playerId.name + " with max ELO transfer of " + maxTransferred);
					friend.loss_rating_delta = lossEloDataArray [i];

					// Entries whose userId is -1 are logged with the whole reply and left out of
					// the result.
					if(friend.playerId.id != -1)
					{
						retVal.Add(friend);
					}
					else
					{
						DBG.Log("NEGATIVE ONE PLAYER ID IN FIND MATCH", DBG.LogSeverity.SEVERE);
						DBG.Log("retdata: " + json.ToString(), DBG.LogSeverity.SEVERE);
					}
				}
			}
			
			OnComplete(retVal);
		}

		/// <summary>
		/// Sets up the chat client once, using the chat path under the base URL. Chat auth is
		/// cleared on every call before the user is set, and OnComplete gets the messages the
		/// set-user call returns.
		/// </summary>
		public void InitChat(PlayerModel pm, Action<List<IMessage>> OnComplete)
		{
			if(!CTChat.IsInit())
			{
				CTChat.Init("Nemesis", m_initValues.baseURL+"chat", this);
			}
			
			m_dataTransfer.ClearChatAuth();

			CTChat.SetUser(pm.id.id, pm.id.name, (pm.id.id+Main.getTime()).ToString(), pm.GetClanId().ToString(), "ENGLISH", (List<IMessage> messages) =>
			               { 
				DBG.Log("OnChatSetUser", DBG.LogSeverity.INFO, DBG.Category.Server);
				OnComplete(messages); 
			} );
		}
		
		public void CloseChat()
		{
			CTChat.OnApplicationQuit();
		}

		/// <summary>
		/// Builds the URL from the base and the state's REST path; for GET and SEARCH the data is
		/// also appended as a query string. The reply is wrapped in ChatServerData carrying the raw
		/// text, the transport success flag and the original state.
		/// </summary>
		public void SendChatRequest(string baseUrl, GenericRequestState state, string user, string pw, Action<ChatServerData> handleResponse)
		{

			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				ChatMessageCallback(data, state, handleResponse);
			};

			string url = baseUrl + state.getRestPath();
			
			string httpMethod = state.getMethod();
			if(httpMethod == "GET" || httpMethod == "SEARCH")
			{
				if(state.getData() != null)
				{
					url = url + "?" + state.getData();
				}
			}
			
			// The data is passed as the request body as well, for every method including GET and
			// SEARCH.
			m_dataTransfer.SendChatRequest(state.getMethod(), url, state.getData(), user, pw, state.getRestPath(), callbacks);
		}
		
		/// <summary>
		/// No status parsing happens here; the chat client reads the raw text and success flag
		/// itself.
		/// </summary>
		private void ChatMessageCallback(ServerTransportData data, GenericRequestState state, Action<ChatServerData> callback)
		{
			ChatServerData chatData = new ChatServerData();
			chatData.data = data.StringData;
			chatData.success = data.Success;
			chatData.state = state;
			
			callback(chatData);
		}

		public void SaveMessage(IMessage message, Action<bool> OnComplete)
		{
			// The message language is set to ENGLISH before sending.
			message.GetMessage().language = "ENGLISH";
			
			CTChat.SendMessage(message, (bool success) =>
			                            {
											OnComplete(success);  
											} );
		}

		public void UpdateMessage(IMessage message, Action OnComplete)
		{
			// Only logs a warning; OnComplete is not called.
			DBG.Log("Trying to bump speed up request in TELRILIO, will have bad consequences.", DBG.LogSeverity.WARN, DBG.Category.Server);
		}
	
		public void GetMessage(string roomName, int id, System.Action<IMessage> OnComplete ) 
		{
			// Only logs a warning; OnComplete is not called.
			DBG.Log("Trying to bump speed up request in TELRILIO, will have bad consequences.", DBG.LogSeverity.WARN, DBG.Category.Server);
		}

		public void BumpMessage(string channelId, string messageType, double oldTime, double newTime, Action<bool> OnComplete)
		{
			// Times are formatted with the invariant culture so the decimal separator does not
			// depend on the device locale.
			CTChat.BumpMessage(channelId, messageType, oldTime.ToString(CultureInfo.InvariantCulture), newTime.ToString(CultureInfo.InvariantCulture), (bool success) =>
			                   { 
								OnComplete(success);
					} );
		}

		public void GetMessages(string roomName, Action<AllNewMessages> OnComplete)
		{		
			CTChat.GetMessages(roomName, (AllNewMessages allMessages) =>
			                   { 
									OnComplete(allMessages);
					  } );
		}

		public void DeleteMessage(IMessage message, System.Action OnComplete )
		{
			// Messages of type NONE complete at once without a server call.
			if (message.GetMessage().type == CoreMessage.Type.NONE)
			{
				OnComplete();
				return;
			}
			
			// Room id, type and invariant-culture time together identify the message; OnComplete
			// runs whatever the delete result.
			CTChat.DeleteMessage(message.GetMessage().roomId.ToString(), message.GetMessage().type.ToString(), message.GetMessage().time.ToString(CultureInfo.InvariantCulture), (bool success) =>
			                     { 
									OnComplete(); 
					  } );
		}

		public void DeleteTroopRequestFulfillments(TroopRequestMessage message, Action OnComplete)
		{

		}

		/// <summary>
		/// Sends the fulfillment through the data-transfer layer rather than CTChat. The reply data
		/// goes to OnComplete only on OK, null otherwise.
		/// </summary>
		public void TroopRequestFulfillmentSave2(TroopRequestFulfillmentModel model, PlayerModel pm, Action<Dictionary<string, object>> OnComplete)
		{
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> json;
				int status = GetStatusAndGetData (data, out json);

				if (status == ServerNXMREST.OK)
				{
					OnComplete(json);
				}
				else
				{
					OnComplete(null);
				}
			};
			
			// The blob is a hand-built JSON object in which every value, numTroops included, is a
			// quoted string; 5 troops are written as "5".
			string blobData = "{"+ 
				"\"name\":\"" + model.donaterName +"\"" +
					",\"nation\":\"" + model.troopModel.nation + "\"" + 
					",\"level\":\"" + model.troopModel.level + "\"" + 
					",\"troopType\":\"" + model.troopModel.troopType.ToString() +"\""+
					",\"numTroops\":\"" + model.troopModel.numTroops.ToString() + "\"" +"}";

			// The request time uses the invariant culture so the server receives the same number
			// text as the chat message time.
			m_dataTransfer.SendTroopRequestFulfillment(model.requesterId, model.requesterTime.ToString(CultureInfo.InvariantCulture), pm.GetClanId(), CoreMessage.Type.TROOP_REQUEST.ToString(), model.troopModel.numTroops, blobData, callbacks);
		}

		// More back compat
		public void TroopRequestFulfillmentSave(TroopRequestFulfillmentModel model, PlayerModel pm, Action<Dictionary<string, object>> OnComplete)
		{
			// Same blob as TroopRequestFulfillmentSave2, but posted through CTChat.AddFulfillment
			// with every argument as a string.
			string blobData = "{"+ 
				"\"name\":\"" + model.donaterName +"\"" +
				",\"nation\":\"" + model.troopModel.nation + "\"" + 
				",\"level\":\"" + model.troopModel.level + "\"" + 
				",\"troopType\":\"" + model.troopModel.troopType.ToString() +"\""+
				",\"numTroops\":\"" + model.troopModel.numTroops.ToString() + "\"" +"}";

			CTChat.AddFulfillment(model.requesterId.ToString(),model.requesterTime.ToString(CultureInfo.InvariantCulture),pm.GetClanId().ToString(), CoreMessage.Type.TROOP_REQUEST.ToString(), model.troopModel.numTroops.ToString(), blobData,
			                      (Dictionary<string, object> requestStatus) =>
			                      {
										OnComplete(requestStatus);
			                      }
			);
		}
		
		public void TroopRequestFullfilmentUpdate(TroopRequestFulfillmentModel model, Action OnComplete)
		{

		}
		
		public void TroopRequestGetFullfillments(int troopRequestId, double time, Action<List<TroopRequestFulfillmentModel>> OnComplete)
		{			
			// Gives null at once; fulfillment lists are not fetched from this server.
			OnComplete (null);
		}

		public void EntitySpeedUpFulfillmentSave(EntitySpeedUpFulfillmentModel model, PlayerModel pm, Action<Dictionary<string, object>> OnComplete)
		{
			// Speed-up fulfillments always count as one. The blob holds the fulfiller name and the
			// entity, both as strings.
			string blobData = "{"+ 
				"\"name\":\"" + model.fulfillerName +"\"" + 
					",\"entity\":\"" + model.entity + "\"" + "}";

			CTChat.AddFulfillment(model.requesterId.ToString(),model.requesterTime.ToString(CultureInfo.InvariantCulture),pm.GetClanId().ToString(), CoreMessage.Type.SPEED_UP_REQUEST.ToString(), 1.ToString(), blobData,
			                      (Dictionary<string, object> requestStatus) =>
			                      {
									OnComplete(requestStatus);
			                      }
			                      );
		}
		
		public void GetSpeedUpFulfillments(SpeedUpRequestMessage message, double fromTime, Action<List<EntitySpeedUpFulfillmentModel>> OnComplete)
		{
			// Gives null at once, like TroopRequestGetFullfillments.
			OnComplete (null);
		}

		public void EntitySpeedUpFulfillmentUpdate(EntitySpeedUpFulfillmentModel model, Action OnComplete)
		{

		}

		public void DeleteSpeedUpRequestFulfillments(SpeedUpRequestMessage message, Action OnComplete)
		{

		}

		/// <summary>
		/// Returns null for null or empty text and for text the JSON reader rejects. Parse
		/// exceptions are logged, not rethrown.
		/// </summary>
		private Dictionary<string, object> DeserializeStringData(string stringData)
		{
			if (!string.IsNullOrEmpty(stringData))
			{
				try
				{
					return JsonReader.Deserialize<Dictionary<string, object>>(stringData);
				}
				catch (System.Exception e)
				{
					Debug.LogException(e);
				}
			}

			return null;
		}

		/// <summary>
		/// Handles a reply that could not be parsed. It logs the reply with the URL (or null when
		/// there is no data), shows the try-again popup bound to SoftReset, sets
		/// GlobalVars.inPersistenceError and records the analytics error.
		/// </summary>
		private void BadJsonResponse(ServerTransportData data)
		{
			const string MSG_BASE = "Bad JSON returned from server\" data=\" in checkstatus call ";
			string message = MSG_BASE + (( data == null ) ? "null" : data.URL);
			DBG.Log(message, DBG.LogSeverity.ERROR, DBG.Category.Server);
			WinMgr.GetInstance().ShowConfirmPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("error_connection_title")
			                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("error_connection_body")
			                                      , Main.GetInstance().SoftReset
			                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again")
			                                      , null);
			
			GlobalVars.inPersistenceError = true;
			
			Analytics.GetEvent<ErrorEvent>().Error("network_connection_error", message, "Bad JSON returned");
			try
			{
				Util.ForceSplunkLog("Server Maintenance: Last server call: " + message);
			}
			catch (System.Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>
		/// Returns the parsed status_code, or -2 when the body is not JSON (after BadJsonResponse)
		/// and -3 when status_code is missing. Unlike CheckStatus it does not check data.Success
		/// and shows no popup for 406, so the alliance callbacks can map each code to their own
		/// message.
		/// </summary>
		private int GetStatus(ServerTransportData data)
		{
			var deserializedData = DeserializeStringData(data.StringData);

			if (deserializedData == null)
			{
				BadJsonResponse(data);
				return -2;
			}
			
			object statusCodeObj;
			deserializedData.TryGetValue("status_code", out statusCodeObj);

			if (statusCodeObj == null)
			{
				const string MSG_BASE = "Bad status_code returned from server\" data=\" in checkstatus call ";
				string message = MSG_BASE + data.URL;
				DBG.Log(message, DBG.LogSeverity.ERROR, DBG.Category.Server);
				return -3;
			}

			int statusCode = -1;
			// A numeric code is used as is. A string code goes through int.TryParse, which leaves
			// 0 when the text is not a number; 0 then matches no known code.
			if (statusCodeObj is int)
			{
				statusCode = (int)statusCodeObj;
			}
			else
			{
				int.TryParse((string)statusCodeObj, out statusCode);
			}
			
			// Runs the TIME_ERROR soft reset before the caller sees the code.
			HandleUniversalErrors(statusCode);	
			return statusCode;
		}

		/// <summary>
		/// Same status rules as GetStatus. It also sets json from the data field whatever the
		/// status, so callers must check the returned code before using json. data may be an object
		/// or a JSON string holding one; json stays null if data is missing or is neither.
		/// </summary>
		private int GetStatusAndGetData(ServerTransportData data, out Dictionary<string, object> json)
		{
			json = null;
			var deserializedData = DeserializeStringData(data.StringData);
			
			if (deserializedData == null)
			{
				BadJsonResponse(data);
				return -2;
			}
			
			object statusCodeObj;

			deserializedData.TryGetValue("status_code", out statusCodeObj);
			
			if (statusCodeObj == null)
			{
				const string MSG_BASE = "Bad status_code returned from server\" data=\" in checkstatus call ";
				string message = MSG_BASE + data.URL;
				DBG.Log(message, DBG.LogSeverity.ERROR, DBG.Category.Server);
				return -3;
			}
			
			int statusCode = -1;
			if (statusCodeObj is int)
			{
				statusCode = (int)statusCodeObj;
			}
			else
			{
				int.TryParse((string)statusCodeObj, out statusCode);
			}


			object dataObject;
			deserializedData.TryGetValue("data", out dataObject);
			if (dataObject != null)
			{
				json = dataObject as Dictionary<string, object>;

				// Some endpoints return data as a JSON string instead of an object; that string is
				// parsed a second time here.
				if(json == null && dataObject is string)
				{
					DBG.Log("TEMP: processing return as json string", DBG.LogSeverity.INFO, DBG.Category.Server);
					json = JsonReader.Deserialize((string)dataObject) as Dictionary<string, object>;
				}
			}
			
			HandleUniversalErrors(statusCode);
			return statusCode;
		}

		/// <summary>
		/// True only when the transport succeeded, the body parsed, and status_code is 200, given
		/// as an int or a string. Every listed error code and every unknown one go to the default
		/// branch and are logged unless expectError is set. Example: a status_code of "302" parses
		/// to DATA_MISMATCH and returns false.
		/// </summary>
		private bool CheckStatus(ServerTransportData data, bool expectError = false)
		{
			// An empty body or a failed transport returns false with only a warning, without the
			// bad-JSON popup.
			if (data == null || !data.Success || string.IsNullOrEmpty (data.StringData))
			{
				DBG.Log("No data returned from server, returning false for status", DBG.LogSeverity.WARN, DBG.Category.Server);
				return false;
			}

			var deserializedData = DeserializeStringData(data.StringData);

			if (deserializedData == null)
			{
				// Unparsable text does trigger the popup and the persistence-error flag.
				this.BadJsonResponse(data);
				return false;
			}

			object statusCodeObj;	

			deserializedData.TryGetValue("status_code", out statusCodeObj);

			if (statusCodeObj == null)
			{
				const string MSG_BASE = "Bad status_code returned from server\" data=\" in checkstatus call ";
				string message = MSG_BASE + data.URL;
				DBG.Log(message, DBG.LogSeverity.ERROR, DBG.Category.Server);
				return false;
			}
			
			int statusCode = -1;
			if (statusCodeObj is int)
			{
				statusCode = (int)statusCodeObj;
			}
			else
			{
				int.TryParse((string)statusCodeObj, out statusCode);
			}

			switch (statusCode)
			{
				case ServerNXMREST.TOO_MANY_DEFEATS:
				case ServerNXMREST.ALREADY_ATTACKED:
				case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
				case ServerNXMREST.MEMBER_CAP_REACHED:
				case ServerNXMREST.NO_CURRENT_ATTACK:
				case ServerNXMREST.MEMBER_OF_SAME_ALLIANCE:
				case ServerNXMREST.INVALID_TARGET:
				case ServerNXMREST.MISSING_ALLIANCE_PERMISSIONS:
				case ServerNXMREST.TOO_MANY_ALLIANCE_JOIN_REQUESTS:
				case ServerNXMREST.ALLIANCE_CLOSED:
				case ServerNXMREST.MISSING_ALLIANCE_REQUIREMENTS:
				case ServerNXMREST.ALLIANCE_DOES_NOT_EXIST:
				case ServerNXMREST.MISSING_ALLIANCE_REQUEST:
				case ServerNXMREST.MAILBOX_FULL:
				case ServerNXMREST.INVALID_SESSION:
				case ServerNXMREST.SESSION_EXPIRED:
				case ServerNXMREST.DATA_MISMATCH:
				case ServerNXMREST.UNKNOWN_DEVICE:
				case ServerNXMREST.INVALID_MATCHMAKING_PARAMETERS:
				case ServerNXMREST.FACEBOOK_ID_ALREADY_SET:
				case ServerNXMREST.DEPRECATED_VERSION:
				case ServerNXMREST.MALFORMED_DATA:
				case ServerNXMREST.STALE_API_VERSION:
				case ServerNXMREST.CONFIGURATION_ERROR:
				case ServerNXMREST.MISSING_AUTH:
				case ServerNXMREST.MISSING_USER_ID:
				case ServerNXMREST.MISSING_POST_DATA:
				case ServerNXMREST.MISSING_GET_PARAMETERS:
				case ServerNXMREST.NOT_FOUND:
				case ServerNXMREST.MISSING_SESSION_ID:
				case ServerNXMREST.FACEBOOK_COMMUNICATION_ERROR:
				case ServerNXMREST.OAUTH_EXCEPTION:
				case ServerNXMREST.PURCHASE_VERIFICATION_ERROR:
				case ServerNXMREST.PURCHASE_VERIFICATION_FAILED:
				case ServerNXMREST.MOBAGE_COMMUNICATION_ERROR:
				case ServerNXMREST.FACEBOOK_OAUTH_EXCEPTION:
				case ServerNXMREST.SERVICE_UNAVAILABLE:
				case ServerNXMREST.SERVER_EXCEPTION:
				case ServerNXMREST.SERVER_ERROR:
				case -1:
				default:
									
					if (expectError == false)
					{
						DBG.Log(statusCode + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
					}
					return false;
								
				// Another device holds the session. The popup offers a soft reset, and the
				// persistence-error flag blocks further out-of-sync popups.
				case ServerNXMREST.OLD_DEVICE_GUID:
					WinMgr.GetInstance().ShowConfirmPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("error_two_devices_title")
					                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("error_two_devices_body")
					                                      , Main.GetInstance().SoftReset
					                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again")
					                                      , null);
					
					GlobalVars.inPersistenceError = true;
					
					Util.ForceSplunkLog("Another device logged into this account");
					
					return false;

				// TIME_ERROR starts the delayed soft reset unless one is already running.
				case ServerNXMREST.TIME_ERROR:
					HandleUniversalErrors(statusCode);
					return false;
				case ServerNXMREST.OK:
					break;
			}
			return true;
		}

		/// <summary>
		/// Variant for one entry of a batched GET reply, which arrives as an already parsed
		/// dictionary. A null entry goes through BadJsonResponse with no URL; the status rules
		/// match the overload above.
		/// </summary>
		private bool CheckStatus(Dictionary<string, object> data, bool expectError = false)
		{
			if (data == null)
			{
				this.BadJsonResponse(null);
				return false;
			}
			object statusCodeObj;	
			
			data.TryGetValue("status_code", out statusCodeObj);
			
			if (statusCodeObj == null)
			{
				const string MSG_BASE = "Bad status_code returned from server\" data=\" in checkstatus call";
				string message = MSG_BASE;
				DBG.Log(message, DBG.LogSeverity.ERROR, DBG.Category.Server);
				return false;
			}
			
			int statusCode = -1;
			if (statusCodeObj is int)
			{
				statusCode = (int)statusCodeObj;
			}
			else
			{
				int.TryParse((string)statusCodeObj, out statusCode);
			}
			
			switch (statusCode)
			{
			case ServerNXMREST.TOO_MANY_DEFEATS:
			case ServerNXMREST.ALREADY_ATTACKED:
			case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
			case ServerNXMREST.MEMBER_CAP_REACHED:
			case ServerNXMREST.NO_CURRENT_ATTACK:
			case ServerNXMREST.MEMBER_OF_SAME_ALLIANCE:
			case ServerNXMREST.INVALID_TARGET:
			case ServerNXMREST.MISSING_ALLIANCE_PERMISSIONS:
			case ServerNXMREST.TOO_MANY_ALLIANCE_JOIN_REQUESTS:
			case ServerNXMREST.ALLIANCE_CLOSED:
			case ServerNXMREST.MISSING_ALLIANCE_REQUIREMENTS:
			case ServerNXMREST.ALLIANCE_DOES_NOT_EXIST:
			case ServerNXMREST.MISSING_ALLIANCE_REQUEST:
			case ServerNXMREST.MAILBOX_FULL:
			case ServerNXMREST.INVALID_SESSION:
			case ServerNXMREST.SESSION_EXPIRED:
			case ServerNXMREST.DATA_MISMATCH:
			case ServerNXMREST.UNKNOWN_DEVICE:
			case ServerNXMREST.INVALID_MATCHMAKING_PARAMETERS:
			case ServerNXMREST.FACEBOOK_ID_ALREADY_SET:
			case ServerNXMREST.DEPRECATED_VERSION:
			case ServerNXMREST.MALFORMED_DATA:
			case ServerNXMREST.STALE_API_VERSION:
			case ServerNXMREST.CONFIGURATION_ERROR:
			case ServerNXMREST.MISSING_AUTH:
			case ServerNXMREST.MISSING_USER_ID:
			case ServerNXMREST.MISSING_POST_DATA:
			case ServerNXMREST.MISSING_GET_PARAMETERS:
			case ServerNXMREST.NOT_FOUND:
			case ServerNXMREST.MISSING_SESSION_ID:
			case ServerNXMREST.FACEBOOK_COMMUNICATION_ERROR:
			case ServerNXMREST.OAUTH_EXCEPTION:
			case ServerNXMREST.PURCHASE_VERIFICATION_ERROR:
			case ServerNXMREST.PURCHASE_VERIFICATION_FAILED:
			case ServerNXMREST.MOBAGE_COMMUNICATION_ERROR:
			case ServerNXMREST.FACEBOOK_OAUTH_EXCEPTION:
			case ServerNXMREST.SERVICE_UNAVAILABLE:
			case ServerNXMREST.SERVER_EXCEPTION:
			case ServerNXMREST.SERVER_ERROR:
			case -1:
			default:
				
				if (expectError == false)
				{
					DBG.Log(statusCode + " Error status_code returned from server\" data=\" in checkstatus call", DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				return false;
				
			case OLD_DEVICE_GUID:
				WinMgr.GetInstance().ShowConfirmPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("error_two_devices_title")
				                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("error_two_devices_body")
				                                      , Main.GetInstance().SoftReset
				                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again")
				                                      , null);
				
				GlobalVars.inPersistenceError = true;
				
				Util.ForceSplunkLog("Another device logged into this account");
				
				return false;
				
			case ServerNXMREST.TIME_ERROR:
				HandleUniversalErrors(statusCode);
				return false;
			case ServerNXMREST.OK:
				break;
			}
			return true;
		}

        /// <summary>
        /// Combines CheckStatus with extraction of data: returns true only for OK with a non-null
        /// data field. On true, json is the data object or the object parsed from a data string; it
        /// can still be null if data was some other type.
        /// </summary>
        private bool CheckStatusAndGetData(ServerTransportData data, out Dictionary<string, object> json, bool expectError = false)
        {
        	if (data == null || !data.Success || string.IsNullOrEmpty(data.StringData))
        	{
        		DBG.Log("No data returned from server, returning false for status", DBG.LogSeverity.WARN, DBG.Category.Server);
        		json = null;
        		return false;
        	}
        	Dictionary<string, object> result = DeserializeStringData(data.StringData);
        	// Every false return below leaves json null, so callers that test only the return
        	// value never read a stale dictionary.
        	json = null;
        	if (result == null)
        	{
        		this.BadJsonResponse(data);
        		return false;
        	}

        	object statusCodeObj;
        	result.TryGetValue("status_code", out statusCodeObj);
        	
        	if (statusCodeObj == null)
        	{
        		const string MSG_BASE = "Bad status_code returned from server + \" data=\" in checkstatus call ";
        		string message = MSG_BASE + data.URL;
        		DBG.Log(message, DBG.LogSeverity.ERROR, DBG.Category.Server);
        		return false;
        	}

        	int statusCode = -1;
        	if (statusCodeObj is int)
        	{
        		statusCode = (int)statusCodeObj;
        	}
        	else
        	{
        		int.TryParse((string)statusCodeObj, out statusCode);
        	}

        	switch (statusCode)
        	{
				case ServerNXMREST.TOO_MANY_DEFEATS:
				case ServerNXMREST.ALREADY_ATTACKED:
				case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
				case ServerNXMREST.MEMBER_CAP_REACHED:
				case ServerNXMREST.NO_CURRENT_ATTACK:
				case ServerNXMREST.MEMBER_OF_SAME_ALLIANCE:
				case ServerNXMREST.INVALID_TARGET:
				case ServerNXMREST.MISSING_ALLIANCE_PERMISSIONS:
				case ServerNXMREST.TOO_MANY_ALLIANCE_JOIN_REQUESTS:
				case ServerNXMREST.ALLIANCE_CLOSED:
				case ServerNXMREST.MISSING_ALLIANCE_REQUIREMENTS:
				case ServerNXMREST.ALLIANCE_DOES_NOT_EXIST:
				case ServerNXMREST.MISSING_ALLIANCE_REQUEST:
				case ServerNXMREST.MAILBOX_FULL:
				case ServerNXMREST.INVALID_SESSION:
				case ServerNXMREST.SESSION_EXPIRED:
				case ServerNXMREST.DATA_MISMATCH:
				case ServerNXMREST.UNKNOWN_DEVICE:
				case ServerNXMREST.INVALID_MATCHMAKING_PARAMETERS:
				case ServerNXMREST.FACEBOOK_ID_ALREADY_SET:
				case ServerNXMREST.DEPRECATED_VERSION:
				case ServerNXMREST.MALFORMED_DATA:
				case ServerNXMREST.STALE_API_VERSION:
				case ServerNXMREST.CONFIGURATION_ERROR:
				case ServerNXMREST.SERVICE_UNAVAILABLE:
				case ServerNXMREST.SERVER_EXCEPTION:
				case ServerNXMREST.SERVER_ERROR:
				case MISSING_AUTH:
				case MISSING_USER_ID:
				case MISSING_POST_DATA:
				case MISSING_GET_PARAMETERS:
				case NOT_FOUND:
				case MISSING_SESSION_ID:
				case ServerNXMREST.FACEBOOK_COMMUNICATION_ERROR:
				case ServerNXMREST.OAUTH_EXCEPTION:
				case ServerNXMREST.PURCHASE_VERIFICATION_ERROR:
				case ServerNXMREST.PURCHASE_VERIFICATION_FAILED:
				case ServerNXMREST.MOBAGE_COMMUNICATION_ERROR:
				case ServerNXMREST.FACEBOOK_OAUTH_EXCEPTION:
				case -1:
				default:
					

        		if (expectError == false)
        		{
					DBG.Log(statusCode + "\" data=\"Error status_code returned from server in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
        		}
        		return false;

        	// 406 is OLD_DEVICE_GUID and gets the same two-devices popup as in CheckStatus.
        	case 406:
        		WinMgr.GetInstance().ShowConfirmPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("error_two_devices_title")
        		                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("error_two_devices_body")
        		                                      , Main.GetInstance().SoftReset
        		                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again")
        		                                      , null);
				
				GlobalVars.inPersistenceError = true;
				
				Util.ForceSplunkLog("Another device logged into this account");

        		return false;

        	case 503:
        		HandleUniversalErrors(statusCode);
        		return false;
            // 507, MATCHMAKING_UNAVAILABLE, returns false with no log line and no popup.
            case 507:
                return false;

        	case 200: // do nothing
        		break;
        	}

        	object dataObject;
        	result.TryGetValue("data", out dataObject);
        	// An OK status without data still counts as failure here, unlike in CheckStatus.
        	if (dataObject == null)
        	{
        		DBG.Log("Bad data returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
        		return false;
        	}
				
        	json = dataObject as Dictionary<string, object>;

			if(json == null && dataObject is string)
			{
				DBG.Log("TEMP: processing return as json string", DBG.LogSeverity.INFO, DBG.Category.Server);
				json = JsonReader.Deserialize((string)dataObject) as Dictionary<string, object>;
			}

				
        	return true;
        	
        }

		/// <summary>
		/// Always completes with a list, which is empty on failure or when attacks is absent. A row
		/// that throws while loading is logged and skipped, so one bad row does not drop the rest.
		/// </summary>
		public void LoadFullAttackHistory(PlayerID id, Action<List<AttackHistoryData>> OnComplete)
		{
			ServerCallbacks callbacks;
			callbacks = new ServerCallbacks();
			List<AttackHistoryData> attacks = new List<AttackHistoryData>();
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
			    Dictionary<string, object> dataObj = new Dictionary<string, object>();
				if(CheckStatusAndGetData( data, out dataObj, false))
				{
					if(dataObj == null || !dataObj.ContainsKey( "attacks" ))
					{
						OnComplete(attacks);
						return;
					}

					Dictionary<string, object>[] attacksRaw = dataObj ["attacks"] as Dictionary<string, object>[];
					if (attacksRaw == null)
					{
						OnComplete(attacks);
						return;
					}
					
					foreach( Dictionary<string, object> attackRow in dataObj["attacks"] as Dictionary<string, object>[])
					{
						try
						{
							AttackHistoryData ahd = new AttackHistoryData();
							ahd.LoadObject(attackRow);
							attacks.Add(ahd);
						}
						catch( Exception ex)
						{
							DBG.Log( "attack_history_data_error: " + ex.Message, DBG.LogSeverity.ERROR);
						}
					}
					OnComplete(attacks);
				}
				else
				{
					OnComplete(attacks);
				}
			};
			
			m_dataTransfer.GetFullAttackHistory(id.id, callbacks);
		}

		/// <summary>
		/// Reports the attack result and replay in one request after flushing the batch. The reply
		/// data, or null on failure, goes to OnComplete.
		/// </summary>
		public void InsertAttackHistory(PlayerID id, AttackHistoryData data, Replay replay, Action<System.Collections.Generic.Dictionary<string,object>> OnComplete)
		{
			FlushBatch(ServerNXMREST.BatchType.NONE);

			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData leagueData) =>
			{
				Dictionary<string, object> dictionaryData = new Dictionary<string, object>();
				if (CheckStatusAndGetData(leagueData, out dictionaryData, false))
				{
					OnComplete(dictionaryData);
				}
				else
				{
					OnComplete(null);
				}
			};
			
			m_dataTransfer.ReportAttackResults(id, data, replay, callbacks);
		}

		/// <summary>
		/// Queued as an update of the AttackHistoryRedeeem blob type, identified by attacker,
		/// defender and timestamp in blobData. That type is exempt from the redundant-update
		/// pruning in AddBatchedBlobAction, so several claims in one batch are all sent.
		/// </summary>
		public void ClaimAttackHistoryReward(PlayerID playerID, AttackHistoryData ahd)
		{
			CheckBatchPlayerId(playerID, BatchType.CHANGE);

			Dictionary<string, object> blobJson = new Dictionary<string, object>();
			blobJson["attackerId"] = ahd.attacker.id;
			blobJson["defenderId"] = ahd.attackee.id;
			blobJson["time"] = ahd.timestamp;

			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("action", "update");
			blob.Add("blobData", JsonWriter.Serialize(blobJson));
			blob.Add("blobKey", 0);
			blob.Add("blobType", ServerDataTransferNXMREST.BlobTypeToServerString(Player.PlayerBlobType.AttackHistoryRedeeem));
			AddBatchedBlobAction(blob, () => {}, BatchType.CHANGE); //attack history data is inserted in batch server side
		}

		/// <summary>
		/// Queued like a claim but under AttackHistoryRevenge and without a timestamp. That type is
		/// not exempt from pruning, so a later revenge update in the same batch replaces an earlier
		/// one.
		/// </summary>
		public void RevengeAttackHistory(PlayerID playerID, int attackerId, int defenderId)
		{
			CheckBatchPlayerId(playerID, BatchType.CHANGE);
			
			Dictionary<string, object> blobJson = new Dictionary<string, object>();
			blobJson["attackerId"] = attackerId;
			blobJson["defenderId"] = defenderId;
			
			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("action", "update");
			blob.Add("blobData", JsonWriter.Serialize(blobJson));
			blob.Add("blobKey", 0);
			blob.Add("blobType", ServerDataTransferNXMREST.BlobTypeToServerString(Player.PlayerBlobType.AttackHistoryRevenge));
			AddBatchedBlobAction(blob, () => {}, BatchType.CHANGE); //attack history data is inserted in batch server side
		}
		
		/// <summary>
		/// Builds the replay locally from the history entry; apart from the batch flush no request
		/// is made.
		/// </summary>
		public void GetReplay(AttackHistoryData ahd, Action<Replay> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			
			Replay replay = new Replay ();
			replay.m_replayUrl = ahd.replayUrl;
			replay.data.defenderModel.id = ahd.attackee;
			replay.data.attackerModel.id = ahd.attacker;

			OnComplete (replay);
		}
		
		public void GetReplayDataBlob(Replay replay, Action<ReplayData> OnComplete)
		{
			FlushBatch(BatchType.NONE);

			ServerCallbacks callbacks;
			callbacks = new ServerCallbacks();

			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{				
				CreateReplayDataCallback(replay, data, OnComplete);
			};
			
			m_dataTransfer.DownloadFileToMemory(replay.m_replayUrl, callbacks);
		}

		/// <summary>
		/// A failed or empty download returns replay.data untouched. Text starting with H4 is
		/// treated as base64 of GZIP data: it is decoded, decompressed and read as UTF-8 before
		/// parsing. Any other text is parsed as JSON directly.
		/// </summary>
		private void CreateReplayDataCallback(Replay replay, ServerTransportData data, Action<ReplayData> OnComplete)
		{
			ReplayData replayData = replay.data;
			
			if (data == null || !data.Success || string.IsNullOrEmpty(data.StringData))
			{
				OnComplete(replayData);
				return;
			}
			
			if (data.StringData.StartsWith("H4"))
			{
				byte[] decodedData = Convert.FromBase64String(data.StringData);
				decodedData = Util.DecompressGZIP(decodedData);
				string decodedString = System.Text.Encoding.UTF8.GetString(decodedData);
				
				replayData.DeserializeJsonString(decodedString);
			}
			else
			{
				replayData.DeserializeJsonString(data.StringData);
			}
			
			OnComplete(replayData);
		}
		
		/// <summary>
		/// Uploads the replay and passes the replayUrl from the reply, or null when the status
		/// fails or the key is missing.
		/// </summary>
		public void SaveReplay(Replay replay, Action<string> OnComplete)
		{
			ServerCallbacks callbacks;
			callbacks = new ServerCallbacks();
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> dictionaryData = new Dictionary<string, object>();
				if (CheckStatusAndGetData(data, out dictionaryData, false))
				{
					if(dictionaryData.ContainsKey("replayUrl"))
					{
						OnComplete((string)dictionaryData["replayUrl"]);
					}					
					else
					{
						OnComplete(null);
					}
				}
				else
				{
					OnComplete(null);
				}
			};

			m_dataTransfer.SaveReplay(replay, callbacks);
		}
		
		public void SaveReplayDataBlob(Replay replay, Action OnComplete)
		{
			// Nothing is uploaded separately; it completes at once.
			OnComplete();
		}
		
		public void PurgeReplays(PlayerID id, Action OnComplete)
		{
		}

		/// <summary>
		/// The receipt text is kept in the callback because the reply is hashed against the
		/// original receipt.
		/// </summary>
		public void VerifyReceipt(string receiptData, Action<bool> OnComplete)
		{
			ServerCallbacks callbacks;
			callbacks = new ServerCallbacks();
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				VerifyReceiptCallback(data, receiptData, OnComplete);
			};
			
			m_dataTransfer.VerifyReceipt(receiptData, callbacks);
		}
		
		/// <summary>
		/// Succeeds only when the status check passes and the reply data carries ts and a fields
		/// that match a hash over the original receipt; see CheckReturnSecurityHash.
		/// </summary>
		private void VerifyReceiptCallback(ServerTransportData data, string origReceipt, Action<bool> onComplete)
		{
			Dictionary<string, object> blob;

		    if (CheckStatusAndGetData(data, out blob, false) && 
				CheckReturnSecurityHash(blob, origReceipt) )
		    {
		       DBG.Log("Receipt verification successful");
		       onComplete (true);
		    }
		    else
		    {
		       DBG.Log("Receipt verification failed");
		       onComplete (false);
		    }
		}
		
		//summoning hash functions below, duplicate js as a proxy for php server
		private bool CheckReturnHash(object obj)
		{
			if (obj == null || !(obj is Dictionary<string, object>))
			{
				DBG.Log("Rejecting return data due to no object present", DBG.LogSeverity.WARN, DBG.Category.Server);
				return false;
			}
			Dictionary<string, object> serverReturn = obj as Dictionary<string, object>;
			
			if (!serverReturn.ContainsKey("data"))
			{
				DBG.Log("Rejecting return data due to no data found", DBG.LogSeverity.WARN, DBG.Category.Server);
				return false;
			}
			
			string data = serverReturn["data"] as string;
			if (data == null)
			{
				Dictionary<string, object> dict = serverReturn["data"] as Dictionary<string, object>;
				if (dict != null)
				{
					data = JsonWriter.Serialize(dict);
				}
			}
			
			return CheckReturnSecurityHash(serverReturn, data);
		}
		
		/// <summary>
		/// Checks two reply fields. a, once XORed with a fixed constant, is read as a server time
		/// in milliseconds since the Unix epoch, and ts must equal the MD5 of that number, a colon
		/// and origReceipt. The reply is rejected when the local clock is more than
		/// GlobalVars.ServerReturnValidationTimeoutMinutes ahead of that server time.
		/// </summary>
		private bool CheckReturnSecurityHash(Dictionary<string, object> data, string origReceipt)
		{
			if ( !data.ContainsKey("ts") || !data.ContainsKey("a"))
			{
				DBG.Log("Rejecting return data due to no security keys present", DBG.LogSeverity.WARN, DBG.Category.Server);
				return false;
			}
			
			// ts must be a string and a must be a long in the parsed reply; the direct casts rely
			// on that.
			string ts = (string)data["ts"];
			long a = (long)data["a"];
			long knownKeyForUserIdSalt = a ^ 2468097531L;
			
			DateTime epoch = new System.DateTime (1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
			// Integer division drops the milliseconds before the seconds are added.
			DateTime serverTime = epoch.AddSeconds(knownKeyForUserIdSalt / 1000);
			// The local time comes from the unwarped clock, so in-game time changes do not affect
			// the freshness test.
			DateTime myTime = epoch.AddMilliseconds(Main.GetUnwarpedTimeMilliseconds());
			TimeSpan diffTime = myTime.Subtract(serverTime);
			
			if (diffTime.TotalMinutes > GlobalVars.ServerReturnValidationTimeoutMinutes)
			{
				DBG.Log("Rejecting return data due to ts failure", DBG.LogSeverity.WARN, DBG.Category.Server);
				return false;
			}
			// For a decoded time of 1500 and receipt abc, the hashed text is 1500:abc, encoded as
			// UTF-8.
			string salt = string.Format("{0}:{1}", knownKeyForUserIdSalt.ToString(), origReceipt);
			
			byte[] bytes = UnicodeEncoding.UTF8.GetBytes(salt);
			byte[] hash = Main.GetInstance ().m_md5.ComputeHash(bytes);
			
			StringBuilder buildHash = new StringBuilder();
			foreach (byte b in hash)
			{
				// Each byte is written in uppercase hex with no zero padding, so 0x0A becomes A
				// and 0xFF becomes FF; ts must use the same form to match.
				buildHash.Append(string.Format("{0:X}", b));
			}
			string hashString = buildHash.ToString();
			
			if (!hashString.Equals(ts))
			{
				DBG.Log("Rejecting return data due to key mismatch", DBG.LogSeverity.WARN, DBG.Category.Server);
				return false;
			}
			return true;
		}

		private Dictionary<string, object> GetJsonData(ServerTransportData data)
		{
			Dictionary<string, object> result = DeserializeStringData(data.StringData);
			if (result != null && result.ContainsKey("data"))
			{
				Dictionary<string, object> json = result["data"] as Dictionary<string, object>;
				return json;
			}
			
			//should not occur
			return null;
		}

		private void OnEssentialDataReceived()
		{
			// Paired with the increments in SingleLogin and NetworkGetFriends; each essential
			// request's notification lowers the count by one.
			m_numWaitingForEssentialServerData--;
		}

		private class DatalessServerReturn
		{
			public Action Callback { get; set; }
			
			public DatalessServerReturn()
			{
			}
			
			public void DataReceived(ServerTransportData data)
			{
				if (null != Callback)
				{
					Callback();
				}
			}
		}

		/// <summary>
		/// Queues a full rewrite in the CHANGE batch in this order: delete all objects, delete the
		/// five player blobs, insert the five blobs, insert every game object. Only the last object
		/// insert carries OnComplete.
		/// </summary>
		public void DeleteAndInsertEverything(PlayerID id, PlayerModel pm, IEnumerable<EntityController> gos, Action OnComplete)
		{
			DeleteAllPlayerObjects(id, () => {});
			DeletePlayerBlobs(id, () => {});
			InsertPlayerBlobs(id, () => {});
			InsertGameObjectsOfPlayer(id, gos, OnComplete);
		}

		/// <summary>
		/// Waits for three completions (alliance leave, object delete, blob delete) before calling
		/// OnComplete. callbackCount is checked before it is incremented, so the third completion
		/// sees 2 and fires. With no alliance the leave step counts at once, and the two deletes
		/// finish the count.
		/// </summary>
		public void WipePlayer(PlayerID playerId, PlayerModel pm, Action OnComplete)
		{
			int callbackCount = 0;
			// A negative clan id means the player has no alliance to leave.
			if(pm.GetClanId() >= 0)
			{
				LeaveAlliance(pm.GetClanId(), playerId,
					(bool success) =>
					{
						if(callbackCount >= 2)
						{
							OnComplete();
						}
						callbackCount ++;
					}
				);
			}
			else
			{
				if(callbackCount >= 2)
				{
					OnComplete();
				}
				callbackCount ++;
			}

			DeleteAllPlayerObjects(playerId, () => 
            {
                if(callbackCount >= 2)
                {
                    OnComplete();
                }
                callbackCount ++;
            });
			DeletePlayerBlobs(playerId, () => 
            {
                if(callbackCount >= 2)
                {
                    OnComplete();
                }
                callbackCount ++;
            });
		}

		/// <summary>
		/// Passes a list built from the alliances rows, empty when that key is not an array. Null
		/// is passed when the status check fails.
		/// </summary>
		public void GetAlliancesList(GetAlliancesListTELRILIOParameters parameters, Action<List<Clan2>> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			
			ServerCallbacks callbacks;			
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> dataTrans = new Dictionary<string, object>();
				if (CheckStatusAndGetData(data, out dataTrans, false))
				{
					List<Clan2> returnList = new List<Clan2>();
					Dictionary<string, object>[] allianceData = dataTrans["alliances"] as Dictionary<string, object>[];
					if (allianceData != null)
					{
						foreach (Dictionary<string, object> row in allianceData)
						{
							Clan2 alliance = new Clan2();
							alliance.LoadData(row);
							
							returnList.Add(alliance);
						}
					}
					OnComplete(returnList);
				}
				else
				{
					OnComplete(null);
				}
			};
			
			m_dataTransfer.AllianceSearch (parameters, callbacks);
		}

		/// <summary>
		/// Writes the server-assigned id into alliance.clanId and passes it on; -1 signals failure.
		/// </summary>
		public void SaveNewAlliance(Clan2 alliance, Action<int> OnComplete)
		{			
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> dataTrans = new Dictionary<string, object>();
				if (CheckStatusAndGetData(data, out dataTrans, false))
				{
					Dictionary<string, object> allianceData = dataTrans["alliance"] as Dictionary<string, object>;
					alliance.clanId = (int)allianceData["id"];
					OnComplete(alliance.clanId);
				}
				else
					OnComplete(-1);
			};
			
			m_dataTransfer.CreateAlliance(alliance, callbacks);
		}

		/// <summary>
		/// Copies the server's saved fields back onto the passed object, so it matches what was
		/// stored, then passes the id; -1 signals failure.
		/// </summary>
		public void UpdateAlliance(Clan2 alliance, Action<int> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;			
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> dataTrans = new Dictionary<string, object>();
				if (CheckStatusAndGetData(data, out dataTrans, false))
				{
					Dictionary<string, object> allianceData = dataTrans["alliance"] as Dictionary<string, object>;
					alliance.clanId = (int)allianceData["id"];
					alliance.ownerId = (int)allianceData["ownerId"];
					alliance.clanName = (string)allianceData["name"];
					alliance.crest = (int)allianceData["crest"];
					alliance.motto = (string)allianceData["motto"];
					alliance.description = (string)allianceData["desc"];
					alliance.privacy = (string)allianceData["privacy"];
					alliance.ratingRequirement = (int)allianceData["ratingRequirement"];
					alliance.language = (string)allianceData["language"];
					alliance.clean = (bool)allianceData["clean"];
					OnComplete(alliance.clanId);
				}
				else
					OnComplete(-1);
			};
			
			m_dataTransfer.UpdateAlliance(alliance, callbacks);
		}

		/// <summary>
		/// Loads one alliance by id through Clan2.LoadData; null on failure.
		/// </summary>
		public void GetAlliance(int allianceId, Action<Clan2> OnComplete)
		{
			FlushBatch(BatchType.NONE);

			ServerCallbacks callbacks;			
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> dataTrans = new Dictionary<string, object>();
				if (CheckStatusAndGetData(data, out dataTrans, false))
				{
					
					Dictionary<string, object> allianceData = dataTrans["alliance"] as Dictionary<string, object>;
					Clan2 alliance = new Clan2();
					alliance.LoadData(allianceData);

					OnComplete(alliance);
				}
				else
				{
					OnComplete(null);
				}
			};
			
			m_dataTransfer.GetAlliance(allianceId, callbacks);
		}

		/// <summary>
		/// Player lookup. Null is passed when the status fails or the reply has no alliance key.
		/// The fields are read one by one, not through LoadData.
		/// </summary>
		public void GetAlliance(PlayerID id, Action<Clan2> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			
			ServerCallbacks callbacks;			
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> dataTrans = new Dictionary<string, object>();
				if (CheckStatusAndGetData(data, out dataTrans, false) &&
				dataTrans.ContainsKey("alliance"))
				{
					
					Dictionary<string, object> allianceData = dataTrans["alliance"] as Dictionary<string, object>;
					Clan2 alliance = new Clan2();
					alliance.clanId = (int)allianceData["id"];
					alliance.ownerId = (int)allianceData["ownerId"];
					alliance.clanName = (string)allianceData["name"];
					alliance.crest = (int)allianceData["crest"];
					alliance.motto = (string)allianceData["motto"];
					alliance.privacy = (string)allianceData["privacy"];
					alliance.ratingRequirement = (int)allianceData["ratingRequirement"];
					alliance.language = (string)allianceData["language"];
					alliance.clean = (bool)allianceData["clean"];
					
					OnComplete(alliance);
				}
				else
				{
					OnComplete(null);					
				}
			};
			
			m_dataTransfer.GetAlliance(id, callbacks);
		}

		/// <summary>
		/// Loads the alliance and its memberData rows into an Alliance. userId arrives as a string
		/// and is parsed, rank is upper-cased, and each member's clan carries the alliance id and
		/// owner id.
		/// </summary>
		public void GetAllianceMembers(int allianceId, Action<Alliance> OnComplete)
		{
			FlushBatch(BatchType.NONE);

			ServerCallbacks callbacks;			
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> dataTrans = new Dictionary<string, object>();
				if (CheckStatusAndGetData(data, out dataTrans, false))
				{
					Dictionary<string, object> allianceData = dataTrans["alliance"] as Dictionary<string, object>;
					
					List<ClanMember> members = new List<ClanMember>();
					
					Clan2 alliance = new Clan2();
					alliance.LoadData(allianceData);
					// The id comes from the argument, overwriting whatever LoadData read.
					alliance.clanId = allianceId;

					var memberData = allianceData["memberData"] as IEnumerable;
					foreach (var jsonEntry in memberData)
					{
						var row = jsonEntry as Dictionary<string, object>;
						ClanMember obj = new ClanMember();
						obj.id = new PlayerID();
						obj.id.name = (string)row["name"];
						obj.id.id = int.Parse(row["userId"] as string);
						obj.level = (int)row["level"];
						obj.xp = (int)row["xp"];
						obj.rating = (int)row["rating"];
						obj.assistGiven = (int)row ["assistGiven"];
						obj.assistReceived = (int)row ["assistReceived"];
						obj.rank = ((string)row["rank"]).ToUpper();
						obj.clan = new Clan2();
						obj.clan.clanId = allianceId;
						obj.clan.ownerId = (int)allianceData ["ownerId"];

					    members.Add(obj);
					}
				
					OnComplete(new Alliance(alliance,members));
				}
				else
				{
					OnComplete(null);
				}
			};
			
			m_dataTransfer.GetAlliance(allianceId, callbacks);
		}

		/// <summary>
		/// Join request. Known refusal codes show a localized global message, other failures are
		/// logged, and both give false.
		/// </summary>
		public void AddAllianceMember(int allianceId, string message, Action<bool> OnComplete)
		{	
			FlushBatch(BatchType.NONE);

			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				// GetStatus is used instead of CheckStatus so each code can map to its own
				// message; it still runs the TIME_ERROR handling.
				int status = GetStatus(data);
				bool bHandled = false;
				
				switch (status)
				{
				case ServerNXMREST.OK:
					OnComplete(true);
					return;
				case ServerNXMREST.MEMBER_CAP_REACHED:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_member_cap"));
                    bHandled = true;
					break;
				case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_already_in_alliance"));
                    bHandled = true;
					break;
				case ServerNXMREST.TOO_MANY_ALLIANCE_JOIN_REQUESTS:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_too_many_requests"));
                    bHandled = true;
					break;
				case ServerNXMREST.ALLIANCE_CLOSED:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_closed"));
                    bHandled = true;
					break;
				case ServerNXMREST.SERVICE_UNAVAILABLE:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
                    bHandled = true;
					break;
				case ServerNXMREST.MISSING_ALLIANCE_REQUIREMENTS:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_need_more_glory"));
                    bHandled = true;
					break;
				case ServerNXMREST.ALLIANCE_DOES_NOT_EXIST:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_not_exist"));    
					bHandled = true;
					break;
				default:
					bHandled = false;
					break;
				}
				// Codes that already showed a message are not logged again.
				if (!bHandled)
				{
					DBG.Log(status + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete(false);
			};
			
			m_dataTransfer.JoinAlliance(allianceId, message, callbacks);
		}

		/// <summary>
		/// Same pattern as AddAllianceMember, with invite-specific messages such as a full mailbox
		/// and missing permissions.
		/// </summary>
		public void InviteToAlliance(int allianceId, int toUserId, Action<bool> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				int status = GetStatus(data);
				bool bHandled = false;
				switch(status)
				{
				case ServerNXMREST.OK:
					OnComplete(true);
					return;
				case ServerNXMREST.MEMBER_CAP_REACHED:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_member_cap"));
                    bHandled = true;
					break;
				case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_already_in_alliance"));
                    bHandled = true;
					break;
				case ServerNXMREST.ALLIANCE_DOES_NOT_EXIST:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_not_exist"));
                    bHandled = true;
					break;
				case ServerNXMREST.MISSING_ALLIANCE_PERMISSIONS:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_insufficient_permissions"));
                    bHandled = true;
					break;
				case ServerNXMREST.SERVICE_UNAVAILABLE:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
                    bHandled = true;
					break;
				case ServerNXMREST.MAILBOX_FULL:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_mailbox_full"));
                    bHandled = true;
					break;
				case ServerNXMREST.TOO_MANY_ALLIANCE_JOIN_REQUESTS:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_too_many_requests"));
                    bHandled = true;
					break;
				case ServerNXMREST.ALLIANCE_CLOSED:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_invite_closed"));
                    bHandled = true;
					break;
                default:
                    bHandled = false;
                    break;
				}
				if (!bHandled)
				{
					DBG.Log(status + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete (false);
			};
			
			m_dataTransfer.InviteToAlliance(allianceId, toUserId, callbacks);
		}

		public void DeleteAllianceInvite(int allianceId, double time, Action<bool> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;			
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{	
				// Plain CheckStatus: true only on OK, with no user message on failure.
				OnComplete(CheckStatus(data, false));
			};
			
			m_dataTransfer.DeleteAllianceInvite(allianceId, time, callbacks);
		}

		/// <summary>
		/// Accepting checks membership, capacity and permissions server-side; each refusal has its
		/// own message.
		/// </summary>
		public void AcceptAllianceRequest(int allianceId, int fromUserId, Action<bool> OnComplete)
		{
			FlushBatch(BatchType.NONE);

			ServerCallbacks callbacks;			
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				int status = GetStatus(data);
				bool bHandled = false;
				switch (status)
				{
				case ServerNXMREST.OK:
					OnComplete(true);
					return;
				case ServerNXMREST.MEMBER_CAP_REACHED:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_member_cap"));
                    bHandled = true;
					break;
				case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_already_in_alliance"));
                    bHandled = true;
					break;
				case ServerNXMREST.ALLIANCE_DOES_NOT_EXIST:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_not_exist"));
                    bHandled = true;
					break;
				case ServerNXMREST.MISSING_ALLIANCE_PERMISSIONS:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_insufficient_permissions"));
                    bHandled = true;
					break;
				case ServerNXMREST.MISSING_ALLIANCE_REQUEST:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_request_invalid"));
                    bHandled = true;
					break;
				case ServerNXMREST.MISSING_USER_ID:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
                    bHandled = true;
					break;
                default:
                    bHandled = false;
                    break;
				}
				if (!bHandled)
				{
					DBG.Log(status + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete(false);
			};
			
			m_dataTransfer.AcceptAllianceRequest(allianceId, fromUserId, callbacks);
		}

		/// <summary>
		/// Rejecting can fail only on permissions, a missing request or a missing user id; each has
		/// its own message.
		/// </summary>
		public void RejectAllianceRequest(int allianceId, int fromUserId, Action<bool> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				int status = GetStatus(data);
				bool bHandled = false;
				switch (status)
				{
				case ServerNXMREST.OK:
					OnComplete(true);
					return;
				case ServerNXMREST.MISSING_ALLIANCE_PERMISSIONS:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_insufficient_permissions"));
                    bHandled = true;
					break;
				case ServerNXMREST.MISSING_ALLIANCE_REQUEST:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_request_invalid"));
                    bHandled = true;
					break;
				case ServerNXMREST.MISSING_USER_ID:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
                    bHandled = true;
					break;
                default:
                    bHandled = false;
                    break;
				}
				if (!bHandled)
				{
					DBG.Log(status + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete(false);
			};
			
			m_dataTransfer.RejectAllianceRequest(allianceId, fromUserId, callbacks);
		}

		/// <summary>
		/// Leaving counts as success when the server replies MEMBER_OF_OTHER_ALLIANCE as well as
		/// OK. Every other code is logged and gives false, with no message.
		/// </summary>
		public void LeaveAlliance(int allianceId, PlayerID playerId, Action<bool> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				int status = GetStatus(data);
				
				switch (status)
				{
				case ServerNXMREST.OK:
				case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
					OnComplete(true);
					return;
				default:
					DBG.Log(status + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
					OnComplete(false);
					return;
				}
			};
			
			m_dataTransfer.LeaveAlliance(playerId.id, allianceId, callbacks);
		}

		/// <summary>
		/// Promotion and the demote and kick calls below share one reply handler: missing
		/// permissions and MEMBER_OF_OTHER_ALLIANCE get messages, anything else is only logged.
		/// </summary>
		public void PromoteAllianceMember(int allianceId, int promoteeId, Action<bool> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				int status = GetStatus(data);
				bool bHandled = false;
				switch (status)
				{
				case ServerNXMREST.OK:
					OnComplete(true);
					return;
				case ServerNXMREST.MISSING_ALLIANCE_PERMISSIONS:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_insufficient_permissions"));
                    bHandled = true;
					break;
				case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_not_in_alliance"));
                    bHandled = true;
					break;
                default:
                    bHandled = false;
                    break;
				}
				if (!bHandled)
				{
					DBG.Log(status + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete(false);
			};
			
			m_dataTransfer.PromoteAllianceMember(allianceId, promoteeId, callbacks);
		}

		/// <summary>
		/// Same reply handling as PromoteAllianceMember.
		/// </summary>
		public void DemoteAllianceMember(int allianceId, int promoteeId, Action<bool> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				int status = GetStatus(data);
				bool bHandled = false;
				switch (status)
				{
				case ServerNXMREST.OK:
					OnComplete(true);
					return;
				case ServerNXMREST.MISSING_ALLIANCE_PERMISSIONS:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_insufficient_permissions"));
                    bHandled = true;
					break;
				case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_not_in_alliance"));
                    bHandled = true;
					break;
                default:
                    bHandled = false;
                    break;
				}
				if (!bHandled)
				{
					DBG.Log(status + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete(false);
			};
			
			m_dataTransfer.DemoteAllianceMember(allianceId, promoteeId, callbacks);
		}

		/// <summary>
		/// Same reply handling as PromoteAllianceMember; the message goes with the kick request.
		/// </summary>
		public void KickAllianceMember(int allianceId, int promoteeId, string message, Action<bool> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				int status = GetStatus(data);
				bool bHandled = false;
				switch (status)
				{
				case ServerNXMREST.OK:
					OnComplete(true);
					return;
				case ServerNXMREST.MISSING_ALLIANCE_PERMISSIONS:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_insufficient_permissions"));
                    bHandled = true;
					break;
				case ServerNXMREST.MEMBER_OF_OTHER_ALLIANCE:
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_not_in_alliance"));
                    bHandled = true;
					break;
                default:
                    bHandled = false;
                    break;
				}
				if (!bHandled)
				{
					DBG.Log(status + " Error status_code returned from server\" data=\" in checkstatus call " + data.URL, DBG.LogSeverity.ERROR, DBG.Category.Server);
				}
				OnComplete(false);
			};
			
			m_dataTransfer.KickAllianceMember(allianceId, promoteeId, message, callbacks);
		}

		/************ START OF BATCHING SYSTEM USED BY THIS CLASS ONLY *************/
		private List<Dictionary<string, object>> batchQueue = new List<Dictionary<string, object>>();
		/// <summary>
		/// Parallel to batchQueue: batchCallbacks holds CHANGE completions and batchDictCallbacks
		/// holds GET completions by index. Only one of the two callback lists is filled for a given
		/// batch type.
		/// </summary>
		private List<Action> batchCallbacks = new List<Action>();
		private List<Action<Dictionary<string, object>>> batchDictCallbacks = new List<Action<Dictionary<string, object>>>();
		/// <summary>
		/// Type of the open batch; NONE while the queue is empty or just flushed.
		/// </summary>
		private BatchType m_batchType = BatchType.NONE;

		/// <summary>
		/// Sends the pending batch unless the call asks to keep it open. Passing the open batch's
		/// own type keeps it accumulating, and passing the other type or NONE sends it. Example:
		/// with a CHANGE batch of three entries, FlushBatch(CHANGE) returns at once, while
		/// FlushBatch(GET) or FlushBatch(NONE) sends all three in one BatchRequest and clears the
		/// queue.
		/// </summary>
		public void FlushBatch(BatchType batchType = BatchType.NONE)
		{
			// While RailsMgr is enabled and persistence is off for this step, an open batch is
			// kept unless NONE is passed; NONE always gets past this test.
			if((RailsMgr.Instance != null) && RailsMgr.Instance.IsEnabled() && !RailsMgr.Instance.persistenceEnabledThisStep && m_batchType != BatchType.NONE && batchType != BatchType.NONE)
			{
				return;
			}
			if(m_batchType == BatchType.NONE || m_batchType == batchType)
			{
				return;	
			}
			
			if (batchQueue.Count <= 0)
				return;
			
			// Logs a warning when the queue holds more than 1000 entries.
			if(batchQueue.Count > ServerNXMREST.TOO_MANY_DEFEATS)
			{
				DBG.Log ("Flushing batch with count: "+batchQueue.Count, DBG.LogSeverity.WARN);
			}
			// The timestamp tags the batch in the send and return log lines.
			double batchTime = Main.getTime();
			DBG.Log("Flushing batch with count: " + batchQueue.Count + " id: " + batchTime, DBG.LogSeverity.INFO, DBG.Category.Server);

			
			ServerCallbacks callbacks;			
			callbacks.serverNotificationCallback = null;
			if(m_batchType == BatchType.CHANGE)
			{
				// The callbacks are copied because the live lists are cleared at the end of this
				// method, before the reply arrives.
				List<Action> holdCallbacks = new List<Action>(batchCallbacks);
				callbacks.dataReturnedCallback = (ServerTransportData ServerTransportData) =>
				{
					// On success every queued completion runs, including those whose entries were
					// pruned as redundant.
					if (CheckStatus(ServerTransportData))
					{
						DBG.Log ("Batch with id: "+batchTime+" returned successfully", DBG.LogSeverity.INFO, DBG.Category.Server);
						foreach (Action act in holdCallbacks)
							act();
					}
					else if ( GlobalVars.inPersistenceError == false )
					{
						// The out-of-sync popup appears at most once. It is skipped when another
						// error already set inPersistenceError, or when the body was not JSON
						// (-2), because BadJsonResponse already showed its own popup.
						int statusCode = GetStatus (ServerTransportData);
						if ( statusCode != -2)
						{
							string message = Main.GetInstance().miscMessagesMgr.GetWithLoc("error_oos");
							WinMgr.GetInstance().ShowConfirmPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("error_oos_title")
							                                      , message
							                                      , Main.GetInstance().SoftReset
							                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again")
							                                      , null);
							                                      
							Analytics.GetEvent<ErrorEvent>().Error("oos", GetStatus(ServerTransportData).ToString(), string.Empty);
							
							GlobalVars.inPersistenceError = true;
							
							try
							{
								Util.ForceSplunkLog("OOS error\" message=" + message + "\"");
							}
							catch (System.Exception e)
							{
								Debug.LogException(e);
							}
						}
					}	
					holdCallbacks.Clear();
				};
			}
			else
			{
				//handle the sort of returns for "GET" batches
				List<Action<Dictionary<string, object>>> holdCallbacks = new List<Action<Dictionary<string, object>>>(batchDictCallbacks);
				
				callbacks.dataReturnedCallback = (ServerTransportData data) =>
				{
				    Dictionary<string, object> fromResult;
					if (CheckStatusAndGetData(data, out fromResult, false))
					{
						DBG.Log ("Batch with id: "+batchTime+" returned successfully", DBG.LogSeverity.INFO, DBG.Category.Server);
						
						// Results are keyed by each entry's position as a string, matching the
						// callbackId set in AddBatchedBlobAction; key 0 answers the first queued
						// GET.
						for (int i = 0; i < holdCallbacks.Count; ++i)
						{
							var entry = i.ToString();
							object retData;
							// Each entry must also pass the return hash check. A missing or
							// failing entry gets the out-of-sync popup instead of its callback,
							// and that callback is not called.
							if (fromResult.TryGetValue(entry, out retData) &&
								CheckReturnHash(retData))
							{
								Dictionary<string, object> ecData = retData as Dictionary<string, object>;
								holdCallbacks[i](ecData);
							}
							else if ( GlobalVars.inPersistenceError == false )
							{
								string message = Main.GetInstance().miscMessagesMgr.GetWithLoc("error_oos_index");
								WinMgr.GetInstance().ShowConfirmPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("error_oos_title")
								                                      , message
								                                      , Main.GetInstance().SoftReset
								                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again")
								                                      , null);
								
								Analytics.GetEvent<ErrorEvent>().Error("oos", i.ToString(), string.Empty);
								
								GlobalVars.inPersistenceError = true;
								
								try
								{
									Util.ForceSplunkLog("OOS error\" message=" + message + "\"");
								}
								catch (System.Exception e)
								{
									Debug.LogException(e);
								}
							}
						}
					}
					else if ( GlobalVars.inPersistenceError == false )
					{
						int statusCode = GetStatus (data);
						if ( statusCode != -2)
						{
							string message = Main.GetInstance().miscMessagesMgr.GetWithLoc("error_oos");
							WinMgr.GetInstance().ShowConfirmPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("error_oos_title")
							                                      , message
							                                      , Main.GetInstance().SoftReset
							                                      , Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again")
							                                      , null);
							
							Analytics.GetEvent<ErrorEvent>().Error("oos", string.Empty, string.Empty);
							
							GlobalVars.inPersistenceError = true;
							
							try
							{
								Util.ForceSplunkLog("OOS error\" message=" + message + "\"");
							}
							catch (System.Exception e)
							{
								Debug.LogException(e);
							}
						}
					}				
					
					holdCallbacks.Clear();
				};
				
			}

			int playerId = 0;
			List<object> retVal = new List<object>();
			
			for (int i = 0; i < batchQueue.Count; ++i)
			{
				Dictionary<string, object> json = batchQueue[i] as Dictionary<string, object>;
				
				// The batch is sent under the first entry's player id. Later entries with another
				// id are logged but still sent.
				if (i == 0)
				{
					playerId = (int)(json["playerId"]);
				}
				else
				{
					if (playerId != Convert.ToInt32(json["playerId"]))
					{
						DBG.Log("Mismatch IDS during batch blob save", DBG.LogSeverity.SEVERE, DBG.Category.System);
					}
				}
				retVal.Add(json);
			}
			if (retVal.Count <= 0)
			{
				DBG.Log ("Performing batch on empty blobs!", DBG.LogSeverity.SEVERE, DBG.Category.System);
			}
			// CHANGE batches also carry the player model; GET batches send only the entries.
			if(m_batchType == BatchType.CHANGE)
			{				
				m_dataTransfer.BatchRequest (playerId,Main.GetInstance().pm, retVal, callbacks);
			}
			else
			{				
				m_dataTransfer.BatchGetRequest (playerId, retVal, callbacks);
			}
			// The queue is cleared right after it is handed to the transport; the reply lambdas
			// keep their own copies of the callbacks.
			batchQueue.Clear();
			batchCallbacks.Clear();
			batchDictCallbacks.Clear();
			m_batchType = BatchType.NONE;	
		}

		/// <summary>
		/// Queues an entry with a plain completion. If a batch of another type is already open,
		/// this is only logged, and the entry joins it under the old type. For update and delete
		/// entries, earlier update entries with the same blobKey and blobType are removed so only
		/// the newest change is sent; AttackHistoryRedeeem updates are exempt.
		/// </summary>
		public void AddBatchedBlobAction(Dictionary<string, object> blob, Action OnComplete, BatchType batchType)
		{
			if (batchType != m_batchType && m_batchType != BatchType.NONE)
			{
				DBG.Log ("Trying to add to existing batch that is the wrong type", DBG.LogSeverity.ERROR);
			}
			else
			{
				m_batchType = batchType;	
			}
			
			// playerId must be a boxed int. Zero or negative ids are logged but still queued.
			int num = (int)blob["playerId"];
			if (num <= 0)
			{
				DBG.Log("Sending batch with invalid player id: "+num, DBG.LogSeverity.ERROR);
			}
			batchQueue.Add (blob);
			// The callback list is not pruned along with the queue, so it can end up longer than
			// batchQueue.
			batchCallbacks.Add (OnComplete);
			
			string action = blob["action"].ToString();
			string key = blob["blobKey"].ToString();
			string type = blob["blobType"].ToString();
			DBG.Log("Adding to batch action: " +action+", key: "+key+", type: "+type+"... queue count: "+batchQueue.Count, DBG.LogSeverity.INFO, DBG.Category.Server);

			if(action == "update" || action == "delete")
			{
				// Stops before the last index so the entry just added is never compared with
				// itself, and i is decremented after a removal so the shifted entry is still
				// checked. Example: update key 7, insert key 7, update key 7 of one type leaves
				// the insert and the last update.
				for (int i = 0; i < batchQueue.Count - 1; ++i)
				{
					Dictionary<string, object> cur = batchQueue[i];
					string curAction = cur["action"].ToString();
					string curKey = cur["blobKey"].ToString();
					string curType = cur["blobType"].ToString();
					if(curAction == "update" && curKey == key && curType == type && type != ServerDataTransferNXMREST.BlobTypeToServerString(Player.PlayerBlobType.AttackHistoryRedeeem)) // handled server side
					{
						DBG.Log("Removing redundant batch action: " +curAction+", key: "+curKey+", type: "+curType + ", index: " + i, DBG.LogSeverity.INFO, DBG.Category.Server);
						batchQueue.RemoveAt(i);
						i--;
					}
				}
			}
		}

		/// <summary>
		/// GET counterpart. There is no pruning, and the entry is tagged with a callbackId equal to
		/// its queue index, so the reply can be matched back: the first entry gets 0, the second
		/// gets 1.
		/// </summary>
		public void AddBatchedBlobAction(Dictionary<string, object> blob, Action<Dictionary<string, object>> OnComplete, BatchType batchType)
		{
			if (batchType != m_batchType && m_batchType != BatchType.NONE)
			{
				DBG.Log ("Trying to add to existing batch that is the wrong type", DBG.LogSeverity.ERROR);
			}
			else
			{
				m_batchType = batchType;	
			}
			
			int num = (int)blob["playerId"];
			if (num <= 0)
			{
				DBG.Log("Sending batch with invalid player id: "+num, DBG.LogSeverity.ERROR);
			}
			// The id is set before the entry is added, so it equals the new entry's index in
			// batchQueue.
			blob["callbackId"] = batchQueue.Count.ToString();

			batchQueue.Add (blob);
			batchDictCallbacks.Add (OnComplete);
			
			string key = blob["blobKey"].ToString();
			string type = blob["blobType"].ToString();
			DBG.Log("Adding to batch key: " +key+", type: "+type+"... queue count: "+batchQueue.Count, DBG.LogSeverity.INFO, DBG.Category.Server);
		}

		/// <summary>
		/// Keeps each batch to one player and one type. A new player id flushes everything and
		/// becomes the current id; for the same player, an open batch of the other type is flushed.
		/// batchPlayerId starts at 0, so the first call for any non-zero id flushes, which does
		/// nothing when the queue is empty.
		/// </summary>
		public void CheckBatchPlayerId(PlayerID playerID, BatchType batchType)
		{
			if (playerID.id != batchPlayerId)
			{
				FlushBatch(BatchType.NONE);
				batchPlayerId = playerID.id;
			}
			else if (m_batchType != batchType && m_batchType != BatchType.NONE)
			{
				FlushBatch(batchType);
			}
		}
		
		/// <summary>
		/// Player id of the open batch, updated only by CheckBatchPlayerId.
		/// </summary>
		private int batchPlayerId = 0;

		/************ END OF BATCHING SYSTEM USED BY THIS CLASS ONLY *************/

		public void GetLeaderboardData(System.Action<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>> OnComplete)
		{
			// Ignores status_code. data is read as a JSON string holding an array of rows, and any
			// failure yields an empty list rather than null.
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> retData = DeserializeStringData(data.StringData);

				Dictionary<string, object>[] result = null;
				if (retData != null && retData.ContainsKey("data"))
				{
					result = JsonReader.Deserialize(retData["data"] as string) as Dictionary<string, object>[];
				}

				if (result == null)
				{
					OnComplete(new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>());					
				}
				else
				{
				    OnComplete(new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>(result));
				}
			};
			m_dataTransfer.GetLeaderboardData(callbacks);
		}

		/// <summary>
		/// After the status check the body is parsed again, and its data field, itself a JSON
		/// string, is parsed into the result dictionary.
		/// </summary>
		public void GetLeagueRankingData(Action<Dictionary<string, object>> OnComplete)
		{
			FlushBatch(BatchType.NONE);
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				const bool EXPECTED_ERROR = false;
				if (CheckStatus (data, EXPECTED_ERROR))
				{	
					Dictionary<string, object> retData = DeserializeStringData(data.StringData);

				    Dictionary<string, object> ret = DeserializeStringData(retData["data"] as string);
				    OnComplete(ret);
				}
				else
				{
				    OnComplete(null);
				}
			};
			m_dataTransfer.GetLeagueRankingData(callbacks);
		}

		/// <summary>
		/// Same parsing as GetLeaderboardData, but without flushing the batch first.
		/// </summary>
		public void GetLeagueData(System.Action<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>> OnComplete)
		{
			ServerCallbacks callbacks;
			callbacks.serverNotificationCallback = null;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				Dictionary<string, object> retData = DeserializeStringData(data.StringData);

				Dictionary<string, object>[] result = null;
				if (retData != null && retData.ContainsKey("data"))
				{
					result = JsonReader.Deserialize(retData["data"] as string) as Dictionary<string, object>[];
				}
				
				if (result == null)
				{
					OnComplete(new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>());					
				}
				else
				{
				    OnComplete(new System.Collections.Generic.List<Dictionary<string, object>>(result));
				}
			};
			m_dataTransfer.GetLeagueData(callbacks);
		}

		/// <summary>
		/// Queues a GET for one blob type at key 0. On success, the entry's data field, a JSON
		/// string, is deserialized and passed on; otherwise null.
		/// </summary>
		public void GetPlayerBlob(PlayerID playerID, Player.PlayerBlobType blobType, Action<Dictionary<string, object>> OnComplete)
		{
			CheckBatchPlayerId(playerID, BatchType.GET);

			Action<Dictionary<string, object>> CallBack = (Dictionary<string, object> data) =>
			{
				if (CheckStatus (data))
				{
					Dictionary<string, object> jsonData = JsonReader.Deserialize(data ["data"] as string) as Dictionary<string, object>;
					OnComplete(jsonData);
				}
				else
				{
					OnComplete(null);
				}
			};
			
			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("blobKey", 0);
			blob.Add("blobType", ServerDataTransferNXMREST.BlobTypeToServerString(blobType));
			AddBatchedBlobAction (blob, CallBack, BatchType.GET);
		}

		/// <summary>
		/// The object is serialized to a JSON string here, so the queued blob holds its state at
		/// queue time, not at flush time.
		/// </summary>
		public void UpdatePlayerBlob(PlayerID playerID, Player.PlayerBlobType blobType, object jsonSerializableObject, Action OnComplete)
		{
			CheckBatchPlayerId(playerID, BatchType.CHANGE);
			
			string blobData = JsonWriter.Serialize(jsonSerializableObject);

			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("action", "update");
			blob.Add("blobData", blobData);
			blob.Add("blobKey", 0);
			blob.Add("blobType", ServerDataTransferNXMREST.BlobTypeToServerString(blobType));
			AddBatchedBlobAction (blob, OnComplete, BatchType.CHANGE);
		}

		/// <summary>
		/// Queues five updates. The caller's OnComplete rides on the last (Quest) one, which in a
		/// CHANGE batch runs together with the others once the batch succeeds.
		/// </summary>
		public void UpdatePlayerBlobs(PlayerID playerID, Action OnComplete)
		{
			UpdatePlayerBlob(playerID, Player.PlayerBlobType.Model, Main.GetInstance().pm.GetSaveData(), () => {});
			UpdatePlayerBlob(playerID, Player.PlayerBlobType.Achievement, AchievementMgr.instance.GetSaveObject(), () => {});
			UpdatePlayerBlob(playerID, Player.PlayerBlobType.Campaign, Main.GetInstance().campaignMgr.GetSaveObject(), () => {});
			UpdatePlayerBlob(playerID, Player.PlayerBlobType.Leaderboard, Main.GetInstance().pm.GenerateLeaderboardData(), () => {});
			UpdatePlayerBlob(playerID, Player.PlayerBlobType.Quest, QuestMgr.instance.GetSaveData(), () => {OnComplete();});
		}

		public void UpdatePlayerCampaignBlob(PlayerID playerID, Action OnComplete)
		{
			// Only the campaign blob is queued, and the caller's OnComplete is not attached to it.
			UpdatePlayerBlob(playerID, Player.PlayerBlobType.Campaign, Main.GetInstance().campaignMgr.GetSaveObject(), () => {});
		}

		/// <summary>
		/// Same entry shape as UpdatePlayerBlob but with the insert action, which pruning never
		/// removes.
		/// </summary>
		public void InsertPlayerBlob(PlayerID playerID, Player.PlayerBlobType blobType, object jsonSerializableObject, Action OnComplete)
		{	
			CheckBatchPlayerId(playerID, BatchType.CHANGE);
			
			string blobData = JsonWriter.Serialize(jsonSerializableObject);

			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("action", "insert");
			blob.Add("blobData", blobData);
			blob.Add("blobKey", 0);
			blob.Add("blobType", ServerDataTransferNXMREST.BlobTypeToServerString(blobType));
			AddBatchedBlobAction (blob, OnComplete, BatchType.CHANGE);
		}

		public void InsertPlayerBlobs(PlayerID playerID, Action OnComplete)
		{
			// Insert counterpart of UpdatePlayerBlobs; OnComplete again rides on the Quest entry.
			InsertPlayerBlob(playerID, Player.PlayerBlobType.Model, Main.GetInstance().pm.GetSaveData(), () =>{});
			InsertPlayerBlob(playerID, Player.PlayerBlobType.Achievement, AchievementMgr.instance.GetSaveObject(), () =>{});
			InsertPlayerBlob(playerID, Player.PlayerBlobType.Campaign, Main.GetInstance().campaignMgr.GetSaveObject(), () =>{});
			InsertPlayerBlob(playerID, Player.PlayerBlobType.Leaderboard, Main.GetInstance().pm.GenerateLeaderboardData(), () =>{});
			InsertPlayerBlob(playerID, Player.PlayerBlobType.Quest, QuestMgr.instance.GetSaveData(), () =>{OnComplete();});
		}

		/// <summary>
		/// A delete prunes earlier updates of the same blob type still in the queue.
		/// </summary>
		public void DeletePlayerBlob(PlayerID playerID, Player.PlayerBlobType blobType, Action OnComplete)
		{	
			CheckBatchPlayerId(playerID, BatchType.CHANGE);

			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("action", "delete");
			blob.Add("blobKey", 0);
			blob.Add("blobType", ServerDataTransferNXMREST.BlobTypeToServerString(blobType));
			AddBatchedBlobAction (blob, OnComplete, BatchType.CHANGE);
		}

		/// <summary>
		/// OnComplete is attached to the first (Model) delete. CHANGE completions all run together
		/// on success, so its position does not change when it fires.
		/// </summary>
		public void DeletePlayerBlobs(PlayerID playerId, Action OnComplete)
		{
			DeletePlayerBlob(playerId, Player.PlayerBlobType.Model, () => {OnComplete();});
			DeletePlayerBlob(playerId, Player.PlayerBlobType.Achievement, () => {});
			DeletePlayerBlob(playerId, Player.PlayerBlobType.Campaign, () => {});
			DeletePlayerBlob(playerId, Player.PlayerBlobType.Leaderboard, () => {});
			DeletePlayerBlob(playerId, Player.PlayerBlobType.Quest, () => {});
		}

		/// <summary>
		/// One deleteAll entry of type object with key 0 stands for every game object of the
		/// player.
		/// </summary>
		public void DeleteAllPlayerObjects(PlayerID playerID, Action OnComplete)
		{

			CheckBatchPlayerId(playerID, BatchType.CHANGE);

			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("action", "deleteAll");
			blob.Add("blobKey", 0);
			blob.Add("blobType", "object");
			AddBatchedBlobAction (blob, OnComplete, BatchType.CHANGE);
		}

		/// <summary>
		/// Keyed by the entity's uniqueId; a delete also prunes any earlier queued update for that
		/// entity.
		/// </summary>
		public void DeleteGameObject(EntityController ec, Action OnComplete)
		{	
			PlayerID playerID = ec.pm.GetPlayerID();
			CheckBatchPlayerId(playerID, BatchType.CHANGE);
			
			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("action", "delete");
			blob.Add("blobKey", ec.uniqueId);
			blob.Add("blobType", "object");
			AddBatchedBlobAction (blob, OnComplete, BatchType.CHANGE);
		}

		/// <summary>
		/// The entity is turned into a dictionary and serialized now, keyed by its uniqueId under
		/// the object type.
		/// </summary>
		public void InsertGameObject(EntityController ec, Action OnComplete)
		{
			
			PlayerID playerID = ec.pm.GetPlayerID();
			CheckBatchPlayerId(playerID, BatchType.CHANGE);
			string serializedEntityObject = JsonWriter.Serialize(Util.GameObjectToDictionary(ec));
			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("action", "insert");
			blob.Add("blobData", serializedEntityObject);
			blob.Add("blobKey", ec.uniqueId);
			blob.Add("blobType", "object");
			AddBatchedBlobAction (blob, OnComplete, BatchType.CHANGE);
		}

		/// <summary>
		/// Walks one step behind the enumerator so only the last entity gets OnComplete: for A, B,
		/// C, A and B get no-op callbacks and C gets OnComplete. An empty sequence queues nothing,
		/// and OnComplete is not called.
		/// </summary>
		public void InsertGameObjectsOfPlayer(PlayerID id, IEnumerable<EntityController> ecs, Action OnComplete)
		{
			using(var en = ecs.GetEnumerator())
			{
				if(en.MoveNext())
				{
					var ec = en.Current;
					while(en.MoveNext())
					{
						InsertGameObject(ec, ()=>{});
						ec = en.Current;
					}
					InsertGameObject(ec, OnComplete);
				}				
			}
		}

		/// <summary>
		/// Repeated updates of the same entity in one batch collapse to the latest one.
		/// </summary>
		public void UpdateGameObject(EntityController ec, Action OnComplete)
		{			
			PlayerID playerID = ec.pm.GetPlayerID();
			CheckBatchPlayerId(playerID, BatchType.CHANGE);
			string serializedEntityObject = JsonWriter.Serialize(Util.GameObjectToDictionary(ec));
			
			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("action", "update");
			blob.Add("blobData", serializedEntityObject);
			blob.Add("blobKey", ec.uniqueId);
			blob.Add("blobType", "object");
			AddBatchedBlobAction (blob, OnComplete, BatchType.CHANGE);
		}

		/// <summary>
		/// Same one-step-behind walk as InsertGameObjectsOfPlayer, with the same empty-sequence
		/// behaviour.
		/// </summary>
		public void UpdateGameObjectsOfPlayer(PlayerID id, IEnumerable<EntityController> ecs, Action OnComplete)
		{
			using(var en = ecs.GetEnumerator())
			{
				if(en.MoveNext())
				{
					var ec = en.Current;
					while(en.MoveNext())
					{
						UpdateGameObject(ec, ()=>{});
						ec = en.Current;
					}
					UpdateGameObject(ec, OnComplete);
				}				
			}
		}

		/// <summary>
		/// Queues a GET for all objects of the player. The entry's data may be an object or a JSON
		/// string, and each value in it may be either as well. Every value with a known entityId
		/// tag becomes an entity created through GameObjectFactory with pm as its owner.
		/// </summary>
		public void GetPlayerGameObjectsFromPersistence(PlayerID playerID, PlayerModel pm, Action<List<EntityController>> OnComplete)
		{
			// PERF MARKER - START:LOGIN:SERVER_CALL
			Util.StopWatchLog("GetPlayerGameObjectsFromPersistence", 0);
			if (playerID.id == 0)
			{
				Debug.Log("Tag, this is 0 coming back from battle :(");
				// A zero id is replaced with the model's own id before batching.
				playerID.id = pm.id.id;
			}

			CheckBatchPlayerId(playerID, BatchType.GET);

			Action<Dictionary<string, object>> CallBack = (Dictionary<string, object> retData) =>
			{
				// PERF MARKER - STOP:LOGIN:SERVER_CALL
				Util.StopWatchLog("GetPlayerGameObjectsFromPersistence", 1);
				
				// PERF MARKER - START:LOGIN:DATA_PARSE
				Util.StopWatchLog("ParseObjectsFromPersistence", 0);
				
				List<EntityController> serializedList = new List<EntityController>();
				
				// Without a data key the result is an empty list; data in neither form passes
				// null.
				if (retData.ContainsKey("data"))
				{
					Dictionary<string, object> objects = null;
					
					if (retData["data"] is Dictionary<string, object>)
					{
						objects = retData["data"] as Dictionary<string, object>;
					}
					else if(retData["data"] is string)
					{
						Util.StopWatchLog("ParseObjectsFromPersistence_Deserialize", 0);
						objects = JsonReader.Deserialize(retData["data"] as string) as Dictionary<string, object>;
						Util.StopWatchLog("ParseObjectsFromPersistence_Deserialize", 1);
					}
					
					if ( objects == null )
					{	
						OnComplete(null);
						return;
					}
					
					Util.StopWatchLog("ParseObjectsFromPersistence_Create", 0);
					foreach (KeyValuePair<string, object> kvp in objects)
					{
						Dictionary<string, object> json = null;
						if (kvp.Value is Dictionary<string, object>)
						{
							json = kvp.Value as Dictionary<string, object>;
						}
						else
						{
							json = JsonReader.Deserialize(kvp.Value as string) as Dictionary<string, object>;
						}
						// A tag of 0 means the entityId string is not known; such objects are
						// skipped with a warning.
						if (Tag.GetTagFromString( (string)json["entityId"] ) != 0 )
						{
							EntityController entity = GameObjectFactory.CreateEntityByConfig (Tag.GetTagFromString( (string)json["entityId"] ), pm, json);
							serializedList.Add (entity);
						}
						else
						{
							DBG.Log("Tried to load " + (string)json["entityId"] + " but was not found in tagenum", DBG.LogSeverity.WARN);
						}
					}
					Util.StopWatchLog("ParseObjectsFromPersistence_Create", 1);
				}
				Util.StopWatchLog("ParseObjectsFromPersistence", 1);
				// PERF MARKER - END:LOGIN:DATA_PARSE
				
				OnComplete(serializedList);
			};
			
			Dictionary<string, object> blob = new Dictionary<string, object>();
			blob.Add("playerId", playerID.id);
			blob.Add("blobKey", 0);
			blob.Add("blobType", "object");
			AddBatchedBlobAction (blob, CallBack, BatchType.GET);
		}

		/// <summary>
		/// Posts the message to a fixed log receiver with basic credentials from GlobalVars, marked
		/// as secondary communication. Success or the return code plus body is reported through the
		/// two callbacks.
		/// </summary>
		public void SplunkLog(string message, System.Action onSuccess, System.Action<string> onFailure)
		{
			ServerTransportData requestData = new ServerTransportData()
			{
				URL = "http://203.0.113.10:8089/services/receivers/simple?&sourcetype=storm_multi_line",
				
				// default for unknown device (secondary communication, not attached to an account)
				UsesCredentials = true,
				Username = GlobalVars.SPLUNK_USER,
				Password = GlobalVars.SPLUNK_PASSWORD,
				
				StringData = message,
				UsesBasicCredentials = true,
				ExtraData = "/services/receivers/simple",
				IsSecondaryCommunication = true,
			};
			
			ServerCallbacks callbacks;
			callbacks = new ServerCallbacks();
			
			callbacks.dataReturnedCallback = (ServerTransportData transportData) =>
			{
				if ( transportData.Success )
				{
					onSuccess.Invoke();
				}
				else
				{
					onFailure.Invoke( transportData.RetCode + ": " +  transportData.StringData );
				}
			};

			m_dataTransport.SplunkLog(requestData, callbacks);
		}
		
		/// <summary>
		/// Sends a bare request to the given URL through the transport. The body goes to onSuccess,
		/// or the return code plus body to onFailure.
		/// </summary>
		public void SendAnalyticsRequest(string analyticsCallUrl, System.Action<string> onSuccess, System.Action<string> onFailure)
		{
			ServerTransportData requestData = new ServerTransportData()
			{
				URL = analyticsCallUrl,
			};
			
			ServerCallbacks callbacks;
			callbacks = new ServerCallbacks();
			
			callbacks.dataReturnedCallback = (ServerTransportData transportData) =>
			{
				if ( transportData.Success )
				{
					onSuccess.Invoke(transportData.StringData);
				}
				else
				{
					onFailure.Invoke( transportData.RetCode + ": " +  transportData.StringData );
				}
			};
			
			m_dataTransport.SendAnalyticsRequest(requestData, callbacks);
		}

		/// <summary>
		/// The number and hash are sent together; the reply is judged in CallbackBetaKeyCheck.
		/// </summary>
		public void CheckBetaKey( int number, string hash, System.Action<bool> OnComplete )
		{
			ServerCallbacks callbacks;
			callbacks.dataReturnedCallback = (ServerTransportData data) =>
			{
				CallbackBetaKeyCheck(data, OnComplete);
			};
			callbacks.serverNotificationCallback = null;
			
			m_dataTransfer.CheckBetaKey(number, hash, callbacks);
		}
		/// <summary>
		/// Accepts only an OK reply whose data has an even key: 4 gives true, 5 gives false. A
		/// missing key or a failed status also gives false.
		/// </summary>
		private void CallbackBetaKeyCheck(ServerTransportData data, System.Action<bool> OnComplete)
		{
			Dictionary<string, object> jsonData = new Dictionary<string, object>();
			if ( !CheckStatusAndGetData( data, out jsonData, false ) )
			{
				OnComplete(false);
				return;
			}
			if ( !jsonData.ContainsKey("key") )
			{
				OnComplete(false);
				return;
			}
			int rawKey = (int)(jsonData["key"]);
			if ( (rawKey & 1) == 1 )
			{
				OnComplete(false);
				return;
			}
			OnComplete(true);
		}
}
