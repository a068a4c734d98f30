using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using JsonFx.Json;
using LocalServer;
using Xunit;

// The battle jobs, each driven as a user drives it from the logged-in start. Players are made by a first start
// through the tutorial; battles against other players, the world map and the combat log need age 3, which takes
// player levels to reach, so the test raises the stored age between a player's first start and the next one, as a
// save from an older session would hold it.
public class BattleTests : GameTest
{
	string BattleFile(string path)
	{
		return Path.Combine(m_server.DataFolder, "battle", path);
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

	// Deploys the first troops of the army on free ground of the battle's map.
	static void Deploy(GameRun game, int count)
	{
		int[] ground = GameRun.FreeGround(game.Screen());
		for (int i = 0; i < count; i++)
		{
			game.Send("tap " + (ground[0] + 10 * i) + " " + (ground[1] + 10 * i));
		}
	}

	// A battle against the named defender: troops go down on free ground, the battle runs to its result, then home;
	// the result window.
	static string Battle(GameRun game, string defender, int troops, int seconds)
	{
		Shows(game, "DefenderWin/NameLabel \"" + defender + "\"", 60);
		Deploy(game, troops);
		string result = Shows(game, "BattleResultWin/HomeButton", seconds);
		game.Do("click HomeButton");
		game.WaitForHome(60);
		return result;
	}

	[Fact]
	public void APvpAttackIsKeptWithItsReplayAndTheDefenderClaimsAndWatchesIt()
	{
		int defender = CreatePlayer(), attacker = CreatePlayer();
		SetStoredAge(defender, 3);
		SetStoredAge(attacker, 3);
		using (GameRun game = HomeInThirdAge(attacker))
		{
			game.Do("click AttackButton", "wait 2");
			Shows(game, "FindNewMatchNode/SelectButton", 20);
			game.Do("click FindNewMatchNode/SelectButton");
			Shows(game, " Player(" + defender + ")\"", 60);
			// The three soldiers of the chosen slot go down; a fourth tap only asks for another troop.
			Deploy(game, 4);
			Shows(game, "Choose another troop.", 10);
			game.Do("wait 3", "click EndBattleButton", "wait 1", "click OKButton");
			string result = Shows(game, "BattleResultWin/HomeButton", 30);
			Assert.Contains("BattleResultWin/ArmyPanel/Grid/TroopSlot(Clone)/LostAmount \"3\"", result);
			game.Do("click HomeButton");
			game.WaitForHome(60);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		JsonNode attack = JsonNode.Parse(File.ReadAllText(BattleFile("attacks/1.json")));
		Assert.Equal((attacker, defender), ((int)attack["attackerId"], (int)attack["defenderId"]));
		Assert.StartsWith("H4", File.ReadAllText(BattleFile("replays/1.txt")));

		using (GameRun game = Home(defender))
		{
			// Attacked while away: the next start hints at the battle log, whose button counts the defense.
			string hint = game.WaitFor(s => s.Contains("TalkingHeadWin"), 60);
			for (int i = 0; i < 10 && !hint.Contains("Someone raided your village."); i++)
			{
				game.Do("click ContinueButton", "wait 1");
				hint = game.Screen();
			}
			Assert.Contains("Someone raided your village.", hint);
			game.PassTalkingHeads();
			Assert.Contains("CombatLogButton/AttackNotifPanel/notifLabel \"1\"", game.Screen());
			game.Do("click CombatLogButton", "wait 2", "click DefenseTab");
			string log = Shows(game, "DefenseGrid/0000/DefenseAwardLabel \"Defense award +2[crown]\"", 30);
			Assert.Contains("DefenseGrid/0000/OutcomeLabel \"[61B600]Victory\"", log);
			game.Do("click ClaimButton", "wait 1", "click RevengeButton");
			// The attacker played less than three minutes ago: revenge is refused.
			Shows(game, "is online right now.", 20);
			game.Do("click CombatLogButton", "wait 2", "click DefenseTab", "wait 2");
			// The claimed award's panel is faded out: its button is off the screen and a second claim pays nothing.
			Assert.DoesNotContain("button AttackHistoryWin/DefenseGrid/0000/ClaimPanel/ClaimButton", game.Screen());
			game.Do("click ClaimButton", "click ReplayButton");
			Shows(game, "window ReplayHud", 60);
			string replayResult = Shows(game, "window ReplayResultWin", 60);
			Assert.Contains("ReplayResultWin/AttackerWin/NameLabel", replayResult);
			game.Do("click GoHomeButton");
			game.WaitForHome(60);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		attack = JsonNode.Parse(File.ReadAllText(BattleFile("attacks/1.json")));
		Assert.True((bool)attack["redeemed"] && (bool)attack["seen"]);
		Assert.Contains("\"GEMS\":502", Stored(defender, "Model"));
	}

	[Fact]
	public void APracticeAttackOnOnesOwnTownCostsGems()
	{
		int id;
		using (GameRun game = NewPlayer(out id))
		{
			game.Do("click AttackButton", "wait 2");
			Shows(game, "AttackSelfButton/CostLabel \"10[crown]\"", 20);
			game.Do("click AttackSelfButton");
			Shows(game, " Player(" + id + ")\"", 60);
			game.Do("click EndBattleButton", "wait 1", "click OKButton");
			Assert.Contains("CurGemAmount \"490\"", game.WaitForHome(60));
			Assert.DoesNotContain("Exception:", game.Log);
			Eventually(() => Stored(id, "Model").Contains("\"GEMS\":490"), game);
		}
	}

	[Fact]
	public void ACampaignWinIsSavedAndOpensTheNextDot()
	{
		int id = CreatePlayer();
		FillCamp(id, "soldier");
		using (GameRun game = Home(id))
		{
			game.Do("click AttackButton", "wait 2", "click DotsWin/2", "wait 1");
			Shows(game, "RewardsLabel \"500[coin] 500[food] \"", 20);
			game.Do("click CampaignAttackButton");
			Assert.Contains("DefenderWin/FoodLabel \"500\"", Shows(game, "DefenderWin/GoldLabel \"500\"", 60));
			Assert.Contains("VictoryLabel \"Total victory\"", Battle(game, "River Ford", 10, 180));
			Assert.Contains("CurFoodAmount \"3,500\"", Shows(game, "CurGoldAmount \"3,500\"", 20));
			Assert.DoesNotContain("Exception:", game.Log);
			Eventually(() => Stored(id, "Campaign").Contains("\"stone_age_2\":{\"GOLD\":0,\"FOOD\":0,\"STARS\":5}") && Stored(id, "Model").Contains("\"g\":3500,\"f\":3500"), game);
		}
		FillCamp(id, "soldier");
		using (GameRun game = Home(id))
		{
			OpenCombatSelect(game);
			game.Do("click DotsWin/3", "wait 1");
			Assert.Contains("RewardsLabel \"1,000[coin] 1,000[food] \"", Shows(game, "DescriptionLabel \"The chief waits in the caves.\"", 20));
			Assert.Contains("CampaignAttackButton/Label \"Attack\"", game.Screen());
			game.Do("click CampaignAttackButton");
			Battle(game, "Cave Hill", 10, 180);
			// The battle window now offers the campaign's advance.
			OpenCombatSelect(game);
			Shows(game, "CampaignAdvanceWin/AdvanceButton", 20);
			game.Do("click AdvanceButton", "wait 1");
			Eventually(() => Stored(id, "Campaign").Contains("\"canAdvanceCampaign\":false") && Regex.IsMatch(Stored(id, "Model"), "\"GEMS\":525.*\"g\":5000"), game);
		}
		using (GameRun game = Home(id))
		{
			OpenCombatSelect(game);
			Assert.DoesNotContain("AdvanceButton", Shows(game, "AttackSelfButton/CostLabel", 20));
		}
	}

	[Fact]
	public void ATimedEventWinAdvancesItsNode()
	{
		int id = CreatePlayer();
		SetStoredAge(id, 3);
		FillCamp(id, "soldier");
		using (GameRun game = HomeInThirdAge(id))
		{
			game.Do("click AttackButton");
			Shows(game, "a0_mongol_invasion/FrontWindow/LevelLabel \"Level 1\"", 20);
			game.Do("click a0_mongol_invasion/FrontWindow/SelectButton");
			Assert.Contains("DefenderWin/FoodLabel \"300\"", Shows(game, "DefenderWin/GoldLabel \"300\"", 60));
			Battle(game, "Raiders' Camp", 10, 180);
			Assert.Contains("CurFoodAmount \"3,300\"", Shows(game, "CurGoldAmount \"3,300\"", 20));
			OpenCombatSelect(game);
			Shows(game, "a0_mongol_invasion/FrontWindow/LevelLabel \"Level 2\"", 20);
			Assert.DoesNotContain("Exception:", game.Log);
			Eventually(() => Stored(id, "Campaign").Contains("\"activeDot\":2"), game);
		}
	}

	[Fact]
	public void AVisitFromTheLeaderboardShowsAnotherTownAndComesHome()
	{
		int other = CreatePlayer(), id = CreatePlayer();
		SetStoredAge(other, 3);
		SetStoredAge(id, 3);
		using (GameRun game = HomeInThirdAge(id))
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
			game.WaitForHome(60);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	// The battle result's bonus slot fills the capacity message with the icon alone; the town's message also passes
	// colour, name and end markup, which the text leaves out.
	[Fact]
	public void TheCollectibleCapacityMessageTakesTheOneValueTheResultWindowFills()
	{
		string text = System.Xml.Linq.XDocument.Load(Path.Combine(GameRun.Root, "src", "Resources", "Config", "miscMessages.xml")).Descendants("message")
			.Single(m => (string)m.Attribute("id") == "collectible_capacity_reached").Attribute("text").Value;
		Assert.Equal(string.Format(text, "[gem]"), string.Format(text, "[gem]", "[FF0000]", "Gems", "[-]"));
		Assert.Contains("[gem]", string.Format(text, "[gem]"));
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
		read.LoadObject(JsonReader.Deserialize(document));
		Assert.Equal((7, "Ann", 9, "Bob"), (read.attacker.id, read.attacker.name, read.attackee.id, read.attackee.name));
		Assert.Equal((1234.5, 300, 2, 44, 5, -6), (read.attackTime, read.goldStolen, read.starsWon, read.uniqueId, read.replayId, read.defenderRatingDelta));
		Assert.Equal((true, false, true, "1797213747003"), (read.seen, read.redeemed, read.revenged, read.timestamp));
		Assert.Equal(new[] { TagEnum.victory_civic }, read.starTypesEarned);
	}
}
