namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Forwarded-key bookkeeping, pure and platform-neutral.
///
/// - only keys <em>actually forwarded</em> are tracked as down, so releases of keys
///   local IMEs owned can never fabricate a stuck host key;
/// - the held set can be drained, e.g. on window deactivation.
/// </summary>
public sealed class KeyboardForwardingState
{
    /// <summary>
    /// Holds only keys that were actually forwarded; not synchronized, so callers keep it on one
    /// thread.
    /// </summary>
    private readonly Dictionary<int, (int ScanCode, bool IsExtendedKey)> _down = new();

    /// <summary>
    /// Records a forwarded key-down. Returns false when the press must not be
    /// forwarded as a key at all: a text-producing key (its character already
    /// travels the transport) or an IME-owned key (VK 229).
    /// </summary>
    public bool OnKeyDown(int virtualKey, int scanCode, bool isExtended, bool ctrl, bool alt, bool win, bool producesText)
    {
        // Keys routed to text are not recorded, so their later key-up is not forwarded either.
        if (!KeyboardInputRouting.SendAsKeyEvent(virtualKey, ctrl, alt, win, producesText, scanCode, isExtended))
        {
            return false;
        }

        // A repeated down overwrites the entry with the latest scan code.
        _down[virtualKey] = (scanCode, isExtended);
        return true;
    }

    /// <summary>
    /// Records a key-up. Returns true when the matching down was forwarded, or when
    /// the key is not text-producing and its up must follow anyway.
    /// </summary>
    public bool OnKeyUp(int virtualKey)
    {
        // Remove runs first, so a forwarded key is always cleared; an unrecorded text key's up is
        // dropped, while an unrecorded non-text key's up still passes.
        return _down.Remove(virtualKey) || !KeyboardInputRouting.IsTextProducingVirtualKey(virtualKey);
    }

    /// <summary>Takes every still-down key as a release and clears the set.</summary>
    public IReadOnlyList<(int VirtualKey, int ScanCode, bool IsExtended)> ReleaseAll()
    {
        // Materialized before Clear, because the query is lazy over the dictionary.
        var released = _down.Select(kv => (kv.Key, kv.Value.ScanCode, kv.Value.IsExtendedKey)).ToList();
        _down.Clear();
        return released;
    }
}
