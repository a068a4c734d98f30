using System;
using System.IO;
using System.Linq;
using System.Threading;
using LocalServer;
using Xunit;

// The debug and QA tools of a build that is not a ship build, used as the game's testers use them.
public class DebugToolTests : GameTest
{
	// A four-finger tap opens the on-screen keyboard; the line typed on it runs as a terminal command.
	static string Command(GameRun game, string command)
	{
		// The tap goes on free ground so that it selects no building.
		int[] ground = GameRun.FreeGround(game.Screen());
		game.Do("tap " + ground[0] + " " + ground[1] + " 4", "wait 1");
		// The keyboard must open empty, or the command would be typed after leftover text.
		Assert.Contains("keyboard \"\"", game.Screen());
		game.Do("keyboard " + command, "wait 1");
		return game.Screen();
	}

	[Fact]
	public void TheDebugMenuOpensFromATerminalCommandAndCloses()
	{
		using (GameRun game = NewPlayer())
		{
			string menu = Command(game, "ShowDebugWin");
			foreach (string item in new[] { "Toggle God Mode", "Map editor", "World Editor", "Combat Test", "Replays", "Toggle 60 FPS", "Unit Test", "Dock In League" })
				Assert.Contains("TitleLabel#", menu.Split('\n').First(l => l.EndsWith("\"" + item + "\"")));
			game.Do("click DebugWin/CloseButton", "wait 1");
			Assert.DoesNotContain("window DebugWin", game.Screen());
			Command(game, "ShowDebugWin");
			// Buttons are picked by their number among the same-named clones, so a new entry ahead
			// of this one changes the window that opens.
			game.Do("click Button(Clone)#7", "wait 1");
			Assert.Contains("window ReplaysWin", game.Screen());
			game.Do("click ReplaysWin/CloseButton", "wait 1");
			Command(game, "ShowDebugWin");
			game.Do("click Button(Clone)#13", "wait 1");
			Assert.Contains("BonusSlot(Clone)/TitleLabel#3 \"Trade good shipment\"", game.Screen());
			game.Do("click LeagueBonusWin/CloseButton", "click DebugWin/CloseButton", "wait 1");
			// An unknown command is only logged, never thrown.
			Command(game, "NoSuchCommand");
			Assert.Contains("Unknown command: NoSuchCommand", game.Log);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void TheDebugInterruptOpensTheTerminalWhichRunsTheCommandsSrcDeclares()
	{
		string device = Path.Combine(m_dir, "interrupt");
		// The profile is written before the game starts, so it logs in by itself and always shows
		// the debug interrupt.
		Directory.CreateDirectory(Path.Combine(device, "Profiles"));
		File.WriteAllText(Path.Combine(device, "Profiles", "Profile_default.xml"), "<ROOT profilename=\"default\" auto_login=\"True\" alwaysShowDebugInterrupt=\"True\"/>");
		using (GameRun game = new GameRun(device, m_server, true))
		{
			game.WaitFor(s => s.Contains("\"Debug interrupt window\""), 60);
			game.Do("tap 80 400");
			game.WaitFor(s => s.Contains("input TerminalWin/Window/CommandInput"), 10);
			// The trade-good command gets no count, unlike the sweep's "all 7", and the campaign
			// command names none; all three are expected to be refused without an exception.
			game.Do("type CommandInput NoSuchCommand", "type CommandInput SetRandomTradeGood all", "type CommandInput setcampaignresources none gold 500", "wait 1");
			string output = game.Screen();
			Assert.Contains("Unknown command: NoSuchCommand", output);
			Assert.Contains("Incorrect params passed to add", output);
			Assert.Contains("Didn't do anything to the files", game.Log);
			game.Do("click TerminalWin/Window/CloseButton", "wait 1");
			Assert.DoesNotContain("window TerminalWin", game.Screen());
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void TheTerminalsCampaignSweepsLoadAndSaveEachOfTheFortyEightLevels()
	{
		// A sweep takes 17 seconds a level: the two run side by side, each in a game of its own, saving into its working folder.
		using (GameRun goods = NewPlayer())
		using (GameRun gold = NewPlayer())
		{
			// The gold sweep counts as done once classicalCampaign_014 carries the new gold.
			string saves = Path.Combine(gold.Persistent, "Assets", "Resources"), last = Path.Combine(saves, "classicalCampaign_014.txt");
			// The sweeps save under Assets/Resources of each game's folder, which must exist
			// before they start.
			Directory.CreateDirectory(Path.Combine(goods.Persistent, "Assets", "Resources"));
			Directory.CreateDirectory(saves);
			Command(goods, "SetRandomTradeGood all 7");
			Command(gold, "SetCampaignResources all GOLD 500");
			Func<bool> done = () => goods.Log.Contains("Finished setting random trade good") && File.Exists(last) && File.ReadAllText(last).Contains("\"GOLD\":500");
			// 48 levels at 17 seconds make about 816 seconds, well inside the cap of 1200
			// one-second waits; an exception in either game ends the wait early.
			for (int i = 0; i < 1200 && !done() && !(goods.Log + gold.Log).Contains("Exception:"); i++) Thread.Sleep(1000);
			// One "Gets 7 of" line per level: 48.
			Assert.Equal(48, goods.Log.Split('\n').Count(l => l.Contains("Campaign_0") && l.Contains(" Gets 7 of ")));
			Assert.Contains("Finished setting random trade good", goods.Log);
			Assert.Equal(48, Directory.GetFiles(saves).Length);
			Assert.All(Directory.GetFiles(saves), f => Assert.Contains("\"GOLD\":500", File.ReadAllText(f)));
			Assert.DoesNotContain("Exception:", goods.Log);
			Assert.DoesNotContain("Exception:", gold.Log);
		}
	}

	[Fact]
	public void TheWorldEditorPlacesTheChosenEntitiesUntilItIsClosedAndTheServerKeepsThem()
	{
		using (GameRun game = NewPlayer())
		{
			Command(game, "ShowDebugWin");
			game.Do("click Button(Clone)#4", "wait 1", "click UnitsTab", "wait 1");
			string units = game.Screen();
			Assert.Contains("Grid/soldier/TitleLabel \"Soldier\"", units);
			Assert.Contains("Grid/archer/TitleLabel \"Archer\"", units);
			Assert.DoesNotContain("Grid/house/", units);
			game.Do("click BuildingsTab", "wait 1");
			foreach (string entity in new[] { "house", "gold_mine" })
			{
				// Fresh free ground for each placement, since the last one now stands on the
				// ground found before.
				int[] ground = GameRun.FreeGround(game.Screen());
				game.Do("click Grid/" + entity, "tap " + ground[0] + " " + ground[1], "wait 1");
			}
			int[] free = GameRun.FreeGround(game.Screen());
			// After closing, a tap on free ground must place nothing more: each entity stays at
			// two.
			game.Do("click WorldEditorWin/CloseButton", "wait 1", "tap " + free[0] + " " + free[1], "wait 2");
			string screen = game.Screen();
			Assert.DoesNotContain("window WorldEditorWin", screen);
			Assert.Equal(2, GameRun.InWorld(screen, "house"));
			Assert.Equal(2, GameRun.InWorld(screen, "gold_mine"));
			// The server's count can lag behind the screen, so it is waited for.
			Eventually(() => StoredObjects(1, "house").Count == 2, game);
			Assert.Equal(2, StoredObjects(1, "gold_mine").Count);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void TheLevelBuilderLaysOutALevelOnAShellAndSavesItButRefusesAShellWithoutTrapAreas()
	{
		using (GameRun game = NewPlayer(out int id))
		{
			// The level file is written under Assets/Resources, which must exist first.
			Directory.CreateDirectory(Path.Combine(game.Persistent, "Assets", "Resources"));
			// A level designer's session keeps nothing on the server (god mode).
			Command(game, "ShowDebugWin");
			game.Do("click Button(Clone)#1", "wait 1");
			string window = Command(game, "ToggleLevelBuilder");
			Assert.Contains("StartingLevelInput/Label \"1\"", window);
			// Level 1 has shells a and b only.
			game.Do("click UseCShellsToggle", "click BuildButton", "wait 3");
			// Up to 20 checks half a second apart, 10 seconds, for the builder to log level 1.
			for (int i = 0; i < 20 && !game.Log.Contains("LEVEL: 1,Shell: "); i++) Thread.Sleep(500);
			Assert.Matches("Terminal: > loadfile mongol_shell_1[ab]", game.Log);
			Assert.Matches("Terminal: Set \\d wall to level [12]", game.Log);
			Assert.Contains("Finished with level #1", game.Log);
			string level = File.ReadAllText(Path.Combine(game.Persistent, "Assets", "Resources", "mongol_level_001.txt"));
			Assert.Contains("\"mongol_camp\"", level);
			Assert.Contains("\"mongol_tent\"", level);
			Assert.DoesNotContain("buildingslot_2x2", level);
			string screen = game.Screen();
			Assert.Equal(1, GameRun.InWorld(screen, "mongol_camp"));
			// The built level replaces the town on screen, yet the server keeps the town hall and
			// no camp.
			Assert.Equal(0, GameRun.InWorld(screen, "town_hall"));
			// Level 2 needs trap areas, which its shell has none of.
			game.Do("click UseBShellsToggle", "type StartingLevelInput 2", "type EndingLevelInput 2", "click BuildButton", "wait 3");
			for (int i = 0; i < 20 && !game.Log.Contains("LEVEL: 2,Shell: a"); i++) Thread.Sleep(500);
			Assert.Contains("mongol_shell_2a needs more SLOTS", game.Log);
			game.Do("click LevelBuilderWin/CloseButton", "wait 1");
			Assert.DoesNotContain("window LevelBuilderWin", game.Screen());
			Assert.Empty(StoredObjects(id, "mongol_camp"));
			Assert.NotEmpty(StoredObjects(id, "town_hall"));
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void TheWorldEditorsFieldsSetTheGoldAndTheLevelOfWhatItPlaces()
	{
		using (GameRun game = NewPlayer(out int id))
		{
			Command(game, "ShowDebugWin");
			// Gold 4321 and level 2 are typed before the house is chosen, so it is placed with
			// them.
			game.Do("click Button(Clone)#4", "wait 1", "type GoldInput 4321", "type LevelInput 2", "click Grid/house");
			int[] ground = GameRun.FreeGround(game.Screen());
			game.Do("tap " + ground[0] + " " + ground[1], "wait 1", "click WorldEditorWin/CloseButton", "wait 1");
			Command(game, "ShowDebugWin");
			game.Do("click Button(Clone)#4", "wait 1");
			// The window keeps the typed gold when reopened.
			Assert.Contains("GoldInput/Label \"4321\"", game.Screen());
			Eventually(() => StoredObjects(id, "house").Any(h => (int)Component(h, "EntityController")["statsHelper"]["level"] == 2), game);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void TheCombatTestTakesAnArmyFromItsConfigWindowAndRefusesAShortMapName()
	{
		using (GameRun game = NewPlayer())
		{
			Command(game, "ShowDebugWin");
			game.Do("click Button(Clone)#5", "wait 1", "click MapGrid/2", "wait 1");
			string slot = game.Screen();
			Assert.Contains("MapGrid/1/TitleLabel \"Village 1\"", slot);
			Assert.Contains("MapNameLabel \"Map Name:\\nrandom\"", slot);
			Assert.Contains("Row(Clone)/ValueLabel#1 \"8\"", slot);
			// The predefined army gives 8 soldiers; one more makes 9, and one archer fewer leaves
			// 5, so the army cap reads 9 + 5 = 14.
			game.Do("click ChooseArmyButton", "wait 1", "click LoadPredefinedArmyButton", "click ArmyGrid/soldier/IncreaseQuantityButton", "click ArmyGrid/archer/DecreaseQuantityButton", "wait 1");
			string army = game.Screen();
			Assert.Contains("CombatTestArmyConfigWin/TitleLabel \"Bronze Age\"", army);
			Assert.Contains("ArmyGrid/soldier/QuantityLabel \"9\"", army);
			Assert.Contains("CapLabel \"Recommended Caps: Army 14/30", army);
			game.Do("click SetButton", "wait 1");
			string set = game.Screen();
			Assert.DoesNotContain("ArmyGrid/soldier", set);
			Assert.Contains("Row(Clone)/ValueLabel#1 \"9\"", set);
			Assert.Contains("Row(Clone)/ValueLabel#2 \"5\"", set);
			// "village" is no proper map name: the attack is refused and only logged.
			game.Do("type OverrideMapInput village", "click CombatTestWin/AttackButton", "wait 2");
			Assert.DoesNotContain("window CombatTestWin", game.Screen());
			Assert.Contains("Need to enter a proper map name or none", game.Log);
			// With `none` the set army attacks the slot's map.
			Command(game, "ShowDebugWin");
			game.Do("click Button(Clone)#5", "wait 1", "type OverrideMapInput none", "click CombatTestWin/AttackButton", "wait 3");
			string battle = game.Screen();
			Assert.Contains("BattleWin/DeployTroopsWin/Grid/DeployTroopSlot(Clone)/CountLabel#1", battle);
			Assert.Contains("DefenderWin/NameLabel \"[LE_E] combattest_", battle);
			game.Do("click EndBattleButton", "wait 1", "click OKButton");
			game.WaitForHome(60);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void TheUnitTestWindowShowsFiveTroopsOfTheChosenTypeWithinItsLevels()
	{
		using (GameRun game = NewPlayer())
		{
			Command(game, "ShowDebugWin");
			game.Do("click Button(Clone)#11", "wait 1", "click archer/SelectButton", "wait 2");
			string archers = game.Screen();
			Assert.Equal(5, GameRun.InWorld(archers, "archer"));
			Assert.Equal(0, GameRun.InWorld(archers, "soldier"));
			Assert.Contains("archer/LevelLabel \"1\"", archers);
			// From level 1, a decrease and two increases end at 2 only because one click is held
			// at a bound of the archer's levels.
			game.Do("click archer/DecreaseLevelButton", "click archer/IncreaseLevelButton", "click archer/IncreaseLevelButton", "click PlayAttack", "wait 1");
			Assert.Contains("archer/LevelLabel \"2\"", game.Screen());
			game.Do("click UnitTestWin/CloseButton", "wait 1");
			Assert.DoesNotContain("window UnitTestWin", game.Screen());
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void ATestScriptNamedOnTheCommandLineRunsItsStepsAndWritesTheAutomationLog()
	{
		// A tester's account, past the tutorial.
		int id = CreatePlayer();
		// The log file is written into the device folder named by Start.
		string log = Path.Combine(m_dir, "automation", "auto.log");
		using (GameRun game = Start("automation", "-playerid", id.ToString(), "-testscript", "AutomationTrainTroops", "-logfilename", "auto.log"))
		{
			string text = "";
			// 240 reads half a second apart allow 120 seconds; the sleep comes after each read, so
			// the first read is immediate.
			for (int i = 0; i < 240 && !text.Contains("passed"); i++, Thread.Sleep(500))
				text = File.Exists(log) ? File.ReadAllText(log) : "";
			foreach (string step in new[] { "WaitForHome", "SelectBarracks", "OpenTrainWin", "QueueTroop", "FinishTraining", "CloseTrainWin", "PlayTroopSound", "OpenBattleWin" })
				Assert.Contains("Step " + step + " done", text);
			Assert.Contains("AutomationTrainTroops passed", text);
		}
	}

	[Fact]
	public void MaintenanceAnotherDeviceAndAForcedUpdateAreShownAndTryAgainLogsInAgain()
	{
		// The server's state is changed while the game waits on each screen, before the click that
		// makes it ask again.
		m_server.Maintenance = "Back at noon";
		using (GameRun game = Start("device1"))
		{
			game.WaitFor(s => s.Contains("alert \"Maintenance\" \"Back at noon\" \"Try again\""), 60);
			m_server.Maintenance = null;
			m_server.OtherDevice = true;
			game.Do("click alert");
			game.WaitFor(s => s.Contains("TitleLabel \"Another device\""), 60);
			// Cleared before OK, so the next login goes through to the tutorial.
			m_server.OtherDevice = false;
			game.Do("click OKButton");
			Assert.DoesNotContain("window OkConfirmWin", game.PassTutorial());
			// The first new player is stored as id 1.
			Eventually(() => Stored(1, "Model") != "", game);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		m_server.ForceUpdate = true;
		// A second device logs in as player 1; the forced update must stop it before the town
		// loads.
		using (GameRun again = Start("device2", "-playerid", "1"))
		{
			string update = again.WaitFor(s => s.Contains("TitleLabel \"Update needed\""), 60);
			Assert.Contains("OKButton/Label \"Update\"", update);
			Assert.DoesNotContain("town_hall", update);
		}
	}
}
