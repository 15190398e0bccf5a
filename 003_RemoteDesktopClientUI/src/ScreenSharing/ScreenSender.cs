using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RemoteDesktop.Client.SessionManagement;
using RemoteDesktop.Shared.P2P;
using RemoteDesktop.Shared.Protocol;
using RemoteDesktop.Shared.Video;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace RemoteDesktop.Client.ScreenSharing;

/// <summary>One captured screen, scaled and JPEG-encoded.</summary>
internal sealed record ScreenShot(int Width, int Height, byte[] Jpeg);

/// <summary>
/// Shares the screen over the peer's screen channel: at most MaxFramesPerSecond frames, each only
/// while the admin's acks keep up and the channel is not backed up, plus the cursor on the control
/// channel whenever it moves or changes shape.
/// </summary>
internal sealed class ScreenSender : IDisposable
{
    /// <summary>Frames that may be on their way without an ack before capture waits.</summary>
    private const int MaxUnacked = 2;
    /// <summary>Queued screen bytes above which no new frame is added.</summary>
    private const ulong MaxBuffered = 1024 * 1024;

    /// <summary>Where frames come from; the Windows screen unless a test puts another source here.</summary>
    internal static Func<ClientSettings, ScreenShot> Grab = ScreenCapture.Grab;

    private readonly DirectPeerConnection _peer;
    private readonly CancellationTokenSource _cts = new();
    private volatile ClientSettings _settings;
    private long _lastSent;
    private long _lastAcked;
    private string? _lastCursor;

    public ScreenSender(DirectPeerConnection peer, ClientSettings settings)
    {
        _peer = peer;
        _settings = settings;
    }

    public void Start() => _ = Task.Run(LoopAsync);

    /// <summary>Takes new settings from the next frame on.</summary>
    public void Apply(ClientSettings settings) => _settings = settings;

    public void OnAck(uint frameId)
    {
        // Acks may overtake each other; only the newest counts.
        long acked;
        while (frameId > (acked = Interlocked.Read(ref _lastAcked))
               && Interlocked.CompareExchange(ref _lastAcked, frameId, acked) != acked) { }
    }

    public void Dispose() => _cts.Cancel();

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested && !_peer.IsClosed)
        {
            var settings = _settings;
            var started = Environment.TickCount64;
            var sent = Interlocked.Read(ref _lastSent);
            if (_peer.IsConnected && sent - Interlocked.Read(ref _lastAcked) < MaxUnacked
                && _peer.ScreenBufferedAmount < MaxBuffered)
            {
                try
                {
                    var shot = Grab(settings);
                    if (_peer.SendFrame((uint)(sent + 1), shot.Width, shot.Height, shot.Jpeg))
                        Interlocked.Exchange(ref _lastSent, sent + 1);
                }
                catch (Exception e) when (e is PlatformNotSupportedException or DllNotFoundException)
                {
                    // No screen to share on this machine.
                    return;
                }
                catch (Exception)
                {
                    // One failed capture (e.g. while the secure desktop is up) skips one frame.
                }
            }
            if (OperatingSystem.IsWindows()) SendCursor();

            var wait = 1000 / settings.MaxFramesPerSecond - (int)(Environment.TickCount64 - started);
            try { await Task.Delay(Math.Max(wait, 5), _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    [SupportedOSPlatform("windows")]
    private void SendCursor()
    {
        var cursor = ScreenCapture.Cursor();
        var key = cursor.Serialize();
        if (key == _lastCursor) return;
        if (_peer.SendControl(cursor)) _lastCursor = key;
    }
}

/// <summary>The Windows screen: the whole virtual desktop, the area input is mapped onto.</summary>
internal static class ScreenCapture
{
    public static ScreenShot Grab(ClientSettings settings)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var (left, top, width, height) = VirtualScreen();
        using var full = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(full))
            g.CopyFromScreen(left, top, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);

        // Scaled down to MaxWidth, keeping the aspect; never scaled up.
        int outWidth = Math.Min(width, settings.MaxWidth);
        int outHeight = Math.Max(1, (int)((long)height * outWidth / width));
        if (outWidth == width)
            return new ScreenShot(width, height, BoundedJpegEncoder.Encode(full, settings.JpegQuality, FrameCodec.MaxFrameBytes));

        using var scaled = new Bitmap(outWidth, outHeight, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(full, 0, 0, outWidth, outHeight);
        }
        return new ScreenShot(outWidth, outHeight, BoundedJpegEncoder.Encode(scaled, settings.JpegQuality, FrameCodec.MaxFrameBytes));
    }

    /// <summary>Position on the virtual desktop (0..1) and shape, or hidden.</summary>
    [SupportedOSPlatform("windows")]
    public static ControlMessage Cursor()
    {
        var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (!GetCursorInfo(ref info) || (info.flags & CURSOR_SHOWING) == 0)
            return ControlMessage.CursorHidden();
        var (left, top, width, height) = VirtualScreen();
        double x = Math.Clamp((info.ptScreenPos.X - left) / (double)Math.Max(1, width - 1), 0, 1);
        double y = Math.Clamp((info.ptScreenPos.Y - top) / (double)Math.Max(1, height - 1), 0, 1);
        return ControlMessage.CursorAt(x, y, ShapeOf(info.hCursor));
    }

    private static readonly (int Id, string Shape)[] Shapes =
    [
        (32513, "ibeam"), (32514, "wait"), (32515, "cross"), (32642, "nwse"), (32643, "nesw"),
        (32644, "we"), (32645, "ns"), (32646, "move"), (32648, "no"), (32649, "hand"),
        (32650, "busy"), (32651, "help"),
    ];

    private static string ShapeOf(IntPtr cursor)
    {
        foreach (var (id, shape) in Shapes)
            if (LoadCursor(IntPtr.Zero, id) == cursor) return shape;
        // Application cursors look most like the arrow.
        return "arrow";
    }

    private static (int Left, int Top, int Width, int Height) VirtualScreen() => (
        GetSystemMetrics(76), GetSystemMetrics(77),
        Math.Max(1, GetSystemMetrics(78)), Math.Max(1, GetSystemMetrics(79)));

    private const int CURSOR_SHOWING = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO { public int cbSize; public int flags; public IntPtr hCursor; public POINT ptScreenPos; }

    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] private static extern IntPtr LoadCursor(IntPtr instance, int cursorName);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
}
