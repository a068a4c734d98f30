/*
 * Keeps an index from tag values to the entity controllers that carry them, so lookups by tag need
 * no scan of every entity. AddTag and RemoveTag take a Tag component, read its list of ushort tag
 * values and update one list per value. Only values in the whitelist built by the constructor are
 * ever indexed. All lookups go through Get, which returns either the live list held in the index
 * or, for a tag with no list yet, one static empty list shared by every instance. Lists grow in
 * the order entities are added, and that order decides what GetOne returns and how FindClosest
 * breaks ties.
 */
using System;
using System.Collections.Generic;

public class TagQuery {
	/// <summary>
	/// Maps each indexed tag to the entities added under it, in insertion order. A key is created
	/// on the first AddTag for that tag and is never removed, even after RemoveTag empties its
	/// list, so Get can return an empty list that is not m_emptyList.
	/// </summary>
	private Dictionary<TagEnum, List<EntityController>> m_tagListings;

	/// <summary>
	/// The set of tag values AddTag will index; any other value on a Tag is skipped. It is public
	/// and read on every AddTag, so changing it later affects only future adds. Entities already in
	/// m_tagListings stay listed, and RemoveTag still removes them because it walks the index keys
	/// rather than this set.
	/// </summary>
	public HashSet<TagEnum> whiteListTagsHashSet;
	public TagQuery(){
		// The dictionary uses TagEnumComparer.Instance for key equality and hashing, whereas the
		// whitelist below uses the default equality for TagEnum.
		TagEnumComparer instance = TagEnumComparer.Instance;
		m_tagListings = new Dictionary<TagEnum, List<EntityController>>(instance);
		
		// The whitelist is filled in a local set and assigned to the field only once it is
		// complete.
		HashSet<TagEnum> temp = new HashSet<TagEnum>();
		
		temp.Add(TagEnum.emissary);
		temp.Add(TagEnum.citizen);
		temp.Add(TagEnum.citizen_f);
		temp.Add(TagEnum.peasant_workable);
		temp.Add(TagEnum.building);
		temp.Add(TagEnum.barracks);
		temp.Add(TagEnum.house);
		temp.Add(TagEnum.troop_camp);
		temp.Add(TagEnum.merc_camp);
		temp.Add(TagEnum.mercenary_camp);
		temp.Add(TagEnum.caravan);
		temp.Add(TagEnum.market);
		temp.Add(TagEnum.town_hall);
		temp.Add(TagEnum.alliance_gate);
		temp.Add(TagEnum.gate_base);
		temp.Add(TagEnum.road);
		temp.Add(TagEnum.temple);
		temp.Add(TagEnum.citizen_home);
		temp.Add(TagEnum.food_mine);
		temp.Add(TagEnum.library);
		temp.Add(TagEnum.armory);
		temp.Add(TagEnum.spell_factory);
		temp.Add(TagEnum.fort);
		temp.Add(TagEnum.road_loot_container);
		temp.Add(TagEnum.castle);
		temp.Add(TagEnum.war_academy);
		temp.Add(TagEnum.goody_hut);
		temp.Add(TagEnum.mine);
		temp.Add(TagEnum.economic_building);
		temp.Add(TagEnum.military_building);
		temp.Add(TagEnum.research_building);
		temp.Add(TagEnum.starter_house);
		temp.Add(TagEnum.ur_town_hall);
		temp.Add(TagEnum.acropolis_town_hall);
		temp.Add(TagEnum.pyramid_town_hall);
		temp.Add(TagEnum.CTW_Plague_House);
		temp.Add(TagEnum.defender_tower_siege);
		temp.Add(TagEnum.CTW_Medieval_Castle);
		temp.Add(TagEnum.defender_tower_rangedcav);
		temp.Add(TagEnum.mongol_gold_storage);
		temp.Add(TagEnum.mongol_camp);
		temp.Add(TagEnum.mongol_tent);
		temp.Add(TagEnum.mongol_food_storage);
		temp.Add(TagEnum.mongol_tradegood_storage);
		temp.Add(TagEnum.debris_3x3);
		temp.Add(TagEnum.debris_2x2);
		temp.Add(TagEnum.buildingslot_3x3);
		temp.Add(TagEnum.mongol_campslot_3x3);
		temp.Add(TagEnum.buildingslot_2x2);
		temp.Add(TagEnum.trap_area);
		temp.Add(TagEnum.hiddenObject);
		temp.Add(TagEnum.khan_building);
		temp.Add(TagEnum.trade_good_container);
		temp.Add(TagEnum.general);
		temp.Add(TagEnum.general_alexander);
		temp.Add(TagEnum.general_cleopatra);
		temp.Add(TagEnum.general_napoleon);
		temp.Add(TagEnum.general_nobunaga);
		temp.Add(TagEnum.general_mongol);
		temp.Add(TagEnum.general_mongol_genghiskhan);
		temp.Add(TagEnum.supplywagon);
		temp.Add(TagEnum.player_troop);
		temp.Add(TagEnum.troop);
		temp.Add(TagEnum.mercenary);
		temp.Add(TagEnum.rangedcav);
		temp.Add(TagEnum.soldier);
		temp.Add(TagEnum.archer);
		temp.Add(TagEnum.cavalry);
		temp.Add(TagEnum.rangedsiege);
		temp.Add(TagEnum.boost);
		temp.Add(TagEnum.attack_lootable);
		temp.Add(TagEnum.attack_goal_civic);
		temp.Add(TagEnum.attack_goal_food);
		temp.Add(TagEnum.attack_goal_gold);
		temp.Add(TagEnum.attack_goal_defensive);
		temp.Add(TagEnum.resource_container);
		temp.Add(TagEnum.attackable);
		temp.Add(TagEnum.troop_factory);
		temp.Add(TagEnum.donated_troops_marker);
		temp.Add(TagEnum.mercenary_army_marker);
		temp.Add(TagEnum.can_rally);
		temp.Add(TagEnum.batteringram);
		temp.Add(TagEnum.trap);
		temp.Add(TagEnum.trap_spike_pit);
		temp.Add(TagEnum.defender_tower_soldier);
		temp.Add(TagEnum.trap_caltrops);
		temp.Add(TagEnum.tilesetter);
		temp.Add(TagEnum.selectable);
		temp.Add(TagEnum.shipment_provider);
		temp.Add(TagEnum.defender_tower_archer);
		temp.Add(TagEnum.defender_tower_heavy);
		temp.Add(TagEnum.defender_tower_cavalry);
		temp.Add(TagEnum.defender_tower_redoubt);
		temp.Add(TagEnum.defender_tower_elephant);
		temp.Add(TagEnum.trap_ambush);
		temp.Add(TagEnum.tower_redoubt);
		temp.Add(TagEnum.trap_slow);
		temp.Add(TagEnum.tower_troop);
		temp.Add(TagEnum.defender);
		temp.Add(TagEnum.cannon);
		temp.Add(TagEnum.wall);
		temp.Add(TagEnum.defender_infantry);
		temp.Add(TagEnum.defensive);
		temp.Add(TagEnum.defensive_building);
		temp.Add(TagEnum.barracks_troop);
		temp.Add(TagEnum.tower_aoe);
		temp.Add(TagEnum.fruit_tree);
		temp.Add(TagEnum.debris);
		temp.Add(TagEnum.expansion);
		temp.Add(TagEnum.huntable);
		temp.Add(TagEnum.huntable_spawner);
		temp.Add(TagEnum.huntableSpawner);
		temp.Add(TagEnum.deer);
		temp.Add(TagEnum.boar);
		temp.Add(TagEnum.rabbit);
		temp.Add(TagEnum.fox);
		temp.Add(TagEnum.stag);
		temp.Add(TagEnum.bear);
		temp.Add(TagEnum.bear_easy);
		temp.Add(TagEnum.tree);
		temp.Add(TagEnum.gatherable);
		temp.Add(TagEnum.boost_hitpoints);
		temp.Add(TagEnum.boost_hunting_gathering);
		temp.Add(TagEnum.boost_attack_damage);
		temp.Add(TagEnum.boost_storage_guard);
		temp.Add(TagEnum.boost_storage_refund);
		temp.Add(TagEnum.boost_defensive);
		temp.Add(TagEnum.boost_harvest_time);
		temp.Add(TagEnum.boost_unit_training_time);
		temp.Add(TagEnum.boost_attack_bonus);
		temp.Add(TagEnum.boost_attack_resources);
		temp.Add(TagEnum.boost_attack_hitpoints);
		temp.Add(TagEnum.boost_storage_hitpoints);
		temp.Add(TagEnum.boost_defense_hitpoints);
		temp.Add(TagEnum.boost_freeunderfifteen);
		temp.Add(TagEnum.boost_more_animals);
		temp.Add(TagEnum.boost_forest_defenders);
		temp.Add(TagEnum.player_boost);
		temp.Add(TagEnum.freeunderfiveperage);
		temp.Add(TagEnum.attack_blessing);
		temp.Add(TagEnum.treaty_store_small);
		temp.Add(TagEnum.treaty_store_medium);
		temp.Add(TagEnum.treaty_store_large);
		temp.Add(TagEnum.FTUE_fruit_tree);
		temp.Add(TagEnum.FTUE_deer);
		temp.Add(TagEnum.ftue_house);
		temp.Add(TagEnum.ftue_house_select);
		temp.Add(TagEnum.ftue_forest);
		temp.Add(TagEnum.ftue_first_achievement);
		temp.Add(TagEnum.home_attacker);
		temp.Add(TagEnum.Tileset01_TreeLarge1);
		temp.Add(TagEnum.Tileset01_TreeMed1);
		temp.Add(TagEnum.Tileset01_TreeMed2);
		temp.Add(TagEnum.Tileset01_TreeSm1);
		temp.Add(TagEnum.Tileset01_TreeSm2);
		temp.Add(TagEnum.food_storage);
		temp.Add(TagEnum.food_store);
		temp.Add(TagEnum.gold_mine);
		temp.Add(TagEnum.gold_store);
		temp.Add(TagEnum.gold_storage_2);
		temp.Add(TagEnum.storage);
		temp.Add(TagEnum.storage_building);
		temp.Add(TagEnum.debug_storage);
		temp.Add(TagEnum.trade_good_storage);
		temp.Add(TagEnum.purchased_crowns_starter);
		temp.Add(TagEnum.purchased_crowns_xsmalltest);
		temp.Add(TagEnum.purchased_crowns_smalltest);
		temp.Add(TagEnum.purchased_crowns_mediumtest);
		temp.Add(TagEnum.purchased_crowns_largetest);
		temp.Add(TagEnum.purchased_crowns_xlargetest);
		temp.Add(TagEnum.purchased_gold);
		temp.Add(TagEnum.purchased_gold_half);
		temp.Add(TagEnum.purchased_gold_tenth);
		temp.Add(TagEnum.purchased_food);
		temp.Add(TagEnum.purchased_food_half);
		temp.Add(TagEnum.purchased_food_tenth);
		temp.Add(TagEnum.wonder);
		temp.Add(TagEnum.wonder_pyramid);
		temp.Add(TagEnum.wonder_stonehenge);
		temp.Add(TagEnum.wonder_acropolis);
		temp.Add(TagEnum.wonder_hanging_gardens);
		temp.Add(TagEnum.wonder_colosseum);
		temp.Add(TagEnum.wonder_terra_cotta_army);
		temp.Add(TagEnum.wonder_notre_dame);
		temp.Add(TagEnum.wonder_forbidden_city);
		temp.Add(TagEnum.wonder_temple_of_tikal);
		temp.Add(TagEnum.wonder_versailles);
		temp.Add(TagEnum.wonder_angkor_wat);
		temp.Add(TagEnum.wonder_taj_mahal);
		temp.Add(TagEnum.wonder_harvest);
		temp.Add(TagEnum.toll_generator);
		temp.Add(TagEnum.toll_collector);
		temp.Add(TagEnum.object_tap_listener);
		temp.Add(TagEnum.shipment);
		temp.Add(TagEnum.player_area);
		temp.Add(TagEnum.gravestone);
		temp.Add(TagEnum.emissary_spawn_point);
		temp.Add(TagEnum.hide_overlay_during_map_edit);
		temp.Add(TagEnum.resource);
		temp.Add(TagEnum.away_selectable);
		temp.Add(TagEnum.blessing);
		temp.Add(TagEnum.drag_placeable);
		temp.Add(TagEnum.ur);
		temp.Add(TagEnum.giza);
		temp.Add(TagEnum.CTW_China_Palace);
		temp.Add(TagEnum.CTW_Tunnel);
		temp.Add(TagEnum.CTW_fort);
		temp.Add(TagEnum.has_min_range);
		temp.Add(TagEnum.invisible);
		temp.Add(TagEnum.message);
		temp.Add(TagEnum.moveable);
		temp.Add(TagEnum.no_target);
		temp.Add(TagEnum.no_troops_zone);
		temp.Add(TagEnum.path_blocker);
		temp.Add(TagEnum.place_anywhere);
		temp.Add(TagEnum.place_on_road);
		temp.Add(TagEnum.place_on_trap);
		temp.Add(TagEnum.rally_speed_low);
		temp.Add(TagEnum.retarget_to_attacking_defender);
		temp.Add(TagEnum.road_buffable);
		temp.Add(TagEnum.salutes);
		temp.Add(TagEnum.spawn_area);
		temp.Add(TagEnum.tree_stump);
		temp.Add(TagEnum.troop_zone_placer);
		temp.Add(TagEnum.troop_zone_remover);
		temp.Add(TagEnum.forest_template);
		temp.Add(TagEnum.Forest01);
		temp.Add(TagEnum.Forest02);
		temp.Add(TagEnum.Forest03);
		temp.Add(TagEnum.Forest04);
		temp.Add(TagEnum.Forest05);
		temp.Add(TagEnum.Forest06);
		temp.Add(TagEnum.Forest07);
		temp.Add(TagEnum.Forest08);
		temp.Add(TagEnum.ForestOuter01);
		temp.Add(TagEnum.ForestOuter02);
		temp.Add(TagEnum.ForestOuter03);
		temp.Add(TagEnum.ForestOuter04);
		temp.Add(TagEnum.Wonder_Terracotta_Center_shrine);
		temp.Add(TagEnum.Castle_Flag);
		temp.Add(TagEnum.CTW_FTUE_TownCenter);
		temp.Add(TagEnum.CTW_01_TownCenter);
		temp.Add(TagEnum.CTW_01_House01);
		temp.Add(TagEnum.CTW_01_House02);
		temp.Add(TagEnum.CTW_01_GoldBin);
		temp.Add(TagEnum.CTW_01_FoodBin);
		temp.Add(TagEnum.CTW_01_SplatLarge);
		temp.Add(TagEnum.CTW_01_SplatSmall);
		temp.Add(TagEnum.CTW_01_Flag);
		temp.Add(TagEnum.CTW_Acrop_Column01);
		temp.Add(TagEnum.CTW_Acrop_Column02);
		temp.Add(TagEnum.CTW_Acrop_Corner);
		temp.Add(TagEnum.CTW_Acrop_Garden);
		temp.Add(TagEnum.CTW_Acrop_House01);
		temp.Add(TagEnum.CTW_Acrop_House02);
		temp.Add(TagEnum.CTW_Acrop_House03);
		temp.Add(TagEnum.CTW_Acrop_Statue01);
		temp.Add(TagEnum.CTW_Acrop_Statue02);
		temp.Add(TagEnum.CTW_Egypt_Column01);
		temp.Add(TagEnum.CTW_Egypt_Column02);
		temp.Add(TagEnum.CTW_Egypt_Column03);
		temp.Add(TagEnum.CTW_Egypt_Hut);
		temp.Add(TagEnum.CTW_Egypt_Obelisk);
		temp.Add(TagEnum.CTW_Egypt_Obelisk_Decoration);
		temp.Add(TagEnum.CTW_Egypt_Shrine);
		temp.Add(TagEnum.CTW_Egypt_Splat01);
		temp.Add(TagEnum.CTW_Egypt_Splat01m);
		temp.Add(TagEnum.CTW_Egypt_Statue01);
		temp.Add(TagEnum.CTW_Egypt_Statue02);
		temp.Add(TagEnum.CTW_Egypt_Zig);
		temp.Add(TagEnum.CTW_Egypt_Zig2);
		temp.Add(TagEnum.Splat4x4_3a);
		temp.Add(TagEnum.Splat6x6_3a);
		temp.Add(TagEnum.Splat4x4_5a);
		temp.Add(TagEnum.Splat6x6_5a);
		temp.Add(TagEnum.Splat4x4_3ne);
		temp.Add(TagEnum.Splat6x6_3ne);
		temp.Add(TagEnum.Splat4x4_5ne);
		temp.Add(TagEnum.Splat6x6_5ne);
		temp.Add(TagEnum.Splat6x6_3m);
		temp.Add(TagEnum.Splat3x3_3m);
		temp.Add(TagEnum.Splat3x3_Military_1m);
		temp.Add(TagEnum.Splat3x3_Military_5m);
		temp.Add(TagEnum.Splat3x3_1m);
		temp.Add(TagEnum.gold_storage);
		temp.Add(TagEnum.town_hall_barbarian);
		temp.Add(TagEnum.colosseum_town_hall);
		temp.Add(TagEnum.siegeworks);
		temp.Add(TagEnum.fort_elephant);
		temp.Add(TagEnum.food_mine_fake);
		temp.Add(TagEnum.academy);
		temp.Add(TagEnum.barbarian_melee_attacker);
		temp.Add(TagEnum.barbarian_ranged_attacker);
		temp.Add(TagEnum.caravan_fake);
		temp.Add(TagEnum.bonus_soldier_germany);
		temp.Add(TagEnum.bonus_soldier_japan);
		temp.Add(TagEnum.bonus_soldier_rome);
		temp.Add(TagEnum.bonus_archer_china);
		temp.Add(TagEnum.bonus_archer_england);
		temp.Add(TagEnum.bonus_cavalry_greece);
		temp.Add(TagEnum.bonus_cavalry_france);
		temp.Add(TagEnum.ftue_barbarian_melee);
		temp.Add(TagEnum.barbarian_melee);
		temp.Add(TagEnum.barbarian_ranged);
		temp.Add(TagEnum.merc_defender_hittite);
		temp.Add(TagEnum.merc_defender_nubian);
		temp.Add(TagEnum.defender_soldier);
		temp.Add(TagEnum.defender_archer);
		temp.Add(TagEnum.defender_cavalry);
		temp.Add(TagEnum.defender_rangedcav);
		temp.Add(TagEnum.defender_siege);
		temp.Add(TagEnum.defender_elephant);
		temp.Add(TagEnum.defender_tower_archer_camp);
		temp.Add(TagEnum.defender_tower_warrior_camp);
		temp.Add(TagEnum.defender_tower_mercenary_hittite);
		temp.Add(TagEnum.defender_tower_mercenary_nubian);
		temp.Add(TagEnum.defender_tower_barbarian);
		temp.Add(TagEnum.defender_tower_barbarian_archer);
		temp.Add(TagEnum.defender_tower_barbarian_lookout);
		temp.Add(TagEnum.defender_tower_ftue);
		temp.Add(TagEnum.defender_tower_cavalry_flag);
		temp.Add(TagEnum.defender_tower_cavalry_flag_small);
		// defender_tower_siege is also added earlier in this list. HashSet.Add returns false for a
		// value already present and leaves the set as it is, so the repeat changes nothing.
		temp.Add(TagEnum.defender_tower_siege);
		temp.Add(TagEnum.merc_bronze_soldier);
		temp.Add(TagEnum.merc_bronze_archer);
		temp.Add(TagEnum.merc_bronze_rangedcav);
		temp.Add(TagEnum.merc_iron_archer);
		temp.Add(TagEnum.merc_iron_cavalry);
		temp.Add(TagEnum.merc_classical_soldier);
		temp.Add(TagEnum.merc_classical_rangedcav);
		temp.Add(TagEnum.merc_classical_warelephant);
		temp.Add(TagEnum.merc_medieval_archer);
		temp.Add(TagEnum.merc_medieval_cavalry);
		temp.Add(TagEnum.merc_gunpowder_soldier);
		temp.Add(TagEnum.merc_gunpowder_rangedcav);
		temp.Add(TagEnum.merc_gunpowder_warelephant);
		temp.Add(TagEnum.merc_enlightenment_archer);
		temp.Add(TagEnum.merc_enlightenment_cavalry);
		temp.Add(TagEnum.general_genghiskhan);
		temp.Add(TagEnum.Shipment_Food01);
		temp.Add(TagEnum.Shipment_Food02);
		temp.Add(TagEnum.Shipment_Food03);
		temp.Add(TagEnum.Shipment_Food04);
		temp.Add(TagEnum.Shipment_Food05);
		temp.Add(TagEnum.Shipment_Food06);
		temp.Add(TagEnum.Shipment_Food07);
		temp.Add(TagEnum.Shipment_Gold01);
		temp.Add(TagEnum.Shipment_Gold02);
		temp.Add(TagEnum.Shipment_Gold03);
		temp.Add(TagEnum.Shipment_Gold04);
		temp.Add(TagEnum.Shipment_Gold05);
		temp.Add(TagEnum.Shipment_Gold06);
		temp.Add(TagEnum.Shipment_Gold07);
		temp.Add(TagEnum.Shipment_TradeGood01);
		temp.Add(TagEnum.Shipment_TradeGood02);
		temp.Add(TagEnum.Shipment_TradeGood03);
		temp.Add(TagEnum.Shipment_TradeGood04);
		temp.Add(TagEnum.Shipment_TradeGood05);
		temp.Add(TagEnum.Shipment_TradeGood06);
		temp.Add(TagEnum.MercCampSmall);
		temp.Add(TagEnum.CampSmallHittite);
		temp.Add(TagEnum.CampSmallNubian);
		temp.Add(TagEnum.CampLargeHittite);
		temp.Add(TagEnum.CampLargeNubian);
		temp.Add(TagEnum.CampSmallAssyrian);
		temp.Add(TagEnum.CampLargeAssyrian);
		temp.Add(TagEnum.CampSmallPersian);
		temp.Add(TagEnum.CampSmallGreek);
		temp.Add(TagEnum.CampLargePersian);
		temp.Add(TagEnum.CampLargeGreek);
		temp.Add(TagEnum.CampSmallSteppe);
		temp.Add(TagEnum.CampSmallElephant);
		temp.Add(TagEnum.CampSmallCrusaders);
		temp.Add(TagEnum.CampLargeSteppe);
		temp.Add(TagEnum.CampSmallChinese);
		temp.Add(TagEnum.CampLargeCrusaders);
		temp.Add(TagEnum.CampLargeChinese);
		temp.Add(TagEnum.CampSmallRonin);
		temp.Add(TagEnum.CampSmallCondottieri);
		temp.Add(TagEnum.Tileset01_Tree01);
		temp.Add(TagEnum.Tileset01_Tree02);
		temp.Add(TagEnum.Tileset01_RockSmall);
		temp.Add(TagEnum.Tileset01_RockLarge);
		temp.Add(TagEnum.Tileset01_RockMed);
		temp.Add(TagEnum.Tileset01_TreePineMed);
		temp.Add(TagEnum.Tileset01_TreePineSmall);
		temp.Add(TagEnum.Tileset01_Grass01);
		temp.Add(TagEnum.Tileset01_GrassRoad);
		temp.Add(TagEnum.GoodyRuins);
		temp.Add(TagEnum.GoodyRuins2);
		temp.Add(TagEnum.GoodyRuins3);
		temp.Add(TagEnum.GoodyRuins4);
		temp.Add(TagEnum.GoodyRuins5);
		temp.Add(TagEnum.GoodyRuins6);
		temp.Add(TagEnum.GoodyObelisk);
		temp.Add(TagEnum.GoodyPottery);
		temp.Add(TagEnum.GoodyPottery2);
		temp.Add(TagEnum.GoodyPottery3);
		temp.Add(TagEnum.GoodyPottery4);
		temp.Add(TagEnum.GoodyPottery5);
		temp.Add(TagEnum.GoodyPottery6);
		temp.Add(TagEnum.GoodyPottery7);
		temp.Add(TagEnum.GoodyChest);
		temp.Add(TagEnum.GoodyChest2);
		temp.Add(TagEnum.GoodyChest3);
		temp.Add(TagEnum.GoodyChest4);
		temp.Add(TagEnum.GoodyChest5);
		temp.Add(TagEnum.GoodyChest6);
		temp.Add(TagEnum.GoodyChest7);
		temp.Add(TagEnum.GoldMine);
		temp.Add(TagEnum.GoldMineMedium);
		temp.Add(TagEnum.GoldMineLarge);
		temp.Add(TagEnum.GoldMineVast);
		temp.Add(TagEnum.GoldMineColossal);
		temp.Add(TagEnum.GoldDeposit);
		temp.Add(TagEnum.GoldDepositMedium);
		temp.Add(TagEnum.GoldDepositLarge);
		temp.Add(TagEnum.GoldDepositVast);
		temp.Add(TagEnum.GoldDepositColossal);
		temp.Add(TagEnum.Tileset01_Background_Forest01);
		temp.Add(TagEnum.Tileset01_Background_Forest02);
		temp.Add(TagEnum.Tileset01_Background_Forest03);
		temp.Add(TagEnum.Tileset01_Background_Forest04);
		temp.Add(TagEnum.Tileset01_Background_Forest04m);
		temp.Add(TagEnum.Tileset01_Background_ForestFill);
		temp.Add(TagEnum.Tileset01_Background_Grass);
		temp.Add(TagEnum.Tileset01_Background_Grass_m);
		temp.Add(TagEnum.Tileset01_Large_Forest01);
		temp.Add(TagEnum.Tileset01_Large_Forest02);
		temp.Add(TagEnum.Tileset01_Large_Forest03);
		temp.Add(TagEnum.Tileset01_Large_Forest04);
		temp.Add(TagEnum.Tileset01_Large_Forest01m);
		temp.Add(TagEnum.Tileset01_Large_Forest02m);
		temp.Add(TagEnum.Tileset01_Large_Forest03m);
		temp.Add(TagEnum.Tileset01_Large_Forest04m);
		temp.Add(TagEnum.Tileset01_ForestEdge);
		temp.Add(TagEnum.Desert_Forest01);
		temp.Add(TagEnum.Desert_Forest02);
		temp.Add(TagEnum.Desert_Forest03);
		temp.Add(TagEnum.Desert_Forest04);
		temp.Add(TagEnum.Desert_Forest05);
		temp.Add(TagEnum.Desert_Forest01m);
		temp.Add(TagEnum.Desert_Forest02m);
		temp.Add(TagEnum.Desert_Forest03m);
		temp.Add(TagEnum.Desert_Forest04m);
		temp.Add(TagEnum.Desert_Forest05m);
		temp.Add(TagEnum.Desert_Tree01);
		temp.Add(TagEnum.Desert_Cliff01);
		temp.Add(TagEnum.Desert_Cliff01m);
		temp.Add(TagEnum.Desert_Cliff02);
		temp.Add(TagEnum.Desert_Cliff02m);
		temp.Add(TagEnum.Tileset01_Large_Grass01);
		temp.Add(TagEnum.leagueBoat);
		temp.Add(TagEnum.leagueDock);
		
		whiteListTagsHashSet = temp;
	}

