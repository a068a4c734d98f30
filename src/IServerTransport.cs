/*
 * Declares a request transport. InitTransport sets it up with ServerInitValues and a timeout
 * handler, and requests are enqueued or sent along with ServerCallbacks. Update is a periodic
 * hook, and getters report errors, wall and CPU lag, sync delta, queue size and latency.
 */
using System;
using UnityEngine;

public interface IServerTransport
{
	bool InitTransport(ServerInitValues initValues, Action<TimeoutRequestModel> OnTimeout);
	void CloseTransport();
	void Reset();
	void Update();
	void ClearAuthCache();
	
	void EnqueueRequest( ServerTransportData data, ServerCallbacks confirmationCallback );
	void EnqueueRequestAbsolute( ServerTransportData data, ServerCallbacks confirmationCallback );
	/// <summary>
	/// s3 and absolute are false when omitted.
	/// </summary>
	void SendRequest( ServerTransportData data, ServerCallbacks callback, bool s3 = false, bool absolute = false );
	void SetDataReceivedCallback( ServerCallbacks callback );
	void SendAbsoluteRequest( ServerTransportData data, ServerCallbacks callback );
	void SendAnalyticsRequest( ServerTransportData data, ServerCallbacks callback );
	void SplunkLog( ServerTransportData data, ServerCallbacks callback );
	void SyncRequest( ServerTransportData data, ServerCallbacks callback );
	
	string GetErrorLog();
	string GetErrorType();
	
	float GetWallTimeBehind();
	float GetCPUTimeBehind();
	float GetSyncDelta();
	
	int GetQueueSize();
	
	int GetLastResponseTimeMilliseconds();
	double GetMedianLatency();
}
