/*
 * Handles the game controller's persistence, timekeeping and battle flow: it writes entities and
 * player data to the server, builds a BattleConfig for each kind of battle or visit, and brings
 * the player back home afterwards. Entity saves pass through a ShouldPersist gate, and may be
 * queued in m_updateEntityQueue instead of being written right away; FlushPersistenceQueues is
 * called before a battle starts and again on the way home. Game time comes from the server time at
 * login plus local elapsed time, shifted by an offset and, during a replay, by the replay start
 * time. Going home resets the world, restores the home objects, and then updates quest and battle
 * statistics and saves the player state.
 */
using UnityEngine;
using System.Collections;
using JsonFx.Json;
using System.Collections.Generic;
using System;
using WelvoBex;

public partial class Main : MonoBehaviour
{
    /// <summary>
    /// Some phones do frag program in low fill rate which means it's ok if this fails.
    /// </summary>
    void AdjustForLowFillRate()
    {
        // Stays false unless the terrain, its first material and the expected material name are
        // all found, so any missing piece leads to the warning below.
        bool sucess = false;
        // use replacement assets for low fill rate
        GameObject terrain = GameObject.Find("Terrain_Foreground");

        if (terrain)
        {
            MeshRenderer mr = terrain.GetComponent<MeshRenderer>();
            if (mr && mr.materials.Length >= 1)
            {
                // Reading renderer.materials gives per-renderer material instances, which is why
                // the name compared below carries Unity's " (Instance)" suffix.
                Material m = mr.materials[0];

                if (m.name == "Grass_Background (Instance)")
                {
                    // Only the render queue changes, which alters the draw order of the grass
                    // material; the material itself is not replaced.
                    m.renderQueue = GlobalVars.RENDERQUEUE_LOW_FILL_GRASS_BACKGROUND;
                    sucess = true;
                }
            }
        }

        if (!sucess)
        {
            DBG.Log("AdjustForLowFillRate: Failed to optimize grass due to content change to Terrain_Foreground", DBG.LogSeverity.WARN);
        }
    }

    void AdjustForLowMemory()
    {
    }

    private void ForceQuitApplication()
    {
        // On other platforms this does nothing, so the application is never closed from here in
        // the editor or on desktop.
        if (Util.IsReallyMobileDevice())
        {
            CloseApplication();
        }
    }

    public string GetDataVersion(bool minorVersionOnly = false)
    {
        string retstr;
        // The major part comes from buildVersion and the minor part from dataVersion; for example,
        // a major of 3 and a minor of 12 give "3.12", or "12" when only the minor version is asked
        // for.
        if (minorVersionOnly)
            retstr = dataVersion.VersionMinor.ToString();
        else
            retstr = buildVersion.VersionMajor.ToString() + "." + dataVersion.VersionMinor.ToString();

        return retstr;
    }

    void InitDebug()
    {
        // The memory manager and the debug system are initialised before any log settings are
        // added, and the callback is registered so that CoreClose can unregister it later.
        MemoryMgr.StaticInit();
        DBG.StaticInit();
        DBG.RegisterCallback();
        DBG.DebugLogSettings mainSettings;
        mainSettings.ShouldLogToFile = true;
        mainSettings.ShouldLogToOutput = true;
        mainSettings.ShouldLogToServer = false;

        DBG.DebugLogSettings temporarySettings;
        temporarySettings.ShouldLogToFile = true;
        temporarySettings.ShouldLogToOutput = true;
        temporarySettings.ShouldLogToServer = false;

        DBG.DebugLogSettings systemSettings;
        systemSettings.ShouldLogToFile = true;
        systemSettings.ShouldLogToOutput = true;
        systemSettings.ShouldLogToServer = false;


        // Each of these five categories gets the same three settings structs, which log to file
        // and to output but not to the server.
        DBG.AddLogSetting(DBG.Category.Main, mainSettings, temporarySettings, systemSettings);
        DBG.AddLogSetting(DBG.Category.Temp, mainSettings, temporarySettings, systemSettings);
        DBG.AddLogSetting(DBG.Category.System, mainSettings, temporarySettings, systemSettings);
        DBG.AddLogSetting(DBG.Category.Localization, mainSettings, temporarySettings, systemSettings);
        DBG.AddLogSetting(DBG.Category.Omniata, mainSettings, temporarySettings, systemSettings);

        // The local profile has to exist before the preference reads below; each read falls back
        // to its default ("NORMAL" or false) when the key is absent.
        IOUtil.CreateOrLoadLocalProfile("default");

        string showInfoLogsPref = IOUtil.ReadValueFromLocalProfileRoot("showInfoLogsPref", "NORMAL");
        string showWarningLogsPref = IOUtil.ReadValueFromLocalProfileRoot("showWarningLogsPref", "NORMAL");
        string showErrorLogsPref = IOUtil.ReadValueFromLocalProfileRoot("showErrorLogsPref", "NORMAL");

        DBG.SetShowInfo(showInfoLogsPref);
        DBG.SetShowWarn(showWarningLogsPref);
        DBG.SetShowError(showErrorLogsPref);
        GlobalVars.shouldAlwaysShowDebugInterrupt = IOUtil.ReadBoolFromLocalProfileRoot("alwaysShowDebugInterrupt", false);

        // The file logger is attached last, after the file-logging flags and severity filters have
        // been set.
        DBG.SetFileLogger(IOUtil.WriteToLogFile);
    }

