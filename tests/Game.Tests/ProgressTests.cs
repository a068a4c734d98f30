using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using LocalServer;
using Xunit;

// Progress, settings and store, played as a user plays them: the tutorial, quests, achievements, settings and
// languages, the AFK captcha and notifications, real-money and crown purchases.
public class ProgressTests : GameTest
{
	static int Gems(string screen)
	{
		return int.Parse(Regex.Replace(Regex.Match(screen, "CurGemAmount \"([^\"]*)\"").Groups[1].Value, "[^0-9]", ""));
	}

	[Fact]
	public void ANewPlayerGoesThroughTheTutorialAndARestartGoesOnFromItsLastStep()
	{
		using (GameRun game = Start("d1"))
		{
			string first = game.WaitFor(s => s.Contains("TalkingHeadWin/ContinueButton"), 120);
			Assert.Contains("Welcome, chief!", first);
			Assert.DoesNotContain("MarketButton", first);
			game.Do("click ContinueButton", "wait 1.5");
			string second = game.Screen();
			Assert.Contains("This is your gold mine", second);
			Assert.Contains("  arrow at ", second);
		}
		Assert.Contains("\"rail\":\"login_reset\"", WaitForStored(1, "Model", m => m.Contains("\"rail_child\":\"2\"")));
		using (GameRun again = Start("d2", "-playerid", "1"))
		{
			Assert.Contains("This is your gold mine", again.WaitFor(s => s.Contains("/ContinueButton"), 120));
			string home = again.PassTutorial();
			Assert.Contains("MarketButton", home);
			Assert.Contains("LAYPWin/QuestButton", home);
			string model = WaitForStored(1, "Model", m => m.Contains("\"STAT_FTUE_INITIAL_FINISHED\":1"));
			Assert.Contains("\"rail\":null", model);
			Assert.DoesNotContain("Exception:", again.Log);
		}
	}

	[Fact]
	public void QuestsAreClaimedForGemsAndAnExpiredTimedQuestIsDismissed()
	{
		using (GameRun game = NewPlayer("d1"))
		{
			game.Do("click QuestButton", "wait 1");
			string quests = game.Screen();
			Assert.Contains("TitleLabel01 \"A home\"", quests);
			Assert.Contains("Ends in", quests);
			int gems = Gems(quests);
			game.Do("click ClaimButton01", "wait 1.5");
			string after = game.Screen();
			Assert.Equal(gems + 10, Gems(after));
			Assert.Contains("\"More homes\"", after);
			Assert.DoesNotContain("\"A home\"", after);
		}
		WaitForStored(1, "Quest", q => q.Contains("purchase_house"));
		// A day later the timed quest has run out.
		string timed = null;
		EditStored(1, "Quest", q =>
		{
			foreach (JsonNode quest in q["currentQuests"].AsArray())
				if (quest["startTime"].GetValue<double>() > 0)
				{
					timed = quest["name"].GetValue<string>();
					quest["startTime"] = quest["startTime"].GetValue<double>() - 86400.5;
				}
		});
		using (GameRun again = Home(1, "d2"))
		{
			again.Do("click QuestButton", "wait 1");
			string expired = again.WaitFor(s => s.Contains("\"Expired\""), 10);
			string slot = Regex.Match(expired, "QuestSlot0(\\d)/DismissButton").Groups[1].Value;
			again.Do("click DismissButton0" + slot, "wait 1.5");
			Assert.DoesNotContain("\"Expired\"", again.Screen());
			Assert.DoesNotContain("Exception:", again.Log);
		}
		WaitForStored(1, "Quest", q => !JsonNode.Parse(q)["currentQuests"].AsArray().Any(x => x["name"].GetValue<string>() == timed));
	}

	[Fact]
	public void AchievementTiersAreClaimedInOrderAndKept()
	{
		using (GameRun game = NewPlayer("d1"))
		{
			Assert.DoesNotContain("AchievementsButton", game.Screen());
		}
		// The player has bought three houses since.
		EditStored(1, "Model", m => m["lifetimeQuestStats"]["purchase_house"] = 3);
		using (GameRun again = Home(1, "d2"))
		{
			again.WaitFor(s => s.Contains("AchievementsButton"), 30);
			again.Do("click AchievementsButton", "wait 1");
			string win = again.Screen();
			Assert.Contains("CompletedLabel \"2/9\"", win);
			Assert.Contains("purchase_house/DescLabel \"Buy 1 house.\"", win);
			int gems = Gems(win);
			again.Do("click purchase_house/ClaimButton", "wait 1", "click purchase_house/ClaimButton", "wait 1");
			string claimed = again.Screen();
			Assert.Equal(gems + 15, Gems(claimed));
			Assert.Contains("purchase_house/ProgressBar/ProgressLabel \"3/5\"", claimed);
			Assert.DoesNotContain("purchase_house/ClaimButton", claimed);
		}
		WaitForStored(1, "Achieve", a => a.Contains("\"purchase_house\":2"));
	}

