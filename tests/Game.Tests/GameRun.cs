using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using LocalServer;
using Xunit;

// The game as a user runs it: the player program (player/) in its own process, against a server stand-in that
// this test process runs, with a persistent folder of its own; input lines go to the player, the screen comes back.
public sealed class GameRun : IDisposable
{
	public static readonly string Root = FindRoot();
	readonly Process m_process;
	readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();
	readonly StringBuilder m_log = new StringBuilder();

	public string Persistent { get; private set; }
	public string Log { get { lock (m_log) return m_log.ToString(); } }

	// A logged-in start (auto_login in the default profile) when server is given, else the desktop dev start.
	public GameRun(string persistent, GameServer server, bool autoLogin, params string[] args) : this(persistent, server, autoLogin, null, args) { }

	// The same, with the test's own calls made in the player's process before the game starts (TestHook below).
	public GameRun(string persistent, GameServer server, bool autoLogin, TestHook hook, params string[] args)
	{
		Persistent = persistent;
		Directory.CreateDirectory(Path.Combine(persistent, "Profiles"));
		string profile = Path.Combine(persistent, "Profiles", "Profile_default.xml");
		if (autoLogin && !File.Exists(profile)) File.WriteAllText(profile, "<ROOT profilename=\"default\" auto_login=\"True\"/>");
		ProcessStartInfo start = new ProcessStartInfo("dotnet")
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			WorkingDirectory = persistent,
		};
		start.ArgumentList.Add(Path.Combine(Root, "player", "bin", Configuration, "net10.0", "player.dll"));
		foreach (string a in new[] { "-automationmode", "true", "-server", "http://127.0.0.1:" + server.Port }) start.ArgumentList.Add(a);
		foreach (string a in args) start.ArgumentList.Add(a);
		start.Environment["GAME_PERSISTENT_PATH"] = persistent;
		if (hook != null)
		{
			start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
			start.Environment["GAME_TEST_HOOK"] = hook.ToString();
		}
		m_process = Process.Start(start);
		m_process.OutputDataReceived += (s, e) => { if (e.Data != null) m_lines.Add(e.Data); else m_lines.CompleteAdding(); };
		m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_log) m_log.AppendLine(e.Data); };
		m_process.BeginOutputReadLine();
		m_process.BeginErrorReadLine();
	}

	public void Send(string line)
	{
		m_process.StandardInput.WriteLine(line);
		m_process.StandardInput.Flush();
	}

	// Sends input lines, one after another, as a user types them.
	public void Do(params string[] lines)
	{
		foreach (string line in lines) Send(line);
	}

	// What the screen shows now.
	public string Screen()
	{
		Send("screen");
		StringBuilder s = new StringBuilder();
		string line;
		while (m_lines.TryTake(out line, TimeSpan.FromSeconds(60)) && !line.StartsWith("screen ")) { }
		while (m_lines.TryTake(out line, TimeSpan.FromSeconds(60)) && line.Length > 0) s.AppendLine(line);
		return s.ToString();
	}

	// Looks at the screen every second until it shows what is asked; throws with the last screen and the log if not.
	public string WaitFor(Func<string, bool> shows, int seconds)
	{
		string screen = "";
		for (Stopwatch w = Stopwatch.StartNew(); w.Elapsed.TotalSeconds < seconds && !m_process.HasExited;)
		{
			screen = Screen();
			if (shows(screen)) return screen;
			Send("wait 1");
		}
		throw new Exception("the screen did not show it:\n" + screen + "\nlog:\n" + Log);
	}

	// At home: the HUD with its buttons (a tutorial hides them), the town hall, no loading window.
	public static bool AtHome(string screen)
	{
		return screen.Contains("HudWin/Anchor - Bottom Right/SettingsButton") && screen.Contains("  town_hall at ") && !screen.Contains("window Loading") && !screen.Contains("window loading");
	}

	public string WaitForHome(int seconds = 180)
	{
		return WaitFor(AtHome, seconds);
	}

	// Passes the talking heads that come (a tutorial's, a hint's), each with its Continue button, until none is left and
	// the screen shows what is asked; the screen then.
	public string PassTalkingHeads(Func<string, bool> until = null)
	{
		string screen = WaitFor(s => s.Contains("TalkingHeadWin"), 180);
		for (int i = 0; i < 30 && (screen.Contains("TalkingHeadWin") || (until != null && !until(screen))); i++)
		{
			Do("click ContinueButton", "wait 0.4");
			screen = Screen();
		}
		return screen;
	}

	// A new player's tutorial (the talking heads of the login rail); home after it, once the camera has come to rest.
	public string PassTutorial()
	{
		string screen = PassTalkingHeads(AtHome);
		Func<string, string> townHall = s => string.Join(" ", Where(s, "town_hall") ?? new int[0]);
		for (string was = null; was != townHall(screen);)
		{
			was = townHall(screen);
			Send("wait 0.4");
			screen = Screen();
		}
		Assert.True(AtHome(screen), "not at home after the tutorial:\n" + screen);
		return screen;
	}

	// Where the screen shows an object of the world (its name as the world lists it, e.g. house or Forest01#2); null if not listed.
	public static int[] Where(string screen, string entity)
	{
		Match m = Regex.Match(screen, "\n  " + Regex.Escape(entity) + " at (-?[0-9]+) (-?[0-9]+)");
		return m.Success ? new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value) } : null;
	}

	// How many objects of an entity the world lists.
	public static int InWorld(string screen, string entity)
	{
		return Regex.Matches(screen, "\n  " + Regex.Escape(entity) + "(#[0-9]+)? at ").Count;
	}

	// Brings an object of the world into view (off the HUD's corners) by dragging the ground, as a user does; where
	// the screen shows it then.
	public int[] Show(string entity)
	{
		int[] at = null;
		for (int i = 0; i < 6; i++)
		{
			at = Where(WaitFor(s => Where(s, entity) != null, 30), entity);
			if (InView(at[0], at[1]) || i == 5) break;
			int dx = (512 - at[0]) / 4, dy = (384 - at[1]) / 4;
			Do("drag " + (512 - dx) + " " + (384 - dy) + " " + (512 + dx) + " " + (384 + dy), "wait 1");
		}
		return at;
	}

	// Taps an object of the world where the screen shows it.
	public void Tap(string entity)
	{
		int[] at = Show(entity);
		Do("tap " + at[0] + " " + at[1], "wait 1");
	}

	// The point of the ground in view farthest from every object of the world that the screen lists.
	public static int[] FreeGround(string screen)
	{
		int[][] objects = Regex.Matches(screen, "\n  \\S+ at (-?[0-9]+) (-?[0-9]+)").Select(m => new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value) }).ToArray();
		int[] best = null;
		double farthest = -1;
		for (int x = 160; x <= 864; x += 16)
			for (int y = 160; y <= 608; y += 16)
			{
				double near = objects.Select(o => Math.Abs(o[0] - x) + 2.0 * Math.Abs(o[1] - y)).DefaultIfEmpty(1e9).Min();
				if (near > farthest) { farthest = near; best = new[] { x, y }; }
			}
		return best;
	}

	static bool InView(int x, int y)
	{
		return x >= 160 && x <= 864 && y >= 160 && y <= 608;
	}

	public void Dispose()
	{
		if (!m_process.HasExited)
		{
			Send("quit");
			if (!m_process.WaitForExit(30000)) m_process.Kill(true);
		}
		m_process.WaitForExit();
	}

	static string Configuration
	{
		get { return AppContext.BaseDirectory.Replace('\\', '/').Contains("/Release/") ? "Release" : "Debug"; }
	}

	static string FindRoot()
	{
		for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
			if (File.Exists(Path.Combine(d.FullName, "Game.slnx"))) return d.FullName;
		throw new DirectoryNotFoundException("Game.slnx");
	}
}

