using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marker dropped by the terracotta army spell: deploys the attacker's terracotta soldiers and
/// archers (counted by the terra_cotta_soldier and terra_cotta_archer stats) around itself, one
/// every DEPLOY_RATE seconds.
/// </summary>
public class TerraCottaArmyMarkerHelper
{
    /// <summary>
    /// Seconds between deploying one unit and the next.
    /// </summary>
    private const float DEPLOY_RATE = 0.375f;

    private EntityController ec;

    private bool m_hasDeployedTroops = false;
    private float m_deployCooldown = 0;

    private List<TroopModel> m_troops;

    public TerraCottaArmyMarkerHelper(EntityController ec)
    {
        this.ec = ec;

        m_troops = new List<TroopModel>();
    }

    public void Reset()
    {
        m_hasDeployedTroops = false;
        m_deployCooldown = 0;
        m_troops.Clear();
    }

    public void OnAddedToSimulation()
    {
        ec.SetEntityColor(Util.GetAttackerColor());
    }

    private void AddTroops(PlayerModel attacker, TagEnum troopType, TagEnum countStat)
    {
        int count = attacker.GetTotalStat(countStat);
        for (int i = 0; i < count; i++)
        {
            m_troops.Add(new TroopModel(troopType, attacker.GetTroopLevel(troopType), attacker.GetNation(), 1));
        }
    }

    public void OnFixedUpdate()
    {
        // The army is built on the first tick, from the attacker's model so a replay deploys the
        // same units.
        if (!m_hasDeployedTroops)
        {
            m_hasDeployedTroops = true;

            BattleMgr battleMgr = Main.GetInstance().battleMgr;
            PlayerModel attacker = battleMgr.HasBattleConfig() ? battleMgr.GetAttackerModel() : null;
            if (attacker == null)
            {
                attacker = Main.GetInstance().pm;
            }
            AddTroops(attacker, TagEnum.soldier, TagEnum.terra_cotta_soldier);
            AddTroops(attacker, TagEnum.archer, TagEnum.terra_cotta_archer);
        }

        m_deployCooldown -= Time.fixedDeltaTime;
        if (m_deployCooldown <= 0)
        {
            m_deployCooldown = DEPLOY_RATE;

            if (m_troops.Count > 0)
            {
                Vector3 markerPos = ec.isobody.position;
                // Each unit lands within one unit of the marker on x and y.
                Vector3 rndPos = new Vector3(Util.RandomFloatBetween(markerPos.x - 1f, markerPos.x + 1f),
                                    Util.RandomFloatBetween(markerPos.y - 1f, markerPos.y + 1f),
                                    markerPos.z);
                Main.GetInstance().QueueTroopRequest(new TroopRequest(m_troops[0], rndPos, false, TagEnum.terra_cotta_army_marker));

                m_troops.RemoveAt(0);
            }
        }
    }
}
