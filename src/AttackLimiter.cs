/*
 * Tracks how much approximate damage is already committed to each target across all units, so a
 * unit can skip a target that is already covered. ReportStartAttack moves an attacker's damage
 * estimate from its old target to its new one. ReportDeath removes a unit both as an attacker and
 * as a target. ShouldAttack compares the committed total with the target's health. The state is
 * static and shared, so Reset clears it between uses.
 */
using System.Collections.Generic;

public class AttackLimiter
{
    //TargetController, Damage
    private static Dictionary<EntityController, float> m_totalDamageOnTarget = new Dictionary<EntityController, float>();
    /// <summary>
    /// Maps each attacker to the target whose total currently includes its estimate.
    /// ReportStartAttack and ReportDeath keep the two maps in step.
    /// </summary>
    private static Dictionary<EntityController, EntityController> m_attackerTargets = new Dictionary<EntityController, EntityController>();
    
    public static int counter = 0;
    public static void Reset()
    {
        m_totalDamageOnTarget.Clear();
        m_attackerTargets.Clear();
    }

    public static string GetDebugInfo()
    {
        return (Main.GetInstance().GetFixedUpdateCount()) + " at: " + m_attackerTargets.Count + " tt: " + m_totalDamageOnTarget.Count;
    }

    public static int GetTestInt()
    {
        return m_totalDamageOnTarget.Count + m_attackerTargets.Count;
    }

    public static void ReportStartAttack(EntityController attacker, EntityController target)
    {
        if (attacker.IsDead())
        {
            return;
        }
        if (target.IsDead())
        {
            return;
        }
        // Before retargeting, the attacker's estimate is taken off its old target's total; this is
        // skipped if that target is dead. Reporting the same target again subtracts and re-adds,
        // so the total is unchanged if the estimate is.
        if (m_attackerTargets.ContainsKey(attacker))
        {
            EntityController prevTarget = m_attackerTargets[attacker];
            if (!prevTarget.IsDead())
            {
                if (m_totalDamageOnTarget.ContainsKey(prevTarget))
                {
                    m_totalDamageOnTarget[prevTarget] -= attacker.GetApproximateDamageDoneToTarget_FAST(prevTarget);
                }
            }
        }
        if (!m_totalDamageOnTarget.ContainsKey(target))
        {
            m_totalDamageOnTarget[target] = 0;
        }
        m_totalDamageOnTarget[target] += attacker.GetApproximateDamageDoneToTarget_FAST(target);
        m_attackerTargets[attacker] = target;
    }

    /// <summary>
    /// A dead attacker's pending damage is removed from its target. Attackers still pointing at the
    /// dead unit keep their entries until they report a new attack.
    /// </summary>
    public static void ReportDeath(EntityController dead) //probably a death, but may not be, just do the math
    {
        if (m_attackerTargets.ContainsKey(dead))
        {
            EntityController prevTarget = m_attackerTargets[dead];
            if (m_totalDamageOnTarget.ContainsKey(prevTarget))
            {
                m_totalDamageOnTarget[prevTarget] -= dead.GetApproximateDamageDoneToTarget_FAST(prevTarget);
            }
            m_attackerTargets.Remove(dead);
        }
        if (m_totalDamageOnTarget.ContainsKey(dead))
        {
            m_totalDamageOnTarget.Remove(dead);
        }
    }
    
    public static bool ShouldAttack(EntityController attacker, EntityController target)
    {
        bool should = true;
        // For example, health 100 and a coefficient of 1.5 give a worth of 150. With 120 already
        // committed and this attacker adding 40, 160 is not below 150, so it returns false. A
        // target with no total returns true.
        float worth = target.GetHealth() * GlobalVars.TROOP_OVERKILL_COEFFICIENT; //the unit must be X times worth more than the number currently attacking it to start attacking
        if (m_totalDamageOnTarget.ContainsKey(target))
        {
            should = (m_totalDamageOnTarget[target] + attacker.GetApproximateDamageDoneToTarget_FAST(target)) < worth;
        }
        return should;
    }
}
