// Stand-in for the UI toolkit's UIGrid and UITable (lay out the active children in rows and columns on Reposition,
// sorted as asked) and UIScrollView (drag, momentum, clip offset and the locally added infinite-scroll events).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

static class LayoutUtil
{
	// The children in hierarchy order, the inactive ones left out when asked, sorted stably.
	internal static List<Transform> Children(Transform parent, bool hideInactive, Comparison<Transform> sort)
	{
		List<Transform> list = new List<Transform>();
		for (int i = 0; i < parent.childCount; i++)
		{
			Transform t = parent.GetChild(i);
			if (!hideInactive || t.gameObject.activeSelf) list.Add(t);
		}
		return sort == null ? list : list.OrderBy(t => t, Comparer<Transform>.Create(sort)).ToList();
	}

	internal static int ByName(Transform a, Transform b) { return string.CompareOrdinal(a.name, b.name); }

	internal static void KeepWithinPanel(GameObject go)
	{
		UIScrollView sv = NGUITools.FindInParents<UIScrollView>(go);
		if (sv != null) sv.RestrictWithinBounds();
	}
}

// Places children on a grid of cellWidth x cellHeight cells from the top left, maxPerLine to a line (0: no limit).
public class UIGrid : MonoBehaviour
{
	public enum Sorting { None, Alphabetic, Custom }

	public Sorting sorting = Sorting.None;
	public int maxPerLine = 0;
	public float cellWidth = 200f;
	public float cellHeight = 200f;
	public bool hideInactive = true;
	public bool keepWithinPanel = false;
	public bool repositionNow = false;
	public Comparison<Transform> onCustomSort;

	void Start() { Reposition(); }
	void Update() { if (repositionNow) { repositionNow = false; Reposition(); } }

	List<Transform> Items()
	{
		Comparison<Transform> sort = sorting == Sorting.Alphabetic ? LayoutUtil.ByName : sorting == Sorting.Custom ? onCustomSort : null;
		return LayoutUtil.Children(transform, hideInactive, sort);
	}

	// The index-th child in layout order, or null.
	public Transform GetChild(int index)
	{
		List<Transform> items = Items();
		return index >= 0 && index < items.Count ? items[index] : null;
	}

	public void Reposition()
	{
		int x = 0, y = 0;
		foreach (Transform t in Items())
		{
			float z = t.localPosition.z;
			t.localPosition = new Vector3(cellWidth * x, -cellHeight * y, z);
			if (++x >= maxPerLine && maxPerLine > 0) { x = 0; ++y; }
		}
		if (keepWithinPanel) ConstrainWithinPanel();
	}

	// Moves the enclosing scroll view so that the content lies within its clipped area.
	public void ConstrainWithinPanel() { LayoutUtil.KeepWithinPanel(gameObject); }
}

// Places children by the size of their widgets, top to bottom and left to right, columns to a row (0: no limit),
// with padding around each cell.
public class UITable : MonoBehaviour
{
	public enum Sorting { None, Alphabetic, Custom, SortingForInfinte }

	public int columns = 0;
	public Vector2 padding = Vector2.zero;
	public Sorting sorting = Sorting.None;
	public bool hideInactive = true;
	public bool keepWithinPanel = false;
	public bool repositionNow = false;
	public Comparison<Transform> onCustomSort;

	void Start() { Reposition(); }
	void Update() { if (repositionNow) { repositionNow = false; Reposition(); } }

	// The children that are laid out, in layout order.
	public List<Transform> children
	{
		get
		{
			Comparison<Transform> sort = sorting == Sorting.Alphabetic ? LayoutUtil.ByName : sorting == Sorting.Custom ? onCustomSort : null;
			return LayoutUtil.Children(transform, hideInactive, sort);
		}
	}

	public void Reposition() { Reposition(true); }

