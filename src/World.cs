/*
 * Keeps the battlefield as a Width by Height grid. Each cell holds a bit mask of GridCode flags
 * and a GridData record listing the units, placed game pieces and area-effect sources on it, plus
 * a no-troop reference count. Callers construct it and call Init to size the arrays; Init runs
 * Reset, which marks everything outside the playable square Unplayable and marks a three-cell
 * BufferTroopZone band around it. Callers then add, move and query entities by cell or circular
 * area. Placement is split into StartObjectBuilding and CompleteObjectBuilding, and removal undoes
 * the same codes. Query results come from a pool of reusable lists that Update recycles, and each
 * in-range SetCode bumps a change counter that readers can poll.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Cells are addressed as [x, y] with x below Width and y below Height. Centred game positions
/// become cell coordinates by adding m_worldOffset, which is half the width and height.
/// </summary>
public class World {

	//corners of a non-buffer zone
	public const int BOTTOM_LEFT_X = 9;
	public const int BOTTOM_LEFT_Y = 51;
	public const int TOP_LEFT_X = 51;
	public const int TOP_LEFT_Y = 51;
	public const int BOTTOM_RIGHT_X = 9;
	public const int BOTTOM_RIGHT_Y = 9;
	public const int TOP_RIGHT_X = 51;
	public const int TOP_RIGHT_Y = 9;

	/// <summary>
	/// Reset marks a band this many cells wide just outside the playable square as BufferTroopZone;
	/// with 3 the band spans 6 to 8 and 51 to 53 on each axis.
	/// </summary>
	public const int BUFFER = 3; //number of cells around the world to create a buffer

	/// <summary>
	/// Single-bit flags OR-ed into each m_gridCodes cell, so one cell can be Road, Wall and Gate at
	/// once; HasCode and CheckCodeBit are true when any bit of the given value is set.
	/// </summary>
	public enum GridCode {
		Blocked				= 1 << 0,
		PartialBlocked		= 1 << 1,
		Road				= 1 << 2,
		Wall				= 1 << 3,
		StartBuilding		= 1 << 4,
		Expansion		    = 1 << 5,
		Gate	    		= 1 << 6,
		OpenGate	    	= 1 << 7,
        Building            = 1 << 8,
        NoTroopZone         = 1 << 9,
		Unplayable    		= 1 << 10,
		PartialExpansion	= 1 << 11,
		PartialPosX			= 1 << 12,
		PartialPosY			= 1 << 13,
		PartialNegX			= 1 << 14, 
		PartialNegY   		= 1 << 15,
		/// <summary>
		/// Passed to SetCode with false it clears PartialBlocked and all four direction bits in one
		/// call, as ClearBuilding does; passed to HasCode it matches a cell with any of those five
		/// bits.
		/// </summary>
		PartialMask			= PartialBlocked | PartialPosX | PartialPosY | PartialNegX | PartialNegY,	//mask for ridding offset direction codes
        Traced              = 1 << 16,
		BufferTroopZone		= 1 << 17,
		AoeZone				= 1 << 18,
		Plain				= 1 << 19,
		Permanent			= 1 << 20,
		STATIC_HP			= 1 << 21,
		DECORATION_COLLISION = 1 << 22
	}

	/// <summary>
	/// Cell counts set by Init; they stay zero until then, which RenderDebug checks before drawing.
	/// </summary>
	private int m_width;
	private int m_height;
	/// <summary>
	/// Half the width and height, added to a centred game position to reach cell coordinates; on a
	/// 60-wide grid game x 0 lands in column 30.
	/// </summary>
	private Vector3		m_worldOffset;
	/// <summary>
	/// Per-cell GridCode bit mask indexed [x, y].
	/// </summary>
	private int[,]		m_gridCodes;
	/// <summary>
	/// Array of structs, so members are changed in place through m_gridData[i, j]; copying an
	/// element to a local first would leave the grid unchanged.
	/// </summary>
	private GridData[,]	m_gridData;
	/// <summary>
	/// Toggled by ToggleDebugTerminalCallback and checked by RenderDebug.
	/// </summary>
	public bool			m_showDebug;
	/// <summary>
	/// Row-major indices, built by ConvertXYToIndex, of cells whose no-troop count is above zero;
	/// Init logs an error for grids over 65535 cells because larger indices no longer fit.
	/// </summary>
	private List<ushort> m_activeNoTroopCells;


    /// <summary>
    /// Number of query lists the constructor creates up front; GridData.Reset also uses it as each
    /// cell's starting Cost.
    /// </summary>
    private const int NUM_INITIAL_ENTITY_LISTS = 100;
    /// <summary>
    /// Starting capacity of each pooled list.
    /// </summary>
    private const int INITIAL_ENTITY_LIST_SIZE = 40;
    /// <summary>
    /// Per-cell contents. GamePieces gets a placed entity in every cell it covers, so a large
    /// building sits in several lists; Units is filled per cell by AddUnit and MoveUnit; AoeSources
    /// is filled by AddAoe.
    /// </summary>
    private struct GridData
    {
        /// <summary>
        /// Raised and lowered by SetNoTroopZoneInArea; the cell counts as a no-troop zone while
        /// this is above zero.
        /// </summary>
        public int NoTroopZoneCount;
        /// <summary>
        /// Returned unchanged by GetDefaultCost.
        /// </summary>
        public short Cost;
        public List<EntityController> GamePieces;
        public List<EntityController> Units;
        public List<EntityController> AoeSources;

        /// <summary>
        /// Creates the three lists on first use and clears them afterwards, so a Reset keeps the
        /// same list objects and references callers took from GetAllUnits or GetEntities still
        /// point at the cell's lists.
        /// </summary>
        public void Reset()
        {
            if (GamePieces == null)
            {
                GamePieces = new List<EntityController>();
                Units = new List<EntityController>();
                AoeSources = new List<EntityController>();
            }
            else
            {
                GamePieces.Clear();
                Units.Clear();
                AoeSources.Clear();
            }
            NoTroopZoneCount = 0;
            Cost = NUM_INITIAL_ENTITY_LISTS;
        }
    }

    /// <summary>
    /// Lists ready to be handed out by GetEntityList.
    /// </summary>
    private List<List<EntityController>> m_availableEntityLists;
    /// <summary>
    /// Lists handed out since the last Update; Update moves all of them back to the available pool.
    /// </summary>
    private List<List<EntityController>> m_usedEntityLists;

    /// <summary>
    /// Scratch set for dropping duplicates in the static-object queries; each query clears it
    /// first, so those queries must not run nested inside one another.
    /// </summary>
    private HashSet<EntityController> m_tempHashSet;
    /// <summary>
    /// Most recent list from GetEntityList, kept for ReleaseLastList.
    /// </summary>
    private List<EntityController> m_lastList;
    /// <summary>
    /// Incremented by Init, Reset and each in-range SetCode, whether or not the bit actually
    /// changed; nothing in the class lowers it.
    /// </summary>
    private int m_gridCodeChangeCount;

    /// <summary>
    /// Leaves the grid arrays null, so Init must run before any cell access; only the list pool and
    /// scratch set are built here.
    /// </summary>
    public World()
    {
        m_width = 0;
        m_height = 0;
        m_showDebug = false;

        m_usedEntityLists = new List<List<EntityController>>();
        m_availableEntityLists = new List<List<EntityController>>();
        // Prewarms the pool with 100 lists of capacity 40 so early queries do not allocate.
        for (int i = 0; i < NUM_INITIAL_ENTITY_LISTS; i++)
        {
            m_availableEntityLists.Add(new List<EntityController>(INITIAL_ENTITY_LIST_SIZE));
        }
        m_tempHashSet = new HashSet<EntityController>();

        m_gridCodeChangeCount = 0;
    }

    public int Width { get { return m_width; } }
    public int Height { get { return m_height; } }
    public Vector2 WorldOffset { get { return m_worldOffset; } }

    /// <summary>
    /// Pops an available list, or allocates one and logs when the pool is empty, then records it as
    /// used and as the last list. The caller may rely on it only until the next Update or
    /// ReleaseLastList, after which another query can clear and refill it.
    /// </summary>
    private List<EntityController> GetEntityList()
    {
        List<EntityController> result;
        int num = m_availableEntityLists.Count;
        if (num > 0)
        {
            // Taking from the end of the list avoids shifting its other elements.
            result = m_availableEntityLists[num - 1];
            m_availableEntityLists.RemoveAt(num - 1);
        }
        else
        {
            result = new List<EntityController>(INITIAL_ENTITY_LIST_SIZE);
            DBG.Log("Allocating more entity lists", DBG.LogSeverity.INFO);
        }
        // Pooled lists keep their old contents until reused, so this clear is what gives each
        // query an empty list.
        result.Clear();
        m_usedEntityLists.Add(result);
        m_lastList = result;
        return result;
    }

    /// <summary>
    /// Returns only the newest list to the pool early, and a second call does nothing because
    /// m_lastList is nulled. Call it only once the latest query's result is no longer needed;
    /// earlier lists are not affected.
    /// </summary>
    public void ReleaseLastList()
    {
        if (m_lastList != null)
        {
            m_availableEntityLists.Add(m_lastList);
            // List.Remove searches linearly, so the cost grows with the number of queries made
            // since the last Update.
            m_usedEntityLists.Remove(m_lastList);
            m_lastList = null;
        }
    }

    /// <summary>
    /// Recycles every list handed out since the previous call; any result a caller keeps past this
    /// point will be cleared and refilled by later queries.
    /// </summary>
    public void Update()
    {
        m_availableEntityLists.AddRange(m_usedEntityLists);
        m_usedEntityLists.Clear();
        m_lastList = null;
    }

    /// <summary>
    /// Same value Init stores in m_worldOffset, recomputed from Width and Height on each call.
    /// </summary>
    public Vector3 GetGridWorldOffset()
    {
        return new Vector3(Width / 2.0f, Height / 2.0f, 0);
    }

    /// <summary>
    /// Static form of HasCode for a mask already read with GetCodes. Example: codeBits 12 (Road |
    /// Wall) tested for Wall gives 12 &amp; 8 = 8, so true.
    /// </summary>
    public static bool CheckCodeBit(int codeBits, GridCode codeToCheckFor)
    {
        return ((codeBits & (int)codeToCheckFor) > 0);
    }

    /// <summary>
    /// Allocates fresh arrays for an xSize by ySize grid, dropping all earlier entities and codes,
    /// then runs Reset. An oversize grid is only logged, not refused; 256 by 256 is 65536 cells and
    /// triggers the error.
    /// </summary>
    public void Init(int xSize, int ySize)
    {
        if (xSize * ySize > ushort.MaxValue)
        {
            DBG.Log("World size is too large, you must increase the data size of the troopzone array from ushort to create worlds this large", DBG.LogSeverity.ERROR);
        }

        m_width = xSize;
        m_height = ySize;
        m_gridCodes = new int[xSize, ySize];
        m_gridCodeChangeCount++;

        //create new grid arrays and put them in place
        m_gridData = new GridData[xSize, ySize];
        // Odd sizes give half-cell offsets; width 61 gives 30.5.
        m_worldOffset = new Vector3(m_width / 2.0f, m_height / 2.0f, 0);
        // Capacity for every cell being active at once.
        m_activeNoTroopCells = new List<ushort>(m_width * m_height);

        // Reset needs the arrays allocated just above.
        Reset();
    }

    /// <summary>
    /// Zeroes every cell's codes, lists and no-troop count, then marks cells outside the playable
    /// square Unplayable and the three-cell ring just outside it BufferTroopZone. Pooled query
    /// lists are untouched.
    /// </summary>
    public void Reset()
    {
        for (int j = 0; j < m_height; j++)
        {
            for (int i = 0; i < m_width; i++)
            {
                m_gridCodes[i, j] = 0;
                m_gridData[i, j].Reset();

                // A cell is outside when y < 9, y >= 51, x < 9 or x >= 51. Example: (5, 20) is
                // only Unplayable, while (7, 20) is Unplayable and, since 6 <= x < 9, also in the
                // left buffer band.
                if (j < World.BOTTOM_RIGHT_Y || j >= World.TOP_LEFT_Y || i < World.BOTTOM_LEFT_X || i >= World.TOP_RIGHT_X)
                {
                    SetCode(i, j, World.GridCode.Unplayable, true);
                    // Bottom band: y 6 to 8 below playable columns 9 to 50.
                    if (j < World.BOTTOM_RIGHT_Y && i >= World.BOTTOM_LEFT_X && i < World.TOP_RIGHT_X && j >= World.BOTTOM_RIGHT_Y - BUFFER)
                    {
                        SetCode(i, j, World.GridCode.BufferTroopZone, true);
                    }
                    // Top band: y 51 to 53 above playable columns 9 to 50.
                    if (j >= World.TOP_LEFT_Y && i >= World.BOTTOM_LEFT_X && i < World.TOP_RIGHT_X && j < World.TOP_LEFT_Y + BUFFER)
                    {
                        SetCode(i, j, World.GridCode.BufferTroopZone, true);
                    }
                    // Left band: x 6 to 8 over y 6 to 53, which also covers the two left corner
                    // squares of the ring.
                    if (i >= World.BOTTOM_LEFT_X - BUFFER && j < World.TOP_LEFT_Y + BUFFER  && j >= World.BOTTOM_RIGHT_Y - BUFFER && i < World.BOTTOM_LEFT_X)
                    {
                        SetCode(i, j, World.GridCode.BufferTroopZone, true);
                    }
                    // Right band: x 51 to 53 over y 6 to 53, covering the right corners, so the
                    // four bands form a closed ring.
                    if (i >= World.TOP_RIGHT_X && i < World.TOP_RIGHT_X + BUFFER && j >= World.BOTTOM_RIGHT_Y - BUFFER && j < World.TOP_LEFT_Y + BUFFER)
                    {
                        SetCode(i, j, World.GridCode.BufferTroopZone, true);
                    }
                }

            }
        }
        // Counts the reset itself on top of the increments SetCode made for each bit set above.
        m_gridCodeChangeCount++;
        // GridData.Reset zeroed every count, so the active list is emptied to match.
        m_activeNoTroopCells.Clear();
    }


    /// <summary>
    /// Returns the cell's own Units list, not a pooled copy, so changing it changes the grid; the
    /// cell must be in range.
    /// </summary>
    public List<EntityController> GetAllUnits(int worldX, int worldY)
    {
        return m_gridData[worldX, worldY].Units;
    }


    /// <summary>
    /// Adds the unit to one cell. Player troops and defenders are also registered as receivers with
    /// each AoE source already in the cell; AddAoe covers the opposite order, so the pairing forms
    /// whichever arrives first.
    /// </summary>
    public void AddUnit(int x, int y, EntityController unit)
    {
        m_gridData[x, y].Units.Add(unit);

        if (unit.HasTag(TagEnum.player_troop) || unit.HasTag(TagEnum.defender))
        {
            foreach (EntityController source in m_gridData[x, y].AoeSources)
            {
                Main.GetInstance().aoeManager.RegisterAoeReceiver(source, unit);
            }
        }
    }

    /// <summary>
    /// Unregisters the unit from the cell's sources even when it was not found in the list; the
    /// return value tells whether it was there.
    /// </summary>
    public bool RemoveUnit(int x, int y, EntityController unit)
    {
        bool removed = m_gridData[x, y].Units.Remove(unit);
        if (unit.HasTag(TagEnum.player_troop) || unit.HasTag(TagEnum.defender))
        {
            foreach (EntityController source in m_gridData[x, y].AoeSources)
            {
                Main.GetInstance().aoeManager.UnregisterAoeReceiver(source, unit);
            }
        }
        return removed;
    }

    /// <summary>
    /// Marks the cell AoeZone, records the source and registers each player troop or defender
    /// already in the cell. Adding the same source twice lists it twice, and RemoveAoe then removes
    /// one copy per call.
    /// </summary>
    public void AddAoe(int x, int y, EntityController obj)
    {
        SetCode(x, y, World.GridCode.AoeZone, true);
        m_gridData[x, y].AoeSources.Add(obj);
        Main main = Main.GetInstance();
        foreach (EntityController unit in m_gridData[x, y].Units)
        {
            if (unit.HasTag(TagEnum.player_troop) || unit.HasTag(TagEnum.defender))
            {
                main.aoeManager.RegisterAoeReceiver(obj, unit);
            }
        }
    }

    /// <summary>
    /// The AoeZone bit stays set until the last source in the cell is removed; only the list and
    /// the bit change here, with no aoeManager call.
    /// </summary>
    public void RemoveAoe(int x, int y, EntityController obj)
    {
        m_gridData[x, y].AoeSources.Remove(obj);
        if (m_gridData[x, y].AoeSources.Count == 0)
        {
            SetCode(x, y, World.GridCode.AoeZone, false);
        }
    }

    /// <summary>
    /// Returns the cell's own AoeSources list, so later AddAoe or RemoveAoe calls change what the
    /// caller holds.
    /// </summary>
    public List<EntityController> GetAoeSources_SingleFrameOnly_ReadOnly(int x, int y)
    {
        return m_gridData[x, y].AoeSources;
    }

    /// <summary>
    /// Adds the unit at the new cell only if it was found at the old one, so a unit whose stored
    /// cell is out of date ends up in no cell instead of two.
    /// </summary>
    public void MoveUnit(int oldx, int oldy, int newx, int newy, EntityController unit)
    {
        if (RemoveUnit(oldx, oldy, unit))
        {
            AddUnit(newx, newy, unit);
        }
    }

    /// <summary>
    /// TagEnum.NULL makes GetUnitsInAreaOfType skip tag filtering.
    /// </summary>
    public List<EntityController> GetUnitsInArea(int x, int y, int radius)
    {
        return GetUnitsInAreaOfType(x, y, radius, TagEnum.NULL);
    }

    /// <summary>
    /// Scans a single cell. Unlike GetBuildsOfType there is no NULL shortcut, so with TagEnum.NULL
    /// the result depends on what HasTag returns for it.
    /// </summary>
    public List<EntityController> GetUnitsOfType(int x, int y, TagEnum tagtype)
    {
        List<EntityController> returnlist = GetEntityList();
        List<EntityController> units = m_gridData[x, y].Units;
        foreach (EntityController unit in units)
        {
            Tag tagcomp = unit.GetTagComponent();
            if (tagcomp.HasTag(tagtype))
            {
                returnlist.Add(unit);
            }
        }
        return returnlist;

    }

    /// <summary>
    /// Collects units from cells within radius of (x, y), scanning the bounding square clamped to
    /// the grid. Example: radius 1 at (10, 10) covers the centre and its four edge neighbours,
    /// since each diagonal has 1 + 1 = 2 &gt; 1; radius 0 covers only the centre cell.
    /// </summary>
    public List<EntityController> GetUnitsInAreaOfType(int x, int y, int radius, TagEnum tagtype)
    {
        List<EntityController> returnlist = GetEntityList();
        //get starting and ending points, making sure we are not off the map
        int startx = Math.Max(0, x - radius);
        int endx = Math.Min(Width - 1, x + radius);
        int endy = Math.Min(Height - 1, y + radius);
        int starty = Math.Max(0, y - radius);
        int radiussq = (radius * radius);

        //loop through the rectangular squares containing a circle and test for inclusion in the circle
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                //if this point is within the radius, add it to our list
                int d = (i - x) * (i - x) + (j - y) * (j - y);
                // The test is inclusive, so a cell exactly radius away along an axis is included.
                if (d <= radiussq)
                { //circle equation
                    if (tagtype == TagEnum.NULL)
                    {
                        // NULL means no filter, so the whole cell list is appended.
                        returnlist.AddRange(m_gridData[i, j].Units);
                    }
                    else
                    {
                        //else we have to filter out the list of odd units
                        List<EntityController> units = m_gridData[i, j].Units;
                        foreach (EntityController unit in units)
                        {
                            Tag tagcomp = unit.GetTagComponent();
                            if (tagcomp.HasTag(tagtype))
                            {
                                returnlist.Add(unit);
                            }
                        }
                    }
                }
            }
        }
        return returnlist;
    }

    /// <summary>
    /// Yields units lazily, ring by ring outward, with a distance test inside each ring. As an
    /// iterator it does nothing until enumerated, so the pooled list is taken and m_lastList set on
    /// the first MoveNext, not at the call. Order is by ring, not exact distance: with radius 3,
    /// ring 2 yields (x-2, y-2) at distance squared 8 before (x-2, y) at 4.
    /// </summary>
    public IEnumerable<EntityController> GetUnitsInAreaOfTypeClosestFirst(int x, int y, int radius, TagEnum tagtype)
    {
        int radiussq = (radius * radius);

        List<EntityController> entities = GetEntityList();
        // The centre cell is yielded here with the same tag filter as the rings. It is yielded
        // only when radius is non-zero.
        if (0 < radiussq)
        {
            // distance zero is the unit at x, y
            entities.AddRange(m_gridData[x, y].Units);
            // Units are first copied into the pooled list, so a caller that moves or removes units
            // between yields does not modify the collection being enumerated; the same copy,
            // filter, yield and clear steps repeat for each ring cell below.
            foreach (EntityController entity in entities)
            {
                if (tagtype == TagEnum.NULL || entity.GetTagComponent().HasTag(tagtype))
                {
                    yield return entity;
                }
            }
            entities.Clear();
        }

        // Ring d is the square outline d cells from the centre. Ring 0 is the centre, already
        // yielded above, so rings start at 1. Rings
        // stop at radius - 1, so cells exactly radius away along an axis are never reached.
        for (int d = 1; d < radius; ++d)
        {
            // top row
            for (int x1 = x - d; x1 < x + d + 1; ++x1)
            {
                // Top and bottom rows span x - d to x + d, which includes the ring's four corners,
                // so the side columns below skip them; x1distsq is shared by both rows.
                int x1distsq = (x1 - x) * (x1 - x);

                int y1 = y - d;
                // IsValid drops ring cells that fall past the grid edge, where coordinates go
                // negative or reach Width or Height.
                if (IsValid(x1, y1))
                {
                    int distsq = x1distsq + (y1 - y) * (y1 - y);
                    if (distsq <= radiussq)
                    {
                        entities.AddRange(m_gridData[x1, y1].Units);

                        foreach (EntityController entity in entities)
                        {
                            if (tagtype == TagEnum.NULL || entity.GetTagComponent().HasTag(tagtype))
                            {
                                yield return entity;
                            }
                        }
                        entities.Clear();
                    }
                }

                // bottom row
                y1 = y + d;
                if (IsValid(x1, y1))
                {
                    int distsq = x1distsq + (y1 - y) * (y1 - y);
                    if (distsq <= radiussq)
                    {
                        entities.AddRange(m_gridData[x1, y1].Units);

                        foreach (EntityController entity in entities)
                        {
                            if (tagtype == TagEnum.NULL || entity.GetTagComponent().HasTag(tagtype))
                            {
                                yield return entity;
                            }
                        }
                        entities.Clear();
                    }
                }
            }

            // Side columns run from y - d + 1 to y + d - 1 because the rows already covered the
            // corners; with d = 1 this is only row y, the left and right neighbours.
            for (int y1 = y - d + 1; y1 < y + d; ++y1)
            {
                // left row
                int x1 = x - d;
                int y1distsq = (y1 - y) * (y1 - y);
                if (IsValid(x1, y1))
                {
                    int distsq = (x1 - x) * (x1 - x) + y1distsq;
                    if (distsq <= radiussq)
                    {
                        entities.AddRange(m_gridData[x1, y1].Units);

                        foreach (EntityController entity in entities)
                        {
                            if (tagtype == TagEnum.NULL || entity.GetTagComponent().HasTag(tagtype))
                            {
                                yield return entity;
                            }
                        }
                        entities.Clear();
                    }
                }

                // right row
                x1 = x + d;
                if (IsValid(x1, y1))
                {
                    int distsq = (x1 - x) * (x1 - x) + y1distsq;
                    if (distsq <= radiussq)
                    {
                        entities.AddRange(m_gridData[x1, y1].Units);

                        foreach (EntityController entity in entities)
                        {
                            if (tagtype == TagEnum.NULL || entity.GetTagComponent().HasTag(tagtype))
                            {
                                yield return entity;
                            }
                        }
                        entities.Clear();
                    }
                }
            }
        }

    }

    /// <summary>
    /// Returns all units and static objects of a particular type within an area
    /// </summary>
    public List<EntityController> GetAllInAreaOfType(int x, int y, int radius, TagEnum tagtype)
    {
        // Same circle scan as GetUnitsInAreaOfType, adding GamePieces as well. There is no dedupe,
        // so a building covering several cells in range appears once per such cell;
        // GetStaticObjectsInAreaofType uses a set for that.
        List<EntityController> returnlist = GetEntityList();
        //get starting and ending points, making sure we are not off the map
        int startx = Math.Max(0, x - radius);
        int endx = Math.Min(Width - 1, x + radius);
        int endy = Math.Min(Height - 1, y + radius);
        int starty = Math.Max(0, y - radius);
        int radiussq = (radius * radius);

        //loop through the rectangular squares containing a circle and test for inclusion in the circle
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                //if this point is within the radius, add it to our list
                int d = (i - x) * (i - x) + (j - y) * (j - y);
                if (d <= radiussq)
                { //circle equation
                    if (tagtype == TagEnum.NULL)
                    {
                        // For each cell, units come before game pieces.
                        returnlist.AddRange(m_gridData[i, j].Units);
                        returnlist.AddRange(m_gridData[i, j].GamePieces);
                    }
                    else
                    {
                        //else we have to filter out the list of odd units
                        List<EntityController> units = m_gridData[i, j].Units;
                        foreach (EntityController unit in units)
                        {
                            Tag tagcomp = unit.GetTagComponent();
                            if (tagcomp.HasTag(tagtype))
                            {
                                returnlist.Add(unit);
                            }
                        }
                        units = m_gridData[i, j].GamePieces;
                        foreach (EntityController unit in units)
                        {
                            Tag tagcomp = unit.GetTagComponent();
                            if (tagcomp.HasTag(tagtype))
                            {
                                returnlist.Add(unit);
                            }
                        }
                    }
                }
            }
        }
        return returnlist;

    }

    /// <summary>
    /// The static query tests NULL before HasTag, so every game piece passes.
    /// </summary>
    public List<EntityController> GetBuildsInArea(int x, int y, int radius)
    {
        return GetStaticObjectsInAreaofType(x, y, radius, TagEnum.NULL);
    }


    /// <summary>
    /// Returns all buildings within a grid of the specified type
    /// </summary>
    public List<EntityController> GetBuildsOfType(int x, int y, TagEnum tagtype)
    {
        // Single cell only; with TagEnum.NULL every game piece passes.
        List<EntityController> returnlist = GetEntityList();
        List<EntityController> builds = m_gridData[x, y].GamePieces;
        foreach (EntityController build in builds)
        {
            Tag tagcomp = build.GetTagComponent();
            if (tagcomp.HasTag(tagtype) || tagtype == TagEnum.NULL)
            {
                returnlist.Add(build);
            }
        }
        return returnlist;

    }


    /// <summary>
    /// Looks at the four edge neighbours of the cell at pos, skipping the cell itself and the
    /// diagonals. Neighbours off the grid are skipped, and a building touching two neighbours is
    /// listed twice.
    /// </summary>
    public List<EntityController> GetSurroundingBuildsOfType(Vector3 pos, TagEnum tagtype)
    {
        int gridPosX = GamePosToWorldPosX(pos);
        int gridPosY = GamePosToWorldPosY(pos);
        List<Vector2> offsets = new List<Vector2>() { -Vector2.right, Vector2.right, Vector2.up, -Vector2.up };
        List<EntityController> resultList = GetEntityList();
        foreach (Vector2 offset in offsets)
        {
            int gridSpotPosX = gridPosX + (int)offset.x;
            int gridSpotPosY = gridPosY + (int)offset.y;

            if (gridSpotPosX < 0 || gridSpotPosX >= m_width || gridSpotPosY < 0 || gridSpotPosY >= m_height)
            {
                continue;
            }

            List<EntityController> buildings = m_gridData[gridSpotPosX, gridSpotPosY].GamePieces;
            foreach (EntityController building in buildings)
            {
                Tag tagcomp = building.GetTagComponent();
                if (tagcomp.HasTag(tagtype) || tagtype == TagEnum.NULL)
                {
                    resultList.Add(building);
                }
            }
        }
        return resultList;
    }

    /// <summary>
    /// Follows the chain to GetGridCodesUnderIsoBodyAtPosition with the body's current position.
    /// </summary>
    public int GetGridCodesUnderEntityController(EntityController entityController)
    {
        IsoBody isobody = entityController.isobody;
        return GetGridCodesUnderIsoBody(isobody);
    }

    public int GetGridCodesUnderIsoBody(IsoBody isobody)
    {
        return GetGridCodesUnderIsoBodyAtPosition(isobody, isobody.position);
    }

    /// <summary>
    /// ORs the codes of each cell under the body's bounds, measured from the point
    /// Util.GetWorldCoordinatesOfPosition returns. Both ends are rounded up and the end is
    /// exclusive in GetGridCodesInArea. Example: point (10.5, 4.2) with extents (1, 1) gives x 10
    /// to 12 and y 4 to 6, so cells x 10 to 11 by y 4 to 5.
    /// </summary>
    public int GetGridCodesUnderIsoBodyAtPosition(IsoBody isobody, Vector3 pos)
    {
        Vector3 bottomleft = Util.GetWorldCoordinatesOfPosition(pos);
        Vector3 extents = isobody.GetBounds().extents;
        int startx = Mathf.CeilToInt(bottomleft.x - extents.x);
        int starty = Mathf.CeilToInt(bottomleft.y - extents.y);
        int endx = Mathf.CeilToInt(bottomleft.x + extents.x);
        int endy = Mathf.CeilToInt(bottomleft.y + extents.y);
        
        return GetGridCodesInArea(startx, starty, endx, endy);
    }

    /// <summary>
    /// ORs codes over startX &lt;= x &lt; endX and startY &lt;= y &lt; endY with no bounds check,
    /// so out-of-range indices throw IndexOutOfRangeException; equal start and end give 0.
    /// </summary>
    public int GetGridCodesInArea(int startX, int startY, int endX, int endY)
    {
        int returnCodes = 0;
        for (int i = startX; i < endX; i++)
        {
            for (int j = startY; j < endY; j++)
            {
                returnCodes |= m_gridCodes[i, j];
            }
        }
        return returnCodes;
    }

    /// <summary>
    /// Same circle scan over GamePieces, but routed through m_tempHashSet so a building spanning
    /// many cells is returned once. The output follows HashSet enumeration order, which need not
    /// match grid order.
    /// </summary>
    public List<EntityController> GetStaticObjectsInAreaofType(int x, int y, int radius, TagEnum tagtype)
    {
        m_tempHashSet.Clear(); //need to use a set to remove duplicates on big buildings
        //get starting and ending points, making sure we are not off the map
        int startx = Math.Max(0, x - radius);
        int endx = Math.Min(Width - 1, x + radius);
        int endy = Math.Min(Height - 1, y + radius);
        int starty = Math.Max(0, y - radius);
        int radiussq = (radius * radius);

        //loop through the rectangular squares containing a circle and test for inclusion in the circle
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                //if this point is within the radius, add it to our list
                int d = (i - x) * (i - x) + (j - y) * (j - y);
                if (d <= radiussq)
                { //circle equation
                    List<EntityController> builds = m_gridData[i, j].GamePieces;
                    foreach (EntityController build in builds)
                    {
                        Tag tagcomp = build.GetTagComponent();
                        if (tagtype == TagEnum.NULL || tagcomp.HasTag(tagtype))
                        {
                            m_tempHashSet.Add(build);
                        }
                    }
                }
            }
        }

        List<EntityController> returnlist = GetEntityList();
        foreach (EntityController build in m_tempHashSet)
        {
            returnlist.Add(build);
        }
        return returnlist;

    }

    /// <summary>
    /// Returns all buildings within a grid of the specified type
    /// </summary>
    public List<EntityController> GetBuildsInEntityOfType(EntityController entity, TagEnum tagtype = TagEnum.NULL)
    {
        // Scans each cell covered by the entity's own footprint from GetEntityExtents, with no
        // bounds check, so the footprint must lie inside the grid. A placed entity sits in those
        // GamePieces lists itself, so it is returned too when its tag passes.
        m_tempHashSet.Clear();
        int startx, endx, starty, endy;
        GetEntityExtents(entity, out startx, out endx, out starty, out endy);
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                List<EntityController> builds = m_gridData[i, j].GamePieces;
                foreach (EntityController build in builds)
                {
                    Tag tagcomp = build.GetTagComponent();
                    if (tagtype == TagEnum.NULL || tagcomp.HasTag(tagtype))
                    {
                        m_tempHashSet.Add(build);
                    }
                }
            }
        }
        List<EntityController> returnlist = GetEntityList();
        foreach (EntityController build in m_tempHashSet)
        {
            returnlist.Add(build);
        }
        return returnlist;
    }

    /// <summary>
    /// Returns the live list, not a copy; decode its entries with ConvertIndexToXY.
    /// </summary>
    public List<ushort> GetNoTroopCells()
    {
        return m_activeNoTroopCells;
    }

    /// <summary>
    /// Returns the cell's own GamePieces list.
    /// </summary>
    public List<EntityController> GetEntities(int worldX, int worldY)
    {
        return m_gridData[worldX, worldY].GamePieces;
    }

    /// <summary>
    /// Returns the first entitycontroller that contains the specified component, only use if you know there will be only one instance of the entity on that grid square.
    /// Use GetEntitiesWithComponent to get all instances of the component type in a specific grid square.
    /// </summary>
    public EntityController GetEntityWithComponent(int worldX, int worldY, string componentType)
    {
        // Returns the first match in insertion order, or null when none matches.
        List<EntityController> entities = m_gridData[worldX, worldY].GamePieces;
        foreach (EntityController entity in entities)
        {
            if (entity.GetComponent(componentType) != null)
            {
                return entity;
            }
        }
        return null;
    }

    /// <summary>
    /// Rounds each component to the nearest whole number, converts it with Util.Waypoint2World and
    /// truncates to a cell; there is no bounds check.
    /// </summary>
    public EntityController GetEntityWithTag(Vector3 isoPos, TagEnum tagType)
    {
        Vector3 roundedPos = new Vector3(Mathf.Round(isoPos.x), Mathf.Round(isoPos.y), Mathf.Round(isoPos.z));
        Vector3 worldPos = Util.Waypoint2World(roundedPos);
        return GetEntityWithTag((int)worldPos.x, (int)worldPos.y, tagType);
    }

    public EntityController GetEntityWithTag(int worldX, int worldY, TagEnum tagType)
    {
        // Entities without a Tag component are skipped instead of throwing.
        List<EntityController> entities = m_gridData[worldX, worldY].GamePieces;
        foreach (EntityController entity in entities)
        {
            Tag tagComp = entity.GetTagComponent();
            if (tagComp != null && tagComp.HasTag(tagType))
            {
                return entity;
            }
        }
        return null;
    }

    public List<EntityController> GetEntitiesWithComponent(int worldX, int worldY, string componentType)
    {
        List<EntityController> returnlist = GetEntityList();
        List<EntityController> entities = m_gridData[worldX, worldY].GamePieces;
        foreach (EntityController entity in entities)
        {
            if (entity.GetComponent(componentType) != null)
            {
                returnlist.Add(entity);
            }
        }
        return returnlist;
    }


    /// <summary>
    /// First phase of placement. A path blocker is added to the GamePieces of every cell it covers,
    /// and those cells get StartBuilding. Buildings and no-troop sources not tagged CTW_Environment
    /// also raise the no-troop count over their footprint grown by one cell on each side. Group
    /// objects are started recursively.
    /// </summary>
    public void StartObjectBuilding(EntityController entity)
    {
        if (entity.GetTagComponent() != null && entity.GetTagComponent().HasTag(TagEnum.path_blocker) && entity.isobody != null)
        {
            try
            {
                PlaceBuilding(entity);
            }
            catch (Exception e)
            {
                DBG.Log(e.Message, DBG.LogSeverity.ERROR);
                entity.ForcePosition(Vector3.zero); //if exception then there must be previous units in the way of this build, move it to an area where there is no collision, then try again
                // A second failure here is not caught and reaches the caller.
                PlaceBuilding(entity);
            }
            // Uses the position after any ForcePosition above.
            SetBuildingStart(entity.isobody.position, entity.isobody.box);
        }

        if (entity.GetTagComponent().HasTag(TagEnum.building) || entity.GetTagComponent().HasTag(TagEnum.no_troops_zone))
        {
            if (!entity.GetTagComponent().HasTag(TagEnum.CTW_Environment))
            {
                // Adding 2 to each size grows the area by one cell on every side. Example on a
                // 60-wide grid: centre x 2.5 with width 3 covers columns 32 to 34, and width 5
                // covers 31 to 35.
                Vector3 cloneboxSize = entity.isobody.box + new Vector3(2, 2, 0);
                SetNoTroopZoneInArea(entity.isobody.position, cloneboxSize, true);
            }
        }

        List<EntityController> groupObjects = entity.GetGroupObjects();
        if (groupObjects != null)
        {
            foreach (EntityController groupEntity in groupObjects)
            {
                StartObjectBuilding(groupEntity);
            }
        }

    }

    public void AddObjectBuilding(EntityController entity)
    {
        // in case this entity was already added, then re-add it
        RemoveObjectBuilding(entity);

        // Start must run before Complete, because Complete clears the StartBuilding bits that
        // Start set.
        StartObjectBuilding(entity);
        CompleteObjectBuilding(entity);
    }

    /// <summary>
    /// Second phase. Path blockers become Blocked cells, with Building added for buildings, and
    /// StartBuilding is cleared; they are outlined with partial-block edge codes unless
    /// disable_partial_blocking is set. Expansion, wall, gate and road-like tags add their own
    /// codes over the body box, and group objects are completed recursively.
    /// </summary>
    public void CompleteObjectBuilding(EntityController entity)
    {
        IsoBody body = entity.isobody;
        Tag entityTag = entity.GetTagComponent();

        bool disablePartialBlocking = entityTag.HasTag(TagEnum.disable_partial_blocking);

        if (entityTag != null && entityTag.HasTag(TagEnum.path_blocker) && body != null)
        {
            if (entityTag.HasTag(TagEnum.building))
            {
                SetActualBuildingComplete(body.position, body.box, !disablePartialBlocking);
            }
            else
            {
                SetPathBlockerComplete(body.position, body.box, !disablePartialBlocking);
            }
        }

        if (entityTag != null && entityTag.HasTag(TagEnum.expansion) && body != null)
        {
            SetCodesInArea(body.position, body.box, World.GridCode.Expansion, true);
        }


        if (entityTag != null && entityTag.HasTag(TagEnum.wall) && body != null)
        {
            SetCodesInArea(body.position, body.box, World.GridCode.Wall, true);
            if (entity.IsGate())
            {
                // Gate flags go on the single cell at the body position, whereas Wall covers the
                // whole box.
                SetCode(body.position, World.GridCode.Gate, true);
                if (entity.IsGateOpen())
                {
                    SetCode(body.position, World.GridCode.OpenGate, true);
                }
            }
        }

        if (entityTag != null && (entityTag.HasTag(TagEnum.road) || entityTag.HasTag(TagEnum.trap) || entityTag.HasTag(TagEnum.shipment)) && body != null)
        {
            SetCodesInArea(body.position, body.box, World.GridCode.Road, true);
        }

        List<EntityController> groupObjects = entity.GetGroupObjects();
        foreach (EntityController groupEntity in groupObjects)
        {
            CompleteObjectBuilding(groupEntity);
        }
    }
    /// <summary>
    /// For a path blocker, codes are cleared only if UnplaceBuilding found it in every covered cell
    /// at its current position; otherwise nothing more happens. Other entities only release their
    /// no-troop area and, for expansions, their codes at the current position.
    /// </summary>
    public void RemoveObjectBuilding(EntityController entity)
    {
        if (entity.GetTagComponent() != null && entity.GetTagComponent().HasTag(TagEnum.path_blocker) && entity.isobody != null)
        {
            // UnplaceBuilding stops at the first cell missing the entity, and cells scanned before
            // that have already lost it.
            bool unplaced = UnplaceBuilding(entity);
            if (unplaced)
            {
                IsoBody body = entity.isobody;
                Vector3 position = body.position;

                RemoveObjectBuildingFromLocation(entity, position);
            }
        }
        else
        {
            if (entity.GetTagComponent().HasTag(TagEnum.building) || entity.GetTagComponent().HasTag(TagEnum.no_troops_zone))
            {
                Vector3 cloneboxSize = entity.isobody.box + new Vector3(2, 2, 0);
                SetNoTroopZoneInArea(entity.isobody.position, cloneboxSize, false);
            }
            if(entity.GetTagComponent().HasTag(TagEnum.expansion))
            {
                RemoveObjectBuildingFromLocation(entity, entity.isobody.position);
            }
        }
    }

    /// <summary>
    /// Undoes an entity's codes at the given position rather than at the body's, so a caller can
    /// clear an old spot after the body has moved. Group members are handled at position plus their
    /// stored offset from GetGroupPositions.
    /// </summary>
    public void RemoveObjectBuildingFromLocation(EntityController entity, Vector3 position)
    {
        IsoBody body = entity.isobody;
        Tag entityTag = entity.GetTagComponent();

        // Walls are excluded here because only their single cell is cleared below. ClearBuilding
        // would wipe the whole box, including bits that neighbouring entities own.
        if (entityTag != null && entityTag.HasTag(TagEnum.path_blocker) && body != null && !entityTag.HasTag(TagEnum.wall))
        {
            UnplaceBuilding(entity, position);
            ClearBuilding(position, body.box);
        }

        if (entityTag != null && entityTag.HasTag(TagEnum.expansion) && body != null)
        {
            SetCodesInArea(position, body.box, World.GridCode.Expansion, false);
            SetCodesInArea(position, body.box, World.GridCode.PartialExpansion, false);
        }

        if (entityTag != null && entityTag.HasTag(TagEnum.wall) && body != null)
        {
            UnplaceBuilding(entity, position);
            // Only the cell at position loses Blocked and Wall.
            SetCode(position, World.GridCode.Blocked, false);
            SetCode(position, World.GridCode.Wall, false);
            if (entity.IsGate())
            {
                SetCode(position, World.GridCode.Gate, false);
                SetCode(position, World.GridCode.OpenGate, false);
            }
        }

        if (entityTag != null && (entityTag.HasTag(TagEnum.road) || entityTag.HasTag(TagEnum.trap)) && body != null)
        {
            SetCodesInArea(position, body.box, World.GridCode.Road, false);
        }

        if (entityTag.HasTag(TagEnum.building) || entityTag.HasTag(TagEnum.no_troops_zone))
        {
            // The no-troop area is released here only when Main reports the peaceful home state;
            // it uses the same box plus 2 that StartObjectBuilding raised.
            if (Main.GetInstance().IsAtPeacefulHome())
            {
                Vector3 cloneboxSize = body.box + new Vector3(2, 2, 0);
                SetNoTroopZoneInArea(position, cloneboxSize, false);
            }
		}


        if (entity != null)
        {
            List<EntityController> groupObjects = entity.GetGroupObjects();
            Dictionary<EntityController, Vector3> groupPositions = entity.GetGroupPositions();
            foreach (EntityController groupEntity in groupObjects)
            {
                // Indexing the dictionary throws KeyNotFoundException if a group member has no
                // stored position.
                Vector3 groupPosition = groupPositions[groupEntity];
                Vector3 newgroupPosition = position + groupPosition;
                RemoveObjectBuildingFromLocation(groupEntity, newgroupPosition);
            }
        }
    }


    /// <summary>
    /// Adds go to GamePieces in every cell of its footprint without bounds checks; a footprint off
    /// the grid throws, which StartObjectBuilding catches once. Placing an entity twice lists it
    /// twice per cell.
    /// </summary>
    private void PlaceBuilding(EntityController go)
    {
        int startx, endx, starty, endy;
        GetEntityExtents(go, out startx, out endx, out starty, out endy);
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                m_gridData[i, j].GamePieces.Add(go);
            }
        }
    }

    /// <summary>
    /// Takes the position and box from the body.
    /// </summary>
    public void GetEntityExtents(EntityController go, out int startx, out int endx, out int starty, out int endy)
    {
        IsoBody body = go.isobody;
        GetEntityExtents(body.position, body.box, out startx, out endx, out starty, out endy);
    }

    /// <summary>
    /// Turns a centred position and size into an inclusive cell range whose width is the size
    /// truncated to an integer. Adding the fraction a second time makes the cast round to nearest,
    /// halves up, for non-negative positions. Example on a 60-wide grid: centre 2.5, size 3 gives
    /// 32.5, start (int)(32.5 - 1 + 0.5) = 32 and end 34; centre 2.0, size 2 gives 31 to 32.
    /// </summary>
    public void GetEntityExtents(Vector3 center, Vector3 box, out int startx, out int endx, out int starty, out int endy)
    {
        Vector3 entityExtents = box * 0.5f;
        Vector3 gamePosition = center + m_worldOffset;
        float xFrac = gamePosition.x - Mathf.Floor(gamePosition.x);
        float yFrac = gamePosition.y - Mathf.Floor(gamePosition.y);
        startx = (int)(gamePosition.x - Mathf.Floor(entityExtents.x) + xFrac);
        // A size under 1 puts end below start, so loops over the range run zero times.
        endx = startx + (int)box.x - 1;
        starty = (int)(gamePosition.y - Mathf.Floor(entityExtents.y) + yFrac);
        endy = starty + (int)box.y - 1;
    }

    /// <summary>
    /// Returns false at the first covered cell lacking go, leaving earlier cells already emptied of
    /// it; true means every cell held it, and one occurrence was removed from each.
    /// </summary>
    private bool UnplaceBuilding(EntityController go)
    {
        int startx, endx, starty, endy;
        GetEntityExtents(go, out startx, out endx, out starty, out endy);
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                if (!m_gridData[i, j].GamePieces.Contains(go))
                {
                    return false;
                }
                m_gridData[i, j].GamePieces.Remove(go);
            }
        }
        return true;
    }

    /// <summary>
    /// Same as the overload above, but the footprint is measured at the given position instead of
    /// the body's.
    /// </summary>
    private bool UnplaceBuilding(EntityController go, Vector3 position)
    {
        int startx, endx, starty, endy;
        GetEntityExtents(position, go.isobody.box, out startx, out endx, out starty, out endy);
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                if (!m_gridData[i, j].GamePieces.Contains(go))
                {
                    return false;
                }
                m_gridData[i, j].GamePieces.Remove(go);
            }
        }
        return true;
    }

    private void SetBuildingStart(Vector3 gameCenter, Vector3 size)
    {
        SetCodesInArea(gameCenter, size, World.GridCode.StartBuilding, true);
    }

    /// <summary>
    /// Sets Building and Blocked, then clears StartBuilding; doPartials adds the edge direction
    /// codes around the footprint.
    /// </summary>
    private void SetActualBuildingComplete(Vector3 gameCenter, Vector3 size, bool doPartials = true)
    {
        SetCodesInArea(gameCenter, size, World.GridCode.Building, true);
        SetCodesInArea(gameCenter, size, World.GridCode.Blocked, true);

        SetCodesInArea(gameCenter, size, World.GridCode.StartBuilding, false);
        if (doPartials)
        {
            SetOuterPartialCodesInArea(gameCenter, size);
        }
    }

    private void SetPathBlockerComplete(Vector3 gameCenter, Vector3 size, bool doPartials = true)
    {
        SetCodesInArea(gameCenter, size, World.GridCode.Blocked, true);
        SetCodesInArea(gameCenter, size, World.GridCode.StartBuilding, false);
        if (doPartials)
        {
            SetOuterPartialCodesInArea(gameCenter, size);
        }
    }

    /// <summary>
    /// Leaves Expansion, NoTroopZone, AoeZone, Unplayable and buffer bits alone; PartialMask clears
    /// PartialBlocked and the four direction bits together.
    /// </summary>
    private void ClearBuilding(Vector3 gameCenter, Vector3 size)
    {
        SetCodesInArea(gameCenter, size, World.GridCode.StartBuilding, false);
        SetCodesInArea(gameCenter, size, World.GridCode.Wall, false);
        SetCodesInArea(gameCenter, size, World.GridCode.Gate, false);
        SetCodesInArea(gameCenter, size, World.GridCode.OpenGate, false);
        SetCodesInArea(gameCenter, size, World.GridCode.Blocked, false);
        SetCodesInArea(gameCenter, size, World.GridCode.PartialMask, false);
        SetCodesInArea(gameCenter, size, World.GridCode.Road, false);
        SetCodesInArea(gameCenter, size, World.GridCode.Building, false);
    }

    public bool IsValid(int xpos, int ypos)
    {
        if (xpos < 0 || ypos < 0 || xpos >= m_width || ypos >= m_height)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Road overrides Blocked, Wall always closes the cell, and PartialBlocked is ignored. Example:
    /// a Blocked | Road cell is open, while a Road | Wall cell is not.
    /// </summary>
    public bool IsOpenOrPartialBlockedGridSquare(int xpos, int ypos)
    {
        if (!IsValid(xpos, ypos))
        {
            return false;
        }

        return ((HasCode(xpos, ypos, GridCode.Road) || !HasCode(xpos, ypos, GridCode.Blocked)) && !HasCode(xpos, ypos, GridCode.Wall));
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as (not Blocked and not PartialBlocked) or
    /// (Road and not Wall), and the Wall test applies only to the road branch.
    /// </summary>
    public bool IsCompletelyOpenGridSquare(int xpos, int ypos)
    {
        if (!IsValid(xpos, ypos))
        {
            return false;
        }

        return ((!HasCode(xpos, ypos, GridCode.Blocked) && !HasCode(xpos, ypos, GridCode.PartialBlocked)) || HasCode(xpos, ypos, GridCode.Road) && !HasCode(xpos, ypos, GridCode.Wall));
    }

    public void SetBlockedArea(Vector3 gameCenter, Vector3 size, bool onOff)
    {
        SetCodesInArea(gameCenter, size, World.GridCode.Blocked, onOff);
    }


    public void SetBlocked(int xpos, int ypos, bool onOff)
    {
        SetCode(xpos, ypos, World.GridCode.Blocked, onOff);
    }

    /// <summary>
    /// Floors the centred position, unlike GamePosToWorldPosX, which rounds; x 32.7 after the
    /// offset gives column 32 here and 33 there.
    /// </summary>
    public void SetBlocked(Vector3 gameCenter, bool onOff)
    {
        Vector3 gamePosition = gameCenter + m_worldOffset;
        int x = (int)Mathf.Floor(gamePosition.x);
        int y = (int)Mathf.Floor(gamePosition.y);

        SetCode(x, y, World.GridCode.Blocked, onOff);
    }


    public bool IsRoad(int xpos, int ypos)
    {
        return HasCode(xpos, ypos, GridCode.Road);
    }

    public void SetRoad(Vector3 gameCenter, bool onOff)
    {
        Vector3 gamePosition = gameCenter + m_worldOffset;
        int x = (int)Mathf.Floor(gamePosition.x);
        int y = (int)Mathf.Floor(gamePosition.y);

        SetCode(x, y, World.GridCode.Road, onOff);
    }

    public void SetRoad(int xpos, int ypos, bool OnOff)
    {
        SetCode(xpos, ypos, World.GridCode.Road, OnOff);
    }


    public bool IsWall(int xpos, int ypos)
    {
        return HasCode(xpos, ypos, GridCode.Wall);
    }

    public void SetWall(Vector3 gameCenter, bool onOff)
    {
        Vector3 gamePosition = gameCenter + m_worldOffset;
        int x = (int)Mathf.Floor(gamePosition.x);
        int y = (int)Mathf.Floor(gamePosition.y);

        SetCode(x, y, World.GridCode.Wall, onOff);
    }

    public void SetWall(int xpos, int ypos, bool onOff)
    {
        SetCode(xpos, ypos, World.GridCode.Wall, onOff);
    }

    /// <summary>
    /// Reads the reference count, not the NoTroopZone bit; SetNoTroopZoneInArea changes the two
    /// together.
    /// </summary>
    public bool IsNoTroopZone(int xpos, int ypos)
    {
        int count = m_gridData[xpos, ypos].NoTroopZoneCount;
        return count > 0;
    }

    /// <summary>
    /// Truncates toward zero after adding the offset, and has no bounds check.
    /// </summary>
    public bool IsNoTroopZoneFloat(float x, float y)
    {
        Vector3 gamePosition = new Vector3(x, y, 0) + m_worldOffset;
        int xpos = (int)(gamePosition.x);
        int ypos = (int)(gamePosition.y);
        return IsNoTroopZone(xpos, ypos);
    }

    /// <summary>
    /// True when any bit of code is set, so a combined value such as PartialMask matches a cell
    /// with any one of its bits.
    /// </summary>
    public bool HasCode(int xpos, int ypos, GridCode code)
    {
        return (m_gridCodes[xpos, ypos] & (int)code) > 0;
    }

    /// <summary>
    /// Adds the half-size offset and truncates, with no bounds check.
    /// </summary>
    public int GetCodesFromWorldV3(Vector3 worldV3)
    {
        worldV3 += GetGridWorldOffset();
        return m_gridCodes[(int)worldV3.x, (int)worldV3.y];
    }

    public int GetCodes(int xpos, int ypos)
    {
        return m_gridCodes[xpos, ypos];
    }

    /// <summary>
    /// Floors the centred position to a cell, then defers to the integer overload.
    /// </summary>
    public void SetCode(Vector3 position, World.GridCode code, bool onOff)
    {
        Vector3 gamePosition = position + m_worldOffset;
        int x = (int)Mathf.Floor(gamePosition.x);
        int y = (int)Mathf.Floor(gamePosition.y);

        SetCode(x, y, code, onOff);
    }


    /// <summary>
    /// Out-of-range cells are ignored, which lets SetCodesInArea cover footprints that cross the
    /// grid edge. Setting a bit that is already set still bumps the change counter.
    /// </summary>
    public void SetCode(int xpos, int ypos, World.GridCode code, bool onOff)
    {
        if (!IsValid(xpos, ypos))
        {
            return;
        }

        if (onOff)
        {
            m_gridCodes[xpos, ypos] = m_gridCodes[xpos, ypos] | (int)code;
        }
        else
        {
            // Clearing ANDs with the complement, so only the bits of code turn off. Example: cell
            // 12 (Road | Wall) cleared of Wall gives 12 & ~8 = 4.
            m_gridCodes[xpos, ypos] = m_gridCodes[xpos, ypos] & ~((int)code);
        }
        m_gridCodeChangeCount++;
    }

    public short GetDefaultCost(int xpos, int ypos)
    {
        return m_gridData[xpos, ypos].Cost;
    }
    /// <summary>
    /// Rounds halves up for non-negative positions by adding the fraction a second time, the same
    /// as GetEntityExtents: 32.3 gives 32 and 32.5 gives 33.
    /// </summary>
    public int GamePosToWorldPosX(Vector3 gamePos)
    {
        Vector3 gamePosition = gamePos + m_worldOffset;
        float xFrac = gamePosition.x - Mathf.Floor(gamePosition.x);
        int gridPosX = (int)(gamePosition.x + xFrac);
        return gridPosX;
    }

    public int GamePosToWorldPosY(Vector3 gamePos)
    {
        Vector3 gamePosition = gamePos + m_worldOffset;
        float yFrac = gamePosition.y - Mathf.Floor(gamePosition.y);
        int gridPosY = (int)(gamePosition.y + yFrac);
        return gridPosY;
    }

    /// <summary>
    /// Same rounding as GamePosToWorldPosX, for one float.
    /// </summary>
    public int GameXToWorldPosX(float gameX)
    {
        float gamePositionX = gameX + m_worldOffset.x;
        float xFrac = gamePositionX - Mathf.Floor(gamePositionX);
        int gridPosX = (int)(gamePositionX + xFrac);
        return gridPosX;
    }

    public int GameYToWorldPosY(float gameY)
    {
        float gamePositionY = gameY + m_worldOffset.y;
        float yFrac = gamePositionY - Mathf.Floor(gamePositionY);
        int gridPosY = (int)(gamePositionY + yFrac);
        return gridPosY;
    }

    /// <summary>
    /// Flips the debug overlay flag and shows or hides DebugTextDisplay to match.
    /// </summary>
    public void ToggleDebugTerminalCallback(Terminal terminal, string[] args)
    {
        m_showDebug = !m_showDebug;
        DebugTextDisplay.Show(m_showDebug);
    }

    /// <summary>
    /// Draws the grid as GL line boxes, one layer per feature, each inset by a different amount so
    /// overlapping features stay visible. The loops run in centred coordinates and add the
    /// half-sizes back to index the grid.
    /// </summary>
    public void RenderDebug()
    {
        if (!m_showDebug || m_width == 0)
        {
            return;
        }

        GL.Begin(GL.LINES);
        int xoffset = m_width / 2;
        int yoffset = m_height / 2;
        for (int j = -yoffset; j < yoffset; j++)
        {
            for (int i = -xoffset; i < xoffset; i++)
            {
                int worldX = i + xoffset;
                int worldY = j + yoffset;
                Color col = Color.green;

                // Shifting by half a cell puts the box corners on the cell's edges around its
                // centre.
                Vector3 offset = new Vector3(0.5f, 0.5f, 0.0f);
                Vector3 v0 = new Vector3(i, j, 0) - offset;
                Vector3 v1 = new Vector3(i + 1, j, 0) - offset;
                Vector3 v2 = new Vector3(i + 1, j + 1, 0) - offset;
                Vector3 v3 = new Vector3(i, j + 1, 0) - offset;
                // Closed or unplayable cells are red and buffer-band cells black, otherwise green;
                // this base box has no inset.
                if (!IsCompletelyOpenGridSquare(worldX, worldY) || HasCode(worldX, worldY, World.GridCode.Unplayable))
                {
                    col = Color.red;
                    if (HasCode(worldX, worldY, World.GridCode.BufferTroopZone))
                    {
                        col = Color.black;
                    }
                }

                RenderBoxDebug(v0, v1, v2, v3, 0.0f, col);

                if (HasCode(worldX, worldY, World.GridCode.PartialBlocked))
                {
                    col = Color.blue;
                    // GetCodes(i + xoffset, j + yoffset) reads the same cell as worldX, worldY.
                    RenderBoxPartialBlockDebug(v0, v1, v2, v3, 0.1f, col, GetCodes(i + xoffset, j + yoffset));
                }

                if (IsRoad(worldX, worldY))
                {
                    col = Color.cyan;
                    RenderBoxDebug(v0, v1, v2, v3, 0.2f, col);
                }

                if (IsWall(worldX, worldY))
                {
                    col = Color.white;
                    if (HasCode(worldX, worldY, World.GridCode.Gate))
                    {
                        col = Color.gray;
                        if (HasCode(worldX, worldY, World.GridCode.OpenGate))
                        {
                            col = Color.cyan;
                        }
                    }

                    RenderBoxDebug(v0, v1, v2, v3, 0.3f, col);
                }

                if (HasCode(worldX, worldY, World.GridCode.StartBuilding))
                {
                    col = Color.magenta;
                    RenderBoxDebug(v0, v1, v2, v3, 0.4f, col);
                }

                if (HasCode(worldX, worldY, World.GridCode.Expansion))
                {
                    // Expansion and PartialExpansion use inset 0 like the base box, so whichever
                    // is drawn last shows on that outline.
                    col = new Color(1, 0.647058824f, 0);
                    RenderBoxDebug(v0, v1, v2, v3, 0.0f, col);
                }

                if (HasCode(worldX, worldY, World.GridCode.AoeZone))
                {
                    col = new Color(1, 0, 0.5f);
                    // Two close insets draw a doubled outline for AoE cells.
                    RenderBoxDebug(v0, v1, v2, v3, 0.15f, col);
                    RenderBoxDebug(v0, v1, v2, v3, 0.17f, col);
                }

                if (HasCode(worldX, worldY, World.GridCode.PartialExpansion))
                {
                    col = Color.yellow;
                    RenderBoxDebug(v0, v1, v2, v3, 0.0f, col);
                }

                if (IsNoTroopZone(worldX, worldY))
                {
                    col = Color.white;
                    RenderBoxDebug(v0, v1, v2, v3, 0.35f, col);
                }

                if (GetAllUnits(worldX, worldY).Count > 0)
                {
                    col = Color.red;
                    RenderBoxDebug(v0, v1, v2, v3, 0.25f, col);
                }

            }
        }
        GL.End();
    }
    /// <summary>
    /// Shrinks the square inward by offset on every side, projects the corners with
    /// IsoTransform.iso2Screen and emits four vertex pairs; GL.LINES draws each pair as its own
    /// segment, so shared corners are sent twice.
    /// </summary>
    private void RenderBoxDebug(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, float offset, Color col)
    {
        v0.x += offset;
        v0.y += offset;

        v1.x -= offset;
        v1.y += offset;

        v2.x -= offset;
        v2.y -= offset;

        v3.x += offset;
        v3.y -= offset;

        v0 = IsoTransform.iso2Screen(v0);
        v1 = IsoTransform.iso2Screen(v1);
        v2 = IsoTransform.iso2Screen(v2);
        v3 = IsoTransform.iso2Screen(v3);

        GL.Color(col);
        GL.Vertex(v0);
        GL.Vertex(v1);

        GL.Vertex(v1);
        GL.Vertex(v2);

        GL.Vertex(v2);
        GL.Vertex(v3);

        GL.Vertex(v3);
        GL.Vertex(v0);
    }

    /// <summary>
    /// Draws the inset outline as RenderBoxDebug does, plus one spoke for each direction bit in
    /// dirCode. Each spoke runs from yPos, the midpoint of v0 and v2 and so the square's centre, to
    /// one edge midpoint. The midpoints are taken before the inset, so spokes reach the full cell
    /// edges.
    /// </summary>
    private void RenderBoxPartialBlockDebug(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, float offset, Color col, int dirCode)
    {
        Vector3 yPos = (v0 + v2) * 0.5f;
        Vector3 xPos = (v0 + v1) * 0.5f;
        Vector3 negYPos = (v2 + v3) * 0.5f;
        Vector3 negXPos = (v3 + v0) * 0.5f;
        Vector3 origin = (v1 + v2) * 0.5f;
        v0.x += offset;
        v0.y += offset;

        v1.x -= offset;
        v1.y += offset;

        v2.x -= offset;
        v2.y -= offset;

        v3.x += offset;
        v3.y -= offset;

        v0 = IsoTransform.iso2Screen(v0);
        v1 = IsoTransform.iso2Screen(v1);
        v2 = IsoTransform.iso2Screen(v2);
        v3 = IsoTransform.iso2Screen(v3);
        yPos = IsoTransform.iso2Screen(yPos);
        negXPos = IsoTransform.iso2Screen(negXPos);
        origin = IsoTransform.iso2Screen(origin);
        xPos = IsoTransform.iso2Screen(xPos);
        negYPos = IsoTransform.iso2Screen(negYPos);

        GL.Color(col);
        GL.Vertex(v0);
        GL.Vertex(v1);

        GL.Vertex(v1);
        GL.Vertex(v2);

        GL.Vertex(v2);
        GL.Vertex(v3);

        GL.Vertex(v3);
        GL.Vertex(v0);

        if ((dirCode & (int)World.GridCode.PartialNegX) > 0)
        {
            GL.Vertex(yPos);
            GL.Vertex(negXPos);
        }

        if ((dirCode & (int)World.GridCode.PartialNegY) > 0)
        {
            GL.Vertex(yPos);
            GL.Vertex(xPos);
        }

        if ((dirCode & (int)World.GridCode.PartialPosX) > 0)
        {
            GL.Vertex(yPos);
            GL.Vertex(origin);
        }

        if ((dirCode & (int)World.GridCode.PartialPosY) > 0)
        {
            GL.Vertex(yPos);
            GL.Vertex(negYPos);
        }
    }

    //gameCenter is the bottom-left position of the object
    public void SetCodesInArea(Vector3 gameCenter, Vector3 size, World.GridCode code, bool onOff)
    {
        // Applies code to the cells from GetEntityExtents, which treats gameCenter as the centre
        // of size; cells off the grid are skipped by SetCode.
        int startx, endx, starty, endy;
        GetEntityExtents(gameCenter, size, out startx, out endx, out starty, out endy);
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                SetCode(i, j, code, onOff);
            }
        }
    }

    /// <summary>
    /// weight is how much each covered cell's count rises or falls.
    /// </summary>
    public void ProcessTroopZones(EntityController ec, Vector3 size, bool onOff, int weight)
    {
        SetNoTroopZoneInArea(ec.isobody.position, size, onOff, weight);
    }

    // legacy call
    public void ProcessTroopZones(EntityController ec, Vector3 size, bool onOff)
    {
        SetNoTroopZoneInArea(ec.isobody.position, size, onOff, 1);
    }

    // legacy call
    private void SetNoTroopZoneInArea(Vector3 gameCenter, Vector3 size, bool onOff)
    {
        SetNoTroopZoneInArea(gameCenter, size, onOff, 1);
    }

    /// <summary>
    /// Cells keep a reference count, so overlapping zones stay active until every source has
    /// released them. The code bit and the active list change only on the transitions. Any
    /// weight that raises the count from 0 to above 0 makes the cell active. The count does not go
    /// below 0.
    /// </summary>
    private void SetNoTroopZoneInArea(Vector3 gameCenter, Vector3 size, bool onOff, int weight)
    {
        // Example: two overlapping buildings each add 1, so a shared cell reaches 2; releasing one
        // leaves 1 and the cell stays active, and releasing the other brings it to 0 and removes
        // it from the list.
        int startx, endx, starty, endy;
        GetEntityExtents(gameCenter, size, out startx, out endx, out starty, out endy);
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                if (!IsValid(i, j))
                {
                    continue;
                }

                if (onOff)
                {
                    int previousCount = m_gridData[i, j].NoTroopZoneCount;
                    m_gridData[i, j].NoTroopZoneCount += weight;

                    // 0 (off) -> above 0 (on)
                    if (previousCount <= 0 && m_gridData[i, j].NoTroopZoneCount > 0)
                    {
                        m_activeNoTroopCells.Add(ConvertXYToIndex(i, j));
                        SetCode(i, j, World.GridCode.NoTroopZone, true);
                    }
                }
                else
                {
                    // Because of the clamp, releasing an area never raised leaves counts at 0. The
                    // cell still takes the branch below, where List.Remove finds nothing and
                    // SetCode clears an already clear bit but bumps the change counter.
                    m_gridData[i, j].NoTroopZoneCount = Math.Max(0, m_gridData[i, j].NoTroopZoneCount - weight);

                    // 1 (on) -> 0 (off)
                    if (m_gridData[i, j].NoTroopZoneCount <= 0)
                    {
                        // List.Remove searches the active cells linearly.
                        m_activeNoTroopCells.Remove(ConvertXYToIndex(i, j));
                        SetCode(i, j, World.GridCode.NoTroopZone, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks the footprint's border cells PartialBlocked, with a direction bit for each side they
    /// lie on; interior cells get nothing. Example: cells 32 to 34 by 10 to 11 give (32, 10) NegX
    /// and NegY, (33, 10) NegY and (33, 11) PosY, while a one-column footprint gets both NegX and
    /// PosX on each cell.
    /// </summary>
    private void SetOuterPartialCodesInArea(Vector3 gameCenter, Vector3 size)
    {
        int startx, endx, starty, endy;
        GetEntityExtents(gameCenter, size, out startx, out endx, out starty, out endy);
        // A one-cell footprint stays plainly Blocked with no partial codes.
        if (startx == endx && starty == endy)
        {
            return;
        }
        for (int j = starty; j <= endy; j++)
        {
            for (int i = startx; i <= endx; i++)
            {
                //if this is the border of our area, then herein lies a partial block!
                if (i == startx)
                {
                    SetCode(i, j, World.GridCode.PartialBlocked, true);
                    SetCode(i, j, World.GridCode.PartialNegX, true);
                }
                if (j == starty)
                {
                    SetCode(i, j, World.GridCode.PartialBlocked, true);
                    SetCode(i, j, World.GridCode.PartialNegY, true);
                }
                if (i == endx)
                {
                    SetCode(i, j, World.GridCode.PartialBlocked, true);
                    SetCode(i, j, World.GridCode.PartialPosX, true);
                }
                if (j == endy)
                {
                    SetCode(i, j, World.GridCode.PartialBlocked, true);
                    SetCode(i, j, World.GridCode.PartialPosY, true);
                }
            }
        }
    }

    /// <summary>
    /// Row-major index y * width + x; with width 60, (5, 2) gives 125. The ushort cast wraps once
    /// the index exceeds 65535.
    /// </summary>
    private ushort ConvertXYToIndex(int x, int y)
    {
        return (ushort)(y * m_width + x);
    }

    /// <summary>
    /// Gives the screen corners of cell x, y. It moves to the cell edges, subtracts m_worldOffset
    /// to reach centred coordinates, projects with iso2Screen and forces z to zToUse; before
    /// projection the corners are (x, y), (x + 1, y), (x + 1, y + 1) and (x, y + 1).
    /// </summary>
    public Vector3[] ConvertWorldXYToRenderQuad(int x, int y, float zToUse)
    {
        Vector3 offset = new Vector3(0.5f, 0.5f, 0.0f);
        Vector3 v0 = new Vector3(x, y, 0) - offset - m_worldOffset;
        Vector3 v1 = new Vector3(x + 1, y, 0) - offset - m_worldOffset;
        Vector3 v2 = new Vector3(x + 1, y + 1, 0) - offset - m_worldOffset;
        Vector3 v3 = new Vector3(x, y + 1, 0) - offset - m_worldOffset;
        Vector3[] coords = new Vector3[4];
        coords[0] = IsoTransform.iso2Screen(v0);
        coords[1] = IsoTransform.iso2Screen(v1);
        coords[2] = IsoTransform.iso2Screen(v2);
        coords[3] = IsoTransform.iso2Screen(v3);
        coords[0].z = zToUse;
        coords[1].z = zToUse;
        coords[2].z = zToUse;
        coords[3].z = zToUse;
        return coords;
    }

    /// <summary>
    /// Inverse of ConvertXYToIndex: 125 on a 60-wide grid gives x 5 and y 2.
    /// </summary>
    public void ConvertIndexToXY(int index, out int x, out int y)
    {
        x = index % m_width;
        y = index / m_width;
    }

    /// <summary>
    /// Compare with a saved value to detect any SetCode, Init or Reset since it was read.
    /// </summary>
    public int GetGridCodeChangeCount()
    {
        return m_gridCodeChangeCount;
    }
}
