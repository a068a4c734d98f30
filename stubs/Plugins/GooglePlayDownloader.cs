// Stand-in for the expansion-file (OBB) plugin GooglePlayDownloader: the expansion folder is "obb" under the
// engine's persistent data path, and the main OBB path is the first main.*.obb file in it, or null.
using System.IO;

public static class GooglePlayDownloader
{
	public static string GetExpansionFilePath() { return Path.Combine(UnityEngine.Application.persistentDataPath, "obb"); }
	public static string GetMainOBBPath(string expansionFilePath)
	{
		if (expansionFilePath == null || !Directory.Exists(expansionFilePath)) return null;
		string[] files = Directory.GetFiles(expansionFilePath, "main.*.obb");
		return files.Length > 0 ? files[0] : null;
	}
}
