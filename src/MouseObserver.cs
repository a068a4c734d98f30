/*
 * Keeps one lazily created instance holding a real Mouse and a SimulatedMouse, and exposes their
 * clicks as one sequence through Inputs, the enumerator and Count, real-mouse clicks first. Static
 * events carry press, active, release and scroll notifications to subscribers. ShouldObserve
 * returns false and the observe methods have empty bodies, so nothing here changes the click
 * collections.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

//////////////////////////////////////////////////////////////////////////////

#region MouseObserver

public class MouseObserver : IEnumerable, IEnumerable<MouseClick>, IInputObserver<MouseClick> 
{
	/// <summary>
	/// Private, so instances come only from Instance; the real mouse starts at the current
	/// Input.mousePosition.
	/// </summary>
	private MouseObserver()
	{
		Mouse = new Mouse()
			{
				Position = Input.mousePosition
			};

		SimulatedMouse = new Mouse();
	}
	
#region Events

    public delegate void MouseButtonEventHandler(MouseClick click);
	/// <summary>
	/// Each event starts with an empty handler, so raising it needs no null check.
	/// </summary>
	public static event MouseButtonEventHandler MouseButtonPressed = (MouseClick a) => { };
    public static event MouseButtonEventHandler MouseButtonActive = (MouseClick a) => { };
    public static event MouseButtonEventHandler MouseButtonReleased = (MouseClick a) => { }; 

    public delegate void MouseEventHandler(Mouse mouse);
    public static event MouseEventHandler MouseScrolled = (Mouse a) => { };

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

#endregion
	
	private bool m_waitForRelease;
	
	public Mouse Mouse { get; private set; }

	public Mouse SimulatedMouse { get; private set; }

	public bool IsSimulatingSecondMouse { get; private set; }
	
	/// <summary>
	/// Sums both mice, matching the number of items Inputs and the enumerator yield.
	/// </summary>
	public int Count { get { return Mouse.Clicks.Count + SimulatedMouse.Clicks.Count; } }

	private static MouseObserver s_instance;
	public static MouseObserver Instance 
	{
		// Created on first access and reused afterwards.
		get { return s_instance ?? (s_instance = new MouseObserver()); }
	}
	
	public bool ShouldObserve(float deltaTime)
	{
		return false;
	}

	private void ObserveMice(float deltaTime)
	{
	}
	
	public void Observe(float deltaTime)
	{
	}
	
	#region IObserver<MouseClick>
	
	public IEnumerable<IInput> Inputs
	{
		get {
			foreach(MouseClick mouse in Mouse.Clicks.Values)
				yield return mouse;
			foreach(MouseClick mouse in SimulatedMouse.Clicks.Values)
				yield return mouse;
		}
	}
	
	public IEnumerator<MouseClick> GetEnumerator()
	{
		// Same order as Inputs: real mouse clicks, then simulated ones.
		return (Mouse.Clicks.Values).Concat(SimulatedMouse.Clicks.Values).GetEnumerator();
	}

	#endregion
}

#endregion

//////////////////////////////////////////////////////////////////////////////
