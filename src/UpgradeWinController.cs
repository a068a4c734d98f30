/*
 * Runs a modal window that confirms an upgrade or the start of work for one of several target
 * kinds: a building or a selection of buildings, a troop, a spell, a wonder, a wonder replacement,
 * a land expansion or a recipe. A Set... method stores the target in shared fields (ec, m_type,
 * m_upgradeType, m_expandSelection), fills the title, icon and stat bars, and then calls UpdateUI.
 * UpdateUI derives costs, requirement text, button visibility and the unlock grid from those
 * fields. The two buttons wired in Init dispatch on m_upgradeType: the normal path may pass
 * through resource or worker purchase popups first, while the instant path prices the missing
 * resources plus the remaining time in gems, asks for confirmation, and then runs a
 * StartInstant... method.
 */
using UnityEngine;
using System.Collections.Generic;

public class UpgradeWinController : MonoBehaviour
{
    public UILabel titleLabel;
	/// <summary>
	/// Large icon of the target. The building, wonder and wonder-replace setups set UsesTK to
	/// choose between the tk sprite path and the plain xml-id sprite path. The troop and spell
	/// setups leave UsesTK as the previous target set it and only assign an xml-id sprite name.
	/// </summary>
	public tkUISprite iconSprite = null;
	/// <summary>
	/// Shown only by SetExpansion, in place of spritePreview. Every other Set... method hides it
	/// again. That matters because UpdateUI reads screenShot.activeSelf to choose its stat panel
	/// branch.
	/// </summary>
	public GameObject screenShot;
	public UILabel screenShotLabel;
	public GameObject spritePreview;
	
    /// <summary>
    /// Strength, weakness and favourite-target panel for troops. tacticStatTopPanel is its
    /// counterpart for spells. UpdateUI switches the two on and off according to m_upgradeType.
    /// </summary>
    public GameObject unitStatTopPanel;
    public GameObject tacticStatTopPanel;
    public GameObject statBottomPanel;
    /// <summary>
    /// statTopPanel is used when the unlock grid (upgradesWin) stays visible, and statTopLargePanel
    /// is used for the other non-troop, non-spell, non-screenshot cases. UpdateUI looks up a child
    /// named TopStatPanel under each of them and resets its UIScrollView, so both prefabs must keep
    /// that child.
    /// </summary>
    public GameObject statTopPanel;
    public GameObject statTopLargePanel;
	/// <summary>
	/// Reset in OnEnable each time the window opens, so the view never reopens scrolled to where it
	/// was left.
	/// </summary>
	public UIScrollView UnitScrollView;


    /// <summary>
    /// Filled only in UpdateUI's troop branch, from TroopConfig descriptions of m_type.
    /// </summary>
    public UILabel strengthTitle;
    public UILabel strengthDesc;
    public UILabel weaknessTitle;
    public UILabel weaknessDesc;
    public UILabel favoriteTitle;
    public UILabel favoriteDesc;

    /// <summary>
    /// Filled only in UpdateUI's spell branch, from the SpellConfig of m_type.
    /// </summary>
    public UILabel leagueStrengthTitle;
    public UILabel leagueStrengthDesc;
    public UILabel leagueWeaknessTitle;
    public UILabel leagueWeaknessDesc;
	
    public GameObject closeButton;
    /// <summary>
    /// Requirement text that replaces both buttons when a target is gated. Its activeSelf also
    /// works as state: after the switch, UpdateUI lets the instant button be shown only if this
    /// label is inactive.
    /// </summary>
    public UILabel reqLabel;
    public GameObject upgradeButton;
    public GameObject instantButton;
    /// <summary>
    /// upgradeLabel receives the resource and builder cost text built in UpdateUI. instantLabel
    /// receives the total gem price of the instant path.
    /// </summary>
    public UILabel upgradeLabel;
    public UILabel upgradeTimeLabel;
    public UILabel instantLabel;
    public UILabel instantTimeLabel;
    /// <summary>
    /// Description text. It is shown for troops, spells, wonders and wonder replacements, and
    /// hidden for buildings and recipes. SetExpansion leaves it in whatever state the previous
    /// target left it.
    /// </summary>
    public UILabel troopBodyLabel;
	
    /// <summary>
    /// Rebuilt on every UpdateUI. It holds one clone of upgradesSlot or techSlot for each thing the
    /// next level of a building unlocks.
    /// </summary>
    public UIGrid upgradesGrid;
    /// <summary>
    /// Template slot used for unlock entries. Init reparents it under the window and deactivates
    /// it, and each clone is activated when it is added. techSlot plays the same role for library
    /// techs.
    /// </summary>
    public GameObject upgradesSlot;
    public GameObject techSlot;
    /// <summary>
    /// Scroll view that holds upgradesGrid. After the unlock grid is built, its activeSelf decides
    /// whether the stat bars go to the solo grid or elsewhere.
    /// </summary>
    public GameObject upgradesWin;
    public GameObject upgradesBg;

    /// <summary>
    /// Every one of these views is reset at the start of UpdateUI.
    /// </summary>
    public UIScrollView[] infoScrollViews;

    /// <summary>
    /// soloInfoBarGrid is filled with soloInfoBar clones in UpdateUI's solo branch, and
    /// largeInfoBarGrid with largeInfoBar clones in the large branch. duoInfoBarGrid is filled by
    /// most Set... methods. tacticInfoBarGrid is filled by SetSpell, which also uses the duoInfoBar
    /// template.
    /// </summary>
    public UIGrid soloInfoBarGrid;
	public GameObject soloInfoBar;
	
    public UIGrid largeInfoBarGrid;
	public GameObject largeInfoBar;
	
    public UIGrid tacticInfoBarGrid;
	
    public UIGrid duoInfoBarGrid;
    public GameObject duoInfoBar;


    private TagEnum __upgradeType;
    /// <summary>
    /// Kind of target currently shown: building, troop, spell, wonder, wonder_replace, expansion or
    /// recipe. It is the switch key in UpdateUI and in both button handlers, and each Set... method
    /// assigns it before it calls UpdateUI.
    /// </summary>
    public TagEnum m_upgradeType
    {
        get
        {
            return __upgradeType;
        }
        set
        {
            __upgradeType = value;
        }
    }
    /// <summary>
    /// Troop type in SetTroopNode, spell type in SetSpell, or the replacement wonder in
    /// SetWonderReplace. The building, wonder, expansion and recipe setups do not touch it, so it
    /// keeps the last value assigned.
    /// </summary>
    private TagEnum m_type;
    private string m_recipe;
    /// <summary>
    /// Armory passed to SetTroopNode. The troop paths read research state, gem balance and the
    /// castle tag from it. SetTroopNode also copies it into ec, so while a troop is shown both
    /// fields refer to the same entity.
    /// </summary>
    private EntityController m_armory;
    private EntityController m_trade;
    /// <summary>
    /// Entity that every path reads. It is the building or wonder itself, the armory for troops,
    /// the building passed with a spell, or the trading entity for recipes. The common tail of
    /// UpdateUI reads ec.pm and ec's XP values for every kind, so ec must be assigned before
    /// UpdateUI runs.
    /// </summary>
    private EntityController ec;
    /// <summary>
    /// True only after SetGameObjects. SetGameObject, SetWonder, SetWonderReplace and SetExpansion
    /// reset it to false. SetTroopNode, SetSpell and SetRecipe leave it unchanged; only the
    /// building branches read it.
    /// </summary>
    private bool m_expandSelection = false;
    /// <summary>
    /// Collection handed to SetGameObjects. Only its Count is read here, to scale the instant
    /// building price in OnInstantButtonClick and StartInstantBuildingUpgrade.
    /// </summary>
    private ICollection<EntityController> m_selection;
	
    /// <summary>
    /// Repositioned after button visibility changes, so that the remaining buttons close up in the
    /// layout.
    /// </summary>
    public UIGrid buttonGrid;

    /// <summary>
    /// One-time setup that must run before any Set... call. Each call adds another InputHandler
    /// component and another onClick subscription, so calling it again would run each click handler
    /// once more per click.
    /// </summary>
    public void Init()
    {
        // Reparenting the bar and slot templates under the window and deactivating them keeps them
        // out of the grids. Only the copies made with AddChild are activated and displayed.
        Util.Parent(soloInfoBar, gameObject);
        Util.Parent(largeInfoBar, gameObject);
        Util.Parent(duoInfoBar, gameObject);

        Util.Parent(upgradesSlot, gameObject);
        Util.Parent(techSlot, gameObject);

        soloInfoBar.SetActive(false);
        largeInfoBar.SetActive(false);
        duoInfoBar.SetActive(false);

        upgradesSlot.SetActive(false);
        techSlot.SetActive(false);

        // Clears any children left in the unlock grid, then lays out the empty grid, so the first
        // UpdateUI starts from a clean grid.
        Util.DestroyChildren(upgradesGrid.gameObject, true);
        upgradesGrid.Reposition();

        // Registers the window as modal with its close button; no third argument is supplied.
        WinMgr.ModalInitHelper(gameObject, closeButton, null);

        // The upgrade button gets an InputHandler component added at runtime. The instant button
        // uses NGUI's UIEventListener instead, whose onClick passes the clicked GameObject; that
        // is why OnInstantButtonClick takes a GameObject parameter and OnUpgradeButtonClick takes
        // none.
        InputHandler button = upgradeButton.AddComponent("InputHandler") as InputHandler;
        button.OnClickEventCallback += OnUpgradeButtonClick;

        // Instant System
        UIEventListener.Get(instantButton).onClick += OnInstantButtonClick;
    }

    /// <summary>
    /// Returns false, after logging a dialog event and posting a localized global message, when the
    /// stock plus needAmount would exceed the storage cap for resourceKey. Callers pass cost minus
    /// stock, so the sum equals the full cost. Example: with a cap of 1000, stock 300 and cost
    /// 1200, needAmount is 900, and 300 + 900 = 1200 &gt; 1000, so the purchase is refused. A
    /// negative needAmount, where the stock already covers the cost, still yields the full cost as
    /// the sum.
    /// </summary>
    private bool StorageCheck(int needAmount, TagEnum resourceKey)
    {
        int currentAmount = ec.pm.GetTotalStat(resourceKey);
        if (ec.pm.GetMaxResourceQuantity(resourceKey) < currentAmount + needAmount)
        {
            // The analytics event always names ec's entity id and its next level. For a troop
            // check ec is the armory, and for a spell check it is the building passed to SetSpell.
            Analytics.GetEvent<DialogEvent>().GlobalMessage("resource_cant_hold", Tag.GetStringFromTag(ec.entityId), ec.GetLevel() + 1);
            // The message starts with the cant-hold text formatted with the resource icon and a
            // newline. Exactly one hint line is appended after it.
            string message = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_cant_hold"),UIMarkup.GetResourceTextIcon(resourceKey))+"\n";
            // For gold, the hint depends on the markets: with no market the player is told to buy
            // one; if the first market returned is upgrading, to speed it up; otherwise, to
            // upgrade it. Every other resource gets the mill hint.
            if (resourceKey == TagEnum.GOLD)
            {
                IList<EntityController> markets = Main.GetInstance().tagQuery.Get(TagEnum.market);
                if (markets.Count < 1)
                {
                    message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_buy_market");
                }
                else if (markets[0].IsUpgrading())
                {
                    message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_speedup_market");
                }
                else
                {
                    message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_upgrade_market");
                }
            }
            else
            {
                message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_upgrade_mill");
            }
			
            GlobalMessage.Add(message);
            return false;
        }
        return true;
    }
	
    /// <summary>
    /// Continuation of the normal troop path, run directly or after a resource buy popup. It starts
    /// research of m_type at the armory and turns off its FTUE. It then hides the window, which
    /// fires OnDisable and unregisters it. For a castle it also refreshes the general-training
    /// window after the research has started.
    /// </summary>
    private void StartTroopResearch()
    {
        m_armory.StartResearch(m_type);
		m_armory.DisableFTUE();
        NGUITools.SetActive(gameObject, false);
		
        if (m_armory.GetTagComponent().HasTag(TagEnum.castle))
        {
            WinMgr.GetInstance().trainGeneralWin.UpdateUI();
        }
    }

    /// <summary>
    /// Continuation of the normal spell path, run directly or after a resource buy popup. It starts
    /// research of m_type on ec, the building passed to SetSpell, and hides the window.
    /// </summary>
    private void StartSpellResearch()
    {
        ec.StartResearch(m_type);
        NGUITools.SetActive(gameObject, false);
    }

    /// <summary>
    /// Confirmed action of the instant building popup. It recomputes the price when confirmed
    /// instead of reusing the popup text. It then checks the gem balance, charges gems, tops up any
    /// missing resource, and starts the upgrade instantly.
    /// </summary>
    private void StartInstantBuildingUpgrade()
    {
        int missingResource;
        // A selection multiplies the single upgrade cost by the selection size. Example: cost 400,
        // 3 selected, stock 1000 gives 1200 − 1000 = 200 missing. The value is negative when the
        // stock exceeds the cost.
        if (m_expandSelection)
        {
            missingResource = ((ec.GetUpgradeAmount() * m_selection.Count) - Main.GetInstance().pm.GetTotalStat(ec.GetUpgradeType()));
        }
        else
        {
            missingResource = (ec.GetUpgradeAmount() - Main.GetInstance().pm.GetTotalStat(ec.GetUpgradeType()));
        }
        int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
        // The time part uses the job's total time and the FreeUnderFive flag, and is added to the
        // resource part. Example: a resource part of 12 gems and a time part of 30 gems make
        // needGems 42.
        int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(ec.GetJobTimeTotal(), ec.FreeUnderFive());
        int needGems = missingResourceInGems + missingTimeInGems;
        int balance = ec.pm.GetTotalStat(TagEnum.GEMS);
        int balanceMax = 0;

        // With too few gems this shows the not-enough-crowns prompt and returns before any
        // analytics or stat change, so nothing is charged and the window stays open.
        if (balance < needGems)
        {
            WinMgr.GetInstance().NotEnoughCrowns();
            return;
        }

        // The spend event is recorded before the gems are subtracted.
        Analytics.GetEvent<SpendEvent>().InstantUpgrade(ec, needGems);

        ec.pm.SimSubtract(TagEnum.GEMS, needGems);

        // Only when stock was short: an earn event records the resource balance and cap read
        // before the top-up, and then exactly the missing amount is added. Stock plus missing
        // equals the cost, so the stock reaches the full cost before StartInstantUpgrade runs.
        // When stock already covers the cost, nothing is added.
        if (missingResource > 0)
        {
            balance = Main.GetInstance().pm.GetTotalStat(ec.GetUpgradeType());
            balanceMax = Main.GetInstance().pm.GetTotalMaxStat(ec.GetUpgradeType());

            // missing resource in an earn event
            MarketItemConfig config = MarketItemConfig.GetByName(ec.entityId);
            // The analytics category comes from the market config for the entity id, or is an
            // empty string when no config exists.
            string category = config != null ? config.category : string.Empty;

            Analytics.Platform.EarnEvent(
				"buy_missing",
                "building",
                category,
                ec.GetUpgradeType(),
                missingResource,
                0, // amount
                0, // bonus
                0, // level
                Tag.GetStringFromTag(ec.entityId), //parentId
                ec.GetLevel() + 1, //parentLevel
                0, //parentCategory
                0, //index
                balance, // balance
                balanceMax // balancemax
            );

            Main.GetInstance().pm.SimAdd(ec.GetUpgradeType(), missingResource);
        }
        // The upgrade starts only after the gems are paid and the resource is topped up. Then the
        // window is hidden.
        ec.StartInstantUpgrade();

        NGUITools.SetActive(gameObject, false);
    }