	/// <summary>
	/// Returned by Get for every tag without a listing, and shared by all TagQuery instances
	/// because it is static. Get hands it out as a mutable List, so anything a caller added to it
	/// would show up in every later missing-tag lookup. The assert in Get checks that it is still
	/// empty.
	/// </summary>
	private static readonly List<EntityController> m_emptyList = new List<EntityController>();

	/// <summary>
	/// Sums the list lengths, so it counts entries, not distinct entities: an entity added with
	/// three whitelisted tags counts three times. For example, lists of 2, 0 and 5 entries give 7.
	/// Empty lists left behind by RemoveTag add nothing.
	/// </summary>
	public int GetTotalTags() {
		int num = 0;
		foreach (List<EntityController> current in this.m_tagListings.Values) {
			num += current.Count;
		}
		return num;
	}

	/// <summary>
	/// Walks every indexed key and, for each key that appears in the Tag's value list, removes the
	/// Tag's entity from that key's list. Tag values that were never indexed are ignored, because
	/// only existing keys are visited. Only the lists change during the loop, not the dictionary
	/// itself, so enumerating Keys stays valid.
	/// </summary>
	public void RemoveTag(Tag tag) {
		foreach (TagEnum current in this.m_tagListings.Keys) {
			if (tag.tags.Contains((ushort)current)) {
				// List.Remove drops only the first matching entry, so an entity listed twice under
				// the same tag needs two removals. Removing an entity that is not listed does
				// nothing.
				this.m_tagListings[current].Remove(tag.GetEntity());
			}
		}
	}
	
