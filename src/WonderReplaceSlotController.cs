/*
 * Fills one choice row in the wonder replacement window and handles its clicks. Init must run
 * first: it stores the wonder being replaced and the candidate type, writes the labels and icon,
 * collapses the description and attaches both click handlers. A click on the row either opens a
 * confirmation window or replaces at once through DoReplace, depending on whether the current
 * wonder is already built. The info button flips the description between ShowInfo and HideInfo,
 * which share the m_infoActive flag.
 */
using System;
using UnityEngine;

public class WonderReplaceSlotController : MonoBehaviour
{
	public UILabel titleLabel;
	public UILabel costLabel;
	public UILabel citizenLabel;
	public UILabel timeLabel;	
	public UISprite iconSprite;
	
	public UnityEngine.GameObject infoButton;
	public UILabel descriptionLabel;
	public UISprite descriptionSprite;
	public UISprite descriptionCarat;
	
	private TagEnum m_type;	// type of the wonder this slot represents 
	private EntityController ec; // type for the wonder that is being replaced 
	private bool m_infoActive;	// is the info description window expanded	
	
	/// <summary>
	/// Passes in the appropriate data for display.
	/// </summary>
	/// <param name='ec'> EntityController. that is being updated </param>
	/// <param name='type'>Type of the wonder to build.</param>
	public void Init(EntityController ec, TagEnum type)
	{						
		this.ec = ec;
		m_type = type;
		m_infoActive = false;
		
		titleLabel.text = Util.GetDisplayName(m_type);
		// age is the age requirement of the wonder being replaced, not of the candidate, and it
		// drives every cost, citizen and time lookup, so all rows in one window show the same
		// figures.
		int age = Util.GetAgeRequirement(ec.entityId);
			
		if(ec.IsConstructed())
		{
			TagEnum costType = GlobalVars.WONDER_REPLACE_COST_TYPE;
			int amt = GlobalVars.GetWonderReplaceCostAmount(age);
			// Despite its name, ownedAmt is the shortfall: cost minus what the player holds. With
			// a cost of 500 and 300 held it is 200, so a non-gem amount is drawn in the error
			// colour; with 800 held it is -300 and no colour is added.
			int ownedAmt =  amt - ec.pm.GetTotalStat(costType);
			int citizensCost = GlobalVars.GetWonderReplaceCitizens(age);
			int availableCitizens = Main.GetInstance().citizenManager.GetNumCitizensAvailable();
			double time = GlobalVars.GetWonderReplaceTime(age);
			
			timeLabel.text = "[time]" + UIMarkup.GetTimeString(time);
			
			
			string costString = string.Empty;
			
			if(costType != TagEnum.GEMS && ownedAmt > 0)
			{
				costString += UIMarkup.errorColor;
			}
				
			costString += NumericFormatter.ToDelimitedString(amt);
			
			if(ownedAmt > 0)
			{
				costString += UIMarkup.endMarkup;
			}			
			costLabel.text = costString + UIMarkup.GetResourceTextIcon(costType);
		
			string out_str = string.Empty;
			
			// Citizen cost turns red when more citizens are needed than are currently free, e.g. 4
			// needed with 3 available.
			if(citizensCost > availableCitizens)
			{
				out_str += UIMarkup.errorColor;
			}
					
			out_str += NumericFormatter.ToDelimitedString(citizensCost);	
			
			if(citizensCost > availableCitizens)
			{
				out_str += UIMarkup.endMarkup;
			}			
			citizenLabel.text = out_str + UIMarkup.buildersIcon;	
		}
		else
		{
			// For an unbuilt wonder no citizens or time are shown, and the cost label carries a
			// localized message instead of an amount.
			citizenLabel.text = string.Empty;
			timeLabel.text = string.Empty;
			
			costLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_crest_button");
		}
		
		descriptionLabel.text = Util.GetDescription(m_type);
	
		iconSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(m_type));
    	
    	WinMgr.MakePixelPerfectTimesPercent(iconSprite,1);
		
		// Every row starts collapsed, and this also sets m_infoActive to false, so the first info
		// click expands.
		HideInfo();
		
		UIEventListener.Get(gameObject).onClick+= (go)=>
		{
			// The built state is read when the click happens, not captured at Init.
			if(ec.IsConstructed())
			{
				WinMgr.GetInstance().ShowWonderReplaceUpgradeWin(ec, m_type);
			}
			else // no need for a popup because it's not constructed and so no wonder option can be lost
			{
				DoReplace();
			}
		};
		
		UIEventListener.Get(infoButton).onClick += (go)=>
		{
			if(m_infoActive)
				HideInfo();
			else
				ShowInfo();	
		};
	}
	
	private void DoReplace()
	{
		WinMgr.GetInstance().HideWonderReplaceWin();
		// The window is hidden before the replacement, and the current built state is passed along
		// with the new type.
		ec.ReplaceWonder(m_type, ec.IsConstructed(), false);
	}
	
	private void ShowInfo()
	{			
		m_infoActive = true;
		descriptionLabel.gameObject.SetActive(true);
		descriptionSprite.gameObject.SetActive(true);
		descriptionCarat.gameObject.SetActive(true);
	}
	
	private void HideInfo()
	{
		m_infoActive = false;
		descriptionLabel.gameObject.SetActive(false);
		descriptionSprite.gameObject.SetActive(false);
		descriptionCarat.gameObject.SetActive(false);
	}
}
