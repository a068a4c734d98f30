/*
 * Adds a delete action to a caller's list of action icons; when run, it deletes and removes from
 * the simulation either this entity's whole expanded selection or just this entity.
 */
using System.Collections.Generic;
using UnityEngine;

public class Delete : MonoBehaviour
{
	private ExpandSelectionHelper m_expandSelectionHelper;

    public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
    {
        EntityController ec = gameObject.GetComponent<EntityController>();

        ActionIconData deleteAction = new ActionIconData();
        deleteAction.id = "action_delete";
        deleteAction.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_delete");
        // ec is captured when the list is filled, while the single-entity branch looks the
        // controller up again when the action runs.
        deleteAction.action = () =>
		{ 
			if( ec.IsSelectionExpanded()  )
			{

				// Deletion walks a copy of the selection from last to first, and the selection
				// itself is cleared only once every entity is gone.
				List<EntityController> selectedEntities = new List<EntityController>(ec.GetExpandedSelection());
				for( int i = selectedEntities.Count - 1; i >=0; i-- )
				{
					Main.GetInstance().DeleteGameObject( selectedEntities[i] );
					Main.GetInstance().RemoveFromSimulation( selectedEntities[i] );
				}
                ec.GetExpandedSelection().Clear();
			}
			else
			{
				Main.GetInstance().DeleteGameObject(gameObject.GetComponent<EntityController>());
				Main.GetInstance().RemoveFromSimulation(gameObject.GetComponent<EntityController>());
			}
		};

        actionIconDataList.Add(deleteAction);
    }
}
