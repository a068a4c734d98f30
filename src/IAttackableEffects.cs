/*
 * Contract for showing a damage effect for a given damage amount.
 */
using UnityEngine;

public interface IAttackableEffects
{
    void DoDamageEffect(float damageAmount);
}
