/*
 * Runs one wonder building for its EntityController: staged resource contributions with timed
 * citizen work, a tap-to-finish step, the finished wonder's bonuses, and replacement by another
 * wonder. An integer state machine holds the phase, and queries such as IsConstructed read its
 * nextState. FixedUpdate ticks it only at the peaceful home, where the registered handlers finish
 * timed work or replacement. The contributed total is a FuzzedInt accessed only through the shared
 * contributedCoefficients. A built wonder's stat bonuses are reapplied as non-persistent additions
 * whenever it enters the simulation. Harvestable bonuses show a pick, and collecting from it
 * starts a cooldown. GetSaveObject and LoadObject persist totals, timers, queued troops and state.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using Holoville.HOTween;
using System;

public class WonderHelper
{
    /// <summary>
    /// These three constants are used only to build contributedCoefficients below.
    /// </summary>
    private const int FAKE_RANDOM = 123456789;
    private const uint CONTRIBUTED_XOR1 = 0xA4A5A6A7;
    private const uint CONTRIBUTED_XOR2 = 0xC3C3E2E2;
    /// <summary>
    /// Static and public, so one coefficient set is shared by every WonderHelper. Every Create,
    /// Get, Set, Add and Remove on m_resourcesContributed in this class passes it by ref.
    /// </summary>
    public static FuzzingCoefficients contributedCoefficients = 
        new FuzzingCoefficients { random = FAKE_RANDOM, xor1 = CONTRIBUTED_XOR1, xor2 = CONTRIBUTED_XOR2 };

    /// <summary>
    /// Caches the owner's stats helper only. The state machine, overlay and buff-target list are
    /// created in InitOnceOnCreateNew, which must run before Reset, Update or any phase query.
    /// </summary>
    public WonderHelper( EntityController ec )
    {
        this.ec = ec;
        m_stats = ec.m_stats;
    }

    /// <summary>
    /// Returns the wonder to a blank idle phase. Current and next state are both forced to idle and
    /// then re-entered, the battle timers and hidden-pick flag clear, and the contributed total is
    /// recreated at 0. It dereferences m_buffedTargets and m_stateMachine, which are only assigned
    /// in InitOnceOnCreateNew, so that call has to come first.
    /// </summary>
    public void Reset()
    {
        m_buffedTargets.Clear();

        m_battleTimer = 0;
        m_lastBattleTick = 0;

        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE2;
        m_stateMachine.ReenterCurrentState();

        m_hideDisabledPick = false;

        m_resourcesContributed = FuzzedInt.Create( ref contributedCoefficients, 0 );

        m_noxp = false;
    }

    /// <summary>
    /// Every cost, stage count, bonus list and timing below is read from the owner's config on each
    /// call; nothing here caches it.
    /// </summary>
    public WonderHelperConfig Config()
    {
        return ec.c.wonderHelperConfig;
    }

    public int NumCitizensConsumed()
    {
        return Config().numCitizens;
    }

    public int NumStages()
    {
        return Config().stages;
    }

    /// <summary>
    /// A built wonder reports all stages. Otherwise the contributed total is divided by the stage
    /// size, rounded to nearest by adding half a stage first. Example: with a stage size of 200,
    /// 250 contributed gives (250 + 100) / 200 = 1, and 300 contributed gives (300 + 100) / 200 =
    /// 2. ContributeResources adds a stage before its work starts, so a stage in progress already
    /// counts here.
    /// </summary>
    public int NumStagesComplete()
    {
        if ( IsConstructed() )
            return NumStages();
        else
            return ( m_resourcesContributed.Get( ref contributedCoefficients ) + GetContributionAmount() / 2 ) / GetContributionAmount();
    }

    /// <summary>
    /// Always false: no stat of this helper is reported as a player stat container.
    /// </summary>
    public bool IsPlayerStatContainer( string statName )
    {
        return false;
    }

    // Citizen Actions
    public string GetJobType()
    {
        return "BUILDING";
    }

    public Bounds GetJobSite()
    {
        return ec.isobody.GetBounds();
    }

    public Bounds GetWorkSite()
    {
        return ec.isobody.GetBounds();
    }

    /// <summary>
    /// A job counts as complete whenever the next state is neither working nor replacing, so idle,
    /// construction, tap-to-finish and finished all report true.
    /// </summary>
    public bool IsJobComplete()
    {
        return m_stateMachine.nextState != STATE_WORKING2 && m_stateMachine.nextState != STATE_REPLACING2;
    }

    /// <summary>
    /// Only the two timed phases can be bought through, each when the owner's buy-through cost is
    /// no more than the player's gems; any other current state returns false. It checks
    /// currentState, while IsJobComplete checks nextState.
    /// </summary>
    public bool CanBuyThrough()
    {
        if ( m_stateMachine.currentState == STATE_WORKING2 )
            return ec.GetJobBuyThroughCost() <= ec.pm.GetTotalStat( TagEnum.GEMS );
        else if ( m_stateMachine.currentState == STATE_REPLACING2 )
            return ec.GetJobBuyThroughCost() <= ec.pm.GetTotalStat( TagEnum.GEMS );
        return false;
    }

    /// <summary>
    /// Charges the gems at once but finishes nothing itself. It sets m_buyThroughFlag, which the
    /// working or replacing handler registered under index 2 in InitStateMachine sees when it next
    /// runs; that handler clears the flag and calls FinishWork or FinishReplace.
    /// </summary>
    public void DoJobBuyThrough()
    {
        int gems = ec.pm.GetTotalStat( TagEnum.GEMS );
        Analytics.Platform.SpendEvent( "finish", "building", "wonder", TagEnum.GEMS, ec.GetJobBuyThroughCost(), Tag.GetStringFromTag( ec.entityId ), NumStagesComplete() + 1, 1, gems );
        ec.pm.SimSubtract( TagEnum.GEMS, ec.GetJobBuyThroughCost() );
        m_buyThroughFlag = true;
    }

    // PlayerEntityController actions
    public bool IsConstructed()
    {
        // Reads nextState, so the wonder counts as built as soon as FinishConstruction or
        // InstantWonderReplace assigns FINISHED, even while currentState is unchanged. Those
        // methods rely on this when they call ProcessWonderPower right after.
        return m_stateMachine.nextState == STATE_FINISHED2;
    }

    /// <summary>
    /// Adds the buttons for the current phase, keyed on nextState. Construction gets a work button
    /// priced at one stage plus a change button. Working gets finish and cancel. Finished gets a
    /// replace button. Replacing gets a finish button priced in gems. Idle and tap-to-finish add
    /// nothing.
    /// </summary>
    public void FillActionIconDataList( List<ActionIconData> actionIconDataList )
    {
        if ( m_stateMachine.nextState == STATE_CONSTRUCTION2 )
        {
            ActionIconData actionIconData = new ActionIconData();
            actionIconData.id = "action_work";
            actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc( "action_work" );
            actionIconData.icon = "upgrade";
            actionIconData.costType = GetContributionType();
            actionIconData.cost = GetContributionAmount();
            actionIconData.citizensConsumed = NumCitizensConsumed();
            actionIconData.action = () =>
                            {
                                WinMgr.GetInstance().ShowWorkWin( ec );
                            };
            actionIconDataList.Add( actionIconData );
        }

        if ( m_stateMachine.nextState == STATE_WORKING2 )
        {
            ActionIconData actionIconData = new ActionIconData();
            actionIconData.id = "action_finish";
            actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc( "action_finish" );
            actionIconData.cost = ec.GetJobBuyThroughCost();
            actionIconData.costType = TagEnum.GEMS;
            actionIconData.icon = "finish";
            actionIconData.action = () =>
            {
                // Affordability is checked when the button is pressed, not when the list is built.
                if ( ec.CanBuyThrough() )
                    ec.DoBuyThrough();
                else
                    WinMgr.GetInstance().NotEnoughCrowns();
            };
            actionIconDataList.Add( actionIconData );

            ActionIconData cancelIconData = new ActionIconData();
            cancelIconData.id = "action_cancel";
            cancelIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc( "action_cancel" );
            cancelIconData.icon = "cancel";
            cancelIconData.action = () =>
            {
                // The popup text follows the same rule as GetRefund: elapsed work time below
                // FREE_CANCEL_BUFFER promises a full refund, otherwise half.
                string messageKey = "popup_wonder_refund_half";
                double secondsElapsed = GetWorkTime() - GetJobTimeLeft();
                if ( secondsElapsed < GlobalVars.FREE_CANCEL_BUFFER ) { messageKey = "popup_wonder_refund_full"; }

                string title = Main.GetInstance().miscMessagesMgr.GetWithLoc( "popup_cancel" );
                string body = string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( messageKey ),
                                                                NumericFormatter.ToDelimitedString( GetRefund().Value ),
                                                                UIMarkup.GetResourceTextIcon( GetRefund().Key ) );
                WinMgr.GetInstance().ShowYesNoPopup( title, body, () => 
                {
                    // The confirmation runs later, so it cancels only if the wonder is still in
                    // the working state at that moment; if the work has finished meanwhile,
                    // pressing yes does nothing.
                    if ( m_stateMachine.currentState == STATE_WORKING2 )
                        CancelWork();
                } );
            };
            actionIconDataList.Add( cancelIconData );
        }

        // Construction and finished phases share one replace button that opens the same window.
        // Only its id and title differ: change before the wonder is built, replace after.
        if ( m_stateMachine.nextState == STATE_CONSTRUCTION2 || m_stateMachine.nextState == STATE_FINISHED2 )
        {
            ActionIconData replaceWonderData = new ActionIconData();
            replaceWonderData.icon = "upgrade";
            replaceWonderData.action = () =>
            {
                WinMgr.GetInstance().ShowWonderReplaceWin( ec );
            };

            if ( m_stateMachine.nextState == STATE_CONSTRUCTION2 )
            {
                replaceWonderData.id = "wonder_change_action";
                replaceWonderData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc( "wonder_change_action" );
            }
            else
            {
                replaceWonderData.id = "wonder_replace_action";
                replaceWonderData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc( "wonder_replace_action" );
            }

            actionIconDataList.Add( replaceWonderData );
        }

        if ( m_stateMachine.nextState == STATE_REPLACING2 )
        {
            // The gem price is the whole replace time for the wonder's age converted to gems. It
            // is computed once when the list is built and captured by the lambda.
            int age = Util.GetAgeRequirement( ec.entityId );
            int timeCost = BuyoutCalculator.ConvertTimeToGems( GlobalVars.GetWonderReplaceTime( age ) );

            ActionIconData actionIconData = new ActionIconData();
            actionIconData.id = "action_finish";
            actionIconData.title = Main.GetInstance().miscMessagesMgr.GetWithLoc( "action_finish" );
            actionIconData.cost = timeCost;
            actionIconData.costType = TagEnum.GEMS;
            actionIconData.icon = "finish";
            actionIconData.action = () =>
            {
                // A zero price skips the confirmation and finishes at once. Otherwise the gems are
                // checked and a confirmation is shown, and BuyThroughReplace recomputes the price
                // and checks the balance again when the player confirms.
                if ( timeCost > 0 )
                {
                    if ( timeCost <= ec.pm.GetTotalStat( TagEnum.GEMS ) )
                    {
                        string title = Main.GetInstance().miscMessagesMgr.GetWithLoc( "popup_finish_now" );
                        string body = string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "popup_finish_task" ),
                                                            NumericFormatter.ToDelimitedString( timeCost ),
                                                            UIMarkup.GetResourceTextIcon( TagEnum.GEMS ) );
                        WinMgr.GetInstance().ShowYesNoPopup( title, body, true, timeCost - 1, BuyThroughReplace );
                    }
                    else
                    {
                        WinMgr.GetInstance().NotEnoughCrowns();
                    }
                }
                else
                {
                    BuyThroughReplace();
                }
            };
            actionIconDataList.Add( actionIconData );
        }
    }

    /// <summary>
    /// On selection, the range circle starts at 0.1 scale and HOTween grows it over 0.25 seconds to
    /// range / 3.5; for example, range 7 ends at scale 2. A boost-tagged wonder also lights buff
    /// particles on targets in range. A built harvestable wonder on cooldown shows its cooldown
    /// bar.
    /// </summary>
    public void Select()
    {
        if ( GetRange() > 0 )
        {
            this.m_rangeRadiusGraphic.transform.localScale = new Vector3( 0.1f, 0.1f, 1.0f );
            HOTween.To( this.m_rangeRadiusGraphic.transform, 0.25f, new TweenParms().Prop( "localScale", new Vector3( GetRange() / 3.5f, GetRange() / 3.5f, 1.0f ) ) );
            this.m_rangeRadiusGraphic.SetActive( true );
        }

        if ( ec.GetTagComponent().HasTag( TagEnum.boost ) )
        {
            ShowBuffEffect();
        }

        if ( IsConstructed() && CanBeHarvested() && OnCooldown() )
            m_overlay.SetProgressBarActive( true, TagEnum.progress_bar_cooldown );
    }

    /// <summary>
    /// True when the config holds any of the three collectable bonus kinds: resource generation,
    /// spell, or troop hire.
    /// </summary>
    private bool CanBeHarvested()
    {
        return Config().wonderBonuses.ContainsKey( TagEnum.wonder_resource_generation ) ||
                    Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) ||
                    Config().wonderBonuses.ContainsKey( TagEnum.wonder_hire_troop );
    }

    /// <summary>
    /// The cooldown lasts WONDER_BONUS_PROCESS_TIME seconds from m_bonusStartTime, which the
    /// Collect methods set.
    /// </summary>
    private bool OnCooldown()
    {
        return Main.getTime() < m_bonusStartTime + GlobalVars.WONDER_BONUS_PROCESS_TIME;
    }

    private void SetProgressBarIcon()
    {
        string icon = string.Empty;
        if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) )
        {
            if ( ec.GetTagComponent().HasTag( TagEnum.wonder_colosseum ) )
            {
                icon = "wonder_colosseum_empower";
            }
            else if ( ec.GetTagComponent().HasTag( TagEnum.wonder_terra_cotta_army ) )
            {
                icon = "wonder_summon_terracottaarmy";
            }
            else
            {
                icon = "items";
            }
        }
        else if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_resource_generation ) )
        {
            WonderBonus wonderBonus = Config().wonderBonuses[ TagEnum.wonder_resource_generation ][ 0 ];
            if ( wonderBonus.key == TagEnum.GOLD )
            {
                icon = "gold";
            }
            else if ( wonderBonus.key == TagEnum.COLLECTIBLE )
            {
                icon = "items";
            }
            else if ( wonderBonus.key == TagEnum.TROOPS )
            {
                icon = "dps";
            }
            else
            {
                icon = "food";
            }
        }
        else if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_hire_troop ) )
        {
            icon = "icon_action_troop_type_b";
        }

        if ( icon != string.Empty )
            m_overlay.SetProgressBarIcon( icon, "isSpriteSmall" );
    }

    /// <summary>
    /// The slider fraction is clamped to 1 by Math.Min, while the text shows the rounded remaining
    /// seconds. Example: a process time of 3600 with 900 seconds elapsed gives 0.25 and 2700.
    /// </summary>
    private void UpdateCooldownBar()
    {
        double secondsElapsed = Main.getTime() - m_bonusStartTime;
        double totalTime = GlobalVars.WONDER_BONUS_PROCESS_TIME;
        m_overlay.UpdateProgressBarSlider( (float)( Math.Min( secondsElapsed, totalTime ) / totalTime ) );
        m_overlay.UpdateProgressBarText( UIMarkup.GetTimeString( Math.Round( totalTime - secondsElapsed ) ) );
    }

    /// <summary>
    /// Gathers every entity carrying one of the config's boostTags and plays the wonderBuff
    /// particle on those within range of the wonder. It records them in m_buffedTargets so
    /// HideBuffEffect can stop the same particles later.
    /// </summary>
    private void ShowBuffEffect()
    {
        List<EntityController> targets = new List<EntityController>();

        foreach ( TagEnum tag in Config().boostTags )
        {
            targets.AddRange( Main.GetInstance().tagQuery.Get( tag ) );
        }

        foreach ( EntityController target in targets )
        {
            if ( Util.AttackerRangeCheck( target, ec, GetRange() ) )
            {
                ParticleEffectsMgr.instance.PlayBuffParticle( TagEnum.wonderBuff, target );
                m_buffedTargets.Add( target );
            }
        }
    }

    /// <summary>
    /// Reverses Select: it hides the range circle, stops the buff particles and hides the cooldown
    /// bar under the same conditions used to show them.
    /// </summary>
    public void Unselect()
    {
        if ( GetRange() > 0 )
        {
            this.m_rangeRadiusGraphic.SetActive( false );
        }

        if ( ec.GetTagComponent().HasTag( TagEnum.boost ) )
        {
            HideBuffEffect();
        }

        if ( IsConstructed() && CanBeHarvested() && OnCooldown() )
            m_overlay.SetProgressBarActive( false, TagEnum.progress_bar_cooldown );
    }

    /// <summary>
    /// Stops the looped particle on each target recorded by ShowBuffEffect and then empties the
    /// record, so a later Select starts fresh.
    /// </summary>
    private void HideBuffEffect()
    {
        List<EntityController> targets = new List<EntityController>();

        foreach ( TagEnum tag in Config().boostTags )
        {
            targets.AddRange( Main.GetInstance().tagQuery.Get( tag ) );
        }

        foreach ( EntityController target in m_buffedTargets )
        {
            ParticleEffectsMgr.instance.StopLoopedParticle( TagEnum.wonderBuff, target );
        }

        m_buffedTargets.Clear();
    }

    /// <summary>
    /// The boost, pulse, heal and range values are plain reads from the owner's stats. They
    /// therefore include any non-persistent wonder_stat additions made by ProcessWonderPowerStat.
    /// </summary>
    public int GetBoostAmount( TagEnum key )
    {
        return m_stats.Get( key );
    }

    private int GetBattlePulse()
    {
        return m_stats.Get( TagEnum.wonder_battle_pulse );
    }

    private int GetWonderHeal()
    {
        return m_stats.Get( TagEnum.wonder_heal );
    }

    public float GetRange()
    {
        return m_stats.Get( TagEnum.RANGE );
    }

    /// <summary>
    /// At the peaceful home this ticks the state machine, re-arms the harvest pick once its
    /// cooldown is over, and spawns at most one queued troop per call. Elsewhere, a built, living
    /// wonder with a battle pulse heals nearby defenders on each pulse. m_battleTimer grows by the
    /// fixed step, and a heal fires when it is at least one pulse past m_lastBattleTick.
    /// </summary>
    public void FixedUpdate()
    {
        if ( Main.GetInstance().IsAtPeacefulHome() )
        {
            m_stateMachine.Tick();

            // Only a hidden pick is re-armed, and only after the cooldown. Each of the three calls
            // returns early unless the config has that bonus kind.
            if ( m_guitarPick && IsConstructed() && !m_guitarPick.gameObject.activeSelf &&
                Main.getTime() > m_bonusStartTime + GlobalVars.WONDER_BONUS_PROCESS_TIME )
            {
                ProcessWonderPower( new IncomingData( TagEnum.wonder_spell, TagEnum.NULL, 0 ) );
                ProcessWonderPower( new IncomingData( TagEnum.wonder_resource_generation, TagEnum.NULL, 0 ) );
                ProcessWonderPower( new IncomingData( TagEnum.wonder_hire_troop, TagEnum.NULL, 0 ) );
            }

            if ( m_troops != null && m_troops.Count > 0 )
            {
                CreateTroop();
            }
        }
        else
        {
            if ( IsConstructed() && !ec.IsDead() )
            {
                // Example: with a pulse of 5 and a fixed step of 0.02, nothing fires until the
                // timer has grown by about 5 seconds. Because m_lastBattleTick is then set to that
                // timer value, the next heal comes about 5 seconds later.
                if ( GetBattlePulse() > 0 && m_battleTimer - m_lastBattleTick >= GetBattlePulse() )
                {
                    if ( GetWonderHeal() > 0 )
                    {
                        Vector3 d = Util.GetWorldCoordinatesOfEntity( ec );
                        List<EntityController> defenders;
                        World world = Main.GetInstance().GetWorld();
                        defenders = world.GetAllInAreaOfType( (int)d.x, (int)d.y, (int)GetRange(), TagEnum.defender );
                        if ( defenders.Count > 0 )
                        {
                            foreach ( EntityController defender in defenders )
                            {
                                // Defenders already at or above full health are skipped. Others
                                // gain GetWonderHeal percent of their max health through
                                // UpdateHealth; for example, 10 percent of 500 is 50.
                                float curRatio = defender.GetHealth() / defender.GetMaxHealth();
                                bool alreadyMaxed = curRatio >= 1.0f;
                                if ( !alreadyMaxed )
                                {
                                    int amt = (int)defender.GetMaxHealth() * GetWonderHeal() / 100;

                                    defender.UpdateHealth( amt );
                                    Util.ShowHealAnimation( defender );
                                }
                            }
                        }
                        // ReleaseLastList pairs with the GetAllInAreaOfType call above and runs
                        // whether or not any defenders were found.
                        world.ReleaseLastList();
                    }

                    // m_lastBattleTick moves up only when a pulse is due, so the interval is
                    // measured from the last pulse. With no heal configured, the tick still
                    // advances.
                    m_lastBattleTick = m_battleTimer;
                }

                m_battleTimer += Time.fixedDeltaTime;
            }
        }
    }

    /// <summary>
    /// Creates the harvest pick once. Its icon comes from the first bonus kind found, checked in
    /// this order. Resource generation uses the first resource key: gold, collectible, troops,
    /// otherwise food. Spell uses colosseum, terracotta, otherwise treasure. Troop hire uses the
    /// mercenary icon. With none of the three kinds, m_guitarPick stays null.
    /// </summary>
    private void EnsureGuitarPick()
    {
        if ( m_guitarPick == null )
        {
            if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_resource_generation ) )
            {
                WonderBonus wonderBonus = Config().wonderBonuses[ TagEnum.wonder_resource_generation ][ 0 ];
                if ( m_guitarPick == null )
                {
                    GuitarPick.Icon icon;
                    if ( wonderBonus.key == TagEnum.GOLD )
                    {
                        icon = GuitarPick.Icon.Gold;
                    }
                    else if ( wonderBonus.key == TagEnum.COLLECTIBLE )
                    {
                        icon = GuitarPick.Icon.Treasure;
                    }
                    else if ( wonderBonus.key == TagEnum.TROOPS )
                    {
                        icon = GuitarPick.Icon.Battle;
                    }
                    else
                    {
                        icon = GuitarPick.Icon.Food;
                    }
                    m_guitarPick = Util.AttachGuitarpickToGameObject( ec, icon );
                }
            }
            else if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) )
            {
                if ( ec.GetTagComponent().HasTag( TagEnum.wonder_colosseum ) )
                {
                    m_guitarPick = Util.AttachGuitarpickToGameObject( ec, GuitarPick.Icon.Colosseum );
                }
                else if ( ec.GetTagComponent().HasTag( TagEnum.wonder_terra_cotta_army ) )
                {
                    m_guitarPick = Util.AttachGuitarpickToGameObject( ec, GuitarPick.Icon.Terracotta );
                }
                else
                {
                    m_guitarPick = Util.AttachGuitarpickToGameObject( ec, GuitarPick.Icon.Treasure );
                }
            }
            else if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_hire_troop ) )
            {
                m_guitarPick = Util.AttachGuitarpickToGameObject( ec, GuitarPick.Icon.Mercenary );
            }
        }
    }

    /// <summary>
    /// Each frame, a construction, working or replacing phase refreshes the main progress bar.
    /// Otherwise, a built harvestable wonder on cooldown updates its cooldown bar, but only while
    /// selected, matching Select and Unselect, which show and hide that bar.
    /// </summary>
    public void Update()
    {
        if ( m_stateMachine != null )
        {
            if ( m_stateMachine.currentState == STATE_CONSTRUCTION2 ||
                  m_stateMachine.currentState == STATE_WORKING2 ||
                  m_stateMachine.currentState == STATE_REPLACING2 )
            {
                UpdateProgressBar();
            }
            else if ( IsConstructed() && CanBeHarvested() && OnCooldown() && ec.IsSelected() )
            {
                UpdateCooldownBar();
            }
        }
    }

    /// <summary>
    /// Spawns the first queued troop. It creates the troop for the player, adds it to the
    /// simulation and places it at a random point within the wonder's bounds. It sets the level
    /// from the first barracks' player troop level for that type, registers it with that barracks
    /// and moves it into formation. The barracks list is indexed at 0, so at least one barracks
    /// must exist.
    /// </summary>
    private void CreateTroop()
    {
        if ( m_troops.Count > 0 )
        {
            TagEnum troopType = m_troops[ 0 ];
            EntityController troop = GameObjectFactory.CreateEntityByConfig( troopType, ec.pm );
            Main.GetInstance().AddToSimulation( troop );

            Vector3 position = Util.GetRandomInBounds( ec.isobody.GetBounds() );
            troop.ForcePosition( position );

            EntityController barracks = Main.GetInstance().tagQuery.Get( TagEnum.barracks )[0];
            troop.SetLevel( barracks.pm.GetTroopLevel( troopType ) );

            barracks.AddTroop( troopType );
            barracks.MoveTroopToFormation( troop, TroopCampHelper.MethodToFormation.MOVE );
            
            m_troops.RemoveAt( 0 );
            Main.GetInstance().UpdateEntity( barracks );
        }

    }

    /// <summary>
    /// Requires both the stage's resource amount and enough free citizens; it does not look at the
    /// current phase.
    /// </summary>
    public bool CanContribute()
    {
        return ec.pm.GetTotalStat( GetContributionType() ) >= GetContributionAmount() && Main.GetInstance().citizenManager.GetNumCitizensAvailable() >= NumCitizensConsumed();
    }

    /// <summary>
    /// Only sets nextState, leaving the construction handler to the state machine. The wonder
    /// purchase is reported to RailsMgr and the entity is saved.
    /// </summary>
    public void StartConstruction()
    {
        m_stateMachine.nextState = STATE_CONSTRUCTION2;
        RailsMgr.Instance.OnPurchase( TagEnum.wonder, 1 );
        Main.GetInstance().UpdateEntity( ec );
    }

    /// <summary>
    /// Used on a freshly created, unbuilt wonder that replaces another (see ReplaceWonder). Both
    /// states are set directly so the display is right at once. m_noxp makes OnAddedToSimulation
    /// skip replaying stage XP, so the carried-over stages add no XP there.
    /// </summary>
    public void StartChange()
    {
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_CONSTRUCTION2;
        UpdateDisplay();

        if ( Main.GetInstance().IsAtPeacefulHome() )
        {
            m_overlay.SetProgressBarActive( false );
            m_overlay.SetProgressBarActive( true, TagEnum.progress_bar_wonder );
            m_overlay.SetProgressBarIcon( "upgrade", "isSpriteSmall" );
        }
        m_noxp = true;
    }

    /// <summary>
    /// Starts the timed replacement of a built wonder. Both states jump to replacing and the worker
    /// progress bar appears. m_startTime marks the start for GetJobTimeLeft and the replacing
    /// handler, and a citizen job begins. m_noxp stops the stage XP replay.
    /// </summary>
    public void StartReplace()
    {
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_REPLACING2;
        UpdateDisplay();

        m_overlay.SetProgressBarActive( true );
        m_overlay.SetProgressBarWorkers( ec );
        m_overlay.SetProgressBarIcon( "upgrade", "isSpriteSmall" );
        m_startTime = Main.getTime();
        Main.GetInstance().citizenManager.StartCitizenJob( ec );
        m_noxp = true;
    }

    public void InstantContributeResources()
    {
        ContributeResources( true );
    }

    /// <summary>
    /// Pays one stage: it logs the spend, subtracts the stage amount, and adds it to the
    /// contributed total before work starts. That is why NumStagesComplete already counts a stage
    /// in progress. The instant path finishes the stage at once and passes true, so FinishWork does
    /// not stop a citizen job that was never started; otherwise StartWork begins the timed job. The
    /// player state is saved in both cases.
    /// </summary>
    public void ContributeResources( bool instantOverride = false )
    {
        int resourceAmountCurrent = ec.pm.GetTotalStat( GetContributionType() );
        int resourceAmountCurrentMax = ec.pm.GetTotalMaxStat( GetContributionType() );
        Analytics.Platform.SpendEvent( "start", "building", "wonder", GetContributionType(), GetContributionAmount(), Tag.GetStringFromTag( ec.entityId ), NumStagesComplete(), 1, resourceAmountCurrent, resourceAmountCurrentMax );

        ec.pm.SimSubtract( GetContributionType(), GetContributionAmount() );

        m_resourcesContributed.Add( ref contributedCoefficients, GetContributionAmount() );

        if ( instantOverride )
            FinishWork( true );
        else
            StartWork();

        Main.GetInstance().SavePlayerState();
    }

    /// <summary>
    /// Overwrites the total rather than adding to it; ReplaceWonder uses this to carry whole stages
    /// over to the new wonder.
    /// </summary>
    public void SetContributedResources( int amount )
    {
        m_resourcesContributed.Set( ref contributedCoefficients, amount );
    }

    /// <summary>
    /// m_startTime is taken here, so the working handler and GetJobTimeLeft both measure work time
    /// from this moment.
    /// </summary>
    private void StartWork()
    {
        m_stateMachine.nextState = STATE_WORKING2;
        m_startTime = Main.getTime();
        Main.GetInstance().citizenManager.StartCitizenJob( ec );
        Main.GetInstance().UpdateEntity( ec );
    }

    /// <summary>
    /// The refund is computed before nextState leaves working. GetRefund goes through
    /// GetJobTimeLeft, which returns 0 outside working, so after the change the elapsed time would
    /// read as the full work time. The whole stage comes back out of the contributed total, but the
    /// player receives only the refund: half of a stage, or all of it.
    /// </summary>
    private void CancelWork()
    {
        KeyValuePair<TagEnum, int> refund = GetRefund();
        m_stateMachine.nextState = STATE_CONSTRUCTION2;
        Main.GetInstance().citizenManager.StopCitizenJob( ec );
        m_resourcesContributed.Remove( ref contributedCoefficients, GetContributionAmount() );
        ec.CancelCurrentSpeedUpRequest();
        ec.ResetTends();

        int resourceAmountCurrent = ec.pm.GetTotalStat( refund.Key );
        int resourceAmountCurrentMax = ec.pm.GetTotalMaxStat( refund.Key );
        Analytics.Platform.SpendEvent( "start", "building", "wonder", refund.Key, -refund.Value, Tag.GetStringFromTag( ec.entityId ), NumStagesComplete(), -1, resourceAmountCurrent, resourceAmountCurrentMax );
        ec.pm.SimAdd( refund.Key, refund.Value );

        Main.GetInstance().UpdateEntity( ec );
    }

    /// <summary>
    /// Example: a stage amount of 300 gives 150 back, or all 300 if less than FREE_CANCEL_BUFFER
    /// seconds of work have passed. Odd amounts round down, so 301 also refunds 150.
    /// </summary>
    public KeyValuePair<TagEnum, int> GetRefund()
    {
        KeyValuePair<TagEnum, int> kvp;
        int denominator = 2; // 50% refund
        double secondsElapsed = GetWorkTime() - GetJobTimeLeft();
        if ( secondsElapsed < GlobalVars.FREE_CANCEL_BUFFER ) { denominator = 1; } // 100% refund

        kvp = new KeyValuePair<TagEnum, int>( GetContributionType(), GetContributionAmount() / denominator );
        return kvp;
    }

    /// <summary>
    /// Plays the sound for the number of stages now complete; counts 1 to 5 have a sound and others
    /// are silent. It then picks the next state with the same half-stage tolerance as
    /// NumStagesComplete: tap-to-finish once enough has been contributed for the discounted cost,
    /// otherwise back to construction. Example: a cost of 1000 in 3 stages gives stages of 333, and
    /// after three stages 999 + 166 &gt;= 1000, so integer rounding cannot leave the wonder one
    /// stage short.
    /// </summary>
    private void FinishWork( bool instantOverride = false )
    {
        int numStagesComplete = NumStagesComplete();
        switch ( numStagesComplete )
        {
            case 1:
                AudioMgr.Play( TagEnum.wonder, AudioClipAction.WonderStage1 );
                break;
            case 2:
                AudioMgr.Play( TagEnum.wonder, AudioClipAction.WonderStage2 );
                break;
            case 3:
                AudioMgr.Play( TagEnum.wonder, AudioClipAction.WonderStage3 );
                break;
            case 4:
                AudioMgr.Play( TagEnum.wonder, AudioClipAction.WonderStage4 );
                break;
            case 5:
                AudioMgr.Play( TagEnum.wonder, AudioClipAction.WonderStage5 );
                break;
            default:
                break;
        }

        if ( !instantOverride )
            Main.GetInstance().citizenManager.StopCitizenJob( ec );

        if ( m_resourcesContributed.Get( ref contributedCoefficients ) + GetContributionAmount() / 2 >= GetConstructionCost() )
        {
            m_stateMachine.nextState = STATE_TAP_TO_FINISH2;
        }
        else
        {
            m_stateMachine.nextState = STATE_CONSTRUCTION2;
        }

        // Only bronze, classical and gunpowder wonders count toward the lifetime stage quests.
        // Each counts once in the shared work-stage total and once in its era's total.
        if ( ec.GetTagComponent().HasTag( TagEnum.wonder_bronze ) )
        {
            QuestMgr.AddLifetimeStat( TagEnum.wonder_work_stages, 1 );
            QuestMgr.AddLifetimeStat( TagEnum.wonder_stages_bronze, 1 );
        }
        else if ( ec.GetTagComponent().HasTag( TagEnum.wonder_classical ) )
        {
            QuestMgr.AddLifetimeStat( TagEnum.wonder_work_stages, 1 );
            QuestMgr.AddLifetimeStat( TagEnum.wonder_stages_classical, 1 );
        }
        else if ( ec.GetTagComponent().HasTag( TagEnum.wonder_gunpowder ) )
        {
            QuestMgr.AddLifetimeStat( TagEnum.wonder_work_stages, 1 );
            QuestMgr.AddLifetimeStat( TagEnum.wonder_stages_gunpowder, 1 );
        }

        ec.CancelCurrentSpeedUpRequest();
        ec.ResetTends();

        Main.GetInstance().UpdateEntity( ec );

        // The instant path, reached straight from ContributeResources, refreshes the display here.
        if ( instantOverride )
        {
            UpdateDisplay();
        }

        // A rebate, if one is available, is paid after the next state is chosen; the stage's XP is
        // then granted with a bubble.
        if ( IsRebateAvailable() )
        {
            GiveRebate();
        }

        ProcessXP( GetStageXp(), true );
    }

    /// <summary>
    /// No rebate is ever given on gem contributions; otherwise any positive BUILDING_REBATE_AMOUNT
    /// stat enables it.
    /// </summary>
    private bool IsRebateAvailable()
    {
        if ( GetRebate().Key == TagEnum.GEMS )
            return false;

        if ( ec.pm.GetTotalStat( TagEnum.BUILDING_REBATE_AMOUNT ) > 0 )
            return true; 
        else
            return false;
    }

    /// <summary>
    /// Credits the rebate and posts a message. The construction-complete text is used when the
    /// contributed total meets the cost under FinishWork's half-stage tolerance, the upgrade text
    /// otherwise.
    /// </summary>
    private void GiveRebate()
    {
        KeyValuePair<TagEnum, int> rebateData = GetRebate();

        int resourceAmountCurrent = ec.pm.GetTotalStat( rebateData.Key );
        int resourceAmountCurrentMax = ec.pm.GetTotalMaxStat( rebateData.Key );
        Analytics.GetEvent<EarnEvent>().Rebate( ec, rebateData.Key, rebateData.Value, resourceAmountCurrent, resourceAmountCurrentMax );

        ec.pm.SimAdd( rebateData.Key, rebateData.Value );

        string msg = string.Empty;
        if ( m_resourcesContributed.Get( ref contributedCoefficients ) + GetContributionAmount() / 2 >= GetConstructionCost() )
        {
            msg = Main.GetInstance().miscMessagesMgr.GetWithLoc( "construction_complete_rebate" );
        }
        else
        {
            msg = Main.GetInstance().miscMessagesMgr.GetWithLoc( "upgrade_complete_rebate" );
        }

        
        GlobalMessage.Add( string.Format( msg, NumericFormatter.ToDelimitedString( rebateData.Value ), UIMarkup.GetResourceTextIcon( rebateData.Key ), ec.GetDisplayName() ) );
    }

    /// <summary>
    /// The rebate is a truncated percentage of one stage: a stage of 200 with a
    /// BUILDING_REBATE_AMOUNT of 15 gives 200 × 0.15 = 30.
    /// </summary>
    private KeyValuePair<TagEnum, int> GetRebate()
    {
        KeyValuePair<TagEnum, int> kvp = new KeyValuePair<TagEnum, int>( GetContributionType(), (int)( GetContributionAmount() * ( ec.pm.GetTotalStat( TagEnum.BUILDING_REBATE_AMOUNT ) / 100.0f ) ) );
        return kvp;
    }

    /// <summary>
    /// nextState is set to FINISHED first because every ProcessWonderPower call returns early
    /// unless IsConstructed, which reads nextState. The six non-harvest bonus kinds are then
    /// applied, and the town hall checks the road bonus.
    /// </summary>
    public void FinishConstruction()
    {
        m_stateMachine.nextState = STATE_FINISHED2;

        ParticleEffectsMgr.instance.Play( TagEnum.fireworks, ec );
        AudioMgr.Play( TagEnum.fireworks );

        ProcessWonderPower( new IncomingData( TagEnum.wonder_storage, TagEnum.NULL, 0 ) );
        ProcessWonderPower( new IncomingData( TagEnum.wonder_stat, TagEnum.NULL, 0 ) );
        ProcessWonderPower( new IncomingData( TagEnum.wonder_player_stat, TagEnum.NULL, 0 ) );
        ProcessWonderPower( new IncomingData( TagEnum.wonder_spell, TagEnum.NULL, 0 ) );
        ProcessWonderPower( new IncomingData( TagEnum.wonder_resource_generation, TagEnum.NULL, 0 ) );
        ProcessWonderPower( new IncomingData( TagEnum.wonder_hire_troop, TagEnum.NULL, 0 ) );
        if ( Util.GetCurrentWorldTownHall() != null )
            Util.GetCurrentWorldTownHall().CheckAndApplyWonderRoadBonus( ec );

        Main.GetInstance().UpdateEntity( ec );
    }

    /// <summary>
    /// Picks the art from nextState. Unfinished or replacing phases use the construction secondary
    /// state and others use built; the secondary state is removed when the art lacks it. Unfinished
    /// phases choose a stage by fraction complete: 1 of 4 (0.25) is stage_1, 2 of 4 (0.5) stage_2,
    /// 3 of 4 (0.75) stage_3. Replacing shows stage_3. A finished wonder at home shows default, or
    /// activated for a terracotta wonder holding its spell.
    /// </summary>
    public void UpdateDisplay()
    {
        string secondaryState = string.Empty;
        if ( m_stateMachine.nextState == STATE_CONSTRUCTION2 ||
            m_stateMachine.nextState == STATE_WORKING2 ||
            m_stateMachine.nextState == STATE_TAP_TO_FINISH2 ||
            m_stateMachine.nextState == STATE_REPLACING2 )
        {
            secondaryState = "construction";
        }
        else
        {
            secondaryState = "built";
        }

        if ( ec.display.HasSecondaryState( secondaryState ) )
            ec.display.ChangeSecondaryState( secondaryState );
        else
            ec.display.RemoveCurrentState( "secondary" );

        if ( m_stateMachine.nextState == STATE_CONSTRUCTION2 ||
                m_stateMachine.nextState == STATE_WORKING2 ||
                m_stateMachine.nextState == STATE_TAP_TO_FINISH2 )
        {
            float percentComplete = (float)NumStagesComplete() / NumStages();
            string stateName = "stage_1";
            if ( percentComplete > 0.33f )
                stateName = "stage_2";
            if ( percentComplete > 0.66f )
                stateName = "stage_3";
            ec.display.changeState( stateName, false, true );
        }
        else if ( m_stateMachine.nextState == STATE_REPLACING2 )
        {
            ec.display.changeState( "stage_3", false, true );
        }
        else if ( Main.GetInstance().IsAtPeacefulHome() )
        {
            // AddTerraCottaArmy runs only on the change into activated, so repeated refreshes do
            // not add the army again. DestroyMe removes it when the wonder is destroyed while
            // activated.
            if ( ec.GetTagComponent().HasTag( TagEnum.wonder_terra_cotta_army )
                && SpellMgr.instance.GetSpellCount( TagEnum.wonder_summon_terracottaarmy ) > 0 )
            {
                if ( ec.display.GetState() != "activated" )
                {
                    ec.display.changeState( "activated", false, true );
                    ec.AddTerraCottaArmy();
                }
            }
            else
            {
                ec.display.changeState( "default", false, true );
            }
        }
    }

    /// <summary>
    /// Reapplies a built wonder's lasting bonuses each time it enters the simulation: storage, stat
    /// and player-stat additions, the harvest pick, and town hall connections. Spell, resource and
    /// troop-hire powers are not processed here; they are left to FixedUpdate and the pick.
    /// </summary>
    public void OnAddedToSimulation()
    {
        if ( IsConstructed() )
        {
            ProcessWonderPower( new IncomingData( TagEnum.wonder_storage, TagEnum.NULL, 0 ) );
            ProcessWonderPower( new IncomingData( TagEnum.wonder_stat, TagEnum.NULL, 0 ) );
            ProcessWonderPower( new IncomingData( TagEnum.wonder_player_stat, TagEnum.NULL, 0 ) );
			
            if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) ||
                 Config().wonderBonuses.ContainsKey( TagEnum.wonder_resource_generation ) ||
                 Config().wonderBonuses.ContainsKey( TagEnum.wonder_hire_troop ) )
            {
                EnsureGuitarPick();
            }

            if ( Util.GetCurrentWorldTownHall() != null )
                Util.GetCurrentWorldTownHall().CheckTownHallConnections( true );
        }

        if ( GetRange() > 0 )
        {
            this.m_rangeRadiusGraphic.transform.localScale = new Vector3( GetRange() / 3.5f, GetRange() / 3.5f, 1.0f );
        }

        // Away from the peaceful home, both picks are hidden; FixedUpdate only re-arms picks at
        // home.
        if ( !Main.GetInstance().IsAtPeacefulHome() )
        {
            if ( m_guitarPick && m_guitarPick.gameObject.activeSelf )
            {
                Util.DisableGameObject( m_guitarPick.gameObject );
            }

            if ( m_finishPick && m_finishPick.gameObject.activeSelf )
            {
                Util.DisableGameObject( m_finishPick.gameObject );
            }
        }
        
        // Stage XP is replayed as non-persistent XP, one GetStageXp per completed stage; for
        // example, 3 stages of a 900 XP, 3-stage wonder add 900. Wonders started by a change or
        // replace skip this and instead regenerate and save the player info.
        if (!m_noxp)
        {
            for ( int i = 0 ; i < NumStagesComplete() ; i++ )
            {
                ProcessXP( GetStageXp() );
            }
        }
        else
        {
            Main.GetInstance().pm.GetPID().GeneratePlayerInfo();
            Main.GetInstance().SavePlayerModel();
        }
    }

    /// <summary>
    /// Rechecks town hall connections after removal, as OnAddedToSimulation and OnMoveComplete also
    /// do.
    /// </summary>
    public void OnRemovedFromSimulation()
    {
        if ( Util.GetCurrentWorldTownHall() != null )
            Util.GetCurrentWorldTownHall().CheckTownHallConnections( true );
    }

    /// <summary>
    /// While construction is both the current and next state, the bar shows the contributed total
    /// over the discounted cost, clamped to 1, with text such as 400 / 800. Otherwise it is a timer
    /// bar over the replace time or the work time, measured from m_startTime. A total of 0 or less
    /// returns early, so the division never runs with a zero total.
    /// </summary>
    private void UpdateProgressBar()
    {
        if ( m_stateMachine.currentState == STATE_CONSTRUCTION2 &&
                m_stateMachine.nextState == STATE_CONSTRUCTION2 )
        {
            float ratio = (float)( Math.Min( ( m_resourcesContributed.Get( ref contributedCoefficients ) ), GetConstructionCost() ) / (float)GetConstructionCost() );
            m_overlay.progressBar.GetComponent<UISlider>().value = ratio;
            m_overlay.UpdateProgressBarText( NumericFormatter.ToDelimitedString( m_resourcesContributed.Get( ref contributedCoefficients ) )
                                            + " / " + NumericFormatter.ToDelimitedString( GetConstructionCost() ) + UIMarkup.GetResourceTextIcon( GetContributionType() ) );
        }
        else
        {
            // Upgrade
            double secondsElapsed = Main.getTime() - m_startTime;
            int age = Util.GetAgeRequirement( ec.entityId );
            double replaceTime = GlobalVars.GetWonderReplaceTime( age );
            double totalTime = m_stateMachine.nextState == STATE_REPLACING2 ? replaceTime : GetWorkTime();
            if ( totalTime <= 0 ) { return; }
            m_overlay.UpdateProgressBarSlider( (float)( Math.Min( secondsElapsed, totalTime ) / totalTime ) );
            m_overlay.UpdateProgressBarText( UIMarkup.GetTimeString( Math.Round( totalTime - secondsElapsed ) ) );
        }
    }

    public TagEnum GetContributionType()
    {
        return Config().contributionType;
    }

    /// <summary>
    /// One stage is the discounted cost divided by the stage count, rounded down: 800 over 4 stages
    /// is 200, and 1000 over 3 is 333. The stage count must not be 0.
    /// </summary>
    public int GetContributionAmount()
    {
        return GetConstructionCost() / Config().stages;
    }

    /// <summary>
    /// Applies the WONDER_COST_DISCOUNT percent and truncates: a base of 1000 with a discount of 20
    /// costs 1000 × 0.8 = 800. The discount is read live, so changing it also changes the stage
    /// size of a wonder already part-built.
    /// </summary>
    private int GetConstructionCost()
    {
        return (int)( Config().contributionAmount * ( ( 100.0f - ec.pm.GetTotalStat( TagEnum.WONDER_COST_DISCOUNT ) ) / 100.0f ) );
    }

    private int GetTotalXp()
    {
        return Config().totalXp;
    }

    /// <summary>
    /// Rounded down per stage; for example, 1000 XP over 3 stages gives 333 each.
    /// </summary>
    public int GetStageXp()
    {
        return Config().totalXp / Config().stages;
    }

    /// <summary>
    /// Returns the remaining seconds of the current timed phase, negative once the time has passed,
    /// and 0 outside working and replacing. Example: a work time of 600 started 200 seconds ago
    /// leaves 400.
    /// </summary>
    public double GetJobTimeLeft()
    {
        if ( m_stateMachine.nextState == STATE_WORKING2 )
            return GetWorkTime() - ( Main.getTime() - m_startTime );
        else if ( m_stateMachine.nextState == STATE_REPLACING2 )
        {
            int age = Util.GetAgeRequirement( ec.entityId );
            double replaceTime = GlobalVars.GetWonderReplaceTime( age );
            return replaceTime - ( Main.getTime() - m_startTime );
        }
        else
            return 0;
    }

    /// <summary>
    /// Shifting m_startTime moves the finish time by the same delta: +60 makes GetJobTimeLeft 60
    /// seconds larger, and a negative delta brings the finish closer. The entity is saved so the
    /// new start persists.
    /// </summary>
    public void UpdateJobTime( double delta )
    {
        m_startTime += delta;
        Main.GetInstance().UpdateEntity( ec );
    }

    /// <summary>
    /// True only when the current and next states are both working or both replacing.
    /// </summary>
    public bool IsUpgrading()
    {
        return ( m_stateMachine.currentState == STATE_WORKING2 && m_stateMachine.nextState == STATE_WORKING2 ) ||
               ( m_stateMachine.currentState == STATE_REPLACING2 && m_stateMachine.nextState == STATE_REPLACING2 );
    }

    public double GetWorkTime()
    {
        return Config().workTime;
    }

    /// <summary>
    /// Dispatches by bonus type and does nothing before the wonder is built. Key and amount are
    /// used only by the harvest case, and a bonus type with no case is ignored.
    /// </summary>
    public void ProcessWonderPower( IncomingData id )
    {
        if ( !IsConstructed() )
        {
            return;
        }

        switch ( id.bonusType )
        {
            case TagEnum.wonder_harvest:
                ProcessWonderPowerHarvest( id );
                break;

            case TagEnum.wonder_storage:
                ProcessWonderPowerStorage();
                break;

            case TagEnum.wonder_spell:
                ProcessWonderPowerSpell();
                break;

            case TagEnum.wonder_stat:
                ProcessWonderPowerStat();
                break;

            case TagEnum.wonder_player_stat:
                ProcessWonderPowerPlayerStat();
                break;

            case TagEnum.wonder_resource_generation:
                ProcessWonderPowerResourceGeneration();
                break;

            case TagEnum.wonder_hire_troop:
                ProcessWonderHireTroop();
                break;
        }
    }

    /// <summary>
    /// For each wonder_harvest entry whose key matches, adds a share of an incoming harvest: 200
    /// incoming gold with an entry of 0.1 adds 20, truncated. Several matching entries each add
    /// their own share.
    /// </summary>
    private void ProcessWonderPowerHarvest( IncomingData id )
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_harvest ) )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_harvest ] )
        {
            if ( id.key == s.key )
            {
                int amt = (int)( id.amount * s.amount );
                int resourceAmountCurrent = ec.pm.GetTotalStat( id.key );
                int resourceAmountCurrentMax = ec.pm.GetTotalMaxStat( id.key );
                Analytics.Platform.EarnEvent( "bonus", "wonder", string.Empty, id.key, amt, amt, 0, 0, Tag.GetStringFromTag( ec.entityId ), ec.GetLevel(), 0, 1, resourceAmountCurrent, resourceAmountCurrentMax );

                ec.pm.SimAdd( id.key, amt );

                string text = amt.ToString() + UIMarkup.GetResourceTextIcon( id.key );	
                ec.AddBubbleText( text );
            }
        }
    }

    /// <summary>
    /// Computes the same sum as ProcessWonderPowerHarvest without granting it. Returns 0 when the
    /// config has no harvest bonus or the owner is not constructed.
    /// </summary>
    public int GetWonderHarvestBonus( TagEnum resourceKey, int amount )
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_harvest ) )
        {
            return 0;
        }
        if ( !ec.IsConstructed() )
        {
            return 0;
        }

        int bonus = 0;
        
        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_harvest ] )
        {
            if ( resourceKey == s.key )
            {
                bonus += (int)( amount * s.amount );
            }
        }

        return bonus;
    }

    /// <summary>
    /// Raises the owner's max stats by each storage entry's amount as non-persistent additions,
    /// then dispatches dirty on the player's event manager.
    /// </summary>
    private void ProcessWonderPowerStorage()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_storage ) )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_storage ] )
        {
            ec.GetMaxStats().AddNonPersistent( s.key, (int)s.amount );
        }

        ec.pm.eventMgr.Dispatch( "dirty" );
    }

    /// <summary>
    /// Decides how the troop-hire pick looks. It is enabled only if a constructed mercenary camp
    /// exists, the entry amount is positive, and the camp's first unlocked recipe passes its cap
    /// check. If an earlier failed collection set m_hideDisabledPick, the pick stays hidden while
    /// unavailable. Once the bonus is available, the flag is only cleared, so the pick appears on
    /// the next processing.
    /// </summary>
    private void ProcessWonderHireTroop()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_hire_troop ) )
        {
            return;
        }
        
        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_hire_troop ] )
        {
            int num = (int)s.amount;
            bool show = false;
            EntityController mercCamp = Main.GetInstance().tagQuery.GetOne( TagEnum.mercenary_camp );

            if ( mercCamp != null && mercCamp.IsConstructed() )
            {
                if ( num > 0 && mercCamp.MercenaryCapCheck( mercCamp.GetRecipeUnlocks( mercCamp.GetLevel() )[ 0 ] ) )
                {
                    show = true;
                }
            }
            else
            {
                show = false;
            }


            if ( !m_hideDisabledPick )
            {
                EnsureGuitarPick();
                Util.EnableGameObject( m_guitarPick.gameObject );
                if ( show )
                {
                    m_guitarPick.ShowEnabledBackground();
                }
                else
                {
                    m_guitarPick.ShowDisabledBackground();
                }
            }
            else if ( show )
            {
                m_hideDisabledPick = false;
            }
            else if ( m_guitarPick != null )
            {
                Util.DisableGameObject( m_guitarPick.gameObject );
            }
        }
    }

    /// <summary>
    /// For each mercenary entry, tries the entry's amount of times to deliver a random unlocked
    /// mercenary that passes the camp's cap check, with a bubble per delivery. If none arrive, it
    /// hides the pick and sets m_hideDisabledPick. It shows a message naming the camp, or asking
    /// for one to be built, and returns without starting the cooldown. Non-mercenary keys only log
    /// an error but still start the cooldown.
    /// </summary>
    public void CollectWonderHireTroop()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_hire_troop ) )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_hire_troop ] )
        {
            int num = (int)s.amount;
            bool received = false;

            if ( s.key == TagEnum.mercenary )
            {
                EntityController mercCamp = Main.GetInstance().tagQuery.GetOne( TagEnum.mercenary_camp );
                if ( mercCamp == null )
                {
                    received = false;
                }
                else if ( num > 0 )
                {

                    List<string> mercUnitsAllowed = mercCamp.GetRecipeUnlocks( mercCamp.GetLevel() );
                    for ( int i = 0 ; i < num ; i++ )
                    {
                        int randomIndex = Util.RandomRange( 0, mercUnitsAllowed.Count );
                        if ( mercCamp.IsConstructed() && mercCamp.MercenaryCapCheck( mercUnitsAllowed[ randomIndex ] ) )
                        {
                            mercCamp.DeliverFreeMercenary( mercUnitsAllowed[ randomIndex ] );

                            string text = string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "wonder_received_bonus" ), 1, mercCamp.GetRecipeDisplayName( mercUnitsAllowed[ randomIndex ] ) );
                            ec.AddBubbleText( text );
                            received = true;
                        }
                    }
                }

                if ( received )
                {
                    UpdateDisplay();
                }
                else
                {
                    m_hideDisabledPick = true;
                    if ( m_guitarPick != null )
                    {
                        Util.DisableGameObject( m_guitarPick.gameObject );
                        if ( mercCamp != null )
                        {
                            GlobalMessage.Add( string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "wonder_troop_hire_error" ), mercCamp.GetDisplayName() ) );
                        }
                        else
                        {
                            GlobalMessage.Add( string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "goody_mercs_build" ) ) );
                        }
                    }
                    return;
                }
            }
            else
            {
                DBG.Log( "Only mercenaries can be hired at this time.", DBG.LogSeverity.ERROR );
            }

            if ( m_guitarPick != null )
            {
                Util.DisableGameObject( m_guitarPick.gameObject );
            }

            // Setting m_bonusStartTime starts the cooldown that OnCooldown and FixedUpdate
            // measure. The player model is saved only when something was delivered.
            m_bonusStartTime = Main.getTime();
            Main.GetInstance().UpdateEntity( ec );
            if ( received )
            {
                Main.GetInstance().SavePlayerModel();
            }
        }
    }

    /// <summary>
    /// An entry is available while the player holds fewer of that spell than its amount; for
    /// example, an amount of 2 with 1 held leaves 1 to collect. Pick handling and
    /// m_hideDisabledPick follow the same pattern as ProcessWonderHireTroop.
    /// </summary>
    private void ProcessWonderPowerSpell()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_spell ] )
        {
            int num = (int)s.amount - SpellMgr.instance.GetSpellCount( s.key );

            bool show = false;
            if ( num > 0 )
            {
                show = true;
            }

            if ( !m_hideDisabledPick )
            {
                EnsureGuitarPick();
                Util.EnableGameObject( m_guitarPick.gameObject );
                if ( show )
                {
                    m_guitarPick.ShowEnabledBackground();
                }
                else
                {
                    m_guitarPick.ShowDisabledBackground();
                }
            }
            else if ( show )
            {
                m_hideDisabledPick = false;
            }
            else if ( m_guitarPick != null )
            {
                Util.DisableGameObject( m_guitarPick.gameObject );
            }
        }
    }

    /// <summary>
    /// Tops each spell up to its entry amount; for example, an amount of 3 with 1 held adds 2 and
    /// shows a bubble with 2. If nothing can be added, the pick is hidden and m_hideDisabledPick is
    /// set. A cap message is shown when the pick existed, and the method returns without starting
    /// the cooldown.
    /// </summary>
    public void CollectWonderPowerSpell()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) )
        {
            return;
        }

        bool dirty = false;

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_spell ] )
        {
            int num = (int)s.amount - SpellMgr.instance.GetSpellCount( s.key );

            for ( int i = 0 ; i < num ; i++ )
            {
                SpellMgr.instance.AddToSpellInventory( s.key );
                dirty = true;
            }

            if ( dirty )
            {
                string text = string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "wonder_received_bonus" ), num, SpellConfig.Get( s.key ).GetDisplayName() );
                ec.AddBubbleText( text );
                UpdateDisplay();
            }
            else
            {
                m_hideDisabledPick = true;
                if ( m_guitarPick != null )
                {
                    Util.DisableGameObject( m_guitarPick.gameObject );
                    GlobalMessage.Add( string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "wonder_spell_cap_error" ), SpellConfig.Get( ( s.key ) ).GetDisplayName() ) );
                }
                return;
            }
        }

        if ( m_guitarPick != null )
        {
            Util.DisableGameObject( m_guitarPick.gameObject );
        }

        m_bonusStartTime = Main.getTime();
        Main.GetInstance().UpdateEntity( ec );
        if ( dirty )
        {
            Main.GetInstance().SavePlayerModel();
        }
    }

    /// <summary>
    /// isMax entries raise the owner's max stats. Others raise the wonder's own stats, which
    /// GetRange, GetSlow and the heal and pulse getters read.
    /// </summary>
    private void ProcessWonderPowerStat()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_stat ) )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_stat ] )
        {
            if ( s.isMax )
            {
                ec.GetMaxStats().AddNonPersistent( s.key, (int)s.amount );
            }
            else
            {
                m_stats.AddNonPersistent( s.key, (int)s.amount );
            }
        }
    }

    /// <summary>
    /// Adds each entry to the player's stats non-persistently; RemoveWonderPowerPlayerStat
    /// subtracts the same amounts when the wonder is destroyed.
    /// </summary>
    private void ProcessWonderPowerPlayerStat()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_player_stat ) )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_player_stat ] )
        {
            ec.pm.AddNonPersistent( s.key, (int)s.amount );
        }
    }

    /// <summary>
    /// Sums the road bonus entries of a built wonder, or returns 0 otherwise; AddWonderRoadBonus
    /// and RemoveWonderRoadBonus apply and undo the same amounts on the player model.
    /// </summary>
    public int GetWonderRoadBonus()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_road_bonus ) )
        {
            return 0;
        }
        if ( !IsConstructed() )
        {
            return 0;
        }
        
        int bonus = 0;
        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_road_bonus ] )
        {
            bonus += (int)s.amount;
        }

        return bonus;
    }

    public void AddWonderRoadBonus()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_road_bonus ) )
        {
            return;
        }
        if ( !IsConstructed() )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_road_bonus ] )
        {
            ec.pm.AddNonPersistent( s.key, (int)s.amount );
        }
    }

    public void RemoveWonderRoadBonus()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_road_bonus ) )
        {
            return;
        }
        if ( !IsConstructed() )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_road_bonus ] )
        {
            ec.pm.SubtractNonPersistent( s.key, (int)s.amount );
        }
    }

    /// <summary>
    /// Unlike spell and troop hire, there is no availability check here: the pick is created if
    /// needed and shown, and CanHarvest decides whether tapping it collects.
    /// </summary>
    private void ProcessWonderPowerResourceGeneration()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_resource_generation ) )
        {
            return;
        }

        EnsureGuitarPick();
        Util.EnableGameObject( m_guitarPick.gameObject );
    }

    /// <summary>
    /// A tap-to-finish wonder is always harvestable. Otherwise the pick must be active, and spell
    /// or troop-hire configs then allow harvesting outright. Resource generation allows it for
    /// collectibles, for troops only while population is at most capacity, and for other resources
    /// when the player can hold more. The first collectible or troop entry decides; other entries
    /// that cannot be held fall through to the next entry.
    /// </summary>
    public bool CanHarvest()
    {
        if ( m_stateMachine.currentState == STATE_TAP_TO_FINISH2 )
            return true;

        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_resource_generation ) &&
            !Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) &&
            !Config().wonderBonuses.ContainsKey( TagEnum.wonder_hire_troop ) )
        {
            return false;
        }

        if ( m_guitarPick && m_guitarPick.gameObject.activeSelf )
        {
            if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) )
            {
                return true;
            }


            if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_hire_troop ) )
            {
                return true;
            }

            foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_resource_generation ] )
            {
                if ( s.key == TagEnum.COLLECTIBLE )
                {
                    return true;
                }
                else if ( s.key == TagEnum.TROOPS )
                {
                    if ( Main.GetInstance().troopMgr.GetTotalTroopPopulation() <= Main.GetInstance().troopMgr.GetTroopCapacity() )
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if ( ec.pm.CanHoldMoreResource( s.key ) )
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Looser than CanHarvest: any active pick, or the tap-to-finish phase, makes a tap harvest,
    /// even when storage or troop capacity is full.
    /// </summary>
    public bool ShouldHarvestOnTap()
    {
        if ( m_stateMachine.currentState == STATE_TAP_TO_FINISH2 )
            return true;

        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_resource_generation ) &&
            !Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) &&
            !Config().wonderBonuses.ContainsKey( TagEnum.wonder_hire_troop ) )
        {
            return false;
        }

        if ( m_guitarPick && m_guitarPick.gameObject.activeSelf )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the first resource generation key, or NULL when the config lacks that bonus or its
    /// list is empty.
    /// </summary>
    public TagEnum GetHarvestResourceType()
    {
        if ( Config().wonderBonuses.ContainsKey( TagEnum.wonder_resource_generation ) )
        {
            if ( Config().wonderBonuses[ TagEnum.wonder_resource_generation ].Count > 0 )
            {
                return Config().wonderBonuses[ TagEnum.wonder_resource_generation ][ 0 ].key;
            }
        }
        return TagEnum.NULL;
    }

    /// <summary>
    /// Resources and collectibles scale with age beyond 4, never below one times the amount: 50 at
    /// age 6 gives 50 × 2 = 100, and at age 3 gives 50 × 1. Troop entries instead queue amount ×
    /// age troops, for example 2 × 5 = 10, which FixedUpdate spawns one per call. The bubble shows
    /// resourceExtra, the amount minus what SimAdd returned.
    /// </summary>
    public void CollectWonderPowerResourceGeneration()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_resource_generation ) )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_resource_generation ] )
        {
            if ( s.key == TagEnum.COLLECTIBLE )
            {
                int numCollectibles = (int)( s.amount * Math.Max(1, ( ec.pm.GetAge() - 4 ) ) );
                for ( int i = 0 ; i < numCollectibles ; i++ )
                {
                    Collectible.GiveRandomCollectible( false, null );
                }
            }
            else if ( s.key == TagEnum.TROOPS )
            {
                // The queue is reset, so a new collection replaces any troops still waiting rather
                // than adding to them.
                if ( m_troops == null )
                {
                    m_troops = new List<TagEnum>();
                }
                else
                {
                    m_troops.Clear();
                }

                TagEnum troopType = s.rewardType;
                int numTroops = (int)s.amount;
                int age = ec.pm.GetAge();
                int total = numTroops * age;

                for ( int i = 0 ; i < total ; i++ )
                {
                    m_troops.Add( troopType );
                }
            }
            else
            {
                int amt = (int)( s.amount * Math.Max(1, ( ec.pm.GetAge() - 4 ) ) );
                int resourceExtra = amt - ec.pm.SimAdd( s.key, amt );
                int resourceAmountCurrent = ec.pm.GetTotalStat( s.key );
                int resourceAmountCurrentMax = ec.pm.GetTotalMaxStat( s.key );
                Analytics.Platform.EarnEvent( "harvest", "wonder", string.Empty, s.key, amt, amt, 0, 0, Tag.GetStringFromTag( ec.entityId ), ec.GetLevel(), 0, 1, resourceAmountCurrent, resourceAmountCurrentMax );

                string text = NumericFormatter.ToDelimitedString( resourceExtra ) + UIMarkup.GetResourceTextIcon( s.key );
                ec.AddBubbleText( text );
            }
        }

        // Compares entityId, rather than the tag checked elsewhere, to switch the terracotta art
        // to activated.
        if ( ec.entityId == TagEnum.wonder_terra_cotta_army )
        {
            ec.display.changeState( "activated", false, true );
        }

        if ( m_guitarPick != null )
        {
            Util.DisableGameObject( m_guitarPick.gameObject );
        }

        // This path always starts the cooldown, even when storage was full, and hides the pick
        // until FixedUpdate re-arms it.
        m_bonusStartTime = Main.getTime();
        Main.GetInstance().UpdateEntity( ec );
    }

    /// <summary>
    /// Must run once before Reset and before any phase query, since it creates the buff-target
    /// list, caches the overlay and builds the state machine.
    /// </summary>
    public void InitOnceOnCreateNew()
    {
        m_buffedTargets = new List<EntityController>();
        m_overlay = ec.GetOverlayComponent();
        InitStateMachine();
    }

    /// <summary>
    /// Creates the hidden range circle that Select, Unselect and OnAddedToSimulation scale and
    /// toggle whenever range is positive.
    /// </summary>
    public void InitRangeRadiusGraphic()
    {
        m_rangeRadiusGraphic = Util.AttachRangeRadiusToGameObject( ec );
        m_rangeRadiusGraphic.SetActive( false );
    }

    /// <summary>
    /// Registers handlers for the six phases by index. Index 0 handlers set up the display and bars
    /// for a phase, index 2 handlers check the timed phases for completion, and the index 1 handler
    /// for tap-to-finish hides the finish pick. The final line leaves construction as the next
    /// state until Reset or LoadObject sets another.
    /// </summary>
    private void InitStateMachine()
    {
        m_stateMachine = new StateMachine2( 6 );

        m_stateMachine.register( STATE_IDLE2, 0, () =>
        {
            UpdateDisplay();
        } );

        m_stateMachine.register( STATE_CONSTRUCTION2, 0, () =>
        {
            UpdateDisplay();
            if ( Main.GetInstance().IsAtPeacefulHome() )
            {
                m_overlay.SetProgressBarActive( false );
                m_overlay.SetProgressBarActive( true, TagEnum.progress_bar_wonder );
                m_overlay.SetProgressBarIcon( "upgrade", "isSpriteSmall" );
            }
        } );

        m_stateMachine.register( STATE_WORKING2, 0, () =>
        {
            UpdateDisplay();
            if ( Main.GetInstance().IsAtPeacefulHome() )
            {
                m_overlay.SetProgressBarActive( false, TagEnum.progress_bar_wonder );
                m_overlay.SetProgressBarActive( true );
                m_overlay.SetProgressBarWorkers( ec );
                m_overlay.SetProgressBarIcon( "upgrade", "isSpriteSmall" );
            }
        } );

        // Work ends once the work time has passed since m_startTime or a buy-through was paid. The
        // flag is cleared before FinishWork, so one payment finishes one stage.
        m_stateMachine.register( STATE_WORKING2, 2, () =>
        {
            if ( Main.getTime() - m_startTime >= GetWorkTime() || m_buyThroughFlag )
            {
                if ( m_buyThroughFlag )
                    m_buyThroughFlag = false;

                FinishWork();
            }
        } );

        m_stateMachine.register( STATE_FINISHED2, 0, () =>
        {
            UpdateDisplay();
        } );

        // Hides both progress bars, then creates the finish pick if needed and shows it; the index
        // 1 handler hides it again.
        m_stateMachine.register( STATE_TAP_TO_FINISH2, 0, () =>
        {
            m_overlay.SetProgressBarActive( false );
            m_overlay.SetProgressBarActive( false, TagEnum.progress_bar_wonder );
            EnsureFinishPick();
            Util.EnableGameObject( m_finishPick.gameObject );
        } );
        m_stateMachine.register( STATE_TAP_TO_FINISH2, 1, () =>
        {
            DBG.Assert( m_finishPick != null, "" );
            Util.DisableGameObject( m_finishPick.gameObject );
        } );

        m_stateMachine.register( STATE_REPLACING2, 0, () =>
        {
            UpdateDisplay();

            m_overlay.SetProgressBarActive( true );
            m_overlay.SetProgressBarWorkers( ec );
            m_overlay.SetProgressBarIcon( "upgrade", "isSpriteSmall" );
        } );

        // The replace time is looked up by the wonder's age each time. Either the elapsed time or
        // a paid buy-through leads to FinishReplace and the tap-to-finish phase.
        m_stateMachine.register( STATE_REPLACING2, 2, () =>
        {                
            int age = Util.GetAgeRequirement( ec.entityId );
            double replaceTime = GlobalVars.GetWonderReplaceTime( age );
            if ( Main.getTime() - m_startTime >= replaceTime || m_buyThroughFlag )
            {
                if ( m_buyThroughFlag )
                    m_buyThroughFlag = false;

                FinishReplace();
            }
        } );

        m_stateMachine.nextState = STATE_CONSTRUCTION2;
    }

    /// <summary>
    /// The tap-to-finish pick is separate from the harvest pick and always uses the treasure icon.
    /// </summary>
    private void EnsureFinishPick()
    {
        if ( m_finishPick == null )
        {
            m_finishPick = Util.AttachGuitarpickToGameObject( ec, GuitarPick.Icon.Treasure );
        }
    }

    public int GetSlow()
    {
        return m_stats.Get( TagEnum.SLOW );
    }

    /// <summary>
    /// Slow applies only once the wonder is built, using the SLOW stat from GetSlow.
    /// </summary>
    public bool ShouldSlow()
    {
        return IsConstructed();
    }

    /// <summary>
    /// Unbuilt wonders that are not being replaced get a stages bar. During work the stage already
    /// paid for is not shown yet, so two paid stages while working display as 1. Every config bonus
    /// then adds a row unless it is hidden: colosseum defender keys, storage and spell bonuses,
    /// RANGE, and entries without a description.
    /// </summary>
    public void FillInfoBarDataList( List<InfoBarData> infoBarDataList )
    {
        if ( !IsConstructed() && m_stateMachine.nextState != STATE_REPLACING2 )
        {
            InfoBarData infoBarData;
            infoBarData = new InfoBarData();
            infoBarData.max = NumStages();
            int numStagesAppeared = NumStagesComplete();
            if ( IsUpgrading() )
                numStagesAppeared--;
            infoBarData.current = numStagesAppeared;
            infoBarData.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc( "wonder_stages" );
            infoBarData.title = infoBarData.current + "/" + infoBarData.max;
            infoBarData.spriteId = "icon_wonder_stages";
            infoBarDataList.Add( infoBarData );
        }

        foreach ( List<WonderBonus> aList in Config().wonderBonuses.Values )
        {
            foreach ( WonderBonus s in aList )
            {
                string keyString = Tag.GetStringFromTag( s.key );
                bool cond = !( ( ec.HasTag( TagEnum.wonder_colosseum ) && keyString.ToLower().Contains( "defender" ) )
                           || s.bonusType == TagEnum.wonder_storage
                           || s.key == TagEnum.RANGE
                           || s.bonusType == TagEnum.wonder_spell
                           || s.description == string.Empty );
                if ( cond )
                {
                    string infoBarString = s.amount.ToString();

                    // Formatting depends on bonus type. Harvest amounts are fractions shown as
                    // percents, so 0.25 becomes +25%, and road bonuses are already percents.
                    // Boost, slow and heal stats are percents, with a minus for time keys other
                    // than harvest ones. A battle pulse shows as a time. Player stats show a minus
                    // for discounts. Resource generation shows the age-scaled amount.
                    if ( s.bonusType == TagEnum.wonder_harvest )
                    {
                        infoBarString = "+" + ( s.amount * 100.0f ).ToString() + "%";
                    }
                    else if ( s.bonusType == TagEnum.wonder_road_bonus )
                    {
                        infoBarString = "+" + s.amount.ToString() + "%";
                    }
                    else if ( s.bonusType == TagEnum.wonder_stat )
                    {
                        if ( keyString.Contains( "boost" ) || s.key == TagEnum.SLOW || s.key == TagEnum.wonder_heal )
                        {
                            if ( keyString.Contains( "time" ) && !keyString.Contains( "harvest" ) )
                                infoBarString = "-" + s.amount.ToString() + "%";
                            else
                                infoBarString = "+" + s.amount.ToString() + "%";
                        }
                        else if ( s.key == TagEnum.wonder_battle_pulse )
                        {
                            infoBarString = UIMarkup.GetTimeString( s.amount );
                        }
                    }
                    else if ( s.bonusType == TagEnum.wonder_player_stat )
                    {
                        if ( s.key != TagEnum.COLLECTIBLES )
                        {
                            if (keyString.Contains("DISCOUNT"))
                                infoBarString = "-";
                            else
                                infoBarString = "+";
                            infoBarString = infoBarString + s.amount.ToString() + "%";
                        }
                        else
                        {
                            infoBarString = "+" + s.amount.ToString();
                        }
                    }
                    else if ( s.bonusType == TagEnum.wonder_hire_troop )
                    {
                        infoBarString = "+" + s.amount.ToString();
                    }
                    else if ( s.bonusType == TagEnum.wonder_resource_generation )
                    {
                        // Uses the same age scaling as CollectWonderPowerResourceGeneration,
                        // reading the age from Main's player model.
                        int numResources = (int)s.amount * System.Math.Max( 1, ( Main.GetInstance().pm.GetAge() - 4 ) );
                        infoBarString = "+" + NumericFormatter.ToDelimitedString( numResources );
                    }
                    
                    InfoBarData infoBarData;
                    infoBarData = new InfoBarData();
                    infoBarData.subtitle = LocMgr.instance.Get( s.description, s.descriptionID );
                    infoBarData.title = infoBarString;
                    // The sprite defaults to the time-bonus icon and is overridden for gold, hit
                    // point, loot, heal, slow, harvest-time and mercenary keys.
                    infoBarData.spriteId = "icon_action_time_bonus";
                    if ( s.key == TagEnum.GOLD || s.key == TagEnum.TOLL_BONUS )
                        infoBarData.spriteId = "icon_action_gold";
                    else if (s.key == TagEnum.DEFENDER_HEALTH_BONUS || s.key == TagEnum.boost_barracks_hitpoints || s.key == TagEnum.boost_castle_hitpoints || s.key == TagEnum.TECH_TROOP_HITPOINT_BONUS)
                        infoBarData.spriteId = "icon_action_hitpoints";
                    else if (s.key == TagEnum.boost_gather_amount || s.key == TagEnum.TECH_COST_DISCOUNT || s.key == TagEnum.UNIT_UPGRADE_DISCOUNT || s.key == TagEnum.LOOT_REFUND || s.key == TagEnum.STEALING_BONUS || s.key == TagEnum.COLLECTIBLES)
                        infoBarData.spriteId = "icon_action_chest";
                    else if ( s.key == TagEnum.wonder_heal )
                        infoBarData.spriteId = "icon_action_healing";
                    else if ( s.key == TagEnum.SLOW )
                        infoBarData.spriteId = "icon_action_slows";
                    else if ( s.key == TagEnum.boost_harvest_time )
                        infoBarData.spriteId = "icon_action_food";
                    else if ( s.key == TagEnum.mercenary )
                        infoBarData.spriteId = "icon_action_troop_type_b";
                    infoBarDataList.Add( infoBarData );
                }
            }
        }
    }

    /// <summary>
    /// There is no notification before the first-time tutorial stat reaches 1. After that, only a
    /// timed work or replace phase has one, and GetLocalNotification passes GetJobTimeLeft as its
    /// time.
    /// </summary>
    public bool HasLocalNotification()
    {
        if ( Main.GetInstance().pm.GetTotalStat( TagEnum.STAT_FTUE_INITIAL_FINISHED ) < 1 )
        {
            return false;
        }
        return IsUpgrading();
    }

    public LocalNotification GetLocalNotification()
    {
        return LocalNotificationFactory.Instance.CreateNotification( Main.GetInstance().miscMessagesMgr.GetWithLoc( "notification_wonder_title" ),
                                        string.Format( Main.GetInstance().miscMessagesMgr.GetWithLoc( "notification_wonder_body" ), ec.GetDisplayName() ),
                                        GetJobTimeLeft() );
    }

    /// <summary>
    /// Saves the contributed total as a plain string and both start times with the invariant
    /// culture, so they parse the same in any locale. It also saves the troop queue when one
    /// exists, and nextState mapped to its string name; currentState is not saved.
    /// </summary>
    public object GetSaveObject()
    {
        Dictionary<string, object> objDict = new Dictionary<string, object>();

        objDict[ "m_resourcesContributed" ] = m_resourcesContributed.Get( ref contributedCoefficients ).ToString();
        objDict[ "m_startTime" ] = m_startTime.ToString(CultureInfo.InvariantCulture);
        objDict[ "m_bonusStartTime" ] = m_bonusStartTime.ToString(CultureInfo.InvariantCulture);

        if ( m_troops != null )
        {
            objDict[ "m_troops" ] = Util.Convert2FastSerializableList( m_troops );
        }

        if ( m_stateMachine.nextState == STATE_IDLE2 )
        {
            objDict[ "nextState" ] = STATE_IDLE;
        }
        else if ( m_stateMachine.nextState == STATE_CONSTRUCTION2 )
        {
            objDict[ "nextState" ] = STATE_CONSTRUCTION;
        }
        else if ( m_stateMachine.nextState == STATE_WORKING2 )
        {
            objDict[ "nextState" ] = STATE_WORKING;
        }
        else if ( m_stateMachine.nextState == STATE_FINISHED2 )
        {
            objDict[ "nextState" ] = STATE_FINISHED;
        }
        else if ( m_stateMachine.nextState == STATE_TAP_TO_FINISH2 )
        {
            objDict[ "nextState" ] = STATE_TAP_TO_FINISH;
        }
        else if ( m_stateMachine.nextState == STATE_REPLACING2 )
        {
            objDict[ "nextState" ] = STATE_REPLACING;
        }

        return objDict;
    }

    /// <summary>
    /// Reverses GetSaveObject. m_startTime and m_bonusStartTime are read without a key check, so
    /// both must be present. A missing total or troop queue keeps the current value, and an unknown
    /// state name leaves nextState unchanged. ReenterCurrentState runs once the state is restored.
    /// </summary>
    public void LoadObject( object obj )
    {
        Dictionary<string, object> objDict = obj as Dictionary<string, object>;

        if ( objDict.ContainsKey( "m_resourcesContributed" ) )
        {
            m_resourcesContributed.Set( ref contributedCoefficients, Convert.ToInt32( objDict[ "m_resourcesContributed" ] ) );
        }
        m_startTime = Util.ParseSavedDouble( (string)objDict[ "m_startTime" ] );
        m_bonusStartTime = Util.ParseSavedDouble( (string)objDict[ "m_bonusStartTime" ] );
        if ( objDict.ContainsKey( "m_troops" ) )
        {
            m_troops = new List<TagEnum>();
            m_troops = objDict[ "m_troops" ] as List<TagEnum>;
        }

        if ( objDict.ContainsKey( "nextState" ) )
        {
            string state = Convert.ToString( objDict[ "nextState" ] );
            if ( state == STATE_IDLE )
            {
                m_stateMachine.nextState = STATE_IDLE2;
            }
            else if ( state == STATE_CONSTRUCTION )
            {
                m_stateMachine.nextState = STATE_CONSTRUCTION2;
            }
            else if ( state == STATE_WORKING )
            {
                m_stateMachine.nextState = STATE_WORKING2;
            }
            else if ( state == STATE_FINISHED )
            {
                m_stateMachine.nextState = STATE_FINISHED2;
            }
            else if ( state == STATE_TAP_TO_FINISH )
            {
                m_stateMachine.nextState = STATE_TAP_TO_FINISH2;
            }
            else if ( state == STATE_REPLACING )
            {
                m_stateMachine.nextState = STATE_REPLACING2;
            }
        }
        m_stateMachine.ReenterCurrentState();
    }

    /// <summary>
    /// Refreshes the art in every world, but resumes the citizen job for working or replacing only
    /// at the peaceful home.
    /// </summary>
    public void OnNewWorldWakeup()
    {
        UpdateDisplay();

        if ( !Main.GetInstance().IsAtPeacefulHome() )
            return;
            
        if ( m_stateMachine.nextState == STATE_WORKING2 || m_stateMachine.nextState == STATE_REPLACING2 )
        {
            Main.GetInstance().citizenManager.ContinueCitizenJob( ec );
        }
    }

    /// <summary>
    /// Rechecks town hall connections after a move and saves the entity only when asked.
    /// </summary>
    public void OnMoveComplete( bool saveEntity )
    {
        if ( Util.GetCurrentWorldTownHall() != null )
            Util.GetCurrentWorldTownHall().CheckTownHallConnections( true );

        if ( saveEntity )
        {
            Main.GetInstance().UpdateEntity( ec );
        }
    }

    /// <summary>
    /// XP is added as a non-persistent player stat; the bubble appears only when FinishWork passes
    /// true.
    /// </summary>
    private void ProcessXP( int amount, bool showMsg = false )
    {
        ec.pm.AddNonPersistent( TagEnum.XP, amount );
        if ( showMsg )
        {
            string text = NumericFormatter.ToDelimitedString( amount ) + UIMarkup.xpIcon;
            ec.AddBubbleText( text );
        }
    }

    /// <summary>
    /// Carries a bonus type for ProcessWonderPower; key and amount matter only for wonder_harvest,
    /// so the other callers pass NULL and 0.
    /// </summary>
    public struct IncomingData
    {
        public TagEnum bonusType;
        public TagEnum key;
        public int amount;

        public IncomingData( TagEnum bonusType, TagEnum key, int amount )
        {
            this.bonusType = bonusType;
            this.key = key;
            this.amount = amount;
        }
    }

    /// <summary>
    /// Builds the chosen wonder at this one's position and destroys this one, first charging the
    /// age-based replace cost when asked. A built wonder leads to a timed or instant replacement.
    /// An unbuilt wonder leads to StartChange with its whole completed stages carried over; for
    /// example, 3 stages of 200 set 600 on the new wonder. The new wonder is added and inserted
    /// before DestroyMe runs.
    /// </summary>
    public void ReplaceWonder( TagEnum type, bool take_resources = false, bool instant = false )
    {
        if ( take_resources )
        {
            int age = Util.GetAgeRequirement( ec.entityId );
            TagEnum resourceType = GlobalVars.WONDER_REPLACE_COST_TYPE;
            int resourceAmount = GlobalVars.GetWonderReplaceCostAmount( age );
            int resourceAmountCurrent = ec.pm.GetTotalStat( resourceType );
            int resourceAmountCurrentMax = ec.pm.GetTotalMaxStat( GetContributionType() );
            Analytics.Platform.SpendEvent( "replace", "building", "wonder", resourceType, resourceAmount, Tag.GetStringFromTag( ec.entityId ), 0, 1, resourceAmountCurrent, resourceAmountCurrentMax );
            ec.pm.SimSubtract( resourceType, resourceAmount );
        }

        EntityController newWonder = GameObjectFactory.CreateEntityByConfig( type, ec.pm );

        newWonder.ForcePosition( ec.isobody.position );

        if ( ec.IsConstructed() )
        {
            if ( instant )
                newWonder.InstantWonderReplace();
            else
                newWonder.StartReplace();
        }
        else
        {
            newWonder.StartChange();
            newWonder.SetContributedResources( ec.NumStagesComplete() * ec.GetContributionAmount() );
        }

        Main.GetInstance().AddToSimulation( newWonder );
        Main.GetInstance().InsertEntity( newWonder );

        DestroyMe();
    }

    /// <summary>
    /// Finishes a replacement immediately. nextState becomes finished first so the three
    /// harvestable powers pass IsConstructed, and m_noxp stops stage XP from being replayed when
    /// the wonder is added. Storage, stat and player-stat bonuses are left to OnAddedToSimulation.
    /// </summary>
    public void InstantWonderReplace()
    {
        m_stateMachine.nextState = STATE_FINISHED2;

        ParticleEffectsMgr.instance.Play( TagEnum.fireworks, ec );
        AudioMgr.Play( TagEnum.fireworks );

        ProcessWonderPower( new IncomingData( TagEnum.wonder_spell, TagEnum.NULL, 0 ) );
        ProcessWonderPower( new IncomingData( TagEnum.wonder_resource_generation, TagEnum.NULL, 0 ) );
        ProcessWonderPower( new IncomingData( TagEnum.wonder_hire_troop, TagEnum.NULL, 0 ) );

        m_noxp = true;
    }

    /// <summary>
    /// A finished replacement stops the citizen job and waits for a tap, as a finished construction
    /// does.
    /// </summary>
    private void FinishReplace()
    {
        Main.GetInstance().citizenManager.StopCitizenJob( ec );
        m_stateMachine.nextState = STATE_TAP_TO_FINISH2;

        Main.GetInstance().UpdateEntity( ec );
    }

    /// <summary>
    /// Recomputes the gem price from the full replace time and checks the balance again, since the
    /// popup callback runs later. On success it pays, hides both bars, stops the citizen job and
    /// calls the owner's CompleteResearch(true).
    /// </summary>
    private void BuyThroughReplace()
    {
        int age = Util.GetAgeRequirement( ec.entityId );
        int timeCost = BuyoutCalculator.ConvertTimeToGems( GlobalVars.GetWonderReplaceTime( age ), false );
        int resourceAmountCurrent = ec.pm.GetTotalStat( TagEnum.GEMS );
        int resourceAmountCurrentMax = 0;

        if ( resourceAmountCurrent < timeCost )
        {
            WinMgr.GetInstance().NotEnoughCrowns();
            return;
        }
        else
        {
            Analytics.Platform.SpendEvent( "finish_replace", "wonder", string.Empty, TagEnum.GEMS, timeCost, Tag.GetStringFromTag( ec.entityId ), 1, 1, resourceAmountCurrent, resourceAmountCurrentMax );

            ec.pm.SimSubtract( TagEnum.GEMS, timeCost );
            m_overlay.SetProgressBarActive( false );
            m_overlay.SetProgressBarActive( false, TagEnum.progress_bar_wonder );
            Main.GetInstance().citizenManager.StopCitizenJob( ec );
            ec.CompleteResearch(true);
            UpdateDisplay();
        }
    }

    /// <summary>
    /// Undoes what outlasts the entity: the terracotta army if it is active, and, for a built
    /// wonder, its player-stat bonuses and spells. Only then is the object deleted and removed from
    /// the simulation.
    /// </summary>
    private void DestroyMe()
    {
        if ( ec.GetTagComponent().HasTag( TagEnum.wonder_terra_cotta_army ) && ec.display.GetState() == "activated" )
            ec.RemoveTerraCottaArmy();

        if ( ec.IsConstructed() )
        {
            RemoveWonderPowerPlayerStat();
            RemoveWonderSpell();
        }

        Main.GetInstance().DeleteGameObject( ec );
        Main.GetInstance().RemoveFromSimulation( ec );
    }

    private void RemoveWonderPowerPlayerStat()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_player_stat ) )
        {
            return;
        }

        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_player_stat ] )
        {
            ec.pm.SubtractNonPersistent( s.key, (int)s.amount );
        }
    }

    /// <summary>
    /// Removes every held copy of each configured spell and saves the player model if anything was
    /// removed.
    /// </summary>
    private void RemoveWonderSpell()
    {
        if ( !Config().wonderBonuses.ContainsKey( TagEnum.wonder_spell ) )
        {
            return;
        }

        bool dirty = false;
        foreach ( WonderBonus s in Config().wonderBonuses[ TagEnum.wonder_spell ] )
        {
            int num = SpellMgr.instance.GetSpellCount( s.key );

            for ( int i = 0 ; i < num ; i++ )
            {
                SpellMgr.instance.RemoveSpell( s.key );
                dirty = true;
            }
        }

        if ( dirty )
        {
            Main.GetInstance().SavePlayerModel();
        }
    }

    private EntityController ec;
    private StateMachine2 m_stateMachine;
    private StatsHelper2 m_stats;
    private FuzzedInt m_resourcesContributed;
    /// <summary>
    /// Start of the current timed work or replace phase in Main.getTime() seconds; UpdateJobTime
    /// shifts it.
    /// </summary>
    private double m_startTime;
    /// <summary>
    /// Set by DoJobBuyThrough and cleared by the timed handlers when they act on it.
    /// </summary>
    private bool m_buyThroughFlag;
    /// <summary>
    /// Battle heal timing: m_battleTimer counts fixed steps while the wonder is built away from
    /// home, and m_lastBattleTick holds the timer's value at the last pulse.
    /// </summary>
    private double m_lastBattleTick;
    private double m_battleTimer;
    /// <summary>
    /// Time of the last collection; the cooldown runs from here.
    /// </summary>
    private double m_bonusStartTime;
    /// <summary>
    /// String names used only in the save data. The integer versions below are the state machine's
    /// indices, and GetSaveObject and LoadObject map between the two.
    /// </summary>
    private static string STATE_IDLE = "state_idle";
    private static string STATE_CONSTRUCTION = "state_construction";
    private static string STATE_WORKING = "state_working";
    private static string STATE_FINISHED = "state_finished";
    private static string STATE_TAP_TO_FINISH = "state_tap_to_finish";
    private static string STATE_REPLACING = "state_replacing";
    private static int STATE_IDLE2 = 0;
    private static int STATE_CONSTRUCTION2 = 1;
    private static int STATE_WORKING2 = 2;
    private static int STATE_FINISHED2 = 3;
    private static int STATE_TAP_TO_FINISH2 = 4;
    private static int STATE_REPLACING2 = 5;
    private Overlay m_overlay;
    private GameObject m_rangeRadiusGraphic;
    /// <summary>
    /// m_guitarPick is the harvest pick for collectable bonuses; m_finishPick is the separate
    /// tap-to-finish pick.
    /// </summary>
    private GuitarPickController m_guitarPick;
    private GuitarPickController m_finishPick;
    /// <summary>
    /// Troops queued by a troop collection, spawned one at a time by CreateTroop and saved with the
    /// wonder.
    /// </summary>
    private List<TagEnum> m_troops;
    /// <summary>
    /// Set when a change or replace starts, so OnAddedToSimulation skips the stage XP replay.
    /// </summary>
    private bool m_noxp;
    /// <summary>
    /// Set when a collection delivered nothing; it keeps the pick hidden until a Process call finds
    /// the bonus available again.
    /// </summary>
    private bool m_hideDisabledPick;
    /// <summary>
    /// Targets lit by ShowBuffEffect, kept until HideBuffEffect stops them.
    /// </summary>
    private List<EntityController> m_buffedTargets;
}
