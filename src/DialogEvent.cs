/// <summary>
/// Records dialog activity on one reused call. Open, ChangeTab and View send without ending the
/// event, so one instance can follow a dialog through its life. Close, Confirm, GlobalMessage and
/// StandaloneClose send and then end it. Fields stay on the call between sends, so Close repeats
/// the name and tab_name set by Open unless something overwrote them. GlobalMessage sends the same
/// fields as View.
/// </summary>
public class DialogEvent : AnalyticsEvent
{
	protected override string CallType
	{
		get
		{
			return "om_dialog";
		}
	}

    public DialogEvent() : base() {}
	
	public void Open(string name, string tab_name)
	{
		Call["action"] = "open";
		Call["name"] = name;
		Call["tab_name"] = tab_name;
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
	}
	
	public void ChangeTab(string tab_name)
	{
		Call["action"] = "change_tab";
		Call["tab_name"] = tab_name;
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
	}
	
	public void View(string messageName, string objectName, int objectLevel)
	{
		Call["action"] = "view";
		Call["name"] = messageName;
		Call["object"] = objectName;
		Call["object_level"] = objectLevel.ToString();
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
	}
	
	public void Close()
	{
		Call["action"] = "close";
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(false);
		
		Analytics.EndEvent(this);
	}
	
	public void Confirm()
	{
		Call["action"] = "confirm";
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
	
	public void GlobalMessage(string messageName, string objectName, int objectLevel)
	{
		Call["action"] = "view";
		Call["name"] = messageName;
		Call["object"] = objectName;
		Call["object_level"] = objectLevel.ToString();
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
	
	public void StandaloneClose(string name, string tab_name)
	{
		Call["name"] = name;
		Call["tab_name"] = tab_name;
		Call["action"] = "close";
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
}
