/*
 * Hides the renderer while Hide calls outnumber Show calls, so each nested Hide needs its own
 * Show. Extra Shows clamp the counter at zero instead of letting it go negative.
 */
using UnityEngine;
using Elevation.Logging;

public class Asset : MonoBehaviour
{
    private int m_hideCounter;

    void Awake()
    {
        m_hideCounter = 0;
    }

    public void Hide()
    {
        m_hideCounter++;
        UpdateMe();
    }

    public void Show()
    {
        m_hideCounter--;
        if (m_hideCounter < 0)
        {
            m_hideCounter = 0;
        }
        UpdateMe();
    }

    public void UpdateMe()
    {
        if (m_hideCounter > 0)
        {
            renderer.enabled = false;
        } 
        else
        {
            renderer.enabled = true;
        }
    }
}
