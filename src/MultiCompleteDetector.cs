/*
 * Fires a callback once every counted task has completed. The callback runs when the two counts
 * match after Start, or inside Start itself if they already match, including when there are zero
 * tasks.
 */
using System;

public class MultiCompleteDetector
{
    int m_totalCount;
    int m_currentCount;
    Action m_OnComplete;
    bool m_started;

    public MultiCompleteDetector ()
    {
        m_totalCount = 0;
        m_currentCount = 0;
        m_started = false;
    }

    public void IncrementTotalCount ()
    {
        ++m_totalCount;
    }

    public void IncrementCompleteCount ()
    {
        ++m_currentCount;
        if (m_started && m_currentCount == m_totalCount)
            m_OnComplete();
    }

    public void Start (Action OnComplete)
    {
        m_OnComplete = OnComplete;
        m_started = true;

        if (m_totalCount == m_currentCount)
            m_OnComplete();
    }
}
