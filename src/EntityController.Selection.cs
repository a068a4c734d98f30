/*
 * Routes entity-level events to the optional helper components held in the m_ fields. These events
 * cover finishing a purchase, selection, moving, being killed, saving and loading, citizens,
 * troops, research and trade. Most methods check whether a helper is present and then forward to
 * it; several return a neutral value such as false, null, 0 or TagEnum.NULL when the helper is
 * absent. OnCompletePurchase either hands over a bought resource, collectible or deal, or places
 * the entity in the world. Placement reuses OnMoveComplete, then charges any ramping cost and
 * notifies the rails manager. OnMoveStart and OnMoveComplete are meant to be called as a pair:
 * they toggle InSimulation and share m_reenableOverlay. GetSaveObject and LoadObject exchange one
 * dictionary whose "…Helper" keys must match on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class EntityController : MonoBehaviour
{
    // Logic
    public void OnCompletePurchase(bool fromStash = false, int previouslyAddedThisUpdate = 0, bool savePlayerState = true, int numCoalesced = 0)
    {
        // Only one branch of this chain runs. A purchased resource, collectible or special deal is
        // handed over instead of placing anything; the final else places the entity itself. The
        // ramping-cost step and the rails notification after the chain run for every branch.
        if (m_purchasedResource != null)
        {
            m_purchasedResource.GiveResource();
        }
        else if (m_purchasedCollectible != null)
        {
            m_purchasedCollectible.GiveCollectible();
        }
        else if (m_specialDeal != null)
        {
            m_specialDeal.OnCompletePurchase();
        }
        else
        {
            // we don't want to mess up the quest states
            if (!fromStash)
            {
                // The stat tag is built from the GameObject name, so an object named "farm"
                // increments "purchase_farm". Stash placements skip it, as the comment above says.
                QuestMgr.AddLifetimeStat(Tag.GetTagFromString("purchase_" + name), 1);
            }

            // Health is filled and the entity joins the simulation before any helper starts an
            // upgrade, construction or timer on it.
            FillHealth();
            Main.GetInstance().AddToSimulation(this);
            // Group children are released before the helpers below run.
            ReleaseGroupChildren();

            if (m_upgrade != null)
            {
                // hasRoadUpgrade just mirrors whether an m_roadUpgrade helper is attached.
                bool hasRoadUpgrade = false;
                if (m_roadUpgrade != null)
                {
                    hasRoadUpgrade = true;
                }

                // The second argument is true for every non-road entity and for roads at level 0,
                // so only a road above level 0 passes false. fromStash, previouslyAddedThisUpdate,
                // savePlayerState and numCoalesced are forwarded unchanged; the other flags are
                // literal false.
                m_upgrade.StartUpgrade(fromStash, (!m_tag.HasTag(TagEnum.road) || GetLevel() == 0), previouslyAddedThisUpdate, hasRoadUpgrade, false, savePlayerState, false, numCoalesced);
            }

            if (m_wonder != null)
            {
                m_wonder.StartConstruction();
            }

            if (m_toll != null)
            {
                // Toll helpers record their creation time at the moment of purchase, not at load.
                m_toll.SetCreationTime();
            }

            if (m_multidrop != null)
            {
                m_multidrop.OnCompletePurchase(fromStash);
            }

            if (m_draggablePurchase != null)
            {
                m_draggablePurchase.OnCompletePurchase(fromStash);
            }

            // Placement goes through the same completion path as a move. This plays the place
            // sound, sets InSimulation to true and lets every helper finish. hideRoadCircuit is
            // true here, and savePlayerState becomes saveEntity.
            OnMoveComplete(true, savePlayerState);

            // Move mode is turned off on the display only after the helpers' move completion has
            // run.
            display.SetMoveMode(false);
            display.OnMoveComplete();

            // These scripted triggers fire only while no rail is running, so an active rail is
            // never replaced by them.
            if (!RailsMgr.Instance.IsEnabled())
            {
                // Fires when the tag query reports fewer than one wonder. The entity is unselected
                // before the "wonderbase" rail starts, and the quest window is closed afterwards.
                if (m_tag.HasTag(TagEnum.wonder) && Main.GetInstance().tagQuery.Get(TagEnum.wonder).Count < 1)
                {
                    Unselect();
                    RailsMgr.Instance.Go("wonderbase");

                    // Close the QuestWin if it is open
                    if (WinMgr.GetInstance().questWin.gameObject.activeSelf)
                    {
                        WinMgr.GetInstance().ToggleQuestWin();
                    }
                }

                // Picks the granary rail variant by whether a market is reported. With no market
                // it uses "finish_for_free_granary_1", otherwise "_2". The market block below
                // mirrors this with food_storage.
                if (m_tag.HasTag(TagEnum.food_storage) && Main.GetInstance().tagQuery.Get(TagEnum.food_storage).Count < 1)
                {
                    if (Main.GetInstance().tagQuery.Get(TagEnum.market).Count < 1)
                    {
                        RailsMgr.Instance.Go("finish_for_free_granary_1");
                    }
                    else
                    {
                        RailsMgr.Instance.Go("finish_for_free_granary_2");
                    }

                    // Close the QuestWin if it is open
                    if (WinMgr.GetInstance().questWin.gameObject.activeSelf)
                    {
                        WinMgr.GetInstance().ToggleQuestWin();
                    }
                }

                // Same pattern as the granary block, checking food_storage to choose between the
                // two market rails.
                if (m_tag.HasTag(TagEnum.market) && Main.GetInstance().tagQuery.Get(TagEnum.market).Count < 1)
                {
                    if (Main.GetInstance().tagQuery.Get(TagEnum.food_storage).Count < 1)
                    {
                        RailsMgr.Instance.Go("finish_for_free_market_1");
                    }
                    else
                    {
                        RailsMgr.Instance.Go("finish_for_free_market_2");
                    }

                    // Close the QuestWin if it is open
                    if (WinMgr.GetInstance().questWin.gameObject.activeSelf)
                    {
                        WinMgr.GetInstance().ToggleQuestWin();
                    }
                }
            }
        }

        // Runs after every branch above, including resource, collectible and deal purchases,
        // whenever there is no upgrade helper and the market config marks this entity as having
        // ramping costs.
        if (m_upgrade == null && MarketItemConfig.HasRampingCosts(entityId))
        {
            // Take resources for a building that had a ramping cost (don't take for walls as that gets done elsewhere)
            int numBuildings = Main.GetInstance().tagQuery.Get(entityId).Count;
            DeltaConfig entryToTake = MarketItemConfig.GetRampingCost(entityId, numBuildings + 1);
            // current and max are read before the subtraction and are used only for the analytics
            // spend event.
            int current = pm.GetTotalStat(entryToTake.tag);
            int max = pm.GetTotalMaxStat(entryToTake.tag);

            // Get the name of this entity - used for reporting
            MarketItemConfig mic = MarketItemConfig.GetByName(entityId);
            // With no market config for this entity, the reported spend area falls back to an
            // empty string.
            string spend_area = mic != null ? mic.category : string.Empty;

            Analytics.Platform.SpendEvent("start", "building", spend_area, entryToTake.tag, entryToTake.GetAmount(), Tag.GetStringFromTag(entityId), GetLevel(), 1, current, max, null);

            // The amount is removed through Main's pm after the spend event has been reported.
            Main.GetInstance().pm.SimSubtract(entryToTake.tag, entryToTake.GetAmount());
        }

        // The rails manager hears about every purchase, whichever branch ran.
        RailsMgr.Instance.OnPurchase(entityId);

        // If we just added a fruit tree, update this statistic because this is used for
        // a rails win trigger for the fruit tree FTUE.
        if (entityId == TagEnum.fruit_tree)
        {
            QuestMgr.AddLifetimeStat(TagEnum.place_fruit_tree);
        }
    }

    /// <summary>
    /// The first attached helper in this order decides, so the order matters. An entity with both a
    /// cannon and a building helper answers with the cannon's rule. God mode is only consulted when
    /// none of these helpers is present; without god mode the result is false.
    /// </summary>
    public bool CanBeSelected()
    {
        if (m_cannon != null)
        {
            return m_cannon.CanBeSelected();
        }

        if (m_doDamageAoE != null)
        {
            return m_doDamageAoE.CanBeSelected();
        }

        if (m_citizen != null)
        {
            return m_citizen.CanBeSelected();
        }

        if (m_goldMine != null)
        {
            return m_goldMine.CanBeSelected();
        }

        if (m_goodyHut != null)
        {
            return m_goodyHut.CanBeSelected();
        }

        if (m_trap != null)
        {
            return m_trap.CanBeSelected();
        }

        if (m_troop != null)
        {
            return m_troop.CanBeSelected();
        }

        if (m_troopCamp != null)
        {
            // Troop camps answer through the static TroopCampHelper.CanBeSelected, not through the
            // m_troopCamp instance.
            return TroopCampHelper.CanBeSelected();
        }

        if (m_gatherable != null)
        {
            return m_gatherable.CanBeSelected();
        }

        if (m_huntable != null)
        {
            return m_huntable.CanBeSelected();
        }

        if (m_building != null)
        {
            return m_building.CanBeSelected();
        }

        // Expansion, boost, debris, goody camp, heal and replace-on-built entities are always
        // selectable once reached in this order.
        if (m_expansion != null)
        {
            return true;
        }

        if (m_boost != null)
        {
            return true;
        }

        if (m_gravestone != null)
        {
            return m_gravestone.CanBeSelected();
        }

        if (m_debris != null)
        {
            return true;
        }

        if (m_goodyCamp != null)
        {
            return true;
        }

        if (m_allianceGate != null)
        {
            // An alliance gate can be selected only if no rail runs or the running rail is
            // "alliance_gate", the game is not in map editor mode, and STAT_FTUE_INITIAL_FINISHED
            // is above zero.
            return (!RailsMgr.Instance.IsEnabled() || RailsMgr.Instance.RailId == "alliance_gate") && !GlobalVars.inMapEditorMode &&
                pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0;
        }

        if (m_heal != null)
        {
            return true;
        }

        if (m_replaceOnBuilt != null)
        {
            return true;
        }

        if (m_leagueDock != null)
        {
            // League docks can be selected anywhere except in map editor mode.
            return (!GlobalVars.inMapEditorMode);
        }

        if (Main.godMode)
        {
            return true;
        }

        return false;
    }

    // Citizen
    public void CancelConversation()
    {
        if (m_citizen != null)
        {
            m_citizen.CancelConversation();
        }
    }

    public void InConversation(bool yesNo)
    {
        if (m_citizen != null)
        {
            // Writes the flag straight onto the citizen helper; on non-citizens the call does
            // nothing.
            m_citizen.isInConversation = yesNo;
        }
    }

    public bool IsInConversation()
    {
        if (m_citizen != null)
        {
            // Non-citizens always report false.
            return m_citizen.isInConversation;
        }
        return false;
    }

    public void StartCitizenJob(EntityController target)
    {
        if (m_citizen != null)
        {
            m_citizen.StartCitizenJob(target);
        }
    }

    public void StopCitizenJob(EntityController target)
    {
        if (m_citizen != null)
        {
            m_citizen.StopCitizenJob(target);
        }
    }

    public void ContinueCitizenJob(EntityController target)
    {
        if (m_citizen != null)
        {
            m_citizen.ContinueCitizenJob(target);
        }
    }

    public void SetCitizenHome(EntityController home)
    {
        if (m_citizen != null)
        {
            m_citizen.home = home;
        }
    }

    public EntityController GetCitizenHome()
    {
        if (m_citizen != null)
        {
            return m_citizen.home;
        }
        // Entities without a citizen helper have no home and return null.
        return null;
    }

    public void RemoveCitizen(EntityController citizen)
    {
        if (m_citizenHome != null)
        {
            m_citizenHome.RemoveCitizen(citizen);
        }
    }

    public void AddCitizen(EntityController citizen)
    {
        if (m_citizenHome != null)
        {
            m_citizenHome.AddCitizen(citizen);
        }
    }

    public void AcceptCitizenTransfer(List<EntityController> citizens)
    {
        // Forwards without checking m_citizenHome, so it must only be called on an entity that has
        // one. TransferCitizens calls it on the new home.
        m_citizenHome.AcceptCitizenTransfer(citizens);
    }

    public void TransferCitizens(EntityController newHome)
    {
        if (m_citizenHome != null)
        {
            // The old home supplies its list through GetCitizensForTransfer, and the new home
            // takes it via AcceptCitizenTransfer.
            newHome.AcceptCitizenTransfer(m_citizenHome.GetCitizensForTransfer());
        }
    }

    public void WaitWhileJobTargetMoving()
    {
        if (m_citizen != null)
        {
            m_citizen.WaitWhileJobTargetMoving();
        }
    }

    public void RushToMovedJobTarget()
    {
        if (m_citizen != null)
        {
            m_citizen.RushToMovedJobTarget();
        }
    }

    // CitizenHome
    public void ReplaceWith(TagEnum replacementName)
    {
        // The replacement is created from config with Main's pm before this entity is touched.
        EntityController replacement = GameObjectFactory.CreateEntityByConfig(replacementName, Main.GetInstance().pm);

        if (m_citizenHome != null)
        {
            // Citizens are moved while this entity still exists, so its home helper can still hand
            // them over.
            TransferCitizens(replacement);
        }

        // The replacement joins the simulation before this entity is deleted and removed from it.
        Main.GetInstance().AddToSimulation(replacement);
        Main.GetInstance().DeleteGameObject(this);
        Main.GetInstance().RemoveFromSimulation(this);

        // The player state is saved after the swap. Only then is the replacement's position marked
        // for persistence and the replacement inserted.
        Main.GetInstance().SavePlayerState();
        replacement.isobody.MarkPositionSafeForPersistence();
        Main.GetInstance().InsertEntity(replacement);
    }

    // TownHall
    public void CheckTownHallConnections(bool showMessages)
    {
        if (m_townHall != null)
        {
            m_townHall.CheckTownHallConnections(showMessages);
        }
    }

    public void CheckAndApplyWonderRoadBonus(EntityController wonder)
    {
        if (m_townHall != null)
        {
            m_townHall.CheckAndApplyWonderRoadBonus(wonder);
        }
    }

    // StartTalking
    public void StartTalking()
    {
        if (m_citizen != null)
        {
            m_citizen.StartTalking();
        }
    }

    public void RequestConversation(EntityController source, float talkTime)
    {
        if (m_citizen != null)
        {
            m_citizen.RequestConversation(source, talkTime);
        }
    }

    // Selected
    public List<InfoBarData> GetInfoBarDataList()
    {
        // These three selection queries forward without a null check, so the entity needs an
        // m_selectedInfo helper to use them.
        return m_selectedInfo.GetInfoBarDataList();
    }

    public List<InfoBarData> GetNextLevelDataList()
    {
        return m_selectedInfo.GetNextLevelDataList();
    }

    public bool IsSelected()
    {
        return m_selectedInfo.IsSelected();
    }

    public int GetFootprintSize()
    {
        // The footprint is the x extent of the isobody box, truncated to int; a width of 2.9 gives
        // 2.
        return (int)isobody.box.x;
    }

    public bool IsMovable()
    {
        return Tag.HasTag(this, TagEnum.moveable);
    }

    public void Select(bool reselect = false)
    {
        // With reselect true, the selected-info panel and the league dock's own Select are
        // skipped, but every helper Select below still runs.
        if (!reselect)
        {
            if (m_leagueDock != null)
            {                
                if (LeagueMgr.instance.IsInLeague())
                {
                    // The value is GlobalVars.LeagueBoatSpawnTime minus the remaining spawn time,
                    // for example 3600 − 1200 = 2400. The info panel is selected only while this
                    // is positive and the player is in a league. The dock's own Select runs in
                    // either case.
                    double remainingTraitorsBoatCount = GlobalVars.LeagueBoatSpawnTime - LeagueMgr.instance.RemainingBoatSpawnTime();
                    if (remainingTraitorsBoatCount > 0)
                    {
                        m_selectedInfo.Select();
                    }                    
                }
                m_leagueDock.Select();
            }
            else
            {
                m_selectedInfo.Select();
            }
        }

        // This one-shot flag is cleared before use, so the HUD refresh and the "map_editor" rail
        // happen once. The rail starts only when no rail id is set, and league docks never take
        // this path.
        if (m_leagueDock == null && m_scheduleMapEditorFTUE)
        {
            m_scheduleMapEditorFTUE = false;
            var hudWin = WinMgr.GetInstance().hudWin;
            hudWin.UpdateButtons();

            if (RailsMgr.Instance.RailId == null)
            {
                RailsMgr.Instance.Go("map_editor");
            }
        }

        if (m_citizen != null)
        {
            m_citizen.Select();
        }

        if (m_cannon != null)
        {
            m_cannon.Select();
        }

        // The defender factory is selected only when there is no cannon helper, so a cannon
        // handles selection for entities that have both. Unselect keeps the same rule.
        if (m_defenderFactory != null && m_cannon == null)
        {
            m_defenderFactory.Select();
        }

        if (m_doDamageAoE != null)
        {
            m_doDamageAoE.Select();
        }

        if (m_goldMine != null)
        {
            m_goldMine.Select();
        }

        if (m_goodyHut != null)
        {
            m_goodyHut.Select();
        }

        if (m_trap != null)
        {
            m_trap.Select();
        }

        if (m_troop != null)
        {
            m_troop.Select();
        }

        if (m_troopCamp != null)
        {
            m_troopCamp.Select();
        }

        if (m_gatherable != null)
        {
            m_gatherable.Select();
        }

        if (m_fauna != null)
        {
            m_fauna.Select();
        }

        if (m_road != null)
        {
            m_road.Select();
        }

        if (m_multidrop != null)
        {
            m_multidrop.Select();
        }

        if (m_expansionDisplay != null)
        {
            m_expansionDisplay.Select();
        }

        if (m_boost != null)
        {
            m_boost.Select();
        }

        if (m_wonder != null)
        {
            m_wonder.Select();
        }

        if (m_gravestone != null)
        {
            m_gravestone.Select();
        }

        if (m_heal != null)
        {
            m_heal.Select();
        }

        if (m_allianceGate != null)
        {
            m_allianceGate.Select();
        }

        // The overlay's worker display is switched on only when its progress bar has workers.
        // Unselect switches it off under the same test.
        if (m_overlay.ProgressBarHasWorkers())
        {
            m_overlay.ToggleWorkers(true);
        }
    }

    public void DoWave()
    {
        if (m_citizen != null)
        {
            m_citizen.DoWave();
        }
    }

    public void Unselect(bool reselect = false)
    {
        // This does not fully mirror Select. It adds m_expandSelection and m_leagueDock, and does
        // not call citizen, troop camp, multidrop, gravestone or alliance gate helpers. A helper
        // added to Select needs its own line here if it must unselect.
        if (!reselect)
        {
            m_selectedInfo.Unselect();
        }

        if (m_cannon != null)
        {
            m_cannon.Unselect();
        }

        if (m_defenderFactory != null && m_cannon == null)
        {
            m_defenderFactory.Unselect();
        }

        if (m_doDamageAoE != null)
        {
            m_doDamageAoE.Unselect();
        }

        if (m_goldMine != null)
        {
            m_goldMine.Unselect();
        }

        if (m_goodyHut != null)
        {
            m_goodyHut.Unselect();
        }

        if (m_trap != null)
        {
            m_trap.Unselect();
        }

        if (m_troop != null)
        {
            m_troop.Unselect();
        }

        if (m_gatherable != null)
        {
            m_gatherable.Unselect();
        }

        if (m_fauna != null)
        {
            m_fauna.Unselect();
        }

        if (m_road != null)
        {
            m_road.Unselect();
        }

        if (m_expandSelection != null)
        {
            m_expandSelection.Unselect();
        }

        if (m_expansionDisplay != null)
        {
            m_expansionDisplay.Unselect();
        }

        if (m_boost != null)
        {
            m_boost.Unselect();
        }

        if (m_wonder != null)
        {
            m_wonder.Unselect();
        }

        if (m_heal != null)
        {
            m_heal.Unselect();
        }

        if (m_leagueDock != null)
        {
            m_leagueDock.Unselect();
        }

        if (m_overlay.ProgressBarHasWorkers())
        {
            m_overlay.ToggleWorkers(false);
        }
    }

    // Road
    public bool IsOccupied()
    {
        if (m_road != null)
        {
            // Only road helpers track occupancy; all other entities report false and ignore
            // SetOccupied.
            return m_road.IsOccupied();
        }

        return false;
    }

    public void SetOccupied(bool occupied)
    {
        if (m_road != null)
        {
            m_road.SetOccupied(occupied);
        }
    }

    // AttackMode
    public bool IsInAttackMode()
    {
        return attackMode;
    }

    public float GetAttackRadius()
    {
        if (m_troop != null)
        {
            // Only troops have an attack radius; other entities return 0.
            return m_troop.attackRadius;
        }

        return 0f;
    }

    public TagEnum GetPreferredTarget()
    {
        if (m_troop != null)
        {
            // Non-troops have no preferred target and return TagEnum.NULL.
            return m_troop.GetPreferredTarget();
        }

        return TagEnum.NULL;
    }

    // DraggablePlacement
    public void ExitDraggablePlacementMode()
    {
        if (m_draggablePlacement != null)
        {
            m_draggablePlacement.ExitDraggablePlacementMode();
        }
    }

    public void InitDraggablePlacementMode(
        int numDraggables,
        Action<DraggablePlacementHelper> OnOkClick,
        Action<DraggablePlacementHelper> OnCancelClick)
    {
        if (m_draggablePlacement != null)
        {
            // Does nothing unless the entity has a draggable placement helper. The OK and cancel
            // callbacks are handed to it along with numDraggables.
            m_draggablePlacement.Init(numDraggables, OnOkClick, OnCancelClick);
        }
    }

    // Moving
    public void OnMoving(Vector3 endPosition)
    {
        // The display follows the drag first. The draggable placement helper only receives the
        // position while IsEnabled reports true, and the group helper is told without a position.
        display.OnMoving(endPosition);
        if (m_expandSelection != null)
        {
            m_expandSelection.OnMoving(endPosition);
        }
        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.OnMoving(endPosition);
        }
        if (m_draggablePlacement != null && m_draggablePlacement.IsEnabled())
        {
            m_draggablePlacement.OnMoving(endPosition);
        }
        if (m_group != null)
        {
            m_group.OnMoving();
        }
    }

    public void OnMoveStart(bool showRoadCircuit = true)
    {
        // The entity leaves the simulation for the duration of the move; OnMoveComplete puts it
        // back.
        this.InSimulation = false;
        ActionWinController.GetInstance().SetOnMove(true);

        // m_reenableOverlay records that the overlay was visible, so OnMoveComplete shows it again
        // only in that case.
        if (m_overlay.gameObject.activeSelf)
        {
            m_reenableOverlay = true;
            m_overlay.HideForMovement();
        }

        if (m_expandSelection != null)
        {
            m_expandSelection.OnMoveStart();
        }

        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.OnMoveStart();
        }

        if (m_road != null)
        {
            m_road.OnMoveStart(showRoadCircuit);
        }
        if (m_wall != null)
        {
            m_wall.OnMoveStart();
        }
        if (m_gate != null)
        {
            m_gate.OnMoveStart();
        }
        // The generic building helper is used only when no road, wall or gate helper is attached;
        // those take over the move handling. OnMoveComplete applies the same rule.
        if (m_building != null && m_road == null && m_wall == null && m_gate == null)
        {
            m_building.OnMoveStart();
        }

        if (m_gatherable != null)
        {
            m_gatherable.OnMoveStart();
        }

        if (m_group != null)
        {
            m_group.OnMoveStart();
        }

        if (m_garrisonedDefender != null)
        {
            m_garrisonedDefender.OnMoveStart();
        }
    }

    public void OnMoveComplete(bool hideRoadCircuit = true, bool saveEntity = true, bool showMessages = true)
    {
        // The placement sound plays on every completion, including purchases completed through
        // OnCompletePurchase.
        AudioMgr.Play(TagEnum.building, AudioClipAction.Place);

        this.InSimulation = true;
        ActionWinController.GetInstance().SetOnMove(false);

        if (m_reenableOverlay)
        {
            m_reenableOverlay = false;
            m_overlay.ShowForMovement();
        }

        // The isobody and display finish before any helper, so helpers see the final position.
        isobody.OnMoveComplete();
        display.OnMoveComplete();

        if (m_multidrop != null)
        {
            m_multidrop.OnMoveComplete();
        }

        if (m_road != null)
        {
            // Roads take all three flags. Walls, gates and the other helpers below take only
            // saveEntity, or nothing at all.
            m_road.OnMoveComplete(hideRoadCircuit, saveEntity, showMessages);
        }
        if (m_wall != null)
        {
            m_wall.OnMoveComplete(saveEntity);
        }
        if (m_gate != null)
        {
            m_gate.OnMoveComplete(saveEntity);
        }
        if (m_group != null)
        {
            m_group.OnMoveComplete();
        }

        if (m_building != null && m_road == null && m_wall == null && m_gate == null)
        {
            m_building.OnMoveComplete(saveEntity, showMessages);
        }
        if (m_garrisonedDefender != null)
        {
            m_garrisonedDefender.OnMoveComplete();
        }
        if (m_troopCamp != null)
        {
            // Troop camps re-form their troops with the MOVE formation method after a move.
            m_troopCamp.OnMoveComplete(TroopCampHelper.MethodToFormation.MOVE);
        }
        if (m_expandSelection != null)
        {
            m_expandSelection.OnMoveComplete(saveEntity);
        }
        if (m_caravan != null)
        {
            m_caravan.OnMoveComplete();
        }
        if (m_gatherable != null)
        {
            m_gatherable.OnMoveComplete(saveEntity);
        }
        if (m_goodyHut != null)
        {
            m_goodyHut.OnMoveComplete(saveEntity);
        }
        if (m_goldMine != null)
        {
            m_goldMine.OnMoveComplete(saveEntity);
        }
        if (m_boost != null)
        {
            m_boost.OnMoveComplete(saveEntity);
        }
        if (m_wonder != null)
        {
            m_wonder.OnMoveComplete(saveEntity);
        }
    }

    /// <summary>
    /// Forwards the kill to each attached helper among wall, gate, fauna, health bar, garrisoned
    /// defender and rotating shooter.
    /// </summary>
    public void OnKilled()
    {
        if (m_wall != null)
        {
            m_wall.OnKilled();
        }
        if (m_gate != null)
        {
            m_gate.OnKilled();
        }
        if (m_fauna != null)
        {
            m_fauna.OnKilled();
        }
        if (m_healthBar != null)
        {
            m_healthBar.OnKilled();
        }
        if (m_garrisonedDefender != null)
        {
            m_garrisonedDefender.OnKilled();
        }
        if (m_rotatingShooter != null)
        {
            m_rotatingShooter.OnKilled();
        }
    }

    // Tileset
    public void SetTileset(string tileset)
    {
        if (m_tileset != null)
        {
            // Entities without a tileset helper ignore the request.
            m_tileset.SetTileset(tileset);
        }
    }

    // IPersistableObject Implementation
    public object GetSaveObject()
    {
        // Each attached helper adds one entry under its "…Helper" key, so absent helpers leave no
        // key. LoadObject depends on these key names.
        Dictionary<string, object> ret = new Dictionary<string, object>();

        if (m_townHall != null)
            ret["townhallHelper"] = m_townHall.GetSaveObject();

        if (m_tileset != null)
            ret["tilesetHelper"] = m_tileset.GetSaveObject();

        if (m_upgrade != null)
            ret["upgradeHelper"] = m_upgrade.GetSaveObject();

        if (m_nationSelecter != null)
            ret["nationSelecterHelper"] = m_nationSelecter.GetSaveObject();

        if (m_debris != null)
            ret["debrisHelper"] = m_debris.GetSaveObject();

        if (m_expansion != null)
            ret["expansionHelper"] = m_expansion.GetSaveObject();

        if (m_goldMine != null)
            ret["goldMineHelper"] = m_goldMine.GetSaveObject();

        if (m_goodyHut != null)
            ret["goodyHutHelper"] = m_goodyHut.GetSaveObject();

        if (m_goodyCamp != null)
            ret["goodyCampHelper"] = m_goodyCamp.GetSaveObject();

        if (m_huntable != null)
            ret["huntableHelper"] = m_huntable.GetSaveObject();

        if (m_armory != null)
            ret["armoryHelper"] = m_armory.GetSaveObject();

        if (m_harvest != null)
            ret["harvestHelper"] = m_harvest.GetSaveObject();

        if (m_library != null)
            ret["libraryHelper"] = m_library.GetSaveObject();

        if (m_troopFactory != null)
            ret["troopFactoryHelper"] = m_troopFactory.GetSaveObject();

        if (m_spellFactory != null)
            ret["spellFactoryHelper"] = m_spellFactory.GetSaveObject();

        if (m_gatherable != null)
            ret["gatherableHelper"] = m_gatherable.GetSaveObject();

        if (m_troopContainer != null)
            ret["troopContainerHelper"] = m_troopContainer.GetSaveObject();

        if (m_replaceOnBuilt != null)
            ret["replaceOnBuiltHelper"] = m_replaceOnBuilt.GetSaveObject();

        if (m_huntableSpawner != null)
            ret["huntableSpawnerHelper"] = m_huntableSpawner.GetSaveObject();

        if (m_debrisSpawner != null)
            ret["debrisSpawnerHelper"] = m_debrisSpawner.GetSaveObject();

        if (m_wonder != null)
            ret["wonderHelper"] = m_wonder.GetSaveObject();

        if (m_trade != null)
            ret["tradeHelper"] = m_trade.GetSaveObject();

        if (m_emissary != null)
            ret["emissaryHelper"] = m_emissary.GetSaveObject();
        
        if (m_spellResearch != null)
            ret["spellResearchHelper"] = m_spellResearch.GetSaveObject();

        if (m_trap != null)
            ret["trapHelper"] = m_trap.GetSaveObject();

        if (m_tend != null)
            ret["tendHelper"] = m_tend.GetSaveObject();

        if (m_boost != null)
            ret["boostHelper"] = m_boost.GetSaveObject();

        if (m_ftue != null)
            ret["ftueHelper"] = m_ftue.GetSaveObject();

        if (m_vault != null)
            ret["vaultHelper"] = m_vault.GetSaveObject();

        if (m_general != null)
            ret["generalHelper"] = m_general.GetSaveObject();

        if (m_leagueBoat != null)
            ret["leagueBoatHelper"] = m_leagueBoat.GetSaveObject();

        if (m_mongolGeneral != null)
            ret["mongolGeneralHelper"] = m_mongolGeneral.GetSaveObject();

        // Live health is copied into m_stats before serializing, truncated to int, so 57.8 is
        // saved as 57.
        m_stats.Set(TagEnum.HEALTH, (int)GetHealth());
        ret["statsHelper"] = m_stats.GetSaveObject();

        // uniqueId is stored as a number; LoadObject also accepts an older string form.
        ret["uniqueId"] = uniqueId;

        return ret;
    }

    public void LoadObject(object obj)
    {
        // Anything that is not a string-keyed dictionary gives null here.
        Dictionary<string, object> dict = obj as Dictionary<string, object>;

        if (dict.ContainsKey("uniqueId"))
        {
            // A string id is reduced by removing "counter" and "unique_id_", so "unique_id_42"
            // becomes "42" and parses to 42. If parsing fails the error is logged and uniqueId
            // keeps its current value.
            if (dict["uniqueId"] is string)
            {
                string uniqueIDString = dict["uniqueId"] as string;
                DBG.Log("This map needs to be resaved, has legacy unique id references");

                uniqueIDString = uniqueIDString.Replace("counter", string.Empty);
                uniqueIDString = uniqueIDString.Replace("unique_id_", string.Empty);

                try
                {
                    uniqueId = int.Parse(uniqueIDString);
                }
                catch (Exception e)
                {
                    DBG.Log("Error parsing legacy unique id: " + e.ToString());
                }
            }
            else
            {
                // The unboxing cast requires the stored value to be a boxed int.
                uniqueId = (int)dict["uniqueId"];
            }
        }

        // Registration happens after uniqueId is restored, so pm registers the loaded id.
        pm.RegisterObject(this);

        if (dict.ContainsKey("statsHelper"))
        {
            Dictionary<string, object> stats = dict["statsHelper"] as Dictionary<string, object>;

            // An empty stats dictionary is skipped, leaving current and max stats at their
            // existing values. Both are read from the same statsHelper entry.
            if (stats.Count > 0)
            {
                m_stats.LoadObject(dict["statsHelper"]);
                m_maxStats.LoadObject_MaxStats(dict["statsHelper"]);
            }
        }

        // Many loads check only for the key and rely on it being written only when the helper
        // existed at save time. A few also check that the helper is present.
        if (dict.ContainsKey("upgradeHelper"))
            m_upgrade.LoadObject(dict["upgradeHelper"]);

        if (dict.ContainsKey("nationSelecterHelper"))
            m_nationSelecter.LoadObject(dict["nationSelecterHelper"]);

        if (dict.ContainsKey("debrisHelper"))
            m_debris.LoadObject(dict["debrisHelper"]);

        if (dict.ContainsKey("expansionHelper"))
            m_expansion.LoadObject(dict["expansionHelper"]);

        if (m_goldMine != null && dict.ContainsKey("goldMineHelper"))
            m_goldMine.LoadObject(dict["goldMineHelper"]);

        if (dict.ContainsKey("goodyHutHelper"))
            m_goodyHut.LoadObject(dict["goodyHutHelper"]);

        if (dict.ContainsKey("goodyCampHelper"))
            m_goodyCamp.LoadObject(dict["goodyCampHelper"]);

        if (dict.ContainsKey("huntableHelper"))
            m_huntable.LoadObject(dict["huntableHelper"]);

        if (m_armory != null && dict.ContainsKey("armoryHelper"))
            m_armory.LoadObject(dict["armoryHelper"]);

        if (m_harvest != null && dict.ContainsKey("harvestHelper"))
            m_harvest.LoadObject(dict["harvestHelper"]);

        if (dict.ContainsKey("libraryHelper"))
            m_library.LoadObject(dict["libraryHelper"]);

        if (dict.ContainsKey("troopContainerHelper"))
            m_troopContainer.LoadObject(dict["troopContainerHelper"]);

        if (dict.ContainsKey("troopFactoryHelper"))
            m_troopFactory.LoadObject(dict["troopFactoryHelper"]);

        if (dict.ContainsKey("gatherableHelper"))
            m_gatherable.LoadObject(dict["gatherableHelper"]);

        if (dict.ContainsKey("replaceOnBuiltHelper"))
            m_replaceOnBuilt.LoadObject(dict["replaceOnBuiltHelper"]);

        if (dict.ContainsKey("huntableSpawnerHelper"))
            m_huntableSpawner.LoadObject(dict["huntableSpawnerHelper"]);

        if (dict.ContainsKey("debrisSpawnerHelper"))
            m_debrisSpawner.LoadObject(dict["debrisSpawnerHelper"]);

        if (dict.ContainsKey("wonderHelper"))
            m_wonder.LoadObject(dict["wonderHelper"]);

        if (dict.ContainsKey("tilesetHelper"))
            m_tileset.LoadObject(dict["tilesetHelper"]);

        if (dict.ContainsKey("tradeHelper") && m_trade != null)
            m_trade.LoadObject(dict["tradeHelper"]);

        if (dict.ContainsKey("emissaryHelper"))
            m_emissary.LoadObject(dict["emissaryHelper"]);

        if (m_spellResearch != null && dict.ContainsKey("spellResearchHelper"))
            m_spellResearch.LoadObject(dict["spellResearchHelper"]);

        if (dict.ContainsKey("trapHelper"))
            m_trap.LoadObject(dict["trapHelper"]);

        if (dict.ContainsKey("tendHelper"))
            m_tend.LoadObject(dict["tendHelper"]);

        if (dict.ContainsKey("boostHelper"))
            m_boost.LoadObject(dict["boostHelper"]);

        if (m_spellFactory != null && dict.ContainsKey("spellFactoryHelper"))
            m_spellFactory.LoadObject(dict["spellFactoryHelper"]);

        if (m_ftue != null && dict.ContainsKey("ftueHelper"))
            m_ftue.LoadObject(dict["ftueHelper"]);

        if (dict.ContainsKey("vaultHelper"))
            m_vault.LoadObject(dict["vaultHelper"]);

        if (dict.ContainsKey("generalHelper"))
            m_general.LoadObject(dict["generalHelper"]);

        // The town hall loads near the end, although it is saved first; loading follows its own
        // order.
        if (dict.ContainsKey("townhallHelper"))
            m_townHall.LoadObject(dict["townhallHelper"]);

        if (m_leagueBoat != null && dict.ContainsKey("leagueBoatHelper"))
            m_leagueBoat.LoadObject(dict["leagueBoatHelper"]);

        if (dict.ContainsKey("mongolGeneralHelper"))
            m_mongolGeneral.LoadObject(dict["mongolGeneralHelper"]);
    }

    // Huntable
    public bool EveryoneReadyToAttack()
    {
        if (m_huntable != null)
        {
            return m_huntable.EveryoneReadyToAttack();
        }

        return false;
    }

    public void Die()
    {
        if (m_huntable != null)
        {
            m_huntable.Die();
        }
    }

    public void Flee()
    {
        if (m_fauna != null)
        {
            m_fauna.Flee();
        }
    }

    public List<TagEnum> GetTroopTypes()
    {
        // A castle with an armory skips the armory and falls back to the troop factory, or null if
        // it has none.
        if (m_armory != null
            && !GetTagComponent().HasTag(TagEnum.castle) // Special-cased
            )
        {
            return m_armory.GetTroopTypes();
        }
        else if (m_troopFactory != null)
        {
            return m_troopFactory.GetTroopTypes();
        }

        return null;
    }

    public List<TagEnum> GetSpellTypes()
    {
        // The spell factory takes precedence over the armory; null when neither exists.
        if (m_spellFactory != null)
        {
            return m_spellFactory.GetSpellTypes();
        }
        else if (m_armory != null)
        {
            return m_armory.GetSpellTypes();
        }

        return null;
    }

    public List<TagEnum> GetGeneralTypes()
    {
        if (m_armory != null)
        {
            return m_armory.GetGeneralTypes();
        }

        return null;
    }

    // Library
    public bool IsResearching()
    {
        // The first helper found among armory, library and spell research answers, checked in that
        // order.
        if (m_armory != null)
        {
            return m_armory.IsResearching();
        }
        else if (m_library != null)
        {
            return m_library.IsResearching();
        }
        else if (m_spellResearch != null)
        {
            return m_spellResearch.IsResearching();
        }

        return false;
    }

    // SpellResearch
    public int GetResearchBuyThroughCost()
    {
        if (m_spellResearch != null)
        {
            return m_spellResearch.GetResearchBuyThroughCost();
        }
        
        // Without a spell research helper the buy-through cost is 0 and buy-through is not
        // allowed.
        return 0;
    }

    public bool CanResearchBuyThrough()
    {
        if (m_spellResearch != null)
        {
            return m_spellResearch.CanResearchBuyThrough();
        }

        return false;
    }

    public void DoResearchBuyThrough()
    {
        if (m_spellResearch != null)
        {
            m_spellResearch.DoResearchBuyThrough();
        }
    }

    public TagEnum GetSpellBeingResearched()
    {
        if (m_spellResearch != null)
        {
            return m_spellResearch.GetSpellBeingResearched();
        }

        return TagEnum.NULL;
    }

    // Trade
    public void StartRecipeDelivery(string recipeName)
    {
        // Both trade and shipment helpers can run for the same call; the shipment helper is not
        // given the recipe name.
        if (m_trade != null)
        {
            m_trade.StartRecipeDelivery(recipeName);
        }
        if (m_shipment != null)
        {
            m_shipment.StartRecipeDelivery();
        }
    }

    public void DeliverFreeMercenary(string recipeName)
    {
        if (m_trade != null)
        {
            m_trade.DeliverFreeMercenary(recipeName);
        }
    }

    public bool CanCreateRecipe(string recipeName)
    {
        if (m_trade != null)
        {
            return m_trade.CanCreateRecipe(recipeName);
        }

        return false;
    }

    public bool RecipeComponentCheck(string recipeName)
    {
        // The trade helper wins when present; the shipment helper is asked only when there is no
        // trade helper. GetMissingComponents uses the same order.
        if (m_trade != null)
        {
            return m_trade.RecipeComponentCheck(recipeName);
        }

        if (m_shipment != null)
        {
            return m_shipment.RecipeComponentCheck(recipeName);
        }

        return false;
    }

    public Dictionary<TagEnum, int> GetMissingComponents(string recipe)
    {
        if (m_trade != null)
        {
            return m_trade.GetMissingComponents(recipe);
        }

        if (m_shipment != null)
        {
            return m_shipment.GetMissingComponents(recipe);
        }

        // null means neither a trade nor a shipment helper is attached.
        return null;
    }

    public bool MercenaryCapCheck(string recipeName)
    {
        if (m_trade != null)
        {
            // Without a trade helper, every recipe check here and below reports false.
            return m_trade.MercenaryCapCheck(recipeName);
        }

        return false;
    }

    public bool MaxLevelCheck(string recipeName)
    {
        if (m_trade != null)
        {
            return m_trade.MaxLevelCheck(recipeName);
        }

        return false;
    }

    public bool MinLevelCheck(string recipeName)
    {
        if (m_trade != null)
        {
            return m_trade.MinLevelCheck(recipeName);
        }

        return false;
    }

    /// <summary>
    /// Show bonus entity through EmissaryPlacedWin pop-up from recipe deliver
    /// Mainly for Mercenary bonus entity deliver   
    /// </summary>
    public void ShowMercInfo()
    {
        if (m_goodyCamp != null)
        {
            // Only goody camps respond; other entities ignore the call.
            m_goodyCamp.ShowMercInfo();
        }
    }

    public bool BoostCountCheck(string recipeName)
    {
        if (m_trade != null)
        {
            return m_trade.BoostCountCheck(recipeName);
        }

        return false;
    }
}
