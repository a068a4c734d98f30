/*
 * On each physics step, the label shows the selected entity's debug tooltip, or is cleared when
 * nothing is selected.
 */
using UnityEngine;

public class DebugTooltipOverlay : MonoBehaviour
{
    [SerializeField]
    private UILabel m_label;
    
    private void FixedUpdate()
    {
        EntityController selectedEntity = Main.GetInstance().inputHandler.SelectedObject;
        m_label.text = selectedEntity != null ? selectedEntity.GetDebugTooltip() : string.Empty;
    }
}
