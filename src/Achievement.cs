using System;
using System.Collections.Generic;

/// <summary>
/// One achievement and its tiers. Progress is read live from the player's lifetime stat (for a
/// streak, the best of the running and the permanent counter). Tiers are claimed in order; the
/// current tier is the first unclaimed one, or the last tier once all are claimed.
/// </summary>
public class Achievement
{
	/// <summary>
	/// One tier of an achievement; only the current tier can be claimed, once the progress reaches
	/// its amount.
	/// </summary>
	public class Tier
	{
		private Achievement m_achievement;
		private AchievementTierConfig m_config;
		private int m_index;

		public Tier(Achievement achievement, AchievementTierConfig config, int index)
		{
			m_achievement = achievement;
			m_config = config;
			m_index = index;
		}

		public string GetDescription()
		{
			string text = LocMgr.instance.Get(null, m_config.descriptionID);
			return text == null ? m_config.description : string.Format(text, NumericFormatter.ToDelimitedString(m_config.amount));
		}

		public List<DeltaConfig> GetRewards()
		{
			return m_config.persistentPlayerDeltas;
		}

		public int GetTotalAmount()
		{
			return m_config.amount;
		}

		public int GetCurrentAmount()
		{
			return Math.Min(m_achievement.GetProgress(), m_config.amount);
		}

		public bool CanClaimReward()
		{
			return m_index == m_achievement.m_numClaimed && m_achievement.GetProgress() >= m_config.amount;
		}

		/// <summary>
		/// Grants the tier's rewards to the player, as quest rewards are granted, and moves on to
		/// the next tier. Does nothing when the tier cannot be claimed.
		/// </summary>
		public void ClaimReward()
		{
			if (!CanClaimReward())
			{
				return;
			}

			PlayerModel pm = Main.GetInstance().pm;
			string rewardText = m_achievement.GetDisplayTitle();
			foreach (DeltaConfig reward in GetRewards())
			{
				pm.SimAdd(reward.tag, reward.GetAmount());
				if (reward.tag != TagEnum.XP)
				{
					rewardText += " " + NumericFormatter.ToDelimitedString(reward.GetAmount()) + UIMarkup.GetResourceTextIcon(reward.tag);
				}
			}
			m_achievement.m_numClaimed++;
			GlobalMessage.Add(rewardText);
		}
	}

	private AchievementConfig m_config;
	private List<Tier> m_tiers = new List<Tier>();
	internal int m_numClaimed = 0;
	internal int m_numReached = 0;

	public Achievement(AchievementConfig config)
	{
		m_config = config;
		for (int i = 0; i < config.tiers.Count; i++)
		{
			m_tiers.Add(new Tier(this, config.tiers[i], i));
		}
	}

	public AchievementConfig GetConfig()
	{
		return m_config;
	}

	public string GetDisplayTitle()
	{
		return LocMgr.instance.Get(m_config.displayName, m_config.displayNameID);
	}

	public int GetMaxNumTiers()
	{
		return m_tiers.Count;
	}

	/// <summary>
	/// Tiers completed, that is reached, whether their reward is claimed yet or not: the window's
	/// stars and count, and the HUD button that appears once a first tier is done.
	/// </summary>
	public int GetNumTiersCompleted()
	{
		return GetNumTiersReached();
	}

	public Tier GetCurrentTier()
	{
		return m_tiers[Math.Min(m_numClaimed, m_tiers.Count - 1)];
	}

	public bool UsesCounter(TagEnum stat)
	{
		return stat == m_config.lifetimeStat
			|| (m_config.isStreak && (stat == m_config.streakTempCounter || stat == m_config.streakPermanentCounter));
	}

	private int GetProgress()
	{
		PlayerModel pm = Main.GetInstance().pm;
		if (pm == null)
		{
			return 0;
		}
		if (m_config.isStreak)
		{
			return Math.Max(pm.GetLifetimeQuestStat(m_config.streakTempCounter), pm.GetLifetimeQuestStat(m_config.streakPermanentCounter));
		}
		return pm.GetLifetimeQuestStat(m_config.lifetimeStat);
	}

	/// <summary>
	/// Number of tiers whose amount the progress has reached, claimed or not.
	/// </summary>
	public int GetNumTiersReached()
	{
		int progress = GetProgress();
		int reached = 0;
		foreach (AchievementTierConfig tier in m_config.tiers)
		{
			if (progress >= tier.amount)
				reached++;
		}
		return reached;
	}
}
