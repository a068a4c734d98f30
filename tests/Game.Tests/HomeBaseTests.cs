using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using LocalServer;
using Xunit;

// The home base jobs (part A) played as a user plays them, then the rules they rest on.
public class HomeBaseTests : IDisposable
{
	readonly string m_dir = Path.Combine(Path.GetTempPath(), "game-home-" + Guid.NewGuid().ToString("N"));
	readonly GameServer m_server;

	public HomeBaseTests()
	{
		m_server = new GameServer(0, Path.Combine(m_dir, "server"));
		m_server.Start();
	}

	public void Dispose()
	{
		m_server.Stop();
		Directory.Delete(m_dir, true);
	}

	// A new player at home after the tutorial's talking heads, the camera settled.
	GameRun NewPlayer()
	{
		GameRun game = new GameRun(Path.Combine(m_dir, "device"), m_server, true);
		string screen = game.WaitFor(s => s.Contains("/ContinueButton"), 180);
		for (int i = 0; i < 10 && screen.Contains("/ContinueButton"); i++)
		{
			game.Do("click ContinueButton", "wait 1.5");
			screen = game.Screen();
		}
		game.Do("wait 2");
		return game;
	}

	// Where the screen shows an object of the world now.
	static string At(GameRun game, string entity)
	{
		string where = "\n  " + entity + " at ([0-9]+) ([0-9]+)\r?\n";
		Match m = Regex.Match(game.WaitFor(s => Regex.IsMatch(s, where), 30), where);
		return m.Groups[1].Value + " " + m.Groups[2].Value;
	}

	static string Tap(GameRun game, string entity)
	{
		return "tap " + At(game, entity);
	}

	// Plays the lines, then waits for the screen to show what is asked.
	static string Play(GameRun game, Func<string, bool> shows, params string[] lines)
	{
		game.Do(lines);
		return game.WaitFor(shows, 60);
	}

	// The player's world objects as the server stand-in keeps them: entity id and its EntityController data.
	List<(string id, JsonElement data)> Saved(Func<List<(string id, JsonElement data)>, bool> done)
	{
		string players = Path.Combine(m_server.DataFolder, "players");
		List<(string, JsonElement)> objects = new List<(string, JsonElement)>();
		for (int i = 0; i < 30; i++, Thread.Sleep(1000))
		{
			objects.Clear();
			foreach (string file in Directory.GetDirectories(players).SelectMany(p => Directory.GetFiles(Path.Combine(p, "objects"))))
			{
				JsonElement e = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
				objects.Add((e.GetProperty("entityId").GetString(), e.GetProperty("components")[1].GetProperty("data")));
			}
			if (done(objects)) break;
		}
		return objects;
	}

	JsonElement Model()
	{
		string players = Path.Combine(m_server.DataFolder, "players");
		return JsonDocument.Parse(File.ReadAllText(Path.Combine(Directory.GetDirectories(players).Single(), "Model.json"))).RootElement;
	}

	static int Level(JsonElement data)
	{
		return data.GetProperty("statsHelper").GetProperty("level").GetInt32();
	}

	static int TownHallGold(List<(string id, JsonElement data)> objects)
	{
		return objects.Single(o => o.id == "town_hall").data.GetProperty("statsHelper").GetProperty("GOLD").GetInt32();
	}

