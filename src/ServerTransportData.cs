/*
 * Holds the settings of one server request and the fields for its outcome. The settings cover the
 * target URL and verb, a payload as a string or bytes, credentials, retry and timeout policy, and
 * queueing. The outcome fields are a success flag, a status code and the returned keys.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;
using Ionic.Zlib;

public class ServerTransportData
{
	/// <summary>
	/// Values equal the HTTP status codes 200 OK, 204 No Content and 404 Not Found.
	/// </summary>
	public enum ReturnCode
	{
		OK = 200,
		NOCONTENT = 204,
		NOTFOUND = 404,
	}

	public bool Multiform;
	public double TimeCreated = -1.0;
	public double RequestStartTime = -1.0;
	public float TimeAlive = -1;
	public bool RetryForever = false;
	public float lastRetryTime;
	public bool RampingRetryTime = false;
	/// <summary>
	/// The retry limit and the request timeout default to GlobalVars' minor-request constants.
	/// </summary>
	public int MaxRetries = GlobalVars.MINOR_REQUEST_RETRIES;
	public Action OnRetry = null;
	/// <summary>
	/// Defaults to the private no-op below, so invoking it without a null check does nothing
	/// instead of throwing; OnRetry starts null.
	/// </summary>
	public Action OnRetryFailed = _OnRetryFailed;
	public bool ShouldCompress = false;
	public bool AbsolutePath = false;
	public bool S3 = false;


	public int NumRetries = 0;
	public RequestType RequestType;

	public bool IsQueued = false;
	public ServerTransportQueueType QueueType;

	public bool IsAnalyticsRequest = false;
	public bool IsSplunkLog = false;
	public string URL;
	public string HTTPVerb;

	public bool UsesCredentials;
	public bool IsSecondaryCommunication;

	/// <summary>
	/// CALLALIOAuthPlayerModel and CALLALIOAuthPlayerId carry the player whose auth data is sent when this
	/// flag is set.
	/// </summary>
	public bool SendsCALLALIOServerAuthData = false;
	public PlayerModel CALLALIOAuthPlayerModel = null;
	public int CALLALIOAuthPlayerId;

	public string Username;
	public string Password;

	public string StringData;
	public byte[] ByteData;

	public bool Success;
	public ReturnCode RetCode;

	public object ExtraData;

	public bool UsesBasicCredentials = false;
	public bool UsesDigestCredentials = false;

	public Dictionary<string, object> ReturnKeys;


	//timeouts
	public float ServerConnectTimeoutTime = GlobalVars.DEFAULT_SERVER_CONNECT_TIMEOUT_TIME;
	public float RequestTimeoutTime = GlobalVars.MINOR_REQUEST_TIMEOUT_TIME;

	public bool HasSessionParams = true;

	public ServerCallbacks callbacks;

	private static void _OnRetryFailed()
	{
		/// not doing anything
	}
}
