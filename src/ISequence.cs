/*
 * Contract for a sequence with a Start entry point and an Update tick.
 */
using UnityEngine;

public interface ISequence
{
	void Start(); 
	void Update();
}
