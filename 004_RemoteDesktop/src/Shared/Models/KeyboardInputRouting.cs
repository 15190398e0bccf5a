namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Decides whether a local key press should be forwarded to the remote machine as a
/// virtual-key event, or skipped and left to the character (WM_CHAR) path.
///
/// virtual-key events are required for shortcuts, modifier-held keys and navigation
/// keys, but must NOT be sent for ordinary text-producing keys: those events are built
/// with a raw ScanCode taken from the <em>source</em> keyboard layout, so on the remote
/// they are decoded with the <em>target</em> layout. The two combine into mojibake.
/// </summary>
public static class KeyboardInputRouting
{
    /// <summary>Windows Virtual-Key code meaning "IME owns this key" (VK_PROCESSKEY).</summary>
    public const int VkProcessKey = 0xE5;

    /// <summary>
    /// True for virtual keys that normally produce a character as part of a sentence
    /// (letters, digits, punctuation, space, numpad operators). These are sent as text
    /// instead of key events.
    /// </summary>
    public static bool IsTextProducingVirtualKey(int virtualKey) => virtualKey is
        >= 0x30 and <= 0x39   // 0-9
        or >= 0x41 and <= 0x5A // A-Z
        or >= 0x60 and <= 0x69 // numpad 0-9
        or 0x6A or 0x6B or 0x6D or 0x6E or 0x6F // numpad * + - . /
        or 0x20                // space
        or 0x00                // label-resolved printable key (see MacVirtualKeyMap)
        or >= 0xBA and <= 0xC0 // ; = , - . / `
        or >= 0xDB and <= 0xDE // [ \ ] '
        or 0xE2                // IntlBackslash (102-key extra key)
        or VkProcessKey;       // IME-owned key (VK_PROCESSKEY)

    /// <summary>
    /// Numpad digits, identified by virtual key (0x60..0x69) or by the numpad scan
    /// codes (7 8 9, 4 5 6, 1 2 3, 0). Under Alt they form a character-entry
    /// composition that must travel as text.
    /// </summary>
    private static readonly HashSet<int> NumpadDigitScanCodes = new() { 0x47, 0x48, 0x49, 0x4B, 0x4C, 0x4D, 0x4F, 0x50, 0x51, 0x52 };

    /// <summary>
    /// Scan codes count only when not extended, because the navigation keys share those scan codes
    /// with the extended flag set.
    /// </summary>
    private static bool IsNumpadDigit(int virtualKey, int scanCode, bool isExtended) =>
        (virtualKey is >= 0x60 and <= 0x69)
        || (!isExtended && NumpadDigitScanCodes.Contains(scanCode));

    /// <summary>
    /// True when the key press must be sent as a virtual-key event.
    ///
    /// Route keys as character text when actual text entry is in progress or when the
    /// digit is part of an Alt/AltGr composition. Ordinary Ctrl accelerators stay on
    /// the virtual-key path; Ctrl+Alt chords remain eligible for OEM/AltGr characters.
    /// </summary>
    public static bool SendAsKeyEvent(int virtualKey, bool ctrl, bool alt, bool win, bool producesText, int scanCode = 0, bool isExtended = false)
    {
        // Checked first because numpad digits may arrive with a non-text virtual key (navigation
        // codes when NumLock is off) yet still belong to the composition.
        if (alt && !ctrl && !win && IsNumpadDigit(virtualKey, scanCode, isExtended))
        {
            // Alt+numpad is a character-entry composition; the completed character
            // travels as text.
            return false;
        }

        // Anything outside the text set, such as function or arrow keys, always travels as a key
        // event.
        if (!IsTextProducingVirtualKey(virtualKey))
        {
            return true;
        }

        // These two stay on the text path even with Ctrl, Alt or Win held.
        if (virtualKey == 0 || virtualKey == VkProcessKey)
        {
            // Unidentified key or IME-owned key: the character transport carries it.
            return false;
        }

        // Win chords are shortcuts, never text.
        if (win)
        {
            return true;
        }

        // Ctrl alone or Alt alone marks an accelerator, e.g. Ctrl+C or Alt+F, so the key event is
        // sent.
        if (ctrl != alt)
        {
            return true;
        }

        // Reached only with neither Ctrl nor Alt held: plain typing.
        if (!ctrl)
        {
            // Text-producing keys must not reach the remote keyboard by scancode.
            return false;
        }

        // Ctrl+Alt chord: an AltGr character travels as text; a chord that produces
        // no text is sent as a key event.
        return !producesText;
    }
}
