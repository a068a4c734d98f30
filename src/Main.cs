using UnityEngine;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pathfinding;
using Pathfinding.Serialization.JsonFx;
using Priority_Queue;
using Holoville.HOTween;

public partial class Main : MonoBehaviour
{
/// CONSTS

#region constants
    public const float SPACINGFACTOR = 2;       // scalar to accomodate that our tile width is 128, but height is 64

    public const float RANGE_RADIUS_GRAPHIC = 3.5f;

    public static string MAIN_THREAD_NAME
    {
        get;
        private set;
    }

    /// <summary>
    /// Pathfinding grid size. The values ASTAR uses are inclusive, meaning an array would be filled 0 to 60
    /// </summary>
    public const int PATHFINDING_GRID_SIZE = 60;

    public const float Z_BACKGROUNDLAYER = 800f;

    public const float Z_TERRAIN_LAYER = 770f;

    public const float Z_OUTERWORLD_LAYER = 750f;

    public const float Z_DECORATION_SPLAT_LAYER = 720f;
    public const float Z_BUILDING_SPLAT_LAYER = 700f;
    public const float Z_NO_TROOPS_ZONE_LAYER = 690f;
    public const float Z_OBJECT_SPLAT_LAYER = 680F;
    public const float Z_TOP_SPLAT_LAYER = 676f;
    public const float Z_FOOTPRINT_LAYER = 670f;
    public const float Z_SHADOW_LAYER = 650f;

    public const float Z_OBJECT_SUB1_LAYER = 620f;
    public const float Z_FOREST_LAYER = 600f;
    public const float Z_OBJECT_LAYER = 600f;
    public const float Z_OBJECT_ADDON01_LAYER = 570f;
    public const float Z_OBJECT_ADDON02_LAYER = 530F;

    public const float Z_PROJECTILES_LAYER = 500;

    public const float Z_BUBBLE_TEXT_LAYER = 300f;

    public const float Z_PARTICLES_LAYER = 100f;

    public const float Z_GLOBAL_MESSAGE_LAYER = 200f;

    public static string DOWNLOADED_FILES_SUBDIR = "downloadedfiles";

    public static string PROFILE_DEVICE_STRING = "device";

    public const float FIXED_UPDATE_TIME = 0.13f;                                               // Fixed update rate.

    public const string TELRILIO_BASE_URL = "http://203.0.113.10";                                   // Sandbox.
    public const string TELRILIO_3030BASE_URL = "http://203.0.113.11";                               // 30x30
    public const string TELRILIO_QA_URL = "http://203.0.113.12";                                     // QA node
    public const string TELRILIO_QA2_URL = "http://qa2.example";
    public const string TELRILIO_QA_PROD_URL = "http://203.0.113.13";                                // QA nod pointint to production data
    private const string TELRILIO_LB_URL = "http://203.0.113.14";                                    // Load balacer testing
    private const string TELRILIO_TAG_URL = "http://203.0.113.15";                                   // QA node
    private const string TELRILIO_ANDY_URL = "http://203.0.113.16";                                  // QA node
    private const string TELRILIO_SCOTT_URL = "http://203.0.113.17";                                 // QA node
    public  const string TELRILIO_ERIC_SERVER = "http://203.0.113.18";                               // Dev server
    public const string TELRILIO_LIVE_SERVER = "http://live.example";                                // Lauch server
    private const string TELRILIO_STEVE_URL = "http://203.0.113.19";                                 // Dev server

    private const int TELRILIO_SERVER_VERSION = 2;
    
    
    /// The location of S3
    public const string S3_CONFIG_URL = "https://sample-bucket.example";
    /// The base bucket
    public const string S3_BUCKET = "sample-bucket";
    /// Sub folder within the base bucket
    public const string S3_FOLDER = "configs";
    
    /// The local name of the config file
    public const string SAVE_CONFIG_NAME = "xmlConfig.xml";

    /// Used as the client/app version parameter sent with all requests to the server 
    private const string TELRILIO_GAME_NAME_CALLALIO = "callalio";             // Client version identifier 

    /// If this differs from the version returned by the server config call, we ask the player to update.
    private const string TELRILIO_APP_VERSION = "1";                 // Client version identifier 

