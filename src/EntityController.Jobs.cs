using System.Collections.Generic;
using UnityEngine;

public partial class EntityController : MonoBehaviour 
{	
	/// <summary>
	/// Picks a level from the first role that applies, in this order: tower troop, citizen,
	/// upgrade, troop, emissary or emissary guard, league boat. An entity with none of these
	/// reports 0. Because the chain is else-if, an entity with both a citizen and an upgrade
	/// component reports the citizen's age, never its upgrade level.
	/// </summary>
	public int GetLevel()
	{
		if(IsTowerTroop())
		{
			return m_towerTroopLevel;
		}
		else if(m_citizen != null)
		{
			return GetAge();
		}
		else if (m_upgrade != null)
		{
			// A caravan whose upgrade level is still 0 reports 1, so a caravan never shows level
			// 0. Any other caravan level passes through unchanged.
			if(m_caravan != null && m_upgrade.level == 0)
			{
				return 1;
			}
			else
			{
				int level = m_upgrade.level;

				if(entityId == TagEnum.road)
				{
					// A road level above GetMaxLevel is clamped for the caller, and
					// Util.FixRoadLevels is scheduled through Util.WaitSeconds with 10. For
					// example, a stored level 7 with a maximum of 5 returns 5, while
					// m_upgrade.level stays 7 until that repair runs. Every call made before then
					// schedules another repair.
					if(level > GetMaxLevel())
					{
						Util.WaitSeconds(10, () =>
						                 {
											Util.FixRoadLevels();
						                 });
						return GetMaxLevel();
					}

					return level;
				}

				return level;
			}
		}
		else if (m_troop != null)
		{
			// Mercenaries report level 1 whatever m_troop.level holds.
			if(IsMercenary())
			{
				return 1;
			}

			return m_troop.level;
		}
		else if (m_emissary != null || m_emissaryGuard != null)
		{
			// Emissary levels come from age: an age of 2 or less gives level 1, and any age from 3
			// upward gives level 2.
			if(GetAge() <= 2)
			{
				return 1;
			}

			return 2;
		}
		else if (m_leagueBoat != null)
		{
			// League boats take their level from the player's league id plus one, so league id 0
			// gives level 1 and id 2 gives level 3.
			return Main.GetInstance().pm.GetLeague().id + 1;
		}

		return 0;
	}
	
	public TagEnum GetBoostType()
	{
		// Entities without a boost component report TagEnum.NULL.
		if(m_boost != null)
		{
			return m_boost.GetBoostType();
		}

		return TagEnum.NULL;
	}	
	
	/// <summary>
	/// Unlike GetLevel, this is not a priority chain. Every present component among tower troop,
	/// upgrade and troop receives the level, so an entity with both upgrade and troop gets both
	/// written. Citizens, emissaries and league boats have nothing to set here, since GetLevel
	/// derives their level from age or league.
	/// </summary>
	public void SetLevel(int level)
	{
		if(IsTowerTroop())
		{
			m_towerTroopLevel = level;
		}

		if (m_upgrade != null)
		{
			m_upgrade.level = level;
		}
		
		if (m_troop != null)
		{
			m_troop.level = level;
		}
	}

	/// <summary>
	/// The first present job component answers, in the order upgrade, debris, expansion, gold mine,
	/// goody hut, goody camp, huntable, wonder, gatherable; later ones are never asked. It returns
	/// 0 when none is present. GetJobType, IsJobComplete and GetJobSite use the same order, so
	/// those queries describe the same component.
	/// </summary>
	public int NumCitizensConsumed()
	{
		if(m_upgrade != null)
		{
			return m_upgrade.NumCitizensConsumed();
		}

		if(m_debris != null)
		{
			return m_debris.NumCitizensConsumed();
		}

		if(m_expansion != null)
		{
			return m_expansion.NumCitizensConsumed();
		}

		if(m_goldMine != null)
		{
			return m_goldMine.NumCitizensConsumed();
		}

		if(m_goodyHut != null)
		{
			return m_goodyHut.NumCitizensConsumed();
		}

		if(m_goodyCamp != null)
		{
			return m_goodyCamp.NumCitizensConsumed();
		}

		if(m_huntable != null)
		{
			return m_huntable.NumCitizensConsumed();
		}

		if(m_wonder != null)
		{
			return m_wonder.NumCitizensConsumed();
		}

		if(m_gatherable != null)
		{
			return m_gatherable.NumCitizensConsumed();
		}

		return 0;
	}

	public List<DisplayAssetConfig> GetExpansionAssetConfigs(string collectionName)
	{
		// Returns null when the display collection helper config is absent, so callers must handle
		// a null list.
		if(c.displayCollectionHelperConfig != null)
		{
			return c.displayCollectionHelperConfig.assetConfigs[collectionName];
		}
		
		return null;
	}

	public void HideDefenders()
	{
		// Does nothing for entities without garrisoned defenders; ShowDefenders below behaves the
		// same way.
		if(m_garrisonedDefender != null)
		{
			m_garrisonedDefender.HideDefenders();
		}
	}
	
	public void ShowDefenders()
	{
		if(m_garrisonedDefender != null)
		{
			m_garrisonedDefender.ShowDefenders();
		}
	}
	
