namespace NemesisPathing
{
	/// <summary>
	/// Prices the cells of the world grid for one kind of walker. Costs are per cell entered, with
	/// 100 for open ground (the grid's default cell cost); a diagonal step costs 1.41 times the cell.
	/// </summary>
	public interface IPathCostEvaluator
	{
		/// <summary>
		/// Sets this walker's defaults on fresh query options (passing through walls or buildings).
		/// </summary>
		void InitOptions(AStarQueryOptions options);

		/// <summary>
		/// The cost of entering a cell with these grid codes (see World.GridCode), or -1 when the
		/// cell cannot be entered.
		/// </summary>
		int GetCost(int codes, AStarQueryOptions options);

		/// <summary>
		/// The lowest cost GetCost ever returns; the search's distance estimate is built on it.
		/// </summary>
		int MinCost { get; }

		/// <summary>
		/// False for walkers that must keep to the four sides of a cell (wall and road lines).
		/// </summary>
		bool AllowDiagonals { get; }
	}
}
