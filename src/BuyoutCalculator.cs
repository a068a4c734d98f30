/*
 * Converts a remaining time or a resource amount into a gem cost by linear interpolation between
 * fixed bounds. Each bound array pairs index for index with a cost array; an amount between two
 * bounds gets a cost between their costs, rounded up, and amounts beyond the last bound pay that
 * bound's cost.
 */
using System;
using UnityEngine;

public class BuyoutCalculator
{
    // the start of the second range is labeled as being in range one
    private static int[] tRanges = { 0, GlobalVars.TIME_ONE_MIN, GlobalVars.TIME_ONE_HOUR, GlobalVars.TIME_ONE_DAY, GlobalVars.TIME_ONE_WEEK, GlobalVars.TIME_TWO_WEEK, GlobalVars.TIME_THREE_WEEK, GlobalVars.TIME_FOUR_WEEK };
    private static int[] tCosts = { 0,       1,   23,  300,  1156,  1861,  2714,   3588 }; 
    private const int numTimePlateaus = 8;

    // the start of the second range is labeled as being in range one
    private static int[] rRanges = { 0, GlobalVars.RES_ONE_HUNDRED, GlobalVars.RES_ONE_THOUSAND, GlobalVars.RES_TEN_THOUSAND, GlobalVars.RES_ONE_HUNDRED_THOUSAND, GlobalVars.RES_ONE_MILLION, GlobalVars.RES_TEN_MILLION, GlobalVars.RES_ONE_HUNDRED_MILLION, GlobalVars.RES_ONE_BILLION };
    private static int[] rCosts = { 0,      1,   6,    25,      144,       693,       3467,      31202,         309541 };
    private const int numResourcePlateaus = 9;

    /// <summary>
    /// The first bound is 0 and positive times never match it, so i - 1 is always a valid index
    /// when a match is found. Halfway between the one minute and one hour bounds costs ceil(1 + 0.5
    /// * 22) = 12.
    /// </summary>
    public static int ConvertTimeToGems(double time, bool freeUnderFive = false)
    {
        if (time <= 0) return 0;
        if (freeUnderFive)
        {
            double freeTime = GlobalVars.FREE_TIME;
            // Player stats, with the per-age part scaled from age 2, replace the default free
            // minutes when their sum is positive.
            int constantFreeTime = Main.GetInstance().pm.GetTotalStat(TagEnum.boost_freeunderfifteen)
                    + Main.GetInstance().pm.GetTotalStat(TagEnum.freeunderfiveperage) * (Main.GetInstance().pm.GetAge() - 1);
            if (constantFreeTime > 0)
            {
                freeTime = constantFreeTime;
            }
            if (time <= GlobalVars.TIME_ONE_MIN * freeTime) return 0;
            // Short times beyond the free span are charged for five minutes less.
            if (time <= GlobalVars.TIME_TEN_MIN) time -= 5 * GlobalVars.TIME_ONE_MIN;
        }
        for (int i = 0; i < numTimePlateaus; i++)
        {
            if (time <= tRanges[i])
            {
                float percent = (float)(time - tRanges[i - 1]) / (tRanges[i] - tRanges[i - 1]);
                return (int) Math.Ceiling(tCosts[i - 1] + percent * (tCosts[i] - tCosts[i - 1]));
            }
        }
        return tCosts[numTimePlateaus - 1];
    }
    public static int ConvertResourcesToGems(int res)
    {
        if (res <= 0) return 0;
        // Halfway between the hundred and thousand bounds costs ceil(1 + 0.5 * 5) = 4 gems.
        for (int i = 0; i < numResourcePlateaus; i++)
        {
            if (res <= rRanges[i])
            {
                float percent = (float)(res - rRanges[i - 1]) / (float)(rRanges[i] - rRanges[i - 1]);
                return (int) Math.Ceiling(rCosts[i - 1] + percent * (rCosts[i] - rCosts[i - 1]));
            }
        }
        return rCosts[numResourcePlateaus - 1];
    }
}
