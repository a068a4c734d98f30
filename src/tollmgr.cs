/*
 * Singleton that computes and pays out the gold toll earned over time by road entities. Each
 * road's last-collection time is stored in the player's list of toll collect times, and all reads
 * and writes use roadTimeCoefficients. Available gold is derived from the time passed since each
 * stored time and the per-hour rate, capped at the combined maximum. Collecting moves the stored
 * times forward. FixedUpdate spawns one collector entity near a free toll generator once enough
 * gold has built up, and rebuilds the times list if its length no longer matches.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TollMgr
{
  /// <summary>
  /// The private constructor leaves the instance property as the only way to get a TollMgr.
  /// </summary>
  private TollMgr()
  {
  }

  private static TollMgr m_instance;

  private const int FAKE_RANDOM = 123456789;

  private const uint ROADTIME_XOR1 = 2733945814;

  private const uint ROADTIME_XOR2 = 3923162021;

  /// <summary>
  /// Every Create, Get, Set and Add on the toll collect times passes these coefficients, so reads
  /// and writes must use the same struct.
  /// </summary>
  public static FuzzingCoefficients roadTimeCoefficients = new FuzzingCoefficients
  {
    random = FAKE_RANDOM,
    xor1 = ROADTIME_XOR1,
    xor2 = ROADTIME_XOR2
  };

  /// <summary>
  /// Created on first access.
  /// </summary>
  public static TollMgr instance
  {
    get
    {
      if (m_instance == null)
        m_instance = new TollMgr();
      return m_instance;
    }
  }

  private const float spawnPercentage = 0.25f; //Once a new spawn occurs, must be ready to spawn again at a minimum of 25%

  public void FixedUpdate()
  {
    bool isWorldFinishedPopulating = GlobalVars.isWorldFinishedPopulating;

    bool startupMatters =
      GlobalVars.isInBattleCompletion ||
        GlobalVars.inPersistenceError ||
        GlobalVars.inMapEditorMode ||
        GlobalVars.isResetting ||
        GlobalVars.isLoadingFromFile;

    // Nothing runs while the world is still populating, while any of the flagged states is set,
    // when the player is not at a peaceful home, or during replay.
    if (!isWorldFinishedPopulating || startupMatters || !Main.GetInstance().IsAtPeacefulHome() || Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Replay)
      return;

    int allResourceAmount = GetResourceAvailable();
    int allMaxTollGold = GetAllMaxTollGold();

    IList<EntityController> roadList = Main.GetInstance().tagQuery.Get(TagEnum.toll_generator);

    // The stored times are rebuilt whenever their count differs from the number of toll_generator
    // entities.
    if (roadList.Count() != Main.GetInstance().pm.GetTollCollectTimes().Count)
    {
      DBG.Log("Road mismatch: " + roadList.Count() + " found but player model has " + Main.GetInstance().pm.GetTollCollectTimes().Count + ", rebuilding road times", DBG.LogSeverity.ERROR);
      RebuildTollTimes();
    }

    if (allMaxTollGold > 0 && allResourceAmount > 0)
    {
      int currentBagCount = Main.GetInstance().tagQuery.Get(TagEnum.toll_collector).Count;

      // Example: 300 gold available against a combined max of 1000 gives 0.3, which is at least
      // 0.25, so a collector spawns if none exists yet.
      if ((float)allResourceAmount / (float)allMaxTollGold >= spawnPercentage && currentBagCount < 1)
      {
        List<int> pickList = new List<int>();
        EntityController bag = GameObjectFactory.CreateEntityByConfig(TagEnum.toll_collector, Main.GetInstance().pm);
        bool foundValidBuilding = false;
        Vector3 position = Vector3.zero;

        // Tries generators in random order without repeats, and stops at the first one that is
        // unoccupied and not on a wall tile or when every index has been tried. The chosen
        // generator is marked occupied.
        while (!foundValidBuilding && pickList.Count < roadList.Count())
        {
          int pick = Util.RandomRange(0, roadList.Count());
          if (!pickList.Contains(pick))
          {
            Vector3 buildingCenter = roadList[pick].isobody.GetBaseCenter();
            World world = Main.GetInstance().GetWorld();
            int worldX = world.GamePosToWorldPosX(buildingCenter);
            int worldY = world.GamePosToWorldPosY(buildingCenter);

            if (!roadList[pick].IsOccupied() && !Main.GetInstance().GetWorld().IsWall(worldX, worldY))
            {
              position = buildingCenter;
              roadList[pick].SetOccupied(true);
              foundValidBuilding = true;
            }
            pickList.Add(pick);
          }
        }

        // With no usable generator, the collector goes to a random point on the edge of the first
        // town hall. With no town hall, it goes to a random spawnable point.
        if (!foundValidBuilding)
        {
          IList<EntityController> townHallList = Main.GetInstance().tagQuery.Get(TagEnum.town_hall);
          if (townHallList.Count > 0)
          {
            position = Util.GetRandomOnBoundsEdge(townHallList[0].isobody.GetBaseBounds(), false);
          }
          else
          {
            position = Util.GetRandomPointInSpawnableArea();
          }
        }

        bag.SetPosition(position);
        Main.GetInstance().AddToSimulation(bag);

        if (Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_ROAD) < 1)
          bag.ReadyFTUE();
      }
    }
  }

  /// <summary>
  /// Every road gets the current time, so the gold accumulated before the rebuild drops to zero,
  /// and the player model is saved.
  /// </summary>
  private void RebuildTollTimes()
  {
    List<FuzzedLong> list = Main.GetInstance().pm.GetTollCollectTimes();
    IList<EntityController> roads = Main.GetInstance().tagQuery.Get(TagEnum.road);
    list.Clear();

    for (int i = 0; i < roads.Count; i++)
    {
      list.Add(FuzzedLong.Create(ref roadTimeCoefficients, (long)Main.getTime()));
    }
    Main.GetInstance().SavePlayerModel();
  }

  public void ResetHarvestTime()
  {
    EntityController road = Main.GetInstance().tagQuery.GetOne(TagEnum.road);

    if (road != null)
    {
      PlayerModel pm = road.pm;
      for (int i = 0; i < pm.GetTollCollectTimes().Count; i++)
      {
        pm.GetTollCollectTimes()[i].Set(ref roadTimeCoefficients, (long)Main.getTime());
      }
    }
  }

  public int GetResourceAvailable()
  {
    return GetResourceAvailable(TagEnum.GOLD);
  }

  /// <summary>
  /// Only GOLD is supported. Each stored time adds floor(seconds elapsed × hourly rate / 3600), and
  /// the sum is clamped between 0 and the combined max. Example: a rate of 100, with times 1800 s
  /// and 7200 s old, gives 50 + 200 = 250. With a max of 150 per road over two roads the cap is
  /// 300, so the result is 250.
  /// </summary>
  public int GetResourceAvailable(TagEnum type)
  {
    if (type != TagEnum.GOLD) return 0;

    EntityController road = Main.GetInstance().tagQuery.GetOne(TagEnum.road);
    if (road == null) return 0;
    // While the road network is upgrading, no toll is reported.
    if (road.IsRoadNetworkUpgrading()) return 0;

    float tollRate = GetTollRate();
    float maxToll = GetAllMaxTollGold();
    PlayerModel pm = road.pm;

    int allToll = 0;
    foreach (FuzzedLong sGrabTime in pm.GetTollCollectTimes())
    {
      double grabTime = sGrabTime.Get(ref roadTimeCoefficients);
      allToll += Mathf.FloorToInt(((float)(Main.getTime() - grabTime)) * tollRate / 3600);
    }

    return Mathf.Max(Mathf.Min((int)Mathf.Floor(allToll), (int)maxToll), 0);
  }

  /// <summary>
  /// The base GOLD_RATE is scaled by the percent bonus. For example, 40 with a TOLL_BONUS of 25
  /// gives (int)(40 × 1.25) = 50.
  /// </summary>
  public int GetTollRate()
  {
    EntityController road = Main.GetInstance().tagQuery.GetOne(TagEnum.road);
    if (road == null) return 0;
    return (int)(road.m_maxStats.Get(TagEnum.GOLD_RATE) * ((100f + road.pm.GetTotalStat(TagEnum.TOLL_BONUS)) / 100f));
  }

  public int GetMaxTollGold()
  {
    EntityController road = Main.GetInstance().tagQuery.GetOne(TagEnum.road);
    if (road == null) return 0;
    return (int)(road.m_maxStats.Get(TagEnum.TOLL_GOLD) * ((100f + road.pm.GetTotalStat(TagEnum.TOLL_BONUS)) / 100f));
  }

  /// <summary>
  /// The amount is computed before the stored times move. An amount under 1 returns 0 and leaves
  /// the times unchanged.
  /// </summary>
  public int CollectToll(float percentage)
  {
    int value = GetPercentageAmount(percentage);
    if (value < 1) return 0;

    Main.GetInstance().StartCoroutine(DoRoadBubbleText(value));

    RemovePercentage(percentage);

    return value;
  }

  /// <summary>
  /// Shows one bubble per road, one frame apart. Each bubble shows the amount divided by the road
  /// count using integer division.
  /// </summary>
  private System.Collections.IEnumerator DoRoadBubbleText(int amount)
  {
    var roads = Main.GetInstance().tagQuery.Get(TagEnum.road);
    
    foreach (var ec in roads)
    {
      Vector3 loc = IsoTransform.iso2Screen(ec.isobody.position);
      loc.y -= 200;
      BubbleText.Fire(NumericFormatter.ToDelimitedString(amount / roads.Count) + UIMarkup.GetResourceTextIcon(TagEnum.GOLD), loc);
      yield return 0;
    }
  }

  private int GetPercentageAmount(float percentage)
  {
    int resource = Mathf.RoundToInt(GetResourceAvailable() * percentage);
    return (resource > 0) ? resource : 0;
  }

  public void RemovePercentage(float percentage)
  {
    // timeLimit is the moment from which a road would just reach the max. Any older time is first
    // moved up to it, so no road counts more than a full load.
    double timeLimit = Main.getTime() - (3600f * GetMaxTollGold() / GetTollRate());
    EntityController road = Main.GetInstance().tagQuery.GetOne(TagEnum.road);

    for (int i = 0; i < road.pm.GetTollCollectTimes().Count; i++)
    {
      if (timeLimit > road.pm.GetTollCollectTimes()[i].Get(ref roadTimeCoefficients))
      {
        road.pm.GetTollCollectTimes()[i].Set(ref roadTimeCoefficients, (long)timeLimit);
      }
      // Each time is then moved forward by the given fraction of its remaining elapsed time. A
      // percentage of 1 sets it to now, and 0.5 on 3600 s elapsed moves it 1800 s.
      road.pm.GetTollCollectTimes()[i].Add(ref roadTimeCoefficients, (long)((Main.getTime() - road.pm.GetTollCollectTimes()[i].Get(ref roadTimeCoefficients)) * percentage));
    }
  }

  /// <summary>
  /// Every road earns the same rate, so the total is the rate times the road count.
  /// </summary>
  public int GetAllTollRate()
  {
    int count = Main.GetInstance().tagQuery.Get(TagEnum.road).Count;
    int rate = GetTollRate();
    return count * rate;
  }

  public int GetAllMaxTollGold()
  {
    int count = Main.GetInstance().tagQuery.Get(TagEnum.road).Count;
    int timeRate = GetMaxTollGold();
    return timeRate * count;
  }
}
