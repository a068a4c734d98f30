/*
 * Runs a recruitable camp entity through three states: idle, collecting (a timed negotiation that
 * occupies citizens) and cleaning up, after which the camp fades out and leaves the simulation.
 * When added to a peaceful home simulation it spawns its reward troops around its base, and
 * FixedUpdate ticks the state machine and keeps those troops neutral and idle until cleanup. The
 * recruit action checks citizens and mercenary-camp room through CanCollect, then StartCollect
 * records the start time. The collecting tick finishes when the negotiation time has passed or a
 * gem buy-through has set a flag, and hands the troops to the first mercenary camp.
 * InitOnceOnCreateNew must run before ticking because it registers the state handlers and caches
 * the overlay.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;

public class GoodyCampHelper
{
    /// <summary>
    /// These strings are written to save data as nextState by GetSaveObject and read back unchanged
    /// by LoadObject, so renaming them affects saved games.
    /// </summary>
    public const string STATE_IDLE = "state_idle";
    public const string STATE_COLLECTING = "state_collecting";
    public const string STATE_CLEANING_UP = "cleaning_up";
    private StateMachine m_stateMachine;
    /// <summary>
    /// Game time from Main.getTime() when collecting started or was cancelled. All remaining-time
    /// and progress values are measured from it.
    /// </summary>
    private double m_startTime;
    /// <summary>
    /// Troops spawned by OnAddedToSimulation. It is null until that method runs, and both
    /// FixedUpdate and FinishCollect iterate it.
    /// </summary>
    private List<EntityController> m_myTroops;
    /// <summary>
    /// DoJobBuyThrough sets this flag, and the collecting tick clears it while forcing completion
    /// on the next tick.
    /// </summary>
    private bool m_buyThroughFlag;
    private EntityController ec;
    /// <summary>
    /// Assigned only in InitOnceOnCreateNew. UpdateProgressBar and CancelExplore use it without a
    /// null check.
    /// </summary>
    private Overlay m_overlay;

    public GoodyCampHelper(EntityController ec)
    {
        this.ec = ec;
        m_stateMachine = new StateMachine();
        m_stateMachine.profilerId = this.GetType().ToString();
        // Both states are set, so the machine starts idle with no pending transition.
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
    }

    public string GetJobType()
    {
        return "TALKING";
    }

    public GoodyCampHelperConfig Config()
    {
        return ec.c.goodyCampHelperConfig;
    }

    public int NumCitizensConsumed()
    {
        return Config().numCitizens;
    }

    public Bounds GetJobSite()
    {
        return ec.isobody.GetBounds();
    }

    public bool IsJobComplete()
    {
        // Reads currentState, so the job counts as complete in both idle and cleanup.
        return m_stateMachine.currentState != STATE_COLLECTING;
    }

    ///////////////////
    // BuyThrough stuff
    ///////////////////

    public bool CanBuyThrough()
    {
        // Offered only during collecting and only when the gem total covers the cost. For example,
        // a cost of 5 with 4 gems gives false.
        return m_stateMachine.currentState == STATE_COLLECTING && ec.GetJobBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
    }

    public void DoJobBuyThrough()
    {
        //  analytics  //
        var gems = ec.pm.GetTotalStat(TagEnum.GEMS);
        Analytics.Platform.SpendEvent(
            "finish",
            "expansion_item",
            string.Empty,
            TagEnum.GEMS,
            ec.GetJobBuyThroughCost(),
            ec.entityId.GetStringFromTag(),
            ec.GetLevel(),
            1
            ,gems
            );
        // Gems are deducted immediately, but completion waits for the next collecting tick that
        // sees the flag.
        ec.pm.SimSubtract(TagEnum.GEMS, ec.GetJobBuyThroughCost());
        m_buyThroughFlag = true;
    }

    public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
    {
        ActionIconData actionIconData;

        // Collect
        if (m_stateMachine.nextState == STATE_IDLE)
        {
            actionIconData = new ActionIconData();
            actionIconData.id = "action_recruit";
            actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_recruit");
            actionIconData.citizensConsumed = NumCitizensConsumed();
            actionIconData.icon = "recruit";
            actionIconData.action = () =>
            {
                // On failure the message shown is the first of these that applies: no mercenary
                // camp, camp level below 1, no room, then too few citizens. These are the same
                // conditions CanCollect combines.
                if (CanCollect())
                {
                    StartCollect();
                }

                else
                {
                    //  get mercenary camp  //
                    IList<EntityController> mercenaryCamp = Main.GetInstance().tagQuery.Get(TagEnum.mercenary_camp);

                    //  get merc camps  //
                    IList<EntityController> mercCampList = Main.GetInstance().tagQuery.Get(TagEnum.merc_camp);

                    //  calculate num mercs  //
                    int numMercs = Main.GetInstance().troopMgr.GetTotalMercenaryPopulation();
                    // Camps still collecting count their pending reward toward the population, so
                    // recruitments in progress can't together exceed the cap.
                    foreach (EntityController mercCamp in mercCampList)
                    {
                        if (mercCamp.IsCollecting())
                        {
                            numMercs += mercCamp.GetRewardAmount();
                        }
                    }

                    //  calculate max  //
                    int maxCap = 0;

                    //  check empty  //
                    if (mercenaryCamp.Count > 0)
                    {
                        // Only the first mercenary camp's cap is used.
                        maxCap = mercenaryCamp[0].GetMercenaryCap();
                    }

                    //  no mercenary camp present, show "you need to build a mercenary camp"  //
                    if (mercenaryCamp.Count < 1)
                    {
                        GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("goody_mercs_build"));
                    }

                    //  mercenary camp not upgraded  //
                    else if (mercenaryCamp[0].GetLevel() < 1)
                    {
                        GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("goody_mercs_finished"));
                    }

                    //  merc camps are full  //
                    else if (numMercs + GetRewardAmount() > maxCap)
                    {
                        GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("goody_mercs_no_room"));
                    }

                    //  not enough citizens  //
                    else if (Main.GetInstance().citizenManager.GetNumCitizensAvailable() < NumCitizensConsumed())
                    {
                        Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", this.ec.name, this.ec.GetLevel());
                        WinMgr.GetInstance().ShowWorkerFinishPopup(
                            Main.GetInstance().citizenManager.GetNumCitizensAvailable(),
                            NumCitizensConsumed());
                    }
                }
            };
            actionIconDataList.Add(actionIconData);
        }

        // Finish
        if (m_stateMachine.nextState == STATE_COLLECTING)
        {
            actionIconData = new ActionIconData();
            actionIconData.id = "action_finish";
            actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_finish");
            actionIconData.cost = ec.GetJobBuyThroughCost();
            actionIconData.costType = TagEnum.GEMS;
            actionIconData.icon = "finish";
            actionIconData.action = () =>
            {
                if (ec.CanBuyThrough())
                {
                    ec.DoBuyThrough();
                    Main.GetInstance().GameInput.DoUnselect(false);
                }
                else
                {
                    WinMgr.GetInstance().NotEnoughCrowns();
                }
            };
            actionIconDataList.Add(actionIconData);
        }

        // Cancel
        if (m_stateMachine.nextState == STATE_COLLECTING)
        {
            actionIconData = new ActionIconData();
            actionIconData.id = "action_cancel";
            actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cancel");
            actionIconData.icon = "cancel";
            actionIconData.action = () =>
            {
                string yesString = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
                string noString = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_mercs_recruit");
                // CancelExplore is the yes-callback. It re-checks the state itself, so a popup
                // answered after the job has finished does nothing.
                WinMgr.GetInstance().ShowYesNoPopup(
                    yesString,
                    noString,
                    true,
                    (float)ec.GetJobTimeLeft() - 1f,
                    CancelExplore
                );
            };
            actionIconDataList.Add(actionIconData);
        }
    }

    /////////
    // Core
    /////////

    public void FixedUpdate()
    {
        // Away from the peaceful home nothing ticks, but elapsed time is still measured from
        // m_startTime, so on return a finished negotiation completes on the first tick.
        if (!Main.GetInstance().IsAtPeacefulHome())
        {
            return;
        }

        m_stateMachine.Tick();

        // Override this every FixedUpdate (interferes with clicking)
        if (m_stateMachine.nextState != STATE_CLEANING_UP)
        {
            foreach (EntityController troop in m_myTroops)
            {
                EntityController tc = troop;
                if (tc.GetEntityColor() != GlobalVars.NeutralColor)
                {
                    tc.SetEntityColor(GlobalVars.NeutralColor);
                }
                if (tc.display.GetLastAction() != TagEnum.idle)
                {
                    tc.ChangeDisplayState(TagEnum.idle, TagEnum.n);
                }
            }
        }
    }

    public void Update()
    {
        // The progress bar follows currentState, not nextState.
        if (m_stateMachine != null && m_stateMachine.currentState == STATE_COLLECTING)
        {
            UpdateProgressBar();
        }
    }

    public bool IsCollecting()
    {
        return m_stateMachine.nextState == STATE_COLLECTING;
    }

    public bool CanCollect()
    {
        //  get mercenary camp  //
        IList<EntityController> mercenaryCamp = Main.GetInstance().tagQuery.Get(TagEnum.mercenary_camp);

        //  get merc camps  //
        IList<EntityController> mercCampList = Main.GetInstance().tagQuery.Get(TagEnum.merc_camp);

        //  calculate num mercs  //
        int numMercs = Main.GetInstance().troopMgr.GetTotalMercenaryPopulation();
        foreach (EntityController mercCamp in mercCampList)
        {
            if (mercCamp.IsCollecting())
            {
                numMercs += mercCamp.GetRewardAmount();
            }
        }

        //  calculate max  //
        int maxCap = 0;

        //  check empty  //
        if (mercenaryCamp.Count > 0)
        {
            maxCap = mercenaryCamp[0].GetMercenaryCap();
        }

        // All four conditions must hold. With no mercenary camp, maxCap stays 0, and the Count
        // check comes before the mercenaryCamp[0] lookup, so an empty list is never indexed.
        return Main.GetInstance().citizenManager.GetNumCitizensAvailable() >= NumCitizensConsumed() &&
            mercenaryCamp.Count > 0 && numMercs + GetRewardAmount() <= maxCap && mercenaryCamp[0].GetLevel() > 0 ;
    }

    public void StartCollect()
    {
        Main.GetInstance().citizenManager.StartCitizenJob(ec);
        m_startTime = Main.getTime();
        // Only nextState changes here. IsCollecting, which reads nextState, reports true at once,
        // while IsJobComplete reads currentState.
        m_stateMachine.nextState = STATE_COLLECTING;

        Main.GetInstance().UpdateEntity(ec);
    }

    public void FinishCollect()
    {
        Main.GetInstance().citizenManager.StopCitizenJob(ec);
        // Takes the first mercenary camp without checking the count. CanCollect required one when
        // collecting began.
        EntityController mercCamp = Main.GetInstance().tagQuery.Get(TagEnum.mercenary_camp)[0];
        foreach (EntityController troop in m_myTroops)
        {
            // Each troop switches from neutral to the friendly colour, is added to the camp's
            // roster and home, and walks to formation.
            troop.SetEntityColor(GlobalVars.GoodGuyColor);
            mercCamp.AddTroop(troop.name.GetTagFromString());
            troop.SetTroopHome(mercCamp);
            mercCamp.MoveTroopToFormation(troop, TroopCampHelper.MethodToFormation.PATH);
        }
        Main.GetInstance().UpdateEntity(mercCamp);
        // The camp object is deleted here. The caller then switches to cleanup, whose enter
        // handler fades the entity and removes it from the simulation.
        Main.GetInstance().DeleteGameObject(ec);

        GlobalMessage.Add(string.Format(
            Main.GetInstance().miscMessagesMgr.GetWithLoc("goody_mercs_joined"),
            ec.GetDisplayName()));
        QuestMgr.AddLifetimeStat(TagEnum.negotiate, 1);
    }

    public int GetRewardAmount()
    {
        // Sums each reward troop's mercenary cost at its current upgrade level times its count.
        // For example, 4 troops costing 3 plus 2 costing 5 give 22. This total is what CanCollect
        // compares against the mercenary cap.
        int rewardCrownCost = 0;
        foreach (DeltaConfig rewardConfig in Config().rewards)
        {
            rewardCrownCost += TroopConfig.GetMercenaryCost(rewardConfig.tag,
                TroopConfig.GetUpgradeLevel(rewardConfig.tag)) * rewardConfig.GetAmount();
        }
        return rewardCrownCost;
    }

    public void CancelExplore()
    {
        if (m_stateMachine.nextState != STATE_COLLECTING)
        {
            return;
        }

        m_stateMachine.nextState = STATE_IDLE;
        // Resetting the start time makes GetCooldownTimeLeft count from the cancellation.
        m_startTime = Main.getTime();

        Main.GetInstance().citizenManager.StopCitizenJob(ec);

        m_overlay.SetProgressBarActive(false, TagEnum.progress_bar_hire);
        Main.GetInstance().UpdateEntity(ec);
    }

    ////////////////////////////////
    // Child entity things
    ////////////////////////////////

    public void OnAddedToSimulation()
    {
        // The list is created before the peaceful-home check, so it is never null afterwards, even
        // when no troops spawn.
        m_myTroops = new List<EntityController>();

        if (!Main.GetInstance().IsAtPeacefulHome())
        {
            return;
        }

        foreach (DeltaConfig deltaConfig in Config().rewards)
        {
            TagEnum troopType = deltaConfig.tag;
            Bounds myBounds = ec.isobody.GetBaseBounds();
            // One entity is created per unit of each reward amount, each at a random point within
            // the camp's base bounds.
            for (int i = 0; i < deltaConfig.GetAmount(); i++)
            {
                EntityController troop = GameObjectFactory.CreateEntityByConfig(troopType, this.ec.pm);
                Vector3 randomPos = myBounds.GetRandomInBounds();
                troop.isobody.position = randomPos;
                m_myTroops.Add(troop);
                Main.GetInstance().AddToSimulation(troop);
            }
        }

        ec.display.changeState("default");
    }

    public void ShowMercInfo()
    {
        WinMgr.GetInstance().ShowTroopInfoWin(TroopConfig.Get(GetMercType()), 0, TagEnum.NULL);
    }

    private TagEnum GetMercType()
    {
        // Uses the first reward's tag, or NULL when the config has no rewards.
        if (Config().rewards.Count > 0)
        {
            return Config().rewards[0].tag;
        }
        return TagEnum.NULL;
    }

    ////////////////
    // UI stuff
    ////////////////

    public double GetJobTimeLeft()
    {
        // This goes negative once the time is over. For example, a collect time of 300 that
        // started at 1000 gives 50 left at 1250.
        return GetCollectTime() - (Main.getTime() - m_startTime);
    }

    private void UpdateProgressBar()
    {
        double currTime = Main.getTime() - m_startTime;
        // While collecting, the bar uses the negotiate time; otherwise it uses the fixed 60-second
        // cooldown.
        double maxTime = (m_stateMachine.nextState == STATE_COLLECTING) ? GetCollectTime() : GetCooldownTime();

        // Skips zero or negative durations, which would otherwise divide by zero below.
        if (maxTime <= 0)
        {
            return;
        }

        m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(Math.Round(maxTime - currTime)));
        // The slider is clamped to 1 once the elapsed time exceeds the maximum. For example, 150
        // of 300 seconds gives 0.5.
        m_overlay.UpdateProgressBarSlider((float)(Math.Min(currTime, maxTime) / maxTime));
    }

    ////////////////
    // Vars to Tune
    ////////////////

    public float GetCooldownTime()
    {
        return 60;
    }

    public double GetCooldownTimeLeft()
    {
        return GetCooldownTime() - (Main.getTime() - m_startTime);
    }

    public float GetCollectTime()
    {
        return Config().negotiateTime;
    }

    public void InitOnceOnCreateNew()
    {
        m_overlay = ec.GetOverlayComponent();

        // Idle registers no handlers.
        m_stateMachine.register(STATE_IDLE);

        m_stateMachine.register(STATE_COLLECTING, StateMachine.ON_ENTER, delegate
        {
            m_overlay.SetProgressBarActive(true, TagEnum.progress_bar_hire);
            m_overlay.SetProgressBarWorkers(ec);
        });

        m_stateMachine.register(STATE_COLLECTING, StateMachine.ON_TICK, delegate
        {
            // The flag is cleared before finishing, so a buy-through can't carry over into a later
            // collection.
            if (Main.getTime() - m_startTime >= GetCollectTime() || m_buyThroughFlag)
            {
                if (m_buyThroughFlag)
                {
                    m_buyThroughFlag = false;
                }

                FinishCollect();
                m_overlay.SetProgressBarActive(false, TagEnum.progress_bar_hire);
                // Moving to cleanup stops this tick handler from running FinishCollect again.
                m_stateMachine.nextState = STATE_CLEANING_UP;
            }
        });

        m_stateMachine.register(STATE_CLEANING_UP, StateMachine.ON_ENTER, delegate
        {
            // Removal from the simulation waits until the fade-out completes.
            ec.display.FadeOut(() => {
                Main.GetInstance().RemoveFromSimulation(ec);
            });
        });
    }

    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
        foreach (DeltaConfig rewardConfig in Config().rewards)
        {
            string name = TroopConfig.GetDisplayName(rewardConfig.tag, ec.GetNation());
            // Rounds up to whole army blocks. For example, 7 troops with a block size of 5 shows
            // 2.
            int num = (int)Mathf.Ceil((float)rewardConfig.GetAmount() / (float)GlobalVars.MercArmyBlockSize);
            var data = new InfoBarData();
            // The bar is always shown empty, at 0 of 1.
            data.current = 0f;
            data.max = 1f;
            data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_recruit");
            data.title = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("action_mercs_army"), num, name);
            data.spriteId = "icon_action_" + rewardConfig.tag.ToString();
            infoBarDataList.Add(data);
        }
    }

    public object GetSaveObject()
    {
        Dictionary<string, object> dict = new Dictionary<string, object>();
        // Only the next state and the start time are saved. The troops are rebuilt by
        // OnAddedToSimulation.
        dict["nextState"] = m_stateMachine.nextState;
        // The start time is stored as a string and read back with Util.ParseSavedDouble in LoadObject, so
        // the two must stay paired.
        dict["m_startTime"] = this.m_startTime.ToString(CultureInfo.InvariantCulture);

        return dict;
    }

    public void Reset()
    {
        // Resets both states to idle and hides the bar if an overlay exists. It doesn't touch
        // citizens or spawned troops.
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        if (ec.GetOverlayComponent() != null)
        {
            ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_hire);
        }
    }

    public void LoadObject(object obj)
    {
        Dictionary<string, object> dict = obj as Dictionary<string, object>;
        m_stateMachine.nextState = (string)dict["nextState"];
        // The casts require both entries to be strings, matching what GetSaveObject writes.
        m_startTime = Util.ParseSavedDouble((string)dict["m_startTime"]);

        // A saved state of "empty" is mapped to idle.
        if (m_stateMachine.nextState == "empty")
        {
            m_stateMachine.nextState = STATE_IDLE;
        }
        // Re-entering lets the handlers of the restored state run again, for example showing the
        // progress bar during collecting.
        m_stateMachine.ReenterCurrentState();
    }

    /////////
    // Misc
    /////////

    public void OnNewWorldWakeup()
    {
        // A collection still in progress after wakeup resumes its citizen job, which StartCollect
        // originally began.
        if (m_stateMachine.nextState == STATE_COLLECTING)
        {
            Main.GetInstance().citizenManager.ContinueCitizenJob(ec);
        }
    }
}
