/*
 * Runs a visiting boat through five states: it fades in and sails to a target spot, waits to be
 * tapped, then after a reward is picked sails to an exit, fading as it goes, and removes itself.
 * InitOnceOnCreateNew registers the per-state callbacks: those under 0 set up a state and those
 * under 2 poll for arrival. FixedUpdate ticks the machine and moves the waypointer at m_speed.
 * InitOnceOnCreateNew must run before Reset, FixedUpdate or LoadObject, since they all use the
 * state machine. Rewards are rolled by GenerateLeagueRewards or restored by LoadObject, offered by
 * DoHarvest and paid out in FinishHarvest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LeagueBoatHelper
{
    public LeagueBoatHelper( EntityController ec )
    {
        this.ec = ec;
        m_waypointer = new WaypointHelper( ec );
    }

    public void Reset()
    {
        // Setting both current and next state to idle drops any pending transition. Reentering
        // idle then runs its handler again, which fades the boat in and queues the arrival.
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        m_stateMachine.ReenterCurrentState();

        // Clearing the flag lets the exit fade in FixedUpdate fire again on the next return trip.
        isFading = (byte)0;

        // A value of -1 marks the league as unknown; EnsureFinishPick falls back to league 0,
        // division 0 in that case.
        m_leagueId = -1;
        m_leagueDivision = -1;
    }

    /// <summary>
    /// Attaches the league pick on first use only, then sets its icon from league and division. For
    /// example, league 2 division 1 gives "League_2_1", and an unset league gives "League_0_0".
    /// </summary>
    private void EnsureFinishPick()
    {
        if( m_finishPick == null )
        {
            m_finishPick = Util.AttachGuitarpickToGameObject( ec, GuitarPick.Icon.League );
        }

        if( m_leagueId == -1 )
        {
            m_leagueId = 0;
            m_leagueDivision = 0;
        }

        string leagueKey = m_leagueId.ToString() + "_" + m_leagueDivision.ToString();
        m_finishPick.SetLeagueIcon( "League_" + leagueKey );
    }

    public void InitOnceOnCreateNew()
    {
        // The argument 5 matches the five state constants 0 through 4.
        m_stateMachine = new StateMachine2( 5 );
        m_pathingHelper = new PathingHelper( ec, m_waypointer );
        m_pathingHelper.Start( ec, PathEvaluatorMgr.EmissaryEvaluator );

        // Idle lasts only until this runs: it queues the arrival at once and pushes the entity
        // update so the change is picked up.
        m_stateMachine.register( STATE_IDLE, 0, delegate()
        {
            m_stateMachine.nextState = STATE_ARRIVING;
            Main.GetInstance().UpdateEntity( ec );   // important!

            ec.display.FadeIn( delegate() {}, 3f );
        } );

        m_stateMachine.register( STATE_ARRIVING, 0, delegate()
        {
            // m_speed starts at the body's full speed; FixedUpdate lowers it near the target.
            m_pathingHelper.FindPath( ec.isobody.position, GlobalVars.LeagueBoatTargetLoc, m_waypointer );

            m_speed = ec.isobody.speed;

            ec.ChangeDisplayState( TagEnum.walk );
        } );
        m_stateMachine.register( STATE_ARRIVING, 2, delegate()
        {
            // Once the path ends, the boat stops and waits for a tap.
            if( m_waypointer.IsFinalDestinationReached() )
            {
                ec.OnMoveComplete();
                m_stateMachine.nextState = STATE_READY_TO_TAP;
                Main.GetInstance().UpdateEntity( ec );   // important!
            }
        } );

        m_stateMachine.register( STATE_READY_TO_TAP, 0, delegate()
        {
            ec.ChangeDisplayState( TagEnum.idle );

            // Creates the pick if needed before enabling it, so m_finishPick is never null here.
            EnsureFinishPick();
            Util.EnableGameObject( m_finishPick.gameObject );
        } );

        m_stateMachine.register( STATE_RETURNING, 0, delegate()
        {
            // The path and starting speed for the return were already set by FinishHarvest before
            // it switched to this state.
            ec.ChangeDisplayState( TagEnum.walk );
        } );
        m_stateMachine.register( STATE_RETURNING, 2, delegate()
        {
            if( m_waypointer.IsFinalDestinationReached() )
            {
                m_stateMachine.nextState = STATE_CLEANING_UP;
                Main.GetInstance().UpdateEntity( ec );   // important!
            }
        } );

        m_stateMachine.register( STATE_CLEANING_UP, 0, delegate()
        {
            ArrivedAtExit();
        } );
    }

    public void DoHarvest()
    {
        // Assumes m_rewards has been filled; the window reports the chosen entry's index back to
        // FinishHarvest.
        WinMgr.GetInstance().ShowLeagueBonusWin( FinishHarvest, m_rewards );
    }

    /// <summary>
    /// Starts the return trip before paying out. The trip begins at MIN_SPEED, and FixedUpdate
    /// raises the speed by 0.1 per tick up to the body's speed.
    /// </summary>
    private void FinishHarvest( int rewardIndex )
    {
        if( m_finishPick != null )
        {
            Util.DisableGameObject( m_finishPick.gameObject );
        }

        m_pathingHelper.FindPath( ec.isobody.position, GlobalVars.LeagueBoatEndingLoc, m_waypointer );
        m_speed = MIN_SPEED;
        m_stateMachine.nextState = STATE_RETURNING;
        Main.GetInstance().UpdateEntity( ec );   // important!

        // rewardIndex must be a valid index into m_rewards.
        KeyValuePair<TagEnum,int> reward = m_rewards[rewardIndex];
        // A collectible reward grants Value random collectibles one at a time. Every other key
        // goes through SimAdd, with particles only for gold and food.
        if( reward.Key == TagEnum.COLLECTIBLE )
        {
            for( int i = 0; i < reward.Value; ++i )
            {
                Collectible.GiveRandomCollectible( true, ec );
            }
        }
        else
        {
            ec.pm.SimAdd( reward.Key, reward.Value );

            if( reward.Key == TagEnum.GOLD )
            {
                Util.fireGoldParticles( ec, reward.Value );
            }
            else if( reward.Key == TagEnum.FOOD )
            {
                Util.fireFruitParticles( ec, reward.Value );
            }

            string additionalText = NumericFormatter.ToDelimitedString( reward.Value )
                + UIMarkup.GetResourceTextIcon( reward.Key );
            ec.AddBubbleText( additionalText );

            // The totals are read after the add, so the analytics event sees the post-reward
            // amounts.
            int totalResource = ec.pm.GetTotalStat( reward.Key );
            int maxResource = ec.pm.GetTotalMaxStat( reward.Key );
            Analytics.Platform.EarnEvent( "harvest", "boat", "league", reward.Key, reward.Value,
                                          0, 0, 0, Tag.GetStringFromTag( ec.entityId ), ec.GetLevel(),
                                          0, 1, totalResource, maxResource );
        }

        // The claim is recorded for every reward kind, collectibles included.
        Analytics.GetEvent<LeagueEvent>().ClaimReward( reward.Key, reward.Value );

        Main.GetInstance().pm.SetLeagueBoatLastSpawnTime( Main.getTime() );

        Main.GetInstance().inputHandler.DoUnselect();

        // Saving last keeps the new state, the payout and the spawn time in one save.
        Main.GetInstance().SavePlayerState();
    }

    public bool CanHarvest()
    {
        // Matches ShouldHarvestOnTap, except that harvesting is also blocked in map editor mode.
        return ( !GlobalVars.inMapEditorMode
                 && m_stateMachine.currentState == STATE_READY_TO_TAP );
    }

    public bool ShouldHarvestOnTap()
    {
        return ( m_stateMachine.currentState == STATE_READY_TO_TAP );
    }

    public void OnAddedToSimulation()
    {
        // The boat is shown only at the peaceful home, matching FixedUpdate, which does nothing
        // elsewhere.
        if( !Main.GetInstance().IsAtPeacefulHome() )
        {
            ec.display.Hide();
        }
        else
        {
            ec.display.Show();
        }
    }

    public void FixedUpdate()
    {
        if( !Main.GetInstance().IsAtPeacefulHome() )
        {
            return;
        }

        // A negative league id removes the boat on the next tick at home, whatever state it is in.
        if( ec.pm.GetLeague().id < 0 )
        {
            DestroyMe();
            return;
        }

        m_stateMachine.Tick();

        // The boat moves only while arriving or returning; in the other states it stays put.
        if( m_stateMachine.currentState == STATE_ARRIVING || m_stateMachine.currentState == STATE_RETURNING )
        {
            if( m_stateMachine.currentState == STATE_ARRIVING )
            {
                float distanceFromTarget = Vector3.Distance( GlobalVars.LeagueBoatStartingLoc, GlobalVars.LeagueBoatTargetLoc );
                float distanceTraveled = m_waypointer.GetDistanceTravelled();
                // Despite its name, this is the fraction of the straight-line distance still left.
                // For example, with a distance of 100 and 70 travelled it gives 0.3. Because the
                // path can be longer than the straight line, the value can go negative, which
                // still counts as below the threshold.
                float percentComplete = ( distanceFromTarget - distanceTraveled ) / distanceFromTarget;
                if( percentComplete < 0.4f )
                {
                    // Over the last 40% of the way the speed drops by 0.1 per tick, down to
                    // MIN_SPEED.
                    m_speed = Mathf.Max( MIN_SPEED, m_speed - 0.1f );
                }
            }
            else if ( m_stateMachine.currentState == STATE_RETURNING )
            {
                float distanceFromTarget = Vector3.Distance( GlobalVars.LeagueBoatTargetLoc, GlobalVars.LeagueBoatEndingLoc );
                float distanceTraveled = m_waypointer.GetDistanceTravelled();
                float percentComplete = ( distanceFromTarget - distanceTraveled ) / distanceFromTarget;
                m_speed = Mathf.Min( ec.isobody.speed, m_speed + 0.1f );

                // The flag makes the fade-out start only once, when less than 20% of the distance
                // is left.
                if( isFading < 1 && percentComplete < 0.2f )
                {
                    isFading = 1;
                    ec.display.FadeOut( delegate() {} );
                }
            }

            m_waypointer.Update( ec, m_speed );

            ec.ChangeDisplayState( TagEnum.walk );
        }
    }

    private void ArrivedAtExit()
    {
        DestroyMe();
    }

    private void DestroyMe()
    {
        // The entity leaves the simulation before its object is deleted.
        Main.GetInstance().RemoveFromSimulation( ec );
        Main.GetInstance().DeleteGameObject( ec );
    }

    public void GenerateLeagueRewards()
    {
        // A fresh list is created, so an invalid league leaves the boat with no rewards.
        m_rewards = new List<KeyValuePair<TagEnum,int>>();

        m_leagueId = ec.pm.GetLeague().id;
        m_leagueDivision = ec.pm.GetLeague().division;

        if( m_leagueId > -1
            && m_leagueDivision > -1
            && m_leagueId < Main.gameConfig.leagues.Count
            && m_leagueDivision < LeagueConfig.Get( m_leagueId ).divisions.Count )
        {
            // configure to check for duplicates
            List<LeagueRewardConfig> rewards = new List<LeagueRewardConfig>();
            foreach( LeagueRewardConfig reward in LeagueConfig.Get( m_leagueId ).GetDivision( m_leagueDivision ).rewards )
            {
                rewards.Add( reward );
            }

            int numRewards = 0;
            for( int i = 0; i < GlobalVars.LeagueNumRewards && rewards.Count > 0; ++i )
            {
                int rewardIndex = Util.RandomRange( 0, rewards.Count );
                TagEnum rewardKey = rewards[rewardIndex].rewardKey;
                // The amount is drawn from min to max, both ends included.
                int amount = Util.RandomRangeInclusive( rewards[rewardIndex].min, rewards[rewardIndex].max );

                m_rewards.Add( new KeyValuePair<TagEnum,int>( rewardKey, amount ) );
                rewards.RemoveAt( rewardIndex );
                numRewards++;
            }
        }
        else
        {
            DBG.Log( "Tried to generate rewards for an invalid league: " + m_leagueId.ToString()
                     + " division: " + m_leagueDivision.ToString(), DBG.LogSeverity.ERROR );
        }
    }

    public object GetSaveObject()
    {
        Dictionary<string,object> saveObj = new Dictionary<string,object>();
        // The next state is saved rather than the current one, so a queued transition survives
        // loading.
        saveObj["nextState"] = m_stateMachine.nextState;
        saveObj["m_rewards"] = m_rewards;
        saveObj["id"] = m_leagueId;
        saveObj["div"] = m_leagueDivision;
        return saveObj;
    }

    public void LoadObject( object obj )
    {
        Dictionary<string,object> rootNode = obj as Dictionary<string,object>;
        // Anything other than a dictionary is ignored and leaves the state as it is.
        if( rootNode == null ) return;

        m_stateMachine.nextState = (int)rootNode["nextState"];
        // The return path is not saved, so a boat loaded while returning goes straight to cleanup
        // and removes itself.
        if( m_stateMachine.nextState == STATE_RETURNING )
        {
            m_stateMachine.nextState = STATE_CLEANING_UP;
        }
        else
        {
            m_stateMachine.ReenterCurrentState();
        }

        m_rewards = new List<KeyValuePair<TagEnum,int>>();
        // Rewards come back as dictionaries with a "Key" tag string and a numeric "Value".
        Dictionary<string,object>[] rewards = rootNode["m_rewards"] as Dictionary<string,object>[];
        foreach( Dictionary<string,object> dictE in rewards )
        {
            TagEnum rewardKey = Tag.GetTagFromString( (string)dictE["Key"] );
            int amount = Convert.ToInt32( dictE["Value"] );
            m_rewards.Add( new KeyValuePair<TagEnum,int>( rewardKey, amount ) );
        }

        // A save without "id" takes the player's current league and division.
        if( !rootNode.ContainsKey( "id" ) )
        {
            Main main = Main.GetInstance();
            m_leagueId = main.pm.GetLeague().id;
            m_leagueDivision = main.pm.GetLeague().division;
        }
        else
        {
            m_leagueId = Convert.ToInt32( rootNode["id"] );
            m_leagueDivision = Convert.ToInt32( rootNode["div"] );
        }
    }

    private static int STATE_IDLE = 0;
    private static int STATE_ARRIVING = 1;
    private static int STATE_READY_TO_TAP = 2;
    private static int STATE_RETURNING = 3;
    private static int STATE_CLEANING_UP = 4;

    private static float MIN_SPEED = 1;

    private EntityController ec;

    private WaypointHelper m_waypointer;
    private PathingHelper m_pathingHelper;
    private StateMachine2 m_stateMachine;

    private GuitarPickController m_finishPick;

    private float m_speed;
    /// <summary>
    /// Holds 0 until the exit fade starts, then 1 until Reset.
    /// </summary>
    private byte isFading;

    private int m_leagueId;
    private int m_leagueDivision;

    private List<KeyValuePair<TagEnum,int>> m_rewards;
}
