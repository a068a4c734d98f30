/*
 * Gives plain C# code per-frame and fixed-step callbacks by creating one hidden GameObject whose
 * component forwards Unity's Update and FixedUpdate to the static events.
 */
using UnityEngine;
using System;

public static class UpdateDelegate
{
	public delegate void ElapsedTimeDelegate(double deltaTime);

	/// <summary>
	/// The empty initial handlers let the events be raised with no subscribers.
	/// </summary>
	public static event ElapsedTimeDelegate Updated = (a) => {};
	public static event ElapsedTimeDelegate FixedUpdated = (a) => {};

	private static GameObject updater;

	public static void Start()
	{
		// Repeat calls do nothing while the object exists.
		if (updater == null)
		{
			updater = new GameObject("UpdateDelegate");
			UpdateDelegateComponent comp = updater.AddComponent<UpdateDelegateComponent>();

			comp.Updated = OnUpdate;
			comp.FixedUpdated = OnFixedUpdate;
		}
	}

	private static void OnUpdate(double deltaTime)
	{
		Updated(deltaTime);
	}

	private static void OnFixedUpdate(double deltaTime)
	{
		FixedUpdated(deltaTime);
	}
}

public class UpdateDelegateComponent : MonoBehaviour
{
	public Action<double> Updated;
	public Action<double> FixedUpdated;

	void Update()
	{
		// The actions are null until Start assigns them.
		if (Updated != null)
		{
			Updated(Time.deltaTime);
		}
	}

	void FixedUpdate()
	{
		if (FixedUpdated != null)
		{
			FixedUpdated(Time.fixedDeltaTime);
		}
	}
}
