/*
 * Boots the game's core systems on the Main singleton and rebuilds them on a soft reset. InitCore
 * and InitEarlyUI run straight through, while configs, localization, assets, window prefabs, the
 * window manager and game systems are set up in coroutines that share completion flags.
 * InitWinControllerPrefabs, InitWinMgr and both InitOtherGameSystems variants poll each frame
 * until initConfigsComplete, initAssetsComplete and initLocComplete are set. InitServer picks a
 * server URL and save-data version from the build branch and installs
 * CALLALIOPostAuthFunc_threaded, which appends MD5-derived query arguments using the m_md5
 * instance created in InitCore. BundleSyncTick drives the loading UI from the asset bundle
 * downloader's state and can clear initAssetsComplete again while bundles download.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml;
using System.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using JsonFx.Json;
using Debug = UnityEngine.Debug;
using Cyletix.Chat;

public partial class Main : MonoBehaviour
{
    public void ResetScreenTimeout()
    {
        // InitCore and SharedInitOtherGameSystems set NeverSleep, so this only schedules a restore
        // when the device is held awake; if the timeout is already the system setting, nothing
        // starts.
        if (Screen.sleepTimeout != SleepTimeout.SystemSetting)
        {
            StartCoroutine(_ResetScreenTimeout());
        }
    }
    
    IEnumerator _ResetScreenTimeout()
    {
        // The screen stays awake for 30 more seconds before the platform's own sleep timeout
        // applies again.
        yield return new WaitForSeconds(30.0f);
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }
    
    void DoMapEditResumeCheck()
    {
        // The flag persists in the local profile, so an edit that was still flagged when the app
        // last stopped offers to resume on the next start; it defaults to false when never
        // written.
        bool shouldShowPopup = IOUtil.ReadBoolFromLocalProfileRoot( GlobalVars.MAP_EDIT_KEY, false );
        
        if( shouldShowPopup )
        {
            WinMgr.GetInstance().ShowOkCancelPopup( "Continue map edit?", "Would you like to continue your map edit?",
                 // ok
                 (System.Action)delegate(){
                   
                   // The saved edit is JSON stored under MAP_EDIT_KEY, used both as the file name
                   // and the folder; both "entityPositions" and "entitiesToBePlaced" must be
                   // present, because indexing a Dictionary with a missing key throws.
                   Dictionary<string,object> mapData = JsonReader.Deserialize<Dictionary<string,object>>( IOUtil.ReadTextFile(IOUtil.GetLocalFilePath(GlobalVars.MAP_EDIT_KEY, GlobalVars.MAP_EDIT_KEY)));
                   MapEditorData data = new MapEditorData();
                   data.entityPositions = JsonReader.CoerceType<List<EntityPosition>>(mapData[ "entityPositions"]);
                   data.entitiesToBePlaced = JsonReader.CoerceType<List<int>>(mapData[ "entitiesToBePlaced"]);
                   
                   // Editor mode is started before the saved data is handed over, so
                   // ResumeMapEditing works on an editor that is already active.
                   WinMgr.GetInstance().mapEditorWin.GetComponent<MapEditorWinController>().StartMapEditorMode();                   
                   WinMgr.GetInstance().mapEditorWin.GetComponent<MapEditorWinController>().ResumeMapEditing( data );
                    
                 },
                // cancel
                 (System.Action)delegate(){
                    // Declining clears the flag so the prompt is not shown again on the next
                    // check.
                    IOUtil.WriteBoolToLocalProfileRoot(GlobalVars.MAP_EDIT_KEY, false);
                } );
        }   
    }

    private IEnumerator ChatTick()
    {
        // Polls the chat system four times a second for as long as the coroutine runs; it never
        // ends by itself and stops only when stopped or when its MonoBehaviour is disabled or
        // destroyed.
        while (true)
        {
            CTChat.Update();
            yield return new WaitForSeconds(.25f);
        }
    }
    
    void InitCore()
    {
        // The device is kept awake during startup; ResetScreenTimeout later hands control back to
        // the system setting.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        // The singleton is set first so any later call to GetInstance during init finds this
        // object.
        m_instance = this;

        // BuildVersion must exist in the loaded scene; a missing one leaves buildVersion null and
        // Init throws.
        buildVersion = (BuildVersion)FindObjectOfType(typeof(BuildVersion));
        buildVersion.Init();
        if (adjustObject != null)
        {
            adjustObject.StartUp();
        }

        dataVersion = DataVersion.GetInstance();
        dataVersion.Init();

        // Overwrite data with build in certain static circumstances.
        if (dataVersion.VersionMajor < buildVersion.VersionMajor)
        {
            // When the build's major version is newer than the stored data version, the data
            // version is moved up and its minor set to -1. Example: data 3.7 with build 4 becomes
            // 4 with minor -1, which InitConfigs then uses in the download name "4_-1.xml.gz".
            dataVersion.VersionMajor = buildVersion.VersionMajor;
            dataVersion.VersionMinor = -1;
        }

        // Set up static system classes
        BlobDesc.StaticInit(SaveDataUtil.NEW_DEV_SAVE_VERSION);
        Tag.StaticInit();

        // Registers a handler for exceptions that nothing else catches anywhere in the app domain.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException; // This is all that needs to be done for unexpected exceptions.

        MainThreadQueue.Initialize();
        Util.InitPRNG();

        // Fresh collections are created here, so running InitCore again discards any entity
        // lookups and soft-reset callbacks held before.
        m_entitiesByUniqueId = new Dictionary<int,EntityController>();
        miscMessagesMgr = new MiscMessageMgr();
        flavorText = new FlavorTextMgr();

        m_inputArbitrator = new GameInputArbitrator();
        m_inputArbitrator.Init();

        InputFilter.Init(); // Static initializer, will initialize necessary events and listeners.

        m_onSoftResetCallbackList = new List<EntityController>();

        gameObject.AddComponent<RailsMgr>();
        
        // Shared by the request signer, so this must run before InitServer installs
        // CALLALIOPostAuthFunc_threaded.
        m_md5 = MD5.Create();
    }

    /// <summary>
    /// Copies the persisted "useSplunk" flag into both the cached setting and the global switch; an
    /// unset value reads as "false".
    /// </summary>
    void InitializeReportingSetting()
    {
        // Local Profile should be initialized by this point in bootstrap.
        bool useSplunk = Convert.ToBoolean(IOUtil.ReadValueFromLocalProfile("useSplunk", "false"));

        SplunkConfigSetting = useSplunk;
        GlobalVars.WriteToSplunk = useSplunk;
    }

    void RememberReportingSetting()
    {
        // Local profile root might not be initialized here because it's initialized when the user logs in
        if (SplunkConfigSetting != GlobalVars.WriteToSplunk)
        {
            IOUtil.WriteValueToLocalProfile("useSplunk", GlobalVars.WriteToSplunk.ToString());
            SplunkConfigSetting = GlobalVars.WriteToSplunk;
        }
    }

    void InitPathingAndAI()
    {
        // 0.5 is this step's weight in the loading bar, matched to the FinishLoadingBarStep call
        // with the same step name.
        WinMgr.GetInstance().StartLoadingBarStep("InitPathingAndAI", 0.5f);
        PathingHelper.m_showDebug = pathDebug;
        PriorityTree.StaticInit();
        NemesisPathing.Path.StaticInit();
        NemesisPathing.AStarNode.StaticInit();

        // initializes custom pathing evaluators
        PathEvaluatorMgr.StaticInit();
        PathingHelper.StaticInit();
        WinMgr.GetInstance().FinishLoadingBarStep("InitPathingAndAI");

        // The pathing queue processor starts only after every pathing static init above has run,
        // and it is owned by initCoroutines rather than by this component.
        initCoroutines.StartCoroutine(PathingHelper.ProcessPathingQueue());
    }

    IEnumerator InitOtherGameSystemsOnSoftReset()
    {
        // Marks a soft-reset init as pending; SharedInitOtherGameSystems clears this flag when it
        // finishes.
        m_initOtherGameSystemsOnSoftResetRunnning = true;

        // Besides waiting for configs, assets and localization, this also waits while the
        // application-start init is running, so the two shared inits never overlap.
        while (!initConfigsComplete || !initAssetsComplete || !initLocComplete || m_initOtherGameSystemsRunning)
        {
            yield return 0;
        }

        // Unlike the application-start path, the soft reset does not call CreateOtherGameSystems
        // and reinitializes the managers that already exist.
        SharedInitOtherGameSystems();

        yield return 0;
    }

    void CreateOtherGameSystems()
    {
        ParticleEffectsMgr.instance = new ParticleEffectsMgr();
        AchievementMgr.instance = new AchievementMgr();
        replayTester = new ReplayTester();
        aoeManager = new AoeManager();
        Camera.main.gameObject.AddComponent<LineDebugRenderer>();


        citizenManager = gameObject.AddComponent<CitizenManager>();
        m_troopRequests = new List<TroopRequest>();
        m_delayedNavGridUpdates = new List<Bounds>();
        tagQuery = new TagQuery();

        // In the login keep no new world or entity set is created, so the pathfinder below is
        // built on whatever m_world already holds; SharedInitOtherGameSystems creates the entity
        // set later if it is still null.
        if (!isInLoginKeep)
        {
            m_world = new World();
            m_entitiesInSimulation = new HashSet<EntityController>();
        }

        NemesisPathing.Astar aStarPath = gameObject.AddComponent<NemesisPathing.Astar>();
        // The pathfinder gets the world here and again in SharedInitOtherGameSystems, so it
        // follows a world that is re-created or reinitialized later.
        aStarPath.Init(m_world);
        m_astarWithCaching = new NemesisPathing.AstarWithCaching(aStarPath);

        tk2DSpriteAnimMgr = (tk2DAnimMgr)FindObjectOfType(typeof(tk2DAnimMgr));

        // Init change flags
        int saveBlobCount = Enum.GetValues(typeof(BlobType)).GetLength(0);
        m_saveBlobsDirty = new bool[saveBlobCount];
        for (int i = 0; i < saveBlobCount; ++i)
        {
            m_saveBlobsDirty[i] = false;
        }

        // Camera input comes from the arbitrator created in InitCore, so InitCore must run first.
        m_cameraInputHandler = m_inputArbitrator.GetCameraHelper();

        troopMgr = new TroopMgr();
        campaignMgr = new CampaignMgr();
        SpellMgr.instance = new SpellMgr();
        TimedQuestMgr.instance = new TimedQuestMgr();
        
        battleMgr = new BattleMgr();
        healthBarMgr = new HealthBarMgr();

        m_updateEntityQueue = new HashSet<EntityController>();
    }

    IEnumerator InitOtherGameSystemsOnApplicationStart()
    {
        // Set before waiting so a soft reset requested during startup keeps waiting until this
        // finishes.
        m_initOtherGameSystemsRunning = true;

        while (!initConfigsComplete || !initAssetsComplete || !initLocComplete)
        {
            yield return 0;
        }
           
        // Objects are created before the shared init because SharedInitOtherGameSystems calls Init
        // and Reset on them.
        CreateOtherGameSystems();
        SharedInitOtherGameSystems();

        if (!m_initOtherGameSystemsOnSoftResetRunnning)
        {
            // We're coming back from a login keep
            stuffNeedsHomeReady = true;
        }

        // Clearing this lets a pending InitOtherGameSystemsOnSoftReset proceed.
        m_initOtherGameSystemsRunning = false;
        
        yield return 0;
    }

    void SharedInitOtherGameSystems()
    {
        stuffNeedsHomeReady = false;

        battleMgr.Init();
        healthBarMgr.Init();

        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        WinMgr.GetInstance().LoadToolTip();
        
        // Fight speed-up is turned off only on real mobile hardware; editor and desktop runs keep
        // the configured value.
        if (Util.IsReallyMobileDevice())
        {
            GlobalVars.FIGHT_SPEEDUP_ENABLED = false;
        }

        m_currentPlayState = GamePlayState.Home;

        m_fixedUpdateCount = 0;

        // Unity's orthographic size is half the visible height in world units, so this maps one
        // world unit to one pixel. Integer division applies first: a height of 1080 or 1081 both
        // give 540.
        Camera.main.orthographicSize = Screen.height / 2;
        uiCamera.GetComponent<Camera>().orthographicSize = 1;
        
        // Init all the animations
        ConfigMgr.InitMercenarySpriteConfigs();
        ConfigMgr.InitGeneralSpriteConfigs();
        ConfigMgr.InitFaunaSpriteConfigs();
        ConfigMgr.InitCaravanSpriteConfigs();
        ConfigMgr.InitMerchantSpriteConfigs();
        ConfigMgr.InitEmissarySpriteConfigs();
        ConfigMgr.InitEmissaryGuardSpriteConfigs();
        ConfigMgr.InitLeagueBoatSpriteConfigs();
        ConfigMgr.InitRotatingShooterImageConfigs();
        
        SpriteConversionMgr.StaticInit();
        // These managers read from gameConfig, which only exists after InitConfigs, which is why
        // every caller first waits for initConfigsComplete.
        AchievementMgr.instance.Init(gameConfig.achievements);
        SpellMgr.instance.Init(pm);
        QuestMgr.instance.Init(gameConfig.quests);
        TimedQuestMgr.instance.Init(gameConfig.timedQuests);
        MerchantMgr.instance = gameObject.GetComponent<MerchantMgr>();

        PlayerStatusQuery.SetServer(m_server);

        // Outside the login keep, the world is resized to the configured dimensions and registered
        // with Util; inside it, the existing world is kept as is.
        if (!isInLoginKeep)
        {
            m_world.Init(GlobalVars.WorldWidth, GlobalVars.WorldHeight);
            m_world.m_showDebug = gridDebug;
            Util.SetWorld(m_world);
        }
        
        // Offset to the world's center, built from the world's current size. Example: a 100 by 80
        // world gives (50, 40, 0).
        worldOffset = new Vector3(m_world.Width / 2f, m_world.Height / 2f, 0f);

        m_astarWithCaching.GetAstar().SetWorld(m_world);

        if (m_entitiesInSimulation == null)
        {
            m_entitiesInSimulation = new HashSet<EntityController>();
        }

        // Init them all
        m_cameraInputHandler = m_inputArbitrator.GetCameraHelper();
        troopMgr.Init();
        campaignMgr.Reset();
        battleMgr.Reset();
        UpdateDelegate.Start();
        AudioMgr.Initialize();
        // The home-ready flag is set only after every system above is initialized.
        stuffNeedsHomeReady = true;

        m_initOtherGameSystemsOnSoftResetRunnning = false;

        // Allows the network error popup to show again after this init.
        GlobalVars.hasShownNetworkErrorPopup = false;
    }

    IEnumerator InitWinMgr()
    {
        // Cleared at the start so code checking initWinMgrComplete waits through a re-run.
        initWinMgrComplete = false;
        m_initWinMgrRunning = true;

        while (true)
        {
            // Unlike the other waits, this one also needs controllerPrefabsReady from
            // InitWinControllerPrefabs, so the window manager initializes last among the UI steps.
            if (initConfigsComplete && controllerPrefabsReady && initAssetsComplete && initLocComplete)
            {
                WinMgr.GetInstance().Init();
                initWinMgrComplete = true;
                // Reports the WinReady load step to analytics once the window manager is
                // initialized.
                Analytics.GetEvent<LoadStepEvent>().PassStep((int)LoadStep.WinReady);
                
                m_initWinMgrRunning = false;

                yield break;
            }
            yield return 0;
        }
    }

    public void SetBattleConfig(BattleConfig bc)
    {
        m_currentBattleConfig = bc;
    }

    void InitEarlyUI()
    {
        // A GameObject named exactly "WinMgr" must be in the scene; otherwise GetComponent is
        // called on null and throws.
        GameObject winMgr = GameObject.Find("WinMgr");

        // Registers the scene's WinMgr as the instance before anything else calls
        // WinMgr.GetInstance.
        WinMgr.SetInstance(winMgr.GetComponent<WinMgr>());
        WinMgr instance = WinMgr.GetInstance();
        instance.UIRoot = uiRoot;

        terminalHelper = gameObject.AddComponent<TerminalHelper>();
        terminalHelper.InitTerminal(instance.terminalWin.GetComponent<Terminal>());
    }

    IEnumerator InitWinControllerPrefabs()
    {   
        // Cleared first so InitWinMgr holds until the work below is done again.
        controllerPrefabsReady = false;
        m_initWinControllerPrefabsRunning = true;

        while (!initConfigsComplete || !initAssetsComplete || !initLocComplete)
        {
            yield return 0;
        }

        WinMgr.GetInstance().ageUpWin.transform.localScale = new Vector3(1, 1, 1);
        WinMgr.GetInstance().debugMessageWin.transform.localScale = new Vector3(1, 1, 1);
        WinMgr.GetInstance().debugMessageWin.SetActive(true);
        WinMgr.GetInstance().globalMessageWin.transform.localScale = new Vector3(1, 1, 1);
        
        // The HUD's citizen and crown buttons are exposed through WinMgr under other names so code
        // can reach them from there.
        WinMgr.GetInstance().addCitizenButton = WinMgr.GetInstance().hudWin.addCitizensButton;
        WinMgr.GetInstance().addGemButton = WinMgr.GetInstance().hudWin.addCrownsButton;
        DebugTextDisplay.staticDebugLabel = WinMgr.GetInstance().hudWin.debugTextLabel;
        WinMgr.GetInstance().hudWin.gameObject.SetActive(true);
                
        // Setting this lets InitWinMgr, which also checks the loading flags, continue.
        controllerPrefabsReady = true;
        m_initWinControllerPrefabsRunning = false;

        yield return 0;
    }

    void InitServer()
    {
        // Defaults apply to any branch not listed below, and to the branch that only logs: the
        // base URL and an unchanged save version.
        string serverURL = TELRILIO_BASE_URL;
        string appURL = TELRILIO_GAME_NAME_CALLALIO;

        switch (buildVersion.Branch)
        {
            case BuildVersion.BuildBranch.Dev:
                DBG.Log("Executing client from DEV branch", DBG.LogSeverity.INFO,DBG.Category.System);
                // Each branch picks a server URL and adds its own offset to the dev save version.
                // BlobDesc.StaticInit in InitCore received the value it had at that point, and
                // automation can replace the result below.
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 10000;
                break;
            case BuildVersion.BuildBranch.QA:
            case BuildVersion.BuildBranch.QAADK:
            case BuildVersion.BuildBranch.QA2:
            case BuildVersion.BuildBranch.QA2ADK:
            case BuildVersion.BuildBranch.One0One:
            case BuildVersion.BuildBranch.OneOne:
            case BuildVersion.BuildBranch.OneTwo:
            case BuildVersion.BuildBranch.OneThree:
                DBG.Log("Executing client from QA branch", DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_QA_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 20000;
                break;
            case BuildVersion.BuildBranch.QA1:
            case BuildVersion.BuildBranch.QA1ADK:
            case BuildVersion.BuildBranch.OneFour:
                DBG.Log("Executing client from QA1 branch", DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_QA_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 25000;
                break;
            case BuildVersion.BuildBranch.Automation:
                DBG.Log("Executing client from Automation branch",DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_QA2_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 30000;
                break;
            case BuildVersion.BuildBranch.QAPROD:
                DBG.Log("Executing client from Automation branch",DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_QA_PROD_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 30000;
                break;
            case BuildVersion.BuildBranch.Live:
            case BuildVersion.BuildBranch.LiveADK:
                DBG.Log("Executing client from LIVE branch", DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_LIVE_SERVER;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 30000;
                break;
            case BuildVersion.BuildBranch.ThirtyThirty:
                DBG.Log("Executing client from 3030 branch", DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_3030BASE_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 40001;
                break;
            case BuildVersion.BuildBranch.VTrinh:
                DBG.Log("Executing client from DevD branch", DBG.LogSeverity.INFO,DBG.Category.System);
                break;
            case BuildVersion.BuildBranch.Internal:
                DBG.Log("Executing client from Internal Pool", DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_QA_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 20000;
                break;
            case BuildVersion.BuildBranch.FFBETA:
                DBG.Log("Executing client from FFBETA Pool",DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_3030BASE_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 50000;
                break;
            case BuildVersion.BuildBranch.FFHOTFIX:
                DBG.Log("Executing client from FFHOTFIX Pool",DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_3030BASE_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 70000;
                break;
            case BuildVersion.BuildBranch.TagDev:
                DBG.Log("Executing client from TagDev Pool",DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_TAG_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 50000;
                break;
            case BuildVersion.BuildBranch.AndyDev:
                DBG.Log("Executing client from DevA Pool",DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_ANDY_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 20000;
                break;
            case BuildVersion.BuildBranch.ScottDev:
                DBG.Log("Executing client from DevB Pool",DBG.LogSeverity.INFO,DBG.Category.System);
                serverURL = TELRILIO_SCOTT_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 50000;
                break;
            case BuildVersion.BuildBranch.TELRILIO:
                DBG.Log("Executing client from TELRILIO master branch", DBG.LogSeverity.INFO, DBG.Category.System);
                serverURL = TELRILIO_ERIC_SERVER;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 10000;
                break;
            case BuildVersion.BuildBranch.SteveDev:
                DBG.Log("Executing client from DevC Pool", DBG.LogSeverity.INFO, DBG.Category.System);
                serverURL = TELRILIO_STEVE_URL;
                SaveDataUtil.NEW_DEV_SAVE_VERSION += 50000;
                break;
        }
                
        // When automation overrides the server, its URL and data version replace whatever the
        // branch switch chose.
        if (AutomationMaster.IsAutomationMode && AutomationMaster.IsServerOverride)
        {
            serverURL = AutomationMaster.ServerBaseUrl;
            SaveDataUtil.NEW_DEV_SAVE_VERSION = AutomationMaster.ServerDataVer;
        }
        
        DBG.Log("Using TELRILIO login", DBG.LogSeverity.INFO);
        qstart = DateTime.Now;
        m_server = new ServerNXMREST();
        ClanRaidMapModel.SetServer(m_server);

        ServerInitValues sInit = new ServerInitValues();        
        sInit.apiVersion = 2;

        // append a trailing slash
        sInit.baseURL = serverURL + "/";
        sInit.appURLPrefix = appURL + "/"; // boilerplate to future proof us
        // Ship builds send the major version followed by "10000" as text. Example: major 5 gives
        // "510000". Other builds always send "1".
        if (GlobalVars.isShipBuild)
        {
            sInit.appVersion = buildVersion.VersionMajor.ToString();
            sInit.appVersion += "10000";
        }
        else
        {
            sInit.appVersion = "1";
        }
        sInit.configVersion = "2";
        sInit.buildHash = TELRILIO_BUILD_HASH;
        sInit.s3URL = S3_CONFIG_URL;
        sInit.isToolServer = false;
        // Every request the server builds goes through this function, which may add signing
        // arguments to its URL.
        sInit.auth_func = CALLALIOPostAuthFunc_threaded;

        m_server.Init(sInit);
    }

    private string CALLALIOPostAuthFunc_threaded(string URLtoUse, ServerTransportData data, byte[] postData)
    {
        // Requests that carry no auth data go out unchanged.
        if (!data.SendsCALLALIOServerAuthData)
        {
            // No encryption needed
            return URLtoUse;
        }

        ///////////////////
        // Do Init
        int playerId = data.CALLALIOAuthPlayerId;
        // The current UTC tick count salts every value below, so each call produces different
        // arguments. XOR with the tick count hides the player id in argument a, and the cast keeps
        // only the low 32 bits of ticks.
        long ticks = DateTime.UtcNow.Ticks;
        long encPlayerId = ticks ^ playerId;
        int encTicks = (int)ticks;
        // The player's gem total is XORed with the 32-bit tick value and sent as argument b.
        int encgem = data.CALLALIOAuthPlayerModel.GetTotalStat(TagEnum.GEMS) ^ encTicks;

        // Signed string is "gems:playerId:ticks" with the encoded gems and the raw id. Example:
        // encgem 12345, player 77, encTicks 99 gives "12345:77:99".
        string ArgumentsToSign = string.Format("{0}:{1}:{2}", encgem, playerId, encTicks);

        byte[] tohash = System.Text.Encoding.UTF8.GetBytes(ArgumentsToSign);
        byte[] argHash = m_md5.ComputeHash(tohash);
        byte[] postDataHash = m_md5.ComputeHash(postData);

        // The first four MD5 bytes of the arguments and of the post body are added pairwise as
        // signed bytes, each in -256 to 254, and shifted into descending byte positions before
        // being summed.
        int encArgsHash = (((sbyte)argHash[0] + (sbyte)postDataHash[0]) << 24) + 
            (((sbyte)argHash[1] + (sbyte)postDataHash[1]) << 16) + 
            (((sbyte)argHash[2] + (sbyte)postDataHash[2]) << 8) + 
            (((sbyte)argHash[3] + (sbyte)postDataHash[3]));

        int verif1 = 0;
        // Masking with 0xFFFE keeps only bits 1 to 15 of the combined value, then ORs in verif1,
        // which is 0, so bit 0 is always clear in argument c.
        encArgsHash = (encArgsHash & 0xFFFE) | verif1;

        int sumOfBytes = 0;
        // Adds the 16 MD5 bytes of the post body as signed values, giving a sum from -2048 to
        // 2032, then XORs it with the 32-bit tick value.
        foreach (byte b in postDataHash)
        {
            sbyte sb = (sbyte)b;
            sumOfBytes += sb;
        }
        sumOfBytes ^= encTicks;

        int indexOfDomain = URLtoUse.IndexOf("//");
        int indexOfPath = URLtoUse.IndexOf("/", indexOfDomain + 2);

        string adjustedUrl = URLtoUse;
        // Only the path is hashed, without scheme, host or query. The example URL above hashes
        // "/app/call".
        if (URLtoUse.Contains("?"))
        {
            int indexofQuestionmark = URLtoUse.IndexOf("?");
            adjustedUrl = URLtoUse.Substring(indexOfPath, indexofQuestionmark - indexOfPath);
        }
        else
        {
            adjustedUrl = URLtoUse.Substring(indexOfPath);
        }

        byte[] tohash2 = System.Text.Encoding.UTF8.GetBytes(adjustedUrl);
        byte[] urlHash = m_md5.ComputeHash(tohash2);
        
        int sumOfBytes2 = 0;
        // Same signed byte sum as for the post body, applied to the path's MD5 and also XORed with
        // the tick value.
        foreach (byte b in urlHash)
        {
            sbyte sb = (sbyte)b;
            sumOfBytes2 += sb;
        }
        sumOfBytes2 ^= encTicks;

        // verif2 takes the high 16 bits of the body sum and the low 16 bits of the path sum;
        // encVerif2 takes the opposite halves. Because 0xFFFF0000 is unsigned, the masks are
        // computed as long before the cast back to int.
        int verif2 = (int)(((sumOfBytes & 0xFFFF0000) | (sumOfBytes2 & 0x0000FFFF)));

        int encVerif2 = (int)(((sumOfBytes2 & 0xFFFF0000) | (sumOfBytes & 0x0000FFFF)));

        string newArgs = string.Format("a={0}&b={1}&c={2}&d={3}&e={4}", encPlayerId, encgem, encArgsHash, verif2, encVerif2);

        string newURLtoUse;
        // The arguments a to e are appended with "&" if the URL already has a query, otherwise
        // with "?".
        if (URLtoUse.Contains("?"))
        {
           newURLtoUse = string.Format("{0}&{1}", URLtoUse, newArgs);
        }
        else
        {
           newURLtoUse = string.Format("{0}?{1}", URLtoUse, newArgs);
        }

        return newURLtoUse;
    }

    
    IEnumerator InitPurchasing()
    {
        
        // Purchasing starts with callbacks whose bodies are empty, so neither a successful nor a
        // failed init changes any state here.
        m_purchaseMgr = new PurchaseMgr();
        m_purchaseMgr.Init(OnPurchasingInitSuccess, OnPurchasingInitFailure);
        yield return 0;
    }

    void OnPurchasingInitSuccess()
    {
    }

    void OnPurchasingInitFailure()
    {
        
    }

    void InitConfigs(bool download, Dictionary<string,object> data)
    {
        // 1.5 is this step's weight in the loading bar, matched by FinishLoadingBarStep only when
        // a config document was obtained.
        WinMgr.GetInstance().StartLoadingBarStep("InitConfigs", 1.5f);
        XmlDocument xdoc = null;

        // Configs come from the CDN or its local cache only on mobile devices, and only for
        // automated builds or when the XML download is not disabled; otherwise they are assembled
        // from bundled resources.
        if (Util.IsMobileDevice() && (GlobalVars.isAutomatedBuild || !disableXMLConfigDownload))
        {
            string path = IOUtil.GetLocalFilePath(SAVE_CONFIG_NAME, "Configs");
            // A download happens when asked for or when no cached copy exists; otherwise the
            // cached file is read.
            if (download || !File.Exists(path))
            {
                // Needs download

                string xmlData = null;
                
                // The file name combines the asset-bundle branch, the major version and the data
                // minor version. Example: major 4 with minor -1 requests
                // "configs/<branch>/4_-1.xml.gz".
                string fileToDownload = "configs/" + buildVersion.AssetBundlesBranch + "/" + buildVersion.VersionMajor + "_" + dataVersion.VersionMinor + ".xml.gz";
                Response stream = CALLALIOTransferUtility.Download(
                    fileToDownload,
                    CALLALIOTransferUtility.Server.CDN,
                    5);
                
                if (stream.Exception == null)
                {
                    byte[] gzip = stream.Data;
                    byte[] decompressed = Util.DecompressGZIP(gzip);
                    xmlData = System.Text.Encoding.UTF8.GetString(decompressed);
                }
                
                if (xmlData != null)
                {
                    // Write config file so we don't download it every time
                    xdoc = new XmlDocument();
                    // A null resolver keeps XmlDocument from fetching any external resource the
                    // XML refers to.
                    xdoc.XmlResolver = null;
                    xdoc.LoadXml(xmlData);
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                    }
                    // The downloaded config is cached at the local path, so later starts load it
                    // without a download unless one is requested.
                    xdoc.Save(path);
                }
                else
                {
                    // Not found, looks like there's no network :(
                    DBG.Log("Failed to load xml config from s3 \n" + stream.Exception, DBG.LogSeverity.INFO);
                    WinMgr.GetInstance().ShowConfirmPopup(
                        GetInstance().miscMessagesMgr.GetWithLoc("error_connection_title"),
                        GetInstance().miscMessagesMgr.GetWithLoc("error_connection_body"),
                        GetInstance().SoftReset,
                        GetInstance().miscMessagesMgr.GetWithLoc("action_try_again"));
                    // On failure xdoc stays null, so the final block is skipped and
                    // initConfigsComplete stays false, keeping every coroutine that waits on
                    // configs blocked until the user retries through SoftReset.
                    GlobalVars.inPersistenceError = true;
                    Analytics.GetEvent<ErrorEvent>().Error("xml_config_download_error", "InitConfigs", string.Empty);
                    try {
                        Util.ForceSplunkLog("Error download xml config: " + stream.Exception.ToString());
                    } catch (Exception e) {
                        Debug.LogException(e);
                    }
                }
            }
            else
            {
                DBG.Log("Loading config file from cache", DBG.LogSeverity.INFO);
                // Load it up
                xdoc = new XmlDocument();
                xdoc.XmlResolver = null;
                xdoc.Load(path);
            }
        }
        else
        {
            // Local assets load
            xdoc = Util.assembleXML("Config/xmlAssemblyConfig");
        }

        // Local patches and experiments change the document before GameConfig and GlobalVars parse
        // it, so their edits show up in the parsed config.
        if (xdoc != null)
        {
            ApplyLocalXmlPatch(xdoc);
            ApplyExperiments(data, xdoc);

            gameConfig = new GameConfig();
            GameConfig.Initialize(gameConfig, xdoc);
            GlobalVars.Init(xdoc.SelectSingleNode("config/globalVars"));
            WinMgr.GetInstance().TempInitCombatTestStuff(xdoc);
            RememberReportingSetting();
            WinMgr.GetInstance().FinishLoadingBarStep("InitConfigs");
            m_configLoaded = true;
            initConfigsComplete = true;
            // The document is dropped once everything that needs it has read from it.
            xdoc = null;
        }
    }

    void ApplyLocalXmlPatch(XmlDocument source)
    {
        // m_experimentId holds experiment names separated by ';'. Each name maps to
        // Editor/Experiments/<name>.xml under Application.dataPath, and missing files are skipped.
        // Patches apply to the source document in list order, so a later one sees the edits of an
        // earlier one.
        if (!String.IsNullOrEmpty(m_experimentId))
        {
            string [] exps = m_experimentId.Split(';');
            if (exps == null)
            {
                return;
            }

            foreach (string experiment in exps)
            {
                string abPath = Application.dataPath + Path.DirectorySeparatorChar + "Editor" + Path.DirectorySeparatorChar + "Experiments" + Path.DirectorySeparatorChar + experiment + ".xml";
                if (File.Exists(abPath))
                {
                    XmlDocument target = new XmlDocument();
                    target.Load(abPath);
                    ABPatcher.Apply(target, source);
                }
            }
        }
    }

    /// <summary>
    /// Loads the localization.
    /// </summary>    
    IEnumerator InitLocalization(string filename, bool resetForConfig)
    {    
        // With a file name, a fresh loc file is downloaded into the local cache before loading;
        // without one, loading happens only if nothing is loaded yet.
        if (filename != null)
        {
            string filePath = IOUtil.GetLocalFilePath(LocMgr.instance.Language + ".csv", "Loc");
            string path = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(path))
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            string locFileContents = null;
            
            // Example: language "en" and file "loc_v3" request "Loc/<branch>/en/loc_v3.csv.gz",
            // while the local copy is always "en.csv".
            string fileToDownload = "Loc/" + buildVersion.AssetBundlesBranch + "/" + LocMgr.instance.Language + "/"+ filename + ".csv.gz";
            Response stream = CALLALIOTransferUtility.Download(
                fileToDownload,
                CALLALIOTransferUtility.Server.CDN,
                5);
            
            if (stream.Exception == null)
            {
                byte[] gzip = stream.Data;
                byte[] decompressed = Util.DecompressGZIP(gzip);
                locFileContents = System.Text.Encoding.UTF8.GetString(decompressed);
            }
            
            if (locFileContents != null)
            {
                try
                {
                    // A failed write is logged and loading still goes ahead with whatever the
                    // local file holds.
                    File.WriteAllText(filePath, locFileContents);
                }
                catch (Exception ex)
                {
                    DBG.Log(ex.ToString(), DBG.LogSeverity.ERROR);
                }
            }
            else
            {
                DBG.Log("Failed to load loc file from s3 \n" + stream.Exception, DBG.LogSeverity.INFO);
                WinMgr.GetInstance().ShowConfirmPopup(
                    GetInstance().miscMessagesMgr.GetWithLoc("error_connection_title"),
                    GetInstance().miscMessagesMgr.GetWithLoc("error_connection_body"),
                    GetInstance().SoftReset,
                    GetInstance().miscMessagesMgr.GetWithLoc("action_try_again"));
                // Unlike a config failure, a failed loc download still ends with initLocComplete
                // set to true below, so startup is not held back by it.
                GlobalVars.inPersistenceError = true;
                Analytics.GetEvent<ErrorEvent>().Error("loc_download_error", "InitLocalization", string.Empty);
                try
                {
                    Util.ForceSplunkLog("Error download loc file: " + stream.Exception.ToString());
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            // Loads the language file whether or not the download above worked.
            LocMgr.instance.Load(buildVersion.LocWithID);   
        }
        else if (!LocMgr.instance.IsLoaded())
        {
            LocMgr.instance.Load(buildVersion.LocWithID);
        }

        if (m_isRestarting)
        {
            // Only restart once we've loaded both radar and xml config since
            // those two are started asynchronously
            if (m_languageChange || resetForConfig || filename != null)
            {
                ResetForChanges();
            }
        }
        m_languageChange = false;
        // Marks localization as done, which releases the coroutines waiting on initLocComplete.
        initLocComplete = true;
        yield return 0;
    }

    IEnumerator InitAssets()
    {
        GlobalVars.isInAssetBundleFailure = false;

        // Bundles are preloaded when the bundle cache is disabled, or when SD preloading is
        // requested on a low-memory or low-CPU device. In every other case they are not.
        if (!FTUEAssetBundleCache.IsEnabled)
        {
            GlobalVars.Install_ShouldPreloadBundles = true;
        }
        else if (GlobalVars.Install_ShouldSDPreloadBundles && (ScalabilityMgr.IsLowMem() || ScalabilityMgr.IsLowCPU()))
        {
            GlobalVars.Install_ShouldPreloadBundles = true;
        }
        else
        {
            GlobalVars.Install_ShouldPreloadBundles = false;
        }

        if (!DisableAssetBundles)
        {
            // When asked, the local bundle folder is deleted with its contents first; a failed
            // delete is logged as a warning and loading still goes ahead.
            if (NukeAssetBundles && Directory.Exists(AssetBundleDownloader.LOCAL_ASSET_BUNDLE_PATH))
            {
                try
                {
                    Directory.Delete(AssetBundleDownloader.LOCAL_ASSET_BUNDLE_PATH, true);
                }
                catch (Exception exception)
                {
                    DBG.Log("Unable to nuke asset bundles\n\n" + exception, DBG.LogSeverity.WARN);
                }
            }
            
            // Loading starts in the background through callbacks; this coroutine does not wait for
            // it.
            AssetBundleDownloader.LoadFromCacheOrDownload(OnAssetBundlesSuccess, OnAssetBundlesFailed);

            if (GlobalVars.Install_ShouldPreloadBundles)
            {
                // When preloading, BundleSyncTick takes over the loading UI and decides when
                // initAssetsComplete is set.
                ForceSyncBundles = true;
            }
        }
        else
        {
            // With bundles disabled, assets count as ready at once.
            initAssetsComplete = true;
        }
        yield return 0;
    }

    void BundleSyncTick()
    {
        // Sync is turned off and does nothing whenever bundles are disabled.
        if (DisableAssetBundles)
        {
            ForceSyncBundles = false;
            return;
        }

        if (ForceSyncBundles)
        {
            WinMgr winMgr = WinMgr.GetInstance();
            LoadingWinController loadingWin = winMgr.loadingWin;

            // If we're downloading, we want the "going to behind" message to appear since what's downloading may be required.
            if (AssetBundleDownloader.Status == AssetBundleDownloader.State.Downloading)
            {
                // While downloading, the buffer timer is reset to its full value on every tick, so
                // it starts counting only after downloading stops.
                m_assetBundleDownloadingBufferTimeLeft = GlobalVars.TIME_BEHIND_FOR_ERROR;
                m_inAssetBundleDownloadingBufferTime = true;
            }
            
            switch (AssetBundleDownloader.Status)
            {
                case AssetBundleDownloader.State.Idle:
                case AssetBundleDownloader.State.Communicating:
                case AssetBundleDownloader.State.Verifying:
                case AssetBundleDownloader.State.Downloading:
                    // Any state before Complete clears initAssetsComplete, which holds back every
                    // init waiting on assets even if it was already set.
                    initAssetsComplete = false;
                    
                    if (!GlobalVars.Install_ShouldPreloadBundles)
                    {
                        WinMgr.GetInstance().SetLoadingWinActive(true);
                    }
                    else
                    {
                        WinMgr.GetInstance().SetLoadingWinActiveGameStart(true);
                        WinMgr.GetInstance().SetLoadingGlobeWinActive(true);
                    }

                    int AssetBundleCount = AssetBundleDownloader.Overall;
                    // Shown progress is the zero-based Progress plus one, clamped to the total.
                    // Example: Progress 2 of 10 shows "3/10" and fills the bar to 0.3.
                    int AssetBundleProgress = Mathf.Clamp(AssetBundleDownloader.Progress + 1, 0, AssetBundleCount);
                    // The label and bar update only when a total is known and not while verifying.
                    // The label key is built from the state name, such as
                    // "asset_bundle_downloader_Downloading".
                    if (AssetBundleCount > 0 && AssetBundleDownloader.Status != AssetBundleDownloader.State.Verifying)
                    {
                        loadingWin.tipLabel.text = string.Format("{0} ({1}/{2})", miscMessagesMgr.GetWithLoc("asset_bundle_downloader_" + AssetBundleDownloader.Status), AssetBundleProgress, AssetBundleCount);
                        winMgr.ShowSecondaryLoadingBar((float)AssetBundleProgress / (float)AssetBundleCount);
                    }
                    break;
                case AssetBundleDownloader.State.Complete:
                    // Loading windows are hidden only after the world has finished populating;
                    // otherwise they stay up.
                    if (GlobalVars.isWorldFinishedPopulating)
                    {
                        winMgr.SetLoadingWinActive(false);
                        winMgr.SetLoadingGlobeWinActive(false);
                    }

                    initAssetsComplete = true;
                    // Sync stops on completion, so the loading UI is no longer driven from here.
                    ForceSyncBundles = false;
                    break;
                case AssetBundleDownloader.State.Error:
                    // On error nothing changes and ForceSyncBundles stays set, so every later tick
                    // checks the state again.
                    break;
            }
        }
    }

    /// <summary>
    /// Success callback given to LoadFromCacheOrDownload; its body is empty, so completion is
    /// picked up by BundleSyncTick, and only while ForceSyncBundles is set.
    /// </summary>
    void OnAssetBundlesSuccess()
    {
    }
}
