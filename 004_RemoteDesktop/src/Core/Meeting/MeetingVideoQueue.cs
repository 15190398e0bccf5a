/*
 * Runs one decode loop per participant slot, started by that slot's first frame and fed through
 * its own single-reader channel. Receive and Clear share the slot table under a lock, while each
 * loop alone owns its decoder and key-frame state. A gap in sequence numbers, a decode failure or
 * a backlog drops frames until the next key frame and asks for a throttled resync.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// Toplantıdaki her katılımcının video karelerini geliş sırasıyla, katılımcıya ayrılmış bir
/// döngüde çözer.
///
/// Sıra numarası atlanırsa, çözücü hata verirse ya da kuyruk <see cref="MaxBacklog"/>'u aşarsa
/// bir sonraki anahtar kareye kadar kareler atılır ve en fazla <see cref="SyncIntervalMs"/>
/// aralıkla eşitleme istenir.
/// </summary>
public sealed class MeetingVideoQueue : System.IDisposable
{
    const int MaxBacklog = 30;
    const int SyncIntervalMs = 1000;

    private sealed class Stream
    {
        /// <summary>
        /// Frames written but not yet read; raised before the write, lowered on each read or when a
        /// write fails.
        /// </summary>
        public int Pending;
        public readonly Channel<MeetingVideo> Queue =
            Channel.CreateUnbounded<MeetingVideo>(new UnboundedChannelOptions { SingleReader = true });
        public readonly CancellationTokenSource Cts = new();
        /// <summary>
        /// Starts far in the past, so the first Sync fires at once, and halving keeps the
        /// subtraction from overflowing.
        /// </summary>
        public long LastSyncMs = long.MinValue / 2;
    }

    public interface IDecoder : System.IDisposable
    {
        void Decode(MeetingVideo video, System.Threading.CancellationToken ct);
    }

    readonly System.Action<int> _requestSync;
    readonly System.Func<int, MeetingVideo, IDecoder> _createDecoder;
    readonly System.Action<int> _ended;
    readonly Dictionary<int, Stream> _streams = new();
    readonly object _gate = new();
    readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    bool _disposed;
    public string? Problem { get; private set; }

    public MeetingVideoQueue(
        System.Action<int> requestSync,
        System.Func<int, MeetingVideo, IDecoder> createDecoder,
        System.Action<int> ended)
    {
        _requestSync = requestSync;
        _createDecoder = createDecoder;
        _ended = ended;
    }

    public void Receive(int slot, MeetingVideo video)
    {
        Stream stream;
        lock (_gate)
        {
            if (_disposed) return;
            if (!_streams.TryGetValue(slot, out var existing))
            {
                existing = new Stream();
                _streams[slot] = existing;
                var started = existing;
                Task.Run(() => DecodeLoopAsync(slot, started));
            }
            stream = existing;
        }
        Interlocked.Increment(ref stream.Pending);
        // Fails once Clear has completed the writer, which can happen after the lock is left, so
        // the count is undone.
        if (!stream.Queue.Writer.TryWrite(video))
            Interlocked.Decrement(ref stream.Pending);
    }

    public void Clear(int slot)
    {
        Stream? stream;
        lock (_gate)
            _streams.Remove(slot, out stream);
        if (stream is null) return;
        // Cancelling makes the loop quit without decoding what is still queued; it then reports
        // its end through the ended callback.
        stream.Queue.Writer.TryComplete();
        stream.Cts.Cancel();
    }

    async Task DecodeLoopAsync(int slot, Stream stream)
    {
        IDecoder? decoder = null;
        uint expected = 0;
        bool waitingKey = true;
        try
        {
            await foreach (var video in stream.Queue.Reader.ReadAllAsync(stream.Cts.Token).ConfigureAwait(false))
            {
                // Example: if 31 frames remain after this read, the whole queue is discarded, this
                // frame included, and decoding resumes at a key frame.
                if (Interlocked.Decrement(ref stream.Pending) > MaxBacklog)
                {
                    while (stream.Queue.Reader.TryRead(out _))
                        Interlocked.Decrement(ref stream.Pending);
                    waitingKey = true;
                    Sync(slot, stream);
                    continue;
                }

                // Example: after 5 and 6, frame 8 misses the expected 7, so decoding waits for a
                // key frame; expected always follows the frame just seen.
                if (!waitingKey && video.Sequence != expected) waitingKey = true;
                expected = video.Sequence + 1;
                // Because waitingKey starts true, a slot's first decoded frame is a key frame, and
                // that frame is the one given to createDecoder.
                if (waitingKey)
                {
                    if (!video.KeyFrame)
                    {
                        Sync(slot, stream);
                        continue;
                    }
                    waitingKey = false;
                }

                try
                {
                    decoder ??= _createDecoder(slot, video);
                    decoder.Decode(video, stream.Cts.Token);
                }
                catch (System.OperationCanceledException) when (stream.Cts.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    // Any other failure drops the decoder, so a new one is built from the next key
                    // frame.
                    decoder?.Dispose();
                    decoder = null;
                    waitingKey = true;
                    Sync(slot, stream);
                }
            }
        }
        catch (System.OperationCanceledException)
        {
        }
        catch (System.Exception ex)
        {
            Problem = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            decoder?.Dispose();
            _ended(slot);
        }
    }

    void Sync(int slot, Stream stream)
    {
        long now = _clock.ElapsedMilliseconds;
        // Example: requests at 0 ms and 400 ms send only the first; one at 1000 ms goes out again.
        if (now - stream.LastSyncMs < SyncIntervalMs) return;
        stream.LastSyncMs = now;
        _requestSync(slot);
    }

    public void Dispose()
    {
        int[] slots;
        lock (_gate)
        {
            _disposed = true;
            slots = System.Linq.Enumerable.ToArray(_streams.Keys);
        }
        foreach (var slot in slots)
            Clear(slot);
    }
}