	/// <summary>
	/// Lists the Tag's entity under each of its values that is whitelisted, creating the list on
	/// first use. There is no check for an existing entry. Calling AddTag twice for the same Tag,
	/// or passing a Tag whose values repeat, lists the entity twice, and RemoveTag then has to run
	/// once per copy.
	/// </summary>
	public void AddTag(Tag tag) {
		foreach (ushort num in tag.tags) {
			// Tag values are stored as ushort and cast to TagEnum here for the whitelist check and
			// the key; RemoveTag uses the reverse cast.
			TagEnum tagEnum = (TagEnum)num;
			if (TagIsOnWhiteListHashSet(tagEnum))
			{					
				if (!this.m_tagListings.ContainsKey(tagEnum)) {
					this.m_tagListings[tagEnum] = new List<EntityController>();
				}
				// Appended at the end, so list order is the order entities were added, and GetOne
				// returns the earliest one still present.
				this.m_tagListings[tagEnum].Add(tag.GetEntity());
			}
		}
	}
	
	/// <summary>
	/// Returns the index's own list, not a copy: later AddTag and RemoveTag calls show up in it,
	/// and changing it changes the index. A caller iterating the result must not call AddTag or
	/// RemoveTag for the same tag inside that loop, since List enumeration throws when the list
	/// changes.
	/// </summary>
	public List<EntityController> Get(TagEnum tagValue) {
		List<EntityController> result;
		if (this.m_tagListings.TryGetValue(tagValue, out result)) {
			return result;
		}
		// Any tag that was never indexed ends up here, including every value not on the whitelist.
		DBG.Assert(m_emptyList.Count == 0, string.Empty);
		return TagQuery.m_emptyList;
	}

