/*
 * Runs the toll collector reward window. Show decides whether a free random collectible is granted
 * and shown, fills in the cost and opens the window animated. Init wires the trade button, which
 * spends gems for a random collectible, and the close button.
 */
using UnityEngine;

public class TollCollectorWinController : MonoBehaviour 
{
    public const int purchase_cost = 1;
    
    public GameObject goldButton;
    public GameObject tradeButton;
    public GameObject closeButton;

    public UISprite iconSprite;
    public UILabel rewardTitleLabel;
    public UILabel rewardAmountLabel;
    public UILabel costAmountLabel;


    public void Init()
    {
        InputHandler tradeButtonInputHandler = tradeButton.AddComponent("InputHandler") as InputHandler;
		// The trade needs strictly more gems than purchase_cost. With purchase_cost 1, a player
		// holding exactly 1 gem gets the not-enough-resources message, while one holding 2 can
		// trade.
		tradeButtonInputHandler.OnClickEventCallback += () => {
            DBG.AddEventHistory("toll_collector_win_trade");
            int curGemAmount = Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
            if (curGemAmount > purchase_cost)
            {
                // Give reward
                TagEnum rewardEnum = Collectible.GiveRandomCollectible();

                // Analytics
                int newGemAmount = Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
                // The gem amount logged here is read after the reward is given but before the gems
                // are subtracted below.
                Analytics.Platform.SpendEvent("random", "rare", Tag.GetStringFromTag(rewardEnum), TagEnum.GEMS, purchase_cost, "merchant", 0, 1, newGemAmount, 0);

                // Subtract currency
                Main.GetInstance().pm.SimSubtract(TagEnum.GEMS, 1);

                // A successful trade closes the window. A failed trade leaves it open.
                NGUITools.SetActive(gameObject, false);
            }
            else
            {
                GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_resource_not_enough"), UIMarkup.GetResourceTextIcon(TagEnum.GEMS)));
            }
        };

        InputHandler closeButtonInputHandler = closeButton.AddComponent("InputHandler") as InputHandler;
		closeButtonInputHandler.OnClickEventCallback += () => {
            DBG.AddEventHistory("toll_collector_win_close");
            NGUITools.SetActive(gameObject, false);
        };
    }

    public void Show(EntityController tc, bool first)
    {
        string rewardText = string.Empty;
        // A reward is rolled only when first is true. Otherwise the reward is NULL and its title,
        // amount and icon are hidden.
        TagEnum reward = (first ? Collectible.GiveRandomCollectible(false) : TagEnum.NULL);

        if (reward != TagEnum.NULL)
        {
            rewardText += "1 " + CollectibleConfig.Get(reward).GetDisplayName();
            iconSprite.SetUISpriteNameUsingXmlId(reward.ToString());
            rewardAmountLabel.text = rewardText;
            rewardTitleLabel.gameObject.SetActive(true);
            rewardAmountLabel.gameObject.SetActive(true);
            iconSprite.gameObject.SetActive(true);
        }
        else
        {
            rewardTitleLabel.gameObject.SetActive(false);
            rewardAmountLabel.gameObject.SetActive(false);
            iconSprite.gameObject.SetActive(false);
        }
        // The cost text shows purchase_cost with the gem icon, whether or not a reward was
        // granted.
        costAmountLabel.text = purchase_cost + " " + UIMarkup.gemsIcon;

        WinMgr.GetInstance().SetActiveAnimated(this.gameObject, true);
    }
}
