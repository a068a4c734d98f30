/*
 * Drives the world-map panel for the current CTW event and takes all of its data from a
 * CTWEventMgr. Init names the GameObject, localizes the labels, stores the age requirement, wires
 * the attack, advance, claim and info buttons, and draws once. UpdateUI redraws the title,
 * sprites, star count, crown and level text, and khan sprite. It also picks which of the claim,
 * attack and advance buttons to show from the access and claim state. OnEnable and the advance and
 * claim clicks redraw the panel, and FixedUpdate refreshes the countdown on every physics step.
 */
using UnityEngine;
using HTTP;

public class WorldMapEventController : MonoBehaviour
{
	public GameObject selectButton;
	public UILabel selectButtonLabel;
	public GameObject advanceButton;
	public UILabel advanceButtonLabel;
	public GameObject infoButton;
	public UILabel titleLabel;
	public UILabel ageLabel;
	public GameObject starCountWin;
	public UILabel starCountLabel;
	public GameObject claimButton;
	public UILabel claimTitleLabel;
	public UILabel claimButtonLabel;
	public GameObject crownCountWin;
	public UISprite panelBackSprite;
	public UISprite mapSprite;
	public UISprite mapBG;
	public UISprite claimBG;
	public GameObject greaterKhanSprite;
	public GameObject khanSprite;
	public UIPanel frontWindow;
	public UILabel rewardLabel;
	public UILabel levelLabel;
	public UILabel eventTimeRemainingTitleLabel;
	public UILabel eventTimeRemainingLabel;
	public UILabel crownLabel;
	public DetailsWinController dwc;
 
	/// <summary>
	/// The age needed to use the panel. A value of 0 or less means there is no age gate (see
	/// CanAccess).
	/// </summary>
	private int m_age;
	/// <summary>
	/// Null until Init runs. UpdateUI falls back to the campaign manager's CTW event manager while
	/// it is null.
	/// </summary>
	private CTWEventMgr m_ctwEventMgr;
 
