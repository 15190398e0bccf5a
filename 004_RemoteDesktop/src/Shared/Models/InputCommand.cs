/*
 * Carries one input event as a flat set of settable fields; which fields apply depends on Type.
 */
using System.ComponentModel.DataAnnotations;

namespace RemoteDesktop.Shared.Models;

public class InputCommand
{
    public InputType Type { get; set; }
    
    // Mouse data
    public int X { get; set; }
    public int Y { get; set; }
    public MouseButton Button { get; set; }
    public int WheelDelta { get; set; }
    
    // Keyboard data
    public int KeyCode { get; set; }
    public char? Character { get; set; }
    /// <summary>
    /// This limit applies only where DataAnnotations validation is run.
    /// </summary>
    [MaxLength(10000)]
    public string? Text { get; set; }
    
    // General
    public int ScanCode { get; set; } = 0;
    public bool IsExtendedKey { get; set; } = false;
    public long Timestamp { get; set; }
}