    /// If this differs from the version returned by the server config call, we download a new config file.
    private const string TELRILIO_CONFIG_VERSION = "2";            // Client version identifier

    /// Used by config service
    private string TELRILIO_BUILD_HASH = "1";  // This only gets set to anything other than "1" on the dev build

    /// Version of the game's data persistence mechanism. 
    private const int TELRILIO_3030DATA_VERSION = 89;                // Client version identifier 

    /// SAVE_COOLDOWN abstracts away all the overriding cooldowns for persisting player or world data. All of these values should be the same.
    /// If that cooldown expires, and data would be persisted, this value also gets set to its maximum.
    /// So to change the frequency or persisting player and world data, change this value.
    public static double SAVE_COOLDOWN = 6.0;                  // in seconds

#if UNITY_IOS
    public static string APP_STORE = "APP_STORE";
#elif UNITY_ANDROID
    public static string APP_STORE = "GOOGLE_PLAY";
#elif UNITY_BLACKBERRY
    public static string APP_STORE = "BLACKBERRY_WORLD";
#else
    public static string APP_STORE = "NO_STORE";
#endif

    // A empty list of entity controllers
    public static List<EntityController> EmptyControllerList = new List<EntityController>();

    public static string COLLISION_LAYER_UNITS = "collision_layer_units";
    public static string COLLISION_LAYER_BUILDINGS = "collision_layer_buildings";
    public static string COLLISION_LAYER_PLAY_AREA = "collision_layer_play_area";
    public static string COLLISION_LAYER_SPAWN_AREA = "collision_layer_spawn_area";
    public static string COLLISION_LAYER_GROUND = "collision_layer_ground";
    public static string COLLISION_UI_PREFABS = "UIPrefabs";
    public static string COLLISION_LAYER_IGNORE_RAYCAST = "Ignore Raycast";
    public static string COLLISION_LAYER_NO_TROOPS_ZONE = "collision_layer_no_troops_zone";

    // total milliseconds for cooldwon NOTE: These are really seconds, even though we are doing things in milliseconds
    public static double SHORT_ATTACK_WAIT_TIME = 45.0;

    // This is the one referred to the most, but it is actually an incorrect name, since the cooldown includes shorter duration raids as well.
    // It should say "the last time the player raided anything".
    public static double ATTACK_WAIT_TIME = 180.0;

    public static double PENDING_ATTACK_WAIT_TIME = 300.0;

    public static float ACTIVE_HEARTBEAT_TIME = 30.0f;

    public static object inPersistenceErrorLock = new object();

    public static bool godMode = false;

    public bool GodMode
    {
        get
        {
            return godMode;
        }
    }

    // Keep track of whether network connection is across WAN or is strictly LAN
    public bool OTA 
    {
        get 
        {
            if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            {
                return true;
            }
            return false;
        }
    }

    public bool LAN
    {
        get
        {
            if (Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork)
            {
                return true;
            }
            return false;
        }
    }

    public bool InCombatTest
    {
        get;
        set;
    }

    private static bool m_needsMeshRebuild = false;

    private static object TimeLock = new object();

    private static  long serverTimeAtLogin = -1;

    public static DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static double timeOffset = 0;

    // Should the save mechanism flag all towns as a level 1?
    public static bool forceLevelZeroToOneOnSave = false;

    private static List<EntityController> m_onHarvestSaveObjects = new List<EntityController>();

    public static HashSet<string> maxConversions = new HashSet<string>();

    private int currentLoadSequence = -1;
#endregion

/// SHORTCUTS

#region shortcuts

    public Main.GamePlayState State { get { return m_currentPlayState; } }
    
    public ServerNXMREST GetServer()
    {
        return m_server;
    }

    public World GetWorld()
    {
        return m_world;
    }

    public void SetTimeOffset(double time)
    {
        timeOffset = time;
    }

#endregion

/// VARIABLES
#region declarations

    // App-level flags
    public bool runInBackground = true;
    public bool SoftResetOnResume = true;

    public bool TimeCheatProtection = true;

    public bool EnableExperiments = true;

    // Is the login service in use?
    public bool forceLogin = false;

    public PurchaseMgr m_purchaseMgr;

    public System.Security.Cryptography.MD5 m_md5;

    private bool m_needToForceUpdate = false;

