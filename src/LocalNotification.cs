/*
 * Plain data for one notification's text, fire time and badge.
 */
using System;

public class LocalNotification
{
	public string alertBody;
	public string alertAction;
	public DateTime fireDate;
	public int applicationIconBadgeNumber;

	public LocalNotification()
	{
	}
}
