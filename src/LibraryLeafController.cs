/*
 * Drives one slot of the library tech tree, showing a single tech through three levels and letting
 * the player research it with resources or buy it instantly with gems. Init wires the buttons
 * once, SetLibrary supplies the library entity that every status, purchase and finish path
 * queries, and UpdateUI recomputes the slot from that entity. UpdateUI advances m_tech and level
 * past each researched level, then picks a state string that SetButtonState turns into colours,
 * sprites, visible buttons and branch colours. Clicking research opens a purchase popup whose two
 * callbacks lead either to normal research (with a resource top-up popup when short) or to a
 * confirmed instant buyout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One component per tech slot; the GameObject's name is the key used to look up the base tech in
/// the game config.
/// </summary>
public class LibraryLeafController : MonoBehaviour
{
	public UIMultistateImageButton image;
	/// <summary>
	/// Last state applied by SetButtonState; BeginResearch opens its popup only while this is
	/// "ACTIVE".
	/// </summary>
	public string buttonState;
	public UISprite iconSprite;
	public UISprite backgroundSprite;
	/// <summary>
	/// One connector per TECH requirement, in requirement order; the first one's starting colour is
	/// kept as the researched colour.
	/// </summary>
	public GameObject [] branchSprites;
	public UILabel titleLabel;
	public UILabel levelLabel;
	public UILabel reqLabel;
	public UILabel descriptionLabel;
	public UILabel costLabel;
	private UILabel infoLabel;
	/// <summary>
	/// Number of researched levels, from 0 to 3; it selects the lit level sprites, the level label
	/// and which level's config m_tech holds.
	/// </summary>
	public int level;
	public GameObject infoButton;
	public GameObject infoPanel;
	public GameObject researchButton;
	public GameObject finishButton;
	/// <summary>
	/// Three level indicators, lit left to right by SetLevel, so at least three entries are needed.
	/// </summary>
	public GameObject [] levelSprites;
	/// <summary>
	/// Looked up again from the child named "UpgradingWin" on each SetButtonState call, replacing
	/// any inspector value.
	/// </summary>
	public GameObject upgradingWin;
	private bool infoShown;
	
	/// <summary>
	/// Config of the level currently shown: the base tech at first, then the "_02" and "_03"
	/// variants as UpdateUI finds earlier levels researched.
	/// </summary>
	private TechConfig	m_tech;
	
	/// <summary>
	/// Guards Init so the click handlers are subscribed only once; later calls only clear
	/// infoShown.
	/// </summary>
	private bool m_inited = false;
	
	/// <summary>
	/// Ids of the three levels, derived by PopulateInfoPanel and read by SetInfoPanels.
	/// </summary>
	private string techLevelOneString = string.Empty;
	private string techLevelTwoString = string.Empty;
	private string techLevelThreeString = string.Empty;
	
	private LibraryTreeWinController 	m_libraryWin;
	/// <summary>
	/// Researched connector colour, captured in Init before any recolouring.
	/// </summary>
	private Color32 branchColor = new Color32(0,0,0,0);
	
	/// <summary>
	/// Assigned only through SetLibrary, so it must be set before UpdateUI, a purchase or a finish
	/// click runs.
	/// </summary>
	private EntityController m_library;
	
	/// <summary>
	/// First call resets level, binds the window, loads the base tech and subscribes the handlers;
	/// later calls leave all of that untouched.
	/// </summary>
	public void Init(LibraryTreeWinController win) 
	{
		infoShown = false;
		if ( m_inited == false )
		{
			m_inited = true;
			level = 0;
		
			m_libraryWin = win;
			infoShown = false;

			m_tech = Main.gameConfig.techs[this.name];
			
			// activate the gameobject
			gameObject.SetActive( true );
			// Read before UpdateBranchSprites can grey the connectors, otherwise the researched
			// colour would be lost.
			branchColor = (Color32)(branchSprites[0].GetComponent<UISprite>().color);
			// Needs m_tech from the line above, because the three level ids are derived from its
			// id.
			PopulateInfoPanel();
			UIEventListener.Get(researchButton).onClick += delegate ( GameObject go )
			{
				DBG.AddEventHistory("market_win_close_click");
				BeginResearch();
			};
			UIEventListener.Get(infoButton).onClick += delegate ( GameObject go )
			{
				DBG.AddEventHistory("market_win_close_click");
				ToggleInfoWindow();
			};
			// Finishing spends gems on the library's current research; with too few, the generic
			// not-enough popup is shown instead.
			UIEventListener.Get(finishButton).onClick += delegate ( GameObject go )
			{
				DBG.AddEventHistory("library_tree_finish_click");
				if (m_library.CanBuyThrough() == true)
				{
					m_library.DoBuyThrough();
				}
				else
				{
					WinMgr.GetInstance().NotEnoughCrowns();	
				}
			};
		}
	}

	/// <summary>
	/// Returns to the base level config without touching the widgets; the next UpdateUI walks the
	/// levels again, and the handlers stay subscribed because m_inited is not cleared.
	/// </summary>
	public void OnSoftReset()
	{
		level = 0;
		m_tech = Main.gameConfig.techs[this.name];
	}
	
	public void SetLibrary(EntityController lib)
	{
		m_library = lib;
	}
	
	/// <summary>
	/// Lights the first `level` sprites; a level outside 0 to 3 leaves them as they were.
	/// </summary>
	public void SetLevel()
	{
		if (level == 0)
		{	
			levelSprites[0].SetActive(false);
			levelSprites[1].SetActive(false);
			levelSprites[2].SetActive(false);
		}
		if (level == 1)
		{	
			levelSprites[0].SetActive(true);
			levelSprites[1].SetActive(false);
			levelSprites[2].SetActive(false);
		}
		if (level == 2)
		{
			levelSprites[0].SetActive(true);
			levelSprites[1].SetActive(true);
			levelSprites[2].SetActive(false);
		}
		if (level == 3)
		{
			levelSprites[0].SetActive(true);
			levelSprites[1].SetActive(true);
			levelSprites[2].SetActive(true);
		}
	}
	
	/// <summary>
	/// Remaining research time is converted to gems; a price under 1 gem shows the "free" text
	/// instead of a number.
	/// </summary>
	public void SetFinish()
	{
		int tempgems = BuyoutCalculator.ConvertTimeToGems(m_library.GetResearchTimeLeft(), true);
		string finishText = NumericFormatter.ToDelimitedString(tempgems) + UIMarkup.GetResourceTextIcon(TagEnum.GEMS);
		if ( tempgems < 1 )
		{
			finishText = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_free");
		}
		finishButton.transform.transform.FindChild("Label").GetComponent<UILabel>().text = finishText;
		finishButton.transform.transform.FindChild("Frame").GetComponent<UISprite>().spriteName = "ButtonAqua";
		finishButton.transform.transform.FindChild("LabelT").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_finish_now");
		finishButton.GetComponent<UIButton>().tweenTarget = finishButton.transform.transform.FindChild("Frame").gameObject;
		finishButton.GetComponent<UIButton>().pressedSprite = "ButtonAquaDOWN";
		finishButton.GetComponent<UIButton>().normalSprite = "ButtonAqua";
	}
	
	/// <summary>
	/// Builds the info body from all three levels, so PopulateInfoPanel must have set the three ids
	/// first.
	/// </summary>
	public void SetInfoPanels()
	{
		TechConfig tech = TechConfig.Get(techLevelOneString);
		TechConfig tech2 = TechConfig.Get(techLevelTwoString);
		TechConfig tech3 = TechConfig.Get(techLevelThreeString);
		
		infoLabel = gameObject.transform.Find("InfoPanel/BodyLabel").GetComponent<UILabel>();
		infoLabel.text = 
			Main.GetInstance().miscMessagesMgr.GetWithLoc("library_slot_level_1") + tech.GetFormattedDescriptionText() + 
			"\n" + Main.GetInstance().miscMessagesMgr.GetWithLoc("library_slot_level_2") + tech2.GetFormattedDescriptionText() +
			"\n" + Main.GetInstance().miscMessagesMgr.GetWithLoc("library_slot_level_3") + tech3.GetFormattedDescriptionText();
	}
	
	/// <summary>
	/// Only the id's last character is tested, so any id ending in 2 or 3 is read as a level suffix
	/// and the last three characters are dropped as "_02" or "_03".
	/// </summary>
	public void PopulateInfoPanel()
	{
		if(m_tech.id.Substring( m_tech.id.Length -1) == "2")
		{
			// Example: "abc_02" loses "_02" to give "abc", so the levels become "abc", "abc_02"
			// and "abc_03".
			string levelone = m_tech.id.Remove( m_tech.id.Length - 3);
			techLevelOneString = levelone;
			techLevelTwoString = m_tech.id;
			techLevelThreeString = levelone + "_03";
		}
		else if(m_tech.id.Substring( m_tech.id.Length -1) == "3")
		{
			string leveltwo = m_tech.id.Remove( m_tech.id.Length - 3);
			techLevelOneString = leveltwo;
			techLevelTwoString = leveltwo + "_02";
			techLevelThreeString = m_tech.id;
		}
		else
		{
			techLevelOneString = m_tech.id;
			techLevelTwoString = m_tech.id + "_02";
			techLevelThreeString = m_tech.id + "_03";
		}
		SetInfoPanels();
	}
	
	/// <summary>
	/// Advances through researched levels by recursion, then styles the slot for the first
	/// unresearched level or the maxed state. Example: with "abc" and "abc_02" researched, the
	/// first call moves to "abc_02" at level 1, the second to "abc_03" at level 2, and the third
	/// finds it unresearched and styles it. The outer calls then rerun the state and cost steps
	/// with that final m_tech and level, but each keeps the reqMet it computed for its own earlier
	/// tech.
	/// </summary>
	public void UpdateUI()
	{		
		LibraryTech activeTech = m_library.GetTechBeingResearched();
		bool reqMet = false;
		
		// If Library Requirements met, set true
		foreach (KeyValuePair<string,string> kp in m_tech.requirements)
		{
			if (kp.Key == "LEVEL")
			{				
				EntityController lib = Main.GetInstance().tagQuery.Get(TagEnum.library)[0];
				
				if (lib.GetLevel() >= int.Parse(kp.Value) && !reqMet)
				{
					reqMet = true;
				}
			}
		}
		
		// set icon
		iconSprite.SetUISpriteNameUsingXmlId( m_tech.GetName());
		
		// set title
		titleLabel.text = m_tech.GetDisplayName();
		
		// set level
		if (level >= 3)
		{
			levelLabel.text = string.Empty;
		}
		else
		{
			levelLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_slot_level") + (level+1).ToString() ;
		}
		
		descriptionLabel.text = m_tech.GetFormattedDescriptionText();
		
		// If Researched
		if(m_library.HasResearchedTech(m_tech))			
		{
			// Base id plus "_02", e.g. "abc" becomes "abc_02".
			if (level == 0)
			{
				string temp = m_tech.id + "_02";
				m_tech = TechConfig.Get(temp);
				level++;
				UpdateUI();
			}
			else if (level == 1)
			{
				// Strips "_02" from the level-two id before adding "_03", e.g. "abc_02" becomes
				// "abc_03".
				string temp = m_tech.id.Remove( m_tech.id.Length - 3);
				temp = temp + "_03";
				m_tech = TechConfig.Get(temp);
				level++;
				UpdateUI();
			}
			else if (level == 2)
			{
				// Keeps m_tech on the third-level config and recurses once more; the inner call
				// sees level 3, lights all three sprites and marks the slot researched, which ends
				// the recursion.
				level++;
				UpdateUI();
			}
			if (level == 3)
			{
				level = 3;
				// maxed out
			}
			SetLevel();
			// Priority: maxed, then startable, then missing library level, then other locks;
			// RESEARCHING below is applied on top, so SetButtonState can run twice in one pass.
			if (level > 2)
			{
				SetButtonState("RESEARCHED");
			}	
			else if( m_library.CanStartLibraryResearch(m_tech) )
			{
				SetButtonState("ACTIVE");
			}
			// Mark as Level Lock
			else if( !reqMet )
			{
				SetButtonState("LEVEL_LOCKED");
			}
			// Mark as Locked Tech
			else 
			{
				SetButtonState("LOCKED");
			}
			// mark as in progress			
			if( activeTech != null && activeTech.id == m_tech.id)
			{
				SetButtonState("RESEARCHING");
			}
		}
		// Haven't Researched
		else
		{
			if (level > 2)
			{
				SetButtonState("RESEARCHED");
			}
			else if( m_library.CanStartLibraryResearch(m_tech) )
			{
				SetButtonState("ACTIVE");
			}
			// Mark as Level Lock
			else if( !reqMet )
			{
				SetButtonState("LEVEL_LOCKED");
			}
			// Mark as Locked Tech
			else 
			{
				SetButtonState("LOCKED");
			}
			// mark as in progress			
			if( activeTech != null && activeTech.id == m_tech.id)
			{
				SetButtonState("RESEARCHING");
			}
			SetLevel();
		}
		
		// Set Cost
		string temptext = string.Empty;
		// Cost is written after the state calls, so it replaces the text that the LOCKED style
		// prefixed with error colour; it is red when the player holds less than the cost.
		if (Main.GetInstance().pm.GetTotalStat(m_tech.GetCost().Key) < m_tech.GetCost().Value)
		{
			temptext += UIMarkup.errorColor;
		}
		else
		{
			temptext += UIMarkup.baseColor;
		}

		temptext += NumericFormatter.ToDelimitedString( m_tech.GetCost().Value ) + 
				 UIMarkup.GetResourceTextIcon( m_tech.GetCost().Key );
			
		costLabel.text = temptext;
	}
	
	/// <summary>
	/// Opens a two-option popup: paying the resource cost leads to AttemptResearchTech, the gem
	/// option to ConfirmInstant. The gem price is gems for the resource shortage plus gems for the
	/// full research time, e.g. a GetTime of 30 becomes 1800 seconds before conversion. When the
	/// player already holds more than the cost, the shortage is negative and is passed to the
	/// converter as it is.
	/// </summary>
	public void BeginResearch()
	{
		double buyoutSeconds = ( m_tech.GetTime() * 60 ); // this sucks... gametime is in minutes.. time markup is not... temp fix or something
		int shortage = m_tech.GetCost().Value - Main.GetInstance().pm.GetTotalStat(m_tech.GetCost().Key);
		int singleResourceHardCurrency = BuyoutCalculator.ConvertResourcesToGems(shortage);
		int buyoutHardCurrency = BuyoutCalculator.ConvertTimeToGems(buyoutSeconds, true);
		int hardCurrency = singleResourceHardCurrency + buyoutHardCurrency;

		string instantContent = "[time]" + Main.GetInstance().miscMessagesMgr.GetWithLoc("upgrade_instant_label");
		string instantButtonText = NumericFormatter.ToDelimitedString( hardCurrency ) + UIMarkup.GetResourceTextIcon( TagEnum.GEMS );
		string timeContent = "[time]" + UIMarkup.GetTimeString( buyoutSeconds );
		string resourceButtonText =
			NumericFormatter.ToDelimitedString( m_tech.GetCost().Value ) + 
			UIMarkup.GetResourceTextIcon( m_tech.GetCost().Key );
	
		string title = string.Empty;
		string body = string.Empty;
		
		if (buttonState == "ACTIVE")
		{
			title = string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_research"), m_tech.GetDisplayName() );
			body = m_tech.GetFormattedDescriptionText();
			DBG.AddEventHistory("library_leaf_click: " + m_tech.GetDisplayName());
			
			WinMgr.GetInstance().ShowPurchasePopup( title, body, 
				new Action( AttemptResearchTech ),
				resourceButtonText,
				new Action( ConfirmInstant ),
				instantButtonText,
				timeContent,
				instantContent);
		}
	}
	
	/// <summary>
	/// Recomputes the same price, stops if storage cannot absorb the shortage, then asks for a
	/// yes/no confirmation whose yes calls AttemptInstant.
	/// </summary>
	private void ConfirmInstant()
	{
		double buyoutSeconds = ( m_tech.GetTime() * 60 ); // this sucks... gametime is in minutes.. time markup is not... temp fix or something
		
		TagEnum resourceKey = m_tech.GetCost().Key;
		int fullResourceCost = m_tech.GetCost().Value;
		int shortage = m_tech.GetCost().Value - m_library.pm.GetTotalStat(resourceKey);
		int singleResourceHardCurrency = BuyoutCalculator.ConvertResourcesToGems( shortage );
		int buyoutHardCurrency = BuyoutCalculator.ConvertTimeToGems( buyoutSeconds, true );
		int hardCurrency = singleResourceHardCurrency + buyoutHardCurrency;

		if (!StorageCheck(shortage, resourceKey))
			return;
		
		string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_title");
		string body = string.Empty;
		if ( hardCurrency < 1 )
		{	
			body = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body_free");
		}
		else
		{	
			body = string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_finish_instant_body"), NumericFormatter.ToDelimitedString( hardCurrency ), UIMarkup.GetResourceTextIcon( TagEnum.GEMS ));
		}

		WinMgr.GetInstance().ShowYesNoPopup( title, body, false, 0.0f, AttemptInstant );
	}
	
	/// <summary>
	/// Fails when current plus needed exceeds capacity, e.g. 900 held plus 400 short against a cap
	/// of 1000. The message then adds a hint: for gold it depends on whether a market exists and
	/// whether the first one is upgrading, and every other resource gets the mill hint.
	/// </summary>
	private bool StorageCheck(int needAmount, TagEnum resourceKey)
	{
		PlayerModel pm = m_library.pm;

		int currentAmount = pm.GetTotalStat(resourceKey);
		
		if (pm.GetMaxResourceQuantity(resourceKey) < (currentAmount + needAmount))
		{
			Analytics.GetEvent<DialogEvent>().GlobalMessage("resource_cant_hold", m_tech.id, 1);
			string message = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_cant_hold"), UIMarkup.GetResourceTextIcon( resourceKey )) + "\n";
			
			if (resourceKey == TagEnum.GOLD)
			{
				IList<EntityController> markets = Main.GetInstance().tagQuery.Get(TagEnum.market);
				if (markets.Count < 1)
				{
					message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_buy_market");
				}
				else if(markets[0].IsUpgrading())
				{
					message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_speedup_market");
				}
				else
				{
					message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_upgrade_market");
				}
			}
			else
			{
				message += Main.GetInstance().miscMessagesMgr.GetWithLoc("resource_upgrade_mill");
			}
			
			GlobalMessage.Add(message);
			
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// Recomputes the price at confirmation time, so resources gained or spent since the popup
	/// opened are counted.
	/// </summary>
	public void AttemptInstant()
	{		
		double buyoutSeconds = ( m_tech.GetTime() * 60 ); // this sucks... gametime is in minutes.. time markup is not... temp fix or something
	
		TagEnum resourceKey = m_tech.GetCost().Key;
		int fullResourceCost = m_tech.GetCost().Value;
		int shortage = m_tech.GetCost().Value - m_library.pm.GetTotalStat(resourceKey);
		int singleResourceHardCurrency = BuyoutCalculator.ConvertResourcesToGems( shortage );
		int buyoutHardCurrency = BuyoutCalculator.ConvertTimeToGems( buyoutSeconds, true );
		int hardCurrency = singleResourceHardCurrency + buyoutHardCurrency;
		
		
		if (hardCurrency <= m_library.pm.GetTotalStat(TagEnum.GEMS))
		{
			// The resource part the player pays: with cost 1000 and 600 held the shortage is 400,
			// so 600 is paid and gems cover the rest; with 1500 held the shortage is -500 and the
			// full 1000 is paid.
			int paidResources = shortage > 0 ? 
								fullResourceCost - shortage :
								fullResourceCost; 

			int currentResource = m_library.pm.GetTotalStat(resourceKey);
			if (paidResources > 0)
			{
				int maxResource = m_library.pm.GetTotalMaxStat(resourceKey);
				// Each spend is logged before the subtraction, so the logged current amount is the
				// balance before paying.
				Analytics.Platform.SpendEvent("instant", "tech_track", string.Empty, resourceKey, paidResources, m_tech.id, 0, 1, currentResource, maxResource, null);
				m_library.pm.SimSubtract(resourceKey, paidResources);
			}
			currentResource = m_library.pm.GetTotalStat(TagEnum.GEMS);
			Analytics.Platform.SpendEvent("instant", "tech_track", string.Empty,  TagEnum.GEMS, hardCurrency, m_tech.id, 0, 1, currentResource, 0, null);
			m_library.pm.SimSubtract(TagEnum.GEMS, hardCurrency);
			// Resources and gems are taken first, then the tech completes and the whole window
			// refreshes.
			m_library.InstantResearch(m_tech);
			m_libraryWin.UpdateUI();
		}
		else 
		{
			WinMgr.GetInstance().NotEnoughCrowns();
		}
	}
	
	/// <summary>
	/// Checks run in order: only one research at a time, the library must allow this tech, the
	/// library must not be upgrading, and the tech must not already be researched. A resource
	/// shortfall then opens a buy popup whose callback is ResearchTech.
	/// </summary>
	public void AttemptResearchTech()
	{
		// if tech being researched
		if ( m_library.GetTechBeingResearched() != null )
		{
			GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("library_already_researching"));
		}
		// if not enough levels to upgrade in library
		else if ( !m_library.CanStartLibraryResearch(m_tech) )
		{
			GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("library_must_upgrade"));
		}
		//if library upgrade in progress
		else if ( m_library.IsUpgrading() )
		{
			GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("library_finish_upgrading"));
		}
		else if ( m_library != null && m_library.HasResearchedTech(m_tech) == false )
		{
			// If requirements are met
			if (CheckPurchaseRequirements())
			{
			// start research
				m_library.StartLibraryResearch( m_tech );
				
				// call update ui
				m_libraryWin.UpdateUI();
			}
		}
	}
	
	/// <summary>
	/// Starts research with no checks of its own; it serves as the callback after the missing
	/// resources are bought.
	/// </summary>
	public void ResearchTech()
	{

			// start research
			m_library.StartLibraryResearch( m_tech );
		
			// call update ui
			m_libraryWin.UpdateUI();
	}
	
	/// <summary>
	/// Applies one of six visual states and records it in buttonState; an unknown string changes no
	/// style but still refreshes upgradingWin and the branches. Alpha 127 dims a widget to about
	/// half, and the first letter of the tech id ('e', 'd' or 'm') picks a yellow, blue or red
	/// book, while other letters keep the previous sprite.
	/// </summary>
	public void SetButtonState(string state)
	{
		upgradingWin = gameObject.transform.FindChild("UpgradingWin").gameObject;	
		researchButton.transform.GetComponent<UIButton>().tweenTarget = researchButton.transform.FindChild("Frame").gameObject;

		if (state == "LOCKED")
		{
			titleLabel.color = new Color(1.0f,1.0f,1.0f,0.5f);
			levelLabel.color = (Color)new Color32(255,252,213,127);
			descriptionLabel.color = new Color(1.0f,1.0f,1.0f,0.5f);
			reqLabel.color = (Color)new Color32(255,252,213,127);
			levelLabel.effectColor = (Color)new Color32(40,40,40,128);
			descriptionLabel.effectColor = (Color)new Color32(40,40,40,128);
			titleLabel.effectColor = (Color)new Color32(40,40,40,128);
			backgroundSprite.color = new Color(1.0f,1.0f,1.0f,1.0f);
			infoPanel.SetActive(false);
			infoButton.transform.FindChild("InfoButtonSprite").GetComponent<UISprite>().color = (Color)new Color32(180,180,180,225);
			infoButton.transform.GetComponent<UIButton>().pressed = (Color)new Color32(180,180,180,225);
			infoButton.transform.GetComponent<UIButton>().defaultColor = (Color)new Color32(180,180,180,225);
			upgradingWin.SetActive(false);
			iconSprite.color = new Color(1.0f,1.0f,1.0f,0.25f);
			backgroundSprite.spriteName = "libraryDeadBook";
			costLabel.text = UIMarkup.errorColor + costLabel.text;
			researchButton.SetActive(false);
			finishButton.SetActive(false);
			
			// Lists the TECH requirements as "requires A", then "or B" for each further one; with
			// none the requirement label is emptied.
			string reqs= string.Empty;
			foreach (KeyValuePair<string,string> kp in m_tech.requirements)
			{
				if (kp.Key == "TECH")
				{
					if (reqs == string.Empty)
					{
						reqs = reqs + Main.GetInstance().miscMessagesMgr.GetWithLoc("library_requires") + TechConfig.Get(kp.Value).GetDisplayName();
					}
					else
					{
						reqs = reqs + Main.GetInstance().miscMessagesMgr.GetWithLoc("info_or") + TechConfig.Get(kp.Value).GetDisplayName();
					}
				}
			}
			reqLabel.text = reqs;
			reqLabel.gameObject.SetActive(true);
			buttonState = "LOCKED";
		}
		else if (state == "ACTIVE")
		{
			titleLabel.color = new Color(1.0f,1.0f,1.0f,1.0f);
			levelLabel.color = (Color)new Color32(255,252,213,255);
			descriptionLabel.color = (Color)new Color32(218,184,133,255);
			reqLabel.color = (Color)new Color32(255,252,213,255);
			backgroundSprite.color = new Color(1.0f,1.0f,1.0f,1.0f);
			iconSprite.color = new Color(1.0f,1.0f,1.0f,1.0f);

			
			if ( m_tech.id[0] == 'e' )
			{
				backgroundSprite.spriteName = "libraryYellowBook";
				levelLabel.effectColor = (Color)new Color32(62,38,20,128);
				descriptionLabel.effectColor = (Color)new Color32(62,38,20,128);
				titleLabel.effectColor = (Color)new Color32(62,38,20,128);
			}
			if ( m_tech.id[0] == 'd' )
			{
				backgroundSprite.spriteName = "libraryBlueBook";
				levelLabel.effectColor = (Color)new Color32(0,26,56,128);
				descriptionLabel.effectColor = (Color)new Color32(0,26,56,128);
				titleLabel.effectColor = (Color)new Color32(0,26,56,128);
			}
			if ( m_tech.id[0] == 'm' )
			{
				backgroundSprite.spriteName = "libraryRedBook";
				levelLabel.effectColor = (Color)new Color32(56, 0, 0, 128);
				descriptionLabel.effectColor = (Color)new Color32(56, 0, 0, 128);
				titleLabel.effectColor = (Color)new Color32(56, 0, 0, 128);
			}

			infoPanel.SetActive(false);
			infoButton.transform.FindChild("InfoButtonSprite").GetComponent<UISprite>().color = (Color)new Color32(240,200,120,225);
			infoButton.transform.GetComponent<UIButton>().pressed = (Color)new Color32(240,200,120,225);
			infoButton.transform.GetComponent<UIButton>().defaultColor = (Color)new Color32(240,200,120,225);
			upgradingWin.SetActive(false);
			researchButton.transform.transform.FindChild("Frame").GetComponent<UISprite>().spriteName = "ButtonGreen";
			researchButton.transform.GetComponent<UIButton>().normalSprite = "ButtonGreen";
			researchButton.transform.GetComponent<UIButton>().pressedSprite = "ButtonGreenDOWN";
			researchButton.transform.transform.FindChild("Label").GetComponent<UILabel>().color = new Color32(255,255,255,255);
			costLabel.text = costLabel.text;
			// The research button appears only while the library is not researching any tech.
			researchButton.SetActive(!m_library.IsResearching());
			finishButton.SetActive(false);
			reqLabel.gameObject.SetActive(false);
			buttonState = "ACTIVE";
		}
		else if (state == "RESEARCHING")
		{
			
			titleLabel.color = new Color(1.0f,1.0f,1.0f,1.0f);
			levelLabel.color = (Color)new Color32(255,252,213,255);
			descriptionLabel.color = (Color)new Color32(218,184,133,255);
			reqLabel.color = (Color)new Color32(255,252,213,255);
			backgroundSprite.color = new Color(1.0f,1.0f,1.0f,1.0f);
			iconSprite.color = new Color(1.0f,1.0f,1.0f,1.0f);

			infoPanel.SetActive(false);
			infoButton.transform.FindChild("InfoButtonSprite").GetComponent<UISprite>().color = (Color)new Color32(240,200,120,225);
			infoButton.transform.GetComponent<UIButton>().pressed = (Color)new Color32(240,200,120,225);
			infoButton.transform.GetComponent<UIButton>().defaultColor = (Color)new Color32(240,200,120,225);
			upgradingWin.SetActive(true);
			if ( m_tech.id[0] == 'e' )
			{
				backgroundSprite.spriteName = "libraryYellowBook";
				levelLabel.effectColor = (Color)new Color32(62,38,20,128);
				descriptionLabel.effectColor = (Color)new Color32(62,38,20,128);
				titleLabel.effectColor = (Color)new Color32(62,38,20,128);
			}
			if ( m_tech.id[0] == 'd' )
			{
				backgroundSprite.spriteName = "libraryBlueBook";
				levelLabel.effectColor = (Color)new Color32(0,26,56,128);
				descriptionLabel.effectColor = (Color)new Color32(0,26,56,128);
				titleLabel.effectColor = (Color)new Color32(0,26,56,128);
			}
			if ( m_tech.id[0] == 'm' )
			{
				backgroundSprite.spriteName = "libraryRedBook";
				levelLabel.effectColor = (Color)new Color32(56, 0, 0, 128);
				descriptionLabel.effectColor = (Color)new Color32(56, 0, 0, 128);
				titleLabel.effectColor = (Color)new Color32(56, 0, 0, 128);
			}
			researchButton.SetActive(false);
			reqLabel.gameObject.SetActive(false);
			// Fills in the finish price before the button is shown.
			SetFinish();
			finishButton.SetActive(true);
			buttonState = "RESEARCHING";
		}
		else if (state == "RESEARCHED")
		{
			titleLabel.color = new Color(1.0f,1.0f,1.0f,1.0f);
			levelLabel.color = (Color)new Color32(255,252,213,255);
			descriptionLabel.color = (Color)new Color32(218,184,133,255);
			reqLabel.color = (Color)new Color32(255,252,213,255);
			backgroundSprite.color = new Color(1.0f,1.0f,1.0f,1.0f);
			iconSprite.color = new Color(1.0f,1.0f,1.0f,1.0f);

			infoPanel.SetActive(false);
			infoButton.transform.FindChild("InfoButtonSprite").GetComponent<UISprite>().color = (Color)new Color32(240,200,120,225);
			infoButton.transform.GetComponent<UIButton>().pressed = (Color)new Color32(240,200,120,225);
			infoButton.transform.GetComponent<UIButton>().defaultColor = (Color)new Color32(240,200,120,225);
			upgradingWin.SetActive(false);
			if ( m_tech.id[0] == 'e' )
			{
				backgroundSprite.spriteName = "libraryYellowBook";
				levelLabel.effectColor = (Color)new Color32(62,38,20,128);
				descriptionLabel.effectColor = (Color)new Color32(62,38,20,128);
				titleLabel.effectColor = (Color)new Color32(62,38,20,128);
			}
			if ( m_tech.id[0] == 'd' )
			{
				backgroundSprite.spriteName = "libraryBlueBook";
				levelLabel.effectColor = (Color)new Color32(0,26,56,128);
				descriptionLabel.effectColor = (Color)new Color32(0,26,56,128);
				titleLabel.effectColor = (Color)new Color32(0,26,56,128);
			}
			if ( m_tech.id[0] == 'm' )
			{
				backgroundSprite.spriteName = "libraryRedBook";
				levelLabel.effectColor = (Color)new Color32(56, 0, 0, 128);
				descriptionLabel.effectColor = (Color)new Color32(56, 0, 0, 128);
				titleLabel.effectColor = (Color)new Color32(56, 0, 0, 128);
			}
			researchButton.SetActive(false);
			reqLabel.gameObject.SetActive(false);
			finishButton.SetActive(false);
			descriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_slot_completed");
			buttonState = "RESEARCHED";
		}
		else if (state == "RESEARCHED_LOCKED")
		{
			
			
			titleLabel.color = new Color(1.0f,1.0f,1.0f,0.5f);
			levelLabel.color = (Color)new Color32(255,252,213,127);
			descriptionLabel.color = (Color)new Color32(218,184,133,127);
			reqLabel.color = (Color)new Color32(255,252,213,127);
			levelLabel.effectColor = (Color)new Color32(40,40,40,128);
			descriptionLabel.effectColor = (Color)new Color32(40,40,40,128);
			titleLabel.effectColor = (Color)new Color32(40,40,40,128);
			backgroundSprite.color = new Color(1.0f,1.0f,1.0f,1.0f);
			iconSprite.color = new Color(1.0f,1.0f,1.0f,0.25f);

			infoPanel.SetActive(false);
			infoButton.transform.FindChild("InfoButtonSprite").GetComponent<UISprite>().color = (Color)new Color32(180,180,180,225);
			infoButton.transform.GetComponent<UIButton>().pressed = (Color)new Color32(180,180,180,225);
			infoButton.transform.GetComponent<UIButton>().defaultColor = (Color)new Color32(180,180,180,225);
			upgradingWin.SetActive(false);
			backgroundSprite.spriteName = "libraryDeadBook";
			researchButton.SetActive(false);
			finishButton.SetActive(false);
			reqLabel.gameObject.SetActive(false);
			descriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_slot_completed");
			buttonState = "RESEARCHED_LOCKED";
		}
		
		else if (state == "LEVEL_LOCKED")
		{	
			
			
			titleLabel.color = new Color(1.0f,1.0f,1.0f,0.5f);
			levelLabel.color = (Color)new Color32(255,252,213,127);
			descriptionLabel.color = (Color)new Color32(218,184,133,127);
			reqLabel.color = (Color)new Color32(255,252,213,127);
			levelLabel.effectColor = (Color)new Color32(40,40,40,128);
			descriptionLabel.effectColor = (Color)new Color32(40,40,40,128);
			titleLabel.effectColor = (Color)new Color32(40,40,40,128);
			infoPanel.SetActive(false);
			infoButton.transform.FindChild("InfoButtonSprite").GetComponent<UISprite>().color = (Color)new Color32(180,180,180,225);
			infoButton.transform.GetComponent<UIButton>().pressed = (Color)new Color32(180,180,180,225);
			infoButton.transform.GetComponent<UIButton>().defaultColor = (Color)new Color32(180,180,180,225);
			upgradingWin.SetActive(false);
			iconSprite.color = new Color(1.0f,1.0f,1.0f,0.25f);
			backgroundSprite.spriteName = "libraryDeadBook";
			researchButton.SetActive(false);
			finishButton.SetActive(false);
			
			// Shows the last LEVEL requirement found; with none, the label keeps its earlier text.
			foreach (KeyValuePair<string,string> kp in m_tech.requirements)
			{
				if (kp.Key == "LEVEL")
				{
					reqLabel.text = string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc("library_requires_level"), kp.Value );
				}
			}
			reqLabel.gameObject.SetActive(true);
			buttonState = "LEVEL_LOCKED";
		}
		// Runs after every state change so the connectors match the current level.
		UpdateBranchSprites();
	}
	
	/// <summary>
	/// God mode skips the resource check entirely; otherwise a shortage opens a buy popup for
	/// exactly the missing amount, then returns false so research waits for that purchase.
	/// </summary>
	private bool CheckPurchaseRequirements( )
	{
		Main main = Main.GetInstance();
		
		if ( !Main.godMode)
		{
			if ( main.pm.GetTotalStat( m_tech.GetCost().Key ) < m_tech.GetCost().Value)
			{
				WinMgr.GetInstance().ShowResourceBuyPopup(
					m_tech.GetCost().Value - main.pm.GetTotalStat( m_tech.GetCost().Key ), 
					m_tech.GetCost().Key,
					"tech_track", 
					m_tech.id,
					0,
					new Action(ResearchTech) );
				return false;
			}
		}
		return true;
	}
	
	/// <summary>
	/// Flips the info panel; infoShown must match the panel, and the SetButtonState styles hide the
	/// panel without clearing this flag.
	/// </summary>
	public void ToggleInfoWindow()
	{
		
		if (infoShown)
		{
			infoPanel.gameObject.SetActive(false);
			infoShown = false;
		}
		else
		{
			infoPanel.gameObject.SetActive(true);
			infoShown = true;
		}
	}
	
	
	/// <summary>
	/// True only when the library's current research has the id of the level this slot shows now,
	/// not any earlier level.
	/// </summary>
	public bool IsResearching()
	{
		if(m_library.GetTechBeingResearched() == null)
		{	
			return false;	
		}
		else if(m_library.GetTechBeingResearched().id != m_tech.id )
		{
			return false;
		}
		
		return true;
	}
	
	/// <summary>
	/// At level 0 each TECH requirement colours the next connector in order: original colour if
	/// researched, grey if not. From level 1 on, every connector takes the original colour.
	/// </summary>
	public void UpdateBranchSprites()
	{
		if (level < 1)
		{
			int branchIndex = 0;
			foreach (KeyValuePair<string, string> kp in m_tech.requirements)
			{
				if (kp.Key == "TECH")
				{
					TechConfig tactiveTech = Main.gameConfig.techs[kp.Value];
					// Requirements beyond the number of connectors are logged as errors, and the
					// index no longer grows, so each extra one logs again.
					if (branchIndex < branchSprites.Length )
					{
						if (m_library.HasResearchedTech(tactiveTech))
						{
							branchSprites[branchIndex].GetComponent<UISprite>().color = (Color)branchColor;
						}
						else
						{
							branchSprites[branchIndex].GetComponent<UISprite>().color = new Color32(130,130,130,255);
						}
						branchIndex++;
					}	
					else
					{
						DBG.Log("LIBRARY ERROR: " + m_tech.id + " tried to set out of index branch sprite with req " + kp.Key, DBG.LogSeverity.ERROR);
					}
				}
			}
		}
		else
		{
			for (int branchIndex = 0; branchIndex < branchSprites.Length; branchIndex++)
			{
				branchSprites[branchIndex].GetComponent<UISprite>().color = (Color)branchColor;
			}
		}
	}
}
