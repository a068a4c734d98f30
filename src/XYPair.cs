/// <summary>
/// A cell of the pathing grid, in grid indices; positionEvent tells the follower how to place the
/// waypoint in the cell (PartialBlock: pushed toward the open side of a building's edge cell).
/// </summary>
public class XYPair
{
	public XYPair(int x, int y)
	{
		this.x = x;
		this.y = y;
		this.positionEvent = XYPair.PositionEvent.None;
	}

	public int x;

	public int y;

	public XYPair.PositionEvent positionEvent;

	public enum PositionEvent
	{
		None,
		PartialBlock
	}
}
