// Stand-in for the native dialogs/notifications plugin (EtceteraAndroid, EtceteraAndroidManager): alerts, toasts and
// the e-mail composer write their text to the log; an alert stays shown (shownAlert) until a host or a test presses it.
using System;

public static class EtceteraAndroid
{
	// For a host: the alert on the screen (title, message, then its buttons), null while none is.
	public static string[] shownAlert { get; internal set; }

	public static void showAlert(string title, string message, string positiveButton)
	{
		UnityEngine.Debug.Log("[alert] " + title + ": " + message + " [" + positiveButton + "]");
		shownAlert = new[] { title, message, positiveButton };
	}
	public static void showAlert(string title, string message, string positiveButton, string negativeButton)
	{
		UnityEngine.Debug.Log("[alert] " + title + ": " + message + " [" + positiveButton + "] [" + negativeButton + "]");
		shownAlert = new[] { title, message, positiveButton, negativeButton };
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

	public static void alertButtonClicked(string positiveButton) { EtceteraAndroid.shownAlert = null; if (alertButtonClickedEvent != null) alertButtonClickedEvent(positiveButton); }
	public static void alertCancelled() { EtceteraAndroid.shownAlert = null; if (alertCancelledEvent != null) alertCancelledEvent(); }
	public static void notificationReceived(string extraData) { if (notificationReceivedEvent != null) notificationReceivedEvent(extraData); }
}
