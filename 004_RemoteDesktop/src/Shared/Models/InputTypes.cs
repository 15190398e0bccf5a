namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Kinds of input commands
/// </summary>
public enum InputType
{
    /// <summary>
    /// Explicit values are the wire contract; append new kinds at the end.
    /// </summary>
    MouseMove = 0,
    MouseDown = 1,
    MouseUp = 2,
    MouseWheel = 3,
    KeyDown = 4,
    KeyUp = 5,
    TextInput = 6
}

/// <summary>
/// Mouse buttons
/// </summary>
public enum MouseButton
{
    /// <summary>
    /// Explicit values are the wire contract; keep them stable.
    /// </summary>
    Left = 0,
    Right = 1,
    Middle = 2,
    XButton1 = 3,
    XButton2 = 4
}
