/// <summary>
/// Reports resource income, one event per instance. Each public method sets action, category and
/// classification, then the currency amounts, then the source object, adds player age and level,
/// sends, and ends the event. SetAmounts computes free_amount as base plus tech plus boost, and
/// total_amount as that plus paid. Every caller here passes only a base amount, so 50 gold yields
/// free and total of 50 and zero elsewhere. Rebate classifies by the market item's category, or by
/// an empty string when no item matches the entity.
/// </summary>
public class EarnEvent : AnalyticsEvent
{
	protected override string CallType
	{
		get
		{
			return "om_econ_earn";
		}
	}

	public EarnEvent() : base() {}
	
	private void SetType(string action, string category, string classification)
	{
		Call["action"] = action;
		Call["category"] = category;
		Call["classification"] = classification;		
	}
	
	private void SetAmounts(TagEnum currency, int baseAmt, int techAmt, int boostAmt, int paidAmt, int walletSize, int cap)
	{
		Call["currency"] = Tag.GetStringFromTag(currency);
		Call["base_amount"] = baseAmt.ToString();
		Call["tech_amount"] = techAmt.ToString();
		Call["boost_amount"] = boostAmt.ToString();
		Call["free_amount"] = (baseAmt+techAmt+boostAmt).ToString();
		Call["paid_amount"] = paidAmt.ToString();
		Call["total_amount"] = (baseAmt+techAmt+boostAmt+paidAmt).ToString();
		Call["wallet_size"] = walletSize.ToString();
		Call["resource_cap"] = cap.ToString();
	}
	
	private void SetSource(string objectName, int objectLevel, int quantity)
	{
		Call["object"] = objectName;
		Call["object_level"] = objectLevel.ToString();
		Call["quantity"] = quantity.ToString();
	}
	
	public void LevelUp(int level, TagEnum rewardType, int rewardAmount, int walletSize, int cap)
	{
		SetType("level_up", "null", "null");
		SetAmounts(rewardType, rewardAmount, 0, 0, 0, walletSize, cap);
		SetSource(level.ToString(), 0, 1);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(false);
		
		Analytics.EndEvent(this);
	}
	
	public void BattleWon(string battleName, string battleType, TagEnum currency, int amount, int walletSize, int cap)
	{
		SetType("won", "battle", battleName);
		SetAmounts(currency, amount, 0, 0, 0, walletSize, cap);
		SetSource(battleType, 0, 1);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(false);
		
		Analytics.EndEvent(this);
	}
	
	public void BattleLost(string battleName, string battleType, TagEnum currency, int amount, int walletSize, int cap)
	{
		SetType("lost", "battle", battleName);
		SetAmounts(currency, amount, 0, 0, 0, walletSize, cap);
		SetSource(battleType, 0, 1);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(false);
		
		Analytics.EndEvent(this);
	}
	
	public void Rebate(EntityController ec, TagEnum currency, int amount, int walletSize, int cap)
	{
		var marketItem = MarketItemConfig.GetByName(ec.entityId);
		var marketItemCategory = marketItem != null ? marketItem.category : string.Empty;
		
		SetType("bonus", "rebate", marketItemCategory);
		SetAmounts(currency, amount, 0, 0, 0, walletSize, cap);
		SetSource(Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), 1);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(false);
		
		Analytics.EndEvent(this);
	}
	
	public void Withdraw(EntityController ec, TagEnum currency, int amount, int walletSize, int cap)
	{
		SetType("withdraw", "vault", string.Empty);
		SetAmounts(currency, amount, 0, 0, 0, walletSize, cap);
		SetSource(Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), 1);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send(false);
		
		Analytics.EndEvent(this);
	}
}
