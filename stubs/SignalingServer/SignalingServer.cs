// Stand-in for the signaling server (not part of this project). Customer and support mode reach it
// with --testserver ws://127.0.0.1:PORT/ws. It speaks the JSON envelopes of 004 Shared/Protocol
// (SignalingClient, MessageTypes, payload records in Shared/Models), written from those callers:
// it registers customers and admins, carries a connect request through the customer's consent,
// opens the session and passes the P2P signaling between the two sides. Screen, input and chat
// never pass through it. It keeps everything in memory and stamps every message with its real clock.
//   dotnet run --project stubs/SignalingServer -- --urls http://127.0.0.1:5080
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Protocol;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Stubs.Signaling;

public sealed class SignalingServer
{
    /// <summary>How long a session's tokens are good for (SessionStartedPayload.ExpiresAt).</summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    private readonly object _gate = new();
    private readonly TimeSpan _ping;
    private readonly TimeSpan _consentTimeout;
    private readonly TimeSpan _resumeWindow;
    private readonly Dictionary<string, Party> _customers = new();
    private readonly Dictionary<string, Party> _admins = new();
    private readonly Dictionary<string, Request> _requests = new();
    private readonly Dictionary<string, Session> _sessions = new();

    private SignalingServer(TimeSpan ping, TimeSpan consentTimeout, TimeSpan resumeWindow)
    {
        _ping = ping;
        _consentTimeout = consentTimeout;
        _resumeWindow = resumeWindow;
    }

    public static async Task Main(string[] args) => await (await StartAsync(args)).WaitForShutdownAsync();

