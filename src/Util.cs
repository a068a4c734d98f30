/*
 * Utility code for a Unity game, kept in static methods and static fields. It covers game-config
 * lookups, debugging aids, and error reporting that posts to a remote log receiver and then shows
 * a retry popup. It also holds string escaping, camera zoom tweens, redistribution of gold and
 * food across storage buildings, an XOR scheme that stores an int twice, frame-rate-independent
 * waits, and a road-connectivity search. Shared state lives in static fields: the exception latch,
 * the debug hash list, the random generators, the target trees and the road-fix guard. InitPRNG
 * and InitTargetTrees fill the fields they create, and the popup callbacks clear the exception
 * latch.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using JsonFx.Json;
using TagExtensions;
using CodeStage.AntiCheat.ObscuredTypes;
using System;
using System.IO;
using System.Text;
using SimpleJSON;
using System.Runtime;
using System.Net;
using Ionic.Zlib;
using System.Text.RegularExpressions;
using MiniJSON;
using System.Linq;
using Holoville.HOTween;
using Pathfinding.Util;
using TagParsing;
using ADVANCE_SHADER;
using System.Globalization;
using System.Reflection;
using System.ComponentModel;
using NPack;

/// <summary>
/// Container for static methods and data, for code of a library nature.
/// </summary>
public static partial class Util
{
	private const int MAX_QUERIES_PER_SEARCH = 4;
	public const int STOP_WATCH_START = 0;
	public const int STOP_WATCH_END = 1;
	
	/// <summary>
	/// Latch for OnUnhandledException: while true, later exceptions skip the remote post but still
	/// show the popup. The popup's retry callback clears it.
	/// </summary>
	private static bool m_onUnhandledExceptionCalled = false;
	
	/// <summary>
	/// Created in InitPRNG together with the battle generator and seeded from the millisecond part
	/// of the current UTC time (0–999).
	/// </summary>
	private static MersenneTwister m_random;
	/// <summary>
	/// Seeded with the fixed value 0 in InitPRNG, so battle rolls repeat the same sequence after
	/// each init.
	/// </summary>
	private static MersenneTwister m_randomForBattle;
	/// <summary>
	/// Hash codes in order of registration. An object's debug id is its index here, so two objects
	/// with equal hash codes share one id.
	/// </summary>
	private static List<int> m_debugHashes = new List<int>();
	public static float PARTIAL_GRID_OFFSET = 0.4f;
	/// <summary>
	/// Holds three trees once InitTargetTrees has run; null before that.
	/// </summary>
	private static PriorityTree[] m_PotentialTargetTree;
	private static World m_world;
	private static List<EntityController> m_buildingsOfType;
	/// <summary>
	/// Re-entrancy guard: a nested FixRoadLevels call made while the loop is running returns at
	/// once.
	/// </summary>
	private static bool m_fixingRoadLevels = false;
	
	private static Dictionary<string, tk2dSpriteAnimation> m_animationCache = new Dictionary<string, tk2dSpriteAnimation>();
	private static Dictionary<string, tk2dSpriteCollectionData> m_collectionCache = new Dictionary<string, tk2dSpriteCollectionData>();

	//Stopwatch tracking
	private static Dictionary<string, double> m_stopwatchStartTimes = new Dictionary<string, double>();
	private static Dictionary<string, double> m_stopwatchEndTimes = new Dictionary<string, double>();
	
	private static Dictionary<string, List<double>> m_stopwatchDeltaStartTimes = new Dictionary<string, List<double>>();
	private static Dictionary<string, List<double>> m_stopwatchDeltaEndTimes = new Dictionary<string, List<double>>();

	//prototype performance tracking
	private static Dictionary<string, float> m_startTimes = new Dictionary<string, float>();
	


	/// <summary>
	/// Gets the nation keys from the global game configuration.
	/// </summary>
	/// <returns> The nation keys. </returns>
	public static List<TagEnum> GetNationKeys()
	{
		// Gives one entry per nation config, in config order. Duplicate ids are kept.
		List<TagEnum> nationKeys = new List<TagEnum>();
		foreach(NationConfig cfg in Main.gameConfig.nations)
		{
			nationKeys.Add(cfg.id);
		}
		return nationKeys;		
	}

	/// <summary>
	/// Pre-order depth-first walk: func sees each parent before its children, and recursion depth
	/// equals the depth of the transform tree.
	/// </summary>
	public static void ApplyToHierarchy(Transform node, System.Action<Transform> func)
	{
		func(node);
		for (int i = 0; i < node.childCount; ++i)
		{ 
			Transform child = node.GetChild(i);
			ApplyToHierarchy(child, func);
		}
	}

	/// <summary>
	/// A null source gives an empty list, not null, so callers can serialize the result without a
	/// check.
	/// </summary>
	public static List<string> Convert2FastSerializableList(List<TagEnum> source)
	{
		List<string> ret = new List<string>();
		if (source != null)
		{
			foreach (var cur in source)
			{
				ret.Add(cur.ToString());
			}
		}
		return ret;
	}
	
	
	/// <summary>
	/// Busy-waits on the calling thread, for at least the given time, by running batches of 99999
	/// double-cosine steps and subtracting each batch's measured time. The loop runs while the
	/// remainder is &gt;= 0, so 0 ms still runs one batch. Example: 5 ms with 2 ms batches goes
	/// 5→3→1→-1, which is three batches.
	/// </summary>
	public static void StarveCPU (double milliseconds)
	{
		double elapsed = milliseconds;
		CALLALIOStopWatch s = new CALLALIOStopWatch();

		while (elapsed >= 0)
		{
			s.Start();
			for(int i = 0; i < 99999; i++)
			{
				float result = Mathf.Cos(i);
				result = Mathf.Cos(result);
			}
			elapsed -= s.ElapsedMilliseconds;
			s.Reset();
		}
	}

	/// <summary>
	/// A null dictionary gives an empty one. If two tags produce the same string, the later entry
	/// overwrites the earlier one.
	/// </summary>
	public static Dictionary<string, double> Convert2FastSerializableDictionary(Dictionary<TagEnum, double> dic)
	{
		Dictionary<string, double> ret = new Dictionary<string, double>();
		if (dic != null)
		{
			foreach (var cur in dic)
			{
				ret[cur.Key.ToString()] = cur.Value;
			}
		}
		return ret;
	}

	/// <summary>
	/// The coroutine is hosted on Main's instance and never ends by itself. It stops only when
	/// Unity stops that object's coroutines.
	/// </summary>
	public static void DEBUGONLY_RepeatEverySecond(float repeatInterval, System.Action func)
	{
		Main.GetInstance().StartCoroutine(_DEBUGONLY_repeat(repeatInterval, func));
	}

	private static IEnumerator _DEBUGONLY_repeat(float repeatInterval, System.Action func)
	{
		while (true)
		{
			// The action runs before the first wait, so the first call is immediate and later ones
			// follow every repeatInterval seconds.
			func();
			yield return new WaitForSeconds(repeatInterval);
		}
	}

	/// <summary>
	/// Posts only on the first call while remote logging is on, and the post is synchronous. The
	/// persistence shutdown and the retry popup follow on every call, and the popup's button clears
	/// the latch and soft-resets.
	/// </summary>
	public static void OnUnhandledException(string log)
	{
		if (m_onUnhandledExceptionCalled == false && GlobalVars.WriteToSplunk)
		{
			m_onUnhandledExceptionCalled = true;											
			// Splices a closing quote and an exceptionTrace= key into the text, so the trace
			// follows the unhandled_exception marker as its own key-value field.
			log = "unhandled_exception\" exceptionTrace=\"" + log;
			SplunkData splunkData = DBG.CreateSplunkLog(log, DBG.LogSeverity.SEVERE, DBG.Category.System); 
			// The "o" format writes the round-trip ISO 8601 timestamp, followed by a space and the
			// log text.
			string str = splunkData.timestamp.ToString("o") + " " + splunkData.log;
			byte[] postData = System.Text.Encoding.UTF8.GetBytes(str);
			WebRequest request = WebRequest.Create("http://203.0.113.10:8089/services/receivers/simple?&sourcetype=storm_multi_line");
			request.Credentials = new NetworkCredential(GlobalVars.SPLUNK_USER, GlobalVars.SPLUNK_PASSWORD);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = postData.Length;
			// Both GetRequestStream and GetResponse block the calling thread until the server
			// answers.
			Stream dataStream = request.GetRequestStream();
			dataStream.Write (postData, 0, postData.Length);
			WebResponse response = request.GetResponse ();
		}

		// Runs whether or not a log was posted.
		Main.GetInstance().DisablePersistence();
		WinMgr.GetInstance ().ShowConfirmPopup (Main.GetInstance ().miscMessagesMgr.GetWithLoc ("error_connection_title"),
                                               Main.GetInstance ().miscMessagesMgr.GetWithLoc ("error_connection_body"),
                                               delegate {
                                                        // Clearing the latch lets an exception after the
                                                        // retry post a new log.
                                                        m_onUnhandledExceptionCalled = false;											
                                                        Main.GetInstance ().SoftReset ();
                                                }, Main.GetInstance ().miscMessagesMgr.GetWithLoc ("action_try_again"));
	}
	
	public static void ResetDebugReferenceTracker()
	{
		// Debug ids restart at 0 afterwards, so ids handed out earlier no longer point at the same
		// objects.
		m_debugHashes.Clear();	
	}

	public static void ShowNetworkErrorPopup(String type, String retryLog)
	{
		// While a soft reset is in progress nothing happens here: no popup, no flag change, no
		// analytics and no log.
		if (GlobalVars.isInSoftReset)
		{
			return;
		}

		//Show a confirmation popup that reports the error and resets the game.
		WinMgr.GetInstance ().ShowConfirmPopup (Main.GetInstance().miscMessagesMgr.GetWithLoc("error_connection_title"),
                                                       Main.GetInstance().miscMessagesMgr.GetWithLoc("error_connection_body"),
												Main.GetInstance().SoftReset,
                                                       Main.GetInstance().miscMessagesMgr.GetWithLoc("action_try_again"));


		//This way we don't show the error page again.
		GlobalVars.inPersistenceError = true;

		// The analytics event carries the failing call type next to a fixed description.
		Analytics.GetEvent<ErrorEvent>(null).Error("network_connection_error", type, "Server call timeout with internet");

		// ForceSplunkLog can throw while building its request. The catch only writes to the Unity
		// console, so the popup and the flag set above stay in place.
		try
		{
			// The quote and retryLog= key put the retry log into its own quoted field after the
			// call type.
			ForceSplunkLog("Server Maintenance: Last server call: " + type +  "\" retryLog=\"" + retryLog);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// Registers an object for reference debugging.
	/// 
	/// It's much easier to debug with a much smaller number than the actual hash.
	/// </summary>
	/// <returns>The object reference for debug.</returns>
	/// <param name="obj">Object.</param>
	public static int RegisterObjectReferenceForDebug(object obj)
	{
		// Idempotent: registering A, then B, then A again returns 0, 1, 0. Both the lookup and
		// IndexOf are linear in the number of registered objects.
		int hashCode = obj.GetHashCode();
		if (!m_debugHashes.Contains(hashCode))
		{
			m_debugHashes.Add(hashCode);
		}

		return m_debugHashes.IndexOf(hashCode);
	}

	/// <summary>
	/// Raises every road entity to its maximum level, redraws it and passes it to
	/// Main.UpdateEntity.
	/// </summary>
	public static void FixRoadLevels()
	{
		if(m_fixingRoadLevels)
		{
			return;
		}
		m_fixingRoadLevels = true;
		foreach(EntityController curRoad in Main.GetInstance().tagQuery.Get(TagEnum.road))
		{
			// Written once per road, so after the loop the attribute holds the max level of the
			// last road visited.
			Main.GetInstance().pm.attribs.attribs["road_level"] = curRoad.GetMaxLevel().ToString();
			curRoad.SetLevel(curRoad.GetMaxLevel());
			curRoad.UpdateDisplay();	
			Main.GetInstance().UpdateEntity(curRoad);
		}
		m_fixingRoadLevels = false;
	}
	/// <summary>
	/// shaderNum 1 and 2 pick one of two shader resources. The same loaded shader goes on every
	/// material touched below.
	/// </summary>
	public static void UpdateShader(int shaderNum, TagEnum tag)
	{
		string str = string.Empty;
		if (shaderNum == 1)
		{
			str = "Shaders/PremulVertexColorClipTest";
		}
		else if (shaderNum == 2)
		{
			str = "Shaders/PremulVertexColorTest";
		}
		Shader shader = Resources.Load(str) as Shader;

		// Holds entityIds already handled, so only the first entity of each id is processed. The
		// changes go to sharedMaterial, which alters the material asset itself rather than a
		// per-instance copy.
		List<TagEnum> ignoreList = new List<TagEnum>();
		foreach (EntityController o in Main.GetInstance().tagQuery.Get(tag))
		{
			if(ignoreList.Contains(o.entityId))
			{
				continue;
			}
			ignoreList.Add(o.entityId);			

			// For these four tags the candidate renderers are direct children of the display
			// transform. For every other tag they sit under a child named "default".
			if (tag == TagEnum.troop || tag == TagEnum.huntable || tag == TagEnum.caravan || tag == TagEnum.citizen)
			{
				Transform trans = o.display.display.transform;//2nd level child
				if (trans != null)
				{
					for (int i = 0; i < trans.childCount; ++i)
					{
						Transform child = trans.GetChild(i);
						if (child.renderer != null)
						{
							// Only children whose local z lies within 10 of 600 (590 to 610
							// inclusive) get the shader.
							if(Mathf.Abs(child.localPosition.z - 600) <= 10)
							{
								child.renderer.sharedMaterial.shader = shader;
							}
						}
					}

				}
			}
			else
			{
				Transform trans = o.display.display.transform.FindChild("default");
				if(trans != null)
				{
					for (int i = 0; i < trans.childCount; ++i)
					{
						Transform child = trans.GetChild(i);
						if(Mathf.Abs(child.localPosition.z - 600) <= 10)
						{
							child.renderer.sharedMaterial.shader = shader;
						}
					}
				}

				//now also trees
				Transform xTrans = o.transform.FindChild("Trees");
                // The loop leaves after index 0, so only the first child under "Trees" gets its
                // shared material's shader replaced.
                if (xTrans != null)
                {
                    for (int i = 0; i < xTrans.childCount; ++i)
                    {
                        Transform child = xTrans.GetChild(i);
                        child.renderer.sharedMaterial.shader = shader;
                        if(i == 0)
                        {
                            break;
                        }
                    }
                }



				//now also grass
				xTrans = o.transform.FindChild("Grass");
				// Same as for trees: only the first child under "Grass" is changed.
				if (xTrans != null)
				{
					for (int i = 0; i < xTrans.childCount; ++i)
					{
						
						Transform child = xTrans.GetChild(i);
						child.renderer.sharedMaterial.shader = shader; 
						if(i == 0)
						{
							break;
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Gets the object reference debug I.
	/// </summary>
	/// <returns>The object reference debug I.</returns>
	/// <param name="obj">Object.</param>
	public static int GetObjectReferenceDebugID(object obj)
	{
		// Returns -1 for an object never registered. It does not register the object.
		return m_debugHashes.IndexOf(obj.GetHashCode());
	}

	/// <summary>
	/// Converts a string into a utf-8 char friendly string
	/// </summary>
	/// <returns>The escape.</returns>
	/// <param name="s">S.</param>
	public static string UnicodeEscape(string s)
	{
		if (s == null)
			return null;

		StringBuilder sb = new StringBuilder();
		foreach (char c in s)
		{
			if (c > 127 || c == '%' || c =='&')
			{
				// This character is too big for ASCII
				string encodedValue = "\\u" + ((int)c).ToString("x4");
				sb.Append(encodedValue);
			}
			else
				sb.Append(c);
		}
		return sb.ToString();
	}

	/// <summary>
	/// Decodes a UTF-8 friendly string into a regular string
	/// </summary>
	/// <returns>The unescape.</returns>
	/// <param name="s">S.</param>
	public static string UnicodeUnEscape(string s)
	{
		if (s == null)
			return null;

		return Regex.Replace(
			s,
			@"\\[uU]([0-9A-Fa-f]{4})",
			m => ((char)Int32.Parse(m.Value.Substring(2), NumberStyles.HexNumber)).ToString()
			);
	}

	/// <summary>
	/// the isotile area borders need to be treated correctly so areas full of border tiles are detected properly
	/// using this expanding method works pretty well.
	/// </summary>
	/// <returns>The entities in iso area of type.</returns>
	/// <param name="position">Position.</param>
	/// <param name="radius">Radius.</param>
	/// <param name="type">Type.</param>
	public static List<EntityController> GetEntitiesInIsoAreaOfType(Vector3 position, float radius, TagEnum type)
	{
		// Converts to world grid coordinates, then casts x, y and radius to int, which truncates
		// toward zero (radius 2.9 searches 2).
		Vector3 loc = GetWorldCoordinatesOfPosition(position);
		List<EntityController> enemies = Main.GetInstance().GetWorld().GetAllInAreaOfType((int)loc.x, (int)loc.y, (int)radius, type);

		return enemies;
	}

	public static void ResourceCapacityErrorMessage(TagEnum collectibleId)
	{
		string format = Main.GetInstance().miscMessagesMgr.GetWithLoc ("resource_capacity_reached");
		// The localized format receives the resource icon as {0}, the error colour as {1} and the
		// end markup as {2}.
		string msg = string.Format( format, UIMarkup.GetResourceTextIcon(collectibleId), UIMarkup.errorColor, UIMarkup.endMarkup );

		GlobalMessage.Add(msg);
	}





	#region CAMERA PAN AND ZOOM

	/// <summary>
	/// Snaps the orthographic size to 1000, then tweens it down to 800 over 0.8 seconds and invokes
	/// OnComplete once the tween finishes.
	/// </summary>
	public static void DoEnterWorldZoomIn(System.Action OnComplete)
	{
		float a = 800f;
		float b = 1000f;

		Camera.main.orthographicSize = b;
		
		HOTween.To( Camera.main, 0.8f, new TweenParms().Prop ("orthographicSize", a).OnComplete(
			delegate () {
				OnComplete();
			}));

	}
	
	
	/// <summary>
	/// Tweens the orthographic size from its current value to 200 more over 0.8 seconds, then
	/// invokes OnComplete.
	/// </summary>
	public static void DoLeaveWorldZoomOut(System.Action OnComplete)
	{
  
		float a = Camera.main.orthographicSize;
		float b = a + 200f;

		Camera.main.orthographicSize = a;
		HOTween.To( Camera.main, 0.8f, new TweenParms().Prop ("orthographicSize", b)
		           .OnComplete(
				delegate () {
					OnComplete();
                }));
	}
    #endregion



	#region Alliance Gate State

	/// <summary>
	/// Any level above 0 counts as repaired. With no gate entity present the result is false.
	/// </summary>
	public static bool HasRepairedAllianceGate()
	{
		EntityController alliance_gate = Main.GetInstance().tagQuery.GetOne(TagEnum.alliance_gate);
		if(alliance_gate != null)
		{
			return alliance_gate.GetLevel() > 0;
		}
		return false;
	}
	#endregion

	#region Create Player Call



	public static void GetIDFromCreatePlayerCall(ServerTransportData data, Action<int> OnComplete)
	{
		// Expects JSON shaped like {"data":{"user":{"id":…}}}. If root, data or user is missing,
		// neither the callback nor the error log runs.
		var root = JsonReader.Deserialize<object>(data.StringData) as Dictionary<string, object>;
		Dictionary<string, object> stats = null;
		
		if (root != null)
		{
			object value;
			root.TryGetValue("data", out value);
			stats = value as Dictionary<string, object>;
		}
		
		
		if (stats != null && stats.ContainsKey("user"))
		{
			var user = stats["user"] as Dictionary<string, object>;
			int tid = -1;
			string s = user["id"].ToString();
			int.TryParse(s,out tid);
			// An id of -1 is logged as an error and the callback is not called.
			if(tid == -1)
			{
				DBG.Log("Error in user data returned from server", DBG.LogSeverity.ERROR, DBG.Category.Server);
				return;
			}			
			OnComplete(tid);
		}
	}

	public static void InitTargetTrees()
	{
		// Replaces any earlier array with three new trees, and each one is initialised before use.
		m_PotentialTargetTree = new PriorityTree[3];
		for(int i = 0; i < 3; ++i)
		{
			m_PotentialTargetTree[i] = new PriorityTree();
		    m_PotentialTargetTree[i].Init();
			
		}
	}
	#endregion

	#region Log Related
	
	public static string EscapeStringValue(string value)
	{
		if (value == null)
			return null;
		
		// Quote, backslash and slash get a backslash prefix. Newline, carriage return, tab and
		// vertical tab become spaces, so an entry stays on one line. NUL, form feed, backspace and
		// bell become two-character escapes. Example: a"b followed by a newline and c gives a\"b
		// c.
		StringBuilder sb = new StringBuilder(value.Length);
		foreach (char c in value)
		{
			switch (c)
			{
			case '\"':
			case '\\':
			case '/':
				sb.AppendFormat("{0}{1}", '\\', c);
				break;
			case '\n':
				sb.AppendFormat(" ");
				break;
			case '\r':
				sb.AppendFormat(" ");
				break;
			case '\0':
				sb.AppendFormat("\\0");
				break;
			case '\t':
				sb.AppendFormat(" ");
				break;
			case '\v':
				sb.AppendFormat(" ");
				break;
			case '\f':
				sb.AppendFormat(@"\f");
				break;
			case '\b':
				sb.AppendFormat(@"\b");
				break;
			case '\a':
				sb.AppendFormat(@"\a");
				break;
			default:
				sb.Append(c);
				break;
			}
		}
		return sb.ToString();
	}

	#endregion

	#region Connection

	public static IEnumerator checkConnection(System.Action<bool> OnComplete)
	{
		// Pings the server's base URL plus "callalio/ping", polling once per frame until the
		// request finishes or Main.getTime has advanced by 60.
		string ip = Main.GetInstance().GetServer().GetBaseURL() + "callalio/ping";
		WWW pingTest = new WWW(ip);
		Debug.LogWarning(ip);
		double startTime = Main.getTime();
		double curTime = Main.getTime() - startTime;
		while (!pingTest.isDone && curTime < 60)
		{
			curTime = Main.getTime() - startTime;
			yield return 0;
		}

		// Success needs all three conditions: the request finished, it finished inside the limit
		// and it reported no error. A late completion counts as failure, and OnComplete is called
		// exactly once.
		if (pingTest.isDone && curTime < 60 && string.IsNullOrEmpty(pingTest.error))
		{
			DBG.Log("Ping complete, success:" + curTime.ToString());
			OnComplete(true);
		}
		else
		{
			DBG.Log("Ping complete, fail: " + pingTest.error + ":" + curTime);
			OnComplete(false);
		}
		yield return 0;
	}

	public static void HasInternetConnection(System.Action<bool> OnComplete)
	{
		InitCoroutines coroutines = Main.GetInstance().initCoroutines;
		// Runs on the initCoroutines component, so the check lives only as long as that object
		// keeps its coroutines running.
		coroutines.StartCoroutine(checkConnection(OnComplete));
	}

	public static object DictVal(object obj, string key)
	{
		// Throws NullReferenceException when obj is not a Dictionary<string, object>, and
		// KeyNotFoundException when the key is absent.
		return (obj as Dictionary<string, object>)[key];
	}

	public static void InitPRNG()
	{
		m_random = new MersenneTwister();
		m_randomForBattle = new MersenneTwister();
		// Both generators are created before seeding, so each seed call has an instance to act on.
		SetGlobalRandomSeed(System.DateTime.UtcNow.Millisecond);
		SetGlobalRandomSeedForBattle(0);
	}

	public static void HttpGet(string url, string user, string pw, System.Action<string> OnComplete)
	{
		// Fully synchronous: the calling thread blocks until the whole body has been read, and
		// OnComplete runs before the reader and response are closed.
		WebRequest request = WebRequest.Create(url);
		request.Credentials = new NetworkCredential(user, pw);
		request.Method = "GET";
		request.ContentType = "application/x-www-form-urlencoded";
		WebResponse response = request.GetResponse();
		StreamReader reader = new StreamReader(response.GetResponseStream());
		string result = reader.ReadToEnd();
		OnComplete(result);
		reader.Close();
		response.Close();
	}

	public static void ForceSplunkLog(String message)
	{
		// Returns without any network work while remote logging is off.
		if (!GlobalVars.WriteToSplunk)
		{
			return;
		}			
		
		StringBuilder messageBuilder = new StringBuilder(message);
		string logMessage = messageBuilder.ToString();
		
		SplunkData splunkData = DBG.CreateSplunkLog(logMessage, DBG.LogSeverity.SEVERE, DBG.Category.System); 
		WebRequest request = WebRequest.Create ("http://203.0.113.10:8089/services/receivers/simple?&sourcetype=storm_multi_line");
		request.Credentials = new NetworkCredential(GlobalVars.SPLUNK_USER, GlobalVars.SPLUNK_PASSWORD);
		request.Method = "POST";
		string str = splunkData.timestamp.ToString("o") + " " + splunkData.log;
		byte[] byteArray = System.Text.Encoding.UTF8.GetBytes (str);
		request.ContentType = "application/x-www-form-urlencoded";
		request.ContentLength = byteArray.Length;
		// Asynchronous: the method returns before any bytes are sent and never reads the response.
		// The callbacks run on thread-pool threads, outside Unity's main thread.
		request.BeginGetRequestStream((ar) =>
		                              {
			Stream dataStream = request.EndGetRequestStream(ar);
			dataStream.BeginWrite(byteArray, 0, byteArray.Length, (iar) => 
			                      {
				dataStream.EndWrite(iar);
				dataStream.Close();							
			}, null);
		}, null);		
	}

	#endregion


	#region ENCODING/DECODING

	/*
	ALTERNATIVE ENCODING/DECODING FOR INTEGER VALUES
	RATIONALE : Money can go over 2^31 using regular int encryption
	WORKS WITH ALL TYPES BUT LONG
	*/
	public static void EncodeInt (uint xor1, uint xor2, ref int random, int valToEncode, out int encoded1, out int encoded2, out int rand1, out int rand2, out int checksum)
	{
		// The counter is squared twice and advances by 2, and each square masks one copy of the
		// value. The masks are stored XORed with xor1 and xor2. Example: random=3 gives masks 9
		// and 16 and leaves random at 5; value 5 gives encoded1=12, encoded2=21 and checksum 5.
		// Overflow wraps in the default unchecked context.
		int rand = random * random;
		++random;
		int rand_g = random * random;
		++random;
		rand1 = (int)(rand ^ xor1);
		rand2 = (int)(rand_g ^ xor2);

		encoded1 = (int)(valToEncode ^ rand);
		encoded2 = (int)(valToEncode ^ rand_g);
		// Checksum is the value plus its arithmetic right shifts by 8, 16 and 24, with wrapping
		// overflow. DecodeInt recomputes it to choose between mismatched copies.
		checksum = (int)(valToEncode + (valToEncode >> 8) + (valToEncode >> 16) + (valToEncode >> 24));
	}

	/*
	RETURNS LIST OF RECIPES WITH INGREDIENT COLLECTIBLENAME
	*/
	public static List<KeyValuePair<TagEnum, RecipeConfig>> GetRecipesContaining(TagEnum collectibleName)
	{

		// Each pair holds the owning entity's tag and the recipe. A recipe that lists the
		// ingredient twice appears twice.
		List<KeyValuePair<TagEnum, RecipeConfig>> returnList = new List<KeyValuePair<TagEnum, RecipeConfig>>();
		var collectibleData = Main.gameConfig.entities.Values;

		foreach (EntityConfig ec in collectibleData)
		{
			if (ec.tradeHelperConfig == null)
			{
				continue;
			}
			foreach (RecipeConfig rc in ec.tradeHelperConfig.recipes.Values)
			{
				foreach (DeltaConfig dc in rc.inputs)
				{
					if (dc.tag == collectibleName)
					{
						returnList.Add(new KeyValuePair<TagEnum, RecipeConfig>(ec.tag, rc));
					}
				}
			}
		}

		return returnList;
	}

	/*
	ALTERNATIVE DECODING METHOD
	NOTE - ONLY INTS
	RETURNS IF WE ARE CHEATING
	TRUE IF IS NO CHEATING
	FALSE IF IS CHEATING
	*/
	public static bool DecodeInt(uint xor1, uint xor2,
					   int read1, int read2, int rand1,
					   int rand2, int checksum, out int val)
	{
		// Recovers each mask by XORing the stored value with its key, then unmasks both copies.
		// Continuing the EncodeInt example: 12^9=5 and 21^16=5 match, so the result is true with
		// val 5. If read2 were 22, the copies would be 5 and 6, val would be 5 because its
		// checksum matches, and the result would be false.
		int mirr_1 = (int)(rand1 ^ xor1);
		int mirr_2 = (int)(rand2 ^ xor2);
		//DECODE ONE IS BEST
		int final = (int)(read1 ^ (mirr_1));
		//DECODE TWO
		int final007 = (int)(read2 ^ (mirr_2));

		if (final != final007)
		{
			int final_tt = (int)(final + (final >> 8) + (final >> 16) + (final >> 24));
			if (final_tt == checksum)
			{
				val = final;
				return false;
			}
			else
			{
				val = final007;
				return false;
			}
		}

		val = final;
		return true;
	}
	#endregion

	#region AS3 EMULATION STUFFS (MATH AND OTHER GARBAGE)

	/// <summary>
	/// SET RESOURCE USING MATHEMATICAL ACCURACY
	/// SETTING STORAGE BY AMOUNT, RESOURCE TYPE
	/// </summary>
	/// <param name="key">Key.</param>
	/// <param name="newTotal">New total.</param>
	public static void SetResource(TagEnum key, int newTotal, PlayerModel pm = null)
	{
		// For FOOD and GOLD every resource container is emptied, then newTotal is spread over
		// constructed stores. Other keys go to pm.DebugSetResource only when pm is given;
		// otherwise nothing changes.
		if (key == TagEnum.FOOD || key == TagEnum.GOLD)
		{
			foreach (EntityController s in Main.GetInstance().tagQuery.Get(TagEnum.resource_container))
			{
				s.RemoveResource(key, s.GetResourceAvailable(key));              
			}

			Util.RedistributeResources(key, newTotal);
		}
		else
		{
			if(pm != null)
			{
				pm.DebugSetResource(key, newTotal);
			}
		}

	}

	public static int RedistributeResources(TagEnum statName, int amount)
	{
		// statName must be GOLD or FOOD. Any other value leaves this null, and the loop below
		// throws on Count.
		IList<EntityController> collectibleStores = null;
		List<EntityController> extraCollectibleStores = new List<EntityController>();
		if (statName == TagEnum.GOLD)
		{
			collectibleStores = Main.GetInstance().tagQuery.Get(TagEnum.gold_store);
		}
		else if (statName == TagEnum.FOOD)
		{
			collectibleStores = Main.GetInstance().tagQuery.Get(TagEnum.food_store);
		}

		//Clear out old resource amounts.
		for (int i = 0; i < collectibleStores.Count; ++i)
		{
			EntityController store = collectibleStores[i];
			if (store.IsConstructed())
			{
				// Only constructed stores are zeroed and take part in the redistribution.
				extraCollectibleStores.Add(store);
				store.SetResource(statName, 0);
			}
		}
		
		// Sorts ascending by capacity, so the final top-up pass fills smaller stores first.
		extraCollectibleStores.Sort( (EntityController entA, EntityController entB) => {
			int A = entA.GetMaxResource(statName);
			int B = entB.GetMaxResource(statName);
			
			if (A == B) return 0;
			else if (A > B) return 1;
			else return -1;
		});

		//Perform a second redistribution scheme to get resources into
		//Large storage blocks that aren't under max capacity.
		//(This second scheme will eliminate "left-over" resources).
		int leftOver = amount;
		// Up to five even-split passes. Each pass drops stores that became full, so the remainder
		// spreads over stores that still have room. A leftover of 0 or 1 ends the passes early.
		for (int i = 0; i < 5; ++i)
		{
			leftOver = Distribute(leftOver, statName, extraCollectibleStores);
			
			if (leftOver <= 1)
			                  break;
		}
		
		foreach (EntityController cont in extraCollectibleStores)
		{
			// Uses PSCAdd's return value as the amount still unplaced, which then carries on to
			// the next store.
			leftOver = cont.PSCAdd(statName, leftOver);
			cont.UpdateSecondaryDisplay();
		}
		
		if (leftOver > 0)
		{
			string msg = "Unable to dstribute " + leftOver.ToString() + " / " + amount.ToString() + " " + statName.ToString()
				+ "(Need more/bigger containers";
			// The shortfall is logged only while the world is still populating during a
			// single-player attack. In every case the unplaced amount is returned.
			if (!GlobalVars.isWorldFinishedPopulating && Main.GetInstance().IsInSinglePlayerAttack())
			{
				DBG.Log(msg, DBG.LogSeverity.ERROR);
			}
		}
		return leftOver;
	}

	//DISTRIBUTION ALGORITHM IS A LITTLE COMLEX
	//MOVES RESOURCES BETWEEN COLLECTIBLE STORAGE AREAS
	private static int Distribute(int amount, TagEnum resource, List<EntityController> containers)
	{

		// Splits the amount evenly and keeps amount % count as leftover. Example: 100 over empty
		// stores of capacity 20, 50 and 50 gives a share of 33 and leftover 1. The 20-store takes
		// 20, so leftover becomes 14 and that store is removed; the 14 split over the remaining
		// two then brings them to 40 each.
		int size = Mathf.Max(1, containers.Count);
		int amountByContainer = amount / size;
		int leftover = amount % size;

		// With no containers the size is clamped to 1 to avoid dividing by zero, and the whole
		// amount comes back as leftover.
		if (containers.Count == 0)
		{
			leftover = amount;
		}

		List<EntityController> refs = new List<EntityController>();

		foreach (EntityController cur in containers)
		{
			int capacity = cur.GetMaxResource(resource);
			int addAmount = Math.Min(capacity, amountByContainer);
			leftover += amountByContainer - addAmount;
			// Adds the share's excess over capacity plus whatever PSCAdd reports it could not
			// take.
			leftover += cur.PSCAdd(resource, addAmount);

			if (capacity == cur.PSCGet(resource))
			{
				refs.Add(cur);
			}
		}

		foreach (EntityController cur in refs)
		{
			// Modifies the caller's list: full containers are dropped here, so later passes skip
			// them.
			containers.Remove(cur);
			cur.UpdateSecondaryDisplay();
		}

		return leftover;
	}

	#endregion

	#region WAITING
	/// <summary>
	/// Waits the given number of seconds counted in fixed update steps.
	/// </summary>
	/// <param name="seconds">Seconds.</param>
	public static void WaitSecondsDeterministic(float seconds, System.Action OnComplete)
	{

		// Hosted on battleCoroutines, so the wait belongs to that object's coroutine lifetime.
		Main.GetInstance().battleCoroutines.StartCoroutine(_WaitSecondsDeterministic(seconds, OnComplete));
	}

	static IEnumerator _WaitSecondsDeterministic(float seconds, System.Action OnComplete)
	{

		// Counts ceil(seconds / fixedDeltaTime) physics steps, e.g. 1 s at 0.02 gives 50,
		// independent of frame rate. Zero or negative seconds calls OnComplete during
		// StartCoroutine. The bound is re-evaluated each step.
		for (int i = 0; i < (int)Mathf.Ceil(seconds / Time.fixedDeltaTime); ++i)
		{
			yield return new WaitForFixedUpdate(); ;
		}
		OnComplete();
	}

	#endregion


	#region STRING BYTE UTIL METHODS

	/// <summary>
	/// PACK C# STRING INTO BYTEARRAY
	/// basically AS3 compatability
	/// </summary>
	public static byte[] String2Bytes(string str)
	{
		// Copies raw UTF-16 code units, two bytes per char in the machine's byte order; "A" gives
		// 41 00 on a little-endian machine. A null string throws.
		byte[] returnBa = new byte[str.Length * 2 ];
		System.Buffer.BlockCopy(str.ToCharArray(), 0, returnBa, 0, returnBa.Length);

		return returnBa;
	}

	#endregion

	public static int GetNumberOfBuildingsOfTypeInList( HashSet<EntityController> buildingList, TagEnum tagType )
	{
		int count = 0;
		// Counts the entries that carry the tag; an empty set gives 0.
		foreach( EntityController cur in buildingList )
		{
			if( Tag.HasTag( cur, tagType ) )
			{
				count++;
			}
		}
		return count;
	}

	public static bool DoesTroopHaveClearPath(EntityController troop, EntityController target)
	{
		Vector3 troopPos = troop.isobody.position;
		// Aims at the point where a line toward the target meets its bounds, then walks that line
		// in 0.25 steps.
		Vector3 targetPos = SquareIntersectForBattle(troopPos, target.GetBounds(), 0.1f, 0);
		LineHelper line = LineHelper.GetOne(troopPos, targetPos, 0.25f);
		
		// Consumes the first point without testing it, so the troop's own square does not block
		// it.
		Vector3 c = line.Next();
		while (!line.Done())
		{
			c = line.Next();
			if (!IsOpenOrPartialBlockedGridSquare(c))
			{
				// The pooled helper is returned on both exits.
				LineHelper.PutOneBack(line);
				return false;
			}
		}
		LineHelper.PutOneBack(line);
		return true;
	}


	#region Road Circuit

	public static void ShowRoadCircuit()
	{
		// Nothing happens when there is no town hall or when its display is hidden.
		EntityController townHall = GetCurrentWorldTownHall();
		if( ( townHall == null ) || ( townHall.display.IsHidden() ) )
		{
			return;
		}
		
		townHall.StartRoadBuffMode( 0f );
		// Buildings and roads start at the town hall's playback position, so every animation in
		// the circuit runs in step with it.
		float playbackPosition = townHall.GetRoadBuffModePlaybackPosition();
		HashSet<EntityController> unusedRoads;
		// Despite its name, the out set holds the roads the search reached.
		HashSet<EntityController> buildingsInCircuit = GetBuildingsConnectedByRoad( townHall, out unusedRoads );
		buildingsInCircuit.Remove( townHall );
		
		foreach( EntityController building in buildingsInCircuit )
		{
			building.StartRoadBuffMode( playbackPosition );
		}
		
		foreach( EntityController road in unusedRoads )
		{
			road.StartRoadBuffMode( playbackPosition );
		}
	}
	
	/// <summary>
	/// Ends "road buff" mode on all buildings and roads. To start: use Util.ShowRoadCircuit().
	/// </summary>
	public static void HideRoadCircuit()
	{
		// Ends the mode on every building and road, whether or not it was started.
		IList<EntityController> allBuildings = Main.GetInstance().tagQuery.Get( TagEnum.building );
		foreach( EntityController building in allBuildings )
		{
			building.EndRoadBuffMode();
		}
		
		IList<EntityController> allRoads = Main.GetInstance().tagQuery.Get( TagEnum.road );
		foreach( EntityController road in allRoads )
		{
			road.EndRoadBuffMode();
		}
	}

	/// <summary>
	/// Returns how many buildings are connected to the specified entity via roads.
	/// NOTE: assumes that the buildings located on the same tile as the TH are also connected to it.
	/// </summary>
	/// <param name="entity"></param>
	public static int GetNumberOfBuildingsConnectedByRoad( EntityController entity )
	{
		// The count includes the entity itself when it is a building, because the search adds the
		// start building to the result.
		HashSet<EntityController> buildings = GetBuildingsConnectedByRoad( entity );
		return buildings.Count;
	}
	
	/// <summary>
	/// Returns all of the buildings that are connected to the specified entity via roads.
	/// If no roads are connected, it will return an empty collection.
	/// NOTE: assumes that the buildings located on the same tile as the TH are also connected to it.
	/// </summary>
	/// <param name="entity"></param>
	public static HashSet<EntityController> GetBuildingsConnectedByRoad( EntityController entity )
	{
		HashSet<EntityController> unusedRoads;
		return GetBuildingsConnectedByRoad( entity, out unusedRoads );
	}
	
	/// <summary>
	/// Returns all of the buildings that are connected to the specified entity via roads.
	/// If no roads are connected, it will return an empty collection.
	/// NOTE: assumes that the buildings located on the same tile as the TH are also connected to it.
	/// </summary>
	/// <param name="entity"></param>
	public static HashSet<EntityController> GetBuildingsConnectedByRoad( EntityController entity, out HashSet<EntityController> roads )
	{
		// Search over roads only: buildings are collected when touched but never expanded. Two
		// buildings linked without a road are therefore not connected. An entity with neither tag
		// gives empty sets.
		HashSet<EntityController> connectedBuildings = new HashSet<EntityController>();
		HashSet<EntityController> connectedRoads = new HashSet<EntityController>();
		
		// Dangling nodes: the next nodes to inspect for neighbor adjacency.
		HashSet<EntityController> danglingRoads = new HashSet<EntityController>();
		if( Tag.HasTag( entity, TagEnum.road ) )
		{
			danglingRoads.Add( entity );
		}
		if( Tag.HasTag( entity, TagEnum.building ) )
		{
			// We need to add all adjacent roads for the first entity too.
			HashSet<EntityController> adjacentEntities = GetAdjacentEntities( entity );
			foreach( EntityController adjacentEntity in adjacentEntities )
			{
				if( Tag.HasTag( adjacentEntity, TagEnum.road ) && !connectedRoads.Contains( adjacentEntity ) )
				{
					danglingRoads.Add( adjacentEntity );
				}
			}
			
			connectedBuildings.Add( entity );
		}

		// Loop until our collection of new nodes to inspect is empty.
		while( danglingRoads.Count > 0 )
		{	
			// Takes an arbitrary element through a fresh enumerator each round, which keeps the
			// set from changing while an enumeration is open. Order does not matter because the
			// result is the full reachable set.
			IEnumerator<EntityController> iter = danglingRoads.GetEnumerator();
			iter.MoveNext();
			EntityController inspectedNode = iter.Current;
			
			// Since our breadth-first search is for local nodes with direct adjacency,
			// we can inspect any dangling building to see if it has roads.
			if( Tag.HasTag( inspectedNode, TagEnum.road ) && !connectedRoads.Contains( inspectedNode ) )
			{
				HashSet<EntityController> adjacentEntities = GetAdjacentEntities( inspectedNode );
				foreach( EntityController adjacentEntity in adjacentEntities )
				{
					if( Tag.HasTag( adjacentEntity, TagEnum.road ) && !connectedRoads.Contains( adjacentEntity ) )
					{
						danglingRoads.Add( adjacentEntity );
					}
					if( Tag.HasTag( adjacentEntity, TagEnum.building ) )
					{
						connectedBuildings.Add( adjacentEntity );
					}
				}
				// Marking the road visited keeps neighbours from queuing it again, which lets the
				// loop end.
				connectedRoads.Add( inspectedNode );
			}
			
			danglingRoads.Remove( inspectedNode );
		}
		
		// Returns every road reached, which ShowRoadCircuit animates together with the buildings.
		roads = connectedRoads;
		return connectedBuildings;
	}

	#endregion
}
