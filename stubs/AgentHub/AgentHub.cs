// Stand-in for the agent's SignalR hub at /remotedesktop (not part of this project), written from
// its callers: the agent (006 SignalRService, WebRTCAgentService, TelemetryCollectorService) and a
// viewer as 004 Hubs/IRemoteDesktopHub and IRemoteDesktopClient describe it. It registers agents
// (RegisterAgentSecure: a secret issued at the first registration, checked afterwards), carries a
// viewer's session request through the agent's approval, opens the session with a SessionPolicy,
// routes every session message by session ID between agent and viewer, and ends sessions. An agent's
// sessions wait a while for it after its connection drops and go on once it registers again. The
// agent's telemetry is kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Models.Telemetry;
using RemoteDesktop.Shared.Security;
using RemoteDesktop.Shared.WebRTC;

namespace RemoteDesktop.Stubs.Hubs;

/// <summary>What the hub remembers between calls (hub instances live for one call).</summary>
public sealed class HubState
{
    internal sealed class Agent
    {
        public AgentInfo Info = new();
        public byte[] SecretHash = [];
        public string? ConnectionId;
        public long LeaseGeneration;
    }

    internal sealed record Pending(ConnectionApprovalRequest Request, Agent Agent, string ViewerConnectionId);

    internal sealed record Session(string Id, string AgentConnectionId, string ViewerConnectionId, SessionPolicy Policy);

    internal readonly object Gate = new();
    internal readonly Dictionary<string, Agent> Agents = new();
    internal readonly Dictionary<string, Pending> Requests = new();
    internal readonly Dictionary<string, Session> Sessions = new();
    /// <summary>Remote commands in flight: command ID → (agent, console) connections.</summary>
    internal readonly Dictionary<string, (string Agent, string Console)> Commands = new();
    /// <summary>Viewer calls waiting for the agent's answer (file transfer, browse, audio devices).</summary>
    internal readonly ConcurrentDictionary<string, TaskCompletionSource<object>> Replies = new();
    /// <summary>The telemetry reports the agents sent, in the order they came.</summary>
    public readonly ConcurrentQueue<object> Telemetry = new();
}

