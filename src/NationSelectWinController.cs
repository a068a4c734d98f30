/*
 * Drives a window where the player browses seven nations and confirms one, either as a first pick
 * or, in revolution mode, as a paid change away from the current nation. Init wires the buttons
 * and fills static labels. OnEnable then preselects a nation through OnClickedNation, which calls
 * HandleNationUpdate to fill the detail pane and then highlights the matching tab and background.
 * The chosen nation stays in m_nation until the confirm popup's yes action runs SelectNation,
 * which passes it to m_callback if one is set or else sets it on the player directly.
 * SetRevolution has to be called before the window is enabled, because OnEnable reads the flag to
 * choose its path.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class NationSelectWinController:MonoBehaviour
{
	public GameObject nationsWin;
	public GameObject closeButton;
	public GameObject chinaButton;
	public GameObject englandButton;
	public GameObject franceButton;
	public GameObject germanyButton;
	public GameObject greeceButton;
	public GameObject japanButton;
	public GameObject romeButton;
	public GameObject selectNationButton;
	public GameObject[] tabButtons;
	public GameObject[] nationBackgrounds;
	public GameObject reqWin;
	public UILabel chinaTitle;
	public UILabel englandTitle;
	public UILabel franceTitle;
	public UILabel germanyTitle;
	public UILabel greeceTitle;
	public UILabel japanTitle;
	public UILabel romeTitle;
	public UILabel windowTitle;
	public UILabel selectNationButtonTitle;
	public UISprite bodyUnitSprite;
	public UILabel chinaDescription;
	public UILabel englandDescription;
	public UILabel franceDescription;
	public UILabel germanyDescription;
	public UILabel greeceDescription;
	public UILabel japanDescription;
	public UILabel romeDescription;
	public UILabel bodyTitleLabel;
	public UILabel bodyUniqueUnitLabel;
	public UILabel bodyNationBodyLabel;
	public KeyValuePairListController nationBonusListController;

	/// <summary>
	/// Optional receiver for the confirmed nation; when null, SelectNation applies the nation to
	/// the player itself. CloseWin clears it, and each HandleNationUpdate call overwrites it;
	/// OnClickedNation passes the current value back in, so it is kept.
	/// </summary>
	private Action<TagEnum> m_callback = null;
	/// <summary>
	/// Nation currently shown in the detail pane, read by the confirm popup text and by
	/// SelectNation.
	/// </summary>
	private TagEnum m_nation;
	private TagEnum uniqueType;
	private string spriteName;
	/// <summary>
	/// Set only through SetRevolution; switches OnEnable, the confirm popup text and
	/// HandleNationUpdate to the paid nation-change flow.
	/// </summary>
	private bool m_isRevolution = false;


	public void Init()
	{
		WinMgr.BlockInput(gameObject);
		
		// Each nation button routes through OnClickedNation with a fixed tag. The order China,
		// England, France, Germany, Greece, Japan, Rome matches index 0 to 6 of tabButtons and
		// nationBackgrounds.
		UIEventListener.Get(closeButton).onClick += (go) => {
			CloseWin();
		};
		UIEventListener.Get(chinaButton).onClick += (go) => {
			OnClickedNation(TagEnum.CHINA);
		};
		UIEventListener.Get(englandButton).onClick += (go) => {
			OnClickedNation(TagEnum.ENGLAND);
		};
		UIEventListener.Get(franceButton).onClick += (go) => {
			OnClickedNation(TagEnum.FRANCE);
		};
		UIEventListener.Get(germanyButton).onClick += (go) => {
			OnClickedNation(TagEnum.GERMANY);
		};
		UIEventListener.Get(greeceButton).onClick += (go) => {
			OnClickedNation(TagEnum.GREECE);
		};
		UIEventListener.Get(japanButton).onClick += (go) => {
			OnClickedNation(TagEnum.JAPAN);
		};
		UIEventListener.Get(romeButton).onClick += (go) => {
			OnClickedNation(TagEnum.ROME);
		};

		// One-time trigger: while the revolution stat is below 1 and the player's age has reached
		// NATION_CHANGE_AGE, the revolution rail starts and the stat is incremented, so later Init
		// calls skip this block.
		if(Main.GetInstance().pm.GetTotalStat(TagEnum.revolution_count) < 1)
		{
			if (Main.GetInstance().pm.GetAge() >= GlobalVars.NATION_CHANGE_AGE)
			{
				RailsMgr.Instance.Go("revolution",true);
				Main.GetInstance().pm.SimAdd(TagEnum.revolution_count, 1);	
			}
		}
		
		// The popup text is built from m_nation when the button is clicked, not when the handler
		// is wired, so it names whichever nation was shown last.
		UIEventListener.Get(selectNationButton).onClick += (go) => {
			string popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_select_sure_title");
			string popupBody = string.Format(
				Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_select_sure_body"),
				NationConfig.Get(m_nation).GetDisplayName());
			
			// In revolution mode the plain selection text is replaced by a cost message. The cost
			// comes from GetNationChangeCostAmount given the number of past changes, and a
			// separate first-change text is used while that count is zero or less.
			if(m_isRevolution) {
				TagEnum resourceTagEnum = GlobalVars.NATION_CHANGE_COST_TYPE;
				int changeCount = Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_NATION_CHANGE_COUNT);
				int cost = GlobalVars.GetNationChangeCostAmount(changeCount);
				
				popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_change_confirm_title");
				if(Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_NATION_CHANGE_COUNT) <= 0) {
					popupBody = string.Format(
						Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_change_confirm_body_first"),
						NationConfig.Get(m_nation).GetDisplayName(),
						NumericFormatter.ToDelimitedString(cost),
						UIMarkup.GetResourceTextIcon(resourceTagEnum));
				}
				else {
					popupBody = string.Format(
						Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_change_confirm_body"),
						NationConfig.Get(m_nation).GetDisplayName(),
						NumericFormatter.ToDelimitedString(cost),
						UIMarkup.GetResourceTextIcon(resourceTagEnum));
				}
			}
			
			// SelectNation runs only from the popup's yes action.
			WinMgr.GetInstance().ShowYesNoPopup(popupTitle, popupBody, () => {
				SelectNation();
			});
		};

		// These are defaults; in revolution mode HandleNationUpdate later overwrites the reqLabel
		// text and the select button title for each nation.
		reqWin.transform.Find("reqLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_select_req");
		selectNationButtonTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_select_confirm_button");
		windowTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_select_title_label");
		
		// respawn nation bonus buttons
		nationBonusListController.Init();
		
		UpdateUI();
	}
	
	/// <summary>
	/// After applying m_nation, the player state is saved and both the nation info and selection
	/// windows are hidden. When a callback is set, the nation goes to it instead of to the player,
	/// but the save and the hiding still happen.
	/// </summary>
	public void SelectNation()
	{
		DBG.AddEventHistory("nation_select_choose: " + m_nation);
		
		if (null == m_callback) {
			Main.GetInstance().pm.SetNation(m_nation, true);
		} 
		else {
			m_callback(m_nation);
		}
		
		Main.GetInstance().SavePlayerState();

		WinMgr.GetInstance().HideNationInfoWin();
		WinMgr.GetInstance().HideNationSelect();
	}
	
	/// <summary>
	/// Passes the current m_callback back into HandleNationUpdate so that clicking a tab keeps
	/// whatever OverrideCallback set. A tag outside the seven nations still updates the detail pane
	/// but leaves the tab and background unchanged.
	/// </summary>
	void OnClickedNation(TagEnum nation)
	{
		HandleNationUpdate(nation, m_callback);

		if (nation == TagEnum.CHINA) {
			this.SetNationTab(tabButtons[0]);
			this.SetNationBackground(nationBackgrounds[0]);
		}
		if (nation == TagEnum.ENGLAND) {
			this.SetNationTab(tabButtons[1]);
			this.SetNationBackground(nationBackgrounds[1]);
		}
		if (nation == TagEnum.FRANCE) {
			this.SetNationTab(tabButtons[2]);
			this.SetNationBackground(nationBackgrounds[2]);
		}
		if (nation == TagEnum.GERMANY) {
			this.SetNationTab(tabButtons[3]);
			this.SetNationBackground(nationBackgrounds[3]);
		}
		if (nation == TagEnum.GREECE) {
			this.SetNationTab(tabButtons[4]);
			this.SetNationBackground(nationBackgrounds[4]);
		}
		if (nation == TagEnum.JAPAN) {
			this.SetNationTab(tabButtons[5]);
			this.SetNationBackground(nationBackgrounds[5]);
		}
		if (nation == TagEnum.ROME) {
			this.SetNationTab(tabButtons[6]);
			this.SetNationBackground(nationBackgrounds[6]);
		}
	}
	
	public void OverrideCallback (Action<TagEnum> callback)
	{
		m_callback = callback;
	}

	/// <summary>
	/// Deactivates every tab and then activates the one passed in, so that tab ends up as the only
	/// active one.
	/// </summary>
	public void SetNationTab (GameObject activeTab)
	{
		foreach (GameObject go in tabButtons) {
			go.SetActive (false);
		}
		activeTab.SetActive (true);
	}

	public void SetNationBackground (GameObject nationBackground)
	{
		foreach (GameObject go in nationBackgrounds) {
			go.SetActive (false);
		}
		nationBackground.SetActive (true);
	}

	/// <summary>
	/// Records the nation and callback, then rebuilds the detail pane from NationConfig: the bonus
	/// troop's sprite at twice its pixel-perfect size, the unique unit text, the short description,
	/// the title and the list of bonus rows.
	/// </summary>
	public void HandleNationUpdate (TagEnum nation, Action<TagEnum> callback)
	{
		m_nation = nation;
		m_callback = callback;
		
		NationConfig nc = NationConfig.Get(nation);
		
		DeltaConfig dc = nc.bonusTroops;
		uniqueType = dc.tag;
		spriteName = Util.GetUnitSpriteName(uniqueType, 1);
		bodyUnitSprite.SetUISpriteNameUsingXmlId(spriteName);
		WinMgr.MakePixelPerfectTimesPercent(bodyUnitSprite, 2f);
		
		bodyUniqueUnitLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_unique_unit"), TroopConfig.GetDisplayName(uniqueType));
		bodyNationBodyLabel.text = nc.GetShortDesc();
		bodyTitleLabel.text = nc.GetDisplayName();

		//bonus buttons
		nationBonusListController.gameObject.SetActive(true);
		List<KeyValuePair<string, string>> kvpList = new List<KeyValuePair<string, string>>();
		if (nc != null) {
			// Each non-persistent player delta becomes one row pairing its tag description with a
			// formatted value. The sign, the amount and a percent sign are appended in that order.
			// A per-age flag then wraps the result in a localized format, and an activation flag
			// replaces it entirely. For example, a positive percent delta of 10 gives "+10%".
			foreach (DeltaConfig d in nc.nonPersistentPlayerDeltas) {
				string val = "";
				if (d.isPositive) {
					val += "+";
				}
				if (d.isNegative) {
					val += "-";
				}
				int amt = d.GetAmount();
				if(d.isTime) {
					val += UIMarkup.GetTimeString(amt);
				}
				else if(d.isTimeInMinutes) {
					// Minute amounts are converted to seconds before formatting, so 5 becomes 300,
					// matching the unit passed in the isTime branch.
					val += UIMarkup.GetTimeString(amt * 60);
				}
				else {
					val += amt.ToString();
				}
				if (d.isPercent) {
					val += "%";
				}
				if (d.isPerAge) {
					val = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("per_age_suffix"), val);
				}
				if (d.isActivation) {
					val = Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_power_active");
				}
				KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(Tag.GetTagDescription(d.tag), val);
				kvpList.Add(kvp);
			}
		}
		nationBonusListController.SetData(kvpList);
		
		// In revolution mode the player's current nation cannot be picked again: its page hides
		// the select button and shows reqWin with a message naming that nation. Every other nation
		// shows the button, titled with the cost of the next change.
		if(m_isRevolution) {
			TagEnum pmNation = Main.GetInstance().pm.GetNation();
			if(nation == pmNation) {
				reqWin.SetActive(true);
				selectNationButton.SetActive(false);
				reqWin.transform.Find("reqLabel").GetComponent<UILabel>().text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_change_req"), NationConfig.Get(nation).GetDisplayName());
			}
			else {
				reqWin.SetActive(false);
				selectNationButton.SetActive(true);
				
				TagEnum resourceTagEnum = GlobalVars.NATION_CHANGE_COST_TYPE;
				int changeCount = Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_NATION_CHANGE_COUNT);
				int cost = GlobalVars.GetNationChangeCostAmount(changeCount);
				
				selectNationButtonTitle.text = string.Format(
					Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_change_select_button"), 
					NationConfig.Get(nation).GetDisplayName(),
					NumericFormatter.ToDelimitedString(cost),
					UIMarkup.GetResourceTextIcon(resourceTagEnum));
			}
		}
	}
	
	/// <summary>
	/// Clears the callback so that a later opening does not reuse it, then hides the content and
	/// tells WinMgr to hide the selection window.
	/// </summary>
	public void CloseWin()
	{
		DBG.AddEventHistory("nation_select_close");

		m_callback = null;
		nationsWin.SetActive (false);
		WinMgr.GetInstance().HideNationSelect();
	}

	/// <summary>
	/// Read-only mode: the close button is shown and the select button hidden. reqWin is shown only
	/// while the player's age is below 4.
	/// </summary>
	public void ShowAsInfo ()
	{
		DBG.AddEventHistory("nation_select_show_as_info");

		nationsWin.SetActive (true);
		closeButton.SetActive (true);
		selectNationButton.SetActive (false);
		windowTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_select_title_info_label");

		if (Main.GetInstance().pm.GetAge() < 4) {
			reqWin.gameObject.SetActive(true);
		} else {
			reqWin.gameObject.SetActive(false);
		}
	}
	
	/// <summary>
	/// Fills the seven tab titles and descriptions from NationConfig; the detail pane is handled
	/// separately by HandleNationUpdate.
	/// </summary>
	public void UpdateUI ()
	{
		chinaTitle.text = NationConfig.Get (TagEnum.CHINA).GetDisplayName();
		chinaDescription.text = NationConfig.Get (TagEnum.CHINA).GetShortDesc();
		englandTitle.text = NationConfig.Get (TagEnum.ENGLAND).GetDisplayName();
		englandDescription.text = NationConfig.Get (TagEnum.ENGLAND).GetShortDesc();
		franceTitle.text = NationConfig.Get (TagEnum.FRANCE).GetDisplayName();
		franceDescription.text = NationConfig.Get (TagEnum.FRANCE).GetShortDesc();
		germanyTitle.text = NationConfig.Get (TagEnum.GERMANY).GetDisplayName();
		germanyDescription.text = NationConfig.Get (TagEnum.GERMANY).GetShortDesc();
		greeceTitle.text = NationConfig.Get (TagEnum.GREECE).GetDisplayName();
		greeceDescription.text = NationConfig.Get (TagEnum.GREECE).GetShortDesc();
		japanTitle.text = NationConfig.Get (TagEnum.JAPAN).GetDisplayName();
		japanDescription.text = NationConfig.Get (TagEnum.JAPAN).GetShortDesc();
		romeTitle.text = NationConfig.Get (TagEnum.ROME).GetDisplayName();
		romeDescription.text = NationConfig.Get (TagEnum.ROME).GetShortDesc();
	}
	
	/// <summary>
	/// Registers the window with WinMgr on every enable. In revolution mode, SetUpRevolution
	/// selects and dims the current nation, and OnClickedNation then fills the pane for it.
	/// Otherwise China is preselected, the close button is hidden and reqWin is turned off.
	/// </summary>
	public void OnEnable()
	{
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject,null);
		nationsWin.SetActive(true);
		
		if(m_isRevolution) {
			SetUpRevolution();
			OnClickedNation(Main.GetInstance().pm.GetNation());
		}
		else {
			OnClickedNation(TagEnum.CHINA);
			closeButton.SetActive(false);
			selectNationButton.SetActive(true);
			reqWin.gameObject.SetActive(false);
		}
	}
	
	/// <summary>
	/// Undoes the registration made in OnEnable.
	/// </summary>
	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
	
	public void SetRevolution(bool isRevolution)
	{
		m_isRevolution = isRevolution;
	}
	
	/// <summary>
	/// Shows the close button and the change title, resets all seven titles to full opacity, then
	/// dims the current nation's title to half and selects its tab and background. The reset has to
	/// come first because an earlier opening may have dimmed a different title.
	/// </summary>
	private void SetUpRevolution()
	{
		TagEnum currentNation = Main.GetInstance().pm.GetNation();
		
		closeButton.SetActive(true);
		windowTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("nation_change_title");
		
		chinaTitle.alpha = 1.0f;
		englandTitle.alpha = 1.0f;
		franceTitle.alpha = 1.0f;
		germanyTitle.alpha = 1.0f;
		greeceTitle.alpha = 1.0f;
		japanTitle.alpha = 1.0f;
		romeTitle.alpha = 1.0f;
		
		if(currentNation == TagEnum.CHINA) {
			SetNationTab(tabButtons[0]);
			SetNationBackground(nationBackgrounds[0]);
			chinaTitle.alpha = 0.5f;
		}
		else if(currentNation == TagEnum.ENGLAND) {
			SetNationTab(tabButtons[1]);
			SetNationBackground(nationBackgrounds[1]);
			englandTitle.alpha = 0.5f;
		}
		else if(currentNation == TagEnum.FRANCE) {
			SetNationTab(tabButtons[2]);
			SetNationBackground(nationBackgrounds[2]);
			franceTitle.alpha = 0.5f;
		}
		else if(currentNation == TagEnum.GERMANY) {
			SetNationTab(tabButtons[3]);
			SetNationBackground(nationBackgrounds[3]);
			germanyTitle.alpha = 0.5f;
		}
		else if(currentNation == TagEnum.GREECE) {
			SetNationTab(tabButtons[4]);
			SetNationBackground(nationBackgrounds[4]);
			greeceTitle.alpha = 0.5f;
		}
		else if(currentNation == TagEnum.JAPAN) {
			SetNationTab(tabButtons[5]);
			SetNationBackground(nationBackgrounds[5]);
			japanTitle.alpha = 0.5f;
		}
		else if(currentNation == TagEnum.ROME) {
			SetNationTab(tabButtons[6]);
			SetNationBackground(nationBackgrounds[6]);
			romeTitle.alpha = 0.5f;
		}
	}
}
