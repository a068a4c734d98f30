/*
 * Chat entry for a replay. Init fills a chat slot with fixed placeholder text, shows it, lays out
 * the table and reports itself through the completion callback. Its text cannot be changed
 * afterwards, GetMessageString reports an empty string, and Destroy only hides the slot object.
 */
using UnityEngine;

public class ReplayMessage : IMessage
{

    public CoreMessage message;

    public string messangerName;
    public string messageString;

    public int userID;

    private bool m_shouldBeShown = false;

    private ChatSlotController m_slotController = null;

    public CoreMessage GetMessage()
    {
        return this.message;
    }

    public bool ShouldBeShown()
    {
        return m_shouldBeShown;
    }

    public void Init(GameObject slotContainer, ChatSlotController slotController, System.Action<IMessage> OnComplete)
    {
        // The fixed text overwrites whatever messageString held before the slot is filled.
        this.messageString = "replay desc";
        slotController.Init();
        slotController.SetMessage(messangerName, messageString, userID);
        slotController.time = this.message.time;
        this.SetTime(slotController);

        m_slotController = slotController;

        m_shouldBeShown = true;

        NGUITools.SetActive(slotController.gameObject, true);

        slotContainer.GetComponent<UITable>().Reposition(true);

        OnComplete(this);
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
    }

    public string GetMessageString()
    {
        return string.Empty;
    }

    private void SetTime(ChatSlotController slotController)
    {
        // Over 60 seconds old, for example 90, the age goes into the localized history format;
        // younger messages show the "new" timestamp text.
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

    public void Destroy()
    {
        m_shouldBeShown = false;
        // The slot object is deactivated here rather than destroyed as in the other message kinds.
        NGUITools.SetActive(m_slotController.gameObject, false);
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
        // Equality and hash both rest on message.id, matching any IMessage with the same id.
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
