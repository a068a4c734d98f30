/*
 * Keeps a gate's look and passability in step with the walls around it. The facing, NE or NW, is
 * picked from which neighbouring tiles hold live walls and shown by toggling the "group1" and
 * "group2" object groups; changes are usually requested through UpdateDisplay and applied on the
 * next FixedUpdate. OpenGate counts open requests and marks the world grid as an open gate only
 * while that count is above zero. Moving or killing the gate refreshes the walls on the
 * surrounding tiles so they redraw against it.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Only NE and NW are assigned to a gate in this code.
/// </summary>
public enum WallType { NW, NE, NONE, N, S, E, W, X, NE_T, NW_T, SE_T, SW_T };

public class GateHelper
{
    EntityController ec;
    /// <summary>
    /// Set by UpdateDisplay and cleared in FixedUpdate, so several requests in one tick cost one
    /// recompute.
    /// </summary>
    private bool m_dirty;
    private Vector3 m_moveStartLocation;
    /// <summary>
    /// Number of outstanding OpenGate(true) calls; the gate counts as open while it is above zero.
    /// </summary>
    private int m_openCount;
    private World m_world;
    /// <summary>
    /// Reused buffer so UpdateWallAt iterates its own copy of each wall query result.
    /// </summary>
    List<EntityController> m_tempList;
    WallType m_wallType;

    public GateHelper(EntityController ec)
    {
        this.ec = ec;
        m_world = Main.GetInstance().GetWorld();
        m_tempList = new List<EntityController>();
    }

    public WallType GetWallType()
    {
        return m_wallType;
    }

    public void FixedUpdate()
    {
        if (m_dirty)
        {
            m_dirty = false;
            _UpdateDisplay();
        }
    }

    public void Stash()
    {
        ec.HideGroupObjects("group2");
    }

    public void UpdateDisplay()
    {
        m_dirty = true;
    }

    public void ForcedUpdateDisplay()
    {
        _UpdateDisplay();
    }

    public void OnAddedToSimulation()
    {
        m_wallType = WallType.NW;
        UpdateGateDisplays();
        ec.display.display.SetActive(true);
    }

    public void OnNewWorldWakeup()
    {
        // A new world starts with the gate closed regardless of earlier open requests.
        m_openCount = 0;
        UpdateGateDisplays();
    }

    public void OnKilled()
    {
        // Neighbouring walls are refreshed so they redraw without this gate, then the gate itself
        // is removed.
        UpdateAllAdjacentTiles();
        UpdateDisplay();
        Main.GetInstance().RemoveFromSimulation(ec);
    }

    public void OnMoveComplete(bool saveEntity)
    {
        // Walls around both the old and new tiles must redraw, since the gate left one
        // neighbourhood and joined another.
        UpdateAllAdjacentTiles(m_moveStartLocation);
        UpdateAllAdjacentTiles(ec.isobody.position);

        UpdateDisplay();
        if (saveEntity)
            Main.GetInstance().UpdateEntity(ec);
    }

    public void LevelUp()
    {
        UpdateGateDisplays();
    }

    void UpdateGateDisplays()
    {
        if (IsGateOpen())
            ec.ChangeGateDisplaysToOpen();
        else
            ec.ChangeGateDisplaysToClose();
    }

    public void UpdateAllAdjacentTiles()
    {
        UpdateAllAdjacentTiles(ec.isobody.position);
    }

    /// <summary>
    /// Covers the gate's own tile and its four edge neighbours, not the diagonals.
    /// </summary>
    void UpdateAllAdjacentTiles(Vector3 position)
    {
        UpdateWallAt(0, 0, position);
        UpdateWallAt(1, 0, position);
        UpdateWallAt(0, 1, position);
        UpdateWallAt(-1, 0, position);
        UpdateWallAt(0, -1, position);
    }

    public void StartPurchaseMode()
    {
        // Records the current position as the move start and begins on the NW facing with group2
        // shown.
        OnMoveStart();
        m_wallType = WallType.NW;
        ec.HideGroupObjects("group1");
        ec.ShowGroupObjects("group2");
        UpdateGateDisplays();

        ec.display.display.SetActive(true);
    }

    public void CancelPurchase()
    {
        ec.HideGroupObjects("group2");
    }

    public void OnMoveStart()
    {
        m_moveStartLocation = ec.isobody.position;
    }

    public void OpenGate(bool onOff)
    {
        Vector3 position = ec.isobody.position;

        if (onOff)
        {
            // Only the first opener changes the display and the grid code; e.g. two calls with
            // true then one with false leave the count at 1 and the gate open, and a second false
            // closes it.
            m_openCount++;
            if (m_openCount == 1)
            {
                ec.ChangeGateDisplaysToOpen();
                Main.GetInstance().m_world.SetCode(position, World.GridCode.OpenGate, onOff);
            }
        }
        else
        {
            // Closing at zero keeps the count from going negative but still re-applies the closed
            // display and grid code.
            if (m_openCount > 0)
                m_openCount--;
            if (m_openCount == 0)
            {
                ec.ChangeGateDisplaysToClose();
                Main.GetInstance().m_world.SetCode(position, World.GridCode.OpenGate, onOff);
            }
        }
    }

    public bool IsGateOpen()
    {
        return m_openCount > 0;
    }

    void UpdateWallAt(int posX, int posY, Vector3 origin)
    {
        Vector3 position = origin;
        // Offsets are in multiples of the gate's footprint; e.g. with box.x = 2, posX = -1 moves
        // the probe 2 units along -x.
        position.x += posX * ec.isobody.box.x;
        position.y += posY * ec.isobody.box.y;

        List<EntityController> tempList = Util.GetBuildsByTagByLocation(TagEnum.wall, position, 0);
        // Results are copied before ReleaseLastList so the display updates run over this helper's
        // own list.
        m_tempList.Clear();
        m_tempList.AddRange(tempList);
        m_world.ReleaseLastList();
        for (int i = 0; i < m_tempList.Count; i++)
            m_tempList[i].UpdateDisplay();
    }

    void UpdateWallAt(int posX, int posY)
    {
        UpdateWallAt(posX, posY, ec.isobody.GetBaseCenter());
    }

    EntityController GetAdjacentWall(int posX, int posY)
    {
        EntityController wall = null;
        Vector3 position = ec.isobody.position;
        position.x += posX * ec.isobody.box.x;
        position.y += posY * ec.isobody.box.y;
        List<EntityController> tempList = Util.GetBuildsByTagByLocation(TagEnum.wall, position, 0);
        if (tempList.Count > 0)
            wall = tempList[0];
        m_world.ReleaseLastList();

        // A dead wall counts as no wall.
        if (wall != null && Util.IsDead(wall))
            wall = null;
        return wall;
    }

    bool IsWallAt(int posX, int posY, Vector3 origin)
    {
        Vector3 position = origin;
        position.x += posX * ec.isobody.box.x;
        position.y += posY * ec.isobody.box.y;

        List<EntityController> tempList = Util.GetBuildsByTagByLocation(TagEnum.wall, position, 0);
        m_world.ReleaseLastList();
        if (tempList.Count > 0)
            return true;
        return false;
    }

    bool IsWallAt(int posX, int posY)
    {
        return IsWallAt(posX, posY, ec.isobody.GetBaseCenter());
    }

    public bool IsGate()
    {
        return true;
    }

    public void RotateGate()
    {
        // NE switches to NW; any other type switches to NE.
        if (m_wallType == WallType.NE)
        {
            m_wallType = WallType.NW;
            ec.HideGroupObjects("group1");
            ec.ShowGroupObjects("group2");
            UpdateGateDisplays();
        }
        else
        {

            m_wallType = WallType.NE;
            ec.HideGroupObjects("group2");
            ec.ShowGroupObjects("group1");
            UpdateGateDisplays();
        }
        ec.UpdateGroupPositions();
    }

    public bool PlacementAllowed()
    {
        EntityController walln = GetAdjacentWall(1, 0);
        EntityController walle = GetAdjacentWall(0, 1);
        EntityController walls = GetAdjacentWall(0, -1);
        EntityController wallw = GetAdjacentWall(-1, 0);

        // A wall counts as a neighbour only if it is not this gate itself.
        bool possibleN = walln != null && walln != ec;
        bool possibleE = walle != null && walle != ec;
        bool possibleW = wallw != null && wallw != ec;
        bool possibleS = walls != null && walls != ec;

        // Rejects a spot with walls on one x-side and one y-side, which is a corner; e.g. walls at
        // (1, 0) and (0, -1) return false, while walls at (1, 0) and (-1, 0) form a straight run
        // and pass.
        if (possibleN && possibleE
         || possibleE && possibleW
         || possibleW && possibleS
         || possibleS && possibleN)
            return false;
        return true;
    }

    void _UpdateDisplayWall()
    {
        if (ec.IsDead())
            return;

        EntityController walln = GetAdjacentWall(1, 0);
        EntityController walle = GetAdjacentWall(0, 1);
        EntityController walls = GetAdjacentWall(0, -1);
        EntityController wallw = GetAdjacentWall(-1, 0);

        // A wall on either x-side gives the NE facing with group1; otherwise a wall on either
        // y-side, or no wall at all, gives NW with group2.
        if (walln != null || wallw != null)
        {
            m_wallType = WallType.NE;
            ec.HideGroupObjects("group2");
            ec.ShowGroupObjects("group1");
            UpdateGateDisplays();
        }
        else if (walle != null || walls != null)
        {
            m_wallType = WallType.NW;
            ec.HideGroupObjects("group1");
            ec.ShowGroupObjects("group2");
            UpdateGateDisplays();
        }
        else
        {
            m_wallType = WallType.NW;
            ec.HideGroupObjects("group1");
            ec.ShowGroupObjects("group2");
            UpdateGateDisplays();
        }
        ec.UpdateGroupPositions();
    }

    void _UpdateDisplay()
    {
        _UpdateDisplayWall();
    }
}
