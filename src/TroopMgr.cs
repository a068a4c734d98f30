/*
 * Tracks the player's troops for each configured troop type: an encoded current count, a spent
 * count, a brought count, and a list of TroopModel snapshots. Init fills every dictionary with
 * zeros for each type in the game config. GatherTroops rebuilds the counts from the troop camps,
 * but only at a peaceful home. GatherTroopsPredefined rebuilds them from given dictionaries for
 * replays and combat tests. Requesting a troop lowers both the snapshot and the encoded count,
 * raises the spent count and sets isDirty. Capacity checks compare the population in the camps
 * with limits from player stats.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class TroopMgr
{
	/// <summary>
	/// These three values only seed troopCountCoefficients below.
	/// </summary>
	private const int FAKE_RANDOM = (int)0x075BCD15;
	private const uint COUNT_XOR1 = 0xA3A3A3A3;
	private const uint COUNT_XOR2 = 0xE1E1E1E1;

	/// <summary>
	/// Set by SetDirty when a troop is requested, and never cleared in this class.
	/// </summary>
	public bool isDirty;

	private TagEnum m_activeTroopType;
	/// <summary>
	/// Troops deployed for each type. Both gather methods set it back to zero.
	/// </summary>
	private Dictionary<TagEnum, int> m_spentTroops;

	/// <summary>
	/// Snapshots rebuilt by the gather methods. The request methods lower numTroops here separately
	/// from m_troops.
	/// </summary>
	private List<TroopModel> m_troopModels;

	public Dictionary<TagEnum, FuzzedInt> m_troops;
	/// <summary>
	/// Holds the count as of the last gather, and the request methods do not lower it.
	/// </summary>
	public Dictionary<TagEnum, int> m_broughtTroops;
	public List<TagEnum> m_generals;

	/// <summary>
	/// Static, so every TroopMgr shares it. It is keyed by troop type and then by level, and Init
	/// does not clear it.
	/// </summary>
	private static Dictionary <TagEnum, Dictionary <int, List <EntityController> > > m_preloadedTroops 
		= new Dictionary <TagEnum, Dictionary <int, List <EntityController> > >(TagEnumComparer.Instance);

	/// <summary>
	/// Every read and write of m_troops in this class passes this same static set by ref, so all
	/// stored and read counts use the same coefficients.
	/// </summary>
	public static FuzzingCoefficients troopCountCoefficients = new FuzzingCoefficients
	{
		random = FAKE_RANDOM,
		xor1 = COUNT_XOR1,
		xor2 = COUNT_XOR2
	};


    public TroopMgr()
    {
        m_troopModels = new List<TroopModel>();
        m_troops = new Dictionary<TagEnum, FuzzedInt>(TagEnumComparer.Instance);
        m_spentTroops = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_broughtTroops = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_generals = new List<TagEnum>();
    }


    public void Init()
    {
        m_troopModels.Clear();

        m_troops.Clear();
        m_spentTroops.Clear();
        m_broughtTroops.Clear();
        m_generals.Clear();

        // The keys of m_troops, m_spentTroops and m_broughtTroops all come from this config. Later
        // code indexes them directly, so an unconfigured type throws KeyNotFoundException, and Add
        // throws if two configs share an entityId.
        foreach (TroopConfig config in Main.gameConfig.troops.Values) 
		{
            m_troops.Add(config.entityId, FuzzedInt.Create(ref troopCountCoefficients, 0));
            m_spentTroops.Add(config.entityId, 0);
            m_broughtTroops.Add(config.entityId, 0);

            // m_generals is cleared above, so every Init or Reset lists the general once.
            if (config.entityId == TagEnum.general)
                m_generals.Add(config.entityId);
		}
    }

    public void Reset()
    {
        Init();
    }


    public void SetDirty()
    {
        isDirty = true;
    }


	/// <summary>
	/// GatherTroops does nothing away from a peaceful home, so there this checks the last gathered
	/// or granted counts.
	/// </summary>
	public bool HasTroops() { // These are loaded troops only
		GatherTroops();
		foreach (FuzzedInt curTroop in m_troops.Values) 
		{
			if (curTroop.Get(ref troopCountCoefficients) > 0) 
				return true;
		}
		return false;
	}

	/// <summary>
	/// Sums the live camp counts without changing any stored state.
	/// </summary>
	public int GetUpdatedTroopCount(TagEnum troopType) 
	{
		IList<EntityController> troopCamps = Main.GetInstance ().tagQuery.Get (TagEnum.troop_camp);
		
		int count = 0;
		
		foreach (EntityController troopCamp in troopCamps) {
			count += troopCamp.GetTroopCount(troopType);
		}
		
		return count;
	}

	/// <summary>
	/// Each call creates one more entity, so the list for each type and level grows by one per
	/// call.
	/// </summary>
	public void AddPreloadedTroopEntity (TagEnum troopType, int level, PlayerModel pm)
	{
		Dictionary <int, List <EntityController> > dictionary;
		
		if (!m_preloadedTroops.ContainsKey (troopType)) {
			Dictionary <int, List <EntityController> > newDictionary = new Dictionary <int, List<EntityController>>();
			
			m_preloadedTroops [troopType] = newDictionary;
			dictionary = newDictionary;
		}
		
		// Both branches read the inner dictionary back from the static map, so a map created just
		// above is the one used.
		dictionary = m_preloadedTroops [troopType];
		
		if (!dictionary.ContainsKey (level)) {
			dictionary [level] = new List <EntityController>();
		}
		
		dictionary [level].Add (CreateNewTroopEntity (troopType, level, pm));
	}
	
	private EntityController CreateNewTroopEntity (TagEnum troopType, int level, PlayerModel pm)
	{
		EntityController controller = GameObjectFactory.CreateEntityByConfig (troopType, pm);
		
		controller.SetLevel (level);
		
		return controller;
	}


	/// <summary>
	/// Iterates over a copy, so the loop is not affected if m_troopModels changes during it. Only
	/// models with troops left get a sprite hint.
	/// </summary>
	public void TroopsHintOnUseSprite(PlayerModel pm)
	{
        var tmpList = new List<TroopModel>();
        tmpList.AddRange(m_troopModels);
		foreach (TroopModel model in tmpList) 
		{
			if (model.numTroops > 0)
				GameObjectFactory.HintOnUseSprite(model.troopType, pm, model.level);
		}
	}
	
	public void GatherTroops() 
	{
		// Possibly a bug for only gathering on login.
		if (!Main.GetInstance().IsAtPeacefulHome())
			return;
		
		// The counts are rebuilt from scratch. For example, two camps holding 3 and 4 of a type
		// give m_troops 7, brought 7, spent 0, and a model with numTroops 7 at the player's level
		// and nation.
		m_troopModels.Clear();
		
		IList<EntityController> troopCamps = Main.GetInstance().tagQuery.Get(TagEnum.troop_camp);
		
		List<TagEnum> currentTroops = new List<TagEnum>(m_troops.Keys);
		
		foreach (TagEnum curEntityId in currentTroops) 
		{
			m_spentTroops[curEntityId] = 0;
			
			int newCount = 0;
			foreach (EntityController troopCamp in troopCamps) {
				newCount += troopCamp.GetTroopCount(curEntityId);
			}
			
			m_troops[curEntityId].Set(ref troopCountCoefficients, newCount);
			m_broughtTroops[curEntityId] = newCount;
			
			int level = Main.GetInstance().pm.GetTroopLevel(curEntityId);
			m_troopModels.Add(new TroopModel(curEntityId, level, Main.GetInstance().pm.GetNation(), m_troops[curEntityId].Get(ref troopCountCoefficients)));
		}
	}
	
	// Instead of Gathering troops, we take in a predefined dictionary of troops
	// called when we want to explicitly grant troops in the replay path.
	public void GatherTroopsPredefined(Dictionary<TagEnum, int> troopsToGrant, Dictionary<TagEnum, int> troopLevel, bool isCombatTest) 
	{
        // Passing false does not reset InCombatTest.
        if (isCombatTest) 
		{
            Main.GetInstance().InCombatTest = true;
        }

        m_troopModels.Clear();
        // The loop below adds back a zero for every configured type, so spent counts are complete
        // again.
        m_spentTroops.Clear();

		List<TagEnum> currentTroops = new List<TagEnum>(m_troops.Keys);

        // Reset all troops to 0.
        foreach (TagEnum curEntityId in currentTroops) 
		{
            m_troops[curEntityId].Set(ref troopCountCoefficients, 0);
            m_spentTroops[curEntityId] = 0;
            m_broughtTroops[curEntityId] = 0;
        }

        // Sort of hack.  Just set the troops that we need to set.
        foreach (var tagTrooper in troopsToGrant.Keys)
        {
            // Every key in troopsToGrant must be a configured type, or the m_troops indexer
            // throws. Types that are not listed stay at zero.
            m_troops[tagTrooper].Set(ref troopCountCoefficients, troopsToGrant[tagTrooper]);
            m_broughtTroops[tagTrooper] = troopsToGrant[tagTrooper];
        }

        foreach (TagEnum curEntityId in currentTroops) 
		{
            // Uses level 1 when no level is given. A model is built for every configured type,
            // including types with zero troops, and each one reserves a pool of one entity.
            var level = troopLevel.ContainsKey(curEntityId) ? troopLevel[curEntityId] : 1;
			TroopModel model = new TroopModel(curEntityId, level,
				Main.GetInstance().pm.GetNation(),
				m_troops[curEntityId].Get(ref troopCountCoefficients)
			);
			m_troopModels.Add(model);

            GameObjectFactory.AllocateEntityPool(model.troopType, 1);
		}		
	}

	public void SetActiveTroopType(TagEnum activeTroopType)
	{
        m_activeTroopType = activeTroopType;
	}
	
	public bool HasActiveTroop() 
	{
		// TagEnum.NULL means no troop type is selected.
		if (m_activeTroopType == TagEnum.NULL)
		{
			return false;
		}
		else
		{
			return GetActiveTroopCount() > 0;
		}
	}
	
	public int GetActiveTroopCount() 
	{
		// Logs and returns 0 for a type that is not configured, so the indexer below does not
		// throw.
		if (!m_troops.ContainsKey(m_activeTroopType)) 
		{
			DBG.Log("Troops array does not contain active troop type of " + m_activeTroopType.ToString(), DBG.LogSeverity.ERROR);
			return 0;
		}
		return m_troops[m_activeTroopType].Get(ref troopCountCoefficients);
	}

	public int GetTroopCount(TagEnum type)
	{
		// No guard here, so an unconfigured type throws KeyNotFoundException.
		return m_troops[type].Get(ref troopCountCoefficients);
	}

	public Dictionary<TagEnum, FuzzedInt> GetCurrentTroops()
	{
		return m_troops;
	}

	public Dictionary<TagEnum, int> GetBroughtTroops()
	{
		return m_broughtTroops;
	}

	/// <summary>
	/// Only raises the spent count. The encoded count and the snapshot are not changed.
	/// </summary>
	public void LogSpentTroop(TroopModel model) {
        m_spentTroops[model.troopType]++;
    }

    // Or troops or mercs.
	public TroopModel RequestActiveTroop()
	{
		// Lowers the first model of the active type. If no model matches, this returns null but
		// the count is still lowered and spent is still raised. For example, 5 archers become 4
		// and spent goes from 0 to 1.
		TroopModel returnModel = null;
		
		foreach (TroopModel model in m_troopModels)
		{
			if (model.troopType == m_activeTroopType)
			{
				--model.numTroops;
				returnModel = model;
				break;
			}
		}
		
		m_troops[m_activeTroopType].Remove(ref troopCountCoefficients, 1);
		m_spentTroops[m_activeTroopType]++;


		SetDirty();

		return returnModel;
	}

    /// <summary>
    /// Same as RequestActiveTroop, but uses the given type instead of the active one.
    /// </summary>
    public TroopModel RequestMercenary(TagEnum merc) 
	{
        TroopModel returnModel = null;

        foreach (TroopModel model in m_troopModels) {
            if (model.troopType == merc) {
                --model.numTroops;
                returnModel = model;
                break;
            }
        }

        m_troops[merc].Remove(ref troopCountCoefficients, 1);
        m_spentTroops[merc]++;

        SetDirty();

        return returnModel;
    }

	public Dictionary<TagEnum, int> GetSpentTroops()
	{
		return m_spentTroops;
	}

	public int GetSpentTroop(TagEnum key) 
	{
		if (m_spentTroops.ContainsKey(key)) {
			return m_spentTroops[key];
		}

		return 0;
	}

	public int GetNumberOfSpentTroops() 
	{
		Dictionary<TagEnum, int> spentTroops = GetSpentTroops();


		int numTroops = 0;
		foreach (KeyValuePair<TagEnum, int> pair in spentTroops) {
			numTroops += pair.Value;
		}
		return numTroops;
	}
	
	public List<TroopModel> GetTroops()
	{
		return m_troopModels;
	}

	public List<TagEnum> GetGenerals()
	{
		return m_generals;
	}

	/// <summary>
	/// Includes mercenary models with zero troops.
	/// </summary>
	public List <TroopModel> GetMercenaries ()
	{
		List <TroopModel> returnList = new List <TroopModel> ();
		
		foreach (TroopModel trpModel in m_troopModels) {
			if (TroopConfig.GetType (trpModel.troopType) == TagEnum.mercenary)
				returnList.Add (trpModel);
		}
		
		return returnList;
	}
	
	/// <summary>
	/// Adds up each camp's population figure, not the number of units.
	/// </summary>
	public int GetTotalTroopPopulation ()
	{
		int returnCount = 0;
		
		IList <EntityController> troopCamps = Main.GetInstance ().tagQuery.Get (TagEnum.troop_camp);
		
		foreach (EntityController curCamp in troopCamps)
			returnCount += curCamp.GetTroopPopulation ();
		
		return returnCount;
	}
	
	/// <summary>
	/// Each type's mercenary cost at its current upgrade level, times its count, plus mercenaries
	/// still queued in mercenary camps. For example, cost 2 times 3 troops plus 1 queued gives 7.
	/// </summary>
	public int GetTotalMercenaryPopulation ()
	{
		GatherTroops ();
		
		List <TagEnum> currentTroops = new List <TagEnum> (m_troops.Keys);
		int count = 0;
		
		foreach (TagEnum curTroop in currentTroops) 
		{
			count += TroopConfig.GetMercenaryCost (curTroop, TroopConfig.GetUpgradeLevel (curTroop)) * m_troops [curTroop].Get (ref troopCountCoefficients);
		}


        IList<EntityController> mercCamps = Main.GetInstance().tagQuery.Get(TagEnum.mercenary_camp);

        foreach (EntityController mercCamp in mercCamps) {
            count += mercCamp.GetQueuedMercenaryCount();
        }
			
		return count;
	}

	// Getting mercs gathers troops first so the counts are up to date.
	public Dictionary <TagEnum, int> GetActiveMercenaries ()
	{
		GatherTroops ();
		
		Dictionary <TagEnum, int> returnDict = new Dictionary <TagEnum, int> ();
		
		foreach (TagEnum curMercType in m_troops.Keys) 
		{
			// Only mercenary types with at least one troop are added.
			if (TroopConfig.GetType (curMercType) == TagEnum.mercenary && m_troops [curMercType].Get (ref troopCountCoefficients) > 0)
				returnDict [curMercType] = m_troops [curMercType].Get (ref troopCountCoefficients);
		}
		
		return returnDict;
	}
	
	public bool IsAtTroopCapacity ()
	{
        return GetTotalTroopPopulation() >= GetTroopCapacity();
    }

    public bool IsAtTroopCapacityNoWarning() {
        return GetTotalTroopPopulation() >= GetTroopCapacityNoWarning();
    }
	
	public bool HasRoomFor (TroopBucket troopBucket)
	{
		// A general always fits. Otherwise, with capacity 20, population 18 and a bucket of 3, the
		// check is 20 >= 21, which is false.
		return (this.GetTroopCapacity () >= this.GetTotalTroopPopulation () + troopBucket.Population || TroopConfig.GetType(troopBucket.Type) == TagEnum.general);
	}

    public int GetTroopCapacityNoWarning() {
        int cap = Main.GetInstance().pm.GetTotalMaxStat(TagEnum.TROOPS);
        int addedCap = Main.GetInstance().pm.GetTotalStat(TagEnum.BONUS_TROOP_PERCENT);
        // A percentage bonus is applied only when it is positive. For example, cap 100 with bonus
        // 25 becomes (int)(100 * 1.25) = 125, and the cast truncates any fraction.
        if (addedCap > 0) {
            cap = (int)(cap * ((100 + addedCap) / 100f));
        }

        return cap;
    }
	
	public int GetTroopCapacity ()
	{
		int returnCount = this.GetTroopCapacityNoWarning();
		
		// A zero or negative capacity is logged but still returned.
		if (returnCount <= 0)
			DBG.Log("TROOP CAPACITY IS " + returnCount, DBG.LogSeverity.SEVERE);
		
		return returnCount;
	}

	public TagEnum GetActiveGeneral ()
	{
		GatherTroops ();

		List <TagEnum> generalNames = new List <TagEnum> (m_troops.Keys);
		
		foreach (TagEnum curGeneralName in generalNames) 
		{
			// Returns the first general with a positive count in dictionary order, or TagEnum.NULL
			// if none has troops.
			if (m_troops [curGeneralName].Get (ref troopCountCoefficients) > 0 
					&& TroopConfig.GetType (curGeneralName) == TagEnum.general)
				return curGeneralName;
		}

		return TagEnum.NULL;
	}
}
