using System;
using UnityEngine;

/// <summary>
/// Test helpers for the automation scripts. They change the local player's model through its own
/// stat paths: crowns are added as earned crowns, never as paid ones, and no purchase is made.
/// </summary>
public static class AutomationUtil
{
    public static int GetCrownCount()
    {
        return Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
    }

    public static void AddCrowns(int amount)
    {
        if (amount <= 0)
            return;

        Main.GetInstance().pm.SimAdd(TagEnum.GEMS, amount);
        Main.GetInstance().SavePlayerModel();
    }

    /// <summary>
    /// Fills the food storages up to their capacity.
    /// </summary>
    public static void FillFood()
    {
        PlayerModel pm = Main.GetInstance().pm;
        int max = pm.GetMaxResourceQuantity(TagEnum.FOOD);
        if (pm.GetTotalStat(TagEnum.FOOD) < max)
        {
            pm.DebugSetResource(TagEnum.FOOD, max);
            Main.GetInstance().SavePlayerModel();
        }
    }
}
