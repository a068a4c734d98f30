/*
 * Holds one troop, general, mercenary or spell entry in the combat test army configuration window,
 * together with its level and quantity. Init and Set both parse per-level config nodes into
 * m_levelInfo keyed by level number. Only Init attaches the four button handlers, and Update adds
 * repeated steps while the quantity buttons are held. UpdateUI writes the labels for the slot's
 * type and then has the owning window refresh its cap label.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class CombatTestArmyConfigSlotController : MonoBehaviour
{
	public UILabel titleLabel;

	public UILabel quantityLabel;

	public GameObject increaseQuantityButton;

	public GameObject decreaseQuantityButton;

	public UILabel levelLabel;

	public GameObject increaseLevelButton;

	public GameObject decreaseLevelButton;

	public TagEnum m_type;

	public TagEnum m_key;

	public int m_level;

	public int m_quantity;

	/// <summary>
	/// Maps each level number to its unlock age and type tag; for mercenary slots the type tag is
	/// the mercenary key.
	/// </summary>
	private Dictionary<int, KeyValuePair<int, TagEnum>> m_levelInfo;

	private bool m_isInitialized;

	private bool m_isInitializing;

	public bool IsInitialized()
	{
		return m_isInitialized;
	}

	public bool IsInitializing()
	{
		return m_isInitializing;
	}

	public void CancelInitializing()
	{
		m_isInitializing = false;
	}

	public void Init(TagEnum type, TagEnum key, XmlNodeList config)
	{
		m_isInitializing = true;
		Main.GetInstance().StartCoroutine(_Init(type, key, config));
	}

	private IEnumerator _Init(TagEnum type, TagEnum key, XmlNodeList config)
	{
		while (Main.GetInstance().miscMessagesMgr == null)
		{
			yield return 0;
		}
		m_type = type;
		m_key = key;
		m_level = 1;
		m_quantity = 0;
		// With a null config, any earlier m_levelInfo is kept.
		if (config != null)
		{
			m_levelInfo = new Dictionary<int, KeyValuePair<int, TagEnum>>();
			foreach (XmlNode levelConfig in config)
			{
				int value = int.Parse(levelConfig.Attributes["level"].Value);
				int value2 = int.Parse(levelConfig.Attributes["age"].Value);
				TagEnum value3 = (TagEnum)((levelConfig.Attributes["type"] == null) ? 0 : Tag.GetTagFromString(levelConfig.Attributes["type"].Value));
				m_levelInfo[value] = new KeyValuePair<int, TagEnum>(value2, value3);
			}
		}
		InputHandler increaseQuantityIH = increaseQuantityButton.AddComponent("InputHandler") as InputHandler;
		increaseQuantityIH.OnClickEventCallback += delegate
		{
			m_quantity++;
			UpdateUI();
		};
		InputHandler decreaseQuantityIH = decreaseQuantityButton.AddComponent("InputHandler") as InputHandler;
		decreaseQuantityIH.OnClickEventCallback += delegate
		{
			// Quantity never goes below zero.
			if (m_quantity > 0)
			{
				m_quantity--;
			}
			UpdateUI();
		};
		InputHandler increaseLevelIH = increaseLevelButton.AddComponent("InputHandler") as InputHandler;
		increaseLevelIH.OnClickEventCallback += delegate
		{
			if (m_key != TagEnum.none)
			{
				// Caps the level at the number of parsed entries, which assumes levels are
				// numbered 1 to Count; with 4 entries the level stops at 4.
				if (m_level < m_levelInfo.Count)
				{
					m_level++;
				}
				UpdateUI();
			}
		};
		InputHandler decreaseLevelIH = decreaseLevelButton.AddComponent("InputHandler") as InputHandler;
		decreaseLevelIH.OnClickEventCallback += delegate
		{
			if (m_key != TagEnum.none)
			{
				if (m_level > 1)
				{
					m_level--;
				}
				UpdateUI();
			}
		};
		m_isInitialized = true;
		yield return 0;
	}

	/// <summary>
	/// Resets level to 1 and quantity to 0 and re-parses the config as _Init does, without adding
	/// button handlers; callers follow it with UpdateUI to refresh the labels.
	/// </summary>
	public void Set(TagEnum type, TagEnum key, XmlNodeList config)
	{
		m_type = type;
		m_key = key;
		m_level = 1;
		m_quantity = 0;
		if (config != null)
		{
			m_levelInfo = new Dictionary<int, KeyValuePair<int, TagEnum>>();
			foreach (XmlNode item in config)
			{
				int value = int.Parse(item.Attributes["level"].Value);
				int value2 = int.Parse(item.Attributes["age"].Value);
				TagEnum value3 = (TagEnum)((item.Attributes["type"] == null) ? 0 : Tag.GetTagFromString(item.Attributes["type"].Value));
				m_levelInfo[value] = new KeyValuePair<int, TagEnum>(value2, value3);
			}
		}
	}

	/// <summary>
	/// Returns the unlock age of the level above, or -1 when the key is none or no such level
	/// exists.
	/// </summary>
	public int GetNextLevelAge()
	{
		if (m_key != TagEnum.none && m_levelInfo.ContainsKey(m_level + 1))
		{
			return m_levelInfo[m_level + 1].Key;
		}
		return -1;
	}

	public int GetPreviousLevelAge()
	{
		if (m_key != TagEnum.none && m_levelInfo.ContainsKey(m_level - 1))
		{
			return m_levelInfo[m_level - 1].Key;
		}
		return -1;
	}

	/// <summary>
	/// Each frame, a ButtonRepeater that reports a click as ready adds one more step, so holding a
	/// button keeps changing the quantity; the decrease button must also report being pressed.
	/// </summary>
	private void Update()
	{
		if (!m_isInitialized)
		{
			return;
		}
		ButtonRepeater component = increaseQuantityButton.GetComponent<ButtonRepeater>();
		if (component.IsClickReady())
		{
			component.RegisterClick();
			m_quantity++;
			UpdateUI();
		}
		ButtonRepeater component2 = decreaseQuantityButton.GetComponent<ButtonRepeater>();
		if (component2.IsPressed() && component2.IsClickReady())
		{
			component2.RegisterClick();
			if (m_quantity > 0)
			{
				m_quantity--;
			}
			UpdateUI();
		}
	}

	public void UpdateUI()
	{
		switch (m_type)
		{
		case TagEnum.troop:
		{
			string displayName2 = TroopConfig.GetDisplayName(m_key, m_level);
			titleLabel.text = displayName2;
			quantityLabel.text = m_quantity.ToString();
			// Reads the entry for the current level, so m_levelInfo must contain it.
			levelLabel.text = Age.GetAgeName(m_levelInfo[m_level].Key);
			break;
		}
		case TagEnum.general:
		{
			if (m_key != TagEnum.none)
			{
				string displayName = TroopConfig.GetDisplayName(m_key, m_level);
				titleLabel.text = displayName;
				levelLabel.text = Age.GetAgeName(m_levelInfo[m_level].Key) + " (" + m_level + ")";
			}
			else
			{
				titleLabel.text = "None";
			}
			break;
		}
		case TagEnum.mercenary:
		{
			// The title comes from the current level's type tag rather than m_key, always at
			// display level 1.
			string displayName3 = TroopConfig.GetDisplayName(GetMercenaryKey(), 1);
			titleLabel.text = displayName3;
			quantityLabel.text = m_quantity.ToString();
			levelLabel.text = Age.GetAgeName(m_levelInfo[m_level].Key);
			break;
		}
		case TagEnum.spell:
			titleLabel.text = SpellConfig.Get(m_key).GetDisplayName() + " (Level " + m_level + ")";
			quantityLabel.text = m_quantity.ToString();
			levelLabel.text = Age.GetAgeName(m_levelInfo[m_level].Key);
			break;
		}
		WinMgr.GetInstance().combatTestArmyConfigWin.UpdateCapLabel();
	}

	public TagEnum GetMercenaryKey()
	{
		return m_levelInfo[m_level].Value;
	}

	public Dictionary<int, KeyValuePair<int, TagEnum>> GetLevelInfo()
	{
		return m_levelInfo;
	}

	/// <summary>
	/// Resets level and quantity only; type, key and level data stay as they are, and the labels
	/// are not refreshed.
	/// </summary>
	public void Clear()
	{
		m_level = 1;
		m_quantity = 0;
	}
}
