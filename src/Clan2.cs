/*
 * Holds a clan's settings, fills them from a server dictionary, writes them out for saving, and
 * forwards saves and member additions to the server obtained from Main. For raid map access it
 * builds a fresh ClanRaidMapModel from this clan's id and raid map name, and hands the model back
 * only after its asynchronous load finishes.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Data class for a clan, holds its settings and handles saving it and its raid map.
/// </summary>
public class Clan2
{
	public int clanId;
	public int ownerId;
	public float raidMapProgression;
	public int crest;
	public int memberCount;
	public int rating;
	public int ratingRequirement;
	public String raidMap = string.Empty;
	public String clanName = "TestAlliance";
	public String motto = string.Empty;
	public String description = string.Empty;
	public String privacy = "PUBLIC";
	public String language = string.Empty;
	public bool clean = true;

	public Clan2()
	{
		ownerId = 0;
	}

	public void AddClanMember(ClanMember member, System.Action<bool> OnComplete)
	{
		Main.GetInstance().GetServer().AddAllianceMember(member.clan.clanId, string.Empty, OnComplete);
	}

	private void InsertOrUpdateRaidMapModel(ClanRaidMapModel model, System.Action OnComplete)
	{
		// Loads the stored copy first. If none exists or it has no blob, the given model is
		// inserted as new; otherwise it is fully saved over the existing one.
		GetRaidMap(delegate(ClanRaidMapModel loadedModel)
		{
			if (loadedModel == null || loadedModel.blob == null)
			{
				model.InsertNew(OnComplete);
			}
			else
			{
				model.FullSave(OnComplete);
			}
		});
	}

	public void InitializeNewRaidMap(string masterRaidMapName, System.Action OnComplete)
	{
	}

	public void GetRaidMap(System.Action<ClanRaidMapModel> OnComplete)
	{
		ClanRaidMapModel model = new ClanRaidMapModel();
		model.clanId = clanId;
		model.raidMap = raidMap;
		model.Load(delegate()
		{
			OnComplete(model);
		});
	}

	public void Save(System.Action<int> OnComplete)
	{
		Main.GetInstance().GetServer().SaveNewAlliance(this, OnComplete);
	}

	public void LoadData(Dictionary<string, object> dict)
	{
		// id, name, crest, motto and privacy are read without a key check, so a dictionary missing
		// any of them throws KeyNotFoundException. The other optional fields keep their current
		// values when absent, except desc, which resets to empty.
		clanId = (int) dict["id"];
		if (dict.ContainsKey("ownerId"))
		{
			ownerId = (int) dict["ownerId"];
		}
		clanName = (string) dict["name"];
		crest = (int) dict["crest"];
		motto = (string) dict["motto"];
		privacy = (string) dict["privacy"];
		if (dict.ContainsKey("ratingRequirement"))
		{
			ratingRequirement = (int) dict["ratingRequirement"];
		}
		if (dict.ContainsKey("rating"))
		{
			rating = (int) dict["rating"];
		}
		if (dict.ContainsKey("language"))
		{
			language = (string) dict["language"];
		}
		if (dict.ContainsKey("clean"))
		{
			clean = (bool) dict["clean"];
		}
		if (dict.ContainsKey("memberCount"))
		{
			memberCount = (int) dict["memberCount"];
		}
		LoadV2Data(dict);
	}

	private void LoadV2Data(Dictionary<string, object> dict)
	{
		if (dict.ContainsKey("desc"))
		{
			description = (string) dict["desc"];
		}
		else
		{
			description = string.Empty;
		}
	}

	public object GetSaveData()
	{
		Dictionary<string, object> dict = new Dictionary<string, object>();
		// These key names differ from the ones LoadData reads (clanId and clanName here, id and
		// name there), and raidMapProgression is stored as a string.
		dict["clanId"] = clanId;
		dict["clanName"] = clanName;
		dict["crest"] = crest;
		dict["raidMap"] = raidMap;
		dict["raidMapProgression"] = raidMapProgression.ToString();
		dict["motto"] = motto;
		dict["desc"] = description;
		dict["ratingRequirement"] = ratingRequirement;
		dict["privacy"] = privacy;
		dict["language"] = language;
		dict["clean"] = clean;
		return dict;
	}
}