    public void SetReplayStartTime(double time)
    {
        // Stores how far the unwarped clock is ahead of the requested replay time, so getTime can
        // subtract it. For example, calling this at unwarped time 500 with time 100 stores 400,
        // and ten seconds later getTime returns 510 - 400 = 110 (with a zero offset).
        m_timeSinceReplay = getUnwarpedTime() - time;
    }

    public void CoreClose()
    {
        // Undoes InitDebug: the local profile is closed and the debug callback is unregistered.
        DBG.Log("CoreClose", DBG.LogSeverity.INFO);
        IOUtil.CloseLocalProfile();
        DBG.UnRegisterCallback();
    }

    public static double getUnwarpedTime()
    {
        // Converts the millisecond clock to seconds; the result keeps its fractional part because
        // the division is done on a double.
        return GetUnwarpedTimeMilliseconds() / 1000;
    }

    public static double GetUnwarpedTimeMilliseconds()
    {
        // TimeLock keeps serverTimeAtLogin and localTimeAtLogin consistent with each other while
        // they are read.
        lock (TimeLock)
        {
            // A value of -1 means no server time has been recorded yet, so the plain local clock
            // is used instead.
            if (serverTimeAtLogin == -1)
            {
                return GetLocalTimeMiliseconds();
            }
            else
            {
                // Server time advances by the local time elapsed since login. For example, a
                // server time of 1,000,000 ms at login, a local time of 400,000 ms at login and a
                // local time of 405,000 ms now give 1,005,000 ms.
                double localDelta = GetLocalTimeMiliseconds() - localTimeAtLogin;

                return serverTimeAtLogin + localDelta;
            }
        }
    }

    public static double getTime()
    {
        double offset = timeOffset;

        // Ship builds ignore timeOffset, so the offset only shifts time in other builds.
        if (GlobalVars.isShipBuild)
            offset = 0;

        // During a replay, time is measured relative to the start point set by SetReplayStartTime.
        if (GetInstance().IsInReplay())
            return getUnwarpedTime() + offset - m_timeSinceReplay;
        else
            return getUnwarpedTime() + offset;
    }

    public static double GetLocalTimeMiliseconds()
    {
        // Milliseconds since epochStart in UTC, so local time-zone changes do not move this clock.
        System.TimeSpan timespan = (DateTime.UtcNow - epochStart);
        return timespan.TotalMilliseconds;
    }

    public static double GetLocalTime()
    {
        return GetLocalTimeMiliseconds() / 1000;
    }

    public void InsertEntity(EntityController go)
    {
        // When persistence is off, nothing is inserted and the defender check below is skipped as
        // well.
        if (!ShouldPersist())
            return;
        if (Tag.HasTag(go, TagEnum.defender))
            throw new System.Exception("Tried to save gameObject that has a defender tag!");

        // The entity's current position is marked as persistable before it is sent to the server.
        go.isobody.MarkPositionSafeForPersistence();

        m_server.InsertGameObject(go, () =>
         {
         });
    }
    // Insert a list of gameObject that all belong to the same player
    public void InsertEntitiesOfPlayer(PlayerID id, IEnumerable<EntityController> gos)
    {
        // The whole batch is checked before anything is sent, so a single defender entity aborts
        // the insert of every entity in it.
        if (!ShouldPersist())
            return;
        foreach (EntityController go in gos)
        {
            if (Tag.HasTag(go, TagEnum.defender))
                throw new System.Exception("Tried to save gameObject that has a defender tag!");

            // An id of zero or below is logged as severe, but the entity is still included in the
            // insert.
            if (go.pm.id.id <= 0)
            {
                DBG.Log("PM server id invalid, invalidId=" + go.pm.id.id + " goName=" + go.name + " goUniqueId=" + go.uniqueId + " ", DBG.LogSeverity.SEVERE);
            }
        }

        m_server.InsertGameObjectsOfPlayer(id, gos, () =>
         {
         });
    }

    public bool IsAttackingRealPerson()
    {
        // Returns false during a replay even when the replay's config has isAttackingRealPerson
        // set, and also returns false when no battle config exists.
        if (m_currentBattleConfig != null && !Main.GetInstance().IsInReplay())
            return m_currentBattleConfig.isAttackingRealPerson;
        return false;
    }

    public void UpdateEntity(EntityController go)
    {
        if (!ShouldPersist())
            return;

        if (go.pm.id.id <= 0)
        {
            DBG.Log("PM server id invalid, invalidId=" + go.pm.id.id + " goName=" + go.name + " goUniqueId=" + go.uniqueId + " ", DBG.LogSeverity.SEVERE);
        }

        if (Tag.HasTag(go, TagEnum.defender))
            throw new System.Exception("Tried to save gameObject that has a defender tag!");

        // When ShouldQueuePersist is true, the update waits in m_updateEntityQueue until the
        // queues are flushed instead of going straight to the server.
        if (ShouldQueuePersist())
        {
            QueueEntityUpdate(go);
        }
        else
        {
            m_server.UpdateGameObject(go, () =>
             {
             });
        }
    }
    // Update a list of gameObject that all belong to the same player id
    public void UpdateEntitiesOfPlayer(PlayerID id, IList<EntityController> gos)
    {
        if (!ShouldPersist())
            return;
        foreach (EntityController go in gos)
        {
            if (Tag.HasTag(go, TagEnum.defender))
                throw new System.Exception("Tried to save gameObject that has a defender tag!");
        }

        // The batch version decides whether to queue with its own condition, a multiplayer attack
        // against a real person, rather than ShouldQueuePersist. The play-state check comes first,
        // so the config is only read during a multiplayer attack.
        if (m_currentPlayState == GamePlayState.Attack_Multi_Player && m_currentBattleConfig.isAttackingRealPerson)
        {
            foreach (EntityController go in gos)
            {
                QueueEntityUpdate(go);
            }
        }
        else
        {
            m_server.UpdateGameObjectsOfPlayer(id, gos, () =>
             {
             });

        }
    }

