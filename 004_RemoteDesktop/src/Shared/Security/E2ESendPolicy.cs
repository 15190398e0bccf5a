namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Hold-and-resend transport policy.
///
/// Decides, per outbound frame, whether it is sent encrypted, sent as
/// plaintext, or held until the encrypted handshake completes.
///
///   1. When <c>X-Requires-Encryption: true</c> AND <c>_isSecure == false</c>:
///      frames are held while the handshake is in flight. Once the deadline
///      passes, the default falls back to plaintext; with
///      <c>strictNoPlaintextFallback</c> set, frames keep being held instead.
///
///   2. When <c>X-Requires-Encryption: false</c> (an explicit
///      opt-out), frames are sent as plaintext from the first frame.
///
/// A pending or failed peer approval always holds, regardless of the
/// encryption requirement.
/// </summary>
public static class E2ESendPolicy
{
    /// <summary>
    /// Default deadline in milliseconds for the encrypted handshake to
    /// complete before the timeout rule applies.
    /// </summary>
    public const long DefaultHandshakeDeadlineMs = 5_000;

    /// <summary>
    /// Decide what to do with the next outbound frame.
    /// </summary>
    /// <param name="requireEncryption">Value of <c>X-Requires-Encryption</c> on the inbound REST request.</param>
    /// <param name="isSecure">Whether the receiver has been marked secure on its P2P socket.</param>
    /// <param name="elapsedSinceStreamStartMs">Milliseconds since the agent started serving this stream.</param>
    /// <param name="handshakeDeadlineMs">Hard deadline after which a stalled handshake is treated as a failure.</param>
    /// <param name="strictNoPlaintextFallback">
    /// Default false falls back to plaintext after the deadline so a mixed
    /// deployment cannot get stuck. When true, frames keep being held after
    /// the deadline instead of going out as plaintext.
    /// </param>
    /// <param name="blockedPendingPeerApproval">True while peer approval is pending or has failed.</param>
    /// <returns>The send mode to use, or <c>Hold</c> while the frame must not be sent yet.</returns>
    public static E2ESendMode Decide(
        bool requireEncryption,
        bool isSecure,
        long elapsedSinceStreamStartMs,
        long handshakeDeadlineMs = DefaultHandshakeDeadlineMs,
        bool strictNoPlaintextFallback = false,
        bool blockedPendingPeerApproval = false)
    {
        if (isSecure)
        {
            return E2ESendMode.Encrypted;
        }

        // Peer-identity/approval gate: a failed/mismatched/unapproved
        // signed handshake must NEVER downgrade to plaintext. Hold, even
        // when the client did not require encryption.
        if (blockedPendingPeerApproval)
        {
            return E2ESendMode.Hold;
        }

        if (!requireEncryption)
        {
            // Explicit opt-out: send plaintext from the first frame.
            return E2ESendMode.Plaintext;
        }

        if (elapsedSinceStreamStartMs < handshakeDeadlineMs)
        {
            return E2ESendMode.Hold;
        }

        if (!strictNoPlaintextFallback)
        {
            // Fallback on timeout so a mixed deployment cannot get stuck.
            return E2ESendMode.Plaintext;
        }

        // Strict mode: keep holding after the deadline.
        return E2ESendMode.Hold;
    }

    /// <summary>
    /// Poll <see cref="Decide"/> until a non-Hold mode is returned or the
    /// caller's <paramref name="ct"/> is cancelled.
    ///
    /// Returns:
    ///   - <c>E2ESendMode.Encrypted</c> when <c>isSecure()</c> flips true
    ///   - <c>E2ESendMode.Plaintext</c> when <see cref="Decide"/> allows plaintext
    ///   - <c>null</c> when <c>ct</c> fires before a non-Hold mode is reached
    /// </summary>
    /// <param name="isSecure">Predicate re-evaluated on each poll.</param>
    /// <param name="requireEncryption">Mirrors <c>X-Requires-Encryption:true</c>.</param>
    /// <param name="elapsedSinceStreamStartMs">Clock delta since serving began, re-evaluated on each poll.</param>
    /// <param name="deadlineMs">The hard deadline (use <see cref="DefaultHandshakeDeadlineMs"/>).</param>
    /// <param name="strictNoPlaintextFallback">See <see cref="Decide"/>.</param>
    /// <param name="ct">Cancellation token that ends the wait.</param>
    /// <param name="pollMs">Delay between predicate checks.</param>
    /// <param name="isBlockedPendingPeerApproval">
    /// Approval gate predicate. While it returns true, <see cref="Decide"/>
    /// holds until the gate clears.
    /// </param>
    public static async Task<E2ESendMode?> AwaitSendModeAsync(
        Func<bool> isSecure,
        bool requireEncryption,
        Func<long> elapsedSinceStreamStartMs,
        long deadlineMs,
        bool strictNoPlaintextFallback,
        CancellationToken ct,
        int pollMs = 50,
        Func<bool>? isBlockedPendingPeerApproval = null)
    {
        while (!ct.IsCancellationRequested)
        {
            E2ESendMode mode = Decide(
                requireEncryption,
                isSecure(),
                elapsedSinceStreamStartMs(),
                deadlineMs,
                strictNoPlaintextFallback,
                isBlockedPendingPeerApproval?.Invoke() ?? false);
            if (mode != E2ESendMode.Hold)
            {
                return mode;
            }
            try
            {
                await Task.Delay(pollMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Decide what to do with an audio frame. Audio frames never go
    /// plaintext on an encrypted-required stream: they are held until the
    /// connection is marked secure.
    /// </summary>
    public static E2ESendMode DecideAudio(
        bool requireEncryption,
        bool isSecure,
        bool blockedPendingPeerApproval = false)
    {
        if (isSecure)
        {
            return E2ESendMode.Encrypted;
        }
        // Never emit plaintext while peer approval is pending/failed.
        if (blockedPendingPeerApproval)
        {
            return E2ESendMode.Hold;
        }
        if (!requireEncryption)
        {
            return E2ESendMode.Plaintext;
        }
        // requireEncryption=true but secure not yet → Hold. There is no
        // strictNoPlaintextFallback parameter here because audio ALWAYS
        // holds.
        return E2ESendMode.Hold;
    }
}
