/*
 * Chat entry asking alliance members to donate troops up to a capacity, with a progress bar and a
 * donate button that opens the donation window. Init fills the slot but leaves activation and the
 * completion callback to the first ProcessFulfillments call. That call converts the remaining
 * amount into a donated count and redraws through UpdateUI. UpdateUI adds locally pending
 * donations and hides the button when the request is full or the per-player limit is reached.
 * m_destroyed stops updates after Destroy.
 */
using UnityEngine;

public class TroopRequestMessage : IMessage
{

    public CoreMessage message;

    public string messageString;
    public string messangerName;
    public int capacity;
    public int userID;

    /// <summary>
    /// Starts true, so the entry counts as shown before Init runs.
    /// </summary>
    private bool m_shouldBeShown = true;

    private GameObject m_slotContainer;
    private ChatSlotController m_slotController;

    /// <summary>
    /// Troops donated so far as last reported; pending donations are added only when drawing.
    /// </summary>
    private int m_numTroopsDonated = 0;
    private int m_numTroopsDonatedByMe = 0;

    private System.Action<IMessage> m_onInitComplete;

    private bool m_destroyed;

    public bool ShouldBeShown()
    {
        return m_shouldBeShown;
    }

    public CoreMessage GetMessage()
    {
        return this.message;
    }

    public void Init(GameObject slotContainer, ChatSlotController slotController, System.Action<IMessage> OnComplete)
    {
        m_onInitComplete = OnComplete;
        m_destroyed = false;

        m_slotContainer = slotContainer;
        m_slotController = slotController;
        slotController.message = this;
        slotController.Init();
        // The localized request text replaces any messageString set earlier, such as the factory's
        // fixed text.
        this.messageString = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_troop_request_message");
        slotController.SetMessage(messangerName, messageString, userID);
        slotController.time = this.message.time;
        this.SetTime(m_slotController);
        m_slotController.progressLabel.text = m_numTroopsDonated.ToString() + "/" + this.capacity.ToString();
        m_slotController.progressBar.gameObject.SetActive(true);
        // The bar starts at donated over capacity, so 0 of 10 gives 0.
        m_slotController.progressBar.GetComponent<UISlider>().value = (float)m_numTroopsDonated / (float)this.capacity;

        m_slotController.OnButtonClick = OnMsgButtonClick;

        // set so they cant donate to their own
        if (this.message.messangerId == Main.GetInstance().player.id.id)
        {
            m_slotController.donateButton.gameObject.SetActive(false);
        }
        else
        {
            m_slotController.donateButton.gameObject.SetActive(true);
        }
    }

    public void SetTroopsDonated(int donated)
    {
        // Converts a donated count into the remaining amount that ProcessFulfillments expects.
        // With capacity 10 and 4 donated it passes 6, which becomes 4 again there; the by-me count
        // is reset to 0.
        ProcessFulfillments(this.capacity - donated, 0);
    }

    public void UpdateCompleteLabel()
    {
        if (m_slotController != null)
        {
            SetTime(m_slotController);
        }
    }

    public void UpdateMessageString(string message)
    {
        this.messageString = message;
    }

    public string GetMessageString()
    {
        return this.messageString;
    }

    private void SetTime(ChatSlotController slotController)
    {
        double seconds = Main.getTime() - this.message.time;

        if (seconds > 60.0)
        {
            slotController.completeLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_time"), UIMarkup.GetTimeStringSansSeconds(seconds));
        }
        else
        {
            slotController.completeLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_new_timestamp");
        }
    }

    public void UpdateNumTroopsDonatedByMe(int num)
    {
        m_numTroopsDonatedByMe = num;
    }

    public int GetNumTroopsDonated()
    {
        return m_numTroopsDonated;
    }

    public int GetNumTroopsDonatedByMe()
    {
        return m_numTroopsDonatedByMe;
    }

    private void OnMsgButtonClick()
    {
        // A second click while the window is open is ignored.
        if (!WinMgr.GetInstance().donateTroopsWin.IsOpen())
        {
            DBG.AddEventHistory("trooprequestmsg:msgbuttonclick");
            WinMgr.GetInstance().donateTroopsWin.Open(this);
        }
    }

    public void ProcessFulfillments(int amount, int byMe)
    {
        if (m_destroyed)
        {
            return;
        }

        // The first fulfillment update completes the Init callback exactly once.
        if (m_onInitComplete != null)
        {
            m_onInitComplete(this);
            m_onInitComplete = null;
        }

        UpdateNumTroopsDonatedByMe(byMe);
        // amount is what remains: capacity 10 and amount 6 give 4 donated.
        m_numTroopsDonated = this.capacity - amount;

        UpdateUI();
    }

    public void UpdateUI()
    {
        // this function can be called before member variables are fully initialized (ie. m_slotController)
        if (m_slotController == null)
        {
            return;
        }

        int pendingDonatedByMe = 0;
        // Pending counts are looked up by the requester's id; with no entry they stay 0.
        Main.GetInstance().psm.pendingTroopDonationsByUser.TryGetValue(message.messangerId, out pendingDonatedByMe);

        int pendingAsPop = 0;
        Main.GetInstance().psm.pendingTroopDonationsByUserAsPop.TryGetValue(message.messangerId, out pendingAsPop);
        
        // Pending troops, counted as population, are added before drawing: 4 donated plus 3
        // pending of 10 gives "7/10" and a bar of 0.7.
        int total = m_numTroopsDonated + pendingAsPop;

        m_slotController.progressLabel.text = total.ToString() + "/" + capacity.ToString();
        float val = (float)total / (float)this.capacity;
        m_slotController.progressBar.value = val;

        if (total >= capacity)
        {
            m_slotController.donateButton.gameObject.SetActive(false);
            WinMgr.GetInstance().HideDonatedTroopsWin();
        }

        // The button also hides once donations by me plus pending donations reach
        // GlobalVars.MAX_TROOP_DONATIONS, even when the request is not full.
        if (m_numTroopsDonatedByMe + pendingDonatedByMe >= GlobalVars.MAX_TROOP_DONATIONS)
        {
            m_slotController.donateButton.gameObject.SetActive(false);
            WinMgr.GetInstance().HideDonatedTroopsWin();
        }

        // The slot is activated and the table re-laid out only while the slot is hidden, so repeat
        // updates skip the layout pass.
        if (!m_slotController.gameObject.activeSelf)
        {
            NGUITools.SetActive(m_slotController.gameObject, true);
            m_slotContainer.GetComponent<UITable>().Reposition(true);
        }
    }

    public void ProcessFulfillmentComplete()
    {
        Destroy();
    }

    public void Destroy()
    {
        // Destroys the slot object only while it is live and active. The flags are set regardless,
        // so later updates return early.
        if (!m_destroyed 
            && m_shouldBeShown
            && m_slotController != null
            && m_slotController.gameObject != null
            && m_slotController.gameObject.activeSelf)
        {
            NGUITools.Destroy(m_slotController.gameObject);
        }

        m_shouldBeShown = false;
        m_destroyed = true;
    }

    public void ReleaseSlotController()
    {
        m_slotController = null;
    }

    public ChatSlotController GetSlotController()
    {
        return m_slotController;
    }

    public override int GetHashCode()
    {
        // Hash and equality depend only on message.id.
        return this.message.id.GetHashCode();
    }

    public override bool Equals(System.Object obj)
    {
        if (obj is IMessage)
        {
            IMessage dObj = (IMessage)obj;
            return this.message.id.Equals(dObj.GetMessage().id);
        }
        else
        {
            return false;
        }
    }
}
