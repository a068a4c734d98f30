// Stand-in for the engine's Screen (a fixed 1024x768 window of 96 dpi, the sleep setting as a plain value) and QualitySettings.
namespace UnityEngine
{
	public static class Screen
	{
		public static int width { get { return 1024; } }
		public static int height { get { return 768; } }
		public static float dpi { get { return 96f; } }
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
	}

	public static class QualitySettings
	{
		public static int vSyncCount { get; set; }
	}
}
