/*
 * Turns a defensive entity through 16 fixed directions and picks its sprites. Angles run from 0 to
 * 3375 in steps of 225, out of 3600 for a full turn. A state machine ticks each FixedUpdate: idle
 * at peaceful home turns to a random direction at intervals, defending turns toward the target or
 * a random direction, and dead shows the die frame. InitOnceOnCreateNew must run before
 * FixedUpdate, OnKilled or OnAddedToSimulation, because they use the state machine it creates.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class RotatingShooterHelper
{
	#region initial

	private EntityController ec;

	public RotatingShooterHelper (EntityController ec)
	{
		this.ec = ec;
	}

	#endregion

	public static string STATE_IDLE = "state_idle";
	public static string STATE_DEFENDING = "state_defending";
	public static string STATE_DEAD = "state_dead";

	/// <summary>
	/// The keys go counter-clockwise from east (0) through north (900) to east-south-east (3375).
	/// The current and target angles are used directly as keys, so they must stay multiples of 225
	/// within 0 to 3375.
	/// </summary>
	public static Dictionary <int, TagEnum> ROTATIONS = new Dictionary <int, TagEnum> ()
	{
		{0, TagEnum.e},
		{225,  TagEnum.ne_e},
		{450,  TagEnum.ne},
		{675,  TagEnum.n_ne},
		{900,  TagEnum.n},
		{1125, TagEnum.nw_n},
		{1350, TagEnum.nw},
		{1575, TagEnum.w_nw},
		{1800, TagEnum.w},
        {2025, TagEnum.w_sw},
        {2250, TagEnum.sw},
		{2475, TagEnum.s_sw},
		{2700, TagEnum.s},
        {2925, TagEnum.se_s},
        {3150, TagEnum.se},
        {3375, TagEnum.e_se},
	};

	#region initonce variables

	private Display m_display;

	private IsoBody m_isoBody;

	private StateMachine m_stateMachine;

	#endregion

	#region instance variables

	private EntityController m_target;
	
	private bool m_firing = false;

	/// <summary>
	/// The Main.getTime value at the last random idle pick, compared with the cooldown below.
	/// </summary>
	private double m_lastIdleRotation;

	private float m_idleRotationCooldown = 5f;

	private bool m_inSimulation = false;

	private float m_rotationSpeed;

	private int m_currentAngle;

	private int m_targetAngle;

	#endregion

	public void FixedUpdate ()
	{
		// Below level 1 the state machine does not tick at all.
		if (ec.GetLevel () < 1) {
			return;
		}
		m_stateMachine.Tick ();
	}
	
	public void SetTarget (EntityController target)
	{
		m_target = target;
	}

	private void RotateToTarget ()
	{
		Vector3 direction = m_target.isobody.GetBaseCenter () - m_isoBody.GetBaseCenter ();
		ec.isobody.direction = direction;

		UpdateTargetAngle (direction);
		UpdateCurrentAngle ();
		ChangeRotationState (false);
	}

	private void RotateToBorder ()
	{
		// A new random direction is picked only after the cooldown has passed. The random index is
		// matched by walking the key sequence, and the angle keeps turning toward the last pick
		// between picks.
		if (Main.getTime () - m_idleRotationCooldown > m_lastIdleRotation) {
			int randomIndex = Util.RandomRangeInclusive (0, ROTATIONS.Keys.Count - 1);
			int index = 0;
			foreach (int key in ROTATIONS.Keys) {
				if (index == randomIndex) {
					m_targetAngle = key;
					break;
				}
				index++;
			}
			m_lastIdleRotation = Main.getTime ();
		}

		UpdateCurrentAngle ();
		ChangeRotationState (false);
	}

	private void UpdateTargetAngle (Vector3 direction)
	{
		bool x = ec.entityId == TagEnum.cannon ? false : true;
		// Cannons pass false for both flags and every other entity passes true.
		TagEnum rotation = Util.GetDirectionFromV3 (direction, x, x, true);

		// There is no default case, so a direction not listed leaves the previous target angle
		// unchanged.
		switch (rotation) {
		case TagEnum.e:
			m_targetAngle = 0;
			break;
		case TagEnum.ne_e:
			m_targetAngle = 225;
			break;
		case TagEnum.ne:
			m_targetAngle = 450;
			break;
		case TagEnum.n_ne:
			m_targetAngle = 675;
			break;
		case TagEnum.n:
			m_targetAngle = 900;
			break;
		case TagEnum.nw_n:
			m_targetAngle = 1125;
			break;
		case TagEnum.nw:
			m_targetAngle = 1350;
			break;
		case TagEnum.w_nw:
			m_targetAngle = 1575;
			break;
		case TagEnum.w:
			m_targetAngle = 1800;
			break;
		case TagEnum.w_sw:
			m_targetAngle = 2025;
			break;
		case TagEnum.sw:
			m_targetAngle = 2250;
			break;
		case TagEnum.s_sw:
			m_targetAngle = 2475;
			break;
		case TagEnum.s:
			m_targetAngle = 2700;
			break;
		case TagEnum.se_s:
			m_targetAngle = 2925;
			break;
		case TagEnum.se:
			m_targetAngle = 3150;
			break;
		case TagEnum.e_se:
			m_targetAngle = 3375;
			break;
		}
	}

	/// <summary>
	/// Moves one 225 step per call along the shorter way round. From 0 toward 3375, the difference
	/// 3375 is above 1800, so 225 is subtracted, giving -225, which wraps to 3375 in one step. A
	/// difference of exactly 1800 turns by adding 225.
	/// </summary>
	private void UpdateCurrentAngle ()
	{
		if (m_currentAngle != m_targetAngle) {
			int difference = m_targetAngle - m_currentAngle;
			if (difference > 0) {
				if (difference > 1800) {
					m_currentAngle -= 225;
				} else {
					m_currentAngle += 225;
				}
			} else {

				if (difference > -1800) {
					m_currentAngle -= 225;
				} else {
					m_currentAngle += 225;
				}
			}

			// reset angle to stay within 0 - 3600 range
			if (m_currentAngle < 0) {
				m_currentAngle += 3600;
			}
			if (m_currentAngle >= 3600) {
				m_currentAngle -= 3600;
			}
		}
	}

	public void FireProjectile ()
	{
		ec.StartCoroutine (_PrepareToFireProjectile ());
	}

	private IEnumerator _PrepareToFireProjectile ()
	{
		m_firing = true;
		// Waits ATTACK_SPEED/200 seconds, shows the attack frame, and returns to the idle frame
		// half a second later. While m_firing is true, the defending tick does not rotate.
		yield return new WaitForSeconds (ec.GetStats().Get (TagEnum.ATTACK_SPEED) / 200f);

		// Uses the target angle, not the current one, so the shot faces the aim even if the turn
		// has not finished.
		TagEnum rotation = ROTATIONS [m_targetAngle];
		if (!ec.IsDead ()) {
		ec.ChangeDisplayState (TagEnum.attack, rotation);
		}
		yield return new WaitForSeconds (0.5f);
		ChangeRotationState (false);
		m_firing = false;
	}

	#region init / override methods

	private void InitStateMachine ()
	{
		m_stateMachine = new StateMachine ();
		m_stateMachine.profilerId = GetType ().ToString ();
		m_stateMachine.register (STATE_IDLE, StateMachine.ON_ENTER, delegate {
			ec.UpdateDisplay ();
		});

		m_stateMachine.register (STATE_IDLE, StateMachine.ON_TICK, delegate {
			if (Main.GetInstance().IsAtPeacefulHome ()) {
				RotateToBorder ();
			} else {
				m_stateMachine.nextState = STATE_DEFENDING;
			}
		});
		
		m_stateMachine.register (STATE_DEFENDING, StateMachine.ON_ENTER, delegate {
			ec.UpdateDisplay ();
		});

		m_stateMachine.register (STATE_DEFENDING, StateMachine.ON_TICK, delegate {
			if (!m_firing) {
				if (m_target != null) {
					RotateToTarget ();
				} else {
					RotateToBorder ();
				}
			}
		});

		m_stateMachine.register (STATE_DEAD, StateMachine.ON_ENTER, delegate {
			ec.ChangeDisplayState (TagEnum.die, TagEnum.n);
		});

		m_stateMachine.nextState = STATE_IDLE;
	}



	public void OnKilled ()
	{
		m_stateMachine.nextState = STATE_DEAD;
	}

	public void OnAddedToSimulation ()
	{
		// Sets both the current and next state, so a dead state left over from a previous run is
		// replaced by idle.
		m_stateMachine.currentState = m_stateMachine.nextState = STATE_IDLE;
		m_inSimulation = true;
	}

	public void InitOnceOnCreateNew ()
	{
		m_display = ec.display;
		m_isoBody = ec.isobody;
		InitStateMachine ();
	}

	public void Reset ()
	{
		m_lastIdleRotation = Main.getTime ();
		m_target = null;
		m_firing = false;
		m_inSimulation = false;
		m_currentAngle = 0;
		m_targetAngle = 0;
	}

	public void ChangeRotationState (bool forceReplay)
	{		
		if (!ec.IsDead ()) {
			TagEnum dir = ROTATIONS [m_currentAngle];
			ec.ChangeDisplayState (TagEnum.idle, dir); 
		}
	}

	public void UpdateDisplay ()
	{
		ec.UpdateSecondaryDisplay ();

		// In simulation, a level-0 entity shows the die frame instead of a direction.
		if (m_inSimulation && ec.GetLevel() == 0) {
			ec.ChangeDisplayState (TagEnum.die, TagEnum.n);
		} else {
		    ChangeRotationState (false);
		}
	}

	/// <summary>
	/// Not upgrading gives "level_N". Upgrading from level 0 gives "construction", and upgrading
	/// otherwise gives "upgrade_N", with N at least 1. If the display lacks that secondary state,
	/// the secondary layer is removed.
	/// </summary>
	public void UpdateSecondaryDisplay ()
	{
		string secondaryState = string.Empty;

		if (!ec.IsUpgrading ()) {
			int level = Mathf.Max (ec.GetLevel (), 1);
			secondaryState = "level_" + level;
		} else {
			if (ec.GetLevel () == 0) {
				// new proto has the construction graphics
				secondaryState = "construction";
			} else {
				int level = Mathf.Max (ec.GetLevel (), 1);
				secondaryState = "upgrade_" + level;
			}
			
		}
		
		if (m_display.HasSecondaryState (secondaryState)) {
			m_display.ChangeSecondaryState (secondaryState);
		} else {
			m_display.RemoveCurrentState ("secondary");
		}
	}
	
	#endregion
}
