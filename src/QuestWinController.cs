/*
 * Runs a three-row quest panel fed by QuestMgr. Init starts _Init as a coroutine on Main; _Init
 * waits until QuestMgr.instance exists, localizes the fixed text, wires the claim, dismiss and
 * cheat buttons, marks the window initialized and draws it once. UpdateUI redraws every row from
 * QuestMgr's current quests and blanks the unused ones, and each button handler calls it after
 * acting. Claim and dismiss clicks block closing for 1.7 seconds, and a close requested during
 * that time is carried out by AllowClose when the block ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Quest list with three fixed rows, indexed by quest.slot. The button arrays must have at least
/// three entries.
/// </summary>
public class QuestWinController : MonoBehaviour
{
    public UILabel title;
    public UILabel[] titleLabels;
    public UILabel[] bodyLabels;
    public UILabel[] summaryLabels;
    public UILabel[] failureLabels;
    public UILabel[] progressLabels;
    public UILabel[] rewardLabels;
    public UILabel[] rewardFlyout;
    public UILabel[] claimLabels;
    public UILabel[] dismissLabels;
    public GameObject[] claimButtons;
    public GameObject[] dismissButtons;
    public GameObject[] cheatButtons;
    private bool m_isInitialized;
    /// <summary>
    /// Set by Init and cleared only by CancelInitializing; _Init sets m_isInitialized but does not
    /// touch this flag.
    /// </summary>
    private bool m_isInitializing;
    private bool m_requestedClose;
    /// <summary>
    /// Starts true. LockDuringAnimation clears it, and AllowClose restores it after the delay.
    /// </summary>
    private bool m_allowClose = true;

    public bool IsInitialized() { return m_isInitialized; }
    public bool IsInitializing() { return m_isInitializing; }
    /// <summary>
    /// Only clears the flag; a coroutine that has already started keeps running.
    /// </summary>
    public void CancelInitializing() { m_isInitializing = false; }

    // Use this for initialization
    public void Init()
    {
        m_isInitializing = true;

        Main.GetInstance().StartCoroutine (_Init ());
    }

    /// <summary>
    /// Reports false while a claim or dismiss lock is running; RequestClose records the request
    /// instead of closing.
    /// </summary>
    public bool CanClose()
    {
        return m_allowClose;
    }

    public void RequestClose()
    {
        m_requestedClose = true;
    }

    /// <summary>
    /// Restores closing and, if RequestClose was called while closing was locked, hides the window
    /// now and clears the request.
    /// </summary>
    public void AllowClose()
    {
        m_allowClose = true;
        if (m_requestedClose)
        {
            WinMgr.GetInstance().HideQuestWin ();
            m_requestedClose = false;
        }
    }

    IEnumerator _Init()
    {
        // Polls once per frame until QuestMgr exists, so nothing below runs against a missing
        // manager.
        while (QuestMgr.instance == null)
        {
            yield return 0;
        }

        title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("quest_goals");

        // Set the text for the claim buttons and their labels
        claimLabels[0].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("quest_claim");
        claimLabels[1].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("quest_claim");
        claimLabels[2].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("quest_claim");

        dismissLabels[0].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("quest_dismiss");
        dismissLabels[1].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("quest_dismiss");
        dismissLabels[2].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("quest_dismiss");
        // Dismiss buttons start hidden; UpdateUI shows one only for an expired timed quest.
        dismissButtons[0].SetActive(false);
        dismissButtons[1].SetActive(false);
        dismissButtons[2].SetActive(false);

        // Each button acts on a position in GetCurrentQuests, not on quest.slot. The count check
        // ignores clicks when that position has no quest.
        UIEventListener.Get(claimButtons[0]).onClick += delegate(GameObject go)
        {
            if (QuestMgr.instance.GetCurrentQuests().Count >= 1)
            {
                // The list is read fresh at click time, so the button acts on whichever quest is
                // first at that moment.
                Quest quest = QuestMgr.instance.GetCurrentQuests()[0];
                QuestMgr.instance.ClaimReward(quest.config.name);
                AudioMgr.Play(TagEnum.ui_claim_quest);
                LockDuringAnimation();
            }
            UpdateUI();
        };
        UIEventListener.Get(dismissButtons[0]).onClick += delegate(GameObject go)
        {
            if (QuestMgr.instance.GetCurrentQuests().Count >= 1)
            {
                Quest quest = QuestMgr.instance.GetCurrentQuests()[0];
                // Dismiss only acts on a quest that has timed out and was not completed in time,
                // which matches the expired state UpdateUI shows. Closing is locked either way
                // once a quest exists at this position.
                if (quest.GetTimeRemaining() <= 0d && !quest.WasCompletedInTime())
                {
                    QuestMgr.instance.DismissQuest(quest.config.name);
                    AudioMgr.Play(TagEnum.ui_claim_quest);
                }
                LockDuringAnimation();
            }
            UpdateUI();
        };

        UIEventListener.Get(claimButtons[1]).onClick += delegate(GameObject go)
        {
            if (QuestMgr.instance.GetCurrentQuests().Count >= 2)
            {
                Quest quest = QuestMgr.instance.GetCurrentQuests()[1];
                QuestMgr.instance.ClaimReward(quest.config.name);
                AudioMgr.Play(TagEnum.ui_claim_quest);
                LockDuringAnimation();
            }
            UpdateUI();
        };
        UIEventListener.Get(dismissButtons[1]).onClick += delegate(GameObject go)
        {
            if (QuestMgr.instance.GetCurrentQuests().Count >= 2)
            {
                Quest quest = QuestMgr.instance.GetCurrentQuests()[1];
                if (quest.GetTimeRemaining() <= 0d && !quest.WasCompletedInTime())
                {
                    QuestMgr.instance.DismissQuest(quest.config.name);
                    AudioMgr.Play(TagEnum.ui_claim_quest);
                }
                LockDuringAnimation();
            }
            UpdateUI();
        };

        UIEventListener.Get(claimButtons[2]).onClick += delegate(GameObject go)
        {
            if (QuestMgr.instance.GetCurrentQuests().Count >= 3)
            {
                Quest quest = QuestMgr.instance.GetCurrentQuests()[2];
                QuestMgr.instance.ClaimReward(quest.config.name);
                AudioMgr.Play(TagEnum.ui_claim_quest);
                LockDuringAnimation();
            }
            UpdateUI();
        };
        UIEventListener.Get(dismissButtons[2]).onClick += delegate(GameObject go)
        {
            if (QuestMgr.instance.GetCurrentQuests().Count >= 3)
            {
                Quest quest = QuestMgr.instance.GetCurrentQuests()[2];
                if (quest.GetTimeRemaining() <= 0d && !quest.WasCompletedInTime())
                {
                    QuestMgr.instance.DismissQuest(quest.config.name);
                    AudioMgr.Play(TagEnum.ui_claim_quest);
                }
                LockDuringAnimation();
            }
            UpdateUI();
        };

        // Cheat buttons claim at once, with no sound and no close lock; UpdateUI shows them only
        // in the progress state when Main.godMode is set.
        UIEventListener.Get(cheatButtons[0]).onClick += delegate(GameObject go)
        {
            if (QuestMgr.instance.GetCurrentQuests().Count >= 1)
            {
                Quest quest = QuestMgr.instance.GetCurrentQuests()[0];
                QuestMgr.instance.ClaimReward(quest.config.name);
            }
            UpdateUI();
        };

        UIEventListener.Get(cheatButtons[1]).onClick += delegate(GameObject go)
        {
            if (QuestMgr.instance.GetCurrentQuests().Count >= 2)
            {
                Quest quest = QuestMgr.instance.GetCurrentQuests()[1];
                QuestMgr.instance.ClaimReward(quest.config.name);
            }
            UpdateUI();
        };

        UIEventListener.Get(cheatButtons[2]).onClick += delegate(GameObject go)
        {
            if (QuestMgr.instance.GetCurrentQuests().Count >= 3)
            {
                Quest quest = QuestMgr.instance.GetCurrentQuests()[2];
                QuestMgr.instance.ClaimReward(quest.config.name);
            }
            UpdateUI();
        };

        // The flag must be set before this UpdateUI call, which returns at once while it is false.
        m_isInitialized = true;
        UpdateUI();

        yield return 0;
    }

    public void UpdateUI()
    {
        // Returns without drawing until _Init finishes and while the world is still populating, so
        // callers may call it at any time.
        if (!m_isInitialized) 
        {
            return;
        }

        if (!GlobalVars.isWorldFinishedPopulating)
        {
            return;
        }

        List<Quest> quests = QuestMgr.instance.GetCurrentQuests ();
        int index = 0;

        if (QuestMgr.instance.AreQuestsActive ()) 
        {
            foreach (Quest quest in quests) {
                // Counts every quest seen, including quests skipped below because their slot lies
                // past the label arrays; the blank-row loop starts from this count.
                index++;

                if (quest.slot >= titleLabels.Length) 
                {
                    continue;
                }

                // Rows are addressed by quest.slot, so a quest's position in the list need not
                // match its row.
                titleLabels[quest.slot].text = quest.config.GetDisplayName();
                bodyLabels[quest.slot].alignment = NGUIText.Alignment.Left;
                // The trailing space separates the description from the reward icons appended
                // below.
                bodyLabels[quest.slot].text = quest.GetDescription() + " ";
                rewardLabels[quest.slot].text = "";
                summaryLabels[quest.slot].text = quest.GetSummary();
                bool dismissQuest = false;

                // Each non-XP reward is appended to the body, and timed quests put each reward on
                // its own line. The flyout label is overwritten for every reward, so it ends up
                // showing the last non-XP one.
                foreach (DeltaConfig reward in quest.config.rewards) 
                {
                    // Don't do rewards for xp, because it doesn't have a sprite for it.
                    if (reward.tag != TagEnum.XP)
                    {
                        if (quest.GetCategory() == TagEnum.timed_quest)
                        {
                            bodyLabels[quest.slot].text += "\n";
                        }

                        // Only show rewards upto 3.
                        if (reward.GetAmount() <= 3)
                        {
                            // Example: a reward of 2 shows its icon twice, while a reward of 50
                            // shows the icon once followed by 50 in the gold colour markup.
                            for (int i = 0; i < reward.GetAmount(); i++)
                            {
                                bodyLabels[quest.slot].text += UIMarkup.GetResourceTextIcon(reward.tag);
                            }                   
                        }
                        else
                        {
                            bodyLabels[quest.slot].text += UIMarkup.GetResourceTextIcon(reward.tag) + UIMarkup.goldColor + reward.GetAmount();
                        }

                        rewardFlyout[quest.slot].text = "+" + reward.GetAmount() + UIMarkup.GetResourceTextIcon(reward.tag);
                    }
                }

                if (quest.GetCategory() == TagEnum.timed_quest)
                {
                    double timeRemaining = quest.GetTimeRemaining();

                    // A timed quest with zero or less time left counts as expired unless it was
                    // completed in time. A quest still running instead gets an ends-in line with
                    // the formatted time left.
                    if (timeRemaining <= 0d)
                    {
                        if (!quest.WasCompletedInTime())
                        {
                            failureLabels [quest.slot].text = quest.GetFailed();
                            dismissQuest = true;
                        }
                    }
                    else
                    {
                        bodyLabels [quest.slot].text += " " + UIMarkup.timedquestblueColor + string.Format (Main.GetInstance ().miscMessagesMgr.GetWithLoc ("timed_quest_ends_in"), UIMarkup.GetTimeString (timeRemaining));
                    }
                }

                progressLabels [quest.slot].gameObject.SetActive (true);
                // Expired takes priority over claimable: an expired row shows only its dismiss
                // button, and its body is hidden.
                if (dismissQuest) // This one needs to be clicked to expire 
                {
                    titleLabels [quest.slot].gameObject.SetActive (true);
                    claimButtons [quest.slot].SetActive (false);
                    dismissButtons [quest.slot].SetActive (true);
                    dismissLabels[quest.slot].text = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("quest_dismiss");
                    bodyLabels [quest.slot].gameObject.SetActive (false);
                    // The expired row reuses the progress label for the expired text, in a red
                    // tone.
                    progressLabels [quest.slot].text = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("quest_expired");
                    progressLabels [quest.slot].color = new Color (0.96f, 0.35f, 0.25f, 1f);
                }
                else if (quest.CanClaimReward ()) // This is just a complete quest awaiting the player to claim it
                {
                    titleLabels [quest.slot].gameObject.SetActive (true);
                    claimButtons [quest.slot].SetActive (true);
                    dismissButtons [quest.slot].SetActive (false);
                    bodyLabels [quest.slot].gameObject.SetActive (false);
                    // A claimable row hides the body and shows the claim button, with the complete
                    // text in green.
                    progressLabels [quest.slot].text = Main.GetInstance ().miscMessagesMgr.GetWithLoc ("quest_complete");
                    progressLabels [quest.slot].color = new Color (0.36f, 0.96f, 0.36f, 1f);
                }
                else // Default -- just progress
                {
                    claimButtons [quest.slot].SetActive (false);
                    dismissButtons [quest.slot].SetActive (false);
                    titleLabels [quest.slot].gameObject.SetActive (true);
                    bodyLabels [quest.slot].gameObject.SetActive (true);
                    // The current amount is capped at the total, so 7 of 5 displays as 5 / 5.
                    progressLabels [quest.slot].text = NumericFormatter.ToDelimitedString (quest.GetCurrentAmount () < quest.GetTotalAmount () ? quest.GetCurrentAmount () : quest.GetTotalAmount ()) + " / " + NumericFormatter.ToDelimitedString (quest.GetTotalAmount ());
                    progressLabels [quest.slot].color = new Color (1f, 0.8f, 0f, 1f);

                    // Cheat buttons are only switched on here; the blank-row loop is the only
                    // place that switches them off.
                    if (Main.godMode)
                    {
                        cheatButtons [quest.slot].SetActive (true);
                    }
                }
            }
        }

        // Fill out any remaning quests with "coming soon" text.
        for (int i = index; i < titleLabels.GetLength(0); i++)
        {
            // Rows from index onward count as empty. With two quests, row 2 shows the coming-soon
            // body and any later rows are fully hidden; with quests inactive, index stays 0, so
            // row 0 shows it. This loop uses row position, while the quest loop uses quest.slot.
            titleLabels[i].gameObject.SetActive(false);

            if (i == index)
            {
                bodyLabels[i].gameObject.SetActive(true);
                bodyLabels[i].text = Main.GetInstance().miscMessagesMgr.GetWithLoc("quest_coming_soon_body");
                bodyLabels[i].alignment = NGUIText.Alignment.Center;
            }
            else
            {
                bodyLabels[i].gameObject.SetActive(false);
            }

            rewardLabels[i].gameObject.SetActive(false);
            // Progress labels hidden here are shown again for each quest in the loop above.
            progressLabels[i].gameObject.SetActive(false);
            claimButtons[i].SetActive(false);
            dismissButtons[i].SetActive(false);
            cheatButtons[i].SetActive(false);
        }


        // After the quest rows, WinMgr's laypWin is also redrawn on every call that gets past the
        // early returns.
        WinMgr.GetInstance ().laypWin.UpdateUI ();
    }
    void OnEnable()
    {
        // here because upon init of this script, the windowname is still undefined
        WinMgr.GetInstance().AddOpenedWindow(this.gameObject);
    }

    void OnDisable()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
    }

    private void LockDuringAnimation()
    {
        m_allowClose = false;
        // After 1.7 seconds, AllowClose re-enables closing and carries out any close requested in
        // the meantime; each click starts its own timer.
        Util.WaitSeconds(1.7f, () => { AllowClose(); });
    }
}