    void QueueEntityUpdate(EntityController go)
    {
        // Entries are only appended here; nothing in this method removes duplicates, so an entity
        // updated twice is queued twice.
        m_updateEntityQueue.Add(go);
    }

    public void DeleteGameObject(EntityController go)
    {
        if (!ShouldPersist())
            return;

        m_server.DeleteGameObject(go, () =>
         {
         });
    }

    public void SavePlayerModel()
    {
        // Only raises m_savePlayerModelFlag instead of writing; the persist check passes true,
        // which the other save paths do not. SavePlayerModelImmediate is the path that writes
        // straight to the server.
        if (ShouldPersist(true))
            m_savePlayerModelFlag = true;
    }

    public void SavePlayerModelImmediate()
    {
        DBG.Log("Persisting player model");
        // Sends the model blob without checking ShouldPersist or the load state, unlike the
        // flag-based SavePlayerModel.
        m_server.UpdatePlayerBlob(player.id, Player.PlayerBlobType.Model, pm.GetSaveData(), () =>
         {
         });
    }

    public void SaveCampaignData()
    {
        if (ShouldPersist(true))
            m_saveCampaignDataFlag = true;
    }

    public void OnHarvestSave(EntityController ec)
    {
        // Each harvested entity is kept until ProcessOnHarvestSave runs, and every harvest resets
        // m_lastHarvestTime to the full cooldown.
        m_onHarvestSaveObjects.Add(ec);
        m_lastHarvestTime = GlobalVars.ON_HARVEST_SAVE_COOLDOWN;
    }

    void ProcessOnHarvestSave()
    {
        // Each collected entity goes through UpdateEntity, so its persist checks, defender check
        // and queueing rule all apply here too.
        foreach (var gem in m_onHarvestSaveObjects)
        {
            UpdateEntity(gem);
        }
        SavePlayerState();
        // The list is cleared only after the player state has been saved, so entities added during
        // earlier harvests are saved once.
        m_onHarvestSaveObjects.Clear();
    }

    public void StartDeferSavePlayerState()
    {
        // Start and End must be called in pairs; the asserts catch a nested start or an end
        // without a start.
        DBG.Assert(!m_doDeferSavePlayerState, string.Empty);
        m_doDeferSavePlayerState = true;
        // The count records how many saves were asked for during the deferral window.
        m_deferSavePlayerStateCount = 0;
    }

    public void EndDeferSavePlayerState()
    {
        DBG.Assert(m_doDeferSavePlayerState, string.Empty);
        m_doDeferSavePlayerState = false;
        // Several saves requested while deferring collapse into a single save here; for example,
        // three deferred requests lead to one SavePlayerState call, and none lead to no call.
        if (m_deferSavePlayerStateCount > 0)
        {
            SavePlayerState();
            m_deferSavePlayerStateCount = 0;
        }
    }

    public void SavePlayerState()
    {
        // The persist, world-ready and reset checks come before the deferral check, so calls
        // rejected by them are not counted as deferred saves.
        if (!ShouldPersist())
            return;
        if (!GlobalVars.isWorldFinishedPopulating)
        {
            DBG.Log("Trying to save player state while world not ready", DBG.LogSeverity.SEVERE);
            return;
        }

        if (GlobalVars.isResetting)
        {
            DBG.Log("Trying to save player state while resetting", DBG.LogSeverity.SEVERE);
            return;
        }

        if (m_doDeferSavePlayerState)
        {
            m_deferSavePlayerStateCount++;
            return;
        }
        // Player state is only written while at home in the Home state, never during battles,
        // replays or visits.
        if (!IsAtPeacefulHome())
        {
            DBG.Log("Trying to save playerstate while not at home");
            return;
        }
        if (!pm.HasBeenLoaded())
        {
            DBG.Log("Trying to save playerstate while not loaded");
            return;
        }
        // The player's name is recorded locally as the starting map before the server writes
        // begin.
        IOUtil.WriteValueToLocalProfile("starting_map", pm.id.name);

        //save blobs
        m_server.UpdatePlayerBlobs(player.id, () =>
         {
         });

        //save the world
        List<EntityController> listStorage = new List<EntityController>();
        // Only storage and troop-camp entities are saved here, not the whole world; SaveWorld
        // covers the full entity set.
        var storage = tagQuery.Get(TagEnum.storage);
        var camps = tagQuery.Get(TagEnum.troop_camp);

        listStorage.AddRange(storage);
        listStorage.AddRange(camps);

        if (listStorage.Count > 0)
        {
            // The player id is taken from the first entity, so every entity in the list is saved
            // under that id. An empty list skips this step entirely.
            UpdateEntitiesOfPlayer(listStorage[0].pm.GetPlayerID(), listStorage);
        }
    }

    public void SaveWorld()
    {
        if (!ShouldPersist())
            return;
        Debug.Log(string.Format("Saving world at {0}.", System.DateTime.Now.ToLongTimeString()));
        // Only the entities that pass GetPersistentObjectsFromList are inserted, all under the
        // local player's id.
        InsertEntitiesOfPlayer(player.id, GetPersistentObjectsFromList(m_entitiesInSimulation));
    }

