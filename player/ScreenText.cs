// What the screen would show, as text: the windows open on the UI, with their labels, buttons and text fields,
// and the world's objects that are drawn, with their places on the screen and the labels and buttons over them.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

public static class ScreenText
{
	public static string Describe()
	{
		StringBuilder s = new StringBuilder();
		s.AppendLine(string.Format(CultureInfo.InvariantCulture, "screen {0}x{1} at {2:0.0}s", Screen.width, Screen.height, Time.realtimeSinceStartup));
		foreach (Object o in Object.FindObjectsOfType(typeof(UIRoot)))
			foreach (Transform window in ((UIRoot)o).transform)
				if (window.gameObject.activeSelf && Shows(window))
				{
					s.AppendLine("window " + window.name);
					Describe(window, s);
				}
		if (EtceteraAndroid.shownAlert != null) s.AppendLine("alert \"" + string.Join("\" \"", EtceteraAndroid.shownAlert) + "\"");
		if (TouchScreenKeyboard.shown != null) s.AppendLine("keyboard \"" + TouchScreenKeyboard.shown.text + "\"");
		Camera camera = Camera.main;
		if (camera == null) return s.ToString().TrimEnd();
		s.AppendLine("world");
		foreach (Object o in Object.FindObjectsOfType(typeof(Transform)))
		{
			Transform t = (Transform)o;
			Renderer drawn = t.parent == null && t.GetComponent<UIRoot>() == null ? t.GetComponentInChildren<Renderer>() : null;
			if (drawn == null) continue;
			Vector3 p = camera.WorldToScreenPoint(drawn.transform.position);
			bool seen = p.x >= 0f && p.y >= 0f && p.x < Screen.width && p.y < Screen.height;
			s.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0} at {1:0} {2:0}{3}", Name(t.gameObject), p.x, p.y, seen ? "" : " (off screen)"));
			Describe(t, s);
		}
		return s.ToString().TrimEnd();
	}

	// A window shows when something in it is drawn or takes a touch.
	static bool Shows(Transform window)
	{
		foreach (UIWidget w in window.GetComponentsInChildren<UIWidget>())
			if (w.enabled && w.alpha > 0f) return true;
		foreach (Collider c in window.GetComponentsInChildren<Collider>())
			if (c.enabled) return true;
		return false;
	}

	static void Describe(Transform t, StringBuilder s)
	{
		if (!t.gameObject.activeInHierarchy) return;
		UILabel label = t.GetComponent<UILabel>();
		if (label != null && label.enabled && label.text.Length > 0)
			s.AppendLine("    label " + Name(t.gameObject) + " \"" + label.text.Replace("\n", "\\n") + "\"");
		UIInput input = t.GetComponent<UIInput>();
		if (input != null) s.AppendLine("    input " + Name(t.gameObject) + " \"" + input.value + "\"");
		else if (IsButton(t.gameObject)) s.AppendLine("    button " + Name(t.gameObject));
		foreach (Transform child in t) Describe(child, s);
	}

	// A visible object that takes a touch and does something with it.
	static bool IsButton(GameObject go)
	{
		Collider c = go.GetComponent<Collider>();
		if (c == null || !c.enabled || !UICamera.IsVisible(go)) return false;
		foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
		{
			const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			if (mb.enabled && (mb.GetType().GetMethod("OnClick", any) != null || mb.GetType().GetMethod("OnPress", any) != null)) return true;
		}
		return false;
	}

	// The names from the window (or the world object) down, as click and type take them.
	public static string PathOf(GameObject go)
	{
		string path = go.name;
		for (Transform t = go.transform.parent; t != null && t.GetComponent<UIRoot>() == null; t = t.parent) path = t.name + "/" + path;
		return path;
	}

	// The path, with "#N" when N-1 active objects before it have the same path.
	static string Name(GameObject go)
	{
		string path = PathOf(go);
		List<GameObject> same = Match(path);
		return same.Count > 1 ? path + "#" + (same.IndexOf(go) + 1) : path;
	}

	// The active objects whose paths end with the given names ("PATH#N": the Nth of them).
	public static List<GameObject> Match(string path)
	{
		int n = 0, hash = path.LastIndexOf('#');
		if (hash > 0 && int.TryParse(path.Substring(hash + 1), out n)) path = path.Substring(0, hash);
		List<GameObject> r = new List<GameObject>();
		foreach (Object o in Object.FindObjectsOfType(typeof(Transform)))
		{
			GameObject go = ((Transform)o).gameObject;
			if (("/" + PathOf(go)).EndsWith("/" + path.TrimStart('/'))) r.Add(go);
		}
		if (n > 0) r = n <= r.Count ? r.GetRange(n - 1, 1) : new List<GameObject>();
		return r;
	}
}
