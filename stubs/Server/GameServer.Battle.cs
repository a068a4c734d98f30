// Stand-in for the game server's battle calls: matchmaking (matches, attack_request, unlock), attack results
// with their replays, the attack history, ratings and the attack flags kept by the change batch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LocalServer
{
	public partial class GameServer
	{
		// How long matches or attack_request keep a player for one attacker: a battle and its loading.
		const long LockMillis = 5 * 60 * 1000;
		// The Elo factor: the most trophies one battle moves.
		const int EloFactor = 32;
		// The deltas the client indexes by stars won minus one (GlobalVars.MAX_VICTORY_STARS).
		const int StarSteps = 5;

		BattleStore m_battles;

		BattleStore Battles
		{
			get { return m_battles ?? (m_battles = new BattleStore(DataFolder)); }
		}

		static long NowMillis()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}

		// The battle calls under callalio[/v2]/: users/{id}/matches, attack_request, unlock, attack_result,
		// attackHistory, and replays/{n} (the replayUrl an attack result hands out).
		bool TryBattle(Request req, List<string> parts, out string reply)
		{
			reply = null;
			int id;
			if (parts.Count == 2 && parts[0] == "replays" && int.TryParse(parts[1], out id))
			{
				reply = Battles.Replay(id);
				req.Did = reply != null ? "sent replay " + id : "no replay " + id;
				reply = reply ?? "";
				return true;
			}
			if (parts.Count != 3 || parts[0] != "users" || !int.TryParse(parts[1], out id))
			{
				return false;
			}
			req.Player = parts[1];
			switch (parts[2])
			{
			case "matches":
				reply = Matches(req, id);
				return true;
			case "attack_request":
				reply = AttackRequest(req, id);
				return true;
			case "unlock":
				reply = Unlock(req, id);
				return true;
			case "attack_result":
				reply = AttackResult(req, id);
				return true;
			case "attackHistory":
				reply = AttackHistory(req, id);
				return true;
			}
			return false;
		}

		// The rating the server keeps (PlayerRating, GameServer.Social.cs); a battle result moves it.
		int Rating(int id)
		{
			return PlayerRating(id);
		}

		void AddRating(int id, int delta)
		{
			JsonObject ratings = Social.LoadObject("ratings");
			ratings[id.ToString()] = PlayerRating(id) + delta;
			Social.Save("ratings", ratings);
		}

		// The attacker holding the player, or 0.
		int LockedBy(int id)
		{
			JsonObject state = Battles.Player(id);
			return state["lockedBy"] != null && (long)state["lockedUntil"] > NowMillis() ? (int)state["lockedBy"] : 0;
		}

		void Lock(int id, int attacker)
		{
			JsonObject state = Battles.Player(id);
			state["lockedBy"] = attacker;
			state["lockedUntil"] = NowMillis() + LockMillis;
			Battles.PutPlayer(id, state);
		}

		void Release(int id, int attacker)
		{
			JsonObject state = Battles.Player(id);
			if (state["lockedBy"] != null && (int)state["lockedBy"] == attacker)
			{
				state.Remove("lockedBy");
				state.Remove("lockedUntil");
				Battles.PutPlayer(id, state);
			}
		}

		// Trophies the attacker wins for 1..5 stars and loses at none: the Elo expectation of the two ratings.
		static int[] Elo(int attacker, int defender, out int loss)
		{
			double expected = 1.0 / (1.0 + Math.Pow(10.0, (defender - attacker) / 400.0));
			int win = Math.Max(1, (int)Math.Round(EloFactor * (1.0 - expected)));
			loss = Math.Max(1, (int)Math.Round(EloFactor * expected));
			int[] deltas = new int[StarSteps];
			for (int i = 0; i < StarSteps; i++)
			{
				deltas[i] = Math.Max(1, (int)Math.Round(win * (i + 1) / (double)StarSteps));
			}
			return deltas;
		}

		static JsonNode Body(Request req)
		{
			string data = FormData(req);
			return data.Trim().Length == 0 ? null : JsonNode.Parse(data);
		}

		// POST users/{id}/matches?count=N, body {excluded_players, lower_step, upper_step}: the N players nearest
		// in rating who have a base, are not the asker, not excluded, not held by another attacker and not
		// under a peace treaty; each is held for the asker until unlock or its attack result.
		string Matches(Request req, int id)
		{
			JsonNode body = Body(req);
			HashSet<int> excluded = new HashSet<int>();
			JsonArray excludedNode = body?["excluded_players"] as JsonArray;
			if (excludedNode != null)
			{
				foreach (JsonNode n in excludedNode)
				{
					excluded.Add((int)n);
				}
			}
			string countText;
			int count;
			if (!req.Query.TryGetValue("count", out countText) || !int.TryParse(countText, out count))
			{
				count = 4;
			}
			int own = Rating(id);
			double now = NowMillis() / 1000.0;
			List<int> found = new List<int>();
			foreach (string dir in Directory.GetDirectories(Path.Combine(DataFolder, "players")))
			{
				int other;
				if (!int.TryParse(Path.GetFileName(dir), out other) || other == id || excluded.Contains(other))
				{
					continue;
				}
				string psm = m_store.Get(other, "PSM");
				if (m_store.Get(other, "Model") == null || psm == null || m_store.Objects(other).Count == 0)
				{
					continue;
				}
				JsonNode shield = JsonNode.Parse(psm)["shield_end_time"];
				int holder = LockedBy(other);
				if ((shield != null && (double)shield > now) || (holder != 0 && holder != id))
				{
					continue;
				}
				found.Add(other);
			}
			found = found.OrderBy(o => Math.Abs(Rating(o) - own)).ThenBy(o => o).Take(count).ToList();
			string reply = Json(w =>
			{
				w.WriteStartObject();
				w.WriteNumber("status_code", 200);
				w.WriteStartObject("data");
				w.WriteStartArray("matches");
				foreach (int other in found)
				{
					w.WriteStartObject();
					w.WriteNumber("userId", other);
					w.WriteString("name", PlayerName(other));
					w.WriteNumber("rating", Rating(other));
					w.WriteEndObject();
				}
				w.WriteEndArray();
				List<int> losses = new List<int>();
				w.WriteStartArray("ELO");
				foreach (int other in found)
				{
					int loss;
					foreach (int delta in Elo(own, Rating(other), out loss))
					{
						w.WriteNumberValue(delta);
					}
					losses.Add(loss);
				}
				w.WriteEndArray();
				w.WriteStartArray("LossELO");
				foreach (int loss in losses)
				{
					w.WriteNumberValue(loss);
				}
				w.WriteEndArray();
				w.WriteEndObject();
				w.WriteEndObject();
			});
			foreach (int other in found)
			{
				Lock(other, id);
			}
			req.Did = found.Count == 0 ? "no match" : "matched and held " + string.Join(", ", found);
			return reply;
		}

		// POST users/{id}/attack_request, body {target_id}: holds the target for the asker unless another
		// attacker holds it (status 409).
		string AttackRequest(Request req, int id)
		{
			int target = int.Parse(Body(req)["target_id"].ToString(), CultureInfo.InvariantCulture);
			int holder = LockedBy(target);
			if (!m_store.Exists(target) || (holder != 0 && holder != id))
			{
				req.Did = "refused attack on " + target + (holder != 0 ? " (held by " + holder + ")" : "");
				return "{\"status_code\":409}";
			}
			Lock(target, id);
			req.Did = "held " + target;
			return "{\"status_code\":200,\"data\":{}}";
		}

		// POST users/{id}/unlock, body [ids]: lets go of the players the asker holds.
		string Unlock(Request req, int id)
		{
			List<int> released = new List<int>();
			JsonArray ids = Body(req) as JsonArray;
			if (ids != null)
			{
				foreach (JsonNode n in ids)
				{
					Release((int)n, id);
					released.Add((int)n);
				}
			}
			req.Did = "released " + (released.Count == 0 ? "nobody" : string.Join(", ", released));
			return "{\"status_code\":200,\"data\":{}}";
		}

		// POST users/{id}/attack_result, body {attackData: "{target_id, stars…}", metadata: {ahd, replay},
		// replayData, replayCommands}: keeps the attack and its replay, moves both ratings by the deltas the
		// record carries and lets go of the defender; the reply names the attacker's league.
		string AttackResult(Request req, int id)
		{
			JsonNode body = Body(req);
			JsonNode attackData = JsonNode.Parse((string)body["attackData"]);
			int target = int.Parse(attackData["target_id"].ToString(), CultureInfo.InvariantCulture);
			JsonObject metadata = body["metadata"].AsObject();
			JsonNode ahd = JsonNode.Parse((string)metadata["ahd"]);
			int attack = Battles.NextAttackId();
			string replayUrl = null;
			string commands = (string)body["replayCommands"];
			if (!string.IsNullOrEmpty(commands))
			{
				Battles.PutReplay(attack, commands);
				replayUrl = "http://127.0.0.1:" + Port + "/callalio/replays/" + attack;
			}
			JsonObject record = new JsonObject
			{
				["id"] = attack,
				["attackerId"] = id,
				["attackerName"] = PlayerName(id),
				["defenderId"] = target,
				["stars"] = (int)attackData["stars"],
				["timestamp"] = NowMillis(),
				["metadata"] = metadata.ToJsonString(),
				["replayUrl"] = replayUrl,
				["notified"] = false,
				["seen"] = false,
				["redeemed"] = false,
				["revenged"] = false,
			};
			Battles.PutAttack(record);
			int attackerDelta = (int?)ahd["attackerRatingDelta"] ?? 0;
			int defenderDelta = (int?)ahd["defenderRatingDelta"] ?? 0;
			if (target != id)
			{
				AddRating(id, attackerDelta);
				AddRating(target, defenderDelta);
			}
			Release(target, id);
			req.Did = "kept attack " + attack + " on " + target + ", " + (int)attackData["stars"] + " star(s)" + (replayUrl != null ? " with replay" : "")
				+ (target != id ? ", ratings " + Rating(id) + " and " + Rating(target) : "");
			return Json(w =>
			{
				w.WriteStartObject();
				w.WriteNumber("status_code", 200);
				w.WriteStartObject("data");
				w.WriteNumber("attackId", attack);
				if (replayUrl != null)
				{
					w.WriteString("replayUrl", replayUrl);
				}
				// The league the new rating places the attacker in, as the sync reports it (GameServer.Social.cs).
				int band = LeagueBand(Rating(id));
				if (band >= 0)
				{
					w.WriteNumber("leagueId", band / DivisionsPerLeague);
					w.WriteNumber("leagueDivision", band % DivisionsPerLeague);
					w.WriteNumber("leagueSeason", (int)Season());
				}
				w.WriteEndObject();
				w.WriteEndObject();
			});
		}

		// An attack as the client's AttackHistoryData.LoadObject reads it.
		static void WriteAttack(Utf8JsonWriter w, JsonObject attack)
		{
			w.WriteStartObject();
			w.WriteNumber("metadataVersion", 3);
			w.WriteString("metadata", (string)attack["metadata"]);
			w.WriteNumber("timestamp", (long)attack["timestamp"]);
			w.WriteStartObject("attackerPlayer");
			w.WriteNumber("userId", (int)attack["attackerId"]);
			w.WriteString("name", (string)attack["attackerName"]);
			w.WriteEndObject();
			w.WriteBoolean("hasClientSeen", (bool)attack["seen"]);
			w.WriteBoolean("redeemed", (bool)attack["redeemed"]);
			w.WriteBoolean("revenged", (bool)attack["revenged"]);
			if (attack["replayUrl"] != null)
			{
				w.WriteString("replayDataUrl", (string)attack["replayUrl"]);
			}
			else
			{
				w.WriteNull("replayDataUrl");
			}
			w.WriteNumber("replayDataVersion", 1);
			w.WriteEndObject();
		}

		// POST users/{id}/attackHistory: the attacks the player made and suffered, newest first; the defenses
		// count as seen once listed.
		string AttackHistory(Request req, int id)
		{
			List<JsonObject> mine = Battles.Attacks().Where(a => (int)a["attackerId"] == id || (int)a["defenderId"] == id).Reverse().ToList();
			string reply = Json(w =>
			{
				w.WriteStartObject();
				w.WriteNumber("status_code", 200);
				w.WriteStartObject("data");
				w.WriteStartArray("attacks");
				foreach (JsonObject attack in mine)
				{
					WriteAttack(w, attack);
				}
				w.WriteEndArray();
				w.WriteEndObject();
				w.WriteEndObject();
			});
			foreach (JsonObject attack in mine.Where(a => (int)a["defenderId"] == id && !(bool)a["seen"]))
			{
				attack["seen"] = true;
				Battles.PutAttack(attack);
			}
			req.Did = "sent " + mine.Count + " attack(s)";
			return reply;
		}

		// The login's and each sync's battle news for the player: the defenses not reported yet ("attacks"), and at
		// login its rating (the sync has it from SocialSync) and whether an attacker holds the base now ("pendingattack").
		partial void AddBattleNews(Request req, int id, bool atLogin, JsonObject data)
		{
			if (atLogin)
			{
				data["rating"] = Rating(id);
			}
			List<JsonObject> news = Battles.Attacks().Where(a => (int)a["defenderId"] == id && (int)a["attackerId"] != id && !(bool)a["notified"]).ToList();
			if (news.Count > 0)
			{
				data["attacks"] = JsonNode.Parse(Json(w =>
				{
					w.WriteStartArray();
					foreach (JsonObject attack in news)
					{
						WriteAttack(w, attack);
					}
					w.WriteEndArray();
				}));
				foreach (JsonObject attack in news)
				{
					attack["notified"] = true;
					Battles.PutAttack(attack);
				}
			}
			if (atLogin && LockedBy(id) != 0)
			{
				data["pendingattack"] = true;
			}
		}

		// A PSM fetched by the GET batch carries the server's rating of its player and, for another player
		// asking, the trophies that asker would win (ELO, by stars) or lose (LossELO) attacking it.
		partial void AddBattleStatus(int id, int asker, ref string data)
		{
			JsonObject psm = JsonNode.Parse(data).AsObject();
			int rating = Rating(id);
			psm["rating"] = rating;
			if (asker != id)
			{
				int loss;
				JsonArray elo = new JsonArray();
				foreach (int delta in Elo(Rating(asker), rating, out loss))
				{
					elo.Add(delta);
				}
				psm["ELO"] = elo;
				psm["LossELO"] = loss;
			}
			data = psm.ToJsonString();
		}

		// The change batch's AttackRedeem item ({attackerId, defenderId, time}) marks that defense's reward
		// claimed; AttackRevenge ({attackerId, defenderId}) marks the latest such attack revenged.
		partial void TryBattleItem(string type, string blobData, ref bool handled)
		{
			if (type != "AttackRedeem" && type != "AttackRevenge")
			{
				return;
			}
			handled = true;
			JsonNode item = JsonNode.Parse(blobData);
			int attacker = (int)item["attackerId"];
			int defender = (int)item["defenderId"];
			string time = item["time"]?.ToString();
			JsonObject attack = Battles.Attacks().Where(a => (int)a["attackerId"] == attacker && (int)a["defenderId"] == defender
				&& (type == "AttackRedeem" ? ((long)a["timestamp"]).ToString(CultureInfo.InvariantCulture) == time : !(bool)a["revenged"])).LastOrDefault();
			if (attack != null)
			{
				attack[type == "AttackRedeem" ? "redeemed" : "revenged"] = true;
				Battles.PutAttack(attack);
			}
		}
	}
}
