/*
 * Builds localizable strings from three XML shapes, each giving an id, a default text and a
 * numeric ID. Misc entries use id/text/textID, tag descriptions use tag/description/descriptionID,
 * and flavor entries use id/value/valueID. The GetMany methods collect them into dictionaries
 * keyed by that id.
 */
using System.Collections.Generic;
using System.Xml;

public class LocStringConfig
{
	public string id;
	public string text;
	public int locID;

	public LocStringConfig()
	{
	}

	/// <summary>
	/// Hands the default text and its numeric ID to LocMgr, which returns the string to show.
	/// </summary>
	public string GetText()
	{
		return LocMgr.instance.Get(text, locID);
	}

	public static Dictionary <string, LocStringConfig> GetManyMiscByXml(XmlNodeList xmlNodeList)
	{
		Dictionary<string, LocStringConfig> miscDict = new Dictionary<string, LocStringConfig>();
		
		foreach (XmlNode node in xmlNodeList)
		{
			LocStringConfig config = GetMiscByXml(node);
			// Indexer assignment means a repeated id replaces the earlier entry instead of
			// throwing.
			miscDict[config.id] = config;
		}
		return miscDict;
	}

    public static Dictionary<TagEnum, LocStringConfig> GetManyTagDescriptionsByXml(XmlNodeList xmlNodeList)
    {
        // Keys are tags parsed from each entry's tag string and compared through TagEnumComparer.
        // Two strings that parse to the same tag leave only the later entry.
        Dictionary<TagEnum, LocStringConfig> tagDict = new Dictionary<TagEnum, LocStringConfig>(TagEnumComparer.Instance);

        foreach (XmlNode node in xmlNodeList)
        {
            LocStringConfig config = GetTagDescriptionByXml(node);
            tagDict[Tag.GetTagFromString(config.id)] = config;
        }
        return tagDict;
    }
	
	public static LocStringConfig GetTagDescriptionByXml(XmlNode node)
	{
		return new LocStringConfig
		{
			id = Util.XmlString(node, "tag"),
			text = Util.XmlString(node, "description"),
			locID = Util.XmlInt(node, "descriptionID"),
		};
	}
	
	public static LocStringConfig GetMiscByXml(XmlNode node)
	{
		return new LocStringConfig
		{
			id = Util.XmlString(node, "id"),
			text = Util.XmlString(node, "text"),
			locID = Util.XmlInt(node, "textID"),
		};
	}

    public static Dictionary<string, LocStringConfig> GetManyFlavorByXml(XmlNodeList xmlNodeList)
    {
        Dictionary<string, LocStringConfig> flavorDict = new Dictionary<string, LocStringConfig>();

        foreach (XmlNode node in xmlNodeList)
        {
            LocStringConfig config = GetFlavorByXml(node);
            // As with the misc dictionary, the last entry with a given id wins.
            flavorDict[config.id] = config;
        }
        return flavorDict;
    }

    public static LocStringConfig GetFlavorByXml(XmlNode node)
    {
        return new LocStringConfig
        {
            id = Util.XmlString(node, "id"),
            text = Util.XmlString(node, "value"),
			locID = Util.XmlInt(node, "valueID"),
        };
    }

	
}
