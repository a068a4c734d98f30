/*
 * Holds game-wide tuning values, runtime flags, tag lists and per-age lookup tables as static
 * members that the rest of the game reads directly. Defaults come from the field initializers when
 * the type is first used, and Init then replaces many of them from the globalVar nodes of an XML
 * config. Init works in two passes. It first reads a fixed set of nodes chosen by their attrib
 * attribute, and most of these must exist. It then walks every globalVar node and dispatches on
 * its tag attribute, setting scalars directly and building lists or dictionaries from child nodes.
 * The lookup methods at the end read those collections, so they depend on Init having seen the
 * matching tag, because every collection field starts out null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using UnityEngine;
using Object = UnityEngine.Object;

//GlobalVars.cs
//GlobalVars is a collection of common variables which are used by
//various other objects throughout the whole game so they do not
//need to be redefined
public static class GlobalVars
{
    public static bool SPLUNK_RETRY_LOGS = false;
    /// <summary>
    /// Init sets both of these through a null-conditional read of the value attribute, so each one
    /// stays null when its node or attribute is missing instead of throwing.
    /// </summary>
    public static string SPLUNK_USER;
    public static string SPLUNK_PASSWORD;
    /// <summary>
    /// Init replaces this with Convert.ToInt32 of the configured text, so the config must hold a
    /// whole number even though the field is a float; a value such as "5.5" throws FormatException.
    /// </summary>
    public static float OUT_OF_DISK_SPACE_THRESHOLD_MB = 5.0f; //If we have less than 5mb free on our save device, kick off the out of disk space popup
    public static bool DisableGCForLowMemory = false;
    /// <summary>
    /// The tag cases SEARCH_ATTEMPTS and SEARCH_ATTEMPTS_PER_FRAME overwrite these, so the defaults
    /// of 100 and 5 apply only when those tags are absent.
    /// </summary>
    public static int MAX_BATTERING_RAM_WALL_SEARCH_ATTEMPTS = 100;
    public static int MAX_BATTERING_RAM_WALL_SEARCH_ATTEMPTS_PER_FRAME = 5;
    public static bool DisableGCForAssets = false;
    public static bool DisableGCForAllLoadScreens = false;
    public static bool DisableGCForFtueBattleLoadScreen = false;

    public static string lastElapsedTimeString;

    public static bool artVideoMode = false;

    /// <summary>
    /// A const is copied into every use at compile time, so AllowMapEditor and any other reader see
    /// the value that was compiled in, and no config node changes it.
    /// </summary>
    public const bool ALLOW_MAP_EDITOR = true; //change to false for production
    public const float TURNING_SPEED = 0.5f;
    public const int DEFAULT_AUDIO_CLIP_LIMIT = 3;
    public const float SERVER_TIMEOUT_TIME_SECONDS = 60f;
    public const int MAX_UNITS_TO_RETARGET_TO_ATTACKING_DEFENDER = 3;
    public const float PARTICLE_MAX_EMISSION = 50f;
    public const float PARTICLE_GROWTH_COEFFICIENT = 0.0005f;
    public const float UNCLEAR_PATH_TARGET_DISTANCE_MODIFIER = 4f;
    public const float TROOP_TRAIN_MAX_PERSIST_COOLDOWN = 1f;
    public const int MAX_DEBUG_EVENT_HISTORY = 20;
    /// <summary>
    /// Values are in seconds: TIME_TEN_MIN is 600, TIME_ONE_HOUR is 3600 and TIME_ONE_DAY is 86400.
    /// SECONDS_IN_MIN is only another name for TIME_ONE_MIN.
    /// </summary>
    public const int TIME_ONE_MIN = 60, SECONDS_IN_MIN = TIME_ONE_MIN, TIME_TEN_MIN = 10 * TIME_ONE_MIN, TIME_ONE_HOUR = 3600, TIME_ONE_DAY = 24 * TIME_ONE_HOUR;
    /// <summary>
    /// TIME_ONE_WEEK is 604800 and TIME_FOUR_WEEK is 2419200, both well inside the int range.
    /// </summary>
    public const int TIME_ONE_WEEK = 7 * TIME_ONE_DAY, TIME_TWO_WEEK = 2 * TIME_ONE_WEEK, TIME_THREE_WEEK = 3 * TIME_ONE_WEEK, TIME_FOUR_WEEK = 4 * TIME_ONE_WEEK;
    public const int RES_ONE_HUNDRED = 100, RES_ONE_THOUSAND = 1000, RES_TEN_THOUSAND = 10000, RES_ONE_HUNDRED_THOUSAND = 100000;
    /// <summary>
    /// RES_ONE_BILLION is 10^9, and int tops out near 2.147 billion, so multiplying two of these
    /// constants in int arithmetic overflows.
    /// </summary>
    public const int RES_ONE_MILLION = 1000000, RES_TEN_MILLION = 10000000, RES_ONE_HUNDRED_MILLION = 100000000, RES_ONE_BILLION = 1000000000;
    public const string EMPTY = "";

    public static bool timedQuestsOnly = false;

    /// <summary>
    /// Init overwrites all four analytics URLs from required config nodes, so these initial values
    /// matter only for code that runs before Init.
    /// </summary>
    public static string DEV_ANALYTICS_URL = "http://dev.analytics.example/dev/event.php?";
    public static string QA_ANALYTICS_URL = "http://dev.analytics.example/qa/event.php?";
    public static string FFBETA_ANALYTICS_URL = "http://dev.analytics.example/ff/event.php?";
    public static string LIVE_ANALYTICS_URL = "http://analytics.example/live/event.php?";

    public static bool allowMemoryCorrection = true;
    /// <summary>
    /// Init parses this with the invariant culture, so a dotted decimal such as "5.0" reads the
    /// same on every device locale.
    /// </summary>
    public static float timeSinceLowMemMemoryCorrection = 5.0f;

    public static bool allowInitNewWorldMemoryCorrection = true;
    public static bool allowResetHelperMemoryCorrection = true;
    public static bool allowSingleLoginMemoryCorrection = true;

    /// <summary>
    /// The switch in Init fills these three strings from the CSEmail, FeedbackEmail and GameName
    /// tags. Each one stays null if its tag never appears.
    /// </summary>
    public static string CSEmail; //Defines our CSEmail
    public static string FeedbackEmail; //Defines our general feedback email
    public static string Gamename; //Defines the name of the game
    /// <summary>
    /// Set from the FAQCount, FAQDeviceCount and DeviceLinkCodeLife tags; each stays 0 until then.
    /// </summary>
    public static int FAQCount;
    public static int FAQDeviceCount;
    public static int DeviceLinkCodeLife;

    /// <summary>
    /// Both are loaded by tag cases of the same name; the storehouse flag stays false if its tag is
    /// absent.
    /// </summary>
    public static bool STOREHOUSE_ENABLED = false;
    public static float trade_good_loot_protection;

    public static bool isInStreamingReplayMode = false;

    /// <summary>
    /// FREE_TIME through FTUE_FIRST_BUILD_TIME are each set by the tag case of the same name and
    /// stay 0 until Init reaches it.
    /// </summary>
    public static double FREE_TIME;
    public static double FREE_CANCEL_BUFFER;
    public static int REWARD_VARIANCE;
    public static float FTUE_TOWER_AND_BARRACKS_BUILD_TIME;
    public static float FTUE_FIRST_BUILD_TIME;

    public static bool LeagueDebug = false;
    public static bool LEAGUES_ENABLED;
    /// <summary>
    /// Init does not load these league positions or the boat Z layer; of the league settings, only
    /// LEAGUES_ENABLED and LeagueBoatSpawnTime come from config.
    /// </summary>
    public static Vector3 LeagueBoatTargetLoc = new Vector3(-1f, -29f, 0f);
    public static Vector3 LeagueBoatStartingLoc = new Vector3(16f, -28f, 0f);
    public static Vector3 LeagueBoatEndingLoc = new Vector3(-17f, -28f, 0f);
    public static Vector3 LeagueDockLoc = new Vector3(-1f, -25f, 0f);
    public static float LeagueBoatZLayer = 600;
    public static double LeagueBoatSpawnTime = 0;
    public static int LeagueNumRewards = 3;

    public static double lastLowMemWarningTime = 0;
    public static float frameTimeLost = 0.0f;

    public static string PARTICLES_FILE_PATH = "Other/particles/";

    public static bool isShipBuild = false;

    public static bool isAutomatedBuild = false;

    public static bool shouldAlwaysShowDebugInterrupt = false;
    public static bool hasShownNetworkErrorPopup = false;

    public static bool inputEnabled = false;
    /// <summary>
    /// A new Stopwatch starts out stopped, so its elapsed time counts only after some caller starts
    /// it.
    /// </summary>
    public static Stopwatch gameInitStopwatch = new Stopwatch();

    public static float AUDIO_STACKING_THRESHOLD_MS = 50f;

    /// <summary>
    /// Init reloads TIME_BEHIND_FOR_ERROR, TIME_BEHIND_FOR_BATTLE_ERROR and AVG_LATENCY_COEFFICIENT
    /// from required nodes with the invariant culture. TIME_BEHIND_FOR_NOTICE keeps the value set
    /// here.
    /// </summary>
    public static float TIME_BEHIND_FOR_NOTICE = 5.0f; //how far behind server doc our clock needs to be to send a ping (secs)
    public static float TIME_BEHIND_FOR_ERROR = 120.0f; //how far behind server doc our clock needs to be to send a error (secs)
    public static float TIME_BEHIND_FOR_BATTLE_ERROR = 120.0f; //how far behind server doc our clock needs to be to send a error (secs)
    public static float AVG_LATENCY_COEFFICIENT = 0.0f; //multi

    /// <summary>
    /// Init replaces all four zoom limits from nodes whose names carry an asset-quality prefix, so
    /// these numbers hold only until Init runs.
    /// </summary>
    public static int CAMERA_SOFT_CLOSE_ZOOM = 360;
    public static int CAMERA_HARD_CLOSE_ZOOM = 300;
    public static int CAMERA_SOFT_FAR_ZOOM = 1000;
    public static int CAMERA_HARD_FAR_ZOOM = 1060;
    public static float DEFAULT_SERVER_CONNECT_TIMEOUT_TIME = 5.0f;
    /// <summary>
    /// The allianceCrestID tag case can replace this default.
    /// </summary>
    public static int allianceCrestID = 36; //this has to match back end for new alliances
    public static double IDLE_TIMEOUT = 180;

    public static float LARGE_REQUEST_TIMEOUT_TIME = 30.0f;
    public static float STANDARD_REQUEST_TIMEOUT_TIME = 10.0f;
    public static float MINOR_REQUEST_TIMEOUT_TIME = 10.0f;

    public static float ON_HARVEST_SAVE_COOLDOWN = 2.0f;

    public static int MINOR_REQUEST_RETRIES = 3;
    public static float REQUEST_RETRY_TIME = 1.0f;

    public static float TROOP_TARGET_RANGE_SEARCH_COEFFICIENT = 2.0f; //increase distance between troop search

    public static bool isLoadingPlayer = false;
    /// <summary>
    /// This starts at 60, the same as the const SERVER_TIMEOUT_TIME_SECONDS, but only this field is
    /// reloaded by Init, so the two can differ afterward.
    /// </summary>
    public static int ServerTimeoutTimeSeconds = 60;
    public static int ServerReturnValidationTimeoutMinutes = 3;

    /// <summary>
    /// Backing store for inPersistenceError. The property reads and writes it only while holding
    /// Main.inPersistenceErrorLock.
    /// </summary>
    private static bool _inPersistenceError = false;

    /// <summary>
    /// The AUDIO_CONCURRENT_CLIPS case sets the first value; a tag written as
    /// MAX_AUDIO_CONCURRENT_CLIPS also reaches that case because Init strips "MAX_". The SD variant
    /// is never loaded.
    /// </summary>
    public static int AUDIO_MAX_CONCURRENT_CLIPS = 30;
    public static int AUDIO_MAX_CONCURRENT_CLIPS_SD = 10;

    public static bool combatDebug = false;
    /// <summary>
    /// Init loads only the SD preload flag; Install_ShouldPreloadBundles keeps its initializer
    /// value.
    /// </summary>
    public static bool Install_ShouldSDPreloadBundles = true;
    public static bool Install_ShouldPreloadBundles = true;

    /// <summary>
    /// All five compression settings are required nodes in Init. The int maximums hold 2147483647,
    /// which is int.MaxValue, so int.Parse rejects any larger configured number with
    /// OverflowException.
    /// </summary>
    public static int Network_MinPOSTDataCompressionSize = 2048;
    public static int Network_MaxPOSTDataCompressionSize = 2147483647;
    public static bool Network_CompressOnLowCPU = true;
    public static int Network_LowCPUMinPOSTDataCompressionSize = 2048;
    public static int Network_LowCPUMaxPOSTDataCompressionSize = 2147483647;

    /// <summary>
    /// These three touch settings are loaded by tag cases of the same names.
    /// </summary>
    public static float TouchPadding = 0;
    public static float TouchCornerRadius = 0;
    public static bool ForceOldTouchCollision = true;

    /// <summary>
    /// Loaded from the UnlockLanguages and UnlockAsianLanguages tags.
    /// </summary>
    public static bool UnlockLanguages = true;
    public static bool UnlockAsianLanguages = false;

    /// <summary>
    /// Unlike most of the first-pass reads, Init sets this to true when its node or value attribute
    /// is missing instead of throwing.
    /// </summary>
    public static bool WriteToSplunk = true;

    public static byte createdAlliance = 0;

    public static int PLAYER_STARTING_TROPHIES = 200;

    public static int emissaryCounter = 0;

    public static bool isWaitingForAttackToComplete = false;

    public static bool isInSoftReset = false;

    public static bool isInAssetBundleFailure = false;

    public static bool isWakingUp = false;

    public static bool isResetting = false;

    public static bool isToggleDeleteOn = false;

    /*
	 *
	 * STATE VARS
	 *
	 */
    public static bool inMapEditorMode = false;
    /// <summary>
    /// Init sets none of these state flags. They start false, or 0 for initCounter, on each launch
    /// and change only through assignments made elsewhere.
    /// </summary>
    public static bool inStartPlayerAttack = false;
    public static bool inFindingNextMatch = false;
    public static bool noOpponentFound = false;
    public static bool isInBattleCompletion = false;
    public static bool isInBattle = false;
    public static bool returningFromBattle = false;
    public static bool isWorldFinishedPopulating = false;
    public static bool isInWorldInitialization = false;
    public static bool isFightFastEnabled = false;
    public static bool isInReplayTestMode = false;
    public static bool isInReplayInitialization = false;
    public static bool isInRequiresAppUpdate = false;
    public static bool isUnderAttack = false;
    public static bool isPossiblyIdle = false;
    public static bool isPossiblyAFK = false;
    public static int initCounter = 0;
    public static bool inUnitTestMode = false;
    public static bool isPurchasingBuilding = false;
    public static bool isLoadingFromFile = false;

    /// <summary>
    /// Each of these lists is a single mutable List shared by reference, so an Add or Remove made
    /// through any caller changes it for every other reader.
    /// </summary>
    public static List<TagEnum> generalTypes = new List<TagEnum>
    {
        TagEnum.general_alexander, TagEnum.general_cleopatra, TagEnum.general_nobunaga, TagEnum.general_genghiskhan,
        TagEnum.general_napoleon, TagEnum.general_mongol, TagEnum.general_mongol_genghiskhan
    };

    /// <summary>
    /// Init does not touch these four strings; they keep exactly the values assigned here.
    /// </summary>
    public static string HelpShift_API_KEY = "YOUR_HELPSHIFT_API_KEY";
    public static string HelpShift_DOMAIN_NAME = "support.example";
    public static string HelpShift_APP_ID_IOS = "YOUR_HELPSHIFT_APP_ID_IOS";
    public static string HelpShift_APP_ID_ANDROID = "YOUR_HELPSHIFT_APP_ID_ANDROID";

    public static bool timeWarpMode = false;
    public static int InitSpeed = 10;

    public static List<TagEnum> troopAttackBlessingBuffs = new List<TagEnum>
    {
        TagEnum.boost_attack_damage, TagEnum.boost_attack_hitpoints, TagEnum.boost_attack_resources
    };

    public static long firstConnectedLoginTime = 0;

    /// <summary>
    /// The position of a hash in this list is the ID that RegisterObjectReferenceForDebug hands
    /// out, and ResetDebugReferenceTracker empties it.
    /// </summary>
    private static List<int> m_debugHashes = new List<int>(); //Used to log specific objects' hash codes for debugging

    /// <summary>
    /// mercTypes holds 17 tags and includes the two barbarian attacker tags as well as the merc
    /// tags.
    /// </summary>
    public static List<TagEnum> mercTypes = new List<TagEnum>
    {
        TagEnum.merc_bronze_archer,
        TagEnum.merc_bronze_rangedcav,
        TagEnum.merc_bronze_soldier,
        TagEnum.merc_classical_rangedcav,
        TagEnum.merc_classical_soldier,
        TagEnum.merc_classical_warelephant,
        TagEnum.merc_enlightenment_archer,
        TagEnum.merc_enlightenment_cavalry,
        TagEnum.merc_gunpowder_rangedcav,
        TagEnum.merc_gunpowder_soldier,
        TagEnum.merc_gunpowder_warelephant,
        TagEnum.merc_iron_archer,
        TagEnum.merc_iron_cavalry,
        TagEnum.merc_medieval_archer,
        TagEnum.merc_medieval_cavalry,
        TagEnum.barbarian_melee_attacker,
        TagEnum.barbarian_ranged_attacker
    };

    /// <summary>
    /// Ten defender tags, including both barbarian defenders and the two merc defenders.
    /// </summary>
    public static List<TagEnum> defenderTypes = new List<TagEnum>
    {
        TagEnum.barbarian_melee,
        TagEnum.barbarian_ranged,
        TagEnum.merc_defender_hittite,
        TagEnum.merc_defender_nubian,
        TagEnum.defender_archer,
        TagEnum.defender_cavalry,
        TagEnum.defender_elephant,
        TagEnum.defender_rangedcav,
        TagEnum.defender_siege,
        TagEnum.defender_soldier
    };

    /// <summary>
    /// Nine troop tags; the garrisoned archer and garrisoned barbarian ranged units are listed here
    /// too.
    /// </summary>
    public static List<TagEnum> troopTypes = new List<TagEnum>
    {
        TagEnum.soldier,
        TagEnum.archer,
        TagEnum.cavalry,
        TagEnum.rangedcav,
        TagEnum.supplywagon,
        TagEnum.batteringram,
        TagEnum.rangedsiege,
        TagEnum.garrisoned_archer,
        TagEnum.garrisoned_barbarian_ranged
    };

    /// <summary>
    /// Eight fauna tags. The easy bear and the FTUE deer are separate entries from bear and deer.
    /// </summary>
    public static List<TagEnum> faunaTypes = new List<TagEnum>
    {
        TagEnum.fox,
        TagEnum.bear,
        TagEnum.bear_easy,
        TagEnum.rabbit,
        TagEnum.boar,
        TagEnum.deer,
        TagEnum.FTUE_deer,
        TagEnum.stag
    };

    /// <summary>
    /// Only these two tags are listed as rotating shooters.
    /// </summary>
    public static List<TagEnum> rotatingShooterTypes = new List<TagEnum>
    {
        TagEnum.cannon,
        TagEnum.defender_tower_heavy
    };

    /***
     * Walking, running, turning, attacking, dying, etc - all the actions a character is able to perform on
     * the map.
     * If a unit has one of these actions as one of its animations, the Animation Manager
     * grabs all animations which correspond to those directions, and uses those as its char ani frames.
     ***/
    public static List<TagEnum> citizenActions = new List<TagEnum>
    {
        TagEnum.walk,
        TagEnum.idle,
        TagEnum.work,
        TagEnum.sneak,
        TagEnum.hunt,
        TagEnum.wave,
        TagEnum.exclaim,
        TagEnum.talk,
        TagEnum.celebrate,
        TagEnum.gather,
        TagEnum.chop
    };

    /// <summary>
    /// Holds only idle and attack; the other action lists below are used the same way, as the note
    /// above citizenActions describes.
    /// </summary>
    public static List<TagEnum> rotatingShooterActions = new List<TagEnum>
    {
        TagEnum.idle,
        TagEnum.attack
    };

    public static List<TagEnum> merchantActions = new List<TagEnum>
    {
        TagEnum.walk,
        TagEnum.idle,
        TagEnum.food_walk,
        TagEnum.food_idle
    };

    public static List<TagEnum> emissaryActions = new List<TagEnum>
    {
        TagEnum.walk,
        TagEnum.idle
    };

    public static List<TagEnum> leagueBoatActions = new List<TagEnum>
    {
        TagEnum.walk,
        TagEnum.idle
    };

    public static List<TagEnum> caravanActions = new List<TagEnum>
    {
        TagEnum.walk,
        TagEnum.idle,
        TagEnum.build,
        TagEnum.die
    };

    /// <summary>
    /// Troops get salute and die in addition to movement and attack; generalActions below adds
    /// idle_castle to the same set.
    /// </summary>
    public static List<TagEnum> troopActions = new List<TagEnum>
    {
        TagEnum.walk,
        TagEnum.idle,
        TagEnum.attack,
        TagEnum.salute,
        TagEnum.die
    };

    public static List<TagEnum> generalActions = new List<TagEnum>
    {
        TagEnum.walk,
        TagEnum.idle,
        TagEnum.idle_castle,
        TagEnum.attack,
        TagEnum.salute,
        TagEnum.die
    };
    /// <summary>
    /// Sappers use the numbered walk2, idle2 and attack2 tags, so the plain walk, idle and attack
    /// tags are not part of this set.
    /// </summary>
    public static List<TagEnum> sapperActions = new List<TagEnum>
    {
        TagEnum.walk2,
        TagEnum.idle2,
        TagEnum.attack2
    };

    /// <summary>
    /// Fauna use run and graze rather than idle.
    /// </summary>
    public static List<TagEnum> faunaActions = new List<TagEnum>
    {
        TagEnum.run,
        TagEnum.walk,
        TagEnum.graze,
        TagEnum.die
    };

    /// <summary>
    /// Compass directions go clockwise from north, so each step along the list turns 45 degrees.
    /// </summary>
    public static List<TagEnum> directions_8 = new List<TagEnum>
    {
        TagEnum.n,
        TagEnum.ne,
        TagEnum.e,
        TagEnum.se,
        TagEnum.s,
        TagEnum.sw,
        TagEnum.w,
        TagEnum.nw
    };

    /// <summary>
    /// The first eight entries repeat directions_8 in the same order, and the eight in-between
    /// directions follow them. List index is therefore not angular order: index 8, n_ne, lies
    /// between indices 0 and 1.
    /// </summary>
    public static List<TagEnum> directions_16 = new List<TagEnum>
    {
        TagEnum.n,
        TagEnum.ne,
        TagEnum.e,
        TagEnum.se,
        TagEnum.s,
        TagEnum.sw,
        TagEnum.w,
        TagEnum.nw,
        TagEnum.n_ne,
        TagEnum.ne_e,
        TagEnum.e_se,
        TagEnum.se_s,
        TagEnum.s_sw,
        TagEnum.w_sw,
        TagEnum.w_nw,
        TagEnum.nw_n
    };

    /// <summary>
    /// Eleven art sets, with DEFAULT first.
    /// </summary>
    public static List<TagEnum> artsets = new List<TagEnum>
    {
        TagEnum.DEFAULT,
        TagEnum.MED,
        TagEnum.NEURO,
        TagEnum.ASIA,
        TagEnum.CHINA,
        TagEnum.ENGLAND,
        TagEnum.GERMANY,
        TagEnum.GREECE,
        TagEnum.JAPAN,
        TagEnum.ROME,
        TagEnum.FRANCE
    };

    public static List<TagEnum> genders = new List<TagEnum>
    {
        TagEnum.Male,
        TagEnum.Female
    };

    /// <summary>
    /// The value is worked out again on every read, so it follows whatever ScalabilityMgr.IsLowCPU
    /// reports at that moment: 30 on a low-CPU device and 60 otherwise.
    /// </summary>
    public static int ApplicationTargetFramerate
    {
        get { return ScalabilityMgr.IsLowCPU() ? 30 : 60; }
    }


    /// <summary>
    /// Gets or sets the error status for the game. This tells the idle timer to kill the client if there is an issue updating data.
    /// This prevents battles from completing without information updating the client side player games data.
    /// Can not enter battle if the data is stuck in error mode.
    /// </summary>
    public static bool inPersistenceError {
        // The getter takes the same lock as the setter, so a read never overlaps a write that is
        // in progress, including its ResetScreenTimeout call.
        get
        {
            lock(Main.inPersistenceErrorLock)
            {
                return _inPersistenceError;
            }
        }
        set 
        {
            lock(Main.inPersistenceErrorLock)
            {
                _inPersistenceError = value;
                // Only a true value triggers the timeout reset. Assigning true again while the
                // flag is already set resets the timeout again, and clearing the flag leaves the
                // timeout alone.
                if (value)
                {
                    // The call runs while the lock is held, so anything ResetScreenTimeout waits
                    // on must not itself need this lock.
                    Main.GetInstance().ResetScreenTimeout(); //if we a have a persistence error reset timeout
                }
            }
        }
    }

    public static int CAMERA_ZOOM_ADVANCE_SPEED = 300;
    public static int CAMERA_ZOOM_RETREAT_SPEED = 300;
    /// <summary>
    /// Static initializers run in textual order, so MUTABLE_CAMERA_DAMPENING_FACTOR gets 0.90 only
    /// because it is declared after this readonly field; declared above it, it would start at 0.
    /// </summary>
    public static readonly float IMMUTABLE_CAMERA_DAMPENING_FACTOR = 0.90f;
    public static float MUTABLE_CAMERA_DAMPENING_FACTOR = IMMUTABLE_CAMERA_DAMPENING_FACTOR;

    public static string MAP_EDIT_KEY = "mapedit";

    public static float CAMERA_MAX_PAN_X = 3500.0f;
    public static float CAMERA_MAX_PAN_Y = 2170.0f;

    /// <summary>
    /// Stays Vector3.zero until the TROOP_CAMP_OFFSET tag is parsed in Init from an "x,y" string.
    /// </summary>
    public static Vector3 TROOP_CAMP_OFFSET;
    public static float TROOP_CAMP_COLUMN_CUSHION;
    public static float TROOP_CAMP_ROW_CUSHION;
    /// <summary>
    /// Filled by the TROOP_CAMP_COLUMNS_PER_ROW case, which a tag with the MAX_ prefix also reaches
    /// after stripping.
    /// </summary>
    public static int TROOP_CAMP_MAX_COLUMNS_PER_ROW;


    // the amount of delay beffore finding the path when placing a building
    // to avoid spamming pathfinding requests
    public static float PLACEMENT_FIND_PATH_DELAY = 0.25f;

    //The time an animation takes to complete one "step"
    //currently this is the time it takes a ranged character to
    //complete their attack animation from start to finish
    public static double generalCooldown;
    public const int BUTTON_COOLDOWN = 2;

    public static float ARROW_MOVE_SPEED = 0.5f;

    public static int AttackHistoryLifetimeDays = 3;

    /// <summary>
    /// The loot protection tag cases in Init can replace both fractions.
    /// </summary>
    public static float RESOURCE_GENERATOR_LOOT_PROTECTION = 0.5f;
    public static float RESOURCE_CONTAINER_LOOT_PROTECTION = 0.15f;

    public static int MAX_VICTORY_STARS = 5; //3 for normal, 2 extra for partial victory
    public static int MAX_STAR_INDEX = 4; //max number of animation frames (starting with 0)
    public static int LOSE_STAR_INDEX = 2; //the star index that represents a loss

    public static float CHAT_HEARTBEAT = 5.0f;

    public static int MAX_PATHING_REQUESTS_PER_FRAME = 25; //path finding operation per request cap.  If there are no updates for paths they are not added to this value.

    public static double EasyTimedQuestCooldown = 345600; //4 days
    public static double MediumTimedQuestCooldown = 864000; //10 day
    public static double HardTimedQuestCooldown = 1209600; //14 days

    public static float CTW_EVENT_WINDOW_POSITION_Y = 412.0f; //offset from bottom
    public static float CTW_EVENT_WINDOW_POSITION_X = 1142;//offset from right

    /// <summary>
    /// All of these alliance and request settings are 0 until their tag cases run.
    /// MAX_TROOP_DONATIONS is filled by the TROOP_DONATIONS case.
    /// </summary>
    public static int AllianceMemberCap;
    public static int SuggestedAllianceMemberCutoff;
    public static double AllianceSpeedUpPercentage;
    public static int fullfillmentCap;
    public static double troopRequestCooldown;
    public static double speedupRequestCooldown;
    public static int MAX_TROOP_DONATIONS;
    public static int CreateAllianceCost;
    public static int STARTING_GEMS;
    public static int SHIPMENT_RANDOMNESS;
    public static int MaxRatingReq;
    public static int AllianceAgeReq;
    public static float UpdateTroopRequestHeartbeat;
    public static float UpdateSpeedUpRequestHeartbeat;
    public static float knockback_distance = 0.5f;

    /// <summary>
    /// Age-keyed tables. Each one is null until its tag is loaded, and its accessor below indexes
    /// it without checking the key.
    /// </summary>
    private static Dictionary<int, int> m_ageConfigs = null;
    private static Dictionary<int, int> m_victoryFoodBonusConfigs = null;
    private static Dictionary<int, int> m_victoryGoldBonusConfigs = null;
    public static TagEnum nextMatchCostKey;

    /// <summary>
    /// Filled by the SEARCH_TIME case, which a tag named MAX_SEARCH_TIME reaches after Init strips
    /// "MAX_".
    /// </summary>
    public static int MAX_SEARCH_TIME = 0;
    public static double BATTLE_DURATION = 0;
    public static double QUICK_VICTORY_TIME = 0;
    public static int blessingDamageThreshold = 0;
    public static int matchmakingLowerStep = 0;
    public static int matchmakingUpperStep = 0;
    /// <summary>
    /// Keys are reward tiers read from the tier attribute; GetDefenseReward chooses among them.
    /// </summary>
    public static Dictionary<int, int> m_defenseRewards = null;

    /// <summary>
    /// These three tables have accessors that fall back to a default for a missing key, but the
    /// accessors still need the dictionary to have been created by Init.
    /// </summary>
    private static Dictionary<int, float> m_townhallDeltaCoefficient = null;
    private static Dictionary<int, float> m_townhallProtectionByLevel = null;
    private static Dictionary<int, int> m_resourceCapThatCanBeStolen = null;

    /// <summary>
    /// Loaded from tags of the same names.
    /// </summary>
    public static bool CTW_EVENT_ACTIVE = false;
    public static int CTW_EVENT_ID = 0;
    public static bool CTW_EVENTS_ENABLED = false;

    public static float TROOP_SPREAD; //used to define often troops spawn

    public static float FTUETrainTime = 0f;
    public static int FTUEUpgradeArmyThreshold;
    public static int FTUEUpgradeArmyAgeThreshold; //Ages start from 0

    /// <summary>
    /// Stays 0 when its tag is absent; the GeneralCooldownCostDivisor accessor maps that 0 to 1.
    /// </summary>
    private static int m_generalCooldownCostDivisor;

    public static int GeneralDefensePercentBonus;

    public static int ReminderTime = 0;

    public static TagEnum TrapRearmCostKey;

    public static int MercArmyBlockSize;

	public static int RoadNetworkBonus;

    public static bool validate_building_counts = false;
    public static bool repair_building_counts = false;
    public static bool validate_player_model_counts = false;

    public static bool recover_broken_ftue = false;

    public static bool validate_town_hall = false;

    /// <summary>
    /// Both lists stay null until their tags appear, and each is built from the name attribute of
    /// its building children.
    /// </summary>
    public static List<TagEnum> validate_building_report_list;
    public static List<TagEnum> validate_building_correct_list;

    /// <summary>
    /// Maps an age to the building counts that age adds; GetExpectedBuildingAmount adds up these
    /// deltas for every age through the one requested.
    /// </summary>
    private static Dictionary<int, Dictionary<TagEnum, int>> expected_building_counts;

    /***** Hunting *****/
    public static float FTUEHuntTime = 0f;

    /// <summary>
    /// Keyed by age and read by huntingDamage, which does not check the key.
    /// </summary>
    private static Dictionary<int, int> m_huntingDamageAgeConfigs;

    public static float harvest_icon_storage_threshold;
    public static double harvest_icon_time_threshold;
    public static int harvest_icon_min_cap_threshold;

    /// <summary>
    /// Filled by the ATTACK_LIMITER_ATTACKERS_MELEE and ATTACK_LIMITER_ATTACKERS_RANGE cases after
    /// the MAX_ prefix is stripped.
    /// </summary>
    public static int ATTACK_LIMITER_MAX_ATTACKERS_MELEE; //How many shield bearers and soldiers can be attacking at once?
    public static int ATTACK_LIMITER_MAX_ATTACKERS_RANGE; //How many archers can be attacking at once?

    public static double OldestHelpRequestCheck;
    public static double OldestChatMessageCheck;

    public static List<TagEnum> player_info_army;
    public static List<TagEnum>  player_info_economy;
    public static List<TagEnum>  player_info_defense;

    public static float CAMERA_DEFAULT_ZOOM;

    /// <summary>
    /// Keys are age gaps from 0 to 5, read from the delta attribute; GetLootProtectionByAgeDelta
    /// needs all six of them.
    /// </summary>
    private static Dictionary<int, float> m_lootProtectionByAgeDelta;

    public static double WONDER_BONUS_PROCESS_TIME;
    public static TagEnum WONDER_REPLACE_COST_TYPE;
    /// <summary>
    /// Positional lists: the first config child is age 1, and any age attribute on the children is
    /// ignored, so their order in the XML decides which age gets which value.
    /// </summary>
    private static List<int> m_wonder_replace_costs;
    private static List<int> m_wonder_replace_citizens;
    private static List<double> m_wonder_replace_time;

    /// <summary>
    /// Maps a level to a reward tag and an amount; a level that is not listed falls back to a NULL
    /// tag with amount 0 in levelUpRewards.
    /// </summary>
    private static Dictionary<int, KeyValuePair<TagEnum, int>> m_levelUpRewards;

    public static TagEnum NATION_CHANGE_COST_TYPE;
    public static int NATION_CHANGE_AGE;
    /// <summary>
    /// Indexed by how many nation changes have happened, with index 0 first;
    /// GetNationChangeCostAmount reuses the last entry once the count runs past the list.
    /// </summary>
    private static List<int> m_nation_change_costs;

    /// <summary>
    /// Both lists are indexed by age minus one, with no bounds check in their accessors.
    /// </summary>
    private static List<int> m_ageLevelReqs;

    private static List<int> m_houseHealth;
    /// <summary>
    /// The NUM_AGES tag can replace this default.
    /// </summary>
    public static int NUM_AGES = 8;
    /// <summary>
    /// 180000 milliseconds is 180 seconds, the same span that IDLE_TIMEOUT and OFFLINE_TIMEOUT give
    /// in seconds.
    /// </summary>
    public static long AFK_TIME_MILLIS = 180000L;
    public static float IDLE_INACTION_SECONDS = 30f;
    public static double CAPTCHA_TIMEOUT_SECONDS = 10800f; //3 hours
    public static int CAPTCHA_TEXT_LENGTH = 6;
    public static double DOUBLE_TAP_TIME = .5f;
    public static double lastInputTime = 0f;
    /// <summary>
    /// Tolerance of 1e-5 for comparing double values.
    /// </summary>
    public static double DOUBLE_PRECISION_CHECK = 0.00001d;
    public static double OFFLINE_TIMEOUT = 180; //180 secs offline

    public static float TROOP_OVERKILL_COEFFICIENT = 0.5f; //Adds this making for every overkilled target

    /// <summary>
    /// MinMaxRect gives a 64 by 64 rectangle whose corner is at x 10, y 250.
    /// </summary>
    public static Rect ApplicationDebugWarningRect = Rect.MinMaxRect(10, 250, 74, 314);
    public static int ApplicationMinSystemMemory = 475;
    public static int ApplicationMinGPUMemory = 128;

    public static int WorldWidth = 60, WorldHeight = 60;

    public static int PauseTimeForReset = 60;
    public static bool AnimMgrCacheSprites = true;
    public static int AnimMgrMaxCachedFrames = 2400;

    public static float RenderObjectLayerZOffset = 0.15f;

    /// <summary>
    /// Color32 converts implicitly to Color by dividing each channel by 255, so 177 becomes about
    /// 0.694.
    /// </summary>
    public static Color GoodGuyColor = new Color32(41, 177, 255, 255);
    public static Color NeutralColor = Color.gray;
    public static Color BadGuyColor = Color.red;
    public static Color EmpowerColor = Color.magenta;
    public static Color QuickMarchColor = Color.yellow;
    public static Color InvulnerableColor = Color.green;
    public static Color TrampleColor = Color.white;

    public static float DEBUG_INTERRUPT_WINDOW_TIME = 5f;
    /// <summary>
    /// These numbers match Unity's built-in Background, Geometry, AlphaTest, Transparent and
    /// Overlay render queues.
    /// </summary>
    public static int RENDERQUEUE_BACKGROUND = 1000;
    public static int RENDERQUEUE_GEOMETRY = 2000;

    public static int RENDERQUEUE_ALPHATEST = 2450;
    public static int RENDERQUEUE_TRANSPARENT = 3000;
    public static int RENDERQUEUE_OVERLAY = 4000;
    /// <summary>
    /// Gives 2451, one queue after alpha test. Static initializers run in textual order, so this
    /// line must stay below RENDERQUEUE_ALPHATEST; above it, the sum would be 1.
    /// </summary>
    public static int RENDERQUEUE_LOW_FILL_GRASS_BACKGROUND = RENDERQUEUE_ALPHATEST + 1;

    public static bool FIGHT_SPEEDUP_ENABLED = true;
    public static float MAX_SPEEDUP_SCALE = 4;

    /***
     * Loads global game variables from an XMLNode found in globalVars.xml
     ***/


    public static void Init(XmlNode config)
    {
        // The ANDROID prefix is used only when both conditions hold; an SD device on another
        // platform, or a non-SD device on Android, reads the DEFAULT nodes.
        string assetQualityType = "DEFAULT";
        if (ScalabilityMgr.GetAssetQuality() == AssetQuality.SD && Application.platform == RuntimePlatform.Android)
        {
            assetQualityType = "ANDROID";
        }
        // On an SD Android device, for example, this builds "ANDROID_CLOSE_HARD_ZOOM".
        string hcZoom = assetQualityType + "_CLOSE_HARD_ZOOM"; //Hard close, e.g. 200
        string scZoom = assetQualityType + "_CLOSE_SOFT_ZOOM"; //Soft close, e.g. 300
        string hfZoom = assetQualityType + "_FAR_HARD_ZOOM";
        string sfZoom = assetQualityType + "_FAR_SOFT_ZOOM";
        // SelectSingleNode returns null when no node matches, so the Attributes access throws
        // NullReferenceException; the four zoom nodes must exist for whichever prefix is in use,
        // and each must hold an integer.
        CAMERA_HARD_CLOSE_ZOOM = int.Parse(config.SelectSingleNode("globalVar[@attrib='" + hcZoom + "']").Attributes["value"].Value);
        CAMERA_SOFT_CLOSE_ZOOM = int.Parse(config.SelectSingleNode("globalVar[@attrib='" + scZoom + "']").Attributes["value"].Value);
        CAMERA_HARD_FAR_ZOOM = int.Parse(config.SelectSingleNode("globalVar[@attrib='" + hfZoom + "']").Attributes["value"].Value);
        CAMERA_SOFT_FAR_ZOOM = int.Parse(config.SelectSingleNode("globalVar[@attrib='" + sfZoom + "']").Attributes["value"].Value);

        // GetNamedItem is checked first so that a node without a value attribute falls back to
        // true instead of throwing.
        XmlNode wts = config.SelectSingleNode("globalVar[@attrib='WriteToSplunk']");
        if (wts != null && wts.Attributes.GetNamedItem("value") != null)
        {
            WriteToSplunk = Convert.ToBoolean(wts.Attributes["value"].Value);
        }
        else
        {
            WriteToSplunk = true;
        }

        // From here through SPLUNK_RETRY_LOGS, a missing node throws and ends Init before the tag
        // loop runs, so none of the switch-loaded values are set.
        OUT_OF_DISK_SPACE_THRESHOLD_MB = Convert.ToInt32(config.SelectSingleNode("globalVar[@attrib='OUT_OF_DISK_SPACE_THRESHOLD_MB']").Attributes["value"].Value);
        DisableGCForLowMemory = Convert.ToBoolean(config.SelectSingleNode("globalVar[@attrib='DisableGCForLowMemory']").Attributes["value"].Value);
        DisableGCForAssets = Convert.ToBoolean(config.SelectSingleNode("globalVar[@attrib='DisableGCForAssets']").Attributes["value"].Value);
        DisableGCForAllLoadScreens = Convert.ToBoolean(config.SelectSingleNode("globalVar[@attrib='DisableGCForAllLoadScreens']").Attributes["value"].Value);
        DisableGCForFtueBattleLoadScreen = Convert.ToBoolean(config.SelectSingleNode("globalVar[@attrib='DisableGCForFtueBattleLoadScreen']").Attributes["value"].Value);
        allowMemoryCorrection = Convert.ToBoolean(config.SelectSingleNode("globalVar[@attrib='allowMemoryCorrection']").Attributes["value"].Value);
        allowInitNewWorldMemoryCorrection = Convert.ToBoolean(config.SelectSingleNode("globalVar[@attrib='allowInitNewWorldMemoryCorrection']").Attributes["value"].Value);
        allowResetHelperMemoryCorrection = Convert.ToBoolean(config.SelectSingleNode("globalVar[@attrib='allowResetHelperMemoryCorrection']").Attributes["value"].Value);
        allowSingleLoginMemoryCorrection = Convert.ToBoolean(config.SelectSingleNode("globalVar[@attrib='allowSingleLoginMemoryCorrection']").Attributes["value"].Value);
        // Read as a double with the invariant culture and then narrowed to float.
        timeSinceLowMemMemoryCorrection = (float)Convert.ToDouble(config.SelectSingleNode("globalVar[@attrib='timeSinceLowMemMemoryCorrection']").Attributes["value"].Value, CultureInfo.InvariantCulture);
        DEV_ANALYTICS_URL = config.SelectSingleNode("globalVar[@attrib='DEV_ANALYTICS_URL']").Attributes["value"].Value;
        QA_ANALYTICS_URL = config.SelectSingleNode("globalVar[@attrib='QA_ANALYTICS_URL']").Attributes["value"].Value;
        FFBETA_ANALYTICS_URL = config.SelectSingleNode("globalVar[@attrib='FFBETA_ANALYTICS_URL']").Attributes["value"].Value;
        LIVE_ANALYTICS_URL = config.SelectSingleNode("globalVar[@attrib='LIVE_ANALYTICS_URL']").Attributes["value"].Value;

        // int.Parse throws FormatException on non-integer text and OverflowException on values
        // beyond the int range.
        Network_MinPOSTDataCompressionSize =
            int.Parse(config.SelectSingleNode("globalVar[@attrib='Network_MinPOSTDataCompressionSize']").Attributes["value"].Value);
        Network_MaxPOSTDataCompressionSize =
            int.Parse(config.SelectSingleNode("globalVar[@attrib='Network_MaxPOSTDataCompressionSize']").Attributes["value"].Value);
        Network_LowCPUMinPOSTDataCompressionSize =
            int.Parse(config.SelectSingleNode("globalVar[@attrib='Network_LowCPUMinPOSTDataCompressionSize']").Attributes["value"].Value);
        Network_LowCPUMaxPOSTDataCompressionSize =
            int.Parse(config.SelectSingleNode("globalVar[@attrib='Network_LowCPUMaxPOSTDataCompressionSize']").Attributes["value"].Value);
        // bool.Parse accepts "true" or "false" in any letter case and throws on any other text.
        Network_CompressOnLowCPU =
            bool.Parse(config.SelectSingleNode("globalVar[@attrib='Network_CompressOnLowCPU']").Attributes["value"].Value);

        // The invariant culture makes a value such as "120.5" read with a dot as the decimal
        // separator on every device.
        TIME_BEHIND_FOR_ERROR =
            float.Parse(config.SelectSingleNode("globalVar[@attrib='TIME_BEHIND_FOR_ERROR']").Attributes["value"].Value, CultureInfo.InvariantCulture);

        TIME_BEHIND_FOR_BATTLE_ERROR =
            float.Parse(config.SelectSingleNode("globalVar[@attrib='TIME_BEHIND_FOR_BATTLE_ERROR']").Attributes["value"].Value, CultureInfo.InvariantCulture);

        AVG_LATENCY_COEFFICIENT =
            float.Parse(config.SelectSingleNode("globalVar[@attrib='AVG_LATENCY_COEFFICIENT']").Attributes["value"].Value, CultureInfo.InvariantCulture);

        ServerTimeoutTimeSeconds =
            int.Parse(config.SelectSingleNode("globalVar[@attrib='ServerTimeoutTimeSeconds']").Attributes["value"].Value);

        ServerReturnValidationTimeoutMinutes =
            int.Parse(config.SelectSingleNode("globalVar[@attrib='ServerReturnValidationTimeoutMinutes']").Attributes["value"].Value);

        Install_ShouldSDPreloadBundles = Util.XmlBool(config.SelectSingleNode("globalVar[@attrib='Install_ShouldSDPreloadBundles']"), "value");

        SPLUNK_RETRY_LOGS = Util.XmlBool(config.SelectSingleNode("globalVar[@attrib='SPLUNK_RETRY_LOGS']"), "value");
        // Selecting the attribute node directly means a missing node or attribute gives null here,
        // not an exception.
        SPLUNK_USER = config.SelectSingleNode("globalVar[@attrib='SPLUNK_USER']/@value")?.Value;
        SPLUNK_PASSWORD = config.SelectSingleNode("globalVar[@attrib='SPLUNK_PASSWORD']/@value")?.Value;

        // Every globalVar node is visited again, including the ones read by attrib above. Only
        // nodes that carry a non-empty tag attribute go on to the switch.
        foreach (XmlNode node in config.SelectNodes("globalVar"))
        {
            string tag = Util.XmlString(node, "tag");
            if (string.IsNullOrEmpty(tag))
            {
                continue;
            }

            // Replace removes every "MAX_" in the string. For example, "MAX_SEARCH_TIME" becomes
            // "SEARCH_TIME", which is why cases such as SEARCH_TIME and TROOP_DONATIONS set fields
            // whose names begin with MAX_.
            if (tag.Contains("MAX_"))
            {
                tag = tag.Replace("MAX_", string.Empty);
            }

            // The switch has no default, so a tag that matches no case is ignored. When a tag
            // appears twice, the later node wins, and for collection tags the later node replaces
            // the whole collection.
            switch (Tag.GetTagFromString(tag))
            {
                case TagEnum.FREE_TIME:
                    FREE_TIME = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.FREE_CANCEL_BUFFER:
                    FREE_CANCEL_BUFFER = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.REWARD_VARIANCE:
                    REWARD_VARIANCE = Util.XmlInt(node, "value");
                    break;
                    
                case TagEnum.FTUE_TOWER_AND_BARRACKS_BUILD_TIME:
                    FTUE_TOWER_AND_BARRACKS_BUILD_TIME = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.FTUE_FIRST_BUILD_TIME:
                    FTUE_FIRST_BUILD_TIME = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.generalCooldown:
                    generalCooldown = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.AllianceSpeedUpPercentage:
                    AllianceSpeedUpPercentage = Util.XmlDouble(node, "value");
                    break;
                    
                case TagEnum.AllianceMemberCap:
                    AllianceMemberCap = Util.XmlInt(node, "value");
                    break;

                case TagEnum.SuggestedAllianceMemberCutoff:
                    SuggestedAllianceMemberCutoff = Util.XmlInt(node, "value");
                    break;

                case TagEnum.fullfillmentCap:
                    fullfillmentCap = Util.XmlInt(node, "value");
                    break;

                case TagEnum.troopRequestCooldown:
                    troopRequestCooldown = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.speedupRequestCooldown:
                    speedupRequestCooldown = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.allianceCrestID:
                    allianceCrestID = Util.XmlInt(node, "value");
                    break;

                case TagEnum.TROOP_DONATIONS:
                    MAX_TROOP_DONATIONS = Util.XmlInt(node, "value");
                    break;

                case TagEnum.CreateAllianceCost:
                    CreateAllianceCost = Util.XmlInt(node, "value");
                    break;

                case TagEnum.STARTING_GEMS:
                    STARTING_GEMS = Util.XmlInt(node, "value");
                    break;

                case TagEnum.SHIPMENT_RANDOMNESS:
                    SHIPMENT_RANDOMNESS = Util.XmlInt(node, "value");
                    break;

                case TagEnum.MaxRatingReq:
                    MaxRatingReq = Util.XmlInt(node, "value");
                    break;

                case TagEnum.AllianceAgeReq:
                    AllianceAgeReq = Util.XmlInt(node, "value");
                    break;

                case TagEnum.UpdateTroopRequestHeartbeat:
                    UpdateTroopRequestHeartbeat = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.UpdateSpeedUpRequestHeartbeat:
                    UpdateSpeedUpRequestHeartbeat = Util.XmlFloat(node, "value");
                    break;

                // A new dictionary is built each time this tag is seen. Assigning through the
                // indexer means a repeated age within one node keeps its last value rather than
                // throwing.
                case TagEnum.nextMatchCostAmount:
                    m_ageConfigs = new Dictionary<int, int>();

                    foreach (XmlNode ageConfig in node.SelectNodes("config"))
                    {
                        m_ageConfigs[Util.XmlInt(ageConfig, "age")] = Util.XmlInt(ageConfig, "value");
                    }
                    break;

                case TagEnum.victoryFoodBonus:
                    m_victoryFoodBonusConfigs = new Dictionary<int, int>();

                    foreach (XmlNode ageConfig in node.SelectNodes("config"))
                    {
                        m_victoryFoodBonusConfigs[Util.XmlInt(ageConfig, "age")] = Util.XmlInt(ageConfig, "value");
                    }
                    break;

                case TagEnum.victoryGoldBonus:
                    m_victoryGoldBonusConfigs = new Dictionary<int, int>();

                    foreach (XmlNode ageConfig in node.SelectNodes("config"))
                    {
                        m_victoryGoldBonusConfigs[Util.XmlInt(ageConfig, "age")] = Util.XmlInt(ageConfig, "value");
                    }
                    break;

                case TagEnum.nextMatchCostKey:
                    nextMatchCostKey = Util.XmlTagEnum(node, "value");
                    break;

                case TagEnum.SEARCH_TIME:
                    MAX_SEARCH_TIME = Util.XmlInt(node, "value");
                    break;

                case TagEnum.BATTLE_DURATION:
                    BATTLE_DURATION = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.QUICK_VICTORY_TIME:
                    QUICK_VICTORY_TIME = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.blessingDamageThreshold:
                    blessingDamageThreshold = Util.XmlInt(node, "value");
                    break;

                case TagEnum.matchmakingLowerStep:
                    matchmakingLowerStep = Util.XmlInt(node, "value");
                    break;

                case TagEnum.matchmakingUpperStep:
                    matchmakingUpperStep = Util.XmlInt(node, "value");
                    break;

                // Keys come from the tier attribute, not age.
                case TagEnum.defenseRewards:
                    m_defenseRewards = new Dictionary<int, int>();

                    foreach (XmlNode ageConfig in node.SelectNodes("config"))
                    {
                        m_defenseRewards[Util.XmlInt(ageConfig, "tier")] = Util.XmlInt(ageConfig, "value");
                    }
                    break;

                case TagEnum.TROOP_SPREAD:
                    TROOP_SPREAD = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.ReminderTime:
                    ReminderTime = Util.XmlInt(node, "value");
                    break;

                case TagEnum.FTUETrainTime:
                    FTUETrainTime = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.FTUEUpgradeArmyThreshold:
                    FTUEUpgradeArmyThreshold = Util.XmlInt(node, "value");
                    break;

                case TagEnum.FTUEUpgradeArmyAgeThreshold:
                    FTUEUpgradeArmyAgeThreshold = Util.XmlInt(node, "value");
                    break;

                // Stored raw, so a configured 0 still reaches callers as 1 through the accessor.
                case TagEnum.GeneralCooldownCostDivisor:
                    m_generalCooldownCostDivisor = Util.XmlInt(node, "value");
                    break;

                case TagEnum.GeneralDefensePercentBonus:
                    GeneralDefensePercentBonus = Util.XmlInt(node, "value");
                    break;

                case TagEnum.TrapRearmCostKey:
                    TrapRearmCostKey = Util.XmlTagEnum(node, "value");
                    break;

                case TagEnum.MercArmyBlockSize:
                    MercArmyBlockSize = Util.XmlInt(node, "value");
                    break;

                case TagEnum.RoadNetworkBonus:
                    RoadNetworkBonus = Util.XmlInt(node, "value");
                    break;

                case TagEnum.FTUEHuntTime:
                    FTUEHuntTime = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.huntingDamage:
                    m_huntingDamageAgeConfigs = new Dictionary<int, int>();

                    foreach (XmlNode ageConfig in node.SelectNodes("config"))
                    {
                        m_huntingDamageAgeConfigs[Util.XmlInt(ageConfig, "age")] = Util.XmlInt(ageConfig, "value");
                    }
                    break;

                case TagEnum.WONDER_BONUS_PROCESS_TIME:
                    WONDER_BONUS_PROCESS_TIME = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.WONDER_REPLACE_COST_TYPE:
                    WONDER_REPLACE_COST_TYPE = Util.XmlTagEnum(node, "value");
                    break;

                // Values are appended in document order, so the first config child becomes the age
                // 1 entry.
                case TagEnum.WONDER_REPLACE_COST_AMOUNT:
                    m_wonder_replace_costs = new List<int>();
                    foreach (XmlNode ageConfig in node.SelectNodes("config"))
                    {
                        m_wonder_replace_costs.Add(Util.XmlInt(ageConfig, "value"));
                    }
                    break;

                case TagEnum.WONDER_REPLACE_CITIZENS:
                    m_wonder_replace_citizens = new List<int>();
                    foreach (XmlNode ageConfig in node.SelectNodes("config"))
                    {
                        m_wonder_replace_citizens.Add(Util.XmlInt(ageConfig, "value"));
                    }
                    break;

                // Values are kept in minutes here; GetWonderReplaceTime converts them to seconds
                // when read.
                case TagEnum.WONDER_REPLACE_TIME:
                    m_wonder_replace_time = new List<double>();
                    foreach (XmlNode ageConfig in node.SelectNodes("config"))
                    {
                        m_wonder_replace_time.Add(Util.XmlDouble(ageConfig, "value"));
                    }
                    break;

                case TagEnum.NATION_CHANGE_COST_TYPE:
                    NATION_CHANGE_COST_TYPE = Util.XmlTagEnum(node, "value");
                    break;

                case TagEnum.NATION_CHANGE_AGE:
                    NATION_CHANGE_AGE = Util.XmlInt(node, "value");
                    break;

                // Appended in document order; index 0 is the cost for the first change.
                case TagEnum.NATION_CHANGE_COST_AMOUNT:
                    m_nation_change_costs = new List<int>();

                    foreach (XmlNode ageConfig in node.SelectNodes("config"))
                    {
                        m_nation_change_costs.Add(Util.XmlInt(ageConfig, "value"));
                    }
                    break;

                //Heartbeat Lengths
                case TagEnum.OldestHelpRequestCheck:
                    OldestHelpRequestCheck = Util.XmlDouble(node, "value");
                    break;
                
                case TagEnum.OldestChatMessageCheck:
                    OldestChatMessageCheck = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.CAMERA_DEFAULT_ZOOM:
                    CAMERA_DEFAULT_ZOOM = Util.XmlFloat(node, "value");
                    break;

                // Reached by a MAX_AUDIO_CONCURRENT_CLIPS tag as well, since the prefix has
                // already been stripped.
                case TagEnum.AUDIO_CONCURRENT_CLIPS:
                    AUDIO_MAX_CONCURRENT_CLIPS = Util.XmlInt(node, "value");
                    break;
                case TagEnum.ATTACK_LIMITER_ATTACKERS_MELEE:
                    ATTACK_LIMITER_MAX_ATTACKERS_MELEE = Util.XmlInt(node, "value");
                    break;
                case TagEnum.ATTACK_LIMITER_ATTACKERS_RANGE:
                    ATTACK_LIMITER_MAX_ATTACKERS_RANGE = Util.XmlInt(node, "value");
                    break;
                case TagEnum.TROOP_CAMP_OFFSET:
                    // Expects "x,y". Parsing uses the invariant culture, and a missing second part
                    // throws. z is always 0.
                    string[] offset_split = node.Attributes["value"].Value.Split(',');
                    float x = float.Parse(offset_split[0], CultureInfo.InvariantCulture);
                    float y = float.Parse(offset_split[1], CultureInfo.InvariantCulture);
                    TROOP_CAMP_OFFSET = new Vector3(x, y, 0);
                    break;
                case TagEnum.TROOP_CAMP_COLUMN_CUSHION:
                    TROOP_CAMP_COLUMN_CUSHION = Util.XmlFloat(node, "value");
                    break;
                case TagEnum.TROOP_CAMP_ROW_CUSHION:
                    TROOP_CAMP_ROW_CUSHION = Util.XmlFloat(node, "value");
                    break;
                case TagEnum.TROOP_CAMP_COLUMNS_PER_ROW:
                    TROOP_CAMP_MAX_COLUMNS_PER_ROW = Util.XmlInt(node, "value");
                    break;
                // A repeated level in the config overwrites the earlier reward for that level.
                case TagEnum.levelUpRewards:
                    m_levelUpRewards = new Dictionary<int, KeyValuePair<TagEnum, int>>();

                    foreach (XmlNode rewardConfig in node.SelectNodes("config")) {
                        int level = Util.XmlInt(rewardConfig, "level");
                        TagEnum rewardKey = Util.XmlTagEnum(rewardConfig, "rewardKey");
                        int rewardValue = Util.XmlInt(rewardConfig, "value");
                        m_levelUpRewards[level] = new KeyValuePair<TagEnum, int>(rewardKey, rewardValue);
                    }
                    break;

                case TagEnum.TouchPadding:
                    TouchPadding = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.TouchCornerRadius:
                    TouchCornerRadius = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.ForceOldTouchCollision:
                    ForceOldTouchCollision = Util.XmlBool(node, "value");
                    break;

                case TagEnum.UnlockLanguages:
                    UnlockLanguages = Util.XmlBool(node, "value");
                    break;

                case TagEnum.UnlockAsianLanguages:
                    UnlockAsianLanguages = Util.XmlBool(node, "value");
                    break;

                case TagEnum.NUM_AGES:
                    NUM_AGES = Util.XmlInt(node, "value");
                    break;

                case TagEnum.IDLE_INACTION_SECONDS:
                    IDLE_INACTION_SECONDS = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.CAPTCHA_TIMEOUT_SECONDS:
                    CAPTCHA_TIMEOUT_SECONDS = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.CAPTCHA_TEXT_LENGTH:
                    CAPTCHA_TEXT_LENGTH = Util.XmlInt(node, "value");
                    break;

                    /***** RESOURCE PROTECTION *****/
                case TagEnum.RESOURCE_CONTAINER_LOOT_PROTECTION:
                    RESOURCE_CONTAINER_LOOT_PROTECTION = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.RESOURCE_GENERATOR_LOOT_PROTECTION:
                    RESOURCE_GENERATOR_LOOT_PROTECTION = Util.XmlFloat(node, "value");
                    break;

                case TagEnum.STOREHOUSE_ENABLED:
                    STOREHOUSE_ENABLED = Util.XmlBool(node, "value");
                    break;
                case TagEnum.trade_good_loot_protection:
                    trade_good_loot_protection = Util.XmlFloat(node, "value");
                    break;

                // Keys come from the delta attribute, the age gap that GetLootProtectionByAgeDelta
                // looks up.
                case TagEnum.LOOT_PROTECTION_BY_AGE_DELTA:
                    m_lootProtectionByAgeDelta = new Dictionary<int, float>();
                    foreach (XmlNode lootConfig in node.SelectNodes("config"))
                    {
                        int age = Util.XmlInt(lootConfig, "delta");
                        float value = Util.XmlFloat(lootConfig, "value");
                        m_lootProtectionByAgeDelta[age] = value;
                    }
                    break;

                // Keyed by the age attribute and read by townhallDeltaCoefficient, which returns
                // 0.05 for keys that are not present.
                case TagEnum.townhallDeltaCoefficient:
                    m_townhallDeltaCoefficient = new Dictionary<int, float>();

                    foreach(XmlNode configNode in node.SelectNodes("config"))
                    {
                        int age = Util.XmlInt(configNode, "age");
                        float value = Util.XmlFloat(configNode, "value");
                        m_townhallDeltaCoefficient[age] = value;
                    }
                    break;

                case TagEnum.townhallProtectionByLevel:
                    m_townhallProtectionByLevel = new Dictionary<int, float>();

                    foreach (XmlNode configNode in node.SelectNodes("config"))
                    {
                        int age = Util.XmlInt(configNode, "age");
                        float value = Util.XmlFloat(configNode, "value");
                        m_townhallProtectionByLevel[age] = value;
                    }
                    break;

                // Read by resourceCapThatCanBeStolen, which returns 0 for an age that is not
                // listed.
                case TagEnum.resourceCapThatCanBeStolen:
                    m_resourceCapThatCanBeStolen = new Dictionary<int, int>();

                    foreach (XmlNode configNode in node.SelectNodes("config"))
                    {
                        int age = Util.XmlInt(configNode, "age");
                        int value = Util.XmlInt(configNode, "value");
                        m_resourceCapThatCanBeStolen[age] = value;
                    }
                    break;

                case TagEnum.CSEmail:
                    CSEmail = Util.XmlString(node, "value");
                    break;

                case TagEnum.FeedbackEmail:
                    FeedbackEmail = Util.XmlString(node, "value");
                    break;

                case TagEnum.FAQCount:
                    FAQCount = Util.XmlInt(node, "value");
                    break;

                case TagEnum.FAQDeviceCount:
                    FAQDeviceCount = Util.XmlInt(node, "value");
                    break;

                case TagEnum.DeviceLinkCodeLife:
                    DeviceLinkCodeLife = Util.XmlInt(node, "value");
                    break;

                case TagEnum.GameName:
                    Gamename = Util.XmlString(node, "value");
                    break;

                // Appended in document order; HouseHealth reads index age minus one.
                case TagEnum.houseHealth:
                    m_houseHealth = new List<int>();

                    foreach (XmlNode ageConfig in node.SelectNodes("config")) {
                        m_houseHealth.Add(Util.XmlInt(ageConfig, "value"));
                    }
                    break;

                case TagEnum.ageLevelReqs:
                    m_ageLevelReqs = new List<int>();

                    foreach (XmlNode ageConfig in node.SelectNodes("config")) {
                        m_ageLevelReqs.Add(Util.XmlInt(ageConfig, "value"));
                    }
                    break;
                // The SEARCH_ATTEMPTS cases set the battering-ram wall search limits, including
                // the per-frame cap.
                case TagEnum.SEARCH_ATTEMPTS:
                    MAX_BATTERING_RAM_WALL_SEARCH_ATTEMPTS = Util.XmlInt(node, "value");
                    break;

                case TagEnum.SEARCH_ATTEMPTS_PER_FRAME:
                    MAX_BATTERING_RAM_WALL_SEARCH_ATTEMPTS_PER_FRAME = Util.XmlInt(node, "value");
                    break;
                case TagEnum.LEAGUES_ENABLED:
                    LEAGUES_ENABLED = Util.XmlBool(node, "value");
                    break;
                case TagEnum.LeagueBoatSpawnTime:
                    LeagueBoatSpawnTime = Util.XmlDouble(node, "value");
                    break;

                case TagEnum.CTW_EVENT_ACTIVE:
                    CTW_EVENT_ACTIVE = Util.XmlBool(node, "value");
                    break;

                case TagEnum.CTW_EVENT_ID:
                    CTW_EVENT_ID = Util.XmlInt(node, "value");
                    break;
                case TagEnum.CTW_EVENTS_ENABLED:
                    CTW_EVENTS_ENABLED = Util.XmlBool(node, "value");
                    break;
					
                case TagEnum.harvest_icon_storage_threshold:
                    harvest_icon_storage_threshold = Util.XmlFloat(node, "value");
                    break;
                case TagEnum.harvest_icon_time_threshold:
                    harvest_icon_time_threshold = Util.XmlDouble(node, "value");
                    break;
                case TagEnum.harvest_icon_min_cap_threshold:
                    harvest_icon_min_cap_threshold = Util.XmlInt(node, "value");
                    break;
                case TagEnum.validate_building_counts:
                    validate_building_counts = Util.XmlBool(node, "value");
                    break;
                case TagEnum.repair_building_counts:
                    repair_building_counts = Util.XmlBool(node, "value");
                    break;
                case TagEnum.validate_player_model_counts:
                    validate_player_model_counts = Util.XmlBool(node, "value");
                    break;
                case TagEnum.recover_broken_ftue:
                    recover_broken_ftue = Util.XmlBool(node, "value");
                    break;
                case TagEnum.validate_town_hall:
                    validate_town_hall = Util.XmlBool(node, "value");
                    break;

                // Both validation lists are rebuilt from the name attribute of each building
                // child.
                case TagEnum.validate_building_report_list:
                    validate_building_report_list = new List<TagEnum>();
                    foreach(XmlNode build_node in node.SelectNodes("building"))
                    {
                        TagEnum building = Util.XmlTagEnum(build_node, "name");
                        validate_building_report_list.Add(building);
                    }
                    break;

                case TagEnum.validate_building_correct_list:
                    validate_building_correct_list = new List<TagEnum>();
                    foreach (XmlNode build_node in node.SelectNodes("building"))
                    {
                        TagEnum building = Util.XmlTagEnum(build_node, "name");
                        validate_building_correct_list.Add(building);
                    }
                    break;

                // Dictionary.Add throws ArgumentException on a repeated age node, or on a repeated
                // building within one age, which ends Init. A second expected_building_counts node
                // starts again from an empty dictionary.
                case TagEnum.expected_building_counts:
                    expected_building_counts = new Dictionary<int, Dictionary<TagEnum, int>>();
                    foreach (XmlNode age_node in node.SelectNodes("age"))
                    {
                        int build_age = Util.XmlInt(age_node, "value");
                        expected_building_counts.Add(build_age, new Dictionary<TagEnum, int>());
                        foreach (XmlNode build_node in age_node.SelectNodes("delta"))
                        {
                            TagEnum building = Util.XmlTagEnum(build_node, "name");
                            int amount = Util.XmlInt(build_node, "amount");
                            expected_building_counts[build_age].Add(building, amount);
                        }
                    }
                    break;

                case TagEnum.CHAT_HEARTBEAT:
                    CHAT_HEARTBEAT = Util.XmlFloat(node, "value");
                    break;

                // The three player-info lists are built from tag children, using each child's name
                // attribute.
                case TagEnum.player_info_army:
                    player_info_army = new List<TagEnum>();
                    foreach (XmlNode inode in node.SelectNodes("tag")) {
                        TagEnum t = Util.XmlTagEnum(inode, "name");
                        player_info_army.Add(t);
                    }
                    break;

                case TagEnum.player_info_economy:
                    player_info_economy = new List<TagEnum>();
                    foreach (XmlNode inode in node.SelectNodes("tag")) {
                        TagEnum t = Util.XmlTagEnum(inode, "name");
                        player_info_economy.Add(t);
                    }
                    break;

                case TagEnum.player_info_defense:
                    player_info_defense = new List<TagEnum>();
                    foreach (XmlNode inode in node.SelectNodes("tag")) {
                        TagEnum t = Util.XmlTagEnum(inode, "name");
                        player_info_defense.Add(t);
                    }
                    break;
            }

        }
    }

    /// <summary>
    /// Chooses a loot protection value from the gap between attacker and defender ages. A gap of 0
    /// or less uses key 0, gaps 1 to 4 use their own key, and any gap of 5 or more uses key 5. For
    /// example, attacker 6 against defender 2 gives 4 and uses key 4, while attacker 2 against
    /// defender 5 gives -3 and uses key 0.
    /// </summary>
    public static float GetLootProtectionByAgeDelta(int attackerAge, int defenderAge)
    {
        int age_delta = attackerAge - defenderAge;

        if (age_delta <= 0)
        {
            // Keys 0 through 5 must all have been loaded, or the indexer throws
            // KeyNotFoundException.
            return m_lootProtectionByAgeDelta[0];
        }
        else if (age_delta == 1)
        {
            return m_lootProtectionByAgeDelta[1];
        }
        else if (age_delta == 2)
        {
            return m_lootProtectionByAgeDelta[2];
        }
        else if (age_delta == 3)
        {
            return m_lootProtectionByAgeDelta[3];
        }
        else if (age_delta == 4)
        {
            return m_lootProtectionByAgeDelta[4];
        }
        else if (age_delta >= 5)
        {
            return m_lootProtectionByAgeDelta[5];
        }

        return 1.0f;
    }

    /// <summary>
    /// Returns 1 instead of the stored 0 when the tag was never loaded or was set to 0, so callers
    /// can divide by the result without a DivideByZeroException.
    /// </summary>
    public static int GeneralCooldownCostDivisor()
    {
        if (m_generalCooldownCostDivisor == 0) {
            return 1;
        }
        return m_generalCooldownCostDivisor;
    }

    /// <summary>
    /// Returns the configured coefficient for this delta, or 0.05 when the delta has no entry. The
    /// dictionary itself must have been created by Init.
    /// </summary>
    public static float townhallDeltaCoefficient(int delta)
    {
        if (m_townhallDeltaCoefficient.ContainsKey(delta))
        {
            return m_townhallDeltaCoefficient[delta];
        }
        return 0.05f;
    }

    /// <summary>
    /// Returns 0 for an age with no entry in the townhall protection table.
    /// </summary>
    public static float townhallProtectionByLevel(int age)
    {
        if (m_townhallProtectionByLevel.ContainsKey(age))
        {
            return m_townhallProtectionByLevel[age];
        }
        return 0;
    }

    public static int resourceCapThatCanBeStolen(int age)
    {
        if (m_resourceCapThatCanBeStolen.ContainsKey(age))
        {
            return m_resourceCapThatCanBeStolen[age];
        }
        return 0;
    }

    /// <summary>
    /// No key check is made: an age that was not configured throws KeyNotFoundException, and the
    /// same holds for the three accessors below.
    /// </summary>
    public static int nextMatchCostAmount(int age)
    {
        return m_ageConfigs[age];
    }

    public static int victoryFoodBonus(int age)
    {
        return m_victoryFoodBonusConfigs[age];
    }

    public static int victoryGoldBonus(int age)
    {
        return m_victoryGoldBonusConfigs[age];
    }

    public static int huntingDamage(int age)
    {
        return m_huntingDamageAgeConfigs[age];
    }

    /// <summary>
    /// An unlisted level yields a NULL tag with amount 0, which callers can test for instead of
    /// catching an exception.
    /// </summary>
    public static KeyValuePair<TagEnum, int> levelUpRewards(int level) {
        if (m_levelUpRewards.ContainsKey(level)) {
            return m_levelUpRewards[level];
        }
        return new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
    }

    public static bool AllowMapEditor()
    {
        return ALLOW_MAP_EDITOR;
    }

    /// <summary>
    /// Adds up the per-age deltas for a building from age 1 through the given age, and returns -1
    /// when that age has no entry at all. For example, if age 1 adds 1 barracks, age 2 adds none
    /// and age 3 adds 2, asking for age 3 gives 3.
    /// </summary>
    public static int GetExpectedBuildingAmount(int age, TagEnum building)
    {
        int amount = 0;
        if (expected_building_counts.ContainsKey(age))
        {
            // Only the requested age is checked up front, but every age from 1 up to it is
            // indexed, so each of those ages needs an entry or the lookup throws
            // KeyNotFoundException.
            for(int i = 1; i <= age; i++)
            {
                if(expected_building_counts[i].ContainsKey(building))
                {
                    amount += expected_building_counts[i][building];
                }
            }
            return amount;
        }

        return -1;
    }

    /// <summary>
    /// Ages are 1-based: age 1 reads index 0. An age above the list length returns 0, while an age
    /// of 0 or less reaches index -1 and throws ArgumentOutOfRangeException.
    /// </summary>
    public static int GetWonderReplaceCostAmount(int age)
    {
        if(age <= m_wonder_replace_costs.Count)
        {
            return m_wonder_replace_costs[age - 1];
        }
        return 0;
    }

    public static int GetWonderReplaceCitizens(int age)
    {
        if (age <= m_wonder_replace_citizens.Count)
        {
            return m_wonder_replace_citizens[age - 1];
        }
        return 0;
    }

    public static double GetWonderReplaceTime(int age)
    {
        if (age <= m_wonder_replace_time.Count)
        {
            // A configured 5 minutes comes back as 300 seconds.
            return m_wonder_replace_time[age - 1] * 60.0; //server is in mins, client is in sec
        }
        return 0.0;
    }

    /// <summary>
    /// Picks the cost for the given number of past changes and holds at the last entry after that.
    /// With costs 100, 200 and 500, a count of 0 gives 100 and a count of 7 gives 500. An empty
    /// list or a negative count throws.
    /// </summary>
    public static int GetNationChangeCostAmount(int count)
    {
        if (count < m_nation_change_costs.Count)
        {
            return m_nation_change_costs[count];
        }
        return m_nation_change_costs[m_nation_change_costs.Count - 1];
    }

    /// <summary>
    /// After clearing, IDs are handed out from 0 again, so IDs issued before the reset no longer
    /// identify the same objects.
    /// </summary>
    public static void ResetDebugReferenceTracker()
    {
        m_debugHashes.Clear();
    }

    /// <summary>
    /// Returns a small stable ID for an object's hash code: the first hash registered gets 0, the
    /// next new one 1, and registering a known hash returns its existing ID. Objects with equal
    /// hash codes share one ID, and each call searches the list linearly.
    /// </summary>
    public static int RegisterObjectReferenceForDebug(object obj)
    {
        int hash = obj.GetHashCode();

        if (!m_debugHashes.Contains(hash))
        {
            m_debugHashes.Add(hash);
        }

        return m_debugHashes.IndexOf(hash);
    }

    /// <summary>
    /// List.IndexOf gives -1 when the object's hash was never registered.
    /// </summary>
    public static int GetObjectReferenceID(object obj)
    {
        return m_debugHashes.IndexOf(obj.GetHashCode());
    }

    /// <summary>
    /// Picks the largest tier key that is strictly below troopsDestroyed and above 0. With tiers 0,
    /// 5 and 10, destroying 7 troops uses tier 5, while destroying exactly 5 uses tier 0 if it
    /// exists and otherwise returns 0.
    /// </summary>
    public static int GetDefenseReward(int troopsDestroyed)
    {
        int lastKeyValue = 0;

        foreach(int key in m_defenseRewards.Keys)
        {
            if(key < troopsDestroyed && key > lastKeyValue)
            {
                lastKeyValue = key;
            }
        }

        if (m_defenseRewards.ContainsKey(lastKeyValue))
        {
            return m_defenseRewards[lastKeyValue];
        }

        return 0;
    }

    /// <summary>
    /// Ages are 1-based: age 1 reads the first configured value, and an age outside 1 to the list
    /// length throws ArgumentOutOfRangeException. AgeLevelReqs below follows the same rule.
    /// </summary>
    public static int HouseHealth(int age) {
        return m_houseHealth[age - 1];
    }

    public static int AgeLevelReqs(int age) {
        return m_ageLevelReqs[age - 1];
    }
}
