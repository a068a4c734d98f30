/*
 * Combines the tracked fingers into one shared Gesture per frame and raises Swiped, plus Pinched
 * and Twisted when more than one finger is down. Mouse observation resets the gesture but fills
 * nothing in.
 */
using System.Collections.Generic;
using UnityEngine;

public class GestureObserver
{
	public delegate void GestureEventHandler(Gesture gesture);

    public static event GestureEventHandler Swiped = delegate { };
    public static event GestureEventHandler Pinched = delegate { };
    public static event GestureEventHandler Twisted = delegate { };
	
    private readonly Gesture m_gesture;

	private static GestureObserver s_instance;

	private GestureObserver()
	{
		m_gesture = new Gesture();
	}

	public static GestureObserver Instance
	{
		get
		{
			return s_instance ?? (s_instance = new GestureObserver());
		}
	}

	public int Count
	{
		get {return FingerObserver.Instance.Count + MouseObserver.Instance.Count;}
	}
	
	public void ObserveGestures(float deltaTime, bool shouldObserveFingerGestures, bool shouldObserveMouseGestures)
	{
		// Without any observation the gesture keeps its previous frame's values.
		if (shouldObserveFingerGestures || shouldObserveMouseGestures) {
			m_gesture.Reset(deltaTime);
		}
		
		if (shouldObserveFingerGestures) {
			this.ObserveGestures(FingerObserver.Instance);
		}
		else if (shouldObserveMouseGestures) {
			// disable pinch/twist for mouse
		}
	}
	
	private void ObserveGestures<T>(IInputObserver<T> inputObserver) where T : IInput
	{
        var count = inputObserver.Count;

        if (count == 0) return;

		var multitouch = count > 1;

		foreach (var input in (IEnumerable<T>)inputObserver) {
			m_gesture.Position += input.Position;
			m_gesture.DeltaSwipe += input.DeltaPosition;
			
			// A single input contributes only its position and delta; the pair loop needs two
			// inputs.
			if (!multitouch) break;

			foreach (var otherInput in (IEnumerable<T>)inputObserver) {
				if (input.Id == otherInput.Id) continue;
				
                var deltaDistance = Vector2.Distance(input.Position, otherInput.Position);

                // The origin distance uses each input's previous-frame position, so each ordered
                // pair adds its current distance divided by its previous distance.
                var originDistance = Vector2.Distance(input.Position - input.DeltaPosition, otherInput.Position - otherInput.DeltaPosition);

				m_gesture.DeltaPinch += deltaDistance / originDistance;
			}
		}
		
		m_gesture.Inputs = inputObserver.Inputs;
		
		m_gesture.Position /= count;
		m_gesture.DeltaSwipe /= count;
		// Two fingers moving from 100 to 110 apart give two ratios of 1.1, summing to 2.2, so
		// DeltaPinch = 2 - 2.2 / 2 = 0.9. Any number of fingers at rest gives 1.
		m_gesture.DeltaPinch = count - (m_gesture.DeltaPinch / count);

		// call all relavent functions
		Swiped(m_gesture);
		if (multitouch) {
			Pinched(m_gesture);
			Twisted(m_gesture);
		}
	}
}
