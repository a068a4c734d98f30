/*
 * Button state for one spell in a selectable spell bar. It holds the spell tag, the count and the
 * selection flag, and UpdateUI turns them, together with SpellMgr's cooldown data, into sprites,
 * colours and labels. A slot whose name is TagEnum.NULL counts as empty and hides its icon and
 * count. The setters only store values; UpdateUI or UpdateSprite must be called to redraw.
 */
using UnityEngine;

public class SpellSlotController : MonoBehaviour
{
	public UISprite m_frontSprite;
	public UISprite m_BackSprite;
	public UILabel m_titleLabel;
	public UILabel m_countLabel;
	public UILabel m_cooldownLabel;
	public UISprite m_selectedSprite;
	public UISprite m_textbackSprite;
	
	/// <summary>
	/// m_troopGate is read from SpellConfig in Init and is not changed by SetName.
	/// </summary>
	private TagEnum m_name, m_troopGate;
    private int m_count;
	private bool m_isSelected;
	
	/// <summary>
	/// A slot starts with a count of 1 and unselected.
	/// </summary>
	public void Init(TagEnum spell)
	{
		m_name = spell;
		m_count = 1;
		m_isSelected = false;
		m_troopGate = SpellConfig.Get(spell).troopGate;		
	}
	
	public void SetName(TagEnum name)
	{
		m_name = name;
	}
	
	public TagEnum GetName()
	{
		return m_name;
	}
	
	public TagEnum GetTroopGate()
	{
		return m_troopGate;
	}
	
	public void SetCount(int count)
	{
		m_count = count;
	}
	
	public int GetCount()
	{
		return m_count;
	}
	
	public void SetSelected(bool isSelected)
	{
		m_isSelected = isSelected;	
	}
	
	void Update()
	{
		
	}
	
	public bool GetIsEnabled()
	{
		return m_name != TagEnum.NULL;
	}
	
	/// <summary>
	/// NGUI sends OnClick to the object; here it only redraws the slot, and selection changes
	/// through SetSelected.
	/// </summary>
	void OnClick()
	{
		UpdateUI();
	}
	
	public void UpdateUI()
	{
		SpellMgr spellMgr = SpellMgr.instance;

		bool onCooldown = spellMgr.OnCooldown(m_name);
        bool enabled = GetIsEnabled();
        
        m_frontSprite.gameObject.SetActive(enabled);
		m_titleLabel.gameObject.SetActive(false);
        m_countLabel.gameObject.SetActive(enabled);
        
        // A slot is usable when it has charges left and is off cooldown. Otherwise the icon is
        // dimmed to 75% grey at half alpha, the back uses the dead frame and the text backing
        // becomes opaque.
        bool useful = (m_count > 0 && !onCooldown);

        m_frontSprite.color = useful ? new Color(1,1,1,1) : new Color(.75f,.75f,.75f,.5f);
		m_BackSprite.color  = useful ? new Color(1,1,1,1) : new Color(1,1,1,1); 
        m_BackSprite.spriteName = useful ? "unitFrameButtonBlue186x256" : "unitFrameButton186x256Dead";
        m_textbackSprite.color = useful ? new Color(1,1,1,0) : new Color(1,1,1,1);

		// Fades the selection sprite in from alpha 0 to 1 over 0.05 seconds, only when the slot is
		// selected while the sprite is hidden, so a highlight already showing does not flash.
		if(m_isSelected && m_selectedSprite.gameObject.activeSelf == false)
        {
			Color color = m_selectedSprite.color;
			color.a = 1;
			TweenColor tween = TweenColor.Begin(m_selectedSprite.gameObject, .05f, color);
			color.a = 0;
			tween.from = color;
		}
        m_selectedSprite.gameObject.SetActive(m_isSelected);
        
		m_titleLabel.text = Tag.GetStringFromTag(m_name);
		m_countLabel.text = m_count.ToString();
		if(onCooldown)
		{
			m_cooldownLabel.gameObject.SetActive(true);
			m_cooldownLabel.text = UIMarkup.GetTimeString(spellMgr.CooldownRemaining(m_name));
		}
        else
        {
			m_cooldownLabel.gameObject.SetActive(false);
		}
        
        // Combat tactics never show a count.
        if (SpellConfig.Get(m_name).combatTactic)
        {
            m_countLabel.gameObject.SetActive(false);
		}
        else
        {
            m_countLabel.gameObject.SetActive(enabled);
		}
	}

	/// <summary>
	/// The icon is looked up by the spell tag's string; an empty slot keeps its current sprite.
	/// </summary>
	public void UpdateSprite()
	{
		if(m_name != TagEnum.NULL)
		{
			m_frontSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(m_name));
		}
	}
}
