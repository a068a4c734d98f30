/*
 * Drives a defensive building's automatic fire in battle, along with its selection circles and
 * info-bar rows. Each FixedUpdate passes a chain of early-out checks, advances an internal attack
 * clock, picks the nearest valid player troop from the AOE manager, and fires as many shots as the
 * accumulated time allows. Damage for each shot is applied when the projectile's hit callback runs
 * inside FireProjectile. Range, minimum range and damage are recomputed on every call from the
 * entity's stats plus tech and booster bonuses, so the same figures drive targeting, the range
 * circles and the DPS rows. InitOnceOnCreateNew and InitRangeRadiusGraphic must run before the
 * methods that read the body or the circles.
 */
using System;
using System.Collections.Generic;
using Holoville.HOTween;
using UnityEngine;


public class CannonHelper
{
    /// <summary>
    /// When set, FixedUpdate returns before any timing or targeting, so the cannon neither aims nor
    /// fires.
    /// </summary>
    public bool m_DEBUG_DISABLE_CANNONS;

    /// <summary>
    /// Predicted health of the current target after the shots already fired; once it is zero or
    /// below, FixedUpdate stops spending shots on that target until SetTarget reads its real health
    /// again.
    /// </summary>
    private float m_expectedHealth;
    private EntityController m_currentTarget;
    /// <summary>
    /// Seconds accumulated toward the next shot; FixedUpdate turns whole fire intervals into shots
    /// and subtracts them.
    /// </summary>
    private float m_sigmaDelta;
    private GameObject m_rangeRadiusGraphic;
    /// <summary>
    /// Both range circles exist only after InitRangeRadiusGraphic, and the minimum-range one only
    /// for entities tagged has_min_range; every use of it checks that tag first.
    /// </summary>
    private GameObject m_minRangeRadiusGraphic;
    private EntityController ec;

    private IsoBody m_isoBody;
    private StatsHelper2 m_stats;

    private bool m_lockdown;
    private double m_durationLockdown;
    private double m_startLockdownTime;
    /// <summary>
    /// Clock advanced only on ticks that get past FixedUpdate's early returns; lockdown is timed
    /// against it, so lockdown does not run down while the cannon is paused, dead, gated by tech or
    /// upgrading.
    /// </summary>
    private double m_attackTime;

    /// <summary>
    /// Running total of health actually removed by this cannon's hits, reported by
    /// GetTotalDamageDealt.
    /// </summary>
    private float m_damageDealt;

    private double m_lastFireTime;

    public CannonHelper(EntityController ec)
    {
        m_currentTarget = null;
        this.ec = ec;
        m_stats = ec.m_stats;
    }

    /// <summary>
    /// Both circles start hidden; Select scales and shows them and Unselect hides them again.
    /// </summary>
    public void InitRangeRadiusGraphic() {
            m_rangeRadiusGraphic = Util.AttachRangeRadiusToGameObject(ec);
            m_rangeRadiusGraphic.SetActive(false);
        if(ec.HasTag(TagEnum.has_min_range)){
            m_minRangeRadiusGraphic = Util.AttachRangeRadiusToGameObject(ec);
            m_minRangeRadiusGraphic.SetActive(false);
            m_minRangeRadiusGraphic.GetComponent<tk2dSprite>().color = Color.red;
        }
    }

    public void OnAddedToSimulation()
    {
        // Registers against player troops with the minimum and maximum range as they are computed
        // at this moment.
        Main.GetInstance().aoeManager.RegisterAoeSource(ec, AoeManager.PossibleTargets.PlayerTroop, GetMinRange(), GetRange());
        ec.SetEntityColor(Util.GetDefenderColor());

        if (!Main.GetInstance().IsAtPeacefulHome() && !ec.IsUpgrading()) 
        {
            Projectile.HintOnUseSprite(GetProjectile());
        }
    }

    public void InitOnceOnCreateNew()
    {
        // Cached here because OnPreAddedToSimulation, FireProjectile and FillNextLevelDataList
        // read it; calling those first would dereference null.
        m_isoBody = ec.isobody;
    }

