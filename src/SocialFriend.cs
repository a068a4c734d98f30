using System;
using System.Collections.Generic;

/// <summary>
/// A friend row from the server's friend search. level holds the friend's XP (callers turn it into a
/// level with PlayerModel.GetLevel); allianceId is -1 for a friend outside any alliance.
/// </summary>
public class SocialFriend
{
	public int userId = -1;
	public string name = string.Empty;
	public int rating;
	public int level;
	public string pictureURL = string.Empty;
	public string allianceName = string.Empty;
	public int allianceId = -1;

	public SocialFriend(Dictionary<string, object> data)
	{
		userId = GetInt(data, -1, "userId", "user_id", "id");
		name = GetString(data, "name");
		rating = GetInt(data, 0, "rating");
		level = GetInt(data, 0, "level", "xp");
		pictureURL = GetString(data, "pictureURL", "picture_url");
		allianceName = GetString(data, "allianceName", "alliance_name");
		allianceId = GetInt(data, -1, "allianceId", "alliance_id", "clanId");
	}

	private static object Find(Dictionary<string, object> data, string[] keys)
	{
		foreach (string key in keys)
		{
			object value;
			if (data.TryGetValue(key, out value) && value != null)
				return value;
		}
		return null;
	}

	private static int GetInt(Dictionary<string, object> data, int fallback, params string[] keys)
	{
		object value = Find(data, keys);
		return value == null ? fallback : Convert.ToInt32(value);
	}

	private static string GetString(Dictionary<string, object> data, params string[] keys)
	{
		object value = Find(data, keys);
		return value == null ? string.Empty : Convert.ToString(value);
	}
}
