/*
 * Runs queued actions on a fixed set of ThreadPoolThread workers. Enqueue adds to a shared queue.
 * After Start, a single dispatcher thread repeatedly hands the head of that queue to the first
 * idle worker. Every access to the queue goes through LOCK. Terminate and Dispose only clear
 * Alive; the dispatcher sees this on its next pass, terminates every worker and drops its
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class CALLALIOThreadPool : IDisposable
{
	public CALLALIOThreadPool(int maxThreads = -1)
	{
		// A negative count means one worker per processor, and 0 is raised to 1, so maxThreads 0
		// gives a single worker.
		maxThreads = Mathf.Clamp((maxThreads >= 0) ? maxThreads : Environment.ProcessorCount, 1, int.MaxValue);
		this.actions = new Queue<Action>();
		this.pool = new List<ThreadPoolThread>(maxThreads);
		for (int i = 0; i < maxThreads; i++)
		{
			this.pool.Add(new ThreadPoolThread());
		}
	}

	public bool Alive { get; private set; }

	/// <summary>
	/// True while work is still queued or any worker has work of its own; false once the pool is no
	/// longer alive.
	/// </summary>
	public bool Busy
	{
		get
		{
			object locker = this.LOCK;
			bool result;
			lock (locker)
			{
				if (this.Alive && this.pool != null && this.actions != null)
				{
					if (this.actions.Count > 0)
					{
						result = true;
					}
					else
					{
						foreach (ThreadPoolThread threadPoolThread in this.pool)
						{
							if (!threadPoolThread.Available)
							{
								return true;
							}
						}
						result = false;
					}
				}
				else
				{
					result = false;
				}
			}
			return result;
		}
	}

	public void Enqueue(Action action)
	{
		object locker = this.LOCK;
		lock (locker)
		{
			this.actions.Enqueue(action);
		}
	}

	public void Start()
	{
		if (this.worker != null)
		{
			return;
		}
		this.Alive = true;
		this.worker = new Thread(delegate()
		{
			while (this.Alive)
			{
				object locker = this.LOCK;
				lock (locker)
				{
					if (this.actions.Count > 0)
					{
						foreach (ThreadPoolThread threadPoolThread in this.pool)
						{
							if (threadPoolThread.Available)
							{
								// At most one action moves per pass, and only when some worker is
								// idle; otherwise it stays queued for a later pass.
								Action action = this.actions.Dequeue();
								threadPoolThread.Enqueue(action);
								break;
							}
						}
					}
				}
				Thread.Sleep(0);
			}
			this.DisposeInternal();
		});
		this.worker.Start();
	}

	public void Terminate()
	{
		this.Alive = false;
	}

	/// <summary>
	/// Polls Busy every intervalCycle milliseconds, at least 1, until the pool is idle or stopped.
	/// </summary>
	public void Wait(int intervalCycle = 100)
	{
		intervalCycle = Mathf.Clamp(intervalCycle, 1, int.MaxValue);
		while (this.Busy)
		{
			Thread.Sleep(intervalCycle);
		}
	}

	public void Dispose()
	{
		this.Alive = false;
	}

	private void DisposeInternal()
	{
		object locker = this.LOCK;
		lock (locker)
		{
			this.Alive = false;
			foreach (ThreadPoolThread threadPoolThread in this.pool)
			{
				threadPoolThread.Terminate();
			}
			this.pool = null;
			this.actions = null;
			this.worker = null;
			Main.GCForAssets();
		}
	}

	private List<ThreadPoolThread> pool;

	private Thread worker;

	private Queue<Action> actions;

	private readonly object LOCK = new object();
}
