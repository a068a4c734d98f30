// Stand-in for the game server's battle storage: under <data>/battle/, a player's rating and attack lock
// (players/<id>.json), one file an attack (attacks/<n>.json) and the replay each one carries (replays/<n>.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LocalServer
{
	public class BattleStore
	{
		readonly string m_players;
		readonly string m_attacks;
		readonly string m_replays;

		public BattleStore(string dataFolder)
		{
			string root = Path.Combine(dataFolder, "battle");
			m_players = Path.Combine(root, "players");
			m_attacks = Path.Combine(root, "attacks");
			m_replays = Path.Combine(root, "replays");
			Directory.CreateDirectory(m_players);
			Directory.CreateDirectory(m_attacks);
			Directory.CreateDirectory(m_replays);
		}

		// A player's battle state: "rating" once a battle changed it, "lockedBy" and "lockedUntil" (ms) while
		// an attacker holds it.
		public JsonObject Player(int id)
		{
			string file = Path.Combine(m_players, id + ".json");
			return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : new JsonObject();
		}

		public void PutPlayer(int id, JsonObject state)
		{
			File.WriteAllText(Path.Combine(m_players, id + ".json"), state.ToJsonString());
		}

		// Every attack kept, oldest first.
		public List<JsonObject> Attacks()
		{
			return Directory.GetFiles(m_attacks, "*.json")
				.Select(f => JsonNode.Parse(File.ReadAllText(f)).AsObject())
				.OrderBy(a => (int)a["id"])
				.ToList();
		}

		// A new attack takes the id after the highest one kept.
		public int NextAttackId()
		{
			int last = 0;
			foreach (string file in Directory.GetFiles(m_attacks, "*.json"))
			{
				int id;
				if (int.TryParse(Path.GetFileNameWithoutExtension(file), out id) && id > last)
				{
					last = id;
				}
			}
			return last + 1;
		}

		public void PutAttack(JsonObject attack)
		{
			File.WriteAllText(Path.Combine(m_attacks, (int)attack["id"] + ".json"), attack.ToJsonString());
		}

		public void PutReplay(int id, string data)
		{
			File.WriteAllText(Path.Combine(m_replays, id + ".txt"), data);
		}

		// The replay's data as the attacker sent it, or null.
		public string Replay(int id)
		{
			string file = Path.Combine(m_replays, id + ".txt");
			return File.Exists(file) ? File.ReadAllText(file) : null;
		}
	}
}