    public void DeleteAndInsertEverything()
    {
        if (!ShouldPersist())
            return;
        // Sends the player model and the filtered entity set together in a single server request.
        m_server.DeleteAndInsertEverything(player.id, pm, GetPersistentObjectsFromList(m_entitiesInSimulation), () =>
                {
                });
    }

    IEnumerable<BlobDesc> CreateBulkSaveItemsFromTags(IEnumerable<EntityController> tags)
    {
        //construct a list of object dictionaiors, local block
        List<BlobDesc> bulkInside = new List<BlobDesc>();

        foreach (EntityController go in tags)
        {
            EntityController ec = go;

            // Each entity is converted to a dictionary and then to a JSON string, which becomes
            // the blob's data.
            string value = JsonWriter.Serialize(Util.GameObjectToDictionary(ec));

            BlobDesc tmp = new BlobDesc();
            tmp.PlayerId = player.id.id;
            tmp.PlayerName = player.id.name;
            tmp.BlobType = "objects";
            // The entity's uniqueId is the blob key, and every blob uses the "objects" type and
            // the local player's id and name.
            tmp.BlobKey = go.uniqueId;
            tmp.Data = value;

            bulkInside.Add(tmp);
        }
        return bulkInside;
    }

    public ICollection<EntityController> GetSimulationObjectsUsingTag(TagEnum tagLookup)
    {
        return GetObjectsUsingTagFromList(m_entitiesInSimulation, tagLookup);
    }

    public ICollection<EntityController> GetObjectsUsingTagFromList(ICollection<EntityController> gameObjects, TagEnum tagLookup)
    {
        // The result is a HashSet, so an entity that appears twice in the input is returned only
        // once.
        ICollection<EntityController> ret = new HashSet<EntityController>();

        foreach (EntityController go in gameObjects)
        {
            if (Tag.HasTag(go, tagLookup))
                ret.Add(go);
        }
        return ret;
    }

    public ICollection<EntityController> GetPersistentObjectsFromList(ICollection<EntityController> gameObjects)
    {
        ICollection<EntityController> ret = new HashSet<EntityController>();

        foreach (EntityController go in gameObjects)
        {
            //needs to be active
            if (!go.gameObject.activeSelf)
                continue;

            // The tags checked below each exclude an entity from persistence, so an entity
            // carrying any one of them is dropped.
            if (Tag.HasTag(go, TagEnum.play_area))
                continue;
            if (Tag.HasTag(go, TagEnum.fixed_background))
                continue;
            if (Tag.HasTag(go, TagEnum.citizen))
                continue;
            if (Tag.HasTag(go, TagEnum.peasant))
                continue;
            if (Tag.HasTag(go, TagEnum.troop))
                continue;
            if (Tag.HasTag(go, TagEnum.defender))
                continue;
            if (Tag.HasTag(go, TagEnum.gravestone))
                continue;
            if (Tag.HasTag(go, TagEnum.toll_collector))
                continue;
            if (Tag.HasTag(go, TagEnum.leagueDock))
                continue;
            if (Tag.HasTag(go, TagEnum.emissary_guard))
                continue;


            // Group children are skipped, so only top-level group entities are saved.
            if (go.GetGroupChild().isChild)
                continue;

            ret.Add(go);
        }
        return ret;
    }

    public void SetCampaign(string campaignName)
    {
        // Names other than those listed fall through to the default case and leave the campaign
        // unchanged; "dawn" and "stone" reset the campaigns instead of setting one.
        switch (campaignName)
        {
            case "dawn":
            case "stone":
                campaignMgr.ResetCampaigns();
                break;
            case "bronze":
                campaignMgr.SetCampaign(2);
                break;
            case "iron":
                campaignMgr.SetCampaign(3);
                break;
            case "classical":
                campaignMgr.SetCampaign(4);
                break;
            case "medieval":
            case "gunpowder":
            case "enlightenment":
                campaignMgr.SetCampaign(3);
                break;
            default:
                break;
        }
    }

    public Boolean IsInReplay()
    {
        return (GetCurrentPlayState() == GamePlayState.Replay);
    }

    public bool IsInSinglePlayerAttack()
    {
        return (GetCurrentPlayState() == GamePlayState.Attack_Single_Player);
    }

    public bool IsInMultiplayerPlayerAttack()
    {
        return (GetCurrentPlayState() == GamePlayState.Attack_Multi_Player);
    }

    public bool IsInRealMultiplayerPlayerAttack()
    {
        bool real = true;
        // Both conditions must hold; the play state is checked first, so the config is only read
        // during a multiplayer attack.
        return (GetCurrentPlayState() == GamePlayState.Attack_Multi_Player && m_currentBattleConfig.isAttackingRealPerson == real );
    }

    public bool IsVisiting()
    {
        return (GetCurrentPlayState() == GamePlayState.Visit);
    }

