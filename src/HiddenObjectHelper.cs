/*
 * Hides the entity's display when the entity is added to the simulation during a single-player
 * attack.
 */
using UnityEngine;

public class HiddenObjectHelper
{
    public EntityController ec;

    public HiddenObjectHelper(EntityController ec_)
    {
        ec = ec_;
    }

    public void OnAddedToSimulation()
    {
        if (Main.GetInstance().IsInSinglePlayerAttack())
        {
            ec.display.Hide();
        }
    }
}
