// Stand-in for the native dialogs/notifications plugin (EtceteraAndroid, EtceteraAndroidManager): alerts, toasts and
// the e-mail composer write their text to the log; no button is pressed until a host or a test raises it.
using System;

public static class EtceteraAndroid
{
	public static void showAlert(string title, string message, string positiveButton)
	{
		UnityEngine.Debug.Log("[alert] " + title + ": " + message + " [" + positiveButton + "]");
	}
	public static void showAlert(string title, string message, string positiveButton, string negativeButton)
	{
		UnityEngine.Debug.Log("[alert] " + title + ": " + message + " [" + positiveButton + "] [" + negativeButton + "]");
	}
	public static void showToast(string text, bool useShortDuration) { UnityEngine.Debug.Log("[toast] " + text); }
	public static void showEmailComposer(string toAddress, string subject, string text, bool isHTML)
	{
		UnityEngine.Debug.Log("[email] to " + toAddress + ": " + subject + "\n" + text);
	}
	public static void checkForNotifications() { }
	public static void setAlertDialogTheme(int theme) { }
}

public static class EtceteraAndroidManager
{
	public static event Action<string> alertButtonClickedEvent;
	public static event Action alertCancelledEvent;
	public static event Action<string> notificationReceivedEvent;

	public static void alertButtonClicked(string positiveButton) { if (alertButtonClickedEvent != null) alertButtonClickedEvent(positiveButton); }
	public static void alertCancelled() { if (alertCancelledEvent != null) alertCancelledEvent(); }
	public static void notificationReceived(string extraData) { if (notificationReceivedEvent != null) notificationReceivedEvent(extraData); }
}
