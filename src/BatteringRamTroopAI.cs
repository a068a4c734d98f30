using System;
using UnityEngine;

/// <summary>
/// The battering ram fights as a soldier, but until it has used its skill (its first hit on a
/// wall, marked by TroopAttackHelper) it heads for the nearest wall, and after that it walks and
/// idles with its second set of animations.
/// </summary>
public class BatteringRamTroopAI : SoldierTroopAI
{
    private EntityController ec;

    public BatteringRamTroopAI(TroopHelper troop, TroopAttackHelper attackHelper)
        : base(troop, attackHelper)
    {
        ec = troop.ec;
    }

    public override void OnAddedToSimulation()
    {
        base.OnAddedToSimulation();
        // Only an attacking ram seeks walls; a defender keeps the soldier's targeting.
        if (IsSeekingWalls())
        {
            AttackType(TagEnum.wall);
        }
    }

    private bool IsSeekingWalls()
    {
        return (Main.GetInstance().IsInAttackState() || Main.GetInstance().IsInReplay())
            && !ec.HasTag(TagEnum.defender) && !ec.HasUsedBatteringRamSkill();
    }

    public override void FixedUpdate()
    {
        // A ram whose wall fell before it struck goes for the next wall, unless sent elsewhere.
        EntityController target = GetCurrentTarget();
        if ((target == null || target.IsDead()) && !IsRallying() && !ec.IsDead() && IsSeekingWalls())
        {
            AttackType(TagEnum.wall);
        }
        base.FixedUpdate();
        if (ec.HasUsedBatteringRamSkill())
        {
            if (ec.currentDisplayAction == TagEnum.walk)
            {
                ec.ChangeDisplayState(TagEnum.walk2, TagEnum.n);
            }
            else if (ec.currentDisplayAction == TagEnum.idle)
            {
                ec.ChangeDisplayState(TagEnum.idle2, TagEnum.n);
            }
        }
    }
}
