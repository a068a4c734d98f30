/*
 * Holds one huntable object's settings read from XML: citizens consumed, hunt and harvest times,
 * the resource tag, maximum health and the reward amount. The reward amount sits in a private
 * FuzzedInt and is read and written only through rewardAmount, whose accessors pass the static
 * huntCoefficients by reference. GetByXml constructs the instance first, which creates the
 * FuzzedInt at 0, and then assigns each parsed value.
 */
using UnityEngine;
using Zalririo;
using System.Xml;

public class HuntableConfig
{
	private const int FAKE_RANDOM = 123456789;
	private const uint XOR1 = 2749748137;
	private const uint XOR2 = 4126794961;

	public static FuzzingCoefficients huntCoefficients = new FuzzingCoefficients
	{
		random = HuntableConfig.FAKE_RANDOM,
		xor1 = HuntableConfig.XOR1,
		xor2 = HuntableConfig.XOR2
	};

	public int numCitizensConsumed;
	public float totalHuntTime;						// time to kill the object
	public float totalHarvestTime;					// time to harvest the object
	public TagEnum resourceKey;						// the resource this harvest yield
	public int maxHealth;							// total hp of the object
	private FuzzedInt fuzzedAmount;
	public int rewardAmount 
	{
		get {
			return fuzzedAmount.Get(ref HuntableConfig.huntCoefficients);
		}
		
		set {
			fuzzedAmount.Set(ref HuntableConfig.huntCoefficients, value);
		}
	}

    public HuntableConfig() {
        this.fuzzedAmount = FuzzedInt.Create(ref HuntableConfig.huntCoefficients, 0);
    }
	
	public static HuntableConfig GetByXml(XmlNode xml)
	{
		HuntableConfig config = new HuntableConfig();
		
		// numCitizensConsumed is read from the value named numCitizens, and the hunt time below
		// comes from totalTime.
		config.numCitizensConsumed = Util.XmlInt(xml, "numCitizens");
		config.totalHuntTime = Util.XmlFloat(xml, "totalTime");
		config.totalHarvestTime = Util.XmlFloat(xml, "harvestTime");
		config.resourceKey = Util.XmlTagEnum(xml, "resourceKey");
		config.rewardAmount = Util.XmlInt(xml, "amount");
		config.maxHealth = Util.XmlInt(xml, "health");
		
		return config;
	}
};
