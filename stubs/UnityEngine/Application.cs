// Stand-in for the engine's Application: a desktop player whose folders come from environment variables
// (GAME_DATA_PATH, GAME_PERSISTENT_PATH; defaults Data/ and Persistent/ under the working directory), Quit, log callbacks.
using System;
using System.IO;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		internal static LogCallback s_LogCallback, s_LogCallbackThreaded;
		internal static readonly int s_MainThread = Environment.CurrentManagedThreadId;

		static string Folder(string variable, string fallback)
		{
			string p = Environment.GetEnvironmentVariable(variable);
			if (string.IsNullOrEmpty(p)) p = Path.Combine(Directory.GetCurrentDirectory(), fallback);
			p = Path.GetFullPath(p).Replace('\\', '/').TrimEnd('/');
			Directory.CreateDirectory(p);
			return p;
		}

		public static string dataPath { get { return Folder("GAME_DATA_PATH", "Data"); } }
		public static string persistentDataPath { get { return Folder("GAME_PERSISTENT_PATH", "Persistent"); } }
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static bool isEditor { get { return false; } }
		public static bool isPlaying { get { return true; } }
		public static bool runInBackground { get; set; }
		public static int targetFrameRate { get; set; } = -1;
		public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
		public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }

		// The stand-in opens no browser; it only reports the request.
		public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }
		public static void Quit() { Engine.s_QuitRequested = true; }
		public static void RegisterLogCallback(LogCallback handler) { s_LogCallback = handler; }
		public static void RegisterLogCallbackThreaded(LogCallback handler) { s_LogCallbackThreaded = handler; }

		// No scenes are stored: loading a level destroys every root object not kept by DontDestroyOnLoad.
		public static void LoadLevel(string name)
		{
			foreach (GameObject go in Engine.s_GameObjects.ToArray())
				if (!go.m_Destroyed && go.transform.m_Parent == null && !go.m_DontDestroyOnLoad) Object.Destroy(go);
		}
	}
}
