/*
 * Drives the alliance search tab. Submitting non-empty text or pressing the search button calls
 * UpdateUI, which sends the escaped text and the clean-language flag to the server's
 * GetAlliancesList. The results fill a scroll grid with clones of a hidden template slot, one per
 * returned alliance. A two-unit cooldown on Main.getTime and a pending-request flag, which expires
 * after MINOR_REQUEST_TIMEOUT_TIME, limit how often requests go out. The clean-language checkbox
 * keeps no separate state; the active state of checkboxSprite is the value sent.
 */
using System.Collections.Generic;
using UnityEngine;

public class AllianceSearchViewController : MonoBehaviour
{
    public GameObject searchAlliancesSlotContainer;
    /// <summary>
    /// Template row; Init moves it under this object and hides it, and each result is a clone of
    /// it.
    /// </summary>
    public GameObject allianceSlot;
    public UILabel searchLabel;
    public UIInput searchInput;
    public UILabel resultsLabel;
    public UILabel noResultsLabel;
    public GameObject searchButton;
    public GameObject cleanLanguageCheckbox;
    public GameObject checkboxSprite;
    public UILabel cleanLanguageLabel;

    /// <summary>
    /// Raw text of the last accepted search, shown in the results and no-results messages.
    /// </summary>
    string m_lastSearch = string.Empty;
    double m_lastSearchTime;

    public GameObject searchingObject;
    public UILabel searchingLabel;
    bool m_pendingRequest;
    double m_lastPendingRequest;

    public void Init()
    {
        searchLabel.trueTypeFont = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;

        Util.Parent(allianceSlot.gameObject, gameObject);
        NGUITools.SetActive(allianceSlot, false);

        searchInput.onSubmit.Add(new EventDelegate(delegate()
        {
            if (searchLabel.text.Length > 0)
            {
                DBG.AddEventHistory("search_updateui");
                UpdateUI();
            }
        }));

        UIEventListener.Get(searchButton).onClick += delegate(GameObject go) { UpdateUI(); };
        // Assignment replaces any click handler already on the checkbox, whereas the search
        // button's handler is added to existing ones.
        UIEventListener.Get(cleanLanguageCheckbox).onClick = delegate(GameObject go) { ToggleCleanLanguage(); };

        resultsLabel.text = string.Empty;
        searchLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_search_prompt");
        cleanLanguageLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_clean_language");
        if (searchingLabel != null)
            searchingLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_searching");
    }

    /// <summary>
    /// Unlike the friends tab, there is no duplicate-text check or bypass, so the same text can be
    /// searched again once the cooldown passes.
    /// </summary>
    public void UpdateUI()
    {
        PendingRequestTimeCheck();

        if (string.IsNullOrEmpty(searchLabel.text))
        {
            return;
        }

        // Throttle ourselves to avoid alliance spam.
        double currTime = Main.getTime();
        // Example: last search at 10 and now 11.5 gives 12 > 11.5 and a cooldown message; at 12.5
        // the request proceeds.
        if (m_lastSearchTime + 2 > currTime)
        {
            GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
            return;
        }

        // Text and time are recorded, and old rows cleared, before the pending check, so a call
        // refused there still counts toward the cooldown.
        m_lastSearch = searchLabel.text;
        m_lastSearchTime = currTime;

        ClearSlots();

        GetAlliancesListTELRILIOParameters getAlliancesListTELRILIOParameters = new GetAlliancesListTELRILIOParameters();

        string searchStr = Util.UnicodeEscape(Util.EscapeStringValue(m_lastSearch));
        getAlliancesListTELRILIOParameters.SetSearch(searchStr);

        // A visible checkbox sprite means the clean-language filter is on.
        getAlliancesListTELRILIOParameters.SetClean(checkboxSprite.activeSelf);

        // Don't let spam requests.
        if (m_pendingRequest)
        {
            GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
            return;
        }

        StartPendingRequest();

		Main.GetInstance().GetServer().GetAlliancesList(
            getAlliancesListTELRILIOParameters,
            (List<Clan2> clans) =>
            {
                if (clans != null)
                {
                    // Each alliance row is a clone named by alliance name and filled by
                    // AllianceSlotController.Init(Clan2).
                    foreach (Clan2 clan in clans)
                    {
                        GameObject obj;
                        obj = NGUITools.AddChild(searchAlliancesSlotContainer, allianceSlot);
                        obj.name = clan.clanName;
                        obj.GetComponent<AllianceSlotController>().Init(clan);
                        NGUITools.SetActive(obj, true);
                        searchAlliancesSlotContainer.GetComponent<UIGrid>().repositionNow = true;
                        searchAlliancesSlotContainer.GetComponent<UIScrollView>().ResetPosition();
                    }
                    // An empty container after the loop means nothing matched; the term shown is
                    // m_lastSearch as read when the response arrives.
                    if (searchAlliancesSlotContainer.gameObject.transform.childCount == 0)
                    {
                        noResultsLabel.text =
                            string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_no_search_results"),
                                m_lastSearch);
                    }
                    else
                    {
                        noResultsLabel.text = string.Empty;
                    }

                    resultsLabel.text =
                        string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_search_results"),
                            m_lastSearch);
                }
                else
                {
                    // A null list is only reported; FinishPendingRequest still runs below.
                    GlobalMessage.Add(UIMarkup.errorColor +
                        Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
                }

                FinishPendingRequest();
            });
    }

    /// <summary>
    /// Clears a pending flag older than MINOR_REQUEST_TIMEOUT_TIME, so a lost response cannot block
    /// searching for good.
    /// </summary>
    private void PendingRequestTimeCheck()
    {
        if (m_pendingRequest && m_lastPendingRequest + GlobalVars.MINOR_REQUEST_TIMEOUT_TIME < Main.getTime())
        {
            FinishPendingRequest();
        }
    }

    private void StartPendingRequest()
    {
        m_pendingRequest = true;
        m_lastPendingRequest = Main.getTime();
        if (searchingObject != null)
            searchingObject.SetActive(true);
    }

    private void FinishPendingRequest()
    {
        m_pendingRequest = false;
        if (searchingObject != null)
            searchingObject.SetActive(false);
    }

    private void ToggleCleanLanguage()
    {
        checkboxSprite.SetActive(!checkboxSprite.activeSelf);
    }

    private void ClearSlots()
    {
        // Counts down from the last child, so destroying children cannot shift one that is still
        // to be visited.
        for (int i = searchAlliancesSlotContainer.transform.childCount - 1; i >= 0; --i)
        {
            NGUITools.Destroy(searchAlliancesSlotContainer.transform.GetChild(i).gameObject);
        }
    }

    public void HideInfoWins()
    {
        for (int i = 0; i < searchAlliancesSlotContainer.transform.childCount; i++)
        {
            var asc = searchAlliancesSlotContainer.transform.GetChild(i).gameObject.GetComponent<AllianceSlotController>();
            asc.HideInfoWin();
        }
    }
}
