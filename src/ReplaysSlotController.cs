using UnityEngine;

/// <summary>
/// Controls a slot in the replays window.
/// </summary>
public class ReplaysSlotController : MonoBehaviour
{
    #region Private Variables

    /// <summary>
    /// The label that contains the name of the attacker and defender.
    /// </summary>
    [SerializeField]
    private UILabel m_label;

    /// <summary>
    /// The button that is pressed when a slot is chosen.
    /// </summary>
    [SerializeField]
    private UIButton m_button;

    /// <summary>
    /// The replay that was passed to Init.
    /// </summary>
    [SerializeField]
    private Replay m_replay;

    #endregion

    #region Public Methods

    /// <summary>
    /// Sets up the slot for the given replay.
    /// </summary>
    /// <param name="replay">The replay to show.</param>
    public void Init(Replay replay)
    {
        // The slot is a hidden template copy, so it must be activated here.
        gameObject.SetActive(true);
        m_replay = replay;

        // Setup the onClick method of the button
        UIEventListener.Get(m_button.gameObject).onClick += delegate(GameObject go)
        {
            WinMgr.GetInstance().ToggleReplays();
            Main.GetInstance().StartReplay(m_replay);
        };

        UpdateUI();
    }

    /// <summary>
    /// Updates the UI with the currently known replay information.
    /// </summary>
    public void UpdateUI()
    {
        // The format string takes the attacker, the defender and the damage percent in that order.
        m_label.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("replay_title"), Util.GetFormattedPlayerName(m_replay.attacker.name, true), Util.GetFormattedPlayerName(m_replay.defender.name, false), m_replay.summary.percentDamage);
    }
    #endregion
}
