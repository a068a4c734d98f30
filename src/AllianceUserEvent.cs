/// <summary>
/// Reports alliance membership actions to analytics. Join, Leave, RequestTroops and DonateTroops
/// describe the current player and add their age and level. Promote, Demote and Kick describe
/// another member by overriding the uid and user code that the call's core parameters would
/// otherwise supply. RequestTroops sets a quantity field before taking the shared path. Every
/// public method sends once and then passes the event to Analytics.EndEvent.
/// </summary>
public class AllianceUserEvent : AnalyticsEvent
{
	protected override string CallType
	{
		get
		{
			return "om_alliance_user";
		}
	}
	
	public AllianceUserEvent() : base() {}
	
	// Current player performing an action
	private void CurrentPlayerCall(string action, int allianceId)
	{
		Call["action"] = action;
		Call["alliance_id"] = allianceId.ToString();
		AddStandardPlayerInfo(Main.GetInstance().pm);
		
		Send(false);
		
		Analytics.EndEvent(this);
	}
	
	// Player performing an action on another user
	private void AlternatePlayerCall(string action, int allianceId, int playerId)
	{
		Call["action"] = action;
		Call["alliance_id"] = allianceId.ToString();
		Call.SetOverride("uid", playerId.ToString());
		Call.SetOverride("user_code", "alternate_player");
		
		Send(false);
		
		Analytics.EndEvent(this);
	}
	
	public void Join(int allianceId)
	{
		CurrentPlayerCall("join", allianceId);
	}
	
	public void Leave(int allianceId)
	{
		CurrentPlayerCall("leave", allianceId);
	}
	
	public void Promote(int allianceId, int playerId)
	{
		AlternatePlayerCall("promoted", allianceId, playerId);
	}
	
	public void Demote(int allianceId, int playerId)
	{
		AlternatePlayerCall("demoted", allianceId, playerId);
	}
	
	public void Kick(int allianceId, int playerId)
	{
		AlternatePlayerCall("kicked_out", allianceId, playerId);
	}
	
	public void RequestTroops(int allianceId, int donateCap)
	{
		Call["quantity"] = donateCap.ToString();
		CurrentPlayerCall("request_troops", allianceId);
	}
	
	public void DonateTroops(int allianceId)
	{
		CurrentPlayerCall("donate_troops", allianceId);
	}
}
