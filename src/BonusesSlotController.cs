/*
 * Fills one league-bonus reward slot. It labels the reward, shows its amount and icon, and scales
 * the slot in with a staggered tween; on click it closes the league bonus window and reports the
 * slot's count to the window's OnComplete callback.
 */
using System.Collections.Generic;
using UnityEngine;

public class BonusesSlotController : MonoBehaviour 
{	
	public UILabel titleLabel;
	public UILabel amountLabel;
	public UILabel claimButtonLabel;

	public UISprite claimButtonSprite;
	public UISprite iconSprite;
	public UISprite backgroundSprite;

	public void Init(LeagueBonusWinController Lb,KeyValuePair<TagEnum,int> reward, int count)
	{
		UIEventListener.Get (gameObject).onClick += delegate(GameObject go) {
			DBG.AddEventHistory("league_bonustwo_click");
			WinMgr.GetInstance ().HideLeagueBonusWin ();
			if (Lb.OnComplete != null) {
				Lb.OnComplete(count);
			}
		};
		gameObject.transform.localScale = new Vector3 (0, 0, 0);
		// Slots pop in one after another from the zero scale set above: count 0 waits 0.1 s, 1
		// waits 0.2 s, 2 waits 0.3 s, and any other count waits 0.1 s.
		if (count == 2) {
			gameObject.GetComponent<TweenScale> ().delay = .3f;
		} else if (count == 1) {
			gameObject.GetComponent<TweenScale> ().delay = .2f;
		} else {
			gameObject.GetComponent<TweenScale> ().delay = .1f;
		}

		string rewardName = string.Empty;
		// Plain resource tags, including COLLECTIBLE itself, use the tag description; any other
		// key is looked up in CollectibleConfig.
		if (reward.Key == TagEnum.GEMS || reward.Key == TagEnum.GOLD || reward.Key == TagEnum.FOOD  || reward.Key == TagEnum.COLLECTIBLE) {
			rewardName = Tag.GetTagDescription(reward.Key);

		} else {
			rewardName = CollectibleConfig.Get(reward.Key).GetDisplayName();
		}

		titleLabel.text = rewardName + " " + Main.GetInstance().miscMessagesMgr.GetWithLoc("leaderboard_bonuses_shipment");

		claimButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("leaderboard_bonuses_claim");
		amountLabel.text = NumericFormatter.ToDelimitedString (reward.Value) + UIMarkup.GetResourceTextIcon (reward.Key);
		iconSprite.SetUISpriteNameUsingXmlId (UIMarkup.GetResourceXmlId(reward.Key), false); 
		if (reward.Key == TagEnum.COLLECTIBLE) {
			WinMgr.MakePixelPerfectTimesPercent(iconSprite, 1.4f);
		}else{
			WinMgr.MakePixelPerfectTimesPercent(iconSprite, 1.4f);
		}
		gameObject.GetComponent<TweenScale> ().enabled = true;
	}
}
