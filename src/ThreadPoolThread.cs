/*
 * A single worker that runs its queued actions in order on its own thread, which is created on the
 * first Enqueue. Terminate and Dispose clear Alive; the loop then exits after its current action
 * and drops the queue and the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class ThreadPoolThread : IDisposable
{
	public ThreadPoolThread()
	{
		this.Alive = false;
	}

	public bool Available
	{
		get
		{
			object locker = this.LOCK;
			bool result;
			lock (locker)
			{
				// Idle means no action is running and nothing is queued. The running action is
				// cleared only after it returns, so a worker in the middle of an action counts as
				// busy.
				result = (this.action == null && (this.actions == null || this.actions.Count == 0));
			}
			return result;
		}
	}

	public bool Alive { get; private set; }

	public void Enqueue(Action action)
	{
		if (this.actions == null)
		{
			this.actions = new Queue<Action>();
		}
		object locker = this.LOCK;
		lock (locker)
		{
			this.actions.Enqueue(action);
		}
		this.DelayedExecution();
	}

	private void DelayedExecution()
	{
		if (this.thread != null)
		{
			return;
		}
		this.thread = new Thread(delegate()
		{
			this.Alive = true;
			while (this.Alive)
			{
				object locker = this.LOCK;
				lock (locker)
				{
					if (this.actions.Count > 0)
					{
						// Only one action is taken per pass, and it runs outside the lock, so
						// Enqueue and Available are not blocked while it runs.
						this.action = this.actions.Dequeue();
					}
				}
				if (this.action != null)
				{
					this.action.Invoke();
					object locker2 = this.LOCK;
					lock (locker2)
					{
						this.action = null;
					}
				}
				Thread.Sleep(0);
			}
			this.DisposeInternal();
		});
		this.thread.Start();
	}

	public void Dispose()
	{
		this.Alive = false;
	}

	public void Terminate()
	{
		this.Alive = false;
	}

	private void DisposeInternal()
	{
		object locker = this.LOCK;
		lock (locker)
		{
			this.Alive = false;
			this.actions = null;
			this.action = null;
			this.thread = null;
		}
		Main.GCForAssets();
	}

	private Thread thread;

	private Queue<Action> actions;

	private Action action;

	private readonly object LOCK = new object();
}