    public void StartReplay(Replay replay, System.Action OnReplayComplete = null)
    {
        // The completion callback is stored so GoHomeFromBattle can run it when the replay ends.
        m_replay = replay;
        m_OnReplayComplete = OnReplayComplete;

        // A replay neither gathers home troops nor saves a new replay; the attacker and defender
        // models come from the recorded replay data.
        m_currentBattleConfig = new BattleConfig();
        m_currentBattleConfig.gatherHomeTroops = false;
        m_currentBattleConfig.saveReplay = false;
        m_currentBattleConfig.replay = replay;
        m_currentBattleConfig.isReplay = true;
        m_currentBattleConfig.timedDecision = false;
        m_currentBattleConfig.gameState = GamePlayState.Replay;

        m_currentBattleConfig.attackerModel = replay.data.attackerModel;
        m_currentBattleConfig.defenderModel = replay.data.defenderModel;
        //setup attacker and defender
        battleMgr.Start(m_currentBattleConfig, null);
    }

    public bool HasReplayAttackStarted()
    {
        // Returns false when no replay has been set.
        if (m_replay == null)
            return false;
        return m_replay.HasAttackStarted();
    }

    public void StartPredefinedMapAttack(string mapName)
    {
        // A single-player map attack that uses the home troops and records a replay; the player's
        // id is copied into a new PlayerID instead of sharing pm.id.
        m_currentBattleConfig = new BattleConfig();
        m_currentBattleConfig.gatherHomeTroops = true;
        m_currentBattleConfig.saveReplay = true;
        m_currentBattleConfig.timedDecision = false;
        m_currentBattleConfig.localMapLoadId = mapName;
        m_currentBattleConfig.attackerModel = pm;
        m_currentBattleConfig.gameState = GamePlayState.Attack_Single_Player;
        m_currentBattleConfig.playerId = new PlayerID();
        m_currentBattleConfig.playerId.name = pm.id.name;
        m_currentBattleConfig.playerId.id = pm.id.id;
        m_currentBattleConfig.isSinglePlayerAttack = true;
        battleMgr.Start(m_currentBattleConfig, null);
    }

    public void StartPredefinedSingleplayMapAttack_PredefinedTroops(string mapName, bool isCTWEvent = false, string ftue = "")
    {

        m_currentBattleConfig = new BattleConfig();
        // Unlike StartPredefinedMapAttack, home troops are not gathered and no replay is saved,
        // and the event flag and ftue string are passed through to the config.
        m_currentBattleConfig.gatherHomeTroops = false;
        m_currentBattleConfig.saveReplay = false;
        m_currentBattleConfig.timedDecision = false;
        m_currentBattleConfig.localMapLoadId = mapName;
        m_currentBattleConfig.attackerModel = pm;
        m_currentBattleConfig.gameState = GamePlayState.Attack_Single_Player;
        m_currentBattleConfig.playerId = new PlayerID();
        m_currentBattleConfig.playerId.name = pm.id.name;
        m_currentBattleConfig.playerId.id = pm.id.id;
        m_currentBattleConfig.isSinglePlayerAttack = true;
        m_currentBattleConfig.isCTWEvent = isCTWEvent;
        m_currentBattleConfig.ftue = ftue;
        battleMgr.Start(m_currentBattleConfig, null);
    }

    public void StartFakeMultiplayerAttack(string mapName)
    {
        // Set before the config is built; the battle then runs in the multiplayer state with
        // isFakeMultiplayerAttack set, on a local map rather than a real opponent's base.
        m_combatTestBattle = true;

        m_currentBattleConfig = new BattleConfig();
        m_currentBattleConfig.gatherHomeTroops = false;
        m_currentBattleConfig.saveReplay = true;
        m_currentBattleConfig.timedDecision = false;
        m_currentBattleConfig.localMapLoadId = mapName;
        m_currentBattleConfig.attackerModel = pm;
        m_currentBattleConfig.gameState = GamePlayState.Attack_Multi_Player;
        m_currentBattleConfig.playerId = new PlayerID();
        m_currentBattleConfig.playerId.name = pm.id.name;
        m_currentBattleConfig.playerId.id = pm.id.id;
        m_currentBattleConfig.isFakeMultiplayerAttack = true;
        battleMgr.Start(m_currentBattleConfig, null);
    }

    public EntityController GetExtraMapDataController()
    {
        List<EntityController> tilesetters = tagQuery.Get(TagEnum.tilesetter);

        // Returns null both when no tilesetter exists and when more than one exists, so callers
        // only get a result when exactly one is present.
        if (tilesetters.Count == 0 || tilesetters.Count > 1)
            return null;

        EntityController worldStatic = tilesetters[0];

        return worldStatic;
    }

    public void InitExtraMapDataController()
    {
        //list map map data object

        List<EntityController> tilesetters = tagQuery.Get(TagEnum.tilesetter);

        // The loop below walks this copy, so the enumeration is not affected if the tag query's
        // list changes while tilesetters are removed.
        List<EntityController> tilesettersCopy = new List<EntityController>(tilesetters);

        EntityController newTilesetter = null;
        bool makeNewTilesetter = false;

        // delete all tilesetters if we have more than one... this is a big issue and violates all of our assumptions.
        if (tilesetters.Count >= 2)
        {
            DBG.Log("More than one extra map data object detected, deleting all and remaking", DBG.LogSeverity.SEVERE);
            foreach (EntityController tile in tilesettersCopy)
            {
                // Each duplicate is removed from the simulation and also deleted on the server,
                // and a single new one is made afterwards.
                GetInstance().RemoveFromSimulation(tile);
                GetInstance().DeleteGameObject(tile);
                makeNewTilesetter = true;
            }
        }
        else if (tilesetters.Count == 0)
        {
            makeNewTilesetter = true;
        }

        if (makeNewTilesetter)
        {
            newTilesetter = GameObjectFactory.CreateEntityByConfig(TagEnum.tilesetter, GetInstance().pm);
            // The new tilesetter gets the default tileset and is added to the simulation before it
            // is inserted for persistence.
            newTilesetter.isobody.MarkPositionSafeForPersistence();
            newTilesetter.SetTileset("default");
            GetInstance().AddToSimulation(newTilesetter);
            GetInstance().InsertEntity(newTilesetter);
        }
    }

