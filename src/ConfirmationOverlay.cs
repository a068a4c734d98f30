/*
 * Abstract base for confirmation overlays in which every member is an empty virtual hook and
 * GetConfirmationAction returns null, so a subclass overrides only the steps its dialog needs.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract class ConfirmationOverlay : MonoBehaviour 
{
	public virtual void Init (EntityController purchaseEntity = null, ICollection<EntityController> confirmationEntities = null)
	{
	}

	public virtual System.Action GetConfirmationAction()
	{
		return null;
	}

	public virtual void SetConfirmationAction(System.Action action)
	{
	}

	public virtual void ApplyConfirmationAction()
	{
	}

	public virtual void SetCancelAction(System.Action action)
	{
	}

	public virtual void SetCancelVisibility(bool onoff)
	{
	}

	public virtual void Destroy()
	{
	}
}
