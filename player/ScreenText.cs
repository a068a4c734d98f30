// What the screen would show, as text: the windows open on the UI, with their labels, buttons and text fields,
// and the world's objects that are drawn, with their places on the screen.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public static class ScreenText
{
	public static string Describe()
	{
		StringBuilder s = new StringBuilder();
		s.AppendLine(string.Format(CultureInfo.InvariantCulture, "screen {0}x{1} at {2:0.0}s", Screen.width, Screen.height, Time.realtimeSinceStartup));
		foreach (GameObject window in Windows())
		{
			s.AppendLine("window " + window.name);
			Describe(window.transform, s);
		}
		Camera camera = Camera.main;
		if (camera == null) return s.ToString();
		s.AppendLine("world");
		foreach (GameObject go in Drawn())
		{
			Vector3 p = camera.WorldToScreenPoint(go.transform.position);
			bool seen = p.x >= 0f && p.y >= 0f && p.x < Screen.width && p.y < Screen.height;
			s.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0} at {1:0} {2:0}{3}", go.name, p.x, p.y, seen ? "" : " (off screen)"));
		}
		return s.ToString().TrimEnd();
	}

	// The UI's windows: the active objects under a UI root, and active root objects that hold widgets.
	static List<GameObject> Windows()
	{
		List<GameObject> r = new List<GameObject>();
		foreach (Object o in Object.FindObjectsOfType(typeof(UIRoot)))
			foreach (Transform t in ((UIRoot)o).transform)
				if (t.gameObject.activeSelf && t.GetComponent<Camera>() == null) r.Add(t.gameObject);
		foreach (Object o in Object.FindObjectsOfType(typeof(UIWidget)))
		{
			GameObject root = ((UIWidget)o).transform.root.gameObject;
			if (root.GetComponent<UIRoot>() == null && !r.Contains(root)) r.Add(root);
		}
		return r;
	}

	static void Describe(Transform t, StringBuilder s)
	{
		if (!t.gameObject.activeInHierarchy) return;
		string path = PathOf(t.gameObject);
		UILabel label = t.GetComponent<UILabel>();
		if (label != null && label.enabled && label.text.Length > 0)
			s.AppendLine("  label " + path + " \"" + label.text.Replace("\n", "\\n") + "\"");
		UIInput input = t.GetComponent<UIInput>();
		if (input != null) s.AppendLine("  input " + path + " \"" + input.value + "\"");
		else if (IsButton(t.gameObject)) s.AppendLine("  button " + path);
		foreach (Transform child in t) Describe(child, s);
	}

	// An object that takes a touch and does something with it.
	static bool IsButton(GameObject go)
	{
		Collider c = go.GetComponent<Collider>();
		if (c == null || !c.enabled) return false;
		foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
		{
			if (!mb.enabled) continue;
			System.Type type = mb.GetType();
			if (type.GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null) return true;
			if (type.GetMethod("OnPress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null) return true;
		}
		return false;
	}

	// The world's sprites: each drawn object under no UI, named as the game named it.
	static List<GameObject> Drawn()
	{
		List<GameObject> r = new List<GameObject>();
		foreach (Object o in Object.FindObjectsOfType(typeof(tk2dBaseSprite)))
		{
			GameObject go = ((Component)o).gameObject;
			Transform top = go.transform;
			while (top.parent != null && top.parent.GetComponent<tk2dBaseSprite>() == null && top.parent.parent != null) top = top.parent;
			if (top.root.GetComponent<UIRoot>() != null || r.Contains(top.gameObject)) continue;
			r.Add(top.gameObject);
		}
		return r;
	}

	// The names from the window down, as click and type take them.
	public static string PathOf(GameObject go)
	{
		string path = go.name;
		for (Transform t = go.transform.parent; t != null && t.GetComponent<UIRoot>() == null; t = t.parent) path = t.name + "/" + path;
		return path;
	}

	public static List<GameObject> Match(string path)
	{
		List<GameObject> r = new List<GameObject>();
		foreach (Object o in Object.FindObjectsOfType(typeof(Transform)))
		{
			GameObject go = ((Transform)o).gameObject;
			string full = "/" + PathOf(go);
			if (full.EndsWith("/" + path.TrimStart('/'))) r.Add(go);
		}
		return r;
	}
}
