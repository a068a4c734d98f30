/*
 * Exposes a confirm and a cancel button as UIEventListener handles, so callers can attach their
 * own click handlers, and lets them hide the cancel button.
 */
using UnityEngine;

public class PlacementConfirmationController : MonoBehaviour
{
	[SerializeField]
	private GameObject m_confirmationButton;

	[SerializeField]
	private GameObject m_cancelButton;

	public UIEventListener ConfirmationButton
	{
		get
		{
			return UIEventListener.Get(m_confirmationButton);
		}
	}

	public UIEventListener CancelButton
	{
		get
		{
			return UIEventListener.Get(m_cancelButton);
		}
	}

	public void SetCancelVisibility(bool onoff)
	{
		m_cancelButton.SetActive(onoff);
	}
}
