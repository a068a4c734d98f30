using System;
using System.Collections.Generic;

/// <summary>
/// String key/value store of the player model (age, nation, alliance name and crest, seen times).
/// LoadData replaces every entry with the saved ones.
/// </summary>
public class SimpleAttribs
{
	public Dictionary<string, string> attribs = new Dictionary<string, string>();

	public object GetSaveData()
	{
		return new Dictionary<string, string>(attribs);
	}

	public void LoadData(object data)
	{
		attribs.Clear();
		System.Collections.IDictionary saved = data as System.Collections.IDictionary;
		if (saved == null)
		{
			return;
		}

		foreach (System.Collections.DictionaryEntry entry in saved)
		{
			attribs[Convert.ToString(entry.Key)] = entry.Value == null ? null : Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
