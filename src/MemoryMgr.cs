/*
 * Monitors memory: native functions linked into the iOS player through __Internal are called only
 * when running as IPhonePlayer, and other platforms get 0, or int.MaxValue for free disk space.
 * FixedUpdate counts garbage collections and logs an error when they come too densely.
 * LowMemoryNotification limits low-memory handling to one forced collection and analytics event
 * per five minutes. The static counters are shared by all calls.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class MemoryMgr : MonoBehaviour
{
    [DllImport("__Internal")]
    private static extern int CALLALIOGetMemoryFree();
    [DllImport("__Internal")]
    private static extern int CALLALIOGetMemoryUsed();
    [DllImport("__Internal")]
    private static extern int CALLALIOGetMemoryTotal();
    [DllImport("__Internal")]
    private static extern int CALLALIOGetMemoryPageSize();
    [DllImport("__Internal")]
    private static extern void CALLALIOInitNativeMemoryDebugSystem();
    [DllImport("__Internal")]
    private static extern void CALLALIOTriggerNativeMemStats();
    [DllImport("__Internal")]
    private static extern void CALLALIOTriggerNativeMemDeltaPoint();
    [DllImport("__Internal")]
    private static extern void CALLALIOPauseMemStats();
    [DllImport("__Internal")]
    private static extern void CALLALIOResumeMemStats();
    [DllImport("__Internal")]
    private static extern int CALLALIOGetDiskFreeMB();

    private const double MINS_BETWEEN_MEM_WARNINGS = 5.0;

    /// <summary>
    /// -1 marks that no collection count has been read yet, so the first reading is recorded
    /// without being logged as a GC.
    /// </summary>
    private static int m_lastGCGeneration = -1;
    private static int m_totalGC = 0;
    private static int m_curGC = 0;
    private static int m_frameCount = 0;
    /// <summary>
    /// A window of about 100 calls with 5 or more detected collections logs the error, since the
    /// check is strictly greater than 4.
    /// </summary>
    private static int GC_DENSITY_TO_WARN_ON = 4;//garbage collections per 100 frames

    private static DateTime m_lastMemWarning = DateTime.Now;

    public static void StaticInit()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            CALLALIOInitNativeMemoryDebugSystem();
        }
    }

    /// <summary>
    /// Does nothing in the editor. GC.CollectionCount(0) is compared with its last value on each
    /// call, so several collections between two calls count as one.
    /// </summary>
    public static void FixedUpdate()
    {
        if (Application.isEditor)
        {
            return;
        }

        m_frameCount++;
        if (m_frameCount > 100)
        {
            m_frameCount = 0;
            if (m_curGC > GC_DENSITY_TO_WARN_ON)
            {
                DBG.Log("HIGH GC DENSITY DETECTED", DBG.LogSeverity.ERROR, DBG.Category.System);
            }
            m_curGC = 0;
        }

        int genNumber = GC.CollectionCount(0);
        if (genNumber != m_lastGCGeneration)
        {
            if (m_lastGCGeneration != -1)
            {
                DBG.Log("GC detected", DBG.LogSeverity.INFO, DBG.Category.System);
            }
            m_totalGC++;
            m_curGC++;
            m_lastGCGeneration = genNumber;
        }
    }

    /// <summary>
    /// m_lastMemWarning starts at class initialization, so notifications in the first five minutes
    /// after that, or within five minutes of the last handled one, only update
    /// GlobalVars.lastLowMemWarningTime.
    /// </summary>
    public void LowMemoryNotification(string message)
    {
        DateTime now = DateTime.Now;
        TimeSpan difference = now - m_lastMemWarning;
        GlobalVars.lastLowMemWarningTime = Main.getUnwarpedTime();
        if (difference.TotalMinutes > MINS_BETWEEN_MEM_WARNINGS)
        {
            Main.GCForLowMemory();

            m_lastMemWarning = now;
            DBG.Log("LOW MEMORY NOTIFICATION", DBG.LogSeverity.WARN, DBG.Category.System);

            // Analytics are sent only on the iPhone player, where the native totals exist;
            // elsewhere the collection and log still happen.
            if (!CanGetSystemMemTotals())
            {
                return;
            }

            int totalMem = GetTotalMemory();
            int freeMem = GetFreeMemory();
            // Commas in the device model are replaced with underscores before the model is sent
            // with the total and free memory.
            Analytics.Platform.MemoryEvent(SystemInfo.deviceModel.Replace(",", "_"), totalMem, freeMem);
        }
    }

    private static bool CanGetSystemMemTotals()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Outside the iPhone player the memory getters return 0 instead of calling the native code.
    /// </summary>
    public static int GetFreeMemory()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return CALLALIOGetMemoryFree();
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Off the iPhone player this returns int.MaxValue, so a free-space check against any required
    /// size passes.
    /// </summary>
    public static int GetFreeDiskMB()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return CALLALIOGetDiskFreeMB();
        }
        else
        {
            return int.MaxValue;
        }
    }

    public static int GetUsedMemory()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return CALLALIOGetMemoryUsed();
        }
        else
        {
            return 0;
        }
    }

    public static int GetTotalMemory()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return CALLALIOGetMemoryTotal();
        }
        else
        {
            return 0;
        }
    }

    public static int GetPageSize()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return CALLALIOGetMemoryPageSize();
        }
        else
        {
            return 0;
        }
    }

    public static string GetCallstack()
    {
        return StackTraceUtility.ExtractStackTrace();
    }

    public static void NativeDebugShowMemStats()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            CALLALIOTriggerNativeMemStats();
        }
    }

    public static void NativeDebugSetMemoryDeltaPoint()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            CALLALIOTriggerNativeMemDeltaPoint();
        }
    }

    public static void PauseMemStats()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            CALLALIOPauseMemStats();
        }
    }

    public static void ResumeMemStats()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            CALLALIOResumeMemStats();
        }
    }
}
