/*
 * Lets a player grow a selection from one anchor entity to connected neighbors of the same kind,
 * then move, rotate, upgrade or stash them as a group. The first expand probes the anchor's four
 * axis neighbors and records which directions had one, and later expands grow ring by ring along
 * only those directions. A move calls OnMoveStart, which snapshots positions, then MoveSelection
 * or RotateSelection with CanPlaceSelection, and then either MoveSelectionBack or
 * UpdateSelectedWorldLocations and OnMoveComplete. The anchor is in the selected set, but most
 * per-entity move and stash steps skip it.
 */
using System.Collections.Generic;
using UnityEngine;

public class ExpandSelectionHelper {
	/// <summary>
	/// Set only when a first expand found a neighbor; Stash and Unselect clear it.
	/// </summary>
	private bool m_selectionExpanded;
	private HashSet<EntityController> m_selected;
	/// <summary>
	/// Keyed by uniqueId and created lazily, so MoveSelectionBack and UpdateSelectedWorldLocations
	/// rely on OnMoveStart having run.
	/// </summary>
	private Dictionary<int, Vector3> m_previousPositions;
	/// <summary>
	/// GetNeighbors looks only along these, so a row grows only along its own line.
	/// </summary>
	private List<Vector3> m_directions;
	
	#region UI-related methods
	private EntityController ec;
	public ExpandSelectionHelper(EntityController ec) {
		this.ec = ec;
		m_selected = new HashSet<EntityController>();
		m_directions = new List<Vector3>();
	}
	
	public bool IsSelectionExpanded() {
		return m_selectionExpanded;
	}
	
	public bool IsInExpandedSelection(EntityController entity) {
		return m_selected.Contains(entity);
	}
	
	/// <summary>
	/// Stashes every member except the anchor, saves player state once and resets, so the next
	/// expand starts fresh.
	/// </summary>
	public void Stash() {
		if (m_selectionExpanded) {
			foreach (EntityController entity in m_selected) {
				if (entity != ec) {
					entity.display.SetMoveMode(false);
					entity.display.SetSelectMode(false);
					entity.Stash(false, false);
				}
			}
			Main.GetInstance().SavePlayerState();
			m_selectionExpanded = false;
			m_selected.Clear();
			m_directions.Clear();
		}
	}
	
	/// <summary>
	/// Every member, anchor included, gets the same delta; e.g. start (2,2,0) and end (5,1,0) add
	/// (3,-1,0).
	/// </summary>
	public void MoveSelection(Vector3 start, Vector3 end) {
		if (m_selectionExpanded) {
			Vector3 diff = end - start;
			foreach (EntityController selected in m_selected) {
				selected.SetPosition(selected.isobody.position + diff);	
			}
		}
	}
	
	public void MoveSelectionBack() {
		if (m_selectionExpanded && m_previousPositions != null) {
			foreach (EntityController entity in m_selected) {
				entity.SetPosition(m_previousPositions[entity.uniqueId]);
			}
		}
	}
	
	/// <summary>
	/// Each member is tested against the whole set, and a single failure turns every footprint red.
	/// Returns false when not expanded.
	/// </summary>
	public bool CanPlaceSelection() {
		if (m_selectionExpanded) {
			bool placementAllowed = true;
			foreach (EntityController entity in m_selected) {
				if (!Util.BuildingPlacementAllowed(entity, m_selected)) {
					placementAllowed = false;
				}
			}
			Color compareColor = Color.green;
			if (!placementAllowed)
				compareColor = Color.red;
			foreach (EntityController entity in m_selected) {
				entity.display.SetFootprintColor(compareColor);
			}
			return placementAllowed;
		}
		return false;
	}
	
