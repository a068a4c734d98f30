using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Spawns huntable animals and stags over time for one owning entity, and keeps the timers it needs
/// to persist.
/// </summary>
public class HuntableSpawnerHelper
{
	private EntityController ec;
	private double m_lastSpawnTime;
	private double m_lastStagSpawnTime;
	private double m_stagRespawnTime;
	
	public HuntableSpawnerHelper(EntityController ec)
	{
		this.ec = ec;
	}
	
	public HuntableSpawnerHelperConfig Config()
	{
		return ec.c.huntableSpawnerHelperConfig;
	}
	
	/// <summary>
	/// Seconds between animal spawns for the current age. A boost of 20 on a base of 60 gives 60 *
	/// 0.8 = 48. A boost of 100 or more makes the sum zero or negative, so the base rate is used.
	/// </summary>
	public double RespawnRate()
	{
		int age = ec.GetAge();
		
		//tech CHANCE_FOR_MORE_ANIMALS make animals respawn faster
		int statAmountBoost = ec.pm.GetTotalStat(TagEnum.boost_more_animals);
		double sum = 0;
		if (statAmountBoost > 0)
		{
			// Ages index straight into the config arrays, so each array needs an entry for every
			// reachable age.
			sum = Config().respawnRates[age] * ((100 - statAmountBoost) / 100.0f);
		}
		
		return sum > 0 ? sum : Config().respawnRates[age];
	}
	
	/// <summary>
	/// m_stagRespawnTime is kept in hours; this converts it to seconds. For example, 1.5 becomes
	/// 5400.
	/// </summary>
	public double StagRespawnTime()
	{
		return m_stagRespawnTime * ((double) 3600); // 3600 seconds == 1 hour.
	}
	
	public int MaxStags()
	{
		int age = ec.GetAge();
		return Config().maxStagsOnMap[age];
	}
	
	/// <summary>
	/// A boost of 50 on a base of 10 gives 10 * 1.5 = 15. The result is truncated toward zero when
	/// cast to int.
	/// </summary>
	public int MaxAnimals()
	{
		int age = ec.GetAge();
		
		//tech CHANCE_FOR_MORE_ANIMALS increases rate of animals at andvanced ages
		int statAmountBoost = ec.pm.GetTotalStat(TagEnum.boost_more_animals);
		double sum = 0;
		if (statAmountBoost > 0)
		{
			sum = (double)(Config().maxAnimalsOnMap[age] * (float) ((100 + statAmountBoost) / 100.0f));
		}
		
		return (int)(sum > 0 ? sum : Config().maxAnimalsOnMap[age]);
	}
	
	public void Reset ()
	{
		m_lastSpawnTime = 0;
		m_lastStagSpawnTime = 0;
		m_stagRespawnTime = 0;
	}
	
	/// <summary>
	/// Spawns only while at the peaceful home. Whenever the map is already at its cap, the timer is
	/// reset so that time spent full does not pile up into a burst later.
	/// </summary>
	public void FixedUpdate()
	{
		if (!Main.GetInstance().IsAtPeacefulHome ())	{
			return;
		}
		
		int num = Main.GetInstance().tagQuery.Get (TagEnum.huntable).Count;
		// Respawn huntables
		if (num < MaxAnimals ()) {
			double thisUpdate = Main.getTime ();
			double dif = thisUpdate - m_lastSpawnTime;
			if (dif > RespawnRate ()) {
				// Catches up on missed intervals. With dif at 3.2 intervals it runs count 0..2,
				// which is three spawns, and the loop is bounded by the room left under MaxAnimals
				// after the animals already on the map.
				for (int count = 0; count < Mathf.Min(Mathf.Floor((float)(dif / RespawnRate())), MaxAnimals() - num); count++) {
				Vector3 pos = Util.GetRandomPointInExpansionArea();
				TagEnum huntable = GetRandomHuntable();
				if (huntable == TagEnum.NULL) {
					break;
				}
				EntityController animal = GameObjectFactory.CreateEntityByConfig(huntable, ec.pm);
				animal.ForcePosition(pos);
                animal.isobody.MarkPositionSafeForPersistence();
				Main.GetInstance().AddToSimulation(animal);
				Main.GetInstance().InsertEntity(animal);
				// The timer moves to now instead of advancing by whole intervals, so the
				// fractional remainder is dropped.
				m_lastSpawnTime = Main.getTime();
				// Marks the owner as changed so the new timer values get persisted.
				Main.GetInstance().UpdateEntity(ec);
				}
			}
		} else {
			m_lastSpawnTime = Main.getTime();
		}
		
		num = Main.GetInstance().tagQuery.Get (TagEnum.stag).Count;
		
		// Respawn stags
		if (num < MaxStags()) {
			double thisUpdateStag = Main.getTime(); // Make one for stag, cause the respawn rate differs.
			double difStag = thisUpdateStag - m_lastStagSpawnTime;
			// Stags spawn one per update at most, and each spawn rolls a new random respawn delay.
			if (difStag > StagRespawnTime()) {
				Vector3 pos = Util.GetRandomPointInExpansionArea();
				EntityController stag = GameObjectFactory.CreateEntityByConfig(TagEnum.stag, ec.pm);
				stag.ForcePosition(pos);
				Main.GetInstance().AddToSimulation(stag);
				Main.GetInstance().InsertEntity(stag);
				SetStagTime ();
			}
		} else {
			m_lastStagSpawnTime = Main.getTime();
		}
	}

