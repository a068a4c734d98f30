/*
 * Holds collectible definitions read from XML and finds them by tag in the loaded game config.
 * GetByXml builds one entry per node and GetManyByXml keeps node order. Get scans
 * Main.gameConfig.collectibles, so it works only after that list is loaded.
 */
using System.Collections.Generic;
using System.Xml;

public class CollectibleConfig
{
	public TagEnum tag;
	/// <summary>
	/// The name and description fields hold default text; nameID and descriptionID go with them
	/// when the getters call LocMgr.
	/// </summary>
	string name;
	string description;
	int descriptionID;
    public int crownValue;
	int nameID;

	public CollectibleConfig()
	{
	}

	/// <summary>
	/// Passes both the XML text and its numeric ID to LocMgr, which returns the string to show.
	/// </summary>
	public string GetDescription()
	{
		return LocMgr.instance.Get(description, descriptionID);
	}

	public string GetDisplayName()
	{
		return LocMgr.instance.Get(name, nameID);
	}


	/// <summary>
	/// Linear scan where the first entry with a matching tag wins; null means no match.
	/// </summary>
	public static CollectibleConfig Get (TagEnum tag)
	{
		foreach (var config in Main.gameConfig.collectibles)
		{
			if (config.tag == tag)
				return config;
		}

		return null;
	}

	public static CollectibleConfig GetByXml(XmlNode node)
	{
		CollectibleConfig config = new CollectibleConfig ();
        config.tag = Util.XmlTagEnumNoEdit(node, "id");
		config.name = Util.XmlString(node, "name");
		config.description = Util.XmlString(node, "description");
        config.crownValue = Util.XmlInt(node, "crownValue");
		config.nameID = Util.XmlInt(node, "nameID");
		config.descriptionID = Util.XmlInt(node, "descriptionID");

		return config;
	}
	
	public static List<CollectibleConfig> GetManyByXml (XmlNodeList nodes)
	{
		List<CollectibleConfig> list = new List<CollectibleConfig> ();
		foreach (XmlNode node in nodes) {
			CollectibleConfig config = CollectibleConfig.GetByXml (node);
			list.Add (config);
		}
		
		return list;
	}
}
