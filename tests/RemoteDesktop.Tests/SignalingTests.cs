using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Protocol;
using RemoteDesktop.Stubs.Signaling;

namespace RemoteDesktop.Tests;

/// <summary>
/// SignalingClient against the signaling stand-in (stubs/SignalingServer), one server per test on a
/// free port. Customer and admin are raw SignalingClients speaking the protocol of Shared/Protocol.
/// </summary>
public sealed class SignalingTests : IAsyncLifetime
{
    private const string Password = "123456789";
    private readonly List<Peer> _peers = new();
    private readonly List<WebApplication> _servers = new();
    private Uri _uri = null!;

    public async Task InitializeAsync() => _uri = await StartServer(null);

    public async Task DisposeAsync()
    {
        foreach (var p in _peers) await p.Sig.DisposeAsync();
        foreach (var s in _servers) await s.DisposeAsync();
    }

    private async Task<Uri> StartServer(TimeSpan? ping)
    {
        var app = await SignalingServer.StartAsync(
            ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], ping);
        _servers.Add(app);
        return new Uri(app.Urls.First().Replace("http://", "ws://") + "/ws");
    }

    private sealed class Peer
    {
        public readonly SignalingClient Sig;
        private readonly Channel<SignalingEnvelope> _in = Channel.CreateUnbounded<SignalingEnvelope>();

        public Peer(Uri uri)
        {
            Sig = new SignalingClient(uri, allowInsecure: true);
            Sig.MessageReceived += e => { _in.Writer.TryWrite(e); return Task.CompletedTask; };
        }

        /// <summary>The next message of this type; others before it are skipped.</summary>
        public async Task<SignalingEnvelope> Next(string type)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (true)
            {
                var e = await _in.Reader.ReadAsync(cts.Token);
                if (e.Type == type) return e;
            }
        }

        public async Task<T> Next<T>(string type) where T : class => (await Next(type)).GetPayload<T>()!;
    }

    /// <summary>
    /// Connects behind the build's expiry check, which runs on the server's time: before
    /// BellezaVersion.ExpiresAt it connects, after it ConnectAsync throws and this returns null.
    /// </summary>
    private async Task<Peer?> Connect(Uri? uri = null)
    {
        var p = new Peer(uri ?? _uri);
        _peers.Add(p);
        if (DateTimeOffset.UtcNow >= BellezaVersion.ExpiresAt)
        {
            await Assert.ThrowsAsync<BellezaExpiredException>(() => p.Sig.ConnectAsync(CancellationToken.None));
            return null;
        }
        await p.Sig.ConnectAsync(CancellationToken.None);
        return p;
    }

    /// <summary>A registered customer (password <see cref="Password"/>) and an admin "Anna".</summary>
    private async Task<(Peer Client, string Id, Peer Admin)?> Pair()
    {
        if (await Connect() is not { } client || await Connect() is not { } admin) return null;
        await client.Sig.SendAsync(MessageTypes.ClientRegister, new ClientRegisterPayload("ABC234", "dev-c", "1", Password));
        var id = (await client.Next<ClientRegisteredPayload>(MessageTypes.ClientRegistered)).CustomerId;
        await admin.Sig.SendAsync(MessageTypes.AdminHello, new AdminHelloPayload(null, "dev-a", "Anna", "1"));
        await admin.Next(MessageTypes.AdminReady);
        return (client, id, admin);
    }

    /// <summary>Connect request, consent shown and accepted with <paramref name="choice"/>.</summary>
    private static async Task<(SessionStartedPayload Admin, SessionStartedPayload Client)> Open(
        Peer client, string id, Peer admin, AccessLevel choice, bool chatOnly = false)
    {
        await admin.Sig.SendAsync(MessageTypes.ConnectRequest, new ConnectRequestPayload(id, chatOnly ? null! : Password, chatOnly));
        var sent = await admin.Next<RequestStatusPayload>(MessageTypes.RequestSent);
        var ask = await client.Next<ConsentRequestPayload>(MessageTypes.ConsentRequest);
        Assert.Equal((sent.RequestId, "Anna", chatOnly), (ask.RequestId, ask.AdminName, ask.ChatOnly));
        await client.Sig.SendAsync(MessageTypes.ConsentShown, new ConsentShownPayload(ask.RequestId));
        await admin.Next(MessageTypes.RequestAwaitingConsent);
        await client.Sig.SendAsync(MessageTypes.ConsentResponse, new ConsentResponsePayload(ask.RequestId, true, choice));
        return (await admin.Next<SessionStartedPayload>(MessageTypes.SessionStarted),
                await client.Next<SessionStartedPayload>(MessageTypes.SessionStarted));
    }

    [Fact]
    public async Task ConnectTakesServerTimeFromHello()
    {
        if (await Connect() is not { } p) return;
        await p.Next(MessageTypes.ServerHello);
        Assert.True(p.Sig.IsConnected);
        Assert.True((p.Sig.ServerNow - DateTimeOffset.UtcNow).Duration() < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task AnswersPingsSoTheServerKeepsTheConnection()
    {
        // The server drops a socket silent for three ping intervals (1.5 s here).
        if (await Connect(await StartServer(TimeSpan.FromMilliseconds(500))) is not { } p) return;
        var lost = false;
        p.Sig.Disconnected += () => lost = true;
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.False(lost);
        Assert.True(p.Sig.IsConnected);
    }

    [Fact]
    public async Task RegisterAndHelloRoundTrip()
    {
        if (await Pair() is not ({ } client, { } id, { } admin)) return;
        Assert.Equal("ABC234", id);
        await client.Sig.SendAsync(MessageTypes.ClientSetPassword, new ClientSetPasswordPayload("987-654-321"));
        Assert.Equal("987654321", (await client.Next<ClientSetPasswordPayload>(MessageTypes.ClientPasswordChanged)).Password);
        await admin.Sig.SendAsync(MessageTypes.ConnectRequest, new ConnectRequestPayload(id, Password));
        Assert.Equal(ErrorCode.WrongPassword, (await admin.Next<RequestDeclinedPayload>(MessageTypes.RequestDeclined)).Reason);
    }

    [Theory]
    [InlineData("ZZZ999", Password, ErrorCode.IdNotFound)]
    [InlineData("ABC234", "111222333", ErrorCode.WrongPassword)]
    [InlineData("offline", Password, ErrorCode.CustomerOffline)]
    public async Task ConnectRequestIsDeclined(string target, string password, ErrorCode expected)
    {
        if (await Pair() is not ({ } client, { } id, { } admin)) return;
        if (target == "offline") await client.Sig.DisposeAsync();
        await admin.Sig.SendAsync(MessageTypes.ConnectRequest, new ConnectRequestPayload(target == "offline" ? id : target, password));
        Assert.Equal(expected, (await admin.Next<RequestDeclinedPayload>(MessageTypes.RequestDeclined)).Reason);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DeclineAndCancelEndTheRequest(bool cancel)
    {
        if (await Pair() is not ({ } client, { } id, { } admin)) return;
        await admin.Sig.SendAsync(MessageTypes.ConnectRequest, new ConnectRequestPayload(id, Password));
        var ask = await client.Next<ConsentRequestPayload>(MessageTypes.ConsentRequest);
        if (cancel)
        {
            await admin.Sig.SendAsync(MessageTypes.CancelRequest, new CancelRequestPayload(ask.RequestId));
            var c = await client.Next<ConsentCancelledPayload>(MessageTypes.ConsentCancelled);
            Assert.Equal((ask.RequestId, ErrorCode.RequestCancelled), (c.RequestId, c.Reason));
            return;
        }
        await client.Sig.SendAsync(MessageTypes.ConsentResponse, new ConsentResponsePayload(ask.RequestId, false));
        Assert.Equal(ErrorCode.Declined, (await admin.Next<RequestDeclinedPayload>(MessageTypes.RequestDeclined)).Reason);
    }

    [Fact]
    public async Task ConsentStartsTheSessionAndOnlyItsTokensCarrySignals()
    {
        if (await Pair() is not ({ } client, { } id, { } admin)) return;
        var (a, c) = await Open(client, id, admin, AccessLevel.FullControl);
        Assert.Equal((PeerRole.Admin, PeerRole.Client), (a.Role, c.Role));
        Assert.Equal((a.SessionId, AccessLevel.FullControl, AccessLevel.FullControl), (c.SessionId, a.Access, c.Access));
        Assert.Equal(("ABC234", "Anna"), (a.PeerName, c.PeerName));
        Assert.Empty(a.StunServers);
        Assert.False(a.RelayAvailable);

        // A forged token is refused and nothing reaches the customer; the real one is forwarded.
        await admin.Sig.SendAsync(MessageTypes.SignalOffer, new SdpPayload("forged"), a.SessionId, "forged");
        Assert.Equal(ErrorCode.TokenInvalid, (await admin.Next<ErrorPayload>(MessageTypes.Error)).Code);
        await admin.Sig.SendAsync(MessageTypes.SignalOffer, new SdpPayload("offer"), a.SessionId, a.Token);
        var offer = await client.Next(MessageTypes.SignalOffer);
        Assert.Equal((a.SessionId, "offer"), (offer.SessionId, offer.GetPayload<SdpPayload>()!.Sdp));
        await client.Sig.SendAsync(MessageTypes.SignalAnswer, new SdpPayload("answer"), c.SessionId, c.Token);
        Assert.Equal(a.SessionId, (await admin.Next(MessageTypes.SignalAnswer)).SessionId);

        await client.Sig.SendAsync(MessageTypes.SessionEnd, new SessionEndPayload(ErrorCode.CustomerEnded), c.SessionId, c.Token);
        var ended = await admin.Next<SessionEndedPayload>(MessageTypes.SessionEnded);
        Assert.Equal((a.SessionId, ErrorCode.CustomerEnded), (ended.SessionId, ended.Reason));
    }

    [Fact]
    public async Task ChatOnlyRequestNeedsNoPasswordAndGetsOnlyChat()
    {
        if (await Pair() is not ({ } client, { } id, { } admin)) return;
        var (a, _) = await Open(client, id, admin, AccessLevel.FullControl, chatOnly: true);
        Assert.Equal(AccessLevel.ChatOnly, a.Access);
    }

    [Fact]
    public async Task ResumeOnANewSocketMovesBothToTheNextGeneration()
    {
        if (await Pair() is not ({ } client, { } id, { } admin)) return;
        var (a, _) = await Open(client, id, admin, AccessLevel.ViewOnly);
        await admin.Sig.DisposeAsync();
        if (await Connect() is not { } back) return;
        await back.Sig.SendAsync(MessageTypes.SessionResume, new SessionResumePayload(true), a.SessionId, a.Token);
        foreach (var p in new[] { back, client })
        {
            var r = await p.Next(MessageTypes.SessionResumed);
            Assert.Equal((a.SessionId, 1, true), (r.SessionId, r.GetPayload<SessionResumedPayload>()!.Gen, r.GetPayload<SessionResumedPayload>()!.Renegotiate));
        }
    }
}
