using RemoteDesktop.Client.InputControl;
using RemoteDesktop.Client.P2P;
using RemoteDesktop.Client.ScreenSharing;
using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.P2P;
using RemoteDesktop.Shared.Protocol;
using RemoteDesktop.Shared.Security;
using ChatMessage = RemoteDesktop.Shared.Protocol.ChatMessage;

namespace RemoteDesktop.Client.SessionManagement;

/// <summary>
/// The customer side of a support session: stays registered with the server under this device's
/// ID and password, asks the customer before anyone connects, answers the admin's P2P offer, and
/// then shares the screen, takes input (full control only) and carries the chat.
/// Events are raised off the UI thread and never while _lock is held.
/// </summary>
public sealed class ClientSessionController : IAsyncDisposable
{
    /// <summary>How long NewPasswordAsync waits for the server to confirm.</summary>
    private static readonly TimeSpan PasswordReplyTimeout = TimeSpan.FromSeconds(10);

    private readonly IdentityStore _identity;
    private readonly PairingStore _pairingStore;
    private readonly DevicePairing _pairing;
    private readonly CancellationTokenSource _life = new();
    private readonly object _lock = new();

    private string _password;
    private SignalingClient? _signaling;
    private Task? _loop;

    // The session: active, or kept for the resume window after the network dropped.
    private SessionStartedPayload? _session;
    private ClientP2PSession? _p2p;
    private bool _everActive;
    private Timer? _resumeTimer;
    private ScreenSender? _screen;
    private InputInjector? _input;

    private (string RequestId, CancellationTokenSource Cts)? _consent;
    private TaskCompletionSource? _passwordReply;

    public event Action<string, string>? IdAssigned;
    public event Action<string>? PasswordChanged;
    public event Action<ClientStatus, string?>? StatusChanged;
    public event Action<ActiveSessionInfo>? SessionActivated;
    public event Action<ErrorCode>? SessionEnded;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<ChatTransferInfo>? ChatFileStarted;
    public event Action<uint, long>? ChatFileProgress;
    public event Action<uint, ChatFile?>? ChatFileFinished;

    /// <summary>Asks the customer; null means denied. Without a prompt every request is denied.</summary>
    public Func<ConsentRequestPayload, CancellationToken, Task<AccessLevel?>>? ConsentPrompt { get; set; }

    public ClientSettings Settings { get; private set; }
    public ClientStatus Status { get; private set; } = ClientStatus.Connecting;
    public string? CustomerId { get; private set; }

    /// <summary>The access password in its display form, 123-456-789.</summary>
    public string Password => AccessPassword.Format(_password);

    public IReadOnlyList<PairedDevice> PairedDevices => _pairing.Devices.ToList();

    public ClientSessionController(ClientSettings settings, IdentityStore identity, PairingStore pairing)
    {
        Settings = settings;
        _identity = identity;
        _pairingStore = pairing;
        _pairing = pairing.Load();
        // Paired admins keep using the password they were paired with.
        _password = _pairing.Password ?? AccessPassword.New();
    }

    private void SetStatus(ClientStatus s, string? detail = null)
    {
        Status = s;
        StatusChanged?.Invoke(s, detail);
    }

    public void Start() => _loop ??= Task.Run(() => RunAsync(_life.Token));

    // ---------- Server connection ----------