	/// <summary>
	/// Builds a new list, so the caller can change the result freely. Only entities already listed
	/// under tagValue are considered, and of those only the ones whose entityId equals that same
	/// tagValue are kept. A tag with no list gives a fresh empty result rather than m_emptyList.
	/// </summary>
	public List<EntityController> GetByEntityId(TagEnum tagValue) {
		List<EntityController> ret = new List<EntityController>();
		if (this.m_tagListings.ContainsKey(tagValue)) {
			foreach (EntityController ec in m_tagListings[tagValue]) {
				if (ec.entityId == tagValue) {
					ret.Add(ec);
				}
			}
		}
		return ret;
	}
	
	/// <summary>
	/// Returns null when the tag has no entities, including a tag whose list RemoveTag has emptied;
	/// otherwise returns the first entry in insertion order.
	/// </summary>
	public EntityController GetOne(TagEnum tagValue) {
		List<EntityController> list = this.Get(tagValue);
		if (list.Count == 0) {
			return null;
		}
		return list[0];
	}

	/// <summary>
	/// Plain membership test against the whitelist set as it currently stands.
	/// </summary>
	private bool TagIsOnWhiteListHashSet(TagEnum tag)
	{
		if (whiteListTagsHashSet.Contains (tag)) 
			return true;
		else 
			return false;	
	}

	/// <summary>
	/// Converts the text to a TagEnum with Tag.GetTagFromString and then looks it up as Get does,
	/// so it returns the same live list or the shared empty list, typed as IList.
	/// </summary>
	public IList<EntityController> GetByString(string tagValue) {
		return this.Get(Tag.GetTagFromString(tagValue));
	}
	
	public EntityController FindClosest(UnityEngine.Vector3 position, TagEnum tagValue) {
		// Starts at the largest finite float, so any finite distance for the first entity replaces
		// it.
		float num = 3.40282347E+38f;
		EntityController result = null;
		foreach (EntityController current in this.Get(tagValue)) {
			float magnitude = (current.isobody.GetBaseBounds().center - position).magnitude;
			// Strict less-than keeps the earlier entity on ties. For example, distances 5, 3 and 3
			// in list order pick the second entity; the third does not replace it because 3 is not
			// less than 3.
			if (magnitude < num) {
				result = current;
				num = magnitude;
			}
		}
		return result;
	}
}
