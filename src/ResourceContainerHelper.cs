/*
 * Tracks a building's resource storage: what it holds according to its config, how full it looks,
 * and how much gold and food stays lootable in a battle. The owning entity supplies amounts,
 * capacities, level and display. InitOnceOnCreateNew must run before UpdateSecondaryDisplay,
 * because it caches the display that method uses. InitLootableFood and InitLootableGold set the
 * lootable counters, StealResource lowers them and Reset zeroes them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ResourceContainerHelper
{
    private EntityController ec;

    private Display m_display;

    private int m_lootableGold;

    private int m_lootableFood;

    /// <summary>
    /// After the Init calls these initial values stay fixed, so the starting loot can be read next
    /// to the remaining amount.
    /// </summary>
    private int m_initialLootableGold;

    private int m_initialLootableFood;

    public ResourceContainerHelper(EntityController ec)
    {
        this.ec = ec;
    }

    public void Reset()
    {
        this.m_lootableGold = 0;
        this.m_lootableFood = 0;
        this.m_initialLootableGold = 0;
        this.m_initialLootableFood = 0;
    }

    public ResourceContainerHelperConfig Config()
    {
        return this.ec.c.resourceContainerHelperConfig;
    }

    public List<TagEnum> GetResourceTypes()
    {
        return this.Config().resources;
    }

    public bool HasResourceType(TagEnum type)
    {
        return this.Config().resources.Contains(type);
    }

    public void InitOnceOnCreateNew()
    {
        this.m_display = this.ec.display;
    }

    /// <summary>
    /// Skipped while the building upgrades. Builds a state name from an optional art-set prefix and
    /// the level, then appends a fill suffix from the summed amounts and capacities of all
    /// configured resources. Example: 500 available of 1000 gives 0.5, so "level_3_half" at level 3
    /// with no prefix. A ratio of 0.1 or below clears the name.
    /// </summary>
    public void UpdateSecondaryDisplay()
    {
        if (this.ec.IsUpgrading())
        {
            return;
        }
        string state = string.Empty;
        int level = this.ec.GetLevel();
        string buildingArtSetPrefix = NationConfig.GetBuildingArtSetPrefix(this.ec);
        if (!string.IsNullOrEmpty(buildingArtSetPrefix))
        {
            state = buildingArtSetPrefix + "_";
        }
        state = state + "level_" + level;
        float available = 0f;
        float capacity = 0f;
        foreach (TagEnum current in this.Config().resources)
        {
            available += (float)this.ec.GetResourceAvailable(current);
            capacity += (float)this.ec.GetMaxResource(current);
        }
        // With zero total capacity and nothing stored, 0/0 is NaN, every comparison below fails,
        // and the name is cleared.
        float fillRatio = available / capacity;
        // These two storages get "_full" whenever anything is stored; otherwise they keep the name
        // without a suffix.
        if (this.ec.entityId == TagEnum.mongol_food_storage || this.ec.entityId == TagEnum.mongol_gold_storage)
        {
            if (available > 0f)
            {
                state += "_full";
            }
        }
        else if (fillRatio > 0.1f && fillRatio < 0.4f)
        {
            state += "_low";
        }
        else if (fillRatio >= 0.4f && fillRatio < 0.8f)
        {
            state += "_half";
        }
        else if (fillRatio >= 0.8f)
        {
            state += "_full";
        }
        else
        {
            state = string.Empty;
        }
        // A name the display lacks, including the empty one, removes the secondary state instead.
        if (this.m_display.HasSecondaryState(state))
        {
            this.m_display.ChangeSecondaryState(state);
            return;
        }
        this.m_display.RemoveCurrentState("secondary");
    }

    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
        // Adds one bar per configured resource, but only for constructed buildings.
        if (this.ec.IsConstructed())
        {
            using (List<TagEnum>.Enumerator enumerator = this.Config().resources.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    TagEnum current = enumerator.Current;
                    InfoBarData infoBarData = new InfoBarData();
                    float amount = (float)this.ec.GetResourceAvailable(current);
                    float maxAmount = (float)this.ec.GetMaxResource(current);
                    infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_storage_capacity");
                    // Compares the formatted strings, so the title turns yellow when both amounts
                    // read the same on screen.
                    if (NumericFormatter.ToDelimitedString(amount) == NumericFormatter.ToDelimitedString(maxAmount))
                    {
                        infoBarData.title = UIMarkup.yellowColor + NumericFormatter.ToDelimitedString(amount) + " / " + NumericFormatter.ToDelimitedString(maxAmount);
                    }
                    else
                    {
                        infoBarData.title = NumericFormatter.ToDelimitedString(amount) + " / " + NumericFormatter.ToDelimitedString(maxAmount);
                    }
                    infoBarData.max = maxAmount;
                    infoBarData.current = amount;
                    infoBarData.spriteId = "icon_action_" + current;
                    infoBarDataList.Add(infoBarData);
                }
            }
        }
    }

    /// <summary>
    /// Types other than food and gold give 0.
    /// </summary>
    public int GetInitialBattleResourcesAvailable(TagEnum type)
    {
        if (type == TagEnum.FOOD)
        {
            return this.m_initialLootableFood;
        }
        if (type == TagEnum.GOLD)
        {
            return this.m_initialLootableGold;
        }
        return 0;
    }

    public int GetAvailableBattleResources(TagEnum type)
    {
        if (type == TagEnum.FOOD)
        {
            return this.m_lootableFood;
        }
        if (type == TagEnum.GOLD)
        {
            return this.m_lootableGold;
        }
        return 0;
    }

    /// <summary>
    /// Only the food and gold counters drop, and they are not clamped, so stealing 30 from 20
    /// leaves -10. The stats update receives the negative amount for any type.
    /// </summary>
    public void StealResource(TagEnum type, int amount)
    {
        if (type == TagEnum.FOOD)
        {
            this.m_lootableFood -= amount;
        }
        else if (type == TagEnum.GOLD)
        {
            this.m_lootableGold -= amount;
        }
        this.ec.GetStats().Update(type, -amount);
    }

    public void InitLootableFood(int amount)
    {
        // Sets the remaining and the initial amount together.
        this.m_initialLootableFood = (this.m_lootableFood = amount);
    }

    public void InitLootableGold(int amount)
    {
        this.m_initialLootableGold = (this.m_lootableGold = amount);
    }

    /// <summary>
    /// Each bar shows current capacity against max-level capacity. The change text is set only when
    /// the next-level amount is positive.
    /// </summary>
    public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
    {
        using (List<TagEnum>.Enumerator enumerator = this.Config().resources.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                TagEnum current = enumerator.Current;
                InfoBarData infoBarData = new InfoBarData();
                int maxAmount = this.ec.GetMaxResource(current);
                int maxLevelAmount = this.ec.GetMaxLevelAmount(current);
                infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_storage_capacity");
                infoBarData.title = NumericFormatter.ToDelimitedString(maxAmount);
                int nextLevelAmount = this.ec.GetNextLevelAmount(current);
                if (nextLevelAmount > 0)
                {
                    infoBarData.changedAmount = NumericFormatter.ToDelimitedString(nextLevelAmount);
                }
                infoBarData.max = (float)maxLevelAmount;
                infoBarData.current = (float)maxAmount;
                infoBarData.spriteId = "icon_action_" + current;
                infoBarDataList.Add(infoBarData);
            }
        }
    }
}
