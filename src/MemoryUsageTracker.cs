/*
 * Measures Mono heap use in two ways. Start(id) and End(id) bracket a piece of work and, after a
 * forced collection, file the heap delta as a positive or negative record under that id. Start()
 * and Snapshot(id) instead record heap and native used memory against a baseline.
 * GetMemoryUsageInfo turns both into a text report.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MemoryUsageTracker
{
    public static Dictionary<string, List<int>> m_positiveMemoryRecords = new Dictionary<string, List<int>>();
    
    public static Dictionary<string, List<int>> m_negativeMemoryRecords = new Dictionary<string, List<int>>();
    
    public static Dictionary<string, uint> m_startMemoryUsed = new Dictionary<string, uint>();

    private static bool m_snapshotmode = false;
    private static int m_monostartingMem = 0;
    private static Dictionary<string, int> m_monosnapshots = new Dictionary<string, int>();
    private static int m_kernelstartingMem = 0;
    private static Dictionary<string, int> m_kernelsnapshots = new Dictionary<string, int>();

    /// <summary>
    /// Switches the report into snapshot mode and records the baselines that every Snapshot is
    /// later measured against.
    /// </summary>
    public static void Start()
    {
        m_snapshotmode = true;
        System.GC.Collect();
        m_monostartingMem = (int)UnityEngine.Profiler.GetMonoUsedSize();
        m_kernelstartingMem = MemoryMgr.GetUsedMemory();
    }

    public static void Snapshot(string id)
    {
        System.GC.Collect();
        m_monosnapshots[id] = (int)UnityEngine.Profiler.GetMonoUsedSize();
        m_kernelsnapshots[id] = MemoryMgr.GetUsedMemory();
    }

    public static void Start(string id)
    {
        m_startMemoryUsed[id] = UnityEngine.Profiler.GetMonoUsedSize();
    }

    /// <summary>
    /// Needs a prior Start(id) with the same id, or the dictionary lookup throws; the entry is
    /// removed afterwards, so each End needs its own Start.
    /// </summary>
    public static void End(string id)
    {
        System.GC.Collect();
        // Both sizes are uint, so a shrink wraps in the subtraction and the cast to int turns it
        // back into a negative difference, e.g. 900 - 1000 becomes -100.
        int difference = (int)(UnityEngine.Profiler.GetMonoUsedSize() - m_startMemoryUsed[id]);
        if (!m_negativeMemoryRecords.ContainsKey(id))
            m_negativeMemoryRecords[id] = new List<int>();
        if (!m_positiveMemoryRecords.ContainsKey(id))
            m_positiveMemoryRecords[id] = new List<int>();
        if (difference < 0)
        {
            //negative memory use
            Debug.Log("negative memory record");
            m_negativeMemoryRecords[id].Add(difference);
        }
        else
            m_positiveMemoryRecords[id].Add(difference);

        m_startMemoryUsed.Remove(id);
    }

    /// <summary>
    /// Only ids with at least one positive record are listed; the total is the average positive
    /// delta times every call, negative ones included: records 100 and 300 plus one negative give
    /// 200 * 3 = 600, printed as "3 id * 200 = 600", with integer division truncating.
    /// </summary>
    public static string GetMemoryUsageInfo()
    {

        List<KeyValuePair<string, int>> averageMemRecords = new List<KeyValuePair<string, int>>();
        foreach (KeyValuePair<string, List<int>> pair in m_positiveMemoryRecords)
        {
            if (pair.Value.Count == 0)
                continue;

            int sum = 0;
            foreach (int memRecord in pair.Value)
            {
                sum += memRecord;
            }
            int average = sum / pair.Value.Count;
            int numTimesCalled = m_positiveMemoryRecords[pair.Key].Count + m_negativeMemoryRecords[pair.Key].Count;
            averageMemRecords.Add(new KeyValuePair<string, int>(pair.Key, average * numTimesCalled));
        }
        // Sorts by that total, largest first.
        averageMemRecords.Sort((KeyValuePair<string, int> a, KeyValuePair<string, int> b) =>
        {
            if (a.Value == b.Value)
                return 0;

            if (a.Value > b.Value)
                return -1;
            return 1;
        });
        string info = string.Empty;
        int totalUsage = 0;
        foreach (KeyValuePair<string, int> pair in averageMemRecords)
        {
            int callCount = m_positiveMemoryRecords[pair.Key].Count + m_negativeMemoryRecords[pair.Key].Count;
            int totalMem = pair.Value;
            totalUsage += totalMem;
            int averageMem = totalMem / callCount;
            info += callCount + " " + pair.Key + " * " + averageMem + " = " + totalMem + "\n";
        }
        if (m_snapshotmode)
        {
            info += "Starting Mono: " + m_monostartingMem + "\n";
            int pageSize = MemoryMgr.GetPageSize();
            // Kernel figures are multiplied by GetPageSize, which is 0 off the iPhone player, so
            // they print as 0 there.
            info += "Starting Kernel: " + m_kernelstartingMem*pageSize + "\n";
            foreach(KeyValuePair<string, int> pair in m_monosnapshots)
            {
                int data = m_monosnapshots[pair.Key];
                info += "M: " + pair.Key + " : " + (data - m_monostartingMem) + "\n";
                int kernelData = m_kernelsnapshots[pair.Key];
                info += "K: " + pair.Key + " : " + (kernelData - m_kernelstartingMem)*pageSize + "\n";
            }
        }
        return info;
    }
}
