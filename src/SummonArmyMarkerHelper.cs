/*
 * Turns an army description into troops released one by one at a marker entity. SetArmyInfo must
 * run before the first OnFixedUpdate, which expands the parallel key, amount and level lists into
 * troop models once; every fixed step then counts down a cooldown and, when it expires, queues the
 * front model near the marker.
 */
using UnityEngine;
using System.Collections.Generic;

public class SummonArmyMarkerHelper
{
    /// <summary>
    /// Seconds between two queued troops.
    /// </summary>
    private const float DEPLOY_RATE = 0.375f;

    EntityController ec;

    bool m_hasDeployedTroops = false;
    float m_deployCooldown = 0;

    List<TroopModel> m_troops;
    
    List<TagEnum> m_troopKeys;
    List<int> m_troopAmounts;
    List<int> m_troopLevels;

    public SummonArmyMarkerHelper(EntityController ec)
    {
        this.ec = ec;

        m_troops = new List<TroopModel> ();
    }

    /// <summary>
    /// Clears only the flag, so queued models remain and the next step appends the army again.
    /// </summary>
    public void Reset()
    {
        m_hasDeployedTroops = false;
    }

    public void OnAddedToSimulation()
    {
        ec.SetEntityColor (Util.GetAttackerColor ());
    }

    public void SetArmyInfo(List<TagEnum> keys, List<int> amounts, List<int> levels)
    {
        m_troopKeys = keys;
        m_troopAmounts = amounts;
        m_troopLevels = levels;
    }

    public void OnFixedUpdate()
    {
        if (!m_hasDeployedTroops)
        {
            m_hasDeployedTroops = true;

            int m_i = 0;
            foreach (TagEnum k in m_troopKeys)
            {
                // m_i pairs each key with its amount and level; amount 3 adds three models.
                for (int i = 0; i < m_troopAmounts[m_i]; i++)
                {
                    TroopModel tm = new TroopModel(k, m_troopLevels[m_i], Main.GetInstance().pm.GetNation(), 1);
                    m_troops.Add(tm);
                }

                m_i++;
            }
        }

        m_deployCooldown -= Time.fixedDeltaTime;
        if (m_deployCooldown <= 0)
        {
            m_deployCooldown = DEPLOY_RATE;

            if (m_troops.Count > 0)
            {
                Vector3 markerPos = ec.isobody.position;

                TroopModel curTrp = m_troops [0];
                // Random point within one unit of the marker on x and y, same z.
                Vector3 rndPos = new Vector3 (Util.RandomFloatBetween (markerPos.x - 1f, markerPos.x + 1f),
                                    Util.RandomFloatBetween (markerPos.y - 1f, markerPos.y + 1f),
                                    markerPos.z);
                Main.GetInstance ().QueueTroopRequest (new TroopRequest (curTrp, rndPos, 
                    isDonated:false, summoningEntity:TagEnum.summon_army_marker));

                m_troops.RemoveAt (0);
            }
        }
    }
}
