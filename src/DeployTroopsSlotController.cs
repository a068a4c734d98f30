/*
 * Drives one deploy button in the battle bar, which can hold a troop, a spell, donated troops, a
 * mercenary army or a general. The owner fills it through the setters and flags, then calls
 * UpdateSprite for the icon and UpdateUI for colours, cooldown and selection, which ends in
 * UpdateLabels. Each frame, Update recomputes the alive count for the slot's kind. It redraws the
 * labels when that count changes, or on every frame while the defensive bonus is on. A slot counts
 * as enabled only while its name is non-null, and Reset returns it to that empty state.
 */
using UnityEngine;

public class DeployTroopsSlotController : MonoBehaviour
{
	public UISprite m_frontSprite;
    public UISprite m_BackSprite;
	public UILabel m_titleLabel;
	public UILabel m_countLabel;	
    public UILabel m_aliveLabel;
    public UISprite m_aliveLabelback;
	public UISprite m_selectedSprite;
    public UILabel m_cooldownLabel;
	
    public bool IsSpell { get; set; }
    public bool IsDonatedTroops { get; set; }
    public bool IsMercenaryArmy { get; set; }
    public bool IsGeneral { get; set; }
	
	private string m_name;
	private TagEnum m_type;
	private int m_level;
	private int m_count;
    private int m_storedAlive;
	private bool m_isSelected;
	
    public void Init()
	{
		if (m_frontSprite == null || m_titleLabel == null || m_countLabel == null || m_selectedSprite == null)
		{
			Debug.LogError("The code is looking for a UIElement that it can't find.");
		}
		
        m_name = null;
        m_type = TagEnum.NULL;
		m_level = 0;
		m_count = 0;
        // m_type was just set to NULL, so this stores the active count for the NULL type.
        m_storedAlive = Main.GetInstance().battleMgr.GetActiveTroopCount(m_type);
		m_isSelected = false;
	}
	
    public void Reset()
    {
        SetName(null);
        SetCount(0);
        SetSelected(false);
        IsSpell = false;
        IsDonatedTroops = false;
        IsMercenaryArmy = false;
        IsGeneral = false;
        // UpdateUI runs while m_type still holds the previous type; m_type and m_storedAlive are
        // cleared only after it.
        UpdateUI();
        m_type = TagEnum.NULL;
        m_storedAlive = 0;
    }
   

    public void Update()
	{
        // The kind is checked in a fixed order: mercenary, then donated, then spell, then plain
        // troop type. A slot with several flags set uses the first match.
        int count = 0;

        if (this.IsMercenaryArmy)
        {
            // The mercenary count sums active counts over every active troop type whose configured
            // type is mercenary.
            foreach (var t in Main.GetInstance().battleMgr.GetActiveTroopTypes())
            {
                if (TroopConfig.GetType(t) == TagEnum.mercenary)
                {
                    count += Main.GetInstance().battleMgr.GetActiveTroopCount(t);
                }
            }
        }
        else if (this.IsDonatedTroops)
        {
			count = Main.GetInstance().battleMgr.GetActiveDonatedCount();
        }
        else if (this.IsSpell)
        {
            // Spells count their summoned units, looked up by the tag parsed from the slot name.
            count = Main.GetInstance().battleMgr.GetActiveSummonedCount(Tag.GetTagFromString(this.m_name));
        }
        else 
        { 
            count = Main.GetInstance().battleMgr.GetActiveTroopCount(m_type); 
        }

        // Labels are redrawn only when the alive count changes. The new count is stored after the
        // redraw.
        if (m_storedAlive != count)
        {
            UpdateLabels();
            m_storedAlive = count;
        }
        else if(Main.GetInstance().battleMgr.GetDefensiveBonus() == true)
        {
            UpdateLabels();
        }
		
	}
	
	public void SetName(string name) { m_name = name; }
	public void SetType(TagEnum type) { m_type = type; }	
	public void SetLevel(int level) { m_level = level; }
	public void SetCount(int count) { m_count = count; }
	
	public int GetCount() { return m_count; }
	public string GetName() { return m_name; }
	public TagEnum GetTagType() { return m_type; }	
	public int GetLevel() { return m_level; }	

	public bool GetIsEnabled() { return m_name != null; }
    
    public void SetSelected(bool isSelected){m_isSelected = isSelected;}
	
	/// <summary>
	/// A click only redraws the slot; the selection state itself changes through SetSelected.
	/// </summary>
	private void OnClick()
	{
		UpdateUI();
	}
	
