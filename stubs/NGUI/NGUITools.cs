// Stand-in for the UI toolkit's NGUITools and NGUIMath helpers: adding, activating and destroying the engine
// stand-in's objects, and the bounds of the widgets under a transform.
using UnityEngine;

public static class NGUITools
{
	// A copy of the prefab under the parent, at the parent's origin with unit scale and the parent's layer.
	public static GameObject AddChild(this GameObject parent, GameObject prefab)
	{
		GameObject go = Object.Instantiate(prefab) as GameObject;
		if (go != null && parent != null) AddExistingChild(parent, go);
		return go;
	}

	// Puts an existing object under the parent as AddChild does with a new copy.
	public static void AddExistingChild(GameObject parent, GameObject child)
	{
		Transform t = child.transform;
		t.parent = parent.transform;
		t.localPosition = Vector3.zero;
		t.localRotation = Quaternion.identity;
		t.localScale = Vector3.one;
		child.layer = parent.layer;
	}

	public static void SetActive(GameObject go, bool state)
	{
		if (go != null) go.SetActive(state);
	}

	public static bool GetActive(GameObject go) { return go != null && go.activeInHierarchy; }

	// Takes an object out of its parent at once (so layouts stop counting it) and destroys it at the end of the frame.
	public static void Destroy(Object obj)
	{
		if (obj == null) return;
		GameObject go = obj as GameObject;
		if (go != null) go.transform.parent = null;
		Object.Destroy(obj);
	}

	public static void DestroyImmediate(Object obj)
	{
		if (obj != null) Object.DestroyImmediate(obj);
	}

	public static T FindInParents<T>(GameObject go) where T : Component
	{
		for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
		{
			T c = t.GetComponent<T>();
			if (c != null) return c;
		}
		return null;
	}
}

public static class NGUIMath
{
	// World-space bounds of the active widgets under the transform.
	public static Bounds CalculateAbsoluteWidgetBounds(Transform trans)
	{
		Bounds b;
		WidgetBounds(null, trans, true, out b);
		return b;
	}

	// Bounds of the content's active widgets (and its children's when asked) in relativeTo's space (world when null);
	// false when there is none.
	internal static bool WidgetBounds(Transform relativeTo, Transform content, bool children, out Bounds b)
	{
		b = new Bounds(Vector3.zero, Vector3.zero);
		bool any = false;
		UIWidget[] ws = children ? content.GetComponentsInChildren<UIWidget>() : content.GetComponents<UIWidget>();
		foreach (UIWidget w in ws)
		{
			if (!w.enabled || !w.gameObject.activeInHierarchy) continue;
			float x = w.width * 0.5f, y = w.height * 0.5f;
			for (int i = 0; i < 4; i++)
			{
				Vector3 p = w.transform.TransformPoint(new Vector3((i & 1) == 0 ? -x : x, (i & 2) == 0 ? -y : y, 0f));
				if (relativeTo != null) p = relativeTo.InverseTransformPoint(p);
				if (any) b.Encapsulate(p); else { b = new Bounds(p, Vector3.zero); any = true; }
			}
		}
		return any;
	}
}
