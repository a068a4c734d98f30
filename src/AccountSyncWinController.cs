/*
 * Runs a two-page account sync dialog: a landing page compares a save to load with the current
 * player's save, and a confirm page shows the chosen one. DisplayGameFiles with arguments fills
 * both cards and stores the id to load. A landing button copies its card's label text into the
 * confirm card and records whether the choice is an overwrite. The confirm button then either
 * overwrites the Google Play connection or logs in by the stored id, closing the window in both
 * cases, while the return button goes back to the landing page with its cards unchanged.
 */
using UnityEngine;
using System;
using MiniJSON;

public class AccountSyncWinController : MonoBehaviour 
{
	public GameObject confirmWin;
	public GameObject landingWin;
	
	public AccountSyncSlotController loadGameSlot;
	public AccountSyncSlotController overwriteGameSlot;
	public AccountSyncSlotController confirmGameSlot;
	
	public GameObject landingOverwriteButton;
	public UILabel overwriteButtonLabel;
	public GameObject landingLoadButton;
	public UILabel loadButtonLabel;
	public GameObject confirmLoadButton;
	public UILabel confirmLoadButtonLabel;
	public GameObject confirmDenyButton;
	public UILabel confirmDenyButtonLabel;
	
	public UILabel landingTitleLabel;
	public UILabel landingDescLabel;
	
	public UILabel confTitleLabel;
	public UILabel confDescLabel;
	
	/// <summary>
	/// Set only by DisplayGameFiles with arguments; it stays -1 until then, and the load
	/// confirmation passes it as it is.
	/// </summary>
	private int loadId = -1;
	/// <summary>
	/// True when the confirm page was opened from the overwrite card; the confirm button reads it
	/// to pick its action.
	/// </summary>
	private bool overwrite = false;
	private static System.Action<bool> aol;
	
	public void Init()
	{
		landingTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_title");
		landingDescLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_desc");
		overwriteButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_overwritebutton");
		loadButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_loadbutton");
		confirmLoadButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_confirmbutton");
		confirmDenyButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_returnbutton");
		
		// Handlers are added with +=, so each further call to Init adds another copy and one click
		// then runs it more than once.
		UIEventListener.Get(landingOverwriteButton).onClick += (go) =>
		{
			DisplayConfirmedGame(false, overwriteGameSlot.nameLabel.text, overwriteGameSlot.allianceLabel.text, 
				overwriteGameSlot.ageLabel.text, overwriteGameSlot.medalLabel.text);
		};
		
		UIEventListener.Get(landingLoadButton).onClick += (go) =>
		{
			DisplayConfirmedGame(true, loadGameSlot.nameLabel.text, loadGameSlot.allianceLabel.text, loadGameSlot.ageLabel.text, loadGameSlot.medalLabel.text);
		};
		
		UIEventListener.Get(confirmLoadButton).onClick += (go) =>
		{
			// The overwrite callback ignores its result, and the window is hidden right after
			// either call without waiting for it.
			if(overwrite)
			{
				SocialNetworkMgr.instance.OverwriteConnection(SocialNetwork.GOOGLEPLAY, (success) =>
					{
					});
			}
			else
			{
				Main.GetInstance().LoginByID(loadId, true);
			}
			WinMgr.GetInstance().HideAccountSyncWin();
		};
		
		UIEventListener.Get(confirmDenyButton).onClick += (go) =>
		{
			DisplayGameFiles();
		};
	}
	
	public void ResetSlots()
	{
		loadGameSlot.SetSelectSlot(true, string.Empty, string.Empty, string.Empty, 0);
		overwriteGameSlot.SetSelectSlot(false, string.Empty, string.Empty, string.Empty, 0);
		confirmGameSlot.SetConfirmSlot(string.Empty, string.Empty, string.Empty, string.Empty);
	}
	
	public void DisplayGameFiles()
	{
		landingWin.gameObject.SetActive(true);
		confirmWin.gameObject.SetActive(false);
	}
	
	/// <summary>
	/// The overwrite card shows the current player: name, alliance, age name, and the rating cast
	/// to int as medals.
	/// </summary>
	public void DisplayGameFiles(int userId, string name, string alliance, int age, int medals)
	{
		loadId = userId;
		PlayerModel pm = Main.GetInstance().pm;
		
		landingWin.gameObject.SetActive(true);
		confirmWin.gameObject.SetActive(false);
		
		loadGameSlot.SetSelectSlot(true, name, alliance, Age.GetAgeName(age), medals);
		overwriteGameSlot.SetSelectSlot(false, pm.id.name, pm.GetAllianceName(), Age.GetAgeName(pm.GetAge()), (int)Main.GetInstance().psm.rating);
	}
	
	public void DisplayConfirmedGame(bool load, string name, string alliance, string age, string medals)
	{
		overwrite = !load;
		landingWin.gameObject.SetActive(false);
		confirmWin.gameObject.SetActive(true);
		
		confTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_title");
		if(load)
		{
			confDescLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_confirm_load");
		}
		else
		{
			confDescLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_confirm_overwrite");
		}
		confirmGameSlot.SetConfirmSlot(name, alliance, age, medals);
	}
}