	public void Init (CTWEventMgr ctwEventMgr, int order)
	{
		m_ctwEventMgr = ctwEventMgr;
            
		var ctwEventName = m_ctwEventMgr.GetCurrentCTWEventID();
		// The a prefix makes this name sort before the b and z_ names that campaign nodes use.
		gameObject.name = "a" + order + "_" + ctwEventName.ToString();          
		selectButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("ctw_event_attack_button");
		advanceButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("ctw_event_advance_button");
		claimTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("world_map_completed");
		claimButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("world_map_claim");
		eventTimeRemainingTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_time_left");

		// Starts out not clickable. UpdateUI turns the collider on only when the manager reports
		// that the event can advance.
		advanceButton.GetComponent<BoxCollider>().enabled = false;
		m_age = m_ctwEventMgr.GetAgeRequirement();
	
		// Handlers are added with +=, so calling Init twice on the same object registers every
		// click handler twice.
		UIEventListener.Get(selectButton).onClick += delegate(GameObject go) {
			ctwEventMgr.StartAttack();
		};

		UIEventListener.Get(advanceButton).onClick += delegate(GameObject go) {
			// Advances only when allowed, but redraws in either case.
			if(ctwEventMgr.CanAdvanceEvent())
			{
				ctwEventMgr.AdvanceCTWEvent();
			}
			UpdateUI();
		};
	
		UIEventListener.Get(claimButton).onClick += delegate(GameObject go) {
			// The reward is read before GiveCTWEventRewards runs, and that amount is what the
			// message shows.
			var crownReward = m_ctwEventMgr.GetCTWEventCrownRewards();
			GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("crown_received"), new object[] {NumericFormatter.ToDelimitedString(crownReward)}));
			m_ctwEventMgr.GiveCTWEventRewards();
			UpdateUI();
		};
		
	    UIEventListener.Get(infoButton).onClick += delegate(GameObject go) {
	        dwc.gameObject.SetActive(true);
	        // ctwEventName was captured once in Init, so the details window keeps that event's
	        // tag.
	        dwc.SetLabelTag(ctwEventName); 
	    };
	
	    UpdateUI();
	}
	
	public void Show()
	{
		
	}
	
	public void OnEnable()
	{
		// Redraws every time the panel is enabled. If Init has not run yet, UpdateUI looks up the
		// manager itself.
		UpdateUI();
	}

    public void OnDisable()
    {
        // Hides this panel's details window whenever the panel is disabled.
        dwc.gameObject.SetActive(false);
    }
	
	public bool IsInitialized() 
	{
		return m_ctwEventMgr != null;
	}
	
	public void FixedUpdate()
	{
		// Rewrites the countdown from the manager's remaining seconds on every physics step, which
		// overwrites any text set by SetEventTimeRemainingText.
		eventTimeRemainingLabel.text = UIMarkup.GetTimeString(m_ctwEventMgr.GetRemainingEventTimeInSeconds());
	}
	
	public void UpdateUI()
	{
		int starCount;
		int starGoal;
		string starCountString;
		var ctwEventName = string.Empty;
		
		if(m_ctwEventMgr == null)
		{
			m_ctwEventMgr = Main.GetInstance().campaignMgr.GetCTWEventMgr();
		}
		
		ctwEventName = m_ctwEventMgr.GetCTWEventName();

	    if(titleLabel!=null)
	    {
	        titleLabel.text = ctwEventName;
	    }
	    // Set Event Image
	    var ctwCampaignID = m_ctwEventMgr.GetCurrentCTWEventID();
		// The map, background and claim sprites all use the same campaign_ key built from the
		// event ID.
		mapSprite.SetUISpriteNameUsingXmlId("campaign_"+ctwCampaignID.ToString());
		mapBG.SetUISpriteNameUsingXmlId("campaign_"+ctwCampaignID.ToString());
		claimBG.SetUISpriteNameUsingXmlId("campaign_"+ctwCampaignID.ToString());	
		  
	    // The age text is written only when an age is required. Otherwise the label keeps whatever
	    // text it had before.
	    if(ageLabel!=null && m_age>0)
	    {
	        ageLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_requires_age"), new object[]{Age.GetAgeName(m_age)});
	    }
	    
	    starCount = m_ctwEventMgr.GetResourceForCurrentMap(TagEnum.STARS);
	    // The goal is the fixed victory-star maximum, not a per-event value. For example, 5 stars
	    // against a maximum of 9 shows 5/9.
	    starGoal = GlobalVars.MAX_VICTORY_STARS;
	    starCountString = starCount.ToString() +"/"+ starGoal.ToString();
	   
	    if(starCountLabel!=null)
	    {
	        starCountLabel.text =  starCountString;
	    }
	
	    // Resets the select button's default tint to opaque white on every redraw.
	    selectButton.GetComponent<UIButton>().defaultColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		
		rewardLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("campaign_reward_title");
		crownLabel.text = string.Empty;
		crownLabel.text = m_ctwEventMgr.GetRemainingResourcesForCurrentEventNode();
		levelLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("leaderboard_level_label") + " " + m_ctwEventMgr.GetLevelForCurrentEventNode();
		
		// When no khan is to be shown, both khan sprites keep whatever active state they had
		// before.
		if (m_ctwEventMgr.ShowKhanForCurrentEventNode())
		{
			khanSprite.SetActive(!m_ctwEventMgr.IsGreaterSpriteForCurrentEventNode());
			greaterKhanSprite.SetActive(m_ctwEventMgr.IsGreaterSpriteForCurrentEventNode());
		}
		
		crownCountWin.SetActive(true); // Always show crown rewards
	    // A locked panel is dimmed to 0.65 alpha and grey, its star window and all three buttons
	    // are hidden, and its age label is shown.
	    if(CanAccess())
	    {
	        frontWindow.alpha = 1.0f;
	        panelBackSprite.color  = new Color32(255,255,255, 255);
	        starCountWin.SetActive(true);
	        
	        // Claim state takes priority over attacking. A claimable panel shows only the claim
	        // button, and a claimed panel shows none of the three buttons.
	        if(CanClaim())
	        {
	            claimButton.SetActive(true);
				selectButton.SetActive(false);
				advanceButton.SetActive(false);
	        }
	        else if(HasClaimed())
            {
	            claimButton.SetActive(false);
				selectButton.SetActive(false);
				advanceButton.SetActive(false);
	        }
	        else
	        {
	            selectButton.SetActive(true);
				advanceButton.SetActive(false);
				claimButton.SetActive(false);
				
				// Only toggle advance button when registered and not has already claimed
				if (m_ctwEventMgr.CanAdvanceEvent())
				{
					advanceButton.GetComponent<BoxCollider>().enabled = true;
				}
				else
				{
					advanceButton.GetComponent<BoxCollider>().enabled = false;
				}
	        }
	        ageLabel.gameObject.SetActive(false);
	    }
	    else
	    {
			selectButton.SetActive(false);
			advanceButton.SetActive(false);
			claimButton.SetActive(false);
	        frontWindow.alpha = 0.65f;
	        panelBackSprite.color = new Color32(128,128,128, 255);
	        starCountWin.SetActive(false);
	        ageLabel.gameObject.SetActive(true);
	    }
	
	}
	
	/// <summary>
	/// Sets the countdown text directly. The next FixedUpdate replaces it.
	/// </summary>
	public void SetEventTimeRemainingText(string str)
	{
		eventTimeRemainingLabel.text = str;
	}
	
	private bool CanClaim()
	{
		return m_ctwEventMgr.CanClaimReward();
	}

	private bool HasClaimed()
	{
		return m_ctwEventMgr.HasClaimedReward();
	}
	
	/// <summary>
	/// Open when no age is required or when the player's age is at least m_age. For example, m_age
	/// 3 with a player age of 2 stays locked.
	/// </summary>
	private bool CanAccess()
	{
		if (m_age > 0)
		{
			return m_age <= Main.GetInstance().pm.GetAge();
		}
		return true;
	}
}