    /// <summary>
    /// A null target is ignored and the previous target stays in place; otherwise the predicted
    /// health is reset to the target's real health so firing can resume.
    /// </summary>
    public void SetTarget(EntityController target)
    {
        if (target != null) {
            m_currentTarget = target;
            m_expectedHealth = m_currentTarget.GetHealth();
        }
    }

    public bool CanBeTaunted() {
        return true;
    }

    public void Taunt(EntityController taunter) {
        ec.SetTarget(taunter);
    }

    public bool CanBeSelected() {
        return true;
    }

    public CannonHelperConfig Config() {
        return ec.c.cannonHelperConfig;
    }

    public void Select()
    {
        // Nothing is shown when the configured tech is required and the player has none of it.
        if (Config().requiresTech != TagEnum.NULL && ec.pm.GetTotalStat(Config().requiresTech) < 1) {
            return;
        }
        // The circle starts almost collapsed and grows over 0.25 seconds to range / 3.5; for
        // example a range of 7 ends at scale 2.
        m_rangeRadiusGraphic.transform.localScale = new Vector3(0.10f, 0.10f, 1.00f);

        float currentSelectedRange = GetRange();
        HOTween.To(m_rangeRadiusGraphic.transform, 0.25f, new TweenParms().Prop("localScale", new Vector3(GetRange() / 3.5f, GetRange() / 3.5f, 1.00f)));
        m_rangeRadiusGraphic.SetActive(true);

        if (ec.HasTag(TagEnum.has_min_range)) {
            m_minRangeRadiusGraphic.transform.localScale = new Vector3(0.10f, 0.10f, 1.00f);
            HOTween.To(m_minRangeRadiusGraphic.transform, 0.25f, new TweenParms().Prop("localScale", new Vector3(GetMinRange() / 3.5f, GetMinRange() / 3.5f, 1.00f)));
            m_minRangeRadiusGraphic.SetActive(true);
        }
    }

    public void Unselect() {
        m_rangeRadiusGraphic.SetActive(false);
        if (ec.HasTag(TagEnum.has_min_range)) {
            m_minRangeRadiusGraphic.SetActive(false);
        }
    }

    public bool IsLockdown()
    {
        return m_lockdown;
    }

    /// <summary>
    /// Turning lockdown on records the current attack clock as its start; turning it off clears the
    /// flag at once and leaves the stored times unused.
    /// </summary>
    public void SetLockdown(bool onoff, double duration) {
            if (onoff) {
                m_durationLockdown = duration;
                m_startLockdownTime = m_attackTime;
            }
            m_lockdown = onoff;
    }

