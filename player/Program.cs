// The player: the engine's part of a run of the game. It loads the main scene, runs frames at the engine's pace
// (real time), takes a device's input from standard input, one line at a time, and shows the screen as text.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
	/// <summary>
	/// Filled by the reader thread and drained by the frame loop; a BlockingCollection lets the two
	/// threads share it without locking.
	/// </summary>
	static readonly BlockingCollection<string> s_Lines = new BlockingCollection<string>();
	/// <summary>
	/// The real standard output, kept before Console is redirected, so that only what Say writes
	/// reaches it.
	/// </summary>
	static TextWriter s_Out;

	public static int Main(string[] args)
	{
		// The player's answers go to standard output; the game's log to standard error.
		s_Out = Console.Out;
		// From here on, anything the game writes through Console goes to standard error and cannot
		// mix with the player's answers.
		Console.SetOut(Console.Error);
		// Installed before the scene is built, so any request the game makes already goes through
		// the proxy.
		LocalOnly.Install();
		// A value already set in the environment wins; only an empty or missing one is replaced by
		// the searched path.
		if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GAME_RESOURCES_PATH")))
			Environment.SetEnvironmentVariable("GAME_RESOURCES_PATH", FindResources());
		// A background thread, so a ReadLine still blocked on input does not keep the process
		// alive once the frame loop ends.
		Thread reader = new Thread(ReadInput) { IsBackground = true };
		reader.Start();

		Main main = MainScene.Load();
		Stopwatch clock = Stopwatch.StartNew();
		double next = 0;
		IEnumerator command = null;
		while (main != null)
		{
			// Only one command runs at a time: later lines stay queued until the current command's
			// enumerator finishes.
			if (command == null)
			{
				string line;
				if (s_Lines.TryTake(out line)) command = Run(line);
			}
			// One step of the command runs before each frame; when MoveNext returns false, the
			// next frame may take a new line.
			if (command != null && !command.MoveNext()) command = null;
			Engine.Run(1);
			// next is the time the following frame is due: a target of 30 adds 1/30 s, about 0.033
			// s, and a target of 0 or less falls back to 60 frames a second.
			next += Application.targetFrameRate > 0 ? 1.0 / Application.targetFrameRate : 1.0 / 60.0;
			double now = clock.Elapsed.TotalSeconds;
			// When the loop is more than half a second late, the schedule restarts from now
			// instead of running frames back to back to catch up.
			if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
			else if (now - next > 0.5) next = now;
		}
		s_Out.Flush();
		return 0;
	}

	static void ReadInput()
	{
		string line;
		while ((line = Console.In.ReadLine()) != null) s_Lines.Add(line);
		// When input ends, a final quit is queued, so closing standard input ends the run.
		s_Lines.Add("quit");
	}

	static void Say(string text)
	{
		s_Out.WriteLine(text);
		// Flushed on every line, so a process reading standard output sees each answer at once.
		s_Out.Flush();
	}

	// A command is run before frames: each yield lets one frame pass.
	static IEnumerator Run(string line)
	{
		string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0) yield break;
		Say("> " + line.Trim());
		// n is indexed like words, so n[1] holds the first argument and n[0] is not used.
		float[] n = new float[words.Length];
		switch (words[0])
		{
			case "click":
				// A break leaves the switch and prints the usage line.
				if (words.Length < 2) break;
				if (words[1] == "alert" && EtceteraAndroid.shownAlert != null)
				{
					// The native alert's first button.
					EtceteraAndroidManager.alertButtonClicked(EtceteraAndroid.shownAlert[2]);
					yield break;
				}
				// The path is the rest of the line after the command word, so it may contain
				// spaces.
				GameObject target = Find(line.Trim().Substring(words[0].Length).Trim(), true);
				if (target == null) yield break;
				UICamera.Notify(target, "OnPress", true);
				// The press and its release are one frame apart.
				yield return null;
				UICamera.Notify(target, "OnPress", false);
				UICamera.Notify(target, "OnClick", null);
				yield break;
			case "type":
				if (words.Length < 2) break;
				GameObject field = Find(words[1], false);
				UIInput input = field != null ? field.GetComponentInChildren<UIInput>() : null;
				if (field != null && input == null) Say("type: " + words[1] + " takes no text");
				if (input == null) yield break;
				input.value = line.Trim().Substring(line.Trim().IndexOf(words[1]) + words[1].Length).Trim();
				input.Submit();
				yield break;
			case "tap":
				if (!Numbers(words, n, 2)) break;
				Vector2 at = new Vector2(n[1], n[2]);
				// "tap 100 200 3" puts three fingers at x 100, 140 and 180; a count below 1
				// becomes 1.
				int fingers = words.Length > 3 && Numbers(words, n, 3) ? Math.Max(1, (int)n[3]) : 1;
				Touches(at, TouchPhase.Began, 0, fingers);
				yield return null;
				Touches(at, TouchPhase.Ended, 1, fingers);
				yield return null;
				// Clearing the touches keeps the Ended phase from being seen again on the next
				// frame.
				Input.touches = new Touch[0];
				yield break;
			case "drag":
				if (!Numbers(words, n, 4)) break;
				Vector2 from = new Vector2(n[1], n[2]), to = new Vector2(n[3], n[4]);
				Touches(from, TouchPhase.Began, 0);
				yield return null;
				// Ten moves between the Began and Ended touches: from (0,0) to (100,0) the fingers
				// pass x 10, 20 and so on up to 100.
				const int steps = 10;
				for (int i = 1; i <= steps; i++)
				{
					Touches(from + (to - from) * ((float)i / steps), TouchPhase.Moved, 0);
					yield return null;
				}
				Touches(to, TouchPhase.Ended, 0);
				yield return null;
				Input.touches = new Touch[0];
				yield break;
			case "keyboard":
				TouchScreenKeyboard keyboard = TouchScreenKeyboard.shown;
				if (keyboard == null) { Say("no keyboard on the screen"); yield break; }
				keyboard.text = line.Trim().Substring(words[0].Length).Trim();
				keyboard.Close(false);
				yield break;
			case "key":
				KeyCode key;
				// The key name is matched without regard to case, so "key escape" works.
				if (words.Length < 2 || !Enum.TryParse(words[1], true, out key)) break;
				Input.PressKey(key);
				yield break;
			case "wait":
				if (!Numbers(words, n, 1)) break;
				float until = Time.realtimeSinceStartup + n[1];
				while (Time.realtimeSinceStartup < until) yield return null;
				yield break;
			case "background":
				// The app goes to the background (no frames run) for SECONDS and comes back.
				if (!Numbers(words, n, 1)) break;
				// The sleep blocks the frame loop's thread, so no frame runs and no input is taken
				// until it ends.
				Engine.SendApplicationPause(true);
				Thread.Sleep(TimeSpan.FromSeconds(n[1]));
				Engine.SendApplicationPause(false);
				yield break;
			case "screen":
				Say(ScreenText.Describe() + "\n");
				yield break;
			case "quit":
				Application.Quit();
				yield break;
		}
		Say("usage: click PATH | type PATH TEXT | tap X Y [FINGERS] | keyboard TEXT | drag X1 Y1 X2 Y2 | key NAME | wait SECONDS | background SECONDS | screen | quit");
	}

	/// <summary>
	/// Parses words 1 to count into n with the invariant culture; too few words or any word that is
	/// not a number gives false, and extra words are ignored.
	/// </summary>
	static bool Numbers(string[] words, float[] n, int count)
	{
		if (words.Length < count + 1) return false;
		for (int i = 1; i <= count; i++)
			if (!float.TryParse(words[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n[i])) return false;
		return true;
	}

	// Several fingers touch side by side, 40 pixels apart, from the given position rightwards.
	static void Touches(Vector2 position, TouchPhase phase, int tapCount, int fingers = 1)
	{
		Input.mousePosition = new Vector3(position.x, position.y, 0f);
		Touch[] touches = new Touch[fingers];
		for (int i = 0; i < fingers; i++)
			touches[i] = new Touch { fingerId = i, position = position + new Vector2(40f * i, 0f), phase = phase, tapCount = tapCount };
		Input.touches = touches;
	}

	// The active object whose path ends with the given names; a touch reaches only a visible object with an enabled collider.
	static GameObject Find(string path, bool touchable)
	{
		List<GameObject> found = ScreenText.Match(path);
		if (found.Count == 0) { Say("no " + path + " on the screen"); return null; }
		// Each match is listed by its full path, so the command can be retried with a longer path
		// or a "#N" suffix.
		if (found.Count > 1)
		{
			Say(path + " is more than one object:");
			foreach (GameObject go in found) Say("  " + ScreenText.PathOf(go));
			return null;
		}
		if (touchable && !UICamera.IsVisible(found[0])) { Say("no " + path + " on the screen"); return null; }
		Collider c = found[0].GetComponent<Collider>();
		if (touchable && (c == null || !c.enabled)) { Say(path + " takes no touch"); return null; }
		return found[0];
	}

	// src/Resources of the checkout that holds this program.
	static string FindResources()
	{
		// Climbs from the program's directory to the file system root, and the nearest directory
		// that has src/Resources wins.
		for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
		{
			string r = Path.Combine(d.FullName, "src", "Resources");
			if (Directory.Exists(r)) return r;
		}
		// Reached only when no directory on the way up has it; this path is not checked for
		// existence.
		return Path.Combine(Directory.GetCurrentDirectory(), "src", "Resources");
	}
}
