/*
 * Decides and grants trade-good and collectible drops. For each drop source, TradeGoodDropConfig
 * gives per-age marble counts that size MarbleBag objects, plus one extra lucky marble when a
 * matching tech stat is positive. CombatRoll only computes a good and an amount bounded by the
 * player's collectibles cap. CollectibleRoll and the give methods also add the goods to the player
 * or attacker model, refresh the inventory, merc and trade windows and every trade-good container,
 * and show a reward or capacity message. All four roll and give methods return nothing while
 * RailsMgr is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Elevation.Logging;

public class Collectible
{

    /// <summary>
    /// Adds one bonus lucky marble when the source's tech stat is positive and the bag is not
    /// already all lucky. For example, 2 lucky of 5 with the tech gives 3, while 5 of 5 stays 5. A
    /// source without a drop config returns 0.
    /// </summary>
    public static int GetLuckyMarbles(TagEnum sourceKey)
    {
        int age = Main.GetInstance().pm.GetAge();
        TradeGoodDropConfig dropConfig = TradeGoodDropConfig.Get(sourceKey);
        if (dropConfig != null)
        {
            int techBonus = 0;
            // Maps each source tag to the tech stat that boosts it; sources not listed get no
            // bonus.
            switch (sourceKey)
            {
            case TagEnum.fruit_tree:
                if (Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_CIDER_CHANCE) > 0)
                {
                    if (dropConfig.GetMarbleLootEntry(age).luckyMarbles < dropConfig.GetMarbleLootEntry(age).totalMarbles)
                    {
                        techBonus = 1;
                    }
                }
                break;
            case TagEnum.combat:
            case TagEnum.combat_5stars:
            case TagEnum.combat_4stars:
                if (Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_DIAMOND_CHANCE) > 0)
                {
                    if (dropConfig.GetMarbleLootEntry(age).luckyMarbles < dropConfig.GetMarbleLootEntry(age).totalMarbles)
                    {
                        techBonus = 1;
                    }
                }
                break;
            case TagEnum.GoldMine:
                if (Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_METAL_CHANCE) > 0)
                {
                    if (dropConfig.GetMarbleLootEntry(age).luckyMarbles < dropConfig.GetMarbleLootEntry(age).totalMarbles)
                    {
                        techBonus = 1;
                    }
                }
                break;
            case TagEnum.deer:
            case TagEnum.boar:
                if (Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_LEATHER_CHANCE) > 0)
                {
                    if (dropConfig.GetMarbleLootEntry(age).luckyMarbles < dropConfig.GetMarbleLootEntry(age).totalMarbles)
                    {
                        techBonus = 1;
                    }
                }
                break;
            case TagEnum.rabbit:
            case TagEnum.fox:
            case TagEnum.bear:
                if (Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_FUR_CHANCE) > 0)
                {
                    if (dropConfig.GetMarbleLootEntry(age).luckyMarbles < dropConfig.GetMarbleLootEntry(age).totalMarbles)
                    {
                        techBonus = 1;
                    }
                }
                break;
            default:
                break;
            }
            return (dropConfig.GetMarbleLootEntry(age).luckyMarbles + techBonus);
        }
        return 0;
    }
    
    /// <summary>
    /// Returns 0 for a source without a drop config, as GetLuckyMarbles does, so both bag values
    /// fall to zero together.
    /// </summary>
    public static int GetTotalMarbles(TagEnum sourceKey)
    {
        int age = Main.GetInstance().pm.GetAge();
        TradeGoodDropConfig dropConfig = TradeGoodDropConfig.Get(sourceKey);
        if (dropConfig != null)
        {
            return (dropConfig.GetMarbleLootEntry(age).totalMarbles);
        }
        return 0;
    }

    public static TagEnum GetTradeGoodKey(EntityController ec)
    {
        TagEnum tagToCheck = ec.entityId;
        // Any entity tagged as a mine uses the GoldMine config, whatever its own id.
        if (ec.GetTagComponent().HasTag(TagEnum.mine))
        {
            tagToCheck = TagEnum.GoldMine;
        }
        // NULL tells the caller that this entity has no trade good to drop.
        if (TradeGoodDropConfig.Get(tagToCheck) == null)
        {
            return TagEnum.NULL;
        }
        return TradeGoodDropConfig.Get(tagToCheck).tradeGoodKey;
    }

    /// <summary>
    /// Built from the same age and tech lookups that ValidateMarbleBag compares against, so a new
    /// bag passes validation until those inputs change. Returns null when the source has no config.
    /// </summary>
    public static MarbleBag CreateTradeGoodDropBag(TagEnum sourceKey)
    {
        TradeGoodDropConfig config = TradeGoodDropConfig.Get(sourceKey);
        if (config != null)
        {
            MarbleBag returning = new MarbleBag();
            returning.SetBagSize(GetTotalMarbles(sourceKey));
            returning.SetNumLuckyMarbles(GetLuckyMarbles(sourceKey));
            returning.RefillBag();
            return returning;
        }
        return null;
    }

    /// <summary>
    /// Refills only when the size or lucky count no longer matches the current age and tech values,
    /// as after an age-up. A matching bag keeps its remaining marbles.
    /// </summary>
    public static void ValidateMarbleBag(TagEnum key, MarbleBag bag)
    {
        int totalMarbles = GetTotalMarbles(key);
        int luckyMarbles = GetLuckyMarbles(key);
        if (totalMarbles != bag.GetBagSize() || luckyMarbles != bag.GetNumLuckyMarbles())
        {
            bag.SetBagSize(totalMarbles);
            bag.SetNumLuckyMarbles(luckyMarbles);
            bag.RefillBag();
        }
    }

    public static TagEnum GetRandomCollectible()
    {
        // An empty collectibles list leaves no valid index, so indexing it throws.
        return Main.gameConfig.collectibles[Util.RandomRange(0, Main.gameConfig.collectibles.Count)].tag;
    }
    
    /// <summary>
    /// This function will be exactly like GetRandomCollectible except it will use the randomization engine for battle that 
    /// works with the 2.0 battleSim which is only compatible on client side.
    /// </summary>
    public static TagEnum GetRandomCollectibleForBattle()
    {
        return Main.gameConfig.collectibles[Util.RandomRangeForBattle(0, Main.gameConfig.collectibles.Count)].tag;
    }

    /// <summary>
    /// Returns a random marble that calculates values based on tag.
    /// </summary>
    public static KeyValuePair<TagEnum, int> CollectibleRoll(EntityController ec, bool ignoreCap = false)
    {
        TagEnum tagToCheck = ec.entityId;
        if (ec.GetTagComponent().HasTag(TagEnum.mine))
        {
            tagToCheck = TagEnum.GoldMine;
        }
        // Checked after the mine remap but before any lookup or change, so nothing is granted or
        // shown while rails is enabled.
        if (RailsMgr.Instance.IsEnabled() == true)
        {
            return new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
        }
        TradeGoodDropConfig dropConfig = TradeGoodDropConfig.Get(tagToCheck);
        if (dropConfig != null)
        {
            // The player's age selects which marble loot entry supplies the min and max amounts.
            PlayerModel pm = Main.GetInstance().pm;
            int age = pm.GetAge();
            // A failed lucky-marble check for this source returns (NULL, 0) with no message or
            // sound.
            if (pm.CheckForLuckyMarble(tagToCheck))
            {
                int currentTotal = pm.GetTotalStat(dropConfig.tradeGoodKey);
                int capTotal = pm.GetTotalMaxStat(TagEnum.COLLECTIBLES);
                // Unlike CombatRoll, this trims the rolled amount to the cap even with ignoreCap.
                // For example, current 48, cap 50 and a roll of 5 give 2.
                if (ignoreCap || currentTotal < capTotal)
                {
                    int amount = Util.RandomRangeInclusive(dropConfig.GetMarbleLootEntry(age).minAmount, dropConfig.GetMarbleLootEntry(age).maxAmount);
                    if (amount + currentTotal > capTotal)
                    {
                        amount = capTotal - currentTotal;
                    }
                    // The message, the model and both lifetime stats all receive the trimmed
                    // amount.
                    RewardMessage(dropConfig.tradeGoodKey, ec, amount);

                    pm.SimAdd(dropConfig.tradeGoodKey, amount);
                    // Builds a per-good lifetime stat tag by appending _collected to the good's
                    // tag name, alongside the overall trade_good_collected count.
                    QuestMgr.AddLifetimeStat(Tag.GetTagFromString(Tag.GetStringFromTag(dropConfig.tradeGoodKey) + "_collected"), amount);
                    QuestMgr.AddLifetimeStat(TagEnum.trade_good_collected, amount);
                    AudioMgr.Play(TagEnum.resource_collected);
                    WinMgr.GetInstance().UpdateInventoryWin();
                    WinMgr.GetInstance().UpdateMercWin();
                    WinMgr.GetInstance().UpdateTradeWin();
                    foreach (EntityController e in Main.GetInstance().tagQuery.Get(TagEnum.trade_good_container))
                    {
                        e.UpdateSecondaryDisplay();
                    }
                    return new KeyValuePair<TagEnum, int>(dropConfig.tradeGoodKey, amount);
                }
                else
                {
                    // At the cap the collect sound still plays alongside the capacity message, but
                    // nothing is added.
                    CapacityErrorMessage(dropConfig.tradeGoodKey);
                    AudioMgr.Play(TagEnum.resource_collected);
                    return new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
                }
            }
            else
            {
                return new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
            }
        }
        return new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
    }

    public static KeyValuePair<TagEnum, int> CombatRoll(int victoryCount, bool ignoreCap = false)
    {
        // A count of 4 selects combat_4stars, 5 selects combat_5stars, and any other count uses
        // plain combat.
        TagEnum tagToCheck = TagEnum.combat;
        if (victoryCount == 4)
        {
            tagToCheck = TagEnum.combat_4stars;
        }
        if (victoryCount == 5)
        {
            tagToCheck = TagEnum.combat_5stars;
        }
        if (RailsMgr.Instance.IsEnabled() == true)
        {
            return new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
        }
        TradeGoodDropConfig dropConfig = TradeGoodDropConfig.Get(tagToCheck);
        if (dropConfig != null)
        {
            PlayerModel pm = Main.GetInstance().pm;
            TagEnum tradeGoodKey = dropConfig.tradeGoodKey;
            int age = pm.GetAge();
            // Only computes the reward. Nothing here adds it to a model or shows a message, so the
            // caller must apply it.
            if (pm.CheckForLuckyMarble(tagToCheck))
            {
                int currentTotal = pm.GetTotalStat(tradeGoodKey);
                int capTotal = pm.GetTotalMaxStat(TagEnum.COLLECTIBLES);

                //if battle then allow going over caps
                if (ignoreCap || currentTotal < capTotal)
                {
                    int amount = 0;
                    // When min equals max, the fixed amount is used directly, with no call to the
                    // random range.
                    if (dropConfig.GetMarbleLootEntry(age).minAmount == dropConfig.GetMarbleLootEntry(age).maxAmount)
                    {
                        amount = dropConfig.GetMarbleLootEntry(age).minAmount;
                    }
                    else
                    {
                        amount = Util.RandomRangeInclusive(dropConfig.GetMarbleLootEntry(age).minAmount, dropConfig.GetMarbleLootEntry(age).maxAmount);
                    }

                    // With ignoreCap, the full roll is returned even past the cap. For example,
                    // current 49, cap 50 and a roll of 3 return 3, or 1 without ignoreCap.
                    if (!ignoreCap)
                    {
                        if (amount + currentTotal > capTotal)
                        {
                            amount = capTotal - currentTotal;
                        }
                    }

                    return new KeyValuePair<TagEnum, int>(tradeGoodKey, amount);
                }
                else
                {
                    return new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
                }
            }
            else
            {
                return new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
            }
        }
        return new KeyValuePair<TagEnum, int>(TagEnum.NULL, 0);
    }
    
    /// <summary>
    /// Grants exactly one random collectible and returns the chosen tag even when the cap blocks
    /// the grant, so the result alone does not show whether anything was added.
    /// </summary>
    public static TagEnum GiveRandomCollectible(bool ignoreCap = false, EntityController ec = null)
    {
        if (RailsMgr.Instance.IsEnabled() == true)
        {
            return TagEnum.NULL;
        }
        TagEnum chosen = GetRandomCollectible();
        //use attacker's model or a player's model
        PlayerModel pm;
        // During an attack, both the cap and the addition use the attacker model from battleMgr;
        // otherwise they use the local player model.
        if (Main.GetInstance().IsInAttackState())
        {
            pm = Main.GetInstance().battleMgr.GetAttackerModel();
        }
        else
        {
            pm = Main.GetInstance().pm;
        }
        
        int currentTotal = pm.GetTotalStat(chosen);
        int capTotal = pm.GetTotalMaxStat(TagEnum.COLLECTIBLES);
        //if battle then allow going over caps
        if (ignoreCap || currentTotal < capTotal)
        {
            // Both the message and the addition are fixed at one unit here.
            int loot = 1;
            RewardMessage(chosen, ec, loot);

            pm.SimAdd(chosen, 1);
            WinMgr.GetInstance().UpdateInventoryWin();
            WinMgr.GetInstance().UpdateMercWin();
            WinMgr.GetInstance().UpdateTradeWin();
            IList<EntityController> list = Main.GetInstance().tagQuery.Get(TagEnum.trade_good_container);
            foreach (EntityController temp in list)
            {
                temp.UpdateSecondaryDisplay();
            }
            // The analytics source is the entity's id name when ec is given, and purchased
            // otherwise.
            Analytics.Platform.EarnEvent("gather", "random_trade_good", "", chosen, 1, 1, 0, 0, (ec != null) ? Tag.GetStringFromTag(ec.entityId) : "purchased", 0, 0, 1, currentTotal, capTotal);
        }
        else
        {
            CapacityErrorMessage(chosen);
        }
        return chosen;
    }

    /// <summary>
    /// Adds the requested amount without trimming; the cap only decides whether to grant at all, so
    /// current 49, cap 50 and amount 10 add all 10. Without ignoreCap, any total at or above the
    /// cap blocks the grant and shows the capacity message.
    /// </summary>
    public static void GiveCollectible(TagEnum type, EntityController ec = null, bool ignoreCap = false, bool showMessage = true, int amount = 1)
    {
        if (RailsMgr.Instance.IsEnabled() == true)
        {
            return;
        }
        //use attacker's model or a player's model
        PlayerModel pm;
        if (Main.GetInstance().IsInAttackState())
        {
            pm = Main.GetInstance().battleMgr.GetAttackerModel();
        }
        else
        {
            pm = Main.GetInstance().pm;
        }

        int currentTotal = pm.GetTotalStat(type);
        int capTotal = pm.GetTotalMaxStat(TagEnum.COLLECTIBLES);

        //if battle then allow going over caps
        if (ignoreCap || currentTotal < capTotal)
        {
            // Setting showMessage to false skips only the reward text and animation; windows,
            // containers and analytics still update.
            if (showMessage) {
                RewardMessage(type, ec, amount);
            }
            pm.SimAdd(type, amount);
            WinMgr.GetInstance().UpdateInventoryWin();
            WinMgr.GetInstance().UpdateMercWin();
            WinMgr.GetInstance().UpdateTradeWin();
            foreach (EntityController temp in Main.GetInstance().tagQuery.Get(TagEnum.trade_good_container))
            {
                temp.UpdateSecondaryDisplay();
            }
            Analytics.Platform.EarnEvent("looted", "rare", "", type, 1, 1, 0, 0, "bonus", 0, 0, 1, currentTotal, capTotal);
        }
        else
        {
            CapacityErrorMessage(type);
        }
    }

    /// <summary>
    /// Returns the number of types of collectibles you have in inventory.
    /// </summary>
    public static int NumTypesOfCollectiblesInInventory() {

        int total = 0;
        // Counts how many distinct configured collectibles are held, not their quantities. Holding
        // 3 of one and 1 of another counts 2.
        foreach (CollectibleConfig cc in Main.gameConfig.collectibles)
        {
            int currentTotal = Main.GetInstance().pm.GetTotalStat(cc.tag);
            if (currentTotal > 0) {
                total += 1;
            }
        }
        return total;
    }

    public static void RewardMessage(TagEnum collectibleId, EntityController source, int amount)
    {
        // The fly-to-inventory animation plays in both cases. The text appears above the source as
        // bubble text when there is a source; otherwise it goes to the global message feed, using
        // the localized collectible_received format with the amount, icon and name.
        WinMgr.GetInstance().AnimateTradeGoodIntoInventory(collectibleId.ToString(), amount);
        if (source != null)
        {
            string message = NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(collectibleId) + " " + CollectibleConfig.Get(collectibleId).GetDisplayName();
            source.AddBubbleText(message);
        } 
        else
        {
            string message = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("collectible_received"), NumericFormatter.ToDelimitedString(amount), UIMarkup.GetResourceTextIcon(collectibleId), CollectibleConfig.Get(collectibleId).GetDisplayName());
            GlobalMessage.Add(message);
        }
    }

    public static void CapacityErrorMessage(TagEnum collectibleId)
    {
        // Players at age 3 or lower get no capacity message.
        if(Main.GetInstance().pm.GetAge() > 3)
        {
            string text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("collectible_capacity_reached"), 
                UIMarkup.GetResourceTextIcon(collectibleId),
                UIMarkup.errorColor,
                CollectibleConfig.Get(collectibleId).GetDisplayName(), 
                UIMarkup.endMarkup);
            GlobalMessage.Add(text);
        }
    }

    public static int GetTotalCrownValue(Dictionary<TagEnum, int> goods)
    {
        int sum = 0;
        // Sums crown value times count for each good. Two goods worth 10 and 5, held 2 and 3
        // times, give 20 + 15 = 35.
        foreach (TagEnum id in goods.Keys)
        {
            sum += GetCrownValue(id) * goods[id];
        }
        return sum;
    }

    public static int GetCrownValue(TagEnum id)
    {
        return CollectibleConfig.Get(id).crownValue;
    }
}