    public void StartPlayerAttack(PlayerID playerId, int[] rating_deltas = null, PlayerStatusModel psm = null, bool isRevenge = false, int loss_rating_delta = 0)
    {
        // The attack only starts when the inStartPlayerAttack flag is clear.
        if (!GlobalVars.inStartPlayerAttack)
        {
            GlobalVars.inStartPlayerAttack = false;
            // Queued entity updates are written out before the battle config is replaced.
            FlushPersistenceQueues();
            m_currentBattleConfig = new BattleConfig();
            // The random seed is the current game time in seconds, truncated to an int.
            m_currentBattleConfig.startingRandomSeed = (int)getTime();
            m_currentBattleConfig.isAttackingRealPerson = true;
            m_currentBattleConfig.gatherHomeTroops = true;
            m_currentBattleConfig.saveReplay = true;
            m_currentBattleConfig.timedDecision = true;
            m_currentBattleConfig.playerId = playerId;
            m_currentBattleConfig.attackerModel = pm;
            m_currentBattleConfig.gameState = GamePlayState.Attack_Multi_Player;
            m_currentBattleConfig.rating_deltas = rating_deltas;
            m_currentBattleConfig.loss_rating_delta = loss_rating_delta;
            m_currentBattleConfig.isRevenge = isRevenge;
            battleMgr.Start(m_currentBattleConfig, psm);
        }
    }

    public void StartPlayerVisit(PlayerID playerId)
    {
        // Input is told a window is opening whether or not the visit actually starts.
        GetInstance().GameInput.OnOpenWindow();
        if (!GlobalVars.inStartPlayerAttack)
        {
            WinMgr.GetInstance().RegisterLoadingBar(5.0f);
            GlobalVars.inStartPlayerAttack = false;
            FlushPersistenceQueues();
            m_currentBattleConfig = new BattleConfig();
            m_currentBattleConfig.isVisiting = true;
            m_currentBattleConfig.isAttackingRealPerson = false;
            m_currentBattleConfig.gatherHomeTroops = false;
            m_currentBattleConfig.saveReplay = false;
            m_currentBattleConfig.timedDecision = false;
            m_currentBattleConfig.playerId = playerId;
            m_currentBattleConfig.attackerModel = pm;
            m_currentBattleConfig.isVisiting = true;
            // A visit neither gathers troops, saves a replay nor uses a timed decision; its config
            // is marked as a visit and not as an attack on a real person.
            m_currentBattleConfig.gameState = GamePlayState.Visit;
            battleMgr.Start(m_currentBattleConfig, null);
        }
    }

    public int GetFixedUpdateCount()
    {
        return m_fixedUpdateCount;
    }

    public void EndReplayRecording()
    {
        // The end command is stamped with the current fixed-update count, so it lands at the frame
        // where recording stopped.
        m_replay.data.AddCommand(new EndBattleCommand(), m_fixedUpdateCount);
        battleMgr.FillInReplaySummary(m_replay.summary);
    }

    public int GetCurrentReplayId()
    {
        // Returns -1 when no replay is present.
        if (m_replay != null)
            return m_replay.GetUniqueId();
        return -1;
    }

    public void GoHomeFromBattle()
    {
        GoHomeFromBattle(() =>
        {
        });
    }

    private void SaveReplay(System.Action OnComplete)
    {
        bool didSave = false;

        // Replays are never saved during the FTUE, while watching a replay or while visiting, and
        // only when a battle manager exists.
        if (battleMgr != null && !pm.IsInFTUE() && m_currentPlayState != GamePlayState.Replay && m_currentPlayState != GamePlayState.Visit)
        {
            // A replay is only sent when the player actually started attacking, the player is
            // logged in, and the config asks for it.
            bool playerStartedAttacking = battleMgr.DidPlayerStartAttack();
            if (IsLoggedIn()
                && m_currentBattleConfig != null
                && m_currentBattleConfig.saveReplay
                && playerStartedAttacking)
            {
                didSave = true;

                AttackHistoryData data = GetInstance().battleMgr.GetAttackHistoryData();
                // The history entry carries the replay's id and the minor data version only.
                data.replayId = m_replay.GetUniqueId();
                data.gameDataVersion = GetDataVersion(true);

                m_server.InsertAttackHistory(player.id, data, m_replay, (Dictionary<string, object> info) =>
                {
                    DBG.Log("Attack history save complete");

                    // The league check is skipped in league debug mode or when the server sends
                    // back no info.
                    if (!GlobalVars.LeagueDebug && info != null)
                    {
                        //See if we're out of date.
                        int infoLeagueId = -1;
                        // Each value stays at -1 unless all three keys are present in the server
                        // response.
                        int infoLeagueDivision = -1;
                        int infoLeagueSeason = -1;

                        if (info.ContainsKey("leagueId") &&
                                info.ContainsKey("leagueDivision") &&
                                info.ContainsKey("leagueSeason"))
                        {
                            infoLeagueId = (int)info["leagueId"];
                            infoLeagueDivision = (int)info["leagueDivision"];
                            infoLeagueSeason = (int)info["leagueSeason"];
                        }

                        // The player rejoins when the league id or division differs from the
                        // server's; the season is passed along but not compared.
                        if (pm.GetLeague().id != infoLeagueId ||
                            pm.GetLeague().division != infoLeagueDivision)
                        {
                            LeagueMgr.instance.JoinLeague(infoLeagueId, infoLeagueDivision, infoLeagueSeason, true);
                        }
                    }

                    // OnComplete is called once on each path, and only after the server responds
                    // when a save was sent.
                    OnComplete();
                });
            }
            else
            {
                OnComplete();
            }
        }
        else
        {
            OnComplete();
        }
    }

