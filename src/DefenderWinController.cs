/*
 * Fills in a defender info window during a battle. Init stores the battle manager and sets two
 * localized titles. GatherStartingInfo writes the nation and age text, shows or hides the trophy
 * display and rebuilds the trade-goods grid. FixedUpdate then refreshes the name, level, clan and
 * the food and gold counters on every physics step. Init must run before the other two, because
 * both read m_stats. The food and gold counters start at -1 in GatherStartingInfo and then ease
 * toward the battle manager's resource values.
 */
using UnityEngine;

public class DefenderWinController : MonoBehaviour
{
	public UILabel currentGoldLabel;
	public UILabel currentFoodLabel;
	public UILabel availableLootLabel;
	public UILabel nameLabel;
	public UILabel nationLabel;
	public UILabel levelLabel;
	public UILabel clanLabel;
	public UISprite clanSprite;
	public GameObject trophyDisplay;

	public GameObject availableTradeGoodsWin;
	public UILabel availableTradeGoodsTitle;
	public UIGrid rareItemsGrid;
	public GameObject rareItemsSlot;
	
	private BattleMgr m_stats;
	private int m_currentFood;
	private int m_currentGold;
	/// <summary>
	/// Scaled by Time.deltaTime to give the Lerp factor: at 10 with a 0.02 s fixed step, each
	/// counter covers 20% of the remaining gap per step.
	/// </summary>
	private float interpolationValue = 10;
	
	public void Init(BattleMgr stats)
	{
		this.m_stats = stats;
		this.availableLootLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_available_loot_label");
		this.availableTradeGoodsTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_available_trade_goods");
	}

    public void GatherStartingInfo()
    {
    	TagEnum nation = this.m_stats.GetDefenderModel().GetNation();
		int age = this.m_stats.GetDefenderModel().GetAge();
	
		string nationText = string.Empty;
	
		// A DEFAULT nation gets no prefix, so the label shows only the age name.
		if(nation != TagEnum.DEFAULT)
		{
			nationText = NationConfig.Get(nation).GetDisplayName() + " - ";
		}

		nationText += Age.GetAgeName(age);
		this.nationLabel.text = nationText;

        this.trophyDisplay.SetActive(Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Attack_Multi_Player);

    	// With -1, the first UpdateUI sees a mismatch against any non-negative resource, so the
    	// counters always start animating and their labels get written.
    	this.m_currentFood = -1;
    	this.m_currentGold = -1;

		if(GlobalVars.STOREHOUSE_ENABLED && this.m_stats.GetAvailableTradeGoods().Count > 0)
		{
			availableTradeGoodsWin.SetActive(true);
			// Clearing old slots first keeps repeated calls from stacking duplicate icons.
			Util.DestroyChildren(rareItemsGrid.gameObject, true);
			
			foreach(TagEnum tradeGood in this.m_stats.GetAvailableTradeGoods())
			{
				this.CreateTradeGoodSlot(tradeGood);
			}

			// The grid is laid out again only after every slot has been added.
			this.rareItemsGrid.repositionNow = true;
		}
		else
		{
			availableTradeGoodsWin.SetActive(false);
		}
    }

    private void CreateTradeGoodSlot(TagEnum collectible)
    {
    	// NULL entries produce no slot.
    	if(collectible == TagEnum.NULL)
    	{
    		return;
    	}

		GameObject newChild = NGUITools.AddChild(this.rareItemsGrid.gameObject, this.rareItemsSlot);
        newChild.SetActive(true);
        NGUITools.SetActive(newChild, true);
		
		GameObject itemSprit = newChild.transform.FindChild("ItemSprite").gameObject;
		itemSprit.SetActive(true);
		UISprite sprite = itemSprit.GetComponent<UISprite>();
        sprite.SetUISpriteNameUsingXmlId("icon_action_" + collectible.ToString());
		WinMgr.MakePixelPerfectTimesPercent(sprite.GetComponent<UISprite>(), 1.0f);
	}

	private void FixedUpdate()
    {
        this.UpdateUI();
    }
    
    private void UpdateUI()
    {

        // Single player shows the battle's own name, ship builds show the defender name alone, and
        // other builds add the defender id in parentheses.
        if (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Attack_Single_Player)
        {
            this.nameLabel.text = Util.UnicodeUnEscape(this.m_stats.GetName());
        }
        else if(GlobalVars.isShipBuild)    
        {
            this.nameLabel.text = this.m_stats.GetDefenderModel().GetLeagueIcon() + " " + string.Format("{0}",Util.UnicodeUnEscape(this.m_stats.GetDefenderModel().id.name)); 

        }
        else
        {
             this.nameLabel.text = this.m_stats.GetDefenderModel().GetLeagueIcon() + " " + string.Format("{0}({1})", Util.UnicodeUnEscape(this.m_stats.GetDefenderModel().id.name), this.m_stats.GetDefenderModel().id.id);
        }

       
        this.levelLabel.text = this.m_stats.GetDefenderModel().GetLevel().ToString();

		// The clan line is filled only in multiplayer attacks and visits; otherwise it is blanked.
		if((Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Attack_Multi_Player) || (Main.GetInstance().GetCurrentPlayState() == Main.GamePlayState.Visit))
		{

            clanLabel.text = this.m_stats.GetDefenderModel().GetAllianceCrestIcon() + Util.UnicodeUnEscape(this.m_stats.GetDefenderModel().GetAllianceName());

		}
		else
		{
            clanLabel.text = string.Empty;
		}

		int resourceFoodModel = this.m_stats.GetResource(TagEnum.FOOD);
		int resourceGoldModel = this.m_stats.GetResource(TagEnum.GOLD);

		if (this.m_currentFood != resourceFoodModel)
		{
			this.UpdateFoodInfo(resourceFoodModel);
		}
			
		if (this.m_currentGold != resourceGoldModel) 
		{
			this.UpdateGoldInfo(resourceGoldModel);
		}
    }

    private void UpdateFoodInfo(int targetFood)
    {
		// Example: current 0, target 1000 and factor 0.2 give 200, then 360, and so on. Mathf.Lerp
		// clamps the factor to 0..1, so a factor of 1 or more jumps straight to the target.
		float lerpedValue = Mathf.Lerp(this.m_currentFood, targetFood, this.interpolationValue * Time.deltaTime);
		int nextFood = Mathf.RoundToInt(lerpedValue);
		// Near the end, rounding can stall the counter (current 999, target 1000: 999.2 rounds to
		// 999). In that case it snaps to the target so the count always finishes.
		this.m_currentFood = nextFood == this.m_currentFood ? targetFood : nextFood;
        currentFoodLabel.text = NumericFormatter.ToDelimitedString(this.m_currentFood);
    }
    
    private void UpdateGoldInfo(int targetGold)
    {
		float lerpedValue = Mathf.Lerp(this.m_currentGold, targetGold, this.interpolationValue * Time.deltaTime);
		int nextGold = Mathf.RoundToInt(lerpedValue);
		this.m_currentGold = nextGold == this.m_currentGold ? targetGold : nextGold;
        currentGoldLabel.text = NumericFormatter.ToDelimitedString(this.m_currentGold);
    }
}
