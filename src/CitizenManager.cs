using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Tracks every citizen and splits them into available and busy; each consumer's worker list holds
/// only busy citizens.
/// </summary>
public class CitizenManager : MonoBehaviour
{
	List<EntityController> m_citizens;

	List<EntityController> m_availableCitizens;
	List<EntityController> m_busyCitizens;
	/// <summary>
	/// Keyed by the consuming entity; each value lists the citizens currently working for it.
	/// </summary>
	Dictionary<EntityController, List<EntityController>> m_citizenConsumerJobs;

	/// <summary>
	/// Drops all tracking by replacing the collections; citizens themselves are not told.
	/// </summary>
	public void Reset()
	{
		m_citizens = new List<EntityController>();

		m_availableCitizens = new List<EntityController>();
		m_busyCitizens = new List<EntityController>();
		m_citizenConsumerJobs = new Dictionary<EntityController, List<EntityController>>();
	}

	void Awake()
	{
		Reset();
	}

	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{		
	}

	/// <summary>
	/// Iterates backwards because each worker is removed from the same list while looping. A
	/// consumer with no entry only logs, but the market still refreshes.
	/// </summary>
	public void StopCitizenJob(EntityController citizenConsumer)
	{
		if (m_citizenConsumerJobs.ContainsKey(citizenConsumer))
		{
			for (int i = m_citizenConsumerJobs[citizenConsumer].Count - 1; i >= 0; i--)
			{
				EntityController citizen = m_citizenConsumerJobs[citizenConsumer][i];
				citizen.StopCitizenJob(citizenConsumer);
				m_busyCitizens.Remove(citizen);
				m_availableCitizens.Add(citizen);
				m_citizenConsumerJobs[citizenConsumer].Remove(citizen);
			}

			m_citizenConsumerJobs.Remove(citizenConsumer);
			Main.GetInstance().updateHud(Main.GetInstance().pm);
		}
		else
		{
			Debug.Log("NULL CHECK: trying to stop citizen consumer job that doesn't exist");
		}

		if (WinMgr.GetInstance().IsMarketActive())
		{
			WinMgr.GetInstance().RefreshMarketSlots();
		}
	}

	/// <summary>
	/// Throws before touching any state when too few citizens are free, so no empty entry is left
	/// behind. An existing entry for the consumer is replaced without releasing its old workers.
	/// </summary>
	public void StartCitizenJob(EntityController citizenConsumer)
	{
		if (m_availableCitizens.Count < citizenConsumer.NumCitizensConsumed())
		{ 
			throw new Exception("Not enough citizens");
		}

		// Attempting to support overwriting keys, resetting key value pair. 
		// This shouldn't cause a problem with dumping empty citizenConsumer entries as we fail to add here if not 
		// enough citizens to complete the job 
		m_citizenConsumerJobs[citizenConsumer] = new List<EntityController>();

		for (int i = 0; i < citizenConsumer.NumCitizensConsumed(); i++)
		{
			// Picks a uniformly random free citizen; the upper bound is the current count, so the
			// list shrinks as each one is taken.
			EntityController citizen = m_availableCitizens[Util.RandomRange(0, m_availableCitizens.Count)];
			m_availableCitizens.Remove(citizen);
			m_busyCitizens.Add(citizen);

			// Mark this citizen with a reference to this, so if the simulation dumps it while it's away
			// it can be returned to the citizen's home. 
			citizen.StartCitizenJob(citizenConsumer);

			// Also add the citizen into the consumer's list of workers.
			m_citizenConsumerJobs[citizenConsumer].Add(citizen);
		}

		Main.GetInstance().updateHud(Main.GetInstance().pm);
	}

	/// <summary>
	/// Returns a copy, so callers may modify it without affecting tracking; an unknown consumer
	/// gives an empty list.
	/// </summary>
	public List<EntityController> GetCitizensOnJob(EntityController citizenConsumer)
	{
		List<EntityController> ret = new List<EntityController>();
		if (m_citizenConsumerJobs.ContainsKey(citizenConsumer))
			ret.AddRange(m_citizenConsumerJobs[citizenConsumer]);
		return ret;
	}

	public bool HasEnoughCitizensToContinueJob(EntityController citizenConsumer)
	{
		if (m_availableCitizens.Count >= citizenConsumer.NumCitizensConsumed())
			return true;
		else
			return false;
	}

