/*
 * Stores a blob's properties in a string-keyed dictionary that the typed properties read and
 * write, and serializes that dictionary to JSON. StaticInit sets a data version and mobile flag
 * for the whole process, and each later constructor copies them in as defaults.
 */
using UnityEngine;
using System.Collections.Generic;

public class BlobDesc
{
	
	
	/// <summary>
	/// Copied into the blobversion of every new instance; it stays 0 until StaticInit runs.
	/// </summary>
	private static int m_dataVersion;
	private static bool m_isMobile;
	
	/// <summary>
	/// Kept outside m_props, so it is not part of the JSON from GetBlobPropertiesJSON.
	/// </summary>
	public string	Data {get;set;}
	
	/// <summary>
	/// The constructor fills every key the properties use, so no getter misses a key; each getter's
	/// cast relies on the type its setter stored.
	/// </summary>
	Dictionary<string, object> m_props;
	
	public int		PlayerId
	{
		get{ return (int)m_props["playerid"];}
		set{ m_props["playerid"] = value;}
	}
	
	public string 	PlayerName 
	{
		get{ return (string)m_props["playername"];}
		set{ m_props["playername"] = value;}
	}
	
	public string BlobType
	{
		get{ return (string)m_props["blobtype"];}
		set{ m_props["blobtype"] = value;}
	}
	
	public int BlobKey
	{
		get{ return (int)m_props["blobkey"];}
		set{ m_props["blobkey"] = value;}
	}
	
	public bool IsMobile
	{
		get{ return (bool)m_props["ismobile"];}
		set{ m_props["ismobile"] = value;}
	}
	
	public int BlobVersion
	{
		get{ return (int)m_props["blobversion"];}
		set{ m_props["blobversion"] = value;}
	}
	
	public bool UseGroupNamingScheme
	{
		get{ return (bool)m_props["groupnaming"];}
		set{ m_props["groupnaming"] = value;}
	}
	
	/// <summary>
	/// Must run before instances are made, because the constructor reads these statics; instances
	/// made earlier keep the defaults 0 and false.
	/// </summary>
	public static void StaticInit(int dataVersion)
	{
		m_dataVersion = dataVersion;
		m_isMobile = Util.IsMobileDevice();
	}
	
	public BlobDesc ()
	{
		m_props = new Dictionary<string, object>();
        m_props["playerid"] = 0;
        m_props["playername"] = string.Empty;
        m_props["blobtype"] = string.Empty;
        m_props["blobkey"] = -1;
        m_props["blobversion"] = m_dataVersion;
        m_props["ismobile"] = m_isMobile;
		m_props["groupnaming"] = false;
	}
	
	public string GetBlobPropertiesJSON()
	{
        // Serializes only m_props, so the JSON field names are the lowercase keys such as playerid
        // and blobkey.
        return JsonFx.Json.JsonWriter.Serialize(m_props);
	}
	
	

}
