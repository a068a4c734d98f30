/*
 * Runs the battle deployment window. Init builds fifteen deploy slots, plus one spell slot for
 * each configured combat tactic, and gives every slot a click handler. OnOpen fills the deploy
 * slots from troops, mercenaries, donations and spells. Picking a deploy slot or a spell slot
 * clears the other kind of selection. It also sets the active troop type or SpellMgr.ActiveSpell
 * and the input handler's donated/mercenary flags, then rewrites the instruction label. Update
 * polls the dirty flags of TroopMgr and SpellMgr to refresh the selected slot, and repaints all
 * slots while spell cooldowns run. Init must run before OnOpen or Update, because both use the
 * TroopMgr it stores.
 */
using UnityEngine;
using System.Collections.Generic;

public class DeployTroopsWinController : MonoBehaviour
{
	/// <summary>
	/// Init creates exactly this many slot objects, and OnOpen stops filling at this count.
	/// </summary>
	private const int NUM_SLOTS = 15; // max slots

	/// <summary>
	/// Deploy slots in grid order. Index 0 is the slot OnOpen selects by default.
	/// </summary>
	List<DeployTroopsSlotController> m_slotControllers = new List<DeployTroopsSlotController>();
	/// <summary>
	/// Combat-tactic slots created by AddSpell. They sit in spellGrid, apart from the deploy slots.
	/// </summary>
	List<SpellSlotController> m_spellSlotControllers = new List<SpellSlotController>();
	
	public GameObject grid;
	public GameObject slot;
	
	public GameObject spellGrid;
	public GameObject spellSlot;
	public GameObject spellwin;

	public GameObject selectedTroopWin;

	public UILabel instructionLabel;

	/// <summary>
	/// Once either selection method has run, at most one of m_selectedSlot and m_selectedSpellSlot
	/// is non-null, because each method clears the other.
	/// </summary>
	private DeployTroopsSlotController m_selectedSlot;
	private SpellSlotController m_selectedSpellSlot;
	private SelectedTroopWinController m_selectedTroopWinController;
	private TroopMgr m_troopMgr;
	/// <summary>
	/// Remembers that a cooldown was active, so Update repaints once more after the last cooldown
	/// ends.
	/// </summary>
	private bool m_cooldownRefresh;

	public void Init(TroopMgr troopMgr) {
		// The template is hidden so that only the clones show, and each clone is switched back on
		// after AddChild.
		NGUITools.SetActive(slot, false);
		for(int i = 0; i < NUM_SLOTS; i++) {
			GameObject child = NGUITools.AddChild(grid, slot);
			NGUITools.SetActive(child, true);
			
			DeployTroopsSlotController dtsc = child.GetComponent<DeployTroopsSlotController>();
			dtsc.Init();
			m_slotControllers.Add(dtsc);
			
			// The lambda captures this iteration's dtsc, so each click selects its own slot.
			InputHandler ci = dtsc.gameObject.AddComponent(typeof(InputHandler)) as InputHandler;
			ci.OnClickEventCallback += () => {
				DBG.AddEventHistory("deploy_troops_win_info_click: " + dtsc.GetName());
				SetSelectedSlot(dtsc);
			};
		}
		
		m_troopMgr = troopMgr;
		// Asks the grid to lay out the new children on its next update.
		grid.GetComponent<UIGrid>().repositionNow = true;

		
		Util.Parent(spellSlot.gameObject, gameObject);
		NGUITools.SetActive(spellSlot, false);
		
		// Adds one spell slot per combat tactic, in config order, keyed by each config's name tag.
		foreach (SpellConfig spell in Main.gameConfig.combatTactics)
		{
			AddSpell(spell.name);
		}
		spellGrid.GetComponent<UIGrid>().repositionNow = true;

		m_selectedTroopWinController = selectedTroopWin.GetComponent<SelectedTroopWinController>();
		m_selectedTroopWinController.Init();
	}

