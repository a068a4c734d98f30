/*
 * Owns the UI that floats above one entity: the progress bar, guitar pick, road buff indicator and
 * selected-info window. The first time any of these is attached, it lazily builds a container
 * under the entity's display and a top anchor raised to the entity's height. SetProgressBarActive
 * creates, replaces or fades the bar by type, and m_finishFade decides whether a finished fade-out
 * may destroy it. Most progress-bar setters do nothing unless a bar is active. Hide and show pairs
 * record the earlier visibility so it can be restored, and UpdateSelectedInfoWinPos moves the info
 * window whenever the bar appears or goes. InitOnceOnCreateNew must set ec before anything is
 * attached, because building the anchors reads ec.
 */
using UnityEngine;
using System;
using Holoville.HOTween;

public class Overlay : MonoBehaviour
{
    public GameObject overlayContainer;  // shows informations such as progress bars above an entity.
    public GameObject overlayTopAnchor;

    public SelectedInfoWinController selectedInfoWin;

    public bool init;
    /// <summary>
    /// True from SetProgressBarActive(true) until the bar is turned off or reset; it gates the
    /// text, slider and worker calls.
    /// </summary>
    bool m_activeProgressBar;
    GameObject m_progressBar;
    /// <summary>
    /// The bar's local position from its factory, reapplied after reparenting so the bar keeps that
    /// offset under the anchor.
    /// </summary>
    Vector3 m_originalProgressbarPos;
    UILabel m_label;
    UISprite m_slider;
    ProgressBarController m_progressBarController;
    public EntityController ec;
    GameObject m_guitarPick;

    /// <summary>
    /// Set by HideForMovement only for elements that were visible, and cleared by ShowForMovement
    /// when it restores them.
    /// </summary>
    private bool m_progressBarWasEnabled;
    private bool m_guitarPickWasEnabled;

    /// <summary>
    /// Snapshots taken by HideGuitarPick and HideProgressBar, and restored as they are by the
    /// matching Show calls.
    /// </summary>
    private bool m_guitarPickVisibility;
    private bool m_progressBarVisibility;

    /// <summary>
    /// Compared with the requested type to decide whether an existing bar is reused or rebuilt.
    /// </summary>
    private TagEnum m_currentProgressBarType;

    GameObject m_roadBuffIndicator;
    /// <summary>
    /// Read by the fade-out callback: turning the bar back on before the fade ends sets this to
    /// false, so the callback leaves the bar alone.
    /// </summary>
    private bool m_finishFade = true;

    public GameObject progressBar { get { return m_progressBar; } }

    public void UpdateProgressBarText(string txt)
    {
        if (m_activeProgressBar)
        {
            m_label.text = txt;
        }
    }

    /// <summary>
    /// Must be called before any overlay is attached, since the container and anchor are built from
    /// ec's isobody and display.
    /// </summary>
    public void InitOnceOnCreateNew(EntityController ec)
    {
        this.ec = ec;
    }

    public void UpdateProgressBarSlider(float val)
    {
        if (m_activeProgressBar)
        {
            m_slider.fillAmount = val;
        }
    }

    public void SetProgressBarWorkers(EntityController job)
    {
        if (m_activeProgressBar)
        {
            m_progressBarController.SetWorkers(job);
        }
    }

    public void ToggleWorkers(bool onoff)
    {
        if (m_activeProgressBar)
        {
            m_progressBarController.ToggleWorkers(onoff);
        }
    }

    public bool ProgressBarHasWorkers()
    {
        if (m_activeProgressBar)
        {
            return m_progressBarController.HasWorkers();
        }
        return false;
    }

    /// <summary>
    /// Parents the window under the top anchor, caches its controller, and then sets its height to
    /// match the current bar state.
    /// </summary>
    public void addSelectedInfoWin(GameObject overlay)
    {
        addOverlayTopAnchor(overlay);
        if (overlay != null)
        {
            selectedInfoWin = overlay.GetComponent<SelectedInfoWinController>();
        }
        else
        {
            selectedInfoWin = null;
        }
        UpdateSelectedInfoWinPos();
    }

    /// <summary>
    /// The window is created from the UI prefab on first use and reused afterwards; each call fades
    /// it in and binds it to the given entity.
    /// </summary>
    public void ShowSelectedInfoWin(EntityController ec)
    {
        if (selectedInfoWin == null)
        {
            GameObject overlay = UnityEngine.Object.Instantiate(WinMgr.GetInstance().uiPrefabs.selectedInfoWin) as GameObject;
            addSelectedInfoWin(overlay);
        }
        selectedInfoWin.FadeIn();
        selectedInfoWin.SetEntity(ec);
    }

