/*
 * Places several copies of a building by dragging a line of them from an anchor point. Init opens
 * a confirmation overlay and locks selection to the dragged entity. The first confirm sets the
 * anchor at the current spot and adds a copy there if placement is allowed. OnMoving then redraws
 * copies along the drag line, one unit apart, up to the number still left. Each confirm passes the
 * helper to the OK callback, which can read GetObjectsToPlace, and adds the list's count to the
 * total placed. Placement mode ends once the total equals the requested count. Copies are reused
 * through a pool of inactive objects.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class DraggablePlacementHelper
{
    private int m_numDraggables;
    private bool m_enabled;
    private Main m_main;
    private EntityController ec;
    private Action<DraggablePlacementHelper> m_OnOkClick;
    private Action<DraggablePlacementHelper> m_OnCancelClick;
    private List<EntityController> m_objectsToPlace;
    private Vector3 m_lastClampedPositon;
    private SelectedInfoWinController m_selectedInfoController;
    /// <summary>
    /// Stays false until the first confirm; while it is false, OnMoving draws nothing.
    /// </summary>
    private bool m_anchorPositionReady;
    private Vector3 m_anchorPosition;
    private List<EntityController> m_objectPool;
    /// <summary>
    /// Total of the objects counted across all confirms. Compared with m_numDraggables, it gives
    /// the number left to place.
    /// </summary>
    private int m_totalObjectsPlaced;

    public DraggablePlacementHelper(EntityController ec)
    {
        this.ec = ec;
        m_objectsToPlace = new List<EntityController>();
        m_objectPool = new List<EntityController>();
    }

    public void Init(int numDraggables, Action<DraggablePlacementHelper> OnOkClick, Action<DraggablePlacementHelper> OnCancelClick)
    {
        m_OnOkClick = OnOkClick;
        m_OnCancelClick = OnCancelClick;

        m_main = Main.GetInstance();

        m_enabled = true;

        m_numDraggables = numDraggables;
        ec.gameObject.SetActive(true);

        // Puts the dragged entity into purchase mode, and the confirm and cancel buttons of the
        // overlay are routed to the internal handlers below.
        ec.StartPurchaseMode();

        if (ec.gameObject.GetComponent<SimpleConfirmationOverlay>() == null)
        {
            ec.gameObject.AddComponent<SimpleConfirmationOverlay>();
        }

        ec.gameObject.GetComponent<SimpleConfirmationOverlay>().Init(null, null);
        ec.GetComponent<SimpleConfirmationOverlay>().SetConfirmationAction(InternalOnConfirmationClick);
        ec.GetComponent<SimpleConfirmationOverlay>().SetCancelAction(InternalOnCancelClick);

        m_main.inputHandler.LockSelection(ec);

        m_objectsToPlace.Clear();
        m_objectPool.Clear();
        // Resetting the last drawn position to zero means the first drag farther than 0.5 from the
        // origin triggers a draw.
        m_lastClampedPositon = Vector3.zero;
        m_totalObjectsPlaced = 0;

        m_anchorPositionReady = false;
        m_selectedInfoController = ec.GetOverlayComponent().selectedInfoWin.GetComponent<SelectedInfoWinController>();
        m_selectedInfoController.levelLabel.text = "Move to starting location";

    }

    private void InternalOnConfirmationClick()
    {
        //get all objects ready
        if (!m_anchorPositionReady)
        {
            // On the first confirm, a copy is placed at the dragged entity's spot only if the
            // building may go there; the anchor is set either way.
            if (Util.BuildingPlacementAllowed(this.ec, null))
            {
                EntityController firstObject = GetObject(this.ec.entityId);
                firstObject.gameObject.SetActive(true);
                firstObject.ForcePosition(ec.isobody.position);
                m_objectsToPlace.Add(firstObject);
            }
        }

        m_anchorPositionReady = true;
        m_anchorPosition = ec.isobody.position;

        // The callback runs before the count is added, so it sees the objects of this confirm in
        // GetObjectsToPlace.
        m_OnOkClick(this);

        m_totalObjectsPlaced += m_objectsToPlace.Count;

        // Exits as soon as the placed total equals the requested count.
        if (m_numDraggables == m_totalObjectsPlaced)
        {
            ExitDraggablePlacementMode();
            return;
        }

        Vector3 testPosition = ec.isobody.position + new Vector3(-1, 0, 0);
        if (!Util.IsCompletelyOpenGridSquare(testPosition))
        {
            testPosition = ec.isobody.position + new Vector3(0, -1, 0);
        }
        else if (!Util.IsCompletelyOpenGridSquare(testPosition))
        {
            testPosition = ec.isobody.position + new Vector3(1, 0, 0);
        }
        else if (!Util.IsCompletelyOpenGridSquare(testPosition))
        {
            testPosition = ec.isobody.position + new Vector3(0, -1, 0);
        }
        else if (!Util.IsCompletelyOpenGridSquare(testPosition))
        {
            testPosition = ec.isobody.position;
        }

        // The copies just confirmed go back to the pool, and the line is redrawn from the anchor
        // toward the new test position.
        ReleaseObjectsToPlace();
        this.OnMoving(testPosition);

        ec.ForcePosition(testPosition);
        // The dragged entity's footprint is coloured by whether the building may be placed at its
        // new spot.
        if (Util.BuildingPlacementAllowed(ec, null))
        {
            ec.display.SetFootprintColor(Color.green);
        }
        else
        {
            ec.display.SetFootprintColor(Color.red);
        }
        m_selectedInfoController.levelLabel.text = "Drag";
    }

    public void ExitDraggablePlacementMode()
    {
        m_main.inputHandler.UnlockSelection();
        m_main.inputHandler.SetMoveHappened(false);
        ActionWinController.GetInstance().SetOnMove(false);

        ReleaseObjectsToPlace();
        // The dragged entity goes back to the factory's entity pool once placement mode ends.
        GameObjectFactory.AddToEntityPool(ec.entityId, ec);
        ec.DestroySimpleConfirmationOverlay();
    }

    public int GetNumObjectsLeftToPlace()
    {
        return m_numDraggables - m_totalObjectsPlaced;
    }

    public List<EntityController> GetObjectsToPlace()
    {
        return m_objectsToPlace;
    }

    private void InternalOnCancelClick()
    {
        ExitDraggablePlacementMode();
        // The mode is torn down before the cancel callback runs.
        m_OnCancelClick(this);
    }

    public bool IsEnabled()
    {
        return m_enabled;
    }

    private void ReleaseObjectsToPlace()
    {
        foreach (EntityController tempEC in m_objectsToPlace)
        {
            ReleaseObject(tempEC);
        }
        m_objectsToPlace.Clear();
    }

    private void DrawObjects(Vector3 from, Vector3 to)
    {
        ReleaseObjectsToPlace();

        LineHelper helper = LineHelper.GetOne(from, to, 1);
        // Steps along the line in steps of 1 and stops at the end or once the remaining count is
        // filled. Spots where placement is not allowed are returned to the pool.
        while (!helper.Done() && m_objectsToPlace.Count < (m_numDraggables - m_totalObjectsPlaced))
        {
            Vector3 next = helper.Next();
            EntityController currentObject = GetObject(ec.entityId);
            currentObject.gameObject.SetActive(true);
            currentObject.ForcePosition(next);
            if (Util.BuildingPlacementAllowed(currentObject, null))
            {
                currentObject.display.StartTintMode(Color.green);
                m_objectsToPlace.Add(currentObject);
                // Shows how many will be left after this drag. Example: 5 requested, 1 placed and
                // 3 drawn shows "[x]1".
                m_selectedInfoController.levelLabel.text = "[x]" + (m_numDraggables - m_totalObjectsPlaced - m_objectsToPlace.Count).ToString();
            }
            else
            {
                ReleaseObject(currentObject);
            }
        }

        LineHelper.PutOneBack(helper);
    }

    private void ReleaseObject(EntityController obj)
    {
        obj.gameObject.SetActive(false);
        m_objectPool.Add(obj);
    }

    private EntityController GetObject(TagEnum tag)
    {
        EntityController retVal;

        // Reuses the oldest pooled object when there is one. Otherwise it creates a new entity of
        // the same id and level in purchase mode.
        if (m_objectPool.Count > 0)
        {
            retVal = m_objectPool[0];
            m_objectPool.RemoveAt(0);
        }
        else
        {
            retVal = GameObjectFactory.CreateEntityByConfig(ec.entityId, Main.GetInstance().pm);
            retVal.SetLevel(this.ec.GetLevel());
            retVal.StartPurchaseMode();
        }

        retVal.gameObject.SetActive(true);
        return retVal;
    }

    public void OnMoving(Vector3 endPosition)
    {
        if (m_anchorPositionReady)
        {
            Vector3 line = endPosition - m_anchorPosition;
            // The drag direction is passed through Util.Clamp with a quarter turn, then turned
            // back into a unit vector and scaled by the drag length.
            float angle = Mathf.Atan2(line.y, line.x);
            float clampedAngle = Util.Clamp(angle, Mathf.PI / 2.0f);
            Vector3 lineVectorNormalized = new Vector3(Mathf.Cos(clampedAngle), Mathf.Sin(clampedAngle), 0);

            // The line starts one unit from the anchor along the adjusted direction, so the anchor
            // cell is not covered again.
            Vector3 startPosition = lineVectorNormalized + m_anchorPosition;
            Vector3 clampedPosition = lineVectorNormalized * line.magnitude + m_anchorPosition;

            // The end point is snapped by Util.ClampV3 with a step of 1 before the redraw check.
            clampedPosition = Util.ClampV3(clampedPosition, 1);

            //need a minimum threshold or else it will be too laggy to constantly call draw.
            if (Vector3.Distance(m_lastClampedPositon, clampedPosition) >= 0.5f)
            {
                DrawObjects(startPosition, clampedPosition);
                m_lastClampedPositon = clampedPosition;
            }
        }
    }

    public void EndRoadBuffMode()
    {
        ec.EndRoadBuffMode();
    }
}
