/// <summary>
/// Reports a click on a notification or an inbox item, sending the inbox URL in the body field.
/// Only the inbox report is sent immediately, and both end the event.
/// </summary>
public class NotificationClickEvent : AnalyticsEvent
{
	protected override string CallType
	{
		get
		{
			return "om_notification_click";
		}
	}

	public NotificationClickEvent() : base() {}
	
	public void ClickNotif(string title, string body)
	{
		Call["type"] = "notif";
		Call["title"] = title;
		Call["body"] = body;
		
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(false);
		
		Analytics.EndEvent(this);
	}
	
	public void ClickInbox(string title, string url)
	{
		Call["type"] = "inbox";
		Call["title"] = title;
		Call["body"] = url;
		
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(true);
		
		Analytics.EndEvent(this);
	}
}
