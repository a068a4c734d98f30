/*
 * Builds the requests this client sends to its game REST server and hands each one to an
 * IServerTransport. InitDataTransfer must run first, because it stores the transport and forms the
 * login path. SingleLogin then posts the device description. QueryServerVersionCallback takes the
 * server's JSON reply and fills in the version prefix, config values, session id and user id that
 * later URLs are built from. Most other methods follow one pattern: fill a ServerTransportData
 * with a URL (prefix + route + GetSessionParams()), a form-style "data=" body holding serialised
 * JSON, a verb and timeouts, then pass it to SendRequest, EnqueueRequest, SyncRequest or an
 * absolute-URL call. Many also attach the current player's id and model as auth data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ionic.Zlib;
using UnityEngine;

/// <summary>
/// All session state lives in plain fields that the request builders read at the moment each
/// request is built. A request built before QueryServerVersionCallback has run therefore carries
/// whatever prefix, session id and user id were stored at that time.
/// </summary>
public class ServerDataTransferNXMREST {
	/// <summary>
	/// Set only by InitDataTransfer. Update, ClearChatAuth and every request builder dereference it
	/// without a null check, so they throw NullReferenceException before initialisation.
	/// ResetTransport and CloseDataTransfer check for null first.
	/// </summary>
	private IServerTransport m_transport;
	private ServerInitValues m_initValues;
	/// <summary>
	/// Filled from "config_bucket" in the server reply; null until then.
	/// </summary>
	private string m_configBucket;
	/// <summary>
	/// Parsed from the string "config_version" in the server reply. It is 0 before that, or if the
	/// parse fails, and SyncPlayer sends it as configVer.
	/// </summary>
	private int m_configVersion;
	/// <summary>
	/// Taken from "config_id" in the server reply. It is 0 before that, and SyncPlayer sends it as
	/// configId.
	/// </summary>
	private int m_configId;
	/// <summary>
	/// Set through SessionId or from "session_id" in the server reply, whichever comes last. It is
	/// sent as session_id; while null it formats as an empty value ("session_id=&amp;...").
	/// </summary>
	private string m_sessionId;
	/// <summary>
	/// Becomes "v" + api_version + "/" once the server reply arrives. Until then it is null, and
	/// concatenating null yields just the route, so URLs lack the version prefix. VerifyReceipt
	/// checks for this case explicitly.
	/// </summary>
	private string serverVersionString;
	/// <summary>
	/// Built by InitDataTransfer as "api" + apiVersion (apiVersion 2 gives "api2"). It is used only
	/// as the SingleLogin path.
	/// </summary>
	private string apiVersionString;
	/// <summary>
	/// Sent as the isMobile query value by the batch, alliance and raid routes.
	/// </summary>
	private int m_isMobileDevice;
	/// <summary>
	/// Player id used in session params, device data and receipts. SingleLogin sets it to the id
	/// passed in (possibly -1), and the server reply's "userId" replaces it.
	/// </summary>
	private int m_uuid;
	
	/// <summary>
	/// Write-only setter. A later QueryServerVersionCallback that contains "session_id" overwrites
	/// whatever is set here.
	/// </summary>
	public string SessionId {
		set {
			m_sessionId = value;
		}
	}
	
	public ServerDataTransferNXMREST() {
	}
	
	public string ConfigBucket {
		get {
			return m_configBucket;
		}
	}
	
	public int ConfigVersion {
		get {
			return m_configVersion;
		}
	}

	public int ConfigId {
		get {
			return m_configId;
		}
	}
	
	/// <summary>
	/// Must be called before any request, Update or ClearChatAuth. Calling it again swaps the
	/// transport and recomputes the login path but keeps the session fields.
	/// </summary>
	public void InitDataTransfer(IServerTransport transport, ServerInitValues initValues) {
		m_transport = transport;
		m_initValues = initValues;
		apiVersionString = "api" + initValues.apiVersion;
	}
	
	/// <summary>
	/// Safe to call before InitDataTransfer because of the null check. What Reset clears is up to
	/// the transport.
	/// </summary>
	public void ResetTransport() {
		if (m_transport != null) {
			m_transport.Reset();
		}
	}
	
	/// <summary>
	/// Also tolerates an uninitialised transport. No local state is cleared, so session id, user id
	/// and prefix survive closing.
	/// </summary>
	public void CloseDataTransfer() {
		if (m_transport != null) {
			m_transport.CloseTransport();
		}
	}
	
	/// <summary>
	/// Forwards the per-frame tick to the transport, which throws if InitDataTransfer was never
	/// called.
	/// </summary>
	public void Update() {
		m_transport.Update();
	}
	
	#region BASIC PLAYER INFO
	
	/// <summary>
	/// Posts the login request with build, config, asset and locale details plus the device
	/// description. It is queued on GAME_ACTIONS and retried forever with ramping delay; the reply
	/// is expected to reach QueryServerVersionCallback through the callbacks.
	/// </summary>
	public void SingleLogin(int playerId, string uniqueDeviceId, int majorVersion, int minorVersion,
		string configHash, long configSeed, string s3Bucket, string assetPool, string platform,
		string compression, string quality, string assetHash, string language, int locVersion,
		string analyticsKey, ServerCallbacks callbacks) {
		// A playerId of -1 sends an empty userid ("...&userid="), while 42 sends "userid=42".
		string ourId = playerId == -1 ? string.Empty : playerId.ToString();
		// Stored before the reply so that GetDeviceStringData, called below, already puts this id
		// in "uuid".
		m_uuid = playerId;
		ServerTransportData data = new ServerTransportData();
		var dict = new Dictionary<string,object>();
		
		dict["major_version"] = majorVersion;
		dict["minor_version"] = minorVersion;
		dict["buildFlags"] = configHash;
		dict["s3Stamp"] = configSeed;
		dict["s3_bucket"] = s3Bucket;
		dict["asset_pool"] = assetPool;
		dict["platform"] = platform;
		dict["compression"] = compression;
		dict["quality"] = quality;
		dict["asset_hash"] = assetHash;
		dict["language"] = language;
		dict["loc_version"] = locVersion;
		dict["disable_auth"] = true;
		// Unity's network player GUID identifies the device here and in every session parameter
		// string.
		dict["device_guid"] = Network.player.guid;
		// The key is omitted entirely when no unique id is given, instead of being sent as null.
		if (uniqueDeviceId != null) {
			dict["unique_device_id"] = uniqueDeviceId;
		}

		// GetDeviceStringData writes the device fields into this same dictionary and serialises
		// all of it as a single "data=" JSON body.
		data.StringData = GetDeviceStringData(analyticsKey, dict);
		// Session params are turned off here, and the URL carries app version, build hash and user
		// id itself. It uses the "api" path rather than the versioned prefix, which is unknown
		// until the reply.
		data.HasSessionParams = false;
		// Example: apiVersion 2, appVersion "1.0", buildHash "h", playerId 7 gives
		// "api2?app_version=1.0&hash=h&userid=7".
		data.URL = apiVersionString;
		data.URL += string.Format("?app_version={0}&hash={1}&userid={2}",
			m_initValues.appVersion,
			m_initValues.buildHash,
			ourId);
		data.QueueType = ServerTransportQueueType.GAME_ACTIONS;
		data.RequestType = RequestType.POST;
		data.RequestTimeoutTime = GlobalVars.LARGE_REQUEST_TIMEOUT_TIME;
		data.RampingRetryTime = true;
		data.RetryForever = true;
		// Each retry calls back into Main so the loading screen can show retry text while login
		// keeps retrying.
		data.OnRetry = Main.SetLoadingScreenRetryText;
		m_transport.EnqueueRequest(data, callbacks);
	}
	
	/// <summary>
	/// Fetches the message of the day from the bare "motd" path, with no version prefix, session
	/// params or body.
	/// </summary>
	public void GetMOTD(ServerCallbacks callback) {
		ServerTransportData data = new ServerTransportData();
		data.HasSessionParams = false;
		data.URL = "motd";
		m_transport.SendRequest(data, callback, false, false);
	}
	
	delegate void GetPlayerInfoFunc();

	#endregion
	
	#region GAME ACTIONS

	/// <summary>
	/// Posts an arbitrary serialisable object to the batch route for the save version
	/// NEW_DEV_SAVE_VERSION. It attaches playerID and pm as auth data and is queued with
	/// retry-forever and the standard timeout.
	/// </summary>
	public void BatchRequest(int playerID, PlayerModel pm, object jsonSerializableObject, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/batch/{1}?isMobile={2}&{3}",
			playerID, 
			SaveDataUtil.NEW_DEV_SAVE_VERSION,
			m_isMobileDevice,
			GetSessionParams()
			);

		// JsonFx serialises whatever object is passed, so the body shape is entirely up to the
		// caller.
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(jsonSerializableObject);
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = playerID;
		data.CALLALIOAuthPlayerModel = pm;
		data.RequestType = RequestType.POST;
		data.RetryForever = true;
		data.RequestTimeoutTime = GlobalVars.STANDARD_REQUEST_TIMEOUT_TIME;
		m_transport.EnqueueRequest(data, callbacks);
	}
	
	/// <summary>
	/// Same batch route with a "/get" segment. It carries no auth data and uses the large timeout.
	/// </summary>
	public void BatchGetRequest(int playerID, object jsonSerializableObject, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/batch/get/{1}?isMobile={2}&{3}",
			playerID, 
			SaveDataUtil.NEW_DEV_SAVE_VERSION,
			m_isMobileDevice,
			GetSessionParams()
			);

		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(jsonSerializableObject);
		data.RequestType = RequestType.POST;
		data.RequestTimeoutTime = GlobalVars.LARGE_REQUEST_TIMEOUT_TIME;
		data.RetryForever = true;
		m_transport.EnqueueRequest(data, callbacks);
	}
	
	/// <summary>
	/// Sync call: the URL carries session params, the current config id and version (0 before the
	/// server reply) and the LocMgr language.
	/// </summary>
	public void SyncPlayer(int playerId, ServerCallbacks callback, Dictionary<string, string> networks = null) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/sync?{1}&configId={2}&configVer={3}&lang={4}",
			playerId,
			GetSessionParams(),
			ConfigId,
			ConfigVersion,
		    LocMgr.instance.Language
			);

		// Without networks no body is set at all, so the POST goes out with whatever StringData
		// defaults to.
		if (networks != null) {
			data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(networks);
		}

		data.RequestType = RequestType.POST;
		data.QueueType = ServerTransportQueueType.SYNC;
		data.RetryForever = true;
		data.RequestTimeoutTime = GlobalVars.STANDARD_REQUEST_TIMEOUT_TIME;
		// Goes through SyncRequest on the SYNC queue rather than EnqueueRequest or SendRequest.
		m_transport.SyncRequest(data, callback);
	}
	
	/// <summary>
	/// Posts the device description (type, model, OS, notification id, uuid, api key) so the server
	/// can record this device's notification id.
	/// </summary>
	public void ApproveNotifications(int playerId, string analyticsKey, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/notifications/id?{1}",
			playerId,
			GetSessionParams()
			);
		// No base dictionary is passed, so the body contains only the fields GetDeviceStringData
		// adds.
		data.StringData = GetDeviceStringData(analyticsKey);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Asks the server to push a notification, taking message and recipient from Main. Off-device
	/// or in mobileDebug the body is just "data={}".
	/// </summary>
	public void SendNotification(int playerId, string analyticsKey, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/notifications/push?{1}",
			playerId,
			GetSessionParams()
			);
		data.StringData = GetPushNotificationStringData(analyticsKey);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// A POST with no body; the route and session params alone select the data.
	/// </summary>
	public void GetFullAttackHistory(int playerId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/attackHistory?{1}",
			playerId,
			GetSessionParams()
			);
		
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Posts a social-network token so the server can link a device to this user.
	/// </summary>
	public void GetDeviceLinkUser(int playerId, SocialNetwork network, string token, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/linktoken?{1}",
			playerId,
			GetSessionParams()
			);
		var dict = new Dictionary<string,object>();
		// The enum is sent by its member name (SocialNetwork.ToString()), not its numeric value.
		dict["network"] = network.ToString();
		dict["token"] = token;
		int isMobile = 1;
		isMobile = 0;
		dict["device_type"] = isMobile;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(dict);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Requests a device link code; the body holds only a device_type number.
	/// </summary>
	public void GetDeviceLinkCode(int playerId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/devicelink?{1}",
			playerId,
			GetSessionParams()
			);
		var dict = new Dictionary<string,object>();
		int isMobile = 0;
		isMobile = 1;
		dict["device_type"] = isMobile;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(dict);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Logs this player in through a social network id. "overwrite" is always sent, as true or
	/// false.
	/// </summary>
	public void NetworkLoginPlayer(int playerId, SocialNetwork network, string networkId, string networkUsername,
		bool overwrite, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/network/login?{1}",
			playerId,
			GetSessionParams()
			);
		var dict = new Dictionary<string,object>();
		dict["network"] = network.ToString();
		dict["network_id"] = networkId;
		// Both null and "" leave network_username out of the body.
		if (!string.IsNullOrEmpty(networkUsername)) {
			dict["network_username"] = networkUsername;
		}
		dict["overwrite"] = overwrite;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(dict);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Fetches friends. The body always holds "ordered" and "social"; search and friend lists are
	/// added only when present.
	/// </summary>
	public void NetworkGetFriends(int playerId, string search, bool ordered, bool social, Dictionary<string, List<string>> networkFriends, 
		ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format(
			"users/{0}/network/friends?{1}",
			playerId,
			GetSessionParams()
			);
		var dict = new Dictionary<string,object>();
		if (!string.IsNullOrEmpty(search)) {
			dict["search"] = search;
		}
		dict["ordered"] = ordered;
		// A null or empty friend map is left out, so the server sees no "friends" key rather than
		// an empty object.
		if ((networkFriends != null) && (networkFriends.Count > 0)) {
			dict["friends"] = networkFriends;
		}
		dict["social"] = social;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(dict);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Fetches a file by full URL with GET. The URL is not prefixed and gets no session params, and
	/// the large timeout applies.
	/// </summary>
	public void DownloadFileToMemory(string url, ServerCallbacks callback) {
		ServerTransportData data = new ServerTransportData();
		data.HasSessionParams = false;
		data.URL = url ;
		data.RequestType = RequestType.GET;
		data.AbsolutePath = true;
		data.RequestTimeoutTime = GlobalVars.LARGE_REQUEST_TIMEOUT_TIME;
		m_transport.SendAbsoluteRequest(data, callback );
	}
	
	/// <summary>
	/// The player id comes from Main's current player, not from a parameter, so this can only query
	/// the logged-in player.
	/// </summary>
	public void GetLeaderboardData(ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		int playerId = Main.GetInstance().player.id.id;
		data.URL = serverVersionString + string.Format(
			"leaderboard/{0}?{1}",
			playerId,
			GetSessionParams()
		);
		data.RequestType = RequestType.GET;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// A GET with only session params; no player id is placed in the route.
	/// </summary>
	public void GetLeagueRankingData(ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("leagueRankings?{0}", GetSessionParams());
		data.RequestType = RequestType.GET;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Like GetLeaderboardData, but uses the league leaderboard route and again takes the player id
	/// from Main.
	/// </summary>
	public void GetLeagueData(ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		int playerId = Main.GetInstance().player.id.id;
		data.RequestType = RequestType.GET;
		data.URL = serverVersionString + string.Format(
			"leagueleaderboard/{0}?{1}",
			playerId,
			GetSessionParams()
		);

		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Requests attack matches for a player. The server gets excluded ids and a step range in the
	/// body, while the match count is fixed at 4 in the URL.
	/// </summary>
	public void FindPeopleToAttack(PlayerID id, List<int> excludedPlayers, int lowerStep, int upperStep, ServerCallbacks callbacks) {
		int count = 4;
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("/users/{0}/matches?count={1}&{2}", id.id, count, GetSessionParams());
		Dictionary<string, object> playersToNotInclude = new Dictionary<string, object>();
		// The list is serialised as a JSON array; a null list is serialised as whatever JsonFx
		// writes for null.
		playersToNotInclude["excluded_players"] = excludedPlayers;
		playersToNotInclude["lower_step"] = lowerStep;
		playersToNotInclude["upper_step"] = upperStep;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(playersToNotInclude);
		data.RequestType = RequestType.POST;
		// Auth id and model come from Main's current player, not from the id parameter, although
		// the route uses id.id.
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		data.RetryForever = true;
		data.RequestTimeoutTime = GlobalVars.STANDARD_REQUEST_TIMEOUT_TIME;
		m_transport.EnqueueRequest(data, callbacks);
	}
	
	/// <summary>
	/// Asks the server to start an attack on playerToAttack. It is queued with retry-forever and
	/// auth data.
	/// </summary>
	public void TryToStartAttack(PlayerID curPlayer, PlayerID playerToAttack, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("/users/{0}/attack_request?&{1}", curPlayer.id, GetSessionParams());
		Dictionary<string, object> playerToAttackDict = new Dictionary<string, object>();
		// The target id is sent as a string, for example "1234", not as a number.
		playerToAttackDict.Add("target_id", playerToAttack.id.ToString());
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(playerToAttackDict);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		data.RetryForever = true;
		data.RequestTimeoutTime = GlobalVars.STANDARD_REQUEST_TIMEOUT_TIME;
		m_transport.EnqueueRequest(data, callbacks);
	}
	
	/// <summary>
	/// Posts an arbitrary serialisable object to the unlock route with auth data, queued with
	/// retry-forever.
	/// </summary>
	public void UnlockPeopleForAttack(PlayerID id, object jsonSerializableObject, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("/users/{0}/unlock?{1}", id.id, GetSessionParams());
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(jsonSerializableObject);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		data.RetryForever = true;
		data.RequestTimeoutTime = GlobalVars.STANDARD_REQUEST_TIMEOUT_TIME;
		m_transport.EnqueueRequest(data, callbacks);
	}
	
	/// <summary>
	/// Uploads an attack result. The outer JSON holds "metadata" (an object of JSON strings),
	/// "attackData" (itself a JSON string) and, when a replay exists, "replayData" and
	/// "replayCommands". Several fields are therefore JSON encoded inside JSON and must be decoded
	/// twice on the server.
	/// </summary>
	public void ReportAttackResults(PlayerID playerId, AttackHistoryData ahd, Replay replay, ServerCallbacks callbacks) {
		Dictionary<string, object> attackDataUpload = new Dictionary<string, object>();
		Dictionary<string, object> attackDataInner = new Dictionary<string, object>();
		Dictionary<string, object> metadataDictionary = new Dictionary<string, object>();
		Dictionary<string, object> replayDictionary = new Dictionary<string, object>();
		attackDataInner["target_id"] = ahd.attackee.id;
		attackDataInner["stars"] = ahd.starsWon;
		// The attack history is serialised to a string here, so metadata.ahd is a string holding
		// JSON, not a nested object.
		String ahdString = JsonFx.Json.JsonWriter.Serialize(ahd.GetSaveObject());
		metadataDictionary["ahd"] = ahdString;
		// The int 3 is turned into the string "3" before serialisation.
		attackDataInner["metadata_version"] = 3.ToString();
		attackDataInner["taunt"] = "howdy";
		// attackDataInner is complete at this point and is frozen into a string. Keys added to it
		// after this line would not be sent.
		String attackDataInnerString = JsonFx.Json.JsonWriter.Serialize(attackDataInner);
		if (replay != null) {
			// The cast throws InvalidCastException if GetSaveObject returns anything other than
			// Dictionary<string, object>.
			replayDictionary = (Dictionary<string, object>)replay.GetSaveObject();
			var replayString = JsonFx.Json.JsonWriter.Serialize(replayDictionary);
			metadataDictionary["replay"] = replayString;
			// The same replay JSON string is stored twice, once inside metadata and once at the
			// top level.
			attackDataUpload["replayData"] = replayString;
			var replayCommandDictionary = replay.data.GetSaveObject();
			var replayCommandString = JsonFx.Json.JsonWriter.Serialize(replayCommandDictionary);
			// The command list goes JSON text → UTF-8 bytes → GZIP → Base64. For example, a 10 KB
			// JSON string becomes a much shorter ASCII string that can sit inside the JSON body.
			byte[] buffCommand = System.Text.Encoding.UTF8.GetBytes(replayCommandString);
			byte[] compressedCommands = Util.CompressGZIP(buffCommand);
			replayCommandString = Convert.ToBase64String(compressedCommands);
			attackDataUpload["replayCommands"] = replayCommandString;
		} else {
			// With no replay, replayDictionary is still the empty dictionary, so metadata.replay
			// becomes "{}" and no replayData or replayCommands keys are sent.
			var replayString = JsonFx.Json.JsonWriter.Serialize(replayDictionary);
			metadataDictionary["replay"] = replayString;
		}
		attackDataUpload["metadata"] = metadataDictionary;
		attackDataUpload["attackData"] = attackDataInnerString;
		String attackDataString = JsonFx.Json.JsonWriter.Serialize(attackDataUpload);
		
		ServerTransportData data = new ServerTransportData();
		// The JSON is appended without form-encoding, so characters such as "&" or "+" in it reach
		// the transport unchanged.
		data.StringData = "data=" + attackDataString;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		data.URL = serverVersionString + string.Format("users/{0}/attack_result?{1}",
			playerId.id, GetSessionParams());
		data.RequestType = RequestType.POST;
		// Uses the large timeout and SendRequest, and sets no retry-forever flag.
		data.RequestTimeoutTime = GlobalVars.LARGE_REQUEST_TIMEOUT_TIME;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	//This function is for FTUE replays, don't report attack results to DB
	public void SaveReplay(Replay replay, ServerCallbacks callbacks) {
		// Differs from ReportAttackResults: there is no metadata, no attackData and no auth data,
		// and replayCommands is sent as plain JSON rather than GZIP + Base64. A null replay sends
		// "data={}".
		Dictionary<string, object> attackDataUpload = new Dictionary<string, object>();
		Dictionary<string, object> metadataDictionary = new Dictionary<string, object>();
		Dictionary<string, object> replayDictionary = new Dictionary<string, object>();
		if (replay != null) {
			replayDictionary = (Dictionary<string, object>)replay.GetSaveObject();
			var replayString = JsonFx.Json.JsonWriter.Serialize(replayDictionary);
			attackDataUpload["replayData"] = replayString;
			var replayCommandDictionary = replay.data.GetSaveObject();
			var replayCommandString = JsonFx.Json.JsonWriter.Serialize(replayCommandDictionary);
			attackDataUpload["replayCommands"] = replayCommandString;
		}
		
		String attackDataString = JsonFx.Json.JsonWriter.Serialize(attackDataUpload);
		
		ServerTransportData data = new ServerTransportData();
		data.StringData = "data=" + attackDataString;
		data.URL = serverVersionString + string.Format("replay/save?{0}",GetSessionParams());
		data.RequestType = RequestType.POST;
		data.RequestTimeoutTime = GlobalVars.LARGE_REQUEST_TIMEOUT_TIME;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Sends a receipt for server verification, queued with retry-forever and auth data.
	/// </summary>
	public void VerifyReceipt(string receiptData, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		// Before the server reply has set the version prefix, no request is made. Instead the
		// callback receives a local body {"status_code":400} at once, so callers see a failure
		// instead of a request to an unprefixed route.
		if (string.IsNullOrEmpty(serverVersionString)) {
			data.StringData = "{\"status_code\":400}";
			callbacks.dataReturnedCallback(data);
			return;
		}
		data.URL = serverVersionString + string.Format("google_verify?{0}&np=1", GetSessionParams());
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		// user_id is m_uuid as a string, for example "42", or "-1" if only a new-player login has
		// run.
		dictionary.Add("user_id", m_uuid.ToString());
		dictionary.Add("receipt", receiptData);
		String receiptString = JsonFx.Json.JsonWriter.Serialize(dictionary);
		data.StringData = "data=" + receiptString;
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		// The auth id is read from Main's pm here, whereas other methods read it from Main's
		// player.
		data.CALLALIOAuthPlayerId = Main.GetInstance().pm.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		data.RetryForever = true;
		data.RequestTimeoutTime = GlobalVars.STANDARD_REQUEST_TIMEOUT_TIME;
		m_transport.EnqueueRequest(data,callbacks);
	}
	
	#endregion
	
	#region ALLIANCE/CLAN STUFF

	/// <summary>
	/// Creates an alliance from the clan's save data. It attaches auth data and sends directly
	/// rather than queuing.
	/// </summary>
	public void CreateAlliance(Clan2 alliance, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance?isMobile={0}&{1}", m_isMobileDevice, GetSessionParams());
		// The cast throws if GetSaveData does not return Dictionary<string, object>.
		Dictionary<string, object> allianceDictionary = (Dictionary<string, object>)alliance.GetSaveData();
		string allianceToSend = JsonFx.Json.JsonWriter.Serialize(allianceDictionary);
		data.StringData = "data=" + allianceToSend;
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Same body as CreateAlliance, but posted to the alliance's own update route using clanId.
	/// </summary>
	public void UpdateAlliance(Clan2 alliance, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/update?isMobile={1}&{2}", alliance.clanId,
			m_isMobileDevice, GetSessionParams());
		Dictionary<string, object> allianceDictionary = (Dictionary<string, object>)alliance.GetSaveData();
		string allianceToSend = JsonFx.Json.JsonWriter.Serialize(allianceDictionary);
		data.StringData = "data=" + allianceToSend;
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// This overload looks up the alliance a player belongs to by player id, with GET.
	/// </summary>
	public void GetAlliance(PlayerID playerId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("users/{0}/alliance?{1}", playerId.id, GetSessionParams());
		data.RequestType = RequestType.GET;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// This overload fetches an alliance by its own id, with GET and the isMobile flag.
	/// </summary>
	public void GetAlliance(int allianceId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}?isMobile={1}&{2}", allianceId,
			m_isMobileDevice, GetSessionParams());
		data.RequestType = RequestType.GET;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Sends a join request whose only body field is the message; a null message is serialised as
	/// null.
	/// </summary>
	public void JoinAlliance(int allianceId, string message, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/join?isMobile={1}&{2}", allianceId,
			m_isMobileDevice, GetSessionParams());
		Dictionary<string, object> memberJoinDictionary = new Dictionary<string, object>();
		memberJoinDictionary.Add("message", message);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(memberJoinDictionary);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Invites a user. target_id is sent as a number here, unlike TryToStartAttack, which sends a
	/// string.
	/// </summary>
	public void InviteToAlliance(int allianceId, int toUserId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("/alliance/{0}/invite?isMobile={1}&{2}",
			allianceId, m_isMobileDevice, GetSessionParams());
		Dictionary<string, object> inviteMemberDictionary = new Dictionary<string, object>();
		inviteMemberDictionary.Add("target_id", toUserId);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(inviteMemberDictionary);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// The invite to delete is identified only by its time value, sent as a JSON number.
	/// </summary>
	public void DeleteAllianceInvite(int allianceId, double time, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("/alliance/{0}/invite/delete?isMobile={1}&{2}",
			allianceId, m_isMobileDevice, GetSessionParams());
		Dictionary<string, object> invite = new Dictionary<string, object>();
		invite.Add("time", time);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(invite);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Accepts a pending join request for userId; the body key is "userId", not "target_id".
	/// </summary>
	public void AcceptAllianceRequest(int allianceId, int userId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/accept?isMobile={1}&{2}",
			allianceId, m_isMobileDevice, GetSessionParams());
		Dictionary<string, object> acceptAllianceRequestDictionary = new Dictionary<string, object>();
		acceptAllianceRequestDictionary.Add("userId", userId);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(acceptAllianceRequestDictionary);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Mirror of AcceptAllianceRequest on the reject route with the same body shape.
	/// </summary>
	public void RejectAllianceRequest(int allianceId, int userId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/reject?isMobile={1}&{2}",
			allianceId, m_isMobileDevice, GetSessionParams());
		Dictionary<string, object> rejectAllianceRequestDictionary = new Dictionary<string, object>();
		rejectAllianceRequestDictionary.Add("userId", userId);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(rejectAllianceRequestDictionary);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// The promoteeId parameter is sent as "member_id".
	/// </summary>
	public void PromoteAllianceMember(int allianceId, int promoteeId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/promote?isMobile={1}&{2}", allianceId,
			m_isMobileDevice, GetSessionParams());
		Dictionary<string, object> promoteAllianceMemberDictionary = new Dictionary<string, object>();
		promoteAllianceMemberDictionary["member_id"] = promoteeId;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(promoteAllianceMemberDictionary);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Same body as promotion; only the route differs.
	/// </summary>
	public void DemoteAllianceMember(int allianceId, int promoteeId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/demote?isMobile={1}&{2}", allianceId,
			m_isMobileDevice, GetSessionParams());
		Dictionary<string, object> demoteAllianceMemberDictionary = new Dictionary<string, object>();
		demoteAllianceMemberDictionary["member_id"] = promoteeId;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(demoteAllianceMemberDictionary);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Adds a message to the member_id body; the kicked member's id arrives through the parameter
	/// named promoteeId.
	/// </summary>
	public void KickAllianceMember(int allianceId, int promoteeId, string message, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/kick?isMobile={1}&{2}", allianceId,
			m_isMobileDevice, GetSessionParams());
		Dictionary<string, object> kickAllianceMemberDictionary = new Dictionary<string, object>();
		kickAllianceMemberDictionary["member_id"] = promoteeId;
		kickAllianceMemberDictionary["message"] = message;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(kickAllianceMemberDictionary);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// The body dictionary is typed Dictionary&lt;string, int&gt;, so it can only carry integer
	/// fields.
	/// </summary>
	public void LeaveAlliance(int userId, int allianceId, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/leave?isMobile={1}&{2}", allianceId,
			m_isMobileDevice, GetSessionParams());
		Dictionary<string, int> memberLeaveDictionary = new Dictionary<string, int>();
		memberLeaveDictionary.Add("target_id", userId);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(memberLeaveDictionary);
		data.RequestType = RequestType.POST;
		data.SendsCALLALIOServerAuthData = true;
		data.CALLALIOAuthPlayerId = Main.GetInstance().player.id.id;
		data.CALLALIOAuthPlayerModel = Main.GetInstance().pm;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Adds "data_version" to the dictionary returned by GetParameters before serialising, which
	/// overwrites any data_version it already held.
	/// </summary>
	public void AllianceSearch(GetAlliancesListTELRILIOParameters parameters, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/search?isMobile={0}&{1}", m_isMobileDevice,
			GetSessionParams());
		Dictionary<string, object> parametersDictionary = parameters.GetParameters();
		parametersDictionary["data_version"] = SaveDataUtil.NEW_DEV_SAVE_VERSION;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(parametersDictionary);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}

	/// <summary>
	/// Tells the transport to drop its cached credentials so the next chat request authenticates
	/// again.
	/// </summary>
	public void ClearChatAuth() {
		m_transport.ClearAuthCache();
	}
	
	/// <summary>
	/// Sends a chat request to an absolute URL with digest credentials on the CHAT queue, marked as
	/// secondary communication. restPath travels in ExtraData, and the raw verb in HTTPVerb.
	/// </summary>
	public void SendChatRequest(string method, string url, string stringdata, string user, string pw, string restPath, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.HasSessionParams = false;
		data.URL = url;
		data.StringData = stringdata;
		data.UsesCredentials = true;
		data.Username = user;
		data.Password = pw;
		data.ExtraData = restPath;
		data.HTTPVerb = method;
		data.IsSecondaryCommunication = true;
		data.UsesDigestCredentials = true;
		data.QueueType = ServerTransportQueueType.CHAT;
		data.RetryForever = true;
		data.RequestTimeoutTime = GlobalVars.STANDARD_REQUEST_TIMEOUT_TIME;
		// The comparison is case-sensitive: only "GET" goes through SendAbsoluteRequest. Every
		// other verb, including "get" or "PUT", is queued as a POST while HTTPVerb still holds the
		// original string.
		if (method.Equals("GET")) {
			data.RequestType = RequestType.GET;
			m_transport.SendAbsoluteRequest(data, callbacks);
		} else {
			data.RequestType = RequestType.POST;
			m_transport.EnqueueRequestAbsolute(data, callbacks);
		}
	}
	
	/// <summary>
	/// Posts the fulfilment of a troop request. requestTime is sent as the string given, and amount
	/// as a number.
	/// </summary>
	public void SendTroopRequestFulfillment(int requesterId, string requesterTime, int allianceId, string requestType, int amount, string fulfillment, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/troopRequest?isMobile={1}&{2}", allianceId, m_isMobileDevice,
			GetSessionParams());
		Dictionary<string, object> troopRequestDictionary = new Dictionary<string, object>();
		troopRequestDictionary["requesterId"] = requesterId;
		troopRequestDictionary["amount"] = amount;
		troopRequestDictionary["requestTime"] = requesterTime;
		troopRequestDictionary["requestType"] = requestType;
		troopRequestDictionary["fulfillment"] = fulfillment;
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(troopRequestDictionary);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Despite the name this is a POST; the raid map name is sent in the body.
	/// </summary>
	public void GetAllianceRaidMap(int allianceId, string raidMap, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/raid?isMobile={1}&{2}", allianceId,
			m_isMobileDevice, GetSessionParams()
			);
		Dictionary<string, string> mapDictionary = new Dictionary<string, string>();
		mapDictionary.Add("map", raidMap);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(mapDictionary);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Saves a clan raid map including its blob. A null lastPlayerActive is sent as id 0.
	/// </summary>
	public void SaveAllianceRaidMap(ClanRaidMapModel model, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/raid/save?isMobile={1}&{2}", model.clanId,
			m_isMobileDevice, GetSessionParams()
			);
		Dictionary<string, object> strippedDownAllianceMap = new Dictionary<string, object>();
		strippedDownAllianceMap.Add("map", model.raidMap);
		// 0 stands for "no last active player" in the payload, so a real player id of 0 would look
		// the same.
		strippedDownAllianceMap.Add("lastPlayerActiveId", model.lastPlayerActive != null ? model.lastPlayerActive.id : 0);
		strippedDownAllianceMap.Add("lastTimeActive", model.lastTimeActive);
		strippedDownAllianceMap.Add("blob", model.blob);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(strippedDownAllianceMap);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Same fields as SaveAllianceRaidMap except that blob is left out, so only map, last player
	/// and time are updated.
	/// </summary>
	public void UpdateAllianceRaidMap(ClanRaidMapModel model, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/raid/update?isMobile={1}&{2}", model.clanId, 
			m_isMobileDevice, GetSessionParams()
			);
		Dictionary<string, object> strippedDownAllianceMap = new Dictionary<string, object>();
		strippedDownAllianceMap.Add("map", model.raidMap);
		strippedDownAllianceMap.Add("lastPlayerActiveId", model.lastPlayerActive != null ? model.lastPlayerActive.id : 0);
		strippedDownAllianceMap.Add("lastTimeActive", model.lastTimeActive);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(strippedDownAllianceMap);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Same body as SaveAllianceRaidMap, including blob, posted to the insert route.
	/// </summary>
	public void InsertAllianceRaidMap(ClanRaidMapModel model, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("alliance/{0}/raid/insert?isMobile={1}&{2}", model.clanId, 
			m_isMobileDevice, GetSessionParams()
			);
		Dictionary<string, object> strippedDownAllianceMap = new Dictionary<string, object>();
		strippedDownAllianceMap.Add("map", model.raidMap);
		strippedDownAllianceMap.Add("lastPlayerActiveId", model.lastPlayerActive != null ? model.lastPlayerActive.id : 0);
		strippedDownAllianceMap.Add("lastTimeActive", model.lastTimeActive);
		strippedDownAllianceMap.Add("blob", model.blob);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(strippedDownAllianceMap);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Fetches a shared raid map by name with a POST body. The URL has no alliance id.
	/// </summary>
	public void GetMasterRaidMap(string name, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("raid?isMobile={0}&{1}",
			m_isMobileDevice, GetSessionParams()
			);
		Dictionary<string, string> mapDictionary = new Dictionary<string, string>();
		mapDictionary.Add("name", name);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(mapDictionary);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Replaces the blob of the named shared raid map; blob is serialised as whatever object is
	/// passed.
	/// </summary>
	public void UpdateMasterRaidMap(string name, object blob, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("raid/update?isMobile={0}&{1}", 
			m_isMobileDevice, GetSessionParams()
			);
	    Dictionary<string, object> strippedDownAllianceMap = new Dictionary<string, object>();
		strippedDownAllianceMap.Add("name", name);
		strippedDownAllianceMap.Add("blob", blob);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(strippedDownAllianceMap);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}
	
	/// <summary>
	/// Same body as UpdateMasterRaidMap, posted to the insert route.
	/// </summary>
	public void InsertMasterRaidMap(string name, object blob, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.URL = serverVersionString + string.Format("raid/insert?isMobile={0}&{1}", 
			m_isMobileDevice, GetSessionParams()
			);
		Dictionary<string, object> strippedDownAllianceMap = new Dictionary<string, object>();
		strippedDownAllianceMap.Add("name", name);
		strippedDownAllianceMap.Add("blob", blob);
		data.StringData = "data=" + JsonFx.Json.JsonWriter.Serialize(strippedDownAllianceMap);
		data.RequestType = RequestType.POST;
		m_transport.SendRequest(data, callbacks, false, false);
	}

	#endregion
	
	/// <summary>
	/// Formats the player's total gems, food and gold as query text. For example, totals 10, 200
	/// and 300 give "c=10&amp;f=200&amp;g=300&amp;tid=0".
	/// </summary>
	private string GetAuthParams(PlayerModel pm) {
		int gems = pm.GetTotalStat(TagEnum.GEMS);
		int food = pm.GetTotalStat(TagEnum.FOOD);
		int gold = pm.GetTotalStat(TagEnum.GOLD);
		string authParams = string.Format("c={0}&f={1}&g={2}&tid=0", gems, food, gold);
		return authParams;
	}
	
	/// <summary>
	/// Builds the query tail used by most routes. Example: session "abc", uuid 42 gives
	/// "session_id=abc&amp;user_id=42&amp;device_guid=&lt;guid&gt;&amp;cc=1&amp;disable_auth".
	/// Values are inserted as they are, without URL escaping.
	/// </summary>
	private string GetSessionParams() {
		string sessionParams = string.Format("session_id={0}&user_id={1}&device_guid={2}&cc=1", 
			m_sessionId,
			m_uuid,
			Network.player.guid);
		// Appended as a bare flag with no "=value".
		sessionParams += "&disable_auth";
		return sessionParams;
	}

	/// <summary>
	/// Maps blob types to the short names the server expects, for example Leaderboard → "Leaderbd".
	/// Any unlisted enum value gives "Error" instead of throwing.
	/// </summary>
	public static string BlobTypeToServerString(Player.PlayerBlobType blobtype) {
		switch(blobtype){
			case Player.PlayerBlobType.Achievement : return "Achieve"; 
			case Player.PlayerBlobType.Campaign : return "Campaign"; 
			case Player.PlayerBlobType.Leaderboard : return "Leaderbd"; 
			case Player.PlayerBlobType.Model : return "Model"; 
			case Player.PlayerBlobType.Quest : return "Quest"; 
			case Player.PlayerBlobType.Spell : return "Spell"; 
			case Player.PlayerBlobType.PlayerStatusModel : return "PSM"; 
			case Player.PlayerBlobType.SpeedUp : return "Speedup";
			case Player.PlayerBlobType.AttackHistoryRedeeem : return "AttackRedeem";
			case Player.PlayerBlobType.AttackHistoryRevenge : return "AttackRevenge";
			default : return "Error";
		}
	}
	
	/// <summary>
	/// Applies the server's login reply, updating only the keys present, so missing keys keep
	/// earlier values. It logs an error if, afterwards, there is still no session id or the user id
	/// is not positive.
	/// </summary>
	public void QueryServerVersionCallback(Dictionary<string,object> jsondata) {		
		if (jsondata.ContainsKey("api_version")) {
			// api_version 5 gives "v5/", which then prefixes every versioned route.
			serverVersionString = "v" + jsondata["api_version"] + "/";
		}
		
		if (jsondata.ContainsKey("config_bucket")) {
			m_configBucket = (string) jsondata["config_bucket"];
		}

		if (jsondata.ContainsKey("config_version")) {
			// The value must be a string, or the cast throws. If it does not parse, TryParse sets
			// m_configVersion to 0.
			int.TryParse((string) jsondata["config_version"], out m_configVersion);
			DBG.Log("Config version is " + m_configVersion, DBG.LogSeverity.INFO, DBG.Category.Server);
		}
		if (jsondata.ContainsKey("config_id")) {
			// Unboxing requires a boxed int, so a long or string value here throws
			// InvalidCastException.
			m_configId = (int) jsondata["config_id"];
			DBG.Log("Config id is " + m_configId, DBG.LogSeverity.INFO, DBG.Category.Server);
		}

		if (jsondata.ContainsKey("session_id")) {
			m_sessionId = (string) jsondata["session_id"];
			DBG.Log("Session id received", DBG.LogSeverity.INFO, DBG.Category.Server);
		}
		// Checked after the update, so a session id kept from SessionId or an earlier reply avoids
		// this error.
		if (m_sessionId == null) {
			DBG.Log("Invalid session id returned from server!", DBG.LogSeverity.ERROR, DBG.Category.Server);
		}
		if (jsondata.ContainsKey("userId")) {
			// Same unboxing rule as config_id; this replaces the -1 or other id stored by
			// SingleLogin.
			m_uuid = (int) jsondata["userId"];
			DBG.Log("User id = " + m_uuid, DBG.LogSeverity.INFO, DBG.Category.Server);
		}
		// Covers both a missing userId after a new-player login (-1) and an explicit 0 from the
		// server.
		if (m_uuid <= 0) {
			DBG.Log("Invalid user id returned from server!", DBG.LogSeverity.ERROR, DBG.Category.Server);
		}
	}

	
	/// <summary>
	/// Adds device fields to dict, or to a new dictionary when dict is null, and returns "data="
	/// plus its JSON. The caller's dictionary is changed in place.
	/// </summary>
	private string GetDeviceStringData(string analyticsKey, Dictionary<string, object> dict=null) {
		Dictionary<string, object> data = (dict == null) ? (new Dictionary<string, object>()) : dict;
		
		// Real device data is sent only on a mobile device outside mobileDebug. Otherwise a fixed
		// iOS-style description is sent so the server still gets every key.
		if (Util.IsMobileDevice() && !Main.GetInstance().mobileDebug) {
			// On a mobile platform other than iPhone or Android, device_type is not set, and any
			// value already in dict stays.
			if (Application.platform == RuntimePlatform.IPhonePlayer) {
				data["device_type"] = "IOS";
			} else if (Application.platform == RuntimePlatform.Android) {
				data["device_type"] = "ANDROID";
			}
			data["device_version"] = SystemInfo.operatingSystem;
			data["device_model"] = SystemInfo.deviceModel;
			data["notification_id"] = Main.GetInstance().notificationId;
			// This value is overwritten two lines later, so the sent data_version is always
			// NEW_DEV_SAVE_VERSION as text.
			data["data_version"] = "3";
			data["uuid"] = m_uuid;
			data["data_version"] = SaveDataUtil.NEW_DEV_SAVE_VERSION.ToString();
			data["api_key"] = analyticsKey;
		} else {
			// Fixed values replace the real ones in the editor, on desktop, or with mobileDebug
			// on. Note the lowercase "ios", unlike the "IOS" sent from a real iPhone.
			data["device_type"] = "ios";
			data["device_version"] = "iPhone OS 7.0";
			data["device_model"] = "iPad3,1";
			data["notification_id"] = Main.GetInstance().notificationId;
			data["data_version"] = "3";
			data["uuid"] = m_uuid;
			data["data_version"] = SaveDataUtil.NEW_DEV_SAVE_VERSION.ToString();
			data["api_key"] = analyticsKey;
		}
		
			
		string retString = "data=" + JsonFx.Json.JsonWriter.Serialize(data);
		return retString;
	}
	
	/// <summary>
	/// Builds the push body from Main's notification message and recipient. Off-device or in
	/// mobileDebug the dictionary stays empty, giving "data={}".
	/// </summary>
	private string GetPushNotificationStringData(string analyticsKey) {
		Dictionary<string, object> data = new Dictionary<string, object>();
		if (Util.IsMobileDevice() && !Main.GetInstance().mobileDebug) {
			data["message"] = Main.GetInstance().notificationMessage;
			data["recipientId"] = Main.GetInstance().notificationRecipientId;
		}
		
			
		string retString = "data=" + JsonFx.Json.JsonWriter.Serialize(data);
		return retString;
	}

	/// <summary>
	/// Checks a beta key with GET. No session params are added because none exist this early, but
	/// the version prefix is used, so before the server reply the URL is just
	/// "betakey/{number}/{hash}".
	/// </summary>
	public void CheckBetaKey(int number, string hash, ServerCallbacks callbacks) {
		ServerTransportData data = new ServerTransportData();
		data.HasSessionParams = false;
		data.URL = serverVersionString + string.Format("betakey/{0}/{1}", number, hash);
		data.RequestType = RequestType.GET;
		m_transport.SendRequest(data, callbacks, false, false);
	}
}
