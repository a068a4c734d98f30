using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;


/// <summary>
/// List-based variant that keeps each stat as a FuzzedStat scrambled with the shared coefficients
/// below; lookups are linear scans by tag.
/// </summary>
public class StatsHelper2
{
    private const int FAKE_RANDOM = 123456789;
    private const uint NON_PERSIST_XOR1 = 2795939494;
    private const uint NON_PERSIST_XOR2 = 3890735079;
    private const uint PERSIST_XOR1 = 3587560917;
    private const uint PERSIST_XOR2 = 3368601800;

    /// <summary>
    /// Reads and writes pass these by ref, so the FuzzedInt code can change the shared coefficients
    /// for every stat using them.
    /// </summary>
    public static FuzzingCoefficients nonPersistCoefficents = new FuzzingCoefficients()
    {
        random = FAKE_RANDOM,
        xor1 = NON_PERSIST_XOR1,
        xor2 = NON_PERSIST_XOR2
    };

    public static FuzzingCoefficients persistCoefficents = new FuzzingCoefficients()
    {
        random = FAKE_RANDOM,
        xor1 = PERSIST_XOR1,
        xor2 = PERSIST_XOR2
    };


    private List<FuzzedStat> m_persistentStats;
    private List<FuzzedStat> m_nonPersistentStats;

    public StatsHelper2()
    {
        m_persistentStats = new List<FuzzedStat>();
        m_nonPersistentStats = new List<FuzzedStat>();
    }

    public int GetNumStats()
    {
        return m_persistentStats.Count + m_nonPersistentStats.Count;
    }

    public void Reset()
    {
        m_persistentStats.Clear();
        m_nonPersistentStats.Clear();
    }

    public void ResetNonPersistentStats()
    {
        //we want to clear all the non-persistent stats
        //because they don't persist
        m_nonPersistentStats.Clear();
    }

    #region STAT GETTERS
    bool TryGetNonPersistent(TagEnum statName, out FuzzedStat stat)
    {
        for (int i = 0; i < m_nonPersistentStats.Count; i++)
        {
            FuzzedStat nonPersistStat = m_nonPersistentStats[i];
            if (nonPersistStat.tag == statName)
            {
                stat = nonPersistStat;
                return true;
            }
        }
        stat = FuzzedStat.NULL;
        return false;
    }

    bool TryGetPersistent(TagEnum statName, out FuzzedStat stat)
    {
        for (int i = 0; i < m_persistentStats.Count; i++)
        {
            FuzzedStat persistStat = m_persistentStats[i];
            if (persistStat.tag == statName)
            {
                stat = persistStat;
                return true;
            }
        }
        stat = FuzzedStat.NULL;
        return false;
    }

    void CreatePersistentIfNull(TagEnum statName, out FuzzedStat stat)
    {
        if (!TryGetPersistent(statName, out stat))
        {
            // Persistent and non-persistent stats must use their own coefficient set both here and
            // on every later read.
            stat = FuzzedStat.Create(ref persistCoefficents, statName, 0);
            m_persistentStats.Add(stat);
        }
    }

    void CreateNonPersistentIfNull(TagEnum statName, out FuzzedStat stat)
    {
        if (!TryGetNonPersistent(statName, out stat))
        {
            stat = FuzzedStat.Create(ref nonPersistCoefficents, statName, 0);
            m_nonPersistentStats.Add(stat);
        }
    }

    public int Get(TagEnum statName)
    {
        return GetPersistent(statName) + GetNonPersistent(statName);
    }

    int GetPersistent(TagEnum statName)
    {
        FuzzedStat stat;
        if (TryGetPersistent(statName, out stat))
        {
            return stat.fuzzedInt.Get(ref persistCoefficents);
        }
        return 0;
    }

