/*
 * Handles trading and mercenary recruiting for one building, working through its EntityController
 * and the recipes in that controller's tradeHelperConfig. The action icon and double tap open the
 * merc or trade window and restart a reminder timer. FixedUpdate uses that timer to show bubble
 * hints while a recipe is affordable. The check methods gate recipes, and CreateRecipe applies
 * each output and deducts inputs through DeductCost. Mercenary outputs go into m_mercenaries,
 * which FixedUpdate drains by starting the CreateMercenary coroutine, and which GetSaveObject and
 * LoadObject persist.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;


public class TradeHelper
{
    private EntityController ec;
    
    /// <summary>
    /// A reminder is due once Main.getTime() minus this start time exceeds m_reminderInterval. The
    /// start is always set a random 0 to 15 ahead of the current time.
    /// </summary>
    private double m_reminderStartTime;
    private double m_reminderInterval;
    /// <summary>
    /// Set when a due reminder loses its random roll, so the next due reminder is shown whatever it
    /// rolls.
    /// </summary>
    private bool m_force;
    /// <summary>
    /// True while the CreateMercenary coroutine runs, which stops FixedUpdate from starting a
    /// second one.
    /// </summary>
    private bool m_creatingMerc;
    /// <summary>
    /// Pending mercenaries, one entry per unit, spawned from the front by CreateMercenary.
    /// </summary>
    private List<TagEnum> m_mercenaries;
    /// <summary>
    /// Purchaser behind the most recent boost or shipment overlay; CancelShipment cancels through
    /// it.
    /// </summary>
    private ItemPurchaser m_itemPurchaser;
    
    public TradeHelper(EntityController ec)
    {
        this.ec = ec;
        m_mercenaries = new List<TagEnum>();
    }
    
    public TradeHelperConfig Config()
    {
        return ec.c.tradeHelperConfig;
    }
    
    public EntityController GetEntityController(){
        return ec;
    }
    
    public Dictionary<string, RecipeConfig> GetRecipes(){
        return Config().recipes;
    }
    
    
    public void FillActionIconDataList(List<ActionIconData> actionIconDataList){
        // Upgrading or level-0 buildings add no icon, and the level check below also leaves out
        // negative levels.
        if (ec.IsUpgrading() || ec.GetLevel() == 0){
            return;
        }
        
        if (ec.GetLevel() > 0){
            ActionIconData data = new ActionIconData();
            if (ec.GetTagComponent().HasTag (TagEnum.mercenary_camp)){
                data.id = "action_recruit";
                // Opening the window resets the reminder: the interval goes back to the base time
                // and the start moves 0 to 15 ahead.
                data.action = () => {
                    WinMgr.GetInstance().ShowMercWin(ec);
                    m_reminderInterval = GlobalVars.ReminderTime;
                    m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween (0f, 15f);
                };
            }
            else if (ec.GetTagComponent().HasTag (TagEnum.temple)){
                data.id = "action_blessings";
                data.action = () => {
                    WinMgr.GetInstance().ShowTradeWin(ec);
                    m_reminderInterval = GlobalVars.ReminderTime;
                    m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween (0f, 15f);
                };
            }
            
            // Only the two tagged branches set id and action. The icon is "bust" for temples and
            // "recruit" for everything else.
            data.title = Main.GetInstance().miscMessagesMgr.GetWithLoc(data.id);
            data.icon = ec.GetTagComponent().HasTag(TagEnum.temple) ? "bust" : "recruit";
            actionIconDataList.Add(data);
        }
    }
    
    public void DoDoubleTapAction()
    {
        if (ec.IsUpgrading() || ec.GetLevel() == 0){
            return;
        }
        
        if (ec.GetLevel() > 0){
            if (ec.GetTagComponent().HasTag (TagEnum.mercenary_camp)){
                WinMgr.GetInstance().ShowMercWin(ec);
            }
            else {
                WinMgr.GetInstance().ShowTradeWin(ec);
            }
            m_reminderInterval = GlobalVars.ReminderTime;
            m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween (0f, 15f);
        }
    }
    
    public void FixedUpdate()
    {
        // Reminders run only at the peaceful home, on a built building that is not upgrading, once
        // the interval has passed since the start time.
        if (Main.GetInstance().IsAtPeacefulHome() && ec.GetLevel() > 0 && !ec.IsUpgrading() &&
            Main.getTime() - m_reminderStartTime > m_reminderInterval){
            
            // show reminders
            if (CanAffordAnyRecipe()){
                int rnd = Util.RandomRange (0, 100);
                // A roll below 60 shows a reminder, and so does a pending force. Example: a roll
                // of 72 sets m_force, so the next due tick shows the bubble whatever it rolls.
                if (m_force || rnd < 60){
                    if (ec.GetTagComponent().HasTag(TagEnum.temple)){
                        BubbleText.Fire(Main.GetInstance().miscMessagesMgr.GetWithLoc("reminder_blessings"), ec, Color.green);
                    }
                    else if (!ec.GetTagComponent().HasTag(TagEnum.mercenary_camp)){
                        BubbleText.Fire(Main.GetInstance().miscMessagesMgr.GetWithLoc("reminder_trade"), ec);
                    }
                    else if (!AtMercenaryCap()){
                        BubbleText.Fire(Main.GetInstance().miscMessagesMgr.GetWithLoc("reminder_mercs"), ec, Color.cyan);
                    }
                    m_force = false;
                }
                else {
                    m_force = true;
                }
            }
            // The interval grows on every due tick, even when nothing is affordable. With
            // ReminderTime 30 the gaps go 30, 60, 90 and so on, until opening the window resets
            // them.
            m_reminderInterval += GlobalVars.ReminderTime;
            m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween (0f, 15f);
        }
        
        // The flag is set before StartCoroutine, so later fixed updates see that a worker is
        // already draining the queue.
        if (Main.GetInstance().IsAtPeacefulHome() && ec.GetTagComponent().HasTag(TagEnum.mercenary_camp) && !m_creatingMerc && m_mercenaries != null && m_mercenaries.Count > 0){
            m_creatingMerc = true;
            Main.GetInstance().StartCoroutine(CreateMercenary());
        }
    }

    /// <summary>
    /// Adds up the mercenary cost of each queued unit at its upgrade level, rather than counting
    /// entries. Returns 0 away from the peaceful home.
    /// </summary>
    public int GetQueuedMercenaryCount()
    {
        if (!Main.GetInstance().IsAtPeacefulHome())        
            return 0;
        
        int totalCost = 0;
        if (m_mercenaries != null && m_mercenaries.Count > 0)
        {
            foreach (TagEnum merc in m_mercenaries)
            {
                totalCost += TroopConfig.GetMercenaryCost(merc, TroopConfig.GetUpgradeLevel(merc));
            }
        }
        
        return totalCost;
    }
    
    private IEnumerator CreateMercenary(){
        // Units queued while this coroutine waits are picked up by this same loop.
        while (m_mercenaries.Count > 0){
            TagEnum mercType = m_mercenaries[0];
            EntityController merc = GameObjectFactory.CreateEntityByConfig(mercType, ec.pm);
            Main.GetInstance().AddToSimulation(merc);
            
            // Uses the first emissary spawn point's base center when one exists, otherwise a
            // random point in the expansion area.
            Vector3 randomLocation = Util.GetRandomPointInExpansionArea();
            IList<EntityController> spawnPoints = Main.GetInstance().tagQuery.Get(TagEnum.emissary_spawn_point);
            if (spawnPoints.Count > 0)
            {
                randomLocation = spawnPoints[0].isobody.GetBaseCenter();
            }
            // A random offset within a unit radius, with z zeroed, spreads mercs around the spawn
            // point.
            Vector3 randomOffset = UnityEngine.Random.insideUnitSphere;
            randomOffset.z = 0;
            
            // Set the starting position in a random area inside the expansion bounds
            merc.ForcePosition(randomLocation - randomOffset); 
            // The troop is recorded on the camp and removed from the queue before the wait, so the
            // saved queue no longer lists this unit.
            ec.AddTroop (mercType);
            m_mercenaries.RemoveAt(0);
            Main.GetInstance().UpdateEntity (ec);
            
            // Home assignment and the move to formation wait, one fixed update at a time, until
            // the camp is in the simulation.
            while (!ec.InSimulation){
                yield return new WaitForFixedUpdate();
            }
            merc.SetTroopHome(ec);
            ec.MoveTroopToFormation(merc, TroopCampHelper.MethodToFormation.PATH);
        }
            
        // Clearing the flag lets FixedUpdate start a new coroutine for later recruits. The troop
        // manager is marked dirty once each time the queue drains.
        if (m_mercenaries.Count < 1){
            m_creatingMerc = false;
            Main.GetInstance().troopMgr.SetDirty();
        }
    }
    
    public void InitOnceOnCreateNew(){
        // Starts the first reminder countdown: one base interval after a random 0 to 15 delay.
        m_reminderInterval = GlobalVars.ReminderTime;
        m_reminderStartTime = Main.getTime() + Util.RandomFloatBetween(0f, 15f);
    }

    public void Reset()
    {
        // Empties the queue and clears the running flag. The list may be null, for example after
        // LoadObject.
        if (m_mercenaries == null)
        {
            m_mercenaries = new List<TagEnum>();
        }
        else
        {
            m_mercenaries.Clear();
        }
        
        m_creatingMerc = false;
    }

    /// <summary>
    /// Every check indexes the recipe dictionary directly, so an unknown recipeName throws
    /// KeyNotFoundException rather than returning false. Evaluation stops at the first check that
    /// fails.
    /// </summary>
    public bool CanCreateRecipe(string recipeName){
        // Use this method to check if the player's building meets the recipe requirements,
        // && the player has a market and granary with the required resources
        
        if (!RecipeComponentCheck(recipeName))
            return false;
        
        if (!MercenaryCapCheck(recipeName))
            return false;
        
        if (!BoostCountCheck(recipeName))
            return false;

        if (!MinLevelCheck(recipeName))
            return false;

        if (!MaxLevelCheck(recipeName))
            return false;
        
        return true;
    }
    
    public bool RecipeComponentCheck(string recipeName){
        // Use this method to check if a given resource building meets the recipe requirements
        // && the player has the necessary market and granary resources
        RecipeConfig recipe = Config().recipes[recipeName];
        // A recipe with no inputs passes. Each input needs at least its amount in the player's
        // total stat, and an exact match passes.
        foreach (DeltaConfig input in recipe.inputs){                
            if (ec.pm.GetTotalStat(input.tag) < input.GetAmount()){
                return false;
            }
        }
        
        return true;
    }
    
    public bool MinLevelCheck(string recipeName){
        RecipeConfig recipe = Config().recipes[recipeName];
        // A set prerequisite replaces the level rule entirely: a positive total of that stat is
        // enough, whatever the building level.
        if (recipe.prereq != TagEnum.NULL){
            return ec.pm.GetTotalStat(recipe.prereq) > 0;
        }
        
        return ec.GetLevel() >= recipe.minLevel;
    }

    public bool MaxLevelCheck(string recipeName)
    {
        RecipeConfig recipe = Config().recipes[recipeName];
        // The upper bound is inclusive, so without a prereq the allowed levels run from minLevel
        // to maxLevel, both included.
        return ec.GetLevel() <= recipe.maxLevel;
    }

    public Dictionary<TagEnum, int> GetMissingComponents(string recipeName){
        Dictionary<TagEnum, int> result = new Dictionary<TagEnum, int>();
        RecipeConfig recipe = Config().recipes[recipeName];
        foreach (DeltaConfig input in recipe.inputs){                
            // Example: an input of 500 with 320 owned gives extra 180 under that tag. Inputs
            // already covered are left out, so an empty result means every input is affordable.
            int extra = input.GetAmount() - ec.pm.GetTotalStat(input.tag); 
            if (extra > 0){                
                result[input.tag] = extra;
            }
        }
        return result;
    }

    public TagEnum GetMercenaryName(string recipeName){
        RecipeConfig recipe = Config().recipes[recipeName];
        // Returns the unit tag of the first mercenary output, or NULL when the recipe yields no
        // mercenaries.
        foreach (DeltaConfig output in recipe.outputs){                
            if (output.type == TagEnum.MERCENARY){
                return output.tag;
            }
        }
        return TagEnum.NULL;
    }

    public TagEnum GetRecipeOutput(string recipeName)
    {
        RecipeConfig recipe = Config().recipes[recipeName];

        // Unlike GetMercenaryName, this returns the tag of the first output whatever its type.
        if (recipe.outputs.Count < 1)
        {
            return TagEnum.NULL;
        }

        return recipe.outputs[0].tag;
    }
    
    public bool MercenaryCapCheck(string recipeName){
                
        RecipeConfig recipe = Config().recipes[recipeName];
        int cost = 0;
        // Adds units times per-unit cost, for the building's nation at the unit's upgrade level,
        // over each mercenary output.
        foreach (DeltaConfig delta in recipe.outputs){
            if (delta.type == TagEnum.MERCENARY){
                TagEnum unitType = delta.tag;
                cost += delta.GetAmount() * TroopConfig.GetMercenaryCost(unitType, ec.GetNation(), TroopConfig.GetUpgradeLevel(unitType));
            }
        }
        
        // Example: 2 units at cost 5 give 10. Adding a population of 40 and 8 being collected from
        // merc camps gives 58, which passes a cap of 60 and fails one of 55; a total equal to the
        // cap also passes. Recipes with no mercenary output skip the check.
        if (cost > 0)
        {
            cost += Main.GetInstance().troopMgr.GetTotalMercenaryPopulation();

            IList<EntityController> mercCamps = Main.GetInstance().tagQuery.Get(TagEnum.merc_camp);
            foreach(EntityController entity in mercCamps)
            {
              if (entity.IsCollecting())
              {
                cost += entity.GetRewardAmount();
              }
            }
            if (cost > ec.GetMercenaryCap())
            {
                return false;
            }
        }
        
        return true;
    }
    
    public bool AtMercenaryCap(){
        // Unlike MercenaryCapCheck, this counts only the current population, not queued units or
        // camp collections.
        int cost = Main.GetInstance().troopMgr.GetTotalMercenaryPopulation();
        int cap = ec.GetMercenaryCap();
        // A cap below 1 counts as reached, so camps without capacity never show the mercenary
        // reminder.
        if (cap < 1)
            return true;
        
        if (cost >= cap){
            return true;
        }
        return false;
    }
    
    public string GetRecipeDisplayName(string recipeName){
        return Config().recipes[recipeName].displayName;
    }

    public int GetTradeLevelRequirement(string recipeName)
    {
        // Example: recipe "silk" reads the building's LEVEL_SILK stat.
        TagEnum tag = Tag.GetTagFromString("LEVEL_" + recipeName.ToUpper());
        int level = ec.GetStats().Get(tag);
        return level;
    }
    
    public bool BoostCountCheck(string recipeName){
        RecipeConfig recipe = Config().recipes[recipeName];
        // Only the first BOOST output decides: the recipe passes when no entity carries that boost
        // tag.
        foreach (DeltaConfig delta in recipe.outputs){
            if (delta.type == TagEnum.BOOST){
                TagEnum tag = delta.tag;
                return Main.GetInstance().tagQuery.Get(tag).Count < 1;

            }
        }
        
        return true;
    }
    
    public bool CanCreateAnyRecipe(){
        // Use this method to check if the player's building meets the recipe requirements,
        // && the player has a market and granary with the required resources
        
        foreach (RecipeConfig recipe in Config().recipes.Values){                
            bool allGood = true;
            
            // Applies the full CanCreateRecipe checks by recipe.name, so each name must match its
            // dictionary key. An empty recipe set returns false.
            allGood = CanCreateRecipe (recipe.name);

            if (allGood){
                return true;
            }
        }
        
        return false;
    }
    
    public bool CanAffordAnyRecipe(){
        // Use this method to check if a given resource building meets the recipe requirements
        // && the player has the necessary market and granary resources
        
        foreach (RecipeConfig recipe in Config().recipes.Values){                
            bool allGood = true;
            
            // Checks only inputs and the minLevel to maxLevel range, ignoring prereq, cap and
            // boost rules. FixedUpdate uses this to decide whether to show reminders.
            allGood = RecipeComponentCheck(recipe.name);

            if (ec.GetLevel() < recipe.minLevel || ec.GetLevel() > recipe.maxLevel){
                allGood = false;
            }
            
            if (allGood){
                return true;
            }
        }
        
        return false;
    }
    
    public void StartRecipeDelivery(string recipeName)
    {
        // Same as CreateRecipe, but the returned outputs are discarded.
        CreateRecipe(recipeName);
    }

    public List<DeltaConfig> CreateRecipe(string recipeName)
    {
        RecipeConfig recipe = Config().recipes[recipeName];

        // Each output is handled by its type, and the cost is deducted inside each case, once for
        // every output processed.
        foreach (DeltaConfig delta in recipe.outputs)
        {
            switch(delta.type){
                case TagEnum.RESOURCE:
                    // Amounts are read before SimAdd so the earn event reports the stock from
                    // before the trade.
                    int originalAmount = ec.pm.GetTotalStat (delta.tag);
                    int originalMaxAmount = ec.pm.GetTotalMaxStat (delta.tag);
                    Analytics.Platform.EarnEvent ("trade", "building", string.Empty, 
                        delta.tag, delta.GetAmount(), delta.GetAmount(), 0, 0, 
                        Tag.GetStringFromTag (ec.entityId), ec.GetLevel(), 0, 1,
                        originalAmount, originalMaxAmount);
                    
                    ec.pm.SimAdd (delta.tag, delta.GetAmount());
                    DeductCost(recipeName);
                    break;
                case TagEnum.BOOST:
                case TagEnum.SHIPMENT:
                    // A new purchaser replaces the previous one, so CancelShipment reaches only
                    // the latest overlay.
                    m_itemPurchaser = new ItemPurchaser();
                    ConfirmationOverlay overlay = m_itemPurchaser.StartPurchase(Tag.GetTagFromString(delta.tag.ToString()), true, false, null);

                    // Runs later, on confirmation. Inputs are deducted only if the purchase is
                    // allowed and completes, and the save at the end of CreateRecipe has already
                    // run by then.
                    overlay.SetConfirmationAction(() =>
                    {
                        if (m_itemPurchaser.IsPurchaseAllowed() == true)
                        {
                            m_itemPurchaser.CompletePurchase();
                            DeductCost(recipeName);
                            if (delta.type == TagEnum.BOOST)
                            {
                                QuestMgr.AddLifetimeStat(TagEnum.boosts_purchased, 1);
                                
                                // Buying the unit training time boost rescales training time on
                                // every barracks in the simulation.
                                if (Tag.GetTagFromString(delta.tag.ToString()) == TagEnum.boost_unit_training_time)
                                {
                                    ICollection<EntityController> barracks = Main.GetInstance().GetSimulationObjectsUsingTag(TagEnum.barracks);
                                    foreach (EntityController barrack in barracks)
                                    {
                                        barrack.ScaleTrainingTime();
                                    }
                                }
                            }

                            string msg = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("trade_received"), LocMgr.instance.Get(recipe.displayName, recipe.displayNameID));
                            GlobalMessage.Add(msg);
                        }
                        else
                        {
                            GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_cant_place"));
                        }
                    });
                    
                    // The cancel button is hidden when rails mode is on and forbids cancelling;
                    // the cancel action is set either way.
                    bool disableOverlayCancel = RailsMgr.Instance.IsEnabled() && RailsMgr.Instance.NoCancel();
                    overlay.SetCancelVisibility(!disableOverlayCancel);
                    overlay.SetCancelAction(() => m_itemPurchaser.CancelPurchase());
                    break;
                case TagEnum.MERCENARY:
                    if (m_mercenaries == null){
                        m_mercenaries = new List<TagEnum>();
                    }
                    
                    TagEnum unitType = delta.tag;
                    // A delta amount of 3 queues three entries, which FixedUpdate spawns later.
                    for (int i = 0; i < delta.GetAmount(); i ++){
                        m_mercenaries.Add(unitType);
                    }
                    
                    Main.GetInstance().UpdateEntity (ec);
                    DeductCost(recipeName);
                    
                    string msg2 = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("trade_mercs"), LocMgr.instance.Get(recipe.displayName, recipe.displayNameID));
                    GlobalMessage.Add(msg2);
                    break;
            }
        }
        
        // Saves once all outputs are processed. Then a single lifetime quest stat is increased,
        // chosen by the building's first matching tag.
        Main.GetInstance().SavePlayerState();
        
        if (ec.GetTagComponent().HasTag(TagEnum.gold_mine))
        {
            QuestMgr.AddLifetimeStat(TagEnum.trade_market, 1);
        }
        else if (ec.GetTagComponent().HasTag(TagEnum.food_storage))
        {
            QuestMgr.AddLifetimeStat(TagEnum.trade_granary, 1);
        }
        else if (ec.GetTagComponent().HasTag(TagEnum.mercenary_camp))
        {
            QuestMgr.AddLifetimeStat(TagEnum.trade_mercenary_camp, 1);
        }

        // Returns the config's outputs list itself, so a caller that changes it changes the
        // recipe.
        return recipe.outputs;
    }
    
    /// <summary>
    /// Queues a recipe's mercenaries without deducting inputs. The mercenary camp trade stat is
    /// counted even when the recipe has no mercenary output.
    /// </summary>
    public void DeliverFreeMercenary(string recipeName){
        RecipeConfig recipe = Config().recipes[recipeName];
        foreach (DeltaConfig delta in recipe.outputs){                
            if (delta.type == TagEnum.MERCENARY){
                if (m_mercenaries == null){
                    m_mercenaries = new List<TagEnum>();
                }
                
                TagEnum unitType = delta.tag;
                for (int i = 0; i < delta.GetAmount(); i ++){
                    m_mercenaries.Add(unitType);
                }
                
                Main.GetInstance().UpdateEntity (ec);
                string msg = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("trade_mercs"), LocMgr.instance.Get(recipe.displayName, recipe.displayNameID));
                GlobalMessage.Add(msg);
            }
        }
        
        QuestMgr.AddLifetimeStat (TagEnum.trade_mercenary_camp, 1);
        
        Main.GetInstance().SavePlayerState();
    }

    public void CancelShipment()
    {
        // Does nothing until a boost or shipment overlay has been opened.
        if (m_itemPurchaser != null)
        {
            m_itemPurchaser.CancelPurchase();
        }
    }

    private void DeductCost(string recipeName)
    {
        RecipeConfig recipe = Config().recipes[recipeName];

        bool boostUsed = false;
        if (recipe.outputs.Count > 0)
        {
            DeltaConfig firstOutput = recipe.outputs[0];
            // If the first output is a boost the player already holds, that boost is used up
            // instead of the inputs, and the player model is saved straight away.
            if (firstOutput.type == TagEnum.BOOST && ec.pm.HasBoost(firstOutput.tag))
            {
                boostUsed = true;
                ec.pm.RemoveBoost(firstOutput.tag);
                Main.GetInstance().SavePlayerModel();
            }
        }
        
        if (!boostUsed)
        {
            foreach (DeltaConfig input in recipe.inputs){                
                // The amounts from before the subtraction go to the spend event, then SimSubtract
                // removes each input.
                int originalAmount = ec.pm.GetTotalStat (input.tag);
                int originalMaxAmount = ec.pm.GetTotalMaxStat (input.tag);
                Analytics.Platform.SpendEvent ("buy", "recipe", ec.name, input.tag, input.GetAmount(), 
                    recipe.name, 0, 0, originalAmount, originalMaxAmount, null);
                
                ec.pm.SimSubtract (input.tag, input.GetAmount());
            }
        }
    }
    
    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList){
        if (ec.HasTag(TagEnum.mercenary_camp)){
            // Cap and population are shown in whole blocks using integer division. Cap 250 with
            // block size 50 gives 5, and population 120 gives 2, shown as "2 / 5". A cap below one
            // block adds no bar.
            int num = ec.GetMercenaryCap() / GlobalVars.MercArmyBlockSize;
            if (num > 0){
                int num2 = Main.GetInstance().troopMgr.GetTotalMercenaryPopulation() / GlobalVars.MercArmyBlockSize;
                infoBarDataList.Add(new InfoBarData {
                    current = num2,
                    max = num,
                    subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_merc_army_cap"),
                    title = NumericFormatter.ToDelimitedString(num2) + " / " + NumericFormatter.ToDelimitedString(num),
                    spriteId = "icon_action_merc_army_cap"
                });
            }
        }
    }
    
    public void FillNextLevelDataList(List<InfoBarData> infoBarDataList){
        if (ec.HasTag(TagEnum.mercenary_camp)){
            // current and max are both the present cap in blocks. The next level's gain appears as
            // changedAmount only when it is at least one block, otherwise null.
            int num = ec.GetMercenaryCap() / GlobalVars.MercArmyBlockSize;
            if (num > 0) {
                infoBarDataList.Add(new InfoBarData {
                    current = num,
                    max = ec.GetMercenaryCap() / GlobalVars.MercArmyBlockSize,
                    subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_merc_army_cap"),
                    title = NumericFormatter.ToDelimitedString(num),
                    changedAmount = ((ec.GetNextLevelAmount(TagEnum.MERCENARIES) / GlobalVars.MercArmyBlockSize) > 0) ? (ec.GetNextLevelAmount(TagEnum.MERCENARIES) / GlobalVars.MercArmyBlockSize).ToString() : null,
                    spriteId = "icon_action_merc_army_cap"
                });
            }
        }
    }
    
    public List<string> GetRecipeUnlocks (int level){
        List<string> result = new List<string>();
        
        foreach (RecipeConfig recipe in Config().recipes.Values){                
            // Lists only exact minLevel matches, including recipes that a prereq gates instead of
            // level.
            if (recipe.minLevel == level){
                result.Add(recipe.name);
            }
        }
        
        return result;
    }
    
    public object GetSaveObject()
    {
        Dictionary<string, object> saveDict = new Dictionary<string, object>();

        // Stores the list itself, not a copy.
        saveDict["m_mercenaries"] = m_mercenaries;
        
        return saveDict;
    }

    public void LoadObject(object obj)
    {
        Dictionary<string, object> saveDict = obj as Dictionary<string, object>;

        if (saveDict.ContainsKey("m_mercenaries"))
        {
            if (m_mercenaries == null)
            {
                m_mercenaries = new List<TagEnum>();
            }
            // Replaces the queue with the stored list. A value that is not a List<TagEnum> leaves
            // the queue null through the as cast, and Reset and the mercenary-adding methods
            // recreate it.
            m_mercenaries = saveDict["m_mercenaries"] as List<TagEnum>;
        }
    }
}
