/*
 * Runs the home-screen HUD: it shows and hides buttons and panels for each game mode, wires their
 * click handlers, and animates the gold and food counters. Reset hides nearly everything and looks
 * up the gold and food containers. Each PrepareUIFor method calls Reset first and then turns on
 * only what that mode needs. Init subscribes the click handlers and sets m_initialized last, and
 * Update does nothing until then. While the player is at the peaceful home, Update eases the
 * displayed resources toward the targets given by the SetTarget and SetMax setters, and refreshes
 * the shield timer and the notification badges.
 */
using UnityEngine;

public class HudWinController : MonoBehaviour
{
    public UILabel               debugTextLabel;
    public LAYPWinController     laypWin;
    public GameObject            marketButton;
    public GameObject            marketButtonBackground;
    public GameObject            attackButton;
    public GameObject            attackButtonBackground;
    public GameObject            shieldWin;
    public GameObject            shieldButton;
    public GameObject            trophiesWin;
    public GameObject            clanButton;
    public GameObject            replayButton;
    public GameObject            settingsButton;
    public GameObject            editorButton;
    public GameObject            allianceButton;
    public GameObject            messagesButton;
    public GameObject            combatLogButton;
    public GameObject            leaderboardButton;
    public GameObject            addCrownsButton;
    public GameObject            addCitizensButton;
    public GameObject            playerButton;
    public UILabel               maxGoldAmount;
    public UILabel               curGoldAmount;
    public UISlider              goldProgressBar;
    public UILabel               maxFoodAmount;
    public UILabel               curFoodAmount;
    public UISlider              foodProgressBar;
    public GameObject            curFoodTrainingContainer;
    public UILabel               curFoodTrainingWindowAmount;
    public UILabel               curFoodTrainingWindowTitle;
    public UISlider              curFoodTrainingProgressBar;
    public UILabel               curGemAmount;
    public UISprite              leagueSprite;
    public UILabel               curTrophiesAmount;
    public ActionWinController   actionWin;
    public GameObject            buildersWin;
    public UILabel               buildersAmount;
    public GameObject            xpWin;
    public UILabel               xpAmount;
    public UILabel               levelAmount;
    public UISlider              xpProgressBar;
    public GameObject            crownsWin;
    public UILabel               foodHelpLabel;
    public UILabel               goldHelpLabel;
    public UILabel               crownsHelpLabel;
    public UILabel               citizensHelpLabel;
    public GameObject            anchorTopLeft;
    public GameObject            anchorTopRight;
    public GameObject            anchorBottomLeft;
    public GameObject            anchorBottomRight;
    public GameObject            anchorBottom;
    public GameObject            marketNotifPanel;
    public GameObject            leaderboardNotifPanel;
    public GameObject            attackNotifPanel;
    public GameObject            battleNotifPanel;
    public GameObject            inventoryButton;
    public GameObject            inventoryWin;
    public GameObject            specialDealButton;
    public UISprite              specialDealIcon;
    /// <summary>
    /// Holds the active special deal, with 0 meaning none. UpdateButtons hides the deal button
    /// while it is below 1, and the click handler passes its value at click time to
    /// ShowSpecialDeal.
    /// </summary>
    private int                  m_specialDealID;

    public UILabel               usernameLabel;
    public UILabel               nationLabel;
    public UILabel               placementInstructionLabel;
    public UILabel               shieldLabel;
    public UILabel               battleLabel;
    public UILabel               storeLabel;
    /// <summary>
    /// Looked up by child name in Init, so they stay null until Init has run.
    /// </summary>
    private UILabel              marketNotifLabel;
    private UILabel              attackNotifLabel;
    private UILabel              battleNotifLabel;

