/*
 * Keeps three difficulty pools of timed quests, each mapping a quest tag to a timestamp: a
 * negative value means the quest has never run, and any other value is the time from which it may
 * be offered again. Init sorts the configured quests into the pools in random order and keeps any
 * timestamps already put there by the Load*Data methods, so loading must come before Init for
 * saved times to survive. FindNewTimedQuest picks a pool from a score that CompletedTimedQuest
 * raises and FailedTimedQuest lowers, takes the first ready quest in it and writes that quest's
 * next time back into the pool.
 */
using UnityEngine;
using System.Collections.Generic;
using TagDictionary = System.Collections.Generic.Dictionary<TagEnum, double>;

public class TimedQuestMgr
{
	/// <summary>
	/// Score thresholds: 0 to 2 points draw from the easy pool, 3 to 5 from medium, and 6 or more
	/// from hard.
	/// </summary>
	static int m_mediumThreshhold = 3;
	static int m_hardThreshhold = 6;

	TagDictionary m_easyTimedQuests;
	TagDictionary m_mediumTimedQuests;
	TagDictionary m_hardTimedQuests;

	/// <summary>
	/// Raised by one per completion and lowered by one per failure, never going below zero.
	/// </summary>
	int m_timedQuestCompletedPoints;

	//Instancing
	static TimedQuestMgr m_instance;
	
	public TimedQuestMgr()
	{
		m_easyTimedQuests = new TagDictionary(TagEnumComparer.Instance);
		m_mediumTimedQuests = new TagDictionary(TagEnumComparer.Instance);
		m_hardTimedQuests = new TagDictionary(TagEnumComparer.Instance);
		m_timedQuestCompletedPoints = 0;
	}


	//DOUBLES BEING CASTED TO INTS BUG FIX CODE

	public void TryToFixDoublesCastedToInts()
	{
		FixDoubleCast(m_easyTimedQuests);
		FixDoubleCast(m_mediumTimedQuests);
		FixDoubleCast(m_hardTimedQuests);
	}

	/// <summary>
	/// Adds 0.05 to every positive timestamp within 0.01 of a whole number and leaves negative
	/// sentinels alone. Keys are gathered first and changed in a second loop because changing a
	/// Dictionary while enumerating it throws. Example: 1500.0 differs by 0 and becomes 1500.05,
	/// while 1500.5 differs by 0.5 and is kept.
	/// </summary>
	private void FixDoubleCast(TagDictionary dic)
	{
		List<TagEnum> completedQuests = new List<TagEnum>();

		foreach(KeyValuePair<TagEnum, double> pair in dic)
		{
			if(pair.Value > 0f)
			{
				double diff = System.Math.Abs(System.Convert.ToDouble(System.Convert.ToInt32(pair.Value)) - pair.Value);

				if(diff < 0.01f)
				{
					completedQuests.Add(pair.Key);
				}
			}
		}

		foreach(TagEnum key in completedQuests)
		{
			dic[key] += 0.05f;
		}
	}
	//END CODE


	public double GetStartTime(TagEnum questName)
	{
		// Pools are searched easy, then medium, then hard, and the first hit wins. It returns
		// -1.001, the never-run value, when the tag is in no pool.
		if(m_easyTimedQuests.ContainsKey(questName))
		{
			return m_easyTimedQuests[questName];
		}

		if(m_mediumTimedQuests.ContainsKey(questName))
		{
			return m_mediumTimedQuests[questName];
		}

		if(m_hardTimedQuests.ContainsKey(questName))
		{
			return m_hardTimedQuests[questName];
		}

		return -1.001;
	}
	

	/// <summary>
	/// Assigned from outside, so it stays null until some caller sets it.
	/// </summary>
	public static TimedQuestMgr instance
	{
		get
		{
			return m_instance;
		}
		set
		{
			m_instance = value;
		}
	}

	public void Reset()
	{
		m_easyTimedQuests.Clear();
		m_mediumTimedQuests.Clear();
		m_hardTimedQuests.Clear();
		m_timedQuestCompletedPoints = 0;
	}