    public string notificationId = String.Empty;
    public string notificationRecipientId;
    public string notificationMessage;

    // build and data version
    public BuildVersion buildVersion;
    public DataVersion dataVersion;

    // world objects 
    public World m_world;

    // world state - initialize next to loading screen, then world view or village view
    private GamePlayState m_currentPlayState = GamePlayState.None;

    // player
    public Player player = null;

    [SerializeField]
    private string m_experimentId = String.Empty;
    private int userId = -1;

    public bool loadDevStartingMap = false;
    private bool initAutoLoginDetectComplete = false;
    private bool initChatComplete = false;
    private bool m_softReset = false;

    // models
    public PlayerModel pm;
    public PlayerStatusModel psm;

    // maps
    public GameObject tilesets = null;

    // Debugging tools
    public bool pathDebug = false;
    public bool gridDebug = false;
    public bool isInDebugInterrupt = false;
    public bool isWaitingTerminalCommand = false;
    public bool hasBeenDebugInterrupted = false;
    private bool m_inAssetBundleDownloadingBufferTime = false;
    private float m_assetBundleDownloadingBufferTimeLeft = 0.0f;

    private bool m_saveObjectsFlag = false;

    public bool newPlayer = false;

    private bool m_dirty = false;

    private static Main m_instance = null;

    public BattleCoroutines battleCoroutines;

    public CitizenManager citizenManager;

    private HashSet<EntityController> m_entitiesInSimulation;

    private Queue<EntityController> m_entitiesToAddQueue = new Queue<EntityController>();

    public TerminalHelper terminalHelper;

    private bool initSimulationComplete = false;

    private static double localTimeAtLogin;
    private static bool timeCheatingDetected = false;
    private static int loginTimeElapsedTime;

    private bool devLoginMode = false;

    private bool initAssetsComplete = false;
    private bool SplunkConfigSetting = false;

    public AoeManager aoeManager;

    // Replay utility
    public ReplayTester replayTester;

    // Managers
    public HealthBarMgr healthBarMgr;
    public MerchantMgr merchantMgr;
    public TroopMgr troopMgr;
    public CampaignMgr campaignMgr;
    public BattleMgr battleMgr;
    public MiscMessageMgr miscMessagesMgr;
    public FlavorTextMgr flavorText;

    public GameObject debugFPS;
    public bool initialAutoLoginComplete;
    public Vector3 worldOffset;

    private int m_fixedUpdateCount;
    private List<TroopRequest> m_troopRequests;
    private List<Bounds> m_delayedNavGridUpdates;

    // scene objects
    public GameObject worldBody;
    public GameObject uiCamera;
    public GameObject uiRoot;
    public Adjust adjustObject;

    [SerializeField]
    private GameInputArbitrator m_inputArbitrator;
    private CameraHelper m_cameraInputHandler;

    public GameObject noTroopsZoneManager;

    private NemesisPathing.AstarWithCaching m_astarWithCaching;

    public tk2DAnimMgr tk2DSpriteAnimMgr;
    public UIFont font;

    // configs
    public static GameConfig gameConfig;
    public bool m_configLoaded;

    private string m_uniqueDeviceId;

    // load time tracking
    private string currentLoadTimeStat;
    private double currentLoadTimeStart;
    private bool trackingPvpLoadTime;

    public InitCoroutines initCoroutines;
    public TagQuery tagQuery;

    public bool[] m_saveBlobsDirty;

    public Texture debugWarningTex;
    public Texture debugErrorTex;

    private ServerNXMREST m_server;

    private ISequence m_currentSequence;

    private int m_specificAge;
    private string m_specificNation;

    public DateTime qstart;

    private bool m_debugSavePlayerState;

    // restart and pause state
    private bool m_restartFlag;
    private bool m_isRestarting;
    private double m_pauseStartTime;
    private bool m_triggerApplicationResumeLogic;
    private bool m_languageChange;

    // spells
    private SpellMgr.CastSpellConfig m_queuedSpellToCast;
    private bool m_hasQueuedSpellCast;

    private List<EntityController> m_onSoftResetCallbackList;

    private static double m_timeSinceReplay;

    private HashSet<EntityController> m_updateEntityQueue;

    // persistence flags
    private bool m_savePlayerModelFlag;
    private bool m_saveCampaignDataFlag;
    private bool m_doDeferSavePlayerState;
    private int m_deferSavePlayerStateCount;