    /// <summary>
    /// Displayed amounts are floats eased toward integer targets. They start at 1 against a target
    /// of 0, and the dirty flags force a draw on the first frame.
    /// </summary>
    private float                currentFood = 1, targetFood;
    private int                  maxFood;
    private float                currentGold = 1, targetGold;
    private int                  maxGold;
    /// <summary>
    /// Compared each frame against Main.getUnwarpedTime(), so callers must pass a value on that
    /// same time base.
    /// </summary>
    private double               m_shieldEndTime;

    /// <summary>
    /// Set only at the very end of Init. Update returns at once while it is false.
    /// </summary>
    private bool                 m_initialized = false;

    /// <summary>
    /// Assigned in Reset as the parents of the amount labels. They are null until Reset has run,
    /// which is why every PrepareUIFor method calls Reset before using them.
    /// </summary>
    private GameObject           goldContainer;
    private GameObject           foodContainer;

    public Animation             tradeItemAnimation;
    public Animation             tradeItemChestAnimation;
    /// <summary>
    /// Scales the per-frame Lerp fraction. At 60 fps the fraction is 10 × 0.0167 ≈ 0.167, so a
    /// counter going from 0 toward 1000 shows about 167 on the next frame. Mathf.Lerp clamps t to
    /// 1, so a frame slower than 0.1 s snaps the counter straight to its target.
    /// </summary>
    private float                interpolationValue = 10;

    /// <summary>
    /// A value of 0 means "not yet captured". It is read from the button's layout position on the
    /// first Kindle call to UpdateSettingsButtonPosition.
    /// </summary>
    private float                m_settingsButtonInitialY;

    /// <summary>
    /// Cached on first use by UpdateInventoryWin.
    /// </summary>
    private InventoryWinController m_iwc;

    /// <summary>
    /// Force one redraw even when the target already equals the current value, for example after
    /// only the max changed so the progress bar needs new values. Update clears them after drawing.
    /// </summary>
    private bool m_goldDirty=true;
    private bool m_foodDirty=true;

    /// <summary>
    /// Returns the HUD to a bare state that each PrepareUIFor method then builds on. It also resets
    /// the deal in SpecialDealMgr and clears m_specialDealID.
    /// </summary>
    public void Reset()
    {
        actionWin.Reset();

        shieldWin                           .SetActive(false);
        trophiesWin                         .SetActive(false);
        clanButton                          .SetActive(false);
        replayButton                        .SetActive(false);
        settingsButton                      .SetActive(false);
        editorButton                        .SetActive(false);
        allianceButton                      .SetActive(false);
        messagesButton                      .SetActive(false);             
        combatLogButton                     .SetActive(false);
        inventoryButton                     .SetActive(false);
        leaderboardButton                   .SetActive(false);

        SpecialDealMgr.instance.ResetDeal();

        laypWin                             .gameObject.SetActive(false);
        actionWin                           .gameObject.SetActive(false);

        buildersWin                         .SetActive(false);
        xpWin                               .SetActive(false);
        crownsWin                           .SetActive(false);
        
        anchorBottomLeft                    .SetActive(false);
        anchorBottomRight                   .SetActive(false);

        // The containers are re-read from the labels' parents on every Reset, so
        // PrepareUIForDefaultPlay can enable them right after.
        goldContainer                       = curGoldAmount.transform.parent.gameObject;
        foodContainer                       = curFoodAmount.transform.parent.gameObject;
        
        goldContainer                       .SetActive(false);
        foodContainer                       .SetActive(false);
        m_specialDealID = 0;
    }

    /// <summary>
    /// Visit, replay, PVP attack and CTW attack modes all show only the settings button on top of
    /// the reset HUD.
    /// </summary>
    public void PrepareUIForVisit()
    {
        Reset();
        settingsButton.SetActive(true);
    }

    public void PrepareUIForMapEditor()
    {
        Reset();
        // The action window is activated before its Init runs, so Init works on an active object.
        actionWin.gameObject.SetActive(true);
        actionWin.Init();
        settingsButton.SetActive(true);
    }

    public void PrepareUIForReplay()
    {
        Reset();
        settingsButton.SetActive(true);
    }

