using System;
using System.Collections.Generic;

/// <summary>
/// Data class for clan members, use to define a clan member and load one from saved data.
/// </summary>
public class ClanMember
{
	public Clan2 clan;
	public PlayerID id;
	public String rank;
	public int level;
	public int xp;
	public int rating = 0;
	public int assistGiven = 0;
	public int assistReceived = 0;

	public ClanMember()
	{
		// Created here so LoadData can set its name straight away.
		id = new PlayerID();

		rank = "Member";
		level = 0;
		xp = 0;
		rating = 0;
		assistGiven = 0;
		assistReceived = 0;
	}

	public object GetSaveData()
	{
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict["name"] = id.name;
		return dict;
	}

	public void LoadData(object obj)
	{
		if (obj == null)
		{
			// Null data keeps the defaults.
			return;
		}
        
		Dictionary<string, object> dict = obj as Dictionary<string, object>;
		// Only the name is loaded. Any object that is not this dictionary type makes dict null,
		// and this line then throws.
		id.name = (string) dict["name"];
	}
}
