/*
 * Tracks how many troops of each type a camp entity holds, as a list of TroopData counts, and
 * turns those counts into live units. LoadObject rebuilds the list from saved dictionaries, then
 * subtracts battle losses recorded on the owner's player model. OnNewWorldWakeup spawns one entity
 * per counted unit, either snapped into formation or walked in one by one from the emissary spawn
 * point. GetSaveObject writes the counts out, and the info-bar methods report capacity figures.
 * Coroutines run on the owning EntityController, and Reset stops them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

[Serializable]
public class TroopContainerHelper {    	
    /// <summary>
    /// The owning camp. This class starts its coroutines on it and reads its player model and
    /// stats.
    /// </summary>
    EntityController ec;
	
	/// <summary>
	/// AddTroop keeps one entry per type, but LoadObject appends entries as saved without merging
	/// them.
	/// </summary>
	[SerializeField]
	List<TroopData> m_troops = null;
	
	#region Initalization
	public TroopContainerHelper(EntityController troopCamp)
	{
		ec = troopCamp;
		m_troops = new List<TroopData>();
	}
	
	#endregion
	
	#region Load / Save
	/// <summary>
	/// Stopping all coroutines on ec halts a walk-back in progress, and also any other coroutine
	/// that ec runs.
	/// </summary>
	public void Reset() 
	{
		if (m_troops != null)
		{
		    m_troops.Clear();
		}
		ec.StopAllCoroutines();
	}	
	
	/// <summary>
	/// Input that is not a dictionary array returns early and keeps the current list. Otherwise the
	/// list is replaced, entries of type NULL are logged and skipped, and ProcessBattleHistory then
	/// lowers the loaded counts by the recorded losses.
	/// </summary>
	public void LoadObject(object array)
	{
		Dictionary<string, object>[] jsonArray = array as Dictionary<string, object>[];
		if (jsonArray == null) return;
		m_troops = new List<TroopData>();
		foreach (Dictionary<string, object> obj in jsonArray) {
			TroopData td = new TroopData();
			td.LoadObject(obj);
			
			if (td.Type == TagEnum.NULL)
			{
				DBG.Log("player has NULL troop in camp model: "+ec.pm.id.id, DBG.LogSeverity.WARN);
				continue;
			}
			m_troops.Add(td);
		}
		ProcessBattleHistory();
	}

    public void OnNewWorldWakeup()
    {
        // Only at home or while visiting. After a battle, the walk-back animation is used unless
        // asset quality is SD; every other case snaps troops into place.
        if (Main.GetInstance().IsAtPeacefulHome() || Main.GetInstance().IsVisiting()) {
            if (GlobalVars.returningFromBattle && ScalabilityMgr.GetAssetQuality() != AssetQuality.SD) {
                SpawnReturningTroops();
            }
            else
            {
                SpawnTroops();
            }
		}
    }

    private void SpawnTroops()
    {
        // Clears existing simulated troops first, so repeated wakeups do not stack duplicates.
        ec.RemoveAllTroopFromSimulation();
        foreach (TroopData data in m_troops) {
            for (int i = 0; i < data.Count; i++)
            {
                EntityController newTroop = Util.AddTroopToSimulation(ec, data.Type, TroopCampHelper.MethodToFormation.NULL, false, null);
                if (newTroop != null)
                {
                    ec.AddTroopToCamp(newTroop);
                    ec.MoveTroopToFormation(newTroop, TroopCampHelper.MethodToFormation.SNAP);
                }
            }
        }
    }

    public static int counter = 0;
    /// <summary>
    /// Spawns every unit at the emissary spawn point, hidden, then walks them to formation in the
    /// coroutine. The loop runs over a copy of m_troops as it stood when spawning began.
    /// </summary>
    private void SpawnReturningTroops() {
        ec.RemoveAllTroopFromSimulation();

        EntityController camp = null;
        camp = Main.GetInstance().tagQuery.GetOne(TagEnum.emissary_spawn_point);

        List<TroopData> temp = new List<TroopData>();
        foreach (TroopData data in m_troops) {
            temp.Add(data);
        }

        List<EntityController> returningentities = new List<EntityController>();
        foreach (TroopData data in temp){
            for (int i = 0; i < data.Count; i++)
            {
                EntityController newTroop = Util.AddTroopToSimulation(ec, data.Type, TroopCampHelper.MethodToFormation.NULL, false, camp);

                if (newTroop != null) {
                    ec.AddTroopToCamp(newTroop);
                    returningentities.Add(newTroop);
                    newTroop.display.Hide();
                }

            }
        }

        ec.StartCoroutine(WalkBackOneAtATime(returningentities));
    }

    /// <summary>
    /// Waits three frames for formation, pauses every troop, then waits one more frame. Each troop
    /// is then moved, shown and unpaused, 0.5 seconds apart, so six troops finish starting about
    /// 2.5 seconds after the first. Entering map editor mode ends the loop and leaves the rest
    /// hidden and paused.
    /// </summary>
    IEnumerator WalkBackOneAtATime(List<EntityController> troops) {
        //wait for formation
        yield return 0;
        yield return 0;
        yield return 0;

        foreach (var troop in troops) {
            troop.Pause(true);
        }

        yield return 0;
        foreach (var troop in troops) {
            if (!GlobalVars.inMapEditorMode) {
                ec.MoveTroopToFormation(troop, TroopCampHelper.MethodToFormation.MOVE);
                if (!GlobalVars.inMapEditorMode) {
                    troop.display.Show();
                }
                troop.Pause(false);
                yield return new WaitForSeconds(0.5f);
            }
            else {
                break;
            }
        }
    }

    private void ProcessBattleHistory() {
        // A mercenary camp whose mercenaries were consumed is emptied outright.
        if (ec.GetTagComponent().HasTag(TagEnum.mercenary_camp) && ec.pm.battleConsumptionHistory.mercsConsumed) {
            RemoveAllTroops();
            return;
        }

        int totalSurvivors = 0;

        foreach (TroopModel data in ec.pm.battleConsumptionHistory.GetTroopsConsumed()) {
            if (data.numTroops <= 0) {
                continue;
            }

            TagEnum type = data.troopType;
            if (type == TagEnum.NULL) {
                continue;
            }

            // With the defensive bonus, recorded survivors of this type are not removed. They are
            // added to the quest total and cleared from the history.
            if (ec.pm.battleConsumptionHistory.defensiveBonus && ec.pm.battleConsumptionHistory.GetSurvivors().ContainsKey(type)) {
                int survivorsOfType = ec.pm.battleConsumptionHistory.GetSurvivors()[type];
                totalSurvivors += survivorsOfType;
                data.numTroops -= survivorsOfType;

                ec.pm.battleConsumptionHistory.ClearSurvivorsByType(type);
            }

            bool isTroopGeneral = (TroopConfig.Get(type).type == TagEnum.general);

            // Removes as many units as both the camp and the loss record allow, starting a general
            // cooldown for each general removed. Example: 5 consumed with 2 survivors leaves 3; a
            // camp holding 2 loses both, and 1 is written back.
            while (GetTroopCount(type) > 0 && data.numTroops > 0) {
                if (isTroopGeneral) {
                    int healthPercent = ec.pm.battleConsumptionHistory.generalHealthPercent;
                    ec.StartGeneralCooldown(type, healthPercent);
                }
                RemoveTroop(type);
                data.numTroops--;
            }

            ec.pm.battleConsumptionHistory.SetTroopsConsumed(data);
        }

        // Reports the survivors gathered across all types as one lifetime quest stat.
        Main.GetInstance().pm.UpdateLifetimeQuestStat(TagEnum.surviving_troops, totalSurvivors);
    }
	
	public object GetSaveObject() {
		// Builds one entry per TroopData in list order. An entry whose save object is not a
		// Dictionary<string,string> becomes null because of the as cast.
		Dictionary<string,string>[] a2 = new Dictionary<string, string>[m_troops.Count];
		int i = 0;
		foreach (var td in m_troops) {
			a2[i++] = td.GetSaveObject() as Dictionary<string,string>;
		}
        return a2;
	}
	
    public void OnRemovedFromSimulation()
    {
        Reset();
    }
	#endregion	
	
	
	#region Accessors

    /// <summary>
    /// Adding a general also makes it the camp's active general. Then either the existing entry for
    /// the type is incremented or a new entry with count 1 is added.
    /// </summary>
    public void AddTroop(TagEnum type) {
      if (TroopConfig.Get(type).type == TagEnum.general) {
            ec.SetActiveGeneral(type);
        }

        foreach (TroopData td in m_troops) {
            if (td.Type.Equals(type)) {
                td.Count++;
                return;
            }
        }

        m_troops.Add(new TroopData {Type = type, Count = 1});
    }

    /// <summary>
    /// Decrements every entry of the type that is above zero. Entries stay in the list at count 0,
    /// a zero entry logs a severe message, and a type with no entry is silently ignored.
    /// </summary>
    public void RemoveTroop(TagEnum type) {
        foreach (TroopData td in m_troops)  {
            if (td.Type.Equals(type)) {
                if (td.Count > 0) {
                    td.Count--;
                }
                else {
                    DBG.Log(string.Format("Trying to remove nonexistent troop of type: {0}", td.Type), DBG.LogSeverity.SEVERE);
                }
            }
        }
    }

    public void RemoveTroopType(TagEnum type) {
        // Collects the matches first, because removing from m_troops inside its own foreach would
        // throw InvalidOperationException.
        List<TroopData> removedTroopData = new List<TroopData>();
        foreach (TroopData td in m_troops) {
            if (td.Type.Equals(type)) {
                removedTroopData.Add(td);
            }
        }

        foreach (TroopData td in removedTroopData)
        {
            m_troops.Remove(td);
        }
    }

    public void RemoveAllTroops() {
        m_troops.Clear();
    }
	
	public IEnumerable<TroopData> GetTroopDataList() {
		// Returns the live list, so callers see later changes.
		return m_troops;
	}

	public int GetTroopPopulation() {
		int tpop = 0;
		foreach( TroopData td in m_troops )
		{
			// Each unit costs its queue cost at the player's upgrade level; 4 units costing 3 each
			// add 12.
			tpop += TroopConfig.GetQueueCost( td.Type, TroopConfig.GetUpgradeLevel( td.Type ) ) * td.Count;
		}
		
		return tpop;
	}

	public int GetTroopCount() {
	    int tempCount = 0;
        foreach (TroopData td in m_troops)
        {
            tempCount += td.Count;
        }
        return tempCount;
	}
	
	public int GetTroopCount( TagEnum type )
	{
		TroopData d = null;
		foreach (TroopData td in m_troops) {
		    // Uses the first entry of the type and returns 0 when there is none.
		    if (td.Type.Equals(type)) {
		        d = td;
		        break;
		    }
		}
		
		return (d != null) ? d.Count : 0; 
	}

	public int GetTroopCapacity() {
		return ec.GetMaxStats().Get(TagEnum.CONTAINED_TROOPS);
	}

	/// <summary>
	/// Compares the number of units, not their population, with the CONTAINED_TROOPS stat.
	/// </summary>
	public bool IsAtTroopCapacity() {
		return GetTroopCount() >= GetTroopCapacity();
	}
	
    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
        // Mercenary camps and castles get no bar. The bar shows totals from troopMgr, not this
        // camp's counts.
        if (Tag.HasTag(ec, TagEnum.mercenary_camp) || Tag.HasTag(ec, TagEnum.castle))
        {
            return;
        }

		InfoBarData infoBarData = new InfoBarData();
		infoBarData.max = Main.GetInstance().troopMgr.GetTroopCapacity();
		infoBarData.current = Main.GetInstance().troopMgr.GetTotalTroopPopulation();
		infoBarData.spriteId = "icon_troops_total_capacity";
		infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("troops_total_capacity");

		infoBarData.title = string.Format("{0} / {1}", infoBarData.current, infoBarData.max);
		
		infoBarDataList.Add(infoBarData);		
    }

    public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
    {
        if (Tag.HasTag(ec, TagEnum.mercenary_camp) || Tag.HasTag(ec, TagEnum.castle))
        {
            return;
        }

        int curLevelAmt = ec.GetCurrentLevelAmount(TagEnum.TROOPS);
        int changeLevelAmt = ec.GetNextLevelAmount(TagEnum.TROOPS);
        int maxLevelAmt = ec.GetMaxLevelAmount(TagEnum.TROOPS);
        int troopCap = Main.GetInstance().troopMgr.GetTroopCapacity();

        InfoBarData infoBarData = new InfoBarData();
        infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("troops_capacity");
        infoBarData.current = curLevelAmt;
        infoBarData.max = maxLevelAmt;
        infoBarData.spriteId = "icon_troops_capacity";
        infoBarData.title = troopCap.ToString();
        // The change is shown only when the next level raises capacity.
        if (changeLevelAmt > 0)
        {
            infoBarData.changedAmount = changeLevelAmt.ToString();
        }

        infoBarDataList.Add(infoBarData);
    }

    #endregion
}