	public void UpdateUI()
	{
		bool isEnabled = GetIsEnabled();
		
        m_BackSprite.gameObject.SetActive(isEnabled);
		m_frontSprite.gameObject.SetActive(isEnabled);
		// The title label is always hidden, although its text is still set further down.
		m_titleLabel.gameObject.SetActive(false);

        // A slot is available while it has units left to deploy; a spell must also be off
        // cooldown.
        bool isAvailable = m_count > 0;

        if (this.IsSpell)
        {
            bool onCooldown = SpellMgr.instance.OnCooldown(m_type);

            isAvailable = m_count > 0 && !onCooldown;

            if (onCooldown == true)
            {
                m_cooldownLabel.gameObject.SetActive(true);
                // The cooldown label shows the spell's remaining time only while it is cooling
                // down.
                m_cooldownLabel.text = UIMarkup.GetTimeString(SpellMgr.instance.CooldownRemaining(m_type));
            }
            else
            {
                m_cooldownLabel.gameObject.SetActive(false);
            }


        }
        // IsGeneral is switched on here when the troop's configured type is general. Nothing here
        // switches it off; only Reset does.
        if (GetTagType() != TagEnum.NULL)
        {
            if (TroopConfig.GetType(GetTagType()) == TagEnum.general)
            {
                IsGeneral = true;
            }
        }
        m_frontSprite.color = isAvailable ? new Color(1, 1, 1, 1) : new Color(0.75f, 0.75f, 0.75f, 0.5f);
		m_countLabel.color = isAvailable ? new Color(1.0f, 0.988f, 0.835f, 1) : new Color(0.5f, 0.5f, 0.5f, 1);
        // Both back colours are white, so the available and used look of the back comes from the
        // sprite swap below.
        m_BackSprite.color = isAvailable ? new Color(1, 1, 1, 1) : new Color(1f, 1f, 1f, 1f);
		
        m_BackSprite.spriteName = isAvailable ? "unitFrameButtonRed186x256" : "unitFrameButton186x256Dead";
		
		// The flash plays only when the slot turns selected while the marker is still hidden,
		// fading its alpha from 0 to 1 over 0.05 s.
		if (m_isSelected && !m_selectedSprite.gameObject.activeSelf)
		{
			Color colorFlash = m_selectedSprite.color;
			colorFlash.a = 1;
			TweenColor t = TweenColor.Begin(m_selectedSprite.gameObject, 0.05f, colorFlash);
			colorFlash.a = 0;
			t.from = colorFlash;
		}
		
		m_selectedSprite.gameObject.SetActive(m_isSelected);
		
		m_titleLabel.text = m_name;
		
		UpdateLabels();
	}
	
