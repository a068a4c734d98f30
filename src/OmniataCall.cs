/*
 * Holds one analytics call as sorted string parameters and renders it as a signed request URL.
 * Send fills the core fields, drops the call if a configured filter matches, and otherwise hands
 * it to the sender. ToURLString adds two fields for the duration of the call, signs the sorted
 * parameters with MD5 and removes the two again. GetSaveObject and LoadObject store the parameters
 * as JSON.
 */
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using JsonFx.Json;
using UnityEngine;

public class OmniataCall : IAnalyticsCall
{
	/// <summary>
	/// Sorted so that the signature and the query string list keys in the same order.
	/// </summary>
	protected SortedDictionary<string, string> m_parameters;
	/// <summary>
	/// Overrides are kept apart and copied in on each Send after the core fields, so they replace
	/// values such as uid or user_code.
	/// </summary>
	protected Dictionary<string, string> m_overrideParameters;
	
	public OmniataCall(string eventType) : this()
	{
		this["om_event_type"] = eventType;
	}
	
	public OmniataCall()
	{
		m_parameters = new SortedDictionary<string, string>();
		m_overrideParameters = new Dictionary<string, string>();
	}
	
	private static readonly MD5 MD5 = MD5.Create();
	
	protected virtual string EDITOR_END_POINT
	{
		get
		{
			return GlobalVars.DEV_ANALYTICS_URL;
		}
	}
	
	protected virtual string DEVICE_END_POINT
	{
		get
		{
			// QA, FFBETA and Live branches, including the ADK variants, each get their own URL;
			// any other branch uses the dev URL.
			switch(Main.GetInstance().buildVersion.Branch)
			{
			case BuildVersion.BuildBranch.QA:
            case BuildVersion.BuildBranch.QAADK:
				return GlobalVars.QA_ANALYTICS_URL;
			case BuildVersion.BuildBranch.FFBETA:
				return GlobalVars.FFBETA_ANALYTICS_URL;
			case BuildVersion.BuildBranch.Live:
            case BuildVersion.BuildBranch.LiveADK:
				return GlobalVars.LIVE_ANALYTICS_URL;
			default:
				return GlobalVars.DEV_ANALYTICS_URL;
			}
		}
	}

	public string this[string parameter]
	{
		get
		{
			// Reading a key that was never set throws KeyNotFoundException.
			return m_parameters[parameter];
		}
		set
		{
			m_parameters[parameter] = value;
		}
	}
	
	public virtual void SetOverride(string key, string value)
	{
		m_overrideParameters[key] = value;
	}
	
	public virtual void RemoveOverride(string key)
	{
		// The parameter is deleted as well, because an earlier Send copied the override value into
		// it.
		m_overrideParameters.Remove(key);
		if (m_parameters.ContainsKey(key))
		{
			m_parameters.Remove(key);
		}
	}
	
	public void SetCoreParameters()
	{
		// The API key and UserCode should never be null unless Analytics was improperly initialized.
		this["api_key"] = Omniata.Instance.Key;
		this["user_code"] = Omniata.Instance.UserCode;
		this["ts"] = Main.GetUnwarpedTimeMilliseconds().ToString();
		
		if (Main.GetInstance().player != null && Main.GetInstance().player.id != null)
		{
			this["uid"] = Main.GetInstance().player.id.id.ToString();
		}
		else
		{
			// Fallback uid when the player isn't connected.
			this["uid"] = "-1";
		}
		
		foreach (string o in m_overrideParameters.Keys)
		{
			this[o] = m_overrideParameters[o];
		}
	}
	
	/// <summary>
	/// A filter matches when its eventType equals this call's and every rule key is present with
	/// exactly that value, so a filter with no rules matches every call of its type. With no game
	/// config or filter list, nothing is filtered.
	/// </summary>
	public bool IsFiltered()
	{
		if (Main.gameConfig == null || Main.gameConfig.analyticsFilterConfigs == null)
		{
			return false;
		}
		
		string eventType = this["om_event_type"];
		foreach (AnalyticsFilterConfig filter in Main.gameConfig.analyticsFilterConfigs)
		{
			if (filter.eventType != eventType)
			{
				continue;
			}
			
			bool match = true;
			foreach (KeyValuePair<string, string> rule in filter.rules)
			{
				if (!m_parameters.ContainsKey(rule.Key) || m_parameters[rule.Key] != rule.Value)
				{
					match = false;
					break;
				}
			}
			
			if (match)
			{
				return true;
			}
		}
		
		return false;
	}
	
	public virtual void Send(bool immediate = false)
	{
		// Core fields are set before the filter check, so rules can match on them, such as uid.
		SetCoreParameters();
		
		if (IsFiltered())
		{
			Debug.Log("Filtered " + this["om_event_type"] + " event!");
			return;
		}
		
		if (immediate)
		{
			Omniata.Instance.SendCallImmediately(this);
		}
		else 
		{
			Omniata.Instance.SendCallImmediately(this);
		}
	}
	
	public string GetSaveObject()
	{
		string retVal = JsonWriter.Serialize(m_parameters);
		return retVal;
	}
	
	public void LoadObject(string data)
	{
		Dictionary<string, object> obj = (Dictionary<string, object>)JsonReader.Deserialize(data);
		m_parameters.Clear();
		foreach(var key in obj.Keys)
		{
			// Each value is cast to string, so saved JSON holding numbers or other types throws
			// here.
			m_parameters.Add(key,(string)obj[key]);
		}
	}
	
	public string ToURLString(AnalyticsEventType type)
	{
		StringBuilder sb;
		
		switch(type)
		{
		case AnalyticsEventType.Editor:
			sb = new StringBuilder(EDITOR_END_POINT);
			break;
		case AnalyticsEventType.Device:
			sb = new StringBuilder(DEVICE_END_POINT);
			break;
		default:
			sb = new StringBuilder(EDITOR_END_POINT);
			break;
		}
		
		// This field is added before signing so the signature covers it. "sig" is assigned only
		// after GenerateSignature returns, so it is not part of its own hash.
		m_parameters["omniata"] = "true";
		m_parameters["sig"] = GenerateSignature(m_parameters);
		foreach (string key in m_parameters.Keys)
		{
			string value = m_parameters[key];
			sb.Append(string.Format("{0}={1}&", key, WWW.EscapeURL(value)));
		}
		
		// Drops the trailing '&' left by the loop.
		sb.Remove(sb.Length - 1, 1);
		string retVal = sb.ToString();
		
		// Both temporary fields are removed so saved parameters and later signatures do not
		// include them.
		m_parameters.Remove("omniata");
		m_parameters.Remove("sig");
		
		return retVal;
	}
	
	public override string ToString()
	{
		return ToURLString(AnalyticsEventType.Editor);
	}
	
	private static string GenerateSignature(SortedDictionary<string, string> parameters)
	{
		StringBuilder sb = new StringBuilder();
		// Each key is joined to its value in sorted key order with no separators, a fixed suffix
		// is added, and the result is hashed. For example, {a:1, b:2} hashes "a1b2" plus the
		// suffix into 32 lowercase hex digits.
		foreach(string key in parameters.Keys) 
		{
			sb.Append(key + parameters[key]);
		}
		
		sb.Append("omniata");
		
		byte[] hash = MD5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
		sb = new StringBuilder();
		foreach (byte b in hash)
		{
			sb.Append(b.ToString("x2"));
		}
		string hexSignature = sb.ToString();
		
		return hexSignature;
	}
}
