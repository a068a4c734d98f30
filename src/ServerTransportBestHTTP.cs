/*
 * Sends the game's HTTP traffic through BestHTTP and keeps three request queues (chat, game
 * actions, sync), each sending at most one request at a time. Update ages the waiting requests and
 * starts the next one in any idle queue. The public SendRequest, SendAbsoluteRequest,
 * SendAnalyticsRequest and SplunkLog skip the queues and send at once. Completion handling depends
 * on the status: a 200 frees the queue and hands the body to the helper and then the callbacks, a
 * 401 refreshes the digest header and resends, and anything else goes to the delayed retry path.
 * Each completion also stores a latency sample in a nine-slot ring whose median is recomputed only
 * by GetCPUTimeBehind. InitTransport must run before anything else because it creates the helper
 * and the queue list.
 */
using System;
using System.Collections.Generic;
using BestHTTP;
using BestHTTP.Authentication;
using JsonFx.Json;
using UnityEngine;

/// <summary>
/// Pending requests of one queue type plus the one request sent for it; Update dequeues only while
/// currentRequestInFlight is null, so each queue sends in FIFO order, one at a time.
/// </summary>
public class ServerTransportRequestQueue
{
	public ServerTransportQueueType queueType;
	public Queue<ServerTransportData> requests;
	/// <summary>
	/// Cleared by reference match in OnRequestComplete on a 200 response; until then this queue
	/// sends nothing more.
	/// </summary>
	public ServerTransportData currentRequestInFlight;

	public static ServerTransportRequestQueue Get(ServerTransportQueueType queueType)
	{
		return new ServerTransportRequestQueue
		{
			queueType = queueType,
			requests = new Queue<ServerTransportData>()
		};
	}
}

public class ServerTransportBestHTTP : IServerTransport
{
	private List<ServerTransportRequestQueue> m_queues;
	private ServerTransportHelper m_helper;
	private static readonly int NUM_LATENCY_POLLS = 9;
	/// <summary>
	/// With nine samples, index 4 of the sorted copy is the true median.
	/// </summary>
	private static readonly int NUM_MEDIAN_INDEX = NUM_LATENCY_POLLS / 2;
	/// <summary>
	/// Raised while resending to the time elapsed since the first attempt, and overwritten with the
	/// real elapsed time on every completion.
	/// </summary>
	private double m_lastResponseTimeMilliseconds;
	/// <summary>
	/// Filled by LogError and emptied after the next success, after retries run out, or by
	/// GetErrorLog.
	/// </summary>
	private string m_retryLog;
	private double m_lastSuccessfulSyncLocalTime;
	private List<double> m_latencyArray;
	private int m_latencyArrayIndex;
	private double m_medianTimeBehind;

	public bool InitTransport(ServerInitValues initValues, Action<TimeoutRequestModel> OnTimeout)
	{
		m_helper = new ServerTransportHelper(initValues, OnTimeout);
		m_queues = new List<ServerTransportRequestQueue>();
		// Reset uses m_helper and m_queues, so both must exist first.
		Reset();
		return true;
	}

	public void CloseTransport()
	{
	}

	public void Reset()
	{
		m_retryLog = string.Empty;
		m_lastResponseTimeMilliseconds = 0.0;
		// Baseline so GetSyncDelta counts from the reset until the first successful SYNC response.
		m_lastSuccessfulSyncLocalTime = Main.GetLocalTime();
		m_helper.Reset();
		// Old queues are dropped along with their waiting and in-flight requests.
		m_queues.Clear();
		m_queues.Add(ServerTransportRequestQueue.Get(ServerTransportQueueType.CHAT));
		m_queues.Add(ServerTransportRequestQueue.Get(ServerTransportQueueType.GAME_ACTIONS));
		m_queues.Add(ServerTransportRequestQueue.Get(ServerTransportQueueType.SYNC));
		m_latencyArray = new List<double>(NUM_LATENCY_POLLS);
		for (int i = 0; i < NUM_LATENCY_POLLS; i++)
		{
			// Seeds every sample with 100 ms, so the median reads 100 until real responses replace
			// it.
			m_latencyArray.Add(100.0);
		}
		m_latencyArrayIndex = 0;
		m_medianTimeBehind = 100.0;
	}

	public void Update()
	{
		foreach (ServerTransportRequestQueue queue in m_queues)
		{
			foreach (ServerTransportData data in queue.requests)
			{
				// TimeAlive grows only by frame time while the request waits; the dequeued
				// in-flight request stops aging.
				data.TimeAlive += Time.deltaTime;
			}
			if (queue.requests.Count > 0 && queue.currentRequestInFlight == null)
			{
				ProcessNextQueuedRequest(queue);
			}
		}
	}

