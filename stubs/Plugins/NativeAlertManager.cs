// Stand-in for the native alert wrapper NativeAlertManager: the alert's text goes to the log, and its callback runs
// only when a host or a test presses the button; DismissDialogue drops it unpressed.
using System;

public class NativeAlertManager
{
	static NativeAlertManager s_instance;
	Action m_onButton;

	public static NativeAlertManager Instance { get { return s_instance ?? (s_instance = new NativeAlertManager()); } }

	public void ShowNativeAlertWithMsgAndBtn(string title, string message, string button, Action onButton)
	{
		UnityEngine.Debug.Log("[alert] " + title + ": " + message + " [" + button + "]");
		m_onButton = onButton;
	}
	public void DismissDialogue() { m_onButton = null; }
	public void PressButton()
	{
		Action a = m_onButton;
		m_onButton = null;
		if (a != null) a();
	}
}
