/*
 * Loads expansion settings from XML: a citizen cost, per-age limits, ramping costs and spawn-group
 * tiers. The static helpers read Main.gameConfig.expansions rather than the instance they are
 * called on, so the config must be loaded before they run.
 */
using System.Collections.Generic;
using System.Xml;

public class ExpansionsConfig
{
    public int citizenCost;
    public Dictionary<int, int> ageLimits;
    List<ExpansionCost> rampingCosts;
    List<ExpansionClearConfig> expansionClears;

    public ExpansionsConfig()
    {
    }

    public static ExpansionsConfig GetByXml(XmlNode node)
    {
        ExpansionsConfig config = new ExpansionsConfig();
        config.citizenCost = Util.XmlInt(node, "citizenCost");

        config.ageLimits = new Dictionary<int,int>();
        // Each limit maps an age to an amount; a repeated age overwrites the earlier value.
        foreach (XmlNode limitNode in node.SelectNodes("ageLimits/limit")) {
            config.ageLimits[Util.XmlInt(limitNode, "age")] = Util.XmlInt(limitNode, "amount");
        }

        config.rampingCosts = ExpansionCost.GetManyByXml(node.SelectNodes("rampingCosts/cost"));
        // Clear tiers come from spawnGroups/tier elements and are found later by their number
        // field.
        config.expansionClears = ExpansionClearConfig.GetManyByXml(node.SelectNodes("spawnGroups/tier"));

        return config;
    }

    public static int GetNumRampingCosts()
    {
        return Main.gameConfig.expansions.rampingCosts.Count;
    }

	public ExpansionClearConfig GetExpansionClear(int tier)
	{
		foreach (ExpansionClearConfig expansionClear in expansionClears)
		{
			if (expansionClear.number == tier)
				return expansionClear;
		}

		return null;
	}

    /// <summary>
    /// expansionNum is zero-based while cost numbers in the XML start at 1: expansionNum 0 returns
    /// the cost numbered 1. Returns null when no cost has that number.
    /// </summary>
    public static ExpansionCost GetRampingCost(int expansionNum)
    {
        foreach (ExpansionCost config in Main.gameConfig.expansions.rampingCosts)
        {
            if (config.number == expansionNum + 1)
                return config;
        }

        return null;
    }

    /// <summary>
    /// With 5 ramping costs this asks for expansionNum 4, which is the cost numbered 5.
    /// </summary>
    public static ExpansionCost GetMaxRampingCost()
    {
        return GetRampingCost(GetNumRampingCosts() - 1);
    }
}
