using System.Windows;
using RemoteDesktop.Shared.Protocol;

namespace RemoteDesktop.Admin.InputControl;

/// <summary>
/// Captures admin input over the host view and maps it to normalized 0..1 coordinates
/// of the displayed image. Input is only forwarded while the supplied predicate is true.
/// Hardened against stuck remote input: every forwarded key-down is tracked and released on
/// key-up and on view focus loss; mouse capture is held for the whole press; mouse-move is
/// coalesced to ~120 Hz; button-up sends the release position.
/// </summary>
public sealed class InputForwarder
{
    private readonly FrameworkElement _host;
    private readonly System.Windows.Controls.Image _image;
    private readonly Func<bool> _isActive;
    private readonly Action<ControlMessage> _send;
    private readonly HashSet<int> _pressedKeys = [];
    private long _lastMove;
    private (double x, double y)? _pendingMove;
    private readonly System.Windows.Threading.DispatcherTimer _flush;

    public InputForwarder(FrameworkElement host, System.Windows.Controls.Image image, Func<bool> isActive,
        Action<ControlMessage> send)
    {
        _host = host;
        _image = image;
        _isActive = isActive;
        _send = send;
        _image.MouseMove += OnMouseMove;
        _image.MouseDown += OnMouseDown;
        _image.MouseUp += OnMouseUp;
        _image.MouseWheel += OnMouseWheel;
        host.PreviewKeyDown += OnKeyDown;
        host.PreviewKeyUp += OnKeyUp;
        host.LostKeyboardFocus += (_, _) => ReleaseAllKeys();
        // One-shot flush for moves held back by the 8 ms throttle, so at most about one move per 8
        // ms (about 125 per second) is sent.
        _flush = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Input, _image.Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(8) };
        _flush.Tick += (_, _) =>
        {
            _flush.Stop();
            SendPendingMove();
        };
    }

    private void SendPendingMove()
    {
        // A held move is discarded rather than sent once forwarding is inactive.
        if (_pendingMove is { } p && _isActive())
        {
            _lastMove = Environment.TickCount64;
            _send(ControlMessage.Move(p.x, p.y));
        }
        _pendingMove = null;
    }

    public void ReleaseAllKeys()
    {
        // Iterates a copy and then clears, so each tracked key gets exactly one release.
        foreach (var vk in _pressedKeys.ToList())
            _send(ControlMessage.Key(false, vk));
        _pressedKeys.Clear();
    }

    private (double x, double y)? Position(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(_image);
        return InputMapping.Normalize(p.X, p.Y, _image.ActualWidth, _image.ActualHeight);
    }

    private void OnMouseMove(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_isActive()) return;
        if (Position(e) is not { } a) return;
        _pendingMove = a;
        // Example: last send at t=1000 ms, a move at 1005 is held and flushed by the timer around
        // 1013; a move at 1008 goes out at once.
        if (Environment.TickCount64 - _lastMove >= 8)
        {
            _flush.Stop();
            SendPendingMove();
        }
        else if (!_flush.IsEnabled)
        {
            _flush.Start();
        }
    }

    private void OnMouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Focus is taken even when the press is not forwarded, so key handlers and the focus-loss
        // release apply.
        _host.Focus();
        if (!_isActive() || Position(e) is not { } a || MapButton(e.ChangedButton) is not { } b) return;
        // Capture keeps MouseUp arriving here when the button is released outside the image, so
        // the remote button is released.
        _image.CaptureMouse();
        _flush.Stop();
        // A held move must not arrive after the press.
        _pendingMove = null;
        _send(ControlMessage.Button(true, b, a.x, a.y));
        e.Handled = true;
    }

    private void OnMouseUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Capture and held moves are cleared even when inactive or for unmapped buttons.
        _image.ReleaseMouseCapture();
        _flush.Stop();
        _pendingMove = null;
        if (!_isActive() || MapButton(e.ChangedButton) is not { } b) return;
        var pt = e.GetPosition(_image);
        // Clamped here instead of using Position so a release outside the image still sends.
        // Example: x=900 on an 800-wide image gives 1; zero width gives 0.
        var ax = _image.ActualWidth > 0 ? Math.Clamp(pt.X / _image.ActualWidth, 0, 1) : 0;
        var ay = _image.ActualHeight > 0 ? Math.Clamp(pt.Y / _image.ActualHeight, 0, 1) : 0;
        _send(ControlMessage.Button(false, b, ax, ay));
        e.Handled = true;
    }

    private void OnMouseWheel(object? sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (!_isActive() || e.Delta == 0) return;
        // Limits one event to ±1200, ten standard 120-unit notches.
        _send(ControlMessage.Wheel(Math.Clamp(e.Delta, -1200, 1200)));
        e.Handled = true;
    }

    private void OnKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!_isActive() || VirtualKey(e) is not { } vk) return;
        // Auto-repeat key-downs keep one entry in the set but are each forwarded.
        _pressedKeys.Add(vk);
        _send(ControlMessage.Key(true, vk));
        e.Handled = true;
    }

    private void OnKeyUp(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!_isActive() || VirtualKey(e) is not { } vk) return;
        _pressedKeys.Remove(vk);
        _send(ControlMessage.Key(false, vk));
        e.Handled = true;
    }

    private static int? VirtualKey(System.Windows.Input.KeyEventArgs e)
    {
        // Alt combinations, IME and dead-key input report the real key in a separate property.
        var key = e.Key switch
        {
            System.Windows.Input.Key.System => e.SystemKey,
            System.Windows.Input.Key.ImeProcessed => e.ImeProcessedKey,
            System.Windows.Input.Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key
        };
        var vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        // Only virtual keys 1..254 are forwarded; 0 means no mapping.
        return vk is >= 1 and <= 254 ? vk : null;
    }

    /// <summary>
    /// Other buttons, such as the X buttons, are not forwarded.
    /// </summary>
    private static string? MapButton(System.Windows.Input.MouseButton b) => b switch
    {
        System.Windows.Input.MouseButton.Left => "l",
        System.Windows.Input.MouseButton.Right => "r",
        System.Windows.Input.MouseButton.Middle => "m",
        _ => null
    };
}
