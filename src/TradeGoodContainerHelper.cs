/*
 * Tracks which collectible trade goods a building holds for looting in battle, and drives its
 * fill-level art and info bars. InitLootableTradeGoodContainer counts each good into both a live
 * and an initial dictionary, while StealTradeGood lowers only the live count, tells the battle
 * manager and subtracts the player stat. UpdateSecondaryDisplay and the two Fill methods read
 * player-model stats, not the dictionaries. InitOnceOnCreateNew caches the display that
 * UpdateSecondaryDisplay needs, so it has to run first.
 */
using System.Collections.Generic;

public class TradeGoodContainerHelper {
    private EntityController ec;

    private Display m_display;

    // Keeps track of the collectibles this building has available to be looted.
    private Dictionary<TagEnum, int> m_lootableTradeGoods;
    // Keeps track of the initial set of collectibles. Doesn't change when a collectible is looted.
    private Dictionary<TagEnum, int> m_initialLootableTradeGoods;

    public TradeGoodContainerHelper(EntityController ec) {
        this.ec = ec;

        m_initialLootableTradeGoods = new Dictionary<TagEnum, int>();
        m_lootableTradeGoods = new Dictionary<TagEnum, int>();
    }

    public void Reset() {
        m_lootableTradeGoods.Clear();
        m_initialLootableTradeGoods.Clear();
    }

    public void InitOnceOnCreateNew() {
        m_display = ec.display;
    }

    /// <summary>
    /// Builds a state name from the art-set prefix and level, such as prefix P at level 3 giving
    /// "P_level_3", then adds a fill suffix.
    /// </summary>
    public void UpdateSecondaryDisplay() {
        if(ec.IsUpgrading()) {
            return;
        }

		string stateString = string.Empty;
        int currentLevel = ec.GetLevel();

        string artSetPrefix = NationConfig.GetBuildingArtSetPrefix(ec) ;
        if(!string.IsNullOrEmpty(artSetPrefix)) {
            stateString = artSetPrefix + "_";
        }
            
        stateString = stateString + "level_" + currentLevel;

        float currentValue = 0;
        float maxValue = ec.pm.GetTotalStat(TagEnum.COLLECTIBLES);

	    foreach (CollectibleConfig collectibleConfig in Main.gameConfig.collectibles) {
            currentValue += ec.pm.GetTotalStat(collectibleConfig.tag);
        }

        // The capacity is counted once per collectible kind: capacity 10 with 3 kinds and stats 4,
        // 5 and 6 gives 15 / 30 = 0.5, which picks "_half".
        maxValue = maxValue * Main.gameConfig.collectibles.Count;

        float ratio = currentValue / maxValue;

        // This storage shows "_full" whenever it holds anything, and otherwise keeps the plain
        // level name.
        if(ec.entityId == TagEnum.mongol_tradegood_storage) {
            if(currentValue > 0) {
                stateString += "_full";
            }
        }
        else if(ratio > 0.1f && ratio < 0.4f) {
            stateString += "_low";
        }
        else if(ratio > 0.4f && ratio < 0.8f) {
            stateString += "_half";
        }
        else if(ratio >= 0.8f) {
            stateString += "_full";
        }
        else {
            stateString = string.Empty;
        }
        
        // If the display has no state by this name, the secondary state is removed.
        if(m_display.HasSecondaryState( stateString )) {
            m_display.ChangeSecondaryState( stateString );
        }
        else {
            m_display.RemoveCurrentState("secondary");
        }
    }

    public int GetInitialBattleTradeGoodsAvailable() {
        int amount = 0;
        foreach(int a in m_initialLootableTradeGoods.Values) {
            amount += a;
        }
        return amount;
    }

    /// <summary>
    /// Returns the first key in enumeration order whose count is positive, or TagEnum.NULL when
    /// none is.
    /// </summary>
    public TagEnum GetAvailableBattleTradeGood() {
        if(m_lootableTradeGoods.Count > 0) {
            foreach(var kv in m_lootableTradeGoods) {
                if(kv.Value > 0) {
                    return kv.Key;
                }
            }
        }
        return TagEnum.NULL;
    }

