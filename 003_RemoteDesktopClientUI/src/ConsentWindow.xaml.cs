using System.Windows;
using System.Windows.Media;
using RemoteDesktop.Shared.Localization;
using RemoteDesktop.Shared.Models;
using Brushes = System.Windows.Media.Brushes;

namespace RemoteDesktop.Client.UI;

/// <summary>
/// Consent prompt shown on the machine being helped.
/// TeamViewer-style two steps:
///   Step 1: "Allow remote control?"  Allow / Deny
///   Step 2 (only after Allow): "How much access should this admin get?"
///           - View only   - lets them see the screen only
///           - Full control - view + mouse + keyboard
///           - Chat only    - no screen, just messaging
///           - Deny         - last chance to decline
/// The accepting buttons are locked for ~1s after they appear; focus starts on
/// Deny (the safe choice) — clicking "Allow" in Step 1 therefore can't be the
/// same physical click that picks a level in Step 2.
/// Auto-denies after 55s.
/// </summary>
public partial class ConsentWindow : Window
{
    /// <summary>
    /// Resolves once with the chosen level, or null for deny; callers await it through AskAsync.
    /// </summary>
    private readonly TaskCompletionSource<AccessLevel?> _result = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    private readonly DateTimeOffset _expires;
    private readonly ConsentRequestPayload _request;

    private ConsentWindow(ConsentRequestPayload request)
    {
        InitializeComponent();
        _request = request;
        // An absolute deadline, so the countdown follows real time even if timer ticks arrive
        // late.
        _expires = DateTimeOffset.UtcNow.AddSeconds(55);
        _timer.Tick += (_, _) => UpdateCountdown();
        ApplyTexts();
        Loc.Changed += ApplyTexts;
        // Loc.Changed is process-wide; unsubscribing stops a closed window from reacting and lets
        // it be collected.
        Closed += (_, _) => Loc.Changed -= ApplyTexts;
        _timer.Start();
        // Deny is never locked, so declining works at once.
        LockBriefly(AllowButton);
    }

    /// <summary>(Re)write every piece of UI text + direction from the current language.</summary>
    private void ApplyTexts()
    {
        FlowDirection = Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = Loc.T("consent.title") + "  V 1.86";
        TitleText.Text = Loc.T("consent.title");
        MessageText.Text = Loc.T(_request.ChatOnly ? "consent.message.chat" : "consent.message", _request.AdminName);
        AdminIdText.Text = Loc.T("consent.adminId", _request.AdminId);
        WarnText.Text = Loc.T(_request.ChatOnly ? "consent.warning.chat" : "consent.warning");
        AllowButton.Content = Loc.T("consent.allow");
        DenyButton.Content = Loc.T("consent.deny");
        QuestionText.Text = Loc.T("consent.question");
        ViewOnlyTitle.Text = Loc.T("consent.viewOnly");
        ViewOnlySub.Text = Loc.T("consent.viewOnly.sub");
        FullTitle.Text = Loc.T("consent.full");
        FullSub.Text = Loc.T("consent.full.sub");
        ChatOnlyTitle.Text = Loc.T("consent.chat");
        ChatOnlySub.Text = Loc.T("consent.chat.sub");
        Deny2Button.Content = Loc.T("consent.denyAfterAll");
        // Refreshes the countdown line too, so it switches language without waiting for the next
        // tick.
        UpdateCountdown();
    }

    public static Task<AccessLevel?> AskAsync(Window owner, ConsentRequestPayload request, CancellationToken ct)
    {
        // Owner is set only while the owner is visible, because WPF refuses an owner window that
        // has never been shown.
        var w = new ConsentWindow(request);
        // An owned window stays above its owner, even a fullscreen one.
        if (owner.IsVisible) w.Owner = owner;
        // The token may fire on any thread, so Finish is marshalled to this window's dispatcher;
        // cancelling counts as deny.
        ct.Register(() => w.Dispatcher.BeginInvoke(() => w.Finish(null)));
        w.Show();
        w.Activate();
        w.DenyButton.Focus();
        return w._result.Task;
    }

    /// <summary>Disable <paramref name="buttons"/> for ~1s so a click in flight can't hit them.</summary>
    private static void LockBriefly(params UIElement[] buttons)
    {
        foreach (var b in buttons)
        {
            b.IsEnabled = false;
        }

        // Each call gets its own timer, which stops after its first tick, so all the given buttons
        // unlock together 1200 ms later.
        var unlock = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1200),
        };
        unlock.Tick += (_, _) =>
        {
            unlock.Stop();
            foreach (var b in buttons)
            {
                b.IsEnabled = true;
            }
        };
        unlock.Start();
    }

    private void UpdateCountdown()
    {
        var left = _expires - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            Finish(null);
            return;
        }

        // Truncates, so 54.7 s left shows 54.
        CountdownText.Text = Loc.T("consent.countdown", (int)left.TotalSeconds);
    }

    private void Allow_Click(object sender, RoutedEventArgs e)
    {
        // A chat-only request has no level step — allowing it is chat-only consent.
        if (_request.ChatOnly)
        {
            Finish(AccessLevel.ChatOnly);
            return;
        }

        // Move to step 2 — keep this window open, ask the level.
        Step1.Visibility = Visibility.Collapsed;
        Step2.Visibility = Visibility.Visible;
        LockBriefly(ViewOnlyButton, FullButton, ChatOnlyButton);
        Deny2Button.Focus();
    }

    private void ViewOnly_Click(object sender, RoutedEventArgs e) => Finish(AccessLevel.ViewOnly);
    private void Full_Click(object sender, RoutedEventArgs e) => Finish(AccessLevel.FullControl);
    private void ChatOnly_Click(object sender, RoutedEventArgs e) => Finish(AccessLevel.ChatOnly);
    private void Deny_Click(object sender, RoutedEventArgs e) => Finish(null);

    private void Finish(AccessLevel? choice)
    {
        // Only the first outcome counts; a later click, tick, cancellation or close finds the
        // result already set and does nothing.
        if (_result.TrySetResult(choice))
        {
            _timer.Stop();
            if (IsVisible)
            {
                Close();
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing from the title bar or with Alt+F4 before any choice resolves as deny.
        _result.TrySetResult(null);
        _timer.Stop();
        base.OnClosed(e);
    }
}
