/*
 * Drives one action button. SetData stores the action's data and wires the click to run the
 * action, and UpdateUI rebuilds the cost text, dimming and icon from that data. FixedUpdate calls
 * UpdateUI on every physics step once data is set, so the text follows the player's resources
 * live. Setting IsHiding stops these refreshes.
 */
using UnityEngine;
using MiniJSON;
using static Analytics;

public class ActionIconController : MonoBehaviour
{	
	// VARIABLES - PUBLIC

	public UILabel actionLabel;
	public UILabel amountLabel;
	public UISprite icon;
	public UISprite costbackSprite;
	public UIPanel panel;
	public InputHandler inputHandler;
	public Animation appearAnimation;

	public void SetData(ActionIconData actionIconData, UIImageButton button)
	{
		m_data = actionIconData;	
		inputHandler.OnClickAction = () =>
		{
			DBG.AddEventHistory("action: " + actionIconData.title + " " + actionIconData.ent.name);
			actionIconData.action.Invoke();
			//only tracking for early FTUE actions; this flag should be set off in RailsMgr, and immediately next call should call event
			if(RailsMgr.Instance.omniataNextAction)
			{
				// The flag is cleared first, so the tutorial completion events go out for one
				// click only.
				RailsMgr.Instance.omniataNextAction = false;
				Platform.FTUEEvent("post_rails");

				SocialNetworkMgr.instance.LogEventFacebook("fb_mobile_tutorial_completion", 1.0f, null);
				Adjust.trackEvent("tutorialCompletion", null);
			}
		};
		m_isHiding = false;
		m_imageButton = button;
		UpdateUI();
	}

	private bool m_isHiding = false;
	private ActionIconData m_data;
	private UIImageButton m_imageButton;

	public bool IsHiding
	{
		get { return m_isHiding; }
		set { m_isHiding = value; }
	}

	public void UpdateUI()
	{
		if (m_isHiding)
			return;

		string amount = string.Empty;
		costbackSprite.alpha = 0f;
		if(m_data.costType != TagEnum.NULL)
		{
			// A shortfall opens the text in the error color, which the [-] tag closes later; e.g.
			// a cost of 1500 with 1000 held shows 1500 in that color, then the resource icon.
			if(Main.GetInstance().pm.GetTotalStat(m_data.costType) < m_data.cost)
			{
				amount += UIMarkup.errorColor;
				costbackSprite.alpha = 0.8f;
			}
			// A zero gem cost shows the localized free text instead of a number.
			if(m_data.costType == TagEnum.GEMS && m_data.cost == 0)
			{
				amount += Main.GetInstance().miscMessagesMgr.GetWithLoc("action_free");
				costbackSprite.alpha = 0.8f;
			}
			else
			{
				amount = amount + NumericFormatter.ToDelimitedString(m_data.cost) + "[-]" + UIMarkup.GetResourceTextIcon(m_data.costType);
				costbackSprite.alpha = 0.8f;
			}
		}

		if(m_data.citizensConsumed > 0)
		{
			if(Main.GetInstance().citizenManager.GetNumCitizensAvailable() < m_data.citizensConsumed && !RailsMgr.Instance.IsEnabled())//if we are tutorial then ignore check since we will post citizens after
			{
				amount += UIMarkup.errorColor;
				costbackSprite.alpha = 0.8f;
			}
			amount +=  " " + NumericFormatter.ToDelimitedString(m_data.citizensConsumed) + "[-]" + UIMarkup.buildersIcon;
			costbackSprite.alpha = 0.8f;
		}

		// Time is appended after any cost and citizen text, separated by a space.
		if(m_data.time > 0)
		{
			amount = amount + " " + UIMarkup.GetTimeString(m_data.time);
			costbackSprite.alpha = 0.8f;
		}

		amountLabel.text = amount;

		string content = string.Empty;
		float spriteColorAlpha = 1.0f;

		// When canDo reports false, the icon and labels draw at half alpha and the button is
		// disabled. The cost back fades to 0.4, or hides when there is no cost text.
		if(m_data.canDo != null && m_data.canDo() == false)
		{
			spriteColorAlpha = 0.5f;
			if(amountLabel.text == string.Empty)
				costbackSprite.alpha = 0.0f;
			else
				costbackSprite.alpha = 0.4f;

			if(m_imageButton != null)
				m_imageButton.isEnabled = false;
		}
		else
		{
			if(m_imageButton != null)
				m_imageButton.isEnabled = true;
		}

		icon.alpha = spriteColorAlpha;
		actionLabel.alpha = spriteColorAlpha;
		amountLabel.alpha = spriteColorAlpha;

		content += m_data.title;
		actionLabel.text = content;

		gameObject.name = m_data.id;
		
		if(m_data.icon != null && m_data.icon != string.Empty)
		{
			icon.gameObject.SetActive(true);
			icon.SetUISpriteNameUsingXmlId(m_data.icon);
			
			WinMgr.MakePixelPerfectTimesPercent(icon,1.0f);
		}
		else
		{
			// With no icon name the icon object is turned off. It is turned back on when
			// a later icon is set.
			icon.gameObject.SetActive(false);
		}
	}

	public string GetTitle()
	{
		return m_data.title;
	}
	
	void FixedUpdate()
	{
		if (m_data == null)
			return;
		
		UpdateUI();
	}
}
