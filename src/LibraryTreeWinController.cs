/*
 * Drives a library research window: it shows the player's gold, food and gem totals, fills a tech
 * tree of leaf controllers for one library entity, and reports the tech being researched.
 * SetLibrary must run before the window updates, because it stores the library, finds the active
 * tree branch and initialises every leaf. After that, FixedUpdate polls the library each physics
 * step and refreshes the leaves and the cancel button only when research starts or stops. The
 * cancel button asks for confirmation before calling the library's CancelResearch, and AutoScroll
 * centres the scroll view on the researching leaf.
 */
using UnityEngine;
using System.Collections.Generic;

public class LibraryTreeWinController : MonoBehaviour
{
    public UISprite techIcon;
    public UILabel descriptionLabel;
    public GameObject closeButton;
    public UILabel cancelButtonLabel;
    public GameObject cancelButton;
    public GameObject tree;
    public GameObject scrollCollider;
    /// <summary>
    /// Child of tree chosen in SetLibrary; it holds the level labels and all the
    /// LibraryLeafController instances this window updates.
    /// </summary>
    GameObject nation;
    EntityController m_library;
    LibraryTreeWinController libraryWin;
    public UILabel goldLabel;
    public UILabel foodLabel;
    public UILabel gemLabel;
    /// <summary>
    /// Research state seen in the previous FixedUpdate; it starts false, so the first poll during
    /// research triggers a refresh.
    /// </summary>
    bool m_isResearching;
    bool m_softResettable;
    public UIScrollView m_scrollView;

    /// <summary>
    /// Starts false and becomes true once SetLibrary has run; no other shown code sets it.
    /// </summary>
    public bool CanBeSoftReset()
    {
        return m_softResettable;
    }

    /// <summary>
    /// Registers handlers with += each time it runs, so calling it more than once stacks duplicate
    /// cancel handlers.
    /// </summary>
    public void Init()
    {
        UpdateResources();

        WinMgr.ModalInitHelper(gameObject, closeButton, null);
        cancelButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_cancel_button");

        UIEventListener.Get(cancelButton).onClick +=
            delegate(GameObject go) 
            {
                string title, body;
                // Elapsed research time is the base time minus the time left; past
                // FREE_CANCEL_BUFFER the "half" body text is used, otherwise the "full" one. The
                // title is the same in both branches.
                if (m_library.GetBaseResearchTime() - m_library.GetResearchTimeLeft() > GlobalVars.FREE_CANCEL_BUFFER) {
                    title = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_cancel_button") + "?";
                    body = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_cancel_body_half");
                } else {
                    title = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_cancel_button") + "?";
                    body = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_cancel_body_full");
                }
                // Research is cancelled only from the popup's OK callback; the cancel callback is
                // null, so dismissing it does nothing.
                WinMgr.GetInstance().ShowOkCancelPopup(title, body, delegate {
                    m_library.CancelResearch();}, null);
            };
    }

    public void UpdateUI()
    {
        // The true argument includes inactive leaves, so hidden branches of the tree stay in sync
        // as well.
        foreach (LibraryLeafController ll in nation.transform.GetComponentsInChildren<LibraryLeafController>(true))
            ll.UpdateUI();
        UpdateResources();
    }

    public void UpdateResources()
    {
        var pm = Main.GetInstance().pm;
        goldLabel.text = NumericFormatter.ToDelimitedString(pm.GetTotalStat(TagEnum.GOLD));
        foodLabel.text = NumericFormatter.ToDelimitedString(pm.GetTotalStat(TagEnum.FOOD));
        gemLabel.text = NumericFormatter.ToDelimitedString(pm.GetTotalStat(TagEnum.GEMS));
    }

    public void SetLibrary(EntityController library)
    {
        m_library = library;
        // The branch is looked up by the string form of TagEnum.DEFAULT; FindChild returns null if
        // no child has that name, and .gameObject would then throw.
        nation = tree.transform.FindChild(TagEnum.DEFAULT + "").gameObject;
        m_softResettable = true;
        // Each child is matched against five fixed names and gets the matching localized level
        // title; any other child, such as a leaf column, is left as it is.
        for(int i = 0 ; i < nation.transform.childCount ; i++)
        {
            GameObject levelLabel = nation.transform.GetChild(i).gameObject;
            if(levelLabel.name == "Level1Label")
            {
                levelLabel.GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_level_1");
            }
            if(levelLabel.name == "Level2Label")
            {
                levelLabel.GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_level_2");
            }
            if(levelLabel.name == "Level3Label")
            {
                levelLabel.GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_level_3");
            }
            if(levelLabel.name == "Level4Label")
            {
                levelLabel.GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_level_4");
            }
            if(levelLabel.name == "Level5Label")
            {
                levelLabel.GetComponent<UILabel>().text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_level_5");
            }
            
        }
        // Reset deactivates every child of tree, so the branch and the scroll collider are turned
        // back on here.
        nation.SetActive(true);
        scrollCollider.SetActive(true);
        // Each leaf gets the library before Init(this), and UpdateUI runs only after every leaf is
        // set up, so the leaves refresh with their library already assigned.
        foreach (var leaf in nation.transform.GetComponentsInChildren<LibraryLeafController>(true)) {
            leaf.SetLibrary(library);
            leaf.Init(this);
        }
        UpdateUI();
        AutoScroll();
    }

