// Stand-in for the game server's social storage: alliances, their chat channels, players' mailboxes, chat users,
// device link codes and network ids, raid maps, one JSON file a record under <data>/social/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace LocalServer
{
	public class SocialStore
	{
		readonly string m_root;

		public SocialStore(string dataFolder)
		{
			m_root = Path.Combine(dataFolder, "social");
			Directory.CreateDirectory(m_root);
		}

		string FileOf(string name)
		{
			return Path.Combine(m_root, name.Replace('/', Path.DirectorySeparatorChar) + ".json");
		}

		// A record by name ("alliances/3", "channels/3", "mail/5", "links" …), or null when none is kept.
		public JsonNode Load(string name)
		{
			string file = FileOf(name);
			return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
		}

		public JsonObject LoadObject(string name)
		{
			return Load(name) as JsonObject ?? new JsonObject();
		}

		public void Save(string name, JsonNode value)
		{
			string file = FileOf(name);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, value.ToJsonString());
		}

		public void Delete(string name)
		{
			File.Delete(FileOf(name));
		}

		// The names of the records in a folder ("alliances" gives "alliances/1", "alliances/2" …), in number order.
		public List<string> List(string folder)
		{
			string dir = Path.Combine(m_root, folder);
			if (!Directory.Exists(dir))
			{
				return new List<string>();
			}
			return Directory.GetFiles(dir, "*.json").Select(Path.GetFileNameWithoutExtension)
				.OrderBy(n => long.TryParse(n, out long v) ? v : long.MaxValue).ThenBy(n => n, StringComparer.Ordinal)
				.Select(n => folder + "/" + n).ToList();
		}

		// The next free number in a counter record.
		public int Next(string counter)
		{
			JsonObject counters = LoadObject("counters");
			int next = (counters[counter] == null ? 0 : (int)counters[counter]) + 1;
			counters[counter] = next;
			Save("counters", counters);
			return next;
		}
	}
}
