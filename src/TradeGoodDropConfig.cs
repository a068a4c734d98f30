/*
 * Maps a source tag to a trade good and to a list of marble loot entries read from its age child
 * elements. Get finds the config for a source in Main.gameConfig.tradeGoodDrops, and
 * GetMarbleLootEntry then picks one of its entries by key.
 */
using System.Collections.Generic;
using System.Xml;

public class TradeGoodDropConfig
{
	/// <summary>
	/// Linear scan where the first config with this sourceKey wins; returns null when none matches.
	/// </summary>
	public static TradeGoodDropConfig Get (TagEnum sourceKey)
	{
		foreach (TradeGoodDropConfig tradeGoodDrop in Main.gameConfig.tradeGoodDrops) {
			if (tradeGoodDrop.sourceKey == sourceKey)
				return tradeGoodDrop;
		}
		return null;
	}

	public TagEnum sourceKey;
	public TagEnum tradeGoodKey;
	public List<MarbleLootTableEntryConfig> marbleLootTableEntries;
	
	public TradeGoodDropConfig()
	{
	}

	/// <summary>
	/// Matches num against each entry's key, not its position in the list, and returns null when no
	/// key matches.
	/// </summary>
	public MarbleLootTableEntryConfig GetMarbleLootEntry (int num)
	{
		foreach (MarbleLootTableEntryConfig marbleLootTableEntry in marbleLootTableEntries) {
			if (marbleLootTableEntry.key == num)
				return marbleLootTableEntry;
		}
		return null;
	}

	public static TradeGoodDropConfig GetByXml(XmlNode node)
	{
		TradeGoodDropConfig config = new TradeGoodDropConfig ();
		config.sourceKey = Util.XmlTagEnumNoEdit(node, "sourceKey");
		config.tradeGoodKey = Util.XmlTagEnumNoEdit(node, "tradeGoodKey");
	    config.marbleLootTableEntries = MarbleLootTableEntryConfig.GetManyByXml(node.SelectNodes("age"));

	    return config;
	}
	
	public static List<TradeGoodDropConfig> GetManyByXml (XmlNodeList nodes)
	{
		List<TradeGoodDropConfig> list = new List<TradeGoodDropConfig> ();
		foreach (XmlNode node in nodes) {
			TradeGoodDropConfig config = TradeGoodDropConfig.GetByXml (node);
			list.Add (config);
		}
		
		return list;
	}
}
