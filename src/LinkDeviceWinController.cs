/*
 * Runs a multi-screen wizard that links the current player account to another device through
 * Google Play. Three panels (active choice, code input and notification) are switched on and off
 * by the Load/Set methods. Each of these methods records the screen now shown and the screen the
 * back button should return to. Button handlers wired in Init read those two fields to decide the
 * next screen. An old device asks the server for a link code and shows it with a live expiry
 * countdown; a new device sends a typed code, and sends are throttled between clicks.
 * ShowBeginning is the entry point; it branches on whether Google Play is already connected.
 */
using UnityEngine;
using System;

public class LinkDeviceWinController : MonoBehaviour
{
    public GameObject activeWin;
    public GameObject notificationWin;
    public GameObject inputWin;
    public GameObject closeButton;
    public GameObject backButton;
    public GameObject activeConfirmButton;
    public GameObject activeDenyButton;
    public GameObject inputConfirmButton;
    public GameObject notificationConfirmButton;
    public UILabel activeConfirmButtonLabel;
    public UILabel activeDenyButtonLabel;
    public UILabel inputConfirmButtonLabel;
    public UILabel notificationConfirmButtonLabel;
    public UILabel titleLabel;
    public UILabel activeBodyLabel;
    public UILabel activeDescLabel;
    public UILabel inputBodyLabel;
    public UILabel inputDescLabel;
    public UILabel inputInputLabel;
    public UILabel inputDurationLabel;
    public UILabel notificationBodyLabel;
    public Collider inputInputCollider;

    /// <summary>
    /// True when the player picked the "old" button on the account-type screen; it chooses between
    /// the give-code and enter-code screens and is passed back into LoadDeviceType.
    /// </summary>
    bool m_isOldDevice;

    /// <summary>
    /// m_currentMenu is the screen on display and m_lastMenu is the back button's target; None
    /// means there is no back target.
    /// </summary>
    DeviceMenu m_lastMenu, m_currentMenu;

    double m_lastConfirmClick = 0;    
    /// <summary>
    /// Time of the last code request or receipt. It starts at 0, so the first SetGiveCode call
    /// requests a code whenever the current time exceeds DeviceLinkCodeLife.
    /// </summary>
    double m_lastCodeGeneration = 0;
    string m_lastCode = null;

    public bool GetDeviceAccountType()
    {
        return m_isOldDevice;
    }

