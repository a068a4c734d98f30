using System;
using System.Collections.Generic;
using System.Xml;

public class AchievementConfig
{
    public TagEnum name;
    public string displayName;
    public string count_type;
    public TagEnum lifetimeStat;
    public bool isStreak; 
    public TagEnum streakTempCounter;
    public TagEnum streakPermanentCounter;

    public int displayNameID;
    public List<AchievementTierConfig> tiers;

    public AchievementConfig()
    {
    }

    /*
    * "GetManyByXml"
    * Purpose: this method returns a list of Achievement objects given a list of game config XmlNodes. Used for loading in gemeconfig.xml
    * */
    public static List<AchievementConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<AchievementConfig> list = new List<AchievementConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            AchievementConfig config = GetByXml(node);
            list.Add(config);
        }
        return list;
    }

    /*
    * "GetByXml"
    * Purpose: this method returns a specific achievement object given a node that corresponds to a particular achievement
    * */
    public static AchievementConfig GetByXml(XmlNode node)
    {
        AchievementConfig config = new AchievementConfig();
        config.name = Util.XmlTagEnumNoEdit(node, "name");
        config.displayName = Util.XmlString(node, "displayName");
		config.displayNameID = Util.XmlInt(node, "displayNameID");
        config.count_type = Util.XmlString(node, "count_type");
        config.lifetimeStat = Util.XmlTagEnumNoEdit(node, "lifetimeStat");
        config.tiers = AchievementTierConfig.GetManyByXml(node.SelectNodes("tier"));

        config.streakTempCounter = Util.XmlTagEnumNoEdit(node, "tempCounter");
        config.streakPermanentCounter = Util.XmlTagEnumNoEdit(node, "permanentCounter");

        // A streak is defined purely by the presence of a tempCounter; permanentCounter is not
        // consulted.
        config.isStreak = !(config.streakTempCounter == TagEnum.NULL);

        return config;
    }

}

/// <summary>
/// Tiers are kept in document order; number is read from XML and not checked against position.
/// </summary>
public class AchievementTierConfig
{
    public int number;
    public int amount;
    public string description;
	public int descriptionID;
    public List<DeltaConfig> persistentPlayerDeltas;

    public string achievementId;

    /*
    * "GetManyByXml"
    * Purpose: this method returns a list of AchievementTier objects given a list of game config XmlNodes. Used for loading in gemeconfig.xml
    * */
    public static List<AchievementTierConfig> GetManyByXml(XmlNodeList xmlNodeList)
    {
        List<AchievementTierConfig> list = new List<AchievementTierConfig>();
        foreach (XmlNode node in xmlNodeList)
        {
            AchievementTierConfig config = GetByXml(node);
            list.Add(config);
        }
        return list;
    }

    /*
    * "GetByXml"
    * Purpose: this method returns a specific achievement tier object given a node that corresponds to a particular achievement tier
    * */
    public static AchievementTierConfig GetByXml(XmlNode node)
    {
        AchievementTierConfig config = new AchievementTierConfig();
        config.number = Util.XmlInt(node, "number");
        config.amount = Util.XmlInt(node, "amount");
		config.descriptionID = Util.XmlInt(node, "descriptionID");
        // The description is formatted once at load with the tier amount as {0}, digit-grouped by
        // NumericFormatter; a literal brace in the text must be doubled or String.Format throws.
        // descriptionID is stored separately and is not formatted here.
        config.description = String.Format(Util.XmlString(node, "description"),NumericFormatter.ToDelimitedString(config.amount));
        config.persistentPlayerDeltas = DeltaConfig.GetManyByXml(node.SelectNodes("persistentPlayerDeltas/delta"));

        config.achievementId = Util.XmlString(node, "achievementID");

        return config;
    }

}