    public void HideSelectedInfoWin()
    {
        if (selectedInfoWin != null)
        {
            selectedInfoWin.FadeOut(delegate() { });
        }
    }

    /// <summary>
    /// Runs its body once, when no container exists yet. The anchor is moved by the screen-space y
    /// of the box with its x and y zeroed, so only the box's third component sets the height. The
    /// container is pushed 5 units along -forward so overlays draw over the entity.
    /// </summary>
    void EnsureOverlayContainerAndTopAnchor()
    {
        if (overlayContainer == null)
        {
            overlayContainer = new GameObject("overlayContainer");
            overlayTopAnchor = new GameObject("overlayTopAnchor");

            Vector3 screenPoint = ec.isobody.box;
            screenPoint.x = 0;
            screenPoint.y = 0;

            Vector3 translateUpPos = IsoTransform.getInstance().isoToScreen(screenPoint);

            overlayTopAnchor.transform.localPosition = Vector3.zero;
            overlayTopAnchor.transform.Translate(-Vector3.up * translateUpPos.y);

            overlayContainer.transform.localPosition = Vector3.zero;
            // WE SHOULD NOT BE CHANGING z POSITION BECAUSE FOR PROGRESS BAR, IT'S TIED TO A VECTOR! 
            overlayContainer.transform.Translate(-Vector3.forward * 5); // we want above stuff

            Util.Parent(overlayTopAnchor, overlayContainer);
            Util.Parent(overlayContainer, ec.display.display);
        }
    }

    GameObject GetOverlayContainer()
    {
        EnsureOverlayContainerAndTopAnchor();
        return overlayContainer;
    }

    GameObject GetOverlayTopAnchor()
    {
        EnsureOverlayContainerAndTopAnchor();
        return overlayTopAnchor;
    }

    public void addGuitarPick(GameObject guitarPick)
    {
        m_guitarPick = guitarPick;
        addOverlayTopAnchor(guitarPick);
    }

    /// <summary>
    /// Local position is reset after parenting so the overlay sits exactly at the anchor.
    /// </summary>
    public void addOverlayTopAnchor(GameObject overlay)
    {
        Util.Parent(overlay, GetOverlayTopAnchor());
        overlay.transform.localPosition = Vector3.zero;
    }

    public void addOverlay(GameObject overlay)
    {
        Util.Parent(overlay, GetOverlayContainer());
        overlay.transform.localPosition = Vector3.zero;
    }

    /// <summary>
    /// Only elements visible at that moment are flagged, so calling this twice does not lose the
    /// record from the first call.
    /// </summary>
    public void HideForMovement()
    {

        if (m_progressBar != null && m_progressBar.activeSelf)
        {
            m_progressBarWasEnabled = true;
            m_progressBar.SetActive(false);

        }

        if (m_guitarPick != null && m_guitarPick.activeSelf)
        {
            m_guitarPickWasEnabled = true;
            m_guitarPick.SetActive(false);


        }
    }

    public void ShowForMovement()
    {

        if (m_progressBar != null && m_progressBarWasEnabled)
        {
            m_progressBarWasEnabled = false;
            m_progressBar.SetActive(true);


        }

        if (m_guitarPick != null && m_guitarPickWasEnabled)
        {
            m_guitarPickWasEnabled = false;
            m_guitarPick.SetActive(true);
        }
    }

    /// <summary>
    /// If the pick is already hidden when this is called, the snapshot records false and
    /// ShowGuitarPick keeps it hidden.
    /// </summary>
    public void HideGuitarPick()
    {
        if (m_guitarPick != null)
        {
            m_guitarPickVisibility = m_guitarPick.gameObject.activeSelf;
            m_guitarPick.gameObject.SetActive(false);
        }
    }

    public void ShowGuitarPick()
    {
        if (m_guitarPick != null)
        {
            m_guitarPick.gameObject.SetActive(m_guitarPickVisibility);
        }
    }

    public void HideProgressBar()
    {
        if (m_progressBar != null)
        {
            m_progressBarVisibility = m_progressBar.gameObject.activeSelf;
            m_progressBar.gameObject.SetActive(false);
        }
    }

    public void ShowProgressBar()
    {
        if (m_progressBar != null)
        {
            m_progressBar.gameObject.SetActive(m_progressBarVisibility);
        }
    }

    public void Hide()
    {
        if (overlayContainer != null)
        {
            overlayContainer.SetActive(false);
        }
    }

