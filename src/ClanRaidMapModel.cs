/*
 * Snapshot of a clan's raid map that loads, saves and inserts itself through one static server
 * shared by all instances, so SetServer must run before any of those calls. While a heartbeat
 * runs, it stamps lastTimeActive, saves it, and repeats five seconds after each save completes.
 */
using System;
using UnityEngine;

/// <summary>
/// Data class for raid map snapshot. Is what is saved to the server, it holds onto more information about
/// the raid map in general.
/// </summary>
public class ClanRaidMapModel
{
    public String raidMap;
    public int clanId;
    public PlayerID lastPlayerActive;
    //Heartbeat functionality
    private bool m_heartbeatActive;
    public double lastTimeActive;

    public object blob;

    private static IServer m_server;

    public ClanRaidMapModel()
    {

    }

    public static void SetServer(IServer server)
    {
        m_server = server;
    }

    public bool IsBusy()
    {
        // Busy while lastTimeActive is within 30 of Main.getTime(). A model stamped at 1000 stays
        // busy until the clock passes 1030.
        return (lastTimeActive > (Main.getTime() - 30));
    }

    public void StartHeartbeat()
    {
        this.m_heartbeatActive = true;
        Heartbeat();
    }

    /// <summary>
    /// The flag is rechecked at each wake-up, so StopHeartbeat ends the loop on the next cycle
    /// rather than at once.
    /// </summary>
    private void Heartbeat()
    {
        if (!this.m_heartbeatActive)
            return;

        this.lastTimeActive = Main.getTime();

        this.HeartbeatSave(delegate()
                           {
                               Util.WaitSeconds(5.0f, delegate()
                                                      {
                                                          Heartbeat();
                                                      });
                           });
    }

    public void StopHeartbeat()
    {
        this.m_heartbeatActive = false;
    }

    public void Load(System.Action OnComplete)
    {
        m_server.LoadAllianceRaidMapModel(this, OnComplete);
    }

    public void FullSave(System.Action OnComplete)
    {
        m_server.FullSaveAllianceRaidMapModel(this, OnComplete);
    }

    public void HeartbeatSave(System.Action OnComplete)
    {
        m_server.HeartbeatSaveAllianceRaidMap(this, OnComplete);
    }

    public void InsertNew(System.Action OnComplete)
    {
        m_server.InsertNewAllianceRaidMap(this, OnComplete);
    }
}
