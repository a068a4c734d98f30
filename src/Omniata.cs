using UnityEngine;

using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

/// <summary>
/// Omniata Analytics Event
/// </summary>
public class Omniata : IAnalyticsPlatform
{
	#region Fields
	
	// Singleton Instance
	private static Omniata instance;
	private Queue<string> m_eventURLs = new Queue<string>();
	private const string IOS_API_KEY = "ios";
	private const string ANDROID_API_KEY = "android";
	private const string WINDOWS_EDITOR_API_KEY = "win_editor";
	private const string OSX_EDITOR_API_KEY = "osx_editor";
	private const string UNSUPPORTED_DEVICE_API_KEY = "NOT_YET_SUPPORTED";

	private const string SAVED_ANALYTICS_FILE_NAME = "saved_analytics.txt";
	private const string USER_CODE_FILE_NAME = "user_code.txt";
	private const string NAMESPACE = "Analytics";
	private static readonly MD5 MD5 = MD5.Create();
	
	private string _userCode = null;
	#endregion

	#region Construction
	// Private constructor for singleton
	private Omniata() { }
	#endregion

	#region Properties
	// Single instance
	public static Omniata Instance {
		// Created lazily with no locking, so it assumes the first access happens on one thread.
		get {
			if(instance == null) {
				instance = new Omniata();
			}
			return instance;
		}
	}

	/// <summary>
	/// Returns the Android key on every platform. The other platform key constants are not used in
	/// this class.
	/// </summary>
	public string Key {
		get {
			return ANDROID_API_KEY;				
		}
	}
	
	/// <summary>
	/// Created on first access and cached for the life of the instance. It is read from the user
	/// code file when that file holds non-blank text, and otherwise generated and saved there, so
	/// the code stays the same across launches.
	/// </summary>
	public string UserCode
	{
		get
		{
			if (_userCode == null)
			{
				//Read from a local file, or generate a new one if one doesn't exist yet
				String storeFilePath = IOUtil.GetLocalFilePath(USER_CODE_FILE_NAME, NAMESPACE);
				if(File.Exists(storeFilePath))
				{
					string userCode = IOUtil.ReadTextFile(storeFilePath);
					// Blank or whitespace-only file contents are treated as missing, so a new code
					// is generated and the file is overwritten.
					if(!String.IsNullOrEmpty(userCode) && userCode.Trim() != String.Empty)
					{
						_userCode = userCode.Trim();
						DBG.Log("Using analytics user code " + _userCode, DBG.LogSeverity.INFO, DBG.Category.Omniata);
					}
				}
				// Runs both when no file exists and when the file held only blank text.
				if (_userCode == null)
				{
					//Concat a bunch of random crap together to generate a unique user code
					byte[] dateBytes = BitConverter.GetBytes(DateTime.Now.ToBinary());
					byte[] tickCountBytes = BitConverter.GetBytes(Environment.TickCount);
					byte[] userNameBytes = Environment.UserName.ToBytes();
					byte[] machineNameBytes = Environment.MachineName.ToBytes();
					// The inputs are joined in a fixed order: date binary, tick count, user name
					// bytes, machine name bytes. Only the MD5 of the result is kept, so none of
					// these values can be read back from the code.
					byte[] bytes =
						new[] {dateBytes, tickCountBytes, userNameBytes, machineNameBytes}
							.SelectMany(b => b).ToArray();
					
					// The shared static MD5 instance is reused here. MD5 always gives 16 bytes,
					// which become a 32-character lowercase hex code, e.g. the bytes 0x0a 0xff
					// start "0aff".
					byte[] hash = MD5.ComputeHash(bytes);
					
					// convert byte array to hex string
					_userCode = string.Concat(hash.Select(b => b.ToString("x2")).ToArray());

					//save the new analytics code to a file
					IOUtil.WriteTextFile(storeFilePath, _userCode);
					DBG.Log("New analytics user code is " + _userCode, DBG.LogSeverity.INFO, DBG.Category.Omniata);
				}
			}
			return _userCode;
		}
	}
	#endregion

	#region Methods
	#region Interactions
	/// <summary>
	/// Sends up to max queued URLs in FIFO order; -1 means the whole queue. Each URL is dequeued
	/// before the request is made, so a failed send is only logged and the URL is not requeued.
	/// </summary>
	public void DispatchAnalyticsEvents(int max = -1)
	{
		if (m_eventURLs == null)
			return;
		int count = 0;
		if (max == -1)
		{
			max = m_eventURLs.Count;
		}
		// Clamping to the queue size keeps a negative or oversized max in range. A max of 0 still
		// sends one URL, because the count is checked only after the first send.
		max = Mathf.Clamp(max, 0, m_eventURLs.Count);
		while (m_eventURLs.Count > 0)
		{
			string eventURL = m_eventURLs.Dequeue();
			Main.GetInstance().GetServer().SendAnalyticsRequest(eventURL, OnEventDispatchSuccess, OnEventDispatchFailure);
			// Pre-increment means max = 3 sends exactly three URLs. With max = 0 the test 1 >= 0
			// stops the loop after one send.
			if (++count >= max)
				break;
		}
	}

	/// <summary>
	/// Serialize and store analytics events local to disk.
	/// </summary>
	public void Flush()
	{
		String storeFilePath = IOUtil.GetLocalFilePath(SAVED_ANALYTICS_FILE_NAME, NAMESPACE);
		List<String> urlList = new List<string>();
		// Copies the queue in dequeue order, so after a reload the events go out in the same
		// order.
		foreach(string url in m_eventURLs)
		{
			urlList.Add(url);
		}

		//convert queue to string via JSON
		string storeData = JsonFx.Json.JsonWriter.Serialize(urlList);
		IOUtil.WriteTextFile(storeFilePath, storeData);
	}

