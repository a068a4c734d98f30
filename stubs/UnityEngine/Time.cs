// Stand-in for the engine's Time: the clock the frame loop in Engine.cs advances (simulated, not the wall clock).
namespace UnityEngine
{
	public static class Time
	{
		internal static float s_Time, s_FixedTime, s_DeltaTime, s_Realtime;
		internal static int s_FrameCount;
		internal static bool s_InFixedStep;

		public static float time { get { return s_InFixedStep ? s_FixedTime : s_Time; } }
		public static float deltaTime { get { return s_InFixedStep ? fixedDeltaTime : s_DeltaTime; } }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float timeScale { get; set; } = 1f;
		public static float maximumDeltaTime { get; set; } = 1f / 3f;
		public static int frameCount { get { return s_FrameCount; } }
		public static float realtimeSinceStartup { get { return s_Realtime; } }
	}
}
