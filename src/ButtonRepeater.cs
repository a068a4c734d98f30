/*
 * Turns a held button into repeated clicks that come faster the longer it is held. While pressed,
 * Update accumulates time and raises a ready flag; a caller polls IsClickReady and calls
 * RegisterClick, which plays a click sound, pulses the scale and restarts the interval.
 */
using UnityEngine;

public class ButtonRepeater : MonoBehaviour  {
	private bool m_pressed;
	private double m_lastClickTime = 0f;
	private double m_totalTimeActive = 0f;
	private double m_clickEverySec = 0.5f;
	private double m_acceleration = 20.0f;
	private bool m_isActive = false;
	private float m_repeatHoldTime;
	private float m_repeatHoldTimeLeft;
	private bool m_clickReady = false;

	public void SetRate(double rate) {
		m_clickEverySec = rate;
	}

	public void SetAcceleration(double accel) {
		m_acceleration = accel;
	}

	public bool IsPressed() {
		return m_pressed;
	}

	public double GetLastClickTime() {
		return m_lastClickTime;
	}

	public bool IsActive() {
		return m_isActive;
	}

	/// <summary>
	/// Press and release both reset all timers, so each new hold starts at the slow rate.
	/// </summary>
	public void OnPress(bool state) {
		m_repeatHoldTimeLeft = m_repeatHoldTime;
		m_pressed = state;
		m_lastClickTime = 0.0f;
		m_totalTimeActive = 0.0f;
		m_clickReady = false;
	}

	public bool IsClickReady() {
		return m_clickReady;
	}

	public void RegisterClick() {
		m_isActive = true;
		m_clickReady = false;
		m_lastClickTime = 0.0f;
		AudioMgr.Play(TagEnum.ui_click);

		TweenScale.Begin(this.gameObject, 0.1f, new Vector3(1.1f, 1.1f, 1.0f)).onFinished.Add(new EventDelegate(delegate()
		{
			TweenScale.Begin(this.gameObject, 0.1f, Vector3.one);
		}));
	}

	public void Update() {
		if (m_pressed) {
			float deltaTime = Time.deltaTime;
			m_repeatHoldTimeLeft -= deltaTime;
			m_totalTimeActive += deltaTime;

			if (m_repeatHoldTimeLeft <= 0.0f) {
				// The squared hold time is added per frame, not scaled by deltaTime. At 1 s held
				// with acceleration 20, each 60 fps frame adds about 0.017 + 0.05, reaching the
				// default 0.5 s rate in about 8 frames.
				m_lastClickTime +=  deltaTime + m_totalTimeActive * m_totalTimeActive / m_acceleration;
				
				if (m_lastClickTime >= m_clickEverySec) {
					m_clickReady = true;
				}
			}

		} else {
			m_isActive = false;
		}
	}
}
