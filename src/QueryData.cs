/*
 * Wraps a string-keyed dictionary of values. Add inserts or overwrites, and when T is not bool,
 * DateTime, float, uint, int or string it logs a warning but still stores the value. Get casts a
 * stored value back, and ToJSON returns a shallow copy.
 */
using System.Collections.Generic;
using System;

public class QueryData
{
    public Dictionary<string, object> m_data;

    public QueryData()
    {
        m_data = new Dictionary<string, object>();
    }

    public int NumKeys()
    {
        return m_data.Count;
    }

    public bool HasKey(string key)
    {
        return m_data.ContainsKey(key);
    }

    public bool HasKeyOfType(string key, Type typeToCheck)
    {
        if (!HasKey(key))
        {
            return false;
        }
        // Needs an exact runtime type match, so a stored int fails a check for long or object; a
        // null stored under the key makes GetType throw.
        return m_data[key].GetType() == typeToCheck;
    }

    public void Add<T>(string key, T val)
    {
        // Checks the static type T, not the value's runtime type, so Add<object> with an int still
        // logs the warning.
        TypeCode typeCode = Type.GetTypeCode(typeof(T));
        if (typeCode != TypeCode.Boolean && typeCode != TypeCode.DateTime && typeCode != TypeCode.Single &&
            typeCode != TypeCode.UInt32 && typeCode != TypeCode.Int32 && typeCode != TypeCode.String)
        {
            DBG.Log("Invalid type in database object", DBG.LogSeverity.WARN, DBG.Category.Server);
        }

        if (!HasKey(key))
        {
            m_data.Add(key, val);
        }
        else
        {
            m_data[key] = val;
        }
    }

    public T Get<T>(string key)
    {
        // Throws KeyNotFoundException for a missing key and InvalidCastException when T is not the
        // stored type; for example, an int stored here cannot be read as long.
        return (T)m_data[key];
    }
	
	/// <summary>
	/// Builds a new top-level dictionary holding the same values, so adding keys to the result
	/// leaves m_data unchanged.
	/// </summary>
	public object ToJSON()
	{
		Dictionary<string, object> json = new Dictionary<string, object>();
		foreach(var key in m_data)
		{
			json[key.Key] = key.Value;
		}
		return json;
	}
}
