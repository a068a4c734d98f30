using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using LocalServer;
using Xunit;

// The alliance and social jobs, as players do them in the game against the server stand-in; the raid maps and the
// chat's sign-in through the client's own server code; the league bounds the client takes from the server.
public class SocialTests : GameTest
{
	// A new player's first tap on the alliance gate asks for a name.
	static void Name(GameRun game, string name)
	{
		game.Tap("alliance_gate");
		game.Do("type NameInput " + name, "click OKButton", "wait 1");
	}

	/// <summary>
	/// The gate upgrade. Troop donation is refused until it is done.
	/// </summary>
	static void Repair(GameRun game)
	{
		game.Tap("alliance_gate");
		game.Do("click action_upgrade", "wait 1", "click UpgradeButton", "wait 2");
	}

	static void OpenAlliances(GameRun game)
	{
		game.Tap("alliance_gate");
		game.Do("click action_alliance", "wait 2");
	}

	JsonObject Social(string record)
	{
		string file = Path.Combine(m_server.DataFolder, "social", record + ".json");
		return File.Exists(file) ? (JsonObject)JsonNode.Parse(File.ReadAllText(file)) : null;
	}

	/// <summary>
	/// Any "Exception:" in the game log fails the test.
	/// </summary>
	static void NoException(GameRun game)
	{
		Assert.DoesNotContain("Exception:", game.Log);
	}

	[Fact]
	public void PlayersCreateJoinAndRunAnAlliance()
	{
		using (GameRun alice = NewPlayer("alice"))
		{
			Name(alice, "Alice");
			Repair(alice);
			OpenAlliances(alice);
			alice.Do("click CreateTab", "wait 1", "click CreateButton", "wait 1");
			alice.WaitFor(s => s.Contains("That name is not allowed."), 10);
			// One step of the requirement control stores a rating requirement of 100, which is
			// checked once Alice's run has closed.
			alice.Do("type NameInput Wolves", "click RightReqButton", "click CreateButton", "wait 2");
			alice.WaitFor(s => s.Contains("BannerPanel/NameLabel \"Wolves\"") && s.Contains("Members/1/RankLabel \"Leader\""), 20);
			// Creating the alliance costs 1,000 gold. Alice holds 1,500 here, while Bob still
			// holds 2,500 after his refused attempt.
			alice.WaitFor(s => s.Contains("CurGoldAmount \"1,500\""), 10);
			NoException(alice);
		}
		// Alliance 1 is the first one created. Its record is read only after Alice's run is
		// disposed.
		Assert.Equal(100, (int)Social("alliances/1")["ratingRequirement"]);
		using (GameRun bob = NewPlayer("bob"))
		{
			Name(bob, "Bob");
			Repair(bob);
			OpenAlliances(bob);
			bob.Do("click SearchTab", "wait 1", "type SearchInput wol", "wait 2", "click Wolves", "wait 2", "click JoinButton", "wait 2");
			bob.WaitFor(s => s.Contains("Members/2/NameLabel \"Bob\"") && s.Contains("LeaveButton"), 20);
			NoException(bob);
			// A member who creates another alliance is refused by the server (an error, in the automation mode an
			// exception), and keeps the gold.
			bob.Do("click CreateTab", "wait 1", "type NameInput Bears", "click CreateButton", "wait 2");
			Eventually(() => bob.Log.Contains("Error: (E) 1002"), bob);
			Assert.Contains("CurGoldAmount \"2,500\"", bob.Screen());
		}
		using (GameRun alice = Home(1, "alice"))
		{
			alice.Do("wait 2");
			Assert.DoesNotContain("window OkConfirmWin", alice.Screen());
			OpenAlliances(alice);
			// Row 2 is Bob. The kick also needs the OK confirmation.
			alice.Do("click Members/2", "wait 1", "click 2/LeaderInfoWin/PromoteButton", "wait 2");
			alice.WaitFor(s => s.Contains("Members/2/RankLabel \"Council\""), 20);
			alice.Do("click Members/2", "wait 1", "click 2/LeaderInfoWin/KickButton", "wait 1", "click OKButton", "wait 2");
			alice.WaitFor(s => !s.Contains("Members/2/"), 20);
			NoException(alice);
		}
		JsonArray members = Social("alliances/1")["members"].AsArray();
		Assert.Equal("LEADER", (string)Assert.Single(members)["rank"]);
		// Bob is player 2, so his inbox is mail/2.
		Assert.Contains("ALLIANCE_KICKED", Social("mail/2").ToJsonString());
	}

