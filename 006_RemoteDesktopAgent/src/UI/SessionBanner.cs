namespace RemoteDesktop.Agent.UI;

/// <summary>
/// באנר "מחשב מנוהל" -- נראה תמיד במהלך session פעיל.
///
/// מה הלקוח רואה:
///   פס כחול בחלק העליון של המסך (semi-transparent)
///   "🔒 [שם המנהל] שולט במחשב"
///   כפתור "נתק"
///
/// חשוב:
///   - שקוף חלקית כדי לא לחסום תוכן
///   - ניתן לגרירה
///   - נשאר מוצג עד disconnect
///   - Always On Top
/// </summary>
public class SessionBanner : Form
{
    private readonly System.Windows.Forms.Timer _blinkTimer;
    private bool _blinkState;
    private readonly Label _statusLabel;
    /// <summary>
    /// One banner per process. It is set from the banner thread once the form exists and cleared by
    /// Hide or when the message loop ends.
    /// </summary>
    private static SessionBanner? _instance;
    private static object? _pending;
    private static readonly object _lock = new();

    // ── Events ──
    public event Action? OnDisconnectRequested;

    private SessionBanner(string controllerName)
    {
        // ── מאפיינים ──
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;

        // ── מיקום: עליון-מרכז ──
        var screen = Screen.PrimaryScreen!;
        Width = 360;
        Height = 32;
        // Centres horizontally on the primary screen's working area. For a width of 1920 the
        // banner goes at (1920 - 360) / 2 = 780, y = 0.
        Location = new Point(
            (screen.WorkingArea.Width - Width) / 2,
            0);

        BackColor = Color.FromArgb(66, 153, 225);
        // At 0.85 opacity, content underneath stays partly visible through the bar.
        Opacity = 0.85;

        // ── תוכן ──
        var dotLabel = new Label
        {
            Text = "●", ForeColor = Color.FromArgb(252, 129, 129),
            Font = new Font("Segoe UI", 10), AutoSize = true,
            Location = new Point(8, 5), BackColor = Color.Transparent
        };
        Controls.Add(dotLabel);

        _statusLabel = new Label
        {
            Text = $"🔒 {controllerName} שולט במחשב",
            ForeColor = Color.White, Font = new Font("Segoe UI", 9),
            AutoSize = false, Size = new Size(240, 24),
            Location = new Point(28, 5), TextAlign = ContentAlignment.MiddleRight,
            BackColor = Color.Transparent, RightToLeft = RightToLeft.Yes
        };
        Controls.Add(_statusLabel);

        var disconnectBtn = new Button
        {
            Text = "✕ נתק", BackColor = Color.FromArgb(229, 62, 62),
            ForeColor = Color.White, Font = new Font("Segoe UI", 8, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, Size = new Size(60, 24),
            Location = new Point(290, 4), Cursor = Cursors.Hand
        };
        disconnectBtn.FlatAppearance.BorderSize = 0;
        // Raises the event on the banner's UI thread. Handlers that touch other UI must marshal
        // themselves.
        disconnectBtn.Click += (_, _) => OnDisconnectRequested?.Invoke();
        Controls.Add(disconnectBtn);

        // ── Blink animation for the dot ──
        _blinkTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _blinkTimer.Tick += (_, _) =>
        {
            _blinkState = !_blinkState;
            dotLabel.ForeColor = _blinkState
                ? Color.FromArgb(252, 129, 129)  // red
                : Color.FromArgb(72, 187, 120);  // green
        };
        _blinkTimer.Start();

        // ── Draggable ──
        MouseDown += (_, e) =>
        {
            // Only a left-button press on the form background starts a drag. Presses on the labels
            // and the button do not reach this handler.
            if (e.Button == MouseButtons.Left)
            {
                // Mouse capture is released before the message is passed to WndProc, so Windows
                // can take over the pointer and move the borderless window.
                Capture = false;
                var message = Message.Create(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                WndProc(ref message);
            }
        };
    }

    /// <summary>מציג באנר על thread נפרד (לא חוסם)</summary>
    public static void Show(string controllerName, Action? onDisconnect = null)
    {
        // The check and the reservation of the slot happen under the lock. The new instance is
        // published later, from inside the banner thread.
        var token = new object();
        lock (_lock)
        {
            if (_instance != null || _pending != null) return; // Already showing
            _pending = token;
        }

        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            var banner = new SessionBanner(controllerName);
            if (onDisconnect != null)
                banner.OnDisconnectRequested += onDisconnect;
            // Until this line runs, Hide cancels the pending start instead of closing a banner.
            _ = banner.Handle;
            lock (_lock)
            {
                if (_pending != token)
                {
                    banner._blinkTimer.Dispose();
                    banner.Dispose();
                    return;
                }
                _pending = null;
                _instance = banner;
            }
            Application.Run(banner);
            // Clears the slot, if it still holds this banner, once the message loop ends, whether
            // the banner closed itself or was closed by Hide.
            lock (_lock) { if (_instance == banner) _instance = null; }
        });

        thread.SetApartmentState(ApartmentState.STA);
        // As a background thread, an open banner does not keep the process alive on exit.
        thread.IsBackground = true;
        thread.Start();
    }

    public static void Hide()
    {
        SessionBanner? banner;
        // The instance is taken and cleared under the lock, so two Hide calls cannot both close
        // the same banner.
        lock (_lock)
        {
            _pending = null;
            if (_instance == null) return;
            banner = _instance;
            _instance = null;
        }

        try
        {
            // Hide is normally called from a non-UI thread, so the close is posted to the banner's
            // own thread.
            if (banner.InvokeRequired)
            {
                banner.BeginInvoke(() =>
                {
                    try
                    {
                        banner._blinkTimer.Stop();
                        banner._blinkTimer.Dispose();
                        banner.Close();
                    }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                    // Ends the banner thread's message loop even if Close threw, so
                    // Application.Run returns and the thread finishes.
                    Application.ExitThread();
                });
            }
            else
            {
                banner._blinkTimer.Stop();
                banner._blinkTimer.Dispose();
                banner.Close();
            }
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _blinkTimer.Stop();
        _blinkTimer.Dispose();
        base.OnFormClosing(e);
    }
}