	private void ProcessNextQueuedRequest(ServerTransportRequestQueue queue)
	{
		queue.currentRequestInFlight = queue.requests.Dequeue();
		SendRequest(queue.currentRequestInFlight);
	}

	public void ClearAuthCache()
	{
		m_helper.authHelper.ClearCache();
	}

	/// <summary>
	/// Uses data.QueueType like any other enqueue; it does not force the SYNC queue.
	/// </summary>
	public void SyncRequest(ServerTransportData data, ServerCallbacks callbacks)
	{
		EnqueueRequest(data, callbacks);
	}

	public void EnqueueRequestAbsolute(ServerTransportData data, ServerCallbacks callbacks)
	{
		data.AbsolutePath = true;
		data.callbacks = callbacks;
		EnqueueRequest(data, callbacks);
	}

	public void EnqueueRequest(ServerTransportData data, ServerCallbacks callbacks)
	{
		data.callbacks = callbacks;
		// Marks any body as a compression candidate unless digest auth is used; PrepareDataToSend
		// makes the final size-based choice.
		if (data.StringData != null && !data.UsesDigestCredentials)
		{
			data.ShouldCompress = true;
		}
		if (data.QueueType == ServerTransportQueueType.NONE)
		{
			data.QueueType = ServerTransportQueueType.GAME_ACTIONS;
		}
		EnqueueRequest(data);
	}

	private void EnqueueRequest(ServerTransportData data)
	{
		// -1 marks an unset value, so a request that is enqueued again keeps its original creation
		// time.
		if (data.TimeCreated == -1.0)
		{
			data.TimeCreated = Main.getUnwarpedTime();
		}
		if (data.TimeAlive == -1f)
		{
			data.TimeAlive = 0f;
		}
		if (data.RequestType == RequestType.NONE)
		{
			DBG.Log("Request type not defined: " + data.URL, DBG.LogSeverity.WARN);
		}
		// Adds the request to the queue of matching type; a type with no queue is added nowhere.
		foreach (ServerTransportRequestQueue queue in m_queues)
		{
			if (queue.queueType == data.QueueType)
			{
				queue.requests.Enqueue(data);
			}
		}
	}

	/// <summary>
	/// Shared by first sends, 401 resends and retries; it builds the URL and request and starts it.
	/// </summary>
	private void SendRequest(ServerTransportData data)
	{
		if (data.TimeCreated == -1.0)
		{
			data.TimeCreated = Main.getUnwarpedTime();
		}
		if (data.TimeAlive == -1f)
		{
			data.TimeAlive = 0f;
		}
		if (data.RequestType == RequestType.NONE)
		{
			DBG.Log("Request type not defined: " + data.URL, DBG.LogSeverity.WARN);
			data.RequestType = RequestType.POST;
		}
		if (data.StringData != null && !data.UsesDigestCredentials)
		{
			data.ShouldCompress = true;
		}
		string text;
		// AbsolutePath wins over S3, and both win over the base URL, which is initValues.baseURL
		// plus appURLPrefix.
		if (data.AbsolutePath)
		{
			text = data.URL;
		}
		else if (data.S3)
		{
			text = m_helper.s3URL + data.URL;
		}
		else
		{
			text = m_helper.baseURL + data.URL;
		}
		BestHTTP.HTTPRequest hTTPRequest;
		if (data.RequestType == RequestType.POST)
		{
			// PrepareDataToSend may rewrite the URL (auth function, xo marker) and replace the
			// body with the compressed form field.
			if (!string.IsNullOrEmpty(data.StringData))
			{
				byte[] dataToSend;
				m_helper.PrepareDataToSend(data, text, out dataToSend, out text);
				hTTPRequest = CreateRequest(text, BestHTTP.HTTPMethods.Post, data);
				hTTPRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
				hTTPRequest.RawData = dataToSend;
			}
			else
			{
				hTTPRequest = CreateRequest(text, BestHTTP.HTTPMethods.Post, data);
			}
		}
		else
		{
			hTTPRequest = CreateRequest(text, BestHTTP.HTTPMethods.Get, data);
		}
		if (data.UsesBasicCredentials)
		{
			hTTPRequest.Credentials = new Credentials(AuthenticationTypes.Basic, data.Username, data.Password);
		}
		if (data.UsesDigestCredentials)
		{
			m_helper.authHelper.TryFillAuthHeaderBestHTTP(data, hTTPRequest);
		}
		// Set once, so retries measure from the first attempt: a first send at 10.0 s and a retry
		// at 13.5 s give 3500 ms.
		if (data.RequestStartTime == -1.0)
		{
			data.RequestStartTime = Main.getUnwarpedTime();
		}
		double num = (Main.getUnwarpedTime() - data.RequestStartTime) * 1000.0;
		if (num > m_lastResponseTimeMilliseconds)
		{
			m_lastResponseTimeMilliseconds = num;
		}
		hTTPRequest.Send();
	}

