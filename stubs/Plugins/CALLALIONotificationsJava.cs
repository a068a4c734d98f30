// Stand-in for the Java side of the local-notification plugin (com.elrevel.nativealertmanager.CALLALIONotifications),
// reached through AndroidJavaClass: no device shows anything; each notification scheduled or cancelled is logged.
using UnityEngine;

public class CALLALIONotificationsJava : AndroidJavaStandIn
{
	public const string ClassName = "com.elrevel.nativealertmanager.CALLALIONotifications";
	public static readonly CALLALIONotificationsJava Class = new CALLALIONotificationsJava();

	int m_lastId;

	public override object CallStatic(string methodName, object[] args)
	{
		if (methodName == "getInstance") return new AndroidJavaObject(this);
		throw new System.MissingMethodException(ClassName, methodName);
	}

	public override object Call(string methodName, object[] args)
	{
		switch (methodName)
		{
			case "scheduleNotification":
				// (secondsFromNow, title, subtitle, tickerText, bigMessage, number) → the id that cancelNotification takes
				m_lastId++;
				Debug.Log("[notification " + m_lastId + "] in " + args[0] + " s: " + args[1] + " - " + args[2] + " (" + args[5] + ")");
				return m_lastId;
			case "cancelNotification":
				Debug.Log("[notification " + args[0] + "] cancelled");
				return null;
		}
		throw new System.MissingMethodException(ClassName, methodName);
	}
}
