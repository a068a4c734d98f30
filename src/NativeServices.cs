/*
 * Wraps Android platform services behind static calls: support and feedback emails prefilled with
 * device and player details, cloud and local notification registration, and alerts and popups.
 * Alert state lives in static fields, so only one native alert can be open at a time. A non-null
 * m_alertButtonOne marks that alert as open. The button-click and cancel events are subscribed
 * when an alert is shown and removed when it is answered. The OK box and link dialog go through
 * WinMgr's confirm popup and also store text for a fallback window that OnGUI draws.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using UnityEngine;

public static class NativeServices
{
	[DllImport("__Internal", EntryPoint="CALLALIORegisterForLocalNotifications")]
	private static extern void CALLALIORegisterForLocalNotifications();

	public static void InitiateCSEmail()
	{
		Main instance = Main.GetInstance();
		string cSEmail = GlobalVars.CSEmail;
		// The subject is a localized template filled with the game name. The body puts a blank
		// request area above a block of support fields: UTC time, version, player id, category,
		// language, device, OS and the two quality settings.
		string title = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_csemail_title"), GlobalVars.Gamename);
		string body = string.Format("<Please enter request here>\n\n\n -- SUPPORT INFORMATION, DO NOT DELETE BELOW THIS LINE --\ntime={0} \ngame={1} \nversion={2} \nplayerid={3} \ncategory={4} \nlanguage={5} \ndevice type={6} \nOS version={7} \nQuality={8}/{9}", new object[]
		{
			DateTime.UtcNow,
			GlobalVars.Gamename,
			instance.buildVersion.MasterVersionString,
			instance.player.id.id,
			"Support Request",
			instance.buildVersion.Language,
			SystemInfo.deviceModel,
			SystemInfo.operatingSystem,
			ScalabilityMgr.GetAssetQuality(),
			ScalabilityMgr.GetDeviceCompression()
		});
		string no_email_text = string.Format(instance.miscMessagesMgr.GetWithLoc("popup_csemail"), cSEmail, instance.player.id.id);
		NativeServices.InitiateEmail(cSEmail, title, body, false, no_email_text);
	}

	public static void InitiateFeedbackEmail()
	{
		Main instance = Main.GetInstance();
		string feedbackEmail = GlobalVars.FeedbackEmail;
		string title = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_feedbackemail_title"), GlobalVars.Gamename);
		// Same body layout as the support email; only the localized keys, the address and the
		// category value "Feedback" differ.
		string body = string.Format("<Please enter request here>\n\n\n -- SUPPORT INFORMATION, DO NOT DELETE BELOW THIS LINE --\ntime={0} \ngame={1} \nversion={2} \nplayerid={3} \ncategory={4} \nlanguage={5} \ndevice type={6} \nOS version={7} \nQuality={8}/{9}", new object[]
		{
			DateTime.UtcNow,
			GlobalVars.Gamename,
			instance.buildVersion.MasterVersionString,
			instance.player.id.id,
			"Feedback",
			instance.buildVersion.Language,
			SystemInfo.deviceModel,
			SystemInfo.operatingSystem,
			ScalabilityMgr.GetAssetQuality(),
			ScalabilityMgr.GetDeviceCompression()
		});
		string no_email_text = string.Format(instance.miscMessagesMgr.GetWithLoc("popup_feedbackemail"), feedbackEmail, instance.player.id.id);
		NativeServices.InitiateEmail(feedbackEmail, title, body, false, no_email_text);
	}

	public static void InitiateEmail(string addr, string subject, string body, bool isHTML, string noemail_text)
	{
		EtceteraAndroid.showEmailComposer(addr, subject, body, isHTML);
	}

	public static void RegisterLocalNotifications()
	{
	}

	/// <summary>
	/// Each call subscribes another pair of handlers to the registration events. On success the
	/// registration id is stored on Main and the server is asked to approve notifications for the
	/// current player; on failure a localized toast is shown.
	/// </summary>
	public static void RegisterRemoteNotifications()
	{
		DBG.Log("Starting GCM Registration and checking for notifications");
		NativeServices.m_delayBeforeGCMRegsiter = 1f;
		GoogleCloudMessaging.checkForNotifications();
		string text = "YOUR_GCM_SENDER_ID";
		GoogleCloudMessaging.register(text);
		GoogleCloudMessagingManager.registrationSucceededEvent += delegate(string registrationId)
		{
			DBG.Log("Registration with GCM succeeded");
			Main.GetInstance().notificationId = registrationId;
			Main.GetInstance().GetServer().ApproveNotifications(Main.GetInstance().player.id.id);
		};
		GoogleCloudMessagingManager.registrationFailedEvent += delegate(string failureMessage)
		{
			DBG.Log("Registration failure " + failureMessage);
			string withLoc = Main.GetInstance().miscMessagesMgr.GetWithLoc("google_registration_error");
			EtceteraAndroid.showToast(withLoc, false);
		};
	}

	public static void StartTrackingNotifications()
	{
		// Every received notification is reported as a click event carrying the notification
		// payload; each call adds one more subscriber.
		EtceteraAndroidManager.notificationReceivedEvent += delegate(string s)
		{
			Analytics.GetEvent<NotificationClickEvent>(null).ClickNotif(string.Empty, s);
		};
	}

	public static void CheckForNotifications()
	{
		EtceteraAndroid.checkForNotifications();
	}

	public static void RequestNotification()
	{
	}

	public static void ShowNativeOkBox(string title, string message, string button, Action onClick)
	{
		// Storing the message makes OnGUI draw the fallback window whenever it runs, in addition
		// to the WinMgr popup.
		NativeServices.ComputeSize();
		NativeServices.m_okText = button;
		NativeServices.m_okClick = onClick;
		NativeServices.m_title = title;
		NativeServices.m_message = message;
		WinMgr.GetInstance().ShowConfirmPopup(title, message, onClick, button, null);
	}

	public static void ShowNativeLinkDialog(string title, string message, string button, string url)
	{
		NativeServices.ComputeSize();
		// On confirm, the URL opens if one was given, the three loading flags are cleared, and the
		// game soft-resets.
		Action onClick = delegate()
		{
			if (url != null)
			{
				Application.OpenURL(url);
			}
			GlobalVars.isInSoftReset = false;
			GlobalVars.isInWorldInitialization = false;
			GlobalVars.isLoadingPlayer = false;
			Main.GetInstance().SoftReset();
		};
		NativeServices.m_okText = button;
		NativeServices.m_okClick = onClick;
		NativeServices.m_title = title;
		NativeServices.m_message = message;
		WinMgr.GetInstance().ShowConfirmPopup(title, message, onClick, button, null);
	}

	private static void ComputeSize()
	{
		// The box is half the screen on each axis: on a 1920x1080 screen it is 960x540, and OnGUI
		// centres it at (480, 270).
		NativeServices.m_boxWidth = Screen.width / 2;
		NativeServices.m_boxHeight = Screen.height / 2;
	}

	public static void OnGUI()
	{
		if (NativeServices.m_message != null)
		{
			GUI.Window(0, new Rect((float)(Screen.width / 2 - NativeServices.m_boxWidth / 2), (float)(Screen.height / 2 - NativeServices.m_boxHeight / 2), (float)NativeServices.m_boxWidth, (float)NativeServices.m_boxHeight), new GUI.WindowFunction(NativeServices.DoWindow), NativeServices.m_title);
		}
	}

	private static void DoWindow(int windowId)
	{
		// Layout is relative to the box. The label is half its width and height, starting an
		// eighth down; the button is a quarter wide and an eighth tall, two eighths above the
		// bottom. For a 960x540 box the label is 480x270 at (240, 67), and the button is 240x67 at
		// (360, 406).
		int num = NativeServices.m_boxWidth / 2;
		int num2 = NativeServices.m_boxHeight / 2;
		int num3 = NativeServices.m_boxWidth / 4;
		int num4 = NativeServices.m_boxHeight / 8;
		GUI.Label(new Rect((float)(NativeServices.m_boxWidth / 2 - num / 2), (float)num4, (float)num, (float)num2), NativeServices.m_message);
		if (GUI.Button(new Rect((float)(NativeServices.m_boxWidth / 2 - num3 / 2), (float)(NativeServices.m_boxHeight - num4 * 2), (float)num3, (float)num4), NativeServices.m_okText))
		{
			NativeServices.m_okClick.Invoke();
		}
	}

	public static void ShowNativeAlert(string title, string message, string buttonOne, string buttonTwo, Action okCallback, Action noCallback, bool wipeNativePrompts = true)
	{
		// A non-null first label means an alert is still open, so this call is dropped rather than
		// replacing that alert's callbacks.
		if (NativeServices.m_alertButtonOne != null)
		{
			DBG.Log("Trying to show native alert while one is on screen", DBG.LogSeverity.ERROR);
			return;
		}
		string buttonOne2 = buttonOne;
		string buttonTwo2 = buttonTwo;
		NativeServices.m_alertButtonOne = buttonOne;
		NativeServices.m_alertButtonTwo = buttonTwo;
		NativeServices.m_okCallback = okCallback;
		NativeServices.m_noCallback = noCallback;
		NativeServices.m_wipeNativePrompts = wipeNativePrompts;
		NativeServices.m_singleButton = false;
		NativeServices.RegisterPromptCallbacks();
		EtceteraAndroid.showAlert(title, message, buttonOne2, buttonTwo2);
	}

	public static void ShowNativeAlert(string title, string message, string buttonOne, Action okCallback, bool wipeNativePrompts = true)
	{
		if (NativeServices.m_alertButtonOne != null)
		{
			DBG.Log("Trying to show native alert while one is on screen", DBG.LogSeverity.ERROR);
			return;
		}
		string buttonOne2 = buttonOne;
		NativeServices.m_alertButtonOne = buttonOne;
		NativeServices.m_okCallback = okCallback;
		NativeServices.m_wipeNativePrompts = wipeNativePrompts;
		NativeServices.m_singleButton = true;
		NativeServices.RegisterPromptCallbacks();
		EtceteraAndroid.showAlert(title, message, buttonOne2);
	}

	private static void PromptClicked(string buttonString)
	{
		NativeServices.UnregisterPromptCallbacks();
		// The clicked label picks the callback by its text, so if both labels are equal the first
		// always wins; a null or empty label runs neither callback.
		bool flag = buttonString != null && buttonString.Length > 0;
		if (flag)
		{
			NativeServices.UnregisterPromptCallbacks();
			if (buttonString == NativeServices.m_alertButtonOne)
			{
				NativeServices.m_okCallback.Invoke();
			}
			else if (buttonString == NativeServices.m_alertButtonTwo)
			{
				NativeServices.m_noCallback.Invoke();
			}
		}
		// With wiping off, the stored labels stay set, and later ShowNativeAlert calls are refused
		// until WipeNativePrompts runs.
		if (NativeServices.m_wipeNativePrompts)
		{
			NativeServices.WipeNativePrompts();
		}
	}

	private static void PromptBackClicked()
	{
		// For the single-button alert, backing out counts as pressing its button: the OK callback
		// runs and the state is always wiped.
		NativeServices.UnregisterPromptCallbacks();
		NativeServices.m_okCallback.Invoke();
		NativeServices.WipeNativePrompts();
	}

	public static void WipeNativePrompts()
	{
		NativeServices.m_alertButtonOne = null;
		NativeServices.m_alertButtonTwo = null;
		NativeServices.m_okCallback = null;
		NativeServices.m_noCallback = null;
	}

	/// <summary>
	/// The two-button cancel unregisters and wipes the state; no callback runs.
	/// </summary>
	private static void PromptCancelled()
	{
		NativeServices.UnregisterPromptCallbacks();
		NativeServices.WipeNativePrompts();
	}

	private static void RegisterPromptCallbacks()
	{
		// Unregistering chooses the cancel handler from m_singleButton, so that flag must not
		// change between this call and the matching UnregisterPromptCallbacks. ShowNativeAlert
		// keeps this true by refusing new alerts while one is open.
		EtceteraAndroidManager.alertButtonClickedEvent += new Action<string>(NativeServices.PromptClicked);
		if (NativeServices.m_singleButton)
		{
			EtceteraAndroidManager.alertCancelledEvent += new Action(NativeServices.PromptBackClicked);
		}
		else
		{
			EtceteraAndroidManager.alertCancelledEvent += new Action(NativeServices.PromptCancelled);
		}
	}

	private static void UnregisterPromptCallbacks()
	{
		EtceteraAndroidManager.alertButtonClickedEvent -= new Action<string>(NativeServices.PromptClicked);
		if (NativeServices.m_singleButton)
		{
			EtceteraAndroidManager.alertCancelledEvent -= new Action(NativeServices.PromptBackClicked);
		}
		else
		{
			EtceteraAndroidManager.alertCancelledEvent -= new Action(NativeServices.PromptCancelled);
		}
	}

	private static string m_okText;

	private static Action m_okClick;

	private static Action m_closeClick;

	private static string m_title;

	private static string m_message;

	private static int m_boxWidth;

	private static int m_boxHeight;

	private static float m_delayBeforeGCMRegsiter;

	private static Timer m_GCMDelayTimer;

	private static string m_alertButtonOne;

	private static string m_alertButtonTwo;

	private static Action m_okCallback;

	private static Action m_noCallback;

	private static bool m_wipeNativePrompts;

	private static bool m_singleButton;
}
