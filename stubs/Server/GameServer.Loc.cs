// The server stand-in's language files: the login names the newest one it keeps for the client's language
// (loc_filename) when the client's copy is older, and GET Loc/<branch>/<language>/<name>.csv.gz, the download the
// client makes from its CDN hosts (pointed here by the player's -hosts), serves it gzipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace LocalServer
{
	public partial class GameServer
	{
		// Loc/<language>/<name>.csv beside the program, the first line of each its version.
		static string LocFolder(string language)
		{
			return Path.Combine(AppContext.BaseDirectory, "Loc", language);
		}

		static int LocVersion(string file)
		{
			int version;
			using (StreamReader reader = new StreamReader(file))
			{
				return int.TryParse(reader.ReadLine(), out version) ? version : 0;
			}
		}

		// The login's loc_filename: the newest file kept for the language sent, if newer than the client's loc_version.
		string LocFileFor(Request req)
		{
			string language;
			int clientVersion;
			if (!req.Body.StartsWith("data="))
			{
				return null;
			}
			using (JsonDocument body = JsonDocument.Parse(FormData(req)))
			{
				JsonElement e;
				language = body.RootElement.TryGetProperty("language", out e) ? e.GetString() : null;
				clientVersion = body.RootElement.TryGetProperty("loc_version", out e) ? e.GetInt32() : 0;
			}
			if (string.IsNullOrEmpty(language) || language.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Directory.Exists(LocFolder(language)))
			{
				return null;
			}
			string newest = null;
			int newestVersion = clientVersion;
			foreach (string file in Directory.GetFiles(LocFolder(language), "*.csv"))
			{
				int version = LocVersion(file);
				if (version > newestVersion)
				{
					newest = Path.GetFileNameWithoutExtension(file);
					newestVersion = version;
				}
			}
			return newest;
		}

		// GET Loc/<branch>/<language>/<name>.csv.gz: the kept file, gzipped; 404 for one not kept.
		bool TryLoc(Request req, List<string> parts, out string reply)
		{
			reply = null;
			if (parts.Count != 4 || parts[0] != "Loc" || req.Method != "GET" || !parts[3].EndsWith(".csv.gz"))
			{
				return false;
			}
			string name = parts[3].Substring(0, parts[3].Length - ".gz".Length);
			string file = Path.Combine(LocFolder(parts[2]), name);
			if (parts[2].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
			{
				req.Status = 404;
				req.Did = "no language file " + parts[2] + "/" + name;
				reply = "";
				return true;
			}
			MemoryStream zipped = new MemoryStream();
			using (GZipStream gz = new GZipStream(zipped, CompressionLevel.Optimal, true))
			{
				byte[] raw = File.ReadAllBytes(file);
				gz.Write(raw, 0, raw.Length);
			}
			req.Bytes = zipped.ToArray();
			req.Did = "language file " + parts[2] + "/" + name;
			reply = "";
			return true;
		}
	}
}
