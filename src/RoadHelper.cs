/*
 * Drives how one road entity looks and keeps it in step with its neighbours. The road picks a
 * sprite state from which of its four orthogonal neighbour tiles hold live roads. Redraw requests
 * only set a dirty flag, and FixedUpdate redraws at most once per tick. Moving a road refreshes
 * the tiles around both its old and new positions and rechecks town hall connections. OnLevelUp
 * brings every road in the world to a level stored in the player's attributes. A pooled glow
 * sprite marks road buff mode.
 */
using System.Collections.Generic;

using UnityEngine;

public class RoadHelper
{
	#region initial

	private EntityController ec;

	public RoadHelper (EntityController ec)
	{
		this.ec = ec;
	}

	#endregion

	/// <summary>
	/// Static, so it is shared by every road's helper; it is set during one OnLevelUp sweep and
	/// cleared when that sweep ends.
	/// </summary>
	private static bool m_firstOnLevelUp = false;

	#region instance properties

	/// <summary>
	/// Lets many UpdateDisplay calls in one tick collapse into a single _UpdateDisplayRoad run in
	/// the next FixedUpdate.
	/// </summary>
	private bool m_dirty = false;

	/// <summary>
	/// Recorded in OnMoveStart so that OnMoveComplete can refresh the neighbours of the tile the
	/// road left.
	/// </summary>
	private Vector3 m_moveStartLocation;

	private bool m_occupied = false;

	#endregion

	#region road buff stuff

	private GameObject roadBuffSprite;

	public void StartRoadBuffMode ()
	{
		// Keeps at most one glow sprite per road, and none while the entity's game object is
		// inactive.
		if (roadBuffSprite == null && ec.gameObject.activeSelf) {
			roadBuffSprite = GameObjectFactory.createSpriteByConfig ("road_glow");
			roadBuffSprite.SetActive (true);
			Vector3 pos = IsoTransform.iso2Screen (ec.isobody.position);
			pos.z = 100f;
			roadBuffSprite.transform.localPosition = pos;
		}
	}

	public void EndRoadBuffMode ()
	{
		if (roadBuffSprite != null) {
			// The sprite goes back to the pool under the same key it was created with, and the
			// field is cleared so a later StartRoadBuffMode can take a new one.
			GameObjectFactory.AddToSpritePool ("road_glow", roadBuffSprite);
			roadBuffSprite = null;
		}
	}

	#endregion

	public void FixedUpdate ()
	{
		if (m_dirty) {
			m_dirty = false;
			_UpdateDisplayRoad ();
		}
	}

	private List <EntityController> m_adjacentObjects;

	/// <summary>
	/// Redraws at once instead of waiting for the dirty flag; with updateAdjacentTiles it also
	/// forces a redraw of the roads on this tile and its four neighbours.
	/// </summary>
	public void ForcedUpdateDisplay (bool updateAdjacentTiles = false)
	{
		_UpdateDisplayRoad ();
		if (updateAdjacentTiles) {
			const bool kForceUpdate = true;
			UpdateAllAdjacentTiles (kForceUpdate);
		}
	}

	public void OnAddedToSimulation ()
	{
		// Levels below 1 are shown as level 1, so a level-0 road uses the "level_1_none" state.
		int level = ec.GetLevel () < 1 ? 1 : ec.GetLevel ();
		string state = "level_" + level + "_";
		ec.display.changeState (state + "none");
		UpdateDisplay ();
	}

	public void OnRemovedFromSimulation ()
	{
		EndRoadBuffMode ();
	}

	public bool IsOccupied ()
	{
		return m_occupied;
	}

	public void SetOccupied (bool occupied)
	{
		m_occupied = occupied;
	}

	public void UpdateDisplay ()
	{
		m_dirty = true;
	}

	public void StartPurchaseMode ()
	{
		int level = ec.GetLevel () < 1 ? 1 : ec.GetLevel ();
		string state = "level_" + level + "_";
		ec.display.changeState (state + "none");
	}

	private bool m_levelingUp = false;

