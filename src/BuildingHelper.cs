/*
 * Tracks a building entity's hit points, death, fire effects, road buff effect and destruction,
 * working through the EntityController it is built with. UpdateHealth applies damage or healing,
 * marks the building dead at zero and starts fire once health falls below a share of the maximum.
 * The state machine built in InitOnceOnCreateNew polls the dead flag each FixedUpdate tick and
 * either revives a regenerating building or runs the destruction steps. GetMaxHealth stacks player
 * stats, tags and nearby boost entities as percentage bonuses on a base value. InitOnceOnCreateNew
 * must run before Reset, which uses the state machine without a null check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class BuildingHelper
{
	public static int STATE_IDLE = 1;
	public static int STATE_DESTROYED = 2;
	public static int STATE_CLEANING_UP = 3;
	/// <summary>
	/// Fraction of maximum health below which a living building catches fire; with a maximum of
	/// 1000, fire starts once health drops under 800.
	/// </summary>
	public static float FIRE_HEALTH = 0.8f;
	/// <summary>
	/// Measured in the same units as Main.getTime; the fire stops once this long passes with no
	/// health change.
	/// </summary>
	public static float FIRE_DISSIPATE_TIME = 10f;
	
	/// <summary>
	/// Holds the Main.getTime value recorded by FixedUpdate after the latest health change, not an
	/// elapsed span.
	/// </summary>
	private double m_timeSinceHealthChange;
	/// <summary>
	/// Set by every health write and cleared by FixedUpdate, which then restarts the fire
	/// dissipation countdown.
	/// </summary>
	private bool m_healthUpdated = false;
	
    private StateMachine2 m_stateMachine;
    /// <summary>
    /// Set only in UpdateHealth; cleared by Reset or when the idle state revives a regenerating
    /// building.
    /// </summary>
    private bool m_dead = false;
    private EntityController ec;
	
	private bool m_onFire = false;
	/// <summary>
	/// True only when AudioMgr.Play reported that the fire sound started, so StopFire stops only a
	/// sound that is playing.
	/// </summary>
	private bool isPlayingFireAudio = false;
    private int m_health = 0;
	private bool m_roadBuffMode = false;
	
	/// <summary>
	/// Base health from configuration: houses use GlobalVars by age, other buildings index the
	/// config list with the 1-based age, so age 1 reads element 0.
	/// </summary>
	private int m_configMaxHealth
	{
		get
		{
			if (ec.HasTag(TagEnum.citizen_home))
			{
				return GlobalVars.HouseHealth(ec.GetAge());
			}
			else
			{
				return Config().configMaxHealthList[ec.GetAge() - 1];
			}
		}
	}
	
	public BuildingHelper(EntityController ec)
	{
		this.ec = ec;
		m_health = 0;
	}
	
    public BuildingHelperConfig Config()
    {
        return ec.c.buildingHelperConfig;
    }
	
	public void FillHealth()
	{
		m_healthUpdated = true;
		// Uses the entity controller's maximum, so every bonus counted there is included.
		m_health = (int)ec.GetMaxHealth();
	}

    // Basically if it's dead, it can't be attacked
    public bool CanBeAttacked()
    {
        return !m_dead;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    // Always allow selection
    public bool CanBeSelected()
    {
        return true;
    }
	
	public void StartRoadBuffMode(float time)
	{
		// Returning early keeps a second call from playing the buff particle twice, and hidden
		// buildings show no buff.
		if (m_roadBuffMode || ec.display.IsHidden()) 
		{
			return;
		}
		// Town halls and roads show the level 2 effect, all other buildings the level 1 effect.
		TagEnum tagEnum = (Tag.HasTag(ec, TagEnum.town_hall) || Tag.HasTag(ec, TagEnum.road)) ? 
			TagEnum.effect_buff_lvl2 : TagEnum.effect_buff_lvl1;
		ParticleEffectsMgr.instance.PlayBuffParticle(tagEnum, ec);
		
		m_roadBuffMode = true;
	}
	
	public void EndRoadBuffMode()
	{
		if (!m_roadBuffMode) 
		{
			return;
		}

		m_roadBuffMode = false;
		// Recomputed with the same rule as StartRoadBuffMode, so it stops the particle that was
		// started as long as the tags have not changed.
		TagEnum tagEnum = (Tag.HasTag(ec, TagEnum.town_hall) || Tag.HasTag(ec, TagEnum.road)) ? 
			TagEnum.effect_buff_lvl2 : TagEnum.effect_buff_lvl1;
		
		ParticleEffectsMgr.instance.StopLoopedParticle(tagEnum, ec);
	}
	
	public void UpdateHealth(float delta)
	{
		UpdateHealth(delta, true);
	}
	
	public void UpdateHealth(float delta, bool fireEffects)
	{
		m_healthUpdated = true;
		bool entityStillExists = false;
		// Health already at or below zero on entry calls OnDeath and skips the death and fire
		// handling for this call. The constructor sets health to zero, so FillHealth or SetHealth
		// should come first.
		if (m_health <= 0)
		{
			ec.OnDeath();
			entityStillExists = true;
		}
		// The cast truncates toward zero, so a delta of -2.7 removes 2 points.
		m_health += (int)delta;
		if (fireEffects && !entityStillExists)
		{
			if (m_health <= 0)
			{
				m_dead = true;
				if (ec.IsAoeSource())
				{
					Main.GetInstance().aoeManager.UnregisterAoeSource(ec);
				}
				StopFire();
			}
			
			// Fire needs a living building that is not already burning, below FIRE_HEALTH of its
			// maximum, not a caravan or toll collector, with an active game object.
			if (!m_dead && !m_onFire && m_health < ec.GetMaxHealth() * (FIRE_HEALTH)
				&& !ec.GetTagComponent().HasTag(TagEnum.caravan)
				&& !ec.GetTagComponent().HasTag(TagEnum.toll_collector)
				&& ec.gameObject.activeSelf)
			{
				StartFire();
			}
		}
	}
	
	
	
	public void PlayRegenerativeFire()
	{
		// Walls never show regenerative fire.
		if (ec.entityId == TagEnum.wall) 
		{
			return;
		}
		
		StartFire();
	}
	
	public void StopRegenerativeFire()
	{
		if (ec.entityId == TagEnum.wall) 
		{
			return;
		}
		
		StopFire();
	}
	
	/// <summary>
	/// Has no on-fire check of its own; UpdateHealth guards with m_onFire before calling it.
	/// </summary>
	private void StartFire()
	{
		ParticleEffectsMgr.instance.PlayBuffParticle(TagEnum.fire, ec);
		isPlayingFireAudio = AudioMgr.Play (TagEnum.building, AudioClipAction.OnFire);
		m_onFire = true;
	}
	
	public void StopFire()
	{
		// Does nothing when not burning, so callers such as Reset and OnRemovedFromSimulation may
		// call it freely.
		if(m_onFire)
		{
			ParticleEffectsMgr.instance.StopLoopedParticle(TagEnum.fire, ec);
			if (isPlayingFireAudio)
			{
				AudioMgr.Stop (TagEnum.building, AudioClipAction.OnFire);
			}
			m_onFire = false;
			isPlayingFireAudio = false;
		}
		
	}
	// percent a decimal i.e 0.9 to a number 0-1
	public void UpdatePercentHealth(float percent)
	{
		UpdateHealth (percent * GetMaxHealth ());
	}
	
	public bool IsAtFullHealth()
	{
		// Health restored above a lowered maximum still counts as full.
		return m_health >= GetMaxHealth();
	}
	
	public float GetHealth()
    {
		// An entity can be loaded with a negative health, so never report less than zero.
        return Mathf.Max(m_health, 0);
    }
	
	public float GetMaxHealth()
	{
		int max_health;
		int buildingHealth = ec.m_maxStats.Get(TagEnum.HEALTH);
		// A nonzero HEALTH entry in the entity's max stats overrides the configured base.
		if (buildingHealth != 0)
		{
			max_health = buildingHealth;
		}
		else
		{
			// storing max health of building in maxHealthList.
			max_health = m_configMaxHealth;
		}
		
		// Unfinished buildings can only have 20% of max health.
		if(!ec.IsConstructed())
		{
			max_health = (max_health * 20) / 100;
		}
		
		// Every bonus below is a percentage point added to 100; most apply only when the building
		// has the matching tag.
		int healthBonus = ec.pm.GetTotalStat(TagEnum.BUILDING_HEALTH_BONUS);
		int templeBonus = ec.GetTagComponent().HasTag(TagEnum.defensive) ? ec.pm.GetTotalStat(TagEnum.TEMPLE_DEFENSE) : 0;
		int connectedRoadBonus = ec.m_stats.Get(TagEnum.CONNECTED_ROAD_HP);
		int farmBonus = ec.GetTagComponent().HasTag(TagEnum.food_mine) ? ec.pm.GetTotalStat(TagEnum.FARM_HEALTH_BONUS) : 0;
		int caravanBonus = ec.GetTagComponent().HasTag(TagEnum.caravan) ? ec.pm.GetTotalStat(TagEnum.CARAVAN_HEALTH_BONUS) : 0;
		int techCastleBonus = ec.GetTagComponent().HasTag(TagEnum.castle)? ec.pm.GetTotalStat(TagEnum.TECH_CASTLE_HITPOINT_BONUS) :0;
		int ballistaBonus = ec.GetTagComponent().HasTag(TagEnum.defender_tower_heavy)? ec.pm.GetTotalStat(TagEnum.TECH_BALLISTA_HITPOINT_BONUS) : 0;
		int redoubtBonus = ec.GetTagComponent().HasTag(TagEnum.tower_redoubt)? ec.pm.GetTotalStat(TagEnum.TECH_REDOUBT_HITPOINT_BONUS) : 0;
		int towerBonus = ec.GetTagComponent().HasTag(TagEnum.defender_tower_archer)? ec.pm.GetTotalStat(TagEnum.TECH_TOWER_HITPOINT_BONUS) : 0;
		int cannonBonus = ec.GetTagComponent().HasTag(TagEnum.cannon)? ec.pm.GetTotalStat(TagEnum.TECH_CANNON_HITPOINT_BONUS) : 0;
		int garrisonBonus = ec.GetTagComponent().HasTag(TagEnum.defender_tower_soldier)? ec.pm.GetTotalStat(TagEnum.TECH_GARRISON_HITPOINT_BONUS) : 0;
		int stableBonus = ec.GetTagComponent().HasTag(TagEnum.defender_tower_cavalry)? ec.pm.GetTotalStat(TagEnum.TECH_STABLE_HITPOINT_BONUS) : 0;
		int townhallBonus = ec.GetTagComponent().HasTag(TagEnum.town_hall)? ec.pm.GetTotalStat(TagEnum.TECH_TOWNCENTER_HITPOINT_BONUS): 0;
		int armoryHitpoinBonus = ec.GetTagComponent().HasTag(TagEnum.armory) ? ec.pm.GetTotalStat(TagEnum.TECH_BLACKSMITH_HITPOINT_BONUS) : 0;
		int templeHitpointBonus = ec.GetTagComponent().HasTag(TagEnum.temple) ? ec.pm.GetTotalStat(TagEnum.TECH_TEMPLE_HITPOINT_BONUS) : 0;
		int wallHitpointBonus = ec.GetTagComponent().HasTag(TagEnum.wall) ? ec.pm.GetTotalStat(TagEnum.TECH_WALL_HITPOINT_BONUS) : 0;
		int housesHitpointBonus = ec.GetTagComponent().HasTag(TagEnum.citizen_home) ? ec.pm.GetTotalStat(TagEnum.TECH_HOUSE_HITPOINT_BONUS) : 0;
		int totalBoostHitpointBonus = 0;
		
		// Each boost entity whose range reaches this building adds its hit point boost amounts for
		// the categories this building belongs to.
		IList<EntityController> entities = Main.GetInstance().tagQuery.Get(TagEnum.boost);
		foreach (EntityController bec in entities)
		{
			if (Util.AttackerRangeCheck(ec, bec, bec.GetRange()) == true)
			{
				// Walls do not get the general hit point boost, though the other categories still
				// apply to them.
				if (!ec.GetTagComponent().HasTag(TagEnum.wall))
				{
					totalBoostHitpointBonus += bec.GetBoostAmount(TagEnum.boost_hitpoints);
				}
				if (ec.GetTagComponent().HasTag(TagEnum.food_storage) ||
				    Tag.HasTag(ec, TagEnum.market) ||
				    Tag.HasTag(ec, TagEnum.gold_storage_2) ||
				    ec.GetTagComponent().HasTag(TagEnum.trade_good_storage))
				{
					totalBoostHitpointBonus += bec.GetBoostAmount(TagEnum.boost_storage_hitpoints);
				}
				if (ec.GetTagComponent().HasTag(TagEnum.defensive))
				{
					totalBoostHitpointBonus += bec.GetBoostAmount(TagEnum.boost_defense_hitpoints);
				}
				if (ec.GetTagComponent().HasTag(TagEnum.castle))
				{
					totalBoostHitpointBonus += bec.GetBoostAmount(TagEnum.boost_castle_hitpoints);
				}
				if (ec.GetTagComponent().HasTag(TagEnum.barracks))
				{
					totalBoostHitpointBonus += bec.GetBoostAmount(TagEnum.boost_barracks_hitpoints);	
				}
			}
		}
		
		// With a base of 1000, a 15 point player bonus and a 10 point boost, the percent is 125
		// and the result is 1250; the integer division drops any fraction.
		int percent = 100 + healthBonus + templeBonus + connectedRoadBonus + farmBonus + caravanBonus + totalBoostHitpointBonus + ballistaBonus + redoubtBonus + techCastleBonus + towerBonus + cannonBonus + garrisonBonus + stableBonus + townhallBonus + armoryHitpoinBonus+templeHitpointBonus+housesHitpointBonus+wallHitpointBonus;
		return (max_health * percent / 100);
	}
	
	public void SetHealth(int val)
	{
		m_health = val;
	}

    public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
    {
		// At the peaceful home, a damaged building is refilled before its bar is shown.
		if (Main.GetInstance().IsAtPeacefulHome() && this.m_health != GetMaxHealth())
		{
			FillHealth();
		}
        // Roads and traps show no hit point bar.
        if (!ec.GetTagComponent().HasTag(TagEnum.road) && !ec.GetTagComponent().HasTag (TagEnum.trap))
        {
            InfoBarData data;

            // Hit points data
            data = new InfoBarData();
            data.max = ec.GetMaxHealth();
            data.current = ec.GetHealth();
            data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_hitpoints");
            data.title = NumericFormatter.ToDelimitedString(data.current);
            data.spriteId = "icon_action_hitpoints";
            infoBarDataList.Add(data);
        }
    }

    public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
    {
        if (!ec.GetTagComponent().HasTag(TagEnum.road) && !ec.GetTagComponent().HasTag (TagEnum.trap))
        {
            InfoBarData data;

            // Hit points data
            data = new InfoBarData();
            // The bar's maximum is the top health across levels, not the current maximum.
            data.max = ec.GetMaxLevelAmount(TagEnum.HEALTH);
            data.current = ec.GetHealth();
            data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_hitpoints");
            data.title = NumericFormatter.ToDelimitedString(data.current);
			int levelUp = ec.GetNextLevelAmount(TagEnum.HEALTH);
			// The upgrade gain is shown only when the next level raises health.
			if (levelUp > 0)
			{
				data.changedAmount = NumericFormatter.ToDelimitedString(levelUp);
			}
            data.spriteId = "icon_action_hitpoints";
            infoBarDataList.Add(data);
        }
    }

    public void FixedUpdate()
    {
        if (m_stateMachine != null)
        {
            m_stateMachine.Tick();
        }
		
		if (m_onFire)
		{
			// The dissipation countdown runs only for dead buildings, walls or the peaceful home;
			// otherwise fire stays until health rises or StopFire is called.
			if (IsDead() || ec.IsWall() || Main.GetInstance().IsAtPeacefulHome()) 
			{
				if (m_healthUpdated)
				{
					// The first tick after any health change restarts the countdown.
					m_timeSinceHealthChange = Main.getTime();
					m_healthUpdated = false;
				}
				else if (m_timeSinceHealthChange + FIRE_DISSIPATE_TIME < Main.getTime())
				{
					StopFire();
				}
				else if (!isPlayingFireAudio)
				{
					// Retries the fire sound in case AudioMgr.Play did not start it earlier.
					isPlayingFireAudio = AudioMgr.Play(TagEnum.building, AudioClipAction.OnFire);
				}
			}
		}
    }

    public void InitOnceOnCreateNew()
    {
        IsoBody m_isoBody = ec.isobody;
        // Both states poll fields each tick; the dead flag set in UpdateHealth is what moves the
        // machine out of idle.
        m_stateMachine = new StateMachine2(3);
        m_stateMachine.register(STATE_IDLE, 2, () =>
        {
            if (m_dead)
            {
                // A dead building that cannot regenerate moves to the destroyed state and plays
                // its destruction particles.
                if (!ec.IsRegenerating())
                {
                    m_stateMachine.nextState = STATE_DESTROYED;
                    Main.GetInstance().ParticleDestruction(IsoTransform.iso2Screen(m_isoBody.position), m_isoBody.box.x);
                }
                // If it's dead, but can regenerate, immediatley rebuild and drain from storages
                else
                {
                    // Revival clears only the dead flag; health is left as it was.
                    m_dead = false;                    
                    m_stateMachine.nextState = STATE_IDLE;
                }

            }
        });
        m_stateMachine.register(STATE_DESTROYED, 0, () =>
        {
            // IsoBody parameter is somewhat gimmicky to appease closure/delegate limitations
            IsoBody isobody = m_isoBody;
            // The building is removed from collision and the world before being recorded as a
            // death in battle.
            isobody.DestroyCollision();
            Main.GetInstance().m_world.RemoveObjectBuilding(ec);
            // need this to tell IncrementalDemMgr not to generate quests for following entities
            ec.OnKilled();
            Main.GetInstance().battleMgr.RecordDeath(ec);
            // only caravans should become destroyed (even if they have no destroyed display state)
            if (ec.entityId == TagEnum.caravan)
            {
                ec.ChangeDisplayState(TagEnum.die, TagEnum.n);
            }
            else
            {
                // Buildings without a destroyed display state throw here; the error is logged and
                // destruction still completes.
                try
                {
                    ec.display.changeState("destroyed");
                    ec.display.RemoveCurrentState("secondary");
                }
                catch (Exception)
                {
                    DBG.Log("No destroyed image for: " + ec.gameObject.name, DBG.LogSeverity.SEVERE);
                }
            }
        });
    }

    public void OnMoveStart()
    {
        // Citizens working on this building are told to wait until OnMoveComplete sends them back.
        List<EntityController> citizens = Main.GetInstance().citizenManager.GetCitizensOnJob(ec);
        if (citizens.Count > 0)
        {
            foreach (EntityController citizen in citizens)
            {
                citizen.WaitWhileJobTargetMoving();
            }
        }
    }

    public void OnMoveComplete(bool saveEntity, bool showMessages = true)
    {
        // if this building is within range of the player's town hall, it will be connected and activated
        if (Util.GetCurrentWorldTownHall() != null)
        {
            Util.GetCurrentWorldTownHall().CheckTownHallConnections(showMessages);
        }
        if (saveEntity)
        {
            Main.GetInstance().UpdateEntity(ec);
        }
        List<EntityController> citizens = Main.GetInstance().citizenManager.GetCitizensOnJob(ec);
        if (citizens.Count > 0)
        {
            foreach (EntityController citizen in citizens)
            {
                citizen.RushToMovedJobTarget();
            }
        }
    }

    public void Reset()
    {
        StopFire();
        m_dead = false;
        // Both current and next state are set so the machine does not carry on into a pending
        // destroyed state.
        m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
        // A zero delta without fire effects marks health updated and calls OnDeath if health is at
        // or below zero.
        UpdateHealth(0, false);
    }

    public void OnAddedToSimulation()
    {
        ec.SetEntityColor(Util.GetDefenderColor());
    }

    public void OnRemovedFromSimulation()
    {
        // Clears looping fire and buff effects so they do not continue after removal.
        StopFire();
        EndRoadBuffMode();
    }
}
