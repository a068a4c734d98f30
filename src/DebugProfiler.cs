using UnityEngine;
using System;

/// <summary>
/// This class can be used to profile calls, possible timings are described below.
/// 
/// DebugProfiler.StartTimer();
/// some calls
/// float lastTime = DebugProfiler.StopTimer();
/// 
/// </summary>
public class DebugProfiler
{
    /// <summary>
    /// A single static start time, so nested or overlapping timers overwrite each other.
    /// </summary>
    private static DateTime m_startTime;
    private static TimeSpan m_elapsedTime;
    
    /// <summary>
    /// Starts the timer.
    /// Call this method as late as possible
    /// </summary>
    public static void StartTimer()
    {
        // DateTime.Now gives wall-clock time, so its resolution limits how short a call can be
        // measured.
        m_startTime = System.DateTime.Now;
    }
    
    /// <summary>
    /// Stops the timer, call as soon as as possible
    /// </summary>
    /// <returns>Duration between the two calls in milliseconds</returns>
    public static float StopTimer()
    {
        m_elapsedTime = System.DateTime.Now - m_startTime;
        return (float)m_elapsedTime.TotalMilliseconds;
    }
    
    /// <summary>
    /// Has no effect.
    /// </summary>
    public static void BeginSample(string name)
    {
    }
    /// <summary>
    /// Has no effect.
    /// </summary>
    public static void EndSample()
    {
    }
}
