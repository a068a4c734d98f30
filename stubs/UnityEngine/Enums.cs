// Stand-ins for the engine's enums and constant classes that src and the stand-ins name (platform, language,
// reachability, device, log, key, hide flags, sleep timeout, texture format, touch phase, keyboard type).
namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0, OSXPlayer = 1, OSXWebPlayer = 3, OSXDashboardPlayer = 4, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13
	}

	public enum SystemLanguage { Chinese, English, French, German, Japanese, Korean, Portuguese, Russian, Spanish }

	public enum NetworkReachability { ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

	public enum DeviceType { Desktop = 3 }

	public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

	public enum KeyCode { Escape = 27 }

	[System.Flags]
	public enum HideFlags { HideAndDontSave = 13 }

	public sealed class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public enum TextureFormat
	{
		Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, RGBA4444 = 13,
		PVRTC_RGB2 = 30, PVRTC_RGBA2 = 31, PVRTC_RGB4 = 32, PVRTC_RGBA4 = 33, ETC_RGB4 = 34, ATC_RGB4 = 35, ATC_RGBA8 = 36
	}

	public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

	public enum TouchScreenKeyboardType { Default = 0 }
}
