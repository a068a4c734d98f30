using System.Collections.Generic;

public static class Analytics 
{
	static Dictionary<ulong, AnalyticsEvent> Events = new Dictionary<ulong, AnalyticsEvent>();
	
	public static IAnalyticsPlatform Platform { get { return Omniata.Instance; } }
	public enum Category { huntable, animal, economy }
	
	/// <summary>
	/// Gets the event of type T, caching if necessary, Events are uniquely defined by event type and key
	/// </summary>
	/// <returns>The event.</returns>
	/// <param name="key">The key is used to define unique events of the same type, EG, two quests in progress at the same time need different keys to reference unique instances of the event</param>
	/// <typeparam name="T">Event type</typeparam>
	public static T GetEvent<T>(object key = null) where T : AnalyticsEvent, new()
	{
		ulong code = GetEventCode(typeof(T), key);
		
		// The first request for a type and key creates and caches the instance. Later requests
		// return the same object until EndEvent or EndAllEvents removes it.
		if(!Events.ContainsKey(code))
		{
			T newEvent = new T();
			Events.Add(code, newEvent);
		}
		
		return Events[code] as T;
	}
	
	/// <summary>
	/// Determines if an event is in progress, to prevent new instances from being created if it is already defined
	/// </summary>
	/// <returns><c>true</c> if event is already in progress; otherwise, <c>false</c>.</returns>
	/// <param name="key">Key.</param>
	/// <typeparam name="T">Event Type</typeparam>
	public static bool IsInProgress<T>(object key = null) where T : AnalyticsEvent
	{
		ulong code = GetEventCode(typeof(T), key);
		return Events.ContainsKey(code);
	}
	
	/// <summary>
	/// Closes an event and all its in progress caches
	/// </summary>
	/// <param name="e">Event to close</param>
	public static void EndEvent(AnalyticsEvent e)
	{
		ulong eventToDelete = 0;
		
		// Entries are matched by reference, scanning all open events, because the event does not
		// know its own code.
		foreach(ulong key in Events.Keys)
		{
			if(Events[key] == e)
			{
				eventToDelete = key;
				break;
			}
		}
		
		// A found code of 0 is treated the same as no match.
		if(eventToDelete != 0)
		{
			Events.Remove(eventToDelete);
		}
	}
	
	/// <summary>
	/// Clears event cache, this will lose any event history for in progress events
	/// </summary>
	public static void EndAllEvents()
	{
		Events.Clear();
	}

	/// <summary>
	/// Gets the event code, Events are uniquely defined by event type and key
	/// </summary>
	/// <returns>The code.</returns>
	/// <param name="eventType">Event type, ie typeof(T)</param>
	/// <param name="ownerKey">The key is used to define unique events of the same type, EG, two quests in progress at the same time need different keys to reference unique instances of the event</param>
	private static ulong GetEventCode(System.Type eventType, object ownerKey)
	{
		// Get the type and owner's hash code to create a code referencing this unique event instance
		uint typeCode = (uint)eventType.GetHashCode();
		// A null key maps to 0, so keyless events of one type all share a single instance. Owners
		// whose hash codes are equal also share an instance.
		uint ownerCode = (uint)(ownerKey == null ? 0 : ownerKey.GetHashCode());
		
		// Concatenate the type and owner host codes together to produce a reference code for caching the event
		return ((ulong)ownerCode << 32) | typeCode;
	}
}
