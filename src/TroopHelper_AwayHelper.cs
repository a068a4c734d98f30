/*
 * Chooses one troop AI when built, based on the troop's entity id, and hands every call on to it
 * unchanged. Supply wagons and battering rams get their own AI classes, and any other entity id
 * gets SoldierTroopAI. The chosen AI is the only state held here, so rallying, pathing, targeting,
 * attacking and death handling all happen inside it.
 */
using UnityEngine;

// This class will handle coordinating troop ai behavior
// when the player is away (another player's base).
// All actions are done with passed in parameters and should not look at game state.
public class TroopHelper_AwayHelper : ITroopHelperHelper
{
    private TroopAI m_AI;

    /// <summary>
    /// The choice is made once, so changing the troop's entity id later does not swap the AI.
    /// </summary>
    public TroopHelper_AwayHelper(TroopHelper troop, TroopAttackHelper attackHelper)
    {
		if(troop.ec.entityId == TagEnum.supplywagon)
		{
			m_AI = new SupplyWagonTroopAI(troop, attackHelper);
		}
		else if(troop.ec.entityId == TagEnum.batteringram)
		{
			m_AI = new BatteringRamTroopAI(troop, attackHelper);
		}
		else
		{
			// Any entity id not matched above falls through to this AI, including future troop
			// types.
			m_AI = new SoldierTroopAI(troop, attackHelper);
		}
    }

    public bool IsRallying()
    {
        return m_AI.IsRallying();
    }

    public void OnAddedToSimulation()
    {
        m_AI.OnAddedToSimulation();
    }

    public void ShowBlessingBuffEffects()
    {
        m_AI.ShowBlessingBuffEffects();
    }

    public void OnKnockbackWakeup()
    {
        m_AI.OnKnockbackWakeup();
    }

    public void Rally(Vector3 target)
    {
        m_AI.Rally(target);
    }

    /// <summary>
    /// The callback is passed straight to the AI, so when and whether it runs is up to that AI.
    /// </summary>
    public void Rally(EntityController target, System.Action OnComplete)
    {
        m_AI.Rally(target, OnComplete);
    }

    public bool IsAttacking(TagEnum tag)
    {
        return m_AI.IsAttacking(tag);
    }

    public void SetAttackTarget(EntityController target)
    {
        m_AI.SetAttackTarget(target);
    }

    public void ShootAtTarget(EntityController target)
    {
        m_AI.ShootAtTarget(target);
    }

    public void AttackType(TagEnum pref)
    {
        m_AI.AttackType(pref);
    }

    public void OnDeath()
    {
        m_AI.OnDeath();
    }

    public bool IsDead()
    {
        return m_AI.IsDead();
    }

    public void PathTo(Vector3 location, System.Action OnComplete = null)
    {
        m_AI.PathTo(location, OnComplete);
    }

    public void CancelPathing()
    {
        m_AI.CancelPathing();
    }

    public void ApproachTarget(EntityController go, System.Action OnComplete)
    {
        m_AI.ApproachTarget(go, OnComplete);
    }

	/// <summary>
	/// Movement and combat only advance if the owner calls this every physics tick.
	/// </summary>
	public void FixedUpdate()
	{
		m_AI.FixedUpdate();
	}

    public void Reset()
    {
        m_AI.Reset();
    }

    public void Retarget()
    {
        m_AI.Retarget();
    }

    public EntityController GetCurrentTarget()
    {
        return m_AI.GetCurrentTarget();
    }
}
