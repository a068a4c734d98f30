/*
 * Counts Increment calls up to a threshold under a lock, raising Incremented for each counted call
 * and running the completion action when the count first reaches the threshold. A threshold of
 * zero or less counts nothing and never completes.
 */
using System;

using UnityEngine;

public class IncrementedCallback
{
    private int m_threshold;
	private int m_counter;

    private Action m_onComplete;

	private object m_lock;

	public event EventHandler Incremented = delegate { };

	public IncrementedCallback(int threshold, Action onComplete)
	{
        m_threshold = threshold;
		m_onComplete = onComplete;

		m_counter = 0;
		m_lock = new object();
	}

	public int Count
	{
		get { return m_counter; }
	}

	public int Threshold
	{
		get { return m_threshold;}
	}

	public void Increment()
	{
		if (Count >= Threshold) return;
		lock (m_lock)
		{
			// The count is rechecked under the lock, since another thread may have reached the
			// threshold after the unlocked check.
			if (m_counter >= m_threshold) return;
			m_counter++;

			Incremented.Invoke(null, null);

			if (m_counter >= m_threshold) m_onComplete();
		}
	}
}
