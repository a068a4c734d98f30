/*
 * Builds the army window's grid of slots from the troop manager, the donated-troop state and the
 * spell inventory. UpdateUI blanks every slot and then fills them in a fixed order. First come
 * ordinary troops with a count above zero, then one mercenary-army slot if any mercenary troop is
 * present, then one donated-troops slot, then one slot per spell. Slots are created on demand by
 * GetSlotController, and any slots left past the last filled index are destroyed before the grid
 * is repositioned. Update rebuilds whenever the troop manager's isDirty flag is set, so Init must
 * have supplied that manager first.
 */
using System.Collections.Generic;
using UnityEngine;

public class DisplayTroopsWinController : MonoBehaviour
{
	const int NUM_SLOTS = 15;//the max number of slots/troops currently

	public GameObject grid = null;
	public GameObject slot = null;
	
	public UILabel currentArmyLabel;

	/// <summary>
	/// The order matches the grid positions: index n is the slot at position n in the filled
	/// sequence.
	/// </summary>
	List<DisplayTroopsSlotController> m_slotControllers = null;
	
	TroopMgr m_troopMgr = null;

	public void Init(TroopMgr troopMgr)
	{
		m_troopMgr = troopMgr;
		// The slot template is kept hidden and is used only as the source for clones.
		NGUITools.SetActive(slot, false);
		currentArmyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("troops_current_army_label");
		m_slotControllers = new List<DisplayTroopsSlotController>();
	}
	
	/// <summary>
	/// Indices must be requested one after another. An index equal to Count clones the template
	/// into the grid, and a larger index logs and returns null. For example, with 3 slots, index 3
	/// creates a fourth slot and index 5 returns null.
	/// </summary>
	DisplayTroopsSlotController GetSlotController(int index)
	{
		if (index < m_slotControllers.Count)
		{
			return m_slotControllers[index];
		}
		else if (index == m_slotControllers.Count)
		{
			var obj = NGUITools.AddChild(grid, slot);
			NGUITools.SetActive(obj, true);
			var ctrl = obj.GetComponent<DisplayTroopsSlotController>();
			// Init clears the new slot and wires its click handler before the slot is filled.
			ctrl.Init();
			m_slotControllers.Add(ctrl);
			
			return ctrl;
		}
		else
		{
			DBG.Log("Skipped an index somehow", DBG.LogSeverity.SEVERE);
			return null;
		}
	}
	
	public void UpdateUI()
	{
		// Every existing slot is blanked first, so any slot not refilled below is hidden until it
		// is trimmed.
		Reset();
		m_troopMgr.GatherTroops();
		
		bool mercenaryExist = false;
		int currentlyActive = 0;
		for (int i = 0; i < m_troopMgr.GetTroops().Count; i++)
		{
			TroopModel troop = m_troopMgr.GetTroops()[i];
			
			// Mercenary troops get no slot of their own; they only set the flag for the single
			// combined slot added after the loop.
			if (troop.numTroops > 0 && TroopConfig.GetType(troop.troopType) != TagEnum.mercenary)
			{
				var ctrl = GetSlotController(currentlyActive);
				currentlyActive++;
				
				var troopName = Tag.GetStringFromTag(troop.troopType);
				if (ctrl.GetName() != troopName)
				{
					ctrl.SetName(troopName);
					ctrl.SetType(troop.troopType);
				}
				
				int num = troop.numTroops;
				ctrl.SetCount(num);
				ctrl.IsSpell = false;
				ctrl.IsDonatedTroops = false;
				ctrl.IsMercenaryArmy = false;
				
				ctrl.UpdateUI();
				ctrl.UpdateSprite();
			}
			else if(troop.numTroops > 0 && TroopConfig.GetType(troop.troopType) == TagEnum.mercenary)
			{
				mercenaryExist = true;
			}
		}
		
		if(mercenaryExist)
		{
			var ctrl = GetSlotController(currentlyActive);
			// A count of 1 keeps the sprite white, since the slot greys out counts of zero or
			// less.
			ctrl.SetCount(1);
			ctrl.SetName(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_merc_army"));
			ctrl.IsDonatedTroops = false;
			ctrl.IsMercenaryArmy = true;
			ctrl.IsSpell = false;
			ctrl.SetType(TagEnum.mercenary_army);
			ctrl.UpdateUI();
			ctrl.UpdateSprite();
			currentlyActive++;
		}
		
		// The donated slot always comes after the mercenary slot and before the spells.
		if (Main.GetInstance().pm.HasDonatedTroops())
		{
			var ctrl = GetSlotController(currentlyActive);
			ctrl.SetCount(1);
			ctrl.SetName(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_donated"));
			ctrl.IsDonatedTroops = true;
			ctrl.IsMercenaryArmy = false;
			ctrl.IsSpell = false;
			ctrl.SetType(TagEnum.donated_troops);
			ctrl.UpdateUI();
			ctrl.UpdateSprite();
			currentlyActive++;
		}
		
		foreach (var spellType in SpellMgr.instance.SpellInventory.Keys)
		{
			var ctrl = GetSlotController(currentlyActive);
			// A spell whose count comes back as 0 still gets a slot, shown greyed.
			ctrl.SetCount(SpellMgr.instance.SpellInventory[spellType].Get(ref SpellMgr.spellCountCoefficients));
			ctrl.SetName(Tag.GetStringFromTag(spellType));
			ctrl.IsSpell = true;
			ctrl.IsDonatedTroops = false;
			ctrl.IsMercenaryArmy = false;
			ctrl.SetType(TagEnum.spell);
			ctrl.UpdateUI();
			ctrl.UpdateSprite();
			currentlyActive++;
		}
		
		// The loop walks backward from the end, so RemoveAt never shifts a slot that has yet to be
		// visited. For example, with 8 slots and 5 filled, it destroys indices 7, 6 and 5.
		int trueLength = m_slotControllers.Count;
		for (int i = trueLength; i > currentlyActive; i--)
		{
			NGUITools.Destroy(m_slotControllers[i - 1].gameObject);
			m_slotControllers.RemoveAt(i - 1);
		}
		
		GridReposition();
	}
	
	public void Reset()
	{
		foreach (var ctrl in m_slotControllers)
		{
			ctrl.SetName(null);
			ctrl.SetCount(0);
			ctrl.IsSpell = false;
			ctrl.IsDonatedTroops = false;
			ctrl.IsMercenaryArmy = false;
			ctrl.UpdateUI();
		}
	}

	public void GridReposition()
	{
		// The grid is laid out first, and then each slot's parts are re-activated to match whether
		// it is enabled.
		grid.GetComponent<UIGrid>().Reposition();
		
		foreach (var ctrl in m_slotControllers)
		{
			ctrl.RepositionRefresh();
		}
	}

	void Update()
	{
		// isDirty is cleared only after the rebuild has finished.
		if (m_troopMgr.isDirty)
		{
			UpdateUI();
			m_troopMgr.isDirty = false;
		}
	}
	
	public void UpdateAllTroopUI()
	{
		foreach (var ctrl in m_slotControllers)
		{
			ctrl.UpdateUI();
		}
	}
}
