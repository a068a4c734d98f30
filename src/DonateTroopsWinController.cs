using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Window for giving troops to an alliance member's troop request. It lists the troop types in this
/// player's camps, less the donations still waiting for the server; a tap donates one troop of that
/// type through PlayerModel.DonateTroop. The request closes the window once it is full.
/// </summary>
public class DonateTroopsWinController : MonoBehaviour
{
	public GameObject closeButton;
	public UILabel titleLabel;
	public UIGrid troopsGrid;
	public GameObject troopSlot;
	public GameObject emptyLabel;

	private TroopRequestMessage m_request;
	private bool m_isInit = false;

	public bool IsOpen()
	{
		return gameObject.activeSelf;
	}

	public void Open(TroopRequestMessage request)
	{
		if (!m_isInit)
		{
			m_isInit = true;
			Util.Parent(troopSlot, gameObject);
			troopSlot.SetActive(false);
			WinMgr.ModalInitHelper(gameObject, closeButton, () => { m_request = null; });
		}

		m_request = request;
		titleLabel.text = Util.UnicodeUnEscape(request.messangerName);
		WinMgr.GetInstance().SetActiveAnimated(gameObject, true);
		UpdateUI();
	}

	public void Close()
	{
		m_request = null;
		WinMgr.GetInstance().SetActiveAnimated(gameObject, false);
	}

	/// <summary>
	/// Troop counts by type over all camps, less the pending donations of each type.
	/// </summary>
	private Dictionary<TagEnum, int> GetDonatableTroops()
	{
		Dictionary<TagEnum, int> counts = new Dictionary<TagEnum, int>();
		foreach (EntityController camp in Main.GetInstance().tagQuery.Get(TagEnum.troop_camp))
		{
			IEnumerable<EntityController> troops = camp.GetTroops();
			if (troops == null)
				continue;
			foreach (EntityController troop in troops)
			{
				int count;
				counts.TryGetValue(troop.entityId, out count);
				counts[troop.entityId] = count + 1;
			}
		}

		Dictionary<TagEnum, int> pending = Main.GetInstance().psm.pendingTroopDonationsByType;
		Dictionary<TagEnum, int> donatable = new Dictionary<TagEnum, int>();
		foreach (KeyValuePair<TagEnum, int> pair in counts)
		{
			int waiting;
			pending.TryGetValue(pair.Key, out waiting);
			if (pair.Value - waiting > 0)
				donatable[pair.Key] = pair.Value - waiting;
		}
		return donatable;
	}

	private void UpdateUI()
	{
		Util.DestroyChildren(troopsGrid.gameObject, true);
		if (m_request == null)
			return;

		Dictionary<TagEnum, int> donatable = GetDonatableTroops();
		emptyLabel.SetActive(donatable.Count == 0);
		foreach (KeyValuePair<TagEnum, int> pair in donatable)
		{
			TagEnum troopType = pair.Key;
			GameObject slot = NGUITools.AddChild(troopsGrid.gameObject, troopSlot);
			NGUITools.SetActive(slot, true);
			int level = Main.GetInstance().pm.GetTroopLevel(troopType);
			UISprite sprite = slot.transform.Find("FrontSprite").GetComponent<UISprite>();
			sprite.SetUISpriteNameUsingXmlId(Util.GetUnitSpriteName(troopType, level));
			slot.transform.Find("TitleLabel").GetComponent<UILabel>().text = TroopConfig.GetDisplayName(troopType, level);
			slot.transform.Find("AmountLabel").GetComponent<UILabel>().text = NumericFormatter.ToDelimitedString(pair.Value);

			UIEventListener.Get(slot).onClick += delegate(GameObject go)
			{
				if (m_request == null)
					return;
				DBG.AddEventHistory("donate_troop_click");
				TroopRequestMessage request = m_request;
				Main.GetInstance().pm.DonateTroop(request, troopType);
				// DonateTroop may close the window through the request; refresh only while open.
				if (m_request != null)
					UpdateUI();
			};
		}
		troopsGrid.Reposition();
	}

	void OnEnable()
	{
		WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, delegate { Close(); });
	}

	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
}
