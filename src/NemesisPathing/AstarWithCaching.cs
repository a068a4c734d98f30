using System;
using System.Collections.Generic;

namespace NemesisPathing
{
	/// <summary>
	/// Front of the shared pather. Results are cached by start, goal, evaluator and option values
	/// for as long as the world's grid codes stay unchanged (World.GetGridCodeChangeCount), and
	/// until ClearCache. Callbacks get a path owned by this class: read it during the call, don't
	/// keep or release it.
	/// </summary>
	public class AstarWithCaching
	{
		public AstarWithCaching(Astar astar)
		{
			this.m_astar = astar;
			this.m_cache = new Dictionary<(int, int, int, int, IPathCostEvaluator, bool, bool, bool, int, int, int), Path>();
			this.m_toRelease = new List<Path>();
		}

		public Astar GetAstar()
		{
			return this.m_astar;
		}

		public void FindPath(int fromX, int fromY, int toX, int toY, Action<Path> callback, EntityController ec, IPathCostEvaluator evaluator, AStarQueryOptions options)
		{
			this.Find(fromX, fromY, toX, toY, callback, evaluator, options, false);
		}

		/// <summary>
		/// Like FindPath, but a search that is not cached runs to the end before this returns.
		/// </summary>
		public void FindPathImmed(int fromX, int fromY, int toX, int toY, Action<Path> callback, EntityController ec, IPathCostEvaluator evaluator, AStarQueryOptions options)
		{
			this.Find(fromX, fromY, toX, toY, callback, evaluator, options, true);
		}

		/// <summary>
		/// Paths being handed to a callback right now are released once the callback returns.
		/// </summary>
		public void ClearCache()
		{
			this.m_toRelease.AddRange(this.m_cache.Values);
			this.m_cache.Clear();
			this.ReleaseDropped();
		}

		private void Find(int fromX, int fromY, int toX, int toY, Action<Path> callback, IPathCostEvaluator evaluator, AStarQueryOptions options, bool immediate)
		{
			World world = this.m_astar.GetWorld();
			if (world.GetGridCodeChangeCount() != this.m_changeCount || this.m_cache.Count >= AstarWithCaching.MAX_CACHED_PATHS)
			{
				this.ClearCache();
				this.m_changeCount = world.GetGridCodeChangeCount();
			}
			var key = (fromX, fromY, toX, toY, evaluator, options.ComputePartialPath, options.AllowPathingThroughWalls, options.AllowPathingThroughBuildings, options.AllowedDistanceFromTarget, options.MaxSearchRadius, options.MaxNodesToSearch);
			Path cached;
			if (this.m_cache.TryGetValue(key, out cached))
			{
				this.Deliver(cached, callback);
				return;
			}
			this.m_astar.FindPath(fromX, fromY, toX, toY, evaluator, options, immediate, delegate(AStarQueryContext context)
			{
				Path path = context.m_path;
				context.m_path = null;
				this.m_astar.CloseQuery(context);
				// A search that spanned frames may have seen the grid change; its result is used once.
				if (world.GetGridCodeChangeCount() == this.m_changeCount && !this.m_cache.ContainsKey(key))
				{
					this.m_cache[key] = path;
				}
				else
				{
					this.m_toRelease.Add(path);
				}
				this.Deliver(path, callback);
			});
		}

		private void Deliver(Path path, Action<Path> callback)
		{
			this.m_delivering++;
			try
			{
				callback(path);
			}
			finally
			{
				this.m_delivering--;
				this.ReleaseDropped();
			}
		}

		private void ReleaseDropped()
		{
			if (this.m_delivering > 0)
			{
				return;
			}
			foreach (Path path in this.m_toRelease)
			{
				path.Release();
			}
			this.m_toRelease.Clear();
		}

		private const int MAX_CACHED_PATHS = 2000;

		private Astar m_astar;

		private Dictionary<(int, int, int, int, IPathCostEvaluator, bool, bool, bool, int, int, int), Path> m_cache;

		private List<Path> m_toRelease;

		private int m_changeCount = -1;

		private int m_delivering;
	}
}
