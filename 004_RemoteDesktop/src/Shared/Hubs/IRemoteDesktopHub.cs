using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Models.Telemetry;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Shared.Hubs;

/// <summary>
/// Interface defining the core methods for the remote desktop hub
/// This defines what methods will be available for clients and agents to call
/// </summary>
public interface IRemoteDesktopHub
{
    /// <summary>
    /// Called by the agent when it starts up to register itself with the hub
    /// </summary>
    Task RegisterAgent(AgentInfo agentInfo);

    /// <summary>
    /// Called by the agent to send a frame to the hub
    /// </summary>
    Task SendFrame(string sessionId, byte[] frameData, int width, int height);

    /// <summary>
    /// Called by the agent to notify the server that it is about to disconnect
    /// </summary>
    Task AgentDisconnecting(string agentId);

    /// <summary>
    /// Called by the client to get a list of available agents
    /// </summary>
    Task<List<AgentInfo>> GetAvailableAgents();

    /// <summary>
    /// Called by the client to request a session with an agent
    /// </summary>
    Task<SessionInfo?> RequestSession(string agentId);

    /// <summary>
    /// Called by the client to request a session with an agent (requires approval)
    /// </summary>
    Task<ConnectionApprovalRequest> RequestSessionWithApproval(string agentId, ConnectionApprovalRequest request);

    /// <summary>
    /// Called by the agent to approve or deny the connection request
    /// </summary>
    Task<SessionInfo?> ApproveConnectionRequest(string requestId, ConnectionPermissionLevel grantedPermission);

    /// <summary>
    /// Called by the agent to deny a connection request
    /// </summary>
    Task DenyConnectionRequest(string requestId, string? reason);

    /// <summary>
    /// Called by the client to cancel a pending connection request
    /// </summary>
    Task CancelConnectionRequest(string requestId);

    /// <summary>
    /// Called by the client to register itself after successful authentication.
    /// The server will look up the admin profile by username from the users database.
    /// </summary>
    Task RegisterViewer(ViewerInfo viewerInfo);

    /// <summary>
    /// Forward input data to the agent
    /// </summary>
    Task SendInput(string sessionId, InputCommand command);

    /// <summary>
    /// Called by the client to end a session
    /// </summary>
    Task EndSession(string sessionId);

    /// <summary>
    /// Called by the client to switch the active monitor
    /// </summary>
    Task SelectMonitor(string sessionId, int monitorIndex);

    /// <summary>
    /// Notify the hub that the viewer wants to switch the active video quality preset.
    /// </summary>
    Task RequestQualityChange(string sessionId, string qualityPreset);

    /// <summary>
    /// Called by the client to toggle the remote-desktop blanking on the agent host.
    /// Operators use this to hide activity from people walking past the host monitor.
    /// </summary>
    Task ToggleScreenBlanking(string sessionId, bool enabled);

    /// <summary>
    /// Called by the client to set an owner-controlled video transport cap for this
    /// session. The server also applies an operator CapPolicy floor before
    /// relaying; the viewer should still respect the echoed MinBps if that clamps.
    /// </summary>
    Task SetSessionBandwidthCap(string sessionId, int capBps);

    /// <summary>
    /// Initiate key exchange for secure communication
    /// </summary>
    Task<KeyExchangeResponse?> InitiateKeyExchange(string sessionId, KeyExchangeRequest request);

    /// <summary>
    /// Send key exchange response back to client
    /// </summary>
    Task SendKeyExchangeResponse(string sessionId, KeyExchangeResponse response);

    /// <summary>
    /// Confirm key exchange completion
    /// </summary>
    Task ConfirmKeyExchange(string sessionId, KeyExchangeConfirm confirm);

    /// <summary>
    /// Forward encrypted frame data to viewer client with codec and keyframe metadata
    /// </summary>
    Task SendEncryptedFrame(string sessionId, EncryptedFrame frame);

