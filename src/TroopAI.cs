using System;
using UnityEngine;

/// <summary>
/// Provide AI-specific logic for troops. For example:
/// - Move when in peace mode
/// - Intelligently pick targets and attack them
/// </summary>
public abstract class TroopAI
{
    // /////////////////////
    // Rally-related stuff //
    // /////////////////////

    public abstract bool IsRallying();

    public abstract void OnAddedToSimulation();

    public abstract void ShowBlessingBuffEffects();

    public abstract void OnKnockbackWakeup();

    public abstract void Rally(Vector3 target);
    /// <summary>
    /// Calls OnComplete once the troop reaches the target entity.
    /// </summary>
    public abstract void Rally(EntityController target, Action OnComplete);

    // ////////////////////////
    // Attack related methods //
    // ////////////////////////
    /// <summary>
    /// Determines if the AI is attack a specific tag type
    /// </summary>
    /// <param name="tag">The tag to check for</param>
    /// <returns>True if attacking, false otherwise</returns>
    public abstract bool IsAttacking(TagEnum tag);

    /// <summary>
    /// Force attacking of a target
    /// </summary>
    /// <param name="target">The target to attack</param>
    public abstract void SetAttackTarget(EntityController target);

    public abstract void ShootAtTarget(EntityController target);

    /// <summary>
    /// Sets the prefered attack type
    /// </summary>
    public abstract void AttackType(TagEnum pref);

    public abstract void OnDeath();

    public abstract bool IsDead();

    /// <summary>
    /// OnComplete is optional here and runs when the path ends.
    /// </summary>
    public abstract void PathTo(Vector3 location, Action OnComplete = null);
    public abstract void CancelPathing();
    public abstract void ApproachTarget(EntityController go, Action OnComplete);

    public abstract void FixedUpdate();

    public abstract void Reset();

    // Attack a target
    public abstract void Retarget();

    /// <summary>
    /// Returns the entity the troop is attacking or moving toward; this may be null.
    /// </summary>
    public abstract EntityController GetCurrentTarget();
}
