/*
 * Pairs a StatsHelper2 with an EntityController; two static lists hold such records for all code.
 */
using System.Collections.Generic;

public struct StatsHelperRecord
{
    public static List<StatsHelperRecord> statsRecords = new List<StatsHelperRecord>();
    public static List<StatsHelperRecord> maxStatsRecords = new List<StatsHelperRecord>();

    public StatsHelper2 helper;
    public EntityController ec;
}