    private async Task RunAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        var first = true;
        while (!ct.IsCancellationRequested)
        {
            SetStatus(first ? ClientStatus.Connecting : ClientStatus.Reconnecting);
            first = false;
            var (server, cleartext) = BellezaServer.Resolve();
            var sig = new SignalingClient(server, cleartext, null, BellezaServer.FallbackFor(server));
            var lost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            sig.MessageReceived += OnMessageAsync;
            sig.Disconnected += () => lost.TrySetResult();
            try
            {
                await sig.ConnectAsync(ct).ConfigureAwait(false);
                _signaling = sig;
                await sig.SendAsync("client.register", new ClientRegisterPayload(
                    _identity.CustomerId, _identity.DeviceSecret, BellezaVersion.Number, _password)).ConfigureAwait(false);
                delay = TimeSpan.FromSeconds(1);
                await lost.Task.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (BellezaExpiredException)
            {
                // The build is past its date: no point in trying again.
                _signaling = null;
                await sig.DisposeAsync().ConfigureAwait(false);
                EndLocal(ErrorCode.Expired, notifyServer: false);
                SetStatus(ClientStatus.Expired);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Unreachable or dropped during registration; retried below.
            }
            _signaling = null;
            await sig.DisposeAsync().ConfigureAwait(false);
            OnSignalingLost();
            SetStatus(ClientStatus.ServerUnreachable);

            // 1, 2, 4, 8, 15, 15 s; 1 s while a session waits to resume.
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            delay = _session is not null ? TimeSpan.FromSeconds(1)
                                         : TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 15));
        }
    }

    /// <summary>
    /// A session whose peer link is up, or that already connected once, waits out the resume
    /// window; one still negotiating cannot finish without signaling and ends.
    /// </summary>
    private void OnSignalingLost()
    {
        CancelConsent(null);
        _passwordReply?.TrySetResult();
        lock (_lock)
        {
            if (_session is null) return;
            if (_everActive || _p2p?.Peer.IsConnected == true)
            {
                StartResumeTimer();
                return;
            }
        }
        EndLocal(ErrorCode.ConnectionLost, notifyServer: false);
    }

    private async Task OnMessageAsync(SignalingEnvelope env)
    {
        switch (env.Type)
        {
            case "client.registered":
            {
                var r = env.GetPayload<ClientRegisteredPayload>();
                if (r is null) break;
                CustomerId = r.CustomerId;
                _identity.SaveCustomerId(r.CustomerId);
                IdAssigned?.Invoke(r.CustomerId, Password);
                SessionStartedPayload? resume;
                bool p2pUp;
                lock (_lock)
                {
                    resume = _session;
                    p2pUp = _p2p?.Peer.IsConnected == true;
                }
                if (resume is null)
                {
                    SetStatus(ClientStatus.Ready);
                }
                else
                {
                    // Back after a signaling drop: the session is bound to this connection again.
                    if (!p2pUp) SetStatus(ClientStatus.Reconnecting);
                    await SafeSendAsync("session.resume", new SessionResumePayload(!p2pUp), resume).ConfigureAwait(false);
                }
                break;
            }
            case "client.passwordChanged":
            {
                var p = env.GetPayload<ClientSetPasswordPayload>();
                var pw = AccessPassword.Normalize(p?.Password);
                if (AccessPassword.IsValid(pw)) AdoptPassword(pw);
                _passwordReply?.TrySetResult();
                break;
            }
            case "consent.request":
            {
                var req = env.GetPayload<ConsentRequestPayload>();
                // The prompt runs apart from the receive loop, which must keep answering pings.
                if (req is not null) _ = Task.Run(() => AskConsentAsync(req));
                break;
            }
            case "consent.cancelled":
            {
                var c = env.GetPayload<ConsentCancelledPayload>();
                if (c is not null) CancelConsent(c.RequestId);
                break;
            }
            case "session.started":
                StartSession(env.GetPayload<SessionStartedPayload>());
                break;
            case "signal.offer":
            {
                var o = env.GetPayload<SdpPayload>();
                var p2p = _p2p;
                if (o is null || p2p is null || env.SessionId != p2p.Session.SessionId || o.Gen != p2p.Generation) break;
                try { await p2p.AnswerAsync(o.Sdp).ConfigureAwait(false); }
                catch (Exception) { OnP2PClosed(p2p, ErrorCode.P2PFailed); }
                break;
            }
            case "signal.candidate":
            {
                var c = env.GetPayload<IceCandidatePayload>();
                var p2p = _p2p;
                if (c is null || p2p is null || env.SessionId != p2p.Session.SessionId) break;
                p2p.AddCandidate(c);
                break;
            }
            case "session.resumed":
                HandleResumed(env);
                break;
            case "session.ended":
            {
                var e = env.GetPayload<SessionEndedPayload>();
                if (e is null || _session?.SessionId != e.SessionId) break;
                EndLocal(e.Reason, notifyServer: false);
                break;
            }
            case "error":
            {
                var err = env.GetPayload<ErrorPayload>();
                if (err is not null) SetStatus(Status, "error." + err.Code);
                break;
            }
        }
    }

    private Task SafeSendAsync(string type, object? payload, SessionStartedPayload? session = null)
    {
        var sig = _signaling;
        if (sig is null || !sig.IsConnected) return Task.CompletedTask;
        return sig.SendAsync(type, payload, session?.SessionId, session?.Token)
            .ContinueWith(_ => { }, TaskScheduler.Default);
    }

    // ---------- Consent ----------

    private async Task AskConsentAsync(ConsentRequestPayload req)
    {
        // A paired admin device needs no prompt and gets full control.
        if (_pairing.AllowsWithoutConsent(req))
        {
            await SafeSendAsync("consent.response", new ConsentResponsePayload(req.RequestId, true, AccessLevel.FullControl)).ConfigureAwait(false);
            return;
        }

        var cts = new CancellationTokenSource();
        var wait = DateTimeOffset.FromUnixTimeMilliseconds(req.ExpiresAt) - (_signaling?.ServerNow ?? DateTimeOffset.UtcNow);
        if (wait > TimeSpan.Zero) cts.CancelAfter(wait);
        else cts.Cancel();
        CancelConsent(null);
        _consent = (req.RequestId, cts);

        await SafeSendAsync("consent.shown", new ConsentShownPayload(req.RequestId)).ConfigureAwait(false);
        var before = Status;
        SetStatus(ClientStatus.ConsentPending);

        AccessLevel? choice = null;
        try
        {
            var prompt = ConsentPrompt;
            if (prompt is not null) choice = await prompt(req, cts.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A prompt that fails denies.
        }
        if (_consent?.RequestId == req.RequestId) _consent = null;

        // A request the admin withdrew or that timed out gets no answer from here.
        if (!cts.IsCancellationRequested)
        {
            await SafeSendAsync("consent.response",
                new ConsentResponsePayload(req.RequestId, choice is not null, choice ?? AccessLevel.ViewOnly)).ConfigureAwait(false);
        }
        cts.Dispose();
        if (choice is null && Status == ClientStatus.ConsentPending) SetStatus(before);
    }

    /// <summary>Closes the open prompt; null closes whichever is open.</summary>
    private void CancelConsent(string? requestId)
    {
        var c = _consent;
        if (c is null || (requestId is not null && c.Value.RequestId != requestId)) return;
        _consent = null;
        try { c.Value.Cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    // ---------- The session ----------

    private void StartSession(SessionStartedPayload? s)
    {
        var sig = _signaling;
        if (s is null || sig is null || s.Role != PeerRole.Client) return;
        // A new session replaces one still running or waiting to resume.
        if (_session is not null) EndLocal(ErrorCode.AnotherSessionStarted, notifyServer: true);
        lock (_lock)
        {
            _session = s;
            _everActive = false;
            _p2p = CreateP2P(sig, s, 0, null);
        }
        SetStatus(ClientStatus.EstablishingP2P);
    }

    private ClientP2PSession CreateP2P(SignalingClient sig, SessionStartedPayload s, int generation, RelayInfo? relay)
    {
        var p2p = new ClientP2PSession(sig, s, generation, relay);
        p2p.Peer.Connected += _ => OnP2PConnected(p2p);
        p2p.Peer.Closed += reason => OnP2PClosed(p2p, reason);
        p2p.Peer.ControlReceived += OnControl;
        p2p.Peer.ChatReceived += m => ChatReceived?.Invoke(m);
        p2p.Peer.ChatFileStarted += i => ChatFileStarted?.Invoke(i);
        p2p.Peer.ChatFileProgress += (id, n) => ChatFileProgress?.Invoke(id, n);
        p2p.Peer.ChatFileFinished += (id, f) => ChatFileFinished?.Invoke(id, f);
        return p2p;
    }

    private void HandleResumed(SignalingEnvelope env)
    {
        var r = env.GetPayload<SessionResumedPayload>();
        // Without renegotiation only signaling was re-bound; with the link up that ends the resume
        // and the session goes on.
        if (r is { Renegotiate: false })
        {
            bool linkUp;
            lock (_lock)
            {
                linkUp = _session?.SessionId == env.SessionId && _p2p?.Peer.IsConnected == true;
                if (linkUp) ResumeDone();
            }
            if (linkUp) SetStatus(ClientStatus.Active);
            return;
        }
        var sig = _signaling;
        ClientP2PSession? dead;
        lock (_lock)
        {
            var s = _session;
            if (r is null || sig is null || s is null || env.SessionId != s.SessionId) return;
            // Generations only grow; the admin's next offer carries this one.
            if (_p2p is { Generation: var cur } && cur >= r.Gen) return;
            if (_everActive) StartResumeTimer();
            dead = _p2p;
            _p2p = CreateP2P(sig, s, r.Gen, r.Relay);
        }
        StopSharing();
        dead?.Peer.Close(ErrorCode.ConnectionLost, notifyRemote: false);
        dead?.Dispose();
        SetStatus(_everActive ? ClientStatus.Reconnecting : ClientStatus.EstablishingP2P);
    }

    private void OnP2PConnected(ClientP2PSession p2p)
    {
        bool resumed;
        lock (_lock)
        {
            if (_p2p != p2p) return;
            ResumeDone();
            resumed = _everActive;
            _everActive = true;
            var s = p2p.Session;
            if (s.Access.SharesScreen())
            {
                _screen = new ScreenSender(p2p.Peer, Settings);
                _screen.Start();
            }
            if (s.Access == AccessLevel.FullControl) _input = new InputInjector();
        }
        _ = p2p.SafeSend("session.connected", null);
        SetStatus(ClientStatus.Active);
        var session = p2p.Session;
        SessionActivated?.Invoke(new ActiveSessionInfo(session.PeerName, session.Access,
            p2p.Peer.VerificationCode ?? "—", resumed));
    }

    /// <summary>
    /// A link that was up and then lost waits for the admin's next offer within the resume window;
    /// anything else ends the session.
    /// </summary>
    private void OnP2PClosed(ClientP2PSession p2p, ErrorCode reason)
    {
        bool recoverable;
        lock (_lock)
        {
            if (_p2p != p2p) return;
            recoverable = _everActive && reason is ErrorCode.ConnectionLost or ErrorCode.P2PFailed;
            if (recoverable)
            {
                _p2p = null;
                StartResumeTimer();
            }
        }
        if (!recoverable)
        {
            EndLocal(reason, notifyServer: true);
            return;
        }
        StopSharing();
        p2p.Dispose();
        SetStatus(ClientStatus.Reconnecting);
    }

    private void OnControl(ControlMessage m)
    {
        if (m.T == ControlMessage.FrameAck && m.F is uint frame)
        {
            _screen?.OnAck(frame);
            return;
        }
        // Input counts only with full control; the injector exists only then.
        if (m.IsInput) _input?.Apply(m);
    }

    /// <summary>Callers hold _lock.</summary>
    private void StartResumeTimer() =>
        _resumeTimer ??= new Timer(_ => GiveUpResume(), null, BellezaTimings.ResumeWindow, Timeout.InfiniteTimeSpan);

    /// <summary>Callers hold _lock.</summary>
    private void ResumeDone()
    {
        _resumeTimer?.Dispose();
        _resumeTimer = null;
    }

    private void GiveUpResume() => EndLocal(ErrorCode.ConnectionLost, notifyServer: true);

    private void StopSharing()
    {
        ScreenSender? screen;
        InputInjector? input;
        lock (_lock)
        {
            screen = _screen;
            input = _input;
            _screen = null;
            _input = null;
        }
        screen?.Dispose();
        input?.ReleaseAll();
    }

    private void EndLocal(ErrorCode reason, bool notifyServer)
    {
        SessionStartedPayload? s;
        ClientP2PSession? p2p;
        lock (_lock)
        {
            s = _session;
            if (s is null) return;
            p2p = _p2p;
            _session = null;
            _p2p = null;
            _everActive = false;
            ResumeDone();
        }
        StopSharing();
        if (notifyServer) _ = SafeSendAsync("session.end", new SessionEndPayload(reason), s);
        p2p?.Close(reason);
        p2p?.Dispose();
        if (Status is not ClientStatus.Expired)
            SetStatus(_signaling?.IsConnected == true ? ClientStatus.Ready : ClientStatus.ServerUnreachable);
        SessionEnded?.Invoke(reason);
    }

    /// <summary>Returns at once; the end and its events follow off the caller's thread.</summary>
    public void EndSessionByCustomer() => _ = Task.Run(() => EndLocal(ErrorCode.CustomerEnded, notifyServer: true));

    // ---------- Chat ----------

    public bool SendChatText(string text) => _p2p?.Peer.SendChatText(text) ?? false;

    public Task<bool> SendChatFileAsync(string path, Action<long>? progress, CancellationToken ct) =>
        _p2p?.Peer.SendChatFileAsync(path, progress, ct) ?? Task.FromResult(false);

    // ---------- Password, pairing, settings ----------

    /// <summary>
    /// Makes a new password. Online the server confirms it first (client.passwordChanged); offline
    /// it takes effect at once and goes to the server with the next registration.
    /// </summary>
    public async Task NewPasswordAsync()
    {
        var pw = AccessPassword.New();
        var sig = _signaling;
        if (sig is null || !sig.IsConnected)
        {
            AdoptPassword(pw);
            return;
        }
        var reply = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _passwordReply = reply;
        try
        {
            await sig.SendAsync("client.setPassword", new ClientSetPasswordPayload(pw)).ConfigureAwait(false);
            await reply.Task.WaitAsync(PasswordReplyTimeout).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // No answer: the password stays as it was.
        }
    }

    private void AdoptPassword(string pw)
    {
        _password = pw;
        lock (_pairing)
        {
            _pairing.SetPassword(pw);
            _pairingStore.Save(_pairing);
        }
        PasswordChanged?.Invoke(Password);
    }

    public PairResult Pair(string? id, string? name)
    {
        lock (_pairing)
        {
            var result = _pairing.Add(id, name, CustomerId, _password, DateTimeOffset.Now);
            if (result == PairResult.Ok) _pairingStore.Save(_pairing);
            return result;
        }
    }

    public bool Unpair(string id)
    {
        lock (_pairing)
        {
            var removed = _pairing.Remove(id);
            _pairingStore.Save(_pairing);
            return removed;
        }
    }

    /// <summary>Clamps to the ranges the settings tab shows, saves, and applies to a running share.</summary>
    public ClientSettings ApplySettings(ClientSettings settings)
    {
        var applied = settings.ClampedFor(Settings.FilePath);
        applied.Save();
        Settings = applied;
        _screen?.Apply(applied);
        return applied;
    }

    /// <summary>
    /// Ends the session and leaves the server. Nothing here resumes on the caller's context, so the
    /// app may wait for it on the UI thread.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _life.Cancel();
        CancelConsent(null);
        EndLocal(ErrorCode.CustomerEnded, notifyServer: true);
        // Lets the best-effort session.end leave before the socket closes.
        await Task.Delay(150).ConfigureAwait(false);
        var sig = _signaling;
        _signaling = null;
        if (sig is not null) await sig.DisposeAsync().ConfigureAwait(false);
    }
}