	[Fact]
	public void SettingsTurnMusicOffAndSwitchTheLanguageWithANewLogin()
	{
		int id;
		using (GameRun game = NewPlayer(out id, "d1"))
		{
			game.Do("click SettingsButton", "wait 1", "click MusicButton", "wait 1");
		}
		// The French texts come from the CDN hosts the code names, mapped to the server stand-in.
		string cdn = "127.0.0.1:" + m_server.Port;
		using (GameRun game = Start("d1", "-playerid", id.ToString(), "-hosts", "cdn1.downloads.example=" + cdn + ",cdn2.downloads.example=" + cdn))
		{
			game.WaitForHome();
			game.Do("click SettingsButton", "wait 1", "click LanguageButton", "wait 1");
			string list = game.Screen();
			Assert.Contains("LocLabel \"English\"", list);
			Assert.Contains("ScrollGrid/1/TitleLabel \"Français\"", list);
			game.Do("click ScrollGrid/1", "wait 1");
			Assert.Contains("\"Change language\"", game.Screen());
			game.Do("click OKButton", "wait 5");
			game.WaitForHome(120);
			game.Do("wait 2", "click SettingsButton", "wait 1");
			Assert.Contains("LocLabel \"Français\"", game.Screen());
			Assert.DoesNotContain("Exception:", game.Log);
		}
		string profile = File.ReadAllText(Path.Combine(m_dir, "d1", "Profiles", "Profile_" + id + ".xml"));
		Assert.Contains("music=\"False\"", profile);
		Assert.Contains("<language>fr-fr</language>", profile);
		using (GameRun game = Home(id, "d1"))
		{
			game.Do("click QuestButton", "wait 1");
			Assert.Contains("TitleLabel01 \"Un foyer\"", game.Screen());
		}
	}

	[Fact]
	public void TheAfkCaptchaTakesTheRightCodeAfterAWrongOneAndQuitSchedulesNotifications()
	{
		// The game as configured with a captcha after 8 seconds instead of 3 hours.
		string resources = Path.Combine(m_dir, "Resources");
		foreach (string file in Directory.GetFiles(Path.Combine(GameRun.Root, "src", "Resources"), "*", SearchOption.AllDirectories))
		{
			string copy = Path.Combine(resources, Path.GetRelativePath(Path.Combine(GameRun.Root, "src", "Resources"), file));
			Directory.CreateDirectory(Path.GetDirectoryName(copy));
			File.Copy(file, copy);
		}
		string vars = Path.Combine(resources, "Config", "Progress", "globalVars.xml");
		File.WriteAllText(vars, File.ReadAllText(vars).Replace("\"CAPTCHA_TIMEOUT_SECONDS\" value=\"10800\"", "\"CAPTCHA_TIMEOUT_SECONDS\" value=\"8\""));
		string before = Environment.GetEnvironmentVariable("GAME_RESOURCES_PATH");
		Environment.SetEnvironmentVariable("GAME_RESOURCES_PATH", resources);
		int id;
		try
		{
			string log;
			using (GameRun game = NewPlayer(out id, "d1"))
			{
				string afk = game.WaitFor(s => s.Contains("AfkInputWin/InputArea"), 60);
				string code = Regex.Match(afk, "\\[ffc000\\](\\d{6})\\[").Groups[1].Value;
				game.Do("type InputArea 123", "click AfkInputWin/OKButton", "wait 1");
				string wrong = game.Screen();
				Assert.Contains("Wrong answer.", wrong);
				Assert.Contains("AfkInputWin/InputArea", wrong);
				game.Do("type InputArea " + code, "click AfkInputWin/OKButton", "wait 1");
				Assert.DoesNotContain("AfkInputWin", game.Screen());
				game.Do("quit");
				Thread.Sleep(3000);
				log = game.Log;
			}
			Assert.Contains("[notification 1] in ", log);
			Assert.DoesNotContain("Exception:", log);
		}
		finally
		{
			Environment.SetEnvironmentVariable("GAME_RESOURCES_PATH", before);
		}
		// 180 s without input: the alert stays until its OK is pressed, which soft-resets the game.
		using (GameRun idle = Home(id, "d1"))
		{
			idle.WaitFor(s => s.Contains("alert \"Are you still there?\" \"You were away too long.\" \"OK\""), 240);
			idle.Do("click alert", "wait 1");
			Assert.DoesNotContain("alert \"", idle.Screen());
			idle.WaitFor(s => Regex.Matches(idle.Log, "Player logged in").Count == 2 && GameRun.AtHome(s), 60);
			Assert.DoesNotContain("Exception:", idle.Log);
		}
	}