    private float m_lastHarvestTime;

    // battle and replay
    private BattleConfig m_currentBattleConfig;
    private System.Action m_OnReplayComplete;
    private bool m_combatTestBattle;
    private Replay m_replay;
    private bool m_byPassBattleConsumptionHistory;

    public int gemModifier;

    private Dictionary<int, EntityController> m_entitiesByUniqueId;

    private bool m_scheduledPlayerLevelUpRewards;
    private bool m_isPlayerLoaded;
    private bool m_needsNationDisplayRefresh;

    // camera
    private int previousCullingMask;
    private bool disabledCullingMask;
    private bool m_isCameraPaused;

    [DllImport("__Internal", EntryPoint = "GetUniqueInstallationIdentifier")]
    private static extern IntPtr GetUniqueInstallationIdentifier();

    [DllImport("__Internal", EntryPoint = "ResetUniqueInstallationIdentifier")]
    private static extern void ResetUniqueInstallationIdentifier();

#endregion

#region initialization

    private bool m_initOtherGameSystemsOnSoftResetRunnning = false;
    private bool m_initOtherGameSystemsRunning = false;
    private bool controllerPrefabsReady = false;

    private bool m_initWinMgrRunning = false;
    private bool m_initWinControllerPrefabsRunning = false;

    public bool initPurchasingComplete = false;

    public bool initConfigsComplete = false;

    public bool initLocComplete = false;

    public bool initPlayerComplete = false;

    public bool ForceSyncBundles = false;
    public bool ForceDisableAudio = false;
    public bool DisableAssetBundles = false;
    public bool NukeAssetBundles = false;

    public bool DisableLocalArt = false;

    public AssetQuality AssetBundleQuality;

    private AudioSource jingleAudioSource = null;
    [SerializeField]
    AudioClip elreVelJingle = null;
    [SerializeField]
    AudioClip dominationsJingle = null;

    public bool disableXMLConfigDownload = false;

    /// Some content manually .pref'ed in the level (loading widget for example) depend on 
    /// content that must be loaded asynchronously from the server (WinManager for example) 
    /// There is no mechanism for waiting on a .pref to "finish initializing", hence the need 
    /// for a flag that says operatons that depend on !background .prefs can proceed.
    private bool stuffNeedsHomeReady = false;

    private bool initWinMgrComplete = false; 

    private bool isMaintenanceViewDisplayed = false;

    public bool initOneComplete = false;

    // For debugging automation scripts
    public bool mobileDebug = false;
#endregion

#region initialization - These functions will only be called once.

    private int m_csLoginPlayerId;

    private System.Action m_csLoginPostLoginFunc;   // This is a UI population function that will get called after a CS login
    
    private System.Action m_devLoginPostLoginFunc;  // This is a UI population function that will get called after a DEV login.

    private bool isInLoginKeep = false;
    private List<string> homeObjectCache;

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        Exception exception = (Exception)args.ExceptionObject;
        string stackTrace = exception.StackTrace;
        if (string.IsNullOrEmpty(stackTrace))
        {
            stackTrace = StackTraceUtility.ExtractStackTrace();
        }

        Analytics.GetEvent<ErrorEvent>().Error("crash", exception.TargetSite != null ? exception.TargetSite.ToString() : string.Empty, exception.GetType().Name);

