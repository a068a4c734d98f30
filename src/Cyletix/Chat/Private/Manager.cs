/*
 * Holds one chat Session and the device identifier, and turns each chat call into a request on
 * that session, sending its fields either as a form body or in the request path. Init must run
 * before any request method, because those methods use the session without a null check. Each
 * request method wraps its typed callback in an ActionShim, so the session can hand back a plain
 * object that the shim casts to the type the caller expects. StopEverything sets the session's
 * stop flag so that later requests are dropped.
 */
using System.Collections.Generic;
using System.Collections;
using JsonFx;
using JsonFx.Json;
using System;
using UnityEngine;
using Cyletix.Chat;

namespace Cyletix.Chat.Private
{
	class Manager 
	{
		/// <summary>
		/// Nothing in this class assigns the backing field, so it stays null until a caller sets
		/// it.
		/// </summary>
		internal static Manager Instance { get { return _instance; } set { _instance = value; } }
		
		
		internal string deviceId { get { return _deviceId; } set { _deviceId = value; } }
		internal Session currentSession { get { return _currentSession; } set { _currentSession = value; } }
		string _deviceId;
		
		Session _currentSession;
		
		
		/// <summary>
		/// Only fills the device identifier when it is still null, so a value assigned earlier
		/// through deviceId is kept. Each call builds a new Session and replaces any earlier one,
		/// along with the credentials stored on it.
		/// </summary>
		internal void Init(string app_id, string serverUrl, ServerNXMREST server)
		{
			if (_deviceId == null)
			{
				_deviceId = SystemInfo.deviceUniqueIdentifier;
			}
			_currentSession = new Session(serverUrl, app_id, server);
			
		}
			

		static Manager _instance = null;
		
		public Manager()
		{
		}
		
		public void Update()
		{
			if (_currentSession != null)
			{
				_currentSession.Update();
			}
		}
		
		
		/// <summary>
		/// Adapts a typed callback to the System.Action&lt;object&gt; that Session.NetRequest
		/// takes, since the response handler passes results as plain objects.
		/// </summary>
		private class ActionShim<T>
		{
			System.Action<T> m_action;

			public ActionShim(System.Action<T> action)
			{
				m_action = action;
			}

			public void Callback(object obj)
			{
				// The cast must match what handleResponse passes for this request type, such as a
				// List<IMessage> or null for createUserIfNotExists, or true/false for message
				// operations. A mismatch throws here, inside handleResponse's try, so it is logged
				// and the caller gets no result.
				m_action((T)obj);
			}
		}
		
		internal void SetUser(long userId, string username, string password, string channelId, string language, System.Action<List<IMessage>> callback )
		{
			ActionShim<List<IMessage>> action = new ActionShim<List<IMessage> >(callback);
			// Credentials are stored before the request is sent, because NetRequest reads them
			// from the session when it calls the transport.
			_currentSession.setUser(userId, password);
			
			// Values are escaped before being joined into a form body, so an "&" or "=" inside a
			// value stays within its field.
			string data =  "userId=" + userId +
						 "&username=" + CTChat.FormEncode(username) +
						 "&password=" + CTChat.FormEncode(password) +
						 "&channelId=" + CTChat.FormEncode(channelId) +
						 "&language=" + CTChat.FormEncode(language);
			_currentSession.NetRequest(Session.RequestType.createUserIfNotExists, "POST", "/chat/users", new System.Action<object>( action.Callback), null, data);
		}
		
		internal void AddFulfillment( string requesterId, string requesterTime, string channelId, string messageType, string amount, string fulfillment, System.Action<Dictionary<string, object> > callback )
		{
			ActionShim<Dictionary<string, object> > action = new ActionShim<Dictionary<string, object> >(callback);
			string data =  "requesterId=" + CTChat.FormEncode(requesterId) +
						 "&requesterTime=" + CTChat.FormEncode(requesterTime) +
						 "&channelId=" + CTChat.FormEncode(channelId) +
						 "&messageType=" + CTChat.FormEncode(messageType) +
						 "&amount=" + CTChat.FormEncode(amount) +
						 "&fulfillment=" + CTChat.FormEncode(fulfillment);
			_currentSession.NetRequest(Session.RequestType.addFulfillment, "POST", "/chat/fulfillment", new System.Action<object>( action.Callback), null, data);
		}
			
		/// <summary>
		/// channelId goes into the path as given, and it is also kept as the request's reference
		/// data.
		/// </summary>
		internal void getMessages(string channelId, System.Action<AllNewMessages> callback )
		{
			ActionShim<AllNewMessages> action = new ActionShim<AllNewMessages>(callback);
			// The reply is turned into an AllNewMessages by handleResponse, or into null when the
			// request fails.
			_currentSession.NetRequest(Session.RequestType.getMessages, "GET", "/chat/channels/" + channelId, new System.Action<object>( action.Callback), channelId);
		}
		
		internal void SendMessage(IMessage message, System.Action<bool> callback)
		{
			ActionShim<bool> action = new ActionShim<bool>(callback);
			string data = CTChat.IMessageToStringData(message);
			// The target path comes from the message's roomId, and the body is built by
			// CTChat.IMessageToStringData.
			_currentSession.NetRequest(Session.RequestType.sendMessage, "POST", "/chat/channels/" + message.GetMessage().roomId, new System.Action<object>( action.Callback), null,data);
		}
		
		internal void BumpMessage(string channelId, string messageType, string oldTime, string newTime, System.Action<bool> callback)
		{
			ActionShim<bool> action = new ActionShim<bool>(callback);
			string data = "messageType=" + messageType +
						  "&oldTime=" + oldTime +
						  "&newTime=" + newTime;
			// Sent with RequestType.deleteMessage, so handleResponse treats the reply in its
			// deleteMessage branch and passes true or false.
			_currentSession.NetRequest(Session.RequestType.deleteMessage, "POST", "/chat/channels/" + channelId + "/bump", new System.Action<object>( action.Callback), channelId,data);
		}
		
		internal void DeleteMessage(string channelId, string messageType, string time, System.Action<bool> callback)
		{
			ActionShim<bool> action = new ActionShim<bool>(callback);
			string data = "channelId=" + channelId +
						  "&messageType=" + messageType +
						  "&time=" + time;
			_currentSession.NetRequest(Session.RequestType.deleteMessage, "POST", "/chat/messages/delete", new System.Action<object>( action.Callback), null ,data);
		}
		
		
		
		
		internal void GetContent(string key, System.Action<string, ArrayList> callback)
		{
		}

		
		/// <summary>
		/// Pending work is not cancelled; only calls to NetRequest made after this point return
		/// early without invoking their callbacks.
		/// </summary>
		internal void StopEverything()
		{
			if (_currentSession != null)
			{
				_currentSession.stop = true;
			}
		}
	}
}
