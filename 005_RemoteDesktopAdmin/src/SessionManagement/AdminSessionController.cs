using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RemoteDesktop.Admin.P2P;
using RemoteDesktop.Client.SessionManagement;
using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.P2P;
using RemoteDesktop.Shared.Protocol;
using RemoteDesktop.Shared.Security;
using ChatMessage = RemoteDesktop.Shared.Protocol.ChatMessage;

namespace RemoteDesktop.Admin.SessionManagement {

    public sealed class AdminSessionController : IAsyncDisposable {
        private readonly AdminSettings _settings;
        private readonly IdentityStore _identity;

        private SignalingClient? _signaling;
        private AdminP2PSession? _p2p;
        private string? _requestId; // ustálená žádost o servisní relaci
        private TaskCompletionSource<SignalingEnvelope>? _loginReply;

        // Sezení odložené na dobu přerušení hostitelské sítě (stejná mechanika jako na Hostu)
        private SessionStartedPayload? _resume;
        private Timer? _resumeTimer;
        private bool _everActive;

        private string? _displayName;                 // pro opětovné přihlášení
        private CancellationTokenSource? _reconnectCts;
        private readonly object _lock = new();

        public event Action<AdminStatus, string?>? StatusChanged;
        public event Action<DesktopFrame>? FrameReceived;
        public event Action<ControlMessage>? RemoteCursor;
        public event Action<string, PeerPathInfo, AccessLevel, bool>? Connected;
        public event Action<ErrorCode>? SessionEnded;
        public event Action<ChatMessage>? ChatReceived;
        public event Action<ChatTransferInfo>? ChatFileStarted;
        public event Action<uint, long>? ChatFileProgress;
        public event Action<uint, ChatFile>? ChatFileFinished;
        public event Action? SignalingLost;
        public event Action? SignalingRestored;
        public AdminStatus Status { get; private set; } = AdminStatus.Offline;
        public string? DisplayName { get; private set; }
        public string? OwnId { get; private set; }
        public AccessLevel Access { get; private set; } = AccessLevel.None;
        public bool CanControl => IsRemoteControlActive && Access == AccessLevel.FullControl;
        /// <summary>
        /// Busy covers a pending request, a live peer and a session awaiting resume.
        /// </summary>
        public bool IsBusy => _requestId != null || _p2p != null || _resume != null;
        public bool IsRemoteControlActive => _p2p?.Peer.IsConnected == true;

        public AdminSessionController(AdminSettings settings, IdentityStore identity) {
            _settings = settings;
            _identity = identity;
        }

        /// <summary>
        /// Keys follow the enum name, e.g. ErrorCode.InvalidIdFormat gives "error.InvalidIdFormat".
        /// </summary>
        private static string Key(ErrorCode code) => "error." + code;

        private void SetStatus(AdminStatus s, string? messageKey = null) {
            Status = s;
            StatusChanged?.Invoke(s, messageKey);
        }

        public Task<(bool Ok, string? ErrorKey)> GoOnlineAsync(string displayName) {
            _displayName = displayName;
            return AuthenticateAsync(Hello(displayName), endSession: true);
        }

        /// <summary>
        /// The version falls back to "1" when the assembly has none.
        /// </summary>
        private AdminHelloPayload Hello(string displayName) => new(
            _identity.CustomerId, _identity.DeviceSecret,
            displayName, typeof(AdminSessionController).Assembly.GetName().Version?.ToString() ?? "1");

        private async Task<(bool Ok, string? ErrorKey)> AuthenticateAsync(
            object payload, bool endSession) {
            // Only GoOnlineAsync ends the current session first. The reconnect loop passes false
            // so the session can resume.
            if (endSession) await LogoutAsync();

            const string type = "admin.hello";
            var (server, allowCleartext) = BellezaServer.Resolve();

            SignalingClient sig;
            try {
                // A bad server setting makes the constructor throw; this is reported like an
                // unreachable server.
                sig = new SignalingClient(server, allowCleartext, fallbackAddress: BellezaServer.FallbackFor(server));
            }
            catch (ArgumentException) {
                return (false, Key(ErrorCode.ServerUnreachable));
            }
            sig.MessageReceived += OnMessageAsync;
            sig.Disconnected += OnSignalingLost;

