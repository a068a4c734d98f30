/*
 * Keeps one wall entity's sprite and WallType in step with the walls around it on the grid.
 * Neighbor lookups step from the entity's position by one body-box width or height per unit of
 * offset. Each refresh reads the four orthogonal cells to pick a display state named
 * "level_<n>_<suffix>" and a WallType. Killing or moving a wall asks its own cell and its four
 * neighbors to refresh, either at once or through a dirty flag that FixedUpdate consumes.
 * OnMoveStart must run before OnMoveComplete, because it records the start location that the
 * completion step refreshes around.
 */
using System.Collections.Generic;
using UnityEngine;

public class WallHelper
{
    private EntityController ec;
    private WallType m_wallType = WallType.NONE;
    /// <summary>
    /// Set by UpdateDisplay and cleared by FixedUpdate, so several refresh requests before the next
    /// step collapse into one _UpdateDisplayWall call.
    /// </summary>
    private bool m_dirty;
    public bool isSouthOfGate;
    private Vector3 m_moveStartLocation;
    private World m_world;

    /// <summary>
    /// Reused scratch list that holds a copy of one location query's results; see UpdateWallAt.
    /// </summary>
    private List<EntityController> m_tempList;
    
    public WallHelper(EntityController ec)
    {
        this.ec = ec;

		m_world = Main.GetInstance ().GetWorld ();

		m_tempList = new List<EntityController>();
    }

	/// <summary>
	/// Runs at most one deferred refresh per call, clearing the flag before the refresh runs.
	/// </summary>
	public void FixedUpdate()
	{
        if( m_dirty )
        {
            m_dirty = false;
            _UpdateDisplayWall();
        }
	}

    public WallType GetWallType()
    {
        return m_wallType;
    }

	public void UpdateDisplay()
    {
        m_dirty = true;
	}

    /// <summary>
    /// Refreshes at once instead of waiting for FixedUpdate. With updateAdjacentTiles, the own cell
    /// and the four neighbors are also refreshed at once, which refreshes this wall a second time
    /// if it is found in its own cell.
    /// </summary>
    public void ForcedUpdateDisplay(bool updateAdjacentTiles = false)
    {
        _UpdateDisplayWall();

        if (updateAdjacentTiles)
        {
            bool forceUpdate = true;
            UpdateAllAdjacentTiles(forceUpdate);
        }
    }

	public void OnAddedToSimulation()
	{
        
        // Levels below 1 are clamped, so level 0 still yields the prefix "level_1_".
        int level = (ec.GetLevel() < 1) ? 1 : ec.GetLevel();
        string levelStartStr = "level_" + level + "_";
        
        ec.display.changeState( levelStartStr + "none");
	}

	/// <summary>
	/// Asks the walls in and around this cell to refresh, marks this wall dirty, then hands over to
	/// ec.OnWallDeath.
	/// </summary>
	public void OnKilled()
	{
        UpdateAllAdjacentTiles();
        UpdateDisplay();
        ec.OnWallDeath();
	}

    /// <summary>
    /// Refreshes walls around both the recorded start location and the new position, so the walls
    /// at the old spot drop this wall and the walls at the new spot take it in. saveEntity also
    /// saves the entity through Main.
    /// </summary>
    public void OnMoveComplete( bool saveEntity )
    {
        UpdateAllAdjacentTiles(m_moveStartLocation);
        UpdateAllAdjacentTiles(ec.isobody.position);
        UpdateDisplay();

		if( saveEntity )
			Main.GetInstance().UpdateEntity(ec);
    }

	public void UpdateAllAdjacentTiles(bool forceUpdate = false)
    {
       UpdateAllAdjacentTiles(ec.isobody.position, forceUpdate);
    }

    /// <summary>
    /// Offsets are in tile units: (0,0) is the cell itself, followed by its four orthogonal
    /// neighbors.
    /// </summary>
    private void UpdateAllAdjacentTiles(Vector3 position, bool forceUpdate = false)
    {
        UpdateWallAt(0, 0, position, forceUpdate);
        UpdateWallAt(1, 0, position, forceUpdate);
        UpdateWallAt(0, 1, position, forceUpdate);
        UpdateWallAt(-1, 0, position, forceUpdate);
        UpdateWallAt(0, -1, position, forceUpdate);
    }

