/*
 * Reads the citizens needed and the negotiation time from the time value. Then builds one
 * DeltaConfig per rewards/reward node from its name tag and amount, in document order.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml;

public class GoodyCampHelperConfig
{
	public int numCitizens;
	public float negotiateTime;
	public List<DeltaConfig> rewards;			// store the reward enum and amounts needed
	
	public GoodyCampHelperConfig(XmlNode config)
	{
		numCitizens = Util.XmlInt(config, "numCitizens");
		negotiateTime = Util.XmlFloat(config, "time");
		
		rewards = new List<DeltaConfig>();
		foreach(XmlNode node in config.SelectNodes("rewards/reward"))
		{
			rewards.Add(DeltaConfig.Get(Util.XmlTagEnumNoEdit(node, "name"), Util.XmlInt(node, "amount")));
		}
	}
}
