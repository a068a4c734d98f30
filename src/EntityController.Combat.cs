/*
 * Routes combat, looting, health, purchase, selection and market calls from one entity to
 * whichever optional behaviour components it holds in its m_ fields, each of which is checked for
 * null before use. Most queries check those components in a fixed priority order and return the
 * first match, falling back to a neutral value such as 0, false, null or TagEnum.NULL. Commands
 * such as SetLockdown, UpdateHealth and StartPurchaseMode are instead forwarded to every component
 * present. ApplyAttackDamage is the main combat path: it turns damage into a share of max health,
 * steals that share of food, gold, road gold and trade goods through the private Steal methods,
 * applies the damage through UpdateHealth, and then plays hurt or death audio. The trade-good
 * threshold, the stolen-particle throttle fields and the killed-audio flag are instance state
 * carried from one hit to the next.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public partial class EntityController : MonoBehaviour
{
    /// <summary>
    /// Berserk is held only by troop components, so on any other entity this call does nothing.
    /// </summary>
    public void SetBerserk(bool onoff, double duration, float damageBonus, float attackSpeedBonus)
    {
    	if (m_troop != null)
    	{
    		m_troop.SetBerserk(onoff, duration, damageBonus, attackSpeedBonus);
    	}
    }

    public void DoConvert(float convertReduction)
    {
    	if (m_troop != null)
    	{
    		m_troop.DoConvert(convertReduction);
    	}
    }

    /// <summary>
    /// Any entity without a troop component reports false, so non-troops never count as
    /// quick-marching.
    /// </summary>
    public bool IsQuickMarch()
    {
    	if (m_troop != null)
    	{
    		return m_troop.IsQuickMarch();
    	}

    	return false;
    }

    public void StartQuickMarch(double duration, float speedBonus)
    {
    	if (m_troop != null)
    	{
    		m_troop.StartQuickMarch(duration, speedBonus);
    	}
    }

    public void StopQuickMarch()
    {
    	if (m_troop != null)
    	{
    		m_troop.StopQuickMarch();
    	}
    }

    /// <summary>
    /// Returns 0 for non-troops, so callers can add the bonus without checking the entity kind
    /// first.
    /// </summary>
    public float GetQuickMarchBonus()
    {
    	if (m_troop != null)
    	{
    		return m_troop.GetQuickMarchBonus();
    	}

    	return 0;
    }

    public float ConvertReduction()
    {
    	if (m_troop != null)
    	{
    		return m_troop.ConvertReduction();
    	}

    	return 0;
    }

    /// <summary>
    /// Components are checked in a fixed priority and the first one found decides, so with both a
    /// cannon and a general only the cannon is asked. SetLockdown, by contrast, writes to every
    /// component present.
    /// </summary>
    public bool IsLockdown()
    {
        if (m_cannon != null)
        {
            return m_cannon.IsLockdown();
        }
        else if(m_doDamageAoE != null)
        {
            return m_doDamageAoE.IsLockdown();
        }
        else if(m_defenderFactory != null)
        {
            return m_defenderFactory.IsLockdown();
        }
        else if(m_general != null)
        {
            return m_general.IsLockdown();
        }
        else if(m_donatedDefenders != null)
        {
            return m_donatedDefenders.IsLockdown();
        }
        else if(m_mongolGeneral != null)
        {
            return m_mongolGeneral.IsLockdown();
        }

        return false;
    }

    public void SetLockdown(bool onoff, double duration)
    {
        // Records whether any component accepted the lockdown, so the debuff particle is handled
        // only on entities that can be locked down.
        bool flag = false;
        if (m_cannon != null)
        {
            m_cannon.SetLockdown(onoff, duration);
            flag = true;
        }
        if(m_doDamageAoE != null)
        {
            m_doDamageAoE.SetLockdown(onoff, duration);
            flag = true;
        }
        if(m_defenderFactory != null)
        {
            m_defenderFactory.SetLockdown(onoff, duration);
            flag = true;
        }
        if (m_general != null)
        {
            m_general.SetLockdown(onoff, duration);
            flag = true;
        }
        if(m_mongolGeneral != null)
        {
            m_mongolGeneral.SetLockdown(onoff, duration);
            flag = true;
        }
        if(m_donatedDefenders != null)
        {
            m_donatedDefenders.SetLockdown(onoff, duration);
            flag = true;
        }

        if (flag)
        {
            if (onoff)
            {
                PlayParticle(TagEnum.lockdown_debuff);
            }

            // The stop is scheduled for both values of onoff. With onoff false no particle is
            // started here, but one is still stopped after duration seconds. Example:
            // SetLockdown(true, 5) plays the particle and removes it 5 seconds later.
            Util.WaitSeconds(this, (float)duration, delegate
            {
                StopParticle(TagEnum.lockdown_debuff);
            });
        }
    }

    /// <summary>
    /// Clearing donated troops reaches only the town hall, while AddDonatedTroop also reaches the
    /// alliance gate.
    /// </summary>
    public void ClearDonatedTroops()
    {
        if (m_townHall != null)
        {
            m_townHall.ClearDonatedTroops();
        }
    }

    /// <summary>
    /// The third fallback here is the donated-troops marker, whereas GetDonatedTroops falls back to
    /// donated defenders instead.
    /// </summary>
    public bool HasDonatedTroops()
    {
        if (m_townHall != null)
        {
            return m_townHall.HasDonatedTroops();
        }
        else if (m_allianceGate != null)
        {
            return m_allianceGate.HasDonatedTroops();
        }
        else if (m_donatedTroopsMarker != null)
        {
            return m_donatedTroopsMarker.HasDonatedTroops();
        }
        return false;
    }

    public List<TroopModel> GetDonatedTroops()
    {
        if (m_townHall != null)
        {
            return m_townHall.GetDonatedTroops();
        }
        else if(m_allianceGate != null)
        {
            return m_allianceGate.GetDonatedTroops();
        }
        else if(m_donatedDefenders != null)
        {
            // For donated defenders the list is taken from pm rather than from the defenders
            // component.
            return pm.GetDonatedTroops();
        }

        return null;
    }

    public void OnDonatedTroopDeath(EntityController ec)
    {
        if (m_townHall != null)
        {
            m_townHall.OnDonatedTroopDeath(ec);
        }
    }

    /*
     * Being attacked by their target
     */
    public bool IsBeingAttackedByTheirTarget()
    {
        // Only troops can qualify. The result is true when this troop's current target is itself
        // targeting this entity.
        if (m_troop != null)
        {
            if (GetCurrentTarget() != null)
            {
                return GetCurrentTarget().GetCurrentTarget() == this;
            }
        }

        return false;
    }

    /*
     * Can be taunted
     */
    public bool CanBeTaunted()
    {
        // When both exist, the cannon decides over the troop. Taunt below forwards to both
        // instead.
        if (m_cannon != null)
        {
            return m_cannon.CanBeTaunted();
        }
        else if (m_troop != null)
        {
            return m_troop.CanBeTaunted();
        }

        return false;
    }

    /*
     * taunt
     */
    public void Taunt(EntityController taunter)
    {
        if (m_cannon != null)
        {
            m_cannon.Taunt(taunter);
        }

        if (m_troop != null)
        {
            m_troop.Taunt(taunter);
        }
    }

    /// <summary>
    /// Reads the id straight from pm with no component check.
    /// </summary>
    public PlayerID GetOwnerPlayerId()
    {
        return pm.id;
    }

    /// <summary>
    /// Both the town hall and the alliance gate receive the model when both are present.
    /// </summary>
    public void AddDonatedTroop(TroopModel model)
    {
        if (m_townHall != null)
        {
            m_townHall.AddDonatedTroop(model);
        }
        if(m_allianceGate != null)
        {
            m_allianceGate.AddDonatedTroop(model);
        }
    }

    public bool CanBeAttacked(EntityController attacker = null)
    {
        // Any entity without the attackable tag is rejected before the attacker is considered.
        if(!m_tag.HasTag(TagEnum.attackable))
        {
            return false;
        }

        // Past the check above, this entity's attackable tag is known to be set, so the XOR is
        // true only when the attacker lacks that tag. A null attacker skips the side test.
        if (attacker == null || (Tag.HasTag(attacker, TagEnum.attackable) ^ m_tag.HasTag(TagEnum.attackable)))//If numbers are the same they are on the same side ^ results in false when same side.
        {
            if (m_building != null)
            {
                return m_building.CanBeAttacked();
            }
            else if (m_troop != null)
            {
                return m_troop.CanBeAttacked();
            }

            // An entity that is neither a building nor a troop can be attacked only when it
            // carries attack_lootable.
            return HasTag(TagEnum.attack_lootable);
        }

        return false;
    }

    public bool IsAoeSource()
    {
        // Only defender factories and cannons count as sources of area damage.
        if (m_defenderFactory != null || m_cannon != null)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The first component found in this order supplies the range, and 0 means none of them is
    /// present.
    /// </summary>
    public float GetRange()
    {
        if (m_doDamageAoE != null)
        {
            return m_doDamageAoE.GetRange();
        }
        else if (m_defenderFactory != null)
        {
            return m_defenderFactory.GetRange();
        }
        else if (m_general != null)
        {
            return m_general.GetRange();
        }
        else if (m_cannon != null)
        {
            return m_cannon.GetRange();
        }
        else if (m_boost != null)
        {
            return m_boost.GetRange();
        }
        else if (m_trap != null)
        {
            return m_trap.GetRange();
        }
        else if (m_wonder != null)
        {
            return m_wonder.GetRange();
        }
        else if (m_spellMarker != null)
        {
            return m_spellMarker.GetRange();
        }
        else if (m_donatedDefenders != null)
        {
            return m_donatedDefenders.GetRange();
        }
        else if (m_heal != null)
        {
            return m_heal.GetRange();
        }
        else if(m_mongolGeneral != null)
        {
            return m_mongolGeneral.GetRange();
        }

        return 0;
    }

    public void SetActiveGeneral(TagEnum general)
    {
        // Both kinds of general receive activation and deactivation. The cooldown and defend calls
        // below reach m_general alone.
        if (m_general != null)
        {
            m_general.SetActiveGeneral(general);
        }
        if(m_mongolGeneral != null)
        {
            m_mongolGeneral.SetActiveGeneral(general);
        }
    }

    public void DeactivateGeneral()
    {
        if (m_general != null)
        {
            m_general.DeactivateGeneral();
        }
        if(m_mongolGeneral != null)
        {
            m_mongolGeneral.DeactivateGeneral();
        }
    }

    public TagEnum GetActiveGeneral()
    {
        // When both kinds of general exist, the regular general's value is returned.
        if (m_general != null)
        {
            return m_general.GetActiveGeneral();
        }
        if(m_mongolGeneral != null)
        {
            return m_mongolGeneral.GetActiveGeneral();
        }
        return TagEnum.NULL;
    }

    public double GetGeneralCooldown(TagEnum general)
    {
        if (m_general != null)
        {
            return m_general.GetGeneralCooldown(general);
        }

        return 0;
    }

    public void StartGeneralCooldown(TagEnum general, int percent)
    {
        if (m_general != null)
        {
            m_general.StartGeneralCooldown(general, percent);
        }
    }

    public void FinishGeneralCooldown(TagEnum general)
    {
        if (m_general != null)
        {
            m_general.FinishGeneralCooldown(general);
        }
    }

    public void DeactivateAndRecooldownGeneral(TagEnum general, int percent)
    {
        if (m_general != null)
        {
            m_general.DeactivateAndRecooldownGeneral(general, percent);
        }
    }

    public bool ShouldGeneralDefend()
    {
        if (m_general != null)
        {
            return m_general.ShouldGeneralDefend();
        }
        // With no regular general, a mongol general always reports that it should defend.
        if(m_mongolGeneral != null)
        {
            return true;
        }

        return false;
    }

    public void SetGeneralDefend(bool shouldDefend)
    {
        if (m_general != null)
        {
            m_general.SetGeneralDefend(shouldDefend);
        }
    }

    public int GetBoostAmount(TagEnum key)
    {
        // Boost takes precedence over wonder when both are present.
        if (m_boost != null)
        {
            return m_boost.GetBoostAmount(key);
        }
        if (m_wonder != null)
        {
            return m_wonder.GetBoostAmount(key);
        }

        return 0;
    }

    /// <summary>
    /// Only boost components track remaining time, so wonders report 0 here.
    /// </summary>
    public double GetBoostTimeRemaining()
    {
        if (m_boost != null)
        {
            return m_boost.GetBoostTimeRemaining();
        }

        return 0;
    }

    public void UpdateDefenseUses()
    {
        if (m_boost != null)
        {
            m_boost.UpdateDefenseUses();
        }
    }

    public void UpdateAttackUses()
    {
        if (m_boost != null)
        {
            m_boost.UpdateAttackUses();
        }
    }

    public bool IsDamaged()
    {
        // Both values are rounded to whole numbers before comparing, so a loss below half a point
        // does not count. Example: 999.6 rounds to 1000 against a max of 1000, which is not
        // damaged, while 999.4 rounds to 999, which is.
        int intHealth = Mathf.RoundToInt(GetHealth());
        int intMaxHealth = Mathf.RoundToInt(GetMaxHealth());

        if(intHealth < intMaxHealth)
        {
            return true;
        }

        return false;
    }

    public bool IsDead()
    {
        // An inactive GameObject counts as dead before any component is asked.
        if (!gameObject.activeSelf)
        {
            return true;
        }

        if (m_building != null)
        {
            return m_building.IsDead();
        }
        else if (m_troop != null)
        {
            return m_troop.IsDead();
        }
        else if (m_fauna != null)
        {
            return m_fauna.IsDead();
        }
        else if(m_goodyHut != null)
        {
            return m_goodyHut.IsDead();
        }
        else if(m_caravanLoot != null)
        {
            return m_caravanLoot.IsDead();
        }

        return false;
    }

    /// <summary>
    /// Returns true only when the object is already inactive. After forwarding the kill to a troop
    /// it still returns false.
    /// </summary>
    public bool KillTroop()
    {
        if (!gameObject.activeSelf)
        {
            return true;
        }

        if (m_troop != null)
        {
            m_troop.KillTroop();
        }

        return false;
    }

    public bool IsTrapSpent()
    {
        if (m_trap != null)
        {
            return m_trap.IsTrapSpent();
        }

        return false;
    }

    public bool IsTrapFired()
    {
        if (m_trap != null)
        {
            return m_trap.IsTrapFired();
        }

        return false;
    }

    /// <summary>
    /// Trap is preferred over wonder, the same order that ShouldSlow uses.
    /// </summary>
    public int GetSlow()
    {
        if (m_trap != null)
        {
            return m_trap.GetSlow();
        }
        if (m_wonder != null)
        {
            return m_wonder.GetSlow();
        }

        return 0;
    }

    public int GetDamageReduction()
    {
        if (m_trap != null)
        {
            return m_trap.GetDamageReduction();
        }

        return 0;
    }

    public void OnDeath()
    {
        // Particles are stopped with TagEnum.NULL before the troop's own death handling runs.
        StopParticle(TagEnum.NULL);
        if (m_troop != null)
        {
            m_troop.OnDeath();
        }
    }

    public bool ShouldSlow()
    {
        if (m_trap != null)
        {
            return m_trap.ShouldSlow();
        }
        if (m_wonder != null)
        {
            return m_wonder.ShouldSlow();
        }

        return false;
    }

    public bool ShouldDamageReduction()
    {
        if (m_trap != null)
        {
            return m_trap.ShouldDamageReduction();
        }

        return false;
    }

    public int GetRearmCost()
    {
        if (m_trap != null)
        {
            return m_trap.GetRearmCost();
        }

        return 0;
    }

    public TagEnum GetRearmKey()
    {
        if (m_trap != null)
        {
            return m_trap.GetRearmKey();
        }

        return TagEnum.NULL;
    }

    public void RearmTrap()
    {
        if (m_trap != null)
        {
            m_trap.RearmTrap();
        }
    }

    public bool IsFleeing()
    {
        if (m_fauna != null)
        {
            return m_fauna.IsFleeing();
        }

        return false;
    }

    /// <summary>
    /// Forwards to the troop's SetTarget. Non-troop entities ignore the switch, and
    /// GetCurrentTarget returns null for them.
    /// </summary>
    public void SwitchTarget(EntityController newTarget)
    {
        if (m_troop != null)
        {
            m_troop.SetTarget(newTarget);
        }
    }

    public EntityController GetCurrentTarget()
    {
        if (m_troop != null)
        {
            return m_troop.GetCurrentTarget();
        }

        return null;
    }

    public int GetInitialBattleResourcesAvailable(TagEnum type)
    {
        // Checks harvest, then resource container, then caravan loot. Road loot is read separately
        // through GetInitialBattleRoadResourcesAvailable, so one hit can draw from both pools.
        if (m_harvest != null)
        {
            return m_harvest.GetInitialBattleResourcesAvailable(type);
        }
        else if (m_resourceContainer != null)
        {
            return m_resourceContainer.GetInitialBattleResourcesAvailable(type);
        }
        else if(m_caravanLoot != null)
        {
            return m_caravanLoot.GetInitialBattleResourcesAvailable(type);
        }

        return 0;
    }

    public int GetInitialBattleRoadResourcesAvailable(TagEnum type)
    {
        if(m_roadLoot != null)
        {
            return m_roadLoot.GetInitialBattleResourcesAvailable(type);
        }

        return 0;
    }

    public int GetFillPercent()
    {
        if (m_harvest != null)
        {
            return m_harvest.GetFillPercent();
        }

        return 0;
    }

    public float ApplyAttackDamage(float delta, PlayerModel playerDoingDamage)
    {
        // This is the share of max health the hit represents. It stays 0 for entities without a
        // building, goody hut or caravan loot, so nothing is stolen from them. Each later check
        // overwrites the earlier one, so caravan loot wins over goody hut, which wins over
        // building. Example: 100 damage on a 1000-health building gives 0.1.
        float percentWasted = 0f;

        if (m_building != null)
        {
            percentWasted = delta / m_building.GetMaxHealth();
        }
        if(m_goodyHut != null)
        {
            percentWasted = delta / m_goodyHut.GetMaxHealth();
        }
        if(m_caravanLoot != null)
        {
            percentWasted = delta / m_caravanLoot.GetMaxHealth();
        }

        //Compute amounts to steal
        int foodStolen = (int)Mathf.Ceil(percentWasted * GetInitialBattleResourcesAvailable(TagEnum.FOOD));
        // Amounts are rounded up from the share of the initial battle amount, so any positive hit
        // on a non-empty store takes at least 1. Example: a share of 0.1 of 250 initial gold gives
        // 25, and a share of 0.001 gives ceil(0.25) = 1.
        int goldStolen = (int)Mathf.Ceil(percentWasted * GetInitialBattleResourcesAvailable(TagEnum.GOLD));
        int roadGoldStolen = (int)Mathf.Ceil(percentWasted * GetInitialBattleRoadResourcesAvailable(TagEnum.GOLD));

        //Make sure not to steal more than what is left.
        foodStolen = Mathf.Min(foodStolen, GetAvailableBattleResources(TagEnum.FOOD));
        // Caps each amount at what remains. Example: if 25 is computed but only 20 gold is left,
        // 20 is stolen. An exhausted store yields 0, and the steal below is skipped.
        goldStolen = Mathf.Min(goldStolen, GetAvailableBattleResources(TagEnum.GOLD));
        roadGoldStolen = Mathf.Min(roadGoldStolen, GetAvailableBattleRoadResources(TagEnum.GOLD));

        if (foodStolen > 0)
        {
            StealResource(TagEnum.FOOD, foodStolen, playerDoingDamage);
        }

        if (goldStolen > 0)
        {
            StealResource(TagEnum.GOLD, goldStolen, playerDoingDamage);
        }

        if (roadGoldStolen > 0)
        {
            StealRoadResource(TagEnum.GOLD, roadGoldStolen, playerDoingDamage);
        }

        // Health is sampled clamped before and after the update, so the return value counts only
        // health actually removed. Example: an entity with 30 health hit for 100 returns 30.
        float startingHealth = GetClampedHealth();
        UpdateHealth(-delta);

        // Trade goods are released at health thresholds rather than in proportion to damage. This
        // branch reads m_building's max health, so a trade-good container is expected on a
        // building entity.
        if (GlobalVars.STOREHOUSE_ENABLED && m_tradeGoodContainer != null)
        {
            float maxHealth = m_building.GetMaxHealth();
            float clampedHealth = GetClampedHealth();
            int numTradeGoods = m_tradeGoodContainer.GetInitialBattleTradeGoodsAvailable();
            // While the threshold still sits at max health, the hit only lowers it by one step of
            // maxHealth / numTradeGoods and steals nothing. Example: max 1000 with 4 goods gives a
            // step of 250, so the threshold moves to 750. With 0 goods the step is infinite, and
            // Mathf.Max pins the threshold at 50.
            if (m_tradeGoodThreshold >= m_building.GetMaxHealth() - float.Epsilon)//Checking for equals with rounding errors
            {
                m_tradeGoodThreshold = Mathf.Max(50f, m_tradeGoodThreshold - maxHealth / numTradeGoods);
            }
            else
            {
                // Each threshold crossed releases one good and lowers the threshold by one step,
                // so one large hit can release several goods. Example: with the threshold at 750
                // and health falling to 450, the loop steals and moves the threshold to 500,
                // steals again and moves it to 250, then stops. At the floor of 50 the threshold
                // no longer moves, so the loop keeps stealing until the container returns
                // TagEnum.NULL.
                while (clampedHealth <= m_tradeGoodThreshold)
                {
                    TagEnum lootableTradeGood = m_tradeGoodContainer.GetAvailableBattleTradeGood();
                    if (lootableTradeGood == TagEnum.NULL)
                    {
                        break;
                    }
                    StealTradeGood(lootableTradeGood, playerDoingDamage);
                    m_tradeGoodThreshold = Mathf.Max(50f, m_tradeGoodThreshold - maxHealth / numTradeGoods);
                }
            }
        }

        // A building hit while attacking a real person, outside a replay, pushes its new state
        // through Main.UpdateEntity.
        if (m_building != null && Main.GetInstance().IsAttackingRealPerson() && !Main.GetInstance().IsInReplay())
        {
            Main.GetInstance().UpdateEntity(this);
        }

        // m_killedAudioFlag makes the death sound play only once. Later hits on an entity that is
        // already dead fall through to the hurt branches below.
        if (GetHealth() <= 0 && !m_killedAudioFlag)
        {
            if (m_building != null)
            {
                AudioMgr.Play(TagEnum.building, AudioClipAction.Die);
            }
            else
            {
                AudioMgr.Play(this, AudioClipAction.Die);
            }
            m_killedAudioFlag = true;
        }
        else if (m_building != null)
        {
            AudioMgr.Play(TagEnum.building, AudioClipAction.Hurt);//Only play building hurt audio when building is not dead.
        }
        else
        {
           AudioMgr.Play(this, AudioClipAction.Hurt);//Always play troop hurt audio when troop is not dead.
        }
        return startingHealth - GetClampedHealth();
    }
    
    private void StealResource(TagEnum type, float delta, PlayerModel playerStealingResources)
    {
        // Stolen amounts accumulate, and one particle shows the running total when at least 0.5 s
        // of real time has passed since the last particle or the resource type changed. Example:
        // gold 5 shown at time t, then 3 at t+0.2 s held back, then 4 at t+0.6 s shows 7.
        m_amountStolenParticleCounter += delta;
        if (Time.realtimeSinceStartup - m_lastResourceStolenParticleTime >= 0.5f || m_lastResourceStolenParticleType != type)
        {
            ParticleEffectsMgr.instance.PlayResourceStolen(type, m_amountStolenParticleCounter, this);
            m_lastResourceStolenParticleTime = Time.realtimeSinceStartup;
            m_lastResourceStolenParticleType = type;
            m_amountStolenParticleCounter = 0;
        }

        // Loot taken from a resource container is reported to the looter as purchased. Harvest and
        // caravan loot are not.
        bool isPurchased = (m_resourceContainer != null);

        // delta is truncated to an int here and below. ApplyAttackDamage passes whole numbers.
        playerStealingResources.OnResourceLooted(type, (int)delta, isPurchased);

        // Only the first source found loses the resource, in the order harvest, caravan loot,
        // resource container.
        if (m_harvest != null)
        {
            m_harvest.StealResource(type, (int)delta);
        }
        else if(m_caravanLoot != null)
        {
           m_caravanLoot.StealResource(type, (int)delta);
        }
        else if(m_resourceContainer != null)
        {
            m_resourceContainer.StealResource(type, (int)delta);
        }

        // Lifetime gold and food stats count only for the local player attacking a real person
        // outside a replay.
        if (Main.GetInstance().IsAttackingRealPerson() && playerStealingResources == Main.GetInstance().pm && !Main.GetInstance().IsInReplay())
        {
            if (type == TagEnum.GOLD)
                QuestMgr.AddLifetimeStat(TagEnum.gold_stolen, (int)delta);
            if (type == TagEnum.FOOD)
                QuestMgr.AddLifetimeStat(TagEnum.food_stolen, (int)delta);
        }     
    }

    private void StealRoadResource(TagEnum type, float delta, PlayerModel playerDoingStealing)
    {
        // Road loot has no throttle, so each steal shows its own particle and is never reported as
        // purchased.
        ParticleEffectsMgr.instance.PlayResourceStolen(type, delta, this);
        playerDoingStealing.OnResourceLooted(type, (int)delta, false);

        if(m_roadLoot != null)
        {
            m_roadLoot.StealResource(type,(int)delta);
        }
    }

    /// <summary>
    /// Each call moves exactly one good: bubble text, removal from the container, one unit to the
    /// looter and one lifetime stat. Unlike StealResource, the stat is added without the
    /// real-person or replay checks.
    /// </summary>
    private void StealTradeGood(TagEnum type, PlayerModel playerStealingResources)
    {
        string plusResource = UIMarkup.GetResourceTextIcon(type);
        AddBubbleText(plusResource);
        m_tradeGoodContainer.StealTradeGood(type);
        playerStealingResources.OnResourceLooted(type, 1, false);
        QuestMgr.AddLifetimeStat(TagEnum.trade_good_stolen, 1);
    }

    /// <summary>
    /// Removes loot from a harvest component only, without crediting any player or showing
    /// particles.
    /// </summary>
    public void UpdateLoot(TagEnum type, float delta)
    {
        if (m_harvest != null)
        {
            m_harvest.StealResource(type, (int)delta);
        }
    }

    public void UpdateHealth(float delta)
    {
        // Defaults fireEffects to true.
        UpdateHealth(delta, true);
    }

    public void UpdateHealth(float delta, bool fireEffects)
    {
        // Every component present receives the delta, not just the first, so a building with a
        // health bar updates both. fireEffects reaches only the building, and the health bar
        // always gets false.
        if (m_building != null)
        {
            m_building.UpdateHealth(delta, fireEffects);
        }

        if (m_troop != null)
        {
            m_troop.UpdateHealth(delta);
        }

        if (m_healthBar != null)
        {
            m_healthBar.UpdateHealth(delta, false);
        }

        if (m_goodyHut != null)
        {
            m_goodyHut.UpdateHealth(delta);
        }

        if(m_caravanLoot != null)
        {
            m_caravanLoot.UpdateHealth(delta);
        }
    }

    public void FillHealth()
    {
        if (m_building != null)
        {
            m_building.FillHealth();
        }
    }

    public float GetHealth()
    {
        // Reads building, troop, huntable, goody hut, then caravan loot. Huntable is read here but
        // is not among the components UpdateHealth writes to.
        if (m_building != null)
        {
            return m_building.GetHealth();
        }
        else if (m_troop != null)
        {
            return m_troop.GetHealth();
        }
        else if(m_huntable != null)
        {
            return m_huntable.GetHealth();
        }
        else if(m_goodyHut != null)
        {
            return m_goodyHut.GetHealth();
        }
        else if(m_caravanLoot != null){
            return m_caravanLoot.GetHealth();
        }

        return 0f;
    }

	public float GetMaxHealth()
    {
        if (m_building != null)
        {
            return m_building.GetMaxHealth();
        }
        else if (m_troop != null)
        {
            return m_troop.GetMaxHealth();
        }
        else if(m_huntable != null)
        {
            return m_huntable.GetMaxHealth();
        }
        else if(m_goodyHut != null)
        {
            return m_goodyHut.GetMaxHealth();
        }
        else if(m_caravanLoot != null)
        {
            return m_caravanLoot.GetMaxHealth();
        }

        return 0f;
    }
    public float GetClampedHealth()
    {
        // Bounds health to the range 0 to max. Example: -20 after overkill gives 0, and 1200 on a
        // 1000-max entity gives 1000.
        float clampedHealth = GetHealth();
        if (clampedHealth < 0)
        {
            clampedHealth = 0;
        }
        if (clampedHealth > GetMaxHealth())
        {
            clampedHealth = GetMaxHealth();
        }
        return clampedHealth;
    }

    public bool HasMarketData()
    {
        return true;
    }

    /*
     * DraggablePurchase Interface
     */
    public void SetDragger(Vector3 anchor)
    {
        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.SetDragger(anchor);
        }
    }

    public String CanMakeDraggablePurchase(ConfirmationOverlay overlay)
    {
        // Returns null when no draggable purchase component exists.
        if (m_draggablePurchase != null)
        {
            return m_draggablePurchase.CanMakeDraggablePurchase(overlay);
        }

        return null;
    }

    public bool IsDragging()
    {
        if (m_draggablePurchase != null)
        {
            return m_draggablePurchase.IsDragging();
        }

        return false;
    }

    public void SetSelectedInfoWin(SelectedInfoWinController controller)
    {
        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.SetSelectedInfoWin(controller);
        }
    }

    public HashSet<Vector3> GetPreviouslyPurchasedThisUpdate()
    {
        if (m_draggablePurchase != null)
        {
            // Without a draggable purchase component, a fresh empty set is returned on every call,
            // so additions to it are not kept.
            return m_draggablePurchase.GetPreviouslyPurchasedThisUpdate();
        }

        return new HashSet<Vector3>();
    }

    public float GetRoadBuffModePlaybackPosition()
    {
        if (m_gatherable != null)
        {
            return m_gatherable.GetRoadBuffModePlaybackPosition();
        }

        return 0;
    }

    public void StartRoadBuffMode(float time)
    {
        // Roads are recognised by entityId and handled by m_road without the time. Other buildings
        // receive the time, and a gatherable is buffed as well in either case.
        if (entityId == TagEnum.road)
        {
            m_road.StartRoadBuffMode();
        }
        else if (m_building != null)
        {
            m_building.StartRoadBuffMode(time);
        }
        if (m_gatherable != null)
        {
            m_gatherable.StartRoadBuffMode(time);
        }
    }

    public void EndRoadBuffMode()
    {
        if (entityId == TagEnum.road)
        {
            m_road.EndRoadBuffMode();
        }
        else if (m_building != null)
        {
            m_building.EndRoadBuffMode();
        }
        if (m_gatherable != null)
        {
            m_gatherable.EndRoadBuffMode();
        }
    }

    public void ClearTracedCodes()
    {
        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.ClearTracedCodes();
        }
    }

    public bool IsPurchaseMode()
    {
        // Multidrop is preferred over draggable purchase for these queries, while the commands
        // below go to both.
        if (m_multidrop != null)
        {
            return m_multidrop.IsPurchaseMode();
        }
        else if (m_draggablePurchase != null)
        {
            return m_draggablePurchase.IsPurchaseMode();
        }

        return false;
    }

    public bool IsPrepurchase()
    {
        if (m_multidrop != null)
        {
            return m_multidrop.IsPrepurchase();
        }
        else if (m_draggablePurchase != null)
        {
            return m_draggablePurchase.IsPrepurchase();
        }

        return false;
    }

    public void StartPurchaseMode()
    {
        // Walls, gates and roads take part only in starting purchase mode. EndPurchaseMode reaches
        // only multidrop and draggable purchase, and CancelPurchase adds gates.
        if (m_multidrop != null)
        {
            m_multidrop.StartPurchaseMode();
        }

        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.StartPurchaseMode();
        }

        if(m_wall != null)
        {
            m_wall.StartPurchaseMode();
        }

        if(m_gate != null)
        {
            m_gate.StartPurchaseMode();
        }

        if(m_road != null)
        {
            m_road.StartPurchaseMode();
        }
    }

    public void EndPurchaseMode()
    {
        if (m_multidrop != null)
        {
            m_multidrop.EndPurchaseMode();
        }

        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.EndPurchaseMode();
        }
    }

    public void CancelPurchase()
    {
        if (m_multidrop != null)
        {
            m_multidrop.CancelPurchase();
        }

        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.CancelPurchase();
        }

        if(m_gate != null)
        {
            m_gate.CancelPurchase();
        }
    }

    public void MovePurchase(EntityController other)
    {
        if (m_multidrop != null)
        {
            m_multidrop.MovePurchase(other);
        }
    }

    public void SetPurchaser(ItemPurchaser purchaser)
    {
        if (m_multidrop != null)
        {
            m_multidrop.SetPurchaser(purchaser);
        }

        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.SetPurchaser(purchaser);
        }
    }

    public void RemovePurchaser()
    {
        if (m_multidrop != null)
        {
            m_multidrop.RemovePurchaser();
        }

        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.RemovePurchaser();
        }
    }

    public void SetConfirmationAction(Action action)
    {
        if (m_multidrop != null)
        {
            m_multidrop.SetConfirmationAction(action);
        }

        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.SetConfirmationAction(action);
        }
    }

    public void SetCancelAction(Action action)
    {
        if (m_multidrop != null)
        {
            m_multidrop.SetCancelAction(action);
        }

        if (m_draggablePurchase != null)
        {
            m_draggablePurchase.SetCancelAction(action);
        }
    }

    public void GenerateLeagueRewards()
    {
        if (m_leagueBoat != null)
        {
            m_leagueBoat.GenerateLeagueRewards();
        }
    }

    /// <summary>
    /// Stashable means only that the component exists.
    /// </summary>
    public bool IsStashable()
    {
        if (m_stashable != null)
        {
            return true;
        }

        return false;
    }

    public void Stash(bool saveState = true, bool unselect = true)
    {
        // Gate, expanded selection and stashable component are each stashed independently.
        // saveState and unselect reach only the stashable component.
        if (m_gate != null)
        {
            m_gate.Stash();
        }

        if (m_expandSelection != null)
        {
            m_expandSelection.Stash();
        }

        if (m_stashable != null)
        {
            m_stashable.Stash(saveState, unselect);
        }
    }

    public bool IsSelectionExpanded()
    {
        if (m_expandSelection != null)
        {
            return m_expandSelection.IsSelectionExpanded();
        }

        return false;
    }

    public bool IsInExpandedSelection(EntityController entity)
    {
        if (m_expandSelection != null)
        {
            return m_expandSelection.IsInExpandedSelection(entity);
        }

        return false;
    }

    public int GetLowestLevelInSelection()
    {
        if (m_expandSelection != null)
        {
            return m_expandSelection.GetLowestLevelInSelection();
        }

        return 0;
    }

    public List<EntityController> GetLowestEntitiesInSelection()
    {
        if (m_expandSelection != null)
        {
            return m_expandSelection.GetLowestEntitiesInSelection();
        }

        return null;
    }

    public int GetUpgradeSelectionAmount()
    {
        if (m_expandSelection != null)
        {
            return m_expandSelection.GetUpgradeSelectionAmount();
        }

        return 0;
    }

    public bool CanUpgradeSelection()
    {
        if (m_expandSelection != null)
        {
            return m_expandSelection.CanUpgradeSelection();
        }

        return false;
    }

    public void MoveSelection(Vector3 start, Vector3 end)
    {
        if (m_expandSelection != null)
        {
            m_expandSelection.MoveSelection(start, end);
        }
    }

    public void MoveSelectionBack()
    {
        if (m_expandSelection != null)
        {
            m_expandSelection.MoveSelectionBack();
        }
    }

    public bool CanPlaceSelection()
    {
        if (m_expandSelection != null)
        {
            return m_expandSelection.CanPlaceSelection();
        }

        return false;
    }

    public void UpdateSelectedWorldLocations(Vector3 size)
    {
        if (m_expandSelection != null)
        {
            m_expandSelection.UpdateSelectedWorldLocations(size);
        }
    }

    public void Rotate()
    {
        // Only gates rotate. Other entities ignore the call.
        if (m_gate != null)
        {
            m_gate.RotateGate();
        }
    }

    /*
     * Market / Building Store Accessors
     */
    public string GetDisplayNamePlural()
    {
        return c.GetDisplayNamePlural();
    }

    public string GetMarketDisplayName()
    {
        // A market config found under c.tag overrides the entity's own display name.
        MarketItemConfig marketItemConfig = MarketItemConfig.GetByName(c.tag);

        if (marketItemConfig != null)
        {
            return marketItemConfig.GetDisplayName();
        }

        return GetDisplayName();
    }

    public string GetDisplayName()
    {
        // The description component is asked first, expansions use c's name, market data comes
        // next, and c is the final fallback.
        if (m_description != null)
        {
            return m_description.GetDisplayName();
        }
        else if (m_expansion != null)
        {
            return c.GetDisplayName();
        }
        else if (m_marketData != null)
        {
            return m_marketData.GetDisplayName();
        }

        return c.GetDisplayName();
    }

    public string GetDescription()
    {
        // With a description component, the text comes from c.descriptionHelperConfig rather than
        // the component. Otherwise m_marketData must be present.
        if (m_description != null)
        {
            return c.descriptionHelperConfig.GetDescription();
        }

        return m_marketData.GetDescription();
    }

    public float GetBuildTime()
    {
        if (m_expansion != null)
        {
            return m_expansion.GetBuildTime();
        }
        // A citizen home that is also a town hall skips the citizen-home value and falls through
        // to market data or gatherable. The cost and required-citizen lookups follow the same
        // rule.
        if (m_citizenHome != null && m_townHall == null)
        {
			return m_citizenHome.GetBuildTime();
        }
        else if (m_marketData != null)
        {
            return m_marketData.GetBuildTime();
        }
        else if(m_gatherable != null)
        {
            return m_gatherable.GetBuildTime();
        }

        return 0;
    }

    public bool IsFillResource()
    {
        if (m_purchasedResource != null)
        {
            return m_purchasedResource.IsFillResource();
        }

        return false;
    }

    public float GetFillResourcePercent()
    {
        if (m_purchasedResource != null)
        {
            return m_purchasedResource.GetFillResourcePercent();
        }

        return 0f;
    }

    public TagEnum GetResourceKey()
    {
        if (m_purchasedResource != null)
        {
            return m_purchasedResource.GetResourceKey();
        }

        return TagEnum.NULL;
    }

    public int GetResourceAmount()
    {
        if (m_purchasedResource != null)
        {
            return m_purchasedResource.GetResourceAmount();
        }

        return 0;
    }

    public TagEnum GetCostType()
    {
        // The first component present decides, in the order expansion, debris, citizen home that
        // is not a town hall, gatherable, market data, purchased resource, purchased collectible.
        if (m_expansion != null)
        {
            return m_expansion.GetCostType();
        }
        else if(m_debris != null)
        {
            return m_debris.GetCostType();
        }
        else if (m_citizenHome != null && m_townHall == null)
        {
            return m_citizenHome.GetCostType();
        }
        else if (m_gatherable != null)
        {
            return m_gatherable.GetCostType();
        }
        else if (m_marketData != null)
        {
            return m_marketData.GetCostType();
        }
        else if (m_purchasedResource != null)
        {
            return m_purchasedResource.GetCostType();
        }
        else if (m_purchasedCollectible != null)
        {
            return m_purchasedCollectible.GetCostType();
        }

        return TagEnum.NULL;
    }

    public int GetCostAmount()
    {
        if (m_expansion != null)
        {
            return m_expansion.GetCostAmount();
        }
        else if(m_debris != null)
        {
            return m_debris.GetCostAmount();
        }
        else if (m_citizenHome != null && m_townHall == null)
        {
            return m_citizenHome.GetCostAmount();
        }
        else if (m_gatherable != null)
        {
            return m_gatherable.GetCostAmount();
        }
        else if (GetTagComponent().HasTag(TagEnum.road))
        {
            //Count existing roads to compute ramping cost.
            int numExisting = Main.GetInstance().tagQuery.Get(TagEnum.road).Count;
            // The next road is priced at position numExisting + 1 on the ramping table. Example:
            // with 10 roads placed, the cost is that of the 11th. Roads are matched by tag, after
            // gatherable and before purchased resource.
            return MarketItemConfig.GetRampingCost(TagEnum.road, numExisting + 1).GetAmount();
        }
        else if (m_purchasedResource != null)
        {
            return m_purchasedResource.GetCostAmount();
        }
        else if (m_purchasedCollectible != null)
        {
            return m_purchasedCollectible.GetCostAmount();
        }

        // If no branch above matched, m_marketData must be present.
        return m_marketData.GetCostAmount();
    }

    public TagEnum GetBuildingType()
    {
        if (m_purchasedResource != null)
        {
            return m_purchasedResource.GetBuildingType();
        }

        return TagEnum.NULL;
    }

    public bool IsMultiDrop()
    {
        if (m_multidrop != null)
        {
            return true;
        }

        return false;
    }

    public bool IsDraggablePurchase()
    {
        if (m_draggablePurchase != null)
        {
            return true;
        }

        return false;
    }

    public int GetNumRequiredCitizens()
    {
        if (m_expansion != null)
        {
            return m_expansion.GetNumRequiredCitizens();
        }
        // A citizen home on a town hall falls through to gatherable and then to market data.
        if (m_citizenHome != null)
        {
            if(m_townHall == null)
            return m_citizenHome.GetNumRequiredCitizens();
        }
        if (m_gatherable != null)
        {
            return m_gatherable.GetNumRequiredCitizens();
        }

        return m_marketData.GetNumRequiredCitizens();
    }

    public TagEnum GetRampingCostType()
    {
        if (m_expansion != null)
        {
            return m_expansion.GetRampingCostType();
        }

        return TagEnum.NULL;
    }

    public int GetRampingCostAmount()
    {
        if (m_expansion != null)
        {
            return m_expansion.GetRampingCostAmount();
        }

        return 0;
    }

    public bool CanClear()
    {
        if (m_expansion != null)
        {
            return m_expansion.CanClear();
        }

        return false;
    }

    public void StartInstantClear()
    {
        if (m_expansion != null)
        {
            m_expansion.StartInstantClear();
        }
    }

    public void StartClear()
    {
        // Regular clears pass false to StartClear, while StartInstantClear has its own entry
        // point.
        if (m_expansion != null)
        {
            m_expansion.StartClear(false);
        }
    }

    public int GetAge()
    {
        // The age is read from pm with no component check.
        return pm.GetAge();
    }
}
