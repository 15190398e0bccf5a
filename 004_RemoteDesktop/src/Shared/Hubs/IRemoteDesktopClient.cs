using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Shared.Hubs;

/// <summary>
/// Interface for the hub forwarding to the viewer client
/// This defines what methods viewers will implement to receive notifications from the hub
/// </summary>
public interface IRemoteDesktopClient
{
    /// <summary>
    /// Notify that a new streaming session has started.
    /// The sessionId is the unique identifier used to link this connection back
    /// to the viewer's current request.
    /// </summary>
    Task StartStreaming(string sessionId, string clientId, SessionPolicy policy);

    /// <summary>
    /// Notify that streaming has stopped
    /// </summary>
    Task StopStreaming(string sessionId);

    /// <summary>
    /// Forward input to agent
    /// </summary>
    Task ReceiveInput(string sessionId, InputCommand command);

    /// <summary>
    /// Forward frame acknowledgment to agent
    /// </summary>
    Task ReceiveFrameAck(int frameNumber, long clientReceiveTimestampMs);

    /// <summary>
    /// Forward keyframe request to agent
    /// </summary>
    Task ReceiveKeyFrameRequest();

    /// <summary>
    /// Forward codec change request to agent
    /// </summary>
    Task ReceiveCodecChangeRequest(string sessionId, int codec, string? reason);

    /// <summary>
    /// Forward validate password request to agent
    /// </summary>
    Task<bool> ValidatePassword(string password);

    /// <summary>
    /// Notify agent that another operator rotated the host's local-input password.
    /// </summary>
    Task NotifyPasswordRotated(string newTemporaryPassword);

    /// <summary>
    /// Forward monitor switch request to agent
    /// </summary>
    Task SwitchMonitor(string sessionId, int monitorIndex);

    /// <summary>
    /// Forward quality preset change to agent
    /// </summary>
    Task SwitchVideoQualityPreset(string qualityPreset);

    /// <summary>
    /// Forward the remote-desktop blanking request to agent.
    /// </summary>
    Task SetScreenBlanking(bool enabled);

    /// <summary>Forward an owner-set transport cap to the agent.</summary>
    Task SetVideoBandwidthCap(int capBps);

    /// <summary>
    /// Send frame data to client (legacy JPEG-only)
    /// </summary>
    Task ReceiveFrame(byte[] frameData, int width, int height);

    /// <summary>
    /// Send encoded frame data to client with codec and keyframe metadata
    /// </summary>
    Task ReceiveFrameEx(byte[] frameData, int width, int height, int codec, bool isKeyFrame);

    /// <summary>
    /// Send cursor position update to client
    /// </summary>
    Task ReceiveCursorPosition(int x, int y, int hotspotX, int hotspotY, long shapeHash, bool visible);

    /// <summary>
    /// Send cursor shape data (cache miss) to client
    /// </summary>
    Task ReceiveCursorShape(long shapeHash, int width, int height, byte[] bgraData);

    /// <summary>
    /// Send periodic video pipeline statistics to client
    /// </summary>
    Task ReceiveVideoStats(RemoteDesktop.Shared.Models.Telemetry.VideoStatsSummary summary);

    /// <summary>
    /// Send partial frame region to client
    /// </summary>
    Task ReceivePartialFrame(byte[] frameData, int fullWidth, int fullHeight,
        int regionX, int regionY, int regionWidth, int regionHeight, int codec, bool isKeyFrame);

    /// <summary>
    /// Notify clients that the list of available agents has changed
    /// </summary>
    Task AgentListUpdated(List<AgentInfo> agents);

    /// <summary>
    /// Notify both agent and viewer that a session has started
    /// </summary>
    Task SessionStarted(SessionInfo session);

    /// <summary>
    /// Notify both agent and viewer that a session has ended (disconnect cleanup)
    /// The sessionId is included so the viewer can detect whether the agent
    /// disconnected during an active session (vs. a stale cleanup from a prior session).
    /// </summary>
    Task SessionEnded(string sessionId, string reason);

    /// <summary>
    /// Notify an error occurred
    /// </summary>
    Task Error(string message);

    /// <summary>
    /// Notify agent that a viewer wants to connect and needs approval
    /// </summary>
    Task ReceiveConnectionRequest(ConnectionApprovalRequest request);

    /// <summary>
    /// Notify viewer of approval decision
    /// </summary>
    Task ReceiveApprovalResponse(ConnectionApprovalResponse response);

    /// <summary>
    /// Notify both parties that an approval request has timed out
    /// </summary>
    Task ApprovalRequestTimedOut(string requestId);

    /// <summary>
    /// Notify both parties that an approval request was cancelled
    /// </summary>
    Task ApprovalRequestCancelled(string requestId);

    /// <summary>
    /// Notify clients that the active monitor has changed
    /// </summary>
    Task MonitorChanged(string sessionId, int monitorIndex, int width, int height);

    /// <summary>
    /// Notify agent that a client wants to initiate key exchange
    /// </summary>
    Task ReceiveKeyExchangeRequest(string sessionId, KeyExchangeRequest request);

    /// <summary>
    /// Notify client that agent has responded to key exchange
    /// </summary>
    Task ReceiveKeyExchangeResponse(string sessionId, KeyExchangeResponse response);

