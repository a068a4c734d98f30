using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Window shown at login with the raids on this player's home. UpdateUI(true) lists every defense;
/// UpdateUI(false) lists only the ones not seen yet. Closing marks the defenses as seen.
/// </summary>
public class AttackHistoryLoginWinController : MonoBehaviour
{
	public GameObject closeButton;
	public GameObject okButton;
	public GameObject emptyLabel;
	public AttackHistoryInfiniteScrollController infScrollController;

	private bool m_isLoading = false;

	public void Init()
	{
		WinMgr.ModalInitHelper(gameObject, closeButton, OnClosed);
		if (okButton != null)
		{
			WinMgr.WireUpCloseButton(gameObject, okButton, OnClosed);
		}
	}

	public void UpdateUI(bool showAllDefenses)
	{
		Util.DestroyChildren(infScrollController.grid.gameObject, true);
		emptyLabel.SetActive(false);

		// A second call while the server is answering waits for that answer.
		if (m_isLoading)
		{
			return;
		}
		m_isLoading = true;

		Main.GetInstance().GetServer().LoadFullAttackHistory(Main.GetInstance().player.id, delegate(List<AttackHistoryData> attackHistoryDatas) {
			m_isLoading = false;
			List<AttackHistoryData> defenses = new List<AttackHistoryData>();
			if (attackHistoryDatas != null)
			{
				foreach (AttackHistoryData attackHistoryData in attackHistoryDatas)
				{
					if (attackHistoryData.attackee.id == Main.GetInstance().pm.id.id && (showAllDefenses || !attackHistoryData.seen))
					{
						defenses.Add(attackHistoryData);
					}
				}
			}
			// Newest first, as in the attack history window.
			defenses.Sort((AttackHistoryData a, AttackHistoryData b) => b.attackTime.CompareTo(a.attackTime));

			emptyLabel.SetActive(defenses.Count == 0);
			infScrollController.DefenseHistoryInit(defenses, 0, 10, 5, true);
		});
	}

	private void OnClosed()
	{
		Main.GetInstance().pm.ClearUnseenDefenseHistories();
		Main.GetInstance().SavePlayerModel();
	}

	void OnEnable()
	{
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, delegate {
			WinMgr.GetInstance().HideAttackHistoryLoginWin();
			OnClosed();
		});
	}

	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
}