	/// <summary>
	/// Load analytics events from disk into analytics event queue.
	/// </summary>
	public void LoadAnalyticsEventsFromDisk()
	{
		String storeFilePath = IOUtil.GetLocalFilePath(SAVED_ANALYTICS_FILE_NAME, NAMESPACE);
		if(File.Exists(storeFilePath))
		{
			string data = IOUtil.ReadTextFile(storeFilePath);
			// The file is deleted before parsing. If the contents cannot be read as a string
			// array, they are lost after the warning is logged.
			File.Delete(storeFilePath);
			// An empty file, or the "[]" that Flush writes for an empty queue, is skipped without
			// parsing.
			if(!String.IsNullOrEmpty(data) && data.Trim() != "[]")
			{
				// Deserialize returns an untyped object. The "as" cast gives null for anything
				// that is not a string array, and that case goes to the warning branch.
				string[] urls = JsonFx.Json.JsonReader.Deserialize(data) as string[];
				if (urls != null)
				{
					foreach(string url in urls)
					{
						m_eventURLs.Enqueue(url);
					}
				}
				else
				{
					DBG.Log("Failed to read saved analytics events from disk!", DBG.LogSeverity.WARN, DBG.Category.Omniata);
				}
			}
		}
	}
	#endregion

	#region Events

	/// <summary>
	/// Adds the age and level of the player to any event's dictionaries 
	/// </summary>
	/// <param name="analyticsEvent">
	/// A <see cref="IAnalyticsCall"/>
	/// </param>
	/// <param name="pm">
	/// A <see cref="PlayerModel"/>
	/// </param>
	void AddStandardPlayerInfo(IAnalyticsCall analyticsEvent, PlayerModel pm)
	{
		// With a null player model the event is sent without age and level, and no error is
		// raised.
		if (pm != null)
		{
			analyticsEvent["age"] = pm.GetAge().ToString();
			analyticsEvent["level"] = pm.GetLevel().ToString();
		}
	}

