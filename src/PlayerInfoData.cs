using System;
using System.Collections.Generic;

/// <summary>
/// Profile summary of a player, shown by PlayerInfoWinController. The local player regenerates it
/// from the home model and world (GeneratePlayerInfo) and saves it inside the model blob, so other
/// players read it back with LoadObject. economy, defense and army are fractions from 0 to 1.
/// </summary>
public class PlayerInfoData
{
	public string name = string.Empty;
	public TagEnum nation = TagEnum.DEFAULT;
	public int level = 1;
	public int age = 1;
	public int league = -1;
	public int division = -1;
	public int medals;
	public string allianceName = string.Empty;
	public string allianceCrestString = string.Empty;
	public int xpTowardsNextLevel;
	public int xpForNextLevel;
	public float economy;
	public float defense;
	public float army;
	public List<TagEnum> wonders = new List<TagEnum>();

	public void GeneratePlayerInfo()
	{
		Main main = Main.GetInstance();
		PlayerModel pm = main.pm;

		name = pm.id.name;
		nation = pm.GetNation();
		level = pm.GetLevel();
		age = pm.GetAge();
		league = pm.GetLeague().id;
		division = pm.GetLeague().division;
		// The cast truncates any fraction of the rating.
		medals = (int)main.psm.rating;
		string alliance = Util.UnicodeUnEscape(pm.GetAllianceName());
		// Kept non-null so the save always holds a string.
		allianceName = alliance == null ? string.Empty : alliance;
		allianceCrestString = pm.GetAllianceCrestIcon();
		xpTowardsNextLevel = pm.GetXPTowardsNextLevel();
		xpForNextLevel = pm.GetXPForNextLevel();

		// Each value is maxed over total for this player's buildings. For example, 3 maxed of 4
		// economic buildings gives 0.75.
		economy = GetMaxedFraction(TagEnum.economic_building);
		defense = GetMaxedFraction(TagEnum.defensive_building);
		army = GetMaxedFraction(TagEnum.military_building);

		wonders.Clear();
		foreach (EntityController ec in main.tagQuery.Get(TagEnum.wonder))
		{
			// Only this player's constructed wonders are listed, each id once even if several are
			// built.
			if (ec.pm == pm && ec.IsConstructed() && !wonders.Contains(ec.entityId))
			{
				wonders.Add(ec.entityId);
			}
		}
	}

	/// <summary>
	/// Share of the player's buildings with this tag that are fully upgraded for the current age;
	/// 0 with none built.
	/// </summary>
	private static float GetMaxedFraction(TagEnum category)
	{
		int total = 0;
		int maxed = 0;
		foreach (EntityController ec in Main.GetInstance().tagQuery.Get(category))
		{
			// The tag query also returns other players' entities; only the local player's are
			// counted.
			if (ec.pm != Main.GetInstance().pm)
				continue;
			total++;
			if (ec.AtMaxUpgrades())
				maxed++;
		}
		return total == 0 ? 0f : (float)maxed / (float)total;
	}

	public object GetSaveObject()
	{
		Dictionary<string, object> node = new Dictionary<string, object>();
		node["name"] = name;
		node["nation"] = Tag.GetStringFromTag(nation);
		node["level"] = level;
		node["age"] = age;
		node["league"] = league;
		node["division"] = division;
		node["medals"] = medals;
		node["allianceName"] = allianceName;
		node["allianceCrestString"] = allianceCrestString;
		node["xpTowardsNextLevel"] = xpTowardsNextLevel;
		node["xpForNextLevel"] = xpForNextLevel;
		node["economy"] = economy;
		node["defense"] = defense;
		node["army"] = army;
		List<string> wonderNames = new List<string>();
		foreach (TagEnum wonder in wonders)
		{
			wonderNames.Add(Tag.GetStringFromTag(wonder));
		}
		// Stored as tag names. LoadObject takes any IEnumerable, so an array or a list reads back.
		node["wonders"] = wonderNames.ToArray();
		return node;
	}

	/// <summary>
	/// Missing keys keep their current values.
	/// </summary>
	public void LoadObject(object obj)
	{
		// Anything but a dictionary leaves every field unchanged.
		Dictionary<string, object> root = obj as Dictionary<string, object>;
		if (root == null)
			return;

		if (root.ContainsKey("name")) name = Convert.ToString(root["name"]);
		if (root.ContainsKey("nation")) nation = Tag.GetTagFromString(Convert.ToString(root["nation"]));
		if (root.ContainsKey("level")) level = Convert.ToInt32(root["level"]);
		if (root.ContainsKey("age")) age = Convert.ToInt32(root["age"]);
		if (root.ContainsKey("league")) league = Convert.ToInt32(root["league"]);
		if (root.ContainsKey("division")) division = Convert.ToInt32(root["division"]);
		if (root.ContainsKey("medals")) medals = Convert.ToInt32(root["medals"]);
		if (root.ContainsKey("allianceName")) allianceName = Convert.ToString(root["allianceName"]);
		if (root.ContainsKey("allianceCrestString")) allianceCrestString = Convert.ToString(root["allianceCrestString"]);
		if (root.ContainsKey("xpTowardsNextLevel")) xpTowardsNextLevel = Convert.ToInt32(root["xpTowardsNextLevel"]);
		if (root.ContainsKey("xpForNextLevel")) xpForNextLevel = Convert.ToInt32(root["xpForNextLevel"]);
		// Convert.ToSingle accepts any boxed numeric type, such as a double.
		if (root.ContainsKey("economy")) economy = Convert.ToSingle(root["economy"]);
		if (root.ContainsKey("defense")) defense = Convert.ToSingle(root["defense"]);
		if (root.ContainsKey("army")) army = Convert.ToSingle(root["army"]);
		// The list is replaced only when the key holds an enumerable; otherwise the old wonders
		// stay.
		if (root.ContainsKey("wonders") && root["wonders"] is System.Collections.IEnumerable)
		{
			wonders.Clear();
			foreach (object wonder in (System.Collections.IEnumerable)root["wonders"])
			{
				wonders.Add(Tag.GetTagFromString(Convert.ToString(wonder)));
			}
		}
	}
}