	[Fact]
	public void AnInvitedPlayerAcceptsTheInvitationInTheInbox()
	{
		int bob;
		// Bob and Alice are friends on a network that both sign in to; Alice's alliance invites Bob from its Friends tab.
		using (GameRun game = NewPlayer(out bob, hook: new TestHook { SignIn = "FACEBOOK:fb-bob:Bob" }))
		{
			game.Do("click SettingsButton", "wait 1", "click FacebookButton", "wait 1");
			// Bob counts as linked once the links record maps his network id to him.
			Eventually(() => Social("links")["networks"]["FACEBOOK"]["fb-bob"] != null, game);
		}
		// The fourth field lists fb-bob as Alice's friend, which is how the Friends tab finds Bob.
		using (GameRun alice = NewPlayer(hook: new TestHook { SignIn = "FACEBOOK:fb-alice:Alice:fb-bob" }))
		{
			Name(alice, "Alice");
			OpenAlliances(alice);
			alice.Do("click CreateTab", "wait 1", "type NameInput Wolves", "click CreateButton", "wait 1");
			alice.WaitFor(s => s.Contains("BannerPanel/NameLabel \"Wolves\""), 20);
			alice.Do("click FriendsTab", "wait 1", "click FriendsView/FacebookButton", "wait 1");
			// Rows in the Friends results are named by player id.
			alice.WaitFor(s => s.Contains("Results/" + bob + "/NameLabel"), 20);
			alice.Do("click Results/" + bob, "wait 1", "click Results/" + bob + "/InfoWin/JoinButton", "wait 1");
			Eventually(() => Social("mail/" + bob).ToJsonString().Contains("ALLIANCE_INVITE"), alice);
			NoException(alice);
		}
		// The combat log (with the inbox) is on the HUD from the second age.
		SetStoredAge(bob, 2);
		using (GameRun game = Home(bob))
		{
			game.Do("click CombatLogButton", "wait 1", "click InboxTab", "wait 1");
			game.WaitFor(s => s.Contains("SenderClanLabel \"Wolves\"") && s.Contains("AcceptButton"), 20);
			game.Do("click AcceptButton", "wait 2");
			game.WaitFor(s => !s.Contains("AcceptButton") && s.Contains("LAYPWin/ChatButton"), 20);
			NoException(game);
		}
		Assert.Equal(2, Social("alliances/1")["members"].AsArray().Count);
	}

