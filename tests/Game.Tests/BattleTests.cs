using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using JsonFx.Json;
using LocalServer;
using Xunit;

// The battle jobs, each driven as a user drives it from the logged-in start. Players are made by a first start;
// battles against other players, the world map and the combat log need age 3, which takes player levels to
// reach, so the test raises the stored age (and marks the tutorial done) between a player's first start and
// the next one, as a save from an older session would hold it.
public class BattleTests : IDisposable
{
	readonly string m_dir = Path.Combine(Path.GetTempPath(), "game-battle-" + Guid.NewGuid().ToString("N"));
	readonly GameServer m_server;

	public BattleTests()
	{
		m_server = new GameServer(0, Path.Combine(m_dir, "server"));
		m_server.Start();
	}

	public void Dispose()
	{
		m_server.Stop();
		Directory.Delete(m_dir, true);
	}

	static bool AtHome(string screen)
	{
		return screen.Contains("CurGemAmount \"") && screen.Contains("AttackButton") && screen.Contains("  town_hall at ");
	}

	string PlayerFolder(int id)
	{
		return Path.Combine(m_server.DataFolder, "players", id.ToString());
	}

	string BattleFile(string path)
	{
		return Path.Combine(m_server.DataFolder, "battle", path);
	}

	// A new player: a first start until home is saved; returns its id.
	int NewPlayer()
	{
		string[] before = Directory.Exists(Path.Combine(m_server.DataFolder, "players")) ? Directory.GetDirectories(Path.Combine(m_server.DataFolder, "players")) : new string[0];
		using (GameRun game = new GameRun(Path.Combine(m_dir, Guid.NewGuid().ToString("N")), m_server, true))
		{
			game.WaitFor(s => s.Contains("  town_hall at "), 180);
			int id = int.Parse(Path.GetFileName(Directory.GetDirectories(Path.Combine(m_server.DataFolder, "players")).Except(before).Single()));
			for (int i = 0; i < 60 && !(File.Exists(Path.Combine(PlayerFolder(id), "Model.json")) && Directory.Exists(Path.Combine(PlayerFolder(id), "objects"))); i++)
				Thread.Sleep(1000);
			return id;
		}
	}

	// The player's save as an older session left it: at the age given, tutorial done. An age-3 town has no alliance
	// gate (the gate's config has health for two ages only).
	void Prepare(int id, int age)
	{
		Thread.Sleep(2000);
		string modelFile = Path.Combine(PlayerFolder(id), "Model.json");
		JsonObject model = JsonNode.Parse(File.ReadAllText(modelFile)).AsObject();
		model["attribs"]["AGE"] = age.ToString();
		model["m_pid"]["age"] = age;
		model["stats"]["STAT_FTUE_INITIAL_FINISHED"] = 1;
		File.WriteAllText(modelFile, model.ToJsonString());
		foreach (string file in Directory.GetFiles(Path.Combine(PlayerFolder(id), "objects")))
		{
			JsonObject entity = JsonNode.Parse(File.ReadAllText(file)).AsObject();
			if ((string)entity["entityId"] == "alliance_gate" && age >= 3)
			{
				File.Delete(file);
			}
			else if ((string)entity["entityId"] == "town_hall")
			{
				entity["components"][1]["data"]["statsHelper"]["level"] = age;
				File.WriteAllText(file, entity.ToJsonString());
			}
		}
	}

	GameRun Play(int id)
	{
		GameRun game = new GameRun(Path.Combine(m_dir, Guid.NewGuid().ToString("N")), m_server, true, "-playerid", id.ToString());
		game.WaitFor(AtHome, 180);
		return game;
	}

	static string Shows(GameRun game, string text, int seconds)
	{
		return game.WaitFor(s => s.Contains(text), seconds);
	}

	// The HUD's battle button; an army under five troops asks once whether to train first ("Attack" goes on).
	static void OpenCombatSelect(GameRun game)
	{
		game.Do("click AttackButton", "wait 2");
		if (game.Screen().Contains("window OkCancelWin"))
		{
			game.Do("click CancelButton", "wait 2");
		}
	}

	// Deploys the first troops of the army around a screen point.
	static void Deploy(GameRun game, int x, int y, int count)
	{
		for (int i = 0; i < count; i++)
		{
			game.Send("tap " + (x + 10 * i) + " " + (y + 10 * i));
		}
	}

