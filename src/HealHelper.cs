/*
 * Makes a building heal nearby defenders in pulses during battle, and shows its range circle when
 * selected. FixedUpdate advances a battle timer by the fixed step, and each time battle_pulse
 * seconds have passed since the last pulse, every defender in range below full health gains
 * heal_amount percent of its maximum health. InitOnceOnCreateNew must run before Select or
 * OnAddedToSimulation, since both scale the range graphic it creates.
 */
using UnityEngine;
using System.Collections.Generic;
using Holoville.HOTween;

public class HealHelper {
	#region Variables
	private EntityController ec;
	private StatsHelper2 m_stats;
	private double m_lastBattleTick;
	private double m_battleTimer;
	private GameObject m_rangeRadiusGraphic;
	#endregion
	
	#region Constructors
	public HealHelper(EntityController ec) {
		this.ec = ec;
		m_stats = ec.m_stats;
	}
	#endregion
	
	#region Main Methods
	public void Reset() {
		m_battleTimer = 0.0f;
		m_lastBattleTick = 0.0f;
	}

	/// <summary>
	/// The circle grows over 0.25 s from a tiny scale to the range divided by 3.5, the same scale
	/// OnAddedToSimulation sets directly.
	/// </summary>
	public void Select() {
		if (GetRange() > 0) {
			m_rangeRadiusGraphic.transform.localScale = new Vector3(0.1f, 0.1f, 1);
			HOTween.To(m_rangeRadiusGraphic.transform, 
			           0.25f,
			           new TweenParms().Prop("localScale", new Vector3(GetRange() / 3.5f, GetRange() / 3.5f, 1)));
			m_rangeRadiusGraphic.SetActive(true);
		}
	}

	public void Unselect() {
		if (GetRange() > 0) {
			m_rangeRadiusGraphic.SetActive(false);
		}
	}

	private int GetBattlePulse() {
		return m_stats.Get(TagEnum.battle_pulse);
	}
	
	private int GetHealAmount() {
		return m_stats.Get(TagEnum.heal_amount);
	}

	public float GetRange() {
		return (float)m_stats.Get(TagEnum.RANGE);
	}
	
	public void FixedUpdate() {
		bool atPeacefulHome = Main.GetInstance().IsAtPeacefulHome();
		
		// Check the number of pulses since our last tick.
		if( ! atPeacefulHome && ! ec.IsDead() ) {
	    	// A pulse of 0 or less disables healing, and the tick is recorded even when
	    	// heal_amount is 0.
	    	if (GetBattlePulse() > 0 && m_battleTimer - m_lastBattleTick >= GetBattlePulse()) {
				if (GetHealAmount() > 0) {
					Vector3 tmp = Util.GetWorldCoordinatesOfEntity(ec);
					List<EntityController> entityControllerList;
					
					World world = Main.GetInstance().GetWorld();
					
					entityControllerList = world.GetAllInAreaOfType((int)tmp.x, (int)tmp.y,
					      		(int)GetRange(), TagEnum.defender);
					
					if (entityControllerList.Count > 0) {
						foreach (EntityController dc in entityControllerList) {
							float farmFillPercentage = dc.GetHealth()/dc.GetMaxHealth();
							
							bool atCap = farmFillPercentage >= 1.0f;
							if(!atCap) {
								// Example: max health 200 and heal_amount 15 gives 200 × 15 / 100
								// = 30.
								int healAmount = (int)dc.GetMaxHealth()*GetHealAmount()/100;
								dc.UpdateHealth(healAmount);
								Util.ShowHealAnimation(dc);
							}
						}
					}
					
					// The world's list is released after each area query.
					world.ReleaseLastList();
				}
			
				m_lastBattleTick = m_battleTimer;
			}

			m_battleTimer += Time.fixedDeltaTime;
		}
	}
	#endregion

	#region Callback Methods

	public void OnAddedToSimulation() {
		if (GetRange() > 0) {
			m_rangeRadiusGraphic.transform.localScale = 
				new Vector3(GetRange() / 3.5f, GetRange() / 3.5f, 1);
		}
	}
	
	public void InitOnceOnCreateNew() {
		m_rangeRadiusGraphic = Util.AttachRangeRadiusToGameObject(ec);
		m_rangeRadiusGraphic.SetActive(false);
	}
	#endregion
}
