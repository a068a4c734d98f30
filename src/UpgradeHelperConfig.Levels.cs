using System.Collections.Generic;
using System.Xml;


/// <summary>
/// Upgrade steps read in document order from "upgrade" children; list position is the level index.
/// </summary>
public class UpgradeHelperConfig
{
	public List<UpgradeConfig> upgradeConfigs;
	public bool nationSpecific;
	public int nationLevel;
	
	
	public UpgradeHelperConfig(XmlNode config)
	{
		nationLevel = Util.XmlInt(config, "nationLevel");
		nationSpecific = Util.XmlBool(config, "nationSpecific");
		upgradeConfigs = new List<UpgradeConfig>();
		
		XmlNodeList nl = config.SelectNodes("upgrade");
		foreach(XmlNode node in nl)
		{
			upgradeConfigs.Add(UpgradeConfig.GetFromXml(node)); 
		}
	}
	
	/// <summary>
	/// Level 0 maps to the first upgrade entry; with three entries, level 2 succeeds and level 3
	/// returns false with uc null.
	/// </summary>
	public bool TryGetUpgradeConfigLevel(int level, out UpgradeConfig uc)
	{
		// up the levels are zero indexed.
		if(upgradeConfigs.Count >= level+1)
		{
			uc = upgradeConfigs[level];
			return true;
		}	 
		
		uc = null;
		return false;
	}
	
	/// <summary>
	/// Returns the fort upgrade level whose non-persistent deltas contain the UNLOCK_ tag for this
	/// general, or -1 if none does.
	/// </summary>
	public static int GetUpgradeLevelRequirement(TagEnum general)
	{
		int res = -1;
		// create a unlock tag like "UNLOCK_SWORDMAN" to be found in the level up configs. 
		// If found then we have determined the actual fort level required to unlock.
		TagEnum tag = Tag.GetTagFromString("UNLOCK_" + Tag.GetStringFromTag(general).ToUpper());
		
		// get the fort config to find upgrading associated with.
		EntityConfig fort = EntityConfig.Get(TagEnum.fort);
		List<UpgradeConfig> ups = fort.upgradeHelperConfig.upgradeConfigs;
		// No break out of this outer loop, so if several fort levels list the tag, the last one in
		// config order wins.
		foreach(UpgradeConfig up in ups)
		{
			int lvl = up.level;
			foreach(DeltaConfig uc in up.nonPersistentItemDeltas)
			{
				if(uc.tag == tag)
				{
					res = lvl;
					break;
				}
			}
		}
		return res;
	}
}
