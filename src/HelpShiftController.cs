/*
 * Wraps the in-app help SDK. Init installs it with the API key, domain and app id from GlobalVars.
 * Show collects the player's profile and payment fields into custom metadata and opens the FAQ
 * screen with it. Init must run before Show, because help stays null until then.
 */
using UnityEngine;
using System.Collections.Generic;

public class HelpShiftController{

	private Helpshiftandroid.Helpshift help;


	public HelpShiftController() {
		
	}

	public void Init(){
		help = new Helpshiftandroid.Helpshift ();
		help.install (GlobalVars.HelpShift_API_KEY, GlobalVars.HelpShift_DOMAIN_NAME, GlobalVars.HelpShift_APP_ID_ANDROID);
	}


	public void Show(){
		/*
		 * Sending predefined CIF's Metadata
		 */

		Dictionary<string, object> customMetadata = new Dictionary<string, object>();

		// Every metadata value is turned into a string before it is added, so numbers and booleans
		// reach the help desk as text.
		Main main              = Main.GetInstance();
		string playerID        = main.pm.GetPlayerID().id.ToString();
		string currentLvl	   = main.pm.GetLevel().ToString();
		string currentCrowns   = main.pm.GetTotalStat(TagEnum.GEMS).ToString();
		string currentAlliance = main.pm.GetAllianceName();
		string nation          = Tag.GetStringFromTag(main.pm.GetNation());
		string currentAge      = main.pm.GetAge().ToString();
		string payingUser	   = main.player.IsPayer.ToString();
		string paymentTier     = main.player.PayTier.ToString();
		string paymentAmount   = main.player.PayAmount.ToString();
		// When a date is missing, the literal text "null" is sent rather than an empty or absent
		// entry.
		string installDate     = "null";
		string lastPaymentDate = "null";
		if( main.player.CreationDate != null ) {
			installDate = main.player.CreationDate;
		}
		if( main.player.LastPaymentDate != null ) {
			lastPaymentDate = main.player.LastPaymentDate;
		}

		customMetadata.Add("uid", playerID);
		customMetadata.Add("player_level", currentLvl);
		customMetadata.Add("current_crowns", currentCrowns);
		customMetadata.Add("alliance_name", currentAlliance);
		customMetadata.Add("nation", nation);
		customMetadata.Add("age", currentAge);
		customMetadata.Add("paid_user", payingUser);
		customMetadata.Add("paytier", paymentTier);
		customMetadata.Add("payamount", paymentAmount);
		customMetadata.Add("install_date", installDate);
		customMetadata.Add("last_purchase_date", lastPaymentDate);

		// Only paying players get the tag, so the help desk can filter by it.
		if(main.player.IsPayer) {
			customMetadata.Add("hs-tags", new string[] {"paid_user"}); //To add tags .
		}
		// Contact Us stays available at all times, and after contacting, the user goes straight to
		// the conversation. The metadata dictionary is nested under its own key.
		Dictionary<string, object> configMap_2 = new Dictionary<string, object>();

		configMap_2.Add("enableContactUs", "always");
		configMap_2.Add("gotoConversationAfterContactUs", "yes");

		configMap_2.Add("hs-custom-metadata", customMetadata);

		help.showFAQs(configMap_2);
	}


	
}