	public void UpdateLabels()
	{
        // Branches are tried in order: general, donated, mercenary, any slot with units left,
        // spell, troops alive on the field, spent but enabled, and disabled.
        if (IsGeneral)
        {
            // Once no generals are left to deploy, the slot shows the alive count. It is grey when
            // none are alive and the slot is enabled, green under the defensive bonus, and yellow
            // otherwise.
            if (m_count <= 0)
            {
                m_countLabel.text = string.Empty;

                if ((m_count == 0) && (Main.GetInstance().battleMgr.GetActiveTroopCount(m_type) == 0) && GetIsEnabled())
                {
                    m_aliveLabel.color = new Color32(100, 100, 100, 205);
                }
                else
                {
                    if (Main.GetInstance().battleMgr.GetDefensiveBonus() == true)
                    {
                        m_aliveLabel.color = new Color32(109, 240, 62, 255);
                    }
                    else
                    {
                        m_aliveLabel.color = new Color32(255, 240, 62, 255);
                    }
                }
                m_aliveLabel.text = Main.GetInstance().battleMgr.GetActiveTroopCount(m_type).ToString();
                m_aliveLabelback.gameObject.SetActive(true);
            }
            else
            {
                // While generals are still left to deploy, both labels are blank and their backing
                // is hidden.
                m_countLabel.text = string.Empty;
                m_aliveLabel.text = string.Empty;
                m_aliveLabelback.gameObject.SetActive(false);
            }
        }
		else if (IsDonatedTroops == true)
		{
			// Donated troops follow the general pattern but never turn green.
			int count = Main.GetInstance().battleMgr.GetActiveDonatedCount();

			if (m_count <= 0)
			{
				m_countLabel.text = string.Empty;
				
				if ((m_count == 0) && (count == 0) && GetIsEnabled())
				{
					m_aliveLabel.color = new Color32(100, 100, 100, 205);
				}
				else
				{
					m_aliveLabel.color = new Color32(255, 240, 62, 255);
				}
				m_aliveLabel.text = count.ToString();
				m_aliveLabelback.gameObject.SetActive(true);
			}
			else
			{
				m_countLabel.text = string.Empty;
				m_aliveLabel.text = string.Empty;
				m_aliveLabelback.gameObject.SetActive(false);
			}
		}
        else if (this.IsMercenaryArmy == true)
        {
            // The mercenary total is computed in the same way as in Update.
            int count = 0;

            foreach (var t in Main.GetInstance().battleMgr.GetActiveTroopTypes())
            {
                if (TroopConfig.GetType(t) == TagEnum.mercenary)
                {
                    count += Main.GetInstance().battleMgr.GetActiveTroopCount(t);
                }
            }

            if (m_count <= 0)
            {
                m_countLabel.text = string.Empty;

                if ((m_count == 0) && (count == 0) && GetIsEnabled())
                {
                    m_aliveLabel.color = new Color32(100, 100, 100, 205);
                }
                else
                {
                    m_aliveLabel.color = new Color32(255, 240, 62, 255); 
                }
                m_aliveLabel.text = count.ToString();
                m_aliveLabelback.gameObject.SetActive(true);
            }
            else
            {
                m_countLabel.text = string.Empty;
                m_aliveLabel.text = string.Empty;
                m_aliveLabelback.gameObject.SetActive(false);
            }
        }

        else if (m_count > 0)
        {
            // Any kind not handled above that still has units shows its remaining count instead of
            // an alive count.
            m_countLabel.text = m_count.ToString();
            m_aliveLabel.text = string.Empty;
            m_aliveLabelback.gameObject.SetActive(true);
        }
        else if (IsSpell)
        {
            // A spent spell shows how many of its summoned units are alive, grey when there are
            // none.
            int count = Main.GetInstance().battleMgr.GetActiveSummonedCount(Tag.GetTagFromString(this.m_name));
            m_countLabel.text = string.Empty;

            if ((m_count == 0) && (count == 0) && GetIsEnabled())
            {
                m_aliveLabel.color = new Color32(100, 100, 100, 205);
            }
            else
            {
                m_aliveLabel.color = new Color32(255, 240, 62, 255);
            }

            m_aliveLabel.text = count.ToString();
            m_aliveLabelback.gameObject.SetActive(true);
        }
        else if (Main.GetInstance().battleMgr.GetActiveTroopCount(m_type) > 0)
        {
            m_countLabel.text = string.Empty;

			if (Main.GetInstance().battleMgr.GetDefensiveBonus() == true)
			{
				m_aliveLabel.color = new Color32(109, 240, 62, 255);
			}
			else
			{
				m_aliveLabel.color = new Color32(255, 240, 62, 255);
			}
			m_aliveLabel.text = Main.GetInstance().battleMgr.GetActiveTroopCount(m_type).ToString();
			m_aliveLabelback.gameObject.SetActive(true);
        }
		else if ((m_count == 0) && (Main.GetInstance().battleMgr.GetActiveTroopCount(m_type) == 0) && GetIsEnabled())
		{
			m_countLabel.text = string.Empty;
			
			if (Main.GetInstance().battleMgr.GetDefensiveBonus() == true)
			{
				m_aliveLabel.color = new Color32(109, 240, 62, 255);
			}
			else
			{
				m_aliveLabel.color = new Color32(255, 240, 62, 255);
			}
			m_aliveLabel.text = Main.GetInstance().battleMgr.GetActiveTroopCount(m_type).ToString();
			m_aliveLabelback.gameObject.SetActive(true);
		}
        else if (!GetIsEnabled())
        {
            m_countLabel.text = string.Empty;
            m_aliveLabel.text = string.Empty;
            m_aliveLabelback.gameObject.SetActive(false);
        }
        else
        {
            m_countLabel.text = string.Empty;
            m_aliveLabel.text = string.Empty;
            m_aliveLabelback.gameObject.SetActive(false);
        }
	}
	
	public void UpdateSprite()
    {
        // Empty slots keep whatever icon they had.
        if(m_name != null)
        {
            if(IsDonatedTroops == true)
            {            
                m_frontSprite.SetUISpriteNameUsingXmlId(Main.GetInstance().pm.GetAllianceCrestSprite());
                WinMgr.MakePixelPerfectTimesPercent(m_frontSprite, 1.0f);
            }
            else if (this.IsMercenaryArmy == true)
            {
                m_frontSprite.SetUISpriteNameUsingXmlId("mercenary_army");
                WinMgr.MakePixelPerfectTimesPercent(m_frontSprite, 1.0f);
            }
            else if(IsSpell == true)
            {
                m_frontSprite.SetUISpriteNameUsingXmlId(m_name);
                WinMgr.MakePixelPerfectTimesPercent(m_frontSprite, 1.0f);
            }
            else
            {
                // convert enum type to sprite
                int unitLvl = Main.GetInstance().pm.GetTroopLevel(Tag.GetTagFromString(this.m_name));
                string UnitImageName = Util.GetUnitSpriteName(m_type, unitLvl); 

                m_frontSprite.SetUISpriteNameUsingXmlId(UnitImageName);
                WinMgr.MakePixelPerfectTimesPercent(m_frontSprite, 1.0f);
            }
        }

    }
}