	[Fact]
	public void APvpAttackIsKeptWithItsReplayAndTheDefenderClaimsAndWatchesIt()
	{
		int defender = NewPlayer(), attacker = NewPlayer();
		Prepare(defender, 3);
		Prepare(attacker, 3);
		using (GameRun game = Play(attacker))
		{
			game.Do("click AttackButton", "wait 2");
			Shows(game, "FindNewMatchNode/SelectButton", 20);
			game.Do("click FindNewMatchNode/SelectButton");
			Shows(game, " Player(" + defender + ")\"", 60);
			Deploy(game, 200, 400, 2);
			game.Do("wait 3", "click EndBattleButton", "wait 1", "click OKButton");
			string result = Shows(game, "BattleResultWin/HomeButton", 30);
			Assert.Contains("BattleResultWin/ArmyPanel/Grid/TroopSlot(Clone)/LostAmount \"2\"", result);
			game.Do("click HomeButton");
			game.WaitFor(AtHome, 60);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		JsonNode attack = JsonNode.Parse(File.ReadAllText(BattleFile("attacks/1.json")));
		Assert.Equal((attacker, defender), ((int)attack["attackerId"], (int)attack["defenderId"]));
		Assert.StartsWith("H4", File.ReadAllText(BattleFile("replays/1.txt")));

		using (GameRun game = Play(defender))
		{
			game.Do("click CombatLogButton", "wait 2", "click DefenseTab");
			string log = Shows(game, "DefenseGrid/0000/DefenseAwardLabel \"Defense award +2[crown]\"", 30);
			Assert.Contains("DefenseGrid/0000/OutcomeLabel \"[61B600]Victory\"", log);
			game.Do("click ClaimButton", "wait 1", "click RevengeButton");
			// The attacker played less than three minutes ago: revenge is refused.
			Shows(game, "is online right now.", 20);
			game.Do("click CombatLogButton", "wait 2", "click DefenseTab", "wait 2", "click ReplayButton");
			Shows(game, "window ReplayHud", 60);
			string replayResult = Shows(game, "window ReplayResultWin", 60);
			Assert.Contains("ReplayResultWin/AttackerWin/NameLabel", replayResult);
			game.Do("click GoHomeButton");
			game.WaitFor(AtHome, 60);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		attack = JsonNode.Parse(File.ReadAllText(BattleFile("attacks/1.json")));
		Assert.True((bool)attack["redeemed"] && (bool)attack["seen"]);
		Assert.Contains("\"GEMS\":502", File.ReadAllText(Path.Combine(PlayerFolder(defender), "Model.json")));
	}

	[Fact]
	public void APracticeAttackOnOnesOwnTownCostsGems()
	{
		int id = NewPlayer();
		Prepare(id, 1);
		using (GameRun game = Play(id))
		{
			game.Do("click AttackButton", "wait 2");
			Shows(game, "AttackSelfButton/CostLabel \"10[crown]\"", 20);
			game.Do("click AttackSelfButton");
			Shows(game, " Player(" + id + ")\"", 60);
			game.Do("click EndBattleButton", "wait 1", "click OKButton");
			Assert.Contains("CurGemAmount \"490\"", game.WaitFor(AtHome, 60));
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Thread.Sleep(2000);
		Assert.Contains("\"GEMS\":490", File.ReadAllText(Path.Combine(PlayerFolder(id), "Model.json")));
	}

	[Fact]
	public void ACampaignWinIsSavedAndOpensTheNextDot()
	{
		int id = NewPlayer();
		Prepare(id, 1);
		using (GameRun game = Play(id))
		{
			game.Do("click AttackButton", "wait 2", "click DotsWin/2", "wait 1");
			Shows(game, "RewardsLabel \"500[coin] 500[food] \"", 20);
			game.Do("click CampaignAttackButton");
			Shows(game, "DefenderWin/NameLabel \"River Ford\"", 60);
			Deploy(game, 250, 560, 3);
			Assert.Contains("VictoryLabel \"Total victory\"", Shows(game, "BattleResultWin/HomeButton", 90));
			game.Do("click HomeButton");
			game.WaitFor(AtHome, 60);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Thread.Sleep(2000);
		Assert.Contains("\"stone_age_2\":{\"GOLD\":0,\"FOOD\":0,\"STARS\":5}", File.ReadAllText(Path.Combine(PlayerFolder(id), "Campaign.json")));
		using (GameRun game = Play(id))
		{
			OpenCombatSelect(game);
			game.Do("click DotsWin/3", "wait 1");
			Shows(game, "DescriptionLabel \"The chief waits in the caves.\"", 20);
			Assert.Contains("CampaignAttackButton/Label \"Attack\"", game.Screen());
		}
	}

	[Fact]
	public void ATimedEventWinAdvancesItsNode()
	{
		int id = NewPlayer();
		Prepare(id, 3);
		using (GameRun game = Play(id))
		{
			game.Do("click AttackButton");
			Shows(game, "a0_mongol_invasion/FrontWindow/LevelLabel \"Level 1\"", 20);
			game.Do("click a0_mongol_invasion/FrontWindow/SelectButton");
			Shows(game, "DefenderWin/NameLabel \"Raiders' Camp\"", 60);
			Deploy(game, 250, 560, 3);
			Shows(game, "BattleResultWin/HomeButton", 90);
			game.Do("click HomeButton");
			game.WaitFor(AtHome, 60);
			OpenCombatSelect(game);
			Shows(game, "a0_mongol_invasion/FrontWindow/LevelLabel \"Level 2\"", 20);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Thread.Sleep(2000);
		Assert.Contains("\"activeDot\":2", File.ReadAllText(Path.Combine(PlayerFolder(id), "Campaign.json")));
	}

	[Fact]
	public void AVisitFromTheLeaderboardShowsAnotherTownAndComesHome()
	{
		int other = NewPlayer(), id = NewPlayer();
		Prepare(other, 3);
		Prepare(id, 3);
		using (GameRun game = Play(id))
		{
			game.Do("click LeaderboardButton");
			Shows(game, "List/Player#2", 30);
			// One of the two rows is the player's own, which opens nothing.
			game.Do("click List/Player#1", "wait 1");
			if (!game.Screen().Contains("VisitButton")) game.Do("click List/Player#2", "wait 1");
			game.Do("click VisitButton");
			string visit = Shows(game, "BattleWin/ReturnHomeButton", 60);
			Assert.Contains(" Player(" + other + ")\"", visit);
			game.Do("click ReturnHomeButton");
			game.WaitFor(AtHome, 60);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void AnAttackRecordReadsBackFromTheHistoryDocument()
	{
		Tag.StaticInit();
		AttackHistoryData saved = new AttackHistoryData();
		saved.attacker.id = 7;
		saved.attacker.name = "Ann";
		saved.attackee.id = 9;
		saved.attackee.name = "Bob";
		saved.attackTime = 1234.5;
		saved.goldStolen = 300;
		saved.starsWon = 2;
		saved.uniqueId = 44;
		saved.replayId = 5;
		saved.defenderRatingDelta = -6;
		saved.starTypesEarned.Add(TagEnum.victory_civic);
		string metadata = JsonWriter.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "ahd", JsonWriter.Serialize(saved.GetSaveObject()) } });
		string document = "{\"metadataVersion\":3,\"metadata\":" + JsonWriter.Serialize(metadata) + ",\"timestamp\":1797213747003,"
			+ "\"attackerPlayer\":{\"userId\":7,\"name\":\"Ann\"},\"hasClientSeen\":true,\"redeemed\":false,\"revenged\":true,"
			+ "\"replayDataUrl\":\"http://127.0.0.1/callalio/replays/1\",\"replayDataVersion\":1}";
		AttackHistoryData read = new AttackHistoryData();
		read.LoadObject2(JsonReader.Deserialize(document));
		Assert.Equal((7, "Ann", 9, "Bob"), (read.attacker.id, read.attacker.name, read.attackee.id, read.attackee.name));
		Assert.Equal((1234.5, 300, 2, 44, 5, -6), (read.attackTime, read.goldStolen, read.starsWon, read.uniqueId, read.replayId, read.defenderRatingDelta));
		Assert.Equal((true, false, true, "1797213747003"), (read.seen, read.redeemed, read.revenged, read.timestamp));
		Assert.Equal(new[] { TagEnum.victory_civic }, read.starTypesEarned);
	}
}
