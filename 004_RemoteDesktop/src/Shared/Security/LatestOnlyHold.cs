namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Holds at most one pending value; a later <see cref="Hold"/> replaces the
/// earlier one.
/// </summary>
public sealed class LatestOnlyHold<T> where T : class
{
    private readonly object _gate = new();
    private T? _pending;

    public void Hold(T value)
    {
        lock (_gate)
        {
            _pending = value;
        }
    }

    /// <summary>Returns the held value (if any) and clears the hold.</summary>
    public T? Take()
    {
        lock (_gate)
        {
            T? held = _pending;
            _pending = null;
            return held;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _pending = null;
        }
    }

    public bool HasValue
    {
        get
        {
            lock (_gate)
            {
                return _pending != null;
            }
        }
    }
}
