/*
 * Turns each reward node into a DeltaConfig built from its type tag and amount, keeping document
 * order. With no reward nodes, the list is empty.
 */
using System.Xml;
using System.Collections.Generic;
using Zalririo;

public class EmissaryHelperConfig
{
	public List<DeltaConfig> rewards;
	
	public EmissaryHelperConfig(XmlNode config)
	{
		rewards = new List<DeltaConfig>();
		
		foreach (XmlNode reward in config.SelectNodes("reward"))
		{
			rewards.Add(DeltaConfig.Get(Util.XmlTagEnumNoEdit(reward, "type"), Util.XmlInt(reward,"amount")));
		}
	}
}
