/*
 * Defines spells and their effects from XML. SpellConfig.GetByXml reads a spell's text, cooldown
 * and flags, its visual settings from a nested display element, and one SpellLevelConfig per
 * config child. Get finds a spell in Main.gameConfig.spells by name, and GetSpellLevel picks a
 * level from that spell's list. SpellEffectConfig reads one effect node, including three
 * comma-separated lists for summoned troops. The text getters hand LocMgr a default text and its
 * numeric ID.
 */
using System;
using System.Collections.Generic;
using System.Xml;

public class SpellConfig
{
	public TagEnum name;
	string displayName;
	string description;
	int descriptionID;
	string preferredTargetDesc;
	int preferredTargetDescID;
	string damageBonusDesc;
	int damageBonusDescID;
	string weaknessDesc;
	int weaknessDescID;
	public bool capExempt;
	int displayNameID;
	public double cooldown;
	public TagEnum troopGate;
	public bool combatTactic;
	public TagEnum targetType; 
	public TagEnum particleName;
	public int radius;
	public double effectDelay;
	public bool screenShake;
	public bool canTargetLocation; // whether a spell can be cast at a location (instead of on a target)

	/// <summary>
	/// Set only in GetByXml, in the order of the config child elements.
	/// </summary>
	List<SpellLevelConfig> spellLevels;

	public SpellConfig()
	{
	}

	/// <summary>
	/// Counts level entries rather than reading level numbers, so it equals the top level only when
	/// levels are numbered 1 to n with no gaps. For example, levels 1, 2 and 4 give 3.
	/// </summary>
	public int GetMaxLevel()
	{
		return spellLevels.Count;
	}

	public string GetPreferredTargetDesc()
	{
		return LocMgr.instance.Get(preferredTargetDesc, preferredTargetDescID);
	}

	public string GetWeaknessDesc()
	{
		return LocMgr.instance.Get(weaknessDesc, weaknessDescID);
	}

	public string GetDamageBonusDesc()
	{
		return LocMgr.instance.Get(damageBonusDesc, damageBonusDescID);
	}

	public string GetDescription()
	{
		return LocMgr.instance.Get(description, descriptionID);
	}

	public string GetDisplayName()
	{
		return LocMgr.instance.Get(displayName, displayNameID);
	}

	/// <summary>
	/// Linear search on each entry's level field that returns the first match. It returns null when
	/// the level is absent, such as level 0 when levels start at 1.
	/// </summary>
	public SpellLevelConfig GetSpellLevel(int level)
	{
		foreach (SpellLevelConfig spellLevel in spellLevels)
		{
			if (spellLevel.level == level)
				return spellLevel;
		}
		return null;
	}

	/// <summary>
	/// Returns the first spell whose name tag matches, or null.
	/// </summary>
	public static SpellConfig Get(TagEnum name)
	{
		foreach (SpellConfig spell in Main.gameConfig.spells)
		{
			if (spell.name == name)
				return spell;
		}
		return null;
	}
	
	public static SpellConfig GetByXml(XmlNode node)
	{
	    SpellConfig config = new SpellConfig();
	    config.name = Util.XmlTagEnumNoEdit(node, "name");
	    config.displayName = Util.XmlString(node, "displayName");
	    config.description = Util.XmlString(node, "description");
	    config.descriptionID = Util.XmlInt(node, "descriptionID");
		config.preferredTargetDesc = Util.XmlString(node, "preferredTargetDesc");
		config.preferredTargetDescID = Util.XmlInt(node, "preferredTargetDescID");
		config.damageBonusDesc = Util.XmlString(node, "damageBonusDesc");
		config.damageBonusDescID = Util.XmlInt(node, "damageBonusDescID");
		config.weaknessDesc = Util.XmlString(node, "weaknessDesc");
		config.weaknessDescID = Util.XmlInt(node, "weaknessDescID");
	    config.capExempt = Util.XmlBool(node, "capExempt");
	    config.displayNameID = Util.XmlInt(node, "displayNameID");
	    config.cooldown = Util.XmlDouble(node, "cooldown");
	    config.combatTactic = Util.XmlBool(node, "combatTactic");

	    // Particle, radius, effect delay, screen shake and location targeting come from the
	    // display child, not from the spell node itself.
	    XmlNode display = node.SelectSingleNode("display");
		config.particleName = Util.XmlTagEnumNoEdit(display, "particle");
		config.radius = Util.XmlInt(display, "radius");
		config.effectDelay = Util.XmlDouble(display, "effectDelay");
		config.screenShake = Util.XmlBool(display, "screenShake");
		config.canTargetLocation = Util.XmlBool(display, "canTargetLocation");

	    // Levels come from every config child, in document order.
	    config.spellLevels = SpellLevelConfig.GetManyByXml(node.SelectNodes("config"));

	    return config;
	}
	
