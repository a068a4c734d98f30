/*
 * A plain data holder for a path query's blocking result and context.
 */
using NemesisPathing;

public class PathQueryData
{
	public bool isBlocked;

	public bool crossedWall;

	public EntityController wallObject;

	public AStarQueryContext context;
}
