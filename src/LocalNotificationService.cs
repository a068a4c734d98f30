/// <summary>
/// LocalNotificationService - Singleton that schedules and cancels local notifications
/// </summary>
using UnityEngine;
using System.Collections.Generic;

public class LocalNotificationService 
{

    [System.Runtime.InteropServices.DllImport("__Internal",EntryPoint = "_ClearApplicationBadgeCount")]
    private static extern void _ClearApplicationBadgeCount();

    /// <summary>
    /// Platform ids of sent notifications, saved to notificationIds.txt so a later session can
    /// cancel them.
    /// </summary>
    private List<string> notificationIdList = new List<string>();
	/// <summary>
	/// Keyed by seconds from now at scheduling time; two notifications collide only on an exactly
	/// equal offset.
	/// </summary>
	private Dictionary<double, LocalNotification> m_androidNotifications = new Dictionary<double, LocalNotification>();
	
	private static LocalNotificationService s_instance = null;

    private string notificationsFilePath { get; set; }

    private LocalNotificationService()
	{
        notificationsFilePath = Application.persistentDataPath + "/notificationIds.txt";
	}
	
	public static LocalNotificationService Instance
	{
		get
		{
			if(s_instance == null)
			{
				s_instance = new LocalNotificationService();
			}
			return s_instance;
		}
	}

    /// <summary>
    /// Collects a local notification, keyed by its seconds from now, to be sent by FinalizeNotifications.
    /// A notification with the same time as one already collected is skipped.
    /// </summary>
    /// <param name="notification">Notification.</param>
    public void ScheduleNotification(LocalNotification notification)
    {
		// Both times go to UTC, so the offset does not depend on the local zone; a fire date ten
		// minutes ahead gives about 600.
		double secondsFromNow = (notification.fireDate.ToUniversalTime() - System.DateTime.Now.ToUniversalTime()).TotalSeconds;
		
		if (m_androidNotifications.ContainsKey(secondsFromNow))
		{
			DBG.Log("tried to schedule a notification with a duplicate time", DBG.LogSeverity.WARN);
			return;
		}
		
		// collect the notifications in a collection
		m_androidNotifications.Add(secondsFromNow, notification);
    }
	
	public void InvalidateAllNotifications()
	{
		// Replaces the in-memory id list with the saved file, so ids from a previous session are
		// cancelled too.
		LoadNotificationIds();
		
		CancelNotifications();
	}
	
	public void FinalizeNotifications()
	{
		string bigMessage = string.Empty;
		int i = 0;
		List<double> times = new List<double>(m_androidNotifications.Keys);
		// Earliest first; bigMessage grows, so bodies A at 60s and B at 300s send "A" with number
		// 1, then "A\nB" with number 2.
		times.Sort();
		foreach (double secondsFromNow in times)
		{
			// Truncates the fraction, so 599.8 becomes 599.
			int secondsFromNowInt = (int)secondsFromNow;
			LocalNotification notification = m_androidNotifications[secondsFromNow];
			if (i > 0)
				bigMessage += "\n";
			bigMessage += notification.alertBody;
			i++;
			
			SendAndroidNotification(secondsFromNowInt, notification, bigMessage, i);
		}
		
		// New ids are appended to the list and the whole list is rewritten, so this batch can be
		// cancelled later.
		LocalNotificationService.Instance.SaveNotificationIds();
	}
	
	private void SendAndroidNotification(int secondsFromNow, LocalNotification notification, string bigMessage, int number)
	{
		int notificationID = CALLALIONotifications.scheduleNotification(secondsFromNow, notification.alertAction, notification.alertBody, notification.alertAction, bigMessage, number);
		notificationIdList.Add(notificationID.ToString());
	}

    public void SaveNotificationIds()
    {
        // Ids 3 and 7 are written as "3&7", overwriting the file.
        string notificationIdString = string.Join("&", notificationIdList.ToArray());
        System.IO.StreamWriter notificationsFile = System.IO.File.CreateText(notificationsFilePath);
        if (notificationsFile != null)
        {
            notificationsFile.WriteLine(notificationIdString);
            notificationsFile.Close();
        }
    }

    private void LoadNotificationIds()
    {
        notificationIdList.Clear();
        if (System.IO.File.Exists(notificationsFilePath))
        {
            System.IO.StreamReader notificationsFile = new System.IO.StreamReader(notificationsFilePath);
            string lastLine = notificationsFile.ReadLine();
            notificationsFile.Close();
            // A missing or empty file leaves the list empty.
            if (lastLine != null && lastLine.Length > 0)
            {
                string[] ids = (lastLine.Split('&'));
                for (int i = 0; i < ids.Length; i++)
                {
                    notificationIdList.Add(ids[i]);
                }
            }
        }
    }

    private void CancelNotifications()
    {
        foreach (string allocInt in notificationIdList)
        {
            int id;
            // Entries that do not parse as integers are skipped.
            if (int.TryParse(allocInt, out id))
            {
                CALLALIONotifications.cancelNotification(id);
            }
        }
        notificationIdList.Clear();
        // Writing the emptied list stops a later load from cancelling these ids again.
        SaveNotificationIds();

		//reset the android notification
		m_androidNotifications.Clear();
    }
	
	public void SetNotificationBadgeNumbers()
	{
	}
}
