/*
 * Forwards trade, research, training, buy-through, group, troop, camp, colour, notification and
 * expansion-display calls to the optional helper components held in m_ fields. Each of these
 * fields may be null. Most methods ask one helper and fall back to a neutral value when it is
 * missing: a NULL tag, zero, false, an empty list or null. Query chains try several helpers in a
 * fixed order, and the first helper present wins. Buy-through runs through DoBuyThrough, which
 * picks time warp, a gem confirmation popup or immediate completion, and then _DoBuyThrough, which
 * tells every present helper to finish its job.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text;

public partial class EntityController : MonoBehaviour, ITroopDataListProvider
{
	#region trade item functions

	public TagEnum GetMercenaryName(string recipeName) {
		if (m_trade != null) {
			return m_trade.GetMercenaryName(recipeName);
		}
		else {
			return TagEnum.NULL;
		}
	}

    public TagEnum GetRecipeOutput(string recipeName)
	{
		if (m_trade != null) {
			return m_trade.GetRecipeOutput(recipeName);
		}
		else {
			return TagEnum.NULL;
		}
	}
	
	#endregion
	
	#region troop training/research functions

	/// <summary>
	/// Armory is tried first, then library, then spell research. The first helper present answers
	/// even if it is idle, so a later helper is never asked. Returns 0 when none is present.
	/// </summary>
	public float GetResearchTimeLeft()
    {
		if (m_armory != null) {
			return m_armory.GetResearchTimeLeft();
		}
		else if (m_library != null) {
			return m_library.GetResearchTimeLeft();
		}
        else if (m_spellResearch != null)
        {
            return m_spellResearch.GetResearchTimeLeft();
        }
		return 0f;
    }

	/// <summary>
	/// Only the armory is asked. An entity with only a library or spell research reports NULL.
	/// </summary>
	public TagEnum GetTroopBeingResearched()
    {
		if (m_armory != null) {
			return m_armory.GetTroopBeingResearched();
		}
		else {
			return TagEnum.NULL;
		}
	}

	public bool IsTroop(TagEnum type) {
		if (m_armory != null) {
			return m_armory.IsTroop(type);
		}
		else {
			return false;
		}
	}

	public bool IsSpell(TagEnum type) {
		if (m_armory != null) {
			return m_armory.IsSpell(type);
		}
		else {
			return false;
		}
	}

	public bool IsGeneral(TagEnum type) {
		if (m_armory != null) {
			return m_armory.IsGeneral(type);
		}
		else {
			return false;
		}
	}

	/// <summary>
	/// Only the library is asked, unlike GetResearchTime, which skips the library. The library's
	/// value is cast to float.
	/// </summary>
	public float GetBaseResearchTime() {
		if ( m_library != null ) {
			return (float)m_library.GetBaseResearchTime();
		}
		return 0;
	}
	
	/// <summary>
	/// Armory first, then spell research. The library is never asked here; use GetBaseResearchTime
	/// for it.
	/// </summary>
	public double GetResearchTime() {
		if (m_armory != null ) {
			return m_armory.GetResearchTime();
		}
        else if (m_spellResearch != null)
        {
            return m_spellResearch.GetResearchTime();
        }
		else {
			return 0;
		}
	}

	/// <summary>
	/// Same order as GetResearchTime, so an entity with both helpers is answered by the armory
	/// alone.
	/// </summary>
	public bool CanStartResearch(TagEnum troopType) {
		if (m_armory != null) {
			return m_armory.CanStartResearch(troopType);
		}
        else if (m_spellResearch != null)
        {
            return m_spellResearch.CanStartResearch(troopType);
        }
		else {
			return false;
		}
	}

	/// <summary>
	/// Only the armory supports instant troop research. Library tech has its own InstantResearch
	/// below.
	/// </summary>
	public void StartInstantResearch(TagEnum troopType) {
		if (m_armory != null) {
			m_armory.StartInstantResearch(troopType);
		}
	}

	/// <summary>
	/// These are two separate ifs, not an else-if chain. An entity holding both an armory and spell
	/// research starts the same type on both.
	/// </summary>
	public void StartResearch(TagEnum troopType) {
		if (m_armory != null) {
			m_armory.StartResearch(troopType);
		}
        if (m_spellResearch != null)
        {
            m_spellResearch.StartResearch(troopType);
        }
	}

	#endregion

	#region buy through / expedite task functions

	/// <summary>
	/// In time-warp mode, an upgrading entity, or one without a troop factory, always reports true;
	/// only a troop factory can refuse. Otherwise an upgrading entity asks wonder, then upgrade,
	/// then expansion. If it has none of these it falls through to false.
	/// </summary>
	public bool CanBuyThrough() {
		if (GlobalVars.timeWarpMode) {
			if (IsUpgrading()) {
				return true;
			}
			else if (m_troopFactory != null) {
				return m_troopFactory.CanBuyThrough();
			}
			else {
				return true;
			}
		}
		else {
			if (IsUpgrading()) {
				if (m_wonder != null) {
					return m_wonder.CanBuyThrough();
				}
				else if (m_upgrade != null) {
					return m_upgrade.CanBuyThrough();
				}
				else if (m_expansion != null) {
					return m_expansion.CanBuyThrough();
				}
			}
			else {
				// The armory counts only while it is researching. An idle armory lets the chain go
				// on to the library and the later helpers.
				if (m_armory != null && m_armory.IsResearching()) {
					return m_armory.CanBuyThrough();
				}
				else if (m_library != null) {
					return m_library.CanBuyThrough();
				}
				else if (m_troopFactory != null) {
					return m_troopFactory.CanBuyThrough();
				}
				else if (m_spellFactory != null) {
					return m_spellFactory.CanBuyThrough();
				}
				else if (m_gatherable != null) {
					return m_gatherable.CanBuyThrough();
				}
				else if (m_debris != null) {
					return m_debris.CanBuyThrough();
				}
				else if (m_goldMine != null) {
					return m_goldMine.CanBuyThrough();
				}
				else if (m_goodyHut != null) {
					return m_goodyHut.CanBuyThrough();
				}
				else if (m_goodyCamp != null) {
					return m_goodyCamp.CanBuyThrough();
				}
				else if (m_huntable != null) {
					return m_huntable.CanBuyThrough();
				}
			}
		}

		// Reached when no helper matched, including an upgrading entity with no wonder, upgrade or
		// expansion.
		return false;
	}

	/// <summary>
	/// Follows the non-upgrading order of CanBuyThrough but stops at gatherable, which is priced by
	/// GetJobBuyThroughCost. Debris, gold mine, goody hut, goody camp and huntable entities get 0
	/// here, and upgrade state is not checked.
	/// </summary>
	public int GetBuyThroughCost() {
		if (m_armory != null && m_armory.IsResearching()) {
			return m_armory.GetBuyThroughCost();
		}
		else if (m_library != null) {
			return m_library.GetBuyThroughCost();
		}
		else if (m_troopFactory != null) {
			return m_troopFactory.GetBuyThroughCost();
		}
		else if (m_spellFactory != null) {
			return m_spellFactory.GetBuyThroughCost();
		}
		else if (m_gatherable != null) {
			return GetJobBuyThroughCost();
		}

		return 0;
	}

	public bool HasTag(TagEnum tag) {
		// The tag component is used without a null check, so every entity calling this needs one.
		return GetTagComponent().HasTag(tag);
	}

	/// <summary>
	/// Time warp finishes the job outright only when IsFreeUnderFive or rails are enabled;
	/// otherwise it warps the clock by GetJobTimeLeft. Outside time warp, a popup asks for
	/// confirmation once the STAT_FTUE_INITIAL_FINISHED stat is positive and the job costs gems.
	/// Free jobs, or any job before that stat is set, complete at once.
	/// </summary>
	public void DoBuyThrough() {
		if (GlobalVars.timeWarpMode) {
			if (IsFreeUnderFive() || RailsMgr.Instance.IsEnabled()) {
				_DoBuyThrough();
			}
			else {
				Main.GetInstance().TimeWarp(GetJobTimeLeft());
			}
		}
		else if ((pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0) && GetJobBuyThroughCost() > 0) {
			string header = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_now");
			// The localized template gets the cost with thousands delimiters plus the gems icon
			// markup.
			string text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_task"), NumericFormatter.ToDelimitedString(GetJobBuyThroughCost()), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
			// _DoBuyThrough is the yes-callback, so nothing is finished until the player confirms.
			// The numeric argument is the job time left minus one.
			WinMgr.GetInstance().ShowYesNoPopup(header, text, true, (float)(GetJobTimeLeft() - 1), _DoBuyThrough);
		}
		else {
			_DoBuyThrough();
		}
	}
	

	// The UpgradeHelper updates jobState to Idle during FinalFactory, after the uniqueId has been created
	// So we move FinalFactory call out of UpgradeHelper in for FinalFactory to be called before the jobState is updated
	public void FinalFactoryCall() {
		// An unset id (-1) gets a persistent id from pm at peaceful home. Anywhere else it takes
		// m_awayUniqueId and post-increments it, so the next away entity gets the next number. The
		// id is in place before m_upgrade.FinalFactory runs.
		if (Main.GetInstance().IsAtPeacefulHome() && uniqueId == -1)
		{
			uniqueId = pm.GetNewUniqueId();
		}
		else if (uniqueId == -1)
		{
			uniqueId = m_awayUniqueId++;
		}
		
		if ( m_upgrade != null ) {
			m_upgrade.FinalFactory();
		}
	}

    /// <summary>
    /// Skips time warp, the popup and every cost check, going straight to completion.
    /// </summary>
    public void ForceBuyThrough()
    {
        _DoBuyThrough();
    }
	
	/// <summary>
	/// Only a troop factory can hold troops in this check.
	/// </summary>
	public bool CanHoldTroop(TagEnum type) {
		if (m_troopFactory != null) {
			return m_troopFactory.CanHoldTroop(type);
		}

		return false;
	}
	
	/// <summary>
	/// Plays the buy-through sound first. Each branch uses separate ifs, so every present helper
	/// finishes its job instead of only the first. Upgrading entities finish upgrade, wonder and
	/// expansion jobs. Otherwise research, training, fauna and the clearing and gathering helpers
	/// are finished. The armory is finished only while it is researching.
	/// </summary>
	private void _DoBuyThrough() {
        AudioMgr.Play(TagEnum.buy_through);

		if (IsUpgrading())
        {
			if (m_upgrade != null) {
				m_upgrade.DoJobBuyThrough();
			}
			if(m_wonder != null) {
				m_wonder.DoJobBuyThrough();
			}
			if (m_expansion != null) {
				m_expansion.DoJobBuyThrough();
			}
		}
        else
            {
					if (m_armory != null && m_armory.IsResearching()) {
						m_armory.DoBuyThrough();
					}
					if (m_library != null) {
						m_library.DoBuyThrough();
					}
					if (m_troopFactory != null) {
						m_troopFactory.DoBuyThrough();
					}
					if (m_spellFactory != null) {
						m_spellFactory.DoBuyThrough();
					}
					// Fauna is finished here although CanBuyThrough and GetBuyThroughCost never
					// ask it.
					if (m_fauna != null) {
						m_fauna.DoBuyThrough();
					}
					if (m_debris != null) {
						m_debris.DoJobBuyThrough();
					}
					if (m_goldMine != null) {
						m_goldMine.DoJobBuyThrough();
					}
					if (m_goodyHut != null) {
						m_goodyHut.DoJobBuyThrough();
					}
					if (m_goodyCamp != null) {
						m_goodyCamp.DoJobBuyThrough();
					}
					if (m_huntable != null) {
						m_huntable.DoJobBuyThrough();
					}
					if (m_gatherable != null) {
						m_gatherable.DoJobBuyThrough();
					}
				}
	}

	/// <summary>
	/// A positive cost opens the confirmation popup, and _DoTrainingBuyThrough runs on yes. A zero
	/// or negative cost finishes the troop factory at once without refreshing the UI.
	/// m_troopFactory is used without a null check, so the entity must have one.
	/// </summary>
	public void DoTrainingBuyThrough(int buyoutCost) {
		if (buyoutCost > 0) {
			string header = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_now");
			string text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_task"), NumericFormatter.ToDelimitedString(buyoutCost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
			// The numeric argument here comes from GetResearchTimeLeft, not from the training
			// queue.
			WinMgr.GetInstance().ShowYesNoPopup(header, text, true, GetResearchTimeLeft()-1, _DoTrainingBuyThrough);
		}
		else {
			m_troopFactory.DoBuyThrough();
		}
	}

	/// <summary>
	/// Confirmed path: finishes training, then refreshes the general UI so queue displays update.
	/// </summary>
	private void _DoTrainingBuyThrough() {
		m_troopFactory.DoBuyThrough();
		WinMgr.GetInstance().UpdateGeneralUI();
	}

	/// <summary>
	/// Same pattern as DoTrainingBuyThrough but for the armory, which must be set. A cost of zero
	/// or less finishes without a popup or UI refresh.
	/// </summary>
	public void DoResearchBuyThrough(int buyoutCost, System.Action noCallback = null) {
		if (buyoutCost > 0) {
			string header = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_now");
			string text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_task"), NumericFormatter.ToDelimitedString(buyoutCost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
			WinMgr.GetInstance().ShowYesNoPopup(header, text, true, GetResearchTimeLeft()-1, _DoResearchBuyThrough);
		}
		else {
			m_armory.DoBuyThrough();
		}
	}

	/// <summary>
	/// Confirmed research path: finishes the armory, then refreshes the general UI.
	/// </summary>
	private void _DoResearchBuyThrough() {
		m_armory.DoBuyThrough();
		WinMgr.GetInstance().UpdateGeneralUI();
	}
	
	/// <summary>
	/// Free completion with the same sound. An upgrading entity finishes its upgrade and expansion
	/// helpers, skipping wonder. Otherwise only debris, gold mine, goody hut, huntable and
	/// gatherable helpers take part.
	/// </summary>
	public void DoFreeBuyThrough() {
        AudioMgr.Play(TagEnum.buy_through);
		if (IsUpgrading())
        {
			if (m_upgrade != null) {
				m_upgrade.DoFreeBuyThrough();
			}
			if (m_expansion != null) {
				m_expansion.DoFreeBuyThrough();
			}
		}
        else
            {
					if (m_debris != null) {
						m_debris.DoFreeBuyThrough();
					}
					if (m_goldMine != null) {
						m_goldMine.DoFreeBuyThrough();
					}
					if (m_goodyHut != null) {
						m_goodyHut.DoFreeBuyThrough();
					}
					if (m_huntable != null) {
						m_huntable.DoFreeBuyThrough();
					}
					if (m_gatherable != null) {
						m_gatherable.DoFreeBuyThrough();
					}
				}
	}

	public void ScaleTrainingTime() {
		if (m_troopFactory != null) {
			m_troopFactory.ScaleTrainingTime();
		}
	}
	#endregion

	#region library
	
	/// <summary>
	/// Null when the entity has no library.
	/// </summary>
	public LibraryTech GetTechBeingResearched() {
		if (m_library != null) {
			return m_library.GetTechBeingResearched();
		}
		
		return null;
	}
	
	public bool CanStartLibraryResearch(TechConfig tech) {
		if (m_library != null) {
			return m_library.CanStartLibraryResearch(tech);
		}
		return false;
	}
	
	public bool HasResearchedTech(TechConfig tech) {
		if (m_library != null) {
			return m_library.HasResearchedTech(tech);
		}
		return false;
	}
	
	public void StartLibraryResearch(TechConfig tech) {
		if (m_library != null) {
			m_library.StartLibraryResearch(tech);
		}
	}
	
	public void InstantResearch(TechConfig tech) {
		if (m_library != null) {
			m_library.InstantResearch(tech);
		}
	}
	
	#endregion
	

	#region group functions
	
	public void ReleaseGroupChildren() {
		if (m_group != null) {
			m_group.ReleaseChildren();
		}
	}
	
	/// <summary>
	/// gog is passed by ref, so the group helper may replace the caller's instance, not just fill
	/// it.
	/// </summary>
	public void AddBlips(ref GameObjectGroup gog) {
		if (m_group != null) {
			m_group.AddBlips(ref gog);
		}
	}
	
	public List<EntityController> GetGroupObjects() {
		if (m_group != null) {
			return m_group.GetGroupObjects();
		}
		// A new empty list each call, so callers can iterate without a null check.
		return new List<EntityController>();
	}

	public void ShowGroupObjects(string groupId) {
		if (m_group != null) {
			m_group.ShowGroupObjects(groupId);
		}
	}
	
	public void HideGroupObjects(string groupId) {
		if (m_group != null) {
			m_group.HideGroupObjects(groupId);
		}
	}
		
	/// <summary>
	/// Unlike GetGroupObjects, this returns null when there is no group.
	/// </summary>
	public Dictionary<EntityController, Vector3> GetGroupPositions() {
		if (m_group != null) {
			return m_group.GetGroupPositions();
		}
		return null;
	}
	
	public void UpdateGroupPositions() {
		if (m_group != null) {
			m_group.UpdateGroupPositions();
		}
        // The expansion display is repositioned whether or not the entity has a group.
        if (m_expansionDisplay != null)
        {
            m_expansionDisplay.UpdatePosition();
        }
	}
	
	public void ChangeGateDisplaysToOpen() {
		if (m_group != null) {
			m_group.ChangeGateDisplaysToOpen();
		}
	}
	
	public void ChangeGateDisplaysToClose() {
		if (m_group != null) {
			m_group.ChangeGateDisplaysToClose();
		}
	}
	
	public bool HasGroupId(string groupId) {
		if (m_group != null) {
			return m_group.HasGroupId(groupId);
		}
		
		return false;
	}
	
	#endregion
	
	#region troop functions
	
	public void AddTroop(TagEnum type) {
		if (m_troopContainer != null) {
			m_troopContainer.AddTroop(type);
		}
	}
	
	/// <summary>
	/// A donation removes the troop from the container and also notifies the camp through
	/// DonateTroop, not RemoveTroop. Both steps run if both helpers exist.
	/// </summary>
	public void DoTroopDonation(TagEnum troopType) {
		if (m_troopContainer != null) {
			m_troopContainer.RemoveTroop(troopType);
		}
		if (m_troopCamp != null) {
			m_troopCamp.DonateTroop(troopType);
		}
	}

	/// <summary>
	/// Keeps container and camp in step by removing from both when present.
	/// </summary>
	public void RemoveTroop(TagEnum type) {
		if (m_troopContainer != null) {
			m_troopContainer.RemoveTroop(type);
		}
		if (m_troopCamp != null) {
			m_troopCamp.RemoveTroop(type);
		}
	}
	
	/// <summary>
	/// Removes the type from both the container and the camp when present.
	/// </summary>
	public void RemoveTroopType(TagEnum type) {
		if (m_troopContainer != null) {
			m_troopContainer.RemoveTroopType(type);
		}
		if (m_troopCamp != null) {
			m_troopCamp.RemoveTroopType(type);
		}
	}
	
	/// <summary>
	/// The troops this entity holds; empty when it holds none.
	/// </summary>
	public IEnumerable<TroopData> GetTroopDataList() {
		if (m_troopContainer != null) {
			return m_troopContainer.GetTroopDataList();
		}
		// A fresh empty list each call when there is no container.
		return new List<TroopData>();
	}

	/// <summary>
	/// Returns null, not an empty sequence, when there is no camp.
	/// </summary>
	public IEnumerable<EntityController> GetTroops() {
		if (m_troopCamp != null) {
			return m_troopCamp.GetTroops();
		}
	
		return null;
	}

	/// <summary>
	/// Clears container, camp and garrisoned general together. RemoveAllTroopFromSimulation clears
	/// only the camp.
	/// </summary>
	public void RemoveAllTroops() {
		if (m_troopContainer != null) {
			m_troopContainer.RemoveAllTroops();
		}
		if (m_troopCamp != null) {
			m_troopCamp.RemoveAllTroops();
		}
		if (m_garrisonedDefender != null) {
			m_garrisonedDefender.RemoveGeneral();
		}
	}
	
	/// <summary>
	/// Only the camp's troops are removed; the container's count and any garrisoned general stay.
	/// </summary>
	public void RemoveAllTroopFromSimulation() {
		if (m_troopCamp != null) {
			m_troopCamp.RemoveAllTroops();
		}
	}

	public void RemoveGarrisonedGeneral() {
		if (m_garrisonedDefender != null) {
			m_garrisonedDefender.RemoveGeneral();
		}
	}
	
	public int GetTroopCount() {
		if (m_troopContainer != null) {
			return m_troopContainer.GetTroopCount();
		}
		
		return 0;
	}

    /// <summary>
    /// Per-type count; 0 without a container.
    /// </summary>
    public int GetTroopCount(TagEnum type) {
		if (m_troopContainer != null) {
			return m_troopContainer.GetTroopCount(type);
		}
		
		return 0;
	}

	public int GetTroopPopulation() {
		if (m_troopContainer != null) {
			return m_troopContainer.GetTroopPopulation();
		}
		
		return 0;
	}
	
	public int GetTroopCapacity() {
		if (m_troopContainer != null) {
			return m_troopContainer.GetTroopCapacity();
		}
		
		return 0;
	}

	/// <summary>
	/// False without a container, so entities lacking one never report as full.
	/// </summary>
	public bool IsAtTroopCapacity() {
		if (m_troopContainer != null) {
			return m_troopContainer.IsAtTroopCapacity();
		}
		
		return false;
	}

	public bool IsAtSpellCapacity() {
		if (m_spellFactory != null) {
			return m_spellFactory.IsAtSpellCapacity();
		}

		return false;
	}

	#region terra cotta camp

	public void AddTerraCottaArmy() {
		if (m_terraCottaCamp != null) {
			m_terraCottaCamp.AddTerraCottaArmy();
		}
	}

	public void RemoveTerraCottaArmy() {
		if (m_terraCottaCamp != null) {
			m_terraCottaCamp.RemoveTerraCottaArmy();
		}
	}

	#endregion
	#region				Before Summon Army
	/// <summary>
	/// The three parallel lists are passed unchanged; index i of each describes one army entry.
	/// </summary>
	public void SetArmyInfo(List<TagEnum> keys, List<int> amounts, List<int> levels) {
		if (m_summonArmyMarker != null) {
			m_summonArmyMarker.SetArmyInfo(keys, amounts, levels);
		}
	}
	#endregion
	#region troop factory
	
	/// <summary>
	/// Ignored on entities without a troop factory.
	/// </summary>
	public void EnqueueTroopProduction(TagEnum troopType) {
		if (m_troopFactory != null) {
			m_troopFactory.EnqueueTroopProduction(troopType);
		}
	}
	
	// This is only used by retrain and regen.
	public void RequeueGeneral(TagEnum troopType, int healthPercent) {
		if (m_troopFactory != null) {
			m_troopFactory.RequeueGeneral(troopType, healthPercent);
		}
	}
 
	public void ForcePersistIfDirty() {
		if (m_troopFactory != null) {
			m_troopFactory.ForcePersistIfDirty();
		}	
	}
 
	public void DequeueTroopProduction(TagEnum troopType) {
		if (m_troopFactory != null) {
			m_troopFactory.DequeueTroopProduction(troopType);
		}
	}
	
	public int GetEnqueuedTroopPopulation() {
		if (m_troopFactory != null) {
			return m_troopFactory.GetEnqueuedTroopPopulation();
		}
		
		return 0;
	}
	
	#endregion

	#region spell factory
	
	public void EnqueueSpell(TagEnum spellType) {
		if (m_spellFactory != null) {
			m_spellFactory.EnqueueSpell(spellType);
		}
	}
		
	public void DequeueSpell(TagEnum spellType) {
		if (m_spellFactory != null) {
			m_spellFactory.DequeueSpell(spellType);
		}
	}

    public int GetEnqueuedSpellCount() {
        if (m_spellFactory != null) {
            return m_spellFactory.GetEnqueuedSpellCount();
        }

        return 0;
    }

    #endregion

	#region common

	/// <summary>
	/// From here on, the troop factory is preferred over the spell factory. An entity holding both
	/// reports troop factory values.
	/// </summary>
	public int GetQueueCapacity() {
		if (m_troopFactory != null){
			return m_troopFactory.GetQueueCapacity();
		}
		else if (m_spellFactory != null) {
			return m_spellFactory.GetQueueCapacity();
		}

		return 0;
	}

	/// <summary>
	/// Reads the factory's QueueTime property; 0 without a factory.
	/// </summary>
	public double GetQueueTime() {
		if (m_troopFactory != null) {
			return m_troopFactory.QueueTime;
		}
		else if (m_spellFactory != null) {
			return m_spellFactory.QueueTime;
		}

		return 0;
	}

	public double GetRemainingTimeInQueue() {
		if (m_troopFactory != null){
			return m_troopFactory.RemainingTimeInQueue;
		}
		else if (m_spellFactory != null) {
			return m_spellFactory.RemainingTimeInQueue;
		}
		return 0;
	}

	public double GetRemainingTimeInQueuesTilCapacity() {
		if (m_troopFactory != null){
			return m_troopFactory.GetRemainingTimeInQueuesTilCapacity();
		}
		else if (m_spellFactory != null) {
			return m_spellFactory.GetRemainingTimeInQueuesTilCapacity();
		}
		return 0;

	}

	public double GetRemainingTimeInQueues() {
		if (m_troopFactory != null) {
			return m_troopFactory.GetRemainingTimeInQueues();
		}
		else if (m_spellFactory != null) {
			return m_spellFactory.GetRemainingTimeInQueues();
		}

		return 0;
	}

    /// <summary>
    /// Null, not an empty list, without a troop factory.
    /// </summary>
    public List<TroopBucket> GetTroopBuckets() {
		if (m_troopFactory != null) {
			return m_troopFactory.GetTroopBuckets();
		}

		return null;
    }

	/// <summary>
	/// Null without a spell factory.
	/// </summary>
	public List<SpellBucket> GetSpellBuckets() {
		if (m_spellFactory != null) {
			return m_spellFactory.GetSpellBuckets();
		}

		return null;
	}

	public bool IsGeneralQueued() {
		if (m_troopFactory != null) {
			return m_troopFactory.IsGeneralQueued();
		}
		
		return false;
	}

	public bool IsTroopUnlocked(TagEnum type) {
		if (m_troopFactory != null) {
			return m_troopFactory.IsTroopUnlocked(type);
		}
		return false;
	}

	public bool IsSpellUnlocked(TagEnum type) {
		if (m_spellFactory != null) {
			return m_spellFactory.IsSpellUnlocked(type);
		}
		return false;
	}

	#endregion
	#endregion

	#region troop camp
	
	public void MoveTroopToFormation(EntityController troop, TroopCampHelper.MethodToFormation methodToFormation) {
		if (m_troopCamp != null) {
			m_troopCamp.MoveTroopToFormation(troop, methodToFormation);
		}
	}
	
	public void AddTroopToCamp(EntityController troop) {
		// Null troops are ignored along with the missing-camp case.
		if (troop != null && m_troopCamp != null) {
			m_troopCamp.AddTroopToCamp(troop);	
		}
	}
	#endregion

	#region entity color
	/// <summary>
	/// The colour goes to both the entity's tint and its health bar.
	/// </summary>
	public void SetEntityColor(Color color) {
		if (m_entityColor != null) {
			m_entityColor.SetEntityColor(color);
		}
		
		if (m_healthBar != null) {
			m_healthBar.SetColor(color);
		}
	}
	
	public Color GetEntityColor() {
		if (m_entityColor != null) {
			return m_entityColor.GetEntityColor();
		}
		
		// new Color() is all zeros. HealthBarHelper.Show treats exactly this value as no entity
		// colour.
		return new Color();
	}
	#endregion

	public string GetDebugTooltip() {
		// Builds a multi-line text of name, iso position, level, tags and health.
		StringBuilder info = new StringBuilder(string.Format("Name : {0}\n", name));
		info.Append(string.Format("Position : {0}\n", isobody.position));
		info.Append(string.Format("Level : {0}\n", GetLevel()));
		info.Append(string.Format("Tags : {0}\n", m_tag.ToString()));
		info.Append(string.Format("Health: {0} / {1}\n", GetHealth().ToString(), GetMaxHealth().ToString()));
		if (m_wall != null) {
			info.Append("Type : " + GetWallType() + "\n");
		}
		// Roads and buildings add how many buildings are connected by road, with no trailing
		// newline.
		if (m_road != null || m_building != null) {
			info.Append("Connected by road: " + Util.GetNumberOfBuildingsConnectedByRoad(this));
		}
		
		return info.ToString();
	}

	#region notifications
	
	/// <summary>
	/// Upgrade comes before wonder, and each helper is asked only if it reports having a
	/// notification.
	/// </summary>
	public LocalNotification GetUpgradeLocalNotification() {
		if (m_upgrade != null && m_upgrade.HasLocalNotification()) {
			return m_upgrade.GetLocalNotification();
		}
		else if (m_wonder != null && m_wonder.HasLocalNotification()) {
			return m_wonder.GetLocalNotification();
		}
		
		return null;
	}
	
	public LocalNotification GetTroopFactoryLocalNotification() {
		if (m_troopFactory != null && m_troopFactory.HasLocalNotification()) {
			return m_troopFactory.GetLocalNotification();
		}
		
		return null;
	}
	
	/// <summary>
	/// Expansion takes priority over debris; null when neither has one.
	/// </summary>
	public LocalNotification GetClearingLocalNotification() {
		if (m_expansion != null && m_expansion.HasLocalNotification()) {
			return m_expansion.GetLocalNotification();
		}
		if (m_debris != null && m_debris.HasLocalNotification()) {
			return m_debris.GetLocalNotification();
		}
		
		return null;
	}
	
	public LocalNotification GetCitizenLocalNotification() {
		if (m_citizen != null && m_citizen.HasLocalNotification()) {
			return m_citizen.GetLocalNotification();
		}
		
		return null;
	}
	
	/// <summary>
	/// Farm and gold cap notifications share the same harvest HasLocalNotification gate.
	/// </summary>
	public LocalNotification GetFarmCapNotification() {
		if (m_harvest != null && m_harvest.HasLocalNotification()) {
			return m_harvest.GetFarmCapNotification();
		}
		
		return null;
	}
	
	public LocalNotification GetGoldCapNotification() {
		if (m_harvest != null && m_harvest.HasLocalNotification()) {
			return m_harvest.GetGoldCapNotification();
		}
		
		return null;
	}
	#endregion

    #region expansion display functions

    public List<ExpansionDisplayHelper.ExpansionDisplayLayer> GetExpansionDisplayLayers()
    {
        if (m_expansionDisplay != null)
        {
            // Returns the helper's own layers list, so changes made by callers change the
            // display's list.
            return m_expansionDisplay.layers;
        }

        return null;
    }

    public bool IsBlocked()
    {
        if (m_expansionDisplay != null)
        {
            return m_expansionDisplay.IsBlocked();
        }

        return false;
    }
    
    /// <summary>
    /// 0 without an expansion helper.
    /// </summary>
    public int GetAgeLimit(int age)
    {
		if (m_expansion != null) {
			return m_expansion.GetAgeLimit(age);
		}
		
		return 0;
	}
	
	public void HideOuterLayer() {
		if (m_expansionDisplay != null) { m_expansionDisplay.HideOuterLayer(); }
	}

    #endregion

    #region save helper

    /// <summary>
    /// Converts each entity to a dictionary with Util.GameObjectToDictionary, in the collection's
    /// enumeration order. An empty collection gives an empty list.
    /// </summary>
    public static List<object> GetSaveObjectList(ICollection<EntityController> gameObjects)
    {
        List<object> gameObjectList = new List<object>();
        foreach (EntityController go in gameObjects)
        {
            gameObjectList.Add(Util.GameObjectToDictionary(go));
        }
        return gameObjectList;
    }

    #endregion
}

/// <summary>
/// Holds a parent entity, a child flag and a group id, with no behaviour of its own.
/// </summary>
public class GroupChild
{
    public EntityController parent;
    public bool isChild;
    public string groupId; 
}
