/*
 * Holds one gatherable object's settings parsed from XML: citizens needed, the resource tag,
 * gather and regen times, and the amount yielded. The amount lives in a private FuzzedInt and is
 * reached only through the amount property, whose getter and setter both pass the class-wide
 * gatherCoefficients by reference. GetByXml constructs the instance first, so the FuzzedInt exists
 * before the parsed amount is assigned.
 */
using UnityEngine;
using System.Xml;

public class GatherableConfig
{
	private const int FAKE_RANDOM = 123456789;
	private const uint XOR1 = 2833437113;
	private const uint XOR2 = 2779374769;

	/// <summary>
	/// Shared by every GatherableConfig. Each Create, Get and Set call on fuzzedAmount passes this
	/// same static value by reference.
	/// </summary>
	public static FuzzingCoefficients gatherCoefficients = new FuzzingCoefficients {
		random = GatherableConfig.FAKE_RANDOM,
		xor1 = GatherableConfig.XOR1,
		xor2 = GatherableConfig.XOR2
	};

	public int numCitizens;
	public TagEnum resourceKey;		// the resource yielded
	public float gatherTime;		// time to gather resource
	public double regenTime;		// time till object regens for gathering of the resource
	private FuzzedInt fuzzedAmount;
	public int amount 
	{
		get {
			return fuzzedAmount.Get(ref GatherableConfig.gatherCoefficients);
		}
		
		set {
			fuzzedAmount.Set(ref GatherableConfig.gatherCoefficients, value);
		}
	}

    public GatherableConfig() {
        // Initializes fuzzedAmount with 0 through the shared coefficients before GetByXml assigns
        // the parsed amount.
        this.fuzzedAmount = FuzzedInt.Create(ref GatherableConfig.gatherCoefficients, 0);
    }
	
	public static GatherableConfig GetByXml(XmlNode xml)
	{
		GatherableConfig config = new GatherableConfig();
		
		config.numCitizens = Util.XmlInt(xml, "numCitizens");
		config.resourceKey = Util.XmlTagEnum(xml, "resourceKey");
		config.gatherTime = Util.XmlFloat(xml, "gatherTime");
		config.regenTime = Util.XmlDouble(xml, "regenTime");
		config.amount = Util.XmlInt(xml, "amount");
		
		return config;
	}
};