    public void StartPurchaseMode()
    {
        OnMoveStart();
    }

    /// <summary>
    /// Puts the sprite back to the plain level state while the wall is being moved, and records
    /// where the move started for OnMoveComplete.
    /// </summary>
    public void OnMoveStart()
    {
        int level = (ec.GetLevel() < 1) ? 1 : ec.GetLevel();
        string levelStartStr = "level_" + level + "_";
        
        ec.display.changeState(levelStartStr + "none");

        m_moveStartLocation = ec.isobody.position;
    }

    /// <summary>
    /// Finds every wall in the cell offset from origin. For example, with a box of (2,1) and an
    /// offset of (-1,0), the query point is origin.x - 2.
    /// </summary>
    private void UpdateWallAt(int posX, int posY, Vector3 origin, bool forceUpdate = false)
    {
        Vector3 position = origin;
        position.x += posX * ec.isobody.box.x;
        position.y += posY * ec.isobody.box.y;

        List<EntityController> wallsByTag = Util.GetBuildsByTagByLocation(TagEnum.wall, position, 0);

        // Results are copied before ReleaseLastList, so the loop below depends neither on the
        // queried list after its release nor on further queries made while each wall refreshes.
        m_tempList.Clear();
        m_tempList.AddRange(wallsByTag);

        m_world.ReleaseLastList();

        for (var i = 0; i < m_tempList.Count; i++)
        {
            if( forceUpdate )
                m_tempList[i].ForcedUpdateDisplay();
            else
                m_tempList[i].UpdateDisplay();
        }
    }

    private void UpdateWallAt(int posX, int posY)
    {
        UpdateWallAt(posX, posY, ec.isobody.GetBaseCenter(), false);
    }

    /// <summary>
    /// Returns only the first wall found at the offset cell, measured from position, and treats a
    /// dead wall as absent.
    /// </summary>
    private EntityController GetAdjacentWall(int posX, int posY)
    {
        EntityController wall = null;

        Vector3 position = ec.isobody.position;
        position.x += posX * ec.isobody.box.x;
        position.y += posY * ec.isobody.box.y;

        var wallsByTag = Util.GetBuildsByTagByLocation(TagEnum.wall, position, 0);

        if (wallsByTag.Count > 0)
        {
            wall = wallsByTag[0];
        }

        m_world.ReleaseLastList();

		if( wall != null && Util.IsDead(wall) )
			wall = null;

        return wall;
    }

    /// <summary>
    /// Unlike GetAdjacentWall, this counts any wall, dead ones included.
    /// </summary>
    private bool IsWallAt(int posX, int posY, Vector3 origin)
    {
        Vector3 position = origin;
        position.x += posX * ec.isobody.box.x;
        position.y += posY * ec.isobody.box.y;

        var wallsByTag = Util.GetBuildsByTagByLocation(TagEnum.wall, position, 0);
        m_world.ReleaseLastList();

        if (wallsByTag.Count > 0)
        {
            return true;
        }

        return false;
    }

    private bool IsWallAt(int posX, int posY)
    {
       return IsWallAt(posX, posY, ec.isobody.GetBaseCenter());
    }

