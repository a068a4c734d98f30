// Stand-in for the game server's social calls: alliances (create, update, search, join, invite, accept, reject,
// promote, demote, kick, leave), the alliance chat with its digest sign-in, troop donations, mail, leaderboards and
// leagues, device links and social networks, raid maps; answered from a SocialStore and the players' data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LocalServer
{
	public partial class GameServer
	{
		// Status codes the client knows (ServerNXMREST).
		const int MemberOfOtherAlliance = 1002, MemberCapReached = 1003, MemberOfSameAlliance = 1005,
			MissingPermissions = 1007, TooManyRequests = 1008, AllianceClosed = 1009, MissingRequirements = 1010,
			NoSuchAlliance = 1011, NoSuchRequest = 1012;
		// The server's own alliance and league rules.
		const int AllianceMemberCap = 50;
		const int StartingRating = 200;
		const int SearchSize = 20;
		const int LeagueCount = 2, DivisionsPerLeague = 3, LeagueFloor = 100, DivisionStep = 200;
		const long SeasonSeconds = 7 * 24 * 3600;
		const int LinkCodeSeconds = 600;
		// Ranks by order: a higher index outranks a lower one.
		static readonly string[] Ranks = { "ALLY", "COUNCIL", "LEADER" };

		SocialStore m_social;

		SocialStore Social
		{
			get { return m_social ?? (m_social = new SocialStore(DataFolder)); }
		}

		// The calls after callalio/[v2/] that GameServer.Route leaves, and the chat under chat/chat/.
		bool TrySocial(Request req, List<string> parts, out string reply)
		{
			reply = null;
			if (parts.Count >= 2 && parts[0] == "chat" && parts[1] == "chat")
			{
				reply = Chat(req, parts.Skip(1).ToList());
				return true;
			}
			int me;
			int.TryParse(req.Player, out me);
			if (parts.Count >= 1 && parts[0] == "alliance")
			{
				reply = AllianceCall(req, parts, me);
				return reply != null;
			}
			int id;
			if (parts.Count >= 3 && parts[0] == "users" && int.TryParse(parts[1], out id))
			{
				string call = string.Join("/", parts.Skip(2));
				switch (call)
				{
				case "alliance": reply = PlayerAlliance(req, id); break;
				case "devicelink": reply = DeviceLinkCode(req, id); break;
				case "linktoken": reply = DeviceLinkUse(req, id); break;
				case "network/login": reply = NetworkLogin(req, id); break;
				case "network/friends": reply = Friends(req, id); break;
				}
				return reply != null;
			}
			if (parts.Count == 2 && parts[0] == "leaderboard")
			{
				reply = Leaderboard(req, int.Parse(parts[1]), false);
				return true;
			}
			if (parts.Count == 2 && parts[0] == "leagueleaderboard")
			{
				reply = Leaderboard(req, int.Parse(parts[1]), true);
				return true;
			}
			if (parts.Count >= 1 && parts[0] == "raid")
			{
				reply = MasterRaid(req, parts);
				return true;
			}
			return false;
		}

		// ---- players as the social calls see them, read from their blobs ----

		JsonObject Blob(int player, string type)
		{
			string json = m_store.Get(player, type);
			return json == null ? null : JsonNode.Parse(json) as JsonObject;
		}

		static int Int(JsonNode node, int fallback = 0)
		{
			if (node is JsonValue value)
			{
				if (value.TryGetValue(out int i)) return i;
				if (value.TryGetValue(out double d)) return (int)d;
				if (value.TryGetValue(out string s) && int.TryParse(s, out i)) return i;
			}
			return fallback;
		}

		static string Str(JsonNode node, string fallback = "")
		{
			return node is JsonValue value && value.TryGetValue(out string s) ? s : (node == null ? fallback : node.ToString());
		}

		string PlayerName(int player)
		{
			JsonObject model = Blob(player, "Model");
			if (model != null && model["name"] != null) return Str(model["name"]);
			JsonObject board = Blob(player, "Leaderbd");
			return board != null && board["name"] != null ? Str(board["name"]) : "Player";
		}

		int PlayerXp(int player)
		{
			JsonObject model = Blob(player, "Model");
			return model == null ? 0 : Int(model["stats"]?["XP"]);
		}

		int PlayerLevel(int player)
		{
			JsonObject model = Blob(player, "Model");
			return model == null ? 1 : Int(model["m_pid"]?["level"], 1);
		}

		int PlayerAge(int player)
		{
			JsonObject model = Blob(player, "Model");
			return model == null ? 1 : Int(model["attribs"]?["AGE"], 1);
		}

		// The rating the server keeps for a player (the client keeps none of its own across logins): the starting
		// rating until a battle result changes it.
		int PlayerRating(int player)
		{
			return Int(Social.LoadObject("ratings")[player.ToString()], StartingRating);
		}

		List<int> Players()
		{
			List<int> ids = new List<int>();
			for (int id = 1; m_store.Exists(id) || m_store.Exists(id + 1); id++)
			{
				if (m_store.Exists(id)) ids.Add(id);
			}
			return ids;
		}

		static double Now()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
		}

		static string TimeText(double time)
		{
			return time.ToString(CultureInfo.InvariantCulture);
		}

		JsonObject Data(Request req)
		{
			string body = FormData(req);
			return string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body) as JsonObject ?? new JsonObject();
		}

		static string Status(int code)
		{
			return "{\"status_code\":" + code + "}";
		}

		static string Reply(JsonObject data)
		{
			return new JsonObject { ["status_code"] = 200, ["data"] = data }.ToJsonString();
		}

		// ---- alliances ----

		JsonObject AllianceRecord(int id)
		{
			return Social.Load("alliances/" + id) as JsonObject;
		}

		void SaveAlliance(JsonObject alliance)
		{
			Social.Save("alliances/" + Int(alliance["id"]), alliance);
		}

		List<JsonObject> AllAlliances()
		{
			return Social.List("alliances").Select(n => (JsonObject)Social.Load(n)).ToList();
		}

		static JsonObject Member(JsonObject alliance, int player)
		{
			return alliance["members"].AsArray().OfType<JsonObject>().FirstOrDefault(m => Int(m["userId"]) == player);
		}

		static int RankOf(JsonObject member)
		{
			return member == null ? -1 : Array.IndexOf(Ranks, Str(member["rank"]));
		}

		int AllianceOf(int player)
		{
			foreach (JsonObject alliance in AllAlliances())
			{
				if (Member(alliance, player) != null) return Int(alliance["id"]);
			}
			return -1;
		}

		int AllianceRating(JsonObject alliance)
		{
			return alliance["members"].AsArray().Sum(m => PlayerRating(Int(m["userId"])));
		}

		// The alliance as the client reads it (Clan2.LoadData and ServerNXMREST.UpdateAlliance), with the members'
		// rows when asked.
		JsonObject AllianceView(JsonObject alliance, bool withMembers)
		{
			JsonObject view = new JsonObject();
			foreach (string key in new[] { "id", "ownerId", "name", "crest", "motto", "desc", "privacy", "ratingRequirement", "language", "clean" })
			{
				view[key] = alliance[key]?.DeepClone();
			}
			JsonArray members = alliance["members"].AsArray();
			view["rating"] = AllianceRating(alliance);
			view["memberCount"] = members.Count;
			if (withMembers)
			{
				JsonArray rows = new JsonArray();
				foreach (JsonObject m in members.OfType<JsonObject>().OrderByDescending(m => RankOf(m)).ThenByDescending(m => PlayerRating(Int(m["userId"]))))
				{
					int player = Int(m["userId"]);
					rows.Add(new JsonObject
					{
						["userId"] = player.ToString(),
						["name"] = PlayerName(player),
						["level"] = PlayerLevel(player),
						["xp"] = PlayerXp(player),
						["rating"] = PlayerRating(player),
						["assistGiven"] = Int(m["assistGiven"]),
						["assistReceived"] = Int(m["assistReceived"]),
						["rank"] = Str(m["rank"]),
					});
				}
				view["memberData"] = rows;
			}
			return view;
		}

		// POST alliance, alliance/search, alliance/{id}[/...].
		string AllianceCall(Request req, List<string> parts, int me)
		{
			if (parts.Count == 1 && req.Method == "POST")
			{
				return CreateAlliance(req, me);
			}
			if (parts.Count == 2 && parts[1] == "search")
			{
				return SearchAlliances(req);
			}
			int id;
			if (!int.TryParse(parts[1], out id))
			{
				return null;
			}
			string call = string.Join("/", parts.Skip(2));
			if (call.StartsWith("raid"))
			{
				return AllianceRaid(req, id, call);
			}
			JsonObject alliance = AllianceRecord(id);
			if (alliance == null)
			{
				req.Did = "no alliance " + id;
				return Status(NoSuchAlliance);
			}
			JsonObject data = call == "" ? null : Data(req);
			switch (call)
			{
			case "":
				req.Did = "alliance " + id + " with " + alliance["members"].AsArray().Count + " member(s)";
				return Reply(new JsonObject { ["alliance"] = AllianceView(alliance, true) });
			case "update": return UpdateAlliance(req, alliance, me, data);
			case "join": return JoinAlliance(req, alliance, me, Str(data["message"]));
			case "invite": return Invite(req, alliance, me, Int(data["target_id"]));
			case "invite/delete": return DeclineInvite(req, alliance, me, data["time"]);
			case "accept": return AnswerRequest(req, alliance, me, Int(data["userId"]), true);
			case "reject": return AnswerRequest(req, alliance, me, Int(data["userId"]), false);
			case "promote": return ChangeRank(req, alliance, me, Int(data["member_id"]), 1);
			case "demote": return ChangeRank(req, alliance, me, Int(data["member_id"]), -1);
			case "kick": return Kick(req, alliance, me, Int(data["member_id"]));
			case "leave": return Leave(req, alliance, Int(data["target_id"], me));
			case "troopRequest": return TroopDonation(req, alliance, me, data);
			}
			return null;
		}

		// The fields a leader sets (Clan2.GetSaveData).
		static void SetAllianceFields(JsonObject alliance, JsonObject data)
		{
			alliance["name"] = Str(data["clanName"], "Alliance");
			alliance["crest"] = Int(data["crest"]);
			alliance["motto"] = Str(data["motto"]);
			alliance["desc"] = Str(data["desc"]);
			alliance["privacy"] = Str(data["privacy"], "PUBLIC");
			alliance["ratingRequirement"] = Int(data["ratingRequirement"]);
			alliance["language"] = Str(data["language"]);
			alliance["clean"] = data["clean"] is JsonValue clean && clean.TryGetValue(out bool c) && c;
		}

		string CreateAlliance(Request req, int me)
		{
			if (AllianceOf(me) != -1)
			{
				req.Did = "already in alliance " + AllianceOf(me);
				return Status(MemberOfOtherAlliance);
			}
			int id = Social.Next("alliance");
			JsonObject alliance = new JsonObject
			{
				["id"] = id,
				["ownerId"] = me,
				["members"] = new JsonArray(new JsonObject { ["userId"] = me, ["rank"] = "LEADER", ["assistGiven"] = 0, ["assistReceived"] = 0 }),
				["requests"] = new JsonArray(),
			};
			SetAllianceFields(alliance, Data(req));
			SaveAlliance(alliance);
			Post(id, me, "JOIN_MESSAGE", "");
			req.Did = "created alliance " + id + " \"" + Str(alliance["name"]) + "\"";
			return Reply(new JsonObject { ["alliance"] = AllianceView(alliance, false) });
		}

		string UpdateAlliance(Request req, JsonObject alliance, int me, JsonObject data)
		{
			if (RankOf(Member(alliance, me)) != 2)
			{
				req.Did = "update refused: not the leader";
				return Status(MissingPermissions);
			}
			SetAllianceFields(alliance, data);
			SaveAlliance(alliance);
			req.Did = "updated alliance " + Int(alliance["id"]);
			return Reply(new JsonObject { ["alliance"] = AllianceView(alliance, false) });
		}

		// Filters by the given keys: name part, privacy, at most member_count members, a requirement the rating meets,
		// clean language; the best rated first.
		string SearchAlliances(Request req)
		{
			JsonObject query = Data(req);
			string like = Str(query["search_like"], null);
			string privacy = Str(query["privacy"], null);
			int maxMembers = Int(query["member_count"], int.MaxValue);
			int rating = Int(query["rating_requirement"], int.MaxValue);
			bool clean = query["clean"] is JsonValue c && c.TryGetValue(out bool b) && b;
			int size = Int(query["return_size"], SearchSize);
			List<JsonObject> found = AllAlliances().Where(a =>
				(string.IsNullOrEmpty(like) || Str(a["name"]).IndexOf(like, StringComparison.OrdinalIgnoreCase) >= 0)
				&& (privacy == null || Str(a["privacy"]) == privacy)
				&& a["members"].AsArray().Count < maxMembers
				&& Int(a["ratingRequirement"]) <= rating
				&& (!clean || (a["clean"] is JsonValue ac && ac.TryGetValue(out bool acb) && acb)))
				.OrderByDescending(a => AllianceRating(a)).Take(size).ToList();
			JsonArray list = new JsonArray();
			foreach (JsonObject a in found)
			{
				list.Add(AllianceView(a, false));
			}
			req.Did = "found " + found.Count + " alliance(s)" + (like != null ? " like \"" + like + "\"" : "");
			return Reply(new JsonObject { ["alliances"] = list });
		}

		// GET users/{id}/alliance: the player's alliance, or no "alliance" key.
		string PlayerAlliance(Request req, int player)
		{
			int id = AllianceOf(player);
			req.Did = id == -1 ? "in no alliance" : "in alliance " + id;
			JsonObject data = new JsonObject();
			if (id != -1) data["alliance"] = AllianceView(AllianceRecord(id), false);
			return Reply(data);
		}

		void AddMember(JsonObject alliance, int player)
		{
			alliance["members"].AsArray().Add(new JsonObject { ["userId"] = player, ["rank"] = "ALLY", ["assistGiven"] = 0, ["assistReceived"] = 0 });
		}

		// An invited player joins whatever the alliance's type; a private alliance takes a request; a closed one
		// takes nobody uninvited.
		string JoinAlliance(Request req, JsonObject alliance, int me, string message)
		{
			int id = Int(alliance["id"]);
			int current = AllianceOf(me);
			if (current != -1)
			{
				req.Did = "join refused: already in alliance " + current;
				return Status(current == id ? MemberOfSameAlliance : MemberOfOtherAlliance);
			}
			if (alliance["members"].AsArray().Count >= AllianceMemberCap)
			{
				req.Did = "join refused: alliance full";
				return Status(MemberCapReached);
			}
			JsonObject invite = Mails(me).FirstOrDefault(m => Str(m["type"]) == "ALLIANCE_INVITE" && Str(m["allianceId"]) == id.ToString());
			if (invite == null)
			{
				string privacy = Str(alliance["privacy"]);
				if (privacy == "CLOSED")
				{
					req.Did = "join refused: closed";
					return Status(AllianceClosed);
				}
				if (PlayerRating(me) < Int(alliance["ratingRequirement"]))
				{
					req.Did = "join refused: rating below " + Int(alliance["ratingRequirement"]);
					return Status(MissingRequirements);
				}
				if (privacy == "PRIVATE")
				{
					JsonArray requests = alliance["requests"].AsArray();
					if (requests.Any(r => Int(r) == me))
					{
						req.Did = "request refused: already asked";
						return Status(TooManyRequests);
					}
					requests.Add(me);
					SaveAlliance(alliance);
					Post(id, me, "JOIN_REQUEST", message);
					req.Did = "join request to alliance " + id;
					return Status(200);
				}
			}
			else
			{
				DeleteMail(me, Str(invite["id"]));
			}
			AddMember(alliance, me);
			SaveAlliance(alliance);
			Post(id, me, "JOIN_MESSAGE", "");
			req.Did = "joined alliance " + id + (invite != null ? " on invitation" : "");
			return Status(200);
		}

		string Invite(Request req, JsonObject alliance, int me, int target)
		{
			int id = Int(alliance["id"]);
			if (RankOf(Member(alliance, me)) < 1)
			{
				req.Did = "invite refused: rank";
				return Status(MissingPermissions);
			}
			if (AllianceOf(target) != -1 || !m_store.Exists(target))
			{
				req.Did = "invite refused: player " + target + " is in an alliance";
				return Status(MemberOfOtherAlliance);
			}
			if (alliance["members"].AsArray().Count >= AllianceMemberCap)
			{
				req.Did = "invite refused: alliance full";
				return Status(MemberCapReached);
			}
			if (Mails(target).Any(m => Str(m["type"]) == "ALLIANCE_INVITE" && Str(m["allianceId"]) == id.ToString()))
			{
				req.Did = "invite refused: already invited";
				return Status(TooManyRequests);
			}
			SendMail(target, "ALLIANCE_INVITE", me, alliance);
			req.Did = "invited player " + target + " to alliance " + id;
			return Status(200);
		}

		// The invited player declines: the invitation with that time goes.
		string DeclineInvite(Request req, JsonObject alliance, int me, JsonNode time)
		{
			double t = time is JsonValue v && v.TryGetValue(out double d) ? d : double.NaN;
			JsonObject invite = Mails(me).FirstOrDefault(m => Str(m["type"]) == "ALLIANCE_INVITE"
				&& Str(m["allianceId"]) == Int(alliance["id"]).ToString() && Math.Abs(double.Parse(Str(m["time"]), CultureInfo.InvariantCulture) - t) < 0.001);
			if (invite == null)
			{
				req.Did = "no such invitation";
				return Status(NoSuchRequest);
			}
			DeleteMail(me, Str(invite["id"]));
			req.Did = "declined the invitation of alliance " + Int(alliance["id"]);
			return Status(200);
		}

		// A council member or the leader takes or turns down a join request.
		string AnswerRequest(Request req, JsonObject alliance, int me, int player, bool accept)
		{
			int id = Int(alliance["id"]);
			if (RankOf(Member(alliance, me)) < 1)
			{
				req.Did = "answer refused: rank";
				return Status(MissingPermissions);
			}
			JsonArray requests = alliance["requests"].AsArray();
			JsonNode request = requests.FirstOrDefault(r => Int(r) == player);
			if (request == null)
			{
				req.Did = "no request from player " + player;
				return Status(NoSuchRequest);
			}
			if (accept && AllianceOf(player) != -1)
			{
				requests.Remove(request);
				SaveAlliance(alliance);
				DeleteChatMessages(id, player, "JOIN_REQUEST");
				req.Did = "player " + player + " joined another alliance";
				return Status(MemberOfOtherAlliance);
			}
			if (accept && alliance["members"].AsArray().Count >= AllianceMemberCap)
			{
				req.Did = "accept refused: alliance full";
				return Status(MemberCapReached);
			}
			requests.Remove(request);
			if (accept) AddMember(alliance, player);
			SaveAlliance(alliance);
			DeleteChatMessages(id, player, "JOIN_REQUEST");
			if (accept)
			{
				Post(id, me, "JOIN_ACCEPTED", PlayerName(player));
			}
			else
			{
				SendMail(player, "ALLIANCE_REJECTED", me, alliance);
			}
			req.Did = (accept ? "accepted" : "rejected") + " player " + player + " in alliance " + id;
			return Status(200);
		}

		// One step up or down; a council member promoted makes the leader a council member.
		string ChangeRank(Request req, JsonObject alliance, int me, int player, int step)
		{
			JsonObject actor = Member(alliance, me), target = Member(alliance, player);
			if (target == null)
			{
				req.Did = "player " + player + " is not a member";
				return Status(MemberOfOtherAlliance);
			}
			int rank = RankOf(target) + step;
			if (RankOf(actor) <= RankOf(target) || rank < 0 || rank > 2 || (rank == 2 && RankOf(actor) != 2))
			{
				req.Did = "rank change refused";
				return Status(MissingPermissions);
			}
			target["rank"] = Ranks[rank];
			if (rank == 2)
			{
				actor["rank"] = Ranks[1];
				alliance["ownerId"] = player;
			}
			SaveAlliance(alliance);
			Post(Int(alliance["id"]), me, step > 0 ? "PROMOTE_MESSAGE" : "DEMOTE_MESSAGE", PlayerName(player));
			req.Did = (step > 0 ? "promoted" : "demoted") + " player " + player + " to " + Ranks[rank];
			return Status(200);
		}

		string Kick(Request req, JsonObject alliance, int me, int player)
		{
			JsonObject target = Member(alliance, player);
			if (target == null)
			{
				req.Did = "player " + player + " is not a member";
				return Status(MemberOfOtherAlliance);
			}
			if (RankOf(Member(alliance, me)) <= RankOf(target))
			{
				req.Did = "kick refused: rank";
				return Status(MissingPermissions);
			}
			alliance["members"].AsArray().Remove(target);
			SaveAlliance(alliance);
			SendMail(player, "ALLIANCE_KICKED", me, alliance);
			Post(Int(alliance["id"]), me, "KICKED_MESSAGE", PlayerName(player));
			req.Did = "kicked player " + player + " from alliance " + Int(alliance["id"]);
			return Status(200);
		}

		// A leaving leader hands the alliance to the best ranked member left; the last one out closes it.
		string Leave(Request req, JsonObject alliance, int player)
		{
			int id = Int(alliance["id"]);
			JsonObject member = Member(alliance, player);
			if (member == null)
			{
				req.Did = "player " + player + " was not a member";
				return Status(MemberOfOtherAlliance);
			}
			JsonArray members = alliance["members"].AsArray();
			members.Remove(member);
			if (members.Count == 0)
			{
				Social.Delete("alliances/" + id);
				Social.Delete("channels/" + id);
				req.Did = "player " + player + " left; alliance " + id + " closed";
				return Status(200);
			}
			if (RankOf(member) == 2)
			{
				JsonObject heir = members.OfType<JsonObject>().OrderByDescending(m => RankOf(m)).First();
				heir["rank"] = "LEADER";
				alliance["ownerId"] = Int(heir["userId"]);
			}
			SaveAlliance(alliance);
			Post(id, player, "LEFT_MESSAGE", "");
			req.Did = "player " + player + " left alliance " + id;
			return Status(200);
		}

		// ---- the alliance chat: a channel an alliance, polled by its members ----

		// Nonces handed out in digest challenges.
		readonly HashSet<string> m_nonces = new HashSet<string>();

		static readonly string[] RequestTypes = { "TROOP_REQUEST", "SPEED_UP_REQUEST" };

		JsonObject Channel(int alliance)
		{
			JsonObject channel = Social.LoadObject("channels/" + alliance);
			if (channel["messages"] == null) channel["messages"] = new JsonArray();
			if (channel["deletions"] == null) channel["deletions"] = new JsonArray();
			if (channel["cursors"] == null) channel["cursors"] = new JsonObject();
			return channel;
		}

		static int NextSeq(JsonObject channel)
		{
			int seq = Int(channel["seq"]) + 1;
			channel["seq"] = seq;
			return seq;
		}

		// The id a client gives a message: the sender's id and the time as the client writes a double.
		static string MessageId(JsonObject message)
		{
			return Int(message["user"]) + double.Parse(Str(message["time"]), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
		}

		static void AddMessage(JsonObject channel, JsonObject message)
		{
			message["seq"] = NextSeq(channel);
			channel["messages"].AsArray().Add(message);
		}

		static void RemoveMessage(JsonObject channel, JsonObject message)
		{
			channel["messages"].AsArray().Remove(message);
			channel["deletions"].AsArray().Add(new JsonObject { ["seq"] = NextSeq(channel), ["id"] = MessageId(message) });
		}

		// A message the server posts itself (joined, left, kicked, promoted, demoted, accepted, join request).
		void Post(int alliance, int user, string type, string text)
		{
			JsonObject channel = Channel(alliance);
			AddMessage(channel, new JsonObject
			{
				["user"] = user,
				["username"] = PlayerName(user),
				["message"] = text,
				["messageType"] = type,
				["time"] = TimeText(Now()),
				["language"] = "ENGLISH",
				["channelId"] = alliance.ToString(),
			});
			Social.Save("channels/" + alliance, channel);
		}

		void DeleteChatMessages(int alliance, int user, string type)
		{
			JsonObject channel = Channel(alliance);
			foreach (JsonObject m in channel["messages"].AsArray().OfType<JsonObject>().Where(m => Int(m["user"]) == user && Str(m["messageType"]) == type).ToList())
			{
				RemoveMessage(channel, m);
			}
			Social.Save("channels/" + alliance, channel);
		}

		// A message as the client reads it (CTChat.DictionaryToIMessage); the time keeps the sender's digits.
		static string MessageJson(JsonObject m)
		{
			JsonObject copy = new JsonObject();
			foreach (string key in new[] { "message", "messageType", "user", "username", "language", "channelId", "capacity", "entity" })
			{
				copy[key] = m[key]?.DeepClone();
			}
			copy["time"] = JsonNode.Parse(Str(m["time"]));
			return copy.ToJsonString();
		}

		static int Donated(JsonObject message, int by = -1)
		{
			return (message["fulfillments"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>().Where(f => by == -1 || Int(f["userId"]) == by).Sum(f => Int(f["amount"]));
		}

		// Paths after chat/ (the client's rest paths): users, channels/{id}, channels/{id}/bump, messages/delete,
		// fulfillment. Each asks for HTTP digest sign-in: user = the player id, password = the key the player's
		// client registers with POST users.
		string Chat(Request req, List<string> parts)
		{
			string rest = "/" + string.Join("/", parts);
			Dictionary<string, string> form = ParseQuery(req.Method == "GET" ? "" : req.Body ?? "");
			int user;
			if (!SignedIn(req, rest, form, out user))
			{
				return "";
			}
			req.Player = user.ToString();
			int alliance = AllianceOf(user);
			if (rest == "/chat/users")
			{
				return ChatJoin(req, user, alliance, form);
			}
			int channelId;
			if (parts.Count >= 3 && parts[1] == "channels" && int.TryParse(parts[2], out channelId))
			{
				if (channelId != alliance)
				{
					req.Did = "chat refused: not in alliance " + channelId;
					return parts.Count == 3 && req.Method == "GET" ? "{\"messages\":null,\"myFulfillments\":null,\"fulfillmentUpdates\":null,\"fulfillmentDeletions\":null}" : "{}";
				}
				if (parts.Count == 3 && req.Method == "GET") return ChatPoll(req, user, alliance);
				if (parts.Count == 3) return ChatSend(req, user, alliance, form);
				if (parts.Count == 4 && parts[3] == "bump") return ChatBump(req, user, alliance, form);
			}
			if (rest == "/chat/messages/delete")
			{
				return ChatDelete(req, user, alliance, form);
			}
			if (rest == "/chat/fulfillment")
			{
				JsonObject data = new JsonObject
				{
					["requesterId"] = form.GetValueOrDefault("requesterId"),
					["requestTime"] = form.GetValueOrDefault("requesterTime"),
					["requestType"] = form.GetValueOrDefault("messageType"),
					["amount"] = form.GetValueOrDefault("amount"),
					["fulfillment"] = form.GetValueOrDefault("fulfillment"),
				};
				JsonObject record = alliance == -1 ? null : AllianceRecord(alliance);
				return record == null ? "{\"success\":0}" : Fulfil(req, record, user, data).ToJsonString();
			}
			req.Did = "unknown chat call " + rest;
			return "{}";
		}

		// RFC 2617 digest with qop=auth; an answer without it, or with a nonce this server did not give, gets a
		// 401 and a new challenge.
		bool SignedIn(Request req, string rest, Dictionary<string, string> form, out int user)
		{
			user = 0;
			Dictionary<string, string> auth = DigestFields(req.Authorization);
			string name = null, password = null;
			JsonObject users = Social.LoadObject("chatusers");
			if (auth != null && auth.TryGetValue("username", out name) && int.TryParse(name, out user) && auth.ContainsKey("nonce") && m_nonces.Contains(auth["nonce"]))
			{
				password = rest == "/chat/users" && form.GetValueOrDefault("userId") == name ? form.GetValueOrDefault("password") : Str(users[name], null);
			}
			if (password != null)
			{
				string ha1 = Md5Hex(name + ":" + auth.GetValueOrDefault("realm") + ":" + password);
				string ha2 = Md5Hex(req.Method + ":" + auth.GetValueOrDefault("uri"));
				string expected = Md5Hex(ha1 + ":" + auth["nonce"] + ":" + auth.GetValueOrDefault("nc") + ":" + auth.GetValueOrDefault("cnonce") + ":" + auth.GetValueOrDefault("qop") + ":" + ha2);
				if (expected == auth.GetValueOrDefault("response") && auth.GetValueOrDefault("uri") == rest)
				{
					if (rest == "/chat/users")
					{
						users[name] = password;
						Social.Save("chatusers", users);
					}
					return true;
				}
			}
			string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
			m_nonces.Add(nonce);
			req.Status = 401;
			req.Challenge = "Digest realm=\"chat\", qop=\"auth\", nonce=\"" + nonce + "\"";
			req.Did = "chat sign-in asked" + (auth != null ? " again" : "");
			return false;
		}

		static Dictionary<string, string> DigestFields(string header)
		{
			if (header == null || !header.StartsWith("Digest ")) return null;
			Dictionary<string, string> fields = new Dictionary<string, string>();
			foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(header.Substring(7), "(\\w+)=(\"([^\"]*)\"|[^,\\s]*)"))
			{
				fields[m.Groups[1].Value] = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value;
			}
			return fields;
		}

		static string Md5Hex(string text)
		{
			return Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(text))).ToLowerInvariant();
		}

		// POST users {userId, username, password, channelId, language}: the channel's messages, oldest first; the
		// next polls bring what comes after.
		string ChatJoin(Request req, int user, int alliance, Dictionary<string, string> form)
		{
			if (alliance == -1 || form.GetValueOrDefault("channelId") != alliance.ToString())
			{
				req.Did = "chat user " + user + " has no channel " + form.GetValueOrDefault("channelId");
				return "[]";
			}
			JsonObject channel = Channel(alliance);
			channel["cursors"][user.ToString()] = Int(channel["seq"]);
			Social.Save("channels/" + alliance, channel);
			List<JsonObject> messages = channel["messages"].AsArray().OfType<JsonObject>().Where(m => m["full"] == null).ToList();
			req.Did = "chat user " + user + " in channel " + alliance + ", " + messages.Count + " message(s)";
			return "[" + string.Join(",", messages.Select(MessageJson)) + "]";
		}

		// GET channels/{id}: new messages and deletions since this user's last poll, the donations to this user's
		// requests not yet handed over, and how far each open request is.
		string ChatPoll(Request req, int user, int alliance)
		{
			JsonObject channel = Channel(alliance);
			int cursor = Int(channel["cursors"][user.ToString()]);
			List<JsonObject> messages = channel["messages"].AsArray().OfType<JsonObject>().Where(m => Int(m["seq"]) > cursor && m["full"] == null).ToList();
			List<string> deletions = channel["deletions"].AsArray().OfType<JsonObject>().Where(d => Int(d["seq"]) > cursor).Select(d => Str(d["id"])).ToList();
			JsonArray mine = new JsonArray(), updates = new JsonArray();
			foreach (JsonObject m in channel["messages"].AsArray().OfType<JsonObject>().Where(m => RequestTypes.Contains(Str(m["messageType"]))))
			{
				foreach (JsonObject f in (m["fulfillments"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>())
				{
					if (Int(m["user"]) == user && !(f["delivered"] is JsonValue v && v.TryGetValue(out bool b) && b))
					{
						mine.Add(Str(f["fulfillment"]));
						f["delivered"] = true;
					}
				}
				if (m["full"] == null)
				{
					updates.Add(new JsonObject
					{
						["messageKey"] = MessageId(m),
						["amount"] = Int(m["capacity"]) - Donated(m),
						["userFulfilled"] = Donated(m, user),
					});
				}
			}
			// A full request stays only until its requester has had every donation.
			foreach (JsonObject m in channel["messages"].AsArray().OfType<JsonObject>().Where(m => m["full"] != null
				&& m["fulfillments"].AsArray().All(f => f["delivered"] is JsonValue v && v.TryGetValue(out bool b) && b)).ToList())
			{
				channel["messages"].AsArray().Remove(m);
			}
			channel["cursors"][user.ToString()] = Int(channel["seq"]);
			Social.Save("channels/" + alliance, channel);
			req.Did = "chat poll: " + messages.Count + " message(s), " + deletions.Count + " deletion(s), " + mine.Count + " donation(s) handed over";
			return "{\"messages\":[" + string.Join(",", messages.Select(MessageJson)) + "],\"myFulfillments\":" + mine.ToJsonString()
				+ ",\"fulfillmentUpdates\":" + updates.ToJsonString() + ",\"fulfillmentDeletions\":" + JsonSerializer.Serialize(deletions) + "}";
		}

		// POST channels/{id} {message, messageType, time, userId, username, language, channelId, capacity, entity}.
		string ChatSend(Request req, int user, int alliance, Dictionary<string, string> form)
		{
			string type = form.GetValueOrDefault("messageType");
			double time;
			if (form.GetValueOrDefault("userId") != user.ToString() || !double.TryParse(form.GetValueOrDefault("time"), NumberStyles.Float, CultureInfo.InvariantCulture, out time)
				|| !new[] { "STANDARD", "TROOP_REQUEST", "SPEED_UP_REQUEST" }.Contains(type))
			{
				req.Did = "chat message refused";
				return "{}";
			}
			JsonObject channel = Channel(alliance);
			JsonObject message = new JsonObject
			{
				["user"] = user,
				["username"] = form.GetValueOrDefault("username", ""),
				["message"] = form.GetValueOrDefault("message", ""),
				["messageType"] = type,
				["time"] = form["time"],
				["language"] = form.GetValueOrDefault("language", ""),
				["channelId"] = alliance.ToString(),
			};
			if (type != "STANDARD")
			{
				message["capacity"] = int.TryParse(form.GetValueOrDefault("capacity"), out int capacity) ? capacity : 0;
				message["entity"] = int.TryParse(form.GetValueOrDefault("entity"), out int entity) ? entity : 0;
				message["fulfillments"] = new JsonArray();
				// A player has one open request of a kind (one a building for speed-ups): a new one replaces it.
				foreach (JsonObject old in channel["messages"].AsArray().OfType<JsonObject>().Where(m => Int(m["user"]) == user && Str(m["messageType"]) == type
					&& (type == "TROOP_REQUEST" || Int(m["entity"]) == Int(message["entity"]))).ToList())
				{
					RemoveMessage(channel, old);
				}
			}
			AddMessage(channel, message);
			Social.Save("channels/" + alliance, channel);
			req.Did = "chat " + type.ToLowerInvariant() + " from player " + user + " in channel " + alliance;
			return "{}";
		}

		JsonObject FindMessage(JsonObject channel, int user, string type, string time)
		{
			double t;
			if (!double.TryParse(time, NumberStyles.Float, CultureInfo.InvariantCulture, out t)) return null;
			return channel["messages"].AsArray().OfType<JsonObject>().FirstOrDefault(m => Int(m["user"]) == user && Str(m["messageType"]) == type
				&& Math.Abs(double.Parse(Str(m["time"]), CultureInfo.InvariantCulture) - t) < 0.001);
		}

		// POST channels/{id}/bump {messageType, oldTime, newTime}: the user's message moves to the new time, as new.
		string ChatBump(Request req, int user, int alliance, Dictionary<string, string> form)
		{
			JsonObject channel = Channel(alliance);
			JsonObject message = FindMessage(channel, user, form.GetValueOrDefault("messageType"), form.GetValueOrDefault("oldTime"));
			if (message == null)
			{
				req.Did = "nothing to bump";
				return "{}";
			}
			RemoveMessage(channel, message);
			message["time"] = form.GetValueOrDefault("newTime");
			AddMessage(channel, message);
			Social.Save("channels/" + alliance, channel);
			req.Did = "bumped a " + Str(message["messageType"]).ToLowerInvariant() + " of player " + user;
			return "{}";
		}

		// POST messages/delete {channelId, messageType, time}: the user's own message goes.
		string ChatDelete(Request req, int user, int alliance, Dictionary<string, string> form)
		{
			if (alliance == -1 || form.GetValueOrDefault("channelId") != alliance.ToString())
			{
				req.Did = "nothing to delete";
				return "{}";
			}
			JsonObject channel = Channel(alliance);
			JsonObject message = FindMessage(channel, user, form.GetValueOrDefault("messageType"), form.GetValueOrDefault("time"));
			if (message != null)
			{
				RemoveMessage(channel, message);
				Social.Save("channels/" + alliance, channel);
			}
			req.Did = message == null ? "nothing to delete" : "deleted a message of player " + user;
			return "{}";
		}

		// A donation to a member's open request {requesterId, requestTime, requestType, amount, fulfillment}: taken while
		// the request has room for it; a full request leaves the chat. success 1 or 0, with the troops donated so far
		// and the donor's part of them.
		JsonObject Fulfil(Request req, JsonObject alliance, int donor, JsonObject data)
		{
			int id = Int(alliance["id"]);
			int requester = Int(data["requesterId"]), amount = Int(data["amount"]);
			JsonObject channel = Channel(id);
			JsonObject message = FindMessage(channel, requester, Str(data["requestType"]), Str(data["requestTime"]));
			bool ok = message != null && requester != donor && Member(alliance, donor) != null && amount > 0
				&& Donated(message) + amount <= Int(message["capacity"])
				&& (Str(message["messageType"]) != "SPEED_UP_REQUEST" || Donated(message, donor) == 0);
			if (ok)
			{
				message["fulfillments"].AsArray().Add(new JsonObject
				{
					["userId"] = donor,
					["username"] = PlayerName(donor),
					["amount"] = amount,
					["fulfillment"] = Str(data["fulfillment"]),
					["delivered"] = false,
				});
				JsonObject giver = Member(alliance, donor), taker = Member(alliance, requester);
				giver["assistGiven"] = Int(giver["assistGiven"]) + amount;
				if (taker != null) taker["assistReceived"] = Int(taker["assistReceived"]) + amount;
				SaveAlliance(alliance);
				if (Donated(message) >= Int(message["capacity"]))
				{
					// Full: the requester still gets the donations on the next poll, then it leaves the chat.
					channel["deletions"].AsArray().Add(new JsonObject { ["seq"] = NextSeq(channel), ["id"] = MessageId(message) });
					message["full"] = true;
				}
				Social.Save("channels/" + id, channel);
			}
			req.Did = ok ? "player " + donor + " gave " + amount + " to the " + Str(message["messageType"]).ToLowerInvariant() + " of player " + requester
				: "donation refused";
			return new JsonObject
			{
				["success"] = ok ? 1 : 0,
				["troops_donated"] = message == null ? 0 : Donated(message),
				["troops_donated_by_me"] = message == null ? 0 : Donated(message, donor),
			};
		}

		// POST alliance/{id}/troopRequest: a troop donation through the game server.
		string TroopDonation(Request req, JsonObject alliance, int me, JsonObject data)
		{
			return Reply(Fulfil(req, alliance, me, data));
		}

		// ---- mail (the sync's mailbox) ----

		List<JsonObject> Mails(int player)
		{
			return (Social.LoadObject("mail/" + player)["mail"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>().ToList();
		}

		void SendMail(int player, string type, int from, JsonObject alliance)
		{
			JsonObject box = Social.LoadObject("mail/" + player);
			JsonArray mail = box["mail"]?.AsArray() ?? new JsonArray();
			mail.Add(new JsonObject
			{
				["id"] = Social.Next("mail").ToString(),
				["type"] = type,
				["time"] = TimeText(Now()),
				["fromUsername"] = PlayerName(from),
				["allianceName"] = Str(alliance["name"]),
				["allianceId"] = Int(alliance["id"]).ToString(),
				["sprite"] = Int(alliance["crest"]).ToString(),
			});
			box["mail"] = mail;
			Social.Save("mail/" + player, box);
		}

		void DeleteMail(int player, string id)
		{
			JsonObject box = Social.LoadObject("mail/" + player);
			JsonArray mail = box["mail"]?.AsArray() ?? new JsonArray();
			JsonNode gone = mail.FirstOrDefault(m => Str(m["id"]) == id);
			if (gone == null) return;
			mail.Remove(gone);
			JsonArray deleted = box["deleted"]?.AsArray() ?? new JsonArray();
			deleted.Add(id);
			box["deleted"] = deleted;
			Social.Save("mail/" + player, box);
		}

		// The mail this session has not had yet (a new session id has it all again), and the ids taken back since.
		JsonObject Mailbox(int player, string session)
		{
			JsonObject box = Social.LoadObject("mail/" + player);
			JsonArray mail = box["mail"]?.AsArray() ?? new JsonArray();
			bool newSession = Str(box["session"], null) != session;
			JsonArray sent = newSession ? new JsonArray() : box["sent"]?.AsArray() ?? new JsonArray();
			JsonArray give = new JsonArray(), takeBack = new JsonArray();
			foreach (JsonObject m in mail.OfType<JsonObject>())
			{
				if (!sent.Any(s => Str(s) == Str(m["id"])))
				{
					give.Add(m.ToJsonString());
					sent.Add(Str(m["id"]));
				}
			}
			foreach (JsonNode id in box["deleted"]?.AsArray() ?? new JsonArray())
			{
				if (!newSession && sent.Any(s => Str(s) == Str(id)))
				{
					takeBack.Add(new JsonObject { ["id"] = Str(id) }.ToJsonString());
				}
			}
			box["session"] = session;
			box["sent"] = sent;
			box["deleted"] = new JsonArray();
			Social.Save("mail/" + player, box);
			return give.Count == 0 && takeBack.Count == 0 ? null : new JsonObject { ["mail"] = give, ["deletedMail"] = takeBack };
		}

		// ---- the sync's social keys ----

		// The rating, the alliance (-1 and no "alliance" when none, which a client in one reads as kicked), the rank,
		// the league and season, new mail; for a sync (not the login) also what it says of the networks in its body.
		void SocialSync(Request req, int player, JsonObject data, string session, bool networksInBody)
		{
			data["rating"] = PlayerRating(player);
			int alliance = AllianceOf(player);
			data["allianceId"] = alliance;
			if (alliance != -1)
			{
				JsonObject record = AllianceRecord(alliance);
				data["alliance"] = AllianceView(record, false);
				data["allianceRank"] = RankOf(Member(record, player));
			}
			int band = LeagueBand(PlayerRating(player));
			long season = Season();
			data["leagueSeasonEnd"] = (season + 1) * SeasonSeconds;
			if (band >= 0)
			{
				data["leagueId"] = band / DivisionsPerLeague;
				data["leagueDivision"] = band % DivisionsPerLeague;
				data["leagueSeason"] = (int)season;
			}
			// The networks the client is signed in to ({network: id}): one linked to another player is reported, and
			// whether each network is linked to this player.
			JsonObject networks = Social.LoadObject("links")["networks"] as JsonObject ?? new JsonObject();
			JsonObject existing = new JsonObject(), connected = new JsonObject();
			foreach (KeyValuePair<string, JsonNode> network in networks)
			{
				connected[network.Key] = network.Value.AsObject().Any(p => Int(p.Value) == player);
			}
			foreach (KeyValuePair<string, JsonNode> signedIn in networksInBody && req.Body.StartsWith("data=") ? Data(req) : new JsonObject())
			{
				int owner = Int(networks[signedIn.Key]?[Str(signedIn.Value)], -1);
				if (owner != -1 && owner != player)
				{
					JsonObject account = ExistingAccount(signedIn.Key, owner);
					account.Remove("existing_network");
					account["current_associated"] = connected[signedIn.Key] is JsonValue c && c.TryGetValue(out bool linked) && linked;
					existing[signedIn.Key] = account;
				}
			}
			if (connected.Count > 0) data["connected_networks"] = connected;
			if (existing.Count > 0) data["existing_networks"] = existing;
			JsonObject mail = Mailbox(player, session);
			if (mail != null)
			{
				data["mailbox"] = mail;
			}
		}

		// ---- leaderboards and leagues ----

		static long Season()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds() / SeasonSeconds;
		}

		// League and division as one band number, -1 below the first; each band starts DivisionStep above the last.
		static int LeagueBand(int rating)
		{
			if (rating < LeagueFloor) return -1;
			return Math.Min((rating - LeagueFloor) / DivisionStep, LeagueCount * DivisionsPerLeague - 1);
		}

		// GET leagueRankings: the least rating of every league's every division, as a JSON string.
		string LeagueRankings(Request req)
		{
			JsonObject ratings = new JsonObject();
			for (int band = 0; band < LeagueCount * DivisionsPerLeague; band++)
			{
				ratings[band / DivisionsPerLeague + "_" + band % DivisionsPerLeague] = LeagueFloor + band * DivisionStep;
			}
			req.Did = "league ratings of " + LeagueCount + " league(s)";
			return new JsonObject { ["status_code"] = 200, ["data"] = ratings.ToJsonString() }.ToJsonString();
		}

		// The player's leaderboard row, with what the server knows better: rating, league, alliance.
		JsonObject BoardRow(int player)
		{
			JsonObject row = Blob(player, "Leaderbd") ?? new JsonObject { ["id"] = player, ["name"] = PlayerName(player) };
			int rating = PlayerRating(player), band = LeagueBand(rating);
			row["trophies"] = rating;
			row["league"] = band < 0 ? -1 : band / DivisionsPerLeague;
			row["division"] = band < 0 ? -1 : band % DivisionsPerLeague;
			row["season"] = band < 0 ? -1 : (int)Season();
			int alliance = AllianceOf(player);
			JsonObject record = alliance == -1 ? null : AllianceRecord(alliance);
			row["allianceName"] = record == null ? "" : Str(record["name"]);
			row["allianceCrest"] = record == null ? 0 : Int(record["crest"]);
			return row;
		}

		// GET leaderboard/{id} (everyone) or leagueleaderboard/{id} (the player's league and division): rows best
		// first, as a JSON string.
		string Leaderboard(Request req, int player, bool league)
		{
			req.Player = player.ToString();
			int band = LeagueBand(PlayerRating(player));
			JsonArray rows = new JsonArray();
			foreach (int id in Players().Where(id => m_store.Get(id, "Model") != null && (!league || (band >= 0 && LeagueBand(PlayerRating(id)) == band)))
				.OrderByDescending(id => PlayerRating(id)).Take(100))
			{
				rows.Add(BoardRow(id));
			}
			req.Did = rows.Count + " player(s) on the " + (league ? "league " : "") + "board";
			return new JsonObject { ["status_code"] = 200, ["data"] = rows.ToJsonString() }.ToJsonString();
		}

		// ---- device links, networks, friends ----

		// POST users/{id}/devicelink: a code for another device to take this account.
		string DeviceLinkCode(Request req, int player)
		{
			JsonObject links = Social.LoadObject("links");
			JsonObject codes = links["codes"] as JsonObject ?? new JsonObject();
			string code;
			do
			{
				code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
			}
			while (codes[code] != null);
			codes[code] = new JsonObject { ["player"] = player, ["until"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + LinkCodeSeconds };
			links["codes"] = codes;
			Social.Save("links", links);
			req.Did = "link code for player " + player;
			return Reply(new JsonObject { ["token"] = code });
		}

		// POST users/{id}/linktoken {network, token}: the account that gave the code, with what the device shows
		// of it; the code is used up.
		string DeviceLinkUse(Request req, int player)
		{
			JsonObject data = Data(req);
			JsonObject links = Social.LoadObject("links");
			JsonObject codes = links["codes"] as JsonObject ?? new JsonObject();
			string code = Str(data["token"]);
			JsonObject entry = codes[code] as JsonObject;
			if (entry == null || Int(entry["until"]) < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || Int(entry["player"]) == player)
			{
				req.Did = "link code " + code + " unknown or expired";
				return Reply(new JsonObject());
			}
			int owner = Int(entry["player"]);
			codes.Remove(code);
			Social.Save("links", links);
			req.Did = "link code of player " + owner + " used by player " + player;
			return Reply(ExistingAccount(Str(data["network"]), owner));
		}

		// What the client shows of an account found for a network (ServerNXMREST.NetworkLoginPlayer, GetDeviceLinkUser).
		JsonObject ExistingAccount(string network, int owner)
		{
			int alliance = AllianceOf(owner);
			return new JsonObject
			{
				["existing_network"] = network,
				["existing_network_id"] = owner,
				["existing_network_player_name"] = PlayerName(owner),
				["existing_network_player_level"] = PlayerAge(owner),
				["existing_network_player_rating"] = PlayerRating(owner),
				["existing_network_player_alliance_name"] = alliance == -1 ? "" : Str(AllianceRecord(alliance)["name"]),
				["current_locked"] = false,
				["existing_locked"] = false,
				["current_associated"] = false,
			};
		}

		// POST users/{id}/network/login {network, network_id, network_username, overwrite}: links the network id to
		// the player, or tells of the account it is linked to; overwrite moves the link here.
		string NetworkLogin(Request req, int player)
		{
			JsonObject data = Data(req);
			string network = Str(data["network"]), networkId = Str(data["network_id"]);
			bool overwrite = data["overwrite"] is JsonValue o && o.TryGetValue(out bool ob) && ob;
			JsonObject links = Social.LoadObject("links");
			JsonObject ids = links["networks"] as JsonObject ?? new JsonObject();
			JsonObject byNetwork = ids[network] as JsonObject ?? new JsonObject();
			int owner = Int(byNetwork[networkId], -1);
			JsonObject reply = new JsonObject();
			if (owner != -1 && owner != player && !overwrite)
			{
				reply = ExistingAccount(network, owner);
				req.Did = network + " " + networkId + " belongs to player " + owner;
			}
			else
			{
				foreach (KeyValuePair<string, JsonNode> pair in byNetwork.ToList())
				{
					if (Int(pair.Value) == player) byNetwork.Remove(pair.Key);
				}
				byNetwork[networkId] = player;
				ids[network] = byNetwork;
				links["networks"] = ids;
				JsonObject names = links["names"] as JsonObject ?? new JsonObject();
				names[network + ":" + networkId] = Str(data["network_username"], "");
				links["names"] = names;
				Social.Save("links", links);
				req.Did = network + " " + networkId + " linked to player " + player;
			}
			return Reply(reply);
		}

		// POST users/{id}/network/friends {search, ordered, social, friends {network: [ids]}}: the players linked to the
		// friend ids the client's networks gave, whose names hold the search text; as friendPlayers rows, best first.
		string Friends(Request req, int player)
		{
			JsonObject data = Data(req);
			string search = Str(data["search"], null);
			JsonObject networks = Social.LoadObject("links")["networks"] as JsonObject ?? new JsonObject();
			HashSet<int> found = new HashSet<int>();
			foreach (KeyValuePair<string, JsonNode> network in data["friends"] as JsonObject ?? new JsonObject())
			{
				JsonObject linked = networks[network.Key] as JsonObject;
				foreach (JsonNode friendId in network.Value?.AsArray() ?? new JsonArray())
				{
					int friend = linked == null ? -1 : Int(linked[Str(friendId)], -1);
					if (friend != -1 && friend != player) found.Add(friend);
				}
			}
			JsonArray rows = new JsonArray();
			foreach (int id in found.Where(id => string.IsNullOrEmpty(search) || PlayerName(id).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
				.OrderByDescending(id => PlayerRating(id)))
			{
				int alliance = AllianceOf(id);
				rows.Add(new JsonObject
				{
					["userId"] = id,
					["name"] = PlayerName(id),
					["rating"] = PlayerRating(id),
					["level"] = PlayerXp(id),
					["allianceName"] = alliance == -1 ? "" : Str(AllianceRecord(alliance)["name"]),
					["allianceId"] = alliance,
				});
			}
			req.Did = rows.Count + " friend(s)";
			return Reply(new JsonObject { ["friendPlayers"] = rows });
		}

		// ---- raid maps ----

		// POST alliance/{id}/raid {map}: data.raid {blob (a JSON string), lastPlayerActiveId, lastPlayerActiveName,
		// lastTimeActive (a decimal)}, or no "raid"; raid/save and raid/insert {map, lastPlayerActiveId,
		// lastTimeActive, blob} keep it, raid/update (the same without the blob) keeps who was last on it.
		string AllianceRaid(Request req, int alliance, string call)
		{
			JsonObject data = Data(req);
			string name = "raids/" + alliance + "_" + Key(Str(data["map"]));
			JsonObject kept = Social.Load(name) as JsonObject;
			if (call == "raid")
			{
				req.Did = (kept == null ? "no raid map " : "raid map ") + Str(data["map"]) + " of alliance " + alliance;
				JsonObject reply = new JsonObject();
				if (kept != null)
				{
					int last = Int(kept["lastPlayerActiveId"]);
					JsonObject raid = new JsonObject { ["lastPlayerActiveId"] = last, ["lastPlayerActiveName"] = last > 0 ? PlayerName(last) : "" };
					raid["lastTimeActive"] = JsonNode.Parse(Decimal(kept["lastTimeActive"]));
					if (kept["blob"] != null) raid["blob"] = Str(kept["blob"]);
					reply["raid"] = raid;
				}
				return Reply(reply);
			}
			if (call != "raid/save" && call != "raid/insert" && call != "raid/update")
			{
				return null;
			}
			JsonObject map = kept ?? new JsonObject { ["map"] = Str(data["map"]) };
			map["lastPlayerActiveId"] = Int(data["lastPlayerActiveId"]);
			map["lastTimeActive"] = data["lastTimeActive"] == null ? "0" : data["lastTimeActive"].ToJsonString();
			if (call != "raid/update")
			{
				map["blob"] = data["blob"] == null ? null : data["blob"].ToJsonString();
			}
			Social.Save(name, map);
			req.Did = call.Substring(5) + " raid map " + Str(data["map"]) + " of alliance " + alliance;
			return Status(200);
		}

		// A number as JSON with a decimal point, which the client unboxes as a double.
		static string Decimal(JsonNode number)
		{
			string text = number == null ? "0" : Str(number);
			return text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 ? text + ".0" : text;
		}

		// POST raid {name}: data.raid {blob (a JSON string)}, or no "raid"; raid/insert and raid/update {name, blob}
		// keep the master raid map.
		string MasterRaid(Request req, List<string> parts)
		{
			JsonObject data = Data(req);
			string name = "raidmaps/" + Key(Str(data["name"]));
			if (parts.Count == 1)
			{
				JsonObject kept = Social.Load(name) as JsonObject;
				req.Did = (kept == null ? "no master raid map " : "master raid map ") + Str(data["name"]);
				JsonObject reply = new JsonObject();
				if (kept != null) reply["raid"] = new JsonObject { ["blob"] = Str(kept["blob"]) };
				return Reply(reply);
			}
			Social.Save(name, new JsonObject { ["name"] = Str(data["name"]), ["blob"] = data["blob"] == null ? "null" : data["blob"].ToJsonString() });
			req.Did = parts[1] + " master raid map " + Str(data["name"]);
			return Status(200);
		}

		// A name made safe for a file name.
		static string Key(string name)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char ch in name)
			{
				sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
			}
			return sb.Length == 0 ? "_" : sb.ToString();
		}
	}
}