    public void FixedUpdate()
    {
        if (Main.GetInstance().IsAtPeacefulHome())
        {
            return;
        }

        if (m_DEBUG_DISABLE_CANNONS)
        {
            return;
        }

        if (ec.IsDead())
        {
            return;
        }

        if (Config().requiresTech != TagEnum.NULL && ec.pm.GetTotalStat(Config().requiresTech) < 1) {
            return;
        }

        if (ec.IsUpgrading())
        {
            return;
        }

        // Advanced before the lockdown test, so the tick that reaches the end both releases
        // lockdown and goes on to target. Example: SetLockdown(true, 3) at clock 10 keeps the
        // cannon silent until the first tick where the clock reaches 13.
        m_attackTime += Time.fixedDeltaTime;

            if (m_lockdown) {
                if (m_attackTime - m_startLockdownTime >= m_durationLockdown) {
                    m_lockdown = false;
                } else {
                    return;
                }
            }

        EntityController target = null;
            // With a minimum range, the cannon picks the nearest of the receivers the AOE manager
            // reports that is strictly farther than the minimum range; a troop standing exactly at
            // the minimum is skipped.
            if (ec.HasTag(TagEnum.has_min_range)) {
                float distance = float.MaxValue;
	            foreach (EntityController player_troop in Main.GetInstance().aoeManager.GetReceiversInRange(ec)) {
                    float temp = Vector3.Distance(player_troop.isobody.position, ec.isobody.position);
                    if(temp < distance && temp > GetMinRange())
                    {
                        distance = temp;
                        target = player_troop;
                    }
                }
            } else {
                target = Main.GetInstance().aoeManager.GetClosestReceiver(ec);
            }

        // A found target must also lie within GetRange() measured between positions; otherwise the
        // current target is cleared and no shot fires this tick.
        if (target != null && target.IsDead() == false )
        {
                float dis = Vector3.Distance(ec.isobody.position, target.isobody.position);
                if (dis <= GetRange())
                {
                    // set target which targetFinder found to ourselves
                    // when projectile is fired, whoever is set as target of ourselves will take the damage
                    ec.SetTarget(target);
                }
                else
                {
                    m_currentTarget = null;
                }
        }
        else
        {
            m_currentTarget = null;
        }

        // Time keeps accumulating whether or not there is a target.
        m_sigmaDelta += Time.fixedDeltaTime;

        // The stat divided by ten is the number of seconds between shots, so ATTACK_SPEED 15 gives
        // a 1.5 second interval; a non-positive value falls back to one second so the loop below
        // always ends.
        float rate = m_stats.Get(TagEnum.ATTACK_SPEED) / 10f; //PARAMETERIZED_ATTACK_SPEED_RATE
        if (rate <= 0)
        {
            Debug.Log("****fire rate zero will cause infinite loop, something's very wrong****");
            rate = 1;
        }
        // The test is strictly greater: with a 1.5 s interval and 3.1 s accumulated, two shots are
        // taken and 0.1 s carries over, while exactly 1.5 s waits one more tick.
        if (m_sigmaDelta > rate)
        {
            float num_bullets = Mathf.Floor(m_sigmaDelta / rate);
            for (int i = 0; i < num_bullets; i++)
            {
                // Every interval is consumed even when no shot fires, so time spent without a live
                // target cannot be saved up into a burst. After each shot the predicted health
                // drops by one shot's damage, which stops the batch once the target should be
                // dead.
                if (m_currentTarget && m_expectedHealth > 0)
                {
                    ec.FireProjectile();
                    m_expectedHealth = m_currentTarget.GetHealth() - GetDamage();
                }
                m_sigmaDelta -= rate;
            }       
        }
    }

    public void OnPreAddedToSimulation()
    {
        if (m_rangeRadiusGraphic != null)
        {
            // This circle uses the range less half the body's width, floored to a whole number:
            // range 7 with extents.x 1.5 gives 5 and a scale of about 1.43. The minimum-range
            // circle uses the raw minimum range.
            int range = (int)(Math.Floor(GetRange()-m_isoBody.GetBounds().extents.x));
            m_rangeRadiusGraphic.transform.localScale = new Vector3(range/3.5f,range/3.5f,1.00f);
            if (ec.HasTag(TagEnum.has_min_range))
            {
                m_minRangeRadiusGraphic.transform.localScale = new Vector3(GetMinRange()/3.5f,GetMinRange()/3.5f,1.00f);
            }
        }
    }


    public void Reset()
    {
        m_sigmaDelta = 0;
        // A positive value, so the predicted-health check cannot block firing before a target's
        // health has been read.
        m_expectedHealth = 1;
        ec.SetTarget(null);
            m_lockdown = false;
            m_attackTime = 0;
    }

