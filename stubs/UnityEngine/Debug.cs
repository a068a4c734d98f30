// Stand-in for the engine's Debug and StackTraceUtility: log lines to the console (warnings and errors to stderr) and to the
// callbacks registered with Application.RegisterLogCallback(Threaded).
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) { Write(LogType.Log, message, null); }
		public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
		public static void LogError(object message) { Write(LogType.Error, message, null); }
		public static void LogException(Exception exception)
		{
			Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
		}
		/// <summary>
		/// Does nothing here; in the Unity editor it pauses play mode.
		/// </summary>
		public static void Break() { }

		static readonly object s_Lock = new object();
		static void Write(LogType type, object message, string stackTrace)
		{
			string text = message == null ? "Null" : message.ToString();
			lock (s_Lock)
			{
				if (type == LogType.Log) Console.Out.WriteLine(text);
				else Console.Error.WriteLine(type + ": " + text + (type == LogType.Exception ? "\n" + stackTrace : ""));
			}
			if (stackTrace == null) stackTrace = StackTraceUtility.ExtractStackTrace();
			Application.LogCallback threaded = Application.s_LogCallbackThreaded, main = Application.s_LogCallback;
			if (threaded != null) threaded(text, stackTrace, type);
			if (main != null && Environment.CurrentManagedThreadId == Application.s_MainThread) main(text, stackTrace, type);
		}
	}

	public static class StackTraceUtility
	{
		public static string ExtractStackTrace() { return new System.Diagnostics.StackTrace(1, true).ToString(); }
	}
}
