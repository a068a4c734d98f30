/*
 * Parses an action name into AudioClipAction ignoring case, warning and returning Null for
 * unknown, empty or null names.
 */
using System;
using UnityEngine;

public static class AudioClipActionHelper
{
	public static AudioClipAction GetAudioClipActionFromString(string action)
	{
        try
        {
			return (AudioClipAction)Enum.Parse(typeof (AudioClipAction), action, true);
        }
        catch (ArgumentException)
        {
			Debug.LogWarning(string.Format("\"{0}\" has no associated AudioClipAction.", action));
			return AudioClipAction.Null;
        }
	}
}