    /// <summary>
    /// Notify agent that client has confirmed key exchange
    /// </summary>
    Task ReceiveKeyExchangeConfirm(string sessionId, KeyExchangeConfirm confirm);

    /// <summary>
    /// Send encrypted frame data to client with codec and keyframe metadata
    /// </summary>
    Task ReceiveEncryptedFrame(EncryptedFrame frame);

    /// <summary>
    /// Send encrypted input command to agent
    /// </summary>
    Task ReceiveEncryptedInput(EncryptedMessage encryptedCommand);

    /// <summary>
    /// Send encrypted audio frame to client
    /// </summary>
    Task ReceiveEncryptedAudioFrame(EncryptedMessage encryptedFrame);

    /// <summary>
    /// Send encrypted clipboard data
    /// </summary>
    Task ReceiveEncryptedClipboardData(EncryptedMessage encryptedData);
    /// <summary>
    /// Notify about file transfer request
    /// </summary>
    Task ReceiveFileTransferRequest(string sessionId, FileTransferRequest request);

    /// <summary>
    /// Notify about file transfer response
    /// </summary>
    Task ReceiveFileTransferResponse(string sessionId, FileTransferResponse response);

    /// <summary>
    /// Send file chunk data
    /// </summary>
    Task ReceiveFileChunk(string sessionId, FileChunk chunk);

    /// <summary>
    /// Send encrypted file chunk data
    /// </summary>
    Task ReceiveEncryptedFileChunk(EncryptedMessage encryptedChunk);

    /// <summary>
    /// Send file transfer progress update
    /// </summary>
    Task ReceiveFileTransferProgress(FileTransferProgress progress);

    /// <summary>
    /// Send file transfer completion notification
    /// </summary>
    Task ReceiveFileTransferComplete(FileTransferComplete complete);

    /// <summary>
    /// Request to resume a file transfer from a specific chunk
    /// </summary>
    Task ReceiveFileTransferResume(string sessionId, string transferId, int fromChunkIndex);

    /// <summary>
    /// Request to browse agent directory for file transfer destination
    /// </summary>
    Task ReceiveBrowseDirectoryRequest(string sessionId, BrowseDirectoryRequest request);

    /// <summary>
    /// Response with directory contents for browsing
    /// </summary>
    Task ReceiveBrowseDirectoryResponse(BrowseDirectoryResponse response);

    /// <summary>
    /// Send clipboard data
    /// </summary>
    Task ReceiveClipboardData(ClipboardData data);

    /// <summary>
    /// Forward a client-side clipboard-sync-settings update to the agent.
    /// </summary>
    Task ReceiveClipboardSettings(ClipboardSyncSettings settings);

    /// <summary>
    /// Send audio frame data to client
    /// </summary>
    Task ReceiveAudioFrame(AudioFrame frame);

    /// <summary>
    /// Notify about audio settings change
    /// </summary>
    Task ReceiveAudioSettings(AudioStreamSettings settings);

    /// <summary>
    /// Request for audio device list
    /// </summary>
    Task ReceiveAudioDeviceRequest(string sessionId);

    /// <summary>
    /// Response with audio device list
    /// </summary>
    Task ReceiveAudioDeviceList(AudioDeviceListResponse response);

    /// <summary>
    /// Forward WebRTC signaling message to target peer
    /// </summary>
    Task ReceiveWebRTCSignal(string sessionId, WebRTC.WebRTCSignal signal);

    /// <summary>
    /// Notify that WebRTC connection has been established
    /// </summary>
    Task WebRTCConnectionEstablished(string sessionId);

    /// <summary>
    /// Notify that WebRTC connection failed, fallback to SignalR
    /// </summary>
    Task WebRTCConnectionFailed(string sessionId, string reason);

    /// <summary>
    /// Send chat message
    /// </summary>
    Task ReceiveChatMessage(ChatMessage message);

    /// <summary>
    /// Am I at the login screen / on a secure desktop? Wire format is the
    /// integer value of <see cref="SystemState"/>; clients that don't know
    /// about screensavers can treat unknown ints as "Normal".
    /// </summary>
    Task ReceiveSystemState(string sessionId, int state);

    /// <summary>
    /// Operator pressed Ctrl+Alt+End — simulate SAS on the host. The agent
    /// re-validates that this session has been granted the SecureAttention
    /// capability before invoking it.
    /// </summary>
    Task ReceiveSecureAttentionRequest(string sessionId);
    
    /// <summary>
    /// AI Integration: Hub requests agent to capture screen for AI analysis
    /// </summary>
    Task CaptureScreenForAnalysis(string sessionId, string question);

    /// <summary>
    /// AI Integration: Hub sends AI analysis results back to agent (for agent-side processing)
    /// </summary>
    Task ReceiveScreenAnalysisResult(string sessionId, string analysisJson);

    /// <summary>
    /// AI Diagnostics: Hub requests agent to send current telemetry summary
    /// </summary>
    Task CollectTelemetryForDiagnostics(string sessionId);

    /// <summary>
    /// AI Diagnostics: Hub sends completed diagnostics report back to agent
    /// </summary>
    Task ReceiveDiagnosticsResult(string sessionId, string diagnosticsJson);
}