    public int GetNonPersistent(TagEnum statName)
    {
        FuzzedStat stat;
        if (TryGetNonPersistent(statName, out stat))
        {
            return stat.fuzzedInt.Get(ref nonPersistCoefficents);
        }
        return 0;
    }
    #endregion
    #region STAT SETTERS
    public void Set(TagEnum statName, int amount)
    {
        FuzzedStat stat;
        if(!TryGetPersistent(statName, out stat))
        {
            CreatePersistentIfNull(statName, out stat);
        }
        // The lookup already creates the stat when it is absent, so the extra create call does no
        // more work.
        stat.fuzzedInt.Set(ref persistCoefficents, amount);
    }

    public void Remove(TagEnum statName, int amount)
    {
        FuzzedStat stat;
        if (!TryGetPersistent(statName, out stat))
        {
            CreatePersistentIfNull(statName, out stat);
        }
        stat.fuzzedInt.Remove(ref persistCoefficents,amount);
    }

    /// <summary>
    /// Update the specified stat by the amount.
    /// If you exceed the current stat value, 
    /// you will have discrepency between the 
    /// redundant values and the results will
    /// be missing.
    /// </summary>
    public void Update(TagEnum statName, int amount)
    {
        FuzzedStat stat;
        if (!TryGetPersistent(statName, out stat))
        {
            CreatePersistentIfNull(statName, out stat);
        }
        // Like StatsHelper.Update, this adds only to the persistent value and never reads the
        // non-persistent part.
        stat.fuzzedInt.Add(ref persistCoefficents,amount);
    }

    /// <summary>
    /// Add the specified stat.
    /// Will create the value if it is
    /// not already there
    /// </summary>
    public void Add(TagEnum statName, int amount)
    {

        FuzzedStat stat;
        if (!TryGetPersistent(statName, out stat))
        {
            CreatePersistentIfNull(statName, out stat);
        }
        stat.fuzzedInt.Add(ref persistCoefficents,amount);
    }
    
    public void AddNonPersistent(TagEnum statName, int amount)
    {
        FuzzedStat stat;
        if (!TryGetNonPersistent(statName, out stat))
        {
            CreateNonPersistentIfNull(statName, out stat);
        }
        stat.fuzzedInt.Add(ref nonPersistCoefficents,amount);
    }
    
    public void RemoveNonPersistent(TagEnum statName, int amount)
    {
        FuzzedStat stat;
        if (!TryGetNonPersistent(statName, out stat))
        {
            CreateNonPersistentIfNull(statName, out stat);
        }
        stat.fuzzedInt.Remove(ref nonPersistCoefficents,amount);
    }

    private void SetNonPersistent(TagEnum statName, int amount)
    {
        FuzzedStat stat;
        if (!TryGetNonPersistent(statName, out stat))
        {
            CreateNonPersistentIfNull(statName, out stat);
        }
        stat.fuzzedInt.Set(ref nonPersistCoefficents,amount);
    }
    #endregion STAT SETTERS

    /// <summary>
    /// Gets the object used to save the stats.
    /// This is used to store the values on the server
    /// </summary>
    public object GetFullSaveObject()
    {
        Dictionary<string, object> statsDict = new Dictionary<string, object>();

        // Keys are tag names as strings, matching the type LoadFullObject reads back.
        Dictionary<string, object> persistentDict = new Dictionary<string, object>();
        for (int i = 0; i < m_persistentStats.Count; i++)
        {
            TagEnum tag = m_persistentStats[i].tag;
            persistentDict[tag.ToString()] = this.GetPersistent(tag);
        }

        Dictionary<string, object> nonPersistentDict = new Dictionary<string, object>();
        for (int i = 0; i < m_nonPersistentStats.Count; i++)
        {
            TagEnum tag = m_nonPersistentStats[i].tag;
            nonPersistentDict[tag.ToString()] = this.GetNonPersistent(tag);
        }

        statsDict["m_persistentStats"] = persistentDict;
        statsDict["m_nonPersistentStats"] = nonPersistentDict;

        return statsDict;
    }

