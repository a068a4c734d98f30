/*
 * One row in the friend list. It shows the friend's name, downloads their profile picture and
 * wires the attack button. Assigning Model does all of the wiring. An attack hides the list and
 * fetches the friend's status. It stops with a global message if the status is null or a shield is
 * active; otherwise it opens the settings window and starts the attack.
 */
using System;
using System.Collections;
using UnityEngine;

public class FacebookFriendSlotController : MonoBehaviour
{
	[SerializeField]
	private UILabel m_nameLabel;

	[SerializeField]
	private UITexture m_profileTexture;

	[SerializeField]
	private GameObject m_attackButton;

	[SerializeField]
	private GameObject m_donateButton;

	/// <summary>
	/// onClick is assigned rather than added to, so setting Model again replaces the earlier
	/// handlers.
	/// </summary>
	private UIEventListener AttackButton { get { return UIEventListener.Get(m_attackButton); } }
	private UIEventListener DonateButton { get { return UIEventListener.Get(m_donateButton); } }

	private string Name
	{
		get { return m_nameLabel.text; }
		set { m_nameLabel.text = value; }
	}
	private Texture ProfilePicture
	{
		get { return m_profileTexture.mainTexture; }
		set { m_profileTexture.mainTexture = value; }
	}

	private SocialFriend m_model;

	public SocialFriend Model
	{
		get { return m_model; }
		set
		{
			m_model = value;

			AttackButton.onClick = delegate(GameObject go) {
				WinMgr.GetInstance().HideFacebookListWin();
				PlayerID friend =  new PlayerID();
				friend.id = m_model.userId;
				friend.name = m_model.name;
				DBG.AddEventHistory("facebook_friend_attack: " + friend.name);
				PlayerStatusQuery.GetPlayerStatusData(friend, delegate(PlayerStatusModel psm) {
					if (psm == null)
					{
						GlobalMessage.Add(UIMarkup.errorColor + "Unable to attack: " + friend.name + ". There was an error retrieving their data.");
						return;
					}
					// A shield ending after the current time blocks the attack. For example,
					// shieldEndTime 1000 with the time at 900 gives 100, which is greater than 0.
					if (psm.shieldEndTime - Main.getTime() > 0)
					{
						GlobalMessage.Add(UIMarkup.errorColor + "Unable to attack: " + friend.name + " has a peace treaty.");
						return;
					}
					WinMgr.GetInstance().ShowSettingsWin();
					Main.GetInstance().StartPlayerAttack(psm.playerId, null, psm, false);
				});
			};

			DonateButton.onClick = delegate(GameObject go) {
			};

			Name = m_model.name;

			// Only a non-empty URL starts a download. The failure callback does nothing, so the
			// texture stays as it was.
			if (m_model.pictureURL != null && m_model.pictureURL != string.Empty)
			{
				StartCoroutine(RequestProfilePicture(m_model.pictureURL, delegate(Texture profilePicture) {
					ProfilePicture = profilePicture;
				}, delegate() {
					
				}));
			}
		}
	}

	private IEnumerator RequestProfilePicture(string url, Action<Texture> onSuccess, Action onFailure)
	{
		var request = new WWW(url);
		// The coroutine waits until the download finishes, and it counts as successful when the
		// error is null or empty.
		yield return request;
		if (string.IsNullOrEmpty(request.error))
		{
			onSuccess((Texture)request.texture);
		}
		else
		{
			onFailure();
		}
	}
}