    /// <summary>
    /// Requires a current target, which is dereferenced at once. A zero source means fire from the
    /// body's own position.
    /// </summary>
    public void FireProjectile(Vector3 source) 
    {
        // Position and target are captured now, so the hit resolves where the target stood at
        // firing time even if it moves while the projectile is in flight.
        Vector3 shotPosition = m_currentTarget.isobody.position;
        EntityController shotTarget = m_currentTarget;
        Vector3 fireSource = m_isoBody.position;
        if(source != Vector3.zero)
        {
            fireSource = source;
        }
        
        if (ec.GetLevel() >= 5 && ec.HasTag(TagEnum.cannon))
        {
            ParticleEffectsMgr.instance.Play(TagEnum.on_cannon_fire, ec); 
        }
        // The callback runs on impact and computes damage then, so bonuses that change while the
        // projectile flies affect the hit.
        Projectile.Fire(GetProjectile(), fireSource, m_currentTarget, () => 
        {
            // on hit
            if (shotTarget != null) 
            {
                float damageCalc = GetDamage();
                var splashRadius = m_stats.Get(TagEnum.SPLASH_RADIUS);
                if (splashRadius > 0)      // do splash damage to everyone in radius
                {
                    Vector3 fixedCoords = Util.GetWorldCoordinatesOfPosition(shotPosition);
                    // The area query takes truncated world coordinates and a truncated radius; the
                    // list is handed back with ReleaseLastList once the loop ends.
                    List<EntityController> nearbyUnits = Main.GetInstance().GetWorld().GetUnitsInAreaOfType(((int)fixedCoords.x), ((int)fixedCoords.y), ((int)splashRadius), TagEnum.player_troop);

                    // Inside this loop ec names the unit being hit, not the cannon's own entity;
                    // the cannon's entity is used again after the loop.
                    foreach (EntityController ec in nearbyUnits)
                    {
                        float currDist = Vector3.Distance(ec.isobody.position, shotPosition);
                        // Knockback applies to every non-immune unit the query returns, even units
                        // at or beyond the radius that take no damage.
                        if (!ec.HasTag(TagEnum.knockback_immune))
                        {
                            ec.Knockback(shotPosition);
                        }

                        float finalDamageCalc;
                        if (currDist < splashRadius)
                        {
                            //calculate area damage
                            finalDamageCalc = damageCalc * (1f - (float)System.Math.Pow((currDist / splashRadius), 1d));
                        }
                        else
                        {
                            finalDamageCalc = 0f;
                        }

                        float clampedHealth = ec.GetClampedHealth();
                        ec.UpdateHealth(-finalDamageCalc);
                        // Counts the drop in clamped health rather than the raw damage, so damage
                        // beyond what the clamp reports is not added.
                        m_damageDealt += clampedHealth - ec.GetClampedHealth();
                    }

                    Main.GetInstance().GetWorld().ReleaseLastList();
                }
                else    // no splash, just single target
                {
                    float clampedHealth = shotTarget.GetClampedHealth();
                    shotTarget.UpdateHealth(-damageCalc);
                    m_damageDealt += clampedHealth - shotTarget.GetClampedHealth();
                    Util.ShowDamageAnimation(ec, shotTarget);
                }
            }

            // Impact sound, camera shake and explosion effect play for entities tagged cannon
            // whether or not the target still existed.
            if (ec.GetTagComponent().HasTag(TagEnum.cannon))
            {
                AudioMgr.Play(TagEnum.cannon_impact);
                Util.CameraShake(12f, 24f);
                ParticleEffectsMgr.instance.Play(TagEnum.cannonExplosion, IsoTransform.iso2Screen(shotPosition), 3, -1);
            }
        });
    }

    public float GetTotalDamageDealt()
    {
        return m_damageDealt;
    }

    /// <summary>
    /// Adds three rows: DPS, range and damage type. DPS is damage divided by the fire interval and
    /// truncated, so damage 30 at ATTACK_SPEED 15 gives 30 / 1.5 = 20. When DPS is zero or below,
    /// or the required tech is missing, no rows are added at all.
    /// </summary>
    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
            if (Config().requiresTech != TagEnum.NULL && ec.pm.GetTotalStat(Config().requiresTech) < 1) {
                return;
            }
            float damageCalc = GetDamage();
            float fireRate = m_stats.Get(TagEnum.ATTACK_SPEED) / 10f; //PARAMETERIZED_ATTACK_SPEED_RATE
            int currentDPS = 0;
            if(fireRate > 0f){
                currentDPS = (int)(damageCalc / fireRate);
            }

            if(currentDPS <= 0)
            {
                return;
            }

            InfoBarData infoBarDataDPS = new InfoBarData();
            //infoBarData current & max are used to display DPS. No max, so they are the same.
            infoBarDataDPS.current = currentDPS;
            infoBarDataDPS.max = currentDPS;
            infoBarDataDPS.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps");
            infoBarDataDPS.title = infoBarDataDPS.current.ToString();
            infoBarDataDPS.spriteId = "icon_action_dps";
            infoBarDataList.Add(infoBarDataDPS);

