/*
 * Runs an area-of-effect attacker that, on a fixed-step timer, picks the closest receiver in range
 * and damages every receiver inside a 60-degree cone toward it. The timing, target and damage
 * total live in fields shared by FixedUpdate, SetLockdown and Reset. InitRangeRadiusGraphic has to
 * run before OnPreAddedToSimulation, because that is the only place the attack range m_range is
 * computed. OnAddedToSimulation registers the entity as an AoE source so the aoeManager queries in
 * FixedUpdate can return its receivers. Damage comes from the stats plus percentage bonuses from
 * tech and nearby boost entities, and the info bar methods turn it into damage per second.
 */
using UnityEngine;
using System.Collections.Generic;

public class DoDamageAoEHelper
{
    private EntityController ec;
    /// <summary>
    /// When true, FixedUpdate returns at once, so this entity never attacks.
    /// </summary>
    public bool m_DEBUG_DISABLE_CANNONS;
    /// <summary>
    /// Seconds gathered since the last shot; FixedUpdate fires once this passes the cooldown, then
    /// sets it back to zero.
    /// </summary>
    private float m_sigmaDelta;
    private GameObject m_rangeRadiusGraphic;
    private StatsHelper2 m_stats;

    /// <summary>
    /// Attack radius used for target range checks; stays zero unless OnPreAddedToSimulation finds
    /// the range graphic already attached.
    /// </summary>
    private float m_range;
    private bool m_lockdown;
    private double m_durationLockdown;
    private double m_startLockdownTime;
    /// <summary>
    /// Clock that only advances on FixedUpdate steps that get past the dead, peaceful-home and
    /// upgrading checks; lockdown start and end are measured on it.
    /// </summary>
    private double m_attackTime;
    /// <summary>
    /// Running total of health actually removed, measured as the drop in clamped health rather than
    /// the raw damage.
    /// </summary>
    private float m_damageDealt;

    private EntityController m_currentTarget;

    public DoDamageAoEHelper(EntityController ec)
    {
        this.ec = ec;
        m_stats = ec.m_stats;
    }

    public void OnPreAddedToSimulation()
    {
        if (m_rangeRadiusGraphic != null)
        {
            // The body's half-width is taken off GetRange and the result floored, so the range
            // runs from the body's edge. For example, a range of 6.7 with extents.x of 1.5 gives
            // 5.
            m_range = (int)System.Math.Floor(GetRange() - ec.isobody.GetBounds().extents.x);
            // The graphic's scale is the range divided by 3.5.
            m_rangeRadiusGraphic.transform.localScale = new Vector3(m_range / 3.5f, m_range / 3.5f, 1);
        }
    }

    public void OnAddedToSimulation()
    {
        // Registers with PlayerTroop as the target kind and GetRange as the radius, which is what
        // lets GetClosestReceiver and GetReceiversInRange in FixedUpdate find anything.
        Main.GetInstance().aoeManager.RegisterAoeSource(ec, AoeManager.PossibleTargets.PlayerTroop, 0, GetRange());
        ec.SetEntityColor(Util.GetDefenderColor());
        if (!Main.GetInstance().IsAtPeacefulHome() && !ec.IsUpgrading())
        {
            Projectile.HintOnUseSprite(GetProjectile());
        }
    }

    public void InitRangeRadiusGraphic()
    {
        m_rangeRadiusGraphic = Util.AttachRangeRadiusToGameObject(ec);
        m_rangeRadiusGraphic.SetActive(false);
    }

    public bool CanBeSelected() { return true; }

    public void Select()
    {
        // Starts the circle at scale 0.1 and tweens it over 0.25 seconds to GetRange/3.5, so it
        // grows open each time the entity is selected.
        m_rangeRadiusGraphic.transform.localScale = new Vector3(0.1f, 0.1f, 1);
        Holoville.HOTween.HOTween.To(m_rangeRadiusGraphic.transform, 0.25f,
                                     new Holoville.HOTween.TweenParms().
                                     Prop("localScale", new Vector3(GetRange() / 3.5f, GetRange() / 3.5f, 1)));
        m_rangeRadiusGraphic.SetActive(true);
    }

    public void Unselect()
    {
        m_rangeRadiusGraphic.SetActive(false);
    }

    public bool IsLockdown()
    {
        return m_lockdown;
    }

    public void SetLockdown(bool onoff, double duration)
    {
        if (onoff)
        {
            m_durationLockdown = duration;
            // The lockdown start is stamped with m_attackTime, not wall time, so the lockdown only
            // runs down on steps where FixedUpdate gets past its early returns.
            m_startLockdownTime = m_attackTime;
        }
        m_lockdown = onoff;
    }

