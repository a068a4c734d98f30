/*
 * Drives one campaign panel on the world map, using CampaignMgr data for the campaign passed to
 * Init. Init stores the manager and campaign, reads the age and dot prerequisites, wires the claim
 * and info buttons, and draws once; OnEnable and claiming redraw it. UpdateUI sets the title,
 * sprites, star tally out of the goal, claim window, locked or open look and play-button text.
 * Once the reward is claimed, it also shows a completed label and renames the object with z_.
 * Access checks the age when one is set and otherwise checks the required dot, if any.
 */
using UnityEngine;

public class WorldMapNodeController : MonoBehaviour
{
	public GameObject selectButton;
	public UILabel selectButtonLabel;
	public GameObject infoButton;
	public UILabel titleLabel;
	public UILabel ageLabel;
	public GameObject starCountWin;
	public UILabel starCountLabel;
	public GameObject claimWindow;
	public GameObject claimButton;
	public UILabel claimTitleLabel;
	public UILabel claimButtonLabel;
	public GameObject crownCountWin;
	public UISprite panelBackSprite;
	
	public UISprite mapSprite;
	public UISprite mapBG;
	public UISprite claimBG;
	public UIPanel frontWindow;
	public UILabel rewardLabel;
	public UILabel crownLabel;
	public UILabel buttonLabel;
	public UILabel levelLabel;
	public UISprite buttonBackSprite;
	
	
	/// <summary>
	/// Update refreshes these every frame, but UpdateUI queries the manager directly rather than
	/// reading them.
	/// </summary>
	public int currentStars;
	public int totalStars;
	/// <summary>
	/// The 1-based position passed in by the world map, used in the GameObject name.
	/// </summary>
	public int order;
    public DetailsWinController dwc;
	
	/// <summary>
	/// A value of 0 or less means there is no age gate, and the dot prerequisite applies instead.
	/// </summary>
	private int m_age;
	private CampaignMgr m_campaignMgr;
	private TagEnum m_campaignName;
	/// <summary>
	/// TagEnum.NULL when there is no prerequisite dot, and then m_reqDot is not consulted.
	/// </summary>
	private TagEnum m_reqCampaign;
	private int m_reqDot;
	
	/// <summary>
	/// The setter is empty, so assigning CampaignID changes nothing and the value comes only from
	/// Init.
	/// </summary>
	public TagEnum CampaignID
	{
		get { return m_campaignName; }
		set {}
	}

