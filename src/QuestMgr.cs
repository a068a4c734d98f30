/*
 * Keeps the player's active quest list of up to three slots filled from the game's quest configs
 * and from TimedQuestMgr, and turns claims and dismissals into rewards, analytics events and
 * saves. One shared instance is reached through the instance property. Init registers
 * lifetime-stat offsets and enables the periodic Update tick, and Start or LoadData fills the
 * slots. Each claim or dismissal removes a quest, records its name and calls TryGettingMoreQuests
 * to refill. The seen-names list keeps TryGettingMoreQuests from offering a config quest twice,
 * while the completed list feeds quest prerequisites. GetSaveData and LoadData round-trip this
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class QuestMgr
{
	/// <summary>
	/// Slot limit used when filling quests; UpdateCurrentQuests logs only once the count exceeds
	/// this plus one.
	/// </summary>
	public const int MAX_CURRENT_QUESTS = 3;
	/// <summary>
	/// Minimum gap, in Main.getTime() units, between two UpdateCurrentQuests calls made from
	/// Update.
	/// </summary>
	private const int UPDATE_TICK_TIME = 1;

	private static QuestMgr m_instance;
	public bool hasStarted;
	private List<QuestProg> m_progressQueue;
	public TagEnum m_lastQuestCompleted;

	/// <summary>
	/// Names of claimed non-timed quests; ArePrereqsCompleted checks "quest" prerequisites against
	/// this list.
	/// </summary>
	private List<TagEnum> m_completedQuests;
	/// <summary>
	/// Every config quest ever offered or restored; TryGettingMoreQuests skips these names, and it
	/// is what gets saved under the "completedQuests" key.
	/// </summary>
	private List<TagEnum> m_seenQuestsNames;
	private List<Quest> m_currentQuests;
	
	/// <summary>
	/// Running total of config amounts per lifetime stat, filled by AddLifetimeStatDeltaData.
	/// </summary>
	Dictionary<TagEnum, int> m_lifeTimeStatDeltaCountersByStatId;
	/// <summary>
	/// Per-quest starting offset within its stat's running total, read by
	/// GetLifetimeStatDeltaFromValue.
	/// </summary>
	Dictionary<TagEnum, int> m_lifeTimeStatDeltaFromValuesByQuestName;

	private bool m_updateStarted = false;
	private double m_lastUpdate = 0.0;

	/// <summary>
	/// Set when LoadData had to fall back to LoadDataFix; the next GetSaveData consumes it.
	/// </summary>
	private bool m_loadExceptionFlag = false;
	/// <summary>
	/// Makes the too-many-quests log fire at most once per manager.
	/// </summary>
	private bool m_tooManyQuestsErrorShown = false;
	
	public QuestMgr()
	{
		m_completedQuests = new List<TagEnum>();
		m_seenQuestsNames = new List<TagEnum>();
		m_currentQuests = new List<Quest>();
		m_progressQueue = new List<QuestProg>();

		m_lifeTimeStatDeltaCountersByStatId = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
		m_lifeTimeStatDeltaFromValuesByQuestName = new Dictionary<TagEnum, int>(TagEnumComparer.Instance);
	}
	
	/// <summary>
	/// Lazily creates the shared manager on first read; the setter lets callers replace it.
	/// </summary>
	public static QuestMgr instance
	{
		get
		{
			if (m_instance == null)
			{
				m_instance = new QuestMgr();
			}
            
			return m_instance;
		}
		set
		{
			m_instance = value;
		}
	}
    
	public bool HasNextQuest()
	{
		return true;
	}
    
	/// <summary>
	/// Fills the empty slots, marks quests as started and refreshes the window that shows them.
	/// </summary>
	public void Start()
	{
		TryGettingMoreQuests ();

		hasStarted = true;
		WinMgr.GetInstance ().laypWin.UpdateUI ();
	}

	/// <summary>
	/// Runs the quest update only after StartUpdates, once the world has populated and the player
	/// is at a peaceful home. Because m_lastUpdate starts at 0, the first eligible call updates at
	/// once; later calls update only when more than UPDATE_TICK_TIME has passed, e.g. last 10.0,
	/// now 11.5 runs, now 10.8 does not.
	/// </summary>
	public void Update()
	{
		if (m_updateStarted && GlobalVars.isWorldFinishedPopulating && Main.GetInstance().IsAtPeacefulHome()) 
		{
			var currentTime = Main.getTime();
			if(m_lastUpdate + UPDATE_TICK_TIME < currentTime)
			{
				m_lastUpdate = currentTime;
				UpdateCurrentQuests();
			}
		}
	}

	/// <summary>
	/// Clears only the three quest lists; hasStarted, the progress queue and the lifetime-delta
	/// dictionaries are left as they are.
	/// </summary>
	public void Reset()
	{
		m_completedQuests.Clear();
		m_seenQuestsNames.Clear();
		m_currentQuests.Clear();
	}

	/// <summary>
	/// Scans every active quest and returns the last one whose config name matches, or null when
	/// none does.
	/// </summary>
	public Quest GetCurrentQuest(TagEnum questName)
	{
		Quest foundQuest = null;
		foreach (Quest q in m_currentQuests) 
		{
			if(q.config.name == questName)
			{
				foundQuest = q;
			}
		}
		return foundQuest;
	}

	public List<Quest> GetCurrentQuests()
	{
		return m_currentQuests;
	}
	
	/// <summary>
	/// True as soon as any active quest reports a claimable reward.
	/// </summary>
	public bool CanClaimReward()
	{
		foreach (Quest q in m_currentQuests)
		{
			if (q.CanClaimReward()) 
				return true;
		}
		return false;
	}
	
	/// <summary>
	/// Only timed quests can count as expired: time used up and not completed within the limit.
	/// </summary>
	public bool HasExpiredQuest()
	{
		foreach (Quest q in m_currentQuests)
		{
			if( q.IsTimedQuest() )
			{
				var timeLeft = q.GetTimeRemaining();
				if (timeLeft <= 0 && !q.WasCompletedInTime()) 
				{
					return true;
				}
			}
		}
		return false;
	}
	
	public void DismissCurrentQuests()
	{
		// Works on a copy because DismissQuest removes from m_currentQuests and refills it, which
		// would break a foreach over the live list. Quests added during the refill are not in the
		// copy and stay active.
		List<Quest> quests = new List<Quest> ();
		
		foreach (Quest q in m_currentQuests)
		{
			quests.Add(q);
		}
		
		foreach (Quest q in quests)
		{	
			DismissQuest(q.config.name);
		}
	}

	public void DismissQuest(TagEnum questName) {

        DBG.AddEventHistory("quest_dismiss:" + questName.ToString());
		
		Quest quest = GetCurrentQuest(questName);

		// For lifetime-stat-delta quests the player model's reset point for that stat is moved by
		// the quest's total amount before the quest is dropped.
		if(quest.GetQuestType() == "lifetime_stat_delta")
		{
			Main.GetInstance().pm.UpdateLifetimeQuestResetPoint(quest.GetLifetimeStatId(), quest.GetTotalAmount());
		}

		m_currentQuests.Remove (quest);
		
		if( quest.IsTimedQuest() )
		{
			TimedQuestMgr.instance.FailedTimedQuest();
		}
		Analytics.GetEvent<QuestEvent>(null).Failed(quest);
		
		// A dismissed quest is still recorded as the last finished one.
		m_lastQuestCompleted = questName;
		
		// Refills the freed slot before the state is saved.
		TryGettingMoreQuests ();
		
		Main.GetInstance ().SavePlayerState ();
    }
	
	/// <summary>
	/// Grants every reward of an active quest, shows one combined message, removes the quest and
	/// refills the slots. The quest is expected to be active, since its config is read straight
	/// away.
	/// </summary>
	public void ClaimReward(TagEnum questName)
	{
        DBG.AddEventHistory("quest_claim:" + questName.ToString());

        Quest quest = GetCurrentQuest(questName);

		if(quest.GetQuestType() == "lifetime_stat_delta")
		{
			Main.GetInstance().pm.UpdateLifetimeQuestResetPoint(quest.GetLifetimeStatId(), quest.GetTotalAmount());
		}
        
        // The message starts with the localized reward text, and each non-XP reward then adds its
        // amount and icon. For example, rewards GOLD 100, XP 50 and GEMS 5 give the prefix, then
        // 100 with the gold icon, a space, then 5 with the gem icon.
        string questRewardName = Main.GetInstance().miscMessagesMgr.GetWithLoc("quest_reward");
		
		// Despite its name, this becomes true once a reward has been written, so a space goes
		// before every reward after the first.
		bool isFirstResource = false;
		foreach (DeltaConfig reward in quest.config.rewards) 
		{
			if(reward.tag == TagEnum.GOLD
					|| reward.tag == TagEnum.FOOD
					|| reward.tag == TagEnum.GEMS)
			{
				// Totals are read before SimAdd, so the analytics event reports the stat as it was
				// before this reward.
				var totalStat = Main.GetInstance ().pm.GetTotalStat (reward.tag);
				var totalMaxStat = Main.GetInstance ().pm.GetTotalMaxStat (reward.tag);
			
				Analytics.Platform.EarnEvent ("complete", "progression", questName.ToString (), reward.tag, reward.GetAmount (), reward.GetAmount (), 0, 0, "quest", 0, 0, 1, totalStat, totalMaxStat);
			}
			Main.GetInstance().pm.SimAdd(reward.tag, reward.GetAmount());
		
			if(reward.tag == TagEnum.GEMS) 
			{
				// Raises gemModifier by the reward amount, and GemAdjustmentCoroutine takes it
				// back off after 1.25 seconds.
				Main.GetInstance().gemModifier += reward.GetAmount();
				Main.GetInstance().StartCoroutine(GemAdjustmentCoroutine(reward.GetAmount()));
			}
			if(reward.tag != TagEnum.XP)
			{
				if(isFirstResource)
				{
					questRewardName += " ";
				}
				questRewardName += NumericFormatter.ToDelimitedString(reward.GetAmount()) + UIMarkup.GetResourceTextIcon(reward.tag);
				isFirstResource = true;
			}
		}
		GlobalMessage.Add (questRewardName);

        m_currentQuests.Remove(quest);
		// Only non-timed quests enter the completed list, so only they can satisfy "quest"
		// prerequisites; timed completions are reported to TimedQuestMgr.
		if( ! quest.IsTimedQuest() )
		{
        	m_completedQuests.Add (questName);
		}
		else
		{
			TimedQuestMgr.instance.CompletedTimedQuest();
		}
		Analytics.GetEvent<QuestEvent>(null).Completed(quest);

        m_lastQuestCompleted = questName;
        TryGettingMoreQuests();

        Main.GetInstance().SavePlayerState();
    }
	
	/// <summary>
	/// Started on Main because this manager is not a MonoBehaviour and cannot run coroutines
	/// itself.
	/// </summary>
	IEnumerator GemAdjustmentCoroutine (int amount) 
	{
		yield return new WaitForSeconds (1.25f);
		Main.GetInstance().gemModifier -= amount;
	}

	/// <summary>
	/// Ignored while a replay is running. Otherwise it adds to the player model's lifetime stat,
	/// refreshes quest progress and achievements for that stat, and saves the player model.
	/// </summary>
	public static void AddLifetimeStat(TagEnum stat, int amount = 1)
	{
		if(Main.GetInstance().IsInReplay()) return;
		
		Main.GetInstance().pm.UpdateLifetimeQuestStat(stat, amount);
		instance.UpdateCurrentQuests();
		
		AchievementMgr.instance.UpdateAchievementsByCounter(stat);
		Main.GetInstance().SavePlayerModel();
	}

	/// <summary>
	/// Same flow as AddLifetimeStat but overwrites the value, and it has no replay check.
	/// </summary>
	public static void SetLifetimeStat(TagEnum stat, int amount)
	{
		Main.GetInstance().pm.SetLifetimeQuestStat(stat, amount);
		instance.UpdateCurrentQuests();
		
		AchievementMgr.instance.UpdateAchievementsByCounter(stat);
		Main.GetInstance().SavePlayerModel();
	}
	
	/// <summary>
	/// Fills free slots, at most one active quest per category. Config quests come first, skipping
	/// seen names, categories already held and quests whose prerequisites or troop space fail; each
	/// one added is marked seen. Timed quests from TimedQuestMgr then take any slots still free,
	/// unless the player is in FTUE. They are not marked seen. Example: two active quests leave one
	/// slot, so only one new quest is added.
	/// </summary>
	private void TryGettingMoreQuests()
	{
		List<TagEnum> currentCategories = new List<TagEnum> ();
		foreach (Quest q in m_currentQuests)
			currentCategories.Add(q.GetCategory());

		if(!GlobalVars.timedQuestsOnly)
		{
			foreach (var pair in Main.gameConfig.quests)
			{
				// Checked before each config, so the loop stops as soon as three quests are
				// active.
				if (m_currentQuests.Count >= MAX_CURRENT_QUESTS)
				{
					break;
				}
			
				QuestConfig config = pair.Value;
				TagEnum category = config.category;

				if (HasQuestBeenSeen(pair.Value.name)) 
					continue;
				if (!IsCategoryNeeded(currentCategories, category)) 
					continue;

				if (IsQuestAvailable (config)) 
				{		
					Quest quest = new Quest ();
					quest.Init (config);
					quest.PopulateStartingAmounts ();
					m_currentQuests.Add (quest);
                    
					m_seenQuestsNames.Add (quest.config.name);
					currentCategories.Add (category);
					Analytics.GetEvent<QuestEvent>(null).Started(quest);
				}
			}
		}
		
		// If player doesn't have 3 quests yet see if there's one we can fill the slot with.
		if( !Main.GetInstance().pm.IsInFTUE() )
		{
			// Stops early when TimedQuestMgr has no qualifying timed quest.
			for (int kk = m_currentQuests.Count; kk < MAX_CURRENT_QUESTS; ++kk)
			{	
				Quest quest = TimedQuestMgr.instance.FindNewTimedQuest ();
				if (quest == null) break;// no tq qualifies to be added.
				
				m_currentQuests.Add (quest);
				currentCategories.Add (quest.GetCategory());
				Analytics.GetEvent<QuestEvent>(null).Started(quest);		
			}
		}
		// Brings progress up to date for both the old quests and the ones just added.
		UpdateCurrentQuests();
	}
	private bool HasQuestBeenSeen(TagEnum questName)
	{
		if(m_seenQuestsNames.IndexOf(questName) == -1){
			return false;			
		}
		return true;
	}

	private bool IsCategoryNeeded(List<TagEnum> currentCategories, TagEnum category)
	{
		if (!currentCategories.Contains(category))
			return true;
		return false;
	}

	public bool IsQuestAvailable(QuestConfig questConfig)
	{
		if( !ArePrereqsCompleted(questConfig) || !IsTroopSpaceAvailableIfNecessary(questConfig) )
		{
			return false;
		}
		
		return true;
	}
	
	public bool AreQuestsActive()
	{
		return m_currentQuests.Count > 0;
	}
	
	private bool IsQuestActive(TagEnum questName)
	{
		foreach(Quest quest in m_currentQuests)
		{
			if(quest.config.name == questName) return true;
		}
		
		return false;
	}
	
	private bool IsQuestCompleted(TagEnum questName)
	{
		return instance.m_completedQuests.Contains(questName);
	}
	
	/// <summary>
	/// Quests that need troop space are never offered in age 1 or while troops are at capacity;
	/// quests that do not need it always pass.
	/// </summary>
	private bool IsTroopSpaceAvailableIfNecessary(QuestConfig questConfig)
	{
		if( Main.GetInstance().pm.GetAge() == 1 && DoesQuestRequireTroopSpace(questConfig) ) // no troops in age 1
			return false;
		
		if(DoesQuestRequireTroopSpace(questConfig) && Main.GetInstance().troopMgr.IsAtTroopCapacityNoWarning())
		{
			return false;
		}
		
		return true;
	}
	
	private bool DoesQuestRequireTroopSpace(QuestConfig questConfig)
	{
		return questConfig.requiresTroopSpace;
	}
	
	/// <summary>
	/// Every "quest" prerequisite must name a completed quest, and a lifetimeStat prerequisite
	/// needs the stored stat to reach the parsed threshold. The age check applies only to quests of
	/// age 2 or more, e.g. an age-3 quest is withheld from an age-2 player.
	/// </summary>
	private bool ArePrereqsCompleted(QuestConfig questConfig)
	{
		foreach(QuestPrereqConfig prereq in questConfig.prereqs)
		{
			if(prereq.type == "quest")
			{
				if(!IsQuestCompleted(Tag.GetTagFromString(prereq.value)))
				{
					return false;
				}
			}
			else if(prereq.value == "lifetimeStat")
			{
				if(Main.GetInstance().pm.GetLifetimeQuestStat(Tag.GetTagFromString(prereq.value)) < int.Parse(prereq.value))
				{
					return false;
				}
			}
		}
		
		// Only care about age for age 2+ quests.
		if( questConfig.age != 0 && questConfig.age > 1 && Main.GetInstance().pm.GetAge() < questConfig.age )
		{
			return false;
		}
			
		return true;
	}

	private int Hash(List<TagEnum> tags)
	{
		int hashcode = 0;
		foreach (TagEnum tag in tags)
			hashcode += tag.GetHashCode();
		return hashcode;
	}

	public void ProcessUpdateQueue()
	{
		m_progressQueue.Clear();
	}

	/// <summary>
	/// Throws KeyNotFoundException for a quest that Init never registered as a lifetime-stat-delta
	/// quest.
	/// </summary>
	public int GetLifetimeStatDeltaFromValue(TagEnum questName)
	{
		return m_lifeTimeStatDeltaFromValuesByQuestName[questName];
	}

	/// <summary>
	/// Clears all quest state, then builds a throwaway Quest for each config only to register the
	/// lifetime-stat-delta ones. It ends by enabling the Update tick.
	/// </summary>
	public void Init(Dictionary<TagEnum, QuestConfig> configs)
	{
		m_completedQuests.Clear();
		m_seenQuestsNames.Clear();
		m_currentQuests.Clear();
		m_progressQueue.Clear();

		m_lifeTimeStatDeltaCountersByStatId.Clear();
		m_lifeTimeStatDeltaFromValuesByQuestName.Clear();

		foreach (QuestConfig config in configs.Values)
		{
			Quest q = new Quest();
			q.Init(config);
			if(q.GetQuestType() == "lifetime_stat_delta")
			{
				AddLifetimeStatDeltaData(q);
			}
		}
		StartUpdates();
	}
	
	/// <summary>
	/// Gives each quest the sum of the amounts of the quests registered before it on the same stat.
	/// For example, with configs of 10 and then 25 on one stat, the first gets offset 0 and the
	/// counter becomes 10; the second gets 10 and the counter becomes 35. Offsets depend on the
	/// order Init walks the configs.
	/// </summary>
	public void AddLifetimeStatDeltaData(Quest quest)
	{
		if(!m_lifeTimeStatDeltaCountersByStatId.ContainsKey (quest.GetLifetimeStatId())) {
			m_lifeTimeStatDeltaCountersByStatId[quest.GetLifetimeStatId ()] = 0;
		}

		m_lifeTimeStatDeltaFromValuesByQuestName[quest.config.name] = m_lifeTimeStatDeltaCountersByStatId[quest.GetLifetimeStatId ()];
		m_lifeTimeStatDeltaCountersByStatId[quest.GetLifetimeStatId()] += quest.config.amount;
	}

	public void StartUpdates()
	{
		m_updateStarted = true;
	}
	
	public void StopUpdates()
	{
		m_updateStarted = false;
	}
	
	/// <summary>
	/// Builds the save dictionary that LoadData reads back: active quest data, hasStarted, seen
	/// names, the three timed-quest tables and the timed completed points.
	/// </summary>
	public object GetSaveData()
	{
		Dictionary<string, object> ret = new Dictionary<string, object>();

		List<object> currentQuests = new List<object>();
		foreach (Quest quest in m_currentQuests)
		{
			currentQuests.Add(quest.GetSaveData());
		}
		
		// After a fallback load, TimedQuestMgr gets one chance to correct its values before they
		// are written out again.
		if(m_loadExceptionFlag)
		{
			m_loadExceptionFlag = false;
			TimedQuestMgr.instance.TryToFixDoublesCastedToInts();
		}

		ret["currentQuests"] = currentQuests;
		ret["hasStarted"] = hasStarted;

        // The seen-names list is stored under this key. On load each name is marked seen again and
        // counted as completed only if it is not active.
        ret["completedQuests"] = Util.Convert2FastSerializableList(m_seenQuestsNames);

        ret["easyTimedQuests"] = Util.Convert2FastSerializableDictionary(TimedQuestMgr.instance.GetEasySaveData());
        ret["mediumTimedQuests"] = Util.Convert2FastSerializableDictionary(TimedQuestMgr.instance.GetMediumSaveData());
        ret["hardTimedQuests"] = Util.Convert2FastSerializableDictionary(TimedQuestMgr.instance.GetHardSaveData());

        ret["tqCompletedPoints"] = TimedQuestMgr.instance.GetCompletedPoints();

        return ret;
	}

	/// <summary>
	/// Builds a config quest from its standard config without starting amounts; callers add those
	/// or load saved progress into it.
	/// </summary>
	public Quest CreateQuestByConfig(TagEnum questName)
	{
		Quest quest = new Quest();
		quest.Init(QuestConfig.GetStandard(questName));
		
		return quest;
	}
     
    public bool IsQuestValid(TagEnum questName)
    {
		return Main.gameConfig.quests.ContainsKey(questName);
    }

	/// <summary>
	/// Updates every active quest. The log fires only when the count exceeds four, one more than
	/// the slot limit, and only once.
	/// </summary>
	public void UpdateCurrentQuests()
	{
		foreach (Quest quest in m_currentQuests)
		{
		    quest.Update();
		}
		if (m_currentQuests.Count>MAX_CURRENT_QUESTS+1&&!m_tooManyQuestsErrorShown) {
			m_tooManyQuestsErrorShown = true;
			DBG.Log("Possible blob corruption detected. Quest Count: "+m_currentQuests.Count,DBG.LogSeverity.SEVERE);
		}
	}

	/// <summary>
	/// Fills the slots first. If any quests are active, it then drops the first active quest and
	/// the oldest seen name so the forced quest replaces one, which keeps the count unchanged.
	/// </summary>
	public void ForceStartQuest(TagEnum questName)
	{
		Start ();
		
		Quest quest = CreateQuestByConfig (questName);
		quest.PopulateStartingAmounts ();

		if(m_currentQuests.Count > 0)
			m_currentQuests.RemoveAt(0);
		if(m_seenQuestsNames.Count > 0)
			m_seenQuestsNames.RemoveAt(0);
		
		m_currentQuests.Add (quest);
		m_seenQuestsNames.Add (quest.config.name);
		Analytics.GetEvent<QuestEvent>(null).Started(quest);
	}
	
	private void LoadDataFix(object objData)
	{
		Reset ();

		Dictionary<string, object> data = objData as Dictionary<string, object>;
		if(data == null)
		{
			return;
		}

		if(data.ContainsKey("easyTimedQuests") && data["easyTimedQuests"] is Dictionary<string, object>)
		{
			foreach(KeyValuePair<string, object> pair in (data["easyTimedQuests"] as Dictionary<string, object>))
			{
	            TagEnum questName = Tag.GetTagFromString(pair.Key);
				TimedQuestMgr.instance.LoadEasyData(questName, Convert.ToDouble(pair.Value));
			}
		}
		
		if(data.ContainsKey("mediumTimedQuests") && data["mediumTimedQuests"] is Dictionary<string, object>)
		{
			foreach(KeyValuePair<string, object> pair in (data["mediumTimedQuests"] as Dictionary<string, object>))
			{
	            TagEnum questName = Tag.GetTagFromString(pair.Key);
				TimedQuestMgr.instance.LoadMediumData(questName, Convert.ToDouble(pair.Value));
			}
		}
		
       	if(data.ContainsKey("hardTimedQuests") && data["hardTimedQuests"] is Dictionary<string, object>)
		{
			foreach(KeyValuePair<string, object> pair in (data["hardTimedQuests"] as Dictionary<string, object>))
			{
	            TagEnum questName = Tag.GetTagFromString(pair.Key);
				TimedQuestMgr.instance.LoadHardData(questName, Convert.ToDouble(pair.Value));
			}
		}
		
		if(data.ContainsKey("tqCompletedPoints") && data["tqCompletedPoints"] is int)
		{
			TimedQuestMgr.instance.SetCompletedPoints((int)data["tqCompletedPoints"]);
		}

        if (data.ContainsKey("currentQuests") && data["currentQuests"] is Dictionary<string, object>[])
        {
            foreach (Dictionary<string, object> questItem in (data["currentQuests"] as Dictionary<string, object>[]))
            {
                TagEnum questName = Tag.GetTagFromString((string)questItem["name"]);
				
				if(questName != TagEnum.NULL)
				{
	                if(IsQuestValid(questName))
	                {
	                    if (GetCurrentQuest(questName) == null)
	                    {
	                        Quest quest = CreateQuestByConfig(questName);
	                        quest.LoadData(questItem);
	                        m_currentQuests.Add(quest);
	                    }
	                }
					else if(TimedQuestMgr.instance.IsTimedQuestValid(questName))
					{
						if (GetCurrentQuest(questName) == null)
						{
							Quest quest = TimedQuestMgr.instance.CreateTimedQuestByConfig(questName);
							quest.LoadData(questItem);
							m_currentQuests.Add(quest);
						}
					}
				}
				else
				{
                    DBG.Log("Quest persisted with empty name", DBG.LogSeverity.ERROR);
                }
            }
        }

        if (data.ContainsKey("completedQuests") && data["completedQuests"] is string[])
        {
			foreach (string questNameStr in (data["completedQuests"] as string[]))
			{ 
                TagEnum questName = Tag.GetTagFromString(questNameStr);
                if (questName == TagEnum.NULL)
                {
                    continue;
                }

                m_seenQuestsNames.Add(questName);
                if (!IsQuestActive(questName)) {
                    m_completedQuests.Add(questName);
                }
            }
        }

        if (data.ContainsKey("hasStarted"))
        {
            hasStarted = (bool)data["hasStarted"];
        }

        TryGettingMoreQuests();
		UpdateCurrentQuests();
		ProcessUpdateQueue();
		
		WinMgr.GetInstance().laypWin.UpdateUI ();
	
	}

	/// <summary>
	/// Rebuilds state from the dictionary produced by GetSaveData. A null or non-dictionary input
	/// leaves the lists just reset. The direct (double) casts throw on values saved as other
	/// numeric types; then the catch reloads through LoadDataFix and sets the flag that GetSaveData
	/// consumes.
	/// </summary>
	public void LoadData(object objData)
	{
		try{
			Reset ();

			Dictionary<string, object> data = objData as Dictionary<string, object>;
			if(data == null)
			{
				return;
			}
	
			if(data.ContainsKey("easyTimedQuests") && data["easyTimedQuests"] is Dictionary<string, object>)
			{
				foreach(KeyValuePair<string, object> pair in (data["easyTimedQuests"] as Dictionary<string, object>))
				{
		            TagEnum questName = Tag.GetTagFromString(pair.Key);
					TimedQuestMgr.instance.LoadEasyData(questName, (double)pair.Value);
				}
			}
			
			if(data.ContainsKey("mediumTimedQuests") && data["mediumTimedQuests"] is Dictionary<string, object>)
			{
				foreach(KeyValuePair<string, object> pair in (data["mediumTimedQuests"] as Dictionary<string, object>))
				{
		            TagEnum questName = Tag.GetTagFromString(pair.Key);
					TimedQuestMgr.instance.LoadMediumData(questName, (double)pair.Value);
				}
			}
			
	       	if(data.ContainsKey("hardTimedQuests") && data["hardTimedQuests"] is Dictionary<string, object>)
			{
				foreach(KeyValuePair<string, object> pair in (data["hardTimedQuests"] as Dictionary<string, object>))
				{
		            TagEnum questName = Tag.GetTagFromString(pair.Key);
					TimedQuestMgr.instance.LoadHardData(questName, (double)pair.Value);
				}
			}
			
			if(data.ContainsKey("tqCompletedPoints") && data["tqCompletedPoints"] is int)
			{
				TimedQuestMgr.instance.SetCompletedPoints((int)data["tqCompletedPoints"]);
			}

            // Each saved entry is rebuilt from the quest config, or as a timed quest when only
            // TimedQuestMgr knows the name. Duplicate names are skipped, and names neither source
            // knows are dropped without a log.
            if (data.ContainsKey("currentQuests") && data["currentQuests"] is Dictionary<string, object>[])
            {
                foreach (Dictionary<string, object> questItem in (data["currentQuests"] as Dictionary<string, object>[]))
                {
                    TagEnum questName = Tag.GetTagFromString((string)questItem["name"]);
					
					if(questName != TagEnum.NULL)
					{
		                if(IsQuestValid(questName))
		                {
		                    if (GetCurrentQuest(questName) == null)
		                    {
		                        Quest quest = CreateQuestByConfig(questName);
		                        quest.LoadData(questItem);
		                        m_currentQuests.Add(quest);
		                    }
		                }
						else if(TimedQuestMgr.instance.IsTimedQuestValid(questName))
						{
							if (GetCurrentQuest(questName) == null)
							{
								Quest quest = TimedQuestMgr.instance.CreateTimedQuestByConfig(questName);
								quest.LoadData(questItem);
								m_currentQuests.Add(quest);
							}
						}
					}
					else
					{
                        DBG.Log("Quest persisted with empty name", DBG.LogSeverity.ERROR);
                    }
                }
            }

            // This must run after the active quests are restored, because IsQuestActive reads
            // m_currentQuests to keep active quests out of the completed list.
            if (data.ContainsKey("completedQuests") && data["completedQuests"] is string[])
            {
				foreach (string questNameStr in (data["completedQuests"] as string[]))
				{ 
                    TagEnum questName = Tag.GetTagFromString(questNameStr);
                    if (questName == TagEnum.NULL)
                    {
                        continue;
                    }

                    m_seenQuestsNames.Add(questName);
                    if (!IsQuestActive(questName)) {
                        m_completedQuests.Add(questName);
                    }
                }
            }

            if (data.ContainsKey("hasStarted"))
            {
                hasStarted = (bool)data["hasStarted"];
            }

            // With the seen names restored, refilling cannot offer previously seen config quests
            // again.
            TryGettingMoreQuests();
			UpdateCurrentQuests();
			ProcessUpdateQueue();
			
			WinMgr.GetInstance().laypWin.UpdateUI ();

		}catch(Exception e){
			LoadDataFix(objData);
			m_loadExceptionFlag = true;
			Main.GetInstance().DebugSavePlayerState();
			DBG.Log(e.ToString(), DBG.LogSeverity.SEVERE);
		
		}
	}
}