    /// <summary>
    /// Builds and starts the server; <paramref name="args"/> as for any ASP.NET Core app (--urls).
    /// With port 0 the bound address is in the returned app's Urls. The ping interval stays well
    /// inside the client's 45 s watchdog.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args, TimeSpan? pingInterval = null,
        TimeSpan? consentTimeout = null)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var server = new SignalingServer(pingInterval ?? TimeSpan.FromSeconds(20),
            consentTimeout ?? TimeSpan.FromSeconds(60), BellezaTimings.ResumeWindow);
        app.UseWebSockets();
        app.Map("/ws", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await server.ServeAsync(ws, ctx.RequestAborted);
        });
        await app.StartAsync();
        return app;
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>One socket. Messages queue in order and one writer stamps seq, ts and nonce.</summary>
    private sealed class Conn(WebSocket ws)
    {
        public readonly WebSocket Ws = ws;
        public readonly Channel<(string Type, object? Payload, string? SessionId)> Out =
            Channel.CreateUnbounded<(string, object?, string?)>();
        public long LastInbound = Environment.TickCount64;
        public string? CustomerId;
        public string? AdminId;
        public string AdminName = "";
        public void Send(string type, object? payload = null, string? sessionId = null) =>
            Out.Writer.TryWrite((type, payload, sessionId));
    }

    /// <summary>A registered customer or admin: its ID belongs to the device with this secret.</summary>
    private sealed class Party(string deviceSecret)
    {
        public readonly string DeviceSecret = deviceSecret;
        public Conn? Conn;
        public byte[]? PasswordHash;
    }

    private sealed class Request(string id, Conn admin, Party customer, string customerId, bool chatOnly)
    {
        public readonly string Id = id, CustomerId = customerId;
        public readonly Conn Admin = admin;
        public readonly Party Customer = customer;
        public readonly bool ChatOnly = chatOnly;
        public Timer? Timeout;
    }

    private sealed class Session(string id, byte[] adminToken, byte[] clientToken, Conn admin, Conn client)
    {
        public readonly string Id = id;
        public readonly byte[] AdminToken = adminToken, ClientToken = clientToken;
        public Conn? Admin = admin, Client = client;
        public int Gen;
        public Timer? Drop;
    }

    private async Task ServeAsync(WebSocket ws, CancellationToken ct)
    {
        var c = new Conn(ws);
        c.Send(MessageTypes.ServerHello, new ServerHelloPayload(Now, MessageTypes.ProtocolVersion));
        var writer = WriteLoopAsync(c);
        // A socket that has said nothing for three intervals (not even pong) is dropped.
        using var ping = new Timer(_ =>
        {
            if (Environment.TickCount64 - Interlocked.Read(ref c.LastInbound) > 3 * _ping.TotalMilliseconds) ws.Abort();
            else c.Send(MessageTypes.Ping);
        }, null, _ping, _ping);
        try
        {
            var buffer = new byte[8 * 1024];
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, ct);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buffer, 0, r.Count);
                    if (ms.Length > SignalingClient.MaxMessageBytes) return;
                }
                while (!r.EndOfMessage);
                if (r.MessageType != WebSocketMessageType.Text) continue;
                Interlocked.Exchange(ref c.LastInbound, Environment.TickCount64);
                var env = ProtocolJson.TryParse(Encoding.UTF8.GetString(ms.ToArray()));
                if (env is not null) lock (_gate) Handle(c, env);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (_gate) Dropped(c);
            c.Out.Writer.TryComplete();
            await writer;
            if (ws.State == WebSocketState.CloseReceived)
            {
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
                catch (WebSocketException) { }
            }
        }
    }

    private static async Task WriteLoopAsync(Conn c)
    {
        long seq = 0;
        await foreach (var (type, payload, sessionId) in c.Out.Reader.ReadAllAsync())
        {
            var env = ProtocolJson.Create(type, payload, ++seq, Now, sessionId);
            try { await c.Ws.SendAsync(Encoding.UTF8.GetBytes(ProtocolJson.Serialize(env)), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        }
    }

    /// <summary>Runs under _gate; the timer's action too.</summary>
    private Timer After(TimeSpan due, Action action) =>
        new(_ => { lock (_gate) action(); }, null, due, Timeout.InfiniteTimeSpan);

    private void Handle(Conn c, SignalingEnvelope env)
    {
        switch (env.Type)
        {
            case MessageTypes.ClientRegister: Register(c, env.GetPayload<ClientRegisterPayload>()); break;
            case MessageTypes.ClientSetPassword: SetPassword(c, env.GetPayload<ClientSetPasswordPayload>()); break;
            case MessageTypes.AdminHello: AdminHello(c, env.GetPayload<AdminHelloPayload>()); break;
            case MessageTypes.ConnectRequest: ConnectRequest(c, env.GetPayload<ConnectRequestPayload>()); break;
            case MessageTypes.CancelRequest:
            {
                if (env.GetPayload<CancelRequestPayload>()?.RequestId is { } id
                    && _requests.TryGetValue(id, out var r) && r.Admin == c)
                {
                    Close(r);
                    r.Customer.Conn?.Send(MessageTypes.ConsentCancelled, new ConsentCancelledPayload(r.Id, ErrorCode.RequestCancelled));
                }
                break;
            }
            case MessageTypes.ConsentShown:
                if (OwnRequest(c, env.GetPayload<ConsentShownPayload>()?.RequestId) is { } shown)
                    shown.Admin.Send(MessageTypes.RequestAwaitingConsent, new RequestStatusPayload(shown.Id, shown.CustomerId));
                break;
            case MessageTypes.ConsentResponse: ConsentResponse(c, env.GetPayload<ConsentResponsePayload>()); break;
            case MessageTypes.SignalOffer or MessageTypes.SignalAnswer or MessageTypes.SignalCandidate
                or MessageTypes.SessionConnected or MessageTypes.SessionEnd or MessageTypes.SessionResume:
                InSession(c, env);
                break;
        }
    }

    /// <summary>The preferred ID when it is valid and no other device holds it, else a new one.</summary>
    private static Party Allot(Dictionary<string, Party> taken, string? preferred, string deviceSecret, Conn c, out string id)
    {
        id = IdGenerator.Normalize(preferred);
        if (!IdGenerator.IsValid(id) || (taken.TryGetValue(id, out var held) && held.DeviceSecret != deviceSecret))
        {
            do id = IdGenerator.NewCustomerId(); while (taken.ContainsKey(id));
        }
        if (!taken.TryGetValue(id, out var party)) taken[id] = party = new Party(deviceSecret);
        party.Conn = c;
        return party;
    }

    private static byte[]? HashOf(string id, string? password)
    {
        var pw = AccessPassword.Normalize(password);
        return AccessPassword.IsValid(pw) ? AccessPassword.Hash(id, pw) : null;
    }

    private void Register(Conn c, ClientRegisterPayload? p)
    {
        if (p is null || string.IsNullOrEmpty(p.DeviceSecret))
        {
            c.Send(MessageTypes.Error, new ErrorPayload(ErrorCode.InvalidMessage, "client.register"));
            return;
        }
        var party = Allot(_customers, p.PreferredId, p.DeviceSecret, c, out var id);
        party.PasswordHash = HashOf(id, p.Password);
        c.CustomerId = id;
        c.Send(MessageTypes.ClientRegistered, new ClientRegisteredPayload(id));
    }

    private void SetPassword(Conn c, ClientSetPasswordPayload? p)
    {
        var pw = AccessPassword.Normalize(p?.Password);
        if (c.CustomerId is not { } id || !_customers.TryGetValue(id, out var party) || party.Conn != c)
        {
            c.Send(MessageTypes.Error, new ErrorPayload(ErrorCode.Unauthorized, "client.register first"));
            return;
        }
        if (!AccessPassword.IsValid(pw))
        {
            c.Send(MessageTypes.Error, new ErrorPayload(ErrorCode.InvalidMessage, "client.setPassword"));
            return;
        }
        party.PasswordHash = AccessPassword.Hash(id, pw);
        // client.passwordChanged has no record of its own: it carries the password now in force in
        // the request's shape, ClientSetPasswordPayload.
        c.Send(MessageTypes.ClientPasswordChanged, new ClientSetPasswordPayload(pw));
    }

    private void AdminHello(Conn c, AdminHelloPayload? p)
    {
        if (p is null || string.IsNullOrEmpty(p.DeviceSecret))
        {
            c.Send(MessageTypes.Error, new ErrorPayload(ErrorCode.InvalidMessage, "admin.hello"));
            return;
        }
        if (string.IsNullOrWhiteSpace(p.DisplayName))
        {
            c.Send(MessageTypes.Error, new ErrorPayload(ErrorCode.NameRequired, "admin.hello"));
            return;
        }
        Allot(_admins, p.PreferredId, p.DeviceSecret, c, out var id);
        c.AdminId = id;
        c.AdminName = p.DisplayName.Trim();
        c.Send(MessageTypes.AdminReady, new AdminReadyPayload(id, c.AdminName));
    }

    private void ConnectRequest(Conn c, ConnectRequestPayload? p)
    {
        if (c.AdminId is null)
        {
            c.Send(MessageTypes.Error, new ErrorPayload(ErrorCode.Unauthorized, "admin.hello first"));
            return;
        }
        var id = IdGenerator.Normalize(p?.CustomerId);
        if (p is null || !IdGenerator.IsValid(id))
        {
            c.Send(MessageTypes.Error, new ErrorPayload(ErrorCode.InvalidIdFormat, "admin.connectRequest"));
            return;
        }
        var requestId = TokenGenerator.NewId();
        _customers.TryGetValue(id, out var customer);
        // A chat-only request carries no password; the customer's consent alone lets it in.
        var refusal = customer is null ? ErrorCode.IdNotFound
            : customer.Conn is null ? ErrorCode.CustomerOffline
            : !p.ChatOnly && !(customer.PasswordHash is { } hash && HashOf(id, p.Password) is { } given
                               && CryptographicOperations.FixedTimeEquals(hash, given)) ? ErrorCode.WrongPassword
            : ErrorCode.None;
        if (refusal != ErrorCode.None)
        {
            c.Send(MessageTypes.RequestDeclined, new RequestDeclinedPayload(requestId, refusal));
            return;
        }
        var r = new Request(requestId, c, customer!, id, p.ChatOnly);
        _requests[requestId] = r;
        r.Timeout = After(_consentTimeout, () =>
        {
            if (!_requests.ContainsKey(r.Id)) return;
            Close(r);
            r.Customer.Conn?.Send(MessageTypes.ConsentCancelled, new ConsentCancelledPayload(r.Id, ErrorCode.ConsentTimeout));
            r.Admin.Send(MessageTypes.RequestDeclined, new RequestDeclinedPayload(r.Id, ErrorCode.ConsentTimeout));
        });
        c.Send(MessageTypes.RequestSent, new RequestStatusPayload(requestId, id));
        customer!.Conn!.Send(MessageTypes.ConsentRequest, new ConsentRequestPayload(requestId, c.AdminName, c.AdminId,
            Now + (long)_consentTimeout.TotalMilliseconds, p.ChatOnly));
    }

    private Request? OwnRequest(Conn c, string? requestId) =>
        requestId is not null && _requests.TryGetValue(requestId, out var r) && r.Customer.Conn == c ? r : null;

    private void Close(Request r)
    {
        _requests.Remove(r.Id);
        r.Timeout?.Dispose();
    }

    private void ConsentResponse(Conn c, ConsentResponsePayload? p)
    {
        if (OwnRequest(c, p?.RequestId) is not { } r) return;
        Close(r);
        if (!p!.Accept)
        {
            r.Admin.Send(MessageTypes.RequestDeclined, new RequestDeclinedPayload(r.Id, ErrorCode.Declined));
            return;
        }
        // A chat-only request was let in without the password: it never gets more than chat.
        var access = r.ChatOnly ? AccessLevel.ChatOnly : p.Access;
        string adminToken = TokenGenerator.NewToken(), clientToken = TokenGenerator.NewToken();
        var s = new Session(TokenGenerator.NewId(), TokenGenerator.Hash(adminToken), TokenGenerator.Hash(clientToken), r.Admin, c);
        _sessions[s.Id] = s;
        var expires = Now + (long)SessionLifetime.TotalMilliseconds;
        // No STUN servers (both sides are on this machine) and no relay.
        r.Admin.Send(MessageTypes.SessionStarted, new SessionStartedPayload(s.Id, adminToken, PeerRole.Admin,
            r.CustomerId, expires, [], access), s.Id);
        c.Send(MessageTypes.SessionStarted, new SessionStartedPayload(s.Id, clientToken, PeerRole.Client,
            r.Admin.AdminName, expires, [], access), s.Id);
    }

    private void InSession(Conn c, SignalingEnvelope env)
    {
        Session? s = null;
        bool admin = false, client = false;
        if (env.SessionId is not null && env.Token is not null && _sessions.TryGetValue(env.SessionId, out s))
        {
            admin = TokenGenerator.Matches(env.Token, s.AdminToken);
            client = TokenGenerator.Matches(env.Token, s.ClientToken);
        }
        if (s is null || !(admin || client))
        {
            c.Send(MessageTypes.Error, new ErrorPayload(ErrorCode.TokenInvalid, env.Type));
            return;
        }
        var other = admin ? s.Client : s.Admin;
        switch (env.Type)
        {
            case MessageTypes.SessionConnected:
                // The P2P link is up; nothing to pass on.
                break;
            case MessageTypes.SessionEnd:
                var reason = env.GetPayload<SessionEndPayload>()?.Reason ?? (admin ? ErrorCode.AdminEnded : ErrorCode.CustomerEnded);
                End(s);
                other?.Send(MessageTypes.SessionEnded, new SessionEndedPayload(s.Id, reason), s.Id);
                break;
            case MessageTypes.SessionResume:
                // The side comes back on this socket; its resume window closes once both are here.
                if (admin) s.Admin = c; else s.Client = c;
                if (s.Admin is not null && s.Client is not null)
                {
                    s.Drop?.Dispose();
                    s.Drop = null;
                }
                if (env.GetPayload<SessionResumePayload>()?.NeedP2P ?? true)
                {
                    // A new P2P attempt: both sides move to the next generation.
                    s.Gen++;
                    s.Admin?.Send(MessageTypes.SessionResumed, new SessionResumedPayload(s.Gen, true), s.Id);
                    s.Client?.Send(MessageTypes.SessionResumed, new SessionResumedPayload(s.Gen, true), s.Id);
                }
                else c.Send(MessageTypes.SessionResumed, new SessionResumedPayload(s.Gen, false), s.Id);
                break;
            default:
                // signal.offer / answer / candidate: the payload (with its gen) goes on unchanged.
                other?.Send(env.Type, env.Payload, s.Id);
                break;
        }
    }

    private void End(Session s)
    {
        _sessions.Remove(s.Id);
        s.Drop?.Dispose();
    }

    private void Dropped(Conn c)
    {
        if (c.CustomerId is { } cid && _customers.TryGetValue(cid, out var cu) && cu.Conn == c) cu.Conn = null;
        if (c.AdminId is { } aid && _admins.TryGetValue(aid, out var ad) && ad.Conn == c) ad.Conn = null;
        foreach (var r in _requests.Values.ToList())
        {
            if (r.Admin == c)
            {
                Close(r);
                r.Customer.Conn?.Send(MessageTypes.ConsentCancelled, new ConsentCancelledPayload(r.Id, ErrorCode.ConnectionLost));
            }
            else if (r.Customer.Conn is null)
            {
                Close(r);
                r.Admin.Send(MessageTypes.RequestDeclined, new RequestDeclinedPayload(r.Id, ErrorCode.CustomerOffline));
            }
        }
        // A session keeps its dropped side for the resume window; after that it ends for the other side.
        foreach (var s in _sessions.Values.Where(s => s.Admin == c || s.Client == c).ToList())
        {
            if (s.Admin == c) s.Admin = null;
            if (s.Client == c) s.Client = null;
            s.Drop ??= After(_resumeWindow, () =>
            {
                if (!_sessions.ContainsKey(s.Id) || (s.Admin is not null && s.Client is not null)) return;
                End(s);
                (s.Admin ?? s.Client)?.Send(MessageTypes.SessionEnded, new SessionEndedPayload(s.Id, ErrorCode.ConnectionLost), s.Id);
            });
        }
    }
}
