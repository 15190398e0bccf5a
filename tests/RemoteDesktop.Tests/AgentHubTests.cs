using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using RemoteDesktop.Agent.Services;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Models.Telemetry;
using RemoteDesktop.Shared.Security;
using RemoteDesktop.Shared.Services;
using RemoteDesktop.Shared.Video;
using RemoteDesktop.Stubs.Hubs;

namespace RemoteDesktop.Tests;

/// <summary>
/// The agent's hub jobs end to end against the hub stand-in (stubs/AgentHub), one hub per test on a
/// free port. The agent is 006 SignalRService with FileTransferService, joined as Program.WireHub
/// joins them; those handlers are private, so <see cref="Agent"/> repeats that joining through the
/// same public events, with the dialogs' answers given by the test. A SignalR connection in the test
/// plays the viewer. The device identity is made in memory (DPAPI is Windows-only).
/// </summary>
public sealed partial class AgentHubTests : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string _dir = Directory.CreateTempSubdirectory("agenthub").FullName;
    private readonly List<IAsyncDisposable> _owned = new();
    private WebApplication _hub = null!;
    private string _url = null!;

    public async Task InitializeAsync()
    {
        _hub = await AgentHubHost.StartAsync(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        _url = _hub.Urls.First();
    }

    public async Task DisposeAsync()
    {
        foreach (var o in _owned) await o.DisposeAsync();
        await _hub.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>Messages by name, each read once in order.</summary>
    private sealed class Inbox
    {
        private readonly ConcurrentDictionary<string, Channel<object?>> _c = new();
        private Channel<object?> C(string name) => _c.GetOrAdd(name, _ => Channel.CreateUnbounded<object?>());
        public void Put(string name, object? value) => C(name).Writer.TryWrite(value);
        public bool Any(string name) => C(name).Reader.TryPeek(out _);
        public async Task<T> Next<T>(string name)
        {
            using var cts = new CancellationTokenSource(Wait);
            return (T)(await C(name).Reader.ReadAsync(cts.Token))!;
        }
    }

    /// <summary>The agent's hub client and file service with Program's joining.</summary>
    private sealed class Agent : IAsyncDisposable
    {
        public readonly SignalRService S;
        public readonly FileTransferService Files;
        public readonly string Downloads;
        public readonly Inbox In = new();
        public AgentInfo Info;
        public string? Secret, SessionId;
        public bool Approve = true;
        /// <summary>Program activates every session with required encryption.</summary>
        public bool RequireEncryption = true;

        public Agent(string url, string dir, string id)
        {
            Info = NewInfo(id);
            S = new SignalRService(url, DeviceIdentity.Generate(),
                trustedControllerIdentityStore: new TrustedControllerIdentityStore(false, Path.Combine(dir, id + ".trust"))
                {
                    // DPAPI is Windows-only: here the approved keys are kept unsealed.
                    Protect = b => b.ToArray(),
                    Unprotect = b => b.ToArray()
                });
            Downloads = Path.Combine(dir, id);
            Files = new FileTransferService(Downloads, [dir]);
            S.OnSecureRegistrationComplete += r => Secret = string.IsNullOrEmpty(r.AgentSecret) ? Secret : r.AgentSecret;
            S.OnAgentIdConflict += _ => Info = NewInfo(Guid.NewGuid().ToString("N"));
            S.OnConnectionApprovalRequested += async r =>
            {
                In.Put("request", r);
                if (Approve) await S.HubConnection.InvokeAsync("ApproveConnectionRequest", r.RequestId, r.RequestedPermission);
                else await S.HubConnection.InvokeAsync("DenyConnectionRequest", r.RequestId, "Denied by the local user");
            };
            S.OnPeerVerificationRequired += r => { In.Put("verify", r); return Task.FromResult(true); };
            S.OnStartStreaming += (sessionId, _, policy) =>
            {
                S.ActivateSession(sessionId, RequireEncryption, RequireEncryption);
                SessionId = sessionId;
                In.Put("start", policy);
                return Task.CompletedTask;
            };
            S.OnStopStreaming += sessionId => { In.Put("stop", sessionId); return Task.CompletedTask; };
            S.OnFileTransferRequest += async (sessionId, request) =>
            {
                var response = Files.HandleTransferRequest(request);
                await S.SendFileTransferResponseAsync(sessionId, response);
                if (response.Accepted && request.Direction == FileTransferDirection.Download)
                    _ = SendChunksAsync(sessionId, request.TransferId);
            };
            S.OnFileChunkReceived += chunk => _ = Files.ReceiveChunkAsync(chunk);
            S.OnBrowseDirectoryRequest += (sessionId, request) => S.SendBrowseDirectoryResponseAsync(sessionId, Files.BrowseDirectory(request));
            Files.OnTransferComplete += (transferId, complete) => { if (SessionId is { } sid) _ = S.SendFileTransferCompleteAsync(sid, complete); };
            S.OnRemoteCommandRequested += (commandId, _, _) => S.SendCommandResultAsync(commandId, "", RemoteCommandPolicy.DisabledReason, -1, 0);
            // Consumers outside this job (input injection, clipboard, chat notice) are the test's inbox.
            S.OnInputReceived += (_, command) => In.Put("input", command);
            S.OnClipboardDataReceived += data => In.Put("clipboard", data);
            S.OnChatMessageReceived += message => In.Put("chat", message);
        }

        private static AgentInfo NewInfo(string id) => new() { AgentId = id, PersistentAgentId = id, MachineName = "PC-" + id[..4], RequiresApproval = true };

        private async Task SendChunksAsync(string sessionId, string transferId)
        {
            var cts = Files.CreateOrReplaceSendCts(transferId)!;
            await foreach (var chunk in Files.ReadChunksAsync(transferId, cts.Token))
                await S.SendFileChunkAsync(sessionId, chunk);
        }

        public async ValueTask DisposeAsync()
        {
            await S.DisposeAsync();
            Files.Dispose();
        }
    }

    private Agent NewAgent(string? id = null)
    {
        var agent = new Agent(_url, _dir, id ?? Guid.NewGuid().ToString("N"));
        _owned.Add(agent);
        return agent;
    }

    private async Task<Agent> StartAgent()
    {
        var agent = NewAgent();
        await agent.S.ConnectAsync(agent.Info);
        return agent;
    }

    private static readonly (string Name, Type[] Args)[] ViewerMethods =
    [
        ("ReceiveApprovalResponse", [typeof(ConnectionApprovalResponse)]),
        ("SessionStarted", [typeof(SessionInfo)]),
        ("SessionEnded", [typeof(string), typeof(string)]),
        ("ReceiveKeyExchangeResponse", [typeof(string), typeof(KeyExchangeResponse)]),
        ("ReceiveFrameEx", [typeof(byte[]), typeof(int), typeof(int), typeof(int), typeof(bool)]),
        ("ReceiveFileChunk", [typeof(string), typeof(FileChunk)]),
        ("ReceiveFileTransferComplete", [typeof(FileTransferComplete)]),
        ("ReceiveCommandResult", [typeof(string), typeof(string), typeof(string), typeof(int), typeof(int)]),
    ];

    /// <summary>A viewer connection; each message lands in the inbox as its argument array.</summary>
    private async Task<(HubConnection Hub, Inbox In)> Viewer()
    {
        var hub = new HubConnectionBuilder().WithUrl(_url + "/remotedesktop").AddMessagePackProtocol().Build();
        var inbox = new Inbox();
        foreach (var (name, args) in ViewerMethods)
            hub.On(name, args, (values, _) => { inbox.Put(name, values); return Task.CompletedTask; }, null!);
        _owned.Add(hub);
        await hub.StartAsync();
        return (hub, inbox);
    }

    private static ConnectionApprovalRequest Ask() =>
        new() { DisplayName = "Anna", RequestedPermission = ConnectionPermissionLevel.FullAccess };

    /// <summary>An approved session that the agent has activated.</summary>
    private async Task<(Agent A, HubConnection V, Inbox VIn, string Sid)> Session(bool requireEncryption)
    {
        var agent = await StartAgent();
        agent.RequireEncryption = requireEncryption;
        var (viewer, inbox) = await Viewer();
        await viewer.InvokeAsync<ConnectionApprovalRequest>("RequestSessionWithApproval", agent.Info.AgentId, Ask());
        var session = (SessionInfo)(await inbox.Next<object?[]>("SessionStarted"))[0]!;
        await agent.In.Next<SessionPolicy>("start");
        return (agent, viewer, inbox, session.SessionId);
    }

    // ── Registration ──

    [Fact]
    public async Task Registration_IssuesASecret_ThatTheAgentShowsNextTime_AndAnIdTakenByAnotherDeviceIsReplaced()
    {
        var agent = await StartAgent();
        Assert.True(agent.S.IsRegistered);
        Assert.NotNull(agent.Secret);
        var (viewer, _) = await Viewer();
        Assert.Contains(await viewer.InvokeAsync<List<AgentInfo>>("GetAvailableAgents"), a => a.AgentId == agent.Info.AgentId);

        await agent.S.DisconnectAsync();
        var again = NewAgent(agent.Info.AgentId);
        again.S.SetAgentSecret(agent.Secret);
        await again.S.ConnectAsync(again.Info);
        Assert.True(again.S.IsRegistered);

        // Another device with the same ID and no secret: OnAgentIdConflict gives it a new ID.
        var twin = NewAgent(agent.Info.AgentId);
        await twin.S.ConnectAsync(twin.Info);
        Assert.True(twin.S.IsRegistered);
        Assert.NotEqual(agent.Info.AgentId, twin.Info.AgentId);
    }

    [Fact]
    public async Task Registration_WithAWrongSecret_OrWithTheHubDown_FailsClosed()
    {
        var agent = await StartAgent();
        var impostor = NewAgent(agent.Info.AgentId);
        impostor.S.SetAgentSecret("not the secret");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => impostor.S.ConnectAsync(impostor.Info));
        Assert.Contains(nameof(AgentRegistrationErrorCode.InvalidCredential), refused.Message);
        Assert.False(impostor.S.IsConnected || impostor.S.IsRegistered);

        await _hub.StopAsync();
        var late = NewAgent();
        await Assert.ThrowsAsync<HttpRequestException>(() => late.S.ConnectAsync(late.Info));
        Assert.False(late.S.IsConnected);
    }

    // ── Approval and the session ──

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ConnectionRequest_ReachesTheAgent_AndItsAnswerStartsTheSessionOrDeniesIt(bool approve)
    {
        var agent = await StartAgent();
        agent.Approve = approve;
        var (viewer, inbox) = await Viewer();
        var sent = await viewer.InvokeAsync<ConnectionApprovalRequest>("RequestSessionWithApproval", agent.Info.AgentId, Ask());

        var asked = await agent.In.Next<ConnectionApprovalRequest>("request");
        Assert.Equal((sent.RequestId, "Anna"), (asked.RequestId, asked.DisplayName));
        var answer = (ConnectionApprovalResponse)(await inbox.Next<object?[]>("ReceiveApprovalResponse"))[0]!;
        Assert.Equal(approve, answer.IsApproved);
        if (!approve)
        {
            Assert.Equal("Denied by the local user", answer.DenialReason);
            return;
        }
        var policy = await agent.In.Next<SessionPolicy>("start");
        Assert.True(policy.HasValidDigest());
        Assert.Equal((answer.SessionId, agent.Info.PersistentAgentId), (policy.SessionId, policy.HostPersistentAgentId));
        Assert.Equal(answer.SessionId, agent.S.CurrentEncryptionSessionId);
    }

    [Fact]
    public async Task KeyExchange_ShowsTheSameCodeOnBothSides_AndOnlyEncryptedInputCounts()
    {
        var (agent, viewer, inbox, sid) = await Session(requireEncryption: true);
        await viewer.InvokeAsync("SendInput", sid, new InputCommand { Type = InputType.MouseMove, X = 1 });

        // The viewer's side, as a first contact: its prompt shows the code before it confirms.
        using var identity = DeviceIdentity.Generate();
        using var mine = new SecureSessionManager(identity, true, null, null, requireRemoteIdentityTrust: true);
        PeerVerificationRequest? shown = null;
        mine.OnPeerVerificationRequired += r => shown = r;
        mine.Initialize(sid);
        await viewer.InvokeAsync("InitiateKeyExchange", sid, mine.CreateKeyExchangeRequest());
        var response = (KeyExchangeResponse)(await inbox.Next<object?[]>("ReceiveKeyExchangeResponse"))[1]!;
        Assert.True(mine.ProcessKeyExchangeResponse(response, out _));
        Assert.True(mine.ApprovePeerIdentity(out var confirm));
        await viewer.InvokeAsync("ConfirmKeyExchange", sid, confirm);

        var prompted = await agent.In.Next<PeerVerificationRequest>("verify");
        Assert.Equal(shown!.Sas, prompted.Sas);
        Assert.Equal(DeviceIdentity.Fingerprint(identity.PublicKey), prompted.Fingerprint);
        // The plaintext input sent first was refused: the first input the agent takes is this one.
        await viewer.InvokeAsync("SendEncryptedInput", sid, mine.EncryptMessage("InputCommand", new InputCommand { Type = InputType.MouseMove, X = 7 }));
        Assert.Equal(7, (await agent.In.Next<InputCommand>("input")).X);
        Assert.True(agent.S.IsEncrypted);
    }

    // ── Session traffic, relayed without required encryption (a mode ActivateSession offers) ──

    [Fact]
    public async Task Frame_FromTheAgent_ReachesTheViewer()
    {
        var (agent, _, inbox, sid) = await Session(requireEncryption: false);
        var jpeg = RandomNumberGenerator.GetBytes(50_000);
        Assert.True(await agent.S.SendEncryptedFrameAsync(sid, jpeg, 1280, 720, VideoCodec.Jpeg, true, 1));
        var frame = await inbox.Next<object?[]>("ReceiveFrameEx");
        Assert.Equal(new object?[] { jpeg, 1280, 720, (int)VideoCodec.Jpeg, true }, frame);
    }

    [Fact]
    public async Task Files_UploadToTheAgent_ThenBrowseAndDownloadTheSameFile()
    {
        var (agent, viewer, inbox, sid) = await Session(requireEncryption: false);
        var content = RandomNumberGenerator.GetBytes(150_000);
        var up = new FileTransferRequest { SessionId = sid, FileName = "report.bin", FileSize = content.Length, Direction = FileTransferDirection.Upload };
        Assert.True((await viewer.InvokeAsync<FileTransferResponse>("RequestFileTransfer", sid, up)).Accepted);
        for (int i = 0, offset = 0; offset < content.Length; i++, offset += up.ChunkSize)
            await viewer.InvokeAsync("SendFileChunk", sid, new FileChunk
            {
                TransferId = up.TransferId, ChunkIndex = i, TotalChunks = up.TotalChunks, Offset = offset,
                Data = content[offset..Math.Min(offset + up.ChunkSize, content.Length)]
            });
        Assert.True(((FileTransferComplete)(await inbox.Next<object?[]>("ReceiveFileTransferComplete"))[0]!).Success);

        var listing = await viewer.InvokeAsync<BrowseDirectoryResponse>("BrowseDirectory", sid, new BrowseDirectoryRequest { SessionId = sid, Path = agent.Downloads });
        var file = Assert.Single(listing.Items, i => i.Name == "report.bin");
        var down = new FileTransferRequest { SessionId = sid, SourcePath = file.FullPath, Direction = FileTransferDirection.Download };
        Assert.True((await viewer.InvokeAsync<FileTransferResponse>("RequestFileTransfer", sid, down)).Accepted);
        using var received = new MemoryStream();
        while (received.Length < content.Length)
            received.Write(((FileChunk)(await inbox.Next<object?[]>("ReceiveFileChunk"))[1]!).Data);
        Assert.Equal(content, received.ToArray());
    }

    [Fact]
    public async Task Files_ADownloadCutShort_ResumesFromTheFirstChunkWithTheWholeFile()
    {
        var content = RandomNumberGenerator.GetBytes(150_000);
        var path = Path.Combine(_dir, "cut.bin");
        File.WriteAllBytes(path, content);
        using var files = new FileTransferService(_dir, [_dir]);
        var down = new FileTransferRequest { SessionId = "s", SourcePath = path, Direction = FileTransferDirection.Download };
        Assert.True(files.HandleTransferRequest(down).Accepted);
        await foreach (var _ in files.ReadChunksAsync(down.TransferId)) break; // the send stops after one chunk
        using var received = new MemoryStream();
        await foreach (var chunk in files.ReadChunksFromAsync(down.TransferId, 0))
        {
            Assert.Equal(received.Length, chunk.Offset);
            received.Write(chunk.Data);
        }
        Assert.Equal(content, received.ToArray());
    }

    [Fact]
    public async Task ClipboardAndChat_FromTheViewer_ReachTheAgentsEvents()
    {
        var (agent, viewer, _, sid) = await Session(requireEncryption: false);
        await viewer.InvokeAsync("SendClipboardData", sid, new ClipboardData { Text = "copied", SessionId = sid });
        await viewer.InvokeAsync("SendChatMessage", sid, new ChatMessage { SessionId = sid, Content = "hello" });
        Assert.Equal("copied", (await agent.In.Next<ClipboardData>("clipboard")).Text);
        Assert.Equal("hello", (await agent.In.Next<ChatMessage>("chat")).Content);
    }

    [Fact]
    public async Task RemoteCommand_IsRefusedWithThePolicysReason()
    {
        var agent = await StartAgent();
        var (console, inbox) = await Viewer();
        var commandId = await console.InvokeAsync<string>("ExecuteRemoteCommand", agent.Info.AgentId, "whoami", "cmd");
        Assert.Equal(new object?[] { commandId, "", RemoteCommandPolicy.DisabledReason, -1, 0 }, await inbox.Next<object?[]>("ReceiveCommandResult"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task EndSession_ByEitherSide_StopsItOnBoth(bool byViewer)
    {
        var (agent, viewer, inbox, sid) = await Session(requireEncryption: true);
        if (byViewer)
            await viewer.InvokeAsync("EndSession", sid);
        else
        {
            // Program's "Disconnect Session": the hub ends it, then the agent drops its state.
            await agent.S.HubConnection.InvokeAsync("EndSession", sid);
            agent.S.DeactivateSession(sid);
        }
        Assert.Equal(sid, await agent.In.Next<string>("stop"));
        Assert.Equal(sid, (await inbox.Next<object?[]>("SessionEnded"))[0]);
        Assert.Null(agent.S.CurrentEncryptionSessionId);
        await Assert.ThrowsAsync<HubException>(() => viewer.InvokeAsync("SendInput", sid, new InputCommand()));
    }

    // ── Telemetry ──

    [Fact]
    public async Task Telemetry_FedDuringASession_ReachesTheHub()
    {
        var (agent, _, _, sid) = await Session(requireEncryption: false);
        var kept = _hub.Services.GetRequiredService<HubState>().Telemetry;
        var telemetry = new TelemetryCollectorService(() => agent.S.HubConnection, agent.Info.PersistentAgentId);
        telemetry.Start(sid);

        // A full batch of frames goes out at once; the input stats when the session stops.
        for (var i = 0; i < 10; i++) telemetry.RecordFrameMetrics(4, 6, 900, 1280, 720, "Jpeg", false, "mjpeg", i == 0, 8000);
        for (var i = 0; i < 100 && kept.IsEmpty; i++) await Task.Delay(50);
        telemetry.RecordInputEvent(TelemetryCollectorService.InputType.MouseClick);
        await telemetry.SendConfigurationAsync(sid, 30, 80, "Jpeg", "Fast", false, "mjpeg", 0, "1280x720", "GDI");
        await telemetry.SendConnectionEventAsync("HubReconnected", ErrorSeverityLevel.Info);
        await telemetry.StopAsync();

        var batch = Assert.IsType<TelemetryBatch>(kept.First());
        Assert.Equal((sid, 10, 900), (batch.SessionId, batch.AgentMetrics!.Count, batch.AgentMetrics[9].FrameSizeBytes));
        Assert.Equal((30, "1280x720"), (kept.OfType<ConfigurationReport>().Single().FrameRate, kept.OfType<ConfigurationReport>().Single().ScreenResolution));
        Assert.Equal("HubReconnected", kept.OfType<ConnectionEventReport>().Single().EventType);
        Assert.Equal((1, 1), (kept.OfType<InputStatsReport>().Single().MouseClickCount, kept.OfType<InputStatsReport>().Single().TotalInputCommands));
    }

    // ── Update manifest ──

    [Fact]
    public async Task UpdateCheck_OffersTheReleaseTheHubPublishes_WhichIsNotInstalledOverHttp()
    {
        var package = Path.Combine(_dir, "RemoteDesktop.Agent.exe");
        File.WriteAllBytes(package, [1, 2, 3]);
        await using var hub = await AgentHubHost.StartAsync(["--urls", "http://127.0.0.1:0", "--ManifestVersion", "9.0.0", "--AgentPackage", package]);
        var service = new AutoUpdateService(hub.Urls.First());
        UpdateInfo? announced = null;
        service.OnUpdateAvailable += u => announced = u;
        var update = await service.CheckForUpdateAsync();
        Assert.Same(update, announced);
        Assert.Equal(("9.0.0", hub.Urls.First() + "/downloads/agent"), (update!.Version, update.DownloadUrl));
        Assert.Equal(Convert.ToHexString(SHA256.HashData([1, 2, 3])).ToLowerInvariant(), update.Sha256Hash);
        // What the start hands on to be installed: refused, so the agent keeps running.
        Assert.False(await service.DownloadAndApplyAsync(update));
    }
}