    private void LoadFullObject(object objData)
    {
        Dictionary<string, object> statsDict = objData as Dictionary<string, object>;
        Dictionary<string, object> persistentStats = statsDict ["m_persistentStats"] as Dictionary<string, object>;
        foreach (KeyValuePair<string, object> item in persistentStats)
        {
            TagEnum tag = Tag.GetTagFromString(item.Key);
            this.Set (tag, (int)item.Value);
        }

        Dictionary<string, object> nonPersistentStats = statsDict ["m_nonPersistentStats"] as Dictionary<string, object>;
        foreach (KeyValuePair<string, object> item in nonPersistentStats)
        {
            TagEnum tag = Tag.GetTagFromString(item.Key);
            this.SetNonPersistent (tag, (int)item.Value);
        }
    }

    /// <summary>
    /// Determines whether this object is a full save. 
    /// In previous versions, we only saved the persistent stats,
    /// now we save all of them
    /// </summary>
    /// <returns><c>true</c> if this instance is full object save the specified objData; otherwise, <c>false</c>.</returns>
    /// <param name="objData">Object data.</param>
    private bool IsFullObjectSave(object objData)
    {
        Dictionary<string, object> statsDict = objData as Dictionary<string, object>;
        return statsDict.ContainsKey ("m_nonPersistentStats");
    }

    /// <summary>
    /// Gets the save object.
    /// This is used if you only want to save stats
    /// that actually change
    /// </summary>
    public object GetSaveObject()
    {
        Dictionary<string, int> saveObj = new Dictionary<string, int>();
        
        for (int i = 0; i < m_persistentStats.Count; i++)
        {
            TagEnum stat = m_persistentStats[i].tag;
            // Unlike StatsHelper, zero values are saved too.
            saveObj[stat.ToString()] = GetPersistent(stat);
        }

        return saveObj;
    }

    /// <summary>
    /// Loads the object.
    /// If there is not a saved stat information,
    /// then it will leave it at default settings.
    /// It will also reset any isbackendvalue data so 
    /// everything will be requested from a what
    /// will most likely be overridden by the server
    /// </summary>
    /// <param name="objData">Object data.</param>
    public void LoadObject(object objData)
    {
        Dictionary<string, object> data = objData as Dictionary<string, object>;

        if (IsFullObjectSave(objData))
        {
            LoadFullObject(objData);

            return;
        }

        foreach (KeyValuePair<string, object> item in data)
        {
            //this is the result of a bug
            if (!item.Key.Contains("MAX_"))
            {   
                TagEnum tag = Tag.GetTagFromString(item.Key);
                if (tag == TagEnum.TROOPS)
                {
                    UnityEngine.Debug.Log("troops: " + (int)item.Value);
                }
                this.Set(tag, (int)item.Value);
            }
            else
                DBG.Log("Detected max stats in player save");
        }
    }

    /// <summary>
    /// Loads the object that has only max stat values on it
    /// Used when the player has inf max stats on their save
    /// to repair it
    /// </summary>
    /// <param name="objData">Object data.</param>
    public void LoadObject_MaxStats(object objData)
    {
        Dictionary<string, object> data = objData as Dictionary<string, object>;
        foreach (KeyValuePair<string, object> item in data)
        {
            TagEnum tag = TagEnum.NULL;
            if (item.Key.Contains("MAX_"))
            {
                string statName = item.Key.Replace("MAX_", string.Empty);
                tag = Tag.GetTagFromString(statName);
                if (tag == TagEnum.TROOPS)
                {
                    UnityEngine.Debug.Log("troops: " + (int)item.Value);
                }
            }

            this.Set(tag, (int)item.Value);
        }
    }
    
    /// <summary>
    /// Gets the debug stat usage info.
    /// Currently returns no information.
    /// </summary>
    public string GetDebugStatUsageInfo()
    {
        string result = string.Empty;

        return result;
    }

	
}