    /// <summary>
    /// Needs SetLibrary to have run first, because m_library is read without a null check.
    /// </summary>
    void FixedUpdate()
    {
        LibraryTech techBeingResearched = m_library.GetTechBeingResearched();
        bool isResearching = techBeingResearched != null;
        // UpdateUI and the cancel button's visibility change only on a transition, which avoids
        // rebuilding every leaf on every physics step.
        if(isResearching != m_isResearching) {
            UpdateUI();
            cancelButton.SetActive(isResearching);
        }
        m_isResearching = isResearching;

        if(m_isResearching) {
            var tc = TechConfig.Get(techBeingResearched.id);
            // The icon's sprite name is set only when the icon is turned on, not on every step.
            if (!techIcon.gameObject.activeSelf) {
                techIcon.gameObject.SetActive(true);
                techIcon.spriteName = tc.GetIcon();
            }
            // Rebuilt on every step so the remaining-time countdown stays current.
            descriptionLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("library_researching"), UIMarkup.selectedItemNameColor, tc.GetDisplayName()) + " - " + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("library_time_left"), UIMarkup.GetTimeString(m_library.GetResearchTimeLeft()));
        } else {
            descriptionLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("library_choose");
            if (techIcon.gameObject.activeSelf) 
            {
                techIcon.gameObject.SetActive(false);
            }
        }


    }

    /// <summary>
    /// Hides every branch under tree; SetLibrary reactivates the one it uses.
    /// </summary>
    public void Reset()
    {
        var count = tree.transform.childCount;
        for (int i=0;i<count;i++) {
            tree.transform.GetChild(i).gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Skipped when SetLibrary has never run, since nation is only assigned there.
    /// </summary>
    public void OnSoftReset()
    {
        if (nation != null) {
            foreach (var leaf in nation.transform.GetComponentsInChildren<LibraryLeafController>(true)) {
                leaf.OnSoftReset();
            }
        }
    }

    /// <summary>
    /// Adds the window to WinMgr's list of open windows when it is enabled; OnDisable removes it
    /// again.
    /// </summary>
    void OnEnable()
    {
        WinMgr.GetInstance().AddOpenedWindow(gameObject);
    }

    void OnDisable()
    {
        WinMgr.GetInstance().RemoveOpenedWindow(gameObject);
    }

    /// <summary>
    /// Scroll distance is the column index times the width of the first leaf's BoxCollider. It is
    /// capped at (column count − 1.5) widths. For example, with 5 columns 200 wide and research in
    /// column 4: offset 800, cap 700, so the view moves 700 to the left. With no leaf researching,
    /// both values stay 0 and the view is only reset.
    /// </summary>
    void AutoScroll()
    {
        LibraryLeafController[] leaves = nation.transform.GetComponentsInChildren<LibraryLeafController>(true);
        if (leaves.Length > 0)
        {
            Vector3 temp = leaves[0].GetComponent<BoxCollider>().size;
            float objSize = temp.x;
            float offset = 0;
            float maxOffset = 0;
            foreach (LibraryLeafController leaf in leaves)
            {
                if (leaf.IsResearching() && offset == 0)
                {
                    List<GameObject> children = new List<GameObject>();
                    // Columns are the children of the leaf's grandparent; the leaf's parent is its
                    // own column, and its index gives the offset.
                    foreach(Transform child in leaf.transform.parent.parent.transform)
                    {
                        children.Add(child.gameObject);
                    }
                    maxOffset = (children.Count - 1.5f)*objSize;
                    offset = children.IndexOf(leaf.transform.parent.gameObject)*objSize;
                    break;
                }
            }
            if (offset > maxOffset) offset = maxOffset;
            // ResetPosition is called before MoveRelative so the shift is measured from the start
            // of the view, not added to the current scroll.
            m_scrollView.ResetPosition();
            m_scrollView.MoveRelative(new Vector3(-offset, 0, 0));
        }
    }
}