	/// <summary>
	/// Builds a Quest from each config to read its type and difficulty, and registers
	/// lifetime_stat_delta quests with QuestMgr along the way. Quests of any other difficulty are
	/// dropped, and so are tags in the old pools that no config names.
	/// </summary>
	public void Init(Dictionary<TagEnum, QuestConfig> configs)
	{
		m_timedQuestCompletedPoints = 0;

		List<TagEnum> easyList = new List<TagEnum>();
		List<TagEnum> mediumList = new List<TagEnum>();
		List<TagEnum> hardList = new List<TagEnum>();

		//Sort all timed quests into their proper bucket
		foreach(QuestConfig config in configs.Values)
		{
			Quest temp = new Quest();
			temp.Init(config);

			// If the quest is for converting stats, initalize the data
			if( temp.GetQuestType() == "lifetime_stat_delta" )
				QuestMgr.instance.AddLifetimeStatDeltaData(temp);


			switch(temp.GetQuestDifficulty())
			{
				case TagEnum.easy_quest:
					easyList.Add(temp.config.name);
				break;

				case TagEnum.medium_quest:
					mediumList.Add(temp.config.name);
				break;

				case TagEnum.hard_quest:
					hardList.Add(temp.config.name);
				break;

				default:
				break;
			}
		}

		// Each call reads the current pool before it is replaced, which is how earlier loaded
		// timestamps carry over.
		m_easyTimedQuests = RandomizeQuestList(easyList, TagEnum.easy_quest);
		m_mediumTimedQuests = RandomizeQuestList(mediumList, TagEnum.medium_quest);
		m_hardTimedQuests = RandomizeQuestList(hardList, TagEnum.hard_quest);
	}

	/// <summary>
	/// Returns the live pool, not a copy.
	/// </summary>
	public TagDictionary GetEasySaveData()
	{
		return m_easyTimedQuests;
	}

	public TagDictionary GetMediumSaveData()
	{
		return m_mediumTimedQuests;
	}

	public TagDictionary GetHardSaveData()
	{
		return m_hardTimedQuests;
	}

	/// <summary>
	/// Inserts or overwrites, so the last load of a tag wins.
	/// </summary>
	public void LoadEasyData(TagEnum questName, double timeStamp)
	{
		if(m_easyTimedQuests.ContainsKey(questName))
		{
			m_easyTimedQuests[questName] = timeStamp;
		}
		else
		{
			m_easyTimedQuests.Add(questName, timeStamp);
		}
	}

	public void LoadMediumData(TagEnum questName, double timeStamp)
	{
		if(m_mediumTimedQuests.ContainsKey(questName))
		{
			m_mediumTimedQuests[questName] = timeStamp;
		}
		else
		{
			m_mediumTimedQuests.Add(questName, timeStamp);
		}
	}

	public void LoadHardData(TagEnum questName, double timeStamp)
	{
		if(m_hardTimedQuests.ContainsKey(questName))
		{
			m_hardTimedQuests[questName] = timeStamp;
		}
		else
		{
			m_hardTimedQuests.Add(questName, timeStamp);
		}
	}

	/// <summary>
	/// Repeatedly draws a random tag, copies its timestamp from the pool matching diff (or -1.001
	/// if absent), and removes it from the list, which ends up empty. The draw order is the
	/// insertion order that FindAvailableTimedQuest later scans.
	/// </summary>
	TagDictionary RandomizeQuestList(List<TagEnum> questList, TagEnum diff)
	{
		TagDictionary saveData = new TagDictionary();

		while(questList.Count > 0)
		{
			int randomElement = Util.RandomRange(0, questList.Count);
			double startTime = -1.001;

			switch(diff)
			{
				case TagEnum.easy_quest:
				if(m_easyTimedQuests.ContainsKey(questList[randomElement]))
				{
					startTime = m_easyTimedQuests[questList[randomElement]];
				}
				break;

				case TagEnum.medium_quest:
				if(m_mediumTimedQuests.ContainsKey(questList[randomElement]))
				{
					startTime = m_mediumTimedQuests[questList[randomElement]];
				}
				break;

				case TagEnum.hard_quest:
				if(m_hardTimedQuests.ContainsKey(questList[randomElement]))
				{
					startTime = m_hardTimedQuests[questList[randomElement]];
				}
				break;

				default:
				break;
			}

			saveData[questList[randomElement]] = startTime;
			questList.RemoveAt(randomElement);
		}

		return saveData;
	}

