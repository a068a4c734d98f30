/*
 * Routes log messages by category and severity to the Unity console, to deferred lists, and to
 * optional file and server sinks. StaticInit has to run first, because it fills the settings
 * table, the severity prefixes and the deferred lists that Log and LogInternal index. Log prefixes
 * the severity, appends the frame stamp kept by Update and FixedUpdate, and queues a SplunkData
 * entry for non-INFO main-thread messages until ProcessSplunkBatch sends them. LogInternal then
 * picks a settings entry and writes to each destination. The show preferences can divert
 * console-bound messages into deferred lists, which DumpDeferredMessages later replays; the event
 * history queue is drained into error entries.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Random = System.Random;
using Debug = UnityEngine.Debug;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;

public class DBG
{    
    /// <summary>
    /// NumCategories sizes the first dimension of the settings table, so it has to stay the last
    /// member.
    /// </summary>
    public enum Category {  Main = 0, Server, Temp, Pathing, Player, World, System, Deferred, 
                            Localization, IAP, Omniata,
                            NumCategories };

    /// <summary>
    /// The order matters: AddLogSetting loops up to NumSeverities, and DumpDeferredMessages walks
    /// from INFO through ERROR by incrementing the enum.
    /// </summary>
    public enum LogSeverity { INFO, WARN, ERROR, SEVERE, NumSeverities };

    /// <summary>
    /// NORMAL leaves console output to the settings table. SHOW_ALL forces console output for that
    /// severity. SHOW_NONE sends console-bound messages to the deferred list instead of printing
    /// them.
    /// </summary>
    public enum DebugUtilPref { NORMAL, SHOW_ALL, SHOW_NONE };
    /// <summary>
    /// Chooses which of the three destinations a message reaches. LogInternal checks each flag on
    /// its own.
    /// </summary>
    public struct DebugLogSettings
    {
        public bool ShouldLogToFile;
        public bool ShouldLogToOutput;
        public bool ShouldLogToServer;
    }

    /// <summary>
    /// Indexed [category, severity]. It stays null until StaticInit, so logging before then throws.
    /// </summary>
    private static DebugLogSettings[,] m_LogSettings;
    private static DebugLogSettings m_DefaultSetting;
    /// <summary>
    /// Used for every message in Category.Deferred, whatever the table holds: console only, with no
    /// file or server copy.
    /// </summary>
    private static DebugLogSettings m_ShowDeferredSetting;
    /// <summary>
    /// SEVERE messages use this in every category and reach all three destinations.
    /// </summary>
    private static DebugLogSettings m_SevereSetting;
    /// <summary>
    /// Optional sinks installed through the Set* methods. LogInternal skips the file and server
    /// sinks while they are null.
    /// </summary>
    private static LoggerFunction m_ServerLogger;
    private static LoggerFunction m_FileLogger;
    private static LoggerFunction m_ErrorDisplay;
    private static LoggerFunction m_SevereDisplay;
    /// <summary>
    /// Each severity has its own preference. All three start as NORMAL, and the SetShow* methods
    /// change them.
    /// </summary>
    private static DBG.DebugUtilPref m_shouldShowInfo = DBG.DebugUtilPref.NORMAL;
    private static DBG.DebugUtilPref m_shouldShowWarn = DBG.DebugUtilPref.NORMAL;
    private static DBG.DebugUtilPref m_shouldShowError = DBG.DebugUtilPref.NORMAL;
    private static string[] m_SeverityStrings;
    /// <summary>
    /// Reused by every CreateSplunkLog call and emptied at the start of each call.
    /// </summary>
    private static StringBuilder splunkSB = new StringBuilder();
    private static int m_updateNum;
    private static int m_fixedUpdateNum;
    /// <summary>
    /// Stays null until the first Update or FixedUpdate. String.Format writes a null argument as an
    /// empty string, so early messages carry no stamp.
    /// </summary>
    private static string m_frameStamp;
    /// <summary>
    /// Holds entries from Log until ProcessSplunkBatch sends them as one batch.
    /// </summary>
    private static List<SplunkData> m_splunkBatch = new List<SplunkData>();
    /// <summary>
    /// Keys exist only for INFO, WARN and ERROR. SEVERE is never deferred, so it has no list.
    /// </summary>
    private static Dictionary<LogSeverity, List<string>> m_deferredMessages;
    /// <summary>
    /// The most recent events, trimmed by AddEventHistory and emptied each time an ERROR or SEVERE
    /// entry is built.
    /// </summary>
    private static Queue<string> m_eventHistory = new Queue<string>();

    // Init the static settings here.
    public static void StaticInit()
    {
        // By default a message goes only to the file sink. Console output needs a category setting
        // or a SHOW_ALL preference.
        m_DefaultSetting.ShouldLogToFile = true;
        m_DefaultSetting.ShouldLogToOutput = false;
        m_DefaultSetting.ShouldLogToServer = false;

        m_ShowDeferredSetting.ShouldLogToFile = false;
        m_ShowDeferredSetting.ShouldLogToOutput = true;
        m_ShowDeferredSetting.ShouldLogToServer = false;

        m_SevereSetting.ShouldLogToFile = true;
        m_SevereSetting.ShouldLogToOutput = true;
        m_SevereSetting.ShouldLogToServer = true;
		
        // Every cell starts as the default, so a category never passed to AddLogSetting logs to
        // file only. Calling StaticInit again wipes any earlier AddLogSetting calls.
        m_LogSettings = new DebugLogSettings[(int)Category.NumCategories, (int)LogSeverity.NumSeverities];
		for(int i=0; i<(int)Category.NumCategories; i++)
		{
        	for (int j = 0; j < (int)LogSeverity.NumSeverities; j++)
        	{
            	m_LogSettings[i, j] = m_DefaultSetting;
        	}
		}
        m_SeverityStrings = new string[(int)LogSeverity.NumSeverities];
        // These prefixes are placed at the front of every formatted message by Log.
        m_SeverityStrings[(int)LogSeverity.INFO] = "(I) ";
        m_SeverityStrings[(int)LogSeverity.WARN] = "(W) ";
        m_SeverityStrings[(int)LogSeverity.ERROR] = "(E) ";
        m_SeverityStrings[(int)LogSeverity.SEVERE] = "(S) ";


        m_deferredMessages = new Dictionary<LogSeverity, List<string>>();
        m_deferredMessages[LogSeverity.INFO] = new List<string>();
        m_deferredMessages[LogSeverity.WARN] = new List<string>();
        m_deferredMessages[LogSeverity.ERROR] = new List<string>();
        m_updateNum = 0;
        m_fixedUpdateNum = 0;
    }

    /// <summary>
    /// Bumps the update counter and rebuilds the stamp. For example, after 3 fixed updates and 5
    /// updates the stamp is " [F:3,U:5]".
    /// </summary>
    public static void Update()
    {
        m_updateNum++;
        m_frameStamp = String.Format(" [F:{0},U:{1}]", m_fixedUpdateNum, m_updateNum);
    }

    public static void FixedUpdate()
    {
        m_fixedUpdateNum++;
        m_frameStamp = String.Format(" [F:{0},U:{1}]", m_fixedUpdateNum, m_updateNum);
    }

    /// <summary>
    /// Only acts on the thread named Main.MAIN_THREAD_NAME. It registers LogCallback through both
    /// the threaded and the main-thread registration calls.
    /// </summary>
    public static void RegisterCallback()
    {
        if (System.Threading.Thread.CurrentThread.Name == Main.MAIN_THREAD_NAME)
        {
            Application.RegisterLogCallbackThreaded(LogCallback);
            Application.RegisterLogCallback(LogCallback);
        }
    }

    /// <summary>
    /// Clears only the threaded registration. Log brackets its own output with this call and
    /// RegisterCallback.
    /// </summary>
    public static void UnRegisterCallback()
    {
        if (System.Threading.Thread.CurrentThread.Name == Main.MAIN_THREAD_NAME)
        {
            Application.RegisterLogCallbackThreaded(null);
        }
    }

    /// <summary>
    /// Matches the exact enum name, case-sensitively. An unknown string leaves the preference
    /// unchanged, and a null string throws NullReferenceException. SetShowWarn and SetShowError
    /// follow the same pattern.
    /// </summary>
    public static void SetShowInfo(String show)
    {
        if (show.Equals(DebugUtilPref.NORMAL.ToString()))
        {
            m_shouldShowInfo = DebugUtilPref.NORMAL;
        }
        if (show.Equals(DebugUtilPref.SHOW_ALL.ToString()))
        {
            m_shouldShowInfo = DebugUtilPref.SHOW_ALL;
        }
        if (show.Equals(DebugUtilPref.SHOW_NONE.ToString()))
        {
            m_shouldShowInfo = DebugUtilPref.SHOW_NONE;
        }
    }

    public static void SetShowWarn(String show)
    {
        if (show.Equals(DebugUtilPref.NORMAL.ToString()))
        {
            m_shouldShowWarn = DebugUtilPref.NORMAL;
        }
        if (show.Equals(DebugUtilPref.SHOW_ALL.ToString()))
        {
            m_shouldShowWarn = DebugUtilPref.SHOW_ALL;
        }
        if (show.Equals(DebugUtilPref.SHOW_NONE.ToString()))
        {
            m_shouldShowWarn = DebugUtilPref.SHOW_NONE;
        }
    }

    public static void SetShowError(String show)
    {
        if (show.Equals(DebugUtilPref.NORMAL.ToString()))
        {
            m_shouldShowError = DebugUtilPref.NORMAL;
        }
        if (show.Equals(DebugUtilPref.SHOW_ALL.ToString()))
        {
            m_shouldShowError = DebugUtilPref.SHOW_ALL;
        }
        if (show.Equals(DebugUtilPref.SHOW_NONE.ToString()))
        {
            m_shouldShowError = DebugUtilPref.SHOW_NONE;
        }
    }

    /// <summary>
    /// Counts only INFO and WARN. Deferred errors are reported separately by HasDeferredErrors.
    /// </summary>
    public static bool HasDeferredMessages()
    {
        int count = m_deferredMessages[LogSeverity.INFO].Count + m_deferredMessages[LogSeverity.WARN].Count;
        return count > 0;
    }

    public static bool HasDeferredErrors()
    {
        return m_deferredMessages[LogSeverity.ERROR].Count > 0;
    }

    /// <summary>
    /// Replays every deferred message through the Deferred category, whose setting prints to the
    /// console only. The stored strings already carry their prefix and stamp, so they bypass Log's
    /// formatting.
    /// </summary>
    public static void DumpDeferredMessages()
    {
        DebugUtilPref prevInfoPref = m_shouldShowInfo;
        DebugUtilPref prevWarnPref = m_shouldShowWarn;
        DebugUtilPref prevErrorPref = m_shouldShowError;
        // Forces SHOW_ALL so that LogInternal prints the replayed messages instead of deferring
        // them again. The earlier preferences are restored below.
        m_shouldShowInfo = DebugUtilPref.SHOW_ALL;
        m_shouldShowWarn = DebugUtilPref.SHOW_ALL;
        m_shouldShowError = DebugUtilPref.SHOW_ALL;
        for (LogSeverity i = DBG.LogSeverity.INFO; i <= LogSeverity.ERROR; ++i)
        {
            if (m_deferredMessages.ContainsKey(i))
            {
                foreach (string msg in m_deferredMessages[i])
                {
                    LogPreFormatted(msg, i, Category.Deferred);
                }
                // Each list is replaced after its replay, so a message is dumped once. INFO
                // messages still print nothing in a ship build.
                m_deferredMessages[i] = new List<string>();
            }
        }
        m_shouldShowInfo = prevInfoPref;
        m_shouldShowWarn = prevWarnPref;
        m_shouldShowError = prevErrorPref;
    }

    /// <summary>
    /// Acts only in the iOS player. It passes the current stack trace, followed by the message, to
    /// the native breakpoint function.
    /// </summary>
    public static void NativeBreakpoint(string msg)
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            string stackTrace = UnityEngine.StackTraceUtility.ExtractStackTrace();
            stackTrace = stackTrace + "\n" + msg;

            CALLALIONative_Breakpoint(stackTrace);
        }
    }


	/// <summary>
	/// Fills one category's row: INFO from Infosettings, WARN from Warnsettings, and both ERROR and
	/// SEVERE from Errorsettings.
	/// </summary>
	public static void AddLogSetting(Category category, DebugLogSettings Infosettings, DebugLogSettings Warnsettings, DebugLogSettings Errorsettings)
    {
        DebugLogSettings settingsToUse = Infosettings;
        for (LogSeverity i = LogSeverity.INFO; i < LogSeverity.NumSeverities; ++i)
        {
            switch (i)
            {
            case LogSeverity.INFO:
                    settingsToUse = Infosettings;
                    break;
            case LogSeverity.WARN:
                    settingsToUse = Warnsettings;
                    break;
                case LogSeverity.ERROR:
                case LogSeverity.SEVERE:
                    settingsToUse = Errorsettings;
                    if (Application.isEditor) {
                        // settingsToUse is a struct copy, so forcing console output in the editor
                        // leaves the caller's Errorsettings unchanged.
                        settingsToUse.ShouldLogToOutput = true;
                    }
                    break;
            }
			m_LogSettings[(int)category,(int)i]= settingsToUse;
		}
    }

    public static void SetServerLogger(LoggerFunction function)
    {
        m_ServerLogger = function;
    }

    public static void SetFileLogger(LoggerFunction function)
    {
        m_FileLogger = function;
    }

    public static void SetErrorDisplay(LoggerFunction function)
    {
        m_ErrorDisplay = function;
    }
    public static void SetSevereDisplay(LoggerFunction function)
    {
        m_SevereDisplay = function;
    }

    /// <summary>
    /// Only exceptions are forwarded, with their stack trace. Every other log type is ignored.
    /// </summary>
    public static void LogCallback(string logString, string stackTrace, LogType logtype)
    {
        if (logtype == LogType.Exception)
        {
            Util.OnUnhandledException(stackTrace);
        }
    }

    /// <summary>
    /// These overloads default to INFO severity and the Main category.
    /// </summary>
    public static void Log(string message) { Log(message, LogSeverity.INFO, Category.Main); }
    public static void Log(string message, LogSeverity severity) { Log(message, severity, Category.Main); }

    /// <summary>
    /// Bypasses the settings table and the severity prefix. The frame stamp comes before the
    /// message here, and the call does nothing while no file logger is set.
    /// </summary>
    public static void LogToFile(string message)
    {
        if (m_FileLogger != null)
        {
            m_FileLogger(String.Format("{0}{1}", m_frameStamp, message));
        }
    }

    /// <summary>
    /// Formats the message as prefix, message, stamp; for example "(W) low memory [F:3,U:5]". It
    /// may queue a SplunkData entry and then hands the message to LogInternal.
    /// </summary>
    public static void Log(string message, LogSeverity severity, Category cat)
    {
        UnRegisterCallback();

        string output = String.Format("{0}{1}{2}", m_SeverityStrings[(int)severity], message, m_frameStamp);
        // In automation mode an ERROR or SEVERE message is logged and passed to AutomationMaster.
        // The callback is restored before the exception is thrown, so the caller does not continue
        // and no SplunkData entry is queued.
        if (AutomationMaster.IsAutomationMode)
        {            
            if (severity == LogSeverity.SEVERE || severity == LogSeverity.ERROR)
            {
                LogInternal(cat, output, severity);          
                AutomationMaster.LogLine(message, severity);
                RegisterCallback();
				throw new Exception(message);
            }
        }

        // Only WARN, ERROR and SEVERE messages are queued. The Temp category and calls from other
        // threads are skipped.
        if ((severity != LogSeverity.INFO) && (cat != Category.Temp) && (System.Threading.Thread.CurrentThread.Name == Main.MAIN_THREAD_NAME))
        {
            m_splunkBatch.Add(CreateSplunkLog(message, severity, cat));
        }
        LogInternal(cat, output, severity);

        RegisterCallback();
    }

    /// <summary>
    /// Sends the whole batch in one call and empties it. It does nothing when the batch is empty.
    /// </summary>
    public static void ProcessSplunkBatch()
    {
        if (m_splunkBatch.Count > 0)
        {
            Util.SplunkLog(m_splunkBatch);
            m_splunkBatch.Clear();
        }
    }


    /// <summary>
    /// Builds one line of space-separated key="value" pairs. Player fields are added only when
    /// Main's instance and its player exist, nation only when pm exists, and build fields only when
    /// buildVersion exists. Device, platform, severity, category, message and a full stack trace
    /// are always added.
    /// </summary>
    public static SplunkData CreateSplunkLog(string message, LogSeverity severity, Category cat)
    {

        // Length is zeroed first because setting Capacity below the current Length throws
        // ArgumentOutOfRangeException.
        splunkSB.Length = 0;
        splunkSB.Capacity = 0;

        if (Main.GetInstance() != null)
        {
            if (Main.GetInstance().player != null)
            {
                splunkSB.Append("playerId=\"");
                splunkSB.Append(Main.GetInstance().player.id.id.ToString());
                splunkSB.Append("\" ");
                splunkSB.Append("playerName=\"");
                splunkSB.Append(Main.GetInstance().player.id.name);      
                splunkSB.Append("\" ");
                if (Main.GetInstance().pm!=null)
                {
                    splunkSB.Append ("nation=\"");                  
                    splunkSB.Append (Main.GetInstance().pm.GetNation().ToString());
                    splunkSB.Append("\" ");
                }
            }
            splunkSB.Append("mobileDebug=\"");            
            splunkSB.Append(Main.GetInstance().mobileDebug.ToString());
            splunkSB.Append("\" ");
            if (Main.GetInstance().buildVersion != null)
            {
                splunkSB.Append("buildBranch=\"");
                splunkSB.Append(Main.GetInstance().buildVersion.Branch.ToString());
                splunkSB.Append("\" ");
                splunkSB.Append("buildVersion=\"");
                splunkSB.Append(Main.GetInstance().buildVersion.MasterVersionString);
                splunkSB.Append("\" ");
            }
        }
        splunkSB.Append("dataVer=\"");
        splunkSB.Append(SaveDataUtil.NEW_DEV_SAVE_VERSION);    
        splunkSB.Append("\" ");
        splunkSB.Append("deviceName=\"");
        splunkSB.Append(SystemInfo.deviceName.ToString());        
        splunkSB.Append("\" ");
        splunkSB.Append("deviceModel=\"");        
        splunkSB.Append(SystemInfo.deviceModel.ToString());
        splunkSB.Append("\" ");
        splunkSB.Append("platform=\"");        
        splunkSB.Append(Application.platform.ToString());
        splunkSB.Append("\" ");
        splunkSB.Append("severity=\"");        
        splunkSB.Append(severity.ToString());
        splunkSB.Append("\" ");
        splunkSB.Append("cat=\"");        
        splunkSB.Append(cat.ToString());
        splunkSB.Append("\" ");
        splunkSB.Append("message=\"");
        splunkSB.Append(message);
        splunkSB.Append("\" ");
        splunkSB.Append("stacktrace=\"");        
        splunkSB.Append(new System.Diagnostics.StackTrace(true).ToString());
        
        splunkSB.Append("\" ");
        // Dequeues the whole event history into this entry, one event per line, so the next error
        // entry starts with an empty history.
        if (severity == LogSeverity.SEVERE || severity == LogSeverity.ERROR)
        {
            splunkSB.Append("eventHistory=\"");
            while(m_eventHistory.Count > 0)
            {
                splunkSB.Append("\n");
                string evt = m_eventHistory.Dequeue();
                splunkSB.Append(evt);
            }
            splunkSB.Append("\" ");
        }
        SplunkData entry = new SplunkData();
        entry.log = splunkSB.ToString();
        entry.timestamp = DateTime.Now;

        return entry;
    }

    /// <summary>
    /// Writes an already formatted string without adding a prefix or stamp, with the same callback
    /// bracketing as Log.
    /// </summary>
    private static void LogPreFormatted(string message, LogSeverity severity, Category category)
    {
        UnRegisterCallback();
        LogInternal(category, message, severity);
        RegisterCallback();
    }

    [DllImport("__Internal")]
    private static extern void CALLALIONative_Breakpoint(string debugmsg);

    /// <summary>
    /// Picks the settings in this order: SEVERE first, then the Deferred category, then the table.
    /// For example, a WARN message in Deferred uses m_ShowDeferredSetting.
    /// </summary>
    public static void LogInternal(Category category, string output, LogSeverity severity)
    {
        DebugLogSettings settings;
        if (severity == LogSeverity.SEVERE){
            settings = m_SevereSetting;
        }
        else if (category == Category.Deferred)
        {
            settings = m_ShowDeferredSetting;
        }
        else
        {
            settings = m_LogSettings[(int) category, (int) severity];
        }

        // && binds tighter than ||, so ERROR always enters this branch. An INFO message under
        // default settings and NORMAL preferences skips the console but still reaches the file
        // sink below.
        if (settings.ShouldLogToOutput ||
            severity == LogSeverity.ERROR ||
            severity == LogSeverity.INFO && m_shouldShowInfo == DebugUtilPref.SHOW_ALL ||
            severity == LogSeverity.WARN && m_shouldShowWarn == DebugUtilPref.SHOW_ALL ||
            severity == LogSeverity.ERROR && m_shouldShowError == DebugUtilPref.SHOW_ALL)
        {
            switch (severity)
            {
                case LogSeverity.INFO:
                    // In a ship build an INFO message is neither printed nor deferred.
                    if(!GlobalVars.isShipBuild) {
                        // SHOW_NONE stores the formatted output for a later DumpDeferredMessages
                        // instead of printing it.
                        if (m_shouldShowInfo == DebugUtilPref.SHOW_NONE)
                        {
                            m_deferredMessages[LogSeverity.INFO].Add(output);
                        }
                        else
                        {
                            Debug.Log(output);
                        }
                    }
                    break;
                case LogSeverity.WARN:
                    if (m_shouldShowWarn == DebugUtilPref.SHOW_NONE)
                    {
                        m_deferredMessages[LogSeverity.WARN].Add(output);
                    }
                    else
                    {
                        Debug.LogWarning(output);
                    }
                    break;
                case LogSeverity.ERROR:
                    if (m_shouldShowError == DebugUtilPref.SHOW_NONE)
                    {
                        m_deferredMessages[LogSeverity.ERROR].Add(output);
                    }
                    else
                    {
                        Debug.LogError(output);
                        // The error display callback only runs outside ship builds and only when
                        // the error is printed, not when it is deferred.
                        if(m_ErrorDisplay != null && !GlobalVars.isShipBuild)
                        {
                            m_ErrorDisplay(output);
                        }
                    }
                    break;
                case LogSeverity.SEVERE:				
					// SEVERE ignores the show preferences and always prints as an error.
					Debug.LogError(output);
					
                    break;
            }
        }
        // File and server output do not depend on the console branch, so a deferred message still
        // reaches the file sink when the settings allow it.
        if(settings.ShouldLogToFile && m_FileLogger != null) {
            m_FileLogger(output);
        } 
        if(settings.ShouldLogToServer && m_ServerLogger != null) {
            m_ServerLogger(output);
        }
    }

    /// <summary>
    /// Trims while the queue holds more than 20 entries, so it holds at most 21 after the enqueue.
    /// Each entry is prefixed with the current time in the culture's long time pattern.
    /// </summary>
    public static void AddEventHistory(string str)
    {
        while(m_eventHistory.Count > 20)
        {
          m_eventHistory.Dequeue();
        }
        m_eventHistory.Enqueue("(" + DateTime.Now.ToString("T") + ") " + str);
    }

    public static void Break()
    {
        Debug.Break();
    }

    /// <summary>
    /// On a false condition, logs an ERROR naming the calling frame. Frame 1 is Assert's caller. In
    /// automation mode this ends in an exception thrown from Log.
    /// </summary>
    public static void Assert(bool condition, string info="")
    {
        if (!condition)
        {
          string callingFunc = string.Empty;
          StackTrace stackTrace = new StackTrace(true);
          if (stackTrace.FrameCount >= 2)
          {
            StackFrame frame = stackTrace.GetFrame(1);
            callingFunc = " at " + frame.ToString();
          }

          DBG.Log("Assert fail: " + info + callingFunc + ".\n", DBG.LogSeverity.ERROR);
        }
    }
}
