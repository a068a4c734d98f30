/*
 * Drives the friends tab of the alliance window. Typing into the search field, pressing the search
 * button, connecting to Facebook or switching to the tab calls UpdateUI. UpdateUI asks
 * SocialNetworkMgr for a friend list and fills a scroll grid with clones of a hidden template
 * slot, one AllianceSlotController per friend. Searches run only while Facebook, Game Center or
 * Google Play is connected. A two-unit cooldown on Main.getTime and a pending-request flag, which
 * expires after MINOR_REQUEST_TIMEOUT_TIME, limit how often requests go out. Init wires every
 * handler and parks the template slot, so it runs first.
 */
using System.Collections.Generic;
using UnityEngine;

public class AllianceFriendsViewController : MonoBehaviour
{
    public GameObject searchFriendsSlotContainer;
    /// <summary>
    /// Template for result rows; Init moves it under this object and hides it, and each result is a
    /// clone added to searchFriendsSlotContainer.
    /// </summary>
    public GameObject friendSlot;
    public UILabel searchLabel;
    public UIInput searchInput;
    public UILabel resultsLabel;
    public UILabel noResultsLabel;
    public GameObject searchButton;
    public UILabel facebookSuggestionLabel;
    public UILabel facebookButtonLabel;
    public GameObject facebookButton;

    /// <summary>
    /// Time of the last accepted Facebook button press, on the Main.getTime clock, used for the
    /// two-unit throttle.
    /// </summary>
    double m_lastClickedFBButton;
    /// <summary>
    /// Raw text of the last search sent; an unfiltered (bypass) refresh sets it to null, so a later
    /// typed search with the same text is not dropped as a duplicate.
    /// </summary>
    string m_lastSearch = string.Empty;
    double m_lastSearchTime;

    public GameObject searchingObject;
    public UILabel searchingLabel;
    /// <summary>
    /// True from StartPendingRequest until FinishPendingRequest; m_lastPendingRequest records when
    /// it was set so PendingRequestTimeCheck can expire it.
    /// </summary>
    bool m_pendingRequest;
    double m_lastPendingRequest;

