/*
 * Drives a building's timed spawning of defender units during battle, using a three-state machine
 * built in InitOnceOnCreateNew and advanced once per FixedUpdate. While searching, it asks the
 * area-of-effect manager for receivers in range and switches to spawning when one is a living
 * non-defender. Spawning waits out a cooldown, shown as an overlay progress bar, then creates
 * defenders until the wave is complete, limited by a cap on living defenders. Continuous factories
 * then search again; others go inactive, as does any dead or upgrading building. Cooldowns shrink
 * by a percentage boost summed from nearby boost entities.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Holoville.HOTween;

using Jalsatix.Net;

/// <summary>
/// InitOnceOnCreateNew must run before Reset or FixedUpdate, since both use the state machine it
/// creates. InitRangeRadiusGraphic must run before OnAddedToSimulation, Select or Unselect, which
/// rescale or toggle that graphic.
/// </summary>
public class DefenderFactoryHelper {

  public const bool MAKE_DEFENDERS = true;

  private EntityController ec;

  /// <summary>
  /// Null until InitOnceOnCreateNew registers the callbacks for the three states below.
  /// </summary>
  private StateMachine m_stateMachine;
  public bool init;

  /// <summary>
  /// State keys for the machine; IsInactive compares them by string value against both the current
  /// and the pending state.
  /// </summary>
  private static string STATE_SEARCH_FOR_ENEMY = "search_for_enemy";
  private static string STATE_SPAWN_DEFENDER = "spawn_defender";
  private static string STATE_INACTIVE = "inactive";

  private GameObject m_rangeRadiusGraphic;

  /// <summary>
  /// Progress bar icon, resolved on the first spawn tick and then kept; Reset does not clear it.
  /// </summary>
  private string m_spriteName = string.Empty;

  /// <summary>
  /// Seconds added each fixed step while not in lockdown. Entering the spawn state zeroes it, so it
  /// measures time since an enemy was found.
  /// </summary>
  private double m_spawnCooldownTimeElapsed = 0.0;

  /// <summary>
  /// Defenders spawned in the current wave; SpawnTick ends the wave once this reaches
  /// DefenderWaveSize.
  /// </summary>
  private int m_defendersCreated = 0;

  /// <summary>
  /// Waves finished by a continuous factory. While zero, SpawnTick uses the initial delay rather
  /// than the spawn interval.
  /// </summary>
  private int m_wavesCreated = 0;

  /// <summary>
  /// Defenders spawned by this helper, minus those reported through OnDefenderDeath or cleared by
  /// Reset. It feeds the living cap and the total damage.
  /// </summary>
  private List<EntityController> m_myDefenders;

  private List<EntityController> m_tempList;

  /// <summary>
  /// Guard that keeps _LookForEnemy from being entered again while a scan is running.
  /// </summary>
  private bool m_lookingForEnemy;

  private StatsHelper2 m_stats;

  private bool m_lockdown;

  /// <summary>
  /// Lockdown length in seconds, compared with m_lockdownTimeElapsed in FixedUpdate.
  /// </summary>
  private double m_durationLockdown;

  private double m_lockdownTimeElapsed;

  /// <summary>
  /// Set by Reset so the next FixedUpdate recomputes m_boostAmount once.
  /// </summary>
  private bool m_initBoost = false;

  /// <summary>
  /// Summed percentage taken off both cooldowns; for example, 25 turns a 40 s interval into 30 s.
  /// </summary>
  private int m_boostAmount = 0;

  /// <summary>
  /// False until the first entry into the spawn state after Reset, so that first entry plays no
  /// ping or sound.
  /// </summary>
  private bool m_overlayInitialized = false;


  public DefenderFactoryHelper(EntityController ec) {
    this.ec = ec;
    m_stats = ec.GetStats();
    m_myDefenders = new List<EntityController>();
    m_tempList = new List<EntityController>();
  }

  /// <summary>
  /// Needs the state machine from InitOnceOnCreateNew. Defenders already spawned are dropped from
  /// the list, not killed, so they no longer count toward the living cap.
  /// </summary>
  public void Reset() {
    m_stats.Reset();
    m_spawnCooldownTimeElapsed = 0;
    m_defendersCreated = 0;
    m_lookingForEnemy = false;
    m_myDefenders.Clear();
    m_lockdown = false;
    m_overlayInitialized = false;

    m_stateMachine.nextState = STATE_SEARCH_FOR_ENEMY;
    m_stateMachine.currentState = STATE_SEARCH_FOR_ENEMY;

    m_wavesCreated = 0;

    m_initBoost = true;
    m_boostAmount = 0;

    Overlay o = ec.GetOverlayComponent();
    if(o != null) {
      o.SetProgressBarActive(false, TagEnum.progress_bar_defender);
    }
  }

  public void OnRemovedFromSimulation() {
  }

  public bool IsUpgradable() {
    return true;
  }

  public bool IsLockdown() {
    return m_lockdown;
  }
  
  /// <summary>
  /// Turning lockdown on restarts its timer with the given duration. Turning it off keeps the old
  /// duration and elapsed time, which the next call with true overwrites.
  /// </summary>
  public void SetLockdown(bool onoff, double duration) {
    if (onoff) {
      m_durationLockdown = duration;  
      m_lockdownTimeElapsed = 0;      
    }
    m_lockdown = onoff;
  }

  /// <summary>
  /// Counts a pending switch to inactive as well, so FixedUpdate does not request the same
  /// transition twice.
  /// </summary>
  private bool IsInactive() {
    return m_stateMachine.currentState == STATE_INACTIVE || m_stateMachine.nextState == STATE_INACTIVE;
  }

  /// <summary>
  /// Returns at the peaceful home and for a wave size below 1, so no timer advances there. Lockdown
  /// freezes the spawn cooldown: a 5 s lockdown during a 30 s interval delays the spawn by 5 s.
  /// </summary>
  public void FixedUpdate() {
    if (Main.GetInstance().IsAtPeacefulHome()) {
      return;
    }
    if (DefenderWaveSize() < 1) {
      return;
    }

    if (m_initBoost) {
      m_initBoost = false;
      CalculateBoostAmount();
    }

    bool dead = ec.IsDead();    
    if (dead || ec.IsUpgrading()) {
      if (!IsInactive()) {
        m_stateMachine.nextState = STATE_INACTIVE;
      }
    }

    if (m_lockdown) {
      // Lockdown ends once elapsed time reaches the duration; a zero duration ends it on the next
      // fixed step.
      m_lockdownTimeElapsed += Time.fixedDeltaTime;
      if (m_lockdownTimeElapsed >= m_durationLockdown) {
        m_lockdown = false;
      }
    } else {
      m_spawnCooldownTimeElapsed += Time.fixedDeltaTime;
    }
    
    m_stateMachine.Tick();
  }

  private void LookForEnemy() {
    if (m_lookingForEnemy) {
      return;
    }
    _LookForEnemy();
  }

  /// <summary>
  /// Stops at the first receiver that is not a defender and is not dead, then requests the spawn
  /// state. If no receiver qualifies, the state stays the same and the search repeats on the next
  /// tick.
  /// </summary>
  private void _LookForEnemy() {
    bool foundEnemy = false;  
    m_lookingForEnemy = true;
    // The receivers depend on the registration in OnAddedToSimulation: player troops within
    // GetRange.
    m_tempList = Main.GetInstance().aoeManager.GetReceiversInRange(ec);
    foreach (EntityController potentialEnemy in m_tempList) {
      if (potentialEnemy != ec.gameObject &&
          !potentialEnemy.GetTagComponent().HasTag(TagEnum.defender) &&
          !Util.IsDead(potentialEnemy)) {
        foundEnemy = true;
        break;
      }
    }
    if (foundEnemy) {
      m_stateMachine.nextState = STATE_SPAWN_DEFENDER;
    }
    m_lookingForEnemy = false;
  }
  
  /// <summary>
  /// Registers this building as an area-of-effect source aimed at player troops, with radius
  /// GetRange; _LookForEnemy later queries that source.
  /// </summary>
  public void OnAddedToSimulation() {
    Main.GetInstance().aoeManager.RegisterAoeSource(ec,
         AoeManager.PossibleTargets.PlayerTroop, 0.0f, GetRange());
    // Scale is range divided by 3.5, so a range of 7 gives a scale of 2. Select animates to the
    // same value.
    m_rangeRadiusGraphic.transform.localScale = new Vector3(GetRange() / 3.5f, GetRange() / 3.5f, 1f);
    
    if (!Main.GetInstance().IsAtPeacefulHome() && ec.IsConstructed()) {
      // Sprite hint for the defender type, shown only in battle and only for constructed
      // buildings.
      GameObjectFactory.HintOnUseSprite(Config().defenderType, ec.pm, GetDefenderLevel());
    }
  }

  /// <summary>
  /// The overlay read here is captured by the spawn-enter and inactive-enter callbacks, so they
  /// keep using this instance even if the component changes later.
  /// </summary>
  public void InitOnceOnCreateNew() {
    Overlay overlay = ec.GetOverlayComponent();
    
    if (overlay != null) {
      overlay.SetProgressBarActive(false, TagEnum.progress_bar_defender);
      if (overlay.progressBar != null) {
        UISlider progSlider = overlay.progressBar.GetComponent<UISlider>();
        if (progSlider != null) {
          progSlider.value = 0;
        }
      }
    }
    
    m_stateMachine = new StateMachine();
        
    m_stateMachine.register(
      STATE_SEARCH_FOR_ENEMY,
      StateMachine.ON_TICK, 
      delegate {
        bool dead = ec.IsDead();
        if (dead || ec.IsUpgrading()) {
          m_stateMachine.nextState = STATE_INACTIVE;
          return;
        }        
        
        // Lockdown pauses the search but keeps this state, so searching resumes once FixedUpdate
        // clears the flag.
        if (m_lockdown){
          return;
        }
         
        if (!m_lookingForEnemy){
          LookForEnemy();        
        }
      }
    );
     
    m_stateMachine.register(
      STATE_SPAWN_DEFENDER, StateMachine.ON_ENTER,
      delegate {
        // Each entry starts a new wave, so the cooldown counts from the moment an enemy was found.
        m_defendersCreated = 0;
        m_spawnCooldownTimeElapsed = 0;
        if (overlay != null) {
          overlay.SetProgressBarActive(true, TagEnum.progress_bar_defender);
        }
        if (m_overlayInitialized) {
          ParticleEffectsMgr.instance.Play(TagEnum.garrison_ping, ec);
          AudioMgr.Play(TagEnum.defender_troop_deployed);
        }
        m_overlayInitialized = true;
      }
    );
    
    m_stateMachine.register(
      STATE_SPAWN_DEFENDER, StateMachine.ON_TICK,
      delegate {
        SpawnTick();
      }
    );
    
    m_stateMachine.register(
      STATE_INACTIVE, StateMachine.ON_ENTER,
      delegate {
        // Hides the bar only if it is currently shown.
        if (overlay != null && overlay.progressBar != null && overlay.progressBar.activeSelf) {
          overlay.SetProgressBarActive(false, TagEnum.progress_bar_defender);
        }
      }
    );
  }

  public void InitRangeRadiusGraphic() {
    m_rangeRadiusGraphic = Util.AttachRangeRadiusToGameObject(ec);
    m_rangeRadiusGraphic.SetActive(false);
  }

  /// <summary>
  /// Builds a defender of the configured type and level. It is not positioned, not added to the
  /// simulation and not counted toward the wave or the living cap.
  /// </summary>
  public EntityController GetSpawnedDefender() {
    EntityController def = GameObjectFactory.CreateEntityByConfig(Config().defenderType, ec.pm);

    def.SetLevel(GetDefenderLevel());
    return def;
  }

  /// <summary>
  /// Each tick either moves the progress bar or, once the cooldown is met, spawns at most one
  /// defender, so a wave of N takes at least N ticks. If the living cap blocks spawning, the wave
  /// never completes and the state waits here until defenders die.
  /// </summary>
  private void SpawnTick() {
    bool dead = ec.IsDead();
    if (dead || ec.IsUpgrading()) {
      m_stateMachine.nextState = STATE_INACTIVE;
      return;
    }
    if (string.IsNullOrEmpty(m_spriteName)) {
      int level = GetDefenderLevel();
      // For soldier defenders the sprite is looked up one level above the stat level; level 2 asks
      // for the level 3 sprite.
      if (Config().defenderType == TagEnum.defender_soldier) {
        level += 1;
      }
      m_spriteName = Util.GetUnitSpriteName(Config().defenderType, level, Tag.GetStringFromTag(ec.GetNation()));
    }
    
    double cooldownAmount = 0.0;
    // Until a continuous wave completes, the cooldown is the initial delay; later waves use the
    // spawn interval.
    if (m_wavesCreated < 1 && GetInitialDelay() > 0.0) {
      cooldownAmount = GetInitialDelay();
    } else {
      cooldownAmount = GetSpawnInterval();
    }

    if (m_spawnCooldownTimeElapsed < cooldownAmount) {
      // Update cooldown UI
      double cooldownLeft = cooldownAmount - m_spawnCooldownTimeElapsed;
      if (m_overlayInitialized) {
        Overlay overlay = ec.GetOverlayComponent();
        if (overlay != null) {
          overlay.SetProgressBarIcon(m_spriteName, "isSpriteSpell");
          if (overlay.progressBar != null) {
            UISlider progSlider = overlay.progressBar.GetComponent<UISlider>();
            if (progSlider != null) {
              // The fill is elapsed time over the cooldown: 6 s into a 24 s cooldown gives 1 −
              // 18/24 = 0.25.
              progSlider.value = Mathf.Max(0.0f, (float)(1.0 - (cooldownLeft / cooldownAmount)));
            }
          }
        }
      }
    } else {
      if (CanCreateDefenders()) {
        SpawnDefender();
      }
    }

    // The wave ends only when elapsed time strictly exceeds the cooldown and the full wave has
    // been created.
    if (m_spawnCooldownTimeElapsed > cooldownAmount &&
        m_defendersCreated >= DefenderWaveSize()) {
      // Continuous factories hide the bar, go back to searching and count the wave, so later waves
      // use the spawn interval. Other factories stay inactive until Reset.
      if (Config().continous) {

        // Clears the guard so the next search tick can scan again.
        m_lookingForEnemy = false;

        Overlay overlay = ec.GetOverlayComponent();
        if (overlay != null) {
          overlay.SetProgressBarActive(false, TagEnum.progress_bar_defender);
        }
        m_stateMachine.nextState = STATE_SEARCH_FOR_ENEMY;

        m_wavesCreated += 1; ;
      } else {
        m_stateMachine.nextState = STATE_INACTIVE;
      }
    }
  }

  public DefenderFactoryHelperConfig Config() {
    return ec.c.defenderFactoryHelperConfig;
  }

  /// <summary>
  /// Spawning needs three things: no lockdown, room left in the current wave, and fewer living
  /// defenders than the cap.
  /// </summary>
  private bool CanCreateDefenders() {
      return (
        !m_lockdown && 
        m_defendersCreated < DefenderWaveSize() &&
        NumLivingDefenders() < MaxDefenders()
      );
  }

  /// <summary>
  /// Non-continuous factories cap at the wave size. Continuous ones take the max DEFENDERS stat
  /// plus a player tech bonus for soldier or cavalry towers, so 6 plus a bonus of 2 gives 8.
  /// </summary>
  public int MaxDefenders() {
    if (!Config().continous) {
      return DefenderWaveSize();
    }
    int maxDefenders = ec.GetMaxStats().Get(TagEnum.DEFENDERS);
    if (ec.GetTagComponent().HasTag(TagEnum.defender_tower_soldier)) {
      maxDefenders += ec.pm.GetTotalStat(TagEnum.TECH_GARRISON_DEFENDER_BONUS);
    }
    if (ec.GetTagComponent().HasTag(TagEnum.defender_tower_cavalry)) {
      maxDefenders += ec.pm.GetTotalStat(TagEnum.TECH_STABLE_DEFENDER_BONUS);
    }
    return maxDefenders;
  }

  /// <summary>
  /// Wave size is the NUM_DEFENDERS stat. A town hall also adds the player's flat bonus plus the
  /// per-age bonus times the age, so 0 + 2 + 1 × 3 = 5 at age 3.
  /// </summary>
  int DefenderWaveSize() {
    int count = ec.GetStats().Get(TagEnum.NUM_DEFENDERS);
    if (ec.GetTagComponent().HasTag(TagEnum.town_hall)) {
      count += ec.pm.GetTotalStat(TagEnum.BONUS_DEFENDERS);
      count += ec.pm.GetTotalStat(TagEnum.BONUS_DEFENDERS_PER_AGE) * ec.pm.GetAge();
    }
    return count;
  }

  /// <summary>
  /// Town halls and wonders use the highest garrison defender level, taken from Util at home and
  /// from the battle manager in battle. Other buildings read the stat named by the defender type
  /// plus "_level".
  /// </summary>
  int GetDefenderLevel() {
    TagEnum levelTag = Tag.GetTagFromString(Config().defenderType + "_level");
    if (ec.GetTagComponent().HasTag(TagEnum.town_hall) || ec.GetTagComponent().HasTag(TagEnum.wonder)) {
      if (Main.GetInstance().IsAtPeacefulHome()) {
        return Util.GetHighestGarrisonDefenderLevel();
      } else {
        return Main.GetInstance().battleMgr.GetHighestGarrisonDefenderLevel();
      }
    }
    return ec.GetStats().Get(levelTag);
  }

  /// <summary>
  /// Scales the configured delay by (100 − boost)% and floors it at 4 s. For example, 20 s with a
  /// boost of 25 gives 15 s, but 5 s with the same boost gives 3.75 s, which rounds up to 4 s.
  /// </summary>
  double GetInitialDelay() {
    double initialDelay = Config().initialDelay;
    float percentFaster = 100.0f - m_boostAmount;
    initialDelay = initialDelay * (percentFaster / 100.0f);

    return Mathf.Max(4.0f, (float)initialDelay);
  }

  /// <summary>
  /// Subtracts the SPAWN_INTERVAL_REDUCTION stat before applying the boost, then floors at 10 s;
  /// (40 − 10) × 0.8 = 24 s with a boost of 20.
  /// </summary>
  double GetSpawnInterval() {
    double spawnInterval = Config().spawnInterval - (float)ec.GetStats().Get(TagEnum.SPAWN_INTERVAL_REDUCTION);
    float percentFaster = 100.0f - m_boostAmount;
    spawnInterval = spawnInterval * (percentFaster / 100.0f);
    return Mathf.Max(10.0f, (float)spawnInterval);
  }

  void SpawnDefender() {
    EntityController def = GameObjectFactory.CreateEntityByConfig(Config().defenderType, ec.pm);

    // Position each defender
    Bounds spawnBounds = ec.isobody.GetBounds();
    spawnBounds.Expand(-0.5f); // well inside bounds, w/o this the optimal offset is 1.0 not 0.5
    // Places the defender on a random point along the edge of the shrunken building bounds.
    def.ForcePosition(Util.GetRandomOnBoundsEdgeForBattle(spawnBounds, false));

    def.SetLevel(GetDefenderLevel());
    def.SetAttackMode(true);
    def.SetCreatingFactory(ec);

    // The defender joins the simulation before it is counted toward the wave and the living cap.
    Main.GetInstance().AddToSimulation(def);

    m_defendersCreated += 1;
    m_myDefenders.Add(def);

    Main.GetInstance().battleMgr.RecordDefenderCreation();
  }

  /// <summary>
  /// NumLivingDefenders also skips dead entries still in the list, while GetTotalDamageDealt counts
  /// only defenders still listed.
  /// </summary>
  public void OnDefenderDeath(EntityController defender) {
    if (m_myDefenders.Contains(defender)) {
      m_myDefenders.Remove(defender);
    }
  }

  private int NumLivingDefenders() {
    int num = 0;
    foreach (EntityController def in m_myDefenders) {
      // A defender counts as living only while it is alive and still carries the defender tag.
      if (!def.IsDead() && def.GetTagComponent().HasTag(TagEnum.defender)) {
        num += 1;
      }
    }
    return num;
  }

  /// <summary>
  /// Defenders removed through OnDefenderDeath or Reset no longer add to the total.
  /// </summary>
  public float GetTotalDamageDealt() {
    float total = 0f;
    foreach (EntityController def in m_myDefenders) {
      total += def.GetTroopHelper().GetTotalDamageDealt();
    }
    return total;
  }

  /// <summary>
  /// Shrinks the radius graphic to 0.1, then tweens it back to range / 3.5 over 0.25 s and shows
  /// it.
  /// </summary>
  public void Select() {
    m_rangeRadiusGraphic.transform.localScale = new Vector3(0.1f, 0.1f, 1.0f);
    HOTween.To(m_rangeRadiusGraphic.transform, 0.25f, new TweenParms().Prop(
      "localScale", new Vector3(GetRange() / 3.5f, GetRange() / 3.5f, 1f)));
    m_rangeRadiusGraphic.SetActive(true);
  }

  public void Unselect() {
    m_rangeRadiusGraphic.SetActive(false);
  }

  /// <summary>
  /// Town halls with neither defender bonus add no rows, and neither do unconstructed buildings.
  /// Town halls also get no creation-interval row.
  /// </summary>
  public void FillInfoBarDataList(List<InfoBarData> infoBarDataList) {
    if (ec.GetTagComponent().HasTag(TagEnum.town_hall)) {
      if (ec.pm.GetTotalStat(TagEnum.BONUS_DEFENDERS) < 1 && ec.pm.GetTotalStat(TagEnum.BONUS_DEFENDERS_PER_AGE) < 1) {
        return;
      }
    }    
    if (!ec.IsConstructed()) {
      return;
    }
    InfoBarData ibd;
    ibd = new InfoBarData();
    ibd.current = 1.0f;
    ibd.max = 1.0f;
    ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_defender_type");
    ibd.title = TroopConfig.GetDisplayName(Config().defenderType, ec.GetNation(), GetDefenderLevel());
    ibd.spriteId = "icon_action_defender_type";
    infoBarDataList.Add(ibd);

    ibd = new InfoBarData();
    ibd.current = 1.0f;
    ibd.max = 1.0f;
    ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_wave_size");
    ibd.title = NumericFormatter.ToDelimitedString(DefenderWaveSize());
    ibd.spriteId = "icon_action_wave_size";
    infoBarDataList.Add(ibd);

    ibd = new InfoBarData();
    ibd.current = 1.0f;
    ibd.max = 1.0f;
    ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_max_defenders");
    ibd.title = NumericFormatter.ToDelimitedString(MaxDefenders());
    ibd.spriteId = "icon_action_max_defenders";
    infoBarDataList.Add(ibd);


    // Recomputes the boost so the delay and interval shown include boosts in range right now.
    CalculateBoostAmount();

    if (GetInitialDelay() > 0.0) {
      ibd = new InfoBarData();
      ibd.current = 1.0f;
      ibd.max = 1.0f;
      ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_initial_delay");
      ibd.title = UIMarkup.GetTimeString(GetInitialDelay());
      ibd.spriteId = "icon_action_initial_delay";
      infoBarDataList.Add(ibd);
    }

    if (!ec.HasTag(TagEnum.town_hall)) {
      ibd = new InfoBarData();
      ibd.current = 1.0f;
      ibd.max = 1.0f;
      ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_creation_interval");
      ibd.title = UIMarkup.GetTimeString(GetSpawnInterval());
      ibd.spriteId = "icon_action_creation_interval";
      infoBarDataList.Add(ibd);
    }

  }

  /// <summary>
  /// Town halls without a flat defender bonus add no rows. For the type and interval rows,
  /// negativeChange is set when a next-level amount exists; the wave and cap rows show the raw
  /// next-level amount as their change.
  /// </summary>
  public void FillNextLevelDataList(List<InfoBarData> infoBarDataList) {
    if (ec.GetTagComponent().HasTag(TagEnum.town_hall)) {
      if (ec.pm.GetTotalStat(TagEnum.BONUS_DEFENDERS) < 1) {
        return;
      }
    }
    
    // The bar for the defender type runs from the current level to the stat's max level.
    int defLevel = GetDefenderLevel();
    TagEnum levelTag = Tag.GetTagFromString(Config().defenderType + "_level");
    int defenderTypeNextLvlAmount = ec.GetNextLevelAmount(levelTag);
    int defenderTypeMaxLvl = ec.GetMaxLevelAmount(levelTag);
    InfoBarData ibd;
    ibd = new InfoBarData();
    ibd.current = defLevel;
    ibd.max = defenderTypeMaxLvl;
    ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_defender_type");
    ibd.title = TroopConfig.GetDisplayName(Config().defenderType, ec.GetNation(), defLevel);
    if (defenderTypeNextLvlAmount > 0) {
      ibd.negativeChange = 1;
      ibd.changedAmount = TroopConfig.GetDisplayName(Config().defenderType, ec.GetNation(), defLevel + defenderTypeNextLvlAmount);
    }
    ibd.spriteId = "icon_action_defender_type";
    infoBarDataList.Add(ibd);

    int spawnAmount = DefenderWaveSize();
    int waveNextLvlAmount =  ec.GetNextLevelAmount(TagEnum.NUM_DEFENDERS);
    int waveMaxLvl = ec.GetMaxLevelAmount(TagEnum.NUM_DEFENDERS);
    ibd = new InfoBarData();
    ibd.current = spawnAmount;
    ibd.max = waveMaxLvl;
    ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_wave_size");
    ibd.title = DefenderWaveSize().ToString();
    if (waveNextLvlAmount > 0) {
      ibd.changedAmount = waveNextLvlAmount.ToString();
    }
    ibd.spriteId = "icon_action_wave_size";
    infoBarDataList.Add(ibd);   
     
    int garrisonMax = MaxDefenders();
    int garrisonMaxNextLvlAmount =  ec.GetNextLevelAmount(TagEnum.DEFENDERS);
    int garrisonMaxLvl = ec.GetMaxLevelAmount(TagEnum.DEFENDERS);
    ibd = new InfoBarData();
    ibd.current = garrisonMax;
    ibd.max = garrisonMaxLvl;
    ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_max_defenders");
    ibd.title = MaxDefenders().ToString();
    if (garrisonMaxNextLvlAmount > 0) {
      ibd.changedAmount = garrisonMaxNextLvlAmount.ToString();
    }
    ibd.spriteId = "icon_action_max_defenders";
    infoBarDataList.Add(ibd);


    ibd = new InfoBarData();
    ibd.current = 1.0f;
    ibd.max = 1.0f;
    ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_initial_delay");
    ibd.title = UIMarkup.GetTimeString(GetInitialDelay());
    ibd.spriteId = "icon_action_initial_delay";
    infoBarDataList.Add(ibd);

    if (!ec.HasTag(TagEnum.town_hall)) {
      CalculateBoostAmount();  

      double agent_intervalLevel = GetSpawnInterval();
      int agent_intervalNextLvlAmount = ec.GetNextLevelAmount(TagEnum.SPAWN_INTERVAL_REDUCTION);
      double agent_intervalMaxLvl = Config().spawnInterval + ec.GetMaxLevelAmount(TagEnum.SPAWN_INTERVAL_REDUCTION);
      ibd = new InfoBarData();
      ibd.current = (float)agent_intervalLevel;
      ibd.max = (float)agent_intervalMaxLvl;
      ibd.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_creation_interval");
      ibd.title = UIMarkup.GetTimeString(GetSpawnInterval());
      if (agent_intervalNextLvlAmount > 0) {
        ibd.negativeChange = 1;
        ibd.changedAmount = UIMarkup.GetTimeString(agent_intervalNextLvlAmount);
      }
      ibd.spriteId = "icon_action_creation_interval";
      infoBarDataList.Add(ibd);
    }
  }

  /// <summary>
  /// Adds the x extent of the attack bounds, rounded up, to the configured aggro range, so 6 +
  /// ceil(1.2) = 8.
  /// </summary>
  public int GetRange() {
    Bounds bounds = ec.GetAttackBounds();
    int rangeBonus = (int)Math.Ceiling(bounds.extents.x);
    return Config().aggroRange + rangeBonus;
  }

  /// <summary>
  /// Sums the defender-spawn-time boost of each boost entity that passes the range check against
  /// its own range. It runs only after Reset (on the next FixedUpdate) and when info rows are
  /// built, so boosts that change in between are not picked up.
  /// </summary>
  private void CalculateBoostAmount() {
    m_boostAmount = 0;
    IList<EntityController> boosts = Main.GetInstance().tagQuery.Get(TagEnum.boost);
    foreach (EntityController boost in boosts) {
      bool inRange = Util.AttackerRangeCheck(ec, boost, boost.GetRange());
      if (inRange) {
        m_boostAmount += boost.GetBoostAmount(TagEnum.boost_defender_spawn_time);
      }
    }
  }

}