	public void OnMoveStart() {
		// Skipped once a move has happened, for instance after a rotation, so the snapshot keeps
		// the positions from before the first change.
		if (m_selectionExpanded && !Main.GetInstance().GameInput.GetMoveHappened()) {
			if (m_previousPositions == null) {
				m_previousPositions = new Dictionary<int, Vector3>();
			} else {
				m_previousPositions.Clear();
			}
			foreach (EntityController entity in m_selected) {
				if (entity != ec) {
					entity.display.SetMoveMode(true);
					entity.display.OnMoveStart();
					entity.OnMoveStart(false);
				}
				// The anchor is recorded too, since the later steps move it like any member.
				m_previousPositions.Add(entity.uniqueId, entity.isobody.position);
			}
		}
	}
	
	public void OnMoving(Vector3 endPosition) {
		if (m_selectionExpanded) {
			foreach (EntityController entity in m_selected) {
				if (entity != ec)
					entity.OnMoving(endPosition);	
			}
		}
	}
	
	/// <summary>
	/// All old locations are removed before any placement, so a member moving into a cell another
	/// member left is placed after that cell is cleared. Nav-grid updates are then queued for both
	/// the old and the new bounds.
	/// </summary>
	public void UpdateSelectedWorldLocations(Vector3 size) {
		if (m_selectionExpanded) {
			foreach (EntityController entity in m_selected) {
				Main.GetInstance().m_world.RemoveObjectBuildingFromLocation(entity, m_previousPositions[entity.uniqueId]);
			}
			foreach (EntityController entity in m_selected) {
				Main.GetInstance().m_world.StartObjectBuilding(entity);
				Main.GetInstance().m_world.CompleteObjectBuilding(entity);
			}
			foreach (EntityController entity in m_selected) {
				Main.GetInstance().RequestDelayedNavGridUpdate(new Bounds(m_previousPositions[entity.uniqueId], size));
				Main.GetInstance().RequestDelayedNavGridUpdate(new Bounds(entity.isobody.position, size));
			}
		}
	}
	
	/// <summary>
	/// Completes the move on non-anchor members only, passing saveEntity through.
	/// </summary>
	public void OnMoveComplete(bool saveEntity) {
		if (m_selectionExpanded) {
			
			List<EntityController> movedSelection = new List<EntityController>();
			
			foreach (EntityController entity in m_selected) {
				if (entity != ec) {
					
					// 	save it
					entity.display.EndFullFrontal();
					entity.OnMoveComplete(false, saveEntity, true);
					
					//display
					entity.display.OnMoveComplete();
					entity.display.SetMoveMode(false);
					
					movedSelection.Add(entity);
				}
			}
		}
	}
	
	/// <summary>
	/// Unlike Stash, members stay in place and nothing is saved.
	/// </summary>
	public void Unselect() {
		m_selectionExpanded = false;
		foreach (EntityController entity in m_selected) {
			entity.display.SetSelectMode(false);	
		}
		m_selected.Clear();
		m_directions.Clear();
	}
	
	/// <summary>
	/// Needs an upgradable anchor and every member at the anchor's level.
	/// </summary>
	public bool CanShowUpgradeSelection() {
		if (!m_selectionExpanded)
			return false;
		
		if (ec.AtMaxUpgrades()) {
			return false;
		}
		
		int lvl = ec.GetLevel();
		foreach (EntityController curEntity in m_selected) {
			if (curEntity.GetLevel() != lvl) {
				return false;
			}
		}
		
		return true;
	}
	
	/// <summary>
	/// The citizen check uses the anchor's single amount, while the resource check uses the summed
	/// selection cost.
	/// </summary>
	public bool CanUpgradeSelection() {
		if (Main.GetInstance().citizenManager.GetNumCitizensAvailable() < ec.NumCitizensConsumed()) {
			return false;
		}
		if (ec.pm.GetTotalStat(ec.GetUpgradeType()) < (GetUpgradeSelectionAmount())) {
			return false;
		}
		return true;
	}
	
	public int GetLowestLevelInSelection() {
		// An empty selection returns 100, and levels above 100 are reported as 100.
		int lowestLvl = 100;
		foreach (EntityController entity in m_selected) {
			if (entity.GetLevel() < lowestLvl) {
				lowestLvl = entity.GetLevel();
			}
		}
		return lowestLvl;
	}
	
