// Stand-in for the engine's Input: no device; touches, keys and the mouse position are empty unless a host
// sets them (touches and mousePosition persist, a key set with PressKey is down for the next frame only).
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Input
	{
		static readonly HashSet<KeyCode> s_Pressed = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>();
		public static Touch[] touches { get; set; } = new Touch[0];
		public static int touchCount { get { return touches.Length; } }
		public static Touch GetTouch(int index) { return touches[index]; }
		public static Vector3 mousePosition { get; set; }
		public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
		public static void PressKey(KeyCode key) { s_Pressed.Add(key); }
		// Called by Engine at the start of each frame.
		internal static void NextFrame() { s_Down.Clear(); s_Down.UnionWith(s_Pressed); s_Pressed.Clear(); }
	}
}