// A test's own calls into the stand-ins of the game it starts: the store answers paid, a network signs an account in.
public sealed class TestHook
{
	public bool StorePaid;
	public string SignIn; // NETWORK:id:name[:friendId,friendId…]

	public override string ToString() { return (StorePaid ? "paid" : "") + "|" + SignIn; }
}

// Run in the player's process before the game starts (a .NET startup hook that only GameRun names): it makes the
// calls of the TestHook that the test handed on.
static class StartupHook
{
	public static void Initialize()
	{
		string[] hook = (Environment.GetEnvironmentVariable("GAME_TEST_HOOK") ?? "|").Split('|');
		GoogleIAB.answersPaid = hook[0] == "paid";
		string[] account = hook[1].Split(':');
		if (account.Length >= 3)
			SocialSignIn.SignInAs(account[0], account[1], account[2], account.Length > 3 ? account[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0]);
	}
}

// A test class whose tests start the game: each test has a server stand-in and a folder of its own, and the steps
// and looks at the server stand-in's stored data that the tests share.
public abstract class GameTest : IDisposable
{
	protected readonly string m_dir;
	protected readonly GameServer m_server;

	protected GameTest()
	{
		m_dir = Path.Combine(Path.GetTempPath(), "game-" + GetType().Name + "-" + Guid.NewGuid().ToString("N"));
		m_server = new GameServer(0, Path.Combine(m_dir, "server"));
		m_server.Start();
	}

	public void Dispose()
	{
		m_server.Stop();
		Directory.Delete(m_dir, true);
	}

	// The logged-in start on a device (a folder) of the test's own; the same device again when named again.
	protected GameRun Start(string device, params string[] args)
	{
		return Start(device, null, args);
	}

	protected GameRun Start(string device, TestHook hook, params string[] args)
	{
		return new GameRun(Path.Combine(m_dir, device), m_server, true, hook, args);
	}

	// A returning player at home (on a new device unless one is named).
	protected GameRun Home(int id, string device = null, TestHook hook = null)
	{
		GameRun game = Start(device ?? Guid.NewGuid().ToString("N"), hook, "-playerid", id.ToString());
		game.WaitForHome();
		return game;
	}

