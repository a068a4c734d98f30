// Stand-ins for the engine's Touch (one finger's state, filled in by a host through Input.touches) and
// TouchScreenKeyboard (no on-screen keyboard: it opens, keeps its text, and is never done unless a host closes it).
namespace UnityEngine
{
	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public int tapCount { get; set; }
		public TouchPhase phase { get; set; }
	}

	public sealed class TouchScreenKeyboard
	{
		TouchScreenKeyboard(string text) { this.text = text; active = true; }

		public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection)
		{
			return shown = new TouchScreenKeyboard(text ?? "");
		}

		// For a host: the keyboard opened last, while it is open.
		public static TouchScreenKeyboard shown { get { return s_Shown != null && s_Shown.active ? s_Shown : null; } private set { s_Shown = value; } }
		static TouchScreenKeyboard s_Shown;

		public string text { get; set; }
		public bool active { get; set; }
		public bool done { get; private set; }
		public bool wasCanceled { get; private set; }
		// For a host standing in for the user: finish (or cancel) the input.
		public void Close(bool canceled) { done = !canceled; wasCanceled = canceled; active = false; }
	}
}
