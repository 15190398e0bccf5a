/*
 * Shows the agent's status as a Windows Forms tray icon with a context menu, run on its own STA
 * background thread with its own message loop. Start launches that thread and waits up to five
 * seconds for the icon to appear. UpdateState and ShowNotification may be called from any thread
 * and are marshalled onto the tray thread through the context menu's handle. ApplyState redraws a
 * generated colored icon, tooltip, menu entries and balloons. Menu clicks raise the events on the
 * tray thread, and Dispose tears the UI down there and ends its message loop.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Agent.UI;

/// <summary>
/// System Tray Icon with right click context menu for agent
/// - Shows connection status
/// - Quick access to settings
/// - Exit application
/// </summary>
public class SystemTrayService : IDisposable
{
    /// <summary>
    /// Created and changed only on the tray thread; other threads reach them through the menu's
    /// BeginInvoke or Invoke.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _contextMenu;
    private Thread? _trayThread;
    /// <summary>
    /// Signalled once the icon is visible, which is the point Start waits for.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    private TrayState _currentState = TrayState.Disconnected;
    private string _sessionInfo = "";

    public enum TrayState
    {
        Disconnected,
        Connected,
        SessionActive,
        Error,
        Updating
    }

    /// <summary>
    /// These events are raised on the tray thread from menu or icon handlers.
    /// </summary>
    public event Action? OnExitRequested;
    public event Action? OnSettingsRequested;
    public event Action? OnDisconnectSessionRequested;

    /// <summary>
    /// Start tray icon in dedicated STA thread
    /// Windows Forms requires STA thread
    /// </summary>
    public void Start()
    {
        _trayThread = new Thread(TrayThreadProc);
        _trayThread.SetApartmentState(ApartmentState.STA);
        // Background, so the tray thread does not keep the process alive on exit.
        _trayThread.IsBackground = true;
        _trayThread.Start();
        // Returns after 5000 ms even if the icon is not ready; UpdateState then drops updates
        // until it is.
        _ready.Wait(5000);
    }

    private void TrayThreadProc()
    {
        Application.EnableVisualStyles();

        // Build context menu
        _contextMenu = new ContextMenuStrip();
        // The title row has no click handler and is disabled.
        _contextMenu.Items.Add("QUATELOR Remote Desktop Agent", null, null!).Enabled = false;
        _contextMenu.Items.Add(new ToolStripSeparator());

        // Item names are the keys ApplyState uses with Items.Find.
        var statusItem = new ToolStripMenuItem("Status: Disconnected") { Enabled = false, Name = "status" };
        _contextMenu.Items.Add(statusItem);

        // Hidden until a session becomes active.
        var sessionItem = new ToolStripMenuItem("Session: -") { Enabled = false, Name = "session", Visible = false };
        _contextMenu.Items.Add(sessionItem);

        _contextMenu.Items.Add(new ToolStripSeparator());

        var disconnectItem = new ToolStripMenuItem("Disconnect Session", null, (_, _) => OnDisconnectSessionRequested?.Invoke())
        {
            Name = "disconnect",
            Visible = false
        };
        _contextMenu.Items.Add(disconnectItem);

        _contextMenu.Items.Add("Settings...", null, (_, _) => OnSettingsRequested?.Invoke());
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add("Exit", null, (_, _) => OnExitRequested?.Invoke());

        // Create the menu handle on this thread so InvokeRequired is reliable from other threads.
        _ = _contextMenu.Handle;

        // Create tray icon
        _notifyIcon = new NotifyIcon
        {
            Icon = CreateStateIcon(TrayState.Disconnected),
            Text = "QUATELOR Remote Desktop Agent - Disconnected",
            ContextMenuStrip = _contextMenu,
            Visible = true
        };

        // Double-clicking the icon does the same as the Settings entry.
        _notifyIcon.DoubleClick += (_, _) => OnSettingsRequested?.Invoke();

        // Signalled only after the icon exists; Application.Run then blocks this thread until
        // ExitThread is called.
        _ready.Set();

        // Run message loop
        Application.Run();
    }

    /// <summary>
    /// Update tray state from any thread
    /// </summary>
    public void UpdateState(TrayState state, string info = "")
    {
        _currentState = state;
        _sessionInfo = info;

        // Updates made before Start has built the icon are dropped, although the state fields are
        // still stored.
        if (_notifyIcon == null)
        {
            return;
        }

        try
        {
            // Calls from other threads are queued with BeginInvoke and return without waiting for
            // the UI to change.
            if (_contextMenu?.InvokeRequired == true)
            {
                _contextMenu.BeginInvoke((() => ApplyState(state, info)));
                return;
            }

            ApplyState(state, info);
        }
        catch (InvalidOperationException)
        {
            // UI thread is shutting down.
        }
    }

    private void ApplyState(TrayState state, string info)
    {
        if (_notifyIcon == null || _contextMenu == null)
        {
            return;
        }

        // The maps are rebuilt on each call because several entries embed the info text.
        var statusMap = new Dictionary<TrayState, string>
        {
            [TrayState.Disconnected] = "Disconnected",
            [TrayState.Connected] = "Connected — Waiting",
            [TrayState.SessionActive] = $"Session Active: {info}",
            [TrayState.Error] = $"Error: {info}",
            [TrayState.Updating] = "Updating..."
        };

        var tooltipMap = new Dictionary<TrayState, string>
        {
            [TrayState.Disconnected] = "QUATELOR Agent - Disconnected",
            [TrayState.Connected] = "QUATELOR Agent - Connected, waiting for sessions",
            [TrayState.SessionActive] = $"QUATELOR Agent - Active session: {info}",
            [TrayState.Error] = $"QUATELOR Agent - Error: {info}",
            [TrayState.Updating] = "QUATELOR Agent - Updating..."
        };

        // The old icon is disposed only after the new one is shown, since each CreateStateIcon
        // call returns a new icon.
        var previousIcon = _notifyIcon.Icon;
        _notifyIcon.Icon = CreateStateIcon(state);
        previousIcon?.Dispose();
        // NotifyIcon.Text is limited in length by Windows Forms, so a tooltip with long info text
        // falls back to the short name.
        try
        {
            _notifyIcon.Text = tooltipMap.GetValueOrDefault(state, "QUATELOR Agent");
        }
        catch (ArgumentException)
        {
            _notifyIcon.Text = "QUATELOR Agent";
        }

        // Searches only top-level menu items.
        var statusItem = _contextMenu.Items.Find("status", false).FirstOrDefault();
        if (statusItem is not null)
        {
            statusItem.Text = $"Status: {statusMap.GetValueOrDefault(state, "Unknown")}";
        }

        var sessionItem = _contextMenu.Items.Find("session", false).FirstOrDefault();
        if (sessionItem is not null)
        {
            sessionItem.Visible = state == TrayState.SessionActive;
            // The session text is updated even while the item is hidden.
            sessionItem.Text = $"Session: {info}";
        }

        var disconnectItem = _contextMenu.Items.Find("disconnect", false).FirstOrDefault();
        if (disconnectItem is not null)
        {
            disconnectItem.Visible = state == TrayState.SessionActive;
        }

        // Show balloon notification on state change
        if (state == TrayState.SessionActive)
        {
            _notifyIcon.ShowBalloonTip(3000, "QUATELOR Remote Desktop", $"Session started: {info}", ToolTipIcon.Info);
        }
        else if (state == TrayState.Error)
        {
            _notifyIcon.ShowBalloonTip(5000, "QUATELOR Remote Desktop", $"Error: {info}", ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Create color icon based on state
    /// No external icon files needed
    /// </summary>
    private static Icon CreateStateIcon(TrayState state)
    {
        var color = new Dictionary<TrayState, Color>
        {
            [TrayState.Disconnected] = Color.Gray,
            [TrayState.Connected] = Color.FromArgb(72, 187, 120),   // Green
            [TrayState.SessionActive] = Color.FromArgb(66, 153, 225),  // Blue
            [TrayState.Error] = Color.FromArgb(229, 62, 62),    // Red
            [TrayState.Updating] = Color.FromArgb(246, 173, 85)    // Orange
        }.GetValueOrDefault(state, Color.Gray);

        using var bitmap = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);

        // Draw colored circle
        using var brush = new SolidBrush(color);
        // The circle is inset by one pixel in the 16×16 bitmap so its border stays within the
        // image.
        g.FillEllipse(brush, 1, 1, 14, 14);

        // White border
        using var pen = new Pen(Color.White, 1);
        g.DrawEllipse(pen, 1, 1, 14, 14);

        // GetHicon creates a native handle that Icon.FromHandle does not take ownership of, so
        // the icon is cloned into an owned copy and the native handle is destroyed.
        var hIcon = bitmap.GetHicon();
        try
        {
            using var tempIcon = Icon.FromHandle(hIcon);
            return (Icon)tempIcon.Clone();
        }
        finally
        {
            // In finally, so the native handle is released even if the clone fails.
            DestroyIcon(hIcon);
        }
    }

    /// <summary>
    /// Native call that frees the handle created by GetHicon.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Show a balloon notification
    /// </summary>
    public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
    {
        if (_notifyIcon == null) return;

        try
        {
            if (_contextMenu?.InvokeRequired == true)
            {
                // The closure reads the field on the tray thread when the call runs, after the
                // null check above.
                _contextMenu.BeginInvoke((() =>
                {
                    _notifyIcon.ShowBalloonTip(3000, title, message, icon);
                }));
                return;
            }

            _notifyIcon.ShowBalloonTip(3000, title, message, icon);
        }
        catch (ObjectDisposedException) { /* Shutting down */ }
        catch (InvalidOperationException) { /* Shutting down */ }
    }

    public void Dispose()
    {
        if (_notifyIcon is not null)
        {
            try
            {
                if (_contextMenu?.InvokeRequired == true)
                {
                    // Invoke waits, so teardown has finished before Dispose goes on; ExitThread
                    // ends Application.Run, which lets the tray thread finish.
                    _contextMenu.Invoke((() =>
                    {
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        _contextMenu?.Dispose();
                        Application.ExitThread();
                    }));
                }
                else
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _contextMenu?.Dispose();
                }
            }
            catch (ObjectDisposedException) { /* Shutting down */ }
            catch (InvalidOperationException) { /* Shutting down */ }
        }

        // Released whether or not the icon was ever created.
        _ready.Dispose();
    }
}