	// SortingForInfinte also orders the hierarchy (inactive first, then by onCustomSort) so GetChild(i) follows the rows;
	// with wrapContent false the scroll view stays where it is even when keepWithinPanel is set.
	public void Reposition(bool wrapContent)
	{
		if (sorting == Sorting.SortingForInfinte) SortHierarchy();
		List<Transform> list = children;
		int n = list.Count, cols = columns > 0 ? columns : Math.Max(n, 1);
		Bounds[] bs = new Bounds[n];
		float[] colW = new float[cols], rowH = new float[(n + cols - 1) / cols];
		for (int i = 0; i < n; i++)
		{
			Bounds b;
			NGUIMath.WidgetBounds(list[i], list[i], true, out b);
			Vector3 s = list[i].localScale;
			bs[i] = new Bounds(Vector3.Scale(b.center, s), Vector3.Scale(b.size, s));
			colW[i % cols] = Math.Max(colW[i % cols], bs[i].size.x);
			rowH[i / cols] = Math.Max(rowH[i / cols], bs[i].size.y);
		}
		float y = 0f;
		for (int r = 0; r < rowH.Length; r++)
		{
			float x = 0f;
			for (int c = 0; c < cols && r * cols + c < n; c++)
			{
				Transform t = list[r * cols + c];
				Bounds b = bs[r * cols + c];
				t.localPosition = new Vector3(x + padding.x + b.extents.x - b.center.x, -(y + padding.y + b.extents.y) - b.center.y, t.localPosition.z);
				x += colW[c] + padding.x * 2f;
			}
			y += rowH[r] + padding.y * 2f;
		}
		if (keepWithinPanel && wrapContent) LayoutUtil.KeepWithinPanel(gameObject);
	}

	void SortHierarchy()
	{
		List<Transform> all = LayoutUtil.Children(transform, false, null);
		List<Transform> order = all.Where(t => !t.gameObject.activeSelf).ToList();
		order.AddRange(LayoutUtil.Children(transform, true, onCustomSort));
		transform.m_Children.Clear();
		transform.m_Children.AddRange(order);
	}
}

// Scrolls by moving its object and shifting its panel's clip offset the other way; takes OnPress/OnDrag (see
// UICamera.Notify), then coasts on its momentum and settles back within the clipped area.
public class UIScrollView : MonoBehaviour
{
	public enum Movement { Horizontal, Vertical, Unrestricted, Custom }

	public delegate void CloseToBoundsDelegate(bool scrollToTop);
	public delegate int ItemsAvailableToLoadDelegate(bool scrollToTop);
	public delegate void InfiniteScrollbarPositionDelegate(out int listSize, out int listPosition);

	// Fired while the content moves near its start (true: top or left) or its end; items can be loaded then.
	public event CloseToBoundsDelegate CloseToBoundsEvent;
	// Asked before CloseToBoundsEvent: how many items there are to load that way (none: not fired).
	public event ItemsAvailableToLoadDelegate ItemsAvailableToLoadEvent;
	// Asked by UpdateScrollbars for the size of a recycled list and the position shown.
	public event InfiniteScrollbarPositionDelegate GetInfiniteScrollbarPositionEvent;

	public Movement movement = Movement.Horizontal;
	public Vector2 customMovement = new Vector2(1f, 0f);
	// The move of the last drag step, decaying after release; zero at rest.
	public Vector3 currentMomentum = Vector3.zero;
	// Set by a loader after it has loaded items; cleared when a new touch starts.
	public bool itemsLoaded;

	bool mPressed;

	public UIPanel panel { get { return GetComponent<UIPanel>(); } }

	public void MoveRelative(Vector3 relative)
	{
		transform.localPosition += relative;
		UIPanel p = panel;
		if (p != null) p.clipOffset = new Vector2(p.clipOffset.x - relative.x, p.clipOffset.y - relative.y);
	}

	// Back to the start: the top left of the content at the top left of the clipped area, at rest.
	public void ResetPosition()
	{
		currentMomentum = Vector3.zero;
		Bounds b, cb;
		if (!Measure(out b, out cb)) return;
		Move(cb.min.x - b.min.x, cb.max.y - b.max.y);
	}

