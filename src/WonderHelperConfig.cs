/*
 * Parses a wonder's construction settings and its bonuses. Construction values come from the
 * constructionData child. Each bonuses/bonus node becomes a WonderBonus, grouped into lists by
 * bonus type, and the boostTags/tag nodes give a flat list of tags. WonderBonus is a plain holder
 * whose fields are filled only by its constructor.
 */
using Zalririo;
using System.Xml;
using System.Collections.Generic;

// Only want to create these wonder bonuses once then draw from them 
public class WonderBonus
{
	public TagEnum bonusType;
	public TagEnum key;
	public double amount;
	public TagEnum rewardType;
	public string description;
	public int descriptionID;
	public bool isMax;
	
	public WonderBonus(TagEnum bonusType, TagEnum key, double amount, TagEnum rewardType, string description, int descriptionID, bool isMax)
	{
		this.bonusType = bonusType;
		this.key = key;
		this.amount = amount;
		this.rewardType = rewardType;
		this.description = description;
		this.descriptionID = descriptionID;
		this.isMax = isMax;
	}
}

public class WonderHelperConfig
{
	public int numCitizens;
	public TagEnum contributionType;
	public int contributionAmount;
	public double workTime;
	public int stages;
	public int totalXp;
	public List<TagEnum> boostTags;
	public Dictionary<TagEnum, List<WonderBonus>> wonderBonuses;		// stored as a dictionary so that we look up by enum and have a list of values for each

	public WonderHelperConfig(XmlNode config)
	{
		XmlNode constructionNode = config.SelectSingleNode("constructionData");
		
		numCitizens = Util.XmlInt(constructionNode, "numCitizens");
		contributionType = Util.XmlTagEnumNoEdit(constructionNode, "resourceKey");
		contributionAmount = Util.XmlInt(constructionNode, "resourceAmount");
		// Multiplied by 60, so a time of 5 becomes 300. The value read is taken as minutes and
		// stored as seconds.
		workTime = Util.XmlDouble(constructionNode, "time") * 60d;
		totalXp = Util.XmlInt(constructionNode, "xp");
		stages = Util.XmlInt(constructionNode, "stages");
		
		// Clamps a zero or negative stage count to 1, so later code always sees at least one
		// stage.
		if (stages <= 0)
		{
			stages = 1;
		}

		// Keys are compared with TagEnumComparer.Instance rather than the default equality
		// comparer.
		wonderBonuses = new Dictionary<TagEnum, List<WonderBonus>>(TagEnumComparer.Instance);
		
		XmlNodeList nodes = config.SelectNodes("bonuses/bonus");
		foreach (XmlNode node in nodes)
		{
			TagEnum bonusType = Util.XmlTagEnumNoEdit(node, "bonusType");
			TagEnum key = Util.XmlTagEnum(node, "key");
			double amount = Util.XmlDouble(node, "amount");
			TagEnum rewardType = Util.XmlTagEnum(node, "rewardType");
			string description = Util.XmlString(node, "description");
			int descriptionID = Util.XmlInt(node, "descriptionID");
			bool isMax = Util.XmlBool(node, "isMax");
			
			WonderBonus wonderBonus = new WonderBonus(bonusType, key, amount, rewardType, description, descriptionID, isMax);
			
			// The first bonus of a type creates that type's list, and later ones append to it, so
			// each list keeps document order.
			if (!wonderBonuses.ContainsKey(bonusType))
			{
				wonderBonuses[bonusType] = new List<WonderBonus>();
			}
			
			wonderBonuses[bonusType].Add(wonderBonus);
		}

		boostTags = new List<TagEnum>();

		// Reuses the nodes variable for the tag list, since the bonus loop is finished with it.
		nodes = config.SelectNodes("boostTags/tag");
		foreach (XmlNode node in nodes)
		{
			TagEnum boostType = Util.XmlTagEnumNoEdit(node, "value");
			boostTags.Add(boostType);
		}
	}
}
