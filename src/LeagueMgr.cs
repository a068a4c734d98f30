/*
 * Lazily created singleton that runs league upkeep each fixed step. Once leagues are enabled and
 * the player's age is at least 3, it makes sure a league dock exists off the campaign map. When
 * the player is at peaceful home and in a league, it spawns a league boat if none exists and
 * enough time has passed since the last spawn. It also writes league joins into the player model,
 * and holds the current season and a change flag that callers read and clear.
 */
using UnityEngine;
using System.Collections.Generic;

public class LeagueMgr
{
    private static LeagueMgr m_instance;

    public long                  leagueResetTime; //only set after getting response from leagues

    bool                         m_leagueChange;
    int                          m_curSeason;

    /// <summary>
    /// Private, so the only instance is the one created by the instance getter.
    /// </summary>
    LeagueMgr()
    {
        m_leagueChange                       = false;
        m_curSeason                          = 0;
    }

    public static LeagueMgr instance
    {
        get
        {
            if (m_instance == null) m_instance = new LeagueMgr();
            return m_instance;
        }
    }

    public void FixedUpdate()
    {
        if (!GlobalVars.LEAGUES_ENABLED) return;

        //dont spawn the boat if the player has barely started playing
        if (Main.GetInstance().pm.GetAge() < 3) { return; }

        // The dock check runs before the peaceful-home test, so the dock can be placed even away
        // from home.
        DockCheck();

        //dont spawn the boat if you arent back at peaceful home
        if (!Main.GetInstance().IsAtPeacefulHome()) { return; }

        if (!IsInLeague())  { return; }

        if (Main.GetInstance().tagQuery.Get(TagEnum.leagueBoat).Count < 1)
        {
            // Current time minus the last spawn time, so a boat appears only once that gap exceeds
            // LeagueBoatSpawnTime and no boat is present.
            double remainingTime = RemainingBoatSpawnTime();
            //spawn the boat when it's time, and not when the boat is sitting there
            if (remainingTime > GlobalVars.LeagueBoatSpawnTime)
            {
                SpawnBoat();
            }
        }
    }

    private void SpawnBoat()
    {
        // The boat is added to the simulation before it is positioned. Its start location is then
        // marked safe, so a save writes that spot before the entity is inserted.
        EntityController ec = GameObjectFactory.CreateEntityByConfig(TagEnum.leagueBoat, Main.GetInstance().pm);
        Main.GetInstance().AddToSimulation(ec);
        ec.ForcePosition(GlobalVars.LeagueBoatStartingLoc);
        ec.GenerateLeagueRewards();
        ec.isobody.MarkPositionSafeForPersistence();
        Main.GetInstance().InsertEntity(ec);

        // The tutorial rail starts only if it was never done and no rail is running; setting the
        // stat to 1 keeps it from starting again.
        if (Main.GetInstance().pm.GetLifetimeQuestStat(TagEnum.did_league_boat_ftue) != 1
            && RailsMgr.Instance.RailId == null)
        {
            RailsMgr.Instance.Go("league_boat_ftue", true);
            QuestMgr.SetLifetimeStat(TagEnum.did_league_boat_ftue, 1);
        }
    }

    public double RemainingBoatSpawnTime()
    {
        return Main.getTime() - Main.GetInstance().pm.GetLeagueBoatLastSpawnTime();
    }

    public bool IsInLeague()
    {
        // An id of -1, the value LeagueObj resets to, means no league.
        return Main.GetInstance().pm.GetLeague().id > -1;
    }

    public void JoinLeague(int id, int division, int season, bool notifyChange=false)
    {
        // The stat stores id+1 and only rises: joining id 2 sets it to 3 only if it is below 3.
        if (id+1 > Main.GetInstance().pm.GetLifetimeQuestStat(TagEnum.league_level))
        {
            QuestMgr.SetLifetimeStat(TagEnum.league_level, id+1);
        }
        Main.GetInstance().pm.SetLeagueId(id);
        Main.GetInstance().pm.SetLeagueDivision(division);
        Main.GetInstance().pm.SetLeagueSeason(season);

        SetCurrentSeason(season);

        // Overwrites the flag, so a later join without notifyChange clears a pending change.
        m_leagueChange = notifyChange;
        Analytics.GetEvent<LeagueEvent>(null).Update();

        SocialNetworkMgr.instance.LogEventFacebook("event_league", id, null);
    }

    public void SetCurrentSeason(int season)
    {
        m_curSeason = season;
    }

    public int GetCurrentSeason()
    {
        return m_curSeason;
    }

    public void ResetLeague()
    {
        // Resets the stored league, saves the player model, then clears the pending change flag.
        Main.GetInstance().pm.GetLeague().Reset();
        Main.GetInstance().SavePlayerModel();
        ClearLeagueChange();
        Analytics.GetEvent<LeagueEvent>(null).Update();
    }

    private void DockCheck()
    {
        if (!Main.GetInstance().IsCampaignMap() && GlobalVars.isWorldFinishedPopulating)
        {
            IList<EntityController> ecs = Main.GetInstance().tagQuery.Get(TagEnum.leagueDock);

            if (ecs.Count < 1)
            {
                EntityController ec = GameObjectFactory.CreateEntityByConfig(TagEnum.leagueDock, Main.GetInstance().pm);
                Main.GetInstance().AddToSimulation(ec);
                ec.ForcePosition(GlobalVars.LeagueDockLoc);
            }
        }
    }

    public bool GetLeagueChange()
    {
        return m_leagueChange;
    }

    public void ClearLeagueChange()
    {
        m_leagueChange = false;
    }
}
