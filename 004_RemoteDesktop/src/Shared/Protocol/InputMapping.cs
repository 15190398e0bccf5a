using System;
using System.Collections.Generic;

namespace RemoteDesktop.Shared.Protocol;

/// <summary>
/// Umrechnung der Eingabe-Koordinaten. Maus wird normiert als 0..1 übertragen,
/// damit der Betrachter ein anders großes Fenster haben darf als der Remote-Monitor.
/// </summary>
public static class InputMapping
{
    /// <summary>
    /// Wird in das SendInput-Fenster MOUSEEVENTF_ABSOLUTE skaliert.
    /// Bezogen auf den virtuellen Desktop (alle Monitore).
    /// </summary>
    public static (int X, int Y) ToAbsolute(double nx, double ny)
    {
        // NaN maps to 0; values outside 0..1 land on the nearest edge.
        nx = double.IsNaN(nx) ? 0 : Math.Clamp(nx, 0, 1);
        ny = double.IsNaN(ny) ? 0 : Math.Clamp(ny, 0, 1);
        // Example: 0.5 * 65535 = 32767.5, which rounds to even and gives 32768.
        return ((int)Math.Round(nx * 65535.0), (int)Math.Round(ny * 65535.0));
    }

    /// <summary>
    /// Normiert einen Punkt eines über dem Bild liegenden Elements auf 0..1.
    /// </summary>
    public static (double X, double Y)? Normalize(double px, double py, double displayedWidth, double displayedHeight)
    {
        // A zero or negative size returns null rather than dividing by zero.
        if (displayedWidth <= 0 || displayedHeight <= 0) return null;
        var nx = px / displayedWidth;
        var ny = py / displayedHeight;
        // Points outside the displayed image are rejected, not clamped.
        if (nx is < 0 or > 1 || ny is < 0 or > 1) return null;
        return (nx, ny);
    }

    /// <summary>Tasten, die als "extended" gesendet werden müssen (1 Byte mehr im Scancode).</summary>
    private static readonly HashSet<int> ExtendedKeys = new()
    {
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, // Pfeile, PgUp/Dn, Home, End
        0x2C, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90, // PrintScreen, Ins, Del, Win, Num-Div, NumLock
        0xA3, 0xA5 // Strg rechts, Alt rechts
    };

    public static bool IsExtendedKey(int vk) => ExtendedKeys.Contains(vk);
}
