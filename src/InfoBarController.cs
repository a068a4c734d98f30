/*
 * Fills an info bar from an InfoBarData value, then makes the bar visible.
 */
using UnityEngine;

public class InfoBarController : MonoBehaviour
{
	public UILabel titleLabel;

	public UILabel subtitleLabel;

	public UILabel additionsLabel;

	public UILabel additionsCountLabel;

	public UISlider barSlider;

	public GameObject barSliderForeground;

	public UISprite iconSprite;

	public void SetData(InfoBarData infoBarData)
	{
		// A negative max hides the slider; otherwise the fill is current/max, so 30 of 120 gives
		// 0.25, and the foreground is hidden when current is exactly zero.
		if (infoBarData.max < 0f)
		{
			barSlider.gameObject.SetActive(false);
		}
		else
		{
			barSlider.gameObject.SetActive(true);
			if (infoBarData.current == 0f)
			{
				barSliderForeground.gameObject.SetActive(false);
			}
			else
			{
				barSliderForeground.gameObject.SetActive(true);
			}
			barSlider.value = infoBarData.current / infoBarData.max;
		}
		additionsCountLabel.text = infoBarData.changedAmount;
		if (additionsCountLabel.text != string.Empty)
		{
			// hideChange outranks negativeChange, so the sign before the amount is blank, " -" or
			// " +"; an empty amount gets no sign.
			if (infoBarData.hideChange == 1)
			{
				additionsLabel.text = string.Empty;
			}
			else if (infoBarData.negativeChange == 1)
			{
				additionsLabel.text = " -";
			}
			else
			{
				additionsLabel.text = " +";
			}
		}
		else
		{
			additionsLabel.text = string.Empty;
		}
		titleLabel.text = infoBarData.title;
		subtitleLabel.text = infoBarData.subtitle;
		if (!string.IsNullOrEmpty(infoBarData.spriteId))
		{
			iconSprite.gameObject.SetActive(true);
			iconSprite.SetUISpriteNameUsingXmlId(infoBarData.spriteId, false);
		}
		else
		{
			iconSprite.gameObject.SetActive(false);
		}
		// The icon is rescaled even when it is hidden.
		WinMgr.MakePixelPerfectTimesPercent(iconSprite, 1.8f);
		base.gameObject.SetActive(true);
	}
}
