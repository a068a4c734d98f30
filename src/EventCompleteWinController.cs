/*
 * A modal popup announcing that a research or a wonder has finished. The caller runs Init once,
 * then SetTech or SetWonder with the entity that did the work. Each of these fills the title and
 * body and switches between the tech panel and the wonder panel. Pressing OK calls
 * CompleteResearch on the stored entity, passing the stored tech-or-wonder choice, then hides the
 * window with an animation. Enabling and disabling the object adds it to and removes it from
 * WinMgr's open-window list.
 */
using System;
using UnityEngine;

public class EventCompleteWinController : MonoBehaviour
{
	public UILabel titleLabel;
	
	public GameObject techPanel;
	public GameObject wonderPanel;
	public UISprite expansionSprite;
	public UISprite techSprite;
	public UISprite bookSprite;
	public UISprite iconSprite;
	
	public GameObject closeButton;
	public GameObject okButton;
	public UILabel okLabel;
	
	public UILabel bodyLabel;	
	
	/// <summary>
	/// SetTech or SetWonder stores this, and the OK callback uses it, so one of them must run
	/// before OK is pressed.
	/// </summary>
	EntityController m_ec;
	
	/// <summary>
	/// True after SetTech and false after SetWonder; it is passed to CompleteResearch.
	/// </summary>
	bool m_isTech;

	public void Init()
	{
		WinMgr.ModalInitHelper(gameObject, closeButton, null);
		
		okLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
		
		// Each call to Init adds another InputHandler and another completion callback to the OK
		// button.
		InputHandler inputHandler = okButton.AddComponent<InputHandler>();
		inputHandler.OnClickEventCallback += delegate(){
			m_ec.CompleteResearch(m_isTech);
			WinMgr.GetInstance().SetActiveAnimated(gameObject, false);

			DBG.AddEventHistory("research_complete_ok");
		};
	}
	
	public void SetTech(EntityController ec)
	{
		m_ec = ec;
		m_isTech = true;
		
		LibraryTech tech = ec.GetTechBeingResearched();
		// The config is found by the id of the tech the entity is currently researching.
		TechConfig tc = Main.gameConfig.techs[tech.id];
		
		titleLabel.text = tc.GetDisplayName() + Main.GetInstance().miscMessagesMgr.GetWithLoc("research_complete_title");
		
		string part1 = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("research_complete_discovered"), tc.GetDisplayName());
		
		// The body is the discovery line in dark brown, followed by the tech description,
		// lower-cased, in pale green and ending with a period.
		bodyLabel.text = UIMarkup.darkBrownColor + part1 + UIMarkup.darkPaleGreenColor + tc.GetFormattedDescriptionText().ToLower() + ".";
		bodyLabel.gameObject.SetActive(true);
		
		expansionSprite.gameObject.SetActive(false);
		techSprite.gameObject.SetActive(false);
		bookSprite.gameObject.SetActive(true);
		
		iconSprite.gameObject.SetActive(true);
		
		Extensions.SetUISpriteNameUsingXmlId(iconSprite, tc.GetName());
		WinMgr.MakePixelPerfectTimesPercent(techSprite, 1.5f);
		
		wonderPanel.gameObject.SetActive(false);
		techPanel.gameObject.SetActive(true);
	}
	
	public void SetWonder(EntityController ec)
	{
		m_ec = ec;
		m_isTech = false;
		
		titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_wonder_complete_title");
		
		string part1 = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("research_complete_completed"), m_ec.GetDisplayName());
		
		// The wonder body puts the description on its own line after the completion line.
		bodyLabel.text = UIMarkup.darkBrownColor + part1 + "\n" + UIMarkup.darkPaleGreenColor + m_ec.GetDescription();
		bodyLabel.gameObject.SetActive(true);
		
		bookSprite.gameObject.SetActive(false);
		iconSprite.gameObject.SetActive(false);

		expansionSprite.spriteName = "WonderCompleteScreen";
		expansionSprite.gameObject.SetActive(true);

		Debug.Log(m_ec.ToString());
		
		// The wonder image is chosen by the entity id turned into a string.
		Extensions.SetUISpriteNameUsingXmlId(techSprite, m_ec.entityId.ToString());
		WinMgr.MakePixelPerfectTimesPercent(techSprite, 1.6f);
		techSprite.gameObject.SetActive(true);
		
		wonderPanel.gameObject.SetActive(true);
		techPanel.gameObject.SetActive(false);
	}
	
	void OnEnable()
	{
		// Registering on enable and removing on disable keeps WinMgr's open-window list in step
		// with whether the popup is visible.
		WinMgr.GetInstance().AddOpenedWindowWithAction(gameObject);
	}
	
	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
	}
}
