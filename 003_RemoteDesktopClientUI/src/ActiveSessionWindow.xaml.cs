namespace RemoteDesktop.Client.UI;

using System.Windows;
using System.Windows.Input;
using RemoteDesktop.Client.SessionManagement;
using RemoteDesktop.Shared.Localization;

/// <summary>
/// Shown at the top of the client's screen while a session is active, so the
/// user always sees who is connected and can end the session.
/// </summary>
public partial class ActiveSessionWindow : Window
{
    private readonly Action _endSession;
    private readonly ActiveSessionInfo _info;
    private bool _allowClose;

    public ActiveSessionWindow(ActiveSessionInfo info, Action endSession)
    {
        InitializeComponent();
        _endSession = endSession;
        _info = info;
        ApplyTexts();
        Loc.Changed += ApplyTexts;
        // Loc.Changed is static and would keep a closed window alive and updating.
        Closed += (_, _) => Loc.Changed -= ApplyTexts;

        // ActualWidth is known only after layout. Centred in the work area, 8 px from its top:
        // width 1920, banner 600 gives Left 660.
        Loaded += (_, _) =>
        {
            Rect area = SystemParameters.WorkArea;
            Left = area.Left + ((area.Width - ActualWidth) / 2);
            Top = area.Top + 8;
        };

        // The banner should stay above whatever window is brought forward.
        Deactivated += (_, _) => Topmost = true;
    }

    private void ApplyTexts()
    {
        FlowDirection = Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        string what = Loc.T(_info.Access == Shared.Models.AccessLevel.FullControl
            ? "active.what.full" : "active.what.view");
        BannerText.Text = Loc.T("client.active.title");
        // Chat-only sessions get a text without an access description.
        DetailText.Text = _info.Access == Shared.Models.AccessLevel.ChatOnly
            ? Loc.T("active.detail.chat", _info.AdminName, _info.VerificationCode)
            : Loc.T("active.detail", _info.AdminName, what, _info.VerificationCode);
        EndBannerButton.Content = Loc.T("client.end");
        Title = Loc.T("status.client.Active");
    }

    /// <summary>Used on shutdown, so the banner doesn't block the app from exiting.</summary>
    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    private void End_Click(object sender, RoutedEventArgs e) => _endSession();

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Any close not started by ForceClose, such as Alt+F4, is cancelled and ends the session
        // instead.
        if (!_allowClose)
        {
            e.Cancel = true;
            _endSession(); // closing the banner ends the session
        }

        base.OnClosing(e);
    }
}
