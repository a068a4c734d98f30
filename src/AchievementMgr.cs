using System;
using System.Collections.Generic;

/// <summary>
/// Holds the player's achievements, built from the game configuration by Init. Progress comes from
/// the lifetime stats; only the claimed tier counts are saved (the Achievement blob). Saved data may
/// arrive before or after Init.
/// </summary>
public class AchievementMgr
{
	public static AchievementMgr instance;

	public List<Achievement> achievements = new List<Achievement>();

	private Dictionary<string, object> m_savedData;

	public void Init(List<AchievementConfig> configs)
	{
		achievements.Clear();
		foreach (AchievementConfig config in configs)
		{
			achievements.Add(new Achievement(config));
		}
		ApplySavedData();
	}

	/// <summary>
	/// Called when a lifetime stat changes. A streak's permanent counter is raised to the running
	/// streak, and a tier reached by this change is announced.
	/// </summary>
	public void UpdateAchievementsByCounter(TagEnum stat)
	{
		PlayerModel pm = Main.GetInstance().pm;
		foreach (Achievement ach in achievements)
		{
			if (!ach.UsesCounter(stat))
				continue;

			AchievementConfig config = ach.GetConfig();
			if (config.isStreak && pm.GetLifetimeQuestStat(config.streakTempCounter) > pm.GetLifetimeQuestStat(config.streakPermanentCounter))
			{
				pm.SetLifetimeQuestStat(config.streakPermanentCounter, pm.GetLifetimeQuestStat(config.streakTempCounter));
			}

			int reached = ach.GetNumTiersReached();
			if (reached > ach.m_numReached)
			{
				ach.m_numReached = reached;
				GlobalMessage.Add(ach.GetDisplayTitle() + " - " + Main.GetInstance().miscMessagesMgr.GetWithLoc("achievement_completed_label"));
			}
		}
	}

	/// <summary>
	/// Tiers completed over all achievements, claimed or not.
	/// </summary>
	public int GetNumCompleted()
	{
		int count = 0;
		foreach (Achievement ach in achievements)
		{
			count += ach.GetNumTiersCompleted();
		}
		return count;
	}

	/// <summary>
	/// Tiers over all achievements.
	/// </summary>
	public int GetTotalAvailable()
	{
		int count = 0;
		foreach (Achievement ach in achievements)
		{
			count += ach.GetMaxNumTiers();
		}
		return count;
	}

	public bool AchievementReadyToBeClaimed()
	{
		foreach (Achievement ach in achievements)
		{
			if (ach.GetCurrentTier().CanClaimReward())
				return true;
		}
		return false;
	}

	public object GetSaveObject()
	{
		Dictionary<string, object> node = new Dictionary<string, object>();
		foreach (Achievement ach in achievements)
		{
			node[ach.GetConfig().name.ToString()] = ach.m_numClaimed;
		}
		return node;
	}

	/// <summary>
	/// A null or unreadable object means no tier was claimed yet.
	/// </summary>
	public void LoadObject(object obj)
	{
		m_savedData = obj as Dictionary<string, object>;
		if (m_savedData == null)
		{
			m_savedData = new Dictionary<string, object>();
		}
		ApplySavedData();
	}

	private void ApplySavedData()
	{
		foreach (Achievement ach in achievements)
		{
			object claimed;
			ach.m_numClaimed = 0;
			if (m_savedData != null && m_savedData.TryGetValue(ach.GetConfig().name.ToString(), out claimed) && claimed != null)
			{
				ach.m_numClaimed = Math.Min(Convert.ToInt32(claimed), ach.GetMaxNumTiers());
			}
			// Tiers already reached when the data arrives are not announced again.
			ach.m_numReached = Main.GetInstance() != null && Main.GetInstance().pm != null ? ach.GetNumTiersReached() : 0;
		}
	}
}