    public void PrepareUIForPVPAttack()
    {
        Reset();
        settingsButton.SetActive(true);
    }

    public void PrepareUIForCTWAttack()
    {
        Reset();
        settingsButton.SetActive(true);
    }

    /// <summary>
    ///     Sets up the props for normal game play (at peaceful home)
    /// </summary>
    public void PrepareUIForDefaultPlay()
    {
        // Reset has to come first because it assigns goldContainer and foodContainer, which are
        // used just below.
        Reset();

        goldContainer.SetActive(true);
        foodContainer.SetActive(true);

        anchorBottomLeft.SetActive(true);
        anchorBottomRight.SetActive(true);
        buildersWin.SetActive(true);
        xpWin.SetActive(true);
        crownsWin.SetActive(true);
        allianceButton.SetActive(false);
        combatLogButton.SetActive(false);

        // Until the initial FTUE stat is above 0, only the resource, builders, XP and crowns
        // displays appear. The main buttons unlock afterward.
        if (Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0)
        {
            int age = Main.GetInstance().pm.GetAge();

            laypWin.gameObject.SetActive(true);
            inventoryButton.SetActive(true);
            settingsButton.SetActive(true);

            if (age >= 3) 
            {
                Debug.Log("Age is " + age + " so enabling leaderboard button");
                leaderboardButton.SetActive(true);
            }    

            messagesButton.SetActive(true);
            marketButton.SetActive(true);
            attackButton.SetActive(true);
        }

        // UpdateButtons runs last, so its age rules override the choices above. For example, at
        // age 2 the combat log button that was hidden here is turned back on.
        UpdateButtons();
    }

    /// <summary>
    /// A home tap only closes the inventory window if it is open. Otherwise it does nothing.
    /// </summary>
    public void OnHomeTap()
    {
        if (inventoryWin.activeSelf)
        {
            inventoryWin.SetActive(false);
            return;
        }        
    }

    public void CloseInventoryWin()
    {
        inventoryWin.SetActive(false);
    }

    public void UpdateInventoryWin()
    {
        // The window is refreshed only while it is visible. The controller is fetched once and
        // cached.
        if (!inventoryWin.activeSelf)
        {
            return;
        }

        if (m_iwc == null)
        {
            m_iwc   = inventoryWin.GetComponent<InventoryWinController>();
        }
        m_iwc.UpdateUI();
    }

    public void UpdateButtons()
    {
        // lock/unlock LEVEL dependent features

        int age = Main.GetInstance().pm.GetAge();

        if (age < 3 && shieldWin.activeSelf)                            shieldWin.SetActive(false);
            else if (age >= 3 && !shieldWin.activeSelf)                 shieldWin.SetActive(true);

        if (age < 3 && trophiesWin.activeSelf)                          trophiesWin.SetActive(false);
            else if (age >= 3 && !trophiesWin.activeSelf)               trophiesWin.SetActive(true);

        if (age < 3 && leaderboardButton.activeSelf)                    leaderboardButton.SetActive(false);
            else if (age >= 3 && !leaderboardButton.activeSelf)         leaderboardButton.SetActive(true);
        
        // temporarily locking this out at age 1
        if (age < 2 && combatLogButton.activeSelf)                   combatLogButton.SetActive(false);
            else if (age >= 2 && !combatLogButton.activeSelf)        combatLogButton.SetActive(true);  
        
        // The third branch runs only when neither toggle applied. That means a player under age 3
        // whose editor button is hidden, and who is not logged in, still gets it shown.
        if (age < 3 && editorButton.activeSelf)                        editorButton.SetActive(false);
            else if (age >= 3 && !editorButton.activeSelf)             editorButton.SetActive(true);
            else if (!Main.GetInstance().IsLoggedIn()) editorButton.SetActive(true);  // no need to lock editor if the user doesn't even have an account

        // This only ever hides the deal button. Showing it is left to StartSpecialDeal and
        // ShowSpecialDealButton.
        if (m_specialDealID < 1)
            specialDealButton.SetActive(false);

        // Runs after the deal button may have been hidden, so the Kindle layout follows its final
        // state.
        UpdateSettingsButtonPosition();
    }

