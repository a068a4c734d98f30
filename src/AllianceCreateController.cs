/*
 * Drives the panel that creates an alliance or, for a player of rank LEADER, edits the current
 * one. Init wires the button callbacks and fills the localized labels. OnEnable calls UpdateUI,
 * which shows the gold cost or fills the fields from the existing alliance. The create button
 * checks the name, enforces a click cooldown and may open a gold purchase popup. CreateAlliance
 * then builds a Clan2 from the labels and either sends an update or saves a new clan. A
 * pending-request flag, cleared by the server callback or by a timeout, blocks overlapping
 * submissions and swaps the button sprite.
 */
using UnityEngine;

public class AllianceCreateController : MonoBehaviour
{
    public GameObject chooseCrestButton;
    public GameObject confirmCrestButton;
    public GameObject leftTypeButton;
    public GameObject rightTypeButton;
    public GameObject leftReqButton;
    public GameObject rightReqButton;
    public GameObject createButton;
    public GameObject languageButton;
    public GameObject languageCloseButton;
    public GameObject languageCheckBox;
    public UIGrid scrollGrid;
    public GameObject scrollPanel;
    public GameObject languageEntryButton;

    public UISprite createButtonSprite;
    public UISprite crestSprite;

    public UILabel nameTitle;
    public UILabel nameLabel;
    public UIInput nameInput;

    public UILabel mottoTitle;
    public UILabel mottoLabel;
    public UIInput mottoInput;

    public UILabel descTitle;
    public UILabel descLabel;
    public UIInput descInput;

    public UILabel typeTitle;
    public UILabel typeLabel;

    public UILabel reqLabel;
    public UILabel langLabel;

    public UILabel langTitleLabel;
    public UILabel langFilterLabel;
    public UILabel crestTitle;
    public UILabel crestButtonLabel;
    public UILabel createLabel;

    public UIPanel chooseCrestPanel;

    /// <summary>
    /// Index into ALLIANCE_TYPES that wraps in both directions. The chosen entry is sent as the
    /// privacy value.
    /// </summary>
    private int typeIndex;
    /// <summary>
    /// Minimum rating shown in reqLabel, changed in steps of 100 and wrapping at 0 and
    /// MaxRatingReq.
    /// </summary>
    private int ratingReq;
    /// <summary>
    /// Toggled by the checkbox and sent as alliance.clean.
    /// </summary>
    private bool isCleanChecked;

    /// <summary>
    /// Main.getTime() of the last create click that passed the cooldown.
    /// </summary>
    double m_lastCreateButtonClick = 0;

    public SelectCrestController selectCrestController;

    /// <summary>
    /// The lowercased entries form the localization keys, such as "alliance_type_public". The
    /// entries as written are compared with alliance.privacy and sent back as it.
    /// </summary>
    static string[] ALLIANCE_TYPES = new[]
        {"PUBLIC", "PRIVATE", "CLOSED"};


