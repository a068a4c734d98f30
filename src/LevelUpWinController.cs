using UnityEngine;

/// <summary>
/// Level-up popup. WinMgr calls Init with the texts each time it shows the window; the close and OK
/// buttons are wired on the first call only.
/// </summary>
public class LevelUpWinController : MonoBehaviour
{
	public UILabel messageLabel;
	public UILabel rewardLabel;
	public GameObject closeButton;
	public GameObject okButton;
	public UILabel okLabel;
	private bool m_isWired = false;

	public void Init(string message, string rewardMessage)
	{
		if (!m_isWired)
		{
			m_isWired = true;
			WinMgr.ModalInitHelper(gameObject, closeButton);
			if (okButton != null)
			{
				WinMgr.WireUpCloseButton(gameObject, okButton);
			}
		}

		if (okLabel != null)
			okLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
		messageLabel.text = message;
		rewardLabel.text = rewardMessage;
		// An empty reward hides its label, so the window shows the message alone.
		rewardLabel.gameObject.SetActive(!string.IsNullOrEmpty(rewardMessage));
	}

	private void OnEnable()
	{
		WinMgr.GetInstance().AddOpenedWindow(this.gameObject);
	}

	private void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
}
