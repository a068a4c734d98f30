/*
 * Defines peace treaties loaded from XML, each with a localized name and description, a duration,
 * a cooldown and a cost. The cost amount is kept as a FuzzedInt built with a shared static set of
 * coefficients. GetCostAmount reads it back with that same set. Get finds a treaty by id in
 * Main.gameConfig.peaceTreaties.
 */
using System.Collections.Generic;
using System.Xml;


public class PeaceTreatyConfig {
    private const int FAKE_RANDOM = 123456789;
    private const uint TREATY_XOR1 = 0xA9E5C2A4;
    private const uint TREATY_XOR2 = 0xE1A4B8A4;
    private const float SECONDS_PER_HOUR = 3600f;
    /// <summary>
    /// This object is passed by reference both to FuzzedInt.Create in GetByXml and to Get in
    /// GetCostAmount, so loading and reading a cost use the same instance.
    /// </summary>
    public static FuzzingCoefficients peaceTreatyCoefficients = new FuzzingCoefficients { random = FAKE_RANDOM, xor1 = TREATY_XOR1, xor2 = TREATY_XOR2 };

	public TagEnum id;
	string displayName;
	string description;
	int displayNameID;
	int descriptionID;
	public float length;
	public float cooldown;
	public TagEnum costKey;
	public FuzzedInt costAmount;

	public int GetCostAmount ()
	{
		return costAmount.Get (ref PeaceTreatyConfig.peaceTreatyCoefficients);
	}

	public string GetDisplayName ()
	{
		// Gives the same result as GetTreatyName.
		return GetTreatyName();
	}

	public string GetTreatyName ()
	{
		return LocMgr.instance.Get (displayName, displayNameID);
	}

	public string GetTreatyDescription ()
	{
		return LocMgr.instance.Get (description, descriptionID);
	}

	/// <summary>
	/// Converts length from hours to seconds, then adds the player's TECH_PEACETREATY_BONUS stat as
	/// a percent. For example, length 2 gives 7200 seconds, and a bonus of 25 gives 7200 × 125 /
	/// 100 = 9000.
	/// </summary>
	public double GetTreatyLength (PlayerModel pm)
	{
		double treatyLength = length * SECONDS_PER_HOUR;
		double peaceTreatyBonus = pm.GetTotalStat (TagEnum.TECH_PEACETREATY_BONUS);
		double bonus = treatyLength * (100 + peaceTreatyBonus) / 100; 
		return bonus;
	}

	public static PeaceTreatyConfig Get (TagEnum tag)
	{
		foreach (PeaceTreatyConfig peaceTreaty in Main.gameConfig.peaceTreaties) {
			if (peaceTreaty.id == tag)
				return peaceTreaty;
		}
		return null;
	}

	public static PeaceTreatyConfig GetByXml (XmlNode node)
	{
		PeaceTreatyConfig config = new PeaceTreatyConfig ();
		config.id = Util.XmlTagEnumNoEdit (node, "id");
		config.displayName = Util.XmlString (node, "displayName");
		config.description = Util.XmlString (node, "description");
		config.length = Util.XmlFloat (node, "length");
		config.cooldown = Util.XmlFloat (node, "cooldown");
		config.costKey = Util.XmlTagEnumNoEdit (node, "costKey");
		config.costAmount = FuzzedInt.Create (ref PeaceTreatyConfig.peaceTreatyCoefficients, Util.XmlInt (node, "costAmount"));
		config.displayNameID = Util.XmlInt (node, "displayNameID");
		config.descriptionID = Util.XmlInt (node, "descriptionID");
		return config;
	}

	public static List<PeaceTreatyConfig> GetManyByXml (XmlNodeList nodes)
	{
		List<PeaceTreatyConfig> list = new List<PeaceTreatyConfig> ();
		foreach (XmlNode node in nodes) {
			PeaceTreatyConfig config = PeaceTreatyConfig.GetByXml (node);
			list.Add (config);
		}

		return list;
	}
}
