/*
 * Creates, shows and hides the game's UI windows from one MonoBehaviour reached through the static
 * GetInstance. Each window is a prefab that its lazy property loads on first read through
 * LoadPrefab, which instantiates it inactive under UIRoot. The property then usually adds it to
 * one of two registries that DestroyAll empties, and usually calls Init. Show and hide methods
 * switch windows through SetActiveAnimated, which also closes the quest and achievement windows
 * when another window opens. Many show paths call CloseUIs before turning main-camera rendering
 * off, an order that matters because CloseUIs turns it back on. A name-keyed stack of opened
 * windows drives Escape handling in Update, and popup helpers build gem-purchase and
 * worker-freeing dialogs whose text and cost are recomputed while they stay open.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using UnityEngine;
using System.Reflection;

/// <summary>
/// One instance is expected in the scene: Awake stores it as the static instance, and every static
/// helper below goes through GetInstance, so those helpers fail before Awake has run.
/// </summary>
public class WinMgr : MonoBehaviour
{
	/// <summary>
	/// Parent for each window that LoadPrefab instantiates, unless the prefab sits on the UIPrefabs
	/// layer; the window only renders once it is under this hierarchy.
	/// </summary>
	public GameObject UIRoot;
	public Font ttFont;
	public UIFont iconFont;
	/// <summary>
	/// Each private window field below starts null and is filled by its property on first read.
	/// Code that must not create a window, such as most Hide methods, tests the field rather than
	/// the property.
	/// </summary>
	private AchievementWinController m_achievementWin;
	/// <summary>
	/// The ShowAddButtons setter does nothing unless both this and addGemButton are assigned;
	/// showing turns on only addGemButton, while hiding turns off both.
	/// </summary>
	public GameObject addCitizenButton;
	public GameObject addGemButton;
	private AllianceWinController m_allianceWin;
	private ProfileWinController m_profileWin;
	private SpecialDealWinController m_specialDealWin;
	private LeagueBonusWinController m_leagueBonusWin;
	private WonderReplaceWinController m_wonderReplaceWin;
	private LoadingGlobeWinController m_loadingGlobeWin;
	private AttackHistoryWinController m_attackHistoryWin;
	private AttackHistoryLoginWinController m_attackHistoryLoginWin;
	private ChatWinController m_chatWin;
	private SettingsWinController m_settingsWin;
	private LinkDeviceWinController m_linkDeviceWin;
	private AccountSyncWinController m_accountSyncWin;
	/// <summary>
	/// Windows held as bare GameObjects, with no controller type, go into m_registeredWindows
	/// rather than m_registeredControllers when their property loads them.
	/// </summary>
	private GameObject m_battleLaunchWin;
	private GameObject m_battleReplayWin;
	private GameObject m_battleResultWin;
	private BattleWinController m_battleWin;
	private ReplayHudController m_replayHud;
	private ReplayResultWinController m_replayResultWin;
	private CombatSelectWinController m_combatSelectWin;
	private CollectionsWinController m_collectionsWin;
	private MercWinController m_mercWin;
	private CombatTestWinController m_combatTestWin;
	private CombatTestArmyConfigWinController m_combatTestArmyConfigWin;
	private UnitTestWinController m_unitTestWin;
	private DebugWinController m_debugWin;
	private GameObject m_creditsWin;
	private GameObject m_debugMessageWin;
	private GameObject m_debugTooltip;
	private DonateTroopsWinController m_donateTroopsWin;
	private FacebookFriendListController m_facebookFriendListWin;
	/// <summary>
	/// Public, so an object can be assigned in the inspector. The ftueHandWin property loads and
	/// registers the prefab only while this is null, so an assigned object is used as is and is
	/// never added to m_registeredWindows.
	/// </summary>
	public GameObject m_ftueHandWin;
	private GameObject m_globalMessageWin;
	private GameObject m_ageUpWin;
	private HudWinController m_hudWin;
	private InfoWinController m_infoWin;
	private PlayerInfoWinController m_playerInfoWin;
	private InfoWinTradeItemController m_infoWinTradeItem;
	private LoadingWinController m_loadingWin;
	private LoadingSnakeController m_loadingSnakeWin;
	private LibraryTreeWinController m_libraryWin;
	private LAYPWinController m_laypWin;
	private LeaderboardWinController m_leaderboardWin;
	private LevelUpWinController m_levelUpWin;
	private MarketWinController m_marketWin;
	private CrownPurchaseWinController m_purchaseCrownWin;
	private NationSelectWinController m_nationSelectWin;
	private NationInfoWinController m_nationInfoWin;
	private ClanInfoWinController m_clanInfoWin;
	private PopupWinController m_okPurchaseWin;
	private PopupWinController m_okCancelWin;
	private PopupWinController m_okCloseWin;
	private PopupWinController m_confirmWin;
	private ComingSoonAgeWinController m_comingSoonAgeWin;
	private PopupWinController m_nativeWin;
	private PopupWinController m_inputWin;
	private PopupWinController m_afkWin;
	private QuestWinController m_questWin;
	private ReplaysWinController m_replaysWin;
	private ResearchWinController m_researchWin;
	private ResearchCompleteWinController m_researchCompleteWin;
	private EventCompleteWinController m_eventCompleteWin;
	private GameObject m_customerSupportWin;
	private HelpShiftController m_helpshiftWin;
	private GameObject m_terminalWin;
	private TollCollectorWinController m_tollCollectorWin;
	private TrainGeneralWinController m_trainGeneralWin;
	private TrainTroopsWinController m_trainTroopsWin;
	private TrainSpellsWinController m_trainSpellsWin;
	private UpgradeWinController m_upgradeWin;
	private TalkingHeadsController m_talkingHeadsWin;
	private TalkingHeadsController m_talkingHeadsFlipWin;
	private TalkingHeadsController m_genghisTalkingHeadsWin;
	private TalkingHeadsController m_genghisTalkingHeadsFlipWin;
	private WorldEditorWinController m_worldEditorWin;
	private RandomLevelBuilder m_randomLevelBuilderWin;
	private GameObject m_wonderSelectWin;
	private MapEditorWinController m_mapEditorWin;
	private PickNameWinController m_pickNameWin;
	private VaultWinController m_vaultWin;
	private UIPrefabFactory m_uiPrefabs;
	/// <summary>
	/// Controllers whose game objects DestroyAll destroys and then clears. After a destroy the
	/// window fields still hold destroyed objects, which Unity's overloaded == null treats as null,
	/// so the next property read loads a fresh copy of the prefab.
	/// </summary>
	private List<MonoBehaviour>	m_registeredControllers	= new List<MonoBehaviour>();
	/// <summary>
	/// Bare window objects destroyed by DestroyAll alongside the controllers. A window that is in
	/// neither list keeps living through DestroyAll.
	/// </summary>
	private List<GameObject>	m_registeredWindows		= new List<GameObject>();
	/// <summary>
	/// Back-stack of open windows, each paired with the action that closes it; Update closes the
	/// last entry on Escape. Entries are matched by GameObject name, so at most one entry per name
	/// is kept, and re-adding a name moves it to the top.
	/// </summary>
	private List<KeyValuePair<GameObject, Action>> m_openedWindows = new List<KeyValuePair<GameObject, Action>>();

	public UIImageAtlasAggregate	Atlases;
	/// <summary>
	/// Filled on first request from the deployTroopsWin child of battleWin, so asking for it also
	/// loads the battle window.
	/// </summary>
	private DeployTroopsWinController m_deployTroopsWinController = null;
	private SelectedTroopWinController m_selectedTroopsWinController = null;

	/// <summary>
	/// Init sets this to true directly, without going through the setter, so the add buttons keep
	/// whatever state they already have.
	/// </summary>
	private bool m_showAddButtons = false;
	/// <summary>
	/// True while ShowChatWin has the chat open. Repeat calls then only refresh the chat instead of
	/// closing other UIs again. HideChatWin and Reset clear it.
	/// </summary>
	private bool isChatShown = false;
	/// <summary>
	/// Same gate as isChatShown, for the settings window: set by ShowSettingsWin, cleared by
	/// HideSettingsWin and Reset, and read by UpdateSettingsWin.
	/// </summary>
	private bool isSettingsShown = false;
	/// <summary>
	/// Set by Awake and replaceable through SetInstance; GetInstance returns null until one of them
	/// has run.
	/// </summary>
	private static WinMgr m_instance = null;

	/// <summary>
	/// Loads, registers and initializes on first read. The later branch restarts Init when the
	/// window exists but is neither initialized nor initializing, as after CancelAllCoroutineInit.
	/// It stays out of the way while an Init is still running, so two never overlap.
	/// </summary>
	public AchievementWinController achievementWin
	{
		get
		{
			if (m_achievementWin == null)
			{
			    GameObject winObject = LoadPrefab("UI/Prefabs/AchievementWin");
				m_achievementWin		= winObject.GetComponent<AchievementWinController>();
				m_registeredControllers.Add(m_achievementWin);
				m_achievementWin.Init();
			}
			else if (!m_achievementWin.IsInitialized() && !m_achievementWin.IsInitializing())
			{
				m_achievementWin.Init();
			}

			return m_achievementWin;
		}
	}

    /// <summary>
    /// Loaded, registered and initialized once; unlike the achievement window it never re-runs
    /// Init, even after a cancelled initialization.
    /// </summary>
    public AllianceWinController AllianceWin
    {
        get
        {
            if (m_allianceWin == null)
            {
                GameObject winObject    = LoadPrefab("UI/Prefabs/AllianceWin");
                m_allianceWin           = winObject.GetComponent<AllianceWinController>();
                m_registeredControllers.Add(m_allianceWin);

                m_allianceWin.Init();
            }
            return m_allianceWin;
        }
    }

    public ProfileWinController ProfileWin
    {
        get
        {
            if (m_profileWin == null)
            {
                GameObject winObject    = LoadPrefab("UI/Prefabs/ProfileWin");
                m_profileWin            = winObject.GetComponent<ProfileWinController>();
                m_registeredControllers.Add(m_profileWin);

                m_profileWin.Init();
            }
            return m_profileWin;
        }
    }

    /// <summary>
    /// Also created as a side effect of the first marketWin read, which registers the special deal
    /// callbacks on it.
    /// </summary>
    public SpecialDealWinController specialDealWin
    {
        get
        {
            if (m_specialDealWin == null)
            {
                GameObject winObject    = LoadPrefab("UI/Prefabs/SpecialDealWin");
                m_specialDealWin        = winObject.GetComponent<SpecialDealWinController>();
                m_registeredControllers.Add(m_specialDealWin);

                m_specialDealWin.Init();
            }
            return m_specialDealWin;
        }
    }

    /// <summary>
    /// Same lazy load-register-Init pattern; the null test is simply written constant-first.
    /// </summary>
    public LeagueBonusWinController LeagueBonusWin
    {
        get
        {
            if (null == m_leagueBonusWin)
            {
                GameObject winObject    = LoadPrefab("UI/Prefabs/LeagueBonusWin");
                m_leagueBonusWin        = winObject.GetComponent<LeagueBonusWinController>();
                m_registeredControllers.Add(m_leagueBonusWin);

                m_leagueBonusWin.Init();
            }

            return m_leagueBonusWin;
        }
    }

    public WonderReplaceWinController WonderReplaceWin
    {
        get
        {
            if (null == m_wonderReplaceWin)
            {
                GameObject winObject    = LoadPrefab("UI/Prefabs/WonderReplaceWin");
                m_wonderReplaceWin      = winObject.GetComponent<WonderReplaceWinController>();
                m_registeredControllers.Add(m_wonderReplaceWin);

                m_wonderReplaceWin.Init();
            }

            return m_wonderReplaceWin;
        }
    }

    /// <summary>
    /// Loaded without Init and without being added to either registry, so DestroyAll leaves it in
    /// place, and a later read reuses the same object.
    /// </summary>
    public LoadingGlobeWinController loadinGlobeWin
    {
        get
        {
            if (m_loadingGlobeWin == null)
            {
                GameObject winObject    = LoadPrefab("UI/Prefabs/loading_globe_win");
                m_loadingGlobeWin       = winObject.GetComponent<LoadingGlobeWinController>();
            }
            return m_loadingGlobeWin;
        }
    }

	/// <summary>
	/// Plain lazy window; IsAttackHistoryWinInit reports whether this has been loaded yet without
	/// triggering the load.
	/// </summary>
	public AttackHistoryWinController attackHistoryWin
	{
		get
		{
			if (m_attackHistoryWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/AttackHistoryWin");
				m_attackHistoryWin		= winObject.GetComponent<AttackHistoryWinController>();
				m_registeredControllers.Add(m_attackHistoryWin);
				m_attackHistoryWin.Init();
			}
			return m_attackHistoryWin;
		}
	}

	/// <summary>
	/// Loads the AttackLoginWin prefab; ToggleAttackHistoryLoginWin refreshes it before every
	/// toggle.
	/// </summary>
	public AttackHistoryLoginWinController attackHistoryLoginWin
	{
		get
		{
			if (m_attackHistoryLoginWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/AttackLoginWin");
				m_attackHistoryLoginWin = winObject.GetComponent<AttackHistoryLoginWinController>();
				m_registeredControllers.Add(m_attackHistoryLoginWin);
				m_attackHistoryLoginWin.Init();
			}
			return m_attackHistoryLoginWin;
		}
	}

	/// <summary>
	/// Registered but not initialized here; ShowChatWin refreshes it with UpdateUI after opening.
	/// </summary>
	public ChatWinController chatWin
	{
		get
		{
			if (m_chatWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/ChatWin");
				m_chatWin				= winObject.GetComponent<ChatWinController>();
				m_registeredControllers.Add(m_chatWin);
			}
			return m_chatWin;
		}
	}

	/// <summary>
	/// Registered with no Init call; ShowSettingsWin and UpdateSettingsWin drive its refresh.
	/// </summary>
	public SettingsWinController settingsWin
	{
		get
		{
			if (m_settingsWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/SettingsWin");
				m_settingsWin			= winObject.GetComponent<SettingsWinController>();
				m_registeredControllers.Add(m_settingsWin);
			}
			return m_settingsWin;
		}
	}

	/// <summary>
	/// Initialized on load but added to neither registry, so DestroyAll does not remove it.
	/// </summary>
	public LinkDeviceWinController linkDeviceWin
	{
		get
		{
			if (m_linkDeviceWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/LinkDeviceWin");
				m_linkDeviceWin			= winObject.GetComponent<LinkDeviceWinController>();
				m_linkDeviceWin.Init();
			}
			return m_linkDeviceWin;
		}
	}

	/// <summary>
	/// Like linkDeviceWin, initialized but unregistered; IsPopupUp counts it as a popup while it is
	/// active.
	/// </summary>
	public AccountSyncWinController accountSyncWin
	{
		get
		{
			if (m_accountSyncWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/AccountSyncWin");
				m_accountSyncWin		= winObject.GetComponent<AccountSyncWinController>();
				m_accountSyncWin.Init();
			}
			return m_accountSyncWin;
		}
	}

	/// <summary>
	/// Bare window: no controller lookup and no Init, only registration for DestroyAll.
	/// </summary>
	public GameObject battleLaunchWin
	{
		get
		{
			if (m_battleLaunchWin == null)
			{
				m_battleLaunchWin		= LoadPrefab("UI/Prefabs/BattleLaunchWin");
				m_registeredWindows.Add(m_battleLaunchWin);
			}
			return m_battleLaunchWin;
		}
	}

	public GameObject battleReplayWin
	{
		get
		{
			if (m_battleReplayWin == null)
			{
				m_battleReplayWin		= LoadPrefab("UI/Prefabs/BattleReplayWin");
				m_registeredWindows.Add(m_battleReplayWin);
			}
			return m_battleReplayWin;
		}
	}

	/// <summary>
	/// The battle result window used by HideBattleWin is a field on the battle controller; this
	/// separate prefab is a different object.
	/// </summary>
	public GameObject battleResultWin
	{
		get
		{
			if (m_battleResultWin == null)
			{
				m_battleResultWin		= LoadPrefab("UI/Prefabs/BattleResultWin");
				m_registeredWindows.Add(m_battleResultWin);
			}
			return m_battleResultWin;
		}
	}

	/// <summary>
	/// Coroutine-initialized like the achievement window. It can be cancelled by
	/// CancelAllCoroutineInit, and the next read restarts Init if none is running.
	/// </summary>
	public BattleWinController battleWin
	{
		get
		{
			if (m_battleWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/BattleWin");
				m_battleWin				= winObject.GetComponent<BattleWinController>();
				m_registeredControllers.Add(m_battleWin);
				m_battleWin.Init();
			}
			else if (!m_battleWin.IsInitialized() && !m_battleWin.IsInitializing())
			{
				m_battleWin.Init();
			}
			return m_battleWin;
		}
	}

	/// <summary>
	/// Same restartable Init pattern as battleWin; PrepareUIForReplay reads it right after
	/// CloseUIs, which may have hidden it.
	/// </summary>
	public ReplayHudController replayHud
	{
		get
		{
			if (m_replayHud == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/ReplayHud");
				m_replayHud				= winObject.GetComponent<ReplayHudController>();
				m_registeredControllers.Add(m_replayHud);
				m_replayHud.Init();
			}
			else if (!m_replayHud.IsInitialized() && !m_replayHud.IsInitializing())
			{
				m_replayHud.Init();
			}
			return m_replayHud;
		}
	}

	/// <summary>
	/// Loaded with neither Init nor registration, so HideReplayResultWin is the only code here that
	/// touches it after creation.
	/// </summary>
	public ReplayResultWinController replayResultWin
	{
		get
		{
			if (m_replayResultWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/ReplayResultWin");
				m_replayResultWin		= winObject.GetComponent<ReplayResultWinController>();
			}
			return m_replayResultWin;
		}
	}

	/// <summary>
	/// Loads the CampaignWin prefab under the combat-select name; restartable Init as with
	/// battleWin.
	/// </summary>
	public CombatSelectWinController combatSelectWin
	{
		get
		{
			if (m_combatSelectWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/CampaignWin");
				m_combatSelectWin		= winObject.GetComponent<CombatSelectWinController>();
				m_registeredControllers.Add(m_combatSelectWin);
				m_combatSelectWin.Init();
			}
			else if (!m_combatSelectWin.IsInitialized() && !m_combatSelectWin.IsInitializing())
			{
				m_combatSelectWin.Init();
			}
			return m_combatSelectWin;
		}
	}

	public CollectionsWinController collectionsWin
	{
		get
		{
			if (m_collectionsWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/CollectionsWin");
				m_collectionsWin		= winObject.GetComponent<CollectionsWinController>();
				m_registeredControllers.Add(m_collectionsWin);
				m_collectionsWin.Init();
			}
			return m_collectionsWin;
		}
	}

	/// <summary>
	/// Loads the TrainMercWin prefab; ShowMercWin sets its factory before calling Show.
	/// </summary>
	public MercWinController mercWin
	{
		get
		{
			if (m_mercWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/TrainMercWin");
				m_mercWin				= winObject.GetComponent<MercWinController>();
				m_registeredControllers.Add(m_mercWin);
				m_mercWin.Init();
			}
			return m_mercWin;
		}
	}

	/// <summary>
	/// No lazy load: this returns null until TempInitCombatTestStuff has run, so callers such as
	/// ToggleCombatTest depend on that call coming first.
	/// </summary>
	public CombatTestWinController combatTestWin
	{
		get { return m_combatTestWin; }
	}

	/// <summary>
	/// Loads the combat test window and its army config child and initializes both from the same
	/// XML node. This is the only place either field is assigned.
	/// </summary>
	public void TempInitCombatTestStuff(XmlNode config)
	{
		GameObject winObject	= LoadPrefab("UI/Prefabs/CombatTestWin");
		m_combatTestWin			= winObject.GetComponent<CombatTestWinController>();
		m_registeredControllers.Add(m_combatTestWin);
		m_combatTestWin.Init(config);
		// FindChild searches only direct children by name, so the config window must be an
		// immediate child named exactly CombatTestArmyConfigWin or this line throws.
		m_combatTestArmyConfigWin = combatTestWin.transform.FindChild("CombatTestArmyConfigWin").GetComponent<CombatTestArmyConfigWinController>();
		m_registeredControllers.Add(m_combatTestArmyConfigWin);
		m_combatTestArmyConfigWin.Init(config);
	}

	/// <summary>
	/// Null until TempInitCombatTestStuff runs, like combatTestWin.
	/// </summary>
	public CombatTestArmyConfigWinController combatTestArmyConfigWin
	{
		get { return m_combatTestArmyConfigWin; }
	}

	public UnitTestWinController unitTestWin
	{
		get
		{
			if (m_unitTestWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/UnitTestWin");
				m_unitTestWin			= winObject.GetComponent<UnitTestWinController>();
				m_registeredControllers.Add(m_unitTestWin);
				m_unitTestWin.Init();
			}
			return m_unitTestWin;
		}
	}

	/// <summary>
	/// ShowDebugWin and HideDebugWin both read this property, so hiding a never-shown debug window
	/// loads it first.
	/// </summary>
	public DebugWinController debugWin
	{
		get
		{
			if (m_debugWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/DebugWin");
				m_debugWin				= winObject.GetComponent<DebugWinController>();
				m_registeredControllers.Add(m_debugWin);
				m_debugWin.Init();
			}
			return m_debugWin;
		}
	}

	/// <summary>
	/// Bare window registered in m_registeredWindows whose controller component is fetched once
	/// here just to run Init.
	/// </summary>
	public GameObject creditsWin
	{
		get
		{
			if (m_creditsWin == null)
			{
				m_creditsWin			= LoadPrefab("UI/Prefabs/CreditsWin");
				m_registeredWindows.Add(m_creditsWin);
				m_creditsWin.GetComponent<CreditsWinController>().Init();
			}
			return m_creditsWin;
		}
	}

	/// <summary>
	/// Loaded and immediately disabled by Init so that it exists but stays hidden until used.
	/// </summary>
	public GameObject debugMessageWin
	{
		get
		{
			if (m_debugMessageWin == null)
			{
				m_debugMessageWin		= LoadPrefab("UI/Prefabs/DebugMessageLabel");
				m_registeredWindows.Add(m_debugMessageWin);
			}
			return m_debugMessageWin;
		}
	}

	public GameObject debugTooltip
	{
		get
		{
			if (m_debugTooltip == null)
			{
				m_debugTooltip			= LoadPrefab("UI/Prefabs/DebugTooltip");
				m_registeredWindows.Add(m_debugTooltip);
			}
			return m_debugTooltip;
		}
	}
	public DonateTroopsWinController donateTroopsWin
	{
		get
		{
			if (m_donateTroopsWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/DonateTroopsWin");
				m_donateTroopsWin		= winObject.GetComponent<DonateTroopsWinController>();
				m_registeredControllers.Add(m_donateTroopsWin);
			}
			return m_donateTroopsWin;
		}
	}

	public FacebookFriendListController facebookFriendListWin
	{
		get
		{
			if (m_facebookFriendListWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/FriendListWin");
				m_facebookFriendListWin	= winObject.GetComponent<FacebookFriendListController>();
				m_registeredControllers.Add(m_facebookFriendListWin);
				m_facebookFriendListWin.Init();
			}
			return m_facebookFriendListWin;
		}
	}

	/// <summary>
	/// Read by ShowFTUEDropTroops; HideFTUEDropTroops checks the field first so that hiding never
	/// triggers a load.
	/// </summary>
	public GameObject ftueHandWin
	{
		get
		{
			if (m_ftueHandWin == null)
			{
				m_ftueHandWin			= LoadPrefab("UI/Prefabs/FTUEHandWin");
				m_registeredWindows.Add(m_ftueHandWin);
			}
			return m_ftueHandWin;
		}
	}

	/// <summary>
	/// Created and disabled during Init, together with debugMessageWin.
	/// </summary>
	public GameObject globalMessageWin
	{
		get
		{
			if (m_globalMessageWin == null)
			{
				m_globalMessageWin		= LoadPrefab("UI/Prefabs/GlobalMessageLabel");
				m_registeredWindows.Add(m_globalMessageWin);
			}
			return m_globalMessageWin;
		}
	}

	public GameObject ageUpWin
	{
		get
		{
			if (m_ageUpWin == null)
			{
				m_ageUpWin				= LoadPrefab("UI/Prefabs/AgeUpLabel");
				m_registeredWindows.Add(m_ageUpWin);
			}
			return m_ageUpWin;
		}
	}

	/// <summary>
	/// Many helpers below read this property, so the first of them to run loads and initializes the
	/// HUD.
	/// </summary>
	public HudWinController hudWin
	{
		get
		{
			if (m_hudWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/HudWin");
				m_hudWin				= winObject.GetComponent<HudWinController>();
				m_registeredControllers.Add(m_hudWin);
				m_hudWin.Init();
			}
			return m_hudWin;
		}
	}

	public InfoWinController infoWin
	{
		get
		{
			if (m_infoWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/InfoWin");
				m_infoWin				= winObject.GetComponent<InfoWinController>();
				m_registeredControllers.Add(m_infoWin);
				m_infoWin.Init();
			}
			return m_infoWin;
		}
	}

	public PlayerInfoWinController playerInfoWin
	{
		get
		{
			if (m_playerInfoWin == null)
			{ 
				GameObject winObject	= LoadPrefab("UI/Prefabs/PlayerInfoWin");
				m_playerInfoWin			= winObject.GetComponent<PlayerInfoWinController>();
				m_registeredControllers.Add(m_playerInfoWin);
				m_playerInfoWin.Init();
			}
			return m_playerInfoWin;
		}
	}

	public InfoWinTradeItemController infoWinTradeItem
	{
		get
		{
			if (m_infoWinTradeItem == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/TradeItemInfoWin");
				m_infoWinTradeItem		= winObject.GetComponent<InfoWinTradeItemController>();
				m_registeredControllers.Add(m_infoWinTradeItem);
				m_infoWinTradeItem.Init();
			}
			return m_infoWinTradeItem;
		}
	}

	/// <summary>
	/// Registered without Init; RegisterLoadingBar and ShowFakeLoadingBar activate it before
	/// feeding it progress.
	/// </summary>
	public LoadingWinController loadingWin
	{
		get
		{
			if (m_loadingWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/LoadingWin");
				m_loadingWin			= winObject.GetComponent<LoadingWinController>();
				m_registeredControllers.Add(m_loadingWin);
			}
			return m_loadingWin;
		}
	}

	/// <summary>
	/// Saving indicator. ShowSavingAnimation loads it on demand, while HideSavingAnimation tests
	/// the field so that hiding never loads it.
	/// </summary>
	public LoadingSnakeController loadingSnakeWin
	{
		get
		{
			if (m_loadingSnakeWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/LoadingSnakeWin");
				m_loadingSnakeWin		= winObject.GetComponent<LoadingSnakeController>();
				m_registeredControllers.Add(m_loadingSnakeWin);
			}
			return m_loadingSnakeWin;
		}
	}

	public LibraryTreeWinController libraryWin
	{
		get
		{
			if (m_libraryWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/LibraryTreeWin");
				m_libraryWin			= winObject.GetComponent<LibraryTreeWinController>();
				m_registeredControllers.Add(m_libraryWin);
				m_libraryWin.Init();
			}
			return m_libraryWin;
		}
	}

	/// <summary>
	/// Not a prefab of its own: the controller is taken from the HUD, so the first read also loads
	/// hudWin. It is registered as well, so DestroyAll destroys its game object next to the HUD's.
	/// </summary>
	public LAYPWinController laypWin
	{
		get
		{
			if (m_laypWin == null)
			{
				m_laypWin				= hudWin.laypWin;
				m_registeredControllers.Add(m_laypWin);
			}
			return m_laypWin;
		}
	}

	public LeaderboardWinController leaderboardWin
	{
		get
		{
			if (m_leaderboardWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/leaderboardWin");
				m_leaderboardWin		= winObject.GetComponent<LeaderboardWinController>();
				m_registeredControllers.Add(m_leaderboardWin);
				m_leaderboardWin.Init();
			}
			return m_leaderboardWin;
		}
	}

	public LevelUpWinController levelUpWin
	{
		get
		{
			if (m_levelUpWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/LevelUpWin");
				m_levelUpWin			= winObject.GetComponent<LevelUpWinController>();
				m_registeredControllers.Add(m_levelUpWin);
			}
			return m_levelUpWin;
		}
	}

	/// <summary>
	/// On first load this also registers the special deal callbacks, which creates specialDealWin
	/// if needed. Later reads restart Init after a cancelled initialization, like battleWin.
	/// </summary>
	public MarketWinController marketWin
	{
		get
		{
			if (m_marketWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/MarketWin");
				m_marketWin				= winObject.GetComponent<MarketWinController>();
				m_registeredControllers.Add(m_marketWin);
				m_marketWin.Init();
				// Runs only on the first creation, so the callbacks are registered once per loaded
				// market window; after DestroyAll the reload registers them again.
				specialDealWin.RegisterSpecialDealCallbacks();
			}
			else if (!m_marketWin.IsInitialized() && !m_marketWin.IsInitializing())
			{
				m_marketWin.Init();
			}
			return m_marketWin;
		}
	}

	public CrownPurchaseWinController purchaseCrownWin
	{
		get
		{
			if (m_purchaseCrownWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/CrownPurchaseWin");
				m_purchaseCrownWin		= winObject.GetComponent<CrownPurchaseWinController>();
				m_registeredControllers.Add(m_purchaseCrownWin);
				m_purchaseCrownWin.Init();
			}
			return m_purchaseCrownWin;
		}
	}

	public NationSelectWinController nationSelectWin
	{
		get
		{
			if (m_nationSelectWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/NationSelectWin");
				m_nationSelectWin		= winObject.GetComponent<NationSelectWinController>();
				m_registeredControllers.Add(m_nationSelectWin);
				m_nationSelectWin.Init();
			}
			return m_nationSelectWin;
		}
	}

	public NationInfoWinController nationInfoWin
	{
		get
		{
			if (m_nationInfoWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/NationInfoWin");
				m_nationInfoWin			= winObject.GetComponent<NationInfoWinController>();
				m_registeredControllers.Add(m_nationInfoWin);
				m_nationInfoWin.Init();
			}
			return m_nationInfoWin;
		}
	}

	public ClanInfoWinController clanInfoWin
	{
		get
		{
			if (m_clanInfoWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/ClanInfoWin");
				m_clanInfoWin			= winObject.GetComponent<ClanInfoWinController>();
				m_registeredControllers.Add(m_clanInfoWin);
				m_clanInfoWin.Init();
			}
			return m_clanInfoWin;
		}
	}

	/// <summary>
	/// The four PopupWinController fields below share one controller type but load different
	/// prefabs, so each popup kind keeps its own state and its own open or closed status.
	/// </summary>
	public PopupWinController okPurchaseWin
	{
		get
		{
			if (m_okPurchaseWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/OkPurchaseWin");
				m_okPurchaseWin			= winObject.GetComponent<PopupWinController>();
				m_registeredControllers.Add(m_okPurchaseWin);
			}
			return m_okPurchaseWin;
		}
	}

	public PopupWinController okCancelWin
	{
		get
		{
			if (m_okCancelWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/OkCancelWin");
				m_okCancelWin			= winObject.GetComponent<PopupWinController>();
				m_registeredControllers.Add(m_okCancelWin);
			}
			return m_okCancelWin;
		}
	}

	public PopupWinController okCloseWin
	{
		get
		{
			if (m_okCloseWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/OkCloseWin");
				m_okCloseWin			= winObject.GetComponent<PopupWinController>();
				m_registeredControllers.Add(m_okCloseWin);
			}
			return m_okCloseWin;
		}
	}

	public PopupWinController confirmWin
	{
		get
		{
			if (m_confirmWin == null)
			{
				GameObject winObject = LoadPrefab("UI/Prefabs/OkConfirmWin");
				m_confirmWin = winObject.GetComponent<PopupWinController>();
				m_registeredControllers.Add(m_confirmWin);
			}
			return m_confirmWin;
		}
	}

	/// <summary>
	/// Init runs before registration here, the reverse of the other windows; both happen before the
	/// controller is returned.
	/// </summary>
	public ComingSoonAgeWinController comingSoonAgeWin
	{
		get
		{
			if (m_comingSoonAgeWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/AgeComingSoonWin");
				m_comingSoonAgeWin		= winObject.GetComponent<ComingSoonAgeWinController>();
				m_comingSoonAgeWin.Init();
				m_registeredControllers.Add(m_comingSoonAgeWin);
			}
			return m_comingSoonAgeWin;
		}
	}

	public PopupWinController nativeWin
	{
		get
		{
			if (m_nativeWin == null)
			{
				GameObject winObject	= LoadPrefab( "UI/Prefabs/NativePopupWin" );
				m_nativeWin				= winObject.GetComponent<PopupWinController>( );
				m_registeredControllers.Add( m_nativeWin );
			}
			return m_nativeWin;
		}
	}

	public PopupWinController inputWin
	{
		get
		{
			if (m_inputWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/OkCancelInputWin");
				m_inputWin				= winObject.GetComponent<PopupWinController>();
				m_registeredControllers.Add(m_inputWin);
			}
			return m_inputWin;
		}
	}

	public PopupWinController afkWin
	{
		get
		{
			if (m_afkWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/AfkInputWin");
				m_afkWin				= winObject.GetComponent<PopupWinController>();
				m_registeredControllers.Add(m_afkWin);
			}
			return m_afkWin;
		}
	}

	/// <summary>
	/// Restartable Init like battleWin. SetActiveAnimated consults this window's CanClose and
	/// RequestClose whenever another window opens.
	/// </summary>
	public QuestWinController questWin
	{
		get
		{
			if (m_questWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/QuestWin");
				m_questWin				= winObject.GetComponent<QuestWinController>();
				m_registeredControllers.Add(m_questWin);
				m_questWin.Init();
			}
			else if (!m_questWin.IsInitialized() && !m_questWin.IsInitializing())
			{
				m_questWin.Init();
			}
			return m_questWin;
		}
	}

	public ReplaysWinController replaysWin
	{
		get
		{
			if (m_replaysWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/ReplaysWin");
				m_replaysWin			= winObject.GetComponent<ReplaysWinController>();
				m_registeredControllers.Add(m_replaysWin);
				m_replaysWin.Init();
			}
			return m_replaysWin;
		}
	}

	public ResearchWinController researchWin
	{
		get
		{
			if (m_researchWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/ResearchWin");
				m_researchWin			= winObject.GetComponent<ResearchWinController>();
				m_registeredControllers.Add(m_researchWin);
				m_researchWin.Init();
			}
			return m_researchWin;
		}
	}

	public ResearchCompleteWinController researchCompleteWin
	{
		get
		{
			if (m_researchCompleteWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/ResearchCompleteWin");
				m_researchCompleteWin	= winObject.GetComponent<ResearchCompleteWinController>();
				m_registeredControllers.Add(m_researchCompleteWin);
				m_researchCompleteWin.Init();
			}
			return m_researchCompleteWin;
		}
	}

	public EventCompleteWinController eventCompleteWin
	{
		get
		{
			if (m_eventCompleteWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/EventCompleteWin");
				m_eventCompleteWin		= winObject.GetComponent<EventCompleteWinController>();
				m_registeredControllers.Add(m_eventCompleteWin);
				m_eventCompleteWin.Init();
			}
			return m_eventCompleteWin;
		}
	}

	/// <summary>
	/// Bare window whose CustomerSupportWinController is initialized once at load;
	/// ToggleCustomerSupport flips its active state.
	/// </summary>
	public GameObject customerSupportWin
	{
		get
		{
			if (m_customerSupportWin == null)
			{
				m_customerSupportWin	= LoadPrefab("UI/Prefabs/CustomerSupportWin");
				m_registeredWindows.Add(m_customerSupportWin);
				m_customerSupportWin.GetComponent<CustomerSupportWinController>().Init();
			}
			return m_customerSupportWin;
		}
	}

	/// <summary>
	/// Built with new rather than from a prefab, and not registered, so it has no scene object for
	/// DestroyAll to remove.
	/// </summary>
	public HelpShiftController helpshiftWin
	{
		get
		{
			if (m_helpshiftWin == null)
			{
				m_helpshiftWin = new HelpShiftController();
				m_helpshiftWin.Init();
			}

			return m_helpshiftWin;
		}
	}

	/// <summary>
	/// Loaded with no Init and no registration, so it persists through DestroyAll.
	/// </summary>
	public GameObject terminalWin
	{
		get
		{
			if (m_terminalWin == null)
			{
				m_terminalWin			= LoadPrefab("UI/Prefabs/TerminalWin");
			}
			return m_terminalWin;
		}
	}

	/// <summary>
	/// Every lazy window goes through here. The prefab is loaded via Util.LoadResource and
	/// instantiated, then renamed to the prefab's own name and deactivated. It is parented under
	/// UIRoot unless the prefab's layer is UIPrefabs, in which case it stays wherever Instantiate
	/// placed it.
	/// </summary>
	private GameObject LoadPrefab( string path )
	{
		GameObject prefabObj = Util.LoadResource<GameObject>( path, ".prefab" );
		GameObject tempObj = GameObject.Instantiate( prefabObj ) as GameObject;
		// Copying the prefab name drops the clone suffix, so the opened-window stack, which
		// matches entries by name, and the analytics in WireUpCloseButton both see the prefab's
		// name.
		tempObj.name = prefabObj.name;
		// Starts inactive, so nothing appears on screen until a Show or SetActiveAnimated call
		// turns it on.
		tempObj.SetActive( false );

		// Objects on the UIPrefabs layer are left unparented, while every other window joins the
		// UI hierarchy under UIRoot.
		if( prefabObj.layer != LayerMask.NameToLayer( "UIPrefabs" ) )
		{
			Util.Parent( tempObj, UIRoot );
		}

		return tempObj;
	}

	public TollCollectorWinController tollCollectorWin
	{
		get
		{
			if (m_tollCollectorWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/TollCollectorWin");
				m_tollCollectorWin		= winObject.GetComponent<TollCollectorWinController>();
				m_registeredControllers.Add(m_tollCollectorWin);
				m_tollCollectorWin.Init();
			}
			return m_tollCollectorWin;
		}
	}

	public TrainGeneralWinController trainGeneralWin
	{
		get
		{
			if (m_trainGeneralWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/TrainGeneralsWin");
				m_trainGeneralWin		= winObject.GetComponent<TrainGeneralWinController>();
				m_registeredControllers.Add(m_trainGeneralWin);
				m_trainGeneralWin.Init();
			}
			return m_trainGeneralWin;
		}
	}

	public TrainTroopsWinController trainTroopsWin
	{
		get
		{
			if (m_trainTroopsWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/TrainTroopsWin");
				m_trainTroopsWin		= winObject.GetComponent<TrainTroopsWinController>();
				m_registeredControllers.Add(m_trainTroopsWin);
				m_trainTroopsWin.Init();
			}
			else if (!m_trainTroopsWin.IsInitialized() && !m_trainTroopsWin.IsInitializing())
			{
				m_trainTroopsWin.Init();
			}
			return m_trainTroopsWin;
		}
	}

	public TrainSpellsWinController trainSpellsWin
	{
		get
		{
			if (m_trainSpellsWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/TrainSpellsWin");
				m_trainSpellsWin		= winObject.GetComponent<TrainSpellsWinController>();
				m_registeredControllers.Add(m_trainSpellsWin);
				m_trainSpellsWin.Init();
			}
			else if (!m_trainSpellsWin.IsInitialized() && !m_trainSpellsWin.IsInitializing())
			{
				m_trainSpellsWin.Init();
			}
			return m_trainSpellsWin;
		}
	}

	public UpgradeWinController upgradeWin
	{
		get
		{
			if (m_upgradeWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/UpgradeWin");
				m_upgradeWin			= winObject.GetComponent<UpgradeWinController>();
				m_registeredControllers.Add(m_upgradeWin);
				m_upgradeWin.Init();
			}
			return m_upgradeWin;
		}
	}

	/// <summary>
	/// The four talking-head properties share one controller type with separate prefabs;
	/// HideTalkingHeadsWins hides only the ones already loaded.
	/// </summary>
	public TalkingHeadsController talkingHeadsWin
	{
		get
		{
			if (m_talkingHeadsWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/TalkingHeadWin");
				m_talkingHeadsWin		= winObject.GetComponent<TalkingHeadsController>();
				m_registeredControllers.Add(m_talkingHeadsWin);
				m_talkingHeadsWin.Init();
			}
			return m_talkingHeadsWin;
		}
	}

	public TalkingHeadsController talkingHeadsFlipWin
	{
		get
		{
			if (m_talkingHeadsFlipWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/TalkingHeadWinFlip");
				m_talkingHeadsFlipWin	= winObject.GetComponent<TalkingHeadsController>();
				m_registeredControllers.Add(m_talkingHeadsFlipWin);
				m_talkingHeadsFlipWin.Init();
			}
			return m_talkingHeadsFlipWin;
		}
	}

	public TalkingHeadsController genghisTalkingHeadsWin
	{
		get
		{
			if (m_genghisTalkingHeadsWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/GenghisTalkingHeadWin");
				m_genghisTalkingHeadsWin	= winObject.GetComponent<TalkingHeadsController>();
				m_registeredControllers.Add(m_genghisTalkingHeadsWin);
				m_genghisTalkingHeadsWin.Init();
			}
			return m_genghisTalkingHeadsWin;
		}
	}

	public TalkingHeadsController genghisTalkingHeadsFlipWin
	{
		get
		{
			if (m_genghisTalkingHeadsFlipWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/GenghisTalkingHeadWinFlip");
				m_genghisTalkingHeadsFlipWin	= winObject.GetComponent<TalkingHeadsController>();
				m_registeredControllers.Add(m_genghisTalkingHeadsFlipWin);
				m_genghisTalkingHeadsFlipWin.Init();
			}
			return m_genghisTalkingHeadsFlipWin;
		}
	}

	public WorldEditorWinController worldEditorWin
	{
		get
		{
			if (m_worldEditorWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/WorldEditorWin");
				m_worldEditorWin		= winObject.GetComponent<WorldEditorWinController>();
				m_registeredControllers.Add(m_worldEditorWin);
			}
			return m_worldEditorWin;
		}
	}

	public RandomLevelBuilder randomLevelBuilderWin
	{
		get
		{
			if (m_randomLevelBuilderWin == null)
			{
				GameObject winObject	= LoadPrefab("UI/Prefabs/LevelBuilderWin");
				m_randomLevelBuilderWin	= winObject.GetComponent<RandomLevelBuilder>();
				m_registeredControllers.Add(m_randomLevelBuilderWin);
			}
			return m_randomLevelBuilderWin;
		}
	}

	public GameObject wonderSelectWin
	{
		get
		{
			if (m_wonderSelectWin == null)
			{
				m_wonderSelectWin		= LoadPrefab("UI/Prefabs/WonderSelectWin");
				m_registeredWindows.Add(m_wonderSelectWin);
			}
			return m_wonderSelectWin;
		}
	}

	public MapEditorWinController mapEditorWin
	{
		get
		{
			if (m_mapEditorWin == null)
			{
				GameObject winObject = LoadPrefab("UI/Prefabs/MapEditorWin");
				m_mapEditorWin = winObject.GetComponent<MapEditorWinController>();
				m_registeredControllers.Add(m_mapEditorWin);
				m_mapEditorWin.Init();
			}
			return m_mapEditorWin;
		}
	}

	public PickNameWinController pickNameWin
	{
		get
		{
			if(m_pickNameWin == null)
			{
				GameObject winObject = LoadPrefab("UI/Prefabs/PickNameWin");
				m_pickNameWin = winObject.GetComponent<PickNameWinController>();
				m_registeredControllers.Add(m_pickNameWin);
				m_pickNameWin.Init();
			}
			return m_pickNameWin;
		}
	}

	public VaultWinController vaultWin
	{
		get
		{
			if(m_vaultWin == null)
			{
				GameObject winObject = LoadPrefab("UI/Prefabs/VaultWin");
				m_vaultWin = winObject.GetComponent<VaultWinController>();
				m_registeredControllers.Add(m_vaultWin);
				m_vaultWin.Init();
			}
			return m_vaultWin;
		}
	}

	/// <summary>
	/// Factory object also exposed statically through uiPrefabFactory; it is registered like a
	/// controller, so DestroyAll destroys it too.
	/// </summary>
	public UIPrefabFactory uiPrefabs
	{
		get
		{
			if( m_uiPrefabs == null )
			{
				GameObject prefabObject = LoadPrefab( "UI/Prefabs/UIPrefabs" );
				m_uiPrefabs 			= prefabObject.GetComponent<UIPrefabFactory>( );
				m_registeredControllers.Add( m_uiPrefabs );
			}
			return m_uiPrefabs;
		}
	}

	/// <summary>
	/// Cancels any in-progress Init on the windows that use restartable initialization, so their
	/// getters start Init again on the next read. Each window is tested through its field, so
	/// nothing new is loaded, except for LAYP.
	/// </summary>
	public void CancelAllCoroutineInit()
	{
		if (m_marketWin != null) 			m_marketWin.CancelInitializing();
		if (m_achievementWin != null) 		m_achievementWin.CancelInitializing();
		if (m_battleWin != null) 			m_battleWin.CancelInitializing();
		if (m_combatSelectWin != null) 		m_combatSelectWin.CancelInitializing();
		if (m_combatTestWin != null) 		m_combatTestWin.CancelInitializing();
		// Goes through the laypWin property rather than a field, so this line loads the HUD and
		// registers the LAYP controller if they were not already present.
		if (laypWin != null) 				laypWin.CancelInitializing();
		if (m_questWin != null) 			m_questWin.CancelInitializing();
		if (m_trainSpellsWin != null) 		m_trainSpellsWin.CancelInitializing();
		if (m_trainTroopsWin != null) 		m_trainTroopsWin.CancelInitializing();
		// The health bar manager belongs to Main rather than to this class; it is cancelled here
		// so that one call stops every pending UI Init.
		if (Main.GetInstance().healthBarMgr != null) Main.GetInstance().healthBarMgr.CancelInitializing();
	}

	/// <summary>
	/// Setting true shows only the gem button; setting false hides both. When either button is
	/// unassigned the value is dropped and the getter keeps returning the old flag.
	/// </summary>
	public bool ShowAddButtons
	{
		set
		{
			if (addGemButton != null && addCitizenButton != null)
			{
				m_showAddButtons = value;
				if (m_showAddButtons)
					addGemButton.SetActive(true);
				else
				{
					addGemButton.SetActive(false);
					addCitizenButton.SetActive(false);
				}
			}
		}
		get { return m_showAddButtons; }
	}

	/// <summary>
	/// Lets another component replace the instance that Awake stored; the last writer wins.
	/// </summary>
	public static void SetInstance(WinMgr instance)
	{
		m_instance = instance;
	}

	public static WinMgr GetInstance()
	{
		return m_instance;
	}

	/// <summary>
	/// Runs when Unity creates the component and makes this the instance that GetInstance returns.
	/// </summary>
	void Awake()
	{
		m_instance = this;
	}

    /// <summary>
    /// Escape is also what Unity reports for the Android back button, so this is the
    /// back-navigation handler; it runs once per frame and acts only on the frame the key goes
    /// down.
    /// </summary>
    void Update()
    {
		// Ignored while loading, when the simulation is not running, while the player may be idle
		// or AFK, or during a persistence error.
		if (Input.GetKeyDown(KeyCode.Escape) && !IsLoadingWinActive() && Main.GetInstance().IsSimulationRunning() && !GlobalVars.isPossiblyIdle && !GlobalVars.isPossiblyAFK && !GlobalVars.inPersistenceError)
		{
			// With nothing on the stack, or during the FTUE, back asks to quit instead of closing
			// a window. The yes action runs ExitGame.
			if (m_openedWindows.Count == 0 || Main.GetInstance().pm.IsInFTUE())
			{
				string title	= Main.GetInstance().miscMessagesMgr.GetWithLoc("exit_prompt_title");
				string body		= Main.GetInstance().miscMessagesMgr.GetWithLoc("exit_prompt_body");

				GetInstance().ShowYesNoPopup(title, body, ExitGame);
			}
			else
			{
				// Takes the most recently added window without removing it; the entry only leaves
				// the stack if the close action, or code it sets off, calls RemoveOpenedWindow.
				KeyValuePair<GameObject, Action> windowCloser = m_openedWindows[m_openedWindows.Count - 1];
				Action closeAction = windowCloser.Value;
				if (closeAction != null)
				{
					// A null action, possible through AddOpenedWindowWithAction, means back does
					// nothing visible for that window, yet the analytics click below is still
					// sent.
					closeAction();
				}

				// for analytics purposes
				GameObject sender = new GameObject();
				// A throwaway GameObject named for the back button is passed to the click handler
				// so that the press is reported like a UI click on a control of that name.
				sender.name = "android_back_button";
				RailsMgr.Instance.OnUIClick(sender);

				// Once the close has emptied the stack, the world view and lower HUD come back,
				// since windows here turn main-camera rendering off while open.
				if (m_openedWindows.Count == 0)
				{
					Main.GetInstance().SetMainCameraRender(true);
					SetLowerHUDActive(true);
				}
			}
		}
    }

	/// <summary>
	/// Application.Quit ends the player; in the Unity editor it has no effect.
	/// </summary>
	private void ExitGame()
	{
		Application.Quit();
	}

	/// <summary>
	/// Pushes a window whose close action simply deactivates it through SetActiveAnimated with no
	/// finish callback.
	/// </summary>
	public void AddOpenedWindow(GameObject pWindow)
	{
		Action closeAction = () =>
		{
			SetActiveAnimated(pWindow, false, null);
		};
		AddOpenedWindowWithAction(pWindow, closeAction);
	}

	/// <summary>
	/// A null window is ignored. Removing any entry with the same name before adding moves a
	/// re-opened window to the top, so Escape always closes the most recent one.
	/// </summary>
	public void AddOpenedWindowWithAction(GameObject pWindow, Action removeAction = null)
	{
		if (pWindow == null)
		{
			return;
		}

		RemoveOpenedWindow(pWindow);
		m_openedWindows.Add(new KeyValuePair<GameObject, Action>(pWindow, removeAction));
	}

	/// <summary>
	/// Scans from the top and removes only the first entry whose name matches, then stops.
	/// </summary>
	public void RemoveOpenedWindow(GameObject pWindow)
	{
		if (pWindow == null)
		{
			return;
		}

		for (int i = m_openedWindows.Count - 1; i >= 0; i--)
		{
			// Matching is by name, not reference: two different objects both named InfoWin count
			// as one entry, and removing either removes whichever is nearer the top.
			if (m_openedWindows[i].Key.name.Equals(pWindow.name))
			{
				m_openedWindows.RemoveAt(i);
				break;
			}
		}
	}

	// Should reset any settings between sessions
	public void Reset()
	{
		// Only the chat and settings flags are cleared; loaded windows and the opened-window stack
		// are left as they are.
		isChatShown = false;
		isSettingsShown = false;
	}

	/// <summary>
	/// Filled on first call from the battle window's deployTroopsWin child and registered, so
	/// DestroyAll destroys that child object as well.
	/// </summary>
	public DeployTroopsWinController GetDeployTroopsWinController()
	{
		if (m_deployTroopsWinController == null)
		{
			m_deployTroopsWinController = battleWin.deployTroopsWin.GetComponent<DeployTroopsWinController>();
			m_registeredControllers.Add(m_deployTroopsWinController);
		}
		return m_deployTroopsWinController;
	}

	/// <summary>
	/// Loading the two message labels and disabling them right away makes sure they exist before
	/// DBG starts routing errors. Error-level messages go to DebugMessage.AddError and severe ones
	/// to the Popup helper below.
	/// </summary>
	public void Init()
	{
		// Reading the property is what creates the label here; Util.DisableGameObject then hides
		// it.
		Util.DisableGameObject(globalMessageWin);
		Util.DisableGameObject(debugMessageWin);
		m_showAddButtons = true;
		// From here on, DBG errors and severe messages are shown in the UI instead of going only
		// to the log.
		DBG.SetErrorDisplay(new LoggerFunction(DebugMessage.AddError));
		DBG.SetSevereDisplay(new LoggerFunction(Popup));
    }

    // This function can be called as a LoggerFunction now, but you lose control over the callback.
    public static void Popup(string message)
    {
        // Static so that it fits LoggerFunction. It shows a generic error popup with null
        // callbacks, so the caller gets no notice of how the popup is closed.
        Util.GenericPopup("error", message, null, null);
    }

	/// <summary>
	/// Wired to the button; the combat select window decides how hitpoints are counted for a press.
	/// </summary>
	public void FindNextMatchButtonPress()
	{
		// Only when pressing this button that we want to use all Hitpoints, instead of estimate
		combatSelectWin.FindNextMatchButtonCallback();
	}

	/// <summary>
	/// Passes false to FindNextMatch for every caller that is not the button.
	/// </summary>
	public void FindNextMatch()
	{
		// For other reasons that we still want to use estimated Hitpoints
		combatSelectWin.FindNextMatch(false);
	}

	/// <summary>
	/// Forwards to the combat select window, loading it first if needed.
	/// </summary>
	public void UnlockRemainingPlayers()
	{
		combatSelectWin.UnlockRemainingPlayers();
	}

	/// <summary>
	/// Turns world rendering back on even when the window was never loaded, so CloseUIs always
	/// restores the camera through this call.
	/// </summary>
	public void HideCombatSelectWin()
	{
		Main.GetInstance().SetMainCameraRender(true);

		if (m_combatSelectWin == null)
		{
			return;
		}

		SetActiveAnimated(combatSelectWin.gameObject, false);
	}

	/// <summary>
	/// Hides each talking-head window and its continue button, but only those already loaded;
	/// fields are tested so that no prefab is loaded just to be hidden.
	/// </summary>
	public void HideTalkingHeadsWins()
	{
		if (m_talkingHeadsWin != null)
		{
			talkingHeadsWin.Hide();
			talkingHeadsWin.HideContinueButton();
		}

		if (m_talkingHeadsFlipWin != null)
		{
			talkingHeadsFlipWin.Hide();
			talkingHeadsFlipWin.HideContinueButton();
		}

		if (m_genghisTalkingHeadsWin != null)
		{
			m_genghisTalkingHeadsWin.Hide();
			m_genghisTalkingHeadsWin.HideContinueButton();
		}

		if (m_genghisTalkingHeadsFlipWin != null)
		{
			m_genghisTalkingHeadsFlipWin.Hide();
			m_genghisTalkingHeadsFlipWin.HideContinueButton();
		}
	}

	/// <summary>
	/// Hides the battle window and its result child. The speed-up button and label are hidden only
	/// when fast fight is off; with it on they keep their state.
	/// </summary>
	public void HideBattleWin()
	{
		if (m_battleWin == null)
		{
			return;
		}

		SetActiveAnimated(battleWin.gameObject, false);
		battleWin.battleResultWin.SetActive(false);
		// FindChild needs a direct child named playspeedButton; if it is missing, this throws once
		// fast fight is disabled.
		if (!GlobalVars.isFightFastEnabled)
		{
			battleWin.transform.FindChild("playspeedButton").gameObject.SetActive(false);
			battleWin.speedUpLabel.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Unlike HideBattleWin, the speed-up controls are hidden whatever the fight-fast setting.
	/// </summary>
	public void HideReplayHud()
	{
		if (m_replayHud == null)
		{
			return;
		}

		SetActiveAnimated(m_replayHud.gameObject, false);
		m_replayHud.transform.FindChild("playspeedButton").gameObject.SetActive(false);
		m_replayHud.speedUpLabel.gameObject.SetActive(false);
	}

	public void HideReplayResultWin()
	{
		if (m_replayResultWin == null)
		{
			return;
		}

		SetActiveAnimated(replayResultWin.gameObject, false);
	}

	public void HideDonatedTroopsWin()
	{
		if (m_donateTroopsWin == null)
		{
			return;
		}

		donateTroopsWin.Close();
	}

	/// <summary>
	/// Only configures the HUD; unlike PrepareUIForDefaultPlay it does not close other windows
	/// first, because at first login nothing else is open yet.
	/// </summary>
	public void PrepareUIForInitialLogin()
	{
		hudWin.PrepareUIForDefaultPlay();
	}

	/// <summary>
	/// Closes every window, then puts the HUD into its normal state.
	/// </summary>
	public void PrepareUIForDefaultPlay()
	{
		CloseUIs();
		hudWin.PrepareUIForDefaultPlay();
	}

	/// <summary>
	/// CloseUIs hides the battle window through HideBattleWin, so it has to be re-activated
	/// afterwards for the visit view that OpenVisitWinForVisit prepares on it.
	/// </summary>
	public void PrepareUIForVisiting()
	{
		CloseUIs();
		battleWin.gameObject.SetActive(true);
		hudWin.PrepareUIForVisit();
		OpenVisitWinForVisit();
	}

	/// <summary>
	/// Same order as the visit path: close everything, re-show the battle window, set the HUD, then
	/// open the battle window in search mode.
	/// </summary>
	public void PrepareUIForPVPAttack()
	{
		CloseUIs();
		battleWin.gameObject.SetActive(true);
		hudWin.PrepareUIForPVPAttack();
		OpenBattleWin(true);
	}

	/// <summary>
	/// Same sequence as the PvP path, but OpenBattleWin gets false, so the next-match button and
	/// start timer stay hidden.
	/// </summary>
	public void PrepareUIForCTWAttack()
	{
		CloseUIs();
		battleWin.gameObject.SetActive(true);
		hudWin.PrepareUIForCTWAttack();
		OpenBattleWin(false);
	}

	/// <summary>
	/// Closes UIs, sets the HUD for a replay, then shows and resets the replay HUD for the given
	/// config before re-enabling the controls that HideReplayHud turns off.
	/// </summary>
	public void PrepareUIForReplay(BattleConfig battleConfig)
	{
		CloseUIs();
		hudWin.PrepareUIForReplay();
		replayHud.Show(battleConfig);
		replayHud.Reset();

		// Allow End Battle button to be shown (turned off when all troops die, hide it now)
		replayHud.endBattleButton.SetActive(true);

		// load speedup button
		replayHud.transform.FindChild("playspeedButton").gameObject.SetActive(true);
		replayHud.speedUpLabel.gameObject.SetActive(true);

		// To make sure the speed up button works
		GlobalVars.FIGHT_SPEEDUP_ENABLED = true;
	}

	/// <summary>
	/// Reset runs before PrepVisit, so any state left over from a battle is cleared before the
	/// visit layout is applied.
	/// </summary>
	public void OpenVisitWinForVisit()
	{
		battleWin.Reset();
		battleWin.PrepVisit();
	}

	/// <summary>
	/// fromSearch controls the next-match button and start timer. The timer label starts at
	/// MAX_SEARCH_TIME, damage percent and time remaining stay hidden until the fight starts, and
	/// the defender and deploy panels are shown and their OnOpen hooks run.
	/// </summary>
	public void OpenBattleWin(bool fromSearch)
	{
		// Set attacking and stop isFighting
		battleWin.nextMatchButton.SetActive(fromSearch);
		battleWin.battleStartTimerWin.SetActive(fromSearch);
		battleWin.timerLabel.text = UIMarkup.GetTimeString(GlobalVars.MAX_SEARCH_TIME);
		battleWin.damagePercentWin.GetComponent<DamagePercentWinController>().OnOpen();
		battleWin.damagePercentWin.SetActive(false);
		battleWin.defenderWin.SetActive(true);
		battleWin.deployTroopsWin.SetActive(true);
		battleWin.deployTroopsWin.GetComponent<DeployTroopsWinController>().OnOpen();
		battleWin.battleTimeRemainingWin.SetActive(false);

		// Records on the battle manager whether this opening came from a search, and stamps the
		// start time with the local clock.
		Main.GetInstance().battleMgr.isSearching = fromSearch;
		Main.GetInstance().battleMgr.battleStartTime = System.DateTime.Now;
	}

	/// <summary>
	/// Reached through the deploy troops controller, so the first call can load the battle window
	/// as well.
	/// </summary>
	public SelectedTroopWinController GetSelectedTroopWinController()
	{
		if (m_selectedTroopsWinController == null)
		{
			m_selectedTroopsWinController = GetDeployTroopsWinController().selectedTroopWin.GetComponent<SelectedTroopWinController>();
			m_registeredControllers.Add(m_selectedTroopsWinController);
		}
		return m_selectedTroopsWinController;
	}

	/// <summary>
	/// Switches the three bottom HUD anchors together; Update re-enables them when back-navigation
	/// empties the window stack.
	/// </summary>
	public void SetLowerHUDActive(bool onoff)
	{
		HudWinController hwc   = hudWin;
		hwc.anchorBottomLeft.SetActive(onoff);
		hwc.anchorBottomRight.SetActive(onoff);
		hwc.anchorBottom.SetActive(onoff);
	}

	/// <summary>
	/// Hides every button in the bottom corners, including the shield window; the Show helpers
	/// below bring back only a chosen few.
	/// </summary>
	public void HideBottomRightAndLeftAnchors()
	{
		HudWinController hwc	= hudWin;
		hwc.attackButton.SetActive(false);
		hwc.attackButtonBackground.SetActive(false);
		hwc.shieldWin.SetActive(false);
		hwc.marketButton.SetActive(false);
		hwc.marketButtonBackground.SetActive(false);
		hwc.settingsButton.SetActive(false);
		hwc.leaderboardButton.SetActive(false);
		hwc.editorButton.SetActive(false);
		hwc.allianceButton.SetActive(false);
		hwc.messagesButton.SetActive(false);
		hwc.inventoryButton.SetActive(false);
		hwc.specialDealButton.SetActive(false);
	}

	/// <summary>
	/// Re-shows the market button and its background and fades both in; FadeIn needs a UIPanel on
	/// the button and a UISprite on the background.
	/// </summary>
	public void ShowBottomRightAnchor()
	{
		HudWinController hwc	= hudWin;
		hwc.marketButton.SetActive(true);
		hwc.marketButtonBackground.SetActive(true);
		Util.FadeIn(hwc.marketButton.GetComponent<UIPanel>());
		Util.FadeIn(hwc.marketButtonBackground.GetComponent<UISprite>());
	}

	/// <summary>
	/// Same as ShowBottomRightAnchor, for the attack button and its background.
	/// </summary>
	public void ShowBottomLeftAnchor()
	{
		HudWinController hwc	= hudWin;
		hwc.attackButton.SetActive(true);
		hwc.attackButtonBackground.SetActive(true);
		Util.FadeIn(hwc.attackButton.GetComponent<UIPanel>());
		Util.FadeIn(hwc.attackButtonBackground.GetComponent<UISprite>());
	}

	public void ShowShieldWin()
	{
		HudWinController hwc	= hudWin;
		hwc.shieldWin.SetActive(true);
	}

	public void ShowBuildersWin()
	{
		HudWinController hwc	= hudWin;
		hwc.buildersWin.SetActive(true);
	}

	public void HideBuildersWin()
	{
		HudWinController hwc	= hudWin;
		hwc.buildersWin.SetActive(false);
	}

	/// <summary>
	/// Shown only from age 3 up: at age 2 this returns with the button untouched, so it stays
	/// hidden if it was hidden.
	/// </summary>
	public void ShowLeaderboardButton()
	{
		int age = Main.GetInstance().pm.GetAge();
		if (age < 3)
		{
			return;
		}

		HudWinController hwc	= hudWin;
		hwc.leaderboardButton.SetActive(true);
	}

	public void ShowSettingsButton()
	{
		HudWinController hwc	= hudWin;
		hwc.settingsButton.SetActive(true);
	}

	public void ShowInventoryButton()
	{
		HudWinController hwc	= hudWin;
		hwc.inventoryButton.SetActive(true);
	}

	/// <summary>
	/// Activates the trade item animation, sets its count label and sprite, and scales the sprite
	/// to 75 percent of pixel-perfect before playing both animations forward. A missing
	/// TradeItemLabel child makes this throw.
	/// </summary>
	public void AnimateTradeGoodIntoInventory(string spriteId, int amount)
	{
		hudWin.tradeItemAnimation.gameObject.SetActive(true);
		hudWin.tradeItemAnimation.gameObject.transform.FindChild("TradeItemLabel").GetComponent<UILabel>().text = amount.ToString();
	    hudWin.tradeItemAnimation.gameObject.GetComponent<UISprite>().SetUISpriteNameUsingXmlId(spriteId);
		// At 0.75, a sprite whose pixel-perfect scale is (40, 40, 1) ends up at (30, 30, 0.75).
		MakePixelPerfectTimesPercent(hudWin.tradeItemAnimation.gameObject.GetComponent<UISprite>(),0.75f);
		ActiveAnimation.Play(hudWin.tradeItemAnimation, AnimationOrTween.Direction.Forward);
		ActiveAnimation.Play(hudWin.tradeItemChestAnimation, AnimationOrTween.Direction.Forward);
	}

	public void ShowEditorButton()
	{
		HudWinController hwc	= hudWin;
		hwc.editorButton.SetActive(true);
	}

	public void ShowAllianceButton()
	{
	}

	public void ShowMessagesButton()
	{
		HudWinController hwc	= hudWin;
		hwc.messagesButton.SetActive(true);
	}

	public void ShowTrainingCurrentFood()
	{
		HudWinController hwc	= hudWin;
		hwc.curFoodTrainingContainer.SetActive(true);
	}

	public void HideTrainingCurrentFood()
	{
		HudWinController hwc	= hudWin;
		hwc.curFoodTrainingContainer.SetActive(false);
	}

    /// <summary>
    /// Closing the alliance window also closes the donate troops window first, if it was loaded.
    /// </summary>
    public void ToggleAllianceManagerWin()
    {
		if (AllianceWin.gameObject.activeSelf)
		{
		    HideDonatedTroopsWin();
		}

		SetActiveAnimated(AllianceWin.gameObject, !AllianceWin.gameObject.activeSelf);
		// Reads activeSelf after the toggle, so rendering is off while the alliance window is open
		// and on once it is closed.
		Main.GetInstance().SetMainCameraRender(!AllianceWin.gameObject.activeSelf);
    }

	/// <summary>
	/// Sets the clan to view before opening, so the window can display that clan when it opens.
	/// </summary>
	public void ShowAllianceManagerWin(int clanId)
	{
		AllianceWin.setClanToView(clanId);
		ShowAllianceManagerWin();
	}

	/// <summary>
	/// Closes other UIs before showing the alliance window, then stops world rendering; CloseUIs
	/// turns rendering back on, so that step must come last.
	/// </summary>
	public void ShowAllianceManagerWin()
	{
		CloseUIs();
		Main.GetInstance().GameInput.OnOpenWindow();
		SetActiveAnimated(AllianceWin.gameObject, true);
		Main.GetInstance().SetMainCameraRender(false);
	}

	/// <summary>
	/// Also called from CloseUIs. It reads the AllianceWin property, so the first CloseUIs loads
	/// the alliance window even if it was never opened.
	/// </summary>
	public void CloseAllianceManagerWin()
	{
		Main.GetInstance().SetMainCameraRender(true);
		if (AllianceWin.gameObject.activeSelf)
		{
			HideDonatedTroopsWin();
		}

		SetActiveAnimated(AllianceWin.gameObject, false);
	}

    /// <summary>
    /// Init runs again on every show, after the window is active, so the profile reloads its state
    /// each time it opens.
    /// </summary>
    public void ShowProfileWin()
    {
        SetActiveAnimated(ProfileWin.gameObject, true);
        ProfileWin.Init();
    }

    public void HideProfileWin()
    {
        SetActiveAnimated(ProfileWin.gameObject, false);
    }

    public void ShowLeagueBonusWin()
    {
        SetActiveAnimated(LeagueBonusWin.gameObject, true);
        LeagueBonusWin.UpdateUI();
    }

    /// <summary>
    /// Passes the reward list and completion callback on to the window; the parameterless overload
    /// asks it to refresh without them.
    /// </summary>
    public void ShowLeagueBonusWin(Action<int> OnComplete, List<KeyValuePair<TagEnum, int>> rewards)
    {
        SetActiveAnimated(LeagueBonusWin.gameObject, true);
        LeagueBonusWin.UpdateUI(OnComplete, rewards);
    }

    public void HideLeagueBonusWin()
    {
        SetActiveAnimated(LeagueBonusWin.gameObject, false);
    }

    /// <summary>
    /// Debug path: clears league state before refreshing the window, so it renders as if the player
    /// were not in a league.
    /// </summary>
    public void ShowLeagueBonusWinDebugNotInLeague()
    {
        SetActiveAnimated(LeagueBonusWin.gameObject, true);
        LeagueMgr.instance.ResetLeague();
        LeagueBonusWin.UpdateUI();
    }

    /// <summary>
    /// Debug path: joins a league with fixed arguments and fills the window with a fixed reward
    /// list and a completion callback that does nothing.
    /// </summary>
    public void ShowLeagueBonusWinDebugInLeague()
    {
        SetActiveAnimated(LeagueBonusWin.gameObject, true);
        LeagueMgr.instance.JoinLeague(3, 2, 0, false);
        var rewards = new List<KeyValuePair<TagEnum,int>>();
        rewards.Add(new KeyValuePair<TagEnum, int>(TagEnum.FOOD, 300));
        rewards.Add(new KeyValuePair<TagEnum, int>(TagEnum.GOLD, 4000));
        rewards.Add(new KeyValuePair<TagEnum, int>(TagEnum.COLLECTIBLE, 5));
        LeagueBonusWin.UpdateUI((reward) =>  {}, rewards);
    }

    /// <summary>
    /// Opens the window before handing it the entity, so OnShow runs on an active window.
    /// </summary>
    public void ShowWonderReplaceWin(EntityController ec)
    {
        SetActiveAnimated(WonderReplaceWin.gameObject, true);
        WonderReplaceWin.OnShow(ec);
    }

    public void HideWonderReplaceWin()
    {
        SetActiveAnimated(WonderReplaceWin.gameObject, false);
    }

    /// <summary>
    /// Activates the special deal window and then asks it to show the deal with the given id.
    /// </summary>
    public void ShowSpecialDeal(int id)
    {
        SetActiveAnimated(specialDealWin.gameObject, true);
        specialDealWin.ShowSpecialDeal(id);
    }

    /// <summary>
    /// Reads the property, so a call from CloseUIs loads the special deal window if it was not
    /// loaded yet.
    /// </summary>
    public void HideSpecialDeal()
    {
        SetActiveAnimated(specialDealWin.gameObject, false);
    }

	/// <summary>
	/// While RailsMgr is enabled, player info requests are ignored.
	/// </summary>
	public void ShowPlayerInfoWin(PlayerInfoData pid)
	{
		if (!RailsMgr.Instance.IsEnabled())
		{
			SetActiveAnimated(playerInfoWin.gameObject, true);
			playerInfoWin.ShowPlayer(pid);
		}
	}

	/// <summary>
	/// Field check first, so CloseUIs never loads this window just to hide it.
	/// </summary>
	public void HidePlayerInfoWin()
	{
		if (m_playerInfoWin == null)
		{
			return;
		}

		SetActiveAnimated(playerInfoWin.gameObject, false);
	}

	/// <summary>
	/// The window is activated before SetGameObject, so the controller fills an active window.
	/// </summary>
	public void ShowInfoWin(EntityController go)
	{
		SetActiveAnimated(infoWin.gameObject, true);
		infoWin.SetGameObject(go);
	}

	public void HideInfoWin()
	{
		if (m_infoWin == null)
		{
			return;
		}

		SetActiveAnimated(infoWin.gameObject, false);
	}

	/// <summary>
	/// Reads through the property, so asking for the key loads the info window if needed.
	/// </summary>
	public string GetMoreInfoKey()
	{
		return infoWin.GetMoreInfoKey();
	}
    
	public void ShowInfoWinTradeItem(TagEnum collectibleName)
	{
		SetActiveAnimated(infoWinTradeItem.gameObject, true);
		infoWinTradeItem.SetTradeItem(collectibleName);
	}

	public void HideInfoWinTradeItem()
	{
		if (m_infoWinTradeItem == null)
		{
			return;
		}

		SetActiveAnimated(infoWinTradeItem.gameObject, false);
	}

	/// <summary>
	/// ShowUpgradeWin activates before passing its data; ShowWorkWin, ShowClearExpansionWin and the
	/// troop, recipe and spell variants set data first.
	/// </summary>
	public void ShowUpgradeWin(EntityController ec)
	{
		SetActiveAnimated(upgradeWin.gameObject, true);
		upgradeWin.SetGameObject(ec);
	}

    /// <summary>
    /// Overload for several entities, with one of them passed separately as the primary entity.
    /// </summary>
    public void ShowUpgradeWin(ICollection<EntityController> ecs, EntityController ec)
    {
        SetActiveAnimated(upgradeWin.gameObject, true);
        upgradeWin.SetGameObjects(ecs, ec);
    }

	/// <summary>
	/// Reuses the upgrade window for a wonder's work view; the data is set while the window may
	/// still be inactive.
	/// </summary>
	public void ShowWorkWin(EntityController ec)
	{
		upgradeWin.SetWonder(ec);
		SetActiveAnimated(upgradeWin.gameObject, true);
	}

    public void ShowWonderReplaceUpgradeWin(EntityController ec, TagEnum type)
    {
        upgradeWin.SetWonderReplace(ec, type);
        SetActiveAnimated(upgradeWin.gameObject, true);
    }

	public void ShowClearExpansionWin(EntityController ec)
	{
		upgradeWin.SetExpansion(ec);
		SetActiveAnimated(upgradeWin.gameObject, true);
	}

	public void HideUpgradeWin()
	{
		if (m_upgradeWin == null)
		{
			return;
		}

		SetActiveAnimated(upgradeWin.gameObject, false);
	}

	/// <summary>
	/// Closes others, shows the collections window for the given entity, then turns off world
	/// rendering.
	/// </summary>
	public void ShowTradeWin(EntityController th)
	{
		CloseUIs();
		collectionsWin.Show(th);
		Main.GetInstance().SetMainCameraRender(false);
	}

	public void HideTradeWinInfoBoxes()
	{
		collectionsWin.ResetInfoBoxes();
	}

	/// <summary>
	/// Restores world rendering even if the window was never loaded.
	/// </summary>
	public void HideTradeWin()
	{
		Main.GetInstance().SetMainCameraRender(true);

		if (m_collectionsWin == null)
		{
			return;
		}

		collectionsWin.Hide();
	}

	/// <summary>
	/// Refreshes only when the window exists and is active, so it is safe to call from general
	/// update paths.
	/// </summary>
	public void UpdateTradeWin()
	{
		if (m_collectionsWin == null)
		{
			return;
		}

		if (m_collectionsWin.gameObject.activeSelf)
		{
			collectionsWin.UpdateUI();
		}
	}

	/// <summary>
	/// The factory is passed twice, once to set it and once to Show.
	/// </summary>
	public void ShowMercWin(EntityController mercFactory)
	{
		CloseUIs();
		mercWin.SetMercFactory(mercFactory);
		mercWin.Show(mercFactory);
		Main.GetInstance().SetMainCameraRender(false);
	}

	public void HideMercWin()
	{
		Main.GetInstance().SetMainCameraRender(true);

		if (m_mercWin == null)
		{
			return;
		}

		mercWin.Hide();
	}

	/// <summary>
	/// Refreshes only a loaded, active merc window.
	/// </summary>
	public void UpdateMercWin()
	{
		if (m_mercWin == null)
		{
			return;
		}

		if (m_mercWin.gameObject.activeSelf)
		{
			mercWin.UpdateUI();
		}
	}

	/// <summary>
	/// A level override of 0 and a nation override of NULL are the defaults, passed through as they
	/// are to SetTroopNode.
	/// </summary>
	public void ShowTroopInfoWin(TroopConfig node, int levelOverride = 0, TagEnum nationOverride = TagEnum.NULL)
	{
		SetActiveAnimated(infoWin.gameObject, true);
		infoWin.SetTroopNode(node, levelOverride, nationOverride);
	}

	/// <summary>
	/// Same as ShowTroopInfoWin plus the merc troop count, which is set after the troop node.
	/// </summary>
	public void ShowMercInfoWin(TroopConfig node, int troopAmount, int levelOverride = 0, TagEnum nationOverride = TagEnum.NULL)
	{
		SetActiveAnimated(infoWin.gameObject, true);
		infoWin.SetTroopNode(node, levelOverride, nationOverride);
		infoWin.SetMercTroopAmount(troopAmount);
	}

	public void ShowSpellInfoWin(TagEnum spell, int spellLevel)
	{
		SetActiveAnimated(infoWin.gameObject, true);
		infoWin.SetSpell(spell, spellLevel);
	}

	public void ShowArmyMarkerInfoWin(TagEnum markerType)
	{
		SetActiveAnimated(infoWin.gameObject, true);
		infoWin.SetArmyMarker(markerType);
	}

	public void ShowRecipeInfoWin(RecipeConfig recipe)
	{
		SetActiveAnimated(infoWin.gameObject, true);
		infoWin.SetRecipe(recipe);
	}

	public void ShowTechInfoWin(TechConfig tech)
	{
		SetActiveAnimated(infoWin.gameObject, true);
		infoWin.SetTech(tech);
	}

	public void ShowBlessingInfoWin(TagEnum blessing)
	{
		SetActiveAnimated(infoWin.gameObject, true);
		infoWin.SetBlessing(blessing);
	}

	/// <summary>
	/// The tag overload passes the tag alone; the entity overload below passes NULL together with
	/// the entity.
	/// </summary>
	public void SetInfoWinCloseOverride(TagEnum tag)
	{
		infoWin.SetInfoWinCloseOverride(tag);
	}

	public void SetInfoWinCloseOverride(EntityController ec)
	{
		infoWin.SetInfoWinCloseOverride(TagEnum.NULL, ec);
	}

	/// <summary>
	/// displayOnly is passed through to the upgrade window; the data is set before the window is
	/// activated.
	/// </summary>
	public void ShowTroopUpgradeWin(TagEnum type, EntityController armory, bool displayOnly = false)
	{
		upgradeWin.SetTroopNode(type, armory, displayOnly);
		SetActiveAnimated(upgradeWin.gameObject, true);
	}

	public void ShowRecipeUpgradeWin(string recipeName, EntityController temple)
	{
		upgradeWin.SetRecipe(recipeName, temple);
		SetActiveAnimated(upgradeWin.gameObject, true);
	}

	public void ShowSpellUpgradeWin(TagEnum spellType, EntityController temple, bool displayOnly = false)
	{
		upgradeWin.SetSpell(spellType, temple, displayOnly);
		SetActiveAnimated(upgradeWin.gameObject, true);
	}

	/// <summary>
	/// Tech completion uses the event complete window; age completion below uses the research
	/// complete window.
	/// </summary>
	public void ShowResearchCompleteTech(EntityController ec)
	{
		SetActiveAnimated(eventCompleteWin.gameObject, true);
		eventCompleteWin.SetTech(ec);
	}

	/// <summary>
	/// Closes all other UIs first, unlike the tech variant, which opens over whatever is showing.
	/// </summary>
	public void ShowResearchCompleteAge(EntityController ec)
	{
		CloseUIs();
		SetActiveAnimated(researchCompleteWin.gameObject, true);
		researchCompleteWin.SetAgeUp(ec);
	}

	/// <summary>
	/// Reads the property, so a call from CloseUIs loads the research complete window.
	/// </summary>
	public void HideResearchComplete()
	{
		SetActiveAnimated(researchCompleteWin.gameObject, false);
	}

	/// <summary>
	/// Plays the wonder finish sound before opening the event window.
	/// </summary>
	public void ShowWonderComplete(EntityController ec)
	{
		AudioMgr.Play(TagEnum.wonder, AudioClipAction.Finish);
		SetActiveAnimated(eventCompleteWin.gameObject, true);

		eventCompleteWin.SetWonder(ec);
	}

	/// <summary>
	/// Sets the armory before opening and turns world rendering off; HideResearchTroopsWin turns it
	/// back on.
	/// </summary>
	public void ShowResearchTroopsWin(EntityController armory)
	{
		researchWin.SetArmory(armory);
		SetActiveAnimated(researchWin.gameObject, true);
		Main.GetInstance().SetMainCameraRender(false);
	}

	public void HideResearchTroopsWin()
	{
		Main.GetInstance().SetMainCameraRender(true);

		if (m_researchWin == null)
		{
			return;
		}

		SetActiveAnimated(researchWin.gameObject, false);
	}

	/// <summary>
	/// Thin wrapper so that any IUIWindow can be shown through the manager.
	/// </summary>
	public void ShowUIWindow(IUIWindow window)
	{
		window.Show();
	}
		     
	/// <summary>
	/// Order: close other UIs, give the window its factory, call Show through IUIWindow, activate
	/// it, and finally stop world rendering after CloseUIs has turned it on.
	/// </summary>
	public void ShowTrainTroops(EntityController troopFactory)
	{
		CloseUIs();
		trainTroopsWin.SetTroopFactory(troopFactory);
		ShowUIWindow(trainTroopsWin);
		SetActiveAnimated(trainTroopsWin.gameObject, true);
		Main.GetInstance().SetMainCameraRender(false);
	}

	/// <summary>
	/// Besides hiding the window, this also hides the HUD's current-food container that the
	/// training windows use.
	/// </summary>
	public void HideTrainTroops()
	{
		Main.GetInstance().SetMainCameraRender(true);

		if (m_trainTroopsWin == null)
		{
			return;
		}

		SetActiveAnimated(trainTroopsWin.gameObject, false);
		HideTrainingCurrentFood();
	}

	/// <summary>
	/// Both purchase events load the train troops window if needed and forward to it.
	/// </summary>
	public void OnTroopBuy(TagEnum troopKey, TagEnum resourceKey, int costAmount)
	{
		trainTroopsWin.OnTroopBuy(troopKey, resourceKey, costAmount);
	}

	public void OnTroopSell(TagEnum troopKey, TagEnum resourceKey, int costAmount)
	{
		trainTroopsWin.OnTroopSell(troopKey, resourceKey, costAmount);
	}

	/// <summary>
	/// The castle is set before activation, and UpdateUI runs after activation, so the refresh sees
	/// an active window.
	/// </summary>
	public void ShowTrainGeneral(EntityController troopFactory)
	{
		CloseUIs();
		trainGeneralWin.SetCastle(troopFactory);
		SetActiveAnimated(trainGeneralWin.gameObject, true);
		trainGeneralWin.UpdateUI();
		Main.GetInstance().SetMainCameraRender(false);
	}

	public void HideTrainGeneral()
	{
		Main.GetInstance().SetMainCameraRender(true);

		if (m_trainGeneralWin == null)
		{
			return;
		}

		SetActiveAnimated(trainGeneralWin.gameObject, false);
		HideTrainingCurrentFood();
	}

	/// <summary>
	/// Refreshes both the general window and every slot; this loads the window if needed.
	/// </summary>
	public void UpdateGeneralUI()
	{
		trainGeneralWin.UpdateUI();
		trainGeneralWin.UpdateAllSlotsUI();
	}

	/// <summary>
	/// Unlike ShowTrainTroops, activation comes before the factory is set.
	/// </summary>
	public void ShowTrainSpells(EntityController spellFactory)
	{
		CloseUIs();
		SetActiveAnimated(trainSpellsWin.gameObject, true);
		trainSpellsWin.SetSpellFactory(spellFactory);
		trainSpellsWin.UpdateUI();
		Main.GetInstance().SetMainCameraRender(false);
	}

	public void HideTrainSpells()
	{
		Main.GetInstance().SetMainCameraRender(true);

		if (m_trainSpellsWin == null)
		{
			return;
		}

		SetActiveAnimated(trainSpellsWin.gameObject, false);
		HideTrainingCurrentFood();
	}

	public void UpdateSpellQueueWin()
	{
		trainSpellsWin.UpdateQueueWin();
	}

	/// <summary>
	/// Reads ftueHandWin, which loads the hand prefab on first use.
	/// </summary>
	public void ShowFTUEDropTroops()
	{
		SetActiveAnimated(ftueHandWin, true);
	}

	public void HideFTUEDropTroops()
	{
		if (m_ftueHandWin == null)
		{
			return;
		}

		SetActiveAnimated(ftueHandWin, false);
	}

	/// <summary>
	/// Activates the library window before passing it the library entity, then turns off world
	/// rendering.
	/// </summary>
	public void ShowLibraryWin(EntityController library)
	{
		CloseUIs();
		SetActiveAnimated(libraryWin.gameObject, true);
		libraryWin.SetLibrary(library);
		Main.GetInstance().SetMainCameraRender(false);
	}

	public void HideLibraryWin()
	{
		Main.GetInstance().SetMainCameraRender(true);
		if (m_libraryWin == null)
		{
			return;
		}

		SetActiveAnimated(libraryWin.gameObject, false);
	}

	/// <summary>
	/// Activates the loading window and lets it run a timed bar that calls OnComplete when done.
	/// </summary>
	public void ShowFakeLoadingBar(float time, Action OnComplete)
	{
		SetActiveAnimated(loadingWin.gameObject, true);
		loadingWin.ShowFakeLoadingBar(time, OnComplete);
	}

	/// <summary>
	/// Activates the loading window and sets the total time the step estimates are measured
	/// against.
	/// </summary>
	public void RegisterLoadingBar(float totalEstimatedTime)
	{
		SetActiveAnimated(loadingWin.gameObject, true);
		loadingWin.RegisterLoadingBar(totalEstimatedTime);
	}

	/// <summary>
	/// Each start is logged to Util.StopWatchLog with 0, and FinishLoadingBarStep logs the same
	/// step name with 1.
	/// </summary>
	public void StartLoadingBarStep(string step, float estimatedTime)
	{
		loadingWin.StartLoadingStep(step, estimatedTime);

		Util.StopWatchLog(step, 0);
	}

	public void FinishLoadingBarStep(string step)
	{
		loadingWin.FinishLoadingStep(step);

		Util.StopWatchLog(step, 1);
	}

	public void ShowSecondaryLoadingBar(float progress)
	{
		loadingWin.SetSecondaryProgress(progress);
	}

	/// <summary>
	/// Loads the snake window on demand and activates it only if it is not already active.
	/// </summary>
	public void ShowSavingAnimation()
	{
		if (!loadingSnakeWin.gameObject.activeSelf)
		{
			loadingSnakeWin.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Field check first, so hiding never loads the saving window.
	/// </summary>
	public void HideSavingAnimation()
	{
		if (m_loadingSnakeWin != null && loadingSnakeWin.gameObject.activeSelf)
		{
			loadingSnakeWin.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Uses activeInHierarchy, so an active loading window under an inactive parent counts as not
	/// active; a never-loaded window returns false without being loaded.
	/// </summary>
	public bool IsLoadingWinActive()
	{
		if (m_loadingWin == null)
		{
			return false;
		}

		return loadingWin.gameObject.activeInHierarchy;
	}

	public void LoadToolTip()
	{
		loadingWin.LoadToolTip();
	}

	/// <summary>
	/// Shows background and progress bar before switching, then refreshes the quest window, which
	/// loads it if needed.
	/// </summary>
	public void SetLoadingWinActive(bool active)
	{
		loadingWin.ShowBackgroundContent(true);
		loadingWin.ShowProgBar(true);
		loadingWin.gameObject.SetActive(active);
		GetInstance().questWin.UpdateUI();
	}

	/// <summary>
	/// Game-start variant: sets active first and then hides the background, leaving the progress
	/// bar as it was.
	/// </summary>
	public void SetLoadingWinActiveGameStart(bool active)
	{
		loadingWin.gameObject.SetActive(active);
		loadingWin.ShowBackgroundContent(false);
	}

	public void SetLoadingGlobeWinActive(bool active)
	{
		loadinGlobeWin.gameObject.SetActive(active);
	}

	/// <summary>
	/// Toggles on the current active state of the achievement window, loading it if needed.
	/// </summary>
	public void ToggleAchievementWin()
	{
		SetActiveAnimated(achievementWin.gameObject, !achievementWin.gameObject.activeSelf);
	}

	public void HideAchievementWin()
	{
		if (m_achievementWin == null)
		{
			return;
		}

		SetActiveAnimated(achievementWin.gameObject, false);
	}

	/// <summary>
	/// On the first show this closes other UIs, opens and refreshes the chat, and sets isChatShown;
	/// later calls skip to the final refresh. The first show therefore refreshes twice.
	/// </summary>
	public void ShowChatWin()
	{
		Main.GetInstance().GameInput.OnOpenWindow();

		if (!isChatShown)
		{
			CloseUIs();
			SetActiveAnimated(chatWin.gameObject, true);
			chatWin.UpdateUI();
			isChatShown = true;
		}

		chatWin.UpdateUI();
	}

	/// <summary>
	/// Clears the flag before ClosePanel, so the next ShowChatWin goes through the full open path.
	/// </summary>
	public void HideChatWin()
	{
		if (m_chatWin == null)
		{
			return;
		}

		isChatShown = false;
		chatWin.ClosePanel();
	}

	/// <summary>
	/// Opens the link window at its first step; HideLinkDeviceWin resets it when closed.
	/// </summary>
	public void ShowLinkDeviceWin()
	{
		SetActiveAnimated(linkDeviceWin.gameObject, true);
		linkDeviceWin.ShowBeginning();
	}

	public void HideLinkDeviceWin()
	{
		if (m_linkDeviceWin != null)
		{
			SetActiveAnimated(linkDeviceWin.gameObject, false);
			linkDeviceWin.Reset();
		}
	}

	public void ShowAccountSyncWin()
	{
		SetActiveAnimated(accountSyncWin.gameObject, true);
	}

	/// <summary>
	/// Hides and then resets the slots, so the next open starts with fresh slot state.
	/// </summary>
	public void HideAccountSyncWin()
	{
		if (m_accountSyncWin == null)
		{
			return;
		}

		SetActiveAnimated(accountSyncWin.gameObject, false);
		accountSyncWin.ResetSlots();
	}

	/// <summary>
	/// Same first-show gating as ShowChatWin; UpdateUI runs on every call, once.
	/// </summary>
	public void ShowSettingsWin()
	{
		Main.GetInstance().GameInput.OnOpenWindow();

		if (!isSettingsShown)
		{
			CloseUIs();
			SetActiveAnimated(settingsWin.gameObject, true);

			isSettingsShown = true;
		}
		settingsWin.UpdateUI();
	}

	/// <summary>
	/// Refreshes only while the flag says settings are open, without checking the window object
	/// itself.
	/// </summary>
	public void UpdateSettingsWin()
	{
		if (isSettingsShown)
		{
			settingsWin.UpdateUI();
		}
	}

	public void HideSettingsWin()
	{
		if (m_settingsWin == null)
		{
			return;
		}

		isSettingsShown = false;
		settingsWin.ClosePanel();
	}

	/// <summary>
	/// Opening is unconditional, but closing happens only when CanClose allows it. UpdateUI runs in
	/// either case, including when a close is refused.
	/// </summary>
	public void ToggleQuestWin()
	{
		if (questWin.gameObject.activeSelf)
		{
			if (questWin.CanClose())
			{
				SetActiveAnimated(questWin.gameObject, false);
			}
		}
		else
		{
			SetActiveAnimated(questWin.gameObject, true);
		}
		questWin.UpdateUI();
	}

	public void ShowQuestWin()
	{
		SetActiveAnimated(questWin.gameObject, true);
		questWin.UpdateUI();
	}

	public void HideQuestWin()
	{
		if (m_questWin == null)
		{
			return;
		}

		if (questWin.CanClose())
		{
			SetActiveAnimated(questWin.gameObject, false);
		}
	}

	/// <summary>
	/// The achievement window is deactivated directly with SetActive rather than through
	/// SetActiveAnimated. Both checks read properties, so a home tap loads the quest and
	/// achievement windows.
	/// </summary>
	public void OnHomeTap()
	{
		if (questWin.gameObject.activeSelf)
		{
			GetInstance().HideQuestWin();
		}
		if (achievementWin.gameObject.activeSelf)
		{
			achievementWin.gameObject.SetActive(false);
		}	
		hudWin.OnHomeTap();
	}

	/// <summary>
	/// Reads the laypWin property, so the HUD is loaded if it was not yet.
	/// </summary>
	public void HideLAYPWin()
	{
		SetActiveAnimated(laypWin.gameObject, false);
	}

	public void ShowLAYPWin()
	{
		SetActiveAnimated(laypWin.gameObject, true);
		laypWin.UpdateUI();
	}

	/// <summary>
	/// Closes others, tells the input system a window opened, shows the market, then turns off
	/// world rendering.
	/// </summary>
	public void ShowMarket()
	{
		CloseUIs();
		Main.GetInstance().GameInput.OnOpenWindow();
		SetActiveAnimated(marketWin.gameObject, true);
		Main.GetInstance().SetMainCameraRender(false);
	}

	/// <summary>
	/// Reads the marketWin property, so this path loads the market if it was never opened.
	/// </summary>
	public void HideMarket()
	{
		Main.GetInstance().SetMainCameraRender(true);
		SetActiveAnimated(marketWin.gameObject, false);
	}

	/// <summary>
	/// CloseUIs uses this variant. The field check avoids loading, and any purchase in progress is
	/// cancelled after hiding.
	/// </summary>
	public void HideMarketAndCancelPurchases()
	{
		if (m_marketWin == null)
		{
			return;
		}

		SetActiveAnimated(marketWin.gameObject, false);
		marketWin.itemPurchaser.CancelPurchase();
	}

	/// <summary>
	/// If the market is already open, only the slots are reshown for the new category. Otherwise
	/// other UIs are closed and the market is opened. The scroll position is reset in both cases.
	/// </summary>
	public void ShowMarketCategory(string category)
	{
		marketWin.SetCategory(category);
		if (marketWin.gameObject.activeSelf)
		{
			marketWin.ShowSlots(true);
		}
		else
		{
			CloseUIs();
			SetActiveAnimated(marketWin.gameObject, true);
		}
		marketWin.dragWin.GetComponent<UIScrollView>().ResetPosition();
	}

	public void SetMarketCategory(string category)
	{
		marketWin.SetCategory(category);
	}

	/// <summary>
	/// Reads the property, so a check on a never-opened market loads it and returns false.
	/// </summary>
	public bool IsMarketActive()
	{
		return marketWin.gameObject.activeSelf;
	}

	public void RefreshMarketSlots()
	{
		marketWin.RefreshSlots();
	}

	public void SetMarketScrollLock(bool onoff)
	{
		marketWin.SetScrollLock(onoff);
	}

	public void SetBarracksScrollLock(bool onoff)
	{
		trainTroopsWin.SetScrollLock(onoff);
	}

	/// <summary>
	/// Closes others only when the crown window is not already showing; every call refreshes it and
	/// logs a view_packages step.
	/// </summary>
	public void ShowPurchaseCrowns()
	{
		if (!purchaseCrownWin.gameObject.activeSelf)
		{
			CloseUIs();
			SetActiveAnimated(purchaseCrownWin.gameObject, true);
		}
		purchaseCrownWin.UpdateUI();
		Analytics.GetEvent<PaymentEvent>().Step("view_packages");
	}

	/// <summary>
	/// Restores world rendering, hides the window and logs close_packages, loading the window if it
	/// was never opened.
	/// </summary>
	public void HidePurchaseCrowns()
	{
		Main.GetInstance().SetMainCameraRender(true);
		SetActiveAnimated(purchaseCrownWin.gameObject, false);
		Analytics.GetEvent<PaymentEvent>().Step("close_packages");
	}

	public void ToggleWonderSelect()
	{
		SetActiveAnimated(wonderSelectWin, !wonderSelectWin.gameObject.activeSelf);
	}

	public void ShowWonderSelect()
	{
		SetActiveAnimated(wonderSelectWin, true);
	}

	/// <summary>
	/// Needs TempInitCombatTestStuff to have run first; otherwise combatTestWin is null.
	/// </summary>
	public void ToggleCombatTest()
	{
		SetActiveAnimated(combatTestWin.gameObject, !combatTestWin.gameObject.activeSelf);
	}

	/// <summary>
	/// Shows the army config window for the given age and slot; this also needs
	/// TempInitCombatTestStuff first.
	/// </summary>
	public void ShowCombatTestArmyConfigWin(int age, CombatTestSlotController ctsc)
	{
		combatTestArmyConfigWin.Show(age, ctsc);
	}

	public void HideCombatTestArmyConfigWin()
	{
		SetActiveAnimated(combatTestArmyConfigWin.gameObject, false);
	}

	/// <summary>
	/// Shows the unit test window and switches the global unit test flag on; HideUnitTestWin does
	/// not switch it off.
	/// </summary>
	public void ShowUnitTestWin()
	{
		unitTestWin.Show();
		GlobalVars.inUnitTestMode = true;
	}

	public void HideUnitTestWin()
	{
		SetActiveAnimated(unitTestWin.gameObject, false);
	}

	/// <summary>
	/// Refreshes before toggling, so the window holds current data when it opens.
	/// </summary>
	public void ToggleWorldEditor()
	{
		worldEditorWin.UpdateUI();
		SetActiveAnimated(worldEditorWin.gameObject, !worldEditorWin.gameObject.activeSelf);
	}

	public void ToggleLevelBuilder()
	{
		SetActiveAnimated(randomLevelBuilderWin.gameObject, !randomLevelBuilderWin.gameObject.activeSelf);
	}

	public void RefreshWorldEditor()
	{
		worldEditorWin.UpdateUI();
	}

	/// <summary>
	/// Closes others, opens the leaderboard, then refreshes it.
	/// </summary>
	public void ShowLeaderboard()
	{
		CloseUIs();
		SetActiveAnimated(leaderboardWin.gameObject, true);
		leaderboardWin.UpdateUI();
	}

	public void ShowCreditsWin()
	{
		CloseUIs();
		SetActiveAnimated(creditsWin, true);
	}

	public void HideCreditsWin()
	{
		if (m_creditsWin == null)
		{
			return;
		}

		SetActiveAnimated(creditsWin, false);
	}

	public void HideLeaderboard()
	{
		if (m_leaderboardWin == null)
		{
			return;
		}

		SetActiveAnimated(leaderboardWin.gameObject, false);
	}

	/// <summary>
	/// Tells callers whether the attack history window has been loaded, without causing the load.
	/// </summary>
	public bool IsAttackHistoryWinInit()
	{
		return (m_attackHistoryWin != null);
	}

	/// <summary>
	/// The window's own Toggle handles showing and hiding; this just loads it if needed.
	/// </summary>
	public void ToggleAttackHistoryWin()
	{
		attackHistoryWin.Toggle();
	}

	public void HideAttackHistoryWin()
	{
		Main.GetInstance().SetMainCameraRender(true);

		if (m_attackHistoryWin == null)
		{
			return;
		}

		SetActiveAnimated(attackHistoryWin.gameObject, false);
	}

	/// <summary>
	/// Refreshes with true before toggling, so an opening window already shows current data.
	/// </summary>
	public void ToggleAttackHistoryLoginWin()
	{
		attackHistoryLoginWin.UpdateUI(true);
		SetActiveAnimated(attackHistoryLoginWin.gameObject, !attackHistoryLoginWin.gameObject.activeSelf);
	}

	public void HideAttackHistoryLoginWin()
	{
		if (m_attackHistoryLoginWin == null)
		{
			return;
		}

		SetActiveAnimated(attackHistoryLoginWin.gameObject, false);
	}

	/// <summary>
	/// Delegates entirely to the toll window's Show with the entity and first flag.
	/// </summary>
	public void ShowTollCollectorWin(EntityController tc, bool first)
	{
		tollCollectorWin.Show(tc, first);
	}

	/// <summary>
	/// A non-null callback replaces the window's default one before the revolution flag is set and
	/// the window opens.
	/// </summary>
	public void ShowNationSelect(bool isRevolution, Action<TagEnum> callback = null)
	{
		if (callback != null)
		{
			nationSelectWin.OverrideCallback(callback);
		}
		nationSelectWin.SetRevolution(isRevolution);
        SetActiveAnimated(nationSelectWin.gameObject, true);
	}

	public void HideNationSelect()
	{
        SetActiveAnimated(nationSelectWin.gameObject, false);
	}

	/// <summary>
	/// Opens the nation select window and then switches it into info mode.
	/// </summary>
	public void ShowNationSelectInfo()
	{
		SetActiveAnimated(nationSelectWin.gameObject, true);
		nationSelectWin.ShowAsInfo();
	}

	/// <summary>
	/// Sets nation and callback before activation.
	/// </summary>
	public void ShowNationInfoWin(TagEnum nation, Action<TagEnum> callback)
	{
        nationInfoWin.SetNation(nation, callback);
		SetActiveAnimated(nationInfoWin.gameObject, true);
	}

	public void HideNationInfoWin()
	{
		SetActiveAnimated(nationInfoWin.gameObject, false);
	}

	/// <summary>
	/// Opens settings first, which on a first show closes other UIs, and then shows the friend list
	/// window over it.
	/// </summary>
	public void ShowFacebookListWin()
	{
		ShowSettingsWin();
		SetActiveAnimated(facebookFriendListWin.gameObject, true);
	}

	public void HideFacebookListWin()
	{
		SetActiveAnimated(facebookFriendListWin.gameObject, false);
	}

	/// <summary>
	/// Toggles on the current active state; reading customerSupportWin loads and initializes it on
	/// first use.
	/// </summary>
	public void ToggleCustomerSupport()
	{
		SetActiveAnimated(customerSupportWin, !customerSupportWin.gameObject.activeSelf);
	}

	/// <summary>
	/// Calls Show on the helpshiftWin object, which is created and initialized on first access.
	/// </summary>
	public void ShowHelpShift()
	{
		helpshiftWin.Show();
	}

	public void ToggleLibrary()
	{
		SetActiveAnimated(libraryWin.gameObject, !libraryWin.gameObject.activeSelf);
	}

	/// <summary>
	/// Toggles and then refreshes whatever the new state is.
	/// </summary>
	public void ToggleClanInfo()
	{
		SetActiveAnimated(clanInfoWin.gameObject, !clanInfoWin.gameObject.activeSelf);
		clanInfoWin.UpdateUI();
	}

	public void ToggleReplays()
	{
		SetActiveAnimated(replaysWin.gameObject, !replaysWin.gameObject.activeSelf);
		replaysWin.UpdateUI();
	}

	/*** Prefab Factory Helpers ***/
	public static UIPrefabFactory uiPrefabFactory
	{
		// Static shortcut to the instance's factory; it fails if no instance has been set.
		get { return GetInstance().uiPrefabs; }
	}

	/// <summary>
	/// Makes a window modal: its close button is wired to hide it, and a full-screen collider is
	/// fitted so that touches do not reach what lies behind.
	/// </summary>
	public static void ModalInitHelper( GameObject winController, GameObject closeButton, System.Action onClose = null )
	{
		WireUpCloseButton(winController, closeButton, onClose);
		BlockInput(winController);
	}

	/// <summary>
	/// Adds a new InputHandler on every call, so wiring the same button twice makes one click run
	/// the close logic twice.
	/// </summary>
	public static void WireUpCloseButton(GameObject winController, GameObject closeButton, System.Action onClose = null)
	{
		InputHandler handler		= closeButton.AddComponent<InputHandler>();
		// The handler hides the window, turns world rendering back on, runs onClose, and then
		// reports the close to analytics.
		handler.OnClickEventCallback += () =>
		{
			GetInstance().SetActiveAnimated(winController, false);

			// Rendering is turned on unconditionally, even for windows that never turned it off.
			Main.GetInstance().SetMainCameraRender(true);

			if (onClose != null)
			{
				onClose();
			}

            // This allows us to close the window if the open button isn't used.
			// @see ProfileWinController::SendReplayWithMessage
            if (Analytics.IsInProgress<DialogEvent>(winController))
            {
                Analytics.GetEvent<DialogEvent>(winController).Close();
            }
            else
            {
                Analytics.GetEvent<DialogEvent>(winController).StandaloneClose(winController.name, "main");
            }
		};
	}

	/// <summary>
	/// Reuses the window's BoxCollider or adds one, then sizes it to cover the screen in UI units
	/// so that clicks stop at this window.
	/// </summary>
	public static void BlockInput(GameObject winController)
	{
		BoxCollider bc				= winController.GetComponent<BoxCollider>();
		if (bc == null)
		{
			bc						= winController.AddComponent<BoxCollider>();
		}

		UIRoot uiroot				= NGUITools.FindInParents<UIRoot>(winController);
		float pixelsize				= uiroot.pixelSizeAdjustment;
		// Negating the window's local y cancels its vertical offset. A window placed at y = 100
		// gets a collider center of y = -100, which puts the box at its parent's origin, assuming
		// the window itself is neither scaled nor rotated.
		float boxcenterY			= -winController.transform.localPosition.y;
		bc.center					= new Vector3(0, boxcenterY, 0);
		// Screen pixels are converted to UI units through the root's pixelSizeAdjustment: a 1280
		// by 720 screen with an adjustment of 1.5 gives a box of 1920 by 1080.
		bc.size						= new Vector3(Screen.width * pixelsize, Screen.height * pixelsize, 1);
	}

	/// <summary>
	/// Despite the name, this plays no animation: the object switches at once and onFinished runs
	/// synchronously. Opening one window also closes an open quest window and an open achievement
	/// window, unless those are the window being opened.
	/// </summary>
	public void SetActiveAnimated(GameObject go, bool active = true, Action onFinished = null)
	{
		// Applies only to opening a window other than an open quest window; closing never touches
		// the quest window here.
		if (active && m_questWin != null && go != m_questWin.gameObject && m_questWin.gameObject.activeSelf)
		{
			// Outside the FTUE, a quest window that can close is hidden through a recursive call
			// with active false, which cannot recurse further. Otherwise the window is only asked
			// to close itself.
			if (m_questWin.CanClose() && !Main.GetInstance().pm.IsInFTUE())
			{
				SetActiveAnimated(m_questWin.gameObject, false);
			}
			else
			{
				m_questWin.RequestClose();
			}
		}

		// Any other window opening hides an open achievement window, with no CanClose check.
		if (active && m_achievementWin != null && go != m_achievementWin.gameObject && m_achievementWin.gameObject.activeSelf)
		{
			SetActiveAnimated(m_achievementWin.gameObject, false);
		}

		// The two branches differ only in the value passed to SetActive; onFinished runs after the
		// switch in both.
		if (active)
		{
			go.SetActive(true);
			if (onFinished != null)
			{
				onFinished();
			}
		}
		else
		{
			go.SetActive(false);
			if (onFinished != null)
			{
				onFinished();
			}
		}
	}

	/// <summary>
	/// Convenience overload with no cancel callback.
	/// </summary>
	public void ShowInputPopup(string title, string body, Action<string> okCallback)
	{
		ShowInputPopup(title, body, okCallback, null);
	}

	/// <summary>
	/// Labels come from the localized send and cancel keys; the last argument to PopupInput is
	/// false here and true for the AFK popup.
	/// </summary>
	public void ShowInputPopup(string title, string body, Action<string> okCallback, Action cancelCallback)
	{
		string okLabel	= Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_send");
		string noLabel	= Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
		inputWin.PopupInput(title, body, okCallback, okLabel, cancelCallback, noLabel, false);
	}

	/// <summary>
	/// Single-button input popup with an empty body and empty cancel label; only the ok label is
	/// localized.
	/// </summary>
	public void ShowAFKPopup(string title, Action<string> okCallback)
	{
		afkWin.PopupInput(title, string.Empty, okCallback, Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok"), null, string.Empty, true);
	}

	public void HideAfkWin()
	{
		if (m_afkWin != null)
		{
			SetActiveAnimated(afkWin.gameObject, false);
		}
	}

	/// <summary>
	/// Reports false when the AFK popup was never loaded, without loading it.
	/// </summary>
	public bool IsAFKWinActive()
	{
		if (m_afkWin != null)
		{
			return m_afkWin.gameObject.activeSelf;
		}
		return false;
	}

	/// <summary>
	/// The three shorter overloads all fill in defaults: no auto-close, zero seconds, and a null
	/// no-callback where none is given.
	/// </summary>
	public void ShowYesNoPopup(string title, string body, Action okCallback)
	{
		ShowYesNoPopup(title, body, false, 0, okCallback, null);
	}

	public void ShowYesNoPopup(string title, string body, Action okCallback, Action noCallback)
	{
		ShowYesNoPopup(title, body, false, 0, okCallback, noCallback);
	}

	public void ShowYesNoPopup(string title, string body, bool autoClose, float secondsToAutoClose, Action okCallback)
	{
		ShowYesNoPopup(title, body, autoClose, secondsToAutoClose, okCallback, null);
	}

	/// <summary>
	/// All yes and no popups share the okCancelWin instance, so a new popup replaces whatever that
	/// window was showing.
	/// </summary>
	public void ShowYesNoPopup(string title, string body, bool autoClose, float secondsToAutoClose, Action okCallback, Action noCallback)
	{
		string yesLabel = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_yes");
		string noLabel = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_no");
		okCancelWin.Popup(title, body, autoClose, secondsToAutoClose, okCallback, yesLabel, noCallback, noLabel);
	}

	/// <summary>
	/// Overload with an onUpdate callback that the popup controller is given with each update call,
	/// for text that changes while open.
	/// </summary>
	public void ShowYesNoPopup(string title, string body, Action<PopupWinController> onUpdate, Action okCallback)
	{
		string yesLabel = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_yes");
		string noLabel = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_no");
		okCancelWin.Popup(title, body, onUpdate, okCallback, yesLabel, noLabel);
	}

	/// <summary>
	/// Same shared window as the yes and no popups, but with localized ok and cancel labels.
	/// </summary>
	public void ShowOkCancelPopup(string title, string body, Action okCallback, Action cancelCallback = null)
	{
		string okLabel = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
		string cancelLabel = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
		okCancelWin.Popup(title, body, okCallback, okLabel, cancelCallback, cancelLabel);
	}

    /// <summary>
    /// Caller supplies both labels as they are, with no localization here.
    /// </summary>
    public void ShowGenericPopup(string title, string body, Action confirmCallback, string confirmLabel, Action cancelCallback, string cancelLabel)
    {
        okCancelWin.Popup(title, body, confirmCallback, confirmLabel, cancelCallback, cancelLabel);
    }

	public void SetOkCancelPopupCloseButton(bool active)
	{
		okCancelWin.SetCloseButtonActive(active);
	}

	/// <summary>
	/// Closes the ok-cancel and ok-close popups but not the confirm popup; HidePopupWins also
	/// closes the confirm popup.
	/// </summary>
	public void HidePopups()
	{
		okCancelWin.CloseAll();
		okCloseWin.CloseAll();
	}

	/// <summary>
	/// Forces the close button on before showing; the two time strings go to the popup unchanged.
	/// </summary>
	public void ShowPurchasePopup(string title, string body, Action purchaseCallback, string purchaseLabel, Action instantPurchaseCallback, string instantPurchaseLabel, string researchTime, string instantTime)
	{
		okPurchaseWin.SetCloseButtonActive(true);
		okPurchaseWin.Popup(title, body, purchaseCallback, purchaseLabel, instantPurchaseCallback, instantPurchaseLabel, researchTime, instantTime);
	}

	/// <summary>
	/// okCloseWin is the window the resource and worker popups below also use, which is why they
	/// refuse to open while it is active.
	/// </summary>
	public void ShowOkClosePopup(string title, string body, Action okCallback, string okLabel, Action closeCallback = null)
	{
		string closeLabel = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
		okCloseWin.Popup(title, body, okCallback, okLabel, closeCallback, closeLabel);
	}

	/// <summary>
	/// Body text comes only from onUpdate, which the resource and worker popups use to rewrite
	/// title, body and button each update.
	/// </summary>
	public void ShowOkClosePopupWithUpdate(string title, Action<PopupWinController> onUpdate, Action okCallback, string okLabel, Action closeCallback = null)
	{
		string closeLabel = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
		okCloseWin.Popup(title, onUpdate, okCallback, okLabel, closeCallback, closeLabel);
	}

	/// <summary>
	/// Confirm popup with no close label; the close callback is still passed.
	/// </summary>
	public void ShowConfirmPopup(string title, string body, Action okCallback, string okLabel, Action closeCallback = null)
	{
		confirmWin.Popup(title, body, okCallback, okLabel, closeCallback, null);
	}

    /// <summary>
    /// Same call shape as ShowConfirmPopup, on the NativePopupWin prefab.
    /// </summary>
    public void ShowNativePopup( string title, string body, Action okCallback, string okLabel, Action closeCallback = null)
    {
        nativeWin.Popup(title, body, okCallback, okLabel, closeCallback, null );
    }

	public void ShowConfirmPopupWithUpdate(string title, Action<PopupWinController> onUpdate, Action okCallback, string okLabel, Action closeCallback = null)
	{
		confirmWin.Popup(title, onUpdate, okCallback, okLabel, closeCallback, null);
	}

	// Also works with Troops!
	public void ShowResourceBuyPopup(int amount, TagEnum type, Action callback)
	{
		// Short overload with empty analytics category and object names and level 0.
		ShowResourceBuyPopup(amount, type, string.Empty, string.Empty, 0, callback);
	}

	// Also works with Troops!
	public void ShowResourceBuyPopup(int amount, TagEnum type, string categoryName = "", string objectName = "", int objectLevel = 0, Action callback = null)
	{
		// Do not show again again
		if (okCloseWin.gameObject.activeSelf)
		{
			// Another popup already uses okCloseWin; returning avoids overwriting its text and
			// callbacks.
			return;
		}

		// Gems can't be bought with gems, so a gem shortfall goes straight to the
		// not-enough-crowns flow.
		if (type == TagEnum.GEMS)
		{
			GetInstance().NotEnoughCrowns();
			return;
		}

		// Snapshot of the current amount; the popup lambdas measure later production against it to
		// shrink the purchase.
		int previousAmount = Main.GetInstance().pm.GetTotalStat(type);
		// Rejects purchases that would overflow storage: with 1,000 held, a cap of 1,200 and 500
		// requested, 1,200 < 1,500, so no popup opens.
		if (Main.GetInstance().pm.GetMaxResourceQuantity(type) < previousAmount + amount)
		{
			// Allow popup for the first few times buying, none after a while
			if (Main.GetInstance().pm.GetAge() >= 2)
			{

				// The storage message appears only from age 2 up; below that the call returns
				// silently.
				Analytics.GetEvent<DialogEvent>().GlobalMessage("resource_cant_hold", objectName, objectLevel);

				// Builds the storage-full line, then appends advice that depends on the resource
				// type and, for gold, on the first market.
				string message = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_cant_hold"), UIMarkup.GetResourceTextIcon(type)) + "\n";
				if (type == TagEnum.GOLD)
				{
					// For gold: no market suggests buying one, an upgrading first market suggests
					// speeding it up, otherwise upgrading it. Only the first entry from tagQuery
					// is looked at.
					IList<EntityController> markets = Main.GetInstance().tagQuery.Get(TagEnum.market);
					if (markets.Count < 1)
						message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_buy_market");
					else if (markets[0].IsUpgrading())
						message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_speedup_market");
					else
						message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_upgrade_market");
				}
				else
				{
					// Every resource other than gold gets the mill upgrade advice.
					message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_upgrade_mill");
				}
				GlobalMessage.Add(message);
			}

			return;
		}

		// Opening-time price for the whole amount; the lambdas reassign this captured variable as
		// the shortfall changes.
		int gemCost = BuyoutCalculator.ConvertResourcesToGems(amount);
		// The button label is built from the opening price, and onUpdate overwrites it with the
		// live price.
		string doButtonLabel = gemCost + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);

		// Marks entry into the need-resources payment funnel before the popup is shown.
		Analytics.GetEvent<PaymentEvent>().EnterFunnel("need_resources", "view_need_resources");
		// Empty title because onUpdate fills title, body and button text on each update.
		GetInstance().ShowOkClosePopupWithUpdate(string.Empty, (PopupWinController popupWinController) =>
		{
			// Shortfall net of production since opening: asking for 500 when 200 has arrived since
			// gives 500 - 200 = 300.
			int missingAmount = amount - (Main.GetInstance().pm.GetTotalStat(type) - previousAmount);
			gemCost = BuyoutCalculator.ConvertResourcesToGems(missingAmount);

			if (missingAmount > 0)
			{
				// Title, body and button show the current shortfall and its gem price, formatted
				// with delimiters.
				popupWinController.titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_resource_more");
				popupWinController.bodyLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_resource_buy"), NumericFormatter.ToDelimitedString(missingAmount), UIMarkup.GetResourceTextIcon(type));
				popupWinController.doButtonLabel.text = NumericFormatter.ToDelimitedString(gemCost) + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
			}
			else
			{
				// If player intentionally boosted his production before this, or there's a producter happening right
				// at this moment, he/she might have more than what is available right now
				popupWinController.titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_resource_enough"), UIMarkup.GetResourceTextIcon(type));
				popupWinController.bodyLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_resource_task"), UIMarkup.GetResourceTextIcon(type));
				popupWinController.doButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
			}
		}, () =>
		{
			// Check again in case someone just run out of his Gems by another popup, or he sold something
			int missingAmount = amount - (Main.GetInstance().pm.GetTotalStat(type) - previousAmount);
			// Re-priced at click time, so the charge reflects any production since the popup
			// opened.
			gemCost = BuyoutCalculator.ConvertResourcesToGems(missingAmount);

			// When missingAmount is 0 or negative, the cost from ConvertResourcesToGems is
			// compared as is, and nothing is charged or added below.
			if (Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS) < gemCost)
			{
				// Too few gems means the not-enough-crowns flow and an early return, with no
				// charge and no callback.
				GetInstance().NotEnoughCrowns();
				return;
			}

			// In an attack, gems come off the attacker model and the resource amount goes through
			// pm.OnFindNextMatch with the shortfall negated.
			if (missingAmount > 0 && Main.GetInstance().IsInAttackState())
			{
				// We still want to do simulation of the resource being added in the net event system
				Main.GetInstance().battleMgr.GetAttackerModel().SimSubtract(TagEnum.GEMS, gemCost);

				// Passes the negated shortfall as it stands; its handling is decided by
				// OnFindNextMatch.
				Main.GetInstance().pm.OnFindNextMatch(-missingAmount);
			}
			else if (missingAmount > 0)
			{
				// Outside an attack, the spend is logged first, with the gem total before the
				// deduction.
				int currentAmount	= Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
				int maxAmount		= 0;
				Analytics.Platform.SpendEvent("buy_missing", categoryName, string.Empty, TagEnum.GEMS, gemCost, objectName, objectLevel,
					missingAmount, currentAmount, maxAmount);

				// In case some other time events increase the amount of resource in x seconds, we want to be cool!
				// Deduct Gems rapidly
				Main.GetInstance().pm.SimSubtract(TagEnum.GEMS, gemCost);

				// Apply the resources rapidly
				currentAmount	= Main.GetInstance().pm.GetTotalStat(type);
				maxAmount		= Main.GetInstance().pm.GetTotalMaxStat(type);
				Analytics.Platform.EarnEvent("buy_missing", categoryName, string.Empty, type, missingAmount, 0, 0, 0, objectName, objectLevel, 0, 0,
					currentAmount, maxAmount);
				// Gems are subtracted and the resource added immediately, then the state is saved.
				Main.GetInstance().pm.SimAdd(type, missingAmount);

				// Saved right after the gem and resource change.
				Main.GetInstance().SavePlayerState();
			}

			// The caller's callback runs once nothing is missing or the charge succeeded. It is
			// skipped whenever NotEnoughCrowns returns early.
			if (callback != null)
			{
				callback();
			}

			// Reported after the callback, tagged with the resource name.
			Analytics.GetEvent<PaymentEvent>().ProductStep(Tag.GetStringFromTag(type), "click_need_resources_yes");
		}, doButtonLabel, () =>
		{
			// Declining only records the no click; nothing is charged.
			Analytics.GetEvent<PaymentEvent>().ProductStep(Tag.GetStringFromTag(type), "click_need_resources_no");
		});
	}

	/// <summary>
	/// Offers to free busy citizens so that a task needing consumed of them can start when only
	/// available are free.
	/// </summary>
	public void ShowWorkerFinishPopup(int available, int consumed)
	{
		if (okCloseWin.gameObject.activeSelf)
		{
			return;
		}

		CitizenManager citizenMgr	= Main.GetInstance().citizenManager;
		// Shortfall of workers: needing 3 with 1 free gives numNeeded = 2.
		int numNeeded				= consumed - available;
		List<EntityController> consumers;
		// Fills consumers with the entities whose work would be bought through to free workers,
		// and returns the gem price.
		int gemCost		= citizenMgr.GetCostToFreeUpWorkers(numNeeded, out consumers);

		// While RailsMgr is enabled and the initial FTUE stat is below 1, those entities are
		// finished for free and no popup appears.
		if (RailsMgr.Instance.IsEnabled() && Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) < 1)
		{
			foreach (EntityController ec in consumers)
			{
				ec.DoFreeBuyThrough();
			}
		}
		else if (!citizenMgr.CanFreeUpWorkers(numNeeded))
		{
			// When not enough workers can be freed at any price, only a global message is shown.
			GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("citizens_not_enough"), UIMarkup.buildersIcon));
		}
		else
		{
			string doButtonLabel = gemCost + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
			// A zero price shows a plain OK button instead of a gem amount.
			if (gemCost < 1)
			{
				doButtonLabel = "OK";
			}

			// Reassigns the captured available, numNeeded, gemCost and consumers each update, so
			// the confirm handler starts from fresh values as well.
			GetInstance().ShowOkClosePopupWithUpdate(string.Empty, (PopupWinController popupWinController) =>
			{
				// Workers that finished on their own since opening lower the shortfall; it can
				// reach zero while the popup is open.
				available = citizenMgr.GetNumCitizensAvailable();
				numNeeded = consumed - available;
				gemCost = citizenMgr.GetCostToFreeUpWorkers(numNeeded, out consumers);

				if (numNeeded < 1)
				{
					popupWinController.titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_free");
					popupWinController.bodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_enough");
					popupWinController.doButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
				}
				else
				{
					// Singular or plural wording follows the total needed, consumed, not the
					// shortfall.
					string citizenLabel	= consumed < 2 ? "singular" : "plural";
					string body;
					if (available < 1)
					{
						// Text when no citizen is free; otherwise the next branch reports how many
						// are needed and how many are free.
						body	= string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_none_" + citizenLabel), consumed);
					}
					else
					{
						body	= string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_only"), NumericFormatter.ToDelimitedString(consumed), NumericFormatter.ToDelimitedString(available));
					}
					popupWinController.titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_busy");
					// A zero-cost freeing shows yes; otherwise body and button both show the gem
					// price.
					if (gemCost < 1)
					{
						popupWinController.bodyLabel.text = body + " " + Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_can_free");
						popupWinController.doButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_yes");
					}
					else
					{
						popupWinController.bodyLabel.text = body + " " + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_cost"), NumericFormatter.ToDelimitedString(gemCost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
						popupWinController.doButtonLabel.text = NumericFormatter.ToDelimitedString(gemCost) + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
					}
				}
			}, () =>
			{
                // Confirmation is logged before the values are rechecked.
                Analytics.GetEvent<DialogEvent>().Confirm();

				available = citizenMgr.GetNumCitizensAvailable();
				numNeeded = consumed - available;
				gemCost = citizenMgr.GetCostToFreeUpWorkers(numNeeded, out consumers);
				// With no shortfall left, confirming does nothing further. Otherwise the price is
				// checked against gems before every listed consumer is forced through.
				if (numNeeded > 0)
				{
					if (Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS) < gemCost)
					{
						WinMgr.GetInstance().NotEnoughCrowns();
						return;
					}
					foreach (EntityController ec in consumers)
					{
						// ForceBuyThrough is the paid path, unlike the DoFreeBuyThrough used
						// during the FTUE branch above.
						ec.ForceBuyThrough();
					}
				}
            }, doButtonLabel, () =>
            {
                // Closing the popup only logs the close; no workers are freed.
                Analytics.GetEvent<DialogEvent>().Close();
			});
		}
	}

	// Also works with Troops!
	public void ShowResourceBuyAndWorkerFinishPopup(int workersNeeded, int resourceAmount, TagEnum resourceKey, Action callback)
	{
		// Short overload with empty analytics names and level 0.
		ShowResourceBuyAndWorkerFinishPopup(workersNeeded, resourceAmount, resourceKey, string.Empty, string.Empty, 0, callback);
	}

	// Also works with Troops!
	public void ShowResourceBuyAndWorkerFinishPopup(int workersNeeded, int resourceAmount, TagEnum resourceKey, string categoryName = "", string objectName = "", int objectLevel = 0, Action callback = null)
	{
		// Worker shortfall taken at call time; the popup lambdas recompute it on each update and
		// on confirm.
		CitizenManager citizenMgr	= Main.GetInstance().citizenManager;
		int available				= citizenMgr.GetNumCitizensAvailable();
		int numNeeded				= workersNeeded - available;
		
		// Do not show again again
		if (okCloseWin.gameObject.activeSelf)
		{
			// Refuses to open while okCloseWin is already in use, like the other popups on that
			// window.
			return;
		}

		// Gems as the resource end the call with no popup and no message.
		if(resourceKey == TagEnum.GEMS){
			return;
		}

		// Same storage-overflow test as ShowResourceBuyPopup, against the current total.
		if (Main.GetInstance().pm.GetMaxResourceQuantity(resourceKey) < Main.GetInstance().pm.GetTotalStat(resourceKey) + resourceAmount)
		{
			// Allow popup for the first few times buying, none after a while
			if (Main.GetInstance().pm.GetAge() > 2)
			{

				// Here the storage message starts from age 3, since the test is strictly greater
				// than 2.
				Analytics.GetEvent<DialogEvent>().GlobalMessage("resource_cant_hold", objectName, objectLevel);

				string message = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_cant_hold"), UIMarkup.GetResourceTextIcon(resourceKey)) + "\n";
				if (resourceKey == TagEnum.GOLD)
				{
					IList<EntityController> markets = Main.GetInstance().tagQuery.Get(TagEnum.market);
					if (markets.Count < 1)
						message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_buy_market");
					else if (markets[0].IsUpgrading())
						message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_speedup_market");
					else
						message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_upgrade_market");
				}
				else
				{
					message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_upgrade_mill");
				}
				GlobalMessage.Add(message);
			}

			return;
		}

		// If the workers can't be freed at all, only the global message is shown and no resources
		// are offered.
		if (!citizenMgr.CanFreeUpWorkers(numNeeded))
		{
			GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("citizens_not_enough"), UIMarkup.buildersIcon));
		}
		else
		{
			List<EntityController> consumers;
			// Opening price is the worker price plus the full resource amount in gems, for example
			// 10 for workers plus 25 for the resource gives a button of 35.
			int gemCost					= citizenMgr.GetCostToFreeUpWorkers(numNeeded, out consumers) + BuyoutCalculator.ConvertResourcesToGems(resourceAmount);
			// Snapshot used below to subtract production that arrives while the popup is open.
			int previousAmount			= Main.GetInstance().pm.GetTotalStat(resourceKey);
			string doButtonLabel		= gemCost + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);

			Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", objectName, objectLevel);
			// Each update recomputes both shortfalls; the price starts from the worker part, and
			// the resource part is added only when resources are still missing.
			GetInstance().ShowOkClosePopupWithUpdate(string.Empty, (PopupWinController popupWinController) =>
			{
				available = citizenMgr.GetNumCitizensAvailable();
				numNeeded = workersNeeded - available;
				// Resource shortfall net of production since opening, as in the resource-only
				// popup.
				int missingAmount = resourceAmount - (Main.GetInstance().pm.GetTotalStat(resourceKey) - previousAmount);
				gemCost = citizenMgr.GetCostToFreeUpWorkers(numNeeded, out consumers);

				// With no resource missing, the text reduces to the worker-only wording; both
				// missing gives the combined message.
				if (missingAmount < 1)
				{
					if (numNeeded < 1)
					{
						popupWinController.titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_free");
						popupWinController.bodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_enough");
						popupWinController.doButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
					}
					else
					{
						string citizenLabel	= workersNeeded < 2 ? "singular" : "plural";
						string body;
						if (available < 1)
						{
							body	= string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_none_" + citizenLabel), workersNeeded);
						}
						else
						{
							body	= string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_only"), NumericFormatter.ToDelimitedString(workersNeeded), NumericFormatter.ToDelimitedString(available));
						}
						popupWinController.titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_busy");
						if (gemCost < 1)
						{
							popupWinController.bodyLabel.text = body + " " + Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_can_free");
							popupWinController.doButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_yes");
						}
						else
						{
							popupWinController.bodyLabel.text = body + " " + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_cost"), NumericFormatter.ToDelimitedString(gemCost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
							popupWinController.doButtonLabel.text = NumericFormatter.ToDelimitedString(gemCost) + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
						}
					}
				}
				else
				{
					// The price grows by the gem cost of the remaining resource shortfall before
					// the labels are set.
					gemCost += BuyoutCalculator.ConvertResourcesToGems(missingAmount);
					if (numNeeded < 1)
					{
						popupWinController.titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_resource_more");
						popupWinController.bodyLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_resource_buy"), NumericFormatter.ToDelimitedString(missingAmount), UIMarkup.GetResourceTextIcon(resourceKey));
						popupWinController.doButtonLabel.text = NumericFormatter.ToDelimitedString(gemCost) + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
					}
					else
					{
						// Wording follows the worker shortfall here, unlike the worker-only
						// wording, which uses the total needed.
						string citizenLabel = numNeeded < 2 ? "singular" : "plural";
						popupWinController.titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_resource"), UIMarkup.GetResourceTextIcon(resourceKey));
						popupWinController.bodyLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_citizen_resource_buy_" + citizenLabel), NumericFormatter.ToDelimitedString(missingAmount), UIMarkup.GetResourceTextIcon(resourceKey), numNeeded);
						popupWinController.doButtonLabel.text = NumericFormatter.ToDelimitedString(gemCost) + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
					}
				}
			}, () =>
			{
				// At click time both parts are re-priced, and the combined total must be
				// affordable before anything is done.
				Analytics.GetEvent<DialogEvent>().Confirm();

				// Check again in case someone just run out of his Gems by another popup, or he sold something
				available = citizenMgr.GetNumCitizensAvailable();
				numNeeded = workersNeeded - available;
				int missingAmount = resourceAmount - (Main.GetInstance().pm.GetTotalStat(resourceKey) - previousAmount);
				int resourceGemCost = BuyoutCalculator.ConvertResourcesToGems(missingAmount);
				int citizenGemCost = citizenMgr.GetCostToFreeUpWorkers(numNeeded, out consumers);
				// Failing the check stops before any worker is freed or any resource is bought, so
				// the two parts never apply one without the other.
				if (Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS) < resourceGemCost + citizenGemCost)
				{
					GetInstance().NotEnoughCrowns();
					return;
				}
				// Workers are forced through first, then the missing resource is bought with its
				// own gem cost.
				if (numNeeded > 0)
				{
					foreach (EntityController ec in consumers)
					{
						ec.ForceBuyThrough();
					}
				}
				// Only the resource part is logged as a spend here; freeing the workers goes
				// through ForceBuyThrough.
				if (missingAmount > 0)
				{
					int currentAmount	= Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
					int maxAmount		= 0;
					Analytics.Platform.SpendEvent("buy_missing", "resource", string.Empty, TagEnum.GEMS, resourceGemCost, objectName, objectLevel,
						missingAmount, currentAmount, maxAmount);

					// In case some other time events increase the amount of resource in x seconds, we want to be cool!
					// Deduct Gems rapidly
					Main.GetInstance().pm.SimSubtract(TagEnum.GEMS, resourceGemCost);

					// Apply the resources rapidly
					currentAmount	= Main.GetInstance().pm.GetTotalStat(resourceKey);
					maxAmount		= Main.GetInstance().pm.GetTotalMaxStat(resourceKey);
					Analytics.Platform.EarnEvent("buy_missing", "resource", string.Empty, resourceKey, missingAmount, 0, 0, 0, objectName, objectLevel, 0, 0,
						currentAmount, maxAmount);
					// Gems are subtracted and the resource added immediately; the callback then
					// runs in every path past the gem check.
					Main.GetInstance().pm.SimAdd(resourceKey, missingAmount);
				}

				if (callback != null)
				{
					callback();
				}
			}, doButtonLabel, () =>
			{
				Analytics.GetEvent<DialogEvent>().Close();
			});
		}
	}