    /// <summary>
    /// Same charge sequence as the building version, priced from TroopConfig's research cost, cost
    /// type and research time for m_type. The time part is converted without a FreeUnderFive flag,
    /// and the gem balance and deduction use the armory's pm.
    /// </summary>
    private void StartInstantTroopUpgrade()
    {
        int missingResource = TroopConfig.GetResearchCostAmount(m_type) - Main.GetInstance().pm.GetTotalStat(TroopConfig.GetResearchCostType(m_type));
        int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
        int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(TroopConfig.GetResearchTime(m_type));
        int needGems = missingResourceInGems + missingTimeInGems;
        // This balance is read before the deduction. It serves both the affordability check and
        // the spend event's balance field; balanceMax stays 0 for gems.
        int balance = m_armory.pm.GetTotalStat(TagEnum.GEMS);
        int balanceMax = 0;

        if (balance < needGems)
        {
            WinMgr.GetInstance().NotEnoughCrowns();
            return;
        }
            
        // parentLevel is the troop's current level plus one, the level being bought.
        Analytics.Platform.SpendEvent(
			"instant_upgrade",
            "troop", //category
            string.Empty, // item
            TagEnum.GEMS, // costType
            needGems, // amount
            Tag.GetStringFromTag(m_type), // parentId
            m_armory.pm.GetTroopLevel(m_type) + 1, // parentLevel
            1, // index
            balance, // balance
            balanceMax // balanceMax
        );

        m_armory.pm.SimSubtract(TagEnum.GEMS, needGems);

        // missing resource in an earn event
        if (missingResource > 0)
        {
            // The balance and cap of the research resource are re-read for the earn event before
            // the missing amount is added.
            balance = Main.GetInstance().pm.GetTotalStat(TroopConfig.GetResearchCostType(m_type));
            balanceMax = Main.GetInstance().pm.GetTotalMaxStat(TroopConfig.GetResearchCostType(m_type));

            Analytics.Platform.EarnEvent(
				"buy_missing",
                "troop",
                string.Empty,
                TroopConfig.GetResearchCostType(m_type),
                missingResource,
                0, //amount
                0, //bonus
                0, //level
                Tag.GetStringFromTag(m_type), //parentId
                m_armory.pm.GetTroopLevel(m_type) + 1, //parentLevel
                0, //parentCategory
                0, //index
                balance, // balance
                balanceMax // balanceMax
                );

            Main.GetInstance().pm.SimAdd(TroopConfig.GetResearchCostType(m_type), missingResource);
        }

        // After the instant research, a castle keeps this window open and refreshes the
        // general-training window. Any other armory hides the window.
        m_armory.StartInstantResearch(m_type);
        if (m_armory.GetTagComponent().HasTag(TagEnum.castle))
        {
            WinMgr.GetInstance().trainGeneralWin.UpdateUI();
        }
        else
        {
            NGUITools.SetActive(gameObject, false);
        }
    }

    /// <summary>
    /// Same charge sequence, priced from SpellMgr's cost key, cost amount and upgrade time for
    /// m_type. Gems come from ec, the building passed to SetSpell. After charging, instant research
    /// of the spell starts on ec and the window is hidden.
    /// </summary>
    private void StartInstantSpellUpgrade()
    {
        // The cost key is read once and reused, so the shortfall, the earn event and the SimAdd
        // top-up all refer to the same resource.
        TagEnum spellUpgradeCostKey = SpellMgr.instance.GetUpgradeCostKey(m_type);
        int missingResource = SpellMgr.instance.GetUpgradeCostAmount(m_type) - Main.GetInstance().pm.GetTotalStat(spellUpgradeCostKey);
        int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
        int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(SpellMgr.instance.GetUpgradeTime(m_type));
        int needGems = missingResourceInGems + missingTimeInGems;
        int balance = ec.pm.GetTotalStat(TagEnum.GEMS);
        int balanceMax = 0;

        if (balance < needGems)
        {
            WinMgr.GetInstance().NotEnoughCrowns();
            return;
        }

        // parentLevel is the spell's current level from SpellMgr plus one.
        Analytics.Platform.SpendEvent(
			"instant_upgrade",
            "spell",
            string.Empty, // item
            TagEnum.GEMS, // costType
            needGems,
            Tag.GetStringFromTag(m_type), // parentId
            SpellMgr.instance.GetSpellLevel(m_type) + 1, // parentLevel
            1, // idx
            balance, // balance
            balanceMax // balancemax
        );

        ec.pm.SimSubtract(TagEnum.GEMS, needGems);

        // missing resource in an earn event
        if (missingResource > 0)
        {
            balance = Main.GetInstance().pm.GetTotalStat(spellUpgradeCostKey);
            balanceMax = Main.GetInstance().pm.GetTotalMaxStat(spellUpgradeCostKey);

            Analytics.Platform.EarnEvent(
				"buy_missing",
                "spell",
                string.Empty,
                spellUpgradeCostKey,
                missingResource,
                0, // amount
                0, // bonus
                0, // level
                Tag.GetStringFromTag(m_type), // parentId
                SpellMgr.instance.GetSpellLevel(m_type) + 1, // parentLevel
                0, // parentCategory
                0, // index
                balance, // balance
                balanceMax // balancemax
            );

            Main.GetInstance().pm.SimAdd(spellUpgradeCostKey, missingResource);
        }

        ec.StartInstantResearch(m_type);

        NGUITools.SetActive(gameObject, false);
    }

    /// <summary>
    /// Same charge sequence for a wonder. It is priced from ec's contribution type and amount plus
    /// its total job time, with the shortfall measured against ec.pm. After charging, the
    /// contribution is completed instantly and the window is hidden.
    /// </summary>
    private void StartInstantWonderUpgrade()
    {
        TagEnum costType = ec.GetContributionType();
        int missingResource = ec.GetContributionAmount() - ec.pm.GetTotalStat(costType);
        int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
        int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(ec.GetJobTimeTotal());
        int needGems = missingResourceInGems + missingTimeInGems;
        int balance = ec.pm.GetTotalStat(TagEnum.GEMS);
        int balanceMax = 0;

        if (balance < needGems)
        {
            WinMgr.GetInstance().NotEnoughCrowns();
            return;
        }

        // parentLevel is the number of completed stages plus one, the stage being paid for.
        Analytics.Platform.SpendEvent(
			"instant_upgrade",
            "wonder", // category
            string.Empty, // item
            TagEnum.GEMS, // costType
            needGems, // amount
            Tag.GetStringFromTag(ec.entityId), // parentId
            ec.NumStagesComplete() + 1, // parentLevel
            1, // index
            balance, // balance
            balanceMax // balancemax
        );

        ec.pm.SimSubtract(TagEnum.GEMS, needGems);

        // missing resource in an earn event
        if (missingResource > 0)
        {
            balance = Main.GetInstance().pm.GetTotalStat(costType);
            balanceMax = Main.GetInstance().pm.GetTotalMaxStat(costType);

            Analytics.Platform.EarnEvent(
				"buy_missing",
                "wonder",
                string.Empty,
                costType,
                missingResource,
                0, // amount
                0, // bonus
                0, // level
                Tag.GetStringFromTag(ec.entityId), // parentId
                ec.NumStagesComplete() + 1, // parentLevel
                0, // parentCategory
                0, // index
                balance, // balance
                balanceMax // balancemax
            );

            Main.GetInstance().pm.SimAdd(costType, missingResource);
        }

        ec.InstantContributeResources();

        NGUITools.SetActive(gameObject, false);
    }

    /// <summary>
    /// Same charge sequence for clearing an expansion. It is priced from ec's ramping cost type and
    /// amount, plus the job time returned by GetJobTimeTotal(1) with the FreeUnderFive flag. After
    /// charging, StartInstantClear runs and the window is hidden.
    /// </summary>
    private void StartInstantExpansionClear()
    {
        TagEnum rampingCostType = ec.GetRampingCostType();
        int missingResource = ec.GetRampingCostAmount() - ec.pm.GetTotalStat(rampingCostType);
        int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
        int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(ec.GetJobTimeTotal(1), ec.FreeUnderFive());
        int needGems = missingResourceInGems + missingTimeInGems;
        int balance = ec.pm.GetTotalStat(TagEnum.GEMS);
        int balanceMax = 0;

        if (balance < needGems)
        {
            WinMgr.GetInstance().NotEnoughCrowns();
            return;
        }

        // parentLevel is the count of expansions already purchased plus one.
        Analytics.Platform.SpendEvent(
			"instant_upgrade",
            "wonder", // category
            string.Empty, // item
            TagEnum.GEMS, // costType
            needGems, // amount
            Tag.GetStringFromTag(ec.entityId), // parentId
            ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED) + 1, // parentLevel
            1, // index
            balance, // balance
            balanceMax // balancemax
        );

        ec.pm.SimSubtract(TagEnum.GEMS, needGems);

        // missing resource in an earn event
        if (missingResource > 0)
        {
            balance = Main.GetInstance().pm.GetTotalStat(rampingCostType);
            balanceMax = Main.GetInstance().pm.GetTotalMaxStat(rampingCostType);

            Analytics.Platform.EarnEvent(
				"buy_missing",
                "wonder",
                string.Empty,
                rampingCostType,
                missingResource,
                0, // amount
                0, // bonus
                0, // level
                Tag.GetStringFromTag(ec.entityId), // parentId
                ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED) + 1, // parentLevel
                0, // parentCategory
                0, // index
                balance, // balance
                balanceMax // balancemax
            );

