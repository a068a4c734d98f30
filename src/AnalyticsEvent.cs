/// <summary>
/// Base for analytics events: the constructor builds one call tagged with the subclass's CallType,
/// subclasses fill its fields, and Send passes it on. CallType is read in the base constructor,
/// before any subclass field is set, so it must not depend on subclass state.
/// </summary>
public abstract class AnalyticsEvent
{
	protected readonly IAnalyticsCall Call;
	
	protected abstract string CallType
	{
		get;
	}
	
	public AnalyticsEvent()
	{
		Call = new OmniataCall(CallType);
	}

	public void Send(bool immediate = false)
	{
		Call.Send(immediate);
	}
	
	protected void AddStandardPlayerInfo(PlayerModel pm)
	{
		if (pm != null)
		{
			Call["age"] = pm.GetAge().ToString();
			Call["level"] = pm.GetLevel().ToString();
		}
	}
}
