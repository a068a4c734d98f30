/*
 * Shows one achievement as a row: title, current tier description, up to three stars, and reward
 * text with either a progress bar or a claim button, or else a completed state. init binds the
 * achievement and the claim handler. The handler claims the current tier, redraws the row through
 * UpdateUI and saves player state.
 */
using UnityEngine;

public class AchievementSlotController : MonoBehaviour 
{
	public Achievement Achievement
	{
		get;
		private set;
	}
	
	public UILabel titleLabel;
	public UILabel descLabel;
	public GameObject m_progressBar;
	public UILabel[] rewardLabels;
	public UISprite rewardBackSprite;
	public UILabel completeLabel;
	public UILabel rewardTitleLabel;
	public UILabel claimLabel;
	public UISprite[] starSprites;
	public GameObject claimButton;
	
	public void init(Achievement ach)
	{
		Achievement = ach;
		//set the static labels
		completeLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("achievement_completed_label");
		rewardTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("achievement_reward_label");
		claimLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("achievement_claim_label");
		
		titleLabel.text = ach.GetDisplayTitle();
		
		//set the claim button
		UIEventListener.Get(claimButton).onClick += (go)=> {
			AudioMgr.Play(TagEnum.ui_claim_achievement);
			DBG.AddEventHistory("claim_achievement");
			// The claim goes to whichever tier is current at click time, and the row is redrawn
			// before the state is saved.
			Achievement.GetCurrentTier().ClaimReward();
			UpdateUI();
			Main.GetInstance().SavePlayerState();
		};
		
		UpdateUI();			
	}
	
	public void UpdateUI()
	{
		descLabel.text = Achievement.GetCurrentTier().GetDescription();
		
		int numTiersCompleted = Achievement.GetNumTiersCompleted();
		
		// Star i is on when i is below the completed count, so with 2 tiers done stars 0 and 1
		// show and star 2 hides. starSprites needs at least three entries.
		for(int i = 0; i < 3; i++)
		{
			if(i < numTiersCompleted) //set sprite
			{
				starSprites[i].gameObject.SetActive(true);
			}
			else //clear sprite
			{
				starSprites[i].gameObject.SetActive(false);
			}
		}

		// The reward view stays while tiers remain or the current tier still has an unclaimed
		// reward. Only when all tiers are done and nothing is claimable does the row switch to the
		// completed state.
		if(numTiersCompleted < Achievement.GetMaxNumTiers() || Achievement.GetCurrentTier().CanClaimReward())
		{					
			int rewardCounter = 0;
			// Rewards fill the labels in order, so rewardLabels needs one entry per reward of the
			// tier.
			foreach(DeltaConfig dc in Achievement.GetCurrentTier().GetRewards())
			{
				rewardLabels[rewardCounter].text = NumericFormatter.ToDelimitedString(dc.GetAmount()) + UIMarkup.GetResourceTextIcon(dc.tag);
				rewardLabels[rewardCounter].gameObject.SetActive(true);
				rewardCounter++;
			}
			
			if(Achievement.GetCurrentTier().CanClaimReward())
			{
				m_progressBar.SetActive(false);
				claimButton.SetActive(true);
			}
			else
			{
				claimButton.SetActive(false);
				if(!m_progressBar.activeSelf)
				{
					m_progressBar.SetActive(true);
				}
				UpdateProgressBar();
			}
								
			rewardBackSprite.gameObject.SetActive(true);
			rewardTitleLabel.gameObject.SetActive(true);
			completeLabel.gameObject.SetActive(false);
		}
		else
		{
			foreach(UILabel lbl in rewardLabels)
			{
				lbl.gameObject.SetActive(false);
			}
			claimButton.SetActive(false);
			m_progressBar.SetActive(false);
			
			completeLabel.gameObject.SetActive(true);
			rewardTitleLabel.gameObject.SetActive(false);
			rewardBackSprite.gameObject.SetActive(false);
		}
	}
	
	public void UpdateProgressBar()
	{
		m_progressBar.transform.FindChild("ProgressLabel").GetComponent<UILabel>().text =
			NumericFormatter.ToDelimitedString(Achievement.GetCurrentTier().GetCurrentAmount()) + "/" +
			NumericFormatter.ToDelimitedString(Achievement.GetCurrentTier().GetTotalAmount());
		// The slider gets current over total, e.g. 250 of 1000 gives 0.25, while the child label
		// shows both numbers.
		m_progressBar.GetComponent<UISlider>().value = (float)Achievement.GetCurrentTier().GetCurrentAmount() / (float)Achievement.GetCurrentTier().GetTotalAmount();
	}
}
