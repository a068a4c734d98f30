/*
 * Runs the per-tick simulation and world loading for the game's central MonoBehaviour. Entities
 * never enter the simulation directly: AddToSimulation only queues them, and the queue is drained
 * either by a time-sliced coroutine during world initialization or by FixedUpdate once
 * GlobalVars.isWorldFinishedPopulating is true. InitializeNewWorld resets the world, queues the
 * new objects, records a replay snapshot when attacking and then runs a long completion callback
 * that sets the loading flags, wakes the entities and picks the UI mode. FixedUpdate does nothing
 * until the simulation, world, asset and localization init flags are all set. After that it
 * handles saving, idle checks, troop deployment with replay recording, nav mesh rebuilds and the
 * ticks of the managers. Many steps share state through GlobalVars flags and through
 * m_fixedUpdateCount, which stamps replay commands.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Pathfinding.Serialization.JsonFx;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using TcpClientImplementation;

public partial class Main : MonoBehaviour {
  public void SetCurrentPlayState( GamePlayState state ) {
    m_currentPlayState = state;
  }

  public GamePlayState GetCurrentPlayState() {
    return m_currentPlayState;
  }

  public PlayerModel GetCurrentPlayerModel() {
    // A replay shows the attacker's world, so the HUD and other callers get the attacker model
    // stored in the replay data instead of the local player model.
    if ( m_currentPlayState == GamePlayState.Replay ) {
      return m_replay.data.attackerModel;
    }

    return pm;
  }

  /// <summary>
  /// Reads gold and food from the given model and pushes them to the HUD as a target amount plus a
  /// capacity label.
  /// </summary>
  private void updateHudResourceValues( PlayerModel playerModel ) {
    HudWinController hudWinController = WinMgr.GetInstance().hudWin;

    int cur_gold = playerModel.GetTotalStat( TagEnum.GOLD );
    int cur_max_gold = playerModel.GetTotalMaxStat( TagEnum.GOLD );
    // The shown target is capped at capacity. For example, 12,000 gold with a 10,000 maximum
    // displays as 10,000, while the max label still reads 10,000.
    int gold_clamp = Mathf.Min( cur_gold, cur_max_gold );
    int cur_food = playerModel.GetTotalStat( TagEnum.FOOD );
    int cur_max_food = playerModel.GetTotalMaxStat( TagEnum.FOOD );
    int food_clamp = Mathf.Min( cur_food, cur_max_food );

    hudWinController.SetTargetGold( gold_clamp );
    hudWinController.SetMaxGold( cur_max_gold );
    hudWinController.maxGoldAmount.text = miscMessagesMgr.GetWithLoc( "hud_max" ) + " " + NumericFormatter.ToDelimitedString( cur_max_gold );

    hudWinController.SetTargetFood( food_clamp );
    hudWinController.SetMaxFood( cur_max_food );
    hudWinController.maxFoodAmount.text = miscMessagesMgr.GetWithLoc( "hud_max" ) + " " + NumericFormatter.ToDelimitedString( cur_max_food );
  }

  /// <summary>
  /// Refreshes every HUD label from the given model. The trophy quest stats, however, are always
  /// synced from the local pm and psm.rating, whatever model is passed in.
  /// </summary>
  public void updateHud( PlayerModel playerModel ) {
    WinMgr wm = WinMgr.GetInstance();
    string addButtonMarkup = string.Empty;

    if ( !wm.ShowAddButtons ) {
      addButtonMarkup = string.Empty;
    }

    HudWinController hwc = wm.hudWin;

    // Ship builds show only the crest and the name. Other builds also append the numeric player id
    // in parentheses.
    if ( GlobalVars.isShipBuild ) {
      hwc.usernameLabel.text = string.Format( "{0}{1}", playerModel.GetAllianceCrestIcon(), Util.UnicodeUnEscape( playerModel.id.name ) );
    } else {
      hwc.usernameLabel.text = string.Format( "{2}{0}({1})", Util.UnicodeUnEscape( playerModel.id.name ), playerModel.id.id, playerModel.GetAllianceCrestIcon() );
    }

    string mode = string.Empty;
    string age = Age.GetAgeName( playerModel.GetAge() );
    string nationName = NationConfig.Get( playerModel.GetNation() ).GetDisplayName();

    // A nation prefix is shown only for a nation other than DEFAULT, giving "Nation - Age" or just
    // "Age".
    if ( playerModel.GetNation() != TagEnum.DEFAULT ) {
      mode = mode + nationName + " - ";
    }

    mode = mode + age;
    hwc.nationLabel.text = mode;

    int points = playerModel.GetTotalStat( TagEnum.GEMS );

    int curTrophies = ( int ) psm.rating;
    int curLifetimeTrophies = GetInstance().pm.GetLifetimeQuestStat( TagEnum.trophy_gain );
    // The lifetime trophy_gain stat only grows. Whatever rating exceeds the starting trophies plus
    // what was already recorded gets added. For example, a rating of 500 with 100 starting and 350
    // recorded adds 50. A drop in rating adds nothing.
    int trophyDelta = curTrophies - GlobalVars.PLAYER_STARTING_TROPHIES - curLifetimeTrophies;
    if ( trophyDelta > 0 ) {
      QuestMgr.AddLifetimeStat( TagEnum.trophy_gain, trophyDelta );
    }
    
    int curTqTrophies = GetInstance().pm.GetLifetimeQuestStat( TagEnum.tq_trophy_gain );
    // tq_trophy_gain is compared against the raw rating with no starting offset, and it likewise
    // grows only by positive deltas.
    int tqTrophyDelta = curTrophies - curTqTrophies;
    if( tqTrophyDelta > 0 )
    {
      QuestMgr.AddLifetimeStat(TagEnum.tq_trophy_gain, tqTrophyDelta);
    }

    int cur_xp = playerModel.GetXPTowardsNextLevel();

    hwc.buildersAmount.text = citizenManager.GetNumCitizensAvailable().ToString() + "/" + citizenManager.GetTotalCitizens() + addButtonMarkup;
    hwc.xpAmount.text = cur_xp.ToString();
    // The bar fraction is XP earned toward the next level divided by the XP that level needs. For
    // example, 30 of 120 gives 0.25.
    hwc.xpProgressBar.value = ( float ) cur_xp / ( float ) playerModel.GetXPForNextLevel();
    hwc.levelAmount.text = playerModel.GetLevel().ToString();

    // Shows gems minus gemModifier, not the raw stat total.
    hwc.curGemAmount.text = NumericFormatter.ToDelimitedString( points - gemModifier ) + addButtonMarkup;
    hwc.curTrophiesAmount.text = NumericFormatter.ToDelimitedString( curTrophies ) + "[trophy]";

    // League sprites are looked up by id and division, such as League_3_2. Players outside a
    // league get League_Empty.
    if ( LeagueMgr.instance.IsInLeague() ) {
      int curLeagueId = GetInstance().pm.GetLeague().id;
      int curLeagueDivision = GetInstance().pm.GetLeague().division;
      hwc.leagueSprite.SetUISpriteNameUsingXmlId( "League_" + curLeagueId + "_" + curLeagueDivision );
      WinMgr.MakePixelPerfectTimesPercent( hwc.leagueSprite, 1.0f );
    } else {
      hwc.leagueSprite.SetUISpriteNameUsingXmlId( "League_Empty" );
      WinMgr.MakePixelPerfectTimesPercent( hwc.leagueSprite, 1.0f );
    }

    updateHudResourceValues( playerModel );
    hwc.SetShieldEndTime( player.GetPlayerStatusModel().shieldEndTime );
  }

  /// <summary>
  /// Only marks the no-troops-zone mesh as needing a rebuild. FixedUpdate performs the rebuild once
  /// and clears the flag, so many calls within one tick cost a single rebuild.
  /// </summary>
  public static void UpdatePathingGraphs( Bounds bounds ) {
    m_needsMeshRebuild = true;
  }

  /// <summary>
  /// Requests a rebuild over a fixed 60-unit box centred on the origin.
  /// </summary>
  private static void UpdatePathingGraphs() {
    UpdatePathingGraphs( new Bounds( Vector3.zero, Vector3.one * 60 ) );
  }

  /// <summary>
  /// Queues each entity. Nothing joins the simulation until the queue is processed.
  /// </summary>
  public void AddToSimulation( ICollection<EntityController> ecs ) {
    foreach ( EntityController go in ecs ) {
      AddToSimulation( go );
    }
  }

  public void AddToSimulation( List<EntityController> ecs, Action OnComplete ) {
    StartCoroutine( _AddToSimulation( ecs, OnComplete ) );
  }

  /// <summary>
  /// Yields a frame after every 50 queued entities to spread the work out. For example, 120
  /// entities yield after the 50th and the 100th, then OnComplete runs.
  /// </summary>
  private IEnumerator _AddToSimulation( List<EntityController> ecs, Action OnComplete ) {
    int count = 0;
    foreach ( EntityController go in ecs ) {
      count++;
      AddToSimulation( go );
      if ( ( count % 50 ) == 0 ) {
        yield return 0;
      }
    }
    OnComplete();
    yield return 0;
  }

  /// <summary>
  /// Enqueues the entity for later processing. While the world is still populating, a path blocker
  /// also flags the nav mesh for a rebuild.
  /// </summary>
  public void AddToSimulation( EntityController go ) {
    m_entitiesToAddQueue.Enqueue( go );

    if ( !GlobalVars.isWorldFinishedPopulating ) {
      if ( Tag.HasTag( go, TagEnum.path_blocker ) ) {
        UpdatePathingGraphs( go.isobody.GetBounds() );
      }
    }
  }

  /// <summary>
  /// Drains the whole queue within the current frame. FixedUpdate calls this each tick once the
  /// world has finished populating.
  /// </summary>
  public void ProcessAddToSimulationQueueNow() {
    while ( m_entitiesToAddQueue.Count > 0 ) {
      ProcessElementFromEntityQueue();
    }
  }

  /// <summary>
  /// Lets callers see whether an entity with the tag is still waiting to be added, before it
  /// appears in m_entitiesInSimulation.
  /// </summary>
  public bool IsInAddToSimulationQueue( TagEnum tag ) {
    foreach ( EntityController ent in m_entitiesToAddQueue ) {
      if ( ent.HasTag( tag ) ) {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Moves one queued entity into the live simulation by registering it, building it in the world,
  /// activating it and calling its hooks in a fixed order.
  /// </summary>
  private void ProcessElementFromEntityQueue() {
    EntityController go = m_entitiesToAddQueue.Dequeue();

    // During attacks, home defense and replays, a merchant is dequeued and dropped here. It is
    // never registered or activated.
    if ( m_currentPlayState == GamePlayState.Attack_Multi_Player || m_currentPlayState == GamePlayState.Attack_Single_Player || m_currentPlayState == GamePlayState.Home_Defense || IsInReplay() ) {
      if ( Tag.HasTag( go, TagEnum.merchant ) ) {
        return;
      }
    }

    // Indexing by uniqueId overwrites any earlier entity with the same id in the lookup, but both
    // stay in the list.
    m_entitiesByUniqueId[go.uniqueId] = go;
    m_entitiesInSimulation.Add( go );

    // Starting and completing the build back to back places the object in the world in its
    // finished state before it is activated.
    m_world.StartObjectBuilding( go );
    m_world.CompleteObjectBuilding( go );
    go.gameObject.SetActive( true );

    // Registers the citizens of a citizen home only when NumCitizens reports zero.
    if ( go != null && go.IsCitizenHome() && go.NumCitizens() == 0 ) {
      citizenManager.AddCitizens( go.GetCitizens() );
    }

    go.OnAddedToSimulation();

    // Defense mode does not receive the attack-mode init; attack and replay states do.
    if ( m_currentPlayState == GamePlayState.Attack_Multi_Player || m_currentPlayState == GamePlayState.Attack_Single_Player || m_currentPlayState == GamePlayState.Replay ) {
      go.OnAttackModeInit();
    }
  }

  public void ProcessAddToSimulationQueue( Action OnComplete, bool timeslice = true ) {
    StartCoroutine( _ProcessAddToSimulationQueue( OnComplete, timeslice ) );
  }

  /// <summary>
  /// Waits while ForceSyncBundles is set, then gives every queued entity its pre-add hook before
  /// any of them is processed.
  /// </summary>
  public IEnumerator _ProcessAddToSimulationQueue( Action OnComplete, bool timeslice ) {
    while ( ForceSyncBundles ) {
      yield return 0;
    }

    foreach ( EntityController go in m_entitiesToAddQueue ) {
      go.OnPreAddedToSimulation();
    }

    while ( m_entitiesToAddQueue.Count > 0 ) {
      ProcessElementFromEntityQueue();
      if ( timeslice ) {
        // GlobalVars.initCounter is shared with entity deserialization, so yields happen every
        // InitSpeed steps counted across both coroutines, not per call.
        if ( GlobalVars.initCounter++ % GlobalVars.InitSpeed == 0 ) {
          yield return 0;
        }
      }
    }

    OnComplete();
    yield return 0;
  }

  public void RemoveFromSimulation( EntityController go ) {
    RemoveFromSimulation( go, true );
  }

  /// <summary>
  /// Takes an entity out of the simulation. repool returns it to the factory pool, and delete drops
  /// it from the id map and the entity list.
  /// </summary>
  public void RemoveFromSimulation( EntityController go, bool repool, bool delete = true ) {
    // The troop-spreader target is freed even when the entity turns out to be inactive and the
    // method returns early below.
    TroopSpreader.FreeTarget( go );

    // Already been removed, must just be clearing out the navgrids
    if ( !go.gameObject.activeSelf ) {
      return;
    }

    // The building is removed from the world only when the object is active in the hierarchy. An
    // active object under an inactive parent skips this step but still gets its hooks.
    if ( go.gameObject.activeInHierarchy && go.gameObject.activeSelf ) {
      m_world.RemoveObjectBuilding( go );
    }

    go.OnRemovedFromSimulation();

    if ( delete ) {
      m_entitiesByUniqueId.Remove( go.uniqueId );
      m_entitiesInSimulation.Remove( go );
    }

    if ( repool ) {
      GameObjectFactory.AddToEntityPool( go.entityId, go );
    }

    // Every removal refreshes the HUD from the local player model, so counts such as builders stay
    // current.
    updateHud( Main.GetInstance().pm );
  }

  public static Main GetInstance() {
    return m_instance;
  }

  bool dirty {
    get { return m_dirty; }
    set { m_dirty = value; }
  }

  /// <summary>
  /// Camera input and keyboard commands run in LateUpdate, after all Update calls of the frame.
  /// </summary>
  private void LateUpdate() {
    if ( m_cameraInputHandler != null ) {
      m_cameraInputHandler.LateUpdate( Time.deltaTime );
    }

    if ( m_inputArbitrator != null ) {
      m_inputArbitrator.ExecuteKeyboardCommand();
    }
  }

  /// <summary>
  /// Enabled by a global flag and skipped during FTUE. When a low-memory warning arrived within
  /// GlobalVars.timeSinceLowMemMemoryCorrection seconds of unwarped time, it logs and quits the
  /// application.
  /// </summary>
  void MemoryCorrectionCheck() {

    if ( GlobalVars.allowMemoryCorrection && GetInstance().pm != null && !GetInstance().pm.IsInFTUE() ) {
      float timeSinceLowMemory = ( float ) ( getUnwarpedTime() - GlobalVars.lastLowMemWarningTime );
      if ( timeSinceLowMemory < GlobalVars.timeSinceLowMemMemoryCorrection ) {
        DBG.Log( "memory_correction", DBG.LogSeverity.WARN );
        Application.Quit();
        bool[] test = new bool[1];
        test[2] = true;
      }
    }
  }

  public bool IsInAttackState() {
    return m_currentPlayState == GamePlayState.Attack_Multi_Player || m_currentPlayState == GamePlayState.Attack_Single_Player;
  }

  /// <summary>
  /// Rebuilds the simulation for worldPM's world. OnComplete runs only after the queue has been
  /// drained and the UI prepared. The method returns without calling OnComplete when an app update
  /// is required or the player is under attack.
  /// </summary>
  public void InitializeNewWorld( PlayerModel worldPM, ICollection<EntityController> worldObjects, Action OnComplete ) {

    // Don't force memory correction, if we ask for app update
    if ( GlobalVars.isInRequiresAppUpdate || GlobalVars.isUnderAttack ) {
      return;
    }

    if ( GlobalVars.allowInitNewWorldMemoryCorrection ) {
      MemoryCorrectionCheck();
    }

    GlobalVars.isInWorldInitialization = true;

    // Non-persistent stats and nation bonuses are reset on the defender model in battle and
    // replay, and on the local player otherwise. This is done before the world objects are queued.
    if ( IsInAttackState() || IsInReplay() ) {
      battleMgr.GetDefenderModel().ResetNonPersistentStats();
      battleMgr.GetDefenderModel().LoadNonPersistentNationBonuses();
    } else {
      pm.ResetNonPersistentStats();
      pm.LoadNonPersistentNationBonuses();
    }

    // Adopts the world owner's time-warp offset for simulation time.
    timeOffset = worldPM.GetTimeWarpTime();

    noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().Hide();
    PriorityTree.StaticInit();

    PathingHelper.ClearPathingQueues();

    Debug.Log( "Initialize new world: " + worldPM.id.id );

    Util.StopWatchLog( "InitializeNewWorld", 0 );

    // Entities still queued from an earlier load are returned to the pool rather than added to the
    // new world.
    if ( m_entitiesToAddQueue.Count > 0 ) {
      int numLeftOverElements = m_entitiesToAddQueue.Count;
      for ( int index = 0; index < numLeftOverElements; ++index ) {
        EntityController leftOver = m_entitiesToAddQueue.Dequeue();
        GameObjectFactory.AddToEntityPool( leftOver.entityId, leftOver );
      }

      m_entitiesToAddQueue.Clear();
    }

    FlushPersistenceQueues();

    Time.timeScale = 1.0f;

    // The world and citizens are reset before the camera lookup, so the town-hall query runs
    // against the freshly reset world.
    GetInstance().ResetWorld();
    GetInstance().citizenManager.Reset();

    if ( RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.CurrentStep() != null && !RailsMgr.Instance.CurrentStep().HasTags( TagEnum.camera_position ) ) {
      List<EntityController> townhalls = GetInstance().tagQuery.Get( TagEnum.town_hall );
      if ( townhalls.Count > 0 ) {
        Util.LookAt( townhalls[0] );
        CameraHelper.OrthographicSize = GlobalVars.CAMERA_DEFAULT_ZOOM;
      } else {
        Camera.main.transform.position = Vector3.zero;
      }
    }

    // Cleared before queueing, so AddToSimulation flags path blockers for a nav rebuild and
    // FixedUpdate stays idle until the completion callback sets it again.
    GlobalVars.isWorldFinishedPopulating = false;

    AddToSimulation( worldObjects );

    if ( tk2DSpriteAnimMgr != null ) {
      tk2DSpriteAnimMgr.InvalidateCache();
    }

    // Replay commands are stamped with this counter, so it restarts at zero for each new world.
    // That keeps the recorded tick indexes aligned with the replay's own Tick.
    m_fixedUpdateCount = 0;

    if ( IsInAttackState() ) {
      // Create replay
      m_replay = new Replay();

      m_replay.attacker = player.GetPlayerStatusModel().playerId;
      m_replay.defender = m_currentBattleConfig.playerId;

      // The snapshot captures the initial objects, both player models and the random seed before
      // any entity is processed. Replay playback can then rebuild the same starting state.
      m_replay.data.SetInitialWorldObjects( worldObjects );
      m_replay.data.SetAttackerModelSnapshot( GetInstance().pm.GetReplaySaveData() );
      m_replay.data.SetDefenderModelSnapshot( worldPM.GetSaveData() );
      m_replay.data.SetStartingRandomSeed( m_currentBattleConfig.startingRandomSeed );

      m_replay.timeCreated = getTime();
      m_replay.CreateUniqueId();
    }

    // Drains the queue with time-slicing. Everything below runs once, after the last entity has
    // been added.
    ProcessAddToSimulationQueue( () => {
      GlobalVars.inStartPlayerAttack = false;
      GlobalVars.isWorldFinishedPopulating = true;
      GlobalVars.inFindingNextMatch = false;
      GlobalVars.isLoadingPlayer = false;
      GlobalVars.isInSoftReset = false;

      if ( GetInstance().IsAtPeacefulHome() && GetExtraMapDataController() == null ) {
        Debug.Log( "Init map data controller" );
        InitExtraMapDataController();
      }

      // Every entity gets its wakeup before any entity regenerates health, so regeneration sees a
      // fully woken world.
      foreach ( EntityController ec in m_entitiesInSimulation ) {
        ec.OnNewWorldWakeup();
      }

      foreach ( EntityController ec in m_entitiesInSimulation ) {
        ec.RegenerateHealth();
      }

      GlobalVars.returningFromBattle = false;

      Time.fixedDeltaTime = FIXED_UPDATE_TIME;
      UpdatePathingGraphs();

      IOUtil.WriteIntValueToLocalProfile( "age", GetInstance().pm.GetAge() );

      // Battle consumption history is applied only when the loaded world is the local player's
      // own, and it can be skipped once through m_byPassBattleConsumptionHistory.
      if ( GetInstance().pm == worldPM ) {
        if ( m_byPassBattleConsumptionHistory ) {
          m_byPassBattleConsumptionHistory = false;
        } else {
          worldPM.ProcessBattleConsumptionHistory();
        }
      }

      // A new player's blobs are inserted on the server and the world is saved once, then
      // newPlayer is cleared so this happens only on the first load.
      if ( newPlayer && IsLoggedIn() ) {
        newPlayer = false;
        m_server.InsertPlayerBlobs( player.id, () => { } );
        SaveWorld();
      }

      // Building counts are checked only at peaceful home past age 1. Repair happens only when a
      // separate flag allows it and the check fails.
      if ( GlobalVars.validate_building_counts && GetInstance().IsAtPeacefulHome() && GetInstance().pm.GetAge() > 1 ) {
        var expected_counts = new Dictionary<TagEnum, int>();
        bool is_valid = Util.ValidateBuildingCounts( out expected_counts );
        if ( GlobalVars.repair_building_counts && !is_valid ) {
          Util.RepairBuildingCounts( expected_counts );
        }
      }

      // Exactly one UI mode is prepared. The order of checks decides the mode, with plain home
      // play as the fallback.
      if ( GetInstance().IsInMultiplayerPlayerAttack() ) {
        WinMgr.GetInstance().PrepareUIForPVPAttack();
      } else if ( GetInstance().IsInSinglePlayerAttack() ) {
        WinMgr.GetInstance().PrepareUIForCTWAttack();
      } else if ( GetInstance().IsInReplay() ) {
        WinMgr.GetInstance().PrepareUIForReplay( m_currentBattleConfig );
      } else if ( GetInstance().IsVisiting() ) {
        WinMgr.GetInstance().PrepareUIForVisiting();
      } else {
        WinMgr.GetInstance().PrepareUIForDefaultPlay();
      }

      // The loading screen is dismissed only when assets are loaded and no bundle sync is forced.
      // Otherwise it stays up.
      if ( initAssetsComplete && !ForceSyncBundles ) {
        if ( GetInstance().IsInRealMultiplayerPlayerAttack() || GetInstance().IsInReplay() ) {
          WinMgr.GetInstance().SetLoadingWinActive( false );
          WinMgr.GetInstance().loadinGlobeWin.EnterWorld( () => { } );
        } else if ( GetInstance().IsInSinglePlayerAttack() ) {
          // This is a hack, but we get glitches if the zoom-in is too fast
          Util.WaitSeconds( 1.5f, () => {
            Util.DoEnterWorldZoomIn( () => { } );
            WinMgr.GetInstance().SetLoadingWinActive( false );
          } );
        } else {
          // This is a hack, but we get glitches if the zoom-in is too fast
          Util.WaitSeconds( 1.0f, () => {
            // The HiddenPanel state picks between a delayed zoom-in and the globe enter animation.
            // The ProgPanel is hidden during that animation and restored afterward.
            bool isInit = ( WinMgr.GetInstance().loadingWin.transform.Find( "HiddenPanel" ) ).gameObject.activeInHierarchy;
            if ( isInit ) {
              Util.WaitSeconds( 1.5f, () => {
                Util.DoEnterWorldZoomIn( () => { } );
                WinMgr.GetInstance().SetLoadingWinActive( false );
                WinMgr.GetInstance().SetLoadingGlobeWinActive( false );
                DisplayGameReviewRatingPrompt();
              } );
            } else {
              ( WinMgr.GetInstance().loadingWin.transform.Find( "ProgPanel" ) ).gameObject.SetActive( false );
              WinMgr.GetInstance().loadinGlobeWin.OnAppEnterAnimation( () => {
                WinMgr.GetInstance().SetLoadingWinActive( false );
                ( WinMgr.GetInstance().loadingWin.transform.Find( "ProgPanel" ) ).gameObject.SetActive( true );
                DisplayGameReviewRatingPrompt();
              } );
            }
          } );
        }
      }
      // Pending purchases are processed only in plain home play, not during attacks, visits or
      // replays.
      if ( GetInstance().m_currentPlayState == GamePlayState.Plain ) {
        m_purchaseMgr.ProcessPendingPayments();
      }

      Util.StopWatchLog( "InitializeNewWorld", 1 );

      OnComplete();

      FinishTrackingLoadTime();

      // Marks load step 4 as passed when a load-step analytics event is in progress.
      if ( Analytics.IsInProgress<LoadStepEvent>() ) {
        Analytics.GetEvent<LoadStepEvent>().PassStep( 4 );
      }

      if ( GlobalVars.recover_broken_ftue ) {
        DetectAndRecoverBrokenFTUE();
      }

      GetInstance().pm.GetPID().GeneratePlayerInfo();

      // This will cause the replay to double-up existing buildings
      if ( !IsInReplay() ) {
        GetInstance().SavePlayerModel();
      }
      // Cleared last, after OnComplete and the save, so the whole callback runs with the
      // initialization flag still set.
      GlobalVars.isInWorldInitialization = false;
    }, true );
  }

  /// <summary>
  /// Restarts the login_reset rail for a player at home who has no houses, no active rail and no
  /// initial FTUE completion recorded.
  /// </summary>
  void DetectAndRecoverBrokenFTUE() {
    if ( pm != null && IsAtPeacefulHome() && pm.GetTotalStat( TagEnum.STAT_FTUE_INITIAL_FINISHED ) == 0 &&
         RailsMgr.Instance.RailId == null && tagQuery.Get( TagEnum.house ).Count == 0 ) {
      RailsMgr.Instance.Go( "login_reset", true );
      DBG.Log( "Loaded a player with zero houses and no rails!", DBG.LogSeverity.ERROR );
    }
  }

  /// <summary>
  /// Each return from a multiplayer victory consumes one counter. The prompt is shown at most once,
  /// only after at least two lifetime multiplayer victories, and it is skipped on low-CPU devices.
  /// </summary>
  void DisplayGameReviewRatingPrompt() {
    if ( ScalabilityMgr.IsLowCPU() ) {
      return;
    }
    if ( GetInstance().IsAtPeacefulHome() && GetInstance().pm.GetTotalStat( TagEnum.return_from_multiplayer_victory ) > 0 ) {
      GetInstance().pm.SubtractNonPersistent( TagEnum.return_from_multiplayer_victory, 1 );
      if ( GetInstance().pm.GetTotalStat( TagEnum.STAT_GAME_RATING_PROMPT ) < 1 && GetInstance().pm.GetLifetimeQuestStat( TagEnum.multiplayer_victory ) >= 2 ) {
        GetInstance().pm.SimAdd( TagEnum.STAT_GAME_RATING_PROMPT, 1 );
        GetInstance().SavePlayerModel();
        GameReviewRatingMgr.instance.ShowGameReviewRatingPrompt();
      }
    }
  }

  /// <summary>
  /// Starts a load timer. With useSequence the sequence number counts up from 1, as in -1, 1, 2;
  /// without it the number resets to -1.
  /// </summary>
  public void StartTrackingLoadTime( string eventType, bool isPvpBattle, bool useSequence = false ) {
    currentLoadTimeStat = eventType;
    currentLoadTimeStart = GetUnwarpedTimeMilliseconds();
    trackingPvpLoadTime = isPvpBattle;
    if ( useSequence ) {
      currentLoadSequence = currentLoadSequence < 0 ? 1 : currentLoadSequence + 1;
    } else {
      currentLoadSequence = -1;
    }
  }

  /// <summary>
  /// Ends the timer started by StartTrackingLoadTime and does nothing when none is running. Only
  /// PVP loads send an analytics event, with the attackee id, or -1 when no defender model exists.
  /// </summary>
  public void FinishTrackingLoadTime() {
    if ( currentLoadTimeStat == null ) {
      return;
    }

    int timeSpentMilliseconds = ( int ) ( GetUnwarpedTimeMilliseconds() - currentLoadTimeStart );
    if ( trackingPvpLoadTime ) {
      int attackee = battleMgr != null && battleMgr.GetDefenderModel() != null ? battleMgr.GetDefenderModel().GetPlayerID().id : -1;
      Analytics.Platform.BattleLoadEvent( currentLoadTimeStat, timeSpentMilliseconds.ToString(), attackee.ToString(), currentLoadSequence );
    }
    currentLoadTimeStat = null;
    trackingPvpLoadTime = false;
  }

  /// <summary>
  /// Resets the cached status query for the player before inserting blobs, and calls back when the
  /// server insert completes.
  /// </summary>
  private void InsertNewPlayerState( Action callback ) {
    PlayerStatusQuery.Reset( player.id );
    m_server.InsertPlayerBlobs( player.id, () => { callback(); } );
  }

  /// <summary>
  /// Only marks state dirty. FixedUpdate performs the actual save.
  /// </summary>
  public void SaveEverything() {
    dirty = true;
  }

  /// <summary>
  /// Bounds collected here are applied in FixedUpdate after that tick's mesh rebuild check, so the
  /// rebuild they request happens on the following tick.
  /// </summary>
  public void RequestDelayedNavGridUpdate( Bounds bounds ) {
    m_delayedNavGridUpdates.Add( bounds );
  }

  void DoDelayedGridUpdates() {
    foreach ( Bounds bounds in m_delayedNavGridUpdates ) {
      Main.UpdatePathingGraphs( bounds );
    }
    m_delayedNavGridUpdates.Clear();
  }

  /// <summary>
  /// Records the command at the current fixed-update tick so replay playback can issue it on the
  /// same tick.
  /// </summary>
  public void AddReplayCommand( IReplayCommand cmd ) {
    m_replay.data.AddCommand( cmd, m_fixedUpdateCount );
  }

  void RefreshAllDisplays() {
    foreach ( EntityController ent in m_entitiesInSimulation ) {
      ent.UpdateDisplay();
    }
  }

  /// <summary>
  /// True only when simulation init is complete and the world has finished populating.
  /// </summary>
  public bool IsSimulationRunning() {
    bool b = true;
    return ( initSimulationComplete && GlobalVars.isWorldFinishedPopulating == b );
  }

  /// <summary>
  /// Rewards are granted on the next FixedUpdate that gets past its init checks, not immediately.
  /// </summary>
  public void SchedulePlayerLevelUpRewards() {
    m_scheduledPlayerLevelUpRewards = true;
  }

  public bool IsTimeCheating() {
    return TimeCheatProtection && timeCheatingDetected;
  }

  /// <summary>
  /// The main simulation tick. Bundle sync and blackout removal run before the init checks, and
  /// everything else waits until simulation, world, assets and localization are all ready.
  /// </summary>
  private void FixedUpdate() {
    if ( blackout.activeSelf ) {
      DisableBlackout();
    }
  
    BundleSyncTick();

    if ( !initSimulationComplete ||
         !GlobalVars.isWorldFinishedPopulating ||
         !initAssetsComplete ||
         !initLocComplete ) {
      return;
    }

    if ( IsAtPeacefulHome() && m_onHarvestSaveObjects.Count > 0 ) {
      // At peaceful home, a countdown in fixed-delta steps delays harvest saves until it reaches
      // zero.
      m_lastHarvestTime -= Time.fixedDeltaTime;
      if ( m_lastHarvestTime <= 0 ) {
        ProcessOnHarvestSave();
      }
    }

    if ( m_needsNationDisplayRefresh ) {
      m_needsNationDisplayRefresh = false;
      RefreshAllDisplays();
    }

    if ( m_scheduledPlayerLevelUpRewards ) {
      m_scheduledPlayerLevelUpRewards = false;
      pm.DoPlayerLevelUpRewards();
    }

    if ( m_hasQueuedSpellCast ) {
      m_hasQueuedSpellCast = false;
      InternalCastQueuedSpellNow( this.m_queuedSpellToCast );
    }

    // The captcha check is skipped during FTUE, on rails, while a single-player battle is raging,
    // during a real multiplayer attack that is not completing, and while the loading window is up.
    if ( !GlobalVars.isPossiblyAFK && !GlobalVars.isWakingUp && !GetInstance().pm.IsInFTUE() && !RailsMgr.Instance.IsEnabled() ) {
      bool afkShouldNotTimeout = false;
      if ( IsInSinglePlayerAttack() && battleMgr.IsBattleRaging() ) {
        afkShouldNotTimeout = true;
      }
      if ( IsInRealMultiplayerPlayerAttack() && !GlobalVars.isInBattleCompletion ) {
        afkShouldNotTimeout = true;
      }
      if ( WinMgr.GetInstance().IsLoadingWinActive() ) {
        afkShouldNotTimeout = true;
      }

      if ( !afkShouldNotTimeout && ( ( GetUnwarpedTimeMilliseconds() - GlobalVars.firstConnectedLoginTime ) / 1000.0 > GlobalVars.CAPTCHA_TIMEOUT_SECONDS ) ) {
        GlobalVars.isPossiblyAFK = true;
        bool afkDialogSucceeded = false;
        bool everythingStopped = false;

        // Unity's integer Random.Range excludes the maximum. With a length of 4 the code is a
        // number from 1000 to 9998, so it always has exactly that many digits.
        int captchaInt = UnityEngine.Random.Range( ( int ) Mathf.Pow( 10, GlobalVars.CAPTCHA_TEXT_LENGTH - 1 ), ( int ) Mathf.Pow( 10, GlobalVars.CAPTCHA_TEXT_LENGTH ) - 1 );
        string captcha = captchaInt.ToString();
        string bodyText = miscMessagesMgr.GetWithLoc( "idle_timeout_title" ) + "\n" + miscMessagesMgr.GetWithLoc( "idle_timeout_check_message" ) + "\n\n" + UIMarkup.captchaColor + captcha + UIMarkup.endMarkup;
        // Display popup
        WinMgr.GetInstance().ShowAFKPopup( bodyText, ( string entry ) => {
          // Whitespace and newlines are stripped before the comparison. A correct entry restarts
          // the AFK timer from now, and if the game was already stopped it performs a soft reset.
          entry = entry.Trim().Replace( "\n", string.Empty );
          if ( entry == captcha ) { // success
            GlobalVars.isPossiblyAFK = false;
            GlobalVars.firstConnectedLoginTime = ( long ) GetUnwarpedTimeMilliseconds();
            WinMgr.GetInstance().HideAfkWin();
            afkDialogSucceeded = true;
            if ( everythingStopped ) {
              SoftReset();
            }
          } else {
            GlobalMessage.Add( UIMarkup.errorColor + miscMessagesMgr.GetWithLoc( "idle_timeout_check_failed" ) + UIMarkup.endMarkup );
          }
        } );

        // When the captcha is not solved within GlobalVars.IDLE_INACTION_SECONDS and the popup is
        // still up, everything is stopped. A later correct answer then triggers the soft reset
        // above.
        Util.WaitSeconds( GlobalVars.IDLE_INACTION_SECONDS, () => {
          if ( !afkDialogSucceeded && WinMgr.GetInstance().IsAFKWinActive() ) {
            everythingStopped = true;
            StopEverything();
          }
        } );
      }
    }

    // Input idleness gets a native alert outside the editor, FTUE and rails. Pressing OK
    // soft-resets the game, and after 14 seconds without a press everything is stopped.
    if ( inputHandler.HasBeenIdle() && !GlobalVars.isPossiblyIdle && !Application.isEditor && !GetInstance().pm.IsInFTUE() && !RailsMgr.Instance.IsEnabled() ) {
      GlobalVars.isPossiblyIdle = true;
      bool idleDialogOkPressed = false;

      NativeAlertManager.Instance.ShowNativeAlertWithMsgAndBtn( miscMessagesMgr.GetWithLoc( "idle_timeout_title" ), miscMessagesMgr.GetWithLoc( "idle_timeout_message" ), miscMessagesMgr.GetWithLoc( "idle_timeout_button" ), () => {
        idleDialogOkPressed = true;
        if ( !GlobalVars.isShipBuild ) {
          DBG.Log( "Idle force quit", DBG.LogSeverity.WARN ); // Debug info to see if our players are AFK
        }
        SoftReset();
      } );

      // Start counting down to force quit while we're waiting for the user 
      // to notice this alert and click OK.

      Util.WaitSeconds( 14f, () => {
        if ( !idleDialogOkPressed ) {
          StopEverything();
        }
      } );
    }

    DBG.FixedUpdate();

    aoeManager.Tick();
    healthBarMgr.FixedUpdate();
    QuestMgr.instance.Update();
    ParticleEffectsMgr.instance.FixedUpdate();


    // Saving takes two ticks: the first tick with dirty set only raises m_saveObjectsFlag, and the
    // next one saves the player state and the world and then clears both flags.
    if ( dirty ) {
      if ( m_saveObjectsFlag ) {
        m_saveObjectsFlag = false;
        SavePlayerState();
        SaveWorld();
        dirty = false;
      } else {
        m_saveObjectsFlag = true;
      }
    }

    inputHandler.Tick();

    // During replay playback, recorded commands are issued for the current tick and lastInputTime
    // is refreshed.
    if ( m_currentPlayState == GamePlayState.Replay && !GlobalVars.isInReplayInitialization && !GlobalVars.isInBattleCompletion ) {
      m_replay.Tick( m_fixedUpdateCount );

      if ( GlobalVars.isInReplayTestMode ) {
        replayTester.Tick();
      }
      GlobalVars.lastInputTime = Main.GetLocalTime();
    } else if ( !IsAtPeacefulHome() ) {
      if ( GlobalVars.isInReplayTestMode && GlobalVars.isWorldFinishedPopulating && !GlobalVars.isInBattleCompletion && !GlobalVars.isInReplayInitialization ) {
        replayTester.Tick();
      }
      // Queued troop requests are applied away from peaceful home. Each one is recorded as a
      // replay command at this tick before its troop is created.
      foreach ( TroopRequest tr in m_troopRequests ) {
        if ( m_replay != null ) {
          var troopReq = new TroopRequestReplayCommand();
          troopReq.troopModel = tr.model;
          troopReq.position = tr.position;
          m_replay.data.AddCommand( troopReq, m_fixedUpdateCount );
        }

        noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().Hide();

        EntityController troop = GameObjectFactory.CreateEntityByConfig( tr.model.troopType, pm );
        troop.OverrideNation( tr.model.nation );
        troop.SetLevel( tr.model.level );
        troop.SetAttackMode( true );
        troop.ForcePosition( tr.position );
        // The troop faces away from the origin, opposite to its spawn position.
        troop.isobody.direction = -tr.position;
        troop.ChangeDisplayState( TagEnum.idle, TagEnum.n );
        troop.display.DoWarpInTween();
        troop.GetTagComponent().AddTag( TagEnum.player_troop );

        // Donated troops, summoned troops, generals and mercenaries cannot survive the battle.
        // Only other deployed troops may.
        bool canSurvive = !tr.isDonated && tr.summoningEntity == TagEnum.NULL && !troop.IsGeneral() && !troop.IsMercenary();
        troop.SetCanSurvive( canSurvive );

        RailsMgr.Instance.OnSummonTroops( troop.entityId, 1 );
        battleMgr.OnTroopDeployed( troop, tr.isDonated, tr.summoningEntity );
        // Queued here and, since the world is populated, added later in this same tick by
        // ProcessAddToSimulationQueueNow.
        AddToSimulation( troop );
      }

      m_troopRequests.Clear();
    }

    // Incremented after troop requests are recorded, so commands made in this tick carry the
    // pre-increment index.
    ++m_fixedUpdateCount;



    // Applies the nav rebuilds flagged by AddToSimulation and UpdatePathingGraphs since the last
    // tick.
    if ( m_needsMeshRebuild ) {
      noTroopsZoneManager.GetComponent<NoTroopsZoneManager>().RebuildMesh();
      m_needsMeshRebuild = false;
    }

    battleMgr.FixedUpdate();

    if ( m_currentSequence != null ) {
      m_currentSequence.Update();
    }

    if ( GlobalVars.isWorldFinishedPopulating ) {
      ProcessAddToSimulationQueueNow();
    }

    if ( m_delayedNavGridUpdates.Count > 0 ) {
      DoDelayedGridUpdates();
    }

    TollMgr.instance.FixedUpdate();
    SpecialDealMgr.instance.FixedUpdate();
    LeagueMgr.instance.FixedUpdate();
    campaignMgr.GetCTWEventMgr().FixedUpdate();
    TextureUnloadManager.getInstance().FixedUpdate();

    // Asserts that no deferred player-state save is still pending at the end of the tick.
    DBG.Assert( !m_doDeferSavePlayerState, string.Empty );
  }

  public void StopSequence() {
    m_currentSequence = null;
  }

  private void ShowTerminal() {
    if ( Util.IsReallyMobileDevice() ) {
      GetInstance().inputHandler.ShowKeyboard();
    } else {
      GetInstance().terminalHelper.OpenTerminal();
    }
  }

  public void DeserializeEntityJSONObjects( PlayerModel pm, object[] entityArray, Action< List< EntityController > > OnComplete ) {
    StartCoroutine( _DeserializeEntityJSONObjects( pm, entityArray, OnComplete ) );
  }

  /// <summary>
  /// Builds entities from JSON dictionaries through the factory. An entity that fails is logged and
  /// skipped, so OnComplete receives only the successful ones, or an empty list when the array is
  /// empty.
  /// </summary>
  public IEnumerator _DeserializeEntityJSONObjects( PlayerModel pm, object[] entityArray, Action< List< EntityController > > OnComplete ) {
    List< EntityController > gameObjects = new List< EntityController >();
    if ( entityArray.Length == 0 ) {
      OnComplete( gameObjects );
      yield return 0;
    } else {
      foreach ( Dictionary<string, object> jsonEntityData in entityArray as Dictionary<string, object>[] ) {
        try {
          EntityController go = GameObjectFactory.CreateEntityByConfig( Tag.GetTagFromString( ( string ) jsonEntityData[ "entityId" ] ), pm, jsonEntityData );
          gameObjects.Add( go );
        } catch ( Exception e ) {
          DBG.Log( "Unable to deserialized object " + ( string ) jsonEntityData[ "entityId" ] + " : " + e.ToString(), DBG.LogSeverity.ERROR );
        }
        // Shares GlobalVars.initCounter with queue processing, yielding every InitSpeed entities.
        if ( GlobalVars.initCounter++ % GlobalVars.InitSpeed == 0 ) {
          yield return 0;
        }
      }
      OnComplete( gameObjects );
      yield return 0;
    }
  }

  public void DisablePersistence() {
    m_isPlayerLoaded = false;
  }

  /// <summary>
  /// Resume logic flagged elsewhere runs here in Update, once per flag set, on the main thread.
  /// </summary>
  void Update() {
    ScalabilityMgr.Update();
    m_server.Update();
    if ( m_triggerApplicationResumeLogic ) {
      m_triggerApplicationResumeLogic = false;
      this.OnApplicationResume();
    }
  }
}
