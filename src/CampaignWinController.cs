/*
 * Runs the campaign map window. Init takes a manager, wires the attack and win button clicks, and
 * rebuilds the dot nodes from the manager's dot configs; each node selects itself when clicked.
 * UpdateUI moves the attack popup to the selected dot, shows or hides the buttons, fills in the
 * description and reward text, and refreshes every dot node and the campaign title. UpdateUI
 * relies on Init having set the manager, the dot list and a selection.
 */
using UnityEngine;
using System.Collections.Generic;

public class CampaignWinController : MonoBehaviour
{
  public GameObject attackWin;
  public GameObject attackButton;
  public GameObject winButton;
  public UILabel attackLabel;
  public UILabel attackButtonLabel;
  public UILabel rewardsLabel;
  public UILabel rewardsSubLabel;
  GameObject rewardsContainer;
  public UILabel titleLabel;
  public UILabel rewardLabel;

  public UILabel descriptionLabel;

  public UILabel attackMessageLabel;

  public CampaignDotController selectedDotController;

  public GameObject dotsWin;

  List< CampaignDotController > m_campaignDotControllers;
  CampaignMgr m_campaignMgr;
  /// <summary>
  /// Set true at the end of the first Init, so later Init calls do not add the button click
  /// callbacks a second time.
  /// </summary>
  bool m_buttonHandlersAdded;

  public void Init( CampaignMgr campaignMgr, GameObject campaignDotPrefab )
  {
    m_campaignMgr = campaignMgr;
    // Found as the parent of rewardsLabel; it is hidden only when the dot has no reward.
    rewardsContainer = rewardsLabel.transform.parent.gameObject;
    attackLabel.gameObject.SetActive( false );

    InputHandler attackHandler = attackButton.GetComponent< InputHandler >();
    if ( attackHandler == null )
    {
      attackHandler = attackButton.AddComponent< InputHandler >();
    }
    // Without braces, this check covers only the callback assignment that follows.
    if ( !m_buttonHandlersAdded )
    attackHandler.OnClickEventCallback += () =>
      {
        // Clicks are ignored while the window is inactive in the hierarchy.
        if ( !this.gameObject.activeInHierarchy )
        {
          return;
        }

        Analytics.Platform.BattleFunnelPveEvent( "attack", selectedDotController.GetDot().mapFile );

        DBG.AddEventHistory( "campaign_win_attack_click" );
        attackMessageLabel.gameObject.SetActive( false );

        // The steps run in order: close the combat select window, record the attack in the
        // manager, then start the dot's map with its predefined troops and ftue flag.
        WinMgr.GetInstance().combatSelectWin.Hide();

        m_campaignMgr.StartAttack( selectedDotController.GetDot() );
        Main.GetInstance().StartPredefinedSingleplayMapAttack_PredefinedTroops(
            selectedDotController.GetDot().mapFile, false, selectedDotController.GetDot().ftue );
      };

    InputHandler winHandler = winButton.GetComponent< InputHandler >();
    if ( winHandler == null )
    {
      winHandler = winButton.AddComponent( "InputHandler" ) as InputHandler;
    }
    if ( !m_buttonHandlersAdded )
    winHandler.OnClickEventCallback += () =>
      {
        if ( !this.gameObject.activeInHierarchy )
        {
          return;
        }

        DBG.AddEventHistory( "campaign_win_win_click" );

        // This uses m_campaignMgr, so it acts on the manager passed to the latest Init.
        m_campaignMgr.Conquer( selectedDotController.GetDot() );

        UpdateUI();
      };

    m_buttonHandlersAdded = true;
    m_campaignDotControllers = new List<CampaignDotController>();

    bool firstDot = true;
    // Dot objects left from an earlier Init are destroyed before the nodes are rebuilt.
    Util.DestroyChildren( dotsWin.gameObject );

    foreach ( CampaignDotConfig dot in m_campaignMgr.dots )
    {
      GameObject newDot = GameObject.Instantiate( campaignDotPrefab ) as GameObject;

      newDot.name = dot.id.ToString();
      newDot.SetActive( true );

      Util.Parent( newDot, dotsWin );

      newDot.transform.localPosition = dot.position;

      CampaignDotController dotController = newDot.GetComponent< CampaignDotController >();
      dotController.Init( m_campaignMgr, dot );

      m_campaignDotControllers.Add( dotController );

      InputHandler handler = dotController.GetComponent< InputHandler >();
      if ( handler == null )
      {
        handler = dotController.gameObject.AddComponent< InputHandler >();
      }
      // Each new node gets its own click callback. The callback holds that iteration's controller
      // and config, so a click selects that node.
      handler.OnClickEventCallback += () =>
        {
          DBG.AddEventHistory( "campaign_win_dot_click:" + dotController.transform.name );

          selectedDotController = dotController;
          UpdateUI();

          Analytics.Platform.BattleFunnelPveEvent( "tap_node", dot.mapFile );
        };

      // The first dot config becomes the default selection. With no dots, the selection stays
      // whatever it was before.
      if ( firstDot )
      {
        selectedDotController = dotController;
        firstDot = false;
      }
    }
    
    UpdateUI();
  }

