/*
 * Builds analytics filter settings from XML. GetManyByXml turns each node of a list into one
 * config through GetByXml, which reads the event type and collects every child rule element as a
 * parameter-to-value entry.
 */
using System.Xml;
using System.Collections.Generic;

public class AnalyticsFilterConfig
{
    public string eventType;
    public Dictionary<string, string> rules;

    public AnalyticsFilterConfig()
    {
    }

    public static AnalyticsFilterConfig GetByXml(XmlNode node)
    {
        AnalyticsFilterConfig analyticsFilterConfig = new AnalyticsFilterConfig();

        analyticsFilterConfig.eventType = Util.XmlString(node, "event");

        analyticsFilterConfig.rules = new Dictionary<string, string>();
        XmlNodeList nodes = node.SelectNodes("rule");

        foreach (XmlNode ruleNode in nodes)
        {
            string parameter = Util.XmlString(ruleNode, "parameter");
            string val = Util.XmlString(ruleNode, "value");
            // Assigning through the indexer means a repeated parameter keeps its last rule's value
            // instead of throwing, e.g. two rules for level with 3 then 5 leave 5.
            analyticsFilterConfig.rules[parameter] = val;
        }

        return analyticsFilterConfig;
    }

    public static List<AnalyticsFilterConfig> GetManyByXml(XmlNodeList nodes)
    {
        List<AnalyticsFilterConfig> analyticsFilterConfigs = new List<AnalyticsFilterConfig>();

        foreach (XmlNode node in nodes)
        {
            AnalyticsFilterConfig analyticsFilterConfig = AnalyticsFilterConfig.GetByXml(node);
            analyticsFilterConfigs.Add(analyticsFilterConfig);
        }

        return analyticsFilterConfigs;
    }
}
