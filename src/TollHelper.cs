/*
 * Drives the toll road's UI: a collect button that takes gold from TollMgr, info-bar rows for
 * rate, stored toll and road bonuses, and next-level rows summed over all roads. DoHarvest and
 * StartUpgrade share the same collection steps: scale the pull to fit free storage, let TollMgr
 * collect that fraction, add the result to the entity's gold and log an analytics event. They
 * differ in whose capacity they read and which save they call. SetCreationTime records when the
 * toll timer starts.
 */
using System.Collections.Generic;

using Debug = UnityEngine.Debug;

public class TollHelper
{
	private const TagEnum m_resourceKey = TagEnum.GOLD;
	private EntityController ec;

	public TollHelper (EntityController ec)
	{
		this.ec = ec;
	}
	
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		// The button appears only for a road above level 0 that is not upgrading its network and
		// has no expanded selection.
		if (ec.GetLevel() > 0 && !ec.IsRoadNetworkUpgrading() && ec.GetExpandedSelection().Count < 1)
		{
			ActionIconData data = new ActionIconData();
			data.id = "action_collect";
			data.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_collect");
			data.icon = "collectcoin";
			// The checks run at tap time, not when the list is built: nothing available shows one
			// message, full storage shows another, and otherwise gold is collected.
			data.action = delegate()
			{
				if (TollMgr.instance.GetResourceAvailable() < 1)
				{
					GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("harvest_nothing_collect"), UIMarkup.GetResourceTextIcon(TagEnum.GOLD)));
				}
				else if (!CanHarvest())
				{
					GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_resource_limit"), UIMarkup.GetResourceTextIcon(TagEnum.GOLD)));
				}
				else
				{
					DoHarvest();
				}
			};
			actionIconDataList.Add(data);
		}
	}
	
	/// <summary>
	/// Capacity is read from Main's player model. Example: a max of 1000 and a current 900 leave
	/// 100 of space; with 400 available, pct is 100/400 = 0.25. If the space covers everything, pct
	/// stays 1.
	/// </summary>
	private void DoHarvest()
	{
		int harvestAmt = 0;
		float pct = 1.0f;
		
		int availableAmt = TollMgr.instance.GetResourceAvailable(TagEnum.GOLD);
		int currentAmt = Main.GetInstance().pm.GetTotalStat(TagEnum.GOLD);
		int maxAmt = Main.GetInstance().pm.GetMaxResourceQuantity(TagEnum.GOLD);
		int remainingSpace = maxAmt - currentAmt;
		
		int startingPoolAmount = ec.pm.GetTotalStat(TagEnum.GOLD);
		int maxGoldStorage = ec.pm.GetTotalMaxStat(TagEnum.GOLD);
		
		// Multiplier to calculate amount of resource to create with remaining space
		if (remainingSpace < availableAmt)
		{
			pct = (float)(remainingSpace) / (float)availableAmt;
		}
		harvestAmt = TollMgr.instance.CollectToll(pct);
		
		ec.pm.SimAdd(TagEnum.GOLD, harvestAmt);
		
		// The event is sent only for a positive harvest that can be credited to some road, while
		// the save below runs either way.
		if (harvestAmt > 0)
		{
			EntityController roadEntity = Main.GetInstance().tagQuery.GetOne(TagEnum.road);
			if (roadEntity != null) 
			{
				Analytics.Platform.EarnEvent(
					"harvest", "building", "economy",
					TagEnum.GOLD, harvestAmt, harvestAmt, 0, 0,
					Tag.GetStringFromTag(roadEntity.entityId), roadEntity.GetLevel(), 0, 
					1, startingPoolAmount, maxGoldStorage);	
			}
		}
		
		Main.GetInstance().SavePlayerState();
	}
	
	public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
	{
		int tollRate = TollMgr.instance.GetAllTollRate();
		
		InfoBarData rateInfo;
		rateInfo = new InfoBarData();
		rateInfo.current = tollRate;
		// Keeps the max at least 1, so a rate of 0 reads as 0 of 1.
		if (rateInfo.current < 1) {
			rateInfo.max = 1;	
		} else {
			rateInfo.max = tollRate;
		}
		rateInfo.subtitle =	Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_toll_rate");
		rateInfo.title = NumericFormatter.ToDelimitedString(tollRate) + " " + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_per_hour");
		rateInfo.spriteId = "icon_action_gold";
		
		InfoBarData availInfo;
		availInfo = new InfoBarData();
		availInfo.current = TollMgr.instance.GetResourceAvailable();
		availInfo.max = TollMgr.instance.GetAllMaxTollGold();
		availInfo.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_earned");
		availInfo.title = NumericFormatter.ToDelimitedString(availInfo.current) + " / " + NumericFormatter.ToDelimitedString(availInfo.max);
		availInfo.spriteId = "icon_action_gold";
		
		infoBarDataList.Add(rateInfo);
		infoBarDataList.Add(availInfo);
		
		// The town hall wonder bonus is taken out of TOLL_BONUS for this row and gets its own row
		// when positive. Example: a TOLL_BONUS of 25 with a wonder bonus of 10 shows 15% here and
		// 10% below.
		int roadReduceTime = ec.pm.GetTotalStat(TagEnum.TOLL_BONUS);
		string bonusTimeString = Main.GetInstance().miscMessagesMgr.GetWithLoc("road_info_network");
		int wonderBonus = 0;
		EntityController townHall = Util.GetCurrentWorldTownHall();
		if (townHall != null)
		{
			wonderBonus = townHall.GetWonderRoadBonus();
		}
		roadReduceTime -= wonderBonus;
		
		InfoBarData timeReduceInfo;
		timeReduceInfo = new InfoBarData();
		timeReduceInfo.subtitle = bonusTimeString;
		timeReduceInfo.title = NumericFormatter.ToDelimitedString(roadReduceTime) + "%";
		timeReduceInfo.spriteId = "icon_action_time_bonus";
		infoBarDataList.Add(timeReduceInfo);
		
		if (wonderBonus > 0)
		{
			InfoBarData wonderBonusInfo;
			wonderBonusInfo = new InfoBarData();
			wonderBonusInfo.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_bonus");
			wonderBonusInfo.title = UIMarkup.bonusColor + NumericFormatter.ToDelimitedString(wonderBonus) + "%" + UIMarkup.endMarkup;
			wonderBonusInfo.spriteId = "icon_action_time_bonus";
			infoBarDataList.Add(wonderBonusInfo);
		}
	}
	
	/// <summary>
	/// When a next-level gain exists it goes in changedAmount with the per-hour unit; otherwise the
	/// unit is added to the title.
	/// </summary>
	public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
	{
		InfoBarData rate;
		rate = new InfoBarData();
		int tollRate = TollMgr.instance.GetAllTollRate();
		rate.current = tollRate;
		rate.max = GetAllMaxLevelAmount(TagEnum.GOLD_RATE);
		rate.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_toll_rate");
		rate.title = NumericFormatter.ToDelimitedString(tollRate);
		int nextLevelRateAmount = GetAllNextLevelAmount(TagEnum.GOLD_RATE);
		if (nextLevelRateAmount > 0) {
			rate.changedAmount = nextLevelRateAmount + " " + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_per_hour");
		} else {
			rate.title = rate.title + " " + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_per_hour");
		}
		rate.spriteId = "icon_action_gold";
		
		InfoBarData cap;
		cap = new InfoBarData();
		cap.current = TollMgr.instance.GetAllMaxTollGold();
		cap.max = GetAllMaxLevelAmount(TagEnum.TOLL_GOLD);
		cap.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_capacity");
		cap.title = NumericFormatter.ToDelimitedString(cap.current);
		nextLevelRateAmount = GetAllNextLevelAmount(TagEnum.TOLL_GOLD);
		if (nextLevelRateAmount > 0) {
			cap.changedAmount = NumericFormatter.ToDelimitedString(nextLevelRateAmount);
		}
		cap.spriteId = "icon_action_gold";
		
		infoBarDataList.Add(rate);
		infoBarDataList.Add(cap);
	}
	
	/// <summary>
	/// True only when TollMgr has gold waiting and this entity can hold more. It changes no state.
	/// </summary>
	private bool CanHarvest()
	{
		if (TollMgr.instance.GetResourceAvailable(TagEnum.GOLD) > 0)
		{
			if(ec.pm.CanHoldMoreResource(TagEnum.GOLD))
			{
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Scales one road's next-level gain by the TOLL_BONUS percent, truncates it, then multiplies
	/// by the road count. Example: a gain of 40 at a bonus of 25 gives 50 per road, or 150 for 3
	/// roads. A bonus of 3 gives 41.2, which truncates to 41 before multiplying.
	/// </summary>
	private int GetAllNextLevelAmount(TagEnum key)
	{
		int nextLevelAmount = (int)(ec.GetNextLevelAmount(key) * ((100.0f + ec.pm.GetTotalStat(TagEnum.TOLL_BONUS)) / 100.0f));
		int numberOfRoads = Main.GetInstance().tagQuery.Get(TagEnum.road).Count;
		return numberOfRoads * nextLevelAmount;
	}
	
	/// <summary>
	/// Sums GetMaxLevelAmount over every road, giving 0 when there are none.
	/// </summary>
	private int GetAllMaxLevelAmount(TagEnum key)
	{
		int maxLevelAmount = 0;
		List <EntityController> listOfRoads = Main.GetInstance().tagQuery.Get(TagEnum.road);
		foreach (EntityController road in listOfRoads)
		{
			maxLevelAmount += road.GetMaxLevelAmount(key);
		}
		return maxLevelAmount;
	}
	
	public void SetCreationTime()
	{
		//	Bookkeeping for timers
		long startTime = (long)Main.getTime();
		// Main.getTime() is cast to long, dropping any fraction, before being recorded.
		ec.pm.AddTollCollectTime(startTime);	//	Assume just starting?
		
		Main.GetInstance().SavePlayerModel();		
	}
	
	//	Called from Township.StartUpgrade.  In an effort to reduce calls to the server.
	//	Write any resource changes not yet writted to sake code resource harvest each
	//	time the building give or costs resources.  Only needed for tolls for now as
	//	Townships are the only multi-task entities so far (town halls too)
	public void StartUpgrade()
	{
		// Unlike DoHarvest, capacity comes from this entity's model and the method ends with
		// SavePlayerModel. The scaling is the same: 50 of space against 200 available collects
		// 0.25 of the toll.
		int harvestAmt = 0;
		float pct = 1.0f;
		
		int availableAmt = TollMgr.instance.GetResourceAvailable(TagEnum.GOLD);
		int currentAmt = ec.pm.GetTotalStat(TagEnum.GOLD);
		int maxAmt = ec.pm.GetMaxResourceQuantity(TagEnum.GOLD);
		int remainingSpace = maxAmt - currentAmt;
		
		int startingPoolAmount = ec.pm.GetTotalStat(TagEnum.GOLD);
		int maxGoldStorage = ec.pm.GetTotalMaxStat(TagEnum.GOLD);
		
		// Multiplier to calculate amount of resource to create with remaining space
		if (remainingSpace < availableAmt)
		{
			pct = (float)(remainingSpace) / (float)availableAmt;
		}
		harvestAmt = TollMgr.instance.CollectToll(pct);
		
		ec.pm.SimAdd(TagEnum.GOLD, harvestAmt);
		
		if (harvestAmt > 0)			
		{
			EntityController roadEntity = Main.GetInstance().tagQuery.GetOne(TagEnum.road);
			if (roadEntity != null) 
			{
				Analytics.Platform.EarnEvent(
					"harvest", "building", "economy",
					TagEnum.GOLD, harvestAmt, harvestAmt, 0, 0,
					Tag.GetStringFromTag(roadEntity.entityId), roadEntity.GetLevel(), 0, 
					1, startingPoolAmount, maxGoldStorage);	
			}
		}
		
		Main.GetInstance().SavePlayerModel();
	}
}
