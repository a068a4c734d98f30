/*
 * Builds and runs the army editor for a combat-test map. Init reads caps, level-to-age pairs, and
 * troop, mercenary, spell and general entries from the XML config. It clones one slot per entry
 * into its grid and wires every button. Show must run before any button is used, since it stores
 * the CombatTestSlotController whose dictionaries the Set and Load buttons write and read, and it
 * fills the nation list. All slots, including the fixed general slot, share m_slotControllers, so
 * the clear, level, cap and refresh actions each walk that one list.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml;

public class CombatTestArmyConfigWinController : MonoBehaviour
{
	public GameObject armyGrid;
	public GameObject armySlot;
	public GameObject mercGrid;
	public GameObject mercSlot;
	public GameObject spellGrid;
	public GameObject spellSlot;
	public UILabel titleLabel;
	public UILabel capLabel;
	public GameObject globalIncreaseLevelButton;
	public GameObject globalDecreaseLevelButton;
	public UILabel globalLevelLabel;
	public GameObject nationButton;
	public UILabel nationLabel;
	public GameObject loadPredefinedArmyButton;
	
	public GameObject closeButton;
	public GameObject setButton;
	public GameObject clearButton;

	public GameObject selectGeneralButton;
	public GameObject selectGeneralWin;
	public GameObject selectGeneralGrid;
	public GameObject selectGeneralSlot;

	public CombatTestArmyConfigSlotController generalSlot;
	
	/// <summary>
	/// Every editable slot: troops, mercenaries and spells in XML order, then the general slot
	/// last.
	/// </summary>
	List<CombatTestArmyConfigSlotController> m_slotControllers;
	/// <summary>
	/// Age of the map passed to Show; it picks the title and the cap row used by UpdateCapLabel.
	/// </summary>
	int m_age;
	CombatTestSlotController m_ctsc; // To move the parsed lists from Init() into the combat test.
	/// <summary>
	/// Recommended caps keyed by the age attribute; a later cap node with the same age replaces an
	/// earlier one.
	/// </summary>
	Dictionary<int, CapInfo> m_capInfo;
	/// <summary>
	/// Maps global level to age. The level buttons treat the keys as running 1..Count, since they
	/// clamp m_level to that range and index with it.
	/// </summary>
	Dictionary<int, int> m_levelInfo;
	int m_level;
	TagEnum m_nation;
	/// <summary>
	/// Nation cycle order, refilled from Util.GetNationKeys on every Show.
	/// </summary>
	List<TagEnum> m_nationKeys;

	public struct CapInfo 
	{
		public CapInfo(int age, int troops, int mercs, int spells)
		{
			this.age = age;
			this.troops = troops;
			this.mercs = mercs;
			this.spells = spells;
		}
		public int age;
		public int troops;
		public int mercs;
		public int spells;
	}

	// Use this for initialization
	public void Init (XmlNode xmlConfig) 
	{
		WinMgr.ModalInitHelper(gameObject, closeButton);

		m_capInfo = new Dictionary<int, CapInfo>(); 
		var nCaps = xmlConfig.SelectNodes("config/combattestarmyconfig/capInfo/cap");
		foreach (XmlNode nCap in nCaps)
		{
			int age = int.Parse(nCap.Attributes["age"].Value);
			int troops = int.Parse(nCap.Attributes["troops"].Value);
			int mercs = int.Parse(nCap.Attributes["mercs"].Value);
			int spells = int.Parse(nCap.Attributes["spells"].Value);
			m_capInfo[age] = new CapInfo(age, troops, mercs, spells);
		} // End foreach (XmlNode nCap in nCaps)

		m_levelInfo = new Dictionary<int, int>();
		m_level = 1; // Age level

		var nLevelInfos = xmlConfig.SelectNodes("config/combattestarmyconfig/levelInfo/config");
		foreach (XmlNode nLevel in nLevelInfos)
		{
			int level = int.Parse(nLevel.Attributes["level"].Value);
			int age = int.Parse(nLevel.Attributes["age"].Value);
			m_levelInfo[level] = age;
		} // End foreach (XmlNode nLevel in nLevelInfos)

		// Needs a levelInfo entry with level 1, or the dictionary lookup throws
		// KeyNotFoundException.
		globalLevelLabel.text = Age.GetAgeName (m_levelInfo[m_level]);

		Util.Parent (armySlot, this.gameObject);
		// The template stays inactive so only its clones, made by NGUITools.AddChild under the
		// grid, appear; the same pattern repeats for mercenaries, spells and generals.
		armySlot.SetActive(false);
		
		m_slotControllers = new List<CombatTestArmyConfigSlotController>();
		
		// Loop through troop configs
		var nTroops = xmlConfig.SelectNodes("config/combattestarmyconfig/troop");

		foreach (XmlNode nTroop in nTroops)
		{
			GameObject g = NGUITools.AddChild (armyGrid, armySlot);
			NGUITools.SetActive (g, true);
			CombatTestArmyConfigSlotController s = g.GetComponent<CombatTestArmyConfigSlotController>();
			TagEnum tagId = Tag.GetTagFromString(nTroop.Attributes["name"].Value);
			g.name = nTroop.Attributes["name"].Value;
			// Each slot gets its own config child nodes, and the name attribute becomes both the
			// tag key and the object name.
			s.Init(TagEnum.troop, tagId, nTroop.SelectNodes("config"));
			m_slotControllers.Add(s);
		}

		// Asks the NGUI grid to lay out the new children on its next update.
		armyGrid.GetComponent<UIGrid>().repositionNow = true;


		Util.Parent (mercSlot, this.gameObject);
		mercSlot.SetActive(false);
		
		var nMercs = xmlConfig.SelectNodes("config/combattestarmyconfig/mercenary");

		foreach (XmlNode nMerc in nMercs)
		{
			GameObject g = NGUITools.AddChild(mercGrid, mercSlot);
			NGUITools.SetActive(g, true);
			CombatTestArmyConfigSlotController s = g.GetComponent<CombatTestArmyConfigSlotController>();
			TagEnum tagId = Tag.GetTagFromString(nMerc.Attributes["name"].Value);
			g.name = nMerc.Attributes["name"].Value;
			s.Init(TagEnum.mercenary, tagId, nMerc.SelectNodes("config"));
			m_slotControllers.Add(s);
		}
		
		mercGrid.GetComponent<UIGrid>().repositionNow = true;

		Util.Parent (spellSlot, this.gameObject);
		spellSlot.SetActive(false);
		
		var nSpells = xmlConfig.SelectNodes("config/combattestarmyconfig/spell");

		foreach (XmlNode nSpell in nSpells)
		{
			GameObject g = NGUITools.AddChild(spellGrid, spellSlot);
			NGUITools.SetActive(g, true);
			CombatTestArmyConfigSlotController s = g.GetComponent<CombatTestArmyConfigSlotController>();
			TagEnum tagId = Tag.GetTagFromString(nSpell.Attributes["name"].Value);
			g.name = nSpell.Attributes["name"].Value;
			s.Init(TagEnum.spell, tagId, nSpell.SelectNodes("config"));
			m_slotControllers.Add(s);
		}
		
		spellGrid.GetComponent<UIGrid>().repositionNow = true;

		Util.Parent (selectGeneralSlot, this.gameObject);
		selectGeneralSlot.SetActive(false);
		
		// A "none" entry, built with a null config, comes first so the general can be unset.
		GameObject go = NGUITools.AddChild(selectGeneralGrid, selectGeneralSlot);
		NGUITools.SetActive(go, true);
		CombatTestArmyConfigSelectGeneralSlotController csg = go.GetComponent<CombatTestArmyConfigSelectGeneralSlotController>();
		TagEnum gtagid = TagEnum.none;
		go.name = "none";
		csg.Init(gtagid, null);

		var nGenerals = xmlConfig.SelectNodes("config/combattestarmyconfig/general");

		foreach (XmlNode nGeneral in nGenerals)
		{
			GameObject g = NGUITools.AddChild(selectGeneralGrid, selectGeneralSlot);
			NGUITools.SetActive(g, true);
			CombatTestArmyConfigSelectGeneralSlotController s = g.GetComponent<CombatTestArmyConfigSelectGeneralSlotController>();
			TagEnum tagId = Tag.GetTagFromString(nGeneral.Attributes["name"].Value);
			g.name = nGeneral.Attributes["name"].Value;
			s.Init(tagId, nGeneral.SelectNodes("config"));
		}
		
		selectGeneralGrid.GetComponent<UIGrid>().repositionNow = true;

		// The general slot starts with no general and joins the shared list, so Set, Clear and the
		// level buttons reach it too.
		generalSlot.Init(TagEnum.general, TagEnum.none, null);
		m_slotControllers.Add(generalSlot);

		InputHandler h = setButton.AddComponent("InputHandler") as InputHandler;
		h.OnClickEventCallback += delegate 
		{ 
			// The target dictionaries are emptied and rebuilt from slot state, so any entry left
			// at zero quantity drops out of the test army.
			m_ctsc.troopValueList.Clear();
			m_ctsc.troopLevelList.Clear();
			m_ctsc.spellList.Clear();
			m_ctsc.spellLevelList.Clear();

			foreach(CombatTestArmyConfigSlotController c in m_slotControllers)
			{
				if(c.m_type == TagEnum.troop && c.m_quantity > 0)
				{
					m_ctsc.troopValueList[c.m_key] = c.m_quantity;
					m_ctsc.troopLevelList[c.m_key] = c.m_level;
				}
				// A chosen general always counts as one unit at the slot's level.
				if(c.m_type == TagEnum.general && c.m_key != TagEnum.none)
				{
					m_ctsc.troopValueList[c.m_key] = 1;
					m_ctsc.troopLevelList[c.m_key] = c.m_level;
				}
				if(c.m_type == TagEnum.mercenary && c.m_quantity > 0)
				{
					// Mercenaries are stored under the key from GetMercenaryKey at level 1, not
					// under m_key; LoadPredefinedArmy maps them back through the slot's level
					// table.
					m_ctsc.troopValueList[c.GetMercenaryKey()] = c.m_quantity;
					m_ctsc.troopLevelList[c.GetMercenaryKey()] = 1;
				}
				if(c.m_type == TagEnum.spell && c.m_quantity > 0)
				{
					m_ctsc.spellList[c.m_key] = c.m_quantity;
					m_ctsc.spellLevelList[c.m_key] = c.m_level;
				}
			}

			// Hides this window, then refreshes the combat test window so its army list shows the
			// rebuilt dictionaries.
			WinMgr.GetInstance().HideCombatTestArmyConfigWin();
			WinMgr.GetInstance().combatTestWin.UpdateUI();
		};
		
		InputHandler clearButtonInput = clearButton.AddComponent("InputHandler") as InputHandler;
		clearButtonInput.OnClickEventCallback += delegate 
		{ 
			foreach(CombatTestArmyConfigSlotController c in m_slotControllers)
			{
				c.Clear();
			}
			UpdateUI();
		};

		InputHandler selectGeneralButtonInput = selectGeneralButton.AddComponent("InputHandler") as InputHandler;
		selectGeneralButtonInput.OnClickEventCallback += delegate { // Show select general win
			selectGeneralWin.SetActive(true);
		};

		InputHandler globalIncreaseLevelInput = globalIncreaseLevelButton.AddComponent("InputHandler") as InputHandler;
		globalIncreaseLevelInput.OnClickEventCallback += delegate 
		{ 
			// m_level stops at m_levelInfo.Count. Each slot whose next level falls in the new
			// global age moves up one. Example: with levels 1→age 1 and 2→age 2, going from 1 to 2
			// raises a slot whose GetNextLevelAge is age 2.
			if(m_level < m_levelInfo.Count)
			{
				m_level++;
			}
			foreach(CombatTestArmyConfigSlotController c in m_slotControllers)
			{
				if(c.GetNextLevelAge() == m_levelInfo[m_level])
				{
					c.m_level = c.m_level + 1;
				}
			}
			UpdateUI();
		};

		InputHandler globalDecreaseLevelInput = globalDecreaseLevelButton.AddComponent("InputHandler") as InputHandler;
		globalDecreaseLevelInput.OnClickEventCallback += delegate 
		{ 
			// m_level stops at 1. Slots whose previous level age equals the new global age step
			// down one.
			if(m_level > 1)
			{
				m_level--;
			}
			foreach(CombatTestArmyConfigSlotController c in m_slotControllers)
			{
				if(c.GetPreviousLevelAge() == m_levelInfo[m_level])
				{
					c.m_level = c.m_level - 1;
				}
			}
			UpdateUI();
		};

		InputHandler nationInput = nationButton.AddComponent <InputHandler> ();
		nationInput.OnClickEventCallback += delegate
		{
			int index = 0;
			// Advances to the next nation and wraps to the first when the current one is last or
			// absent. Example: keys [A, B, C] with current C gives A.
			if (!m_nationKeys.Contains(m_nation) || m_nationKeys.IndexOf(m_nation) == m_nationKeys.Count - 1)
				index = 0;
			else
				index = m_nationKeys.IndexOf(m_nation) + 1;
			
			m_nation = m_nationKeys[index];
			// The chosen nation is passed to pm.SetNation with true before the labels redraw.
			Main.GetInstance().pm.SetNation(m_nation, true);
			UpdateUI();
		};

		InputHandler loadPredefinedInput = loadPredefinedArmyButton.AddComponent <InputHandler> ();
		loadPredefinedInput.OnClickEventCallback += delegate
		{
			LoadPredefinedArmy();
			UpdateUI();
		};

		// Created last in Init and filled only by Show, so the nation button relies on Show having
		// run.
		m_nationKeys = new List<TagEnum>();
	} // End void Init (XmlNode xmlConfig) 

	public void Show (int age, CombatTestSlotController ctsc)
	{
		// Both values are read later by the button handlers and UpdateUI.
		m_age = age;
		m_ctsc = ctsc;

		m_nation = Main.GetInstance().pm.GetNation();
		m_nationKeys.Clear();
		m_nationKeys.AddRange(Util.GetNationKeys());

		UpdateUI();
		WinMgr.GetInstance().SetActiveAnimated(gameObject, true, null);
	}

	private void LoadPredefinedArmy()
	{
		// All slots are cleared first, so entries absent from the stored army end up in their
		// cleared state.
		foreach(CombatTestArmyConfigSlotController c in m_slotControllers)
		{
			c.Clear();
		}
		
		foreach(CombatTestArmyConfigSlotController c in m_slotControllers)
		{
			TagEnum key = c.m_key;
			// Troop and spell slots copy quantity and level by m_key; the level lookup expects the
			// level dictionary to hold the same key as the quantity dictionary.
			if(c.m_type == TagEnum.troop)
			{
				if(m_ctsc.troopValueList.ContainsKey(key))
				{
					c.m_quantity = m_ctsc.troopValueList[key];
					c.m_level = m_ctsc.troopLevelList[key];
				}
			}

			if(c.m_type == TagEnum.mercenary)
			{
				// A mercenary is matched by scanning its level table for the first level whose tag
				// is in troopValueList, and that level and quantity are restored. No branch
				// handles the general slot, so it stays as Clear left it.
				foreach(int l in c.GetLevelInfo().Keys)
				{
					KeyValuePair<int, TagEnum> kvp = c.GetLevelInfo()[l];
					if(m_ctsc.troopValueList.ContainsKey(kvp.Value))
					{
						c.m_quantity = m_ctsc.troopValueList[kvp.Value];
						c.m_level = l;
						break;
					}
				}
			}

			if(c.m_type == TagEnum.spell)
			{
				if(m_ctsc.spellList.ContainsKey(key))
				{
					c.m_quantity = m_ctsc.spellList[key];
					c.m_level = m_ctsc.spellLevelList[key];
				}
			}
		}
    }

	private void UpdateUI()
	{
		titleLabel.text = Age.GetAgeName (m_age);
		globalLevelLabel.text = Age.GetAgeName (m_levelInfo[m_level]);
		nationLabel.text = NationConfig.Get(m_nation).GetDisplayName();
		UpdateCapLabel();
		foreach(CombatTestArmyConfigSlotController c in m_slotControllers)
		{
			c.UpdateUI();
		}
	}

	/// <summary>
	/// Totals each category and prints the totals against m_capInfo[m_age]; an age with no cap
	/// entry throws KeyNotFoundException. Troops weigh quantity by queue cost at the slot level, so
	/// 10 units at cost 2 add 20. Mercenaries use the level-1 mercenary cost, and spells count
	/// units only.
	/// </summary>
	public void UpdateCapLabel()
	{
		int troops = 0;
		int mercs = 0;
		int spells = 0;
		foreach(CombatTestArmyConfigSlotController c in m_slotControllers)
		{
			if(c.m_type == TagEnum.troop)
			{
				troops += c.m_quantity * TroopConfig.GetQueueCost(c.m_key, c.m_level);
			}
			if(c.m_type == TagEnum.mercenary)
			{
				mercs += c.m_quantity * TroopConfig.GetMercenaryCost(c.GetMercenaryKey(), 1);
			}
			if(c.m_type == TagEnum.spell)
			{
				spells += c.m_quantity;
			}
		}
		// Get recommended caps and add onto label.
		capLabel.text = "Recommended Caps: Army " + troops + "/" + m_capInfo[m_age].troops + "   Mercs " + mercs
		    + "/" + m_capInfo[m_age].mercs + "   Spells " + spells + "/" + m_capInfo[m_age].spells;
	}

	
} // End class CombatTestArmyConfigWinController
