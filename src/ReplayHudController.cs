using System.Collections;
using UnityEngine;

/// <summary>
/// Fills the replay HUD from a BattleConfig and refreshes resource and timer labels each fixed
/// step. Init must run before Show so the localized titles and the hidden trade-good slot template
/// are in place.
/// </summary>
public class ReplayHudController : MonoBehaviour
{
    public UILabel attackerName;
    public UILabel defenderName;
    public UILabel attackerNationAge;
    public UILabel attackerAlliance;
    public UILabel attackerLevel;
    public UILabel defenderLevel;
    public UILabel defenderNationAge;
    public UILabel defenderAlliance;
    public UILabel attackerGold;
    public UILabel attackerFood;
    public UILabel defenderGold;
    public UILabel defenderFood;
    public UILabel attackerTrophies;
    public UILabel defenderTrophies;
    public UILabel lootStolenTitle;
    public UILabel availableLootLabel;
    public GameObject availableTradeGoodsWin;
    public UILabel availableTradeGoodsTitle;
    public UIGrid rareItemsGrid;
    public GameObject rareItemsSlot;
    public DamagePercentWinController damagePercentWin;
    public GameObject endBattleButton;
    public UILabel endBattleLabel;
    public UILabel speedUpLabel;
    public UILabel battleTimeRemainingLabel;
    public UILabel timeRemainingTitleLabel;

    bool m_isInitialized;
    bool m_isInitializing;

    BattleConfig m_battleConfig;

    public bool IsInitialized()
    {
        return m_isInitialized;
    }

    public bool IsInitializing()
    {
        return m_isInitializing;
    }

    public void Show(BattleConfig battleConfig)
    {
        // Kept so the header labels can be rebuilt from the same config. Live values below come
        // from battleMgr, not from this config.
        m_battleConfig = battleConfig;

        attackerName.text = m_battleConfig.attackerModel.GetLeagueIcon() + " " + Util.UnicodeUnEscape(m_battleConfig.attackerModel.id.name);
        defenderName.text = m_battleConfig.defenderModel.GetLeagueIcon() + " " + Util.UnicodeUnEscape(m_battleConfig.defenderModel.id.name);

        attackerAlliance.text = m_battleConfig.attackerModel.GetAllianceCrestIcon() + Util.UnicodeUnEscape(m_battleConfig.attackerModel.GetAllianceName());
        // The crest goes after the defender's alliance name and before the attacker's, so each
        // crest sits on the outer side of its panel.
        defenderAlliance.text = Util.UnicodeUnEscape(m_battleConfig.defenderModel.GetAllianceName()) + m_battleConfig.defenderModel.GetAllianceCrestIcon();

        attackerNationAge.text = NationConfig.Get(m_battleConfig.attackerModel.GetNation()).GetDisplayName()
            + " - " + Age.GetAgeName(m_battleConfig.attackerModel.GetAge());

        defenderNationAge.text = NationConfig.Get(m_battleConfig.defenderModel.GetNation()).GetDisplayName()
                                    + " - " + Age.GetAgeName(m_battleConfig.defenderModel.GetAge());

        attackerLevel.text = m_battleConfig.attackerModel.GetLevel().ToString();
        defenderLevel.text = m_battleConfig.defenderModel.GetLevel().ToString();

        // Enables the parents as well as the labels, since hiding a parent would hide the label
        // even when the label itself is active.
        battleTimeRemainingLabel.gameObject.transform.parent.gameObject.SetActive(true);
        timeRemainingTitleLabel.gameObject.transform.parent.gameObject.SetActive(true);

        // Starts at the full battle duration. OnFixedUpdate counts it down only while the battle
        // is raging.
        battleTimeRemainingLabel.text = UIMarkup.GetTimeString(Main.GetInstance().battleMgr.GetBattleDuration());
        timeRemainingTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_time_remaining_label");

        // Trophy labels and their parent containers are both switched off, so no empty trophy
        // frame is left showing.
        attackerTrophies.gameObject.SetActive(false);	// temp setting to false on finished replays
        attackerTrophies.gameObject.transform.parent.gameObject.SetActive(false);

        defenderTrophies.gameObject.SetActive(false);
        defenderTrophies.gameObject.transform.parent.gameObject.SetActive(false);

        BattleMgr battleMgr = Main.GetInstance().battleMgr;

        // The defender shows what is still left to take, and the attacker shows what has been
        // looted so far. OnFixedUpdate repeats these four lines to keep them current.
        defenderGold.text = NumericFormatter.ToDelimitedString(battleMgr.GetResource(TagEnum.GOLD));
        defenderFood.text = NumericFormatter.ToDelimitedString(battleMgr.GetResource(TagEnum.FOOD));

        attackerGold.text = NumericFormatter.ToDelimitedString(battleMgr.GetAttackerModel().GetResourceLooted(TagEnum.GOLD));
        attackerFood.text = NumericFormatter.ToDelimitedString(battleMgr.GetAttackerModel().GetResourceLooted(TagEnum.FOOD));

        // The trade goods window appears only when the storehouse feature is on and at least one
        // good is available. Otherwise it stays hidden, with no stale slots left visible.
        if (GlobalVars.STOREHOUSE_ENABLED && battleMgr.GetAvailableTradeGoods().Count > 0)
        {
            availableTradeGoodsWin.SetActive(true);
            // Removes slots left from an earlier Show, so repeated replays do not pile up
            // duplicate icons.
            Util.DestroyChildren(rareItemsGrid.gameObject, true);

            foreach (TagEnum collectible in battleMgr.GetAvailableTradeGoods())
            {
                CreateTradeGoodSlot(collectible);
            }
            // Asks NGUI to lay the grid out again after children were added. Without this the new
            // slots would overlap at the origin.
            rareItemsGrid.repositionNow = true;
        }
        else
        {
            availableTradeGoodsWin.SetActive(false);
        }

        damagePercentWin.Init(battleMgr);
        damagePercentWin.OnOpen();

        // Activating the object last means OnEnable reads the final timeScale, after every label
        // is filled.
        gameObject.SetActive(true);
    }