    public void Init()
    {
        titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_title");

        UIEventListener.Get(closeButton).onClick += delegate (GameObject go)
        {
            WinMgr.GetInstance().HideLinkDeviceWin();
        };

        UIEventListener.Get(backButton).onClick += delegate (GameObject go)
        {
            // Screens from the device-type step onward set m_lastMenu; the first screens set None
            // and hide the back button, so neither branch runs there.
            if (m_lastMenu == DeviceMenu.LoadAccountType)
                LoadAccountType();
            else if (m_lastMenu == DeviceMenu.LoadDeviceType)
                LoadDeviceType(m_isOldDevice);
        };

        UIEventListener.Get(activeConfirmButton).onClick += delegate (GameObject go)
        {
            // The same confirm and deny buttons serve two screens, and m_currentMenu tells which
            // screen's meaning applies.
            if (m_currentMenu == DeviceMenu.LoadAccountType)
            {
                m_isOldDevice = true;
                LoadDeviceType(m_isOldDevice);
            }
            else if (m_currentMenu == DeviceMenu.LoadDeviceType)
            {
                SetNotification();
            }
        };

        UIEventListener.Get(activeDenyButton).onClick += delegate (GameObject go)
        {
            if (m_currentMenu == DeviceMenu.LoadAccountType)
            {
                m_isOldDevice = false;
                LoadDeviceType(m_isOldDevice);
            }
            else if (m_currentMenu == DeviceMenu.LoadDeviceType)
            {
                if (m_isOldDevice)
                {
                    SetGiveCode();
                }
                else
                {
                    SetEnterCode();
                }
            }
        };

        UIEventListener.Get(inputConfirmButton).onClick += delegate (GameObject go)
        {
            double time = Main.getTime();
            // A click is accepted only if more than 2 units of Main.getTime have passed since the
            // last accepted click. Rejected clicks do not move the timestamp, so spamming the
            // button does not extend the wait.
            if (m_lastConfirmClick + 2 < time)
            {
                m_lastConfirmClick = time;
                SocialNetwork network = SocialNetwork.GAMECENTER;
                network = SocialNetwork.GOOGLEPLAY;
                string code = inputInputLabel.text.Trim();
                // The timestamp is already updated at this point, so an empty or whitespace-only
                // entry still uses up the cooldown without sending anything.
                if (!string.IsNullOrEmpty(code))
                {
                    code = Util.EscapeStringValue(code);
                    string sid = SocialNetworkMgr.instance.GetNetwork(network);
                    // Nothing is sent unless SocialNetworkMgr returns an id for the network.
                    if (sid != null) {
                        string sname = SocialNetworkMgr.instance.GetSocialName(network);
                        Main.GetInstance().GetServer().GetDeviceLinkUser(
                             Main.GetInstance().player.id.id,
                             network, sid, sname, code,
                             delegate (bool success) {
                             });
                    }
                }
            }
            else
            {
                GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
            }
        };

        UIEventListener.Get(notificationConfirmButton).onClick += delegate (GameObject go)
        {
            if (m_currentMenu == DeviceMenu.LoadNetworkConnect)
            {
                // ShowBeginning runs whatever the connect result is; if the connection failed, it
                // shows this connect screen again.
                SocialNetworkMgr.instance.ConnectTo(SocialNetwork.GOOGLEPLAY,  delegate (bool success) {
                    ShowBeginning();
                });
            }
            else
            {
                WinMgr.GetInstance().HideLinkDeviceWin();
            }
        };
    }

    public void Reset()
    {
        activeWin.SetActive(false);
        inputWin.SetActive(false);
        notificationWin.SetActive(false);
    }

