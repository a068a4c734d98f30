/*
 * Keeps numeric values under string keys in two layers, persistent and non-persistent, and reads
 * the sum of both layers, with a missing key counting as 0. Reset zeroes only the persistent layer
 * and keeps its keys. GetSaveObject and LoadObject move only the persistent layer, as an array of
 * dictionaries with string "type" and "quantity" entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class KeyValueStore
{
	[SerializeField]
	private Dictionary<string, double> m_persistentValues = new Dictionary<string, double>();
	[SerializeField]
	private Dictionary<string, double> m_nonPersistentValues = new Dictionary<string, double>();

	public string GetString ()
	{
		string result = string.Empty;
		foreach (var pair in m_persistentValues)
		{
			result += pair.Key + ": " + GetValue(pair.Key) + "\n";
		}
		foreach (var pair in m_nonPersistentValues)
		{
			// Keys in both layers were already printed with their summed value, so they are
			// skipped here.
			if (!m_persistentValues.ContainsKey(pair.Key))
				result += pair.Key + ": " + GetValue(pair.Key) + "\n";
		}
		return result;
	}


	public double GetValue (string key)
	{
		// Example: persistent 3 plus non-persistent 2 reads as 5.
		return GetPersistentValue(key) + GetNonPersistentValue(key);
	}

	private double GetPersistentValue (string key)
	{
		return m_persistentValues.ContainsKey(key) ? m_persistentValues[key] : 0;
	}

	private double GetNonPersistentValue(string key)
	{
		return m_nonPersistentValues.ContainsKey(key) ? m_nonPersistentValues[key] : 0;
	}

	public void SetValue (string key, double amount, bool persistent)
	{
		if (persistent) SetPersistentValue(key, amount);
		else SetNonPersistentValue(key, amount);
	}

	private void SetPersistentValue (string key, double amount)
	{
		if (!m_persistentValues.ContainsKey(key))
		{
			m_persistentValues[key] = 0;
		}
		m_persistentValues[key] = amount;
	}

	private void SetNonPersistentValue (string key, double amount)
	{
		if (!m_nonPersistentValues.ContainsKey(key))
		{
			m_nonPersistentValues[key] = 0;
		}
		m_nonPersistentValues[key] = amount;
	}

	public void UpdateValue (string key, double delta, bool persistent)
	{
		if (persistent) UpdatePersistentValue(key, delta);
		else UpdateNonPersistentValue(key, delta);
	}

	private void UpdatePersistentValue (string key, double delta)
	{
		if (!m_persistentValues.ContainsKey(key))
		{
			m_persistentValues[key] = 0;
		}
		// A missing key starts at 0, so the first delta becomes the value.
		m_persistentValues[key] += delta;
	}

	private void UpdateNonPersistentValue (string key, double delta)
	{
		if (!m_nonPersistentValues.ContainsKey(key))
		{
			m_nonPersistentValues[key] = 0;
		}
		m_nonPersistentValues[key] += delta;
	}

	public bool HasKey (string key)
	{
		if (m_persistentValues.ContainsKey(key) || m_nonPersistentValues.ContainsKey(key))
			return true;

		return false;
	}

	public List<string> GetKeys (bool persistent)
	{
		// Returns a copy, so callers cannot change the store's key set through it.
		return new List<string>(persistent ? m_persistentValues.Keys : m_nonPersistentValues.Keys);
	}

	public void Reset ()
	{
		Dictionary<string, double> tmpDict = new Dictionary<string, double>();

		foreach (KeyValuePair<string, double> p in m_persistentValues)
		{
			tmpDict[p.Key] = 0;
		}

		// Non-persistent values are left untouched.
		m_persistentValues = tmpDict;
	}

	public object GetSaveObject()
	{
		Dictionary<string, object>[] result = new Dictionary<string, object>[m_persistentValues.Count];
		int index = 0;
		foreach (var pair in m_persistentValues)
		{
			Dictionary<string, object> resource = new Dictionary<string, object>();
			resource["type"] = pair.Key;
			// The quantity is written as a string because LoadObject parses it back with
			// double.Parse.
			resource["quantity"] = pair.Value.ToString();
			result[index] = resource;
			index += 1;
		}
		
		return result;
	}
	
	public void LoadObject(object node)
	{
		// Any other node shape is ignored; loaded keys overwrite matching ones, and keys absent
		// from the node are kept.
		if (node is Dictionary<string, object>[])
		{
			foreach (Dictionary<string, object> resource in node as Dictionary<string, object>[])
			{
				m_persistentValues[(string)resource["type"]] = double.Parse((string)resource["quantity"]);
			}
		}
	}
}
