/*
 * Drives the achievements, quest and chat buttons: their visibility, their clicks, an unseen clan
 * chat counter, and repeating attention pings made of particles and sound. Init starts a coroutine
 * on Main that waits for QuestMgr, wires the clicks, runs UpdateUI and only then sets
 * IsInitialized; until that point, UpdateUI and Update do nothing. UpdateUI sets the ping flags,
 * and Update replays each enabled ping every ANIMATION_INTERVAL seconds.
 */
using UnityEngine;
using System.Collections;

public class LAYPWinController : MonoBehaviour
{
	/// <summary>
	/// Seconds between repeated pings, measured with Main.getUnwarpedTime.
	/// </summary>
	private const float ANIMATION_INTERVAL = 10.0f;

	[SerializeField] private GameObject achievementsButton;
	[SerializeField] private GameObject chatButton;
	[SerializeField] private UILabel chatNotifLabel;
	[SerializeField] private GameObject chatNotifSprite;
	[SerializeField] private GameObject questButton;

	[SerializeField] private ParticleSystem achievementPingParticleSystem;
	[SerializeField] private ParticleSystem questCyclePingParticleSystem;
	[SerializeField] private ParticleSystem questPingParticleSystem;
	
	[HideInInspector]
	public bool IsAchievementPingEnabled;

	[HideInInspector]
	public bool IsQuestPingEnabled {
		get { return isQuestPingEnabled; }
		set
		{
			// Setting true while the ping is already on is ignored, so UpdateUI can assign this on
			// every call without replaying the sound and burst. On a change from false to true it
			// plays the one-off ping and stamps the time, so the cyclic ping in Update waits a
			// full interval.
			if (IsQuestPingEnabled && value)
				return;
			
			isQuestPingEnabled = value;
			if (isQuestPingEnabled)
			{
				AudioMgr.Play(TagEnum.quest_claimable);
				questPingParticleSystem.Play();
				previousQuestPingFireTime = Main.getUnwarpedTime();
			}
		}
	}

	private bool isQuestPingEnabled;

	public bool IsInitialized { get; private set; }
	public bool IsInitializing { get; private set; }

	private int m_unseenClanChatMessaageCount = 0;

	private double previousAchievementPingFireTime;
	private double previousQuestPingFireTime;

	public void Init()
	{
		IsInitializing = true;
		// The coroutine is hosted on Main rather than on this object.
		Main.GetInstance().StartCoroutine(InitInternal());
	}

	public void CancelInitializing()
	{
		IsInitializing = false;
	}

	private IEnumerator InitInternal()
	{
		while (QuestMgr.instance == null)
			yield return 0;

		UIEventListener.Get(achievementsButton.gameObject).onClick += delegate
		{
			DBG.AddEventHistory("layp_achieve_click");
			// Opening achievements closes the quest window if it is open, and the quest handler
			// below does the reverse, so the two windows never show together.
			WinMgr.GetInstance().ToggleAchievementWin();
			if (WinMgr.GetInstance().questWin.gameObject.activeSelf)
				WinMgr.GetInstance().ToggleQuestWin();
		};

		UIEventListener.Get(questButton.gameObject).onClick += delegate
		{
			DBG.AddEventHistory("layp_quest_click");
			if (WinMgr.GetInstance().questWin.gameObject.activeSelf)
			{
				WinMgr.GetInstance().ToggleQuestWin();
			}
			else
			{
				WinMgr.GetInstance().ShowQuestWin();
			}
			if (WinMgr.GetInstance().achievementWin.gameObject.activeSelf)
				WinMgr.GetInstance().ToggleAchievementWin();
		};

		UIEventListener.Get(chatButton.gameObject).onClick += delegate
		{
			DBG.AddEventHistory("layp_chat_click");
			WinMgr.GetInstance().ShowChatWin();
		};

		UpdateUI();
		IsInitialized = true;
	}

	public void HideAndResetUnseenClanChatNotifcation()
	{
		m_unseenClanChatMessaageCount = 0;
		chatNotifSprite.SetActive(false);
		chatNotifLabel.gameObject.SetActive(false);
	}

	public void IncrementUnseenClanMessageCount()
	{
		m_unseenClanChatMessaageCount++;
		chatNotifSprite.SetActive(true);
		chatNotifLabel.gameObject.SetActive(true);
		chatNotifLabel.text = m_unseenClanChatMessaageCount.ToString();
	}

	public void UpdateUI()
	{
		if (!IsInitialized)
			return;

		// The quest button shows whenever quests are active or the player is not in the FTUE.
		// Otherwise the button is hidden and any open quest window is closed.
		if (QuestMgr.instance.AreQuestsActive() || !Main.GetInstance().pm.IsInFTUE())
		{
			questButton.SetActive (true);
		}
		else 
		{
			if (WinMgr.GetInstance().questWin.gameObject.activeSelf) {
				WinMgr.GetInstance().HideQuestWin();
			}

			questButton.SetActive (false);
		}


		// The quest ping stays off while RailsMgr wants the user's attention, even when a reward
		// is claimable or a quest has expired.
		if ((QuestMgr.instance.CanClaimReward() || QuestMgr.instance.HasExpiredQuest()) && !RailsMgr.Instance.IsWantingUserAttention())
			IsQuestPingEnabled = true;
		else IsQuestPingEnabled = false;

		if (Main.GetInstance ().pm.GetAge () >= 4 || AchievementMgr.instance.GetNumCompleted () > 0)
			achievementsButton.SetActive (true);
		else
			achievementsButton.SetActive (false);

		// The achievement flag only changes while the button is visible; while the button is
		// hidden, the flag keeps its last value.
		if (achievementsButton.activeSelf)
			IsAchievementPingEnabled = AchievementMgr.instance.AchievementReadyToBeClaimed();
	}

	private void Update()
	{
		if (!IsInitialized)
			return;

		double currentTime = Main.getUnwarpedTime();

		if (IsQuestPingEnabled && currentTime - previousQuestPingFireTime >= ANIMATION_INTERVAL)
		{
			questCyclePingParticleSystem.Play();
			AudioMgr.Play(TagEnum.quest_claimable);
			previousQuestPingFireTime = currentTime;
		}
		// previousAchievementPingFireTime starts at 0 and is only set here, so once enabled the
		// first achievement ping fires as soon as ANIMATION_INTERVAL of unwarped time has passed
		// since 0, and then once per interval.
		if (IsAchievementPingEnabled && currentTime - previousAchievementPingFireTime >= ANIMATION_INTERVAL)
		{
			achievementPingParticleSystem.Play();
			AudioMgr.Play(TagEnum.achievement_claimable);
			previousAchievementPingFireTime = currentTime;
		}
	}
}