	/// <summary>
	/// Unlike StartCitizenJob, failures only log and return, and the HUD is not updated.
	/// </summary>
	public void ContinueCitizenJob(EntityController citizenConsumer)
	{
		if (Main.GetInstance().IsAtPeacefulHome() == false)
		{
			Debug.Log ("What do we do with citizen manager trying to continue citizen jobs when away?");
			return;
		}

		if (m_availableCitizens.Count < citizenConsumer.NumCitizensConsumed())
		{
			DBG.Log ("Trying to continue citizen job without enough citizens", DBG.LogSeverity.SEVERE);
			return;
		}

		if (m_citizenConsumerJobs.ContainsKey(citizenConsumer))
		{
			// We shouldn't be trying to continue jobs for something that already has jobs. 
			DBG.Log ("Trying to continue citizen job on " + citizenConsumer.entityId.ToString() + " when citizens are already working", DBG.LogSeverity.SEVERE);
			return;
		}
		m_citizenConsumerJobs[citizenConsumer] = new List<EntityController>();

		for (int i = 0; i < citizenConsumer.NumCitizensConsumed(); i++)
		{
			EntityController citizen = m_availableCitizens[Util.RandomRange(0, m_availableCitizens.Count)];
			m_availableCitizens.Remove(citizen);
			m_busyCitizens.Add(citizen);

			// Mark this citizen with a reference to this, so if the simulation dumps it while it's away
			// it can be returned to the citizen's home. 
			citizen.ContinueCitizenJob(citizenConsumer);

			// Also add the citizen into the consumer's list of workers.
			m_citizenConsumerJobs[citizenConsumer].Add(citizen);
		}
	}

	/// <summary>
	/// Returns the live list, so changes by callers alter tracking directly.
	/// </summary>
	public List<EntityController> GetAvailableCitizens()
	{
		return m_availableCitizens;
	}

	public int GetNumCitizensAvailable()
	{
		return m_availableCitizens.Count;
	}

	public int GetTotalCitizens()
	{
		return m_citizens.Count;
	}

	/// <summary>
	/// Each citizen is placed at its home and starts out available.
	/// </summary>
	public void AddCitizens(List<EntityController> citizens)
	{
		foreach(EntityController ec in citizens)
		{
			m_citizens.Add(ec);

			ec.SetPosition(ec.GetCitizenHome().isobody.position);

			m_availableCitizens.Add(ec);
		}
	}

	/// <summary>
	/// Only the count is checked; a citizen in the list that is busy stays in the busy list and its
	/// job entry. The caller's list is cleared afterwards.
	/// </summary>
	public void RemoveCitizens( List<EntityController> citizens )
	{
		if( m_availableCitizens.Count < citizens.Count)
		{
			Debug.LogWarning("Tried to remove citizens but not enough were available");
			return;
		}

		foreach( EntityController ec in citizens)
		{
			m_availableCitizens.Remove( ec );
			m_citizens.Remove( ec );

			Main.GetInstance().RemoveFromSimulation( ec, true, false );
		}

		citizens.Clear();
	}

	// Do we have enough free citizens available to just free up a number of citizens?
	public bool CanFreeUpWorkers(int numWorkers)
	{
		// Counts busy citizens, not free ones: checks whether enough are working to be bought out.
		return m_busyCitizens.Count >= numWorkers;
	}

	// Find the cost to free up a number of working citizens, the more complex option where the caller can then determine how
	// much should be bought out
	public int GetCostToFreeUpWorkers(int numWorkers, out List<EntityController> consumers)
	{
		consumers = new List<EntityController>();

		// Get a copy to sort
		List<KeyValuePair<EntityController, List<EntityController>>> buyoutList = new List<KeyValuePair<EntityController, List<EntityController>>>();
		// Add the keypair
		foreach(EntityController key in m_citizenConsumerJobs.Keys)
		{
			if( m_citizenConsumerJobs.ContainsKey(key))
			{
				List<EntityController> workers = m_citizenConsumerJobs[key];

				if( workers.Count > 0 )
					buyoutList.Add(new KeyValuePair<EntityController, List<EntityController>>(key, workers));
			}
			else
			{
				Debug.Log("NULL CHECK:  Why does consumer jobs have no consumer key");
			}
		}

		// Sort the copy based upon buyout cost
		buyoutList.Sort( (p1, p2) => p1.Key.GetJobBuyThroughCost().CompareTo(p2.Key.GetJobBuyThroughCost()));

		int totalCitizens = 0;
		int currentBuyoutCost = 0;
		foreach(KeyValuePair<EntityController, List<EntityController>> entry in buyoutList)
		{
			currentBuyoutCost += entry.Key.GetJobBuyThroughCost();
			totalCitizens += entry.Value.Count;
			consumers.Add(entry.Key);
			if(totalCitizens >= numWorkers )
				return currentBuyoutCost; 
		}

		// If we didn't have enough citizens just return 0
		return 0;
	}


	public bool IsCitizenAvailable(EntityController citizen)
	{
		return m_availableCitizens.Contains(citizen);
	}

	public Dictionary<EntityController, List<EntityController>> GetCitizenConsumerJobs()
	{
		return m_citizenConsumerJobs;
	}
}