	public string GetJobType()
	{
		// Uses the same priority order as NumCitizensConsumed. string.Empty, not null, marks an
		// entity with no job component.
		if(m_upgrade != null)
		{
			return m_upgrade.GetJobType();
		}

		if(m_debris != null)
		{
			return m_debris.GetJobType();
		}
		
		if(m_expansion != null)
		{
			return m_expansion.GetJobType();
		}

		if(m_goldMine != null)
		{
			return m_goldMine.GetJobType();
		}

		if(m_goodyHut != null)
		{
			return m_goodyHut.GetJobType();
		}
		
		if(m_goodyCamp != null)
		{
			return m_goodyCamp.GetJobType();
		}

		if(m_huntable != null)
		{
			return m_huntable.GetJobType();
		}

		if(m_wonder != null)
		{
			return m_wonder.GetJobType();
		}

		if(m_gatherable != null)
		{
			return m_gatherable.GetJobType();
		}

		return string.Empty;
	}

	/// <summary>
	/// An expansion counts as upgrading while it is being cleared. Upgrade is checked before
	/// wonder, and wonder before expansion.
	/// </summary>
	public bool IsUpgrading()
	{
		if(m_upgrade != null)
		{
			return m_upgrade.IsUpgrading();
		}

		if(m_wonder != null)
		{
			return m_wonder.IsUpgrading();
		}

		if(m_expansion != null)
		{
			return m_expansion.IsBeingCleared();
		}
		
		return false;
	}

	/// <summary>
	/// Looks only at the road upgrade component, so an entity whose road network is upgrading can
	/// still report false from IsUpgrading.
	/// </summary>
	public bool IsRoadNetworkUpgrading()
	{
		if(m_roadUpgrade != null)
		{
			return m_roadUpgrade.IsUpgrading();
		}

		return false;
	}

	/// <summary>
	/// Unlike the query methods, this forwards to every present component rather than only the
	/// first, in the fixed order below.
	/// </summary>
	public void OnNewWorldWakeup()
	{
		if(m_townHall != null)
		{
			m_townHall.OnNewWorldWakeup();
		}

		if(m_expansionDisplay != null)
		{
			m_expansionDisplay.OnNewWorldWakeup();
		}

		if(m_expansion != null)
		{
			m_expansion.OnNewWorldWakeup();
		}
		
		if(m_debris != null)
		{
			m_debris.OnNewWorldWakeup();
		}

		if(m_gatherable != null)
		{
			m_gatherable.OnNewWorldWakeup();
		}

		if(m_goldMine != null)
		{
			m_goldMine.OnNewWorldWakeup();
		}

		if(m_goodyCamp != null)
		{
			m_goodyCamp.OnNewWorldWakeup();
		}

		if(m_goodyHut != null)
		{
			m_goodyHut.OnNewWorldWakeup();
		}

		if(m_huntable != null)
		{
			m_huntable.OnNewWorldWakeup();
		}
		
		if(m_upgrade != null)
		{
			m_upgrade.OnNewWorldWakeup();
		}

		if(m_wonder != null)
		{
			m_wonder.OnNewWorldWakeup();
		}

		if(m_caravan != null)
		{
			m_caravan.OnNewWorldWakeup();
		}

		if(m_library != null)
		{
			m_library.OnNewWorldWakeup();
		}

		if(m_troopContainer != null)
		{
			m_troopContainer.OnNewWorldWakeup();
		}

		if(m_gate != null)
		{
			m_gate.OnNewWorldWakeup();
		}
	}

	/// <summary>
	/// Expansion is asked before debris. An entity with neither is never reported as being cleared.
	/// </summary>
	public bool IsBeingCleared()
	{
		if(m_expansion != null)
		{
			return m_expansion.IsBeingCleared();
		}

		if(m_debris != null)
		{
			return m_debris.IsBeingCleared();
		}
		
		return false;
	}

	public int GetNumExpansionsBeingCleared()
	{
		if(m_expansion != null)
		{
			return m_expansion.GetNumExpansionsBeingCleared();
		}
		
		return 0;
	}

	/// <summary>
	/// Returns 0 for anything that is not an expansion, so the value alone cannot tell a missing
	/// expansion from a clear time of 0.
	/// </summary>
	public double GetNextClearTime()
	{
		if(m_expansion != null)
		{
			return m_expansion.GetNextClearTime();
		}
		
		return 0;
	}
	
	public void OnRoadConnectionBuffRemove(bool showMessage)
	{
		// The floating message is skipped when showMessage is false or the map editor is active,
		// but the wonder bonus below is still removed in both cases. The text joins a sign,
		// GlobalVars.RoadNetworkBonus, a percent sign and a localized label; a bonus of 10 gives
		// "- 10% " followed by the label.
		if(showMessage && !GlobalVars.inMapEditorMode)
		{
			BubbleText.Fire("- " + GlobalVars.RoadNetworkBonus + "% " + Main.GetInstance().miscMessagesMgr.GetWithLoc("roadnetwork_connection"), this, new Color32(250, 66, 036, 255));
		}
		
		if(m_wonder != null)
		{
			m_wonder.RemoveWonderRoadBonus();
		}
	}
	
	public void OnRoadConnectionBuffAdd(bool showMessage)
	{
		// Mirrors OnRoadConnectionBuffRemove with a plus sign and green text. The wonder bonus is
		// added even when no message is shown.
		if(showMessage && !GlobalVars.inMapEditorMode)
		{
			BubbleText.Fire("+ " + GlobalVars.RoadNetworkBonus + "% " + Main.GetInstance().miscMessagesMgr.GetWithLoc("roadnetwork_connection"), this, Color.green);
		}
		
		if(m_wonder != null)
		{
			m_wonder.AddWonderRoadBonus();
		}
	}

	public int GetWonderRoadBonus()
	{
		// A town hall answer takes precedence over a wonder answer, and entities with neither get
		// 0.
		if(m_townHall != null)
		{
			return m_townHall.GetWonderRoadBonus();
		}

		if(m_wonder != null)
		{
			return m_wonder.GetWonderRoadBonus();
		}

		return 0;
	}

