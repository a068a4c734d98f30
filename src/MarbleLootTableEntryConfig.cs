/*
 * Reads loot-table entries of five integers each from XML and keeps them in node order.
 * TradeGoodDropConfig loads them from its age elements and finds one by key.
 */
using System.Collections.Generic;
using System.Xml;

public class MarbleLootTableEntryConfig
{
    /// <summary>
    /// This is the value that TradeGoodDropConfig.GetMarbleLootEntry compares against. It is not
    /// checked for uniqueness here.
    /// </summary>
    public int key;
    public int luckyMarbles;
    public int totalMarbles;
    public int minAmount;
	public int maxAmount;

    public static MarbleLootTableEntryConfig GetByXml(XmlNode node)
    {
        MarbleLootTableEntryConfig config = new MarbleLootTableEntryConfig();

        config.key = Util.XmlInt(node, "key");
        config.luckyMarbles = Util.XmlInt(node, "luckyMarbles");
        config.totalMarbles = Util.XmlInt(node, "totalMarbles");
        config.minAmount = Util.XmlInt(node, "minAmount");
        config.maxAmount = Util.XmlInt(node, "maxAmount");

        return config;
    }

    /// <summary>
    /// Returns an empty list when the node list is empty.
    /// </summary>
    public static List<MarbleLootTableEntryConfig> GetManyByXml(XmlNodeList nodes)
    {
        List<MarbleLootTableEntryConfig> list = new List<MarbleLootTableEntryConfig>();
        foreach (XmlNode node in nodes)
        {
            MarbleLootTableEntryConfig config = MarbleLootTableEntryConfig.GetByXml(node);
            list.Add(config);
        }

        return list;
    }
	
}
