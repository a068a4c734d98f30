/*
 * Describes one league: its id, a localized display name and its divisions, all parsed by
 * GetByXml. GetManyByXml parses a node list in order. The static Get scans Main.gameConfig.leagues
 * for a matching id and returns null when none matches. GetDivision does the same over this
 * league's divisions.
 */
using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class LeagueConfig
{
	public int id;
	private string displayName;
	private int displayNameID;
	public List<LeagueDivisionConfig> divisions;
	
	public LeagueConfig()
	{
	}
	
	// locate a league by index
	public static LeagueConfig Get(int id)
	{
		foreach(LeagueConfig conf in Main.gameConfig.leagues)
		{
			if(conf.id == id)
			{
				return conf;
			}
		}
		
		return null;
	}
	
	// get the league division appropriate for a league and division id
	public LeagueDivisionConfig GetDivision(int divisionId)
	{
		foreach(LeagueDivisionConfig conf in divisions)
		{
			if(conf.id == divisionId)
			{
				return conf;
			}
		}
		
		return null;
	}
	
	public string GetDisplayName()
	{
		// Fetches the localized text from LocMgr using the stored name together with its numeric
		// id.
		return LocMgr.instance.Get(this.displayName, this.displayNameID);
	}
	
	public int GetMinRating()
	{
		// Uses the first division's minRating as the league minimum. An empty list throws
		// ArgumentOutOfRangeException.
		return divisions[0].minRating;
	}
	
	public int GetMaxRating()
	{
		// Takes the third division's maxRating, so a league with fewer than three divisions throws
		// ArgumentOutOfRangeException.
		return divisions[2].maxRating;
	}
	
	public static LeagueConfig GetByXml( XmlNode node )
	{
		LeagueConfig leagueConfig = new LeagueConfig();
		leagueConfig.id = Util.XmlInt(node, "id");
		leagueConfig.displayName = Util.XmlString(node, "displayName");
		leagueConfig.displayNameID = Util.XmlInt(node, "displayNameID");
		leagueConfig.divisions = LeagueDivisionConfig.GetManyByXml(node.SelectNodes("division"));
		return leagueConfig;
	}
	
	public static List<LeagueConfig> GetManyByXml( XmlNodeList configs )
	{
		List<LeagueConfig> ret = new List<LeagueConfig>();
		foreach (XmlNode config in configs)
		{
			ret.Add(GetByXml(config));
		}
		
		return ret;
	}
}