    public void SetTimeRemainingText(string str)
    {
        battleTimeRemainingLabel.text = str;
    }


    /// <summary>
    /// NULL entries are skipped, so they never produce an empty slot. The icon sprite is looked up
    /// by the name "icon_action_" followed by the tag name.
    /// </summary>
    void CreateTradeGoodSlot(TagEnum collectible)
    {
        if (collectible != TagEnum.NULL)
        {
            GameObject newSlot = NGUITools.AddChild(rareItemsGrid.gameObject, rareItemsSlot);
            newSlot.SetActive(true);
            // NGUITools.SetActive also activates the children of the cloned template, which was
            // kept inactive by Init.
            NGUITools.SetActive(newSlot, true);
            GameObject iconSpriteObj = newSlot.transform.FindChild("ItemSprite").gameObject;
            iconSpriteObj.SetActive(true);
            iconSpriteObj.GetComponent<UISprite>().SetUISpriteNameUsingXmlId("icon_action_" + collectible.ToString(), false);

            WinMgr.MakePixelPerfectTimesPercent(iconSpriteObj.GetComponent<UISprite>(), 1f);
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Called from outside on each fixed step. The timer text changes only while the battle is
    /// raging, so it freezes at its last value once the battle stops.
    /// </summary>
    public void OnFixedUpdate()
    {
        BattleMgr battleMgr = Main.GetInstance().battleMgr;

        defenderGold.text = NumericFormatter.ToDelimitedString(battleMgr.GetResource(TagEnum.GOLD));
        defenderFood.text = NumericFormatter.ToDelimitedString(battleMgr.GetResource(TagEnum.FOOD));

        attackerGold.text = NumericFormatter.ToDelimitedString(battleMgr.GetAttackerModel().GetResourceLooted(TagEnum.GOLD));
        attackerFood.text = NumericFormatter.ToDelimitedString(battleMgr.GetAttackerModel().GetResourceLooted(TagEnum.FOOD));

        if (battleMgr.IsBattleRaging())
        {
            // Example: a duration of 180 and a timer of 185 gives -5, which the clamp below turns
            // into 0, so the display never goes negative.
            double timeRemaining = Main.GetInstance().battleMgr.GetBattleDuration() - Main.GetInstance().battleMgr.GetBattleTimer();

            // Clamp at 0
            timeRemaining = Mathf.Max(0, (float)timeRemaining);

            SetTimeRemainingText(UIMarkup.GetTimeString(timeRemaining));
        }
    }

    public void CancelInitializing()
    {
        m_isInitializing = false;
    }

    /// <summary>
    /// Re-parents the slot template under this HUD and hides it, so the template is never shown as
    /// a trade good. The labels are filled in later by the coroutine.
    /// </summary>
    public void Init()
    {
        Util.Parent(rareItemsSlot, gameObject);
        rareItemsSlot.SetActive(false);

        m_isInitializing = true;

        // Runs on Main so the coroutine keeps going while this HUD object is inactive. A
        // component's own StartCoroutine would stop when its object is disabled.
        Main.GetInstance().StartCoroutine(_Init());
    }

    public void Reset()
    {
        timeRemainingTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_time_remaining_label");
    }


    /// <summary>
    /// Waits one frame at a time until troopMgr exists, which marks that the managers are ready,
    /// and only then fetches the localized strings. CancelInitializing clears the initializing flag
    /// but does not stop this loop.
    /// </summary>
    IEnumerator _Init()
    {
        while (Main.GetInstance().troopMgr == null)
        {
            yield return 0;
        }

        timeRemainingTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_time_remaining_label");
        availableLootLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_available_loot_label");
        availableTradeGoodsTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_available_trade_goods");
        lootStolenTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_loot_stolen");

        m_isInitialized = true;
    }

    public void OnEnable()
    {
        // Shows the current game speed, for example "x2", each time the HUD is enabled.
        speedUpLabel.text = "x" + Time.timeScale;
    }

    public void ToggleSpeedButtonCallback()
    {
        DBG.AddEventHistory("battle_win_speed_toggle_click");
        if (!GlobalVars.FIGHT_SPEEDUP_ENABLED)
            GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_unsupported_speedup"));
        else
        {
            // Doubles the speed until it reaches MAX_SPEEDUP_SCALE and then wraps back to 1. With
            // a maximum of 4 the cycle is 1, 2, 4, 1. Time.timeScale is global, so this changes
            // the speed of the whole game.
            if (Time.timeScale >= GlobalVars.MAX_SPEEDUP_SCALE)
                Time.timeScale = 1f;
            else
                Time.timeScale = Time.timeScale * 2f;

            speedUpLabel.text = "x" + Time.timeScale;
        }
    }

    public void EndBattleButtonCallBack()
    {
        Main.GetInstance().GoHomeFromBattle();
    }

    public void UnlockRemainingPlayers()
    {
        WinMgr.GetInstance().UnlockRemainingPlayers();
    }
}
