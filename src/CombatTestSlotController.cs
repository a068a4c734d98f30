using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// One selectable test map entry. It holds the map, age and predefined army that the army config
/// window edits in place.
/// </summary>
public class CombatTestSlotController : MonoBehaviour
{
	public UILabel titleLabel;
	
	private bool m_isSelected;
	// actual map name. Either straight from XML for an "actual" map, or our list for random.
	public string mapName;
	public List<string> mapList = new List<string>();
	public int age;
	public Dictionary<TagEnum, int> troopValueList;
	public Dictionary<TagEnum, int> troopLevelList;
	public Dictionary<TagEnum, int> spellList;
	public Dictionary<TagEnum, int> spellLevelList;

	// Use this for initialization
	public void Init(XmlNode config)
	{
		titleLabel.text = config.Attributes["prefix"].Value + config.Attributes["id"].Value;
		// With no mapfile, mapName holds the maptype for display and a random map is picked from
		// maplist at attack time.
		mapName = config.Attributes["mapfile"] == null ? string.Empty : config.Attributes["mapfile"].Value;
		if(mapName == string.Empty)
		{
			// Get the mapType
			mapName = config.Attributes["maptype"].Value;
			// Populate the list of random maps
			foreach(XmlNode n in config.SelectNodes("maplist/map"))
			{
				mapList.Add(n.Attributes["mapfile"].Value);
			}
		}
		// Age defaults to 1 when missing. Troop level also defaults to 1, but spell level is
		// required.
		age = config.Attributes["age"] == null ? 1 : int.Parse(config.Attributes["age"].Value);
		
		// Duplicate troop or spell types overwrite, so the last entry wins.
		troopValueList = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		troopLevelList = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		
		foreach(XmlNode n in config.SelectNodes("troops/troop"))
		{
			TagEnum troop = Tag.GetTagFromString(n.Attributes["type"].Value);
			int quantity = int.Parse (n.Attributes["amount"].Value);
			int level = n.Attributes["level"] == null ? 1 : int.Parse (n.Attributes["level"].Value); // Default to level 1
			
			troopValueList[troop] = quantity;
			troopLevelList[troop] = level;
		}
		
		spellList = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		spellLevelList = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		
		foreach(XmlNode n in config.SelectNodes("troops/spell"))
		{
			TagEnum spell = Tag.GetTagFromString(n.Attributes["type"].Value);
			int quantity = int.Parse (n.Attributes["amount"].Value);
			spellList[spell] = quantity;
			
			int level = int.Parse (n.Attributes["level"].Value);
			spellLevelList[spell] = level;
		}

		InputHandler h = gameObject.AddComponent("InputHandler") as InputHandler;
		h.OnClickEventCallback += delegate 
		{ 
			WinMgr.GetInstance().combatTestWin.ClearSelected();
			WinMgr.GetInstance().combatTestWin.SetSelectedSlot(this);
		};
	} // End void Init()

	/*
	* Returns a random map if an alternate map list is specified, or just returns the map
	* name from config (existing behavior)
	*/
	public string GetMapName() {
		if (mapList.Count == 0) {
			return mapName;
		} else {
			// The upper bound is treated as exclusive here, giving an index from 0 to Count-1.
			return mapList[Util.RandomRange(0, mapList.Count)];
		}
	}

	public void SetSelected(bool isSelected)
	{
		m_isSelected = isSelected;
	}

	public void UpdateUI()
	{
		if (m_isSelected)
		{
			titleLabel.color = Color.green;
		}
		else
		{
			titleLabel.color = Color.white;
		}
		
	}
} // End class CombatTestSlotController
