namespace RemoteDesktop.Shared.Threading;

/// <summary>
/// Latest-value-wins background consumer — a bounded queue of ONE.
///
/// Posting a value supersedes whatever is still waiting. A short burst collapses into at
/// most one running handler plus the newest posted value. There is deliberately no
/// unbounded queue.
///
/// An update arriving while a handler is in flight merely replaces the stored value. It
/// never blocks a poster and never spawns a second handler.
///
/// Thread-safe: <see cref="Post"/> may be called from any thread. The handler is invoked
/// on pool threads, never concurrently and never with an exception escape. A handler
/// exception is handed to the supplied error callback; with no callback it is ignored.
/// </summary>
public sealed class LatestValuePump<T> where T : class
{
    private readonly Func<T, Task> _process;
    private readonly Action<Exception>? _onError;
    private T? _latest;
    private int _running;
    private long _superseded;
    private long _processed;

    public LatestValuePump(Func<T, Task> process, Action<Exception>? onError = null)
    {
        _process = process ?? throw new ArgumentNullException(nameof(process));
        _onError = onError;
    }

    /// <summary>Posts superseded before the running handler reached them (scheduler diagnostics).</summary>
    public long SupersededCount => Interlocked.Read(ref _superseded);

    /// <summary>Handler invocations started so far.</summary>
    public long ProcessedCount => Interlocked.Read(ref _processed);

    /// <summary>Replace the stored value; starts a handler only if none is running.</summary>
    public void Post(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A non-null previous value means a post was overwritten before the handler took it.
        if (Interlocked.Exchange(ref _latest, value) is not null)
            Interlocked.Increment(ref _superseded);
        TryStart();
    }

    /// <summary>Drop any stored value (e.g. on a connection teardown). The handler finishes naturally.</summary>
    public void Clear() => Interlocked.Exchange(ref _latest, null);

    private void TryStart()
    {
        // Only the caller that flips running from 0 to 1 starts a loop, so at most one handler
        // runs at a time.
        if (Interlocked.CompareExchange(ref _running, 1, 0) == 0)
            _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        try
        {
            for (;;)
            {
                // Taking and clearing the value together means each posted value is handled at
                // most once.
                var value = Interlocked.Exchange(ref _latest, null);
                if (value is null) break;
                // The count increases before the handler runs, so it includes handlers that later
                // throw.
                Interlocked.Increment(ref _processed);
                try { await _process(value).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    try { _onError?.Invoke(ex); }
                    catch { /* the callback must not defeat the consumer */ }
                }
            }
        }
        finally
        {
            // Running is cleared before the re-check; in the other order a Post landing between
            // them would see the pump busy and its value would sit unhandled.
            Interlocked.Exchange(ref _running, 0);
            // A Post that raced our exit restarted on its own (CAS above); a Post that won
            // the exchange last re-checks here so its value is never stranded.
            if (Volatile.Read(ref _latest) is not null) TryStart();
        }
    }
}
