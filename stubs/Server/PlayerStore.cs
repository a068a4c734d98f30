// Stand-in for the game server's player storage: one folder a player under <data>/players/<id>/, a file a blob
// (<blobType>.json, the blob's JSON as the client sent it) and objects/<uniqueId>.json for the world's objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LocalServer
{
	public class PlayerStore
	{
		// The blob type the client saves world objects under; the login names them "objects".
		public const string ObjectType = "object";

		readonly string m_players;

		public PlayerStore(string dataFolder)
		{
			m_players = Path.Combine(dataFolder, "players");
			Directory.CreateDirectory(m_players);
		}

		string PlayerFolder(int id)
		{
			return Path.Combine(m_players, id.ToString());
		}

		string ObjectsFolder(int id)
		{
			return Path.Combine(PlayerFolder(id), "objects");
		}

		string BlobFile(int id, string type)
		{
			return Path.Combine(PlayerFolder(id), type + ".json");
		}

		public bool Exists(int id)
		{
			return id > 0 && Directory.Exists(PlayerFolder(id));
		}

		// A new player takes the id after the highest one kept.
		public int Create()
		{
			int last = 0;
			foreach (string dir in Directory.GetDirectories(m_players))
			{
				int id;
				if (int.TryParse(Path.GetFileName(dir), out id) && id > last)
				{
					last = id;
				}
			}
			Directory.CreateDirectory(PlayerFolder(last + 1));
			return last + 1;
		}

		// insert and update both keep the latest data; the client's objects are keyed by uniqueId, its other
		// blobs by type alone (it always sends blobKey 0 for them).
		public void Put(int id, string type, string key, string data)
		{
			if (type == ObjectType)
			{
				Directory.CreateDirectory(ObjectsFolder(id));
				File.WriteAllText(Path.Combine(ObjectsFolder(id), key + ".json"), data);
			}
			else
			{
				Directory.CreateDirectory(PlayerFolder(id));
				File.WriteAllText(BlobFile(id, type), data);
			}
		}

		public void Delete(int id, string type, string key)
		{
			File.Delete(type == ObjectType ? Path.Combine(ObjectsFolder(id), key + ".json") : BlobFile(id, type));
		}

		public void DeleteAll(int id, string type)
		{
			if (type == ObjectType)
			{
				if (Directory.Exists(ObjectsFolder(id)))
				{
					Directory.Delete(ObjectsFolder(id), true);
				}
			}
			else
			{
				File.Delete(BlobFile(id, type));
			}
		}

		// The blob's JSON, or null when none is kept.
		public string Get(int id, string type)
		{
			string file = BlobFile(id, type);
			return File.Exists(file) ? File.ReadAllText(file) : null;
		}

		// Every blob but the objects, by type.
		public Dictionary<string, string> Blobs(int id)
		{
			Dictionary<string, string> blobs = new Dictionary<string, string>();
			if (Directory.Exists(PlayerFolder(id)))
			{
				foreach (string file in Directory.GetFiles(PlayerFolder(id), "*.json").OrderBy(f => f, StringComparer.Ordinal))
				{
					blobs[Path.GetFileNameWithoutExtension(file)] = File.ReadAllText(file);
				}
			}
			return blobs;
		}

		// The objects as (uniqueId, entity JSON), in uniqueId order.
		public List<KeyValuePair<string, string>> Objects(int id)
		{
			List<KeyValuePair<string, string>> objects = new List<KeyValuePair<string, string>>();
			if (Directory.Exists(ObjectsFolder(id)))
			{
				foreach (string file in Directory.GetFiles(ObjectsFolder(id), "*.json"))
				{
					objects.Add(new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file)));
				}
			}
			return objects.OrderBy(o => long.TryParse(o.Key, out long n) ? n : long.MaxValue).ThenBy(o => o.Key, StringComparer.Ordinal).ToList();
		}
	}
}