	[Fact]
	public void AllianceMembersRequestAndDonateTroopsInTheChat()
	{
		using (GameRun alice = NewPlayer("alice"))
		{
			Name(alice, "Alice");
			OpenAlliances(alice);
			alice.Do("click CreateTab", "wait 1", "type NameInput Wolves", "click CreateButton", "wait 1");
			alice.WaitFor(s => s.Contains("BannerPanel/NameLabel \"Wolves\""), 20);
			alice.Do("click CloseButton", "wait 1", "click ChatButton");
			alice.WaitFor(s => s.Contains("TroopRequestButton"), 20);
			alice.Do("click TroopRequestButton", "wait 1");
			alice.WaitFor(s => s.Contains("Repair your alliance gate to donate."), 10);
			Repair(alice);
			alice.Do("click ChatButton", "wait 1", "type ChatInput Hello", "wait 1", "click TroopRequestButton", "wait 2");
			// The chat line and the request bar can appear in either order, and either one is
			// enough. A request holds 10 troops.
			alice.WaitFor(s => s.Contains("DescLabel#1 \"Hello\"") || s.Contains("ProgressBar/Label \"0/10\""), 20);
			using (GameRun bob = NewPlayer("bob"))
			{
				Name(bob, "Bob");
				Repair(bob);
				OpenAlliances(bob);
				bob.WaitFor(s => s.Contains("/Wolves"), 20);
				bob.Do("click Wolves", "wait 1");
				bob.WaitFor(s => s.Contains("JoinButton"), 20);
				bob.Do("click JoinButton", "wait 1");
				bob.WaitFor(s => s.Contains("Members/2/NameLabel \"Bob\""), 20);
				bob.Do("click CloseButton", "wait 1", "click ChatButton", "wait 2");
				bob.WaitFor(s => s.Contains("ProgressBar/Label \"0/10\""), 30);
				bob.Do("click DonateButton", "wait 1", "click TroopSlot(Clone)#1", "wait 2");
				// Donating the first slot fills one of the ten.
				bob.WaitFor(s => s.Contains("ProgressBar/Label \"1/10\""), 20);
				NoException(bob);
			}
			// Alice's chat poll hands her the soldier; her town hall keeps it.
			Func<string> hall = () => StoredObjects(1, "town_hall").Single().ToJsonString();
			// The donation reaches the stored town hall only after Alice's client has polled the
			// chat. The loop allows up to 30 one-second waits.
			for (int i = 0; i < 30 && !hall().Contains("\"troopType\":\"soldier\""); i++) { alice.Do("wait 1"); alice.Screen(); }
			Assert.Contains("\"numTroops\":1", hall());
			NoException(alice);
		}
	}

	[Fact]
	public void PlayersSeeTheLeaderboardAndTheLeagueBoatBringsBonuses()
	{
		// This is a second player, so the top list shows ranks 1 and 2. Neither player is a
		// network friend, so the Friends tab stays empty.
		CreatePlayer();
		int id = CreatePlayer();
		// Alice has reached the third age, where the leaderboard and the league dock open.
		SetStoredAge(id, 3);
		using (GameRun alice = HomeInThirdAge(id))
		{
			alice.Do("click LeaderboardButton", "wait 2", "click TopPlayersTab", "wait 2");
			alice.WaitFor(s => s.Contains("List/Player/CountLabel#1 \"1.\"") && s.Contains("List/Player/CountLabel#2 \"2.\""), 20);
			alice.Do("click FriendsTab", "wait 2");
			alice.WaitFor(s => s.Contains("EmptyLabel \"Nobody here yet.\""), 20);
			alice.Do("click leaderboardWin/CloseButton", "wait 1");
			alice.Show("leagueDock");
			// The boat can take up to a minute to show.
			alice.WaitFor(s => s.Contains("BoatGuitarPick(Clone)"), 60);
			alice.Do("click BoatGuitarPick(Clone)", "wait 1");
			string bonus = alice.WaitFor(s => s.Contains("window LeagueBonusWin"), 20);
			Assert.Contains("shipment\"", bonus);
			alice.Do("click BonusSlot(Clone)#1", "wait 2");
			// Which bonus slot 1 holds is not fixed, so either gold or food moving off 3,000
			// counts as success.
			alice.WaitFor(s => !s.Contains("window LeagueBonusWin") && (!s.Contains("CurGoldAmount \"3,000\"") || !s.Contains("CurFoodAmount \"3,000\"")), 20);
			NoException(alice);
		}
	}

	[Fact]
	public void APlayerPicksANameAndSeesItInTheirInfo()
	{
		using (GameRun game = NewPlayer())
		{
			game.Tap("alliance_gate");
			game.Do("click OKButton", "wait 1");
			// An empty name is too short, "Bloody Mary" is refused, and "Mary" is accepted.
			game.WaitFor(s => s.Contains("That name is too short."), 10);
			game.Do("type NameInput Bloody Mary", "click OKButton", "wait 1");
			game.WaitFor(s => s.Contains("That name is not allowed."), 10);
			game.Do("type NameInput Mary", "click OKButton", "wait 1");
			Repair(game);
			game.Do("click PlayerButton", "wait 1");
			game.WaitFor(s => s.Contains("PlayerInfoWin/NameLabel \"Mary\""), 20);
			NoException(game);
		}
		Assert.Contains("\"name\":\"Mary\"", Stored(1, "Model"));
		using (GameRun again = Home(1))
		{
			// The HUD shows the name followed by the player id in brackets.
			again.WaitFor(s => s.Contains("UsernameLabel \"Mary(1)\""), 20);
		}
	}

