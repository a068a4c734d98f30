/*
 * Holds one player's persistent and per-battle state and moves it between memory, the server and
 * the UI. Most numeric state lives in a StatsHelper. Gold and food are the exception: GetTotalStat
 * and GetTotalMaxStat add them up from storage entities while at peaceful home, and from a
 * snapshot taken by GatherHomeResourcesForBattle while away. During a battle, looting and
 * consumption build up in battleConsumptionHistory, and ProcessBattleConsumptionHistory applies
 * them back at home. LoadData resets everything before reading a saved dictionary, GetSaveData
 * refuses to run until that has happened, and chat, troop-request and donation methods call the
 * server with callbacks that update the chat window.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Cyletix.Chat;

using JsonFx.Json;


/// <summary>
/// An instance may be the main player held in Main.GetInstance().pm or another player, such as a
/// battle defender; several methods compare this with pm and only do UI, level-up or social work
/// for the main player.
/// </summary>
public class PlayerModel
{
	// Stat key names
	public const string ATTRIB_NATION = "nation";
	/// <summary>
	/// GetDesiredNation does not read this value. HasSelectedDesiredNation only checks whether the
	/// key is present.
	/// </summary>
	public const string ATTRIB_DESIRED_NATION = "desired_nation";

	/// <summary>
	/// The alliance id is kept as a string; PlayerModelReset writes "-1", and GetClanId parses it
	/// with -1 meaning no alliance.
	/// </summary>
	public const string ATTRIB_ALLIANCE_ID = "clanId";

	/// <summary>
	/// SetAllianceNameAndCrest and LoadAlliance write under these two keys, and the crest getters
	/// read their value back with int.Parse, so a saved value under the crest key must stay
	/// numeric.
	/// </summary>
	public const string ATTRIB_ALLIANCE_NAME = "allianceCrest";
	public const string ATTRIB_ALLIANCE_CREST = "allianceName";

	public const string ATTRIB_RAIL = "rail";
	public const string ATTRIB_RAIL_POSITION = "rail_child";
	/// <summary>
	/// These three time keys are filled from the double fields by GetSaveData and read back with
	/// Util.ParseSavedDouble in LoadData.
	/// </summary>
	public const string ATTRIB_LAST_MESSAGE_SEEN_TIME = "ATTRIB_LAST_MESSAGE_SEEN_TIME";
	public const string ATTRIB_LAST_MAIL_SEEN_TIME = "ATTRIB_LAST_MAIL_SEEN_TIME";
	/// <summary>
	/// PlayerModelReset sets this key to "treasure", so it is present after a reset even if the
	/// save lacks it.
	/// </summary>
	public const string ATTRIB_CURRENT_STORE_TAB = "current_store_tab";
	public const string ATTRIB_LAST_TROOP_REQUEST_TIME = "lastTroopRequestTime";

	/// <summary>
	/// Dispatched by eventMgr after SimAdd, SimSubtract, CheckForLuckyMarble and SaveTreatyTimes
	/// change state.
	/// </summary>
	public const string EVENT_DIRTY = "dirty";

	public const string ROAD_LEVEL = "road_level";

	// Constants and Flags ====================================================
	public const int MAX_TOWN_HALL = 1;
	/// <summary>
	/// FulfillEntitySpeedupRequest compares this with a difference of Main.getTime values, so it
	/// uses the same time unit.
	/// </summary>
	private const int MESSAGE_COOLDOWN = 3;
	/// <summary>
	/// These three values are shared by the crown and server-deal coefficient sets below; a value
	/// stored with one set must be read with the same set.
	/// </summary>
	private const int FAKE_RANDOM = 123456789;
	private const uint SERVER_XOR1 = 0xA2F4B3D6;
	private const uint SERVER_XOR2 = 0xE9D6B3A5;
	/// <summary>
	/// The constructor uses these three values to build m_totalXPForLevel, and GetLevel and
	/// PlayerIsMaxLevel loop up to MAX_LEVEL.
	/// </summary>
	public static int MAX_LEVEL = 199;
	public static int XP_DELTA_PER_LEVEL = 100;
	public static int STACKING_XP_DELTA_PER_LEVEL = 5;

	/// <summary>
	/// String attributes such as nation, age, alliance id and saved times; GetSaveData and LoadData
	/// persist them as one block.
	/// </summary>
	public SimpleAttribs attribs;
	public EventMgr eventMgr;

	/// <summary>
	/// Returns the live dictionary rather than a copy; values are encoded with
	/// SpellMgr.spellCountCoefficients and must be read with them.
	/// </summary>
	public Dictionary<TagEnum, FuzzedInt> SpellInventory
	{
		get { return m_spellInventory; }
	}

	/// <summary>
	/// The live level dictionary; values use SpellMgr.spellLevelCoefficients, and LoadSpellData
	/// clamps them to each spell's configured maximum.
	/// </summary>
	public Dictionary<TagEnum, FuzzedInt> SpellLevels
	{
		get { return m_spellLevels; }
	}
	
	/// <summary>
	/// The level whose rewards have been granted. UpdatePlayerLevel compares the XP-derived level
	/// with this, and only DoPlayerLevelUpRewards raises it.
	/// </summary>
	public int m_playerLevel;
	/// <summary>
	/// Counts defenses for AnyDefenseNotificationActive; it is not saved.
	/// </summary>
	public int m_defenseCount;

	/// <summary>
	/// Main stat store. Every stat that is not computed from entities or snapshots lives here.
	/// </summary>
	StatsHelper m_stats;
	/// <summary>
	/// A separate store for lifetime quest counters, reset and saved on its own;
	/// m_lifetimeQuestStatResetPoints holds the values it resets back to.
	/// </summary>
	StatsHelper m_lifetimeQuestStats;
	/// <summary>
	/// Boost counts encoded with BoostHelper.boostInventoryCoefficients; RemoveBoost deletes an
	/// entry once it drops below 1.
	/// </summary>
	Dictionary<TagEnum, FuzzedInt> m_boostInventory = new Dictionary<TagEnum, FuzzedInt>();
	/// <summary>
	/// Cumulative XP needed to reach each level, filled once in the constructor for levels 1 to
	/// MAX_LEVEL - 1.
	/// </summary>
	Dictionary<int, int> m_totalXPForLevel;
	/// <summary>
	/// Stash counts by type string, then by level; entries can stay at zero after RemoveFromStash.
	/// </summary>
	Dictionary<string, Dictionary<int, int>> m_stash;
	Dictionary<TagEnum, MarbleBag> m_marbleBags;

	public BattleConsumptionHistory battleConsumptionHistory;		// Troops, special offensive units and resources that player lost/gained this battle
	/// <summary>
	/// Raw loot for the current battle, before the stealing bonus is applied;
	/// GatherHomeResourcesForBattle zeroes these, and unlike battleConsumptionHistory they are also
	/// updated during replays.
	/// </summary>
	int m_goldLooted = 0;
	int m_foodLooted = 0;
	/// <summary>
	/// Trade goods looted this battle; uses TagEnumComparer like the other tag-keyed dictionaries.
	/// </summary>
	Dictionary<TagEnum, int> m_tradeGoodsLooted;
	/// <summary>
	/// Used to encode and decode m_serverCrowns, which GetTotalStat adds to GEMS.
	/// </summary>
	static FuzzingCoefficients serverCrownCoefficients = new FuzzingCoefficients() {
		random = FAKE_RANDOM,
		xor1 = SERVER_XOR1,
		xor2 = SERVER_XOR2,
	};
	
	/// <summary>
	/// Used for the m_serverDeals values that SetServerStats creates and GetTotalStat reads.
	/// </summary>
	static FuzzingCoefficients serverStarterCoefficients = new FuzzingCoefficients() {
		random = FAKE_RANDOM,
		xor1 = SERVER_XOR1,
		xor2 = SERVER_XOR2,
	};
	
	/// <summary>
	/// Unseen history and notification counters; GetSaveData saves them and LoadData restores them.
	/// </summary>
	int m_unseenDefenseHistories = 0;
	int m_unseenAttackHistories = 0;
	int m_unseenBattleNotifs = 0;
	
	/// <summary>
	/// Lookup of registered entities by uniqueId, filled by RegisterObject and used to apply
	/// alliance speedups.
	/// </summary>
	Dictionary<int, EntityController> m_objectsByUniqueId;

	/// <summary>
	/// Time of the last accepted speedup fulfillment, which gates FulfillEntitySpeedupRequest by
	/// MESSAGE_COOLDOWN.
	/// </summary>
	double m_lastSpeedupRequestFulfilledTime = 0;

	//Alliance state
	private Clan2 m_alliance;

    private AllianceRank m_allianceRank;

	/// <summary>
	/// Toll collection times encoded with TollMgr.roadTimeCoefficients, saved as doubles.
	/// </summary>
	List<FuzzedLong> m_tollCollectTimes;

	Dictionary<TagEnum, FuzzedInt> m_spellInventory;
	Dictionary<TagEnum, FuzzedInt> m_spellLevels;

	/// <summary>
	/// Saved and loaded as a plain double.
	/// </summary>
	double m_leagueBoatLastSpawnTime = 0;
	LeagueObj m_league;
	PlayerInfoData m_pid;
	/// <summary>
	/// Stays null until StoreAttackBlessings runs; GetAttackBlessings hides that by returning an
	/// empty list.
	/// </summary>
	List<TagEnum> m_attackBlessings;
	/// <summary>
	/// Server-side crown count; GetTotalStat adds it on top of stored GEMS.
	/// </summary>
	FuzzedInt m_serverCrowns;
	/// <summary>
	/// Server special-deal values keyed by each deal config's killStat; GetTotalStat uses them only
	/// as a fallback when the stat's own total is below 1.
	/// </summary>
	Dictionary<TagEnum, FuzzedInt> m_serverDeals;

	/// <summary>
	/// Holds the two kinds of fulfillment that UpdateChat parses from one server reply, so troop
	/// donations and speedups can be applied in separate passes.
	/// </summary>
	public class FulfillmentLists {

		public List<TroopRequestFulfillmentModel> troopFulfillments;
		public List<EntitySpeedUpFulfillmentModel> speedFulfillments;

	}

	
	PlayerID m_id;
	/// <summary>
	/// Snapshot of storage caps and contents taken by GatherHomeResourcesForBattle; GetTotalMaxStat
	/// and GetTotalStat read these instead of storage entities when not at peaceful home.
	/// </summary>
	int m_maxGoldStorageAtHome = 0;
	int m_maxFoodStorageAtHome = 0;
	
	int m_goldInStoragesAtHome = 0;
	int m_foodInStoragesAtHome = 0;
	
	/// <summary>
	/// Persisted copies of the seen times, kept in attribs at save time.
	/// </summary>
	double m_lastMessageSeenTime = 0;
	double m_lastMailSeenTime = 0;
	
	/// <summary>
	/// Donated troops captured before leaving home; stays null until GatherHomeResourcesForBattle
	/// first runs.
	/// </summary>
	List<TroopModel> m_donatedTroopsAtHome;
	/// <summary>
	/// Chat polling cursor, separate from m_lastMessageSeenTime: the chat callbacks advance it, but
	/// GetSaveData does not write it.
	/// </summary>
	double lastMessageSeenTime;
	
	/// <summary>
	/// Set by LoadData and cleared by PlayerModelReset; GetSaveData throws while it is false.
	/// </summary>
	bool m_loadComplete = false;

	/// <summary>
	/// Drives the troop-request cooldown and the search for an existing request to bump; saved
	/// through attribs.
	/// </summary>
	double m_lastTroopRequestTime;

	/// <summary>
	/// The running chat coroutine, kept so StopChatUpdates can stop exactly that instance.
	/// </summary>
	IEnumerator m_chatUpdateLoop;
	
	Dictionary<string, List<EntityController>> m_sortedStores;
	
	/// <summary>
	/// Per-stat values that ResetLifetimeQuestStat restores into m_lifetimeQuestStats;
	/// UpdateLifetimeQuestResetPoint accumulates them.
	/// </summary>
	Dictionary<TagEnum, int> m_lifetimeQuestStatResetPoints;

	public PlayerID id
	{
		set
		{
			m_id = value;
		}
		get
		{
			return m_id;
		}
	}

	public PlayerID GetPlayerID()
	{
		return m_id;
	}

	public Clan2 Alliance
	{
		set
		{
			this.m_alliance = value;
		}

		get
		{
			return this.m_alliance;
		}
	}

	/// <summary>
	/// The first call stores the current time as the start time, so it returns about 0. The start
	/// time goes through an int stat, so any fraction of the time is dropped.
	/// </summary>
	public double GetTotalTimePlayed()
	{
		if (GetInitialStartTime() == 0)
		{
			this.SetInitialStartTime(Main.getTime());	
		}

		return Main.getTime() - GetInitialStartTime();
	}

	/// <summary>
	/// Overwrites the crown count on every call. Deal values are matched by array position: index 0
	/// uses SpecialDealConfig 1, index 1 uses config 2, and so on; a missing config is logged and
	/// skipped, but the id still advances.
	/// </summary>
	public void SetServerStats(int serverCrowns, int [] serverDeals)
	{
		m_serverCrowns.Set(ref serverCrownCoefficients, serverCrowns);

		// With a null array the previous deals stay in place; only a non-null array replaces them.
		if ( null != serverDeals )
		{
			m_serverDeals.Clear();

			int specialDealID = 1;
			foreach ( int serverDeal in serverDeals )
			{
				SpecialDealConfig specialDealConfig = SpecialDealConfig.Get( specialDealID );

				if ( null != specialDealConfig )
				{
					// Dictionary.Add throws if two deal configs share the same killStat.
					m_serverDeals.Add(specialDealConfig.killStat, FuzzedInt.Create(ref serverStarterCoefficients, serverDeal));
				}
				else
				{
					DBG.Log("Special deal config does not exist: " + specialDealID, DBG.LogSeverity.ERROR );
				}

				++specialDealID;
			}
		}
	}
	
	/// <summary>
	/// Applies the recorded battle results to this model once the player is back home. It adds loot
	/// and bonuses, charges the find-next-match cost, adds trade goods up to the collectibles cap
	/// and league rewards, sends analytics, and finally resets the history. The check against the
	/// main player only logs; processing continues either way.
	/// </summary>
	public void ProcessBattleConsumptionHistory()
	{
		if (Main.GetInstance().pm != this)
		{
			DBG.Log ("Trying to process battle consumption history of another player", DBG.LogSeverity.SEVERE);
		}

		// Donated troops used while away could not be cleared from the town hall at that time, so
		// the flag set by ClearDonatedTroops is honoured here.
		if (battleConsumptionHistory.donatedTroopsConsumed)
		{
			ClearDonatedTroops();
		}

		// These are read into locals first because battleConsumptionHistory.Reset() at the end
		// clears them, and the bonus additions below must not change the stored history.
		int foodLooted = this.battleConsumptionHistory.foodLooted;
		int goldLooted = this.battleConsumptionHistory.goldLooted;
		Dictionary<string, object> tradeGoodsLooted = this.battleConsumptionHistory.tradeGoodsLooted;
		int defenderAge = this.battleConsumptionHistory.defenderAge;

		// Victory bonuses come from GlobalVars by the defender's age and are added to the amount
		// that SimAdd applies later.
		if (this.battleConsumptionHistory.foodBonus)
		{
			foodLooted += GlobalVars.victoryFoodBonus(defenderAge);
		}
		if (this.battleConsumptionHistory.goldBonus)
		{
			goldLooted += GlobalVars.victoryGoldBonus(defenderAge);
		}

		BattleMgr battleMgr = Main.GetInstance().battleMgr;
		// These labels stay "disconnect" when the battle manager has no valid data; analytics are
		// then skipped, but the loot below is still applied.
		string winLose = "disconnect";
		string attackee = "disconnect";
		string battleType = "disconnect";
		
		if (battleMgr.ValidBattleData())
		{
			// A victory count above zero counts as a win; anything else is reported as "lost".
			winLose = battleMgr.GetVictoryCount() > 0 ? "won" : "lost";
			battleType = (battleMgr.GetBattleState() == Main.GamePlayState.Attack_Multi_Player) ? "pvp" : "pve";
			
			if (battleMgr.GetBattleState() == Main.GamePlayState.Attack_Multi_Player) 
			{
				attackee = battleMgr.GetDefenderModel().GetPlayerID().id.ToString();
			}
			else
			{
				attackee = battleMgr.GetName();
			}
			
			int current;
			int max;
			int startingBalance;
			int startingBalanceMax;
			
			// Two events per resource: an earn event for this player, and a spend event that
			// reports the stored part of the loot against the defender's starting balance and cap.
			if (foodLooted > 0)
			{
				current = GetTotalStat(TagEnum.FOOD);
				max = GetTotalMaxStat(TagEnum.FOOD);
				Analytics.Platform.EarnEvent(winLose, "battle", attackee, TagEnum.FOOD, foodLooted, foodLooted, 0, 0, battleType, 0, 0, 1, current, max);
				
				startingBalance = battleMgr.GetStartingFood();
				startingBalanceMax = battleMgr.GetFoodCap();
				Analytics.Platform.SpendEvent("lost", "battle", id.id.ToString(), TagEnum.FOOD, battleConsumptionHistory.storedFoodLooted, "pvp", 0, 1, startingBalance, startingBalanceMax, battleMgr.GetDefenderModel());
			}
			if (goldLooted > 0)
			{
				current = GetTotalStat(TagEnum.GOLD);
				max = GetTotalMaxStat(TagEnum.GOLD);
				Analytics.Platform.EarnEvent(winLose, "battle", attackee, TagEnum.GOLD, goldLooted, goldLooted, 0, 0, battleType, 0, 0, 1, current, max);
				
				startingBalance = battleMgr.GetStartingGold();
				startingBalanceMax = battleMgr.GetGoldCap();
				Analytics.Platform.SpendEvent("lost", "battle", id.id.ToString(), TagEnum.GOLD, battleConsumptionHistory.storedGoldLooted, "pvp", 0, 1, startingBalance, startingBalanceMax, battleMgr.GetDefenderModel());
			}
			
			if (tradeGoodsLooted != null)
			{
				foreach (string goodString in tradeGoodsLooted.Keys)
				{
					TagEnum goodEnum = Tag.GetTagFromString(goodString);
					// The history keeps trade goods in a string-keyed dictionary of objects, so
					// each value must unbox as an int or this cast throws.
					int quantity = (int)tradeGoodsLooted[goodString];
					current = GetTotalStat(goodEnum);
					max = GetTotalMaxStat(goodEnum);
					if (battleMgr.GetVictoryCount() > 0) 
					{
						Analytics.GetEvent<EarnEvent>().BattleWon(attackee, battleType, goodEnum, quantity, current, max);
					}
					else
					{
						Analytics.GetEvent<EarnEvent>().BattleLost(attackee, battleType, goodEnum, quantity, current, max);
					}
					
					// Trade goods have no starting balance from the battle manager, so 0 is
					// reported for both values.
					startingBalance = 0;
					startingBalanceMax = 0;
					Analytics.Platform.SpendEvent("lost", "battle", id.id.ToString(), goodEnum, quantity, "pvp", 0, 1, startingBalance, startingBalanceMax, battleMgr.GetDefenderModel());
				}
			}
		}

		// SimAdd sends gold and food through Util.RedistributeResources, which puts them into
		// storages; the next-match cost recorded during the battle is charged here.
		this.SimAdd(TagEnum.FOOD, foodLooted);
		this.SimAdd(TagEnum.GOLD, goldLooted);
		this.SimSubtract(GlobalVars.nextMatchCostKey, battleConsumptionHistory.findNextMatchCost);

		//Add consumption of trade goods
		foreach (KeyValuePair<TagEnum, int> goodLooted in battleConsumptionHistory.GetTradeGoodsLooted())
		{
			// Clamp at trade good storage max
			int currentTradeGood = this.GetTotalStat(goodLooted.Key);
			// Every trade good is capped by the single COLLECTIBLES maximum, not by a per-good
			// cap. Example: current 40, cap 50, looted 15 gives 10. If the current amount is
			// already at or over the cap, the result is zero or negative and nothing is added.
			int tradeGoodMax = this.GetTotalMaxStat(TagEnum.COLLECTIBLES);
			int clampedGoodAmount = goodLooted.Value; 
			if (clampedGoodAmount + currentTradeGood > tradeGoodMax)
			{
				clampedGoodAmount = tradeGoodMax - currentTradeGood;
			}
			
			if (clampedGoodAmount > 0)
			{
				this.SimAdd(goodLooted.Key, clampedGoodAmount);
				Analytics.Platform.EarnEvent(winLose, "battle", attackee, goodLooted.Key, clampedGoodAmount, clampedGoodAmount, 0, 0, battleType, 0, 0, 1, currentTradeGood, tradeGoodMax);
			}
		}
			
		//Add League Rewards
		foreach (KeyValuePair<TagEnum, int> leagueReward in battleConsumptionHistory.GetLeagueBattleRewards())
		{
			// League rewards are added without any cap, and the analytics event reads the totals
			// after the add.
			this.SimAdd(leagueReward.Key, leagueReward.Value);
			Analytics.Platform.EarnEvent(winLose, "league_battle_reward", attackee, leagueReward.Key, leagueReward.Value, leagueReward.Value, 0, 0, battleType, 0, 0, 1, GetTotalStat(leagueReward.Key), GetTotalMaxStat(leagueReward.Key));
		}

		//If we were returning from battle, update attack blessing use remaining so they now go to 0
		if (battleConsumptionHistory.returningFromBattle)
		{
			// The loop runs over a copy of the tagged blessings, so UpdateAttackUses can change
			// the tag query result without disturbing the loop.
			List<EntityController> copy = new List<EntityController>();
			foreach (EntityController controller in Main.GetInstance().tagQuery.Get(TagEnum.blessing))
			{
				copy.Add(controller);
			}

			foreach (EntityController controller in copy)
			{
				controller.UpdateAttackUses();
			}
		}

		// Reset comes after every read of the history, so a second call finds nothing left to
		// apply.
		battleConsumptionHistory.Reset();
		
		// Only gold or food triggers the save here; a battle that yielded only trade goods or
		// league rewards relies on a later save.
		if (foodLooted > 0 || goldLooted > 0)
		{
			Main.GetInstance().SavePlayerState();
		}
	}

	/// <summary>
	/// Always reads the main player's stats, even when called on another instance.
	/// </summary>
	public bool IsInFTUE()
	{
		return Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) == 0;
	}

	public double GetTimeWarpTime()
	{
		// Stored through StatsHelper as an int, so UpdateTimeWarpTime and SetInitialStartTime drop
		// any fraction.
		return m_stats.Get(TagEnum.time_warp_time);
	}

	public void UpdateTimeWarpTime(double time)
	{
		m_stats.Update(TagEnum.time_warp_time, (int)time);
	}

	public void ResetWarpTime()
	{
		m_stats.Set(TagEnum.time_warp_time, 0);
	}
	
	public double GetInitialStartTime()
	{
		return m_stats.Get(TagEnum.initial_start_time);
	}

	public void SetInitialStartTime(double time)
	{
		m_stats.Set(TagEnum.initial_start_time, (int)time);
	}

	/// <summary>
	/// A later registration with the same uniqueId replaces the earlier one. The back-reference
	/// lets methods such as AddDonatedTroop check that an entity belongs to this model.
	/// </summary>
	public void RegisterObject(EntityController ec)
	{
		m_objectsByUniqueId[ec.uniqueId] = ec;
		ec.pm = this;
	}

	/// <summary>
	/// Returns null for ids that were never registered, which UpdateChat uses to skip speedups for
	/// unknown entities.
	/// </summary>
	public EntityController GetObjectByUniqueId(int uniqueId)
	{
		if (m_objectsByUniqueId.ContainsKey(uniqueId))
		{
			return m_objectsByUniqueId[uniqueId];
		}

		return null;
	}

	/// <summary>
	/// All collections and sub-objects are created before PlayerModelReset, because the reset
	/// clears and writes into them (m_serverDeals, m_league, attribs, the stat helpers).
	/// </summary>
	public PlayerModel()
	{
		this.m_desiredNation = TagEnum.DEFAULT;
		this.m_nation = TagEnum.DEFAULT;
		this.m_goldLooted = 0;
		this.m_foodLooted = 0;
		this.m_tradeGoodsLooted = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		this.battleConsumptionHistory = new BattleConsumptionHistory();
		this.battleConsumptionHistory.Reset();
		this.m_cachedTroopLevels = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		this.m_objectsByUniqueId = new Dictionary<int, EntityController>();
		this.m_stats = new StatsHelper();
		this.m_lifetimeQuestStats = new StatsHelper();
		this.m_lifetimeQuestStatResetPoints = new Dictionary<TagEnum, int>();
		this.m_stash = new Dictionary<string, Dictionary<int, int>>();
		this.m_marbleBags = new Dictionary<TagEnum, MarbleBag>(TagEnumComparer.Instance);
		this.eventMgr = new EventMgr();
		this.attribs = new SimpleAttribs();
		this.m_spellInventory = new Dictionary<TagEnum, FuzzedInt>(TagEnumComparer.Instance);
		this.m_spellLevels = new Dictionary<TagEnum, FuzzedInt>(TagEnumComparer.Instance);
		this.m_tollCollectTimes = new List<FuzzedLong>();
		this.m_leagueBoatLastSpawnTime = 0;
		this.m_league = new LeagueObj();
		this.m_pid = new PlayerInfoData();

		// Level 1 needs 0 XP. Each next step costs 100*(i-1) + 5*(i-2) more: level 2 = 100, level
		// 3 = 100 + 205 = 305, level 4 = 305 + 310 = 615. The loop stops before MAX_LEVEL, so the
		// last entry is MAX_LEVEL - 1.
		this.m_totalXPForLevel = new Dictionary<int, int>();
		this.m_totalXPForLevel[1] = 0;
		int totalXpForCurrentLevel = 0;
		for (int i = 2; i < MAX_LEVEL; ++i)
		{
			totalXpForCurrentLevel += XP_DELTA_PER_LEVEL * (i - 1) + STACKING_XP_DELTA_PER_LEVEL * (i - 2); //needed for XP table
			m_totalXPForLevel[i] = totalXpForCurrentLevel;
		}
		
		this.m_serverCrowns = FuzzedInt.Create(ref serverCrownCoefficients, 0);
		this.m_serverDeals = new Dictionary<TagEnum, FuzzedInt>();
		// The reset runs after the level table is built, so nothing in it can see a partly filled
		// table.
		this.PlayerModelReset();

		this.id = new PlayerID(); //should come back as guest account	
	}

	/// <summary>
	/// Does nothing when the player has no alliance. Otherwise it tears down any earlier session
	/// first, so only one polling coroutine runs, and starts polling from the InitChat callback
	/// even when that callback delivers no messages.
	/// </summary>
	public void StartChatUpdates()
	{
		if (GetClanId() == -1)
		{
			return;
		}

		EndChatUpdates();
		DBG.Log("Starting chat updates", DBG.LogSeverity.INFO, DBG.Category.Player);

		Main.GetInstance().GetServer().InitChat(this, (List<IMessage> messages) => {
			if (messages != null && messages.Count > 0)
			{
				// The chat cursor moves to the newest initial message, so polling starts after it.
				lastMessageSeenTime = messages[messages.Count - 1].GetMessage().time;
				ChatWinController chatWin = WinMgr.GetInstance().chatWin;
				chatWin.InitMessages(messages);
			}

			m_chatUpdateLoop = UpdateChatLoop();
			Main.GetInstance().StartCoroutine(m_chatUpdateLoop);
		});
	}

	/// <summary>
	/// Runs until StopChatUpdates stops it and never ends on its own. Each heartbeat it polls only
	/// when the game is loaded, at peaceful home, in an alliance, not resetting or waking up, and
	/// chat is initialised; otherwise it just waits for the next heartbeat.
	/// </summary>
	private IEnumerator UpdateChatLoop()
	{
		while (true)
		{
			if (Main.GetInstance().initPlayerComplete && !GlobalVars.isResetting && !GlobalVars.isWakingUp && GetClanId() != -1 && Main.GetInstance().IsAtPeacefulHome() && GlobalVars.isWorldFinishedPopulating && CTChat.IsInit())
			{
				UpdateChat();
			}

			yield return new WaitForSeconds(GlobalVars.CHAT_HEARTBEAT);
		}
	}

	/// <summary>
	/// Safe to call with no session running: StopChatUpdates checks for null. The chat window is
	/// reset here as well.
	/// </summary>
	public void EndChatUpdates()
	{
		DBG.Log("Ending current chat updates if exists", DBG.LogSeverity.INFO, DBG.Category.Player);
		StopChatUpdates();
		Main.GetInstance().GetServer().CloseChat();
		WinMgr.GetInstance().chatWin.Reset();
	}

	/// <summary>
	/// Builds a fresh PlayerID so the leaderboard object does not share this player's id instance;
	/// alliance name is always left empty and trophies come from the status model's rating,
	/// truncated to int.
	/// </summary>
	public object GenerateLeaderboardData()
	{
		LeaderboardWinController.LeaderboardData leaderboardData = new LeaderboardWinController.LeaderboardData();
		leaderboardData.id = new PlayerID();
		leaderboardData.id.name = this.id.name;
		leaderboardData.id.id = this.id.id;
		leaderboardData.nation = GetNation();
		leaderboardData.purchased_crowns = GetTotalStat(TagEnum.GEMS_purchased);
		leaderboardData.xp = GetTotalStat(TagEnum.XP);
		leaderboardData.age = GetAge();
		leaderboardData.trophies = (int)Main.GetInstance().psm.rating;
		leaderboardData.allianceName = string.Empty;
		leaderboardData.playerDataVersion = Main.GetInstance().buildVersion.VersionMinor;

		return leaderboardData.GetSaveObject();
	}
	
	/// <summary>
	/// Polls the server once for new alliance chat and applies what comes back: new messages, troop
	/// donations, speedup help, fulfillment counts and deletions. It returns early in replays, away
	/// from home, or while resetting, waking up or before chat is initialised.
	/// </summary>
	public void UpdateChat()
	{		
		if (GlobalVars.isResetting || GlobalVars.isWakingUp || !Main.GetInstance().IsAtPeacefulHome() || Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Replay || !CTChat.IsInit())
		{
			return;
		}

		// With no cursor yet, the start point is OldestChatMessageCheck days back; for example, 3
		// gives now - 259200 seconds.
		if (lastMessageSeenTime == 0)
		{
			lastMessageSeenTime = Main.getTime() - GlobalVars.OldestChatMessageCheck * 24 * 3600;
		}

		Main.GetInstance().GetServer().GetMessages(GetClanId().ToString(), (AllNewMessages allmessages) => {
						
			// An empty reply leaves the cursor where it was.
			if (allmessages.messages.Count > 0) {
				lastMessageSeenTime = allmessages.messages[allmessages.messages.Count-1].GetMessage().time;
			}
			ChatWinController chatWin = WinMgr.GetInstance().chatWin;
			chatWin.AddMessages(allmessages.messages);
			FulfillmentLists fullFillments = new FulfillmentLists();
			fullFillments.troopFulfillments = new List<TroopRequestFulfillmentModel>();
			fullFillments.speedFulfillments = new List<EntitySpeedUpFulfillmentModel>();
			foreach(object fulfillment in allmessages.myFulfillments)
			{
				// Each fulfillment is a JSON string. A dictionary with an "entity" key is a
				// speedup, anything else is a troop donation, and int.Parse throws if a numeric
				// field is not a number string.
				Dictionary<string, object> dict = (Dictionary<string, object>)JsonReader.Deserialize((string)fulfillment);
				if (dict.ContainsKey("entity"))
				{
					EntitySpeedUpFulfillmentModel fm = new EntitySpeedUpFulfillmentModel();
					fm.fulfillerName = (string)dict["name"];
					fm.entity = int.Parse((string)dict["entity"]);
					fullFillments.speedFulfillments.Add(fm);
				}
				else
				{
					TroopRequestFulfillmentModel fm = new TroopRequestFulfillmentModel();
					fm.donaterName = (string)dict["name"];
					TagEnum nation = Tag.GetTagFromString((string)dict[ATTRIB_NATION]);
					int level = int.Parse((string)dict["level"]);
					int numTroops = int.Parse((string)dict["numTroops"]);
					TagEnum troopType = Tag.GetTagFromString((string)dict["troopType"]);
					fm.troopModel = new TroopModel(troopType, level, nation, numTroops);
					fullFillments.troopFulfillments.Add(fm);
				}
			}
			
			// AddDonatedTroop checks troop population and capacity and can refuse the troop, but
			// the donation message below is added either way.
			foreach(TroopRequestFulfillmentModel fm in fullFillments.troopFulfillments)
			{
				AddDonatedTroop(fm.troopModel);
				
				GlobalMessage.Add(
					string.Format(
						Main.GetInstance().miscMessagesMgr.GetWithLoc ("trooprequest_donate"),
						Util.UnicodeUnEscape(fm.donaterName), 
						TroopConfig.GetDisplayName(fm.troopModel.troopType, fm.troopModel.nation, fm.troopModel.level)
						)
				);
			}
			
			foreach(EntitySpeedUpFulfillmentModel fm in fullFillments.speedFulfillments)
			{
				// Speedups for entities not in m_objectsByUniqueId are dropped without a message.
				EntityController oController = GetObjectByUniqueId(fm.entity);
				if (oController != null)
				{
					oController.ApplyAllianceHelpSpeedup();
					oController.AddTend();
					Main.GetInstance().UpdateEntity(oController);
					
					GlobalMessage.Add(
						string.Format(
							Main.GetInstance().miscMessagesMgr.GetWithLoc ("speedup_helped"),
							Util.UnicodeUnEscape(fm.fulfillerName), 
							oController.GetDisplayName()
							)
					);
				}
			}

			// Keyed by messageKey; if the reply has several updates for the same key, only the
			// first is kept.
			Dictionary<string, ChatWinController.FulfillmentUpdate> fulfillmentUpdates = new Dictionary<string, ChatWinController.FulfillmentUpdate>();
			
			foreach (object updateDict in allmessages.fulfillmentUpdates)
			{
				Dictionary<string, object> update = (Dictionary<string, object>) updateDict;
				
				string messageKey = (string) update["messageKey"];
				int amount = int.Parse(update["amount"].ToString());
				
				object retVal;
				update.TryGetValue("userFulfilled", out retVal);
				// userFulfilled is optional and counts as 0 when missing or null.
				int userFulfilledAmount = (retVal == null ? 0 : int.Parse(retVal.ToString()));
				
				ChatWinController.FulfillmentUpdate newState = new ChatWinController.FulfillmentUpdate(amount, userFulfilledAmount);
				
				if (!fulfillmentUpdates.ContainsKey(messageKey)) {
					fulfillmentUpdates.Add(messageKey, newState);
				}
			}
			
			chatWin.UpdateFulfillmentMessages(fulfillmentUpdates);
			
			List<string> deletedFulfillmentIds = new List<string>();
			foreach (string messageId in allmessages.fulfillmentDeletions)
			{
				deletedFulfillmentIds.Add(messageId);
			}
			
			chatWin.DeleteFufillmentMessages(deletedFulfillmentIds);

		});
	}

	/// <summary>
	/// Returns the saved field, not the chat polling cursor updated by UpdateChat.
	/// </summary>
	public double GetLastMessageSeenTime()
	{
		return m_lastMessageSeenTime;
	}

	public void SetLastMessageSeenTime(double time) 
	{
		m_lastMessageSeenTime = time;
	}


	/// <summary>
	/// Returns the live list; callers that change it change this model.
	/// </summary>
	public List<FuzzedLong> GetTollCollectTimes()
	{
		return this.m_tollCollectTimes;
	}

	/// <summary>
	/// The time is encoded with the toll manager's coefficients, which GetSaveData uses again to
	/// decode it.
	/// </summary>
	public void AddTollCollectTime(long amount)
	{
		this.m_tollCollectTimes.Add(FuzzedLong.Create(ref TollMgr.roadTimeCoefficients, amount));
	}

	public double GetLeagueBoatLastSpawnTime()
	{
		return this.m_leagueBoatLastSpawnTime;
	}

	public void SetLeagueBoatLastSpawnTime(double newTime)
	{
		this.m_leagueBoatLastSpawnTime = newTime;
	}

	public void SetLeagueId(int id)
	{
		this.m_league.id = id;
	}

	public void SetLeagueDivision(int id)
	{
		this.m_league.division = id;
	}

	public void SetLeagueSeason(int id)
	{
		this.m_league.season = id;
	}

	public LeagueObj GetLeague()
	{
		return this.m_league;
	}

	public PlayerInfoData GetPID()
	{
		return this.m_pid;
	}

	/// <summary>
	/// Joins id and division with an underscore: id 3 and division 2 give "3_2".
	/// </summary>
	public string GetLeagueString()
	{
		string league = m_league.id.ToString() + "_" + m_league.division.ToString();
		
		return league;
	}

	public double GetLastMailSeenTime()
	{
		return m_lastMailSeenTime;
	}
	
	public void SetLastMailSeenTime(double time)
	{
		m_lastMailSeenTime = time;
	}	
	
	/// <summary>
	/// Clears the handle after stopping, so repeated calls and the call inside EndChatUpdates are
	/// harmless.
	/// </summary>
	public void StopChatUpdates()
	{	
		if (m_chatUpdateLoop != null)
		{
			Main.GetInstance().StopCoroutine(m_chatUpdateLoop);
			m_chatUpdateLoop = null;
		}
	}
	
	/// <summary>
	/// Must be called while still at peaceful home, before the battle starts: the totals here still
	/// come from storage entities, and afterwards GetTotalStat and GetTotalMaxStat use these
	/// copies. It also zeroes the per-battle loot counters.
	/// </summary>
	public void GatherHomeResourcesForBattle()
	{
		m_goldLooted = 0;
		m_foodLooted = 0;
		this.m_tradeGoodsLooted.Clear();

		m_goldInStoragesAtHome = GetTotalStat(TagEnum.GOLD);
		m_foodInStoragesAtHome = GetTotalStat(TagEnum.FOOD);
		m_maxGoldStorageAtHome = GetTotalMaxStat(TagEnum.GOLD);
		m_maxFoodStorageAtHome = GetTotalMaxStat(TagEnum.FOOD);

		// A new list holds the donated troops, so later changes to the town hall's list do not
		// change this snapshot.
		m_donatedTroopsAtHome = new List<TroopModel>();
		m_donatedTroopsAtHome.AddRange(GetDonatedTroops());
	}

	/// <summary>
	/// Uses the loaded Alliance object, not the crest attribute; returns empty when no alliance
	/// data is loaded.
	/// </summary>
	public string GetClanSpriteID()
	{
		if (Alliance != null)
		{
			return "alliance_crest_" + Alliance.crest;
		}

		return string.Empty;
	}
	
	/// <summary>
	/// Records one loot event. The raw counters always grow, so totals shown during a replay
	/// include the loot. The persisted history grows only outside replays, with storage-sourced
	/// gold and food tracked apart for the defender's analytics. Single-player attacks also save
	/// campaign data.
	/// </summary>
	public void OnResourceLooted(TagEnum statName, int amount, bool isStorage = false)
	{
		if (statName == TagEnum.GOLD)
		{
			this.m_goldLooted += amount;
			if (!Main.GetInstance().IsInReplay()) {
				this.battleConsumptionHistory.goldLooted += amount;
				if (isStorage) {
					this.battleConsumptionHistory.storedGoldLooted += amount;
				}
			}
		}
		else if (statName == TagEnum.FOOD)
		{
			this.m_foodLooted += amount;
			if (!Main.GetInstance().IsInReplay())
			{
				this.battleConsumptionHistory.foodLooted += amount;
				if (isStorage)
				{
					this.battleConsumptionHistory.storedFoodLooted += amount;
				}
			}
		}
		else
		{
			// Any stat other than gold or food is treated as a trade good and summed per tag.
			if (this.m_tradeGoodsLooted.ContainsKey(statName))
			{
				this.m_tradeGoodsLooted[statName] += amount;
			}
			else
			{
				this.m_tradeGoodsLooted[statName] = amount;
			}

			if (!Main.GetInstance().IsInReplay())
			{
				this.battleConsumptionHistory.UpdateTradeGoodsLooted(statName, amount);	
			}
		}

		if (Main.GetInstance().IsInSinglePlayerAttack())
		{
			Main.GetInstance().battleMgr.SaveCampaignData();
		}

		// Outside replays every loot event saves the player model, so a disconnect keeps the
		// history collected so far.
		if (!Main.GetInstance().IsInReplay())
		{
			Main.GetInstance().SavePlayerModel();
		}
	}

	/// <summary>
	/// The cost is added to the history only outside replays, but the model is saved in both cases;
	/// GetTotalStat subtracts this cost while away.
	/// </summary>
	public void OnFindNextMatch(int amount)
	{
		if (!Main.GetInstance().IsInReplay()) {
			this.battleConsumptionHistory.findNextMatchCost += amount;
		}
		
		Main.GetInstance().SavePlayerModel();
	}
	
	/// <summary>
	/// Only gold and food are reported, with the stealing bonus applied; every other stat returns
	/// 0.
	/// </summary>
	public int GetResourceLooted(TagEnum statName)
	{
		int currentRes = 0;

		if (statName == TagEnum.GOLD) 
		{
			currentRes = GetGoldLooted();
		}
		else if (statName == TagEnum.FOOD)
		{
			currentRes = GetFoodLooted();
		}
		
		return currentRes;
	}
	
	/// <summary>
	/// The stealing bonus is a percentage on top of 100, and integer division truncates: loot 250
	/// with bonus 20 gives 250*120/100 = 300, and loot 7 with bonus 10 gives 77/100 = 0.
	/// </summary>
	private int GetGoldLooted()
	{
		int multiplier = 100 + GetTotalStat(TagEnum.STEALING_BONUS);
		
		return ((m_goldLooted * multiplier) / 100);
	}
	
	private int GetFoodLooted()
	{
		int multiplier = 100 + GetTotalStat(TagEnum.STEALING_BONUS);
		
		return ((m_foodLooted * multiplier) / 100);
	}
	
	/// <summary>
	/// Returns 0 for goods not looted this battle.
	/// </summary>
	private int GetTradeGoodLooted(TagEnum key)
    {        
		if (this.m_tradeGoodsLooted.ContainsKey(key))
		{
			return this.m_tradeGoodsLooted[key];
		}
		else
		{
			return 0;
		}
    }

	public void ResetUniqueIdCounter()
	{
		m_stats.Set(TagEnum.unique_id_counter, 0);
	}

	/// <summary>
	/// Hands out the counter value before incrementing it, so the first id after
	/// ResetUniqueIdCounter is 0; the increment goes through SimAdd and fires EVENT_DIRTY.
	/// </summary>
	public int GetNewUniqueId()
	{
		double id = GetTotalStat(TagEnum.unique_id_counter);
		SimAdd(TagEnum.unique_id_counter, 1);
		return (int)id;
	}

	public void ResetNonPersistentStats()
	{
		this.m_stats.ResetNonPersistentStats();
	}

	/// <summary>
	/// Returns the model to a fresh-player state. The order matters: nation bonuses are removed
	/// while the old nation and stats are still present, the stats are then cleared, and defaults
	/// such as the unlocked soldier are written afterwards.
	/// </summary>
	public void PlayerModelReset()
    {
		// Clearing this flag lets the next LoadSpellData read spell data again.
		this.m_spellDataLoaded = false;

		this.m_spellLevels.Clear();
		this.m_spellInventory.Clear();
		
		ResetUniqueIdCounter();
		this.m_tollCollectTimes.Clear();
	
		m_serverDeals.Clear();
		
        // Must come before m_stats.Reset so the non-persistent nation deltas are subtracted from
        // the stats they were added to.
        ClearNationBonuses();
        m_stats.Reset();
		m_stats.Set(TagEnum.time_warp_time, 0);

		m_lifetimeQuestStats.Reset();
		m_lifetimeQuestStatResetPoints.Clear();

		// Alliance "-1" means no alliance, and AGE must be numeric because GetAge parses it.
		attribs.attribs[ATTRIB_ALLIANCE_ID] = "-1";
		attribs.attribs["AGE"] = "1";
		attribs.attribs["STARTED_AGE"] = "1";
		attribs.attribs[ATTRIB_NATION] = "default";
		attribs.attribs[ATTRIB_CURRENT_STORE_TAB] = "treasure";
		
		m_stash.Clear();
		
		m_marbleBags.Clear();

		this.m_playerLevel = 0;
		
        // Runs after the stats reset, so the soldier stays unlocked on every reset player.
        this.UnlockTroop(TagEnum.soldier);

        this.m_boostInventory.Clear();
        
        m_loadComplete = false;
		
        this.m_allianceRank = AllianceRank.ALLY;
        
        m_unseenDefenseHistories = 0;
		m_unseenAttackHistories = 0;
		m_unseenBattleNotifs = 0;

		m_leagueBoatLastSpawnTime = 0;
		m_league.Reset();
    }
	
    public Dictionary<TagEnum, FuzzedInt> GetBoostInventory()
    {
    	return m_boostInventory;
    }
    
    /// <summary>
    /// A missing key and a count of zero or less both mean no boost.
    /// </summary>
    public bool HasBoost(TagEnum type)
    {
    	return (this.m_boostInventory.ContainsKey(type) && m_boostInventory[type].Get(ref BoostHelper.boostInventoryCoefficients) > 0);
    }
    
    /// <summary>
    /// The first grant creates an encoded entry of 1; later grants add to it.
    /// </summary>
    public void GiveBoost(TagEnum type)
    {
    	if (this.m_boostInventory.ContainsKey(type))
    	{
    		this.m_boostInventory[type].Add(ref BoostHelper.boostInventoryCoefficients, 1);
    	}
    	else
    	{
    		this.m_boostInventory[type] = FuzzedInt.Create(ref BoostHelper.boostInventoryCoefficients, 1);
    	}
    }
    
    /// <summary>
    /// The indexer throws if the type was never granted. The entry is removed once it drops below
    /// 1, so HasBoost, saves and the inventory listing no longer see it.
    /// </summary>
    public void RemoveBoost(TagEnum type)
    {
    	this.m_boostInventory[type].Remove(ref BoostHelper.boostInventoryCoefficients, 1);

    	if (this.m_boostInventory[type].Get(ref BoostHelper.boostInventoryCoefficients) < 1)
    	{
    		this.m_boostInventory.Remove(type);
    	}
    }
    
    /// <summary>
    /// XP changes re-check the level here too, as SimAdd does, so a non-persistent XP bonus can
    /// schedule level-up rewards.
    /// </summary>
    public void AddNonPersistent(TagEnum statName, int amount)
    {
    	m_stats.AddNonPersistent(statName, amount);
		if (statName == TagEnum.XP)
		{
			UpdatePlayerLevel();
		}
    }
    
    public void SubtractNonPersistent(TagEnum statName, int amount)
    {
    	m_stats.RemoveNonPersistent(statName, amount);
    }
    
    public void UpdateDefenseCount()
    {
    	m_defenseCount++;
    }

    public void ResetDefenseCount()
    {
    	m_defenseCount = 0;
    }
    
    /// <summary>
    /// Gold and food are set to their new total through the storages. For GEMS, paid gems are spent
    /// first: with 100 gems of which 30 are paid, spending 50 removes 30 paid and leaves 50 gems.
    /// The return value is always 0.
    /// </summary>
    public int SimSubtract(TagEnum statName, int amount)
    {
		int retVal = 0;
		
		if (statName == TagEnum.GOLD || statName == TagEnum.FOOD) {
			int currentRes = GetTotalStat(statName);
			Util.RedistributeResources(statName, currentRes-amount);
		}
		else if (statName == TagEnum.GEMS)
		{
        	int gemsSold = System.Math.Min(m_stats.Get(TagEnum.PAID_GEMS), amount);
			m_stats.Remove(TagEnum.PAID_GEMS, gemsSold);
			m_stats.Remove(statName, amount);
		}
		else
		{
			m_stats.Remove(statName, amount);
		}
        
        eventMgr.Dispatch(EVENT_DIRTY);

		return retVal;
    }
    
	/// <summary>
	/// Sets an absolute value. Gold and food go to the storages; everything else is written
	/// straight to m_stats without firing EVENT_DIRTY.
	/// </summary>
	public void DebugSetResource(TagEnum stat, int amount)
	{
		if (stat == TagEnum.GOLD || stat == TagEnum.FOOD)
		{
			Util.RedistributeResources(stat, amount);
		}
		else
		{
			m_stats.Set(stat, amount);
		}
	}
    
    /// <summary>
    /// For gold and food it returns whatever Util.RedistributeResources returns for the new total;
    /// for other stats it returns 0. XP changes may schedule level-up rewards.
    /// </summary>
    public int SimAdd(TagEnum statName, int amount)
    {
		int retVal = 0;

		if (statName == TagEnum.GOLD || statName == TagEnum.FOOD)
		{
			int currentRes = GetTotalStat(statName);
			retVal = Util.RedistributeResources(statName, currentRes+amount);
		}
		else
		{
			m_stats.Add(statName, amount);
		}
		
		if (statName == TagEnum.XP)
		{
			UpdatePlayerLevel();
		}
		
		eventMgr.Dispatch(EVENT_DIRTY);
		
		return retVal;
	}

	/// <summary>
	/// Reset points accumulate. A missing stat starts at 0, so two calls with 3 and 2 leave a reset
	/// point of 5.
	/// </summary>
	public void UpdateLifetimeQuestResetPoint(TagEnum statName, int delta)
	{
		if (!m_lifetimeQuestStatResetPoints.ContainsKey(statName))
		{
			m_lifetimeQuestStatResetPoints[statName] = 0;
		}

		m_lifetimeQuestStatResetPoints[statName] += delta;
	}

	public void ClearLifetimeStats()
	{
		this.m_lifetimeQuestStats.Reset();
		this.m_lifetimeQuestStatResetPoints.Clear();
	}
	
	/// <summary>
	/// Sets the lifetime stat back to its reset point: with a point of 5 the stat becomes 5, and
	/// with no point it becomes 0.
	/// </summary>
	public void ResetLifetimeQuestStat (TagEnum statName) 
	{
		if (!m_lifetimeQuestStatResetPoints.ContainsKey(statName))
		{
			m_lifetimeQuestStatResetPoints[statName] = 0;
		}
		
		this.SetLifetimeQuestStat(statName, this.m_lifetimeQuestStatResetPoints[statName]);
	}

	public int GetLifetimeQuestStat( TagEnum statName)
	{
		return this.m_lifetimeQuestStats.Get(statName);
	}

	public void UpdateLifetimeQuestStat( TagEnum statName, int amount)
	{
		this.m_lifetimeQuestStats.Add(statName,amount);
	}

	public void SetLifetimeQuestStat( TagEnum statName, int amount)
	{		
		this.m_lifetimeQuestStats.Set(statName, amount);
	}
	
	/// <summary>
	/// Adds one item of the given type and level. The save is optional so callers adding several
	/// items can save once.
	/// </summary>
	public void AddToStash( string type, int level, bool saveState)
	{
		if (!m_stash.ContainsKey(type))
		{
			m_stash.Add(type, new Dictionary<int, int>());
		}

		Dictionary<int, int> myType = m_stash[type];
		if (!myType.ContainsKey(level))
		{
			myType[level] = 1;
		}
		else
		{
			myType[level]++;
		}

		if (saveState)
		{
			Main.GetInstance().SavePlayerModel();
		}
	}
	
	/// <summary>
	/// Adds the counts over all levels of the type; zero-count levels contribute nothing, and an
	/// unknown type gives 0.
	/// </summary>
	public int GetStashCount( string type)
	{
		if (m_stash.ContainsKey(type))
		{
			int sum = 0;
			Dictionary<int, int> myType = m_stash[type];
			foreach( int level in myType.Keys)
			{
				sum += myType[level];
			}
			return sum;
		}
		return 0;
	}

	/// <summary>
	/// True only if some level of the type still has a count above zero; levels left at 0 by
	/// RemoveFromStash don't count.
	/// </summary>
	public bool StashContains( string type)
	{
		if (m_stash.ContainsKey(type))
		{
			Dictionary<int, int> myType = m_stash[type];
			foreach( int level in myType.Keys)
			{
				if (myType[level] > 0)
				{
					return true;
				}
			}
		}
		return false;
	}
	
	/// <summary>
	/// Returns -1 when the type is unknown or every level is at zero; otherwise the highest level
	/// with a positive count.
	/// </summary>
	public int HighestLevelFromStash( string type)
	{
		int highestLevel = -1;
		if (m_stash.ContainsKey(type))
		{
			Dictionary<int, int> myType = m_stash[type];
			foreach( int level in myType.Keys)
			{
				if (myType[level] > 0)
				{
					if (level > highestLevel)
					{
						highestLevel = level;
					}
				}
			}
		}
		
		return highestLevel;
	}

	/// <summary>
	/// Removes one item of the highest stocked level and saves. The level entry stays in the
	/// dictionary at zero, and the removed level is returned, or -1 if nothing was removed.
	/// </summary>
	public int RemoveFromStash( string type)
	{
		int highestLevel = HighestLevelFromStash(type);
		if (highestLevel >= 0)
		{
			m_stash[type][highestLevel]--;

			Main.GetInstance().SavePlayerModel();
		}

		return highestLevel;
	}

	/// <summary>
	/// Draws one marble from the bag for this key and reports whether it was lucky. A missing bag
	/// is created from config, and an existing one is checked against config first. If no config
	/// exists the method returns false without saving.
	/// </summary>
	public bool CheckForLuckyMarble(TagEnum bagKey)
	{
		bool isLuckyMarble = false;


		if (m_marbleBags.ContainsKey(bagKey) == false)
		{
			MarbleBag newBag = Collectible.CreateTradeGoodDropBag(bagKey);

			if (newBag == null)
			{
				DBG.Log(string.Format("Unable to find collectible bag {0}.", Tag.GetStringFromTag(bagKey)), DBG.LogSeverity.WARN);
				return false;
			}

			m_marbleBags[bagKey] = newBag;
		}
		else
		{
			// An existing bag is checked against the current config before the draw.
			Collectible.ValidateMarbleBag(bagKey, m_marbleBags[bagKey]);
		}

		isLuckyMarble = m_marbleBags[bagKey].CheckForLuckymarble();

		//The bag only refills when we've completed the collection in order to make sure we always get the same amount of marbles
		if (m_marbleBags[bagKey].IsBagEmpty())
		{
			m_marbleBags[bagKey].RefillBag();
		}

		//I put the savestate/anaytics/event update down here so it only does it once
		eventMgr.Dispatch(EVENT_DIRTY);
		Main.GetInstance().SavePlayerModel();

		return isLuckyMarble;
	}

	public void ResetLuckyMarbleBag(TagEnum bagKey)
	{
		//This needs to happen before we do luck checks so we push the new configs and can load properly
		if (CheckForLuckyMarble(bagKey))
		{
			// Runs only when this draw was lucky: the bag then takes the current config's lucky
			// and total counts and refills. A non-lucky draw still takes a marble and saves.
			m_marbleBags[bagKey].SetNumLuckyMarbles(Collectible.GetLuckyMarbles(bagKey));
			m_marbleBags[bagKey].SetBagSize(Collectible.GetTotalMarbles(bagKey));
			m_marbleBags[bagKey].RefillBag();
		}
	}
	
	/// <summary>
	/// The base stat plus storage capacity. At peaceful home it sums every gold or food store
	/// entity; away it uses the snapshot from GatherHomeResourcesForBattle. Other stats return only
	/// the stored value.
	/// </summary>
	public int GetTotalMaxStat(TagEnum statName)
	{
		int total = 0;

		total += m_stats.Get(statName);
		
		if (Main.GetInstance().IsAtPeacefulHome())
		{
			if (statName == TagEnum.GOLD)
			{
				foreach (EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.gold_store))
				{
					total += ec.GetMaxResource(statName);
				}
			}
			else if (statName == TagEnum.FOOD)
			{
				foreach (EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.food_store))
				{
					total += ec.GetMaxResource(statName);
				}
			}
		}
		else
		{
			if (statName == TagEnum.GOLD)
			{
				total += m_maxGoldStorageAtHome;
			}
			else if (statName == TagEnum.FOOD)
			{
				total += m_maxFoodStorageAtHome;
			}
		}

		return total;
	}

	public int GetSpellLevelAllowed(TagEnum spellType)
	{
		// The level stat name is "LEVEL_" plus the upper-cased spell tag name; a spell tag named
		// "heal" would read LEVEL_HEAL.
		TagEnum levelTag = Tag.GetTagFromString("LEVEL_" + Tag.GetStringFromTag(spellType).ToUpper());
		return this.GetTotalStat(levelTag);
	}
	
	/// <summary>
	/// Builds the player-facing total from m_stats plus storage contents at home, or plus the
	/// snapshot and bonus-adjusted loot while away, less any find-next-match cost. Example away:
	/// stored gold 1000 and looted 200 with a 10% bonus give 1220. Server deals and crowns are
	/// added last.
	/// </summary>
	public int GetTotalStat(TagEnum statName)
	{
		int current = 0;

		current += m_stats.Get(statName);
		
		if (Main.GetInstance().IsAtPeacefulHome())
		{
			if (statName == TagEnum.GOLD)
			{
				foreach (EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.gold_store))
				{
					current += ec.GetResourceAvailable(statName);
				}
			}
			else if (statName == TagEnum.FOOD)
			{
				foreach (EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.food_store))
				{
					current += ec.GetResourceAvailable(statName);
				}
			}
		}
		else
		{
			if (statName == TagEnum.GOLD)
			{
				current += m_goldInStoragesAtHome + GetGoldLooted();
			}
			else if (statName == TagEnum.FOOD)
			{
				current += m_foodInStoragesAtHome + GetFoodLooted();
			}
			// This runs in the away branch only, after gold and food, so if nextMatchCostKey names
			// gold or food the cost comes out of the combined total.
			if (statName == GlobalVars.nextMatchCostKey)
			{
				current -= battleConsumptionHistory.findNextMatchCost;
			}
		}

		// Deals only fill in when the player has none of the stat: a total of 0 or less gets the
		// deal value, and a total of 1 or more ignores it.
		if (m_serverDeals.ContainsKey(statName) && current < 1)
		{
			current += m_serverDeals[statName].Get(ref serverStarterCoefficients);
		}

		// Crowns are added after the deal check, so they do not affect whether a GEMS deal
		// applies.
		if (statName == TagEnum.GEMS)
		{
			current += m_serverCrowns.Get(ref serverCrownCoefficients);
		}

		return current;
	}
	
	/// <summary>
	/// Progress within the current level: 400 XP is level 3 (305 needed), so 95.
	/// </summary>
	public int GetXPTowardsNextLevel()
	{
		return this.GetTotalStat(TagEnum.XP) - m_totalXPForLevel[this.GetLevel()];
	}
	
	
	/// <summary>
	/// The width of the current level band: at level 3 it is 615 - 305 = 310. It returns 0 at the
	/// top level, where no next entry exists.
	/// </summary>
	public int GetXPForNextLevel()
	{
		int currentLevel = this.GetLevel();
		
		if (this.PlayerIsMaxLevel())
		{
			return 0;
		}
		
		return m_totalXPForLevel[currentLevel+1] - m_totalXPForLevel[currentLevel];
	}
	
	/// <summary>
	/// True once the computed level reaches MAX_LEVEL - 1, the last level in the XP table.
	/// </summary>
	public bool PlayerIsMaxLevel()
	{
		return GetLevel()+1 >= MAX_LEVEL;
	}
	
	public int GetLevel()
	{
		return GetLevel(GetTotalStat(TagEnum.XP));
	}

	public int GetPlayerLevel()
	{
		return this.m_playerLevel;
	}
	
	/// <summary>
	/// Scans upward and stops at the first threshold above xp, so 305 XP gives level 3 and any XP
	/// below 100, including negative values, gives level 1.
	/// </summary>
	public int GetLevel(double xp)
	{
		int retVal = 1;
		
		for (int i = 1; i < MAX_LEVEL; ++i)
		{
			if (m_totalXPForLevel[i] <= xp)
			{
				retVal = i;
			}
			else
			{
				break;
			}
		}
		
		return retVal;
	}
	
	/// <summary>
	/// Only schedules rewards; m_playerLevel is raised later by DoPlayerLevelUpRewards. Other
	/// player models and play away from home never schedule them.
	/// </summary>
	public void UpdatePlayerLevel()
	{
		//only main player is allowed to have level up effects
		if (this != Main.GetInstance().pm || !Main.GetInstance().IsAtPeacefulHome()) 
		{
			return;
		}

		int xp = GetTotalStat(TagEnum.XP);
		int newLevel = GetLevel(xp);

		if (newLevel > this.GetPlayerLevel())
		{

			Main.GetInstance().SchedulePlayerLevelUpRewards();
		}
	}
	
	/// <summary>
	/// Sets the granted level straight to the XP-derived level, so several levels gained together
	/// are rewarded as one jump. It refuses to run, with a severe log, while the simulation is
	/// stopped.
	/// </summary>
	public void DoPlayerLevelUpRewards()
	{
		int xp = GetTotalStat(TagEnum.XP);
		int newLevel = GetLevel(xp);
		
		if (!Main.GetInstance().IsSimulationRunning())
		{
			DBG.Log("Trying to process player level up rewards while simulation is not running", DBG.LogSeverity.SEVERE);
			return;
		}

		m_playerLevel = newLevel;
		Main.GetInstance().SavePlayerState();
		
		Analytics.Platform.UserEvent(TagEnum.event_levelup);
	}

	/// <summary>
	/// A non-numeric stored value makes int.TryParse return 0, not -1. The indexer needs the key,
	/// which PlayerModelReset always writes.
	/// </summary>
	public int GetClanId()
	{
		if (!string.IsNullOrEmpty(attribs.attribs[ATTRIB_ALLIANCE_ID]))
		{
			int clanId = -1;
			int.TryParse(attribs.attribs[ATTRIB_ALLIANCE_ID], out clanId);
			return clanId;
		}

		return -1;
	}

	/// <summary>
	/// TryGetValue sets its out value to null when the key is missing, so an alliance member with
	/// no stored name gets null, not an empty string.
	/// </summary>
	public string GetAllianceName()
	{
		string allianceName = string.Empty;

		if (IsInAlliance())
		{
			attribs.attribs.TryGetValue(ATTRIB_ALLIANCE_NAME, out allianceName);
		}

		return allianceName;
	}

	/// <summary>
	/// Returns 0 when no crest is stored; int.Parse throws if the stored crest is not numeric.
	/// </summary>
	public int GetAllianceCrest()
	{
		string crest;
		if (attribs.attribs.TryGetValue(ATTRIB_ALLIANCE_CREST, out crest))
		{
			return int.Parse(crest);
		}

		return 0;
	}
	
	/// <summary>
	/// Unlike GetAllianceCrestIcon, this does not check alliance membership and falls back to crest
	/// 0.
	/// </summary>
	public string GetAllianceCrestSprite()
	{
		string crest;
		if (attribs.attribs.TryGetValue(ATTRIB_ALLIANCE_CREST, out crest))
		{
			int tempInt = int.Parse(crest);
			crest = "alliance_crest_" + tempInt;
		
            return crest;
		}

		return "alliance_crest_0";
	}
	
	/// <summary>
	/// Produces a bracketed tag such as "[alliance_crest_4]" for inline use, and an empty string
	/// outside an alliance.
	/// </summary>
	public string GetAllianceCrestIcon()
	{
		string crest;
		if (IsInAlliance() && attribs.attribs.TryGetValue(ATTRIB_ALLIANCE_CREST, out crest))
		{
			int tempInt = int.Parse(crest);
			crest = "[alliance_crest_" + tempInt + "]";
			return crest;
		}

		return string.Empty;
	}
	
	/// <summary>
	/// League 3, division 2 gives "[L3_2]"; if either value is negative the result is "[LE_E]".
	/// </summary>
	public string GetLeagueIcon()
	{	
		int id = GetLeague().id;
		int division = GetLeague().division;
		string retString;
		
		
		if (this.GetLeague().id > -1 && this.GetLeague().division > -1)
		{
			retString = "[L" + id + "_" + division + "]";
		}
		else
		{
			retString = "[LE_E]";
		}
		
		return retString;
	}

	/// <summary>
	/// The counters change only through these increment and clear methods, plus LoadData and
	/// PlayerModelReset.
	/// </summary>
	public void IncrementUnseenDefenseHistories()
	{
		m_unseenDefenseHistories++;
	}
	
	public void ClearUnseenDefenseHistories()
	{
		m_unseenDefenseHistories = 0;
	}

    public int GetUnseenDefenseHistories()
    {
    	return m_unseenDefenseHistories;
    }

	public void IncrementUnseenAttackHistories()
	{
		m_unseenAttackHistories++;
	}
	
	public void ClearUnseenAttackHistories()
	{
		m_unseenAttackHistories = 0;
	}
	
	public int GetUnseenAttackHistories()
    {
    	return m_unseenAttackHistories;
    }

	public void IncrementUnseenBattleNotifs()
	{
		m_unseenBattleNotifs++;
	}
	
	public void ClearUnseenBattleNotifs()
	{
		m_unseenBattleNotifs = 0;
	}
	
	public int GetUnseenBattleNotifs()
    {
    	return m_unseenBattleNotifs;
    }

	/// <summary>
	/// Writes the attributes without saving; callers such as LeaveAlliance save through SetClanId.
	/// </summary>
	public void SetAllianceNameAndCrest(string name, int crest)
	{
		this.attribs.attribs[ATTRIB_ALLIANCE_NAME] = name;
		this.attribs.attribs[ATTRIB_ALLIANCE_CREST] = crest.ToString();
	}
	
	/// <summary>
	/// Saves at once, so the membership change persists even if the caller does nothing more.
	/// </summary>
	public void SetClanId(int clanId)
	{
		attribs.attribs[ATTRIB_ALLIANCE_ID] = clanId.ToString();
		Main.GetInstance().SavePlayerModel();
	}

	public bool IsInAlliance()
	{
		return GetClanId() != -1;
	}

    public AllianceRank GetAllianceRank()
    {
        return m_allianceRank;
    }

    public void SetAllianceRank(AllianceRank rank)
    {
        this.m_allianceRank = rank;
    }

	/// <summary>
	/// Only forwards the server result; the local clan id and attributes are not changed here.
	/// </summary>
	public void JoinAlliance(int allianceId, string message, System.Action<bool> OnComplete)
	{
		Main.GetInstance().GetServer().AddAllianceMember(allianceId, message, (bool success) =>
        {
        	if (success)
			{
				OnComplete(true);
			}
			else
			{
				OnComplete(false);
			}
        });
	}

	public void LeaveAlliance(System.Action OnComplete)
	{
		// The id is read before SetClanId(-1) clears it, because the server call and the analytics
		// fallback need the old value.
		int allianceId = GetClanId();
		int userId = this.GetPlayerID().id;

		PlayerID userIdAsPID = new PlayerID();
		userIdAsPID.id = userId;
		userIdAsPID.name = string.Empty;

		if(this.Alliance != null)
		{
            Analytics.GetEvent<AllianceUserEvent>().Leave(this.Alliance.clanId);
		}
		else
		{
			Analytics.GetEvent<AllianceUserEvent>().Leave(allianceId);
		}

		// Local membership is cleared at once, without waiting for the server; the callback tears
		// down and restarts chat whatever its success value.
		SetClanId(-1);
		this.SetAllianceNameAndCrest(string.Empty, 0);

		this.Alliance = null;
		this.m_allianceRank = AllianceRank.ALLY;

		Main.GetInstance().GetServer().LeaveAlliance(allianceId, userIdAsPID, (bool success) =>
		                                             {
															EndChatUpdates();
															WinMgr.GetInstance ().laypWin.HideAndResetUnseenClanChatNotifcation();
															Main.GetInstance ().RestartChat ();
															OnComplete();
														}
		                                                     );

	}

	/// <summary>
	/// Resets warp time along with the start time, so a fresh player has no carried-over warp.
	/// </summary>
	public void InitStartTime()
	{
		this.SetInitialStartTime(Main.getTime());
		m_stats.Set(TagEnum.time_warp_time, 0);
	}
	
	/// <summary>
	/// Builds a snapshot for replays. It uses the full stats object and leaves out the spell
	/// inventory, toll times and social networks. Tag keys are written with TagEnum.ToString().
	/// </summary>
	public object GetReplaySaveData()
    {
		Dictionary<string, object> replayData = new Dictionary<string, object>();
		replayData["name"] = this.id.name;
		replayData["stats"] = this.m_stats.GetFullSaveObject();
		replayData["lifetimeQuestStats"] = this.m_lifetimeQuestStats.GetSaveObject();
        replayData["attribs"] = this.attribs.GetSaveData();
        replayData["stash"] = this.m_stash;
		replayData["battleConsumptionHistory"] = this.battleConsumptionHistory;
		replayData["m_league"] = this.m_league.GetSaveObject();

        Dictionary<string, object> tempBags = new Dictionary<string, object>();
        foreach (TagEnum key in m_marbleBags.Keys)
        {
            tempBags[key.ToString()] = m_marbleBags[key].GetSaveData();
        }
        replayData["m_marbleBags"] = tempBags;

		replayData["m_playerLevel"] = m_playerLevel;
		
		Dictionary<string, int> tempBoosts = new Dictionary<string, int>();
		foreach (KeyValuePair<TagEnum, FuzzedInt> pair in m_boostInventory)
		{
			tempBoosts.Add(pair.Key.ToString(), pair.Value.Get(ref BoostHelper.boostInventoryCoefficients));
		}
		replayData["m_boostInventory"] = tempBoosts;
		
		Dictionary<string, int> tempLevels= new Dictionary<string, int>();
		foreach (KeyValuePair<TagEnum, FuzzedInt> pair in m_spellLevels)
		{
			tempLevels.Add(pair.Key.ToString(), pair.Value.Get(ref SpellMgr.spellLevelCoefficients));
		}
		replayData["m_spellLevels"] = tempLevels;

		return replayData;
	}
	
	public bool HasBeenLoaded()
    {
    	return m_loadComplete;
    }
	
	/// <summary>
	/// Throws until LoadData has run, so a freshly reset model cannot overwrite a real save.
	/// </summary>
	public object GetSaveData()
	{
		if (!m_loadComplete)
		{
			DBG.Log("Tryign to save an uninitialized player", DBG.LogSeverity.SEVERE);
			throw new System.Exception("Tryign to save an uninitialized player");
		}
		
		Dictionary<string, object> obj = new Dictionary<string, object>();

		// The seen times are copied into attribs before attribs is serialized, so they are saved
		// with it; invariant culture keeps the decimal separator fixed.
		attribs.attribs[ATTRIB_LAST_MESSAGE_SEEN_TIME] = m_lastMessageSeenTime.ToString(CultureInfo.InvariantCulture);
		attribs.attribs[ATTRIB_LAST_MAIL_SEEN_TIME] = m_lastMailSeenTime.ToString(CultureInfo.InvariantCulture);
		attribs.attribs[ATTRIB_LAST_TROOP_REQUEST_TIME] = m_lastTroopRequestTime.ToString(CultureInfo.InvariantCulture);
		
		obj["name"] = this.id.name;
		obj["id"] = this.id.id;
		obj["stats"] = m_stats.GetSaveObject();
		obj["lifetimeQuestStats"] = this.m_lifetimeQuestStats.GetSaveObject();
		obj["attribs"] = this.attribs.GetSaveData();
		obj["stash"] = this.m_stash;
		
		obj["battleConsumptionHistory"] = this.battleConsumptionHistory;

		obj["networks"] = SocialNetworkMgr.instance.GetSaveObject();

		Dictionary<string, int> tempInv = new Dictionary<string, int>();
		foreach (KeyValuePair<TagEnum, FuzzedInt> pair in m_spellInventory)
		{
			tempInv.Add(pair.Key.ToString(), pair.Value.Get(ref SpellMgr.spellCountCoefficients));
		}
		
		Dictionary<string, int> tempLevels= new Dictionary<string, int>();
		foreach (KeyValuePair<TagEnum, FuzzedInt> pair in m_spellLevels)
		{
			tempLevels.Add(pair.Key.ToString(), pair.Value.Get(ref SpellMgr.spellLevelCoefficients));
		}

		// LoadData reads these back only when they arrive as a double array and casts each to
		// long, so a saved 1000.0001 loads as 1000.
		List<double> roadCollectTimes = new List<double>();
		foreach (FuzzedLong fuzzedTime in m_tollCollectTimes)
		{
			roadCollectTimes.Add(fuzzedTime.Get(ref TollMgr.roadTimeCoefficients) + 0.0001d);
		}

		obj["m_spellInventory"] = tempInv;
		obj["m_spellLevels"] = tempLevels;
		obj["m_tollCollectTimes"] = roadCollectTimes;
		obj["m_leagueBoatLastSpawnTime"] = m_leagueBoatLastSpawnTime;
		obj["m_league"] = m_league.GetSaveObject();
		obj["m_pid"] = m_pid.GetSaveObject();
		Dictionary<string, int> tempResetPoints= new Dictionary<string, int>();
		foreach (TagEnum key in m_lifetimeQuestStatResetPoints.Keys)
		{
			tempResetPoints[Tag.GetStringFromTag(key)] = m_lifetimeQuestStatResetPoints[key];
		}
		obj["m_lifetimeQuestStatResetPoints"] = tempResetPoints;
		
		
		Dictionary<string, object> tempBags = new Dictionary<string, object>();
		foreach (TagEnum key in m_marbleBags.Keys)
		{
			tempBags[Tag.GetStringFromTag(key)] = m_marbleBags[key].GetSaveData();
		}
		obj["m_marbleBags"] = tempBags;

		obj["m_playerLevel"] = m_playerLevel;
		
		Dictionary<string, int> tempBoosts = new Dictionary<string, int>();
		foreach (KeyValuePair<TagEnum, FuzzedInt> pair in this.m_boostInventory)
		{
			tempBoosts.Add(pair.Key.ToString(), pair.Value.Get(ref BoostHelper.boostInventoryCoefficients));
		}
		obj["m_boostInventory"] = tempBoosts;
		
		obj["m_unseenDefenseHistories"] = m_unseenDefenseHistories;
		
		obj["m_unseenAttackHistories"] = m_unseenAttackHistories;

		obj["m_unseenBattleNotifs"] = m_unseenBattleNotifs;

		// The computed gold and food totals are written for other readers; LoadData in this class
		// does not read "g" or "f".
		obj["g"] = GetTotalStat(TagEnum.GOLD);
		obj["f"] = GetTotalStat(TagEnum.FOOD);

		return obj;
	}

	/// <summary>
	/// Only GEMS entries are applied, as SimAdd of the quantity parsed from a string; all other
	/// types in the list are ignored.
	/// </summary>
	public void LoadLegacyInventory(object obj)
	{

		Dictionary<string, object>[] inventory = obj as Dictionary<string, object>[];
		
		foreach(Dictionary<string, object> inv in inventory)
		{
			
			TagEnum type = Tag.GetTagFromString(inv["type"] as string);
			if (type == TagEnum.GEMS)
				this.SimAdd(type, int.Parse((string)inv["quantity"]));
		}

	}

	// Apply non-persistent stat increases from a nation config
	public void ProcessNonPersistentNationDelta( TagEnum nation, bool shouldSubtractNonPersistentDeltas = false)
	{
		// A nation with no config changes nothing.
		NationConfig config = NationConfig.Get(nation);
		if (config != null)
		{
			foreach (DeltaConfig deltaConfig in config.nonPersistentPlayerDeltas)
			{
				if (shouldSubtractNonPersistentDeltas)
				{
					// Subtraction is skipped for stats whose total is already 0 or less, so
					// removing a bonus twice does not push the stat further down.
					if (this.GetTotalStat (deltaConfig.tag) > 0)
					{
						this.SubtractNonPersistent(deltaConfig.tag, deltaConfig.GetAmount());
					}
				}
				else
				{
					this.AddNonPersistent(deltaConfig.tag, deltaConfig.GetAmount());
				}
			}
		}
	}
	
	public void LoadNonPersistentNationBonuses()
	{
		TagEnum nation = this.GetDesiredNation();
		TagEnum typedNation = this.GetNation();
		// The desired nation's bonuses take precedence. NULL (no desired nation saved) and
		// DEFAULT both fall back to the actual nation.
		if (nation != TagEnum.NULL && nation != TagEnum.DEFAULT)
		{
			// Applies the desired nation's bonuses instead of the actual nation's, never both.
			this.ProcessNonPersistentNationDelta(nation);
		}
		else
		{
			this.ProcessNonPersistentNationDelta(typedNation);
		}
	}
	
	/// <summary>
	/// DEFAULT means no nation has been picked yet.
	/// </summary>
	public bool HasSelectedNation()
	{
		if (GetNation() == TagEnum.DEFAULT)
		{
			return false;
		}
		return true;
	}
	
	public bool HasSelectedDesiredNation()
	{
		return attribs.attribs.ContainsKey(ATTRIB_DESIRED_NATION); 
	}
	
	/// <summary>
	/// Choosing DEFAULT only updates the stored nation; any other nation first removes the current
	/// nation's bonuses (and, by default, the desired nation's), then applies the new one. The
	/// nation-specific displays are refreshed in both cases.
	/// </summary>
	public void SetNation(TagEnum nation, bool clearDesiredNationBonus = true)
	{
		if (nation != TagEnum.DEFAULT)
		{
			ClearNationBonuses(true, clearDesiredNationBonus);
			ProcessNonPersistentNationDelta(nation);
		}

		m_nation = nation;
		attribs.attribs[ATTRIB_NATION] = nation.ToString();
		
		Main.GetInstance().RefreshNationSpecificDisplays();
	}
	
	public void SetStoreTab(string tab)
	{
		attribs.attribs[ATTRIB_CURRENT_STORE_TAB] = tab;
	}
	
	/// <summary>
	/// Clears the desired nation's bonuses, and by default the actual nation's too, before
	/// recording and applying the new desired nation.
	/// </summary>
	public void SetDesiredNation(TagEnum nation, bool clearNationBonus = true)
	{
		ClearNationBonuses(clearNationBonus, true);
		
		attribs.attribs[ATTRIB_DESIRED_NATION] = nation.ToString();

		m_desiredNation = nation;

		ProcessNonPersistentNationDelta(nation);
	}

	/// <summary>
	/// The nation is cleared first. When it is not DEFAULT, that step also resets the desired
	/// nation to DEFAULT, so the desired-nation step after it finds nothing to subtract.
	/// </summary>
	public void ClearNationBonuses(bool clearNationBonus = true, bool clearDesiredNationBonus = true)
	{
		if (clearNationBonus)
		{
			TryClearNationBonus();
		}
		
		if (clearDesiredNationBonus)
		{
			TryClearDesiredNationBonus();
		}
	}
	
	/// <summary>
	/// Also drops the desired-nation attribute and field, so after this the player has neither
	/// bonus source.
	/// </summary>
	private void TryClearNationBonus()
	{
		if (GetNation() != TagEnum.DEFAULT)
		{
			ProcessNonPersistentNationDelta(this.GetNation(), true);
			
			attribs.attribs[ATTRIB_NATION] = TagEnum.DEFAULT.ToString();
			attribs.attribs.Remove(ATTRIB_DESIRED_NATION);

			m_desiredNation = TagEnum.DEFAULT;
		}
	}
	
	/// <summary>
	/// A desired nation of NULL, as loaded from a save without one, is not DEFAULT, so this also
	/// runs the subtraction for it.
	/// </summary>
	private void TryClearDesiredNationBonus()
	{
		if (GetDesiredNation() != TagEnum.DEFAULT) 
		{
			ProcessNonPersistentNationDelta(this.GetDesiredNation(), true);
			attribs.attribs.Remove(ATTRIB_DESIRED_NATION);
			m_desiredNation = TagEnum.DEFAULT;
		}
	}
	
	TagEnum m_nation = TagEnum.DEFAULT;
	
	public TagEnum GetNation()
	{
		return m_nation;
	}

	/// <summary>
	/// NULL means the save had no desired nation; DEFAULT means none or cleared.
	/// </summary>
	TagEnum m_desiredNation;

	public TagEnum GetDesiredNation()
	{
		return m_desiredNation;
	}
	
	/// <summary>
	/// Returns null if the key was removed; PlayerModelReset normally keeps it set.
	/// </summary>
	public string GetCurrentStoreTab()
	{
		string storeTab;
		attribs.attribs.TryGetValue(ATTRIB_CURRENT_STORE_TAB, out storeTab);
		
		return storeTab;
	}

	/// <summary>
	/// The cooldown setting is in minutes: with 10 minutes and 120 seconds elapsed, 480 seconds
	/// remain. The result goes negative once the cooldown has passed.
	/// </summary>
	public double GetTroopRequestTimeRemaining() {
		return 60 * GlobalVars.troopRequestCooldown - (Main.getTime() - m_lastTroopRequestTime);
	}

	
	/// <summary>
	/// Rate-limits help to one fulfillment per MESSAGE_COOLDOWN and returns false inside that
	/// window. The cooldown starts when the save is issued, not when the server confirms it.
	/// </summary>
	public bool FulfillEntitySpeedupRequest(SpeedUpRequestMessage message, System.Action<Dictionary<string, object>> OnComplete)
	{
		if (Main.getTime() - m_lastSpeedupRequestFulfilledTime < MESSAGE_COOLDOWN)
		{
			return false;
		}
		EntitySpeedUpFulfillmentModel fm = new EntitySpeedUpFulfillmentModel();
		fm.fulfillerId = message.GetMessage().messangerId;
		fm.fulfillerName = this.id.name;
		fm.processed = 0;
		fm.requestModelId = message.GetMessage().id;
		fm.requesterId = message.GetMessage().messangerId;
		fm.requesterTime = message.GetMessage().time;
		fm.entity = message.uniqueEntityId;
		fm.time = Main.getTime();
		
		fm.Save(this, OnComplete);
		this.m_lastSpeedupRequestFulfilledTime = fm.time;

		return true;
	}
	
	/// <summary>
	/// Re-posts a speedup request with the current time. The UI swap happens first; the server call
	/// then either confirms it or swaps the old message back. The entity's last request time is
	/// updated without waiting for the server.
	/// </summary>
	public void BumpMessage (EntityController ec, SpeedUpRequestMessage message)
	{
		double oldTime = ec.GetLastSpeedupRequestTime();
		double currentTime = Main.getTime();
		
		// A new CoreMessage is built rather than changing the old one, so the original stays
		// intact for the restore on failure.
		CoreMessage messageCopy = new CoreMessage();
		messageCopy.id = message.GetMessage().id;
		messageCopy.language = message.GetMessage().language;
		messageCopy.messangerId = message.GetMessage().messangerId;
		messageCopy.roomId = message.GetMessage().roomId;
		messageCopy.type = message.GetMessage().type;
		messageCopy.time = currentTime;
		
		SpeedUpRequestMessage bumpedMessage = new SpeedUpRequestMessage();
		bumpedMessage.capacity = message.capacity;
		bumpedMessage.messageString = message.messageString;
		bumpedMessage.messangerName = message.messangerName;
		bumpedMessage.message = messageCopy;
		bumpedMessage.userID = message.userID;
		
		//Call the ui first so everything is shown as bumped before we take windows down
		WinMgr.GetInstance().chatWin.DeleteMessage(message);
		WinMgr.GetInstance().chatWin.AddMessage(bumpedMessage);
		
		Main.GetInstance().GetServer().BumpMessage(GetClanId().ToString(), CoreMessage.Type.SPEED_UP_REQUEST.ToString(), oldTime, currentTime, (bool success) =>
		                                           {		
			if (!success) {
				WinMgr.GetInstance().chatWin.DeleteMessage(bumpedMessage);
				WinMgr.GetInstance().chatWin.AddMessage(message);
			}
		});
		
		ec.SetLastSpeedupRequestTime(currentTime);
		Main.GetInstance().UpdateEntity(ec);
	}
	
	/// <summary>
	/// Same bump as BumpMessage for troop requests. The old time passed to the server is
	/// m_lastTroopRequestTime, so it must still hold the time of the request being bumped when this
	/// is called.
	/// </summary>
	public void BumpTroopRequestMessage(TroopRequestMessage message)
	{
		double currentTime = Main.getTime();
		CoreMessage messageCopy = new CoreMessage();
		messageCopy.id = message.GetMessage().id;
		messageCopy.language = message.GetMessage().language;
		messageCopy.messangerId = message.GetMessage().messangerId;
		messageCopy.roomId = message.GetMessage().roomId;
		messageCopy.type = message.GetMessage().type;
		messageCopy.time = currentTime;
		
		TroopRequestMessage bumpedMessage = new TroopRequestMessage();
		bumpedMessage.capacity = message.capacity;
		bumpedMessage.messageString = message.messageString;
		bumpedMessage.messangerName = message.messangerName;
		bumpedMessage.message = messageCopy;
		bumpedMessage.userID = message.userID;
		
		//Call the ui first so everything is shown as bumped before we take windows down
		WinMgr.GetInstance().chatWin.DeleteMessage(message);
		WinMgr.GetInstance().chatWin.AddMessage(bumpedMessage);
		// The donation count is carried over to the new message after it is added to the window.
		bumpedMessage.SetTroopsDonated(message.GetNumTroopsDonated());
		
		Main.GetInstance().GetServer().BumpMessage(GetClanId().ToString(), CoreMessage.Type.TROOP_REQUEST.ToString(), m_lastTroopRequestTime, currentTime, (bool success) =>
		                                           {
			if (!success)
			{
				WinMgr.GetInstance().chatWin.DeleteMessage(bumpedMessage);
				WinMgr.GetInstance().chatWin.AddMessage(message);
			}
		});
		
		// The cooldown restarts at the bump time even if the server later rejects the bump.
		m_lastTroopRequestTime = currentTime;
		
		Main.GetInstance().SavePlayerModel();
	}

	/// <summary>
	/// Posts a new speedup request to alliance chat. The message appears at once and is withdrawn
	/// if saving fails; only a successful save attaches the message id to the entity.
	/// </summary>
	public void SendOutEntitySpeedupRequest(EntityController ec)
	{
		// The capacity comes from the TENDS maximum of the model that owns the entity.
		int maxPoints = ec.pm.GetTotalMaxStat(TagEnum.TENDS);

		double currentTime = Main.getTime();
		SpeedUpRequestMessage srm = CoreMessage.CreateSpeedUpRequestMessage(this, currentTime, ec, maxPoints);
		srm.userID = this.id.id;
		WinMgr.GetInstance().chatWin.AddMessage(srm);
		
		Main.GetInstance().GetServer().SaveMessage(srm, (bool success) =>
		                                           {
			if (success)
			{
				ec.SetCurrentSpeedUpRequest(srm.GetMessage().id);
				Main.GetInstance().UpdateEntity(ec);
			}
			else
			{
				WinMgr.GetInstance().chatWin.DeleteMessage(srm);
			}
		});
		
		ec.SetLastSpeedupRequestTime(currentTime);
		Main.GetInstance().UpdateEntity(ec);
	}

	
	/// <summary>
	/// An own troop request whose time matches m_lastTroopRequestTime within DOUBLE_PRECISION_CHECK
	/// is bumped instead of posted again, so each player has one live request at a time.
	/// </summary>
	public void SendOutTroopRequest()
	{
		//Detect a request already sent at the last request time and bump it instead 
		List<IMessage> fulfillmentMessages = WinMgr.GetInstance().chatWin.GetFulfillmentMessages();
		foreach (IMessage m in fulfillmentMessages)
		{
			if (m.GetMessage().type == CoreMessage.Type.TROOP_REQUEST &&
				System.Math.Abs(m.GetMessage().time - m_lastTroopRequestTime) < GlobalVars.DOUBLE_PRECISION_CHECK &&
				m.GetMessage().messangerId == this.id.id)
			{
				this.BumpTroopRequestMessage((TroopRequestMessage)m);
				return;
			}
		}
		
		double currentTime = Main.getTime();
		int currentTroopDonation = 0;
		List<TroopModel> troopsOnServer = this.GetDonatedTroops();
		if (troopsOnServer != null)
		{
			foreach (TroopModel tm in troopsOnServer)
			{
				currentTroopDonation += tm.numTroops;
				
			}
		}
		
		// Need is DONATE capacity minus troop population already received: capacity 20 with 12
		// already donated gives 8.
		int troopNeed = GetTotalMaxStat(TagEnum.DONATE) - currentTroopDonation;
		TroopRequestMessage trm = CoreMessage.CreateTroopRequestMessage(this, currentTime, troopNeed);
		trm.userID = this.id.id;
		WinMgr.GetInstance().chatWin.AddMessage(trm);
		trm.SetTroopsDonated(trm.GetNumTroopsDonated());
		
		Main.GetInstance().GetServer().SaveMessage(trm, (bool success) =>
		                                           {
			if (!success)
			{
				WinMgr.GetInstance().chatWin.DeleteMessage(trm);
			}
		});
		
		// The cooldown starts when the request is sent and is saved at once, so it holds across
		// restarts even if the server save fails.
		m_lastTroopRequestTime = currentTime;
		
		Main.GetInstance().SavePlayerModel();
		
		GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc ("action_requested_troops"));

		if (Main.GetInstance().pm.Alliance != null)
		{
			Clan2 alliance = Main.GetInstance().pm.Alliance;
			Analytics.GetEvent<AllianceUserEvent>().RequestTroops(alliance.clanId, troopNeed);
		}
	}

	/// <summary>
	/// False during the cooldown. After that it allows a request if the donated population is below
	/// the DONATE total or nothing has been donated; a null donation list counts as nothing
	/// donated.
	/// </summary>
	public bool CanTroopRequest()
	{
		// already done recently
		if (GetTroopRequestTimeRemaining() > 0)
		{
			return false;
		}

		int currentTroopDonation = 0;
		List<TroopModel> troopsOnServer = this.GetDonatedTroops();
		if (troopsOnServer != null)
		{
			foreach (TroopModel tm in troopsOnServer)
			{
				currentTroopDonation += tm.numTroops;
				
			}
		}
		else
		{
			DBG.Log("Null donated troops on can troop request call", DBG.LogSeverity.INFO);
		}
		
		return currentTroopDonation < GetTotalStat(TagEnum.DONATE) || currentTroopDonation <= 0;
	}
	
	/// <summary>
	/// Replaces the local GEMS stat with the server's value and reports the old and new values as a
	/// gift event; a value that is not a boxed int is ignored.
	/// </summary>
	public void LoadResourceGiftData(object objData)
	{
		Dictionary<string, object> obj = objData as Dictionary<string, object>;
		
		object statsObj;
		obj.TryGetValue("stats", out statsObj);
		if (statsObj != null)
		{
			Dictionary<string, object> statsDict = statsObj as Dictionary<string, object>;
			object oldGemData;
			statsDict.TryGetValue("GEMS", out oldGemData);
			if (oldGemData != null && oldGemData is int)
			{
				int newgems = (int)oldGemData;
				
				int oldGems = m_stats.Get(TagEnum.GEMS);
				m_stats.Set(TagEnum.GEMS, newgems);
				
				Analytics.Platform.GiftEvent(TagEnum.GEMS, newgems, oldGems);
			}									
		}
	}

	/// <summary>
	/// Copies GEMS and the starter-pack flag from the server purchase data. Each is applied only
	/// when it arrives as a boxed int.
	/// </summary>
	public void LoadPurchaseData(object objData)
	{
		Dictionary<string, object> obj = objData as Dictionary<string, object>;
		
		object statsObj;
		obj.TryGetValue("stats", out statsObj);
		if (statsObj != null)
		{
			Dictionary<string, object> statsDict = statsObj as Dictionary<string, object>;
			object oldGemData;
			statsDict.TryGetValue("GEMS", out oldGemData);
			if (oldGemData != null && oldGemData is int)
			{
				int newgems = (int)oldGemData;
				
				m_stats.Set(TagEnum.GEMS, newgems);
			}
			
			object retVal;
            statsDict.TryGetValue("STAT_STARTER_PACK_PURCHASED", out retVal);
			if (retVal != null && retVal is int)
			{
				int newRetVal = (int)retVal;
                m_stats.Set(TagEnum.STAT_STARTER_PACK_PURCHASED, newRetVal);
			}
		}
	}

	/// <summary>
	/// Loads spell counts and levels once per reset. The loaded flag is set only when an inventory
	/// block is present, so data without one can be loaded again later.
	/// </summary>
	public void LoadSpellData(object data)
	{
		if (m_spellDataLoaded)
		{
			return;
		}

		var obj = data as Dictionary<string, object>;

		if (obj == null)
			return;

		if (obj.ContainsKey("m_spellInventory") && obj["m_spellInventory"] != null)
		{
			foreach (KeyValuePair<string, object> pair in obj["m_spellInventory"] as Dictionary<string, object>)
			{
				m_spellInventory[Tag.GetTagFromString(pair.Key)] = FuzzedInt.Create(ref SpellMgr.spellCountCoefficients, (int)pair.Value);
			}
			m_spellDataLoaded = true;
		}
	
		if (obj.ContainsKey("m_spellLevels") && obj["m_spellLevels"] != null)
		{
			foreach (KeyValuePair<string, object> pair in obj["m_spellLevels"] as Dictionary<string, object>)
			{
				TagEnum spellTag = Tag.GetTagFromString(pair.Key);
				SpellConfig spellConfig = SpellConfig.Get(spellTag);
				if (spellConfig != null)
				{
					int loadedLevel = (int)pair.Value;
					// Levels are clamped to the config maximum (a saved 12 with a max of 10 loads
					// as 10), and spells with no config are dropped.
					int levelToSet = System.Math.Min(loadedLevel, spellConfig.GetMaxLevel());
					m_spellLevels[spellTag] = FuzzedInt.Create(ref SpellMgr.spellLevelCoefficients, levelToSet);
				}
			}
		}
		
		
	}
	
	/// <summary>
	/// Replaces all state with a saved dictionary. It resets first, then reads stats, attribs,
	/// nations, spells and the optional sections, each only when present, and finally sets up the
	/// start time and the main player's music and asset sync.
	/// </summary>
	public void LoadData(object objData)
	{
		PlayerModelReset();
		
		Dictionary<string, object> data = objData as Dictionary<string, object>;
		
		// Set before the fields are read, so nothing during loading is refused as an uninitialised
		// save.
		m_loadComplete = true;

		m_stats.LoadObject(data["stats"]);

		// Gold or food kept in base stats is moved to the storages through SimAdd, then the base
		// stat is zeroed so GetTotalStat does not count it from m_stats as well.
		int currentGold = m_stats.Get(TagEnum.GOLD);
		if (currentGold > 0)
		{
			this.SimAdd(TagEnum.GOLD, currentGold);
			m_stats.Set(TagEnum.GOLD, 0);
		}

		int currentFood = m_stats.Get(TagEnum.FOOD);
		if (currentFood > 0)
		{
			this.SimAdd(TagEnum.FOOD, currentFood);
			m_stats.Set(TagEnum.FOOD, 0);
		}
		
		attribs.LoadData(data["attribs"]);
		
		string nation;
		attribs.attribs.TryGetValue(ATTRIB_NATION, out nation);
		// The nation tag is looked up in upper case; an unknown name gives NULL, which is replaced
		// with DEFAULT.
		m_nation = Tag.GetTagFromString(nation.ToUpper());
		if (m_nation == TagEnum.NULL)
		{
			m_nation = TagEnum.DEFAULT;
		}

		string desiredNation;
		attribs.attribs.TryGetValue(ATTRIB_DESIRED_NATION, out desiredNation);
		// A missing desired nation becomes NULL, which is distinct from DEFAULT.
		// LoadNonPersistentNationBonuses treats both as "use the actual nation".
		m_desiredNation = desiredNation == null ? TagEnum.NULL : Tag.GetTagFromString(desiredNation);

		LoadSpellData(data);
		// Toll times are read only when they deserialize as a double array; any other shape is
		// ignored.
		if (data.ContainsKey("m_tollCollectTimes") && data["m_tollCollectTimes"] != null 
			&& data["m_tollCollectTimes"] is double[])
		{
			foreach (double time in data["m_tollCollectTimes"] as double[])
			{
				this.m_tollCollectTimes.Add(FuzzedLong.Create(ref TollMgr.roadTimeCoefficients, (long) time));
			}
		}
		if (data.ContainsKey("m_leagueBoatLastSpawnTime"))
		{
			this.m_leagueBoatLastSpawnTime = System.Convert.ToDouble(data["m_leagueBoatLastSpawnTime"]);
		}

		if (data.ContainsKey("m_league"))
		{
			m_league.LoadObject(data["m_league"]);
		}

		if (data.ContainsKey("m_pid"))
		{
			m_pid.LoadObject(data["m_pid"]);
		}
		
		// Social network data belongs to the signed-in player, so it is loaded only when this
		// model's id matches the main player's.
		if (data.ContainsKey("networks") && Main.GetInstance().pm.id.id == this.id.id)
		{
			SocialNetworkMgr.instance.Load(data["networks"] as Dictionary<string, object>);
		}
		
        if (data.ContainsKey("stash"))
        {
	        Dictionary<string, object> stash = data["stash"] as Dictionary<string, object>;
	        foreach(string type in stash.Keys)
	        {
		        Dictionary<string, object> myType = stash[type] as Dictionary<string, object>;
		        m_stash[type] = new Dictionary<int, int>();
		        foreach(string level in myType.Keys)
		        {
			        // Stash levels are saved as string keys and parsed back to int; counts must
			        // unbox as int.
			        m_stash[type][int.Parse(level)] = (int)myType[level];
				}
			}
		}
        if (data.ContainsKey("m_lifetimeQuestStatResetPoints"))
        {
			foreach (KeyValuePair<string, object> pair in data["m_lifetimeQuestStatResetPoints"] as Dictionary<string, object>)
			{
				m_lifetimeQuestStatResetPoints[Tag.GetTagFromString(pair.Key)] = (int)pair.Value;
			}
		}
        if (data.ContainsKey("name"))
        {
			this.id.name = data["name"] as string;
        }
        if (data.ContainsKey("id"))
        {
			this.id.id = (int)data["id"];
        }

        if (data.ContainsKey("m_marbleBags"))
        {
			Dictionary<string, object> tempBags = data["m_marbleBags"] as Dictionary<string, object>;
			foreach (string key in tempBags.Keys)
			{
                m_marbleBags[Tag.GetTagFromString(key)] = new MarbleBag();
                m_marbleBags[Tag.GetTagFromString(key)].LoadData(tempBags[key]);
			}
        }
        if (data.ContainsKey("lifetimeQuestStats"))
        {
			m_lifetimeQuestStats.LoadObject(data["lifetimeQuestStats"]);
        }
		
		if (data.ContainsKey("m_playerLevel"))
		{
			this.m_playerLevel = (int)data["m_playerLevel"];
		}

		if (data.ContainsKey("m_boostInventory") && data["m_boostInventory"] != null)
		{
			foreach (KeyValuePair<string, object> pair in data["m_boostInventory"] as Dictionary<string, object>)
			{
				this.m_boostInventory[Tag.GetTagFromString(pair.Key)] = FuzzedInt.Create(ref BoostHelper.boostInventoryCoefficients, (int)pair.Value);
			}
		}

		if (data.ContainsKey("m_unseenDefenseHistories"))
		{
			this.m_unseenDefenseHistories = (int)data["m_unseenDefenseHistories"];
		}

		if (data.ContainsKey("m_unseenAttackHistories"))
		{
			this.m_unseenAttackHistories = (int)data["m_unseenAttackHistories"];
		}

		if (data.ContainsKey("m_unseenBattleNotifs"))
		{
			// Uses Convert rather than a direct cast, so any numeric boxed type is accepted here.
			this.m_unseenBattleNotifs = System.Convert.ToInt32(data["m_unseenBattleNotifs"]);
		}

		if (attribs.attribs.ContainsKey(ATTRIB_CURRENT_STORE_TAB))
		{
			this.SetStoreTab(attribs.attribs[ATTRIB_CURRENT_STORE_TAB]);
		}

		// Seen and request times are parsed from attribs with Util.ParseSavedDouble, the reverse
		// of the invariant-culture strings written by GetSaveData.
		if (attribs.attribs.ContainsKey(ATTRIB_LAST_TROOP_REQUEST_TIME))
		{
			this.m_lastTroopRequestTime = Util.ParseSavedDouble(attribs.attribs[ATTRIB_LAST_TROOP_REQUEST_TIME]);
		}

		// The saved history replaces the one created in the constructor, so an unfinished battle
		// is still applied by ProcessBattleConsumptionHistory after a restart.
		if (data.ContainsKey("battleConsumptionHistory"))
		{
			this.battleConsumptionHistory = JsonReader.CoerceType<BattleConsumptionHistory>(data["battleConsumptionHistory"]);
		}

		if (attribs.attribs.ContainsKey(ATTRIB_LAST_MESSAGE_SEEN_TIME))
		{
			this.m_lastMessageSeenTime = Util.ParseSavedDouble(attribs.attribs[ATTRIB_LAST_MESSAGE_SEEN_TIME]);
		}

		if (attribs.attribs.ContainsKey(ATTRIB_LAST_MAIL_SEEN_TIME))
		{
			this.m_lastMailSeenTime = Util.ParseSavedDouble(attribs.attribs[ATTRIB_LAST_MAIL_SEEN_TIME]);
		}
		
		// A save without a start time gets one now, which also clears warp time.
		if (GetInitialStartTime() == 0)
		{
			this.InitStartTime();
		}
		
		// Troop levels may have changed with the new stats, so cached values are dropped and read
		// again on demand.
		this.m_cachedTroopLevels.Clear();

		// Only the main player picks the background track and, once the first-time flow is
		// finished, waits for asset bundles to sync.
		if (this == Main.GetInstance().pm)
		{
			AudioMgr.Stream((Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0) ? TagEnum.BG_ingame_01 : TagEnum.menu_music);
			if (GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0 && AssetBundleCache.OutOfSync)
			{
				AssetBundleDownloader.WaitForBundlesToSync();
			}
		}
	}
	
	/// <summary>
	/// Reuses an existing Clan2 or creates one, then loads it in place.
	/// </summary>
	public void LoadAlliance(object obj)
	{
		Dictionary<string, object> allianceData = obj as Dictionary<string, object>;

		if (this.Alliance == null)
		{
			this.Alliance = new Clan2();
		}

		this.Alliance.LoadData(allianceData);

		// check for updates
		if (!attribs.attribs.ContainsKey(ATTRIB_ALLIANCE_NAME) || !attribs.attribs.ContainsKey(ATTRIB_ALLIANCE_CREST))
		{
			// The name and crest attributes are filled from the alliance data only when either one
			// is missing, and the model is then saved; existing values are left as they are.
			attribs.attribs[ATTRIB_ALLIANCE_NAME] = this.Alliance.clanName;
			attribs.attribs[ATTRIB_ALLIANCE_CREST] = this.Alliance.crest.ToString();
			Main.GetInstance().SavePlayerModel();
		}
	}
	
	/// <summary>
	/// Reads the live town hall list only when the current world's town hall belongs to this model;
	/// otherwise it returns the battle snapshot, which is null before GatherHomeResourcesForBattle
	/// first runs.
	/// </summary>
	public List<TroopModel> GetDonatedTroops()
	{
		EntityController townHall = Util.GetCurrentWorldTownHall();

		if (townHall != null && townHall.pm == this)
		{
			return townHall.GetDonatedTroops();
		}

		return m_donatedTroopsAtHome;
	}

	/// <summary>
	/// At home the town hall's troops are cleared directly. Away, only a flag is set, and
	/// ProcessBattleConsumptionHistory clears the town hall later. In replays nothing happens.
	/// </summary>
	public void ClearDonatedTroops()
	{
		if (Main.GetInstance().IsAtPeacefulHome())
		{
			EntityController townHall = Main.GetInstance().tagQuery.GetOne(TagEnum.town_hall);

			if (townHall != null && townHall.pm == this)
			{
				townHall.ClearDonatedTroops();
				Main.GetInstance().UpdateEntity(townHall);
			}
			else{
				DBG.Log("Unable to find townhall for donated troops", DBG.LogSeverity.ERROR);
			}
		}
		else
		{
			if (!Main.GetInstance().IsInReplay())
			{
			this.battleConsumptionHistory.donatedTroopsConsumed = true;
		}
		}
	}

	/// <summary>
	/// Accepts one donated troop only at peaceful home. Its population must match its level config,
	/// and the total must fit within the DONATE stat. Troops go to this model's town hall or,
	/// failing that, its alliance gate.
	/// </summary>
	public void AddDonatedTroop(TroopModel troopModel)
	{
		if (Main.GetInstance().IsAtPeacefulHome())
		{
			int expectedTroopPop = TroopConfig.GetLevelConfig(troopModel.troopType, troopModel.level).popValue;
			if (troopModel.numTroops != expectedTroopPop)
			{
				DBG.Log("There was a problem accepting this donated troop 1", DBG.LogSeverity.ERROR);
				Analytics.GetEvent<ErrorEvent>().Error("donation_error", "AddDonatedTroops", "Troop pop mismatch");
				return;
			}

			int maxDonation = 0;
			List<TroopModel> currentTroops = this.GetDonatedTroops();

			if (currentTroops != null)
			{
				foreach (TroopModel tm in currentTroops)
				{
					maxDonation += tm.numTroops;
				}
				// Counts donated population, but at least one per troop: three troops of
				// population 2 give max(3, 6) = 6, and adding another 2 needs DONATE of at least
				// 8.
				maxDonation = System.Math.Max(currentTroops.Count, maxDonation);
			}


			if (maxDonation + troopModel.numTroops <= this.GetTotalStat(TagEnum.DONATE))
			{
				EntityController townHall = Main.GetInstance().tagQuery.GetOne(TagEnum.town_hall);
				EntityController allianceGate = Main.GetInstance().tagQuery.GetOne(TagEnum.alliance_gate);

				if (townHall != null && townHall.pm == this)
				{
					townHall.AddDonatedTroop(troopModel);
					Main.GetInstance().UpdateEntity(townHall);
				}
				else if (allianceGate != null && allianceGate.pm == this)
				{
					allianceGate.AddDonatedTroop(troopModel);
					Main.GetInstance().UpdateEntity(allianceGate);
				}
				else
				{
					DBG.Log("Unable to find townhall for donated troops", DBG.LogSeverity.ERROR);
				}
			}
			else
			{
				DBG.Log("There was a problem accepting this donated troop 2", DBG.LogSeverity.ERROR);
				Analytics.GetEvent<ErrorEvent>().Error("donation_error", "AddDonatedTroops", "Over donate limit");
			}
		}
		else
		{
			DBG.Log("Can not add troops while away", DBG.LogSeverity.ERROR);
		}
	}

	/// <summary>
	/// At home it asks the town hall or alliance gate; away it checks the snapshot.
	/// </summary>
	public bool HasDonatedTroops()
	{
		if (Main.GetInstance().IsAtPeacefulHome())
		{
			EntityController townHall = Main.GetInstance().tagQuery.GetOne(TagEnum.town_hall);
			EntityController allianceGate = Main.GetInstance().tagQuery.GetOne(TagEnum.alliance_gate);

			if (townHall != null && townHall.pm == this)
			{
				return townHall.HasDonatedTroops();
			}
			else if (allianceGate != null && allianceGate.pm == this)
			{
				return allianceGate.HasDonatedTroops();
			}
			else
			{
				DBG.Log("Unable to find townhall for donated troops", DBG.LogSeverity.ERROR);
				return false;
			}
		}
		else
		{
			return m_donatedTroopsAtHome.Count > 0;
		}
	}

	/// <summary>
	/// Donates one troop of the given type at this player's level and nation to another player's
	/// request. Pending counters in the status model rise right away and fall in the server
	/// callback. A troop leaves a camp only when the server reports a match.
	/// </summary>
	public void DonateTroop(TroopRequestMessage trm, TagEnum troopType)
	{
		int currentPendingCount;
		PlayerStatusModel psm = Main.GetInstance().psm;
		int level = this.GetTroopLevel(troopType);
		int troopPop = TroopConfig.GetLevelConfig(troopType, level).popValue;

		TroopModel troopModel = new TroopModel();
		troopModel.level = level;
		troopModel.nation = GetNation();
		troopModel.numTroops = troopPop;
		troopModel.troopType = troopType;

		//Build the fulfillment model container
		TroopRequestFulfillmentModel troopFulfillment = new TroopRequestFulfillmentModel();
		troopFulfillment.troopModel = troopModel;
		troopFulfillment.donaterId = this.id.id;
		troopFulfillment.donaterName = this.id.name;
		troopFulfillment.time = Main.getTime();
		troopFulfillment.troopRequestId = trm.GetMessage().id;
		troopFulfillment.requesterId = trm.GetMessage().messangerId;
		troopFulfillment.requesterTime = trm.GetMessage().time;
	
		Main.GetInstance().GetServer().TroopRequestFulfillmentSave2(troopFulfillment, this, (Dictionary<string,object> requestStatus) =>
                                                        {
                                                        	// In the callback each counter is decreased only if
                                                        	// it still exists; population counters go down by
                                                        	// this troop's population, not by 1.
                                                        	if (psm.pendingTroopDonationsByType.TryGetValue(troopType, out currentPendingCount))
                                                        	{
                                                        		psm.pendingTroopDonationsByType[troopType] = currentPendingCount - 1;
                                                        	}
                                                                                                                	
		                                                    if (psm.pendingTroopDonationsByUser.TryGetValue(troopFulfillment.requesterId, out currentPendingCount))
		                                                    {
				                                                psm.pendingTroopDonationsByUser[troopFulfillment.requesterId] = currentPendingCount - 1;
		                                                    }

		                                                    if (psm.pendingTroopDonationsByUserAsPop.TryGetValue(troopFulfillment.requesterId, out currentPendingCount))
		                                                    {
				                                                psm.pendingTroopDonationsByUserAsPop[troopFulfillment.requesterId] = currentPendingCount - troopPop;
		                                                    }

		                                                    if (requestStatus != null)
															{
																// A "success" count of 0 means nothing matched: the
																// pending counters have already been decreased, but
																// no troop is removed and no stats are recorded.
																int numMatches = int.Parse(requestStatus["success"].ToString());
																if (numMatches > 0)
																{
																	int totalTroopsDonated = int.Parse(requestStatus["troops_donated"].ToString());
																	int numTroopsDonatedByMe = int.Parse(requestStatus["troops_donated_by_me"].ToString());
																	
																	//messages need to know the total amount in order to determine when the request is fulfilled		
																	trm.ProcessFulfillments(trm.capacity - totalTroopsDonated, numTroopsDonatedByMe);

																	//extract troop from troop camp
																	bool updatedCamp = false;
																	// Only the first camp holding this troop type gives
																	// one up; the lifetime stat and analytics depend on
																	// a camp being found.
																	foreach (EntityController camp in Main.GetInstance().tagQuery.Get(TagEnum.troop_camp))
																	{
																		if (camp.GetTroopCount(troopType) > 0)
																		{
																			camp.DoTroopDonation(troopType);
																			Main.GetInstance().UpdateEntity(camp);
																			updatedCamp = true;
																			break;
																		}
																	}
																	
																	if (updatedCamp)
																	{
																		QuestMgr.AddLifetimeStat(TagEnum.donate_troop, 1);
																		if (Main.GetInstance().pm.Alliance != null)
																		{
																			Clan2 alliance = Main.GetInstance().pm.Alliance;
                        													Analytics.GetEvent<AllianceUserEvent>().DonateTroops(alliance.clanId);
																		}
																	}	
																}
															}
		                                                 });

		//Be optimistic and bump our count
		if (psm.pendingTroopDonationsByType.TryGetValue(troopType, out currentPendingCount))
		{
			// This runs after the server call is issued; the callback's decrease only succeeds if
			// the key already exists by the time the callback runs.
			psm.pendingTroopDonationsByType[troopType] = currentPendingCount + 1;
		}
		else
		{
			psm.pendingTroopDonationsByType[troopType] = 1;
		}
		
		if (psm.pendingTroopDonationsByUser.TryGetValue(troopFulfillment.requesterId, out currentPendingCount))
		{
			psm.pendingTroopDonationsByUser[troopFulfillment.requesterId] = currentPendingCount + 1;
		}
		else
		{
			psm.pendingTroopDonationsByUser[troopFulfillment.requesterId] = 1;
		}

		if (psm.pendingTroopDonationsByUserAsPop.TryGetValue(troopFulfillment.requesterId, out currentPendingCount))
		{
			psm.pendingTroopDonationsByUserAsPop[troopFulfillment.requesterId] = currentPendingCount + troopPop;
		}
		else
		{
			psm.pendingTroopDonationsByUserAsPop[troopFulfillment.requesterId] = troopPop;
		}

		//Update chat window (in this instance update the fulfillment display on the request)
		trm.UpdateUI();		
	}

	/// <summary>
	/// Spell and troop use is recorded only outside replays, but the model is saved either way.
	/// </summary>
	public void OnSpellCast(TagEnum spell)
	{
		if (!Main.GetInstance().IsInReplay())
		{
			this.battleConsumptionHistory.UpdateSpellConsumption(spell);
		}
		
		Main.GetInstance().SavePlayerModel();
	}
	
	public void OnTroopDeployed(TagEnum troop)
	{
		if (!Main.GetInstance().IsInReplay())
		{
			this.battleConsumptionHistory.UpdateTroopConsumption(troop);
		}
		
		Main.GetInstance().SavePlayerModel();
	}

	/// <summary>
	/// Clearing first means that away from home this only sets the donatedTroopsConsumed flag for
	/// later processing; the marker entity is then placed, and the drop is recorded as a replay
	/// command outside replays.
	/// </summary>
	public void DropDonatedTroops(Vector3 pos)
	{
		this.ClearDonatedTroops();
		Main.GetInstance().SavePlayerModel();
	
		EntityController anEC;

		anEC = GameObjectFactory.CreateEntityByConfig(TagEnum.donated_troops_marker, this);
		anEC.SetPosition(pos);
		Main.GetInstance().AddToSimulation(anEC);

		if (!Main.GetInstance().IsInReplay())
		{
			Main.GetInstance().AddReplayCommand(new DropDonatedTroopsReplayCommand(pos));
		}
	}
	
	/// <summary>
	/// Same flow as DropDonatedTroops, with the mercenary flag recorded in the battle history
	/// instead of clearing donated troops.
	/// </summary>
	public void DropMercenaryArmy(Vector3 pos)
	{
		AudioMgr.Play(TagEnum.mercenary_army_marker, AudioClipAction.Place); 
		
		if (!Main.GetInstance().IsInReplay())
		{
			this.battleConsumptionHistory.mercsConsumed = true;
		}
		Main.GetInstance().SavePlayerModel();

		
		EntityController anEC;
		
		anEC = GameObjectFactory.CreateEntityByConfig(TagEnum.mercenary_army_marker, this);
		anEC.SetPosition(pos);
		Main.GetInstance().AddToSimulation(anEC);
		
		if (!Main.GetInstance().IsInReplay())
		{
			Main.GetInstance().AddReplayCommand(new DropMercenariesReplayCommand(pos));
		}
	}
	
	/// <summary>
	/// int.Parse throws if AGE is missing from the loaded attribs or not numeric.
	/// </summary>
	public int GetAge()
	{
		return int.Parse(attribs.attribs["AGE"]);
	}

	public int GetMaxResourceQuantity(TagEnum key)
    {        
		return GetTotalMaxStat(key);
    }
    
    /// <summary>
    /// Strictly less than the maximum, so a full store reports false.
    /// </summary>
    public bool CanHoldMoreResource(TagEnum key)
    {
    	int total = GetTotalStat(key);
		int max = GetMaxResourceQuantity(key);
        return total < max;
    }
	
	public void UpgradeTroopLevel(TagEnum troopType)
	{
		// The level stat name is the troop tag name plus "_level"; the cached value for this troop
		// is dropped so the next GetTroopLevel reads the new stat.
		TagEnum key = Tag.GetTagFromString(Tag.GetStringFromTag(troopType) + "_level");
		TagEnum flushKey = troopType;

		this.SimAdd(key, 1);

		m_cachedTroopLevels.Remove(flushKey);

		// General troops also lift the shared general_level to the highest level of any general
		// troop, and flush its cache entry.
		if (TroopConfig.Get(troopType).type == TagEnum.general)
		{
			if (this.GetTotalStat(TagEnum.general_level) < this.GetTotalStat(key))
			{
				this.DebugSetResource(TagEnum.general_level, this.GetTotalStat(key));
				m_cachedTroopLevels.Remove(TagEnum.general);
			}
		}
	}
	
	public void RemoveTroopLevel(TagEnum troopType)
	{
		TagEnum key = Tag.GetTagFromString(troopType.ToString() + "_level");
		SimSubtract(key, 1);
	}
	
	/// <summary>
	/// Cache of troop levels read from stats; it is cleared in LoadData and single entries are
	/// removed when a level changes.
	/// </summary>
	Dictionary<TagEnum, int> m_cachedTroopLevels;
	
	/// <summary>
	/// Reads and caches the troop level. A level stat of 0 is first set to 1, and a value above the
	/// config maximum is logged and clamped in the cache only, so the stored stat keeps the higher
	/// value.
	/// </summary>
	public int GetTroopLevel(TagEnum troopType)
	{
		TagEnum key = troopType;

		if (!m_cachedTroopLevels.ContainsKey(key))
		{
			string type = Tag.GetStringFromTag(key);

			if (this.GetTotalStat(Tag.GetTagFromString(type + "_level")) == 0)
			{
				m_stats.Set(Tag.GetTagFromString(type + "_level"), 1);
			}

			m_cachedTroopLevels[key] = this.GetTotalStat(Tag.GetTagFromString(type + "_level"));
		}

		if (m_cachedTroopLevels[key] > TroopConfig.GetMaxLevel(key))
		{
			DBG.Log("Tried to load level " + m_cachedTroopLevels[key] + " " + Tag.GetStringFromTag(key) + ", but max level is " + TroopConfig.GetMaxLevel(key), DBG.LogSeverity.ERROR);
			m_cachedTroopLevels[key] = TroopConfig.GetMaxLevel(key);
		}
			
		return m_cachedTroopLevels[key];
	}
	
	/// <summary>
	/// Unlock flags are stats named after the troop tag plus "_unlocked"; any value above 0 counts
	/// as unlocked.
	/// </summary>
	public void UnlockTroop(TagEnum troopType)
	{
		string type = Tag.GetStringFromTag(troopType);
		m_stats.Set(Tag.GetTagFromString(type + "_unlocked"), 1);
	}
	
    public bool IsTroopUnlocked(TagEnum troopType)
    {
    	string type = Tag.GetStringFromTag(troopType);
		
		if (this.GetTotalStat(Tag.GetTagFromString(type + "_unlocked")) > 0)
    	{
    		return true;
    	}
    	
    	return false;
    }
	
	public string GetStatsDebugString()
	{
		return string.Empty;
	}
	
	public void SaveTreatyTimes()
	{
		foreach (PeaceTreatyConfig peaceTreaty in Main.gameConfig.peaceTreaties )
		{
			// Treaty lengths are configured in hours and stored in seconds: 1.5 hours becomes
			// 5400.
			int value = (int) (peaceTreaty.length * 3600f); // config value time is in hours
			m_stats.Set(peaceTreaty.id, value);
		}
		
		eventMgr.Dispatch(PlayerModel.EVENT_DIRTY);
	}
	
	/// <summary>
	/// Writes the stat directly, with no save and no dirty event.
	/// </summary>
	public void SetTreatyStartTime(TagEnum key, int amount)
	{
		m_stats.Set(key, amount);
	}
	
	/// <summary>
	/// The enable methods save right away; DisableStoreNotification does not, though
	/// DisableAllStoreNotifications does.
	/// </summary>
	public void EnableStoreNotification(TagEnum key)
	{
		m_stats.Set(key, 1);
		Main.GetInstance().SavePlayerModel();
	}

	public void EnableAllStoreNotifications()
	{
		m_stats.Set(TagEnum.STAT_UI_TAB_ARMY, 1);
		m_stats.Set(TagEnum.STAT_UI_TAB_DEFENSES, 1);
		m_stats.Set(TagEnum.STAT_UI_TAB_ECONOMY, 1);
		m_stats.Set(TagEnum.STAT_UI_TAB_WONDERS, 1);
		m_stats.Set(TagEnum.STAT_UI_TAB_TREASURE, 1);
		Main.GetInstance().SavePlayerModel();
	}

	public void DisableStoreNotification(TagEnum key)
	{
		m_stats.Set(key, 0);
	}
	
	public void DisableAllStoreNotifications()
	{
		m_stats.Set(TagEnum.STAT_UI_TAB_ARMY, 0);
		m_stats.Set(TagEnum.STAT_UI_TAB_DEFENSES, 0);
		m_stats.Set(TagEnum.STAT_UI_TAB_ECONOMY, 0);
		m_stats.Set(TagEnum.STAT_UI_TAB_WONDERS, 0);
		m_stats.Set(TagEnum.STAT_UI_TAB_TREASURE, 0);
		Main.GetInstance().SavePlayerModel();
	}

	public bool ShouldShowStoreNotification(TagEnum key)
	{
		return m_stats.Get(key) > 0;
	}
	
	/// <summary>
	/// Checks the five store tab flags in order and returns at the first one set.
	/// </summary>
	public bool AnyTabNotificationActive()
	{
		if (m_stats.Get(TagEnum.STAT_UI_TAB_ARMY) > 0)
			return true;
		else if(m_stats.Get(TagEnum.STAT_UI_TAB_DEFENSES) > 0)
			return true;
		else if(m_stats.Get(TagEnum.STAT_UI_TAB_ECONOMY) > 0)
			return true;
		else if(m_stats.Get(TagEnum.STAT_UI_TAB_WONDERS) > 0)
			return true;
		else if(m_stats.Get(TagEnum.STAT_UI_TAB_TREASURE) > 0)
			return true;
		else
			return false;
	}

	/// <summary>
	/// A buff is active when its total stat is above zero; the result keeps the order of
	/// GlobalVars.troopAttackBlessingBuffs.
	/// </summary>
	public List<TagEnum> GetActiveTroopAttackBlessingBuffs()
	{
		List<TagEnum> activeTroopAttackBlessingBuffs = new List<TagEnum>();

		foreach (TagEnum troopAttackBlessingBuff in GlobalVars.troopAttackBlessingBuffs)
		{
			if (GetTotalStat(troopAttackBlessingBuff) > 0)
			{
				activeTroopAttackBlessingBuffs.Add(troopAttackBlessingBuff);
			}
		}

		return activeTroopAttackBlessingBuffs;
	}

	public bool AnyDefenseNotificationActive()
	{
		if(m_defenseCount > 0)
			return true;
		else
			return false;
	}

	/// <summary>
	/// Set by LoadSpellData and cleared by PlayerModelReset, so spell data loads once per reset.
	/// </summary>
	bool m_spellDataLoaded;

	/// <summary>
	/// The cost depends only on the player's age attribute.
	/// </summary>
	public int GetNextMatchCost()
	{
		return GlobalVars.nextMatchCostAmount(GetAge());
	}
	
	/// <summary>
	/// Replaces the stored list with the entity ids of the attack blessings in the current world.
	/// </summary>
	public void StoreAttackBlessings()
	{
		if (m_attackBlessings == null)
		{
			m_attackBlessings = new List<TagEnum>();	
		}

		m_attackBlessings.Clear();
		
		foreach (EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.attack_blessing))	
		{
			m_attackBlessings.Add(ec.entityId);
		}
	}
	
	/// <summary>
	/// Returns a new empty list if none were ever stored; otherwise the live stored list.
	/// </summary>
	public List<TagEnum> GetAttackBlessings()
	{
		if (m_attackBlessings == null)	
		{
			return new List<TagEnum>();
		}

		return m_attackBlessings;
	}
}
