/*
 * Holds one level's stats and text keys for a troop type, all filled from a single XML node by
 * GetByXml. GetManyByXml turns a node list into a list of configs, one per node and in the same
 * order. The four text getters each pass a stored key string and its numeric id to
 * LocMgr.instance.Get. The private name and description fields have no setters, so GetByXml is the
 * only place in this class that fills them.
 */
using System.Xml;
using System.Collections.Generic;

public class TroopLevelConfig
{
	/// Конструктор
	public TroopLevelConfig()
	{
	}
	
	/// Уровень войск
	public int level;
	
	/// Отображаемое имя войск
	string displayName; 
	/// Идентификатор отображаемого имени войск
	int displayNameID;
	
	public double researchTime;
	public TagEnum researchCostType;
	public int researchCostAmount;
	
	public double buildTime;
	public TagEnum buildCostType;
	public int buildCostAmount;
	
	public float attackSpeed;
	public float attackRadius;
	
	public float damage;
	public TagEnum damageBonusTarget;
	public float damageBonusModifier;
	
	public float maxHealth;
	
	public int popValue;
	
	public TagEnum projectileAnimation;
	
	public float armor;
	
	/// <summary>
	/// GetByXml does not assign this field, so configs built from XML leave it null.
	/// </summary>
	public Dictionary<TagEnum, int> spells; // units with a spell
	
	public List<GeneralDefenderData> defenders;
	
	public TagEnum nation;
	
	public int mercValue;
	
	public float splashRadius;
	
	public bool manualControl;
	
	public double cooldown;
	
	public string pathingEvaluator;
	
	public TagEnum preferredTarget;
	
	public bool isMeleeUnit;
	
	public int xp;
	
	public string preferredTargetDesc;
	
	public int preferredTargetDescID;
	
	string damageBonusDesc; 
	
	int damageBonusDescID;
	
	string weaknessDesc; 
	
	int weaknessDescID;
	
	public TagEnum forwardAttackParticle;
	
	public float forwardAttackParticleOffset;
	
	/// <summary>
	/// Получить отображаемое имя юнита
	/// </summary>
	/// <returns>Строка - имя юнита</returns>
	public string GetDisplayName()
	{
		// Uses the key and id pair that GetByXml read from "displayName" and "displayNameID".
		return LocMgr.instance.Get(displayName, displayNameID);	
	}
	
	/// <summary>
	/// Получить описание предпочитаемой цели
	/// </summary>
	/// <returns>Строковое описание предпочитаемой цели</returns>
	public string GetPreferredTargetDesc()
	{
		return LocMgr.instance.Get(preferredTargetDesc, preferredTargetDescID);	
	}
	
	/// <summary>
	/// Получить описание специального урона
	/// </summary>
	/// <returns>Строковое описание специального урона</returns>
	public string GetDamageBonusDesc()
	{
		return LocMgr.instance.Get(damageBonusDesc, damageBonusDescID);
	}
	
	/// <summary>
	/// Получить описание слабости
	/// </summary>
	/// <returns>Строковое описание слабости</returns>
	public string GetWeaknessDesc()
	{
		return LocMgr.instance.Get(weaknessDesc, weaknessDescID);
	}
	
