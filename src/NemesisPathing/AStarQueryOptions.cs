/*
 * Search settings for an A* query. A new instance asks for a full path only, refuses walls and
 * buildings, requires reaching the target exactly, and sets the radius and node limits to
 * int.MaxValue.
 */
namespace NemesisPathing
{
	public class AStarQueryOptions
	{
		public AStarQueryOptions()
		{
			this.ComputePartialPath = false;
			this.AllowPathingThroughWalls = false;
			this.AllowPathingThroughBuildings = false;
			this.ShowDebug = false;
			this.MaxSearchRadius = int.MaxValue;
			this.MaxNodesToSearch = int.MaxValue;
			this.AllowedDistanceFromTarget = 0;
		}

		/// <summary>
		/// Copies every field; a field added to the class must be added here too, or copies will
		/// keep its default.
		/// </summary>
		public void CopyFrom(AStarQueryOptions options)
		{
			this.ComputePartialPath = options.ComputePartialPath;
			this.AllowPathingThroughWalls = options.AllowPathingThroughWalls;
			this.AllowPathingThroughBuildings = options.AllowPathingThroughBuildings;
			this.ShowDebug = options.ShowDebug;
			this.MaxSearchRadius = options.MaxSearchRadius;
			this.MaxNodesToSearch = options.MaxNodesToSearch;
			this.AllowedDistanceFromTarget = options.AllowedDistanceFromTarget;
		}

		public bool ComputePartialPath;

		public bool AllowPathingThroughWalls;

		public bool AllowPathingThroughBuildings;

		public bool ShowDebug;

		public int AllowedDistanceFromTarget;

		public int MaxSearchRadius;

		public int MaxNodesToSearch;
	}
}
