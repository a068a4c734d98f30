using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LocalServer;
using Xunit;

// The army and economy jobs, each driven as a user drives it from the logged-in start.
public class ArmyTests : IDisposable
{
	readonly string m_dir = Path.Combine(Path.GetTempPath(), "game-army-" + Guid.NewGuid().ToString("N"));
	readonly GameServer m_server;

	public ArmyTests()
	{
		m_server = new GameServer(0, Path.Combine(m_dir, "server"));
		m_server.Start();
	}

	public void Dispose()
	{
		m_server.Stop();
		Directory.Delete(m_dir, true);
	}

	GameRun NewPlayer()
	{
		GameRun game = new GameRun(Path.Combine(m_dir, "device"), m_server, true);
		game.WaitFor(s => s.Contains("CurGemAmount \"") && s.Contains("  town_hall at "), 180);
		return game;
	}

	// Taps a building where the screen shows it.
	static void Tap(GameRun game, string entity)
	{
		Match m = Regex.Match(game.Screen(), "\n  " + entity + " at ([0-9]+) ([0-9]+)");
		Assert.True(m.Success, entity + " is not on the screen");
		game.Do("tap " + m.Groups[1].Value + " " + m.Groups[2].Value, "wait 1");
	}

	// The saved world object of that entity, as the server stand-in keeps it.
	string SavedObject(string entity)
	{
		string objects = Directory.GetDirectories(Path.Combine(m_server.DataFolder, "players")).Single() + "/objects";
		return Directory.GetFiles(objects).Select(File.ReadAllText).Single(o => o.Contains("\"entityId\":\"" + entity + "\""));
	}

	static int Count(string screen, string label)
	{
		Match m = Regex.Match(screen, Regex.Escape(label) + " \"([^\"]*)\"");
		return m.Success ? int.Parse(Regex.Match(m.Groups[1].Value, "[0-9]+").Value) : -1;
	}

	[Fact]
	public void TrainingFillsTheBarracksAndARemovedTroopLeavesTheQueue()
	{
		using (GameRun game = NewPlayer())
		{
			Tap(game, "barracks");
			game.Do("click action_train", "wait 1", "click soldier_slot/soldier", "click archer_slot/archer", "wait 0.5");
			string queued = game.Screen();
			Assert.Contains("After training: 7/20", queued);
			Assert.Equal(2, Regex.Matches(queued, "QueueSlot\\(Clone\\)/RemoveButton").Count);
			// The archer is the second in the queue: its slot is the first in the grid.
			game.Do("click QueueSlot(Clone)/RemoveButton#1", "wait 0.5");
			Assert.Contains("After training: 6/20", game.Screen());
			game.WaitFor(s => Regex.IsMatch(s, "DisplayTroopsSlot\\(Clone\\)/CountLabel#1 \"\\[x\\]4\""), 20);
			game.Do("click TrainTroopsWin/CloseButton", "wait 2");
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Assert.Contains("\"troopContainerHelper\":[{\"type\":\"soldier\",\"count\":\"1\"}]", SavedObject("barracks"));
		Assert.Contains("\"m_troopBuckets\":[]", SavedObject("barracks"));
	}

	[Fact]
	public void TheInfoWindowOfATroopShowsItsStats()
	{
		using (GameRun game = NewPlayer())
		{
			Tap(game, "barracks");
			game.Do("click action_train", "wait 1", "click archer_slot/InfoButton", "wait 1");
			string info = game.Screen();
			Assert.Contains("InfoWin/TitleLabel \"Archer\"", info);
			Assert.Contains("InfoWin/DescriptionLabel \"Archers shoot from behind the lines.\"", info);
			Assert.Contains("\"Housing space\"", info);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void TheArmoryResearchesOneTroopAtATimeAndRaisesItsLevel()
	{
		using (GameRun game = NewPlayer())
		{
			Tap(game, "armory");
			game.Do("click action_research", "wait 1", "click ScrollView/Grid/soldier", "wait 1", "click UpgradeWin/ButtonGrid/UpgradeButton", "wait 0.5");
			Assert.Contains("Researching Soldier", game.Screen());
			game.Do("click ScrollView/Grid/archer", "wait 1", "click UpgradeWin/ButtonGrid/UpgradeButton", "wait 0.5");
			Assert.Contains("OkCloseWin/TitleLabel \"Busy\"", game.Screen());
			game.WaitFor(s => s.Contains("InfoWin/TitleLabel \"Soldier\""), 20);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		string model = File.ReadAllText(Directory.GetDirectories(Path.Combine(m_server.DataFolder, "players")).Single() + "/Model.json");
		Assert.Contains("\"soldier_level\":2", model);
		Assert.Contains("\"archer_level\":1", model);
	}
}