    public void FixedUpdate()
    {
        if (m_DEBUG_DISABLE_CANNONS) return;
        if (ec.IsDead()) return;
        if (Main.GetInstance().IsAtPeacefulHome()) return;
        if(ec.IsUpgrading()) return;

        // The lockdown clock is advanced before the lockdown check, so locked steps still count
        // toward the lockdown ending.
        m_attackTime += Time.fixedDeltaTime;
        if (m_lockdown)
        {
            // Example: locked at attack time 3.0 with duration 2.0; the lockdown clears on the
            // first step where m_attackTime reaches 5.0, and firing resumes in that same step.
            if (m_attackTime - m_startLockdownTime >= m_durationLockdown)
            {
                m_lockdown = false;
            }
            else
            {
                return;
            }
        }

        m_sigmaDelta += Time.fixedDeltaTime;
        // ATTACK_SPEED is a cooldown in tenths of a second. A stat of 15 gives 1.5 seconds between
        // shots.
        float fireRate = (m_stats.Get(TagEnum.ATTACK_SPEED)/10);
        // A zero or negative cooldown would make every step fire, so it is forced to 1 second.
        if(fireRate <= 0)
        {
            Debug.Log("****fire rate zero will cause infinite loop, something's very wrong****");
            fireRate = 1;
        }

        if (m_currentTarget != null && m_currentTarget.IsDead())
        {
            m_currentTarget = null;
        }

        if (m_sigmaDelta > fireRate)
        {
            // The target is kept while it is alive and passes the range check against m_range.
            // Otherwise the closest receiver is tried, and if none qualifies the targeting
            // particle is stopped.
            if (m_currentTarget == null || !Util.AttackerRangeCheck(m_currentTarget, ec, m_range))
            {
                m_currentTarget = null;
                EntityController possibleTarget = Main.GetInstance().aoeManager.GetClosestReceiver(ec);
                if (possibleTarget != null && Util.AttackerRangeCheck(possibleTarget, ec, m_range))
                {
                    m_currentTarget = possibleTarget;
                }
                else
                {
                    ec.StopTargetedParticle();
                }
            }

            if (m_currentTarget != null)
            {
                // Every receiver in range is tested, not only the target. The angle from
                // Util.AngleBetweenPoints for the target, this entity and the receiver is treated
                // as radians, and any value under 60 degrees counts as a hit.
                List<EntityController> hitReceivers = Main.GetInstance().aoeManager.GetReceiversInRange(ec);
                foreach (EntityController tempHit in hitReceivers)
                {
                    float theta = Util.AngleBetweenPoints(m_currentTarget.isobody.position, ec.isobody.position, tempHit.isobody.position);
                    if(Mathf.Rad2Deg * theta < 60.0f)
                    {
                        // GetDamage is evaluated again for each hit, so boost entities in range at
                        // this moment count toward every hit.
                        float damage = GetDamage();
                        float originalHealth = tempHit.GetClampedHealth();
                        tempHit.UpdateHealth(-damage);
                        m_damageDealt += (originalHealth - tempHit.GetClampedHealth());
                    }
                }

                ec.TargetWithParticle(TagEnum.redoubt, m_currentTarget);
            }
            // The timer is cleared even when no target was found, so a shot with nothing in range
            // still waits a full cooldown before the next try.
            m_sigmaDelta = 0;
        }
    }

    /// <summary>
    /// Clears timing, lockdown, target and damage totals so the entity can be reused in a new
    /// battle.
    /// </summary>
    public void Reset()
    {
        ec.SetTarget(null);
        m_lockdown = false;
        m_attackTime = 0;
        m_sigmaDelta = 0;
        m_lockdown = false;
        m_durationLockdown = 0;
        m_startLockdownTime = 0;

        m_damageDealt = 0;
        m_currentTarget = null;
    }

    public float GetTotalDamageDealt()
    {
        return m_damageDealt;
    }

    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
        float damage = GetDamage();

        // The stat is a cooldown in tenths of seconds, so damage divided by this value gives
        // damage per second.
        float dps = (m_stats.Get(TagEnum.ATTACK_SPEED) / 10); //attack speed is a cooldown

        int dpsInt = 0;
        if (dps > 0)
        {
            // Example: damage 50 with a 2-second cooldown gives a DPS of 25, truncated to an int.
            dpsInt = (int)(damage / dps);
        }

        // When DPS comes out as zero or less, no entries are added at all, including range and
        // damage type.
        if (dpsInt <= 0)
        {
            return;
        }

        InfoBarData dpsInfo = new InfoBarData();
        dpsInfo.current = dpsInt;
        // max is set one above current so the bar never shows as full.
        dpsInfo.max = dpsInfo.current + 1; //don't fill the bar
        dpsInfo.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps");
        dpsInfo.title = dpsInfo.current.ToString();
        dpsInfo.spriteId = "icon_action_dps";
        infoBarDataList.Add(dpsInfo);

        //Range info
        InfoBarData rangeInfo = new InfoBarData();
        // Range is shown rounded up from GetRange, not from the floored m_range used for attacks.
        int attackRangeInt = (int)System.Math.Ceiling(GetRange());
        rangeInfo.current = attackRangeInt;
        rangeInfo.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_range");
        rangeInfo.title = rangeInfo.current.ToString();
        rangeInfo.spriteId = "icon_action_radius";
        infoBarDataList.Add(rangeInfo);

