/*
 * Fills a troop grid with one icon-and-count slot per TroopData entry, then pads it with grey
 * empty slots up to eight. The grid is rebuilt on every SetData call. Init must run first, so the
 * template is parented here and hidden before any clones are made.
 */
using UnityEngine;

public class TroopListController : MonoBehaviour {
	
	public GameObject troopGrid;
	public GameObject troopSlot;
	
	private System.Collections.Generic.List<TroopData> m_troopDataList;
	private int NUM_TROOP_SLOTS = 8;
	public void Init()
	{
		Util.Parent(troopSlot, this.gameObject);
		troopSlot.SetActive(false);
	}
	
	public void SetData(System.Collections.Generic.List<TroopData> troopDataList)
	{
		m_troopDataList = troopDataList;
		// Existing children are destroyed every time, so the grid ends up holding only the slots
		// created below.
		Util.DestroyChildren(troopGrid.gameObject, false);
		int i = 0;
		foreach (TroopData data in m_troopDataList) {
			GameObject slot = NGUITools.AddChild(troopGrid, troopSlot);			
			UISprite slotSpriteSprite = slot.transform.FindChild("ItemSprite").GetComponent<UISprite>();
			slotSpriteSprite.SetUISpriteNameUsingXmlId(Tag.GetStringFromTag(data.Type));
			UILabel label = slot.transform.FindChild("AmountLabel").GetComponent<UILabel>();
			label.text = "x" + data.Count;
			i++;
			slot.SetActive(true);
		}
		// Padding only happens when fewer than eight entries are given; for example, 3 entries add
		// 5 empty slots.
		for (int j = i ; j < NUM_TROOP_SLOTS ; ++j) {
			GameObject slot = NGUITools.AddChild(troopGrid, troopSlot);
			GameObject item_sprite = slot.transform.FindChild("ItemSprite").gameObject;
			UISprite slotSpriteBack = slot.transform.FindChild("BackSprite").GetComponent<UISprite>();
			slotSpriteBack.color = Color.gray;
			item_sprite.SetActive(false);
			slot.SetActive(true);
		}
		troopGrid.GetComponent<UIGrid>().repositionNow = true;
	}
}
