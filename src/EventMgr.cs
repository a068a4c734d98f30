using System;
using System.Collections.Generic;

public class EventMgr
{
	/// <summary>
	/// Each event holds its callbacks in order; Dispatch calls them in the order they were added.
	/// </summary>
	private Dictionary<string, List<Action> > m_events; //indexed by event name
	private Dictionary<object, Action> m_callbacksByObj;

	public EventMgr()
	{
		m_events = new Dictionary<string, List<Action> >();
		m_callbacksByObj = new Dictionary<object, Action>();
	}
	
	public void Dispatch(string eventName)
	{
		if (m_events.ContainsKey(eventName))
		{
			foreach(Action callback in m_events[eventName] )
			{
				// Adding or removing a listener for this event from inside a callback breaks the
				// enumeration.
				callback.Invoke();
			}
		}
	}

	//only one callback is allowed per obj
	public void AddListener(string eventName, object obj, Action callback)
	{
		if (!m_events.ContainsKey(eventName))
		{
			m_events[eventName] = new List<Action>();
		}

		// A second AddListener for the same obj replaces its entry here, but the old callback
		// stays in the event list and can't be removed through RemoveListener any more.
		m_callbacksByObj[obj] = callback;
		m_events[eventName].Add(callback);
	}

	//removes the callback for a given object
	//pass the event name to save us looping through all events just to find the one
	public void RemoveListener(string eventName, object obj)
	{
		// Throws if obj was never added, or if eventName has no list.
		Action callback = m_callbacksByObj[obj];
		m_callbacksByObj.Remove(obj);
		m_events[eventName].Remove(callback);
	}
}
