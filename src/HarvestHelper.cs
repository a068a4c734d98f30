/*
 * Tracks how much gold or food a building has produced since its last harvest and turns that into
 * pick icons, harvest actions, info-bar rows, battle loot and local notifications. Production is
 * never stored as a running total. Each query computes it from the time since m_lastTimeHarvested,
 * the hourly rate and m_storedResources, capped at the storage stat. DoHarvest adds that amount to
 * the player, keeps what did not fit in m_storedResources and restarts the clock. The time and
 * stored amount are also written and read through GetSaveObject and LoadObject, and the
 * InitLootable methods freeze production into m_storedResources so it can be stolen in battle.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;

public class HarvestHelper
{
	private float	m_resourceRate = 0.0f;				// The rate of resource harvested in units per second
	private double	m_lastTimeHarvested = 0.0f;		// The time that player last harvest in unity time
	private GuitarPickController m_guitarPick = null;	// The Guitar pick above the entity
	private int		m_storedResources = 0;				// The resources already harvested
	
	// The Entity owned by this ActionHelper
	private EntityController ec;
	
	private bool m_hideDisabledPick = false;	// Hides the disabled guitar pick
	private bool m_hideGuitarPick = false;
	
	/// <summary>
	/// Resources an attacker can still take from this building in battle; set by InitLootableFood
	/// or InitLootableGold and lowered by StealResource.
	/// </summary>
	private int 	m_lootableResources = 0;
	/// <summary>
	/// The loot amount at battle start, kept unchanged so it can be reported beside
	/// m_lootableResources.
	/// </summary>
	private int 	m_initialResourcesAvailable = 0;

	public HarvestHelper(EntityController ec)
	{
		this.ec = ec;
		this.m_lastTimeHarvested = 0;
		this.m_storedResources = 0;
	}
	
	/// <summary>
	/// Every method reads resourceKey, resourceRate and maxResourceKey through this, so one
	/// instance serves either a gold or a food building.
	/// </summary>
	public HarvestHelperConfig Config()
	{
		return ec.c.harvestHelperConfig;
	}
	
	public void DoDamageEffect(float damageAmount)
	{
		if(Config().resourceKey == TagEnum.GOLD)
			ParticleEffectsMgr.instance.Play(TagEnum.gold_damage, ec);
		if(Config().resourceKey == TagEnum.FOOD)
			ParticleEffectsMgr.instance.Play(TagEnum.food_damage, ec);
	}
	
	public void FixedUpdate()
	{
		// The pick shows only at home, while not upgrading, once enough has built up and while the
		// disabled pick has not been hidden by SetHideDisabledPick.
		if( Main.GetInstance().IsAtPeacefulHome() && AtHarvestIconThreshold() && !ec.IsUpgrading() && ! m_hideDisabledPick)
		{
			EnsureGuitarPick();
			
			if(m_hideGuitarPick)
				Util.DisableGameObject(m_guitarPick.gameObject);
			else
			{
				Util.EnableGameObject(m_guitarPick.gameObject);
				
				if(!CanHarvest())
					m_guitarPick.ShowDisabledBackground();
				else
					m_guitarPick.ShowEnabledBackground();
			}
		}
		else
		{
			// The hide-disabled flag clears itself once the player has room for this resource
			// again, so the pick can reappear on a later tick.
			if (m_hideDisabledPick && (ec.pm.CanHoldMoreResource(Config().resourceKey)))
			{
				m_hideDisabledPick = false;
			}
			
			if(m_guitarPick != null)
			{
				// Only reached when a pick already exists, so EnsureGuitarPick creates nothing
				// here and the pick is just hidden.
				EnsureGuitarPick();
				Util.DisableGameObject(m_guitarPick.gameObject);
			}
		}
	}
	
	public void SetHideGuitarPick(bool yesno)
	{
		m_hideGuitarPick = yesno;
	}
	
	/// <summary>
	/// Creates the pick lazily on first need; any resource other than gold gets the food icon.
	/// </summary>
	private void EnsureGuitarPick()
	{
		if(m_guitarPick == null)
		{
			GuitarPick.Icon pickIcon;
			
			if(Config().resourceKey == TagEnum.GOLD)
				pickIcon = GuitarPick.Icon.Gold;
			else
				pickIcon = GuitarPick.Icon.Food;
			
			m_guitarPick = Util.AttachGuitarpickToGameObject(ec, pickIcon);
		}
	}
	
	public void SetHideDisabledPick(bool active)
	{
		m_hideDisabledPick = active;
	}
	
	public TagEnum GetHarvestResourceType()
	{
		return Config().resourceKey;
	}
	
	/// <summary>
	/// Production is elapsed seconds divided by 3600, times the hourly rate, plus
	/// m_storedResources, floored and capped at the storage stat. Example: 10 stored, 1800 s
	/// elapsed, rate 120 per hour gives 0.5 × 120 + 10 = 70; with a cap of 50 it returns 50.
	/// Negative totals clamp to 0, and an upgrading building reports 0.
	/// </summary>
	public int GetHarvestResourceAvailable()
	{
		if( ec.IsUpgrading() )
		{
			return 0;
		}
		
		// seconds it gathers
		double timeTotalGather = Main.getTime() - m_lastTimeHarvested;
		
		// hours it gathers
		float timeElapsedGather = (float)timeTotalGather / (60.0f * 60.0f);
		
		// how much gathered since last time?
		float accumulatedResources = timeElapsedGather * GetMaxResourceRate();
		float total = Mathf.Max(0.0f, (float)m_storedResources + accumulatedResources);
		
		return (int)Mathf.Min(Mathf.Floor(total), (float)GetMaxResourceAmount());
	}

	/// <summary>
	/// Returns seconds, not hours: time to fill the free space at the full rate minus the seconds
	/// already elapsed. Example: cap 100, stored 20, rate 40 per hour gives 2 h = 7200 s; after
	/// 1800 s it returns 5400. The result goes negative once the cap time has passed.
	/// </summary>
	public double GetTimeUntilCap()
	{
		double minsSinceLastHarvest = (Main.getTime() - m_lastTimeHarvested) / 60.0;
		
		float maxStorage = GetMaxResourceAmount();
		float maxRate = GetMaxResourceRate();
		
		// Seconds to reach max storage
		double hoursSinceLastHarvest = ((maxStorage - m_storedResources) / maxRate) * (60.0f * 60.0f);
		
		return hoursSinceLastHarvest - minsSinceLastHarvest * 60.0;
	}

	/// <summary>
	/// Same formula as GetHarvestResourceAvailable but using only the unmodified stat rate; it
	/// feeds the analytics split in DoHarvest.
	/// </summary>
	private float GetBaseHarvestResourceAvailable()
	{
		if (ec.IsUpgrading())
		{
			return 0.0f;
		}
		
		// seconds it gathers
		double timeTotalGather = Main.getTime() - m_lastTimeHarvested;
		
		// hours it gathers
		float timeElapsedGather = (float)timeTotalGather / (60.0f * 60.0f);
		
		// how much gathered since last time?
		float accumulatedResources = timeElapsedGather * GetBaseMaxResourceRate();
		float total = Mathf.Max(0.0f, (float)m_storedResources + accumulatedResources);
		
		return Mathf.Min(Mathf.Floor(total), (float)GetMaxResourceAmount());
	}

	/// <summary>
	/// Tech share of production, capped so that base plus tech never exceeds the storage stat.
	/// </summary>
	private float GetTechHarvestResourceAvailable()
	{
		if (ec.IsUpgrading())
		{
			return 0.0f;
		}
		
		// seconds it gathers
		double timeTotalGather = Main.getTime() - m_lastTimeHarvested;
		
		// hours it gathers
		float timeElapsedGather = (float)timeTotalGather / (60.0f * 60.0f);
		
		// how much gathered since last time?
		float accumulatedResources = timeElapsedGather * GetTechMaxResourceRate();
		// Example: cap 100, base 80, tech accrual 30 gives 100 − 80 = 20.
		if (GetBaseHarvestResourceAvailable() + accumulatedResources > GetMaxResourceAmount())
			return GetMaxResourceAmount()-GetBaseHarvestResourceAvailable();
		return accumulatedResources;
	}

	/// <summary>
	/// Boost share, capped in the same way so that base, tech and boost together stay within the
	/// storage stat.
	/// </summary>
	private float GetBoostHarvestResourceAvailable()
	{
		if (ec.IsUpgrading())
		{
			return 0.0f;
		}
		
		// seconds it gathers
		double timeTotalGather = Main.getTime() - m_lastTimeHarvested;
		
		// hours it gathers
		float timeElapsedGather = (float)timeTotalGather / (60.0f * 60.0f);
		
		// how much gathered since last time?
		float accumulatedResources = timeElapsedGather * GetBoostMaxResourceRate();
		if (GetBaseHarvestResourceAvailable() + GetTechHarvestResourceAvailable() + accumulatedResources > GetMaxResourceAmount())
			return GetMaxResourceAmount()-(GetBaseHarvestResourceAvailable() + GetTechHarvestResourceAvailable());
		return accumulatedResources;
	}

	public void ResetHarvestTime()
	{
		m_lastTimeHarvested = Main.getTime();
	}
	
	/// <summary>
	/// Requires something available and room in the player's stock for this resource; an upgrading
	/// building can never be harvested.
	/// </summary>
	public bool CanHarvest()
	{
		if( ec.IsUpgrading() )
		{
			return false;
		}
		
		if(this.GetHarvestResourceAvailable() > 0 && 
			ec.pm.CanHoldMoreResource(Config().resourceKey))
			return true;
		else
			return false;
	}

	/// <summary>
	/// A tap harvests only once the same threshold that shows the pick icon has been reached.
	/// </summary>
	public bool ShouldHarvestOnTap()
	{
		if( ec.IsUpgrading() )
		{
			return false;
		}

		if(AtHarvestIconThreshold())
			return true;
		else
			return false;
	}

	/// <summary>
	/// Collects everything available into the player's stock, reports the split between base, tech
	/// and boost, shows feedback, rolls for a collectible, notifies wonders, then restarts the
	/// clock and saves. StartUpgrade and the collect action both call it.
	/// </summary>
	public void DoHarvest()
	{
		int harvestAvailable = GetHarvestResourceAvailable();
		
		if (harvestAvailable < 0)
		{
			DBG.Log("Trying to harvest negative resources", DBG.LogSeverity.SEVERE);
		}

		// Totals are read before the add so the analytics events report the player's stock as it
		// was before this harvest.
		int oldGold = ec.pm.GetTotalStat(Config().resourceKey);
		int oldMaxGold = ec.pm.GetTotalMaxStat(Config().resourceKey);

		// Cleared before the breakdown calls below, so their base figure covers only time-based
		// accrual; m_lastTimeHarvested is not reset until the end, so they still see the full
		// elapsed time.
		m_storedResources = 0;
		
		// Return what we could not add (0 if everything added)
		int leftover = harvestAvailable - ec.pm.SimAdd(Config().resourceKey, harvestAvailable);

		int analyticsBaseHarvested = (int)GetBaseHarvestResourceAvailable() > leftover ? leftover : (int)GetBaseHarvestResourceAvailable();
		int analyticsTechHarvested = (int)GetBaseHarvestResourceAvailable()+(int)GetTechHarvestResourceAvailable() > leftover ? (int)GetBaseHarvestResourceAvailable()+(int)GetTechHarvestResourceAvailable()-leftover : (int)GetTechHarvestResourceAvailable();
		int analyticsBoostHarvested = (int)GetBaseHarvestResourceAvailable()+(int)GetTechHarvestResourceAvailable()+(int)GetBoostHarvestResourceAvailable() > leftover ? (int)GetBaseHarvestResourceAvailable()+(int)GetTechHarvestResourceAvailable()+(int)GetBoostHarvestResourceAvailable()-leftover : (int)GetBoostHarvestResourceAvailable();

		Analytics.Platform.EarnEvent("harvest", "building", "economy", Config().resourceKey, analyticsBaseHarvested + analyticsTechHarvested, analyticsBaseHarvested, analyticsTechHarvested, 0, Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), 0, 1, oldGold, oldMaxGold);

		if (Config().resourceKey == TagEnum.FOOD && analyticsBoostHarvested > 0)
		{
			Analytics.Platform.EarnEvent("bonus", "wonder", string.Empty, Config().resourceKey, analyticsBoostHarvested, analyticsBoostHarvested, 0, 0, Tag.GetStringFromTag(TagEnum.wonder_pyramid), 1, 0, 1, oldGold, oldMaxGold);
		}

		// So.. it says "too full to harvest" ... but it actually did harvest!
		// because SimAdd() actually filled it up to capacity..
		if (leftover != harvestAvailable)
		{
			// Example: 100 available and SimAdd returning 30 gives leftover 70, so 30 stays in
			// storage for the next harvest.
			int amountHarvested = harvestAvailable - leftover;
			
			// Put the excess back into the bin
			m_storedResources = amountHarvested;
		}
		
		// showing gold/fruit icon animation
		if (Config().resourceKey == TagEnum.GOLD)
		{
			Util.fireGoldParticles(ec, leftover);	// <- actually this number represents the amount we added
		}
		else
		{
			Util.fireFruitParticles(ec, leftover);
		}
		
		string strHarvested = "";
		// The amount text is tinted with the bonus colour whenever tech or a boost in range raises
		// the rate.
		if(HasBonus())
			strHarvested = UIMarkup.bonusColor;
						
		strHarvested += NumericFormatter.ToDelimitedString(leftover) + UIMarkup.endMarkup +
			UIMarkup.GetResourceTextIcon(Config().resourceKey);
		
		ec.AddBubbleText(strHarvested);
				
		// Collectible Roll
		if( AtHarvestIconThreshold()  )
		{
			// The collectible chance equals the share of the harvest that was added; with nothing
			// available 0/0 gives NaN, the comparison fails and no roll happens.
			float percentHarvest = (float)leftover/(float)harvestAvailable;

			if (Util.RandomFloatBetween(0.0f, 1.0f) <= percentHarvest)
			{
				KeyValuePair<TagEnum, int> bagInfo = Collectible.CollectibleRoll(ec, false);
				
				if (bagInfo.Value > 0)
				{
					int oldTotal = ec.pm.GetTotalStat(bagInfo.Key);
					int oldMaxTotal = ec.pm.GetTotalMaxStat(TagEnum.COLLECTIBLE);

					Analytics.Platform.EarnEvent("harvest", "building", "economy", bagInfo.Key, bagInfo.Value, bagInfo.Value, 0, 0, Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), 0, 1, oldTotal, oldMaxTotal);
				}
			}
		}

		// Wonders can give a harvest bonus
		IList<EntityController> wonders = Main.GetInstance().tagQuery.Get(TagEnum.wonder);
		
		// Every wonder is told how much was added for this resource type, so wonder powers can
		// react to the harvest.
		foreach (EntityController wonder in wonders)
		{
			wonder.ProcessWonderPower(new WonderHelper.IncomingData(
				TagEnum.wonder_harvest, Config().resourceKey, leftover));
		}
		
		// Restarting the clock here, after all uses of the breakdown above, is what zeroes
		// production for the next query.
		m_lastTimeHarvested = Main.getTime();		
		Main.GetInstance().OnHarvestSave(ec);
	}
	
	/// <summary>
	/// True when available stock reaches harvest_icon_storage_threshold times the cap, or when
	/// harvest_icon_time_threshold minutes have passed and more than harvest_icon_min_cap_threshold
	/// is available.
	/// </summary>
	private bool AtHarvestIconThreshold()
	{
		int actualAvailable = GetHarvestResourceAvailable();

		float maxStorage = GetMaxResourceAmount();
		
		// Eh? How did we lose our resource generator?!
		if ((int)maxStorage == 0)
		{
			return false;
		}
		
		// Time since last harvest
		double deltaTime = Main.getTime() - m_lastTimeHarvested;
		double minsSinceLastHarvest = deltaTime / 60.0;

		if(actualAvailable >= (GlobalVars.harvest_icon_storage_threshold * maxStorage) ||
		   (minsSinceLastHarvest >= GlobalVars.harvest_icon_time_threshold && actualAvailable > GlobalVars.harvest_icon_min_cap_threshold))
			return true;
		else
			return false;
	}
	
	/// <summary>
	/// Full hourly rate: base stat scaled by 100 plus the tech percent plus, for food only, the
	/// boost percents of every boost entity whose range reaches this building. The product is
	/// computed in integers before becoming float, so base 7 with tech 10 gives 770 / 100 = 7.
	/// </summary>
	private float GetMaxResourceRate()
	{
		int baseRate = ec.GetMaxStats().Get(Config().resourceRate);
		
		TagEnum statToCheck = (Config().resourceKey == TagEnum.FOOD)
			? TagEnum.STAT_RATE_PER_HOUR_FARM_BONUS_PERCENT : TagEnum.STAT_RATE_PER_HOUR_GOLD_PERCENT;
		int ratePercentTech = ec.pm.GetTotalStat(statToCheck);
		int ratePercentBoost = 0;

		if (Config().resourceKey == TagEnum.FOOD)
		{
			IList<EntityController> boosts = Main.GetInstance().tagQuery.Get(TagEnum.boost);
			foreach (EntityController b in boosts)
			{
				if (Util.AttackerRangeCheck(ec, b, b.GetRange()))
				{
					ratePercentBoost += b.GetBoostAmount(TagEnum.boost_harvest_time);
				}
			}
		}

		int totalPercent = 100 + ratePercentTech + ratePercentBoost;
		return (baseRate * totalPercent) / 100;
	}

	private float GetBaseMaxResourceRate()
	{
		int baseRate = ec.GetMaxStats().Get(Config().resourceRate);
		return baseRate;
	}

	/// <summary>
	/// Only the tech part of the rate, using the same integer division as GetMaxResourceRate.
	/// </summary>
	private float GetTechMaxResourceRate()
	{
		int baseRate = ec.GetMaxStats().Get(Config().resourceRate);
		
		TagEnum statToCheck = (Config().resourceKey == TagEnum.FOOD)
			? TagEnum.STAT_RATE_PER_HOUR_FARM_BONUS_PERCENT : TagEnum.STAT_RATE_PER_HOUR_GOLD_PERCENT;
		int ratePercentTech = ec.pm.GetTotalStat(statToCheck);
		
		return (baseRate * ratePercentTech) / 100;
	}

	/// <summary>
	/// Only the boost part; it is always 0 for gold because only food looks at boosts.
	/// </summary>
	private float GetBoostMaxResourceRate()
	{
		int baseRate = ec.GetMaxStats().Get(Config().resourceRate);
		int ratePercentBoost = 0;

		if (Config().resourceKey == TagEnum.FOOD)
		{
			IList<EntityController> boosts = Main.GetInstance().tagQuery.Get(TagEnum.boost);
			foreach (EntityController b in boosts)
			{
				if (Util.AttackerRangeCheck(ec, b, b.GetRange()))
				{
					ratePercentBoost += b.GetBoostAmount(TagEnum.boost_harvest_time);
				}
			}
		}
		
		return (baseRate * ratePercentBoost) / 100;
	}

	/// <summary>
	/// Checks the same tech and boost sources as GetMaxResourceRate and is true when any of them
	/// adds a positive percent.
	/// </summary>
	private bool HasBonus()
	{
		TagEnum statToCheck = (Config().resourceKey == TagEnum.FOOD)
			? TagEnum.STAT_RATE_PER_HOUR_FARM_BONUS_PERCENT : TagEnum.STAT_RATE_PER_HOUR_GOLD_PERCENT;
		int ratePercentTech = ec.pm.GetTotalStat(statToCheck);
		int ratePercentBoost = 0;
		
		if (Config().resourceKey == TagEnum.FOOD)
		{
			IList<EntityController> boosts = Main.GetInstance().tagQuery.Get(TagEnum.boost);
			foreach (EntityController b in boosts)
			{
				if (Util.AttackerRangeCheck(ec, b, b.GetRange()))
				{
					ratePercentBoost += b.GetBoostAmount(TagEnum.boost_harvest_time);
				}
			}
		}

		return ratePercentTech + ratePercentBoost > 0;
	}
	
	public int GetMaxResourceAmount()
	{
		return ec.GetMaxStats().Get(Config().maxResourceKey);
	}
	
	/// <summary>
	/// Starts production from now with nothing stored, clears both hide flags and clears the battle
	/// loot counters.
	/// </summary>
	public void Reset()
	{
		this.m_lastTimeHarvested = Main.getTime();
		m_hideDisabledPick = false;
		m_hideGuitarPick = false;
		
		m_initialResourcesAvailable = 0;
		m_lootableResources = 0;
		m_storedResources = 0;
	}
	
	public void InitOnceOnCreateNew()
	{
	}
	
	public void StartUpgrade()
	{
		DoHarvest();
	}
	
	/// <summary>
	/// Nothing is offered while upgrading or at level 0; otherwise one collect action is added with
	/// an icon chosen by resource type.
	/// </summary>
	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		if(ec.IsUpgrading() || ec.GetLevel() == 0)
		{
			return;
		}
		
		ActionIconData data = new ActionIconData();
		
		data.id = "action_collect";
		data.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_collect");
		
		if(Config().resourceKey == TagEnum.GOLD)
			data.icon = "collectcoin";
		else if(Config().resourceKey == TagEnum.FOOD)
			data.icon = "collectfood";
		else
			data.icon = "collect";
		
		// When nothing is available or storage is full, a message explains why, and the harvest
		// runs only when both checks pass.
		data.action = delegate()
		{
			if(GetHarvestResourceAvailable() < 1)
			{
				GlobalMessage.Add(
					string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("harvest_nothing_collect"),
						UIMarkup.GetResourceTextIcon(Config().resourceKey))
					);
			}
			else if(!CanHarvest())
			{
				GlobalMessage.Add(
					string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_resource_limit"),
						UIMarkup.GetResourceTextIcon(Config().resourceKey)));
			}
			
			if(CanHarvest() && GetHarvestResourceAvailable() > 0)
			{
				DoHarvest();
			}
			
			return;
		};
		
		actionIconDataList.Add(data);
	}

	/// <summary>
	/// Builds the storage row, the base rate row and optional bonus rows. The rate row shows the
	/// raw stat, not GetMaxResourceRate, and each bonus row shows its own extra per hour.
	/// </summary>
	public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
	{
		// harvest reslt
		InfoBarData infoBarData = new InfoBarData();
		
		infoBarData.max = GetMaxResourceAmount();
		infoBarData.current = GetHarvestResourceAvailable();
		infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_storage_capacity");
		// Comparing the formatted strings means the yellow full colour appears whenever both
		// numbers display the same.
		if(NumericFormatter.ToDelimitedString(infoBarData.current) == NumericFormatter.ToDelimitedString(infoBarData.max))
		{
			infoBarData.title = UIMarkup.yellowColor + NumericFormatter.ToDelimitedString(infoBarData.current) +
				" / " + NumericFormatter.ToDelimitedString(infoBarData.max);
		}
		else
		{
			infoBarData.title = NumericFormatter.ToDelimitedString(infoBarData.current) +
				" / " + NumericFormatter.ToDelimitedString(infoBarData.max);
		}
		infoBarData.spriteId = "icon_action_storage_capacity";
		
		infoBarDataList.Add(infoBarData);
		
		// harvest rate
		infoBarData = new InfoBarData();
		
		infoBarData.max = 1f;
		infoBarData.current = 0f;
		infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_production_rate");
		
		int maxResourceRate = ec.GetMaxStats().Get(Config().resourceRate);
		
		string strHarvestRate = NumericFormatter.ToDelimitedString(maxResourceRate) +
			" " + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_per_hour");
		
		infoBarData.title = strHarvestRate;
		infoBarData.spriteId = "icon_action_" + Config().resourceKey.ToString();
		
		infoBarDataList.Add(infoBarData);

		// Example: base rate 200 and tech 15 percent gives a "+30" row under tech_bonus.
		TagEnum statToCheck = (Config().resourceKey == TagEnum.FOOD)
			? TagEnum.STAT_RATE_PER_HOUR_FARM_BONUS_PERCENT : TagEnum.STAT_RATE_PER_HOUR_GOLD_PERCENT;
		int rateBonusPercent = ec.pm.GetTotalStat(statToCheck);
		if (rateBonusPercent > 0)
		{
			strHarvestRate = UIMarkup.bonusColor+"+"+NumericFormatter.ToDelimitedString(maxResourceRate*rateBonusPercent/100) + UIMarkup.endMarkup+" " +
				Main.GetInstance().miscMessagesMgr.GetWithLoc("action_per_hour");
			
			infoBarData = new InfoBarData();
			
			infoBarData.max = 1f;
			infoBarData.current = 0f;
			infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("tech_bonus");
			
			infoBarData.title = strHarvestRate;
			infoBarData.spriteId = "icon_action_" + Config().resourceKey.ToString();
			
			infoBarDataList.Add(infoBarData);
		}

		// For food, boosts in range from wonder entities count toward ratePercentBonus and all
		// other boosts toward ratePercentDebuff. Wonder harvest bonuses are then added to
		// ratePercentBonus.
		int ratePercentDebuff = 0;
		int ratePercentBonus = 0;
		if (Config().resourceKey == TagEnum.FOOD)
		{
			IList<EntityController> boosts = Main.GetInstance().tagQuery.Get(TagEnum.boost);
			foreach (EntityController b in boosts)
			{
				if (Util.AttackerRangeCheck(ec, b, b.GetRange()))
				{
					if (b.GetTagComponent().HasTag(TagEnum.wonder))
					{
						ratePercentBonus += b.GetBoostAmount(TagEnum.boost_harvest_time);
					}
                    else
                    {
                        ratePercentDebuff += b.GetBoostAmount(TagEnum.boost_harvest_time);
                    }
				}
			}
		}

		IList<EntityController> wonders = Main.GetInstance().tagQuery.Get(TagEnum.wonder_harvest);
	    foreach (EntityController wonder in wonders)
		{
	        ratePercentBonus += wonder.GetWonderHarvestBonus(Config().resourceKey, ec.GetMaxStats().Get(Config().resourceRate));
		}
	    
	    if (ratePercentDebuff > 0)
	    {
	        strHarvestRate = UIMarkup.bonusColor+"+"+NumericFormatter.ToDelimitedString(maxResourceRate*ratePercentDebuff/100) + UIMarkup.endMarkup+" " +
	            Main.GetInstance().miscMessagesMgr.GetWithLoc("action_per_hour");
	        
	        infoBarData = new InfoBarData();
	        
	        infoBarData.max = 1f;
	        infoBarData.current = 0f;
	        infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("blessing_bonus");
	        
	        infoBarData.title = strHarvestRate;
	        infoBarData.spriteId = "icon_action_" + Config().resourceKey.ToString();
	        
	        infoBarDataList.Add(infoBarData);
	    }

	    if (ratePercentBonus > 0)
		{
			strHarvestRate = UIMarkup.bonusColor+"+"+NumericFormatter.ToDelimitedString(maxResourceRate*ratePercentBonus/100) + UIMarkup.endMarkup+" " +
				Main.GetInstance().miscMessagesMgr.GetWithLoc("action_per_hour");
			
			infoBarData = new InfoBarData();
			
			infoBarData.max = 1f;
			infoBarData.current = 0f;
			infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_bonus");
			
			infoBarData.title = strHarvestRate;
			infoBarData.spriteId = "icon_action_" + Config().resourceKey.ToString();
			
			infoBarDataList.Add(infoBarData);
		}
	}
	
	/// <summary>
	/// Shows current capacity and full rate against the maximum level values, and adds the
	/// next-level amount only when it is positive.
	/// </summary>
	public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
	{
		// capacity
		InfoBarData infoBarData = new InfoBarData();
		
		infoBarData.max = ec.GetMaxLevelAmount(Config().maxResourceKey);
		infoBarData.current = GetMaxResourceAmount();
		infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc(
			"action_sub_storage_capacity");
		
		infoBarData.title = NumericFormatter.ToDelimitedString(infoBarData.current);
		
		int next = ec.GetNextLevelAmount(Config().maxResourceKey);
		
		if (next > 0)
		{
			infoBarData.changedAmount = NumericFormatter.ToDelimitedString(next);
		}
		infoBarData.spriteId = "icon_action_" + Config().resourceKey.ToString();
		
		infoBarDataList.Add(infoBarData);
		
		// harvest rate
		infoBarData = new InfoBarData();
		
		infoBarData.max = ec.GetMaxLevelAmount(Config().resourceRate);
		infoBarData.current = GetMaxResourceRate();
		infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_production_rate");
		infoBarData.title = NumericFormatter.ToDelimitedString(infoBarData.current);
		
		next = ec.GetNextLevelAmount(Config().resourceRate);
		
		if (next > 0)
		{
			infoBarData.changedAmount = NumericFormatter.ToDelimitedString(next) + " " +
				Main.GetInstance().miscMessagesMgr.GetWithLoc("action_per_hour");
		}
		
		infoBarData.spriteId = "icon_action_" + Config().resourceKey.ToString();
		
		infoBarDataList.Add(infoBarData);
	}
	
	
	/// <summary>
	/// Converts accrued production into m_storedResources and restarts the clock, so the loot
	/// figure and the building's stock start from the same moment. A resource mismatch is logged
	/// but still applied.
	/// </summary>
	public void InitLootableFood(int amount)
	{
		if (Config().resourceKey != TagEnum.FOOD)
		{
			DBG.Log("Resource mismatch", DBG.LogSeverity.ERROR);
		}
		
		m_initialResourcesAvailable = m_lootableResources = amount;
		
		// Update our lastTimeHarvested to prevent a time loophole
		m_storedResources = GetHarvestResourceAvailable();
		m_lastTimeHarvested = Main.getTime();
	}
	
	public void InitLootableGold(int amount)
	{
		if (Config().resourceKey != TagEnum.GOLD)
		{
			DBG.Log("Resource mismatch", DBG.LogSeverity.ERROR);
		}
		
		m_initialResourcesAvailable = m_lootableResources = amount;
		
		// Update our lastTimeHarvested to prevent a time loophole
		m_storedResources = GetHarvestResourceAvailable();
		m_lastTimeHarvested = Main.getTime();
	}
	
	/// <summary>
	/// Returns 0 for any type other than this building's resource.
	/// </summary>
	public int GetInitialBattleResourcesAvailable(TagEnum type)
	{
		if (type != Config().resourceKey) return 0;
		
		return m_initialResourcesAvailable;
	}
	
	public int GetAvailableBattleResources(TagEnum type)
	{
		if (type != Config().resourceKey) return 0;
		
		return m_lootableResources;
	}
	
	/// <summary>
	/// Removes the amount both from storage and from the loot still available; requests for another
	/// resource type are ignored.
	/// </summary>
	public void StealResource(TagEnum type, int amount)
	{
		if (type != Config().resourceKey) return;
		
		m_storedResources -= amount;
		m_lootableResources -= amount;
	}
	
	// For the entity status bar:
	public int GetFillPercent()
	{
		// Example: 30 available of a 120 cap gives 25.
		float avail = (float)GetHarvestResourceAvailable();
		float max = (float)GetMaxResourceAmount();
		
		return (int)(100.0f * (float)avail / (float)max);
		
	}
	
	public object GetSaveObject()
	{
		Dictionary<string, object> root = new Dictionary<string, object>();
		// The time is saved as text and read back with Util.ParseSavedDouble in LoadObject.
		root["m_lastTimeHarvested"]=m_lastTimeHarvested.ToString(CultureInfo.InvariantCulture);
		root["m_storedResources"]=m_storedResources;
		return root;
	}
	
	/// <summary>
	/// The stored amount is optional in saved data; when the key is absent, the current value is
	/// kept.
	/// </summary>
	public void LoadObject(object obj)
	{
		Dictionary<string, object> root = obj as Dictionary<string, object>;

		m_lastTimeHarvested = Util.ParseSavedDouble(root["m_lastTimeHarvested"] as string);

		if(root.ContainsKey("m_storedResources"))
		{
			m_storedResources = (int)root["m_storedResources"];
		}
	}
	
	/// <summary>
	/// Notifications are allowed only once the STAT_FTUE_INITIAL_FINISHED stat is at least 1.
	/// </summary>
	public bool HasLocalNotification()
	{
		if( Main.GetInstance().pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) < 1 )
		{
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// The delay comes from GetTimeUntilCap in seconds, measured from now.
	/// </summary>
	public LocalNotification GetFarmCapNotification()
	{
		return LocalNotificationFactory.Instance.CreateNotification(
			Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_max_farm_title"),
			string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_max_farm_body"),
				ec.GetDisplayName()), GetTimeUntilCap());
	}

	public LocalNotification GetGoldCapNotification()
	{
		return LocalNotificationFactory.Instance.CreateNotification(
			Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_max_gold_title"),
			string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("notification_max_gold_body"),
				ec.GetDisplayName()), GetTimeUntilCap());
	}
}