	public Bounds GetJobSite()
	{	
		// Starts from a default Bounds, with its centre at the origin and zero size. An entity
		// with no job component therefore gets a small box around the origin after the expansion
		// below.
		Bounds b = new Bounds();

		if(m_upgrade != null) 
		{
			b = m_upgrade.GetJobSite ();
		}
		else if(m_debris != null)
		{
			b = m_debris.GetJobSite();
		}
		else if(m_expansion != null)
		{
			b = m_expansion.GetJobSite();
		}
		else if(m_goldMine != null)
		{
			b = m_goldMine.GetJobSite();
		}
		else if(m_goodyHut != null)
		{
			b = m_goodyHut.GetJobSite();
		}
		else if(m_goodyCamp != null)
		{
			b = m_goodyCamp.GetJobSite();
		}
		else if(m_huntable != null)
		{
			b = m_huntable.GetJobSite();
		}
		else if(m_wonder != null)
		{
			b = m_wonder.GetJobSite();
		}
		else if(m_gatherable != null)
		{
			b = m_gatherable.GetJobSite();
		}

		// Expand grows the size by 0.5 on every axis, a quarter unit on each side. A site of size
		// 2×2×2 becomes 2.5×2.5×2.5 with the same centre. GetWorkSite returns its bounds without
		// this padding.
		b.Expand(0.5f);
		
		return b;
	}
	
	/// <summary>
	/// Only upgrade and wonder components supply a work site. Anything else gets a default
	/// zero-size Bounds at the origin, with no padding.
	/// </summary>
	public Bounds GetWorkSite()
	{
		if(m_upgrade != null)
		{
			return m_upgrade.GetWorkSite();
		}

		if(m_wonder != null)
		{
			return m_wonder.GetWorkSite();
		}

		return new Bounds();
	}

	/// <summary>
	/// Uses the same order as GetJobType and returns false when no job component exists.
	/// </summary>
	public bool IsJobComplete()
	{
		if(m_upgrade != null)
		{
			return m_upgrade.IsJobComplete();
		}

		if(m_debris != null)
		{
			return m_debris.IsJobComplete();
		}

		if(m_expansion != null)
		{
			return m_expansion.IsJobComplete();
		}

		if(m_goldMine != null)
		{
			return m_goldMine.IsJobComplete();
		}

		if(m_goodyHut != null)
		{
			return m_goodyHut.IsJobComplete();
		}

		if(m_goodyCamp != null)
		{
			return m_goodyCamp.IsJobComplete();
		}

		if(m_huntable != null)
		{
			return m_huntable.IsJobComplete();
		}

		if(m_wonder != null)
		{
			return m_wonder.IsJobComplete();
		}

		if(m_gatherable != null)
		{
			return m_gatherable.IsJobComplete();
		}

		return false;
	}

	public bool IsBuilderJobComplete()
	{
		// Delegates straight to the upgrade component with no presence check, unlike the
		// neighbouring methods.
		return m_upgrade.IsBuilderJobComplete();
	}
	
	/// <summary>
	/// rampingOffset only reaches the expansion's ramping time; every other branch ignores it.
	/// Debris, gatherables and entities with no listed component fall through to 1 rather than 0.
	/// </summary>
	public double GetJobTimeTotal(int rampingOffset = 0)
	{
		if(m_upgrade != null)
		{
			return m_upgrade.GetUpgradeTime();
		}

		if(m_expansion != null)
		{
			return m_expansion.GetRampingTime(rampingOffset);
		}

		if(m_goldMine != null)
		{
			return m_goldMine.GetCollectTime();
		}

		if(m_goodyHut != null)
		{
			return m_goodyHut.GetCollectTime();
		}

		if(m_goodyCamp != null)
		{
			return m_goodyCamp.GetCollectTime();
		}

		if(m_huntable != null)
		{
			return m_huntable.GetTotalHuntTime();
		}

		if(m_wonder != null)
		{
			return m_wonder.GetWorkTime();
		}

		return 1;
	}
	
	public bool IsFreeUnderFive()
	{
		// The job must qualify under FreeUnderFive and also have less than 300 left. With
		// GetJobTimeLeft at 299 this is true; at exactly 300 it is false.
		return FreeUnderFive() && GetJobTimeLeft() < 300;
	}
	
	public bool FreeUnderFive()
	{
		// While the rails system is enabled and does not allow free-under-five, no job is free,
		// whatever components the entity has.
		if(RailsMgr.Instance.IsEnabled() && !RailsMgr.Instance.AllowFreeUnderFive())
		{
			return false;
		}		
		
		// A spell factory that is not upgrading never qualifies. This check runs before the
		// upgrade branch, so such an entity returns false even if it also has an upgrade
		// component.
		if(m_spellFactory != null && !IsUpgrading())
		{
			return false;
		}
		
		// Only upgrade, expansion and wonder jobs can be free; every other entity returns false.
		if(m_upgrade != null)
		{
			return true;
		}
		
		if(m_expansion != null)
		{
			return true;
		}
		
		if(m_wonder != null)
		{
			return true;
		}
		
		return false;
	}
	
	public int GetJobBuyThroughCost()
	{
		// A troop factory that is not upgrading prices its production through its own
		// GetBuyThroughCost. Once it is upgrading, or for any other entity, the remaining job time
		// is converted to gems, with the FreeUnderFive flag passed along.
		if(m_troopFactory != null && !IsUpgrading())
		{
			return m_troopFactory.GetBuyThroughCost();
		}
		else
		{
			return BuyoutCalculator.ConvertTimeToGems(GetJobTimeLeft(), FreeUnderFive());
		}
	}

