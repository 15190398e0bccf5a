/*
 * Describes one monitor's size, position and name. It derives a display label and the right and
 * bottom edges from them. MonitorSelection supplies negative index values for selecting the
 * primary monitor or the combined screen.
 */
namespace RemoteDesktop.Shared.Models;

public class MonitorInfo
{
    public int Index { get; set; }
    public string? FriendlyName { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Left { get; set; }
    public int Top { get; set; }
    public int RefreshRate { get; set; }
    public float ScaleFactor { get; set; } = 1.0f;

    public string DisplayString
    {
        get
        {
            if (!string.IsNullOrEmpty(FriendlyName))
            {
                return $"{FriendlyName} ({Width}x{Height}){(IsPrimary ? " - Primary" : "")}";
            }
            // Without a friendly name the label is 1-based: Index 0 at 1920x1080 on the primary
            // monitor gives "Monitor 1 (1920x1080) - Primary".
            return $"Monitor {Index + 1} ({Width}x{Height}){(IsPrimary ? " - Primary" : "")}";
        }
    }
    
    /// <summary>
    /// These edges are exclusive: Left 1920 plus Width 1280 gives Right 3200, the first column past
    /// this monitor.
    /// </summary>
    public int Right => Left + Width;
    public int Bottom => Top + Height;
}

/// <summary>
/// Special monitor index values used when selecting a monitor
/// </summary>
public static class MonitorSelection
{
    /// <summary>Select the primary monitor</summary>
    public const int Primary = -1;

    /// <summary>Select all monitors as one virtual screen</summary>
    public const int AllMonitors = -2;
}
