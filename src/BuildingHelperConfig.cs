/*
 * Parses the helper sections of a building's config XML into plain data objects covering body
 * geometry, troop settings, display assets, tag lists, spawner tables keyed by age and defender
 * timing. Each class reads its node in its constructor or in a static GetByXml, mostly through the
 * Util XML helpers. A few steps read attributes directly and parse them, so a missing attribute
 * there ends in an exception. DisplayConfig depends on DisplayAssetConfig: it builds the asset
 * list first and then fills in each asset's depthSortOffset, which GetByXml leaves unset.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Xml;

/// @see Building
/// @see BuildingHelper
/// @see BuildingHelperConfig Building
/// @see BuildingUpgradeConfig
public class IsoBodyConfig
{
    public Vector3 box;
    public float speed;
    public float touchExtraPadding;
    public float touchExtraCornerRadius;
    public float touchUpOffset;


    /// <summary>
    /// The x, y and z attributes are read directly with float.Parse. Unlike the Util reads below, a
    /// missing one throws NullReferenceException and a non-numeric one throws FormatException.
    /// </summary>
    public IsoBodyConfig(XmlNode config)
    {
        // Set width to a max of 0.5 so we don't accidentally pass some buildings over top cities
        // (structures with a larger width than 0.5 string our cities can interfere with ordering)
        box = Util.ClampV3(new UnityEngine.Vector3(
                float.Parse(config.Attributes["x"].Value),
                float.Parse(config.Attributes["y"].Value),
                float.Parse(config.Attributes["z"].Value)), .5f); // max value .5f
        speed = Util.XmlFloat(config, "speed", 0f);
        // touch area padding and radius
        touchExtraPadding = Util.XmlFloat(config, "touchExtraPadding", 0f);
        touchExtraCornerRadius = Util.XmlFloat(config, "touchExtraCornerRadius", 0f);
        touchUpOffset = Util.XmlFloat(config, "touchUpOffset", 0f);
    }
}

public class TroopHelperConfig
{
    public bool nationSpecific;
    public int nationLevel;
    public int attackAnimations;
    /// enum containing different types of ai. just ai_default right now.
    public TagEnum ai;

    public TroopHelperConfig(XmlNode config)
    {
        nationSpecific = Util.XmlBool(config, "nationSpecific");
        nationLevel = Util.XmlInt(config, "nationLevel");
        attackAnimations = Util.XmlInt(config, "attackAnimations");

        ai = Util.XmlTagEnumNoEdit(config, "ai");
    }
}



/// @see Building
/// @see BuildingHelper
/// @see BuildingHelperConfig Building
public class DisplayAssetConfig
{
    public string state;
    public string layer;
    public string type;
    public string assetName;
    public int size;
    public bool blinks;
    public bool blips;
    public Vector3 offset;
    public bool flipH;
    public bool random;
    public float depthSortOffset;

    public bool hasImage;
    public ImageConfig imageConfig;

    public DisplayAssetConfig() {}

    /// <summary>
    /// Reads one asset element. The offset takes offsetX and offsetY with z fixed at 0, and
    /// depthSortOffset stays 0 here because DisplayConfig assigns it after grouping by state.
    /// </summary>
    public static DisplayAssetConfig GetByXml(XmlNode node)
    {
        DisplayAssetConfig displayAsset = new DisplayAssetConfig();
        displayAsset.state = Util.XmlString(node, "state");
        displayAsset.layer = Util.XmlString(node, "layer");
        displayAsset.type = Util.XmlString(node, "type");
        displayAsset.assetName = Util.XmlString(node, "assetName");
        displayAsset.size = Util.XmlInt(node, "size", 1);
        displayAsset.blinks = Util.XmlBool(node, "blinks");
        displayAsset.blips = Util.XmlBool(node, "blips");
        displayAsset.random = Util.XmlBool(node, "random");
        displayAsset.offset = new Vector3(Util.XmlFloat(node, "offsetX"), Util.XmlFloat(node, "offsetY"), 0);
        displayAsset.flipH = Util.XmlBool(node, "flipH");

        // imageConfig is looked up only when assetName is non-empty; otherwise it stays null and
        // hasImage is false. Callers should test hasImage before touching imageConfig.
        if (displayAsset.assetName == string.Empty)
        {
            displayAsset.hasImage = false;
        }
        else
        {
            displayAsset.hasImage = true;
            displayAsset.imageConfig = ImageConfig.Get(displayAsset.assetName);
        }

        return displayAsset;
    }

    /// <summary>
    /// Keeps document order, which DisplayConfig relies on when it numbers the assets within each
    /// state.
    /// </summary>
    public static List<DisplayAssetConfig> GetManyByXml(XmlNodeList nodes)
    {
        List<DisplayAssetConfig> list = new List<DisplayAssetConfig>();
        foreach (XmlNode node in nodes)
        {
            DisplayAssetConfig displayAsset = DisplayAssetConfig.GetByXml(node);
            list.Add(displayAsset);
        }
        return list;
    }
}

/// @see Building
/// @see BuildingHelper
/// @see BuildingHelperConfig Building
public class DisplayConfig
{
    public bool hasShadow;
    public string shadowAsset;
    public bool hasGeneralGlow;

    public bool northSouthAssets;
    public bool eastWestAssets;

    public List<DisplayAssetConfig> assets;
    /// <summary>
    /// Holds the same DisplayAssetConfig objects as assets, bucketed by their state string, so a
    /// change to an entry shows through both collections.
    /// </summary>
    public Dictionary<string,List<DisplayAssetConfig>> states;
    public string glowType;

    public DisplayConfig(XmlNode config)
    {
        hasShadow = Util.XmlBool(config, "shadow");
        shadowAsset = Util.XmlString(config, "shadowAsset");
        hasGeneralGlow = Util.XmlBool(config, "generalGlow");
        northSouthAssets = Util.XmlBool(config, "northSouthAssets");
        eastWestAssets = Util.XmlBool(config, "eastWestAssets", true);
        assets = DisplayAssetConfig.GetManyByXml(config.SelectNodes("assets/asset"));
        glowType = Util.XmlString(config, "glowType");

        states = new Dictionary<string,List<DisplayAssetConfig>>();

        // Each asset's depthSortOffset is its position within its own state's list, taken before
        // it is added. For example, states idle, idle and build give offsets 0, 1 and 0.
        foreach (DisplayAssetConfig d in assets)
        {
            if (!states.ContainsKey(d.state))
            {
                states[d.state] = new List<DisplayAssetConfig>();
            }
            d.depthSortOffset = states[d.state].Count;
            states[d.state].Add(d);
        }
    }
}

/// @see Building
/// @see BuildingHelper
/// @see BuildingHelperConfig Building
public class TagConfig
{
    public List<ushort> tags;

    // Assumes the right configs are passed in. No node checking atm.
    public TagConfig(XmlNodeList configs)
    {
        tags = new List<ushort>();
        foreach(XmlNode node in configs)
        {
            // The tag parsed from the value attribute is cast to ushort. A node without a value
            // attribute throws NullReferenceException.
            ushort val = (ushort)Tag.GetTagFromString(node.Attributes["value"].Value);
            tags.Add(val);
        }
    }
}

public class HuntableSpawnerHelperConfig
{
    /// <summary>
    /// huntableTags, huntableWeights and huntableMaximums are parallel: index i in each list
    /// describes the same huntable element, so they must always be added to together.
    /// </summary>
    public List<TagEnum> huntableTags;
    public List<int> huntableWeights;
    public List<int> huntableMaximums;
    /// <summary>
    /// Keyed by age; when two rate elements share an age, the later one replaces the earlier.
    /// </summary>
    public Dictionary<int, double> respawnRates;
    public Dictionary<int, int> maxAnimalsOnMap;
    public Dictionary<int, int> maxStagsOnMap;
    public double stagRespawnRateMin;
    public double stagRespawnRateMax;

    public HuntableSpawnerHelperConfig(XmlNode config)
    {
        huntableTags = new List<TagEnum>();
        huntableWeights = new List<int>();
        huntableMaximums = new List<int>();

        XmlNodeList nodes = config.SelectNodes("huntable");

        // The tag, weight and max attributes are read directly, before any list is added to. A
        // missing attribute throws NullReferenceException and a non-integer weight or max throws
        // FormatException, so the three lists stay the same length.
        foreach(XmlNode node in nodes)
        {
            TagEnum tag = Tag.GetTagFromString(node.Attributes["tag"].Value);
            int weight = int.Parse(node.Attributes["weight"].Value);
            int max = int.Parse(node.Attributes["max"].Value);

            huntableTags.Add(tag);
            huntableWeights.Add(weight);
            huntableMaximums.Add(max);
        }

        respawnRates = new Dictionary<int, double>();

        XmlNodeList respawnNodes = config.SelectNodes("respawnRates/rate");

        foreach (XmlNode node in respawnNodes)
        {
            int age = Util.XmlInt(node, "age");
            double time = Util.XmlDouble(node, "time");

            respawnRates[age] = time;
        }

        maxAnimalsOnMap = new Dictionary<int, int>();

        XmlNodeList maxAnimalsNodes = config.SelectNodes("maxAnimalsOnMap/animals");

        foreach (XmlNode node in maxAnimalsNodes)
        {
            // Unlike the respawn rates, these use int.Parse on raw attributes, so age and max must
            // both be present and numeric.
            int age = int.Parse(node.Attributes["age"].Value);
            int max = int.Parse(node.Attributes["max"].Value);

            maxAnimalsOnMap[age] = max;
        }

        maxStagsOnMap = new Dictionary<int, int>();

        XmlNodeList maxStagsNodes = config.SelectNodes("maxStagsOnMap/stags");

        foreach (XmlNode node in maxStagsNodes)
        {
            int age = int.Parse(node.Attributes["age"].Value);
            int max = int.Parse(node.Attributes["max"].Value);

            maxStagsOnMap[age] = max;
        }

        // Both bounds come from the same stagRespawnRate element, which is looked up once for each
        // bound.
        stagRespawnRateMin = Util.XmlDouble(config.SelectSingleNode("stagRespawnRate"), "min");
        stagRespawnRateMax = Util.XmlDouble(config.SelectSingleNode("stagRespawnRate"), "max");
    }
}

public class DebrisSpawnerHelperConfig
{
    /// <summary>
    /// Parallel like the huntable lists: index i in the tags, weights and maximums lists describes
    /// one debris element.
    /// </summary>
    public List<TagEnum> debrisTags;
    public List<int> debrisWeights;
    public List<int> debrisMaximums;
    public Dictionary<int, double> respawnRates;
    public Dictionary<int, int> maxDebrisOnMap;

    public DebrisSpawnerHelperConfig(XmlNode config)
    {
        debrisTags = new List<TagEnum>();
        debrisWeights = new List<int>();
        debrisMaximums = new List<int>();

        XmlNodeList nodes = config.SelectNodes("debris");

        // Debris entries go through the Util helpers rather than int.Parse, so absent attributes
        // are handled by those helpers and not by direct parsing as in the huntable loop.
        foreach(XmlNode node in nodes)
        {
            TagEnum tag = Util.XmlTagEnumNoEdit(node, "tag");
            int weight = Util.XmlInt(node, "weight");
            int max = Util.XmlInt(node, "max");

            debrisTags.Add(tag);
            debrisWeights.Add(weight);
            debrisMaximums.Add(max);
        }

        respawnRates = new Dictionary<int, double>();

        XmlNodeList respawnNodes = config.SelectNodes("respawnRates/rate");

        foreach (XmlNode node in respawnNodes)
        {
            int age = Util.XmlInt(node, "age");
            double time = Util.XmlDouble(node, "time");

            respawnRates[age] = time;
        }

        maxDebrisOnMap = new Dictionary<int, int>();

        XmlNodeList maxDebrisNodes = config.SelectNodes("maxDebrisOnMap/debris");

        foreach (XmlNode node in maxDebrisNodes)
        {
            int age = Util.XmlInt(node, "age");
            int max = Util.XmlInt(node, "max");

            // A repeated age keeps the last max read.
            maxDebrisOnMap[age] = max;
        }
    }
}

public class DefenderFactoryHelperConfig
{
    public bool continous;
    public double spawnInterval;
    public double initialDelay;
    public TagEnum defenderType;
    public int aggroRange;

    public DefenderFactoryHelperConfig(XmlNode config)
    {
        // The field continous holds the attribute spelled continuous.
        continous = Util.XmlBool(config, "continuous");
        spawnInterval = Util.XmlDouble(config, "spawnInterval");
        initialDelay = Util.XmlDouble(config, "initialDelay");
        defenderType = Util.XmlTagEnumNoEdit(config, "defenderType");
        aggroRange = Util.XmlInt(config, "aggroRange");
    }
}