	[Fact]
	public void ALinkCodeMovesAnAccountToAnotherDevice()
	{
		string code;
		using (GameRun old = Start("old", "-signin", "GOOGLEPLAY=g-old:Ann"))
		{
			old.PassTutorial();
			Name(old, "Ann");
			old.Do("click SettingsButton", "wait 1", "click GooglePlayButton", "wait 2");
			old.WaitFor(s => s.Contains("GooglePlayButton/TitleLabel \"Connected\""), 20);
			old.Do("click LinkDeviceButton", "wait 1", "click ActiveWin/ConfirmButton", "wait 1", "click ActiveWin/DenyButton", "wait 2");
			// The link code is six digits read off the old device's screen.
			string screen = old.WaitFor(s => System.Text.RegularExpressions.Regex.IsMatch(s, "CodeInput/Label \"\\d{6}\""), 20);
			code = System.Text.RegularExpressions.Regex.Match(screen, "CodeInput/Label \"(\\d{6})\"").Groups[1].Value;
			NoException(old);
		}
		using (GameRun fresh = Start("new", "-signin", "GOOGLEPLAY=g-new:Ann"))
		{
			fresh.PassTutorial();
			fresh.Do("click SettingsButton", "wait 1", "click LinkDeviceButton", "wait 1", "click NotificationWin/ConfirmButton", "wait 2");
			fresh.Do("click ActiveWin/DenyButton", "wait 1", "click ActiveWin/DenyButton", "wait 1");
			// A wrong code must be refused before the real one is tried.
			fresh.Do("type CodeInput 000000", "click InputWin/ConfirmButton", "wait 2");
			fresh.WaitFor(s => s.Contains("Could not link the device."), 20);
			fresh.Do("wait 2", "type CodeInput " + code, "click InputWin/ConfirmButton", "wait 2");
			fresh.WaitFor(s => s.Contains("OkCancelWin/BodyLabel \"GOOGLEPLAY is linked to Ann"), 20);
			fresh.Do("click OKButton", "wait 10");
			// After linking, the new device loads account 1, so the label reads Ann(1).
			fresh.WaitFor(s => s.Contains("UsernameLabel \"Ann(1)\""), 60);
			NoException(fresh);
		}
		// The new device's network id now points to player 1.
		Assert.Equal(1, (int)Social("links")["networks"]["GOOGLEPLAY"]["g-new"]);
	}

	[Fact]
	public void SettingsShowTheCreditsAndCallSupport()
	{
		using (GameRun game = NewPlayer())
		{
			game.Do("click SettingsButton");
			game.WaitFor(s => s.Contains("TitleLabel#1 \"Help\""), 20);
			game.Do("click Button(Clone)#1", "wait 1");
			// Help writes this log line instead of opening FAQs. The line is checked again at the
			// end.
			game.WaitFor(s => game.Log.Contains("[helpshift] FAQs are not available"), 20);
			game.Do("click SettingsButton");
			game.WaitFor(s => s.Contains("TitleLabel#2 \"Credits\""), 20);
			game.Do("click Button(Clone)#2", "wait 1");
			string screen = game.WaitFor(s => s.Contains("window CreditsWin"), 20);
			Assert.Contains("NameLabel \"The design team\"", screen);
			Assert.Contains("[helpshift] FAQs are not available", game.Log);
			NoException(game);
		}
	}

	// The client's own server code (ServerNXMREST) in this process, against the server stand-in.
	static ServerNXMREST Client(GameServer server)
	{
		ServerNXMREST client = new ServerNXMREST();
		client.Init(new ServerInitValues { baseURL = "http://127.0.0.1:" + server.Port + "/", appURLPrefix = "callalio/", apiVersion = 2 });
		return client;
	}

