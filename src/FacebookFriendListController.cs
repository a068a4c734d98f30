/*
 * A window listing social friends as a grid of slots cloned from a template. Init creates the slot
 * list, wires the close button to WinMgr's hide call and blocks input behind the window.
 * RebuildGridWithFriends then replaces all existing slots with one slot per friend.
 */
using System.Collections.Generic;
using UnityEngine;

public class FacebookFriendListController : MonoBehaviour
{
	[SerializeField]
	private UIGrid m_grid;

	[SerializeField]
	private GameObject m_closeButton;
	
	[SerializeField]
	private GameObject m_slot;

	private List<FacebookFriendSlotController> m_slots;

	public void Init()
	{
		m_slots = new List<FacebookFriendSlotController>();

		InputHandler inputHandler = m_closeButton.AddComponent<InputHandler>();
		inputHandler.OnClickEventCallback += delegate() {
			WinMgr.GetInstance().HideFacebookListWin();
		};

		WinMgr.BlockInput(gameObject);
	}

	public void RebuildGridWithFriends(IEnumerable<SocialFriend> friends)
	{
		// The template is switched on while it is cloned, so the copies start active, and it is
		// switched off again at the end.
		m_slot.SetActive(true);

		foreach (var gObject in m_slots)
		{
			gObject.gameObject.SetActive(false);
			NGUITools.Destroy(gObject.gameObject);
		}
		m_slots.Clear();

		// A null friend list leaves the grid empty.
		if (friends != null)
		{
			foreach (var friend in friends)
			{
				var slot = NGUITools.AddChild(m_grid.gameObject, m_slot.gameObject).GetComponent<FacebookFriendSlotController>();
				slot.Model = friend;
				m_slots.Add(slot);
			}
		}

		m_grid.Reposition();
		m_slot.SetActive(false);
	}
}
