/*
 * Draws one campaign map node and switches its look by the node's state. Init stores the manager
 * and the dot config, sets the localized label, and collects the sprites under the two star
 * containers; UpdateUI needs those, so Init must run first. UpdateUI checks the states in a fixed
 * order: not attackable, then conquered, then reachable, and otherwise locked. Only the conquered
 * state shows star slots, and it lights as many stars as the dot's stored star count.
 */
using UnityEngine;
using System.Collections.Generic;

public class CampaignDotController : MonoBehaviour
{
  public UILabel label;
  public UISprite sprite;
  public UISprite lockSprite;
  public UISprite backingSprite;
  public UISprite pingSprite;
  public GameObject starSlotsContainer;
  public GameObject starsContainer;

  /// <summary>
  /// Both lists hold only the children that carry a UISprite, in child order. That order matters
  /// because the conquered state lights stars by their index.
  /// </summary>
  List<UISprite> starSlots;
  List<UISprite> stars;

  /// <summary>
  /// Copied from the config in Init and set again in every state of UpdateUI.
  /// </summary>
  string m_spritename;
  CampaignDotConfig m_dot;
  CampaignMgr m_campaignMgr;

  public void Init( CampaignMgr campaignMgr, CampaignDotConfig dot )
  {
    m_campaignMgr = campaignMgr;
    m_dot = dot;
    m_spritename = m_dot.spriteName;

    label.text = LocMgr.instance.Get( m_dot.displayName, m_dot.displayNameID );

    starSlots = new List<UISprite>();
    stars = new List<UISprite>();

    // If a container is not assigned, its list stays empty and the matching loops in UpdateUI do
    // nothing.
    if ( starsContainer != null )
    {
      for ( int i = 0; i < starsContainer.transform.childCount; ++i )
      {
        GameObject child = starsContainer.transform.GetChild( i ).gameObject;
        UISprite spr = child.GetComponent< UISprite >();
        if ( spr != null )
        {
          stars.Add( spr );
        }
      }
    }

    if ( starSlotsContainer != null )
    {
      for ( int i = 0; i < starSlotsContainer.transform.childCount; ++i )
      {
        GameObject child = starSlotsContainer.transform.GetChild( i ).gameObject;
        UISprite spr = child.GetComponent< UISprite >();
        if ( spr != null )
        {
          starSlots.Add( spr );
        }
      }
    }
  }

  public CampaignDotConfig GetDot()
  {
    return m_dot;
  }

  public void UpdateUI()
  {
    // This check comes first, so a dot that cannot be attacked gets this muted look and no stars,
    // whether or not it is conquered or reachable.
    if ( !m_dot.canAttack )
    {
      sprite.spriteName = m_spritename;
      sprite.color = new Color32( 152, 197, 255, 255 );
      pingSprite.enabled = false;
      sprite.GetComponent< TweenScale >().enabled = false;

      label.color = new Color32( 150, 190, 255, 255 );
      label.fontSize = 48;
      label.effectStyle = UILabel.Effect.ShadowAndOutline;
      // Runs in every branch after spriteName is set, so the sizing works on the sprite just
      // assigned.
      WinMgr.MakePixelPerfectTimesPercent( sprite, 1.8f );

      lockSprite.gameObject.SetActive( false );

      foreach ( UISprite slot in starSlots )
      {
        slot.gameObject.SetActive( false );
      }

      foreach ( UISprite star in stars )
      {
        star.gameObject.SetActive( false );
      }
    }
    else if ( m_campaignMgr.IsConquered( m_dot.id ) )
    {
      sprite.spriteName = m_spritename;
      sprite.color = new Color32( 152, 197, 255, 255 );
      sprite.GetComponent< TweenScale >().enabled = false;
      pingSprite.enabled = false;

      label.color = new Color32( 150, 190, 255, 255 );
      label.fontSize = 48;
      label.effectStyle = UILabel.Effect.ShadowAndOutline;
      WinMgr.MakePixelPerfectTimesPercent( sprite, 1.8f );

      lockSprite.gameObject.SetActive( false );

      foreach ( UISprite slot in starSlots )
      {
        slot.gameObject.SetActive( true );
      }

      // count is the index of the current star, used to compare against the stored star total.
      int count = 0;
      // The key joins the current campaign, an underscore and the dot id. For example, a campaign
      // value of 2 and a dot id of 5 give the key "2_5".
      string campaignKey = Main.GetInstance().campaignMgr.GetCurrentCampaign()+"_"+m_dot.id;
      int number = Main.GetInstance().campaignMgr.GetResourceForCampaign(campaignKey, TagEnum.STARS);

      foreach ( UISprite star in stars )
      {
        // Stars below the stored count are shown and the rest are hidden. With 3 stars and a count
        // of 2, the first two show and the third is hidden. A count of zero or less hides them
        // all; a count above the star total shows them all.
        if ( count < number )
        {
          star.gameObject.SetActive( true );
        }
        else
        {
          star.gameObject.SetActive( false );
        }

        count++;
      }
    }
    else if ( m_campaignMgr.CanBeReached( m_dot ) )
    {
      sprite.spriteName = m_spritename;
      sprite.color = new Color32( 255, 255, 255, 255 );
      label.color = new Color32( 255, 252, 213, 255 );
      label.fontSize = 64;
      sprite.GetComponent< TweenScale >().enabled = true;
      pingSprite.enabled = true;
      label.effectStyle = UILabel.Effect.ShadowAndOutline;
      WinMgr.MakePixelPerfectTimesPercent( sprite, 1.8f );

      lockSprite.gameObject.SetActive( false );

      foreach ( UISprite slot in starSlots )
      {
        slot.gameObject.SetActive( false );
      }

      foreach ( UISprite star in stars )
      {
        star.gameObject.SetActive( false );
      }
    }
    else
    {
      sprite.spriteName = m_spritename;
      sprite.color = new Color32( 255, 165, 140, 255 );
      sprite.GetComponent< TweenScale >().enabled = false;
      // Only this locked state changes backingSprite, dimming it to 12% alpha.
      backingSprite.color = new Color( 1f, 1f, 1f, 0.12f );
      pingSprite.enabled = false;

      label.color = new Color32( 255, 204, 128, 255 );
      // The locked label is drawn flat, with no shadow or outline, unlike the other three states.
      label.effectStyle = UILabel.Effect.None;
      label.fontSize = 48;
      WinMgr.MakePixelPerfectTimesPercent( sprite, 1.8f );

      lockSprite.gameObject.SetActive( true );

      foreach ( UISprite slot in starSlots )
      {
        slot.gameObject.SetActive( false );
      }

      foreach ( UISprite star in stars )
      {
        star.gameObject.SetActive( false );
      }
    }
  }
}
