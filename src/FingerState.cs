using UnityEngine;

/** Computed between a finger's lifetime on screen between a touch began and a touch ended */
public enum FingerState
{
	/** finger has been placed down on the screen, but no movement has been detected */
	Placed,
	/** finger has been held in a position with no movement, but didn't move since the last touch event */
	Stationary,
	/** finger has seen movement and a change in position since the last touch event */
	Moved,
	/** finger has been lifted off the screen and should be discarded after the last touch event */
	Lifted
}