            InfoBarData infoBarDataRange = new InfoBarData();
            // Shows the raw range, not the floored, body-adjusted value used by
            // FillNextLevelDataList.
            infoBarDataRange.current = GetRange();
            infoBarDataRange.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_range");
            infoBarDataRange.title = infoBarDataRange.current.ToString();
            infoBarDataRange.spriteId = "icon_action_radius";
            infoBarDataList.Add(infoBarDataRange);

            InfoBarData infoBarDataDamageType = new InfoBarData();
            // Any positive splash radius marks the cannon as area damage, matching the branch
            // FireProjectile takes on impact.
            bool isSplashCannon = m_stats.Get(TagEnum.SPLASH_RADIUS) > 0f;
            string DMG_MODE_SINGLE = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type_single");
            string DMG_MODE_AREA = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type_area");
            infoBarDataDamageType.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type");
            infoBarDataDamageType.title = isSplashCannon ? DMG_MODE_AREA : DMG_MODE_SINGLE;
            infoBarDataDamageType.spriteId = "icon_action_favorite_target";
            infoBarDataList.Add(infoBarDataDamageType);
    }

    public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
    {
            if (Config().requiresTech != TagEnum.NULL && ec.pm.GetTotalStat(Config().requiresTech) < 1) {
                return;
            }
            float currentDamage = GetDamage();
            float fireRate = m_stats.Get(TagEnum.ATTACK_SPEED) / 10f; //PARAMETERIZED_ATTACK_SPEED_RATE
            int currentDPS = 0;
            if(fireRate > 0f){
                currentDPS = (int)(currentDamage / fireRate);
            }

            // The next-level amount is added to current damage as an increase, while the max-level
            // amount is used as an absolute damage: damage 30, next +6 and a 1.5 interval give 20
            // current DPS, 24 next and an increase of 4.
            float nextDamage = ec.GetNextLevelAmount(TagEnum.DAMAGE);
            int nextDPS = 0;
            if(fireRate > 0f){
                nextDPS = (int)((nextDamage + currentDamage) / fireRate);    //careful, we're using absolute number ADDED by building + enhancement
            }

            float maxDamage = ec.GetMaxLevelAmount(TagEnum.DAMAGE);
            int maxDPS = 0;
            if(fireRate > 0f){
                maxDPS = (int)(maxDamage / fireRate);     
            }

            int totalDPSIncrease = nextDPS - currentDPS;
            // No rows are added when the upgrade would not raise DPS.
            if(totalDPSIncrease <= 0)
            {
                return;
            }

            InfoBarData infoBarDataDPS = new InfoBarData();
            infoBarDataDPS.current = currentDPS;
            infoBarDataDPS.max = maxDPS;
            infoBarDataDPS.changedAmount = totalDPSIncrease.ToString();
            infoBarDataDPS.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps");
            infoBarDataDPS.title = infoBarDataDPS.current.ToString();
            infoBarDataDPS.spriteId = "icon_action_dps";
            infoBarDataList.Add(infoBarDataDPS);

            InfoBarData infoBarDataRange = new InfoBarData();
            // Same floored range-minus-half-width value as the range circle, not the raw GetRange.
            int nextRange = (int)(Math.Floor(GetRange()-m_isoBody.GetBounds().extents.x));
            infoBarDataRange.current = nextRange;
            infoBarDataRange.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_range");
            infoBarDataRange.title = infoBarDataRange.current.ToString();
            infoBarDataRange.spriteId = "icon_action_radius";
            infoBarDataList.Add(infoBarDataRange);

            InfoBarData infoBarDataDamageType = new InfoBarData();
            bool isSplashCannon = m_stats.Get(TagEnum.SPLASH_RADIUS) > 0f;
            string DMG_MODE_SINGLE = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type_single");
            string DMG_MODE_AREA = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type_area");
            infoBarDataDamageType.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("cannon_info_damage_type");
            infoBarDataDamageType.title = isSplashCannon ? DMG_MODE_AREA : DMG_MODE_SINGLE;
            infoBarDataDamageType.spriteId = "icon_action_favorite_target";
            infoBarDataList.Add(infoBarDataDamageType);
    }

    /// <summary>
    /// Base stat plus whole-number tech bonuses chosen by tag; an entity tagged both castle and
    /// defender_tower_archer gets both bonuses. GetRange adds the same bonuses, so both circles
    /// grow together.
    /// </summary>
    public float GetMinRange() {
        int castleBonus = ec.GetTagComponent().HasTag(TagEnum.castle) ? ec.pm.GetTotalStat(TagEnum.TECH_CASTLE_RANGE_BONUS) : 0;
        int towerBonus = ec.GetTagComponent().HasTag(TagEnum.defender_tower_archer) ? ec.pm.GetTotalStat(TagEnum.TECH_TOWER_RANGE_BONUS) : 0;
        int totalRangeBonus = castleBonus + towerBonus;
        
        return m_stats.Get(TagEnum.MIN_RANGE) + totalRangeBonus;
    }

    public float GetRange() {
        int castleBonus = ec.GetTagComponent().HasTag(TagEnum.castle) ? ec.pm.GetTotalStat(TagEnum.TECH_CASTLE_RANGE_BONUS) : 0;
        int towerBonus = ec.GetTagComponent().HasTag(TagEnum.defender_tower_archer) ? ec.pm.GetTotalStat(TagEnum.TECH_TOWER_RANGE_BONUS) : 0;
        int totalRangeBonus = castleBonus + towerBonus;
        
        return m_stats.Get(TagEnum.RANGE) + totalRangeBonus;
    }

    /// <summary>
    /// Picks the entry with the highest level key not above the entity's level: keys 1, 5 and 10 at
    /// level 7 choose the entry for 5. Keys of zero or below never match because the search starts
    /// above 0; with no match the result is NULL and an error is logged.
    /// </summary>
    private TagEnum GetProjectile() {
        int level = ec.GetLevel();
        TagEnum projectile = TagEnum.NULL;
        int current = 0;
        foreach (KeyValuePair<int,TagEnum> kvp in ec.c.cannonHelperConfig.projectilesByLevel) {
            if (kvp.Key <= level && kvp.Key > current) {
                projectile = kvp.Value;
                current = kvp.Key;
            }
        }
        if (projectile == TagEnum.NULL) {
            DBG.Log("No valid projectile found for: Level " + level + ec.name, DBG.LogSeverity.ERROR, DBG.Category.System);
        }
        return projectile;
    }

    private float GetDamage() {
        // Flat damage comes first (base stat, plus the general bonus for castles while a general
        // is active); a percentage multiplier from tech bonuses and boosters is applied after.
        float damage = m_stats.Get(TagEnum.DAMAGE);

        if ((ec.GetTagComponent().HasTag(TagEnum.castle) && Main.GetInstance().troopMgr.GetActiveGeneral() != TagEnum.NULL)) {
            damage += m_stats.Get(TagEnum.GENERAL_DAMAGE_BONUS);
        }

        int castleBonus = ec.GetTagComponent().HasTag(TagEnum.castle) ? ec.pm.GetTotalStat(TagEnum.TECH_CASTLE_ATTACK_BONUS) : 0;
        int towerBonus = ec.GetTagComponent().HasTag(TagEnum.defender_tower_archer) ? ec.pm.GetTotalStat(TagEnum.TECH_TOWER_ATTACK_BONUS) : 0;
        int cannonBonus = ec.GetTagComponent().HasTag(TagEnum.cannon) ? ec.pm.GetTotalStat(TagEnum.TECH_CANNON_ATTACK_BONUS) : 0;
        int specialBonus = 0;

        // Each boost entity adds its defensive amount when the attacker range check passes with
        // that booster's own range; several boosters stack.
        IList<EntityController> boosters = Main.GetInstance().tagQuery.Get(TagEnum.boost);
        foreach(EntityController boost in boosters) 
        {
            if (Util.AttackerRangeCheck(ec, boost, boost.GetRange())) {
                specialBonus += boost.GetBoostAmount(TagEnum.boost_defensive);
            }
        }

        // Bonuses are whole percent points on top of 100: base 40 with a castle bonus of 10 and a
        // booster of 15 gives 40 × 125 / 100 = 50.
        int finalMultiplier = 100 + castleBonus + towerBonus + cannonBonus + specialBonus;
        damage = damage * finalMultiplier / 100;
        return damage;
    }
}
