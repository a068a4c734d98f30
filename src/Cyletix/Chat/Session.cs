/*
 * Defines the per-request bookkeeping and the session that sends chat requests through a
 * ServerNXMREST transport and turns the replies into typed results. NetRequest packs the type,
 * method, path, callback, reference data and body into a GenericRequestState. It passes that
 * state, with the base URL and the stored credentials, to SendChatRequest. handleResponse reads
 * the state back from the ChatServerData it receives and picks a branch by request type. On
 * success each branch parses the JSON body and passes the result to the state's callback; on
 * failure it passes null or false.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System;
using JsonFx;
using System.Security.Cryptography;
using JsonFx.Json;
using System.Net.Sockets;
using UnityEngine;

namespace Cyletix.Chat
{
	/// <summary>
	/// Carries everything needed to send a request again: poll reissues a request from these
	/// getters without building it anew.
	/// </summary>
	public class GenericRequestState
	{
		/// <summary>
		/// The generic request state constructor.  
		/// </summary>
		/// <param name="type">This is the type of request this state represents.</param>
		/// <param name="restPath">This is the sub path (within the application) that this state represents.</param>
		/// <param name="cb">This is the callback (from User/Server) that will be used when the response comes in.</param>
		/// <param name="retries">This is the number of attempts made so far.</param>
		public GenericRequestState(Session.RequestType type, string inmethod, string restPath, System.Action<object> cb, int retries, object referenceData, string data = null)
		{
			this.type = type;
			this.referenceData = referenceData;
			this.restPath = restPath;
			this.callback = cb;
			this.data = data;
			this.method = inmethod;
			this.numberOfAttempts = retries;
		}
		
		public Session.RequestType getRequestType() { return type; }	
		public object getReferenceData() { return referenceData; }
		public System.Action<object> getCallback() { return callback; }
		public string getRestPath() { return restPath; }
		public string getData() { return data; }
		public int getNumberOfAttempts() { return numberOfAttempts; }
		/// <summary>
		/// Adds one to the count that started at the retries value given to the constructor.
		/// </summary>
		public void anotherAttempt() { numberOfAttempts++; }
		public string getMethod() { return method; }

		private Session.RequestType type;
		private object referenceData;
		private string restPath;
		private System.Action<object> callback;
		private string data;
		private int numberOfAttempts;
		private string channelId;
		private string method;
	}
	
	/// <summary>
	/// Reply handed from the transport to handleResponse: the originating request state, the raw
	/// response body and whether the request succeeded.
	/// </summary>
	public class ChatServerData
	{
		public GenericRequestState state;
		public string data;
		public bool success;
	}
	
	public class Session
	{
		/// <summary>
		/// Session stores all the information regarding the CT Chat OnServer session for the duration of the CT Chat OnServer session
		/// </summary>
		/// <param name="serverUrl"> This is the base URL from which this Server session is running </param>
		/// <param name="appId">This is the Application ID regarding this Server session.</param>
		public Session(string serverUrl, string appId, ServerNXMREST server)
		{
			this.serverHostname = serverUrl;
			this.appId = appId;
			m_server = server;
			// Requests are allowed from the start; only assigning stop changes that.
			stopEverything = false;
		}

		public enum RequestType
		{ 
			createChannel,
			getLanguages,
			createUser,
			createUserIfNotExists,
			sendMessage,
			bumpMessage,
			deleteMessage,
			poll,
			getUserChannels,
			getMessages,
			getAllMessages,
			joinChannel,
			findChannel,
			leaveChannel,
			findUsers,
			inviteToChannel,
			getUserInfo,
			getInvites,
			addFulfillment,
			getFulfillments,
			getFulfillmentUpdates
		}
		
		/// <summary>
		/// Write-only; once it is set to true, NetRequest drops every later request until it is set
		/// back to false.
		/// </summary>
		public bool stop
		{
			set { stopEverything = value; }
		}
		
	
		public void setUser(long user_id, string password)
		{
			// Kept as text for the transport, e.g. 42 becomes "42".
			this.userId = user_id.ToString();
			this.password = password;
		}
		
		public string getBaseUrl() { return this.serverHostname; }
		public string getUserId() { return this.userId; }
		public string getPassword() { return this.password; }
			
		public void Update()
		{
		}
			
			// This is the interface of the session for internal netRequests
		internal void NetRequest(Session.RequestType type, string method, string restPath, System.Action<object> callback, object referenceData, string data = null, int retryNumber = 0)
		{
			// A dropped request never reaches the transport, so its callback is never invoked.
			if ( stopEverything )
			{
				UnityEngine.Debug.Log("application quit, stopping all net requests");
				return;
			}
			// retryNumber becomes the state's starting attempt count, which is 0 unless the caller
			// passes one.
			GenericRequestState state = new GenericRequestState(type, method, restPath, callback, retryNumber, referenceData, data);

			// The credentials are read at send time, so they must be set first, either by setUser
			// or by an earlier createUser reply.
			m_server.SendChatRequest(getBaseUrl(), state, getUserId(), getPassword(), handleResponse);
		}
		
			// This is the timeout handler for every type of NetRequest
		private void handleTimeout(object state, bool timedOut)
		{

		}
		
			// This is the response handler for every type of NetRequest
		private void handleResponse(ChatServerData serverData)
		{
			// Request types without a branch below, such as getFulfillmentUpdates, fall through
			// and never have their callback invoked.
			GenericRequestState state = serverData.state;
			try
			{
				if (state.getRequestType() == RequestType.createChannel)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						// Expects a JSON object with channel_id and channel_name; a missing key
						// throws and is caught by the handler at the end.
						Dictionary<string, object> dic = (Dictionary<string, object> )JsonReader.Deserialize(result);
						string channelId = dic["channel_id"].ToString();
						string channelName = dic["channel_name"].ToString();
						CTChat.Channel channel = new CTChat.Channel(channelId, channelName);
						state.getCallback()(channel);
					}
					else
					{
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.getLanguages)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						object[] languages = (object[])JsonReader.Deserialize(result);
						List<string> list = new List<string>();
						foreach (object lang in languages)
						{
							list.Add(lang.ToString());
						}
						state.getCallback()(list);
					}
					else
					{
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.createUser)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						Dictionary<string, object> dic = (Dictionary<string, object> )JsonReader.Deserialize(result);
						// The returned id replaces the session's stored userId, so later requests
						// are sent under it.
						this.userId = dic["user_id"].ToString();
						state.getCallback()(this.userId);
					}
					else
					{
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.createUserIfNotExists)
				{
					if(serverData.success)
					{
						
						string result = serverData.data;
						
						// Expects a JSON array of message objects; each element is cast to a
						// dictionary by the foreach below.
						object[] dic = (object[])JsonReader.Deserialize(result);
						
						List<IMessage> messages = new List<IMessage>();
						
						foreach(Dictionary<string, object> singleMessage in dic)
						{
							messages.Add( CTChat.DictionaryToIMessage( singleMessage ));
						}
						
						state.getCallback()(messages);
					}
					else
					{
						Debug.Log("create user, join channel, get all messages failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.sendMessage)
				{
					if(serverData.success)
					{
						state.getCallback()(true);
						
					}
					else
					{
						state.getCallback()(false);
					}
				} else if(state.getRequestType() == RequestType.bumpMessage)
				{
					if(serverData.success)
					{
						state.getCallback()(true);
						
					}
					else
					{
						state.getCallback()(false);
					}
				} else if(state.getRequestType() == RequestType.deleteMessage)
				{
					if(serverData.success)
					{
						state.getCallback()(true);
						
					}
					else
					{
						state.getCallback()(false);
					}
				} else if(state.getRequestType() == RequestType.poll)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						Dictionary<string, object> dic = (Dictionary<string, object> )JsonReader.Deserialize(result);
						Dictionary<string, int> newDic = new Dictionary<string, int>();
						foreach(string key in dic.Keys)
						{
							// Each value is converted through its text, e.g. {"room1":"3"} becomes
							// room1 → 3; a non-numeric value makes int.Parse throw, which the
							// catch logs.
							newDic.Add(key, int.Parse(dic[key].ToString()));
						}
						if(dic.Count == 0)
						{
							// An empty reply is not reported; the same request is sent again, and
							// its attempt count starts over at 0. The callback runs only once a
							// non-empty result arrives or a request fails.
							NetRequest(state.getRequestType(), state.getMethod(), state.getRestPath(), state.getCallback(), state.getReferenceData(), state.getData());
						}
						else
						{
							state.getCallback()(newDic);
						}
					}
					else
					{
						Debug.Log("poll failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.getUserChannels)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						object[] dicList = (object[])JsonReader.Deserialize(result);
						List<CTChat.Channel> list = new List<CTChat.Channel>();
						foreach(object dic in dicList)
						{
							Dictionary<string, object> userInfo = (Dictionary<string, object>)dic;
							list.Add(new CTChat.Channel( userInfo ) );
						}
						state.getCallback()(list);
					}
					else
					{
						Debug.Log("get channels failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.getMessages)
				{
					if(serverData.success)
					{
						DBG.Log("Get Messages returned: " + serverData.data, DBG.LogSeverity.INFO, DBG.Category.Server);
						string result = serverData.data;
						Dictionary<string, object> dic = (Dictionary<string, object> )JsonReader.Deserialize(result);
						
						// The reply must contain the keys messages, myFulfillments,
						// fulfillmentUpdates and fulfillmentDeletions, or the lookup throws. A
						// null or empty messages value gives an empty list.
						object[] singleMessageDic = (object[])(dic["messages"]);
						
						List<IMessage> messages = new List<IMessage>();
						
						if(singleMessageDic != null && singleMessageDic.Length > 0)
						{
							Dictionary<string, object>[] singleMessageArray = (Dictionary<string, object>[]) singleMessageDic;
							
							foreach(Dictionary<string, object> singleMessage in singleMessageArray)
							{
								messages.Add( CTChat.DictionaryToIMessage( singleMessage ));
							}
						}
						
						object[] myFulfillmentsArray = (object[])(dic["myFulfillments"]);
						object[] fulfillmentUpdates = (object[])(dic["fulfillmentUpdates"]);
						object[] fulfillmentDeletions = (object[])(dic["fulfillmentDeletions"]);
						
						AllNewMessages s = new AllNewMessages(messages, myFulfillmentsArray, fulfillmentUpdates, fulfillmentDeletions);
						
						state.getCallback()(s);
					}
					else
					{
						Debug.Log("get messages failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.getAllMessages)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						object[] dicList = (object[])JsonReader.Deserialize(result);
						List<IMessage> list = new List<IMessage>();
						foreach(object dic in dicList)
						{
							Dictionary<string, object> userInfo = (Dictionary<string, object>)dic;
							
							list.Add( CTChat.DictionaryToIMessage( userInfo ));
						}
						state.getCallback()(list);
					}
					else
					{
						Debug.Log("get all messages failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.joinChannel)
				{
					if(serverData.success)
					{
						// The reply body is not read; the channel passed in as reference data is
						// handed back to mark success.
						CTChat.Channel channel = (CTChat.Channel)state.getReferenceData();
						state.getCallback()(channel);
					}
					else
					{
						Debug.Log("join channel failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.findChannel)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						object[] dicList = (object[])JsonReader.Deserialize(result);
						List<CTChat.Channel> list = new List<CTChat.Channel>();
						foreach(object dic in dicList)
						{
							Dictionary<string, object> userInfo = (Dictionary<string, object>)dic;
							// Each element is taken as a one-pair object whose last enumerated key
							// becomes the first Channel argument and whose value becomes the
							// second, e.g. {"abc":"Lobby"} gives Channel("abc", "Lobby"). An empty
							// object leaves key null, so the lookup throws.
							string key = null;
							foreach(string s in userInfo.Keys)
							{
								key = s;
							}
							string userId = userInfo[key].ToString();
							list.Add(new CTChat.Channel( key, userId ) );
						}
						state.getCallback()(list);
					}
					else
					{
						Debug.Log("finding channels failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.leaveChannel)
				{
					if(serverData.success)
					{
						CTChat.Channel channel = (CTChat.Channel)state.getReferenceData();
						state.getCallback()(channel);
					}
					else
					{
						Debug.Log("leaving channel failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.findUsers)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						object[] dicList = (object[])JsonReader.Deserialize(result);
						List<CTChat.User> list = new List<CTChat.User>();
						foreach(object dic in dicList)
						{
							Dictionary<string, object> userInfo = (Dictionary<string, object>)dic;
							// Same one-pair reading as findChannel: the key becomes the first User
							// argument and its value the username.
							string key = null;
							foreach(string s in userInfo.Keys)
							{
								key = s;
							}
							string username = userInfo[key].ToString();
							list.Add(new CTChat.User( key, username ) );
						}
						state.getCallback()(list);
					}
					else
					{
						Debug.Log("finding users failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.inviteToChannel)
				{
					if(serverData.success)
					{
						state.getCallback()(true);
					}
					else
					{
						state.getCallback()(false);
					}
				} else if(state.getRequestType() == RequestType.getUserInfo)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						Dictionary<string, object> dic = (Dictionary<string, object>) JsonReader.Deserialize(result);
						CTChat.User user = new CTChat.User( dic );
						state.getCallback()(user);
					}
					else
					{
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.getInvites)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						Debug.Log("invite list server response string " + result);
						object[] dicList = (object[])JsonReader.Deserialize(result);
						List<CTChat.Invite> list = new List<CTChat.Invite>();
						foreach(object dic in dicList)
						{
							CTChat.Invite invite = new CTChat.Invite((Dictionary<string, object>)dic);
							list.Add(invite);
						}
						state.getCallback()(list);
					}
					else
					{
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.addFulfillment)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						Dictionary<string, object> response = (Dictionary<string, object> )JsonReader.Deserialize(result);
						// The parsed object is passed on as is, without conversion to a typed
						// result.
						state.getCallback()(response);
					}
					else
					{
						Debug.Log("get fulfillments failed");
						state.getCallback()(null);
					}
				} else if(state.getRequestType() == RequestType.getFulfillments)
				{
					if(serverData.success)
					{
						string result = serverData.data;
						// The raw deserialized array is passed on, and the caller interprets its
						// elements.
						object[] response = (object[])JsonReader.Deserialize(result);
						state.getCallback()(response);
					}
					else
					{
						Debug.Log("get fulfillments failed");
						state.getCallback()(null);
					}
				}
				
			}
			catch(Exception e)
			{
				// Any exception raised while parsing or inside a callback ends up here, so it is
				// only logged and the caller receives no result.
				Debug.LogError(e.Source + "\t" + e.StackTrace + "\t" + e.Message);
			}
		}
		
		
		/// <summary>
		/// Base URL handed to the transport with every request through getBaseUrl.
		/// </summary>
		public string serverHostname;
		public string appId;
		
		/// <summary>
		/// Set by setUser, then overwritten by a successful createUser reply.
		/// </summary>
		private string userId;
		private string username;
		private string password;
		
		private string realm;
		private string nonce;
		private string qop;
		private string cnonce;
		private DateTime cnonceDate;
		private int nc;
		
		private bool stopEverything;
		
		/// <summary>
		/// Transport that performs each request and calls handleResponse with the reply.
		/// </summary>
		ServerNXMREST m_server;
		
	}

}
