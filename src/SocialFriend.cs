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

	/// <summary>
	/// Keys are the field names; a missing or null value keeps the default.
	/// </summary>
	public SocialFriend(Dictionary<string, object> data)
	{
		object value;
		if (data.TryGetValue("userId", out value) && value != null) userId = Convert.ToInt32(value);
		if (data.TryGetValue("name", out value) && value != null) name = Convert.ToString(value);
		if (data.TryGetValue("rating", out value) && value != null) rating = Convert.ToInt32(value);
		if (data.TryGetValue("level", out value) && value != null) level = Convert.ToInt32(value);
		if (data.TryGetValue("pictureURL", out value) && value != null) pictureURL = Convert.ToString(value);
		if (data.TryGetValue("allianceName", out value) && value != null) allianceName = Convert.ToString(value);
		if (data.TryGetValue("allianceId", out value) && value != null) allianceId = Convert.ToInt32(value);
	}
}
