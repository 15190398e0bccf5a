namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Represents information about a monitor/display
/// </summary>
public class MonitorInfo
{
    /// <summary>
    /// Monitor index (0-based)
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Monitor name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Whether this is the primary monitor
    /// </summary>
    public bool IsPrimary { get; set; }

    /// <summary>
    /// Monitor position X coordinate
    /// </summary>
    public int X { get; set; }

    /// <summary>
    /// Monitor position Y coordinate
    /// </summary>
    public int Y { get; set; }

    /// <summary>
    /// Monitor width in pixels
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// Monitor height in pixels
    /// </summary>
    public int Height { get; set; }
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
