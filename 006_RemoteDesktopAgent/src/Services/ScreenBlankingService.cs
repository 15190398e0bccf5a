using System.Runtime.InteropServices;

namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Out-of-band black-screen privacy: a black, click-through, topmost window over every monitor.
/// The windows are excluded from screen capture (WDA_EXCLUDEFROMCAPTURE, Windows 10 2004 and
/// later), so the viewer still sees the desktop while the person at this machine sees black.
/// Where Windows cannot exclude them, blanking is refused rather than blinding the viewer too.
/// </summary>
public sealed class ScreenBlankingService
{
    private readonly object _lock = new();
    private List<BlankingForm>? _forms;

    public bool IsBlanked
    {
        get { lock (_lock) return _forms != null; }
    }

    /// <summary>Blanks or restores the local screens; returns whether they are blanked now.</summary>
    public bool SetBlanked(bool blanked)
    {
        lock (_lock)
        {
            if (blanked == (_forms != null)) return blanked;
            if (!blanked)
            {
                var forms = _forms!;
                _forms = null;
                forms[0].BeginInvoke(() =>
                {
                    foreach (var form in forms) form.Close();
                    Application.ExitThread();
                });
                return false;
            }

            var shown = new TaskCompletionSource<List<BlankingForm>?>();
            var thread = new Thread(() =>
            {
                var forms = Screen.AllScreens.Select(screen => new BlankingForm(screen.Bounds)).ToList();
                foreach (var form in forms) form.Show();
                if (!forms.All(form => form.ExcludedFromCapture))
                {
                    foreach (var form in forms) form.Close();
                    shown.SetResult(null);
                    return;
                }
                shown.SetResult(forms);
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            _forms = shown.Task.Result;
            if (_forms == null)
                Program.Log("Screen blanking refused: this Windows cannot hide the blanking window from capture");
            return _forms != null;
        }
    }

    private sealed class BlankingForm : Form
    {
        private const int WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
            WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11, LWA_ALPHA = 0x2;

        public bool ExcludedFromCapture { get; private set; }

        public BlankingForm(Rectangle bounds)
        {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.Black;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
        }

        // Clicks and keys pass through to the desktop the viewer controls.
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE;
                return cp;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
            ExcludedFromCapture = SetWindowDisplayAffinity(Handle, WDA_EXCLUDEFROMCAPTURE);
        }

        [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
        [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr window, uint colorKey, byte alpha, uint flags);
    }
}