	public List<EntityController> GetLowestEntitiesInSelection() {
		int lowestLvl = GetLowestLevelInSelection();
		
		List<EntityController> upgradableBuildings = new List<EntityController>();
		
		foreach (EntityController curEntity in m_selected) {
			if (curEntity.GetLevel() == lowestLvl) {
				upgradableBuildings.Add (curEntity);
			}
		}
		
		return upgradableBuildings;
	}
	
	/// <summary>
	/// Sums only lowest-level members; e.g. levels 2, 2, 3 with amounts 50, 50, 80 cost 100. An
	/// empty selection uses the anchor's own amount.
	/// </summary>
	public int GetUpgradeSelectionAmount() {
		int lowestLvl = GetLowestLevelInSelection();
		int cost = 0;
		if (m_selected.Count < 1) {
			cost =  ec.GetUpgradeAmount();
		} else {
			foreach (EntityController curEntity in m_selected) {
				if (curEntity.GetLevel() == lowestLvl) {
					cost += curEntity.GetUpgradeAmount();
				}
			}
		}
		return cost;
	}
	
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList) {
		// Rotate is offered once neighbors exist or for walls, shows during moves and is usable
		// only while expanded.
		if (ec.GetLevel() > 0) {
			ActionIconData exButton = new ActionIconData();
			
			exButton.id = "action_select_more";
			exButton.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_select_more");
			exButton.icon = "expandselection";
			
			exButton.action = () => {
				ExpandSelection();
			};
			actionIconDataList.Add(exButton);
			
			if (m_selected.Count > 0 || ec.entityId == TagEnum.wall) {
				ActionIconData rotButton = new ActionIconData();
				
				rotButton.id = "action_rotate";
				rotButton.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_rotate");
				rotButton.icon = "rotate";
				rotButton.showOnMove = true;
				
				rotButton.action = () => {
					RotateSelection();
				};
				rotButton.canDo =  () => {
					return m_selectionExpanded;
				};
				
				actionIconDataList.Add(rotButton);
			}
		}
	}
	
	public void FillSecondaryActionIconDataList(List<ActionIconData> actionIconDataList) {
		if (ec.GetLevel () > 0 && ec.HasNextUpgradeLevel() && m_selectionExpanded) {
			ActionIconData upgradeButton = new ActionIconData();
			
			upgradeButton.id = "action_upgrade";
			upgradeButton.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_upgrade");
			upgradeButton.icon = "upgrade";
			upgradeButton.costType = ec.GetUpgradeType();
			upgradeButton.cost = GetUpgradeSelectionAmount();
			upgradeButton.citizensConsumed = ec.NumCitizensConsumed();
			
			upgradeButton.action = () => {
				WinMgr.GetInstance().ShowUpgradeWin(m_selected, ec);
			};
			
			actionIconDataList.Add(upgradeButton);
		}
	}
	#endregion
	
	#region business logic
	private void ExpandSelection() {
		if (!m_selectionExpanded) {
			// If no neighbor is found, m_selected and m_directions stay empty and the state stays
			// collapsed.
			SetExpandDirections();
			if (m_selected.Count > 0) {
				//must change state after the 4 calls to SetExpandDirections() not before
				m_selected.Add(ec);
				MovableArrows.HideArrows(ec);
				m_selectionExpanded = true;
			} else {
				return;
			}
		} else {
			//grow selection, select next ring of neighbors
			HashSet<EntityController> newNeighbors = new HashSet<EntityController>();
			foreach (EntityController entity in m_selected) {
				foreach (EntityController obj in GetNeighbors(entity)) {
					if (!m_selected.Contains(obj) && !newNeighbors.Contains(obj)) {
						obj.display.SetSelectMode(true);
						newNeighbors.Add(obj);
					}
				}
			}
			m_selected.UnionWith(newNeighbors);
		}
	}
	
	private void RotateSelection() {
		if (m_selectionExpanded) {
			if (!Main.GetInstance().GameInput.GetMoveHappened()) {
				ec.OnMoveStart(true);
				ec.display.SetMoveMode(true);
				ec.display.OnMoveStart();
			}
			Vector2 com = Util.GetCenterOfMass(m_selected);
			foreach (EntityController entity in m_selected) {
				Vector3 iso = entity.isobody.position;

				// A relative offset (dx, dy) from the center of mass becomes (dy, -dx), a quarter
				// turn; e.g. with center (2,1), the point (3,1) moves to (2,0).
				Util.DoDirectMove(entity, new Vector3(iso.y + com.x - com.y,
				                                      -iso.x + com.x + com.y,
				                                      iso.z), m_selected);
				entity.Rotate();
			}
			// Flagging the move keeps a later OnMoveStart from overwriting the original snapshot.
			Main.GetInstance().GameInput.SetMoveHappened(true);
			Main.GetInstance().GameInput.SetValidMoveLocation(CanPlaceSelection());
		}
	}
	
	public void DoDoubleTapAction() {
		ExpandSelection();
	}
	
	/********** Makes use of identical entities neighbors **********/
	private List<EntityController> GetNeighbors(EntityController selected) {
		List<EntityController> neighbors = new List<EntityController>();
		foreach (Vector3 dir in m_directions) {
			IList<EntityController> results;
			
			// Pathway's entity id is gate_base therefore a bit of a fix
			if (selected.entityId == TagEnum.gate_base) {
				results = Util.GetBuildsByTagByLocation(TagEnum.wall,
				                                        (selected.isobody.position) + dir, 0);
			} else {
				results = Util.GetBuildsByTagByLocation(selected.entityId,
				                                 (selected.isobody.position) + dir, 0);
			}
			Main.GetInstance().GetWorld().ReleaseLastList();
			
			//could be multiple results, but I only need the first
			if (results.Count > 0) {
				neighbors.Add(results[0]);
			}
		}
		return neighbors;
	}
	
	/********** Getter Methods *********/
	public HashSet<EntityController> GetAllSelected() {
		return m_selected;
	}
	
	/// <summary>
	/// Checks left, right, up and down in that order, recording each direction that has a match and
	/// selecting the first match there.
	/// </summary>
	private void SetExpandDirections() {
		World world = Main.GetInstance().GetWorld();
		
		// only checking for first element in the list because the id's will not be different
		IList<EntityController> neighbors = Util.GetBuildsByTagByLocation(ec.entityId,
		                                                                 ec.isobody.position + Vector3.left, 0);
		world.ReleaseLastList();
		if (neighbors.Count > 0) {
			m_directions.Add(Vector3.left);
			neighbors[0].display.SetSelectMode(true);
			m_selected.Add(neighbors[0]);
		}
		
		neighbors = Util.GetBuildsByTagByLocation(ec.entityId,
		                                          ec.isobody.position + Vector3.right, 0);
		world.ReleaseLastList();
		if (neighbors.Count > 0) {
			m_directions.Add(Vector3.right);
			neighbors[0].display.SetSelectMode(true);
			m_selected.Add(neighbors[0]);
		}
		
		neighbors = Util.GetBuildsByTagByLocation(ec.entityId,
		                                          ec.isobody.position + Vector3.up, 0);
		world.ReleaseLastList();
		if (neighbors.Count > 0) {
			m_directions.Add(Vector3.up);
			neighbors[0].display.SetSelectMode(true);
			m_selected.Add(neighbors[0]);
		}
		
		neighbors = Util.GetBuildsByTagByLocation(ec.entityId,
		                                          ec.isobody.position + Vector3.down, 0);
		world.ReleaseLastList();
		if (neighbors.Count > 0) {
			m_directions.Add(Vector3.down);
			neighbors[0].display.SetSelectMode(true);
			m_selected.Add(neighbors[0]);
		}
	}
	#endregion
}
