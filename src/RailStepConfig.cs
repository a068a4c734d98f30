/*
 * Parses a rail step into its tags and a name-to-value map of attributes, and offers typed reads
 * of that map.
 */
using System;
using System.Collections.Generic;
using System.Xml;

public class RailStepConfig
{
    public List<TagEnum> tags;
    public Dictionary<string,string> attribs;

    public RailStepConfig() {}

    /// <summary>
    /// A missing key gives null, which Convert.ToInt32 turns into 0. A present but non-numeric
    /// value throws FormatException.
    /// </summary>
    public int GetAttribInt(string key)
    {
        return Convert.ToInt32(GetAttribValue(key));
    }

    public string GetAttribValue(string key)
    {
        string val;
        bool hasAttrib = attribs.TryGetValue(key, out val);
        // TryGetValue leaves val null on a miss, so a missing key returns null.
        if (!hasAttrib) return null;
        return val;
    }

    public static List<RailStepConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<RailStepConfig> list = new List<RailStepConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            RailStepConfig railStep = RailStepConfig.GetByXml(node);
            list.Add(railStep);
        }
        return list;
    }

    static public RailStepConfig GetByXml(XmlNode node)
    {
        RailStepConfig result = new RailStepConfig();

        // add all tags
        result.tags = new List<TagEnum>();
        foreach (XmlNode tagXmlNode in node.SelectNodes("tags/tag"))
        {
            TagEnum tagEnum = Util.XmlTagEnumNoEdit(tagXmlNode, "value");
            result.tags.Add(tagEnum);
        }

        // add all attributes for this rail step
        result.attribs = new Dictionary<string, string>();
        // A repeated name overwrites the earlier value. A TALKING_HEAD_TEXT entry also writes its
        // valueID under TALKING_HEAD_TEXT_ID, replacing any entry of that name read before it.
        foreach (XmlNode attribXmlNode in node.SelectNodes("attribs/attrib"))
        {
            string key = Util.XmlString(attribXmlNode, "name");
            result.attribs[key] = Util.XmlString(attribXmlNode, "value");

            // Attribute is a talking head, grab the text id as well
            if (key == "TALKING_HEAD_TEXT")
            {
                result.attribs["TALKING_HEAD_TEXT_ID"] = Util.XmlString(attribXmlNode, "valueID");;
            }
        }

        return result;
    }
}
