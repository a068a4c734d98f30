/*
 * Deploys the player's donated troops at this marker's position. On the first fixed update outside
 * a replay it copies the donated list, then queues one troop request from the front of that copy
 * every 0.375 seconds until the copy is empty.
 */
using UnityEngine;
using System.Collections.Generic;

public class DonatedTroopsMarkerHelper
{
    /// <summary>
    /// 1 / 0.375 works out to about 2.67 troops per second.
    /// </summary>
    private const float DEPLOY_RATE = 0.375f; //deploy 1.0/DEPLOY_RATE troops per second

    private EntityController m_ec;
    private bool m_hasDeployedTroops;
    private float m_deployCooldown;
    private List<TroopModel> m_allDonatedTroops;

    public DonatedTroopsMarkerHelper(EntityController ec)
    {
        m_ec = ec;
        m_allDonatedTroops = new List<TroopModel>();
    }

    public void OnAddedToSimulation()
    {
        m_ec.SetEntityColor(Util.GetAttackerColor());
    }

    public bool HasDonatedTroops()
    {
        bool returnVal = true;

        // True only after deployment has started and while troops remain to be queued.
        return (m_allDonatedTroops.Count > 0) && (m_hasDeployedTroops == returnVal);
    }

    public void Reset()
    {
        m_hasDeployedTroops = false;
        m_allDonatedTroops.Clear();
    }

    public void OnFixedUpdate()
    {
        if (Main.GetInstance().IsInReplay()) return;

        if (!m_hasDeployedTroops)
        {
            m_hasDeployedTroops = true;
            foreach (TroopModel tempTroop in m_ec.pm.GetDonatedTroops())
            {
                m_allDonatedTroops.Add(tempTroop);
            }
        }

        // The cooldown starts at zero, so the first troop is queued on the first update.
        m_deployCooldown -= Time.fixedDeltaTime;
        if (m_deployCooldown <= 0)
        {
            m_deployCooldown = DEPLOY_RATE;
            if (m_allDonatedTroops.Count > 0)
            {
                Main.GetInstance().QueueTroopRequest(new TroopRequest(m_allDonatedTroops[0], m_ec.isobody.position, true));
                m_allDonatedTroops.RemoveAt(0);
            }
        }
    }
}
