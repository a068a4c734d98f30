/*
 * Plain chat text entry. Init fills a chat slot with the sender name, text and age label, hides
 * the donate button and progress bar, marks itself shown, activates the slot and reports through
 * the completion callback. UpdateCompleteLabel later refreshes the age, and Destroy removes the
 * slot object.
 */
using UnityEngine;

public class StandardMessage : IMessage
{

    public CoreMessage message;

    public string messangerName;
    public string messageString;

    public int userID;

    private bool m_shouldBeShown = false;

    private ChatSlotController m_slotController = null;

    public bool ShouldBeShown()
    {
        return m_shouldBeShown;
    }

    public CoreMessage GetMessage()
    {
        return message;
    }

    public void Init(GameObject slotContainer, ChatSlotController slotController, System.Action<IMessage> OnComplete)
    {
        slotController.message = this;
        slotController.Init();
        slotController.SetMessage(messangerName, messageString, userID);
        // The age label reads message.time directly, so setting slotController.time afterwards
        // does not affect it.
        this.SetTime(slotController);
        slotController.donateButton.gameObject.SetActive(false);
        slotController.progressBar.gameObject.SetActive(false);
        slotController.time = this.message.time;

        m_slotController = slotController;
        m_shouldBeShown = true;

        NGUITools.SetActive(slotController.gameObject, true);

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
        this.messageString = message;
    }

    public string GetMessageString()
    {
        return this.messageString;
    }

    private void SetTime(ChatSlotController slotController)
    {
        // Ages over 60 seconds, for example 3600, use the localized history format with a time
        // string without seconds; anything newer shows the "new" text. The label goes through the
        // slot's SetTime rather than completeLabel.
        double seconds = Main.getTime() - this.message.time;

        if (seconds > 60.0)
        {                        
            slotController.SetTime(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_time"), UIMarkup.GetTimeStringSansSeconds(seconds)));
        }
        else
        {
            slotController.SetTime(Main.GetInstance().miscMessagesMgr.GetWithLoc("chat_new_timestamp"));
        }
    }

    public void Destroy()
    {
        m_shouldBeShown = false;
        // Destroys the slot object outright; ReleaseSlotController only drops the reference.
        NGUITools.Destroy(m_slotController.gameObject);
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
        // Hash and equality follow message.id, so entries of different IMessage kinds with the
        // same id are equal.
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
