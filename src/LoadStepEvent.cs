/*
 * Times the loading sequence. Awake records the start tick, and BeginLoading fills the context
 * fields and enables reporting. Each PassStep then sends the time since the previous step under a
 * "step_N" key, and FinishLoading sends the total since Awake and ends the event. Because the call
 * is reused, every send also carries all earlier step fields.
 */
using System;

public class LoadStepEvent : AnalyticsEvent
{
	/// <summary>
	/// One generator, shared by every instance.
	/// </summary>
	private static Random random = new Random();

	private int startTime;
	private int previousStepTime;
	
	private bool hasTime;
	private bool isLoading;
	
	protected override string CallType
	{
		get
		{
			return "om_funnel_load";
		}
	}
	
	public LoadStepEvent() : base() {}
	
	public void Awake()
	{
		startTime = Environment.TickCount;
		previousStepTime = startTime;
		hasTime = true;
	}
	
	public void BeginLoading()
	{
		// Every load event gets a unique session id to link all the data back to a particular load.
		int sessionCode = random.Next() ^ Analytics.Platform.UserCode.GetHashCode();
		Call["session_code"] = sessionCode.ToString("x2");
		
		// Context information for the load event.
		string OS = "Android";
		string OSVersion = UnityEngine.SystemInfo.operatingSystem;
		string majorVersion = OSVersion;
		// When NthIndexOf gives a positive index, the version is cut there; otherwise the full OS
		// string is kept.
		int majorVersionLength = OSVersion.NthIndexOf('.', 2);
		if (majorVersionLength > 0)
		{
			majorVersion = OSVersion.Substring(0, majorVersionLength);					
		}
		Call["version"] = Main.GetInstance().buildVersion.MasterVersionString;
		Call["data_version"] = Main.GetInstance().GetDataVersion(false);
		Call["device"] = UnityEngine.SystemInfo.deviceModel.Replace(",", "_");
		Call["os"] = OS;
		Call["os_version"] = OSVersion;
		Call["major_version"] = majorVersion;
		Call["memory"] = ScalabilityMgr.IsLowMem()? "Low" : "High";
		Call["cpu"] = ScalabilityMgr.IsLowCPU()? "Low" : "High";
		Call["gpu"] = ScalabilityMgr.IsLowFillRate()? "Low" : "High";
		Call["supported"] = ScalabilityMgr.MeetsMinspec().ToString();
		Call["wifi"] = Main.GetInstance().LAN.ToString();
		
		isLoading = true;
	}
	
	public void PassStep(int step)
	{
		// Steps are ignored unless both Awake and BeginLoading have run.
		if (!hasTime || !isLoading)
		{
			return;
		}
		
		int now = Environment.TickCount;
		// TickCount counts milliseconds, so ticks 1000 and 1450 give a step time of 450.
		int elapsed = now - previousStepTime;
		previousStepTime = now;
		string stepKey = string.Format("step_{0}", step);
		
		Call[stepKey] = elapsed.ToString();
		Send(true);
	}
	
	public void FinishLoading()
	{
		if (!hasTime || !isLoading)
		{
			return;
		}
		
		int now = Environment.TickCount;
		int elapsed = now - startTime;	
		Call["total"] = elapsed.ToString();
		Send(true);
		
		Analytics.EndEvent(this);
	}
}
