/*
 * Shows a row of action icons and a title for one selected entity, and keeps them in step with
 * that entity's action data on every physics step. Init must run first: it sets the static
 * instance, caches the HUD and title tweens and creates the children list. SetEntity then picks
 * the entity, and FixedUpdate polls its action list to either refresh the icons in place, rebuild
 * them or hide the window. A rebuild sends all current icons to a static queue, and a coroutine on
 * Main lays out the new row at the end of the frame, reusing queued icons before cloning the
 * prefab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ActionWinController : MonoBehaviour
{
    public GameObject actionIcon;
    public GameObject titleLabelBacking;
    public UIGrid grid;
    public UILabel titleLabel;

    /// <summary>
    /// Stagger step for the appear animations: the icon at position counter is given counter *
    /// tweenDelay, so the third icon gets 0.01 with the default value.
    /// </summary>
    public float tweenDelay = 0.005f;

    EntityController m_entity;
    /// <summary>
    /// Cached level checked by UpdateTitle. SetEntity sets it to -1 so it differs from any
    /// non-negative level of the new entity.
    /// </summary>
    int m_level;
    
    private static ActionWinController m_instance;
    
    /// <summary>
    /// Number of icons placed by the last rebuild. FixedUpdate compares the fresh list's count with
    /// it to choose between refreshing in place and rebuilding.
    /// </summary>
    private int m_lastNumIcons;
    private TweenPosition hud;
    private bool m_onMove;

    /// <summary>
    /// Holds every icon this controller has cloned. Pooled icons stay in it while inactive, which
    /// is why the loops over it check activeSelf, IsHiding or pool membership.
    /// </summary>
    List<ActionIcon> m_currentChildren;

    private TweenAlpha titleTween;
    private TweenAlpha titleBackingTween;

    /// <summary>
    /// Static, so it is shared by every ActionWinController. An icon can be in this queue and in
    /// m_currentChildren at the same time.
    /// </summary>
    private static Queue<ActionIcon> m_pool = new Queue<ActionIcon>();

    /// <summary>
    /// Fixed-update count of the last rebuild, which limits DelayUpdateUI to one rebuild per fixed
    /// step.
    /// </summary>
    int m_lastUpdateFrame;


    public static ActionWinController GetInstance()
    {
        return m_instance;
    }

    /// <summary>
    /// A dequeued icon is already listed in m_currentChildren, so only a fresh clone of the prefab
    /// under the grid is added to that list. The caller activates the icon and fills in its data.
    /// </summary>
    private ActionIcon GetObjectFromPool()
    {
        if (m_pool.Count > 0)
        {
            return m_pool.Dequeue();
        }
        
        var cloneRef = Instantiate(actionIcon) as GameObject;
        Util.Parent(cloneRef, grid.gameObject);
        
        var newIcon = new ActionIcon(cloneRef);
        
        m_currentChildren.Add( newIcon);
        
        return newIcon;
    }

    private void AddObjectToPool(ActionIcon obj)
    {
        m_pool.Enqueue(obj);
        obj.gameObject.SetActive(false);
        // The name is replaced with the action title when the icon is handed out again.
        obj.gameObject.name = "pooled";
    }

    /// <summary>
    /// Wraps one cloned icon and fetches its three components once, in the constructor, so the
    /// per-step loops avoid repeated GetComponent calls. A component the prefab lacks stays null.
    /// </summary>
    private class ActionIcon
    {
        private ActionIconController m_controller;
        public ActionIconController Controller
        {
            get
            {
                return m_controller;
            }
        }

        private UIImageButton m_imageButton;
        public UIImageButton ImageButton
        {
            get
            {
                return m_imageButton;
            }
        }

        private TweenAlpha m_alphaTween;
        public TweenAlpha AlphaTween
        {
            get
            {
                return m_alphaTween;
            }
        }

        private GameObject m_gameObject;
        public GameObject gameObject
        {
            get
            {
                return m_gameObject;
            }
        }

        public ActionIcon(GameObject go)
        {
            m_gameObject = go;
            m_controller = go.GetComponent<ActionIconController>();
            m_imageButton = go.GetComponent<UIImageButton>();
            m_alphaTween = go.GetComponent<TweenAlpha>();
        }
    }
    
    public void Init()
    {
        m_lastUpdateFrame = 0;
        m_instance = this;
        
        // The TweenPosition on hudFrameCenter, found under hudWin's anchor_bottom, slides the HUD
        // frame in and out together with the row.
        hud = WinMgr.GetInstance().hudWin.transform.FindChild("anchor_bottom").FindChild("hudFrameCenter").GetComponent<TweenPosition>();
        WinMgr.GetInstance().hudWin.transform.FindChild("anchor_bottom").gameObject.SetActive(true);

        titleTween = titleLabel.GetComponent<TweenAlpha>();
        titleBackingTween = titleLabelBacking.GetComponent<TweenAlpha>();
        
        m_currentChildren = new List<ActionIcon>();
        
        // On the first call m_entity is still null, so this hides the title and its backing.
        UpdateTitle(true);
    }

    public void SetEntity(EntityController entity)
    {
        m_entity = entity;
        m_level = -1;
        // Activating the object lets FixedUpdate start polling the new entity.
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Returns every icon not already queued to the pool and builds the new set a frame later. An
    /// icon that is already in the queue is only renamed, because enqueuing it twice would hand the
    /// same object out twice.
    /// </summary>
    public void UpdateUI(List<ActionIconData> iconData)
    {
        UpdateTitle(true);
        
        foreach(ActionIcon child in m_currentChildren)
        {
            if (!m_pool.Contains(child))
            {
                AddObjectToPool(child);
            }
            else
            {
                child.gameObject.name = "pooled";
            }
        }
        
        // The coroutine is hosted on Main, so deactivating this object does not stop a pending
        // rebuild.
        Main.GetInstance().StartCoroutine(DelayUpdateUI(iconData));
    }
    
    private IEnumerator DelayUpdateUI(List<ActionIconData> iconData)
    {
        int frame = Main.GetInstance().GetFixedUpdateCount();
        // A second UpdateUI in the same fixed step exits here. The coroutine that ran first builds
        // from its own list.
        if (m_lastUpdateFrame == frame)
        {
            yield break;
        }
        m_lastUpdateFrame = frame;
        
        yield return new WaitForEndOfFrame();

        // If HideActionWin cleared the entity before the frame ended, nothing is rebuilt and the
        // icons stay pooled.
        if (m_entity != null)
        {
            List<ActionIconData> actionIconDataList = iconData;

            int counter = 0;
            foreach (ActionIconData aid in actionIconDataList)
            {
                // create the clone
                ActionIcon actionIconClone = GetObjectFromPool();

                actionIconClone.gameObject.SetActive(true);
                ActionIconController actionIconController = actionIconClone.Controller;
                UIImageButton button = actionIconClone.ImageButton;
                
				actionIconController.SetData(aid, button);
                actionIconClone.gameObject.name = aid.title;

                //slide the icon control to the actionWinGrid and tween from off screen
                TweenAlpha alphaTween = actionIconClone.AlphaTween;

                // Centres the row on the grid: with 3 icons the offsets are -1, 0 and 1 cell
                // widths, and with 4 icons they are -1.5, -0.5, 0.5 and 1.5.
                Vector3 xOff = new Vector3((-(actionIconDataList.Count - 1) / 2.0f + counter) * grid.cellWidth, 0f, -1f);

                DelayPosition(actionIconClone.gameObject.transform, xOff);
                DelayAnimation(actionIconController.appearAnimation, counter * tweenDelay);

                actionIconClone.gameObject.SetActive(true);

                if (aid.id == "action_ageup")
                {
                    // Raises this one icon's panel to depth 1. The prefab must carry a UIPanel.
                    actionIconClone.gameObject.GetComponent<UIPanel>().depth = 1;
                }

                alphaTween.Play(true);
                // Reset puts the fade back to its start, so a reused icon fades in again from the
                // beginning.
                alphaTween.Reset();
                counter++;
            }
            m_lastNumIcons = counter;
            
            titleTween.enabled = true;
            titleTween.Play(true);
            titleBackingTween.enabled = true;
            titleBackingTween.Play(true);
            gameObject.SetActive(true);
            hud.gameObject.SetActive(true);
            hud.Play(true);
        }
    }

    private void DelayPosition(Transform trans, Vector3 pos)
    {
        trans.localPosition = pos;
    }

    private void DelayAnimation(Animation anim, float delay)
    {
        if(anim != null)
        {
            // Stop and Rewind before Play restart the clip from its first frame, even when a
            // reused icon is still mid-animation.
            anim.Stop();
            anim.Rewind();
            anim.Play();
        }
    }

    /// <summary>
    /// Hides every tracked icon and empties the static queue. Those icons are then no longer
    /// queued, so the next rebuild clones new ones.
    /// </summary>
    public void Reset()
    {
        foreach (ActionIcon child in m_currentChildren)
        {
            child.gameObject.SetActive(false);
        }
        
        m_pool.Clear();
    }

    public void HideActionWin()
    {
        // A null entity makes FixedUpdate return early and makes UpdateTitle hide the title.
        m_entity = null;
        foreach (ActionIcon child in m_currentChildren)
        {
            child.Controller.IsHiding = true;
            child.AlphaTween.Play(false);
            // While IsHiding is set, DisableAfterHide deactivates the icon straight away.
            DisableAfterHide(child, child.AlphaTween.duration);
        }
        titleTween.enabled = true;
        titleTween.Play(false);
        titleBackingTween.enabled = true;
        titleBackingTween.Play(false);
        hud.Play(false);
    }

    /// <summary>
    /// When true, FixedUpdate keeps only actions flagged showOnMove that are currently doable.
    /// </summary>
    public void SetOnMove(bool onMove)
    {
        m_onMove = onMove;
    }

    void DisableAfterHide(ActionIcon action, float wait)
    {
        if (action.Controller.IsHiding)
        {
            action.gameObject.SetActive(false);
        }
    }

    void FixedUpdate()
    {
        if (m_entity == null)
        {
            return;
        }

        List<ActionIconData> actionIconDataList = m_entity.GetActionIconDataList();

        //on-move override
        if (m_onMove)
        {
            List<ActionIconData> subList = new List<ActionIconData>();
            foreach (ActionIconData aid in actionIconDataList)
            {
                if (aid.showOnMove)
                {
                    // A null canDo counts as always doable.
                    if (aid.canDo == null || aid.canDo())
                    {
                        subList.Add(aid);
                    }
                }
            }
            actionIconDataList = subList;
        }

        if (actionIconDataList.Count == m_lastNumIcons)
        {
            // deal with affordability changes
            int counter = 0;
            for (int i = 0; i < actionIconDataList.Count; i++)
            {
                foreach (ActionIcon child in m_currentChildren)
                {
                    // Icons are matched to entries by title. With 3 entries and 3 active,
                    // non-hiding icons whose titles match, counter reaches 3 and only SetData
                    // runs. If one title differs, counter stops at 2 and the row is rebuilt.
                    bool titlesEqual = child.Controller.GetTitle() == actionIconDataList[i].title;
                    
                    if (titlesEqual && !child.Controller.IsHiding && child.gameObject.activeSelf)
                    {
                        counter++;
                        child.Controller.SetData(actionIconDataList[i], child.ImageButton);
                        break;
                    }
                }
            }
            if (counter < actionIconDataList.Count) // if the action icon wasn't created yet, update the main gui
            {
                UpdateUI(actionIconDataList);
            }

        }
        else if (actionIconDataList.Count <= 0)
        {
            HideActionWin();
        }
        else
        {
            UpdateUI(actionIconDataList);
        }

        // update the title incase nothing changed
        UpdateTitle(actionIconDataList.Count > 0);

    }

    /// <summary>
    /// Builds the label from the display name. A town hall gets its age name only above age 1.
    /// Another upgradable entity at level 3 with a max above 1 shows "Name (&lt;localized level
    /// word&gt; 3)". When the cached m_level equals the entity's level, the label is left as it is.
    /// </summary>
    private void UpdateTitle(bool show = true)
    {
        if (m_entity == null)
        {
            titleLabel.gameObject.SetActive(false);
            titleLabelBacking.SetActive(false);
            return;
        }
        
        if (m_level == m_entity.GetLevel())
        {
            return;
        }

        titleLabel.gameObject.SetActive(show);
        titleLabelBacking.SetActive(show);
        string name = m_entity.GetDisplayName();
        if (m_entity.IsUpgradable())
        {
            if (m_entity.GetTagComponent().HasTag(TagEnum.town_hall))
            {
                if (m_entity.GetAge() > 1)
                    name += " (" + Age.GetAgeName(m_entity.GetAge()) + ")";
            }
            else if (m_entity.GetLevel() > 0 && m_entity.GetMaxLevel() > 1)
            {
                name += " (" + Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_level") + " " + m_entity.GetLevel() + ")";
            }
        }
        titleLabel.text = name;
    }

}
