/*
 * Drives the small info window shown for a selected entity: a title, a level or status line, and
 * cost and limit lines. SetEntity opens the window for an entity, attaches it to the entity's
 * overlay, and fills the title and the level line through SetLevelLabel. SetCostLabel fills the
 * cost and limit lines, and SetLevelLabel clears them whenever the entity is not being dragged.
 * FadeIn and FadeOut animate the labels and backings, and FadeOut hides the backings only after
 * all six fades finish.
 */
using System;

using UnityEngine;

using Zaltezo;

public class SelectedInfoWinController : MonoBehaviour
{
    public UILabel titleLabel;
    public UILabel levelLabel;
    public UILabel costLabel;
    public UILabel limitLabel;
    public UISprite titleBacking;
    public UISprite levelBacking;

    public SelectedInfoWinController() {}

    public void FadeIn() {
        // Title, level and backings start from zero alpha so they fade in from nothing; the cost
        // and limit labels are not reset here.
        titleLabel.alpha = 0f;
        levelLabel.alpha = 0f;
        titleBacking.alpha = 0f;
        levelBacking.alpha = 0f;
        // The backings are reactivated because FadeOut deactivates them.
        titleBacking.gameObject.SetActive(true);
        levelBacking.gameObject.SetActive(true);

        titleLabel.FadeIn(0.1f);
        levelLabel.FadeIn(0.1f);
        costLabel.FadeIn(0.1f);
        limitLabel.FadeIn(0.1f);
        titleBacking.FadeInSpecific(0.4f, 0.1f);
        levelBacking.FadeInSpecific(0.4f, 0.1f);
    }

    /// <summary>
    /// Each tween adds to the total count before it starts, so the detector can tell when all six
    /// have completed before it hides the backings. OnComplete is invoked after that.
    /// </summary>
    public void FadeOut(Action OnComplete) {
        MultiCompleteDetector completeDetector = new MultiCompleteDetector();

        completeDetector.IncrementTotalCount();
        titleLabel.FadeOut(0.1f, completeDetector.IncrementCompleteCount);
        completeDetector.IncrementTotalCount();
        levelLabel.FadeOut(0.1f, completeDetector.IncrementCompleteCount);
        completeDetector.IncrementTotalCount();
        costLabel.FadeOut(0.1f, completeDetector.IncrementCompleteCount);
        completeDetector.IncrementTotalCount();
        limitLabel.FadeOut(0.1f, completeDetector.IncrementCompleteCount);
        completeDetector.IncrementTotalCount();
        titleBacking.FadeOut(0.1f, completeDetector.IncrementCompleteCount);
        completeDetector.IncrementTotalCount();
        levelBacking.FadeOut(0.1f, completeDetector.IncrementCompleteCount);

        completeDetector.Start(() => {
            titleBacking.gameObject.SetActive(false);
            levelBacking.gameObject.SetActive(false);
            if (OnComplete != null) {
                OnComplete();
            }
        });
    }

    public void SetEntity(EntityController ec) {
        gameObject.SetActive(true);
        ec.GetOverlayComponent().addSelectedInfoWin(gameObject);

        titleLabel.text = UIMarkup.selectedItemNameColor + ec.GetDisplayName();

        SetLevelLabel(ec);

        // Troops replace the display name set above with their name from TroopConfig, looked up by
        // entity id.
        if (ec.GetTagComponent().HasTag(TagEnum.troop)) {
            titleLabel.text = UIMarkup.selectedItemNameColor + TroopConfig.GetDisplayName(ec.entityId);
        }

        WinMgr.GetInstance().SetActiveAnimated(ec.gameObject, true, null);

        if (ec.IsDragging()) {
            ec.SetSelectedInfoWin(this);
        }
    }

