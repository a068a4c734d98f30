/*
 * Forwards resource, collection, harvesting, research, troop and combat requests on an entity to
 * whichever optional behaviour components (the m_ fields) it carries, skipping any that are null.
 * Queries usually return the answer of the first present component in a fixed precedence. When
 * none applies they return a neutral default such as 0, false, TagEnum.NULL, an empty string or
 * null. Resource amounts live in the shared m_stats and m_maxStats helpers, which the getters read
 * and Reset clears. Reset returns the entity and every present component to a blank state. The
 * position setters keep the world's tile grid in step with the body's position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EntityController : MonoBehaviour
{
	//BUILDING
	public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
	{
		// Each present component is handed the same list in turn, so the order of these calls sets
		// the order in which their entries are added.
		if(m_building != null) m_building.FillInfoBarDataList(infoBarDataList);
		
		if(m_cannon != null) m_cannon.FillInfoBarDataList(infoBarDataList);
		
		if(m_doDamageAoE != null) m_doDamageAoE.FillInfoBarDataList(infoBarDataList);
		// Gold mine and goody hut are both asked here, unlike the reward getters below, which stop
		// at the first present one.
		if(m_goldMine != null) m_goldMine.FillInfoBarDataList(infoBarDataList);
		if(m_goodyHut != null) m_goodyHut.FillInfoBarDataList(infoBarDataList);
		// A harvester and a resource container are handled as alternatives: when m_harvest exists,
		// the container is not asked for entries.
		if(m_harvest != null) 
		{	
			m_harvest.FillInfoBarDataList(infoBarDataList);
		}
		else if(m_resourceContainer != null)
		{
			m_resourceContainer.FillInfoBarDataList(infoBarDataList);
		}
		if(m_toll != null) m_toll.FillInfoBarDataList(infoBarDataList);
		
		if(m_troopContainer != null) m_troopContainer.FillInfoBarDataList(infoBarDataList);
		if(m_trade != null) m_trade.FillInfoBarDataList(infoBarDataList);
		
		if(m_boost != null) m_boost.FillInfoBarDataList(infoBarDataList);
		
		if(m_defenderFactory != null) m_defenderFactory.FillInfoBarDataList(infoBarDataList);
		
		if(m_trap != null) m_trap.FillInfoBarDataList(infoBarDataList);
		if(m_goodyCamp != null) m_goodyCamp.FillInfoBarDataList(infoBarDataList);
		if(m_wonder != null) m_wonder.FillInfoBarDataList(infoBarDataList);
		if(m_general != null) m_general.FillInfoBarDataList(infoBarDataList);
		if(m_allianceGate != null) m_allianceGate.FillInfoBarDataList(infoBarDataList);
		if(m_spellFactory != null) m_spellFactory.FillInfoBarDataList(infoBarDataList);
		if(m_tradeGoodContainer != null) m_tradeGoodContainer.FillInfoBarDataList(infoBarDataList);

		if(m_huntable != null) m_huntable.FillInfoBarDataList(infoBarDataList);		
		if(m_gatherable != null) m_gatherable.FillInfoBarDataList(infoBarDataList);		
		if(m_vault != null) m_vault.FillInfoBarDataList(infoBarDataList);
	}
	
	public bool IsTowerTroop()
	{
		return Tag.HasTag(this, TagEnum.tower_troop);
	}
	
	public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
	{
		if(m_building != null) m_building.FillNextLevelDataList(infoBarDataList);
		// Building next-level data is added first. A wonder then adds its current info bar data
		// rather than next-level data and returns early, so no other component adds rows for it.
		if(m_wonder != null) 
		{
			m_wonder.FillInfoBarDataList(infoBarDataList);
			return; 
		}
		if(m_cannon != null) m_cannon.FillNextLevelDataList(infoBarDataList);
		if(m_doDamageAoE != null) m_doDamageAoE.FillNextLevelDataList(infoBarDataList);
		// As above, the resource container is consulted only when there is no harvester.
		if(m_harvest != null) 
		{
			m_harvest.FillNextLevelDataList(infoBarDataList);
		}
		else if(m_resourceContainer != null)
		{
			m_resourceContainer.FillNextLevelDataList(infoBarDataList);
		}
		if(m_toll != null) m_toll.FillNextLevelDataList(infoBarDataList);
		if(m_trade != null) m_trade.FillNextLevelDataList(infoBarDataList);
		if(m_troopContainer != null) m_troopContainer.FillNextLevelDataList(infoBarDataList);
		if(m_defenderFactory != null) m_defenderFactory.FillNextLevelDataList(infoBarDataList);
		if(m_trap != null) m_trap.FillNextLevelDataList(infoBarDataList);
		if(m_allianceGate != null) m_allianceGate.FillNextLevelDataList(infoBarDataList);
		if(m_vault != null) m_vault.FillNextLevelDataList(infoBarDataList);
		if(m_spellFactory != null) m_spellFactory.FillNextLevelDataList(infoBarDataList);
		if(m_tradeGoodContainer != null) m_tradeGoodContainer.FillNextLevelDataList(infoBarDataList);
	}
	
	public void OnSoftReset()
	{
		if(m_replaceOnBuilt != null) m_replaceOnBuilt.OnSoftReset();
	}
	
	public void FillWonderPowerList(List<InfoBarData> infoBarDataList)
	{
		if(m_wonder != null) m_wonder.FillInfoBarDataList(infoBarDataList);
	}
	
	/// <summary>
	/// Trade recipes take precedence over shipment recipes; an entity with neither yields an empty
	/// string rather than null.
	/// </summary>
	public string GetRecipeDisplayName(string recipeName)
	{
		if(m_trade != null) return m_trade.GetRecipeDisplayName(recipeName);
		
		if(m_shipment != null) return m_shipment.GetRecipeDisplayName(recipeName);
		
		return string.Empty;
	}
	
	public int GetTradeLevelRequirement(string recipeName)
	{
		if(m_trade != null) return m_trade.GetTradeLevelRequirement(recipeName);
		
		return 0;
	}
	
	public Dictionary<string, RecipeConfig> GetRecipes()
	{
		// Returns null, not an empty dictionary, when there is no trade component, so callers must
		// check before iterating.
		if(m_trade != null) return m_trade.GetRecipes();
		
		return null;
	}
	
	public int GetQueuedMercenaryCount()
	{
		if(m_trade != null) return m_trade.GetQueuedMercenaryCount();
		
		return 0;
	}
	
	public int GetMercenaryCap()
	{
		// The cap comes from the MERCENARIES total on pm, not from the trade component, so it is
		// reported even for entities without one.
		return pm.GetTotalStat(TagEnum.MERCENARIES);
	}
	
	public TagEnum GetRewardType()
	{
		// Gold mine is checked before goody hut; a goody camp is never asked for a reward type
		// here.
		if(m_goldMine != null) return m_goldMine.GetRewardType();
		if(m_goodyHut != null) return m_goodyHut.GetRewardType();
		
		return TagEnum.NULL;
	}
	
	
	public void CancelExplore()
	{	
		// Every present collector is cancelled, not only the first; a gold mine is cancelled
		// through CancelMine.
		if(m_goldMine != null) m_goldMine.CancelMine();
		if(m_goodyHut != null) m_goodyHut.CancelExplore();
		if(m_goodyCamp != null) m_goodyCamp.CancelExplore();
	}
	
	public void FinishCollect()
	{
		// Finish and start reach every present collector, as cancel does.
		if(m_goldMine != null) m_goldMine.FinishCollect();
		if(m_goodyHut != null) m_goodyHut.FinishCollect();
		if(m_goodyCamp != null) m_goodyCamp.FinishCollect();
	}
	
	public void StartCollect()
	{
		if(m_goldMine != null) m_goldMine.StartCollect();
		if(m_goodyHut != null) m_goodyHut.StartCollect();
		if(m_goodyCamp != null) m_goodyCamp.StartCollect();
	}
	
	public bool CanCollect()
	{
		// Only the first present collector in the order gold mine, goody hut, goody camp answers;
		// the others are not consulted.
		if(m_goldMine != null) return m_goldMine.CanCollect();
		if(m_goodyHut != null) return m_goodyHut.CanCollect();
		if(m_goodyCamp != null) return m_goodyCamp.CanCollect();
		return false;
	}
	
	//Max explorations
	public int GetExplorations()
	{
		// For a gold mine the maximum number of uses is reported as the exploration count; goody
		// camps fall through to 0.
		if(m_goldMine != null) return m_goldMine.GetMaxUses();
		if(m_goodyHut != null) return m_goodyHut.GetExplorations();
		return 0;
	}
	
	//Currently active explorations
	public bool IsCollecting()
	{
		// Only goody camps track active collection; every other entity reports false.
		if(m_goodyCamp != null) return m_goodyCamp.IsCollecting();
		
		return false;
	}
	
	public int GetRewardAmount()
	{
		// Precedence is gold mine, goody hut, huntable, gatherable, goody camp; the first present
		// component's amount is returned.
		if(m_goldMine != null) return m_goldMine.GetRewardAmount();
		if(m_goodyHut != null) return m_goodyHut.GetRewardAmount();
		if(m_huntable != null) return m_huntable.GetRewardAmount();
		if(m_gatherable != null) return m_gatherable.GetRewardAmount();
		if(m_goodyCamp != null) return m_goodyCamp.GetRewardAmount();
		 
		return 0;
	}
	
	public float GetCooldownTime()
	{
		if(m_goldMine != null) return m_goldMine.GetCooldownTime();
		if(m_goodyHut != null) return m_goodyHut.GetCooldownTime();
		if(m_goodyCamp != null) return m_goodyCamp.GetCooldownTime();
		
		return 0f;
	}
	
	public double GetCooldownTimeLeft()
	{
		// Returns a double while GetCooldownTime returns a float; both fall back to 0 when no
		// collector is present.
		if(m_goldMine != null) return m_goldMine.GetCooldownTimeLeft();
		if(m_goodyHut != null) return m_goodyHut.GetCooldownTimeLeft();
		if(m_goodyCamp != null) return m_goodyCamp.GetCooldownTimeLeft();
		
		return 0;
	}
	
	public float GetCollectTime()
	{
		if(m_goldMine != null) return m_goldMine.GetCollectTime();
		if(m_goodyHut != null) return m_goodyHut.GetCollectTime();
		if(m_goodyCamp != null) return m_goodyCamp.GetCollectTime();
		
		return 0f;
	}
	
	public List<TagEnum> GetResourceTypes()
	{
		// Expects a resource container; unlike most wrappers here, neither this call nor
		// HasResourceType checks for null first.
		return m_resourceContainer.GetResourceTypes();
	}
	
	public bool HasResourceType(TagEnum type)
	{
		return m_resourceContainer.HasResourceType(type);
	}
	
	public void AddResource(TagEnum type, int amount)
	{
		// Add, Set and Remove all act on the entity's own m_stats, not on the container or
		// harvester components.
		m_stats.Add(type, amount);
	}
	
	public void SetResource(TagEnum type, int amount)
	{
		m_stats.Set(type, amount);
	}
	
	public void RemoveResource(TagEnum type, int amount)
	{
		m_stats.Remove(type, amount);
	}
	
	public int GetResourceAvailable(TagEnum type)
	{
		return m_stats.Get(type);
	}
	
	public bool IsResourceGenerator()
	{
		return m_harvest != null;
	}
	
	public bool IsResourceContainer()
	{
		return m_resourceContainer != null;
	}
	
	//LOOTABLE (specific sets instead of just "RESOURCES")
	//LOOTABLE CONTAINER INIT
	public void InitLootableContainerFood(int amount)
	{
		// Each lootable initialiser does nothing when the matching component is missing;
		// containers and generators keep separate food and gold paths.
		if(m_resourceContainer != null) m_resourceContainer.InitLootableFood(amount);
	}
	
	public void InitLootableContainerGold(int amount)
	{
		if(m_resourceContainer != null) m_resourceContainer.InitLootableGold(amount);
	}
	
	//LOOTABLE GENERATOR INIT
	public void InitLootableGeneratorFood(int amount)
	{		
		if(m_harvest != null) m_harvest.InitLootableFood(amount);
	}
	
	public void InitLootableGeneratorGold(int amount)
	{
		if(m_harvest != null) m_harvest.InitLootableGold(amount);
	}
	
	public void InitLootableTradeGoodContainer(TagEnum key)
	{
		if(m_tradeGoodContainer != null) m_tradeGoodContainer.InitLootableTradeGoodContainer(key);
	}

	//MISC
	public int GetAvailableBattleResources(TagEnum type)
	{		
		// Generators come first, and within them a caravan overrides the harvester's own figure;
		// otherwise the resource container, then caravan loot, else 0.
		if(m_harvest != null) 
		{
			if(m_caravan != null) return m_caravan.GetAvailableBattleResources(type);
			
			return m_harvest.GetAvailableBattleResources(type);
		}
		else if(m_resourceContainer != null) return m_resourceContainer.GetAvailableBattleResources(type);
		else if(m_caravanLoot != null) return m_caravanLoot.GetAvailableBattleResources(type);
		return 0;
	}
	
	public int GetFoodAvailableInGenerator()
	{
		if(m_harvest != null)
		{
			// A food_mine generator counts as food, as in the gold getters below a caravan
			// generator counts as gold, alongside the plain FOOD and GOLD types.
			if(m_harvest.GetHarvestResourceType() == TagEnum.FOOD || 
				m_harvest.GetHarvestResourceType() == TagEnum.food_mine)
			{
				return m_harvest.GetHarvestResourceAvailable();
			}
		}
		return 0;
	}
	
	public float GetGeneratorFoodCap()
	{
		// The cap is returned as a float here but as an int in GetGeneratorGoldCap.
		if(m_harvest != null)
		{
			if(m_harvest.GetHarvestResourceType() == TagEnum.FOOD || 
				m_harvest.GetHarvestResourceType() == TagEnum.food_mine)
			{
				return m_harvest.GetMaxResourceAmount();
			}
		}
		
		return 0f;
	}
	
	public int GetGoldAvailableInGenerator()
	{
		if(m_harvest != null)
		{
			if(m_harvest.GetHarvestResourceType() == TagEnum.GOLD || 
				m_harvest.GetHarvestResourceType() == TagEnum.caravan)
			{
				return m_harvest.GetHarvestResourceAvailable();
			}
		}
		return 0;
	}
	
	public int GetGeneratorGoldCap()
	{
		if(m_harvest != null)
		{
			if(m_harvest.GetHarvestResourceType() == TagEnum.GOLD || 
				m_harvest.GetHarvestResourceType() == TagEnum.caravan)
			{
				return m_harvest.GetMaxResourceAmount();
			}
		}
		
		return 0;
	}

	
	public double GetTimeUntilCap()
	{		
		// Returns -1 when there is no harvester or it produces none of the four food or gold
		// types, which differs from a real wait of zero.
		if(m_harvest != null)
		{	
			if(m_harvest.GetHarvestResourceType() == TagEnum.food_mine ||
				m_harvest.GetHarvestResourceType() == TagEnum.caravan ||
				m_harvest.GetHarvestResourceType() == TagEnum.GOLD ||
				m_harvest.GetHarvestResourceType() == TagEnum.FOOD)
			{
				return m_harvest.GetTimeUntilCap();
			}
		}

		return -1;
	}
	
	public int GetGoldAvailableInContainer()
	{
		// Reads the entity's own GOLD stat rather than asking m_resourceContainer; the food
		// variant below works the same way.
		return GetGoldAvailable();
	}
	
	public int GetFoodAvailableInContainer()
	{
		return GetFoodAvailable();
	}
	
	public int GetAvailableBattleRoadResources(TagEnum type)
	{
		// Only road loot answers; every other entity reports 0.
		if(m_roadLoot != null) return m_roadLoot.GetAvailableBattleResources(type);
		return 0;
	}
	
	public StatsHelper2 GetMaxStats()
	{
		return m_maxStats;	
	}
	
	public StatsHelper2 GetStats()
	{
		return m_stats;
	}
	
	public int GetGoldAvailable()
	{
		return GetResourceAvailable(TagEnum.GOLD);
	}
	
	public int GetFoodAvailable()
	{
		return GetResourceAvailable(TagEnum.FOOD);
	}
	
	public TagEnum GetHarvestResourceType()
	{
		// Precedence is harvester, then toll collector, then wonder.
		if(m_harvest != null) return m_harvest.GetHarvestResourceType();
		if(m_tollCollector != null) return m_tollCollector.GetHarvestResourceType();
		if(m_wonder != null) return m_wonder.GetHarvestResourceType();
		
		return TagEnum.NULL;
	}
	
	public int GetMaxResource(TagEnum type)
	{
		return m_maxStats.Get(type);
	}
	
	public int GetPercentFull(TagEnum type)
	{
		// Multiplies before dividing so integer division keeps small ratios: 250 of 1000 gives
		// 25000 / 1000 = 25, while 250 / 1000 * 100 would give 0. The maximum must be nonzero,
		// because integer division by zero throws DivideByZeroException.
		return (100 * m_stats.Get(type)) / GetMaxResource(type);
	}
	
	//SpellMarker
	public void InitMarker(TagEnum type, int amount, double duration, double pulse, float range)
	{
		if(m_spellMarker != null) m_spellMarker.InitMarker(type, amount, duration, pulse, range);
	}
	
	public void Reset()
	{
		// The parameterless form also resets the display.
		Reset(true);
	}
	
	/// <summary>
	/// Clears per-entity state first, then resets each present component. Passing false leaves only
	/// the display untouched; the iso body and every component are still reset.
	/// </summary>
	public void Reset(bool resetDisplay)
	{
		m_fireBubbleText = false;
		
		InvalidateCaches();
		
		// StopAllCoroutines halts every coroutine running on this MonoBehaviour, so none keeps
		// acting on the cleared state.
		StopAllCoroutines();
		
		m_killedAudioFlag = false;
		
		m_numberOfPathingAttempts = 0;
		
		m_isNationOverriden = false;
		
		m_buildingRegenerating = false;
		
		m_creatingFactory = null;
		
		m_overlay.Reset();
		
		m_particleEffectsTracking.Clear();
		
		currentDisplayAction = TagEnum.NULL;
		
		if(m_tag != null) m_tag.Reset();
		
		if(resetDisplay)
		{ 
			if(display != null) display.Reset();
		}
		
		if(isobody != null) isobody.Reset();
		
		InSimulation = false;	
			
		// -1 leaves the entity without a unique id until one is assigned again.
		m_uniqueId = -1;
		
		attackMode = false;
		
		// The null check on m_stats also guards m_maxStats and m_selectedInfo, which are reset
		// only alongside it.
		if(m_stats != null)
		{
			m_stats.Reset();
			m_maxStats.Reset();
			m_selectedInfo.Reset();
		}
		
		StopParticle(TagEnum.NULL);
		
		m_bubbleTextMessage = string.Empty;
		
		// Components are reset one by one in this fixed order, and any that the entity does not
		// carry are skipped.
		if(m_resourceContainer != null) m_resourceContainer.Reset();
		
		if(m_trade != null) m_trade.Reset();
		
		if(m_rotatingShooter != null) m_rotatingShooter.Reset();
		
		if(m_building != null) m_building.Reset();
		if(m_harvest != null) m_harvest.Reset();
		if(m_emissary != null) m_emissary.Reset();
		if(m_emissaryGuard != null) m_emissaryGuard.Reset();
		
		if(m_huntableSpawner != null) m_huntableSpawner.Reset();
		if(m_nationSelecter != null) m_nationSelecter.Reset();
		
		if(m_fauna != null) m_fauna.Reset();
		if(m_caravan != null) m_caravan.Reset();
		if(m_upgrade != null) m_upgrade.Reset();
		if(m_roadUpgrade != null) m_roadUpgrade.Reset();
		
		if(m_townHall != null) m_townHall.Reset();
		
		if(m_donatedTroopsMarker != null) m_donatedTroopsMarker.Reset();
		if(m_mercenaryArmyMarker != null) m_mercenaryArmyMarker.Reset();
		if(m_terraCottaArmyMarker != null) m_terraCottaArmyMarker.Reset();
		if(m_summonArmyMarker != null) m_summonArmyMarker.Reset();
		if(m_troopCamp != null) m_troopCamp.Reset();
		if(m_troopContainer != null) m_troopContainer.Reset();
		if(m_troopFactory != null) m_troopFactory.Reset();
		if(m_spellFactory != null) m_spellFactory.Reset();
		if(m_expansion != null) m_expansion.Reset();
		if(m_goldMine != null) m_goldMine.Reset();
		if(m_gatherable != null) m_gatherable.Reset();
		
		if(m_goodyHut != null) m_goodyHut.Reset();
		if(m_goodyCamp != null) m_goodyCamp.Reset();
		
		if(m_citizen != null) m_citizen.Reset();
		if(m_debris != null) m_debris.Reset();
		
		if(m_cannon != null) m_cannon.Reset();
		
		if(m_doDamageAoE != null) m_doDamageAoE.Reset();
		
		if(m_troop != null) m_troop.Reset();
	
		if(m_citizenHome != null) m_citizenHome.Reset();
		
		if(m_huntable != null) m_huntable.Reset();
		
		
		if(m_defenderFactory != null) m_defenderFactory.Reset();
		if(m_spellResearch != null) m_spellResearch.Reset();
		
		if(m_boost != null) m_boost.Reset();
		
		if(m_debrisSpawner != null ) m_debrisSpawner.Reset();
		
		if(m_reinforcements != null) m_reinforcements.Reset();
		if(m_caravanLoot != null) m_caravanLoot.Reset();
		if(m_library != null) m_library.Reset();
		if(m_armory != null) m_armory.Reset();
		
		if(m_trap != null) m_trap.Reset();
		if(m_wonder != null) m_wonder.Reset();
		if(m_ftue != null) m_ftue.Reset();
		if(m_roadLoot != null) m_roadLoot.Reset();
		
		if(m_vault != null) m_vault.Reset();
		if(m_terraCottaCamp != null) m_terraCottaCamp.Reset();
		
		if(m_general != null) m_general.Reset();
		if(m_spellMarker != null) m_spellMarker.Reset();
		
		if(m_donatedDefenders != null) m_donatedDefenders.Reset();
		if(m_ftue != null) m_ftue.Reset();
		if(m_heal != null) m_heal.Reset();
		if(m_tradeGoodContainer != null) m_tradeGoodContainer.Reset();
		if(m_leagueBoat != null) m_leagueBoat.Reset();
		if(m_mongolGeneral != null) m_mongolGeneral.Reset();
	}
	
	public void ResetLibraryResearch()
	{
		// Resets only the library component and leaves the rest of the entity as is.
		if(m_library != null) m_library.Reset();
	}
	
	//TROOP
	public void ClearTarget()
	{
		if(m_troop != null) m_troop.ClearTarget();
	}
	
	public void Retarget()
	{
		if(m_troop != null) m_troop.Retarget();
	}
	
	public void CancelPathing()
	{
		if(m_troop != null) m_troop.CancelPathing();
	}
	
	public void SetTroopHome(EntityController home)
	{
		if(m_troop != null) m_troop.SetTroopHome(home);
	}
	
	public void PathTo(Vector3 location, System.Action onComplete = null)
	{
		// onComplete is passed through to the troop; with no troop component this method never
		// invokes it.
		if(m_troop != null) m_troop.PathTo(location, onComplete);
	}
	
	public void SetPosition(Vector3 position)
	{
		SetPosition(position, false);
	}
	
	public void SetPosition(Vector3 position, bool test)
	{
		// With test set, the tile grid is not updated and only the body's position changes.
		if(!test) PositionChanged(position);
		isobody.position = position;
	}
	
	public void ForcePosition(Vector3 position)
	{
		// Updates the tile grid first, then moves the body through ForcePosition instead of
		// assigning its position.
		PositionChanged(position);
		isobody.ForcePosition(position);
	}
	
	public void ForceDirection(Vector3 direction)
	{
		// Both are set so that the body and the display take the new heading together.
		isobody.direction = direction;
		display.interpolatedDirection = direction;
	}
	
	private void PositionChanged(Vector3 newpos)
	{
		// Only bodies with speed above zero get grid bookkeeping here; a body with zero speed
		// keeps its current tile.
		if(isobody.speed > 0)
		{
			World world = Main.GetInstance().GetWorld();
			int x,y;
			
			// The old tile is read from isobody.position, so this must run before the body's
			// position is overwritten, as both setters above ensure.
			Vector3 pos = isobody.position;
			x = world.GamePosToWorldPosX(pos);
			y = world.GamePosToWorldPosY(pos);
			
			int newx = world.GamePosToWorldPosX(newpos);
			int newy = world.GamePosToWorldPosY(newpos);
			// An out-of-range target is logged as severe and replaced by a fixed tile computed
			// from half the world width; for example, a width of 100 gives tile (50, 50).
			if(newx >= GlobalVars.WorldWidth || 
				newx < 0 || 
				newy >= GlobalVars.WorldHeight || 
				newy < 0)
			{
				DBG.Log("Invalid object pos (" + newx + "," + newy + ") : " + this.name, DBG.LogSeverity.SEVERE);
				newx = GlobalVars.WorldWidth/2;
				newy = GlobalVars.WorldWidth/2;
			}
			
			//If we need to move to a new tile then do so	
			if(newx != x || newy != y)
			{	
				// The grid is touched only when the tile actually changes; moving within one tile
				// makes no MoveUnit call.
				world.MoveUnit(x,y, newx,newy, this);	
			}
		}
	}
	
	/// <summary>
	/// Every present targeting component receives the same target, since troop, cannon, rotating
	/// shooter and garrisoned defender can coexist.
	/// </summary>
	public void SetTarget(EntityController target)
	{
		//SEARCH + ATTACK
		if(m_troop != null) m_troop.SetTarget(target);
		
		//EntityController location for cannon fire
		if(m_cannon != null) m_cannon.SetTarget(target);
		if(m_rotatingShooter != null) m_rotatingShooter.SetTarget(target);
		if(m_garrisonedDefender != null) m_garrisonedDefender.SetTarget(target);
	}
	
	public void RallyToTarget(EntityController target, System.Action OnComplete)
	{
		if(m_troop != null) m_troop.RallyToTarget(target, OnComplete);
	}
	
	public bool IsRallying()
	{
		if(m_troop != null) return m_troop.IsRallying();
		return false;
	}
	
	//ATTACK
	public bool IsAttacking(TagEnum tag)
	{
		if(m_troop != null) return m_troop.IsAttacking(tag);
		return false;
	}
	
	public void SetAttackTarget(EntityController target)
	{
		if(m_troop != null) m_troop.SetAttackTarget(target);
	}
	
	public void RallyToLocation(Vector3 target)
	{
		if(m_troop != null) m_troop.RallyToLocation(target);
	}
	
	public void ShootAtTarget(EntityController target)
	{
		if(m_troop != null) m_troop.ShootAtTarget(target);
	}
	
	public void Knockback(Vector3 sourceLocation)
	{
		if(m_troop != null) m_troop.Knockback(sourceLocation);
	}
	
	public bool IsHealer()
	{
		// Reads the troop's isHealer field directly.
		if(m_troop != null) return m_troop.isHealer;
		return false;
	}
	
	//TARGETING
	public void AttackType(TagEnum pref)
	{
		if(m_troop != null) m_troop.AttackType(pref);
	}
	
	//FIRE (Projectile)
	public void FireProjectile()
	{
		// A garrisoned defender's FireProjectile result becomes the position handed to the cannon;
		// without one, the cannon gets Vector3.zero.
		Vector3 testPos = Vector3.zero;
		if(m_garrisonedDefender != null) testPos = m_garrisonedDefender.FireProjectile();
		
		if(m_cannon != null) m_cannon.FireProjectile(testPos);
		if(m_rotatingShooter != null) m_rotatingShooter.FireProjectile();
		// The attack sound plays on every call, even when no firing component is present.
		AudioMgr.Play(this, AudioClipAction.Attack);
	}
	
	public void CreateGarrisonedDefender()
	{
		if(m_garrisonedDefender != null) m_garrisonedDefender.CreateGarrisonedDefender();
	}
	
	//Military
	public bool IsRangedUnit()
	{
		if(m_troop != null) return m_troop.IsRangedUnit();
		return false;
	}
	
	public bool IsMilitaryBuilding()
	{
		// Any one of the three tags makes the entity military.
		Tag tag = GetTagComponent();
		if(tag.HasTag(TagEnum.troop_factory)) return true;
		if(tag.HasTag(TagEnum.troop_camp)) return true;
		if(tag.HasTag(TagEnum.armory)) return true;
		return false;
	}
	
	public bool IsDefensiveBuilding()
	{
		Tag tag = GetTagComponent();
		if(tag.HasTag(TagEnum.defensive)) return true;
		return false;
	}
	
	public void SetHideDisabledPick(bool active)
	{
		if(m_harvest != null) m_harvest.SetHideDisabledPick(active);
		if(m_tollCollector != null) m_tollCollector.SetHideDisabledPick(active);
		if(m_vault != null) m_vault.SetHideDisabledPick(active);
	}

	public bool ShouldHarvestOnTap()
	{
		// A tutorial that wants the tap wins outright. Otherwise the first present component in
		// this order decides, and its answer is final even when false.
		if(m_ftue != null && m_ftue.ShouldHarvestOnTap()) return true;
		if(m_emissary != null) return m_emissary.ShouldHarvestOnTap();
		if(m_harvest != null) return m_harvest.ShouldHarvestOnTap();
		if(m_tollCollector != null) return m_tollCollector.ShouldHarvestOnTap();
		if(m_wonder != null) return m_wonder.ShouldHarvestOnTap();
		// A town hall is recognised by its tag and answered by m_upgrade, which must be present
		// whenever that tag is set.
		if(GetTagComponent().HasTag(TagEnum.town_hall)) return m_upgrade.ShouldHarvestOnTap();
		if(m_library != null) return m_library.ShouldHarvestOnTap();
		if(m_expansion != null) return m_expansion.ShouldHarvestOnTap();
		if(m_armory != null) return m_armory.ShouldHarvestOnTap();
		if(m_leagueBoat != null) return m_leagueBoat.ShouldHarvestOnTap();
		if(m_vault != null) return m_vault.ShouldHarvestOnTap();
		
			
		return false;
	}
	
	public void InitRangeRadiusGraphic()
	{
		// The m_hasInitRangeRadius flag makes range graphics initialise once; later calls return
		// immediately.
		if(m_hasInitRangeRadius)
		{
			return;
		}
		m_hasInitRangeRadius = true;
		
		if(m_cannon != null) m_cannon.InitRangeRadiusGraphic();
		if(m_defenderFactory != null) m_defenderFactory.InitRangeRadiusGraphic();
		if(m_doDamageAoE != null) m_doDamageAoE.InitRangeRadiusGraphic();
		if(m_trap != null) m_trap.InitRangeRadiusGraphic();
		if(m_wonder != null) m_wonder.InitRangeRadiusGraphic();
	}

	public void OnInstantUpgrade()
	{
		if(m_nationSelecter != null) m_nationSelecter.OnInstantUpgrade();
	}
	
	public bool IsSelectingNation()
	{
		if(m_nationSelecter != null) return m_nationSelecter.IsSelectingNation();
		return false;
	}
	
	public bool CanHarvest()
	{
		bool canharvest = false;
		
		// ftue check
		if(m_ftue != null && m_ftue.CanHarvest()) return true;
		
		// With an upgrade component, harvesting is possible only while it is not upgrading. Each
		// later assignment overwrites the earlier one, so the last present component in the list
		// decides.
		if(m_upgrade != null)
		{
			if(!m_upgrade.IsUpgrading())
			{
				// Harvestable resources
				if(m_harvest != null) canharvest = m_harvest.CanHarvest();
				if(m_library != null) canharvest = m_library.CanHarvest();
				if(m_armory != null) canharvest = m_armory.CanHarvest();
				// Town hall detection is by tag, and its answer comes from the upgrade component.
				if(GetTagComponent().HasTag(TagEnum.town_hall)) canharvest = m_upgrade.CanHarvest();
				if(m_vault != null) canharvest = m_vault.CanHarvest();
			}
		}
		else
		{
			// This group applies only to entities without an upgrade component, again with the
			// last present one deciding.
			if(m_tollCollector != null) canharvest = m_tollCollector.CanHarvest();
			if(m_wonder != null) canharvest = m_wonder.CanHarvest();
			if(m_expansion != null) canharvest = m_expansion.CanHarvest();
			if(m_emissary != null) canharvest = m_emissary.CanHarvest();
			if(m_leagueBoat != null) canharvest = m_leagueBoat.CanHarvest();
		}
		
		return canharvest;
	}

	public void ReadyFTUE()
	{
		if(m_ftue != null)
		{
			m_ftue.ReadyFTUE();
		}
	}
	
	public void DisableFTUE()
	{
		if(m_ftue != null)
		{
			m_ftue.DisableFTUE();
		}
	}

	public void DoHarvest()
	{	
		// A ready tutorial takes over the tap: selection is cleared, the tutorial runs, and no
		// other harvest logic executes.
		if(m_ftue != null && m_ftue.CanHarvest())
		{	
			Main.GetInstance().inputHandler.DoUnselect(false);
			m_ftue.Go();
			return;
		}
		
		// Emissary harvest
		if(m_emissary != null) m_emissary.DoHarvest();
		
		// Harvestable resources
		if(m_harvest != null) m_harvest.DoHarvest();

		if(m_tollCollector != null) m_tollCollector.DoHarvest();	
		
		if(m_wonder != null)
		{
			// A constructed wonder pays out its spell, resource generation and troop hire
			// together; an unfinished one opens the completion window instead.
			if(m_wonder.IsConstructed())
			{
				m_wonder.CollectWonderPowerSpell();
				m_wonder.CollectWonderPowerResourceGeneration();
				m_wonder.CollectWonderHireTroop();
			}
			else
			{
				WinMgr.GetInstance().ShowWonderComplete(this);
			}
		}
		
		if(m_upgrade != null && GetTagComponent().HasTag(TagEnum.town_hall))
		{
			// The town hall and library only open their completion windows here rather than
			// changing research state directly.
			WinMgr.GetInstance().ShowResearchCompleteAge(this);
		}
		
		if(m_library !=  null)
		{
			WinMgr.GetInstance().ShowResearchCompleteTech(this);
		}
		if(m_expansion != null) m_expansion.FinishClear();
		
		if(m_armory != null) m_armory.ShowResearchComplete();
		
		if(m_leagueBoat != null) m_leagueBoat.DoHarvest();
		
		if(m_vault != null) m_vault.DoHarvest();
	}
	
	public void CompleteResearch(bool isTech)
	{
		// isTech chooses between ageing up on the upgrade component and finishing library or
		// armory research. A present wonder finishes construction whatever the flag says.
		if(m_upgrade != null && !isTech) m_upgrade.AgeUp();
		if(m_library != null && isTech) m_library.FinishResearch();
		if(m_wonder != null) m_wonder.FinishConstruction();
		if(m_armory != null && isTech) m_armory.FinishResearch();
		
		// After any completion, player info is regenerated before the player model is saved.
		Main.GetInstance().pm.GetPID().GeneratePlayerInfo();
		Main.GetInstance().SavePlayerModel();
	}
	
	public void InstantWonderReplace()
	{
		if(m_wonder != null) m_wonder.InstantWonderReplace();
	}
	
	public void CancelResearch()
	{
		if(m_library != null) m_library.CancelResearch();
		if(m_armory != null) m_armory.CancelResearch();
	}
	
	public void Deposit(TagEnum resourceKey, int resourceAmount)
	{
		// The vault calls do nothing without a vault, and the vault getters below then return
		// TagEnum.NULL or 0.
		if(m_vault != null) m_vault.Deposit(resourceKey, resourceAmount);
	}
	
	public void Withdraw()
	{
		if(m_vault != null) m_vault.Withdraw();
	}
	
	public TagEnum GetStoredKey()
	{
		if(m_vault != null) return m_vault.GetStoredKey();
		return TagEnum.NULL;
	}
	
	public int GetStoredAmount(TagEnum resourceKey)
	{
		if(m_vault != null) return m_vault.GetStoredAmount(resourceKey);
		return 0;
	}
	
	public double GetDepositTime()
	{
		if(m_vault != null) return m_vault.GetDepositTime();
		return 0;
	}
	
	//Protection-related stuff

	public void SetInvulnerable(bool onoff, double duration)
	{	
		if(m_troop != null) m_troop.SetInvulnerable(onoff, duration);
	}
	
	public void StartProtection(double duration, float protection)
	{		
		if(m_troop != null) m_troop.StartProtection(duration, protection);
	}
	
	public void Salute()
	{
		if(m_troop != null) m_troop.Salute();
	}
	
	public bool IsBerserk()
	{
		if(m_troop != null) return m_troop.IsBerserk();
		return false;
	}
	
	public float BerserkDamageBonus()
	{
		// Both berserk bonuses are 0 for entities without a troop component.
		if(m_troop != null) return m_troop.BerserkDamageBonus();
		return 0;
	}
	
	public float BerserkAttackSpeedBonus()
	{
		if(m_troop != null) return m_troop.BerserkAttackSpeedBonus();
		return 0;
	}
}