	/// <summary>
	/// Replies reach the callbacks only while the client and BestHTTP are pumped. 500 rounds of 10
	/// ms give about five seconds before "no reply".
	/// </summary>
	static void Pump(ServerNXMREST client, Func<bool> done)
	{
		for (int i = 0; i < 500 && !done(); i++)
		{
			client.Update();
			BestHTTP.HTTPManager.OnUpdate();
			Thread.Sleep(10);
		}
		Assert.True(done(), "no reply");
	}

	[Fact]
	public void AnAllianceRaidMapIsKeptAndLoadedBackThroughTheClient()
	{
		ServerNXMREST client = Client(m_server);
		// The model needs its server set before InsertNew sends anything.
		ClanRaidMapModel.SetServer(client);
		ClanRaidMapModel map = new ClanRaidMapModel { clanId = 7, raidMap = "river", lastTimeActive = 12.5, lastPlayerActive = new PlayerID() };
		map.blob = new Dictionary<string, object> { { "wave", 3 } };
		bool saved = false;
		map.InsertNew(() => saved = true);
		Pump(client, () => saved);
		Clan2 clan = new Clan2 { clanId = 7, raidMap = "river" };
		ClanRaidMapModel loaded = null;
		// The clan finds the map by the same clan id and map name that were saved.
		clan.GetRaidMap(m => loaded = m);
		Pump(client, () => loaded != null);
		// The stored number reads back as an int, since it is compared with 3.
		Assert.Equal(3, ((Dictionary<string, object>)loaded.blob)["wave"]);
		Assert.Equal(12.5, loaded.lastTimeActive);
		client.InsertMasterRaidMapData("river", new Dictionary<string, object> { { "waves", 5 } });
		object master = null;
		// The master insert takes no callback, so the load is retried, up to 20 times, until it
		// returns data.
		for (int i = 0; i < 20 && master == null; i++)
		{
			bool back = false;
			client.LoadMasterRaidMapData("river", b => { master = b; back = true; });
			Pump(client, () => back);
		}
		Assert.Equal(5, ((Dictionary<string, object>)master)["waves"]);
	}

	[Fact]
	public void ChatSignInAsksForDigestAndReadsAnEmptyChannel()
	{
		ServerNXMREST client = Client(m_server);
		Cyletix.Chat.CTChat.Init("Nemesis", "http://127.0.0.1:" + m_server.Port + "/chat", client);
		List<IMessage> messages = null;
		// An empty channel must yield an empty list rather than null, or the wait would never end.
		Cyletix.Chat.CTChat.SetUser(5, "Eve", "5-key", "-1", "ENGLISH", m => messages = m);
		Pump(client, () => messages != null);
		Assert.Empty(messages);
		Cyletix.Chat.CTChat.OnApplicationQuit();
	}

	[Fact]
	public void TheServersLeagueRatingsBoundEveryDivision()
	{
		Tag.StaticInit();
		System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
		doc.Load(Path.Combine(GameRun.Root, "src", "Resources", "Config", "Social", "leagues.xml"));
		GameConfig config = new GameConfig { leagues = LeagueConfig.GetManyByXml(doc.SelectNodes("leagues/league")) };
		ServerNXMREST client = Client(m_server);
		Dictionary<string, object> ratings = null;
		client.GetLeagueRankingData(r => ratings = r);
		Pump(client, () => ratings != null);
		GameConfig.PopulateLeagueRatings(config, ratings);
		List<LeagueDivisionConfig> divisions = config.leagues.SelectMany(l => l.divisions).ToList();
		// The divisions of all leagues, taken in order, must chain: each max is above its own min
		// and equals the next division's min.
		for (int i = 0; i + 1 < divisions.Count; i++)
		{
			Assert.True(divisions[i].minRating < divisions[i].maxRating);
			Assert.Equal(divisions[i].maxRating, divisions[i + 1].minRating);
		}
		// The last division's min and max are equal.
		Assert.Equal(divisions.Last().minRating, divisions.Last().maxRating);
	}
}
