/*
 * Runs one battle from loading to the result screen. Start chooses how the defending base is
 * loaded (a live player through the server, a local JSON map, a recorded replay, or a visit), and
 * every path except replay ends in _SharedStartBattleCode. That method resets this manager, sets
 * the play state, rebuilds the world and then calls GatherStartingStats, which records starting
 * health, loot caps and starting resources. During play, the deploy and death callbacks keep the
 * troop lists, damage percentage and star count current, while FixedUpdate runs the countdowns,
 * music and end-of-battle checks. When a battle ends, FinishBattle applies rating changes and
 * GotoBattleResultScreen totals survivors, refunds and saves before the result window opens. Init
 * must run once before Reset, because Reset clears the collections that Init creates.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using JsonFx.Json;

/// <summary>
/// Several methods reach this manager through Main.GetInstance().battleMgr rather than through
/// this, so they act on whichever instance Main holds.
/// </summary>
public class BattleMgr
{
	private Dictionary<string, int> m_spentTroops;

	private BattleConfig m_battleConfig;

	/// <summary>
	/// Status record of the defending player, written back with PlayerStatusQuery.Update for
	/// under-attack and shield data; it is assigned only when the defender has been loaded by
	/// _LoadPlayer or LoadFile.
	/// </summary>
	private PlayerStatusModel m_playerBeingAttackedStatusModel;
	private PlayerModel m_playerBeingAttackedModel;

	/// <summary>
	/// Sum of the health of attackable buildings, caravans that are not upgrading, and attackable
	/// shipments, taken in GatherStartingStats; it is the denominator of the damage percentage in
	/// RecordDeath.
	/// </summary>
	private int m_startingHP;
	private int m_currentHP;

	/// <summary>
	/// Integer percentage of m_startingHP destroyed so far; RecordDeath recomputes it from
	/// m_damageDone on every building or shipment death.
	/// </summary>
	private int m_damagePercent;
	/// <summary>
	/// Compared with m_defendersKilled in LivingDefender, so a battle with created defenders counts
	/// as defended until both counters are equal.
	/// </summary>
	private int m_defendersCreated;
	private int m_defendersKilled;
	/// <summary>
	/// Despite the name, this holds a cost total: RecordTroopDeath adds each dead troop's queue
	/// cost plus its mercenary cost, not 1 per troop.
	/// </summary>
	private int m_troopsKilled;
	/// <summary>
	/// Last general recorded by RecordGeneralDefenseActivation; GotoBattleResultScreen hands its
	/// health back to the first castle.
	/// </summary>
	private EntityController m_generalActivation;

	/// <summary>
	/// Set in SignalBattleStart when a multiplayer defender's rating is higher than the local
	/// player's; it adds a lifetime stat only when the battle also earns at least one star.
	/// </summary>
	private bool m_davidVsGoliath;

	/// <summary>
	/// Star count, rebuilt from zero on each RecordDeath call rather than incremented over time; it
	/// drives rating, music, bonus collectible and campaign results.
	/// </summary>
	private int m_victoryCount;
	/// <summary>
	/// Fallback win and loss amounts, used only when the battle config has no rating_deltas array.
	/// </summary>
	private int m_ratingPointsWin = 16;
	private int m_ratingPointsLose = 16;
	private int m_victoryAnimCount;
	/// <summary>
	/// Battle timer value at the moment the first star was earned; -1 means no star yet.
	/// </summary>
	private double m_victoryTime;
	private TagEnum m_victoryLifetimeStat = TagEnum.none;
	private string m_name;
	private string m_mapId;
	private TagEnum m_nation;
	private int m_age;

	/// <summary>
	/// True from SignalBattleStart until an end condition or the result screen clears it;
	/// RecordDeath ignores deaths while it is false.
	/// </summary>
	private bool m_isBattleRaging;
	private bool m_isTownHallDestroyed;
	private bool m_hasDroppedDonatedTroops;

	/// <summary>
	/// True only when the defender is a live player loaded by _LoadPlayer and false for file loads;
	/// it gates every write to m_playerBeingAttackedStatusModel.
	/// </summary>
	public bool playerAttack;

	public string attackMessage = "Thanks for the resources!";

	/// <summary>
	/// Starting amounts are read in GatherStartingStats and ending amounts in
	/// GotoBattleResultScreen, so FillInReplaySummary can report their difference as the looted
	/// amount.
	/// </summary>
	private int m_startingGold;
	private int m_startingFood;
	private Dictionary<TagEnum, int> m_startingTradeGoods;
	private int m_endingGold;
	private int m_endingFood;
	/// <summary>
	/// Storage capacity for gold and food summed over storage buildings, and the defender's
	/// collectible capacity stat, recorded at battle start.
	/// </summary>
	private int m_goldCap;
	private int m_foodCap;
	private int m_tradeGoodCap;

	// bonus loot provided for victory collection the TagEnum type
	// and the amount of it
	private KeyValuePair<TagEnum, int> m_bonusCollectible;

	/// <summary>
	/// Count of each collectible picked up, one per OnCollectibleLooted call; its keys also decide
	/// which collectibles go into the end-of-battle inventory.
	/// </summary>
	private Dictionary<TagEnum, int> m_lootedCollectibles;
	/// <summary>
	/// Battle mode recorded at SignalBattleStart; Reset returns it to single player, so a battle
	/// that never starts reports single player.
	/// </summary>
	private Main.GamePlayState m_battleState;
	private bool m_playerStartedAttack;
	/// <summary>
	/// Overwritten by every GetResource call for gold or food with the current lootable entities.
	/// </summary>
	private IList<EntityController> m_initialResourceContainers;
	public System.DateTime battleStartTime;
	public bool isSearching;
	/// <summary>
	/// Unwarped time at which the battle began; the remaining time is this plus GetBattleDuration
	/// minus the current time.
	/// </summary>
	private double m_battleActiveStart;
	/// <summary>
	/// Accumulates fixed-step time while the battle is raging; it is compared with
	/// QUICK_VICTORY_TIME for the clock star.
	/// </summary>
	private double m_battleTimer;

	//SPELL HISTORY
	private Dictionary<TagEnum, int> m_spellsBrought;
	/// <summary>
	/// Times each spell was cast; the matching levels dictionary keeps only the level given on a
	/// spell's first cast.
	/// </summary>
	private Dictionary<TagEnum, int> m_spellsUsed;
	private Dictionary<TagEnum, int> m_spellsUsedLevels;

	//DEFENSE BONUS
	private IList<EntityController> m_civicBuildings;
	/// <summary>
	/// Goal buildings taken in GatherStartingStats whose destruction decides the civic star and the
	/// food, gold and defensive bonuses; the gold list is a concrete List so SignalBattleStart can
	/// append caravan loot to it.
	/// </summary>
	private IList<EntityController> m_foodBuildings;
	private List<EntityController> m_goldBuildings;
	private IList<EntityController> m_defensiveBuildings;

	/// <summary>
	/// Latches once a star is earned inside QUICK_VICTORY_TIME, so every later recount in
	/// RecordDeath keeps the clock star.
	/// </summary>
	private bool m_clockCheck;
	private bool m_foodBonus;
	private bool m_goldBonus;
	private bool m_defensiveBonus;

	/// <summary>
	/// Distinct star tags earned so far; unlike m_victoryCount, tags are never removed during a
	/// battle.
	/// </summary>
	private List<TagEnum> m_victoryMessages;
	/// <summary>
	/// Per-type counts of troops that survive, filled only when the defensive bonus is earned.
	/// </summary>
	private Dictionary<TagEnum, int> m_survivors;

	/// <summary>
	/// Every deployed troop in order, including donated and summoned ones; deaths remove troops
	/// from the three lists below but never from this one.
	/// </summary>
	private List<EntityController> m_deployedTroops;
	/// <summary>
	/// Regular troops still alive; RecordTroopDeath removes a troop from whichever of these lists
	/// holds it.
	/// </summary>
	private List<EntityController> m_activeTroopList;
	private List<EntityController> m_donatedTroopList;
	private Dictionary<TagEnum, List<EntityController>> m_summonedTroopLists;

	/// <summary>
	/// Total damage dealt per troop type by the troops still in m_activeTroopList, rebuilt in
	/// GotoBattleResultScreen.
	/// </summary>
	private Dictionary<TagEnum, float> m_troopsTotalDamage;
	/// <summary>
	/// Death count per type, kept only for regular (not donated or summoned) troops.
	/// </summary>
	private Dictionary<TagEnum, int> m_deadTroops;

	private string m_battle_id;

	/// <summary>
	/// Ensures the shield analytics event is sent at most once per battle, even though
	/// ConfigureShield runs after every qualifying death.
	/// </summary>
	private bool m_shieldEventTracked;
	/// <summary>
	/// Both levels start at 1 and the Setup methods only raise them, so a base without such towers
	/// reports level 1.
	/// </summary>
	private int m_forestDefendersLevel; //Stores the max level of defenders placed in cavalry towers
	private int m_highestGarrisonDefenderLevel; //Stores the max level of defenders placed in town halls

	/// <summary>
	/// Collectibles the defender held at least one of when trade-good containers were filled.
	/// </summary>
	private List<TagEnum> m_availableTradeGoods;

	/// <summary>
	/// Refund total built from storage-refund blessings and the defender's LOOT_REFUND stat; it is
	/// written into the attack history.
	/// </summary>
	private int m_boostStorageRefund;
	/// <summary>
	/// Local rating at battle start, truncated to int; rating loss and the loss delta in the attack
	/// history depend on it.
	/// </summary>
	private int m_startingRating;

	/// <summary>
	/// Set when any end condition is met; the next FixedUpdate schedules FinishBattle and
	/// FinishBattle clears it.
	/// </summary>
	private bool m_shouldGoToBattleVictoryScreen;
	/// <summary>
	/// Set once FinishBattle has been scheduled, so later fixed steps do not schedule it again;
	/// only Reset clears it.
	/// </summary>
	private bool m_finishingBattle;
	/// <summary>
	/// Stops a second delayed troop-exhaustion check from being scheduled while one is pending.
	/// </summary>
	private bool m_checkingForAllTroopsExhausted;
	/// <summary>
	/// Set by EndReplay; OnReplayFixedUpdate then leaves the replay.
	/// </summary>
	private bool m_endReplayFlag;
	private double m_attackTime;
	private float m_damageDone;

	/// <summary>
	/// Set by the blob callback in _LoadPlayer; the defenderPlayerModelReady coroutine waits on it
	/// before building the world.
	/// </summary>
	private bool m_defenderPlayerModelReady;

	/// <summary>
	/// Creates every collection that Reset and the battle callbacks use; the summoned-troop and
	/// looted-collectible maps use TagEnumComparer, and the others use the default comparer.
	/// </summary>
	public void Init()
	{
		m_deployedTroops = new List<EntityController>();
		m_activeTroopList = new List<EntityController>();
		m_donatedTroopList = new List<EntityController>();
		m_summonedTroopLists = new Dictionary<TagEnum, List<EntityController>>(TagEnumComparer.Instance);
		m_troopsTotalDamage = new Dictionary<TagEnum, float>();
		m_startingTradeGoods = new Dictionary<TagEnum, int>();
		m_lootedCollectibles = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		m_availableTradeGoods = new List<TagEnum>();
		m_spellsBrought = new Dictionary<TagEnum, int>();
		m_spellsUsed = new Dictionary<TagEnum, int>();
		m_spellsUsedLevels = new Dictionary<TagEnum, int>();
		m_victoryMessages = new List<TagEnum>();
		m_survivors = new Dictionary<TagEnum, int>();
		m_deadTroops = new Dictionary<TagEnum, int>();

		m_forestDefendersLevel = 1;
		m_highestGarrisonDefenderLevel = 1;

	}

	/// <summary>
	/// Clears per-battle state; it is called from _SharedStartBattleCode and LoadReplay. It leaves
	/// the battle config, playerAttack, the defender models, the name, the map id and the caps
	/// alone, and m_damagePercent is zeroed in GatherStartingStats instead.
	/// </summary>
	public void Reset()
	{
		m_defenderPlayerModelReady = false;
		m_startingHP = 0;
		m_isBattleRaging = false;
		m_isTownHallDestroyed = false;
		m_victoryCount = 0;
		m_victoryAnimCount = 0;
		m_damageDone = 0;
		m_defendersCreated = 0;
		m_defendersKilled = 0;
		m_troopsKilled = 0;
		m_playerStartedAttack = false;
		m_initialResourceContainers = null;
		// Restarts the search countdown that both fixed-update paths measure from.
		battleStartTime = System.DateTime.Now;
		m_deployedTroops.Clear();
		m_activeTroopList.Clear();
		m_donatedTroopList.Clear();
		m_summonedTroopLists.Clear();
		m_troopsTotalDamage.Clear();
		m_startingTradeGoods.Clear();
		m_lootedCollectibles.Clear();
		m_availableTradeGoods.Clear();
		m_battleState = Main.GamePlayState.Attack_Single_Player;
		m_victoryLifetimeStat = TagEnum.none;
		m_battleTimer = 0;
		m_spellsUsed.Clear();
		m_spellsUsedLevels.Clear();
		m_spellsBrought.Clear();
		m_clockCheck = false;
		m_victoryMessages.Clear();
		m_survivors.Clear();
		m_foodBonus = false;
		m_goldBonus = false;
		m_defensiveBonus = false;
		m_davidVsGoliath = false;
		// -1 marks that no star has been earned yet; RecordDeath records the first time only while
		// this is negative.
		m_victoryTime = -1;
		m_battle_id = string.Empty;
		m_shouldGoToBattleVictoryScreen = false;
		m_checkingForAllTroopsExhausted = false;
		m_generalActivation = null;
		m_endReplayFlag = false;
		m_shieldEventTracked = false;
		m_deadTroops.Clear();
		m_hasDroppedDonatedTroops = false;
		m_finishingBattle = false;
		m_forestDefendersLevel = 1;
		m_highestGarrisonDefenderLevel = 1;
		m_boostStorageRefund = 0;
		m_startingRating = 0;
	}

	public TagEnum GetBattleLifetimeStat()
	{
		return m_victoryLifetimeStat;
	}

	/// <summary>
	/// Moves the battle from search or countdown into active play. It is called when the search
	/// countdown reaches zero, or by the first troop deployed in a replay. It fixes the battle
	/// mode, adds caravan loot to the gold goals and marks a live defender as under attack.
	/// </summary>
	public void SignalBattleStart()
	{
		GlobalVars.isInBattle = true;

		AudioMgr.Play(TagEnum.battle_start);
		AudioMgr.Stream(TagEnum.attack_music);

		isSearching = false;

		WinMgr.GetInstance().HidePopups();
		WinMgr.GetInstance().battleWin.SignalBattleStart();
		Main.GetInstance().Pather.ClearCache();

		// Reference point for the battle-duration countdown in OnBattleFixedUpdate.
		m_battleActiveStart = Main.getUnwarpedTime();

		// The replay test comes first, so a replay is recorded as Replay whatever the current play
		// state is.
		if (Main.GetInstance().IsInReplay())
		{
			m_battleState = Main.GamePlayState.Replay;
		}
		else if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Attack_Multi_Player)
		{
			m_battleState = Main.GamePlayState.Attack_Multi_Player;
			Analytics.Platform.BattleFunnelPvpEvent("start_battle", Main.GetInstance().battleMgr.GetDefenderModel().id.id);
			Main.GetInstance().pm.battleConsumptionHistory.returningFromBattle = true;
		}
		else
		{
			m_battleState = Main.GamePlayState.Attack_Single_Player;
			Main.GetInstance().pm.battleConsumptionHistory.returningFromBattle = true;
		}

		// Each caravan drops its loot entity, which joins m_goldBuildings, so the gold bonus also
		// requires destroying that loot; m_goldBuildings is created in GatherStartingStats, which
		// therefore has to run first.
		IList<EntityController> caravans = Main.GetInstance().tagQuery.Get(TagEnum.caravan);
		foreach(EntityController caravan in caravans)
		{
			EntityController loot = caravan.DropLoot();
			if (loot != null)
			{
				m_goldBuildings.Add(loot);
			}
		}
		
		Main.GetInstance().noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().Hide();

		m_isBattleRaging = true;

		// Only a live defender is marked as actually under attack; _LoadPlayer wrote the same
		// record earlier with that flag false.
		if (playerAttack)
		{
			m_playerBeingAttackedStatusModel.attackerId = Main.GetInstance().player.id;
			m_playerBeingAttackedStatusModel.currentAttackerTime = Main.getUnwarpedTime();
			m_playerBeingAttackedStatusModel.isActuallyUnderAttack = true;
			PlayerStatusQuery.Update(m_playerBeingAttackedStatusModel);
		}

		// Compares the defender's stored rating with the local player's rating at the moment play
		// begins.
		if (m_battleConfig.defenderStatusModel != null && Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Attack_Multi_Player &&
			m_battleConfig.defenderStatusModel.rating > Main.GetInstance().psm.rating)
		{
			m_davidVsGoliath = true;
		}

		// Records the revenge attack on the server only for a live defender flagged as revenge.
		if (m_battleConfig.isAttackingRealPerson && m_battleConfig.isRevenge)
		{
			Main.GetInstance().GetServer().RevengeAttackHistory(Main.GetInstance().player.id, m_battleConfig.defenderModel.id.id, m_battleConfig.attackerModel.id.id);
		}
	}

	/// <summary>
	/// Registers a new troop in m_deployedTroops and in exactly one category list: regular when it
	/// is neither donated nor summoned, donated when isDonated is true (even with a summoner), and
	/// summoned otherwise. For example, a troop with isDonated false and summoningEntity set goes
	/// into that summoner's list.
	/// </summary>
	public void OnTroopDeployed(EntityController troop, bool isDonated = false, TagEnum summoningEntity = 0)
	{
		// In a replay, the first recorded deployment is what starts the battle, because no search
		// countdown ends it.
		if (Main.GetInstance().IsInReplay() && !Main.GetInstance().battleMgr.IsBattleRaging())
		{
			Main.GetInstance().battleMgr.SignalBattleStart();
		}

		m_deployedTroops.Add(troop);

		if (!isDonated && summoningEntity == TagEnum.none)
		{
			m_activeTroopList.Add(troop);
		}
		else if (isDonated)
		{
			m_donatedTroopList.Add(troop);
		}
		else if (summoningEntity != TagEnum.none)
		{
			// A summoner's list is created when first needed, or again if its entry is null.
			if (!m_summonedTroopLists.ContainsKey(summoningEntity) || m_summonedTroopLists[summoningEntity] == null)
			{
				m_summonedTroopLists[summoningEntity] = new List<EntityController>();
			}
			m_summonedTroopLists[summoningEntity].Add(troop);
		}
	}

	public List<EntityController> GetDeployedTroops()
	{
		return m_deployedTroops;
	}

	/// <summary>
	/// Linear count over the living regular troops whose entity id matches; donated and summoned
	/// troops are never counted.
	/// </summary>
	public int GetActiveTroopCount(TagEnum troopType)
	{
		int count = 0;

		foreach (EntityController troop in m_activeTroopList)
		{
			if (troop.entityId == troopType)
			{
				count++;
			}
		}

		return count;
	}

	public int GetActiveDonatedCount()
	{
		return m_donatedTroopList.Count;
	}

	/// <summary>
	/// Returns 0 for a summoner that never summoned, so callers need no key check.
	/// </summary>
	public int GetActiveSummonedCount(TagEnum summoner)
	{
		if (m_summonedTroopLists.ContainsKey(summoner) && m_summonedTroopLists[summoner] != null)
		{
			return m_summonedTroopLists[summoner].Count;
		}
		return 0;
	}

	public float GetTroopTotalDamage(TagEnum troopType)
	{
		return m_troopsTotalDamage.ContainsKey(troopType) ? m_troopsTotalDamage[troopType] : 0;
	}

	/// <summary>
	/// Distinct types of the living regular troops, in the order they first appear in the list.
	/// </summary>
	public IEnumerable<TagEnum> GetActiveTroopTypes()
	{
		var tags = new List<TagEnum>();

		foreach (EntityController troop in m_activeTroopList)
		{
			if (!tags.Contains(troop.entityId))
			{
				tags.Add(troop.entityId);
			}
		}

		return tags;
	}

	public int GetDeployedTroopCount()
	{
		return m_deployedTroops.Count;
	}

	/// <summary>
	/// Kills every entity tagged player_troop found by the tag query, not only those in
	/// m_deployedTroops.
	/// </summary>
	public void KillAllDeployedTroops() // called when battle terminated externally
	{
		var troops = Main.GetInstance().tagQuery.Get(TagEnum.player_troop);
		foreach (EntityController troop in troops)
		{
			troop.KillTroop();
		}
	}

	/// <summary>
	/// The counter is 1-based: 1 returns the first deployed troop, and 0 or a value above the count
	/// throws ArgumentOutOfRangeException.
	/// </summary>
	public EntityController GetDeployedTroopByCount(int counterVal)
	{
		return m_deployedTroops[counterVal - 1];
	}

	/// <summary>
	/// Increments the cast count; the level is stored on the first cast only, so later casts at
	/// other levels do not change it.
	/// </summary>
	public void OnSpellDeployed(TagEnum spell, int spellLevel)
	{
		if (m_spellsUsed.ContainsKey(spell))
		{
			m_spellsUsed[spell]++;
		}
		else
		{
			m_spellsUsed[spell] = 1;
			m_spellsUsedLevels[spell] = spellLevel;
		}
	}

	public Dictionary<TagEnum, int> GetSpellsUsed()
	{
		return m_spellsUsed;
	}

	public Dictionary<TagEnum, int> GetSpellsUsedLevels()
	{
		return m_spellsUsedLevels;
	}

	public int GetSpellUsed(TagEnum key)
	{
		if (m_spellsUsed.ContainsKey(key))
		{
			return m_spellsUsed[key];
		}
		return 0;
	}

	public Dictionary<TagEnum, int> GetSpellsBrought()
	{
		return m_spellsBrought;
	}

	/// <summary>
	/// True while fewer defenders have died than were created; with none created it is false, and
	/// the full-destruction end check no longer waits.
	/// </summary>
	private bool LivingDefender()
	{
		return (m_defendersKilled < m_defendersCreated);
	}

	/// <summary>
	/// Skips all battle processing while the home base is shown, then runs either the replay step
	/// or the live battle step.
	/// </summary>
	public void FixedUpdate()
	{
		if (Main.GetInstance().IsAtPeacefulHome()) // Don't mess with shield / peace / star counting stuff while re-initializing
		{
			return;
		}

		if (Main.GetInstance().IsInReplay())
		{
			OnReplayFixedUpdate();
		}
		else
		{
			OnBattleFixedUpdate();
		}
	}

	/// <summary>
	/// Ends a replay once EndReplay has set the flag and the replay result window is not showing;
	/// otherwise it advances the replay HUD and the timers. The result window is shown from here
	/// again on each step until it becomes active.
	/// </summary>
	private void OnReplayFixedUpdate()
	{
		if (m_endReplayFlag && !WinMgr.GetInstance().replayResultWin.gameObject.activeSelf)
		{
			WinMgr.GetInstance().replayHud.Hide();

			if (GlobalVars.isInStreamingReplayMode)
			{
				Main.GetInstance().GoHomeFromBattle();
			}
			else
			{
				WinMgr.GetInstance().replayResultWin.Show(m_battleConfig);
			}
		}
		else
		{
			WinMgr.GetInstance().replayHud.OnFixedUpdate();

			//Handle battle timer
			if (IsBattleRaging())
			{
				// Once the replay battle has started, the timer advances by the fixed step,
				// matching the live battle so star timing replays the same way.
				m_battleTimer += Time.fixedDeltaTime;
			}
			else
			{
				TimeSpan timeSpan = DateTime.Now - battleStartTime;

				// Seconds left is MAX_SEARCH_TIME minus the seconds value of the time elapsed
				// since battleStartTime; at zero or below the replay battle is started.
				int timeRemaining = GlobalVars.MAX_SEARCH_TIME - timeSpan.Seconds;

				WinMgr.GetInstance().replayHud.SetTimeRemainingText(UIMarkup.GetTimeString(timeRemaining));

				if (timeRemaining <= 0)
				{
					SignalBattleStart();
				}
			}
		}
	}

	/// <summary>
	/// Live-battle fixed step. It runs the search countdown, then, while the battle rages, picks
	/// the music, tests the three end conditions (full destruction, no troops left, time up) and
	/// advances the timer. Once an end is set, it schedules FinishBattle a single time.
	/// </summary>
	private void OnBattleFixedUpdate()
	{
		if (Main.GetInstance().IsVisiting())
		{
			return;
		}

		// The search countdown runs only before the battle starts, and is held while the next
		// match is being found.
		if (isSearching && !GlobalVars.inFindingNextMatch)
		{
			TimeSpan timeSpan = DateTime.Now - battleStartTime;

			int timeRemaining = GlobalVars.MAX_SEARCH_TIME - timeSpan.Seconds;

			WinMgr.GetInstance().battleWin.SetTimerLabelText(UIMarkup.GetTimeString(timeRemaining));

			if (timeRemaining <= 0)
			{
				SignalBattleStart();
			}
		}

		if (IsBattleRaging() && !m_shouldGoToBattleVictoryScreen)
		{
			//check for battle music changes
			IList<EntityController> troops = Main.GetInstance().tagQuery.Get(TagEnum.player_troop);
			if (m_isBattleRaging && troops.Count > 0)
			{
				// Music tiers by troop count on the field: 11 to 19 small, 20 to 39 medium, 40 or
				// more large; for example 25 troops plays medium and stops the other two. With 1
				// to 10 troops the music is left as it is.
				if (troops.Count > 10 && troops.Count < 20)
				{
					AudioMgr.Play(TagEnum.small_battle);
					AudioMgr.Stop(TagEnum.medium_battle);
					AudioMgr.Stop(TagEnum.large_battle);
				}
				if (troops.Count >= 20 && troops.Count < 40)
				{
					AudioMgr.Play(TagEnum.medium_battle);
					AudioMgr.Stop(TagEnum.small_battle);
					AudioMgr.Stop(TagEnum.large_battle);
				}
				if (troops.Count >= 40)
				{
					AudioMgr.Play(TagEnum.large_battle);
					AudioMgr.Stop(TagEnum.small_battle);
					AudioMgr.Stop(TagEnum.medium_battle);
				}
			}
			else if (!m_isBattleRaging)
			{
				AudioMgr.Stop(TagEnum.small_battle);
				AudioMgr.Stop(TagEnum.medium_battle);
				AudioMgr.Stop(TagEnum.large_battle);
			}

			// The end conditions below do not apply during home defense.
			if (Main.GetInstance().GetCurrentPlayState() != Main.GamePlayState.Home_Defense)
			{
				// Full destruction ends the battle only after every created defender is dead and
				// while the result window is not already open.
				if (m_victoryMessages.Contains(TagEnum.victory_100) &&
					!LivingDefender() && !WinMgr.GetInstance().battleWin.battleResultWin.activeSelf)
				{
					m_shouldGoToBattleVictoryScreen = true;
					m_isBattleRaging = false;
				}

				// Out of troops means none in reserve, no donated troops left to drop and none on
				// the field. The check re-runs 0.25 s later and ends the battle only if the field
				// is still empty, so a troop still being spawned does not end it early.
				if (!Main.GetInstance().troopMgr.HasTroops() && !HasDonatedTroops() && troops.Count == 0 && !m_checkingForAllTroopsExhausted)
				{
					m_checkingForAllTroopsExhausted = true;

					Util.WaitSecondsDeterministic(0.25f, delegate()
					{
						m_checkingForAllTroopsExhausted = false;
						if (m_isBattleRaging)
						{
							troops = Main.GetInstance().tagQuery.Get(TagEnum.player_troop);
							if (troops.Count == 0)
							{
								m_shouldGoToBattleVictoryScreen = true;
								m_isBattleRaging = false;
							}
						}
					});
				}
			}

			// The battle clock applies only above age 1; for example, a duration of 180 with a
			// start at 1000 and a current time of 1100 shows 80 and ends the battle when it
			// reaches 0.
			if (Main.GetInstance().pm.GetAge() > 1 && !m_shouldGoToBattleVictoryScreen)
			{
				double currentTime = (GetBattleDuration() + m_battleActiveStart) - Main.getUnwarpedTime();
				currentTime = Mathf.Max(0, (float)currentTime);
				WinMgr.GetInstance().battleWin.SetTimeRemainingText(UIMarkup.GetTimeString(currentTime));

				if (currentTime == 0 && !WinMgr.GetInstance().battleWin.battleResultWin.activeSelf)
				{
					m_shouldGoToBattleVictoryScreen = true;
					m_isBattleRaging = false;
				}
			}

			// Advances only while the battle rages and no end has been decided.
			m_battleTimer += Time.fixedDeltaTime;
		}

		if (m_shouldGoToBattleVictoryScreen && !m_finishingBattle)
		{
			// give the player some buffer time between the troops being gone and the victory screen
			Util.WaitSeconds(WinMgr.GetInstance().battleWin, 4, () => FinishBattle());
			// Set after scheduling so that the following fixed steps during the 4-second wait do
			// not schedule FinishBattle again.
			m_finishingBattle = true; // guard against repeated calls during wait
			GlobalVars.isInBattleCompletion = true;
		}
	}

	/// <summary>
	/// True between the moment an end condition fires and the moment FinishBattle clears the flag,
	/// despite reading m_shouldGoToBattleVictoryScreen.
	/// </summary>
	public bool IsFinishingBattle()
	{
		return m_shouldGoToBattleVictoryScreen;
	}

	/// <summary>
	/// Does nothing unless an end has been decided or finishImmediate forces it. In multiplayer it
	/// first applies the rating change and league rewards, then copies loot and bonus flags into
	/// the consumption history before opening the result screen.
	/// </summary>
	public void FinishBattle(bool finishImmediate = false)
	{
		if (m_shouldGoToBattleVictoryScreen || finishImmediate)
		{
			if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Attack_Multi_Player)
			{
				// Update clan attacker alert after battle is done, so checking if defender is still chosen player
				MarkBattleEnd();

				// Award victory rating
				if (m_victoryCount > 0)
				{
					// A win adds GetRatingPointsWin, which depends on the star count, and each
					// league battle reward is recorded only when the player has a league (id above
					// -1).
					Main.GetInstance().psm.rating += GetRatingPointsWin();

					if (Main.GetInstance().pm.GetLeague().id > -1)
					{
						List<KeyValuePair<TagEnum, FuzzedInt>> battleRewards = LeagueConfig.Get(Main.GetInstance().pm.GetLeague().id).GetDivision(Main.GetInstance().pm.GetLeague().division).battleRewards;
						foreach (KeyValuePair<TagEnum, FuzzedInt> reward in battleRewards)
						{
							Main.GetInstance().pm.battleConsumptionHistory.UpdateLeagueBattleRewards(reward.Key, reward.Value.Get(ref LeagueDivisionConfig.rewardCoefficients));
						}
					}
				}
				else
				{
					// Worked example with a floor of 1000: rating 1010 and loss 16 gives max(1000,
					// 994) = 1000; rating 990 gives max(990, 974) = 990, though
					// GetRatingPointsLose already returns 0 when the starting rating was below the
					// floor.
					double newRating = Main.GetInstance().psm.rating - GetRatingPointsLose();
					// A loss never drops the rating below PLAYER_STARTING_TROPHIES, nor raises one already below it.
					Main.GetInstance().psm.rating = Math.Max(Math.Min(GlobalVars.PLAYER_STARTING_TROPHIES, Main.GetInstance().psm.rating), newRating);
				}

				// Once the battle is done, increment the number of unseen attack histories for the defender
				Main.GetInstance().pm.IncrementUnseenAttackHistories();
			}

			GlobalVars.isInBattle = false;

			// Loot and bonus flags are copied before GotoBattleResultScreen, which saves the
			// player model.
			Main.GetInstance().pm.battleConsumptionHistory.foodLooted = Main.GetInstance().pm.GetResourceLooted(TagEnum.FOOD);
			Main.GetInstance().pm.battleConsumptionHistory.goldLooted = Main.GetInstance().pm.GetResourceLooted(TagEnum.GOLD);

			Main.GetInstance().pm.battleConsumptionHistory.defensiveBonus = GetDefensiveBonus();
			Main.GetInstance().pm.battleConsumptionHistory.foodBonus = GetFoodBonus();
			Main.GetInstance().pm.battleConsumptionHistory.goldBonus = GetGoldBonus();

			GotoBattleResultScreen();
			// Cleared last so that IsFinishingBattle turns false and a second call does nothing.
			m_shouldGoToBattleVictoryScreen = false;
		}
	}

	/// <summary>
	/// Only sets flags; OnReplayFixedUpdate performs the exit on its next step.
	/// </summary>
	public void EndReplay()
	{
		GlobalVars.isInBattleCompletion = true;
		GlobalVars.isInBattle = false;
		m_endReplayFlag = true;
	}

	// Sets the flag that says that the initial donated troops have been dropped
	public void OnDonatedTroopsDeployed()
	{
		m_hasDroppedDonatedTroops = true;
	}

	/// <summary>
	/// True if the donated-troops marker entity still holds troops, or if the raiding player's
	/// model has donated troops that have not yet been dropped.
	/// </summary>
	public bool HasDonatedTroops()
	{
		EntityController townHallMarkerEC = Main.GetInstance().tagQuery.GetOne(TagEnum.donated_troops_marker);
		if (townHallMarkerEC != null && townHallMarkerEC.HasDonatedTroops())
		{
			return true;
		}

		return (GetAttackerModel().HasDonatedTroops() && !m_hasDroppedDonatedTroops);
	}

	/// <summary>
	/// Closes the battle. It plays the result music and records the ending resources, computes
	/// survivors and per-type damage, returns the general, applies blessing and loot refunds, saves
	/// the defender and the local player, reports campaign results, and opens the result window.
	/// FinishBattle has already applied the rating change before this runs.
	/// </summary>
	public void GotoBattleResultScreen() // resets attacker state
	{
		if (m_victoryCount > 0)
		{
			AudioMgr.Stream(TagEnum.battle_victory);
		}
		else
		{
			AudioMgr.Stream(TagEnum.battle_defeat);
		}

		RailsMgr.Instance.OnFinishBattle();
		RailsMgr.Instance.OnFinishBattleStartRail();
		RailsMgr.Instance.OnFinishBattleEndRail();

		// Time of the battle's end, used as attackTime in GetAttackHistoryData.
		m_attackTime = Main.getUnwarpedTime();

		m_endingGold = GetResource(TagEnum.GOLD);
		m_endingFood = GetResource(TagEnum.FOOD);
		m_isBattleRaging = false;
		Main.GetInstance().EndReplayRecording();

		// Inventory passed to the campaign managers: remaining gold and food, the star count, and
		// the defender's remaining amount of each collectible that was looted at least once.
		Dictionary<TagEnum, int> energyInventory = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		energyInventory.Add(TagEnum.GOLD, m_endingGold);
		energyInventory.Add(TagEnum.FOOD, m_endingFood);
		energyInventory.Add(TagEnum.STARS, m_victoryCount);

		foreach (TagEnum key in m_lootedCollectibles.Keys)
		{
			energyInventory.Add(key, GetResource(key));
		}

		// The upset win is counted only when at least one star was earned.
		if (m_davidVsGoliath && m_victoryCount > 0)
		{
			QuestMgr.AddLifetimeStat(TagEnum.david_vs_goliath_wins, 1);
		}

		// Setup surviving troops if the defensive bonus was earned
		m_survivors.Clear();

		// Gather stats on troops used
		m_troopsTotalDamage.Clear();
		// Only regular troops still alive are here, because RecordTroopDeath removes dead ones;
		// they can survive only if every defensive goal fell, and their damage is summed by type.
		foreach (EntityController troop in m_activeTroopList)
		{
			if (GetDefensiveBonus() && troop.CanSurvive())
			{
				TagEnum troopType = troop.entityId;
				if (m_survivors.ContainsKey(troopType))
				{
					m_survivors[troopType]++;
				}
				else
				{
					m_survivors[troopType] = 1;
				}
			}

			//Setup troop damage
			float damageDone = troop.GetTroopHelper().GetTotalDamageDealt();
			if (m_troopsTotalDamage.ContainsKey(troop.entityId))
			{
				m_troopsTotalDamage[troop.entityId] += damageDone;
			}
			else
			{
				m_troopsTotalDamage.Add(troop.entityId, damageDone);
			}
		}

		// Deactivate/recooldown general
		if (m_generalActivation != null)
		{
			// The general's remaining health, as a whole percentage of its maximum, goes to the
			// first castle returned by the tag query, which deactivates it and restarts its
			// cooldown.
			IList<EntityController> castles = Main.GetInstance().tagQuery.Get(TagEnum.castle);
			if (castles.Count > 0)
			{
				int generalHealthPercent = (int)((m_generalActivation.GetHealth() / m_generalActivation.GetMaxHealth()) * 100);
				castles[0].DeactivateAndRecooldownGeneral(m_generalActivation.entityId, generalHealthPercent);
			}
		}

		//Handle Blessings
		if (GetDamagePercent() > GlobalVars.blessingDamageThreshold)
		{
			// Blessings apply only when damage is strictly above blessingDamageThreshold; each one
			// records a defense use, and storage-refund blessings add to the refund.
			IList<EntityController> blessings = Main.GetInstance().tagQuery.Get(TagEnum.blessing);
			foreach (EntityController e in blessings)
			{
				if (e.GetBoostType() == TagEnum.boost_storage_refund)
				{
					m_boostStorageRefund += e.GetBoostAmount(TagEnum.boost_storage_refund);
				}

				e.UpdateDefenseUses();
			}
		}

		//Handle player loot refund bonus
		int lootRefund = Main.GetInstance().battleMgr.GetDefenderModel().GetTotalStat(TagEnum.LOOT_REFUND);
		if (lootRefund > 0)
		{
			m_boostStorageRefund += lootRefund;
		}

		//Handle loot taken from road loot containers
		IList<EntityController> roadLootTaken = Main.GetInstance().tagQuery.Get(TagEnum.road_loot_container);
		// Each road loot container processes what was taken from it.
		foreach (EntityController loot in roadLootTaken)
		{
			loot.ProcessLootTaken();
		}

		// Save (defender)
		if (GetDefenderModel() != null && GetDefenderModel().id.id != -1)
		{
			// The defender is saved only when a model exists and its id is not -1.
			Main.GetInstance().SavePlayerModel(GetDefenderModel());
		}

		// Save (attacker)
		int stolenBonus = Main.GetInstance().pm.GetTotalStat(TagEnum.STEALING_BONUS);
		if (Main.GetInstance().pm.GetNation() == TagEnum.ENGLAND)
		{
			stolenBonus -= 5;
		}

		if (stolenBonus > 0)
		{
			int doubleSimQuests = 0;
			int base_percent = 100;
			int raid_percent = base_percent + stolenBonus;
			int resources_looted = Main.GetInstance().pm.GetResourceLooted(TagEnum.GOLD);
			int resources_looted2 = Main.GetInstance().pm.GetResourceLooted(TagEnum.FOOD);

			doubleSimQuests = (resources_looted + resources_looted2) - (resources_looted + resources_looted2)*100 / raid_percent;
			QuestMgr.AddLifetimeStat(TagEnum.raiding_resources_boost_collected, doubleSimQuests);
		}

		// A bonus collectible is rolled only in multiplayer with more than 2 stars; every other
		// case stores NULL with 0 so the stored value is always defined.
		if (GetBattleState() == Main.GamePlayState.Attack_Multi_Player)
		{
			if (m_victoryCount > 2)
			{				
				m_bonusCollectible = Collectible.CombatRoll(m_victoryCount, true);
			}
			else
			{
				m_bonusCollectible = new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
			}
		}
		else
		{
			m_bonusCollectible = new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
		}

		Main.GetInstance().pm.battleConsumptionHistory.defenderAge = GetDefenderModel().GetAge(); // set to see how well the world served PvP gameplay
		Main.GetInstance().pm.battleConsumptionHistory.UpdateSurvivors(GetSurvivors());

		// The local model is saved after the bonus collectible and the consumption history are
		// set, so both are included in the save.
		Main.GetInstance().SavePlayerModel();    // set bonusCollectible earlier

		// Campaign and event maps receive the result: campaign with a win flag, the event with the
		// inventory only.
		if (m_battleConfig.isSinglePlayerAttack)
		{
			Main.GetInstance().campaignMgr.EndAttack(m_victoryCount > 0, energyInventory);
		}

		if (m_battleConfig.isCTWEvent)
		{
			Main.GetInstance().campaignMgr.GetCTWEventMgr().EndAttack(energyInventory);
			RailsMgr.Instance.OnPlayerWentHome();
		}

		WinMgr.GetInstance().HideBattleWin();
		Main.GetInstance().FlushPersistenceQueues();

		// Persistence queues are flushed before the result window opens; the analytics events come
		// last.
		WinMgr.GetInstance().SetActiveAnimated(WinMgr.GetInstance().battleWin.battleResultWin.gameObject, true);

		CreateStatEvent();
	}

	/// <summary>
	/// Builds the same kind of inventory as the result screen, but includes every configured
	/// collectible rather than only looted ones, then hands it to the campaign manager and saves.
	/// </summary>
	public void SaveCampaignData()
	{
		Dictionary<TagEnum, int> energyInventory = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		energyInventory.Add(TagEnum.GOLD, GetResource(TagEnum.GOLD));
		energyInventory.Add(TagEnum.FOOD, GetResource(TagEnum.FOOD));
		energyInventory.Add(TagEnum.STARS, m_victoryCount);

		foreach (CollectibleConfig config in Main.gameConfig.collectibles)
		{
			energyInventory.Add(config.tag, GetResource(config.tag));
		}
		Main.GetInstance().campaignMgr.SaveResources(energyInventory);

		Main.GetInstance().SaveCampaignData();
	}

	/// <summary>
	/// Sends three analytics events stamped with the same millisecond time for single and
	/// multi-player battles; a replay sends none.
	/// </summary>
	public void CreateStatEvent()
	{
		double milli = Main.GetUnwarpedTimeMilliseconds();

		// PVE BATTLE Stat Event
		if (GetBattleState() == Main.GamePlayState.Attack_Single_Player)
		{
			Analytics.Platform.PVEBattleEvent(milli);
			Analytics.Platform.BattleStatsEvent(milli);
			Analytics.Platform.DefenderBattleStatsEvent(milli);
		}
		else if (GetBattleState() == Main.GamePlayState.Attack_Multi_Player)
		{
			Analytics.Platform.PVPBattleEvent(milli);
			Analytics.Platform.BattleStatsEvent(milli);
			Analytics.Platform.DefenderBattleStatsEvent(milli);
		}
	}

	public void ResetBattleStartTime()
	{
		battleStartTime = DateTime.Now;
	}

	/// <summary>
	/// Global battle length plus the BATTLE_DURATION_BONUS stat of the raiding player's model.
	/// </summary>
	public double GetBattleDuration()
	{
		return GlobalVars.BATTLE_DURATION + GetAttackerModel().GetTotalStat(TagEnum.BATTLE_DURATION_BONUS);
	}

	public double GetBattleTimer()
	{
		return m_battleTimer;
	}

	public void SetPlayerStartAttack()
	{
		m_playerStartedAttack = true;
	}

	public bool DidPlayerStartAttack()
	{
		return m_playerStartedAttack;
	}

	public void SetBattleConfig(BattleConfig bc)
	{
		m_battleConfig = bc;
	}

	public PlayerStatusModel GetPlayerBeingAttackedStatusModel()
	{
		return m_playerBeingAttackedStatusModel;
	}

	/// <summary>
	/// Packs the finished battle into an attack-history record: identities, alliances, loot, rating
	/// changes, troops, spells, stars and collectibles taken. It relies on values set by
	/// GotoBattleResultScreen and on the defender models from _LoadPlayer, so it is meant for a
	/// battle against a live player that has ended.
	/// </summary>
	public AttackHistoryData GetAttackHistoryData()
	{
		int currentTime = (int)Main.getUnwarpedTime();

		AttackHistoryData ahd = new AttackHistoryData();

		// The unique id is the current unwarped time truncated to whole seconds.
		ahd.uniqueId = currentTime;
		ahd.attackee = m_playerBeingAttackedStatusModel.playerId;
		if (m_playerBeingAttackedModel.IsInAlliance())
		{
			ahd.attackeeAllianceName = m_playerBeingAttackedModel.GetAllianceName();
			ahd.attackeeAllianceCrest = m_playerBeingAttackedModel.GetAllianceCrest();
		}
		else
		{
			ahd.attackeeAllianceName = string.Empty;
			ahd.attackeeAllianceCrest = 0;
		}

		ahd.attacker = Main.GetInstance().player.id;
		if (Main.GetInstance().pm.IsInAlliance())
		{
			ahd.attackerAllianceName = Main.GetInstance().pm.GetAllianceName();
			ahd.attackerAllianceCrest = Main.GetInstance().pm.GetAllianceCrest();
		}
		else
		{
			ahd.attackerAllianceName = string.Empty;
			ahd.attackerAllianceCrest = 0;
		}

		ahd.attackerMessage = attackMessage;
		ahd.attackTime = m_attackTime;

		ahd.foodStolen = Main.GetInstance().pm.GetResourceLooted(TagEnum.FOOD);
		ahd.goldStolen = Main.GetInstance().pm.GetResourceLooted(TagEnum.GOLD);
		ahd.defenseReward = GlobalVars.GetDefenseReward(GetTroopsKilled());
		ahd.troopsDestroyed = GetTroopsKilled();
		ahd.starsWon = m_victoryCount;
		ahd.attackerLevel = Main.GetInstance().pm.GetPlayerLevel();
		ahd.attackeeLevel = m_playerBeingAttackedModel.GetPlayerLevel();
		ahd.blessingsUsed = Main.GetInstance().pm.GetAttackBlessings();
		ahd.boost_storage_refund = m_boostStorageRefund;

		if (GetVictoryCount() > 0)
		{
			ahd.ratingDelta = GetRatingPointsWin();
		}
		else
		{
			ahd.ratingDelta = -GetRatingPointsLose();
		}

		// The raiding player's and the defender's deltas are limited so neither falls below
		// PLAYER_STARTING_TROPHIES. With a floor of 1000, a win worth 16 against a defender at
		// 1010 takes only 10; a loss worth 16 from a start of 1005 costs the raiding player only
		// 5.
		if (GetVictoryCount() > 0)
		{
			ahd.attackerRatingDelta = GetRatingPointsWin();
			int realDelta = GetRatingPointsWin();
			if ((m_battleConfig.defenderStatusModel.rating - GetRatingPointsWin()) < GlobalVars.PLAYER_STARTING_TROPHIES)
			{
				realDelta = Math.Max(0, (int)m_battleConfig.defenderStatusModel.rating - GlobalVars.PLAYER_STARTING_TROPHIES);
			}
			ahd.defenderRatingDelta = -(realDelta);
		}
		else
		{
			ahd.defenderRatingDelta = GetRatingPointsLose();
			int realDelta = GetRatingPointsLose();
			if ((m_startingRating - GetRatingPointsLose()) < GlobalVars.PLAYER_STARTING_TROPHIES)
			{
				realDelta = Math.Max(0, m_startingRating - GlobalVars.PLAYER_STARTING_TROPHIES);
			}
			ahd.attackerRatingDelta = -(realDelta);
		}

		// One troop model per deployed troop, each with count 1, including donated and summoned
		// troops.
		foreach (EntityController troop in m_deployedTroops)
		{
			TroopModel troopModel = new TroopModel(troop.entityId, troop.GetLevel(), troop.GetNation(), 1);
			ahd.troopsUsed.Add(troopModel);
		}

		// Each spell appears once per cast, so a spell cast 3 times adds 3 entries.
		foreach (TagEnum key in GetSpellsUsed().Keys)
		{
			for (int cnt = 0; cnt < GetSpellsUsed()[key]; cnt++)
			{
				ahd.tacticsUsed.Add(key);
			}
		}

		foreach (KeyValuePair<TagEnum, int> spellUsed in GetSpellsUsedLevels())
		{
			ahd.tacticsUsedLevels.Add(spellUsed.Key, spellUsed.Value);
		}

		foreach (TagEnum key in GetVictoryMessages())
		{
			ahd.starTypesEarned.Add(key);
		}

		foreach (KeyValuePair<TagEnum, int> looted in GetLootedCollectibles())
		{
			ahd.tradeGoodsStolen[looted.Key] = looted.Value;
		}

		ahd.isRevengeAttack = m_battleConfig.isRevenge;

		return ahd;
	}

	/// <summary>
	/// Records the battle's starting state in a fixed order: goal buildings, tower defender levels,
	/// campaign resource seeding, starting health, the gold and food loot split, trade goods, road
	/// loot, starting resources and caps, spells brought, and the battle id. The starting resources
	/// are read only after the loot amounts are assigned.
	/// </summary>
	public void GatherStartingStats()
	{
		m_startingRating = (int)(Main.GetInstance().psm.rating);

		m_civicBuildings = Main.GetInstance().tagQuery.Get(TagEnum.attack_goal_civic);
		m_foodBuildings = Main.GetInstance().tagQuery.Get(TagEnum.attack_goal_food);
		m_goldBuildings = new List<EntityController>();
		m_goldBuildings.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.attack_goal_gold));
		m_defensiveBuildings = new List<EntityController>();
		// A wonder counts as a defensive goal only once it is constructed; other defensive
		// buildings always count.
		foreach (EntityController e in Main.GetInstance().tagQuery.Get(TagEnum.attack_goal_defensive)) {
			if(!(e.GetTagComponent().HasTag(TagEnum.wonder)) || e.IsConstructed())
				m_defensiveBuildings.Add(e);
		}

		SetupForestDefendersLevel();
		SetupTownHallDefendersLevel();

		// A campaign dot seeds the defender's resources from resources saved for this map if any
		// exist, and from the dot's reward amounts otherwise; food and gold are set to zero when
		// the dot lists no reward for them.
		if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Attack_Single_Player)
		{
			if (Main.GetInstance().campaignMgr.activeDot != null)
			{
				m_victoryLifetimeStat = Main.GetInstance().campaignMgr.activeDot.lifetimeStat;
				m_name = LocMgr.instance.Get(Main.GetInstance().campaignMgr.activeDot.displayName, Main.GetInstance().campaignMgr.activeDot.displayNameID);
				// Campaign map ids take the form campaignId_dotId, and this is the key used to
				// look up saved resources.
				m_mapId = (Main.GetInstance().campaignMgr.GetCurrentCampaign()).ToString() + "_" + Main.GetInstance().campaignMgr.activeDot.id.ToString();
				bool hasFood = false;
				bool hasGold = false;
				foreach (DeltaConfig dc in Main.GetInstance().campaignMgr.activeDot.rewards)
				{
					if (Main.GetInstance().campaignMgr.HasSavedCampaignResources(m_mapId))
					{
						Util.SetResource(dc.tag, Main.GetInstance().campaignMgr.GetResourceForCampaign(m_mapId, dc.tag));
					}
					else
					{
						Util.SetResource(dc.tag, dc.GetAmount());
					}
					if (dc.tag == TagEnum.FOOD) hasFood = true;
					if (dc.tag == TagEnum.GOLD) hasGold = true;
				}
				if (Main.GetInstance().campaignMgr.HasSavedCampaignResources(m_mapId))
				{
					foreach (CollectibleConfig trade_good in Main.gameConfig.collectibles)
					{
						Util.SetResource(trade_good.tag, Main.GetInstance().campaignMgr.GetResourceForCampaign(m_mapId, trade_good.tag), GetDefenderModel());
					}
				}

				if (!hasFood) Util.SetResource(TagEnum.FOOD, 0);
				if (!hasGold) Util.SetResource(TagEnum.GOLD, 0);
			}
			else
			{
				m_name = "Barbarians";
				m_mapId = "Barbarians";
				m_nation = TagEnum.DEFAULT;
			}

			// Event maps seed rewards from the event's stored values when they exist, and then
			// override the name, the map id and the nation.
			if (m_battleConfig.isCTWEvent)
			{
				CampaignDotConfig active_dot = Main.GetInstance().campaignMgr.GetCTWEventMgr().GetActiveDot();
				foreach (DeltaConfig dc in active_dot.rewards)
				{
					int val = 0;

					if(Main.GetInstance().campaignMgr.GetCTWEventMgr().HasResourceForCurrentMap(dc.tag))
					{
						val = Main.GetInstance().campaignMgr.GetCTWEventMgr().GetResourceForCurrentMap(dc.tag);
					}
					else
					{
						val = dc.GetAmount();
					}
					Util.SetResource(dc.tag, val, GetDefenderModel());
				}

				m_name = LocMgr.instance.Get(active_dot.displayName, active_dot.displayNameID);
				m_mapId = (Main.GetInstance().campaignMgr.GetCTWEventMgr().GetCurrentCTWEvent().id).ToString() + "_" + active_dot.id.ToString();
				m_nation = GetDefenderModel().GetNation();
			}
		}

		// Only attackable buildings add to the starting health, so non-attackable scenery cannot
		// affect the damage percentage.
		foreach (EntityController e in Main.GetInstance().tagQuery.Get(TagEnum.building))
		{
			if (e.GetTagComponent().HasTag(TagEnum.attackable))
			{
				m_startingHP += (int)e.GetHealth();
			}
		}

		foreach (EntityController e in Main.GetInstance().tagQuery.Get(TagEnum.caravan))
		{
			if(!e.IsUpgrading())
				m_startingHP += (int)e.GetHealth();
		}

		DBG.Log("NUMBER SHIPMENTS: " + Main.GetInstance().tagQuery.Get(TagEnum.shipment).Count.ToString());
		foreach (EntityController e in Main.GetInstance().tagQuery.Get(TagEnum.shipment))
		{
			if (e.GetTagComponent().HasTag(TagEnum.attackable))
			{
				m_startingHP += (int)e.GetHealth();
			}
		}

		// A zero total is only logged; RecordDeath later divides by it.
		if (m_startingHP == 0)
		{
			DBG.Log("Starting HP for battle is 0!", DBG.LogSeverity.ERROR, DBG.Category.System);
		}

		List<EntityController> food_generators = new List<EntityController>(); // lootables with food that may make use of GeneratorHelper
		int lootable_generator_food_amount = 0;
		int lootable_generator_food_max = 0; // used to prevent hitting the food cap

		List<EntityController> gold_generators = new List<EntityController>(); // lootables with gold that may make use of GeneratorHelper
		int lootable_generator_gold_amount = 0;
		int lootable_generator_gold_max = 0; // used to prevent hitting the gold cap

		List<EntityController> food_containers = new List<EntityController>(); // any lootables with food that do not use GeneratorHelper
		int lootable_container_food_amount = 0;
		int lootable_container_food_max = 0; // used to prevent hitting the food cap

		List<EntityController> gold_containers = new List<EntityController>(); // any lootables with gold that do not use GeneratorHelper
		int lootable_container_gold_amount = 0;
		int lootable_container_gold_max = 0; // used to prevent hitting the gold cap

		List<EntityController> trade_good_containers = new List<EntityController>(); // we need to parse these last once we know how many can be looted

		// One lootable entity can join several lists if it holds more than one kind of resource.
		foreach (EntityController e in Main.GetInstance().tagQuery.Get(TagEnum.attack_lootable))
		{
			int number_of_stolen_resource = 0;

			number_of_stolen_resource = e.GetFoodAvailableInGenerator();
			if (number_of_stolen_resource > 0)
			{
				lootable_generator_food_amount += number_of_stolen_resource;
				food_generators.Add(e);
			}

			number_of_stolen_resource = e.GetGoldAvailableInGenerator();
			if (number_of_stolen_resource > 0)
			{
				lootable_generator_gold_amount += number_of_stolen_resource;
				gold_generators.Add(e);
			}

			number_of_stolen_resource = e.GetFoodAvailableInContainer();
			if (number_of_stolen_resource > 0)
			{
				lootable_container_food_amount += number_of_stolen_resource;
				food_containers.Add(e);
			}

			number_of_stolen_resource = e.GetGoldAvailableInContainer();
			if (number_of_stolen_resource > 0)
			{
				lootable_container_gold_amount += number_of_stolen_resource;
				gold_containers.Add(e);
			}

			if (e.GetTagComponent().HasTag(TagEnum.trade_good_container))
			{
				trade_good_containers.Add(e);
			}
		}

		// compute loot

		int maxDefenderAge = GetDefenderModel().GetAge();
		// The defender's age sets the steal cap and the town hall protection; a raiding player
		// older than the defender also gets the age-gap modifier, and a negative gap is treated as
		// 0.
		int maxAttackerAge = GetAttackerModel().GetAge();

		int maxResourceStolen = GlobalVars.resourceCapThatCanBeStolen(maxDefenderAge); // caps based on defender age
		float townhallMultiplier = GlobalVars.townhallProtectionByLevel(maxDefenderAge);
		int ageDelta = maxAttackerAge - maxDefenderAge;
		float deltaModifier = GlobalVars.townhallDeltaCoefficient(Math.Max(0, ageDelta));
		float lootDecrementModifier = 1 - GlobalVars.trade_good_loot_protection;

		// Single-player battles ignore the age gap and trade-good protection.
		if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Attack_Single_Player)
		{
			deltaModifier = 1;
			lootDecrementModifier = 1;
		}

		// storage guard boost
		int storageGuardBoost = 0;
		// Storage guard boosts reduce container loot; a total boost of 25 gives a multiplier of
		// 0.75.
		IList<EntityController> boosts = Main.GetInstance().tagQuery.Get(TagEnum.boost);
		foreach (EntityController e in boosts)
		{
			storageGuardBoost += e.GetBoostAmount(TagEnum.boost_storage_guard);
		}
		float storageGuardGuardMod = (100 - storageGuardBoost) / 100f;

		// In single player, all stock can be looted. Otherwise, containers are scaled by town hall
		// protection, the age gap and the storage guard, generators are halved and scaled by the
		// age gap, and each result is capped at maxResourceStolen.
		if (Main.GetInstance().IsInSinglePlayerAttack())
		{
			lootable_container_food_max = lootable_container_food_amount;
			lootable_generator_food_max = lootable_generator_food_amount;
			lootable_container_gold_max = lootable_container_gold_amount;
			lootable_generator_gold_max = lootable_generator_gold_amount;
		}
		else
		{
			lootable_container_food_max = (int)Mathf.Min((lootable_container_food_amount * townhallMultiplier * deltaModifier * storageGuardGuardMod), maxResourceStolen);
			lootable_generator_food_max = (int)Mathf.Min((lootable_generator_food_amount * .5f * deltaModifier), maxResourceStolen);
			lootable_container_gold_max = (int)Mathf.Min((lootable_container_gold_amount * townhallMultiplier * deltaModifier * storageGuardGuardMod), maxResourceStolen);
			lootable_generator_gold_max = (int)Mathf.Min((lootable_generator_gold_amount * .5f * deltaModifier), maxResourceStolen);
		}

		// fill generators first
		int lootRemaining = lootable_generator_food_max;
		// Each entity gets its share of the maximum, rounded up, but never more than what is left,
		// so the total never exceeds the maximum. For example, a maximum of 100 over generators
		// holding 1 and 2 gives 34, then min(66, 67) = 66.
		foreach (EntityController ec in food_generators)
		{
			float lootPercentage = ((float)ec.GetFoodAvailableInGenerator()) / lootable_generator_food_amount;
			int loot = Mathf.Min(lootRemaining, Mathf.CeilToInt((lootPercentage * lootable_generator_food_max)));
			ec.InitLootableGeneratorFood(loot);
			lootRemaining -= loot;
		}

		lootRemaining = lootable_generator_gold_max;
		foreach (EntityController ec in gold_generators)
		{
			float lootPercentage = ((float)ec.GetGoldAvailableInGenerator()) / lootable_generator_gold_amount;
			int loot = Mathf.Min(lootRemaining, Mathf.CeilToInt((lootPercentage * lootable_generator_gold_max)));
			ec.InitLootableGeneratorGold(loot);
			lootRemaining -= loot;
		}

		lootRemaining = lootable_container_food_max;
		foreach (EntityController ec in food_containers)
		{
			float lootPercentage = ((float)ec.GetFoodAvailableInContainer()) / lootable_container_food_amount;
			int loot = Mathf.Min(lootRemaining, Mathf.CeilToInt((lootPercentage * lootable_container_food_max)));
			ec.InitLootableContainerFood(loot);
			lootRemaining -= loot;
		}

		lootRemaining = lootable_container_gold_max;
		foreach (EntityController ec in gold_containers)
		{
			float lootPercentage = ((float)ec.GetGoldAvailableInContainer()) / lootable_container_gold_amount;
			int loot = Mathf.Min(lootRemaining, Mathf.CeilToInt((lootPercentage * lootable_container_gold_max)));
			ec.InitLootableContainerGold(loot);
			lootRemaining -= loot;
		}

		// Trade goods are dealt out only if storehouses are enabled and containers exist: the
		// lootable count is the defender's total collectibles scaled by protection and the age gap
		// (full in single player), with at least 1 whenever any exist.
		if (GlobalVars.STOREHOUSE_ENABLED && trade_good_containers.Count > 0)
		{
			Dictionary<TagEnum, int> tempHolder = new Dictionary<TagEnum, int>();
			List<TagEnum> tempList = new List<TagEnum>();

			int totalCollectables = 0;

			foreach (CollectibleConfig config in Main.gameConfig.collectibles)
			{
				int currentAmount = GetDefenderModel().GetTotalStat(config.tag);
				totalCollectables += currentAmount;

				tempHolder[config.tag] = currentAmount;

				if (currentAmount > 0)
				{
					tempList.Add(config.tag);
					m_availableTradeGoods.Add(config.tag);
				}
			}

			int lootable = (int)(totalCollectables * lootDecrementModifier * deltaModifier);

			if (m_battleConfig.isSinglePlayerAttack)
			{
				lootable = totalCollectables;
			}

			if (totalCollectables > 0 && lootable < 1)
			{
				lootable = 1;
			}

			int trade_idx = 0;

			// Containers are filled round robin with one random collectible that still has stock,
			// so 5 items over 2 containers go to containers 0, 1, 0, 1, 0; a collectible leaves
			// the pool once its count drops below 1.
			while (lootable > 0)
			{
				EntityController current = trade_good_containers[trade_idx];
				if (tempList.Count < 0)
				{
					DBG.Log("Failed to add collectibles for combat", DBG.LogSeverity.SEVERE);
					break;
				}
				// RandomRangeForBattle is used here, so the choice follows the battle seed set in
				// _SharedStartBattleCode or LoadReplay.
				TagEnum tag = tempList[Util.RandomRangeForBattle(0, tempList.Count)];
				current.InitLootableTradeGoodContainer(tag);
				tempHolder[tag]--;
				lootable--;

				if (tempHolder[tag] < 1)
				{
					tempList.Remove(tag);
				}

				trade_idx++;
				if (trade_idx >= trade_good_containers.Count)
				{
					trade_idx = 0;
				}
			}
		}

		IList<EntityController> road_loot_containers = Main.GetInstance().tagQuery.Get(TagEnum.road_loot_container); // typically trading post rewards
		foreach (EntityController ec in road_loot_containers)
		{
			ec.InitLoot(ec);
		}

		// Starting gold and food are read after the loot assignments above, so they come from the
		// amounts now held by the lootable entities.
		m_startingGold = GetResource(TagEnum.GOLD);
		m_startingFood = GetResource(TagEnum.FOOD);
		m_goldCap = GetMaxResource(TagEnum.GOLD);
		m_foodCap = GetMaxResource(TagEnum.FOOD);
		m_tradeGoodCap = GetDefenderModel().GetTotalMaxStat(TagEnum.COLLECTIBLES);

		foreach (CollectibleConfig config in Main.gameConfig.collectibles)
		{
			m_startingTradeGoods[config.tag] = GetDefenderModel().GetTotalStat(config.tag);
		}

		m_damagePercent = 0;

		//Save off spells brought
		foreach (TagEnum key in SpellMgr.instance.SpellInventory.Keys)
		{
			// Records the count of each spell in the inventory that is above zero, read through
			// the spell count coefficients.
			if (SpellMgr.instance.SpellInventory[key].Get(ref SpellMgr.spellCountCoefficients) > 0)
				m_spellsBrought[key] = SpellMgr.instance.SpellInventory[key].Get(ref SpellMgr.spellCountCoefficients);
		}

		foreach (SpellConfig spellConfig in Main.gameConfig.combatTactics)
		{
			m_spellsBrought[spellConfig.name] = 0;
		}

		WinMgr.GetInstance().battleWin.GatherStartingInfo();

		Main.GetInstance().noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().Show();

		// The battle id combines the local player's id with the current unwarped time in whole
		// seconds.
		m_battle_id = Main.GetInstance().pm.GetPlayerID().id.ToString() + "_" + ((int)Main.getUnwarpedTime()).ToString();
	}

	public void SetMapName(string name)
	{
		m_name = name;
	}

	public KeyValuePair<TagEnum, int> GetBonusCollectible()
	{
		return m_bonusCollectible;
	}

	public List<TagEnum> GetAvailableTradeGoods()
	{
		return m_availableTradeGoods;
	}

	/// <summary>
	/// Adds one to the collectible's count, creating the entry on first pickup.
	/// </summary>
	public void OnCollectibleLooted(TagEnum collectible)
	{
		if (m_lootedCollectibles.ContainsKey(collectible))
		{
			m_lootedCollectibles[collectible]++;
		}
		else
		{
			m_lootedCollectibles[collectible] = 1;
		}
	}

	public Dictionary<TagEnum, int> GetLootedCollectibles()
	{
		return m_lootedCollectibles;
	}

	public int GetDamagePercent()
	{
		return m_damagePercent;
	}

	public int GetDefendersKilled()
	{
		return m_defendersKilled;
	}

	public int GetTroopsKilled()
	{
		return m_troopsKilled;
	}

	public Dictionary<TagEnum, int> GetDeadTroops()
	{
		return m_deadTroops;
	}

	public int GetVictoryCount()
	{
		return m_victoryCount;
	}

	public List<TagEnum> GetVictoryMessages()
	{
		return m_victoryMessages;
	}

	public bool GetFoodBonus()
	{
		return m_foodBonus;
	}

	public bool GetGoldBonus()
	{
		return m_goldBonus;
	}

	public bool GetDefensiveBonus()
	{
		return m_defensiveBonus;
	}

	public double GetVictoryTime()
	{
		return m_victoryTime;
	}

	public Dictionary<TagEnum, int> GetSurvivors()
	{
		return m_survivors;
	}

	public void ClearSurvivorsByType(TagEnum type)
	{
		m_survivors.Remove(type);
	}

	public int GetSurvivorCount(TagEnum key)
	{
		if (m_survivors.ContainsKey(key))
		{
			return m_survivors[key];
		}
		return 0;
	}

	/// <summary>
	/// Sum of the survivor counts over all types.
	/// </summary>
	public int GetTotalNumSurvivors()
	{
		int count = 0;
		foreach(TagEnum key in m_survivors.Keys)
		{
			count += m_survivors[key];
		}
		return count;
	}

	public Main.GamePlayState GetBattleState()
	{
		return m_battleState;
	}

	/// <summary>
	/// Each deployed troop adds 22 times damage divided by attack speed, plus its max health,
	/// truncated; damage 10, speed 2 and health 100 add 210.
	/// </summary>
	public int GetAttackerCombatValue()
	{
		int combatValue = 0;

		foreach (EntityController deployedTroop in GetDeployedTroops())
		{
			TroopHelper th = deployedTroop.GetTroopHelper();
			float troopConstant = 22;
			float troopValue = troopConstant * th.damage / th.attackSpeed + th.maxHealth;

			combatValue += (int)troopValue;
		}

		return combatValue;
	}

	/// <summary>
	/// Applies the same formula as the troop value to every building, using an attack speed of 1
	/// for buildings without damage so there is no division by zero. Soldier towers also add their
	/// spawned defender's value times MaxDefenders, and only the first 6 walls returned add their
	/// max health.
	/// </summary>
	public int GetDefenderCombatValue()
	{
		int combatValue = 0;
		IList<EntityController> buildings = Main.GetInstance().tagQuery.Get(TagEnum.building);

		foreach (EntityController building in buildings)
		{
			float buildingDamage = building.GetStats().Get(TagEnum.DAMAGE);
			float buildingAttackSpeed = (buildingDamage > 0)
				? building.GetStats().Get(TagEnum.ATTACK_SPEED)
				: 1;
			float buildingHealth = building.GetMaxHealth();
			float buildingConstant = 22;

			float buildingDamageValue = buildingConstant * buildingDamage / buildingAttackSpeed + buildingHealth;
			combatValue += (int)buildingDamageValue;

			if (building.HasTag(TagEnum.defender_tower_soldier))
			{
				DefenderFactoryHelper dfh = building.GetDefenderFactoryHelper();
				EntityController monster = dfh.GetSpawnedDefender();

				TroopHelper th = monster.GetTroopHelper();
				buildingDamage = th.damage;
				buildingAttackSpeed = th.attackSpeed;
				buildingHealth = monster.GetMaxHealth();
				int num = dfh.MaxDefenders();

				buildingDamageValue = (buildingConstant * buildingDamage / buildingAttackSpeed + buildingHealth) * num;
				combatValue += (int)buildingDamageValue;
			}
		}

		int wallsLeft = 6; // max number of walls we should count
		List<EntityController> wallObj = Main.GetInstance().tagQuery.Get(TagEnum.wall);

		foreach (EntityController wall in wallObj)
		{
			if (wallsLeft <= 0)
			{
				break;
			}

			combatValue += (int)wall.GetMaxHealth();
			wallsLeft -= 1;
		}

		return combatValue;
	}
	public int GetVictoryAnimCount()
	{
		return m_victoryAnimCount;
	}

	public void OnVictoryAnimFinishedCallback()
	{
		m_victoryAnimCount++;
	}

	/// <summary>
	/// Without rating_deltas the default 16 is returned even with no stars; otherwise 0 stars gives
	/// 0 and n stars gives rating_deltas[n-1], for example 3 stars gives rating_deltas[2].
	/// </summary>
	public int GetRatingPointsWin()
	{
		// battle configs created by PlayerInputHandler should not have null rating_deltas!
		if (m_battleConfig.rating_deltas == null)
		{
			return m_ratingPointsWin;
		}

		if (m_victoryCount < 1)
		{
			return 0;
		}

		return m_battleConfig.rating_deltas[m_victoryCount - 1];
	}

	/// <summary>
	/// Expects rating_deltas to exist and to be longer than MAX_STAR_INDEX.
	/// </summary>
	public int GetMaxRatingPointsWin()
	{
		return m_battleConfig.rating_deltas[GlobalVars.MAX_STAR_INDEX];
	}

	public int GetStartingRating()
	{
		return m_startingRating;
	}

	/// <summary>
	/// A starting rating below PLAYER_STARTING_TROPHIES loses nothing; without rating_deltas the
	/// default 16 applies, and otherwise the config's loss_rating_delta.
	/// </summary>
	public int GetRatingPointsLose()
	{
		if (m_startingRating < GlobalVars.PLAYER_STARTING_TROPHIES)
		{
			return 0;
		}
		else if (m_battleConfig.rating_deltas == null)
		{
			return m_ratingPointsLose;
		}

		return m_battleConfig.loss_rating_delta;
	}

	/// <summary>
	/// Gold and food are summed live from the lootable entities, including road resources; any
	/// other key reads the defender's stat; a negative total returns 0.
	/// </summary>
	public int GetResource(TagEnum key)
	{
		int resource_amount = 0;
		if (key == TagEnum.FOOD || key == TagEnum.GOLD)
		{
			m_initialResourceContainers = Main.GetInstance().tagQuery.Get(TagEnum.attack_lootable);

			foreach (EntityController container in m_initialResourceContainers)
			{
				resource_amount += container.GetAvailableBattleResources(key);
				resource_amount += container.GetAvailableBattleRoadResources(key);
			}
		}
		else
		{
			resource_amount += GetDefenderModel().GetTotalStat(key);
		}

		if (resource_amount < 0)
		{
			resource_amount = 0;
		}

		return resource_amount;
	}

	/// <summary>
	/// Only food and gold have storage buildings; any other key returns 0.
	/// </summary>
	public int GetMaxResource(TagEnum key)
	{
		int resource_amount = 0;

		List<EntityController> storage;

		if (key == TagEnum.FOOD)
		{
			storage = Main.GetInstance().tagQuery.Get(TagEnum.food_store);
		}
		else if (key == TagEnum.GOLD)
		{
			storage = Main.GetInstance().tagQuery.Get(TagEnum.gold_store);
		}
		else
		{
			return 0;
		}

		foreach (EntityController storage_building in storage)
		{
			resource_amount += storage_building.GetMaxResource(key);
		}

		if (resource_amount < 0)
		{
			resource_amount = 0;
		}

		return resource_amount;
	}

	public string GetName()
	{
		return m_name;
	}

	public string GetMapId()
	{
		return m_mapId;
	}

	public TagEnum GetNation()
	{
		return m_nation;
	}

	public int GetAge()
	{
		return m_age;
	}

	public int GetStartingGold()
	{
		return m_startingGold;
	}

	public int GetStartingFood()
	{
		return m_startingFood;
	}

	public Dictionary<TagEnum, int> GetStartingTradeGoods()
	{
		return m_startingTradeGoods;
	}

	public int GetEndingGold()
	{
		return m_endingGold;
	}

	public int GetEndingFood()
	{
		return m_endingFood;
	}

	public int GetGoldCap()
	{
		return m_goldCap;
	}

	public int GetFoodCap()
	{
		return m_foodCap;
	}

	public int GetTradeGoodCap()
	{
		return m_tradeGoodCap;
	}

	/// <summary>
	/// Keeps the highest cavalry defender level among cavalry towers, with a minimum of 1 from Init
	/// or Reset.
	/// </summary>
	private void SetupForestDefendersLevel()
	{
		//Populate Forest Defender Level
		foreach (EntityController building in Main.GetInstance().tagQuery.Get(TagEnum.defender_tower_cavalry))
		{
			int level = building.GetStats().Get(TagEnum.defender_cavalry_level);

			if (level > m_forestDefendersLevel)
			{
				m_forestDefendersLevel = level;
			}
		}
	}

	/// <summary>
	/// Same maximum search for soldier towers and their soldier level.
	/// </summary>
	private void SetupTownHallDefendersLevel()
	{
		foreach (EntityController building in Main.GetInstance().tagQuery.Get(TagEnum.defender_tower_soldier))
		{
			int level = building.GetStats().Get(TagEnum.defender_soldier_level);

			if (level > m_highestGarrisonDefenderLevel)
			{
				m_highestGarrisonDefenderLevel = level;
			}
		}
	}

	public int GetForestDefendersLevel()
	{
		return m_forestDefendersLevel;
	}

	public int GetHighestGarrisonDefenderLevel()
	{
		return m_highestGarrisonDefenderLevel;
	}

	public bool ValidBattleData()
	{
		return m_battleConfig != null && GetDefenderModel() != null;
	}

	public PlayerModel GetAttackerModel()
	{
		return m_battleConfig.attackerModel;
	}

	public bool HasBattleConfig()
	{
		return m_battleConfig != null;
	}

	/// <summary>
	/// Returns null when no config is set, whereas GetAttackerModel dereferences the config
	/// directly.
	/// </summary>
	public PlayerModel GetDefenderModel()
	{
		return (m_battleConfig == null) ? null : m_battleConfig.defenderModel;
	}

	public bool IsBattleRaging()
	{
		return m_isBattleRaging;
	}

	public bool DidTownHallGetDestroyed()
	{
		return m_isTownHallDestroyed;
	}

	public void RecordDefenderCreation() // for battle results
	{
		m_defendersCreated++;
	}

	public void RecordGeneralDefenseActivation(EntityController general)
	{
		m_generalActivation = general;
	}

	/// <summary>
	/// Counts a defender death, tells the current town hall when a donated troop dies, and adds a
	/// lifetime kill stat only in multiplayer.
	/// </summary>
	public void RecordDefenderDeath(EntityController defender)
	{
		m_defendersKilled++;

		if (defender.GetTagComponent().HasTag(TagEnum.donated_troop))
		{
			EntityController townHall = Util.GetCurrentWorldTownHall();
			if (townHall != null)
			{
				townHall.OnDonatedTroopDeath(defender);
			}
		}

		if (GetBattleState() == Main.GamePlayState.Attack_Multi_Player)
		{
			QuestMgr.AddLifetimeStat(TagEnum.kill_defender, 1);
		}
	}

	/// <summary>
	/// Adds the troop's cost to the kill total and removes it from the first list that contains it
	/// (regular, then donated, then summoned); only regular troops go into the dead counts.
	/// </summary>
	public void RecordTroopDeath(EntityController troop)
	{
		m_troopsKilled += TroopConfig.GetQueueCost(troop.entityId, troop.GetLevel());
		m_troopsKilled += TroopConfig.GetMercenaryCost(troop.entityId, troop.GetLevel());

		if (m_activeTroopList.Contains(troop))
		{
			m_activeTroopList.Remove(troop);
			if (m_deadTroops.ContainsKey(troop.entityId))
			{
				m_deadTroops[troop.entityId]++;
			}
			else
			{
				m_deadTroops[troop.entityId] = 1;
			}
		}
		else if (m_donatedTroopList.Contains(troop))
		{
			m_donatedTroopList.Remove(troop);
		}
		else
		{
			foreach (List<EntityController> list in m_summonedTroopLists.Values)
			{
				if (list.Contains(troop))
				{
					list.Remove(troop);
				}
			}
		}
	}

	/// <summary>
	/// Handles the destruction of a building or shipment while the battle rages. It adds the
	/// building's max health to the damage done and rebuilds the star count from zero, then updates
	/// the shield and recomputes the food, gold and defensive bonuses. Deaths of other entities, or
	/// deaths before the battle starts, change nothing.
	/// </summary>
	public void RecordDeath( EntityController ec)
	{
		if (ec == null)
		{
			DBG.Log("ec == null in battleMgr.RecordDeath()", DBG.LogSeverity.ERROR);
			return;
		}
		Tag tc = ec.GetTagComponent();
		if (tc == null)
		{
			DBG.Log("tag comp null: " + ec.entityId, DBG.LogSeverity.ERROR);
			return;
		}

		if (!tc.HasTag(TagEnum.building) && !tc.HasTag(TagEnum.shipment))
		{
			return;
		}

		// can't win if you haven't been in battle
		if (!m_isBattleRaging)
		{
			return;
		}

		if (tc.HasTag(TagEnum.town_hall))
		{
			m_isTownHallDestroyed = true;
		}

		m_damageDone += ec.GetMaxHealth();
		// For example, starting health 2000 and damage done 1500 give 75 percent, which earns the
		// 50 and 75 stars.
		m_damagePercent = (int)((m_damageDone / m_startingHP) * 100);

		m_victoryCount = 0;
		// The 50, 75 and 100 thresholds each add one star; once earned, their tags stay in the
		// message list.
		if (m_damagePercent >= 50)
		{
			m_victoryCount++;
			AudioMgr.Play(TagEnum.battle_star_earned);
			if (!m_victoryMessages.Contains(TagEnum.victory_50))
			{
				m_victoryMessages.Add(TagEnum.victory_50);
			}
		}

		if (m_damagePercent >= 75)
		{
			m_victoryCount++;
			AudioMgr.Play(TagEnum.battle_star_earned);
			if (!m_victoryMessages.Contains(TagEnum.victory_75))
			{
				m_victoryMessages.Add(TagEnum.victory_75);
			}
		}

		if (m_damagePercent >= 100)
		{
			m_victoryCount++;
			AudioMgr.Play(TagEnum.battle_star_earned);
			if (!m_victoryMessages.Contains(TagEnum.victory_100))
			{
				m_victoryMessages.Add(TagEnum.victory_100);
			}
		}

		if (m_civicBuildings == null)
		{
			DBG.Log("m_civicBuildings is null in battleMgr.RecordDeath()", DBG.LogSeverity.ERROR);
		}

		// The civic star requires every constructed civic goal to be dead, skipping null entries;
		// a base with no civic goals grants it at once.
		if (m_civicBuildings != null && m_civicBuildings.Count > 0)
		{
			bool allDead = true;

			foreach (EntityController civic in m_civicBuildings)
			{
				if (civic == null)
				{
					DBG.Log("Found null civic building in battleMgr.RecordDeath()", DBG.LogSeverity.ERROR);
					continue;
				}

				if (!civic.IsDead() && civic.IsConstructed())
				{
					allDead = false;
					break;
				}
			}

			if (allDead)
			{
				m_victoryCount++;
				AudioMgr.Play(TagEnum.battle_star_earned);
				if (!m_victoryMessages.Contains(TagEnum.victory_civic))
				{
					m_victoryMessages.Add(TagEnum.victory_civic);
				}
			}
		}
		else
		{
			m_victoryCount++;
			AudioMgr.Play(TagEnum.battle_star_earned);
			if (!m_victoryMessages.Contains(TagEnum.victory_civic))
			{
				m_victoryMessages.Add(TagEnum.victory_civic);
			}
		}

		if (m_victoryCount > 0)
		{
			if (!Main.GetInstance().IsInReplay())
			{
				WinMgr.GetInstance().battleWin.SetEndBattleButtonGreen(true);
			}

			// Any star earned within QUICK_VICTORY_TIME latches the clock check, and from then on
			// every recount adds the clock star.
			if (GetBattleTimer() < GlobalVars.QUICK_VICTORY_TIME)
			{
				m_clockCheck = true;
			}

			if (m_clockCheck)
			{
				m_victoryCount++;
				AudioMgr.Play(TagEnum.battle_star_earned);
				if (!m_victoryMessages.Contains(TagEnum.victory_clock))
				{
					m_victoryMessages.Add(TagEnum.victory_clock);
				}
			}

			if (m_victoryTime < 0)
			{
				m_victoryTime = m_battleTimer;
			}
		}

		// The shield is updated only against a live defender and never during a replay.
		if (playerAttack && !Main.GetInstance().IsInReplay())
		{
			ConfigureShield();
		}

		m_foodBonus = false;

		if (m_foodBuildings == null)
		{
			DBG.Log("m_foodBuildings is null in battleMgr.RecordDeath()", DBG.LogSeverity.ERROR);
		}

		// The food bonus needs every food goal dead, skipping null entries; campaign maps never
		// grant it, and unlike civic goals, unbuilt buildings are not excused.
		if (m_foodBuildings != null && m_foodBuildings.Count > 0 && !Main.GetInstance().IsCampaignMap())
		{
			bool allDead = true;

			foreach (EntityController food in m_foodBuildings)
			{
				if (food == null)
				{
					DBG.Log("Found null food building in battleMgr.RecordDeath()", DBG.LogSeverity.ERROR);
				}
				else if (!food.IsDead())
				{
					allDead = false;
					break;
				}
			}

			if (allDead)
			{
				m_foodBonus = true;
			}
		}

		m_goldBonus = false;

		if (m_goldBuildings == null)
		{
			DBG.Log("m_goldBuildings is null in battleMgr.RecordDeath()", DBG.LogSeverity.ERROR);
		}

		// Same rule for gold goals, which include caravan loot added in SignalBattleStart.
		if (m_goldBuildings != null && m_goldBuildings.Count > 0 && !Main.GetInstance().IsCampaignMap())
		{
			bool allDead = true;

			foreach (EntityController gold in m_goldBuildings)
			{
				if (gold == null)
				{
					DBG.Log("Found null gold building in battleMgr.RecordDeath()", DBG.LogSeverity.ERROR);
				}
				else if (!gold.IsDead())
				{
					allDead = false;
					break;
				}
			}

			if (allDead)
			{
				m_goldBonus = true;
			}
		}

		m_defensiveBonus = false;

		if (m_defensiveBuildings == null)
		{
			DBG.Log("m_defensiveBuildings is null in battleMgr.RecordDeath()", DBG.LogSeverity.ERROR);
		}

		// The defensive bonus also applies on campaign maps; it decides whether troops can survive
		// in GotoBattleResultScreen.
		if (m_defensiveBuildings != null && m_defensiveBuildings.Count > 0)
		{
			bool allDead = true;

			foreach (EntityController defensive in m_defensiveBuildings)
			{
				if (defensive == null)
				{
					DBG.Log("Found null defensive building in battleMgr.RecordDeath()", DBG.LogSeverity.ERROR);
				}
				else if (!defensive.IsDead())
				{
					allDead = false;
					break;
				}
			}

			if (allDead)
			{
				m_defensiveBonus = true;
			}
		}
	}

	/// <summary>
	/// For a live defender, backdates currentAttackerTime by ATTACK_WAIT_TIME and saves the status.
	/// </summary>
	public void MarkBattleEnd()
	{
		if (m_battleConfig != null && m_battleConfig.isAttackingRealPerson)
		{
			PlayerStatusModel battleWinner = GetPlayerBeingAttackedStatusModel();
			battleWinner.currentAttackerTime = Main.getUnwarpedTime() - Main.ATTACK_WAIT_TIME;
			PlayerStatusQuery.Update(battleWinner); // For clan tiny attacker alert, record when loser has finished battle UI
		}
	}

	/// <summary>
	/// A treaty stat of 0 falls back to the config default; otherwise the tech bonus scales it, so
	/// 3600 with a bonus of 25 gives 4500.
	/// </summary>
	public double GetTreatyLength(TagEnum treatyTag, PlayerModel pm)
	{
		double treatyTime = pm.GetTotalStat(treatyTag);

		if (treatyTime == 0)
		{
			//Player doesn't have it unlocked, use the config default
			return PeaceTreatyConfig.Get(treatyTag).GetTreatyLength(pm);
		}

		// account for tech increase
		double techMod = pm.GetTotalStat(TagEnum.TECH_PEACETREATY_BONUS);

		double finalTreatyTime = treatyTime * (100 + techMod) / 100;
		return finalTreatyTime;
	}

	/// <summary>
	/// Sets the defender's shield end to now plus the treaty length for the strongest star earned;
	/// because it runs on each qualifying death, later deaths move the end time forward.
	/// </summary>
	private void ConfigureShield()
	{
		double foundTreatyLength = 0;

		// CAREFUL!!! the order is IMPORTANT;
		// the strongest satisfied condition has to be checked first
		if (GetVictoryMessages().Contains(TagEnum.victory_100))
		{
			foundTreatyLength = GetTreatyLength(TagEnum.treaty_battle_major, GetDefenderModel());
		}
		else if (GetVictoryMessages().Contains(TagEnum.victory_50))
		{
			foundTreatyLength = GetTreatyLength(TagEnum.treaty_battle_medium, GetDefenderModel());
		}
		else if (GetVictoryMessages().Contains(TagEnum.victory_civic))
		{
			foundTreatyLength = GetTreatyLength(TagEnum.treaty_battle_minor, GetDefenderModel());
		}

		if (foundTreatyLength > 0)
		{
			UpdatePlayerStatusModelShields(Main.getUnwarpedTime() + foundTreatyLength);
			if (!m_shieldEventTracked)
			{
				Analytics.Platform.ShieldEvent("on", "defense", foundTreatyLength, GetDefenderModel());
				m_shieldEventTracked = true;
			}
		}
	}

	/// <summary>
	/// Writes the shield end only for a live defender.
	/// </summary>
	private void UpdatePlayerStatusModelShields(double time)
	{
		if (playerAttack)
		{
			m_playerBeingAttackedStatusModel.shieldEndTime = time;
			PlayerStatusQuery.Update(m_playerBeingAttackedStatusModel);
		}
	}

	/// <summary>
	/// Fills a replay summary; the resource deltas are starting minus ending amounts, which is what
	/// was looted.
	/// </summary>
	public void FillInReplaySummary (ReplaySummary summary)
	{
		summary.attackerName = Main.GetInstance().player.id.name;
		if (playerAttack)
		{
			summary.defenderName = m_playerBeingAttackedStatusModel.playerId.name;
		}
		else
		{
			summary.defenderName = "NPC";
		}

		summary.percentDamage = m_damagePercent;
		// For example, 5000 gold at the start and 3200 at the end record 1800.
		summary.resourceDelta[TagEnum.GOLD] = m_startingGold - m_endingGold;
		summary.resourceDelta[TagEnum.FOOD] = m_startingFood - m_endingFood;
		summary.trophyDelta = 9999;
	}

	public string GetBattleID()
	{
		return m_battle_id;
	}

	public int[] GetRatingDeltas()
	{
		return m_battleConfig.rating_deltas;
	}

	public int GetLossRatingDelta()
	{
		return m_battleConfig.loss_rating_delta;
	}

	/// <summary>
	/// Loads a defender base from a local JSON file named by localMapLoadId, checks its entity and
	/// player hashes, builds a player model, deserializes the entities, and then runs the shared
	/// start with playerAttack false. Ship builds go home on a failed check; other builds continue.
	/// </summary>
	private void LoadFile()
	{
		WinMgr.GetInstance().RegisterLoadingBar(2f);
		WinMgr.GetInstance().StartLoadingBarStep("battle_load_file", 2f);

		PlayerModel pm = new PlayerModel();

		// load player data from local file
		string jsonData = Util.loadFromFile(m_battleConfig.localMapLoadId);

		Dictionary<string, object> blob = JsonReader.Deserialize<Dictionary<string, object>>(jsonData);

		object entity_blob = blob["entities"];
		object player_blob = blob["player"];

		// A missing entity or player section, or a missing hash or checksum entry, sends a ship
		// build home; other builds go on without checking hashes.
		if (entity_blob == null || player_blob == null || !blob.ContainsKey("a") || !blob.ContainsKey("b") || !blob.ContainsKey("c") || !blob.ContainsKey("d"))
		{
			if (GlobalVars.isShipBuild)
			{
				WinMgr.GetInstance().FinishLoadingBarStep("battle_load_file");
				Main.GetInstance().GoHomeFromBattle();
				return;
			}
		}
		else
		{
			// Entries a and b hold the hash and checksum of the entities; c and d hold those of
			// the player data.
			string entity_hash = (string)blob["a"];
			int entity_checksum = (int)blob["b"];

			string player_hash = (string)blob["c"];
			int player_checksum = (int)blob["d"];

			// The load is refused when either the entity or the player hash fails, and only in
			// ship builds.
			if ((Util.CheckHashForFile(entity_blob.ToString(), entity_hash, entity_checksum) == false || Util.CheckHashForFile(player_blob.ToString(), player_hash, player_checksum) == false) && GlobalVars.isShipBuild) // ship build
			{
				WinMgr.GetInstance().FinishLoadingBarStep("battle_load_file");
				Main.GetInstance().GoHomeFromBattle();
				return;
			}
		}

		Dictionary<string, object>[] entities = entity_blob as Dictionary<string, object>[];

		// setup player
		pm.LoadData(player_blob);

		Main.GetInstance().DeserializeEntityJSONObjects(pm, entities, (worldObjects) => 
		{

			// The deserialized model becomes the defender, named after the file id, and its age
			// and nation are copied for the battle.
			m_battleConfig.defenderModel = pm;
			m_battleConfig.defenderModel.id.name = m_battleConfig.localMapLoadId;
			m_battleConfig.defenderWorldObjects = worldObjects;
			playerAttack = false;

			m_playerBeingAttackedStatusModel = m_battleConfig.defenderStatusModel;
			m_playerBeingAttackedModel = m_battleConfig.defenderModel;

			m_age = m_battleConfig.defenderModel.GetAge();
			m_nation = m_battleConfig.defenderModel.GetNation();

			_SharedStartBattleCode(() =>
			{
				// if the battle config has a reference to an FTUE we should play it here
				if (m_battleConfig.ftue != string.Empty)
				{
					// A tutorial is started only when the config names one, after the world has
					// been built.
					RailsMgr.Instance.Go(m_battleConfig.ftue, true);
				}

				WinMgr.GetInstance().FinishLoadingBarStep("battle_load_file");
			});
		});
	}

	/// <summary>
	/// Replays reset this manager and switch to replay state, load the recording, rebuild the world
	/// from the recorded defender with the recorded seed, and then gather starting stats before
	/// playback. They skip _SharedStartBattleCode.
	/// </summary>
	private void LoadReplay()
	{
		m_endReplayFlag = false;
		Reset();
		GlobalVars.isInReplayInitialization = true;
		Main.GetInstance().SetCurrentPlayState(Main.GamePlayState.Replay);
		WinMgr.GetInstance().RegisterLoadingBar(5f);
		WinMgr.GetInstance().SetLoadingWinActiveGameStart(true);
		WinMgr.GetInstance().SetLoadingGlobeWinActive(true);
		WinMgr.GetInstance().loadinGlobeWin.LeaveWorld(delegate()
		{
		});
		WinMgr.GetInstance().StartLoadingBarStep("play_replay", 5f);
		
		m_battleConfig.replay.InitializeForPlayback(()=>
		{
			WinMgr.GetInstance().FinishLoadingBarStep("play_replay");
			Main.GetInstance().ResetWorld();
			WinMgr.GetInstance().StartLoadingBarStep("populate_new_world_replay", 5f);
			// Using the recorded seed makes battle-random choices, such as trade-good assignment,
			// repeat as they were recorded.
			Util.SetGlobalRandomSeedForBattle(m_battleConfig.replay.data.GetStartingRandomSeed());
			Main.GetInstance().InitializeNewWorld(m_battleConfig.replay.data.defenderModel, m_battleConfig.replay.data.GetWorldObjects(), delegate()
			{
				Main.GetInstance().SetReplayStartTime(m_battleConfig.replay.data.GetReplayStartTime());
				Main.GetInstance().troopMgr.Reset();
				GatherStartingStats();
				WinMgr.GetInstance().PrepareUIForReplay(m_battleConfig);
				WinMgr.GetInstance().FinishLoadingBarStep("populate_new_world_replay");
				m_battleConfig.replay.StartPlayback();
				GlobalVars.isInReplayInitialization = false;
			});
		});
	}

	/// <summary>
	/// Uses the status record given by the caller, or requests it by player id and flushes the
	/// batch so the request is sent.
	/// </summary>
	private void LoadPlayer(PlayerStatusModel psm)
	{
		if( psm != null)
		{
			_LoadPlayer(psm);
		}
		else
		{
			PlayerStatusQuery.GetPlayerStatusData(m_battleConfig.playerId, delegate(PlayerStatusModel playerStatusModel) 
			{
				_LoadPlayer(playerStatusModel);
			});
			Main.GetInstance().GetServer().FlushBatch(ServerNXMREST.BatchType.NONE);
		}	
	}

	private struct ResourceStats
	{
		public int startingAmount;
		public int lastAmount;
		public int currentAmount;
	}

	/// <summary>
	/// Loads a live defender. It sends two requests in one batch, one for the model blob and one
	/// for the world objects. The objects callback starts a coroutine that waits for the blob
	/// callback's ready flag before building the world, so the two replies may arrive in either
	/// order.
	/// </summary>
	public void _LoadPlayer(PlayerStatusModel playerStatusModel)
	{
		// A reset in progress cancels the load; a missing status record clears the loading flags
		// and hides the loading window.
		if (GlobalVars.isResetting || GlobalVars.isInSoftReset) return;
		if (playerStatusModel == null)
		{
			GlobalVars.inStartPlayerAttack = false;
			GlobalVars.isWorldFinishedPopulating = false;
			GlobalVars.inFindingNextMatch = false;
			WinMgr.GetInstance().SetLoadingWinActive(false);
			DBG.Log("Player status model null: " + m_battleConfig.playerId.id, DBG.LogSeverity.SEVERE);
			return;
		}
		// The defender is first marked with this player as the one raiding, with
		// isActuallyUnderAttack false; SignalBattleStart sets it true once play begins.
		if (m_battleConfig.isAttackingRealPerson)
		{
			playerStatusModel.attackerId = Main.GetInstance().player.id;
			playerStatusModel.currentAttackerTime = Main.getUnwarpedTime();
			playerStatusModel.isActuallyUnderAttack = false;
			PlayerStatusQuery.Update(playerStatusModel);
		}

		m_battleConfig.defenderStatusModel = playerStatusModel;
		// The empty model is created before both requests, so the objects request and the blob
		// callback share the same instance.
		m_battleConfig.defenderModel = new PlayerModel();
		PlayerID pid = new PlayerID();
		pid = playerStatusModel.playerId;
		WinMgr.GetInstance().StartLoadingBarStep("battle_load_blob", 2f);
		Main.GetInstance().GetServer().GetPlayerBlob(pid, Player.PlayerBlobType.Model, delegate(Dictionary<string, object> modelData)
		{
			// Missing blob data sends the player home; otherwise the model is filled and its id is
			// taken from the status record.
			if (modelData == null)
			{
				DBG.Log("Empty player blob data", DBG.LogSeverity.SEVERE);
				WinMgr.GetInstance().FinishLoadingBarStep("battle_load_blob");
				Main.GetInstance().GoHomeFromBattle();
				return;
			}

			if(GlobalVars.isResetting) {
				DBG.Log("RESETTING DURING BLOB LOAD", DBG.LogSeverity.SEVERE);
				return;
			}

			m_battleConfig.defenderModel.LoadData(modelData);
			m_battleConfig.defenderModel.id.id = playerStatusModel.playerId.id;
			WinMgr.GetInstance().FinishLoadingBarStep("battle_load_blob");
			m_defenderPlayerModelReady = true; 
		});

		WinMgr.GetInstance().StartLoadingBarStep("battle_load_objects", 2f);
		Main.GetInstance().GetServer().GetPlayerGameObjectsFromPersistence(pid, m_battleConfig.defenderModel, delegate(List<EntityController> worldObjects)
		{
			if (GlobalVars.isResetting) return;

			m_battleConfig.defenderWorldObjects = worldObjects;
			playerAttack = true;

			m_playerBeingAttackedStatusModel = m_battleConfig.defenderStatusModel;
			m_playerBeingAttackedModel = m_battleConfig.defenderModel;

			m_name = m_playerBeingAttackedStatusModel.playerId.name;
			m_mapId = m_playerBeingAttackedStatusModel.playerId.id.ToString();
			m_age = m_battleConfig.defenderModel.GetAge();
			m_nation = m_battleConfig.defenderModel.GetNation();

			// This only logs when the objects arrive before the blob; the coroutine still waits
			// for it.
			if (!m_defenderPlayerModelReady)
			{
				DBG.Log("Possible corrupt blob: "+m_battleConfig.defenderModel.id.id, DBG.LogSeverity.ERROR);
			}
			Main.GetInstance().StartCoroutine( defenderPlayerModelReady() );
		});
		Main.GetInstance().GetServer().FlushBatch(ServerNXMREST.BatchType.NONE);
	}

	/// <summary>
	/// Waits one frame per loop until the defender model is ready, then starts the shared battle
	/// code; an exception thrown during that call is logged and sends the player home.
	/// </summary>
	private IEnumerator defenderPlayerModelReady()
	{
		while (!m_defenderPlayerModelReady)
		{
			yield return 0;
		}

		try
		{
			_SharedStartBattleCode(() =>
			{
				WinMgr.GetInstance().FinishLoadingBarStep("battle_load_objects");
			});
		}
		catch (Exception e)
		{
			DBG.Log("e: " + e, DBG.LogSeverity.ERROR);
			// default to home from here
			DBG.Log("Problem loading map for battle: " + m_battleConfig.GetDebugString(), DBG.LogSeverity.ERROR);

			Main.GetInstance().GoHomeFromBattle();
		}
	}

	public Main.GamePlayState GetGameState()
	{
		return m_battleConfig.gameState;
	}

	/// <summary>
	/// Stores the config and picks the loader by the first flag set, in this order: real person,
	/// fake multiplayer, replay, visiting, single player. Real people and visits load through the
	/// server; fake multiplayer and single player load from a file. With no flag set, nothing
	/// loads.
	/// </summary>
	public void Start(BattleConfig config, PlayerStatusModel psm = null)
	{
		m_battleConfig = config;

		// Clear off your cache as it contains world objects outside the home map
		Main.GetInstance().CacheHomeObjects();

		if (m_battleConfig.isAttackingRealPerson)
		{
			LoadPlayer(psm);
		}
		else if (m_battleConfig.isFakeMultiplayerAttack)
		{
			LoadFile();
		}
		else if (m_battleConfig.isReplay)
		{
			LoadReplay();
		}
		else if (m_battleConfig.isVisiting)
		{
			LoadPlayer(psm);
		}
		else if (m_battleConfig.isSinglePlayerAttack)
		{
			LoadFile();
		}

	}


	//Battle starting code shared by the different types of battle
	private void _SharedStartBattleCode(Action OnComplete)
	{
		//Set the random seed, so that all battles will start out deterministic
		Util.SetGlobalRandomSeedForBattle(m_battleConfig.startingRandomSeed);
		// Leaving home gathers home resources (except when visiting), saves the player state,
		// optionally gathers troops, and prepares the UI for the kind of battle.
		if (Main.GetInstance().IsAtPeacefulHome())
		{
			if(!m_battleConfig.isVisiting) {
				m_battleConfig.attackerModel.GatherHomeResourcesForBattle();
			} 

			Main.GetInstance().SavePlayerState();

			Main.GetInstance().inputHandler.OnStartAttack();
			if (m_battleConfig.gatherHomeTroops)
			{
				Main.GetInstance().troopMgr.GatherTroops();
			}
			if (m_battleConfig.isAttackingRealPerson)
			{
				WinMgr.GetInstance().PrepareUIForPVPAttack();
			}
			else if(m_battleConfig.isVisiting) {
				WinMgr.GetInstance().PrepareUIForVisiting();
			} else
			{
				WinMgr.GetInstance().PrepareUIForCTWAttack();
			}

		}

		//Reset the battle values to starting values
		Main.GetInstance().battleMgr.Reset();

		//Set the game state
		Main.GetInstance().SetCurrentPlayState(m_battleConfig.gameState);
		
		//Re-Initialize the new world
		if (m_battleConfig.gatherHomeTroops)
		{
			// With home troops gathered, starting stats are always taken after the world is built;
			// without them, visits skip stats and the attacked notice. In both cases OnComplete
			// runs last.
			Main.GetInstance().InitializeNewWorld(m_battleConfig.defenderModel, m_battleConfig.defenderWorldObjects, delegate()
			{
				Main.GetInstance().troopMgr.TroopsHintOnUseSprite(m_battleConfig.attackerModel);
				Main.GetInstance().battleMgr.GatherStartingStats();
				RailsMgr.Instance.OnPlayerAttacked();

				OnComplete();

			});
		}
		else
		{
			Main.GetInstance().InitializeNewWorld(m_battleConfig.defenderModel, m_battleConfig.defenderWorldObjects, delegate()
			{
				if(!m_battleConfig.isVisiting) {
					Main.GetInstance().battleMgr.GatherStartingStats();
					RailsMgr.Instance.OnPlayerAttacked();
				}
				OnComplete();
			});
		}
	}
}
