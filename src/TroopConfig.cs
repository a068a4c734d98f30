/*
 * Loads each troop's definition from XML and answers stat queries about troops. GetManyByXml
 * builds a dictionary keyed by entity id, one entry per troop node. Each entry holds nation-keyed
 * localized descriptions and a list of per-level configs. The static helpers read that data back
 * through Main.gameConfig.troops, and nearly all of them go through GetLevelConfig, which picks
 * the entry for a level and nation and falls back to the DEFAULT nation entry. Overloads without a
 * nation use the current player's nation, overloads without a level use the player's upgrade
 * level, and the WithBonuses helpers add percentage stats from the player model.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// One defender entry of a level config: a troop type, its level and an amount. GetGeneralDefenders
/// returns lists of these.
/// </summary>
public class GeneralDefenderData{
    public TagEnum type;
    public int level;
    public int amount;
}

/// <summary>
/// GetByXml fills an instance from XML. The static members below look instances up in the shared
/// config table and do not work on this.
/// </summary>
public class TroopConfig {
    //Required stuff
	public TagEnum entityId;
	public TagEnum type;
	public TagEnum category;

	/// <summary>
	/// Upper bound on the upgrade level. It caps build-cost lookups and decides UnitAtMaxLevel,
	/// GetNextlevel and the MaxLevel stat helpers.
	/// </summary>
	public int maxLevel;
	
	/// <summary>
	/// Description text and its id, both keyed by nation. GetByXml fills the two dictionaries
	/// together, so a nation present in one is present in the other.
	/// </summary>
	private Dictionary<TagEnum,string> descriptions;
	private Dictionary<TagEnum, int> descriptionIDs;
	
	/// <summary>
	/// Several entries can share a level and differ only by nation. GetLevelConfig chooses among
	/// them.
	/// </summary>
	public List<TroopLevelConfig> troopLevelConfigs;

    private struct TroopLevelNation {
        /// <summary>
        /// Level defaults to 1 and nation to null when those arguments are omitted.
        /// </summary>
        public TroopLevelNation(TagEnum tag, int level = 1, string nation = null) {
            this.tag = tag;
            this.level = level;
            this.nation = nation;
        }
        public TagEnum tag;
        public int level;        
        public string nation;
    }
    //Wrapper function
    public string GetDescriptionInstance(TagEnum nation){
        // Uses the nation's own text when present, otherwise the DEFAULT entry. If no DEFAULT desc
        // node was loaded either, the dictionary indexer throws KeyNotFoundException.
        if (descriptions.ContainsKey(nation)) {
            return LocMgr.instance.Get(descriptions[nation], descriptionIDs[nation]);
        }
        else {
            return LocMgr.instance.Get(descriptions[TagEnum.DEFAULT], descriptionIDs[TagEnum.DEFAULT]);
        }
	}
    
    public static TagEnum GetType(TagEnum entityId)
	{
		return Main.gameConfig.troops[entityId].type;
	}
    
	/// <summary>
	/// Reads the name, type, category and maxLevel children, then every desc child and every config
	/// child. A later desc with the same nation overwrites the earlier one.
	/// </summary>
	public static TroopConfig GetByXml(XmlNode node){
	    TroopConfig ret = new TroopConfig();

        //Hard Stuff
        ret.entityId = Util.XmlTagEnum(node, "name");
        ret.type = Util.XmlTagEnum(node, "type");
        ret.category = Util.XmlTagEnum(node, "category");
        
        ret.maxLevel = Util.XmlInt(node, "maxLevel");
        
        ret.descriptions = new Dictionary<TagEnum,string>(TagEnumComparer.Instance);
        ret.descriptionIDs = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        ret.troopLevelConfigs = new List<TroopLevelConfig>();

        XmlNodeList descNodes = node.SelectNodes("desc");
        foreach (XmlNode n in descNodes) {
            TagEnum nation = Util.XmlTagEnum(n, "nation");
            string desc = Util.XmlString(n, "text");
            int descID = Util.XmlInt(n, "textID");
            ret.descriptions[nation] = desc;
            ret.descriptionIDs[nation] = descID;


        }

        XmlNodeList allNodes = node.SelectNodes("config");
    	ret.troopLevelConfigs = TroopLevelConfig.GetManyByXml(allNodes);

        return ret;
	}
    /// <summary>
    /// Keys each parsed troop by its entityId. When two nodes share a name, the later one replaces
    /// the earlier.
    /// </summary>
    public static Dictionary<TagEnum, TroopConfig> GetManyByXml(XmlNodeList nodes){
		Dictionary<TagEnum,TroopConfig> ret = new Dictionary<TagEnum, TroopConfig>(TagEnumComparer.Instance);
        foreach (XmlNode n in nodes) {
            TroopConfig g = GetByXml(n);
			ret[g.entityId] = g;
        }
		return ret;
	}

    #region Convenience Stuff.
    public static int GetUpgradeXP(TagEnum name, int level, TagEnum nation)
    {
        return GetLevelConfig(name, nation, level).xp;
    }
    public static int GetUpgradeXP(TagEnum name, int level)
    {
        return GetLevelConfig(name, level).xp;
    }
    public static TagEnum GetTroopCategory(TagEnum name)
     {
       return Main.gameConfig.troops[name].category;
     }

    public static bool IsInfantry(TagEnum name) {
        return (GetTroopCategory(name) == TagEnum.type_infantry);
    }

    public static bool IsCavalry(TagEnum name) {
        return (GetTroopCategory(name) == TagEnum.type_cavalry);
    }

    /// <summary>
    /// Both the siege and the healer categories count here, so a healer returns true from this
    /// method and from IsHealer.
    /// </summary>
    public static bool IsSiege(TagEnum name) {
        TagEnum troopCategory = GetTroopCategory(name);
        if (troopCategory == TagEnum.type_siege) {
            return true;
        }
        if (troopCategory == TagEnum.healer) {
            return true;
        }
        return false;
    }

    public static bool IsHealer(TagEnum name) {
        return (GetTroopCategory(name) == TagEnum.healer);
    }

	public static string GetDescription( TagEnum troopType ) {
        return GetDescription(troopType, GetUpgradeLevel( troopType ) );
	}
	
	/// <summary>
	/// The nation comes from pm. The description is looked up under the nation of the level entry
	/// that was chosen. So when the level lookup fell back to DEFAULT, the DEFAULT text is used
	/// even if the player's nation has its own. A null level config makes the last line throw
	/// NullReferenceException.
	/// </summary>
	public static string GetDescription ( TagEnum troopType, int level ) {		
		TagEnum nation	= Main.GetInstance().pm.GetNation();
		TroopLevelConfig lc = GetLevelConfig( troopType, nation, level );
		return Get( troopType ).GetDescriptionInstance( lc.nation );		
	}

    public static string GetDescription(TagEnum troopType, TagEnum nation, int level) {
        TroopLevelConfig lc = GetLevelConfig(troopType, nation, level);
        return Get(troopType).GetDescriptionInstance(lc.nation);
    }

    /// <summary>
    /// Compares the player's upgrade level, which is at least 1, with maxLevel. A level above the
    /// cap also counts as maxed.
    /// </summary>
    public static bool UnitAtMaxLevel(TagEnum troopType) {
        int troopLevel = GetUpgradeLevel(troopType);
        int troopMaxLevel = TroopConfig.Get(troopType).maxLevel;
        return (troopLevel >= troopMaxLevel);
    }

    /// <summary>
    /// For the generic general tag, the cap is read from general_alexander's config.
    /// </summary>
    public static int GetMaxLevel(TagEnum troopType) {
        if (troopType == TagEnum.general) {
            return TroopConfig.Get(TagEnum.general_alexander).maxLevel;
        }
        else {
            return TroopConfig.Get(troopType).maxLevel;
        }
    }

	/// <summary>
	/// The display-name overloads fill a missing nation from pm and a missing level from
	/// GetUpgradeLevel. All of them end in the four-argument form.
	/// </summary>
	public static string GetDisplayName ( TagEnum troopType ) {
		return GetDisplayName( troopType, Main.GetInstance().pm.GetNation(), GetUpgradeLevel( troopType ) );
	}

    public static string GetDisplayName ( TagEnum troopType, int level ) {		
		return GetDisplayName( troopType, Main.GetInstance().pm.GetNation(), level );
	}
	
	public static string GetDisplayName ( TagEnum troopType, TagEnum nation ) {
		return GetDisplayName( troopType, nation, GetUpgradeLevel( troopType ) );
	}
	
	public static string GetDisplayName ( TagEnum troopType, TagEnum nation, int level ) {		
		TroopLevelConfig lc	= GetLevelConfig( troopType, nation, level );	
		return lc.GetDisplayName();
	}
	
	/// <summary>
	/// Reports which nation's entry served the lookup, which is DEFAULT when the fallback was used.
	/// </summary>
	public static TagEnum GetNationConfigLookup( TagEnum troopType, TagEnum nation, int level) {
		return GetLevelConfig( troopType, nation, level ).nation;
	}

	public static TroopConfig Get( TagEnum troopType ) {		
		return Main.gameConfig.troops[ troopType ];
	}
	
	/// <summary>
	/// Scans every level entry of the troop. An entry that matches both the level and the nation is
	/// returned at once. A DEFAULT entry at that level is kept as the fallback.
	/// </summary>
	public static TroopLevelConfig GetLevelConfig ( TagEnum troopType, TagEnum nation, int level ) {		
		TroopConfig config = Main.gameConfig.troops[ troopType ];
        TroopLevelConfig defaultResult = null;
     	
	    foreach( TroopLevelConfig testConfig in config.troopLevelConfigs ) {
		    if ( testConfig.level == level ) {
                // DEFAULT entries are remembered, not returned, so a nation entry later in the
                // list still wins. If several DEFAULT entries share the level, the last one is
                // kept. Example: with entries (2, DEFAULT) then (2, N), asking for N at level 2
                // returns the second, any other nation returns the first, and level 3 returns
                // null.
                if ( testConfig.nation == TagEnum.DEFAULT) {
                    defaultResult = testConfig;
                }
                else if ( testConfig.nation == nation  ) {
				    return testConfig;
			    }
		    }
	    }
        // Null when no entry has that level, or when none at that level matches the nation and
        // none is DEFAULT. Callers that read a field from the result then throw
        // NullReferenceException.
        return defaultResult;
  	}

    /// <summary>
    /// Checks for an exact match only, without the DEFAULT fallback, so it tells whether the nation
    /// has its own entry at that level.
    /// </summary>
    public static bool HasNation(TagEnum troopType, TagEnum nation, int level) {
        TroopConfig config = Main.gameConfig.troops[troopType];
        foreach (TroopLevelConfig testConfig in config.troopLevelConfigs) {
            if (testConfig.level == level && testConfig.nation == nation) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Takes the nation from GetCurrentPlayerModel() rather than pm. All the nation-less overloads
    /// below rely on this one.
    /// </summary>
    public static TroopLevelConfig GetLevelConfig(TagEnum troopType, int level)
    {
        TagEnum nation = Main.GetInstance().GetCurrentPlayerModel().GetNation();
        return GetLevelConfig(troopType, nation, level);
    }

    public static TagEnum GetBuildCostType(TagEnum troopType, int level)
    {
        // Caps the level at GetMaxLevel, so level 12 with a maxLevel of 10 reads the level 10
        // entry. Levels below the range pass through unchanged.
        int currentLevel = level > GetMaxLevel(troopType) ? GetMaxLevel(troopType) : level;
        return GetLevelConfig(troopType, currentLevel).buildCostType;
    }

     public static int GetBuildCostAmount(TagEnum troopType, int level)
    {
        int currentLevel = level > GetMaxLevel(troopType) ? GetMaxLevel(troopType) : level;
        return GetLevelConfig(troopType, currentLevel).buildCostAmount;
    }

    /// <summary>
    /// At max, returns the current level so research lookups read the top entry; otherwise returns
    /// the current level plus one. A troop that is not unlocked gets 1, unless it already counted
    /// as maxed.
    /// </summary>
    public static int GetNextlevel(TagEnum troopType)
    {
        if (UnitAtMaxLevel(troopType)) {
            return GetUpgradeLevel(troopType);
        }

        int nextLevel = GetUpgradeLevel(troopType) + 1;

        if (!Main.GetInstance().pm.IsTroopUnlocked(troopType))
        {
            nextLevel = 1;
        }
        return nextLevel;
    }
	
	public static TagEnum GetResearchCostType ( TagEnum troopType, TagEnum nation ) {		
		return GetLevelConfig( troopType, nation, GetNextlevel( troopType ) ).researchCostType;
	}
	
	public static TagEnum GetResearchCostType ( TagEnum troopType ) {		
		return GetLevelConfig( troopType, GetNextlevel( troopType ) ).researchCostType;
	}

    /// <summary>
    /// The stat is treated as a percent off. Cost 200 with a stat of 25 gives a modifier of 0.75
    /// and a cost of 150. The cast truncates, so 199 at 25 gives 149.25 and then 149. A stat above
    /// 100 makes the cost negative.
    /// </summary>
    private static int ApplyResearchCostDiscount(int researchCostAmount) {
        float temp = Main.GetInstance().pm.GetTotalStat(TagEnum.UNIT_UPGRADE_DISCOUNT);
        float modifier = (100 - temp) / 100;
        float finalCost = researchCostAmount * modifier;
        researchCostAmount = (int)finalCost;
        return researchCostAmount;
    }
	
	public static int GetResearchCostAmount ( TagEnum troopType, TagEnum nation ) {
		int researchCostAmount = GetLevelConfig( troopType, nation, GetNextlevel( troopType ) ).researchCostAmount;
        return ApplyResearchCostDiscount(researchCostAmount);
	}
	
	public static int GetResearchCostAmount ( TagEnum troopType) {
        int researchCostAmount = GetLevelConfig(troopType, GetNextlevel( troopType )).researchCostAmount;
        return ApplyResearchCostDiscount(researchCostAmount);
	}
	
	/// <summary>
	/// Unlike GetNextlevel, the max-level shortcut applies only to unlocked troops, and then the
	/// time is 0. A locked troop always reads level 1 with the current player's nation.
	/// </summary>
	public static double GetResearchTime (TagEnum troopType)
	{
        bool unlocked = Main.GetInstance().pm.IsTroopUnlocked(troopType);
		if ( unlocked 
			&& UnitAtMaxLevel ( troopType ) ) {
			return 0;
		}

        int nextLevel = GetUpgradeLevel(troopType) + 1;
		if ( !unlocked ) {
			nextLevel = 1;
		}
		
		return GetLevelConfig( troopType, nextLevel ).researchTime;
	}
	
	public static double GetBuildTime ( TagEnum troopType, TagEnum nation, int level )
	{
        // While the rails manager is enabled and asks for the FTUE train time, every troop uses
        // GlobalVars.FTUETrainTime regardless of config. The level-only overload below has no such
        // override.
        if (RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.UseFTUETrainTime())
        {
            return GlobalVars.FTUETrainTime;
        }
		return GetLevelConfig( troopType, nation, level ).buildTime;
	}
	
	public static double GetBuildTime ( TagEnum troopType, TagEnum nation ) {
		return GetBuildTime( troopType, nation, GetUpgradeLevel( troopType ) );
	}

	public static double GetBuildTime ( TagEnum troopType, int level )
	{
		return GetLevelConfig( troopType, level ).buildTime;
	}
	
	/// <summary>
	/// Lowers popValue by a tech stat for rangedsiege or supplywagon only; supplyWagonBonus also
	/// collects the rangedsiege stat. For example, popValue 6 with a bonus of 2 gives 4. No floor
	/// is applied, so a bonus above popValue gives a negative cost.
	/// </summary>
	public static int GetQueueCost(TagEnum troopType, TagEnum nation, int level) {
        int supplyWagonBonus = 0;
        if (troopType == TagEnum.rangedsiege) {
            supplyWagonBonus += Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_RANGEDSIEGE_POP_BONUS);

        }
        if (troopType == TagEnum.supplywagon) {
            supplyWagonBonus += Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_SUPPLYWAGON_POP_BONUS);
        }
        return ( GetLevelConfig( troopType, nation, level ).popValue - supplyWagonBonus);
	}

    /// <summary>
    /// Same rule as above, with the nation taken from the current player model.
    /// </summary>
    public static int GetQueueCost(TagEnum troopType, int level) {
        int supplyWagonBonus = 0;
        if (troopType == TagEnum.rangedsiege) {
            supplyWagonBonus += Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_RANGEDSIEGE_POP_BONUS);
        }
        if (troopType == TagEnum.supplywagon) {
            supplyWagonBonus += Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_SUPPLYWAGON_POP_BONUS);
        }
        return (GetLevelConfig(troopType, level).popValue - supplyWagonBonus);
    }

	public static int GetMercenaryCost ( TagEnum troopType, TagEnum nation, int level ) {
		return GetLevelConfig( troopType, nation, level ).mercValue;
	}

    public static int GetMercenaryCost(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).mercValue;
    }

	public static TagEnum GetProjectileAnimation ( TagEnum troopType, TagEnum nation, int level ) {
		return GetLevelConfig( troopType, nation, level ).projectileAnimation;
	}

    public static TagEnum GetProjectileAnimation(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).projectileAnimation;
    }

	public static float GetAttackRadius ( TagEnum troopType, TagEnum nation, int level ) {
		return GetLevelConfig( troopType, nation, level ).attackRadius;
	}

    public static float GetAttackRadius(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).attackRadius;
    }
    /// <summary>
    /// Reads the attack speed of the entry at the troop's maxLevel for the given nation.
    /// </summary>
    public static float GetMaxLevelAttackSpeed(TagEnum troopType, TagEnum troopNation) {
        int maxLevel = GetMaxLevel(troopType);
        return GetAttackSpeed(troopType, troopNation, maxLevel);
    }

	public static float GetAttackSpeed ( TagEnum troopType, TagEnum nation, int level ) {
		return GetLevelConfig( troopType, nation, level ).attackSpeed;
	}

    public static float GetAttackSpeed(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).attackSpeed;
    }

    public static bool IsMeleeUnit(TagEnum troopType, TagEnum nation, int level) {
        return GetLevelConfig(troopType, nation, level).isMeleeUnit;
    }

    public static bool IsMeleeUnit(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).isMeleeUnit;
    }

	public static float GetDamage ( TagEnum troopType, TagEnum nation, int level ) {
		return GetLevelConfig( troopType, nation, level ).damage;
	}

    public static float GetDamage(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).damage;
    }

	public static float GetSplashRadius ( TagEnum troopType, TagEnum nation, int level ) {
		return GetLevelConfig( troopType, nation, level ).splashRadius;
	}

    public static float GetSplashRadius(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).splashRadius;
    }

    public static float GetMaxHealth(TagEnum troopType, TagEnum nation, int level) {
		return GetLevelConfig( troopType, nation, level ).maxHealth;
	}

    public static float GetMaxHealth(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).maxHealth;
    }

    /// <summary>
    /// Fills in the current player's nation for the overload below.
    /// </summary>
    public static float GetMaxHealthWithBonuses( TagEnum troopType, int level )
    {
        TagEnum nation = Main.GetInstance().GetCurrentPlayerModel().GetNation();
        return GetMaxHealthWithBonuses(troopType, nation, level);
    }
	/// <summary>
	/// Adds up percent stats. The six listed troop tags each get their own tech stat, generals and
	/// mercenaries get a stat chosen by the config's type, and every troop gets the generic stat
	/// and the boost. Example: base 400 with bonuses 10 and 15 gives 400 * 125 / 100 = 500.
	/// </summary>
	public static float GetMaxHealthWithBonuses( TagEnum troopType, TagEnum troopNation, int level )
    {
        PlayerModel pm = Main.GetInstance().pm;
        float baseHealth = GetMaxHealth(troopType, troopNation, level);
        float bonus = 0;
        if (troopType == TagEnum.soldier)
        {
            bonus += pm.GetTotalStat(TagEnum.TECH_SOLDIER_HITPOINT_BONUS);
        }

        if (troopType == TagEnum.archer)
        {
            bonus += pm.GetTotalStat(TagEnum.TECH_ARCHER_HITPOINT_BONUS);
        }

        if (troopType == TagEnum.cavalry)
        {
            bonus += pm.GetTotalStat(TagEnum.TECH_CAVALRY_HITPOINT_BONUS);
        }

        if (troopType == TagEnum.rangedcav)
        {
            bonus += pm.GetTotalStat(TagEnum.TECH_RANGEDCAV_HITPOINT_BONUS);
        }

        if (troopType == TagEnum.rangedsiege)
        {
            bonus += pm.GetTotalStat(TagEnum.TECH_RANGEDSIEGE_HITPOINT_BONUS);
        }

        if (troopType == TagEnum.batteringram)
        {
            bonus += pm.GetTotalStat(TagEnum.TECH_WALLBREAKER_HITPOINT_BONUS);
        }

        // These checks use the config's type, not the troop tag, so they cover every troop whose
        // type is general or mercenary.
        if (TroopConfig.Get(troopType).type == TagEnum.general)
        {
            bonus += pm.GetTotalStat(TagEnum.TECH_GENERAL_HITPOINT_BONUS);
        }

        if (TroopConfig.Get(troopType).type == TagEnum.mercenary)
        {
            bonus += pm.GetTotalStat(TagEnum.TECH_MERCENARY_HITPOINT_BONUS);
        }
        bonus += pm.GetTotalStat(TagEnum.TECH_TROOP_HITPOINT_BONUS); //generic health bonus
        
        bonus += pm.GetTotalStat(TagEnum.boost_attack_hitpoints);//boost

        // Multiplies before dividing, so a total bonus of 0 returns the base health unchanged.
        float finalHealth = (baseHealth * (bonus + 100)) / 100;

        return finalHealth;
	}

    public static float GetMaxLevelMaxHealthWithBonuses(TagEnum troopType){
        int maxLevel = GetMaxLevel(troopType);
        return GetMaxHealthWithBonuses(troopType, maxLevel);
    }

    public static float GetMaxLevelMaxHealthWithBonuses(TagEnum troopType, TagEnum troopNation) {
        int maxLevel = GetMaxLevel(troopType);
        return GetMaxHealthWithBonuses(troopType, troopNation, maxLevel);
    }

    public static float GetDamageWithBonuses(TagEnum troopType, int level) {
        TagEnum nation = Main.GetInstance().GetCurrentPlayerModel().GetNation();
        return GetDamageWithBonuses(troopType, nation, level);
    }
	/// <summary>
	/// Follows the same pattern as GetMaxHealthWithBonuses, with some differences. Supplywagon adds
	/// its heal stat, defenders by config type get their own stat, and only the boost applies to
	/// all troops, with no generic troop stat.
	/// </summary>
	public static float GetDamageWithBonuses( TagEnum troopType, TagEnum nation, int level )
    {
        PlayerModel pm = Main.GetInstance().pm;
        float baseDamage = GetDamage(troopType, nation, level);
        float bonus = 0;

        if (troopType == TagEnum.supplywagon)
        {
            bonus += pm.GetTotalStat(TagEnum.TECH_SUPPLYWAGON_HEAL_BONUS);
        }
        if(troopType == TagEnum.soldier){
            bonus += pm.GetTotalStat(TagEnum.TECH_SOLDIER_ATTACK_BONUS);
        }
        if(troopType == TagEnum.archer){
            bonus += pm.GetTotalStat(TagEnum.TECH_ARCHER_ATTACK_BONUS);
        }
        if(troopType == TagEnum.cavalry){
            bonus += pm.GetTotalStat(TagEnum.TECH_CAVALRY_ATTACK_BONUS);
        }
        if(troopType == TagEnum.rangedcav){
            bonus += pm.GetTotalStat(TagEnum.TECH_RANGEDCAV_ATTACK_BONUS);
        }
        if(troopType == TagEnum.rangedsiege){
            bonus += pm.GetTotalStat(TagEnum.TECH_RANGEDSIEGE_ATTACK_BONUS);
        }
        if(troopType == TagEnum.batteringram){
            bonus += pm.GetTotalStat(TagEnum.TECH_WALLBREAKER_ATTACK_BONUS);
        }
        if(TroopConfig.Get(troopType).type == TagEnum.general){
            bonus += pm.GetTotalStat(TagEnum.TECH_GENERAL_ATTACK_BONUS);
        }
        if(TroopConfig.Get(troopType).type == TagEnum.mercenary){
            bonus += pm.GetTotalStat(TagEnum.TECH_MERCENARY_ATTACK_BONUS);
        }

        if (TroopConfig.Get(troopType).type == TagEnum.defender) {
            bonus += pm.GetTotalStat(TagEnum.DEFENDER_ATTACK_BONUS);
        }
		
        bonus += pm.GetTotalStat(TagEnum.boost_attack_damage);
		// Because bonus is a float, the division keeps fractions. Base 30 with a bonus of 20 gives
		// 30 * 1.2 = 36.
		baseDamage *= ((bonus + 100) /100);
		return baseDamage;
	}

    public static float GetMaxLevelDamageWithBonuses(TagEnum troopType)
    {
        TagEnum troopNation = Main.GetInstance().GetCurrentPlayerModel().GetNation();
        return GetMaxLevelDamageWithBonuses(troopType, troopNation);
    }
    public static float GetMaxLevelDamageWithBonuses(TagEnum troopType, TagEnum nation){
        int maxLevel = GetMaxLevel(troopType);
        return GetDamageWithBonuses(troopType, nation, maxLevel);
    }

	public static TagEnum GetPreferredTarget ( TagEnum troopType, TagEnum nation, int level ) {
		return GetLevelConfig( troopType, nation, level ).preferredTarget;
	}

    public static TagEnum GetPreferredTarget(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).preferredTarget;
    }

	public static float GetArmor ( TagEnum troopType, TagEnum nation, int level ) {
		return GetLevelConfig( troopType, nation, level ).armor;
	}

    public static float GetArmor(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).armor;
    }

	public static TagEnum GetDamageBonusTarget ( TagEnum troopType, TagEnum nation, int level ) {
		 return GetLevelConfig( troopType, nation, level ).damageBonusTarget;
	}

    public static TagEnum GetDamageBonusTarget(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).damageBonusTarget;
    }
	
	public static float GetDamageBonusModifier ( TagEnum troopType, TagEnum nation, int level ) {		
		return GetLevelConfig( troopType, nation, level ).damageBonusModifier;
	}

    public static float GetDamageBonusModifier(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).damageBonusModifier;
    }
	
	public static string GetPathingEvaluator ( TagEnum troopType, int level ) {
		return GetLevelConfig( troopType, level ).pathingEvaluator;
	}
	
	public static string GetPathingEvaluator ( TagEnum troopType, TagEnum nation, int level ) {
		return GetLevelConfig( troopType, nation, level ).pathingEvaluator;
	}
	
	/// <summary>
	/// A stored level of 0 is read as 1, so level lookups never ask for level 0.
	/// </summary>
	public static int GetUpgradeLevel (TagEnum troopType) {
		int upgradeLevel = Main.GetInstance().GetCurrentPlayerModel().GetTroopLevel(troopType);
		if (upgradeLevel == 0) {
		    upgradeLevel = 1;
		}
		return upgradeLevel;
	}

    public static List<GeneralDefenderData> GetGeneralDefenders(TagEnum type, TagEnum nation, int level) {
        return GetLevelConfig(type, nation, level).defenders;
    }

    public static List<GeneralDefenderData> GetGeneralDefenders(TagEnum type,  int level) {
        return GetLevelConfig(type, level).defenders;
    }

    #endregion

    //Helper Functions
    public static string GetPreferredTargetDesc(TagEnum troopType)
    {
        return GetPreferredTargetDesc(troopType, GetUpgradeLevel(troopType));
    }

    public static string GetPreferredTargetDesc(TagEnum troopType, TagEnum nation)
    {
        return GetPreferredTargetDesc(troopType, nation, GetUpgradeLevel(troopType));
    }

    /// <summary>
    /// The text helpers follow the same overload pattern: the level comes from GetUpgradeLevel when
    /// missing, the nation from the current player, and the chosen level config formats the string.
    /// </summary>
    public static string GetPreferredTargetDesc( TagEnum troopType, int level )
    {
        return GetLevelConfig(troopType, level).GetPreferredTargetDesc();
    }

    public static string GetPreferredTargetDesc( TagEnum troopType, TagEnum nation, int level )
    {
        return GetLevelConfig(troopType, nation, level).GetPreferredTargetDesc();
    }

    public static string GetDamageBonusDesc(TagEnum troopType) {
        return GetDamageBonusDesc(troopType, GetUpgradeLevel(troopType));
    }

    public static string GetDamageBonusDesc(TagEnum troopType, TagEnum nation) {
        return GetDamageBonusDesc(troopType, nation, GetUpgradeLevel(troopType));
    }

    public static string GetDamageBonusDesc(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).GetDamageBonusDesc();
    }

    public static string GetDamageBonusDesc(TagEnum troopType, TagEnum nation, int level) {
        return GetLevelConfig(troopType, nation, level).GetDamageBonusDesc();
    }

    public static string GetWeaknessDesc(TagEnum troopType) {
        return GetWeaknessDesc(troopType, GetUpgradeLevel(troopType));
    }

    public static string GetWeaknessDesc(TagEnum troopType, TagEnum nation) {
        return GetWeaknessDesc(troopType, nation, GetUpgradeLevel(troopType));
    }

    public static string GetWeaknessDesc(TagEnum troopType, int level) {
        return GetLevelConfig(troopType, level).GetWeaknessDesc();
    }

    public static string GetWeaknessDesc(TagEnum troopType, TagEnum nation, int level) {
        return GetLevelConfig(troopType, nation, level).GetWeaknessDesc();
    }
}