	public KeyValuePair<TagEnum, int> GetRefund()
	{
		// Checks upgrade, then expansion, then wonder. Otherwise it returns a default pair whose
		// value is 0.
		if(m_upgrade != null)
		{
			return m_upgrade.GetRefund();
		}

		if(m_expansion != null)
		{
			return m_expansion.GetRefund();
		}

		if(m_wonder != null)
		{
			return m_wonder.GetRefund();
		}

		return new KeyValuePair<TagEnum, int > ();
	}

	public bool IsWonder()
	{
		return m_wonder != null;
	}

	public bool IsConstructed()
	{
		if(m_upgrade != null)
		{
			return m_upgrade.IsConstructed();
		}

		if(m_wonder != null)
		{
			return m_wonder.IsConstructed();
		}

		return false;
	}

	/// <summary>
	/// Any positive speed counts as moving; a speed of zero or below does not.
	/// </summary>
	public bool Moves()
	{
		return isobody.speed > 0;
	}

	public int NumStages()
	{
		if(m_wonder != null)
		{
			return m_wonder.NumStages();
		}

		return 0;
	}

	public int NumStagesComplete()
	{
		if(m_wonder != null)
		{
			return m_wonder.NumStagesComplete();
		}

		return 0;
	}
	
	public Bounds GetAttackBounds()
	{
		return isobody.GetAttackBounds();
	}
	
	public Bounds GetBounds()
	{
		return isobody.GetBounds ();
	}

	public void ForceToBeReady()
	{
		// Only gatherables can be forced ready; other entities ignore the call.
		if(m_gatherable != null)
		{
			m_gatherable.ForceToBeReady();
		}
	}

	public void DoDoubleTapAction()
	{
		// double tapping is disabled while Rails System is active.
		if (RailsMgr.Instance.IsEnabled())
		{
			return;
		}
		
		// Map editor mode and entities that cannot be selected also swallow the double tap.
		if(GlobalVars.inMapEditorMode)
		{
			return;
		}
		
		if(!CanBeSelected())
		{
			return;
		}
		
		// Only one handler runs: the first present component in this order. An entity with both
		// m_expandSelection and m_vault runs only the expand-selection action.
		if (m_expandSelection != null)
		{
			m_expandSelection.DoDoubleTapAction();
		}
		else if (m_vault != null)
		{
			m_vault.DoDoubleTapAction();
		}
		else if(m_troopFactory != null)
		{
			m_troopFactory.DoDoubleTapAction();
		}
		else if(m_spellFactory != null)
		{
			m_spellFactory.DoDoubleTapAction();
		}
		else if(m_library != null)
		{
			m_library.DoDoubleTapAction();
		}
		else if(m_armory != null)
		{
			m_armory.DoDoubleTapAction();
		}
		else if(m_trade != null)
		{
			m_trade.DoDoubleTapAction();
		}
		else if(m_allianceGate != null && IsConstructed())
		{
			// The alliance gate handles the double tap only once constructed. Before that, the tap
			// falls through to the description component.
			m_allianceGate.DoDoubleTapAction();
		}
		else if(m_description != null)
		{
			m_description.DoDoubleTapAction();
		}
	}

	/// <summary>
	/// Builds the map editor menu. An entity carrying a SimpleConfirmationOverlay component gets no
	/// icons at all.
	/// </summary>
	void FillMapEditorActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		if(GetComponent<SimpleConfirmationOverlay>() != null)
		{
			return;
		}

		if (m_expandSelection != null)
		{
			m_expandSelection.FillActionIconDataList(actionIconDataList);
			
			// Stamps this entity on every entry in the list, including any the caller added
			// beforehand, not just those from the expand-selection component.
			foreach(ActionIconData i in actionIconDataList)
			{
				i.ent = this;
			}
		}

