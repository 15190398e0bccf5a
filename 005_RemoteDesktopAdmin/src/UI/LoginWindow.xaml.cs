using System.Windows;
using RemoteDesktop.Admin.SessionManagement;
using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Localization;

namespace RemoteDesktop.Admin.UI;

/// <summary>The admin's own LoginWindow.
/// Name field (any length >= 2 characters) -> GO button -> small status text. On success the window closes;
/// on failure it stays open with an error text.</summary>
public partial class LoginWindow : Window
{
    private readonly AdminSessionController _controller;
    private readonly AdminSettings _settings;
    private string? _errorKey;
    private bool _closed;

    public LoginWindow(AdminSessionController controller, AdminSettings settings)
    {
        InitializeComponent();
        _controller = controller;
        _settings = settings;
        NameBox.Text = settings.DisplayName;
        ApplyTexts();
        Loc.Changed += ApplyTexts;
        // Detach on close so Loc no longer references this window.
        Closed += (_, _) => { Loc.Changed -= ApplyTexts; _closed = true; };
        Loaded += (_, _) => NameBox.Focus();
    }

    private void ApplyTexts()
    {
        FlowDirection = Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = Loc.T("admin.title") + $"  V {BellezaVersion.Number}";
        SubTitle.Text = Loc.T("admin.login.subtitle");
        NameLabel.Text = Loc.T("admin.login.name");
        GoButton.Content = Loc.T("admin.login.go");
        LegalText.Text = Loc.T("footer.legal");
        // Storing the key, not the text, lets a language change re-translate the shown message.
        if (_errorKey != null) ErrorText.Text = Loc.T(_errorKey); else ErrorText.Text = "";
    }

    private void ShowError(string key)
    {
        _errorKey = key;
        ErrorText.Text = Loc.T(key);
    }

    private async void Go_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // Checked after trimming, so " a " is rejected.
        if (name.Length < 2) { ShowError("error.NameRequired"); NameBox.Focus(); return; }

        // Blocks a second GoOnlineAsync call; re-enabled only on failure, as success closes the
        // window.
        GoButton.IsEnabled = false;
        ShowError("admin.login.connecting");
        var (ok, error) = await _controller.GoOnlineAsync(name);
        if (ok)
        {
            // The name is saved only after going online; setting DialogResult closes the dialog
            // and makes ShowDialog return true.
            _settings.SaveDisplayName(name);
            if (!_closed) DialogResult = true;
        }
        else
        {
            ShowError(error ?? "admin.login.failed");
            GoButton.IsEnabled = true;
        }
    }
}
