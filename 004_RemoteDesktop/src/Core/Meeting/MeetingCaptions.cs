/*
 * Joins the segmenter, the caption service and the meeting session into one caption pipeline.
 * Microphone frames go into the segmenter under a lock; finished segments land in a small bounded
 * channel that a single background loop drains, transcribing each one and sending the text to the
 * room. Every caption, the local one included, goes through OnReceived, which shows it as is or
 * starts a translation into the viewer's current language. Captions being switched off flushes the
 * segmenter, and DisposeAsync unhooks the session events, ends the channel and waits for the loop.
 */
using System.Threading.Channels;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// Meeting captions on the client: segments the speaker's microphone into
/// sentences, hands them to the relay for transcription, and shows every
/// caption in the room — its own and everybody else's — in a language the
/// viewer can choose and change at any time without anything being re-sent.
///
/// Nothing here touches the network directly except the caption and translation
/// requests; delivery and display go through <see cref="MeetingSession"/>,
/// so this class stays free of the WebSocket and of the UI. <see cref="NoTranslation"/> as
/// the reading language means "show what was spoken".
/// </summary>
public sealed class MeetingCaptions : IAsyncDisposable
{
    public const string NoTranslation = "";

    private readonly MeetingSession _session;
    private readonly CaptionClient _client;
    private readonly Func<string> _spoken;
    private readonly Func<string> _reading;
    private readonly CaptionSegmenter _segmenter = new();
    /// <summary>
    /// Feed and Flush can arrive from the microphone thread and from the session's event at the
    /// same time, so both take this lock.
    /// </summary>
    private readonly object _feedGate = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// If transcription falls behind speech, at most four segments wait and the oldest is
    /// discarded, so TryWrite does not block the microphone thread.
    /// </summary>
    private readonly Channel<byte[]> _pending = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(4) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    private readonly Task _uploader;

    public MeetingCaptions(MeetingSession session, CaptionClient client,
        Func<string> spoken, Func<string> reading)
    {
        _session = session;
        _client = client;
        _spoken = spoken;
        _reading = reading;
        // Runs inside Feed while _feedGate is held, which is why it only queues and never awaits.
        _segmenter.Utterance += wav => _pending.Writer.TryWrite(wav);
        _session.CaptionReceived += OnReceived;
        _session.CaptionsChanged += OnCaptionsChanged;
        // Started at construction and kept until DisposeAsync cancels it.
        _uploader = Task.Run(UploadLoopAsync);
    }

    /// <summary>A caption to display — original or already translated into the viewer's language.</summary>
    public event Action<int, string>? Shown;

    /// <summary>A caption a user could act on (no quota, too long, unavailable…).</summary>
    public event Action<string>? Problem;

    /// <summary>One 20 ms microphone frame, including muted ones, so silence closes sentences.</summary>
    public void OnMicrophoneFrame(short[] frame)
    {
        // While captions are off, frames are not fed, so no segment opens.
        if (!_session.CaptionsOn) return;
        lock (_feedGate) _segmenter.Feed(frame);
    }

    /// <summary>Flushes the open sentence when capture stops, so its last words arrive.</summary>
    public void Flush()
    {
        lock (_feedGate) _segmenter.Flush();
    }

    private void OnCaptionsChanged()
    {
        // Captions switched off: anything still buffered is dropped, so a
        // sentence spoken while captions were off is never sent afterwards,
        // and the segment open when they went off is discarded.
        if (!_session.CaptionsOn) Flush();
    }

    private async Task UploadLoopAsync()
    {
        try
        {
            await foreach (var wav in _pending.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                var token = _session.CaptionToken;
                // Segments queued before captions went off, including the one Flush just closed,
                // are skipped here rather than sent.
                if (token is null || !_session.CaptionsOn) continue;
                // Read once, so the same language goes to the transcription request and to the
                // caption sent to the room.
                var spoken = _spoken();
                try
                {
                    var text = await _client.TranscribeAsync(token, wav, spoken, _cts.Token).ConfigureAwait(false);
                    if (text.Length == 0) continue;       // the provider heard nothing
                    // The own caption is shown only when SendCaption reports success, and it
                    // passes through OnReceived like anyone else's so it is translated too.
                    if (_session.SendCaption(spoken, text)) OnReceived(_session.MySlot, spoken, text);
                }
                catch (CaptionException ex) { Problem?.Invoke(ex.Code); }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The reader changes at any moment — caption history is stored as the
    /// original text plus its language, never as pre-translated text.
    /// </summary>
    private void OnReceived(int slot, string language, string text)
    {
        var reading = _reading();
        var token = _session.CaptionToken;
        // The reading language is looked up per caption, so a change applies to the next caption
        // that arrives. Without a token no translation can be asked for, so the original is shown.
        if (reading == NoTranslation || string.Equals(reading, language, StringComparison.OrdinalIgnoreCase) || token is null)
        {
            Shown?.Invoke(slot, text);
            return;
        }
        // Not awaited: several translations can run at once, and Shown fires in the order they
        // complete.
        _ = TranslateAsync(slot, token, text, language, reading);
    }

    private async Task TranslateAsync(int slot, string token, string text, string from, string to)
    {
        try
        {
            // Only ever runs for a caption that just arrived: there is no
            // background retranslation of history when the reading language
            // changes, so switching languages costs nothing by itself.
            var translated = await _client.TranslateAsync(token, text, from, to, _cts.Token).ConfigureAwait(false);
            // An empty translation falls back to the original text.
            Shown?.Invoke(slot, translated.Length > 0 ? translated : text);
        }
        catch (CaptionException ex)
        {
            // Fall back to the original — a viewer who asked for a language the
            // provider does not support still follows the conversation.
            Shown?.Invoke(slot, text);
            Problem?.Invoke(ex.Code);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Unhooking first stops new captions from starting translations; completing the writer and
    /// cancelling then end the loop, whose exceptions are ignored, before the token source is
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _session.CaptionReceived -= OnReceived;
        _session.CaptionsChanged -= OnCaptionsChanged;
        _pending.Writer.TryComplete();
        _cts.Cancel();
        try { await _uploader.ConfigureAwait(false); } catch { }
        _cts.Dispose();
    }
}
