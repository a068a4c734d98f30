/*
 * Tracks area-of-effect sources and, for each one, the receivers registered inside its range, kept
 * in order of a key built from distance and id so the nearest live receiver can be read first.
 * Source records are pooled: Reset and UnregisterAoeSource put them back in a queue, and
 * GetNewSourceObject clears them before reuse. Registering a source marks it on every valid world
 * cell in a square around it, and unregistering removes it from the square around its position at
 * that moment. RegisterAoeSource must come before the receiver and query methods for a source,
 * since they index m_Sources directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AoeManager
{
	private class ReceiverData
	{
		public EntityController 	obj;
		/// <summary>
		/// Key under which obj was added to receivers, kept so UnregisterAoeReceiver can remove
		/// that exact entry.
		/// </summary>
		public uint			    	last_used_dist;
	}

	private class AoeSource
	{
		public EntityController obj;
		public SortedList<uint, EntityController> receivers; // uint is a combination of player's distance and Id number
		public SortedList<int, ReceiverData> receiverList; // cache of receivers already found
		public PossibleTargets targets; // tags
		public float min_range;
		public float max_range;
		
		public AoeSource()
		{
			receivers 		= new SortedList<uint, EntityController>();
			receiverList	= new SortedList<int, ReceiverData>();
		}
	}
    
	[Flags] public enum PossibleTargets
	{
		PlayerTroop = 1,
		Defender = 2,
	}
	
	/// <summary>
	/// Active sources keyed by their entity, with one pooled AoeSource for each.
	/// </summary>
	Dictionary<EntityController, AoeSource> m_Sources;
	Queue<AoeSource> m_availableSources;
	
	// Shared Lists to prevent Garbage
	List<EntityController>	m_sharedReturnEntityList;
	
    public AoeManager()
    {
		m_Sources 				= new Dictionary<EntityController, AoeSource>();
		m_availableSources 		= new Queue<AoeSource>();
		m_sharedReturnEntityList= new List<EntityController>();
    }
	
    // Called before the Aoe manager is about to be unused.
	public void Reset()
	{
        // Each active source goes back to the pool; its receivers are cleared only when
        // GetNewSourceObject hands it out again.
        foreach (KeyValuePair<EntityController, AoeSource> src in m_Sources)
        {
            m_availableSources.Enqueue(src.Value);
        }
        m_Sources.Clear();
	}

    /* Unregister when a source DIES.
     */
    public void UnregisterAoeSource(EntityController obj)
    {
        if (!m_Sources.ContainsKey(obj))
        {
            DBG.Log("Attempting to remove an AOE source that is not tracked: " + obj.name, DBG.LogSeverity.ERROR, DBG.Category.System);
            return;
        }

        AoeSource source = m_Sources[obj];
        RemoveFromWorld(source);
        ReleaseSource(source);
        m_Sources.Remove(obj);
    }

    /* Unregister when when a receiver DIES. */
    public void UnregisterAoeReceiver(EntityController sourceObj, EntityController aoeReceiver)
    {
        AoeSource source = m_Sources[sourceObj];
        // Receivers rejected at registration never reach receiverList, so their deaths are ignored
        // here.
        if (!source.receiverList.ContainsKey(aoeReceiver.uniqueId))
            return;

        ReceiverData receiverData = source.receiverList[aoeReceiver.uniqueId];
        // receivers is keyed by the coded distance, not the id, so the stored key is needed to
        // find the entry.
        source.receivers.Remove(receiverData.last_used_dist);
        source.receiverList.Remove(aoeReceiver.uniqueId);
    }


	public void RegisterAoeSource(EntityController sourceObj, PossibleTargets targetTags, float min_range, float max_range)
	{
        // A repeated registration is ignored, so the tags and ranges from the first call stay.
        if (m_Sources.ContainsKey(sourceObj))
            return;

        AoeSource source = GetNewSourceObject();
		source.targets 		= targetTags;
		source.obj			= sourceObj;
        source.min_range    = min_range;
        source.max_range    = max_range;

        m_Sources.Add(sourceObj, source);

        AddToWorld(source);
	}

    public void RegisterAoeReceiver(EntityController sourceObj, EntityController aoeReceiver)
    {
        AoeSource source = m_Sources[sourceObj];

        bool isValidReceiver = false;
        // A receiver qualifies if any flag set on the source matches its tag; targets
        // PlayerTroop|Defender accepts either kind.
        if ((source.targets & PossibleTargets.PlayerTroop) == PossibleTargets.PlayerTroop
            && aoeReceiver.HasTag(TagEnum.player_troop))
        {
            isValidReceiver = true;

        }
        if ((source.targets & PossibleTargets.Defender) == PossibleTargets.Defender
            && aoeReceiver.HasTag(TagEnum.defender))
        {
            isValidReceiver = true;
        }

        if (!isValidReceiver)
        {
            return;
        }

        // Not within distance
        float dist = Vector3.Distance(aoeReceiver.isobody.position, sourceObj.isobody.position);
        // The limit comes from GetRange() on the entity, not from the min_range or max_range
        // stored on the source.
        if (dist > source.obj.GetRange())
        {
            return;
        }

        // Distance goes in the high 16 bits and the id in the low 16. For example, dist 2.5 gives
        // 2500, shifted to 163,840,000, plus id 7 gives 163,840,007. Keys sort by distance only
        // while dist*1000 fits in 16 bits (below about 65.5) and the id is below 65536.
        uint codedDist = (uint)(dist * 1000);
        codedDist <<= 16;
        codedDist += (uint)aoeReceiver.uniqueId; // ensure no collisions

        ReceiverData data 	= new ReceiverData();
        data.obj 			= aoeReceiver;
        data.last_used_dist	= codedDist;

        // Add to lists
        m_Sources[sourceObj].receiverList.Add(		aoeReceiver.uniqueId, data);
        m_Sources[sourceObj].receivers.Add(			codedDist, aoeReceiver);            
    }

    public EntityController GetClosestReceiver(EntityController obj)
    {            
        AoeSource source 		= m_Sources[obj];
        // Keys ascend, so the first live entry is the closest as measured at registration. Dead
        // entries are skipped but stay in the list, and i advances only past them.
        for (int i = 0; i < source.receivers.Count; )
        {
            EntityController GO = source.receivers.Values[i];

            if (GO.IsDead())
            {
                i++;
                continue;
            }
            return GO;
        }

        return null;
    }

	public List<EntityController> GetReceiversInRange(EntityController source)
    {
		AoeSource aoeSrc = m_Sources[source];
        // The same list is returned on every call, so the next call overwrites what a caller still
        // holds. Entries come in uniqueId order.
        m_sharedReturnEntityList.Clear();

		foreach (ReceiverData data in aoeSrc.receiverList.Values)
        {
			m_sharedReturnEntityList.Add(data.obj);
        }

        return m_sharedReturnEntityList;
	}



    /* Misc /Helper Methods */
	public void Tick()
	{
	}

    /// <summary>
    /// A reused record keeps its old targets, ranges and obj until RegisterAoeSource overwrites
    /// them.
    /// </summary>
    private AoeSource GetNewSourceObject()
    {
        AoeSource newObj;
        if (m_availableSources.Count > 0)
        {
            newObj = m_availableSources.Dequeue();
            newObj.receivers.Clear();
            newObj.receiverList.Clear();
        }
        else
        {
            newObj = new AoeSource();
        }

        return newObj;
    }

    /* Puts a source onto the list of unused objects
     */
    private void ReleaseSource(AoeSource source)
    {
        m_availableSources.Enqueue(source);
        m_Sources.Remove(source.obj);
    }


    private void AddToWorld(AoeSource source)
    {
        World world   = Main.GetInstance().m_world;
        int position_x, position_y;
		Vector3 worldPos = source.obj.isobody.position;

        position_x  = world.GamePosToWorldPosX(worldPos);
        position_y  = world.GamePosToWorldPosY(worldPos);
		
		// The cast truncates and +1 widens the square. For example, max_range 2.5 gives range 3,
		// which covers a 7x7 block of cells centred on the source.
		int range = (int)source.max_range + 1;
		for (int y = position_y - range; y <= position_y + range; y++)
        {
			for (int x = position_x - range; x <= position_x + range; x++)
            {
                // Cells outside the map are skipped, so sources near an edge cover a clipped
                // square.
                if (!world.IsValid(x, y))
                    continue;

                world.AddAoe(x, y, source.obj);
            }
        }
    }

    private void RemoveFromWorld(AoeSource source)
    {
        World world   = Main.GetInstance().m_world;
        int position_x, position_y;
		Vector3 worldPos = source.obj.isobody.position;
        position_x      = world.GamePosToWorldPosX(worldPos);
        position_y      = world.GamePosToWorldPosY(worldPos);

		// Uses the same square as AddToWorld, measured from the source's position at this call.
		int range = (int)source.max_range + 1;
		for (int y = position_y - range; y <= position_y + range; y++)
        {
			for (int x = position_x-range; x <= position_x + range; x++)
            {
                if (!world.IsValid(x, y))
                {
                    continue;
                }

                world.RemoveAoe(x, y, source.obj);
            }
        }
    }
}
