/*
 * A thread-safe bounded FIFO buffer: Enqueue evicts the oldest items until there is room and then
 * appends, while DrainAll hands back everything in arrival order and empties it, all under one
 * lock.
 */
using System;
using System.Collections.Generic;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Drops the oldest pending items when full (standard backpressure policy).
/// </summary>
public sealed class PendingInputQueue<T>
{
    private readonly int _capacity;
    private readonly Queue<T> _queue = new();
    private readonly object _lock = new();

    public PendingInputQueue(int capacity = 256)
    {
        // A zero or negative capacity becomes 1, so the newest item is always kept.
        _capacity = Math.Max(1, capacity);
    }

    public int Count
    {
        get
        {
            lock (_lock)
                return _queue.Count;
        }
    }

    /// <returns>true if an item was dropped to make room.</returns>
    public bool Enqueue(T item)
    {
        lock (_lock)
        {
            var dropped = false;
            // With capacity 1 and one queued item, that item is evicted and Enqueue returns true.
            while (_queue.Count >= _capacity)
            {
                _queue.Dequeue();
                dropped = true;
            }

            _queue.Enqueue(item);
            return dropped;
        }
    }

    public List<T> DrainAll()
    {
        lock (_lock)
        {
            if (_queue.Count == 0)
                return new List<T>();
            // The copy keeps oldest-first order before the queue is cleared.
            var list = new List<T>(_queue);
            _queue.Clear();
            return list;
        }
    }
}
