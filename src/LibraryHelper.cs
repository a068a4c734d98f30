/*
 * Tracks one entity's library research: the set of researched tech ids, the single tech in
 * progress and its start time, driven by a three-state machine (idle, researching, finished
 * researching). InitOnceOnCreateNew must run first, since it creates the set, the state machine,
 * the overlay and the pick that nearly every other method uses; LoadObject then restores them from
 * a saved dictionary. StartLibraryResearch charges the cost and requests the researching state;
 * FixedUpdate ticks the machine, whose tick handler requests the finished state once the time runs
 * out. FinishResearch, InstantResearch and DoBuyThrough record a tech and apply its non-persistent
 * deltas. FixedUpdate also shows a periodic research reminder over the entity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class LibraryHelper {

  /// <summary>
  /// These strings are compared against the machine's states and written into the save as
  /// "nextState", so LoadObject only recognises saved states that match these exact values.
  /// </summary>
  public static string STATE_IDLE = "idle";
  public static string STATE_RESEARCHING = "researching";
  public static string STATE_FINISHED_RESEARCHING = "finished_researching";

  private EntityController ec;
  /// <summary>
  /// Created only in InitOnceOnCreateNew, so Reset, TechAvailable and HasResearchedTech must not be
  /// called before it.
  /// </summary>
  private HashSet<string> m_researchedTechs;
  /// <summary>
  /// Only the id is kept; cost and time are looked up in Main.gameConfig.techs whenever needed. It
  /// is null whenever nothing is being researched.
  /// </summary>
  private LibraryTech m_techBeingResearched;
  /// <summary>
  /// Main.getTime() at the start of research. Elapsed and remaining time are both derived from it,
  /// and it is saved as an invariant-culture string.
  /// </summary>
  private double m_researchStartTime;
  private StateMachine m_stateMachine;

  private Overlay m_overlay;

  /// <summary>
  /// The reminder fires once Main.getTime() exceeds this start time by m_reminderInterval. Each
  /// check that comes due adds GlobalVars.ReminderTime to the interval, so with a ReminderTime of
  /// 60 the checks come 60, 120, then 180 time units apart. Opening the library window starts the
  /// interval again at one ReminderTime.
  /// </summary>
  private double m_reminderStartTime;
  private double m_reminderInterval;
  /// <summary>
  /// Set when the random roll skips a due reminder, so that the next due check always shows it.
  /// </summary>
  private bool m_force = false;

  private GuitarPickController m_guitarPick;

  /// <summary>
  /// Makes sure ProcessCurrentTechs runs only once, on the first FixedUpdate, unless
  /// OnNewWorldWakeup has already run it.
  /// </summary>
  private bool m_techsProcessed = false;

  public LibraryHelper(EntityController ec) {
    this.ec = ec;
  }

  #region Reset Methods

  /// <summary>
  /// Depends on InitOnceOnCreateNew, because the set and the state machine are dereferenced here
  /// without null checks.
  /// </summary>
  public void Reset() {    
    m_researchedTechs.Clear();
    m_techBeingResearched = null;
    m_researchStartTime = 0;

    m_reminderInterval = GlobalVars.ReminderTime;
    m_reminderStartTime = Main.getTime();

    m_techsProcessed = false;

    m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;

    if (m_guitarPick != null) {
      Util.DisableGameObject(m_guitarPick.gameObject);
    }

    if (m_overlay != null) {
      m_overlay.SetProgressBarActive(false, TagEnum.progress_bar_research);
    }

  }

  #endregion

  #region GuitarPick Methods

  /// <summary>
  /// Adds no research action while the entity is upgrading or at level 0. The action opens the
  /// library window and restarts the reminder timer at the base interval, just as a double tap
  /// does.
  /// </summary>
  public void FillActionIconDataList(List<ActionIconData> actionIconDataList) {
    // Don't in the middle of upgrade
    if (ec.IsUpgrading() || ec.GetLevel() == 0) {
      return;
    }
    ActionIconData aid = new ActionIconData();
    aid.id = "action_research";
    aid.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_research");
    aid.icon = "research";
    aid.action = () => {
      WinMgr.GetInstance().ShowLibraryWin(ec);
      m_reminderInterval = GlobalVars.ReminderTime;
      m_reminderStartTime = Main.getTime();
    };
    actionIconDataList.Add(aid);
  }

  public void DoDoubleTapAction() {
    // Don't in the middle of upgrade
    if (ec.IsUpgrading() || ec.GetLevel() == 0) {
      return;
    }
    WinMgr.GetInstance().ShowLibraryWin(ec);
    m_reminderInterval = GlobalVars.ReminderTime;
    m_reminderStartTime = Main.getTime();
  }

  #endregion

  #region ComponentLifecycle Methods

  /// <summary>
  /// The one-time delta processing runs even away from home. The state machine and the reminders
  /// advance only at a peaceful home.
  /// </summary>
  public void FixedUpdate() {
    if (!m_techsProcessed) {
      m_techsProcessed = true;
      ProcessCurrentTechs();
    }
    if (!Main.GetInstance().IsAtPeacefulHome()) {
      return;
    }

    m_stateMachine.Tick();
    if (Main.GetInstance().IsAtPeacefulHome() && ec.GetLevel() > 0 && !ec.IsUpgrading()) {
      if (Main.getTime() - m_reminderStartTime > m_reminderInterval) {
        // A reminder is only shown when nothing is being researched, some tech is affordable and
        // some unresearched tech is level-unlocked. The interval still grows even when no reminder
        // is shown.
        if (!IsResearching() && CanAffordTech() && TechAvailable()) {
          int randomVal = Util.RandomRange(0, 100);
          // A roll below 85 shows the reminder. Any other roll skips it and sets m_force, so two
          // reminders are never skipped in a row.
          if (m_force || randomVal < 85) {
            BubbleText.Fire(Main.GetInstance().miscMessagesMgr.GetWithLoc("reminder_research"), ec, new Color(1.0f, 1.0f, 0.25f, 1.0f));
            m_force = false;
          } else {
            m_force = true;
          }
        }
        m_reminderInterval += GlobalVars.ReminderTime;
        m_reminderStartTime = Main.getTime();
      }
    }
  }

  /// <summary>
  /// Refreshes the progress bar every frame while researching. The guard covers frames before
  /// InitOnceOnCreateNew has created the machine.
  /// </summary>
  public void Update() {
    if (m_stateMachine != null && m_stateMachine.currentState == STATE_RESEARCHING) {
      UpdateProgressBar();
    }
  }

  public void OnNewWorldWakeup() {
    m_techsProcessed = true;
    ProcessCurrentTechs();
  }

  #endregion

  #region Public Accessors

  public bool IsResearching() {
    return m_stateMachine.currentState == STATE_RESEARCHING;
  }

  /// <summary>
  /// Returns true if any configured tech has all its LEVEL requirements at or below the player's
  /// age from pm.GetAge, has at least one TECH requirement already researched, and costs no more
  /// than the entity's current total of the cost stat. A tech with no TECH requirement never
  /// counts, and already-researched techs are not excluded. Int32.Parse throws if a LEVEL value is
  /// not an integer.
  /// </summary>
  public bool CanAffordTech() {
    foreach (TechConfig tech in Main.gameConfig.techs.Values) {
      bool found = true;
      bool learnedPrevious = false;
      foreach (KeyValuePair<string, string> requirement in tech.requirements) {
        switch (requirement.Key) {
        case "TECH":
          if (m_researchedTechs != null && m_researchedTechs.Contains(requirement.Value)) {
            learnedPrevious = true;
          }
          break;
        case "LEVEL":
          if (Main.GetInstance().pm.GetAge() < Int32.Parse(requirement.Value)) {
            found = false;
          }
          break;
        default:
          break;
        }
      }
      if (found && learnedPrevious) {
        if (ec.pm.GetTotalStat(tech.GetCost().Key) >= tech.GetCost().Value) {
          return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Both flags are set only inside the unresearched branch. In effect this returns true as soon as
  /// some unresearched tech has a LEVEL requirement at or below the entity's level.
  /// </summary>
  private bool TechAvailable() {
    bool firstTechShown = true;
    bool techLevelUnlocked = false;
    foreach (TechConfig tech in Main.gameConfig.techs.Values) {
      if (!m_researchedTechs.Contains(tech.id)) {
        if (firstTechShown) {
          firstTechShown = false;
        }
        foreach (KeyValuePair<string, string> requirement in tech.requirements) {
          if (requirement.Key == "LEVEL" && ec.GetLevel() >= Int32.Parse(requirement.Value) && !techLevelUnlocked) {
            techLevelUnlocked = true;
          }
        }
      }
      if (!firstTechShown && techLevelUnlocked) {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// The result goes negative once the research is overdue. For example, a 5-minute tech with 320
  /// seconds elapsed returns -20, and the tick handler treats any value of zero or below as done.
  /// </summary>
  public float GetResearchTimeLeft() {
    double timeSoFar = Main.getTime() - m_researchStartTime;
    double totalTime = GetBaseResearchTime() - timeSoFar;
    return (float) totalTime;
  }

  /// <summary>
  /// Multiplies GetTime() by 60, so GetTime() is read as minutes and the result is in seconds.
  /// Returns 0 when nothing is being researched.
  /// </summary>
  public double GetBaseResearchTime() {
    if(m_techBeingResearched == null) return 0;
    TechConfig tc = Main.gameConfig.techs[m_techBeingResearched.id];
    return tc.GetTime() * 60;
  }

  public LibraryTech GetTechBeingResearched() {
    return m_techBeingResearched;
  }

  /// <summary>
  /// Requires a tech in progress, since its id is read for the log entry. The refund is computed
  /// and credited before m_techBeingResearched is cleared, because GetRefund looks up that tech.
  /// The analytics entry records the refund as a negative spend.
  /// </summary>
  public void CancelResearch() {
    int preStat = ec.pm.GetTotalStat(GetRefund().Key);
    int maxStat = ec.pm.GetTotalMaxStat(GetRefund().Key);
    Analytics.Platform.SpendEvent("start", "tech_track", string.Empty, GetRefund().Key,
      -GetRefund().Value, m_techBeingResearched.id,
      0, -1, preStat, maxStat);
    ec.pm.SimAdd(GetRefund().Key, GetRefund().Value);

    m_stateMachine.nextState = STATE_IDLE;

    m_overlay.SetProgressBarActive(false, TagEnum.progress_bar_research);
    m_techBeingResearched = null;
    m_reminderStartTime = Main.getTime();
    ec.CancelCurrentSpeedUpRequest();
    ec.ResetTends();
    Main.GetInstance().UpdateEntity(ec);
    Main.GetInstance().SavePlayerState();
  }

  /// <summary>
  /// Refunds the full cost if less than GlobalVars.FREE_CANCEL_BUFFER has elapsed since the start,
  /// and otherwise half the cost with integer division. For example, a cost of 101 refunds 101
  /// inside the buffer and 50 after it.
  /// </summary>
  public KeyValuePair<TagEnum, int>GetRefund() {
    KeyValuePair<TagEnum, int> refundPair;
    int cancelTimekeeper = 2;
    // Base time minus time left is simply the time elapsed, now minus m_researchStartTime.
    if (GetBaseResearchTime() - GetResearchTimeLeft() < GlobalVars.FREE_CANCEL_BUFFER) {
      cancelTimekeeper = 1;
    }
    TechConfig tc = Main.gameConfig.techs[m_techBeingResearched.id];
    refundPair = new KeyValuePair<TagEnum, int>(tc.GetCost().Key, tc.GetCost().Value / cancelTimekeeper);
    return refundPair;
  }

  /// <summary>
  /// Called with no tech in progress, it only logs. Otherwise it records the tech, applies its
  /// deltas with an XP bubble and requests idle. The config lookup for validateMarbleBags must come
  /// before the tech is cleared.
  /// </summary>
  public void FinishResearch() {
    if (m_techBeingResearched == null) {
      DBG.Log("Trying to research tech without one being set", DBG.LogSeverity.INFO);
      return;
    }

    m_overlay.SetProgressBarActive(false, TagEnum.progress_bar_research);

    m_researchedTechs.Add(m_techBeingResearched.id);

    ProcessNonPersistentLevelDelta(m_techBeingResearched.id, true);

    m_stateMachine.nextState = STATE_IDLE;
    if (Main.gameConfig.techs[m_techBeingResearched.id].validateMarbleBags) {
      ec.pm.ResetLuckyMarbleBag(TagEnum.combat);
      ec.pm.ResetLuckyMarbleBag(TagEnum.combat_4stars);
      ec.pm.ResetLuckyMarbleBag(TagEnum.combat_5stars);
    }
    m_techBeingResearched = null;

    QuestMgr.AddLifetimeStat(TagEnum.library_research, 1);

    m_reminderStartTime = Main.getTime();

    if (m_guitarPick != null) {
      Util.DisableGameObject(m_guitarPick.gameObject);
    }
    Main.GetInstance().UpdateEntity(ec);
  }

  /// <summary>
  /// The progress is clamped to 1. For example, with a total of 300 seconds, 150 seconds elapsed
  /// gives 0.5 and 400 seconds elapsed gives 1.0. The label shows the remaining seconds, rounded.
  /// </summary>
  private void UpdateProgressBar() {
    if (m_overlay.progressBar == null) {
      return;
    }
    double timeSoFarSeconds = Main.getTime() - m_researchStartTime;
    double totalTimeSeconds = GetBaseResearchTime();
    // Prevents division by zero when no tech is set.
    if(totalTimeSeconds <= 0) return;
    float progress = (float) (Math.Min(timeSoFarSeconds, totalTimeSeconds) / totalTimeSeconds);
    m_overlay.progressBar.GetComponent<UISlider>().value = progress;

    m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(Math.Round(totalTimeSeconds - timeSoFarSeconds)));
  }

  #endregion

  #region Serialization Methods

  /// <summary>
  /// Builds all the per-entity state and registers the state handlers. It must run before Reset,
  /// FixedUpdate or LoadObject.
  /// </summary>
  public void InitOnceOnCreateNew() {
    m_researchedTechs = new HashSet<string>();
    m_overlay = ec.GetOverlayComponent();
    
    m_guitarPick = Util.AttachGuitarpickToGameObject(ec, GuitarPick.Icon.Library);

    m_stateMachine = new StateMachine();
    m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
    
    m_stateMachine.register(STATE_IDLE, StateMachine.ON_ENTER, () => {});

    // On entering research, the overlay's progress bar is updated, shown and given the research
    // icon.
    m_stateMachine.register(STATE_RESEARCHING, StateMachine.ON_ENTER, () => {
      this.UpdateProgressBar();
      m_overlay.SetProgressBarActive(true, TagEnum.progress_bar_research);
      m_overlay.SetProgressBarIcon("research", "isSpriteBook");
      m_overlay.progressBar.GetComponent<UISlider>().value = (float)m_researchStartTime;
    });

    // Runs from m_stateMachine.Tick() in FixedUpdate, which happens only at a peaceful home. When
    // time runs out it hides the bar and requests the finished state.
    m_stateMachine.register(STATE_RESEARCHING, StateMachine.ON_TICK, () => {
      float timeLeft = GetResearchTimeLeft();
      if (timeLeft <= 0) {
        m_overlay.SetProgressBarActive(false, TagEnum.progress_bar_research);
        m_stateMachine.nextState = STATE_FINISHED_RESEARCHING;

        Main.GetInstance().UpdateEntity(ec);
      }
    });

    // Only at a peaceful home, it shows the pick, creating one if needed. If the library window is
    // open, it toggles the window and calls ec.DoHarvest() at once.
    m_stateMachine.register(STATE_FINISHED_RESEARCHING, StateMachine.ON_ENTER, () => {
      if (Main.GetInstance().IsAtPeacefulHome()) {
        EnsureGuitarPick();
        Util.EnableGameObject(m_guitarPick.gameObject);
        LibraryTreeWinController wc = WinMgr.GetInstance().libraryWin;
        if (wc.gameObject.activeSelf) {
          WinMgr.GetInstance().ToggleLibrary();
          ec.DoHarvest();
        }
      }
    });
  }

  /// <summary>
  /// Recreates a missing pick with the Gold icon rather than the Library icon used at creation.
  /// </summary>
  private void EnsureGuitarPick() {
    if (m_guitarPick == null) {
      m_guitarPick = Util.AttachGuitarpickToGameObject(ec, GuitarPick.Icon.Gold);
    }
  }

  /// <summary>
  /// Unlike ShouldHarvestOnTap, this also requires a peaceful home.
  /// </summary>
  public bool CanHarvest() {
    if (!Main.GetInstance().IsAtPeacefulHome()) {
      return false;
    }
    if (m_stateMachine.currentState == STATE_FINISHED_RESEARCHING) {
      return true;
    }
    return false;
  }

  public bool ShouldHarvestOnTap() {
    if (m_stateMachine.currentState == STATE_FINISHED_RESEARCHING) {
      return true;
    }
    return false;
  }


  /// <summary>
  /// Reapplies the non-persistent deltas of every researched tech, with no bubble text. FixedUpdate
  /// and OnNewWorldWakeup run it once between them.
  /// </summary>
  private void ProcessCurrentTechs() {
    foreach (string techId in m_researchedTechs) {
      ProcessNonPersistentLevelDelta(techId);
    }
  }

  /// <summary>
  /// Every delta is added to the entity's non-persistent stats, but a bubble is shown only for XP
  /// deltas and only when showMsg is true.
  /// </summary>
  private void ProcessNonPersistentLevelDelta(string techId, bool showMsg=false) {
    if (Main.gameConfig.techs[techId].nonPersistentDeltas != null) {
      foreach (DeltaConfig delta in Main.gameConfig.techs[techId].nonPersistentDeltas) {
        ec.pm.AddNonPersistent(delta.tag, delta.GetAmount());
        if (showMsg && (delta.tag == TagEnum.XP)) {
          String str = NumericFormatter.ToDelimitedString(delta.GetAmount());
          str = str + UIMarkup.xpIcon;
          ec.AddBubbleText(str);
        }
      }
    }
  }

  /// <summary>
  /// Returns true when the entity is not upgrading, every LEVEL requirement is at or below its
  /// level, and the tech either has no TECH requirement or at least one of them is researched. For
  /// example, TECH a plus TECH b with only a researched passes. Cost and any research already in
  /// progress are not checked here.
  /// </summary>
  public bool CanStartLibraryResearch(TechConfig tech) {
    if (ec.IsUpgrading()) {
      return false;
    }

    bool learnedPrevious = false;
    int requirementCount = 0;
    bool found = true;

    foreach (KeyValuePair<string, string> requirement in tech.requirements) {
      switch (requirement.Key) {
      case "TECH":
        if (m_researchedTechs != null && m_researchedTechs.Contains(requirement.Value)) {
          learnedPrevious = true;
        }
        requirementCount += 1;
        break;
      case "LEVEL":
        if (ec.GetLevel() < Int32.Parse(requirement.Value)) {
          found = false;
        }
        break;
      default:
        break;
      }
    }

    if (requirementCount < 1) {
      learnedPrevious = true;
    }

    return learnedPrevious && found;
  }

  public bool HasResearchedTech(TechConfig tech) {
    return m_researchedTechs.Contains(tech.id);
  }

  /// <summary>
  /// Performs no checks of its own. It charges the full cost, records the start time and requests
  /// the researching state, then updates the entity and saves.
  /// </summary>
  public void StartLibraryResearch(TechConfig tech) {
    m_stateMachine.nextState = STATE_RESEARCHING;
    m_researchStartTime = Main.getTime();

    m_techBeingResearched = new LibraryTech(tech.id);
    int preStat = ec.pm.GetTotalStat(tech.GetCost().Key);
    int maxStat = ec.pm.GetTotalMaxStat(tech.GetCost().Key);
    Analytics.Platform.SpendEvent("start", "tech_track", string.Empty, tech.GetCost().Key,
      tech.GetCost().Value, tech.id,
      0, 1, preStat, maxStat);
    ec.pm.SimSubtract(tech.GetCost().Key, tech.GetCost().Value);
    Main.GetInstance().UpdateEntity(ec);
    Main.GetInstance().SavePlayerState();
  }

  /// <summary>
  /// There are three cases. The tech in progress finishes normally; an unresearched, unstarted tech
  /// is granted directly with the same side effects as FinishResearch; an already researched tech
  /// is left unchanged. The player state is saved in every case.
  /// </summary>
  public void InstantResearch(TechConfig tech) {
    if (GetTechBeingResearched() != null && GetTechBeingResearched().id == tech.id) {
      // If we're researching this tech, just complete like normal
      FinishResearch();
    } else if(!m_researchedTechs.Contains(tech.id)) {
      // If we aren't researching this tech, activate it now
      m_researchedTechs.Add(tech.id);
      ProcessNonPersistentLevelDelta(tech.id, true);

      // We need to run these here too
      QuestMgr.AddLifetimeStat(TagEnum.library_research, 1);
      if (tech.validateMarbleBags) {
        ec.pm.ResetLuckyMarbleBag(TagEnum.combat);
        ec.pm.ResetLuckyMarbleBag(TagEnum.combat_4stars);
        ec.pm.ResetLuckyMarbleBag(TagEnum.combat_5stars);
      }

      Main.GetInstance().UpdateEntity(ec);
    }
    // Otherwise we're researching another tech, so we won't instantly unlock it

    Main.GetInstance().SavePlayerState();
  }

  /// <summary>
  /// Also requires nextState to still be researching, so buy-through is refused once the tick has
  /// requested the finished state.
  /// </summary>
  public bool CanBuyThrough() {
    if (m_stateMachine.currentState == STATE_RESEARCHING && m_stateMachine.nextState == STATE_RESEARCHING) {
      return GetBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
    }
    return false;
  }

  /// <summary>
  /// The cost is derived from the current time left, so it shrinks as the research runs.
  /// </summary>
  public int GetBuyThroughCost() {
    return BuyoutCalculator.ConvertTimeToGems(GetResearchTimeLeft(), true);
  }

  /// <summary>
  /// The gems are logged and deducted while the tech is still set; FinishResearch then clears it.
  /// </summary>
  public void DoBuyThrough() {
    int preStat = ec.pm.GetTotalStat(TagEnum.GEMS);
    Analytics.Platform.SpendEvent("finish", "tech_track", string.Empty, TagEnum.GEMS,
      GetBuyThroughCost(), m_techBeingResearched.id,
      0, 1, preStat, 0);
    ec.pm.SimSubtract(TagEnum.GEMS, GetBuyThroughCost());
    Main.GetInstance().SavePlayerModel();
    FinishResearch();
  }

  #endregion

  #region Helper Methods

  /// <summary>
  /// Uses only the first LEVEL requirement of each tech, and a tech with none counts as level 0.
  /// For example, GetTechUnlocks(0) also returns every tech that has no LEVEL requirement.
  /// </summary>
  public List<string> GetTechUnlocks(int level) {
    List<string> techUnlocks = new List<string>();
    foreach (TechConfig tech in Main.gameConfig.techs.Values) {
      int techLevelReq = 0;
      foreach (KeyValuePair<string, string> requirement in tech.requirements) {
        if (requirement.Key == "LEVEL") {
          techLevelReq = System.Convert.ToInt32(requirement.Value);
          break;
        }
      }
      if (techLevelReq == level) {
        techUnlocks.Add(tech.id);
      }
    }
    return techUnlocks;
  }

  /// <summary>
  /// A linear scan that returns the last matching tech, or null if none matches.
  /// </summary>
  public TechConfig GetTech(string techID) {
    TechConfig techNeeded = null;
    foreach (TechConfig tech in Main.gameConfig.techs.Values) {
      if (tech.id == techID) {
        techNeeded = tech;
      }
    }
    return techNeeded;
  }

  #endregion

  /// <summary>
  /// Saves nextState rather than currentState, so a transition requested but not yet ticked is
  /// kept. An empty string stands for no tech in progress.
  /// </summary>
  public object GetSaveObject() {
    Dictionary<string, object> state = new Dictionary<string, object>();
    if(m_techBeingResearched == null) state["m_techBeingResearched"] = string.Empty;
    else state["m_techBeingResearched"] = m_techBeingResearched.id;
    state["m_researchStartTime"] = m_researchStartTime.ToString(CultureInfo.InvariantCulture);
    state["nextState"] = m_stateMachine.nextState;
    state["m_researchedTechs"] = LibraryTech.GetSaveObjects(m_researchedTechs);
    return state;
  }

  /// <summary>
  /// Requires InitOnceOnCreateNew first. A saved "empty" state becomes idle, and a researching or
  /// finished state with no saved tech id is forced back to idle.
  /// </summary>
  public void LoadObject(object obj) {
    Dictionary<string, object> state = obj as Dictionary<string, object>;
    m_stateMachine.nextState = (string) state["nextState"];
    if (m_stateMachine.nextState == "empty") {
      m_stateMachine.nextState = STATE_IDLE;
    }
    m_stateMachine.ReenterCurrentState();
    if (!state.ContainsKey("m_techBeingResearched") || string.IsNullOrEmpty((string) state["m_techBeingResearched"])) {
      // We are stuck! DC situation, must reset library.
      if (m_stateMachine.nextState == STATE_RESEARCHING || 
        m_stateMachine.nextState == STATE_FINISHED_RESEARCHING) {
          m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
          DBG.Log("in research state with no tech being researched set, resetting library",
            DBG.LogSeverity.ERROR);
      }
      m_techBeingResearched = null; 
    } else {
      m_techBeingResearched = new LibraryTech();
      m_techBeingResearched.id = (string)state["m_techBeingResearched"];
    }
    
    m_researchStartTime = Util.ParseSavedDouble((string) state["m_researchStartTime"]);
    // Saved ids are added to the existing set, which is not cleared here.
    LibraryTech.LoadObjects(m_researchedTechs, state["m_researchedTechs"] as object[]);
  }
}
