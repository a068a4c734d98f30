/*
 * Controls one general's row in the training window. Init stores the general and the castle, sets
 * the fixed labels, wires the activate, finish and info buttons, then calls UpdateUI. UpdateUI
 * picks one display state in priority order: locked, being upgraded while not active, on cooldown,
 * training, or available. AttemptTrain checks unlock, queue and resources before BuyGeneral
 * charges the cost and enqueues production. Every query reads m_castle, so Init or SetCastle must
 * run before UpdateUI.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TrainGeneralSlotController : MonoBehaviour 
{
    public UILabel titleLabel;
    public UILabel levelLabel;
    public UILabel costLabel;
    public UILabel reqLabel;
    public UILabel activeLabel;
    public UISprite itemSprite;
    public UISprite backSprite;
    public UISlider progressBar;
    public UILabel progressTimeLabel;
    public UILabel progressBarLabel;
    public GameObject activateButton;
    public UILabel activateButtonLabel;
    public GameObject infoButton;
    public UISprite infoSprite;
    public GameObject finishButton;
    public UILabel finishButtonLabel;

    /// <summary>
    /// The general this slot shows. It stays NULL until Init sets it.
    /// </summary>
    public TagEnum m_general = TagEnum.NULL;
    /// <summary>
    /// The castle queried for unlock state, troop buckets and cooldown timestamps. SetCastle can
    /// replace it after Init.
    /// </summary>
    private EntityController m_castle = null;
    public bool isCooldownComplete;

    public void Init(TagEnum general, EntityController castle)
    {
        m_general = general;
        m_castle = castle;

        titleLabel.text = TroopConfig.GetDisplayName(m_general);

        int lvl = Main.GetInstance().pm.GetTroopLevel(m_general);
        string itemSpriteName = Util.GetUnitSpriteName(m_general, lvl);
        itemSprite.SetUISpriteNameUsingXmlId(itemSpriteName);
        WinMgr.MakePixelPerfectTimesPercent(itemSprite, 1.5f);

        activateButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_activate_label");
        activeLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_active_label");

        // Activate if clicked on button
        UIEventListener.Get(activateButton).onClick += delegate
    	{
            // Both UIEventListener handlers are added with += on every Init call.
            DBG.AddEventHistory("train_general_win_train");
            AttemptTrain();
        };
        
        // Finish cooldown with cost confirmation
        UIEventListener.Get(finishButton).onClick += delegate
        {
            DBG.AddEventHistory("train_general_win_finish");
            // A cost below 1 finishes the cooldown at once with no popup. Otherwise a yes/no popup
            // shows the general's name and gem cost, and FinishCooldown runs only on yes.
            if (GetCooldownCost() < 1)
            {
                FinishCooldown();
            }
            else
            {
                string finishTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("general_finish_cooldown_title");
                string finishBody =
                    string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("general_finish_cooldown_body"),
                    TroopConfig.GetDisplayName(m_general), GetCooldownCost(), UIMarkup.gemsIcon);
                WinMgr.GetInstance().ShowYesNoPopup(finishTitle, finishBody, FinishCooldown);
            }
        };

        // The info handler is added only when the button has no InputHandler yet, so repeated Init
        // calls attach it once.
        if (infoButton.GetComponent<InputHandler>() == null)
        {
            InputHandler inputHandler = infoButton.AddComponent("InputHandler") as InputHandler;
            inputHandler.OnClickEventCallback += () =>
            {
                DBG.AddEventHistory("general_win_info");
                // show general information                
                WinMgr.GetInstance().ShowTroopInfoWin(TroopConfig.Get(m_general));
            };
        }

        UpdateUI();
    }

    private void OnClick()
    {
        // Any OnClick message sent to this slot's object simply refreshes the display.
        UpdateUI();
    }

    public void SetCastle(EntityController castle)
    {
        m_castle = castle;
    }

    public IEnumerator TimedUpdate(float waitTime)
    {
        // Refreshes once after waitTime seconds. BuyGeneral starts it with 1 second so the slot
        // redraws after production is enqueued.
        yield return new WaitForSeconds(waitTime);
        UpdateUI();
    }

    public void UpdateUI()
    {
        // Guard: reflect when the general is active
        if (m_general == Main.GetInstance().troopMgr.GetActiveGeneral())
        {
            // The green marking survives only in the cooldown and training branches. The locked
            // and upgrading branches set the title to half-transparent white, and the available
            // branch sets it to white.
            titleLabel.color = Color.green;
        }
        else
        {
            titleLabel.color = Color.white;
        }

        // Guard: BY THIS POINT, NULL SHOULDN'T BE POSSIBLE
        if (m_general == TagEnum.NULL)
        {
            // Without a general there is nothing to look up, so the level and state are left as
            // they are.
            return;
        }

        // Set level
        levelLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_level") + " " + TroopConfig.GetUpgradeLevel(m_general);

        // Guard: Check for level to make available to recruit (show button if meet level)
        if (!m_castle.IsTroopUnlocked(m_general))
        {
            // Set the backgrounds
            backSprite.color = new Color(1,1,1,1);
            titleLabel.color = new Color(1, 1, 1, 0.5f);
            infoSprite.color = new Color32(180, 180, 180, 255);
            // Locked slots use the dead background and greyed icon and info colours.
            backSprite.spriteName = "buildingBackgroundDEAD";
            itemSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.65f);

            // Show the requirement
            int level = UpgradeHelperConfig.GetUpgradeLevelRequirement(m_general);
            // The localized format receives the required upgrade level and the castle's display
            // name. AttemptTrain shows the same message.
            reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), level, m_castle.GetDisplayName());
            reqLabel.gameObject.SetActive(true);

            // Hide the buttons
            activateButton.SetActive(false);
            finishButton.SetActive(false);

            // Hide others
            activeLabel.gameObject.SetActive(false);
            progressBar.gameObject.SetActive(false);
        }

        // Check if this is under upgrade and this is not the active general
        else if (IsUpgrading() && !IsActive())
        {
            // Set the backgrounds
            backSprite.color = new Color(1, 1, 1, 1);
            // Uses the same greyed look as a locked slot. The active general falls through to the
            // later branches even while it is being researched.
            titleLabel.color = new Color(1, 1, 1, 0.5f);
            infoSprite.color = new Color32(180, 180, 180, 255);
            backSprite.spriteName = "buildingBackgroundDEAD";
            itemSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.65f);

            // Update the requirement label
            reqLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_generals_being_upgraded");
            reqLabel.gameObject.SetActive(true);

            // Hide the buttons
            activateButton.SetActive(false);
            finishButton.SetActive(false);

            // Hide others
            activeLabel.gameObject.SetActive(false);
            progressBar.gameObject.SetActive(false);

        }
        // Check if this general is overriden and cannot be trained for a given cooldown
        else if (IsOnCooldown())
        {
            // The cooldown state shows the finish button and the time label. Its colours are not
            // set here, so they keep whatever an earlier UpdateUI left.
            reqLabel.gameObject.SetActive(false);
            activateButton.SetActive(false);
            finishButton.SetActive(true);
            activeLabel.gameObject.SetActive(false);
            progressBar.gameObject.SetActive(true);
            progressTimeLabel.gameObject.SetActive(true);
        }
        // Check if this building is being actively trained
        else if (IsTraining())
        {            
            // The training state shows the progress bar but no time label and no finish button.
            reqLabel.gameObject.SetActive(false);
            activateButton.SetActive(false);
            finishButton.SetActive(false);
            activeLabel.gameObject.SetActive(false);
            progressBar.gameObject.SetActive(true);
            progressTimeLabel.gameObject.SetActive(false);
        }
        else
        {
            // Set the backgrounds
            backSprite.color = new Color(1, 0.45f, 1, 1);
            // In the available state the slot returns to the normal background and full colours.
            infoSprite.color = new Color32(255, 164, 137, 255);
            titleLabel.color = new Color(1, 1, 1, 1);
            backSprite.spriteName = "buildingBackground";
            itemSprite.color = Color.white;

            // Hide label but make sure this is shown
            reqLabel.gameObject.SetActive(false);
            progressBar.gameObject.SetActive(false);
            finishButton.SetActive(false);

            // Get build cost information
            int lvl = TroopConfig.GetUpgradeLevel(m_general);
            TagEnum costType = TroopConfig.GetBuildCostType(m_general, lvl);
            int costAmount = TroopConfig.GetBuildCostAmount(m_general, lvl);
            double time = TroopConfig.GetBuildTime(m_general, lvl);

            // Update the cost label and color it the costAmount is larger than the totalStat
            string txt = "";
            // When the cost exceeds the player's total of that resource, it is wrapped in the
            // error colour markup.
            if (costAmount > Main.GetInstance().pm.GetTotalStat(costType))
            {
                txt += UIMarkup.errorColor + NumericFormatter.ToDelimitedString(costAmount) + UIMarkup.endMarkup;
            }
            else
            {
                txt += NumericFormatter.ToDelimitedString(costAmount);
            }
            // The cost label is looked up by child path on every refresh, and the result
            // overwrites the costLabel field.
            costLabel = gameObject.transform.FindChild("Animation/BuyButton/CostLabel").gameObject.GetComponent<UILabel>();
            costLabel.text = txt + "[food]";

            // Check if this is the current general
            if (IsActive())
            {
                txt += UIMarkup.GetResourceTextIcon(costType) + " " + UIMarkup.GetTimeString(time);
                // The active general shows the active label in place of the activate button.
                activeLabel.gameObject.SetActive(true);
                activateButton.SetActive(false);
            }
            else
            {
                activeLabel.gameObject.SetActive(false);
                activateButton.SetActive(true);
            }
        }
    }

    private bool IsActive()
    {
        return Main.GetInstance().troopMgr.GetActiveGeneral() == m_general;
    }

    public void AttemptTrain()
    {
        // Check if unlocked
        if (!m_castle.IsTroopUnlocked(m_general))
        {
            // A locked general only gets the level requirement message. No resources are checked.
            int level = UpgradeHelperConfig.GetUpgradeLevelRequirement(m_general);
            GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), level, m_castle.GetDisplayName()));
            return;
        }

        //Check if a general is currently being trained
        if (m_castle.IsGeneralQueued())
        {
            // Only one general can be queued at a castle at a time.
            GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("train_already_progress"));
            return;
        }

        // Check resources
        int lvl = TroopConfig.GetUpgradeLevel(m_general);
        TagEnum otherType = TroopConfig.GetBuildCostType(m_general, lvl);
        int buildCostAmount = TroopConfig.GetBuildCostAmount(m_general, lvl);
        Main main = Main.GetInstance();
        int totalStat = main.pm.GetTotalStat(otherType);
        // On a shortfall the buy popup gets the difference. For example, a cost of 500 with 320
        // held passes 180, and UpdateUI runs as the popup's callback.
        if (main.pm.GetTotalStat(otherType) < buildCostAmount && totalStat < buildCostAmount)
        {
            int diff = buildCostAmount - totalStat;
            WinMgr.GetInstance().ShowResourceBuyPopup(diff, otherType, "troops", Tag.GetStringFromTag(m_general), lvl, UpdateUI);
        }
        else
        {
            // Check to see if there is a previous active general. Remove
            // the active general if there is and the new general is different
            if (HasGeneral())
            {
                // Training is refused when this general is already active. Training a different
                // general first clears the castle's troops through RemoveAllTroops.
                if (IsActive())
                {
                    GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("train_already_active"), TroopConfig.GetDisplayName(m_general)));
                    return;
                }
                else
                {
                    m_castle.RemoveAllTroops();
                }
            }

            // Buy this general
            BuyGeneral();
        }
    }

    public void BuyGeneral()
    {
        // Recomputes the cost but does not check resources itself. AttemptTrain makes that check
        // before calling it.
        int lvl = TroopConfig.GetUpgradeLevel(m_general);
        TagEnum otherType = TroopConfig.GetBuildCostType(m_general, lvl);
        int buildCostAmount = TroopConfig.GetBuildCostAmount(m_general, lvl);

        // Analytics
        int curResourceAmount = m_castle.pm.GetTotalStat(otherType);
        int curResourceMax = m_castle.pm.GetTotalMaxStat(otherType);
        // The analytics amounts are read from the castle before the charge below.
        Analytics.Platform.SpendEvent("buy", "troops", string.Empty, otherType, buildCostAmount, Tag.GetStringFromTag(m_general), lvl, 1, curResourceAmount, curResourceMax);

        // Charge
        Main.GetInstance().pm.SimSubtract(otherType, buildCostAmount);

        // Enqueue troop
        m_castle.EnqueueTroopProduction(m_general);

        // Tutorial
        RailsMgr.Instance.OnPurchase(m_general, 1);

        // Update UI
        UpdateUI();
        StartCoroutine(TimedUpdate(1f));
    }

    private bool HasGeneral()
    {
        // True if any troop factory has a general queued, or if a general is already active.
        IList<EntityController> forges = Main.GetInstance().tagQuery.Get(TagEnum.troop_factory);
        foreach (EntityController forge in forges)
        {
            if (forge.IsGeneralQueued())
            {
                return true;
            }
        }

        return Main.GetInstance().troopMgr.GetActiveGeneral() != TagEnum.NULL;
    }

    public bool IsTraining()
    {
        // The slot counts as training when its general is the type of the first non-empty troop
        // bucket.
        if (GetEnqueuedGeneral() == m_general)
        {
            return true;
        }
        
        return false;
    }

    public bool IsOnCooldown()
    {
        // The base cooldown is cut by the respawn bonus as a percentage. For example, 3600 with a
        // bonus of 25 gives 3600 * 75 / 100 = 2700. The general is on cooldown while the unwarped
        // time is before the stored cooldown value plus 2700.
        double cooldownTime = GlobalVars.generalCooldown * (100 - m_castle.pm.GetTotalStat(TagEnum.TECH_GENERAL_RESPAWN_BONUS)) / 100.0;
        if (Main.getUnwarpedTime() < m_castle.GetGeneralCooldown(m_general) + cooldownTime)
        {
            return true;
        }

        return false;
    }

    public int GetCooldownCost()
    {
        double cooldownTime = GlobalVars.generalCooldown * (100 - m_castle.pm.GetTotalStat(TagEnum.TECH_GENERAL_RESPAWN_BONUS)) / 100.0;
        double delta = m_castle.GetGeneralCooldown(m_general) + cooldownTime - Main.getUnwarpedTime();
        int cost = BuyoutCalculator.ConvertTimeToGems(delta, true);
        if (cost > 0)
        {
            // A positive gem cost is divided and floored at 1. For example, 30 gems with a divisor
            // of 4 gives 7, and 3 gems gives 0, raised to 1. A zero or negative cost is returned
            // unchanged.
            cost = System.Math.Max(1, cost / GlobalVars.GeneralCooldownCostDivisor());
        }
        return cost;
    }

    private void FinishCooldown()
    {
        int cost = GetCooldownCost();        
        int curResourceAmount = m_castle.pm.GetTotalStat(TagEnum.GEMS);

        // Needs strictly more gems than the cost, so a cost of 10 with exactly 10 gems goes to
        // NotEnoughCrowns. On success the player model is saved right after the cooldown is
        // cleared.
        if (cost < curResourceAmount)
        {
            // AnalyticsBuyout
            Analytics.Platform.SpendEvent("finish", "general_cooldown", string.Empty, TagEnum.GEMS, cost, Tag.GetStringFromTag(m_general), 1, 1, curResourceAmount, 0);

            // Spend gems and clear cooldown
            m_castle.pm.SimSubtract(TagEnum.GEMS, cost);
            m_castle.FinishGeneralCooldown(m_general);
            Main.GetInstance().SavePlayerModel();
        }
        else
        {
            // Not enough gems, tell about gem store
            WinMgr.GetInstance().NotEnoughCrowns();
        }
    }

    private TagEnum GetEnqueuedGeneral()
    {
        // Returns the type of the first bucket with a positive count, or NULL when the list is
        // empty or every bucket is empty.
        List<TroopBucket> buckets = m_castle.GetTroopBuckets();
        TagEnum general = TagEnum.NULL;
        if (buckets.Count > 0)
        {
            foreach (TroopBucket bucket in buckets)
            {
                if (bucket.Count > 0)
                {
                    general = bucket.Type;
                    break;
                }
            }
        }
        return general;
    }

    private bool IsUpgrading()
    {
        // Returns false when there is no armory or when the armory is researching a different
        // troop.
        EntityController armoryController = Main.GetInstance().tagQuery.GetOne(TagEnum.armory);
        if (armoryController != null && armoryController.GetTroopBeingResearched() == m_general)
        {
            return true;
        }
        return false;
    }
}
