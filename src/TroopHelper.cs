/*
 * Holds the combat state of one EntityController: stats loaded from TroopConfig when the troop
 * enters the simulation, health after armor and protection, timed buffs, and the current target.
 * Each FixedUpdate advances an internal clock and runs the active state-machine helper, either
 * home or away, as switched by SetAttackMode and SetHomeMode. When no target is held it starts a
 * search, and it expires buffs whose duration has run on that clock. Searches read Main's tagQuery
 * and consult AttackLimiter. The healer search runs as a coroutine across fixed updates, while the
 * other searches finish within the same call.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Pathfinding;
using System;
using System.Linq;

[System.Serializable]
public class TroopHelper
{

	/// <summary>
	/// The troop entity this helper serves; every method reads tags, position and the player model
	/// through it, so the constructor must set it before any other call.
	/// </summary>
	public EntityController ec;

	private int m_upgradeLevel;

	/// <summary>
	/// Level used as the TroopConfig lookup key; OnAddedToSimulation sets it from ec.GetLevel().
	/// </summary>
	public int upgradeLevel
	{
		get
		{
			return m_upgradeLevel;
		}
		set
		{
			m_upgradeLevel = value;
		}
		
	}

	public bool isMeleeUnit;

	public float attackSpeed = 1.0f;
	public float attackRadius = 5.0f;
	public float damage = 5.0f;
	public float health;
	public float maxHealth;
	public const bool DIES = true; // all troops die
	public const bool DOES_DAMAGE = true; // all troops do damage
	public float damageBonusModifer;
	public float splashRadius;

	/// <summary>
	/// Percent step by which the general-health save threshold drops after each save.
	/// </summary>
	private int m_generalHealthUpdateDelta = 25;
	/// <summary>
	/// Health percent below which a general's next player-model save happens; Reset starts it at
	/// 100.
	/// </summary>
	private int m_generalHealthUpdateThreshold;

	/// <summary>
	/// Scales the configured maxHealth by percentage bonuses: one for each class tag the troop
	/// carries, plus the troop-wide tech and boost bonuses, summed and applied as (bonus +
	/// 100)/100. Example: maxHealth 200 with a soldier bonus of 15 and a troop bonus of 10 gives
	/// 200 * 125 / 100 = 250. Tags are checked independently, so a troop with several class tags
	/// gets each bonus.
	/// </summary>
	public float GetMaxHealth()
	{
		float healthBonus = 0;

		if(ec.GetTagComponent().HasTag(TagEnum.soldier))
		{
			healthBonus += ec.pm.GetTotalStat(TagEnum.TECH_SOLDIER_HITPOINT_BONUS);
		}
		if(ec.GetTagComponent().HasTag(TagEnum.archer))
		{
			healthBonus += ec.pm.GetTotalStat(TagEnum.TECH_ARCHER_HITPOINT_BONUS);
		}
		if(ec.GetTagComponent().HasTag(TagEnum.cavalry))
		{
			healthBonus += ec.pm.GetTotalStat(TagEnum.TECH_CAVALRY_HITPOINT_BONUS);
		}
		if(ec.GetTagComponent().HasTag(TagEnum.rangedcav))
		{
			healthBonus += ec.pm.GetTotalStat(TagEnum.TECH_RANGEDCAV_HITPOINT_BONUS);
		}
		if(ec.GetTagComponent().HasTag(TagEnum.batteringram))
		{
			healthBonus += ec.pm.GetTotalStat(TagEnum.TECH_WALLBREAKER_HITPOINT_BONUS);
		}
		if(ec.GetTagComponent().HasTag(TagEnum.rangedsiege))
		{
			healthBonus += ec.pm.GetTotalStat(TagEnum.TECH_RANGEDSIEGE_HITPOINT_BONUS);
		}
		if(ec.GetTagComponent().HasTag(TagEnum.general))
		{
			healthBonus += ec.pm.GetTotalStat(TagEnum.TECH_GENERAL_HITPOINT_BONUS);
		}
		if(ec.GetTagComponent().HasTag(TagEnum.mercenary))
		{
			healthBonus += ec.pm.GetTotalStat(TagEnum.TECH_MERCENARY_HITPOINT_BONUS);
		}
		if(ec.GetTagComponent().HasTag(TagEnum.defender))
		{
			healthBonus += ec.pm.GetTotalStat(TagEnum.DEFENDER_HEALTH_BONUS);
		}

		healthBonus += ec.pm.GetTotalStat(TagEnum.TECH_TROOP_HITPOINT_BONUS);
		healthBonus += ec.pm.GetTotalStat(TagEnum.boost_attack_hitpoints);

		float totalHealth = maxHealth * (healthBonus + 100)/100;

		return totalHealth;
	}

	// state variables

	private int m_level =1;
	public int level
	{
		get
		{
			return m_level;
		}
		set
		{
			m_level = value;
		}
	}
	/// <summary>
	/// Target picked by the searches; FixedUpdate and GetNextTarget drop it once it is dead, and a
	/// null value lets FixedUpdate start a new search.
	/// </summary>
	public EntityController nextTarget;

	/// <summary>
	/// Path cost evaluator chosen in OnAddedToSimulation from the defender tag and the configured
	/// evaluator name.
	/// </summary>
	public NemesisPathing.IPathCostEvaluator evaluator;

	/// <summary>
	/// True while a search is in flight, so FixedUpdate won't start a second one; each search
	/// callback clears it.
	/// </summary>
	private bool m_searching = false;

	public void ClearNextTarget()
	{
		nextTarget = null;
	}

	/// <summary>
	/// Clears a dead target before returning it, so callers get null rather than a dead entity.
	/// </summary>
	public EntityController GetNextTarget()
	{
		if(nextTarget != null)
		{
			if(nextTarget.IsDead())
			{
				nextTarget = null;
			}
		}
		return nextTarget;
	}

	public void SetNextTarget(EntityController nt)
	{
		nextTarget = nt;
	}

	/// <summary>
	/// Synchronous search for the nearest live attackable entity whose uniqueId is not in
	/// excludeSet; the result replaces nextTarget and is returned, and it is null if nothing
	/// qualifies or the game object is inactive.
	/// </summary>
	public EntityController FindNextTarget(HashSet<int> excludeSet)
	{
		m_searching = true;
		StopTargetSearch();
		nextTarget = FindNearestAliveByTagImmed(TagEnum.attackable, ec.isobody.position, excludeSet);
		m_searching = false;
		return nextTarget;
	}

	public bool nationSpecific;
	public int nationLevel;

	// reference variables
	private GuitarPickController m_readyToFirePick;

	/// <summary>
	/// Selection is refused while the game is at the peaceful home.
	/// </summary>
	public bool CanBeSelected()
	{
		return !Main.GetInstance().IsAtPeacefulHome();
	}

	/// <summary>
	/// Attaches the battle icon only once and keeps the reference that Unselect hides.
	/// </summary>
	public void Select()
	{
		if(m_readyToFirePick == null)
		{
			m_readyToFirePick = Util.AttachGuitarpickToGameObject(ec, GuitarPick.Icon.Battle);
		}


	}

	public float GetApproximateDamageDoneToTarget_FAST(EntityController target)
	{
		return m_attackHelper.GetApproximateDamageDoneToTarget_FAST(target);
	}

	public float GetDamageDoneToTarget(EntityController target)
	{
		return m_attackHelper.GetDamageDoneToTarget(target);
	}

	public float GetTotalDamageDealt()
	{
		return m_attackHelper.totalDamageDealt;
	}

	/// <summary>
	/// Only hides the icon's game object and keeps the reference, so Select must have run first.
	/// </summary>
	public void Unselect()
	{
        Util.DisableGameObject(m_readyToFirePick.gameObject);
	}

	/// <summary>
	/// Returns the helper to its starting state for reuse. It clears every buff and its timer, the
	/// target and the flags, resets the three helpers, switches back to the home state machine and
	/// restarts the clock. It also marks the troop as in the simulation, so UpdateHealth and
	/// FixedUpdate act again.
	/// </summary>
	public void Reset()
	{
		m_preferredTarget = TagEnum.NULL;
		m_armor = 0;
		m_durationInvulnerable = 0;
		m_startInvulnerableTime = 0;
		m_durationProtection = 0;
		m_startProtectionTime = 0;
		m_protectionValue = 0;
		m_damageBonusBerkerk = 0;
		m_attackSpeedBonusBerkerk = 0;
		m_durationBerserk = 0;
		m_startBerserkTime = 0;
		m_quickMarchSpeedBonus = 0;
		m_quickMarchDuration = 0;
		m_quickMarchStartTime = 0;
		m_convertReduction = 0;
		m_isBeingKnockedBack = false;
		level = 1;
		nextTarget = null;
		m_searching = false;
		m_inSimulation = true;
		m_pauseUpdates = false;
		m_canSurvive = false;
		m_usedBatteringRamSkill = false;
		m_invulnerable = false;
		m_protection = false;
		m_berserk = false;
		m_quickMarch = false;
		m_attackStateMachineHelper.Reset();
		m_homeStateMachineHelper.Reset();
		m_attackHelper.Reset();
		m_currentStateMachineHelper = m_homeStateMachineHelper;
		m_attackTime = 0;
		m_generalHealthUpdateThreshold = 100;
	}

	/// <summary>
	/// Builds the attack helper and both state-machine helpers with a back-reference to this; the
	/// away helper shares the same attack helper, and the home helper starts as current.
	/// </summary>
	public TroopHelper(EntityController ec)
	{
		this.ec = ec;
		m_attackHelper = new TroopAttackHelper(this);
		m_homeStateMachineHelper = new TroopHelper_HomeHelper(this);
		m_attackStateMachineHelper = new TroopHelper_AwayHelper(this, m_attackHelper);
		m_currentStateMachineHelper = m_homeStateMachineHelper;
	}

	// "helper" subclasses
	private TroopAttackHelper m_attackHelper;

	[SerializeField]
	private TroopHelper_HomeHelper m_homeStateMachineHelper;
	[SerializeField]
	private TroopHelper_AwayHelper m_attackStateMachineHelper;
	/// <summary>
	/// The state machine FixedUpdate drives; this class only ever sets it to one of the two helpers
	/// above.
	/// </summary>
	[SerializeField]
	private ITroopHelperHelper m_currentStateMachineHelper;

	// state

	private bool m_inSimulation = false;

	/// <summary>
	/// While true, FixedUpdate does nothing at all, including advancing the buff clock.
	/// </summary>
	private bool m_pauseUpdates = false; 

	/// <summary>
	/// Tag loaded from TroopConfig; both nearest-target searches favor candidates that carry it.
	/// </summary>
	private TagEnum m_preferredTarget;

	public TagEnum forwardAttackParticle;
	public float forwardAttackParticleOffset;

	// below here should be "buffs" of one kind or another

	// armor 
	private float m_armor;

	// invulnerable
	private bool m_invulnerable;
	/// <summary>
	/// Every buff start time is a reading of m_attackTime, and every duration is in the same
	/// seconds.
	/// </summary>
	private double m_durationInvulnerable;
	private double m_startInvulnerableTime;
	
	// protection
	private bool m_protection;
	private double m_durationProtection;
	private double m_startProtectionTime;
	private float m_protectionValue;

	// berserk
	private bool m_berserk;
	private float m_damageBonusBerkerk;
	private float m_attackSpeedBonusBerkerk;
	private double m_durationBerserk;
	private double m_startBerserkTime;

	//quick march

	private bool m_quickMarch;
	private float m_quickMarchSpeedBonus;
	private double m_quickMarchDuration;
	private double m_quickMarchStartTime;

	/// <summary>
	/// Value stored by DoConvert and handed out unchanged by ConvertReduction.
	/// </summary>
	private float m_convertReduction; 

	public bool IsBerserk()
	{
		return m_berserk;
	}
	
	public float BerserkDamageBonus()
	{
		return m_damageBonusBerkerk;
	}
	
	public float BerserkAttackSpeedBonus()
	{
		return m_attackSpeedBonusBerkerk;
	}

	private bool m_usedBatteringRamSkill = false;
	/// <summary>
	/// Simulation clock in seconds, summed from Time.fixedDeltaTime on each unpaused FixedUpdate;
	/// every buff timer compares against it.
	/// </summary>
	private double m_attackTime = 0;

	private bool m_canSurvive = false;
	/// <summary>
	/// These flags are cached once by InitOnceOnCreateNew from the troop's tags.
	/// </summary>
	private bool m_isBarracksTroop = false;
	private bool m_isMercenaryTroop = false;
	private bool m_isGeneral    = false;

	public bool isHealer = false;

	public void SetCanSurvive(bool canSurvive)
	{
		m_canSurvive = canSurvive;
	}

	public bool CanSurvive()
	{
		return m_canSurvive;
	}

	public bool CanBeTaunted()
	{
		return true;
	}

	public void Taunt(EntityController taunter)
	{
		m_attackHelper.Taunt(taunter);
	}

	private GameObject m_fxDisplay;

	[SerializeField]
	private bool m_isBeingKnockedBack = false;
	
	/// <summary>
	/// Truncates toward zero, so 12.9 health reads as 12.
	/// </summary>
	public int GetHealth()
	{
		return (int) health;
	}
	
	/// <summary>
	/// Applies a health change, negative for damage and positive for healing, after armor and
	/// protection, then reports a general's health percent and any death. Nothing happens outside
	/// the simulation or while invulnerable, which blocks healing as well as damage.
	/// </summary>
	public void UpdateHealth(float delta)
	{
		if(!m_inSimulation)
		{
			return;
		}
		
		if(m_invulnerable)
		{
			return;
		}
		float actualChange = delta;
		// Each armor point removes a tenth of the change. Example: delta -10 with armor 2 becomes
		// -8, and protection 0.25 then makes it -6.
		if(m_armor > 0)
		{
			actualChange *= (10 - m_armor)/10;
		}
		if(m_protection)
		{
			actualChange *= (1-m_protectionValue);
		}

		// Only the upper bound is enforced, against the bonus-adjusted maximum; health may go
		// below zero, which IsDead treats as dead.
		if(health + actualChange > GetMaxHealth())
		{
			health = GetMaxHealth();
		}
		else
		{
			health += actualChange;
		}

		if(ec.IsGeneral())
		{
			ec.pm.battleConsumptionHistory.generalHealthPercent = (int)((ec.GetHealth()/ec.GetMaxHealth())*100);

			if(!Main.GetInstance().IsInReplay())
			{
				// Outside replays, saves the player model whenever the percent is under the
				// threshold, then lowers the threshold by 25. That is one step per call: from 100,
				// a drop to 40 saves and sets 75, and the next change saves again and sets 50. A
				// dead general saves on every call.
				if(ec.pm.battleConsumptionHistory.generalHealthPercent < m_generalHealthUpdateThreshold || IsDead())
				{
					m_generalHealthUpdateThreshold -= m_generalHealthUpdateDelta;
					Main.GetInstance().SavePlayerModel();
				}
			}
		}

		if(IsDead())
		{
			// Reports the death to AttackLimiter on every call that leaves the troop dead,
			// including later calls after death.
			AttackLimiter.ReportDeath(ec);
		}

		DebugTextDisplay.FireBubbleText(actualChange.ToString(),ec);
	}
	
	/// <summary>
	/// Turning it on records its start on m_attackTime and shows the effect; turning it off here
	/// only clears the flag, whereas StopInvulnerable also hides the effect.
	/// </summary>
	public void SetInvulnerable(bool onoff, double duration)
	{
		if(onoff)
		{
			m_durationInvulnerable = duration;
			m_startInvulnerableTime = m_attackTime;
			Util.ShowBuffEffect(ec, TagEnum.invulnerable);
		}
		
		m_invulnerable = onoff;
	}
	
	public void StopInvulnerable()
	{
		m_invulnerable = false;
		Util.HideBuffEffect(ec, TagEnum.invulnerable);
	}
	
	/// <summary>
	/// protection is the fraction of each change that UpdateHealth removes, so 0.25 cuts a hit by a
	/// quarter; calling again restarts the timer.
	/// </summary>
	public void StartProtection(double duration, float protection)
	{
		m_durationProtection = duration;
		m_protectionValue = protection;
		m_startProtectionTime = m_attackTime;
		Util.ShowBuffEffect(ec, TagEnum.protection);
		m_protection = true;
		
	}
	
	public void StopProtection()
	{
		m_protection = false;
		Util.HideBuffEffect(ec, TagEnum.protection);
	}
	
	/// <summary>
	/// The bonuses are overwritten even when onoff is false.
	/// </summary>
	public void SetBerserk(bool onoff, double duration, float damageBonus, float attackSpeedBonus)
	{
		if(onoff)
		{
			m_durationBerserk = duration;
			m_startBerserkTime = m_attackTime;
			Util.ShowBuffEffect(ec, TagEnum.empower);
		}
		
		m_berserk = onoff;
		m_damageBonusBerkerk = damageBonus;
		m_attackSpeedBonusBerkerk = attackSpeedBonus;
		
	}
	
	public void StopBerserk()
	{
		m_berserk = false;
		Util.HideBuffEffect(ec, TagEnum.empower);
	}

	/// <summary>
	/// Moves this troop to the attacking side by swapping defender tags for player-troop and rally
	/// tags, picking a rally speed tag from its class, and recoloring it. The tag component leaves
	/// tagQuery before the edits and rejoins after, so the query indexes it under its new tags.
	/// </summary>
	public void DoConvert(float convertReduction)
	{
		// maybe drop from queries and add back to change the color
		Main.GetInstance().tagQuery.RemoveTag(ec.GetTagComponent());

		m_convertReduction = convertReduction;
		ec.GetTagComponent().RemoveTag(TagEnum.defender);
		ec.GetTagComponent().RemoveTag(TagEnum.attackable);
		ec.GetTagComponent().AddTag(TagEnum.player_troop);
		ec.GetTagComponent().AddTag(TagEnum.can_rally);
		ec.GetTagComponent().AddTag(TagEnum.retarget_to_attacking_defender);


		// Defender infantry maps to high rally speed and defender cavalry to low; the regular
		// class tags below add the same speed tags.
		if(ec.GetTagComponent().HasTag(TagEnum.defender_infantry))
		{
			ec.GetTagComponent().RemoveTag(TagEnum.defender_infantry);
			ec.GetTagComponent().AddTag(TagEnum.rally_speed_high);
		}
		if(ec.GetTagComponent().HasTag(TagEnum.defender_cavalry))
		{
			ec.GetTagComponent().RemoveTag(TagEnum.defender_cavalry);
			ec.GetTagComponent().AddTag(TagEnum.rally_speed_low);
		}

		if(ec.GetTagComponent().HasTag(TagEnum.soldier)
		   || ec.GetTagComponent().HasTag(TagEnum.archer)
		   || ec.GetTagComponent().HasTag(TagEnum.batteringram)
		   || ec.GetTagComponent().HasTag(TagEnum.rangedsiege)
		   || ec.GetTagComponent().HasTag(TagEnum.supplywagon))
		{
			ec.GetTagComponent().AddTag(TagEnum.rally_speed_high);
		}

		if(ec.GetTagComponent().HasTag(TagEnum.cavalry) || ec.GetTagComponent().HasTag(TagEnum.rangedcav))
		{
			ec.GetTagComponent().AddTag(TagEnum.rally_speed_low);
		}

		Main.GetInstance().tagQuery.AddTag(ec.GetTagComponent());
		ec.SetEntityColor(Util.GetAttackerColor());
	}

	public float ConvertReduction()
	{
		return m_convertReduction;
	}
	
	public void RetargetAttackers()
	{
		ec.StartCoroutine(_RetargetAttackers());
	}
	
	/// <summary>
	/// Snapshots the player_troop list so the loop doesn't run over the live query. It then clears
	/// the target of each troop aimed at this entity, waiting one frame per troop to spread the
	/// work.
	/// </summary>
	private IEnumerator _RetargetAttackers()
	{
		List<EntityController> playerTroops = new List<EntityController>();
		
		foreach(EntityController playerTroop in Main.GetInstance().tagQuery.Get(TagEnum.player_troop))
		{
			playerTroops.Add(playerTroop);
		}
		
		foreach(EntityController playerTroop in playerTroops)
		{
			if(playerTroop.GetCurrentTarget() == ec)
			{
				playerTroop.ClearTarget();
			}
			yield return 0;
		}
	}
		
	public bool IsQuickMarch()
	{
		return m_quickMarch;
	}

	/// <summary>
	/// Calling again restarts the timer and replaces the bonus.
	/// </summary>
	public void StartQuickMarch(double duration, float speedBonus)
	{
		m_quickMarch = true;
		m_quickMarchDuration = duration;
		m_quickMarchStartTime = m_attackTime;
		m_quickMarchSpeedBonus = speedBonus;
		Util.ShowBuffEffect(ec, TagEnum.quick_march);
	}
	
	public void StopQuickMarch()
	{
		m_quickMarch = false;
		Util.HideBuffEffect(ec, TagEnum.quick_march);
	}

	public float GetQuickMarchBonus()
	{
		return m_quickMarchSpeedBonus;
	}

	/// <summary>
	/// Skips the state change when the troop is already idle or idle_castle, so the idle animation
	/// isn't restarted.
	/// </summary>
	public void SetIdle()
	{
		if(ec.GetLastDisplayStateAction() != TagEnum.idle && ec.GetLastDisplayStateAction() != TagEnum.idle_castle)
		{
			ec.ChangeDisplayState(TagEnum.idle, TagEnum.n);
		}
	}

	public bool IsBeingKnockedBack()
	{
		return m_isBeingKnockedBack;
	}

	/// <summary>
	/// Pushes the troop away from sourceLocation, once per 0.3 s window. The flag blocks repeat
	/// knockbacks and FixedUpdate's state machine until the deterministic timer clears it and wakes
	/// the away helper.
	/// </summary>
	public void Knockback(Vector3 sourceLocation)
	{
		if(!m_isBeingKnockedBack)
		{
			m_isBeingKnockedBack = true;
			ec.ChangeDisplayState(TagEnum.idle, TagEnum.n);

			Util.WaitSecondsDeterministic(0.3f, 
			                              delegate()
            {
                m_isBeingKnockedBack = false;
                m_attackStateMachineHelper.OnKnockbackWakeup();

            });


			float dist = Vector3.Distance(ec.isobody.position, sourceLocation);
			Vector3 knockbackDirection;
			// A source on top of the troop gives no direction, so a fixed diagonal is used
			// instead.
			if(dist <= 0.01f)
			{
				knockbackDirection = new Vector3(1,1,0);
			}
			else
			{
				knockbackDirection = ec.isobody.position - sourceLocation;
			}

			knockbackDirection.Normalize();
			// The factor simplifies to 1/(dist+1): a source 1 unit away pushes 0.5 units, one 3
			// units away pushes 0.25, and a coincident source pushes almost 1 unit along the
			// diagonal.
			knockbackDirection *= (1-((1 - (1/(dist+1)))/1));

			Vector3 newLocation = ec.isobody.position + knockbackDirection;
			// If the landing square isn't fully open, the move is skipped rather than shortened;
			// the stun still applies.
			if(Util.IsCompletelyOpenGridSquare(newLocation))
			{
				ec.SetPosition(newLocation);
			}
		}
	}

	// targetable by other troops

	public bool CanBeAttacked()
	{
		return true;
	}

	public bool IsDead()
	{
		return health <= 0.0f;
	}

	/// <summary>
	/// Only zeroes health; nothing is reported to AttackLimiter or battleMgr from here.
	/// </summary>
	public void KillTroop()
	{
		health = 0;
	}

	/// <summary>
	/// On each fixed step, advances the clock and runs the state machine unless a knockback is in
	/// progress. For a live troop it then refreshes the target and expires buffs. A dead troop
	/// returns right after the state machine, so its buffs are stopped by OnRemovedFromSimulation
	/// instead.
	/// </summary>
	public void FixedUpdate()
	{
		if(!m_inSimulation)
			return;
        if (m_pauseUpdates)
            return;

		m_attackTime += Time.fixedDeltaTime;

		if(!m_isBeingKnockedBack)
		{
			m_currentStateMachineHelper.FixedUpdate();
		}


		if(IsDead())
		{
			return;
		}
		if (nextTarget && nextTarget.IsDead()) { nextTarget = null; }
		// A healer drops a fully healed target when anyone in its group is injured, so the search
		// below can pick the weakest. Its group is defenders for a defending healer and player
		// troops otherwise.
		if(nextTarget && ec.GetTagComponent().HasTag(TagEnum.healer) && !Main.GetInstance().IsAtPeacefulHome())
		{
			// go to defenders that are damaged; if all defenders are at full health and nothing is under attack,
			// attack player troops

			float healthRatio = nextTarget.GetHealth() / nextTarget.GetMaxHealth();
			bool isTargetFullyHealed = healthRatio >= 1.0f;
			if(isTargetFullyHealed)
			{
				TagEnum tag = (!ec.GetTagComponent().HasTag(TagEnum.defender)
				               ? TagEnum.player_troop
				               : TagEnum.defender);
				
				IList<EntityController> healTargets = Main.GetInstance().tagQuery.Get(tag);
				foreach(EntityController healTarget in healTargets)
				{
					float targetRatio = healTarget.GetHealth() / healTarget.GetMaxHealth();
					if(targetRatio < 1.0f)
					{
						nextTarget = null;
						break;
					}
				}
			}
		}

		// The healer search is a coroutine that sets nextTarget some fixed updates later. The
		// other searches call back before returning. Defenders look for player troops, while other
		// troops look for attackable entities.
		if(!m_searching  && nextTarget == null && !Main.GetInstance().IsAtPeacefulHome())
		{
			m_searching = true;
			if(ec.GetTagComponent().HasTag(TagEnum.healer))
			{
                TagEnum tag = TagEnum.player_troop;
				if(ec.GetTagComponent().HasTag(TagEnum.defender))
				{
					tag = TagEnum.defender;
				}

				FindNearestWeakByTag(tag, ec.isobody.position, delegate(EntityController building) {
                    nextTarget = building;
                    m_searching = false;
                });
            }
            else
            {
                if (ec.HasTag(TagEnum.defender))
                {
                    FindNearestAliveByTag(TagEnum.player_troop, ec.isobody.position, delegate (EntityController troop) {
                        nextTarget = troop;
                        m_searching = false;                        
                    });
                } else
                {
                    FindNearestAliveByTag(TagEnum.attackable, ec.isobody.position, delegate(EntityController building) {
                        nextTarget = building;
                        m_searching = false;
                    });
                }
            }
		}

		// A buff ends once the clock has run its full duration since the start, so a duration of 0
		// ends it on the next step.
		if(m_invulnerable && m_attackTime - m_startInvulnerableTime >= m_durationInvulnerable)
		{
			StopInvulnerable();
		}

		if(m_protection && m_attackTime - m_startProtectionTime >= m_durationProtection)
		{
			StopProtection();
		}

		if(m_berserk && m_attackTime - m_startBerserkTime >= m_durationBerserk)
		{
			StopBerserk();
		}

		if(m_quickMarch && m_attackTime - m_quickMarchStartTime >= m_quickMarchDuration)
		{
			StopQuickMarch();
		}


	}
	
	public bool debugMe = false;


	public bool HasUsedBatteringRamSkill()
	{
		return m_usedBatteringRamSkill;
	}

	public void SetUsedBatteringRamSkill()
	{
		m_usedBatteringRamSkill = true;
	}

	public bool CanSalute()
	{
		return m_homeStateMachineHelper.CanSalute();
	}

	public void Salute()
	{
		// Plays the salute only for an active troop with the salutes tag, and only when the home
		// helper allows it.
		if(ec.gameObject.activeSelf && ec.GetTagComponent().HasTag(TagEnum.salutes) && CanSalute())
		{
			ec.DoInteruptingAnimation(TagEnum.salute, 1.0f);
		}
	}
	
	/// <summary>
	/// Uses the Stop methods rather than clearing flags, so the buff effects are hidden too.
	/// </summary>
	private void CheckAndStopAllBuffs()
	{
		if(m_protection)
		{
			StopProtection();
		}
		if(m_invulnerable)
		{
			StopInvulnerable();
		}
		if(m_berserk)
		{
			StopBerserk();
		}
		if(m_quickMarch)
		{
			StopQuickMarch();
		}
	}
	
	/// <summary>
	/// Stops and hides all buffs, deactivates the troop's game object and drops its target.
	/// </summary>
	public void OnRemovedFromSimulation()
	{
		CheckAndStopAllBuffs();
		this.ec.gameObject.SetActive(false);
		nextTarget = null;
	}

	/// <summary>
	/// Turning it on cancels the current helper's pathing before handing control to the away
	/// helper. Turning it off switches to home without cancelling.
	/// </summary>
	public void SetAttackMode(bool onOff)
	{
		if(onOff)
		{
			m_currentStateMachineHelper.CancelPathing();
			m_currentStateMachineHelper = m_attackStateMachineHelper;
		}
		else
		{
			m_currentStateMachineHelper = m_homeStateMachineHelper;
		}
	}

	/// <summary>
	/// Passing false changes nothing.
	/// </summary>
	public void SetHomeMode(bool onOff)
	{
		if(onOff)
		{
			m_currentStateMachineHelper.CancelPathing();
			m_currentStateMachineHelper = m_homeStateMachineHelper;
		}
	}

	/// <summary>
	/// Resets the whole away helper, not only its target.
	/// </summary>
	public void ClearTarget()
	{
		m_attackStateMachineHelper.Reset();
	}

	public void Retarget()
	{
		m_attackStateMachineHelper.Retarget();
	}

	#region interface via ITroopHelperHelper

	public void CancelPathing()
	{
		m_currentStateMachineHelper.CancelPathing();
	}

	public void SetTroopHome(EntityController home)
	{
		m_homeStateMachineHelper.SetTroopHome(home);
	}

	public void PathTo(Vector3 location, Action onComplete=null)
	{
		m_currentStateMachineHelper.PathTo(location, onComplete);
	}

#endregion

	public void SetTarget(EntityController target)
	{
		// Uses an empty callback because nothing waits for the approach to finish.
		m_attackStateMachineHelper.ApproachTarget(target, delegate(){});
	}

	public void RallyToTarget(EntityController target, Action OnComplete)
	{
		m_attackStateMachineHelper.Rally(target, OnComplete);
	}

	public bool IsRallying()
	{
		return m_attackStateMachineHelper.IsRallying();
	}

	public bool IsAttacking(TagEnum tag)
	{
		return m_attackStateMachineHelper.IsAttacking(tag);
	}

	public void SetAttackTarget(EntityController target)
	{
		m_attackStateMachineHelper.SetAttackTarget(target);
	}

	public void RallyToLocation(Vector3 target)
	{
		m_attackStateMachineHelper.Rally(target);
	}

	public void ShootAtTarget(EntityController target)
	{
		m_attackStateMachineHelper.ShootAtTarget(target);
	}
	
	public void AttackType(TagEnum pref)
	{
		m_attackStateMachineHelper.AttackType(pref);
	}

	public bool IsRangedUnit()
	{
		return !isMeleeUnit;
	}

	public TagEnum GetPreferredTarget()
	{
		return m_preferredTarget;
	}

	public EntityController GetCurrentTarget()
	{
		return m_attackStateMachineHelper.GetCurrentTarget();
	}

	/// <summary>
	/// Loads this level's stats from TroopConfig, keyed by entity id, nation and upgradeLevel, and
	/// fills health to the bonus-adjusted maximum. It also picks the path evaluator, preferred
	/// target, armor and color, then marks the troop as in the simulation. A general in attack mode
	/// is also placed at its parent's origin with a summon effect and level display.
	/// </summary>
	public void OnAddedToSimulation()
	{

		if(IsGeneral() && ec.attackMode)
		{
			this.ec.transform.localPosition = Vector3.zero;
            ParticleEffectsMgr.instance.Play(TagEnum.general_summon, this.ec);
			ec.display.ShowGeneralGlow();
			ec.display.ShowGeneralLevel(ec.GetLevel());
		}


		upgradeLevel = ec.GetLevel();
	    isMeleeUnit= TroopConfig.IsMeleeUnit(ec.entityId, ec.GetNation(), upgradeLevel);
		attackRadius = TroopConfig.GetAttackRadius(ec.entityId, ec.GetNation(), upgradeLevel);
		attackSpeed = TroopConfig.GetAttackSpeed(ec.entityId, ec.GetNation(), upgradeLevel);
		maxHealth = TroopConfig.GetMaxHealth(ec.entityId, ec.GetNation(), upgradeLevel);
		// maxHealth must be loaded first; starting from GetMaxHealth means the tech and boost
		// bonuses apply from spawn.
		health = GetMaxHealth();

		damage = TroopConfig.GetDamage(ec.entityId, ec.GetNation(), upgradeLevel);
		splashRadius = TroopConfig.GetSplashRadius(ec.entityId, ec.GetNation(), upgradeLevel);
		damageBonusModifer = TroopConfig.GetDamageBonusModifier(ec.entityId, ec.GetNation(), upgradeLevel);

		string evaluatorType = TroopConfig.GetPathingEvaluator(ec.entityId, ec.GetNation(), upgradeLevel);
		// Defenders always use the defender evaluator. Other troops match the configured name, and
		// any name other than WallSmashEvaluator falls back to TroopEvaluator.
		if(ec.HasTag(TagEnum.defender))
		{
			evaluator = PathEvaluatorMgr.DefenderEvaluator;
		}
		else
		{
			switch(evaluatorType)
			{
			case "WallSmashEvaluator": evaluator = PathEvaluatorMgr.WallSmashEvaluator; break;
			default: evaluator = PathEvaluatorMgr.TroopEvaluator; break;
			}
		}

		m_attackHelper.OnAddedToSimulation();
		m_attackStateMachineHelper.OnAddedToSimulation();

		
		if(Main.GetInstance().IsAtPeacefulHome())
		{
			ec.SetEntityColor(GlobalVars.GoodGuyColor);
			
		}
		else
		{
			if(ec.HasTag(TagEnum.defender))
			{
				ec.SetEntityColor(Util.GetDefenderColor());
			}
			else
			{
				ec.SetEntityColor(Util.GetAttackerColor());
			}

			// Forward attack particle settings load only outside the peaceful home; at home they
			// keep their earlier values.
			forwardAttackParticle = TroopConfig.GetLevelConfig(ec.entityId, ec.GetLevel()).forwardAttackParticle; 
			forwardAttackParticleOffset = TroopConfig.GetLevelConfig(ec.entityId, ec.GetLevel()).forwardAttackParticleOffset; 

		}

		m_searching = false;
		m_inSimulation = true;
		m_attackHelper.OnAddedToSimulation();

		m_preferredTarget = TroopConfig.GetPreferredTarget(ec.entityId, ec.GetNation(), upgradeLevel);
		
		m_armor = TroopConfig.GetArmor(ec.entityId, ec.GetNation(), upgradeLevel);

		// Faces the troop toward the world origin by negating its position.
		ec.isobody.direction = -ec.isobody.position;

	}

	// for party bonuses
	public bool IsBarracksTroop()
	{
		return m_isBarracksTroop;
	}

	public bool IsGeneral()
	{
		return m_isGeneral;
	}

	public bool IsMercenary()
	{
		return m_isMercenaryTroop;
	}

	
	
	/// <summary>
	/// Caches tag flags once; later tag changes such as DoConvert's don't update them.
	/// </summary>
	public void InitOnceOnCreateNew()
	{
		m_isBarracksTroop = Tag.HasTag(ec, TagEnum.barracks_troop);
		m_isMercenaryTroop = Tag.HasTag(ec, TagEnum.mercenary);
		m_isGeneral = Tag.HasTag(ec, TagEnum.general);
		this.isHealer = ec.HasTag(TagEnum.healer);
		
	}

	private void StopTargetSearch()
	{
		// stop any current coroutines
		ec.StopCoroutine("_FindNearestAliveByTag");
	}

	/// <summary>
	/// When the game object is inactive, OnComplete is never called.
	/// </summary>
	private void FindNearestAliveByTag(TagEnum tag, Vector3 location, Action<EntityController> OnComplete)
	{
		if(ec.gameObject.activeSelf)
		{
			_FindNearestAliveByTag(tag, location, OnComplete);
		}
	}

	private EntityController FindNearestAliveByTagImmed(TagEnum tag, Vector3 location, HashSet<int> exclusionList = null)
	{
		if(ec.gameObject.activeSelf)
		{
			return _FindNearestAliveByTagImmed(tag, location, exclusionList);
		}
		return null;
	}
	
	/// <summary>
	/// Runs the weak-target search as a coroutine on ec, and only while the game object is active.
	/// </summary>
	private void FindNearestWeakByTag(TagEnum tag, Vector3 location,  Action<EntityController> OnComplete)
	{
		if(ec.gameObject.activeSelf)
		{
			ec.StartCoroutine(_FindNearestWeakByTag(tag, location, OnComplete));
		}
	}
	
	/// <summary>
	/// Scores each candidate as distance times health fraction, and any injured candidate beats
	/// every full-health one. Example: an injured target 10 units away at 50% scores 5 and beats
	/// one 8 units away at 80%, which scores 6.4. After one more fixed update, OnComplete receives
	/// the winner, or null if nothing qualified.
	/// </summary>
	private IEnumerator _FindNearestWeakByTag(TagEnum tag, Vector3 location,  Action<EntityController> OnComplete)
	{
		float closestVal = float.MaxValue;
		float closestInjuredDistance = float.MaxValue; 
		int count = 0; //only wait every so often to make this more efficient
		
		EntityController closest = null; 
		EntityController closestInjured = null; 
		int iterations = 10;
		// if a hash query is sluggish, this iterative loop with wait fixed updates will help
		// prevent skips that cause major lag
		count = 0;
		if(closest == null)
		{
			IList<EntityController> tags = Main.GetInstance().tagQuery.Get(tag);
			// Copies the query result because the loop yields, and the live list may change
			// between fixed updates.
			List<EntityController> lt = new List<EntityController>();
			for(int i=0;i<tags.Count; i++)
			{
				lt.Add(tags.ElementAt(i));
			}
			foreach(EntityController t in lt)
			{
				bool condition1 = true;
				// A defender that isn't a healer only considers player troops, and a defending
				// healer only considers defenders; every other troop takes the whole tag list.
				if(ec.HasTag(TagEnum.defender) && !ec.HasTag(TagEnum.healer))
				{
					if(t.HasTag(TagEnum.player_troop))
					{
						condition1 = true;
					}
					else
					{
						condition1 = false;
					}
				}
				else if(ec.HasTag(TagEnum.defender) && ec.HasTag(TagEnum.healer))
				{
					if(t.HasTag(TagEnum.defender))
					{
						condition1 = true;
					}
					else
					{
						condition1 = false;
					}
				}

				// Excludes dead entities and this troop itself.
				if(!t.IsDead() && t.gameObject != ec.gameObject && condition1)
				{
					float healthPercentage = t.GetHealth()/t.GetMaxHealth();
					float weightedDistance = (t.isobody.position - location).magnitude * healthPercentage;
					bool injured = healthPercentage < 1.0;
					if(injured)
					{
						if(weightedDistance < closestInjuredDistance)
						{
							closestInjured = t;
							closestInjuredDistance = weightedDistance;
						}
					}
					else
					{
						if(weightedDistance < closestVal)
						{
							closest = t;
							closestVal = weightedDistance;
						}
					}
				}

				count++;
				// Yields after every 10 candidates and after the last one.
				if(count % iterations == 0 || count == tags.Count)
				{
					yield return new WaitForFixedUpdate();
				}
			}
			
		}
		yield return new WaitForFixedUpdate();
		if(closestInjured != null)
		{
			OnComplete(closestInjured);
		}
		else
		{
			OnComplete(closest);
		}
		
	}
	
	/// <summary>
	/// Runs synchronously even though it takes a callback, so OnComplete gets the result before
	/// this returns. Candidates that AttackLimiter would turn away are kept but scored 5 units
	/// farther. Until a preferred target is found, any closer candidate or any preferred one wins;
	/// after that, only a closer preferred candidate replaces it.
	/// </summary>
	private void _FindNearestAliveByTag(TagEnum tag, Vector3 location,  Action<EntityController> OnComplete)
	{
		float closestVal = float.MaxValue;
		EntityController closest = null; 
		bool foundPriority = false;
		
		if(closest == null)
		{
			IList<EntityController> tags = Main.GetInstance().tagQuery.Get(tag);
			foreach(EntityController t in tags)
			{
				if(!t.IsDead() && t != ec)
				{
					// True only when this troop's entityId is archer. For such troops a preferred
					// target counts only inside attack radius times
					// TROOP_TARGET_RANGE_SEARCH_COEFFICIENT.
					bool childShouldBeTargeted = ec.entityId == TagEnum.archer;
					bool targetIsPreferred = t.HasTag(m_preferredTarget);
					bool shouldAttack = AttackLimiter.ShouldAttack(ec, t);
					float dist = (t.isobody.position - location).magnitude;

					if(!shouldAttack)
					{
						dist += 5.0f;
					}
					if(foundPriority)
					{
						if((dist < closestVal) && targetIsPreferred)
						{
							// archers require specific logic to determine whether they should go to the target
							if(childShouldBeTargeted)
							{
								if(Util.RangeCheck(ec.GetAttackRadius()*GlobalVars.TROOP_TARGET_RANGE_SEARCH_COEFFICIENT, ec.isobody.position, t))
								{
									closest = t;
									closestVal = dist;
								}
							}
							else 
							{
								closest = t;
								closestVal = dist;
							}
						}
					}
					else
					{
						// A preferred wonder counts only once it is constructed. Example with a
						// preferred tag: a plain target at 3 units is taken first, then a
						// preferred one at 8 units replaces it, and a plain target at 2 units
						// afterwards does not.
						bool foundPreferred = (targetIsPreferred && (!t.GetTagComponent().HasTag(TagEnum.wonder) || t.IsConstructed()));
						if (foundPreferred && childShouldBeTargeted && !Util.RangeCheck(ec.GetAttackRadius()*GlobalVars.TROOP_TARGET_RANGE_SEARCH_COEFFICIENT, ec.isobody.position, t))
						{
							foundPreferred = false;
						}
						
						if(dist < closestVal || foundPreferred)
						{
							closest = t;
							closestVal=dist;
							foundPriority = foundPreferred;
						}
					}
				}
				
			}
		}
		
		// Only a moving target, with speed above zero, is reported to AttackLimiter as a started
		// attack.
		if (closest != null && closest.isobody.speed > 0) {
			AttackLimiter.ReportStartAttack(ec, closest);
		}
		
		OnComplete(closest);
		
	}

	public void InitStateMachine()
	{
	}

	/// <summary>
	/// Plays the death animation and removes the entity from the simulation after a deterministic 3
	/// s wait. It records the death in battleMgr by side, notifies a defender's creating factory
	/// when there is one, and lets the away helper handle its own death step.
	/// </summary>
	public void OnDeath()
	{
		ec.ChangeDisplayState(TagEnum.die, TagEnum.n);
		Util.WaitSecondsDeterministic(3.0f, 
		                 delegate(){
							Main.GetInstance().RemoveFromSimulation(ec);
						});

		if(ec.HasTag(TagEnum.defender))
		{
			if(ec.GetCreatingFactory()!=null)
			{
				ec.GetCreatingFactory().OnDefenderDeath(ec);
			}
			Main.GetInstance().battleMgr.RecordDefenderDeath(ec);
		}
		if(ec.HasTag(TagEnum.player_troop))
		{
			Main.GetInstance().battleMgr.RecordTroopDeath(ec);
		}

		m_attackStateMachineHelper.OnDeath();
	}


	/// <summary>
	/// Synchronous search used by FindNextTarget. It skips excluded ids and dead entities, drops
	/// candidates AttackLimiter rejects instead of penalizing them, and limits defenders to player
	/// troops. A melee troop without a clear path sees a target as 4 units farther; the
	/// preferred-target rule matches _FindNearestAliveByTag, without the archer range check.
	/// </summary>
	private EntityController _FindNearestAliveByTagImmed(TagEnum tag, Vector3 location, HashSet<int> exclusionList)
	{
		float closestVal = float.MaxValue;
		int count = 0;
		
		EntityController closest = null; 
		bool foundPriority = false;
		
		count = 0;
		if(closest == null)
		{
			IList<EntityController> tags = Main.GetInstance().tagQuery.Get(tag);

			List<EntityController> ltags= new List<EntityController>();
			// Iterates over a copy, so the live query list isn't enumerated directly.
			ltags.AddRange(tags);
			foreach(EntityController t in ltags)
			{
				if(exclusionList != null && exclusionList.Contains(t.uniqueId))
				{
					continue;
				}

				if(t.IsDead())
				{
					continue;
				}

				bool shouldAttack = AttackLimiter.ShouldAttack(ec, t);
				bool conditions = true;
				if(ec.HasTag(TagEnum.defender))
				{
					if(t.HasTag(TagEnum.player_troop))
					{
						conditions = true;
					}
					else
					{
						conditions = false;
					}
				}
				if(shouldAttack && conditions)
				{
					float dist = (t.isobody.position - location).magnitude;

					if(!Util.DoesTroopHaveClearPath(ec, t) && !ec.IsRangedUnit())
					{
						dist+=4.0f;
					}

					if(foundPriority)
					{
					
						if((dist < closestVal) && t.GetTagComponent().HasTag(m_preferredTarget))
						{
							closest = t;
							closestVal = dist;
						}
					}
					else
					{
						bool foundPreferred = !t.GetTagComponent().HasTag(TagEnum.wonder) || t.IsConstructed();
						foundPreferred &= (t.GetTagComponent().HasTag(m_preferredTarget));
						
						if(dist < closestVal || foundPreferred)
						{
							closest = t;
							closestVal=dist;
							foundPriority = foundPreferred;
						}
					}
				}
				
				count++;


			}
		}
		
		// As in the other search, only a moving target is reported to AttackLimiter.
		if (closest != null && closest.isobody.speed > 0) {
			AttackLimiter.ReportStartAttack(ec, closest);
		}
		
		return closest;

	}
	
}
