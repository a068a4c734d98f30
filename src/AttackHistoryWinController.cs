/*
 * Drives a three-tab window that shows the player's defense log, attack log and inbox. Init
 * localizes the labels, finds the tab badge labels and wires the close and tab clicks; each tab
 * click rebuilds its tab, reports the new tab to analytics and refreshes the badges. Toggle shows
 * or hides the window and, on open, picks a tab through UpdateUI. The selected tab is the one
 * whose background sprite is active, and ClearSlots and UpdateUI read that state. The defense and
 * attack logs share one grid and one server request, and loading flags decide whether a returning
 * result is still wanted.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class AttackHistoryWinController : MonoBehaviour
{
    public GameObject attackHistorySlot;
    public GameObject inboxSlot;
    public GameObject closeButton;
    public UILabel titleLabel;
    public GameObject defenseTab;
    public GameObject attackTab;
    public GameObject inboxTab;
    public UILabel defenseTabLabel;
    public UILabel attackTabLabel;
    public UILabel inboxTabLabel;
    public UISprite defenseTabBack;
    public UISprite attackTabBack;   
    public UISprite inboxTabBack;
    public UISprite[] tabArray;

    public UILabel opponentLabel;    
    public UILabel resultsLabel;
    
    public UIGrid defenseGrid;
    public GameObject inboxWin;
    public UITable inboxGrid;
    public UILabel reqLabel;
    
    public GameObject defenseNotifPanel;
    private UILabel defenseNotifLabel;
    
    public GameObject attackNotifPanel;
    private UILabel attackNotifLabel;
    
    public GameObject inboxNotifPanel;
    private UILabel inboxNotifLabel;

    public InboxInfiniteScrollController inboxScrollController;
    public AttackHistoryInfiniteScrollController infScrollController;

    /// <summary>
    /// Name of the tab shown last, sent to analytics by the tab handlers and by Toggle on open.
    /// </summary>
    private String currentTab = string.Empty;
    /// <summary>
    /// When true, the next UpdateInboxLog rebuilds the inbox rows and ClearSlots may destroy them;
    /// it starts true so the first inbox view builds, SetInboxDirty sets it, and a rebuild clears
    /// it.
    /// </summary>
    private Boolean m_mailDirty = true;

    public void Init()
    {
        defenseTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_defense_tab");
        attackTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_attack_tab");
        inboxTabLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_inbox_tab");
        reqLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_req_label");

        opponentLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_opponent");
        resultsLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_results");

        // Each notification panel needs a child named "notifLabel"; UpdateNotifs writes the unseen
        // counts into these labels.
        defenseNotifLabel = defenseNotifPanel.transform.FindChild("notifLabel").GetComponent<UILabel>();
        attackNotifLabel = attackNotifPanel.transform.FindChild("notifLabel").GetComponent<UILabel>();
        inboxNotifLabel = inboxNotifPanel.transform.FindChild("notifLabel").GetComponent<UILabel>();

        Util.Parent(attackHistorySlot.gameObject, this.gameObject);
        NGUITools.SetActive(attackHistorySlot, false);
        
        UIEventListener.Get(closeButton).onClick += delegate(GameObject go)
        {
            DBG.AddEventHistory("attack_history_close");
            WinMgr.GetInstance().ToggleAttackHistoryWin();
        };

        UIEventListener.Get(defenseTab).onClick += delegate(GameObject go)
        {
            DBG.AddEventHistory("defense_tab_pressed");
            UpdateDefenseLog();
            // Runs after the update call so that currentTab already holds the new tab's name.
            Analytics.GetEvent<DialogEvent>(gameObject).ChangeTab(currentTab);
            UpdateNotifs();
        };

        UIEventListener.Get(attackTab).onClick += delegate(GameObject go)
        {                    
            DBG.AddEventHistory("attack_tab_pressed");
            UpdateAttackLog();
            Analytics.GetEvent<DialogEvent>(gameObject).ChangeTab(currentTab);
            UpdateNotifs();
        };
        
        UIEventListener.Get(inboxTab).onClick += delegate(GameObject go)
        {            
            DBG.AddEventHistory("inbox_tab_pressed");
            UpdateInboxLog();
            Analytics.GetEvent<DialogEvent>(gameObject).ChangeTab(currentTab);
            UpdateNotifs();
        };
        
        // Rows whose slot component is disabled sort ahead of enabled ones, then newer rows come
        // first; for example, left time 200 against right time 100 returns -1, so the left row
        // goes first.
        inboxGrid.GetComponent<UITable>().sorting = UITable.Sorting.SortingForInfinte;
        inboxGrid.GetComponent<UITable>().onCustomSort += (Transform left, Transform right) => {
            InboxSlotController itemLeft = left.GetComponent<InboxSlotController>();
            InboxSlotController itemRight = right.GetComponent<InboxSlotController>();
            
            // enabled/disabled
            if (itemLeft.enabled && !itemRight.enabled) {
                return 1;
            } else if(!itemLeft.enabled && itemRight.enabled) {
                return -1;
            }
            // sort by time
            if(itemLeft.time > itemRight.time) {
                return -1;
            } else if(itemLeft.time < itemRight.time) {
                return 1;
            }
                       
            return 0;
        };


        
        // Starts with the defense background active, so ClearSlots and UpdateUI treat defense as
        // the selected tab until another tab is chosen.
        defenseTabBack.gameObject.SetActive(true);
        WinMgr.BlockInput(this.gameObject);
    }


    public void Toggle()
    {
        WinMgr.GetInstance().SetActiveAnimated(gameObject, !gameObject.activeSelf, null);
        // Main camera rendering is set to the opposite of the window's active state as read after
        // the toggle call.
        Main.GetInstance().SetMainCameraRender(!gameObject.activeSelf);

        if (gameObject.activeSelf)
        {
            // Just opened inbox for the first time; performing housekeeping 
            if (Main.GetInstance().pm.GetLifetimeQuestStat(TagEnum.inbox_open) == 0)
            {
                Main.GetInstance().pm.UpdateLifetimeQuestStat(TagEnum.inbox_open, 1);
                Util.SendWelcomeInboxMail();
                Main.GetInstance().SavePlayerModel();
                
                UpdateInboxLog();
            }
            
            UpdateUI();
        }

        if(gameObject.activeSelf) {
            // Opening logs the window name with the current tab; closing logs a close event.
            Analytics.GetEvent<DialogEvent>(gameObject).Open(name, currentTab);
        } else {
            Analytics.GetEvent<DialogEvent>(gameObject).Close();
        }
    }
    
    /// <summary>
    /// Tracks whether the saving animation is up so repeated Show or Hide calls don't issue
    /// unpaired calls to WinMgr.
    /// </summary>
    Boolean m_showingLoadAnimation = false;
    public void ShowLoadingAnimation() {
        if (!m_showingLoadAnimation) {
            WinMgr.GetInstance().ShowSavingAnimation();
            m_showingLoadAnimation = true;
        }
    }
    
    public void HideLoadingAnimation() {      
        if (m_showingLoadAnimation) {
            WinMgr.GetInstance().HideSavingAnimation();
            m_showingLoadAnimation = false;
        }
    }

    /// <summary>
    /// Picks the tab to show on open. Inbox wins if it is already selected or there is unseen mail;
    /// otherwise a player at age 3 or below always gets the inbox; otherwise the selected log is
    /// refreshed. Badges are refreshed in every case.
    /// </summary>
    public void UpdateUI() {
        // Stay on the inbox tab, or switch to it if there is unseen mail
        if(inboxTabBack.gameObject.activeSelf || Main.GetInstance().player.unseenMailCount > 0) {
            UpdateInboxLog();
        }
        // Always show inbox while the player is in an early age
        else if (Main.GetInstance().pm.GetAge() <= 3) { 
            UpdateInboxLog();
        }
        // Just refresh the defense log
        else if (defenseTabBack.gameObject.activeSelf) {
            UpdateDefenseLog();
        }
        else if (attackTabBack.gameObject.activeSelf) {
            UpdateAttackLog();
        }

        UpdateNotifs();
    }
    
    public void ClearTabs()
    {
        // Hides every tab background; callers then activate exactly one, which marks the selected
        // tab.
        foreach (UISprite m_tab in tabArray)
        {
            m_tab.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// True while a defense request is pending; UpdateAttackLog clears it so a late defense result
    /// is dropped.
    /// </summary>
    private Boolean isDefenseLogLoading = false;
    public void UpdateDefenseLog()
    {
        currentTab = "defense_log";
        HideLoadingAnimation();
        // Unseen defense entries are cleared and saved before the duplicate-request guard, so this
        // happens even when no new request is made.
        Main.GetInstance().pm.ClearUnseenDefenseHistories();
        Main.GetInstance().SavePlayerModel();
       
        defenseGrid.GetComponent<UIScrollView>().ResetPosition();
        
        // A defense load is already pending for the shown defense tab, so no second request is
        // sent.
        if(isDefenseLogLoading && defenseTabBack.gameObject.activeSelf)
        {
            return;        
        }

        isDefenseLogLoading = true;
        isAttackLogLoading = false;

        Main.GetInstance().pm.ResetDefenseCount();

        titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_defense_title");
        ClearTabs();
        defenseTabBack.gameObject.SetActive(true);
        ClearSlots();
        ToggleAttackGrid(true);

        // Don't show your defense log until you reach a certain age
        if (Main.GetInstance().pm.GetAge() < 3)
        {
            reqLabel.gameObject.SetActive(true);    
            isDefenseLogLoading = false;
        }
        else {
            reqLabel.gameObject.SetActive(false);
            ShowLoadingAnimation();
        
            // Requests the full history and filters it in the callback; the flag check drops the
            // result if the player has since switched to the attack tab.
            Main.GetInstance().GetServer().LoadFullAttackHistory(Main.GetInstance().player.id, delegate(List<AttackHistoryData> attackHistoryDatas) {
                if(this.isDefenseLogLoading)
                {
                    List<AttackHistoryData> myAttackHistoryDatas = new List<AttackHistoryData>();
                    foreach (AttackHistoryData attackHistoryData in attackHistoryDatas)
                    {
                        // Keeps only entries in which this player was the one attacked.
                        if (attackHistoryData.attackee.id == Main.GetInstance().pm.id.id)
                        {
                            myAttackHistoryDatas.Add(attackHistoryData);
                        }
                    }
                    // Ascending sort then reverse gives newest first; for example, times 5, 9, 7
                    // become 5, 7, 9 and then 9, 7, 5.
                    myAttackHistoryDatas.Sort((AttackHistoryData a, AttackHistoryData b) => a.attackTime.CompareTo(b.attackTime));
                    myAttackHistoryDatas.Reverse();
                    bool isDefenseLog = true;

                    // Both logs fill the same scroll controller; only the isDefenseLog flag
                    // differs between them.
                    infScrollController.DefenseHistoryInit(myAttackHistoryDatas, 0, 10, 5, isDefenseLog);

                    HideLoadingAnimation();
                    
                    this.isDefenseLogLoading = false;
                }
            });
        }
    }

    private Boolean isAttackLogLoading = false;
    /// <summary>
    /// Mirrors UpdateDefenseLog for attacks this player made, using its own loading flag and the
    /// attack tab background.
    /// </summary>
    public void UpdateAttackLog()
    {
        Main.GetInstance().pm.ClearUnseenAttackHistories();
        Main.GetInstance().SavePlayerModel();
        
        currentTab = "attack_log";
        HideLoadingAnimation();
        defenseGrid.GetComponent<UIScrollView>().ResetPosition();
                
        // An attack load is already pending for the shown attack tab, so the request is not
        // repeated.
        if (isAttackLogLoading && attackTabBack.gameObject.activeSelf)
        {
            return;
        }
        
        isAttackLogLoading = true;
        // Clearing the defense flag makes any pending defense callback discard its result instead
        // of filling the shared grid.
        isDefenseLogLoading = false;
        titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_attack_title");
        ClearTabs();
        attackTabBack.gameObject.SetActive(true);
        ClearSlots();
        ToggleAttackGrid(true);

        // Don't show your attack log until you reach a certain age
        if (Main.GetInstance().pm.GetAge() < 3)
        {
            reqLabel.gameObject.SetActive(true);                     
            isAttackLogLoading = false;
        }
        else
        {
            reqLabel.gameObject.SetActive(false);
            ShowLoadingAnimation();
            
            Main.GetInstance().GetServer().LoadFullAttackHistory(Main.GetInstance().player.id, delegate(List<AttackHistoryData> attackHistoryDatas) {                
                if(this.isAttackLogLoading)
                {
                    List<AttackHistoryData> myAttackHistoryDatas = new List<AttackHistoryData>();
                    foreach (AttackHistoryData attackHistoryData in attackHistoryDatas)
                    {
                        // Keeps only entries in which this player was the attacker.
                        if (attackHistoryData.attacker.id == Main.GetInstance().pm.id.id)
                        {
                            myAttackHistoryDatas.Add(attackHistoryData);
                        }
                    }
                    myAttackHistoryDatas.Sort((AttackHistoryData a, AttackHistoryData b) => a.attackTime.CompareTo(b.attackTime));
                    myAttackHistoryDatas.Reverse();
                    bool isDefenseLog = false;

                    infScrollController.DefenseHistoryInit(myAttackHistoryDatas, 0, 10, 5, isDefenseLog);
                    
                    HideLoadingAnimation();
                    this.isAttackLogLoading = false;
                }
            });
        }
    }

    /// <summary>
    /// Shows the inbox, but rebuilds its rows only when the mail has been marked dirty; otherwise
    /// the existing rows are kept.
    /// </summary>
    public void UpdateInboxLog()
    {
        currentTab = "inbox_log";
        HideLoadingAnimation();
        inboxWin.GetComponent<UIScrollView>().ResetPosition();
    
        titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("attack_history_inbox_title");
        reqLabel.gameObject.SetActive(false);
        ClearTabs();
        inboxTabBack.gameObject.SetActive(true);
        ClearSlots();
        // False hides the shared log grid and its column headers and shows the inbox grid.
        ToggleAttackGrid(false);

        Main.GetInstance().player.ResetMailCount();
        if(m_mailDirty) {
            List<Dictionary<string, object>> inboxMessages = Main.GetInstance().player.GetMail();
            if (inboxMessages != null) {
                inboxMessages.Sort((a, b) =>
                {
                    // Each message stores its time as a numeric string; long.Parse throws if it
                    // isn't one. Sorting ascending and then reversing puts the newest mail first.
                    long timeA = long.Parse(((string)a["time"]));
                    long timeB = long.Parse(((string)b["time"]));
                    return timeA.CompareTo(timeB);
                });

                inboxMessages.Reverse();
                inboxScrollController.InboxListInit(inboxMessages, 0, 8, 2);
                inboxGrid.Reposition(true);
            }

            inboxGrid.Reposition(true);
            m_mailDirty = false;
        }
    }
    
    public void SetInboxDirty() {
        m_mailDirty = true;
    }


    /// <summary>
    /// Removes rows for the selected tab: every log row when a log tab is active, otherwise inbox
    /// rows only when the mail is dirty. It walks children from last to first.
    /// </summary>
    public void ClearSlots()
    {
        if(attackTabBack.gameObject.activeSelf || defenseTabBack.gameObject.activeSelf) {
            for (int i = defenseGrid.transform.childCount - 1; i >= 0; i--)
            {
                NGUITools.Destroy(defenseGrid.transform.GetChild(i).gameObject);
            }
        }
        else if (m_mailDirty) {
            for (int i = inboxGrid.transform.childCount - 1; i >= 0; i--)
            {
                NGUITools.Destroy(inboxGrid.transform.GetChild(i).gameObject);
            }
        }
    }

    public void ToggleAttackGrid(bool val)
    {
        defenseGrid.gameObject.SetActive(val);
        inboxGrid.gameObject.SetActive(!val);
        opponentLabel.gameObject.SetActive(val);
        resultsLabel.gameObject.SetActive(val);
    }

    void OnEnable()
    {
        // Gives WinMgr the same close steps as the close button; OnDisable removes the
        // registration.
        Action closeAction = delegate {
            DBG.AddEventHistory("attack_history_close");
            WinMgr.GetInstance().ToggleAttackHistoryWin();
        };
        
        WinMgr.GetInstance().AddOpenedWindowWithAction(this.gameObject, closeAction);
    }
    
    void OnDisable()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
    }

    /// <summary>
    /// Each badge is shown with its count when the count is above zero and hidden otherwise.
    /// Defense and attack counts come from the player model, and the mail count comes from the
    /// player.
    /// </summary>
    void UpdateNotifs()
    {       
        Player player = Main.GetInstance().player;
        PlayerModel pm = Main.GetInstance().pm;
        
        // Defense
        int count = pm.GetUnseenDefenseHistories();
        if (count > 0)
        {
            // Show defense notification
            if (!defenseNotifPanel.activeSelf)
                defenseNotifPanel.SetActive(true);
            defenseNotifLabel.text = count.ToString();
        }
        else {
            defenseNotifPanel.SetActive(false);
        }
        
        // Attack
        count = pm.GetUnseenAttackHistories();
        if (count > 0)
        {
            // Show attack notification
            if (!attackNotifPanel.activeSelf)
                attackNotifPanel.SetActive(true);
            attackNotifLabel.text = count.ToString();
        }
        else {
            attackNotifPanel.SetActive(false);
        }
        
        // Mail 
        count = player.unseenMailCount;
        if (count > 0)
        {
            // Show mail notification
            if (!inboxNotifPanel.activeSelf)
                inboxNotifPanel.SetActive(true);
            inboxNotifLabel.text = count.ToString();
        }
        else {
            inboxNotifPanel.SetActive(false);
        }
    }
}
