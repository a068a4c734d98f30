// Stand-in for the push-notification plugin (GoogleCloudMessaging and its manager): there is no push service here,
// so registration never completes unless a host or a test raises the manager's events.
using System;

public static class GoogleCloudMessaging
{
	public static void checkForNotifications() { }
	public static void register(string gcmSenderId) { }
}

public static class GoogleCloudMessagingManager
{
	public static event Action<string> registrationSucceededEvent;
	public static event Action<string> registrationFailedEvent;

	public static void registrationSucceeded(string registrationId) { if (registrationSucceededEvent != null) registrationSucceededEvent(registrationId); }
	public static void registrationFailed(string error) { if (registrationFailedEvent != null) registrationFailedEvent(error); }
}
