/*
 * Provides the save-version tag, ASCII Base64 helpers, and a coroutine that posts a batch of
 * queries to a storage endpoint and hands the parsed JSON object to a callback.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

public class SaveDataUtil
{
	#region //private vars
	public const int internalNEW_DEV_SAVE_VERSION = 90; 
	public const int METADATA_VERSION = 3;
	#endregion

	#region /public static var
	/// <summary>
	/// Starts at the constant but can be changed at runtime through NEW_DEV_SAVE_VERSION.
	/// </summary>
	public static int m_saveVersion = SaveDataUtil.internalNEW_DEV_SAVE_VERSION;
 
	public static int NEW_DEV_SAVE_VERSION {
		get {
			return SaveDataUtil.m_saveVersion;
		}
		set {
			SaveDataUtil.m_saveVersion = value;
		}
	}
	#endregion

	#region /public static methods
	/// <summary>
	/// For example, a version of 90 gives "90" on desktop and "90_mobile" on a mobile device.
	/// </summary>
	public static string GetSaveVersion ()
	{
		string str = NEW_DEV_SAVE_VERSION.ToString();

		if(Util.IsMobileDevice())
			str += "_mobile";

		return str;
	}
	
	public static string EncodeTo64(string toEncode)
    {
       // ASCII encoding turns characters outside 7-bit ASCII into '?', so they do not survive a
       // round trip.
       byte[] toEncodeAsBytes= System.Text.Encoding.ASCII.GetBytes(toEncode);
       string returnValue= System.Convert.ToBase64String(toEncodeAsBytes);
       return returnValue;
    }
	
	public static string DecodeFrom64(string encodedData)
    {
		// Input that is not valid Base64 throws a FormatException.
		byte[] encodedDataAsBytes= System.Convert.FromBase64String(encodedData);
		string returnValue = System.Text.Encoding.ASCII.GetString(encodedDataAsBytes);
		return returnValue;
    }

	public static void BulkQuery (List <string> queries, Action <Dictionary<string, object>> OnComplete) {
		Main.GetInstance().StartCoroutine(_BulkQuery (queries, OnComplete, delegate{}));
	}
	
	public static IEnumerator _BulkQuery (List<string> queries,
	                                     Action<Dictionary <string, object>> OnComplete,
	                                     Action OnFailure)
	{
		WWWForm form = new WWWForm();
		form.AddField("action", "bulkQuery");
		// The whole query list is sent as one JSON array in the "value" field.
		form.AddField("value", JsonFx.Json.JsonWriter.Serialize(queries));
		
		string url = "http://storage-host.example/storage.php";
		WWW httpRequest = new WWW(url, form);
		yield return httpRequest;
		// An empty body or "[]" gives an empty dictionary. Any other body is parsed, and if it is
		// not a JSON object the callback receives null.
		if (httpRequest.text == "[]" || string.IsNullOrEmpty(httpRequest.text)) {
			OnComplete (new Dictionary<string, object>());
			yield break;
		}
		OnComplete (JsonFx.Json.JsonReader.Deserialize (httpRequest.text) as Dictionary <string, object>);
	}

	#endregion
}
