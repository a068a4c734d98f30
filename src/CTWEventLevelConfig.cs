using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Scheduling data for a timed event: when it starts, when it resets and how long it lasts.
/// </summary>
public class CTWEventLevelConfig
{
    public TagEnum ctwEventId;
    public int level;
    public int age;
    public DateTime startTime;
    public DateTime resetTime;
    public double durationInMinutes;

    public CTWEventLevelConfig() {}

    // Since ctwEventIds aren't lined up to the spreadsheet numbers, and some of them are missing. KISS and do for-loops, even though they're 30 in number.
    // Worst case it takes on average 15 loops for 30,000 ctwEvents. Not good, but no mission criticial stuff.

    public static CTWEventLevelConfig GetCTWEventLevelConfig(TagEnum ctwEventId)
    {
        foreach(CTWEventLevelConfig clc in Main.gameConfig.ctwEventLevels)
        {
            if (clc.ctwEventId == ctwEventId) return clc;
        }

        return null;
    }

    /// <summary>
    /// Lookup by level; first match wins, null when no entry has that level.
    /// </summary>
    public static CTWEventLevelConfig GetCTWEventLevelConfig(int level)
    {
        foreach(CTWEventLevelConfig clc in Main.gameConfig.ctwEventLevels)
        {
            if (clc.level == level) return clc;
        }

        return null;
    }

    public static List<CTWEventLevelConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<CTWEventLevelConfig> list = new List<CTWEventLevelConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            CTWEventLevelConfig campaignLevel = CTWEventLevelConfig.GetByXml(node);
            list.Add(campaignLevel);
        }
        return list;
    }

    static public CTWEventLevelConfig GetByXml(XmlNode node)
    {
        // Times are parsed by Util.XmlDateTime, so their format and time zone follow that helper.
        return new CTWEventLevelConfig()
        {
            ctwEventId = Util.XmlTagEnumNoEdit(node, "id"),
            level = Util.XmlInt(node, "level"),
            age = Util.XmlInt(node, "age"),
            startTime = Util.XmlDateTime(node, "startTime"),
            resetTime = Util.XmlDateTime(node, "resetTime"),
            durationInMinutes = Util.XmlDouble(node, "durationInMinutes")
        };
    }
}
