/*
 * Resets, reloads and persists the game state of the main controller, and tops up special-deal
 * purchases. EnsurePurchases compares the player's stats, buildings and techs against each special
 * deal's helper config and grants whatever is missing. The file loaders read a JSON map, push its
 * sections into the player model and the managers, then deserialize entities and build the world
 * through nested callbacks; the new-player and fixed-age logins reset the player model first and
 * then run such a load. ForceReload, SoftReset and ResetEverything clear shared GlobalVars flags
 * and raise the restart flag. The pause and resume handlers flush the queued saves or decide
 * whether a soft reset is needed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Boomlagoon.JSON;
using ExitGames.Client.Photon.LoadBalancing;
using Ionic.Zlib;
using JsonFx.Json;
using USCSPluginClient;
using System.Linq;
using Holoville.HOTween;
using UnityEngine;
using SimpleJSON;

public partial class Main : MonoBehaviour
{
    /// <summary>
    /// Grants the contents of a special deal again when the player's stats show it was bought but
    /// the home does not hold everything it should. It only runs at a peaceful home, with the world
    /// fully populated, persistence allowed, no reset in progress and the player model loaded.
    /// </summary>
    public void EnsurePurchases()
    {
        //NOTE: This is for persistent purchases since the player model will not be touched
        if (!IsAtPeacefulHome() || !GlobalVars.isWorldFinishedPopulating || !ShouldPersist() || GlobalVars.isResetting || !pm.HasBeenLoaded())
        {
            return;
        }
        Main inst = Main.GetInstance();
        // Each deal is checked on its own; a deal whose kill stat total is not exactly 1 is
        // skipped.
        foreach (SpecialDealConfig config in gameConfig.specialDeals)
        {
            //NOTE: Only do this if we have destroyed an entity with 'killStat' = 1
            if (pm.GetTotalStat(config.killStat) == 1)
            {
                //NOTE: Check current stats vs what they should be, this has to match server
                SpecialDealHelperConfig sdhc = EntityConfig.Get(config.packageKey).specialDealHelperConfig;
                // Set whenever anything is granted below. It gates the troop, spell, tutorial,
                // save and message steps, so those run only on a call that actually corrected
                // something.
                bool aDifference = false;
                foreach (KeyValuePair<TagEnum, int> stat in sdhc.stats)
                {
                    int currentCount = pm.GetTotalStat(stat.Key);
                    // Only shortfalls are repaired. If the config wants 3 and the player has 1,
                    // countDiff is 2; if the player already has 3 or more, the stat is left alone.
                    int countDiff = stat.Value - currentCount;
                    if (countDiff > 0)
                    {
                        aDifference = true;
                        string statString = Tag.GetStringFromTag(stat.Key);
                        //NOTE: It's complicated! We have to account for current research in progress
                        EntityController armory = GetInstance().tagQuery.GetOne(TagEnum.armory);
                        // Level stats are raised through troop upgrades, not by adding to the stat
                        // directly.
                        if (statString.Contains("_level"))
                        {
                            // The troop tag is the stat name with its "_level" suffix removed.
                            TagEnum troop = Tag.GetTagFromString(statString.Replace("_level", string.Empty));
                            // A research already running for this troop is finished and counts as
                            // one of the missing levels. With countDiff 2 and that troop in
                            // research, the research completes and one more upgrade follows.
                            if (armory != null && armory.GetTroopBeingResearched() == troop)
                            {
                                armory.CompleteResearch(true);
                                countDiff--;
                            }
                            // If completing the research covered the only missing level, countDiff
                            // is now 0 and no upgrade runs.
                            for (int i = 0; i < countDiff; i++)
                            {
                                pm.UpgradeTroopLevel(troop);
                            }
                        }
                        else if (statString.Contains("_unlocked"))
                        {
                            // For unlock stats the troop is either freed by finishing its running
                            // research or unlocked directly, never both.
                            TagEnum troop = Tag.GetTagFromString(statString.Replace("_unlocked", string.Empty));
                            if (armory != null && armory.GetTroopBeingResearched() == troop)
                            {
                                armory.CompleteResearch(true);
                            }
                            else
                            {
                                pm.UnlockTroop(troop);
                            }
                        }
                        else
                        {
                            // Any other stat is topped up by exactly the shortfall.
                            pm.SimAdd(stat.Key, countDiff);
                        }
                    }
                }
                if (sdhc.entities.Count > 0)
                {
                    bool anyAdditions = false;
                    foreach (KeyValuePair<TagEnum, int> ent in sdhc.entities)
                    {
                        List<EntityController> ecs = tagQuery.Get(ent.Key);
                        // One entity is created only when none carrying this tag exists yet.
                        if (ecs.Count == 0)
                        {
                            aDifference = true;
                            EntityController ec = GameObjectFactory.CreateEntityByConfig(ent.Key, pm);
                            Vector3 canPlace;
                            // The new building is placed at a free spot searched from the camera's
                            // current iso position.
                            Util.FindCanPlaceSpot(ec, out canPlace, Util.GetCameraIsoPosition());
                            ec.ForcePosition(canPlace);

                            // The entity is marked as a completed, free purchase, then inserted as
                            // a new object in the world.
                            ec.OnCompletePurchase(true, 0, true, 0);
                            ec.DoFreeBuyThrough();

                            InsertEntity(ec);
                        }
                    }
                }
                if (sdhc.techs.Count > 0)
                {
                    // Techs are granted only when a library exists. With no library the deal's
                    // techs are skipped.
                    EntityController library = tagQuery.GetOne(TagEnum.library);
                    if (library != null)
                    {
                        bool libraryChanged = false;
                        foreach (string tech in sdhc.techs)
                        {
                            TechConfig tc = gameConfig.techs[tech];
                            if (!library.HasResearchedTech(tc))
                            {
                                aDifference = true;
                                libraryChanged = true;
                                library.InstantResearch(tc);
                            }
                        }
                        // The library is persisted once, after all of its techs have been granted.
                        if (libraryChanged)
                        {
                            UpdateEntity(library);
                        }
                    }
                }
                // Once stats, entities and techs match, a later call leaves aDifference false, so
                // troops, spells and messages are not granted again.
                if (aDifference)
                {
                    if (sdhc.troops.Count > 0)
                    {
                        EntityController barracks = tagQuery.GetOne(TagEnum.barracks);
                        EntityController ep = tagQuery.GetOne(TagEnum.emissary_spawn_point);
                        foreach (KeyValuePair<TagEnum, int> troop in sdhc.troops)
                        {
                            for (int i = 0; i < troop.Value; i++)
                            {
                                // Each troop is added one at a time to the barracks, moving in
                                // formation from the emissary spawn point.
                                Util.AddTroopToSimulation(barracks, troop.Key, TroopCampHelper.MethodToFormation.MOVE, true, ep);
                            }
                        }
                        UpdateEntity(barracks);
                    }
                    if (sdhc.spells.Count > 0)
                    {
                        foreach (KeyValuePair<TagEnum, int> spell in sdhc.spells)
                        {
                            for (int i = 0; i < spell.Value; i++)
                            {
                                // Spells are added one inventory entry per unit of the configured
                                // count.
                                SpellMgr.instance.AddToSpellInventory(spell.Key);
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(sdhc.ftue))
                    {
                        // An optional tutorial step named by the config is started.
                        RailsMgr.Instance.Go(sdhc.ftue, true);
                    }

                    if (GlobalVars.isWorldFinishedPopulating)
                    {
                        SavePlayerState();
                    }

                    // The deal's message is shown once per corrected deal.
                    GlobalMessage.Add(config.GetMessage());
                }
            }
        }
    }

    /// <summary>
    /// Returns null when the dictionary is null, when it lacks the key, or when the stored value is
    /// null; otherwise the value is parsed as a JSON string.
    /// </summary>
    private object GetBatchedBlobObject(Dictionary<string, object> data, string type)
    {
        if (data == null)
        {
            return null;
        }
        if (!data.ContainsKey(type))
        {
            return null;
        }
        object obj = data[type];
        if (obj == null)
        {
            return null;
        }
        // The value must be a string. Any other type fails this cast with an InvalidCastException.
        return JsonReader.Deserialize((string)obj);
    }

    /// <summary>
    /// Maps the blob type to its server key name, then uses the string overload.
    /// </summary>
    private object GetBatchedBlobObject(Dictionary<string, object> data, Player.PlayerBlobType type)
    {
        return GetBatchedBlobObject(data, ServerDataTransferNXMREST.BlobTypeToServerString(type));
    }

    /// <summary>
    /// Records the sequence as the current one before starting it.
    /// </summary>
    public void StartSequence(ISequence sequence)
    {
        m_currentSequence = sequence;
        sequence.Start();
    }

    /// <summary>
    /// Loads without reassigning ids. The loading-from-file flag stays set until the whole world
    /// load has finished.
    /// </summary>
    public void LoadEntireGameStateByFile(string fileName)
    {
        GlobalVars.isLoadingFromFile = true;
        LoadEntireGameStateByFile(fileName, false, () =>
        {
            GlobalVars.isLoadingFromFile = false;
        } );
    }

    /// <summary>
    /// Same as the two-argument form, but lets the caller ask for fresh unique ids.
    /// </summary>
    public void LoadEntireGameStateByFile(string fileName, bool reassignAllUniqueIds)
    {
        GlobalVars.isLoadingFromFile = true;
        LoadEntireGameStateByFile(fileName, reassignAllUniqueIds, () =>
        {
            GlobalVars.isLoadingFromFile = false;
        } );
    }

    /// <summary>
    /// Runs the full load. Player, achievements, quests, campaign and spells load at once; entities
    /// are deserialized next, then the world is built, and OnComplete runs only after that.
    /// </summary>
    public void LoadEntireGameStateByFile(string fileName, bool reassignAllUniqueIds, Action OnComplete)
    {
        string json = Util.loadFromFile(fileName);
        // If the file's top-level JSON is not an object, the as-cast yields null and the
        // ContainsKey call below throws.
        Dictionary<string, object> data = JsonReader.Deserialize<object>(json) as Dictionary<string, object>;

        // Only the "player" and "spells" sections are optional. "achievements", "QuestMgr",
        // "campaign" and "entities" are read unconditionally, and a missing one throws.
        if (data.ContainsKey("player"))
        {
            pm.LoadData(data["player"]);
        }
        AchievementMgr.instance.LoadObject(data["achievements"]);
        // Quest state is cleared before loading so that quests from a previous session do not mix
        // with the file's quests.
        QuestMgr.instance.Reset();
        QuestMgr.instance.LoadData(data["QuestMgr"]);
        GetInstance().campaignMgr.LoadObject(data["campaign"]);
        if (data.ContainsKey("spells"))
        {
            SpellMgr.instance.LoadObject(data["spells"]);
        }

        DeserializeEntityJSONObjects(pm, data["entities"] as object[], entities =>
        {
            // re-assign all unique ids
            if (reassignAllUniqueIds)
            {
                // Every entity gets a new id from the player model, so ids stored in the map file
                // cannot clash with ids the player already uses.
                foreach (EntityController entity in entities)
                {
                    entity.uniqueId = pm.GetNewUniqueId();
                }
            }

            InitializeNewWorld(pm, entities, () =>
            {
                OnComplete.Invoke();
            } );
        } );
    }

    /// <summary>
    /// Loads only the player section and the entities into the given model. Achievements, quests,
    /// campaign and spells are untouched, and nothing runs when the world finishes.
    /// </summary>
    public void LoadJustWorldByFile(PlayerModel pm, string mapName)
    {
        string json = Util.loadFromFile(mapName);
        Dictionary<string, object> data = JsonReader.Deserialize<object>(json) as Dictionary<string, object>;
        pm.LoadData(data["player"]);

        DeserializeEntityJSONObjects(pm, data["entities"] as object[], entities =>
        {
            InitializeNewWorld(pm, entities, () =>
            {
            } );
        } );
    }

    /// <summary>
    /// Switches to the default local profile and forgets the user id before forcing a reload.
    /// </summary>
    public void LoginAsNewPlayer(bool shouldEnterFTUE = true)
    {
        IOUtil.CreateOrLoadLocalProfile("default");
        // Setting -1 here means ForceReload's debug-interrupted branch will not load a
        // user-specific profile.
        userId = -1;
        loadDevStartingMap = false;
        ForceReload();
    }

    /// <summary>
    /// Builds a fresh account. It resets the server-side status, resets the player model, loads the
    /// starting map with new ids, then fixes gems, starts the tutorial and quests, and sends login
    /// stats.
    /// </summary>
    private void PrepareNewPlayer()
    {
        Analytics.Platform.UidAssignedEvent();
        // Always false here, so both tutorial branches below always run.
        bool skipFtue = false;
        string mapname = "startingmap";

        DBG.Log("Logging in as new player", DBG.LogSeverity.INFO);
        // Opens the "new_player" loading-bar step; it is closed at the end of the load callback.
        WinMgr.GetInstance().StartLoadingBarStep("new_player", 5);

        // Everything after this waits for the fresh status model, which is stored on this object
        // and on the player, and starts the player's heartbeat.
        PlayerStatusQuery.FreshReset(player.id, psm =>
        {
            this.psm = psm;
            player.SetPlayerStatusModel(psm);
            player.StartPlayerStatusModelHeartbeat(psm);

            // Toggling turns god mode off when it is on, so persistence is not blocked for the new
            // player.
            if (godMode)
            {
                ToggleGodMode();
            }

            newPlayer = true;
            
            // reset player model for load
            pm.PlayerModelReset();

            // The load completes asynchronously; gems, tutorial, quests and stats are handled only
            // inside this callback.
            LoadEntireGameStateByFile(mapname, true, () =>
            {
                // make gems match config
                int quantityNeeded = GlobalVars.STARTING_GEMS - pm.GetTotalStat(TagEnum.GEMS);
                // Brings gems to exactly the configured starting amount. If the target is 500 and
                // the map gave 300, 200 are added; if the map gave 600, 100 are removed.
                if (quantityNeeded > 0)
                {
                    pm.SimAdd(TagEnum.GEMS, quantityNeeded);
                }
                else if (quantityNeeded < 0)
                {
                    pm.SimSubtract(TagEnum.GEMS, -quantityNeeded);
                }

                // init new player stuff
                pm.InitStartTime();
                if (!skipFtue)
                {
                    // The reset tutorial step is started and the player model saved right away.
                    RailsMgr.Instance.Go("login_reset", true);
                    GetInstance().SavePlayerModel();
                }

                // start invariant stuff
                QuestMgr.instance.Start();
                // Campaigns restart after quests, whatever the map file held.
                campaignMgr.ResetCampaigns();
                if (!skipFtue)
                {
                    FTUEOnGoHome();
                }

                Analytics.GetEvent<LoginEvent>().LoginType("install");

                SendLoginStats();

                SendNewPlayerStats();

                SocialNetworkMgr.instance.SoftConnect();
                // Closes the loading-bar step opened at the start of this method.
                WinMgr.GetInstance().FinishLoadingBarStep("new_player");
            } );
        } );
    }

    private void FTUEOnGoHome()
    {
        RailsMgr.Instance.OnPlayerWentHome();
    }

    // New Player Debug Option Login
    public void LoginAtSpecificAge(int specificAge, string nationName)
    {
        // Takes the same path as LoginAsNewPlayer, then stores the requested age and nation in
        // fields.
        IOUtil.CreateOrLoadLocalProfile("default");
        userId = -1;
        loadDevStartingMap = false;
        ForceReload();

        m_specificAge = specificAge;
        m_specificNation = nationName;
    }

    /// <summary>
    /// Builds a debug player at a chosen age. It resets the status and player model, loads that
    /// age's dev map, sets nation and campaign, and starts time, quests and campaigns in the load
    /// callback.
    /// </summary>
    private void PreparePlayerAtSpecificAge(int specificAge, string nationName)
    {
        PlayerStatusQuery.Reset(player.id);

        // Persistence is enabled for this tutorial step.
        RailsMgr.Instance.persistenceEnabledThisStep = true;
        if (godMode)
        {
            ToggleGodMode();
        }

        newPlayer = true;
        pm.PlayerModelReset();

        // The stored AGE attribute is one above the argument: specificAge 3 is written as "4".
        pm.attribs.attribs["AGE"] = (specificAge + 1).ToString();

        // Shared load callback for ages 1 to 7. It starts the clock, quests and campaigns, then
        // saves the model.
        Action callback = () =>
        {
            pm.InitStartTime();
            QuestMgr.instance.Start();
            campaignMgr.ResetCampaigns();
            SavePlayerModel();
        };

        // Ages 1 to 7 each pick their own dev map. Age 1 uses the "stone" campaign and ages 2 to 7
        // use "bronze".
        switch (specificAge)
        {
            case 1:
                LoadEntireGameStateByFile("devStoneAgeMap", true, callback);
                pm.SetNation(Tag.GetTagFromString(nationName),true);
                SetCampaign("stone");
                break;
            case 2:
                LoadEntireGameStateByFile("devBronzeAgeMap", true, callback);
                pm.SetNation(Tag.GetTagFromString(nationName),true);
                SetCampaign("bronze");
                break;
            case 3:
                LoadEntireGameStateByFile("devIronAgeMap", true, callback);
                pm.SetNation(Tag.GetTagFromString(nationName),true);
                SetCampaign("bronze");
                break;
            case 4:
                LoadEntireGameStateByFile("devClassicalAgeMap", true, callback);
                pm.SetNation(Tag.GetTagFromString(nationName),true);
                SetCampaign("bronze");
                break;
            case 5:
                LoadEntireGameStateByFile("devMedievalAgeMap", true, callback);
                pm.SetNation(Tag.GetTagFromString(nationName),true);
                SetCampaign("bronze");
                break;
            case 6:
                LoadEntireGameStateByFile("devGunpowderAgeMap", true, callback);
                pm.SetNation(Tag.GetTagFromString(nationName),true);
                SetCampaign("bronze");
                break;
            case 7:
                LoadEntireGameStateByFile("devEnlightenmentAgeMap", true, callback);
                pm.SetNation(Tag.GetTagFromString(nationName),true);
                SetCampaign("bronze");
                break;
            // Any other age loads the starting map through the one-argument overload. Ids are
            // kept, no nation or campaign is set, and the shared callback is not run.
            default:
                LoadEntireGameStateByFile("startingmap");
                break;

        }
    }

    public CameraHelper GetCameraInputHandler()
    {
        return inputHandler.GetCameraHelper();
    }

    /// <summary>
    /// Read-only in effect, because the setter is empty and assignments are ignored.
    /// </summary>
    public GameInputArbitrator GameInput
    {
        get { return m_inputArbitrator; }
        private set { }
    }

    public NemesisPathing.AstarWithCaching Pather
    {
        get { return m_astarWithCaching; }
    }

    /// <summary>
    /// The position plus the world offset is truncated to integer grid coordinates, and the cell's
    /// bit flags are tested. With cell codes 0b0101, checking 0b0100 gives true and checking 0b0010
    /// gives false.
    /// </summary>
    public bool CheckWorldCode(Vector3 pos, World.GridCode codeToCheckFor)
    {
        int worldCodes = m_world.GetCodes((int) (pos.x + worldOffset.x), (int) (pos.y + worldOffset.y));
        return (worldCodes & (int) codeToCheckFor) > 0;
    }

    /// <summary>
    /// Normally stops all coroutines, raises the restart flag and the resetting flag, and resets
    /// quest, rails and deal state. If a debug interrupt happened, it only reloads the user's
    /// profile when a user id is known and clears the interrupt, so the next call takes the full
    /// path.
    /// </summary>
    public void ForceReload()
    {
        if (!hasBeenDebugInterrupted)
        {
            StopEverything();
            battleCoroutines.StopAllCoroutines();
            m_restartFlag = true;

            GlobalVars.isResetting = true;
            QuestMgr.instance.StartUpdates();
            RailsMgr.Instance.Reset();
            SpecialDealMgr.instance.ResetDeal();
        }
        else
        {
            if (userId != -1)
            {
                IOUtil.CreateOrLoadLocalProfile(userId.ToString());
            }
            hasBeenDebugInterrupted = false;
        }

    }

    /// <summary>
    /// The offset accumulates across calls, and the same delta is passed to the player model.
    /// </summary>
    public void TimeWarp(double time)
    {
        timeOffset += time;
        pm.UpdateTimeWarpTime(time);
    }

    /// <summary>
    /// Only the player model's warp time is reset; timeOffset keeps its accumulated value.
    /// </summary>
    public void ResetTimeWarp()
    {
        pm.ResetWarpTime();
    }


    /// <summary>
    /// The template is deactivated before cloning, so the clone also starts inactive. The caller's
    /// reference is replaced with the clone, which is parented under the UI root. Its name is
    /// restored because Unity appends "(Clone)" to instantiated objects.
    /// </summary>
    private void InstantiateUIWin(ref GameObject window)
    {
        string name = window.name;
        window.SetActive(false);
        window = Instantiate(window) as GameObject;
        Util.Parent(window, WinMgr.GetInstance().UIRoot);
        window.name = name;
    }


    /// <summary>
    /// Sends pending entity updates, the player model and campaign data to the server. The model
    /// and campaign flags are cleared only when actually sent, so a flush during world population
    /// leaves them for a later flush.
    /// </summary>
    public void FlushPersistenceQueues()
    {
        // update entities
        if (m_updateEntityQueue.Count > 0)
        {
            DBG.Log("Persisting " + m_updateEntityQueue.Count.ToString() + " queued objects");
            // A snapshot of the queue is sent, so clearing the queue below does not affect the
            // request.
            List<EntityController> ecs = new List<EntityController>(m_updateEntityQueue);
            PlayerID owner = new PlayerID();
            // The owner of the whole batch is taken from the first queued entity.
            owner = ecs[0].pm.id;
            m_server.UpdateGameObjectsOfPlayer(owner, ecs, () =>
            {

            } );
            // The queue is cleared as soon as the request is issued, without waiting for the
            // server response.
            m_updateEntityQueue.Clear();
        }

        // save player model
        if (m_savePlayerModelFlag && GlobalVars.isWorldFinishedPopulating)
        {
            DBG.Log("Persisting player model");
            m_server.UpdatePlayerBlob(player.id, Player.PlayerBlobType.Model, pm.GetSaveData(), () =>
            {

            } );

            m_savePlayerModelFlag = false;
        }

        // save campaign data
        if (m_saveCampaignDataFlag && GlobalVars.isWorldFinishedPopulating)
        {
            DBG.Log("Persisting campaign data");
            m_server.UpdatePlayerCampaignBlob(GetInstance().pm.id, () =>
            {

            } );
            m_saveCampaignDataFlag = false;
        }
    }

    /// <summary>
    /// Saves the given model at once. It does not use or clear the queued player-model flag.
    /// </summary>
    public void SavePlayerModel(PlayerModel model)
    {
        DBG.Log("Persisting specific player model: " + model.GetPlayerID().id);
        m_server.UpdatePlayerBlob(model.GetPlayerID(), Player.PlayerBlobType.Model, model.GetSaveData(), () =>
        {

        } );
    }

    public void DebugSavePlayerState()
    {
        // Only raises a flag; the save itself is not done here.
        m_debugSavePlayerState = true;
    }

    public void ToggleGodMode()
    {
        godMode = !godMode;
    }

    /// <summary>
    /// Unity calls this on quit. Editor state, asset cache and analytics are saved before CoreClose
    /// and the server close. Local notifications are scheduled only while a simulation is running.
    /// </summary>
    private void OnApplicationQuit()
    {
        DoMapEditorOnCloseRoutine();
        AssetBundleDownloader.OnApplicationQuit();
        AssetBundleCache.Save();
        Analytics.Platform.Flush();
        AdMgr.Close();
        m_inputArbitrator.EnableCameraDampening();
        CoreClose();

        m_server.Close();
        if (IsSimulationRunning())
        {
            LocalNotificationCenter.Instance.ScheduleLocalNotifications();
        }
    }

    /// <summary>
    /// In map-editor mode it writes a marker flag and the editor's data as JSON to the local
    /// profile, then cancels the editor.
    /// </summary>
    private void DoMapEditorOnCloseRoutine()
    {
        if (GlobalVars.inMapEditorMode)
        {
            MapEditorData data =
                WinMgr.GetInstance().mapEditorWin.GetComponent<MapEditorWinController>().GetSaveObject();
            IOUtil.WriteBoolToLocalProfileRoot(GlobalVars.MAP_EDIT_KEY, true);
            IOUtil.WriteTextFile(
                IOUtil.GetLocalFilePath(GlobalVars.MAP_EDIT_KEY, GlobalVars.MAP_EDIT_KEY),
                JsonWriter.Serialize(data) );

            WinMgr.GetInstance().mapEditorWin.GetComponent<MapEditorWinController>().Cancel();
        }
    }

    /// <summary>
    /// Same save as the close routine, but the editor is left open.
    /// </summary>
    private void DoMapEditorOnSleepRoutine()
    {
        if (GlobalVars.inMapEditorMode)
        {
            MapEditorData data =
                WinMgr.GetInstance().mapEditorWin.GetComponent<MapEditorWinController>().GetSaveObject();
            IOUtil.WriteBoolToLocalProfileRoot(GlobalVars.MAP_EDIT_KEY, true);
            IOUtil.WriteTextFile(
                IOUtil.GetLocalFilePath(GlobalVars.MAP_EDIT_KEY, GlobalVars.MAP_EDIT_KEY),
                JsonWriter.Serialize(data) );
        }
    }

    /// <summary>
    /// Saves any map-editor work, closes all UIs and clears the current selection.
    /// </summary>
    void ResetUI()
    {
        DoMapEditorOnCloseRoutine();
        WinMgr.GetInstance().CloseUIs();
        inputHandler.DoUnselect();
    }

    /// <summary>
    /// Unity calls this on pause and on resume. Before the simulation is initialized it does
    /// nothing.
    /// </summary>
    public void OnApplicationPause(bool isPause)
    {
        if (!initSimulationComplete)
        {
            // Everything isn't loaded
            return;
        }
        // During world setup a pause is ignored and a resume is only noted in a flag, so the
        // resume logic can run after population.
        if (GlobalVars.isInWorldInitialization || !GlobalVars.isWorldFinishedPopulating)
        {
            if (!isPause)
            {
                m_triggerApplicationResumeLogic = true;
            }
            return;
        }

        AdMgr.Pause(isPause);
        if (isPause)
        {
            double responseTime = Util.Clamp(GetInstance().GetServer().GetLastResponseTimeMilliseconds(), Z_PROJECTILES_LAYER);
            DBG.Log("APP PAUSE\" response_time=\"" + responseTime.ToString(), DBG.LogSeverity.WARN,
                DBG.Category.Server);
            // Recorded so that resume can measure how long the app was away.
            m_pauseStartTime = GetLocalTime();
            AssetBundleCache.Save();
            DoMapEditorOnSleepRoutine();

            if (IsSimulationRunning())
            {
                LocalNotificationCenter.Instance.ScheduleLocalNotifications();
            }

            Analytics.Platform.Flush();

            StopEverything();
            WinMgr.GetInstance().CancelAllCoroutineInit();

            //We want to go to a pause dialog when the player pauses the game if we aren't in an onboarding cutscene
            //The GameInput.OnOpenWindow() is already called in conjunction with the onboarding cutscenes as well
            if (!RailsMgr.Instance.IsEnabled())
            {
                GetInstance().GameInput.OnOpenWindow();
            }

            // Pending entity and model saves are flushed first, then queued simulation additions
            // are processed, and finally the server batch is sent.
            FlushPersistenceQueues();
            ProcessAddToSimulationQueue(() => {}, false);
            m_server.FlushBatch(ServerNXMREST.BatchType.NONE);

            // add a little delay to make the flush safer
            for (int i = 0; i < 50; i++)
            {
                // Fifty 5 ms sleeps block the main thread for about 250 ms in total.
                Thread.Sleep(5);
            }
        }
        else
        {
            OnApplicationResume();
        }

    }

    /// <summary>
    /// Either resumes in place or soft-resets, depending on SoftResetOnResume, the time spent
    /// paused, the server sync delta and the idle or AFK flags.
    /// </summary>
    private void OnApplicationResume()
    {
        DBG.Log("APP AWAKE", DBG.LogSeverity.WARN, DBG.Category.Server);
        GlobalVars.isWakingUp = true;
        GlobalVars.lastInputTime = GetLocalTime();

        // Without a recorded pause time, the elapsed time counts as zero, so the pause-length
        // check cannot trigger a reload.
        if (m_pauseStartTime == 0)
        {
            m_pauseStartTime = GetLocalTime();
        }

        WinMgr.GetInstance().questWin.AllowClose();
        if (!SoftResetOnResume)
        {
            GlobalVars.isWakingUp = false;
            LocalNotificationCenter.Instance.InvalidateLocalNotifications();
            RestartChat();
            GetInstance().GameInput.EnableInput();
        }
        else
        {
            // Math.Abs makes a backwards clock jump count as elapsed time as well.
            bool shouldReload = Math.Abs(GetLocalTime() - m_pauseStartTime) > GlobalVars.PauseTimeForReset;
            bool errorInSyncDelta = GetServer().GetSyncDelta() > GlobalVars.TIME_BEHIND_FOR_ERROR;
            if (shouldReload || errorInSyncDelta)
            {
                // A long pause or a bad sync delta is flagged as time cheating, except while a
                // soft reset is already running.
                if (!GlobalVars.isInSoftReset)
                {
                    timeCheatingDetected = true;
                }
                SoftReset();
            }
            else if (GlobalVars.isPossiblyIdle || GlobalVars.isPossiblyAFK)
            {
                SoftReset();
            }
            else
            {
                GlobalVars.isWakingUp = false;
                LocalNotificationCenter.Instance.InvalidateLocalNotifications();
                RestartChat();
                GetInstance().GameInput.EnableInput();

                // The status heartbeat is restarted only when both the player and the status model
                // exist.
                if (player != null && psm != null)
                {
                    player.StartPlayerStatusModelHeartbeat(psm);
                }

                // Leftover loading windows are closed only when the world is populated and no
                // match search is running.
                if (!GlobalVars.inFindingNextMatch && GlobalVars.isWorldFinishedPopulating )
                {
                    if (WinMgr.GetInstance().IsLoadingWinActive())
                    {
                        WinMgr.GetInstance().SetLoadingWinActive(false);
                    }
                    if (WinMgr.GetInstance().loadinGlobeWin.gameObject.activeSelf)
                    {
                        WinMgr.GetInstance().loadinGlobeWin.EnterWorld(() =>
                        {
                            
                        } );
                    }
                }
            }
        }
    }

    public void SoftReset()
    {
        SoftReset(false);
    }

    /// <summary>
    /// Closes dialogs, shows the splash and informs the window manager. It then checks
    /// connectivity: with a connection it resets the transport and flags, saves the replay and runs
    /// the helper; without one it shows a retry popup and marks a persistence error.
    /// </summary>
    public void SoftReset(bool languageChange)
    {
        NativeAlertManager.Instance.DismissDialogue();
        PlaySplashFromSoft();

        WinMgr.GetInstance().OnSoftReset();

        Util.HasInternetConnection(
            yesNo =>
            {
                if (yesNo)
                {
                    // Re-entry guard: a second soft reset during one in progress returns, unless
                    // an asset bundle failure is being handled.
                    if (GlobalVars.isInSoftReset && !GlobalVars.isInAssetBundleFailure)
                    {
                        return;
                    }
                    GlobalVars.isInSoftReset = true;
                    if (m_server != null)
                    {
                        m_server.ResetTransport();
                    }
                    
                    // Clears world, battle and loading flags together with the config, asset and
                    // localisation init flags.
                    ResetSoftResetBools();
                    m_languageChange = languageChange;

                    WinMgr.GetInstance().StartLoadingBarStep("awake_save_replay",1);
                    SaveReplay(() =>
                    {
                        // The replay is saved first. If the player is away from a peaceful home,
                        // they are sent home and the flags are cleared again before the helper
                        // runs, since going home can set them. Before any world was loaded (a
                        // login that was refused) there is no home to go back to.
                        if (!GetInstance().IsAtPeacefulHome() && m_currentPlayState != GamePlayState.None)
                        {
                            GoBackHome(() =>
                            {
                                ResetSoftResetBools();
                                SoftResetHelper();
                            } );
                        }
                        else
                        {
                            SoftResetHelper();
                        }
                    } );
                }
                else
                {
                    // The retry button calls the no-argument overload, so a retry always has
                    // languageChange false.
                    WinMgr.GetInstance().ShowConfirmPopup
                        (miscMessagesMgr.GetWithLoc("error_connection_title"), miscMessagesMgr.GetWithLoc("error_connection_body"),
                            SoftReset,
                            miscMessagesMgr.GetWithLoc("action_try_again"));
                    Analytics.GetEvent<ErrorEvent>().Error("network_connection_error", "SoftReset", "No intenet on soft reset");
                    GlobalVars.inPersistenceError = true;
                    // The soft-reset flag is cleared so that the retry passes the re-entry guard.
                    GlobalVars.isInSoftReset = false;
                }
            }
        );

        // Runs when HasInternetConnection returns, whatever the connection result.
        GlobalVars.isWaitingForAttackToComplete = false;
    }

    private void ResetSoftResetBools()
    {
        GlobalVars.isUnderAttack = false;
        GlobalVars.inPersistenceError = false;
        GlobalVars.isWorldFinishedPopulating = false;
        GlobalVars.isInBattleCompletion = false;
        GlobalVars.isInWorldInitialization = false;
        GlobalVars.isLoadingPlayer = false;

        initConfigsComplete = false;
        initAssetsComplete = false;
        initLocComplete = false;
    }

    /// <summary>
    /// Finishes a soft reset. It closes the loading step and the AFK window, notifies and drops the
    /// registered entities, resets UI, coroutines, analytics and rails, then raises the restart and
    /// resetting flags and clears the wake, idle and AFK flags.
    /// </summary>
    private void SoftResetHelper()
    {
        if (WinMgr.GetInstance() != null)
        {
            WinMgr.GetInstance().FinishLoadingBarStep("awake_save_replay");
            WinMgr.GetInstance().HideAfkWin();
        }
        // Each registered entity is notified once; the list is then emptied so the next reset
        // starts with no registrations.
        foreach (EntityController entityController in m_onSoftResetCallbackList)
        {
            entityController.OnSoftReset();
        }
        m_onSoftResetCallbackList.Clear();
        ResetUI();
        StopEverything();
        battleCoroutines.StopAllCoroutines();

        Analytics.EndAllEvents();
        Analytics.GetEvent<LoginEvent>().LoginType("soft_reset");

        // Completely reset missions on soft reset.
        if (RailsMgr.Instance != null)
        {
            RailsMgr.Instance.Reset();
        }

        // A restart is requested, and m_isRestarting is cleared so that the restart can begin.
        m_restartFlag = true;
        m_isRestarting = false;
        GlobalVars.isResetting = true;
        GlobalVars.isWakingUp = false;
        GlobalVars.isPossiblyIdle = false;
        GlobalVars.isPossiblyAFK = false;

        if (QuestMgr.instance != null)
        {
            QuestMgr.instance.StartUpdates();
        }

        if (GlobalVars.allowResetHelperMemoryCorrection)
        {
            MemoryCorrectionCheck();
        }
    }

    /// <summary>
    /// Tears down campaign, windows, tweens and, outside the login keep, pooled objects and
    /// simulated entities, then restarts the initialization coroutines.
    /// </summary>
    public void ResetForChanges()
    {
        DBG.Log("RESET FOR CHANGES");
        // reset for changes based on assetbundle changes
        if (campaignMgr != null)
        {
            campaignMgr.Reset();
        }
        WinMgr.GetInstance().Reset();
        HOTween.Kill();
        WinMgr.GetInstance().DestroyAll();
        
        // In the login keep, pools and simulated entities are kept.
        if (!isInLoginKeep)
        {
            Util.FlushAllPools();

            if (m_entitiesInSimulation != null)
            {
                foreach (EntityController ec in m_entitiesInSimulation)
                {
                    if (ec != null)
                    {
                        // The object is deactivated first because Unity's Destroy only takes
                        // effect at the end of the frame.
                        ec.gameObject.SetActive(false);
                        Destroy(ec.gameObject);
                    }
                }
                m_entitiesInSimulation.Clear();
            }
        }

        InitCoroutines initCoroutines = this.initCoroutines;

        stuffNeedsHomeReady = false;
        initCoroutines.StopCoroutine(InitOtherGameSystemsOnSoftReset());
        initCoroutines.StartCoroutine(InitOtherGameSystemsOnSoftReset());

        // Window prefabs and the window manager are rebuilt only if they had finished before and
        // are not already being built.
        if (controllerPrefabsReady && !m_initWinControllerPrefabsRunning )
        {
            controllerPrefabsReady = false;
            initCoroutines.StartCoroutine(InitWinControllerPrefabs());
        }

        if (initWinMgrComplete && !m_initWinMgrRunning)
        {
            initWinMgrComplete = false;
            initCoroutines.StartCoroutine(InitWinMgr());
        }
    }

    /// <summary>
    /// Clears the gem modifier, restores the device sleep timeout and stops coroutines running on
    /// this component only; callers stop battle coroutines separately.
    /// </summary>
    private void StopEverything()
    {
        gemModifier = 0;
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
        StopAllCoroutines();
    }

    /// <summary>
    /// Only one cast can be queued. While one is pending, further calls are ignored, so the first
    /// request wins.
    /// </summary>
    public void QueueSpellCast( TagEnum spell, Vector3 isoPosToUse, EntityController ec, bool ignoreCooldown = false )
    {
        if( m_hasQueuedSpellCast == false )
        {
            m_hasQueuedSpellCast = true;
            m_queuedSpellToCast = new SpellMgr.CastSpellConfig();
            m_queuedSpellToCast.spellToCast = spell;

            m_queuedSpellToCast.posX = isoPosToUse.x;
            m_queuedSpellToCast.posY = isoPosToUse.y;
        }
    }


    /// <summary>
    /// Positions are rounded to one decimal before casting, and the rounded values stay in
    /// spellConfig, so the replay command stores the exact position used. For example, 3.14159
    /// becomes 3.1.
    /// </summary>
    public void InternalCastQueuedSpellNow( SpellMgr.CastSpellConfig spellConfig )
    {
        spellConfig.posX = (float)Math.Round(spellConfig.posX, 1);
        spellConfig.posY = (float)Math.Round(spellConfig.posY, 1);

        // The cast result decides the sound, the replay battle start and the spell removal below.
        bool spellCast = SpellMgr.instance.CastSpell(spellConfig.spellToCast, new Vector3(spellConfig.posX, spellConfig.posY, 0));

        if (spellCast)
        {
            AudioMgr.Play(spellConfig.spellToCast, AudioClipAction.Place);

            //Now we tell the battle mgr that the battle should be raging
            if (GetInstance().IsInReplay() && !GetInstance().battleMgr.IsBattleRaging())
            {
                GetInstance().battleMgr.SignalBattleStart();
            }
        }

        // Outside replay playback, a successful cast consumes the spell and saves at once. The
        // command is recorded at the current fixed-update count whether or not the cast succeeded.
        if (m_currentPlayState != GamePlayState.Replay)
        {
            if (spellCast)
            {
                SpellMgr.instance.RemoveSpell(spellConfig.spellToCast);
                GetInstance().SavePlayerModelImmediate();
            }

            if (m_replay != null)
            {
                m_replay.data.AddCommand(new SpellCastReplayCommand(spellConfig), m_fixedUpdateCount);
            }
        }
    }

    public void QueueTroopRequest(TroopRequest tr)
    {
        // Requests are only collected here and cleared in ResetWorld.
        m_troopRequests.Add(tr);
    }

    /// <summary>
    /// Lifts every building off the world grid, then places them again largest footprint first,
    /// each at a free spot searched from the origin. Footprints 3, 1, 2 are placed in the order 3,
    /// 2, 1, so the biggest buildings claim space first.
    /// </summary>
    public void SqueezeBase()
    {
        List<EntityController> squishees = new List<EntityController>();
        foreach (EntityController building in tagQuery.Get(TagEnum.building))
        {
            squishees.Add(building);
            GetInstance().m_world.RemoveObjectBuilding(building);
        }
        squishees.Sort((EntityController bA, EntityController bB) =>
        {
            if (bA.GetFootprintSize() > bB.GetFootprintSize())
                return -1;
            if (bB.GetFootprintSize() > bA.GetFootprintSize())
                return 1;
            return 0;
        } );
        foreach (EntityController squishee in squishees)
        {
            squishee.ForcedUpdateDisplay();
            Vector3 canPlace;
            Util.FindCanPlaceSpot(squishee, out canPlace, Vector3.zero);
            squishee.SetPosition(canPlace);
            GetInstance().m_world.StartObjectBuilding(squishee);
        }

    }

    /// <summary>
    /// Clears the world and all per-world caches: pathing, attack limits, no-troop zones, simulated
    /// entities, grid, area effects, spell cooldowns, id lookup, tag query, troop requests and the
    /// fixed-update counter.
    /// </summary>
    public void ResetWorld()
    {
        GlobalVars.emissaryCounter = 0;
        GlobalVars.isWorldFinishedPopulating = false;
        Util.ResetDebugReferenceTracker();
        GetInstance().Pather.ClearCache();

        AttackLimiter.Reset();

        GameObject gameObject = noTroopsZoneManager.transform.gameObject;
        NoTroopsZoneManager manager = gameObject.GetComponent<NoTroopsZoneManager>();
        manager.Reset();

        if (m_entitiesInSimulation != null)
        {
            foreach (EntityController entityController in m_entitiesInSimulation)
            {
                // Each simulated entity is removed through the normal removal path before the list
                // is cleared.
                RemoveFromSimulation(entityController, true, false);
            }
            m_entitiesInSimulation.Clear();
        }

        m_world.Reset();
        aoeManager.Reset();
        SpellMgr.instance.ResetCooldownTimers();
        TextureUnloadManager.getInstance().OnResetWorld();
        m_entitiesByUniqueId.Clear();
        
        // A new TagQuery replaces the old one; any reference to the old instance still sees the
        // previous world.
        tagQuery = new TagQuery();
        m_troopRequests.Clear();
        m_onHarvestSaveObjects.Clear();
        m_fixedUpdateCount = 0;
        m_combatTestBattle = false;

        // SOFT RESET HACK
        ParticleEffectsMgr.instance.ClearAllParticleSystems();
    }

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public EntityController GetObjectByUniqueId(int id)
    {
        if (m_entitiesByUniqueId.ContainsKey(id))
        {
            return m_entitiesByUniqueId[id];
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// True only when logged in, in an attack state, and neither in a combat test battle nor in god
    /// mode.
    /// </summary>
    public bool ShouldQueuePersist()
    {
        if (IsLoggedIn())
        {
            if (m_combatTestBattle || godMode)
            {
                return false;
            }
            else if (IsInAttackState())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The login keep always allows persistence. Otherwise it requires a login, and is refused in
    /// map editor, replay, combat test or god mode. In an attack it is allowed only for the player
    /// model or against a real person. A replay forces false at the end.
    /// </summary>
    private bool ShouldPersist(bool fromPlayerModel = false)
    {
        if (isInLoginKeep)
        {
            return true;
        }

        bool result = false;

        if (IsLoggedIn())
        {
            if (GlobalVars.inMapEditorMode || m_currentPlayState == GamePlayState.Replay|| m_combatTestBattle || godMode )
            {
                result = false;
            }
            else if (IsInAttackState())
            {
                if (fromPlayerModel || IsAttackingRealPerson())
                    result = true;
                else
                {
                    DBG.Log("Trying to persist in single player but not the player model", DBG.LogSeverity.WARN);
                }
            }
            else
            {
                result = true;
            }
        }
        else
        {
            result = false;
        }

        if (GetInstance().IsInReplay())
        {
            DBG.Log("Trying to persist something during a replay", DBG.LogSeverity.ERROR);
            result = false;
        }

        return result;
    }

    public void AddToSoftResetCallbackList(EntityController ec)
    {
        m_onSoftResetCallbackList.Add(ec);
    }

    public void ResetCampaigns()
    {
        campaignMgr.ResetCampaigns();
    }

    public void ResetEverything()
    {
        // Does nothing before the simulation is initialized or while in the login keep.
        if (!initSimulationComplete || isInLoginKeep)
        {
            return;
        }

        ChangeTileset("default");

        gemModifier = 0;
        initChatComplete = false;
        GlobalVars.inPersistenceError = false;
        m_inputArbitrator.ResetEverything();
        m_combatTestBattle = false;
        forceLogin = false;

        campaignMgr.ResetCampaigns();
        // A fixed seed of 0 makes the random sequence start the same way after every full reset.
        Util.SetGlobalRandomSeed(0);
        QuestMgr.instance.Reset();

        // The player model is reset before the world, and the troop, citizen, battle and spell
        // managers follow the world reset.
        pm.PlayerModelReset();
        troopMgr.Reset();
        ResetWorld();
        
        citizenManager.Reset();
        battleMgr.Reset();
        SpellMgr.instance.Reset(pm);
        RailsMgr.Instance.Reset();
        SpecialDealMgr.instance.ResetDeal();
        // A new list drops every soft-reset registration without notifying the entities.
        m_onSoftResetCallbackList = new List<EntityController>();
    }

    public void CheatResetLibrary()
    {
        // Only the first library found has its research reset.
        List<EntityController> libraries = tagQuery.Get(TagEnum.library);
        if (libraries.Count > 0)
        {
            libraries[0].ResetLibraryResearch();
        }
    }
}