    public void GoHomeFromBattle(System.Action OnComplete)
    {
        // Battle coroutines are stopped before the soft-reset check, so they end even when the
        // method returns early.
        battleCoroutines.StopAllCoroutines();
        if (GlobalVars.isInSoftReset) return;

        if (Main.GetInstance().IsInReplay())
        {
            // After a replay, battle consumption history is bypassed and the stored replay
            // callback runs before any world reset.
            m_byPassBattleConsumptionHistory = true;

            if (m_OnReplayComplete != null)
            {
                m_OnReplayComplete();
            }
        }

        if (!Main.GetInstance().IsInReplay() && !Main.GetInstance().IsVisiting())
        {
            // Only real battles set returningFromBattle; replays and visits do not.
            GlobalVars.returningFromBattle = true;
        }

        // The home music depends on whether the initial FTUE is finished.
        AudioMgr.Stream((GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0) ? TagEnum.audio_stream_overworld_2 : TagEnum.audio_stream_player_home);

        WinMgr.GetInstance().RegisterLoadingBar(5.0f);
        WinMgr.GetInstance().SetLoadingWinActive(true);

        GlobalVars.isInBattleCompletion = false;

        // Queued entity updates are flushed before the replay is saved and before the world is
        // reset.
        FlushPersistenceQueues();
        inputHandler.OnEndAttack();

        // An empty callback is passed, so going home does not wait for the replay upload.
        SaveReplay(() =>
        {
        });

        GameObject noTroopZoneRender = GameObject.Find("NoTroopZoneRender");

        if (noTroopZoneRender != null)
        {
            // Searches for the object by name a second time before deactivating it.
            GameObject.Find("NoTroopZoneRender").SetActive(false);
        }

        if (m_currentPlayState == GamePlayState.Replay || IsVisiting())
        {
            // The visit state is read before the play state is set to Home below, because after
            // that IsVisiting would return false.
            bool visit = IsVisiting();

            WinMgr.GetInstance().PrepareUIForDefaultPlay();
            WinMgr.GetInstance().StartLoadingBarStep("go_home_from_visit", 2.5f);

            ChangeTileset("default");

            // The state is set to Home before the world is rebuilt, so saves made during the
            // rebuild pass the home check.
            m_currentPlayState = GamePlayState.Home;
            citizenManager.Reset();
            ResetWorld();

            pm.ResetNonPersistentStats();
            pm.LoadNonPersistentNationBonuses();

            SpellMgr.instance.Reset(pm);

            WinMgr.GetInstance().FinishLoadingBarStep("go_home_from_visit");

            WinMgr.GetInstance().StartLoadingBarStep("populate_world_from_visit", 2.5f);

            // Home objects are restored and then used to populate the new world, which finishes
            // the second loading step.
            RestoreHomeObjects((List<EntityController> worldObjects) =>
            {
                InitializeNewWorld(pm, worldObjects, () =>
                {
                    WinMgr.GetInstance().FinishLoadingBarStep("populate_world_from_visit");
                });
            });

            // Try for the Alliance FTUE
            if (visit)
            {
                RailsMgr.Instance.TryAllianceFTUE();
            }
        }
        else
        {
            WinMgr.GetInstance().StartLoadingBarStep("go_home_from_battle", 5.0f);
            // Real battles go through GoBackHome, which also applies the battle results, and
            // OnComplete runs once the home world is rebuilt.
            GoBackHome(() =>
            {
                WinMgr.GetInstance().FinishLoadingBarStep("go_home_from_battle");
                OnComplete();
            });
        }
    }