            Main.GetInstance().pm.SimAdd(rampingCostType, missingResource);
        }

        ec.StartInstantClear();

        NGUITools.SetActive(gameObject, false);
    }

    /// <summary>
    /// Confirmed action of the instant replace popup. The price comes from GlobalVars for the age
    /// requirement of the new wonder: the resource shortfall of the replace cost, plus the replace
    /// time converted to gems. When the replace cost is itself paid in gems, the resource part is
    /// the whole cost rather than a shortfall.
    /// </summary>
    private void StartInstantWonderReplace()
    {
        // The age used here is read from m_type (the new wonder), the same as StartWonderReplace
        // and UpdateUI.
        int age = Util.GetAgeRequirement(m_type, 0, true);
        TagEnum costType = GlobalVars.WONDER_REPLACE_COST_TYPE;
        int fullCost = GlobalVars.GetWonderReplaceCostAmount(age);
        int missingResource = fullCost - ec.pm.GetTotalStat(costType);
        double constructTime = GlobalVars.GetWonderReplaceTime(age);
        // Example in gems: full cost 100 and a time part of 20 give needGems 120, and the balance
        // must be at least 120. Example in another resource: cost 5000 with stock 3000 gives the
        // gem value of 2000, plus the time part.
        int missingResourceInGems = (costType == TagEnum.GEMS) ? fullCost : BuyoutCalculator.ConvertResourcesToGems(missingResource);
        int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(constructTime);
        int needGems = missingResourceInGems + missingTimeInGems;
        int balance = ec.pm.GetTotalStat(TagEnum.GEMS);
        int balanceMax = 0;
        if (balance < needGems)
        {
            WinMgr.GetInstance().NotEnoughCrowns();
            return;
        }

        // In the gem case only the time part is logged and subtracted here, while the full gem
        // cost enters only the balance check. In every other case the whole needGems is logged and
        // subtracted.
        if (costType == TagEnum.GEMS)
        {
            Analytics.Platform.SpendEvent(
				"instant_replace",
                "wonder", // category
                string.Empty, // item
                TagEnum.GEMS,
                missingTimeInGems,
                Tag.GetStringFromTag(ec.entityId), // parentId
                1, // parentLevel
                1, // index
                balance, // balance
                balanceMax // balance max
            );
        }
        else
        {
            Analytics.Platform.SpendEvent(
				"instant_replace",
                "wonder", // category
                string.Empty, // item
                TagEnum.GEMS,
                needGems,
                Tag.GetStringFromTag(ec.entityId), // parentId
                1, // parentLevel
                1, // index
                balance, // balance
                balanceMax // balance max
            );
        }

        if (costType == TagEnum.GEMS)
        {
            ec.pm.SimSubtract(TagEnum.GEMS, missingTimeInGems);
        }
        else
        {
            ec.pm.SimSubtract(TagEnum.GEMS, needGems);
        }

        // missing resource in an earn event
        if (missingResource > 0)
        {
            // In the gem case the balance check guarantees balance ≥ fullCost + time part, so
            // missingResource = fullCost − balance is not positive while the time part is not
            // negative. The earn event and the top-up therefore apply to non-gem costs.
            balance = Main.GetInstance().pm.GetTotalStat(costType);
            balanceMax = Main.GetInstance().pm.GetTotalMaxStat(costType);

            Analytics.Platform.EarnEvent(
				"buy_missing",
                "wonder",
                "wonder", // item
                costType,
                missingResource,
                0, // amount
                0, // bonus
                0, // level
                Tag.GetStringFromTag(ec.entityId), // parentId
                1, // parentLevel
                0, // parentCategory
                0, // index
                balance, // balance
                balanceMax // balance max
            );

            Main.GetInstance().pm.SimAdd(costType, missingResource);
        }

        // The replace window is hidden first. ReplaceWonder then receives the new wonder, whether
        // ec is constructed, and true for instant.
        WinMgr.GetInstance().HideWonderReplaceWin();

        ec.ReplaceWonder(m_type, ec.IsConstructed(), true);

        NGUITools.SetActive(gameObject, false);
    }

    /// <summary>
    /// Continuation of the normal building path, also passed to the resource buy popup. A single
    /// building calls StartUpgrade(true). A selection calls StartUpgrade(false) on each entity that
    /// GetLowestEntitiesInSelection returns, then calls SavePlayerState once after the loop. Either
    /// way the window is hidden.
    /// </summary>
    private void StartBuildingUpgrade()
    {
        if (!m_expandSelection)
        {
            ec.StartUpgrade(true);
        }
        else
        {
            foreach (EntityController loweEC in ec.GetLowestEntitiesInSelection())
            {
                loweEC.StartUpgrade(false);
            }

            Main.GetInstance().SavePlayerState();
        }
        NGUITools.SetActive(gameObject, false);
    }

    /// <summary>
    /// Continuation of the normal wonder path, called when ec can contribute or after a resource
    /// buy popup. It starts the contribution and hides the window.
    /// </summary>
    private void StartWonderWork()
    {
        ec.ContributeResources();
        NGUITools.SetActive(gameObject, false);
    }

    /// <summary>
    /// Continuation of the normal expansion path, called when ec can be cleared or after a resource
    /// buy popup.
    /// </summary>
    private void StartExpansion()
    {
        ec.StartClear();
        NGUITools.SetActive(gameObject, false);
    }

    /// <summary>
    /// Continuation of the normal replace path, also passed to the buy and confirmation popups. The
    /// replace counts as instant when the replace time for the new wonder's age is below 1.
    /// Example: a time of 0 gives true, and a time of 3600 gives false.
    /// </summary>
    private void StartWonderReplace()
    {
        WinMgr.GetInstance().HideWonderReplaceWin();
        int age = Util.GetAgeRequirement(m_type, 0, true);
        bool instantReplace = GlobalVars.GetWonderReplaceTime(age) < 1;

        ec.ReplaceWonder(m_type, ec.IsConstructed(), instantReplace);

        NGUITools.SetActive(gameObject, false);
    }

    public void Update()
    {
    }

    /// <summary>
    /// Fills the window for researching or unlocking a troop at an armory, then calls UpdateUI.
    /// displayOnly selects the in-progress title keys and makes UpdateUI hide both buttons, for
    /// viewing a research that is already running. The stat bars compare the current level with the
    /// level being bought.
    /// </summary>
    public void SetTroopNode(TagEnum type, EntityController armory, bool displayOnly = false)
    {
        m_upgradeType = TagEnum.troop;

        m_type = type;
        m_armory = armory;
        // ec mirrors the armory, so the shared tail of UpdateUI and StorageCheck read the same
        // entity as the troop paths.
        ec = armory;

        int curLevel = Main.GetInstance().pm.GetTroopLevel(type);
        // newLevel is forced to 1 for a troop that is not unlocked, so the title uses unlock text
        // and the sprite and stats target level 1. curLevel keeps the recorded level.
        int newLevel = curLevel + 1;
        int maxLevel = TroopConfig.GetMaxLevel(type);

        screenShot.gameObject.SetActive(false);
        spritePreview.gameObject.SetActive(true);

        if (!Main.GetInstance().pm.IsTroopUnlocked(type))
        {
            newLevel = 1;
        }

        // Generals always use the level-two keys with their name and the new level. Other troops
        // use unlock keys at level 1, and otherwise upgrade keys with the new level's display
        // name. displayOnly picks the upgrading variants.
        if (TroopConfig.GetType(m_type) == TagEnum.general)
        {
            string key = displayOnly ? "upgrade_upgrading_sure_level_two" : "upgrade_sure_level_two";
            titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc(key), TroopConfig.GetDisplayName(type), newLevel);
        }
        else
        {
            if (newLevel == 1)
            {
                string key = displayOnly ? "upgrade_unlocking" : "upgrade_unlock";
                titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc(key), TroopConfig.GetDisplayName(type));
            }
            else
            {
                string key = displayOnly ? "upgrade_upgrading_level" : "upgrade_upgrade_level";
                titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc(key), TroopConfig.GetDisplayName(type), TroopConfig.GetDisplayName(type, newLevel));
            }
        }

        // The icon shows the sprite for the level being bought, not the current one.
        string unitSpriteName = Util.GetUnitSpriteName(type, newLevel, string.Empty);
        iconSprite.SetUISpriteNameUsingXmlId(unitSpriteName);
		
		WinMgr.MakePixelPerfectTimesPercent(iconSprite, 2); // keep the pixel count the same, doubling width

        List<InfoBarData> dataList = new List<InfoBarData>();

        //XP
        InfoBarData xpData = new InfoBarData();
        // XP reward for the new level. hideChange is set to 1 with an empty change string, so the
        // bar shows only the value.
        xpData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_xp");
        xpData.title = NumericFormatter.ToDelimitedString(TroopConfig.GetUpgradeXP(type, newLevel));
		xpData.hideChange = 1;
        xpData.changedAmount = string.Empty;
		xpData.spriteId = "icon_action_xp";
        dataList.Add(xpData);

        //HP
        InfoBarData hpData = new InfoBarData();
        // current is health at the current level, and max is health at the maximum level, both
        // with bonuses. The change string is filled only for an increase. Example: 120 rising to
        // 150 shows 30, and no increase leaves it empty.
        hpData.max = TroopConfig.GetMaxLevelMaxHealthWithBonuses(type);
        hpData.current = TroopConfig.GetMaxHealthWithBonuses(type, curLevel);
        float hpChange = TroopConfig.GetMaxHealthWithBonuses(type, newLevel) - TroopConfig.GetMaxHealthWithBonuses(type, curLevel);
        string hpString = string.Empty;
        if (hpChange > 0)
        {
            hpString += NumericFormatter.ToDelimitedString(hpChange);
        }

        hpData.changedAmount = hpString;
        hpData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_hitpoints");
        hpData.title = NumericFormatter.ToDelimitedString(hpData.current);
		hpData.spriteId = "icon_action_hitpoints";
        dataList.Add(hpData);

        //DPS
        float damage = TroopConfig.GetDamageWithBonuses(type, curLevel);
        // DPS is damage divided by attack speed, truncated to an int. Example: damage 30 and speed
        // 1.5 give 20. A speed of 0 leaves DPS at 0 instead of dividing by zero; the same guard
        // applies to the next level and the maximum level.
        float speed = TroopConfig.GetAttackSpeed(type, curLevel);
        int dpsSec = 0;

        // DPS sec (damage over seconds)
        if (speed > 0)
        {
            dpsSec = (int)(damage / speed);
        }

        float damageNextLevel = TroopConfig.GetDamageWithBonuses(type, newLevel);
        float speedNextLevel = TroopConfig.GetAttackSpeed(type, newLevel);
        int dpsSecNextLevel = 0;

        if (speedNextLevel > 0)
        {
            dpsSecNextLevel = (int)(damageNextLevel / speedNextLevel);
        }

        // The change is the whole-number DPS difference between the two levels. The bar maximum
        // uses max-level damage over max-level speed.
        int dpsChange = dpsSecNextLevel - dpsSec;
        float damageMax = TroopConfig.GetMaxLevelDamageWithBonuses(type);
        float maxSpeed = TroopConfig.GetAttackSpeed(type, maxLevel);
        int maxDpsSec = 0;

        if (maxSpeed > 0)
        {
            maxDpsSec = (int)(damageMax / maxSpeed);
        }

        InfoBarData dpsData = new InfoBarData();
        dpsData.current = dpsSec;
        dpsData.max = maxDpsSec;
        string dpsString = string.Empty;
        if (dpsChange > 0)
        {
            dpsString += NumericFormatter.ToDelimitedString(dpsChange);
        }

        dpsData.changedAmount = dpsString;
        // Change label name to DPS / Healing depending on type
        if (type == TagEnum.supplywagon)
        {            
            dpsData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps_heal");
			dpsData.spriteId = "icon_action_healing";
        }
        else
        {            
            dpsData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps");
			dpsData.spriteId = "icon_action_dps";
        }

        // The title shows the current-level DPS as a plain integer, without thousands delimiting.
        dpsData.title = dpsData.current.ToString();
        dataList.Add(dpsData);

        //Food
        InfoBarData foodData = new InfoBarData();
        // Training cost bar: current at the current level, max at the maximum level, and a change
        // string only when the new level costs more.
        foodData.max = TroopConfig.GetBuildCostAmount(type, maxLevel);
        foodData.current = TroopConfig.GetBuildCostAmount(type, curLevel);
        float foodChange = TroopConfig.GetBuildCostAmount(type, newLevel) - TroopConfig.GetBuildCostAmount(type, curLevel);
        string foodString = string.Empty;
        if (foodChange > 0)
        {
            foodString += NumericFormatter.ToDelimitedString(foodChange);
        }

        foodData.changedAmount = foodString;
        foodData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_training_cost");
        foodData.title = NumericFormatter.ToDelimitedString(foodData.current);
		foodData.spriteId = "icon_action_food";
        dataList.Add(foodData);

        // Ranged / Melee
        InfoBarData typeData = new InfoBarData();
        // Range bar without a fill (current and max are 0). The melee test uses the new level but
        // the radius uses the current level. A melee unit shows localized melee text with no
        // change; a ranged one shows its radius and any positive radius gain.
        typeData.max = 0f;
        typeData.current = 0f;

        float range = TroopConfig.GetAttackRadius(type, curLevel);
        string rangeText;
        if (TroopConfig.IsMeleeUnit(type, newLevel))
        {
            rangeText = Main.GetInstance().miscMessagesMgr.GetWithLoc("train_melee");
            typeData.changedAmount = string.Empty;
        }
        else
        {
            float rangeChange = TroopConfig.GetAttackRadius(type, newLevel) - range;
            rangeText = NumericFormatter.ToDelimitedString(range);
            string rangeString = string.Empty;
            if (rangeChange > 0)
            {
                rangeString += NumericFormatter.ToDelimitedString(rangeChange);
            }

            typeData.changedAmount = rangeString;
        }

        typeData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_range");
        typeData.title = rangeText;
		typeData.spriteId = "icon_action_range";
        dataList.Add(typeData);

        // Housing Space
        InfoBarData housingSpaceData = new InfoBarData();
        // Housing space and train time are shown as current-level values only, with no fill and no
        // change string.
        housingSpaceData.max = 0f;
        housingSpaceData.current = 0f;
        housingSpaceData.changedAmount = string.Empty;
        housingSpaceData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_housing_space");
        housingSpaceData.title = (TroopConfig.GetQueueCost(type, curLevel)).ToString();
		housingSpaceData.spriteId = "icon_action_housing_space";
        dataList.Add(housingSpaceData);

		// Train time
        InfoBarData timeData = new InfoBarData();
        timeData.max = 0f;
        timeData.current = 0f;
        timeData.changedAmount = string.Empty;
        timeData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_train_time");
        timeData.title = UIMarkup.GetTimeString(TroopConfig.GetBuildTime(type, curLevel));
		timeData.spriteId = "icon_action_train_time";
        dataList.Add(timeData);

        // Troop layout: both top stat panels are off and the bottom stat panel is on.
        statTopPanel.SetActive(false);
        statTopLargePanel.SetActive(false);
        statBottomPanel.SetActive(true);

        // The grid is cleared, then one duoInfoBar clone is added per entry in list order: XP, HP,
        // DPS, food, range, housing, time. repositionNow lays them out on the grid's next update.
        Util.DestroyChildren(duoInfoBarGrid.gameObject, false);

        //Build
        foreach (InfoBarData barData in dataList)
        {
            InfoBarController ibController = duoInfoBarGrid.gameObject.AddChild(duoInfoBar.gameObject).GetComponent<InfoBarController>();
            ibController.SetData(barData);
        }

        duoInfoBarGrid.repositionNow = true;

        // The body text describes the level being bought.
        troopBodyLabel.text = TroopConfig.GetDescription(type, newLevel);
        troopBodyLabel.gameObject.SetActive(true);

        // displayOnly is passed on so UpdateUI hides both buttons for an in-progress view.
        UpdateUI(displayOnly);
    }

    /// <summary>
    /// Fills the window for upgrading one building, then calls UpdateUI. The building's own stat
    /// bars come later from UpdateUI via GetNextLevelDataList. This method builds only an XP bar in
    /// the duo grid and sets the title and icon.
    /// </summary>
    public void SetGameObject(EntityController target)
    {
        m_expandSelection = false;
        m_upgradeType = TagEnum.building;

        ec = target;

        string upgradeText;

        int curLevel = ec.GetLevel();
        int newLevel = curLevel + 1;

        screenShot.gameObject.SetActive(false);
        spritePreview.gameObject.SetActive(true);

        // A town hall advances the age and is titled with the next age's name. An alliance gate
        // still at level 0 uses its own key with the display name. Every other building is titled
        // with the next level number.
        if (ec.GetTagComponent().HasTag(TagEnum.town_hall))
        {
            upgradeText = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_sure_advance_age"), Age.GetAgeName(newLevel));
        }
        else if(ec.GetTagComponent().HasTag(TagEnum.alliance_gate) && ec.GetLevel() < 1)
        {
            upgradeText = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_sure_alliance_gate"), ec.GetDisplayName());
        }
        else
        {
            upgradeText = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_sure_level"), newLevel);
        }

        titleLabel.text = upgradeText;

        // Setup the info bar
        List<InfoBarData> dataList = new List<InfoBarData>();

        //XP
        InfoBarData data = new InfoBarData();
        data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_xp");

        // The XP for the next level is prefixed with the upgrade colour markup. It is the only bar
        // added to the duo grid here.
        int xpAmount = ec.GetNextLevelAmount(TagEnum.XP);

        data.title = UIMarkup.upgradeColor + NumericFormatter.ToDelimitedString(xpAmount);
		data.hideChange = 1;
        data.changedAmount = string.Empty;
		data.spriteId = "icon_action_xp";
        dataList.Add(data);

        Util.DestroyChildren(duoInfoBarGrid.gameObject, false);

        //Build
        foreach (InfoBarData barData in dataList)
        {
            InfoBarController ibController = duoInfoBarGrid.gameObject.AddChild(duoInfoBar.gameObject).GetComponent<InfoBarController>();
            ibController.SetData(barData);
        }

        // With a tk sprite name configured, the icon uses the tk path, scaled 1.2 with its z set
        // to −100. Otherwise it uses the entity id's tag string as an xml-id sprite, made pixel
        // perfect at 1.2. SetWonder and SetGameObjects repeat this choice.
        UIImageConfig imgConfig = UIImageConfig.Get(ec.name);
        if (!string.IsNullOrEmpty(imgConfig.tkSpriteName))
        {
            string unitSpriteName = imgConfig.tkSpriteName;

            iconSprite.UsesTK = true;
            SpriteConversionMgr.GetUISprite(unitSpriteName, iconSprite);

            iconSprite.ScaleVertsToTransform(1.2f);
            iconSprite.SetUIZPosition(-100f);
        }
        else
        {
            iconSprite.UsesTK = false;
            string unitSpriteName = Tag.GetStringFromTag(ec.entityId);
            iconSprite.SetUISpriteNameUsingXmlId(unitSpriteName);

            WinMgr.MakePixelPerfectTimesPercent(iconSprite, 1.2f);
        }

        // Buildings hide the bottom stat panel and the description; their stats appear in the top
        // panels that UpdateUI fills.
        statBottomPanel.SetActive(false);
        troopBodyLabel.gameObject.SetActive(false);

        UpdateUI();
    }

    /// <summary>
    /// Fills the window for contributing to a wonder stage, then calls UpdateUI. The XP shown is
    /// the stage XP, which UpdateUI's tail also uses for wonders instead of the next-level XP.
    /// </summary>
    public void SetWonder(EntityController target)
    {
        m_expandSelection = false;
        m_upgradeType = TagEnum.wonder;
        ec = target;

        titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_sure_wonder"), ec.GetDisplayName());
		troopBodyLabel.text = ec.GetDescription();

        screenShot.gameObject.SetActive(false);
        spritePreview.gameObject.SetActive(true);

        // Setup the info bar
        List<InfoBarData> dataList = new List<InfoBarData>();

        //XP
        InfoBarData data = new InfoBarData();
        data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_xp");
        data.title = UIMarkup.upgradeColor + NumericFormatter.ToDelimitedString(ec.GetStageXp());
		data.hideChange = 1;
        data.changedAmount = string.Empty;
		data.spriteId = "icon_action_xp";
        dataList.Add(data);

        Util.DestroyChildren(duoInfoBarGrid.gameObject, false);

        //Build
        foreach (InfoBarData barData in dataList)
        {
            InfoBarController ibController = duoInfoBarGrid.gameObject.AddChild(duoInfoBar.gameObject).GetComponent<InfoBarController>();
            ibController.SetData(barData);
        }

        UIImageConfig imgConfig = UIImageConfig.Get(ec.name);
        if (!string.IsNullOrEmpty(imgConfig.tkSpriteName))
        {
            string unitSpriteName = imgConfig.tkSpriteName;
			
            iconSprite.UsesTK = true;
            SpriteConversionMgr.GetUISprite(unitSpriteName, iconSprite);
			
            iconSprite.ScaleVertsToTransform(1.2f); 
            iconSprite.SetUIZPosition(-100f);
        }
        else
        {
            iconSprite.UsesTK = false;
            string unitSpriteName = Tag.GetStringFromTag(ec.entityId);
            iconSprite.SetUISpriteNameUsingXmlId(unitSpriteName);
			
			WinMgr.MakePixelPerfectTimesPercent(iconSprite, 1.2f);
        }

        // The solo grid is cleared here. For a wonder, UpdateUI's non-building tail turns
        // upgradesWin off, so the bars end up in the large grid.
        Util.DestroyChildren(soloInfoBarGrid.gameObject, false);
        soloInfoBarGrid.repositionNow = true;

        troopBodyLabel.gameObject.SetActive(true);

        UpdateUI();
    }

    /// <summary>
    /// Fills the window for replacing ec with newWonder, then calls UpdateUI. The title,
    /// description, icon, price and the stats from FillWonderInfo all come from the new wonder held
    /// in m_type. ec is still read for the player's stock and workers.
    /// </summary>
    public void SetWonderReplace(EntityController target, TagEnum newWonder)
    {
        m_expandSelection = false;
        m_upgradeType = TagEnum.wonder_replace;
        ec = target;
        m_type = newWonder;

        titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_replace_win_title"), Util.GetDisplayName(newWonder));
        troopBodyLabel.text = Util.GetDescription(newWonder);

        screenShot.gameObject.SetActive(false);
        spritePreview.gameObject.SetActive(true);

        // The duo grid is cleared and no bars are added. The stats are built later by UpdateUI
        // from Util.FillWonderInfo.
        Util.DestroyChildren(duoInfoBarGrid.gameObject, false);

        // The icon always takes the plain sprite path, keyed by the new wonder's tag string.
        iconSprite.UsesTK = false;
        string unitSpriteName = Tag.GetStringFromTag(newWonder);
        iconSprite.SetUISpriteNameUsingXmlId(unitSpriteName);

        WinMgr.MakePixelPerfectTimesPercent(iconSprite, 1.2f);

        Util.DestroyChildren(soloInfoBarGrid.gameObject, false);
        soloInfoBarGrid.repositionNow = true;

        troopBodyLabel.gameObject.SetActive(true);

        UpdateUI();
    }

    /// <summary>
    /// Fills the window for clearing a land expansion, then calls UpdateUI. It swaps the sprite
    /// preview for the screenshot and its caption. UpdateUI's screenshot branch then keeps both
    /// stat top panels hidden.
    /// </summary>
    public void SetExpansion(EntityController target)
    {
        m_expandSelection = false;
        m_upgradeType = TagEnum.expansion;
        ec = target;

        titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_sure_clear"), ec.GetDisplayName());

        // Setup the info bar
        List<InfoBarData> dataList = new List<InfoBarData>();

        //XP
        InfoBarData data = new InfoBarData();
        data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_xp");
        // XP for clearing, with the upgrade colour markup.
        data.title = UIMarkup.upgradeColor + NumericFormatter.ToDelimitedString(ec.GetNextLevelAmount(TagEnum.XP));
		data.hideChange = 1;
		data.changedAmount = string.Empty;
		data.spriteId = "icon_action_xp";
        dataList.Add(data);

        Util.DestroyChildren(duoInfoBarGrid.gameObject, false);

        //Build
        foreach (InfoBarData barData in dataList)
        {
            InfoBarController ibController = duoInfoBarGrid.gameObject.AddChild(duoInfoBar.gameObject).GetComponent<InfoBarController>();
            ibController.SetData(barData);
        }

        screenShot.gameObject.SetActive(true);
        spritePreview.gameObject.SetActive(false);

        // All three top panels start hidden. UpdateUI's expansion branch hides the unit, tactic
        // and stat panels again on every refresh.
        unitStatTopPanel.gameObject.SetActive(false);
        statTopPanel.gameObject.SetActive(false);
        statTopLargePanel.gameObject.SetActive(false);

        screenShotLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("clear_expansion");
        UpdateUI();
    }

    /// <summary>
    /// Fills the window for upgrading several buildings at once, then calls UpdateUI. target is the
    /// entity whose selection helpers give the lowest level, the entities to upgrade and the
    /// combined price. The collection itself is kept only for its Count.
    /// </summary>
    public void SetGameObjects(ICollection<EntityController> ecs, EntityController target)
    {
        m_upgradeType = TagEnum.building;
        m_expandSelection = true;
        m_selection = ecs;

        ec = target;

        string upgradeText;

        // The title uses the lowest level in the selection plus one. Example: if
        // GetLowestEntitiesInSelection returns 4 entities at level 2, the title is formatted with
        // 4, the plural name and level 3.
        int curLevel = ec.GetLowestLevelInSelection();
        int newLevel = curLevel + 1;

        upgradeText = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_upgrade_number_level"), ec.GetLowestEntitiesInSelection().Count, ec.GetDisplayNamePlural(), newLevel);
        titleLabel.text = upgradeText;

        screenShot.gameObject.SetActive(false);
        spritePreview.gameObject.SetActive(true);

        // Setup the info bar
        List<InfoBarData> dataList = new List<InfoBarData>();

        //XP
        InfoBarData data = new InfoBarData();
        data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_xp");

        // The XP shown is the single next-level amount of target, not multiplied by the number of
        // entities.
        int xpAmount = ec.GetNextLevelAmount(TagEnum.XP);

        data.title = UIMarkup.upgradeColor + NumericFormatter.ToDelimitedString(xpAmount);
		data.hideChange = 1;
        data.changedAmount = string.Empty;
		data.spriteId = "icon_action_xp";
        dataList.Add(data);

        Util.DestroyChildren(duoInfoBarGrid.gameObject, false);

        //Build
        foreach (InfoBarData barData in dataList)
        {
            InfoBarController ibController = duoInfoBarGrid.gameObject.AddChild(duoInfoBar.gameObject).GetComponent<InfoBarController>();
            ibController.SetData(barData);
        }

        UIImageConfig imgConfig = UIImageConfig.Get(ec.name);
        if (!string.IsNullOrEmpty(imgConfig.tkSpriteName))
        {
            string unitSpriteName = imgConfig.tkSpriteName;
            iconSprite.UsesTK = true;
            SpriteConversionMgr.GetUISprite(unitSpriteName, iconSprite);
            iconSprite.ScaleVertsToTransform(1.2f);
            iconSprite.SetUIZPosition(-100f);
        }
        else
        {
            iconSprite.UsesTK = false;
            string unitSpriteName = Tag.GetStringFromTag(ec.entityId);
            iconSprite.SetUISpriteNameUsingXmlId(unitSpriteName);
            WinMgr.MakePixelPerfectTimesPercent(iconSprite, 1.2f);
        }

        statBottomPanel.SetActive(false);
        troopBodyLabel.gameObject.SetActive(false);

        UpdateUI();
    }

    /// <summary>
    /// Fills the window for a recipe of a trading entity, then calls UpdateUI. Only the title, the
    /// XP bar and the panel visibility are set here, and ec becomes the trading entity.
    /// </summary>
    public void SetRecipe(string recipeName, EntityController trade)
    {
        m_upgradeType = TagEnum.recipe;

        m_recipe = recipeName;
        m_trade = trade;

        ec = trade;

        string recipeDisplayName = m_trade.GetRecipeDisplayName(m_recipe);

        titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_upgrade"), recipeDisplayName);

        screenShot.gameObject.SetActive(false);
        spritePreview.gameObject.SetActive(true);

        statBottomPanel.SetActive(false);
        troopBodyLabel.gameObject.SetActive(false);

        // Setup the info bar
        List<InfoBarData> dataList = new List<InfoBarData>();

        // XP
        InfoBarData data = new InfoBarData();
        data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_xp");
        data.title = UIMarkup.upgradeColor + NumericFormatter.ToDelimitedString(ec.GetNextLevelAmount(TagEnum.XP));
		data.hideChange = 1;
        data.changedAmount = string.Empty;
		data.spriteId = "icon_action_xp";
        dataList.Add(data);


        Util.DestroyChildren(duoInfoBarGrid.gameObject, false);
        //Build
        foreach (InfoBarData barData in dataList)
        {
            InfoBarController ibController = duoInfoBarGrid.gameObject.AddChild(duoInfoBar.gameObject).GetComponent<InfoBarController>();
            ibController.SetData(barData);
        }

        UpdateUI();
    }

    /// <summary>
    /// Fills the window for upgrading a spell, then calls UpdateUI. The effect lists of the current
    /// and new level are paired by effect type, and each type adds its own bars to the tactic grid.
    /// displayOnly selects the in-progress title key and makes UpdateUI hide the buttons.
    /// </summary>
    public void SetSpell(TagEnum spellType, EntityController target, bool displayOnly = false)
    {
        m_upgradeType = TagEnum.spell;

        m_type = spellType;
        ec = target;

        int curLevel = SpellMgr.instance.GetSpellLevel(m_type);
        int newLevel = curLevel + 1;

        string key = displayOnly ? "upgrade_upgrading_sure_level" : "upgrade_sure_level";
        // The title shows only the new level number.
        titleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc(key), newLevel);

        iconSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(spellType));
        // The icon is keyed by the spell's tag string. The spell setup does not set UsesTK.
        WinMgr.MakePixelPerfectTimesPercent(iconSprite, 2); // keep the pixel count the same, doubling width
        screenShot.gameObject.SetActive(false);
        spritePreview.gameObject.SetActive(true);

        troopBodyLabel.text = SpellConfig.Get(m_type).GetDescription();

        // Action Infobar
        List<SpellEffectConfig> curEffects = SpellConfig.Get(m_type).GetSpellLevel(curLevel).effects;
        // Effect lists at the current and new level. Effects are matched by type, not by position.
        List<SpellEffectConfig> newEffects = SpellConfig.Get(m_type).GetSpellLevel(newLevel).effects;

        // These strings are declared once, outside the loop. An effect with no same-type effect at
        // the current level therefore reuses the values from the last match, or stays empty if no
        // match happened yet.
        string damageChange = string.Empty;
        string damageCurrent = string.Empty;

        string healChange = string.Empty;
        string healCurrent = string.Empty;

        string summonChange = string.Empty;
        string summonCurrent = string.Empty;

        string durationChange = string.Empty;
        string durationCurrent = string.Empty;
        string durationString = string.Empty;
        string durationStringChange = string.Empty;

        string protectionChange = string.Empty;
        string protectionCurrent = string.Empty;

        string multiplierChange = string.Empty;
        string multiplierCurrent = string.Empty;
        
        List<InfoBarData> dataList = new List<InfoBarData>();

        //XP
        InfoBarData data = new InfoBarData();
        data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_xp");
        // XP for reaching the new level, with the upgrade colour markup.
        data.title = UIMarkup.upgradeColor
            + NumericFormatter.ToDelimitedString(SpellConfig.Get(m_type).GetSpellLevel(newLevel).xp);
		data.hideChange = 1;
        data.changedAmount = string.Empty;
		data.spriteId = "icon_action_xp";
        dataList.Add(data);

        // For each new-level effect, every current-level effect of the same type recomputes all
        // the candidate strings; if several share a type, the last one wins. The switch below then
        // uses only the strings that fit that effect type.
        foreach (SpellEffectConfig effect in newEffects)
        {
            foreach (SpellEffectConfig curEffect in curEffects)
            {
                if (effect.type == curEffect.type)
                {
                    // Damage is scaled by the tactic damage tech percent. Example: amount 40 with
                    // a bonus of 25 gives 40 × 125 / 100 = 50.
                    float curDamage = curEffect.amount * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DAMAGE)) / 100f);
                    float newDamage = effect.amount * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DAMAGE)) / 100f);
                    float damageChangeFloat = newDamage - curDamage;
                    // The current value is shown unscaled while the change uses the scaled values.
                    // Example: 40 → 50 with a 25 bonus shows current 40 and change 62.5 − 50 =
                    // 12.5.
                    damageCurrent = NumericFormatter.ToDelimitedString(curEffect.amount);
                    // Any change below 1 is shown as empty text, so a gain of 0.5 is not
                    // displayed. Every change string below follows this rule.
                    damageChange = damageChangeFloat < 1 ? string.Empty : NumericFormatter.ToDelimitedString(damageChangeFloat);

                    // The summon change is the raw amount difference. Example: 3 → 4 shows 1.
                    damageChangeFloat = effect.amount - curEffect.amount;
                    summonCurrent = NumericFormatter.ToDelimitedString(curEffect.amount);
                    summonChange = damageChangeFloat < 1 ? string.Empty : NumericFormatter.ToDelimitedString(damageChangeFloat);

                    // The convert bonus is added flat. The current value is amount plus bonus, and
                    // the change is the level difference plus bonus. Example: 2 → 3 with bonus 1
                    // shows current 3 and change 2.
                    float curAmount = curEffect.amount + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_CONVERTS);
                    float newAmount = effect.amount - curEffect.amount + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_CONVERTS);
                    healCurrent = NumericFormatter.ToDelimitedString(curAmount);
                    healChange = newAmount < 1 ? string.Empty : NumericFormatter.ToDelimitedString(newAmount);

                    // This duration reads the effect amount scaled by the tactic duration tech
                    // percent. Example: 10 seconds with a bonus of 20 gives 12 seconds.
                    float curDuration = curEffect.amount * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DURATION)) / 100f);
                    float newDuration = effect.amount * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DURATION)) / 100f);
                    damageChangeFloat = newDuration - curDuration;
                    durationCurrent = UIMarkup.GetTimeString(curDuration);
                    durationChange = damageChangeFloat < 1 ? string.Empty : UIMarkup.GetTimeString(damageChangeFloat);

                    // The damage and speed bonuses are fractions turned into percentages. Example:
                    // 0.2 → 0.3 shows current 20 and change 10.
                    damageChangeFloat = (effect.damageBonus - curEffect.damageBonus) * 100;
                    protectionCurrent = NumericFormatter.ToDelimitedString(curEffect.damageBonus * 100);
                    protectionChange = damageChangeFloat < 1 ? string.Empty : NumericFormatter.ToDelimitedString(damageChangeFloat);

                    damageChangeFloat = (effect.speedBonus - curEffect.speedBonus) * 100;
                    multiplierCurrent = NumericFormatter.ToDelimitedString(curEffect.speedBonus * 100);
                    multiplierChange = damageChangeFloat < 1 ? string.Empty : NumericFormatter.ToDelimitedString(damageChangeFloat);

                    // used for spells
                    curDuration = (float)(curEffect.duration) * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DURATION)) / 100f);
                    // This second duration reads the effect's duration field with the same
                    // scaling. Only the heal spell-marker bars use it.
                    newDuration = (float)(effect.duration) * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DURATION)) / 100f);
                    damageChangeFloat = newDuration - curDuration;
                    durationString = UIMarkup.GetTimeString(curDuration);
                    durationStringChange = damageChangeFloat < 1 ? string.Empty : UIMarkup.GetTimeString(damageChangeFloat);
                }
            }

            // Maps the effect type to bars. Unknown types add nothing, and protection,
            // speed_boost, convert and the heal marker each add two bars.
            switch (effect.type)
            {
                case "damage":
                    InfoBarData damageData = new InfoBarData();
                    damageData.max = 1f;
                    damageData.current = 0f;
                    damageData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_damage");
                    damageData.title = damageCurrent;
                    damageData.changedAmount = damageChange;
					damageData.spriteId = "icon_action_damage";
                    dataList.Add(damageData);
                    break;
                // The heal bar reuses the damage strings, so its current value is the raw amount
                // and its change is scaled by the tactic damage percent.
                case "heal":
                    InfoBarData healData = new InfoBarData();
                    healData.max = 1f;
                    healData.current = 0f;
                    healData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_heals");
                    healData.title = damageCurrent;
                    healData.changedAmount = damageChange;
					healData.spriteId = "icon_action_heals";
                    dataList.Add(healData);
                    break;
                case "summon":
                    InfoBarData summonData = new InfoBarData();
                    summonData.max = 1f;
                    summonData.current = 0f;
                    summonData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_summons");
                    summonData.title = summonCurrent + " " + Tag.GetTagDescription(effect.troopType);
                    summonData.changedAmount = summonChange;
					summonData.spriteId = "icon_action_summons";
                    dataList.Add(summonData);
                    break;
                // These three types share one duration bar built from the amount-based duration.
                case "invulnerable":
                case "empower":
                case "lockdown":
                    InfoBarData invulnerableData = new InfoBarData();
                    invulnerableData.max = 1f;
                    invulnerableData.current = 0f;
                    invulnerableData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                    invulnerableData.title = durationCurrent;
                    invulnerableData.changedAmount = durationChange;
					invulnerableData.spriteId = "icon_action_duration";
                    dataList.Add(invulnerableData);
                    break;
                // Protection adds a percent bar from the damage bonus, followed by an amount-based
                // duration bar.
                case "protection":
                    InfoBarData protectionData = new InfoBarData();
                    protectionData.max = 1f;
                    protectionData.current = 0f;
                    protectionData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_protection");
                    protectionData.title = protectionCurrent + "%";
                    protectionData.changedAmount = protectionChange;
					protectionData.spriteId = "icon_action_protection";
                    dataList.Add(protectionData);
					
					InfoBarData invulnerableData2 = new InfoBarData(); 
                    invulnerableData2.max = 1f;
                    invulnerableData2.current = 0f;
                    invulnerableData2.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                    invulnerableData2.title = durationCurrent;
                    invulnerableData2.changedAmount = durationChange;
					invulnerableData2.spriteId = "icon_action_duration";
                    dataList.Add(invulnerableData2);
                    break;
                // Speed boost adds a duration bar, followed by a boost bar from the speed bonus
                // with no percent sign appended.
                case "speed_boost":
                    InfoBarData invulnerableData3 = new InfoBarData();
                    invulnerableData3.max = 1f;
                    invulnerableData3.current = 0f;
                    invulnerableData3.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                    invulnerableData3.title = durationCurrent;
                    invulnerableData3.changedAmount = durationChange;
					invulnerableData3.spriteId = "icon_action_duration";
                    dataList.Add(invulnerableData3);

                    InfoBarData protectionData2 = new InfoBarData();
                    protectionData2.max = 1f;
                    protectionData2.current = 0f;
                    protectionData2.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_boost");
					
					protectionData2.title = multiplierCurrent;
                    protectionData2.changedAmount = multiplierChange;
					protectionData2.spriteId = "icon_action_boost";
					
                    dataList.Add(protectionData2);
					
                    break;
                // Convert adds a converts bar from the flat-bonus amounts, followed by a
                // protection percent bar that uses the damage icon.
                case "convert":
                    InfoBarData convertData = new InfoBarData();
                    convertData.max = 1f;
                    convertData.current = 0f;
                    convertData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_convert");
                    convertData.title = healCurrent;
                    convertData.changedAmount = healChange;
					convertData.spriteId = "icon_action_summons";
                    dataList.Add(convertData);

                    InfoBarData protectionData3 = new InfoBarData();
                    protectionData3.max = 1f;
                    protectionData3.current = 0f;
                    protectionData3.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_protection");
                    protectionData3.title = protectionCurrent + "%";
                    protectionData3.changedAmount = protectionChange;
					protectionData3.spriteId = "icon_action_damage";
                    dataList.Add(protectionData3);
                    break;
                case "spell_marker":
                    // Only the heal marker adds bars: a heal percent and a duration taken from the
                    // duration field. Other marker types add nothing.
                    if (effect.markerType == TagEnum.heal)
                    {
                        InfoBarData healData2 = new InfoBarData();
                        healData2.max = 1f;
                        healData2.current = 0f;
                        healData2.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_heals");
                        healData2.title = damageCurrent + "%";
                        healData2.changedAmount = damageChange;
						healData2.spriteId = "icon_action_heals";
                        dataList.Add(healData2);

                        InfoBarData durationData2 = new InfoBarData();
                        durationData2.max = 1f;
                        durationData2.current = 0f;
                        durationData2.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                        durationData2.title = durationString;
                        durationData2.changedAmount = durationStringChange;
						durationData2.spriteId = "icon_action_duration";
                        dataList.Add(durationData2);
                    }
                    break;
                default:
                    break;
            }
        }

        // Spell bars go to the tactic grid, built from the duoInfoBar template.
        Util.DestroyChildren(tacticInfoBarGrid.gameObject, false);
        //Build
        foreach (InfoBarData barData in dataList)
        {
            InfoBarController ibController = tacticInfoBarGrid.gameObject.AddChild(duoInfoBar.gameObject).GetComponent<InfoBarController>();
            ibController.SetData(barData);
        }

        tacticInfoBarGrid.repositionNow = true;

        troopBodyLabel.gameObject.SetActive(true);

        buttonGrid.repositionNow = true;

        UpdateUI(displayOnly);
    }

    /// <summary>
    /// Recomputes everything that depends on the current stock, workers and levels, so a popup can
    /// call it again to refresh the open window. The switch sets the requirement label, buttons,
    /// cost text and instant price. A common tail writes the labels and gates the instant button,
    /// rebuilds the unlock grid for buildings, and fills the stat bars into the solo, large or no
    /// grid.
    /// </summary>
    public void UpdateUI(bool displayOnly = false)
    {
        // Update ALL States
        TagEnum type = TagEnum.NULL;
        // These defaults remain when a branch hits a requirement, leaving the cost labels empty
        // and the instant price 0. Any kind without a case in the switch also keeps them.
        int amount = 0;
        string resourceText = string.Empty;
        string timeText = string.Empty;
        double time = 0;
        TagEnum instantType = TagEnum.NULL;
        int missingResource = 0;
        int missingResourceInGems = 0;
        int missingTimeInGems = 0;
        int instantCost = 0;

        // Reset scorll views positions
        foreach (UIScrollView sv in infoScrollViews)
        {
            sv.ResetPosition();
        }

        // Switch by type
        switch (m_upgradeType)
        {
            // Unit and tactic panels are off, and the unlock grid is on; the tail may hide the
            // grid again when it ends up empty.
            case TagEnum.building:
                unitStatTopPanel.SetActive(false);
                tacticStatTopPanel.SetActive(false);
                upgradesWin.SetActive(true); // we only turn off this component in troops
                upgradesBg.SetActive(true);

                // Used only for a selection: it becomes 1 when any lowest-level entity is not yet
                // at its maximum upgrades.
                byte canUpgrade = 0;
                if (m_expandSelection)
                {
                    foreach (EntityController loweEC in ec.GetLowestEntitiesInSelection())
                    {
                        if (!loweEC.AtMaxUpgrades())
                        {
                            canUpgrade = 1;
                            break;
                        }
                    }
                }

                // A town hall needs a player level for the next age. Example: if the next age
                // requires level 10 and the player is level 8, the label shows the required level
                // and both buttons are hidden.
                int nextAge = ec.GetAge() + 1;
                int ageLevelReq = GlobalVars.AgeLevelReqs(nextAge);
				
                if (ec.HasTag(TagEnum.town_hall) && ec.pm.GetLevel() < ageLevelReq)
                {
                    reqLabel.gameObject.SetActive(true);
                    upgradeButton.SetActive(false);
                    instantButton.SetActive(false);
                    reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_requires_level"), ageLevelReq);
                }
                else if (m_expandSelection && canUpgrade < 1
                        || !m_expandSelection && ec.AtMaxUpgrades())
                {
                    // The condition groups as (selection and nothing upgradable) or (single
                    // building at maximum), because && binds tighter than ||.
                    reqLabel.gameObject.SetActive(true);
                    upgradeButton.SetActive(false);
                    instantButton.SetActive(false);

                    // A requirement below 1 means no later age raises the cap, so "no more" is
                    // shown. Otherwise the name of the age that unlocks the next level is shown.
                    int nextAgeReq = Util.GetAgeRequirementForNextLevel(ec);

                    if (nextAgeReq < 1)
                    {
                        reqLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_no_more");
                    }
                    else
                    {
                        reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_requires_age"), Age.GetAgeName(nextAgeReq));
                    }
                }
                else
                {
                    reqLabel.gameObject.SetActive(false);
                    upgradeButton.SetActive(true);
                    instantButton.SetActive(true);

                    // Cost text: the resource amount, with the error colour in front when stock is
                    // short, then the resource icon. A selection uses the combined selection
                    // amount.
                    type = ec.GetUpgradeType();
                    amount = ec.GetUpgradeAmount();
                    if (m_expandSelection)
                    {
                        amount = ec.GetUpgradeSelectionAmount();
                    }
                    timeText = UIMarkup.GetTimeString(ec.GetUpgradeTime());

                    // Show resource icons red if we don't have enough resources
                    if ((amount > Main.GetInstance().pm.GetTotalStat(type)))
                    {
                        resourceText += UIMarkup.errorColor;
                    }
                    resourceText += NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);

                    // Builders: the number of workers the upgrade takes, in the error colour when
                    // more than the available citizens, otherwise in the base colour.
                    type = TagEnum.BUILDERS;
                    amount = ec.NumCitizensConsumed();

                    if (amount > Main.GetInstance().citizenManager.GetNumCitizensAvailable())
                    {
                        resourceText += UIMarkup.errorColor;
                    }
                    else
                    {
                        resourceText += UIMarkup.baseColor;
                    }
                    resourceText += " " + NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);

                    // The instant price here uses the combined selection amount, while the instant
                    // button's popup and charge multiply the single cost by the selection size.
                    instantType = ec.GetUpgradeType();
                    if (m_expandSelection)
                    {
                        missingResource = (ec.GetUpgradeSelectionAmount() - Main.GetInstance().pm.GetTotalStat(instantType));
                    }
                    else
                    {
                        missingResource = (ec.GetUpgradeAmount() - Main.GetInstance().pm.GetTotalStat(instantType));
                    }
                    missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                    missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(ec.GetJobTimeTotal(), ec.FreeUnderFive());
                    instantCost = missingResourceInGems + missingTimeInGems;
                }
                break;
            // Troop case: the unit stat panel is shown and the unlock grid is hidden.
            case TagEnum.troop:
                unitStatTopPanel.SetActive(true);
                tacticStatTopPanel.SetActive(false);
                upgradesWin.SetActive(false);
                upgradesBg.SetActive(false);

                // Update TOP STAT Panel
                strengthTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_strength_title");
                weaknessTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_weakness_title");
                favoriteTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_favorite_title");

                strengthDesc.text = TroopConfig.GetDamageBonusDesc(m_type);
                weaknessDesc.text = TroopConfig.GetWeaknessDesc(m_type);
                favoriteDesc.text = TroopConfig.GetPreferredTargetDesc(m_type);

                // Generals are gated by the castle's level, and a missing castle counts as level
                // 0. Every other troop is gated by the armory's level. Example: with a requirement
                // of 3 and a castle at level 2, the castle requirement text is shown.
                int requiredLevel = Util.GetBlacksmithRequirement(m_type);
                EntityController forge = Main.GetInstance().tagQuery.GetOne(TagEnum.castle);
                int playerForgeLevel = forge == null ? 0 : forge.GetLevel();
				
                if ((TroopConfig.GetType(m_type) == TagEnum.general) && (playerForgeLevel < requiredLevel))
                {
                    reqLabel.gameObject.SetActive(true);
                    upgradeButton.SetActive(false);
                    instantButton.SetActive(false);
					reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), requiredLevel, Main.GetInstance().miscMessagesMgr.GetWithLoc("castle_postfix"));
                }
                else if ((TroopConfig.GetType(m_type) != TagEnum.general) && (m_armory.GetLevel() < requiredLevel))
                {
                    reqLabel.gameObject.SetActive(true);
                    upgradeButton.SetActive(false);
                    instantButton.SetActive(false);
					reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), requiredLevel, m_armory.GetDisplayName());
                }
                else
                {
                    reqLabel.gameObject.SetActive(false);
                    // In display-only mode both buttons stay hidden even when the requirement is
                    // met.
                    upgradeButton.SetActive(!displayOnly);
                    instantButton.SetActive(!displayOnly);

                    // Bottom Panel
                    type = TroopConfig.GetResearchCostType(m_type);
                    amount = TroopConfig.GetResearchCostAmount(m_type);

                    if (amount > (Main.GetInstance().pm.GetTotalStat(type)))
                    {
                        resourceText += UIMarkup.errorColor;
                    }

                    resourceText += NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);
                    timeText = UIMarkup.GetTimeString(TroopConfig.GetResearchTime(m_type));

                    instantType = TroopConfig.GetResearchCostType(m_type);
                    // Instant price: gems for the research resource shortfall plus the research
                    // time in gems.
                    missingResource = TroopConfig.GetResearchCostAmount(m_type) - Main.GetInstance().pm.GetTotalStat(instantType);
                    missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                    missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(TroopConfig.GetResearchTime(m_type));
                    instantCost = missingResourceInGems + missingTimeInGems;
                }
                break;
            // Spell case: the tactic panel is shown, and the gate is the war academy's level, with
            // a missing academy counting as 0.
            case TagEnum.spell:
                unitStatTopPanel.SetActive(false);
                tacticStatTopPanel.SetActive(true);
                upgradesWin.SetActive(false);
                upgradesBg.SetActive(false);

                // top panel
                leagueStrengthTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_strength_title");
                leagueWeaknessTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_weakness_title");
                leagueStrengthDesc.text = SpellConfig.Get(m_type).GetDamageBonusDesc();
                leagueWeaknessDesc.text = SpellConfig.Get(m_type).GetWeaknessDesc();

                int reqLevel = Util.GetTempleRequirement(m_type);
                EntityController academy = Main.GetInstance().tagQuery.GetOne(TagEnum.war_academy);
                int playerAcademyLevel = academy == null ? 0 : academy.GetLevel();
                if (playerAcademyLevel < reqLevel)
                {
                    reqLabel.gameObject.SetActive(true);
                    upgradeButton.SetActive(false);
                    instantButton.SetActive(false);
					reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), reqLevel, Main.GetInstance().miscMessagesMgr.GetWithLoc("war_academy_postfix"));
                }
                else
                {
                    reqLabel.gameObject.SetActive(false);
                    upgradeButton.SetActive(!displayOnly);
                    instantButton.SetActive(!displayOnly);

                    // bottomPanel
                    type = SpellMgr.instance.GetUpgradeCostKey(m_type);
                    amount = SpellMgr.instance.GetUpgradeCostAmount(m_type);
                    time = SpellMgr.instance.GetUpgradeTime(m_type);

                    if (amount > (Main.GetInstance().pm.GetTotalStat(type)))
                    {
                        // Unlike the other cases, the error colour here wraps only the number and
                        // is closed with endMarkup before the icon.
                        resourceText += UIMarkup.errorColor + NumericFormatter.ToDelimitedString(amount) + UIMarkup.endMarkup;
                    }
                    else
                    {
                        resourceText += NumericFormatter.ToDelimitedString(amount);
                    }

                    resourceText += UIMarkup.GetResourceTextIcon(type);
                    timeText = UIMarkup.GetTimeString(time);

                    instantType = SpellMgr.instance.GetUpgradeCostKey(m_type);
                    missingResource = SpellMgr.instance.GetUpgradeCostAmount(m_type) - Main.GetInstance().pm.GetTotalStat(instantType);
                    missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                    missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(SpellMgr.instance.GetUpgradeTime(m_type));
                    instantCost = missingResourceInGems + missingTimeInGems;
                }
                break;
            // A wonder has no requirement branch, so the label is hidden and both buttons are
            // shown before the instant gating in the tail.
            case TagEnum.wonder:
                unitStatTopPanel.SetActive(false);
                tacticStatTopPanel.SetActive(false);
                upgradesWin.SetActive(true);
                upgradesBg.SetActive(true);

                reqLabel.gameObject.SetActive(false);
                upgradeButton.SetActive(true);
                instantButton.SetActive(true);

                type = ec.GetContributionType();
                amount = ec.GetContributionAmount();
                timeText = UIMarkup.GetTimeString(ec.GetJobTimeTotal());

                // Show resource icons red if we don't have enough resources
                if ((amount > Main.GetInstance().pm.GetTotalStat(type)))
                {
                    resourceText += UIMarkup.errorColor;
                }
                resourceText += NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);

                type = TagEnum.BUILDERS;
                amount = ec.NumCitizensConsumed();

                if (amount > Main.GetInstance().citizenManager.GetNumCitizensAvailable())
                {
                    resourceText += UIMarkup.errorColor;
                }
                else
                {
                    resourceText += UIMarkup.baseColor;
                }
                resourceText += " " + NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);

                // Instant Work
                instantType = ec.GetContributionType();
                missingResource = (ec.GetContributionAmount() - ec.pm.GetTotalStat(instantType));
                missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(ec.GetJobTimeTotal());
                instantCost = missingResourceInGems + missingTimeInGems;
                break;
            case TagEnum.expansion:
                unitStatTopPanel.SetActive(false);
                tacticStatTopPanel.SetActive(false);
                statTopLargePanel.SetActive(false);
                statTopPanel.SetActive(false);
                upgradesWin.SetActive(false);
                upgradesBg.SetActive(false);

                // The count includes expansions currently being cleared. Example: an age limit of
                // 5 with 4 purchased and 1 clearing blocks further clearing.
                int purchasedExpandsAmt = ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED) + ec.GetNumExpansionsBeingCleared();
                int age = ec.pm.GetAge();

                if (purchasedExpandsAmt >= ec.GetAgeLimit(age))
                {
                    reqLabel.gameObject.SetActive(true);
                    upgradeButton.SetActive(false);
                    instantButton.SetActive(false);

                    // At the last age, or with no current town hall, expansion cannot go further.
                    // Otherwise the label names the next age that raises the limit.
                    if (age == GlobalVars.NUM_AGES || Util.GetCurrentWorldTownHall() == null)
                    {
                        reqLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_cant_expand");
                    }
                    else
                    {
                        reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_expand_age"), Age.GetAgeName(age + 1));
                    }
                }
                else
                {
                    reqLabel.gameObject.SetActive(false);
                    upgradeButton.SetActive(true);
                    instantButton.SetActive(true);

                    type = ec.GetRampingCostType();
                    amount = ec.GetRampingCostAmount();
                    // The displayed time comes from GetNextClearTime, while the instant time part
                    // uses GetJobTimeTotal(1).
                    timeText = UIMarkup.GetTimeString(ec.GetNextClearTime());

                    // Show resource icons red if we don't have enough resources
                    if ((amount > Main.GetInstance().pm.GetTotalStat(type)))
                    {
                        resourceText += UIMarkup.errorColor;
                    }
                    resourceText += NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);

                    type = TagEnum.BUILDERS;
                    amount = ec.NumCitizensConsumed();

                    if (amount > Main.GetInstance().citizenManager.GetNumCitizensAvailable())
                    {
                        resourceText += UIMarkup.errorColor;
                    }
                    else
                    {
                        resourceText += UIMarkup.baseColor;
                    }
                    resourceText += " " + NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);

                    instantType = ec.GetRampingCostType();
                    missingResource = ec.GetRampingCostAmount() - ec.pm.GetTotalStat(instantType);
                    missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                    missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(ec.GetJobTimeTotal(1), ec.FreeUnderFive());
                    instantCost = missingResourceInGems + missingTimeInGems;
                }
                break;
            // Wonder replace case: every value comes from GlobalVars for the age requirement of
            // the new wonder in m_type.
            case TagEnum.wonder_replace:
                unitStatTopPanel.SetActive(false);
                tacticStatTopPanel.SetActive(false);
                upgradesWin.SetActive(true);
                upgradesBg.SetActive(true);

                reqLabel.gameObject.SetActive(false);
                upgradeButton.SetActive(true);
                instantButton.SetActive(true);

                int wonderAge = Util.GetAgeRequirement(m_type, 0, true);
                
                type = GlobalVars.WONDER_REPLACE_COST_TYPE;
                amount = GlobalVars.GetWonderReplaceCostAmount(wonderAge);
                timeText = UIMarkup.GetTimeString(GlobalVars.GetWonderReplaceTime(wonderAge));

                // Show resource icons red if we don't have enough resources
                if (type != TagEnum.GEMS && amount > Main.GetInstance().pm.GetTotalStat(type))
                {
                    // A gem-priced replace is never shown in the error colour, because the gem
                    // balance is checked when the button is clicked.
                    resourceText += UIMarkup.errorColor;
                }
                resourceText += NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);

                type = TagEnum.BUILDERS;
                amount = GlobalVars.GetWonderReplaceCitizens(wonderAge);

                if (amount > Main.GetInstance().citizenManager.GetNumCitizensAvailable())
                {
                    resourceText += UIMarkup.errorColor;
                }
                else
                {
                    resourceText += UIMarkup.baseColor;
                }
                resourceText += " " + NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);

                amount = GlobalVars.GetWonderReplaceCostAmount(wonderAge);
                instantType = GlobalVars.WONDER_REPLACE_COST_TYPE;
                missingResource = amount - ec.pm.GetTotalStat(instantType);
                // When the replace is paid in gems, the instant price includes the full gem cost
                // rather than a shortfall.
                missingResourceInGems = (GlobalVars.WONDER_REPLACE_COST_TYPE == TagEnum.GEMS) ? amount : BuyoutCalculator.ConvertResourcesToGems(missingResource);
                missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(GlobalVars.GetWonderReplaceTime(wonderAge));
                instantCost = missingResourceInGems + missingTimeInGems;
                break;
        }

        // Call Common Functions
        upgradeLabel.text = resourceText;

        // The time text is prefixed with a literal bracketed token rather than a localized word.
        upgradeTimeLabel.text = "[" + "time" + "]" + timeText;

        string instantLabelString = NumericFormatter.ToDelimitedString(instantCost) + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
        instantLabel.text = instantLabelString;

        instantTimeLabel.text = "[" + "time" + "]" + Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_instant_label");

		// Runs only when no requirement is shown. The instant button is hidden when the player's
		// age is below 2 or the time part costs less than 1 gem, whatever the resource part costs.
		// Otherwise it follows displayOnly. This overrides the per-case visibility set above.
		if(!reqLabel.gameObject.activeSelf)
		{
        if (ec.pm.GetAge() < 2 || missingTimeInGems < 1)
        {
            instantButton.SetActive(false);
        }
        else
        {
            instantButton.SetActive(!displayOnly);
        }
		}
        buttonGrid.repositionNow = true;

        // Clear outs the grid and then fill it up
        Util.DestroyChildren(upgradesGrid.gameObject, true);

        upgradesWin.GetComponent<UIScrollView>().ResetPosition();
        // The unlock grid is built only for buildings, from what the next level unlocks. Armory,
        // fort, spell factory and library have their own lists, and every other building lists
        // stat increases; recipe slots are appended for every building.
        if (m_upgradeType == TagEnum.building)
        {
            // An armory lists newly unlocked troops at level 1, then troops gaining a level, each
            // with that level's sprite.
            if (ec.entityId == TagEnum.armory)
            {
                List<TagEnum> troops = ec.GetUnlocks(ec.GetLevel() + 1);

                foreach (TagEnum unit in troops)
                {
                    GameObject go = NGUITools.AddChild(upgradesGrid.gameObject, upgradesSlot);
                    go.SetActive(true);
                    NGUITools.SetActive(go, true);

                    string unitSpriteName = Util.GetUnitSpriteName(unit, 1, string.Empty);
                    go.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(unitSpriteName);
                    WinMgr.MakePixelPerfectTimesPercent(go.transform.Find("FrontSprite").GetComponent<UISprite>(), 1); // back to normal... 
                    go.transform.Find("AmountLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_window_new_unit");

                    InfoWinTroopController troopController = go.GetComponent<InfoWinTroopController>();
                    troopController.InitTroop(unit, TagEnum.NULL, null, 1);
                }

                // Keys are troop types and values are the levels passed to the sprite name and the
                // troop slot.
                Dictionary<TagEnum, int> newTroops = ec.GetNewTroops(ec.GetLevel() + 1);

                foreach (KeyValuePair<TagEnum, int> newTroopPair in newTroops)
                {
                    GameObject go = NGUITools.AddChild(upgradesGrid.gameObject, upgradesSlot);
                    go.SetActive(true);
                    NGUITools.SetActive(go, true);

                    string unitSpriteName = Util.GetUnitSpriteName(newTroopPair.Key, newTroopPair.Value, string.Empty);
                    go.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(unitSpriteName);
                    WinMgr.MakePixelPerfectTimesPercent(go.transform.Find("FrontSprite").GetComponent<UISprite>(), 1); // back to normal... 
                    go.transform.Find("AmountLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_window_new_unit");

                    InfoWinTroopController troopController = go.GetComponent<InfoWinTroopController>();
                    troopController.InitTroop(newTroopPair.Key, TagEnum.NULL, null, newTroopPair.Value);
                }
            }
            else if (ec.entityId == TagEnum.fort)
            {
                // A fort lists the mercenaries unlocked at the next level, each at level 1.
                List<TagEnum> mercenaries = ec.GetUnlocks(ec.GetLevel() + 1);

                foreach (TagEnum mercenary in mercenaries)
                {
                    GameObject go = NGUITools.AddChild(upgradesGrid.gameObject, upgradesSlot);
                    go.SetActive(true);
                    NGUITools.SetActive(go, true);

                    string unitSpriteName = Util.GetUnitSpriteName(mercenary, 1, string.Empty);
                    go.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(unitSpriteName);
                    WinMgr.MakePixelPerfectTimesPercent(go.transform.Find("FrontSprite").GetComponent<UISprite>(), 1); // back to normal... 
                    go.transform.Find("AmountLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_window_new_unit");

                    InfoWinTroopController troopController = go.GetComponent<InfoWinTroopController>();
                    troopController.InitTroop(mercenary, TagEnum.NULL, null, 1);
                }
            }
            else if (ec.entityId == TagEnum.spell_factory)
            {
                // A spell factory lists its unlocked spells. The tag string is used both as sprite
                // id and as the spell key for the slot.
                List<TagEnum> spells = ec.GetUnlocks(ec.GetLevel() + 1);

                foreach (TagEnum spell in spells)
                {
                    GameObject go = NGUITools.AddChild(upgradesGrid.gameObject, upgradesSlot);
                    go.SetActive(true);
                    NGUITools.SetActive(go, true);

                    //get the tag string so that we can load the correct file
                    string spellSpriteName = Tag.GetStringFromTag(spell);
                    go.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(spellSpriteName);
                    WinMgr.MakePixelPerfectTimesPercent(go.transform.Find("FrontSprite").GetComponent<UISprite>(), 1); // back to normal... 
                    go.transform.Find("AmountLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_window_new_unit");

                    InfoWinTroopController troopController = go.GetComponent<InfoWinTroopController>();
                    troopController.InitSpell(spellSpriteName, 1);
                }
            }
            else if (ec.entityId == TagEnum.library)
            {
                // A library lists tech unlocks in techSlot clones, and the tech name is used as
                // the sprite id.
                List<string> techs = ec.GetTechUnlocks(ec.GetLevel() + 1);

                foreach (string tech in techs)
                {
                    string techSpriteName = tech;
                    // Techs whose name ends in '2' or '3' get no slot.
                    char c = techSpriteName[techSpriteName.Length - 1];
                    if (c == '2' || c == '3')
                    {
                        continue;
                    }

                    GameObject go = NGUITools.AddChild(upgradesGrid.gameObject, techSlot);
                    go.SetActive(true);
                    NGUITools.SetActive(go, true);

                    go.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(techSpriteName);
                    WinMgr.MakePixelPerfectTimesPercent(go.transform.Find("FrontSprite").GetComponent<UISprite>(), 1); // back to normal... 
                    go.transform.Find("AmountLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_window_new_unit");

                    InfoWinTroopController troopController = go.GetComponent<InfoWinTroopController>();
                    troopController.InitTech(tech, ec);
                }
            }
            else // misc buildings
            {
                bool isTownHall = false;
                if (ec.entityId == TagEnum.town_hall)
                {
                    isTownHall = true;
                }

                // Stat increases for the next level, skipping troop, mercenary, spell,
                // collectible, donate and tend capacities, which get no slot.
                Dictionary<TagEnum, int> quantData = ec.GetQuantityIncreases(ec.GetLevel() + 1);
                foreach (KeyValuePair<TagEnum, int> kvp in quantData)
                {
                    if (kvp.Key == TagEnum.TROOPS
                        || kvp.Key == TagEnum.MERCENARIES
                        || kvp.Key == TagEnum.SPELLS
                        || kvp.Key == TagEnum.COLLECTIBLES
                        || kvp.Key == TagEnum.DONATE
                        || kvp.Key == TagEnum.TENDS)
                    {
                        continue;
                    }

                    GameObject go = NGUITools.AddChild(upgradesGrid.gameObject, upgradesSlot);
                    go.SetActive(true);
                    NGUITools.SetActive(go, true);

                    string resourceIconName = kvp.Key.ToString();
                    go.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(resourceIconName);
                    // The town hall shows each increase amount at a 0.65 icon scale. Other
                    // buildings keep normal scale, and this code sets no amount text for them.
                    if (isTownHall)
                    {
                        WinMgr.MakePixelPerfectTimesPercent(go.transform.Find("FrontSprite").GetComponent<UISprite>(), 0.65f); // make suer it will fit and still be pixel perfect...
                        go.transform.Find("AmountLabel").GetComponent<UILabel>().text = NumericFormatter.ToDelimitedString(kvp.Value);
                    }
                    else
                    {
                        WinMgr.MakePixelPerfectTimesPercent(go.transform.Find("FrontSprite").GetComponent<UISprite>(), 1); // back to normal... 
                    }
                }
            } // misc buildings

            // SHOW NEW RECIPES AT NEXT LEVEL
            List<string> newRecipes = ec.GetRecipeUnlocks(ec.GetLevel() + 1);

            // New recipes at the next level are appended for any building kind, after the
            // kind-specific slots. The sprite is the name of the recipe output's tag.
            foreach (string newRecipe in newRecipes)
            {
                TagEnum recipeOutput = ec.GetRecipeOutput(newRecipe);

                GameObject go = NGUITools.AddChild(upgradesGrid.gameObject, upgradesSlot);
                go.SetActive(true);
                NGUITools.SetActive(go, true);

                string unitSpriteName = recipeOutput.ToString();
                go.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(unitSpriteName);
                WinMgr.MakePixelPerfectTimesPercent(go.transform.Find("FrontSprite").GetComponent<UISprite>(), 1); // back to normal... 
                go.transform.Find("AmountLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_window_new_unit");

                // Hack for the mercenary_camp
                if (ec.HasTag(TagEnum.mercenary_camp))
                {     
                    // The slot is set up as a troop at the output's upgrade level.
                    go.GetComponent<InfoWinTroopController>().InitTroop(recipeOutput, TagEnum.NULL, null, TroopConfig.GetUpgradeLevel(recipeOutput));
                }

                // Smaller barber new recipes
                if (ec.HasTag(TagEnum.temple))
                {
                    // Temple recipe slots are set up from the recipe and shown at a 0.7 icon
                    // scale.
                    InfoWinTroopController troopController = go.GetComponent<InfoWinTroopController>();
                    troopController.InitRecipe(newRecipe, ec);
                    WinMgr.MakePixelPerfectTimesPercent(go.transform.Find("FrontSprite").GetComponent<UISprite>(), 0.7f); // make suer it will fit and still be pixel perfect...
                }
            } // new recipes

            // If the grid ended up with no child, the unlock area and its background are hidden,
            // which sends the stat bars to the large grid below.
            if (upgradesGrid.GetChild(0) == null)
            {
                upgradesWin.SetActive(false);
                upgradesBg.SetActive(false);
            }
        }
        else if (m_upgradeType == TagEnum.troop)
        {
            // Troops and spells re-assert their own top panel here, after the building-only grid
            // step.
            upgradesWin.SetActive(false);
            upgradesBg.SetActive(false);
            unitStatTopPanel.SetActive(true);
            tacticStatTopPanel.SetActive(false);
        }
        else if (m_upgradeType == TagEnum.spell)
        {
            upgradesWin.SetActive(false);
            upgradesBg.SetActive(false);
            unitStatTopPanel.SetActive(false);
            tacticStatTopPanel.SetActive(true);
        }
        else
        {            
			// Wonder and wonder replace turned upgradesWin on in the switch, but this branch turns
			// it off for them and for expansions and recipes. So the solo-grid branch below is
			// reached only by buildings with a non-empty unlock grid.
			upgradesWin.SetActive(false);
			upgradesBg.SetActive(false);
        }
		
		List<InfoBarData> infoList = new List<InfoBarData>();

        // XP
        int earnXp = m_upgradeType == TagEnum.wonder ? ec.GetStageXp() : ec.GetNextLevelAmount(TagEnum.XP);
        // Wonders show stage XP and every other kind the next-level XP. The XP bar is added only
        // when the value is positive.
        if (earnXp > 0)
        {
            InfoBarData data = new InfoBarData();
            data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_xp");
            data.title = UIMarkup.upgradeColor + NumericFormatter.ToDelimitedString(earnXp);
            data.hideChange = 1;
            data.changedAmount = string.Empty;
            data.spriteId = "icon_action_xp";
            infoList.Add(data);
        }

        // Picks the stat bar layout. A building with unlocks uses the solo grid, an expansion
        // shows no stat grid, troops and spells keep their own panels, and everything else uses
        // the large grid.
        if (upgradesWin.activeSelf)
        {
            statTopPanel.SetActive(true);
            statTopLargePanel.SetActive(false);

            // The solo grid is cleared, then filled with the XP bar first and then ec's next-level
            // data.
            Util.DestroyChildren(soloInfoBarGrid.gameObject, false);
            // Get all the data
            List<InfoBarData> dataList = ec.GetNextLevelDataList();

	        foreach (InfoBarData d in infoList)
	        {	
	            // SetData
	            InfoBarController ibController = soloInfoBarGrid.gameObject.AddChild(soloInfoBar.gameObject).GetComponent<InfoBarController>();
	            ibController.SetData(d);
	        }

            foreach (InfoBarData d in dataList)
            {
                // SetData
                InfoBarController ibController = soloInfoBarGrid.gameObject.AddChild(soloInfoBar.gameObject).GetComponent<InfoBarController>();
                ibController.SetData(d);
            }

            soloInfoBarGrid.repositionNow = true;

            statTopPanel.transform.Find("TopStatPanel").GetComponent<UIScrollView>().ResetPosition();
        }
        else if (screenShot.activeSelf)
        {
            // Expansion path: both stat panels are hidden and only the unit panel's scroll view is
            // reset.
            statTopPanel.SetActive(false);
            statTopLargePanel.SetActive(false);

            unitStatTopPanel.transform.Find("TopStatPanel").GetComponent<UIScrollView>().ResetPosition();
        }
        else if (m_upgradeType == TagEnum.troop || m_upgradeType == TagEnum.spell)
        {
            statTopPanel.SetActive(false);
            statTopLargePanel.SetActive(false);

            unitStatTopPanel.transform.Find("TopStatPanel").GetComponent<UIScrollView>().ResetPosition();
        }
        else
        {
            // Large-grid path: wonder replace takes its bars from the new wonder's info, and every
            // other kind from ec's next-level data, after the XP bar.
            statTopPanel.SetActive(false);
            statTopLargePanel.SetActive(true);

            Util.DestroyChildren(largeInfoBarGrid.gameObject, false);

            // Get all the data
            List<InfoBarData> dataList = m_upgradeType == TagEnum.wonder_replace ? Util.FillWonderInfo(m_type) : ec.GetNextLevelDataList();

	        foreach (InfoBarData d in infoList)
	        {	
	            // SetData
	            InfoBarController ibController = largeInfoBarGrid.gameObject.AddChild(largeInfoBar.gameObject).GetComponent<InfoBarController>();
	            ibController.SetData(d);
	        }

            foreach (InfoBarData d in dataList)
            {
                // SetData
                InfoBarController ibController = largeInfoBarGrid.gameObject.AddChild(largeInfoBar.gameObject).GetComponent<InfoBarController>();
                ibController.SetData(d);
            }

            largeInfoBarGrid.repositionNow = true;

            statTopLargePanel.transform.Find("TopStatPanel").GetComponent<UIScrollView>().ResetPosition();
        }

        // Final layout pass so that the unlock grid and its scroll view match the slots just
        // created.
        upgradesGrid.Reposition();
        upgradesWin.GetComponent<UIScrollView>().ResetPosition();
    }

    /// <summary>
    /// Registers the window with WinMgr each time it becomes active. The Start... methods hide the
    /// window with SetActive(false), which fires OnDisable and removes it again, so the two calls
    /// stay paired.
    /// </summary>
    void OnEnable()
    {
        UnitScrollView.ResetPosition();
        WinMgr.GetInstance().AddOpenedWindow(gameObject);
    }

    void OnDisable()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
    }

    /// <summary>
    /// Handler of the normal upgrade button, dispatching on m_upgradeType. When the target can
    /// proceed, it starts directly. Otherwise it posts a message, or opens a popup to buy missing
    /// resources, free workers, or finish a running research; a continuation then starts the work
    /// or refreshes this window.
    /// </summary>
    private void OnUpgradeButtonClick()
    {
        DBG.AddEventHistory("upgrade_win: " + m_upgradeType);

        Main client = Main.GetInstance();

        switch (m_upgradeType)
        {
            case TagEnum.building:
                // Groups as CanUpgradeSelection() or (single building and CanUpgrade()).
                // CanUpgradeSelection is evaluated even when no selection is shown.
                if (ec.CanUpgradeSelection() || !m_expandSelection && ec.CanUpgrade())
                {
                    StartBuildingUpgrade();
                }
                else if (ec.AtMaxUpgrades())
                {
                    GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_advance_age"));
                }
                else if (ec.IsResearching())
                {
                    GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_finish_researching"), ec.GetDisplayName()));
                }
                else
                {
                    // Reached when the building is neither upgradable, nor at maximum, nor
                    // researching. The resource shortfall and the worker count decide which popup
                    // opens.
                    int missingResource;
                    if (m_expandSelection)
                    {
                        missingResource = (ec.GetUpgradeSelectionAmount() - Main.GetInstance().pm.GetTotalStat(ec.GetUpgradeType()));
                    }
                    else
                    {
                        missingResource = (ec.GetUpgradeAmount() - Main.GetInstance().pm.GetTotalStat(ec.GetUpgradeType()));
                    }
                    int availableWorkers = Main.GetInstance().citizenManager.GetNumCitizensAvailable();
                    int numWorkersConsumed = ec.NumCitizensConsumed();
                    // if we don't have enough resources or workers, we need to show the resource and worker buy popup

                    if (missingResource > 0 && availableWorkers < numWorkersConsumed)
                    {
                        // Short on both resources and workers: the combined popup only refreshes
                        // this window through UpdateUI afterwards and does not start the upgrade.
                        WinMgr.GetInstance().ShowResourceBuyAndWorkerFinishPopup(numWorkersConsumed, missingResource, ec.GetUpgradeType(), "building", ec.name, ec.GetLevel() + 1, () => UpdateUI());
                    }
                    else if (missingResource > 0)
                    {
                        // Short only on resources: after the purchase, the buy popup continues
                        // with StartBuildingUpgrade.
                        WinMgr.GetInstance().ShowResourceBuyPopup(missingResource, ec.GetUpgradeType(), "building", ec.name, ec.GetLevel() + 1, StartBuildingUpgrade);
                    }
                    else
                    {
                        // Neither short, which here means workers are the blocker: the worker
                        // finish popup is logged and shown.
                        Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", ec.name, ec.GetLevel());

                        WinMgr.GetInstance().ShowWorkerFinishPopup(availableWorkers, numWorkersConsumed);
                    }
                }
                break;
            case TagEnum.troop:
                {
                    // A running research at the armory blocks a new one. The popup offers to buy
                    // it through, and buyThroughText is only the initial button text.
                    if (m_armory.IsResearching())
                    {
                        string buyThroughText = m_armory.GetBuyThroughCost() + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
                        WinMgr.GetInstance().ShowOkClosePopupWithUpdate(
                            Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_one_upgrade_title"),
                            delegate(PopupWinController popupWinController)                            
							{
							    // Each time it runs, this delegate rewrites the popup from the
							    // armory's current state. A cost below 1 reads as free, a cost
							    // above the gem balance is shown in the error colour, and a
							    // finished research switches to the finished text with an OK
							    // button.
							    if (m_armory.IsResearching())
							    {
							        popupWinController.bodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_one_upgrade_body");
							
							        int missingGemsToUseWhenCheckoutWork = m_armory.GetBuyThroughCost();
							        if (missingGemsToUseWhenCheckoutWork < 1)
							        {
							            popupWinController.doButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_free");
							        }
							        else
							        {
							            if (missingGemsToUseWhenCheckoutWork > m_armory.pm.GetTotalStat(TagEnum.GEMS))
							            {
							                popupWinController.doButtonLabel.text = UIMarkup.errorColor + NumericFormatter.ToDelimitedString(m_armory.GetBuyThroughCost()) + UIMarkup.endMarkup;
							            }
							            else
							            {
							                popupWinController.doButtonLabel.text = NumericFormatter.ToDelimitedString(m_armory.GetBuyThroughCost());
							            }
							
							            popupWinController.doButtonLabel.text += UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
							        }
							    }
							    else
							    {
							        popupWinController.bodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_one_upgrade_body_finished");
							        popupWinController.doButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
							    }
							}, 
                            delegate()
							{
							    // Confirm action: buys the research through when affordable,
							    // otherwise shows the not-enough-crowns prompt.
							    if (m_armory.CanBuyThrough())
							    {
							        m_armory.DoBuyThrough();
							    }
							    else
							    {
							        WinMgr.GetInstance().NotEnoughCrowns();
							    }
							},
                            buyThroughText, null);
                    }
                    else if (m_armory.IsUpgrading())
                    {
                        // While the armory itself is upgrading, the player is told to finish that
                        // first; the message names the troop's next level.
                        int curLevel = Main.GetInstance().pm.GetTroopLevel(m_type);
                        int newLevel = curLevel + 1;
                        GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("research_finish_upgrading"), m_armory.GetDisplayName(), TroopConfig.GetDisplayName(m_type, newLevel)));
                    }
                    else if (!TroopConfig.UnitAtMaxLevel(m_type) || !Main.GetInstance().pm.IsTroopUnlocked(m_type))
                    {
                        // Research is allowed while the troop is below its maximum level or still
                        // locked. A short balance opens a buy popup for exactly the difference,
                        // with StartTroopResearch as the continuation. Example: cost 800 with
                        // balance 500 asks to buy 300. A troop that is unlocked and at maximum
                        // does nothing.
                        TagEnum costType = TroopConfig.GetResearchCostType(m_type);
                        int fullCost = TroopConfig.GetResearchCostAmount(m_type);
                        int balance = client.pm.GetTotalStat(costType);
                        if (balance < fullCost)
                        {
                            int researchCost = (fullCost - balance);
                            WinMgr.GetInstance().ShowResourceBuyPopup(researchCost, costType, "troops", "research_" + Tag.GetStringFromTag(m_type), TroopConfig.GetUpgradeLevel(m_type) + 1, StartTroopResearch);
                        }
                        else
                        {
                            StartTroopResearch();
                        }
                    }
                }
                break;
            case TagEnum.spell:
                {
                    int currentLevel = SpellMgr.instance.GetSpellLevel(m_type);
                    // The level cap set by the spell building is checked first. At or above it, a
                    // message names the required spell factory level.
                    if (currentLevel >= ec.pm.GetSpellLevelAllowed(m_type))
                    {
                        int reqLevel = Util.GetTempleRequirement(m_type);
						GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), reqLevel, Util.GetDisplayName(TagEnum.spell_factory)));
                    }
                    else if (ec.IsUpgrading())
                    {
                        GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("research_finish_upgrading"), ec.GetDisplayName(), SpellMgr.instance.GetDisplayName(m_type)));
                    }
                    else if (ec.IsResearching())
                    {
                        // Same buy-through popup as the troop case, but reading ec, the building
                        // passed to SetSpell.
                        string buyThroughText = ec.GetBuyThroughCost() + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
                        WinMgr.GetInstance().ShowOkClosePopupWithUpdate(
                            Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_one_upgrade_title"),
                            delegate(PopupWinController popupWinController)
							{
							    if (ec.IsResearching())
							    {
							        popupWinController.bodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_one_upgrade_body");
							
							        int missingGemsToUseWhenCheckoutWork = ec.GetBuyThroughCost();
							        if (missingGemsToUseWhenCheckoutWork < 1)
							        {
							            popupWinController.doButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_free");
							        }
							        else
							        {
							            if (missingGemsToUseWhenCheckoutWork > ec.pm.GetTotalStat(TagEnum.GEMS))
							            {
							                popupWinController.doButtonLabel.text = UIMarkup.errorColor + NumericFormatter.ToDelimitedString(ec.GetBuyThroughCost()) + UIMarkup.endMarkup;
							            }
							            else
							            {
							                popupWinController.doButtonLabel.text = NumericFormatter.ToDelimitedString(ec.GetBuyThroughCost());
							            }
							
							            popupWinController.doButtonLabel.text += UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
							        }
							    }
							    else
							    {
							        popupWinController.bodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_one_upgrade_body_finished");
							        popupWinController.doButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
							    }
							}, 
                            delegate()
							{
							    if (ec.CanBuyThrough())
							    {
							        ec.DoBuyThrough();
							    }
							    else
							    {
							        WinMgr.GetInstance().NotEnoughCrowns();
							    }
							},
                            buyThroughText, null);
                    }
                    else if (SpellMgr.instance.GetSpellLevel(m_type) < SpellConfig.Get(m_type).GetMaxLevel())
                    {
                        // Below the spell's maximum level, the spell is either researched or a buy
                        // popup opens for the shortfall with StartSpellResearch as the
                        // continuation. At the maximum level nothing happens.
                        TagEnum costType = SpellMgr.instance.GetUpgradeCostKey(m_type);
                        int fullCost = SpellMgr.instance.GetUpgradeCostAmount(m_type);
                        int balance = client.pm.GetTotalStat(costType);
                        if (balance < fullCost)
                        {
                            int researchCost = (fullCost - balance);
                            WinMgr.GetInstance().ShowResourceBuyPopup(researchCost, costType, "spells", "research_" + Tag.GetStringFromTag(m_type), SpellMgr.instance.GetSpellLevel(m_type) + 1, StartSpellResearch);
                        }
                        else
                        {
                            StartSpellResearch();
                        }
                    }
                }
                break;
            case TagEnum.wonder:
                // When ec cannot contribute, the same three-way popup choice as for buildings is
                // made. Unlike buildings, a wonder is not checked for maximum upgrades or running
                // research first.
                if (!ec.CanContribute())
                {
                    TagEnum costType = ec.GetContributionType();
                    int missingResource = ec.GetContributionAmount() - ec.pm.GetTotalStat(costType);
                    int availableWorkers = Main.GetInstance().citizenManager.GetNumCitizensAvailable();
                    int numWorkersConsumed = ec.NumCitizensConsumed();
                    // if we don't have enough resources or workers, we need to show the resource and worker buy popup

                    if (missingResource > 0 && availableWorkers < numWorkersConsumed)
                    {
                        WinMgr.GetInstance().ShowResourceBuyAndWorkerFinishPopup(numWorkersConsumed, missingResource, costType, "wonder", ec.name, 1, () => UpdateUI());
                    }
                    else if (missingResource > 0)
                    {
                        WinMgr.GetInstance().ShowResourceBuyPopup(missingResource, costType, "wonder", ec.name, 1, StartWonderWork);
                    }
                    else
                    {
                        Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", ec.name, ec.GetLevel());

                        WinMgr.GetInstance().ShowWorkerFinishPopup(availableWorkers, numWorkersConsumed);
                    }
                }
                else
                {
                    StartWonderWork();
                }
                break;
            case TagEnum.expansion:
                // A blocked expansion only posts a message and returns.
                if (ec.IsBlocked())
                {
                    GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_expansion_blocked"));
                    return;
                }

                if (ec.CanClear())
                {
                    StartExpansion();
                }
                else
                {
                    // check for agelimit
                    int purchasedExpandsAmt = ec.pm.GetTotalStat(TagEnum.EXPANSIONS_PURCHASED);
                    // Only expansions already purchased are counted against the age limit here.
                    int age = ec.pm.GetAge();
                    int missingResource = ((ec.GetRampingCostAmount() - ec.pm.GetTotalStat(ec.GetRampingCostType())));
                    int availableWorkers = Main.GetInstance().citizenManager.GetNumCitizensAvailable();
                    int numWorkersConsumed = ec.NumCitizensConsumed();

                    // At the limit: an error-coloured message either says no more expansion is
                    // possible at the last age, or names the next age and the current town hall.
                    if (purchasedExpandsAmt >= ec.GetAgeLimit(age))
                    {
                        if (age == GlobalVars.NUM_AGES)
                        {
                            GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_cant_expand") + UIMarkup.endMarkup);
                        }
                        else
                        {
                            GlobalMessage.Add(UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_expand_age"), Age.GetAgeName(age + 1), Util.GetCurrentWorldTownHall().GetDisplayName()) + UIMarkup.endMarkup);
                        }
                    }
                    else if (missingResource > 0 && availableWorkers < numWorkersConsumed)
                    {
                        // The combined popup for an expansion passes an empty category and no
                        // continuation, so nothing starts or refreshes afterwards.
                        WinMgr.GetInstance().ShowResourceBuyAndWorkerFinishPopup(numWorkersConsumed, missingResource, ec.GetRampingCostType(), string.Empty, ec.name, ec.GetLevel(), null);
                    }
                    else if (missingResource > 0)
                    {
                        WinMgr.GetInstance().ShowResourceBuyPopup(missingResource, ec.GetRampingCostType(), "expansion_item", ec.name, 1, StartExpansion);
                    }
                    else
                    {
                        Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", ec.name, ec.GetLevel());

                        WinMgr.GetInstance().ShowWorkerFinishPopup(availableWorkers, numWorkersConsumed);
                    }
                }
                break;
            case TagEnum.wonder_replace:
                {
                    // The age comes from the new wonder in m_type, the same way UpdateUI computes
                    // it.
                    int age = Util.GetAgeRequirement(m_type, 0, true);
                    TagEnum costType = GlobalVars.WONDER_REPLACE_COST_TYPE;
                    int fullCost = GlobalVars.GetWonderReplaceCostAmount(age);
                    int missingResource = (fullCost - ec.pm.GetTotalStat(costType));
                    int workersNeeded = GlobalVars.GetWonderReplaceCitizens(age);
                    int availableWorkers = Main.GetInstance().citizenManager.GetNumCitizensAvailable();
                    // if we don't have enough resources or workers, we need to show the resource and worker buy popup
                    if (GlobalVars.WONDER_REPLACE_COST_TYPE == TagEnum.GEMS)
                    {
                        // A gem-priced replace needs only a gem balance of at least the full cost.
                        // Otherwise the not-enough-crowns prompt is shown and the handler returns.
                        int missingGems = fullCost;
                        if (ec.pm.GetTotalStat(TagEnum.GEMS) < missingGems)
                        {
                            WinMgr.GetInstance().NotEnoughCrowns();
                            return;
                        }
                    }
                    else
                    {
                        // For a resource-priced replace, a shortfall opens the combined or the buy
                        // popup with StartWonderReplace as the continuation and returns
                        // immediately.
                        if (missingResource > 0 && availableWorkers < workersNeeded)
                        {
                            WinMgr.GetInstance().ShowResourceBuyAndWorkerFinishPopup(workersNeeded, missingResource, costType, "wonder_replace", ec.name, 1, StartWonderReplace);
                            return;
                        }
                        if (missingResource > 0)
                        {
                            WinMgr.GetInstance().ShowResourceBuyPopup(missingResource, costType, "wonder_replace", ec.name, 1, StartWonderReplace);
                            return;
                        }
                    }

                    // now check worker preview
                    if (availableWorkers < workersNeeded)
                    {
                        // Too few available workers opens the worker finish popup and does not
                        // start the replace.
                        Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", ec.name, ec.GetLevel());
                        WinMgr.GetInstance().ShowWorkerFinishPopup(availableWorkers, workersNeeded);
                    }
                    else if (costType == TagEnum.GEMS)
                    {
                        // A gem-priced replace asks for confirmation, showing the gem cost, and
                        // starts only on yes. A resource-priced one starts immediately.
                        string constructingString = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_replace_confirm_title"), ec.GetDisplayName());
                        string bodyString = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_replace_confirm_body"), ec.GetDisplayName(), Util.GetDisplayName(m_type), NumericFormatter.ToDelimitedString(fullCost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
                        WinMgr.GetInstance().ShowYesNoPopup(constructingString, bodyString, false, 0, StartWonderReplace);
                    }
                    else
                    {
                        StartWonderReplace();
                    }
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Handler of the instant button, dispatching on m_upgradeType. Each case prices the resource
    /// shortfall plus the remaining time in gems and, for most kinds, checks storage first. It then
    /// opens a yes/no popup whose yes action is a StartInstant... method, which recomputes the
    /// price when confirmed and charges it.
    /// </summary>
    private void OnInstantButtonClick(GameObject go)
    {
        switch (m_upgradeType)
        {
            case TagEnum.building:
                // Groups as CanUpgradeSelection() or (single building that is not at maximum and
                // not researching).
                if (ec.CanUpgradeSelection() || !m_expandSelection && !ec.AtMaxUpgrades() && !ec.IsResearching())
                {
                    TagEnum type = ec.GetUpgradeType();

                    int missingResource;
                    if (m_expandSelection)
                    {
                        // A selection multiplies the single cost by the selection size, the same
                        // formula StartInstantBuildingUpgrade charges. UpdateUI's displayed price
                        // uses the combined selection amount instead.
                        missingResource = ((ec.GetUpgradeAmount() * m_selection.Count) - Main.GetInstance().pm.GetTotalStat(type));
                    }
                    else
                    {
                        missingResource = (ec.GetUpgradeAmount() - Main.GetInstance().pm.GetTotalStat(type));
                    }

                    // Checked before the popup, so a purchase whose full cost would not fit in
                    // storage never offers instant completion.
                    if (!StorageCheck(missingResource, type))
                        return;

                    int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                    int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(ec.GetJobTimeTotal(), ec.FreeUnderFive());
                    int cost = missingResourceInGems + missingTimeInGems;

                    string popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_title");
                    string popupMessage = string.Empty;
                    // A price below 1 shows the free text instead of a gem amount.
                    if (cost < 1)
                    {
                        popupMessage = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body_free");
                    }
                    else
                    {
                        popupMessage = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body"), NumericFormatter.ToDelimitedString(cost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
                    }
                    WinMgr.GetInstance().ShowYesNoPopup(popupTitle, popupMessage, false, 0, StartInstantBuildingUpgrade);
                }
                else if (ec.AtMaxUpgrades())
                {
                    GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_advance_age"));
                }
                else if (ec.IsResearching())
                {
                    GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_finish_researching"), ec.GetDisplayName()));
                }

                break;
            case TagEnum.troop:
                // Troops use the same unlocked-or-below-maximum test as the normal path. The popup
                // always shows a gem price, with no free text.
                if (!TroopConfig.UnitAtMaxLevel(m_type) || !Main.GetInstance().pm.IsTroopUnlocked(m_type))
                {
                    TagEnum type = TroopConfig.GetResearchCostType(m_type);
                    int missingResource = TroopConfig.GetResearchCostAmount(m_type) - Main.GetInstance().pm.GetTotalStat(type);
                    int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                    int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(TroopConfig.GetResearchTime(m_type));
                    int cost = missingResourceInGems + missingTimeInGems;

                    if (!StorageCheck(missingResource, type))
                        return;

                    string popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_title");
                    string popupMessage = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body"), NumericFormatter.ToDelimitedString(cost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
                    WinMgr.GetInstance().ShowYesNoPopup(popupTitle, popupMessage, false, 0, StartInstantTroopUpgrade);
                }
                break;
            case TagEnum.spell:
                {
                    int currentLevel = SpellMgr.instance.GetSpellLevel(m_type);
                    // The spell level cap is checked before pricing, the same way as the normal
                    // path.
                    if (currentLevel >= ec.pm.GetSpellLevelAllowed(m_type))
                    {
                        int reqLevel = Util.GetTempleRequirement(m_type);
                        GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), reqLevel, Util.GetDisplayName(TagEnum.spell_factory)));
                    }
                    else
                    {
                        TagEnum costType = SpellMgr.instance.GetUpgradeCostKey(m_type);
                        int missingResource = SpellMgr.instance.GetUpgradeCostAmount(m_type) - Main.GetInstance().pm.GetTotalStat(costType);
                        int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                        int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(SpellMgr.instance.GetUpgradeTime(m_type));
                        int cost = missingResourceInGems + missingTimeInGems;

                        if (!StorageCheck(missingResource, costType))
                            return;

                        string popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_title");
                        string popupMessage = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body"), NumericFormatter.ToDelimitedString(cost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
                        WinMgr.GetInstance().ShowYesNoPopup(popupTitle, popupMessage, false, 0, StartInstantSpellUpgrade);
                    }
                }
                break;
            case TagEnum.wonder:
                {
                    // Wonders are priced without a CanContribute check.
                    TagEnum costType = ec.GetContributionType();
                    int missingResource = ec.GetContributionAmount() - ec.pm.GetTotalStat(costType);
                    int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                    int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(ec.GetJobTimeTotal());
                    int cost = missingResourceInGems + missingTimeInGems;

                    if (!StorageCheck(missingResource, costType))
                        return;

                    string popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_title");
                    string popupMessage = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body"), NumericFormatter.ToDelimitedString(cost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
                    WinMgr.GetInstance().ShowYesNoPopup(popupTitle, popupMessage, false, 0, StartInstantWonderUpgrade);
                }
                break;
            case TagEnum.expansion:
                // A blocked expansion only posts a message. Otherwise the price uses
                // GetJobTimeTotal(1) with the FreeUnderFive flag, as StartInstantExpansionClear
                // does.
                if (ec.IsBlocked())
                {
                    GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_expansion_blocked"));
                }
                else
                {
                    TagEnum rampingCostType = ec.GetRampingCostType();
                    int missingResource = ec.GetRampingCostAmount() - ec.pm.GetTotalStat(rampingCostType);
                    int missingResourceInGems = BuyoutCalculator.ConvertResourcesToGems(missingResource);
                    int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(ec.GetJobTimeTotal(1), ec.FreeUnderFive());
                    int cost = missingResourceInGems + missingTimeInGems;

                    if (!StorageCheck(missingResource, rampingCostType))
                        return;

                    string popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_title");
                    string popupMessage = string.Empty;
                    if (cost < 1)
                    {
                        popupMessage = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body_free");
                    }
                    else
                    {
                        popupMessage = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body"), NumericFormatter.ToDelimitedString(cost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
                    }
                    WinMgr.GetInstance().ShowYesNoPopup(popupTitle, popupMessage, false, 0, StartInstantExpansionClear);
                }
                break;
            case TagEnum.wonder_replace:
                {
                    // The age is taken from m_type, the same way StartInstantWonderReplace
                    // computes it, so the popup price matches the charge.
                    int age = Util.GetAgeRequirement(m_type, 0, true);
                    // The cost type is fixed by GlobalVars rather than by the wonder.
                    TagEnum costType = GlobalVars.WONDER_REPLACE_COST_TYPE;
                    int fullCost = GlobalVars.GetWonderReplaceCostAmount(age);
                    int missingResource = (fullCost - ec.pm.GetTotalStat(costType));
                    double constructTime = GlobalVars.GetWonderReplaceTime(age);
                    int missingResourceInGems = (costType == TagEnum.GEMS) ? fullCost : BuyoutCalculator.ConvertResourcesToGems(missingResource);
                    int missingTimeInGems = BuyoutCalculator.ConvertTimeToGems(constructTime);
                    int cost = missingResourceInGems + missingTimeInGems;
                    // A gem-priced replace checks the gem balance against the full cost plus the
                    // time part and skips the storage check. A resource-priced one goes through
                    // the storage check instead.
                    if (costType == TagEnum.GEMS)
                    {
                        if (ec.pm.GetTotalStat(TagEnum.GEMS) < cost)
                        {
                            WinMgr.GetInstance().NotEnoughCrowns();
                            return;
                        }
                    }
                    else if (!StorageCheck(missingResource, costType))
                        return;

                    string popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_title");
                    string popupMessage = string.Empty;
                    if (cost < 1)
                    {
                        popupMessage = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body_free");
                    }
                    else
                    {
                        popupMessage = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body"), NumericFormatter.ToDelimitedString(cost), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
                    }
                    // Yes runs StartInstantWonderReplace, which recomputes and charges the same
                    // price.
                    WinMgr.GetInstance().ShowYesNoPopup(popupTitle, popupMessage, false, 0, StartInstantWonderReplace);
                }
                break;
            default:
                break;
        }
    }
}