    // On Kindle, the settings button moves up when the special deal button is hidden.
    public void UpdateSettingsButtonPosition()
    {
        if (ScalabilityMgr.IsKindle())
        {
            // Zero serves as the "not captured" marker. The capture must happen while the button
            // is still at its layout position, before any shift below.
            if (m_settingsButtonInitialY == 0)
            {
                m_settingsButtonInitialY = settingsButton.transform.localPosition.y;
            }

            if (specialDealButton.activeSelf)
            {
                Vector3 newPos          = settingsButton.transform.localPosition;
                newPos.y                = m_settingsButtonInitialY;
                settingsButton.transform.localPosition  = newPos;
            }
            else
            {

                Vector3 newPos          = settingsButton.transform.localPosition;
                // With the deal button hidden, the settings button sits 182 units above its
                // captured position. For example, a captured y of -300 becomes -118.
                newPos.y                = m_settingsButtonInitialY + 182f;
                settingsButton.transform.localPosition  = newPos;
            }
        }
    }

    public void Init()
    {
        // Skips the LAYP window's Init when it is already done or still in progress, so it is not
        // started twice.
        if (!laypWin.IsInitialized && !laypWin.IsInitializing)
        {
            laypWin.Init();
        }

        battleLabel     .text = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_battle");
        storeLabel      .text = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_store");
        foodHelpLabel   .text = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_food_help");
        goldHelpLabel   .text = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_gold_help");
        crownsHelpLabel .text = Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_crowns_help");


        marketNotifLabel = marketNotifPanel.transform.FindChild("notifLabel").GetComponent<UILabel>();
        attackNotifLabel = attackNotifPanel.transform.FindChild("notifLabel").GetComponent<UILabel>();
        battleNotifLabel = battleNotifPanel.transform.FindChild("notifLabel").GetComponent<UILabel>();

        // Handlers are added with +=, so Init should run once. Each further call adds another copy
        // of every click handler, and one click would then run each of them more than once.
        UIEventListener.Get(playerButton).onClick +=
            delegate(GameObject go)
            {
                WinMgr.GetInstance().ShowPlayerInfoWin(Main.GetInstance().pm.GetPID());
            };

        UIEventListener.Get(marketButton).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_market_click");
                // When RailsMgr is enabled and forbids the store, the click is ignored after being
                // logged.
                if (RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.NoStore())
                  return;
                Main.GetInstance().GameInput.OnOpenWindow();
                WinMgr.GetInstance().ShowMarket();
            };

        UIEventListener.Get(attackButton.gameObject).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_attack_click");
                if (RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.NoBattle())
                  return;                

