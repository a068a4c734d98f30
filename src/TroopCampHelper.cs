/*
 * Assigns troops housed in a camp entity to grid slots and walks or snaps them there. Each troop's
 * slot is kept in m_consumedPositions. RequestPositionInFormation hands out slots left to right
 * from a spawn point derived from the camp's bounds. When a row fills, ShiftTroopFormation pushes
 * every mapped entry back one row, so new troops start a fresh front row. The removal methods drop
 * a troop from the map and the simulation, then RebuildTroopFormation clears the map through
 * Reset, re-adds the troops and assigns their slots again in order.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

[System.Serializable]
public class TroopCampHelper
{

	/// <summary>
	/// Column of the most recently assigned slot. Reset sets it to -1 so the first request yields
	/// column 0.
	/// </summary>
	private int m_column;

	/// <summary>
	/// x is the spacing between columns; y is the distance a row is pushed back on a shift.
	/// </summary>
	private Vector3 m_offset;

	private Vector3 m_spawnPosition;

	readonly EntityController ec; //the entity controller for the object that is using this helper - usually a TroopCamp

	/// <summary>
	/// Maps each troop in the camp to its assigned slot, or to its current position until a slot is
	/// requested.
	/// </summary>
	private Dictionary<EntityController, Vector3> m_consumedPositions;

	public enum MethodToFormation
	{
		SNAP,
		MOVE,
		PATH,
		NULL
	}

	public TroopCampHelper(EntityController troopCamp)
	{
		this.ec = troopCamp;
		m_consumedPositions = new Dictionary<EntityController, Vector3>();
	}

	public void Reset()
	{
		m_column = -1;
		// The terra cotta army uses fixed cushions. Other camps split half their width across the
		// columns: extents.x 6 with 4 columns per row gives 1.5 plus the column cushion.
		m_offset = ec.entityId == TagEnum.wonder_terra_cotta_army ? 
		new Vector3(GlobalVars.TROOP_CAMP_COLUMN_CUSHION, GlobalVars.TROOP_CAMP_ROW_CUSHION) :
			new  Vector3(ec.GetBounds().extents.x / GlobalVars.TROOP_CAMP_MAX_COLUMNS_PER_ROW + GlobalVars.TROOP_CAMP_COLUMN_CUSHION, GlobalVars.TROOP_CAMP_ROW_CUSHION);
		m_consumedPositions.Clear();
		RecalculateSpawnPosition();
	}

	public void OnAddedToSimulation()
	{
		Reset();
	}

	public void OnMoveComplete(MethodToFormation method = MethodToFormation.MOVE)
	{
		// At standard-definition quality, troops snap into place instead of walking.
		if(ScalabilityMgr.GetAssetQuality() == AssetQuality.SD)
		{
			RebuildTroopFormation(MethodToFormation.SNAP);
		}
		else
		{
			RebuildTroopFormation(MethodToFormation.MOVE);
		}
	}

	/// <summary>
	/// Moves all troops into a neat formation within a troop camp
	/// </summary>
	public void MoveTroopsIntoFormation(MethodToFormation method)
	{
		RecalculateSpawnPosition();

		var troops = new System.Collections.Generic.List<EntityController>();
		foreach(var troop in ec.GetTroops())
			troops.Add(troop);

		foreach (var troop in troops)
		{
			if(troop == null)
			{
				continue;
			}
			MoveTroopToFormation(troop, method);
		}
	}

	public static bool CanBeSelected()
	{
		return Main.GetInstance().IsAtPeacefulHome();
	}

	/// <summary>
	/// Just do animations and whatnot. No menu showing.
	/// </summary>
	public void Select()
	{
		foreach(var kv in m_consumedPositions)
		{
			kv.Key.Salute();
		}
	}

	public void DonateTroop( TagEnum troopType)
	{
		if(Main.GetInstance().IsAtPeacefulHome()) // no donating while someone attacking, so no need for all the safe removes
		{
			EntityController troopToRemove = null;

			// Only the first troop whose object name equals the type name is donated.
			foreach(var troop in m_consumedPositions.Keys)
			{
				if (troop.name == troopType.ToString())
				{
					troopToRemove = troop;
					break;
				}
			}

			if (troopToRemove != null)
			{
				m_consumedPositions.Remove(troopToRemove);
				// When WalkOffMap returns false, the troop is removed from the simulation here
				// instead.
				if(Util.WalkOffMap(troopToRemove) == false)
				{
					Main.GetInstance().RemoveFromSimulation(troopToRemove);
				}
				RebuildTroopFormation();
			}
			else
			{
				DBG.Log(string.Format("Trying to remove nonexistent troop of type: {0}", troopType), DBG.LogSeverity.SEVERE);
			}
		}
	}

	/// <summary>
	/// Removes a troop of a given type that exists within the object from the simulation.
	/// </summary>
	/// <param name="troopType">Troop type to remove.</param>
	public void RemoveTroop(TagEnum troopType)
	{
		if(Main.GetInstance().IsAtPeacefulHome())
		{
			EntityController troopToRemove = null;
			foreach(var troop in m_consumedPositions.Keys)
			{
				if (troop.name == troopType.ToString())
				{
					troopToRemove = troop;
					break;
				}
			}

			if (troopToRemove != null)
			{
				m_consumedPositions.Remove(troopToRemove);
				Main.GetInstance().RemoveFromSimulation(troopToRemove);
				RebuildTroopFormation();

			}
			else
			{
				DBG.Log(string.Format("Trying to remove nonexistent troop of type: {0}", troopType), DBG.LogSeverity.SEVERE);
			}
		}
	}

	/// <summary>
	/// Adds an unit to the troop camp
	/// </summary>
	public void AddTroopToCamp(EntityController troop)
	{
		if(troop != null)
		{
			// Dictionary.Add throws if the troop is already mapped. The stored value is the
			// troop's current position until a slot is requested.
			m_consumedPositions.Add(troop, troop.isobody.position);
		}
	}

	public void RemoveTroopType(TagEnum type)
	{
		// Matches are collected first because removing keys while enumerating the dictionary would
		// throw.
		var troopsToRemove = new List<EntityController>();
		foreach(var troop in m_consumedPositions.Keys)
		{
			if(troop.name == type.ToString())
			{
				troopsToRemove.Add(troop);
			}
		}

		foreach(var troop in troopsToRemove)
		{
			m_consumedPositions.Remove(troop);
			Main.GetInstance().RemoveFromSimulation(troop);
		}

		RebuildTroopFormation();
	}

	public void RemoveAllTroops()
	{
		foreach(KeyValuePair<EntityController, Vector3> kvp in m_consumedPositions)
		{
			Main.GetInstance().RemoveFromSimulation(kvp.Key);
		}
		// Reset clears the map, so the removed troops are no longer tracked.
		Reset();
	}

	public void MoveTroopToFormation(EntityController troop, MethodToFormation methodToFormation)
	{
		// The slot is reserved even for NULL, which leaves the troop where it is.
		Vector3 newPosition = RequestPositionInFormation(troop, methodToFormation);

		switch(methodToFormation)
		{
		case MethodToFormation.SNAP:
			troop.CancelPathing();
			troop.ForcePosition(newPosition);

			break;
		case MethodToFormation.MOVE:
		case MethodToFormation.PATH:
			troop.PathTo(newPosition);
			break;	
		}
	}

	public IEnumerable<EntityController> GetTroops()
	{
		return m_consumedPositions.Keys;
	}

	public void RebuildTroopFormation(MethodToFormation method = MethodToFormation.MOVE)
	{
		ResetTroopFormation();
		MoveTroopsIntoFormation(method);
	}

	/// <summary>
	/// Resets troop formation, re-adding the troops in their current order.
	/// </summary>
	public void ResetTroopFormation()
	{
		// The keys are copied because Reset clears the dictionary they come from.
		var troops = new List<EntityController>();
		foreach(var troop in GetTroops())
		{
			troops.Add(troop);
		}
		Reset();

		foreach (EntityController troop in troops)
		{
			AddTroopToCamp(troop );
		}
	}

	private Vector3 RequestPositionInFormation(EntityController troop, MethodToFormation methodToFormation)
	{
		bool isTerraCottaArmy = ec.entityId == TagEnum.wonder_terra_cotta_army;
		int maxColPerRow = isTerraCottaArmy ? 4 : GlobalVars.TROOP_CAMP_MAX_COLUMNS_PER_ROW;
		// Example with 4 columns per row: the fifth request raises the column to 4, which triggers
		// a shift, and the troop lands at column 0 of a new front row.
		if(++m_column >= maxColPerRow )
		{
			ShiftTroopFormation(methodToFormation);
		}

		Vector3 position = m_spawnPosition;
		position += new Vector3(m_column * m_offset.x, 0, 0);
		if(isTerraCottaArmy && m_column >= 2)
		{
			// Terra cotta columns 2 and 3 get an extra gap of 1.1 bounds extents, which splits the
			// row into two pairs.
			position.x += 1.1f * ec.GetBounds().extents.x;
		}
		m_consumedPositions[troop] = position;

		return position;
	}

	/// <summary>
	/// Shifts troop formations around to match specified slot size.
	/// </summary>
	private void ShiftTroopFormation(MethodToFormation methodToFormation)
	{
		RecalculateSpawnPosition();

		var newFormation = new Dictionary<EntityController, Vector3>();
		foreach (var pair in m_consumedPositions)
		{
			Vector3 position = pair.Value;
			// Each shift moves every mapped entry one row spacing down in y.
			position.y -= m_offset.y;
			newFormation[pair.Key] = position;

			switch(methodToFormation)
			{
			case MethodToFormation.SNAP:
				pair.Key.ForcePosition(position);
				break;
			case MethodToFormation.MOVE:
			case MethodToFormation.PATH:
				pair.Key.PathTo(position);
				break;	
			}
		}
		m_consumedPositions = newFormation;
		// Column 0 is the first slot of the freed front row, and the caller uses it directly.
		m_column = 0;
	}

	/// <summary>
	/// Recalculates the spawn position
	/// </summary>
	public void RecalculateSpawnPosition()
	{
		if(ec.entityId == TagEnum.wonder_terra_cotta_army)
		{
			m_spawnPosition = ec.isobody.position;
			// Starts near the left edge. For extents.x 5 the spawn moves left by 4, and it moves
			// up by about 43% of extents.y.
			m_spawnPosition.x -= ec.GetBounds().extents.x - ec.GetBounds().extents.x/5;
			m_spawnPosition.y += (ec.GetBounds().extents.y - ec.GetBounds().extents.y/1.75f); //move up
		}
		else
		{
			m_spawnPosition = ec.isobody.position;
			// Other camps start half an extent left of centre, plus the global camp offset.
			m_spawnPosition.x -= ec.GetBounds().extents.x / 2;
			m_spawnPosition += GlobalVars.TROOP_CAMP_OFFSET;
		}
	}
}
