// Stand-ins for the engine's immediate-mode GUI and GUILayout: nothing is drawn; a button returns true only when a
// host presses it through GUI.hostPress (given the button's text).
using System;

namespace UnityEngine
{
	public static class GUI
	{
		public delegate void WindowFunction(int id);

		// Set by a host standing in for the user: answers whether the button with this text is pressed now.
		public static Predicate<string> hostPress;

		internal static bool Pressed(string text) { return hostPress != null && hostPress(text); }

		public static void Label(Rect position, string text) { }
		public static bool Button(Rect position, string text) { return Pressed(text); }
		// The window's contents run at once, as they do within the engine's OnGUI pass.
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
		{
			if (func != null) func(id);
			return clientRect;
		}
	}

	public static class GUILayout
	{
		public static bool Button(string text) { return GUI.Pressed(text); }
	}
}
