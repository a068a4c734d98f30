/*
 * Records economy spending as "om_econ_spend" calls for building starts, finishes, cancels,
 * instant upgrades and vault deposits. Each public method fills the call through SetType,
 * SetAmounts and SetSource, adds player info and sends. It then passes itself to
 * Analytics.EndEvent so the cached instance is dropped.
 */
using System;

public class SpendEvent : AnalyticsEvent
{
	protected override string CallType { get { return "om_econ_spend"; } }
	
	private void SetType(string action, string category, string classification)
	{
		Call["action"] = action;
		Call["category"] = category;
		Call["classification"] = classification;
		Call["available_citizens"] = Main.GetInstance().citizenManager.GetNumCitizensAvailable().ToString();
	}
	
	private void SetAmounts(TagEnum currency, int sinkAmount, int walletSize, int cap)
	{
		int freeGems = sinkAmount;
		int paidGems = 0;
		
		// If currency is Gems, calculate the free vs. paid breakdown
		if(currency == TagEnum.GEMS)
		{
			int totalPaidGems = Main.GetInstance().pm.GetTotalStat(TagEnum.PAID_GEMS);
			paidGems = Math.Min(sinkAmount, totalPaidGems);
			freeGems = sinkAmount - paidGems;
		}
		
		Call["free_amount"] = freeGems.ToString();
		Call["paid_amount"] = paidGems.ToString();
		// This total always equals sinkAmount, since free is sinkAmount minus paid.
		Call["total_amount"] = (freeGems + paidGems).ToString();
		Call["currency"] = Tag.GetStringFromTag(currency);
		Call["wallet_size"] = walletSize.ToString();
		Call["resource_cap"] = cap.ToString();
	}
	
	private void SetSource(string objectName, int objectLevel, int quantity)
	{
		Call["object"] = objectName;
		Call["object_level"] = objectLevel.ToString();
		Call["quantity"] = quantity.ToString();
	}
	
	public void StartBuilding(EntityController ec, TagEnum currency, int cost, int walletSize, int cap, int quantity = 1, int levelDelta = 1)
	{
		MarketItemConfig mic = MarketItemConfig.GetByName(ec.entityId);
		// When no market config is found, the classification is sent empty.
		string categoryStr = mic != null ? mic.category : string.Empty;
		
		SetType("start", "building", categoryStr);
		SetAmounts(currency, cost, walletSize, cap);
		// The reported level is the current level plus levelDelta, so the default of 1 reports the
		// level being built toward.
		SetSource(Tag.GetStringFromTag(ec.entityId), ec.GetLevel() + levelDelta, quantity);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
	
	public void FinishBuilding(EntityController ec)
	{
		MarketItemConfig mic = MarketItemConfig.GetByName(ec.entityId);
		string categoryStr = mic != null ? mic.category : string.Empty;
		
		// Finishing early is always recorded in gems, using the job's buy-through cost and the
		// current gem balance, with a cap of 0.
		int sinkAmount = ec.GetJobBuyThroughCost();
		int walletSize = Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
		
		SetType("finish", "building", categoryStr);
		SetAmounts(TagEnum.GEMS, sinkAmount, walletSize, 0);
		SetSource(Tag.GetStringFromTag(ec.entityId), ec.GetLevel() + 1, 1);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
	
	public void CancelBuilding(EntityController ec, TagEnum currency, int refund, int walletSize, int cap)
	{
		MarketItemConfig mic = MarketItemConfig.GetByName(ec.entityId);
		string categoryStr = mic != null ? mic.category : string.Empty;
		
		SetType("start", "building", categoryStr);
		// The refund is sent negated, with a quantity of -1; for gems with a refund of 10 and any
		// non-negative paid total, Math.Min gives paid -10 and free 0.
		SetAmounts(currency, -refund, walletSize, cap);
		SetSource(Tag.GetStringFromTag(ec.entityId), ec.GetLevel() + 1, -1);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
	
	public void InstantUpgrade(EntityController ec, int totalCost)
	{
		MarketItemConfig mic = MarketItemConfig.GetByName(ec.entityId);
		string categoryStr = mic != null ? mic.category : string.Empty;
		
		int walletSize = Main.GetInstance().pm.GetTotalStat(TagEnum.GEMS);
		
		SetType("instant_upgrade", "building", categoryStr);
		SetAmounts(TagEnum.GEMS, totalCost, walletSize, 0);
		SetSource(Tag.GetStringFromTag(ec.entityId), ec.GetLevel() + 1, 1);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
	
	public void Deposit(EntityController ec, TagEnum currency, int amount, int walletSize, int cap)
	{
		SetType("deposit", "vault", string.Empty);
		SetAmounts(currency, amount, walletSize, cap);
		// Deposits report the vault's current level, not the next level.
		SetSource(Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), 1);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
}
