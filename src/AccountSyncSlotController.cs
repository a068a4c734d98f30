/*
 * Fills one save-slot card in the account sync window, either as a select slot that formats its
 * fields through localized templates or as a confirm slot that shows text as given.
 */
using UnityEngine;

public class AccountSyncSlotController : MonoBehaviour  
{
	public UILabel titleLabel;
	public UILabel nameLabel;
	public UILabel allianceLabel;
	public UILabel ageLabel;
	public UILabel medalLabel;
	
	/// <summary>
	/// Clears the four data labels but keeps the title, so a reset card still shows its heading.
	/// </summary>
	public void ResetUI()
	{
		nameLabel.text = string.Empty;
		allianceLabel.text = string.Empty;
		ageLabel.text = string.Empty;
		medalLabel.text = string.Empty;
	}
	
	public void SetSelectSlot(bool load, string name, string alliance, string age, int medals)
	{
		if(load)
		{
			titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_load_title");
		}
		else
		{
			titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_overwrite_title");
		}
		// Name and alliance are unescaped before formatting, age already arrives as text, and
		// medals is converted, so 0 still appears in its template.
		nameLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_slot_name"), Util.UnicodeUnEscape(name));
		allianceLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_slot_alliance"), Util.UnicodeUnEscape(alliance));
		ageLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_slot_age"), age);
		medalLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_slot_medals"), medals.ToString());
		
	}
	
	/// <summary>
	/// The window passes the select cards' already formatted label text here, so no template is
	/// applied a second time.
	/// </summary>
	public void SetConfirmSlot(string name, string alliance, string age, string medals)
	{
		titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("account_sync_selected_title");
		nameLabel.text = name;
		allianceLabel.text = alliance;
		ageLabel.text = age;
		medalLabel.text = medals;
	}
}
