/*
 * Runs a map-editing mode in which movable entities are picked up into a grid of slots and put
 * back on the world one at a time or by dragging. StartMapEditorMode snapshots every simulated
 * entity's position, clears the slots and hides units and overlays. Picking an entity up, through
 * erase-mode clicks, remove-all or a resumed session, takes it out of the world, hides it and
 * groups it into the first slot whose IsEntityMatch accepts it. Clicking a slot takes its first
 * entity out for placement, and the public OnValidPlacement and OnInvalidPlacement callbacks
 * either finalize it or return it to a slot. Save is allowed only when nothing is left to place,
 * while Cancel restores the snapshot.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class MapEditorWinController : MonoBehaviour{
	public UILabel title;
	public UIGrid editorSlotContainer;
	public GameObject editorSlot;
	public GameObject closeButton;
	public UIScrollView scrollView;
	public UITweener checkTween;
	public UILabel saveLabel;
	public UILabel eraseButtonLabel;
	public UILabel pickUpAll;

	/// <summary>
	/// One slot per group of matching entities, in creation order; Reset destroys their game
	/// objects.
	/// </summary>
	private List<MapEditorSlotController> m_slotControllers;
	/// <summary>
	/// Gets the position of each entity as it is picked up, one entry per pickup; Reset clears it.
	/// </summary>
	private List<Vector3> m_objectOriginalLocations;
	/// <summary>
	/// Entities picked up but not yet placed. The save button stays disabled and OnSaveClick
	/// refuses to save while this is non-empty.
	/// </summary>
	private HashSet<EntityController> m_objectsLeftToPlace;
	/// <summary>
	/// Entities whose placement was finalized; on save each is passed to UpdateEntity, and walls or
	/// roads among them are redrawn when a neighbour moves.
	/// </summary>
	private HashSet<EntityController> m_thingsThatWereMoved;
	/// <summary>
	/// Set by any pickup, move or placement; decides whether closing asks for confirmation before
	/// discarding.
	/// </summary>
	private bool m_hasModfifiedMap;

	private Dictionary<TagEnum,Dictionary<int,List<EntityController>>> m_draggablesByType;
	private List<EntityController> m_draggables;


	/// <summary>
	/// Filled by StartMapEditorMode before anything moves; Cancel iterates it, so
	/// StartMapEditorMode must have run before Cancel.
	/// </summary>
	private Dictionary<EntityController, Vector3> m_initialPositions;

	/// <summary>
	/// Last entity reported by OnObjectMove, cleared on valid placement; GetSaveObject treats it as
	/// still unplaced.
	/// </summary>
	private EntityController m_objectBeingMoved;
	private bool m_objectBeingMovedInValidLocation;
	/// <summary>
	/// The slot and entity chosen by the latest slot click; both are cleared once that entity's
	/// placement succeeds or fails.
	/// </summary>
	private MapEditorSlotController m_currentSlotController;
	private EntityController m_currentObjectToPlace;
	/// <summary>
	/// In drag mode m_draggableObject is a separate entity made by the factory to preview
	/// placement, not one of the slot's entities.
	/// </summary>
	private bool m_dragPlacementMode;
	private EntityController m_draggableObject;
	private bool m_eraseMode = false;

	/// <summary>
	/// Creates the collections used by every other method, so it must run first, and sets the
	/// localized label texts.
	/// </summary>
	public void Init(){
		m_slotControllers = new List<MapEditorSlotController>();
		m_objectOriginalLocations = new List<Vector3>();
		m_objectsLeftToPlace = new HashSet<EntityController>();
		m_thingsThatWereMoved = new HashSet<EntityController>();
		m_objectBeingMovedInValidLocation = true;
		saveLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_save");
		eraseButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_erase");
		pickUpAll.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_pick_up");
		title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_title");
		m_hasModfifiedMap = false;
	}

	/// <summary>
	/// Rebuilds a saved session. Stored positions are applied and finalized, ids still awaiting
	/// placement go back into slots, and ids with no matching entity are skipped.
	/// </summary>
	public void ResumeMapEditing(MapEditorData med){
		m_thingsThatWereMoved.Clear();
		foreach(EntityPosition ep in med.entityPositions){
			EntityController ec = Main.GetInstance().GetObjectByUniqueId(ep.uniqueId);
			if(ec == null){
			}
			else{
				// The entity is taken out of the world before moving so FinalizeObjectPlacement
				// can add it back at the new position.
				Main.GetInstance().GetWorld().RemoveObjectBuilding(ec);
				Vector3 newPos = new Vector3(ep.x, ep.y, ep.z);
				ec.ForcePosition(newPos);
			    FinalizeObjectPlacement(ec);
			}
		}

		foreach(int uniqueId in med.entitiesToBePlaced){
			EntityController ec = Main.GetInstance().GetObjectByUniqueId(uniqueId);
			if(ec == null){
			}
			else{
				AddObjectToMapEditorList(ec);
			}
		}
		
		// The grid relayout and scroll reset run after a 0.2 second wait rather than immediately.
		Util.WaitSeconds(0.2f,
			()=>{
				UpdateAllUI();
				scrollView.ResetPosition();
			}
		);
	}

	/// <summary>
	/// Records every visible simulated entity except the one being dragged. Picked-up entities are
	/// hidden, so they, plus the dragged one, are stored by id only as still to be placed, and
	/// resuming puts them back into slots.
	/// </summary>
	public MapEditorData GetSaveObject(){
		List<EntityPosition> entityModificationPositions = new List<EntityPosition>();
		foreach(EntityController ec in Main.GetInstance().GetObjectsInSimulation()){
			if(!ec.display.IsHidden() && ec != m_objectBeingMoved){
				entityModificationPositions.Add(EntityPosition.Create(ec));
			}
		}
		List<int> entitiesToBePlaced = new List<int>();
		foreach(EntityController ec in m_objectsLeftToPlace){
			entitiesToBePlaced.Add(ec.uniqueId);
		}
		if(m_objectBeingMoved != null){
			entitiesToBePlaced.Add(m_objectBeingMoved.uniqueId);
		}

		MapEditorData med = new MapEditorData(){
			entitiesToBePlaced = entitiesToBePlaced,
			entityPositions = entityModificationPositions
		};
		
		return med;
	}

	/// <summary>
	/// Destroys all slots and clears editing state but keeps m_initialPositions. With nothing left
	/// to place and the location flag back to true, the final call enables Save.
	/// </summary>
	private void Reset(){
		foreach(MapEditorSlotController item in m_slotControllers){
			NGUITools.Destroy(item.gameObject);
		}
		m_currentObjectToPlace = null;
		m_currentSlotController = null;
		m_slotControllers.Clear();
		m_objectOriginalLocations.Clear();
		m_objectsLeftToPlace.Clear();
		m_thingsThatWereMoved.Clear();
		m_draggableObject = null;
		m_dragPlacementMode = false;
		DisableEraseMode();
		m_objectBeingMovedInValidLocation = true;
		m_hasModfifiedMap = false;
		UpdateSaveButtonState();
	}

	/// <summary>
	/// Discards edits: leaves the mode and puts every snapshot entity back at its start position,
	/// re-added to the world and shown.
	/// </summary>
	public void Cancel(){
		GlobalVars.inMapEditorMode = false;
		gameObject.SetActive(false);
		Main.GetInstance().GameInput.DoUnselect();
		ActionWinController.GetInstance().SetOnMove(false);
		Main.GetInstance().GetWorld().Reset();
		Util.HideRoadCircuit();
		// Drag mode is closed first so its preview entity is cleaned up before positions are
		// restored.
		if(m_dragPlacementMode){
			m_dragPlacementMode = false;
			m_draggableObject.ExitDraggablePlacementMode();
		}
		foreach(KeyValuePair<EntityController,Vector3> item in m_initialPositions){
			EntityController ec = item.Key;
			item.Key.ForcePosition(item.Value);
			ec.OnMoveComplete(true, true, false);
			Main.GetInstance().GetWorld().AddObjectBuilding(ec);
			ec.display.Show();
			ec.UpdateDisplay();
		}
		// Town hall connections are rechecked only after every road is back in place.
		Util.GetCurrentWorldTownHall().CheckTownHallConnections(false);
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.expansion)){
			ec.HideOuterLayer();
		}
		ShowAllTheThings();
	}

	/// <summary>
	/// The snapshot must be taken before Reset and hiding, since those and later pickups move and
	/// hide entities.
	/// </summary>
	public void StartMapEditorMode(){
		if(!CanStart()){
			return;
		}
		if(EntityController.m_scheduleMapEditorFTUE){
			EntityController.m_scheduleMapEditorFTUE = false;
		}
		m_initialPositions = new Dictionary<EntityController, Vector3>();
		foreach(EntityController ec in Main.GetInstance().GetObjectsInSimulation()){
			m_initialPositions[ec] = ec.isobody.position;
		}
		Main.GetInstance().GameInput.DoUnselect();
		WinMgr.GetInstance().mapEditorWin.gameObject.SetActive(true);
		GlobalVars.inMapEditorMode= true;
		// The slot template stays inactive; AddNewSlotControllerLevelType activates each clone
		// explicitly.
		NGUITools.SetActive(editorSlot, false);
		Reset();
		HideAllTheThings();
	}

	public void AddObjectToMapEditorList(EntityController ec){
		AddObjectToMapEditorList(ec,false,false);
	}

	/// <summary>
	/// Linear search returning the first slot that accepts the entity, or false with a null slot.
	/// </summary>
	private bool GetMatchingLevelTypeSlotController(EntityController ec, out MapEditorSlotController matchingSlotController){
		foreach(MapEditorSlotController item in m_slotControllers){
			if(item.IsEntityMatch(ec)){
				matchingSlotController = item;
				return true;
			}
		}
		matchingSlotController = null;
		return false;
	}

	/// <summary>
	/// Only moveable-tagged entities are picked up; others just show a message. Example: picking up
	/// two matching entities creates a slot for the first and adds the second to it, giving a
	/// quantity of 2.
	/// </summary>
	public void AddObjectToMapEditorList(EntityController ec, bool refreshPositioning, bool doUnselect){
		if(doUnselect){
			Main.GetInstance().inputHandler.DoUnselect();
		}
		//Add as moveable object
		if(ec.HasTag(TagEnum.moveable)){
			//Check matching slot controller
			MapEditorSlotController sc;
			bool success = GetMatchingLevelTypeSlotController(ec, out sc);
			if(success){
				sc.AddEntity(ec);
				sc.Refresh();
			}
			else{
				AddNewSlotControllerLevelType(ec);
			}
			// Removing the entity from the world and hiding it is what makes GetSaveObject store
			// it as still to be placed.
			Main.GetInstance().m_world.RemoveObjectBuilding(ec);
			ec.display.Hide();
			m_objectOriginalLocations.Add(ec.isobody.position);
			m_objectsLeftToPlace.Add(ec);
		}
		else{
			GlobalMessage.Add("Can't move this item");
		}
		if(refreshPositioning){
			UpdateAllUI();
		}
		m_hasModfifiedMap = true;
	}

	/// <summary>
	/// Clones the slot template into the grid; the clone's name is the display name, which the
	/// Alphabetic sorting in UpdateAllUI uses.
	/// </summary>
	private void AddNewSlotControllerLevelType(EntityController ec){
		GameObject childClone = NGUITools.AddChild(editorSlotContainer.gameObject,editorSlot);
		childClone.name = ec.GetDisplayName();
		MapEditorSlotController sc = childClone.GetComponent<MapEditorSlotController>();
		sc.Init(ec,OnClick);
		UpdateAllUI();
		NGUITools.SetActive(childClone,true);
		m_slotControllers.Add(sc);
		sc.Animate(true);
	}

	private void InitByTag(TagEnum tag){
		List<EntityController> tagEnts = Main.GetInstance().tagQuery.Get(tag);
		foreach(EntityController ec in tagEnts){
			// Caravans are excluded from bulk pickup even when moveable.
			if(ec.HasTag(TagEnum.moveable) && ec.entityId != TagEnum.caravan){
				AddObjectToMapEditorList(ec);
			}
		}
	}

	private bool CanStart(){
		return GlobalVars.AllowMapEditor() && Main.GetInstance().IsAtPeacefulHome() && (GlobalVars.inMapEditorMode != true);
	}

	/// <summary>
	/// ShowAllTheThings undoes each step here, so a tag added to one must be added to the other.
	/// </summary>
	private void HideAllTheThings(){
		WinMgr.GetInstance().hudWin.GetComponent<HudWinController>().PrepareUIForMapEditor();
		//hide troops
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.troop)){
			ec.display.Hide();
			ec.GetOverlayComponent().Hide();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.huntable)){
			ec.display.Hide();
			ec.GetOverlayComponent().Hide();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.citizen)){
			ec.display.Hide();
			ec.GetOverlayComponent().Hide();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.caravan)){
			ec.display.Hide();
			ec.GetOverlayComponent().Hide();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.toll_collector)){
			ec.display.Hide();
			ec.GetOverlayComponent().Hide();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.emissary)){
			ec.display.Hide();
			ec.GetOverlayComponent().Hide();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.tower_troop)){
			ec.display.Hide();
			ec.GetOverlayComponent().Hide();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.building)){
			ec.GetOverlayComponent().HideGuitarPick();
			ec.GetOverlayComponent().HideProgressBar();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.road)){
			ec.GetOverlayComponent().HideProgressBar();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.defensive_building)){
			ec.HideDefenders();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.expansion)){
			ec.GetOverlayComponent().HideGuitarPick();
			ec.GetOverlayComponent().HideProgressBar();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.debris)){
			ec.GetOverlayComponent().Hide();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.hide_overlay_during_map_edit)){
			ec.GetOverlayComponent().Hide();
		}
	}

	private void ShowAllTheThings(){
		WinMgr.GetInstance().hudWin.GetComponent<HudWinController>().PrepareUIForDefaultPlay();
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.troop)){
			ec.display.Show();
			ec.GetOverlayComponent().Show();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.huntable)){
			ec.display.Show();
			ec.GetOverlayComponent().Show();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.citizen)){
			ec.display.Show();
			ec.GetOverlayComponent().Show();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.caravan)){
			ec.display.Show();
			ec.GetOverlayComponent().Show();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.toll_collector)){
			ec.display.Show();
			ec.GetOverlayComponent().Show();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.emissary)){
			ec.display.Show();
			ec.GetOverlayComponent().Show();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.tower_troop)){
			ec.display.Show();
			ec.GetOverlayComponent().Show();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.building)){
			ec.GetOverlayComponent().ShowGuitarPick();
			ec.GetOverlayComponent().ShowProgressBar();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.road)){
			ec.GetOverlayComponent().ShowProgressBar();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.expansion)){
			ec.GetOverlayComponent().ShowGuitarPick();
			ec.GetOverlayComponent().ShowProgressBar();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.debris)){
			ec.GetOverlayComponent().Show();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.defensive_building)){
			ec.ShowDefenders();
		}
		foreach(EntityController ec in Main.GetInstance().tagQuery.Get(TagEnum.hide_overlay_during_map_edit)){
			ec.GetOverlayComponent().Show();
		}
	}

	/// <summary>
	/// The save button reacts at once: an invalid drag location disables it until a valid move is
	/// reported.
	/// </summary>
	public void OnObjectMove(EntityController ec, bool validLocation){
		m_objectBeingMoved = ec;
		m_objectBeingMovedInValidLocation = validLocation;
		UpdateSaveButtonState();
		m_hasModfifiedMap = true;
	}
	/// <summary>
	/// Example: 2 entities left gives disabled; 0 left but the current location invalid also gives
	/// disabled; only 0 left and a valid location gives enabled.
	/// </summary>
	private void UpdateSaveButtonState(){
		SetSaveState(m_objectsLeftToPlace.Count == 0 && m_objectBeingMovedInValidLocation);
	}

	
	/// <summary>
	/// In drag mode only the drag helper is closed. Otherwise the entity taken from a slot returns
	/// to the slot list and stays hidden and out of the world.
	/// </summary>
	public void OnInvalidPlacement(EntityController ec){
		if(m_dragPlacementMode){
			m_draggableObject.ExitDraggablePlacementMode();
		}
		else{
			if(m_currentObjectToPlace == ec){
				AddObjectToMapEditorList(ec,true,false);
				if(m_objectsLeftToPlace.Contains(ec)){
					ec.display.Hide();
					Main.GetInstance().m_world.RemoveObjectBuilding(ec);
				}
				m_currentSlotController = null;
				m_currentObjectToPlace = null;
			}
		}
		m_hasModfifiedMap = true;
		UpdateAllUI();
	}

	/// <summary>
	/// Outside drag mode the placed entity, or its whole expanded selection, is finalized; in drag
	/// mode the drag helper's callback does the finalizing instead.
	/// </summary>
	public void OnValidPlacement(EntityController ec, Vector3 previousPosition){
		if(!m_dragPlacementMode){
			HashSet<EntityController> ecset;
			if(ec.IsSelectionExpanded()){
				ecset = ec.GetExpandedSelection();
			}
			else{
				ecset = new HashSet<EntityController>();
				ecset.Add(ec);
			}
			foreach(EntityController entityControllerInstance in ecset){
				FinalizeObjectPlacement(entityControllerInstance);
				UpdateWallsAndRoads(entityControllerInstance);
			}
			m_currentSlotController = null;
			m_currentObjectToPlace = null;
		}
		UpdateAllUI();
		m_objectBeingMoved = null;
		m_hasModfifiedMap = true;
	}

	/// <summary>
	/// Walls and roads join their neighbours visually, so placing one redraws every previously
	/// moved piece of the same kind, then the piece itself.
	/// </summary>
	private void UpdateWallsAndRoads(EntityController modifiedObj){
		foreach(EntityController ec in m_thingsThatWereMoved){
			if(modifiedObj.HasTag(TagEnum.wall)){
				if(ec.HasTag(TagEnum.wall)){
					ec.ForcedUpdateDisplay();
				}
			}
			else if(modifiedObj.HasTag(TagEnum.road)){
				if(ec.HasTag(TagEnum.road)){
					ec.ForcedUpdateDisplay();
				}
			}
		}
		modifiedObj.ForcedUpdateDisplay();
	}

	/// <summary>
	/// In erase mode a click picks the entity up; otherwise it only selects it.
	/// </summary>
	public void OnObjectClick(EntityController ec){
		if(m_eraseMode){
			AddObjectToMapEditorList(ec);
		}
		else{
			Main.GetInstance().inputHandler.DoUnselect();
			Main.GetInstance().inputHandler.DoSelect(ec);
		}
		UpdateAllUI();
	}

	private void ShowMapEditorUI(){
		gameObject.SetActive(true);
	}
	
	/// <summary>
	/// Marks the position as persistable and registers the entity in the world and in the moved set
	/// that OnSaveClick commits.
	/// </summary>
	private void FinalizeObjectPlacement(EntityController ec){
		m_thingsThatWereMoved.Add(ec);
		Main.GetInstance().GetWorld().AddObjectBuilding(ec);
		ec.isobody.MarkPositionSafeForPersistence();
	}

	private void RemoveSlotController(MapEditorSlotController sc){
		NGUITools.Destroy(sc.gameObject);
		m_slotControllers.Remove(sc);
		UpdateAllUI();
	}
	private void RemoveCurrentControllerSlot(){
		RemoveSlotController(m_currentSlotController);
	}
	/// <summary>
	/// A slot whose quantity drops to 0 is destroyed. Example: taking the only entity from a slot
	/// of quantity 1 removes the slot from the grid.
	/// </summary>
	private void RemoveEntityFromSlotController(MapEditorSlotController sc, EntityController ec){
		sc.RemoveEntity(ec);
		if(sc.GetQuantity() == 0){
			RemoveSlotController(sc);
		}
		else{
			sc.Refresh();
		}
		UpdateAllUI();
	}

	private void RemoveEntityFromCurrentSlotController(EntityController ec){
		RemoveEntityFromSlotController(m_currentSlotController,ec);
	}
		
	/// <summary>
	/// The tween reverses only if erase mode was on, so repeated calls are harmless.
	/// </summary>
	private void DisableEraseMode(){
		if(m_eraseMode){
			m_eraseMode = false;
			checkTween.PlayReverse();
		}
	}

	/// <summary>
	/// Takes the slot's first entity. Example: a slot of 5 drag_placeable walls has quantity 5,
	/// which is above 1, so drag placement starts; with quantity 1 the entity is placed singly.
	/// </summary>
	private void OnClick(MapEditorSlotController slot){
		DisableEraseMode();
		Main.GetInstance().inputHandler.DoUnselect();
		if(m_dragPlacementMode){
			m_dragPlacementMode = false;
			m_draggableObject.ExitDraggablePlacementMode();
		}
		EntityController currentObjectToPlace = null;
		m_currentSlotController = slot;
		currentObjectToPlace = slot.GetFirstEntity();
		m_currentObjectToPlace = currentObjectToPlace;
		int quantity = 0;
		MapEditorSlotController matchingSlotController;
		if(GetMatchingLevelTypeSlotController(currentObjectToPlace, out matchingSlotController)){
			quantity = matchingSlotController.GetQuantity();
		}
		if(currentObjectToPlace.HasTag(TagEnum.drag_placeable) && (quantity > 1)){
			SetupDragPlaceableObject(currentObjectToPlace);
		}
		else{
			currentObjectToPlace.ForcedUpdateDisplay();
			currentObjectToPlace.display.Show();
			Vector3 outPosition;
			// The entity starts at a placeable spot found from the camera's iso position and is
			// then handed to the input handler as a move.
			Util.FindCanPlaceSpot(currentObjectToPlace,out outPosition, Util.GetCameraIsoPosition());
			currentObjectToPlace.SetPosition(outPosition);
			// The entity leaves its slot and the to-place set before the move; OnInvalidPlacement
			// puts it back if placement fails.
			RemoveEntityFromSlotController(slot,currentObjectToPlace);
			if(m_objectsLeftToPlace.Contains(currentObjectToPlace)){
				m_objectsLeftToPlace.Remove(currentObjectToPlace);
			}
			Main.GetInstance().inputHandler.DoSelect(currentObjectToPlace);
			Main.GetInstance().inputHandler.DoMove(outPosition);
		}
	}
	
	/// <summary>
	/// The preview entity copies the slot entity's config and level and may place up to the slot's
	/// quantity.
	/// </summary>
	private void SetupDragPlaceableObject(EntityController ec){
		m_dragPlacementMode = true;
		m_draggableObject = GameObjectFactory.CreateEntityByConfig(ec.entityId,ec.pm);
		Vector3 outPosition;
		Util.FindCanPlaceSpot(m_draggableObject,out outPosition, Util.GetCameraIsoPosition());
		m_draggableObject.SetPosition(outPosition);
		m_draggableObject.SetLevel(ec.GetLevel());
		m_draggableObject.InitDraggablePlacementMode(
			m_currentSlotController.GetQuantity(),
			delegate (DraggablePlacementHelper dph){
				List<EntityController> ecToBeAdded = new List<EntityController>();
				foreach(EntityController ec2 in dph.GetObjectsToPlace()){
					var objectInMobileMode = m_currentSlotController.GetFirstEntity();
					RemoveEntityFromSlotController(m_currentSlotController, objectInMobileMode);
					if(m_objectsLeftToPlace.Contains(objectInMobileMode)){
						m_objectsLeftToPlace.Remove(objectInMobileMode);
					}
					objectInMobileMode.ForcePosition(ec2.isobody.position);
					objectInMobileMode.display.Show();
					ecToBeAdded.Add(objectInMobileMode);
					FinalizeObjectPlacement(objectInMobileMode);
				}
				foreach(EntityController ec2 in ecToBeAdded){
					// Roads and walls refresh their adjacent tiles so joins redraw; other entities
					// just update their display.
					if(ec2.entityId == TagEnum.road || ec2.entityId == TagEnum.wall)
					{
						ec2.ForceUpdateAdjacentTiles();
					}
					else{
						ec2.UpdateDisplay();
					}
				}
				UpdateSaveButtonState();
			},
			delegate(DraggablePlacementHelper dph){
				// Ends drag mode when the helper finishes.
				m_dragPlacementMode=false;
				dph.EndRoadBuffMode();
			}
		);
	}

	public void HideMapEditorUI(){
		gameObject.SetActive(false);
	}

	/// <summary>
	/// With changes pending, a confirmation popup guards the discard, and confirming also clears
	/// the stored map-edit flag; without changes it cancels directly.
	/// </summary>
	public void OnCloseClick(){
		AudioMgr.Play(TagEnum.ui_click);
		if(m_hasModfifiedMap){
			WinMgr.GetInstance().ShowOkCancelPopup(
				Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_popup_title"),
				Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_popup_body"),
				delegate(){
					Cancel();
					GlobalVars.inMapEditorMode = false;
					WinMgr.GetInstance().hudWin.PrepareUIForDefaultPlay();
					IOUtil.WriteBoolToLocalProfileRoot(GlobalVars.MAP_EDIT_KEY,false);
				},
				delegate(){
					WinMgr.GetInstance().HidePopups();
				}
			);
		}
		else{
			Cancel();
			GlobalVars.inMapEditorMode = false;
			WinMgr.GetInstance().hudWin.PrepareUIForDefaultPlay();
		}
	}
	
	/// <summary>
	/// Toggles erase mode, swapping the title text and playing the check tween forward or back.
	/// </summary>
	public void OnEraseModeClick(){
		AudioMgr.Play(TagEnum.ui_click);
		m_eraseMode = !m_eraseMode;
		Main.GetInstance().inputHandler.DoUnselect();
		if(m_eraseMode){
			title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_erase_title");
			checkTween.PlayForward();
		}
		else{
			title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("map_editor_title");
			checkTween.PlayReverse();
		}
	}

	/// <summary>
	/// Picks up every moveable entity under each listed tag, emptying the map into slots.
	/// </summary>
	private void DoRemoveAll(){
		Main.GetInstance().inputHandler.DoUnselect();
		Util.HideRoadCircuit();
		InitByTag(TagEnum.shipment);
		InitByTag(TagEnum.blessing);
		InitByTag(TagEnum.drag_placeable);
		InitByTag(TagEnum.gate_base);
		InitByTag(TagEnum.building);
		InitByTag(TagEnum.goody_hut);
		InitByTag(TagEnum.gatherable);
		InitByTag(TagEnum.trap);
		m_hasModfifiedMap = true;
		UpdateAllUI();
		scrollView.ResetPosition();
	}

	/// <summary>
	/// Sorts and lays out the slots alphabetically. The y position saved before
	/// ConstrainWithinPanel is put back so only x is clamped, and z is set to 0.
	/// </summary>
	private void UpdateAllUI(){
		editorSlotContainer.sorting = UIGrid.Sorting.Alphabetic;
		editorSlotContainer.Reposition();
		float savedYValue = editorSlotContainer.transform.position.y;
		editorSlotContainer.ConstrainWithinPanel();
		editorSlotContainer.transform.position = new Vector3(editorSlotContainer.transform.position.x, savedYValue, 0);
		// With fewer than 7 slots the list is scrolled back to its start.
		if(editorSlotContainer.transform.childCount < 7){
			scrollView.ResetPosition();
		}
		UpdateSaveButtonState();
	}

	public void OnRemoveAllClick(){
		AudioMgr.Play(TagEnum.ui_click);
		DoRemoveAll();
	}

	/// <summary>
	/// Saving is refused while any entity is still unplaced. Otherwise each moved entity is
	/// committed, the map-edit flag is cleared, the visuals are restored and the editor resets.
	/// </summary>
	public void OnSaveClick(){
		AudioMgr.Play(TagEnum.ui_click);
		Main.GetInstance().inputHandler.DoUnselect();
		GlobalVars.inMapEditorMode = false;
		if(m_objectsLeftToPlace.Count == 0){
			foreach(EntityController ec in m_thingsThatWereMoved){
				Main.GetInstance().UpdateEntity(ec);
			}
			IOUtil.WriteBoolToLocalProfileRoot(GlobalVars.MAP_EDIT_KEY,false);
			ShowAllTheThings();
			gameObject.SetActive(false);
			ActionWinController.GetInstance().SetOnMove(false);
			this.Reset();
			// When enabled, building counts are validated after saving, and repaired only if
			// repair is also enabled and validation failed.
			if(GlobalVars.validate_building_counts){
				Dictionary<TagEnum,int> entityCounts;
				bool validationSuccess = Util.ValidateBuildingCounts(out entityCounts);
				if(GlobalVars.repair_building_counts && !validationSuccess){
					Util.RepairBuildingCounts(entityCounts);
				}
			}
		}
		else{
			GlobalMessage.Add("All items must be placed");
		}
	}

	/// <summary>
	/// The collider decides whether Save can be clicked; turning the UIButton off and on makes it
	/// re-run its enable handling so its look follows.
	/// </summary>
	public void SetSaveState(bool enabled){
		BoxCollider colliderComponent = gameObject.transform.FindChild("BackWin/Save").gameObject.GetComponent<BoxCollider>();
		colliderComponent.enabled = enabled;
		gameObject.transform.FindChild("BackWin/Save").gameObject.GetComponent<UIButton>().enabled = false;
		gameObject.transform.FindChild("BackWin/Save").gameObject.GetComponent<UIButton>().enabled = true;
	}
	
	/// <summary>
	/// Registers the window so the window manager's close action routes to OnCloseClick; OnDisable
	/// unregisters it.
	/// </summary>
	private void OnEnable(){
		WinMgr.GetInstance().AddOpenedWindowWithAction(gameObject, OnCloseClick);
	}
	
	private void OnDisable(){
		WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
	}
}
