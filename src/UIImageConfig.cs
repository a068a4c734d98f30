/*
 * Loads UI image settings from XML into a dictionary keyed by id and looks them up through
 * Main.gameConfig.uiImages.
 */
using System.Collections.Generic;
using System.Xml;

public class UIImageConfig
{
    public string id;
    public string collection;
    public string spriteName;
    public string tkSpriteName;

	public UIImageConfig()
	{
	}

    /// <summary>
    /// Returns the loaded entry for id, or null when it is absent; the new instance made first is
    /// replaced and never returned. A null id makes ContainsKey throw ArgumentNullException.
    /// </summary>
    public static UIImageConfig Get(string id)
    {
        UIImageConfig config = new UIImageConfig();
        if (Main.gameConfig.uiImages.ContainsKey(id))
        {
            config = Main.gameConfig.uiImages[id];
            return config;
        }

        return null;
    }

    public static Dictionary<string, UIImageConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        Dictionary<string, UIImageConfig> uiDict = new Dictionary<string, UIImageConfig>();

        foreach (XmlNode node in xmlNodeList)
        {
            UIImageConfig config = GetByXml(node);
            // A repeated id replaces the earlier entry.
            uiDict[config.id] = config;
        }
        return uiDict;
    }

    public static UIImageConfig GetByXml(XmlNode node)
    {
        return new UIImageConfig
        {
            id = Util.XmlString(node, "id"),
            collection = Util.XmlString(node, "collection"),
            spriteName = Util.XmlString(node, "spriteName"),
            tkSpriteName = Util.XmlString(node, "tkSpriteName"),
        };
    }
	
}
