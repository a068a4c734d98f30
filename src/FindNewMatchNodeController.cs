/*
 * A panel showing the player's rating and the cost of finding a new match. UpdateUI runs on Init
 * and on every OnEnable, so the numbers are refreshed each time the panel appears. Players below
 * the minimum age see the title in red. Everyone else has the age label hidden and sees the match
 * cost in coins, marked with the error colour when their stat under nextMatchCostKey is below the
 * cost.
 */
using UnityEngine;

public class FindNewMatchNodeController : MonoBehaviour
{
	public GameObject selectButton;
	public UILabel selectButtonLabel;
	public UILabel titleLabel;
	public UILabel subtitleLabel;
	public UILabel ageLabel;
	public UILabel costLabel;
	
	public GameObject coinCountWin;
	public UILabel coinCountLabel;
	
	public UILabel medalLabel;

	public void Init()
	{
		UpdateUI();
	}
	
	public void Show()
	{
	}

	public void OnEnable()
	{
		UpdateUI();
	}
	
	public void UpdateUI()
	{
		PlayerModel pm = Main.GetInstance().pm;

		// The rating is cut to an int before it is formatted.
		int stat = (int)Main.GetInstance().psm.rating;

		medalLabel.text = "[trophylarge]" + NumericFormatter.ToDelimitedString(stat);
		
		int minAge = 3;
		
		// For example, a player at age 2 is below 3 and gets the red title.
		if (pm.GetAge() < minAge)
		{
			titleLabel.text = "[FF0000]" + Main.GetInstance().miscMessagesMgr.GetWithLoc("combat_age_required_title");
			subtitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("combat_age_subtitle");
			costLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("combat_match_cost");
		}
		else
		{
			titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("combat_age_required_title");
			subtitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("combat_age_subtitle");
			ageLabel.gameObject.SetActive(false);
			
			int coinCount = pm.GetTotalStat(GlobalVars.nextMatchCostKey);
			
			string str = string.Empty;
			
			// For example, holding 400 against a cost of 500 puts the error-colour markup in front
			// of the cost.
			if (coinCount < pm.GetNextMatchCost())
			{
				str += UIMarkup.errorColor + NumericFormatter.ToDelimitedString(pm.GetNextMatchCost());	
				costLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("combat_match_cost");
			}
			else
			{
				str += NumericFormatter.ToDelimitedString(pm.GetNextMatchCost());
				costLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("combat_match_cost");
			}
			str += "[coinlarge]";
			
			coinCountLabel.text = str;
		}
	}
}