    /// <summary>
    /// Forward encrypted input data to agent
    /// </summary>
    Task SendEncryptedInput(string sessionId, EncryptedMessage encryptedCommand);

    /// <summary>
    /// Forward encrypted audio frame data to viewer client
    /// </summary>
    Task SendEncryptedAudioFrame(string sessionId, EncryptedMessage encryptedFrame);

    /// <summary>
    /// Forward encrypted clipboard data between agent and viewer
    /// </summary>
    Task SendEncryptedClipboardData(string sessionId, EncryptedMessage encryptedData);

    /// <summary>
    /// Forward encrypted file chunk data between agent and viewer
    /// </summary>
    Task SendEncryptedFileChunk(string sessionId, EncryptedMessage encryptedChunk);

    /// <summary>
    /// Request a file transfer (upload or download)
    /// </summary>
    Task<FileTransferResponse> RequestFileTransfer(string sessionId, FileTransferRequest request);

    /// <summary>
    /// Send a file chunk to complete a transfer
    /// </summary>
    Task SendFileChunk(string sessionId, FileChunk chunk);

    /// <summary>
    /// Cancel a file transfer
    /// </summary>
    Task CancelFileTransfer(string sessionId, string transferId);

    /// <summary>
    /// Request to resume a file transfer from where it left off
    /// </summary>
    Task RequestFileTransferResume(string sessionId, string transferId, int fromChunkIndex);

    /// <summary>
    /// Request to browse directory on agent for file transfer destination
    /// </summary>
    Task<BrowseDirectoryResponse> BrowseDirectory(string sessionId, BrowseDirectoryRequest request);

    /// <summary>
    /// Send clipboard data to sync between agent and viewer
    /// </summary>
    Task SendClipboardData(string sessionId, ClipboardData data);

    /// <summary>
    /// Update clipboard synchronization settings for a session
    /// </summary>
    Task UpdateClipboardSettings(string sessionId, ClipboardSyncSettings settings);

    /// <summary>
    /// Send audio frame data to viewer client
    /// </summary>
    Task SendAudioFrame(string sessionId, AudioFrame frame);

    /// <summary>
    /// Update audio capture and streaming settings for a session
    /// </summary>
    Task UpdateAudioSettings(string sessionId, AudioSettingsRequest request);

    /// <summary>
    /// Request list of available audio devices from agent
    /// </summary>
    Task<AudioDeviceListResponse> GetAudioDevices(string sessionId);

    /// <summary>
    /// Send WebRTC signaling message to target peer
    /// </summary>
    Task SendWebRTCSignal(string sessionId, WebRTC.WebRTCSignal signal);

    /// <summary>
    /// Request WebRTC peer connection establishment
    /// </summary>
    Task<bool> RequestWebRTCConnection(string sessionId);

    /// <summary>
    /// Called by the client to get the agent's capabilities (monitors and audio devices)
    /// </summary>
    Task<AgentCapabilities?> GetAgentCapabilities(string agentId);

    /// <summary>
    /// STUN/TURN configuration for WebRTC clients.
    /// </summary>
    Task<WebRTC.IceServersResponse> GetIceServers();

    /// <summary>
    /// Notify server that WebRTC connection has been established
    /// </summary>
    Task NotifyWebRTCEstablished(string sessionId);

    /// <summary>
    /// Report which data path is active for a session.
    /// </summary>
    Task ReportWebRTCRoute(string sessionId, string route);

    /// <summary>
    /// Notify server that WebRTC connection has failed, fallback to SignalR
    /// </summary>
    Task NotifyWebRTCFailed(string sessionId, string reason);

    /// <summary>
    /// Send encoded frame data to client with codec and keyframe metadata
    /// </summary>
    Task SendFrameEx(string sessionId, byte[] frameData, int width, int height, int codec, bool isKeyFrame);

    /// <summary>
    /// Send frame acknowledgment for adaptive streaming feedback
    /// </summary>
    Task AcknowledgeFrame(string sessionId, int frameNumber, long clientReceiveTimestampMs);

