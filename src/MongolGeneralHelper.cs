/*
 * Runs a garrisoned general's defence. While a general tag is set, each fixed step advances either
 * a lockdown timer or a spawn cooldown, then ticks a three-state machine. In the search state it
 * asks the area-of-effect manager for live targets in range that are not defenders. Finding one
 * moves it to the spawn state, which fills a progress bar over the configured delay, then spawns
 * one defender of the general's type and removes the garrisoned general. Death or a finished wave
 * moves it to inactive. InitOnceOnCreateNew must run before Reset or FixedUpdate, because both use
 * the state machine it builds.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;


public class MongolGeneralHelper
{
	public const bool MAKE_DEFENDERS = true;

	EntityController ec;
	StateMachine m_stateMachine;
	public bool init = false;

	static string STATE_SEARCH_FOR_ENEMY = "search_for_enemy";
	static string STATE_SPAWN_DEFENDER = "spawn_defender";
	static string STATE_INACTIVE = "inactive";

	double m_spawnCooldownTimeElapsed = 0;
	int m_defendersCreated = 0;

	/// <summary>
	/// Receivers from the most recent enemy search, replaced on each search.
	/// </summary>
	List<EntityController> m_tempList;
	/// <summary>
	/// True only while _LookForEnemy runs, so a search is never re-entered.
	/// </summary>
	bool m_lookingForEnemy = false;

	/// <summary>
	/// Every defender spawned since the last Reset; GetTotalDamageDealt sums their damage.
	/// </summary>
	List<EntityController> m_spawnedDefenders = new List<EntityController>();
	StatsHelper2 m_stats;

	public MongolGeneralHelper (EntityController ec)
	{
		this.ec = ec;
		m_stats = ec.GetStats();
	}
	
	/// <summary>
	/// Returns the helper to searching with no active general and hides the defender bar; the state
	/// machine must already exist.
	/// </summary>
	public void Reset()
	{
		m_stats.Reset();
		m_spawnedDefenders.Clear();
		m_activeGeneral = TagEnum.NULL;
		m_overlayInitialized = false;
		m_lookingForEnemy = false;
		m_lockdown = false;

		m_stateMachine.nextState = STATE_SEARCH_FOR_ENEMY;
		m_stateMachine.currentState = STATE_SEARCH_FOR_ENEMY;

		ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_defender);
	}

	bool m_lockdown = false;
	double m_durationLockdown = 0;
	double m_lockdownTimeElapsed = 0;
	public bool IsLockdown()
	{
		return m_lockdown;
	}
	
	/// <summary>
	/// Turning lockdown on restarts its timer with the new duration. Turning it off keeps the old
	/// values, which are reset on the next turn-on.
	/// </summary>
	public void SetLockdown(bool onoff, double duration)
	{
		if (onoff)
		{
			m_durationLockdown 	= duration;
			m_lockdownTimeElapsed = 0;
		}
		m_lockdown = onoff;
	}

	/// <summary>
	/// Also counts a pending switch to inactive, so a dead general does not request it again every
	/// step.
	/// </summary>
	bool IsInactive()
	{
		return 
			m_stateMachine.currentState  == STATE_INACTIVE 
		 || m_stateMachine.nextState == STATE_INACTIVE;
	}

	public void FixedUpdate()
	{
		// With no general garrisoned nothing advances, including both timers.
		if(m_activeGeneral == TagEnum.NULL)
			return;

		bool isDead = ec.IsDead();

		if(isDead && !IsInactive())
		{
			m_stateMachine.nextState = STATE_INACTIVE;
		}

		// Lockdown freezes the spawn cooldown. For example, a duration of 2 with 0.02 s steps ends
		// after 100 steps, and only then does the cooldown resume counting.
		if(IsLockdown())
		{ 
			m_lockdownTimeElapsed += Time.fixedDeltaTime;
			if(m_lockdownTimeElapsed >= m_durationLockdown)
				m_lockdown = false; 
		}
		else
		{
			m_spawnCooldownTimeElapsed += Time.fixedDeltaTime;
		}
		m_stateMachine.Tick();
	}

	void LookForEnemy()
	{
		if(m_lookingForEnemy)
			return;
		_LookForEnemy();
	}

	void _LookForEnemy()
	{
		bool found = false;
		m_lookingForEnemy = true;
		m_tempList = Main.GetInstance().aoeManager.GetReceiversInRange(ec);
		// Any one remaining target is enough; the loop stops at the first.
		foreach(EntityController target in m_tempList)
		{
			//Ignore self and defenders!
			if(target == ec.gameObject || target.GetTagComponent().HasTag(TagEnum.defender) || Util.IsDead(target))
				continue;
			found = true;
			break;
		}
		
		if(found)
		{
			m_stateMachine.nextState = STATE_SPAWN_DEFENDER;
		}
		m_lookingForEnemy = false;
	}

	public void OnAddedToSimulation()
	{
		// Registers this general as an area source over player troops within GetRange; these are
		// the receivers that _LookForEnemy reads.
		Main.GetInstance().aoeManager.RegisterAoeSource(ec, AoeManager.PossibleTargets.PlayerTroop, 0, GetRange());
	}

	public void InitOnceOnCreateNew()
	{
		
		ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_defender);
		ec.GetOverlayComponent().progressBar.GetComponent<UISlider>().value =  0;
		
		m_stateMachine = new StateMachine();
		
		m_stateMachine.register(
			STATE_SEARCH_FOR_ENEMY,
			StateMachine.ON_TICK,
			()=>
		{
			bool isDead = ec.IsDead();

			if(isDead)
			{
				m_stateMachine.nextState = STATE_INACTIVE;
				return;
			}


			// During lockdown the search is skipped, but the death check above still runs.
			if(IsLockdown()) return;
			if(!m_lookingForEnemy)
			{
				LookForEnemy();
			}
		});
		
		m_stateMachine.register(
			STATE_SPAWN_DEFENDER,
			StateMachine.ON_ENTER,
			()=>
		{
			// Entering the spawn state restarts the wave count and the cooldown, so the delay is
			// measured from this moment.
			m_defendersCreated = 0;
			m_spawnCooldownTimeElapsed = 0;
			ec.GetOverlayComponent().SetProgressBarActive(true, TagEnum.progress_bar_defender);
			m_overlayInitialized = true;
		});
		
		m_stateMachine.register(
			STATE_SPAWN_DEFENDER,
			StateMachine.ON_TICK,
			()=>
		{
			SpawnTick();
		});
		
		m_stateMachine.register(
			STATE_INACTIVE, 
			StateMachine.ON_ENTER,
			()=>
		{
			// Hides the bar only if it exists and is shown.
			if(ec.GetOverlayComponent().progressBar != null && ec.GetOverlayComponent().progressBar.activeSelf)  
			{
				ec.GetOverlayComponent().SetProgressBarActive(false, TagEnum.progress_bar_defender);
			}
		});
	}
	
	public MongolGeneralHelperConfig Config()
	{
		return ec.c.mongolGeneralHelperConfig;
	}
	
	void SpawnTick()
	{
		// If Dead Disable
		bool isDead = ec.IsDead();

		if(isDead)
		{
			m_stateMachine.nextState = STATE_INACTIVE;
			return;
		}
		
		// Before the delay passes, the bar shows elapsed/delay. For example, a delay of 4 and
		// elapsed 1 give a countdown of 3 and a value of 0.25.
		var delay = Config().initialDelay;
		if(m_spawnCooldownTimeElapsed < delay)
		{
			double countDown = delay - m_spawnCooldownTimeElapsed;
			if(m_overlayInitialized)
			{
				Overlay overlay = ec.GetOverlayComponent();
				string spriteName = Util.GetUnitSpriteName(m_activeGeneral, GetDefenderLevel());
				overlay.SetProgressBarIcon(spriteName, "isSpriteSpell");
				overlay.progressBar.GetComponent<UISlider>().value =  Mathf.Max(0, (float)(1 - (countDown/delay)));
			}
		}
		else if(CanCreateDefenders())
		{
			SpawnDefender();
		}
		
		// This uses > where the branch above uses <, so when elapsed equals the delay exactly the
		// defender spawns this tick and the switch to inactive waits for a later tick.
		if(m_spawnCooldownTimeElapsed > delay && m_defendersCreated >= DefenderWaveSize())
		{
			m_stateMachine.nextState = STATE_INACTIVE;
		}
	}

	bool CanCreateDefenders()
	{
		return !m_lockdown && m_defendersCreated < DefenderWaveSize();
	}
	
	/// <summary>
	/// Fixed at one, so each wave spawns a single defender.
	/// </summary>
	int DefenderWaveSize()
	{
		return 1;
	}
	
	/// <summary>
	/// Defenders take the player's troop level for the general's tag.
	/// </summary>
	int GetDefenderLevel()
	{
		return ec.pm.GetTroopLevel(m_activeGeneral);
	}
	
	public float GetTotalDamageDealt()
	{
		float totalDamage = 0;
		foreach(EntityController defender in m_spawnedDefenders)
		{
			totalDamage += defender.GetTotalDamageDealt();
		}
		return totalDamage;
	}
	

	/// <summary>
	/// The defender is the general's own unit type, placed on a random edge point of the building's
	/// bounds. Its defender tag keeps _LookForEnemy from counting it, and its charge, empower and
	/// retarget tags are stripped.
	/// </summary>
	void SpawnDefender()
	{
		EntityController defender = GameObjectFactory.CreateEntityByConfig(m_activeGeneral, ec.pm);
		defender.ForcePosition(Util.GetRandomOnBoundsEdgeForBattle(ec.isobody.GetBounds()));
		defender.SetLevel(GetDefenderLevel());
		defender.SetAttackMode(true);
		defender.GetTagComponent().AddTag(TagEnum.defender);
		defender.GetTagComponent().AddTag(TagEnum.attackable);

		if(defender.GetTagComponent().HasTag(TagEnum.retarget_to_attacking_defender))
			defender.GetTagComponent().RemoveTag(TagEnum.retarget_to_attacking_defender);

		if(defender.GetTagComponent().HasTag(TagEnum.can_charge))
			defender.GetTagComponent().RemoveTag(TagEnum.can_charge);

		if(defender.GetTagComponent().HasTag(TagEnum.can_empower))
			defender.GetTagComponent().RemoveTag(TagEnum.can_empower);

		// Tracked for damage totals before it joins the simulation.
		m_spawnedDefenders.Add(defender);

		Main.GetInstance().AddToSimulation(defender);
		m_defendersCreated++;

		Main.GetInstance().battleMgr.RecordDefenderCreation();

		PopulateDefenders();

		Main.GetInstance().StartCoroutine(CreateDefenders());
		Main.GetInstance().battleMgr.RecordGeneralDefenseActivation(defender);
		//[!] While defending, the general is removed and placed elsewhere.
		ec.RemoveGarrisonedGeneral();
	}

	void PopulateDefenders()
	{
		if(m_defenders == null)
			m_defenders = new List<TagEnum>();
		else
			m_defenders.Clear();

		if(m_defenderLevels == null)
			m_defenderLevels = new Dictionary<TagEnum,int>();
		else
			m_defenderLevels.Clear();
	}

	System.Collections.IEnumerator CreateDefenders()
	{
		while(m_defenders.Count > 0)
		{
			TagEnum defenderType = m_defenders[0];
			EntityController defender = GameObjectFactory.CreateEntityByConfig(defenderType, ec.pm);
			defender.SetLevel(m_defenderLevels[defenderType]);
			defender.SetAttackMode(true);
			defender.ForcePosition(Util.GetRandomOnBoundsEdgeForBattle(ec.isobody.GetBounds()));
			Main.GetInstance().AddToSimulation(defender);
			Main.GetInstance().battleMgr.RecordDefenderCreation();
			while(!defender.InSimulation)
				yield return new WaitForFixedUpdate();	

			m_defenders.RemoveAt(0);
		}
	}
	
	/// <summary>
	/// Adds the attack bounds' half-width, rounded up, to the aggro range: an aggro range of 10
	/// with extents.x 2.3 gives 13.
	/// </summary>
	public int GetRange()
	{
		var bounds = ec.GetAttackBounds();
		return Config().aggroRange + (int) Math.Ceiling(bounds.extents.x); 
	}
	
	private bool m_overlayInitialized = false;

	TagEnum m_activeGeneral = TagEnum.NULL;
	bool m_force = false;

	List<TagEnum> m_defenders = null;
	Dictionary<TagEnum, int> m_defenderLevels = null;

	public void SetActiveGeneral(TagEnum general)
	{
		m_activeGeneral = general; 
		Main.GetInstance().UpdateEntity(ec);
	}
	public void DeactivateGeneral()
	{
		m_activeGeneral = TagEnum.NULL;
	}

	public TagEnum GetActiveGeneral()
	{
		return m_activeGeneral;
	}

	/// <summary>
	/// Only the active general is saved, as its string tag.
	/// </summary>
	public object GetSaveObject()
	{

		Dictionary<string, object> data = new Dictionary<string, object>();
		data["m_activeGeneral"]		= Tag.GetStringFromTag(m_activeGeneral);
		return data;
	}

	/// <summary>
	/// obj is expected to be a string-keyed dictionary; a missing key leaves the current general
	/// unchanged.
	/// </summary>
	public void LoadObject(object obj)
	{

		Dictionary<string, object> data	    = obj as Dictionary<string, object>;
		if(data.ContainsKey("m_activeGeneral"))
			m_activeGeneral 	= Tag.GetTagFromString((string)data["m_activeGeneral"]);
	}

}