#region Display Flags
	
	/// <summary>
	/// Closes all windows before showing the name picker.
	/// </summary>
	public void ShowPickNameWin()
	{
		CloseUIs();
		pickNameWin.Show();
	}

    /// <summary>
    /// Most of these calls test their field first and so load nothing. HideSpecialDeal,
    /// HideResearchComplete, CloseAllianceManagerWin, HidePopupWins outside world initialization,
    /// and the HUD call go through properties, so the first CloseUIs loads them. Several hides also
    /// turn main-camera rendering back on, which is why callers turn it off afterwards.
    /// </summary>
    public void CloseUIs( )
    {
        HideTrainTroops( );
        HideMarketAndCancelPurchases( );
        HideTradeWin( );
        HideQuestWin( );
        HideAchievementWin( );
        HideInfoWin( );
        HideInfoWinTradeItem( );
        HideUpgradeWin( );
        HideResearchTroopsWin( );
        HideLibraryWin( );
        HideTrainGeneral( );
        HideTrainSpells( );
        HideChatWin( );
        HideCombatSelectWin( );
        HideAttackHistoryWin( );
		HideAttackHistoryLoginWin();
        HideLeaderboard( );
        HideCreditsWin( );
        HideVaultWin( );
        HidePopupWins( );
        HideFTUEDropTroops( );
        HideBattleWin( );
        HideReplayHud( );
        HideReplayResultWin( );
        HideDonatedTroopsWin( );
        HideSettingsWin( );
        HideSpecialDeal( );
        HideResearchComplete( );
		CloseAllianceManagerWin();
        HidePlayerInfoWin( );
        // Reads hudWin, so this loads the HUD before closing its inventory window.
        hudWin.CloseInventoryWin( );
		HideLinkDeviceWin();
    }
