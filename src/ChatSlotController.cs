/*
 * Drives one pooled row of the chat list. Init wires its buttons once, and SetMessage fills in the
 * sender's name and text and records the sender as the player that the inspect, info and visit
 * actions target. UpdateType colours the text by the bound message's type. Donate and accept
 * clicks go out through OnButtonClick and decline through OnCancelClick, so the owner of the row
 * decides what they do. Showing or hiding the inspect popup is reported to ChatWinController, and
 * Reset hides the optional controls and releases the message so the row can be reused.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

// Used to display messages in a chat loop
public class ChatSlotController : MonoBehaviour
{
    /// <summary>
    /// Sort key for ChatWinController's custom table sort, which places rows with larger values
    /// first.
    /// </summary>
    public double time;
    public UILabel titleLabel;
    public UILabel descLabel;
    public UILabel completeLabel;
    public UISlider progressBar;
    public UILabel progressLabel;
    public UIButton donateButton;
    public UIButton acceptJoinButton;
    public UIButton declineJoinButton;
    public UIButton inspectButton;
    public UIButton closeButton;

    public GameObject inspectWin;
    public UILabel inspectNameLabel;
    public GameObject visitButton;
    public GameObject profileButton;
    public UILabel visitButtonLabel;
    public UILabel profileButtonLabel;
    public UILabel donateButtonLabel;

    public GameObject infoButton;
    public UILabel infoButtonLabel;

    public ChatWinController chatWinController;
    public System.Action<ChatSlotController> OnFulfillmentReached;
    public Action OnButtonClick;
    public Action OnCancelClick;

    /// <summary>
    /// Message shown by this row; UpdateType reads its type, and Reset releases it before the row
    /// is reused.
    /// </summary>
    public IMessage message;

    /// <summary>
    /// Player the inspect popup acts on, filled by SetMessage and replaced with a fresh PlayerID by
    /// Init and Reset.
    /// </summary>
    private PlayerID m_userID;
    private bool m_initialized = false;

    public void Init()
    {
        // Guard so the InputHandler components below are added once; a second AddComponent on a
        // reused row would attach another handler to the same button.
        if (m_initialized)
        {
            return;
        }


        titleLabel.trueTypeFont = (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");
        descLabel.trueTypeFont = (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");
        completeLabel.trueTypeFont = (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");

        m_userID = new PlayerID();

        // The delegates are read at click time, so OnButtonClick and OnCancelClick can be set or
        // changed after Init.
        donateButton.gameObject.AddComponent<InputHandler>().OnClickAction = () =>
        {
            if (OnButtonClick != null)
            {
                OnButtonClick();
            }
        };

        acceptJoinButton.gameObject.AddComponent<InputHandler>().OnClickAction = () =>
        {
            if (OnButtonClick != null)
            {
                OnButtonClick();
            }
        };

        declineJoinButton.gameObject.AddComponent<InputHandler>().OnClickAction = () =>
        {
            if (OnCancelClick != null)
            {
                OnCancelClick();
            }
        };

        inspectButton.gameObject.AddComponent<InputHandler>().OnClickAction = () =>
        {
            // Toggles the popup only for a sender whose id is above -1 and differs from the local
            // player's id, so the player's own messages cannot be inspected.
            if ((Main.GetInstance().pm.GetPlayerID().id != m_userID.id) && (m_userID.id > -1)) // Don't inspect if user
            {
                if (inspectWin.activeSelf)
                {
                    HideInspectWin();
                }
                else
                {
                    ShowInspectWin();
                }
            }
        };

        // Toggles the popup like the inspect button, but without the sender check.
        closeButton.gameObject.AddComponent<InputHandler>().OnClickAction = () =>
        {
            if (inspectWin.activeSelf)
            {
                HideInspectWin();
            }
            else
            {
                ShowInspectWin();
            }
        };

        UIEventListener.Get(infoButton).onClick = (go) =>
        {
            PlayerInfo();
        };

        visitButton.gameObject.AddComponent<InputHandler>().OnClickAction = () =>
        {
            if ((Main.GetInstance().pm.GetPlayerID().id != m_userID.id) && (m_userID.id > -1))
            {
                VisitPlayer();
            }
        };


        visitButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_visit_button");
        infoButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_info_button");
        profileButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_profile_button");
        donateButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_donate_button");

        donateButton.gameObject.SetActive(false);
        progressBar.gameObject.SetActive(false);

        acceptJoinButton.gameObject.SetActive(false);
        declineJoinButton.gameObject.SetActive(false);

        m_initialized = true;
    }

    public void SetMessage(string chatName, string chatMessage, int userID)
    {
        // AddChatMessage in ChatWinController unicode-escapes text before sending, so names and
        // text are unescaped here before display.
        chatName = Util.UnicodeUnEscape(chatName);
        chatMessage = Util.UnicodeUnEscape(chatMessage);

        string chatPrefix = String.Empty;

        titleLabel.text = chatPrefix + " " + chatName;
        inspectNameLabel.text = chatName;
        descLabel.text = chatMessage;

        // Later clicks on inspect, info and visit act on this id and name.
        m_userID.id = userID;
        m_userID.name = chatName;
    }

    public void SetTime(string timeSet)
    {
        completeLabel.text = timeSet;
    }

    public void UpdateType()
    {
        // Three groups of types each get a fixed colour; any other type falls back to the colour
        // in the final branch.
        if ((message.GetMessage().type == CoreMessage.Type.DEMOTE_MESSAGE) || (message.GetMessage().type == CoreMessage.Type.KICKED_MESSAGE) || (message.GetMessage().type == CoreMessage.Type.LEFT_MESSAGE))
        {
            descLabel.color = new Color32(246, 89, 64, 255);
        }
        else if ((message.GetMessage().type == CoreMessage.Type.JOIN_ACCEPTED) || (message.GetMessage().type == CoreMessage.Type.JOIN_MESSAGE) || (message.GetMessage().type == CoreMessage.Type.PROMOTE_MESSAGE))
        {
            descLabel.color = new Color32(131, 255, 151, 255);
        }
        else if ((message.GetMessage().type == CoreMessage.Type.JOIN_REQUEST) || (message.GetMessage().type == CoreMessage.Type.TROOP_REQUEST))
        {
            descLabel.color = new Color32(251, 211, 91, 255);
        }
        else
        {
            // Color takes channels from 0 to 1, so dividing by 255 gives the same scale as the
            // Color32 values above.
            descLabel.color = new Color(255.0f / 255.0f, 252.0f / 255.0f, 213.0f / 255.0f, 255.0f / 255.0f);
        }
    }

    public void Reset()
    {
        // The popup is switched off directly rather than through HideInspectWin, so
        // ChatWinController is not told about it here.
        inspectWin.SetActive(false);

        progressBar.gameObject.SetActive(false);
        donateButton.gameObject.SetActive(false);

        acceptJoinButton.gameObject.SetActive(false);
        declineJoinButton.gameObject.SetActive(false);

        if (message != null)
        {
            message.ReleaseSlotController();
        }

        m_userID = new PlayerID();
    }

    public void OnDonate()
    {
        if (OnButtonClick != null)
        {
            OnButtonClick();
        }
    }

    private void PlayerInfo()
    {
        // Fetches the sender's player model from the server; the reply opens the player info
        // window if the model has a name, and otherwise posts a localized not-available notice.
        if (m_userID.id != -1)
        {
            Main.GetInstance().GetServer().GetPlayerBlob(m_userID, Player.PlayerBlobType.Model,
                (Dictionary<string, object> modelBlob) => {
                    PlayerModel model = new PlayerModel();
                    model.LoadData(modelBlob);

                    PlayerInfoData userID = model.GetPID();

                    if (!string.IsNullOrEmpty(userID.name))
                    {
                        WinMgr.GetInstance().ShowPlayerInfoWin(userID);
                    }
                    else
                    {
                        GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("info_not_available"));
                    }
                }
            );

            // Runs right after the request is sent, so the popup closes before the reply arrives.
            HideInspectWin();
        }
    }

    private void VisitPlayer()
    {
        // Refuses id -1; the visit button has already rejected the local player's own id before
        // calling this.
        if (m_userID.id != -1)
        {
            HideInspectWin();
            Main.GetInstance().StartPlayerVisit(m_userID);
        }
    }

    private void ShowInspectWin()
    {
        inspectWin.SetActive(true);
        // ChatWinController keeps this popup so that ClosePanel can hide it along with the chat
        // window.
        chatWinController.OnInspectWinShown(inspectWin);
    }

    private void HideInspectWin()
    {
        inspectWin.SetActive(false);
        chatWinController.OnInspectWinHidden();
    }
}