		// Only entities tagged moveable get the remove icon, and its canDo always returns true.
		if(HasTag(TagEnum.moveable))
		{
			ActionIconData removeIcon = new ActionIconData();
			removeIcon.id = "remove";
			removeIcon.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_remove");
			removeIcon.icon = "remove";
			removeIcon.showOnMove = true;
			removeIcon.ent = this;			
			
			removeIcon.action = delegate ()
			{
				// With an expanded selection, every selected entity is sent to the map editor
				// list; otherwise only this entity is. The loop walks a copied list, so changes
				// AddObjectToMapEditorList makes to the selection set cannot disturb the
				// enumeration.
				if(IsSelectionExpanded())
				{
					foreach(var x in new List<EntityController>(GetExpandedSelection()))
					{
						WinMgr.GetInstance().mapEditorWin.AddObjectToMapEditorList(x, true, true);
					}
				}
				else
				{
					WinMgr.GetInstance().mapEditorWin.AddObjectToMapEditorList(this, true, true);
				}
			};

			
			removeIcon.canDo = delegate ()
			{
				return true;
			};
			
			actionIconDataList.Add(removeIcon);
		}
	}

	/// <summary>
	/// Returns null when the entity has no expand-selection component. The remove action above
	/// checks IsSelectionExpanded before calling this.
	/// </summary>
	public HashSet<EntityController> GetExpandedSelection()
	{
		if (m_expandSelection != null)
		{
			return m_expandSelection.GetAllSelected();
		}
		return null;
	}
	
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		// In the map editor, the editor menu replaces the normal menu entirely.
		if(GlobalVars.inMapEditorMode)
		{
			FillMapEditorActionIconDataList(actionIconDataList);
			return;
		}

		// Description icons are added first, and they remain even when the purchase-mode early
		// return below is taken.
		if (m_description != null)
		{
			m_description.FillActionIconDataList(actionIconDataList);
		}

		// During multidrop purchase mode only description icons are offered, and the final loop
		// that sets ent is skipped.
		if(m_multidrop != null && IsPurchaseMode())
		{
			return;
		}

		if (m_expandSelection != null)
		{
			// An expanded selection that is not a road gets a menu for the whole group and returns
			// early. That menu holds expand-selection icons, stashable icons, secondary group
			// icons, and Delete only when the global delete toggle is on. Roads always fall
			// through to the single-entity menu, even when expanded.
			if(m_expandSelection.IsSelectionExpanded() && !m_tag.HasTag(TagEnum.road))
			{				
				m_expandSelection.FillActionIconDataList(actionIconDataList);

				if (m_stashable != null)
				{
					m_stashable.FillActionIconDataList(actionIconDataList);
				}

				m_expandSelection.FillSecondaryActionIconDataList (actionIconDataList);
				if(GlobalVars.isToggleDeleteOn && GetComponent<Delete>())
				{
					GetComponent<Delete>().FillActionIconDataList(actionIconDataList);
				}

				foreach(ActionIconData i in actionIconDataList)
				{
					i.ent = this;
				}				
				
				return;
			}
			else
			{
				// When the selection is not expanded, the expand-selection icons are added and the
				// full single-entity menu follows.
				m_expandSelection.FillActionIconDataList (actionIconDataList);
			}
		}
		
		if(m_toll != null)
		{
			m_toll.FillActionIconDataList(actionIconDataList);
		}

		if (m_stashable != null)
		{
			m_stashable.FillActionIconDataList(actionIconDataList);
		}

		// A town hall uses its own upgrade icon set. For other entities, a road upgrade component
		// takes the place of the ordinary upgrade icons.
		if (m_tag.HasTag(TagEnum.town_hall))
		{
			if(m_upgrade != null)
			{
				m_upgrade.FillActionIconDataListTownHall(actionIconDataList);
			}
		}
		else
		{
			if(m_roadUpgrade != null)
			{
				m_roadUpgrade.FillActionIconDataList(actionIconDataList);
			}
			else if(m_upgrade != null)
			{
				m_upgrade.FillActionIconDataList (actionIconDataList);
			}
		}
		
		// From here each present component is asked for icons in turn, in this fixed order.
		if(m_debris != null)
		{
			m_debris.FillActionIconDataList(actionIconDataList);
		}

		if(m_expansion != null)
		{
			m_expansion.FillActionIconDataList(actionIconDataList);
		}

		if(m_goldMine != null)
		{
			m_goldMine.FillActionIconDataList(actionIconDataList);
		}

		if(m_goodyHut != null)
		{
			m_goodyHut.FillActionIconDataList(actionIconDataList);
		}

		if(m_goodyCamp != null)
		{
			m_goodyCamp.FillActionIconDataList(actionIconDataList);
		}

		if(m_huntable != null)
		{
			m_huntable.FillActionIconDataList(actionIconDataList);
		}

		if(m_wonder != null)
		{
			m_wonder.FillActionIconDataList(actionIconDataList);
		}

		if(m_armory != null)
		{
			m_armory.FillActionIconDataList(actionIconDataList);
		}

		if(m_harvest != null)
		{
			m_harvest.FillActionIconDataList(actionIconDataList);
		}

		if(m_library != null)
		{
			m_library.FillActionIconDataList(actionIconDataList);
		}
		
		if(m_troopFactory != null)
		{
			m_troopFactory.FillActionIconDataList(actionIconDataList);
		}

		if(m_spellFactory != null)
		{
			m_spellFactory.FillActionIconDataList(actionIconDataList);
		}

		if(m_gatherable != null)
		{
			m_gatherable.FillActionIconDataList(actionIconDataList);
		}

		if(m_replaceOnBuilt != null)
		{
			m_replaceOnBuilt.FillActionIconDataList(actionIconDataList);
		}

		if(m_tollCollector != null)
		{
			m_tollCollector.FillActionIconDataList(actionIconDataList);
		}

		if(m_trade != null)
		{
			m_trade.FillActionIconDataList(actionIconDataList);
		}
		
		if(m_next != null)
		{
			m_next.FillActionIconDataList(actionIconDataList);
		}

		if(m_trap != null)
		{
			m_trap.FillActionIconDataList(actionIconDataList);
		}

		if(m_boost != null)
		{
			m_boost.FillActionIconDataList(actionIconDataList);
		}

		if(m_vault != null)
		{
			m_vault.FillActionIconDataList(actionIconDataList);
		}

		if(m_shipment != null)
		{
			m_shipment.FillActionIconDataList(actionIconDataList);
		}

		if(m_allianceGate != null)
		{
			m_allianceGate.FillActionIconDataList(actionIconDataList);
		}

		if(m_townHall != null)
		{
			m_townHall.FillActionIconDataList(actionIconDataList);
		}

		if(m_nationSelecter != null)
		{
			m_nationSelecter.FillActionIconDataList(actionIconDataList);
		}

		if(m_leagueDock != null)
		{
			m_leagueDock.FillActionIconDataList(actionIconDataList);
		}

		// Outside expanded selections, Delete icons are added whenever the component exists,
		// without checking the delete toggle.
		if(GetComponent<Delete>())
		{
			GetComponent<Delete>().FillActionIconDataList(actionIconDataList);
		}

		// Every entry, including any the caller put in before the call, is tied to this entity.
		foreach(ActionIconData i in actionIconDataList)
		{
			i.ent = this;
		}
	}

	/// <summary>
	/// Builds a fresh list on each call, so separate calls never share a list.
	/// </summary>
	public List<ActionIconData> GetActionIconDataList()
	{
		List<ActionIconData> iconList = new List<ActionIconData>();

		FillActionIconDataList(iconList);

		return iconList;
	}

	public void SetShipmentName(string shipmentName)
	{
		// Only emissaries carry a shipment name. For other entities the setter does nothing, and
		// GetShipmentName returns string.Empty.
		if(m_emissary != null)
		{	 
			m_emissary.SetShipmentName(shipmentName);
		}
	}

	public string GetShipmentName()
	{
		if(m_emissary != null)
		{	 
			return m_emissary.GetShipmentName();
		}

		return string.Empty;
	}

	public void CancelShipment()
	{
		// Cancels on both the shipment and the trade component when both exist.
		if(m_shipment != null)
		{
			m_shipment.CancelShipment();
		}

		if(m_trade != null)
		{
			m_trade.CancelShipment();
		}
	}

	public EntityController DropLoot()
	{
		// Returns null for anything that is not a caravan.
		if(m_caravan != null)
		{
			return m_caravan.DropLoot();
		}

		return null;
	}

	public void SetMaxHealth(int amount)
	{
		// Only caravan loot takes a max health here; other entities ignore the amount.
		if(m_caravanLoot != null)
		{
			m_caravanLoot.SetMaxHealth(amount);
		}
	}

	public void InitLoot(EntityController caravan)
	{
		// Caravan loot is bound to the given caravan, while road loot initializes without it. When
		// there is no caravan loot component, the caravan argument goes unused.
		if(m_caravanLoot != null)
		{
			m_caravanLoot.InitLoot(caravan);
		}

		if(m_roadLoot != null)
		{
			m_roadLoot.InitLoot();
		}
	}

	public void ProcessLootTaken()
	{
		if(m_roadLoot != null)
		{
			m_roadLoot.ProcessLootTaken();
		}
	}

	public bool CanHunt()
	{
		if(m_huntable != null)
		{
			return m_huntable.CanHunt();
		}

		return false;
	}

	public void StartHunt()
	{
		// A hunt starts on both the huntable and the fauna component when both exist.
		if(m_huntable != null)
		{
			m_huntable.StartHunt();
		}

		if(m_fauna != null)
		{
			m_fauna.StartHunt();
		}
	}

	public void FinishHunt()
	{
		if(m_huntable != null)
		{
			m_huntable.FinishHunt();
		}
	}

	public bool HasCitizenAttackFinishedHunt(int damage)
	{
		// Non-huntables report the hunt as finished for any damage value.
		if(m_huntable != null)
		{
			return m_huntable.HasCitizenAttackFinishedHunt(damage);
		}

		return true;
	}

	public void OnEnterJobState()
	{
		if(m_huntable != null)
		{
			m_huntable.OnEnterJobState();
		}
	}

	/// <summary>
	/// Per-frame work. While ShouldFixedUpdate is false, a troop is set idle every frame and
	/// nothing else updates.
	/// </summary>
	void Update()
	{
		if(!ShouldFixedUpdate())
		{
			if (m_troop != null)
			{
				m_troop.SetIdle();
			}

			return;
		}

		// The display updates only while a display action is set.
		if (currentDisplayAction != TagEnum.NULL)
		{
			display.DoUpdate();
		}

		if(m_huntable != null)
		{
			m_huntable.Update();
		}

		if(m_debris != null)
		{
			m_debris.Update();
		}

		if(m_expansion != null)
		{
			m_expansion.Update();
		}

		if(m_gatherable != null)
		{
			m_gatherable.Update();
		}

		if(m_goldMine != null)
		{
			m_goldMine.Update();
		}

		if(m_goodyHut != null)
		{
			m_goodyHut.Update();
		}

		if(m_goodyCamp != null)
		{
			m_goodyCamp.Update();
		}

		if(m_library != null)
		{
			m_library.Update();
		}

		if(m_upgrade != null)
		{
			m_upgrade.Update();
		}

		if(m_wonder != null)
		{
			m_wonder.Update();
		}

		if(m_leagueDock != null)
		{
			m_leagueDock.Update();
		}
	}

	public bool IsRegenerating()
	{
		return m_buildingRegenerating;
	}
	
	/// <summary>
	/// There are two gates. The entity must be in the simulation and the world must have finished
	/// populating, and then none of the hard blocks may hold, including a true IsTimeCheating. When
	/// this returns false, both Update and FixedUpdate stop all component work.
	/// </summary>
	public bool ShouldFixedUpdate()
	{
		var insimandpopulated = InSimulation && GlobalVars.isWorldFinishedPopulating;
		if(!insimandpopulated)
		{
			return false;
		}
		var hardblock = (GlobalVars.isInBattleCompletion ||
						isInAnimationInterrupt ||
						GlobalVars.inPersistenceError ||
						GlobalVars.isInRequiresAppUpdate ||
						GlobalVars.inMapEditorMode ||
						GlobalVars.isLoadingPlayer ||
						GlobalVars.isUnderAttack ||
						GlobalVars.isResetting ||
                        Main.GetInstance().IsTimeCheating());

		// insimandpopulated is already true at this point, so the result equals !hardblock.
		return (insimandpopulated && !hardblock);
	}

	/// <summary>
	/// Physics-step work: each present component is ticked in the fixed order below, after the same
	/// gate that Update uses.
	/// </summary>
	void FixedUpdate()
	{
		if(!ShouldFixedUpdate())
		{
			return;
		}

		if (m_upgrade != null)
		{
			m_upgrade.FixedUpdate();
		}

		if (m_building != null)
		{
			m_building.FixedUpdate();
		}

		if (m_caravan != null)
		{
			m_caravan.FixedUpdate();
		}

		if(m_caravanLoot != null)
		{
			m_caravanLoot.FixedUpdate();
		}

		if (m_citizen != null)
		{
			m_citizen.FixedUpdate();
		}
		
		if (m_citizenHome != null)
		{
			m_citizenHome.FixedUpdate();
		}

		if (m_debris != null)
		{
			m_debris.FixedUpdate();
		}

		if(m_cannon != null)
		{
			m_cannon.FixedUpdate();
		}

		if(m_doDamageAoE != null)
		{
			// Area damage ticks only in attack mode; the defender factory below follows the same
			// rule.
			if(attackMode)
			{
				m_doDamageAoE.FixedUpdate();
			}
		}

		if(m_rotatingShooter != null) 
		{
			m_rotatingShooter.FixedUpdate();
		}
		
		if (m_expansion != null)
		{
			m_expansion.FixedUpdate();
		}
		
		if (m_goldMine != null)
		{
			m_goldMine.FixedUpdate();
		}

		if (m_goodyHut != null)
		{
			m_goodyHut.FixedUpdate();
		}

		if(m_goodyCamp != null)
		{
			m_goodyCamp.FixedUpdate();
		}

		if(m_huntable != null)
		{
			m_huntable.FixedUpdate();
		}

		if (m_wonder != null)
		{
			m_wonder.FixedUpdate();
		}

		if (m_trap != null)
		{
			m_trap.FixedUpdate();
		}

		if(m_troop != null)
		{
			m_troop.FixedUpdate();
		}

		if(m_armory != null)
		{
			m_armory.FixedUpdate();
		}

		if(m_harvest != null)
		{
			m_harvest.FixedUpdate();
		}

		if(m_library != null)
		{
			m_library.FixedUpdate();
		}
		
		if(m_road != null)
		{
			m_road.FixedUpdate();
		}

		if(m_wall != null)
		{
			m_wall.FixedUpdate();
		}

		if(m_gate != null)
		{
			m_gate.FixedUpdate();
		}

		if(m_gatherable != null)
		{
			m_gatherable.FixedUpdate();
		}

		if(m_fauna != null)
		{
			m_fauna.FixedUpdate();
		}

		if (m_troopFactory != null)
		{
			m_troopFactory.FixedUpdate();
		}

		if (m_spellFactory != null)
		{
			m_spellFactory.FixedUpdate();
		}

		if(m_defenderFactory != null)
		{
			if(attackMode)
			{
				m_defenderFactory.FixedUpdate();
			}
		}

		if (m_garrisonedDefender != null)
		{
			m_garrisonedDefender.FixedUpdate();
		}

		if(m_nationSelecter != null)
		{
			m_nationSelecter.FixedUpdate();
		}

		if(m_replaceOnBuilt != null)
		{
			m_replaceOnBuilt.FixedUpdate();
		}

		if(m_huntableSpawner != null)
		{
			m_huntableSpawner.FixedUpdate();
		}

		if(m_debrisSpawner != null)
		{
			m_debrisSpawner.FixedUpdate();
		}

		if(m_tollCollector != null)
		{
			m_tollCollector.FixedUpdate();
		}

		if(m_trade != null)
		{
			m_trade.FixedUpdate();
		}

		if(m_emissary != null)
		{
			m_emissary.FixedUpdate();
		}

		if(m_emissaryGuard != null)
		{
			m_emissaryGuard.FixedUpdate();
		}

		if(m_donatedTroopsMarker != null)
		{
			m_donatedTroopsMarker.OnFixedUpdate();
		}

		if(m_mercenaryArmyMarker != null)
		{
			m_mercenaryArmyMarker.OnFixedUpdate();
		}

		if(m_terraCottaArmyMarker != null)
		{
			m_terraCottaArmyMarker.OnFixedUpdate();
		}

		if(m_summonArmyMarker != null)
		{
			m_summonArmyMarker.OnFixedUpdate();
		}

		if(m_spellResearch != null)
		{
			m_spellResearch.FixedUpdate();
		}

		if(m_boost != null)
		{
			m_boost.FixedUpdate();
		}

		if(m_reinforcements != null)
		{
			m_reinforcements.FixedUpdate();
		}

		if(m_ftue != null)
		{
			m_ftue.FixedUpdate();
		}

		if(m_roadUpgrade != null)
		{
			m_roadUpgrade.FixedUpdate();
		}

		if(m_shipment != null)
		{
			m_shipment.FixedUpdate();
		}

		if(m_general != null)
		{
			m_general.FixedUpdate();
		}

		if(m_spellMarker != null)
		{
			m_spellMarker.FixedUpdate();
		}

		if(m_donatedDefenders != null)
		{
			m_donatedDefenders.FixedUpdate();
		}
		
		if(m_townHall != null)
		{
			m_townHall.FixedUpdate();
		}

		if(m_heal != null)
		{
			m_heal.FixedUpdate();
		}

		if(m_damage != null)
		{
			m_damage.FixedUpdate();
		}

		if(m_leagueBoat != null)
		{
			m_leagueBoat.FixedUpdate();
		}

		if(m_mongolGeneral != null)
		{
			m_mongolGeneral.FixedUpdate();
		}

		if(m_vault != null)
		{
			m_vault.FixedUpdate();
		}

		// Text queued by AddBubbleText fires once per fixed step as one combined message and is
		// then cleared. Because this sits after the ShouldFixedUpdate check, messages added while
		// simulation is blocked pile up and appear together once it resumes.
		if(m_fireBubbleText)
		{
			m_fireBubbleText = false;
			BubbleText.Fire(m_bubbleTextMessage, this);
			m_bubbleTextMessage = string.Empty;
		}
	}

	public bool IsHuntableSpawner()
	{
		return m_huntableSpawner != null;
	}

	public void SetStagTime()
	{
		if(m_huntableSpawner != null)
		{
			m_huntableSpawner.SetStagTime();
		}
	}
	
	/// <summary>
	/// Messages are joined with newlines, and each one gets "[-]" appended. Adding "a" then "b"
	/// before the next fixed step yields "a[-]\nb[-]".
	/// </summary>
	public void AddBubbleText(string message)
	{ 
		m_fireBubbleText = true;
		
		if(!string.IsNullOrEmpty(m_bubbleTextMessage))
		{
			m_bubbleTextMessage += "\n";
		}
		
		m_bubbleTextMessage += message + "[-]";
	}

	public bool CanContribute()
	{
		// Only wonders take contributions. Other entities report false, TagEnum.NULL and 0 from
		// these three queries.
		if(m_wonder != null)
		{
			return m_wonder.CanContribute();
		}

		return false;
	}

	public TagEnum GetContributionType()
	{
		if(m_wonder != null)
		{
			return m_wonder.GetContributionType();
		}

		return TagEnum.NULL;
	}

	public int GetContributionAmount()
	{
		if(m_wonder != null)
		{
			return m_wonder.GetContributionAmount();
		}

		return 0;
	}

	public void StartConstruction()
	{
		if(m_wonder != null)
		{
			m_wonder.StartConstruction();
		}
	}

	public void StartChange()
	{
		if(m_wonder != null)
		{
			m_wonder.StartChange();
		}
	}

	public void StartReplace()
	{
		if(m_wonder != null)
		{
			m_wonder.StartReplace();
		}
	}

	public void InstantContributeResources()
	{
		if(m_wonder != null)
		{
			m_wonder.InstantContributeResources();
		}
	}

	public void ContributeResources()
	{
		if(m_wonder != null)
		{
			// Passes false to the wonder's ContributeResources. InstantContributeResources above
			// is the separate instant path.
			m_wonder.ContributeResources(false);
		}
	}

	public void SetContributedResources(int amount)
	{
		if(m_wonder != null)
		{
			m_wonder.SetContributedResources(amount);
		}
	}

	public int GetStageXp()
	{
		if(m_wonder != null)
		{
			return m_wonder.GetStageXp();
		}

		return 0;
	}

	/// <summary>
	/// take_resources and instant default to false and pass straight to the wonder; non-wonders
	/// ignore the call.
	/// </summary>
	public void ReplaceWonder(TagEnum type, bool take_resources = false, bool instant = false)
	{
		if(m_wonder != null)
		{
			m_wonder.ReplaceWonder(type, take_resources, instant);
		}
	}

	public void ProcessWonderPower(WonderHelper.IncomingData id)
	{
		if(m_wonder != null)
		{
			m_wonder.ProcessWonderPower(id);
		}
	}

	public int GetWonderHarvestBonus(TagEnum resourceKey, int amount)
	{
		// Non-wonders add no harvest bonus and return 0 whatever the amount.
		if(m_wonder != null)
		{
			return m_wonder.GetWonderHarvestBonus(resourceKey, amount);
		}

		return 0;
	}

    /// <summary>
    /// Speed-up request state lives on the m_tend component. Without it, the setters do nothing and
    /// the time getter returns 0.
    /// </summary>
    public void SetLastSpeedupRequestTime(double time)
    {
        if (m_tend != null)
        {
            m_tend.SetLastSpeedupRequestTime(time);
        }
    }

    public double GetLastSpeedupRequestTime()
    {
        if (m_tend != null)
        {
            return m_tend.GetLastSpeedupRequestTime();
        }
        return 0;
    }

    /// <summary>
    /// Returns null when there is no m_tend component, not string.Empty as GetShipmentName does.
    /// </summary>
    public string GetCurrentSpeedUpRequest()
    {
        if (m_tend != null)
        {
            return m_tend.GetCurrentSpeedUpRequest();
        }
        return null;
    }

    public void CancelCurrentSpeedUpRequest()
    {
        if (m_tend != null)
        {
            m_tend.CancelCurrentSpeedUpRequest();
        }
    }

    public void SetCurrentSpeedUpRequest(string messageId)
    {
        if (m_tend != null)
        {
            m_tend.SetCurrentSpeedUpRequest(messageId);
        }
    }
	
	public bool HasNextUpgradeLevel()
	{
		if(m_upgrade != null)
		{
			return m_upgrade.HasNextUpgradeLevel();
		}

		return false;
	}

	public bool CanUpgrade()
	{
		if(m_upgrade != null)
		{
			return m_upgrade.CanUpgrade();
		}

		return false;
	}

	/// <summary>
	/// The cached artset is always invalidated; upgrade caches are invalidated only when an upgrade
	/// component exists.
	/// </summary>
	public void InvalidateCaches()
	{
		InvalidateCachedArtset();
		
		if(m_upgrade != null)
		{
			m_upgrade.InvalidateCaches();
		}
	}

	/// <summary>
	/// Entities without an upgrade component report false, as they do from HasNextUpgradeLevel and
	/// CanUpgrade above.
	/// </summary>
	public bool AtMaxUpgrades()
	{
		if(m_upgrade != null)
		{
			return m_upgrade.AtMaxUpgrades();
		}
		
		return false;
	}
}
