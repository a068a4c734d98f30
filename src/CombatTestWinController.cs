/*
 * Lists the combat-test maps from XML as selectable slots, shows the selected slot's troops and
 * spells, and launches a fake multiplayer attack with them. Init clones one slot per map, selects
 * the first, and wires the attack and army buttons. Each slot's click calls ClearSelected and then
 * SetSelectedSlot. The army config window edits the selected slot's dictionaries in place and
 * calls UpdateUI here, which does nothing until Init finishes.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml;

public class CombatTestWinController : MonoBehaviour
{
	public GameObject ctGrid;
	public GameObject ctSlot;
	
	public UILabel mapNameLabel;
	public UILabel overridemapNameLabel;
	public KeyValuePairListController armyListController;
	
    public GameObject closeButton;
    public GameObject attackButton;
	public GameObject chooseArmyButton;
	public CombatTestSlotController selectedSlot;
	/// <summary>
	/// m_isInitializing is set at the start of Init and cleared only by CancelInitializing;
	/// m_isInitialized is set at the end of Init.
	/// </summary>
	private bool m_isInitialized, m_isInitializing;
	private string attackMapName;
	
	List<CombatTestSlotController> m_slotControllers = new List<CombatTestSlotController>();
	
	public bool IsInitialized()
	{
		return m_isInitialized;
	}

	public bool IsInitializing()
	{
		return m_isInitializing;
	}

	public void CancelInitializing()
	{
		m_isInitializing = false;
	}
	
	public void Init(XmlNode xmlConfig) 
	{
		m_isInitializing = true;
        WinMgr.ModalInitHelper(gameObject, closeButton);

		armyListController.Init();
		
		NGUITools.SetActive(ctSlot, false);
		
		// Loop through maps
		var nMaps = xmlConfig.SelectNodes("config/combattest/map");

		foreach (XmlNode nMap in nMaps)
		{
			GameObject g = NGUITools.AddChild (ctGrid, ctSlot);
			NGUITools.SetActive (g, true);
			CombatTestSlotController s = g.GetComponent<CombatTestSlotController>();
			g.name = nMap.Attributes["id"].Value;
			s.Init(nMap);
			m_slotControllers.Add(s);
		}

		ctGrid.GetComponent<UIGrid>().repositionNow = true;

		// Init needs at least one map node, since index 0 on an empty list throws. UpdateUI
		// returns early here because m_isInitialized is still false.
		SetSelectedSlot(m_slotControllers[0]);
	
		UIEventListener.Get(attackButton).onClick += (GameObject go) =>
		{
			// The window is toggled before the map check, so it toggles even when the check
			// returns.
			WinMgr.GetInstance().ToggleCombatTest();
			if (selectedSlot)
			{
                attackMapName = overridemapNameLabel.text;
                // The override field must read exactly "none" or hold at least 16 characters;
                // anything shorter only logs and returns.
                if (attackMapName.Length < 16 && attackMapName != "none")
                {
                    Debug.Log("Need to enter a proper map name or none in override map field.");
                    return;
                }
                else
                {
                    // With "none", GetMapName picks the slot's map, or a random one from its map
                    // list.
                    if (attackMapName == "none" || attackMapName == null)
                    {
                        attackMapName = selectedSlot.GetMapName();
                    }
                    else
                    {
                        attackMapName = overridemapNameLabel.text;
                    }
                    if (attackMapName != null)
                    {
                        // Spells are loaded into the inventory and troops are gathered before the
                        // attack starts.
                        AddSpells(selectedSlot.spellList, selectedSlot.spellLevelList);
                        Main.GetInstance().troopMgr.GatherTroopsPredefined(selectedSlot.troopValueList,
                                                                            selectedSlot.troopLevelList, true);
                        Main.GetInstance().StartFakeMultiplayerAttack(attackMapName);
                    }
                }
                
			} // End if (selectedSlot)

		}; // End onClick GameObject button
		
		UIEventListener.Get(chooseArmyButton).onClick += (GameObject go) =>
		{
			// Passes the selected slot itself, so the config window edits its dictionaries
			// directly.
			WinMgr.GetInstance().ShowCombatTestArmyConfigWin(selectedSlot.age, selectedSlot);
		}; // End onClick GameObject button
		
		m_isInitialized = true;
	}
	
	public void SetSelectedSlot(CombatTestSlotController ctsc)
	{
		// Need to clear the highlight on the last selected slot and set it on the new.
		if (selectedSlot)
		{
			selectedSlot.SetSelected(false);
			selectedSlot.UpdateUI();
		}
		
		// ctsc must not be null, because it is dereferenced right away.
		selectedSlot = ctsc;
		selectedSlot.SetSelected(true);
		selectedSlot.UpdateUI();
		UpdateUI();
	}
	
	public void UpdateUI()
	{
		if (!m_isInitialized)
		{
			return;
		}
		if (selectedSlot)
		{
			selectedSlot.UpdateUI();
			// Shows mapName, which for a random-map slot is the maptype value rather than the map
			// GetMapName would pick.
			mapNameLabel.text = "Map Name:\n" + selectedSlot.mapName;
			List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();
			data.AddRange(GetTroopDisplayNames(selectedSlot.troopValueList));
			data.AddRange(GetSpellDisplayNames(selectedSlot.spellList, selectedSlot.spellLevelList));
			armyListController.SetData(data);

		}
	}

	public List<KeyValuePair<string, string>> GetTroopDisplayNames(Dictionary<TagEnum, int> troopList)
	{
		List<KeyValuePair<string, string>> l = new List<KeyValuePair<string, string>>();
		foreach(TagEnum tagType in troopList.Keys)
		{
			// Levels always come from selectedSlot.troopLevelList, whatever dictionary is passed
			// in, so each key must exist there.
			int level = selectedSlot.troopLevelList[tagType];
			string displayName = TroopConfig.GetDisplayName(tagType, level);
			string quantity = troopList[tagType].ToString();

			KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(displayName, quantity);
			l.Add(kvp);
		}

		return l;
	}

	public List<KeyValuePair<string, string>> GetSpellDisplayNames(Dictionary<TagEnum, int> spellList, Dictionary<TagEnum, int> spellLevelList)
	{
		List<KeyValuePair<string, string>> l = new List<KeyValuePair<string, string>>();
		foreach(KeyValuePair<TagEnum, int> kvp in spellList)
		{
			// Example: a spell at level 2 shows as its display name plus " (Level 2)", paired with
			// its quantity.
			string displayName = SpellConfig.Get(kvp.Key).GetDisplayName() + " (Level " + spellLevelList[kvp.Key] + ")";
			string quantity = kvp.Value.ToString();

			KeyValuePair<string, string> k = new KeyValuePair<string, string>(displayName, quantity);
			l.Add(k);
		}
		
		return l;
		
	}
	
	void OnEnable()
	{
		// Since we are showing this screen, LOAD_TROOPS should be finished.
		RailsMgr.Instance.Finish();
	}

	void AddSpells(Dictionary<TagEnum, int> spellList, Dictionary<TagEnum, int> spellLevelList)
	{
		// The inventory is emptied, then one entry is added per unit, so a quantity of 3 makes
		// three AddToSpellInventory calls. Levels are set in a second pass.
		SpellMgr.instance.ClearSpellInventory();
		foreach(TagEnum tagType in spellList.Keys)
		{
			for (int number=0; number < spellList[tagType]; ++number)
        	{
          		SpellMgr.instance.AddToSpellInventory(tagType);
        	}
		}

		foreach(TagEnum tagType in spellLevelList.Keys)
		{
			SpellMgr.instance.SetSpellLevel (tagType, spellLevelList[tagType]);
		}
	}

	public void ClearSelected()
	{
		// Only clears highlights; selectedSlot keeps its value until SetSelectedSlot replaces it.
		foreach(CombatTestSlotController ctsc in m_slotControllers)
		{
			ctsc.SetSelected(false);
			ctsc.UpdateUI();
		}
	}
} // End class CombatTestWinController
