using System.Collections.Generic;
using System.Xml;

// warning: CTW Event = leader event!
public class CTWEventConfig
{
    public TagEnum id;
    public string displayName;
    public int displayNameId;
    public List<DeltaConfig> rewards;
    public List<CampaignDotConfig> campaignDots;
    public List<CampaignEdgeConfig> campaignEdges;

    public CTWEventConfig() {}

    // Since campaignIds aren't lined up to the spreadsheet numbers, and some of them are missing. KISS and do for-loops, even though they're 30 in number.
    // Worst case it takes on average 15 loops for 30,000 campaigns. Not good, but no mission criticial stuff.

    public static CTWEventConfig GetCTWEventConfig(TagEnum ctwEventID)
    {
        foreach(CTWEventConfig cc in Main.gameConfig.ctwEvents)
        {
            if (cc.id == ctwEventID) return cc;
        }

        return null;
    }

    public static List<CTWEventConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<CTWEventConfig> list = new List<CTWEventConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            CTWEventConfig ctwEvent = CTWEventConfig.GetByXml(node);
            list.Add(ctwEvent);
        }
        return list;
    }

    static public CTWEventConfig GetByXml(XmlNode node)
    {
        CTWEventConfig ctwEventConfig = new CTWEventConfig();
        ctwEventConfig.id = Util.XmlTagEnumNoEdit(node, "id");
        ctwEventConfig.displayName = Util.XmlString(node, "displayName");
        ctwEventConfig.displayNameId = Util.XmlInt(node, "displayNameID");
        ctwEventConfig.rewards = new List<DeltaConfig>();
        foreach(XmlNode n in node.SelectNodes("campaignRewards/resource"))
        {
            ctwEventConfig.rewards.Add(DeltaConfig.GetFromXmlNoMax(n));
        }
        ctwEventConfig.campaignDots = CampaignDotConfig.GetManyByXml(node.SelectNodes("dots/dot"));
        ctwEventConfig.campaignEdges = CampaignEdgeConfig.GetManyByXml(node.SelectNodes("edges/edge"));

        return ctwEventConfig;
    }
}
