/*
 * Maps each projectile node's level to its projectile tag. The tag is read with XmlTagEnum, not
 * the NoEdit variant.
 */
using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class DoDamageAoEHelperConfig
{
	public Dictionary<int, TagEnum> projectilesByLevel;		// ammo given age: id
	
	public DoDamageAoEHelperConfig(XmlNode config)
	{
		projectilesByLevel = new Dictionary<int, TagEnum>();
		
		foreach (XmlNode node in config.SelectNodes("projectile"))
		{
			int age = Util.XmlInt(node, "level");
			TagEnum tag = Util.XmlTagEnum(node, "name");
			// A repeated level overwrites the earlier entry for that level.
			projectilesByLevel[age] = tag;
		}
	}
}
