/*
 * Runs the research window for one armory building. It builds one ResearchSlotController per
 * troop, spell and general type the armory offers, then shows only the slots of the selected
 * category tab. SetArmory must run before the window is enabled, because OnEnable, FixedUpdate and
 * the finish button all use that armory. Tab clicks change the category and call UpdateUI, which
 * refreshes slot visibility, the tab highlight, the finish-now panel and resource totals.
 * FixedUpdate keeps the status line and finish panel current, and OnEnable may start a guided
 * sequence for the nation's unique unit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ResearchWinController : MonoBehaviour
{
    /// <summary>
    /// Category ids shared with ResearchSlotController, which compares its own category against
    /// these.
    /// </summary>
    public const int CATEGORY_TROOPS = 0;
    public const int CATEGORY_SPELLS = 1;
    public const int CATEGORY_GENERALS = 2;

    public UILabel troopsButtonLabel;
    public UILabel spellsButtonLabel;
    public UILabel generalsButtonLabel;
    public GameObject troopsButton;
    public GameObject spellsButton;
    public GameObject generalsButton;
    public UIScrollView scrollView;
    public GameObject troopsSelectedSprite;
    public GameObject spellsSelectedSprite;
    public GameObject generalsSelectedSprite;
    public GameObject itemGrid;
    /// <summary>
    /// Template slots cloned by InitSlots: itemSlot for troops, and generalSlot for both spells and
    /// generals.
    /// </summary>
    public GameObject itemSlot;
    public GameObject generalSlot;
    public GameObject closeButton;
    public GameObject finishWin;
    public GameObject finishButton;
    public UILabel finishButtonLabel;
    public UILabel researchStatusLabel;
    public UISprite researchSprite;

    public UILabel titleLabel;
    public UILabel goldLabel;
    public UILabel foodLabel;
    public UILabel gemLabel;

    private EntityController m_armory;
    private int m_category;
    /// <summary>
    /// Slots of all three categories, kept alive across tab switches. UpdateCategoryVisibility only
    /// toggles them.
    /// </summary>
    private List<ResearchSlotController> m_slotControllers = new List<ResearchSlotController>();
    private bool m_slotsInited;
    /// <summary>
    /// When set, category refreshes scroll the list left by m_offset, which is two slot widths.
    /// </summary>
    private bool m_useOffset;
    private float m_offset;

    public void Init()
    {
        // The templates are moved under the window itself and hidden, which keeps them out of the
        // grid that ClearSlots empties and out of view.
        Util.Parent(itemSlot, gameObject);
        NGUITools.SetActive(itemSlot, false);

        Util.Parent(generalSlot, gameObject);
        NGUITools.SetActive(generalSlot, false);

        troopsButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_troops");
        spellsButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_spells");
        generalsButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_generals");

        UIEventListener.Get(troopsButton).onClick += delegate (GameObject go)
        {
            DBG.AddEventHistory("research_win_troops_click");
            m_category = CATEGORY_TROOPS;
            UpdateUI();
        };

        UIEventListener.Get(spellsButton).onClick += delegate (GameObject go)
        {
            DBG.AddEventHistory("research_win_spells_click");
            m_category = CATEGORY_SPELLS;
            UpdateUI();
        };

        UIEventListener.Get(generalsButton).onClick += delegate (GameObject go)
        {
            DBG.AddEventHistory("research_win_generals_click");
            m_category = CATEGORY_GENERALS;
            UpdateUI();
        };

        // Finishing now spends the buy-through cost and refreshes every slot. Without enough
        // funds, the not-enough-crowns prompt opens instead, and the finish panel itself is
        // refreshed by the next FixedUpdate.
        UIEventListener.Get(finishButton).onClick += delegate (GameObject go)
        {
            DBG.AddEventHistory("research_win_finish");
            if( m_armory.CanBuyThrough () )
            {
                m_armory.DoBuyThrough();
                UpdateSlots();
            }
            else
            {
                WinMgr.GetInstance().NotEnoughCrowns();
            }
        };

        WinMgr.ModalInitHelper(gameObject, closeButton, Main.GetInstance().ShowMainCameraRender);

        // Troops is the default tab.
        m_category = CATEGORY_TROOPS;

        // The offset is two slot widths taken from the template's box collider, so a 150-wide
        // collider gives 300.
        float itemSize = (itemSlot.collider as BoxCollider).size.x;
        m_offset = itemSize * 2;
        m_useOffset = false;

        UpdateResources();

    }

    /// <summary>
    /// Requires the armory to be set, because the finish panel reads it.
    /// </summary>
    public void UpdateUI()
    {
        UpdateCategoryVisibility();
        SetSelectedSprite();
        UpdateFinishWin();
        UpdateResources();
    }

    public void UpdateResources()
    {
        PlayerModel pm = Main.GetInstance().pm;

        goldLabel.text = NumericFormatter.ToDelimitedString(pm.GetTotalStat(TagEnum.GOLD));
        foodLabel.text = NumericFormatter.ToDelimitedString(pm.GetTotalStat(TagEnum.FOOD));
        gemLabel.text = NumericFormatter.ToDelimitedString(pm.GetTotalStat(TagEnum.GEMS));
    }

    /// <summary>
    /// Rebuilds from scratch: clears old slots, then adds troops, spells and generals in that
    /// order, each initialised with its category. The grid is flagged to reposition on its next
    /// update.
    /// </summary>
    private void InitSlots()
    {
        ClearSlots();
        
        // for upgrading troops
        List<TagEnum> troopTypes = m_armory.GetTroopTypes();
        foreach (TagEnum type in troopTypes)
        {
            GameObject gameObj = NGUITools.AddChild(itemGrid, itemSlot);
            gameObj.GetComponent<ResearchSlotController>().Init(type, m_armory, CATEGORY_TROOPS);
            gameObj.name = type.ToString();
            m_slotControllers.Add(gameObj.GetComponent<ResearchSlotController>());
        }

        // for upgrading spells
        List<TagEnum> spellTypes = m_armory.GetSpellTypes();
        foreach (TagEnum type in spellTypes)
        {
            GameObject gameObj = NGUITools.AddChild(itemGrid, generalSlot);
            gameObj.GetComponent<ResearchSlotController>().Init(type, m_armory, CATEGORY_SPELLS);
            gameObj.name = type.ToString();
            m_slotControllers.Add(gameObj.GetComponent<ResearchSlotController>());
        }

        // for upgrading generals
        List<TagEnum> generalTypes = m_armory.GetGeneralTypes();
        foreach (TagEnum type in generalTypes)
        {
            GameObject gameObj = NGUITools.AddChild(itemGrid, generalSlot);
            gameObj.GetComponent<ResearchSlotController>().Init(type, m_armory, CATEGORY_GENERALS);
            gameObj.name = type.ToString();
            m_slotControllers.Add(gameObj.GetComponent<ResearchSlotController>());
        }
        itemGrid.GetComponent<UIGrid>().repositionNow = true;
    }

    /// <summary>
    /// After repositioning, the scroll view is reset to its start. With the offset on, the grid's
    /// anchor is disabled so it does not pull the grid back, and the view is shifted left by
    /// m_offset. Nothing here re-enables the anchor afterwards.
    /// </summary>
    private void UpdateCategoryVisibility()
    {
        foreach (ResearchSlotController slot in m_slotControllers)
        {
            slot.gameObject.SetActive(slot.GetCategory() == m_category);
        }
        itemGrid.GetComponent<UIGrid>().repositionNow = true;
        scrollView.ResetPosition();

        if (m_useOffset)
        {	
			itemGrid.GetComponent<UIAnchor>().enabled = false;
            scrollView.MoveRelative(new Vector3(-m_offset,0,0));
        }

    }

    /// <summary>
    /// Shown only while researching. A positive cost is shown with the gem icon and wrapped in
    /// error colour markup when it exceeds the player's gems. A zero or negative cost shows the
    /// free text instead.
    /// </summary>
    private void UpdateFinishWin()
    {
        if(m_armory.IsResearching() )
        {
            finishWin.SetActive(true);
            int buyThroughCost = m_armory.GetBuyThroughCost();
            if( buyThroughCost > 0 )
            {
                string buyThroughCostText = m_armory.GetBuyThroughCost().ToString();
                if( m_armory.GetBuyThroughCost() > m_armory.pm.GetTotalStat (TagEnum.GEMS) )
                {
                    buyThroughCostText = UIMarkup.errorColor + NumericFormatter.ToDelimitedString( m_armory.GetBuyThroughCost ()) + UIMarkup.endMarkup;
                }                
                finishButtonLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("research_finish_now"),
                                                       buyThroughCostText, UIMarkup.GetResourceTextIcon (TagEnum.GEMS));
            }
            else
            {
                finishButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc ("research_finish_free");
            }
        }
        else
        {
            finishWin.SetActive(false);
        }
    }

    /// <summary>
    /// Re-evaluates every slot, including hidden ones of other categories.
    /// </summary>
    public void UpdateSlots()
    {
        foreach (ResearchSlotController slot in m_slotControllers)
        {
            slot.UpdateUI();
        }
    }

    /// <summary>
    /// Sets the title and rebuilds all slots for the new armory; call this before enabling the
    /// window.
    /// </summary>
    public void SetArmory(EntityController armory)
    {
        m_armory = armory;
        titleLabel.text = m_armory.GetDisplayName();
        InitSlots();
    }

    /// <summary>
    /// Registers with the window manager and clears the offset before the tutorial check below can
    /// set it again.
    /// </summary>
    void OnEnable()
    {
        WinMgr.GetInstance().AddOpenedWindow(this.gameObject);
        m_useOffset = false;

        // for FTUE
        if(m_armory.pm.GetTotalStat(TagEnum.STAT_FTUE_UNIQUE_UNIT) < 1 && !RailsMgr.Instance.IsEnabled() && m_armory.GetLevel() > 1 && IsUniqueUnitUnlocked()) {
            string railsGoTo = "unique_unit_";
            string nation = Tag.GetStringFromTag (m_armory.pm.GetNation ());
            railsGoTo += nation.ToLower();
            RailsMgr.Instance.Go(railsGoTo, true);
            m_armory.pm.SimAdd(TagEnum.STAT_FTUE_UNIQUE_UNIT, 1);
            Main.GetInstance().UpdateEntity(m_armory);
            m_category = CATEGORY_TROOPS;

            // Only these two nations turn on the scroll offset for the tutorial.
            if(m_armory.pm.GetNation() == TagEnum.GREECE || m_armory.GetNation() == TagEnum.FRANCE)
            {
                m_useOffset = true;
            }
        }

        UpdateUI();
    }

    void OnDisable()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
    }

    /// <summary>
    /// Each physics step, while researching, the status line names the item being researched at the
    /// level it will reach (current + 1, or 1 if locked) with the time left. Otherwise it shows a
    /// prompt for the current category. The finish panel is refreshed every step so its cost and
    /// visibility stay current.
    /// </summary>
    void FixedUpdate()
    {
        if (m_armory.IsResearching())
        {
            TagEnum troopType = m_armory.GetTroopBeingResearched();
            
            string unitName = String.Empty;
            string spriteName = String.Empty;

            if (m_armory.IsTroop(troopType) || m_armory.IsGeneral(troopType))
            {
                int troopLevel = Main.GetInstance().pm.GetTroopLevel(troopType);
                bool isUnlocked = Main.GetInstance().pm.IsTroopUnlocked(troopType);
                int level = isUnlocked ? troopLevel + 1 : 1;
                unitName = TroopConfig.GetDisplayName(troopType, level);
                spriteName = Util.GetUnitSpriteName(troopType, level);

                // For a locked unit this sets the name and sprite to the ones for level 1.
                if (!m_armory.pm.IsTroopUnlocked(troopType))
                {
                    unitName = TroopConfig.GetDisplayName(troopType, level);
                    spriteName = Util.GetUnitSpriteName(troopType, level);
                }
            }
            else if (m_armory.IsSpell(troopType))
            {
                // Spells use their config display name and their tag string as the sprite id.
                unitName = SpellConfig.Get(troopType).GetDisplayName();
                spriteName = Tag.GetStringFromTag(troopType);
            }
            
            researchSprite.SetUISpriteNameUsingXmlId(spriteName, false);
            researchSprite.MakePixelPerfectTimesPercent(1.5f);
            researchStatusLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("research_researching"),
                                        unitName, UIMarkup.GetTimeString(m_armory.GetResearchTimeLeft()));
        }
        else
        {
            if (m_category == CATEGORY_TROOPS)
            {
                researchStatusLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_choose_troop");
            }
            else if (m_category == CATEGORY_SPELLS)
            {
                researchStatusLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_choose_tactic");
            }
            else if (m_category == CATEGORY_GENERALS)
            {
                researchStatusLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_choose_general");
            }
        }

        UpdateFinishWin();
    }

    private void SetSelectedSprite()
    {
        troopsSelectedSprite.SetActive(false);
        spellsSelectedSprite.SetActive(false);
        generalsSelectedSprite.SetActive(false);

        switch(m_category)
        {
            case CATEGORY_TROOPS:
                troopsSelectedSprite.SetActive(true);
                break;
            case CATEGORY_SPELLS:
                spellsSelectedSprite.SetActive(true);
                break;
            case CATEGORY_GENERALS:
                generalsSelectedSprite.SetActive(true);
                break;
        }
    }

    /// <summary>
    /// Walks from the last child down, so removing a child never shifts the ones still to visit,
    /// then drops the stale controller references.
    /// </summary>
    private void ClearSlots()
    {
        for (int i = itemGrid.transform.childCount - 1; i >= 0; i--)
        {
            NGUITools.Destroy(itemGrid.transform.GetChild(i).gameObject);
        }
        m_slotControllers.Clear();
    }

    /// <summary>
    /// True only when the player's level of the nation's unique unit equals a fixed value per unit
    /// type: 3 for soldier, 2 for archer, 1 for cavalry, 100 for any other. A unique unit of 0
    /// means the nation has none, which returns false.
    /// </summary>
    private bool IsUniqueUnitUnlocked() {
        TagEnum nationTagEnum = m_armory.pm.GetNation ();
        NationConfig nationConfig = NationConfig.Get (nationTagEnum);

        TagEnum uniqueUnit = nationConfig.uniqueUnit;
        if (uniqueUnit == 0) {
            return false;
        }

        int currentLevel = m_armory.pm.GetTroopLevel(uniqueUnit);
        int maxLevel = 100;
        switch (uniqueUnit) {
        case TagEnum.soldier:
            maxLevel = 3;
            break;
        case TagEnum.archer:
            maxLevel = 2;
            break;
        case TagEnum.cavalry:
            maxLevel = 1;
            break;
        }
        // The test is equality, so an archer at level 2 returns true but at level 3 returns false.
        return (currentLevel == maxLevel);
        
    }
}