	/// <summary>
	/// Refills the slots on every open in this order: troops with a positive count (mercenaries
	/// excluded), then one mercenary-army entry, then one donated entry, then inventory spells,
	/// then blanks. Example: 3 troop types, mercenaries present, donations present and 2 spells
	/// fill slots 0-2, 3, 4 and 5-6, and blank slots 7-14.
	/// </summary>
	public void OnOpen() {
		Reset();

		int slotNum = 0;

		DeployTroopsSlotController dsc;
		bool hasMercenaries = false;

		// slotNum advances only for a filled troop, so a skipped troop type leaves the same slot
		// for the next type. UpdateUI and UpdateSprite still run on that slot either way.
		foreach(TroopModel tm in m_troopMgr.GetTroops()) {
			if(slotNum == NUM_SLOTS) {
				break;
			}

			dsc = m_slotControllers[slotNum];

			// Mercenary troop types never get a slot of their own; they only raise the flag for
			// the combined entry below.
			if(tm.numTroops > 0 && TroopConfig.GetType(tm.troopType) != TagEnum.mercenary)
			{	
				if(TroopConfig.GetType(tm.troopType) == TagEnum.general)
				{
					dsc.IsGeneral = true;
				}
				
				string troopName = Tag.GetStringFromTag(tm.troopType);
				
				dsc.SetName(troopName);
				dsc.SetType(tm.troopType);
				dsc.SetLevel(tm.level);
				int tm_num_troops = tm.numTroops;
				dsc.SetCount(tm_num_troops);
				dsc.IsSpell = false;
				dsc.IsDonatedTroops = false;
				dsc.IsMercenaryArmy = false;
				dsc.IsGeneral = false;
				slotNum++;
				
				dsc.SetSelected(false);
				
			}
			else if (tm.numTroops > 0 && TroopConfig.GetType(tm.troopType) == TagEnum.mercenary)
			{
				hasMercenaries = true;
			}
			
			dsc.UpdateUI();
			dsc.UpdateSprite();
		}

		// All mercenary types collapse into one entry with count 1. OnMercenaryArmyDeployed drops
		// that count to 0.
		if(hasMercenaries == true)
		{
			dsc = m_slotControllers[slotNum];
			dsc.SetCount(1);
			dsc.SetName(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_merc_army"));
			dsc.SetSelected(false);
			dsc.IsDonatedTroops = false;
			dsc.IsMercenaryArmy = true;
			dsc.IsSpell = false;
			dsc.IsGeneral = false;
			dsc.UpdateUI();
			dsc.UpdateSprite();

			slotNum++;
		}

		// Donated troops also get a single entry with count 1, which OnDonatedTroopsDeployed sets
		// to 0.
		if(Main.GetInstance().pm.HasDonatedTroops())
		{
			dsc = m_slotControllers[slotNum];
			dsc.SetCount(1);
			dsc.SetName(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_donated"));
			dsc.SetSelected(false);
			dsc.IsDonatedTroops = true;
			dsc.IsMercenaryArmy = false;
			dsc.IsSpell = false;
			dsc.IsGeneral = false;
			dsc.UpdateUI();
			dsc.UpdateSprite();

			slotNum++;
		}

		//show spells
		foreach (TagEnum t in SpellMgr.instance.SpellInventory.Keys)
		{
			// Spells share the fifteen slots with troops, so any spells left over once the slots
			// run out are not shown.
			if(slotNum == NUM_SLOTS) {
				break;
			}

			dsc = m_slotControllers[slotNum];
		
			dsc.SetCount(SpellMgr.instance.SpellInventory[t].Get(ref SpellMgr.spellCountCoefficients));
			dsc.SetName(Tag.GetStringFromTag(t));
			// Spell entries always show level 1.
			dsc.SetLevel (1);
			dsc.SetSelected(false);
			dsc.IsSpell = true;
			dsc.IsDonatedTroops = false;
			dsc.IsMercenaryArmy = false;
			dsc.IsGeneral = false;
			dsc.UpdateUI();
			dsc.UpdateSprite();
			slotNum++;
		}
		
		grid.GetComponent<UIGrid>().repositionNow = true;
	
		// slotNum and i advance together, so m_slotControllers[slotNum] is the i-th slot. Each
		// remaining slot is blanked with no name and a zero count.
		for(int i = slotNum; i < NUM_SLOTS; i++) {
			dsc = m_slotControllers[slotNum];
			dsc.SetName(null);
			dsc.SetCount(0);
			dsc.IsSpell = false;
			dsc.IsDonatedTroops = false;
			dsc.IsMercenaryArmy = false;
			dsc.IsGeneral = false;
			dsc.UpdateUI();
			slotNum++;
		}
		
		// Slot 0 is the default selection. If that slot is disabled, SetSelectedSlot returns early
		// and nothing gets selected.
		SetSelectedSlot(m_slotControllers[0]);
		m_selectedTroopWinController.OnOpen();
	}
	
	/// <summary>
	/// OnOpen calls this before refilling, and it delegates to each slot's own Reset.
	/// </summary>
	public void Reset() {
		foreach(DeployTroopsSlotController dtsc in m_slotControllers) {
			dtsc.Reset();
		}
	}
	
	/// <summary>
	/// Only removes the highlight. m_selectedSlot still refers to the slot.
	/// </summary>
	public void UnselectAll() {
		if(m_selectedSlot != null) {
			m_selectedSlot.SetSelected(false);
			m_selectedSlot.UpdateUI();
		}
	}
	
	/// <summary>
	/// Selects the first slot whose name equals troopName. If no slot matches, the current
	/// selection stays.
	/// </summary>
	public void SetSelectedSlot(string troopName) {
		foreach(DeployTroopsSlotController dtsc in m_slotControllers) {
			if(dtsc.GetName() == troopName) {
				SetSelectedSlot(dtsc);
				break;
			}
		}
	}
	
	/// <summary>
	/// Swaps the highlighted slot and sends the choice to SpellMgr, TroopMgr or the input handler's
	/// donated/mercenary flags. Then it picks the instruction text. Disabled slots are ignored.
	/// </summary>
	private void SetSelectedSlot(DeployTroopsSlotController dtsc) {
		if(!dtsc.GetIsEnabled()) {
			return;
		}
		
		if(m_selectedSlot != null) {
			m_selectedSlot.SetSelected(false);
			m_selectedSlot.UpdateUI();

			// The previous slot's flags are cleared before the new slot may set them again below.
			Main.GetInstance().inputHandler.SetDonatedTroopsSelected(false);
			Main.GetInstance().inputHandler.SetMercenaryArmySelected(false);
		}
		
		m_selectedSlot = dtsc;
		m_selectedSlot.SetSelected(true);
		m_selectedSlot.UpdateUI();
		
		// Cleared first, so that troop, donated and mercenary choices leave no spell active. Only
		// a spell entry sets it again.
		SpellMgr.instance.ActiveSpell = TagEnum.NULL;
		
		if(!m_selectedSlot.IsDonatedTroops)
		{
			if(!m_selectedSlot.IsMercenaryArmy)
			{
				if(m_selectedSlot.IsSpell)
				{
					// The spell tag is recovered by parsing the slot name, which OnOpen set with
					// Tag.GetStringFromTag.
					SpellMgr.instance.ActiveSpell = Tag.GetTagFromString(m_selectedSlot.GetComponent<DeployTroopsSlotController>().GetName());
				}
				else
				{
					m_troopMgr.SetActiveTroopType(dtsc.GetTagType());
				}
			}
		}
		

		Main.GetInstance().inputHandler.ChangeSelection(null, false);
		
		if(m_selectedSlot.IsDonatedTroops)
		{
			Main.GetInstance().inputHandler.SetDonatedTroopsSelected(true);
		
			if(m_selectedSlot.GetCount() > 0)
			{
				instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_donated");
			}
			else
			{
				instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_donated_deployed");
			}
		}
		else if(m_selectedSlot.IsMercenaryArmy)
		{
			Main.GetInstance().inputHandler.SetMercenaryArmySelected(true);
			
			if(m_selectedSlot.GetCount() > 0)
			{
				instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_mercs");
			}
			else
			{
				instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_mercs_deployed");
			}
		}
		else if(!m_selectedSlot.IsSpell &&
			    TroopConfig.GetType(dtsc.GetTagType()) == TagEnum.general)
		{
			// A general's label depends on TroopMgr's remaining count, not on the slot's count.
			if(m_troopMgr.GetTroopCount(m_selectedSlot.GetTagType()) < 1)
			{
				instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_general_deployed"), TroopConfig.GetDisplayName(m_selectedSlot.GetTagType(), m_selectedSlot.GetLevel()));
			}
			else
			{
				instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_general"), TroopConfig.GetDisplayName(m_selectedSlot.GetTagType(), m_selectedSlot.GetLevel()));
			}
		}
		else if(m_selectedSlot.IsSpell)
		{
			TagEnum spell = Tag.GetTagFromString(m_selectedSlot.GetName());

			// Combat tactics never show the "deployed" text, even with no count left; only
			// inventory spells do.
			if(SpellMgr.instance.GetSpellCount(spell) < 1 && 
			   !SpellConfig.Get(spell).combatTactic)
			{
				instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_spell_deployed"), SpellMgr.instance.GetDisplayName(spell));
			}
			else {
				// Rally and charge have fixed instructions. Every other spell fills its display
				// name into the localized format.
				if(spell == TagEnum.perpetual_rally) {
					instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_rally");
				}
				else if(spell == TagEnum.cavalry_charge) {
					instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_charge");
				}
				else
				{
					instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_spell"), SpellMgr.instance.GetDisplayName(spell));
				}
				
			}
		}
		else
		{
			// For a regular troop, the text is "deployed" once TroopMgr has none left; otherwise
			// it is the tap text with the name for the slot's type and level.
			if(m_troopMgr.GetTroopCount(m_selectedSlot.GetTagType()) < 1)
			{
				if(TroopConfig.GetType(m_selectedSlot.GetTagType()) == TagEnum.general)	
				{
					instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_general_deployed"), TroopConfig.GetDisplayName(m_selectedSlot.GetTagType(), m_selectedSlot.GetLevel()));
				}
				else
				{
					instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_troops_deployed"), TroopConfig.GetDisplayName(m_selectedSlot.GetTagType(), m_selectedSlot.GetLevel()));
				}
			}
			else
			{
				instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_troops"), TroopConfig.GetDisplayName(m_selectedSlot.GetTagType(), m_selectedSlot.GetLevel()));
			}
		}
		
		// Clears any combat-tactic selection, so only one grid stays highlighted, and drops the
		// input handler's spell selection.
		if(m_selectedSpellSlot)
		{
			m_selectedSpellSlot.SetSelected(false);
			m_selectedSpellSlot.UpdateUI();
			m_selectedSpellSlot = null;
			Main.GetInstance().inputHandler.UnselectSpell();
		}
	}
	
	/// <summary>
	/// After the dirty flags trigger a refresh they are reset, so any number of changes between
	/// frames causes one UpdateUI.
	/// </summary>
	void Update() {
		if(m_troopMgr.isDirty || SpellMgr.instance.IsDirty) {
			UpdateUI();
			
			m_troopMgr.isDirty = false;
			SpellMgr.instance.IsDirty = false;
		}
		
		// While any cooldown runs, every slot repaints each frame. The else branch repaints one
		// last time after cooldowns end.
		if(SpellMgr.instance.AnyCooldownActive()) {
			m_cooldownRefresh = true;
			UpdateAllTroopUI();
			UpdateAllSpellUI();
		}
		else if(m_cooldownRefresh) {
			m_cooldownRefresh = false;
			UpdateAllTroopUI();
			UpdateAllSpellUI();
		}
	}
	
	/// <summary>
	/// Expects the donated entry to be selected. A count of 0 makes a later reselection show the
	/// "already deployed" text.
	/// </summary>
	public void OnDonatedTroopsDeployed() {
		m_selectedSlot.SetCount(0);
		m_selectedSlot.UpdateUI();
	}

	public void OnMercenaryArmyDeployed()
	{
		m_selectedSlot.SetCount(0);
		m_selectedSlot.UpdateUI();
	}
	
	/// <summary>
	/// Refreshes only the selected slot's count and text from the managers; the UpdateAll methods
	/// repaint the other slots.
	/// </summary>
	void UpdateUI() {
		if(m_selectedSlot!=null) {
			if(m_selectedSlot.IsSpell) {
				TagEnum spell = Tag.GetTagFromString(m_selectedSlot.GetName());

				// Combat tactics are not counted from the inventory, so their count is left
				// unchanged.
				if(!SpellConfig.Get(spell).combatTactic)
				{
					TagEnum tag = Tag.GetTagFromString(m_selectedSlot.GetComponent<DeployTroopsSlotController>().GetName());
					// A spell missing from the inventory shows 0 instead of failing the dictionary
					// lookup.
					if(SpellMgr.instance.SpellInventory.ContainsKey(tag))
					{
						m_selectedSlot.SetCount(SpellMgr.instance.SpellInventory[tag].Get(ref SpellMgr.spellCountCoefficients));
					}
					else
					{
						m_selectedSlot.SetCount(0);
					}
				
					if(SpellMgr.instance.GetSpellCount(spell) < 1)
					{
						instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_spell_deployed"), SpellMgr.instance.GetDisplayName(Tag.GetTagFromString(m_selectedSlot.GetName())));
					}
				}
			}
			else if(m_selectedSlot.IsDonatedTroops)
			{
				if(!Main.GetInstance().pm.HasDonatedTroops())
				{
					m_selectedSlot.SetCount(0);
					instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_donated_deployed");
				}
			}
			else if(m_selectedSlot.IsMercenaryArmy)
			{
				// Marks the army as spent once a mercenary army marker exists. The count check
				// means this only happens the first time.
				if(m_selectedSlot.GetCount() > 0 && Main.GetInstance().tagQuery.Get(TagEnum.mercenary_army_marker).Count > 0)
				{
					m_selectedSlot.SetCount(0);
					instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_mercs_deployed");
				}
			}
			else
			{	
				// This slot's type was made active in SetSelectedSlot, so the active troop count
				// is this slot's count.
				m_selectedSlot.SetCount(m_troopMgr.GetActiveTroopCount());
				
				if(m_troopMgr.GetTroopCount(m_selectedSlot.GetTagType()) < 1) {
					if(TroopConfig.GetType(m_selectedSlot.GetTagType()) == TagEnum.general)	
					{
						instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_general_deployed"), TroopConfig.GetDisplayName(m_selectedSlot.GetTagType(), m_selectedSlot.GetLevel()));
					}
					else
					{
						instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_troops_deployed"), TroopConfig.GetDisplayName(m_selectedSlot.GetTagType(), m_selectedSlot.GetLevel()));
					}
				}
			}
			
			m_selectedSlot.UpdateUI();
		}
		
		// Overrides any text set above once neither troops nor spells remain.
		if(!m_troopMgr.HasTroops() && !SpellMgr.instance.HasSpells) {
			instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_all_deployed");
		}
	}
	
	public void UpdateAllTroopUI() {
		foreach(DeployTroopsSlotController dtsc in m_slotControllers) {
			dtsc.UpdateUI();
		}
	}
	
	public void UpdateAllSpellUI() {
		foreach(SpellSlotController ssc in m_spellSlotControllers) {
			ssc.UpdateUI();
		}
	}

	/// <summary>
	/// Creates one spell slot under spellGrid and wires its click to SetSelectedSpellSlot. Init
	/// sets repositionNow once, after all spell slots are added.
	/// </summary>
	public void AddSpell(TagEnum spell)
	{
		GameObject child = NGUITools.AddChild(spellGrid, spellSlot);
		NGUITools.SetActive(child, true);
		
		SpellSlotController ssc = child.GetComponent<SpellSlotController>();
		ssc.Init(spell);
		
		InputHandler ci = ssc.gameObject.AddComponent(typeof(InputHandler)) as InputHandler;
		ci.OnClickEventCallback += () => {
			DBG.AddEventHistory("deploy_troops_win_info_click: " + Tag.GetStringFromTag(spell));
			SetSelectedSpellSlot(ssc);
		};
		
		ssc.UpdateUI();
		ssc.UpdateSprite();
		
		m_spellSlotControllers.Add(ssc);
	}
	
	/// <summary>
	/// Makes the clicked combat tactic the active spell, then clears any deploy-slot selection
	/// along with the donated/mercenary flags. Disabled slots are ignored.
	/// </summary>
	private void SetSelectedSpellSlot(SpellSlotController ssc) {
		if(!ssc.GetIsEnabled()) {
			return;
		}
		
		if(m_selectedSpellSlot) {
			m_selectedSpellSlot.SetSelected(false);
			m_selectedSpellSlot.UpdateUI();
		}
		
		m_selectedSpellSlot = ssc;
		
		m_selectedSpellSlot.SetSelected(true);
		m_selectedSpellSlot.UpdateUI();
		
		TagEnum spell = ssc.GetName();
		
		SpellMgr.instance.ActiveSpell = spell;
		
		if(spell == TagEnum.perpetual_rally) {
			instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_rally");
		}
		else if(spell == TagEnum.cavalry_charge) {
			instructionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_charge");
		}
		else
		{
			instructionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("deploy_tap_spell"), SpellMgr.instance.GetDisplayName(spell));
		}
		
		if(m_selectedSlot) {
			Main.GetInstance().inputHandler.SetDonatedTroopsSelected(false);
			Main.GetInstance().inputHandler.SetMercenaryArmySelected(false);

			m_selectedSlot.SetSelected(false);
			m_selectedSlot.UpdateUI();
			m_selectedSlot = null;
		}
	}
}
