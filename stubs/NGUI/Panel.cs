// Stand-in for the UI toolkit's panel, root, anchor, camera and follow-target components: clipping region and
// alpha, the root's pixel scale, the UI camera and the event entry point a host uses; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class UIPanel : UIRect
{
	[SerializeField] float mAlpha = 1f;
	public int depth;
	public Vector2 clipOffset;
	// Centre (x, y) and size (z, w) of the clipped area in the panel's space; a zero size means no clipping.
	public Vector4 baseClipRegion;

	public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }

	internal bool clipped { get { return baseClipRegion.z > 0f && baseClipRegion.w > 0f; } }

	// The visible area in the panel's space: the base region moved by the clip offset.
	internal Bounds clipBounds
	{
		get { return new Bounds(new Vector3(baseClipRegion.x + clipOffset.x, baseClipRegion.y + clipOffset.y, 0f), new Vector3(baseClipRegion.z, baseClipRegion.w, 0f)); }
	}

	public bool IsVisible(UIWidget w)
	{
		if (w == null || !w.enabled || !w.gameObject.activeInHierarchy || w.alpha <= 0f) return false;
		if (!clipped) return true;
		Bounds wb, cb = clipBounds;
		if (!NGUIMath.WidgetBounds(transform, w.transform, false, out wb)) return false;
		return wb.min.x < cb.max.x && wb.max.x > cb.min.x && wb.min.y < cb.max.y && wb.max.y > cb.min.y;
	}
}

public class UIRoot : MonoBehaviour
{
	// The height of the screen in UI units.
	public int manualHeight = 720;

	public float pixelSizeAdjustment { get { return Screen.height > 0 ? (float)manualHeight / Screen.height : 1f; } }
}

// Places its object against a side of the screen in the toolkit; here the layout is fixed by the scene, so it only
// exists to be found and switched off.
public class UIAnchor : MonoBehaviour { }

public class UICamera : MonoBehaviour
{
	static readonly List<UICamera> s_Cameras = new List<UICamera>();

	void OnEnable() { s_Cameras.Add(this); }
	void OnDisable() { s_Cameras.Remove(this); }

	// The camera of the first enabled UI camera.
	public static Camera mainCamera
	{
		get
		{
			foreach (UICamera c in s_Cameras)
			{
				Camera cam = c != null ? c.GetComponent<Camera>() : null;
				if (cam != null) return cam;
			}
			return null;
		}
	}

	// The camera's ray passes through an object whose widget, or else the nearest rect above it, is not visible (final
	// alpha 0): such an object takes no touch. A host asks this before it sends a touch.
	public static bool IsVisible(GameObject go)
	{
		UIRect r = NGUITools.FindInParents<UIRect>(go);
		return r == null || r.finalAlpha > 0f;
	}

	// Sends a touch event to an object as the camera does for the object under the finger: OnClick(), OnPress(bool),
	// OnSelect(bool), OnDrag(Vector2). A host or a test calls this.
	public static void Notify(GameObject go, string funcName, object obj)
	{
		if (go != null && go.activeInHierarchy) go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
	}
}

// Keeps its object over the target: each frame it takes the target's x and y and keeps its own depth.
public class UIFollowTarget : MonoBehaviour
{
	public Transform target;

	void LateUpdate()
	{
		if (target == null) return;
		Vector3 p = target.position;
		transform.position = new Vector3(p.x, p.y, transform.position.z);
	}
}
