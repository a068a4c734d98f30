/*
 * Shows one nation's details and lets the player choose it. SetNation fills the title, the unique
 * unit sprite and text, the bonus list and the description, and stores the nation together with an
 * optional callback that the select button later uses. Init must run first to set up the bonus
 * list, the modal close and the select handler.
 */
using UnityEngine;
using System.Collections.Generic;

public class NationInfoWinController : MonoBehaviour {
	public UILabel titleLabel;
	public UISprite unitSprite;
	public UILabel uniqueUnitLabel;
	public GameObject closeButton;
	public GameObject selectButton;
	public UILabel alreadySelectedLabel;
	public UILabel nationBodyLabel;
	public KeyValuePairListController nationBonusListController;

	private TagEnum m_nation;
	/// <summary>
	/// When not null, this receives the chosen nation in place of a direct SetNation call on the
	/// player model.
	/// </summary>
	private System.Action<TagEnum> m_callback;

	public void Init()
	{
		nationBonusListController.Init();
		WinMgr.ModalInitHelper(this.gameObject, closeButton, null);
		
		InputHandler ih = selectButton.AddComponent("InputHandler") as InputHandler;
		// After choosing, the state is saved and both this window and the nation select window are
		// hidden.
		ih.OnClickEventCallback += delegate ()
		{
			DBG.AddEventHistory("nation_select_choose: " + m_nation);
			if (m_callback == null) {
				Main.GetInstance().pm.SetNation(m_nation, true);
			} else {
				m_callback(m_nation);
			}
			Main.GetInstance().SavePlayerState();
			WinMgr.GetInstance().HideNationInfoWin();
			WinMgr.GetInstance().HideNationSelect();
		};
	}

	public void SetNation(TagEnum nation, System.Action<TagEnum> callback)
	{
		m_nation = nation;
		m_callback = callback;

		titleLabel.text = NationConfig.Get(m_nation).GetDisplayName();

		DeltaConfig deltaConfig = NationConfig.Get(m_nation).bonusTroops;
		TagEnum bonusTag = deltaConfig.tag;
		string ss = Util.GetUnitSpriteName(bonusTag, 1, string.Empty);
		unitSprite.SetUISpriteNameUsingXmlId(ss, false);
		uniqueUnitLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_unique_unit"), TroopConfig.GetDisplayName(bonusTag));

		nationBonusListController.gameObject.SetActive(true);
		List<KeyValuePair<string, string>> activeBonuses = new List<KeyValuePair<string, string>>();
		
		NationConfig nConfig = NationConfig.Get(m_nation);
		if (nConfig != null) {
			// Each delta becomes one tag/value row. The sign flags add + or -, the amount is
			// delimited, and the percent flag appends %, so a positive percent delta of 10 reads
			// +10%. An activation delta replaces the text with a localized label.
			foreach (DeltaConfig dc in nConfig.nonPersistentPlayerDeltas) {
				string numberString = string.Empty;
				if (dc.isPositive) {
					numberString += "+";
				}
				if (dc.isNegative) {
					numberString += "-";
				}
				
				numberString += NumericFormatter.ToDelimitedString(dc.GetAmount());
				
				if (dc.isPercent) {
					numberString += "%";
				}

				if (dc.isActivation) {
					numberString = Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_power_active");
				}
				
				KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(dc.tag.ToString(), numberString);
				activeBonuses.Add(kvp);
			}
		}

		nationBonusListController.SetData(activeBonuses);
		nationBodyLabel.text = NationConfig.Get(m_nation).GetDescription();

		UpdateUI();
	}

	/// <summary>
	/// The select button is hidden once the player model reports a desired nation as selected.
	/// </summary>
	public void UpdateUI() {
		if (Main.GetInstance().pm.HasSelectedDesiredNation()) {
			selectButton.SetActive(false);
			alreadySelectedLabel.gameObject.SetActive(false);
		} else {
			selectButton.SetActive(true);
			alreadySelectedLabel.gameObject.SetActive(false);
		}
	}
}
