using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// League bonus window. Without rewards it only tells the player about league bonuses; with the
/// rewards a league boat brings it shows one BonusesSlotController per reward, and the slot the
/// player claims reports its index through OnComplete.
/// </summary>
public class LeagueBonusWinController : MonoBehaviour
{
	public UILabel infoLabel;
	public GameObject closeButton;
	public UIGrid bonusesGrid;
	public GameObject bonusSlot;

	public Action<int> OnComplete;

	public void Init()
	{
		Util.Parent(bonusSlot, gameObject);
		bonusSlot.SetActive(false);
		WinMgr.ModalInitHelper(gameObject, closeButton, () => { OnComplete = null; });
	}

	/// <summary>
	/// Shows the window with no rewards to claim, for players outside a league or a boat not yet
	/// arrived.
	/// </summary>
	public void UpdateUI()
	{
		OnComplete = null;
		ClearSlots();
		infoLabel.gameObject.SetActive(true);
		bonusesGrid.gameObject.SetActive(false);
	}

	public void UpdateUI(Action<int> onComplete, List<KeyValuePair<TagEnum, int>> rewards)
	{
		OnComplete = onComplete;
		ClearSlots();
		infoLabel.gameObject.SetActive(false);
		bonusesGrid.gameObject.SetActive(true);

		for (int i = 0; i < rewards.Count; i++)
		{
			GameObject slot = NGUITools.AddChild(bonusesGrid.gameObject, bonusSlot);
			NGUITools.SetActive(slot, true);
			slot.GetComponent<BonusesSlotController>().Init(this, rewards[i], i);
		}
		bonusesGrid.Reposition();
	}

	private void ClearSlots()
	{
		Util.DestroyChildren(bonusesGrid.gameObject, true);
	}

	private void OnEnable()
	{
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, () => { WinMgr.GetInstance().HideLeagueBonusWin(); });
	}

	private void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
}
