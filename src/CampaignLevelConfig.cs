using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Gating data for a campaign: the campaign and dot that must be done first, and the age.
/// </summary>
public class CampaignLevelConfig
{
    public TagEnum campaignId;
    public int level;
    public TagEnum requiredCampaign;
    public int requiredDot;
    public int age;

    public CampaignLevelConfig() {}

    // Since campaignIds aren't lined up to the spreadsheet numbers, and some of them are missing. KISS and do for-loops, even though they're 30 in number.
    // Worst case it takes on average 15 loops for 30,000 campaigns. Not good, but no mission criticial stuff.

    public static CampaignLevelConfig GetCampaignLevelConfig(TagEnum campaignId)
    {
        foreach(CampaignLevelConfig clc in Main.gameConfig.campaignLevels)
        {
            if (clc.campaignId == campaignId) return clc;
        }

        return null;
    }

    /// <summary>
    /// Looks up by level number instead; again first match wins and null means not found.
    /// </summary>
    public static CampaignLevelConfig GetCampaignLevelConfig(int level)
    {
        foreach(CampaignLevelConfig clc in Main.gameConfig.campaignLevels)
        {
            if (clc.level == level) return clc;
        }

        return null;
    }

    public static List<CampaignLevelConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<CampaignLevelConfig> list = new List<CampaignLevelConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            CampaignLevelConfig campaignLevel = CampaignLevelConfig.GetByXml(node);
            list.Add(campaignLevel);
        }
        return list;
    }

    static public CampaignLevelConfig GetByXml(XmlNode node)
    {
        // The XML attributes "reqCampaign" and "reqDot" fill requiredCampaign and requiredDot.
        return new CampaignLevelConfig()
        {
            campaignId = Util.XmlTagEnumNoEdit(node, "id"),
            level = Util.XmlInt(node, "level"),
            requiredCampaign = Util.XmlTagEnumNoEdit(node, "reqCampaign"),
            requiredDot = Util.XmlInt(node, "reqDot"),
            age = Util.XmlInt(node, "age")
        };
    }
}