	[Fact]
	public void BuildingsAndRoadsAreBoughtFromTheMarketAndPlaced()
	{
		using (GameRun game = NewPlayer())
		{
			Play(game, s => s.Contains("UIGrid/food_mine/ButtonSprite/CostLabel \"100[coin]\""), "click MarketButton", "wait 1", "click economy", "wait 1");
			Play(game, s => s.Contains("ConfirmButton"), "click UIGrid/food_mine", "wait 2");
			Play(game, s => s.Contains("CurGoldAmount \"2,900\""), "click ConfirmButton", "wait 2");
			Play(game, s => s.Contains("multidropArrowUp"), "click MarketButton", "wait 1", "click UIGrid/road", "wait 2", "click ConfirmButton", "wait 2");
			string screen = Play(game, s => s.Contains("CurGoldAmount \"2,870\""), "click multidropArrowUp#1", "wait 2", Tap(game, "town_hall"), "wait 2");
			Assert.DoesNotContain("multidropArrow", screen);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		var saved = Saved(o => o.Count(x => x.id == "road") == 2 && TownHallGold(o) == 2870);
		Assert.Equal(2, saved.Count(o => o.id == "food_mine"));
		Assert.Equal(2, saved.Count(o => o.id == "road"));
		Assert.Equal(2870, TownHallGold(saved));
	}

	[Fact]
	public void AnUpgradeIsFinishedWithCrownsAndAnotherCancelledForItsCost()
	{
		using (GameRun game = NewPlayer())
		{
			Play(game, s => s.Contains("UpgradeWin/TitleLabel \"Upgrade to level 2?\""), Tap(game, "food_mine"), "wait 1", "click action_upgrade", "wait 1");
			Play(game, s => s.Contains("action_finish/AmountLabel \"3[-][crown]\""), "click UpgradeButton", "wait 1");
			Play(game, s => s.Contains("CurGemAmount \"497\"") && s.Contains("Farm (Level 2)"), "click action_finish", "wait 1", "click OKButton", "wait 1");
			Play(game, s => s.Contains("Market (Level 1)") && s.Contains("action_cancel"), Tap(game, "gold_mine"), "wait 1", "click action_upgrade", "wait 1", "click UpgradeButton", "wait 1");
			Play(game, s => s.Contains("OkCancelWin/BodyLabel \"Cancel? You get 500 [food] back.\""), "click action_cancel", "wait 1");
			Play(game, s => s.Contains("Market (Level 1)") && s.Contains("action_upgrade") && s.Contains("BuildersAmount \"2/2\""), "click OKButton", "wait 1");
			// A second house costs 250 crowns, a third 500: cancelled within the free cancel, the second gives back the 250 paid
			// (the popup is read once, as past the free cancel it shows half).
			Play(game, s => s.Contains("CurGemAmount \"247\""), "click AddCitizensButton", "wait 1", "click UIGrid/house", "wait 2", "click ConfirmButton", "wait 1");
			Assert.Contains("OkCancelWin/BodyLabel \"Cancel? You get 250 [crown] back.\"", Play(game, s => s.Contains("OkCancelWin/BodyLabel"), Tap(game, "house#2"), "wait 1", "click action_cancel", "wait 1"));
			Play(game, s => s.Contains("CurGemAmount \"497\"") && !s.Contains("  house#2 at "), "click OKButton", "wait 1");
			Assert.DoesNotContain("Exception:", game.Log);
		}
		var saved = Saved(o => Level(o.Single(x => x.id == "food_mine").data) == 2);
		Assert.Equal(2, Level(saved.Single(o => o.id == "food_mine").data));
		Assert.Equal(1, Level(saved.Single(o => o.id == "gold_mine").data));
		Assert.Equal(497, Model().GetProperty("stats").GetProperty("GEMS").GetInt32());
	}

	[Fact]
	public void TheTownHallAgesUpToTheClassicalAgeWithTheNationChosenOnTheWay()
	{
		using (GameRun game = NewPlayer())
		{
			string townHall = Tap(game, "town_hall"), farm = Tap(game, "food_mine"), market = Tap(game, "gold_mine");
			Play(game, s => s.Contains("UpgradeWin/ReqLabel \"Needs level 3\""), townHall, "wait 1", "click action_ageup", "wait 1");
			string[] upgradeAndFinish = { "click action_upgrade", "wait 1", "click UpgradeButton", "wait 1", "click action_finish", "wait 1", "click OKButton", "wait 1" };
			game.Do("click UpgradeWin/CloseButton", "wait 1", farm, "wait 1");
			game.Do(upgradeAndFinish);
			game.Do(market, "wait 1");
			Play(game, s => s.Contains("LevelAmount \"3\""), upgradeAndFinish);
			Play(game, s => s.Contains("NationLabel \"Bronze Age\""), upgradeAndFinish.Select(l => l.Replace("action_upgrade", "action_ageup")).Prepend("wait 1").Prepend(townHall).ToArray());
			// Iron Age: the missing gold is bought with crowns, and the finished age waits for its confirmation.
			Play(game, s => s.Contains("ResearchCompleteWin/TitleLabel \"Choose a nation at Iron Age.\""),
				"click action_ageup", "wait 1", "click UpgradeButton", "wait 1", "click OKButton", "wait 2", "click action_finish", "wait 1", "click OKButton", "wait 1");
			Play(game, s => s.Contains("NationLabel \"Iron Age\""), "click OkButton", "wait 2");
			// Classical Age: the nation is chosen while the town hall works on it.
			Play(game, s => s.Contains("NationSelectWin/NationsWin/Body/TitleLabel \"China\""),
				townHall, "wait 1", "click action_ageup", "wait 1", "click UpgradeButton", "wait 1", "click OKButton", "wait 2");
			Play(game, s => s.Contains("OkCancelWin/BodyLabel \"Choose Rome?\""), "click RomeButton", "wait 1", "click SelectNationButton", "wait 1");
			Play(game, s => s.Contains("NationLabel \"Rome - Classical Age\""),
				"click OKButton", "wait 2", "click action_finish", "wait 1", "click OKButton", "wait 2", "click OkButton", "wait 2");
			Play(game, s => s.Contains("AgeComingSoonWin/TitleLabel \"Coming soon\""), townHall, "wait 1", "click action_ageup", "wait 1");
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Saved(o => Level(o.Single(x => x.id == "town_hall").data) == 4);
		JsonElement attribs = Model().GetProperty("attribs");
		Assert.Equal(("ROME", "4"), (attribs.GetProperty("nation").GetString(), attribs.GetProperty("AGE").GetString()));
	}

	[Fact]
	public void AFarmIsMovedByItsArrowsAndAFruitTreeGoesToTheStashAndBack()
	{
		using (GameRun game = NewPlayer())
		{
			string farm = At(game, "food_mine");
			Play(game, s => s.Contains("food_mine/display/arrowUp#1"), "tap " + farm, "wait 1");
			Play(game, s => !s.Contains("food_mine at " + farm), "click arrowUp#1", "wait 1", "click arrowUp#1", "wait 1");
			game.Do(Tap(game, "town_hall"), "wait 1", "click MarketButton", "wait 1", "click economy", "wait 1", "click UIGrid/fruit_tree", "wait 2", "click ConfirmButton", "wait 2");
			Play(game, s => !s.Contains("  fruit_tree at ") && s.Contains("CurGoldAmount \"2,850\""), "click action_stash", "wait 2");
			Play(game, s => s.Contains("UIGrid/fruit_tree/ButtonSprite/CostLabel \"1 in stash\""), "click MarketButton", "wait 1", "click economy", "wait 1");
			Play(game, s => s.Contains("  fruit_tree at ") && s.Contains("CurGoldAmount \"2,850\""), "click UIGrid/fruit_tree", "wait 2", "click ConfirmButton", "wait 2");
			Assert.DoesNotContain("Exception:", game.Log);
		}
		var saved = Saved(o => o.Any(x => x.id == "fruit_tree"));
		Assert.Single(saved, o => o.id == "fruit_tree");
		Assert.Equal(0, Model().GetProperty("stash").GetProperty("fruit_tree").GetProperty("1").GetInt32());
		string players = Path.Combine(m_server.DataFolder, "players");
		string savedFarm = Directory.GetFiles(Path.Combine(Directory.GetDirectories(players).Single(), "objects")).Select(File.ReadAllText).Single(t => t.Contains("\"food_mine\""));
		Assert.Contains("\"positionX\":\"-4\"", savedFarm);
	}

	[Fact]
	public void GoldIsMinedRuinsAreExploredAndSoldAndTollsAreCollected()
	{
		using (GameRun game = NewPlayer())
		{
			Play(game, s => s.Contains("GoldMine/display/overlayContainer/overlayTopAnchor/ProgressBar"), Tap(game, "GoldMine"), "wait 1", "click action_mine", "wait 1");
			Play(game, s => s.Contains("CurGoldAmount \"3,300\""), "click action_finish", "wait 1", "click OKButton", "wait 1");
			string ruins = Tap(game, "GoodyRuins");
			Play(game, s => s.Contains("action_finish"), ruins, "wait 1", "click action_explore", "wait 1");
			Play(game, s => s.Contains("CurGoldAmount \"3,700\""), "click action_finish", "wait 1", "click OKButton", "wait 1");
			Play(game, s => s.Contains("OkCancelWin/BodyLabel \"Sell for 100 [coin]?\""), ruins, "wait 1", "click action_sell", "wait 1");
			Play(game, s => s.Contains("CurGoldAmount \"3,800\"") && !s.Contains("GoodyRuins at"), "click OKButton", "wait 1");
			// A road earns tolls; once a quarter of its cap waits, a toll bag shows on it.
			game.Do("click MarketButton", "wait 1", "click economy", "wait 1", "click UIGrid/road", "wait 2", "click ConfirmButton", "wait 2", Tap(game, "town_hall"));
			Play(game, s => s.Contains("toll_collector/display/overlayContainer/overlayTopAnchor/GoldGuitarPick"), "wait 25");
			string screen = Play(game, s => !s.Contains("toll_collector at"), "click toll_collector/display/overlayContainer/overlayTopAnchor/GoldGuitarPick(Clone)", "wait 1");
			Assert.DoesNotContain("CurGoldAmount \"3,790\"", screen);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		var saved = Saved(o => !o.Any(x => x.id == "GoodyRuins") && TownHallGold(o) > 3790);
		Assert.DoesNotContain(saved, o => o.id == "GoodyRuins");
		Assert.True(TownHallGold(saved) > 3790);
	}

	// Rules

	static XmlNode Xml(string text)
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(text);
		return doc.DocumentElement;
	}

	[Fact]
	public void UpgradeDeltasNamedMaxAreCapsOnTheNamedThing()
	{
		Tag.StaticInit();
		UpgradeConfig level = UpgradeConfig.GetFromXml(Xml(
			"<upgrade level='2' time='10' numCitizens='1'><persistentCostDeltas><delta name='GOLD' amount='2000'/></persistentCostDeltas>" +
			"<nonPersistentPlayerDeltas><delta name='XP' amount='1300'/><delta name='MAX_wall' amount='25'/><delta name='MAX_LEVEL_WALL' amount='1'/></nonPersistentPlayerDeltas>" +
			"<nonPersistentItemDeltas><delta name='MAX_GOLD' amount='5000'/></nonPersistentItemDeltas></upgrade>"));
		Assert.Equal(new[] { (TagEnum.wall, 25), (TagEnum.LEVEL_WALL, 1) }, level.nonPersistentMaxPlayerDeltas.Select(d => (d.tag, d.GetAmount())));
		Assert.Equal(new[] { (TagEnum.XP, 1300) }, level.nonPersistentPlayerDeltas.Select(d => (d.tag, d.GetAmount())));
		Assert.Equal(new[] { (TagEnum.GOLD, 5000) }, level.nonPersistentMaxtItemDeltas.Select(d => (d.tag, d.GetAmount())));
		Assert.Equal((TagEnum.GOLD, 2000), (level.persistentCostDeltas[0].tag, level.persistentCostDeltas[0].GetAmount()));
	}

	[Fact]
	public void RampingCostsPriceTheNthCopyAndStayAtTheLastStep()
	{
		Tag.StaticInit();
		GameConfig saved = Main.gameConfig;
		try
		{
			Main.gameConfig = new GameConfig { marketItems = MarketItemConfig.GetManyByXml(Xml(
				"<market><marketItem name='road' purchaseType='upgradeable_building' category='economy'><rampingCosts>" +
				"<cost costType='GOLD' costAmount='10'/><cost costType='GOLD' costAmount='20'/><cost costType='FOOD' costAmount='40'/>" +
				"</rampingCosts></marketItem></market>").SelectNodes("marketItem")) };
			Assert.True(MarketItemConfig.HasRampingCosts(TagEnum.road));
			Assert.False(MarketItemConfig.HasRampingCosts(TagEnum.wall));
			Assert.Equal(new[] { 10, 20, 40, 40 }, new[] { 1, 2, 3, 7 }.Select(n => MarketItemConfig.GetRampingCost(TagEnum.road, n).GetAmount()));
			Assert.Equal(TagEnum.FOOD, MarketItemConfig.GetRampingCost(TagEnum.road, 3).tag);
		}
		finally
		{
			Main.gameConfig = saved;
		}
	}

	[Fact]
	public void FinishingWithCrownsFollowsThePricePlateaus()
	{
		Assert.Equal(new[] { 0, 1, 23, 12, 300, 3588 },
			new double[] { 0, 60, 3600, 60 + 3540 / 2.0, 86400, 1e9 }.Select(t => BuyoutCalculator.ConvertTimeToGems(t)));
		Assert.Equal(new[] { 0, 1, 4, 6, 10 }, new[] { 0, 100, 550, 1000, 2500 }.Select(BuyoutCalculator.ConvertResourcesToGems));
	}
}
