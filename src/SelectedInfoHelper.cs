using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Handles mainting the UI state and fetching data to display for an EntityController (Building or Troop)
/// </summary>
public class SelectedInfoHelper
{
    private bool                        m_selected;
	private EntityController            ec;             // the thing we are watching
    
	public SelectedInfoHelper(EntityController ec)
	{
		this.ec = ec;
	}

    public void Reset()
    {
        // Reset only hides the window when it is shown, so it is harmless to call repeatedly.
        if (m_selected)
            Unselect();
    }

    public bool IsSelected()
    {
        return m_selected;
    }

    public void Select()
    {
        ec.GetOverlayComponent().ShowSelectedInfoWin(ec);
        m_selected = true;
    }

    public void Unselect()
    {
        m_selected = false;
        ec.GetOverlayComponent().HideSelectedInfoWin();
    }

	public List<InfoBarData> GetInfoBarDataList()
	{
		List<InfoBarData> list = new List<InfoBarData>();
		ec.FillInfoBarDataList( list );
		return list;
	}

    public List<InfoBarData> GetNextLevelDataList()
	{
		List<InfoBarData> list = new List<InfoBarData>();
		ec.FillNextLevelDataList( list );
		return list;
	}
}
