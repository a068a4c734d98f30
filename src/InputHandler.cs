using System;
using UnityEngine;

public class InputHandler : MonoBehaviour
{
    public delegate void OnClickEvent();
    public event OnClickEvent OnClickEventCallback;
    /// <summary>
    /// Both callbacks fire on a click, after the click sound; the plain action must be cleared by
    /// its owner since it is a single field.
    /// </summary>
    public System.Action OnClickAction; // If you use this delegate version instead of the MVC event, make sure to asign it and unassign it!

    private void OnClick()
    {
        AudioMgr.Play(TagEnum.ui_click);
        if (OnClickEventCallback != null) OnClickEventCallback.Invoke();
        if (OnClickAction != null) OnClickAction.Invoke();
    }

    /// <summary>
    /// Runs the same sound and callbacks as OnClick, for callers that trigger a click directly.
    /// </summary>
    public void ProcessClicks()
    {
        AudioMgr.Play(TagEnum.ui_click);
        if (OnClickEventCallback != null) OnClickEventCallback.Invoke();
        if (OnClickAction != null) OnClickAction.Invoke();
    }

	// Use this for initialization
	void Start ()
    {
	}

    // Update is called once per frame
    void Update()
    {
    }
}
