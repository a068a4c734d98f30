/*
 * Runs the clearing of one debris entity. While idle it offers a clear action. Starting a clear
 * charges the discounted cost, records the start time, assigns citizens and requests the clearing
 * state. The clearing state's tick, a gem buy-through or a free buy-through all end in
 * FinishClear, which grants rewards and deletes the entity. Cancelling goes back to idle and
 * refunds half the cost. InitOnceOnCreateNew creates the state machine and overlay, so it must run
 * before the other members are used. GetSaveObject and LoadObject carry nextState and the start
 * time across sessions.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using Wellezo.Analytics;

public class DebrisHelper
{
    /// <summary>
    /// Created in InitOnceOnCreateNew. FixedUpdate, IsJobComplete, CanBuyThrough and the other
    /// members use it with no null check, but Update does check for null.
    /// </summary>
    private StateMachine m_stateMachine;
    /// <summary>
    /// Game time from Main.getTime when the current clear began. Elapsed and remaining time are
    /// measured from it, and it is saved as an invariant-culture string.
    /// </summary>
    private double m_startTime;
    /// <summary>
    /// Taken from the entity in InitOnceOnCreateNew. It shows the clearing progress bar.
    /// </summary>
    private Overlay m_overlay;

    /// <summary>
    /// States are plain strings compared by equality. The nextState value is also written to the
    /// save.
    /// </summary>
    private static string STATE_IDLE = "state_idle";
    private static string STATE_CLEARING = "state_clearing";

    private EntityController ec;
    public DebrisHelper(EntityController ec)
    {
        this.ec = ec;
    }

    public void FixedUpdate()
    {
        // Ticks are skipped away from the peaceful home. Because the finish check compares
        // absolute game time, a clear that ran out while away finishes on the first tick back
        // home.
        if (!Main.GetInstance().IsAtPeacefulHome())
        {
            return;
        }
        
        m_stateMachine.Tick();
    }

    public void Update()
    {
        if (m_stateMachine != null && m_stateMachine.currentState == STATE_CLEARING)
        {
            UpdateProgressBar();
        }
    }

    public DebrisHelperConfig Config()
    {
        return ec.c.debrisHelperConfig;
    }
    
    public int NumCitizensConsumed()
    {
        return Config().numCitizens;
    }

    public Bounds GetJobSite()
    {
        return ec.isobody.GetBounds();
    }

    /// <summary>
    /// Any state other than clearing counts as complete, including idle before a clear ever
    /// started.
    /// </summary>
    public bool IsJobComplete()
    {
        return m_stateMachine.currentState != STATE_CLEARING;
    }

    /// <summary>
    /// Can go negative after the clear time has passed. For example, a clear time of 60 with 70
    /// elapsed gives -10.
    /// </summary>
    public double GetJobTimeLeft()
    {
        double timeElapsed = Main.getTime() - m_startTime;
        double clearTime = GetClearTime();
        return clearTime - timeElapsed;
    }
    
    /// <summary>
    /// Charges the buy-through gem cost and finishes at once. Affordability is not checked here;
    /// the finish action checks it through the entity first.
    /// </summary>
    public void DoJobBuyThrough()
    {
        int gemsAfterTransaction = ec.pm.GetTotalStat(TagEnum.GEMS);
        Analytics.Platform.SpendEvent("finish",
                "expansion_item", "",
                TagEnum.GEMS, ec.GetJobBuyThroughCost(),
                Tag.GetStringFromTag(ec.entityId),
                ec.GetLevel(),
                1,
                gemsAfterTransaction,
                0,
                null);
        ec.pm.SimSubtract(TagEnum.GEMS, ec.GetJobBuyThroughCost());
        FinishClear();
    }
    
    public void DoFreeBuyThrough()
    {
        FinishClear();
    }
    
    /// <summary>
    /// Reached only from the clear action after CanClear passes. It charges, stamps the start time,
    /// requests the clearing state (whose enter callback shows the progress bar), assigns citizens,
    /// then updates and saves.
    /// </summary>
    private void StartClear()
    {
        int resourcesAfterTransaction = ec.pm.GetTotalStat(GetCostType());
        int resourceMaxAfterTransaction = ec.pm.GetTotalMaxStat(GetCostType());
        Analytics.Platform.SpendEvent("clear", "debris", "",
                GetCostType(), GetCostAmount(),
                Tag.GetStringFromTag(ec.entityId),
                ec.GetLevel(),
                1,
                resourcesAfterTransaction,
                resourceMaxAfterTransaction,
                null);
        ec.pm.SimSubtract(GetCostType(), GetCostAmount());
        m_startTime = Main.getTime();
        m_stateMachine.nextState = STATE_CLEARING;

        Main.GetInstance().citizenManager.StartCitizenJob(ec);
        Main.GetInstance().UpdateEntity(ec);
        Main.GetInstance().SavePlayerState();
    }

    /// <summary>
    /// Reached from the clearing tick or a buy-through. It ends by removing and deleting this
    /// entity, so nothing should use it afterwards.
    /// </summary>
    private void FinishClear()
    {
        if (ec.HasTag(TagEnum.tree))
        {
            AudioMgr.Play(TagEnum.tree_debris_cleared);            
            // A footprint of 2 or more selects the large effect.
            if(ec.GetFootprintSize() >= 2)
            {
                ParticleEffectsMgr.instance.Play(TagEnum.on_large_tree_clear, ec);
            }
            else
            {
                ParticleEffectsMgr.instance.Play(TagEnum.on_small_tree_clear, ec);
            }
        } else {
            AudioMgr.Play(TagEnum.rock_debris_cleared); 
            if(ec.GetFootprintSize() >= 2)
            {
                ParticleEffectsMgr.instance.Play(TagEnum.on_large_rock_clear, ec);
            }
            else
            {
                ParticleEffectsMgr.instance.Play(TagEnum.on_small_rock_clear, ec);
            }            
        }

        // XP is added even when the reward is zero. The bubble text appears only for a positive
        // amount.
        ec.pm.SimAdd(TagEnum.XP, Config().xpReward);
        if (Config().xpReward > 0)
        {
            string xpAmount = "" + NumericFormatter.ToDelimitedString(Config().xpReward) + UIMarkup.xpIcon;
            ec.AddBubbleText(xpAmount);
        }

        CrownReward();

        //see if we should spawn an animal
        int huntableChance = Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_DEBRIS_ANIMAL_CHANCE);
        if(huntableChance > 0)
        {
            // The tech stat acts as a percentage. With a chance of 25, rolls 1 to 25 out of 1 to
            // 100 spawn an animal. A chance of 100 or more always spawns one.
            int testRoll = Util.RandomRangeInclusive(1, 100);
            if(testRoll <= huntableChance)
            {
                TagEnum huntableToSpawn = GetRandomHuntable();
                EntityController newAnimal = GameObjectFactory.CreateEntityByConfig(huntableToSpawn, ec.pm);
                // The animal takes the debris position before the debris is deleted below.
                newAnimal.ForcePosition(ec.isobody.position);
                newAnimal.isobody.MarkPositionSafeForPersistence();
                Main.GetInstance().AddToSimulation(newAnimal);
                Main.GetInstance().InsertEntity(newAnimal);
            }
        }
        // Frees the citizens and hides the bar before the entity is removed and deleted.
        Main.GetInstance().citizenManager.StopCitizenJob(ec);
        m_overlay.SetProgressBarActive(false);
        RailsMgr.Instance.OnFinishClear();
        
        QuestMgr.AddLifetimeStat(TagEnum.clear_debris, 1);

        Main.GetInstance().RemoveFromSimulation(ec);
        Main.GetInstance().DeleteGameObject(ec);
    }
    
    /// <summary>
    /// The entries of crownRewardWeights are used directly as gem amounts, and one index is drawn
    /// from lowestIndex upward. With the crown tech and at least two entries, index 0 is skipped.
    /// So with entries {0, 5, 10}, the 0 can no longer be drawn.
    /// </summary>
    private void CrownReward()
    {
        int crownAmount = 0;
        int numTypesOfRewards = Config().crownRewardWeights.Count;
        int lowestIndex = 0;
        if(Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_CROWN_CHANCE) > 0 && numTypesOfRewards > 1)
        {
            lowestIndex = 1;
        }
        if (numTypesOfRewards > 0)
        {
            int crownIndex = Util.RandomRange(lowestIndex, numTypesOfRewards);
            crownAmount = Config().crownRewardWeights[crownIndex];
        }
        
        TagEnum currency = TagEnum.GEMS;
        // A draw of zero gives no bubble, no analytics event, no gems and no save.
        if (crownAmount > 0)
        {
            string amountString = crownAmount + UIMarkup.GetResourceTextIcon(currency);
            ec.AddBubbleText(amountString);
            int resourcesAfterTransaction = ec.pm.GetTotalStat(currency);
            int totalResourceMaxAfterTransaction = ec.pm.GetTotalMaxStat(currency);
            Analytics.Platform.EarnEvent("clear", "debris", "", currency, crownAmount, crownAmount, 0, 0,
                    Tag.GetStringFromTag(ec.entityId), 0, 0, 1, resourcesAfterTransaction, totalResourceMaxAfterTransaction);
            ec.pm.SimAdd(currency, crownAmount);
            Main.GetInstance().SavePlayerState();
        }         
    }
    
    /// <summary>
    /// Builds a pool in which each tag from huntableTags appears as many times as the weight at the
    /// same index in huntableWeights, then draws one. With weights {2, 1}, the first tag is twice
    /// as likely as the second.
    /// </summary>
    private TagEnum GetRandomHuntable()
    {
        System.Collections.Generic.List<TagEnum> huntablePool = new System.Collections.Generic.List<TagEnum>();
        int currIndex = 0;
        // Bear entries are dropped from the pool until this entity's age is 3 or more.
        bool canSpawnBears = ec.GetAge() >= 3;
        HuntableSpawnerHelperConfig huntableSpawnerConfig = Main.GetInstance().tagQuery.GetOne(TagEnum.huntableSpawner).c.huntableSpawnerHelperConfig;
        foreach(int huntableWeight in huntableSpawnerConfig.huntableWeights)
        {
            bool spawnAllowed = huntableSpawnerConfig.huntableTags[currIndex] != TagEnum.bear || canSpawnBears;
            if(spawnAllowed)
            {
                for(int weightIndex = 0; weightIndex < huntableWeight; weightIndex++)
                {
                    huntablePool.Add(huntableSpawnerConfig.huntableTags[currIndex]);
                }
            }
            currIndex++;
        }
        int chosenIndex = Util.RandomRange(0, huntablePool.Count);
        return huntablePool[chosenIndex];
    }
    
    public TagEnum GetCostType()
    {
        return Config().costType;
    }
    
    public int GetCostAmount()
    {
        // DEBRIS_COST_DISCOUNT is a percentage, and integer division truncates. A cost of 150 with
        // a 10 discount gives 150*90/100 = 135. A cost of 5 gives 450/100 = 4.
        int discountPercent = 100 - ec.pm.GetTotalStat(TagEnum.DEBRIS_COST_DISCOUNT);
        return Config().costAmount * discountPercent / 100;
    }
    
    private double GetClearTime()
    {
        double discountPercent = 100 - ec.pm.GetTotalStat(TagEnum.DEBRIS_COST_DISCOUNT);
        // The clear time uses the same discount stat, but in double arithmetic. A clear time of 60
        // with a 25 discount gives 45.
        return Config().clearTime * discountPercent / 100d;
    }
    
    public string GetJobType()
    {
        return "CLEARING";
    }

    private bool CanClear()
    {
        // All three conditions must hold: enough free citizens, enough of the cost resource, and
        // the tech check, which currently always returns true.
        return 
            Main.GetInstance().citizenManager.GetNumCitizensAvailable() >= NumCitizensConsumed() &&
            ec.pm.GetTotalStat(GetCostType()) >= GetCostAmount() &&
            HasClearTech();
    }
    
    private bool HasClearTech()
    {
        return true;
    }

    public bool CanBuyThrough()
    {
        if (m_stateMachine.currentState == STATE_CLEARING)
        {
            return ec.GetJobBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
        }
        else
        {
            return false;
        }
    }

    private void UpdateProgressBar()
    {
        double timeElapsed = Main.getTime() - m_startTime;
        double clearTime = GetClearTime();
        // Math.Min caps the slider fraction at 1 once the time has run out. The label shows the
        // rounded remaining seconds.
        m_overlay.UpdateProgressBarSlider((float)(Math.Min(timeElapsed, clearTime) / clearTime));
        m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(Math.Round(clearTime - timeElapsed)));
    }

    public void OnAddedToSimulation()
    {
        ec.display.changeState("default");
    }

    /// <summary>
    /// Idle adds one clear action. Clearing adds a finish action and a cancel action. The delegates
    /// re-check the conditions when tapped, not when the list is built.
    /// </summary>
    public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
    {
        if (m_stateMachine.currentState == STATE_IDLE)
        {
            ActionIconData clearData = new ActionIconData();
            clearData.id = "action_clear";
            clearData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_clear");
            clearData.cost = GetCostAmount();
            clearData.costType = GetCostType();
            clearData.citizensConsumed = NumCitizensConsumed();
            clearData.icon = "clear";
            clearData.action = delegate {
                if(CanClear())
                {
                    StartClear();
                }
                else
                {
                    // A positive amountShort means not enough of the resource. If CanClear failed
                    // without a resource shortage, the final branch treats it as a citizen
                    // shortage.
                    int amountShort = GetCostAmount() - ec.pm.GetTotalStat(GetCostType());
                    int numCitizensFree = Main.GetInstance().citizenManager.GetNumCitizensAvailable();
                    int numCitizensNeeded = NumCitizensConsumed();
                    if(amountShort > 0 && numCitizensFree < numCitizensNeeded) {
                        WinMgr.GetInstance().ShowResourceBuyAndWorkerFinishPopup(numCitizensNeeded, amountShort, GetCostType(), "", ec.name, ec.GetLevel());
                    } else if(amountShort > 0) {
                         WinMgr.GetInstance().ShowResourceBuyPopup(amountShort, GetCostType(), Tag.GetStringFromTag(ec.entityId));
                    } else {
                        Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", ec.name, ec.GetLevel());
						WinMgr.GetInstance().ShowWorkerFinishPopup(numCitizensFree, numCitizensNeeded);
                    }
                }
            };
            
            actionIconDataList.Add(clearData);
        }

        if (m_stateMachine.currentState == STATE_CLEARING)
        {
            ActionIconData finishData = new ActionIconData();
            finishData.id = "action_finish";
            finishData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_finish");
            finishData.cost = ec.GetJobBuyThroughCost();
            finishData.costType = TagEnum.GEMS;
            finishData.icon = "finish";
            // The finish action goes through the entity's CanBuyThrough and DoBuyThrough rather
            // than calling this class directly.
            finishData.action = delegate {
                if(ec.CanBuyThrough()) {
                    ec.DoBuyThrough();
                } else {
                    WinMgr.GetInstance().NotEnoughCrowns();
                }
            };
            actionIconDataList.Add(finishData);

            ActionIconData cancelData = new ActionIconData();
            cancelData.id = "action_cancel";
            cancelData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cancel");
            cancelData.icon = "cancel";
            cancelData.action = () => {
                string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
                string bodyFormat = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_debris_refund_half");
                string body = String.Format(bodyFormat,
                        NumericFormatter.ToDelimitedString(GetRefund().Value),
                        UIMarkup.GetResourceTextIcon(GetRefund().Key));
                WinMgr.GetInstance().ShowYesNoPopup(title, body, true, (float)ec.GetJobTimeLeft() - 1f, () => {
                    // The popup can be answered after the clear has already finished or been
                    // cancelled, so the state is checked again before refunding.
                    if(m_stateMachine.currentState == STATE_CLEARING && m_stateMachine.nextState != STATE_IDLE) {
                        CancelClear();
                    }
                });
            };
            actionIconDataList.Add(cancelData);
        }                    
    }

    /// <summary>
    /// Requests idle, releases the citizens, hides the bar, logs a negative spend with a count of
    /// -1, then adds the refund and saves the player model.
    /// </summary>
    private void CancelClear()
    {
        m_stateMachine.nextState = STATE_IDLE;
        Main.GetInstance().citizenManager.StopCitizenJob(ec);
        m_overlay.SetProgressBarActive(false);
        int resourcesAfterTransaction = ec.pm.GetTotalStat(GetRefund().Key);
        int resourceMaxAfterTransaction = ec.pm.GetTotalMaxStat(GetRefund().Key);
        Analytics.Platform.SpendEvent("clear", "debris", "",
                GetRefund().Key, -GetRefund().Value,
                Tag.GetStringFromTag(ec.entityId),
                ec.GetLevel(),
                -1,
                resourcesAfterTransaction,
                resourceMaxAfterTransaction,
                null);
        ec.pm.SimAdd(GetRefund().Key, GetRefund().Value);
        Main.GetInstance().UpdateEntity(ec);
        Main.GetInstance().SavePlayerModel();
    }

    public KeyValuePair<TagEnum, int> GetRefund()
    {
        // The refund is half of the cost as it stands now, not the amount that was paid, using
        // integer division. A cost of 135 refunds 67.
        KeyValuePair<TagEnum, int> refund = new KeyValuePair<TagEnum, int>(GetCostType(), GetCostAmount() / 2);
        return refund;
    }
    
    public void Reset()
    {
        // Sets both states directly, without going through a transition.
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
    }

    public void InitOnceOnCreateNew()
    {
        m_stateMachine = new StateMachine();
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        
        m_overlay = ec.GetOverlayComponent();
        m_stateMachine.register(STATE_IDLE);
        // Entering clearing shows and fills the progress bar. Each tick while clearing finishes
        // the job once the discounted clear time has passed since m_startTime.
        m_stateMachine.register(STATE_CLEARING, StateMachine.ON_ENTER, delegate {
            m_overlay.SetProgressBarActive(true);
            m_overlay.SetProgressBarWorkers(ec);
            m_overlay.SetProgressBarIcon("clear", "isSpriteSmall");
        });
        m_stateMachine.register(STATE_CLEARING, StateMachine.ON_TICK, delegate {
            if (Main.getTime() - m_startTime >= GetClearTime())
            {
                FinishClear();
            }
        });
    }
    
    /// <summary>
    /// The start time is stored as a string in the invariant culture and read back with
    /// Util.ParseSavedDouble.
    /// </summary>
    public object GetSaveObject()
    {
        var saveObject = new Dictionary<string, object>();
        saveObject["nextState"] = m_stateMachine.nextState;
        saveObject["m_startTime"] = m_startTime.ToString(CultureInfo.InvariantCulture);
        
        return saveObject;
    }

    public void LoadObject(object obj)
    {
        var saveObject = obj as Dictionary<string, object>;
        // Both keys must be present, since they are cast directly.
        m_startTime = Util.ParseSavedDouble((string)saveObject["m_startTime"]);

        m_stateMachine.nextState = (string)saveObject["nextState"];
        // A saved "empty" state is mapped to idle.
        if (m_stateMachine.nextState == "empty")
        {
            m_stateMachine.nextState = STATE_IDLE;
        }

        m_stateMachine.ReenterCurrentState();
    }

    public void OnNewWorldWakeup()
    {
        if(!Main.GetInstance().IsAtPeacefulHome())
        {
            return;
        }
        // Resumes the citizen job only for a clear that is still in progress.
        if(m_stateMachine.nextState == STATE_CLEARING) {
            Main.GetInstance().citizenManager.ContinueCitizenJob(ec);
        }       
    }
    
    /// <summary>
    /// Reads nextState, so this is true right after StartClear, before the state machine has
    /// switched.
    /// </summary>
    public bool IsBeingCleared()
    {
        return m_stateMachine.nextState == STATE_CLEARING;
    }
    
    public bool HasLocalNotification()
    {        
        // No notification until the initial first-time flow stat reaches 1.
        if (Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) < 1) return false;
        return IsBeingCleared();
    }

    public LocalNotification GetLocalNotification()
    {
        string msg = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_debris_body"), ec.GetDisplayName());
        string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_debris_title");
        // Scheduled for the remaining clear time.
        return LocalNotificationFactory.Instance.CreateNotification(title, msg, GetJobTimeLeft());
    }
    
    
}
