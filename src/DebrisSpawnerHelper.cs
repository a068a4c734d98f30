using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using System;

public partial class DebrisSpawnerHelper
{
    private EntityController ec;
    private double m_lastSpawnTime;
    private bool m_searchForLoc;

    public DebrisSpawnerHelper(EntityController ec)
    {
        this.ec = ec;
    }

    public void Reset()
    {
        m_searchForLoc = true;
        m_lastSpawnTime = 0;
    }

    /// <summary>
    /// The age indexes the config arrays directly, so every age needs an entry in respawnRates and
    /// maxDebrisOnMap.
    /// </summary>
    public double RespawnRate()
    {
        int age = ec.GetAge();
        return ec.c.debrisSpawnerHelperConfig.respawnRates[age];
    }
    
    public int MaxDebris()
    {
        int age = ec.GetAge();
        return ec.c.debrisSpawnerHelperConfig.maxDebrisOnMap[age];
    }
    
    /// <summary>
    /// Runs at most one spawn check per Reset: m_searchForLoc is cleared after a spawn, when the
    /// map is full, when no debris tag can be chosen, or when it is too early to spawn.
    /// </summary>
    public void FixedUpdate()
    {
        if(!Main.GetInstance().IsAtPeacefulHome())
        {
            return;
        }
        if (!m_searchForLoc)
        {
            return;
        }
        
        double timeSinceLastSpawn = Main.getTime() - m_lastSpawnTime;
        // After Reset sets m_lastSpawnTime to 0, the elapsed time is measured from time zero.
        if (timeSinceLastSpawn > RespawnRate())
        {
            int numDebris = Main.GetInstance().tagQuery.Get(TagEnum.debris).Count;
            TagEnum chosenDebris = numDebris < MaxDebris() ? GetRandomDebris() : TagEnum.NULL;
            if (chosenDebris != TagEnum.NULL)
            {
                // This local ec hides the field, so the spawner itself is reached through this.ec.
                EntityController ec = GameObjectFactory.CreateEntityByConfig(chosenDebris, this.ec.pm);
                Vector3 pos = Vector3.zero;
                bool foundLocation = TryToGetDestination(out pos);
                // If no location is found, the flag stays set and the spawn is retried on the next
                // fixed update.
                if (foundLocation)
                {
                    ec.ForcePosition(pos);
                    ec.isobody.MarkPositionSafeForPersistence();
                    Main.GetInstance().AddToSimulation(ec);
                    Main.GetInstance().InsertEntity(ec);
                    m_lastSpawnTime = Main.getTime();
                    Main.GetInstance().UpdateEntity(this.ec);
                    m_searchForLoc = false;
                }
            } else {
                m_searchForLoc = false;
            }
        }
        else
        {
            m_searchForLoc = false;
        }
    }
    
    /// <summary>
    /// Only tags still under their own maximum go into the weighted pool; if every tag is at its
    /// maximum, the pool is empty and NULL is returned.
    /// </summary>
    private TagEnum GetRandomDebris()
    {
        List<TagEnum> potentialPool = new List<TagEnum>();
        int currIndex = 0;
        foreach(int debrisWeight in ec.c.debrisSpawnerHelperConfig.debrisWeights)
        {
            int currCount = Main.GetInstance().tagQuery.Get(ec.c.debrisSpawnerHelperConfig.debrisTags[currIndex]).Count;
            if(currCount < ec.c.debrisSpawnerHelperConfig.debrisMaximums[currIndex])
            {
                for(int weightIndex = 0; weightIndex < debrisWeight; weightIndex++)
                {
                    potentialPool.Add(ec.c.debrisSpawnerHelperConfig.debrisTags[currIndex]);
                }
            }
            currIndex++;
        }
        if (potentialPool.Count == 0)
        {
            return TagEnum.NULL;
        }
        int chosenIndex = Util.RandomRange(0, potentialPool.Count);
        return potentialPool[chosenIndex];
    }

    /// <summary>
    /// Tries up to 30 random cells inside the playable square (-20 to 20) and takes the first one
    /// that is completely open.
    /// </summary>
    private bool TryToGetDestination(out Vector3 pos)
    {
        for (int tries = 0; tries < 30; tries++)
        {
            pos = new Vector3(Util.RandomRangeInclusive(-20, 20), Util.RandomRangeInclusive(-20, 20), 0);
            if (Util.IsInPlayableArea(0f, pos) && Util.IsCompletelyOpenGridSquare(pos))
            {
                return true;
            }
        }
        pos = Vector3.zero;
        return false;
    }
    
    public object GetSaveObject()
    {
        var saveObject = new Dictionary<string, object>();
        saveObject["m_lastSpawnTime"] = m_lastSpawnTime.ToString(CultureInfo.InvariantCulture);
        
        return saveObject;
    }
    
    public void LoadObject(object obj)
    {
        var saveObject = obj as Dictionary<string, object>;
        m_lastSpawnTime = Util.ParseSavedDouble((string)saveObject["m_lastSpawnTime"]);
    }
}
