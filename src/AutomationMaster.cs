using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Holds automation settings parsed from launch options and the shared test log, and starts the
/// chosen test script.
/// </summary>
public class AutomationMaster : MonoBehaviour
{
	//Ths name of the automation game object prefab
	public const string AUTOMATIONPREFABNAME = "Automation/automationprefab";

	/// <summary>
	/// Gets a value indicating whether this instance is automation mode.
	/// </summary>
	/// <value><c>true</c> if this instance is automation mode; otherwise, <c>false</c>.</value>
	public static bool IsAutomationMode
	{
		get
		{
			return m_automationMode;
		}
	}

	/// <summary>
	/// Gets the server base URL.
	/// </summary>
	/// <value>The server base URL.</value>
	public static string ServerBaseUrl
	{
		get
		{
			return m_serverBase;
		}
	}

	/// <summary>
	/// Gets the server's data version number
	/// </summary>
	/// <value>The server's data version number</value>
	public static int ServerDataVer
	{
		get
		{
			return m_serverDataVer;
		}
	}

	/// <summary>
	/// Gets a value indicating whether this instance is server URL overridden
	/// </summary>
	/// <value><c>true</c> if this instance is server URL overridden; otherwise, <c>false</c>.</value>
	public static bool IsServerOverride
	{
		get
		{
			return m_serverUrlOveridden;
		}
	}

	/// <summary>
	/// Helper function to write logs according to our defined standards (to keep the logs similar)
	/// </summary>
	/// <param name="logLine">Log line to write</param>
	/// <param name="severity">Log severity level</param>
	public static void LogLine(string logLine, DBG.LogSeverity severity)
	{
		if (m_automationLog != null)
		{
			StringBuilder logMessage = new StringBuilder();

			// "hh" is the 12 hour clock with no AM/PM, so morning and evening times look the same
			// in the log.
			logMessage.Append(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"));
			logMessage.Append(" [" + severity.ToString() + "]");
			logMessage.Append(" [" + GetPlayerId() + "]");
			logMessage.Append(" ");
			logMessage.Append(logLine);

			m_automationLog.WriteLine(logMessage.ToString());
			m_automationLog.Flush();
		}
	}

	public static int PlayerIdOveride = -1;
	public static string TestScriptName = string.Empty;

	private static bool m_automationMode = false;
	private static bool m_serverUrlOveridden = false;
	private static int m_serverDataVer = 0;
	private static Dictionary<string, string> m_testParams;
	private static StreamWriter m_automationLog;
	private static string m_serverBase;

	/// <summary>
	/// Handle automation command line parameters
	/// </summary>
	public static void ParseCommandLineOptions()
	{
		string[] commandLineParams = Environment.GetCommandLineArgs();
		m_testParams = new Dictionary<string, string>();

		// Parameters are read in pairs: a flag then the next token as its value, and a flag at the
		// end gets an empty value.
		for (int i = 0; i < commandLineParams.Length; ++i)
		{
			// Flags are lower-cased, so GetParamValue only finds names given in lower case.
			string param = commandLineParams[i].ToLower();
			string paramValue = string.Empty;
			if (commandLineParams.Length > i + 1)
			{
				paramValue = commandLineParams[i + 1];
			}

			switch (param)
			{
				case "-automationmode":
					Boolean.TryParse(paramValue, out m_automationMode);
					break;
				case "-playerid":
					Int32.TryParse(paramValue, out PlayerIdOveride);
					break;
				case "-logfilename":
					m_automationLog = new StreamWriter(paramValue, true);	
					break;
				case "-testname":
				case "-script":
				case "-testscript":
					TestScriptName = paramValue;
					break;
				case "-serverurl":
				case "-server":
					m_serverBase = paramValue;
					m_serverUrlOveridden = true;
					break;
				case "-dataver":
					// int.Parse throws on a missing or non-numeric value, unlike the TryParse
					// calls for other flags.
					m_serverDataVer = int.Parse(paramValue);
					break;
				default:
					// Unknown flags are kept for test scripts; only the first value of a repeated
					// flag is kept.
					if (!m_testParams.ContainsKey(param))
					{
						m_testParams.Add(param, paramValue);
					}
					break;
			}//END switch
		}//END for
	}

	public static bool StartTests()
	{
		bool wasStarted = false;

		GameObject testObject = (GameObject)Instantiate(Resources.Load(AUTOMATIONPREFABNAME));
		if (testObject != null)
		{
			// Adds the component by type name string, so TestScriptName must exactly match a
			// MonoBehaviour class name.
			Component script = testObject.AddComponent(TestScriptName);
			if (script != null)
			{
				testObject.SetActive(true);
				wasStarted = true;
			}
		}

		return wasStarted;
	}

	public static string GetParamValue(string paramName)
	{
		string paramVal = string.Empty;

		// Names are stored with their leading dash, so one is added when the caller leaves it off.
		if (paramName.Length > 0 && paramName[0] != '-')
		{
			paramName = paramName.Insert(0, "-");
		}

		DBG.Log("Getting param: " + paramName);

		// m_testParams is created in ParseCommandLineOptions, which must run before this or the
		// lookup throws.
		if (m_testParams.ContainsKey(paramName))
		{
			paramVal = m_testParams[paramName];
		}
		return paramVal;
	}

	private static string GetPlayerId()
	{
		string playerId = "-1";

		try
		{
			// Falls back to "-1" while no player is loaded, so logging before login still works.
			playerId = Main.GetInstance().player.id.id.ToString();
		}
		catch (Exception ex)
		{
			Debug.Log(ex.ToString());
		}

		return playerId;
	}
}//END class
