/*
 * Deals periodic area damage for one entity, reading pulse, damage percentage and range from its
 * stats. FixedUpdate advances a timer while the player is not at peaceful home and the entity is
 * alive. Each time a pulse interval passes, defenders and troops in range lose a percentage of
 * their maximum health. InitOnceOnCreateNew has to run before Select, Unselect or
 * OnAddedToSimulation with a positive range, because they use the range graphic it creates.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Security.Cryptography;
using Holoville.HOTween;

public class DamageHelper
{
    private EntityController ec;

    /// <summary>
    /// Seconds of battle time at the last pulse, and the running total. Reset sets both to zero.
    /// </summary>
    private double m_lastBattleTick;
    private double m_battleTimer;

    private GameObject m_rangeRadiusGraphic;

    public DamageHelper(EntityController ec)
    {
        this.ec = ec;
    }

    public void Reset()
    {
        m_battleTimer = 0;
        m_lastBattleTick = 0;
    }

    public void Select()
    {
        if (GetRange() > 0f)
        {
            // Starts the circle small and tweens it over 0.25 seconds to range / 3.5. For example,
            // a range of 7 gives a scale of 2.
            m_rangeRadiusGraphic.transform.localScale = new Vector3(.1f, .1f, 1f);

            TweenParms p = new TweenParms();
            p.Prop("localScale", new Vector3(GetRange() / 3.5f, GetRange() / 3.5f, 1f));
            HOTween.To(m_rangeRadiusGraphic.transform, .25f, p);

            m_rangeRadiusGraphic.SetActive(true);
        }
    }

    public void Unselect()
    {
        if (GetRange() > 0f)
        {
            m_rangeRadiusGraphic.SetActive(false);
        }
    }

    private int GetBattlePulse()
    {
        return ec.m_stats.Get(TagEnum.battle_pulse);
    }

    private int GetDamageAmount()
    {
        return ec.m_stats.Get(TagEnum.damage_amount);
    }

    public float GetRange()
    {
        return ec.m_stats.Get(TagEnum.RANGE);
    }


    public void FixedUpdate()
    {
        if (!Main.GetInstance().IsAtPeacefulHome() && !ec.IsDead())
        {
            // A pulse of 0 or less disables damage. With a pulse of 2 the first hit comes once the
            // timer reaches 2 seconds, because both values start at 0 and the timer grows after
            // this check.
            if (m_battleTimer - m_lastBattleTick >= GetBattlePulse() && GetBattlePulse() > 0)
            {
                if (GetDamageAmount() > 0)
                {
                    Vector3 worldPosition = Util.GetWorldCoordinatesOfEntity(ec);
                    World world = Main.GetInstance().GetWorld();
                    // The world position and range are truncated to int before the area queries.
                    List<EntityController> areaEc = world.GetAllInAreaOfType((int)(worldPosition.x), (int)(worldPosition.y), (int)(GetRange()), TagEnum.defender);
                    List<EntityController> areaEcTroop = world.GetAllInAreaOfType((int)(worldPosition.x), (int)(worldPosition.y), (int)(GetRange()), TagEnum.troop);

                    if (areaEc.Count > 0)
                    {
                        foreach (EntityController target in areaEc)
                        {
                            float health = target.GetHealth();
                            if (health > 0)
                            {
                                // The cast applies only to GetMaxHealth, and integer division
                                // follows. For example, a max health of 250.7 at 15 percent gives
                                // 250 * 15 / 100 = 37.
                                int damage = (int)target.GetMaxHealth() * GetDamageAmount() / 100;
                                target.UpdateHealth(-damage);
                                ParticleEffectsMgr.instance.Play(TagEnum.death_small, target);
                            }
                        }
                    }
                    if (areaEcTroop.Count > 0)
                    {
                        foreach (EntityController target in areaEcTroop)
                        {
                            float health = target.GetHealth();
                            if (health > 0)
                            {
                                int damage = (int)target.GetMaxHealth() * GetDamageAmount() / 100;
                                target.UpdateHealth(-damage);
                                ParticleEffectsMgr.instance.Play(TagEnum.death_small, target);
                            }
                        }
                    }

                    world.ReleaseLastList();
                }
                // The pulse is recorded even when the damage amount is 0, so the pulse spacing
                // stays the same.
                m_lastBattleTick = m_battleTimer;
            }

            m_battleTimer += Time.fixedDeltaTime;
        }
    }

    public void OnAddedToSimulation()
    {
        if (GetRange() > 0f)
        {
            // Sets the final scale directly, without the tween used in Select.
            m_rangeRadiusGraphic.transform.localScale = new Vector3(GetRange() / 3.5f, GetRange() / 3.5f, 1f);
        }
    }

    public void InitOnceOnCreateNew()
    {
        // The graphic starts hidden; Select shows it.
        m_rangeRadiusGraphic = Util.AttachRangeRadiusToGameObject(ec);
        m_rangeRadiusGraphic.SetActive(false);
    }
}
