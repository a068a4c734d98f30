using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
///     Implements a priority queue data structure.
///     Internally uses Dictionary&lt;T1, TPriorityQueueItem&lt;T1, T2&gt;&gt; for fast searching.
/// </summary>
/// <typeparam name="T1">The generic type of the items to be queued</typeparam>
/// <typeparam name="T2">
///     The generic type of the queue items priority.
///     Must be of IComparable
/// </typeparam>
public class PriorityQueue<T1, T2> : IEnumerable<T1> where T2 : System.IComparable
{
    /// <summary>
    ///     Initializes the  data structure.
    /// </summary>
    public PriorityQueue() 
    {
		// _items holds the ordering and _dictionary gives lookups by item; every add and remove
		// must update both.
		_items = new List<PriorityQueueItem<T1, T2>>();
		_dictionary = new Dictionary<T1, PriorityQueueItem<T1, T2>>();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    ///     Gets the number of items in the queue.
    /// </summary>
    public int Count
    {
        get { return _items.Count; }
    }
    
    /// <summary>
    ///     Gets if the queue is empty (has Count of 0).
    /// </summary>
    public bool Empty
    {
        get { return Count == 0; }
    }

    /// <summary>
    /// gets and enumerator that returns the priority queue items in order.
    /// </summary>
    public IEnumerator<T1> GetEnumerator()
    {
        // Sorts before enumerating; the enumerator works on a copy, so later queue changes do not
        // affect it.
        LazySort();
        return new PriorityQueueItemEnumerator<T1, T2>(_items);
    }

    /// <summary>
    ///     Returns the next item in the queue without removing it.
    /// </summary>
    /// <returns>
    ///     The next item in the queue.
    /// </returns>
    public T1 Peek()
    {
        LazySort();
        // An empty queue returns default(T1) instead of throwing, so a null result cannot be told
        // apart from a stored default.
        try
        {
            return _items[0].Item;
        }
        catch (System.ArgumentOutOfRangeException)
        {
            return default(T1);
        }
    }

    /// <summary>
    ///     Enqueues an item to the priority queue.
    /// </summary>
    /// <param name="item">The object to enqueue.</param>
    /// <param name="priority">The priority in the queue for the object. A lower value is a higher priority.</param>
    public void Enqueue(T1 item, T2 priority)
    {
        // Default values are rejected because default(T1) is the "empty" result of Peek and
        // Dequeue.
        if(object.Equals(item, default(T1)))
        {
            throw new System.ArgumentNullException();
        }

        var newItem = new PriorityQueueItem<T1, T2>(item, priority);
        _items.Add(newItem);
        // Throws on a duplicate item, but only after the entry has been added to _items, which
        // leaves the two collections out of step.
        _dictionary.Add(item, newItem);
        // Sorting is deferred until the next read, so several enqueues cost a single sort.
        _dirty = true;
    }


    /// <summary>
    ///     returns and removes the next item in the priority queue.
    /// </summary>
    /// <returns></returns>
    public T1 Dequeue()
    {
        LazySort();
        try
        {
            T1 item = _items[0].Item;
            // Removing the head shifts the whole list, so each dequeue takes time linear in Count.
            _items.RemoveAt(0);
            _dictionary.Remove(item);
            return item;
        }
        catch (System.ArgumentOutOfRangeException)
        {
            return default(T1);
        }
    }

    /// <summary>
    ///     Empties the entire queue.
    /// </summary>
    public void Clear()
    {
        // _dirty is left as is, which is harmless because an empty list sorts trivially.
        _items.Clear();
        _dictionary.Clear();
    }
    

    /// <summary>
    ///     Returns if the item is already in the queue.
    /// </summary>
    /// <param name="item">The item to look for in the queue.</param>
    /// <returns>If the queue contains the item.</returns>
    public bool Contains(T1 item)
    {
        if(object.Equals(item, default(T1)))
        {
            return false;
        }

        return _dictionary.ContainsKey(item);
    }

    /// <summary>
    ///     Removes an item from the queue.
    /// </summary>
    /// <param name="item">The item to remove.</param>
    public void Remove(T1 item)
    {
        if(object.Equals(item, default(T1)))
        {
            throw new System.ArgumentNullException();
        }
        if(!Contains(item))
        {
            throw new System.ArgumentException();
        }

        var sessionItem = _dictionary[item];
        // List.Remove matches by reference equality on the wrapper, so the exact stored entry is
        // removed.
        _items.Remove(sessionItem);
        _dictionary.Remove(item);
        _dirty = true;
    }

    /// <summary>
    ///     Updates the priority of the item in the queue.
    /// </summary>
    /// <param name="item">The item whos priority is to be updated.</param>
    /// <param name="priorty">The priority.</param>
    /// <remarks>
    ///     This implementation will throw an exception if the item is not already in the queue.
    ///     Use <see cref="Contains"/> to determine if an item is alredy in the queue.
    /// </remarks>
    public void ChangePriority(T1 item, T2 priorty)
    {
        if (!Contains(item))
        {
            throw new System.ArgumentException();
        }
        // Remove followed by Enqueue puts the item back at the new priority and marks the list for
        // a resort.
        Remove(item);
        Enqueue(item, priorty);
    }

    /// <summary>
    ///     returns the priortiy of the item
    /// </summary>
    /// <param name="item">the item</param>
    /// <returns>the priority</returns>
    public T2 PriorityOf(T1 item)
    {
        if (object.Equals(item, default(T1)))
        {
            throw new System.ArgumentNullException();
        }
        if (!Contains(item))
        {
            throw new System.ArgumentException();
        }

        return _dictionary[item].Priority;
    }

    /// <summary>
    ///     performs a lazy, just in time sort user if the queue has become dirty.
    /// </summary>
    private void LazySort()
    {
        if(!_dirty)
        {
            return;
        }

        // The lowest priority value comes first; List.Sort is unstable, so items with equal
        // priorities have no guaranteed order.
        _items.Sort((x, y) => x.Priority.CompareTo(y.Priority));
        _dirty = false;
    }

#region private members

	private List<PriorityQueueItem<T1, T2>> _items;
	
	private Dictionary<T1, PriorityQueueItem<T1, T2>> _dictionary;
	
	private bool _dirty;
#endregion
}

/// <summary>
///     A simple DT to store the priority of the queue.
/// </summary>
/// <typeparam name="T1">The item stored in the queue</typeparam>
/// <typeparam name="T2">The priority of the item</typeparam>
internal class PriorityQueueItem<T1, T2>
{
    public PriorityQueueItem(T1 item, T2 priority)
    {
        Item = item;
        Priority = priority;
    }
    public T1 Item { get; private set; }
    public T2 Priority { get; private set; }
}

internal class PriorityQueueItemEnumerator<T1, T2> : IEnumerator<T1>
{
    List<PriorityQueueItem<T1, T2>> _priorityQueueItems;
    
    int _position = -1;

    public PriorityQueueItemEnumerator(IEnumerable<PriorityQueueItem<T1, T2>> priorityQueueItems)
    {
        // Takes a snapshot so the enumeration is unaffected by later changes to the queue.
        _priorityQueueItems = priorityQueueItems.ToList();
    }

    object IEnumerator.Current { get { return Current; } }

    public bool MoveNext()
    {
        _position++;
        return (_position < _priorityQueueItems.Count);
    }

    public void Reset()
    {
        _position = -1;
    }

    public T1 Current
    {
        get
        {
            try
            {
                // Before MoveNext or past the end, this throws InvalidOperationException, as
                // IEnumerator requires.
                return _priorityQueueItems.ElementAt(_position).Item;
            }
            catch (System.ArgumentOutOfRangeException)
            {
                throw new System.InvalidOperationException();
            }
        }
    }

    public void Dispose()
    {
        _priorityQueueItems = null;
    }
}
