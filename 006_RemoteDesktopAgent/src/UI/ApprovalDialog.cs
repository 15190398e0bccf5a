/*
 * Shows a modal, always-on-top, right-to-left prompt that asks the local user to approve or deny
 * an incoming remote connection, and reports the answer as a bool. ShowApproval runs the dialog on
 * its own STA thread and joins it, so the caller blocks until the dialog closes. The approve
 * button, the deny button and a one-second countdown each set IsApproved and DialogResult before
 * calling Close, and only approve sets true. Closing by the window's close box leaves IsApproved
 * at its default false, and OnFormClosing stops and releases the timer on every close path.
 */
namespace RemoteDesktop.Agent.UI;

/// <summary>
/// דיאלוג אישור כניסה — מצב מלווה.
///
/// הדיאלוג:
///   - RTL עם עברית
///   - TopMost כדי שלא ייעלם מאחורי חלונות אחרים
///   - Timeout: 60 שניות כברירת מחדל אם לא אושר ← נדחה אוטומטית
/// </summary>
public class ApprovalDialog : Form
{
    /// <summary>
    /// Raises Tick on the UI thread once a second; its handler drives the automatic denial.
    /// </summary>
    private readonly System.Windows.Forms.Timer _countdownTimer;
    /// <summary>
    /// Seconds left before automatic denial; starts at timeoutSeconds and drops by one per tick.
    /// </summary>
    private int _remainingSeconds;
    private readonly Label _timerLabel;
    private readonly Button _approveButton;
    private readonly Button _denyButton;

    /// <summary>
    /// Stays false unless the approve button is clicked; ShowApproval reads it after ShowDialog
    /// returns.
    /// </summary>
    public bool IsApproved { get; private set; }

