/*
 * Builds LocalNotification objects with the title in alertAction, the body in alertBody and a
 * badge number of 1.
 */
using System;
using UnityEngine;

public class LocalNotificationFactory
{
	private static LocalNotificationFactory s_instance;
	
	private LocalNotificationFactory() {}
	
	public static LocalNotificationFactory Instance
	{
		get
		{
			if (s_instance != null) return s_instance;
			return s_instance = new LocalNotificationFactory();
		}
	}

	public LocalNotification CreateNotification(string title, string body, double deltaTime)
	{
		LocalNotification notification = new LocalNotification();
		notification.alertAction = title;
		notification.alertBody = body;
		// Relative to local clock time; a deltaTime of 90 fires 90 seconds from now.
		notification.fireDate = DateTime.Now.Add(TimeSpan.FromSeconds(deltaTime));
		notification.applicationIconBadgeNumber = 1;
		
		return notification;
	}
	
	public LocalNotification CreateNotification(string title, string body, DateTime dateTime)
	{
		LocalNotification notification = new LocalNotification();
		notification.alertAction = title;
		notification.alertBody = body;
		// Used as given, without converting time zones.
		notification.fireDate = dateTime;
		notification.applicationIconBadgeNumber = 1;
		
		return notification;
	}
}
