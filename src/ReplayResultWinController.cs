/*
 * Fills the end-of-replay result window from the battle manager and the battle config: player
 * names, levels, alliances, nations, loot, damage, a victory message and a grid of spent troops.
 * Show displays the window. On first use it runs InitOnce, which moves the troop-slot template
 * under this object and hides it, so the template only serves as a clone source.
 * GoHomeButtonCallback resets the stars, leaves the battle and hides the window.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ReplayResultWinController : MonoBehaviour
{
    public UILabel victoryLabel;

    public UILabel attackerName;

    public UILabel defenderName;

    public UILabel attackerLabel;

    public UILabel defenderLabel;

    public UILabel attackerNationAge;

    public UILabel attackerAlliance;

    public UILabel attackerLevel;

    public UILabel defenderLevel;

    public UILabel defenderAlliance;

    public UILabel defenderNationAge;

    public UILabel attackerLootTitle;

    public UILabel defenderLootTitle;

    public UILabel attackerGoodsTitle;

    public UILabel defenderGoodsTitle;

    public UILabel attackerGold;

    public UILabel attackerFood;

    public UILabel defenderGold;

    public UILabel defenderFood;

    public UILabel availableResources;

    public UILabel stolenResources;

    public UIScrollView usedTroopsScrollView;

    public UILabel armyUsedTitleLabel;

    public UILabel goHomeButtonLabel;

    public UIGrid usedTroopsGrid;

    /// <summary>
    /// Template for one spent-troop entry. It stays inactive, and Show clones it into
    /// usedTroopsGrid.
    /// </summary>
    public GameObject troopSlot;

    public UILabel totalDamageTitle;

    public UILabel totalDamageLabel;

    public GameObject attackerOutcome;

    public GameObject defenderOutcome;

    /// <summary>
    /// Set by InitOnce so the template is reparented and hidden only on the first Show.
    /// </summary>
    private bool m_initOnceComplete;

    public ResultVictoryStarsController resultVictoryStars;

    /// <summary>
    /// Config of the replay being shown, kept from the last Show call.
    /// </summary>
    private BattleConfig m_battleConfig;

    public void OnHomeButtonClicked()
    {
    }

    private void InitOnce()
    {
        this.m_initOnceComplete = true;
        Util.Parent(this.troopSlot, base.gameObject);
        this.troopSlot.SetActive(false);
    }

    public void Show(BattleConfig battleConfig)
    {
        this.attackerLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("replay_attacker");
        this.defenderLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("replay_defender");
        this.attackerLootTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("replay_loot_stolen");
        this.defenderLootTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("replay_loot_available");
        this.attackerGoodsTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("replay_goods_stolen");
        this.defenderGoodsTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("replay_goods_available");
        this.totalDamageTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_damage");
        // The localized titles above are set on every call, before this one-time setup.
        if (!this.m_initOnceComplete)
        {
            this.InitOnce();
        }
        BattleMgr bm = Main.GetInstance().battleMgr;
        // Both outcome banners get the same winner text; which one is active marks the winner.
        this.attackerOutcome.transform.FindChild("Label").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("replay_winner");
        this.defenderOutcome.transform.FindChild("Label").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("replay_winner");
        int victoryCount = bm.GetVictoryCount();
        // A victory count of zero shows the defender as winner. Any other count, including a
        // negative one, shows the attacker.
        if (victoryCount == 0)
        {
            this.defenderOutcome.SetActive(true);
            this.attackerOutcome.SetActive(false);
        }
        else
        {
            this.defenderOutcome.SetActive(false);
            this.attackerOutcome.SetActive(true);
        }
        base.gameObject.SetActive(true);
        this.resultVictoryStars.ResetStars();
        this.resultVictoryStars.Show();
        this.resultVictoryStars.GetComponent<UIGrid>().Reposition();
        this.resultVictoryStars.Animate();
        this.m_battleConfig = battleConfig;
        // Each name is the league icon, a space, then the unescaped player name.
        this.attackerName.text = this.m_battleConfig.attackerModel.GetLeagueIcon() + " " + Util.UnicodeUnEscape(this.m_battleConfig.attackerModel.id.name);
        this.defenderName.text = this.m_battleConfig.defenderModel.GetLeagueIcon() + " " + Util.UnicodeUnEscape(this.m_battleConfig.defenderModel.id.name);
        UILabel damageLabel = this.totalDamageLabel;
        int damagePercent = bm.GetDamagePercent();
        damageLabel.text = damagePercent.ToString() + "%";
        // The layouts are mirrored: the attacker's crest comes before the alliance name and the
        // defender's crest after it.
        this.attackerAlliance.text = this.m_battleConfig.attackerModel.GetAllianceCrestIcon() + Util.UnicodeUnEscape(this.m_battleConfig.attackerModel.GetAllianceName());
        this.defenderAlliance.text = Util.UnicodeUnEscape(this.m_battleConfig.defenderModel.GetAllianceName()) + this.m_battleConfig.defenderModel.GetAllianceCrestIcon();
        this.attackerNationAge.text = NationConfig.Get(this.m_battleConfig.attackerModel.GetNation()).GetDisplayName() + " - " + Age.GetAgeName(this.m_battleConfig.attackerModel.GetAge());
        this.defenderNationAge.text = NationConfig.Get(this.m_battleConfig.defenderModel.GetNation()).GetDisplayName() + " - " + Age.GetAgeName(this.m_battleConfig.defenderModel.GetAge());
        UILabel attackerLevelLabel = this.attackerLevel;
        int level = this.m_battleConfig.attackerModel.GetLevel();
        attackerLevelLabel.text = level.ToString();
        UILabel defenderLevelLabel = this.defenderLevel;
        level = this.m_battleConfig.defenderModel.GetLevel();
        defenderLevelLabel.text = level.ToString();
        // Defender amounts come from the battle manager; attacker amounts come from what the
        // attacker model looted.
        this.defenderGold.text = "[coin]" + NumericFormatter.ToDelimitedString(bm.GetResource(TagEnum.GOLD));
        this.defenderFood.text = "[food]" + NumericFormatter.ToDelimitedString(bm.GetResource(TagEnum.FOOD));
        this.attackerGold.text = "[coin]" + NumericFormatter.ToDelimitedString(bm.GetAttackerModel().GetResourceLooted(TagEnum.GOLD));
        this.attackerFood.text = "[food]" + NumericFormatter.ToDelimitedString(bm.GetAttackerModel().GetResourceLooted(TagEnum.FOOD));
        // The message depends on whether the local player is the attacker. As attacker, 0 gives
        // defeat_1, 1 and 2 give victory_1, 3 and 4 give victory_3, and 5 gives victory_5. When
        // the local player is not the attacker, 0 gives victory_3 and 1 through 5 give defeat_1. A
        // count outside 0 to 5 leaves the label text from before.
        if (this.m_battleConfig.attackerModel.id.id == Main.GetInstance().pm.id.id)
        {
            if (victoryCount == 0)
            {
                this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_defeat_1");
            }
            else if (victoryCount == 1)
            {
                this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_1");
            }
            else if (victoryCount == 2)
            {
                this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_1");
            }
            else if (victoryCount == 3)
            {
                this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_3");
            }
            else if (victoryCount == 4)
            {
                this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_3");
            }
            else if (victoryCount == 5)
            {
                this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_5");
            }
        }
        else if (victoryCount == 0)
        {
            this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_victory_3");
        }
        else if (victoryCount == 1)
        {
            this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_defeat_1");
        }
        else if (victoryCount == 2)
        {
            this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_defeat_1");
        }
        else if (victoryCount == 3)
        {
            this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_defeat_1");
        }
        else if (victoryCount == 4)
        {
            this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_defeat_1");
        }
        else if (victoryCount == 5)
        {
            this.victoryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_results_defeat_1");
        }
        // Cleared first because the loop appends. Each available good adds a space and then its
        // icon, so two goods give a leading space before the first icon.
        this.availableResources.text = string.Empty;
        foreach (TagEnum goodType in bm.GetAvailableTradeGoods())
        {
            UILabel availableLabel = this.availableResources;
            availableLabel.text = availableLabel.text + " " + UIMarkup.GetResourceTextIcon(goodType);
        }
        this.stolenResources.text = string.Empty;
        // Entries keyed NULL are skipped. Each entry is appended as its icon followed by its
        // amount and a trailing space.
        foreach (KeyValuePair<TagEnum, int> current in bm.GetLootedCollectibles())
        {
            if (current.Key != TagEnum.NULL)
            {
                UILabel stolenLabel = this.stolenResources;
                stolenLabel.text = string.Concat(new object[]
                {
                    stolenLabel.text,
                    UIMarkup.GetResourceTextIcon(current.Key),
                    current.Value,
                    " "
                });
            }
        }
        // Earlier slots are destroyed so repeated Show calls do not stack clones. Troop types with
        // a zero count get no slot.
        Util.DestroyChildren(this.usedTroopsGrid.gameObject, true);
        foreach (KeyValuePair<TagEnum, int> keyValuePair in Main.GetInstance().troopMgr.GetSpentTroops())
        {
            if (keyValuePair.Value != 0)
            {
                GameObject gameObject = NGUITools.AddChild(this.usedTroopsGrid.gameObject, this.troopSlot);
                gameObject.SetActive(true);
                NGUITools.SetActive(gameObject, true);
                // The sprite name combines the troop tag, the attacker's level for that troop and
                // the attacker's nation as a string.
                string unitSpriteName = Util.GetUnitSpriteName(keyValuePair.Key, this.m_battleConfig.attackerModel.GetTroopLevel(keyValuePair.Key), Tag.GetStringFromTag(this.m_battleConfig.attackerModel.GetNation()));
                Extensions.SetUISpriteNameUsingXmlId(gameObject.transform.FindChild("FrontSprite").GetComponent<UISprite>(), unitSpriteName, false);
                WinMgr.MakePixelPerfectTimesPercent(gameObject.transform.Find("FrontSprite").GetComponent<UISprite>(), 1f);
                // The slot's count label shows the spent amount for that troop type.
                gameObject.transform.FindChild("LostAmount").GetComponent<UILabel>().text = keyValuePair.Value.ToString();
            }
        }
        // Lays out the newly added slots in the grid.
        this.usedTroopsGrid.Reposition();
    }

    /// <summary>
    /// Stars are reset before leaving, so the next Show starts from an empty row.
    /// </summary>
    public void GoHomeButtonCallback()
    {
        this.resultVictoryStars.ResetStars();
        Main.GetInstance().GoHomeFromBattle();
        base.gameObject.SetActive(false);
    }
}