	public void OnLevelUp ()
	{
		// Blocks re-entry on this helper while its loop below is upgrading roads.
		if (m_levelingUp) {
			return;
		}
		int playerRoadLevel = ec.GetLevel ();
		if (!m_firstOnLevelUp) {
			m_firstOnLevelUp = true;

			// On the first call of Onlevelup, set this value to the road's current level
			ec.pm.attribs.attribs ["road_level"] = playerRoadLevel.ToString ();
			TollMgr.instance.ResetHarvestTime ();
			Main.GetInstance ().SavePlayerModel ();
		}
		m_levelingUp = true;
		// The stored level is read again for every road. With a stored level of 3, a road at level
		// 2 is upgraded instantly, a road at level 4 is logged and set down to 3, and a road at
		// level 3 is left alone.
		foreach (EntityController road in Main.GetInstance().tagQuery.Get (TagEnum.road)) {
			int inventoryRoadsLevel = int.Parse(ec.pm.attribs.attribs ["road_level"]);
			int actualLevel = road.GetLevel ();
			if (actualLevel < inventoryRoadsLevel) {
				road.InstantUpgrade ();
			} else if (actualLevel > inventoryRoadsLevel) {
				DBG.Log ("road_level_mismatch road=" + actualLevel + " player=" + inventoryRoadsLevel);
				road.SetLevel (inventoryRoadsLevel);
			}
		}
		// Both flags are cleared here, so the next top-level call writes road_level again; only a
		// call made on another road while this loop runs sees the static flag set and skips that
		// write.
		m_firstOnLevelUp = false;
		m_levelingUp = false;

	}

	public void OnMoveStart (bool showRoadCircuit)
	{
		int level = ec.GetLevel () < 1 ? 1 : ec.GetLevel ();
		string state = "level_" + level + "_";
		ec.display.changeState (state + "none");
		m_moveStartLocation = ec.isobody.position;
		if (showRoadCircuit) {
			Util.ShowRoadCircuit ();
		}
	}

	/// <summary>
	/// Both the vacated tile and the new tile are refreshed, so that roads that lost or gained this
	/// neighbour change their joins. The town hall then rechecks its connections, with messages
	/// unless showMessages is false.
	/// </summary>
	public void OnMoveComplete (bool hideRoadCircuit, bool saveEntity, bool showMessages = true)
	{
		UpdateAllAdjacentTiles (m_moveStartLocation, false);
		UpdateAllAdjacentTiles (ec.isobody.position, false);
		if (hideRoadCircuit) {
			Util.HideRoadCircuit ();
		}
		UpdateDisplay ();
		if (saveEntity) {
			Main.GetInstance ().UpdateEntity (ec);
		}
		m_dirty = true;
		EntityController townHall = Util.GetCurrentWorldTownHall ();
		if (townHall != null) {
			townHall.CheckTownHallConnections (showMessages);
		}
	}

	public void Select ()
	{
		Util.ShowRoadCircuit ();
	}

	public void Unselect ()
	{
		Util.HideRoadCircuit ();
	}

	public void UpdateAllAdjacentTiles (bool forceUpdate = false)
	{
		UpdateAllAdjacentTiles (ec.isobody.position, forceUpdate);
	}

	/// <summary>
	/// Covers this tile (0,0) and its east, north, west and south neighbours; diagonal tiles are
	/// not touched.
	/// </summary>
	private void UpdateAllAdjacentTiles (Vector3 position, bool forceUpdate = false)
	{
		UpdateRoadAt (0, 0, position, forceUpdate);
		UpdateRoadAt (1, 0, position, forceUpdate);
		UpdateRoadAt (0, 1, position, forceUpdate);
		UpdateRoadAt (-1, 0, position, forceUpdate);
		UpdateRoadAt (0, -1, position, forceUpdate);
	}

	private void UpdateRoadAt (int posX, int posY, Vector3 origin, bool forceUpdate = false)
	{
		World world = Main.GetInstance ().GetWorld ();

		Vector3 pos = origin;
		// Offsets are whole tiles, measured in the entity's own box size, so the lookup lands on
		// the neighbouring tile's position.
		pos.x += posX * ec.isobody.box.x;
		pos.y += posY * ec.isobody.box.y;

		List<EntityController> roads = Util.GetBuildsByTagByLocation (TagEnum.road, pos, 0f);

		foreach (EntityController road in roads) {
			if (forceUpdate) {
				road.ForcedUpdateDisplay ();
			} else {
				road.UpdateDisplay ();
			}
		}
		// The world's last query list is released only after the loop has finished using it.
		world.ReleaseLastList ();
	}

