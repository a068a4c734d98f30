/*
 * Fills one modal info window with details for a troop, a building entity, a blessing, a spell, an
 * army marker, a tech or a recipe. Init must run once first: it reparents and hides the template
 * bars and troop slot that later get cloned, and it wires the close button to CloseDetailsWin.
 * Each Set* entry point calls ResetInfoWindow and fills the title, description and icon. Some then
 * fill a troop strip through ResetTroopBar and BuildTroopBar, and most collect InfoBarData entries
 * that ResetInfoBars and BuildInfoBars turn into a stat panel. Shared state is the more-info key
 * read through GetMoreInfoKey and a one-shot close override that makes closing reopen another info
 * window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unity component whose public fields are scene or prefab references; every Set* method reuses the
/// same widgets, so content from the previous call stays visible unless ResetInfoWindow or a later
/// step overwrites it.
/// </summary>
public class InfoWinController : MonoBehaviour {

    public const int TYPE_TROOP = 1;
    public const int TYPE_OBJECT = 2;
    public const int TYPE_RECIPE = 3;
    public const int TYPE_SPELL = 4;
    public const int TYPE_MARKER = 5;

    //Info Window Sprite Labels
    public UILabel titleLabel;
    /// <summary>
    /// Large unit picture, shown only for troops by SetTroopNode. The other content kinds draw
    /// their picture with iconSprite.
    /// </summary>
    public UISprite unitSprite;
    /// <summary>
    /// Icon for entities, blessings, spells, markers, techs and recipes; UsesTK switches it between
    /// a 2D Toolkit sprite and an NGUI atlas sprite, and ResetInfoWindow puts it back to NGUI.
    /// </summary>
    public tkUISprite iconSprite;
    public GameObject closeButton;
    public UILabel descriptionLabel;
    /// <summary>
    /// Decoration shown only by SetTech and hidden again by ResetInfoWindow.
    /// </summary>
    public GameObject techBook;

    //tabbed troop bar elements
    public GameObject troopsWin;
    public UIScrollView troopScroll;
    public UIGrid troopsGrid;
    public UILabel troopTitle;

    /// <summary>
    /// Template cloned by BuildTroopBar; it needs children named FrontSprite and AmountLabel and an
    /// InfoWinTroopController on its root.
    /// </summary>
    public GameObject troopSlot;

    //Buildings_Stats_Elements
    public GameObject unitStatTopPanel;
    public GameObject tacticStatTopPanel;
    public GameObject statTopPanel;
    public GameObject techTopPanel;
    /// <summary>
    /// Grids that receive cloned bars: solo grid with statTopPanel, duo grid with unitStatTopPanel,
    /// tactic grid with tacticStatTopPanel, tech grid with techTopPanel.
    /// </summary>
    public UIGrid soloInfoBarGrid;
    public UIGrid tacticInfoBarGrid;
    public UIGrid duoInfoBarGrid;
    public UIGrid techInfoBarGrid;
    /// <summary>
    /// Bar templates cloned per InfoBarData entry; each must carry an InfoBarController. Init
    /// parents them under this window and hides them.
    /// </summary>
    public GameObject soloInfoBar;
    public GameObject duoInfoBar;
    public GameObject techInfoBar;
    public UILabel strengthTitle;
    public UILabel strengthDesc;
    public UILabel weaknessTitle;
    public UILabel weaknessDesc;
    public UILabel favoriteTitle;
    public UILabel favoriteDesc;
    public UILabel tacticStrengthTitle;
    public UILabel tacticStrengthDesc;
    public UILabel tacticWeaknessTitle;
    public UILabel tacticWeaknessDesc;

    public UILabel uniqueLabel;
    /// <summary>
    /// Shown only by SetMercTroopAmount with a positive amount and hidden by ResetInfoWindow.
    /// </summary>
    public UILabel mercCountLabel;
    public UILabel hintLabel;
  
    /// <summary>
    /// Entity whose GetTech lookups feed BuildTechInfoBars; no method in this class assigns it.
    /// </summary>
    private EntityController ec;
    /// <summary>
    /// Key returned by GetMoreInfoKey; empty after ResetInfoWindow, set by SetTroopNode and, for
    /// wonders, by SetGameObject.
    /// </summary>
    private string m_moreInfoTag;

    /// <summary>
    /// More-info control; shown only when m_moreInfoTag has been given a value by the same Set*
    /// call.
    /// </summary>
    public GameObject moreInfoWin;
    public GameObject detailsWin;

    /// <summary>
    /// One-time setup; must run before any Set* or Build* call because those clone the templates
    /// and use the grids prepared here.
    /// </summary>
    public void Init()
    {
        // Moves the templates under this window so they are no longer children of the grids; the
        // DestroyChildren calls below would otherwise delete them.
        Util.Parent(soloInfoBar, this.gameObject);
        Util.Parent(duoInfoBar, this.gameObject);
        Util.Parent(troopSlot, this.gameObject);
        Util.Parent(techInfoBar, this.gameObject);

        // Templates stay hidden; only their clones are meant to be visible.
        soloInfoBar.SetActive(false);
        duoInfoBar.SetActive(false);
        troopSlot.SetActive(false);
        techInfoBar.SetActive(false);

        hintLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_window_hint");
        // Registers this window as modal and makes the close button call CloseDetailsWin, so every
        // close passes through the override logic.
        WinMgr.ModalInitHelper(this.gameObject, closeButton, CloseDetailsWin);

        // Starts with no close override, so the first close just hides the details window.
        m_overrideTag = TagEnum.NULL;
        m_overrideEC = null;

        // Clears bars left in the prefab; repositionNow asks each grid to lay out its children
        // again.
        Util.DestroyChildren(soloInfoBarGrid.gameObject);
        Util.DestroyChildren(duoInfoBarGrid.gameObject);

        duoInfoBarGrid.repositionNow = true;
        soloInfoBarGrid.repositionNow = true;
    }

    /// <summary>
    /// Keeps WinMgr's list of open windows in step with this object's active state; OnDisable
    /// removes the same entry.
    /// </summary>
    private void OnEnable()
    {
        WinMgr.GetInstance().AddOpenedWindow(this.gameObject);
    }

    private void OnDisable()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
    }

    /// <summary>
    /// Close handler: hides the details window, then reopens whatever SetInfoWinCloseOverride asked
    /// for.
    /// </summary>
    private void CloseDetailsWin()
    {
        detailsWin.SetActive(false);

        // The two checks are independent; if both a marker tag and an entity were set, both
        // ShowArmyMarkerInfoWin and ShowInfoWin run, the marker one first.
        if (m_overrideTag != TagEnum.NULL)
        {
            WinMgr.GetInstance().ShowArmyMarkerInfoWin(m_overrideTag);
        }

        if (m_overrideEC != null)
        {
            WinMgr.GetInstance().ShowInfoWin(m_overrideEC);
        }

        // Cleared after reopening so the override acts once; a later plain close does nothing
        // extra unless SetInfoWinCloseOverride is called again.
        m_overrideTag = TagEnum.NULL;
        m_overrideEC = null;
    }

    /// <summary>
    /// Zero or negative amounts change nothing, so the label keeps whatever state ResetInfoWindow
    /// gave it (hidden). For example an amount of 12 shows the localized prefix followed by "12".
    /// </summary>
    public void SetMercTroopAmount(int amount)
    {
        if (amount > 0)
        {
            mercCountLabel.gameObject.SetActive(true);
            mercCountLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_mercenarie_army_size") + amount.ToString();
        }
    }

    /// <summary>
    /// Called first by every Set* method; it hides optional widgets and clears the more-info key
    /// but does not touch the title, description or bar grids, which the caller overwrites.
    /// </summary>
    public void ResetInfoWindow() //Reset all info window elements to their default state.
    {
        m_moreInfoTag = string.Empty;
        troopsWin.SetActive(false);
        mercCountLabel.gameObject.SetActive(false);
        iconSprite.gameObject.SetActive(false);
        unitSprite.gameObject.SetActive(false);
        this.techBook.SetActive(false);
        iconSprite.UsesTK = false;
        moreInfoWin.SetActive(false);
        techTopPanel.SetActive(false);
        tacticStatTopPanel.SetActive(false);
        unitStatTopPanel.SetActive(false);
        statTopPanel.SetActive(false);
        
    }

    /// <summary>
    /// Hides all four stat panels; BuildInfoBars then shows only the one it fills.
    /// </summary>
    public void ResetInfoBars()
    {
        techTopPanel.SetActive(false);
        tacticStatTopPanel.SetActive(false);
        unitStatTopPanel.SetActive(false);
        statTopPanel.SetActive(false);
    }

    /// <summary>
    /// Shows targetPanel, replaces the grid's content with one clone of targetBar per entry in list
    /// order, and scrolls the panel's StatPanel back to its start. An empty list still shows the
    /// panel, with an empty grid.
    /// </summary>
    public void BuildInfoBars(GameObject targetPanel, UIGrid targetGrid, GameObject targetBar, List<InfoBarData> infoBarDataList)
    {
        targetPanel.SetActive(true);

        // Removes bars from a previous call so entries do not pile up between content types.
        Util.DestroyChildren(targetGrid.gameObject);
        targetGrid.repositionNow = true;

        foreach (InfoBarData entry in infoBarDataList)
        {
            // AddChild parents the clone to the grid; the clone's InfoBarController receives the
            // entry through SetData.
            InfoBarController infoBarController = NGUITools.AddChild(targetGrid.gameObject, targetBar.gameObject).GetComponent<InfoBarController>();

            infoBarController.SetData(entry);
            targetGrid.repositionNow = true;
        }

        targetGrid.repositionNow = true;
        // Find returns null if targetPanel has no child named StatPanel, and the chained
        // GetComponent then throws.
        targetPanel.transform.Find("StatPanel").GetComponent<UIScrollView>().ResetPosition();
    }

    /// <summary>
    /// Same as BuildInfoBars but appends to the bars already in the grid, so calling it twice with
    /// two lists shows both lists in order.
    /// </summary>
    public void BuildInfoBarsWithoutDestroyingChildren(GameObject targetPanel, UIGrid targetGrid, GameObject targetBar, List<InfoBarData> infoBarDataList)
    {
        targetPanel.SetActive(true);

        targetGrid.repositionNow = true;

        foreach (InfoBarData entry in infoBarDataList)
        {
            InfoBarController infoBarController = NGUITools.AddChild(targetGrid.gameObject, targetBar.gameObject).GetComponent<InfoBarController>();
            infoBarController.SetData(entry);
            targetGrid.repositionNow = true;
        }

        targetGrid.repositionNow = true;
        targetPanel.transform.Find("StatPanel").GetComponent<UIScrollView>().ResetPosition();
    }

    /// <summary>
    /// Shows the troop strip and empties its grid; call it before the BuildTroopBar calls for one
    /// content kind, not between them.
    /// </summary>
    public void ResetTroopBar()
    {
        troopsWin.SetActive(true);
        Util.DestroyChildren(troopsGrid.gameObject, true);
    }
    
    /// <summary>
    /// Adds one slot to the troop strip: spriteName selects the FrontSprite image and amount is
    /// shown as text, so callers pass an empty string to hide a count. Returns the slot's
    /// InfoWinTroopController so the caller can bind troop, spell or model data to it.
    /// </summary>
    public InfoWinTroopController BuildTroopBar(string spriteName, string amount)
    {
        GameObject newTroopSlot = NGUITools.AddChild(troopsGrid.gameObject, troopSlot);
        newTroopSlot.SetActive(true);
        NGUITools.SetActive(newTroopSlot, true);

        // The sprite name is resolved through the XML id lookup, so the same strings used as
        // dictionary keys by the callers must exist as sprite ids.
        newTroopSlot.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(spriteName);

        WinMgr.MakePixelPerfectTimesPercent(newTroopSlot.transform.Find("FrontSprite").GetComponent<UISprite>(), 1.0f);
        newTroopSlot.transform.Find("AmountLabel").GetComponent<UILabel>().text = amount;
        // Repositions immediately rather than setting repositionNow, so the scroll reset below
        // works on the updated layout.
        troopsGrid.Reposition();
        this.troopScroll.ResetPosition();
        return newTroopSlot.GetComponent<InfoWinTroopController>();
    }

    // Troop Window Functions

    public void SetTroopNode(TroopConfig node, int levelOverride = 0, TagEnum nationOverride = TagEnum.NULL)
    {
        // Shows one troop type. levelOverride is used only when above 0 and nationOverride only
        // when not NULL; otherwise the player's own troop level and nation from pm are used.
        this.ResetInfoWindow();

        TagEnum type = node.entityId;
        int troopLevel = levelOverride > 0 ? levelOverride : Main.GetInstance().pm.GetTroopLevel(type);
        TagEnum troopNation = nationOverride != TagEnum.NULL ? nationOverride : Main.GetInstance().pm.GetNation();

        this.titleLabel.text = TroopConfig.GetDisplayName(type, troopNation, troopLevel);
        this.descriptionLabel.text = TroopConfig.GetDescription(type, troopNation, troopLevel);

        this.strengthTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_strength_title");
        this.weaknessTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_weakness_title");
        this.favoriteTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_favorite_title");
        this.strengthDesc.text = TroopConfig.GetDamageBonusDesc(type, troopNation, troopLevel);
        this.weaknessDesc.text = TroopConfig.GetWeaknessDesc(type, troopNation, troopLevel);
        this.favoriteDesc.text = TroopConfig.GetPreferredTargetDesc(type, troopNation, troopLevel);

        // Troops use unitSprite at 1.5 times pixel-perfect size; the sprite name combines type,
        // level and nation.
        this.unitSprite.gameObject.SetActive(true);
        string unitSpriteName = Util.GetUnitSpriteName(type, troopLevel, Tag.GetStringFromTag(troopNation));
        this.unitSprite.SetUISpriteNameUsingXmlId(unitSpriteName);
        WinMgr.MakePixelPerfectTimesPercent(this.unitSprite, 1.5f);

        // The more-info key starts as the tag string of the troop type. Mercenaries, generals and
        // bonus troops keep that bare key; other troops get "_" plus the level, and a nation
        // suffix only when the nation is neither DEFAULT nor NULL and TroopConfig.HasNation
        // confirms a variant. For example a level 3 troop with a nation variant gives
        // type_3_nation, without one type_3.
        string moreInfoKey = Tag.GetStringFromTag(type);

        if (TroopConfig.GetType(type) != TagEnum.mercenary
            && TroopConfig.GetType(type) != TagEnum.general
            && TroopConfig.GetType(type) != TagEnum.bonus_troop)
        {
            moreInfoKey += "_" + troopLevel;
            if (troopNation != TagEnum.DEFAULT && troopNation != TagEnum.NULL && TroopConfig.HasNation(type, troopNation, troopLevel))
            {
                moreInfoKey += "_" + Tag.GetStringFromTag(troopNation);
            }
        }

        // BuildTroopNodeInfoBars receives the raw overrides and resolves level and nation again by
        // the same rules as above.
        BuildTroopNodeAttackStatInfoBars(type, troopLevel, troopNation);
        BuildTroopNodeInfoBars(node, levelOverride, nationOverride);

        // The key is stored only after the bars are built; moreInfoWin is then always shown for
        // troops.
        m_moreInfoTag = moreInfoKey;
        moreInfoWin.SetActive(true);
    }

    /// <summary>
    /// Collects label and value text pairs for the troop at troopLevel: preferred target, bonus
    /// target, troop space and training time, each added only when its condition holds.
    /// </summary>
    private void BuildTroopNodeAttackStatInfoBars(TagEnum type, int troopLevel, TagEnum troopNation)
    {
        TroopLevelConfig levelConfig = TroopConfig.GetLevelConfig(type, troopLevel);

        int maxLevel = TroopConfig.Get(type).maxLevel;
        TroopLevelConfig levelConfigMax = TroopConfig.GetLevelConfig(type, maxLevel);

        List<KeyValuePair<String, String>> troopInfoTextKeys = new List<KeyValuePair<String, String>>();

        //Preferred Target
        TagEnum preferredTarget = levelConfig.preferredTarget;
        string anyTargetText = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_any_target");
        string pref;

        // A NULL preferred target is shown as the localized any-target text instead of a tag
        // description.
        pref = preferredTarget == TagEnum.NULL ? anyTargetText : Tag.GetTagDescription(preferredTarget);
        KeyValuePair<string, string> prefEntry = new KeyValuePair<string, string>(Main.GetInstance().miscMessagesMgr.GetWithLoc("info_favorite_target"), pref);
        troopInfoTextKeys.Add(prefEntry);

        //Dps To Special cases
        if (levelConfig.damageBonusTarget != TagEnum.NULL)
        {
            TagEnum damageAgainst = levelConfig.damageBonusTarget;
            string damageAgainstString = Tag.GetTagDescription(damageAgainst);
            float damageBonusModifier = levelConfig.damageBonusModifier;
            // A bonus modifier below 1 is worded as bad against the target, 1 or more as good
            // against it; for example 0.5 picks info_bad_against and 2.0 picks info_good_against.
            string bonusKey = damageBonusModifier < 1 ? Main.GetInstance().miscMessagesMgr.GetWithLoc("info_bad_against") : Main.GetInstance().miscMessagesMgr.GetWithLoc("info_good_against");
            KeyValuePair<string, string> spEntry = new KeyValuePair<string, string>(bonusKey, damageAgainstString);
            troopInfoTextKeys.Add(spEntry);
        }

        //Housing

        string popString = string.Empty;
        string popValueString = string.Empty;

        // Troop space is listed only for a positive queue cost, and the value shown is that queue
        // cost.
        int queueCost = TroopConfig.GetQueueCost(type, troopNation, troopLevel);
        if (queueCost > 0)
        {
            popString = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_troop_space");
            popValueString = levelConfig.popValue.ToString();
            popValueString = queueCost.ToString();
            KeyValuePair<string, string> thEntry = new KeyValuePair<string, string>(popString, popValueString);
            troopInfoTextKeys.Add(thEntry);
        }

        //Training Time
        if (levelConfig.buildTime > 0)
        {
            // Training time appears only when buildTime is positive and is formatted by
            // UIMarkup.GetTimeString.
            KeyValuePair<string, string> ttEntry = new KeyValuePair<string, string>(Main.GetInstance().miscMessagesMgr.GetWithLoc("info_training_time"), UIMarkup.GetTimeString(levelConfig.buildTime));
            troopInfoTextKeys.Add(ttEntry);
        }
    }

    /// <summary>
    /// Builds the duo-style stat bars for SetTroopNode: hitpoints, damage per attack interval, an
    /// optional bonus-target rate, training cost and housing, in that order. Each bar compares the
    /// current level with the maximum level.
    /// </summary>
    private void BuildTroopNodeInfoBars(TroopConfig node, int levelOverride = 0, TagEnum nationOverride = TagEnum.NULL)
    {
        TagEnum type = node.entityId;  
        int troopLevel = levelOverride > 0 ? levelOverride : Main.GetInstance().pm.GetTroopLevel(type);
        TagEnum troopNation = nationOverride != TagEnum.NULL ? nationOverride : Main.GetInstance().pm.GetNation();

        TroopLevelConfig levelConfig = TroopConfig.GetLevelConfig(type, troopLevel);

        int maxLevel = TroopConfig.Get(type).maxLevel;
        TroopLevelConfig levelConfigMax = TroopConfig.GetLevelConfig(type, maxLevel);

        // Entries are appended in display order; BuildInfoBars keeps that order in the grid.
        List<InfoBarData> infoBarDataList = new List<InfoBarData>();

        //Hitpoints
        InfoBarData entry;

        entry = new InfoBarData();
        // Hitpoint bar compares health with bonuses at troopLevel against the max-level value;
        // both are truncated to int.
        entry.max = (int)TroopConfig.GetMaxLevelMaxHealthWithBonuses(type, troopNation);
        entry.current = (int)TroopConfig.GetMaxHealthWithBonuses(type, troopNation, troopLevel);
        entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_hitpoints");
        entry.title = string.Empty + NumericFormatter.ToDelimitedString(entry.current);
        entry.spriteId = "icon_action_hitpoints";
        infoBarDataList.Add(entry);

        //Attack Bar
        float dps = TroopConfig.GetDamageWithBonuses(type, troopNation, troopLevel);
        float attSpd = TroopConfig.GetAttackSpeed(type, troopNation, troopLevel);
        int dpsValue = 0;
        // The rate is damage divided by attack speed, and stays 0 when attack speed is 0 or below.
        // For example damage 30 with attack speed 1.5 gives 20.
        if (attSpd > 0)
        {
            dpsValue = (int)(dps / attSpd);
        }

        float dpsMax = TroopConfig.GetMaxLevelDamageWithBonuses(type, troopNation);
        // Only a modifier above 1 raises the maximum, so the bar's scale covers the bonus-target
        // rate shown in the next bar. For example a max damage of 40 and modifier 1.5 give 60;
        // with max attack speed 1.2 the max rate becomes 50.
        if (levelConfig.damageBonusTarget != TagEnum.NULL && levelConfig.damageBonusModifier > 1)
        {
            dpsMax *= (levelConfig.damageBonusModifier);
        }

        float attSpdMax = TroopConfig.GetMaxLevelAttackSpeed(type, troopNation);
        int dpsMaxValue = 0;

        if (attSpdMax > 0)
        {
            dpsMaxValue = (int)(dpsMax / attSpdMax);
        }

        entry = new InfoBarData();
        entry.current = dpsValue;
        entry.max = dpsMaxValue;

        // The supply wagon reuses the damage numbers but labels them as healing with the heal
        // icon.
        if (type == TagEnum.supplywagon)    // if we need to add more specialcases please make into a function
        {
            entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps_heal");
            entry.spriteId = "icon_action_heals";
        }
        else
        {
            entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps");
            entry.spriteId = "icon_action_dps";
        }

        entry.title = string.Empty + NumericFormatter.ToDelimitedString(entry.current);
        infoBarDataList.Add(entry);
        

        // TroopType Damage Bonus dps
        if (levelConfig.damageBonusTarget != TagEnum.NULL)
        {
            // Both current and max damage are scaled by the bonus modifier before dividing by
            // attack speed, whether the modifier is above or below 1. For example damage 30,
            // modifier 2 and attack speed 1.5 give a bonus rate of 40.
            float dps2 = TroopConfig.GetDamageWithBonuses(type, troopNation, troopLevel) * levelConfig.damageBonusModifier;
            float attSpd2 = TroopConfig.GetAttackSpeed(type, troopNation, troopLevel);
            int dpsValue2 = 0;
            if (attSpd2 > 0)
            {
                dpsValue2 = (int)(dps2 / attSpd2);
            }

            float dpsMax2 = TroopConfig.GetMaxLevelDamageWithBonuses(type, troopNation) * levelConfig.damageBonusModifier;
            float attSpdMax2 = TroopConfig.GetMaxLevelAttackSpeed(type, troopNation);
            int dpsMaxValue2 = 0;

            if (attSpdMax2 > 0)
            {
                dpsMaxValue2 = (int)(dpsMax2 / attSpdMax2);
            }

            // Ranged siege troops get no bonus-target bar, though the values are still computed.
            if (type != TagEnum.rangedsiege)
            {
                entry = new InfoBarData();
                entry.current = dpsValue2;
                entry.max = dpsMaxValue2;

                // The subtitle names resources, walls or defender infantry specifically; any other
                // bonus target uses the generic unit wording.
                if (levelConfig.damageBonusTarget == TagEnum.resource)
                {
                    entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps_resource");
                }
                else if (levelConfig.damageBonusTarget == TagEnum.wall)
                {
                    entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps_wall");
                }
                else if (levelConfig.damageBonusTarget == TagEnum.defender_infantry)
                {
                    entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps_infantry");
                }
                else
                {
                    entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_dps_unit");
                }

                entry.title = string.Empty + NumericFormatter.ToDelimitedString(entry.current);
                entry.spriteId = "icon_action_dps";
                infoBarDataList.Add(entry);
            }
        }


        // build cost
        int buildCost = levelConfig.buildCostAmount;

        // Training cost appears only for a positive cost and is scaled against the cost at max
        // level.
        if (buildCost > 0)
        {
            entry = new InfoBarData();
            entry.max = levelConfigMax.buildCostAmount;
            entry.current = buildCost;
            entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_training_cost");
            entry.title = NumericFormatter.ToDelimitedString(entry.current);
            entry.spriteId = "icon_action_food";
            infoBarDataList.Add(entry);
        }

        // Mercenaries and generals get no housing bar. Its max and current are 0, so it shows only
        // the title text.
        if (TroopConfig.GetType(type) != TagEnum.mercenary && TroopConfig.GetType(type) != TagEnum.general)
        {
            int curTroopLevel = Main.GetInstance().pm.GetTroopLevel(type);

            entry = new InfoBarData();
            entry.max = 0;
            entry.current = 0;
            entry.changedAmount = string.Empty;
            entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_housing_space");
            // The housing value comes from the player's own troop level read just above, not from
            // levelOverride.
            entry.title = TroopConfig.GetQueueCost(type, curTroopLevel).ToString();
            entry.spriteId = "icon_action_housing_space";
            infoBarDataList.Add(entry);
        }
        // Hides whichever stat panel a previous call showed before building into unitStatTopPanel
        // with the duo bar template.
        ResetInfoBars();


        BuildInfoBars(unitStatTopPanel, duoInfoBarGrid, duoInfoBar, infoBarDataList);
    }

    public void SetKvpIcon(string key, string value)
    {
        string kLower = key;
        kLower.ToLower();
    }

    // Entity Window Functions

    public void SetGameObject(EntityController ec)
    {
        // Shows a placed entity: name, description and icon, then a troop strip chosen by the
        // first matching building tag (barracks, castle, war academy, mercenary camp, alliance
        // gate or town hall), then the entity's own stat bars. Entities matching none of these
        // tags show no troop strip, because ResetInfoWindow hid it.
        this.ResetInfoWindow();

        string title = ec.GetDisplayName();
        this.titleLabel.text = title;
        this.descriptionLabel.text = ec.GetDescription();

        if (ec.GetTagComponent().HasTag(TagEnum.town_hall))
        {
            title += " (" + Age.GetAgeName(ec.GetAge()) + ")";
        }
        else if (ec.IsUpgradable())
        {
            title += " (" + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_level") + " " + ec.GetLevel() + ")";
        }

        

        // load the object icon
        iconSprite.gameObject.SetActive(true);
        // Icon data is looked up by the entity id's ToString; image is used without a null check,
        // so a missing UIImageConfig entry throws here.
        UIImageConfig image = UIImageConfig.Get(ec.entityId.ToString());
        // With a 2D Toolkit sprite name in UIImageConfig, the icon is drawn from that sprite.
        // Otherwise it uses the NGUI atlas sprite named by the entity tag.
        if (!string.IsNullOrEmpty(image.tkSpriteName))
        {
            iconSprite.UsesTK = true;
            SpriteConversionMgr.GetUISprite(image.tkSpriteName, iconSprite);
            // The 2D Toolkit path scales the sprite's vertices to 1.1 and moves it to z -100
            // instead of using the NGUI pixel-perfect scaling.
            iconSprite.ScaleVertsToTransform(1.1f);
            iconSprite.SetUIZPosition(-100f);
        }
        else
        {
            iconSprite.UsesTK = false;
            iconSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(ec.entityId));
            WinMgr.MakePixelPerfectTimesPercent(this.iconSprite, 1.5f);
        }

        // get troop data
        List<TroopData> troopDataList = new List<TroopData>();
        // Every component implementing ITroopDataListProvider contributes its list, in component
        // order.
        foreach (ITroopDataListProvider provider in ec.GetComponents(typeof(ITroopDataListProvider)))
        {
           troopDataList.AddRange(provider.GetTroopDataList());
        }

        if (ec.GetTagComponent().HasTag(TagEnum.barracks))
        {
            Dictionary<string, int> troopDictionary = new Dictionary<string, int>();
            Dictionary<string, TroopModel> troopModelDictionary = new Dictionary<string, TroopModel>();

            // GatherTroops runs before GetTroops so the counts read below are up to date.
            Main.GetInstance().troopMgr.GatherTroops();
            foreach (TroopModel troopModel in Main.GetInstance().troopMgr.GetTroops())
            {
                // Only troop models with a positive count are listed, and mercenaries and generals
                // are left out of the barracks strip.
                if (troopModel.numTroops > 0 && TroopConfig.GetType(troopModel.troopType) != TagEnum.mercenary && TroopConfig.GetType(troopModel.troopType) != TagEnum.general)
                {
                    string type = Tag.GetStringFromTag(troopModel.troopType);
                    // The type goes to a string and back to a tag only to look up the player's
                    // level; the sprite name then uses that level with no nation.
                    int troopLevel = Main.GetInstance().pm.GetTroopLevel(Tag.GetTagFromString(type));

                    string asset = Util.GetUnitSpriteName(troopModel.troopType, troopLevel, string.Empty);
                    int num = troopModel.numTroops;
                    if (type != null)
                    {
                        // Dictionary.Add throws if two troop models produce the same sprite name,
                        // unlike the indexer used for troopModelDictionary on the next line.
                        troopDictionary.Add(asset, num);
                    }
                    troopModelDictionary[asset] = troopModel;
                }
            }

            this.troopTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_window_deploy_troops");
            this.ResetTroopBar();
            foreach (KeyValuePair<string, int> entry in troopDictionary)
            {
                // Each slot is bound to its TroopModel with a NULL marker tag and this entity, in
                // dictionary enumeration order.
                BuildTroopBar(entry.Key, entry.Value.ToString()).InitTroopModel(troopModelDictionary[entry.Key], TagEnum.NULL, ec);
            }
        }
        else if (ec.GetTagComponent().HasTag(TagEnum.castle))
        {
            this.troopTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_window_deploy_general");
            this.ResetTroopBar();

            // The castle strip shows at most one slot, for the active general, with no count text;
            // a NULL active general leaves the strip empty.
            if (Main.GetInstance().troopMgr.GetActiveGeneral() != TagEnum.NULL)
            {
                BuildTroopBar(Util.GetNonLevelBasedUnitSpriteName(Main.GetInstance().troopMgr.GetActiveGeneral()), string.Empty).InitTroop(Main.GetInstance().troopMgr.GetActiveGeneral(), TagEnum.NULL, ec, Main.GetInstance().pm.GetTroopLevel(Main.GetInstance().troopMgr.GetActiveGeneral()));
            }
        }
        else if (ec.GetTagComponent().HasTag(TagEnum.war_academy))
        {
            this.troopTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_window_deploy_spells");
            Dictionary<string, int> spellDictionary = new Dictionary<string, int>();
            
            foreach (TagEnum key in SpellMgr.instance.SpellInventory.Keys)
            {
                string displayName = Tag.GetStringFromTag(key);
                // Spell counts come from SpellInventory values through Get with the shared count
                // coefficients passed by ref; the tag string doubles as sprite name and as the key
                // handed to InitSpell.
                spellDictionary[displayName] = SpellMgr.instance.SpellInventory[key].Get(ref SpellMgr.spellCountCoefficients);
            }
            this.ResetTroopBar();
            foreach (string key in spellDictionary.Keys)
            {
                BuildTroopBar(key, spellDictionary[key].ToString()).InitSpell(key, TagEnum.NULL, ec);
            }
        }
        else if (ec.GetTagComponent().HasTag(TagEnum.mercenary_camp))
        {
            this.troopTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_window_deploy_mercs");
            Dictionary<string, int> mercenaryDictionary = new Dictionary<string, int>();

            foreach (TagEnum resolveMercenaryKey in Main.GetInstance().troopMgr.GetActiveMercenaries().Keys)
            {
                string asset = Util.GetUnitSpriteName(resolveMercenaryKey, 1, string.Empty);
                // The shown amount is active count times mercenary cost at the upgrade level,
                // divided by GlobalVars.MercArmyBlockSize with integer division. For example 10
                // active, cost 5 and a block size of 25 show 2.
                mercenaryDictionary[asset] = Main.GetInstance().troopMgr.GetActiveMercenaries()[resolveMercenaryKey] * TroopConfig.GetMercenaryCost(resolveMercenaryKey, TroopConfig.GetUpgradeLevel(resolveMercenaryKey)) / GlobalVars.MercArmyBlockSize;
            }
            this.ResetTroopBar();
            foreach (string key in mercenaryDictionary.Keys)
            {
                // The sprite name key is turned back into a tag with Tag.GetTagFromString to bind
                // the slot to its troop and upgrade level.
                BuildTroopBar(key, mercenaryDictionary[key].ToString()).InitTroop(Tag.GetTagFromString(key), TagEnum.NULL, ec, TroopConfig.GetUpgradeLevel(Tag.GetTagFromString(key)));
            }
        }
        else if (ec.GetTagComponent().HasTag(TagEnum.alliance_gate) || ec.GetTagComponent().HasTag(TagEnum.town_hall))
        {
            // Alliance gates and town halls show a strip only when donated troops exist; otherwise
            // troopsWin stays hidden.
            if (Main.GetInstance().pm.HasDonatedTroops())
            {
                this.troopTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_window_deploy_donated");
                Dictionary<string, int> donatedTroopDictionary = new Dictionary<string, int>();
                Dictionary<string, TroopModel> donatedTroopModelDictionary = new Dictionary<string, TroopModel>();
                foreach (TroopModel troopModel in Main.GetInstance().pm.GetDonatedTroops())
                {
                    // Donated troops are grouped by sprite name, which combines type, level and
                    // lower-cased nation, so identical troops share one slot. For example three
                    // models with the same type, level and nation show one slot with 3.
                    string parsedSpriteName = Util.GetUnitSpriteName(troopModel.troopType, troopModel.level,troopModel.nation.ToString().ToLower());
                    if (donatedTroopDictionary.ContainsKey(parsedSpriteName))
                    {
                        donatedTroopDictionary[parsedSpriteName] += 1;
                    }
                    else
                    {
                        donatedTroopDictionary[parsedSpriteName] = 1;
                    }
                    // Only the last model seen for each sprite name is kept and bound to the slot.
                    donatedTroopModelDictionary[parsedSpriteName] = troopModel;
                }
                this.ResetTroopBar();
                foreach (string key in donatedTroopDictionary.Keys)
                {
                    int value = donatedTroopDictionary[key];
                    BuildTroopBar(key, value.ToString()).InitTroopModel(donatedTroopModelDictionary[key], TagEnum.NULL, ec);
                }
            }
        }

        // Stat bars always come from the entity itself and go into the solo grid of statTopPanel,
        // whatever troop strip was built above.
        ResetInfoBars();
        BuildInfoBars(statTopPanel, soloInfoBarGrid, soloInfoBar, ec.GetInfoBarDataList());


        // Only wonders get a more-info key, the entity id's tag string.
        if (ec.GetTagComponent().HasTag(TagEnum.wonder))
        {
            m_moreInfoTag = Tag.GetStringFromTag(ec.entityId);
            moreInfoWin.SetActive(true);
        }
    }

    // Blessing Window Functions
    public void SetBlessing(TagEnum blessing)
    {
        // Shows a blessing using its EntityConfig: display name, description helper text, an icon
        // named by the blessing tag, and bars from its boost config.
        this.ResetInfoWindow();

        EntityConfig blessingConfig = EntityConfig.Get(blessing);

        this.titleLabel.text = Util.GetDisplayName(blessing);
        this.descriptionLabel.text = blessingConfig.descriptionHelperConfig.GetDescription();


        this.iconSprite.gameObject.SetActive(true);
        this.iconSprite.SetUISpriteNameUsingXmlId(blessing.ToString());
        WinMgr.MakePixelPerfectTimesPercent(this.iconSprite, 1.5f);

        BoostHelperConfig domesticBoost = blessingConfig.boostHelperConfig;

        BuildBlessingInfoBars(domesticBoost);
    }

    /// <summary>
    /// Builds solo bars for a boost: one headline bar, then one "+N%" bar per effect. A null boost
    /// yields an empty list, but statTopPanel is still shown with no bars.
    /// </summary>
    public void BuildBlessingInfoBars(BoostHelperConfig boostNode)
    {
        List<InfoBarData> infoBarDataList = new List<InfoBarData>();

        if (boostNode != null)
        {

            InfoBarData entry;
            entry = new InfoBarData();
            // The configured duration is multiplied by 60 before formatting; for example 30
            // becomes 1800.
            double duration = boostNode.duration * 60d;
            int maxDefenseUses = boostNode.maxDefenseUses;
            int maxAttackUses = boostNode.maxAttackUses;
            entry.max = 1;
            entry.current = 0;
            
            // Only one headline bar is added, chosen by priority: a positive duration first, then
            // positive defense uses, otherwise attack uses even when that count is 0.
            if (duration > 0)
            {
                entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                entry.title = UIMarkup.GetTimeString(duration);
                entry.spriteId = "icon_action_duration";
            }
            else if (maxDefenseUses > 0)
            {
                entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_defense_uses");
                entry.title = maxDefenseUses.ToString();
                entry.spriteId = "icon_action_defense_uses";
            }
            else
            {
                entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_attack_uses");
                entry.title = maxAttackUses.ToString();
                entry.spriteId = "icon_action_defense_uses";
            }
            infoBarDataList.Add(entry);

            // Each effect amount is shown as an integer percentage with a plus sign; for example
            // 15 becomes "+15%".
            foreach (BoostEffectConfig boostConfig in boostNode.effects)
            {
                InfoBarData dnEntry;
                dnEntry = new InfoBarData();
                dnEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_boost_amount");
                int boostValue = boostConfig.amount;
                dnEntry.title = "+" + boostValue.ToString() + "%";
                dnEntry.max = 1;
                dnEntry.current = 0;
                dnEntry.spriteId = "icon_action_boost_amount";
                infoBarDataList.Add(dnEntry);
            }
        }

        ResetInfoBars();
        BuildInfoBars(statTopPanel, soloInfoBarGrid, soloInfoBar, infoBarDataList);
    }


    // Spell Window Functions

    public void SetSpell(TagEnum spellType, int spellLevel)
    {
        // Shows a spell: name from SpellMgr, strength and weakness texts from SpellConfig, an icon
        // named by the spell tag, description, and bars for spellLevel.
        this.ResetInfoWindow();

        this.titleLabel.text = SpellMgr.instance.GetDisplayName(spellType);

        this.tacticStrengthTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_strength_title");
        this.tacticWeaknessTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_weakness_title");
        this.tacticStrengthDesc.text = SpellConfig.Get(spellType).GetDamageBonusDesc();
        this.tacticWeaknessDesc.text = SpellConfig.Get(spellType).GetWeaknessDesc();

        this.iconSprite.gameObject.SetActive(true);
        this.iconSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(spellType));
        WinMgr.MakePixelPerfectTimesPercent(this.iconSprite, 1.5f);

        this.descriptionLabel.text = SpellConfig.Get(spellType).GetDescription();

        BuildSpellInfoBars(spellType, spellLevel);
    }

    /// <summary>
    /// Builds tactic bars for one spell level: build time and radius always, then entries per
    /// effect according to its type string.
    /// </summary>
    public void BuildSpellInfoBars(TagEnum spellType, int spellLevel)
    {
        SpellConfig spellConfig = SpellConfig.Get(spellType);
        List<InfoBarData> infoBarDataList = new List<InfoBarData>();

        InfoBarData entry;

        // SpellBuildTime
        entry = new InfoBarData();
        entry.max = 1;
        entry.current = 0;
        entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_build_time");

        string buildTimeText = string.Empty;
        // A build time below 1 shows the fixed text Instant instead of a formatted time.
        if (SpellMgr.instance.GetBuildTime(spellType) < 1)
        {
            buildTimeText = "Instant";
        }
        else
        {
            buildTimeText = UIMarkup.GetTimeString(SpellMgr.instance.GetBuildTime(spellType));
        }

        entry.title = buildTimeText;
        entry.spriteId = "icon_action_build_time";
        infoBarDataList.Add(entry);

        //Spell Radius
        entry = new InfoBarData();
        entry.max = 1;
        entry.current = 0;
        entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_radius");

        // A radius above 1 is shown as a number; 1 or less is shown as single target with its own
        // icon.
        if (spellConfig.radius > 1)
        {
            entry.spriteId = "icon_action_radius";
            entry.title = NumericFormatter.ToDelimitedString(spellConfig.radius);
        }
        else
        {
            entry.spriteId = "icon_action_single_target";
            entry.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_single_target");
        }


        infoBarDataList.Add(entry);

        // spellLevel must exist in the config, since GetSpellLevel's effects are read without a
        // check.
        foreach (SpellEffectConfig spellEffectConfig in spellConfig.GetSpellLevel(spellLevel).effects)
        {
            // Damage, heal and duration figures are raised by a tech percentage, while converts
            // add a flat tech count. For example an amount of 100 with a tactic damage stat of 20
            // gives 100 * 120 / 100 = 120, and 3 converts with a converts stat of 2 give 5.
            float amountWithTech = spellEffectConfig.amount * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DAMAGE)) / 100);
            float convertsWithTech = spellEffectConfig.amount + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_CONVERTS);
            // This duration is derived from the effect's amount field, scaled by the tactic
            // duration stat.
            float durationWithTech = spellEffectConfig.amount * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DURATION)) / 100);

            // Effect types not listed here add no bars; one effect may add one to three entries.
            switch (spellEffectConfig.type)      
            {
                case "damage":
                    InfoBarData damageEntry;
                    damageEntry = new InfoBarData();
                    damageEntry.max = 1;
                    damageEntry.current = 0;
                    damageEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_damage");
                    damageEntry.title = NumericFormatter.ToDelimitedString(amountWithTech);
                    damageEntry.spriteId = "icon_action_damage";
                    infoBarDataList.Add(damageEntry);
                    break;
                case "heal":
                    InfoBarData healEntry;
                    healEntry = new InfoBarData();
                    healEntry.max = 1;
                    healEntry.current = 0;
                    healEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_heals");
                    healEntry.title = NumericFormatter.ToDelimitedString(amountWithTech);
                    healEntry.spriteId = "icon_action_heals";
                    infoBarDataList.Add(healEntry);
                    break;
                case "convert":
                    InfoBarData convertEntry;
                    convertEntry = new InfoBarData();
                    convertEntry.max = 1;
                    convertEntry.current = 0;
                    convertEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_convert");
                    convertEntry.title = convertsWithTech.ToString();
                    convertEntry.spriteId = "icon_action_summons";
                    infoBarDataList.Add(convertEntry);

                    InfoBarData protectionEntry;
                    protectionEntry = new InfoBarData();
                    protectionEntry.max = 1;
                    protectionEntry.current = 0;
                    protectionEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_protection");
                    // damageBonus is a fraction shown as a percentage; for example 0.3 shows
                    // "30%".
                    protectionEntry.title = NumericFormatter.ToDelimitedString(spellEffectConfig.damageBonus * 100f) + "%";
                    protectionEntry.spriteId = "icon_action_damage";
                    infoBarDataList.Add(protectionEntry);
                    break;
                case "summon":
                    InfoBarData summonEntry;
                    summonEntry = new InfoBarData();
                    summonEntry.max = 1;
                    summonEntry.current = 0;
                    summonEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_summons");
                    summonEntry.title = NumericFormatter.ToDelimitedString(spellEffectConfig.amount) + " " + Tag.GetTagDescription(spellEffectConfig.troopType);
                    summonEntry.spriteId = "icon_action_summons";
                    infoBarDataList.Add(summonEntry);
                    break;
                case "invulnerable":
                case "empower":
                case "lockdown":
                    InfoBarData durationEntry;
                    durationEntry = new InfoBarData();
                    durationEntry.max = 1;
                    durationEntry.current = 0;
                    durationEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                    durationEntry.title = UIMarkup.GetTimeString(durationWithTech);
                    durationEntry.spriteId = "icon_action_duration";
                    infoBarDataList.Add(durationEntry);
                    break;
                case "protection":
                    InfoBarData durationEntry2;
                    durationEntry2 = new InfoBarData();
                    durationEntry2.max = 1;
                    durationEntry2.current = 0;
                    durationEntry2.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_protection");
                    durationEntry2.title = NumericFormatter.ToDelimitedString(spellEffectConfig.damageBonus * 100f) + "%";
                    durationEntry2.spriteId = "icon_action_protection";
                    infoBarDataList.Add(durationEntry2);

                    InfoBarData boostEntry;
                    boostEntry = new InfoBarData();
                    boostEntry.max = 1;
                    boostEntry.current = 0;
                    boostEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                    boostEntry.title = UIMarkup.GetTimeString(durationWithTech);
                    boostEntry.spriteId = "icon_action_duration";
                    infoBarDataList.Add(boostEntry);
                    break;
                case "speed_boost":
                    InfoBarData durationEntry3;
                    durationEntry3 = new InfoBarData();
                    durationEntry3.max = 1;
                    durationEntry3.current = 0;
                    durationEntry3.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                    durationEntry3.title = UIMarkup.GetTimeString(durationWithTech);
                    durationEntry3.spriteId = "icon_action_duration";
                    infoBarDataList.Add(durationEntry3);

                    InfoBarData boostEntry3;
                    boostEntry3 = new InfoBarData();
                    boostEntry3.max = 1;
                    boostEntry3.current = 0;
                    boostEntry3.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_boost");
                    // speedBonus is a multiplier, so only the part above 1 is shown; for example
                    // 1.25 shows "25%".
                    boostEntry3.title = NumericFormatter.ToDelimitedString((spellEffectConfig.speedBonus - 1) * 100f) + "%";
                    boostEntry3.spriteId = "icon_action_boost";
                    infoBarDataList.Add(boostEntry3);
                    break;
                case "spell_marker":
                    // Spell markers add bars only when the marker type is heal: heal amount as a
                    // percentage, total duration and pulse interval.
                    if (spellEffectConfig.markerType == TagEnum.heal)
                    {
                        InfoBarData healEntry2;
                        healEntry2 = new InfoBarData();
                        healEntry2.max = 1;
                        healEntry2.current = 0;
                        healEntry2.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_heals");
                        healEntry2.title = NumericFormatter.ToDelimitedString(amountWithTech) + "%";
                        healEntry2.spriteId = "icon_action_heals";
                        infoBarDataList.Add(healEntry2);

                        // Unlike durationWithTech, this uses the effect's duration field. For
                        // example a duration of 10 with a duration stat of 50 gives 15.
                        float totalDuration = (float)spellEffectConfig.duration * ((100f + Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_TACTIC_DURATION)) / 100f);
                        InfoBarData convertEntry2;
                        convertEntry2 = new InfoBarData();
                        convertEntry2.max = 1;
                        convertEntry2.current = 0;
                        convertEntry2.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                        convertEntry2.title = UIMarkup.GetTimeString(totalDuration);
                        convertEntry2.spriteId = "icon_action_duration";
                        infoBarDataList.Add(convertEntry2);

                        InfoBarData protectionEntry2;
                        protectionEntry2 = new InfoBarData();
                        protectionEntry2.max = 1;
                        protectionEntry2.current = 0;
                        protectionEntry2.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_pulse");
                        protectionEntry2.title = UIMarkup.GetTimeString(spellEffectConfig.pulse);
                        protectionEntry2.spriteId = "icon_action_pulse";
                        infoBarDataList.Add(protectionEntry2);
                    }
                    break;

            }
        }

        ResetInfoBars();
        // Spell bars are cloned from the duo bar template but placed in the tactic grid and panel.
        BuildInfoBars(tacticStatTopPanel, tacticInfoBarGrid, duoInfoBar, infoBarDataList);
    }

    // ArmyMarker Window Functions

    public void SetArmyMarker(TagEnum markerType)
    {
        // Shows an army marker. Four kinds fill a troop strip and stat bars: donated troops, the
        // mercenary army, the terracotta army and three summon armies. Any other marker gets only
        // its title and an icon object with no sprite set here.
        this.ResetInfoWindow();

        titleLabel.text = Tag.GetTagDescription(markerType);

        iconSprite.gameObject.SetActive(true);
        

        

        if (markerType == TagEnum.donated_troops)
        {
            // Donated troops use the alliance crest as icon and group troops by sprite name, as in
            // SetGameObject, but bind slots with the marker tag and no entity.
            this.ResetTroopBar();
            iconSprite.SetUISpriteNameUsingXmlId(Main.GetInstance().pm.GetAllianceCrestSprite());
            WinMgr.MakePixelPerfectTimesPercent(this.iconSprite, 1.5f);
            descriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_mercenary_army");
            troopTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_troops");
            Dictionary<string, int> donatedTroopDictionary = new Dictionary<string, int>();
            Dictionary<string, TroopModel> donatedTroopModelDictionary = new Dictionary<string, TroopModel>();
            foreach (TroopModel troopModel in Main.GetInstance().pm.GetDonatedTroops())
            {
                string unitSpriteName = Util.GetUnitSpriteName(troopModel.troopType, troopModel.level, troopModel.nation.ToString().ToLower());
                if (donatedTroopDictionary.ContainsKey(unitSpriteName))
                {
                    donatedTroopDictionary[unitSpriteName] += 1;
                }
                else
                {
                    donatedTroopDictionary[unitSpriteName] = 1;
                }
                donatedTroopModelDictionary[unitSpriteName] = troopModel;
            }
            foreach (string key in donatedTroopDictionary.Keys)
            {
                int value = donatedTroopDictionary[key];
                BuildTroopBar(key, value.ToString()).InitTroopModel(donatedTroopModelDictionary[key], markerType, null);
            }
            // The donated-troops panel shows only the donate capacity stat, not per-troop bars.
            this.BuildDonatedTroopsInfoBars();
        }
        else if (markerType == TagEnum.mercenary_army)
        {
            iconSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(markerType));
            WinMgr.MakePixelPerfectTimesPercent(this.iconSprite, 1.5f);
            descriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_mercenary_army");
            troopTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_mercenaries");
            Dictionary<string, int> mercenaryDictionary = new Dictionary<string, int>();
            foreach (TagEnum mercenaryKey in Main.GetInstance().troopMgr.GetActiveMercenaries().Keys)
            {
                string asset = Util.GetUnitSpriteName(mercenaryKey, 1, string.Empty);
                // Unlike the mercenary camp view, the marker shows raw active counts without the
                // cost and block-size scaling.
                mercenaryDictionary[asset] = Main.GetInstance().troopMgr.GetActiveMercenaries()[mercenaryKey];
            }
            // show the mercenary stat block
            ResetInfoBars();

            // Each mercenary adds one troop slot and one bar, so strip and bar list stay in the
            // same order.
            ResetTroopBar();
            List<InfoBarData> infoBarDataEntries = new List<InfoBarData>();
            foreach (string key in mercenaryDictionary.Keys)
            {
                // The sprite name built at level 1 is parsed back into a tag with
                // Tag.GetTagFromString to identify the troop.
                this.BuildTroopBar(key, mercenaryDictionary[key].ToString()).InitTroop(Tag.GetTagFromString(key), markerType, null, TroopConfig.GetUpgradeLevel(Tag.GetTagFromString(key)));
                DefineMercArmyInfoBars(key, mercenaryDictionary, infoBarDataEntries);
                
            }

            
            BuildInfoBars(statTopPanel, soloInfoBarGrid, soloInfoBar, infoBarDataEntries);
        }
        else if (markerType == TagEnum.wonder_summon_terracottaarmy)
        {
            iconSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(markerType));
            WinMgr.MakePixelPerfectTimesPercent(this.iconSprite, 1.5f);
            descriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_terra_cotta_army");
            troopTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_troops");
            Dictionary<TagEnum, int> terraCottaDictionary = new Dictionary<TagEnum, int>();
            // Terracotta counts come from player stats: one soldier entry and one archer entry,
            // each shown even when its count is 0.
            terraCottaDictionary[TagEnum.soldier] = Main.GetInstance().pm.GetTotalStat(TagEnum.terra_cotta_soldier);
            terraCottaDictionary[TagEnum.archer] = Main.GetInstance().pm.GetTotalStat(TagEnum.terra_cotta_archer);

            // show the terra cotta army stat block
            ResetInfoBars();

            ResetTroopBar();
            List<InfoBarData> infoBarDataEntries = new List<InfoBarData>();
            foreach (TagEnum key in terraCottaDictionary.Keys)
            {
                // The sprite uses the player's troop level, while the slot is bound with
                // TroopConfig.GetUpgradeLevel.
                string asset = Util.GetUnitSpriteName(key, Main.GetInstance().pm.GetTroopLevel(key), string.Empty);
                this.BuildTroopBar(asset, terraCottaDictionary[key].ToString()).InitTroop(key, markerType, null, TroopConfig.GetUpgradeLevel(key));
                DefineTerraCottaArmyInfoBars(key, terraCottaDictionary[key], infoBarDataEntries);
            }

            BuildInfoBars(statTopPanel, soloInfoBarGrid, soloInfoBar, infoBarDataEntries);
        }
        else if (markerType == TagEnum.special_deal_summon_horsemen_army ||
                 markerType == TagEnum.special_deal_summon_arquebusier_army ||
                 markerType == TagEnum.special_deal_summon_cannon_army)
        {
            iconSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(markerType));

            WinMgr.MakePixelPerfectTimesPercent(this.iconSprite, 1.5f);
            descriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_summon_army");
            troopTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("info_troops");

            ResetInfoBars();

            ResetTroopBar();
            List<InfoBarData> infoBarDataEntries = new List<InfoBarData>();

            // Summon armies read the marker's spell config at the player's current spell level
            // from SpellMgr.
            SpellConfig spell = SpellConfig.Get(markerType);
            int spellLevel = SpellMgr.instance.GetSpellLevel(markerType);
            foreach(SpellEffectConfig effectConfig in spell.GetSpellLevel(spellLevel).effects)
            {
                // summonedTroopKeys, summonedTroopLevels and summonedTroopAmounts are parallel
                // lists read at the same index, so the levels and amounts need at least as many
                // items as the keys. The index restarts at 0 for each effect.
                int index = 0;
                foreach (TagEnum key in effectConfig.summonedTroopKeys)
                {
                    string asset = Util.GetUnitSpriteName(key, effectConfig.summonedTroopLevels[index], string.Empty);
                    this.BuildTroopBar(asset, effectConfig.summonedTroopAmounts[index].ToString()).InitTroop(key, markerType, null, effectConfig.summonedTroopLevels[index]);
                    DefineSummonArmyInfoBars(key, effectConfig.summonedTroopAmounts[index], infoBarDataEntries);
                    index++;
                }

            }
            
            
            

            BuildInfoBars(statTopPanel, soloInfoBarGrid, soloInfoBar, infoBarDataEntries);
        }

    }

    /// <summary>
    /// Adds one solo bar naming a terracotta troop type with its count; max 1 and current 0 leave
    /// the bar itself at zero.
    /// </summary>
    private void DefineTerraCottaArmyInfoBars(TagEnum key, int amount, List<InfoBarData> infoBarDataList)
    {
        InfoBarData newEntry;

        newEntry = new InfoBarData();
        newEntry.max = 1;
        newEntry.current = 0;
        newEntry.subtitle = TroopConfig.GetDisplayName(key);
        newEntry.title = amount.ToString();
        newEntry.spriteId = "icon_action_troop_type_a";
        infoBarDataList.Add(newEntry);
    }

    /// <summary>
    /// Same shape as the terracotta bar but with the troop_type_b icon; used for summon armies.
    /// </summary>
    private void DefineSummonArmyInfoBars(TagEnum key, int amount, List<InfoBarData> infoBarDataList)
    {
        InfoBarData newEntry;

        newEntry = new InfoBarData();
        newEntry.max = 1;
        newEntry.current = 0;
        newEntry.subtitle = TroopConfig.GetDisplayName(key);
        newEntry.title = amount.ToString();
        newEntry.spriteId = "icon_action_troop_type_b";
        infoBarDataList.Add(newEntry);
    }

    /// <summary>
    /// Looks up the count by sprite name key in the mercenary dictionary and names the troop
    /// through the tag parsed from that key.
    /// </summary>
    private void DefineMercArmyInfoBars(string key, Dictionary<string, int> mercenaries, List<InfoBarData> infoBarDataList)
    {
        InfoBarData newEntry;

        newEntry = new InfoBarData();
        newEntry.max = 1;
        newEntry.current = 0;
        TagEnum tkey = Tag.GetTagFromString(key);
        newEntry.subtitle = TroopConfig.GetDisplayName(tkey);
        newEntry.title = mercenaries[key].ToString();
        newEntry.spriteId = "icon_action_troop_type_b";
        infoBarDataList.Add(newEntry);
    }

    /// <summary>
    /// Builds the donated-troops stat panel; with a donate stat of 0 or below the list is empty and
    /// statTopPanel shows no bars.
    /// </summary>
    private void BuildDonatedTroopsInfoBars()
    {
        List<InfoBarData> infoBarDataList = new List<InfoBarData>();

        InfoBarData newEntry;

        int donateStat = Main.GetInstance().pm.GetTotalStat(TagEnum.DONATE);

        if (donateStat > 0)
        {
            newEntry = new InfoBarData();
            newEntry.current = donateStat;
            // Current and max both come from the DONATE stat, so the bar is shown full.
            newEntry.max = Main.GetInstance().pm.GetTotalStat(TagEnum.DONATE);
            newEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_donate_capacity");
            newEntry.title = donateStat.ToString();
            newEntry.spriteId = "icon_action_donate_capacity";
            infoBarDataList.Add(newEntry);
        }

        ResetInfoBars();
        BuildInfoBars(statTopPanel, soloInfoBarGrid, soloInfoBar, infoBarDataList);
    }

    /// <summary>
    /// Shows a tech: localized prefix plus name as title, flavor text, and its id as icon name with
    /// the tech book shown. No bars are built, so all four stat panels stay hidden.
    /// </summary>
    public void SetTech(TechConfig tech)
    {
        this.ResetInfoWindow();

        this.titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_info_title") + tech.GetName();
        this.descriptionLabel.text = tech.GetFlavorText();

        this.iconSprite.gameObject.SetActive(true);
        this.techBook.SetActive(true);
        this.iconSprite.SetUISpriteNameUsingXmlId(tech.id);
        WinMgr.MakePixelPerfectTimesPercent(this.iconSprite, 1.5f);
    }

   

    /// <summary>
    /// Builds three tech bars from the base name and the names with "_02" and "_03" appended,
    /// numbered 1 to 3 in the subtitle format; all three lookups must succeed or the description
    /// calls throw.
    /// </summary>
    private void BuildTechInfoBars(string techName)
    {
        TechConfig techConfig1 = this.ec.GetTech(techName);
        TechConfig techConfig2 = this.ec.GetTech(techName + "_02");
        TechConfig techConfig3 = this.ec.GetTech(techName + "_03");
        List<InfoBarData> infoBarDataList = new List<InfoBarData>();

        InfoBarData newEntry;

        newEntry = new InfoBarData();
        // A max of -1 marks these bars as text-only entries for InfoBarController.
        newEntry.max = -1;
        newEntry.current = 0;
        newEntry.changedAmount = string.Empty;
        newEntry.subtitle = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("library_info_bar_title"), "1");
        newEntry.title = techConfig1.GetFormattedDescriptionText();
        newEntry.spriteId = "icon_action_tech_bonus";
        infoBarDataList.Add(newEntry);

        newEntry = new InfoBarData();
        newEntry.max = -1;
        newEntry.current = 0;
        newEntry.changedAmount = string.Empty;
        newEntry.subtitle = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("library_info_bar_title"), "2");
        newEntry.title = techConfig2.GetFormattedDescriptionText();
        newEntry.spriteId = "icon_action_tech_bonus";
        infoBarDataList.Add(newEntry);

        newEntry = new InfoBarData();
        newEntry.max = -1;
        newEntry.current = 0;
        newEntry.changedAmount = string.Empty;
        newEntry.subtitle = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("library_info_bar_title"), "3");
        newEntry.title = techConfig3.GetFormattedDescriptionText();
        newEntry.spriteId = "icon_action_tech_bonus";
        infoBarDataList.Add(newEntry);

        ResetInfoBars();
        BuildInfoBars(techTopPanel, techInfoBarGrid, techInfoBar, infoBarDataList);
    }

    // Recipe Window Functions

    public void SetRecipe(RecipeConfig recipe)
    {
        // Shows a recipe: localized name, an empty description that BuildRecipeInfoBars may fill,
        // and the icon of the first output only; with no outputs the icon stays hidden.
        ResetInfoWindow();
        titleLabel.text = LocMgr.instance.Get(recipe.displayName, recipe.displayNameID);
        descriptionLabel.text = string.Empty;

        if (recipe.outputs.Count > 0)
        {
            iconSprite.gameObject.SetActive(true);
            iconSprite.SetUISpriteNameUsingXmlId(recipe.outputs[0].tag.ToString());
            WinMgr.MakePixelPerfectTimesPercent(this.iconSprite, 1.5f);

        }
        
        // Recipes never offer more info; this repeats what ResetInfoWindow already did.
        m_moreInfoTag = string.Empty;
        moreInfoWin.SetActive(false);

        BuildRecipeInfoBars(recipe.outputs);
    }

    /// <summary>
    /// For every output whose EntityConfig has a boost, adds the same headline and per-effect bars
    /// as BuildBlessingInfoBars, all into one list. Outputs without a boost add nothing.
    /// </summary>
    public void BuildRecipeInfoBars(List<DeltaConfig> outputs)
    {
        List<InfoBarData> infoBarDataList = new List<InfoBarData>(); 
        foreach (DeltaConfig output in outputs)
        {
            EntityConfig entityConfig = EntityConfig.Get(output.tag);
            BoostHelperConfig boostNode = entityConfig.boostHelperConfig;

            if (boostNode != null)
            {
                // Each boosted output overwrites the description, so with several boosted outputs
                // the last one's text is shown.
                descriptionLabel.text = entityConfig.descriptionHelperConfig.GetDescription();

                InfoBarData entry;
                entry = new InfoBarData();
                double duration = boostNode.duration * 60d;
                int maxDefenseUses = boostNode.maxDefenseUses;
                int maxAttackUses = boostNode.maxAttackUses;
                entry.max = 1;
                entry.current = 0;

                if (duration > 0)
                {
                    entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
                    entry.title = UIMarkup.GetTimeString(duration);
                    entry.spriteId = "icon_action_duration";
                }
                else if (maxDefenseUses > 0)
                {
                    entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_defense_uses");
                    entry.title = maxDefenseUses.ToString();
                    entry.spriteId = "icon_action_defense_uses";
                }
                else
                {
                    entry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_attack_uses");
                    entry.title = maxAttackUses.ToString();
                    entry.spriteId = "icon_action_defense_uses";
                }
                infoBarDataList.Add(entry);

                foreach (BoostEffectConfig boostConfig in boostNode.effects)
                {
                    InfoBarData dnEntry;
                    dnEntry = new InfoBarData();
                    dnEntry.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_boost_amount");
                    int boostValue = boostConfig.amount;
                    dnEntry.title = "+" + boostValue.ToString() + "%";
                    dnEntry.max = 1;
                    dnEntry.current = 0;
                    dnEntry.spriteId = "icon_action_boost_amount";
                    infoBarDataList.Add(dnEntry);
                }
            }
        }
        ResetInfoBars();
        BuildInfoBars(statTopPanel, soloInfoBarGrid, soloInfoBar, infoBarDataList);
    }

    /// <summary>
    /// Returns the key set by the last SetTroopNode or wonder SetGameObject, or an empty string
    /// after any other Set* call.
    /// </summary>
    public string GetMoreInfoKey()
    {
        return m_moreInfoTag;
    }

    /// <summary>
    /// Close override read and cleared by CloseDetailsWin; a NULL tag and a null entity mean no
    /// override.
    /// </summary>
    TagEnum m_overrideTag;
    EntityController m_overrideEC;

    /// <summary>
    /// Call before the details window closes to have CloseDetailsWin reopen the marker info for
    /// overrideTag and, if given, the info window for overrideEC; both stay set until that close.
    /// </summary>
    public void SetInfoWinCloseOverride(TagEnum overrideTag, EntityController overrideEC = null)
    {
        m_overrideTag = overrideTag;
        m_overrideEC = overrideEC;
    }
}