	/* Метод разбора xml данных */
	public static TroopLevelConfig GetByXml(XmlNode node)
	{
		// Each field is read from the child element or attribute of the same name, except where
		// noted below.
		TroopLevelConfig tlc = new TroopLevelConfig();
		tlc.level = Util.XmlInt(node, "level");
		tlc.displayName = Util.XmlString(node, "displayName");
		tlc.displayNameID = Util.XmlInt(node, "displayNameID");
		tlc.preferredTargetDesc = Util.XmlString(node, "preferredTargetDesc");
		tlc.preferredTargetDescID = Util.XmlInt(node, "preferredTargetDescID");
		tlc.damageBonusDesc = Util.XmlString(node, "damageBonusDesc");
		tlc.damageBonusDescID = Util.XmlInt(node, "damageBonusDescID");
		tlc.weaknessDesc = Util.XmlString(node, "weaknessDesc");
		tlc.weaknessDescID = Util.XmlInt(node, "weaknessDescID");
		tlc.researchTime = Util.XmlDouble(node, "researchTime");
		tlc.researchCostType = Util.XmlTagEnumNoEdit(node, "researchCostType");
		tlc.researchCostAmount = Util.XmlInt(node, "researchCostAmount");
		tlc.buildTime = Util.XmlDouble(node, "buildTime");
		tlc.buildCostType = Util.XmlTagEnum(node, "buildCostType");
		tlc.buildCostAmount = Util.XmlInt(node, "buildCostAmount");
		tlc.attackSpeed = Util.XmlFloat(node, "attackSpeed");
		tlc.attackRadius = Util.XmlFloat(node, "attackRadius");
		tlc.damage = Util.XmlFloat(node, "damage");
		tlc.damageBonusTarget = Util.XmlTagEnum(node, "damageBonusTarget");
		// A read value of 0 becomes 1, so multiplying damage by this modifier leaves damage
		// unchanged. For example, 0 gives 1 and 1.5 stays 1.5. The XML value is read twice, once
		// for the test and once for the result.
		tlc.damageBonusModifier = (Util.XmlFloat(node, "damageBonusModifier") == 0) ? 1 : Util.XmlFloat(node, "damageBonusModifier");
		tlc.maxHealth = Util.XmlFloat(node, "maxHealth");
		tlc.projectileAnimation = Util.XmlTagEnumNoEdit(node, "projectileAnimation");
		tlc.popValue = Util.XmlInt(node, "popValue");
		tlc.mercValue	= Util.XmlInt(node, "mercValue");
		tlc.armor = Util.XmlFloat(node, "armor");
		// Of all the tag reads here, only nation passes an explicit TagEnum.DEFAULT argument to
		// Util.XmlTagEnum.
		tlc.nation = Util.XmlTagEnum(node, "nation", TagEnum.DEFAULT);
		tlc.splashRadius = Util.XmlFloat(node, "splashRadius");
		tlc.cooldown = Util.XmlDouble(node, "cooldown");
		
		tlc.manualControl = Util.XmlBool(node, "manualControl");

		tlc.preferredTarget = Util.XmlTagEnum(node, "preferredTarget");
		tlc.pathingEvaluator = Util.XmlString(node, "pathingEvaluator");
		tlc.isMeleeUnit = Util.XmlBool(node, "isMeleeUnit");
		tlc.forwardAttackParticle = Util.XmlTagEnumNoEdit(node, "forwardAttackParticle");
		// The XML name "forwardAttackParticleHeightOffset" differs from the field name, so both
		// must be kept in step when either is renamed.
		tlc.forwardAttackParticleOffset = Util.XmlFloat(node, "forwardAttackParticleHeightOffset");
		
		// The list is always created, so a node with no defenders/defender children yields an
		// empty list, not null. Each child supplies type from "name", plus level and amount.
		tlc.defenders = new List<GeneralDefenderData>();
		foreach (XmlNode defNode in node.SelectNodes("defenders/defender"))
		{
			GeneralDefenderData gdd = new GeneralDefenderData();
			gdd.type = Util.XmlTagEnum(defNode, "name");
			gdd.level = Util.XmlInt(defNode, "level");
			gdd.amount = Util.XmlInt(defNode, "amount");
			tlc.defenders.Add(gdd);
		}
		tlc.xp = Util.XmlInt(node, "xp");
		
		return tlc;
	}
	
	/// <summary>
	/// Each node is parsed on its own by GetByXml. An empty node list yields an empty list, and a
	/// null list throws when foreach starts.
	/// </summary>
	public static List<TroopLevelConfig> GetManyByXml(XmlNodeList nodes)
	{
		List<TroopLevelConfig> configs = new List<TroopLevelConfig>();
		foreach (XmlNode node in nodes)
		{
			TroopLevelConfig tlc = TroopLevelConfig.GetByXml(node);
			configs.Add(tlc);
		}
		return configs;
	}
}
