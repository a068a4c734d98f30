/*
 * Represents one choosable general in the combat test army configuration window. Initialization
 * waits for the managers, parses the per-level config nodes to find the age at which level 1
 * unlocks, and fills the labels, or shows "None" for the empty choice. A click closes the select
 * window and hands the key and config to that window's general slot, which rebuilds its own level
 * data and refreshes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class CombatTestArmyConfigSelectGeneralSlotController : MonoBehaviour
{
	public UILabel titleLabel;

	public UILabel levelLabel;

	private TagEnum m_key;

	private int m_unlockAge;

	/// <summary>
	/// Maps each level number to its (age, type) pair from the config.
	/// </summary>
	private Dictionary<int, KeyValuePair<int, TagEnum>> m_levelInfo;

	private XmlNodeList m_config;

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

	public void Init(TagEnum key, XmlNodeList config)
	{
		m_isInitializing = true;
		Main.GetInstance().StartCoroutine(_Init(key, config));
	}

	private IEnumerator _Init(TagEnum key, XmlNodeList config)
	{
		while (Main.GetInstance().troopMgr == null || Main.GetInstance().miscMessagesMgr == null || Main.GetInstance().pm == null)
		{
			yield return 0;
		}
		m_key = key;
		if (key != TagEnum.none)
		{
			m_config = config;
			m_levelInfo = new Dictionary<int, KeyValuePair<int, TagEnum>>();
			foreach (XmlNode levelConfig in config)
			{
				int value = int.Parse(levelConfig.Attributes["level"].Value);
				int value2 = int.Parse(levelConfig.Attributes["age"].Value);
				// A node without a type attribute gets tag value 0.
				TagEnum value3 = (TagEnum)((levelConfig.Attributes["type"] == null) ? 0 : Tag.GetTagFromString(levelConfig.Attributes["type"].Value));
				m_levelInfo[value] = new KeyValuePair<int, TagEnum>(value2, value3);
				// The age of level 1 is the unlock age shown on levelLabel.
				if (value == 1)
				{
					m_unlockAge = value2;
				}
			}
			titleLabel.text = TroopConfig.GetDisplayName(m_key, Main.GetInstance().pm.GetNation(), 1);
			levelLabel.text = "Unlocks in the " + Age.GetAgeName(m_unlockAge);
		}
		else
		{
			titleLabel.text = "None";
			levelLabel.gameObject.SetActive(false);
		}
		m_isInitialized = true;
		yield return 0;
	}

	private void OnClick()
	{
		CombatTestArmyConfigWinController combatTestArmyConfigWinController = WinMgr.GetInstance().combatTestArmyConfigWin;
		combatTestArmyConfigWinController.selectGeneralWin.SetActive(false);
		if (m_key == TagEnum.none)
		{
			combatTestArmyConfigWinController.generalSlot.Set(TagEnum.general, TagEnum.none, null);
		}
		else
		{
			combatTestArmyConfigWinController.generalSlot.Set(TagEnum.general, m_key, m_config);
		}
		combatTestArmyConfigWinController.generalSlot.UpdateUI();
	}
}
