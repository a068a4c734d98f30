/*
 * Provides a static chat facade over a single Manager instance, plus data types read from server
 * dictionaries. Init creates and initialises Manager.Instance, and Update pumps it. SetUser,
 * AddFulfillment, GetMessages, SendMessage, BumpMessage and DeleteMessage forward to
 * Manager.Instance without a null check, so Init must run first. The nested types read fixed keys
 * from Dictionary<string, object> values and parse each value's ToString text.
 * DictionaryToIMessage turns a server dictionary into a typed message, and IMessageToStringData
 * writes an IMessage back as a form-encoded string. OnApplicationQuit stops the manager and clears
 * it, after which IsInit returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cyletix.Chat.Private;
using Cyletix.MXQ;
using UnityEngine;

namespace Cyletix.Chat {
	/// <summary>
	/// Holds the chat data types and the static entry points; all its own members are static or
	/// nested.
	/// </summary>
	public class CTChat {

		/// <summary>
		/// Types of messages.
		/// </summary>
		public enum MessageType {
			/// <summary>
			/// Values parsed from "messageType" go through Enum.Parse, which accepts either the
			/// name, such as "TROOP_REQUEST", or the number text, such as "1".
			/// </summary>
			STANDARD = 0,
			TROOP_REQUEST = 1,
			SPEEDUP_REQUEST = 2
		}
		/// <summary>
		/// Class representing a message (normal messages sent in room/troop requests/speeup requests).
		/// </summary>
		public class Message {
			private String _message;
			private MessageType _messageType;
			private double _time;
			private long _userId;
			private String _username;
			private String _language;
			private String _channelId;
			/// <summary>
			/// Allocated only for non-STANDARD messages read from a dictionary; it stays null for
			/// STANDARD messages and for the public constructor.
			/// </summary>
			private List<Fulfillment> _fulfillments;
			public Message(String message, MessageType messageType, double time, long userId, string username, String language, string channelId) {
				_message = message;
				_messageType = messageType;
				_time = time;
				_userId = userId;
				_username = username;
				_language = language;
				_channelId = channelId;
			}
			/// <summary>
			/// Each key is read with the indexer, so a missing key throws KeyNotFoundException;
			/// numbers are parsed from ToString, so they may arrive as strings or as boxed numbers.
			/// </summary>
			internal Message(Dictionary<string, object> values) {
				_message = values["message"].ToString();
				_messageType = (MessageType)Enum.Parse(typeof(MessageType), values["messageType"].ToString());
				_time = Double.Parse(values["time"].ToString());
				_userId = Int64.Parse(values["user"].ToString());
				_username = values["username"].ToString();
				_language = values["language"].ToString();
				_channelId = values["channelId"].ToString();
				// Request messages always get a list, even when "fulfillments" is absent, so
				// callers see an empty list instead of null.
				if (_messageType != MessageType.STANDARD) {
					_fulfillments = new List<Fulfillment>();
					if (values.ContainsKey("fulfillments")) {
						// The value must be an array of dictionaries; any other type makes this
						// cast throw.
						Dictionary<string, object>[] fArray = (Dictionary<string, object>[])values["fulfillments"];
						foreach (var tempFul in fArray) {
							// Entries are parsed as the subclass matching the message type, so
							// every fulfillment in one list has the same type.
							if (_messageType == MessageType.SPEEDUP_REQUEST) {
								SpeedupFulfillment intFulfillment = new SpeedupFulfillment(tempFul);
								_fulfillments.Add(intFulfillment);
							} else if (_messageType == MessageType.TROOP_REQUEST) {
								TroopFulfillment troopFulfillment = new TroopFulfillment(tempFul);
								_fulfillments.Add(troopFulfillment);
							}
						}
					}
				}
			}
			public String message {
				get { return _message; }
			}
			public MessageType messageType {
				get { return _messageType; }
			}
			public double time {
				get { return _time; }
			}
			public long userId {
				get { return _userId; }
			}
			public String username {
				get { return _username; }
			}
			public String language {
				get { return _language; }
			}
			public String channelId {
				get { return _channelId; }
			}
			public List<Fulfillment> fulfillments {
				get { return _fulfillments; }
			}
			public override String ToString() {
				// The time is written with the invariant culture, so its format does not depend on
				// the device.
				return "message=" + FormEncode(_message) + "&messageType=" + _messageType + "&time=" + _time.ToString(CultureInfo.InvariantCulture) + "&userId=" + _userId + "&username=" + FormEncode(_username) + "&language=" + FormEncode(_language) + "&channelId=" + FormEncode(_channelId);
			}
		}
		/// <summary>
		/// Abstract class representing a fulfillment for troop or speedup request.
		/// </summary>
		public abstract class Fulfillment {
			private long _userId;
			private string _username;
			private double _time;
			private Boolean _processed;
			protected Fulfillment(Dictionary<string, object> values) {
				// Fulfillments read their sender from "userId", whereas messages read theirs from
				// "user".
				_userId = Int64.Parse(values["userId"].ToString());
				_username = values["username"].ToString();
				_time = Double.Parse(values["time"].ToString());
				// Boolean.Parse ignores case and accepts "True" or "false", but throws on anything
				// else, such as "1".
				_processed = Boolean.Parse(values["processed"].ToString());
			}

			public long userId {
				get { return _userId; }
			}
			public String username {
				get { return _username; }
			}
			public double time {
				get { return _time; }
			}
			public Boolean processed {
				get { return _processed; }
			}
		}
		/// <summary>
		/// Class representing fulfillment for troop request.
		/// </summary>
		public class TroopFulfillment : Fulfillment {
			private string _nation;
			private int _level;
			private string _type;
			private int _number;

			internal TroopFulfillment(Dictionary<string, object> values)
				: base(values) {
				// Adds nation, level, type and count to the shared sender fields; level and number
				// must be integer text.
				_nation = values["nation"].ToString();
				_level = Int32.Parse(values["level"].ToString());
				_type = values["type"].ToString();
				_number = Int32.Parse(values["number"].ToString());
			}
			public string nation {
				get { return _nation; }
			}
			public int level {
				get { return _level; }
			}
			public string type {
				get { return _type; }
			}
			public int number {
				get { return _number; }
			}
		}
		/// <summary>
		/// Class representing fulfillment for speedup request.
		/// </summary>
		public class SpeedupFulfillment : Fulfillment {
			private long _entityId;

			internal SpeedupFulfillment(Dictionary<string, object> values)
				: base(values) {
				// Adds only the entity id, which must fit a long.
				_entityId = Int64.Parse(values["entityId"].ToString());
			}
			public long entityId {
				get { return _entityId; }
			}
		}
		/// <summary>
		/// Class representing a single channel.
		/// </summary>
		public class Channel {
			private string _id;
			private string _name;
			internal Channel(string id, string name) {
				_id = id;
				_name = name;
			}
			internal Channel(Dictionary<string, object> values) {
				// The dictionary form uses the "channelId" and "channelName" keys.
				_id = values["channelId"].ToString();
				_name = values["channelName"].ToString();
			}
			public string id {
				get { return _id; }
			}
			public string name {
				get { return _name; }
			}
			public override String ToString() {
				// Writes the same key names that the dictionary constructor reads, wrapped in a
				// brace-delimited string.
				return "{\"channelId\":\"" + _id + "\",\"channelName\":\"" + _name + "\"}";
			}
		}

		/// <summary>
		/// Class representing a single user.
		/// </summary>
		public class User {
			private string _id;
			private string _name;
			private string _language;
			/// <summary>
			/// This constructor leaves the language null.
			/// </summary>
			internal User(string id, string name) {
				_id = id;
				_name = name;
			}
			internal User(Dictionary<string, object> values) {
				_id = values["userId"].ToString();
				_name = values["username"].ToString();
				_language = values["language"].ToString();
			}
			public string id {
				get { return _id; }
			}
			public string name {
				get { return _name; }
			}
			public string language {
				get { return _language; }
			}
			public override String ToString() {
				return "{\"userId\":\"" + _id + "\",\"userName\":\"" + _name + "\",\"language\":\"" + _language + "\"}";
			}
		}
		/// <summary>
		/// Class representing an invite to a channel.
		/// </summary>
		public class Invite {
			private string _senderId;
			private string _senderName;
			private string _channelId;
			private string _channelName;
			/// <summary>
			/// The values are exposed only through ToString, because the class has no accessors.
			/// </summary>
			internal Invite(Dictionary<string, object> values) {
				_senderId = values["senderId"].ToString();
				_senderName = values["senderName"].ToString();
				_channelId = values["channelId"].ToString();
				_channelName = values["channelName"].ToString();
			}
			public override String ToString() {
				return "{\"senderId\":\"" + _senderId + "\",\"senderName\":\"" + _senderName + "\",\"channelId\":\"" + _channelId + "\",\"channelName\":\"" + _channelName + "\"}";
			}
		}

		public static void Init(String app_id, String url, ServerNXMREST server) {
			// The new Manager is assigned before its Init call, so Manager.Instance is already set
			// while Init runs.
			Manager.Instance = new Manager();
			Manager.Instance.Init(app_id, url, server);
		}
		public static bool IsInit() {
			return Manager.Instance != null;
		}
		public static void Update() {
			// Does nothing before Init or after OnApplicationQuit.
			if (Manager.Instance != null) {
				Manager.Instance.Update();
			}
		}
		/// <summary>
		/// Set the user information.
		/// </summary>
		/// <param name="userId">the user's ID, which is required</param>
		/// <param name="username">the user's name</param>
		/// <param name="password">the user's verification key</param>
		/// <param name="channelId">the channel to connect to, which is required</param>
        /// <param name="language">the language to use</param>
		/// <param name="callback">a callback to handle the result</param>
		public static void SetUser(long userId, string username, string password, string channelId, string language, Action<List<IMessage>> callback) {
			Manager.Instance.SetUser(userId, username, password, channelId, language, callback);
		}
		/// <summary>
		/// Add fulfillment for troop or speedup request.
		/// </summary>
		/// <param name="requesterTime">Time of the request.</param>
		/// <param name="requesterId">ID of the requester.</param>
		/// <param name="channelId">The channel to which the request were sent.</param>
		/// <param name="messageType">SPEEDUP_REQUEST or TROOP_REQUEST</param>
		/// <param name="amount">How much.. for speedup it's seconds, for troop it's number of troops.</param>
		/// <param name="fulfillment">Custom RAW string with fulfillment data.</param>
		public static void AddFulfillment(string requesterId, string requesterTime, string channelId, string messageType, string amount, string fulfillment, Action<Dictionary<string, object>> callback) {
			Manager.Instance.AddFulfillment(requesterId, requesterTime, channelId, messageType, amount, fulfillment, callback);
		}
		/// <summary>
		/// Retrieve messages for this channel.
		/// </summary>
		/// <param name="channelId">The channel we wish to see messages for.</param>
		public static void GetMessages(string channelId, Action<AllNewMessages> callback) {
			Manager.Instance.getMessages(channelId, callback);
		}
		/// <summary>
		/// Send a message to the connected room.
		/// </summary>
		/// <param name="message">The message object we want to send</param>
		public static void SendMessage(IMessage message, Action<bool> callback) {
			Manager.Instance.SendMessage(message, callback);
		}
		/// <summary>
		/// bump a message to the newest time without changing the message itself.
		/// </summary>
		/// <param name="channelId">The channel we want to send this to.</param>
		/// <param name="messageType">The type of message.  Can be one of the message types specified above.</param>
		/// <param name="oldTime">The time from the message.</param>
		/// <param name="newTime">The time to change the message to.</param>
		public static void BumpMessage(string channelId, string messageType, string oldTime, string newTime, Action<bool> callback) {
			Manager.Instance.BumpMessage(channelId, messageType, oldTime, newTime, callback);
		}
		/// <summary>
		/// delete a message.
		/// </summary>
		/// <param name="channelId">The channel we want to send this to.</param>
		/// <param name="messageType">The type of message.  Can be one of the message types specified above.</param>
		/// <param name="time">The time from the message.</param>
		public static void DeleteMessage(string channelId, string messageType, string time, Action<bool> callback) {
			Manager.Instance.DeleteMessage(channelId, messageType, time, callback);
		}
        
        public static IMessage DictionaryToIMessage(Dictionary<string, object> values)
        {
                    CoreMessage temp = new CoreMessage();
                    // "user" is parsed as a long and then cast to int, so only ids in int range
                    // keep their value.
                    temp.messangerId = (int)(Int64.Parse(values["user"].ToString()));
                    temp.time = Double.Parse(values["time"].ToString());
                    // The channel id must be integer text here, whereas Message keeps it as a
                    // string.
                    temp.roomId = System.Int32.Parse(values["channelId"].ToString());
                    temp.type = (CoreMessage.Type)System.Enum.Parse(typeof(CoreMessage.Type), values["messageType"].ToString());
                    // The id joins the user id and the time as text in the current culture; for
                    // example, user 42 at time 1.5 gives "421.5".
                    temp.id = temp.messangerId.ToString() + temp.time.ToString();
                    temp.language = values["language"].ToString();

                    // Join and left messages ignore the "message" field and show localized text;
                    // the kicked, accepted, promote and demote messages insert the field into a
                    // localized format string.
                    switch (temp.type)
                    {
                        case (CoreMessage.Type.STANDARD):
                            return new StandardMessage() { message = temp, messageString = values["message"].ToString(), messangerName = values["username"].ToString(), userID = Convert.ToInt32(values["user"]) };
                        case (CoreMessage.Type.JOIN_MESSAGE):
                            return new StandardMessage() { message = temp, messageString = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_joined"), messangerName = values["username"].ToString(), userID = Convert.ToInt32(values["user"]) };
                        case (CoreMessage.Type.LEFT_MESSAGE):
                            return new StandardMessage() { message = temp, messageString = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_left"), messangerName = values["username"].ToString(), userID = Convert.ToInt32(values["user"]) };
                        case (CoreMessage.Type.KICKED_MESSAGE):
                            return new StandardMessage() { message = temp, messageString = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_kicked"), values["message"].ToString()), messangerName = values["username"].ToString(), userID = Convert.ToInt32(values["user"]) };
                        case (CoreMessage.Type.JOIN_ACCEPTED):
                            return new StandardMessage() { message = temp, messageString = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_accept_request"), values["message"].ToString()), messangerName = values["username"].ToString(), userID = Convert.ToInt32(values["user"]) };
                        case (CoreMessage.Type.PROMOTE_MESSAGE):
                            return new StandardMessage() { message = temp, messageString = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_promote"), values["message"].ToString()), messangerName = values["username"].ToString(), userID = Convert.ToInt32(values["user"]) };
                        case (CoreMessage.Type.DEMOTE_MESSAGE):
                            return new StandardMessage() { message = temp, messageString = String.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_demote"), values["message"].ToString()), messangerName = values["username"].ToString(), userID = Convert.ToInt32(values["user"]) };
                        case (CoreMessage.Type.JOIN_REQUEST):
                            return new JoinRequestMessage() { message = temp, messageString = values["message"].ToString(), messangerName = values["username"].ToString(), userID = Convert.ToInt32(values["user"]) };
                        case (CoreMessage.Type.TROOP_REQUEST):
                            // Troop requests also need "capacity", and speed-up requests need both
                            // "entity" and "capacity"; a missing key throws.
                            return new TroopRequestMessage() { message = temp, messageString = values["message"].ToString(), messangerName = values["username"].ToString(), capacity = Int32.Parse(values["capacity"].ToString()),userID = Convert.ToInt32(values["user"]) };
                        case (CoreMessage.Type.SPEED_UP_REQUEST):
                            return new SpeedUpRequestMessage() { message = temp, messageString = values["message"].ToString(), messangerName = values["username"].ToString(), uniqueEntityId = Int32.Parse(values["entity"].ToString()), capacity = Int32.Parse(values["capacity"].ToString()) , userID = Convert.ToInt32(values["user"])};
                        default:
                            // Unknown types are logged as warnings and yield null, so callers must
                            // handle a null result.
                            DBG.Log("Converting message that does not have an acceptable type", DBG.LogSeverity.WARN, DBG.Category.Server);
                             return null;
                    }      
        }
        public static string IMessageToStringData(IMessage message)
        {
            var m = message.GetMessage();
            string theMessage = "";
            string theUsername = "";
            int theCapacity = 0;
            int theEntity = 0;

            // Each cast must match the type tag, or it throws; JOIN_REQUEST has no case, so it is
            // written with an empty message and username and zero capacity and entity.
            switch (m.type)
            {
                case (CoreMessage.Type.STANDARD):
                case (CoreMessage.Type.JOIN_MESSAGE):
                case (CoreMessage.Type.LEFT_MESSAGE):
                case (CoreMessage.Type.KICKED_MESSAGE):
                case (CoreMessage.Type.PROMOTE_MESSAGE):
                case (CoreMessage.Type.DEMOTE_MESSAGE):
                case (CoreMessage.Type.JOIN_ACCEPTED):
                    StandardMessage standMsg = (StandardMessage)message;
                    theMessage = standMsg.messageString;
                    theUsername = standMsg.messangerName;
                    break;
                case (CoreMessage.Type.TROOP_REQUEST):
                    TroopRequestMessage troopMsg = (TroopRequestMessage)message;
                    theMessage = troopMsg.messageString;
                    theUsername = troopMsg.messangerName;
                    theCapacity = troopMsg.capacity;
                    break;
                case (CoreMessage.Type.SPEED_UP_REQUEST):
                    SpeedUpRequestMessage speedMsg = (SpeedUpRequestMessage)message;
                    theMessage = speedMsg.messageString;
                    theUsername = speedMsg.messangerName;
                    theCapacity = speedMsg.capacity;
                    theEntity = speedMsg.uniqueEntityId;
                    break;
            }

            // For example, message "a b" of type STANDARD at time 12.5 from user 7 named u1, in
            // language en, in room 3, becomes
            // message=a%20b&messageType=STANDARD&time=12.5&userId=7&username=u1&language=en&channelId=3&capacity=0&entity=0.
            return "message=" + FormEncode(theMessage) + "&messageType=" + m.type + "&time=" + m.time.ToString(CultureInfo.InvariantCulture) + "&userId=" + m.messangerId + "&username=" + FormEncode(theUsername) + "&language=" + FormEncode(m.language) + "&channelId=" + m.roomId + "&capacity=" + theCapacity + "&entity=" + theEntity;
        }
        internal static string FormEncode(string value)
        {
            // Null becomes an empty string; otherwise Uri.EscapeDataString percent-encodes every
            // character outside the unreserved set, such as "&" and "=".
            return value == null ? "" : Uri.EscapeDataString(value);
        }
        public static void OnApplicationQuit()
        {
            // After this, IsInit returns false and Update does nothing.
            if (Manager.Instance != null)
            {
                Manager.Instance.StopEverything();
                Manager.Instance = null;
            }
        }
	}
}