    public void StealTradeGood(TagEnum key)
    {

		// An unknown key is logged and changes nothing else, neither the battle nor the player
		// stat.
		if (!m_lootableTradeGoods.ContainsKey (key)) {
			DBG.Log("Tried to steal a trade good the building didn't have.", DBG.LogSeverity.SEVERE);
			return;
		}

        m_lootableTradeGoods[key]--;

        // Drops a key once its count falls below 1, so remaining entries stay positive.
        if(m_lootableTradeGoods[key] < 1) {
            m_lootableTradeGoods.Remove(key);
        }

        Main.GetInstance().battleMgr.OnCollectibleLooted(key);
        ec.pm.SimSubtract(key, 1);

        // Saves the player model only when attacking a real person and not in a replay.
        if(ec != null && Main.GetInstance().IsAttackingRealPerson() && !Main.GetInstance().IsInReplay()) {
            Main.GetInstance().SavePlayerModel(ec.pm);
        }
    }

    /// <summary>
    /// Both dictionaries are incremented: two calls with one key give 2 in each, and after one
    /// steal the live count is 1 while the initial stays 2.
    /// </summary>
    public void InitLootableTradeGoodContainer(TagEnum key)
    {
        if (m_lootableTradeGoods.ContainsKey(key)) {
            m_lootableTradeGoods[key] ++;
        } else {
            m_lootableTradeGoods[key] = 1;
        }

        if(m_initialLootableTradeGoods.ContainsKey(key)) {
            m_initialLootableTradeGoods[key]++;
        }
        else {
            m_initialLootableTradeGoods[key] = 1;
        }
    }

    /// <summary>
    /// Town halls get no bars; each collectible bar shows its own stat against the shared
    /// COLLECTIBLES capacity.
    /// </summary>
    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList) {
        if(ec.GetTagComponent().HasTag(TagEnum.town_hall)) {
            return;
        }

        TagEnum tag = TagEnum.COLLECTIBLES;
        float max = ec.pm.GetTotalStat(tag);

        InfoBarData tr;

        foreach(CollectibleConfig collectibleConfig in Main.gameConfig.collectibles) {
            float curr = ec.pm.GetTotalStat(collectibleConfig.tag);

            tr = new InfoBarData();
            tr.subtitle = CollectibleConfig.Get(collectibleConfig.tag).GetDisplayName();
            tr.title =  NumericFormatter.ToDelimitedString(curr) + " / " + NumericFormatter.ToDelimitedString(max);
            tr.max = max;

            tr.spriteId = "icon_action_" + Tag.GetStringFromTag(collectibleConfig.tag);

            tr.current = curr;

            infoBarDataList.Add(tr);
        }
    }

    public void FillNextLevelDataList(List<InfoBarData> infoBarDataList) {
        if(ec.GetTagComponent().HasTag(TagEnum.town_hall)) {
            return;
        }

        InfoBarData tr;

        TagEnum tag = TagEnum.COLLECTIBLES;
        int curr = ec.pm.GetTotalStat(tag);
        int maxLevelAmt = ec.GetMaxLevelAmount(tag);
        int levelDiff = ec.GetNextLevelAmount(tag);

        // Every bar uses the COLLECTIBLES values rather than its own collectible's stat, and shows
        // a change only when the next level adds a positive amount.
        foreach(CollectibleConfig collectibleConfig in Main.gameConfig.collectibles) {
            tr = new InfoBarData();
            tr.subtitle = CollectibleConfig.Get(collectibleConfig.tag).GetDisplayName();
            tr.title = NumericFormatter.ToDelimitedString(curr);
            if(levelDiff > 0) {
                tr.changedAmount = NumericFormatter.ToDelimitedString(levelDiff);
            }

            tr.spriteId = "icon_action_" + Tag.GetStringFromTag(collectibleConfig.tag);

            tr.max = maxLevelAmt;
            tr.current = curr;
            infoBarDataList.Add(tr);
        }
    }

}