                // Attacking with no troops shows a localized error and stops there.
                if(!Main.GetInstance().troopMgr.HasTroops())
                {
                     GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("global_build_troops"));
                    return;
                }

                // The puny-army popup appears at most once. The stat is raised before the popup is
                // shown, so a later click with, say, 3 troops (stat now 1) goes straight to the
                // combat select window.
                if(Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_PUNY_ARMY) < 1 && Main.GetInstance().troopMgr.GetTotalTroopPopulation() < 5)
                {
                    Main.GetInstance().pm.SimAdd(TagEnum.STAT_FTUE_PUNY_ARMY, 1);

                    string title        = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_army_puny");
                    string body         = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_army_puny_body");
                    string okButton     = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_army_train");
                    string cancelButton = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_army_attack");

                    WinMgr.GetInstance().SetOkCancelPopupCloseButton(true);   // default the popup ok/cancel button to act like a cancel button (only active when the button pressed)
                    // The popup's OK opens barracks training through ShowBarracks. Cancel opens
                    // the combat select window, so the player can still attack.
                    WinMgr.GetInstance().ShowGenericPopup
                    (
                        title, body,
                        ShowBarracks,           okButton,
                        WinMgr.GetInstance().combatSelectWin.Show, cancelButton
                    );
                    return;
                }

                // since we're removing the combat general FTUE, go ahead
                // and log the funnel events for ending it here
                Analytics.Platform.BattleFunnelPvpEvent("battle",-1);
                // Both battle funnel events are logged on every attack click that gets this far,
                // just before the combat select window opens.
                Analytics.Platform.BattleFunnelPveEvent("battle",string.Empty);
                // after the initial FTUE, clicking the SWORD takes you right into a general list
                WinMgr.GetInstance().combatSelectWin.Show();
                RailsMgr.Instance.CheckBattleWinFtueConditions();
            };

        UIEventListener.Get(allianceButton.gameObject).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_alliance_click");
                WinMgr.GetInstance().ToggleAllianceManagerWin();
            };

        UIEventListener.Get(replayButton.gameObject).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_replay_click");
                Main.GetInstance().ToggleReplayMode();
            };

        UIEventListener.Get(settingsButton.gameObject).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_settings_click");
                WinMgr.GetInstance().ShowSettingsWin();
            };

        UIEventListener.Get(combatLogButton.gameObject).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_combatlog_click");
                if (RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.NoInbox())
                  return;
                WinMgr.GetInstance().ToggleAttackHistoryWin();
            };

        UIEventListener.Get(leaderboardButton.gameObject).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_leaderboard_click");
                
                // The leaderboard opens when rails are off or on the leaderboard step. Clearing
                // the league change here is what lets Update hide the leaderboard badge.
                if (!RailsMgr.Instance.IsEnabled() || RailsMgr.Instance.IsLeaderboardStep())
                {
                    
                    WinMgr.GetInstance().ShowLeaderboard();
                    LeagueMgr.instance.ClearLeagueChange();
                }
            };

        UIEventListener.Get(addCrownsButton).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_addcrowns_click");
                
                // The payment funnel entry is recorded before the purchase window opens.
                Analytics.GetEvent<PaymentEvent>(null).EnterFunnel("plus", "click_plus");
                Main.GetInstance().GameInput.OnOpenWindow();
                WinMgr.GetInstance().ShowPurchaseCrowns();
            };

        UIEventListener.Get(addCitizensButton).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_addcits_click");
                Main.GetInstance().GameInput.OnOpenWindow();
                WinMgr.GetInstance().ShowMarketCategory("citizens");
            };

        UIEventListener.Get(shieldButton).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_shield_click");
                Main.GetInstance().GameInput.OnOpenWindow();
                WinMgr.GetInstance().ShowMarketCategory("treaty");
            };

        UIEventListener.Get(editorButton).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_editor_click");
                if (RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.NoMapEditor())
                  return;
                Main.GetInstance().GameInput.OnOpenWindow();
                // Other UIs are closed before map editor mode starts.
                WinMgr.GetInstance().CloseUIs();
                WinMgr.GetInstance().mapEditorWin.StartMapEditorMode();
            };

        UIEventListener.Get(inventoryButton).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_inventory_click");
                // The inventory button toggles: a click while the window is open only closes it.
                if (inventoryWin.activeSelf)
                {
                    inventoryWin.SetActive(false);
                    return;
                }
                inventoryWin.SetActive(true);
                inventoryWin.GetComponent<InventoryWinController>().Show();
            };

        UIEventListener.Get(specialDealButton.gameObject).onClick +=
            delegate(GameObject go)
            {
                DBG.AddEventHistory("hud_specialDealButton_click");
                // The closure reads m_specialDealID when clicked, so it always opens whichever
                // deal StartSpecialDeal last set.
                WinMgr.GetInstance().ShowSpecialDeal(m_specialDealID);
                Analytics.GetEvent<PaymentEvent>(null).EnterFunnel("special_deal", "click_special_deal_hud");
            };

        actionWin.Init();
        inventoryWin.GetComponent<InventoryWinController>().Init();
        // Set only after the action and inventory windows are initialized, so Update never runs
        // against half-initialized windows.
        m_initialized = true;
    }

    void Start()
    {
    }

    void Update() 
    {
        if (!m_initialized)                     return;
        // Skips the frame when no player model is loaded yet, since everything below reads from
        // it.
        if (Main.GetInstance().pm == null)      return;

        // Counters, shield timer and badges only update at the peaceful home. Elsewhere their last
        // values stay on screen.
        if (Main.GetInstance().IsAtPeacefulHome())
        {
            if(m_goldDirty || targetGold != currentGold)
            {
                // Mathf.Lerp with t below 1 only closes part of the gap each frame. The label
                // shows the target once the rounded value reaches it, and the block keeps running
                // while the floats differ.
                float amount = Mathf.Lerp(currentGold, targetGold, interpolationValue * Time.deltaTime);
                currentGold = amount;

                curGoldAmount.text = NumericFormatter.ToDelimitedString(Mathf.RoundToInt(amount));
                // A max of 0 is skipped to avoid dividing by zero, which leaves the bar at its
                // previous value.
                if (maxGold > 0) goldProgressBar.value = amount / maxGold;
                m_goldDirty=false;
            }

            if(m_foodDirty ||targetFood != currentFood)
            {
                float amount = Mathf.Lerp(currentFood, targetFood, interpolationValue * Time.deltaTime);
                currentFood = amount;

                curFoodAmount.text = NumericFormatter.ToDelimitedString(Mathf.RoundToInt(amount));
                // Food is mirrored into the training window's label and progress bar with the same
                // eased value.
                curFoodTrainingWindowAmount.text = NumericFormatter.ToDelimitedString(Mathf.RoundToInt(amount));
                if (maxFood > 0)
                {
                    foodProgressBar.value = amount / maxFood;
                    curFoodTrainingProgressBar.value = amount / maxFood;
                }
                m_foodDirty=false;
            }

            // A positive remaining time shows a countdown. Otherwise the localized "no treaty"
            // text appears, and each case gets its own color markup prefix.
            double diff = m_shieldEndTime - Main.getUnwarpedTime();
            if (diff > 0)
            {
                shieldLabel.text = "[83ff97]" + UIMarkup.GetTimeString(diff);
            }
            else
            {
                shieldLabel.text = "[ff5d3d]" + Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_treaty_none");
            }
            
            PlayerModel pm  = Main.GetInstance().pm;
            Player p        = Main.GetInstance().player;

            // The market badge shows the total from the market window while any tab notification
            // is active.
            if (pm.AnyTabNotificationActive())
            {
                if (!marketNotifPanel.activeSelf) marketNotifPanel.SetActive(true);
                marketNotifLabel.text = ""+ WinMgr.GetInstance().marketWin.GetNotifPanelTotal();
            }
            else marketNotifPanel.SetActive(false);

            if (LeagueMgr.instance.GetLeagueChange())
            {
                if (!leaderboardNotifPanel.activeSelf) leaderboardNotifPanel.SetActive(true);
                marketNotifLabel.text = "1";
            }
            else leaderboardNotifPanel.SetActive(false);

            int unseenBattleHistoryCount    = pm.GetUnseenBattleNotifs();
            if (unseenBattleHistoryCount > 0)
            {            

                // The battle badge appears only when the CTW event is enabled and active and the
                // player meets its age requirement. With no unseen battles it is hidden.
                if (GlobalVars.CTW_EVENTS_ENABLED && GlobalVars.CTW_EVENT_ACTIVE && Main.GetInstance().campaignMgr.GetCTWEventMgr().DoesPlayerMeetAgeRequirement(Main.GetInstance().pm))
                {
                    if (!battleNotifPanel.activeSelf)       battleNotifPanel.SetActive(true);
                    battleNotifLabel.text = "" + unseenBattleHistoryCount;
                }
            }
            else
            {
                battleNotifPanel.SetActive(false);
            }

            // The attack badge adds unseen attacks, unseen defenses and unread mail. For example,
            // 2 + 1 + 3 shows 6.
            int count = pm.GetUnseenAttackHistories() +
                        pm.GetUnseenDefenseHistories() + p.unseenMailCount;
            if (count > 0)
            {
                if (!attackNotifPanel.activeSelf)   attackNotifPanel.SetActive(true);
                attackNotifLabel.text = "" + count;
            }
            else
            {
                attackNotifPanel.SetActive(false);
            }

            // A one-time defense-log guided step fires once the world is populated, rails are
            // idle, an unseen defense exists, and the stat is still 0.
            if(GlobalVars.isWorldFinishedPopulating && !RailsMgr.Instance.IsEnabled() && pm.GetUnseenDefenseHistories() > 0 && pm.GetTotalStat(TagEnum.STAT_FTUE_DEFENSE_LOG) < 1)
            {
                EntityController townHall   = Main.GetInstance().tagQuery.GetOne(TagEnum.town_hall);

                // It waits while the town hall is absent or in nation selection. The stat is then
                // raised and saved so the step never fires again.
                if(townHall != null && townHall.IsSelectingNation() == false)
                {
                    RailsMgr.Instance.Go("defense_log", true);
                    Main.GetInstance().pm.SimAdd(TagEnum.STAT_FTUE_DEFENSE_LOG, 1);
                    Main.GetInstance().SavePlayerModel();
                }
                
            }
        }
    }

    /// <summary>
    /// Each setter marks its counter dirty only when the value actually changes. Integer targets
    /// are stored in float fields for easing.
    /// </summary>
    public void SetTargetFood(int target)   { if(targetFood != target)  { targetFood    = target;  m_foodDirty = true; } }
    public void SetMaxFood(int max)         { if(maxFood !=  max)       { maxFood       = max;     m_foodDirty = true; } }
    public void SetTargetGold(int target)   { if(targetGold != target)  { targetGold    = target;  m_goldDirty = true;  } }
    public void SetMaxGold(int max)         { if(maxGold !=  max)       { maxGold       = max;     m_goldDirty = true;  }}
    public void SetShieldEndTime(double shieldEndTime)
    {
        m_shieldEndTime     = shieldEndTime;
    }

    public void ShowPlacementLabel()
    {
        placementInstructionLabel.gameObject.SetActive(true);
    }

    public void HidePlacementLabel()
    {
        placementInstructionLabel.gameObject.SetActive(false);
    }

    public void ShowBarracks()
    {
        // Opens troop training on the first entity tagged as barracks in the tag query's list.
        EntityController entity = Main.GetInstance().tagQuery.Get(TagEnum.barracks)[0];
        WinMgr.GetInstance().ShowTrainTroops(entity);
    }

    public void HideSpecialDealButton()
    {
        if (specialDealButton.activeSelf)
        {
            specialDealButton.SetActive(false);
        }
    }

    public void ShowSpecialDealButton()
    {
        if (!specialDealButton.activeSelf)
        {
            specialDealButton.SetActive(true);
        }
    }

    public void StartSpecialDeal(int id)
    {
        // The deal config is fetched first so the HUD icon can be set from it. After that the
        // Kindle layout is recomputed for the now-visible button.
        SpecialDealConfig sdc   = SpecialDealConfig.Get(id);
        m_specialDealID         = id;
        specialDealButton.SetActive(true);

        specialDealIcon.SetUISpriteNameUsingXmlId(sdc.GetSpecialDealHUDIcon(), false);
        UpdateSettingsButtonPosition();
    }

    public void StopSpecialDeal()
    {
        // Clearing the id to 0 also keeps UpdateButtons from leaving the deal button visible.
        m_specialDealID = 0;
        specialDealButton.SetActive(false);
        UpdateSettingsButtonPosition();
    }
}
