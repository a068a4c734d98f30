// Stand-in for the UI toolkit's UIEventListener (per-object touch delegates) and EventDelegate (callback lists, set in
// code or by a view): the delegates fire when the object receives OnClick/OnPress (see UICamera.Notify).
using System.Collections.Generic;
using UnityEngine;

public class UIEventListener : MonoBehaviour
{
	public delegate void VoidDelegate(GameObject go);
	public delegate void BoolDelegate(GameObject go, bool state);

	public VoidDelegate onClick;
	public BoolDelegate onPress;

	void OnClick() { if (onClick != null) onClick(gameObject); }
	void OnPress(bool isPressed) { if (onPress != null) onPress(gameObject, isPressed); }

	// The object's listener, added on first use.
	public static UIEventListener Get(GameObject go)
	{
		UIEventListener listener = go.GetComponent<UIEventListener>();
		return listener != null ? listener : go.AddComponent<UIEventListener>();
	}
}

[System.Serializable]
public class EventDelegate
{
	public delegate void Callback();

	readonly Callback mCallback;
	// A view's own callback (a prefab's `<path>:<method>`): a public method without parameters of a component.
	[SerializeField] MonoBehaviour mTarget;
	[SerializeField] string mMethodName;

	public EventDelegate(Callback call) { mCallback = call; }

	public EventDelegate(MonoBehaviour target, string methodName) { mTarget = target; mMethodName = methodName; }

	// Runs every callback of the list, in order; the list may change while it runs.
	internal static void Execute(List<EventDelegate> list)
	{
		if (list == null) return;
		foreach (EventDelegate d in list.ToArray())
			if (d != null && d.mCallback != null) d.mCallback();
			else if (d != null && d.mTarget != null) ((Callback)System.Delegate.CreateDelegate(typeof(Callback), d.mTarget, d.mMethodName))();
	}
}
