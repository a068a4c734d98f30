/*
 * Spreads lucky draws across a cycle by drawing from a virtual bag of counts rather than making
 * independent rolls. MarbleBagData holds the counts and is what GetSaveData returns and LoadData
 * rebuilds; RefillBag resets the removed counts for a new cycle.
 */
using UnityEngine;
using JsonFx.Json;
using System.Collections.Generic;

public class MarbleBagData
{
    public int numTotalMarbles = 1;
    public int numLuckyMarbles = 0;//0-bagsize

    public int numTotalMarblesRemoved = 0;
    public int numLuckyMarblesRemoved = 0;
}

/// <summary>
///  Have X lucky marbles in the bag and Y marbles total. Draw from the bag without replacement. 
/// </summary>
public class MarbleBag
{
    MarbleBagData m_data;

    public MarbleBag()
    {
        m_data = new MarbleBagData();
    }

    public void SetNumLuckyMarbles(int amount)
    {
        //1 lucky marble for every 10 normal marbles would be 10/100
        m_data.numLuckyMarbles = amount;
    }

    public void SetBagSize(int size)
    {
        m_data.numTotalMarbles = size;
    }

    public int GetNumLuckyMarbles()
    {
        return m_data.numLuckyMarbles;
    }

    public int GetBagSize()
    {
        return m_data.numTotalMarbles;
    }

    /// <summary>
    /// Example with bag size 10 and 2 lucky: each draw succeeds with the fixed chance 0.2 until
    /// both lucky marbles are out, after which every draw is false; if 2 draws remain with no lucky
    /// one drawn yet, both are forced true, so a full bag yields exactly 2 lucky draws.
    /// </summary>
    public bool CheckForLuckymarble()
    {
        float chanceOfLuckyMarble = (float)m_data.numLuckyMarbles / (float)m_data.numTotalMarbles;
        int numLuckyMarblesRemaining = m_data.numLuckyMarbles - m_data.numLuckyMarblesRemoved;
        int numTotalMarblesRemaining = (m_data.numTotalMarbles - m_data.numTotalMarblesRemoved);

        if (m_data.numLuckyMarblesRemoved >= m_data.numLuckyMarbles)
        {
            m_data.numTotalMarblesRemoved++;
            return false;
        }

        if (numTotalMarblesRemaining <= numLuckyMarblesRemaining)
        {
            m_data.numLuckyMarblesRemoved++;
            m_data.numTotalMarblesRemoved++;
            return true;
        }

        if (Util.RandomFloatBetween(0.0f, 1.0f) <= chanceOfLuckyMarble)
        {
            m_data.numLuckyMarblesRemoved++;
            m_data.numTotalMarblesRemoved++;
            return true;
        }

        m_data.numTotalMarblesRemoved++;
        return false;
    }

    public bool IsBagEmpty()
    {
        return m_data.numTotalMarblesRemoved >= m_data.numTotalMarbles;
    }

    public void RefillBag()
    {
        m_data.numTotalMarblesRemoved = 0;
        m_data.numLuckyMarblesRemoved = 0;
    }

    /// <summary>
    /// Returns the live data object, so changes made to it later also change this bag.
    /// </summary>
    public object GetSaveData()
    {
        return m_data;
    }

    public void LoadData(object data)
    {
        // Data without a numLuckyMarbles key leaves the current counts untouched.
        if (!(data as Dictionary<string, object>).ContainsKey("numLuckyMarbles"))
        {
            return;
        }

        m_data = JsonReader.CoerceType<MarbleBagData>(data);
    }
}
