/*
 * Confirmation overlay for a multi-item drop. The confirm action is pushed to every confirmation
 * entity, while the cancel action goes only to the purchase entity. Init must run before either
 * action is set, since both setters use the entities it stores.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class MultidropConfirmationOverlay : ConfirmationOverlay
{
    private EntityController m_purchaseEntity;
    private ICollection<EntityController> m_confirmationEntities;
    private Action m_confirmAction;

    public override void Init(EntityController purchaseEntity = null, ICollection<EntityController> confirmationEntities = null)
    {
        m_purchaseEntity = purchaseEntity;
        m_confirmationEntities = confirmationEntities;
    }

    public override Action GetConfirmationAction()
    {
        return m_confirmAction;
    }

    public override void SetConfirmationAction(Action action)
    {
        // Stores the action and pushes it to the entities at once; ApplyConfirmationAction can
        // push the stored action again.
        m_confirmAction = action;
        ApplyConfirmationAction();
    }

    public override void ApplyConfirmationAction()
    {
        foreach (EntityController ec in m_confirmationEntities)
        {
            ec.SetConfirmationAction(m_confirmAction);
        }
    }

    public override void SetCancelAction(Action action)
    {
        m_purchaseEntity.SetCancelAction(action);
    }

    /// <summary>
    /// Does nothing; the overlay holds no objects of its own to release.
    /// </summary>
    public override void Destroy()
    {

    }
}
