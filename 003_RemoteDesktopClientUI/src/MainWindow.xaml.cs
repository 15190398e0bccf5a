using System.Windows;
using System.Windows.Media;
using RemoteDesktop.Client.SessionManagement;
using RemoteDesktop.Shared.Localization;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Protocol;
using RemoteDesktop.Shared.Security;
using ErrorMessages = RemoteDesktop.Shared.Models.ErrorMessages;

namespace RemoteDesktop.Client.UI;

/// <summary>صفحه اصلی: شناسه، رمز، رمز موقت، و نمایش وضعیت و جلسه.</summary>
public partial class MainWindow : Window
{
    private readonly ClientSessionController _controller;
    private ActiveSessionWindow? _banner;

    private string? _id;
    private string _password;
    private ActiveSessionInfo? _active;
    private ErrorCode _endedReason = ErrorCode.None;
    private ClientStatus _status;

    public MainWindow(ClientSessionController controller)
    {
        InitializeComponent();
        _controller = controller;
        _password = controller.Password;
        PasswordText.Text = _password;

        // The controller's events are marshalled with Dispatcher.Invoke because the handlers touch
        // WPF controls, which only the UI thread may change; Invoke also blocks the raising thread
        // until the handler has run.
        _controller.IdAssigned += (id, pw) => Dispatcher.Invoke(() =>
        {
            _id = id;
            IdText.Text = id;
            _password = pw;
            PasswordText.Text = pw;
            CopyButton.IsEnabled = true;
        });
        _controller.PasswordChanged += pw => Dispatcher.Invoke(() =>
        {
            _password = pw;
            PasswordText.Text = pw;
        });
        _controller.StatusChanged += (s, detail) => Dispatcher.Invoke(() => ShowStatus(s, detail));
        _controller.SessionActivated += info => Dispatcher.Invoke(() =>
        {
            if (!info.Resumed)
            {
                // نشست تازه است: تاریخچهٔ چت نشست پیشین پاک می‌شود
                Chat.Clear();
            }

            Chat.SetActive(true);

            ShowActive(info);

            // در نشستِ فقط-چت برگهٔ چت نمایش داده می‌شود
            if (info.Access == AccessLevel.ChatOnly)
            {
                Tabs.SelectedItem = ChatTab;
            }
        });
        _controller.SessionEnded += reason => Dispatcher.Invoke(() =>
        {
            Chat.SetActive(false);
            ShowEnded(reason);
        });
        // BeginInvoke returns without waiting. Posts at the same priority run in order, so a
        // file's start, progress and finish updates reach the panel in the order they were raised.
        _controller.ChatReceived += m =>
            Dispatcher.BeginInvoke(() => Chat.AddMessage(m));

        // چت داخل همین برنامه است (نه همراه نشست اشتراک صفحه)
        Chat.SendText = _controller.SendChatText;
        Chat.SendFile = _controller.SendChatFileAsync;
        _controller.ChatFileStarted += i =>
            Dispatcher.BeginInvoke(() => Chat.IncomingFileStarted(i));
        _controller.ChatFileProgress +=
            (id, n) => Dispatcher.BeginInvoke(() => Chat.IncomingFileProgress(id, n));
        _controller.ChatFileFinished +=
            (id, f) => Dispatcher.BeginInvoke(() => Chat.IncomingFileFinished(id, f));

        // با رسیدن پیامِ تازه برگهٔ چت و پنجره بالا می‌آیند
        Chat.IncomingMessage += ShowChat;

        // Invoke returns the task that AskAsync starts. The consent window is created on the UI
        // thread, while the caller awaits the answer itself.
        _controller.ConsentPrompt = (req, ct) =>
            Dispatcher.Invoke(() => ConsentWindow.AskAsync(this, req, ct));

        ShowSettings(_controller.Settings);
        ApplyTexts();
        Loc.Changed += ApplyTexts;
        // Loc.Changed is static, so it must be unsubscribed on close; otherwise it keeps this
        // window alive and keeps updating its controls.
        Closed += (_, _) => Loc.Changed -= ApplyTexts;
    }