    public void Show()
    {
        if (overlayContainer != null)
        {
            overlayContainer.SetActive(true);
        }
    }

    /// <summary>
    /// Destroys the container, and with it every overlay attached to the container or its anchor.
    /// </summary>
    void OnDestroy()
    {
        if (overlayContainer == null)
        {
            return;
        }
        GameObject.Destroy(overlayContainer);
    }

    /// <summary>
    /// An active bar is destroyed at once with no fade, and the guitar pick is only deactivated,
    /// not destroyed.
    /// </summary>
    public void Reset()
    {
        if (m_activeProgressBar)
        {
            ResetProgressBar();
        }

        if (m_guitarPick != null)
        {
            m_guitarPick.SetActive(false);
        }
    }

    public void SetProgressBarActive(bool onoff)
    {
        SetProgressBarActive(onoff, TagEnum.progress_bar_default);
    }

    /// <summary>
    /// Stops the controller's tweens before destroying, so no tween keeps acting on the bar, and
    /// then repositions the info window for the no-bar case.
    /// </summary>
    public void ResetProgressBar()
    {
        m_finishFade = true;
        HOTween.Kill(m_progressBarController);
        GameObject.Destroy(m_progressBar);
        m_progressBar = null;
        m_activeProgressBar = false;
        UpdateSelectedInfoWinPos();
    }

    /// <summary>
    /// There are three cases. With no bar, one is created even when turning off. With a bar of
    /// another type, turning it off returns with nothing changed, while turning it on destroys and
    /// rebuilds it. With a bar of the same type, it is reused. For example, a shown default bar
    /// followed by a call with true and another type is replaced by a bar of the new type.
    /// </summary>
    public void SetProgressBarActive(bool onoff, TagEnum type)
    {
        //If there was never a progress bar, or one existed but a new type was passed in.
        if ((m_progressBar == null))
        {
            m_progressBar = GameObjectFactory.CreateProgressBar(type);
            m_originalProgressbarPos = m_progressBar.transform.localPosition;
            m_progressBar.SetActive(false);
            // The prefab must contain children named "Foreground" and "Label", which give the
            // slider and the text.
            m_slider = m_progressBar.transform.FindChild("Foreground").GetComponent<UISprite>();
            m_label = m_progressBar.transform.FindChild("Label").GetComponent<UILabel>();
            m_progressBarController = m_progressBar.GetComponent<ProgressBarController>();
        }
        else if(type != m_currentProgressBarType)
        {
            if (onoff == false)
            {
                return;
            }
            GameObject.Destroy(m_progressBar);
            m_progressBar = GameObjectFactory.CreateProgressBar(type);
            m_originalProgressbarPos = m_progressBar.transform.localPosition;
            m_progressBar.SetActive(false);
            m_slider = m_progressBar.transform.FindChild("Foreground").GetComponent<UISprite>();
            m_label = m_progressBar.transform.FindChild("Label").GetComponent<UILabel>();
            m_progressBarController = m_progressBar.GetComponent<ProgressBarController>();
        }


        m_activeProgressBar = onoff;
        m_currentProgressBarType = type;
        m_progressBar.SetActive(onoff);
        if (onoff)
        {
            m_finishFade = false;
            // The bar is reparented each time it is turned on, because a newly created bar is not
            // yet under the anchor.
            Util.Parent(m_progressBar, GetOverlayTopAnchor());
            m_progressBar.transform.localPosition = m_originalProgressbarPos;
            // Workers are shown on the bar only while the entity is selected.
            if (ec.IsSelected())
            {
                ToggleWorkers(true);
            }
            else
            {
                ToggleWorkers(false);
            }

            HOTween.Kill(m_progressBar);
            m_progressBarController.FadeIn();
        }
        else
        {
            // Destroying is left to the fade callback, and it happens only if no later call has
            // turned the bar back on in the meantime.
            m_finishFade = true;
            HOTween.Kill(m_progressBarController);
            m_progressBarController.FadeOut(delegate()
            {
                if (m_finishFade)
                {
                    GameObject.Destroy(m_progressBar);
                    m_progressBar = null;
                }
            });
        }
        UpdateSelectedInfoWinPos();
    }

    /// <summary>
    /// Does nothing when no bar exists; otherwise it fades out the current bar, and the callback
    /// destroys it and shows a fresh bar of the given type.
    /// </summary>
    public void ChangeProgressBars(TagEnum type)
    {
        if (m_progressBar != null)
        {
            m_progressBarController = m_progressBar.GetComponent<ProgressBarController>();
            HOTween.Kill(m_progressBarController);
            m_progressBarController.FadeOut(delegate()
            {
                GameObject.Destroy(m_progressBar);
                m_progressBar = null;
                SetProgressBarActive(true, type);
            });
        }
    }

