/*
 * Drives input once per frame: both observers decide whether to observe, the ones that agree
 * update their inputs, and GestureObserver then combines them using the same two flags.
 */
using UnityEngine;

public class InputObserver : MonoBehaviour
{
    [SerializeField]
    private Texture m_simulatedMoueTexture;

    private void Update()
    {
		var deltaTime = Time.deltaTime;
		
		var shouldObserveFingerGestures = FingerObserver.Instance.ShouldObserve(deltaTime);
		var shouldObserveMouseGestures = MouseObserver.Instance.ShouldObserve(deltaTime);

		if (shouldObserveFingerGestures) {
			FingerObserver.Instance.Observe(deltaTime);
		}
		if (shouldObserveMouseGestures) {
			MouseObserver.Instance.Observe(deltaTime);
		}
		
		GestureObserver.Instance.ObserveGestures(Time.deltaTime, shouldObserveFingerGestures, shouldObserveMouseGestures);
    }
}
