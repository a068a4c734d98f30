/*
 * Shows an item sprite sized by one of the size flags and fades its UIPanel in and out over a
 * quarter second. It also lists the citizens working a job by cloning a hidden template slot into
 * a grid that keeps its first child.
 */
using UnityEngine;

public class ProgressBarController : MonoBehaviour
{
	public GameObject label;
	public UISprite itemSprite;
	public UISprite item2Sprite;
	public UISprite backSprite;
	public GameObject workerGrid;
	public GameObject workerSlot;
	public bool isSpriteSmall;
	public bool isSpriteLarge;
	public bool isSpriteSpell;
	public bool isSpriteBook;

	// Use this for initialization
	void Start()
	{
	}

	void Update()
	{
	}

	public void FadeIn()
	{
		// Alpha is set to zero first so the fade always starts from invisible.
		this.gameObject.GetComponent<UIPanel>().alpha = 0f;
		Util.FadeIn(this.gameObject.GetComponent<UIPanel>(), 0.25f);
	}

	public void FadeOut(System.Action OnComplete)
	{
		Util.FadeOut(this.gameObject.GetComponent<UIPanel>(), 0.25f, OnComplete);
	}

	public void SetSprite(string sprite)
	{
		if (itemSprite != null)
		{
			SetSpriteActive(true);

			// The sprite is renamed only when the name changes, and the flags are tried in the
			// order large, spell, book, small; with no flag set, the sprite is shown but not
			// renamed.
			if (sprite != this.itemSprite.spriteName)
			{
				if (isSpriteLarge)
				{
					this.itemSprite.SetUISpriteNameUsingXmlId(sprite);
					WinMgr.MakePixelPerfectTimesPercent(this.itemSprite, 0.9f);
				}
				else if (isSpriteSpell)
				{
					this.itemSprite.SetUISpriteNameUsingXmlId(sprite);
					WinMgr.MakePixelPerfectTimesPercent(this.itemSprite, 0.75f);
				}
				else if (isSpriteBook)
				{
					this.itemSprite.SetUISpriteNameUsingXmlId(sprite);
					WinMgr.MakePixelPerfectTimesPercent(this.itemSprite, 0.75f);
				}
				else if (isSpriteSmall)
				{
					this.itemSprite.SetUISpriteNameUsingXmlId(sprite);
					WinMgr.MakePixelPerfectTimesPercent(this.itemSprite, 0.35f);
				}
			}
		}
	}

	public void SetSpriteActive(bool onoff)
	{
		if (this.itemSprite != null)
		{
			this.itemSprite.gameObject.SetActive(onoff);
		}

		if (this.backSprite != null)
		{
			this.backSprite.gameObject.SetActive(onoff);
		}

		if (this.item2Sprite != null)
		{
			this.item2Sprite.gameObject.SetActive(onoff);
		}
	}

	public void SetWorkers(EntityController job)
	{
		if (this.workerGrid == null || this.workerSlot == null)
		{
			return;
		}

		ClearWorkers();

		// The template stays hidden. Each clone is then activated explicitly, because it copies
		// the template's hidden state.
		NGUITools.SetActive(workerSlot, false);

		foreach (EntityController citizen in Main.GetInstance().citizenManager.GetCitizensOnJob(job))
		{
			GameObject slot = NGUITools.AddChild(workerGrid, workerSlot);
			string frontSpriteName = (citizen.GetGender() == TagEnum.Male) ? @"malecitizen" : @"femalecitizen";
			slot.transform.FindChild("headSprite").GetComponent<UISprite>().SetUISpriteNameUsingXmlId(frontSpriteName);
			NGUITools.SetActive(slot, true);
		}

		// Both layout components are flagged so the new slots are arranged and centred on their
		// next update.
		workerGrid.GetComponent<UIGrid>().repositionNow = true;
		workerGrid.GetComponent<UICenterChildren>().repositionNow = true;
	}

	public void ClearWorkers()
	{
		// Counts down and stops before index 0, so the grid's first child survives; HasWorkers
		// relies on this by needing more than one child.
		for (int i = this.workerGrid.transform.childCount - 1; i > 0; i--)
		{
			NGUITools.Destroy(workerGrid.transform.GetChild(i).gameObject);
		}
	}

	public void ToggleWorkers(bool onoff)
	{
		if (this.workerGrid == null || this.workerSlot == null)
		{
			return;
		}

		this.workerGrid.SetActive(onoff);
	}

	public bool HasWorkers()
	{
		if (this.workerGrid == null || this.workerSlot == null)
		{
			return false;
		}

		return this.workerGrid.transform.childCount > 1;
	}
}
