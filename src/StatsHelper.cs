using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Keeps every stat as five parallel entries (two scrambled copies, two keys and a checksum) so a
/// changed copy can be noticed on read and rewritten from the surviving copy.
/// </summary>
public class StatsHelper
{
    private Dictionary<TagEnum, int> m_persistentStats1;
    private Dictionary<TagEnum, int> m_persistentStats2;
    private Dictionary<TagEnum, int> m_persistentStats3;
    private Dictionary<TagEnum, int> m_persistentStats4;
    private Dictionary<TagEnum, int> m_persistentStats5;

    private Dictionary<TagEnum, int> m_nonPersistentStats1;
    private Dictionary<TagEnum, int> m_nonPersistentStats2;
    private Dictionary<TagEnum, int> m_nonPersistentStats3;
    private Dictionary<TagEnum, int> m_nonPersistentStats4;
    private Dictionary<TagEnum, int> m_nonPersistentStats5;

    /// <summary>
    /// Seed for the key sequence; each encode squares it and bumps it twice, so the keys differ per
    /// write but repeat across runs.
    /// </summary>
    private int m_fakeRandom = 123456789;
  
    public StatsHelper()
    {
        m_persistentStats1 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_persistentStats2 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_persistentStats3 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_persistentStats4 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_persistentStats5 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);