    public void SetLevelLabel(EntityController ec) {
        // Picks the second line. For upgradable entities, the town hall shows the player's age
        // name, a draggable purchase shows the drag or pick prompt, and any other entity above
        // level 0 that is not a citizen home shows the level text and number. Among entities that
        // are not upgradable, shipments show their shipment name and emissaries show a delivery or
        // tribute message. Everything else gets an empty line.
        if (ec.IsUpgradable()) {
            if (ec.GetTagComponent().HasTag(TagEnum.town_hall)) {
                levelLabel.text = UIMarkup.levelColor + Age.GetAgeName(Main.GetInstance().pm.GetAge());
            } else if (ec.IsPurchaseMode() && ec.IsDraggablePurchase()) {
                if (ec.IsDragging()) {
                    levelLabel.text = UIMarkup.levelColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("selected_drag");
                } else {
                    levelLabel.text = UIMarkup.levelColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("selected_pick");
                }
            } else if (ec.GetLevel() > 0 && !ec.GetTagComponent().HasTag(TagEnum.citizen_home)) {
                levelLabel.text = UIMarkup.levelColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_level") + " " + ec.GetLevel();
            } else {
                levelLabel.text = string.Empty;
            }
        } else if (Tag.HasTag(ec, TagEnum.shipment_delivery)) {
            levelLabel.text = ec.GetShipmentName();
        } else if (Tag.HasTag(ec, TagEnum.emissary)) {
            if (Tag.HasTag(ec, TagEnum.emissary_special_deal_trade_goods)) {
                levelLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("being_delivered");
            } else {
                levelLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("selected_tribute");
            }
        } else {
            levelLabel.text = string.Empty;
        }

        // The backing is hidden when the line is empty or the label is nearly invisible, with
        // alpha below 0.15.
        if (levelLabel.text == string.Empty || levelLabel.alpha < 0.15f) {
            levelBacking.gameObject.SetActive(false);
        } else {
            levelBacking.gameObject.SetActive(true);
        }

        // Cost and limit lines are kept only while dragging and are cleared otherwise.
        if (!ec.IsDragging()) {
            costLabel.text = string.Empty;
            limitLabel.text = string.Empty;
        }
    }

    public void SetCostLabel(EntityController ec, int count, int modifier = 0) {
        int wallGateCount = 0;
        // For walls, the number of gate_base entities is taken off the tag query count, e.g. 20
        // results and 2 gates give a built count of 18.
        if (ec.entityId == TagEnum.wall) {
            wallGateCount = Main.GetInstance().tagQuery.Get(TagEnum.gate_base).Count;
        }
        int builtCount = Main.GetInstance().tagQuery.Get(ec.entityId).Count - wallGateCount;

        // Items in the stash are not paid for, so they lower the number of paid items below.
        int stashCount = Main.GetInstance().pm.GetStashCount(ec.name);
        int max = Main.GetInstance().pm.GetTotalMaxStat(ec.entityId);
        bool hasRampingCosts = MarketItemConfig.HasRampingCosts(ec.entityId);

        TagEnum costType;
        if (hasRampingCosts) {
            // With ramping costs, the resource type comes from the next item's tier (builtCount +
            // 1) and is used for the whole total.
            costType = MarketItemConfig.GetRampingCost(ec.entityId, builtCount+1).tag;
        } else {
            costType = ec.GetCostType();
        }

        // Worked example: 3 built, count 1, modifier 0 and an empty stash give totalCount 5 and
        // iterations 2, so ramping adds the costs of tiers 4 and 5; with 1 stashed, only tier 5 is
        // charged.
        int totalCount = builtCount + count + 1 + modifier;
        int iterations = count + 1 - stashCount;
        int currentCount = Main.GetInstance().pm.GetTotalStat(costType);
        
        int costTotal = 0;

        if (hasRampingCosts) { 
            for (; iterations > 0; iterations--) {
                costTotal += MarketItemConfig.GetRampingCost(ec.entityId, totalCount - iterations + 1).GetAmount();
            }
        } else {
            // When the stash covers every item, iterations is zero or negative and the cost stays
            // 0.
            if (iterations > 0) {
                costTotal = iterations * ec.GetCostAmount();
            }
        }

        // The cost is error-colored when it exceeds the player's current total of that resource.
        if (costTotal > currentCount) {
            costLabel.text = UIMarkup.errorColor + NumericFormatter.ToDelimitedString(costTotal) + UIMarkup.endMarkup + string.Empty + UIMarkup.GetResourceTextIcon(costType);
        } else {
            costLabel.text = NumericFormatter.ToDelimitedString(costTotal) + string.Empty + UIMarkup.GetResourceTextIcon(costType);
        }

        // The limit line reads total\max and is error-colored when the total would go past the
        // maximum, e.g. 5\4.
        limitLabel.text = (totalCount > max ? UIMarkup.errorColor : string.Empty) + NumericFormatter.ToDelimitedString(totalCount) + "\\" + NumericFormatter.ToDelimitedString(max);
    }
}
