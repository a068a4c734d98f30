/*
 * Builds and drives the settings window. Init fills a grid with cloned action buttons from a list
 * of text and callback pairs, sets the localized labels, shows the current music, sound, Facebook
 * and Google Play states, and wires the handlers for the toggles, the language list and device
 * linking. UpdateUI is the entry point: it runs Init only on its first call, and every call goes
 * through UpdatePanel, which registers the window with WinMgr, plays the open animation and
 * refreshes the social buttons. Opening and ClosePanel share the panelShown flag, so the window is
 * registered and animated once per opening. HandleSocialButtonDisplay and HandleSoundButtonDisplay
 * turn a boolean state into button visuals.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using OptionalGameApiWrapperAccess;

public class SettingsWinController : MonoBehaviour 
{
	public UILabel title;
	public UILabel locLabel;
	
	public GameObject scrollPanel;	
	public GameObject displayPanel;
	public GameObject button;	
	public GameObject musicButton;	
	public GameObject soundEffectsButton;
	public GameObject languageButton;
	public GameObject languageCloseButton;
	public GameObject googlePlayButton;
	public GameObject gameCenterWin;
	public GameObject linkDeviceButton;
	public GameObject facebookButton;
	public GameObject languageEntryButton;
	
	public UILabel linkDeviceButtonLabel;
	public UILabel deviceLabel;
	public UILabel googlePlayLabel;
	public UILabel gameCenterLabel;
	public UILabel musicLabel;
	public UILabel SFXLabel;
	public UILabel facebookLabel;
	public UILabel languageLabel;
	public UISprite musicSprite;
	public UISprite deviceSprite;
	public UISprite SFXSprite;
	public UILabel playerId;
	
	public UIGrid buttonGrid;	
	public UIGrid scrollGrid;
	public GameObject closeButton;

    public List<UIButton> m_locList;
	
	public UITweener panelAnimation;
	/// <summary>
	/// True while the panel is open. Init or UpdatePanel sets it and ClosePanel clears it, and it
	/// keeps the window from being registered with WinMgr or animated open twice.
	/// </summary>
	public bool panelShown = false;

    /// <summary>
    /// Makes UpdateUI call Init only once, so the click handlers that Init adds are not subscribed
    /// again.
    /// </summary>
    private bool initCalled = false;

    /// <summary>
    /// Entries built by CreateCheats; Init turns each one into a button under buttonGrid.
    /// </summary>
    List<SettingsButton> m_cheatList;
    /// <summary>
    /// Text and click action for one generated button, with an optional hook that styles its
    /// UIButtonColor.
    /// </summary>
    class SettingsButton
    {
        public string text;
        public Action onClick;
        public Action<UIButtonColor> setColor;
        public UIButtonColor buttonColor;
        public SettingsButton(string text, Action onClick)
        {
            this.text = text;
            this.onClick = onClick;
            setColor = null;
        }

        /// <summary>
        /// Wraps the click so that setColor runs after every click, using the UIButtonColor that
        /// Init stores in buttonColor. Only this constructor sets setColor, so Init styles only
        /// entries built with it.
        /// </summary>
        public SettingsButton(string text, Action onClick, Action<UIButtonColor> setColor)
        {
            this.text = text;
            this.setColor = setColor;
            this.onClick = () => { onClick(); setColor(buttonColor); };
        }
    }

    /// <summary>
    /// Each entry closes this panel first, then opens help, credits, or a URL read from the
    /// localized messages.
    /// </summary>
    public void CreateCheats()
    {
        m_cheatList.Add(new SettingsButton(Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_customer_service"), delegate() { ClosePanel(); WinMgr.GetInstance().ShowHelpShift(); }));
        m_cheatList.Add(new SettingsButton(Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_credits"), delegate() { ClosePanel(); WinMgr.GetInstance().ShowCreditsWin(); }));

        m_cheatList.Add(new SettingsButton(Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_privacy"), delegate() { ClosePanel(); Application.OpenURL(Main.GetInstance().miscMessagesMgr.GetWithLoc("url_privacy")); }));
		
		m_cheatList.Add(new SettingsButton(Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_terms"), delegate() { ClosePanel(); Application.OpenURL(Main.GetInstance().miscMessagesMgr.GetWithLoc("url_tos")); }));
	}	

	/// <summary>
	/// Re-reads the stored music and sound flags each time the window is enabled, so the check
	/// marks match them.
	/// </summary>
	public void OnEnable()
	{
		SetAudioButtonState();
	}

	public void Init () 
	{
        // The list is rebuilt here, so Init must run before anything reads m_cheatList; UpdateUI
        // makes sure it runs only once.
        m_cheatList = new List<SettingsButton>();

        CreateCheats();
		
		title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings");
		// The template button is parented to this window and hidden; each clone made from it is
		// activated separately below.
		Util.Parent(button, this.gameObject);
		button.gameObject.SetActive(false);

        foreach (SettingsButton cheat in m_cheatList)
        {
            //instantiate 
            GameObject gameObj = NGUITools.AddChild(buttonGrid.gameObject, button.gameObject);

            //set inner text
            UILabel uiLabel = gameObj.transform.FindChild("Animation").transform.FindChild("TitleLabel").GetComponent<UILabel>();
            // The label sits at Animation/TitleLabel inside the template, and this lookup depends
            // on that hierarchy.
            uiLabel.text = cheat.text;

            //set onclick
            InputHandler inputHandler = gameObj.AddComponent<InputHandler>();
            inputHandler.OnClickEventCallback += new InputHandler.OnClickEvent(cheat.onClick);

            //set color
            if (cheat.setColor != null)
            {
                // buttonColor is stored before setColor runs, so the wrapped click from the second
                // constructor later styles the same component.
                cheat.buttonColor = gameObj.GetComponent<UIButtonColor>();
                cheat.setColor(cheat.buttonColor);
            }
            gameObj.SetActive(true);
        }
		
		// Asks the grid to lay out the newly added children.
		buttonGrid.repositionNow = true;
		
		DBG.AddEventHistory("chat_toggle_click");
		// Same opening step as UpdatePanel. Because it sets panelShown, the UpdatePanel call that
		// follows Init in UpdateUI skips it.
		if(panelShown == false)
		{
			WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, ClosePanel);
			panelAnimation.PlayForward ();
			panelShown = true;
		}

		// The InputHandler check keeps a single close handler, however many times Init or
		// UpdatePanel run.
		if (closeButton.GetComponent<InputHandler>() == null)
        	closeButton.AddComponent<InputHandler>().OnClickAction = delegate() {
			ClosePanel();};

		gameCenterWin.SetActive(false);

		//google play login
		if(ScalabilityMgr.IsKindle())
        {
			// Kindle devices get no Google Play button.
			googlePlayButton.SetActive(false);
		}
        else
        {
			googlePlayButton.SetActive(true);
			googlePlayLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_googleplay");
			if(SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GOOGLEPLAY))
				HandleSocialButtonDisplay(googlePlayButton, true);
			else
				HandleSocialButtonDisplay(googlePlayButton, false);
		}

		//FB login
		facebookLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_facebook");
		if(SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.FACEBOOK))
			HandleSocialButtonDisplay(facebookButton, true);
		else
			HandleSocialButtonDisplay(facebookButton, false);

		//music toggle
		SetAudioButtonState();

		//language
		scrollPanel.SetActive(false);
		displayPanel.SetActive(true);
		languageLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_language");
		// Shows the display name of the language currently loaded.
		locLabel.text = LocMgr.instance.GetLanguageDisplayName(LocMgr.instance.Language);

		//link device
		deviceLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_device");
		linkDeviceButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_device_button");
		
		//turn music on/off
		UIEventListener.Get(musicButton).onClick +=  delegate(GameObject go) {
			// The music toggle flips the stored player flag, applies it to AudioMgr at once and
			// animates the check mark to match.
			if(Main.GetInstance().player.IsMusicEnabled() == false)
			{
				Main.GetInstance().player.SetMusicEnabled(true);
				AudioMgr.ToggleMusic(true);
				
				HandleSoundButtonDisplay(musicButton, true);
			}
			else
			{
				Main.GetInstance().player.SetMusicEnabled(false);
				AudioMgr.ToggleMusic(false);
				
				HandleSoundButtonDisplay(musicButton, false);	
			}			
		};
		
		//turn sfx on/off
		UIEventListener.Get(soundEffectsButton).onClick +=  delegate(GameObject go) {
			// The sound effects toggle stores the player flag and updates the check mark; no
			// AudioMgr call is made here.
			if(Main.GetInstance().player.IsSoundEnabled() == false)
			{
				Main.GetInstance().player.SetSoundEnabled(true);

				HandleSoundButtonDisplay(soundEffectsButton, true);
			}
			else
			{
				Main.GetInstance().player.SetSoundEnabled(false);

				HandleSoundButtonDisplay(soundEffectsButton, false);	
			}			
		};
		
		UIEventListener.Get(languageButton).onClick += delegate(GameObject go) {
            // While languages are locked, a fixed message is shown instead of the list.
            if (!GlobalVars.UnlockLanguages)
            {
                GlobalMessage.Add("Currently only English is supported");
            }
            else
            {
                // Entries are built on the first opening only; later openings just show the panel.
                InitLanguageScrollEntries();
                scrollPanel.SetActive(true);
            }
		};
		
		UIEventListener.Get(languageCloseButton).onClick += delegate(GameObject go) {
			scrollPanel.SetActive(false);
		};

		UIEventListener.Get(linkDeviceButton).onClick += delegate(GameObject go) {
			WinMgr.GetInstance().ShowLinkDeviceWin();
		};

		UIEventListener.Get(googlePlayButton).onClick += delegate(GameObject go) {
			// Disconnecting updates the button at once. Connecting updates it from the callback's
			// success flag, so a failed login leaves it red.
			if(SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GOOGLEPLAY))
            {
				SocialNetworkMgr.instance.DisconnectFrom(SocialNetwork.GOOGLEPLAY);
				HandleSocialButtonDisplay(googlePlayButton, false);
			}
            else
            {
				SocialNetworkMgr.instance.ConnectTo(SocialNetwork.GOOGLEPLAY, 
                    delegate(bool success)
                    {
                        HandleSocialButtonDisplay(googlePlayButton, success);
                    });
			}
		};

		UIEventListener.Get(facebookButton).onClick += delegate(GameObject go) {
			if(SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.FACEBOOK))
            {
				SocialNetworkMgr.instance.DisconnectFrom(SocialNetwork.FACEBOOK);
				HandleSocialButtonDisplay(facebookButton, false);
			}
            else
            {
				SocialNetworkMgr.instance.ConnectTo(SocialNetwork.FACEBOOK, 
                    delegate(bool success) 
                    {
                        HandleSocialButtonDisplay(facebookButton, success);
                    });
		    }
		};

		// The localized prefix followed by the player id.
		playerId.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_win_player_id") + Main.GetInstance().pm.GetPlayerID().id.ToString();
	}

	/// <summary>
	/// Entry point for showing the window. The first call builds everything with Init, and every
	/// call refreshes through UpdatePanel, so the handlers are wired once.
	/// </summary>
	public void UpdateUI()
	{
        if (!initCalled)
        {
            Init();
            UpdatePanel();
            initCalled = true;
        }
        else
        {
            UpdatePanel();
        }
	}

    /// <summary>
    /// Reopens the panel if it was closed and re-reads both social connection states, so the
    /// buttons match the current connections.
    /// </summary>
    public void UpdatePanel()
    {
        DBG.AddEventHistory("chat_toggle_click");
        if (panelShown == false)
        {
            WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, ClosePanel);
            panelAnimation.PlayForward();
            panelShown = true;
        }

        if (closeButton.GetComponent<InputHandler>() == null)
            closeButton.AddComponent<InputHandler>().OnClickAction = delegate()
            {
                ClosePanel();
            };

        //FB login
        if (SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.FACEBOOK))
            HandleSocialButtonDisplay(facebookButton, true);
        else
            HandleSocialButtonDisplay(facebookButton, false);

        //google play login
        if (SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GOOGLEPLAY))
            HandleSocialButtonDisplay(googlePlayButton, true);
        else
            HandleSocialButtonDisplay(googlePlayButton, false);
    }
	
	//audio
	private void SetAudioButtonState()
	{
		// Sets both labels and moves each check mark to match the player's stored music and sound
		// flags.
		musicLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_music");
		if(Main.GetInstance().player.IsMusicEnabled() == false)
		{
			HandleSoundButtonDisplay(musicButton, false);
		}
		else
		{
			HandleSoundButtonDisplay(musicButton, true);
		}
		SFXLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_sfx");
		if(Main.GetInstance().player.IsSoundEnabled() == false)
		{
			HandleSoundButtonDisplay(soundEffectsButton, false);
		}
		else
		{
			HandleSoundButtonDisplay(soundEffectsButton, true);
		}
	}
	
	//languages
	bool m_init = false;
	/// <summary>
	/// m_init makes this a one-time build; the entries stay in scrollGrid and are reused on later
	/// openings.
	/// </summary>
	public void InitLanguageScrollEntries()
	{
		if(m_init == true)
			return;
		
		// buttonInc counts every language in LocMgr.instance.Languages, skipped ones included, so
		// each button's name holds its language's position in that list. For example, if the
		// second language is skipped, the third still gets the name 2.
		int buttonInc = 0;
		foreach(string lang in LocMgr.instance.Languages)
		{
            if (!GlobalVars.UnlockAsianLanguages && LocMgr.IsAsianLanguage(lang))
            {
                buttonInc++;
                continue;
            }
            // In ship builds, languages for which LocMgr.Is1337 is true are left out.
            if (GlobalVars.isShipBuild && LocMgr.Is1337(lang))
            {
                buttonInc++;
                continue;
            }
			//instantiate 
	        GameObject gameObj = NGUITools.AddChild(scrollGrid.gameObject, languageEntryButton);
	        gameObj.name = buttonInc.ToString();
	
	        //set inner text
	        UILabel uiLabel = gameObj.transform.transform.FindChild("TitleLabel").GetComponent<UILabel>();
	        uiLabel.text = LocMgr.instance.GetLanguageDisplayName(lang);
	
	        UIEventListener.Get(gameObj).onClick += delegate(GameObject go) {
				// The position is read back from the object name and passed to LocMgr as the
				// language id. The language is reloaded only when that id differs from the current
				// language.
				int newLang = int.Parse(go.name);
			
				if(LocMgr.instance.Language != LocMgr.instance.GetLanguageById(newLang))
                {
					LocMgr.instance.LoadNewLanguage(newLang);
				}
				
				scrollPanel.SetActive(false);
			};
	
	        gameObj.SetActive(true);
			buttonInc++;
		}
		scrollGrid.repositionNow = true;
		m_init = true;
	}
	
	/// <summary>
	/// True paints the button green with the connected text; false paints it red with the
	/// disconnected text. The Frame sprite and the UIButton normal and pressed sprites are set
	/// together, so pressing keeps the same colour.
	/// </summary>
	public void HandleSocialButtonDisplay(GameObject button, bool shown)
	{
		if(shown)
        {
			button.transform.FindChild("Frame").GetComponent<UISprite>().spriteName = "ButtonGreen";
			button.transform.FindChild("TitleLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_connected");
			button.GetComponent<UIButton>().normalSprite = "ButtonGreen";
			button.GetComponent<UIButton>().pressedSprite = "ButtonGreenDOWN";
		}
        else
        {
			button.transform.FindChild("Frame").GetComponent<UISprite>().spriteName = "ButtonRed";
			button.transform.FindChild("TitleLabel").GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("settings_disconnected");
			button.GetComponent<UIButton>().normalSprite = "ButtonRed";
			button.GetComponent<UIButton>().pressedSprite = "ButtonRedDOWN";
		}
	}
	
	/// <summary>
	/// Plays the checkSprite scale and alpha tweens forward to show the check mark, or in reverse
	/// to hide it.
	/// </summary>
	public void HandleSoundButtonDisplay(GameObject button, bool shown)
	{
		if(shown)
        {
			button.transform.FindChild("checkSprite").GetComponent<TweenScale>().PlayForward();
			button.transform.FindChild("checkSprite").GetComponent<TweenAlpha>().PlayForward();
		}
        else
        {
			button.transform.FindChild("checkSprite").GetComponent<TweenScale>().PlayReverse();
			button.transform.FindChild("checkSprite").GetComponent<TweenAlpha>().PlayReverse();
		}
	}

	/// <summary>
	/// Undoes the opening step: unregisters from WinMgr, hides the language list, reverses the open
	/// animation and clears panelShown, so the next UpdatePanel opens the window again.
	/// </summary>
	public void ClosePanel()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
		scrollPanel.SetActive(false);
		panelAnimation.PlayReverse();
		panelShown = false;
	}

	/// <summary>
	/// Asks SocialNetworkMgr to run its network init check with an empty completion callback.
	/// </summary>
	public void OnEnabled()
    {
		SocialNetworkMgr.instance.NetworkInitCheck(delegate() { });
	}
}