  public void Show()
  {
  }

  public void OnEnable()
  {
    // Refreshes the window without the attack popup and then blanks the description and reward
    // text.
    UpdateUI( false );
  }

  public bool IsInitialized()
  {
    return m_campaignMgr != null;
  }

  public void UpdateUI( bool showAttackWin = true )
  {
    attackMessageLabel.gameObject.SetActive( false );

    attackWin.SetActive( showAttackWin );

    Vector3 winPos = selectedDotController.transform.localPosition;
    attackWin.transform.localPosition = winPos;

    CampaignDotConfig dotConfig = selectedDotController.GetDot();

    // The attack button needs both the canAttack flag and reachability.
    if ( dotConfig.canAttack && m_campaignMgr.CanBeReached( dotConfig ) )
    {
      attackButton.SetActive( true );
    }
    else
    {
      attackButton.SetActive( false );
    }
    // This id is the key used to look up saved campaign resources for the selected map.
    string campaignMapID = CampaignMgr.GetMapID(m_campaignMgr.GetCurrentCampaign(),dotConfig.id);
    if ( dotConfig.description != string.Empty )
    {
      descriptionLabel.text = LocMgr.instance.Get( dotConfig.description, dotConfig.descriptionID );
    }
    else
    {
      descriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc( "campaign_missing_desc" );
    }

    // A dot at max stars shows only the conquered message. In this branch the container's
    // visibility and the attack button label are left unchanged.
    if ( dotConfig.HasMaxStars() )
    {
      rewardsLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc( "campaign_conquered" ) + " ";
    }
    else if ( dotConfig.hasReward )
    {
      rewardsContainer.SetActive( true );

      rewardsSubLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc( "campaign_reward_title" ) + string.Empty;

      rewardsLabel.text = string.Empty;
      foreach ( DeltaConfig reward in dotConfig.rewards )
      {
        TagEnum tag = reward.tag;
        int rewardAmount = 0;
        // Saved resources for this map take priority over the config amount.
        if (Main.GetInstance().campaignMgr.HasSavedCampaignResources(campaignMapID))
        {

            rewardAmount = Main.GetInstance().campaignMgr.GetResourceForCampaign(campaignMapID, tag);
        }
        else
        {
            rewardAmount = reward.GetAmount();
        }
        // Each reward adds a delimited number, a resource icon and a trailing space.
        rewardsLabel.text += NumericFormatter.ToDelimitedString( rewardAmount.ToString() ) + UIMarkup.GetResourceTextIcon( tag ) + " ";
      }

      attackButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc( "campaign_attack" );
    }
    else
    {
      rewardsLabel.text = string.Empty;
      rewardsSubLabel.text = string.Empty;
      rewardsContainer.SetActive( false );
    }

    foreach ( CampaignDotController controller in m_campaignDotControllers )
    {
      controller.UpdateUI();
    }

    titleLabel.text = m_campaignMgr.GetCampaignName(m_campaignMgr.GetCurrentCampaign());
    rewardLabel.text = string.Empty;
    foreach ( DeltaConfig reward in Main.GetInstance().campaignMgr.GetCampaignRewards() )
    {
      rewardLabel.text += NumericFormatter.ToDelimitedString( reward.GetAmount() ) + UIMarkup.GetResourceTextIcon( reward.tag ) + " ";
    }

    if ( Main.godMode )
    {
      // The win button appears only in god mode, under the attack button's conditions plus the dot
      // not being at max stars.
      winButton.SetActive( dotConfig.canAttack && m_campaignMgr.CanBeReached( dotConfig ) && !dotConfig.HasMaxStars() );
    }
    else
    {
      winButton.SetActive( false );
    }

    // With the popup hidden, the texts filled in above are cleared again.
    if ( !showAttackWin )
    {
      descriptionLabel.text = string.Empty;
      rewardsLabel.text = string.Empty;
    }
  }
}
