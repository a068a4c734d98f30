/*
 * Wraps one Unity touch, reusing its fingerId as Id; it begins Placed, with zero deltas.
 */
using UnityEngine;

public class Finger : IInput
{
	public FingerState State;

	public Finger(Touch touch)
	{
		DeltaPosition = Vector2.zero;
		DeltaTime = 0;
		OriginalPosition = touch.position;
		Position = touch.position;
		Id = touch.fingerId;
		TimeOfOrigin = Main.getTime();
		State = FingerState.Placed;
	}
}
