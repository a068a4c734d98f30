/*
 * Fills one inbox row from a mail record given as a string-keyed dictionary, and wires up its
 * buttons. Init shows the sender, the mail's age and a crest, then branches on the mail type.
 * Alliance invites get the accept/deny panel, and every other type gets a text panel, where a
 * system mail can also carry a link button. Accept and deny each call the server, and only on
 * success do they delete the mail and destroy this row.
 */
using System.Collections.Generic;
using UnityEngine;

public class InboxSlotController : MonoBehaviour
{
	/// <summary>
	/// Returned by GetId and advanced only by UpdateId; nothing here sets it otherwise, so it
	/// starts at zero.
	/// </summary>
	private int m_id;

	public UISprite sprite;

	public UILabel senderNameLabel;

	public UILabel senderClanLabel;

	public UILabel sendTimeLabel;

	public UILabel messageWindowLabel;

	public UILabel buttonWindowTitleLabel;

	public UILabel buttonWindowDescriptionLabel;

	public UILabel acceptButtonLabel;

	public UILabel denyButtonLabel;

	public UILabel linkButtonLabel;

	public GameObject acceptButton;

	public GameObject denyButton;

	public GameObject linkButton;

	public GameObject buttonWindow;

	public GameObject allianceWindow;

	public GameObject messageWindow;

	public bool isMessageWindowActive;

	/// <summary>
	/// The mail's send time as parsed from its time field; Init shows its gap to Main.getTime() as
	/// the age and passes it back to the server when an invite is denied.
	/// </summary>
	public double time;

	public int GetId()
	{
		return m_id;
	}

	public void UpdateId()
	{
		m_id++;
	}

	public void Init(Dictionary<string, object> mail)
	{
		// Each field is cast to string before use, so time, fromUsername, allianceName, type and
		// sprite must be present as strings.
		time = double.Parse((string)mail["time"]);
		senderNameLabel.text = Util.UnicodeUnEscape((string)mail["fromUsername"]);
		senderClanLabel.text = Util.UnicodeUnEscape((string)mail["allianceName"]);
		sendTimeLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_time"), UIMarkup.GetTimeString(Main.getTime() - time));
		linkButton.SetActive(false);
		MailType mailType = Enums.Str2Enum<MailType>((string)mail["type"]);
		// Only ALLIANCE_INVITE uses the button panel; every other type shows the text panel.
		isMessageWindowActive = ((mailType != MailType.ALLIANCE_INVITE) ? true : false);
		string spriteName = (string)mail["sprite"];
		// Non-system mails name an alliance crest, so sprite "3" becomes "alliance_crest_3"; if
		// that lookup fails, the request icon from the tag table is used instead.
		if (mailType != MailType.SYSTEM)
		{
			spriteName = "alliance_crest_" + spriteName;
		}
		if (!sprite.SetUISpriteNameUsingXmlId(spriteName, true))
		{
			spriteName = Tag.GetStringFromTag(TagEnum.alliance_request_icon);
			sprite.SetUISpriteNameUsingXmlId(spriteName, false);
		}
		WinMgr.MakePixelPerfectTimesPercent(sprite, 1f);
		if (isMessageWindowActive)
		{
			buttonWindow.SetActive(false);
			messageWindow.SetActive(true);
			string messageText = string.Empty;
			switch (mailType)
			{
			case MailType.SYSTEM:
			{
				senderNameLabel.text = (string)mail["subject"];
				senderClanLabel.text = string.Empty;
				messageText = (string)mail["message"];
				int linkAllianceId = int.Parse((string)mail["allianceId"]);
				// An alliance id of -2 marks a link mail: fromUsername becomes the button caption
				// and allianceName is read as the URL to open.
				if (linkAllianceId == -2)
				{
					linkButton.SetActive(true);
					linkButtonLabel.text = (string)mail["fromUsername"];
					string url = (string)mail["allianceName"];
					UIEventListener.Get(linkButton).onClick += delegate
					{
						if (url != null)
						{
							// By click time the sender label holds the subject set above.
							Analytics.GetEvent<NotificationClickEvent>().ClickInbox(senderNameLabel.text, url);
							Application.OpenURL(url);
						}
					};
				}
				break;
			}
			case MailType.ALLIANCE_KICKED:
				messageText = Main.GetInstance().miscMessagesMgr.GetWithLoc("mail_kicked");
				break;
			case MailType.ALLIANCE_REJECTED:
				messageText = Main.GetInstance().miscMessagesMgr.GetWithLoc("mail_rejected");
				break;
			}
			// Mail types other than the three handled here leave the message empty.
			UpdateMessageWindow(messageText);
			return;
		}
		allianceWindow.SetActive(true);
		messageWindow.SetActive(false);
		// The description reuses the alliance name already unescaped into the clan label.
		UpdateButtonWindow(senderClanLabel.text);
		string mailId = (string)mail["id"];
		int allianceId = int.Parse((string)mail["allianceId"]);
		UIEventListener.Get(acceptButton).onClick += delegate
		{
			Main.GetInstance().GetServer().AddAllianceMember(allianceId, string.Empty, delegate(bool success)
			{
				// On failure nothing changes and the row stays in place.
				if (success)
				{
					Main.GetInstance().pm.SetClanId(allianceId);
					Main.GetInstance().pm.SetAllianceNameAndCrest(senderClanLabel.text, 0);
					Analytics.GetEvent<AllianceUserEvent>().Join(allianceId);
					Main.GetInstance().player.DeleteMail(mailId);
					NGUITools.Destroy(base.gameObject);
				}
			});
		};
		UIEventListener.Get(denyButton).onClick += delegate
		{
			Main.GetInstance().GetServer().DeleteAllianceInvite(allianceId, time, delegate(bool success)
			{
				if (success)
				{
					Main.GetInstance().player.DeleteMail(mailId);
					NGUITools.Destroy(base.gameObject);
				}
			});
		};
	}

	public void UpdateButtonWindow(string allianceName)
	{
		acceptButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_accept_button");
		denyButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_deny_button");
		buttonWindowTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_inbox_title_label");
		buttonWindowDescriptionLabel.text = allianceName;
	}

	public void UpdateMessageWindow(string message)
	{
		messageWindowLabel.text = message;
	}
}
