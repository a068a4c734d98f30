/*
 * Loads data for randomly built levels from XML. RandomLevelBuilderConfig walks the mongolSpecs
 * tree once in its constructor, turning each mongolLevel node into a MongolLevelConfig and each
 * variant node into a MongolVariantConfig. Each level then reads its own building children into
 * RandomBuildingConfig entries. Comment nodes are skipped in every loop, and all lists keep
 * document order.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class RandomLevelBuilderConfig {
    public List<MongolLevelConfig> mongolLevels;
    public List<MongolVariantConfig> mongolLevelVariants;

    public RandomLevelBuilderConfig(XmlNode root) {
        this.mongolLevels = new List <MongolLevelConfig>();
        this.mongolLevelVariants = new List <MongolVariantConfig>();
        
        // Both paths are relative to root. If a path matches nothing, its loop adds nothing and
        // the list stays empty rather than null.
        XmlNodeList randomLevelNodes = root.SelectNodes("mongolSpecs/mongolLevels/mongolLevel");
        XmlNodeList mongolVariantNodes = root.SelectNodes("mongolSpecs/levelVariants/variant");
       
        foreach (XmlNode node in randomLevelNodes) {
            if (node.NodeType == XmlNodeType.Comment)
                continue;

            MongolLevelConfig config = MongolLevelConfig.GetByXml(node);
            this.mongolLevels.Add (config);        

        }

        foreach (XmlNode node in mongolVariantNodes)
        {
            if (node.NodeType == XmlNodeType.Comment)
                continue;
            MongolVariantConfig config = MongolVariantConfig.GetByXml(node);
            this.mongolLevelVariants.Add (config);
        }

    }
}

public class MongolLevelConfig {
    public bool hasKhan;
    public string mapFile;
    public int level;
    public int age;
    /// <summary>
    /// Kept as the raw string from XML; nothing here splits it or checks it against variant
    /// numbers.
    /// </summary>
    public string excludedVariants;
    public List<RandomBuildingConfig> levelBuildings;
    public string ftue;

    /// <summary>
    /// Reads every field straight from the node; GetByXml only wraps this constructor.
    /// </summary>
    public MongolLevelConfig(XmlNode node) {
        this.levelBuildings = new List<RandomBuildingConfig>();
        this.hasKhan = Util.XmlBool(node, "hasKhan");
        this.mapFile = Util.XmlString(node, "mapFile");
        this.level = Util.XmlInt(node, "level");
        this.age = Util.XmlInt(node, "age");
        this.excludedVariants = Util.XmlString(node, "excludedVariants");
        this.ftue = Util.XmlString(node, "ftue");
        XmlNodeList buildings = node.SelectNodes("building");
        foreach (XmlNode building in buildings) {
            if (building.NodeType == XmlNodeType.Comment)
                continue;

            RandomBuildingConfig buildingConfig = RandomBuildingConfig.GetByXml(building);
            levelBuildings.Add (buildingConfig);
        }
    }

    public static MongolLevelConfig GetByXml(XmlNode node) {
        MongolLevelConfig config = new MongolLevelConfig(node);

        return config;
    }
}

public class RandomBuildingConfig {
    public TagEnum buildingType;
    public TagEnum category;
    public int size;
    public int minLevel;
    public int maxLevel;
    public int minNumber;
    public int maxNumber;
    public int minKhanLevel;
    public int maxKhanLevel;

    /// <summary>
    /// A third argument of 1 is passed for every min and max bound, while type, category and size
    /// get none. No bound is compared with its partner, so a min above its max is kept as read.
    /// </summary>
    public static RandomBuildingConfig GetByXml(XmlNode node)
    {
        return new RandomBuildingConfig()
        {
            buildingType = Util.XmlTagEnum(node, "type"),
            category = Util.XmlTagEnum(node, "category"),
            size = Util.XmlInt(node, "size"),
            minLevel = Util.XmlInt(node, "minLevel", 1),
            maxLevel = Util.XmlInt(node, "maxLevel", 1),
            minNumber = Util.XmlInt(node, "minNum", 1),
            maxNumber = Util.XmlInt(node, "maxNum", 1),
            minKhanLevel = Util.XmlInt(node, "minKhanLevel", 1),
            maxKhanLevel = Util.XmlInt(node, "maxKhanLevel", 1)
        };
    }
}

public class MongolVariantConfig {
     public int number;
     public TagEnum type;
     public int buildingSize;
     public int levelDelta;
     public int amount;
     public TagEnum oldBuildingType;
     public TagEnum newBuildingType;

    /// <summary>
    /// Maps one variant node field by field. The type and both building types are read with
    /// Util.XmlTagEnum rather than the NoEdit form used by the helper configs.
    /// </summary>
    public static MongolVariantConfig GetByXml(XmlNode node)
    {
        return new MongolVariantConfig()
        {
            number = Util.XmlInt(node, "number"),
            type = Util.XmlTagEnum(node, "type"),
            buildingSize = Util.XmlInt(node, "buildingSize"),
            levelDelta = Util.XmlInt(node, "levelDelta"),
            amount = Util.XmlInt(node, "amount"),
            oldBuildingType = Util.XmlTagEnum(node, "oldBuildingType"),
            newBuildingType = Util.XmlTagEnum(node, "newBuildingType")
        };
    }

    /// <summary>
    /// Uses the same comment-skipping loop as the constructor above and returns a new list on each
    /// call.
    /// </summary>
    public static List<MongolVariantConfig> GetManyByXml(XmlNodeList nodes)
    {
        List<MongolVariantConfig> result = new List<MongolVariantConfig>();
        foreach (XmlNode node in nodes)
        {
            if (node.NodeType == XmlNodeType.Comment) 
                continue;

            result.Add(GetByXml(node));
        }
        return result;
    }
}
