using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Video;

namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Captures the selected monitor with GDI while a session streams: BGRA frames go through
/// VideoEncodingService to the P2P channel when it is up, else to the encrypted relay. The
/// cursor travels beside the frames (position and shape), and the host's state (locked, secure
/// desktop, screensaver) is reported when it changes. The session's telemetry gets the encoder's
/// configuration when it opens, each sent frame's figures and the errors the loop recovers from.
/// </summary>
public sealed class ScreenCaptureService
{
    private const int NoMonitorChange = int.MinValue;
    private readonly VideoEncodingService _video;
    private readonly object _gate = new();
    private Rectangle _bounds;
    private int _monitorIndex = MonitorSelection.Primary;
    private int _pendingMonitor = NoMonitorChange;
    private Size _encoderSize;
    private CancellationTokenSource? _cts;
    private Task _loop = Task.CompletedTask;
    private volatile bool _locked;
    private TelemetryCollectorService? _telemetry;

    public ScreenCaptureService(VideoEncodingService video)
    {
        _video = video;
    }

    /// <summary>Screen rectangle of what is captured; input coordinates are relative to it.</summary>
    public Rectangle CaptureBounds
    {
        get { lock (_gate) return _bounds.IsEmpty ? BoundsOf(_monitorIndex) : _bounds; }
    }

    /// <summary>The monitors, in the index order SwitchMonitor takes.</summary>
    public static List<MonitorInfo> GetMonitors() => Screen.AllScreens.Select((screen, index) => new MonitorInfo
    {
        Index = index,
        DeviceName = screen.DeviceName,
        IsPrimary = screen.Primary,
        Left = screen.Bounds.Left,
        Top = screen.Bounds.Top,
        Width = screen.Bounds.Width,
        Height = screen.Bounds.Height
    }).ToList();

    /// <summary>Starts the capture loop for one session; a running loop is stopped first.</summary>
    /// <param name="mayView">Checked before every frame (the session policy's View grant).</param>
    public async Task StartAsync(string sessionId, SignalRService signalR, Func<WebRTCAgentService?> webRtc,
        TelemetryCollectorService telemetry, int frameRate, int quality, Func<bool> mayView)
    {
        await StopAsync();
        SystemEvents.SessionSwitch += OnSessionSwitch;
        var cts = new CancellationTokenSource();
        // Every session starts on the primary monitor.
        lock (_gate) { _cts = cts; _monitorIndex = MonitorSelection.Primary; _bounds = Rectangle.Empty; _telemetry = telemetry; }
        Interlocked.Exchange(ref _pendingMonitor, NoMonitorChange);
        _loop = Task.Run(() => RunAsync(sessionId, signalR, webRtc, Math.Max(1, frameRate), quality, mayView, cts.Token));
    }

