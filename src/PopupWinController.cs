/*
 * Drives a reusable two-button popup: each Popup or PopupInput overload fills the labels, stores
 * the do, dont and per-frame callbacks, and shows the window animated through WinMgr while
 * blocking other input. The button handlers attached in Start read those fields at click time, so
 * a later Popup call changes what a click does without re-wiring anything. Update runs the
 * per-frame callback and the auto-close timer. OnEnable and OnDisable keep WinMgr's list of open
 * windows current.
 */
using System;
using UnityEngine;

public class PopupWinController : MonoBehaviour
{
    public GameObject doButton;
    public GameObject dontButton;
    public GameObject closeButton;
    public UILabel doButtonLabel;
    public UILabel dontButtonLabel;
    public UILabel titleLabel;
    public UILabel bodyLabel;
    public UILabel purchaseTimeLabel;
    public UILabel instantTimeLabel;
    public UIInput inputArea;
    /// <summary>
    /// Set by SetCloseButtonActive and used up by the next OnEnable, which shows the close button
    /// only when this is true and then clears it, so each opening must ask for the button again.
    /// </summary>
    private bool m_setCloseActive;
    private Action m_doCallback = null;
    private Action<string> m_doWithReturnCallback = null;
    private Action m_dontCallback = null;
    /// <summary>
    /// Update calls this every frame, passing this controller. Reset leaves it alone, so only the
    /// Popup overloads and the do and dont clicks replace or clear it.
    /// </summary>
    private Action<PopupWinController> m_onUpdate = null;
    /// <summary>
    /// When true, the dont and close buttons do nothing, and the do button runs its callbacks
    /// without hiding the window, leaving the closing to the caller.
    /// </summary>
    private bool m_manualClose;
    private double m_timeOpen = 0;
    private bool m_autoClose = false;
    private float m_secondsToAutoClose;

    // Use this for initialization
    public void Start()
    {
        // Attach input handler to dont button

        if (dontButton.GetComponent<InputHandler>() == null)
        {
            var inputHandler = dontButton.AddComponent("InputHandler") as InputHandler;
            inputHandler.OnClickEventCallback += () =>
            {
                DBG.AddEventHistory("popwin_" + titleLabel.text + "_dont_click");

                if (!m_manualClose)
                {
                    // The update action is dropped and the window hidden before the dont callback
                    // runs, so a callback that reopens this popup keeps the state it sets.
                    m_onUpdate = null;
                    NGUITools.SetActive(gameObject, false);
                    if (m_dontCallback != null)
                    {
                        m_dontCallback();
                    }
                }
            };
        }

        // Attach input handler to do button

        if (doButton.GetComponent<InputHandler>() == null)
        {
            var inputHandler = doButton.AddComponent("InputHandler") as InputHandler;

            inputHandler.OnClickEventCallback += () =>
            {
                DBG.AddEventHistory("popwin_" + titleLabel.text + "_do_click");

                // Deactivate GameObject before calling action
                m_onUpdate = null;
                // With manual close the window stays up, but both callbacks still run; the string
                // callback receives the body label's current text.
                if (!m_manualClose)
                {
                    NGUITools.SetActive(gameObject, false);
                }

                if (m_doCallback != null)
                {
                    m_doCallback();
                }

                if (m_doWithReturnCallback != null)
                {
                    m_doWithReturnCallback(bodyLabel.text);
                }
            };
        }

        if (closeButton != null && closeButton.GetComponent<InputHandler>() == null)
        {
            // Close popup when user hits the close button
            var inputHandler = closeButton.AddComponent("InputHandler") as InputHandler;
            inputHandler.OnClickEventCallback += () =>
            {
                if (!m_manualClose)
                {
                    // CloseAll hides the window through WinMgr's animation and also clears the
                    // callbacks, unlike the dont path, which hides the window at once and keeps
                    // them.
                    CloseAll();
                }
            };
        }
    }

    public void Update()
    {
        if (m_onUpdate != null)
        {
            m_onUpdate(this);
        }

        // Example: opened at 100.0 with a delay of 5 seconds, it closes on the first frame where
        // unwarped time reaches 105.0; the flag is cleared first so this fires only once.
        if (m_autoClose && Main.getUnwarpedTime() - m_timeOpen >= m_secondsToAutoClose)
        {
            m_autoClose = false;
            CloseAll();
        }
    }

    void OnEnable()
    {
        // here because upon init of this script, the windowname is still undefined
        WinMgr.GetInstance().AddOpenedWindow(gameObject);

        if (closeButton != null)
        {
            if (m_setCloseActive)
            {
                closeButton.SetActive(true);
                m_setCloseActive = false;
            }
            else
            {
                closeButton.SetActive(false);
                m_setCloseActive = false;
            }
        }
    }