	// Moves the content so that it covers the clipped area, or starts at its top left when it is smaller.
	internal void RestrictWithinBounds()
	{
		Bounds b, cb;
		if (!Measure(out b, out cb)) return;
		float dx = 0f, dy = 0f;
		if (b.size.x <= cb.size.x) dx = cb.min.x - b.min.x;
		else if (b.min.x > cb.min.x) dx = cb.min.x - b.min.x;
		else if (b.max.x < cb.max.x) dx = cb.max.x - b.max.x;
		if (b.size.y <= cb.size.y) dy = cb.max.y - b.max.y;
		else if (b.max.y < cb.max.y) dy = cb.max.y - b.max.y;
		else if (b.min.y > cb.min.y) dy = cb.min.y - b.min.y;
		Move(dx, dy);
	}

	public void UpdateScrollbars(bool recalculateBounds = true)
	{
		if (GetInfiniteScrollbarPositionEvent == null) return;
		int size, position;
		GetInfiniteScrollbarPositionEvent(out size, out position);
	}

	bool Measure(out Bounds content, out Bounds clip)
	{
		UIPanel p = panel;
		clip = p != null ? p.clipBounds : new Bounds();
		return NGUIMath.WidgetBounds(transform, transform, true, out content) && p != null && p.clipped;
	}

	bool horizontal { get { return movement == Movement.Horizontal || movement == Movement.Unrestricted || (movement == Movement.Custom && customMovement.x != 0f); } }
	bool vertical { get { return movement == Movement.Vertical || movement == Movement.Unrestricted || (movement == Movement.Custom && customMovement.y != 0f); } }

	void Move(float dx, float dy)
	{
		Vector3 d = new Vector3(horizontal ? dx : 0f, vertical ? dy : 0f, 0f);
		if (d != Vector3.zero) MoveRelative(d);
	}

	void OnPress(bool pressed)
	{
		mPressed = pressed;
		if (pressed) { currentMomentum = Vector3.zero; itemsLoaded = false; }
	}

	void OnDrag(Vector2 delta)
	{
		Vector2 m = movement == Movement.Custom ? customMovement : new Vector2(horizontal ? 1f : 0f, vertical ? 1f : 0f);
		currentMomentum = new Vector3(delta.x * m.x, delta.y * m.y, 0f);
		MoveRelative(currentMomentum);
		CheckBounds();
	}

	void Update()
	{
		if (mPressed || currentMomentum == Vector3.zero) return;
		currentMomentum *= Mathf.Clamp01(1f - 9f * Time.deltaTime);
		if (currentMomentum.sqrMagnitude < 0.01f) { currentMomentum = Vector3.zero; RestrictWithinBounds(); return; }
		MoveRelative(currentMomentum);
		CheckBounds();
	}

	// Near an end means within a tenth of the clipped size of it, on the side the content is moving from.
	void CheckBounds()
	{
		Bounds b, cb;
		if (CloseToBoundsEvent == null || !Measure(out b, out cb)) return;
		if (vertical && currentMomentum.y != 0f)
		{
			float m = cb.size.y * 0.1f;
			if (currentMomentum.y < 0f && b.max.y - cb.max.y <= m) Fire(true);
			else if (currentMomentum.y > 0f && cb.min.y - b.min.y <= m) Fire(false);
		}
		else if (horizontal && currentMomentum.x != 0f)
		{
			float m = cb.size.x * 0.1f;
			if (currentMomentum.x > 0f && cb.min.x - b.min.x <= m) Fire(true);
			else if (currentMomentum.x < 0f && b.max.x - cb.max.x <= m) Fire(false);
		}
	}

	void Fire(bool toStart)
	{
		if (ItemsAvailableToLoadEvent != null && ItemsAvailableToLoadEvent(toStart) <= 0) return;
		CloseToBoundsEvent(toStart);
	}
}
