/*
 * Parses campaign maps from XML: a campaign holds its reward list plus the dots and edges of its
 * map, each built in document order by the nested type's GetManyByXml. At run time, dots answer
 * star queries by joining the current campaign from campaignMgr with their own id to form a key.
 * GetCampaignConfig searches Main.gameConfig.campaigns, so it only finds campaigns after that list
 * has been loaded.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class CampaignEdgeConfig
{
    /// <summary>
    /// origin and destination are plain integers from the edge element's attributes; nothing here
    /// checks them against the dot ids.
    /// </summary>
    public int origin;
    public int destination;

    public CampaignEdgeConfig() {}

    public static List<CampaignEdgeConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<CampaignEdgeConfig> list = new List<CampaignEdgeConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            CampaignEdgeConfig campaignEdge = campaignEdge = CampaignEdgeConfig.GetByXml(node);
            list.Add(campaignEdge);
        }
        return list;
    }

    static public CampaignEdgeConfig GetByXml(XmlNode node)
    {
        return new CampaignEdgeConfig()
        {
            origin = Util.XmlInt(node, "origin"),
            destination = Util.XmlInt(node, "destination")
        };
    }
}

public class CampaignDotConfig
{
    public int id;
    public string displayName;
    public string spriteName;
    public string mapFile;
    public bool canAttack;
    public string description;
    public int displayNameID;
    public int descriptionID;
    public Vector3 position;
    public List<DeltaConfig> rewards;
    public string completionMessage;
    public string postDescription;
    public bool hasReward;
    public TagEnum lifetimeStat;
    public bool hasKhan;
    public string ftue;

    public CampaignDotConfig() {}

    /// <summary>
    /// Builds the lookup key as the current campaign, an underscore, then the dot id. For example,
    /// campaign C with id 3 gives "C_3", and campaignMgr is asked for the STARS resource stored
    /// under that key.
    /// </summary>
    public int GetStarCount()
    {
        string nextMission = Main.GetInstance().campaignMgr.GetCurrentCampaign()+"_"+id;
        return Main.GetInstance().campaignMgr.GetResourceForCampaign(nextMission, TagEnum.STARS);
    }

    /// <summary>
    /// Repeats the key building of GetStarCount and treats 5 or more stars as the maximum, so both
    /// methods must keep the same key format.
    /// </summary>
    public bool HasMaxStars()
    {
        string nextMission = Main.GetInstance().campaignMgr.GetCurrentCampaign()+"_"+id;
        int stars = Main.GetInstance().campaignMgr.GetResourceForCampaign(nextMission, TagEnum.STARS);
        return stars>=5;
    }

    public static List<CampaignDotConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<CampaignDotConfig> list = new List<CampaignDotConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            CampaignDotConfig campaignDot = CampaignDotConfig.GetByXml(node);
            list.Add(campaignDot);
        }
        return list;
    }

    /// <summary>
    /// Rewards are always a non-null list, empty when the element has no rewards/resource child.
    /// </summary>
    static public CampaignDotConfig GetByXml(XmlNode node)
    {
        CampaignDotConfig campaignDot = new CampaignDotConfig();
        campaignDot.id = Util.XmlInt(node, "id");
        campaignDot.displayName = Util.XmlString(node, "displayName");
        campaignDot.spriteName = Util.XmlString(node, "spriteName");
        campaignDot.mapFile = Util.XmlString(node, "mapFile");
        campaignDot.canAttack = Util.XmlBool(node, "canAttack");
        campaignDot.description = Util.XmlString(node, "description");
        campaignDot.displayNameID = Util.XmlInt(node, "displayNameID");
        campaignDot.descriptionID = Util.XmlInt(node, "descriptionID");
        // position comes from the x and y of a child position element, with z fixed at 0.
        XmlNode positionNode = node.SelectSingleNode("position");
        campaignDot.position = new Vector3(Util.XmlFloat(positionNode, "x"), Util.XmlFloat(positionNode, "y"), 0);
        campaignDot.completionMessage = Util.XmlString(node, "completionMessage");
        campaignDot.postDescription = Util.XmlString(node, "postDescription");
        campaignDot.ftue = Util.XmlString(node, "ftue");
        campaignDot.lifetimeStat = Util.XmlTagEnumNoEdit(node, "lifetimeStat");
        campaignDot.hasKhan = Util.XmlBool(node, "hasKhan");

        campaignDot.rewards = new List<DeltaConfig>();
        foreach(XmlNode n in node.SelectNodes("rewards/resource"))
        {
            campaignDot.rewards.Add(DeltaConfig.GetFromXmlNoMax(n));
        }

        // hasReward is derived once at parse time, so it goes stale if rewards is changed later.
        campaignDot.hasReward = campaignDot.rewards.Count > 0;

        return campaignDot;
    }
}

public class CampaignConfig
{
    public TagEnum id;
    public string displayName;
    public int displayNameId;
    public List<DeltaConfig> rewards;
    public List<CampaignDotConfig> campaignDots;
    public List<CampaignEdgeConfig> campaignEdges;

    public CampaignConfig() {}

    // Since campaignIds aren't lined up to the spreadsheet numbers, and some of them are missing. KISS and do for-loops, even though they're 30 in number.
    // Worst case it takes on average 15 loops for 30,000 campaigns. Not good, but no mission criticial stuff.

    public static CampaignConfig GetCampaignConfig(TagEnum campaignID)
    {
        // A linear scan that returns the first campaign whose id matches, or null when none does,
        // so callers must handle null.
        foreach(CampaignConfig cc in Main.gameConfig.campaigns)
        {
            if (cc.id == campaignID) return cc;
        }

        return null;
    }

    public static List<CampaignConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<CampaignConfig> list = new List<CampaignConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            CampaignConfig campaign = CampaignConfig.GetByXml(node);
            list.Add(campaign);
        }
        return list;
    }

    /// <summary>
    /// Rewards come from DeltaConfig.GetFromXmlNoMax on each campaignRewards/resource child. Dots
    /// and edges come from dots/dot and edges/edge and keep document order.
    /// </summary>
    static public CampaignConfig GetByXml(XmlNode node)
    {
        CampaignConfig campaignConfig = new CampaignConfig();
        campaignConfig.id = Util.XmlTagEnumNoEdit(node, "id");
        campaignConfig.displayName = Util.XmlString(node, "displayName");
        campaignConfig.displayNameId = Util.XmlInt(node, "displayNameID");
        campaignConfig.rewards = new List<DeltaConfig>();
        foreach(XmlNode n in node.SelectNodes("campaignRewards/resource"))
        {
            campaignConfig.rewards.Add(DeltaConfig.GetFromXmlNoMax(n));
        }
        campaignConfig.campaignDots = CampaignDotConfig.GetManyByXml(node.SelectNodes("dots/dot"));
        campaignConfig.campaignEdges = CampaignEdgeConfig.GetManyByXml(node.SelectNodes("edges/edge"));

        return campaignConfig;
    }
}
