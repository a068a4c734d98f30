/*
 * Runs a gold-mine entity through a small state machine: idle, collecting, cooldown and cleaning
 * up, each keyed by a string. InitOnceOnCreateNew registers the enter and tick handlers, and
 * FixedUpdate drives Tick only while the entity is in the simulation at the peaceful home. A
 * collection begins in StartCollect, which assigns citizens and stamps m_startTime. It ends in
 * FinishCollect, either when the collecting tick sees the collect time elapse or through a paid or
 * free buy-through. FinishCollect pays the reward, counts the use, and either returns to idle or,
 * after the last use, fades out and removes the entity. The next state, the start time and the use
 * count are saved and loaded as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class GoldMineHelper
{
	public const string STATE_IDLE = "state_idle";

	public const string STATE_COLLECTING = "state_collecting";

	public const string STATE_COOLDOWN = "state_cooldown";

	/// <summary>
	/// The value differs from the constant's name, and every comparison in the class uses this
	/// literal.
	/// </summary>
	public const string STATE_CLEANING_UP = "cleaning_up";

	private StateMachine m_stateMachine;

	/// <summary>
	/// Value of Main.getTime() when the current collection started; collect progress, time left and
	/// cooldown are all measured from it.
	/// </summary>
	private double m_startTime;

	private bool m_inSimulation;

	private bool m_selected;

	/// <summary>
	/// Completed collections; it indexes Config().rampingRewards, so the current trip's reward and
	/// time come from that entry.
	/// </summary>
	private int m_numUses;

	private EntityController ec;

	private Overlay m_overlay;

	private Display m_display;

	public GoldMineHelper(EntityController ec)
	{
		this.ec = ec;
		this.m_stateMachine = new StateMachine();
	}

	public string GetJobType()
	{
		return "CLEARING";
	}

	public GoldMineHelperConfig Config()
	{
		return this.ec.c.goldMineHelperConfig;
	}

	public int NumCitizensConsumed()
	{
		return this.Config().numCitizens;
	}

	public Bounds GetJobSite()
	{
		return this.ec.isobody.GetBounds();
	}

	public bool IsJobComplete()
	{
		// Looks at currentState, so a collection that has been requested but not yet entered still
		// counts as complete.
		return this.m_stateMachine.currentState != "state_collecting";
	}

	public bool CanBuyThrough()
	{
		// Allowed only while collecting, and only when the player's gem total covers the entity's
		// buy-through cost.
		return this.m_stateMachine.currentState == "state_collecting" && this.ec.GetJobBuyThroughCost() <= this.ec.pm.GetTotalStat(TagEnum.GEMS);
	}

	public void DoJobBuyThrough()
	{
		ParticleEffectsMgr.instance.Play(TagEnum.ageUp, this.ec);
		// The gem balance is read before the subtraction below, so the analytics event reports the
		// balance before spending.
		int currentGems = this.ec.pm.GetTotalStat(TagEnum.GEMS);
		Analytics.Platform.SpendEvent("finish", "expansion_item", string.Empty, TagEnum.GEMS, this.ec.GetJobBuyThroughCost(), Tag.GetStringFromTag(this.ec.entityId), this.ec.GetLevel(), 1, currentGems, 0, null);
		this.ec.pm.SimSubtract(TagEnum.GEMS, this.ec.GetJobBuyThroughCost());
		// Pays out at once, skipping the remaining collect time.
		this.FinishCollect();
	}

	public void DoFreeBuyThrough()
	{
		ParticleEffectsMgr.instance.Play(TagEnum.ageUp, this.ec);
		this.FinishCollect();
	}

	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		ActionIconData actionIconData = new ActionIconData();
		// Each branch keys on nextState, the state most recently requested, so the icons follow a
		// request made this frame.
		if (this.m_stateMachine.nextState == "state_idle")
		{
			actionIconData.id = "action_mine";
			actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_mine");
			actionIconData.citizensConsumed = this.NumCitizensConsumed();
			actionIconData.icon = "mine";
			actionIconData.action = delegate()
			{
				// The mine action starts a collection only when enough citizens are free;
				// otherwise it shows the worker popup with the available and required counts.
				if (this.CanCollect())
				{
					this.StartCollect();
				}
				else if (Main.GetInstance().citizenManager.GetNumCitizensAvailable() < this.NumCitizensConsumed())
				{
					Analytics.GetEvent<DialogEvent>(null).View("worker_finish_popup", this.ec.name, this.ec.GetLevel());
					WinMgr.GetInstance().ShowWorkerFinishPopup(Main.GetInstance().citizenManager.GetNumCitizensAvailable(), this.NumCitizensConsumed());
				}
			};
			actionIconDataList.Add(actionIconData);
		}
		if (this.m_stateMachine.nextState == "state_collecting")
		{
			actionIconData.id = "action_finish";
			actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_finish");
			actionIconData.cost = this.ec.GetJobBuyThroughCost();
			actionIconData.costType = TagEnum.GEMS;
			actionIconData.icon = "finish";
			actionIconData.action = delegate()
			{
				// Goes through the entity's own buy-through check and action rather than this
				// helper's methods directly.
				if (this.ec.CanBuyThrough())
				{
					this.ec.DoBuyThrough();
					Main.GetInstance().GameInput.DoUnselect(false);
				}
				else
				{
					WinMgr.GetInstance().NotEnoughCrowns();
				}
			};
			actionIconDataList.Add(actionIconData);
		}
		// The cancel icon is offered only when RailsMgr is not enabled.
		if (!RailsMgr.Instance.IsEnabled())
		{
			if (this.m_stateMachine.nextState == "state_collecting")
			{
				ActionIconData cancelIconData = new ActionIconData();
				cancelIconData.id = "action_cancel";
				cancelIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cancel");
				cancelIconData.icon = "cancel";
				cancelIconData.action = delegate()
				{
					string popupTitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
					string popupMessage = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_gather_mine"), this.ec.GetDisplayName());
					// The popup gets the remaining job time minus one second, and CancelMine runs
					// if the player confirms.
					WinMgr.GetInstance().ShowYesNoPopup(popupTitle, popupMessage, true, (float)this.ec.GetJobTimeLeft() - 1f, new Action(this.CancelMine));
				};
				actionIconDataList.Add(cancelIconData);
			}
		}
		if (this.m_stateMachine.nextState == "state_cooldown")
		{
			actionIconData.id = "action_mine";
			actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_mine");
			actionIconData.icon = "collectcoin";
			actionIconData.action = delegate()
			{
				GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_cant_do_that"));
			};
			actionIconDataList.Add(actionIconData);
		}
	}

	public void FixedUpdate()
	{
		if (!Main.GetInstance().IsAtPeacefulHome())
		{
			return;
		}
		// Nothing advances until OnAddedToSimulation has set this flag.
		if (!this.m_inSimulation)
		{
			return;
		}
		this.m_stateMachine.Tick();
	}

	public void Update()
	{
		if (this.m_stateMachine != null)
		{
			// The collect bar refreshes every frame, but the cooldown bar refreshes only while
			// selected, matching Select and Unselect, which show and hide it.
			if (this.m_stateMachine.currentState == "state_collecting")
			{
				this.UpdateProgressBar();
			}
			else if (this.m_selected)
			{
				if (this.m_stateMachine.currentState == "state_cooldown")
				{
					this.UpdateProgressBar();
				}
			}
		}
	}

	public void UpdateDisplay()
	{
		string secondaryState = string.Empty;
		// The secondary state is "harvesting" when collecting is current or requested, and empty
		// otherwise; if the display lacks that state, the secondary layer is removed instead.
		if (this.m_stateMachine.currentState == "state_collecting" || this.m_stateMachine.nextState == "state_collecting")
		{
			secondaryState = "harvesting";
		}
		if (this.m_display.HasSecondaryState(secondaryState))
		{
			this.m_display.ChangeSecondaryState(secondaryState);
			ParticleEffectsMgr.instance.Play(TagEnum.gold_mine, this.ec);
		}
		else
		{
			this.m_display.RemoveCurrentState("secondary");
		}
		string levelState = string.Empty;
		int level = 1;
		// Outside the simulation the level depends only on which config thresholds are positive.
		// Inside it, use counts are compared with the thresholds; for example, level1until 3,
		// level2until 6 and 4 uses give level 2.
		if (!this.m_inSimulation)
		{
			if (this.Config().level1until > 0)
			{
				level = 1;
			}
			else if (this.Config().level2until > 0)
			{
				level = 2;
			}
			else
			{
				level = 3;
			}
		}
		else
		{
			if (this.m_numUses >= this.Config().level1until)
			{
				level = 2;
			}
			if (this.m_numUses >= this.Config().level2until)
			{
				level = 3;
			}
		}
		levelState = "level_" + level;
		this.m_display.changeState(levelState, false, true);
	}

	public bool CanCollect()
	{
		// At least NumCitizensConsumed citizens must be available; with exactly that many it is
		// true.
		return Main.GetInstance().citizenManager.GetNumCitizensAvailable() >= this.NumCitizensConsumed();
	}

	/// <summary>
	/// The availability check happens in callers, as in the mine action; this method itself always
	/// starts.
	/// </summary>
	public void StartCollect()
	{
		Main.GetInstance().citizenManager.StartCitizenJob(this.ec);
		this.m_startTime = Main.getTime();
		this.m_stateMachine.nextState = "state_collecting";
		// Persists the entity so the new state and start time survive a reload.
		Main.GetInstance().UpdateEntity(this.ec);
	}

	public void FinishCollect()
	{
		TagEnum rewardType = this.GetRewardType();
		// The base amount includes random variance, and the tech and boost shares are integer
		// percentages of that varied base.
		int baseAmount = this.GetBaseAmount();
		int techAmount = this.GetTechAmount(baseAmount);
		int boostAmount = this.GetBoostAmount(baseAmount);
		// Example: a base of 200 with 15% tech and 30% boost gives 200 + 30 + 60 = 290.
		int totalAmount = baseAmount + techAmount + boostAmount;
		if (rewardType == TagEnum.GOLD)
		{
			Util.fireGoldParticles(this.ec, totalAmount);
		}
		else if (rewardType == TagEnum.FOOD)
		{
			Util.fireFoodParticles(this.ec, totalAmount);
		}
		int currentAmount = this.ec.pm.GetTotalStat(rewardType);
		int maxAmount = this.ec.pm.GetTotalMaxStat(rewardType);
		Analytics.Platform.EarnEvent("gather", "expansion_item", string.Empty, rewardType, totalAmount, baseAmount, techAmount, boostAmount, Tag.GetStringFromTag(this.ec.entityId), 0, 0, 1, currentAmount, maxAmount);
		this.ec.pm.SimAdd(rewardType, totalAmount);
		string bubbleText = string.Empty;
		if (this.HasBonus())
		{
			bubbleText += UIMarkup.bonusColor;
		}
		// The bonus colour is added only when some bonus stat is positive; the end markup is
		// appended either way.
		bubbleText = bubbleText + NumericFormatter.ToDelimitedString(totalAmount) + UIMarkup.endMarkup + UIMarkup.GetResourceTextIcon(rewardType);
		this.ec.AddBubbleText(bubbleText);
		Main.GetInstance().citizenManager.StopCitizenJob(this.ec);
		// A collectible roll follows every collection, but an event is logged only when it awards
		// a positive amount.
		KeyValuePair<TagEnum, int> collectible = Collectible.CollectibleRoll(this.ec, false);
		if (collectible.Value > 0)
		{
			int collectibleAmount = this.ec.pm.GetTotalStat(collectible.Key);
			int collectibleMax = this.ec.pm.GetTotalMaxStat(TagEnum.COLLECTIBLE);
			Analytics.Platform.EarnEvent("gather", "expansion_item", string.Empty, collectible.Key, collectible.Value, collectible.Value, 0, 0, Tag.GetStringFromTag(this.ec.entityId), 0, 0, 1, collectibleAmount, collectibleMax);
		}
		RailsMgr.Instance.OnFinishGather(totalAmount);
		if (rewardType == TagEnum.GOLD)
		{
			QuestMgr.AddLifetimeStat(TagEnum.explore_gold, totalAmount);
		}
		this.m_overlay.SetProgressBarActive(false);
		// The use is counted after the reward is read, so the reward came from the entry for the
		// previous count.
		this.m_numUses++;
		// Below maxUses the mine returns to idle for another trip; on the last use it requests
		// cleaning_up, which fades out and deletes the entity, and unselects it if selected.
		if (this.m_numUses < this.GetMaxUses())
		{
			this.m_stateMachine.nextState = "state_idle";
		}
		else
		{
			RailsMgr.Instance.OnFinishClear(1);
			this.m_stateMachine.nextState = "cleaning_up";
			if (this.m_selected)
			{
				Main.GetInstance().GameInput.DoUnselect(false);
			}
		}
		Main.GetInstance().UpdateEntity(this.ec);
		Main.GetInstance().SavePlayerState();
	}

	public void CancelMine()
	{
		// Only a pending or running collection can be cancelled; citizens are released and no
		// reward is paid.
		if (this.m_stateMachine.nextState != "state_collecting")
		{
			return;
		}
		this.m_stateMachine.nextState = "state_idle";
		Main.GetInstance().citizenManager.StopCitizenJob(this.ec);
		this.m_overlay.SetProgressBarActive(false);
		Main.GetInstance().UpdateEntity(this.ec);
	}

	public void OnAddedToSimulation()
	{
		this.m_inSimulation = true;
		this.UpdateDisplay();
	}

	public void OnMoveComplete(bool saveEntity)
	{
		if (saveEntity)
		{
			Main.GetInstance().UpdateEntity(this.ec);
		}
	}

	public void Reset()
	{
		// Sets both current and next state so the machine is idle right away, and the use count
		// restarts at zero.
		this.m_stateMachine.currentState = (this.m_stateMachine.nextState = "state_idle");
		this.m_numUses = 0;
	}

	public double GetJobTimeLeft()
	{
		// Example: a collect time of 90 s started 30 s ago leaves 60; the result goes negative
		// once time is exceeded.
		return (double)this.GetCollectTime() - (Main.getTime() - this.m_startTime);
	}

	private void UpdateProgressBar()
	{
		double elapsed = Main.getTime() - this.m_startTime;
		// The collect time is used while collecting is requested; otherwise the fixed cooldown is
		// used, timed from the same m_startTime.
		double duration = (double)((this.m_stateMachine.nextState != "state_collecting") ? this.GetCooldownTime() : this.GetCollectTime());
		if (duration <= 0.0)
		{
			return;
		}
		this.m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(Math.Round(duration - elapsed)));
		// Elapsed time is capped at the duration, so the slider stays within 0 to 1.
		this.m_overlay.UpdateProgressBarSlider((float)(Math.Min(elapsed, duration) / duration));
	}

	public float GetCooldownTime()
	{
		return 60f;
	}

	public double GetCooldownTimeLeft()
	{
		return (double)this.GetCooldownTime() - (Main.getTime() - this.m_startTime);
	}

	public float GetCollectTime()
	{
		// Out-of-range use counts fall back to a 10 s collect time.
		if (this.m_numUses >= 0 && this.m_numUses < this.Config().rampingRewards.Count)
		{
			float time = this.Config().rampingRewards[this.m_numUses].time;
			int boost = this.ec.pm.GetTotalStat(TagEnum.boost_hunting_gathering);
			// The boost stat cuts the time by that percentage, and the result never goes below 10
			// s; for example, 120 s with a boost of 25 gives 90 s.
			time = time * (float)(100 - boost) / 100f;
			return Mathf.Max(10f, time);
		}
		return 10f;
	}

	public int GetMaxUses()
	{
		return this.Config().maxUses;
	}

	public TagEnum GetRewardType()
	{
		// Indexes rampingRewards by m_numUses without a range check, so the list must have an
		// entry for each use below maxUses.
		return this.Config().rampingRewards[this.m_numUses].type;
	}

	public int GetRewardAmount()
	{
		int techBonus = this.ec.pm.GetTotalStat(TagEnum.HUNTING_AND_GATHERING_BONUS);
		int boostBonus = this.ec.pm.GetTotalStat(TagEnum.boost_hunting_gathering);
		int mineBonus = (this.ec.GetTagComponent().HasTag(TagEnum.mine) ? this.ec.pm.GetTotalStat(TagEnum.TECH_GOLD_MINE_BONUS) : 0);
		IList<EntityController> boosters = Main.GetInstance().tagQuery.Get(TagEnum.boost);
		foreach (EntityController booster in boosters)
		{
			if (Util.AttackerRangeCheck(this.ec, booster, booster.GetRange()))
			{
				boostBonus += booster.GetBoostAmount(TagEnum.boost_gather_amount);
			}
		}
		// Adds all bonus percentages and applies them at once to the varied amount; for example,
		// 200 at 145% gives 290.
		int percent = 100 + techBonus + boostBonus + mineBonus;
		int amount = this.Config().rampingRewards[this.m_numUses].amount;
		int variedAmount = Util.AddRewardVariance(amount);
		return variedAmount * percent / 100;
	}

	private int GetBaseAmount()
	{
		int amount = this.Config().rampingRewards[this.m_numUses].amount;
		int variedAmount = Util.AddRewardVariance(amount);
		return variedAmount;
	}

	private int GetBoostAmount(int baseAmount)
	{
		// Only the player's boost stat goes to the lifetime quest stat; booster buildings are
		// added after that record.
		int boostPercent = this.ec.pm.GetTotalStat(TagEnum.boost_hunting_gathering);
		if (boostPercent > 0)
		{
			QuestMgr.AddLifetimeStat(TagEnum.hunter_gather_boost_collected, baseAmount * boostPercent / 100);
		}
		IList<EntityController> boosters = Main.GetInstance().tagQuery.Get(TagEnum.boost);
		foreach (EntityController booster in boosters)
		{
			// Each boost-tagged entity whose own range covers this mine adds its gather-amount
			// boost.
			if (Util.AttackerRangeCheck(this.ec, booster, booster.GetRange()))
			{
				boostPercent += booster.GetBoostAmount(TagEnum.boost_gather_amount);
			}
		}
		return baseAmount * boostPercent / 100;
	}

	private int GetTechAmount(int baseAmount)
	{
		int techBonus = this.ec.pm.GetTotalStat(TagEnum.HUNTING_AND_GATHERING_BONUS);
		// The gold-mine tech bonus counts only when the entity carries the mine tag.
		int mineBonus = (this.ec.GetTagComponent().HasTag(TagEnum.mine) ? this.ec.pm.GetTotalStat(TagEnum.TECH_GOLD_MINE_BONUS) : 0);
		int totalBonus = techBonus + mineBonus;
		// Example: a base of 200 with 10% tech and 5% mine bonus gives 30, rounded down by integer
		// division.
		return baseAmount * totalBonus / 100;
	}

	private bool HasBonus()
	{
		int techBonus = this.ec.pm.GetTotalStat(TagEnum.HUNTING_AND_GATHERING_BONUS);
		int boostBonus = this.ec.pm.GetTotalStat(TagEnum.boost_hunting_gathering);
		int mineBonus = (this.ec.GetTagComponent().HasTag(TagEnum.mine) ? this.ec.pm.GetTotalStat(TagEnum.TECH_GOLD_MINE_BONUS) : 0);
		return techBonus + boostBonus + mineBonus > 0;
	}

	/// <summary>
	/// Must run before UpdateDisplay, FinishCollect or any handler, since those read m_overlay and
	/// m_display, which are set here.
	/// </summary>
	public void InitOnceOnCreateNew()
	{
		this.m_overlay = this.ec.GetOverlayComponent();
		this.m_display = this.ec.display;
		this.m_stateMachine.register("state_idle", StateMachine.ON_ENTER, delegate()
		{
			this.UpdateDisplay();
		});
		this.m_stateMachine.register("state_collecting", StateMachine.ON_ENTER, delegate()
		{
			this.UpdateDisplay();
			this.m_overlay.SetProgressBarActive(true);
			this.m_overlay.SetProgressBarWorkers(this.ec);
			this.m_overlay.SetProgressBarIcon("collectcoin", "isSpriteSmall");
		});
		this.m_stateMachine.register("state_collecting", StateMachine.ON_TICK, delegate()
		{
			// Collection ends when the tick sees the collect time elapsed since m_startTime; the
			// time is read again on each tick, so boosts apply while collecting.
			if (Main.getTime() - this.m_startTime >= (double)this.GetCollectTime())
			{
				this.FinishCollect();
			}
		});
		this.m_stateMachine.register("state_cooldown", StateMachine.ON_ENTER, delegate()
		{
			this.UpdateDisplay();
		});
		this.m_stateMachine.register("state_cooldown", StateMachine.ON_TICK, delegate()
		{
			if (Main.getTime() - this.m_startTime >= (double)this.GetCooldownTime())
			{
				this.m_overlay.SetProgressBarActive(false);
				this.m_stateMachine.nextState = "state_idle";
			}
		});
		this.m_stateMachine.register("cleaning_up", StateMachine.ON_ENTER, delegate()
		{
			this.UpdateDisplay();
			// After the fade finishes, the game object is deleted and then the entity is removed
			// from the simulation.
			this.ec.display.FadeOut(delegate()
			{
				Main.GetInstance().DeleteGameObject(this.ec);
				Main.GetInstance().RemoveFromSimulation(this.ec);
			});
		});
	}

	public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
	{
		InfoBarData usesData = new InfoBarData();
		usesData.current = this.m_numUses;
		usesData.max = this.GetMaxUses();
		usesData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_mining_trips");
		// Shows trips made against the maximum; the reward and time rows follow only while trips
		// remain.
		usesData.title = this.m_numUses + " / " + this.GetMaxUses();
		usesData.spriteId = "icon_action_" + this.GetRewardType();
		infoBarDataList.Add(usesData);
		if (this.m_numUses < this.GetMaxUses())
		{
			float collectTime = this.GetCollectTime();
			TagEnum rewardType = this.GetRewardType();
			// The info rows use the configured amount without variance, so displayed bonuses are
			// percentages of that figure.
			int amount = this.Config().rampingRewards[this.m_numUses].amount;
			string title = NumericFormatter.ToDelimitedString(amount);
			string label = Main.GetInstance().miscMessagesMgr.GetWithLoc("gold_mine_reward_label");
			InfoBarData rewardData = new InfoBarData();
			rewardData.subtitle = label;
			rewardData.title = title;
			if (rewardType == TagEnum.GOLD)
			{
				rewardData.spriteId = "icon_action_reward_coin";
			}
			else if (rewardType == TagEnum.FOOD)
			{
				rewardData.spriteId = "icon_action_reward_food";
			}
			else if (rewardType == TagEnum.GEMS)
			{
				rewardData.spriteId = "icon_action_reward_gems";
			}
			infoBarDataList.Add(rewardData);
			// Bonus rows are skipped for gem rewards; each bonus row is added only when its
			// percentage is positive.
			if (rewardType != TagEnum.GEMS)
			{
				int techBonus = this.ec.pm.GetTotalStat(TagEnum.HUNTING_AND_GATHERING_BONUS);
				techBonus += this.ec.pm.GetTotalStat(TagEnum.TECH_GOLD_MINE_BONUS);
				if (techBonus > 0)
				{
					label = Main.GetInstance().miscMessagesMgr.GetWithLoc("tech_bonus");
					title = UIMarkup.bonusColor + "+" + NumericFormatter.ToDelimitedString(amount * techBonus / 100) + UIMarkup.endMarkup;
					InfoBarData techData = new InfoBarData();
					techData.subtitle = label;
					techData.title = title;
					techData.spriteId = "icon_action_tech_bonus";
					infoBarDataList.Add(techData);
				}
				int blessingBonus = this.ec.pm.GetTotalStat(TagEnum.boost_hunting_gathering);
				if (blessingBonus > 0)
				{
					label = Main.GetInstance().miscMessagesMgr.GetWithLoc("blessing_bonus");
					title = UIMarkup.bonusColor + "+" + NumericFormatter.ToDelimitedString(amount * blessingBonus / 100) + UIMarkup.endMarkup;
					InfoBarData blessingData = new InfoBarData();
					blessingData.subtitle = label;
					blessingData.title = title;
					blessingData.spriteId = "icon_action_blessing_bonus";
					infoBarDataList.Add(blessingData);
				}
				int wonderBonus = 0;
				IList<EntityController> boosters = Main.GetInstance().tagQuery.Get(TagEnum.boost);
				foreach (EntityController booster in boosters)
				{
					if (Util.AttackerRangeCheck(this.ec, booster, booster.GetRange()))
					{
						wonderBonus += booster.GetBoostAmount(TagEnum.boost_gather_amount);
					}
				}
				if (wonderBonus > 0)
				{
					label = Main.GetInstance().miscMessagesMgr.GetWithLoc("wonder_bonus");
					title = UIMarkup.bonusColor + "+" + (amount * wonderBonus / 100) + UIMarkup.endMarkup;
					InfoBarData wonderData = new InfoBarData();
					wonderData.subtitle = label;
					wonderData.title = title;
					wonderData.spriteId = "icon_action_wonder_bonus";
					infoBarDataList.Add(wonderData);
				}
			}
			string timeLabel = Main.GetInstance().miscMessagesMgr.GetWithLoc("gold_mine_time_label");
			InfoBarData timeData = new InfoBarData();
			timeData.subtitle = timeLabel;
			timeData.title = UIMarkup.GetTimeString(collectTime);
			timeData.spriteId = "icon_action_time_bonus";
			infoBarDataList.Add(timeData);
			TagEnum tradeGoodKey = Collectible.GetTradeGoodKey(this.ec);
			if (tradeGoodKey != TagEnum.NULL)
			{
				int luckyMarbles = Collectible.GetLuckyMarbles(TagEnum.GoldMine);
				int totalMarbles = Collectible.GetTotalMarbles(TagEnum.GoldMine);
				InfoBarData tradeGoodData = new InfoBarData();
				tradeGoodData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("battle_available_trade_goods");
				// Shows the lucky share of marbles as a truncated percentage; for example, 3 of 20
				// gives 15%.
				tradeGoodData.title = ((int)((float)luckyMarbles / (float)totalMarbles * 100f)).ToString() + "%";
				tradeGoodData.spriteId = "icon_action_" + Tag.GetStringFromTag(tradeGoodKey);
				infoBarDataList.Add(tradeGoodData);
			}
		}
	}

	public bool CanBeSelected()
	{
		return true;
	}

	public void Select()
	{
		// The cooldown progress bar is shown only while the mine is selected.
		if (this.m_stateMachine.currentState == "state_cooldown")
		{
			this.m_overlay.SetProgressBarActive(true, TagEnum.progress_bar_cooldown);
		}
		this.m_selected = true;
	}

	public void Unselect()
	{
		if (this.m_stateMachine.currentState == "state_cooldown")
		{
			this.m_overlay.SetProgressBarActive(false);
		}
		this.m_selected = false;
	}

	public object GetSaveObject()
	{
		// Values are stored as strings, and LoadObject parses them back with Util.ParseSavedDouble and
		// int.Parse.
		return new Dictionary<string, object>
		{
			{
				"nextState",
				this.m_stateMachine.nextState
			},
			{
				"m_startTime",
				this.m_startTime.ToString(CultureInfo.InvariantCulture)
			},
			{
				"m_numUses",
				this.m_numUses.ToString()
			}
		};
	}

	public void LoadObject(object obj)
	{
		Dictionary<string, object> data = obj as Dictionary<string, object>;
		this.m_stateMachine.nextState = (string)data["nextState"];
		this.m_startTime = Util.ParseSavedDouble((string)data["m_startTime"]);
		this.m_numUses = int.Parse((string)data["m_numUses"]);
		// Clamps a loaded use count to maxUses minus one, so the ramping-reward lookups keep a
		// valid trip; a saved "empty" state becomes idle.
		if (this.m_numUses >= this.Config().maxUses)
		{
			this.m_numUses = this.Config().maxUses - 1;
		}
		if (this.m_stateMachine.nextState == "empty")
		{
			this.m_stateMachine.nextState = "state_idle";
		}
		// Re-enters the current state so its enter handler runs again with the loaded values.
		this.m_stateMachine.ReenterCurrentState();
	}

	public void OnNewWorldWakeup()
	{
		if (!Main.GetInstance().IsAtPeacefulHome())
		{
			return;
		}
		// Only a collection that is still pending resumes its citizen job; all other states need
		// no work here.
		if (this.m_stateMachine.nextState != "state_collecting")
		{
			return;
		}
		Main.GetInstance().citizenManager.ContinueCitizenJob(this.ec);
	}
}
