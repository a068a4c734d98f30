using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using JsonFx.Json;
using LocalServer;
using Xunit;

// Home base, part B: debris and land, wonders, the vault, builders, peace treaties and the map editor, each run
// as a new player runs it; then the rules they rest on.
public class HomeBaseMoreTests : GameTest
{
	// A player whose town has reached the Iron Age (age 3) with the given gold: a new player, stored as an age-up
	// leaves it, then back as that player.
	GameRun IronAgePlayer(int gold, out int id)
	{
		id = CreatePlayer();
		SetStoredAge(id, 3);
		// The player's gold is kept on the town hall's stats.
		EditStoredObjects(id, "town_hall", o => Component(o, "EntityController")["statsHelper"]["GOLD"] = gold);
		// The device folder "aged" is reused by the map editor test's second run, which finds the
		// edit left open there.
		return HomeInThirdAge(id, "aged");
	}

	static int Stat(JsonObject model, string stat)
	{
		// A stat never stored reads as 0.
		return model["stats"][stat] == null ? 0 : (int)model["stats"][stat];
	}

	[Fact]
	public void DebrisAndAForestAreClearedAndTheNextForestAsksForMissingGold()
	{
		int id;
		using (GameRun game = NewPlayer(out id))
		{
			game.Tap("Tileset01_RockSmall");
			game.Do("click action_clear", "wait 1", "click action_finish", "wait 1");
			game.WaitFor(s => GameRun.Where(s, "Tileset01_RockSmall") == null, 20);
			game.Tap("Forest01#1");
			game.Do("click action_clear", "wait 1");
			Assert.Contains("UpgradeWin/TitleLabel \"Clear Forest?\"", game.Screen());
			game.Do("click UpgradeButton", "wait 1", "click action_finish", "wait 1");
			// One of the two Forest01 is left.
			string cleared = game.WaitFor(s => s.Split('\n').Count(l => l.StartsWith("  Forest01")) == 1, 20);
			// Clearing the forest spawns debris: a rock stands in the world again though the first
			// one was cleared.
			Assert.Contains("  Tileset01_RockSmall at ", cleared);
			game.Tap("Forest01");
			game.Do("click action_clear", "wait 1", "click UpgradeButton", "wait 1");
			// The second forest costs more gold than the player holds, so it offers to buy the
			// rest; cancelling buys nothing.
			Assert.Contains("OkCloseWin/BodyLabel \"Buy ", game.Screen());
			game.Do("click OkCloseWin/CancelButton");
			// Only the first forest counts as an expansion bought, and the tree it spawned is
			// stored.
			Eventually(() => Stat(StoredJson(id, "Model"), "EXPANSIONS_PURCHASED") == 1 && StoredObjects(id, "Forest01").Count == 1 && StoredObjects(id, "Tileset01_TreeMed1").Count == 1, game);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void AWonderIsChosenChangedWorkedToTheEndAndFinishedWithBoughtGold()
	{
		int id;
		using (GameRun game = IronAgePlayer(2500, out id))
		{
			game.Do("click MarketButton", "wait 1", "click CategoriesWin/wonders", "wait 1");
			string market = game.Screen();
			Assert.Contains("UIGrid/wonder_stonehenge/TitleLabel \"Stonehenge\"", market);
			Assert.Contains("UIGrid/wonder_pyramid/TitleLabel \"Pyramid\"", market);
			game.Do("click UIGrid/wonder_stonehenge", "wait 1", "click OkCancelWin/OKButton", "wait 2", "click ConfirmButton", "wait 2");
			game.Do("click wonder_change_action", "wait 1");
			Assert.Contains("WonderSlot(Clone)/TitleLabel \"Pyramid\"", game.Screen());
			game.Do("click WonderSlot(Clone)", "wait 2");
			game.Tap("wonder_pyramid");
			// Choosing and then changing the wonder leaves the gold at 2,500.
			Assert.Contains("CurGoldAmount \"2,500\"", game.Screen());
			game.Do("click action_work", "wait 1", "click UpgradeButton", "wait 1", "click action_cancel", "wait 1", "click OKButton", "wait 1");
			// Cancelling the work gives its cost back: the gold returns to 2,500.
			game.WaitFor(s => s.Contains("CurGoldAmount \"2,500\"") && s.Contains("action_work"), 10);
			for (int stage = 0; stage < 2; stage++)
				game.Do("click action_work", "wait 1", "click UpgradeButton", "wait 1", "click action_finish", "wait 1");
			game.Do("click action_work", "wait 1", "click UpgradeButton", "wait 1");
			// The third stage is short of gold by 500, which is bought to finish it.
			Assert.Contains("OkCloseWin/BodyLabel \"Buy 500", game.Screen());
			game.Do("click OkCloseWin/OKButton", "wait 1", "click action_finish", "wait 1");
			game.WaitFor(s => s.Contains("wonder_pyramid/display/overlayContainer/overlayTopAnchor/TreasureGuitarPick"), 20);
			game.Tap("wonder_pyramid");
			Assert.Contains("EventCompleteWin/TitleLabel \"Wonder complete\"", game.Screen());
			game.Do("click EventCompleteWin/OkButton", "wait 1");
			// Changing to the pyramid removed Stonehenge from the stored town.
			Eventually(() => StoredObjects(id, "wonder_pyramid").Count == 1 && (string)Component(StoredObjects(id, "wonder_pyramid")[0], "EntityController")["wonderHelper"]["nextState"] == "state_finished"
				&& Stat(StoredJson(id, "Model"), "AGE_3_WONDER_BUILT") == 1 && StoredObjects(id, "wonder_stonehenge").Count == 0, game);
		}
	}

	[Fact]
	public void AVaultIsBuiltFilledWithGoldAndSavesItsContents()
	{
		int id;
		using (GameRun game = NewPlayer(out id))
		{
			game.Do("click MarketButton", "wait 1", "click CategoriesWin/economy", "wait 1", "click UIGrid/gold_storage_2", "wait 2", "click ConfirmButton", "wait 1", "click action_finish", "wait 1", "click action_vault", "wait 1");
			game.Do("click WithdrawButton", "wait 1");
			// Withdrawing from an empty vault only shows a message.
			Assert.Contains("label GlobalMessageLabel \"The vault is empty.", game.Screen());
			game.Do("click DepositGoldButton", "wait 1");
			Assert.Contains("VaultWin/ContentsLabel \"1,000[coin]\"", game.Screen());
			// The stored amount is a string, "1000", not a number.
			Eventually(() => StoredObjects(id, "gold_storage_2").Count == 1 && (string)Component(StoredObjects(id, "gold_storage_2")[0], "EntityController")["vaultHelper"]["m_storedAmount"] == "1000", game);
		}
		// A new run reads the vault's contents back from the server.
		using (GameRun again = Home(id))
		{
			again.Tap("gold_storage_2");
			again.Do("click action_vault", "wait 1");
			Assert.Contains("VaultWin/ContentsLabel \"1,000[coin]\"", again.Screen());
		}
	}

	[Fact]
	public void TheBuildersButtonSellsAHouseForCrownsUntilTheCrownsRunOut()
	{
		int id;
		using (GameRun game = NewPlayer(out id))
		{
			game.Do("click AddCitizensButton", "wait 1");
			Assert.Contains("UIGrid/house/ButtonSprite/CostLabel \"250[crown]\"", game.Screen());
			game.Do("click UIGrid/house", "wait 2", "click ConfirmButton", "wait 2");
			// Buying a house adds a builder: 3 of 4.
			Assert.Contains("BuildersAmount \"3/4\"", game.Screen());
			game.Do("click AddCitizensButton", "wait 1", "click UIGrid/house", "wait 1");
			// The next house is refused for want of crowns, so a third house is never stored.
			Assert.Contains("OkCancelWin/BodyLabel \"You need more crowns. Get some?\"", game.Screen());
			Eventually(() => StoredObjects(id, "house").Count == 2 && Stat(StoredJson(id, "Model"), "GEMS") == 250, game);
		}
	}

	[Fact]
	public void APeaceTreatyIsBoughtOnceAndItsShieldIsKept()
	{
		int id;
		using (GameRun game = IronAgePlayer(9000, out id))
		{
			game.Do("click ShieldButton", "wait 1");
			Assert.Contains("UIGrid/treaty_store_medium/LimitLabel \"Long treaty\"", game.Screen());
			game.Do("click UIGrid/treaty_store_small", "wait 1", "click OkCancelWin/OKButton", "wait 2");
			Assert.Contains("ShieldLabel \"[83ff97]23h 59m\"", game.Screen());
			game.Do("click ShieldButton", "wait 1", "click UIGrid/treaty_store_medium", "wait 1");
			Assert.Contains("A treaty is already active.", game.Screen());
			// Taken before the wait, so a stored end more than 23 hours after it proves the
			// 24-hour treaty took hold.
			double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
			Eventually(() => (double)StoredJson(id, "PSM")["shield_end_time"] > now + 23 * 3600 && Stat(StoredJson(id, "Model"), "GEMS") == 400, game);
		}
	}

	[Fact]
	public void TheMapEditorMovesAHouseSavesItAndResumesAnEditLeftOpen()
	{
		int id;
		using (GameRun game = IronAgePlayer(9000, out id))
		{
			game.Do("click EditorButton", "wait 1", "click BackWin/Erase", "wait 1");
			game.Tap("house");
			game.Do("click BackWin/Erase", "wait 1");
			Assert.Contains("Grid/House/TitleLabel \"House Level1\"", game.Screen());
			// Save is not offered until something changes.
			Assert.DoesNotContain("button MapEditorWin/BackWin/Save", game.Screen());
			int[] ground = GameRun.FreeGround(game.Screen());
			game.Do("click Grid/House", "wait 1", "tap " + ground[0] + " " + ground[1], "wait 1", "click BackWin/Save", "wait 2");
			Assert.DoesNotContain("window MapEditorWin", game.Screen());
			// The house's stored position moves off 0.5 once saved.
			Eventually(() => (string)Component(StoredObjects(id, "house")[0], "IsoBody")["positionX"] != "0.5", game);
			// RemoveAll leaves an edit open as the run ends, which the next start offers to
			// continue.
			game.Do("click EditorButton", "wait 1", "click BackWin/RemoveAll", "wait 1");
		}
		using (GameRun again = Start("aged", "-playerid", id.ToString()))
		{
			again.WaitFor(s => s.Contains("OkCancelWin/TitleLabel \"Continue map edit?\""), 20);
			again.Do("click OkCancelWin/OKButton", "wait 2");
			Assert.Contains("Grid/Farm/TitleLabel \"Farm Level1\"", again.Screen());
		}
	}

	// Taps an animal of the world once it stands still (they graze, then walk off; at each load they are scattered anew).
	static void TapStill(GameRun game, string entity)
	{
		int[] at = null, was = null;
		// Stops when two reads in a row agree, or after 60 reads 0.2 seconds apart (12 seconds);
		// then the last position read is tapped.
		for (int i = 0; i < 60 && (at == null || was == null || at[0] != was[0] || at[1] != was[1]); i++)
		{
			was = at;
			game.Send("wait 0.2");
			at = GameRun.Where(game.Screen(), entity);
		}
		game.Do("tap " + at[0] + " " + at[1], "wait 1");
	}

	[Fact]
	public void AnAnimalIsHuntedAndHarvestedAndTheNextWaitsForFreeBuilders()
	{
		int id;
		using (GameRun game = NewPlayer(out id))
		{
			// Names like deer or boar#2, in the order the screen lists them.
			string[] animals = Regex.Matches(game.Screen(), "\n  ((deer|boar)(#[0-9]+)?) at").Select(m => m.Groups[1].Value).ToArray();
			TapStill(game, animals[0]);
			game.Do("click action_hunt", "wait 1");
			TapStill(game, animals[1]);
			game.Do("click action_hunt", "wait 1");
			// The first hunt took the free builders, so the second is refused.
			Assert.Contains("OkCloseWin/TitleLabel \"All builders are busy\"", game.Screen());
			game.Do("click OkCloseWin/CancelButton");
			// A deer yields food and a boar gold.
			bool deer = animals[0].StartsWith("deer");
			game.WaitFor(s => s.Contains(deer ? "CurFoodAmount \"3,200\"" : "CurGoldAmount \"3,300\""), 90);
			// One animal fewer is stored, and a stored stat holds the harvest.
			Eventually(() => StoredObjects(id).Count(o => ((string)o["entityId"] == "deer" || (string)o["entityId"] == "boar")) == animals.Length - 1
				&& StoredObjects(id).Any(o => (int?)Component(o, "EntityController")["statsHelper"][deer ? "FOOD" : "GOLD"] == (deer ? 3200 : 3300)), game);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void TheHiredBandIsRecruitedAndJoinsTheMercenaryCamp()
	{
		int id;
		using (GameRun game = NewPlayer(out id))
		{
			game.Tap("merc_camp");
			game.Do("click action_recruit", "wait 1", "click action_finish", "wait 1", "click OKButton", "wait 2");
			// Recruiting turns merc_camp into two soldiers, who join the mercenary camp's troops.
			game.WaitFor(s => GameRun.Where(s, "merc_camp") == null && GameRun.InWorld(s, "merc_bronze_soldier") == 2, 20);
			Eventually(() => StoredObjects(id, "merc_camp").Count == 0
				&& Component(StoredObjects(id, "mercenary_camp")[0], "EntityController")["troopContainerHelper"].ToJsonString().Contains("{\"type\":\"merc_bronze_soldier\",\"count\":\"2\"}"), game);
		}
	}

	[Fact]
	public void ACaravanIsBoughtBuiltAndItsGoldCollected()
	{
		int id;
		using (GameRun game = NewPlayer(out id))
		{
			game.Do("click MarketButton", "wait 1", "click CategoriesWin/economy", "wait 1");
			Assert.Contains("UIGrid/caravan/ButtonSprite/CostLabel \"500[coin]\"", game.Screen());
			game.Do("click UIGrid/caravan", "wait 2", "click ConfirmButton", "wait 2");
			TapStill(game, "caravan");
			game.Do("click action_finish", "wait 1", "click OKButton", "wait 10");
			// The caravan's 500 gold leaves 2,500.
			Assert.Contains("CurGoldAmount \"2,500\"", game.Screen());
			TapStill(game, "caravan");
			game.Do("click action_collect", "wait 1");
			// The collected gold is under 100: the label changes but still starts with "2,5", as
			// in 2,560.
			game.WaitFor(s => !s.Contains("CurGoldAmount \"2,500\"") && s.Contains("CurGoldAmount \"2,5"), 10);
			Eventually(() => (int)Component(StoredObjects(id, "caravan").Single(), "EntityController")["statsHelper"]["level"] == 1
				&& (int)Component(StoredObjects(id, "town_hall").Single(), "EntityController")["statsHelper"]["GOLD"] > 2500, game);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	static XmlNode Xml(string text)
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(text);
		return doc.DocumentElement;
	}

	[Fact]
	public void ExpansionRampingCostsAreNumberedFromOneAndTiersFromZero()
	{
		Tag.StaticInit();
		// The config is assigned to Main.gameConfig before the static lookups below.
		Main.gameConfig = new GameConfig();
		Main.gameConfig.expansions = ExpansionsConfig.GetByXml(Xml(
			"<expansions citizenCost='1'><ageLimits><limit age='1' amount='2'/><limit age='1' amount='3'/></ageLimits>" +
			"<rampingCosts><cost number='1' costType='GOLD' costAmount='500' time='0.2'/><cost number='2' costType='FOOD' costAmount='4000' time='1'/></rampingCosts>" +
			"<spawnGroups><tier name='0'><group><object name='Tileset01_RockSmall'/><resource name='XP' amount='20'/></group>" +
			"<group><object name='Tileset01_TreeMed1'/></group></tier></spawnGroups></expansions>"));
		// Two limits for age 1: the later one, 3, wins.
		Assert.Equal(3, Main.gameConfig.expansions.ageLimits[1]);
		// Costs are numbered from 1, so index 0 gives number 1 (500 gold), and index 2 is past the
		// two costs.
		Assert.Equal(500, ExpansionsConfig.GetRampingCost(0).amount);
		// The highest cost is the 4000 food.
		Assert.Equal(TagEnum.FOOD, ExpansionsConfig.GetMaxRampingCost().resource);
		Assert.Null(ExpansionsConfig.GetRampingCost(2));
		ExpansionClearConfig tier = Main.gameConfig.expansions.GetExpansionClear(0);
		// Tier '0' is looked up as 0; there is no tier 1.
		Assert.Equal(new[] { TagEnum.Tileset01_RockSmall, TagEnum.Tileset01_TreeMed1 }, tier.objectsSpawned);
		Assert.Equal((TagEnum.XP, 20), (tier.rewards.Single().tag, tier.rewards.Single().GetAmount()));
		Assert.Null(Main.gameConfig.expansions.GetExpansionClear(1));
	}

	[Fact]
	public void DebrisCrownWeightsAndWonderStagesReadAsTheirHelpersUseThem()
	{
		Tag.StaticInit();
		DebrisHelperConfig debris = new DebrisHelperConfig(Xml(
			"<debrisHelper time='10' costType='GOLD' costAmount='100' xp='5' numCitizens='1'>" +
			"<crownReward weight='1' amount='5'/><crownReward weight='2' amount='0'/><crownReward weight='0' amount='9'/></debrisHelper>"));
		// Weights 1, 2, 0 with amounts 5, 0, 9 read as 5, 0, 0: the weight-0 reward counts as 0.
		Assert.Equal(new List<int> { 5, 0, 0 }, debris.crownRewardWeights);
		Assert.Equal((10d, TagEnum.GOLD, 100), (debris.clearTime, debris.costType, debris.costAmount));
		WonderHelperConfig wonder = new WonderHelperConfig(Xml(
			"<wonderHelper><constructionData numCitizens='1' resourceKey='GOLD' resourceAmount='3000' time='0.5' xp='30' stages='0'/>" +
			"<bonuses><bonus bonusType='wonder_storage' key='MAX_GOLD' amount='5000'/><bonus bonusType='wonder_storage' key='MAX_FOOD' amount='10'/></bonuses></wonderHelper>"));
		// Time 0.5 reads as 30 seconds of work, and 0 stages as 1.
		Assert.Equal((30d, 1), (wonder.workTime, wonder.stages));
		// Both bonuses share a type, so they are grouped under one key.
		Assert.Equal(2, wonder.wonderBonuses[TagEnum.wonder_storage].Count);
		PeaceTreatyConfig treaty = PeaceTreatyConfig.GetByXml(Xml("<peaceTreaty id='treaty_store_small' length='24' cooldown='172800' costKey='GEMS' costAmount='100'/>"));
		Assert.Equal((TagEnum.GEMS, 100, 172800f), (treaty.costKey, treaty.GetCostAmount(), treaty.cooldown));
	}

	[Fact]
	public void TheMapEditResumeFileReadsBackAsTheResumeCheckReadsIt()
	{
		MapEditorData saved = new MapEditorData
		{
			entityPositions = new List<EntityPosition> { new EntityPosition { uniqueId = 104, x = -2.5f, y = 6f, z = 0f } },
			entitiesToBePlaced = new List<int> { 101, 102 }
		};
		// A round trip through a plain dictionary, as the resume check reads the file, then each
		// field is coerced to its type.
		Dictionary<string, object> file = JsonReader.Deserialize<Dictionary<string, object>>(JsonWriter.Serialize(saved));
		List<EntityPosition> positions = JsonReader.CoerceType<List<EntityPosition>>(file["entityPositions"]);
		Assert.Equal((104, -2.5f, 6f), (positions[0].uniqueId, positions[0].x, positions[0].y));
		Assert.Equal(new List<int> { 101, 102 }, JsonReader.CoerceType<List<int>>(file["entitiesToBePlaced"]));
	}
}
