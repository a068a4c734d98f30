/*
 * Holds one frame's combined gesture: the averaged position and swipe delta, a pinch value, and
 * the inputs involved, filled in by GestureObserver after Reset.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class Gesture : IEnumerable, IEnumerable<IInput>
{
	public IEnumerable<IInput> Inputs;
	
	public Vector2 Position;
	public float DeltaTime;
	public float DeltaPinch;
	public Vector2 DeltaSwipe;

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public Vector2 OriginalPosition
	{
		get
		{
			var origin = Vector2.zero;
			var count = 0;
			foreach (var input in Inputs) {
				origin += input.OriginalPosition;
				count++;
			}
			// This averages the origins; an empty Inputs gives 0/0, so the components are NaN.
			return origin / count;
		}
	}
	
	public void Reset(float deltaTime)
	{
		Position = Vector2.zero;
		DeltaSwipe = Vector2.zero;
		DeltaPinch = 0;
		DeltaTime = deltaTime;
		Inputs = null;
	}

	public IEnumerator<IInput> GetEnumerator()
	{
		return Inputs.GetEnumerator();
	}
}
