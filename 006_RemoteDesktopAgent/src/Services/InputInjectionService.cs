using System.Drawing;
using System.Runtime.InteropServices;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Protocol;
using RemoteDesktop.Shared.Security;
using static RemoteDesktop.Shared.Protocol.NativeInput;

namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Plays the viewer's input commands into this desktop with SendInput. Mouse positions arrive
/// in pixels of the captured area (the selected monitor) and are mapped onto the virtual desktop.
/// Keys and buttons still held are released when the session ends.
/// </summary>
public sealed class InputInjectionService
{
    private readonly HeldInputTracker _held = new();
    private readonly Func<Rectangle> _captureBounds;
    private readonly object _lock = new();

    /// <param name="captureBounds">Screen rectangle of the area the viewer sees.</param>
    public InputInjectionService(Func<Rectangle> captureBounds)
    {
        _captureBounds = captureBounds;
    }

    /// <summary>Checks the command (InputCommandPolicy) and injects it; false when it was refused.</summary>
    public bool Inject(InputCommand command)
    {
        var bounds = _captureBounds();
        if (!InputCommandPolicy.TryValidate(command, bounds.Width, bounds.Height, out var reason))
        {
            Program.Log($"Input refused: {reason}");
            return false;
        }
        lock (_lock)
        {
            _held.Observe(command);
            Send(ToInputs(command, bounds, SystemInformation.VirtualScreen));
        }
        return true;
    }

    /// <summary>Lets go of every key and button the viewer still holds down.</summary>
    public void ReleaseAll()
    {
        var bounds = _captureBounds();
        lock (_lock)
        {
            foreach (var release in _held.DrainReleaseCommands())
                Send(ToInputs(release, bounds, SystemInformation.VirtualScreen));
        }
    }

    private static void Send(INPUT[] inputs)
    {
        if (inputs.Length == 0) return;
        // Fewer inputs than given are sent when another desktop (UAC, lock screen) has the input.
        var sent = NativeInput.Send(inputs);
        if (sent != inputs.Length)
            Program.Log($"SendInput injected {sent} of {inputs.Length} inputs (error {Marshal.GetLastWin32Error()})");
    }

    /// <summary>
    /// The INPUT records for one command. A pointer at capture pixel (X, Y) lands at
    /// captureBounds.Location + (X, Y) on the virtual desktop, given to SendInput as 0..65535.
    /// </summary>
    public static INPUT[] ToInputs(InputCommand command, Rectangle captureBounds, Rectangle virtualScreen)
    {
        switch (command.Type)
        {
            case InputType.MouseMove:
                return [Mouse(command, captureBounds, virtualScreen, 0, 0)];
            case InputType.MouseDown:
            case InputType.MouseUp:
                var (flag, data) = ButtonFlag(command.Button, command.Type == InputType.MouseDown);
                return [Mouse(command, captureBounds, virtualScreen, flag, data)];
            case InputType.MouseWheel:
                return [new INPUT { type = INPUT_MOUSE, u = new InputUnion { mi = new MOUSEINPUT { mouseData = command.WheelDelta, dwFlags = MOUSEEVENTF_WHEEL } } }];
            case InputType.KeyDown:
            case InputType.KeyUp:
                return [Key(command)];
            case InputType.TextInput:
                // Each UTF-16 unit goes as a Unicode key press, independent of the keyboard layout.
                var text = command.Text ?? command.Character?.ToString() ?? string.Empty;
                return text.SelectMany(c => new[] { Unicode(c, up: false), Unicode(c, up: true) }).ToArray();
            default:
                return [];
        }
    }

    private static INPUT Mouse(InputCommand command, Rectangle captureBounds, Rectangle virtualScreen, uint buttonFlag, int mouseData)
    {
        double nx = (captureBounds.Left + command.X - virtualScreen.Left) / (double)Math.Max(1, virtualScreen.Width - 1);
        double ny = (captureBounds.Top + command.Y - virtualScreen.Top) / (double)Math.Max(1, virtualScreen.Height - 1);
        var (ax, ay) = InputMapping.ToAbsolute(nx, ny);
        return new INPUT
        {
            type = INPUT_MOUSE,
            u = new InputUnion { mi = new MOUSEINPUT { dx = ax, dy = ay, mouseData = mouseData, dwFlags = MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK | buttonFlag } }
        };
    }

    private static (uint Flag, int Data) ButtonFlag(MouseButton button, bool down) => button switch
    {
        MouseButton.Right => (down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP, 0),
        MouseButton.Middle => (down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP, 0),
        MouseButton.XButton1 => (down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP, XBUTTON1),
        MouseButton.XButton2 => (down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP, XBUTTON2),
        _ => (down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP, 0),
    };

    private static INPUT Key(InputCommand command) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion
        {
            ki = new KEYBDINPUT
            {
                wVk = (ushort)command.KeyCode,
                wScan = (ushort)command.ScanCode,
                dwFlags = (command.Type == InputType.KeyUp ? KEYEVENTF_KEYUP : 0)
                    | (command.IsExtendedKey || InputMapping.IsExtendedKey(command.KeyCode) ? KEYEVENTF_EXTENDEDKEY : 0)
            }
        }
    };

    private static INPUT Unicode(char c, bool up) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0) } }
    };
}