    /// <summary>بازنویسی همهٔ متن‌های ثابتِ رابط کاربر به زبان انتخاب‌شده.</summary>
    private void ApplyTexts()
    {
        FlowDirection = Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        IdLabel.Text = Loc.T("client.yourId");
        PasswordLabel.Text = Loc.T("client.password");
        CopyButton.Content = Loc.T("client.copy");
        NewPasswordButton.Content = Loc.T("client.newPassword");
        ActiveTitle.Text = Loc.T("client.active.title");
        EndButton.Content = Loc.T("client.end");
        // Rebuilt from _status so the status line follows a language change.
        StatusText.Text = Loc.T("client.status", StatusTexts.Text(_status));
        LegalText.Text = Loc.T("footer.legal");

        MainTab.Header = Loc.T("start.customer.title");
        SettingsTab.Header = Loc.T("settings.tab");
        ChatTab.Header = Loc.T("chat.title");
        // These bounds only fill the label text. The entered values are not checked against them
        // here.
        FpsLabel.Text = Loc.T("settings.fps", ClientSettings.MinFramesPerSecond, ClientSettings.MaxFramesPerSecondLimit);
        QualityLabel.Text = Loc.T("settings.quality", ClientSettings.MinJpegQuality, ClientSettings.MaxJpegQuality);
        WidthLabel.Text = Loc.T("settings.width", ClientSettings.MinWidth, ClientSettings.MaxWidthLimit);
        SettingsHint.Text = Loc.T("settings.hint");
        SaveSettingsButton.Content = Loc.T("settings.save");
        ResetSettingsButton.Content = Loc.T("settings.reset");
        SettingsSaved.Text = "";

        PairButton.Content = Loc.T("pair.button");
        PairTab.Header = Loc.T("pair.button");
        PairInfo.Text = Loc.T("pair.info");
        PairIdLabel.Text = Loc.T("pair.id");
        PairNameLabel.Text = Loc.T("pair.name");
        PairAddButton.Content = Loc.T("pair.add");
        PairListLabel.Text = Loc.T("pair.list");
        PairEmpty.Text = Loc.T("pair.empty");
        PairNote.Text = Loc.T("pair.note");
        // Hidden because the message was built in the previous language.
        PairMessage.Visibility = Visibility.Collapsed;
        ShowPairing();

        // متن‌های وابسته به نشست و خطا با توجه به زبانِ تازه دوباره ساخته می‌شوند
        if (_active is not null)
        {
            // Any access level other than full control or chat shows the view-only text.
            ActiveText.Text = Loc.T(_active.Access switch
            {
                AccessLevel.FullControl => "client.active.full",
                AccessLevel.ChatOnly => "client.active.chat",
                _ => "client.active.view",
            }, _active.AdminName);
            CodeText.Text = Loc.T("client.code", _active.VerificationCode);
            Title = Loc.T("client.title.active") + "  V 1.86";
        }
        else
        {
            Title = "Belleza  V 1.86";
            // Shutting down takes precedence over an ended-session reason, which takes precedence
            // over the default info text.
            InfoText.Text = _status == ClientStatus.Expired
                ? ErrorMessages.Text(ErrorCode.Expired)
                : _endedReason == ErrorCode.None
                    ? Loc.T("client.info")
                    : Loc.T("client.sessionEnded", ErrorMessages.Text(_endedReason));
        }
    }

    private void ShowStatus(ClientStatus s, string? detail)
    {
        _status = s;
        StatusText.Text = Loc.T("client.status", StatusTexts.Text(s));
        StatusDot.Fill = s switch
        {
            ClientStatus.Ready => Brushes.SeaGreen,
            ClientStatus.Active => Brushes.LimeGreen,
            ClientStatus.ServerUnreachable or ClientStatus.Expired => Brushes.IndianRed,
            ClientStatus.Connecting or ClientStatus.Reconnecting or ClientStatus.ConsentPending or ClientStatus.EstablishingP2P => Brushes.Orange,
            _ => Brushes.Gray,
        };

        // وقتی برنامه در حال پایان‌یافتن است، شناسه و رمز دیگر معتبر نیستند
        if (s == ClientStatus.Expired)
        {
            NewPasswordButton.IsEnabled = false;
            CopyButton.IsEnabled = false;
            IdText.Text = "······";
            PasswordText.Text = "···-···-···";
            // Called again because InfoText depends on _status, which changed above.
            ApplyTexts();
        }
    }

    private void ShowActive(ActiveSessionInfo info)
    {
        ActiveCard.Visibility = Visibility.Visible;

        // _active and _endedReason are set before ApplyTexts because it reads both.
        _active = info;
        _endedReason = ErrorCode.None;

        ApplyTexts();

        // A resumed or replacing session also gets a new banner, so at most one banner is ever
        // open.
        _banner?.ForceClose();
        _banner = new ActiveSessionWindow(info, () => _controller.EndSessionByCustomer());
        _banner.Show();
    }

    private void ShowEnded(ErrorCode reason)
    {
        ActiveCard.Visibility = Visibility.Collapsed;
        _active = null;
        _banner?.ForceClose();
        _banner = null;
        // AnotherSessionStarted is not recorded, so a session replaced by a new one leaves no
        // "session ended" text. _endedReason stays as ShowActive left it.
        if (reason != ErrorCode.AnotherSessionStarted)
        {
            _endedReason = reason;
        }

        ApplyTexts();
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // _id is null until IdAssigned fires, so nothing is copied before an ID exists.
        if (_id is not null)
        {
            Clipboard.SetText(Loc.T("client.clipboard", _id, _password));
        }
    }

