/*
 * Shows one army entry in a grid as a sprite, a count label and a text backing, and opens an info
 * window matched to the entry's kind when clicked. The owner sets the name, type, count and the
 * IsSpell, IsDonatedTroops and IsMercenaryArmy flags, then calls UpdateUI, which shows or hides
 * the parts and picks the sprite. A null name marks the slot as empty, and an empty slot hides its
 * sprite, count and backing. Init must run first, since it clears the state and attaches the click
 * handler.
 */
using UnityEngine;

public class DisplayTroopsSlotController : MonoBehaviour
{
	public UISprite m_frontSprite;
	public UILabel m_titleLabel;
	public UILabel m_countLabel;
	public UISprite m_textBackSprite;
	
	/// <summary>
	/// Null means the slot is empty; GetIsEnabled and UpdateSprite both test it.
	/// </summary>
	private string m_name = null;
	/// <summary>
	/// Chooses which info window a click opens; TagEnum.NULL makes a click do nothing.
	/// </summary>
	private TagEnum m_type = TagEnum.NULL;
	private int m_count = 0;

	public GameObject panelButton;

	public bool IsSpell
	{
		get;
		set;
	}

	public bool IsDonatedTroops
	{
		get;
		set;
	}

	public bool IsMercenaryArmy
	{
		get;
		set;
	}

	private int m_storedAlive = 0;

	public void Init()
	{
		// This only logs the missing reference, and Init carries on.
		if (m_frontSprite == null ||
		    m_titleLabel == null ||
		    m_countLabel == null)
		{
			Debug.LogError("The code is looking for a UIElement that it can't find."); 
		}
		
		m_name = null;
		m_type = TagEnum.NULL;
		m_count = 0;

		// The handler is added only when panelButton has no InputHandler yet, so calling Init
		// again does not stack a second click callback.
		if (panelButton.GetComponent<InputHandler>() == null)
		{
			var ih = panelButton.AddComponent("InputHandler") as InputHandler;
			// The delegate reads m_type and m_name at click time, so it follows whatever SetName
			// and SetType last stored.
			ih.OnClickEventCallback += delegate()
			{
				if (m_type == TagEnum.NULL)
				{
					return;
				}
				if (m_type == TagEnum.spell)
				{
					var tag = Tag.GetTagFromString(m_name);
					// Spell names containing "summon" open the army marker window with the parsed
					// tag; other spells open the spell window at the level SpellMgr reports for
					// that tag.
					bool isSummon = m_name.Contains("summon");
					if (isSummon)
					{
						WinMgr.GetInstance().ShowArmyMarkerInfoWin(tag);
					}
					else
					{
						int spellLevel = SpellMgr.instance.GetSpellLevel(tag);
						WinMgr.GetInstance().ShowSpellInfoWin(tag, spellLevel);
					}
				}
				else if (m_type == TagEnum.mercenary_army)
				{
					// Mercenary and donated entries pass the type itself rather than a tag parsed
					// from the name, because their names are set from localized text.
					WinMgr.GetInstance().ShowArmyMarkerInfoWin(m_type);
				}
				else if (m_type == TagEnum.donated_troops)
				{
					WinMgr.GetInstance().ShowArmyMarkerInfoWin(m_type);
				}
				else
				{
					// Any other type is treated as a troop, and its config is looked up by that
					// type.
					TroopConfig info = TroopConfig.Get(m_type);
					WinMgr.GetInstance().ShowTroopInfoWin(info, 0, TagEnum.NULL);
				}
			};
		}
	}
	
	public void SetName(string name)
	{
		m_name = name;
	}
	
	public void SetType(TagEnum type)
	{
		m_type = type;
	}
	
	public void SetCount(int count)
	{
		m_count = count;
	}
	
	public int GetCount()
	{
		return m_count;
	}

	public string GetName()
	{
		return m_name;
	}
	
	public TagEnum GetTagType()
	{
		return m_type;
	}
	
	/// <summary>
	/// A slot counts as enabled once it has a name; the count is not checked, so a named slot with
	/// a count of 0 still shows.
	/// </summary>
	public bool GetIsEnabled()
	{
		return m_name != null;
	}

	void OnClick()
	{
		UpdateUI();
	}
	
	public void UpdateUI()
	{
		bool isEnabled = GetIsEnabled();
		
		m_frontSprite.gameObject.SetActive(isEnabled);
		// The title label is always hidden, even though its text is still set below.
		m_titleLabel.gameObject.SetActive(false);
		m_countLabel.gameObject.SetActive(isEnabled);
		m_textBackSprite.gameObject.SetActive(isEnabled);

		// Counts of zero or less tint the sprite grey. For example, a count of 0 gives (0.5, 0.5,
		// 0.5, 1) and a count of 3 gives white.
		bool canShow = m_count > 0;

		m_frontSprite.color = canShow? new Color(1f, 1f, 1f, 1f) : new Color(0.5f, 0.5f, 0.5f, 1f);

		m_titleLabel.text = m_name;

		UpdateCount();

		UpdateSprite();
	}
	
	public void UpdateCount()
	{
		// For example, a count of 12 shows as "[x]12".
		m_countLabel.text = "[x]" + m_count.ToString();
	}
	
	public void UpdateSprite()
	{
		// An empty slot keeps its last sprite, but UpdateUI has already hidden it.
		if (m_name != null)
		{
			// The flags are checked in this order, so a slot with several flags set takes the
			// first match: donated, then mercenary, then spell.
			if(IsDonatedTroops)
			{
				Extensions.SetUISpriteNameUsingXmlId(m_frontSprite, Main.GetInstance().pm.GetAllianceCrestSprite());
				WinMgr.MakePixelPerfectTimesPercent(m_frontSprite, 1.2f);
			}
			else if(IsMercenaryArmy)
			{
				Extensions.SetUISpriteNameUsingXmlId(m_frontSprite, "mercenary_army");
				WinMgr.MakePixelPerfectTimesPercent(m_frontSprite, 1.2f);
			}
			else if (IsSpell)
			{
				Extensions.SetUISpriteNameUsingXmlId(m_frontSprite, m_name);
				WinMgr.MakePixelPerfectTimesPercent(m_frontSprite, 1.2f);
			}
			else
			{
				// The troop sprite depends on m_type and on the player's level for the troop whose
				// tag is parsed from the name.
				var tag = Tag.GetTagFromString(m_name);
				var level = Main.GetInstance().pm.GetTroopLevel(tag);
				var name = Util.GetUnitSpriteName(m_type, level, string.Empty);
				Extensions.SetUISpriteNameUsingXmlId(m_frontSprite, name);
				WinMgr.MakePixelPerfectTimesPercent(m_frontSprite, 1.2f);
			}
		}
	}
	
	public void RepositionRefresh()
	{
		// Every part is switched off and then set to match GetIsEnabled, so each one is
		// re-activated after the grid moves the slot.
		m_frontSprite.gameObject.SetActive(false);
		m_countLabel.gameObject.SetActive(false);
		m_textBackSprite.gameObject.SetActive(false);

		bool isEnabled = GetIsEnabled();

		m_frontSprite.gameObject.SetActive(isEnabled);
		m_countLabel.gameObject.SetActive(isEnabled);
		m_textBackSprite.gameObject.SetActive(isEnabled);
	}
}
