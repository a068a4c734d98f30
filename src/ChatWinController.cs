/*
 * Runs the alliance chat window. It keeps the set of shown messages, passes adds and deletions to
 * the infinite scroll controller and repositions the slot table after changes. Typed text goes
 * through AddChatMessage, which applies a three-second cooldown, shows the new message at once and
 * removes it again if the server save fails. Server fulfillment updates and deletions are matched
 * to held messages by id and routed by message type. A coroutine eases the alliance help bonus bar
 * toward the amount reported through OnComboProgress and counts each wrap past a full bar as a
 * combo.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ChatWinController : MonoBehaviour
{
    private const int MESSAGE_COOLDOWN = 3; // in seconds

    public GameObject allianceTrue;
    public GameObject allianceFalse;
    public UILabel chatFalseSubTitle;
    public GameObject chatSlotContainer;
    public GameObject chatSlot;
    public GameObject closeButton;
    public GameObject submitChatButton;
    public GameObject allianceButton;
    public GameObject alliancesButton;
    public GameObject troopRequestButton;
    public UILabel completedLabel;
    public UILabel chatInputLabel;
    public UIInput chatInput;
    public UILabel troopRequestButtonLabel;
    public UILabel comboLevel;
    public UILabel alliancesButtonText;
    public UILabel aboveBonusBarLabel;
    public UILabel belowBonusBarLabel;
    public UISlider bonusBar;
    public UILabel bonusBarLabel;
    public Animation bonusBarHilight;
    public UILabel windowTitle;
    public UISprite titleSprite;
    public UILabel chatPrompt;
    public UILabel contributionsLabel;
    public UILabel gateMsgLabel;
    public UILabel joinTitle;

    // Infinite scroll controller
    public ChatInfiniteScrollController chatInfiniteScrollController;

    public UITweener panelAnimation;
    /// <summary>
    /// Set true when UpdateUI opens the panel and false by ClosePanel; Update refreshes the troop
    /// button only while it is true.
    /// </summary>
    public bool panelShown = false;

    // these used to save the newest message time
    public IMessage newestMessage;
    /// <summary>
    /// When true and the window is active, SaveNewestMessageTime stores newestMessage's time as the
    /// last seen time and clears this flag.
    /// </summary>
    public bool saveLastMessageTimeDirty;

    // these used to block multiple messages in 3 secondes
    private double m_lastMessageTime;

    /// <summary>
    /// Messages the window holds; being a HashSet, adding the same message twice keeps one entry.
    /// </summary>
    private HashSet<IMessage> m_messages = new HashSet<IMessage>();

#region AllianceHelpBonus Variables
    /// <summary>
    /// Inspect popup currently open in a chat row, registered by ChatSlotController; HideInspectWin
    /// uses it when the panel closes.
    /// </summary>
    private GameObject m_inspectWin;

    // A percentage given to the bonusbar
    private float m_finalBonusBarAmount;

    // this is the cureent percentage of the bonusbar
    private float m_currentBonusBarAmount;

    // this is the last percentage left of the bonusbar
    private float m_lastPercentLeft;

    // Used to compare with m_currentPercentLeft
    private float m_previousPercentLeft;

    // This is the maximum amount allocated to the current combo level
    private float m_currentMaxProgress;

    // This is the current combo progress
    private float m_currentComboProgress;

    // Holds the current animaiton sequence
    private Holoville.HOTween.Sequence m_comboLevelAnimationSequence;

    // Indicates the bonusbar is animating
    private bool m_bonusBarAnimating;
#endregion

    // Use this for initialization
    void Awake()
    {
        NGUITools.SetActive(chatSlot, false);
        chatInputLabel.trueTypeFont = (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");

        windowTitle.text = UIMarkup.goldIcon + "AllianceName";
        chatFalseSubTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_sub_title");
        gateMsgLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_gate_message");
        joinTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_join_title");

        submitChatButton.AddComponent<InputHandler>().OnClickAction = () =>
        {
            DBG.AddEventHistory("chat_submit_click");
            AddChatMessage(chatInputLabel.text);
        };

        // Submitting from the input with an empty label does nothing; the button above sends even
        // empty text, which AddChatMessage drops after trimming.
        chatInput.onSubmit.Add(new EventDelegate(() => {
            if (chatInputLabel.text.Length > 0)
            {
                DBG.AddEventHistory("chat_submit_click");
                AddChatMessage(chatInputLabel.text);
            }
        }));

        chatSlotContainer.GetComponent<UITable>().sorting = UITable.Sorting.SortingForInfinte;

        // Rows whose ChatSlotController is enabled sort after disabled ones; among rows in the
        // same state the larger time comes first, e.g. times 20 and 10 give -1, putting the 20 row
        // above.
        chatSlotContainer.GetComponent<UITable>().onCustomSort += (Transform left, Transform right) =>
        {
            ChatSlotController controllerLeft = left.GetComponent<ChatSlotController>();
            ChatSlotController controllerRight = right.GetComponent<ChatSlotController>();

            if (controllerLeft.enabled && !controllerRight.enabled)
            return 1;
            if (!controllerLeft.enabled && controllerRight.enabled)
            return -1;

            // Newest first
            if (controllerLeft.time > controllerRight.time)
            {
                return -1;
            }
            else if (controllerLeft.time < controllerRight.time)
            {
                return 1;
            }

            return 0;
        };

        // Opens the alliance manager only when the first alliance gate is constructed, and
        // otherwise posts an error naming the gate; with no gate found nothing happens.
        UIEventListener.Get(allianceButton).onClick += (GameObject go) =>
        {
            IList<EntityController> controllers = Main.GetInstance().tagQuery.Get(TagEnum.alliance_gate);
            if (controllers.Count > 0)
            {
                if (controllers[0].IsConstructed())
                {
                    WinMgr.GetInstance().HideChatWin();
                    WinMgr.GetInstance().ShowAllianceManagerWin();
                }
                else
                {
                    GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_gate_error"), controllers[0].GetDisplayName()));
                }
            }
        };

        // Same gate check as the alliance button, but an unbuilt gate closes the chat and centres
        // the camera on the gate instead of showing an error.
        UIEventListener.Get(alliancesButton).onClick += (GameObject go) =>
        {
            IList<EntityController> controllers = Main.GetInstance().tagQuery.Get(TagEnum.alliance_gate);

            if (controllers.Count > 0)
            {
                // If built, open the Alliance manager window.
                if (controllers[0].IsConstructed())
                {
                    WinMgr.GetInstance().HideChatWin();
                    WinMgr.GetInstance().ShowAllianceManagerWin();
                }
                else
                {
                    // Else open elsewhere other than the Alliace manager window
                    WinMgr.GetInstance().HideChatWin();
                    Util.CenterCameraOnIsoPosition(controllers[0].isobody.position, () => {
                    });
                }
            }
        };

        UIEventListener.Get(troopRequestButton).onClick += (GameObject go) =>
        {
            IList<EntityController> controllers = Main.GetInstance().tagQuery.Get(TagEnum.alliance_gate);

            // Checks run in order: a gate below level 1 blocks the request, then no clan (id -1),
            // and only then is CanTroopRequest asked; if it returns false the click does nothing.
            if ((controllers.Count > 0) && (controllers[0].GetLevel() < 1))
            {
                GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_donate_repair_gate_error"));
            }
            else if (Main.GetInstance().pm.GetClanId() == -1)
            {
                GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_join_error"));
            }
            else if (Main.GetInstance().pm.CanTroopRequest())
            {
                Main.GetInstance().pm.SendOutTroopRequest();
            }
        };
    }

    public void Reset()
    {
        // Empties the held set and the scroll list together so the two stay in step, and forgets
        // the inspect popup.
        m_messages.Clear();

        chatInfiniteScrollController.ClearAllChatMessages();

        chatSlotContainer.GetComponent<UITable>().Reposition();

        m_inspectWin = null;
    }

    // Return only messages that are fulfilled.
    public List<IMessage> GetFulfillmentMessages()
    {
        // Returns every held message whose type is non-zero, not just fulfilled ones;
        // UpdateCompleteLabel runs on each message first, including the ones skipped.
        List<IMessage> messages = new List<IMessage>();

        foreach (IMessage message in m_messages)
        {
            message.UpdateCompleteLabel();

            if (message.GetMessage().type != 0) // Sometimes we have empty messages. Don't send them out.
            {
                messages.Add(message);
            }
        }

        return messages;
    }

    public struct FulfillmentUpdate
    {
        /// <summary>
        /// Amount and user values passed on to TroopRequestMessage.ProcessFulfillments;
        /// SpeedUpRequestMessage receives the whole struct.
        /// </summary>
        public int amount;
        public int userFulfilled;

        public FulfillmentUpdate(int amountParam, int userFulfilledParam)
        {
            amount = amountParam;
            userFulfilled = userFulfilledParam;
        }
    }

    public void UpdateFulfillmentMessages(Dictionary<string, FulfillmentUpdate> messageIdsToAmount)
    {
        // The dictionary is keyed by message id; held messages whose id is absent are left
        // untouched, and ids with no held message are ignored.
        List<IMessage> messages = GetFulfillmentMessages();

        foreach (IMessage message in messages)
        {
            if (messageIdsToAmount.ContainsKey(message.GetMessage().id))
            {
                if (message.GetMessage().type == CoreMessage.Type.SPEED_UP_REQUEST) // Handle SpeedUpRequest
                {
                    // The type tag decides the cast, so a message tagged SPEED_UP_REQUEST must be
                    // a SpeedUpRequestMessage or the cast throws.
                    SpeedUpRequestMessage speedUpRequestMessage = (SpeedUpRequestMessage)message;
                    speedUpRequestMessage.ProcessTELRILIOFulfillments(messageIdsToAmount[message.GetMessage().id]);
                }
                else if (message.GetMessage().type == CoreMessage.Type.TROOP_REQUEST) // Handle TroopRequest Messages
                {
                    TroopRequestMessage troopRequestMessage = (TroopRequestMessage)message;
                    FulfillmentUpdate fulfillmentUpdate = messageIdsToAmount[message.GetMessage().id];
                    troopRequestMessage.ProcessFulfillments(fulfillmentUpdate.amount, fulfillmentUpdate.userFulfilled);
                }
                else if (message.GetMessage().type == CoreMessage.Type.JOIN_REQUEST) // Handle Join Requests
                {
                    // Join requests are skipped without the error log below.
                    continue;
                }
                else
                {
                    DBG.Log("Attempting to update Fullfillment Message that isn't Troop, Speed or Join Request", DBG.LogSeverity.ERROR, DBG.Category.System);
                }
            }
        }
    }

    /// <summary>
    /// Removes the message from both the held set and the scroll list, then lays the table out
    /// again.
    /// </summary>
    public void DeleteMessage(IMessage message)
    {
        m_messages.Remove(message);
        chatInfiniteScrollController.DeleteChatMessage(message);

        chatSlotContainer.GetComponent<UITable>().Reposition();
    }

    public void DeleteFufillmentMessages(List<string> deletedMessageIds)
    {
        bool hasMessagesBeenRemoved = false;
        // Only speed-up, troop and join requests are removed; any other matched id is logged and
        // kept. The table is repositioned once, and only if something was removed.
        List<IMessage> messages = GetFulfillmentMessages();

        // Find the messages that match the deleted messages. Note you should not delete while iterating.
        foreach (IMessage message in messages)
        {
            if (deletedMessageIds.Contains(message.GetMessage().id))
            {
                if (message.GetMessage().type == CoreMessage.Type.SPEED_UP_REQUEST)
                {
                    m_messages.Remove(message);
                    chatInfiniteScrollController.DeleteChatMessage(message);
                    hasMessagesBeenRemoved = true;
                }
                else if (message.GetMessage().type == CoreMessage.Type.TROOP_REQUEST)
                {
                    m_messages.Remove(message);
                    chatInfiniteScrollController.DeleteChatMessage(message);
                    hasMessagesBeenRemoved = true;
                }
                else if (message.GetMessage().type == CoreMessage.Type.JOIN_REQUEST)
                {
                    m_messages.Remove(message);
                    chatInfiniteScrollController.DeleteChatMessage(message);
                    hasMessagesBeenRemoved = true;
                }
                else
                {
                    DBG.Log("Attempting to update Fullfillment Message that isn't Troop, Speed, or Join Request", DBG.LogSeverity.ERROR, DBG.Category.System);
                }
            }
        }

        if (hasMessagesBeenRemoved)
        {
            chatSlotContainer.GetComponent<UITable>().Reposition();
        }
    }

    public void AddMessage(IMessage message)
    {
        // A message already held is not added again, but the seen time is still saved and the
        // table still repositioned.
        if (!m_messages.Contains(message))
        {
            m_messages.Add(message);

            chatInfiniteScrollController.AddNewChatMessage(message);
        }

        // Save the Message time
        SaveNewestMessageTime();

        chatSlotContainer.GetComponent<UITable>().Reposition();
    }

    public void InitMessages(List<IMessage> messages)
    {

        /*
         * 0 = first data
         * 30 = listSize
         * 10 = numberOfObjetAdd
        */
        int scrollOffset = 0;
        const int listSize = 30;
        const int numberOfObjetAdd = 10;

        // An empty list returns before the scroll controller is initialized.
        if (messages.Count == 0)
        {
            return;
        }

        // Set all messages
        foreach (IMessage message in messages)
        {
            m_messages.Add(message);
        }

        // Unlike AddMessages, the whole list goes to the scroll controller in one init call,
        // starting at offset 0 with the sizes above.
        chatInfiniteScrollController.ChatListInit(messages, scrollOffset, listSize, numberOfObjetAdd);
    }

    public void AddMessages(List<IMessage> messages)
    {
        if (messages.Count == 0)
        {
            return;
        }

        // Each new message is appended to the scroll list; this path neither saves the seen time
        // nor repositions the table.
        foreach (IMessage message in messages)
        {
            if (!m_messages.Contains(message))
            {
                m_messages.Add(message);

                chatInfiniteScrollController.AddNewChatMessage(message);
            }
        }
    }

    private void ResetAllianceHelpBonusBar(BonusBar allianceHelpBonusBar)
    {
        // Returns the bar to an empty state with zero fill, zero shown progress and combo 0, and
        // takes the tracked max and combo count afresh from the bonus bar.
        belowBonusBarLabel.text = string.Empty;
        bonusBarLabel.text = "0 / " + allianceHelpBonusBar.GetMaxProgress();
        bonusBar.value = 0.0f;
        comboLevel.text = "0[x]";

        m_finalBonusBarAmount = 0.0f;
        m_currentBonusBarAmount = 0.0f;
        m_currentMaxProgress = allianceHelpBonusBar.GetMaxProgress();
        m_previousPercentLeft = 0.0f;
        m_currentComboProgress = allianceHelpBonusBar.GetComboCompletes();
    }

    private void DoComboReachedAnimation()
    {
    }

    private IEnumerator UpdateAllianceHelpBonusBar(BonusBar allianceHelpBonusBar)
    {
        // Runs every frame with no exit condition, on Main's coroutine host, so it keeps running
        // while this window is inactive.
        while (true)
        {
            if (m_currentBonusBarAmount != m_finalBonusBarAmount)
            {
                float delta = m_finalBonusBarAmount - m_currentBonusBarAmount;
                // Moves by a fraction of the remaining gap plus a small constant, so it reaches
                // the target in finite time; e.g. current 0.95, target 1.2 and deltaTime 0.1 give
                // 0.95 + 0.025 + 0.01 = 0.985.
                m_currentBonusBarAmount += (Time.deltaTime * delta) + (Time.deltaTime / 10.0f);
                // Clamping to the target lets the inequality test above become false and end the
                // animation instead of overshooting.
                m_currentBonusBarAmount = Mathf.Min(m_finalBonusBarAmount, m_currentBonusBarAmount);
                // Whole units of the amount are completed bars and the fraction is the fill of the
                // current bar, e.g. 1.02 gives 0.02.
                float percentageLeft = m_currentBonusBarAmount - Mathf.Floor(m_currentBonusBarAmount);

                // A fraction lower than last frame's means the amount crossed a whole number, e.g.
                // 0.985 then 0.02, so a bar filled and the max and combo count are read again from
                // the bonus bar.
                if (percentageLeft < m_previousPercentLeft) // Check if we've reached 100%
                {
                    DoComboReachedAnimation();

                    m_currentMaxProgress = allianceHelpBonusBar.GetMaxProgress();
                    m_currentComboProgress = allianceHelpBonusBar.GetComboCompletes();
                }

                m_previousPercentLeft = percentageLeft;
                bonusBar.value = percentageLeft;

                // Shown progress is the fill scaled to the max and rounded down: fill 0.5 with max
                // 20 shows 10 / 20.
                float progress = Mathf.Floor(bonusBar.value * m_currentMaxProgress);
                bonusBarLabel.text = progress + " / " + m_currentMaxProgress.ToString();
                comboLevel.text = m_currentComboProgress.ToString() + "[x]";
            }
            else
            {
                // Once the animation has caught up, an expired bonus resets the bar; otherwise the
                // remaining-time text is refreshed every frame.
                if (allianceHelpBonusBar.HasTimeExpired())
                {
                    ResetAllianceHelpBonusBar(allianceHelpBonusBar);
                }
                else
                {
                    belowBonusBarLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_help_time_left"),
                                                          Util.GetTimeString(allianceHelpBonusBar.GetTimeLeftUntilExpire())
                                                          );
                }

                // Plays the end flash once per burst of progress, pairing with the start flash
                // played in OnComboProgress.
                if (m_bonusBarAnimating)
                {
                    bonusBarHilight.GetComponent<Animation>().Play("DonationBarFlashEndAnim");
                    m_bonusBarAnimating = false;
                }
            }

            yield return 0;
        }
    }

    public void InitializeAllianceHelpBonusBar(BonusBar allianceHelpBonusBar)
    {
        Main.GetInstance().StartCoroutine(UpdateAllianceHelpBonusBar(allianceHelpBonusBar));

        // Animated and target amounts restart at zero; later progress arrives only through
        // OnComboProgress below.
        m_finalBonusBarAmount = 0.0f;
        m_currentBonusBarAmount = 0.0f;

        if (allianceHelpBonusBar.HasTimeExpired())
        {
            ResetAllianceHelpBonusBar(allianceHelpBonusBar);
        }
        else
        {
            belowBonusBarLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_help_time_left"),
                                              Util.GetTimeString(allianceHelpBonusBar.GetTimeLeftUntilExpire())
                                              );
            comboLevel.text = m_currentComboProgress.ToString() + "[x]";
            bonusBarLabel.text = allianceHelpBonusBar.GetCurrentProgress().ToString() + " / " + allianceHelpBonusBar.GetMaxProgress().ToString();
            // A live bonus shows its current progress and percent directly, without animating up
            // to them.
            bonusBar.value = allianceHelpBonusBar.GetPercentComplete();
        }

        // Each progress event adds its delta to the target that the loop eases toward, and starts
        // the flash once until the loop catches up.
        allianceHelpBonusBar.OnComboProgress = (deltaPercent) =>
        {
            m_finalBonusBarAmount += deltaPercent;

            if (!m_bonusBarAnimating)
            {
                bonusBarHilight.GetComponent<Animation>().Play("DonationBarFlashStartAnim");
                m_bonusBarAnimating = true;
            }
        };
    }

    void Update()
    {
        // Refreshed each frame only while the player is in a clan and the panel is open: the ready
        // text, a countdown to the next request, or the full text when neither applies.
        if (Main.GetInstance().pm.GetClanId() != -1 && panelShown)
        {
            if (Main.GetInstance().pm.CanTroopRequest())
            {
                troopRequestButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_request_troops");
            }
            else if (Main.GetInstance().pm.GetTroopRequestTimeRemaining() > 0)
            {
                troopRequestButtonLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_request_again"),
                                                       UIMarkup.GetTimeString(Main.GetInstance().pm.GetTroopRequestTimeRemaining()));
            }
            else
            {
                troopRequestButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_request_troops_full");
            }
        }
    }

    public void OnTroopRequest()
    {
        if (Main.GetInstance().pm.CanTroopRequest())
        {
            Main.GetInstance().pm.SendOutTroopRequest();
        }
    }

    public void AddChatMessage(string inputString)
    {
        // Allows at most one message per MESSAGE_COOLDOWN seconds; the time is recorded only after
        // the empty check passes, so rejected input does not restart the cooldown.
        if (Main.getTime() - m_lastMessageTime < MESSAGE_COOLDOWN)
        {
            // Do not add chat message in cooldown time
            return;
        }

        // Removed string Tap Here to start chatting
        inputString = inputString.Trim().Replace(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_tap_here"), string.Empty);

        // Input that was only whitespace or the localized tap-here prompt ends up empty and is
        // dropped.
        if (string.IsNullOrEmpty(inputString))
        {
            return;
        }

        m_lastMessageTime = Main.getTime();

        // create standard message
        var sm = CoreMessage.CreateStandardMessage(Main.GetInstance().pm, m_lastMessageTime, inputString);

        // make new own player message
        sm.userID = Main.GetInstance().pm.GetPlayerID().id;
        // The message is shown locally before the server call and before its text is escaped;
        // messageString is then replaced by the escaped form that is sent.
        WinMgr.GetInstance().chatWin.AddMessage(sm);

        // process string
        inputString = Util.EscapeStringValue(inputString);
        inputString = Util.UnicodeEscape(inputString);
        sm.messageString = inputString;

        // send it to server
        System.Action<bool> onSave = (success) => {
            // A failed save removes the locally shown message again.
            if (!success)
            {
                WinMgr.GetInstance().chatWin.DeleteMessage(sm);
            }
        };
        Main.GetInstance().GetServer().SaveMessage(sm, onSave);

        // clear input
        chatInput.value = string.Empty;
    }

    public void UpdateUI()
    {
        // Clan id -1 selects the out-of-alliance view, whose gate text depends on whether the
        // first alliance gate is at least level 1; with no gate found those labels keep their
        // previous text.
        if (Main.GetInstance().pm.GetClanId() == -1)
        {
            // Not in a clan
            allianceTrue.SetActive(false);
            allianceFalse.SetActive(true);

            // Show different messages if alliance gate is built
            IList<EntityController> controllers = Main.GetInstance().tagQuery.Get(TagEnum.alliance_gate);
            if (controllers.Count > 0)
            {
                if (controllers[0].GetLevel() < 1) // Gate not built
                {
                    gateMsgLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_gate_message");
                    alliancesButtonText.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("show_me");
                }
                else  // Gate built but player does not have an alliance
                {
                    gateMsgLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("gate_msg_join_alliance");
                    alliancesButtonText.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("leaderboard_alliances_tab");
                }
            }
        }
        else
        {
            // In a clan
            allianceTrue.SetActive(true);
            allianceFalse.SetActive(false);

            chatPrompt.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_entry_prompt");
            windowTitle.text = Util.UnicodeUnEscape(Main.GetInstance().pm.GetAllianceName());
            titleSprite.SetUISpriteNameUsingXmlId(Main.GetInstance().pm.GetAllianceCrestSprite());

            // Clear unseen Clan chat notification
            WinMgr.GetInstance().laypWin.HideAndResetUnseenClanChatNotifcation();

            // Save the Message time
            SaveNewestMessageTime();
        }

        // Registers the window with WinMgr and plays the opening animation once per opening;
        // ClosePanel clears panelShown so the next UpdateUI opens it again.
        if (!panelShown)
        {
            WinMgr.GetInstance().AddOpenedWindowWithAction(gameObject, ClosePanel);
            panelAnimation.PlayForward();
            panelShown = true;
        }

        // The close handler is attached only if the button has no InputHandler yet, so repeated
        // UpdateUI calls do not stack handlers.
        if (closeButton.GetComponent<InputHandler>() == null)
        {
            closeButton.AddComponent<InputHandler>().OnClickAction = () =>
            {
                DBG.AddEventHistory("chat_toggle_click");
                ClosePanel();
            };
        }

        chatSlotContainer.GetComponent<UITable>().Reposition();
    }

    public void SaveNewestMessageTime()
    {
        // Requires newestMessage to be set whenever the flag is raised. While the object is
        // inactive, saving is skipped and the flag stays raised, so a later call saves it.
        if (saveLastMessageTimeDirty && gameObject.activeSelf)
        {
            saveLastMessageTimeDirty = false;
            // Adding 0.01 puts the stored seen time just past the newest message's time.
            Main.GetInstance().pm.SetLastMessageSeenTime(newestMessage.GetMessage().time + 0.01);

            Main.GetInstance().SavePlayerModel();
        }
    }

    private void OnEnable()
    {
    }

    public void ClosePanel()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
        panelAnimation.PlayReverse();
        panelShown = false;

        // Also hides any inspect popup that a chat row left open.
        HideInspectWin();
    }

    public void OnInspectWinShown(GameObject inspectWin)
    {
        m_inspectWin = inspectWin;
    }

    public void OnInspectWinHidden()
    {
        m_inspectWin = null;
    }

    public void HideInspectWin()
    {
        if (m_inspectWin != null)
        {
            // The popup is deactivated directly rather than through its row, so the row does not
            // report back and m_inspectWin keeps its reference.
            m_inspectWin.SetActive(false);
        }
    }
}
