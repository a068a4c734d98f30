/*
 * Parses expansion-clear entries, each holding a number, the tags of the objects spawned and the
 * resource rewards.
 */
using System.Collections.Generic;
using System.Xml;

public class ExpansionClearConfig
{
    public int number;
    public List<TagEnum> objectsSpawned;
    public List<DeltaConfig> rewards;

    public ExpansionClearConfig() {}

    public static List<ExpansionClearConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<ExpansionClearConfig> list = new List<ExpansionClearConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            ExpansionClearConfig clear = ExpansionClearConfig.GetByXml(node);
            list.Add(clear);
        }
        return list;
    }

    static public ExpansionClearConfig GetByXml(XmlNode node)
    {
        ExpansionClearConfig expansionClearConfig = new ExpansionClearConfig();
        // number is read from the element's name attribute, not from an attribute called number.
        expansionClearConfig.number = Util.XmlInt(node, "name");

        expansionClearConfig.objectsSpawned = new List<TagEnum>();
        foreach(XmlNode n in node.SelectNodes("group/object"))
        {
            expansionClearConfig.objectsSpawned.Add(Util.XmlTagEnumNoEdit(n, "name"));
        }

        expansionClearConfig.rewards = new List<DeltaConfig>();
        // Each reward pairs a resource's name tag with its amount through DeltaConfig.Get. Objects
        // and resources are gathered from all group children, so several groups merge into one
        // list each.
        foreach(XmlNode n in node.SelectNodes("group/resource"))
        {
            expansionClearConfig.rewards.Add(DeltaConfig.Get(Util.XmlTagEnumNoEdit(n, "name"), Util.XmlInt(n, "amount")));
        }

        return expansionClearConfig;
    }
}
