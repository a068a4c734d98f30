/// <summary>
/// Reports league changes by comparing the player's current league with the last one recorded. The
/// first Update only records the league and sends nothing, and later calls send nothing while id
/// and division are unchanged. A higher id, or the same id with a higher division, is reported as a
/// promotion, or as a join when the previous id and division were both -1. Anything else is a
/// demotion. ClaimReward sends the reward with the current league, and neither method ends the
/// event, so the stored previous values persist.
/// </summary>
public class LeagueEvent : AnalyticsEvent
{
	
	private bool HasInitialData;
	
	private int PreviousID;
	private int PreviousDivision;
	
	protected override string CallType
	{
		get
		{
			return "om_league";
		}
	}
	
	public LeagueEvent() : base() {}
	
	public void Update()
	{
		var league = Main.GetInstance().pm.GetLeague();
		
		if (!HasInitialData)
		{
			SetPrevious(league);
			HasInitialData = true;
			return;
		}
		
		if (league.id == PreviousID &&
		    league.division == PreviousDivision)
		{
			return;
		}
		
		if (league.id > PreviousID ||
		    league.id == PreviousID && league.division > PreviousDivision)
		{
			if (PreviousID == -1 && PreviousDivision == -1)
			{
				Call["action"] = "join";
			}
			else
			{
				Call["action"] = "promoted";
			}
		}
		else
		{
			Call["action"] = "demoted";
		}
		
		Call["reward_type"] = string.Empty;
		Call["reward_amount"] = string.Empty;		
		SetLeagueInfo(league);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(false);
		
		SetPrevious(league);
	}
	
	public void ClaimReward(TagEnum type, int amount)
	{
		Call["action"] = "claim_reward";
		Call["reward_type"] = Tag.GetStringFromTag(type);
		Call["reward_amount"] = amount.ToString();
		SetLeagueInfo(Main.GetInstance().pm.GetLeague());
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(false);
	}
	
	private void SetLeagueInfo(LeagueObj league)
	{
		Call["league_id"] = league.id.ToString();
		Call["league_division"] = league.division.ToString();
	}
	
	private void SetPrevious(LeagueObj league)
	{
		PreviousID = league.id;
		PreviousDivision = league.division;		
	}
}