        //Damage Info
        InfoBarData damageType = new InfoBarData();
        damageType.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type");
        damageType.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type_area2");
        damageType.spriteId = "icon_action_favorite_target";
        infoBarDataList.Add(damageType);
    }

    public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
    {
        float damage = GetDamage();

        float dps = (m_stats.Get(TagEnum.ATTACK_SPEED) / 10); //attack speed is a cooldown

        int dpsInt = 0;
        if (dps > 0)
        {
            dpsInt = (int)(damage / dps);
        }

        // The next-level amount is added to the current damage, while the max-level amount below
        // is used as it stands.
        float nextLevelDamage = ec.GetNextLevelAmount(TagEnum.DAMAGE);

        int nextLevelDPS = 0;
        if (dps > 0)
        {
            // Example: damage 50, next-level amount 10 and a 2-second cooldown give 30 against a
            // current 25, so the increase shown is 5.
            nextLevelDPS = (int)((nextLevelDamage + damage) / dps);
        }

        float maxLevelDamage = ec.GetMaxLevelAmount(TagEnum.DAMAGE);

        int maxLevelDPS = 0;
        if (dps > 0)
        {
            maxLevelDPS = (int)(maxLevelDamage / dps);
        }

        int dpsIncreaseInt = nextLevelDPS - dpsInt;

        // Nothing is added when the next level brings no DPS gain.
        if (dpsIncreaseInt <= 0)
        {
            return;
        }

        InfoBarData dpsInfo = new InfoBarData();
        dpsInfo.current = dpsInt;
        dpsInfo.max = maxLevelDPS;
        dpsInfo.changedAmount = "" + dpsIncreaseInt;
        dpsInfo.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps");
        dpsInfo.title = dpsInfo.current.ToString();
        dpsInfo.spriteId = "icon_action_dps";
        infoBarDataList.Add(dpsInfo);

        //Range info
        InfoBarData rangeInfo = new InfoBarData();
        int attackRangeInt = (int)System.Math.Ceiling(GetRange());
        rangeInfo.current = attackRangeInt;
        rangeInfo.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_range");
        rangeInfo.title = rangeInfo.current.ToString();
        rangeInfo.spriteId = "icon_action_radius";
        infoBarDataList.Add(rangeInfo);

        //Damage Info
        InfoBarData damageType = new InfoBarData();
        damageType.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type");
        damageType.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type_area2");
        damageType.spriteId = "icon_action_favorite_target";
        infoBarDataList.Add(damageType);
    }

    public DoDamageAoEHelperConfig Config()
    {
        return ec.c.doDamageAoEHelperConfig;
    }

    /// <summary>
    /// Picks the entry with the highest level key that does not exceed the current level. With keys
    /// 1, 5 and 10 and level 7, the entry for 5 is chosen. Keys of 0 or less are never chosen,
    /// because currLevelBucket starts at 0 and a key must be greater than it.
    /// </summary>
    private TagEnum GetProjectile()
    {
        int currLevel = ec.GetLevel();
        TagEnum retVal = TagEnum.NULL;
        int currLevelBucket = 0;
        foreach (KeyValuePair<int, TagEnum> tempKVP in Config().projectilesByLevel)
        {
            if (tempKVP.Key <= currLevel && tempKVP.Key > currLevelBucket)
            {
                retVal = tempKVP.Value;
                currLevelBucket = tempKVP.Key;
            }
        }
        if(retVal == TagEnum.NULL)
        {
            DBG.Log("No valid projectile found for: Level " + currLevel + ec.name, DBG.LogSeverity.ERROR, DBG.Category.System);
        }
        return retVal;
    }

    private float GetDamage()
    {
        float damage = m_stats.Get(TagEnum.DAMAGE);

        // The tech bonus only applies to entities tagged tower_aoe.
        int damageBonusFromTech = ec.GetTagComponent().HasTag(TagEnum.tower_aoe) ? ec.pm.GetTotalStat(TagEnum.TECH_FIRE_TOWER_ATTACK_BONUS) : 0;

        int totalBoostBonus = 0;
        IList<EntityController> towerBoosts = Main.GetInstance().tagQuery.Get(TagEnum.boost);
        foreach (EntityController tempBoost in towerBoosts)
        {
            // Each boost entity whose own range reaches this entity adds its defensive boost
            // percentage.
            if (Util.AttackerRangeCheck(ec, tempBoost, tempBoost.GetRange()))
            {
                totalBoostBonus += tempBoost.GetBoostAmount(TagEnum.boost_defensive);
            }
        }

        // Example: tech 10 and boosts 15 give 125 percent, so a base damage of 40 becomes 40 * 125
        // / 100 = 50.
        int bonusPercent = 100 + damageBonusFromTech + totalBoostBonus;

        damage = damage * bonusPercent / 100;

        return damage;
    }
    
    public float GetRange() {
        Bounds attackBounds = ec.GetAttackBounds();
        // The RANGE stat is measured from the attack bounds' half-width, not from the centre.
        return m_stats.Get(TagEnum.RANGE) + attackBounds.extents.x; 
    }
}
