using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using LocalServer;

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