	private void UpdateRoadAt (int posX, int posY)
	{
		UpdateRoadAt (posX, posY, ec.isobody.GetBaseCenter (), false);
	}

	/// <summary>
	/// Measures from isobody.position and takes the first road found on that tile; a dead road
	/// counts as no road.
	/// </summary>
	private EntityController GetAdjacentRoad (int posX, int posY)
	{
		EntityController road = null;

		Vector3 pos = ec.isobody.position;
		pos.x += posX * ec.isobody.box.x;
		pos.y += posY * ec.isobody.box.y;
		List<EntityController> roads = Util.GetBuildsByTagByLocation (TagEnum.road, pos, 0f);
		if (roads.Count > 0) {
			road = roads [0];
		}
		Main.GetInstance ().GetWorld ().ReleaseLastList ();
		if (road != null && Util.IsDead (road)) {
			road = null;
		}
		return road;
	}

	private bool IsRoadAt (int posX, int posY, Vector3 origin)
	{
		Vector3 pos = origin;
		pos.x += posX * ec.isobody.box.x;
		pos.y += posY * ec.isobody.box.y;
		List<EntityController> roads = Util.GetBuildsByTagByLocation (TagEnum.road, pos, 0f);
		Main.GetInstance ().GetWorld ().ReleaseLastList ();
		if (roads.Count > 0) {
			return true;
		} 

		return false;
	}

	private bool IsRoadAt (int posX, int posY)
	{
		return IsRoadAt (posX, posY, ec.isobody.GetBaseCenter ());
	}

	/// <summary>
	/// Each live neighbour adds a fixed suffix: east adds ne, north adds nw, south adds se and west
	/// adds sw, always in that order. For example, a level-2 road with roads to the east and south
	/// becomes "level_2_ne_se", and one with no neighbours becomes "level_2_none".
	/// </summary>
	private void _UpdateDisplayRoad ()
	{
		bool n, w, s, e;
		e = GetAdjacentRoad (1, 0) != null;
		w = GetAdjacentRoad (-1, 0) != null;
		s = GetAdjacentRoad (0, -1) != null;
		n = GetAdjacentRoad (0, 1) != null;

		int level = ec.GetLevel () < 1 ? 1 : ec.GetLevel ();
		string state = "level_" + level + "_";

		if (e && n && s && w) {
			ec.display.changeState (state + "ne_nw_se_sw");
		} else if (e && n && s && !w) {
			ec.display.changeState (state + "ne_nw_se");
		} else if (e && n && !s && w) {
			ec.display.changeState (state + "ne_nw_sw");
		} else if (e && n && !s && !w) {
			ec.display.changeState (state + "ne_nw");
		} else if (e && !n && s && w) {
			ec.display.changeState (state + "ne_se_sw");
		} else if (e && !n && s && !w) {
			ec.display.changeState (state + "ne_se");
		} else if (e && !n && !s && w) {
			ec.display.changeState (state + "ne_sw");
		} else if (e && !n && !s && !w) {
			ec.display.changeState (state + "ne");
		} else if (!e && n && s && w) {
			ec.display.changeState (state + "nw_se_sw");
		} else if (!e && n && s && !w) {
			ec.display.changeState (state + "nw_se");
		} else if (!e && n && !s && w) {
			ec.display.changeState (state + "nw_sw");
		} else if (!e && n && !s && !w) {
			ec.display.changeState (state + "nw");
		} else if (!e && !n && s && w) {
			ec.display.changeState (state + "se_sw");
		} else if (!e && !n && s && !w) {
			ec.display.changeState (state + "se");
		} else if (!e && !n && !s && w) {
			ec.display.changeState (state + "sw");
		} else if (!e && !n && !s && !w) {
			ec.display.changeState (state + "none");
		}
	}

}