	/// <summary>
	/// Bypasses the queues and restarts the retry count before sending immediately.
	/// </summary>
	public void SendRequest(ServerTransportData data, ServerCallbacks callbacks, bool s3 = false, bool absolutePath = false)
	{
		data.S3 = s3;
		data.Multiform = false;
		data.AbsolutePath = absolutePath;
		data.NumRetries = 0;
		data.callbacks = callbacks;
		SendRequest(data);
	}

	private BestHTTP.HTTPRequest CreateRequest(string url, BestHTTP.HTTPMethods httpMethod, ServerTransportData data)
	{
		if (data.HasSessionParams)
		{
			url += string.Format("&device_time={0}", Main.getUnwarpedTime());
		}
		// The completion delegate goes to OnRequestComplete and the second delegate goes to
		// RetryRequest.
		BestHTTP.HTTPRequest hTTPRequest = new BestHTTP.HTTPRequest(new Uri(url), httpMethod, delegate(BestHTTP.HTTPRequest _request, BestHTTP.HTTPResponse _response)
		{
			OnRequestComplete(data, _request, _response);
		}, delegate(BestHTTP.HTTPRequest _request)
		{
			RetryRequest(_request, data);
		});
		hTTPRequest.ConnectTimeout = TimeSpan.FromSeconds(data.ServerConnectTimeoutTime);
		hTTPRequest.Timeout = TimeSpan.FromSeconds(data.RequestTimeoutTime);
		hTTPRequest.DisableCache = true;
		return hTTPRequest;
	}

	private void OnRequestComplete(ServerTransportData data, BestHTTP.HTTPRequest request, BestHTTP.HTTPResponse response)
	{
		// Every completion, failed or not, adds a latency sample; the index wraps from 8 back to
		// 0, overwriting the oldest.
		m_lastResponseTimeMilliseconds = (Main.getUnwarpedTime() - data.RequestStartTime) * 1000.0;
		m_latencyArray[m_latencyArrayIndex] = m_lastResponseTimeMilliseconds;
		m_latencyArrayIndex = (m_latencyArrayIndex + 1) % NUM_LATENCY_POLLS;
		if (response != null && response.StatusCode == 200)
		{
			data.Success = true;
			// A success after retries flushes the collected retry lines once and clears them.
			if (!string.IsNullOrEmpty(m_retryLog))
			{
				if (GlobalVars.SPLUNK_RETRY_LOGS)
				{
					Util.ForceSplunkLog(m_retryLog);
				}
				m_retryLog = string.Empty;
			}
			// Analytics and log requests never enter a queue, so they skip in-flight clearing and
			// callbacks.
			if (!data.IsSplunkLog && !data.IsAnalyticsRequest)
			{
				if (data.QueueType == ServerTransportQueueType.SYNC)
				{
					m_lastSuccessfulSyncLocalTime = Main.GetLocalTime();
				}
				foreach (ServerTransportRequestQueue queue in m_queues)
				{
					if (queue.currentRequestInFlight == data)
					{
						queue.currentRequestInFlight = null;
					}
				}
				data.StringData = response.DataAsText;
				// The helper returns true only for a maintenance response, and then no callbacks
				// run; otherwise StringData may now hold decompressed JSON.
				if (!m_helper.CheckForServerMaintenanceAndDecompressData(data))
				{
					data.callbacks.dataReturnedCallback(data);
					if (data.callbacks.serverNotificationCallback != null)
					{
						data.callbacks.serverNotificationCallback();
					}
				}
			}
		}
		else if (response != null && response.StatusCode == 401)
		{
			// Resends at once with a fresh digest header; this does not count as a retry.
			m_helper.authHelper.GenerateAuthHeaderBestHTTP(data.Username, response);
			SendRequest(data);
		}
		else
		{
			RetryRequest(request, data);
		}
	}

	public string GetErrorLog()
	{
		string result = m_retryLog;
		m_retryLog = string.Empty;
		return result;
	}

	public string GetErrorType()
	{
		return "besthttp";
	}

