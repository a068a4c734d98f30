/*
 * Lists active boosts in a grid, keeping a pool of slot objects that grows and shrinks to match.
 * UpdateUI resets the slots, gathers entities tagged boost or player_boost, skips wonders and
 * fills slots in order. It then destroys surplus slots from the end and repositions the grid. Init
 * must run first, because it creates the slot list.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class DisplayBlessingsWinController : MonoBehaviour
{
	private const int NUM_SLOTS = 15; // max slots
	List<DisplayBlessingsSlotController> m_slotControllers;
	public UIGrid grid;
	public GameObject gridObj;
	public GameObject slot;

	public UILabel currentArmyLabel;

	private List<EntityController> m_blessingList;
	public void Init()
	{
		NGUITools.SetActive(slot, false);
		m_slotControllers = new List<DisplayBlessingsSlotController>();
	}
	
	/// <summary>
	/// Slots are created on demand, and only one index past the end. A higher index logs an error
	/// and returns null.
	/// </summary>
	private DisplayBlessingsSlotController GetSlotController(int index)
	{
		if (index < m_slotControllers.Count)
		{
			return m_slotControllers[index];
		}
		else if (index == m_slotControllers.Count)
		{
			GameObject child = NGUITools.AddChild(gridObj, slot);
			NGUITools.SetActive(child, true);
			DisplayBlessingsSlotController ssc = child.GetComponent<DisplayBlessingsSlotController>();
			ssc.Init();
			
			m_slotControllers.Add(ssc);
			return ssc;
		}
		
		DBG.Log("Skipped an index somehow", DBG.LogSeverity.SEVERE);
		return null;

	}
	
	public void UpdateUI() {
		Reset();
		m_blessingList = new List<EntityController>();

		m_blessingList.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.boost));
		m_blessingList.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.player_boost));

		int i = 0;

		// i counts only the boosts shown, so skipped wonders leave no gaps.
		foreach(var ec in m_blessingList)
		{
			if (ec.GetTagComponent().HasTag(TagEnum.wonder))
				continue;

			DisplayBlessingsSlotController slot = GetSlotController(i);
			++i;

			slot.SetEntity(ec);
			slot.SetName(ec.name);
			slot.SetCount(ec.GetBoostTimeRemaining());
			slot.UpdateUI();
			slot.UpdateSprite();
			slot.m_frontSprite.gameObject.SetActive(true);
	    }	

		int deleteIndex = m_slotControllers.Count;
		// Removing from the end keeps lower indices valid. For example, 5 slots and 3 boosts
		// destroy index 4 and then index 3.
		for(int j = deleteIndex; j > i; j--) {
			NGUITools.Destroy(m_slotControllers[j - 1].gameObject);
			m_slotControllers.RemoveAt(j - 1);
		}

		grid.Reposition();
	}
	
	public void Reset() {
		foreach(DisplayBlessingsSlotController dsc in m_slotControllers) {
			dsc.SetName(null);
			dsc.SetType(TagEnum.NULL);
			dsc.SetCount(0);
			dsc.m_frontSprite.gameObject.SetActive(false);			
			dsc.UpdateUI();
		}
	}
}