    public void Init()
    {
        // Opens the crest picker. The confirm button below copies its previewId into crestSprite
        // and scales the sprite by 2.
        UIEventListener.Get(chooseCrestButton).onClick +=
            (go) =>
            {
                chooseCrestPanel.gameObject.SetActive(true);
                selectCrestController.Init();
            };

        UIEventListener.Get(confirmCrestButton).onClick +=
            (go) =>
            {
                chooseCrestPanel.gameObject.SetActive(false);
                UpdateCrestSprite(selectCrestController.previewId);
                WinMgr.MakePixelPerfectTimesPercent(crestSprite, 2f);
            };

        UIEventListener.Get(leftTypeButton).onClick +=
            (go) =>
            {
                // Pressing left at 0 wraps to index 2, "CLOSED".
                typeIndex = typeIndex > 0 ? typeIndex - 1 : ALLIANCE_TYPES.Length - 1;
                typeLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_type_" + ALLIANCE_TYPES[typeIndex].ToLower());
            };

        UIEventListener.Get(rightTypeButton).onClick +=
            (go) =>
            {
                // Pressing right at the last index wraps to 0.
                typeIndex = typeIndex < ALLIANCE_TYPES.Length - 1 ? typeIndex + 1 : 0;
                typeLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_type_" + ALLIANCE_TYPES[typeIndex].ToLower());
            };

        UIEventListener.Get(leftReqButton).onClick +=
            (go) =>
            {
                // Pressing left at 0 jumps to MaxRatingReq, and pressing it at 100 gives 0.
                ratingReq = ratingReq > 0 ? ratingReq - 100 : GlobalVars.MaxRatingReq;
                reqLabel.text = ratingReq.ToString();
            };

        UIEventListener.Get(rightReqButton).onClick +=
            (go) =>
            {
                // Once the value is no longer below MaxRatingReq, the next right press wraps it to
                // 0.
                ratingReq = ratingReq < GlobalVars.MaxRatingReq ? ratingReq + 100 : 0;
                reqLabel.text = ratingReq.ToString();
            };

        UIEventListener.Get(createButton).onClick +=
            (go) =>
            {
                if (ValidateName())
                {
                    // A click within 2 of the last accepted click, as measured by Main.getTime(),
                    // shows the cooldown message and does nothing else.
                    if (m_lastCreateButtonClick + 2 < Main.getTime())
                    {
                        m_lastCreateButtonClick = Main.getTime();
                        int playerGold = Main.GetInstance().pm.GetTotalStat(TagEnum.GOLD);
                        // A leader edits for free. A non-leader short of gold is offered just the
                        // shortfall: if the cost were 500 and the player held 300, the popup asks
                        // for 200 and runs CreateAlliance as its callback.
                        if (playerGold < GlobalVars.CreateAllianceCost &&
                            Main.GetInstance().pm.GetAllianceRank() != AllianceRank.LEADER)
                        {
                            WinMgr.GetInstance().ShowResourceBuyPopup(GlobalVars.CreateAllianceCost - playerGold, TagEnum.GOLD, "alliance", "create_alliance", 1, () => { CreateAlliance(); });
                        }
                        else
                        {
                            CreateAlliance();
                        }
                    }
                    else
                    {
                        GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
                    }
                }
                else
                {
                    GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_invalid_name"));
                }
            };
        UIEventListener.Get(languageButton).onClick +=
            (go) =>
            {
                // Without UnlockLanguages the picker is never built and a fixed English message is
                // shown.
                if (!GlobalVars.UnlockLanguages)
                {
                    GlobalMessage.Add("Currently only English is supported");
                    return;
                }

                InitLanguageScrollEntries();
                scrollPanel.SetActive(true);
            };

        UIEventListener.Get(languageCloseButton).onClick +=
            (go) =>
            {
                scrollPanel.SetActive(false);
            };

        UIEventListener.Get(languageCheckBox).onClick +=
            (go) =>
            {
                ToggleLangCheck();
            };

        mottoTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_motto_title");
        mottoLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_motto");
        nameTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_name_title");
        // The name, motto and description labels start with these localized prompts. The Validate
        // methods reject a label that still holds its prompt.
        nameLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_name");
        descTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_desc_title");
        descLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_desc");
        crestTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_crest_title");
        crestButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_crest_button");
        createLabel.text = GlobalVars.CreateAllianceCost + UIMarkup.goldIcon;

        // Resets type, rating, picker visibility and the clean flag on every Init.
        typeIndex = 0;
        typeLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_type_" + ALLIANCE_TYPES[typeIndex].ToLower());
        typeTitle.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_type_title");

        ratingReq = 0;
        reqLabel.text = ratingReq.ToString();
        scrollPanel.SetActive(false);
        isCleanChecked = false;
        langTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_language_title");
        langFilterLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_language_filter");
    }

    /// <summary>
    /// Runs each time the panel is activated, so the cost colour and the prefilled fields reflect
    /// the player's current state.
    /// </summary>
    void OnEnable()
    {
        UpdateUI();
    }
    
    /// <summary>
    /// Makes sure the language entries are added to the grid only once.
    /// </summary>
    private bool m_init = false;
    
