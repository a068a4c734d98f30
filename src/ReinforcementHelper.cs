/*
 * Spawns defending reinforcements during a raging battle. Once the first player troop appears, it
 * queues defender types counted from the owner's stats and releases one every DEPLOY_RATE seconds
 * at a single random point on the world edge. Reset clears the queue, flag, cooldown and spawn
 * point so the next battle builds them again.
 */
using System.Collections.Generic;
using UnityEngine;

public class ReinforcementHelper
{
  private EntityController ec;

  private bool m_hasDeployedTroops;
  private float m_deployCooldown;
  private Vector3 m_spawnLoc = Vector3.zero;

  private const float DEPLOY_RATE = 0.375f;

  private List<TagEnum> m_reinforcements;

  public ReinforcementHelper(EntityController ec)
  {
    this.ec = ec;
    m_reinforcements = new List<TagEnum>();
  }

  public void Reset()
  {
    m_hasDeployedTroops = false;
    m_deployCooldown = 0;
    m_spawnLoc = Vector3.zero;
    m_reinforcements.Clear();
  }

  public void FixedUpdate()
  {
    if (Main.GetInstance().IsAtPeacefulHome())
    {
      return;
    }

    if (Main.GetInstance().IsInReplay() && !Main.GetInstance().HasReplayAttackStarted())
    {
      return;
    }

    if (!Main.GetInstance().battleMgr.IsBattleRaging())
    {
      return;
    }

    // Deployment waits for at least one player troop; once the queue has been built, this check no
    // longer applies.
    if (!m_hasDeployedTroops && Main.GetInstance().tagQuery.Get(TagEnum.player_troop).Count < 1)
    {
      return;
    }

    if (!m_hasDeployedTroops)
    {
      m_hasDeployedTroops = true;

      // The queue holds soldiers, then archers, then cavalry, so they spawn in that order; the
      // cavalry count also adds the boost_forest_defenders stat.
      var soldierCount = ec.pm.GetTotalStat(TagEnum.TECH_REINFORCEMENT_DEFENDER_SOLDIER_AMOUNT);
      for (int i = 0; i < soldierCount; ++i)
      {
        m_reinforcements.Add(TagEnum.defender_soldier);
      }

      var archerCount = ec.pm.GetTotalStat(TagEnum.TECH_REINFORCEMENT_DEFENDER_ARCHER_AMOUNT);
      for (int i = 0; i < archerCount; ++i)
      {
        m_reinforcements.Add(TagEnum.defender_archer);
      }

      var cavCount = ec.pm.GetTotalStat(TagEnum.TECH_REINFORCEMENT_DEFENDER_CAVALRY_AMOUNT);
      cavCount += ec.pm.GetTotalStat(TagEnum.boost_forest_defenders);

      for (int i = 0; i < cavCount; ++i)
      {
        m_reinforcements.Add(TagEnum.defender_cavalry);
      }

      // Chosen once per battle, so every reinforcement appears at the same point.
      m_spawnLoc = Util.GetRandomPointOnWorldEdgeForBattle();
    }

    m_deployCooldown -= Time.fixedDeltaTime;

    // The cooldown starts at 0, so the first defender spawns on the first eligible tick. With a
    // fixedDeltaTime of 0.02, the next one comes 19 ticks later, since 0.375 minus 19 times 0.02
    // is -0.005.
    if (m_deployCooldown <= 0)
    {
      m_deployCooldown = DEPLOY_RATE;

      if (m_reinforcements.Count > 0)
      {
        TagEnum type = m_reinforcements[0];
        // Every reinforcement takes the current forest defenders level and is created with this
        // entity's pm as owner.
        int level = Main.GetInstance().battleMgr.GetForestDefendersLevel();
        EntityController entity = GameObjectFactory.CreateEntityByConfig(type, ec.pm);
        entity.ForcePosition(m_spawnLoc);
        entity.SetLevel(level);
        entity.SetAttackMode(true);
        Main.GetInstance().AddToSimulation(entity);
        Main.GetInstance().battleMgr.RecordDefenderCreation();
        m_reinforcements.RemoveAt(0);
      }
    }
  }
}
