/*
 * Shows the campaign victory window. On each enable it lists the campaign rewards and describes
 * the next campaign, greying the advance button while the player's age is too low. Clicking
 * advance with the age requirement met hides the window, grants the rewards, moves to and loads
 * the next campaign, refreshes the combat select window and saves the player state.
 */
using UnityEngine;

public class CampaignAdvanceWinController : MonoBehaviour
{
	public GameObject advanceButton;
	public UISprite advanceSprite;
	public GameObject choice1Button;
	public UILabel choice1Label;
	public GameObject choice2Button;
	public UILabel choice2Label;
	public GameObject dontButton;
	public UILabel advanceButtonLabel;
	public UILabel titleLabel;
	public UILabel bodyLabel;
	public UILabel rewardLabel;

	public void Start()
	{
		InputHandler dontIH = dontButton.AddComponent("InputHandler") as InputHandler;
		dontIH.OnClickEventCallback += delegate () {
			DBG.AddEventHistory("campaign_advance_dontih_click");
			NGUITools.SetActive(gameObject, false);
		};

		InputHandler ih = advanceButton.AddComponent("InputHandler") as InputHandler;
		ih.OnClickEventCallback += delegate() {
			// Below the required age the click does nothing, matching the grey sprite UpdateUI
			// set.
			if(Main.GetInstance().pm.GetAge() >= GetCampaignMgr().GetNextCampaignAgeRequirement()){
				DBG.AddEventHistory("campaign_advance_click");
				NGUITools.SetActive(gameObject, false);
				AdvanceToNextCampaign();
			}
		};
	}

	public void OnEnable()
	{
		UpdateUI();
	}

	public void CloseAll()
	{
		WinMgr.GetInstance().SetActiveAnimated(gameObject, false, null);
	}

	public void UpdateUI()
	{
		titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_victory");
		rewardLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_rewards") + ": ";
		foreach(DeltaConfig delta in GetCampaignMgr().GetCampaignRewards())
		{
			// Each reward is appended as its delimited amount plus resource icon, separated by
			// spaces.
			rewardLabel.text += NumericFormatter.ToDelimitedString(delta.GetAmount()) + UIMarkup.GetResourceTextIcon(delta.tag) + " ";
		}

		if(GetCampaignMgr().HasNextCampaign())
		{
			// Too low an age names the required age; otherwise the body names the next campaign.
			if(Main.GetInstance().pm.GetAge() < GetCampaignMgr().GetNextCampaignAgeRequirement())
			{
				bodyLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_advance_unlock"), Age.GetAgeName(GetCampaignMgr().GetNextCampaignAgeRequirement()));
				advanceSprite.color = Color.grey;
			}
			else
			{
				bodyLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_advance"), GetCampaignMgr().GetCampaignName(GetCampaignMgr().GetNextCampaign()));
				advanceSprite.color = Color.green;
			}
			advanceButton.SetActive(true);
		}
		else
		{
			bodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_all_conquered");
			advanceButton.SetActive(true);
		}
	}

	public void AdvanceToNextCampaign()
	{
		// Rewards are granted before advancing, so they come from the same campaign state whose
		// rewards UpdateUI listed; saving comes last, after the new campaign is loaded.
		GetCampaignMgr().GiveCampaignRewards();
		GetCampaignMgr().AdvanceToNextCampaign();
		GetCampaignMgr().LoadCampaign();
		WinMgr.GetInstance().combatSelectWin.UpdateUI(true);
		Main.GetInstance().SavePlayerState();
	}

	public CampaignMgr GetCampaignMgr()
	{
		return Main.GetInstance().campaignMgr;
	}
}