    /// <summary>
    /// Each call with true adds a new indicator under the anchor, and a call with false destroys
    /// only the one referenced last.
    /// </summary>
    public void SetRoadBuffIndicatorActive(bool onoff)
    {
        if (onoff)
        {
            m_roadBuffIndicator = NGUITools.AddChild(GetOverlayTopAnchor(), WinMgr.uiPrefabFactory.roadBuffIndicator);
            m_roadBuffIndicator.SetActive(true);
        }
        else
        {
            NGUITools.Destroy(m_roadBuffIndicator);
        }
    }
    public void SetRoadBuffIndicatorText(string msg)
    {
        // Requires an indicator created by SetRoadBuffIndicatorActive(true).
        m_roadBuffIndicator.GetComponent<RoadBuffIndicatorController>().SetText(msg);
    }
    /// <summary>
    /// All four size flags are cleared first and then at most one is set; an unrecognised iconType
    /// leaves them all false before the sprite is applied.
    /// </summary>
    public void SetProgressBarIcon(string iconName, string iconType)
    {
        ClearProgressType();
        if (iconType == "isSpriteBook")
        {
            m_progressBarController.isSpriteBook = true;
        }
        else if (iconType == "isSpriteSpell")
        {
            m_progressBarController.isSpriteSpell = true;
        }
        else if (iconType == "isSpriteLarge")
        {
            m_progressBarController.isSpriteLarge = true;
        }
        else if (iconType == "isSpriteSmall")
        {
            m_progressBarController.isSpriteSmall = true;
        }
        m_progressBarController.SetSprite(iconName);
    }

    /// <summary>
    /// Behaves like the string overload, with the tag turned into its string name for the sprite.
    /// </summary>
    public void SetProgressBarIcon(TagEnum iconName, string iconType)
    {
        ClearProgressType();
        if (iconType == "isSpriteBook")
        {
            m_progressBarController.isSpriteBook = true;
        }
        else if (iconType == "isSpriteSpell")
        {
            m_progressBarController.isSpriteSpell = true;
        }
        else if(iconType == "isSpriteLarge")
        {
            m_progressBarController.isSpriteLarge = true;
        }
        else if (iconType == "isSpriteSmall")
        {
            m_progressBarController.isSpriteSmall = true;
        }
        m_progressBarController.SetSprite(Tag.GetStringFromTag(iconName));
    }

    public void ClearProgressType()
    {
        m_progressBarController.isSpriteBook = false;
        m_progressBarController.isSpriteLarge = false;
        m_progressBarController.isSpriteSpell = false;
        m_progressBarController.isSpriteSmall = false;
    }

    /// <summary>
    /// With a bar shown, the window sits at 225 for building, road, trap, alliance gate and caravan
    /// entities, and at 190 for all others. Without a bar, a road or wall sits at 150 in purchase
    /// mode and every other case at 100.
    /// </summary>
    public void UpdateSelectedInfoWinPos()
    {
        if (selectedInfoWin != null)
        {
            if (m_activeProgressBar)
            {
                if (Tag.HasTag(this.ec, TagEnum.building) || Tag.HasTag(this.ec, TagEnum.road) || Tag.HasTag(this.ec, TagEnum.trap) || Tag.HasTag(this.ec, TagEnum.alliance_gate))
                {
                    selectedInfoWin.transform.localPosition = new Vector3(0, 225, 0);
                }
                else if (Tag.HasTag(this.ec, TagEnum.caravan))
                {
                    selectedInfoWin.transform.localPosition = new Vector3(0, 225, 0);
                }
                else
                {
                    selectedInfoWin.transform.localPosition = new Vector3(0, 190, 0);
                }
            }
            else
            {
                if(Tag.HasTag(this.ec, TagEnum.road) || Tag.HasTag(this.ec, TagEnum.wall))
                {
                    if (ec.IsPurchaseMode())
                    {
                        selectedInfoWin.transform.localPosition = new Vector3(0, 150, 0);

                    }
                    else
                    {
                        selectedInfoWin.transform.localPosition = new Vector3(0, 100, 0);

                    }
                }
                else
                {
                    selectedInfoWin.transform.localPosition = new Vector3(0, 100, 0);
                }
            }
        }
    }
}
