/*
 * Chat entry asking alliance members to help speed up one of the sender's entities, with a
 * progress bar toward a capacity. Init fills the slot and wires the help button but neither
 * activates the slot nor calls the completion callback. Both wait for the first
 * ProcessTELRILIOFulfillments update, which also refreshes the bar. ProcessFulfillments records
 * individual fulfillments and, on the requester's own client, reports each unprocessed one to the
 * server and applies the speed-up. m_destroyed stops later updates once Destroy runs or the bar
 * fills.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class SpeedUpRequestMessage : IMessage
{
    public CoreMessage message;

    public int amount;
    public int capacity;
    public int uniqueEntityId;

    public string messageString;
    public string messangerName;

    /// <summary>
    /// Starts true, so the message counts as shown even before Init.
    /// </summary>
    private bool m_shouldBeShown = true;

    public int userID;

    private GameObject m_slotContainer;
    private ChatSlotController m_slotController;

    /// <summary>
    /// All fulfillments received so far; their count drives the progress in ProcessFulfillments.
    /// The list is created in Init, so Init must run first.
    /// </summary>
    private List<EntitySpeedUpFulfillmentModel> m_fulfillments;

    private bool m_destroyed;

    /// <summary>
    /// Held until the first update, then invoked once and cleared.
    /// </summary>
    private Action<IMessage> m_onInitComplete;
    /// <summary>
    /// Set once the local player's help has been accepted, so further clicks do nothing.
    /// </summary>
    private bool m_hasHelped = false;

    public bool ShouldBeShown()
    {
        return m_shouldBeShown;
    }

    public CoreMessage GetMessage()
    {
        return this.message;
    }

    public void Init(GameObject slotContainer, ChatSlotController slotController, Action<IMessage> OnComplete)
    {
        m_onInitComplete = OnComplete;
        m_destroyed = false;
        m_fulfillments = new List<EntitySpeedUpFulfillmentModel>();

        m_slotContainer = slotContainer;
        m_slotController = slotController;
        slotController.Init();
        slotController.SetMessage(messangerName, messageString, userID);
        slotController.time = this.message.time;
        this.SetTime(m_slotController);
        m_slotController.progressBar.gameObject.SetActive(true);
        // The bar starts empty; the first update fills the label.
        m_slotController.progressBar.GetComponent<UISlider>().value = 0;

        m_slotController.OnButtonClick = delegate ()
        {
            if (!m_hasHelped)
            {
                // The button hides only when the request reports it was set. A false result leaves
                // both the button and the flag unchanged, so the player can click again.
                bool wasSet = Main.GetInstance().pm.FulfillEntitySpeedupRequest(this, delegate(Dictionary<string, object> success) { });
                DBG.AddEventHistory("speed up request click");
                if (wasSet)
                {
                    m_hasHelped = true;
                    m_slotController.donateButton.gameObject.SetActive(false);
                }
            }
        };

        // set so they cant donate to their own
        if (this.message.messangerId == Main.GetInstance().player.id.id)
        {
            m_slotController.donateButton.gameObject.SetActive(false);
        }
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

    private void ProcessFulfillments(List<EntitySpeedUpFulfillmentModel> fulfillments)
    {
        if (m_destroyed)
        {
            return;
        }

        Debug.Log("Processing " + fulfillments.Count + " speed up fulfillments");

        fulfillments.Sort(delegate(EntitySpeedUpFulfillmentModel item1, EntitySpeedUpFulfillmentModel item2)
        {
            // Orders fulfillments by ascending time before they are appended.
            return (item1.time < item2.time) ? -1 : 1;
        });

        foreach (EntitySpeedUpFulfillmentModel fulfillment in fulfillments)
        {
            m_fulfillments.Add(fulfillment);
            // Only the requester's own client turns fulfillments into speed-ups.
            if (this.message.messangerId == Main.GetInstance().player.id.id)
            {
                if (fulfillment.processed == 0)
                {
                    // Marked processed before the server call, so a later pass over the same
                    // object does not send it again.
                    fulfillment.processed = 1;
                    Main.GetInstance().GetServer().EntitySpeedUpFulfillmentUpdate(fulfillment, delegate()
                    {
                        // Runs after the server acknowledges: the entity is found by its unique
                        // id, gets the help speed-up and a tend, is refreshed, and a global notice
                        // names the helper.
                        EntityController ec = Main.GetInstance().pm.GetObjectByUniqueId(this.uniqueEntityId);
                        ec.ApplyAllianceHelpSpeedup();
                        ec.AddTend();
                        Main.GetInstance().UpdateEntity(ec);
                        GlobalMessage.Add(string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("speedup_helped"), fulfillment.fulfillerName, ec.GetDisplayName()));
                    });
                }
            }
        }            

        m_slotController.progressLabel.text = NumericFormatter.ToDelimitedString(m_fulfillments.Count) + "/" + NumericFormatter.ToDelimitedString(capacity);
        // Progress is fulfillments over capacity: 3 of 5 gives a "3/5" label and a bar of 0.6.
        // Reaching 5 gives 1 and removes the entry.
        float val = (float)m_fulfillments.Count / (float)capacity;
        m_slotController.progressBar.value = val;

        if (val >= 1)
        {
            m_destroyed = true;

            m_shouldBeShown = false;

            NGUITools.Destroy(m_slotController.gameObject);

            m_slotContainer.GetComponent<UITable>().Reposition(true);            
        }

        NGUITools.SetActive(m_slotController.gameObject, true);        
        m_slotContainer.GetComponent<UITable>().Reposition(true);
    }

    public void ProcessTELRILIOFulfillments(ChatWinController.FulfillmentUpdate amountAndUserFulfilled)
    {
        if (m_destroyed)
        {
            return;
        }

        if (m_onInitComplete != null)
        {
            m_onInitComplete(this);
            m_onInitComplete = null;
        }

        // Here the label shows capacity minus the reported amount: capacity 5 and amount 2 give
        // "3/5" and a bar of 0.6.
        int remainder = capacity - amountAndUserFulfilled.amount;
        m_slotController.progressLabel.text = NumericFormatter.ToDelimitedString(remainder) + "/" + NumericFormatter.ToDelimitedString(capacity);
        float val = (float)remainder / (float)capacity;
        m_slotController.progressBar.value = val;

        // A positive userFulfilled count hides the donate button if it is still showing.
        if (amountAndUserFulfilled.userFulfilled > 0 && m_slotController.donateButton.gameObject.activeSelf)
        {
            m_slotController.donateButton.gameObject.SetActive(false);
        }

        NGUITools.SetActive(m_slotController.gameObject, true);
        m_slotContainer.GetComponent<UITable>().Reposition(true);
    }

    public void ProcessFulfillmentComplete()
    {        
        this.Destroy();
    }

    public void Destroy()
    {
        // The slot object is destroyed only while it is still live and active. The flags are set
        // in every case, so later updates are ignored.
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
        // Hashing and equality use message.id alone.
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