        m_nonPersistentStats1 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_nonPersistentStats2 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_nonPersistentStats3 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_nonPersistentStats4 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
        m_nonPersistentStats5 = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
    }

    public int GetNumStats()
    {
        return m_persistentStats1.Count + m_nonPersistentStats1.Count;
    }

    public void Reset()
    {
        m_persistentStats1.Clear();
        m_persistentStats2.Clear();
        m_persistentStats3.Clear();
        m_persistentStats4.Clear();
        m_persistentStats5.Clear();

        m_nonPersistentStats1.Clear();
        m_nonPersistentStats2.Clear();
        m_nonPersistentStats3.Clear();
        m_nonPersistentStats4.Clear();
        m_nonPersistentStats5.Clear();
    }

    public void ResetNonPersistentStats()
    {
        //we want to clear all the non-persistent stats
        //because they don't persist
        m_nonPersistentStats1.Clear();
        m_nonPersistentStats2.Clear();
        m_nonPersistentStats3.Clear();
        m_nonPersistentStats4.Clear();
        m_nonPersistentStats5.Clear();
    }

    private void EncodeNonPersistentValue(int valToEncode,
        //store here
        out int encoded1, out int encoded2, 
        out int rand1, out int rand2, out int checksum)
    {
        // The multiply overflows without a check in the default unchecked context, which only
        // scrambles bits further.
        int tempRand1 = m_fakeRandom * m_fakeRandom; 
        m_fakeRandom++;
        int tempRand2 = m_fakeRandom * m_fakeRandom; 
        m_fakeRandom++;
        // The stored key is masked with a fixed constant so the plain key never sits in memory;
        // decode applies the same constant to recover it.
        rand1 = (int)(((uint)tempRand1) ^ 2795939494);
        rand2 = (int)(((uint)tempRand2) ^ 3890735079);

        encoded1 = valToEncode ^ tempRand1;
        encoded2 = valToEncode ^ tempRand2;

        // The checksum adds the value to its shifted bytes, e.g. 0x00000102 gives 258 + 1 = 259;
        // it only decides which copy to trust when the two disagree.
        checksum = valToEncode + (valToEncode >> 8) + (valToEncode >> 16) + 
            (valToEncode >> 24);
    }

    //returns true if both decoded values agree,
    //otherwise returns false with the first decoded value
    //if its checksum is valid, else the second one
    private bool DecodeNonPersistentValue(int read1, int read2, int rand1, int rand2, int checksum, 
        //val is what has been decoded.
        out int val)
    {
        // These constants must match the ones in EncodeNonPersistentValue or every read will look
        // damaged.
        int tempRand1 = (int)(((uint)rand1) ^ 2795939494);
        int tempRand2 = (int)(((uint)rand2) ^ 3890735079);

        int decode1 = read1 ^ tempRand1;
        int decode2 = read2 ^ tempRand2;
        if (decode1 != decode2)
        {
            // Only the first copy is checked; if it fails, the second copy is returned unchecked.
            int check1 = decode1 + (decode1 >> 8) + (decode1 >> 16) + (decode1 >> 24);
            if (check1 == checksum)
            {
                val = decode1;

                return false;
            }

            val = decode2;

            return false;
        }

        val = decode1;

        return true;
    }

    private void EncodePersistentValue(int valToEncode,
        //store here
        out int encoded1, out int encoded2, 
        out int rand1, out int rand2, out int checksum)
    {
        int tempRand1 = m_fakeRandom * m_fakeRandom; 
        m_fakeRandom++;
        int tempRand2 = m_fakeRandom * m_fakeRandom; 
        m_fakeRandom++;
        rand1 = (int)(((uint)tempRand1) ^ 3587560917);
        rand2 = (int)(((uint)tempRand2) ^ 3368601800);

        encoded1 = valToEncode ^ tempRand1;
        encoded2 = valToEncode ^ tempRand2;

        checksum = valToEncode + (valToEncode >> 8) + (valToEncode >> 16) + 
            (valToEncode >> 24);
    }

    //returns true if both decoded values agree,
    //otherwise returns false with the first decoded value
    //if its checksum is valid, else the second one
    private bool DecodePersistentValue(int read1, int read2, int rand1, int rand2, int checksum, 
        //val is what has been decoded.
        out int val)
    {
        // These constants must match the ones in EncodePersistentValue; they differ from the
        // non-persistent pair, so values can't be moved between the two sets.
        int tempRand1 = (int)(((uint)rand1) ^ 3587560917);
        int tempRand2 = (int)(((uint)rand2) ^ 3368601800);

        int decode1 = read1 ^ tempRand1;
        int decode2 = read2 ^ tempRand2;

        if (decode1 != decode2)
        {
            int check1 = decode1 + (decode1 >> 8) + (decode1 >> 16) + (decode1 >> 24);
            if (check1 == checksum)
            {
                val = decode1;

                return false;
            }

            val = decode2;

            return false;
        }

        val = decode1;

        return true;
    }

    /// <summary>
    /// Creates zero entries in all five dictionaries of both sets, so later reads by index on the
    /// other four never miss a key.
    /// </summary>
    private void CreateIfNull(TagEnum statName)
    {
        if (!m_nonPersistentStats1.ContainsKey(statName))
        {
            int non1; int non2; int non3; int non4; int non5;
            // The out arguments are passed out of order on purpose; the stores below put each one
            // into the dictionary the readers expect.
            EncodeNonPersistentValue(0, out non2, out non4, out non3, out non5, out non1);

            m_nonPersistentStats1[statName] = non3;
            m_nonPersistentStats2[statName] = non2;
            m_nonPersistentStats3[statName] = non5;
            m_nonPersistentStats4[statName] = non4;
            m_nonPersistentStats5[statName] = non1;
        }

        if (!m_persistentStats1.ContainsKey(statName))
        {
            int val1; int val2; int val3; int val4; int val5;
            EncodePersistentValue(0, out val2, out val4, out val3, out val5, out val1);

            m_persistentStats1[statName] = val3;
            m_persistentStats2[statName] = val2;
            m_persistentStats3[statName] = val5;
            m_persistentStats4[statName] = val4;
            m_persistentStats5[statName] = val1;
        }
    }

    /// <summary>
    /// Total stat is persistent plus non-persistent; only the persistent part is saved in the short
    /// save format.
    /// </summary>
    public int Get(TagEnum statName)
    {
        return GetPersistent(statName) + GetNonPersistent(statName);
    }

    private int GetPersistent(TagEnum statName)
    {
        if (m_persistentStats1.ContainsKey(statName))
        {
            // Dictionary 1 holds key 1, 3 holds key 2, 2 holds copy 1 and 4 holds copy 2; this
            // mapping must match Set and CreateIfNull.
            int m_s1 = m_persistentStats1[statName];
            int m_s2 = m_persistentStats3[statName];
            int m_s3 = m_persistentStats2[statName];
            int m_sc = m_persistentStats4[statName];

            Int32 read;

            int temp;
            // A missing checksum counts as zero, so a mismatch then falls back to the second copy
            // unless the first copy decodes to a value whose checksum is zero.
            if (!m_persistentStats5.TryGetValue(statName, out temp))
                temp = 0;

            // A failed decode re-encodes the chosen value with fresh keys, so the damaged copy is
            // repaired on read.
            if (!DecodePersistentValue(m_s3, m_sc, m_s1, m_s2, temp, out read))
            {
                //fix damaged values
                Set(statName, read);
            }

            return read;
        }

        return 0;
    }

    public int GetNonPersistent(TagEnum statName)
    {
        if (m_nonPersistentStats1.ContainsKey(statName))
        {
            int m_s1 = m_nonPersistentStats1[statName];
            int m_s2 = m_nonPersistentStats3[statName];
            int m_s3 = m_nonPersistentStats2[statName];
            int m_sc = m_nonPersistentStats4[statName];

            Int32 read;

            int tempHash;
            if (!m_nonPersistentStats5.TryGetValue(statName, out tempHash))
                tempHash = 0;

            if (!DecodeNonPersistentValue(m_s3,m_sc,m_s1,m_s2,tempHash, out read))
            {
                //fix damaged values
                SetNonPersistent(statName, read);
            }

            return read;
        }

        return 0;
    }
    
    /// <summary>
    /// Set the specified stat value.
    /// Be careful with this method as it will override
    /// any persistent stats. Try to use Update which will
    /// keep any existing stat data and just change the
    /// value by the amount you specify
    /// </summary>
    public void Set(TagEnum statName, int amount)
    {
        // NULL is silently ignored, which also drops unknown keys in LoadObject_MaxStats.
        if (statName == TagEnum.NULL)
        {
            return;
        }

        CreateIfNull(statName);

		//encoders
        int m_s1; int m_sc; int m_s2; int m_s3; int m_s4;

        int toSet = amount;
        // The out order here (copy 1, copy 2, key 1, key 2, checksum) and the stores below define
        // the layout every reader relies on.
        EncodePersistentValue(toSet, out m_s3, out m_sc, out m_s1, out m_s2, out m_s4);

        m_persistentStats1[statName] = m_s1;
        m_persistentStats2[statName] = m_s3;
        m_persistentStats3[statName] = m_s2;
        m_persistentStats4[statName] = m_sc;
        m_persistentStats5[statName] = m_s4;
    }

    /// <summary>
    /// Remove the specified stat amount.
    /// If you exceed the current stat value, 
    /// you will have discrepency between the 
    /// redundant values and the results will
    /// be missing.
    /// </summary>
    public void Remove(TagEnum statName, int amount)
    {
        // Zero or negative amounts are ignored; this only touches the persistent part.
        if (amount <= 0)
            return;

        int amnt = GetPersistent (statName);
        Set(statName, amnt - amount);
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
        // Reads and writes only the persistent part, so the non-persistent amount stays separate.
        int amnt = GetPersistent(statName);
        Set(statName, amnt + amount);
    }

    /// <summary>
    /// Add the specified stat.
    /// Will create the value if it is
    /// not already there
    /// </summary>
    public void Add(TagEnum statName, int amount)
    {
        if (amount <= 0)
            return;

        CreateIfNull(statName);
        
        // Uses only the persistent part, like Update.
        int amnt = GetPersistent (statName);
        Set (statName, amnt + amount);
    }
    
    public void AddNonPersistent(TagEnum statName, int amount)
    {
        CreateIfNull (statName);
        
        int amnt = GetNonPersistent (statName);
        SetNonPersistent (statName, amnt + amount);
    }
    
    public void RemoveNonPersistent(TagEnum statName, int amount)
    {
        // Only zero is skipped; a negative amount raises the value.
        if (amount == 0)
            return;

        int amnt = GetNonPersistent (statName);
        SetNonPersistent (statName, amnt - amount);
    }

    private void SetNonPersistent(TagEnum statName, int amount)
    {
        if (statName == TagEnum.NULL)
        {
            return;
        }

        CreateIfNull(statName);

		//encoders
        int m_s1; int m_sc; int m_s2; int m_s3; int m_s4;

        int toSet = amount;
        EncodeNonPersistentValue(toSet, out m_s3, out m_sc, out m_s1, out m_s2, out m_s4);

        m_nonPersistentStats1[statName] = m_s1;
        m_nonPersistentStats2[statName] = m_s3;
        m_nonPersistentStats3[statName] = m_s2;
        m_nonPersistentStats4[statName] = m_sc;
        m_nonPersistentStats5[statName] = m_s4;
    }

    /// <summary>
    /// Gets the object used to save the stats.
    /// This is used to store the values on the server
    /// </summary>
    public object GetFullSaveObject()
    {
        Dictionary<string, object> statsDict = new Dictionary<string, object>();

        Dictionary<string, int> persistentDict = new Dictionary<string, int>();
        // Keys come from dictionary 1, which CreateIfNull keeps in step with the other four.
        foreach (TagEnum tag in m_persistentStats1.Keys)
            persistentDict [tag.ToString ()] = this.GetPersistent (tag);

        Dictionary<string, int> nonPersistentDict = new Dictionary<string, int>();
        foreach (TagEnum tag in m_nonPersistentStats1.Keys)
            nonPersistentDict [tag.ToString ()] = this.GetNonPersistent (tag);

        statsDict ["m_persistentStats"] = persistentDict;
        statsDict ["m_nonPersistentStats"] = nonPersistentDict;

        return statsDict;
    }

    private void LoadFullObject(object objData)
    {
        Dictionary<string, object> statsDict = objData as Dictionary<string, object>;
        // Values are cast straight to int, so the deserializer must deliver boxed ints; a missing
        // section key throws.
        Dictionary<string, object> persistentStats = statsDict ["m_persistentStats"] as Dictionary<string, object>;
        foreach (KeyValuePair<string, object> item in persistentStats)
        {
            TagEnum tag = Tag.GetTagFromString (item.Key);
            this.Set (tag, (int)item.Value);
        }

        Dictionary<string, object> nonPersistentStats = statsDict ["m_nonPersistentStats"] as Dictionary<string, object>;
        foreach (KeyValuePair<string, object> item in nonPersistentStats)
        {
            TagEnum tag = Tag.GetTagFromString (item.Key);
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
        // Full saves are told apart from the old flat format only by the presence of this key.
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
        
        foreach (TagEnum stat in m_persistentStats1.Keys)
		{
			int d = GetPersistent(stat);

			// Zero values are left out, so loading this format leaves absent stats at their
			// default.
			if (d != 0)
				saveObj[stat.ToString()] = d;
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
        Dictionary<string, object> dict = objData as Dictionary<string, object>;

        if (IsFullObjectSave(objData))
        {
            LoadFullObject(objData);

            return;
        }

        // In the old flat format every entry is a persistent stat; entries containing "MAX_" are
        // skipped and logged.
        foreach (KeyValuePair<string, object> item in dict)
        {
            //this is the result of a bug
            if (!item.Key.Contains("MAX_"))
            {
                TagEnum tag = Tag.GetTagFromString(item.Key);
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
        Dictionary<string, object> dict = objData as Dictionary<string, object>;
        foreach (KeyValuePair<string, object> item in dict)
        {
            // Keys without "MAX_" stay NULL and Set ignores them, so only max entries are loaded,
            // under the stat name with the prefix removed.
            TagEnum tag = TagEnum.NULL;
            if (item.Key.Contains("MAX_"))
            {
                string statName = item.Key.Replace("MAX_", string.Empty);
                tag = Tag.GetTagFromString(statName);
            }

            this.Set(tag, (int)item.Value);
        }
    }
    
    /// <summary>
    /// Gets the debug stat usage info.
    /// This is used to display information
    /// on which stats are being used and why.
    /// This can be used to fix generated silent
    /// bugs regarding exploits
    /// </summary>
    public string GetDebugStatUsageInfo()
    {
        string s = "------ \n";

        // These print the raw stored first key, not the decoded value.
        foreach (KeyValuePair<TagEnum, int> pair in m_persistentStats1)
            s = s + "persist: " + pair.Key.ToString() + " : " + pair.Value.ToString() + " \n";

        foreach (KeyValuePair<TagEnum, int> pair in m_nonPersistentStats1)
            s = s + "nonPersist: " + pair.Key.ToString() + " : " + pair.Value.ToString() + " \n";

        s = s + "\n";

        return s;
    }
}
