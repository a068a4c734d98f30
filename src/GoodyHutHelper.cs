/*
 * Runs an explorable map item through a string-keyed state machine. An action built in
 * FillActionIconDataList starts a collection, which claims citizens and stamps m_startTime, and
 * FixedUpdate ticks the machine so the collecting tick handler calls FinishCollect once the
 * current step's time has elapsed. FinishCollect pays the reward at index m_numExplorations of the
 * config's rampingRewards, advances that counter, and requests idle for the next step or, once
 * explorations run out, cleaning up (removal) or decoration (sellable). InitOnceOnCreateNew must
 * run before any tick, progress update or finish, because it fetches m_overlay and registers every
 * state handler. GetSaveObject and LoadObject persist the pending state, start time and
 * exploration count.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;

public class GoodyHutHelper {
  /// <summary>
  /// Saves store these strings through nextState, so changing a value leaves older saves holding a
  /// state that no registered handler matches.
  /// </summary>
  public const string STATE_IDLE         = "state_idle";
  public const string STATE_COLLECTING   = "state_collecting";
  public const string STATE_COOLDOWN     = "state_cooldown";
  public const string STATE_CLEANING_UP  = "cleaning_up";
  public const string STATE_DECORATION   = "decoration";

  /// <summary>
  /// One reward step: a resource type, an amount and a time, with an exploration label.
  /// </summary>
  public struct RampingReward {
    public string exploration;
    public TagEnum type;
    public int amount;
    public float time;
    
    public RampingReward(string exploration, TagEnum type, int amount, float time) {
      this.exploration = exploration;
      this.type = type;
      this.amount = amount;
      this.time = time;
    }
  }
  
  EntityController ec;
  int m_health;
  /// <summary>
  /// Doubles as the count of finished explorations and as the index of the next entry in
  /// rampingRewards.
  /// </summary>
  int m_numExplorations;
  StateMachine m_stateMachine;
  /// <summary>
  /// Main.getTime() value when the current collection started; every elapsed-time check subtracts
  /// it from the current time.
  /// </summary>
  double m_startTime;
  StatsHelper2 m_stats;
  bool m_selected;
  /// <summary>
  /// Stops KilledInCombat from running more than once when health keeps dropping below zero.
  /// </summary>
  bool m_dead;
  /// <summary>
  /// Null until InitOnceOnCreateNew assigns it, so anything that touches the progress bar depends
  /// on that call.
  /// </summary>
  Overlay m_overlay;
  
  public GoodyHutHelper(EntityController ec) {
    this.ec = ec;
    m_stats = ec.m_stats;
    
    m_stateMachine = new StateMachine();
    // Both fields start equal, so no state change is pending when the item is built.
    m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
  }

  public string GetJobType() {
    return "GATHERING";
  }

  public GoodyHutHelperConfig Config() {
    return ec.c.goodyHutHelperConfig;
  }

  public int NumCitizensConsumed() {
    return Config().numCitizens;
  }
  
  public Bounds GetJobSite() {
    return ec.isobody.GetBounds();
  }
  
  public bool IsJobComplete() {
    return m_stateMachine.currentState != STATE_COLLECTING;
  }
  
  /// <summary>
  /// Needs an active collection and a gem total at least equal to the cost, e.g. a cost of 5 with 5
  /// gems passes.
  /// </summary>
  public bool CanBuyThrough() {
    return m_stateMachine.currentState == STATE_COLLECTING && ec.GetJobBuyThroughCost() <= ec.pm.GetTotalStat(TagEnum.GEMS);
  }

  public void DoJobBuyThrough() {
    // Balance is read before the subtraction so the spend event records the pre-purchase total.
    int balance_before = ec.pm.GetTotalStat(TagEnum.GEMS);
    Analytics.Platform.SpendEvent("finish", "expansion_item", "", TagEnum.GEMS, ec.GetJobBuyThroughCost(), Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), 1, balance_before);
    ec.pm.SimSubtract(TagEnum.GEMS, ec.GetJobBuyThroughCost());
    FinishCollect();
  }
  
  public void DoFreeBuyThrough() {
    FinishCollect();
  }

  public bool CanBeAttacked() {
    return ec.HasTag(TagEnum.attackable);
  }
  
  /// <summary>
  /// Branches test nextState, the requested state, so the menu already reflects a change made this
  /// frame. The branches are mutually exclusive, so the shared aid object is added at most once.
  /// </summary>
  public void FillActionIconDataList(List<ActionIconData> actionIconDataList) {
    string icon = "collectcoin";

    // idle and cooldown have the same action
    if (m_stateMachine.nextState == STATE_IDLE || m_stateMachine.nextState == STATE_COOLDOWN) {
      if (GetRewardType() == TagEnum.GOLD) icon = "collectcoin";
      if (GetRewardType() == TagEnum.FOOD) icon = "collectfood";
      else if (GetRewardType() == TagEnum.GEMS) icon = "collectcrowns";
      else if (GetRewardType() == TagEnum.COLLECTIBLE) icon = "collectcollectible";
    }

    var aid = new ActionIconData();
    if (m_stateMachine.nextState == STATE_IDLE) {
      aid.id = @ec.GetTagComponent().HasTag(TagEnum.ruins) ? "action_explore" : "action_open";
      aid.title = Main.GetInstance().miscMessagesMgr.GetWithLoc(aid.id);
      aid.citizensConsumed = NumCitizensConsumed();
      aid.icon = icon;
      // Checked again at press time. When both limits fail, the age message wins because it is
      // tested first.
      aid.action = delegate {
        if (CanCollect()) {
          StartCollect();
        }
        else if(ec.GetAge() < Config().ageRequirement) {
          GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_requires_age"), Age.GetAgeName(Config().ageRequirement)));
        }
        else if (Main.GetInstance().citizenManager.GetNumCitizensAvailable() < NumCitizensConsumed()) {
          Analytics.GetEvent<DialogEvent>().View("worker_finish_popup", ec.name, ec.GetLevel());
          WinMgr.GetInstance().ShowWorkerFinishPopup(Main.GetInstance().citizenManager.GetNumCitizensAvailable(), NumCitizensConsumed());
        }
      };
      actionIconDataList.Add(aid);
    }

    if (m_stateMachine.nextState == STATE_COOLDOWN) {
      aid.id = @ec.GetTagComponent().HasTag(TagEnum.ruins) ? "action_explore" : "action_open";
      aid.title = Main.GetInstance().miscMessagesMgr.GetWithLoc(aid.id);
      aid.icon = icon;
      aid.action = delegate {
        GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_cant_do_that"));
      };
      actionIconDataList.Add(aid);
    }

    // The finish button is hidden once 10 or less remains, but cancel is still offered below.
    if (m_stateMachine.nextState == STATE_COLLECTING && GetJobTimeLeft() > 10) {
      aid.id = "action_finish";
      aid.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_finish");
      aid.cost = ec.GetJobBuyThroughCost();
      aid.costType = TagEnum.GEMS;
      aid.icon = "finish";
      aid.action = delegate {
        if (ec.CanBuyThrough()) {
          ec.DoBuyThrough();
          Main.GetInstance().GameInput.DoUnselect(false);
        }
        else {
          WinMgr.GetInstance().NotEnoughCrowns();
        }
      };
      actionIconDataList.Add(aid);
    }
    
    if (m_stateMachine.nextState == STATE_COLLECTING) {
      var aid2 = new ActionIconData();
      aid2.id = "action_cancel";
      aid2.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cancel");
      aid2.icon = "cancel";
      aid2.action = delegate {
        string title;
        string body;
        if (@ec.GetTagComponent().HasTag(TagEnum.ruins)) {
          title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
          body = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_explore_cancel_body");
        }
        else {
          title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_cancel");
          body = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_open_cancel_ship");
        }
        // CancelExplore returns early unless collecting is still pending, so a confirmation after
        // the job has finished does nothing.
        WinMgr.GetInstance().ShowYesNoPopup(title, body, true, (float)ec.GetJobTimeLeft() - 1f, CancelExplore);
      };
      actionIconDataList.Add(aid2);
    }
    
    if (m_stateMachine.nextState == STATE_DECORATION) {
      var aid3 = new ActionIconData();
      aid3.id = "action_sell";
      aid3.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sell");
      aid3.icon = "collectfood";
      aid3.action = delegate {
        string title = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ruins_sell"), ec.GetDisplayName());
        string body = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ruins_sell_body"), NumericFormatter.ToDelimitedString(Config().sellPrice), UIMarkup.GetResourceTextIcon(Config().sellResource));
        // SellRuins runs only if the player confirms.
        WinMgr.GetInstance().ShowYesNoPopup(title, body, SellRuins);
      };
      actionIconDataList.Add(aid3);
    }
  }
  
  /// <summary>
  /// Timers only advance at the peaceful home, but they compare against m_startTime. Time spent
  /// away still counts: with a collect time of 30 and 45 elapsed while away, the first tick back
  /// finishes the job.
  /// </summary>
  public void FixedUpdate() {
    if (Main.GetInstance().IsAtPeacefulHome()) {
      m_stateMachine.Tick();
    }
  }
  
  

  public void Update() {
    if (Main.GetInstance().IsAtPeacefulHome() && m_stateMachine != null) {
      if (m_stateMachine.currentState == STATE_COLLECTING) {
        UpdateProgressBar();
      }
      else if (m_selected && m_stateMachine.currentState == STATE_COOLDOWN) {
        UpdateProgressBar();
      }
    }
  }

  public bool CanCollect() {
    return Main.GetInstance().citizenManager.GetNumCitizensAvailable() >= NumCitizensConsumed() && ec.GetAge() >= Config().ageRequirement;
  }
  
  /// <summary>
  /// Citizens are claimed and the start time stamped before collecting is requested; its ON_ENTER
  /// handler then shows the bar, and UpdateEntity saves the change.
  /// </summary>
  public void StartCollect() {
    Main.GetInstance().citizenManager.StartCitizenJob(ec);
    m_startTime = Main.getTime();
    m_stateMachine.nextState = STATE_COLLECTING;
    Main.GetInstance().UpdateEntity(ec);
  }
  
  public void FinishCollect() {
    // Read before m_numExplorations is incremented below, so both values belong to the step being
    // finished.
    TagEnum type = GetRewardType();
    int amount = GetRewardAmount();
    // Gold and food vary by plus or minus SHIPMENT_RANDOMNESS percent, truncated by integer
    // division: amount 100 with randomness 20 gives bounds 80 and 120.
    if (type == TagEnum.FOOD || type == TagEnum.GOLD)
      amount = Util.RandomRange((int)((amount * (100 - GlobalVars.SHIPMENT_RANDOMNESS)) / 100), (int)((amount * (100 + GlobalVars.SHIPMENT_RANDOMNESS)) / 100));
    
    if (type == TagEnum.COLLECTIBLE) {
      for (int i = 0; i < amount; i++) {
        Collectible.GiveRandomCollectible(true, ec);
      }
    }
    else if (type == TagEnum.collectible_type1
      || type == TagEnum.collectible_type2
      || type == TagEnum.collectible_type3
      || type == TagEnum.collectible_type4
      || type == TagEnum.collectible_type5
      || type == TagEnum.collectible_type6) {
      // A specific collectible type is granted in one call with the full count, unlike
      // COLLECTIBLE, which grants random ones one at a time.
      Collectible.GiveCollectible(type, ec, true, true, amount);
    }
    else {
      if (type == TagEnum.GOLD) {
        Util.fireGoldParticles(ec, amount);
      } else if (type == TagEnum.FOOD) {
        Util.fireFruitParticles(ec, amount);
      } else if (type == TagEnum.GEMS) {
        ParticleEffectsMgr.instance.Play(TagEnum.crown_burst, ec);
        Util.PlayParticleResourceAudio(TagEnum.crown_burst);
      }
     
      string text = NumericFormatter.ToDelimitedString(amount) + UIMarkup.GetResourceTextIcon(type);
      ec.AddBubbleText(text);
      // Balance and cap are read before SimAdd so the earn event records pre-reward values.
      int balance_before = ec.pm.GetTotalStat(type);
      int maxbal = ec.pm.GetTotalMaxStat(type);
      Analytics.Platform.EarnEvent("gather", "expansion_item", "", type, amount, amount, 0, 0, Tag.GetStringFromTag(ec.entityId), 0, 0, 1, balance_before, maxbal);
      if (type == TagEnum.FOOD || type == TagEnum.GOLD)
      {
        var wm = ec.pm;
        int newRes = wm.GetTotalStat(type) + amount;
        int maxRes = wm.GetTotalMaxStat(type);
        // Warns when the total would reach or pass the cap, e.g. 900 of 1000 plus 150 gives 1050;
        // the full amount is still added afterwards.
        if (newRes >= maxRes) Util.ResourceCapacityErrorMessage(type);
      }
      ec.pm.SimAdd(type, amount);
    }
    
    // give bonus collectible
    if (Config().bonusCollectible != TagEnum.NULL) {
      for (int i = 0; i < Config().bonusAmount; i++) {
        Collectible.GiveCollectible(Config().bonusCollectible, ec, false, true, 1);
      }
    }
    
    Main.GetInstance().citizenManager.StopCitizenJob(ec);
    if (type == TagEnum.GOLD && !ec.HasTag(TagEnum.shipment))  QuestMgr.AddLifetimeStat(TagEnum.explore_gold, amount);
    AudioMgr.Play(TagEnum.item_explored);
    // Requires InitOnceOnCreateNew to have set m_overlay.
    m_overlay.SetProgressBarActive(false);
    m_numExplorations++;
    if (ec.GetTagComponent().HasTag(TagEnum.ruins))
      QuestMgr.AddLifetimeStat(TagEnum.explore_ruins, 1);
    
    // With maxExplorations 3, the first two finishes return to idle; the third makes the count 3
    // and ends the item.
    if (m_numExplorations < GetExplorations()) {
      m_stateMachine.nextState = STATE_IDLE;
    }
    else {
      // Clear credit is given only to items with more than one exploration.
      if (GetExplorations() > 1) {
        RailsMgr.Instance.OnFinishClear(1);
        QuestMgr.AddLifetimeStat(TagEnum.clear_ruins, 1);
      }
      if (Config().cleanUp) {
        m_stateMachine.nextState = STATE_CLEANING_UP;
      }
      else {
        m_stateMachine.nextState = STATE_DECORATION;
      }
    }
    Main.GetInstance().UpdateEntity(ec);
    Main.GetInstance().SavePlayerState();
  }

  /// <summary>
  /// Both fields are written directly rather than requesting a transition, and the assigned
  /// citizens are released.
  /// </summary>
  public void CancelExplore() {
    if (m_stateMachine.nextState != STATE_COLLECTING) return; 
    m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
    m_startTime = Main.getTime();
    Main.GetInstance().citizenManager.StopCitizenJob(ec);
    m_overlay.SetProgressBarActive(false);
    Main.GetInstance().UpdateEntity(ec);
  }
  
  public void SellRuins() {
    AudioMgr.Play(TagEnum.goody_sold);
    TagEnum type = Config().sellResource;
    // Balance and cap are read before SimAdd, as in FinishCollect.
    int balance_before = ec.pm.GetTotalStat(type);
    int maxbal = ec.pm.GetTotalMaxStat(type);
    Analytics.Platform.EarnEvent("sell", "expansion_item", "", type, Config().sellPrice, Config().sellPrice, 0, 0, Tag.GetStringFromTag(ec.entityId), 0, 0, 1, balance_before, maxbal);
    ec.pm.SimAdd(type, Config().sellPrice);
    ec.AddBubbleText(NumericFormatter.ToDelimitedString(Config().sellPrice) + UIMarkup.GetResourceTextIcon(type));
    // During replay the stored object is neither deleted nor saved, but the fade and removal from
    // the simulation still happen.
    if (!Main.GetInstance().IsInReplay()) {
      Main.GetInstance().DeleteGameObject(ec);
      Main.GetInstance().SavePlayerState();
    }
    // Removal from the simulation waits until the fade-out completes.
    ec.display.FadeOut(delegate {
      Main.GetInstance().RemoveFromSimulation(ec);
    });
    ParticleEffectsMgr.instance.PlayResourceStolen(type, Config().sellPrice, ec);
    Main.GetInstance().GameInput.DoUnselect(false);
  }
  
  public void OnAddedToSimulation() {
    ec.display.changeState("default");
  }
  
  public void OnMoveStart() {
    List<EntityController> citizens = Main.GetInstance().citizenManager.GetCitizensOnJob(ec);
    if (citizens.Count > 0) {
      foreach (var citizen in citizens) {
        citizen.WaitWhileJobTargetMoving();
      }
    }
  }
  
  public void OnMoveComplete(bool saveEntity) {
    // The position is persisted only for moveable items when the caller asks for it.
    if (Tag.HasTag(ec, TagEnum.moveable) && saveEntity) {
      Main.GetInstance().UpdateEntity(ec);
    }
    
    List<EntityController> citizens = Main.GetInstance().citizenManager.GetCitizensOnJob(ec);
    if (citizens.Count > 0) {
      foreach (var citizen in citizens) {
        citizen.RushToMovedJobTarget();
      }
    }
  }
  
  public void Reset() {
    m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
    m_numExplorations = 0;
    // Reseeds the stats with the first step's reward, so rampingRewards must not be empty.
    m_stats.Set(GetRewardType(), GetRewardAmount());
    m_health = Config().maxHealth;
    m_dead = false;
  }

  /// <summary>
  /// Goes negative once the job is overdue: a time of 30, started at 100, gives 20 at 110 and -5 at
  /// 135.
  /// </summary>
  public double GetJobTimeLeft() {
    return GetCollectTime() - (Main.getTime() - m_startTime);
  }
  
  void UpdateProgressBar() {
    double dur = Main.getTime() - m_startTime;
    // With a cap of 60 and 15 elapsed, the text shows 45 and the slider shows 0.25; Math.Min keeps
    // the slider at most 1.
    double cap = (m_stateMachine.nextState == STATE_COLLECTING) ? GetCollectTime() : GetCooldownTime();
    // A zero cap comes from a step with no ramping entry; returning early avoids dividing by zero.
    if (cap <= 0) {
      return;
    }
    m_overlay.UpdateProgressBarText(UIMarkup.GetTimeString(Math.Round(cap - dur)));
    m_overlay.UpdateProgressBarSlider((float)(Math.Min(dur, cap) / cap));
  }
  
  
  public float GetCooldownTime() {
    return 60.0f;
  }
  
  public double GetCooldownTimeLeft() {
    return GetCooldownTime() - (Main.getTime() - m_startTime);
  }
  
  public float GetCollectTime() {
    if (m_numExplorations < Config().rampingRewards.Count)
      return Config().rampingRewards[m_numExplorations].time;
    // Past the end of the list the time is 0, so a collecting tick finishes at once.
    return 0f;
  }
  
  public int GetExplorations() {
    return Config().maxExplorations;
  }
  
  public TagEnum GetRewardType() {
    // Indexes rampingRewards without a bounds check, so m_numExplorations must be below the list's
    // count; KilledInCombat tests this before calling.
    return Config().rampingRewards[m_numExplorations].type;
  }
  
  public int GetRewardAmount() {
    return Config().rampingRewards[m_numExplorations].amount; 
  }
    
  public int GetHealth() {
    return m_health;
  }
  
  public int GetMaxHealth() {
    return Config().maxHealth;
  }
  
  public void UpdateHealth(float delta) {
    // The cast truncates toward zero (-2.7 becomes -2), while the bubble shows the untruncated
    // delta.
    m_health += (int)delta;
    DebugTextDisplay.FireBubbleText(NumericFormatter.ToDelimitedString(delta), ec);
    if (m_health <= 0 && !m_dead) {
      KilledInCombat();
      m_dead = true;
    }
  }
  
  public bool IsDead() {
    return m_dead;  
  }
  
  /// <summary>
  /// Requests cleaning up, whose ON_ENTER handler removes the item. Only a COLLECTIBLE reward
  /// yields loot: one random collectible per unit of amount, each credited to the attacker with its
  /// own bubble.
  /// </summary>
  private void KilledInCombat() {
    Main.GetInstance().battleMgr.RecordDeath(ec);
    m_stateMachine.nextState = STATE_CLEANING_UP;
    ec.display.changeState("destroyed");
    if (!Main.GetInstance().IsInReplay()) {
      Main.GetInstance().UpdateEntity(ec);
    }
    TagEnum type = m_numExplorations < Config().rampingRewards.Count ? GetRewardType() : TagEnum.NULL;
    if (type == TagEnum.COLLECTIBLE) {
      int amount = GetRewardAmount();
      TagEnum looted = TagEnum.NULL;
      for (int i = 0; i < amount; i++) {
        looted = Collectible.GetRandomCollectibleForBattle();
        Main.GetInstance().battleMgr.GetAttackerModel().OnResourceLooted(looted, 1);
        Main.GetInstance().battleMgr.OnCollectibleLooted(looted);
        string text = UIMarkup.GetResourceTextIcon(looted);
        ec.AddBubbleText(text);
      }
    }
  }
  
  /// <summary>
  /// Sets m_overlay and registers each state's handlers; this must run before the machine ticks.
  /// </summary>
  public void InitOnceOnCreateNew() {
    m_overlay = ec.GetOverlayComponent();
    m_stateMachine.register(STATE_IDLE, StateMachine.ON_ENTER, delegate() {
      ec.display.changeState("default");
    });
    m_stateMachine.register(STATE_COLLECTING, StateMachine.ON_ENTER, delegate() {
      m_overlay.SetProgressBarActive(true);
      m_overlay.SetProgressBarWorkers(ec);
      if (GetRewardType() == TagEnum.FOOD) { m_overlay.SetProgressBarIcon("gather", "isSpriteSmall");
      } else if (GetRewardType() == TagEnum.GOLD) { m_overlay.SetProgressBarIcon("collectcoin", "isSpriteSmall");
      } else if (GetRewardType() == TagEnum.GEMS) { m_overlay.SetProgressBarIcon("gathercrowns", "isSpriteSmall");
      } else if (GetRewardType() == TagEnum.COLLECTIBLE) { m_overlay.SetProgressBarIcon("gathercollectible", "isSpriteSmall");
      }
    });
    m_stateMachine.register(STATE_COLLECTING, StateMachine.ON_TICK, delegate() {
      // Elapsed time is measured from m_startTime, so a step whose collect time is 0 finishes on
      // the first tick.
      if (Main.getTime() - m_startTime >= GetCollectTime()) {
        FinishCollect();
      }
    });
    m_stateMachine.register(STATE_COOLDOWN, StateMachine.ON_ENTER, delegate() {
      ec.display.changeState("cooldown");
    });
    m_stateMachine.register(STATE_COOLDOWN, StateMachine.ON_TICK, delegate() {
      if (Main.getTime() - m_startTime >= GetCooldownTime()) {
        m_overlay.SetProgressBarActive(false);
        m_stateMachine.nextState = STATE_IDLE;
      }
    });
    m_stateMachine.register(STATE_CLEANING_UP, StateMachine.ON_ENTER, delegate() {
      // The stored object is deleted only outside replay, but the item always leaves the
      // simulation.
      if (!Main.GetInstance().IsInReplay()) Main.GetInstance().DeleteGameObject(ec);
      Main.GetInstance().RemoveFromSimulation(ec);
    });
    m_stateMachine.register(STATE_DECORATION, StateMachine.ON_ENTER, delegate() {
      ec.display.changeState("cooldown");  
    });
  }
  
  public void FillInfoBarDataList(List<InfoBarData> infoBarDataList) {
    
    // The progress row appears only for multi-step items, e.g. "1 / 3" after the first finish.
    if (GetExplorations() > 1) {  
      if (m_numExplorations < GetExplorations()) {  
        InfoBarData infoBarData = new InfoBarData();
        infoBarData.current = m_numExplorations;
        infoBarData.max = GetExplorations();
        infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_explorations");
        infoBarData.title = m_numExplorations + " / " + GetExplorations();
        infoBarData.spriteId = "icon_action_" + GetRewardType().ToString();
        infoBarDataList.Add(infoBarData);
      } else {
        InfoBarData infoBarData = new InfoBarData();
        infoBarData.current = m_numExplorations;
        infoBarData.max = GetExplorations();
        infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_exploration_finished") + "!";
        infoBarData.title = m_numExplorations + " / " + GetExplorations();
        infoBarDataList.Add(infoBarData);
      }
    }
    
    // Reward and time rows are shown while steps remain; after that, the sell row is shown only if
    // the price is positive.
    if (m_numExplorations < GetExplorations()) { 
      TagEnum rewardType = GetRewardType();
      int rewardAmount = GetRewardAmount();
      float collectTime = GetCollectTime();
      
      string titleReward = Main.GetInstance().miscMessagesMgr.GetWithLoc("goody_hut_reward_label");
      string textReward = rewardAmount.ToString();
      if (rewardType == TagEnum.COLLECTIBLE) {
        textReward = textReward + " " + Main.GetInstance().miscMessagesMgr.GetWithLoc("hud_inventory_title_label");
      } else {
        textReward = textReward + UIMarkup.GetResourceTextIcon(rewardType);
      }
      
      var infoBarData = new InfoBarData();
      infoBarData.subtitle = titleReward;
      infoBarData.title = textReward;
      
      Debug.LogWarning(rewardType);
      
      if (rewardType == TagEnum.GOLD)       infoBarData.spriteId = "icon_action_reward_coin";
      else if (rewardType == TagEnum.FOOD)  infoBarData.spriteId = "icon_action_reward_food";
      else if (rewardType == TagEnum.GEMS)  infoBarData.spriteId = "icon_action_reward_gems";
      else if (rewardType == TagEnum.COLLECTIBLE) infoBarData.spriteId = "icon_action_chest";
      
      infoBarDataList.Add(infoBarData);
      
      string titleCollectionTime = Main.GetInstance().miscMessagesMgr.GetWithLoc("goody_hut_time_label");
      var infoBarDataTime = new InfoBarData();
      infoBarDataTime.subtitle = titleCollectionTime;
      infoBarDataTime.title = UIMarkup.GetTimeString(collectTime);
      infoBarDataTime.spriteId = "icon_action_time_bonus";
      
      infoBarDataList.Add(infoBarDataTime);
      
    } else if (Config().sellPrice > 0) {    
      string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("goody_hut_sell_label");
      
      var infoBarData = new InfoBarData();
      infoBarData.subtitle = title;
      infoBarData.title = NumericFormatter.ToDelimitedString(Config().sellPrice);
      infoBarData.spriteId = "icon_action_" + Config().sellResource;
      
      infoBarDataList.Add(infoBarData);
    }
  }
  
  public bool CanBeSelected() {
    return true;
  }
  
  public void Select() {
    // Only cooldown shows a bar on selection; the collecting bar is driven by state handlers
    // instead.
    switch(m_stateMachine.currentState) {
      case STATE_COOLDOWN:
        m_overlay.SetProgressBarActive(true, TagEnum.progress_bar_cooldown);
        break;
    }
    m_selected = true;
  }
  
  public void Unselect() {
    switch(m_stateMachine.currentState) {
      case STATE_COOLDOWN:
        m_overlay.SetProgressBarActive(false);
        break;
    }
    m_selected = false;
  }
  
  public System.Object GetSaveObject() {
    Dictionary<string, System.Object> dict = new Dictionary<string, System.Object>();
    // The pending state is stored rather than the current one, so a requested change survives a
    // reload.
    dict["nextState"] = m_stateMachine.nextState;
    // The invariant culture keeps the decimal separator independent of the device locale.
    dict["m_startTime"] = m_startTime.ToString(CultureInfo.InvariantCulture);
    dict["m_numExplorations"] = m_numExplorations.ToString();
    return dict;
  }
  
  public void LoadObject(System.Object obj) {
    Dictionary<string, System.Object> dict = obj as Dictionary<string, System.Object>;
    // All three keys must be present, because the dictionary indexer throws on a missing key;
    // every value is read back as a string.
    m_stateMachine.nextState = (string) dict["nextState"];
    m_startTime = Util.ParseSavedDouble((string) dict["m_startTime"]);
    m_numExplorations = Int32.Parse((string) dict["m_numExplorations"]);
    
    if (m_stateMachine.nextState == "empty")
      m_stateMachine.nextState = STATE_IDLE;
    // Runs after the "empty" mapping, so the re-entered state is always one that has registered
    // handlers.
    m_stateMachine.ReenterCurrentState();
    
  }
  
  public void OnNewWorldWakeup() {
    if (!Main.GetInstance().IsAtPeacefulHome())
      return;
    // After a load, a collection still pending resumes its citizen job, but only at the peaceful
    // home.
    if (m_stateMachine.nextState == STATE_COLLECTING) {
      Main.GetInstance().citizenManager.ContinueCitizenJob(ec);
    }
  }
}
