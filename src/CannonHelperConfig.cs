/*
 * Maps each projectile node's level to its projectile tag, then reads the single requiresTech tag
 * from the parent node.
 */
using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class CannonHelperConfig
{
	public Dictionary<int, TagEnum> projectilesByLevel;		// ammo given age: id
	public TagEnum requiresTech;
	
	public CannonHelperConfig(XmlNode config)
	{
		projectilesByLevel = new Dictionary<int, TagEnum>();
		
		foreach (XmlNode node in config.SelectNodes("projectile"))
		{
			int age = Util.XmlInt(node, "level");
			TagEnum tag = Util.XmlTagEnumNoEdit(node, "name");
			// This is an indexer assignment, so a repeated level keeps the last projectile listed
			// instead of throwing.
			projectilesByLevel[age] = tag;
		}
		
		requiresTech = Util.XmlTagEnumNoEdit(config, "requiresTech");
	}
}
