/*
 * Switches a marker between its enabled and disabled background objects and sets the icon sprite
 * on its child named IconSprite. The two backgrounds are assigned in the inspector.
 */
using UnityEngine;


public class GuitarPickController : MonoBehaviour
{
    #region Inspector Variables
    [SerializeField] GameObject m_enabledBackground;


    [SerializeField] GameObject m_disabledBackground;
    #endregion


    public GameObject EnabledBackground
    {
        get { return m_enabledBackground; }
    }


    public GameObject DisabledBackground
    {
        get { return m_disabledBackground; }
    }


    public void ShowEnabledBackground()
    {
        // The early return skips SetActive only when the state already matches. A mixed state,
        // such as both backgrounds active, is still corrected.
        if (m_enabledBackground.activeSelf && !m_disabledBackground.activeSelf)
        {
            return;
        }

        m_enabledBackground.SetActive(true);
        m_disabledBackground.SetActive(false);
    }

    public void ShowDisabledBackground()
    {
        if (!m_enabledBackground.activeSelf && m_disabledBackground.activeSelf)
        {
            return;
        }

        m_enabledBackground.SetActive(false);
        m_disabledBackground.SetActive(true);
    }


    public void SetIcon(string icon)
    {
        // The child is looked up by name on each call. If no child named IconSprite exists,
        // FindChild returns null and the GetComponent call fails.
        UISprite sprite = gameObject.transform.FindChild("IconSprite").GetComponent<UISprite>();
        sprite.SetUISpriteNameUsingXmlId(icon, false);
    }

    public void SetLeagueIcon(string icon)
    {
        UISprite sprite = gameObject.transform.FindChild("IconSprite").GetComponent<UISprite>();
		sprite.SetUISpriteNameUsingXmlId(icon, false);
        // Unlike SetIcon, the league icon is also resized to 0.6 of its pixel-perfect size.
        WinMgr.MakePixelPerfectTimesPercent(sprite, 0.6f);
    }
}