	/// <summary>
	/// Only the config is set, and Init is not called on this Quest.
	/// </summary>
	public Quest CreateTimedQuestByConfig(TagEnum questName)
	{
		return new Quest
		{
			config = QuestConfig.GetTimed(questName)
		};
	}

	public int GetCompletedPoints()
	{
		return m_timedQuestCompletedPoints;
	}
	
	public void SetCompletedPoints(int completedPoints)
	{
		m_timedQuestCompletedPoints = completedPoints;
	}

	public void CompletedTimedQuest()
	{
		m_timedQuestCompletedPoints++;
		QuestMgr.AddLifetimeStat(TagEnum.timed_quests_completed, 1);
	}

	/// <summary>
	/// Example: at 6 points quests come from hard; one failure drops the score to 5, so the next
	/// quest comes from medium.
	/// </summary>
	public void FailedTimedQuest()
	{
		m_timedQuestCompletedPoints--;

		if(m_timedQuestCompletedPoints < 0)
		{
			m_timedQuestCompletedPoints = 0;
		}
	}

	/// <summary>
	/// Only the pool chosen by the score is searched. If nothing there is ready, the method returns
	/// null rather than trying another tier.
	/// </summary>
	public Quest FindNewTimedQuest()
	{
		Quest temp = null;

		if(m_timedQuestCompletedPoints >= m_hardThreshhold)
		{
			TagEnum chosen = FindAvailableTimedQuest(m_hardTimedQuests);

			if(chosen != TagEnum.NULL)
			{
				temp = CreateTimedQuestByConfig(chosen);
				// The returned end time becomes the quest's timestamp, so the quest stays
				// unavailable until Main.getTime() reaches it.
				m_hardTimedQuests[chosen] = temp.SetStartTimeAndGetEndTime();
				temp.ResetMedalStartCount();
			}
		}
		else if(m_timedQuestCompletedPoints >= m_mediumThreshhold)
		{
			TagEnum chosen = FindAvailableTimedQuest(m_mediumTimedQuests);

			if(chosen != TagEnum.NULL)
			{
				temp = CreateTimedQuestByConfig(chosen);
				m_mediumTimedQuests[chosen] = temp.SetStartTimeAndGetEndTime();
				temp.ResetMedalStartCount();
			}
		}
		else
		{
			TagEnum chosen = FindAvailableTimedQuest(m_easyTimedQuests);

			if(chosen != TagEnum.NULL)
			{
				temp = CreateTimedQuestByConfig(chosen);
				m_easyTimedQuests[chosen] = temp.SetStartTimeAndGetEndTime();
				temp.ResetMedalStartCount();
			}
		}

		if(temp != null)
		{
			temp.PopulateStartingAmounts();

			// Only the first timed quest ever found sets this flag and starts the timed_quest
			// rail.
			if(Main.GetInstance().pm.GetLifetimeQuestStat(TagEnum.ftue_first_timed_quest) == 0)
			{
				QuestMgr.SetLifetimeStat(TagEnum.ftue_first_timed_quest, 1);
				RailsMgr.Instance.Go("timed_quest", true);
			}	
		}

		return temp;
	}

	public bool IsTimedQuestValid(TagEnum questName)
	{
		return Main.gameConfig.timedQuests.ContainsKey(questName);
	}

	//Find the next timed quest
	public TagEnum FindAvailableTimedQuest(TagDictionary timedQuests)
	{
		// Returns the first entry that is not the last completed quest, whose timestamp is
		// negative or not in the future, that is not NULL and that passes QuestMgr's availability
		// check. TagEnum.NULL means nothing qualified.
		foreach(KeyValuePair<TagEnum, double> pair in timedQuests)
		{
			if (pair.Key == QuestMgr.instance.m_lastQuestCompleted)
			{
				// Check the next Timed Quest (if there is one) so player won't get two in a row
				continue;
			}

			//Check to see if that quest is ready to go
			if(pair.Value < 0 || pair.Value <= Main.getTime())
			{
				//Check to see if quest isn't a negative one (NULL tags) and if the quest requirements are met
				if(pair.Key != TagEnum.NULL && QuestMgr.instance.IsQuestAvailable(QuestConfig.GetTimed(pair.Key)))
				{
					return pair.Key;
				}
			}
		}

		return TagEnum.NULL;
	}
}
