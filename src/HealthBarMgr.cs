/*
 * Limits how many health bars are on screen at once by keeping each HealthBarHelper in one of two
 * priority queues keyed by the time it last changed. Helpers raise static changed and hidden
 * events. The handlers either refresh the timestamp of a helper that is already queued, or admit a
 * new one: to the active queue with a pooled HealthBar while fewer than 40 are active, otherwise
 * to the inactive queue, hidden. Each FixedUpdate drops entries at least 3.75 seconds old from
 * both queues, then promotes inactive helpers into the freed active slots. Init creates the queues
 * and subscribes the handlers, so it must run before any event arrives; FixedUpdate does nothing
 * until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HealthBarMgr
{
    bool m_isInitialized = false;
    bool m_isInitializing = false;
    const bool PREPOPULATE_HEALTHBARS = false;

    private PriorityQueue<HealthBarHelper, DateTime> ActiveQueue { get; set; }
    private PriorityQueue<HealthBarHelper, DateTime> InactiveQueue { get; set; }
    private Queue<HealthBar> Pool { get; set; }

    /// <summary>
    /// The active-queue cap and the seconds since its last change after which an entry expires.
    /// </summary>
    const int MaximumDisplayedHealthBars = 40;
    const float DisplayTime = 3.75f;

    public HealthBarMgr() { }

    public bool IsInitialized() { return m_isInitialized; }

    public bool IsInitializing() { return m_isInitializing; }

    public void CancelInitializing() { m_isInitializing = false; }

    public void Init()
    {
        m_isInitializing = true;
        _Init();
    }

    private void _Init()
    {
        this.ActiveQueue = new PriorityQueue<HealthBarHelper, DateTime>();
        this.InactiveQueue = new PriorityQueue<HealthBarHelper, DateTime>();
        this.Pool = new Queue<HealthBar>(MaximumDisplayedHealthBars);

        HealthBarHelper.HealthBarHelperChanged += new EventHandler(HealthBarHelperChangedEventHandler);
        HealthBarHelper.HealthBarHelperHidden += new EventHandler(HealthBarHelperHiddenEventHandler);

        m_isInitialized = true;
    }

    private void HealthBarHelperChangedEventHandler(object sender, EventArgs args)
    {
        var healthBarHelper = sender as HealthBarHelper;
        var now = DateTime.Now;

        // A helper that is already tracked only has its timestamp refreshed, so it keeps its slot
        // and its display time restarts. Only an untracked helper is placed, and it goes active
        // only while fewer than 40 are active.
        if (ActiveQueue.Contains(healthBarHelper)) ActiveQueue.ChangePriority(healthBarHelper, now);
        else if (InactiveQueue.Contains(healthBarHelper)) InactiveQueue.ChangePriority(healthBarHelper, now);
        else if (ActiveQueue.Count < MaximumDisplayedHealthBars) AddHealthBarToActiveQueue(healthBarHelper, now);
        else AddHealthBarToInactiveQueue(healthBarHelper, now);
    }

    private void HealthBarHelperHiddenEventHandler(object sender, EventArgs args)
    {
        var healthBarHelper = sender as HealthBarHelper;
        // A priority of DateTime.MinValue makes the elapsed time huge, so the next FixedUpdate
        // hides and removes the helper. A helper in neither queue is hidden at once.
        if (ActiveQueue.Contains(healthBarHelper)) ActiveQueue.ChangePriority(healthBarHelper, DateTime.MinValue);
        else if (InactiveQueue.Contains(healthBarHelper)) InactiveQueue.ChangePriority(healthBarHelper, DateTime.MinValue);
        else healthBarHelper.Hide();
    }

    private void AddHealthBarToActiveQueue(HealthBarHelper healthBarHelper, DateTime time)
    {
        // The pool grows on demand: when it is empty a new bar is created, disabled and queued, so
        // the DequeuePool call below always has a bar to take.
        if (Pool.Count == 0)
        {
            var newHealthBar = HealthBar.InstantiateHealthBar();
            newHealthBar.Disable();
            Pool.Enqueue(newHealthBar);
        }

        ActiveQueue.Enqueue(healthBarHelper, time);
        healthBarHelper.HealthBar = DequeuePool();
        healthBarHelper.Show();
    }

    private void AddHealthBarToInactiveQueue(HealthBarHelper healthBarHelper, DateTime time)
    {
        InactiveQueue.Enqueue(healthBarHelper, time);
        healthBarHelper.Hide();
    }

    public void EnqueuePool(HealthBar healthBar)
    {
        Pool.Enqueue(healthBar);
    }

    private HealthBar DequeuePool()
    {
        var healthBar = Pool.Dequeue();
        return healthBar;
    }

    private void DequeueExpiredHealthBars(PriorityQueue<HealthBarHelper, DateTime> queue)
    {
        // Elapsed time is now minus the stored timestamp. An entry refreshed at time t expires on
        // the first fixed step at or after t + 3.75 s, and an entry set to MinValue expires on the
        // next step.
        foreach (var hbh in queue)
        {
            var elapsedTime = DateTime.Now - queue.PriorityOf(hbh);
            if (elapsedTime.TotalSeconds >= DisplayTime)
            {
                hbh.Hide();
                queue.Remove(hbh);
            }
        }
    }

    private void UpdateActiveHealthBars()
    {
        // Free slots are 40 minus the active count. With 37 active, up to 3 helpers are promoted,
        // stopping early once the inactive queue is empty. Each promoted helper gets a fresh
        // timestamp and so a full display time.
        for (int i = MaximumDisplayedHealthBars - ActiveQueue.Count; i > 0; i--)
        {
            if (InactiveQueue.Empty) return;

            AddHealthBarToActiveQueue(InactiveQueue.Dequeue(), DateTime.Now);
        }
    }

    public void FixedUpdate()
    {
        if (!m_isInitialized) return;

        // Expiry runs before promotion, so slots freed in this step are refilled in the same step.
        DequeueExpiredHealthBars(ActiveQueue);
        DequeueExpiredHealthBars(InactiveQueue);
        UpdateActiveHealthBars();
    }
}