    public ApprovalDialog(string requesterName, string requesterInfo,
                          string reason, int timeoutSeconds = 60)
    {
        // A timeoutSeconds of 0 or less does not deny at once: the first tick, one second later,
        // brings the count to at most -1, which the <= 0 check catches. Example: 60 gives 60
        // ticks, with denial on the tick that reaches 0.
        _remainingSeconds = timeoutSeconds;

        // ── עיצוב ──
        Text = "QUATELOR Remote Desktop — בקשת חיבור";
        Size = new Size(440, 340);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Keeps the prompt above other windows so the request stays visible until answered.
        TopMost = true;
        RightToLeft = RightToLeft.Yes;
        // Mirrors the form's layout, so the X coordinates used below are applied from the right
        // edge and the approve button at X 230 lands on the left.
        RightToLeftLayout = true;
        BackColor = Color.FromArgb(30, 30, 46);
        ForeColor = Color.FromArgb(226, 232, 240);
        Font = new Font("Segoe UI", 10);

        // ── Icon ──
        var iconLabel = new Label
        {
            Text = "🖥\uFE0F",
            Font = new Font("Segoe UI Emoji", 32),
            AutoSize = true,
            Location = new Point(190, 10),
            BackColor = Color.Transparent
        };
        Controls.Add(iconLabel);

        // ── כותרת ──
        var titleLabel = new Label
        {
            Text = "בקשת חיבור מרחוק",
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.FromArgb(66, 153, 225),
            AutoSize = false,
            Size = new Size(400, 30),
            Location = new Point(10, 55),
            TextAlign = ContentAlignment.MiddleCenter
        };
        Controls.Add(titleLabel);

        // ── פרטי מבקש ──
        var infoPanel = new Panel
        {
            BackColor = Color.FromArgb(45, 55, 72),
            Location = new Point(20, 95),
            Size = new Size(390, 90)
        };
        Controls.Add(infoPanel);

        var nameLabel = new Label
        {
            Text = $"👤 {requesterName}",
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            ForeColor = Color.FromArgb(226, 232, 240),
            AutoSize = false,
            Size = new Size(370, 25),
            Location = new Point(10, 10),
            TextAlign = ContentAlignment.MiddleRight
        };
        infoPanel.Controls.Add(nameLabel);

        var detailLabel = new Label
        {
            Text = requesterInfo,
            ForeColor = Color.FromArgb(148, 163, 184),
            AutoSize = false,
            Size = new Size(370, 20),
            Location = new Point(10, 35),
            TextAlign = ContentAlignment.MiddleRight
        };
        infoPanel.Controls.Add(detailLabel);

        // The reason row is added only for a non-empty reason, so with ShowApproval's default
        // empty string the panel's third row stays blank.
        if (!string.IsNullOrEmpty(reason))
        {
            var reasonLabel = new Label
            {
                Text = $"סיבה: {reason}",
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = false,
                Size = new Size(370, 20),
                Location = new Point(10, 58),
                TextAlign = ContentAlignment.MiddleRight
            };
            infoPanel.Controls.Add(reasonLabel);
        }

        // ── אזהרה ──
        var warningLabel = new Label
        {
            Text = "🔒 החיבור מוצפן מקצה לקצה",
            ForeColor = Color.FromArgb(104, 211, 145),
            Font = new Font("Segoe UI", 9),
            AutoSize = false,
            Size = new Size(400, 20),
            Location = new Point(10, 195),
            TextAlign = ContentAlignment.MiddleCenter
        };
        Controls.Add(warningLabel);

        // ── טימר ──
        _timerLabel = new Label
        {
            Text = $"נדחה אוטומטית בעוד {_remainingSeconds} שניות",
            ForeColor = Color.FromArgb(246, 173, 85),
            Font = new Font("Segoe UI", 9),
            AutoSize = false,
            Size = new Size(400, 20),
            Location = new Point(10, 218),
            TextAlign = ContentAlignment.MiddleCenter
        };
        Controls.Add(_timerLabel);

        // ── כפתורים ──
        _approveButton = new Button
        {
            Text = "✅ אשר חיבור",
            BackColor = Color.FromArgb(72, 187, 120),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            Size = new Size(180, 45),
            Location = new Point(230, 248),
            Cursor = Cursors.Hand
        };
        _approveButton.FlatAppearance.BorderSize = 0;
        // Setting DialogResult before Close makes ShowDialog return OK; this handler is the only
        // place IsApproved becomes true.
        _approveButton.Click += (_, _) =>
        {
            IsApproved = true;
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(_approveButton);

        _denyButton = new Button
        {
            Text = "❌ דחה",
            BackColor = Color.FromArgb(229, 62, 62),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            Size = new Size(180, 45),
            Location = new Point(20, 248),
            Cursor = Cursors.Hand
        };
        _denyButton.FlatAppearance.BorderSize = 0;
        // Deny sets the same values as a timeout, so a caller cannot tell an explicit refusal from
        // an expired prompt.
        _denyButton.Click += (_, _) =>
        {
            IsApproved = false;
            DialogResult = DialogResult.Cancel;
            Close();
        };
        Controls.Add(_denyButton);

        // ── Timer -- ספירה לאחור ──
        _countdownTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // Each tick lowers the count and refreshes the label first, so the label shows 0 on the
        // final tick; stopping the timer before Close keeps a further tick from firing while the
        // form closes.
        _countdownTimer.Tick += (_, _) =>
        {
            _remainingSeconds--;
            _timerLabel.Text = $"נדחה אוטומטית בעוד {_remainingSeconds} שניות";
            if (_remainingSeconds <= 0)
            {
                _countdownTimer.Stop();
                IsApproved = false;
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };
        _countdownTimer.Start();

        // ── צליל התראה ──
        System.Media.SystemSounds.Exclamation.Play();
    }

    /// <summary>
    /// Runs for the buttons, the timeout and the close box alike, so the timer is stopped and
    /// released however the dialog goes away.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _countdownTimer.Stop();
        _countdownTimer.Dispose();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// מציג את הדיאלוג ומחזיר true אם אושר
    /// רץ על thread STA נפרד — חוסם עד אישור/דחייה/timeout
    /// </summary>
    public static bool ShowApproval(string requesterName, string requesterInfo,
                                     string reason = "", int timeoutSeconds = 60)
    {
        // Written on the dialog thread and read only after Join, which orders the write before the
        // read.
        bool approved = false;

        // WinForms needs an STA thread with a message loop, which ShowDialog supplies here, so a
        // caller on any thread can request approval.
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            // The using declaration disposes the form when the lambda ends, after IsApproved has
            // already been copied out.
            using var dialog = new ApprovalDialog(requesterName, requesterInfo, reason, timeoutSeconds);
            dialog.ShowDialog();
            approved = dialog.IsApproved;
        });

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join has no timeout; the call returns only once the dialog closes, which the countdown
        // normally limits to about timeoutSeconds.
        thread.Join(); // Blocks until dialog closes

        return approved;
    }
}
