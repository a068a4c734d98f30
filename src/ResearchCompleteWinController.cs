/*
 * Shows the age-up result. SetAgeUp stores the entity, titles the window with the next age and
 * lists each quantity increase as a slot cloned from a template. The OK button then completes the
 * research on that entity and hides the window.
 */
using UnityEngine;

public class ResearchCompleteWinController : MonoBehaviour
{
	public UILabel titleLabel;
	public GameObject closeButton;
	public GameObject okButton;
	public UILabel okLabel;
	public UILabel bodyLabel;
	public UILabel upgradesLabel;
	public UIGrid upgradesGrid;
	public GameObject upgradesSlot;
	public GameObject upgradesWin;
	private EntityController m_ec;
	private bool m_isTech;

	public void Init()
	{
		Util.Parent(this.upgradesSlot, this.gameObject);
		this.upgradesSlot.SetActive(false);

		WinMgr.ModalInitHelper(gameObject, closeButton);
		this.okLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
		InputHandler okInput = this.okButton.AddComponent<InputHandler>();
		okInput.OnClickEventCallback += delegate()
		{
			// Uses m_ec and m_isTech from the last SetAgeUp, so SetAgeUp must run before OK is
			// pressed; SetAgeUp always sets m_isTech to false.
			this.m_ec.CompleteResearch(this.m_isTech);
			WinMgr.GetInstance().SetActiveAnimated(this.gameObject, false);
			DBG.AddEventHistory("research_complete_ok");
		};
	}

	public void SetAgeUp(EntityController ec)
	{
		this.m_ec = ec;
		this.m_isTech = false;
		// Example: at age 3, the title and the listed increases are for age 4.
		int nextAge = Main.GetInstance().pm.GetAge() + 1;
		string nationLock = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("research_complete_nation"), Age.GetAgeName(nextAge));
		this.titleLabel.text = nationLock;
		this.bodyLabel.text = string.Empty;
		this.bodyLabel.gameObject.SetActive(true);
		this.upgradesWin.SetActive(true);
		this.upgradesLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("research_complete_upgrades");

		// Old slots are destroyed first so that reopening the window does not stack lists from
		// earlier ages.
		Util.DestroyChildren(this.upgradesGrid.gameObject, true);
		foreach (System.Collections.Generic.KeyValuePair<TagEnum, int> pair in ec.GetQuantityIncreases(nextAge))
		{
			Debug.Log(pair.Key);

			// Skip the troop, mercenary, spell and collectible categories
			if (pair.Key != TagEnum.TROOPS && pair.Key != TagEnum.MERCENARIES && pair.Key != TagEnum.SPELLS && pair.Key != TagEnum.COLLECTIBLES)
			{
				GameObject upgradeSlot = NGUITools.AddChild(this.upgradesGrid.gameObject, this.upgradesSlot);
				upgradeSlot.SetActive(true);
				NGUITools.SetActive(upgradeSlot, true);
				// The tag's enum name is used as the sprite id.
				string spriteName = pair.Key.ToString();

				string displayName = Util.GetDisplayName(pair.Key);

				upgradeSlot.transform.Find("FrontSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(spriteName);
				WinMgr.MakePixelPerfectTimesPercent(upgradeSlot.transform.Find("FrontSprite").GetComponent<UISprite>(), 0.75f);
				upgradeSlot.transform.Find("TitleLabel").GetComponent<UILabel>().text = displayName;
				upgradeSlot.transform.Find("AmountLabel").GetComponent<UILabel>().text = pair.Value.ToString();
			}
		}

		// The grid is laid out and the scroll view reset only after all slots exist, so the list
		// starts at its top.
		this.upgradesGrid.Reposition();
		this.upgradesWin.GetComponent<UIScrollView>().ResetPosition();
	}

	private void OnEnable()
	{
		// Registers with a null action, unlike the other windows here, which use AddOpenedWindow.
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, null);
	}

	private void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
}
