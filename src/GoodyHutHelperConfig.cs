using UnityEngine;
using Zalririo;
using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Hut explorations, sale value, health and the reward table.
/// </summary>
public class GoodyHutHelperConfig
{
	public int maxExplorations;		// Number of times the hut can be searched through - Now longer enforced to be greater than 0 if missions are in use
	public int numCitizens;			// number of citizens it consumes
	public int ageRequirement;		// Minumim age where you can get the rewards from exploring the hut
	public List<RampingReward> rampingRewards;
	public int sellPrice;			// How much you get for selling this object back to trader assets
	public TagEnum sellResource;	// Type of resource to sell it back to
	public int maxHealth;			// How long we can attack it for

	public TagEnum bonusCollectible;// Adds an extra collectible reward during mission 1
	public int bonusAmount;			// The bonus collectible amount to add

	/// <summary>
	/// Defaults to true, and the constructor reads it again with the same default.
	/// </summary>
	public bool cleanUp = true;		// Makes the object sold after all charges are gone    
	
	public GoodyHutHelperConfig(XmlNode config)
	{
		// This will determine the amount of rewards they receive
		XmlNode tempNode = config.SelectSingleNode("goodyhut");
		rampingRewards = new List<RampingReward>();

		numCitizens = Util.XmlInt(tempNode, "numCitizens");
		maxExplorations = Util.XmlInt(tempNode, "explorations");
		ageRequirement = Util.XmlInt(tempNode, "ageRequirement");

		sellPrice = Util.XmlInt(tempNode, "sellPrice");
		sellResource = Util.XmlTagEnum(tempNode, "sellResource");
		cleanUp = Util.XmlBool(tempNode, "cleanUp", true);

		// An exploration count of 0 gives one reward entry built from base values with variance
		// added, and numbered "1".
		if (maxExplorations == 0)		// infinite explorations so we just have one entry with the base time and resource
		{
			float time = Util.XmlFloat(tempNode, "time");
			TagEnum type = Util.XmlTagEnum(tempNode, "resourceKey");
			int baseAmount = Util.XmlInt(tempNode, "amount");
			// The variance is applied once at load, so every use of this config sees the same
			// amount.
			int amount = Util.AddRewardVariance(baseAmount);

			rampingRewards.Add(new RampingReward("1", type, amount, time));
		}
		else if (maxExplorations > 0)	// one that ramps up
		{
			// This path is relative to config, not tempNode, so it goes through goodyhut again.
			XmlNodeList rampingNodes = config.SelectNodes("goodyhut/rampingRewards/reward");
			foreach (XmlNode node in rampingNodes)
			{
				string use = Util.XmlString(node, "number");
				TagEnum type = Util.XmlTagEnum(node, "type");
				int amount = Util.XmlInt(node, "amount");
				// Time is parsed as an int here, unlike the float in the infinite branch.
				float time = Util.XmlInt(node,"time");
				
				rampingRewards.Add(new RampingReward(use, type, amount, time));
			}
		}

		this.bonusCollectible = Util.XmlTagEnum(tempNode, "bonusCollectible");
		this.bonusAmount = Util.XmlInt(tempNode, "bonusAmount");
		
		// Health defaults to 50 when it is absent.
		this.maxHealth = Util.XmlInt(tempNode, "health", 50);
	}
}