	protected GameRun NewPlayer(string device = null, TestHook hook = null)
	{
		int id;
		return NewPlayer(out id, device, hook);
	}

	// A new player made by a first start through the tutorial, the game quit again; its id.
	protected int CreatePlayer()
	{
		int id;
		using (NewPlayer(out id)) { }
		return id;
	}

	// A new player, past the tutorial and at home, once the server stand-in keeps the finished tutorial; its id.
	protected GameRun NewPlayer(out int id, string device = null, TestHook hook = null)
	{
		string[] before = Directory.Exists(Players) ? Directory.GetDirectories(Players) : new string[0];
		GameRun game = Start(device ?? Guid.NewGuid().ToString("N"), hook);
		game.PassTutorial();
		id = int.Parse(Path.GetFileName(Directory.GetDirectories(Players).Except(before).Single()));
		int player = id;
		WaitForStored(id, "Model", m => m.Contains("\"STAT_FTUE_INITIAL_FINISHED\":1") && Directory.Exists(Path.Combine(PlayerFolder(player), "objects")));
		return game;
	}

	protected string Players { get { return Path.Combine(m_server.DataFolder, "players"); } }

	protected string PlayerFolder(int id)
	{
		return Path.Combine(Players, id.ToString());
	}

	// A blob of the player as the server stand-in keeps it (Model, Quest, PSM, Campaign…); empty when there is none.
	protected string Stored(int id, string type)
	{
		string file = Path.Combine(PlayerFolder(id), type + ".json");
		return File.Exists(file) ? File.ReadAllText(file) : "";
	}

	protected JsonObject StoredJson(int id, string type)
	{
		return JsonNode.Parse(Stored(id, type)).AsObject();
	}

	// Waits until a stored blob of the player shows what is asked (saves reach the server stand-in a little after the
	// screen); the blob then.
	protected string WaitForStored(int id, string type, Func<string, bool> shows)
	{
		for (int i = 0; i < 60 && !shows(Stored(id, type)); i++) Thread.Sleep(500);
		Assert.True(shows(Stored(id, type)), type + ": " + Stored(id, type));
		return Stored(id, type);
	}

	// Changes a stored blob between two starts, as a save from an older session would hold it.
	protected void EditStored(int id, string type, Action<JsonObject> edit)
	{
		JsonObject blob = StoredJson(id, type);
		edit(blob);
		File.WriteAllText(Path.Combine(PlayerFolder(id), type + ".json"), blob.ToJsonString());
	}

	// The player's objects of the world (of one entity when named) as the server stand-in keeps them.
	protected List<JsonObject> StoredObjects(int id, string entityId = null)
	{
		return Directory.GetFiles(Path.Combine(PlayerFolder(id), "objects")).Select(f => JsonNode.Parse(File.ReadAllText(f)).AsObject())
			.Where(o => entityId == null || (string)o["entityId"] == entityId).ToList();
	}

	protected void EditStoredObjects(int id, string entityId, Action<JsonObject> edit)
	{
		foreach (string file in Directory.GetFiles(Path.Combine(PlayerFolder(id), "objects")))
		{
			JsonObject o = JsonNode.Parse(File.ReadAllText(file)).AsObject();
			if ((string)o["entityId"] != entityId) continue;
			edit(o);
			File.WriteAllText(file, o.ToJsonString());
		}
	}

	// The data of one component of a stored object (EntityController, IsoBody…).
	protected static JsonNode Component(JsonNode entity, string component)
	{
		return entity["components"].AsArray().Single(c => (string)c["componentType"] == component)["data"];
	}

	// The troop camp holds twenty of each troop type named, as a save from an older session holds it.
	protected void FillCamp(int id, params string[] types)
	{
		EditStoredObjects(id, "troop_camp", o => Component(o, "EntityController")["troopContainerHelper"] = new JsonArray(
			types.Select(type => (JsonNode)new JsonObject { ["type"] = type, ["count"] = "20" }).ToArray()));
	}

	// The player's town as an age-up leaves it: the age and the town hall's level.
	protected void SetStoredAge(int id, int age)
	{
		EditStored(id, "Model", m => { m["attribs"]["AGE"] = age.ToString(); m["m_pid"]["age"] = age; });
		EditStoredObjects(id, "town_hall", o => Component(o, "EntityController")["statsHelper"]["level"] = age);
	}

	// A player back home in a town that has just reached the third age (SetStoredAge): the first league boat comes in
	// with a hint, which is passed.
	protected GameRun HomeInThirdAge(int id, string device = null)
	{
		GameRun game = Home(id, device);
		game.PassTalkingHeads();
		return game;
	}

	// Waits until the stored data shows it (saves reach the server stand-in a little after the screen).
	protected static void Eventually(Func<bool> stored, GameRun game)
	{
		Func<bool> shows = () => { try { return stored(); } catch (Exception) { return false; } };
		for (int i = 0; i < 60 && !shows(); i++) Thread.Sleep(500);
		Assert.True(stored(), "not in the stored data:\n" + game.Log);
	}
}
