using NemesisPathing;
using GridCode = World.GridCode;
using Pass = PathCostEvaluator.Pass;

/// <summary>
/// The shared cost evaluators, one per kind of walker, made once by StaticInit. Costs are per cell
/// entered: open ground 100 unless said otherwise, a building's inside 1500.
/// </summary>
public class PathEvaluatorMgr
{
	public static void StaticInit()
	{
		PathEvaluatorMgr.TroopEvaluator = PathEvaluatorMgr.Walker(true, false, 1000).If(GridCode.PartialBlocked, 110);
		PathEvaluatorMgr.TroopHomeEvaluator = PathEvaluatorMgr.Walker(false, true, 1000).If(GridCode.Road, 80).If(GridCode.Unplayable, 300).If(GridCode.PartialBlocked, 110);
		PathEvaluatorMgr.WallEvaluator = PathEvaluatorMgr.Line(100, 300);
		PathEvaluatorMgr.WallSmashEvaluator = PathEvaluatorMgr.Walker(true, false, 150).If(GridCode.PartialBlocked, 110);
		PathEvaluatorMgr.DefenderEvaluator = PathEvaluatorMgr.Walker(true, true, 1000).If(GridCode.PartialBlocked, 110);
		PathEvaluatorMgr.EmissaryEvaluator = PathEvaluatorMgr.Walker(false, true, 1000).If(GridCode.Road, 90).If(GridCode.PartialBlocked, 110);
		PathEvaluatorMgr.FaunaEvaluator = new PathCostEvaluator(250, false, false).If(GridCode.Wall, 1000, Pass.Walls).If(Solid, 1500, Pass.Buildings, NotSolid).If(GridCode.Road | GridCode.PartialBlocked, 300).If(GridCode.Expansion | GridCode.Unplayable, 100);
		PathEvaluatorMgr.RoadEvaluator = PathEvaluatorMgr.Line(300, 100);
		PathEvaluatorMgr.TravelerEvaluator = PathEvaluatorMgr.Walker(false, true, 1000).If(GridCode.Road, 50).If(GridCode.PartialBlocked, 110);
	}

	/// <summary>
	/// Troops and other walkers: gates cost 100 for those who open them, closed walls wallCost
	/// (-1 unless let through walls); a building's inside 1500 (-1 unless let through buildings).
	/// </summary>
	private static PathCostEvaluator Walker(bool throughWalls, bool opensGates, int wallCost)
	{
		PathCostEvaluator evaluator = new PathCostEvaluator(100, throughWalls, true);
		if (opensGates)
		{
			evaluator.If(GridCode.Gate, 100);
		}
		return evaluator.If(GridCode.Wall, wallCost, Pass.Walls, GridCode.OpenGate).If(Solid, 1500, Pass.Buildings, NotSolid);
	}

	/// <summary>
	/// A dragged line of walls or roads: side steps only, since both join only to their four
	/// neighbours. Cells the drag passed over (Traced) cost 90, so the line follows the finger;
	/// buildings, footprint edges, unbought land and the border cannot take a piece.
	/// </summary>
	private static PathCostEvaluator Line(int wallCost, int roadCost)
	{
		return new PathCostEvaluator(100, true, false, false).If(GridCode.Unplayable | GridCode.Expansion, -1).If(GridCode.Wall, wallCost, Pass.Walls).If(GridCode.Road, roadCost).If(GridCode.Blocked | GridCode.PartialBlocked | GridCode.StartBuilding, 1500, Pass.Buildings).If(GridCode.Traced, 90);
	}

	/// <summary>
	/// A cell inside a building, path blocker or building site: blocked or being built, and neither
	/// the partly blocked edge of a footprint, a road, nor a wall.
	/// </summary>
	public static bool IsSolid(int codes)
	{
		return World.CheckCodeBit(codes, Solid) && !World.CheckCodeBit(codes, NotSolid);
	}

	private const GridCode Solid = GridCode.Blocked | GridCode.StartBuilding;

	private const GridCode NotSolid = GridCode.PartialBlocked | GridCode.Road | GridCode.Wall;

	/// <summary>
	/// Attacking troops: building edges 110. They may smash through closed walls (1000) and buildings
	/// when the way around is longer; the waypoint helper then reports what is in the way to attack.
	/// </summary>
	public static IPathCostEvaluator TroopEvaluator { get; private set; }

	/// <summary>
	/// Troops about their home town: gates open, roads 80, the border outside the playable area 300,
	/// edges 110; walls stop them, a building's inside does not (a target in a footprint stays reachable).
	/// </summary>
	public static IPathCostEvaluator TroopHomeEvaluator { get; private set; }

	/// <summary>
	/// Lays out walls: open ground and existing walls 100, roads 300 (both skipped when placed).
	/// </summary>
	public static IPathCostEvaluator WallEvaluator { get; private set; }

	/// <summary>
	/// Troops made to break walls: as TroopEvaluator, but a wall costs 150, so they run into walls.
	/// </summary>
	public static IPathCostEvaluator WallSmashEvaluator { get; private set; }

	/// <summary>
	/// Defending troops: as TroopEvaluator, but they open their own gates.
	/// </summary>
	public static IPathCostEvaluator DefenderEvaluator { get; private set; }

	/// <summary>
	/// Emissaries, their guards and the league boat, coming in from outside the playable area: gates
	/// open, roads 90, edges 110; walls stop them, a building's inside does not.
	/// </summary>
	public static IPathCostEvaluator EmissaryEvaluator { get; private set; }

	/// <summary>
	/// Wild animals: unbought land (Expansion) and the border 100, the town 250, its roads and
	/// building edges 300; walls, gates and buildings stop them.
	/// </summary>
	public static IPathCostEvaluator FaunaEvaluator { get; private set; }

	/// <summary>
	/// Lays out roads: open ground and existing roads 100, walls 300.
	/// </summary>
	public static IPathCostEvaluator RoadEvaluator { get; private set; }

	/// <summary>
	/// Caravans, and citizens (who start their pather without an evaluator): roads 50, so they keep
	/// to them; gates open, edges 110; walls stop them, a building's inside does not.
	/// </summary>
	public static IPathCostEvaluator TravelerEvaluator { get; private set; }
}
