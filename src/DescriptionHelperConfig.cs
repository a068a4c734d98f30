/*
 * Reads a display name, a description and an optional list of per-level names from XML, then
 * resolves them through LocMgr on request, choosing a level-specific name when an entity is given
 * and such names exist.
 */
using System.Xml;
using System.Collections.Generic;
using UnityEngine;

public class DescriptionHelperConfig
{
	private string displayName;
	private int displayNameID;
	private string description;
	private int descriptionID;
	
	// multiple naming
	private List<string> displayNames;
	/// <summary>
	/// Parallel to displayNames: entry i holds the ID for name i, since both lists are filled in
	/// the same loop.
	/// </summary>
	private List<int> displayNamesIDs; 
	
	public DescriptionHelperConfig(XmlNode config)
	{
		displayName = Util.XmlString(config, "displayName");
		displayNameID = Util.XmlInt(config, "displayNameID");
		
		description = Util.XmlString(config, "text");
		descriptionID = Util.XmlInt(config, "textID");
		
		displayNames = new List<string>();
		displayNamesIDs = new List<int>();
		
		XmlNodeList dpNames = config.SelectNodes("displayName");
		foreach (XmlNode node in dpNames) 
		{
			string name = Util.XmlString(node, "name");
			displayNames.Add(name);
			int id = Util.XmlInt(node, "nameID");
			displayNamesIDs.Add(id);
		}
	}
	
	public string GetDisplayName(EntityController ec = null)
	{
		if(displayNames.Count > 0 && ec != null)
		{
			// The entity's level indexes both lists directly, so level 0 picks the first
			// displayName child; a level at or past the list count throws.
			return LocMgr.instance.Get(displayNames[ec.GetLevel()], displayNamesIDs[ec.GetLevel()]);
		}
		return LocMgr.instance.Get(displayName, displayNameID);
	}
	
	public string GetDescription()
	{
		return LocMgr.instance.Get(description, descriptionID);
	}
}