	public static List<SpellConfig> GetManyByXml (XmlNodeList nodes)
	{
		List<SpellConfig> list = new List<SpellConfig> ();
		foreach (XmlNode node in nodes) {
			SpellConfig config = SpellConfig.GetByXml (node);
			list.Add (config);
		}
		
		return list;
	}
}

/// <summary>
/// Holds one effect as read from a single XML node; its fields are stored as read and not checked
/// against each other.
/// </summary>
public class SpellEffectConfig
{
    public string type;
    public TagEnum troopType;
    public TagEnum targetType;
    public TagEnum markerType;
    public float amount;
    public float attackSpeedBonus;
    public float damageBonus;
    public float speedBonus;
    public float radius;
	public float stunRadius;
	public double duration;
    public double pulse;
    /// <summary>
    /// These three summoned-troop lists are filled by separate loops; GetByXml does not check that
    /// their lengths match.
    /// </summary>
    public List<TagEnum> summonedTroopKeys;
    public List<int> summonedTroopAmounts;
    public List<int> summonedTroopLevels;
	
	public SpellEffectConfig()
	{
	}

	public static SpellEffectConfig GetByXml(XmlNode node)
	{
		SpellEffectConfig config = new SpellEffectConfig();

		config.type = Util.XmlString(node, "type");
        config.troopType = Util.XmlTagEnumNoEdit(node, "troop");
		config.targetType = Util.XmlTagEnumNoEdit(node, "targetType");
        config.markerType = Util.XmlTagEnumNoEdit(node, "markerType");
		config.amount = Util.XmlFloat(node, "amount");
		config.attackSpeedBonus = Util.XmlFloat(node, "attackSpeedBonus");
		config.damageBonus = Util.XmlFloat(node, "damageBonus");
		config.speedBonus = Util.XmlFloat(node, "speedBonus");
		config.radius = Util.XmlFloat(node, "radius");
		config.duration = Util.XmlDouble(node, "duration");
        config.pulse = Util.XmlDouble(node, "pulse");
		config.stunRadius = Util.XmlFloat(node, "stunRadius");
        config.summonedTroopKeys = new List<TagEnum>();
        config.summonedTroopAmounts = new List<int>();
        config.summonedTroopLevels = new List<int>();
        // Each string is split on commas and empty pieces are dropped, so "A,,B" gives two keys
        // and a trailing comma adds nothing.
        string[] tmpTroopKeys = Util.XmlString(node, "summonedTroopKeys").Split(',');
        string[] tmpTroopAmounts = Util.XmlString(node, "summonedTroopAmounts").Split(',');
        string[] tmpTroopLevels = Util.XmlString(node, "summonedTroopLevels").Split(',');
        foreach (string s in tmpTroopKeys) {
            if (!string.IsNullOrEmpty(s)) {
                TagEnum t = Tag.GetTagFromString(s);
                config.summonedTroopKeys.Add(t);
            }
        }
        // Convert.ToInt32 throws FormatException on a non-numeric piece, so a bad amount or level
        // makes GetByXml fail.
        foreach (string s in tmpTroopAmounts) {
            if (!string.IsNullOrEmpty(s)) {
                config.summonedTroopAmounts.Add(Convert.ToInt32(s));
            }
        }
        foreach (string s in tmpTroopLevels) {
            if (!string.IsNullOrEmpty(s)) {
                config.summonedTroopLevels.Add(Convert.ToInt32(s));
            }
        }

		return config;
	}

	/// <summary>
	/// Keeps node order; an empty node list gives an empty list.
	/// </summary>
	public static List<SpellEffectConfig> GetManyByXml (XmlNodeList nodes)
	{
		List<SpellEffectConfig> list = new List<SpellEffectConfig> ();
		foreach (XmlNode node in nodes) {
			list.Add (SpellEffectConfig.GetByXml (node));
		}

		return list;
	}
}