	[Fact]
	public void AnUnpaidPurchaseFailsAndKeepsTheGemsAPaidOneIsVerifiedAndBringsThemAndTheDeal()
	{
		using (GameRun game = NewPlayer("d1"))
		{
			game.Do("click AddCrownsButton", "wait 1");
			string store = game.Screen();
			Assert.Contains("purchased_crowns_smalltest/ButtonSprite/CostLabel \"$0.99\"", store);
			int gems = Gems(store);
			game.Do("click purchased_crowns_smalltest", "wait 1.5");
			string failed = game.Screen();
			Assert.Contains("\"Purchase failed\"", failed);
			Assert.Equal(gems, Gems(failed));
		}
		Assert.False(Directory.Exists(Path.Combine(PlayerFolder(1), "purchases")));
		using (GameRun paid = Home(1, "d2", new TestHook { StorePaid = true }))
		{
			int gems = Gems(paid.WaitFor(s => s.Contains("SpecialDealButton"), 30));
			paid.Do("click AddCrownsButton", "wait 1", "click purchased_crowns_smalltest");
			paid.WaitFor(s => Gems(s) == gems + 100, 30);
			paid.Do("click SpecialDealButton", "wait 1");
			Assert.Contains("SpecialDealWin/TitleLabel \"Horsemen deal\"", paid.Screen());
			paid.Do("click BuyButton");
			WaitForStored(1, "Model", m => m.Contains("\"cavalry_unlocked\":1"));
			Assert.DoesNotContain("Exception:", paid.Log);
		}
		Assert.Equal(2, Directory.GetFiles(Path.Combine(PlayerFolder(1), "purchases"), "*.json").Length);
	}

	[Fact]
	public void GemDealsAreBoughtFromTheSecondAgeOn()
	{
		using (GameRun game = NewPlayer("d1"))
		{
			game.Do("click MarketButton", "wait 1", "click CategoriesWin/treasure", "wait 1", "click purchased_gold_half", "wait 1");
			Assert.DoesNotContain("OkCancelWin", game.Screen());
		}
		EditStored(1, "Model", m => m["attribs"]["AGE"] = "2");
		using (GameRun again = Home(1, "d2"))
		{
			again.Do("click MarketButton", "wait 1", "click CategoriesWin/treasure", "wait 1", "click purchased_gold_half", "wait 1");
			string ask = again.Screen();
			Assert.Contains("\"Buy Gold?\"", ask);
			int gems = Gems(ask);
			again.Do("click OKButton", "wait 1.5");
			string after = again.Screen();
			Assert.Contains("CurGoldAmount \"4,000\"", after);
			Assert.True(Gems(after) < gems);
			Assert.DoesNotContain("Exception:", again.Log);
		}
	}

	[Fact]
	public void ASecondPvpWinBringsTheReviewPrompt()
	{
		int defender = CreatePlayer(), attacker = CreatePlayer();
		SetStoredAge(defender, 3);
		SetStoredAge(attacker, 3);
		// A first PvP win and a full camp, as a save from an older session holds them.
		EditStored(attacker, "Model", m => m["lifetimeQuestStats"]["multiplayer_victory"] = 1);
		FillCamp(attacker, "soldier", "archer");
		using (GameRun game = HomeInThirdAge(attacker))
		{
			game.Do("click AttackButton", "wait 2");
			game.WaitFor(s => s.Contains("FindNewMatchNode/SelectButton"), 20);
			game.Do("click FindNewMatchNode/SelectButton");
			int[] ground = GameRun.FreeGround(game.WaitFor(s => s.Contains(" Player(" + defender + ")\""), 60));
			foreach (string slot in new[] { "#1", "#2" })
			{
				game.Send("click DeployTroopSlot(Clone)" + slot);
				for (int i = 0; i < 20; i++) game.Send("tap " + (ground[0] + 5 * i) + " " + (ground[1] + 3 * i));
			}
			Assert.Contains("VictoryLabel \"Total victory\"", game.WaitFor(s => s.Contains("BattleResultWin/HomeButton"), 240));
			game.Do("click HomeButton");
			game.WaitForHome(60);
			Assert.Contains("alert \"Rate the game\"", game.WaitFor(s => s.Contains("alert"), 30));
			game.Do("click alert", "wait 1");
			Assert.DoesNotContain("alert \"", game.Screen());
			Assert.Contains("Application.OpenURL: market://details?id=com.example.strategy", game.Log);
			Assert.DoesNotContain("Exception:", game.Log);
			// The prompt's stat reaches the server with the game's next save, while it runs.
			Assert.Contains("\"multiplayer_victory\":2", WaitForStored(attacker, "Model", m => m.Contains("\"STAT_GAME_RATING_PROMPT\":1")));
		}
	}
}
