using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LocalServer;
using Xunit;

// The game started as the player starts it, in both of its own start modes, against the server stand-in.
public class StartTests : GameTest
{
	// The buildings of the world (citizens walk about; the hired band's soldiers and the game animals stand at new random
	// spots at each load), each with its place from the town hall's on the screen.
	static Dictionary<string, int[]> Buildings(string screen)
	{
		int[] hall = GameRun.Where(screen, "town_hall");
		return Regex.Matches(screen, "\n  (\\S+) at (-?[0-9]+) (-?[0-9]+)").Where(m => !Regex.IsMatch(m.Groups[1].Value, "citizen|^merc_bronze_|^deer|^boar"))
			.ToDictionary(m => m.Groups[1].Value, m => new[] { int.Parse(m.Groups[2].Value) - hall[0], int.Parse(m.Groups[3].Value) - hall[1] });
	}

	// The same buildings at the same places, up to the zoom of the camera (a returning player's starts at another).
	static void SameBase(Dictionary<string, int[]> first, Dictionary<string, int[]> second)
	{
		Assert.Equal(first.Keys.OrderBy(k => k), second.Keys.OrderBy(k => k));
		double zoom = first.Keys.Sum(k => first[k][0] * second[k][0] + first[k][1] * second[k][1]) / (double)first.Keys.Sum(k => first[k][0] * first[k][0] + first[k][1] * first[k][1]);
		foreach (string k in first.Keys)
			Assert.True(Math.Abs(first[k][0] * zoom - second[k][0]) < 4 && Math.Abs(first[k][1] * zoom - second[k][1]) < 4, k);
	}

	[Fact]
	public void ANewPlayerLogsInIsSavedAndComesBackToTheSameBase()
	{
		string first;
		int id;
		using (GameRun game = NewPlayer(out id))
		{
			first = game.Screen();
			Assert.DoesNotContain("Exception:", game.Log);
		}
		using (GameRun again = Home(id))
		{
			SameBase(Buildings(first), Buildings(again.Screen()));
			Assert.Single(Directory.GetDirectories(Players));
		}
	}

	[Fact]
	public void TheDevStartShowsTheDevMapAndSavesNothing()
	{
		using (GameRun game = new GameRun(Path.Combine(m_dir, "dev"), m_server, false))
		{
			string screen = game.WaitForHome();
			Assert.Equal(2, GameRun.InWorld(screen, "house"));
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Assert.False(Directory.Exists(Players) && Directory.GetDirectories(Players).Length > 0);
	}
}
