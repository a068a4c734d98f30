/*
 * Declares the analytics reporting contract, with one method per event kind that takes that
 * event's fields as plain parameters. It also has members for flushing, loading saved events from
 * disk, dispatching them, and reading the API key and user code. Implementations choose how events
 * are stored and sent.
 */
using UnityEngine;

public interface IAnalyticsPlatform
{
    /// <summary>
    /// Takes the earned amount split into free, base, tech, boost and paid parts, along with the
    /// wallet size and cap.
    /// </summary>
    void EarnEvent(string action, string category, string classification, TagEnum currency, 
	    int free_amount, int base_amount, int tech_amount, int boost_amount,
	    string objectName, int objectLevel, int paid_amount, int quantity, int wallet_size, int cap);
    void FTUEEvent(string ftue_step);
    void PVEBattleEvent(double ts);
    void PVPBattleEvent(double ts);
    void BattleStatsEvent(double ts); // this event is built in the server
    void DefenderBattleStatsEvent(double ts);
    void RevenueEvent(int crown_wallet_size, string currency_code, string name, int sale_id, TagEnum sku, double total, int crowns_purchased, string transaction_id);
    /// <summary>
    /// When omitted, cap is 0 and alternatePlayer is null.
    /// </summary>
    void SpendEvent(string action, string category, string classification, TagEnum currency,
        int cost, string objectName, int objectLevel, int quantity, int wallet_size, int cap = 0, PlayerModel alternatePlayer = null);
    void UserEvent(TagEnum eventType);
    void GiftEvent(TagEnum currency, int free_amount, int wallet_size);
    string GetAPIKey();
    /// <summary>
    /// sequence is -1 when omitted.
    /// </summary>
    void BattleLoadEvent(string step, string elapsed_time, string defender_uid, int sequence = -1);
    void BattleFunnelPvpEvent(string step, int defenderId = -1);
    void BattleFunnelPveEvent(string step, string name = "");
    void AllianceEvent(int alliance_id, bool clean_language, string description, string invite_rules, string language, string min_trophies, string name, int rank, int member_count);
    void NetworkEvent(string network, string network_uid, string name, string email, string gender);
    /// <summary>
    /// alternatePlayer is null when omitted.
    /// </summary>
    void ShieldEvent(string state, string action, double duration, PlayerModel alternatePlayer = null);
    void MemoryEvent(string device, int total_pages, int free_pages);
    void UidAssignedEvent();
    void Flush();
    void LoadAnalyticsEventsFromDisk();
    /// <summary>
    /// When omitted, max is -1.
    /// </summary>
    void DispatchAnalyticsEvents(int max = -1);
    string UserCode { get; }
}