public sealed class AgentHub(HubState state, IHubContext<AgentHub> hubContext) : Hub
{
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    /// <summary>How long an agent's sessions wait for it to register again after its connection dropped.</summary>
    private static readonly TimeSpan AgentReturnWindow = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ApprovalTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);

    // ── Agents ──

    public AgentRegistrationResult RegisterAgentSecure(AgentInfo info, string? agentSecret)
    {
        if (string.IsNullOrWhiteSpace(info.PersistentAgentId))
            return new() { ErrorCode = AgentRegistrationErrorCode.InvalidRequest, Error = "PersistentAgentId is required" };
        lock (state.Gate)
        {
            string? issued = null;
            if (state.Agents.TryGetValue(info.PersistentAgentId, out var agent))
            {
                // A known ID without a secret is another device that picked the same ID.
                if (string.IsNullOrEmpty(agentSecret))
                    return new() { RequiresNewAgentId = true, ErrorCode = AgentRegistrationErrorCode.IdentityCollision, Error = "This agent ID belongs to another device" };
                if (!CryptographicOperations.FixedTimeEquals(agent.SecretHash, Hash(agentSecret)))
                    return new() { ErrorCode = AgentRegistrationErrorCode.InvalidCredential, Error = "Wrong agent secret" };
            }
            else
            {
                issued = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                agent = state.Agents[info.PersistentAgentId] = new HubState.Agent { SecretHash = Hash(issued) };
            }
            info.IsAvailable = true;
            info.ConnectedAt = DateTime.UtcNow;
            agent.Info = info;
            agent.ConnectionId = Context.ConnectionId;
            agent.LeaseGeneration++;
            // Back after a dropped connection: its sessions go on with this one.
            foreach (var s in state.Sessions.Values.Where(s => s.Policy.HostPersistentAgentId == info.PersistentAgentId).ToList())
                state.Sessions[s.Id] = s with { AgentConnectionId = Context.ConnectionId };
            return new() { Success = true, AgentSecret = issued };
        }
    }

    private static byte[] Hash(string secret) => SHA256.HashData(Encoding.UTF8.GetBytes(secret));

    public List<AgentInfo> GetAvailableAgents()
    {
        lock (state.Gate) return state.Agents.Values.Where(a => a.ConnectionId != null).Select(a => a.Info).ToList();
    }

    private HubState.Agent OnlineAgent(string agentId)
    {
        lock (state.Gate)
        {
            var agent = state.Agents.GetValueOrDefault(agentId) ?? state.Agents.Values.FirstOrDefault(a => a.Info.AgentId == agentId);
            return agent?.ConnectionId != null ? agent : throw new HubException("The agent is not online");
        }
    }

    // ── Session request and approval ──

    public async Task<ConnectionApprovalRequest> RequestSessionWithApproval(string agentId, ConnectionApprovalRequest request)
    {
        var agent = OnlineAgent(agentId);
        request.RequestId = Guid.NewGuid().ToString("N");
        request.ClientId = Context.ConnectionId;
        request.IpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString();
        request.RequestedAt = DateTime.UtcNow;
        request.ExpiresAt = request.RequestedAt + ApprovalTimeout;
        lock (state.Gate) state.Requests[request.RequestId] = new(request, agent, Context.ConnectionId);
        await Clients.Client(agent.ConnectionId!).SendAsync("ReceiveConnectionRequest", request);
        return request;
    }

    /// <summary>The agent's own pending request, taken out of the list.</summary>
    private HubState.Pending TakeRequest(string requestId)
    {
        lock (state.Gate)
        {
            if (!state.Requests.TryGetValue(requestId, out var pending) || pending.Agent.ConnectionId != Context.ConnectionId)
                throw new HubException("Unknown connection request");
            state.Requests.Remove(requestId);
            return pending;
        }
    }

    public async Task<SessionInfo?> ApproveConnectionRequest(string requestId, ConnectionPermissionLevel grantedPermission)
    {
        var pending = TakeRequest(requestId);
        var viewer = Clients.Client(pending.ViewerConnectionId);
        if (DateTime.UtcNow > pending.Request.ExpiresAt)
        {
            await viewer.SendAsync("ApprovalRequestTimedOut", requestId);
            return null;
        }
        var sessionId = Guid.NewGuid().ToString("N");
        var agent = pending.Agent;
        var policy = SessionPolicy.Create(pending.Request.RequestedPermission, grantedPermission,
                DateTime.UtcNow + SessionLifetime, "owner-approval", agent.LeaseGeneration)
            .BindToSession(sessionId, agent.Info.PersistentAgentId);
        var session = new SessionInfo
        {
            SessionId = sessionId, AgentId = agent.Info.AgentId, ClientId = pending.Request.ClientId,
            Policy = policy, AgentLeaseGeneration = agent.LeaseGeneration
        };
        lock (state.Gate) state.Sessions[sessionId] = new(sessionId, Context.ConnectionId, pending.ViewerConnectionId, policy);
        await Clients.Caller.SendAsync("StartStreaming", sessionId, pending.Request.ClientId, policy);
        await viewer.SendAsync("ReceiveApprovalResponse", new ConnectionApprovalResponse
        {
            RequestId = requestId, IsApproved = true, SessionId = sessionId, GrantedPermission = policy.GrantedPermission
        });
        await viewer.SendAsync("SessionStarted", session);
        return session;
    }

    public Task DenyConnectionRequest(string requestId, string? reason)
    {
        var pending = TakeRequest(requestId);
        return Clients.Client(pending.ViewerConnectionId).SendAsync("ReceiveApprovalResponse",
            new ConnectionApprovalResponse { RequestId = requestId, IsApproved = false, DenialReason = reason });
    }

    // ── Ending ──

    public async Task EndSession(string sessionId)
    {
        HubState.Session? session;
        lock (state.Gate)
        {
            session = state.Sessions.GetValueOrDefault(sessionId);
            if (session == null || (session.AgentConnectionId != Context.ConnectionId && session.ViewerConnectionId != Context.ConnectionId))
                throw new HubException("Not a party of this session");
            state.Sessions.Remove(sessionId);
        }
        await Close(session, session.AgentConnectionId == Context.ConnectionId ? "Ended by the agent" : "Ended by the viewer");
    }

    private async Task Close(HubState.Session session, string reason)
    {
        await Clients.Client(session.AgentConnectionId).SendAsync("StopStreaming", session.Id);
        await Clients.Clients(session.AgentConnectionId, session.ViewerConnectionId).SendAsync("SessionEnded", session.Id, reason);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        List<HubState.Session> ended, waiting;
        lock (state.Gate)
        {
            foreach (var agent in state.Agents.Values.Where(a => a.ConnectionId == Context.ConnectionId))
                agent.ConnectionId = null;
            foreach (var request in state.Requests.Values.Where(r => r.ViewerConnectionId == Context.ConnectionId || r.Agent.ConnectionId == null).ToList())
                state.Requests.Remove(request.Request.RequestId);
            ended = state.Sessions.Values.Where(s => s.ViewerConnectionId == Context.ConnectionId).ToList();
            foreach (var session in ended) state.Sessions.Remove(session.Id);
            waiting = state.Sessions.Values.Where(s => s.AgentConnectionId == Context.ConnectionId).ToList();
        }
        foreach (var session in ended)
            await Close(session, "The viewer disconnected");
        foreach (var session in waiting)
            _ = EndUnlessAgentReturnsAsync(session);
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>Ends a session for its viewer when the agent has not registered again within the window.</summary>
    private async Task EndUnlessAgentReturnsAsync(HubState.Session session)
    {
        await Task.Delay(AgentReturnWindow);
        lock (state.Gate)
        {
            if (state.Sessions.GetValueOrDefault(session.Id)?.AgentConnectionId != session.AgentConnectionId) return;
            state.Sessions.Remove(session.Id);
        }
        await hubContext.Clients.Client(session.ViewerConnectionId).SendAsync("SessionEnded", session.Id, "The agent disconnected");
    }

    // ── Routing by session ID ──

    /// <summary>
    /// The connection a message of this session goes to: the viewer when the agent sends
    /// (<paramref name="fromAgent"/> true), the agent when the viewer sends (false), the other
    /// party either way (null).
    /// </summary>
    private IClientProxy Target(string sessionId, bool? fromAgent, Func<SessionPolicy, bool>? allowed = null)
    {
        lock (state.Gate)
        {
            if (state.Sessions.TryGetValue(sessionId, out var s))
            {
                if (allowed != null && !allowed(s.Policy)) throw new HubException("The session policy does not allow this");
                if (s.AgentConnectionId == Context.ConnectionId && fromAgent != false) return Clients.Client(s.ViewerConnectionId);
                if (s.ViewerConnectionId == Context.ConnectionId && fromAgent != true) return Clients.Client(s.AgentConnectionId);
            }
        }
        throw new HubException("Not a party of this session");
    }

    private Task ToViewer(string sessionId, string method, params object?[] args) => Target(sessionId, true).SendCoreAsync(method, args);
    private Task ToAgent(string sessionId, string method, params object?[] args) => Target(sessionId, false).SendCoreAsync(method, args);
    private Task ToPeer(string sessionId, string method, params object?[] args) => Target(sessionId, null).SendCoreAsync(method, args);

    /// <summary>Sends a request to the agent and waits for the answer that <see cref="Reply"/> hands over.</summary>
    private async Task<T> AskAgent<T>(string sessionId, string key, string method, params object?[] args)
    {
        var agent = Target(sessionId, false);
        var reply = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        state.Replies[key] = reply;
        try
        {
            await agent.SendCoreAsync(method, args);
            return (T)await reply.Task.WaitAsync(ReplyTimeout);
        }
        catch (TimeoutException)
        {
            throw new HubException("The agent did not answer");
        }
        finally
        {
            state.Replies.TryRemove(KeyValuePair.Create(key, reply));
        }
    }

    private void Reply(string key, object answer)
    {
        if (state.Replies.TryGetValue(key, out var reply)) reply.TrySetResult(answer);
    }

    // Frames and cursor (agent → viewer)
    public Task SendFrameEx(string sessionId, byte[] frameData, int width, int height, int codec, bool isKeyFrame) =>
        ToViewer(sessionId, "ReceiveFrameEx", frameData, width, height, codec, isKeyFrame);
    public Task SendFrame(string sessionId, byte[] frameData, int width, int height) =>
        ToViewer(sessionId, "ReceiveFrame", frameData, width, height);
    public Task SendPartialFrame(string sessionId, byte[] frameData, int fullWidth, int fullHeight,
        int regionX, int regionY, int regionWidth, int regionHeight, int codec, bool isKeyFrame) =>
        ToViewer(sessionId, "ReceivePartialFrame", frameData, fullWidth, fullHeight, regionX, regionY, regionWidth, regionHeight, codec, isKeyFrame);
    public Task SendEncryptedFrame(string sessionId, EncryptedFrame frame) => ToViewer(sessionId, "ReceiveEncryptedFrame", frame);
    public Task SendCursorPosition(string sessionId, int x, int y, int hotspotX, int hotspotY, long shapeHash, bool visible) =>
        ToViewer(sessionId, "ReceiveCursorPosition", x, y, hotspotX, hotspotY, shapeHash, visible);
    public Task SendCursorShape(string sessionId, long shapeHash, int width, int height, byte[] bgraData) =>
        ToViewer(sessionId, "ReceiveCursorShape", shapeHash, width, height, bgraData);
    public Task NotifyMonitorChanged(string sessionId, int monitorIndex, int width, int height) =>
        ToViewer(sessionId, "MonitorChanged", sessionId, monitorIndex, width, height);
    public Task SendSystemState(string sessionId, SystemState systemState) => ToViewer(sessionId, "ReceiveSystemState", sessionId, (int)systemState);

    // Viewer's control of the stream (viewer → agent)
    public Task SelectMonitor(string sessionId, int monitorIndex) => ToAgent(sessionId, "SwitchMonitor", sessionId, monitorIndex);
    public Task RequestQualityChange(string sessionId, string qualityPreset) => ToAgent(sessionId, "SwitchVideoQualityPreset", qualityPreset);
    public Task ToggleScreenBlanking(string sessionId, bool enabled) => ToAgent(sessionId, "SetScreenBlanking", enabled);
    public Task SetSessionBandwidthCap(string sessionId, int capBps) => ToAgent(sessionId, "SetVideoBandwidthCap", capBps);
    public Task AcknowledgeFrame(string sessionId, int frameNumber, long clientReceiveTimestampMs) =>
        ToAgent(sessionId, "ReceiveFrameAck", frameNumber, clientReceiveTimestampMs);
    public Task RequestKeyFrame(string sessionId) => ToAgent(sessionId, "ReceiveKeyFrameRequest");
    public Task RequestCodecChange(string sessionId, int codec, string? reason) => ToAgent(sessionId, "ReceiveCodecChangeRequest", sessionId, codec, reason);
    public Task SendVideoStats(VideoStatsSummary summary) => ToAgent(summary.SessionId, "ReceiveVideoStats", summary);
    // The server checks the SecureAttention capability before forwarding (IRemoteDesktopHub).
    public Task RequestSecureAttentionSequence(string sessionId) =>
        Target(sessionId, false, p => p.Allows(SessionCapability.SecureAttention)).SendAsync("ReceiveSecureAttentionRequest", sessionId);

    // Input and key exchange
    public Task SendInput(string sessionId, InputCommand command) => ToAgent(sessionId, "ReceiveInput", sessionId, command);
    public Task SendEncryptedInput(string sessionId, EncryptedMessage encryptedCommand) => ToAgent(sessionId, "ReceiveEncryptedInput", encryptedCommand);
    public Task InitiateKeyExchange(string sessionId, KeyExchangeRequest request) => ToAgent(sessionId, "ReceiveKeyExchangeRequest", sessionId, request);
    public Task SendKeyExchangeResponse(string sessionId, KeyExchangeResponse response) => ToViewer(sessionId, "ReceiveKeyExchangeResponse", sessionId, response);
    public Task ConfirmKeyExchange(string sessionId, KeyExchangeConfirm confirm) => ToPeer(sessionId, "ReceiveKeyExchangeConfirm", sessionId, confirm);

    // Files
    public Task<FileTransferResponse> RequestFileTransfer(string sessionId, FileTransferRequest request) =>
        AskAgent<FileTransferResponse>(sessionId, "transfer:" + request.TransferId, "ReceiveFileTransferRequest", sessionId, request);
    public Task SendFileTransferResponse(string sessionId, FileTransferResponse response)
    {
        var viewer = Target(sessionId, true);
        Reply("transfer:" + response.TransferId, response);
        return viewer.SendAsync("ReceiveFileTransferResponse", sessionId, response);
    }
    public Task SendFileChunk(string sessionId, FileChunk chunk) => ToPeer(sessionId, "ReceiveFileChunk", sessionId, chunk);
    public Task SendEncryptedFileChunk(string sessionId, EncryptedMessage encryptedChunk) => ToPeer(sessionId, "ReceiveEncryptedFileChunk", encryptedChunk);
    public Task SendFileTransferProgress(string sessionId, FileTransferProgress progress) => ToViewer(sessionId, "ReceiveFileTransferProgress", progress);
    public Task SendFileTransferComplete(string sessionId, FileTransferComplete complete) => ToViewer(sessionId, "ReceiveFileTransferComplete", complete);
    public Task RequestFileTransferResume(string sessionId, string transferId, int fromChunkIndex) =>
        ToAgent(sessionId, "ReceiveFileTransferResume", sessionId, transferId, fromChunkIndex);
    public Task<BrowseDirectoryResponse> BrowseDirectory(string sessionId, BrowseDirectoryRequest request) =>
        AskAgent<BrowseDirectoryResponse>(sessionId, "browse:" + sessionId, "ReceiveBrowseDirectoryRequest", sessionId, request);
    public Task SendBrowseDirectoryResponse(string sessionId, BrowseDirectoryResponse response)
    {
        var viewer = Target(sessionId, true);
        Reply("browse:" + sessionId, response);
        return viewer.SendAsync("ReceiveBrowseDirectoryResponse", response);
    }

    // Audio
    public Task SendAudioFrame(string sessionId, AudioFrame frame) => ToViewer(sessionId, "ReceiveAudioFrame", frame);
    public Task SendEncryptedAudioFrame(string sessionId, EncryptedMessage encryptedFrame) => ToViewer(sessionId, "ReceiveEncryptedAudioFrame", encryptedFrame);
    public Task<AudioDeviceListResponse> GetAudioDevices(string sessionId) =>
        AskAgent<AudioDeviceListResponse>(sessionId, "audio:" + sessionId, "ReceiveAudioDeviceRequest", sessionId);
    public Task SendAudioDeviceList(string sessionId, AudioDeviceListResponse response)
    {
        var viewer = Target(sessionId, true);
        Reply("audio:" + sessionId, response);
        return viewer.SendAsync("ReceiveAudioDeviceList", response);
    }
    public Task UpdateAudioSettings(string sessionId, AudioSettingsRequest request) => ToAgent(sessionId, "ReceiveAudioSettings", request.Settings);

    // Clipboard and chat (either way)
    public Task SendClipboardData(string sessionId, ClipboardData data) => ToPeer(sessionId, "ReceiveClipboardData", data);
    public Task SendEncryptedClipboardData(string sessionId, EncryptedMessage encryptedData) => ToPeer(sessionId, "ReceiveEncryptedClipboardData", encryptedData);
    public Task UpdateClipboardSettings(string sessionId, ClipboardSyncSettings settings) => ToAgent(sessionId, "ReceiveClipboardSettings", settings);
    public Task SendChatMessage(string sessionId, ChatMessage message) => ToPeer(sessionId, "ReceiveChatMessage", message);

    // WebRTC signaling (the media path itself never passes the hub)
    public Task SendWebRTCSignal(string sessionId, WebRTCSignal signal) => ToPeer(sessionId, "ReceiveWebRTCSignal", sessionId, signal);
    public Task NotifyWebRTCEstablished(string sessionId) => ToViewer(sessionId, "WebRTCConnectionEstablished", sessionId);
    public void ReportWebRTCRoute(string sessionId, string route) => Target(sessionId, true);
    /// <summary>No STUN or TURN server stands beside this hub.</summary>
    public IceServersResponse GetIceServers() => new();

    // Remote commands from a web console: the agent's answer goes back to that console.
    public async Task<string> ExecuteRemoteCommand(string agentId, string command, string commandType)
    {
        var agent = OnlineAgent(agentId);
        var commandId = Guid.NewGuid().ToString("N");
        lock (state.Gate) state.Commands[commandId] = (agent.ConnectionId!, Context.ConnectionId);
        await Clients.Client(agent.ConnectionId!).SendAsync("ExecuteRemoteCommand", commandId, command, commandType);
        return commandId;
    }

    public Task ReceiveCommandResult(string commandId, string stdout, string stderr, int exitCode, int durationMs)
    {
        string console;
        lock (state.Gate)
        {
            if (!state.Commands.TryGetValue(commandId, out var c) || c.Agent != Context.ConnectionId)
                throw new HubException("Unknown command");
            state.Commands.Remove(commandId);
            console = c.Console;
        }
        return Clients.Client(console).SendAsync("ReceiveCommandResult", commandId, stdout, stderr, exitCode, durationMs);
    }

    // Telemetry is kept as it comes.
    public void SendHardwareInfo(HardwareInfoReport hardwareInfo) => state.Telemetry.Enqueue(hardwareInfo);
    public void SendConfigurationSnapshot(ConfigurationReport config) => state.Telemetry.Enqueue(config);
    public void SendConnectionEvent(ConnectionEventReport connectionEvent) => state.Telemetry.Enqueue(connectionEvent);
    public void SendTelemetryBatch(TelemetryBatch batch) => state.Telemetry.Enqueue(batch);
    public void SendErrorReport(ErrorReport errorReport) => state.Telemetry.Enqueue(errorReport);
    public void SendInputStats(InputStatsReport inputStats) => state.Telemetry.Enqueue(inputStats);
}