	private void RetryRequest(BestHTTP.HTTPRequest request, ServerTransportData data)
	{
		// NumRetries rises after each wait, so MaxRetries 3 allows three resends.
		if (data.RetryForever || data.NumRetries < data.MaxRetries)
		{
			if (data.OnRetry != null)
			{
				data.OnRetry();
			}
			float rampingRetryTime = GlobalVars.REQUEST_RETRY_TIME;
			// If REQUEST_RETRY_TIME is 2, the delays are 2, 7, 12 and so on, up to a 60 s cap.
			if (data.RampingRetryTime)
			{
				if (data.lastRetryTime == 0f)
				{
					data.lastRetryTime += GlobalVars.REQUEST_RETRY_TIME;
				}
				else
				{
					data.lastRetryTime += 5f;
				}
				rampingRetryTime = Mathf.Min(data.lastRetryTime, 60f);
			}
			// The resend runs on Main's initCoroutines after the delay; LogError records the
			// failed request's state after the resend has started.
			Util.WaitSeconds(Main.GetInstance().initCoroutines, rampingRetryTime, delegate
			{
				data.NumRetries++;
				SendRequest(data);
				LogError(request, data);
			});
		}
		else
		{
			data.OnRetryFailed();
			if (GlobalVars.SPLUNK_RETRY_LOGS)
			{
				Util.ForceSplunkLog("max_retries_reached retrylog=" + m_retryLog);
			}
			m_retryLog = string.Empty;
		}
	}

	private void LogError(BestHTTP.HTTPRequest request, ServerTransportData data)
	{
		if (GlobalVars.SPLUNK_RETRY_LOGS)
		{
			string text = "retry:  req state: " + request.State.ToString() + " attempt: " + data.NumRetries + " url: " + data.URL;
			m_retryLog = m_retryLog + text + "\n";
		}
	}

	public void SetDataReceivedCallback(ServerCallbacks callback)
	{
		// Only logs a message; the callback argument is not used.
		Debug.Log("Set data received callback");
	}

	public void SendAbsoluteRequest(ServerTransportData data, ServerCallbacks callbacks)
	{
		data.AbsolutePath = true;
		data.callbacks = callbacks;
		SendRequest(data);
	}

	public void SendAnalyticsRequest(ServerTransportData data, ServerCallbacks callbacks)
	{
		// Analytics calls are absolute GETs without device_time, and their responses never reach
		// the callbacks.
		data.RequestType = RequestType.GET;
		data.callbacks = callbacks;
		data.S3 = false;
		data.AbsolutePath = true;
		data.Multiform = false;
		data.IsAnalyticsRequest = true;
		data.HasSessionParams = false;
		SendRequest(data);
	}

	public void SplunkLog(ServerTransportData data, ServerCallbacks callbacks)
	{
		data.ShouldCompress = false;
		data.RequestType = RequestType.POST;
		data.AbsolutePath = true;
		data.IsSplunkLog = true;
		SendRequest(data);
	}

	/// <summary>
	/// Largest wall-clock age among waiting GAME_ACTIONS requests, not counting the one in flight;
	/// 0 when none are waiting.
	/// </summary>
	public float GetWallTimeBehind()
	{
		double num = 0.0;
		foreach (ServerTransportRequestQueue queue in m_queues)
		{
			if (queue.queueType != ServerTransportQueueType.GAME_ACTIONS)
			{
				continue;
			}
			foreach (ServerTransportData request in queue.requests)
			{
				double num2 = Main.getUnwarpedTime() - request.TimeCreated;
				if (num2 > num)
				{
					num = num2;
				}
			}
		}
		return (float)num;
	}

	/// <summary>
	/// Largest frame-time age among waiting GAME_ACTIONS requests; as a side effect it recomputes
	/// the median that GetMedianLatency returns.
	/// </summary>
	public float GetCPUTimeBehind()
	{
		double num = 0.0;
		foreach (ServerTransportRequestQueue queue in m_queues)
		{
			if (queue.queueType != ServerTransportQueueType.GAME_ACTIONS)
			{
				continue;
			}
			foreach (ServerTransportData request in queue.requests)
			{
				double timeAlive = request.TimeAlive;
				if (timeAlive > num)
				{
					num = timeAlive;
				}
			}
		}
		List<double> list = new List<double>(m_latencyArray);
		list.Sort();
		m_medianTimeBehind = list[NUM_MEDIAN_INDEX];
		return (float)num;
	}

	public float GetSyncDelta()
	{
		// Seconds since the last successful SYNC response, or since Reset if none has arrived.
		return (float)(Main.GetLocalTime() - m_lastSuccessfulSyncLocalTime);
	}

	public int GetQueueSize()
	{
		// Counts only waiting GAME_ACTIONS requests; the in-flight one is excluded.
		foreach (ServerTransportRequestQueue queue in m_queues)
		{
			if (queue.queueType == ServerTransportQueueType.GAME_ACTIONS)
			{
				return queue.requests.Count;
			}
		}
		return 0;
	}

	public int GetLastResponseTimeMilliseconds()
	{
		return (int)m_lastResponseTimeMilliseconds;
	}

	public double GetMedianLatency()
	{
		return m_medianTimeBehind;
	}
}
