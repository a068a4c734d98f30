/*
 * Plays particle effects from pooled prefab instances and tracks the ones currently playing. Play
 * resolves the effect's size variation through ParticleConfig, loads and caches that prefab, takes
 * an instance from its pool, positions it and either emits a burst or plays it. The playing system
 * is then wrapped in a ParticleSystemModel and added to the looped or unlooped list. FixedUpdate
 * counts unlooped durations down and returns expired instances to their pools, while looped ones
 * stay until StopLoopedParticle or ClearAllParticleSystems. Effects tied to an entity are recorded
 * on that entity and, unless forced, not started again while one is recorded.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public class ParticleEffectsMgr
{
    public static ParticleEffectsMgr instance;

    /// <summary>
    /// Maps each prefab to its idle instances, which are ready to be handed out.
    /// </summary>
    private Dictionary<GameObject, List<GameObject>> m_pools;
    /// <summary>
    /// Maps each instance handed out to the pool list it came from, so AddBackToPool can return it;
    /// entries stay after the instance is returned.
    /// </summary>
    private Dictionary<GameObject, List<GameObject>> m_poolLookups;
    private List<ParticleSystemModel> m_unloopedParticleSystems;
    private List<ParticleSystemModel> m_loopedParticleSystems;
    /// <summary>
    /// Expired models are collected here so the unlooped list is not changed while FixedUpdate
    /// iterates over it.
    /// </summary>
    private List<ParticleSystemModel> m_systemsToInactivate;

    private DateTime m_lastUpdate;

    private Dictionary<ParticleVariationConfig, GameObject> m_prefabs;
    private List<TagEnum> m_loopingParticles;

    public ParticleEffectsMgr()
    {
        m_pools = new Dictionary<GameObject, List<GameObject>>();
        m_prefabs = new Dictionary<ParticleVariationConfig, GameObject>();
        m_poolLookups = new Dictionary<GameObject, List<GameObject>>();
        m_unloopedParticleSystems = new List<ParticleSystemModel>();
        m_systemsToInactivate = new List<ParticleSystemModel>();
        m_loopedParticleSystems = new List<ParticleSystemModel>();
    }

    /// <summary>
    /// Destroys both idle and playing instances and forgets all pools; the prefab cache in
    /// m_prefabs is kept.
    /// </summary>
    public void FlushAllPools()
    {
        foreach (List<GameObject> pool in m_pools.Values)
        {
            foreach(GameObject go in pool)
            {
                GameObject.Destroy(go);
            }
        }
        m_pools.Clear();

        foreach (List<GameObject> pool in m_poolLookups.Values)
        {
            foreach (GameObject go in pool)
            {
                GameObject.Destroy(go);
            }
        }
        m_poolLookups.Clear();

        foreach (ParticleSystemModel psm in m_unloopedParticleSystems)
        {
            GameObject.Destroy(psm.sys.gameObject);
        }
        m_unloopedParticleSystems.Clear();
        foreach (ParticleSystemModel psm in m_loopedParticleSystems)
        {
            GameObject.Destroy(psm.sys.gameObject);
        }
        m_loopedParticleSystems.Clear();
    }

    /// <summary>
    /// Playing instances are deactivated and returned to their pools rather than destroyed; only
    /// unlooped entries are untracked on their entity here.
    /// </summary>
    public void ClearAllParticleSystems()
    {
        foreach (ParticleSystemModel psm in m_loopedParticleSystems)
        {
            psm.sys.gameObject.SetActive(false);
            this.AddBackToPool(psm.sys.gameObject);
        }
        m_loopedParticleSystems.Clear();

        foreach(ParticleSystemModel psm in m_unloopedParticleSystems)
        {
            psm.sys.gameObject.SetActive(false);
            if(psm.assignedEntity != null)
            {
                psm.assignedEntity.UntrackParticleEffect(psm.effect);
            }
            this.AddBackToPool(psm.sys.gameObject);
        }
        m_unloopedParticleSystems.Clear();
    }

	public void FixedUpdate ()
    {
        foreach (ParticleSystemModel psm in m_unloopedParticleSystems)
        {
            // Duration counts down in fixed steps; for example, a duration of 1.0 with a 0.02 step
            // expires on the 50th FixedUpdate.
            psm.duration -= Time.fixedDeltaTime;
            if (psm.duration <= 0.0f)
            {
                m_systemsToInactivate.Add(psm);
                psm.sys.gameObject.SetActive(false);
                if (psm.assignedEntity != null)
                {
                    psm.assignedEntity.UntrackParticleEffect(psm.effect);
                }
                this.AddBackToPool(psm.sys.gameObject);
            }
        }

        // Models are removed only after the loop, because removing inside the foreach would break
        // its enumerator.
        foreach (ParticleSystemModel psm in m_systemsToInactivate)
        {
            m_unloopedParticleSystems.Remove(psm);
            ParticleSystemModel.ReturnToPool(psm);
        }
        m_systemsToInactivate.Clear();
	}

    /// <summary>
    /// The prefab for a variation is loaded once and cached. A new instance is created only when
    /// the pool is empty, so the pool grows to the largest number of instances in use at one time.
    /// </summary>
    public GameObject GetFromPool(TagEnum effectName, int size = 1)
    {
        ParticleVariationConfig variation = ParticleConfig.Get(effectName).GetVariation(size);

        GameObject prefab;
        if (!m_prefabs.ContainsKey(variation))
        {
            prefab = Util.LoadResource<GameObject>(GlobalVars.PARTICLES_FILE_PATH + variation.fileName, ".prefab");
            m_prefabs[variation] = prefab;
        }
        prefab = m_prefabs[variation];


        List<GameObject> pool = null;
        GameObject go = null;
        if (!m_pools.ContainsKey(prefab))
        {
            m_pools[prefab] = new List<GameObject>();
        }

        pool = m_pools[prefab];
        if(pool.Count <= 0)
        {
            pool.Add(GameObject.Instantiate(prefab) as GameObject);
        }

        go = pool[0];
        pool.Remove(go);
        // Records the instance's home pool before it is handed out.
        m_poolLookups[go] = pool;
        return go;
    }

    public void Play(TagEnum effectName, Vector3 location, int size, int amount = -1, EntityController ec = null)
    {
        GameObject particleObject;
        Play(out particleObject, effectName, location, size, amount, ec);
    }

    /// <summary>
    /// An entity gets at most one tracked copy of each effect, so a second call for the same entity
    /// and effect is skipped.
    /// </summary>
    private bool ShouldPlay(TagEnum effectName, EntityController ec)
    {
        if (ec.NumParticlesTracked(effectName) < 1)
        {
            return true;
        }
        return false;
    }

    private bool ShouldPlay(TagEnum effectName)
    {
        return true;
    }

    /// <summary>
    /// Returns with particle null when the effect is skipped. The entity records the effect before
    /// the instance is fetched, and forcePlay bypasses the one-per-entity check.
    /// </summary>
    public void Play(out GameObject particle, TagEnum effectName, Vector3 location, int size, int amount = -1, EntityController ec = null, bool forcePlay = false)
    {
        particle = null;

        bool playEffect = false;
        if (forcePlay)
        {
            playEffect = true;
        }
        else if (ec != null)
        {
            playEffect = ShouldPlay(effectName, ec);
        }
        else
        {
            playEffect = ShouldPlay(effectName);
        }

        if(!playEffect)
        {
            return;
        }

        if (ec != null)
        {
            ec.TrackParticleEffect(effectName);
        }

        particle = GetFromPool(effectName, size);
        particle.SetActive(true);

		// rally_buff is placed at z 650 and every other effect at z 100.
		if (effectName == TagEnum.rally_buff)
		{
			location.z = 650f;
		}
		else
		{
			location.z = 100f; //move these in front so they always appear
		}
		
        particle.transform.localPosition = location;

        ParticleSystem sys = particle.GetComponent<ParticleSystem>();

        if (amount != -1)
        {
            // The count rises toward 50 as amount grows: an amount of 2000 gives 50 * (1 - 1/2) =
            // 25, an amount of 100 gives 2, and an amount of 0 gives 0.
            int toEmit = (int)(50 * (1-(1/((.0005f * amount) + 1))));
            sys.Emit(toEmit);
        }
        else 
        {
            // Advances the system and its children by 0.005 seconds and then plays it.
            sys.Simulate(.005f, true);
            sys.Play();
        }
        ParticleSystemModel model = ParticleSystemModel.GetFromPool(sys, effectName, ec);
        
        // The loop setting picks the list, and only unlooped systems expire by duration.
        if (!sys.loop)
        {
            m_unloopedParticleSystems.Add(model);
        }
        else
        {
            m_loopedParticleSystems.Add(model);
        }
    }

    /// <summary>
    /// Instances that did not come from GetFromPool are only logged and are not deactivated here.
    /// </summary>
    public void AddBackToPool(GameObject go)
    {
        if (!m_poolLookups.ContainsKey(go))
        {
            Debug.Log("Trying to repool " + go.name + " but key not found in pool lookups");
            return;
        }
        go.SetActive(false);
        m_poolLookups[go].Add(go);
    }

    /// <summary>
    /// Only GOLD and FOOD play an effect and sound; any other resource type does nothing, and the
    /// amount is truncated to an int.
    /// </summary>
    public void PlayResourceStolen(TagEnum resourceType, float amount, EntityController go)
    {
        Vector3 iso = IsoTransform.iso2Screen(go.isobody.position);
        switch (resourceType)
        {
            case TagEnum.GOLD:
                Play(TagEnum.gold_damage, iso, 1, (int)amount, go);
                Util.PlayParticleResourceAudio(TagEnum.gold_damage, (int)amount);
                break;
            case TagEnum.FOOD:
                Play(TagEnum.food_damage, iso, 1, (int)amount, go);
                Util.PlayParticleResourceAudio(TagEnum.food_damage, (int)amount);
                break;
        }
    }

    /// <summary>
    /// The size is the entity box's x truncated to an int, and the position is the entity's
    /// isometric position converted to screen space.
    /// </summary>
    public void Play(out GameObject particle, TagEnum effectName, EntityController go, bool forcePlay)
    {
        Play(out particle, effectName, IsoTransform.iso2Screen(go.isobody.position), (int)go.isobody.box.x, -1, go, forcePlay);
    }

    public void Play(out GameObject particle, TagEnum effectName, EntityController go)
    {
        Play(out particle, effectName, IsoTransform.iso2Screen(go.isobody.position), (int)go.isobody.box.x, -1, go);
    }

    public void Play(TagEnum effectName, EntityController go)
    {
        Play(effectName, IsoTransform.iso2Screen(go.isobody.position), (int)go.isobody.box.x, -1, go);
    }

    public void PlayBuffParticle(TagEnum effectName, EntityController go)
    {
        GameObject particle;
        // A fruit_tree always uses size 3 instead of its box width.
        if (go.entityId == TagEnum.fruit_tree)
        {
            Play(out particle, effectName, IsoTransform.iso2Screen(go.isobody.position), 3, -1, go);
        }
        else
        {
            Play(out particle, effectName, IsoTransform.iso2Screen(go.isobody.position), (int)go.isobody.box.x, -1, go);
        }
    }

    /// <summary>
    /// Stops only the first looped system matching this entity and effect, returns it to its pool
    /// and untracks it on the entity.
    /// </summary>
    public void StopLoopedParticle(TagEnum particle, EntityController go)
    {
        ParticleSystemModel toStop = null;
        foreach (ParticleSystemModel model in m_loopedParticleSystems)
        {
            if (model.assignedEntity == go && model.effect == particle)
            {
                model.sys.gameObject.SetActive(false);
                this.AddBackToPool(model.sys.gameObject);
                go.UntrackParticleEffect(particle);
                toStop = model;
                break;
            }
        }
        if (toStop != null && m_loopedParticleSystems.Contains(toStop))
        {
            m_loopedParticleSystems.Remove(toStop);
        }
    }
}
