/*
 * Drives a dock entity that shows the wait until the next league boat and launches that boat when
 * tapped. InitOnceOnCreateNew must run first to fetch the overlay, which Update, Select and
 * Unselect use. While the dock is selected, Update refreshes the cooldown bar or hides it once the
 * wait is over. Outside a league, a tap opens the league bonus window instead.
 */
using UnityEngine;
using System.Collections.Generic;

public class LeagueDockHelper
{
    public LeagueDockHelper( EntityController ec )
    {
        this.ec = ec;
    }

    public void Update()
    {
        if( LeagueMgr.instance.IsInLeague() && ec.IsSelected() )
        {
            // Worked example: an interval of 3600 and a returned 1000 give 2600 shown, with the
            // slider at about 0.72.
            double remainingSpawnTime = GlobalVars.LeagueBoatSpawnTime - LeagueMgr.instance.RemainingBoatSpawnTime();
            if( remainingSpawnTime > 0.0 )
            {
                m_overlay.UpdateProgressBarText( UIMarkup.GetTimeString( remainingSpawnTime ) );
                m_overlay.UpdateProgressBarSlider( ( float )( remainingSpawnTime / GlobalVars.LeagueBoatSpawnTime ) );
            }
            else
            {
                // At zero or below, the cooldown is over and the bar is hidden.
                m_overlay.SetProgressBarActive( false, TagEnum.progress_bar_cooldown );
            }
        }
    }

    public void UpdateDisplay()
    {
        ec.display.changeState( "default" );
    }

    public void OnAddedToSimulation()
    {
        UpdateDisplay();
    }

    public void InitOnceOnCreateNew()
    {
        m_overlay = ec.GetOverlayComponent();
    }

    public void Select()
    {
        AudioMgr.Play( TagEnum.ui_click );
        if( LeagueMgr.instance.IsInLeague() )
        {
            double remainingSpawnTime = GlobalVars.LeagueBoatSpawnTime - LeagueMgr.instance.RemainingBoatSpawnTime();
            if( remainingSpawnTime > 0.0 )
            {
                m_overlay.SetProgressBarActive( true, TagEnum.progress_bar_cooldown );
            }
            else
            {
                // Get and launch boat
                EntityController boat = Main.GetInstance().tagQuery.GetOne( TagEnum.leagueBoat );
                // If no boat entity exists, the tap does nothing beyond the click sound.
                if( boat != null )
                {
                    boat.DoHarvest();
                }
            }
        }
        else
        {
            WinMgr.GetInstance().ShowLeagueBonusWin();
        }
    }

    public void Unselect()
    {
        m_overlay.SetProgressBarActive( false, TagEnum.progress_bar_cooldown );
    }

    public void FillActionIconDataList( List<ActionIconData> actionIconDataList )
    {
        if( LeagueMgr.instance.IsInLeague() )
        {
            // Add Info button
            ActionIconData infoIconData = new ActionIconData();
            infoIconData.id = "action_info";
            infoIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc( "action_info" );
            infoIconData.icon = "info";
            infoIconData.action = delegate()
            {
                // The leaderboard opens only when rails are off or on their leaderboard step;
                // opening it also clears the pending league change.
                if( !RailsMgr.Instance.IsEnabled() || RailsMgr.Instance.IsLeaderboardStep() )
                {
                    WinMgr.GetInstance().ShowLeaderboard();
                    LeagueMgr.instance.ClearLeagueChange();
                }
            };
            actionIconDataList.Add( infoIconData );
        }
    }

    private EntityController ec;

    private Overlay m_overlay;
}
