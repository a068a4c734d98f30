using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

/// <summary>
/// Troop, spell and general types that the armory can access.
/// </summary>
public class ArmoryHelperConfig
{
	public List<TagEnum> troopTypes;		// The types of troops this building can access.
	public List<TagEnum> spellTypes;		// The types of spells this building can access.
	public List<TagEnum> generalTypes;		// The types of generals this building can access.
	
	/// <summary>
	/// Each list is always created, even when it is empty, so callers never get null.
	/// </summary>
	public ArmoryHelperConfig(XmlNode config)
	{
		troopTypes = new List<TagEnum>();	
		XmlNodeList nodes = config.SelectNodes("troop");
	    foreach (XmlNode node in nodes)
		{
			this.troopTypes.Add(Util.XmlTagEnumNoEdit(node, "type"));
		}

		spellTypes = new List<TagEnum>();
		
		XmlNodeList nodesSpells = config.SelectNodes("spell");
		foreach (XmlNode node in nodesSpells)
		{
			this.spellTypes.Add(Util.XmlTagEnumNoEdit(node, "type"));
		}

		generalTypes = new List<TagEnum>();
		
		XmlNodeList nodesGenerals = config.SelectNodes("general");
		foreach (XmlNode node in nodesGenerals)
		{
			this.generalTypes.Add(Util.XmlTagEnumNoEdit(node, "type"));
		}
	}
}