    public void Init()
    {
        searchLabel.trueTypeFont = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;

        Util.Parent(friendSlot.gameObject, gameObject);
        NGUITools.SetActive(friendSlot, false);

        // Submit passes true for a real search; every text change passes false, which
        // SearchDelegateMethod acts on only when the field is empty or shows the prompt.
        searchInput.onSubmit.Add(new EventDelegate(delegate() { SearchDelegateMethod(true); }));
        searchInput.onChange.Add(new EventDelegate(delegate() { SearchDelegateMethod(false); }));

        // The button runs a filtered UpdateUI, which drops empty or repeated text; with no network
        // connected it shows a suggestion message instead.
        UIEventListener.Get(searchButton).onClick += delegate(GameObject go)
        {
            var fb = SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.FACEBOOK);
            var gc = SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GAMECENTER) ||
                        SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GOOGLEPLAY);
            if (fb || gc)
            {
                UpdateUI(false);
            }
            else
            {
                GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_googleplay_suggestion"));
            }
        };
        UIEventListener.Get(facebookButton).onClick += delegate(GameObject go)
        {
            // Throttle ourselves.
            double currTime = Main.getTime();
            // Accepts a press only when more than two time units have passed: a last press at 10
            // lets a press at 12.5 through but not one at 11.5. A successful connect triggers an
            // unfiltered refresh.
            if (m_lastClickedFBButton + 2 < currTime)
            {
                m_lastClickedFBButton = currTime;
                SocialNetworkMgr.instance.ConnectTo(SocialNetwork.FACEBOOK, (bool success) =>
                    {
                        if (success)
                        {
                            UpdateUI(true);
                        }
                    });
            }
            else
            {
                GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
            }
        };
        searchLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_friend_search_prompt");
        facebookSuggestionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_facebook_suggestion");
        facebookButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_facebook_suggestion");
        if (searchingLabel != null)
            searchingLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_searching");
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the condition reads (submit with text) or (text is
    /// the prompt) or (text empty). Clearing the field therefore fires an unfiltered refresh with
    /// bypass true, while submitting typed text runs a filtered one.
    /// </summary>
    private void SearchDelegateMethod(bool requestingSearch)
    {
        if (requestingSearch && searchLabel.text.Length > 0 ||
            searchLabel.text == Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_friend_search_prompt") ||
            string.IsNullOrEmpty(searchLabel.text))
        {
            var fb = SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.FACEBOOK);
            var gc = SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GAMECENTER) ||
                     SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GOOGLEPLAY);
            if (fb || gc)
            {
                bool bypassCheck = !requestingSearch;
                UpdateUI(bypassCheck);
            }
            else
            {
                GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_googleplay_suggestion"));
            }
        }
    }

    /// <summary>
    /// Called when the tab is shown; with no network connected the list is left untouched.
    /// </summary>
    public void SwitchToTab()
    {
        var fb = SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.FACEBOOK);
        var gc = SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GAMECENTER) ||
                 SocialNetworkMgr.instance.IsConnectedTo(SocialNetwork.GOOGLEPLAY);
        if (fb || gc)
        {
            // Force the update, because we're switching to the alliance tab
            UpdateUI(true);
        }
    }

    /// <summary>
    /// bypass true means a forced, unfiltered refresh: it skips the empty/duplicate check and the
    /// pending-request block, but not the two-unit cooldown.
    /// </summary>
    public void UpdateUI(bool bypass = false)
    {
        PendingRequestTimeCheck();

        if (!bypass)
        {
            // Avoid duplicate search requests.
            if (string.IsNullOrEmpty(searchLabel.text) || m_lastSearch == searchLabel.text)
            {
                return;
            }
        }

        // Throttle ourselves to avoid alliance spam.
        double currTime = Main.getTime();
        // Example: last search at 10 and now 11.5 gives 12 > 11.5, so the call is refused; at 12.5
        // it proceeds. The timestamp is stored even if the pending check below then rejects the
        // call.
        if (m_lastSearchTime + 2 > currTime)
        {
            GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
            return;
        }

        m_lastSearchTime = currTime;
        m_lastSearch = searchLabel.text;

        if (bypass)
        {
            // Null marks an unfiltered search; the callback then shows an empty search term and
            // the default no-results text.
            m_lastSearch = null;
        }

        ClearSlots();

        // Don't let spam requests.
        if (!bypass && m_pendingRequest)
        {
            GlobalMessage.Add(UIMarkup.errorColor + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_cooldown"));
            return;
        }

        StartPendingRequest();

        // The text is escaped and then unicode-escaped before going to SocialNetworkMgr;
        // m_lastSearch keeps the raw text for display.
        string searchEscaped = Util.UnicodeEscape(Util.EscapeStringValue(m_lastSearch));
        SocialNetworkMgr.instance.RequestFriendList(searchEscaped, false,
            (List<SocialFriend> friends) =>
            {
                if (friends != null)
                {
                    // The callback reads m_lastSearch when the response arrives, not the value it
                    // had when the request was sent.
                    string searched = m_lastSearch == null ? string.Empty : m_lastSearch;
                    resultsLabel.text =
                        string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_search_results"), searched);
                    foreach (SocialFriend friend in friends)
                    {
                        GameObject obj;
                        // Each row is a clone of the template named by user id; after each
                        // addition the grid is told to reposition and the scroll view is reset.
                        obj = NGUITools.AddChild(searchFriendsSlotContainer, friendSlot);
                        obj.name = friend.userId.ToString();
                        obj.GetComponent<AllianceSlotController>().Init(friend);
                        NGUITools.SetActive(obj, true);
                        searchFriendsSlotContainer.GetComponent<UIGrid>().repositionNow = true;
                        searchFriendsSlotContainer.GetComponent<UIScrollView>().ResetPosition();
                    }
                    // An empty container after the loop means no friends matched; the message
                    // names the term, or uses the default text for an unfiltered search.
                    if (searchFriendsSlotContainer.gameObject.transform.childCount == 0)
                    {
                        if (m_lastSearch != null)
                        {
                            noResultsLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_no_search_results"), m_lastSearch);
                        }
                        else
                        {
                            noResultsLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_no_search_results_default");
                        }
                    }
                    else
                    {
                        noResultsLabel.text = string.Empty;
                    }
                }
                else
                {
                    // A null list is treated as a failed request and only reported, so the grid
                    // stays empty.
                    GlobalMessage.Add(UIMarkup.errorColor +
                        Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_cant_happen"));
                }

                // Runs for both outcomes, clearing the pending flag and hiding the searching
                // indicator.
                FinishPendingRequest();
            });
	}

    /// <summary>
    /// Expires a pending flag older than MINOR_REQUEST_TIMEOUT_TIME, so a response that never
    /// arrives does not block later plain searches indefinitely.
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

    private void ClearSlots()
    {
        // Counts down from the last child, so destroying children cannot shift one that is still
        // to be visited.
        for (int i = searchFriendsSlotContainer.transform.childCount - 1; i >= 0; --i)
        {
            NGUITools.Destroy(searchFriendsSlotContainer.transform.GetChild(i).gameObject);
        }
    }

    public void HideInfoWins()
    {
        // Assumes every child carries an AllianceSlotController.
        for (int i = 0; i < searchFriendsSlotContainer.transform.childCount; i++)
        {
            AllianceSlotController asc =
                searchFriendsSlotContainer.transform.GetChild(i).gameObject.GetComponent<AllianceSlotController>();
            asc.HideInfoWin();
        }
    }
}
