/*
 * Parses rails, each an id with an ordered list of steps, and finds one by id in
 * Main.gameConfig.rails.
 */
using System.Collections.Generic;
using System.Xml;

public class RailConfig
{
    public string id;
    public List<RailStepConfig> railSteps;

    public RailConfig() {}

    /// <summary>
    /// Compares ids with string equality and returns the first match, or null if there is none, so
    /// it depends on gameConfig having loaded the rails.
    /// </summary>
    public static RailConfig GetRailConfig(string raildId)
    {
        foreach (RailConfig rc in Main.gameConfig.rails)
        {
            if (rc.id == raildId) return rc;
        }
        return null;
    }

    public static List<RailConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<RailConfig> list = new List<RailConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            RailConfig rail = RailConfig.GetByXml(node);
            list.Add(rail);
        }
        return list;
    }

    static public RailConfig GetByXml(XmlNode node)
    {
        return new RailConfig()
        {
            id = Util.XmlString(node, "id"),
            railSteps = RailStepConfig.GetManyByXml(node.SelectNodes("railStep"))
        };
    }
}
