/*
 * Confirmation overlay that instantiates a placement-confirmation view from the UI prefabs,
 * anchors it to the top of this object's Overlay, and routes its confirm and cancel buttons to
 * actions supplied by the caller. Init must run before any setter, since each setter dereferences
 * the view controller that Init creates.
 */
using UnityEngine;

public class SimpleConfirmationOverlay : ConfirmationOverlay
{
    private PlacementConfirmationController m_viewController;
    private GameObject mainController;
    private System.Action m_confirmAction;

    public override void Init(EntityController purchaseEntity = null, System.Collections.Generic.ICollection<EntityController> confirmationEntities = null)
    {
        // The null check makes repeated Init calls reuse the existing view instead of
        // instantiating another.
        if (m_viewController == null)
        {
            GameObject temp = Instantiate(WinMgr.GetInstance().uiPrefabs.confirmationPlacement) as GameObject;
            mainController = temp;
            temp.SetActive(true);
            m_viewController = temp.GetComponent<PlacementConfirmationController>();

            gameObject.GetComponent<Overlay>().addOverlayTopAnchor(temp.gameObject);

            gameObject.SetActive(true);
        }
    }

    public override System.Action GetConfirmationAction()
    {
        return m_confirmAction;
    }

    public override void SetConfirmationAction(System.Action action)
    {
        m_confirmAction = action;
        // The click handler ignores its widget argument; the stored copy is read only by
        // GetConfirmationAction.
        m_viewController.ConfirmationButton.onClick = (w) => action.Invoke();
    }

    public override void SetCancelAction(System.Action action)
    {
        m_viewController.CancelButton.onClick = (w) => action.Invoke();
    }
    public override void SetCancelVisibility(bool onoff)
    {
        m_viewController.SetCancelVisibility(onoff);
    }

    public override void Destroy()
    {
        GameObject.Destroy(mainController.gameObject);
    }
}
