using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Controls the replays window.
/// </summary>
public class ReplaysWinController : MonoBehaviour
{
	#region Private Variables

    /// <summary>
    /// The close button.
    /// </summary>
    [SerializeField]
    private GameObject m_closeButton;

	/// <summary>
	/// The empty slot GameObject to create slots from.
	/// </summary>
	[SerializeField]
	private GameObject m_slot;

    /// <summary>
    /// The grid the slots sit in.
    /// </summary>
    [SerializeField]
    private UIGrid m_grid;

    /// <summary>
    /// A list of all the current slot managers.
    /// </summary>
    private List<ReplaysSlotController> m_slots;
	#endregion

	#region Public Methods

	/// <summary>
	/// Sets up the slot template and the close button.
	/// </summary>
	public void Init()
	{
		// The template is reparented under the window and hidden, so it is never shown as a slot
		// itself.
		Util.Parent(m_slot, gameObject);
		m_slot.gameObject.SetActive(false);

		WinMgr.ModalInitHelper(gameObject, m_closeButton);
	}

	/// <summary>
	/// Clears old slots when the window opens.
	/// </summary>
	void OnEnable()
	{
		// Slots are destroyed both on enable and on disable, so an open window always starts with
		// an empty list.
		Reset();
	}

    /// <summary>
    /// Cleanup.
    /// </summary>
	void OnDisable()
	{
		Reset();
	}

    /// <summary>
    /// Updates the UI with any changes that might have been passed over asynchronously.
    /// </summary>
    public void UpdateUI()
    {
        // m_slots is created in Reset on the first enable, so this call fails before the window
        // has ever been enabled.
        foreach (ReplaysSlotController ctrl in m_slots)
        {
            ctrl.UpdateUI();
        }
    }

	#endregion

	#region Private Methods

	/// <summary>
	/// Clean up of any old lingering data, and create the slot list when required.
	/// </summary>
	private void Reset()
	{
		// No creation yet?  Do the lot.
		if (m_slots == null)
		{
            m_slots = new List<ReplaysSlotController>();
		}
		else // Otherwise whack it all in the bin.
		{
			for (int i = 0; i < m_slots.Count; i++)
			{
				ReplaysSlotController gridCtrl = m_slots[i];
                // Slots are hidden first so they are not seen in the frame before NGUI destroys
                // them.
                gridCtrl.gameObject.SetActive(false);
                NGUITools.Destroy(gridCtrl.gameObject);
			}

            m_slots.Clear();
		}
	}

	#endregion
}