	/// <summary>
	/// All currency and resource earning events should be recorded with this event.
	/// </summary>
	/// <param name="action">Action being evaluated in further detail</param>
	/// <param name="category">High level parent/child grouping</param>
	/// <param name="classification">Event specific grouping, linked to the Store item</param>
	/// <param name="currency">Currency earned</param>
	/// <param name="free_amount">Amount earned, not made with paid gold</param>
	/// <param name="base_amount">Base part of the amount earned</param>
	/// <param name="tech_amount">Part of the amount earned from technology</param>
	/// <param name="boost_amount">Part of the amount earned from boosts</param>
	/// <param name="objectName">Referencing the unit or building type</param>
	/// <param name="objectLevel">Current level of the object in question</param>
	/// <param name="paid_amount">Amount exclusively made up of paid gold</param>
	/// <param name="quantity">Number of units being earned</param>
	/// <param name="wallet_size">Amount of the currency the player holds</param>
	/// <param name="cap">Resource cap of the player</param>
	public void EarnEvent(string action, string category, string classification, TagEnum currency, int free_amount,
	                      int base_amount, int tech_amount, int boost_amount, string objectName, int objectLevel,
	                      int paid_amount, int quantity, int wallet_size, int cap)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_econ_earn");
		analyticsEvent["action"] = action;
		analyticsEvent["category"] = category;
		analyticsEvent["classification"] = classification;
		analyticsEvent["currency"] = Tag.GetStringFromTag(currency);
		analyticsEvent["free_amount"] = free_amount.ToString();
		analyticsEvent["base_amount"] = base_amount.ToString();
		analyticsEvent["tech_amount"] = tech_amount.ToString();
		analyticsEvent["boost_amount"] = boost_amount.ToString();
		analyticsEvent["object"] = objectName;
		analyticsEvent["object_level"] = objectLevel.ToString();
		analyticsEvent["paid_amount"] = paid_amount.ToString();
		analyticsEvent["quantity"] = quantity.ToString();
		// The total is the free and paid amounts only. The base, tech and boost parts are sent
		// separately and are not added in.
		analyticsEvent["total_amount"] = (free_amount + paid_amount).ToString();
		analyticsEvent["wallet_size"] = wallet_size.ToString();
		analyticsEvent["resource_cap"] = cap.ToString();
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		analyticsEvent.Send();
	}

	/// <summary>
	/// Used for logging progress through the FTUE funnel.
	/// </summary>
	/// <param name="ftue_step">Step reached in the funnel</param>
	public void FTUEEvent(string ftue_step)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_funnel_ftue");
		analyticsEvent["ftue_step"] = ftue_step;
		analyticsEvent.Send();
	}

	/// <summary>
	/// Locally: Collected on occurance of single player battle
	/// </summary>
	/// <param name="ts">user timestamp</param>
	public void PVEBattleEvent(double ts)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_battle_pve");
		BattleMgr bm = Main.GetInstance().battleMgr;
		CampaignMgr campaign = Main.GetInstance().campaignMgr;
		PlayerModel pm = Main.GetInstance().pm;
		analyticsEvent["campaign_name"] = campaign.GetCurrentCampaign().ToString();
		analyticsEvent["dot_name"] = bm.GetMapId();
		analyticsEvent["duration"] = bm.GetBattleTimer().ToString();
		analyticsEvent["food_available"] = bm.GetStartingFood().ToString();
		analyticsEvent["gold_available"] = bm.GetStartingGold().ToString();
		analyticsEvent["food"] = pm.GetResourceLooted(TagEnum.FOOD).ToString();
		analyticsEvent["gold"] = pm.GetResourceLooted(TagEnum.GOLD).ToString();
		analyticsEvent["stars"] = bm.GetVictoryCount().ToString();
		analyticsEvent["damage"] = bm.GetDamagePercent().ToString();
		analyticsEvent["attacker_age"] = bm.GetAttackerModel().GetAge().ToString();
		analyticsEvent["defender_age"] = bm.GetDefenderModel().GetAge().ToString();
		analyticsEvent["victory_time"] = bm.GetVictoryTime().ToString();
		analyticsEvent["attacker_cv"] = bm.GetAttackerCombatValue().ToString();
		analyticsEvent["defense_cv"] = bm.GetDefenderCombatValue().ToString();
		analyticsEvent["play_count"] = Main.GetInstance().campaignMgr.GetPlayCount(bm.GetMapId()).ToString();
		
		// If they won, then save what victory messages appeared for that battle.
		foreach(TagEnum victoryMessageTagEnum in bm.GetVictoryMessages())
		{
			// Each victory message becomes its own key set to "1", so the set of keys in the event
			// changes from battle to battle.
			analyticsEvent[Tag.GetStringFromTag(victoryMessageTagEnum)] = "1";
		}
		
		// Calculate the resources rewarded for winning...
		int enemyAge = bm.GetDefenderModel().GetAge();
		if (bm.GetFoodBonus())
		{
			analyticsEvent["bonus_food"] = GlobalVars.victoryFoodBonus(enemyAge).ToString();
		}
		if(bm.GetGoldBonus())
		{
			analyticsEvent["bonus_gold"] = GlobalVars.victoryGoldBonus(enemyAge).ToString();
		}
		if(bm.GetDefensiveBonus())
		{
			analyticsEvent["troops_returned"] = bm.GetTotalNumSurvivors().ToString();
		}
		
		analyticsEvent["battle_id"] = bm.GetBattleID();
		
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		
		// Overrides the timestamp with the one passed in by the caller instead of the time of
		// sending.
		analyticsEvent.SetOverride("ts", ts.ToString());

		// Locally stored event
		analyticsEvent.Send();
	}

	/// <summary>
	/// Locally: Collected on occurance of attacking another player event
	/// </summary>
	/// <param name="ts">user timestamp</param>
	public void PVPBattleEvent(double ts)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_battle_pvp");
		BattleMgr bm = Main.GetInstance().battleMgr;
		PlayerModel pm = Main.GetInstance().pm;
		int defenderID = bm.GetDefenderModel().id.id;
		string defenderIdString = defenderID.ToString();
		// A defender id of -1 is logged by name instead of by number.
		if( defenderID == -1 )
		{
			defenderIdString = bm.GetDefenderModel().id.name;
		}
		analyticsEvent["defender_id"] = defenderIdString;
		analyticsEvent["duration"] = bm.GetBattleTimer().ToString();
		analyticsEvent["food_available"] = bm.GetStartingFood().ToString();
		analyticsEvent["gold_available"] = bm.GetStartingGold().ToString();
		analyticsEvent["food"] = pm.GetResourceLooted(TagEnum.FOOD).ToString();
		analyticsEvent["gold"] = pm.GetResourceLooted(TagEnum.GOLD).ToString();
		analyticsEvent["stars"] = bm.GetVictoryCount().ToString();
		analyticsEvent["damage"] = bm.GetDamagePercent().ToString();
		analyticsEvent["attacker_age"] = bm.GetAttackerModel().GetAge().ToString();
		analyticsEvent["defender_age"] = bm.GetDefenderModel().GetAge().ToString();
		analyticsEvent["victory_time"] = bm.GetVictoryTime().ToString();
		analyticsEvent["attacker_cv"] = bm.GetAttackerCombatValue().ToString();
		analyticsEvent["defense_cv"] = bm.GetDefenderCombatValue().ToString();
		analyticsEvent["crowns_awarded"] = GlobalVars.GetDefenseReward(bm.GetTroopsKilled()).ToString();
		analyticsEvent["attacker_league_id"] = Main.GetInstance().pm.GetLeague().id.ToString();
		analyticsEvent["attacker_league_division"] = Main.GetInstance().pm.GetLeague().division.ToString();
		
		// If they won, then save what victory messages appeared for that battle.
		foreach(TagEnum victoryMessageTagEnum in bm.GetVictoryMessages())
		{
			analyticsEvent[Tag.GetStringFromTag(victoryMessageTagEnum)] = "1";
		}
		
		// Calculate the resources rewarded for winning...
		int enemyAge = bm.GetDefenderModel().GetAge();
		if (bm.GetFoodBonus())
		{
			analyticsEvent["bonus_food"] = GlobalVars.victoryFoodBonus(enemyAge).ToString();
		}
		if(bm.GetGoldBonus())
		{
			analyticsEvent["bonus_gold"] = GlobalVars.victoryGoldBonus(enemyAge).ToString();
		}
		if(bm.GetDefensiveBonus())
		{
			analyticsEvent["troops_returned"] = bm.GetTotalNumSurvivors().ToString();
		}
		
		int attackerTrophiesBefore = (int)Main.GetInstance().psm.rating;
		// A win, meaning at least one star, gains GetRatingPointsWin and a loss costs
		// GetRatingPointsLose. The defender gets the opposite change.
		int attackerTrophyChange = bm.GetVictoryCount() > 0 ? bm.GetRatingPointsWin() : -bm.GetRatingPointsLose();
		// Trophies are clamped at zero. Example: 10 before with a loss of 25 gives 0 after, not
		// -15.
		int attackerTrophiesAfter = Math.Max(0, attackerTrophiesBefore + attackerTrophyChange);
		analyticsEvent["attacker_trophies_before"] = attackerTrophiesBefore.ToString();
		analyticsEvent["attacker_trophies_after"] = attackerTrophiesAfter.ToString();
		// Defender trophies are sent only when the status model of the attacked player is present.
		if (bm.GetPlayerBeingAttackedStatusModel() != null)
		{
			int defenderTrophiesBefore = (int)bm.GetPlayerBeingAttackedStatusModel().rating;
			int defenderTrophyChange = bm.GetVictoryCount() > 0 ? -bm.GetRatingPointsWin() : bm.GetRatingPointsLose();
			int defenderTrophiesAfter = Math.Max(0, defenderTrophiesBefore + defenderTrophyChange);
			analyticsEvent["defender_trophies_before"] = defenderTrophiesBefore.ToString();
			analyticsEvent["defender_trophies_after"] = defenderTrophiesAfter.ToString();
		}
		
		analyticsEvent["battle_id"] = bm.GetBattleID();
		
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		
		analyticsEvent.SetOverride("ts", ts.ToString());

		analyticsEvent.Send();
	}

	/// <summary>
	/// Locally: Collected on occurance of battle stats
	/// </summary>
	/// <param name="ts">user timestamp</param>
	public void BattleStatsEvent(double ts)
	{
		BattleMgr bm = Main.GetInstance().battleMgr;
		PlayerModel pm = Main.GetInstance().pm;
		TroopMgr tm = Main.GetInstance().troopMgr;

		// Any battle state other than single-player attack is labelled pvp.
		string battleType = bm.GetBattleState() == Main.GamePlayState.Attack_Single_Player ? "pve" : "pvp";

		foreach (TagEnum tag in tm.GetCurrentTroops().Keys)
		{
			// Assumes every key in the current troops also has an entry in the brought troops. The
			// indexer throws if a key is missing. Troop types brought in zero count are skipped.
			int broughtCount = tm.GetBroughtTroops()[tag];
			if (broughtCount == 0)
			{
				continue;
			}
			IAnalyticsCall analyticsEvent = new OmniataCall("om_battle_stats");
			analyticsEvent["battle_id"] = bm.GetBattleID();
			analyticsEvent["battle_type"] = battleType;
			if (TroopConfig.Get(tag).type == TagEnum.general)
			{
				analyticsEvent["type"] = "general";
			}		
			else if (TroopConfig.Get(tag).type == TagEnum.mercenary)
			{
				analyticsEvent["type"] = "mercenary";
			}
			else
			{
				analyticsEvent["type"] = "troop";
			}
			analyticsEvent["name"] = Tag.GetStringFromTag(tag);
			analyticsEvent["level"] = pm.GetTroopLevel(tag).ToString();
			analyticsEvent["brought"] = broughtCount.ToString();
			analyticsEvent["used"] = tm.GetSpentTroop(tag).ToString();
			analyticsEvent["returned"] = bm.GetSurvivorCount(tag).ToString();
			analyticsEvent["damage_dealt"] = bm.GetTroopTotalDamage(tag).ToString();

			analyticsEvent.SetOverride("ts", ts.ToString());
			
			analyticsEvent.Send();
		}
		//WarTactics
		foreach (TagEnum tag in bm.GetSpellsBrought().Keys)
		{
			int broughtCount = bm.GetSpellsBrought()[tag];
			IAnalyticsCall analyticsEvent = new OmniataCall("om_battle_stats");
			analyticsEvent["battle_id"] = bm.GetBattleID();
			analyticsEvent["battle_type"] = battleType;
			analyticsEvent["type"] = "war_tactic";
			analyticsEvent["name"] = Tag.GetStringFromTag(tag);
			analyticsEvent["level"] = SpellMgr.instance.GetSpellLevel(tag).ToString();
			analyticsEvent["brought"] = broughtCount.ToString();
			analyticsEvent["used"] = bm.GetSpellUsed(tag).ToString();
			analyticsEvent["returned"] = "0";
			
			analyticsEvent.SetOverride("ts", ts.ToString());
			
			analyticsEvent.Send();
		}
		
		//DonatedTroops
		// Build dictionary that has total of each brought by type (levels of donated troops are ignored)
		Dictionary<TagEnum, int> troopTypesBroughtCount = new Dictionary<TagEnum, int>();
		// Donated troops are counted by type only. Example: three donated troops of one type at
		// different levels give one event with brought = 3.
		List<TroopModel> donatedTroops = Main.GetInstance().pm.GetDonatedTroops();
		if (donatedTroops != null)
		{
			foreach (TroopModel troop in donatedTroops)
			{
				if (!troopTypesBroughtCount.ContainsKey(troop.troopType))
				{
					troopTypesBroughtCount.Add(troop.troopType, 1);
				}
				else
				{
					troopTypesBroughtCount[troop.troopType]++;
				}
			}
		}
		
		// Only send logging if donated trop marker is present, otherwise they don't have ect donated trops in this battle.
		bool usedDonatedTroops = Main.GetInstance().tagQuery.GetOne(TagEnum.donated_troops_marker) != null;
		foreach (TagEnum type in troopTypesBroughtCount.Keys)
		{
			// Now the event dictionary
			IAnalyticsCall analyticsEvent = new OmniataCall("om_battle_stats");
			analyticsEvent["battle_id"] = bm.GetBattleID();
			analyticsEvent["battle_type"] = battleType;
			analyticsEvent["type"] = "donated_troop";
			analyticsEvent["name"] = Tag.GetStringFromTag(type);
			analyticsEvent["brought"] = troopTypesBroughtCount[type].ToString();
			// Without the donated troops marker, donated troops are reported as brought but not
			// used. With the marker, every donated troop is counted as used.
			analyticsEvent["used"] = (usedDonatedTroops ? troopTypesBroughtCount[type].ToString() : "0" );
			analyticsEvent["returned"] = "0";
			
			analyticsEvent.SetOverride("ts", ts.ToString());
			
			analyticsEvent.Send();
		}
	}
	
	/// <summary>
	/// Collected on occurance of a succesful defense out against another player
	/// </summary>
	/// <param name="ts">user timestamp</param>
	public void DefenderBattleStatsEvent(double ts)
	{
		// Aggregate the damage done by each building and trap for THIS battle only
		Dictionary<TagEnum, float> damageTagEnum = new Dictionary<TagEnum, float>();
		Dictionary<TagEnum, int> defenderCountTagEnum = new Dictionary<TagEnum, int>();
		// Only entities that dealt damage are counted, and damage and count are summed by entity
		// id across all entities of that id. Example: two towers of the same id dealing 40 and 60
		// give one event with damage 100 and quantity 2.
		foreach (EntityController building in Main.GetInstance().tagQuery.Get(TagEnum.building))
		{
			float damageDealt = building.GetTotalDamageDealt();
			if (damageDealt > 0)
			{
				// Save the damage dealt by this building, add it to existing entry if it exists
				if (!damageTagEnum.ContainsKey(building.entityId))
				{
					damageTagEnum.Add(building.entityId, damageDealt);
				}
				else
				{
					damageTagEnum[building.entityId] += damageDealt;
				}
				
				// Keep track of the number of each building, if there was damage output of that building
				if (!defenderCountTagEnum.ContainsKey(building.entityId))
				{
					defenderCountTagEnum.Add(building.entityId, 1);
				}
				else
				{
					defenderCountTagEnum[building.entityId]++;
				}
			}
		}
		
		// Repeat, accounting for traps
		foreach (EntityController trap in Main.GetInstance().tagQuery.Get(TagEnum.trap))
		{
			float damageDealt = trap.GetTotalDamageDealt();
			if (damageDealt > 0)
			{
				// Save the damage dealt by this trap, add it to existing entry if it exists
				if (!damageTagEnum.ContainsKey(trap.entityId))
				{
					damageTagEnum.Add(trap.entityId, damageDealt);
				}
				else
				{
					damageTagEnum[trap.entityId] += damageDealt;
				}
				
				// Keep track of the number of each trap, if there was damage output of that trap
				if (!defenderCountTagEnum.ContainsKey(trap.entityId))
				{
					defenderCountTagEnum.Add(trap.entityId, 1);
				}
				else
				{
					defenderCountTagEnum[trap.entityId]++;
				}
			}
		}

		BattleMgr bm = Main.GetInstance().battleMgr;
		
		// Take all the aggregated damage totals and log each building or trap's damage output
		foreach (TagEnum type in  damageTagEnum.Keys)
		{
			IAnalyticsCall analyticsEvent = new OmniataCall("om_battle_defense_stats");
			analyticsEvent["battle_id"] = bm.GetBattleID();
			analyticsEvent["name"] = Tag.GetStringFromTag(type);
			analyticsEvent["damage_dealt"] = damageTagEnum[type].ToString();
			analyticsEvent["quantity"] = defenderCountTagEnum[type].ToString();
			analyticsEvent["attacker_uid"] = bm.GetAttackerModel().id.id.ToString();
			// These events are attributed to the defender's uid, not to the local player.
			analyticsEvent.SetOverride("uid", bm.GetDefenderModel().id.id.ToString());
			
			analyticsEvent.SetOverride("ts", ts.ToString());

			analyticsEvent.Send();
		}
	}
	
	/// <summary>
	/// Locally: Collected when joining a new alliance
	/// </summary>
	/// <param name="alliance_id">Alliance identifier</param>
	/// <param name="clean_language">Whether or not the alliance enforces clean language</param>
	/// <param name="description">Alliance description</param>
	/// <param name="invite_rules">Who can accept invites</param>
	/// <param name="language">Language spoken within the alliance</param>
	/// <param name="min_trophies">Minimum number of trophies (rating points) to request to join this alliance</param>
	/// <param name="name">Name of the alliance</param>
	/// <param name="rank">Rank of the alliance</param>
	/// <param name="member_count">Number of members of the alliance</param>
	public void AllianceEvent(int alliance_id, bool clean_language, string description, string invite_rules, string language, string min_trophies, string name, int rank, int member_count)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_alliance");
		analyticsEvent["alliance_id"] = alliance_id.ToString();
		analyticsEvent["clean_language_only"] = clean_language.ToString();
		analyticsEvent["description"] = description;
		analyticsEvent["invite_rules"] = invite_rules;
		analyticsEvent["language_spoken"] = language;
		analyticsEvent["minimum_trophies"] = min_trophies.ToString();
		analyticsEvent["name"] = name;
		analyticsEvent["rank"] = rank.ToString();
		analyticsEvent["member_count"] = member_count.ToString();
		
		analyticsEvent.Send();
	}

	/// <summary>
	/// Locally: Collected after any successful Social Network log in flow
	/// </summary>
	/// <param name="network">The name of the network being logged into</param>
	/// <param name="network_uid">Unique identifier of the network</param>
	/// <param name="name">(Optional) name of the player</param>
	/// <param name="email">(Optional) email for the player</param>
	/// <param name="gender">(Optional) gender of the player</param>
	public void NetworkEvent(string network, string network_uid, string name, string email, string gender)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_user_network");
		analyticsEvent["network"] = network;
		analyticsEvent["network_uid"] = network_uid;
		analyticsEvent["name"] = name;
		analyticsEvent["email"] = email;
		analyticsEvent["gender"] = gender;
		
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		
		analyticsEvent.Send();
	}

	/// <summary>
	/// Locally: Collected just before a payment succeeds in order to log the revenue that is about to be recorded
	/// </summary>
	/// <param name="crown_wallet_size">Amount of crowns the user currently has</param>
	/// <param name="currency_code">Currency code of the transaction</param>
	/// <param name="name">Name of the personalized store offer</param>
	/// <param name="sale_id">Database id of the personalized store offer</param>
	/// <param name="sku">SKU of the personalized store offer</param>
	/// <param name="total">Amount of money spent in Local Currency</param>
	/// <param name="crowns_purchased">Amount of crowns the user is about to receive from the transaction</param>
	/// <param name="transaction_id">Identifier of the transaction for preventing fraudulent and duplicate events</param>
	public void RevenueEvent(int crown_wallet_size, string currency_code, string name, int sale_id, TagEnum sku, double total, int crowns_purchased, string transaction_id)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_revenue");
		analyticsEvent["crown_wallet_size"] = crown_wallet_size.ToString();
		analyticsEvent["currency_code"] = currency_code;
		analyticsEvent["name"] = name;
		analyticsEvent["sale_id"] = sale_id.ToString();
		analyticsEvent["sku"] = Tag.GetStringFromTag(sku);
		analyticsEvent["total"] = total.ToString();
		analyticsEvent["crowns_purchased"] = crowns_purchased.ToString();
		analyticsEvent["transaction_id"] = transaction_id;
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		analyticsEvent.Send();
	}
	
	/// <summary>
	/// <para>Locally: Collected on any and all spending in game event for currency and resources.</para>
	/// </summary>
	/// <param name="action">Action being evaluated in further detail.</param>
	/// <param name="category">High level parent/child grouping.</param>
	/// <param name="classification">Event specific grouping, linked to the Store item. Valid values: references storeitems:event_key</param>
	/// <param name="currency">Currency spent. Valid values: food, gold, gems</param>
	/// <param name="cost">Total number of currency spent; split into free and paid amounts before sending</param>
	/// <param name="objectName">Referencing the unit or building type</param>
	/// <param name="objectLevel">Current level of the object in question</param>
	/// <param name="quantity">Number of units being spent</param>
	/// <param name="wallet_size">Amount of the currency the player holds</param>
	/// <param name="cap">Resource cap of the player</param>
	/// <param name="alternatePlayer">(Optional) player the event is recorded for instead of the current one</param>
	public void SpendEvent(string action, string category, string classification, 
	                       TagEnum currency, int cost, string objectName, int objectLevel, int quantity, 
	                       int wallet_size, int cap, PlayerModel alternatePlayer = null)
	{
		int free_amount = cost;
		int paid_amount = 0;
		// Only gems are split into paid and free parts. Every other currency counts the whole cost
		// as free.
		if (currency == TagEnum.GEMS)
		{
			// Use paid gems for this transaction only if the player has them.
			int PG = Main.GetInstance().pm.GetTotalStat(TagEnum.PAID_GEMS);
			// Paid gems are used first, up to what the current player holds. Example: cost 50 with
			// 30 paid gems gives paid 30 and free 20; cost 50 with 80 paid gems gives paid 50 and
			// free 0.
			paid_amount = Math.Min(cost, PG);
			//Free gems is the remainder of what has already been spent out of paid,
			//That has not been used to purchase.
			free_amount = cost - paid_amount;
		}
		IAnalyticsCall analyticsEvent = new OmniataCall("om_econ_spend");
		analyticsEvent["action"] = action;
		analyticsEvent["available_citizens"] = Main.GetInstance().citizenManager.GetNumCitizensAvailable().ToString();
		analyticsEvent["category"] = category;
		analyticsEvent["classification"] = classification;
		analyticsEvent["currency"] = Tag.GetStringFromTag(currency);
		analyticsEvent["free_amount"] = free_amount.ToString();
		analyticsEvent["object"] = objectName;
		analyticsEvent["object_level"] = objectLevel.ToString();
		analyticsEvent["om_event_type"] = "om_econ_spend";
		analyticsEvent["paid_amount"] = paid_amount.ToString();
		analyticsEvent["quantity"] = quantity.ToString();		
		// Always equal to cost, since free_amount is cost minus paid_amount.
		analyticsEvent["total_amount"] = (free_amount+paid_amount).ToString();
		analyticsEvent["wallet_size"] = wallet_size.ToString();
		analyticsEvent["resource_cap"] = cap.ToString();
		// When an alternate player is given, the uid and user_code overrides attribute the event
		// to that player instead of the local one, and the age and level are also taken from that
		// player.
		if( alternatePlayer != null )
		{
			analyticsEvent.SetOverride("uid", alternatePlayer.id.id.ToString());
			analyticsEvent.SetOverride("user_code", "alternate_player");
			AddStandardPlayerInfo(analyticsEvent, alternatePlayer);
		}
		else
		{
			AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		}
		analyticsEvent.Send();
	}

	/// <summary>
	/// Locally: Collected when the shield is changed and when a battle is completed
	/// </summary>
	/// <param name="state">Current state of the shield (will have the shield, reset into being a warrior, or shield was broken)</param>
	/// <param name="action">Action being performed (acquired, reset, broken)</param>
	/// <param name="duration">if the shield was acquired, this value represents the amount of time the shield will belong to the player</param>
	public void ShieldEvent(string state, string action, double duration, PlayerModel alternatePlayer = null)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_shield");
		analyticsEvent["state"] = state;
		analyticsEvent["action"] = action;
		analyticsEvent["duration"] = duration.ToString();
		if( alternatePlayer != null )
		{
			analyticsEvent.SetOverride("uid", alternatePlayer.id.id.ToString());
			analyticsEvent.SetOverride("user_code", "alternate_player");
			AddStandardPlayerInfo(analyticsEvent, alternatePlayer);
		}
		else
		{
			AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		}
		analyticsEvent.Send();
	}
	
	public void MemoryEvent(string device, int total_pages, int free_pages)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_memory_error");
		analyticsEvent["device"] = device;
		analyticsEvent["total_pages"] = total_pages.ToString();
		analyticsEvent["free_pages"] = free_pages.ToString();
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		// Sent at once instead of queued, presumably so the event still gets out even if the app
		// exits before the queue is dispatched.
		analyticsEvent.Send(true);
	}
	
	public void UidAssignedEvent()
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_uid");
		analyticsEvent.Send(true);
	}
	
	public void UserEvent(TagEnum eventType)
	{
		PlayerModel playerModel = Main.GetInstance().pm;
		IAnalyticsCall analyticsEvent = new OmniataCall("om_user");
		
		//Android device ID
		analyticsEvent["device_id"] = SocialNetworkMgr.instance.GetAndroidPlayerId();
		
		// Only the fields for the given event type are added; other event types send just the
		// device id and player info.
		if (eventType == TagEnum.event_capchange)
		{
			analyticsEvent["food_cap"] = playerModel.GetTotalMaxStat(TagEnum.FOOD).ToString();
			analyticsEvent["gold_cap"] = playerModel.GetTotalMaxStat(TagEnum.GOLD).ToString();
		}
		if (eventType == TagEnum.event_nation)
		{
			analyticsEvent["nation"] = playerModel.GetDesiredNation().ToString();
		}
		if (eventType == TagEnum.change_language)
		{
			analyticsEvent["app_store"] = Main.APP_STORE;
			analyticsEvent["language"] = LocMgr.instance.Language;
		}
		if (eventType == TagEnum.event_nameplayer)
		{
			analyticsEvent["name"] = playerModel.id.name;
		}
		
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		
		analyticsEvent.Send();
	}
	
	/// <summary>
	/// 
	/// Locally: Variation of the 'earn' event created, to enable a more generic gifting event
	/// 
	///  Gift is represented with an 'earn' event type in analytics, with the action 'grant'.
	///  The variations between this and an earn event are:
	///  1) category is 'admin'; golds, foods and gems are always given through admin
	///  2) classification and object are blank
	/// </summary>
	/// <param name="currency">
	/// A <see cref="TagEnum"/>
	/// </param>
	/// <param name="free_amount">
	/// A <see cref="System.Int32"/>
	/// </param>
	/// <param name="wallet_size">
	/// A <see cref="System.Int32"/>
	/// </param>
	public void GiftEvent(TagEnum currency, int free_amount, int wallet_size)
	{
		// A gift is recorded as an earn event with action "grant" and category "admin", with the
		// paid amount, the breakdown parts and the cap all set to zero.
		this.EarnEvent ("grant", "admin", string.Empty, currency, free_amount, 0, 0, 0, string.Empty, 0, 0, 0, wallet_size, 0);
	}

	/// <summary>
	/// Local collection of battle load speed and performance.
	/// </summary>
	/// <param name="step">
	/// What stage this event corresponds to when loading a battle.  Valid inputs:
	/// 0. Start  Log this event as soon as the battle manager initializes
	/// 1. Terrain load
	/// 2. Entities load  <-- This is when the base has been loaded, each entity is send as an event
	/// 3. troops loaded
	/// 4. Backend begin.  Begins once backend has received the request from the front end.
	/// 5. BackendEnd.  Ends when server has sent a response to client.
	/// 6. First Local.  Ends when client has receieved its result from the queue.
	/// 7. All Local.  When all resources required locally are ready and loaded
	/// 8. Post war tactics.  If we are using war tactics, this is when their affects are ready
	/// 9. Sound Set.  Ends when the last sound has been loaded
	/// 10.Overall.  Encompases the entire time taken, find difference between start and overall to get entire duration.
	/// </param>
	/// <param name="elapsed_time">
	/// Time elapsed for this stage of loading.
	/// Valid inputs:
	/// Ideally we would log the time elapsed as the game has been running in a double.
	/// Otherwise, we can log the time of day, either way, we can use log to calculate the amount of time taken between events.
	/// </param>
	/// <param name="defender_uid">
	/// The defender in this battle.. no point to have this, because it's really only available in PVP and
	/// PVE is always assumed to be 16 or whatever.
	/// </param>
	public void BattleLoadEvent(string step, string elapsed_time, string defender_uid, int sequence = -1)
	{
		IAnalyticsCall analyticsEvent = new OmniataCall("om_battle_load");
		analyticsEvent["step"] = step;
		analyticsEvent["elapsed_time"] = elapsed_time;
		analyticsEvent["defender_uid"] = defender_uid;
		// The default of -1 leaves the sequence field out of the event.
		if( sequence != -1 )
		{
			analyticsEvent["sequence"] = sequence.ToString();
		}
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		analyticsEvent.Send();
	}

	/// <summary>
	/// Packet that is sent when a player attacks another player.
	/// </summary>
	/// <param name="step">The step in the battle where the packet is currently being sent.  Valid inputs:
	/// 0. Attack found.  This is when we have found there are attackable targets.  This event is when the player has pressed the attack button and will be assigned a new defender.
	/// 1. attack choice:  The player starts the course of attacking another player.  This is after they have solved for who they are attacking.
	/// 2. Defender loaded.  Once the game retreives the defender model, on the pre battle screen.
	/// 3. Attack confirm: Player presses the attack button on the confirm screen
	/// 4. Backend Start:  when sent from the server, when the server starts building the JSON result.
	/// 5. Backend Finish:  when sent from the server, when the server has finished.
	/// 6. Defender still Attackable:  As battle is started, an additional backend check is made to see if the player is still attackable.
	/// 7. Battle start:  Player enters the battle scene.
	/// </param>
	/// <param name="defenderId"></param>
	public void BattleFunnelPvpEvent(string step, int defenderId)
	{
		BattleMgr bm = Main.GetInstance().battleMgr;
		if( bm == null ) return; // I'm not sure why battleMgr is null but that was the cause of a crash. Bailing early should be a safe solution
		PlayerStatusModel attackerStatusModel = Main.GetInstance().psm;
		PlayerStatusModel defenderStatusModel = bm.GetPlayerBeingAttackedStatusModel();
		PlayerModel defender = bm.GetDefenderModel();
		// The event is skipped entirely if either status model or the defender model is missing.
		if ( attackerStatusModel == null || defenderStatusModel == null || defender == null) return;
		int attackerTrophies = (int)attackerStatusModel.rating;
		int defenderTrophies = (int)defenderStatusModel.rating;
		int defenderGold = bm.GetResource(TagEnum.GOLD);
		int defenderFood = bm.GetResource(TagEnum.FOOD);
		int defenderAge = defender.GetAge();
		
		IAnalyticsCall analyticsEvent = new OmniataCall("om_battle_funnel_pvp");
		analyticsEvent["step"] = step;
		analyticsEvent["attacker_trophies"] = attackerTrophies.ToString();
		analyticsEvent["defender_trophies"] = defenderTrophies.ToString();
		analyticsEvent["defender_gold"] = defenderGold.ToString();
		analyticsEvent["defender_food"] = defenderFood.ToString();
		analyticsEvent["defender_age"] = defenderAge.ToString();
		analyticsEvent["defender_id"] = defenderId.ToString();
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		analyticsEvent.Send();
	}
	
	/// <summary>
	/// Packet that is sent when a player attacks a single player campaign map.
	/// </summary>
	public void BattleFunnelPveEvent(string step, string name = "")
	{
		BattleMgr bm = Main.GetInstance().battleMgr;
		if( bm == null ) return; // I'm not sure why battleMgr is null but that was the cause of a crash. Bailing early should be a safe solution
		PlayerStatusModel attackerStatusModel = Main.GetInstance().psm;
		// The event is skipped entirely if the attacker status model is missing.
		if ( attackerStatusModel == null ) return;
		int attackerTrophies = (int)attackerStatusModel.rating;
		int defenderGold = bm.GetResource(TagEnum.GOLD);
		int defenderFood = bm.GetResource(TagEnum.FOOD);
		string campaignName = bm.GetMapId();
		
		IAnalyticsCall analyticsEvent = new OmniataCall("om_battle_funnel_pve");
		analyticsEvent["step"] = step;
		analyticsEvent["attacker_trophies"] = attackerTrophies.ToString();
		analyticsEvent["defender_gold"] = defenderGold.ToString();
		analyticsEvent["defender_food"] = defenderFood.ToString();
		analyticsEvent["dot_name"] = campaignName;
		analyticsEvent["name"] = name;
		AddStandardPlayerInfo(analyticsEvent, Main.GetInstance().pm);
		analyticsEvent.Send();
	}
	#endregion
	
	#region IAnalyticsPlatform interface implementation
	public string GetAPIKey()
	{
		return this.Key;
	}

	public void EnqueueCall(IAnalyticsCall analyticsEvent)
	{
		// Events raised while in replay state are dropped and never queued.
		if(Main.GetInstance().State != Main.GamePlayState.Replay)
		{
			// Each event is converted to its URL when it is queued, so later changes to the call
			// object do not affect the URL that is sent.
			string url = analyticsEvent.ToURLString(AnalyticsEventType.Device);
			m_eventURLs.Enqueue(url);
			PrintEvent(analyticsEvent);
		}
	}
	
	public void SendCallImmediately(IAnalyticsCall analyticsEvent)
	{	
		//SEND OMNIATA EVENT
		string url = analyticsEvent.ToURLString(AnalyticsEventType.Device);
		// Sends without queueing. These URLs are never written by Flush, so a failed send is only
		// logged and not retried.
		Main.GetInstance().GetServer().SendAnalyticsRequest(url, OnEventDispatchSuccess, OnEventDispatchFailure);
		PrintEvent(analyticsEvent);
	}
	#endregion
	#region private methods
	private void PrintEvent(IAnalyticsCall analyticsEvent)
	{
	}
	
	private static void OnEventDispatchSuccess(string response)
	{
	}
	
	private static void OnEventDispatchFailure(string error)
	{
		DBG.Log(error, DBG.LogSeverity.ERROR, DBG.Category.Server);
	}
	#endregion
	#endregion
}
