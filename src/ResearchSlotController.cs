/*
 * Drives one entry in the research list. Given an item tag, the armory building and a category, it
 * looks up the research cost and repaints its labels, sprites and buy button from the player's
 * current state. Init stores these values and runs UpdateSprite, UpdateUI and UpdateEnabled once.
 * After that, FixedUpdate calls UpdateEnabled every physics step, so the slot reacts when research
 * starts or ends or when resources change. UpdateUI and UpdateEnabled call each other through
 * SetEnabled: the enabled flag sets the base colours, and UpdateEnabled then overrides them while
 * the armory is researching. Clicking opens the troop or spell upgrade window, or posts a message
 * when nothing is left to upgrade.
 */
using UnityEngine;

public class ResearchSlotController : MonoBehaviour
{
    public UILabel costLabel;
    public UILabel nameLabel;
    public UILabel countLabel;
    public UILabel levelLabel;
    public UILabel reqLabel;
    public UISprite itemSprite;
    public UISprite backSprite;
    public UISprite costButtonSprite;
    public GameObject buyButton;
    public GameObject upgradingWin;
    public UILabel timeLeftLabel;

    /// <summary>
    /// Item tag this slot represents. It is compared with the armory's researched item to tell
    /// whether this slot is the one in progress.
    /// </summary>
    private TagEnum m_type;
    /// <summary>
    /// Resource tag and amount of the next research. Both are recomputed on every UpdateUI, so they
    /// follow the item's current level.
    /// </summary>
    private TagEnum m_costType;
    private int m_costAmount;
    /// <summary>
    /// False hides the item, cost and cost button and makes FixedUpdate skip the slot. Only Init
    /// and SetValid set it.
    /// </summary>
    private bool m_valid;
    /// <summary>
    /// Whether the slot looks selectable. For a valid slot, UpdateEnabled recomputes it every
    /// physics step, so a value set from outside lasts only until the next step.
    /// </summary>
    public bool m_enabled = true;

    private EntityController m_armory;
    /// <summary>
    /// One of the ResearchWinController CATEGORY_ constants. A value matching none of them skips
    /// every category branch, leaving cost, name and sprite unset.
    /// </summary>
    private int m_category;

    public void Init(TagEnum itemType, EntityController armory, int category)
    {
        m_type = itemType;
        m_armory = armory;
        m_valid = true;
        m_category = category;
        
        // Troops and generals take their cost from the troop config, while spells take it from the
        // spell manager.
        if (m_category == ResearchWinController.CATEGORY_TROOPS || m_category == ResearchWinController.CATEGORY_GENERALS)
        {
            m_costType = TroopConfig.GetResearchCostType(m_type);
            m_costAmount = TroopConfig.GetResearchCostAmount(m_type);
        }
        else if (m_category == ResearchWinController.CATEGORY_SPELLS)
        {
            m_costType = SpellMgr.instance.GetUpgradeCostKey(m_type);
            m_costAmount = SpellMgr.instance.GetUpgradeCostAmount(m_type);
        }

        UpdateSprite();
        UpdateUI();
        UpdateEnabled();
    }

    public int GetCategory()
    {
        return m_category;
    }

    public void OnOpen()
    {
        UpdateUI();
    }

    public void OnPress(bool state)
    {
    }

    public void OnClick()
    {
        // The click sound plays even for an invalid slot, because it comes before the validity
        // check.
        AudioMgr.Play(TagEnum.ui_click);
        
        if (!m_valid)
            return;
        
        // If this exact item is already being researched, no new research starts. Instead the
        // upgrade window opens with its last argument true, and the category picks the spell or
        // troop variant.
        if (m_armory.IsResearching() && m_armory.GetTroopBeingResearched() == m_type)
        {
            if (m_category == ResearchWinController.CATEGORY_SPELLS)
            {
                WinMgr.GetInstance().ShowSpellUpgradeWin(m_type, m_armory, true);
            }
            else
            {
                WinMgr.GetInstance().ShowTroopUpgradeWin(m_type, m_armory, true);
            }
            return;
        }
        
        if (m_category == ResearchWinController.CATEGORY_TROOPS || m_category == ResearchWinController.CATEGORY_GENERALS)
        {

            // Only an unlocked unit can count as fully upgraded, so a locked one goes on to the
            // upgrade window.
            if (Main.GetInstance().pm.IsTroopUnlocked(m_type) && TroopConfig.UnitAtMaxLevel(m_type))
            {
                GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("research_no_more_upgrades"));
                return;
            }

            WinMgr.GetInstance().ShowTroopUpgradeWin(m_type, m_armory, false);

        }
        else if (m_category == ResearchWinController.CATEGORY_SPELLS)
        {
            DBG.AddEventHistory("train_spells_research");
            TryToResearchSpell();
        }

