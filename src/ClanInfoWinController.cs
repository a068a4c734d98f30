/*
 * Lists the members of the player's alliance. Each time the window opens, it clears old slots,
 * asks the server for the members and fills the grid with one clone of the template slot per
 * member. Closing the window destroys the slots.
 */
using UnityEngine;
using System.Collections.Generic;

public class ClanInfoWinController : MonoBehaviour
{
	[SerializeField]
	private GameObject m_closeButton;
	[SerializeField]
	private GameObject m_slot;
	[SerializeField]
	private UIGrid m_grid;

	private List<ClanInfoSlotController> m_slots;
	private int m_requestId;

	public void Init()
	{
		// The template is kept under the window and inactive, so it never shows as a member row
		// itself.
		Util.Parent(m_slot, gameObject);
		m_slot.gameObject.SetActive(false);

		WinMgr.ModalInitHelper(gameObject, m_closeButton);
	}

	private void OnEnable()
	{
		Reset();

		// The reply arrives later. A reply that belongs to an earlier opening of the window is
		// ignored.
		int requestId = ++m_requestId;
		Main.GetInstance().GetServer().GetAllianceMembers(Main.GetInstance().pm.GetClanId(), (alliance) =>
		{
			// A missing alliance or member list leaves the grid empty.
			if (requestId != m_requestId || alliance == null || alliance.members == null)
			{
				return;
			}

			foreach (ClanMember i in alliance.members)
			{
				ClanInfoSlotController slotController = NGUITools.AddChild(m_grid.gameObject, m_slot.gameObject).GetComponent<ClanInfoSlotController>();
				slotController.Init(i);
				m_slots.Add(slotController);
			}

			m_grid.Reposition();
		});
	}

	private void OnDisable()
	{
		Reset();
	}

	public void UpdateUI()
	{
		foreach (ClanInfoSlotController controller in m_slots)
		{
			controller.UpdateUI();
		}
	}

	private void Reset()
	{
		// The first call only creates the list, since there are no slots to destroy yet.
		if (m_slots == null)
		{
			m_slots = new List<ClanInfoSlotController>();
			return;
		}

		foreach (ClanInfoSlotController controller in m_slots)
		{
			controller.gameObject.SetActive(false);
			NGUITools.Destroy(controller.gameObject);
		}

		m_slots = new List<ClanInfoSlotController>();
	}
}
