/*
 * Shows one alliance member's name in a slot, replacing the local player's own name with "you" and
 * capitalizing the first letter when asked.
 */
using UnityEngine;

public class ClanInfoSlotController : MonoBehaviour
{
    [SerializeField]
    private UILabel m_label;
    [SerializeField]
    private UIButton m_button;
    [SerializeField]
    private ClanMember m_clanMember;

    public void Init(ClanMember clanMember)
    {
        // Slots are cloned from an inactive template, so Init switches the clone on before filling
        // it.
        gameObject.SetActive(true);
        m_clanMember = clanMember;

        UIEventListener.Get(m_button.gameObject).onClick += (go) =>
        {
        };

        UpdateUI();
    }

    public void UpdateUI()
    {
        m_label.text = string.Format("{0}", GetFormattedPlayerName(m_clanMember.id.name, true));
    }

    private static string GetFormattedPlayerName(string name, bool shouldCapitalize = false)
    {
        // With capitalizing on, the local player's entry becomes "You" and, e.g., "bob" becomes
        // "Bob"; the rest of the name is kept as is.
        string formattedName = name == Main.GetInstance().player.id.name ? "you" : name;
        if (!shouldCapitalize || string.IsNullOrEmpty(formattedName))
        {
            return formattedName;
        }

        if (formattedName.Length == 1)
        {
            formattedName = char.ToUpper(formattedName[0]).ToString();
        }
        else if (formattedName.Length > 1)
        {
            formattedName = char.ToUpper(formattedName[0]) + formattedName.Substring(1, formattedName.Length - 1);
        }

        return formattedName;
    }
}