    public void InitLanguageScrollEntries()
    {
        if (m_init)
        {
            return;
        }

        // cnt also counts skipped languages, so each entry is named by its index in Languages. If
        // the second language is skipped, the third entry is named "2".
        var cnt = 0;
        foreach (string lang in LocMgr.instance.Languages)
        {
            if (!GlobalVars.UnlockAsianLanguages && LocMgr.IsAsianLanguage(lang))
            {
                cnt++;
                continue;
            }
            if (GlobalVars.isShipBuild && LocMgr.Is1337(lang))
            {
                cnt++;
                continue;
            }
            
            GameObject entry = NGUITools.AddChild(scrollGrid.gameObject, languageEntryButton);
            entry.name = cnt.ToString();
            UILabel lang_btn_Lbl = entry.transform.transform.FindChild("TitleLabel").GetComponent<UILabel>();
            lang_btn_Lbl.text = LocMgr.instance.GetLanguageDisplayName(lang);
            // Each entry's handler captures its own label. Picking an entry copies the display
            // name into langLabel, which CreateAlliance sends as the language.
            UIEventListener.Get(entry).onClick +=
                (go) =>
                {
                    langLabel.text = lang_btn_Lbl.text;
                    scrollPanel.gameObject.SetActive(false);
                };
            entry.SetActive(true);
            cnt++;
        }
        // Asks the grid to lay out the new entries on its next update.
        scrollGrid.repositionNow = true;

        m_init = true;
    }

    public void ToggleLangCheck()
    {
        if (isCleanChecked)
        {
            // The checkSprite scale tween is reversed to uncheck and played forward to check.
            // isCleanChecked tracks which state is shown.
            languageCheckBox.transform.FindChild("checkSprite").GetComponent<TweenScale>().PlayReverse();
            isCleanChecked = false;
        }
        else
        {
            languageCheckBox.transform.FindChild("checkSprite").GetComponent<TweenScale>().PlayForward();
            isCleanChecked = true;
        }
    }

    public void UpdateUI()
    {
        // Run first so a request that has timed out restores the button before the panel is drawn.
        PendingRequestTimeCheck();
        if (Main.GetInstance().pm.GetAllianceRank() != AllianceRank.LEADER)
        {
            int playerGold = Main.GetInstance().pm.GetTotalStat(TagEnum.GOLD);
            if (playerGold < GlobalVars.CreateAllianceCost)
            {
                // Shows the cost in the error colour when the player cannot afford it.
                createLabel.text = UIMarkup.errorColor + NumericFormatter.ToDelimitedString(GlobalVars.CreateAllianceCost) + UIMarkup.endMarkup + UIMarkup.goldIcon;
            }
            else
            {
                createLabel.text = NumericFormatter.ToDelimitedString(GlobalVars.CreateAllianceCost) + UIMarkup.goldIcon;
            }
        }
        else
        {
            // A leader sees the update label instead of a cost, and the form is filled from the
            // alliance already held.
            createLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("app_update_action");

            //populate fields with existing data
            Clan2 alliance = Main.GetInstance().pm.Alliance;
            if (alliance != null)
            {
                nameLabel.text = Util.UnicodeUnEscape(alliance.clanName);
                mottoLabel.text = Util.UnicodeUnEscape(alliance.motto);
                descLabel.text = Util.UnicodeUnEscape(alliance.description);
                for (int i = 0; i < ALLIANCE_TYPES.Length; i++)
                {
                    // When no entry matches the stored privacy, typeIndex keeps its previous
                    // value.
                    if (ALLIANCE_TYPES[i] == alliance.privacy)
                    {
                        typeIndex = i;
                        break;
                    }
                }
                selectCrestController.SetPreview(Main.GetInstance().pm.GetAllianceCrestSprite(), Main.GetInstance().pm.GetAllianceCrest());
                UpdateCrestSprite(Main.GetInstance().pm.GetAllianceCrestSprite());
                typeLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_type_" + ALLIANCE_TYPES[typeIndex].ToLower());
                ratingReq = alliance.ratingRequirement;
                reqLabel.text = ratingReq.ToString();
                langLabel.text = Util.UnicodeUnEscape(alliance.language);
            }
        }
    }

