/*
 * Parses a gold mine's settings: citizens consumed, maximum uses, two level time thresholds and a
 * list of ramping rewards. Each rewards/reward node becomes a RampingReward holding a use label,
 * resource tag, amount and time, kept in document order. RampingReward stores its amount in a
 * private FuzzedInt that is read and written only through the amount property, using the static
 * rampingCoefficients.
 */
using UnityEngine;
using Zalririo;
using System.Collections.Generic;
using System.Xml;

public class RampingReward
{
	private const int FAKE_RANDOM = 123456789;
	private const uint XOR1 = 2832716217;
	private const uint XOR2 = 3047412913;

	/// <summary>
	/// One static set shared by all RampingReward instances. Every Create, Get and Set on
	/// fuzzedAmount passes it by reference.
	/// </summary>
	public static FuzzingCoefficients rampingCoefficients = new FuzzingCoefficients
	{
		random = RampingReward.FAKE_RANDOM,
		xor1 = RampingReward.XOR1,
		xor2 = RampingReward.XOR2
	};

	private FuzzedInt fuzzedAmount;
	public string use;
	public TagEnum type;
	public int amount {
		get {
			return fuzzedAmount.Get(ref RampingReward.rampingCoefficients);
		}
		
		set {
			fuzzedAmount.Set(ref RampingReward.rampingCoefficients, value);
		}
	}
	public float time;
	
	public RampingReward(string use, TagEnum type, int amount, float time)
	{
        // Must run before the amount assignment below, because that assignment goes through
        // fuzzedAmount.Set.
        this.fuzzedAmount = FuzzedInt.Create(ref RampingReward.rampingCoefficients, 0);
		this.use = use;
		this.type = type;
		this.amount = amount;
		this.time = time;
	}
}

public class GoldMineHelperConfig
{
	public int maxUses;				// Number of times the mine can be used
	public int numCitizens;			// number of citizens it consumes

	public int level1until;			// Time at which the gold mine starts dropping at level 2		
	public int level2until;			// Time at which the gold mine starts dropping at level 3		

	public List<RampingReward> rampingRewards;
	
	public GoldMineHelperConfig(XmlNode config)
	{
		numCitizens = Util.XmlInt(config, "numCitizens");
		maxUses = Util.XmlInt(config, "uses");
		level1until = Util.XmlInt(config, "level1until");
		level2until = Util.XmlInt(config, "level2until");

		XmlNodeList rampingNodes = config.SelectNodes("rampingRewards/reward");
		rampingRewards = new List<RampingReward>();
		foreach (XmlNode node in rampingNodes)
		{
			// The use label comes from the number value and is kept as a string, not parsed to an
			// int.
			string use = Util.XmlString(node, "number");
			TagEnum type = Util.XmlTagEnum(node, "type");
			int amount = Util.XmlInt(node, "amount");
			float time = Util.XmlFloat(node,"time");
			
			rampingRewards.Add(new RampingReward(use, type, amount, time));
		}
	}
}
