/// <summary>
/// Sends quest lifecycle actions as "om_quest" calls. Each public method sets the action, fills the
/// quest fields through SetQuestInfo, adds player info and sends. It then passes itself to
/// Analytics.EndEvent so the cached instance is dropped, and a later GetEvent call builds a fresh
/// one.
/// </summary>
public class QuestEvent : AnalyticsEvent
{
	protected override string CallType { get { return "om_quest"; } }
	
	private void SetQuestInfo(Quest quest)
	{
		Call["name"] = quest.config.name.ToString();
		
		// Only timed quests add difficulty, duration and remaining time; plain quests send just
		// the name and type.
		if(quest.IsTimedQuest())
		{
			Call["type"] = "timed_quest";
			Call["difficulty"] = Tag.GetStringFromTag(quest.GetQuestDifficulty());
			Call["duration"] = quest.config.availableTime.ToString();
			Call["time_remaining"] = quest.GetTimeRemaining().ToString();
		}
		else
		{
			Call["type"] = "quest";
		}
	}
	
	public void Started(Quest quest)
	{
		Call["action"] = "started";
		SetQuestInfo(quest);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
	
	public void Failed(Quest quest)
	{
		Call["action"] = "failed";
		SetQuestInfo(quest);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
	
	public void Completed(Quest quest)
	{
		Call["action"] = "completed";
		SetQuestInfo(quest);
		AddStandardPlayerInfo(Main.GetInstance().pm);
		Send();
		
		Analytics.EndEvent(this);
	}
}
