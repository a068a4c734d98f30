/*
 * Action kinds tied to audio clips, plus the volume curve shapes None, Linear and Exponential.
 */
using UnityEngine;

public enum AudioClipAction
{
	Tap,
	Attack,
	Hurt,
	Die,
	Place,
	Train,
	Move,
	Upgrade,
	Finish,
	Invalid,
	Activate,
	SmallPulse,
	LargePulse,
	ThrowSpear,
	ShootGun,
	Work,
	Clear,
	GatherGold,
	GatherFood,
	Celebrate,
	WonderStage1,
	WonderStage2,
	WonderStage3,
	WonderStage4,
	WonderStage5,
	Heal,
	OnFire,
	/// <summary>
	/// Null equals 27, the count of actions declared before it.
	/// </summary>
	Null//Must be last
}

public enum AudioCurve
{
	None,
	Linear,
	Exponential
}
