using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Agent.Services;

/// <summary>
/// The local clipboard, on its own STA thread: puts the viewer's clipboard here and reports
/// local clipboard changes, each only as the viewer's ClipboardSyncSettings allow.
/// </summary>
public sealed class ClipboardService : IDisposable
{
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly Func<bool> _mayRead;
    private ClipboardWindow? _window;
    private uint _ownSequence;

    /// <summary>The viewer's settings (ReceiveClipboardSettings); defaults until it sends some.</summary>
    public ClipboardSyncSettings Settings { get; set; } = new();

    /// <summary>The local clipboard changed (not by this service) and may go to the viewer.</summary>
    public event Action<ClipboardData>? OnLocalClipboardChanged;

    /// <param name="mayRead">Whether the local clipboard may be read for the viewer now.</param>
    public ClipboardService(Func<bool> mayRead)
    {
        _mayRead = mayRead;
    }

    public void Start()
    {
        var thread = new Thread(() =>
        {
            // The handle is made without showing the window.
            _window = new ClipboardWindow(this);
            AddClipboardFormatListener(_window.Handle);
            _ready.Set();
            Application.Run();
            RemoveClipboardFormatListener(_window.Handle);
            _window.Dispose();
        });
        // The clipboard needs an STA thread with a message loop.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        _ready.Wait(5000);
    }

    /// <summary>Puts the viewer's clipboard here, on the clipboard thread.</summary>
    public void SetLocal(ClipboardData data)
    {
        var settings = Settings;
        if (settings.Direction is not (ClipboardSyncDirection.Bidirectional or ClipboardSyncDirection.ClientToAgentOnly)
            || data.SizeBytes > settings.MaxDataSizeBytes)
            return;
        _window?.BeginInvoke(() =>
        {
            try
            {
                switch (data.ContentType)
                {
                    case ClipboardContentType.Text when settings.SyncText && !string.IsNullOrEmpty(data.Text):
                        Clipboard.SetText(data.Text);
                        break;
                    case ClipboardContentType.RichText when settings.SyncText && !string.IsNullOrEmpty(data.Text):
                        Clipboard.SetText(data.Text, TextDataFormat.Rtf);
                        break;
                    case ClipboardContentType.Image when settings.SyncImages && data.BinaryData is { Length: > 0 }:
                        using (var stream = new MemoryStream(data.BinaryData))
                        using (var image = Image.FromStream(stream))
                            Clipboard.SetImage(image);
                        break;
                    default:
                        // File lists name the viewer's files, which are not on this machine.
                        Program.Log($"Clipboard {data.ContentType} from the viewer not applied");
                        return;
                }
                _ownSequence = GetClipboardSequenceNumber();
            }
            catch (Exception ex)
            {
                // Another program may hold the clipboard open.
                Program.Log($"Setting the clipboard failed: {ex.Message}");
            }
        });
    }

    private void OnClipboardUpdate()
    {
        var settings = Settings;
        if (GetClipboardSequenceNumber() == _ownSequence || !_mayRead()
            || settings.Direction is not (ClipboardSyncDirection.Bidirectional or ClipboardSyncDirection.AgentToClientOnly))
            return;
        try
        {
            ClipboardData? data = null;
            if (settings.SyncText && Clipboard.ContainsText())
            {
                data = new ClipboardData { ContentType = ClipboardContentType.Text, Text = Clipboard.GetText() };
            }
            else if (settings.SyncImages && Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                using (image)
                using (var stream = new MemoryStream())
                {
                    image.Save(stream, ImageFormat.Png);
                    data = new ClipboardData { ContentType = ClipboardContentType.Image, BinaryData = stream.ToArray(), ImageFormat = "png" };
                }
            }
            if (data == null || data.SizeBytes > settings.MaxDataSizeBytes) return;
            data.Source = ClipboardSource.Agent;
            data.CaptureTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            OnLocalClipboardChanged?.Invoke(data);
        }
        catch (Exception ex)
        {
            Program.Log($"Reading the clipboard failed: {ex.Message}");
        }
    }

    public void Dispose()
    {
        try { _window?.BeginInvoke(Application.ExitThread); } catch (InvalidOperationException) { }
    }

    /// <summary>Never-shown window that receives WM_CLIPBOARDUPDATE and runs work on the clipboard thread.</summary>
    private sealed class ClipboardWindow(ClipboardService owner) : Form
    {
        private const int WM_CLIPBOARDUPDATE = 0x031D;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLIPBOARDUPDATE) owner.OnClipboardUpdate();
            base.WndProc(ref m);
        }
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RemoveClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
}