    /// <summary>
    /// Finds the first gate neighbor in the order right, left, up, down. It rejects placement if
    /// either diagonal cell flanking that gate holds a wall; a gate at (1,0) blocks placement when
    /// a wall stands at (1,1) or (1,-1). Gates after the first one found are not checked. The
    /// diagonal checks measure from the base center, while neighbor lookups measure from position.
    /// With no gate neighbor, placement is always allowed.
    /// </summary>
    public bool PlacementAllowed()
    {
        var right = GetAdjacentWall(1, 0);
        var left = GetAdjacentWall(0, 1);
        var up = GetAdjacentWall(-1, 0);
        var down = GetAdjacentWall(0, -1);
        bool rightGate = (right != null) ? right.IsGate() : false;
        bool leftGate = (left != null) ? left.IsGate() : false;
        bool upGate = (up != null) ? up.IsGate() : false;
        bool downGate = (down != null) ? down.IsGate() : false;
        if (rightGate) // nw side
        {
            if (IsWallAt(1, 1) || IsWallAt(1, -1))
            {
                return false;
            }
        }
        else if (leftGate) // ne side
        {
            if (IsWallAt(1, 1) || IsWallAt(-1, 1))
            {
                return false;
            }
        }
        else if (upGate) // se
        {
            if (IsWallAt(-1, 1) || IsWallAt(-1, -1))
            {
                return false;
            }
        }
        else if (downGate) // sw
        {
            if (IsWallAt(1, -1) || IsWallAt(-1, -1))
            {
                return false;
            }
        }

        return true;
    }

    private void _UpdateDisplayWall()
    {
		// Dead walls keep their last display state and type.
		if( ec.IsDead() )
			return;

        var right = GetAdjacentWall(1, 0);
        var left = GetAdjacentWall(0, 1);
        var up = GetAdjacentWall(-1, 0);
        var down = GetAdjacentWall(0, -1);

        // Only the right and left gate flags shape the sprite; up and down only shape the
        // WallType.
        bool rightGate = (right != null) ? right.IsGate() : false;
        bool leftGate = (left != null) ? left.IsGate() : false;

		ec.display.Show();

        int level = (ec.GetLevel() < 1) ? 1 : ec.GetLevel();
        string levelStartStr = "level_" + level + "_";
        
        // Example: at level 2, with non-gate walls to the right and left, a wall up and none down,
        // the state becomes "level_2_ne_nw" and the type NW_T.
        if (right != null && left != null)
        {
            if (rightGate && leftGate)
            {
                ec.display.changeState(levelStartStr + "none");
            }
            else if (rightGate)
            {
                ec.display.changeState(levelStartStr + "nw");
            }
            else if (leftGate)
            {
                ec.display.changeState(levelStartStr + "ne");
            }
            else
            {
                ec.display.changeState(levelStartStr + "ne_nw");
            }

            // The type comes from up/down presence alone, whatever the gate flags are.
            if (up != null)
            {   
                if (down != null)
                {
                    m_wallType = WallType.X;
                }
                else
                {
                    m_wallType = WallType.NW_T;
                }
            }
            else
            {
                if (down != null)
                {
                    m_wallType = WallType.NE_T;
                }
                else
                {
                    m_wallType = WallType.S;
                }
            }
        }
        else if (right != null)
        {
            if (rightGate)
            {
                ec.display.changeState(levelStartStr + "none");
            }
            else
            {
                ec.display.changeState(levelStartStr + "ne");
            }
            if (up != null)
            {
                if (down != null)
                {
                    m_wallType = WallType.SE_T;
                }
                else
                {
                    m_wallType = WallType.NE;
                }
            }
            else
            {
               if (down != null)
                {
                    m_wallType = WallType.W;
                }
                else
                {
                    // A lone right neighbor with nothing up or down gives NONE, the same as having
                    // no neighbors.
                    m_wallType = WallType.NONE;
                }
            }
        }
        else if (left != null)
        {
            if (leftGate)
            {
                ec.display.changeState(levelStartStr + "none");
            }
            else
            {
                ec.display.changeState(levelStartStr + "nw");
            }
            if (up != null)
            {
                if (down != null)
                {
                    m_wallType = WallType.SW_T;
                }
                else
                {
                    m_wallType = WallType.E;
                }
            }
            else
            {
                if (down != null)
                {
                    m_wallType = WallType.NW;
                }
                else
                {
                    m_wallType = WallType.NONE;
                }
            }
        }
        else
        {
            // Without a right or left neighbor, only a straight up-down run gets a type, and the
            // sprite is always the plain state.
            if (up != null && down != null)
            {
                m_wallType = WallType.N;
            }
            else
            {
                m_wallType = WallType.NONE;
            }
            ec.display.changeState(levelStartStr + "none");
        }
    }
}