	public void Init (CampaignMgr campaignMgr, TagEnum campaignName, int orderInt)
	{
		m_campaignMgr = campaignMgr;
		m_campaignName = campaignName;
		order = orderInt;
		
		// Starts with b. UpdateUI renames the object to z_ once the reward is claimed.
		gameObject.name = "b" + order + "_" + campaignName.ToString();		
		selectButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_select");

		claimTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("world_map_completed");
		claimButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("world_map_claim");
		m_age = m_campaignMgr.GetCampaignAgeRequirement(m_campaignName);
		// A requiredCampaign of NULL means there is no dot prerequisite.
		CampaignLevelConfig dotClearance = m_campaignMgr.GetCampaignDotRequirement(m_campaignName);
		m_reqCampaign = dotClearance.requiredCampaign;
		m_reqDot = dotClearance.requiredDot;
		
		// Added with +=, so a second Init on the same object attaches the claim and info handlers
		// again.
		UIEventListener.Get(claimButton).onClick += delegate(GameObject go) {
			// The reward amount is read before GiveCampaignRewards runs and is shown in the
			// message.
			var crownReward = m_campaignMgr.GetCampaignCrownRewards(m_campaignName);
			GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("crown_received"), new object[] {NumericFormatter.ToDelimitedString(crownReward)}));
			m_campaignMgr.GiveCampaignRewards(m_campaignName);
			UpdateUI();
		};

        UIEventListener.Get(infoButton).onClick += delegate(GameObject go) {
            dwc.gameObject.SetActive(true);
            dwc.SetLabelTag(campaignName);
        };

        UpdateUI();
	}
	
	public void Show()
	{
		
	}
	
	public void Update()
	{
		// Runs every frame and queries the manager twice per frame.
		currentStars = m_campaignMgr.GetStarTallyForCampaign(m_campaignName);
		totalStars = m_campaignMgr.GetStarGoalForCampaign(m_campaignName);
	}
	
	public void OnEnable()
	{
		UpdateUI();
	}

    public void OnDisable()
    {
        dwc.gameObject.SetActive(false);
    }
	
	public bool IsInitialized() 
	{
		return m_campaignMgr != null;
	}
	
	public void UpdateUI()
	{
		var campaignName = m_campaignMgr.GetCampaignName(m_campaignName);

		if(titleLabel!=null)
		titleLabel.text  = campaignName;
		
		mapSprite.SetUISpriteNameUsingXmlId("campaign_"+m_campaignName.ToString());
		mapBG.SetUISpriteNameUsingXmlId("campaign_"+m_campaignName.ToString());
		claimBG.SetUISpriteNameUsingXmlId("campaign_"+m_campaignName.ToString());
		
		if(ageLabel != null)
		{
			// Age takes precedence over the dot prerequisite, in the same order as CanAccess. With
			// neither set, the label keeps its earlier text.
			if (m_age > 0)
			{
				ageLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_requires_age"), new object[]{Age.GetAgeName(m_age)});
			}
			else if (m_reqCampaign != TagEnum.NULL)
			{
				ageLabel.text = string.Format(
					Main.GetInstance().miscMessagesMgr.GetWithLoc("global_requires_dot"),
					new object[]{m_campaignMgr.GetDotName(m_reqCampaign, m_reqDot)}
				);
			}
		}
		int starCount = m_campaignMgr.GetStarTallyForCampaign(m_campaignName);
		int starGoal = m_campaignMgr.GetStarGoalForCampaign(m_campaignName);
		string starCountString = starCount.ToString()+ "/"+starGoal.ToString();
		
		if(starCountLabel!=null)
		starCountLabel.text = starCountString;
		
		selectButton.GetComponent<UIButton>().defaultColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		
		if(CanClaim())
		{
            claimWindow.SetActive(true);
		}
		else
		{
			claimWindow.SetActive(false);
		}

		if(CanAccess())
		{
            // Looks up the child named SelectButton under frontWindow. A locked node only loses
            // its collider here and stays visible.
            frontWindow.transform.Find("SelectButton").GetComponent<BoxCollider>().enabled = true;
			selectButton.GetComponent<UIButton>().normalSprite = "ButtonGreen";
			selectButton.GetComponent<UIButton>().pressedSprite = "ButtonGreenDOWN";
            selectButton.GetComponent<UIButton>().defaultColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			frontWindow.alpha = 1.0f;
			panelBackSprite.color  = new Color32(255,255,255, 255);
			
			crownCountWin.SetActive(true);
			starCountWin.SetActive(true);
            buttonBackSprite.gameObject.SetActive(true);
			
			// Button text follows progress. With a goal of 9, 0 stars gives begin, 9 gives play
			// again, and 4 gives continue; a tally above the goal also gives continue.
			if(starCount < 1)
			{
				buttonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("world_map_begin");
			}
			else if (starCount == starGoal)
			{
				buttonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("world_map_play_again");
			}
            else
			{
				buttonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("world_map_continue");
			}
		}
		else
		{
            frontWindow.transform.Find("SelectButton").GetComponent<BoxCollider>().enabled = false;
			frontWindow.alpha = 0.65f;
			panelBackSprite.color  = new Color32(128,128,128, 255);
			
			crownCountWin.SetActive(false);
            buttonBackSprite.gameObject.SetActive(false);
            starCountWin.SetActive(false);						
			
			// A locked node shows play again only when its tally exactly equals the goal, and
			// otherwise shows no text.
			if (starCount == starGoal)
			{
				buttonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("world_map_play_again");
			}
			else
			{
				buttonLabel.text = string.Empty;
			}
		}
		
		// This runs after the access branch, so a claimed node hides its crown and star windows
		// even when it is accessible.
		if(HasClaimed())
		{
			crownCountWin.SetActive(false);
			starCountWin.SetActive(false);
			levelLabel.text = UIMarkup.greenColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("library_slot_completed_title");
			levelLabel.gameObject.SetActive(true);
			// append z_ to re-order inner map windows at the bottom of the list for stars
			gameObject.name = "z_" + order + "_" + m_campaignName.ToString();
		}
		else
		{
			// This branch turns the crown window back on even for a locked node, overriding the
			// hide in the branch above.
			int crownRewardCount = m_campaignMgr.GetCampaignCrownRewards(m_campaignName);
			rewardLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_reward_title");
			crownLabel.text = crownRewardCount.ToString();
			crownCountWin.SetActive(true);
			levelLabel.gameObject.SetActive(false);
		}

		// The age label is visible only while the node is locked. CanAccess is evaluated again
		// here.
		ageLabel.gameObject.SetActive(!CanAccess());
	}
	
	private bool CanClaim()
	{
		int starCount = m_campaignMgr.GetStarTallyForCampaign(m_campaignName);		
		int starGoal = m_campaignMgr.GetStarGoalForCampaign(m_campaignName);
		// Claimable when not yet claimed and the tally reaches the goal. For example, 9 of 9 or 10
		// of 9 qualifies, but 8 of 9 does not.
		return !HasClaimed() && starCount >= starGoal;
	}
	
	private bool HasClaimed()
	{
		return m_campaignMgr.HasClaimedReward(m_campaignName);
	}
	
	private bool CanAccess()
	{
		// When an age is set, the dot prerequisite is not checked at all.
		if (m_age > 0)
		{
			return m_age <= Main.GetInstance().pm.GetAge();
		}
		else if (m_reqCampaign != TagEnum.NULL)
		{
			// IsConquered takes the dot first and then the campaign.
			return m_campaignMgr.IsConquered(m_reqDot, m_reqCampaign);
		}
		return true;
	}
}