    /// <summary>
    /// Request agent to send a keyframe (sent by viewer on packet loss or fullscreen enter)
    /// </summary>
    Task RequestKeyFrame(string sessionId);

    /// <summary>
    /// Request codec change during an active session (sent by viewer when user selects different codec)
    /// </summary>
    Task RequestCodecChange(string sessionId, int codec, string? reason);

    /// <summary>
    /// Send cursor position update to clients
    /// </summary>
    Task SendCursorPosition(string sessionId, int x, int y, int hotspotX, int hotspotY, long shapeHash, bool visible);

    /// <summary>
    /// Send cursor shape data (cache miss) to clients
    /// </summary>
    Task SendCursorShape(string sessionId, long shapeHash, int width, int height, byte[] bgraData);

    /// <summary>
    /// Send post-session video pipeline statistics to viewer
    /// </summary>
    Task SendVideoStats(RemoteDesktop.Shared.Models.Telemetry.VideoStatsSummary summary);

    /// <summary>
    /// Send partial frame region to client
    /// </summary>
    Task SendPartialFrame(string sessionId, byte[] frameData, int fullWidth, int fullHeight,
        int regionX, int regionY, int regionWidth, int regionHeight, int codec, bool isKeyFrame);

    // === Session Recording ===

    /// <summary>
    /// Start recording the specified session
    /// </summary>
    Task<string?> StartRecording(string sessionId);

    /// <summary>
    /// Stop recording the specified session
    /// </summary>
    Task StopRecording(string sessionId);

    // === Telemetry & Performance Monitoring ===

    /// <summary>
    /// Send agent performance metrics
    /// </summary>
    Task SendAgentMetrics(AgentPerformanceMetrics metrics);

    /// <summary>
    /// Send client performance metrics
    /// </summary>
    Task SendClientMetrics(ClientPerformanceMetrics metrics);

    /// <summary>
    /// Send hardware information report
    /// </summary>
    Task SendHardwareInfo(HardwareInfoReport hardwareInfo);

    /// <summary>
    /// Send error report
    /// </summary>
    Task SendErrorReport(ErrorReport errorReport);

    /// <summary>
    /// Send input statistics report
    /// </summary>
    Task SendInputStats(InputStatsReport inputStats);

    /// <summary>
    /// Send configuration snapshot
    /// </summary>
    Task SendConfigurationSnapshot(ConfigurationReport config);

    /// <summary>
    /// Send connection event
    /// </summary>
    Task SendConnectionEvent(ConnectionEventReport connectionEvent);

    /// <summary>
    /// Send batch of telemetry data
    /// </summary>
    Task SendTelemetryBatch(TelemetryBatch batch);

    /// <summary>
    /// Send chat message
    /// </summary>
    Task SendChatMessage(string sessionId, ChatMessage message);


    /// <summary>
    /// Request a Secure Attention Sequence (Ctrl+Alt+End equivalent) on the
    /// agent host. Required for remote task-manager / lock-screen access via
    /// vanilla Windows. Server enforces the SecureAttention session capability
    /// before forwarding.
    /// </summary>
    Task RequestSecureAttentionSequence(string sessionId);


    /// <summary>
    /// AI Integration: Request screen analysis from agent
    /// </summary>
    Task RequestScreenAnalysis(string sessionId, string question);

    /// <summary>
    /// AI Integration: Send screenshot data for analysis
    /// </summary>
    Task SendScreenshotForAnalysis(string sessionId, byte[] screenshotData, string question);

    /// <summary>
    /// AI Diagnostics: Request connection diagnostics from agent
    /// </summary>
    Task RequestDiagnostics(string sessionId);

    /// <summary>
    /// AI Diagnostics: Send telemetry data for AI analysis
    /// </summary>
    Task SendTelemetryForDiagnostics(string sessionId, string telemetryJson);
}
