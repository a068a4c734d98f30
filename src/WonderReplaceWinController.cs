/*
 * Drives the window that lists the wonders the player may switch to. Init runs once: it moves the
 * slot template under the window, hides it, sets the default texts and wires the close button.
 * OnShow picks replace or change wording from whether the wonder is built, then calls
 * SetSlotValues, which rebuilds one WonderReplaceSlotController row per eligible wonder.
 */
using UnityEngine;
using System;

public class WonderReplaceWinController : MonoBehaviour
{		
	public UIGrid wonderSlotContainer;
	public GameObject		wonderSlot;
		
	public UILabel title;
	public UILabel desc;
	public UILabel selectLabel;
	public UnityEngine.GameObject closeButton;
	
	public void Init()
	{							
		Util.Parent(wonderSlot.gameObject, gameObject);
		NGUITools.SetActive(wonderSlot, false);
		
		title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_change_title");
		desc.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_change_body");
		selectLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_select_desc");
		WinMgr.ModalInitHelper(gameObject, closeButton, null);
	}
	
	public void OnShow(EntityController ec)
	{
		if(ec.IsConstructed())
		{
			int age = Util.GetAgeRequirement(ec.entityId);
			title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_replace_title");
			TagEnum costType = GlobalVars.WONDER_REPLACE_COST_TYPE;
			int amt = GlobalVars.GetWonderReplaceCostAmount(age);
			string amtString = string.Empty;
			
			// The cost is shown in the error colour when it exceeds what the player holds. 500
			// against 300 held is red; 500 against 500 held is not.
			if(amt > ec.pm.GetTotalStat(costType))
			{
				amtString += UIMarkup.errorColor;
			}
					
			amtString += NumericFormatter.ToDelimitedString(amt);
			
			if(amt > ec.pm.GetTotalStat(costType))
			{
				amtString += UIMarkup.endMarkup;
			}
			
			// The localized body is formatted with the resource icon as argument 0 and the
			// possibly coloured amount as argument 1.
			desc.text = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_replace_body"), 
				UIMarkup.GetResourceTextIcon(costType), amtString);
		}
		else
		{
			title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_change_title");
			desc.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_change_body");
		}
		
		SetSlotValues(ec);
	}
	
	/// <summary>
	/// Sets the wonder slot values.
	/// </summary>	
	public void SetSlotValues(EntityController ec)
	{		
		// Old rows are destroyed first so that repeated OnShow calls don't pile up rows. Init
		// keeps the template under the window rather than this container, so the template survives
		// the clearing.
		Util.DestroyChildren(wonderSlotContainer.gameObject, true);
		int age = Util.GetAgeRequirement(ec.entityId);
						
		foreach(TagEnum type in Main.gameConfig.wonders)
		{			
			int bagAge = Util.GetAgeRequirement(type);
			// Skips the wonder being replaced and any wonder from another age. For example,
			// replacing an age 3 wonder lists only the other age 3 wonders.
			if(ec.entityId == type || bagAge != age) continue;
			
			GameObject slot = GameObject.Instantiate(wonderSlot) as GameObject;
			NGUITools.AddExistingChild(wonderSlotContainer.gameObject, slot);
			WonderReplaceSlotController wonderController = slot.GetComponent<WonderReplaceSlotController>();
			wonderController.Init(ec, type);							
			slot.SetActive(true);											
		}
		
		wonderSlotContainer.Reposition();
	}
}
