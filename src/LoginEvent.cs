/// <summary>
/// Sends one login report, then ends the event. It carries the load type, available citizens, build
/// and data versions, device, OS and performance class, plus player age and level. load_type starts
/// as "hard_reset" and LoginType can replace it before Login. The major version is the OS string
/// cut at the index NthIndexOf returns, or the whole string when that index is not positive.
/// </summary>
public class LoginEvent : AnalyticsEvent
{
	protected override string CallType
	{
		get
		{
			return "om_load";
		}
	}

	public LoginEvent() : base()
	{
		Call["load_type"] = "hard_reset";
	}
	
	public void LoginType(string type)
	{
		Call["load_type"] = type;
	}
	
	public void Login()
	{
		string OS = "Android";
		string OSVersion = UnityEngine.SystemInfo.operatingSystem;
		string majorVersion = OSVersion;
		int majorVersionLength = OSVersion.NthIndexOf('.', 2);
		if (majorVersionLength > 0)
		{
			majorVersion = OSVersion.Substring(0, majorVersionLength);					
		}
		
		Call["available_citizens"] = Main.GetInstance().citizenManager.GetNumCitizensAvailable().ToString();
		Call["version"] = Main.GetInstance().buildVersion.MasterVersionString;
		Call["device"] = UnityEngine.SystemInfo.deviceModel.Replace(",", "_");
		Call["os"] = OS;
		Call["os_version"] = OSVersion;
		Call["major_version"] = majorVersion;
		Call["data_version"] = Main.GetInstance().GetDataVersion(false);
		Call["memory"] = ScalabilityMgr.IsLowMem()? "Low" : "High";
		Call["cpu"] = ScalabilityMgr.IsLowCPU()? "Low" : "High";
		Call["gpu"] = ScalabilityMgr.IsLowFillRate()? "Low" : "High";
		Call["supported"] = ScalabilityMgr.MeetsMinspec().ToString();
		AddStandardPlayerInfo(Main.GetInstance().pm);
		
		Send(false);
		
		Analytics.EndEvent(this);
	}
}
