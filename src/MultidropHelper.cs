/*
 * Tracks an entity's part in a multi-drop purchase: a purchaser with a purchase mode, a
 * prepurchase flag set together with a confirmation action, and a cancel action. Select confirms a
 * prepurchase, MovePurchase hands the purchaser and cancel action to another entity, and
 * OnCompletePurchase shows what was spent and centres the camera.
 */
using System;
using UnityEngine;

public class MultidropHelper
{
	bool m_prepurchase = false;
	ItemPurchaser m_purchaser;
	Action m_confirmAction;
	Action m_cancelAction;

	bool m_purchaseMode = false;
	
	EntityController ec;
	
	public MultidropHelper(EntityController ec)
	{
		this.ec = ec;
	}

	public void Select()
	{
		if (m_prepurchase && m_confirmAction != null)
		{
			m_purchaser.SetMultidropPurchase(ec);
            m_confirmAction();
		}
	}

	public bool IsPurchaseMode()
	{
		return m_purchaseMode;
	}

	public bool IsPrepurchase()
	{
		return m_prepurchase;
	}

	public void StartPurchaseMode()
	{
		m_purchaseMode = true;
	}
	
	public void EndPurchaseMode()
	{
		m_purchaseMode = false;
	}

	public void CancelPurchase()
	{
		if (m_purchaseMode && m_cancelAction != null)
		{
			m_cancelAction();
		}
	}

	public void OnMoveComplete()
	{
		if (m_purchaseMode && m_purchaser != null)
		{
			m_purchaser.AdjustMultidropHelpers();
		}
	}

	public void MovePurchase(EntityController other)
	{
		// Entities already in prepurchase are not taken over.
		if (m_purchaseMode && m_cancelAction != null && !other.IsPrepurchase())
		{
			other.SetPurchaser(m_purchaser);
			other.SetCancelAction(m_cancelAction);
			m_purchaser.MoveMultidropPurchase(other);
		}
	}

	public void SetPurchaser(ItemPurchaser purchaser)
	{
		m_purchaser = purchaser;
		m_purchaseMode = true;
	}

	public void RemovePurchaser()
	{
		m_prepurchase = false;
		m_purchaser = null;
		ec.display.SetAlphaMode(false);
	}

	public void SetConfirmationAction(Action action)
	{
		// Prepurchase entities are drawn translucent until RemovePurchaser clears the flag.
		m_prepurchase = true;
		m_confirmAction = action;
		ec.display.SetAlphaMode(true);
	}

	public void SetCancelAction(Action action)
	{
		m_cancelAction = action;
	}

	public void OnCompletePurchase(bool fromStash)
	{
		m_prepurchase = false;
		// Stash items show a fixed -1 with the item's name; other purchases show the cost amount
		// and resource icon.
		if (fromStash)
		{
			BubbleText.Fire("-1 '" + ec.GetDisplayName() + "' from Stash", ec, Color.white);
		}
		else
		{
			BubbleText.Fire("-" + ec.GetCostAmount().ToString() + UIMarkup.GetResourceTextIcon(ec.GetCostType()), ec, Color.white);
		}

		Util.CenterCameraOnIsoPosition(ec.isobody.position, () => { });
	}
}