    void GoBackHome(System.Action OnComplete)
    {
        // Without a login the home world is loaded from a local file instead of from the server.
        if (!IsLoggedIn())
        {
            WinMgr.GetInstance().PrepareUIForDefaultPlay();

            m_currentPlayState = GamePlayState.Home;
            ResetEverything();
            LoadEntireGameStateByFile("devStartingMap");
            OnComplete();
            return;
        }

        // Home defense only switches the state back and stops the sequence; the world is not
        // reset.
        if (m_currentPlayState == GamePlayState.Home_Defense)
        {
            SetCurrentPlayState(GamePlayState.Home);
            StopSequence();
            OnComplete();
            return;
        }

        ChangeTileset("default");
        WinMgr.GetInstance().PrepareUIForDefaultPlay();

        // The previous state is captured before it is overwritten, so the callback below can tell
        // replays and visits apart from battles.
        GamePlayState previousState = m_currentPlayState;
        m_currentPlayState = GamePlayState.Home;
        citizenManager.Reset();

        ResetWorld();
        // During a reset the world is rebuilt through login instead of restoring the home objects.
        if (GlobalVars.isResetting)
        {
            SingleLogin();
        }
        else
        {
            RestoreHomeObjects((List<EntityController> worldObjects) =>
            {
                InitializeNewWorld(pm, worldObjects, () =>
                {
                    // Battle results and saves are applied only after real battles, not after
                    // replays or visits.
                    if (previousState != GamePlayState.Replay && previousState != GamePlayState.Visit)
                    {
                        if (!GlobalVars.noOpponentFound)
                        {
                            // Combat tests count as a campaign victory and clear the flag, so the
                            // next battle is counted normally.
                            if (InCombatTest)
                            {
                                Main.GetInstance().pm.SimAdd(TagEnum.CAMPAIGN_VICTORIES, 1);
                                QuestMgr.AddLifetimeStat(TagEnum.campaign_victory, 1);
                                InCombatTest = false;
                            }
                            else if (battleMgr.GetVictoryCount() > 0)
                            {
                                if (battleMgr.GetBattleState() == GamePlayState.Attack_Multi_Player)
                                {
                                    QuestMgr.AddLifetimeStat(TagEnum.multiplayer_victory, 1);
                                    QuestMgr.AddLifetimeStat(TagEnum.mp_star_count, battleMgr.GetVictoryCount());

                                    Main.GetInstance().pm.AddNonPersistent(TagEnum.return_from_multiplayer_victory, 1);

                                    if (battleMgr.DidTownHallGetDestroyed())
                                        QuestMgr.AddLifetimeStat(TagEnum.destroy_townhall, 1);

                                    QuestMgr.AddLifetimeStat(TagEnum.current_mp_win_streak, 1);
                                }
                                else if (battleMgr.GetBattleState() == GamePlayState.Attack_Single_Player)
                                {
                                    // Single-player battles without their own lifetime stat count
                                    // as campaign victories; otherwise the battle's own stat is
                                    // raised.
                                    if (Main.GetInstance().battleMgr.GetBattleLifetimeStat() == TagEnum.none || Main.GetInstance().battleMgr.GetBattleLifetimeStat() == 0)
                                    {
                                        Main.GetInstance().pm.SimAdd(TagEnum.CAMPAIGN_VICTORIES, 1);
                                        QuestMgr.AddLifetimeStat(TagEnum.campaign_victory, 1);
                                    }
                                    else
                                    {
                                        QuestMgr.AddLifetimeStat(Main.GetInstance().battleMgr.GetBattleLifetimeStat(), 1);
                                    }
                                }


                                //Bonus collectible!
                                KeyValuePair<TagEnum, int> bonusCollectible = battleMgr.GetBonusCollectible();

                                if (bonusCollectible.Key != TagEnum.none)
                                {
                                    int max = Main.GetInstance().pm.GetTotalMaxStat(TagEnum.COLLECTIBLES);
                                    int current = Main.GetInstance().pm.GetTotalStat(bonusCollectible.Key);

                                    // The collectible is given up to the cap; for example, a max
                                    // of 10, a current count of 9 and a bonus of 3 give one
                                    // collectible and then stop.
                                    for (int i = 0; i < bonusCollectible.Value; ++i)
                                    {
                                        if (current < max)
                                        {
                                            Collectible.GiveCollectible(bonusCollectible.Key);
                                            current++;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }


                                // Any victory resets the loss streak, while the win streak is only
                                // raised for multiplayer wins.
                                QuestMgr.SetLifetimeStat(TagEnum.current_loss_streak, 0);
                            }
                            else
                            {
                                if (battleMgr.GetBattleState() == GamePlayState.Attack_Multi_Player)
                                {
                                    // A loss resets the win streak only in multiplayer, and the
                                    // loss streak is raised for every kind of battle.
                                    QuestMgr.SetLifetimeStat(TagEnum.current_mp_win_streak, 0);
                                }

                                QuestMgr.AddLifetimeStat(TagEnum.current_loss_streak, 1);
                            }
                        }

                        // Battle and spell state are reset before the player state is saved.
                        battleMgr.Reset();
                        SpellMgr.instance.Reset(pm);

                        // save the last known position
                        if (!GlobalVars.isResetting)
                        {
                            SavePlayerState();
                        }

                        //check if we should send them to the upgrade army ftue
                        FTUEOnGoHome();

                        // Sends the player to the upgrade FTUE once the loss streak reaches its
                        // threshold below the given age; the stat raised afterwards makes sure it
                        // fires only once.
                        if (Main.GetInstance().pm.GetAge() < GlobalVars.FTUEUpgradeArmyAgeThreshold &&
                            Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_LOSS_STREAK) < 1 &&
                            Main.GetInstance().pm.GetLifetimeQuestStat(TagEnum.current_loss_streak) >= GlobalVars.FTUEUpgradeArmyThreshold)
                        {
                            RailsMgr.Instance.Go("upgrade_your_army", true);
                            Main.GetInstance().pm.SimAdd(TagEnum.STAT_FTUE_LOSS_STREAK, 1);
                        }
                    }

                    // OnComplete runs after every world rebuild, including after replays and
                    // visits.
                    OnComplete();
                });
            });
        }
    }

    public void ToggleReplayMode()
    {
        GlobalVars.isInStreamingReplayMode = !GlobalVars.isInStreamingReplayMode;
    }

    // return true if at home and not in battle/replay
    public bool IsAtPeacefulHome()
    {
        return m_currentPlayState == GamePlayState.Home;
    }

    public bool IsCampaignMap()
    {
        // Only the single-player attack state counts as a campaign map, which includes the
        // predefined map attacks started above.
        return m_currentPlayState == GamePlayState.Attack_Single_Player;
    }

}
