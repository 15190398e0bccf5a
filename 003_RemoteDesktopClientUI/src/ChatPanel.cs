using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RemoteDesktop.Shared.Localization;
using RemoteDesktop.Shared.Protocol;
using MessageBox = System.Windows.MessageBox;

namespace RemoteDesktop.Client.UI;

/// <summary>Chat messages and file transfer in the viewer. Files up to one megabyte, private inside the
/// encrypted session; everything goes through this side&apos;s per-type allow list first.</summary>
public partial class ChatPanel : UserControl
{
    private const int MaxImageSide = 16384;
    private const long MaxImagePixels = 60_000_000;

    private static readonly Brush MineBg = new SolidColorBrush(Color.FromRgb(37, 99, 235));
    private static readonly Brush TheirsBg = Brushes.White;
    private static readonly Brush TheirsBorder = new SolidColorBrush(Color.FromRgb(226, 230, 238));
    private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(27, 35, 48));

    private bool _active;
    private string? _hintKey;
    private object[] _hintArgs = [];
    private readonly Dictionary<uint, FileBubble> _incoming = [];
    private readonly List<FileBubble> _bubbles = [];
    private readonly List<CancellationTokenSource> _outgoing = [];

    public ChatPanel()
    {
        InitializeComponent();
        ApplyTexts();
        // The panel starts disabled with a gray dot until a session connects.
        SetActive(false);
        Loc.Changed += ApplyTexts;
        Unloaded += (_, _) => Loc.Changed -= ApplyTexts;
        // Unloaded drops the handler and a later Loaded adds it back; removing it first keeps the
        // handler attached only once, since the constructor already added it.
        Loaded += (_, _) => { Loc.Changed -= ApplyTexts; Loc.Changed += ApplyTexts; };
    }

    /// <summary>Send chat text over the session; returns false when the channel is gone.</summary>
    public Func<string, bool>? SendText { get; set; }

    /// <summary>Send one whitelisted file; the callback reports bytes sent. The result says whether it
    /// went through — false when the session is gone or the file did not fit.</summary>
    public Func<string, Action<long>, CancellationToken, Task<bool>>? SendFile { get; set; }

    /// <summary>Raised when a message or file arrives — the host shows a notification.</summary>
    public event Action? IncomingMessage;

    /// <summary>Enable or disable sending; down while there is no session connected. Incoming partial
    /// files fail then, they will not finish.</summary>
    public void SetActive(bool active)
    {
        _active = active;
        InputBox.IsEnabled = active;
        SendButton.IsEnabled = active;
        AttachButton.IsEnabled = active;
        OnlineDot.Fill = active ? Brushes.LimeGreen : Brushes.Gray;
        if (!active)
        {
            // Partial files cannot finish without a session. Clearing the map makes late progress
            // or finish calls for these ids find nothing and do nothing.
            foreach (var receiving in _incoming.Values) receiving.Fail();
            _incoming.Clear();
            // gone session: stop the sends still waiting for the connection, their records never arrive
            foreach (var cancel in _outgoing.ToList())
            {
                // A source disposed by its finished send in the meantime is skipped.
                try { cancel.Cancel(); } catch (ObjectDisposedException) { }
            }
        }
        ApplyTexts();
    }

    /// <summary>Move the keyboard focus to the message box.</summary>
    public void FocusInput() => Dispatcher.BeginInvoke(() => InputBox.Focus());

    /// <summary>Empty the conversation — a new session must not mix in the old one's messages.</summary>
    public void Clear()
    {
        Messages.Children.Clear();
        _incoming.Clear();
        // Old bubbles no longer take part in language switches.
        _bubbles.Clear();
        ShowHint(null);
        UpdateEmpty();
    }

    /// <summary>Show a chat text; incoming ones raise the notification.</summary>
    public void AddMessage(ChatMessage message)
    {
        AddBubble(BuildTextBubble(message), message.Mine);
        // Own messages never notify.
        if (!message.Mine) IncomingMessage?.Invoke();
    }

    /// <summary>An incoming file has started arriving.</summary>
    public void IncomingFileStarted(ChatTransferInfo info)
    {
        var bubble = new FileBubble(this, false, info.Name, info.Size, info.Kind, info.Time);
        // A repeated id replaces the entry; the older bubble then gets no more updates.
        _incoming[info.Id] = bubble;
        AddBubble(bubble.Root, false);
        IncomingMessage?.Invoke();
    }

    /// <summary>Progress of an incoming file, in received bytes.</summary>
    public void IncomingFileProgress(uint id, long bytes)
    {
        if (_incoming.TryGetValue(id, out var bubble)) bubble.Progress(bytes);
    }

    /// <summary>An incoming file is complete, or null when it did not check out.</summary>
    public void IncomingFileFinished(uint id, ChatFile? file)
    {
        // A finish for an unknown id, for example after Clear or a session drop, is ignored.
        if (!_incoming.Remove(id, out var bubble)) return;
        if (file is null) bubble.Fail();
        else
        {
            // the file sits in the local receive folder, the bubble offers saving to wherever
            bubble.Complete(file.Path);
            // The preview can make the bubble taller, so scroll again.
            Scroller.ScrollToEnd();
        }
    }

    private void AddBubble(FrameworkElement bubble, bool mine)
    {
        Messages.Children.Add(bubble);
        UpdateEmpty();
        Scroller.ScrollToEnd();
    }

    // Language switch: everything in the panel re-reads the current texts.
    private void ApplyTexts()
    {
        FlowDirection = Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        TitleText.Text = Loc.T("chat.title");
        SecureText.Text = "🔒 " + Loc.T("chat.secure");
        AttachButton.ToolTip = Loc.T("chat.attach");
        SendButton.ToolTip = Loc.T("chat.send");
        // The empty text depends on _active, which is why SetActive re-applies texts.
        EmptyText.Text = Loc.T(_active ? "chat.empty" : "chat.inactive");
        // The hint is rebuilt from its key and stored arguments in the new language.
        if (_hintKey is not null) HintText.Text = Loc.T(_hintKey, _hintArgs);
        foreach (var bubble in _bubbles) bubble.ApplyTexts();
        UpdateEmpty();
    }

    private void UpdateEmpty() => EmptyText.Visibility = Messages.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void ShowHint(string? key, params object[] args)
    {
        _hintKey = key;
        _hintArgs = args;
        HintText.Text = key is null ? "" : Loc.T(key, args);
        HintText.Visibility = key is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends, Shift+Enter is a line break
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Handled so the TextBox does not also act on Enter.
            e.Handled = true;
            SendCurrentText();
        }
    }

    private void Send_Click(object sender, RoutedEventArgs e) => SendCurrentText();

    private void SendCurrentText()
    {
        // Text that cleans to nothing is not sent.
        var text = ChatCodec.CleanText(InputBox.Text);
        if (!_active || text.Length == 0) return;
        // A missing SendText counts as a failure. On failure the input stays, so the text can be
        // sent again.
        if (SendText?.Invoke(text) == true)
        {
            ShowHint(null);
            InputBox.Clear();
            // The own message appears only after the channel accepted it.
            AddMessage(new ChatMessage(true, DateTimeOffset.Now, text));
        }
        else ShowHint("chat.sendFailed");
        InputBox.Focus();
    }

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = ChatFiles.DialogFilter(Loc.T("chat.allowedFiles")),
            Multiselect = true,
            CheckFileExists = true,
            Title = Loc.T("chat.attach"),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) _ = SendFilesAsync(dialog.FileNames);
    }

    // Drag and drop straight into the chat, same allow list.
    private void Panel_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = _active && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Panel_Drop(object sender, DragEventArgs e)
    {
        if (_active && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths) _ = SendFilesAsync(paths);
    }

    private async Task SendFilesAsync(IEnumerable<string> paths)
    {
        // Files go one at a time; the rest are dropped once the session goes down mid-batch.
        foreach (var path in paths)
        {
            if (!_active) return;
            await SendFileAsync(path);
        }
    }

    private async Task SendFileAsync(string path)
    {
        long size;
        bool allowed;
        try
        {
            // A deleted file throws FileNotFoundException, an IOException, and lands in the catch
            // below.
            size = new FileInfo(path).Length;
            // the whitelist is read from the file itself, a renamed script stays blocked
            allowed = await Task.Run(() => ChatFiles.IsAllowedFile(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowHint("chat.sendFailed");
            return;
        }
        // a file too big is its own case, not a permission question; unknown types must say,
        // silently doing nothing when you clicked send looks like a broken button
        if (ChatFiles.IsAllowedName(path) && size > ChatFiles.MaxFileSize)
        {
            ShowHint("chat.tooLarge", Path.GetFileName(path), ChatFiles.FormatSize(size));
            return;
        }
        if (!allowed)
        {
            ShowHint("chat.notAllowed", Path.GetFileName(path));
            return;
        }
        ShowHint(null);
        var name = ChatFiles.SafeName(Path.GetFileName(path));
        var cts = new CancellationTokenSource();
        // An allowed file is expected to always have a kind; a null here would throw.
        var bubble = new FileBubble(this, true, name, size, ChatFiles.KindOf(name)!.Value, DateTimeOffset.Now) { Cancel = cts };
        AddBubble(bubble.Root, true);
        // Registered so SetActive(false) can cancel a send still waiting for the connection.
        _outgoing.Add(cts);
        // Read once, so the call and the null check use the same delegate.
        var sendFile = SendFile;
        bool sent;
        try
        {
            // The progress callback may run off the UI thread, so it is posted to the dispatcher;
            // posts arriving after Complete or Fail are dropped by the state check in Progress.
            sent = sendFile is not null &&
                await sendFile(path, bytes => Dispatcher.BeginInvoke(() => bubble.Progress(bytes)), cts.Token);
        }
        catch (Exception)
        {
            // A cancelled or broken send counts as not sent, so the bubble shows it as failed.
            sent = false;
        }
        finally
        {
            // Runs even when sendFile throws, so the source never stays in _outgoing. A cancel
            // clicked after this meets a disposed source, which OnAction ignores.
            _outgoing.Remove(cts);
            cts.Dispose();
        }
        // The original local path feeds the picture preview.
        if (sent) bubble.Complete(path);
        else bubble.Fail();
    }

    private FrameworkElement BuildTextBubble(ChatMessage message)
    {
        // a read-only text field so the text can be selected and copied
        var text = new TextBox
        {
            Text = message.Text,
            TextWrapping = TextWrapping.Wrap,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = message.Mine ? Brushes.White : TextBrush,
            FontSize = 14,
            Padding = new Thickness(0),
        };
        var content = new StackPanel();
        content.Children.Add(text);
        content.Children.Add(TimeText(message.Time, message.Mine));
        return Wrap(content, message.Mine);
    }

    /// <summary>
    /// 24-hour clock in local time.
    /// </summary>
    private static TextBlock TimeText(DateTimeOffset time, bool mine) => new()
    {
        Text = time.ToLocalTime().ToString("HH:mm"),
        FontSize = 10.5,
        Foreground = mine ? new SolidColorBrush(Color.FromRgb(219, 230, 254)) : Brushes.Gray,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 4, 0, 0),
    };

    private static Border Wrap(UIElement content, bool mine) => new()
    {
        Child = content,
        Background = mine ? MineBg : TheirsBg,
        BorderBrush = mine ? MineBg : TheirsBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = mine ? new CornerRadius(14, 14, 4, 14) : new CornerRadius(14, 14, 14, 4),
        Padding = new Thickness(12, 8, 12, 6),
        Margin = new Thickness(mine ? 40 : 0, 4, mine ? 0 : 40, 4),
        HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        MaxWidth = 320,
    };

    private static string Icon(ChatFileKind kind) => kind == ChatFileKind.Image ? "🖼" : "📄";

    /// <summary>One file message: progress while it moves, the preview for pictures, save once it is local.</summary>
    private sealed class FileBubble
    {
        private enum State { Running, Done, Failed }

        private readonly ChatPanel _panel;
        private readonly bool _mine;
        private readonly string _name;
        private readonly long _size;
        private readonly ChatFileKind _kind;
        private readonly StackPanel _content = new();
        private readonly ProgressBar _bar;
        private readonly TextBlock _status;
        private readonly TextBlock _action;

        private string? _path;
        private long _done;
        private State _state = State.Running;

        public FileBubble(ChatPanel panel, bool mine, string name, long size, ChatFileKind kind, DateTimeOffset time)
        {
            _panel = panel;
            _mine = mine;
            _name = name;
            _size = size;
            _kind = kind;
            var textBrush = mine ? Brushes.White : TextBrush;
            var header = new DockPanel();
            header.Children.Add(new TextBlock
            {
                Text = Icon(kind),
                FontSize = 22,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Top,
            });
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, Foreground = textBrush, TextWrapping = TextWrapping.Wrap });
            info.Children.Add(new TextBlock { Text = ChatFiles.FormatSize(size), FontSize = 12, Foreground = mine ? Brushes.White : Brushes.Gray });
            header.Children.Add(info);
            _content.Children.Add(header);
            _bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 8, 0, 2) };
            _content.Children.Add(_bar);
            _status = new TextBlock { FontSize = 12, Foreground = mine ? Brushes.White : Brushes.Gray };
            _action = new TextBlock
            {
                FontSize = 12,
                TextDecorations = TextDecorations.Underline,
                Cursor = Cursors.Hand,
                Foreground = mine ? Brushes.White : MineBg,
                Margin = new Thickness(0, 6, 0, 0),
            };
            _action.MouseLeftButtonUp += (_, _) => OnAction();
            _content.Children.Add(_status);
            _content.Children.Add(_action);
            _content.Children.Add(TimeText(time, mine));
            Root = Wrap(_content, mine);
            // Registered for language switches until the panel is cleared.
            panel._bubbles.Add(this);
            ApplyTexts();
        }

        /// <summary>The whole bubble as added to the conversation.</summary>
        public FrameworkElement Root { get; }

        /// <summary>Lets the sender stop a file that is still loading.</summary>
        public CancellationTokenSource? Cancel { get; init; }

        public void Progress(long bytes)
        {
            if (_state != State.Running) return;
            _done = bytes;
            // An empty file shows a full bar. Otherwise it is a fraction of 1, e.g. 512 of 1024
            // bytes gives 0.5.
            _bar.Value = _size == 0 ? 1 : (double)bytes / _size;
            ApplyTexts();
        }

        /// <summary>Done. Pictures render a small preview right away, the file itself is on disk.</summary>
        public void Complete(string path)
        {
            _state = State.Done;
            _path = path;
            _bar.Visibility = Visibility.Collapsed;
            if (_kind == ChatFileKind.Image)
            {
                // Index 1 puts the preview right under the header.
                if (Preview(path) is { } image) _content.Children.Insert(1, image);
            }
            ApplyTexts();
        }

        public void Fail()
        {
            // Only a running transfer can fail; a finished one stays finished when the session
            // drops.
            if (_state != State.Running) return;
            _state = State.Failed;
            _bar.Visibility = Visibility.Collapsed;
            ApplyTexts();
        }

        public void ApplyTexts()
        {
            switch (_state)
            {
                case State.Running:
                    _status.Text = Loc.T("chat.progress", ChatFiles.FormatSize(_done), ChatFiles.FormatSize(_size));
                    // Only bubbles given a cancel source, the outgoing ones, offer cancelling.
                    _action.Text = Cancel is null ? "" : Loc.T("chat.cancel");
                    break;
                case State.Done:
                    _status.Text = "";
                    // Only received files offer saving; a sent file already is where it came from.
                    _action.Text = _mine ? "" : Loc.T("chat.save");
                    break;
                default:
                    // Every failure, cancelled or not, shows the cancelled text.
                    _status.Text = Loc.T("chat.cancelled");
                    _action.Text = "";
                    break;
            }
            _status.Visibility = _status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            _action.Visibility = _action.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnAction()
        {
            if (_state == State.Running)
            {
                // The send may have ended and disposed the source meanwhile.
                try { Cancel?.Cancel(); } catch (ObjectDisposedException) { }
            }
            else if (_state == State.Done && !_mine && _path is not null) _panel.SaveFileAsync(_path, _name);
        }

        /// <summary>A small scaled-down picture. Decoded from memory with a bounded size, the sent file
        /// shows the same way as the received one.</summary>
        private FrameworkElement? Preview(string path)
        {
            try
            {
                // Files over 50 MiB (52,428,800 bytes) get no preview and are never read into
                // memory.
                if (new FileInfo(path).Length > 50 * 1024 * 1024) return null;
                var bytes = System.IO.File.ReadAllBytes(path);
                // check the dimensions before a single full-size pixel buffer is allocated
                using (var stream = new MemoryStream(bytes))
                {
                    // DelayCreation reads only the header here, so the size check costs no pixel
                    // buffer.
                    var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                    // The pixel limit catches shapes the side limit lets through: 10000 × 7000 is
                    // 70,000,000 pixels, over 60,000,000, although both sides are under 16384.
                    if (frame.PixelWidth > MaxImageSide || frame.PixelHeight > MaxImageSide ||
                        (long)frame.PixelWidth * frame.PixelHeight > MaxImagePixels)
                        return null;
                }
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream is not needed
                // afterwards; Freeze makes the bitmap read-only.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at 560 pixels wide, twice the 280 display width, keeps the aspect ratio
                // and bounds memory whatever the source size.
                image.DecodePixelWidth = 560;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return new Image
                {
                    Source = image,
                    MaxWidth = 280,
                    MaxHeight = 320,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(0, 8, 0, 0),
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>Copies to a chosen location. The source is already on this machine, received files are
    /// saved inside the receive folder the moment they arrive.</summary>
    private async Task SaveFileAsync(string source, string name)
    {
        var dialog = new SaveFileDialog
        {
            FileName = name,
            Filter = ChatFiles.DialogFilter(Loc.T("chat.allowedFiles")),
            Title = Loc.T("chat.save"),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var target = dialog.FileName;
        try
        {
            // Copied on a worker thread. Overwrite is allowed because the save dialog asks before
            // replacing a file.
            await Task.Run(() => System.IO.File.Copy(source, target, overwrite: true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Loc.T("chat.saveFailed"), Loc.T("app.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