    void FixedUpdate()
    {
        // Active only on the give-code screen once a code has arrived; while a request is pending,
        // m_lastCode is null and the labels are left alone.
        if (gameObject.activeSelf && m_currentMenu == DeviceMenu.LoadGiveCode && m_lastCode != null)
        {
            // Remaining life is the generation time plus DeviceLinkCodeLife minus now, floored at
            // 0. For example, generated at 100 with a life of 300, at time 250 it shows 150 left.
            double remainingTime = Math.Max(0, m_lastCodeGeneration + GlobalVars.DeviceLinkCodeLife - Main.getTime());
            if (remainingTime > 0)
                inputDurationLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("link_input_duration"), UIMarkup.GetTimeString(remainingTime));
            else
            {
                inputDurationLabel.text = string.Empty;
                inputDescLabel.text = string.Empty;
                inputBodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_input_expired_desc");
                inputInputLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_input_expired");
            }
        }
    }

    /// <summary>
    /// Users not connected to Google Play go to the connect screen first; connected users go
    /// straight to the account-type choice.
    /// </summary>
    public void ShowBeginning()
    {
        bool hasGoogle = false;
        hasGoogle = SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GOOGLEPLAY);

        if (hasGoogle)
            LoadAccountType();
        else
            LoadNetworkConnect();
    }

    public void LoadNetworkConnect()
    {
        activeWin.SetActive(false);
        inputWin.SetActive(false);
        notificationWin.SetActive(true);
        backButton.SetActive(false);
        notificationBodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_connect_android");
        notificationConfirmButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_noti_button_android");

        m_lastMenu = DeviceMenu.None;
        m_currentMenu = DeviceMenu.LoadNetworkConnect;
    }

    public void LoadAccountType()
    {
        activeWin.SetActive(true);
        inputWin.SetActive(false);
        notificationWin.SetActive(false);
        backButton.SetActive(false);
        activeConfirmButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_type_old_button");
        activeDenyButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_type_new_button");
        activeBodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_type_body");
        activeDescLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_type_desc");

        m_lastMenu = DeviceMenu.None;
        m_currentMenu = DeviceMenu.LoadAccountType;
    }

    /// <summary>
    /// Returns to the account-type screen when Back is pressed.
    /// </summary>
    public void LoadDeviceType(bool acct)
    {
        activeWin.SetActive(true);
        inputWin.SetActive(false);
        notificationWin.SetActive(false);
        backButton.SetActive(true);
        activeConfirmButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_device_android_button");
        activeDenyButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_device_another_button");
        activeBodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_device_body");
        activeDescLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_device_desc");

        m_lastMenu = DeviceMenu.LoadAccountType;
        m_currentMenu = DeviceMenu.LoadDeviceType;
    }

    /// <summary>
    /// Enables the input collider and the confirm button, which SetGiveCode disables, so this
    /// screen accepts typed input.
    /// </summary>
    public void SetEnterCode()
    {
        activeWin.SetActive(false);
        inputWin.SetActive(true);
        notificationWin.SetActive(false);
        backButton.SetActive(true);
        inputInputCollider.enabled = true;
        inputConfirmButton.SetActive(true);
        inputConfirmButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_input_button");
        inputBodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_input_body_new");
        inputDescLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_input_desc_new");
        inputInputLabel.text = string.Empty;

        m_lastMenu = DeviceMenu.LoadDeviceType;
        m_currentMenu = DeviceMenu.LoadEnterCode;
    }

    public void SetGiveCode()
    {
        activeWin.SetActive(false);
        inputWin.SetActive(true);
        notificationWin.SetActive(false);
        backButton.SetActive(true);
        // The code is display-only here: input and the confirm button are disabled.
        inputInputCollider.enabled = false;
        inputConfirmButton.SetActive(false);
        inputBodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_input_body_old");
        inputDescLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_input_desc_old");
        // A new code is requested only after the previous one's lifetime has run out; otherwise
        // the cached code is shown again.
        if (m_lastCodeGeneration + GlobalVars.DeviceLinkCodeLife < Main.getTime())
        {
            inputInputLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_input_generating");
            m_lastCode = null;
            // Stamped at request time, so reopening this screen while the request is pending does
            // not send a second request.
            m_lastCodeGeneration = Main.getTime();

            Main.GetInstance().GetServer().GetDeviceLinkCode(Main.GetInstance().player.id.id, delegate (string code) {
                if (code != null) {
                    // Stamped again on arrival, so the countdown starts from when the code was
                    // received. A null reply leaves the "generating" text in place, and no new
                    // request is made until the lifetime has passed since the request.
                    m_lastCodeGeneration = Main.getTime();
                    m_lastCode = code;
                    inputInputLabel.text = code;
                }
            });
        }
        else if (m_lastCode != null)
        {
            inputInputLabel.text = m_lastCode;
        }

        m_lastMenu = DeviceMenu.LoadDeviceType;
        m_currentMenu = DeviceMenu.LoadGiveCode;
    }

    /// <summary>
    /// Reached from the device-type confirm button; its OK button closes the window, because
    /// m_currentMenu is not LoadNetworkConnect.
    /// </summary>
    public void SetNotification()
    {
        activeWin.SetActive(false);
        inputWin.SetActive(false);
        notificationWin.SetActive(true);
        backButton.SetActive(true);
        notificationConfirmButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_noti_button");
        notificationBodyLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("link_noti_android");

        m_lastMenu = DeviceMenu.LoadDeviceType;
        m_currentMenu = DeviceMenu.LoadNotification;
    }

    void OnEnable()
    {
        WinMgr.GetInstance().AddOpenedWindow(gameObject);
    }

    void OnDisable()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
    }

    /// <summary>
    /// None is the back target of the first screens and makes the back handler do nothing.
    /// </summary>
    enum DeviceMenu
    {
        None,
        LoadAccountType,
        LoadDeviceType,
        LoadNetworkConnect,
        LoadEnterCode,
        LoadGiveCode,
        LoadNotification
    }
}
