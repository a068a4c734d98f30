/*
 * Recycles ParticleSystemModel records through one static queue that all callers share.
 * GetFromPool reuses a queued instance or creates a new one, then overwrites all four fields.
 * ReturnToPool enqueues the record without clearing it.
 */
using UnityEngine;
using System.Collections.Generic;

public class ParticleSystemModel
{
    public EntityController assignedEntity;
    public TagEnum effect;
    public ParticleSystem sys;
    public float duration;

    private static Queue<ParticleSystemModel> m_pool = new Queue<ParticleSystemModel>();

    public static ParticleSystemModel GetFromPool(ParticleSystem sys, TagEnum effectName, EntityController ec = null)
    {
        ParticleSystemModel m;

        if (m_pool.Count > 0)
            m = m_pool.Dequeue();
        else
            m = new ParticleSystemModel();

        m.sys = sys;
        m.assignedEntity = ec;
        // The duration is read from the system when the record is fetched, so later changes to the
        // system's duration don't reach this record.
        m.duration = sys.duration;
        m.effect = effectName;

        return m;
    }

    public static void ReturnToPool(ParticleSystemModel model)
    {
        m_pool.Enqueue(model);
    }
    
}