        UpdateUI();
    }

    private void TryToResearchSpell()
    {
        // A spell at its top level gets a message with its display name formatted in, and no
        // window opens.
        if (SpellMgr.instance.IsMaxLevel(m_type))
        {
            string text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("trainspell_max_level"), SpellMgr.instance.GetDisplayName(m_type));
            GlobalMessage.Add(text);
            return;
        }

        WinMgr.GetInstance().ShowSpellUpgradeWin(m_type, m_armory, false);

        UpdateUI();
    }

    private void Update()
    {

    }

    /// <summary>
    /// Repaints in a fixed order: base colours from m_enabled, cost refresh, requirement text, name
    /// and level, cost text and visibility, then UpdateEnabled and UpdateSprite. An invalid slot
    /// stops after the base colours, so only the greyed disabled look remains.
    /// </summary>
    public void UpdateUI()
    {
        NGUITools.SetActive(itemSprite.gameObject, m_valid);
        NGUITools.SetActive(costLabel.gameObject, m_valid);
        NGUITools.SetActive(costButtonSprite.gameObject, m_valid);

        // The count label is always hidden in this slot.
        NGUITools.SetActive(countLabel.gameObject, false);

        // Base look only. UpdateEnabled, called at the end, repaints the background, name and item
        // colours while the armory is researching.
        if (m_enabled)
        {
            nameLabel.color = new Color(1, 1, 1, 1);
            backSprite.spriteName = "buildingBackground";
            backSprite.color = new Color(1, 0.45f, 1, 1);
            itemSprite.color = Color.white;
            reqLabel.gameObject.SetActive(false);
            buyButton.transform.FindChild("BackSprite").GetComponent<UISprite>().spriteName = "ButtonGreen";
            costLabel.color = Color.white;
            levelLabel.gameObject.SetActive(true);
        }
        else
        {
            nameLabel.color = new Color(1, 1, 1, 1);
            backSprite.spriteName = "buildingBackgroundDEAD";
            backSprite.color = Color.white;
            itemSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.65f);
            reqLabel.gameObject.SetActive(true);
            buyButton.transform.FindChild("BackSprite").GetComponent<UISprite>().spriteName = "ButtonGreen";
            costLabel.color = new Color32(249, 86, 42, 255);
            levelLabel.gameObject.SetActive(false);
        }

        if (!m_valid)
            return;

        if (m_category == ResearchWinController.CATEGORY_TROOPS || m_category == ResearchWinController.CATEGORY_GENERALS)
        {
            m_costType = TroopConfig.GetResearchCostType(m_type);
            m_costAmount = TroopConfig.GetResearchCostAmount(m_type);
        }
        else if (m_category == ResearchWinController.CATEGORY_SPELLS)
        {
            m_costType = SpellMgr.instance.GetUpgradeCostKey(m_type);
            m_costAmount = SpellMgr.instance.GetUpgradeCostAmount(m_type);
        }

        bool isTroopUnlocked = Main.GetInstance().pm.IsTroopUnlocked(m_type);
        bool isTroopBeingresereached = m_armory.IsResearching() && m_armory.GetTroopBeingResearched() == m_type;

        // Minimum building level: the blacksmith requirement for troops and generals, the temple
        // requirement for spells. GetReqBuildingLevel picks which building's level is compared.
        int minLevel = 0;
        if (m_category == ResearchWinController.CATEGORY_TROOPS || m_category == ResearchWinController.CATEGORY_GENERALS)
        {
            minLevel = Util.GetBlacksmithRequirement(m_type);
        }
        else if (m_category == ResearchWinController.CATEGORY_SPELLS)
        {
            minLevel = Util.GetTempleRequirement(m_type);
        }

        // Requirement label precedence: the fully upgraded message first, then hidden when the
        // building level suffices, else a level-required text. For example, a troop needing level
        // 5 with the armory at level 4 shows the required-level text with 5 and the armory's name.
        if (!isTroopBeingresereached)
        {
            if ((m_category == ResearchWinController.CATEGORY_TROOPS || m_category == ResearchWinController.CATEGORY_GENERALS) && isTroopUnlocked && TroopConfig.UnitAtMaxLevel(m_type))
            {
                string noMoreUpgradesText = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_no_more_upgrades");
                reqLabel.text = noMoreUpgradesText;
                reqLabel.gameObject.SetActive(true);
            }
            else if (m_category == ResearchWinController.CATEGORY_SPELLS && SpellMgr.instance.IsMaxLevel(m_type))
            {
                string noMoreUpgradesText = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_no_more_upgrades_spell");
                reqLabel.text = noMoreUpgradesText;
                reqLabel.gameObject.SetActive(true);
            }
            else if (GetReqBuildingLevel() >= minLevel)
            {
                reqLabel.gameObject.SetActive(false);
            }
            else
            {
                // Troops name the armory itself. Spells and generals substitute localized names
                // for the building that GetReqBuildingLevel actually reads.
                string buildingName = m_armory.GetDisplayName();
                if (m_category == ResearchWinController.CATEGORY_SPELLS)
                {
                    buildingName = Main.GetInstance().miscMessagesMgr.GetWithLoc("war_academy_postfix");
                }
                else if (m_category == ResearchWinController.CATEGORY_GENERALS)
                {
                    buildingName = Main.GetInstance().miscMessagesMgr.GetWithLoc("castle_postfix");
                }
                string reqText = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), minLevel, buildingName);
                reqLabel.text = reqText;
                reqLabel.gameObject.SetActive(true);
            }
        }
        else
        {
            reqLabel.gameObject.SetActive(false);
        }

        // A troop shows the name of its next level (upgrade level + 1) unless it is locked or
        // maxed, where the plain name is used. Troops leave the level label empty.
        if (m_category == ResearchWinController.CATEGORY_TROOPS)
        {
            if (!isTroopUnlocked || TroopConfig.UnitAtMaxLevel(m_type))
            {
                nameLabel.text = TroopConfig.GetDisplayName(m_type);
            }
            else
            {
                int level = TroopConfig.GetUpgradeLevel(m_type);
                nameLabel.text = TroopConfig.GetDisplayName(m_type, level + 1);
            }
            levelLabel.text = string.Empty;
        }
        // Generals repeat the troop naming rule. Generals and spells show current level + 1 in the
        // level label, so level 2 reads as 3.
        if (m_category == ResearchWinController.CATEGORY_GENERALS)
        {            
            if (!isTroopUnlocked || TroopConfig.UnitAtMaxLevel(m_type))
            {
                nameLabel.text = TroopConfig.GetDisplayName(m_type);
            }
            else
            {
                int level = TroopConfig.GetUpgradeLevel(m_type);
                nameLabel.text = TroopConfig.GetDisplayName(m_type, level + 1);
            }
            levelLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_level") + " " + (TroopConfig.GetUpgradeLevel(m_type) + 1).ToString();
        }
        else if (m_category == ResearchWinController.CATEGORY_SPELLS)
        {
            nameLabel.text = SpellConfig.Get(m_type).GetDisplayName();
            levelLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_level") + " " + (SpellMgr.instance.GetSpellLevel(m_type) + 1).ToString();
        }

        // The cost text is plain when the slot is disabled. When enabled and the player's total of
        // the cost resource is below the amount, it is wrapped in error colour markup; otherwise
        // it is plain. For example, 1500 gold with 1200 on hand shows the delimited number in
        // error colour followed by the resource icon.
        string costText = string.Empty;
        if (!m_enabled)
        {
            costText = NumericFormatter.ToDelimitedString(m_costAmount) + string.Empty + UIMarkup.GetResourceTextIcon(m_costType);
        }
        else if (Main.GetInstance().pm.GetTotalStat(m_costType) < m_costAmount)
        {
            costText = UIMarkup.errorColor + NumericFormatter.ToDelimitedString(m_costAmount) + UIMarkup.endMarkup + string.Empty + UIMarkup.GetResourceTextIcon(m_costType);
        }
        else
        {
            costText = NumericFormatter.ToDelimitedString(m_costAmount) + string.Empty + UIMarkup.GetResourceTextIcon(m_costType);
        }

        // The cost label is hidden while this item is being researched. When nothing is left to
        // upgrade, or the building is below the required level, the cost button is hidden too.
        // These are the same conditions the requirement label uses.
        if (isTroopBeingresereached)
        {
            costLabel.gameObject.SetActive(false);
        }
        else
        {            
            if ((m_category == ResearchWinController.CATEGORY_TROOPS || m_category == ResearchWinController.CATEGORY_GENERALS) && isTroopUnlocked && TroopConfig.UnitAtMaxLevel(m_type))
            {

                costLabel.gameObject.SetActive(false);
                costButtonSprite.gameObject.SetActive(false);
            }
            else if (m_category == ResearchWinController.CATEGORY_SPELLS && SpellMgr.instance.IsMaxLevel(m_type))
            {
                costLabel.gameObject.SetActive(false);
                costButtonSprite.gameObject.SetActive(false);
            }
            else if (GetReqBuildingLevel() >= minLevel)
            {
                costLabel.gameObject.SetActive(true);
                costButtonSprite.gameObject.SetActive(true);
                costLabel.text = costText;
            }
            else
            {
                costLabel.gameObject.SetActive(false);
                costButtonSprite.gameObject.SetActive(false);
            }
        }

        // UpdateEnabled can call SetEnabled, which calls UpdateUI again. The cycle ends because
        // SetEnabled returns early once the flag already matches.
        UpdateEnabled();
        UpdateSprite();
    }

    private void UpdateSprite()
    {
        string spriteName = string.Empty;
        if (m_category == ResearchWinController.CATEGORY_TROOPS || m_category == ResearchWinController.CATEGORY_GENERALS)
        {
            // Sprite level is 1 for a locked unit, the next level for an unlocked unit below max,
            // and the current level at max. For example, an unlocked unit at level 3 that is not
            // maxed shows the level 4 sprite.
            int level = Main.GetInstance().pm.GetTroopLevel(m_type);
            if (!Main.GetInstance().pm.IsTroopUnlocked(m_type))
            {
                level = 1;
            }
            else if (!TroopConfig.UnitAtMaxLevel(m_type))
            {
                level++;
            }
            spriteName = Util.GetUnitSpriteName(m_type, level);
        }
        else if (m_category == ResearchWinController.CATEGORY_SPELLS)
        {
            // Spells use their tag string directly as the sprite id.
            spriteName = Tag.GetStringFromTag(m_type);
        }

        itemSprite.SetUISpriteNameUsingXmlId(spriteName, false);
        itemSprite.MakePixelPerfectTimesPercent(1.6f);
    }

    /// <summary>
    /// The early return skips redundant repaints and ends the UpdateUI, UpdateEnabled, SetEnabled
    /// cycle.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        if (m_enabled == enabled)
            return;

        m_enabled = enabled;
        UpdateUI();
    }

    /// <summary>
    /// Invalidating forces m_enabled off directly, bypassing SetEnabled. UpdateUI then returns
    /// before UpdateEnabled, and FixedUpdate skips invalid slots, so the flag stays off until
    /// SetValid(true).
    /// </summary>
    public void SetValid(bool valid)
    {
        m_valid = valid;
        if (!m_valid)
        {
            m_enabled = false;
        }
        UpdateUI();
    }

    /// <summary>
    /// Any research in progress disables every slot, including the one being researched. Otherwise
    /// the slot is enabled when ResearchAvailable returns true.
    /// </summary>
    private void UpdateEnabled()
    {
        bool enabled = false;

        if (m_armory.IsResearching())
        {
            enabled = false;
        }
        else if (ResearchAvailable())
        {
            enabled = true;
        }

        SetEnabled(enabled);


        // Research-state overrides applied after SetEnabled's repaint. The item being researched
        // shows the progress panel with time left, hides the buy button and gets a yellow
        // background.
        if(m_armory != null)
        {
            if (m_armory.IsResearching() && m_armory.GetTroopBeingResearched() == m_type)
            {
                if(upgradingWin.activeSelf == false)
                {
                    upgradingWin.SetActive(true);
                }

                timeLeftLabel.text = UIMarkup.GetTimeString(m_armory.GetResearchTimeLeft());
                buyButton.SetActive(false);

                backSprite.color = new Color(1f,0.95f,0,1);
                nameLabel.color = new Color(1, 1, 1, 1);
                backSprite.spriteName = "buildingBackground";
                itemSprite.color = Color.white;
                buyButton.transform.FindChild("BackSprite").GetComponent<UISprite>().spriteName = "ButtonGreen";
            }
            else if(m_armory.IsResearching())
            {
                if(CanAfford())
                {
                    upgradingWin.SetActive(false);
                    buyButton.SetActive(true);
                    backSprite.color = new Color(1,1,1,1);
                    nameLabel.color = new Color(1, 1, 1, 0.5f);
                    backSprite.spriteName = "buildingBackgroundDEAD";
                    itemSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.65f);
                    costLabel.color = Color.white;
                    buyButton.transform.FindChild("BackSprite").GetComponent<UISprite>().spriteName = "ButtonDEAD";
                }
                else
                {
                    upgradingWin.SetActive(false);
                    buyButton.SetActive(true);
                    backSprite.color = new Color(1,1,1,1);
                    nameLabel.color = new Color(1, 1, 1, 0.5f);
                    backSprite.spriteName = "buildingBackgroundDEAD";
                    itemSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.65f);
                    costLabel.color = new Color32(249, 86, 42, 255);
                    buyButton.transform.FindChild("BackSprite").GetComponent<UISprite>().spriteName = "ButtonDEAD";
                }
            }
            else
            {
                // Not researching: the progress panel is closed and the buy button restored only
                // if the panel was showing. The panel is only opened for the item being
                // researched, so this runs once that research ends.
                if(upgradingWin.activeSelf == true)
                {
                    upgradingWin.SetActive(false);
                    buyButton.SetActive(true);
                    buyButton.transform.FindChild("BackSprite").GetComponent<UISprite>().spriteName = "ButtonGreen";
                }
            }
        }
    }

    /// <summary>
    /// Runs every physics step, skipping invalid slots.
    /// </summary>
    public void FixedUpdate()
    {
        if (!m_valid)
            return;

        UpdateEnabled();
    }

    /// <summary>
    /// Compares the player's total of the cost resource with the cached amount, so it uses the cost
    /// from the latest Init or UpdateUI.
    /// </summary>
    private bool CanAfford()
    {
        return Main.GetInstance().pm.GetTotalStat(m_costType) >= m_costAmount;
    }

    /// <summary>
    /// Available only when the item is not fully upgraded and the relevant building meets the
    /// minimum level. Troops may still be locked, but a general must already be unlocked.
    /// </summary>
    private bool ResearchAvailable()
    {
        if ((m_category == ResearchWinController.CATEGORY_TROOPS || m_category == ResearchWinController.CATEGORY_GENERALS) && 
            Main.GetInstance().pm.IsTroopUnlocked(m_type) && TroopConfig.UnitAtMaxLevel(m_type))
        {
            return false;
        }
        else if (m_category == ResearchWinController.CATEGORY_SPELLS && SpellMgr.instance.IsMaxLevel(m_type))
        {
            return false;
        }

        int minLevel = 0;
        if (m_category == ResearchWinController.CATEGORY_TROOPS || m_category == ResearchWinController.CATEGORY_GENERALS)
        {
            minLevel = Util.GetBlacksmithRequirement(m_type);
        }
        else if (m_category == ResearchWinController.CATEGORY_SPELLS)
        {
            minLevel = Util.GetTempleRequirement(m_type);
        }

        if (m_category == ResearchWinController.CATEGORY_GENERALS && !Main.GetInstance().pm.IsTroopUnlocked(m_type))
        {
            return false;
        }

        if (GetReqBuildingLevel() >= minLevel)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Troops compare against the armory's own level, generals against the castle and spells
    /// against the war academy, the last two found by tag query. A missing building counts as level
    /// 0, so any requirement above 0 blocks research.
    /// </summary>
    private int GetReqBuildingLevel()
    {
        int buildingLevel = m_armory.GetLevel();

        if (m_category == ResearchWinController.CATEGORY_GENERALS)
        {
            EntityController castle = Main.GetInstance().tagQuery.GetOne(TagEnum.castle);
            buildingLevel = (castle == null) ? 0 : castle.GetLevel();
        }
        else if (m_category == ResearchWinController.CATEGORY_SPELLS)
        {
            EntityController warAcademy = Main.GetInstance().tagQuery.GetOne(TagEnum.war_academy);
            buildingLevel = (warAcademy == null) ? 0 : warAcademy.GetLevel();
        }
        return buildingLevel;
    }
}