    public void UpdateCrestSprite(string sPrite)
    {
        crestSprite.SetUISpriteNameUsingXmlId(sPrite);
    }

    private void PendingRequestTimeCheck()
    {
        // Clears the flag once more than MINOR_REQUEST_TIMEOUT_TIME has passed since the request
        // started, so a callback that never arrives cannot lock the button for good.
        if (m_pendingRequest && (m_lastPendingRequest + GlobalVars.MINOR_REQUEST_TIMEOUT_TIME < Main.getTime()))
        {
            FinishPendingRequest();
        }
    }

    private void StartPendingRequest()
    {
        m_pendingRequest = true;
        m_lastPendingRequest = Main.getTime();

        if (createButtonSprite != null)
        {
            // Shows the inactive sprite while a request is outstanding. FinishPendingRequest
            // restores the green one.
            createButtonSprite.spriteName = "ButtonDEAD";
        }
    }

    private void FinishPendingRequest()
    {
        m_pendingRequest = false;

        if (createButtonSprite != null)
        {
            createButtonSprite.spriteName = "ButtonGreen";
        }
    }

    bool m_pendingRequest = false;
    double m_lastPendingRequest = 0;

    /// <summary>
    /// The result arrives in a server callback. Both branches end with FinishPendingRequest whether
    /// the call succeeded or not.
    /// </summary>
    private void CreateAlliance()
    {
        PendingRequestTimeCheck();
        if (m_pendingRequest)
        {
            GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
            return;
        }
        else
        {
            StartPendingRequest();
        }

        // Only a non-leader pays. Gold is taken and saved locally once the server confirms the new
        // clan.
        bool paysCost = Main.GetInstance().pm.GetAllianceRank() != AllianceRank.LEADER;
        Clan2 alliance = new Clan2();

        string name = nameLabel.text;
        // The name is profanity-filtered, then escaped and Unicode-escaped for sending. The
        // "Alliance" fallback depends on whether nameLabel.text is empty, not on the filtered
        // result.
        name = Util.ProfanityFilter(name);
        if (string.IsNullOrEmpty(nameLabel.text))
        {
            name = "Alliance";
        }
        name = Util.EscapeStringValue(name);
        name = Util.UnicodeEscape(name);
        string mottoText = string.Empty;
        // A motto or description that is blank or still holds its prompt is sent as an empty
        // string.
        if (ValidateMotto())
        {
            mottoText = mottoLabel.text;
            mottoText = Util.ProfanityFilter(mottoText);
            mottoText = Util.EscapeStringValue(mottoText);
            mottoText = Util.UnicodeEscape(mottoText);
        }
        string desc = string.Empty;
        if (ValidateDesc())
        {
            desc = descLabel.text;
            desc = Util.ProfanityFilter(desc);
            desc = Util.EscapeStringValue(desc);
            desc = Util.UnicodeEscape(desc);
        }
        
        Debug.Log(selectCrestController.selectedCrestId);
        string type = ALLIANCE_TYPES[typeIndex];
        // reqLabel is only ever written from ratingReq.ToString() in this class, so this parses
        // back the rating chosen with the buttons.
        int minTrophies = int.Parse(reqLabel.text);

        string lang = langLabel.text;
        // The language name is Unicode-escaped but not profanity-filtered.
        lang = Util.UnicodeEscape(lang);

        alliance.clanName = name;
        alliance.crest = selectCrestController.selectedCrestId;
        alliance.motto = mottoText;
        alliance.description = desc;
        alliance.privacy = type;
        alliance.ratingRequirement = minTrophies;
        alliance.language = lang;
        alliance.clean = isCleanChecked;

        Clan2 currentAlliance = Main.GetInstance().pm.Alliance;
        // A leader without a loaded alliance falls through to the save branch and is still not
        // charged, because paysCost is false for a leader.
        if (Main.GetInstance().pm.GetAllianceRank() == AllianceRank.LEADER && currentAlliance != null)
        {
            //LEADERS WILL UPDATE THEIR ALLIANCE
            alliance.clanId = currentAlliance.clanId;
            Main.GetInstance().GetServer().UpdateAlliance(alliance, delegate (int newid)
            {
                // A result of -1 means failure. On success the held alliance object is updated
                // field by field, so other code holding a reference to it sees the new values.
                if (newid != -1)
                {
                    currentAlliance.clanName = alliance.clanName;
                    currentAlliance.crest = alliance.crest;
                    currentAlliance.motto = alliance.motto;
                    currentAlliance.description = alliance.description;
                    currentAlliance.privacy = alliance.privacy;
                    currentAlliance.ratingRequirement = alliance.ratingRequirement;
                    currentAlliance.language = alliance.language;
                    currentAlliance.clean = alliance.clean;
                    Main.GetInstance().pm.SetAllianceNameAndCrest(alliance.clanName, alliance.crest);

                    WinMgr.GetInstance().AllianceWin.UpdateUI();
                    WinMgr.GetInstance().AllianceWin.RefreshAllianceView(newid, true);
                    Analytics.Platform.AllianceEvent(newid, false, mottoText, type, "NYI", minTrophies.ToString(), name, alliance.rating, alliance.memberCount);
                }
                else
                {
                    GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
                }
                FinishPendingRequest();
            });
        }
        else
        {
            //ELSE MAKE A NEW ALLIANCE
            alliance.Save(delegate (int newid)
            {
                if (newid != -1)
                {
                    // The rank becomes LEADER here, which is why the charge below uses paysCost,
                    // captured before the request, and not the current rank.
                    Main.GetInstance().pm.SetClanId(newid);
                    Main.GetInstance().pm.SetAllianceNameAndCrest(alliance.clanName, alliance.crest);
                    Main.GetInstance().pm.Alliance = alliance;
                    Main.GetInstance().pm.SetAllianceRank(AllianceRank.LEADER);
                    if (paysCost)
                    {
                        Main.GetInstance().pm.SimSubtract(TagEnum.GOLD, GlobalVars.CreateAllianceCost);
                        Main.GetInstance().SavePlayerState();
                    }

                    //Update UI and do analytics accordingly
                    WinMgr.GetInstance().AllianceWin.UpdateUI();
                    WinMgr.GetInstance().AllianceWin.RefreshAllianceView(newid, true);
                    Analytics.Platform.AllianceEvent(newid, false, mottoText, type, "NYI", minTrophies.ToString(), name, alliance.rating, alliance.memberCount);

                    int playerTotalGold = Main.GetInstance().pm.GetTotalStat(TagEnum.GOLD);
                    int playerTotalMaxGold = Main.GetInstance().pm.GetTotalMaxStat(TagEnum.GOLD);
                    Analytics.Platform.SpendEvent("create", "alliance", newid + "", TagEnum.GOLD, GlobalVars.CreateAllianceCost, string.Empty, 0, 1, playerTotalGold, playerTotalMaxGold);
                    // Counts the newly created alliance as a joined one in the lifetime quest
                    // stats.
                    QuestMgr.AddLifetimeStat(TagEnum.alliances_joined, 1);
                }
                else
                {
                    GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
                }
                FinishPendingRequest();
            });
        }

        //make the notice board go away forever on creating / updating alliance
        GlobalVars.createdAlliance = 1;

    }

    private bool ValidateName()
    {
        // Rejects a name that is only whitespace or still equals its localized prompt.
        return ((nameLabel.text.Trim().Length > 0) && (nameLabel.text != Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_name")));
    }

    private bool ValidateMotto()
    {
        // The same rule as for the name, plus a null or empty check first.
        return (!string.IsNullOrEmpty(mottoLabel.text) && (mottoLabel.text.Trim().Length > 0) && (mottoLabel.text != Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_motto")));
    }

    private bool ValidateDesc()
    {
        return (!string.IsNullOrEmpty(descLabel.text) && (descLabel.text.Trim().Length > 0) && (descLabel.text != Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_create_desc")));
    }
}