    /// <summary>The viewer picked another monitor; applied at the next frame.</summary>
    public void SwitchMonitor(int monitorIndex) => Interlocked.Exchange(ref _pendingMonitor, monitorIndex);

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        lock (_gate) { cts = _cts; _cts = null; }
        if (cts == null) return;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        cts.Cancel();
        try { await _loop; } catch (OperationCanceledException) { }
        cts.Dispose();
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock) _locked = true;
        else if (e.Reason == SessionSwitchReason.SessionUnlock) _locked = false;
    }

    /// <summary>-2 is the whole virtual screen, 0..n-1 a monitor; anything else the primary one.</summary>
    private static Rectangle BoundsOf(int monitorIndex)
    {
        var screens = Screen.AllScreens;
        if (monitorIndex == MonitorSelection.AllMonitors) return SystemInformation.VirtualScreen;
        if (monitorIndex >= 0 && monitorIndex < screens.Length) return screens[monitorIndex].Bounds;
        return (Screen.PrimaryScreen ?? screens[0]).Bounds;
    }

    private async Task RunAsync(string sessionId, SignalRService signalR, Func<WebRTCAgentService?> webRtc,
        int frameRate, int quality, Func<bool> mayView, CancellationToken token)
    {
        Bitmap? bitmap = null;
        byte[] bgra = [];
        var cursor = new CursorState();
        var state = (SystemState)(-1);
        var firstPass = true;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var started = Environment.TickCount64;
                try
                {
                    // ── Monitor selection: new size → new bitmap and encoder, always a key frame ──
                    var pending = Interlocked.Exchange(ref _pendingMonitor, NoMonitorChange);
                    if (pending != NoMonitorChange || firstPass)
                    {
                        firstPass = false;
                        var index = pending == NoMonitorChange ? _monitorIndex : pending;
                        if (index != MonitorSelection.AllMonitors && (index < 0 || index >= Screen.AllScreens.Length))
                            index = MonitorSelection.Primary;
                        var bounds = BoundsOf(index);
                        lock (_gate) { _monitorIndex = index; _bounds = bounds; }
                        if (bitmap?.Size != bounds.Size)
                        {
                            bitmap?.Dispose();
                            bitmap = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                            bgra = new byte[bounds.Width * bounds.Height * 4];
                        }
                        if (_video.Encoder == null || _encoderSize != bounds.Size)
                        {
                            _video.Dispose();
                            _video.Initialize(bounds.Width, bounds.Height, frameRate, quality);
                            _encoderSize = bounds.Size;
                        }
                        _video.RequestKeyFrame();
                        if (pending != NoMonitorChange)
                            await signalR.NotifyMonitorChangedAsync(sessionId, index, bounds.Width, bounds.Height);
                        // The first pass: the configuration the session starts with.
                        else if (_video.Encoder is { } encoder)
                            _ = _telemetry?.SendConfigurationAsync(sessionId, frameRate, quality, encoder.Codec.ToString(),
                                encoder.Settings.Preset.ToString(), _video.UseHardwareEncoder, encoder.EncoderName, index,
                                $"{bounds.Width}x{bounds.Height}", "GDI");
                    }

                    // Nothing leaves before the key exchange (or without the View grant).
                    if ((!signalR.RequireEncryption || signalR.IsEncrypted) && mayView())
                    {
                        var captureStarted = Stopwatch.GetTimestamp();
                        var captured = Capture(bitmap!, bgra);
                        var captureMs = (int)Stopwatch.GetElapsedTime(captureStarted).TotalMilliseconds;
                        var now = _locked ? SystemState.Locked
                            : !captured ? SystemState.SecureDesktop
                            : IsScreenSaverRunning() ? SystemState.ScreenSaver
                            : SystemState.Normal;
                        if (now != state)
                        {
                            state = now;
                            await signalR.SendSystemStateAsync(sessionId, now);
                        }
                        if (captured)
                        {
                            await SendFrameAsync(sessionId, signalR, webRtc(), bitmap!, bgra, frameRate, quality, captureMs);
                            await cursor.SendAsync(sessionId, signalR, CaptureBounds);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Program.Log($"Screen capture: {ex.Message}");
                    _telemetry?.ReportError(ex, "ScreenCapture", recovered: true);
                }
                var wait = 1000 / Math.Max(1, _video.GetCurrentFps(frameRate)) - (int)(Environment.TickCount64 - started);
                await Task.Delay(Math.Max(wait, 1), token);
            }
        }
        finally
        {
            bitmap?.Dispose();
        }
    }

    /// <summary>Copies the screen into the bitmap and its BGRA bytes; false while another desktop has the screen.</summary>
    private bool Capture(Bitmap bitmap, byte[] bgra)
    {
        Rectangle bounds;
        lock (_gate) bounds = _bounds;
        try
        {
            using (var g = Graphics.FromImage(bitmap))
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
        }
        catch (Win32Exception)
        {
            // Secure desktop (UAC, Ctrl+Alt+Del) or lock screen: GDI cannot read it from here.
            return false;
        }
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            // 32 bits per pixel: the stride is exactly width * 4.
            Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return true;
    }

    private async Task SendFrameAsync(string sessionId, SignalRService signalR, WebRTCAgentService? webRtc,
        Bitmap bitmap, byte[] bgra, int frameRate, int quality, int captureMs)
    {
        var keyFrame = _video.ConsumeKeyFrameRequest();
        // Activity detection sees every frame; an unchanged screen sends nothing unless a key frame is due.
        if (!_video.ShouldSendFrame(bgra) && !keyFrame) return;
        _video.ApplyPendingResolutionScale();
        _video.ApplyPendingEncoderBitrate();
        var encoder = _video.Encoder;
        if (encoder == null) return;
        var frame = encoder.EncodeFrame(bgra, bitmap.Width * 4, keyFrame);
        if (frame == null || frame.Data.Length == 0)
        {
            if (keyFrame) _video.RequestKeyFrame();
            return;
        }
        if (frame.Codec == VideoCodec.Jpeg && frame.Data.Length > FrameTransportLimits.MaxRelayFrameBytes)
            frame.Data = BoundedJpegEncoder.Encode(bitmap, quality, FrameTransportLimits.MaxRelayFrameBytes);

        var number = _video.NextFrameNumber();
        var stats = new FrameStats
        {
            FrameNumber = number,
            SentTime = DateTime.UtcNow,
            EncodeTimeMs = frame.EncodeTimeMs,
            FrameSizeBytes = frame.Data.Length,
            IsKeyFrame = frame.IsKeyFrame
        };
        var fps = Math.Max(1, _video.GetCurrentFps(frameRate));
        var sent = webRtc != null && await webRtc.TrySendFrameAsync(frame.Data, frame.Width, frame.Height,
            (int)frame.Codec, frame.IsKeyFrame, (uint)(90000 / fps), number);
        if (!sent)
            sent = await signalR.SendEncryptedFrameAsync(sessionId, frame.Data, frame.Width, frame.Height, frame.Codec, frame.IsKeyFrame, number);
        if (sent)
        {
            _video.RecordFrameSent(stats);
            _telemetry?.RecordFrameMetrics(captureMs, (int)frame.EncodeTimeMs, frame.Data.Length, frame.Width, frame.Height,
                frame.Codec.ToString(), _video.UseHardwareEncoder, encoder.EncoderName, frame.IsKeyFrame,
                (_video.BitrateController?.CurrentBitrate ?? 0) / 1000);
        }
        else
            // A lost frame breaks the chain of delta frames: the next one starts over.
            _video.RequestKeyFrame();
    }

    private static bool IsScreenSaverRunning()
    {
        var running = 0;
        return SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref running, 0) && running != 0;
    }

    /// <summary>Cursor position and shape; a shape goes out once per session, later by its hash.</summary>
    private sealed class CursorState
    {
        private readonly HashSet<long> _sentShapes = new();
        private IntPtr _handle;
        private (long Hash, int HotspotX, int HotspotY) _shape;
        private (int X, int Y, long Hash, bool Visible)? _last;

        public async Task SendAsync(string sessionId, SignalRService signalR, Rectangle bounds)
        {
            var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref info)) return;
            var visible = (info.flags & CURSOR_SHOWING) != 0 && bounds.Contains(info.ptScreenPos.X, info.ptScreenPos.Y);
            if (visible && info.hCursor != _handle && ReadShape(info.hCursor) is { } shape)
            {
                _handle = info.hCursor;
                _shape = (shape.Hash, shape.HotspotX, shape.HotspotY);
                if (_sentShapes.Add(shape.Hash))
                    await signalR.SendCursorShapeAsync(sessionId, shape.Hash, shape.Width, shape.Height, shape.Bgra);
            }
            var now = (info.ptScreenPos.X - bounds.Left, info.ptScreenPos.Y - bounds.Top, _shape.Hash, visible);
            if (_last == now) return;
            _last = now;
            await signalR.SendCursorPositionAsync(sessionId, now.Item1, now.Item2, _shape.HotspotX, _shape.HotspotY, _shape.Hash, visible);
        }

        /// <summary>BGRA pixels of a cursor: colour cursors keep their alpha (or take it from the
        /// mask); monochrome ones are drawn black and white from their AND and XOR masks.</summary>
        private static (long Hash, int Width, int Height, int HotspotX, int HotspotY, byte[] Bgra)? ReadShape(IntPtr cursor)
        {
            if (!GetIconInfo(cursor, out var icon)) return null;
            try
            {
                var mask = ReadBits(icon.hbmMask, out var width, out var maskHeight);
                if (mask == null) return null;
                byte[]? bgra;
                int height;
                if (icon.hbmColor != IntPtr.Zero)
                {
                    bgra = ReadBits(icon.hbmColor, out _, out height);
                    if (bgra == null) return null;
                    var hasAlpha = false;
                    for (var i = 3; i < bgra.Length && !hasAlpha; i += 4) hasAlpha = bgra[i] != 0;
                    if (!hasAlpha)
                        for (var i = 0; i < bgra.Length && i < mask.Length; i += 4) bgra[i + 3] = (byte)(mask[i] != 0 ? 0 : 255);
                }
                else
                {
                    height = maskHeight / 2;
                    bgra = new byte[width * height * 4];
                    for (var i = 0; i < bgra.Length; i += 4)
                    {
                        bool and = mask[i] != 0, xor = mask[i + bgra.Length] != 0;
                        // AND 1 + XOR 0 is transparent; XOR 1 is white (inverting pixels too), else black.
                        var value = (byte)(xor && !and ? 255 : 0);
                        bgra[i] = bgra[i + 1] = bgra[i + 2] = value;
                        bgra[i + 3] = (byte)(and && !xor ? 0 : 255);
                    }
                }
                // FNV-1a over size, hotspot and pixels: the same shape gets the same hash.
                var hash = unchecked((long)14695981039346656037UL);
                foreach (var b in BitConverter.GetBytes(width).Concat(BitConverter.GetBytes(height))
                             .Concat(BitConverter.GetBytes(icon.xHotspot)).Concat(BitConverter.GetBytes(icon.yHotspot)).Concat(bgra))
                    hash = unchecked((hash ^ b) * 1099511628211L);
                return (hash, width, height, icon.xHotspot, icon.yHotspot, bgra);
            }
            finally
            {
                if (icon.hbmMask != IntPtr.Zero) DeleteObject(icon.hbmMask);
                if (icon.hbmColor != IntPtr.Zero) DeleteObject(icon.hbmColor);
            }
        }

        /// <summary>A bitmap's pixels as top-down 32-bit BGRA.</summary>
        private static byte[]? ReadBits(IntPtr bitmap, out int width, out int height)
        {
            width = height = 0;
            if (bitmap == IntPtr.Zero || GetObject(bitmap, Marshal.SizeOf<BITMAP>(), out var bm) == 0) return null;
            width = bm.bmWidth;
            height = bm.bmHeight;
            var header = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32
            };
            var bits = new byte[width * height * 4];
            var dc = GetDC(IntPtr.Zero);
            try
            {
                return GetDIBits(dc, bitmap, 0, (uint)height, bits, ref header, 0) == height ? bits : null;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, dc);
            }
        }
    }

    private const int CURSOR_SHOWING = 0x1;
    private const uint SPI_GETSCREENSAVERRUNNING = 0x0072;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO { public int cbSize; public int flags; public IntPtr hCursor; public POINT ptScreenPos; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO { public int fIcon; public int xHotspot; public int yHotspot; public IntPtr hbmMask; public IntPtr hbmColor; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public IntPtr bmBits; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);
    [DllImport("gdi32.dll")] private static extern int GetObject(IntPtr handle, int size, out BITMAP bitmap);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
}