    private async void NewPassword_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the renewal runs, so a second click cannot start another
        // one.
        NewPasswordButton.IsEnabled = false;
        try
        {
            await _controller.NewPasswordAsync();
        }
        catch (Exception)
        {
            // The current password stays in place when the renewal does not complete.
        }
        finally
        {
            NewPasswordButton.IsEnabled = _status != ClientStatus.Expired;
        }
    }

    /// <summary>فهرست دستگاه‌های همراه را دوباره می‌سازد.</summary>
    private void ShowPairing()
    {
        var devices = _controller.PairedDevices;
        PairList.ItemsSource = devices
            .Select(d => new PairRow(d.Id, d.Name, Loc.T("pair.remove")))
            .ToList();
        PairEmpty.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>برگهٔ همراه‌سازی را باز می‌کند و کادر شناسه را فعال می‌کند.</summary>
    private void PairButton_Click(object sender, RoutedEventArgs e)
    {
        Tabs.SelectedItem = PairTab;
        PairIdBox.Focus();
    }

    private void PairAdd_Click(object sender, RoutedEventArgs e)
    {
        var result = _controller.Pair(PairIdBox.Text, PairNameBox.Text);
        PairMessage.Text = Loc.T(result switch
        {
            PairResult.Ok => "pair.ok",
            PairResult.OwnId => "pair.err.own",
            PairResult.AlreadyPaired => "pair.err.exists",
            PairResult.TooMany => "pair.err.tooMany",
            _ => "pair.err.id",
        }, DevicePairing.MaxDevices);
        PairMessage.Foreground = result == PairResult.Ok ? Brushes.SeaGreen : Brushes.IndianRed;
        PairMessage.Visibility = Visibility.Visible;
        // On failure the inputs are kept so the user can correct them.
        if (result == PairResult.Ok)
        {
            PairIdBox.Text = "";
            PairNameBox.Text = "";
            ShowPairing();
        }
    }

    private void Unpair_Click(object sender, RoutedEventArgs e)
    {
        // The template binds Tag to the device Id.
        if (sender is FrameworkElement { Tag: string id })
        {
            _controller.Unpair(id);
            PairMessage.Visibility = Visibility.Collapsed;
            ShowPairing();
        }
    }

    /// <summary>پایان نشست از طرف مشتری.</summary>
    private void EndButton_Click(object sender, RoutedEventArgs e)
    {
        _controller.EndSessionByCustomer();
    }

    /// <summary>با بسته‌شدن پنجرهٔ اصلی، بنر نشست هم بسته می‌شود تا پنجره‌ای یتیم باقی نماند.</summary>
    protected override void OnClosed(EventArgs e)
    {
        // The banner is closed first, and then the whole application shuts down even if other
        // windows are still open.
        _banner?.ForceClose();
        base.OnClosed(e);

        // پس از بسته‌شدن پنجرهٔ اصلی، فرایند رابط پایان می‌یابد.
        System.Windows.Application.Current.Shutdown();
    }

    private void ShowSettings(ClientSettings s)
    {
        FpsBox.Text = s.MaxFramesPerSecond.ToString();
        QualityBox.Text = s.JpegQuality.ToString();
        WidthBox.Text = s.MaxWidth.ToString();
    }

    /// <summary>فقط رقم را می‌پذیرد؛ بقیهٔ نویسه‌ها در همان لحظه پس زده می‌شوند.</summary>
    private void Digits_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Only ASCII 0–9 are accepted. Pasted text does not pass through this handler, so
        // ReadNumber must still cope with non-numeric text.
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Empty, non-numeric or out-of-range text such as "99999999999" falls back to the current
    /// value.
    /// </summary>
    private static int ReadNumber(System.Windows.Controls.TextBox box, int fallback) =>
        int.TryParse(box.Text.Trim(), out var v) ? v : fallback;

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var current = _controller.Settings;
        var applied = _controller.ApplySettings(new ClientSettings
        {
            MaxFramesPerSecond = ReadNumber(FpsBox, current.MaxFramesPerSecond),
            JpegQuality = ReadNumber(QualityBox, current.JpegQuality),
            MaxWidth = ReadNumber(WidthBox, current.MaxWidth),
        });
        // ApplySettings returns the values actually applied, which may differ from what was typed,
        // so they are written back to the boxes.
        ShowSettings(applied);
        SettingsSaved.Text = Loc.T("settings.saved");
    }

    private void ResetSettings_Click(object sender, RoutedEventArgs e)
    {
        ShowSettings(_controller.ApplySettings(new ClientSettings()));
        SettingsSaved.Text = Loc.T("settings.saved");
    }

    /// <summary>چت داخل همین پنجره است؛ وقتی پیامِ تازه می‌رسد پنجره بالا می‌آید.</summary>
    private void ShowChat()
    {
        Tabs.SelectedItem = ChatTab;
        // Activate does not restore a minimized window, so the window is restored first.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>سطر فهرست دستگاه‌های همراه؛ قالب فهرست به همین ویژگی‌ها قید می‌شود.</summary>
    private sealed record PairRow(string Id, string Name, string UnpairText);
}
