/*
 * Sends one error report with its type, source and detail, the device model and the OS version
 * from Unity's SystemInfo. It sends immediately, then ends the event; the OS field is always
 * "Android".
 */
using UnityEngine;

public class ErrorEvent : AnalyticsEvent
{
	protected override string CallType
	{
		get
		{
			return "om_error";
		}
	}

	public ErrorEvent() : base() {}
	
	public void Error(string type, string source, string detail = "")
	{
		string OS = "Android";
		string OSVersion = SystemInfo.operatingSystem;
		
		Call["error_type"] = type;
		Call["error_source"] = source;
		Call["error_detail"] = detail;
		
		Call["device"] = SystemInfo.deviceModel.Replace(",", "_");
		Call["os"] = OS;
		Call["os_version"] = OSVersion;

		Send(true);
		Analytics.EndEvent(this);
	}
}