            try { await sig.ConnectAsync(CancellationToken.None); }
            catch (BellezaExpiredException) {
                return (false, Key(ErrorCode.Expired)); // ne reconnect smyčka
            }
            catch (Exception) {
                return (false, Key(ErrorCode.ServerUnreachable));
            }
            _signaling = sig;
            // Completion comes from the message handler or from OnSignalingLost. Asynchronous
            // continuations keep the rest of this method, which may dispose the client, from
            // running inline inside those callbacks.
            _loginReply = new TaskCompletionSource<SignalingEnvelope>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The link can drop between connecting and this send, which then throws.
            try { await sig.SendAsync(type, payload); }
            catch (Exception) {
                await DropSignalingAsync();
                return (false, Key(ErrorCode.ServerUnreachable));
            }

            SignalingEnvelope reply;
            try { reply = await _loginReply.Task.WaitAsync(TimeSpan.FromSeconds(20)); }
            catch (TimeoutException) {
                await DropSignalingAsync();
                return (false, Key(ErrorCode.ServerUnreachable));
            }
            if (reply.Type == "admin.ready") {
                var ready = reply.GetPayload<AdminReadyPayload>();
                DisplayName = ready?.DisplayName;
                OwnId = ready?.AdminId;
                if (OwnId != null) _identity.SaveCustomerId(OwnId);
                // Reconnecting during a live or resuming session must not overwrite Connected or
                // Reconnecting with Ready.
                if (_p2p is null && _resume is null) SetStatus(AdminStatus.Ready);
                return (true, null);
            }
            var err = reply.GetPayload<ErrorPayload>();
            var code = err?.Code ?? ErrorCode.Unauthorized;
            await DropSignalingAsync();
            return (false, Key(code));
        }

        public async Task LogoutAsync() {
            _reconnectCts?.Cancel();
            _reconnectCts = null;
            EndLocal(ErrorCode.AdminEnded, notifyServer: true);
            await DropSignalingAsync();
        }

        private async Task DropSignalingAsync() {
            var sig = _signaling;
            _signaling = null;
            if (sig != null) {
                // Unsubscribing before disposal keeps a deliberate drop from running
                // OnSignalingLost and starting a reconnect loop.
                sig.Disconnected -= OnSignalingLost;
                await sig.DisposeAsync();
            }
        }

