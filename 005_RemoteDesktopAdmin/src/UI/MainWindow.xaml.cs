using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RemoteDesktop.Admin.InputControl;
using RemoteDesktop.Admin.RemoteDisplay;
using RemoteDesktop.Admin.SessionManagement;
using RemoteDesktop.Shared.Localization;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.P2P;
using RemoteDesktop.Shared.Protocol;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Admin.UI
{
    public partial class MainWindow : Window
    {
        private readonly AdminSessionController _controller;
        private readonly AdminSettings _settings;
        private readonly InputForwarder _input;
        private readonly Stopwatch _fpsWatch = Stopwatch.StartNew();

        private int _framesInSecond;
        private int _decoding;
        private AdminStatus _status;
        private (string Code, PeerPathInfo Path, AccessLevel Access)? _session;
        private DesktopFrame? _latestFrame;
        private ControlMessage? _remoteCursor;
        private bool _formattingPassword;
        private string? _messageKey;

        public MainWindow(AdminSessionController controller, AdminSettings settings)
        {
            InitializeComponent();
            _controller = controller;
            _settings = settings;
            ShowIdentity();

            // CanControl is read on each input, so a change in access level takes effect at once.
            _input = new InputForwarder(DisplayHost, RemoteImage, () => _controller.CanControl, _controller.SendInput);

            // Controller events are marshalled to the UI thread. FrameReceived is not, so OnFrame
            // runs on the raising thread and uses only interlocked state.
            _controller.StatusChanged += (s, msg) => Dispatcher.BeginInvoke(new Action(() => ShowStatus(s, msg)));
            _controller.Connected += (code, path, access, resumed) => Dispatcher.BeginInvoke(new Action(() =>
            {
                _session = (code, path, access);
                AccessText.Foreground = access switch
                {
                    AccessLevel.FullControl => Brushes.SeaGreen,
                    AccessLevel.ChatOnly => Brushes.SteelBlue,
                    _ => Brushes.DarkOrange,
                };
                ShowSession();
                _messageKey = access == AccessLevel.ChatOnly ? "admin.msg.chatOnly" : "admin.waitingImage";
                ShowMessage();
                // A resumed session keeps its chat history.
                if (!resumed)
                {
                    Chat.Clear();
                }
                Chat.SetActive(true);
                if (access == AccessLevel.ChatOnly)
                {
                    Chat.FocusInput();
                    return;
                }
                DisplayHost.Focus();
            }));
            _controller.SessionEnded += _ => Dispatcher.BeginInvoke(new Action(() =>
            {
                ResetDisplay();
                Chat.SetActive(false);
            }));
            _controller.ChatReceived += m => Dispatcher.BeginInvoke(new Action(() => Chat.AddMessage(m)));
            Chat.SendText = _controller.SendChatText;
            Chat.SendFile = _controller.SendChatFileAsync;
            _controller.ChatFileStarted += i => Dispatcher.BeginInvoke(new Action(() => Chat.IncomingFileStarted(i)));
            _controller.ChatFileProgress += (id, n) => Dispatcher.BeginInvoke(new Action(() => Chat.IncomingFileProgress(id, n)));
            _controller.ChatFileFinished += (id, f) => Dispatcher.BeginInvoke(new Action(() => Chat.IncomingFileFinished(id, f)));
            _controller.SignalingLost += () => Dispatcher.BeginInvoke(new Action(() => ReloginButton.Visibility = Visibility.Visible));
            _controller.SignalingRestored += () => Dispatcher.BeginInvoke(new Action(() => ReloginButton.Visibility = Visibility.Collapsed));
            _controller.FrameReceived += OnFrame;
            _controller.RemoteCursor += m => Dispatcher.BeginInvoke(new Action(() =>
            {
                _remoteCursor = m;
                ShowRemoteCursor();
            }));

            // Whether the pointer is drawn depends on IsMouseOver and the rendered size, so it is
            // re-evaluated on each change.
            RemoteImage.MouseEnter += (_, _) => ShowRemoteCursor();
            RemoteImage.MouseLeave += (_, _) => ShowRemoteCursor();
            RemoteImage.SizeChanged += (_, _) => ShowRemoteCursor();

            ShowStatus(_controller.Status, null);
            ApplyTexts();
            Loc.Changed += ApplyTexts;
            // Loc.Changed is static; unsubscribing lets a closed window be collected.
            Closed += (_, _) => Loc.Changed -= ApplyTexts;
            Loaded += (_, _) => IdBox.Focus();
        }

        private void ApplyTexts()
        {
            FlowDirection = Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Title = Loc.T("admin.title") + "  V 1.86";
            ReloginButton.Content = Loc.T("admin.relogin");
            IdLabel.Text = Loc.T("admin.customerId");
            PasswordLabel.Text = Loc.T("admin.password");
            ConnectButton.Content = Loc.T("admin.connect");
            ChatOnlyButton.Content = Loc.T("admin.chatOnly");
            ChatOnlyButton.ToolTip = Loc.T("admin.chatOnly.tip");
            PlaceholderText.Text = Loc.T("admin.placeholder");
            EndButton.Content = Loc.T("admin.endSession");
            LegalText.Text = Loc.T("footer.legal");
            StatusText.Text = Loc.T("admin.status", StatusTexts.Text(_status));
            // Texts built from state are rebuilt here. That is why _messageKey and _session hold
            // keys and values rather than finished strings.
            ShowIdentity();
            ShowSession();
            ShowMessage();
        }

        private void ShowSession()
        {
            if (_session is not { } session)
            {
                return;
            }

            AccessText.Text = Loc.T(session.Access switch
            {
                AccessLevel.FullControl => "admin.access.full",
                AccessLevel.ChatOnly => "admin.access.chat",
                _ => "admin.access.view",
            });
            CodeText.Text = Loc.T("admin.code", session.Code);
            PathText.Text = session.Path.Relayed
                ? Loc.T("admin.path.relayed")
                : Loc.T("admin.path", session.Path.LocalType, session.Path.RemoteType);
        }

        private void ShowIdentity()
        {
            UserText.Text = Loc.T("admin.identity", _controller.DisplayName, _controller.OwnId);
        }

        // ---------------- Remote screen ----------------

        // Only the newest frame is kept; a single decoder works through them so
        // slow decoding drops frames instead of queueing them.
        private void OnFrame(DesktopFrame frame)
        {
            // Every arriving frame is acknowledged, including ones later replaced before decoding.
            _controller.AckFrame(frame.FrameId);
            Interlocked.Exchange(ref _latestFrame, frame);
            // Only the caller that turns the flag from 0 to 1 starts a decoder.
            if (Interlocked.Exchange(ref _decoding, 1) == 0)
            {
                Task.Run(DecodeLatest);
            }
        }

        /// <summary>
        /// Only one DecodeLatest runs at a time. Each pass takes whatever frame is newest, so
        /// frames that arrive while one is decoding replace each other and only the last is shown.
        /// </summary>
        private void DecodeLatest()
        {
            while (true)
            {
                // The exchange takes the frame and empties the slot, so the same frame is never
                // decoded twice.
                var frame = Interlocked.Exchange(ref _latestFrame, null);
                if (frame == null)
                {
                    // The flag is cleared before the slot is checked again. Checking first would
                    // leave a gap where OnFrame sees the flag still set, starts no decoder, and
                    // its frame sits unshown.
                    Interlocked.Exchange(ref _decoding, 0);
                    // A frame may have arrived in between; take it unless another decoder already did.
                    if (Volatile.Read(ref _latestFrame) != null && Interlocked.Exchange(ref _decoding, 1) == 0)
                    {
                        continue;
                    }
                    return;
                }

                BitmapSource? bitmap = FrameRenderer.Decode(frame.Jpeg);
                if (bitmap == null)
                {
                    // A frame that fails to decode is dropped and the loop moves on to the newest
                    // one.
                    continue;
                }

                try
                {
                    // Invoke is synchronous, so the next decode waits until this bitmap is on
                    // screen and decoding never runs ahead of the display.
                    Dispatcher.Invoke(() =>
                    {
                        // A frame decoded after the session ended is discarded, so it cannot cover
                        // the placeholder again.
                        if (_controller.IsRemoteControlActive)
                        {
                            RemoteImage.Source = bitmap;
                            Placeholder.Visibility = Visibility.Collapsed;
                            CountFps();
                        }
                    });
                }
                catch (Exception ex) when (ex is TaskCanceledException or InvalidOperationException)
                {
                    Interlocked.Exchange(ref _decoding, 0);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs only on the UI thread inside DecodeLatest, so the counter needs no locking. It
        /// counts displayed frames: 45 shown by the time 1000 ms have passed gives "45". The text
        /// only changes when a frame is shown, so it keeps its last value once frames stop.
        /// </summary>
        private void CountFps()
        {
            _framesInSecond++;
            if (_fpsWatch.ElapsedMilliseconds >= 1000)
            {
                FpsText.Text = Loc.T("admin.fps", _framesInSecond);
                _framesInSecond = 0;
                _fpsWatch.Restart();
            }
        }

        // ---------------- Status ----------------

        private void ShowStatus(AdminStatus s, string? messageKey)
        {
            _status = s;
            StatusText.Text = Loc.T("admin.status", StatusTexts.Text(s));
            StatusDot.Fill = s switch
            {
                AdminStatus.Connected => Brushes.LimeGreen,
                AdminStatus.Ready or AdminStatus.SessionEnded => Brushes.SeaGreen,
                AdminStatus.Failed => Brushes.IndianRed,
                AdminStatus.Offline => Brushes.Gray,
                _ => Brushes.Orange,
            };

            var busy = s is AdminStatus.EstablishingP2P or AdminStatus.SearchingId or AdminStatus.AwaitingConsent
                or AdminStatus.RequestSent or AdminStatus.Connected or AdminStatus.Reconnecting;
            // Offline is not busy, yet connecting stays disabled.
            ConnectButton.IsEnabled = !busy && s != AdminStatus.Offline;
            ChatOnlyButton.IsEnabled = ConnectButton.IsEnabled;
            IdBox.IsEnabled = !busy;
            PasswordBox.IsEnabled = !busy;
            EndButton.IsEnabled = busy;

            // Connected returns here so the message the Connected handler chose (chat-only or
            // waiting for image) is not replaced.
            if (s == AdminStatus.Connected)
            {
                return;
            }

            // An empty key counts as none. Statuses without their own message keep the previous
            // one on screen.
            _messageKey = !string.IsNullOrEmpty(messageKey)
                ? messageKey
                : s switch
                {
                    AdminStatus.AwaitingConsent => "admin.msg.awaitingConsent",
                    AdminStatus.EstablishingP2P => "admin.msg.establishing",
                    _ => _messageKey,
                };
            ShowMessage();
        }

        private void ShowMessage()
        {
            if (_messageKey != null)
            {
                MessageText.Text = Loc.T(_messageKey);
            }
        }

        // ---------------- Remote cursor ----------------

        // While the operator controls the remote screen and the pointer is over
        // it, the local cursor takes the remote shape; otherwise the remote
        // pointer is drawn on the overlay.
        private void ShowRemoteCursor()
        {
            var cursor = _remoteCursor;
            // The position is scaled by the image's rendered size, so nothing is shown until an
            // image is displayed and laid out. "none" hides the pointer.
            var known = cursor != null && cursor.C != "none" && RemoteImage.Source != null && RemoteImage.ActualWidth > 0;
            RemoteImage.Cursor = known && _controller.CanControl ? LocalCursor(cursor!.C) : Cursors.Arrow;

            // While controlling with the pointer over the image, the local cursor takes the remote
            // shape instead of drawing a second pointer.
            var drawn = known && (!_controller.CanControl || !RemoteImage.IsMouseOver);
            var beam = cursor?.C == "ibeam";
            CursorArrow.Visibility = drawn && !beam ? Visibility.Visible : Visibility.Collapsed;
            CursorBeam.Visibility = drawn && beam ? Visibility.Visible : Visibility.Collapsed;

            if (drawn)
            {
                // X and Y are fractions of the image size: 0.5 on an image 800 wide places the
                // shape at 400.
                var x = cursor!.X!.Value * RemoteImage.ActualWidth;
                var y = cursor.Y!.Value * RemoteImage.ActualHeight;
                System.Windows.Shapes.Path shape = beam ? CursorBeam : CursorArrow;
                Canvas.SetLeft(shape, x);
                Canvas.SetTop(shape, y);
            }
        }

        /// <summary>
        /// Unknown shape names fall back to the arrow.
        /// </summary>
        private static Cursor LocalCursor(string shape)
        {
            return shape switch
            {
                "ibeam" => Cursors.IBeam,
                "hand" => Cursors.Hand,
                "wait" => Cursors.Wait,
                "busy" => Cursors.AppStarting,
                "cross" => Cursors.Cross,
                "ns" => Cursors.SizeNS,
                "we" => Cursors.SizeWE,
                "nwse" => Cursors.SizeNWSE,
                "nesw" => Cursors.SizeNESW,
                "move" => Cursors.SizeAll,
                "no" => Cursors.No,
                "help" => Cursors.Help,
                _ => Cursors.Arrow,
            };
        }

        private void ResetDisplay()
        {
            _remoteCursor = null;
            CursorArrow.Visibility = Visibility.Collapsed;
            CursorBeam.Visibility = Visibility.Collapsed;
            RemoteImage.Cursor = Cursors.Arrow;
            _input.ReleaseAllKeys();
            _session = null;
            RemoteImage.Source = null;
            Placeholder.Visibility = Visibility.Visible;
            AccessText.Text = "";
            CodeText.Text = "";
            PathText.Text = "";
            FpsText.Text = "";
        }

        // ---------------- Commands ----------------

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            ResetDisplay();
            await _controller.ConnectAsync(IdBox.Text, PasswordBox.Text, false);
        }

        private async void ChatOnly_Click(object sender, RoutedEventArgs e)
        {
            ResetDisplay();
            // Chat-only sends no password.
            await _controller.ConnectAsync(IdBox.Text, null, true);
        }

        private void IdBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Shared by both boxes. ShowStatus keeps ConnectButton disabled while a connection is
            // under way, so Enter cannot start a second one.
            if (e.Key == Key.Enter && ConnectButton.IsEnabled)
            {
                Connect_Click(sender, e);
            }
        }

        private void PasswordBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting Text below raises TextChanged again; the flag stops that nested call from
            // formatting a second time.
            if (_formattingPassword)
            {
                return;
            }

            var (text, caret) = AccessPassword.FormatTyping(PasswordBox.Text, PasswordBox.CaretIndex);
            // Unchanged text returns early so the caret is not moved.
            if (text == PasswordBox.Text)
            {
                return;
            }

            _formattingPassword = true;
            PasswordBox.Text = text;
            PasswordBox.CaretIndex = caret;
            _formattingPassword = false;
        }

        // Backspace and Delete step over the group separators instead of removing them.
        private void PasswordBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var caret = PasswordBox.CaretIndex;
            // With a selection, the default editing applies.
            if (PasswordBox.SelectionLength > 0)
            {
                return;
            }

            // The key is not marked handled, so the TextBox still handles it after the caret
            // moves. Backspace just after a dash therefore deletes the character before the dash.
            if (e.Key == Key.Back && caret > 0 && PasswordBox.Text[caret - 1] == '-')
            {
                PasswordBox.CaretIndex = caret - 1;
                return;
            }

            if (e.Key == Key.Delete && caret < PasswordBox.Text.Length && PasswordBox.Text[caret] == '-')
            {
                PasswordBox.CaretIndex = caret + 1;
            }
        }

        private async void End_Click(object sender, RoutedEventArgs e)
        {
            await _controller.EndAsync();
            // SessionEnded also calls ResetDisplay; a second call only clears what is already
            // clear.
            ResetDisplay();
        }

        private void Relogin_Click(object sender, RoutedEventArgs e)
        {
            var login = new LoginWindow(_controller, _settings) { Owner = this };
            if (login.ShowDialog() == true)
            {
                ReloginButton.Visibility = Visibility.Collapsed;
                ShowIdentity();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // OnClosed cannot await, so ending the session is started and not awaited.
            _ = _controller.EndAsync();
            base.OnClosed(e);
        }
    }
}
