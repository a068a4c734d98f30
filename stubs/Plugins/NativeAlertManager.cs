// Stand-in for the native alert wrapper NativeAlertManager: its alert shows as the dialogs plugin's does
// (EtceteraAndroid.shownAlert), and its callback runs when that alert's button is pressed; DismissDialogue takes it down unpressed.
using System;

public class NativeAlertManager
{
	static NativeAlertManager s_instance;
	Action m_onButton;

	public static NativeAlertManager Instance { get { return s_instance ?? (s_instance = new NativeAlertManager()); } }

	NativeAlertManager()
	{
		EtceteraAndroidManager.alertButtonClickedEvent += button =>
		{
			Action a = m_onButton;
			m_onButton = null;
			if (a != null) a();
		};
	}

	public void ShowNativeAlertWithMsgAndBtn(string title, string message, string button, Action onButton)
	{
		EtceteraAndroid.showAlert(title, message, button);
		m_onButton = onButton;
	}
	public void DismissDialogue()
	{
		if (m_onButton != null) EtceteraAndroid.shownAlert = null;
		m_onButton = null;
	}
}
