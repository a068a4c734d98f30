/*
 * Builds a table from age 1 through GlobalVars.NUM_AGES to a GatherableConfig. Consecutive
 * gatherable nodes tagged age 1, 2 and so on are parsed in order. Every later age reuses the last
 * one parsed or, when no age-1 node exists, a single config read from the first gatherable node.
 */
using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class GatherableHelperConfig
{
	public Dictionary<int, GatherableConfig> configsByAge;	// maps age to gather config
	
	public GatherableHelperConfig(XmlNode config)
	{
		configsByAge = new Dictionary<int, GatherableConfig>();
		
		GatherableConfig gconfig;
		
		// age-based
		XmlNode agenode = config.SelectSingleNode("gatherable[@age='1']");
		
		int currAge = 0;
		if(agenode != null)
		{
			for(int i = 1; i <= GlobalVars.NUM_AGES; i++)
			{
				agenode = config.SelectSingleNode("gatherable[@age='"+i.ToString()+"']");
				if(agenode != null)
				{
					gconfig = GatherableConfig.GetByXml(agenode);
					configsByAge[i] = gconfig;
					currAge = i;
				}
				else
				{
					// Stops at the first missing age. With nodes for ages 1, 2 and 4, age 4 is
					// never read.
					break;
				}
			}
		}
		
		// non-age-based
		gconfig = currAge == 0 ? GatherableConfig.GetByXml(config.SelectSingleNode("gatherable")) : configsByAge[currAge];
		
		// Fills the remaining ages with one shared instance. If ages 1 to 3 were parsed and
		// NUM_AGES were 5, ages 4 and 5 would both point to the age-3 object.
		for(int i = currAge+1; i <= GlobalVars.NUM_AGES; i++)
		{
			configsByAge[i] = gconfig;
		}
	}
}
