/*
 * Deploys mercenary troops from a marker entity: on its first fixed update it expands each
 * mercenary model into one list entry per troop, then every 0.375 seconds of fixed time queues one
 * troop request at the entity's position until the list is empty.
 */
using System.Collections.Generic;
using UnityEngine;

public class MercenaryArmyMarkerHelper
{
    private const float DEPLOY_RATE = 0.375f;

    private EntityController m_ec;

    private bool m_hasDeployedTroops;
    private float m_deployCooldown;

    private List<TroopModel> m_mercenaries;

    public MercenaryArmyMarkerHelper(EntityController ec)
    {
        m_ec = ec;

        m_mercenaries = new List<TroopModel>();
    }

    public void Reset()
    {
        m_hasDeployedTroops = false;
        m_mercenaries.Clear();
    }

    public void OnAddedToSimulation()
    {
        m_ec.SetEntityColor(Util.GetAttackerColor());
    }

	public void OnFixedUpdate()
    {
        if (!m_hasDeployedTroops)
	    {
            m_hasDeployedTroops = true;

            TroopMgr troopMgr = Main.GetInstance().troopMgr;
            foreach (TroopModel troopModel in troopMgr.GetMercenaries())
		    {
                for (int i = 0; i < troopModel.numTroops; i++)
                {
                    m_mercenaries.Add(troopModel);
                }
            }
	    }

        // The cooldown starts at 0, so the first troop is requested on the very first fixed
        // update, and 4 entries are all queued after about 3 × 0.375 = 1.125 s.
        m_deployCooldown -= Time.fixedDeltaTime;
        if (m_deployCooldown <= 0.0f)
        {
            m_deployCooldown = DEPLOY_RATE;

            if (m_mercenaries.Count > 0)
            {
                TroopMgr troopMgr = Main.GetInstance().troopMgr;
                TroopRequest request = new TroopRequest();
                request.model = troopMgr.RequestMercenary(m_mercenaries[0].troopType);
                request.position = m_ec.isobody.position;

                Main.GetInstance().QueueTroopRequest(request);

                // Entries are taken from the front, so troops go out in the order GetMercenaries
                // listed their models.
                m_mercenaries.RemoveAt(0);
            }
        }
    }
}