    void OnDisable()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
    }

    public void SetCloseButtonActive(bool active)
    {
        m_setCloseActive = active;
    }

    /// <summary>
    /// Works like the do click, but it always hides the window, even with manual close, and it
    /// never calls the string callback.
    /// </summary>
    public void DoAndHide()
    {
        // Deactivate GameObject before calling action
        m_onUpdate = null;

        NGUITools.SetActive(gameObject, false);

        if (m_doCallback != null)
        {
            m_doCallback();
        }
    }

    public void CloseAll()
    {
        WinMgr.GetInstance().SetActiveAnimated(gameObject, false);
        Reset();
    }
    /// <summary>
    /// Leaves m_onUpdate and m_secondsToAutoClose untouched; callers that need a clean update
    /// action clear it themselves.
    /// </summary>
    public void Reset()
    {
        m_autoClose = false;
        m_dontCallback = null;
        m_doCallback = null;
        m_doWithReturnCallback = null;

        m_manualClose = false;
    }

    public void Popup(string title, string body, bool autoClose, float secondsToAutoClose, Action doCallback, string doLabel,
            Action dontCallback, string dontLabel)
    {
        Reset();

        titleLabel.text = title;
        bodyLabel.text = body;

        // Reset
        m_onUpdate = null;

        // Labels
        doButtonLabel.text = doLabel;

        if (dontButtonLabel != null)
        {
            dontButtonLabel.text = dontLabel;
        }

        // Callbacks
        m_doCallback = doCallback;
        m_dontCallback = dontCallback;

        // Activate GameObject

        WinMgr.GetInstance().SetActiveAnimated(gameObject, true);

        // Reset auto close
        m_autoClose = autoClose;
        m_secondsToAutoClose = secondsToAutoClose;
        m_timeOpen = Main.getUnwarpedTime();

        WinMgr.BlockInput(gameObject);
    }
    public void Popup(string title, string body, Action doCallback, string doLabel, Action dontCallback, string dontLabel)
    {
        Popup(title, body, false, 0, doCallback, doLabel, dontCallback, dontLabel);
    }

    /// <summary>
    /// Purchase maps onto the do button and instant onto the dont button. The two optional time
    /// labels are set before delegating, because the overload it calls does not touch them.
    /// </summary>
    public void Popup(string title, string body, Action purchaseCallback, string purchaseLabel, Action instantCallback, string instantLabel,
        string researchTime, string instantTime)
    {
        if (purchaseTimeLabel != null)
        {
            purchaseTimeLabel.text = researchTime;
        }

        if (instantTimeLabel != null)
        {
            instantTimeLabel.text = instantTime;
        }

        Popup(title, body, false, 0, purchaseCallback, purchaseLabel, instantCallback, instantLabel);

    }
    /// <summary>
    /// The body is set here because the overload it calls never writes bodyLabel. No dont callback
    /// is passed, so the dont button only hides the window.
    /// </summary>
    public void Popup(string title, string body, Action<PopupWinController> onUpdate, Action doCallback, string doLabel, string dontLabel)
    {
        bodyLabel.text = body;

        Popup(title, onUpdate, doCallback, doLabel, null, dontLabel);
    }

    /// <summary>
    /// Unlike the eight-argument Popup, this keeps the existing body text and open time, and
    /// through Reset it turns auto-close off.
    /// </summary>
    public void Popup(string title, Action<PopupWinController> onUpdate, Action doCallback, string doLabel, Action dontCallback, string dontLabel)
    {
        Reset();

        // Labels
        doButtonLabel.text = doLabel;
        titleLabel.text = title;
        if (dontButtonLabel != null)
        {
            dontButtonLabel.text = dontLabel;
        }

        // Callbacks
        m_doCallback = doCallback;
        m_dontCallback = dontCallback;
        m_onUpdate = onUpdate;

        // Activate GameObject
        WinMgr.GetInstance().SetActiveAnimated(gameObject, true);

        WinMgr.BlockInput(gameObject);
    }

    /// <summary>
    /// The callback is stored as m_doWithReturnCallback, so the do click passes it the body label's
    /// text instead of calling a plain action.
    /// </summary>
    public void PopupInput(string title, string body, Action<string> doCallback, string doLabel, Action dontCallback, string dontLabel, bool manualClose)
    {
        Reset();

        // Set bool to true to manually close popup window
        m_manualClose = manualClose;
        if (manualClose)
        {
            if (closeButton != null)
            {
                closeButton.SetActive(false);
            }
        }

        titleLabel.text = title;
        bodyLabel.text = body;

        // Labels
        doButtonLabel.text = doLabel;

        if (dontButtonLabel != null)
        {
            dontButtonLabel.text = dontLabel;
        }

        // Callbacks
        m_doWithReturnCallback = doCallback;
        m_dontCallback = dontCallback;

        // Activate GameObject
        WinMgr.GetInstance().SetActiveAnimated(gameObject, true);

        WinMgr.BlockInput(gameObject);
    }
}
