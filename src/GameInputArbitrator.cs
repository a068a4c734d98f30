/*
 * Routes touch and gesture events to game actions. EnableInput subscribes the finger, swipe and
 * pinch handlers, which decide whether an input pans or zooms the camera, drags the selected
 * entity, or counts as a tap. OnTap branches by play state: at the peaceful home a tap selects,
 * harvests or moves entities, and elsewhere it deploys troops, donated troops, mercenary armies or
 * spells. Selection state is shared across these paths in SelectedObject, m_lastSelectedObject and
 * the static currentlySelectedObject. A drag is recorded by DoMove in m_moveHappened,
 * m_validMoveLocation and m_originalPositionBeforeMove, and DoUnselect later commits or reverts
 * it.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using FlagUtil;
using AutomationRecorder;

[System.Serializable]
public class GameInputArbitrator {
	/// <summary>
	/// Static mirror of the home selection. It is set at the end of the home path of DoSelect and
	/// cleared when DoUnselect releases the object or ResetEverything runs; the away path of
	/// DoSelect does not write it.
	/// </summary>
	public static EntityController currentlySelectedObject;
	/// <summary>
	/// Seconds between synthetic taps while a hold repeats. OnFingerActive subtracts the frame
	/// delta each call, so at 60 fps (about 0.0167 s a frame) a repeat tap fires about every 8th
	/// frame.
	/// </summary>
	public const float REPEAT_HOLD_TAP_COOLDOWN = 0.12f;
	/// <summary>
	/// Seconds a finger must stay down without becoming a swipe before repeat taps start, measured
	/// as Main.getTime minus the finger's TimeOfOrigin.
	/// </summary>
	public const float REPEAT_HOLD_TIME = 0.5f;
	/// <summary>
	/// Extra iso-space margin that IsFingerTouchingSelected adds for objects whose half-width is at
	/// most this value, which widens the grab area of small objects.
	/// </summary>
	public const float SWIPE_SELECTED_RADIUS = 0.5f;
	/// <summary>
	/// Minimum swipe delta magnitude before a swipe can drag the selected object instead of panning
	/// the camera.
	/// </summary>
	public const float SWIPE_MINIMUM_DISTANCE = 0.1f;

	/// <summary>
	/// At home it is set together with m_lastSelectedObject by DoSelect; away from home DoSelect
	/// sets only this property.
	/// </summary>
	public EntityController SelectedObject { get; private set; }

	[SerializeField]
	private CameraHelper m_cameraHelper;
	private readonly InputHandlerHelper m_helper = new InputHandlerHelper();
	/// <summary>
	/// Set true by the first DoMove of a drag. With m_validMoveLocation it decides, in
	/// OnFingerLifted and DoUnselect, whether a drag is committed or reverted.
	/// </summary>
	private bool m_moveHappened;
	/// <summary>
	/// Result of the last placement check made in DoMove.
	/// </summary>
	private bool m_validMoveLocation;

	/// <summary>
	/// While true, every OnTap spawns an entity of m_objectToCreate at the tap position, raised to
	/// m_objectToCreateLevel, until the mode is switched off.
	/// </summary>
	private bool m_createSelectedMode;
	private TagEnum m_objectToCreate;
	private int		m_objectToCreateLevel;
	/// <summary>
	/// Finger and iso position of the latest tap. OnTap writes them before dispatching, and the
	/// home and away tap handlers read them instead of taking parameters.
	/// </summary>
	private IInput m_onTapFinger;
	private Vector3 m_onTapIsoPos;

	/// <summary>
	/// Deploy modes set from outside. OnAwayTerrainTap checks donated troops first, then the
	/// mercenary army, and falls through to a normal battle action when neither is set.
	/// </summary>
	private bool m_selectedDonatedTroops;
	private bool m_selectedMercenaryArmy;
	/// <summary>
	/// While true, every away tap is treated as a terrain tap, even when an object lies under the
	/// finger.
	/// </summary>
	private bool m_spellSelectedMode;

	private bool m_deleteMode;
	/// <summary>
	/// Copied from DoMove's nudge argument. A nudged drag is not committed when the finger lifts; a
	/// later DoUnselect handles it.
	/// </summary>
	private bool m_nudge;

	/// <summary>
	/// At home this blocks DoUnselect and DoSelect and keeps taps from changing the selection.
	/// LockSelection sets it and UnlockSelection clears it.
	/// </summary>
	private bool m_isSelectionLocked = false;
	/// <summary>
	/// While set, DoUnselect still ends a drag but leaves the object selected.
	/// </summary>
	public bool IsFTUESelectionLocked { get; private set; }
	
	private TouchScreenKeyboard m_keyboard;
	/// <summary>
	/// Ids of fingers that have moved past DragTreshold. While the set is not empty, hold-repeat
	/// stays off and lifting a finger does not tap.
	/// </summary>
	private HashSet<int> m_swipingFingers = new HashSet<int>();
	/// <summary>
	/// The entity the home selection logic treats as selected. DoSelect ignores a request for this
	/// same entity, so it must be cleared to force a reselect.
	/// </summary>
	private EntityController m_lastSelectedObject;
	private float m_repeatHoldTapCooldown = 0.0f;
	private bool m_enableRepeatHoldTap = false;
	/// <summary>
	/// Entity under the finger at touch-down. OnSwipe only drags when this is the selection or part
	/// of its expanded selection, and DoMove uses its position to move expanded selections.
	/// </summary>
	private EntityController m_touchDownObject;

	/// <summary>
	/// Pixel distance: 25 times the DPI factor, rounded. For example, a factor of 2 gives 50
	/// pixels.
	/// </summary>
	public int DragTreshold { get { return (int)Math.Round(25f * Util.DpiFactor()); } }

	/// <summary>
	/// Compares local time with the last recorded input. That time is refreshed on finger
	/// placement, Init and ResetEverything, not on lift or swipe.
	/// </summary>
	public bool HasBeenIdle() {
		return Main.GetLocalTime() - GlobalVars.lastInputTime > GlobalVars.IDLE_TIMEOUT;
	}
	
	public Camera MainCamera { get { return Camera.main; } }

	/// <summary>
	/// Clears every selection, move and mode flag without calling Unselect on any entity. If the
	/// camera was locked, it reattaches the swipe handler.
	/// </summary>
	public void ResetEverything() {
		currentlySelectedObject = null;
		m_createSelectedMode = false;
		m_deleteMode = false;
		m_enableRepeatHoldTap = false;
		m_isSelectionLocked = false;
		m_lastSelectedObject = null;
		m_moveHappened = false;
		m_nudge = false;
		m_objectToCreateLevel = 0;
		m_selectedDonatedTroops = false;
		m_selectedMercenaryArmy = false;
		SelectedObject = null;
		m_spellSelectedMode = false;
		IsFTUESelectionLocked = false;
		m_touchDownObject = null;
		m_validMoveLocation = false;
		UnlockCamera();
		GlobalVars.lastInputTime = Main.GetLocalTime();
	}
	
	public void Init() {
		m_cameraHelper = new CameraHelper();
		EnableInput();
		GlobalVars.lastInputTime = Main.GetLocalTime();
	}

	/// <summary>
	/// DisableInput runs first and always leaves the global flag false, so the check below always
	/// passes and the handlers are subscribed once rather than stacked.
	/// </summary>
	public void EnableInput() {
		DisableInput();
		if (!GlobalVars.inputEnabled) {
			FingerObserver.FingerPlaced += OnFingerPlaced;
			FingerObserver.FingerActive += OnFingerActive;
			FingerObserver.FingerLifted += OnFingerLifted;
			GestureObserver.Swiped += OnSwipe;
			GestureObserver.Pinched += OnPinch;
			GlobalVars.inputEnabled = true;
		}
	}

	public void DisableInput() {
		if (GlobalVars.inputEnabled) {
			FingerObserver.FingerPlaced -= OnFingerPlaced;
			FingerObserver.FingerActive -= OnFingerActive;
			FingerObserver.FingerLifted -= OnFingerLifted;
			GestureObserver.Swiped -= OnSwipe;
			GestureObserver.Pinched -= OnPinch;
			GlobalVars.inputEnabled = false;
		}
	}

	/// <summary>
	/// This flag is shared by both lock and unlock pairs, so LockCamera and LockCameraPan act the
	/// same, and either unlock undoes either lock. Locking clears the swiping set, so a finger
	/// lifted mid-swipe can then count as a tap.
	/// </summary>
	private bool m_isLocked = false;
	public void LockCamera() {
		if (!m_isLocked) {
			m_swipingFingers.Clear();
			GestureObserver.Swiped -= OnSwipe;
			m_isLocked = true;
		}
	}

	public void LockCameraPan() {
		if (!m_isLocked) {
			m_swipingFingers.Clear();
			GestureObserver.Swiped -= OnSwipe;
			m_isLocked = true;
		}
	}

	public void UnlockCameraPan() {
		if (m_isLocked) {
			GestureObserver.Swiped += OnSwipe;
			m_isLocked = false;
		}
	}

	public void UnlockCamera() {
		if (m_isLocked) {
			GestureObserver.Swiped += OnSwipe;
			m_isLocked = false;
		}
	}

	/// <summary>
	/// If the finger lands inside the selected object's grab area, the selection becomes the
	/// touch-down object even when picking would return another entity, so a drag can start on it.
	/// The selection is checked for null first because IsFingerTouchingSelected needs it.
	/// </summary>
	private void OnFingerPlaced(IInput finger) {
		if (SelectedObject != null && IsFingerTouchingSelected(finger.Position)) {
			m_touchDownObject = SelectedObject;	
		} else {
			m_touchDownObject = m_helper.pickObject(finger, null);
		}
		GlobalVars.lastInputTime = Main.GetLocalTime();
	}

	/// <summary>
	/// Runs for each active finger. Once hold-repeat is on, moving the finger no longer marks it as
	/// swiping. After a lift the cooldown is 0, so the first repeat tap fires on the frame repeat
	/// turns on. After a swipe the cooldown is 0.12.
	/// </summary>
	private void OnFingerActive(IInput finger) {
		if (!m_enableRepeatHoldTap && Vector3.Distance(finger.OriginalPosition, finger.Position) > DragTreshold) {
			m_swipingFingers.Add(finger.Id);
		}

		if (m_swipingFingers.Count > 0) {
			m_enableRepeatHoldTap = false;
			m_repeatHoldTapCooldown = REPEAT_HOLD_TAP_COOLDOWN;
			return;
		}

		// Repeat taps are only enabled away from the peaceful home, where each one reaches the
		// battle tap handlers.
		if (Main.getTime() - finger.TimeOfOrigin > REPEAT_HOLD_TIME && !Main.GetInstance().IsAtPeacefulHome()) {
			m_enableRepeatHoldTap = true;
		}

		if (m_enableRepeatHoldTap) {
			m_repeatHoldTapCooldown -= Time.deltaTime;
			if (m_repeatHoldTapCooldown <= 0.0f) {
				m_repeatHoldTapCooldown = REPEAT_HOLD_TAP_COOLDOWN;
				OnTap(finger);
			}
		}
	}
	
	/// <summary>
	/// A lift over the UIPrefabs layer only clears the finger's swipe state: no tap, no commit, and
	/// hold-repeat is left as it was.
	/// </summary>
	private void OnFingerLifted(IInput finger) {
		if (finger.IsOnLayer(Camera.main, LayerMask.NameToLayer("UIPrefabs"))) {
			m_swipingFingers.Remove(finger.Id);
			return;
		}

		if (GestureObserver.Instance.Count > 1)
			Main.GetInstance().PauseCameraDampening(0.25f);

		m_repeatHoldTapCooldown = 0;
		m_enableRepeatHoldTap = false;
		m_touchDownObject = null;

		// This commits or reverts a finished drag through DoUnselect. If the current rail step has
		// the ui tag without allow_freedom, the same object is selected again afterwards;
		// m_lastSelectedObject is cleared first so DoSelect does not ignore it.
		if (m_moveHappened && m_validMoveLocation && !m_nudge) {
			bool shouldReselect = false;
			EntityController selected = SelectedObject;
			RailsMgr rails = RailsMgr.Instance;
			if (rails.IsEnabled()) {
				RailStep step = rails.CurrentStep();
				if (step != null && step.HasTags(TagEnum.ui) && !step.HasTags(TagEnum.allow_freedom)) {
					shouldReselect = true;
				}
			}
			DoUnselect();
			if (shouldReselect) {
				m_lastSelectedObject = null;
				DoSelect(selected);
			}
		}

		// A tap fires only when no finger swiped and exactly one gesture is tracked. The finger
		// leaves the swiping set only after this check, so lifting a dragging finger never taps.
		if (m_swipingFingers.Count == 0 && GestureObserver.Instance.Count == 1) OnTap(finger);

		m_swipingFingers.Remove(finger.Id);
		if (SelectedObject != null) SelectedObject.ClearTracedCodes();
	}

	public void OnEndAttack() {
		Reset();
	}

	public void OnStartAttack() {
		DoUnselect();
	}

	/// <summary>
	/// Cancels pending placements: the market purchase, and the shipment on every shipment_provider
	/// and temple entity.
	/// </summary>
	public void OnOpenWindow() {
		//cancel anything placing
		WinMgr.GetInstance().marketWin.itemPurchaser.CancelPurchase();
		//cancel any items random in ship getting assigned
		var shipList =  Main.GetInstance().tagQuery.Get(TagEnum.shipment_provider);
		foreach(EntityController shipment in shipList) {
			shipment.CancelShipment();
		}
		//cancel any temple shipment getting assigned
		var templeList =  Main.GetInstance().tagQuery.Get(TagEnum.temple);
		foreach(EntityController temple in templeList) {
			temple.CancelShipment();
		}
	}
	
	public void SetDonatedTroopsSelected(bool onOff) {
		m_selectedDonatedTroops = onOff;
	}
	
	public void SetMercenaryArmySelected(bool onOff) {
		m_selectedMercenaryArmy = onOff;
	}

	/// <summary>
	/// Requires a non-null SelectedObject. The test is a square in iso space, checking x and y
	/// distances separately against one threshold. Example: a half-width of 0.4 gives a threshold
	/// of 0.9, while a half-width of 1.5 stays at 1.5.
	/// </summary>
	public bool IsFingerTouchingSelected(Vector2 position) {
		float radius = SelectedObject.isobody.GetBounds().extents.x;
		Vector3 objectPos = SelectedObject.isobody.position;
		Vector3 touchPos = IsoTransform.screen2Iso(MainCamera.ScreenToWorldPoint(position));

		float dist_x = Mathf.Abs(objectPos.x - touchPos.x);
		float dist_y = Mathf.Abs(objectPos.y - touchPos.y);
		float thresh = radius;
		if (radius <= SWIPE_SELECTED_RADIUS) thresh += SWIPE_SELECTED_RADIUS;
		
		if (dist_x <= thresh && dist_y <= thresh)
			return true;
		
		return false;
	}

	/// <summary>
	/// Drags the selection only when there is one gesture, the delta is larger than
	/// SWIPE_MINIMUM_DISTANCE, the touch-down object is set, and it is the selection or in its
	/// expanded selection. In every other case, the gesture pans the camera.
	/// </summary>
	private void OnSwipe(Gesture gesture) {
		if (m_enableRepeatHoldTap) {
			return;
		}

		if (SelectedObject != null && GestureObserver.Instance.Count == 1 && gesture.DeltaSwipe.magnitude > SWIPE_MINIMUM_DISTANCE && m_touchDownObject != null) {
			if (SelectedObject == m_touchDownObject || SelectedObject.IsSelectionExpanded() && SelectedObject.IsInExpandedSelection(m_touchDownObject)) {
				bool actualMove = true;
				// Only the first input is examined. An input that is not a Finger leaves
				// actualMove true.
				foreach (IInput input in gesture) {
					Finger finger = input as Finger;
					if (finger != null) {
						actualMove = finger.State == FingerState.Moved;
					}
					break; // we only care about the first one here
				}

				if (actualMove) {
					DoMoveToScreenPosition(gesture.Position);

					// DoMove returns early for entities without the moveable tag outside god mode,
					// so for those the swipe pans the camera instead.
					if (!SelectedObject.GetTagComponent().HasTag(TagEnum.moveable) && !Main.godMode) {
						m_cameraHelper.OnSwipe(gesture);
					}
					return;
				}
			}
		}

		m_cameraHelper.OnSwipe(gesture);
	}
	/// <summary>
	/// Pinch zoom is ignored while hold-repeat is active, like swipes.
	/// </summary>
	private void OnPinch(Gesture gesture) {
		if (m_enableRepeatHoldTap) {
			return;
		}
		m_cameraHelper.OnPinch(gesture);
	}
	private void OnMouseScrolled(Mouse mouse) {
		m_cameraHelper.OnMouseScrolled(mouse.DeltaScroll);
	}
	/// <summary>
	/// Called after an attack. At home it also drops both selection references and the nudge flag;
	/// in every case it restores camera dampening.
	/// </summary>
	private void Reset() {
		DoUnselect();
		if(Main.GetInstance().IsAtPeacefulHome()) {
			SelectedObject = null;
			m_lastSelectedObject = null;
			m_nudge = false;
		}
		EnableCameraDampening();
	}
	/// <summary>
	/// Polled by callers. Once the on-screen keyboard reports done, its text runs as a terminal
	/// command, and the keyboard reference is dropped so the command runs only once.
	/// </summary>
	public void ExecuteKeyboardCommand() {
		if (m_keyboard != null && m_keyboard.done) {
			Main.GetInstance().terminalHelper.ExecuteTerminalCommand(m_keyboard.text);
			m_keyboard = null;
		}
	}
	public void FTUELockSelection(EntityController objectToSelect) {
		DoUnselect();
		DoSelect(objectToSelect);
		IsFTUESelectionLocked = true;
	}
	public void FTUEUnlockSelection() {
		IsFTUESelectionLocked = false;
		m_moveHappened = false;
	}
	public void LockSelection(EntityController objectToSelect) {
		DoUnselect();
		DoSelect(objectToSelect);
		m_isSelectionLocked = true;
	}
	/// <summary>
	/// With forgetLastSelectedObject false, m_lastSelectedObject keeps the object, so a later
	/// DoSelect of it returns early; pass true to allow selecting it again. The entity's Unselect
	/// is not called here.
	/// </summary>
	public void UnlockSelection(bool forgetLastSelectedObject = false) {
		if (m_isSelectionLocked) {
			if (SelectedObject != null) {
				SelectedObject.display.EndFullFrontal();
			}
			m_isSelectionLocked = false;
			if (forgetLastSelectedObject) {
				m_lastSelectedObject = null;
			} else {
				m_lastSelectedObject = SelectedObject;
			}
			SelectedObject = null;
		}
	}
	public bool IsSelectionLocked() {
		return m_isSelectionLocked;
	}
	public CameraHelper GetCameraHelper() {
		return m_cameraHelper;
	}
	public void ToggleDeleteMode() {
		m_deleteMode = !m_deleteMode;
	}
	/// <summary>
	/// Has two paths. At home it does nothing while the selection is locked; otherwise it ends any
	/// drag of m_lastSelectedObject and then releases it. Away from home it always unselects
	/// SelectedObject and destroys its SelectedUnitCircle.
	/// </summary>
	public void DoUnselect(bool reselect = false) {
		if (Main.GetInstance().IsAtPeacefulHome()) {
			if (m_isSelectionLocked) {
				return;
			}

			if (m_lastSelectedObject != null) {
				// At the end of a drag: if the spot is valid, an expanded group updates its world
				// locations; a single object is removed from its original grid location and run
				// through the start and complete building calls. If the spot is invalid, it plays
				// the invalid sound and moves the object back.
				if (m_moveHappened) {
					if (!m_validMoveLocation) {
						AudioMgr.Play(TagEnum.building, AudioClipAction.Invalid);
					}
					
					Vector3 originalMovedToPosition = m_lastSelectedObject.isobody.position;
					if (m_validMoveLocation) {
						Vector3 validBuildingFootprintBounds = m_lastSelectedObject.isobody.box;
						if (m_lastSelectedObject.IsSelectionExpanded()) {
							m_lastSelectedObject.UpdateSelectedWorldLocations(validBuildingFootprintBounds);
						} else {
							Main.GetInstance().m_world.RemoveObjectBuildingFromLocation(m_lastSelectedObject, m_originalPositionBeforeMove);
							Main.GetInstance().m_world.StartObjectBuilding(m_lastSelectedObject);
							Main.GetInstance().m_world.CompleteObjectBuilding(m_lastSelectedObject);

							// Both the old and the new footprint areas are queued for a navigation
							// refresh, using the object's box as the size of each.
							Main.GetInstance().RequestDelayedNavGridUpdate(new Bounds(m_originalPositionBeforeMove, validBuildingFootprintBounds));
							Main.GetInstance().RequestDelayedNavGridUpdate(new Bounds(originalMovedToPosition, validBuildingFootprintBounds));
						}
					} else {
						if (m_lastSelectedObject.IsSelectionExpanded()) {
							m_lastSelectedObject.MoveSelectionBack();
						} else {
							m_lastSelectedObject.isobody.KillTweens();
							m_lastSelectedObject.isobody.position = m_originalPositionBeforeMove;
						}
					}
					
					m_lastSelectedObject.display.EndFullFrontal();
					m_moveHappened = false;
					m_nudge = false;
					
					m_lastSelectedObject.display.Blip();
					
					m_lastSelectedObject.OnMoveComplete(true);
					
					m_lastSelectedObject.display.OnMoveComplete();
					m_lastSelectedObject.isobody.OnMoveComplete();
					ParticleEffectsMgr.instance.Play (TagEnum.moveComplete, m_lastSelectedObject);
					
					Main.GetInstance().noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().RebuildMesh();
					Main.GetInstance().noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().Pulse();
					
					// After a valid move, an expanded group stays selected with move mode off.
					// After an invalid one it is released. Either way the return skips the normal
					// release below.
					if (m_lastSelectedObject.IsSelectionExpanded()) {
						m_lastSelectedObject.display.SetMoveMode(false);
						if (!m_validMoveLocation) {
							m_lastSelectedObject.Unselect(reselect);
							m_lastSelectedObject = null;
							SelectedObject = null;
							currentlySelectedObject = null;
							
							ActionWinController.GetInstance().HideActionWin();
						}
						return;
					}
				}

				// The map editor is told about the outcome whenever a selection is released here,
				// even without a move; m_validMoveLocation then holds the last check that was
				// made.
				if (GlobalVars.inMapEditorMode) {
					if (!m_validMoveLocation) {
						WinMgr.GetInstance().mapEditorWin.OnInvalidPlacement(m_lastSelectedObject);
					} else if (m_validMoveLocation) {
						WinMgr.GetInstance().mapEditorWin.OnValidPlacement(m_lastSelectedObject, m_originalPositionBeforeMove);
					}
				}

				m_lastSelectedObject.display.SetMoveMode(false);
				
				if (m_lastSelectedObject.GetTagComponent().HasTag(TagEnum.moveable)) {
					MovableArrows.HideArrows(m_lastSelectedObject);
				}
				
				// Under the FTUE lock, the object stays selected and m_lastSelectedObject is kept,
				// although move mode and arrows are cleared.
				if (!IsFTUESelectionLocked) {
					m_lastSelectedObject.display.SetSelectMode(false);
					m_lastSelectedObject.Unselect(reselect);
					m_lastSelectedObject = null;
					currentlySelectedObject = null;
					SelectedObject = null;
					ActionWinController.GetInstance().HideActionWin();
				}
			}
		} else {
			// always deselect the selected object, even if we're locked
			if (SelectedObject != null) {
				SelectedObject.Unselect();
			}

			if (SelectedObject != null) UnityEngine.Object.Destroy(SelectedObject.GetComponent<SelectedUnitCircle>());
			SelectedObject = null;
		}
	}
	private Vector3 getFirstIsoTouchPoint(IInput finger) {
		return getFirstIsoTouchPoint(finger.Position);
	}
	private Vector3 getFirstIsoTouchPoint(Gesture gesture) {
		return getFirstIsoTouchPoint(gesture.Position);
	}
	/// <summary>
	/// Converts the screen point to world space with the main camera at z 0, then to iso
	/// coordinates.
	/// </summary>
	private Vector3 getFirstIsoTouchPoint(Vector2 vector2) {
		return IsoTransform.getInstance().screenToIso(MainCamera.ScreenToWorldPoint(new Vector3(vector2.x, vector2.y, 0)));
	}
	
	void DoMoveToScreenPosition(Vector2 vector) {
		DoMove(getFirstIsoTouchPoint(vector), false);
	}
	public void SetMoveHappened(bool happened) {
		m_moveHappened = happened;
	}
	public bool GetMoveHappened() {
		return m_moveHappened;
	}
	public void SetValidMoveLocation(bool valid) {
		m_validMoveLocation = valid;
	}
	
	private Vector3 m_originalPositionBeforeMove;
	/// <summary>
	/// Starts or continues a drag of SelectedObject toward newPosition, clamped by
	/// Util.EntityClamp. The first call records the original position and fires the move-start
	/// hooks; later calls report OnMoving. It returns silently when nothing is selected, when the
	/// rail step disables movement, or when the entity lacks the moveable tag outside god mode.
	/// </summary>
	public void DoMove(Vector3 newPosition, bool nudge = false) {
		if (SelectedObject == null) {
			return;
		}
		
		if (RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.CurrentStep().HasTags(TagEnum.disable_movement)) {
			return;
		}

		if (!Main.godMode) {
			Tag tag = SelectedObject.GetTagComponent();
			if (tag == null) {
				return;
			}
			if (!tag.HasTag(TagEnum.moveable)) {
				return;
			}
		}

		m_nudge = nudge;
		
		Vector3 snappedPosition = Util.EntityClamp(SelectedObject, newPosition);
		if (!m_moveHappened) {
			SelectedObject.display.SetMoveMode(true);
			m_originalPositionBeforeMove = SelectedObject.isobody.position;
			SelectedObject.display.OnMoveStart();
			SelectedObject.isobody.OnMoveStart();
			SelectedObject.OnMoveStart();
		} else {
			SelectedObject.OnMoving(snappedPosition);
		}
		if (SelectedObject.IsSelectionExpanded()) {
			// Expanded selections move using the touch-down object's position, so
			// m_touchDownObject must be set while this path runs. OnSwipe checks it before
			// calling.
			SelectedObject.MoveSelection(m_touchDownObject.isobody.position, snappedPosition);
		} else {
			SelectedObject.isobody.TweenToPosition(snappedPosition);
		}
		m_moveHappened = true;
		
		// Validity is recomputed on every call, so the value left after the last call decides the
		// commit. A single object also gets a green or red footprint.
		if (SelectedObject.IsSelectionExpanded()) {
			m_validMoveLocation = SelectedObject.CanPlaceSelection();
		} else {
			bool validBuildLocation = Util.BuildingPlacementAllowed(SelectedObject);
			if (!validBuildLocation) {
				SelectedObject.display.SetFootprintColor(Color.red);
				m_validMoveLocation = false;
			} else {
				SelectedObject.display.SetFootprintColor(Color.green);
				m_validMoveLocation = true;
			}
		}
		
		if (GlobalVars.inMapEditorMode) {
			WinMgr.GetInstance().mapEditorWin.OnObjectMove(SelectedObject, m_validMoveLocation);
		}
	}

	void SummonTroop(TroopModel tm, Vector3 position) {
		TroopRequest request = new TroopRequest();;
		request.model = tm;
		request.position = position;
		Main.GetInstance().QueueTroopRequest(request);
	}
	/// <summary>
	/// Deploys the active troop or casts the active spell at isoPos. With no active troop, it stops
	/// with a message unless a spell is active and is either held or a combat tactic. The message
	/// tells whether troops are used up or a different one must be chosen.
	/// </summary>
	void DoBattleAction(Vector3 isoPos) {
		Vector3 newIsoPos = isoPos;
		bool persist = true;

		TroopMgr tm = Main.GetInstance().troopMgr;
		BattleMgr bm = Main.GetInstance().battleMgr;
		if (!tm.HasActiveTroop() && (SpellMgr.instance.ActiveSpell == TagEnum.NULL || (!SpellMgr.instance.HasSpells && SpellConfig.Get(SpellMgr.instance.ActiveSpell) != null && !SpellConfig.Get(SpellMgr.instance.ActiveSpell).combatTactic))) {
			if (!tm.HasTroops()) {
				GlobalMessage.Add(String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_deployed_all_troops"), UIMarkup.errorColor));
			} else {
				GlobalMessage.Add(String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_select_diff_troop"), UIMarkup.errorColor));
			}
			return;
		}
		
		Util.TroopDropResult troopResult = Util.CanPlaceTroops(newIsoPos);
		// An invalid drop spot only blocks troops, not spells. CanPlaceTroopsNearby can move
		// newIsoPos to a usable spot through the ref argument.
		if (troopResult != Util.TroopDropResult.OK && SpellMgr.instance.ActiveSpell == TagEnum.NULL && !Util.CanPlaceTroopsNearby(isoPos, ref newIsoPos)) {
			if (troopResult == Util.TroopDropResult.NoTroopZone) {
				Main.GetInstance().noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().Pulse();
				GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_troop_zone"));
			} else {
				GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_invalid_drop"));
			}
			return;
		}
		
		if (SpellMgr.instance.ActiveSpell == TagEnum.NULL) {
			if (tm.HasActiveTroop()) {
				TroopRequest request = new TroopRequest();;
				request.model = tm.RequestActiveTroop();
				request.position = newIsoPos;
				Main.GetInstance().QueueTroopRequest(request);
				Main.GetInstance().pm.OnTroopDeployed(request.model.troopType);
				AudioMgr.Play(request.model.troopType, request.model.level, AudioClipAction.Place);
			}
		} else if (!SpellMgr.instance.SpellInventory.ContainsKey(SpellMgr.instance.ActiveSpell) && !SpellConfig.Get(SpellMgr.instance.ActiveSpell).combatTactic) {
			GlobalMessage.Add(String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_out_of_spell"), UIMarkup.errorColor, SpellMgr.instance.GetDisplayName(SpellMgr.instance.ActiveSpell)));
			persist = false;
		} else {
			// perpetual_rally is only queued while at least one player troop is alive.
			if (SpellMgr.instance.ActiveSpell == TagEnum.perpetual_rally) {
				bool have_troop = false;
				var troops =  Main.GetInstance().tagQuery.Get(TagEnum.player_troop);
				foreach (EntityController troop in troops) {
					if (!troop.IsDead()) {
						have_troop = true;
						break;
					}
				}
				//if no troops; cannot place; dosen't cost the spell to  place; placement will just fail.
				if(have_troop == true) {
					Main.GetInstance().QueueSpellCast(SpellMgr.instance.ActiveSpell, newIsoPos, null);
				} else {
					GlobalMessage.Add(String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("no_troops")));
					persist = false;
				}
			} else {
				Main.GetInstance().QueueSpellCast(SpellMgr.instance.ActiveSpell, newIsoPos, null);
			}
		}
		
		if (!bm.IsBattleRaging() && persist) {
			bm.SignalBattleStart();
		}
		Main.GetInstance().battleMgr.SetPlayerStartAttack();
	}
	
	public void Tick() {
	}
	
	public void ShowKeyboard() {
		bool m_hideInput = false;
		m_keyboard = TouchScreenKeyboard.Open (String.Empty, TouchScreenKeyboardType.Default, m_hideInput);		
	}
	private double m_lastSelectedTime = 0;
	/// <summary>
	/// Handles a home tap on an entity. The tap sound is skipped only for a repeat tap on the same
	/// object within DOUBLE_TAP_TIME. Active rails can block gatherables, debris or huntables
	/// entirely, and map editor mode takes the tap. Then comes harvesting, the tap listeners, and
	/// the selection change. A harvest or a selection lock skips selection and leaves
	/// m_lastSelectedTime unchanged.
	/// </summary>
	public void OnHomeObjectTap(EntityController picked) {
		if (m_lastSelectedObject != picked || Main.getTime() - m_lastSelectedTime > GlobalVars.DOUBLE_TAP_TIME) {
			AudioMgr.Play(picked.entityId, AudioClipAction.Tap);
		}

		bool didDoTapAction = false;

		if (RailsMgr.Instance.IsEnabled()) {
			if (RailsMgr.Instance.NoGather() && picked.GetTagComponent().HasTag(TagEnum.gatherable)) {
				return;
			}
			if (RailsMgr.Instance.NoDebris() && picked.GetTagComponent().HasTag(TagEnum.debris)) {
				return;
			}
			if (RailsMgr.Instance.NoHunt() && picked.GetTagComponent().HasTag(TagEnum.huntable)) {
				return;
			}
		}

		if (GlobalVars.inMapEditorMode) {
			WinMgr.GetInstance().mapEditorWin.OnObjectClick(picked);
			return;
		}

		if (picked.ShouldHarvestOnTap() && picked.CanHarvest()) {
			picked.DoHarvest();
			didDoTapAction = true;
		} else if (picked.ShouldHarvestOnTap() && !picked.CanHarvest()) {
			TagEnum res = picked.GetHarvestResourceType();
			if(res == TagEnum.TROOPS) {
				picked.AddBubbleText(Main.GetInstance().miscMessagesMgr.GetWithLoc("troop_over_cap"));
			} else if(res != TagEnum.NULL) {
				// The food and gold cap rails run only while STAT_FTUE_RESOURCES is below 1, and
				// the stat is raised by 1 so this happens once.
				if(Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_RESOURCES) < 1) {
					if(res == TagEnum.FOOD) {
						RailsMgr.Instance.Go("food_cap", true);
						Main.GetInstance().pm.SimAdd(TagEnum.STAT_FTUE_RESOURCES, 1);
					} else if(res == TagEnum.GOLD) {
						RailsMgr.Instance.Go("gold_cap", true);
						Main.GetInstance().pm.SimAdd(TagEnum.STAT_FTUE_RESOURCES, 1);
					}
				}
				picked.SetHideDisabledPick(true);
				GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_resource_limit"), UIMarkup.GetResourceTextIcon(picked.GetHarvestResourceType())));	
			}
		}

		foreach (EntityController listener in Main.GetInstance().tagQuery.Get(TagEnum.object_tap_listener)) {
			listener.OnObjectTap(picked);
		}

		if (!m_isSelectionLocked && !didDoTapAction) {
			if (m_lastSelectedObject == null || m_lastSelectedObject != picked) {

				// don't select a different object if they tapped on this one
				bool skipSelection = false;
				if (m_lastSelectedObject != null) {
					// multi drop logic
					if (m_lastSelectedObject.IsMultiDrop()) {
						if (m_lastSelectedObject.entityId != picked.entityId) {
							m_lastSelectedObject.CancelPurchase();
						} else {
							m_lastSelectedObject.MovePurchase(picked);
						}
					}
					if (m_lastSelectedObject != null && m_lastSelectedObject.IsSelectionExpanded() && m_lastSelectedObject.IsInExpandedSelection(picked)) {
						skipSelection = true;
					}
				}
				
				if (!skipSelection) {
					DoUnselect();
					DoSelect(picked);
				}
			} else if (m_lastSelectedObject != null) {
				// refresh an already selected object;
				// this code is the same thing that happens when you select an item, but for refreshes.
				m_lastSelectedObject.display.SetSelectMode(false);
				m_lastSelectedObject.display.SetSelectMode(true);
				if (m_lastSelectedObject.GetTagComponent().HasTag(TagEnum.building)) {
					ParticleEffectsMgr.instance.Play(TagEnum.buildingTap, m_lastSelectedObject);
				} else if (m_lastSelectedObject.GetTagComponent().HasTag(TagEnum.huntable)) {
					ParticleEffectsMgr.instance.Play(TagEnum.animalTap, m_lastSelectedObject);
				} else if (m_lastSelectedObject.GetTagComponent().HasTag(TagEnum.citizen)) {
					ParticleEffectsMgr.instance.Play(TagEnum.citizenTap, m_lastSelectedObject);
				} else {
					ParticleEffectsMgr.instance.Play(TagEnum.buildingTap, m_lastSelectedObject);
				}
				
				// A double tap is a second tap on the already-selected object within
				// DOUBLE_TAP_TIME of the last selection tap.
				if (Main.getTime()-m_lastSelectedTime < GlobalVars.DOUBLE_TAP_TIME) {
					OnHomeObjectDoubleTap(picked);
				}
			}

			m_lastSelectedTime = Main.getTime();
		}

		RailsMgr.Instance.OnGameObjectTap(picked);
	}

	/// <summary>
	/// While a drag is pending, the double-tap action is suppressed.
	/// </summary>
	void OnHomeObjectDoubleTap(EntityController picked) {
		if (!m_moveHappened) {
			picked.DoDoubleTapAction();
		}
	}

	/// <summary>
	/// Plays the tap effect. Then active rails get the terrain tap; otherwise multi-drop purchases
	/// are cancelled and the selection is released. Every simulated entity then receives the tap's
	/// iso position.
	/// </summary>
	void OnHomeTerrainTap() {
		if (ParticleEffectsMgr.instance != null) {
			Main.GetInstance().ParticleAttackTap(IsoTransform.iso2Screen(m_onTapIsoPos), 1f);
		}

		if (RailsMgr.Instance != null && RailsMgr.Instance.IsEnabled()) {
			RailsMgr.Instance.OnTerrainTap();
		} else {
			if (m_lastSelectedObject != null && m_lastSelectedObject.IsMultiDrop()) {
				m_lastSelectedObject.CancelPurchase();
			}
			if (SelectedObject != null && SelectedObject.IsMultiDrop()) {
				SelectedObject.CancelPurchase();
			}
			
			DoUnselect();
		}

		if (Main.GetInstance().tagQuery != null) {
			foreach (EntityController entity in Main.GetInstance().GetObjectsInSimulation()) {
				entity.OnTerrainTap(m_onTapIsoPos);
			}
		}
	}

	void OnHomeTap()
	{
		// Citizens returned for the finger position wave whether or not an object is picked.
		EntityController picked = m_helper.pickObject(m_onTapFinger, SelectedObject);

		List<EntityController> citizens = m_helper.GetCitizens(m_onTapFinger.Position);
		foreach (EntityController citizen in citizens) {
			citizen.DoWave();
		}

		if (picked != null) {
			OnHomeObjectTap(picked);
		} else {
			OnHomeTerrainTap();
		}
		
		WinMgr.GetInstance().OnHomeTap();
	}

	bool ShouldAllowAwayTap()
	{
		// Taps while visiting or in a replay are ignored.
		if (Main.GetInstance().IsVisiting() || Main.GetInstance().IsInReplay()) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// While a spell is selected or active, every tap goes to terrain handling so the spell is
	/// cast; picked objects matter only when no spell is active.
	/// </summary>
	void OnAwayTap() {
		if (!ShouldAllowAwayTap()) return;

		EntityController picked = m_helper.pickObject(m_onTapFinger, null);
		if (m_spellSelectedMode) {
			OnAwayTerrainTap();
		} else {
			if (SpellMgr.instance.ActiveSpell == TagEnum.NULL) {
				if (picked != null) {
					OnAwayObjectTap(picked);
				} else {
					OnAwayTerrainTap();
				}
			} else {
				OnAwayTerrainTap();
			}
		}
	}

	/// <summary>
	/// An away object tap acts like a terrain tap and also tells the rails system about the object.
	/// </summary>
	void OnAwayObjectTap(EntityController picked) {
		OnAwayTerrainTap();
		RailsMgr.Instance.OnGameObjectTap(picked);
	}

	void OnAwayTerrainTap() {
		Main.GetInstance().ParticleAttackTap(IsoTransform.iso2Screen(m_onTapIsoPos), 1f);

		// A donated or mercenary drop happens only when no marker of that kind exists or is queued
		// for the simulation. This stops a second drop before the first marker appears.
		if (m_selectedDonatedTroops) {
			if (Main.GetInstance().pm.HasDonatedTroops()) {
				if (Main.GetInstance().tagQuery.Get(TagEnum.donated_troops_marker).Count < 1 && !Main.GetInstance().IsInAddToSimulationQueue(TagEnum.donated_troops_marker)) {
					Util.TroopDropResult troopResult = Util.CanPlaceTroops(m_onTapIsoPos);
					if (troopResult == Util.TroopDropResult.OK) {
						Main.GetInstance().pm.DropDonatedTroops(m_onTapIsoPos);
						WinMgr.GetInstance().GetDeployTroopsWinController().OnDonatedTroopsDeployed();
						Main.GetInstance().battleMgr.OnDonatedTroopsDeployed();
						if (!Main.GetInstance().battleMgr.IsBattleRaging()) {
							Main.GetInstance().battleMgr.SignalBattleStart();
						}
						Main.GetInstance().battleMgr.SetPlayerStartAttack();
					} else {
						if (troopResult == Util.TroopDropResult.NoTroopZone) {
							Main.GetInstance().noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().Pulse();
							GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_troop_zone"));
						} else {
							GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_invalid_drop"));	
						}
					}
				} else {
					GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_donated_deployed"));
				}
			}
		} else if (m_selectedMercenaryArmy) {
			if (Main.GetInstance().tagQuery.Get(TagEnum.mercenary_army_marker).Count < 1 && !Main.GetInstance().IsInAddToSimulationQueue(TagEnum.mercenary_army_marker)) {
				Util.TroopDropResult troopResult = Util.CanPlaceTroops(m_onTapIsoPos);
				if (troopResult == Util.TroopDropResult.OK) {
					Main.GetInstance().pm.DropMercenaryArmy(m_onTapIsoPos);
					WinMgr.GetInstance().GetDeployTroopsWinController().OnMercenaryArmyDeployed();
					if (!Main.GetInstance().battleMgr.IsBattleRaging()) {
						Main.GetInstance().battleMgr.SignalBattleStart();
					}
					Main.GetInstance().battleMgr.SetPlayerStartAttack();
				} else {
					if (troopResult == Util.TroopDropResult.NoTroopZone) {
						Main.GetInstance().noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().Pulse();
						GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_troop_zone"));
					} else {
						GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_invalid_drop"));	
					}
				}
			} else {
				GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_mercs_deployed"));
			}
		} else {
			// battle action
			Vector3 onTapIso = m_onTapIsoPos;
			// The spell state is saved before the cast when logged in.
			if (SpellMgr.instance.ActiveSpell != TagEnum.NULL && Main.GetInstance().IsLoggedIn()) {
				SpellMgr.instance.ForceSave();
			}
			DoBattleAction(onTapIso);
		
			if (RailsMgr.Instance.IsEnabled()) {
				RailsMgr.Instance.OnTerrainTap();
			} else {
				DoUnselect();
			}
		}
	}

	/// <summary>
	/// Entry point for every tap, including repeat-hold taps. A rail step with the ui tag and
	/// without allow_freedom swallows the tap, and so does a debug interrupt, which opens the
	/// terminal or keyboard instead. More than one touch releases the selection before the tap is
	/// dispatched.
	/// </summary>
	void OnTap(IInput finger)
	{
		bool isStatTypeLoaded = true;

		RailsMgr rails = RailsMgr.Instance;
		if (rails.IsEnabled()) {
			RailStep step = rails.CurrentStep();
			if (step != null && step.HasTags(TagEnum.ui) && !step.HasTags(TagEnum.allow_freedom)) {
				return;
			}
		}
		if (Main.GetInstance().isInDebugInterrupt) {
			Main.GetInstance().isWaitingTerminalCommand = true;
			Main.GetInstance().hasBeenDebugInterrupted = true;
			
			if (!Util.IsReallyMobileDevice()) {
				Main.GetInstance().terminalHelper.OpenTerminal();	
			}
			if (Input.touchCount > 0) {
				ShowKeyboard();
			}
			return;
		}
		if (Input.touchCount > 3 && !GlobalVars.isShipBuild) {
			ShowKeyboard();
		}
		
		if (Input.touchCount > 1) {
			DoUnselect();
		}

		m_onTapIsoPos = getFirstIsoTouchPoint(finger);
		m_onTapFinger = finger;
		
		// if they tap while in create select mode, create an instance of the selected building
		if (m_createSelectedMode) {
			// Levels up from the entity's current level to the requested one; for example, from 1
			// to 4 is three LevelUp calls. The tap then continues into the normal dispatch below.
			EntityController entity = GameObjectFactory.CreateEntityByConfig(m_objectToCreate, Main.GetInstance().pm);
			if (entity.IsUpgradable()) {
				for (int i = entity.GetLevel(); i < m_objectToCreateLevel; i++) {
					entity.LevelUp();
				}
				entity.UpdateDisplay();
			}
			Main.GetInstance().AddToSimulation(entity);
			entity.isobody.position = m_onTapIsoPos;
			entity.OnMoveComplete(true);
		}
		
		// isStatTypeLoaded is true, so land is true while finding the next match, resetting or
		// loading a player, and the tap is then not dispatched.
		bool land = GlobalVars.inFindingNextMatch || GlobalVars.isResetting || GlobalVars.isLoadingPlayer == isStatTypeLoaded;
		if (GlobalVars.isWorldFinishedPopulating && !land) {
			if (Main.GetInstance().IsAtPeacefulHome()) {
				OnHomeTap();
			} else {
				// Taps during home defense are ignored.
				if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Home_Defense) {
					return;
				}
				OnAwayTap();
			}
		}
	}
	
	public void MoveSelected(Vector3 position) {
		if (SelectedObject != null) {
			SelectedObject.PathTo(position);
			MovementArrowAnimation ma = new MovementArrowAnimation(Camera.main.WorldToScreenPoint(IsoTransform.iso2Screen(position)));
		}
	}

	/// <summary>
	/// An active rail step with the world tag and without allow_freedom only allows entities tagged
	/// with the step's game object name. Away from home, only SelectedObject is set. At home,
	/// away_selectable entities, a locked selection and unselectable entities are refused.
	/// Otherwise the entity gets select mode, a footprint color, arrows if moveable and not being
	/// purchased, the action window and a tap effect.
	/// </summary>
	public void DoSelect(EntityController selected, bool reselect = false) {
		RailsMgr rails = RailsMgr.Instance;
		if (rails.IsEnabled()) {
			RailStep step = rails.CurrentStep();
			if (step != null && step.HasTags(TagEnum.world) && !step.HasTags(TagEnum.allow_freedom) && !selected.GetTagComponent().HasTag(Tag.GetTagFromString(step.GetGameObjectName()))) {
				return;
			}
		}
		if (selected == m_lastSelectedObject) return;

		if (!Main.GetInstance().IsAtPeacefulHome()) {
			if (selected.CanBeSelected()) {
				SelectedObject = selected;
				selected.Select();
			}
			return;
		}

		if (selected.HasTag(TagEnum.away_selectable)) {
			return;
		}
		if (m_isSelectionLocked) {
			return;
		}
		if (!selected.CanBeSelected()) {
			return;
		}
		
		if (m_lastSelectedObject != selected) {
			SelectedObject = selected;
			selected.display.SetSelectMode(true);
			
			if (Util.BuildingPlacementAllowed(selected)) {
				selected.display.SetFootprintColor(Color.green);
			} else {
				selected.display.SetFootprintColor(Color.red);
			}
			
			if (selected.CanBeSelected()) {
				selected.Select(reselect);
			}
			
			if (selected.GetTagComponent().HasTag(TagEnum.moveable) && !selected.IsPurchaseMode()) {
				MovableArrows.ShowArrows(selected);
			}
			
			ActionWinController.GetInstance().SetEntity(selected);
			
			m_lastSelectedObject = selected;
			
			if (selected.GetTagComponent().HasTag(TagEnum.building)) {
				ParticleEffectsMgr.instance.Play (TagEnum.buildingTap, selected);
			} else if (selected.GetTagComponent().HasTag(TagEnum.huntable)) {
				ParticleEffectsMgr.instance.Play (TagEnum.animalTap, selected);
			} else if (selected.GetTagComponent().HasTag(TagEnum.citizen)) {
				ParticleEffectsMgr.instance.Play (TagEnum.citizenTap, selected);
			} else {
				ParticleEffectsMgr.instance.Play (TagEnum.buildingTap, selected);
			}	

			currentlySelectedObject = SelectedObject;
		}
	}

	/// <summary>
	/// A null argument only releases the current selection.
	/// </summary>
	public void ChangeSelection(EntityController selected, bool reselect = false) {
		DoUnselect(reselect);
		if (selected != null) DoSelect(selected, reselect);
	}
	
	public void SetObjectLevel(int level) {
		m_objectToCreateLevel = level;
	}

	/// <summary>
	/// The name is turned into a tag for creation, while the on-screen message shows the raw name.
	/// </summary>
	public void CreateSelectedObject(string name) {
		m_createSelectedMode = true;
		m_objectToCreate = Tag.GetTagFromString(name);
		GlobalMessage.Add(String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("input_to_place"), name));
	}
						
	public void ToggleCreateSelectedMode(bool onoff) {
		m_createSelectedMode = onoff;
	}

	public bool isSelected(EntityController go) {
		return go == SelectedObject;
	}

	public void SpellSelected() {
		m_spellSelectedMode = true;
	}

	public void UnselectSpell() {
		m_spellSelectedMode = false;
	}

	/// <summary>
	/// A factor of 0 turns dampening off; EnableCameraDampening copies back the fixed default.
	/// </summary>
	public void DisableCameraDampening() {
		GlobalVars.MUTABLE_CAMERA_DAMPENING_FACTOR = 0.0f;
	}

	public void EnableCameraDampening() {
		GlobalVars.MUTABLE_CAMERA_DAMPENING_FACTOR = GlobalVars.IMMUTABLE_CAMERA_DAMPENING_FACTOR;
	}

	/* AUTOMATION
	 * Because of the way that our input arbitrator is written, we have to expose DoBattleAction to our
	 * automation code.
	 */
	public void Automation_DoBattleAction(Vector3 pos) {
		DoBattleAction(pos);
	}
}
