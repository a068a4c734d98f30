/*
 * Reads upgrade data from XML. UpgradeConfig.GetFromXml parses one level's time and citizen count,
 * then turns each delta element into a DeltaConfig. Non-persistent deltas are sorted into plain
 * and MAX_ lists. DeltaConfig keeps its amount as a FuzzedInt built with the shared
 * deltaCoefficients, so the value must be read through GetAmount, which passes the same
 * coefficients back. ResourceContainerHelperConfig reads a named resource list.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class DeltaConfig
{
	const int FAKE_RANDOM = 123456789;
	const uint DELTA_XOR1 = 0xF3E5C3A4;
	const uint DELTA_XOR2 = 0xE1A4E8A4;

	public bool isMax;
	public TagEnum tag;
	public TagEnum type;
	public int level;
	public FuzzedInt amount;
	public bool isPercent;
	public bool isActivation;
	public bool isPositive;
	public bool isNegative;
	public bool isTime;
	public bool isTimeInMinutes;
	public bool isPerAge;
	
	/// <summary>
	/// FuzzedInt.Create and amount.Get both receive this one static instance by reference, so every
	/// DeltaConfig amount is written and read with the same coefficients.
	/// </summary>
	public static FuzzingCoefficients deltaCoefficients = new FuzzingCoefficients { random = FAKE_RANDOM, xor1 = DELTA_XOR1, xor2 = DELTA_XOR2};
	
	/// <summary>
	/// Reading the amount field directly would bypass these coefficients; GetAmount is the way to
	/// get the integer back.
	/// </summary>
	public int GetAmount()
	{
		return amount.Get(ref deltaCoefficients);
	}
	
	/// <summary>
	/// Sets only tag and amount; every flag stays false and level stays 0.
	/// </summary>
	public static DeltaConfig Get(TagEnum tag, int amount)
	{
		DeltaConfig config = new DeltaConfig();
		config.isMax = false;
		config.tag = tag;
		config.amount = FuzzedInt.Create(ref deltaCoefficients, amount);
		return config;
	}
	
	/// <summary>
	/// Uses GetFromXml, so MAX_ detection applies to every node in the list.
	/// </summary>
	public static List<DeltaConfig> GetManyByXml(XmlNodeList nodes)
	{
		List<DeltaConfig> ret = new List<DeltaConfig>();
		foreach(XmlNode n in nodes)
		{
			ret.Add(GetFromXml(n));
		}
		return ret;
	}
	
	/// <summary>
	/// isMax is always false here, even when the name contains MAX_. Unlike GetFromXml, this
	/// version also reads level and uses the NoEdit tag readers.
	/// </summary>
	public static DeltaConfig GetFromXmlNoMax(XmlNode config)
	{		
		DeltaConfig deltaConfig = new DeltaConfig();
		
		deltaConfig.isMax = false;
		deltaConfig.tag = Util.XmlTagEnumNoEdit(config, "name");
		deltaConfig.amount = FuzzedInt.Create(ref deltaCoefficients, Util.XmlInt(config, "amount"));
		deltaConfig.isActivation = Util.XmlBool(config, "isActivation");
		deltaConfig.isNegative = Util.XmlBool(config, "isNegative");
		deltaConfig.isPositive = Util.XmlBool(config, "isPositive");
		deltaConfig.isPercent = Util.XmlBool(config, "isPercent");
		deltaConfig.isPerAge = Util.XmlBool(config, "isPerAge");
		deltaConfig.isTime = Util.XmlBool(config, "isTime");
		deltaConfig.type = Util.XmlTagEnumNoEdit(config, "type");
		deltaConfig.level = Util.XmlInt(config, "level");
		deltaConfig.isTimeInMinutes = Util.XmlBool(config, "isTimeInMinutes");
		
		return deltaConfig;
	}
	
	public static DeltaConfig GetFromXml(XmlNode config)
	{		
		DeltaConfig deltaConfig = new DeltaConfig();

		string name = Util.XmlString(config, "name");
		
		// An ordinal, case-sensitive substring test. For example, "MAX_FOOD" sets isMax, while
		// "FOOD_MAX" does not, because it lacks the trailing underscore.
		if (name.Contains("MAX_") == true)
		{
			deltaConfig.isMax = true;
		}
		else
		{
			deltaConfig.isMax = false;
		}

		// level is not read in this version and stays 0.
		deltaConfig.tag = Util.XmlTagEnum(config, "name");
		deltaConfig.type = Util.XmlTagEnum(config, "type");			
		deltaConfig.amount = FuzzedInt.Create(ref deltaCoefficients, Util.XmlInt(config, "amount"));
		deltaConfig.isPercent = Util.XmlBool(config, "isPercent");
		deltaConfig.isActivation = Util.XmlBool(config, "isActivation");
		deltaConfig.isPositive = Util.XmlBool(config, "isPositive");
		deltaConfig.isNegative = Util.XmlBool(config, "isNegative");
		deltaConfig.isTime = Util.XmlBool(config, "isTime");
		deltaConfig.isTimeInMinutes = Util.XmlBool(config, "isTimeInMinutes");
		deltaConfig.isPerAge = Util.XmlBool(config, "isPerAge");

		return deltaConfig;
	}
}

public class UpgradeConfig
{
	public int level;
	public float time;
	public int numCitizens;
	
	public List<DeltaConfig> persistentCostDeltas;
	public List<DeltaConfig> persistentPlayerDeltas;
	public List<DeltaConfig> nonPersistentPlayerDeltas;
	public List<DeltaConfig> nonPersistentMaxPlayerDeltas;
	public List<DeltaConfig> nonPersistentItemDeltas;
	public List<DeltaConfig> nonPersistentMaxtItemDeltas;


	/// <summary>
	/// A static dictionary shared by every UpgradeConfig and keyed with TagEnumComparer; nothing in
	/// this method fills it.
	/// </summary>
	public static Dictionary<TagEnum, UpgradeHelperConfig> upgradeHelperConfigs = new Dictionary<TagEnum, UpgradeHelperConfig>(TagEnumComparer.Instance);
	
	public static UpgradeConfig GetFromXml(XmlNode config)
	{
		UpgradeConfig upgradeConfig = new UpgradeConfig();
		
		upgradeConfig.level = Util.XmlInt(config, "level");
		upgradeConfig.time = Util.XmlFloat(config, "time");	
		upgradeConfig.numCitizens = Util.XmlInt(config, "numCitizens");
		
		// All six lists are created before parsing, so sections missing from the XML leave empty
		// lists, never null.
		upgradeConfig.persistentCostDeltas = new List<DeltaConfig>();
		upgradeConfig.persistentPlayerDeltas = new List<DeltaConfig>();
		upgradeConfig.nonPersistentPlayerDeltas = new List<DeltaConfig>();
		upgradeConfig.nonPersistentMaxPlayerDeltas = new List<DeltaConfig>();
		upgradeConfig.nonPersistentItemDeltas = new List<DeltaConfig>();
		upgradeConfig.nonPersistentMaxtItemDeltas = new List<DeltaConfig>();
		
		// Persistent deltas are not split by isMax; a MAX_ entry stays in the same list as the
		// rest.
		foreach(XmlNode n in config.SelectNodes("persistentCostDeltas/delta"))
		{
			upgradeConfig.persistentCostDeltas.Add(DeltaConfig.GetFromXml(n));
		}
		
		foreach(XmlNode n in config.SelectNodes("persistentPlayerDeltas/delta"))
		{
			upgradeConfig.persistentPlayerDeltas.Add(DeltaConfig.GetFromXml(n));
		}
		
		foreach(XmlNode n in config.SelectNodes("nonPersistentPlayerDeltas/delta"))
		{
			DeltaConfig deltaConfig = DeltaConfig.GetFromXml(n);			
			// Example: a delta named MAX_GOLD goes to nonPersistentMaxPlayerDeltas, while GOLD
			// goes to nonPersistentPlayerDeltas.
			if (deltaConfig.isMax == true)
			{
				upgradeConfig.nonPersistentMaxPlayerDeltas.Add(deltaConfig);
			}
			else
			{
				upgradeConfig.nonPersistentPlayerDeltas.Add(deltaConfig);
			}
		}
		
		foreach(XmlNode n in config.SelectNodes("nonPersistentItemDeltas/delta"))
		{
			DeltaConfig deltaConfig = DeltaConfig.GetFromXml(n);			
			if (deltaConfig.isMax == true)
			{
				upgradeConfig.nonPersistentMaxtItemDeltas.Add(deltaConfig);
			}
			else
			{
				upgradeConfig.nonPersistentItemDeltas.Add(deltaConfig);
			}
		}
		
		return upgradeConfig;
	}
}

public class ResourceContainerHelperConfig
{
	public List<TagEnum> resources;
	
	public ResourceContainerHelperConfig(XmlNode config)
	{
		// Only the list element whose name attribute is "resources" is read; conversion into tags
		// is done by Util.Xml2StatList.
		resources = Util.Xml2StatList(config.SelectSingleNode("list[@name='resources']"));
	}
}