#endregion
	/// <summary>
	/// Forwards to the HUD, which holds the inventory window.
	/// </summary>
	public void UpdateInventoryWin()
	{
		hudWin.UpdateInventoryWin();
	}

	public void StopSpecialDeal()
	{
		hudWin.StopSpecialDeal();
	}

	/// <summary>
	/// Destroys every registered window and controller object immediately and empties both lists.
	/// Null checks skip entries that were already destroyed, for example a child that went away
	/// with its parent. Window fields are left set, but Unity treats destroyed objects as null, so
	/// properties reload on next use.
	/// </summary>
	public void DestroyAll()
	{	
		for( int i = 0; i < m_registeredWindows.Count; ++i )
		{
			GameObject window = m_registeredWindows[i];
			if( window != null )
			{
				// DestroyImmediate removes the object at once instead of at the end of the frame,
				// so later code in the same frame no longer sees it.
				NGUITools.DestroyImmediate( window );
				window = null;
			}
		}
		m_registeredWindows.Clear( );

		for( int i = 0; i < m_registeredControllers.Count; ++i )
		{
			MonoBehaviour controller = m_registeredControllers[i];
			if( controller != null )
			{
				NGUITools.DestroyImmediate( controller.gameObject );
				controller = null;
			}
		}
		m_registeredControllers.Clear( );
	}

	/// <summary>
	/// Skipped during world initialization; otherwise the ok-close, ok-cancel and confirm popups
	/// are closed, loading each one first if needed.
	/// </summary>
	private void HidePopupWins( )
	{
		if( GlobalVars.isInWorldInitialization == false )
		{
			okCloseWin.CloseAll( );
			okCancelWin.CloseAll( );
			confirmWin.CloseAll( );
		}
	}

	/// <summary>
	/// Counts only the ok-cancel, ok-close and account sync windows, and only when loaded and
	/// active in the hierarchy.
	/// </summary>
	public bool IsPopupUp()
	{
		if( m_okCancelWin != null && m_okCancelWin.gameObject.activeInHierarchy ) return true;

		if( m_okCloseWin != null && m_okCloseWin.gameObject.activeInHierarchy ) return true;

		if( m_accountSyncWin != null && m_accountSyncWin.gameObject.activeInHierarchy ) return true;

		return false;
	}

	/// <summary>
	/// Passes the messages to the window's Init, then activates it directly rather than through
	/// SetActiveAnimated.
	/// </summary>
	public void ShowLevelUpWin(string message, string rewardMessage)
	{
		levelUpWin.Init(message, rewardMessage);
		levelUpWin.gameObject.SetActive(true);
	}

	/// <summary>
	/// Closes others, shows the vault with the entity, then activates it.
	/// </summary>
	public void ShowVaultWin(EntityController ec)
	{
		CloseUIs();
		vaultWin.Show(ec);
		SetActiveAnimated(vaultWin.gameObject, true);
	}

	public void HideVaultWin()
	{
		if(m_vaultWin == null)
		{
			return;
		}
		SetActiveAnimated(vaultWin.gameObject, false);
	}

	/// <summary>
	/// Activates before Show so the window receives the age while active.
	/// </summary>
	public void ShowComingSoonAgeWin(int age)
	{
		SetActiveAnimated(comingSoonAgeWin.gameObject, true);
		comingSoonAgeWin.Show(age);
	}

	/// <summary>
	/// Does nothing until the initial FTUE stat is above 0. Otherwise it logs the funnel step and
	/// asks whether to go buy crowns, logging yes or no.
	/// </summary>
	public void NotEnoughCrowns()
	{
		if (Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0)
		{
			string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_crown_title");
			string body = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_buy_crowns");

			Analytics.GetEvent<PaymentEvent>().EnterFunnel("need_resources", "view_not_enough_crowns");
			ShowYesNoPopup(title, body, () =>
			{
				Analytics.GetEvent<PaymentEvent>().Step("click_not_enough_crowns_yes");
				NotEnoughCrownHelper();
			}, () =>
			{
				Analytics.GetEvent<PaymentEvent>().Step("click_not_enough_crowns_no");
			});

		}
	}

	/// <summary>
	/// Starts a loading bar with a 10-second estimate, brings up the loading and globe windows,
	/// lets loaded globe and library windows reset, and hides the AFK popup.
	/// </summary>
	public void OnSoftReset()
	{
		GetInstance().RegisterLoadingBar(10f);

		// Start loading snake - everything we need is already in memory from the first load.
		// @see GlobalMessage
		GetInstance().SetLoadingWinActiveGameStart(true);
		GetInstance().SetLoadingGlobeWinActive(true);

		if (m_loadingGlobeWin != null)
		{
			GetInstance().loadinGlobeWin.OnSoftReset();
		}

		// The library resets only when loaded and when it reports it can be soft-reset.
		if (m_libraryWin != null && GetInstance().libraryWin.CanBeSoftReset())
		{
			GetInstance().libraryWin.OnSoftReset();
		}

		HideAfkWin();
	}

	/// <summary>
	/// In an attack, first returns home and passes itself as the callback, so the second call, no
	/// longer in an attack, opens the crown purchase window.
	/// </summary>
	private void NotEnoughCrownHelper()
	{
		if (Main.GetInstance().IsInAttackState())
		{
			Main.GetInstance().GoHomeFromBattle(NotEnoughCrownHelper);
		}
		else
		{
			GetInstance().ShowPurchaseCrowns();
		}
	}

	/// <summary>
	/// Scales the sprite to a fraction of its pixel-perfect size. All three scale components are
	/// multiplied, so a scale of (64, 64, 1) with 0.5 becomes (32, 32, 0.5).
	/// </summary>
	public static void MakePixelPerfectTimesPercent(UISprite sprite, float percent = 1f)
	{
		sprite.MakePixelPerfect();
		Vector3 oldScale = sprite.transform.localScale;
		oldScale *= percent;
		sprite.transform.localScale = oldScale;
	}

	/// <summary>
	/// Show and hide both go through the debugWin property, so hiding a never-opened debug window
	/// loads it first.
	/// </summary>
	public void ShowDebugWin()
	{
		SetActiveAnimated(debugWin.gameObject, true);
	}

	public void HideDebugWin()
	{
		SetActiveAnimated(debugWin.gameObject, false);
	}
}
