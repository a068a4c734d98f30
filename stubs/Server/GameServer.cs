// Stand-in for the game's server: the calls the client's ServerNXMREST makes at login and for saves (ping, login,
// sync, change and get batches, league rankings) on 127.0.0.1, answered from the players' data in a PlayerStore.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace LocalServer
{
	public partial class GameServer : IDisposable
	{
		// The api version the login hands out; the client then calls "callalio/v2/...".
		const int ApiVersion = 2;
		// The client's CheckReturnSecurityHash takes the server time as "a" XOR this key.
		const long ReturnKeySalt = 2468097531L;

		HttpListener m_listener;
		Thread m_thread;
		PlayerStore m_store;

		public int Port { get; private set; }
		public string DataFolder { get; private set; }

		// Port 0 takes a free port; Port tells which once started.
		public GameServer(int port, string dataFolder)
		{
			Port = port;
			DataFolder = Path.GetFullPath(dataFolder);
		}

		public void Start()
		{
			m_store = new PlayerStore(DataFolder);
			if (Port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				Port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			m_listener = new HttpListener();
			m_listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
			m_listener.Start();
			m_thread = new Thread(Serve) { IsBackground = true, Name = "GameServer" };
			m_thread.Start();
		}

		public void Stop()
		{
			if (m_listener == null)
			{
				return;
			}
			m_listener.Stop();
			m_listener.Close();
			m_thread.Join();
			m_listener = null;
		}

		public void Dispose()
		{
			Stop();
		}

		// One request at a time, so the store needs no locks.
		void Serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = m_listener.GetContext();
				}
				catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					return;
				}
				try
				{
					Handle(ctx);
				}
				catch (Exception e)
				{
					// The listener may have answered already (411 for a POST without a length) or the client left.
					Console.WriteLine("{0} {1}: no reply sent ({2})", ctx.Request.HttpMethod, ctx.Request.RawUrl, e.Message);
				}
			}
		}

		void Handle(HttpListenerContext ctx)
		{
			string raw = ctx.Request.RawUrl;
			int q = raw.IndexOf('?');
			string path = q < 0 ? raw : raw.Substring(0, q);
			Dictionary<string, string> query = ParseQuery(q < 0 ? "" : raw.Substring(q + 1));
			string body;
			using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
			{
				body = reader.ReadToEnd();
			}
			Request req = new Request { Method = ctx.Request.HttpMethod, Path = path, Query = query, Body = body, Authorization = ctx.Request.Headers["Authorization"] };
			string reply;
			try
			{
				reply = Route(req);
			}
			catch (Exception e)
			{
				req.Did = "failed: " + e.GetType().Name + ": " + e.Message;
				reply = "{\"status_code\":501}";
			}
			Console.WriteLine("{0} {1} player {2}: {3}", req.Method, req.Path, req.Player ?? "-", req.Did);
			byte[] bytes = req.Bytes ?? Encoding.UTF8.GetBytes(reply);
			ctx.Response.StatusCode = req.Status;
			if (req.Challenge != null)
			{
				ctx.Response.AddHeader("WWW-Authenticate", req.Challenge);
			}
			ctx.Response.ContentType = req.Bytes != null ? "application/gzip" : "application/json; charset=utf-8";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.OutputStream.Close();
		}

		class Request
		{
			public string Method;
			public string Path;
			public Dictionary<string, string> Query;
			public string Body;
			public string Authorization;
			public string Player;
			public string Did;
			// Every reply is 200 but a sign-in challenge (401 with WWW-Authenticate).
			public int Status = 200;
			public string Challenge;
			// A file's bytes, sent as they are instead of the JSON reply.
			public byte[] Bytes;
		}

		// Paths are {base}callalio/[v2/]...; some calls double the slash ("v2//users/..."), so empty parts are dropped.
		string Route(Request req)
		{
			List<string> parts = new List<string>(req.Path.Split('/', StringSplitOptions.RemoveEmptyEntries));
			string userId;
			req.Player = req.Query.TryGetValue("user_id", out userId) && userId != "" ? userId : null;
			if (parts.Count > 0 && parts[0] == "callalio")
			{
				parts.RemoveAt(0);
				if (parts.Count > 0 && parts[0].Length > 1 && parts[0][0] == 'v' && int.TryParse(parts[0].Substring(1), out _))
				{
					parts.RemoveAt(0);
				}
				string switched;
				if (TryOperatorSwitch(req, parts, out switched)) return switched;
				if (parts.Count == 1 && parts[0] == "ping")
				{
					req.Did = "pong";
					return "{\"status_code\":200}";
				}
				if (parts.Count == 1 && parts[0] == "api" + ApiVersion)
				{
					return Login(req);
				}
				if (parts.Count == 1 && parts[0] == "leagueRankings")
				{
					return LeagueRankings(req);
				}
				string storeReply;
				if (TryStore(req, parts, out storeReply)) return storeReply;
				int id;
				if (parts.Count >= 3 && parts[0] == "users" && int.TryParse(parts[1], out id))
				{
					req.Player = parts[1];
					if (parts.Count == 3 && parts[2] == "sync")
					{
						JsonObject data = new JsonObject();
						string session;
						req.Query.TryGetValue("session_id", out session);
						SocialSync(req, id, data, session, true);
						AddBattleNews(req, id, false, data);
						req.Did = "synced: " + string.Join(", ", data.Select(p => p.Key));
						return new JsonObject { ["status_code"] = 200, ["data"] = data }.ToJsonString();
					}
					if (parts.Count == 4 && parts[2] == "batch")
					{
						return ChangeBatch(req, id);
					}
					if (parts.Count == 5 && parts[2] == "batch" && parts[3] == "get")
					{
						return GetBatch(req, id);
					}
				}
			}
			if (TryLoc(req, parts, out string locReply)) return locReply;
			if (TrySocial(req, parts, out string reply)) return reply;
			if (parts.Count > 0 && TryBattle(req, parts, out string battleReply))
			{
				return battleReply;
			}
			req.Did = "not answered (404)";
			return "{\"status_code\":404}";
		}

		// The battle stand-in's parts (GameServer.Battle.cs): the login's and sync's battle news, a fetched PSM's
		// rating, and the change batch's attack items.
		partial void AddBattleNews(Request req, int id, bool atLogin, JsonObject data);
		partial void AddBattleStatus(int id, int asker, ref string data);
		partial void TryBattleItem(string type, string blobData, ref bool handled);

		// POST api2?app_version=&hash=&userid=<id or empty>: a known id gets its blobs; no id or an unknown one a new id.
		string Login(Request req)
		{
			string asked;
			req.Query.TryGetValue("userid", out asked);
			int id;
			bool known = int.TryParse(asked, out id) && m_store.Exists(id);
			if (!known)
			{
				id = m_store.Create();
			}
			req.Player = id.ToString();
			Dictionary<string, string> blobs = m_store.Blobs(id);
			// The client builds a new player when Model is missing and new_user is set; it reads the other blobs only
			// when Model is there, so they go out with it.
			bool newUser = !blobs.ContainsKey("Model");
			string session = Guid.NewGuid().ToString("N");
			// The client reads the login reply as a sync reply too (Player.PlayerSyncCallback).
			JsonObject social = new JsonObject();
			SocialSync(req, id, social, session, false);
			AddBattleNews(req, id, true, social);
			string reply = Json(w =>
			{
				w.WriteStartObject();
				w.WriteNumber("status_code", 200);
				w.WriteStartObject("data");
				w.WriteNumber("userId", id);
				w.WriteString("session_id", session);
				w.WriteNumber("api_version", ApiVersion);
				w.WriteString("config_version", "1");
				w.WriteNumber("config_id", 1);
				w.WriteNumber("time", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
				w.WriteBoolean("new_user", newUser);
				string loc = LocFileFor(req);
				if (loc != null)
				{
					w.WriteString("loc_filename", loc);
				}
				if (!newUser)
				{
					w.WriteStartObject("blobs");
					foreach (KeyValuePair<string, string> blob in blobs)
					{
						w.WriteString(blob.Key, blob.Value);
					}
					w.WriteString("objects", ObjectsJson(id));
					w.WriteEndObject();
				}
				foreach (KeyValuePair<string, JsonNode> pair in social)
				{
					w.WritePropertyName(pair.Key);
					pair.Value.WriteTo(w);
				}
				w.WriteEndObject();
				w.WriteEndObject();
			});
			if (newUser)
			{
				req.Did = known ? "logged in, no Model yet: new user" : (string.IsNullOrEmpty(asked) ? "new player" : "unknown id " + asked + ", new player");
			}
			else
			{
				req.Did = "logged in with " + string.Join(", ", blobs.Keys) + " and " + m_store.Objects(id).Count + " object(s)";
			}
			return reply;
		}

		// POST users/{id}/batch/{ver}, body data=[{playerId, action, blobType, blobKey, blobData}].
		string ChangeBatch(Request req, int urlId)
		{
			List<string> did = new List<string>();
			using (JsonDocument doc = JsonDocument.Parse(FormData(req)))
			{
				foreach (JsonElement item in doc.RootElement.EnumerateArray())
				{
					int id = ItemPlayer(item, urlId);
					string action = item.GetProperty("action").GetString();
					string type = item.GetProperty("blobType").GetString();
					string key = KeyText(item);
					bool handled = false;
					TryBattleItem(type, item.TryGetProperty("blobData", out JsonElement blobData) ? blobData.GetString() : null, ref handled);
					switch (handled ? "" : action)
					{
					case "insert":
					case "update":
						m_store.Put(id, type, key, item.GetProperty("blobData").GetString());
						break;
					case "delete":
						m_store.Delete(id, type, key);
						break;
					case "deleteAll":
						m_store.DeleteAll(id, type);
						break;
					case "":
						break;
					default:
						action = "ignored " + action;
						break;
					}
					did.Add(action + " " + type + (id != urlId ? " of player " + id : ""));
				}
			}
			req.Did = "stored " + Summary(did) + (req.Query.ContainsKey("xo") ? " (compressed body)" : "");
			return "{\"status_code\":200}";
		}

		// POST users/{id}/batch/get/{ver}, body data=[{playerId, blobKey, blobType, callbackId}]: entry i answers item i,
		// with the ts/a proof the client checks over the entry's data string.
		string GetBatch(Request req, int urlId)
		{
			List<string> did = new List<string>();
			string reply;
			using (JsonDocument doc = JsonDocument.Parse(FormData(req)))
			{
				reply = Json(w =>
				{
					w.WriteStartObject();
					w.WriteNumber("status_code", 200);
					w.WriteStartObject("data");
					int index = 0;
					foreach (JsonElement item in doc.RootElement.EnumerateArray())
					{
						int id = ItemPlayer(item, urlId);
						string type = item.GetProperty("blobType").GetString();
						JsonElement callback;
						string entry = item.TryGetProperty("callbackId", out callback) ? callback.GetString() : index.ToString();
						string data = type == PlayerStore.ObjectType ? ObjectsJson(id) : m_store.Get(id, type);
						if (type == "PSM" && data != null)
						{
							AddBattleStatus(id, item.TryGetProperty("requester", out JsonElement asker) ? asker.GetInt32() : urlId, ref data);
						}
						w.WriteStartObject(entry);
						w.WriteNumber("status_code", data != null ? 200 : 404);
						if (data != null)
						{
							w.WriteString("data", data);
						}
						else
						{
							w.WriteNull("data");
						}
						long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
						w.WriteString("ts", ProofHash(now, data));
						w.WriteNumber("a", now ^ ReturnKeySalt);
						w.WriteEndObject();
						did.Add(type + (data == null ? " (none)" : "") + (id != urlId ? " of player " + id : ""));
						index++;
					}
					w.WriteEndObject();
					w.WriteEndObject();
				});
			}
			req.Did = "sent " + Summary(did);
			return reply;
		}

		// The uppercase hex of each MD5 byte, unpadded, over "<time ms>:<data>", as CheckReturnSecurityHash builds it.
		static string ProofHash(long now, string data)
		{
			byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(now.ToString(CultureInfo.InvariantCulture) + ":" + data));
			StringBuilder sb = new StringBuilder();
			foreach (byte b in hash)
			{
				sb.Append(b.ToString("X"));
			}
			return sb.ToString();
		}

		// The objects as the JSON of {uniqueId: entity}.
		string ObjectsJson(int id)
		{
			return Json(w =>
			{
				w.WriteStartObject();
				foreach (KeyValuePair<string, string> obj in m_store.Objects(id))
				{
					w.WritePropertyName(obj.Key);
					w.WriteRawValue(obj.Value);
				}
				w.WriteEndObject();
			});
		}

		static int ItemPlayer(JsonElement item, int urlId)
		{
			JsonElement player;
			return item.TryGetProperty("playerId", out player) && player.ValueKind == JsonValueKind.Number ? player.GetInt32() : urlId;
		}

		static string KeyText(JsonElement item)
		{
			JsonElement key;
			if (!item.TryGetProperty("blobKey", out key))
			{
				return "0";
			}
			return key.ValueKind == JsonValueKind.String ? key.GetString() : key.GetRawText();
		}

		// The body is "data=" and the JSON as is (not URL-escaped). With "xo" in the query it is "data=" and the
		// URL-escaped base64 of the gzipped plain body (ServerTransportHelper.PrepareDataToSend).
		static string FormData(Request req)
		{
			const string Field = "data=";
			string body = req.Body;
			if (req.Query.ContainsKey("xo"))
			{
				byte[] zipped = Convert.FromBase64String(WebUtility.UrlDecode(body.Substring(Field.Length)));
				using (GZipStream gz = new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress))
				using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
				{
					body = reader.ReadToEnd();
				}
			}
			return body.Substring(Field.Length);
		}

		// Keys without "=" (disable_auth, xo) count with an empty value.
		static Dictionary<string, string> ParseQuery(string query)
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				string key = eq < 0 ? pair : pair.Substring(0, eq);
				result[Uri.UnescapeDataString(key)] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
			}
			return result;
		}

		// "insert object, insert object, insert Model" reads "insert object x2, insert Model".
		static string Summary(List<string> items)
		{
			if (items.Count == 0)
			{
				return "nothing";
			}
			List<string> parts = new List<string>();
			int count = 1;
			for (int i = 1; i <= items.Count; i++)
			{
				if (i < items.Count && items[i] == items[i - 1])
				{
					count++;
					continue;
				}
				parts.Add(items[i - 1] + (count > 1 ? " x" + count : ""));
				count = 1;
			}
			return string.Join(", ", parts);
		}

		static string Json(Action<Utf8JsonWriter> write)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (Utf8JsonWriter w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
				{
					write(w);
				}
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}
	}
}
