using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

// Terminal
// Purpose: the in-game debug console. A typed line is split into words; the first names the command and the
// whole array (name first) goes to the handler. Handlers are the public methods with the signature
// (Terminal terminal, string[] args) on the terminal's own components (TaskHelper), on TerminalHelper and on the
// world; they are found by name, case-insensitive, with or without a trailing "Callback". The debug windows that
// nothing else opens are commands too, by their WinMgr names (ShowDebugWin, ToggleLevelBuilder).

public class Terminal : MonoBehaviour
	{
	public GameObject window;
	public UILabel outputLabel;
	public UIInput commandInput;
	public GameObject closeButton;

	private const int MAX_LINES = 40;

	private List<string> m_lines = new List<string>();
	private bool m_isOpen = false;
	private bool m_isInit = false;

	public void Init()
		{
		if (!m_isInit && commandInput != null)
			{
			commandInput.onSubmit.Add(new EventDelegate(delegate()
				{
				string line = commandInput.value;
				commandInput.value = string.Empty;
				ExecuteCommand(line);
				}));
			}
		if (!m_isInit && closeButton != null)
			UIEventListener.Get(closeButton).onClick += delegate(GameObject go) { Main.GetInstance().terminalHelper.CloseTerminal(); };
		m_isInit = true;
		m_lines.Clear();
		Close();
		}

	public bool IsOpen()
	{
		return m_isOpen;
	}

	public void Open()
	{
		m_isOpen = true;
		if (window != null)
			window.SetActive(true);
		UpdateOutput();
	}

	/// <summary>
	/// Closing also ends a debug-interrupt wait for a command, so start-up goes on.
	/// </summary>
	public void Close()
	{
		m_isOpen = false;
		if (window != null)
			window.SetActive(false);
		if (Main.GetInstance() != null)
			Main.GetInstance().isWaitingTerminalCommand = false;
	}

	/// <summary>
	/// colour is a hex RGB string such as "FF0000"; an empty one keeps the label's colour.
	/// </summary>
	public void AddString(string text, string colour)
	{
		string line = string.IsNullOrEmpty(colour) ? text : "[" + colour + "]" + text + "[-]";
		m_lines.Add(line);
		while (m_lines.Count > MAX_LINES)
			m_lines.RemoveAt(0);
		Debug.Log("Terminal: " + text);
		UpdateOutput();
	}

	public void ExecuteCommand(string line)
	{
		if (Main.GetInstance() != null)
			Main.GetInstance().isWaitingTerminalCommand = false;

		if (string.IsNullOrEmpty(line) || line.Trim().Length == 0)
			return;

		string[] args = line.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		AddString("> " + line.Trim(), string.Empty);

		Action<Terminal, string[]> handler = FindHandler(args[0]);
		Action windowCommand;
		if (handler == null && s_windowCommands.TryGetValue(args[0], out windowCommand))
			handler = delegate(Terminal terminal, string[] words) { windowCommand(); };
		if (handler == null)
		{
			AddString("Unknown command: " + args[0], "FF0000");
			return;
		}

		try
		{
			handler(this, args);
		}
		catch (Exception e)
		{
			AddString("Command " + args[0] + " failed: " + e.Message, "FF0000");
		}
	}

	private static readonly Dictionary<string, Action> s_windowCommands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
	{
		{ "ShowDebugWin", delegate() { WinMgr.GetInstance().ShowDebugWin(); } },
		{ "ToggleLevelBuilder", delegate() { WinMgr.GetInstance().ToggleLevelBuilder(); } },
	};

	private Action<Terminal, string[]> FindHandler(string name)
	{
		foreach (object target in GetHandlerTargets())
		{
			foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
			{
				if (!IsHandlerName(method.Name, name))
					continue;

				ParameterInfo[] parameters = method.GetParameters();
				if (parameters.Length == 2 && parameters[0].ParameterType == typeof(Terminal) && parameters[1].ParameterType == typeof(string[]) && method.ReturnType == typeof(void))
				{
					return (Action<Terminal, string[]>)Delegate.CreateDelegate(typeof(Action<Terminal, string[]>), target, method);
				}
			}
		}
		return null;
	}

	private static bool IsHandlerName(string methodName, string name)
	{
		if (string.Equals(methodName, name, StringComparison.OrdinalIgnoreCase))
			return true;
		return methodName.EndsWith("Callback") && string.Equals(methodName.Substring(0, methodName.Length - "Callback".Length), name, StringComparison.OrdinalIgnoreCase);
	}

	private List<object> GetHandlerTargets()
	{
		List<object> targets = new List<object>();
		foreach (MonoBehaviour component in gameObject.GetComponents<MonoBehaviour>())
		{
			if (component != null && component != this)
				targets.Add(component);
		}

		Main main = Main.GetInstance();
		if (main != null)
		{
			if (main.terminalHelper != null && !targets.Contains(main.terminalHelper))
				targets.Add(main.terminalHelper);
			if (main.GetWorld() != null)
				targets.Add(main.GetWorld());
		}
		return targets;
	}

	private void UpdateOutput()
	{
		if (outputLabel != null)
			outputLabel.text = string.Join("\n", m_lines.ToArray());
	}
	}
