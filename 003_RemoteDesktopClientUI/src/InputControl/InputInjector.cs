using RemoteDesktop.Shared.Protocol;
using static RemoteDesktop.Shared.Protocol.NativeInput;

namespace RemoteDesktop.Client.InputControl;

/// <summary>
/// Plays the admin's mouse and keyboard messages into this desktop with SendInput. Mouse positions
/// are normalised over the virtual desktop (all monitors). Held keys and buttons are remembered so
/// the end of a session can release them.
/// </summary>
internal sealed class InputInjector
{
    /// <summary>Where inputs go; SendInput unless a test puts another sink here.</summary>
    internal static Func<INPUT[], uint> Send = NativeInput.Send;

    private readonly HashSet<int> _heldKeys = [];
    private readonly HashSet<string> _heldButtons = [];
    private readonly object _lock = new();

    public void Apply(ControlMessage m)
    {
        lock (_lock)
        {
            switch (m.T)
            {
                case ControlMessage.MouseMove:
                    Send([Mouse(m.X!.Value, m.Y!.Value, 0)]);
                    break;
                case ControlMessage.MouseDown:
                    _heldButtons.Add(m.B!);
                    Send([Mouse(m.X!.Value, m.Y!.Value, ButtonFlag(m.B!, down: true))]);
                    break;
                case ControlMessage.MouseUp:
                    _heldButtons.Remove(m.B!);
                    Send([Mouse(m.X!.Value, m.Y!.Value, ButtonFlag(m.B!, down: false))]);
                    break;
                case ControlMessage.MouseWheel:
                    Send([new INPUT { type = INPUT_MOUSE, u = new InputUnion { mi = new MOUSEINPUT { mouseData = m.D!.Value, dwFlags = MOUSEEVENTF_WHEEL } } }]);
                    break;
                case ControlMessage.KeyDown:
                    _heldKeys.Add(m.Vk!.Value);
                    Send([Key(m.Vk.Value, up: false)]);
                    break;
                case ControlMessage.KeyUp:
                    _heldKeys.Remove(m.Vk!.Value);
                    Send([Key(m.Vk.Value, up: true)]);
                    break;
            }
        }
    }

    /// <summary>Lets go of every key and button the admin still holds down.</summary>
    public void ReleaseAll()
    {
        lock (_lock)
        {
            var ups = _heldKeys.Select(vk => Key(vk, up: true))
                .Concat(_heldButtons.Select(b => new INPUT { type = INPUT_MOUSE, u = new InputUnion { mi = new MOUSEINPUT { dwFlags = ButtonFlag(b, down: false) } } }))
                .ToArray();
            _heldKeys.Clear();
            _heldButtons.Clear();
            if (ups.Length > 0) Send(ups);
        }
    }

    private static INPUT Mouse(double x, double y, uint buttonFlag)
    {
        var (ax, ay) = InputMapping.ToAbsolute(x, y);
        return new INPUT
        {
            type = INPUT_MOUSE,
            u = new InputUnion { mi = new MOUSEINPUT { dx = ax, dy = ay, dwFlags = MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK | buttonFlag } }
        };
    }

    private static uint ButtonFlag(string button, bool down) => button switch
    {
        ControlMessage.Right => down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP,
        ControlMessage.Middle => down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP,
        _ => down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP,
    };

    private static INPUT Key(int vk, bool up) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion
        {
            ki = new KEYBDINPUT
            {
                wVk = (ushort)vk,
                dwFlags = (up ? KEYEVENTF_KEYUP : 0) | (InputMapping.IsExtendedKey(vk) ? KEYEVENTF_EXTENDEDKEY : 0)
            }
        }
    };
}
