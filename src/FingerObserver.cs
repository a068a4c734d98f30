/*
 * Tracks touches by finger id across frames and raises static events when fingers are placed,
 * moved or held still, lifted, or tapped. ShouldObserve runs first each frame: it removes and
 * reports fingers whose touches are gone, and holds everything back while a touch that started on
 * the HUD is still down. Observe then creates or updates one finger per touch and fires the
 * matching events. The stored fingers reach GestureObserver through Inputs and enumeration.
 */
using System.Collections;
using System.Collections.Generic;

using System.Linq;

using UnityEngine;

public class FingerObserver : IEnumerable, IInputObserver<Finger>, IEnumerable<Finger>
{
    public delegate void FingerEventHandler(Finger finger);
	
	/// <summary>
	/// Each event starts with an empty handler, so it can be raised with no subscribers.
	/// </summary>
	public static event FingerEventHandler FingerPlaced = delegate { };
    public static event FingerEventHandler FingerActive = delegate { };
    public static event FingerEventHandler FingerLifted = delegate { };
    public static event FingerEventHandler FingerTapped = delegate { };
	
	// Store fingers during observation. Ids are the keys (hash).
	private readonly Dictionary<int, Finger> m_fingers;
	
	// Prevent touch spill from a popup onto an underlying sprite. This way,
	// treat touch as held down between touches.
	private bool m_waitForRelease;

	private static FingerObserver s_instance;
	
	private FingerObserver()
	{
		m_fingers = new Dictionary<int, Finger>();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public int Count
	{
		get {return m_fingers.Count;}
	}
	
	public static FingerObserver Instance
	{
		get
		{
			return s_instance ?? (s_instance = new FingerObserver());
		}
	}
	
	public bool ShouldObserve(float deltaTime)
	{
		// While the HUD wait is on, any touch blocks observation; only a frame with zero touches
		// ends the wait.
		if (Input.touchCount > 0 && m_waitForRelease) {
			return false;
		}

		// More fingers than touches means some touches vanished without an Ended phase; keys are
		// copied first because entries are removed inside the loop.
		if (m_fingers.Count > Input.touchCount) {
			var touchIds = new HashSet<int>();
			for (int i = 0; i < Input.touchCount; i++) {
				touchIds.Add(Input.GetTouch(i).fingerId);
			}
			var pawns = new HashSet<int>(m_fingers.Keys);
			foreach (int id in pawns) {
				if (!touchIds.Contains(id)) {
					FingerLifted(m_fingers[id]);
					m_fingers.Remove(id);
				}
			}
		}
		
		if (Input.touchCount == 0) {
			m_waitForRelease = false;
			return false;
		}

		return true;
	}
	
	public void Observe(float deltaTime)
	{
		for (int i = 0; i < Input.touchCount; i++) {
			Touch touch = Input.GetTouch(i);
			Finger finger;
			
			// With no fingers stored, a touch on the HUD layer starts the wait and ends the frame
			// before anything is stored or announced.
			if (m_fingers.Count == 0) {
				finger = new Finger(touch);
				if (finger.IsOnLayer(UICamera.mainCamera, LayerMask.NameToLayer("HUD"))) {
					m_waitForRelease = true;
					return;
				}
			}
			else if (!m_fingers.TryGetValue(touch.fingerId, out finger)) {
				finger = new Finger(touch);
			}
			else {
				// The delta is measured against the position stored on the previous observation.
				finger.DeltaTime = deltaTime;
				finger.DeltaPosition = touch.position - finger.Position;
				finger.Position = touch.position;
			}
			
			// Began leaves State unchanged, so a new finger stays Placed for its first frame.
			switch (touch.phase) {
			case TouchPhase.Moved: finger.State = FingerState.Moved; break;
			case TouchPhase.Stationary: finger.State = FingerState.Stationary; break;
			case TouchPhase.Ended:
			case TouchPhase.Canceled: finger.State = FingerState.Lifted; break;
			}
			
			// A finger that begins and ends in one frame is stored, announced as placed, then
			// lifted and removed below.
			bool newFinger = !m_fingers.ContainsKey(finger.Id);
			if (newFinger) {
				FingerPlaced(finger);
				m_fingers[finger.Id] = finger;
			}
			
			if (finger.State == FingerState.Moved || finger.State == FingerState.Stationary) {
				FingerActive(finger);
			}
			if (finger.State == FingerState.Lifted) {
				FingerLifted(finger);
				m_fingers.Remove(finger.Id);
			}
			if (touch.tapCount > 0) {
				FingerTapped(finger);
			}
		}
	}

	public IEnumerable<IInput> Inputs
	{
		get
		{
			foreach (Finger finger in m_fingers.Values) {
				yield return finger;
			}
		}
	}

	public IEnumerator<Finger> GetEnumerator()
	{
		return m_fingers.Values.GetEnumerator();
	}

}
