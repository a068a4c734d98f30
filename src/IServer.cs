/*
 * Declares the game's server gateway. It covers player login, creation and sync; persistence of
 * entities, blobs, replays, attack history and raid maps; chat messages and fulfillments;
 * alliances; and analytics and logging. Most operations return void and hand their result to an
 * Action or DataTransferCallback parameter, so callers continue their work inside that callback. A
 * smaller set of synchronous members reports connection state, network trouble and the last error,
 * and Init and Update take setup values and a per-tick call.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public interface IServer
{

    void WipePlayer(PlayerID id, PlayerModel pm, Action OnComplete);

	/// <summary>
	/// gos is any sequence of EntityControllers, and OnComplete carries no result, so success or
	/// failure is not reported through it.
	/// </summary>
	void DeleteAndInsertEverything(PlayerID id, PlayerModel pm, IEnumerable<EntityController> gos, Action OnComplete);

	void Init(ServerInitValues initValues);
	void Close();
	void Update();

	bool IsConnected();

	bool ConnectionFailed();
	bool IsInLoadingScreenState();
	
	string GetServerName();
	bool ShouldDeleteBlobsForNewPlayer();

	/// <summary>
	/// The result arrives as raw ServerTransportData through the DataTransferCallback, not as a
	/// typed model.
	/// </summary>
	void CreatePlayer(string name, DataTransferCallback CreatePlayerDataCallback);
	void GetMOTD(DataTransferCallback callback);

	void FileSystemDownload(string filename, string destSubdir, DataTransferCallback callback);

	bool IsExperiencingNetworkIssues();

	void LoginPlayer(int playerId, DataTransferCallback callback);

	/// <summary>
	/// overwrite defaults to false.
	/// </summary>
	void NetworkLoginPlayer(int playerId, SocialNetwork network, string networkId, string networkUsername, Action<bool> OnComplete, bool overwrite = false);

	/// <summary>
	/// networkFriends maps string keys to lists of strings, and the found friends come back as a
	/// List of SocialFriend.
	/// </summary>
	void NetworkGetFriends(int playerId, string search, bool ordered, bool social, Dictionary<string, List<string>> networkFriends, Action<List<SocialFriend>> OnComplete);

	void LogoutPlayer(DataTransferCallback callback);

	/// <summary>
	/// networks is null when omitted, and the sync result arrives as a dictionary of objects keyed
	/// by string.
	/// </summary>
	void SyncPlayer(int playerId, Action<Dictionary<string, object>> callback, Dictionary<string, string> networks = null);

	void ApproveNotifications(int playerId);
	void SendNotification(int playerId);

	string GetErrorLog();
	string GetErrorType();

	void LoadAllianceRaidMapModel(ClanRaidMapModel model, Action OnComplete);
	void FullSaveAllianceRaidMapModel(ClanRaidMapModel model, Action OnComplete);
	void HeartbeatSaveAllianceRaidMap(ClanRaidMapModel model, Action OnComplete);
	void InsertNewAllianceRaidMap(ClanRaidMapModel model, Action OnComplete);


	void UpdatePlayerStatusQuery(PlayerStatusModel psm);
	void GetPlayerStatusData(PlayerID id, Action<PlayerStatusModel> OnComplete);
	void UnlockPeopleForAttack(List<int> players, Action OnComplete);
	void FindPeopleToAttack(List<int> excludedPlayers, int lowerStep, int upperStep, Action<List<PlayerStatusModel>> OnComplete);
	/// <summary>
	/// Replay retrieval takes two steps: this call yields a Replay for an AttackHistoryData, and
	/// GetReplayDataBlob then yields the ReplayData for that Replay.
	/// </summary>
	void GetReplay(AttackHistoryData ahd, Action<Replay> OnComplete);
	void GetReplayDataBlob(Replay replay, Action<ReplayData> OnComplete);
	
	/// <summary>
	/// Master raid map data is passed as an untyped object, both when loaded here and in the update
	/// and insert calls below.
	/// </summary>
	void LoadMasterRaidMapData(string raidMapName, Action<object> OnComplete);

	void InsertPlayerStatusModel(PlayerStatusModel psm);

	/// <summary>
	/// SaveReplay hands back a string, while SaveReplayDataBlob only signals completion.
	/// </summary>
	void SaveReplay(Replay replay, Action<string> OnComplete);
	void SaveReplayDataBlob(Replay replay, Action OnComplete);
	void PurgeReplays(PlayerID id, Action OnComplete);

	void UpdateMasterRaidMapData(string raidMapName, object raidMapData);
	void InsertMasterRaidMapData(string raidMapName, object raidMapData);

	void DeleteTroopRequestFulfillments(TroopRequestMessage message, Action OnComplete);
	void DeleteSpeedUpRequestFulfillments(SpeedUpRequestMessage message, Action OnComplete);
	
	void DeleteMessage(IMessage message, Action OnComplete);
	void SaveMessage(IMessage message, Action<bool> OnComplete);
	void UpdateMessage(IMessage message, Action OnComplete);
	void GetMessage(string roomName, int id, Action<IMessage> OnComplete);
	/// <summary>
	/// Times are passed as doubles, and the outcome is reported as a bool.
	/// </summary>
	void BumpMessage(string channelId, string messageType, double oldTime, double newTime, Action<bool> OnComplete);
	/// <summary>
	/// GetAllMessages has no time bound.
	/// </summary>
	void GetMessages(string roomName, Action<AllNewMessages> OnComplete);
	/// <summary>
	/// Delivers a flat List of IMessage, whereas GetMessages delivers a single AllNewMessages
	/// object.
	/// </summary>
	void GetAllMessages(string roomName, Action<List<IMessage>> OnComplete);
	void InitChat(PlayerModel pm, Action<List<IMessage>> OnComplete);
	void CloseChat();
	/// <summary>
	/// Unlike most members here, this one takes a base URL, user and password directly and returns
	/// a ChatServerData through handleResponse.
	/// </summary>
	void SendChatRequest(string baseurl, Cyletix.Chat.GenericRequestState state, string user, string pw, Action<Cyletix.Chat.ChatServerData> handleResponse);
	
	/// <summary>
	/// Results are keyed by int, with each mapping to a ChatWinController.FulfillmentUpdate.
	/// </summary>
	void GetFulfillmentUpdates(List<IMessage> fulfillmentMessages, Action<Dictionary<int, ChatWinController.FulfillmentUpdate>> OnComplete);
	void GetFulfillments(Action<PlayerModel.FulfillmentLists> OnComplete);
	void TroopRequestFullfilmentSave(TroopRequestFulfillmentModel model, Action<bool> OnComplete);
	void TroopRequestFullfilmentUpdate(TroopRequestFulfillmentModel model, Action OnComplete);
	void TroopRequestGetFullfillments(int troopRequestId, double time, Action<List<TroopRequestFulfillmentModel>> OnComplete);

	void GetPlayerGameObjectsFromPersistence(PlayerID playerId, PlayerModel pm, Action<List<EntityController>> OnComplete);
	
	void GetAlliancesList(GetAlliancesListTELRILIOParameters parameters, Action<List<Clan2>> OnComplete);
	/// <summary>
	/// GetAlliance is overloaded: this form takes an alliance id, and the next takes a PlayerID.
	/// </summary>
	void GetAlliance(int allianceId, Action<Clan2> OnComplete);
	void GetAlliance(PlayerID id, Action<Clan2> OnComplete);
	/// <summary>
	/// OnComplete receives an int, which is the only result the caller gets from saving.
	/// </summary>
	void SaveNewAlliance(Clan2 alliance, Action<int> OnComplete);
	void GetAllianceMembers(int allianceId, Action<Alliance> OnComplete);
	void AddAllianceMember(int allianceId, string message, Action<bool> OnComplete);
	void UpdateAllianceMember(ClanMember member, Action OnComplete);
	void RemoveAllianceMember(int allianceId, PlayerID playerId, Action OnComplete);
	
	void DeleteAllPlayerObjects(PlayerID id, Action OnComplete);

	void LoadFullAttackHistory(PlayerID id, Action<List<AttackHistoryData>> OnComplete);

	/// <summary>
	/// Inserting also takes the Replay and returns a dictionary result, while UpdateAttackHistory
	/// returns nothing to its callback.
	/// </summary>
	void InsertAttackHistory(PlayerID id, AttackHistoryData data, Replay replay, Action<Dictionary<string, object>> OnComplete);
	void UpdateAttackHistory(PlayerID id, AttackHistoryData data, Action OnComplete);

    /* these are all done using the Generic Blob System */
    void GetAllPlayerBlobTypes(Player.PlayerBlobType blobType, Action<List<Dictionary<string,object>>> blobDatas);
    /// <summary>
    /// blobData receives the blob as a dictionary keyed by string.
    /// </summary>
    void GetPlayerBlob(PlayerID playerID, Player.PlayerBlobType blobType, Action<Dictionary<string, object>> blobData);
    void UpdatePlayerBlob(PlayerID playerID, Player.PlayerBlobType blobType, object jsonSerializableObject, Action OnComplete);
    /// <summary>
    /// The plural Update and Insert forms take no blob type or payload, unlike the singular forms,
    /// which pass a PlayerBlobType and a JSON-serializable object.
    /// </summary>
    void UpdatePlayerBlobs(PlayerID playerID, Action OnComplete);
    void InsertPlayerBlob(PlayerID playerID, Player.PlayerBlobType blobType, object jsonSerializableObject, Action OnComplete);
    void InsertPlayerBlobs(PlayerID playerID, Action OnComplete);
    void DeletePlayerBlob(PlayerID playerID, Player.PlayerBlobType blobType, Action OnComplete);

	void DeleteGameObject(EntityController ec, Action OnComplete);
	void InsertGameObject(EntityController ec, Action OnComplete);
	/// <summary>
	/// The batch forms take a PlayerID and a sequence of entities, while the single forms take one
	/// EntityController.
	/// </summary>
	void InsertGameObjectsOfPlayer(PlayerID playerID, IEnumerable<EntityController> ecs, Action OnComplete);
	void UpdateGameObject(EntityController ec, Action OnComplete);
	void UpdateGameObjectsOfPlayer(PlayerID playerID, IEnumerable<EntityController> ecs, Action OnComplete);

	void UpdatePlayerCampaignBlob(PlayerID playerID, Action OnComplete);

	void EntitySpeedUpFulfillmentSave(EntitySpeedUpFulfillmentModel model, PlayerModel pm, Action<Dictionary<string, object>> OnComplete);
	void EntitySpeedUpFulfillmentUpdate(EntitySpeedUpFulfillmentModel model, Action OnComplete);
	void GetSpeedUpFulfillments(SpeedUpRequestMessage message, double fromTime, Action<List<EntitySpeedUpFulfillmentModel>> OnComplete);

	/// <summary>
	/// Success and failure each get their own callback carrying a string.
	/// </summary>
	void SendAnalyticsRequest(string analyticsCallUrl, Action<string> onSuccess, Action<string> onFailure);

	void CheckBetaKey(int number, string hash, Action<bool> OnComplete);

	/// <summary>
	/// batchType is a ServerNXMREST.BatchType value naming the batch to flush.
	/// </summary>
	void FlushBatch(ServerNXMREST.BatchType batchType);

	/// <summary>
	/// Reports through separate success and failure callbacks, and only the failure callback
	/// carries a string.
	/// </summary>
	void SplunkLog(string log, Action OnSuccess, Action<string> OnFailure);
}
