/*
 * Prepares outgoing POST bodies and inspects response bodies for the BestHTTP transport, which
 * calls PrepareDataToSend before a POST and CheckForServerMaintenanceAndDecompressData after a 200
 * response. Outgoing bodies may have their URL rewritten by an auth function and, within a size
 * window, be gzip-compressed, Base64-encoded and URL-escaped into a "data=" form field, with an
 * "xo" marker added to the URL. Incoming JSON is checked for status code 506, which shows the
 * maintenance screen, and for an "xo" key, whose compressed "data" field is expanded back into
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JsonFx.Json;
using UnityEngine;

public class ServerTransportHelper
{
	public Action<TimeoutRequestModel> OnTimeout;

	public string baseURL;

	public string s3URL;

	public PostAuthFunc postAuthFunc;

	public HTTPAuthHelper authHelper;

	/// <summary>
	/// Set when a 506 response arrives and cleared by Reset.
	/// </summary>
	public bool serverMaintenance;

	public ServerTransportHelper(ServerInitValues initValues, Action<TimeoutRequestModel> OnTimeout)
	{
		this.OnTimeout = OnTimeout;
		baseURL = initValues.baseURL + initValues.appURLPrefix;
		s3URL = initValues.s3URL;
		authHelper = new HTTPAuthHelper();
		postAuthFunc = initValues.auth_func;
	}

	public void Reset()
	{
		serverMaintenance = false;
	}

	public void PrepareDataToSend(ServerTransportData data, string sourceUrl, out byte[] dataToSend, out string urlToSend)
	{
		urlToSend = sourceUrl;
		byte[] bytes = Encoding.UTF8.GetBytes(data.StringData);
		// The auth function sees the uncompressed bytes; any xo marker is added to the URL it
		// returns.
		if (postAuthFunc != null)
		{
			urlToSend = postAuthFunc(sourceUrl, data, bytes);
		}
		dataToSend = bytes;
		if (!data.ShouldCompress)
		{
			return;
		}
		int num = bytes.Length;
		int num2 = GlobalVars.Network_MinPOSTDataCompressionSize;
		int num3 = GlobalVars.Network_MaxPOSTDataCompressionSize;
		bool flag = true;
		// On low-CPU devices either a separate size window applies or compression is turned off.
		if (ScalabilityMgr.IsLowCPU())
		{
			if (GlobalVars.Network_CompressOnLowCPU)
			{
				num2 = GlobalVars.Network_LowCPUMinPOSTDataCompressionSize;
				num3 = GlobalVars.Network_LowCPUMaxPOSTDataCompressionSize;
			}
			else
			{
				flag = false;
			}
		}
		string text = null;
		// Both bounds are exclusive: with a minimum of 1000, a 1000-byte body goes raw and a
		// 1001-byte body is compressed.
		if (flag && num > num2 && num < num3)
		{
			byte[] array = Util.CompressGZIP(bytes);
			text = Convert.ToBase64String(array);
			text = WWW.EscapeURL(text);
			text = "data=" + text;
			byte[] bytes2 = Encoding.UTF8.GetBytes(text);
			dataToSend = bytes2;
			// Adds xo as the first query item or after existing ones.
			string text2 = ((!urlToSend.Contains("?")) ? "?xo" : "&xo");
			urlToSend += text2;
		}
	}

	public bool CheckForServerMaintenanceAndDecompressData(ServerTransportData data)
	{
		string stringData = data.StringData;
		// Empty bodies and bodies that are not JSON objects pass through unchanged, with no
		// maintenance detected.
		if (stringData.Length == 0)
		{
			return false;
		}
		if (stringData[0] != '{')
		{
			return false;
		}
		try
		{
			object obj = ((!string.IsNullOrEmpty(stringData)) ? JsonReader.Deserialize(stringData) : null);
			IDictionary<string, object> dictionary = null;
			if (obj != null && obj is Dictionary<string, object>)
			{
				dictionary = obj as Dictionary<string, object>;
			}
			if (dictionary != null)
			{
				dictionary.TryGetValue("status_code", out var value);
				if (value != null)
				{
					int num = -1;
					// status_code may arrive as an int or a string; any other type makes the cast
					// throw, which the catch turns into a logged false.
					if (value is int)
					{
						num = (int)value;
					}
					else
					{
						int.TryParse((string)value, out num);
					}
					switch (num)
					{
					case 506:
					{
						serverMaintenance = true;
						string text = null;
						if (dictionary != null)
						{
							bool flag = false;
							// A parseable "time" is read as UTC and shown as local short time in
							// the localized message; otherwise the raw "message" field, or null,
							// is used.
							dictionary.TryGetValue("time", out var value3);
							if (value3 != null)
							{
								if (DateTime.TryParse(value3.ToString(), out var result2))
								{
									result2 = DateTime.SpecifyKind(result2, DateTimeKind.Utc);
									DateTime dateTime = result2.ToLocalTime();
									string withLoc2 = Main.GetInstance().miscMessagesMgr.GetWithLoc("server_maintenance_message");
									text = string.Format(withLoc2, dateTime.ToShortTimeString());
								}
								else
								{
									flag = true;
								}
							}
							else
							{
								flag = true;
							}
							if (flag)
							{
								dictionary.TryGetValue("message", out var value4);
								text = ((value4 == null) ? null : value4.ToString());
							}
						}
						Main.GetInstance().ShowServerMaintenanceScreen(text);
						// True tells the transport to skip the data callbacks.
						return true;
					}
					}
				}
				// Replaces the Base64 gzip "data" string with its parsed object and reserializes
				// the whole dictionary into StringData, keeping the xo key.
				if (dictionary.ContainsKey("xo"))
				{
					DBG.Log("FOUND INCOMING COMPRESSED DATA");
					dictionary.TryGetValue("data", out var value5);
					if (value5 != null)
					{
						byte[] array = Convert.FromBase64String((string)value5);
						DBG.Log("Decoded to " + array.Length + " bytes");
						byte[] bytes = Util.DecompressGZIP(array);
						DBG.Log("Decompressed to " + bytes.Length + " bytes");
						string text2 = Encoding.UTF8.GetString(bytes);
						Dictionary<string, object> dictionary2 = JsonReader.Deserialize(text2) as Dictionary<string, object>;
						dictionary["data"] = dictionary2;
						data.StringData = JsonWriter.Serialize(dictionary);
					}
				}
			}
			return false;
		}
		catch (Exception ex)
		{
			DBG.Log("Exception: " + ex.Message, DBG.LogSeverity.ERROR);
			Util.ForceSplunkLog(ex.Message);
			return false;
		}
	}
}
