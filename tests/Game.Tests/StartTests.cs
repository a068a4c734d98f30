using System;
using System.IO;
using System.Linq;
using System.Threading;
using LocalServer;
using Xunit;

// The game started as the player starts it, in both of its own start modes, against the server stand-in.
public class StartTests : IDisposable
{
	readonly string m_dir = Path.Combine(Path.GetTempPath(), "game-start-" + Guid.NewGuid().ToString("N"));
	readonly GameServer m_server;

	public StartTests()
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
		return screen.Contains("CurGoldAmount \"") && screen.Contains("CurGemAmount \"") && screen.Contains("  town_hall at ");
	}

	// The buildings' lines of the world (citizens walk about).
	static string[] Buildings(string screen)
	{
		return screen.Split('\n').Select(l => l.TrimEnd()).Where(l => l.StartsWith("  ") && !l.StartsWith("    ") && !l.Contains("citizen")).ToArray();
	}

	[Fact]
	public void ANewPlayerLogsInIsSavedAndComesBackToTheSameBase()
	{
		string first, players = Path.Combine(m_server.DataFolder, "players");
		using (GameRun game = new GameRun(Path.Combine(m_dir, "device1"), m_server, true))
		{
			first = game.WaitFor(AtHome, 180);
			string saved = null;
			for (int i = 0; i < 60 && saved == null; i++, Thread.Sleep(1000))
				saved = Directory.Exists(players) ? Directory.GetDirectories(players).FirstOrDefault(p => File.Exists(Path.Combine(p, "Model.json")) && Directory.Exists(Path.Combine(p, "objects"))) : null;
			Assert.True(saved != null, "no blobs at the server:\n" + game.Log);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		string id = Path.GetFileName(Directory.GetDirectories(players).Single());
		using (GameRun again = new GameRun(Path.Combine(m_dir, "device2"), m_server, true, "-playerid", id))
		{
			string second = again.WaitFor(AtHome, 180);
			Assert.Equal(Buildings(first), Buildings(second));
			Assert.Single(Directory.GetDirectories(players));
		}
	}

	[Fact]
	public void TheDevStartShowsTheDevMapAndSavesNothing()
	{
		using (GameRun game = new GameRun(Path.Combine(m_dir, "dev"), m_server, false))
		{
			string screen = game.WaitFor(AtHome, 180);
			Assert.Equal(2, Buildings(screen).Count(l => l.StartsWith("  house")));
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Assert.False(Directory.Exists(Path.Combine(m_server.DataFolder, "players")) && Directory.GetDirectories(Path.Combine(m_server.DataFolder, "players")).Length > 0);
	}
}
