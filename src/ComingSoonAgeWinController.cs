/*
 * Shows a modal notice for an age not yet available. Init blanks the three labels, and Show fills
 * each with localized text keyed by age, so age 3 reads age_coming_soon_title_3.
 */
using UnityEngine;

public class ComingSoonAgeWinController : MonoBehaviour 
{
	public UILabel title;
	public UILabel body;
	public UILabel button;
	public GameObject closeButton;
	
	public void Init()
	{
		title.text = string.Empty;
		body.text = string.Empty;
		button.text = string.Empty;
		
		WinMgr.ModalInitHelper(gameObject, closeButton);
	}
	
	public void Show(int age)
	{
		title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("age_coming_soon_title_" + age);
		body.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("age_coming_soon_body_" + age);
		button.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("age_coming_soon_button_" + age);
	}
}
