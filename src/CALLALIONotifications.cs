/*
 * Wraps an Android Java plugin object that schedules and cancels local notifications; the static
 * constructor fetches the plugin's singleton once, and every call forwards its arguments to the
 * Java method of the same name.
 */
using UnityEngine;

public class CALLALIONotifications {

	private static AndroidJavaObject m_plugin;
	
	static CALLALIONotifications ()
	{
		using (AndroidJavaClass cls = new AndroidJavaClass ("com.elrevel.nativealertmanager.CALLALIONotifications")) {
			m_plugin = cls.CallStatic <AndroidJavaObject> ("getInstance");
		}
	}

	/// <summary>
	/// Returns the int that the Java side produces, which cancelNotification later takes as its id.
	/// </summary>
	public static int scheduleNotification ( int secondsFromNow, string title, string subtitle, string tickerText, string bigMessage, int number )
	{
		return m_plugin.Call<int> ( "scheduleNotification", 
		                            secondsFromNow,
		                            title,
		                            subtitle,
		                            tickerText, 
		                            bigMessage,
		                            number );
	}
	
	public static void cancelNotification ( int id )
	{
		m_plugin.Call ("cancelNotification", id );
	}
}