        private async Task ReconnectLoopAsync(CancellationToken ct) {
            var delay = TimeSpan.FromSeconds(1);
            // The loop needs the name stored by GoOnlineAsync.
            while (!ct.IsCancellationRequested && _displayName is { } name) {
                try {
                    await Task.Delay(delay, ct);
                }
                catch (OperationCanceledException) {
                    break;
                }
                var (ok, key) = await AuthenticateAsync(Hello(name), endSession: false);
                if (ok) {
                    SignalingRestored?.Invoke();
                    if (_resume != null) {
                        // Sezení čeká na vyjednání — signalizační kanál je zpět.
                        bool p2pUp = _p2p?.Peer.IsConnected == true;
                        if (!p2pUp) SetStatus(AdminStatus.Reconnecting);
                        // needP2P is false when the peer link outlived the signalling drop; only
                        // the signalling side has to be re-bound.
                        await SendResumeAsync(needP2P: !p2pUp);
                    }
                    return;
                }
                if (key == Key(ErrorCode.Expired)) break;
                // Backoff waits 1, 2, 4, 8, 15, 15 s between attempts. While a session awaits
                // resume it stays at 1 s so a login can land inside the resume window.
                delay = _resume != null ? TimeSpan.FromSeconds(1)
                                        : TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 15));
            }
        }

        private void StartReconnect() {
            // At most one loop runs at a time. A cancelled source does not block a new loop.
            if (_reconnectCts is { IsCancellationRequested: false } || _displayName == null) return;
            var cts = new CancellationTokenSource();
            _reconnectCts = cts;
            _ = Task.Run(async () => {
                await ReconnectLoopAsync(cts.Token);
                // The field is cleared only if it still holds this loop's source, so a newer
                // loop's source is left alone.
                if (ReferenceEquals(_reconnectCts, cts)) _reconnectCts = null;
            });
        }

        // ---------- Připojení k hostovi ----------

        public async Task ConnectAsync(string customerIdInput, string passwordInput, bool chatOnly = false) {
            var sig = _signaling;
            if (sig is null || !sig.IsConnected) {
                SetStatus(AdminStatus.Offline, Key(ErrorCode.ServerUnreachable));
                return;
            }
            if (IsBusy) {
                // The status stays the same; the call only delivers the message key.
                SetStatus(Status, Key(ErrorCode.SessionAlreadyActive));
                return;
            }

            var id = IdGenerator.Normalize(customerIdInput);
            if (!IdGenerator.IsValid(id)) {
                SetStatus(AdminStatus.Failed, Key(ErrorCode.InvalidIdFormat));
                return;
            }
            string? pw = null;
            // A chat-only request sends no password.
            if (!chatOnly) {
                pw = AccessPassword.Normalize(passwordInput);
                if (!AccessPassword.IsValid(pw)) {
                    SetStatus(AdminStatus.Failed, "admin.passwordFormat");
                    return;
                }
            }

            SetStatus(AdminStatus.SearchingId);
            await sig.SendAsync("admin.connectRequest", new ConnectRequestPayload(id, pw, chatOnly));
        }

        public async Task EndAsync() {
            var req = _requestId;
            // A pending request can be cancelled only over a live signalling link.
            if (req != null && _signaling is { IsConnected: true }) {
                _requestId = null;
                await _signaling.SendAsync("admin.cancelRequest", new CancelRequestPayload(req));
                SetStatus(AdminStatus.SessionEnded, Key(ErrorCode.RequestCancelled));
                return;
            }
            EndLocal(ErrorCode.AdminEnded, notifyServer: true);
        }

        public void SendInput(ControlMessage m) {
            // Input goes out only with assigned control; frame acks go out at any access level.
            if (!m.IsInput || Access == AccessLevel.FullControl)
                _p2p?.Peer.SendControl(m);
        }

        public void AckFrame(uint frameId) =>
            _p2p?.Peer.SendControl(ControlMessage.Ack(frameId));   // flow control videa

        // ---------- Správa přerušení ----------

        private void OnSignalingLost() {
            // A login still waiting gets an error envelope now, so AuthenticateAsync fails at once
            // with ServerUnreachable instead of waiting out its 20 s.
            _loginReply?.TrySetResult(ProtocolJson.Create("error",
                new ErrorPayload(ErrorCode.ServerUnreachable, "disconnected"), 0, 0));
            if (_requestId != null) {
                _requestId = null;
                SetStatus(AdminStatus.Failed, Key(ErrorCode.ServerUnreachable));
            }
            lock (_lock) {
                var p2p = _p2p;
                // A session survives a signalling drop only if its peer link is up or it is
                // already resuming. A link still negotiating cannot finish without signalling, so
                // it is ended below.
                if (p2p is not null && (_resume is not null || p2p.Peer.IsConnected)) {
                    _resume ??= p2p.Session;
                    StartResumeTimer();
                    StartReconnect();
                    return;
                }
                if (_resume is not null) { StartReconnect(); return; }
            }
            EndLocal(ErrorCode.ConnectionLost, notifyServer: false);
            SetStatus(AdminStatus.Offline, Key(ErrorCode.ServerUnreachable));
            SignalingLost?.Invoke();
            StartReconnect();
        }

        private void Interrupt(AdminP2PSession p2p) {
            lock (_lock) {
                // Ignores a peer that has already been replaced or ended.
                if (_p2p != p2p) return;
                _p2p = null;
                _resume ??= p2p.Session;
                StartResumeTimer();
            }
            p2p.Peer.Close(ErrorCode.ConnectionLost, notifyRemote: false);
            p2p.Dispose();
            SetStatus(AdminStatus.Reconnecting, "admin.msg.reconnecting");
            // Fire-and-forget. It does nothing while signalling is down; the reconnect loop sends
            // the resume after login.
            _ = SendResumeAsync(needP2P: true);
        }

        private void StartResumeTimer() {
            // "??=" means repeated interruptions never extend the window. The timer fires once, on
            // a thread-pool thread.
            _resumeTimer ??= new Timer(_ => GiveUpResume(), null,
                BellezaTimings.ResumeWindow, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Callers hold _lock.
        /// </summary>
        private void ResumeDone() {
            _resume = null;
            _resumeTimer?.Dispose();
            _resumeTimer = null;
        }

        private void GiveUpResume() {
            SessionStartedPayload s;
            AdminP2PSession? peer;
            lock (_lock) {
                // A null _resume means the session resumed or ended before the timer fired.
                if (_resume is null) return;
                s = _resume;
                ResumeDone();
                _everActive = false;
                peer = _p2p;
                _p2p = null;
                Access = AccessLevel.None;
            }
            var sig = _signaling;
            // ContinueWith observes the send task, so a failed send raises nothing; the end is
            // best-effort.
            if (sig?.IsConnected == true)
                _ = sig.SendAsync("session.end", new SessionEndPayload(ErrorCode.ConnectionLost),
                    s.SessionId, s.Token).ContinueWith(_ => { }, TaskScheduler.Default);
            peer?.Close(ErrorCode.ConnectionLost);
            SetStatus(AdminStatus.SessionEnded, Key(ErrorCode.ConnectionLost));
            SessionEnded?.Invoke(ErrorCode.ConnectionLost);
            // With signalling also down, the session end is followed by Offline; any reconnect
            // loop keeps running.
            if (sig?.IsConnected != true) {
                SetStatus(AdminStatus.Offline, Key(ErrorCode.ServerUnreachable));
                SignalingLost?.Invoke();
            }
        }

        private async Task SendResumeAsync(bool needP2P) {
            var sig = _signaling;
            var s = _resume;
            if (sig is null || !sig.IsConnected || s is null) return;
            try {
                await sig.SendAsync("session.resume", new SessionResumePayload(needP2P),
                    s.SessionId, s.Token);
            }
            catch (Exception) {
                /* spojení právě spadlo; další reconnect pošle znovu */
            }
        }

        private async Task HandleResumedAsync(SignalingEnvelope env) {
            var r = env.GetPayload<SessionResumedPayload>();
            var sig = _signaling;
            AdminP2PSession? fresh;
            AdminP2PSession? dead;
            bool hadSession;
            lock (_lock) {
                var s = _resume ?? _p2p?.Session;
                if (r is null || sig is null || s is null || env.SessionId != s.SessionId)
                    return;
                // Without renegotiation the server has only re-bound the session. The resume is
                // finished only if the peer link is up; otherwise the resume timer keeps running.
                if (!r.Renegotiate) {
                    if (_p2p?.Peer.IsConnected == true) ResumeDone();
                    return;
                }
                // Generations only grow. A renegotiation whose Gen is not above the current peer's
                // is a repeat or stale message and must not tear down a newer link.
                if (_p2p is { Generation: var cur } && cur >= r.Gen) return; // duplicita
                dead = _p2p;
                hadSession = _everActive;
                // Only a session that has connected at least once gets a resume window. Before
                // that, renegotiation simply replaces the unverified attempt.
                if (hadSession) {
                    _resume ??= s;
                    StartResumeTimer();
                }
                // The new peer is published as _p2p before the old one is closed. Any Closed
                // callback from the old peer then fails the "_p2p != p2p" and onlyIf checks and is
                // ignored.
                fresh = CreateP2P(sig, s, r.Gen, r.Relay);
                _p2p = fresh;
            }
            dead?.Peer.Close(ErrorCode.ConnectionLost, notifyRemote: false);
            dead?.Dispose();
            if (hadSession) SetStatus(AdminStatus.Reconnecting, "admin.msg.reconnecting");
            try {
                await fresh.StartAsync();
            }
            catch (Exception) {
                // Pád startu je selhání znovunavazování, ne tiché vyvázání.
                OnP2PClosed(fresh, ErrorCode.P2PFailed);
            }
        }

        private AdminP2PSession CreateP2P(SignalingClient sig, SessionStartedPayload s, int generation,
            RelayInfo? relay = null) {
            var p2p = new AdminP2PSession(sig, s, generation, relay);
            p2p.Peer.Connected += path => OnP2PConnected(p2p, path);
            p2p.Peer.Closed += reason => OnP2PClosed(p2p, reason);
            p2p.Peer.FrameReceived += f => FrameReceived?.Invoke(f);
            // Only cursor messages ("cur") reach the UI.
            p2p.Peer.ControlReceived += m => { if (m.T == "cur") RemoteCursor?.Invoke(m); };
            p2p.Peer.ChatReceived += m => ChatReceived?.Invoke(m);
            p2p.Peer.ChatFileStarted += i => ChatFileStarted?.Invoke(i);
            p2p.Peer.ChatFileProgress += (id, n) => ChatFileProgress?.Invoke(id, n);
            p2p.Peer.ChatFileFinished += (id, f) => ChatFileFinished?.Invoke(id, f);
            return p2p;
        }

        public bool SendChatText(string text) => _p2p?.Peer.SendChatText(text) ?? false;

        public Task<bool> SendChatFileAsync(string path, Action<long>? progress, CancellationToken ct) =>
            _p2p?.Peer.SendChatFileAsync(path, progress, ct) ?? Task.FromResult(false);

        /// <summary>
        /// Relay is tried only for a direct link that was never verified, and at most once, since a
        /// relayed peer has Relay set.
        /// </summary>
        private void OnP2PClosed(AdminP2PSession p2p, ErrorCode reason) {
            // Přímé spojení selhalo dřív, než se ověřilo, a server nabízí relé → zkusit relé.
            if (reason == ErrorCode.P2PFailed && p2p.Relay is null
                && p2p.Session.RelayAvailable
                && !p2p.Peer.IsConnected && p2p.Peer.VerificationCode is null) {
                RequestRelay(p2p);
                return;
            }

            // Přerušení sítě u probíhající relace řeší automatické obnovení, nikoli
            // tvrdý konec.
            bool recoverable = _everActive
                && reason is ErrorCode.P2PFailed or ErrorCode.ConnectionLost;

            // Other reasons, or any failure before the first connect, end the session for good.
            if (recoverable) {
                Interrupt(p2p);
                return;
            }
            EndLocal(reason, notifyServer: true, onlyIf: p2p);
        }

        // Žádost o relé; u ustálené relace (_everActive) mezitím běží okno obnovení.
        private void RequestRelay(AdminP2PSession p2p) {
            // The _p2p check drops requests from a peer that is no longer current.
            lock (_lock) {
                if (_p2p != p2p) return;
                if (_everActive) {
                    _resume ??= p2p.Session;
                    StartResumeTimer();
                }
            }
            if (_everActive) SetStatus(AdminStatus.Reconnecting, "admin.msg.reconnecting");
            if (_signaling is { IsConnected: true }) {
                p2p.SafeSend("session.relay", new RelayRequestPayload(p2p.Generation));
            }
            else if (_everActive) {
                Interrupt(p2p);
            }
            else {
                EndLocal(ErrorCode.P2PFailed, notifyServer: false, onlyIf: p2p);
            }
        }

        private async Task OnMessageAsync(SignalingEnvelope env) {
            switch (env.Type) {
                case "admin.ready":
                    _loginReply?.TrySetResult(env);
                    break;
                case "request.sent": {
                    var i = env.GetPayload<RequestStatusPayload>();
                    // The request ID is kept so EndAsync can cancel it.
                    _requestId = i?.RequestId;
                    SetStatus(AdminStatus.RequestSent);
                    break;
                }
                case "request.awaitingConsent":
                    SetStatus(AdminStatus.AwaitingConsent);
                    break;
                case "request.declined": {
                    var d = env.GetPayload<RequestDeclinedPayload>();
                    _requestId = null;
                    SetStatus(AdminStatus.Failed, Key(d?.Reason ?? ErrorCode.Declined));
                    break;
                }
                case "session.started":
                    await StartP2PAsync(env.GetPayload<SessionStartedPayload>());
                    break;
                case "session.resumed":
                    await HandleResumedAsync(env);
                    break;
                case "signal.answer": {
                    var s = env.GetPayload<SdpPayload>();
                    var p2p = _p2p;
                    if (p2p is null || s is null || env.SessionId != p2p.Session.SessionId
                        || s.Gen != p2p.Generation) break;
                    p2p.ApplyAnswer(s.Sdp);
                    break;
                }
                case "signal.candidate": {
                    var c = env.GetPayload<IceCandidatePayload>();
                    var p2p = _p2p;
                    if (p2p is null || c is null || env.SessionId != p2p.Session.SessionId) break;
                    p2p.AddCandidate(c);
                    break;
                }
                case "session.ended": {
                    var e = env.GetPayload<SessionEndedPayload>();
                    // Only an end for the active or resuming session is applied.
                    if (e is null || (_p2p?.Session.SessionId != e.SessionId
                                      && _resume?.SessionId != e.SessionId)) break;
                    EndLocal(e.Reason, notifyServer: false);
                    break;
                }
                case "error": {
                    var err = env.GetPayload<ErrorPayload>();
                    // Odmítnutí hello se předá čekajícímu AuthenticateAsync.
                    var login = _loginReply;
                    // While hello is pending, any error answers the login. _loginReply is never
                    // reset, so once completed it lets later errors through.
                    if (login is { Task.IsCompleted: false }) {
                        _loginReply!.TrySetResult(env);
                        break;
                    }
                    if (err is null) break;
                    if (err is { Code: ErrorCode.ServiceSuspended or ErrorCode.Unauthorized }
                        && (_p2p != null || _resume != null)) {
                        // A suspension during resume is reported as an interruption, not as the
                        // server's code.
                        EndLocal(_resume != null ? ErrorCode.ConnectionLost : err.Code,
                            notifyServer: false);
                        break;
                    }
                    // Other errors are shown only while a connect request is in flight.
                    if (Status is AdminStatus.SearchingId or AdminStatus.RequestSent)
                        SetStatus(AdminStatus.Failed, Key(err.Code));
                    break;
                }
            }
        }

        private async Task StartP2PAsync(SessionStartedPayload? s) {
            var sig = _signaling;
            // A session.started for any role other than Admin is ignored.
            if (s is null || sig is null || s.Role != PeerRole.Admin) return;
            AdminP2PSession p2p;
            lock (_lock) {
                // Only one session at a time; a second session.started is dropped.
                if (_p2p != null) return;
                _requestId = null;
                Access = s.Access;
                // The first link is generation 0; renegotiations must carry a higher Gen.
                p2p = CreateP2P(sig, s, 0);
                _p2p = p2p;
            }
            SetStatus(AdminStatus.EstablishingP2P);
            try {
                await p2p.StartAsync();
            }
            catch (Exception) {
                // Pád startu ukončí relaci s viditelnou chybou, admin nečeká bez vysvětlení.
                EndLocal(ErrorCode.P2PFailed, notifyServer: true, onlyIf: p2p);
            }
        }

        private void OnP2PConnected(AdminP2PSession p2p, PeerPathInfo path) {
            bool resumed;
            lock (_lock) {
                if (_p2p != p2p) return;
                ResumeDone();
                // resumed is true when this session had connected before; it goes out as the last
                // argument of Connected.
                resumed = _everActive;
                _everActive = true;
            }
            p2p.SafeSend("session.connected", null);
            SetStatus(AdminStatus.Connected);
            // The placeholder "—" stands in when the peer reports no verification code.
            Connected?.Invoke(p2p.Peer.VerificationCode ?? "—", path, Access, resumed);
        }

        private void EndLocal(ErrorCode reason, bool notifyServer, AdminP2PSession? onlyIf = null) {
            AdminP2PSession? p2p;
            SessionStartedPayload? resume;
            lock (_lock) {
                p2p = _p2p;
                resume = _resume;
                // No-op when nothing is active or resuming, or when onlyIf names a peer that is no
                // longer current.
                if ((p2p == null && resume == null) || (onlyIf != null && onlyIf != p2p)) return;
                _p2p = null;
                ResumeDone();
                _everActive = false;
                Access = AccessLevel.None;
            }
            if (notifyServer) {
                var sig = _signaling;
                // Past the guard at least one of p2p and resume is non-null.
                var s = p2p?.Session ?? resume!;
                if (sig?.IsConnected == true)
                    _ = sig.SendAsync("session.end", new SessionEndPayload(reason),
                        s.SessionId, s.Token).ContinueWith(_ => { }, TaskScheduler.Default); // best-effort
            }
            p2p?.Close(reason);
            // P2PFailed shows as Failed; every other reason shows as SessionEnded.
            if (reason == ErrorCode.P2PFailed) {
                SetStatus(AdminStatus.Failed, Key(ErrorCode.P2PFailed));
            } else {
                SetStatus(AdminStatus.SessionEnded, Key(reason));
            }
            SessionEnded?.Invoke(reason);
        }

        public async ValueTask DisposeAsync() {
            await LogoutAsync();
            await Task.Delay(150); // nechat odejít best-effort zprávy
        }
    }
}