        string message = "Exception: " + exception;
        DBG.Log(message, DBG.LogSeverity.SEVERE);
        Console.WriteLine(message);
        Console.WriteLine(stackTrace);
        Util.OnUnhandledException(message);
    }

    private void LoadLocalProfile()
    {
        bool autoLogin = IOUtil.ReadBoolFromLocalProfileRoot("auto_login", false);
        if (Util.IsMobileDevice() || autoLogin)
        {
            string playerName = IOUtil.ReadValueFromLocalProfile("last_profile", Player.NO_PLAYER_NAME);
            IOUtil.CreateOrLoadLocalProfile(playerName);
            this.SetLanguage();
            loadDevStartingMap = false;
        }
        else
        {
            this.SetLanguage();
            loadDevStartingMap = true;
        }
    }

    private void LoadUserId()
    {
        if (AutomationMaster.IsAutomationMode)
        {
            userId = AutomationMaster.PlayerIdOveride;
            return;
        }

        if (!loadDevStartingMap)
        {
            int local_FB_userId = IOUtil.ReadIntValueFromLocalProfile(m_server.GetServerName(), -1);
            userId = local_FB_userId;
            AdMgr.InitPlayer(userId);
        }
        else
        {
            userId = -1;
        }
    }

    private void SetLanguage()
    {
        string deviceLanguage = LocMgr.instance.GetDeviceLanguage();
        string savedLanguage = IOUtil.ReadValueFromLocalProfile("language", deviceLanguage);
        LocMgr.instance.SetLanguage(savedLanguage);       
        PreConfigLocMgr.instance.Load(savedLanguage);     
    }

    private IEnumerator InitAutoLoginDetect()
    {
        if (hasBeenDebugInterrupted)
        {
            yield break;
        }

        Analytics.GetEvent<LoadStepEvent>().PassStep(1);

        if (loadDevStartingMap)
        {
            AssetBundleDownloader.Initialize();

            WinMgr.GetInstance().StartLoadingBarStep("login", 1.0f);
            SingleLoginCallback(200, null);
            while(!stuffNeedsHomeReady) {

                yield return new WaitForSeconds(0.25f);
            }

            LoadEntireGameStateByFile("devStartingMap");

            player.SetPlayerStatusModel(new PlayerStatusModel());
            devLoginMode = true; 
        }
        else
        {
            SingleLogin();
        }
        
        initAutoLoginDetectComplete = true;
    }

    public void RestartChat()
    {
        initChatComplete = false;
    }

    private IEnumerator InitChat()
    {
        while(true)
        {
            while(!initChatComplete)
            {
                if((pm != null) && (pm.GetClanId() != -1))                        // No chat if no clan.
                {
                    while(!IsLoggedIn() || !initSimulationComplete || m_isRestarting || !IsAtPeacefulHome() || !GlobalVars.isWorldFinishedPopulating)
                    {
                        yield return 0;
                    }

                    pm.StartChatUpdates();
                    initChatComplete = true;
                    yield return 0;
                }

                yield return 0;
            }
            yield return 0;
        }
    }

    public void ChangeTileset(string tilesetName)
    {
        for (int i = 0; i < tilesets.transform.childCount; ++i)
        {
            tilesets.transform.GetChild(i).gameObject.SetActive(false);
        }

        if (tilesets.transform.FindChild(tilesetName) != null)
        {
            tilesets.transform.FindChild(tilesetName).gameObject.SetActive(true);
        }
        else
        {
            DBG.Log("Invalid tileset: " + tilesetName, DBG.LogSeverity.ERROR);
        }
    }
#endregion

