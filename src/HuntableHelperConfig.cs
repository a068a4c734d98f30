/*
 * Maps every age from 1 to GlobalVars.NUM_AGES to a HuntableConfig. Consecutive huntable nodes
 * tagged age 1, 2 and so on are parsed until the first missing age.
 */
using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class HuntableHelperConfig
{
	public Dictionary<int, HuntableConfig> configsByAge;	// maps age to hunt config
	
	public HuntableHelperConfig(XmlNode config)
	{
		HuntableConfig hconfig;
		
		// age-based
		XmlNode agenode = config.SelectSingleNode("huntable[@age='1']");
		
		int currAge = 0;
		
		configsByAge = new Dictionary<int, HuntableConfig>();
		
		if(agenode != null)
		{
			for(int i = 1; i <= GlobalVars.NUM_AGES; i++)
			{
				agenode = config.SelectSingleNode("huntable[@age='"+i.ToString()+"']");
				if(agenode != null)
				{
					hconfig = HuntableConfig.GetByXml(agenode);
					configsByAge[i] = hconfig;
					currAge = i;
				}
				else
				{
					break;
				}
			}
		}
		
		// non-age-based
		hconfig = HuntableConfig.GetByXml(config.SelectSingleNode("huntable"));
		
		for(int i = currAge+1; i <= GlobalVars.NUM_AGES; i++)
		{
			configsByAge[i] = hconfig;
		}
	}
}
