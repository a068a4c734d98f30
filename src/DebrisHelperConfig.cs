using System.Xml;
using System.Collections.Generic;
using Zalririo;
using Pathfinding.Serialization.JsonFx;

/// <summary>
/// Cost, time and rewards for clearing debris.
/// </summary>
public class DebrisHelperConfig
{
	public double clearTime;			// Time for debris to be cleared. In edit_gp it's minutes, stored as seconds
	public TagEnum costType;			// resource spent to clear
	public int costAmount;				// amount spent to clear
	public int xpReward;				// amount of xp rewarded on clearing
	public int numCitizens;				// number of citizens required
	/// <summary>
	/// For example, weight 1 with amount 5 plus weight 5 with amount 0 gives [5,0,0,0,0,0], so 5
	/// crowns come up 1 time in 6.
	/// </summary>
	public List<int> crownRewardWeights;	// Weighted chance of getting a crown on clearing it. 
															// Stored as a list where each element of the list represents a weighted value.
															// If a weight of 1 drops 5 crowns; and a weight of 5 drops 0 crowns the list will look like:
															// [5, 0, 0, 0, 0, 0]. This will work as a weighted random number.
																													

	public DebrisHelperConfig(XmlNode config)
	{
		// The value is used as it is read, with no minutes-to-seconds conversion.
		clearTime = Util.XmlDouble(config, "time");				// it is already seconds
        costType = Util.XmlTagEnum(config, "costType");
		costAmount = Util.XmlInt(config, "costAmount");
		xpReward = Util.XmlInt(config, "xp");
		numCitizens = Util.XmlInt(config, "numCitizens");
		
		// Crown reward
		crownRewardWeights = new List<int>();
		foreach (XmlNode crownNode in config.SelectNodes("crownReward"))
		{
			int weight = Util.XmlInt(crownNode, "weight");
			int amount = Util.XmlInt(crownNode, "amount");
			
			// A weight of 0 or less adds nothing, so that reward can never be picked.
			for (int i = 0; i < weight; i++)
			{
				crownRewardWeights.Add(amount);
			}
		}
	}
}