#region initialization - the following functions CAN be called multiple times, so try to keep it up to a minimum	


    // ---------------------------------------------------------------------------
    // PlaySplashFromHard
    // ---------------------------------------------------------------------------

    public GameObject blackout = null;
    public UITexture splashTexture = null;
    public TweenAlpha splashTween = null;
    public Texture hardSplash = null;
    public Texture softSplash = null;
    public void PlaySplashFromHard()
    {
        this.PlayElreVelJingle();
        this.splashTexture.mainTexture = this.hardSplash;
        this.splashTexture.enabled = true;
        this.splashTween.ResetToBeginning();
        this.splashTween.enabled = true;

        // We want to make sure the loading screens there on hard reset if the world 
        // isn't done populating, but we don't need to do this on soft reset. 
        if(!GlobalVars.isWorldFinishedPopulating) {
            WinMgr.GetInstance().loadinGlobeWin.OnHardReset();
            WinMgr.GetInstance().SetLoadingWinActiveGameStart(true);
            WinMgr.GetInstance().SetLoadingGlobeWinActive(true);
        }  
    }


    // ---------------------------------------------------------------------------
    // PlayElreVelJingle
    // ---------------------------------------------------------------------------

    private void PlayElreVelJingle()
    {
        if (IOUtil.ReadBoolFromLocalProfileRoot("sound", true))
        {
            if(this.jingleAudioSource == null)
            {
                this.jingleAudioSource = this.gameObject.AddComponent<AudioSource>();
            }

            if(elreVelJingle != null)
            {
                jingleAudioSource.clip = this.elreVelJingle;
                jingleAudioSource.Play();
            }
        }
    }

    // ---------------------------------------------------------------------------
    // PlayDominationsJingle
    // ---------------------------------------------------------------------------

    private void PlayDominationsJingle()
    {
        if (IOUtil.ReadBoolFromLocalProfileRoot("sound", true))
        {
            if (this.jingleAudioSource == null)
            {
                this.jingleAudioSource = this.gameObject.AddComponent<AudioSource>();
            }

            if (dominationsJingle != null)
            {
                jingleAudioSource.clip = this.dominationsJingle;
                jingleAudioSource.Play();
            }
        }
    }


    // ---------------------------------------------------------------------------
    // PlaySplashFromSoft
    // ---------------------------------------------------------------------------

    public void PlaySplashFromSoft()
    {
        this.m_softReset = true;
        this.blackout.SetActive(true);
        this.splashTexture.mainTexture = this.softSplash;
        this.splashTexture.enabled = true;
        this.splashTween.ResetToBeginning();
        this.splashTween.enabled = true;
    }

    // ---------------------------------------------------------------------------
    // DisableBlackout
    // ---------------------------------------------------------------------------

    public void DisableBlackout()
    {
        if(this.m_softReset && !this.splashTween.enabled)
        {
            this.m_softReset = false;
            this.PlaySplashFromHard();
        }
        else if (WinMgr.GetInstance().IsLoadingWinActive() || GlobalVars.isWorldFinishedPopulating)
        {
            if (this.blackout.activeSelf && !this.splashTween.enabled)
            {
                this.blackout.gameObject.SetActive(false);
                this.splashTexture.enabled = false;
                this.PlayDominationsJingle();
            }
        }
    }

    // ---------------------------------------------------------------------------
    // StartInit:  In this function, we do all the initialization stuff that can't wait.
    // ---------------------------------------------------------------------------

    public GameObject bg_container = null;

    private void StartInit()
    {        
        Application.runInBackground = this.runInBackground;

        this.InitDebug();
        this.InitCore();
        this.LoadLocalProfile();
        this.InitializeReportingSetting();
        this.InitScalabilitySystem();
        this.InitServer();
        this.LoadUserId();
        this.InitEarlyUI();
        this.PlaySplashFromHard();

#if UNITY_ANDROID
        // This makes the default alert dialog in Android nicer by using Holo-styled colors/background
        EtceteraAndroid.setAlertDialogTheme(2);
#endif

        this.StartRepeatInit(false);
    }

    private void StartRepeatInit(bool withSplash)
    {
        GlobalVars.inPersistenceError = false;
        if (withSplash)
        {
            this.PlaySplashFromSoft();
        }

        // used for uninterruptable initialization steps
        WinMgr.GetInstance().RegisterLoadingBar(13.0f);

        Util.HasInternetConnection(delegate(bool yesNo)
        {
            if (yesNo)
            {
                StartCoroutine(RepeatInit());
            }
            else
            {
                WinMgr.GetInstance().ShowConfirmPopup(miscMessagesMgr.GetWithLoc("error_connection_title"),
                                                      miscMessagesMgr.GetWithLoc("error_connection_body"),
                                                      StartRepeatInit ,
                                                      miscMessagesMgr.GetWithLoc("action_try_again"),
                                                      null);

                Analytics.GetEvent<ErrorEvent>().Error("network_connection_error", "StartRepeatInit", "No internet on hard reset");
                GlobalVars.inPersistenceError = true;
            }
        });
    }

    private void StartRepeatInit()
    {
        StartRepeatInit(true);
    }

    private IEnumerator RepeatInit()
    {
        Analytics.GetEvent<LoadStepEvent>().BeginLoading();
        NativeServices.StartTrackingNotifications();

        // Allow debug interrupt to break the app before load everything
        if (!GlobalVars.isShipBuild)
        {
            float debugInterruptTime = 0f;
            if (Util.IsReallyMobileDevice() || GlobalVars.shouldAlwaysShowDebugInterrupt)
            {
                debugInterruptTime = GlobalVars.DEBUG_INTERRUPT_WINDOW_TIME;

                WinMgr.GetInstance().loadingWin.GetComponent<BoxCollider>().enabled = false;
                WinMgr.GetInstance().loadinGlobeWin.GetComponent<BoxCollider>().enabled = false;

                isInDebugInterrupt = true;

                WinMgr.GetInstance().loadingWin.SetTooltip("Debug interrupt window");
                WinMgr.GetInstance().ShowFakeLoadingBar(debugInterruptTime, () => { });

                yield return new WaitForSeconds(debugInterruptTime);

                isInDebugInterrupt = false;

                // clean the debug waiting flag if we trigger the debug interrupt
                if (hasBeenDebugInterrupted)
                {
                    while (isWaitingTerminalCommand)
                    {
                        yield return 0;
                    }
                }

                // used for uninterruptable initialization steps
                WinMgr.GetInstance().RegisterLoadingBar(13.0f);
            }
        }
        
        WinMgr.GetInstance().loadinGlobeWin.GetComponent<BoxCollider>().enabled = true;
        WinMgr.GetInstance().loadingWin.GetComponent<BoxCollider>().enabled = true;

        // 2x debug interrupt window time is kind of arbitrary, but we know InitAutoLoginDetect will block for at least
        // that time, and it will be the one that loads maps. Just giving it more time to try to prevent fake loading bar
        // completion
        float fakeLoadTime = 60.0f * 2f;
        WinMgr.GetInstance().ShowFakeLoadingBar(fakeLoadTime, ()=>{});

        InitCoroutines ic = this.initCoroutines;            // INIT COROUTINES cannot use StartArbitraryCoroutine, since we might miss watchdog check frame.
        ic.StartCoroutine(InitChat());
        ic.StartCoroutine(InitOtherGameSystemsOnApplicationStart());
        ic.StartCoroutine(InitWinControllerPrefabs());
        ic.StartCoroutine(InitAutoLoginDetect());
        ic.StartCoroutine(InitWinMgr());
        ic.StartCoroutine(InitSimulation());
        ic.StartCoroutine(InitPurchasing());
        ic.StartCoroutine(MiscTick());
        ic.StartCoroutine(RestartDetectionTick());
        ic.StartCoroutine(FlushPersistenceBatchTickFast());
        ic.StartCoroutine(FlushPersistenceBatchTick());
        ic.StartCoroutine(GameBehindDetectionTick());
        ic.StartCoroutine(FlushSplunkBatchTick());

        this.InitPathingAndAI();

        yield return 0;
    }

    private IEnumerator GameBehindDetectionTick()
    {
        while(true)
        {
            if (m_inAssetBundleDownloadingBufferTime)
            {
                m_assetBundleDownloadingBufferTimeLeft -= 5f;
                if (m_assetBundleDownloadingBufferTimeLeft <= 0f)
                {
                    m_inAssetBundleDownloadingBufferTime = false;
                }
            }

            if (this.IsLoggedIn())
            {
                if (!GlobalVars.isWaitingForAttackToComplete && !GlobalVars.hasShownNetworkErrorPopup && !GlobalVars.isPossiblyIdle && !GlobalVars.isPossiblyAFK
                    && !m_inAssetBundleDownloadingBufferTime)
                {
                    float cpuTimeBehind = GetServer().GetCPUTimeBehind();

                    // Show the "saving your game session" every time we have more than 5 seconds of sync_error in CPUTime
                    if (cpuTimeBehind < GlobalVars.TIME_BEHIND_FOR_NOTICE)
                    {
                        WinMgr.GetInstance().HideSavingAnimation();
                    }
                    else
                    {
                        WinMgr.GetInstance().ShowSavingAnimation();
                    }

                    double latencyFudgeFactor = GlobalVars.AVG_LATENCY_COEFFICIENT * GetServer().GetMedianLatency()/1000;

                    double maximumBattleTimeDelay = Math.Min(latencyFudgeFactor + GlobalVars.TIME_BEHIND_FOR_BATTLE_ERROR, GlobalVars.TIME_BEHIND_FOR_ERROR);
                    // Allow only the minimum amount of burn for battles
                    if (GetInstance().battleMgr.IsBattleRaging() && cpuTimeBehind > maximumBattleTimeDelay)
                    {
                        Util.ShowNetworkErrorPopup(GetServer().GetErrorType(), GetServer().GetErrorLog());
                        GlobalVars.hasShownNetworkErrorPopup = true;
                    }
                    else if ((cpuTimeBehind > GlobalVars.TIME_BEHIND_FOR_ERROR) || (GetServer().GetSyncDelta() > GlobalVars.TIME_BEHIND_FOR_ERROR))
                    {
                        Util.ShowNetworkErrorPopup(GetServer().GetErrorType(), GetServer().GetErrorLog());
                        GlobalVars.hasShownNetworkErrorPopup = true;
                    }
                }
            }

            yield return new WaitForSeconds(5f);
        }
    }

    private IEnumerator FlushPersistenceBatchTick()
    {
        while (true)
        {
            if (this.m_isPlayerLoaded && this.stuffNeedsHomeReady)
            {
                FlushPersistenceQueues();
            }

            m_server.FlushBatch(ServerNXMREST.BatchType.NONE);

            float nextTick = 3f;

            float lastResponseTime = GetServer().GetLastResponseTimeMilliseconds() / 1000f;
            if (lastResponseTime > nextTick)
            {
                nextTick = Mathf.Min(lastResponseTime, 60f);
            }

            yield return new WaitForSeconds(nextTick);
        }
    }

    private IEnumerator FlushPersistenceBatchTickFast()
    {
        while (true)
        {
            if (GetServer().GetQueueSize() == 0 && GetServer().GetBatchSize() > 0)
            {
                if (this.m_isPlayerLoaded && this.stuffNeedsHomeReady)
                {
                    FlushPersistenceQueues();
                }

                GetServer().FlushBatch(ServerNXMREST.BatchType.NONE);
            }

            yield return new WaitForFixedUpdate();
        }
    }

    private IEnumerator FlushSplunkBatchTick()
    {
        while(true)
        {
            DBG.ProcessSplunkBatch();
            yield return new WaitForSeconds(3.0f);
        }
    }

    private void Awake()
    {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        AutomationMaster.ParseCommandLineOptions();

        if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
        {
            MAIN_THREAD_NAME = Thread.CurrentThread.Name = "MAIN_THREAD";
        }
        else
        {
            MAIN_THREAD_NAME = Thread.CurrentThread.Name;
        }

        Analytics.GetEvent<LoadStepEvent>().Awake();

        if (MemoryMgr.GetFreeDiskMB() < GlobalVars.OUT_OF_DISK_SPACE_THRESHOLD_MB)
        {
            Util.ForceSplunkLog("out_of_disk_space");
            NativeServices.ShowNativeAlert("Not enough disk space", "Please free disk space on your device", "Done", delegate { }, true);
        }
        else
        {
            this.StartInit();
        }

        // BattleCoroutines is not a global constant, but is used widely.
        // The reason this is part of awake is to ensure this component is created
        // regardless of when BattleMgr 'Start()' was called, which is in InitBattleMgr().
        // An invariant is that it is never destroyed.
        // Battle mgr carries no datmer, so it also can be recreated in the world-less version of the app after a SoftReset.

        this.battleCoroutines = this.gameObject.AddComponent<BattleCoroutines>();
    }

    private IEnumerator InitSimulation()
    {
        while (!initSimulationComplete)
        {
            // To start the simulation, at a minimum have world which includes (City, homeland, mint)
            //  and not have an initial map load coroutines waiting to turn on the world.
            if (GlobalVars.isWorldFinishedPopulating && this.initPurchasingComplete)
            {
                if (hasBeenDebugInterrupted || this.initAutoLoginDetectComplete || this.devLoginMode)
                {
                    Application.targetFrameRate = GlobalVars.ApplicationTargetFramerate;

                    ResetScreenTimeout();

                    this.initSimulationComplete = true;

                    if (AutomationMaster.IsAutomationMode && AutomationMaster.TestScriptName != string.Empty)
                    {
                        AutomationMaster.StartTests();
                    }

                    GlobalVars.lastInputTime = GetLocalTime();

                    WinMgr.GetInstance().marketWin.gameObject.SetActive(false);

                    Analytics.GetEvent<LoadStepEvent>().PassStep(5);
                    Analytics.GetEvent<LoadStepEvent>().FinishLoading();
                    Analytics.Platform.LoadAnalyticsEventsFromDisk ();
                }
            }

            yield return 0;
        }
    }

#endregion

}
