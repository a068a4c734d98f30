/*
 * Shows a player's profile from a PlayerInfoData snapshot. ShowPlayer stores the snapshot, and
 * Show fills in the name, nation and age, league trophy, medals, level and alliance, then the XP,
 * progress and wonder sections, and finally repositions the stats table. Every section reads the
 * stored pid, so Show must follow ShowPlayer. SetXp also reads nationMessage, which Show builds
 * earlier in the same pass. Init sets up the modal close button and the empty-wonders text.
 */
using UnityEngine;

public class PlayerInfoWinController : MonoBehaviour {
	public GameObject closeButton;

	public UITable statsTable;
	public UILabel nameLabel;
	/// <summary>
	/// Nation and age line that Show rebuilds on each call and SetXp reuses.
	/// </summary>
	public string nationMessage;
	public UILabel nationLabel;
	public UILabel allianceLabel;
	public UILabel levelLabel;
	public UILabel trophyLabel;
	public UISprite trophySprite;

	public GameObject progress;
	public UILabel progressTitleLabel;
	public UILabel progressEconomyLabel;
	public UILabel progressDefenseLabel;
	public UILabel progressMilitaryLabel;
	public UILabel progressEconomyPercentLabel;
	public UILabel progressDefensePercentLabel;
	public UILabel progressMilitaryPercentLabel;
	public UISlider progressEconomySlider;
	public UISlider progressDefenseSlider;
	public UISlider progressMilitarySlider;

	public GameObject xp;
	public UILabel xpTitleLabel;
	public UILabel xpNationLabel;
	public UILabel xpLevelLabel;
	public UILabel xpToNextLevelLabel;
	public UISlider xpSlider;

	public GameObject wonders;
	public UILabel wondersTitleLabel;
	public UILabel noWondersLabel;
	public UIGrid wonderGrid;
	public GameObject wonderSlot;

	public UISprite nationSprite;

	private PlayerInfoData pid;

	public void Init () {
		// The wonder slot is the template that SetWonders clones once per wonder.
		Util.Parent(wonderSlot, this.gameObject);

		WinMgr.ModalInitHelper(this.gameObject, closeButton);

		noWondersLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("player_info_no_wonders");
	}

	public void ShowPlayer (PlayerInfoData pid)
	{
		this.pid = pid;
		Show();
	}
	
	public void Show ()
	{
		nameLabel.text = string.Format("{0}{1}", pid.allianceCrestString, Util.UnicodeUnEscape(pid.name));
		
		nationMessage = string.Empty;
		string age = Age.GetAgeName(pid.age);
		string nationString = NationConfig.Get(pid.nation).GetDisplayName();
		
		// The DEFAULT nation gets no name prefix and no sprite, so the line shows only the age;
		// any other nation reads as "nation - age".
		if (pid.nation != TagEnum.DEFAULT) {
			nationMessage += nationString + " - ";
			nationSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(pid.nation));
		}
		nationMessage += age;
		nationLabel.text = nationMessage;

		// A league of -1 or lower shows the empty trophy; otherwise the sprite name combines
		// league and division, so league 2, division 3 gives League_2_3.
		if (pid.league > -1) {
			trophySprite.SetUISpriteNameUsingXmlId("League_" + pid.league.ToString() + "_" + pid.division.ToString());
			WinMgr.MakePixelPerfectTimesPercent(trophySprite, 1f);
		}
		else {
			trophySprite.SetUISpriteNameUsingXmlId("League_Empty");
			WinMgr.MakePixelPerfectTimesPercent(trophySprite, 1f);
		}

		trophyLabel.text = NumericFormatter.ToDelimitedString(pid.medals) + "[trophy]";
		levelLabel.text = pid.level.ToString();

		allianceLabel.text = this.pid.allianceCrestString + pid.allianceName;
		
		SetXp();
		SetProgress(pid.economy, pid.defense, pid.army);
		SetWonders();
		statsTable.Reposition (true);
	}

	/// <summary>
	/// Inputs are fractions: 0.75 shows as 75% and sets the slider to 0.75. The ##0 format rounds
	/// the percentage to a whole number.
	/// </summary>
	public void SetProgress(float eco, float def, float arm)
	{
		progressTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("player_info_progress_title");
		progressEconomyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("player_info_progress_economy");
		progressDefenseLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("player_info_progress_defenses");
		progressMilitaryLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("player_info_progress_military");

		progressEconomyPercentLabel.text = (eco * 100f).ToString("##0")+"%";
		progressDefensePercentLabel.text = (def * 100f).ToString("##0")+"%";
		progressMilitaryPercentLabel.text = (arm * 100f).ToString("##0")+"%";

		progressEconomySlider.value = eco;
		progressDefenseSlider.value = def;
		progressMilitarySlider.value = arm;
	}

	public void SetWonders()
	{
		// Old slots are removed first so that repeated Show calls do not pile up wonders.
		Util.DestroyChildren(wonderGrid.gameObject, true);
		
		foreach(TagEnum wonder in pid.wonders) {
			GameObject wonderGO = NGUITools.AddChild(wonderGrid.gameObject, wonderSlot) as GameObject;
			wonderGO.transform.Find("IconSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(wonder.ToString());
			WinMgr.MakePixelPerfectTimesPercent(wonderGO.transform.Find("IconSprite").GetComponent<UISprite>(), 1f);
			wonderGO.transform.Find("WonderTitle").GetComponent<UILabel>().text = Util.GetDisplayName(wonder);
			wonderGO.SetActive(true);
		}

		// Shows the no-wonders message when the grid has no children after the loop.
		if (wonderGrid.transform.childCount < 1) {
			noWondersLabel.gameObject.SetActive(true);
		} else {
			noWondersLabel.gameObject.SetActive(false);
		}

		wonderGrid.GetComponent<UIGrid>().Reposition();
	}

	public void SetXp()
	{
		xpTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("player_info_xp_title");
		xpNationLabel.text = nationMessage;

		xpLevelLabel.text = pid.level.ToString();
		xpToNextLevelLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("xp_to_next_level") + ": " + NumericFormatter.ToDelimitedString(pid.xpTowardsNextLevel) + " / " + NumericFormatter.ToDelimitedString(pid.xpForNextLevel);
		// The slider fill is the share of XP earned toward the next level; for example, 250 of
		// 1000 gives 0.25.
		xpSlider.value = (float)pid.xpTowardsNextLevel / (float)pid.xpForNextLevel;
	}
}