	/// <summary>
	/// Builds a pool in which each allowed tag appears once per unit of weight, then picks
	/// uniformly from it. huntableWeights, huntableTags and huntableMaximums must stay
	/// index-aligned. Tags already at their maximum are left out.
	/// </summary>
	private TagEnum GetRandomHuntable()
	{
		List<TagEnum> potentials = new List<TagEnum>();
		int r = 0;
		bool hasBear = ec.GetAge() >= 3;
		foreach (int weight in Config().huntableWeights)
		{
			int num = Main.GetInstance().tagQuery.Get(Config().huntableTags[r]).Count;
			if (num < Config().huntableMaximums[r])
			{
				// Bears are allowed only from age 3 on. Every other tag always passes.
				bool allowWolvesAndBears = Config().huntableTags[r] != TagEnum.bear || hasBear;
				if(allowWolvesAndBears)
				{			
					for (int i = 0; i < weight; i++)
					{
						potentials.Add(Config().huntableTags[r]);
					}
				}	
			
				//tech TECH_BEAR_BOAR_CHANCE modifies spawn rate for bears and boars 
				int techbearboarchance = ec.pm.GetTotalStat(TagEnum.TECH_BEAR_BOAR_CHANCE);
				if (techbearboarchance > 0)
				{
					if(allowWolvesAndBears && (Config().huntableTags[r] == TagEnum.bear || Config().huntableTags[r] == TagEnum.boar))
					{
						// The tech stat adds extra entries for bears and boars on top of their
						// weight. This step keeps the age gate.
						for (int j = 0; j < techbearboarchance; j++)
						{
							potentials.Add(Config().huntableTags[r]);
						}
					}					
				}
			}
			r++;
		}
		
		// With every tag at its maximum the pool is empty, and FixedUpdate stops spawning.
		if (potentials.Count == 0)
		{
			return TagEnum.NULL;
		}
		int rand = Util.RandomRange(0, potentials.Count);
		return potentials[rand];
	}
	
	public void SetStagTime()
	{
		m_lastStagSpawnTime = Main.getTime();
		m_stagRespawnTime = Util.RandomFloatBetween((float)Config().stagRespawnRateMin, (float)Config().stagRespawnRateMax);
		Main.GetInstance().UpdateEntity(ec);
	}
	
	/// <summary>
	/// Stores the timers as strings in the invariant culture. LoadObject parses them back with
	/// Util.ParseSavedDouble.
	/// </summary>
	public object GetSaveObject()
	{
		Dictionary<string, object> data = new Dictionary<string, object>();
		data["m_lastSpawnTime"] = m_lastSpawnTime.ToString(CultureInfo.InvariantCulture);
		data["m_lastStagSpawnTime"] = m_lastStagSpawnTime.ToString(CultureInfo.InvariantCulture);
		data["m_stagRespawnTime"] = m_stagRespawnTime.ToString(CultureInfo.InvariantCulture);
		return data;
	}
	
	public void LoadObject(object obj)
	{
		Dictionary<string, object> vars = obj as Dictionary<string, object>;
		m_lastSpawnTime = Util.ParseSavedDouble((string)vars["m_lastSpawnTime"]);
		// The two stag keys are optional so that saves made without them still load.
		// m_lastSpawnTime is required.
		if(vars.ContainsKey("m_lastStagSpawnTime"))
			m_lastStagSpawnTime = Util.ParseSavedDouble((string)vars["m_lastStagSpawnTime"]);
		if(vars.ContainsKey("m_stagRespawnTime"))
			m_stagRespawnTime = Util.ParseSavedDouble((string)vars["m_stagRespawnTime"]);
	}
}
