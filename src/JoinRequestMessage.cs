/*
 * Chat entry for a request to join the alliance. Init fills a chat slot and shows the accept and
 * decline buttons in place of the donate button and progress bar. Those buttons call the server's
 * accept or reject for the requesting player. After the completion callback, UpdateCompleteLabel
 * refreshes the age label and Destroy removes the slot object.
 */
using UnityEngine;

public class JoinRequestMessage : IMessage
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
        slotController.time = this.message.time;
        this.SetTime(slotController);
        slotController.donateButton.gameObject.SetActive(false);
        slotController.progressBar.gameObject.SetActive(false);
        slotController.acceptJoinButton.gameObject.SetActive(true);
        slotController.declineJoinButton.gameObject.SetActive(true);

        // Accept and reject both pass this message's room and sender ids. The server callbacks
        // ignore the success flag, so the slot is not changed here on either result.
        slotController.OnButtonClick = delegate ()
        {            
            Main.GetInstance().GetServer().AcceptAllianceRequest(this.message.roomId, this.message.messangerId, delegate(bool success)
            {
            });


        };

        slotController.OnCancelClick = delegate ()
        {
            Main.GetInstance().GetServer().RejectAllianceRequest(this.message.roomId, this.message.messangerId, delegate(bool success)
            {
            });
        };

        m_slotController = slotController;
        // The message is marked shown before OnComplete runs, so the callback already sees
        // ShouldBeShown as true.
        m_shouldBeShown = true;

        NGUITools.SetActive(slotController.gameObject, true);
        // Repositioning the table after activating the slot lays the new row out among the others.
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
        this.messageString = message;
    }

    public string GetMessageString()
    {
        return this.messageString;
    }

    private void SetTime(ChatSlotController slotController)
    {
        // Age is the current game time minus the message time. Over 60 seconds, for example 125,
        // the localized "attack_history_time" format receives a time string without seconds;
        // otherwise the "chat_new_timestamp" text is shown.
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
        // The slot's game object is destroyed, not merely deactivated.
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
        // Hash and equality both use message.id, so two wrappers of any IMessage kind with the
        // same id count as equal.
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
