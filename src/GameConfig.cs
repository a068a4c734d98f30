/*
 * Parses the game's XML configuration into typed config objects and answers lookups over them.
 * GameConfig.Initialize starts at the root config element and hands most sections' node lists to a
 * class's GetManyByXml. That method calls GetByXml once per node and gathers the results into a
 * list, or into a dictionary keyed by an id read from the XML. The static Get-style lookups read
 * the global Main.gameConfig rather than a passed instance, so they depend on that field holding
 * an initialized GameConfig. Localized text is stored as a raw string plus a numeric id and is
 * resolved only on demand through LocMgr.instance.Get. PopulateLeagueRatings is a separate step,
 * run after leagues are loaded, that fills division rating bounds from a key/value table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Pathfinding.Serialization.JsonFx;
using UnityEngine;

/// <summary>
/// Holds every parsed config table. Initialize fills the instance it is given, but the lookups in
/// the other classes read Main.gameConfig, so the instance used in play must be the one stored
/// there.
/// </summary>
public class GameConfig
{
    public List<CampaignConfig> campaigns;
    public List<CTWEventConfig> ctwEvents;
    public List<CampaignLevelConfig> campaignLevels;
    public List<CTWEventLevelConfig> ctwEventLevels;
    public Dictionary<TagEnum, EntityConfig> entities;
    public Dictionary<string, UIImageConfig> uiImages;
    public Dictionary<string, LocStringConfig> miscMessages;
    public Dictionary<string, LocStringConfig> flavorTexts;
    public Dictionary<TagEnum, LocStringConfig> tagDescriptions;
    public AudioConfig audio;
    public ExpansionsConfig expansions;
    public List<RailConfig> rails;
    public List<CreditConfig> credits;
    public List<AchievementConfig> achievements;
    public List<CollectibleConfig> collectibles;
    public List<TradeGoodDropConfig> tradeGoodDrops;
    public List<PeaceTreatyConfig> peaceTreaties;
    public List<SpecialDealConfig> specialDeals;
    public List<SpellConfig> spells;
    /// <summary>
    /// Holds the same SpellConfig objects as spells, filtered by their combatTactic flag, so a
    /// change to one of those objects shows through both lists.
    /// </summary>
    public List<SpellConfig> combatTactics;
    public Dictionary<TagEnum, ParticleConfig> particles;
    public Dictionary<TagEnum, QuestConfig> quests;
    /// <summary>
    /// Filled from timedQuests/quest with the same parser as quests, but kept in its own
    /// dictionary, so a name may appear in both tables without clashing.
    /// </summary>
    public Dictionary<TagEnum, QuestConfig> timedQuests;
    public List<MarketItemConfig> marketItems;
    /// <summary>
    /// Keeps the XML order, with the added DEFAULT entry placed after every parsed nation.
    /// </summary>
    public List<NationConfig> nations;
    public List<ProjectileConfig> projectiles;
    public Dictionary<TagEnum, TroopConfig> troops;
    public List<LoadingTipConfig> loadingTips;
    public List<TagEnum> wonders;
    public Dictionary<string, ImageConfig> images;
    public Dictionary<string, TechConfig> techs;
    public List<LeagueConfig> leagues;
    public List<GameReviewRatingConfig> gameReviewRatings;
    public RandomLevelBuilderConfig randomLevelBuilder;
    public List<AnalyticsFilterConfig> analyticsFilterConfigs;

    /// <summary>
    /// Every path is relative to the root config element. When a section is missing, SelectNodes
    /// returns an empty list, so that collection ends up empty rather than null. The sections read
    /// through SelectSingleNode receive null instead. If the document has no config root, node is
    /// null and the first SelectNodes call throws NullReferenceException.
    /// </summary>
    public static void Initialize(GameConfig gc, XmlDocument xmlDoc)
    {
        var node = xmlDoc.SelectSingleNode("config");

        gc.images = ImageConfig.GetManyByXml(node.SelectNodes("images/image"));
        gc.campaignLevels =
            CampaignLevelConfig.GetManyByXml(node.SelectNodes("campaigns/campaignLevels/campaignLevel"));
        gc.ctwEventLevels =
            CTWEventLevelConfig.GetManyByXml(node.SelectNodes("campaigns/ctwEventLevels/ctwEventLevel"));
        gc.campaigns = CampaignConfig.GetManyByXml(node.SelectNodes("campaigns/campaign"));
        gc.ctwEvents = CTWEventConfig.GetManyByXml(node.SelectNodes("campaigns/ctwEvent"));
        // XPath name matching is case-sensitive, so this section must be named "Audio" with a
        // capital A, unlike the other section names.
        gc.audio = AudioConfig.GetByXml(node.SelectSingleNode("Audio"));
        gc.rails = RailConfig.GetManyByXml(node.SelectNodes("rails/rail"));
        gc.expansions = ExpansionsConfig.GetByXml(node.SelectSingleNode("expansions"));
        gc.uiImages = UIImageConfig.GetManyByXml(node.SelectNodes("uiimages/image"));
        gc.miscMessages = LocStringConfig.GetManyMiscByXml(node.SelectNodes("miscMessages/message"));
        gc.flavorTexts = LocStringConfig.GetManyFlavorByXml(node.SelectNodes("flavorText/text"));
        gc.credits = CreditConfig.GetManyByXml(node.SelectNodes("credits/credit"));
        gc.collectibles = CollectibleConfig.GetManyByXml(node.SelectNodes("collectibles/collectible"));
        gc.tradeGoodDrops =
            TradeGoodDropConfig.GetManyByXml(node.SelectNodes("collectibles/tradeGoodDropTable/config"));
        gc.peaceTreaties = PeaceTreatyConfig.GetManyByXml(node.SelectNodes("peaceTreaties/peaceTreaty"));
        gc.specialDeals = SpecialDealConfig.GetManyByXml(node.SelectNodes("specialDeals/specialDeal"));

        // Nations
        gc.nations = NationConfig.GetManyByXml(node.SelectNodes("nations/nation"));

        //Add "DEFAULT" nation
        var defaultNation = new NationConfig();
        // The added entry has only its id set, so its strings, including artprefix, and its delta
        // lists stay null. If the XML also defines DEFAULT, NationConfig.Get returns the XML entry
        // because it comes earlier in the list.
        defaultNation.id = TagEnum.DEFAULT;
        gc.nations.Add(defaultNation);

        gc.projectiles = ProjectileConfig.GetManyByXml(node.SelectNodes("projectiles/projectile"));
        gc.tagDescriptions = LocStringConfig.GetManyTagDescriptionsByXml(node.SelectNodes("tagDescriptions/tagDescription"));
        gc.particles = ParticleConfig.GetManyByXml(node.SelectNodes("particleEffects/effect"));
        gc.quests = QuestConfig.GetManyByXml(node.SelectNodes("quests/quest"));
        gc.timedQuests = QuestConfig.GetManyByXml(node.SelectNodes("timedQuests/quest"));

        // market items
        gc.marketItems = MarketItemConfig.GetManyByXml(node.SelectNodes("market/marketItem"));

        gc.troops = TroopConfig.GetManyByXml(node.SelectNodes("troops/troop"));

        gc.loadingTips = LoadingTipConfig.GetManyByXml(node.SelectNodes("tips/tip"));

        gc.achievements = AchievementConfig.GetManyByXml(node.SelectNodes("achievements/achievement"));

        gc.gameReviewRatings = GameReviewRatingConfig.GetManyByXml(node.SelectNodes("gameReviewRating/node"));

        gc.techs = TechConfig.GetManyByXml(node.SelectNodes("techs/tech"));

        // Leagues
        gc.leagues = LeagueConfig.GetManyByXml(node.SelectNodes("leagues/league"));

        gc.wonders = new List<TagEnum>();
        //populate wonders
        foreach (var item in Main.gameConfig.marketItems)
        {
            if (item.purchaseType == "wonder")
                gc.wonders.Add(item.tag);
        }

        gc.spells = SpellConfig.GetManyByXml(node.SelectNodes("spells/spell"));
        // Built only after spells has been parsed, so the filter sees the final spell objects; the
        // spell order is kept.
        gc.combatTactics = new List<SpellConfig>();
        foreach (var spellConfig in gc.spells)
        {
            if (spellConfig.combatTactic)
            {
                gc.combatTactics.Add(spellConfig);
            }
        }

        gc.entities = EntityConfig.GetManyByXml(node.SelectNodes("entities/entity"));

        // Random Level Builder
        gc.randomLevelBuilder = new RandomLevelBuilderConfig (node);

        gc.analyticsFilterConfigs = AnalyticsFilterConfig.GetManyByXml(node.SelectNodes("analytics/filter"));
    }

    /// <summary>
    /// Sets minRating and maxRating on every division of every league. The values come from
    /// leagueRatingData, whose keys are "leagueIndex_divisionIndex" strings; each value goes
    /// through Convert.ToInt32. Run this after leagues is loaded. A key that is absent from the
    /// table throws KeyNotFoundException.
    /// </summary>
    public static void PopulateLeagueRatings(GameConfig gc, Dictionary<string, object> leagueRatingData)
    {
        foreach (LeagueConfig rankingData in gc.leagues)
        {
            // IndexOf does a linear search and returns the first matching position, so the same
            // league object appearing twice would get the first index both times.
            int leagueRating = gc.leagues.IndexOf(rankingData);
            // Holds the league part of the max key. It starts at this league's index and is bumped
            // when a division's max points into the next league. It is not reset for later
            // divisions of the same league.
            int leagueDivisionMinMax = gc.leagues.IndexOf(rankingData);
            bool lastLeague = false;
            //check if last divison & ranking to keep data at maxium
            if (gc.leagues.IndexOf(rankingData) == (gc.leagues.Count - 1))
            {
                lastLeague = true;
            }
            foreach (LeagueDivisionConfig leagueInfo in rankingData.divisions)
            {
                int leagueDivision = rankingData.divisions.IndexOf(leagueInfo);
                // Holds the division part of the max key, normally the next division. With three
                // divisions in league 0 (not the last): division 0 reads "0_0" and "0_1"; division
                // 1 reads "0_1" and "0_2"; division 2 wraps and reads "0_2" and "1_0".
                int leagueDivisionMax = rankingData.divisions.IndexOf(leagueInfo) + 1; 
                // Division parts above 2 never form a max key. Outside the last league they wrap
                // to division 0 of the next league index.
                if (leagueDivisionMax > 2 && !lastLeague)
                {
                    leagueDivisionMax = 0;
                    leagueDivisionMinMax = leagueDivisionMinMax + 1;
                }
                else if (leagueDivisionMax > 2 && lastLeague)
                {
                    // In the last league the top division is clamped. For example, division 2 of
                    // league 4 reads "4_2" for both bounds, so its min and max come from the same
                    // entry.
                    leagueDivisionMax = 2;
                }
                string currentLeagueInformation = leagueRating + "_" + leagueDivision;
                string maxLeagueInformation = leagueDivisionMinMax + "_" + leagueDivisionMax;
                // Convert.ToInt32 accepts boxed numbers or numeric strings. It throws on values it
                // cannot convert, and it rounds a fractional double to the nearest integer.
                leagueInfo.minRating = Convert.ToInt32(leagueRatingData[currentLeagueInformation]);
                leagueInfo.maxRating = Convert.ToInt32(leagueRatingData[maxLeagueInformation]);
            }
        }
    }
}

public class GameReviewRatingConfig 
{
    public string platform;
    public string link;

    /// <summary>
    /// Scans Main.gameConfig.gameReviewRatings with an exact, case-sensitive string comparison. It
    /// returns the first match, or null when no entry has that platform.
    /// </summary>
    public static GameReviewRatingConfig GetPlatform(string platform)
    {
        foreach (GameReviewRatingConfig grrc in Main.gameConfig.gameReviewRatings)
        {
            if (grrc.platform == platform)
            {
                return grrc;
            }
        }
        return null;
    }

    public static GameReviewRatingConfig GetByXml(XmlNode node)
    {
        return new GameReviewRatingConfig
        {
            platform = Util.XmlString(node, "platform"),
            link = Util.XmlString(node, "link")
        };
    }

    public static List<GameReviewRatingConfig> GetManyByXml(XmlNodeList nodelist)
    {
        List<GameReviewRatingConfig> gameReviewRatingConfigs = new List<GameReviewRatingConfig>();
        foreach (XmlNode node in nodelist)
        {
            gameReviewRatingConfigs.Add(GetByXml(node));
        }

        return gameReviewRatingConfigs;
    }
}

public class TechConfig
{
    public string id;
    private string displayName;
    private int displayNameID;
    private string description;
    private int descriptionID;
    /// <summary>
    /// Base research time, before the discount that GetTime applies.
    /// </summary>
    public int time;
    public bool validateMarbleBags;
    public List<KeyValuePair<string, string>> requirements;
    /// <summary>
    /// GetCost reads only the first entry. An empty list makes GetCost throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public List<DeltaConfig> costDeltas;
    /// <summary>
    /// FormatDescription reads the second entry, not the first, as the value for placeholder {0}.
    /// </summary>
    public List<DeltaConfig> nonPersistentDeltas;
    public TagEnum troopType;
    private string icon;
    public string flavorText;


    public string GetIcon()
    {
        return "techFrameDisc";
    }

    /// <summary>
    /// Scales time by the percentage left after TECH_TIME_DISCOUNT. For example, time 600 with a
    /// discount of 25 gives 600 * 75 / 100 = 450.
    /// </summary>
    public double GetTime()
    {
        return this.time * ((100f - Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TIME_DISCOUNT)) / 100);
    }

    /// <summary>
    /// Pairs the first cost delta's tag with its amount scaled by TECH_COST_DISCOUNT; the int cast
    /// truncates toward zero. For example, 1000 at 15 gives 850, and 999 at 15 gives 849.15, which
    /// becomes 849.
    /// </summary>
    public KeyValuePair<TagEnum, int> GetCost()
    {
        return new KeyValuePair<TagEnum, int>(costDeltas[0].tag, (int)(costDeltas[0].GetAmount() * ((100f - Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_COST_DISCOUNT)) / 100)));
    }

    public string GetFlavorText()
    {
        return this.flavorText;
    }

    public String GetFormattedDescriptionText()
    {
        return FormatDescription(GetDescription(), nonPersistentDeltas, troopType);
    }

    /// <summary>
    /// With fewer than two deltas the text is returned as is, so any braces stay literal. Otherwise
    /// {0} becomes the second delta's amount, and {1} becomes the troop's display name when troop
    /// is not NULL. string.Format throws FormatException if the text uses a placeholder index
    /// beyond the values supplied.
    /// </summary>
    public string FormatDescription(string desc, List<DeltaConfig> npd, TagEnum troop)
    {
        string formattedDescription = desc;
        if (npd.Count > 1)
        {
            if (troop == TagEnum.NULL)
            {
                formattedDescription = string.Format(desc, npd[1].GetAmount());
            }
            else
            {
                formattedDescription = string.Format(desc, npd[1].GetAmount(), TroopConfig.GetDisplayName(troop));
            }
        }
        return formattedDescription;
    }

    /// <summary>
    /// Returns the raw displayName field, whereas GetDisplayName resolves it through LocMgr.
    /// </summary>
    public string GetName()
    {
        return this.displayName;
    }

    public string GetDisplayName()
    {
        return LocMgr.instance.Get(this.displayName, this.displayNameID);
    }

    private string GetDescription()
    {
        return LocMgr.instance.Get(this.description, this.descriptionID);
    }


    /// <summary>
    /// Uses the dictionary indexer, so an unknown name throws KeyNotFoundException instead of
    /// returning null.
    /// </summary>
    public static TechConfig Get(string name)
    {
        return Main.gameConfig.techs[name];
    }

    public static TechConfig GetByXml(XmlNode node)
    {
        var result = new TechConfig();
        result.id = Util.XmlString(node, "id");
        result.displayName = Util.XmlString(node, "displayName");
        result.displayNameID = Util.XmlInt(node, "displayNameID");
        result.description = Util.XmlString(node, "description");
        result.descriptionID = Util.XmlInt(node, "descriptionID");
        result.time = Util.XmlInt(node, "time");
        result.validateMarbleBags = Util.XmlBool(node, "validateMarbleBags");
        result.troopType = Util.XmlTagEnumNoEdit(node, "troopType");
        result.requirements = new List<KeyValuePair<string, string>>();
        // Each requirement keeps its type and value as raw strings, in XML order; duplicates are
        // kept.
        foreach (XmlNode vNode in node.SelectNodes("requirements/requirement"))
            result.requirements.Add(new KeyValuePair<string, string>(Util.XmlString(vNode, "type"), Util.XmlString(vNode, "value")));
        result.costDeltas = DeltaConfig.GetManyByXml(node.SelectNodes("persistentCostDeltas/delta"));
        result.nonPersistentDeltas = DeltaConfig.GetManyByXml(node.SelectNodes("nonPersistentPlayerDeltas/delta"));
        result.flavorText = Util.XmlString(node, "flavorText");

        return result;
    }

    /// <summary>
    /// Assigning through the indexer rather than calling Add means a later tech with the same id
    /// silently replaces the earlier one.
    /// </summary>
    public static Dictionary<string, TechConfig> GetManyByXml(XmlNodeList nodes)
    {
        var result = new Dictionary<string, TechConfig>();
        foreach (XmlNode node in nodes)
        {
            TechConfig config = GetByXml(node);
            result[config.id] = config;
        }
        return result;
    }
}

public class ImageConfig
{
    public string id;
    public TagEnum type;
    public string collection;
    public string collectionId;

    /// <summary>
    /// An unknown imageId throws KeyNotFoundException.
    /// </summary>
    public static ImageConfig Get(string imageId)
    {
        return Main.gameConfig.images[imageId];
    }

    public static ImageConfig GetByXml(XmlNode node)
    {
        return new ImageConfig
        {
            id = Util.XmlString(node, "id"),
            type = Util.XmlTagEnumNoEdit(node, "type"),
            collection = Util.XmlString(node, "collection"),
            collectionId = Util.XmlString(node, "collectionId")
        };
    }

    /// <summary>
    /// Keyed by id; if two images share an id, the one later in the XML wins.
    /// </summary>
    public static Dictionary<string, ImageConfig> GetManyByXml(XmlNodeList nodes)
    {
        var result = new Dictionary<string, ImageConfig>();
        foreach (XmlNode node in nodes)
        {
            ImageConfig config = GetByXml(node);
            result[config.id] = config;
        }
        return result;
    }
}

public class LoadingTipConfig
{
    private string text;
    private int textID;
    /// <summary>
    /// minAge and maxAge are stored exactly as read; this class does no age filtering itself.
    /// </summary>
    public int minAge;
    public int maxAge;
    public string image;

    public string GetText()
    {
        return LocMgr.instance.Get(this.text, this.textID);
    }

    public static LoadingTipConfig GetByXml(XmlNode node)
    {
        return new LoadingTipConfig
        {
            text = Util.XmlString(node, "text"),
            textID = Util.XmlInt(node, "textID"),
            minAge = Util.XmlInt(node, "minAge"),
            maxAge = Util.XmlInt(node, "maxAge"),
            image = Util.XmlString(node, "image")
        };
    }

    public static List<LoadingTipConfig> GetManyByXml(XmlNodeList nodes)
    {
        var result = new List<LoadingTipConfig>();
        foreach (XmlNode node in nodes)
        {
            LoadingTipConfig config = GetByXml(node);
            result.Add(config);
        }
        return result;
    }
}

public class ProjectileConfig
{
    public TagEnum name;
    public string imageId;
    public float speed;
    public float heightOffset;
    public float archHeight;
    public float delay;
    public bool pointsAtTarget;
    public bool heatSeeking;
    public string smokeImageId;

    /// <summary>
    /// Linear search over the projectile list that returns the first match or null. This differs
    /// from the dictionary-backed lookups, which throw on unknown keys.
    /// </summary>
    public static ProjectileConfig Get(TagEnum id)
    {
        foreach (ProjectileConfig config in Main.gameConfig.projectiles)
        {
            if (config.name == id)
                return config;
        }
        return null;
    }

    public static ProjectileConfig GetByXml(XmlNode node)
    {
        return new ProjectileConfig
        {
            name = Util.XmlTagEnumNoEdit(node, "name"),
            imageId = Util.XmlString(node, "imageId"),
            heightOffset = Util.XmlFloat(node, "heightOffset"),
            archHeight = Util.XmlFloat(node, "archHeight"),
            delay = Util.XmlFloat(node, "delay"),
            pointsAtTarget = Util.XmlBool(node, "pointsAtTarget"),
            heatSeeking = Util.XmlBool(node, "heatSeeking"),
            smokeImageId = Util.XmlString(node, "smokeImageId"),
            speed = Util.XmlFloat(node, "speed")
        };
    }

    public static List<ProjectileConfig> GetManyByXml(XmlNodeList nodes)
    {
        var result = new List<ProjectileConfig>();
        foreach (XmlNode node in nodes)
        {
            ProjectileConfig config = GetByXml(node);
            result.Add(config);
        }
        return result;
    }
}

public class NationConfig
{
    public TagEnum id;
    private string displayName;
    private int displayNameID;
    private string shortDesc;
    private int shortDescID;
    private string description;
    private int descriptionID;
    public string artprefix;
    public string buildingartprefix;
    public TagEnum uniqueUnit;
    public List<DeltaConfig> nonPersistentPlayerDeltas;
    public DeltaConfig bonusTroops;

    /// <summary>
    /// Returns the first match, or null. That includes NULL, because only DEFAULT is appended by
    /// Initialize.
    /// </summary>
    public static NationConfig Get(TagEnum nationId)
    {
        foreach (NationConfig it in Main.gameConfig.nations)
        {
            if (it.id == nationId)
            {
                return it;
            }
        }
        return null;
    }

    public string GetShortDesc()
    {
        return LocMgr.instance.Get(this.shortDesc, this.shortDescID);
    }

    public string GetDescription()
    {
        return LocMgr.instance.Get(this.description, this.descriptionID);
    }

    public string GetDisplayName()
    {
        return LocMgr.instance.Get(this.displayName, this.displayNameID);
    }

    /// <summary>
    /// With no entity, nation and age come from the player's pm; otherwise they come from the given
    /// entity.
    /// </summary>
    public static string GetArtSetPrefix(EntityController entity = null)
    {
        TagEnum nation;
        int age;
        if (entity == null)
        {
            nation = Main.GetInstance().pm.GetNation();
            age = Main.GetInstance().pm.GetAge();
        }
        else
        {
            nation = entity.GetNation();
            age = entity.GetAge();
        }

        // From age 4 on, the nationless and DEFAULT players use the shared "m" art set. Below age
        // 4, the DEFAULT nation returns its null prefix. NULL has no config entry, so Get returns
        // null and this line throws NullReferenceException.
        if (age >= 4)
        {
            if (nation == TagEnum.DEFAULT || nation == TagEnum.NULL)
            {
                return "m";
            }
        }
        return NationConfig.Get(nation).artprefix;
    }

    /// <summary>
    /// Follows the same age and nation rule as GetArtSetPrefix, but returns buildingartprefix.
    /// </summary>
    public static string GetBuildingArtSetPrefix(EntityController entity = null)
    {
        TagEnum nation;
        int age;
        if (entity == null)
        {
            nation = Main.GetInstance().pm.GetNation();
            age = Main.GetInstance().pm.GetAge();
        }
        else
        {
            nation = entity.GetNation();
            age = entity.GetAge();
        }

        if (age >= 4)
        {
            if (nation == TagEnum.DEFAULT || nation == TagEnum.NULL)
            {
                return "m";
            }
        }
        return NationConfig.Get(nation).buildingartprefix;
    }

    public static NationConfig GetByXml(XmlNode node)
    {
        NationConfig config = new NationConfig();
        config.id = Util.XmlTagEnumNoEdit(node, "id");
        config.displayName = Util.XmlString(node, "displayName");
        config.displayNameID = Util.XmlInt(node, "displayNameID");
        config.description = Util.XmlString(node, "description");
        config.descriptionID = Util.XmlInt(node, "descriptionID");
        config.shortDesc = Util.XmlString(node, "shortDesc");
        config.shortDescID = Util.XmlInt(node, "shortDescID");
        config.artprefix = Util.XmlString(node, "artprefix");
        config.buildingartprefix = Util.XmlString(node, "buildingartprefix");
        config.nonPersistentPlayerDeltas =
            DeltaConfig.GetManyByXml(node.SelectNodes("nonPersistentPlayerDeltas/delta"));
        // bonusTroops is always a new DeltaConfig, filled from the single bonusTroops child
        // element: the amount from its amount value and the tag from its type value.
        config.bonusTroops = new DeltaConfig();
        config.bonusTroops.amount =
            FuzzedInt.Create(ref DeltaConfig.deltaCoefficients, Util.XmlInt(node.SelectSingleNode("bonusTroops"), "amount"));
        config.bonusTroops.tag = Util.XmlTagEnumNoEdit(node.SelectSingleNode("bonusTroops"), "type");
        config.uniqueUnit = Util.XmlTagEnum(node, "uniqueUnit");

        return config;

    }

    public static List<NationConfig> GetManyByXml(XmlNodeList nodes)
    {
        List<NationConfig> result = new List<NationConfig>();
        foreach (XmlNode node in nodes)
        {
            NationConfig config = NationConfig.GetByXml(node);
            result.Add(config);
        }

        return result;
    }
}

public class MarketItemConfig
{
    public TagEnum tag;
    public string displayName;
    public int displayNameID;
    public string purchaseType;
    public string category;
    public List<DeltaConfig> rampingCosts;
    public List<int> rampingTimes;

    public string GetDisplayName()
    {
        return LocMgr.instance.Get(this.displayName, this.displayNameID);
    }

    /// <summary>
    /// Returns numCitizens from the entity's level 1 upgrade config, or 0 when that entity has no
    /// level 1 entry.
    /// </summary>
    public static int GetNumRequiredCitizens(TagEnum itemName)
    {
        var entityConfig = EntityConfig.Get(itemName);
        UpgradeConfig calInfoLev1 = null;
        if (entityConfig.upgradeHelperConfig.TryGetUpgradeConfigLevel(1, out calInfoLev1))
        {
            return calInfoLev1.numCitizens;
        }

        return 0;
    }

    /// <summary>
    /// Returns false both when the tag is not a market item and when its cost list is empty.
    /// </summary>
    public static bool HasRampingCosts(TagEnum itemName)
    {
        MarketItemConfig miconfig = MarketItemConfig.GetByName(itemName);
        if (miconfig != null)
            return miconfig.rampingCosts.Count > 0;
        else
            return false;
    }

    public static bool HasRampingBuildTimes(TagEnum itemName)
    {
        MarketItemConfig miconfig = MarketItemConfig.GetByName(itemName);
        if (miconfig != null)
            return miconfig.rampingTimes.Count > 0;
        else
            return false;
    }

    public static MarketItemConfig GetMarketItemByName(TagEnum itemName)
    {
        foreach(MarketItemConfig marketItemConfig in Main.gameConfig.marketItems)
        {
            if (marketItemConfig.tag == itemName)
                return marketItemConfig;
        }
        return null;
    }

    /// <summary>
    /// While numberOnWorld is below the list count, the index is numberOnWorld - 1; otherwise it is
    /// the last entry. With three costs: 1 gives [0], 2 gives [1], and 3 or more give [2].
    /// numberOnWorld must be at least 1, and the item must exist with at least one cost.
    /// </summary>
    public static DeltaConfig GetRampingCost(TagEnum itemName, int numberOnWorld)
    {
        MarketItemConfig marketItemConfig = GetMarketItemByName(itemName);
        if (numberOnWorld < marketItemConfig.rampingCosts.Count)
        {
            return marketItemConfig.rampingCosts[numberOnWorld - 1];
        }
        else
        {
            return marketItemConfig.rampingCosts[marketItemConfig.rampingCosts.Count - 1];
        }
    }

    /// <summary>
    /// Looks the item up twice and returns the last cost entry. An unknown tag throws
    /// NullReferenceException.
    /// </summary>
    public static DeltaConfig GetMaxRampingCost(TagEnum itemName)
    {
        return MarketItemConfig.GetByName(itemName).rampingCosts[MarketItemConfig.GetByName(itemName).rampingCosts.Count - 1];
    }

    /// <summary>
    /// Applies the same count-to-index mapping as GetRampingCost, but to rampingTimes.
    /// </summary>
    public static int GetRampingBuildTime(TagEnum itemName, int numberOnWorld)
    {
         MarketItemConfig marketItemConfig = GetMarketItemByName(itemName);
        if (numberOnWorld < marketItemConfig.rampingTimes.Count)
        {
            return marketItemConfig.rampingTimes[numberOnWorld - 1];
        }
        else
        {
            return marketItemConfig.rampingTimes[marketItemConfig.rampingTimes.Count - 1];
        }
    }

    public static int GetRampingBuildTimeMax(TagEnum itemName)
    {
        MarketItemConfig marketItemConfig = GetMarketItemByName(itemName);
        return marketItemConfig.rampingTimes[marketItemConfig.rampingTimes.Count - 1];
    }

    /// <summary>
    /// Throws NullReferenceException when the tag is not a market item.
    /// </summary>
    public static string GetPurchaseType(TagEnum itemName)
    {
        return GetMarketItemByName(itemName).purchaseType;
    }

    public static string GetCategory(TagEnum itemName)
    {
        return GetMarketItemByName(itemName).category;
    }

    /// <summary>
    /// Performs the same first-match scan as GetMarketItemByName.
    /// </summary>
    public static MarketItemConfig GetByName(TagEnum name)
    {
        foreach (MarketItemConfig it in Main.gameConfig.marketItems)
        {
            if (it.tag == name)
            {
                return it;
            }
        }
        return null;
    }

    public static MarketItemConfig GetByXml(XmlNode node)
    {
        MarketItemConfig marketItem = new MarketItemConfig();
        // The tag is read from the "name" element, not from an element called "tag".
        marketItem.tag = Util.XmlTagEnumNoEdit(node, "name");
        marketItem.displayName = Util.XmlString(node, "displayName");
        marketItem.displayNameID = Util.XmlInt(node, "displayNameID");
        marketItem.purchaseType = Util.XmlString(node, "purchaseType");
        marketItem.category = Util.XmlString(node, "category");

        // Costs keep their XML order. The position in this list is the index that GetRampingCost
        // computes from numberOnWorld.
        marketItem.rampingCosts = new List<DeltaConfig>();
        foreach (XmlNode costNode in node.SelectNodes("rampingCosts/cost"))
        {
            var currentRampingCost = new DeltaConfig();
            currentRampingCost.amount =
                FuzzedInt.Create(ref DeltaConfig.deltaCoefficients, Util.XmlInt(costNode, "costAmount"));
            currentRampingCost.tag = Util.XmlTagEnumNoEdit(costNode, "costType");
            marketItem.rampingCosts.Add(currentRampingCost);
        }

        marketItem.rampingTimes = new List<int>();
        foreach (XmlNode timeNode in node.SelectNodes("rampingTimes/time"))
        {
            marketItem.rampingTimes.Add(Util.XmlInt(timeNode, "amount"));
        }

        return marketItem;
    }

    public static List<MarketItemConfig> GetManyByXml(XmlNodeList nodes)
    {
        var result = new List<MarketItemConfig>();
        foreach (XmlNode node in nodes)
        {
            var config = GetByXml(node);
            result.Add(config);
        }
        return result;
    }
}

public class QuestPrereqConfig
{
    public string type;
    public string value;

    public static QuestPrereqConfig GetByXml(XmlNode node)
    {
        QuestPrereqConfig questPrereq = new QuestPrereqConfig();
        questPrereq.type = Util.XmlString(node, "type");
        questPrereq.value = Util.XmlString(node, "value");

        return questPrereq;
    }

    public static List<QuestPrereqConfig> GetManyByXml(XmlNodeList nodes)
    {
        var result = new List<QuestPrereqConfig>();
        foreach (XmlNode node in nodes)
        {
            result.Add(GetByXml(node));
        }
        return result;
    }
}

public class QuestConfig
{
    public string nameString;
    public TagEnum name;
    public TagEnum category;
    public int level;
    private string displayName;
    private int displayNameID;
    private string description;
    private int descriptionID;
    private string summary;
    private int summaryID;
    private string failed;
    private int failedID;
    public string quest_type;
    public int amount;
    public TagEnum lifetimeStatId;
    public int age;
    public TagEnum difficulty;
    public int availableTime;
    public bool requiresTroopSpace;
    public TagEnum tag;
    public List<QuestPrereqConfig> prereqs;
    public List<DeltaConfig> rewards;

    public string GetDisplayName()
    {
        return LocMgr.instance.Get(this.displayName, this.displayNameID);
    }

    public string GetDescription()
    {
        return LocMgr.instance.Get(this.description, this.descriptionID);
    }

    public string GetSummary()
    {
        return LocMgr.instance.Get(this.summary, this.summaryID);
    }

    public string GetFailed()
    {
        return LocMgr.instance.Get(this.failed, this.failedID);
    }

    /// <summary>
    /// Throws KeyNotFoundException for unknown names. Timed quests live in a separate dictionary,
    /// so GetStandard cannot find them.
    /// </summary>
    public static QuestConfig GetStandard(TagEnum name)
    {
        return Main.gameConfig.quests[name];
    }

    public static QuestConfig GetTimed(TagEnum name)
    {
        return Main.gameConfig.timedQuests[name];
    }

    public static QuestConfig GetByXml(XmlNode node)
    {
        return new QuestConfig
        {
            name = Util.XmlTagEnumNoEdit(node, "name"),
            category = Util.XmlTagEnumNoEdit(node, "category"),
            displayName = Util.XmlString(node, "displayName"),
            displayNameID = Util.XmlInt(node, "displayNameID"),
            description = Util.XmlString(node, "description"),
            descriptionID = Util.XmlInt(node, "descriptionID"),
            summary = Util.XmlString(node, "summary"),
            summaryID = Util.XmlInt(node, "summaryID"),
            failed = Util.XmlString(node, "failed"),
            failedID = Util.XmlInt(node, "failedID"),
            quest_type = Util.XmlString(node, "quest_type"),
            lifetimeStatId = Util.XmlTagEnumNoEdit(node, "lifetimeStatId"),
            age = Util.XmlInt(node, "age"),
            level = Util.XmlInt(node, "level"),
            tag = Util.XmlTagEnumNoEdit(node, "tag"),
            amount = Util.XmlInt(node, "amount"),
            difficulty = Util.XmlTagEnumNoEdit(node, "difficulty"),
            availableTime = Util.XmlInt(node, "availableTime"),
            requiresTroopSpace = Util.XmlBool(node, "requiresTroopSpace"),
            prereqs = QuestPrereqConfig.GetManyByXml(node.SelectNodes("prereqs/prereq")),
            rewards = DeltaConfig.GetManyByXml(node.SelectNodes("persistentPlayerDeltas/delta"))
        };
    }

    public static Dictionary<TagEnum, QuestConfig> GetManyByXml(XmlNodeList nodes)
    {
        // Uses TagEnumComparer.Instance for key comparison; a later quest with the same name
        // replaces the earlier one.
        var result = new Dictionary<TagEnum, QuestConfig>(TagEnumComparer.Instance);
        foreach (XmlNode node in nodes)
        {
            QuestConfig config = GetByXml(node);
            result[config.name] = config;
        }
        return result;
    }
}

public class ParticleVariationConfig
{
    public string fileName;
    public int sizeMin;
    public int sizeMax;

    public static ParticleVariationConfig GetByXml(XmlNode node)
    {
        ParticleVariationConfig variation = new ParticleVariationConfig();
        // fileName is filled from the "path" element.
        variation.fileName = Util.XmlString(node, "path");
        variation.sizeMin = Util.XmlInt(node, "sizeMin");
        variation.sizeMax = Util.XmlInt(node, "sizeMax");

        return variation;
    }

    public static List<ParticleVariationConfig> GetManyByXml(XmlNodeList nodes)
    {
        var result = new List<ParticleVariationConfig>();
        foreach (XmlNode node in nodes)
        {
            result.Add(GetByXml(node));
        }
        return result;
    }
}

public class ParticleConfig
{
    public TagEnum particleName;
    public List<ParticleVariationConfig> variations;

    /// <summary>
    /// Returns the first variation, in XML order, whose half-open range sizeMin &lt;= size &lt;
    /// sizeMax contains size. If none does, it returns the first variation. With ranges [0,10) and
    /// [10,20), size 10 picks the second, while 20 falls back to the first. An empty variations
    /// list throws ArgumentOutOfRangeException.
    /// </summary>
    public ParticleVariationConfig GetVariation(int size)
    {
        foreach (ParticleVariationConfig variation in variations)
        {
            if (size >= variation.sizeMin && size < variation.sizeMax)
                return variation;
        }
        return variations[0];
    }

    public static ParticleConfig Get(TagEnum id)
    {
        // An unknown id throws KeyNotFoundException.
        return Main.gameConfig.particles[id];
    }

    public static ParticleConfig GetByXml(XmlNode node)
    {
        ParticleConfig particle = new ParticleConfig();
        particle.particleName = Util.XmlTagEnumNoEdit(node, "name");
        particle.variations = ParticleVariationConfig.GetManyByXml(node.SelectNodes("particle"));
        return particle;
    }

    public static Dictionary<TagEnum, ParticleConfig> GetManyByXml(XmlNodeList nodes)
    {
        var result = new Dictionary<TagEnum, ParticleConfig>(TagEnumComparer.Instance);
        foreach (XmlNode node in nodes)
        {
            ParticleConfig config = GetByXml(node);
            // A later effect with the same name replaces the earlier one.
            result[config.particleName] = config;
        }
        return result;
    }
}

/// <summary>
/// Holds the per-level cost, time, xp and effects of a spell; this class only parses and stores
/// them.
/// </summary>
public class SpellLevelConfig
{
    public int level;
    public List<SpellEffectConfig> effects;
    public TagEnum buildCostKey;
    public int buildCostAmount;
    public double buildTime;
    public int xp;
    public TagEnum upgradeCostKey;
    public int upgradeCostAmount;
    public double upgradeTime;
    public SpellLevelConfig()
    {
    }

    public static SpellLevelConfig GetByXml(XmlNode node)
    {
        return new SpellLevelConfig
        {
            level = Util.XmlInt(node, "level"),
            effects = SpellEffectConfig.GetManyByXml(node.SelectNodes("effect")),
            buildCostKey = Util.XmlTagEnum(node, "buildCostKey"),
            buildCostAmount = Util.XmlInt(node, "buildCostAmount"),
            buildTime = Util.XmlDouble(node, "buildTime"),
            xp = Util.XmlInt(node, "xp"),
            upgradeCostKey = Util.XmlTagEnum(node, "upgradeCostKey"),
            upgradeCostAmount = Util.XmlInt(node, "upgradeCostAmount"),
            upgradeTime = Util.XmlDouble(node, "upgradeTime")
        };
    }

    public static List<SpellLevelConfig> GetManyByXml(XmlNodeList nodes)
    {
        var result = new List<SpellLevelConfig>();
        foreach (XmlNode node in nodes)
        {
            result.Add(GetByXml(node));
        }
        return result;
    }
}
