/*
 * Sends agent and client traffic to the SignalR hub, choosing for each message whether to call an
 * encrypted hub method, call a plaintext one, or send nothing. Each sender first returns quietly
 * unless the shared _connection is Connected. For audio, clipboard data and agent file chunks, it
 * then asks E2ESendPolicy for a mode built from the matching secure session's flags and, except
 * for audio, the milliseconds since that side's stream started. Agent senders read
 * _agentSecureSession and _agentStreamStartTicks, and client senders read the _client
 * counterparts. Each hub call sits in a try block whose catch only logs, so send failures never
 * reach the caller.
 */
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models;
using System;
using System.Threading.Tasks;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Shared.Services.Unified
{
    /// <summary>
    /// 통합 SignalR 서비스 - Agent와 Client 모두 지원
    /// </summary>
    public partial class UnifiedSignalRService : IAsyncDisposable
    {
        /// <summary>
        /// Sends one audio frame using DecideAudio, which, unlike the clipboard and file-chunk
        /// paths, gets no elapsed time, grace period or strict flag.
        /// </summary>
        private async Task SendAudioFrameAsync(string sessionId, AudioFrame frame)
        {
            // Audio is sent only when the agent role is enabled; no other sender here checks
            // IsAgentEnabled.
            if (!IsAgentEnabled) return;
            if (_connection == null || _connection.State != HubConnectionState.Connected) return;
            // With no secure session, both the secure and blocked flags come out false, because
            // the null-conditional yields null and null == true is false.
            var mode = E2ESendPolicy.DecideAudio(true, _agentSecureSession?.IsSecure == true,
                _agentSecureSession?.IsBlockedPendingPeerApproval == true);
            // A dropped audio frame is discarded outright, not held for a later send.
            if (mode == E2ESendMode.Drop) return;
            try
            {
                if (mode == E2ESendMode.Encrypt)
                {
                    // The policy receives only booleans, so the session reference is checked again
                    // before EncryptMessage is called on it.
                    if (_agentSecureSession == null) return;
                    await _connection.InvokeAsync("SendEncryptedAudioFrame", sessionId,
                        _agentSecureSession.EncryptMessage("AudioFrame", frame));
                }
                else
                    await _connection.InvokeAsync("SendAudioFrame", sessionId, frame);
            }
            catch (Exception ex) { Log($"[AGENT] Error sending audio frame: {ex.Message}"); }
        }

        /// <summary>
        /// Forwards a directory listing as plaintext, with no encryption decision and no
        /// agent-enabled check.
        /// </summary>
        private async Task SendBrowseDirectoryResponseAsync(string sessionId, BrowseDirectoryResponse response)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected) return;

            try
            {
                await _connection.InvokeAsync("SendBrowseDirectoryResponse", sessionId, response);
            }
            catch (Exception ex) { Log($"[AGENT] Error sending browse directory response: {ex.Message}"); }
        }

        /// <summary>Agent(공유→뷰어) 클립보드 송신.</summary>
        private async Task SendClipboardDataAsync(string sessionId, ClipboardData data)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected) return;

            // Elapsed time is measured from the agent stream start. For example, a start of 10,000
            // and a current TickCount64 of 13,500 gives 3,500 ms, which is passed together with
            // the 5,000 ms grace value.
            var mode = E2ESendPolicy.Decide(
                streamingDeclared: true,
                secureWindow: _agentSecureSession?.IsSecure == true,
                elapsedMs: Environment.TickCount64 - _agentStreamStartTicks,
                graceMs: 5000L,
                strict: StrictNoPlaintextFallback,
                peerRejected: _agentSecureSession?.IsBlockedPendingPeerApproval == true);
            if (mode == E2ESendMode.Drop)
            {
                // A dropped clipboard payload goes to the agent hold instead of being lost.
                _agentClipboardHold.Hold(data);
                return;
            }

            try
            {
                if (mode == E2ESendMode.Encrypt)
                {
                    // This branch leaves the hold untouched. The encrypted sender re-checks
                    // IsSecure and sends nothing if the session is not secure at that moment.
                    await SendClipboardEncryptedAsAgentAsync(sessionId, data);
                }
                else
                {
                    // The hold is cleared before the plaintext send, so anything held is discarded
                    // once newer data goes out in the clear.
                    _agentClipboardHold.Clear();
                    await _connection.InvokeAsync("SendClipboardData", sessionId, data);
                }
            }
            catch (Exception ex) { Log($"[AGENT] Error sending clipboard data: {ex.Message}"); }
        }

        /// <summary>
        /// Client(뷰어→공유) 클립보드 송신: 보안 세션이면 암호화 송신, 차단 판정이면 보류.
        /// </summary>
        private async Task SendClipboardDataAsClientAsync(string sessionId, ClipboardData data)
        {
            // Mirrors the agent clipboard path but reads the client session, client stream start
            // and client hold, and logs under the CLIENT tag.
            if (_connection == null || _connection.State != HubConnectionState.Connected) return;

            var mode = E2ESendPolicy.Decide(
                streamingDeclared: true,
                secureWindow: _clientSecureSession?.IsSecure == true,
                elapsedMs: Environment.TickCount64 - _clientStreamStartTicks,
                graceMs: 5000L,
                strict: StrictNoPlaintextFallback,
                peerRejected: _clientSecureSession?.IsBlockedPendingPeerApproval == true);
            if (mode == E2ESendMode.Drop)
            {
                _clientClipboardHold.Hold(data);
                return;
            }

            try
            {
                if (mode == E2ESendMode.Encrypt)
                {
                    await SendClipboardEncryptedAsClientAsync(sessionId, data);
                }
                else
                {
                    _clientClipboardHold.Clear();
                    await _connection.InvokeAsync("SendClipboardData", sessionId, data);
                }
            }
            catch (Exception ex) { Log($"[CLIENT] Error sending clipboard data: {ex.Message}"); }
        }

        /// <summary>Agent(공유→뷰어) 클립보드 암호화 송신.</summary>
        private async Task SendClipboardEncryptedAsAgentAsync(string sessionId, ClipboardData data)
        {
            // Has its own guard so it can also be called directly; a null connection makes the
            // State comparison unequal, so the method returns.
            if (_connection?.State != HubConnectionState.Connected || _agentSecureSession?.IsSecure != true) return;

            try
            {
                // The "ClipboardData" label is passed to EncryptMessage with the payload, the same
                // label the client sender uses.
                var encryptedMessage = _agentSecureSession.EncryptMessage("ClipboardData", data);
                await _connection.InvokeAsync("SendEncryptedClipboardData", sessionId, encryptedMessage);
            }
            catch (Exception ex) { Log($"[AGENT] Error sending encrypted clipboard data: {ex.Message}"); }
        }

        /// <summary>Client(뷰어→공유) 클립보드 암호화 송신.</summary>
        private async Task SendClipboardEncryptedAsClientAsync(string sessionId, ClipboardData data)
        {
            // Same guard as the agent encrypted sender, applied to the client session.
            if (_connection?.State != HubConnectionState.Connected || _clientSecureSession?.IsSecure != true) return;

            try
            {
                var encryptedMessage = _clientSecureSession.EncryptMessage("ClipboardData", data);
                await _connection.InvokeAsync("SendEncryptedClipboardData", sessionId, encryptedMessage);
            }
            catch (Exception ex) { Log($"[CLIENT] Error sending encrypted clipboard data: {ex.Message}"); }
        }

        /// <summary>Agent(공유→뷰어) 파일 전송 청크: 암호화 판정이면 SendEncryptedFileChunk로 송신.</summary>
        private async Task SendFileChunkAsAgentAsync(string sessionId, FileChunk chunk)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected) return;

            var mode = E2ESendPolicy.Decide(
                streamingDeclared: true,
                secureWindow: _agentSecureSession?.IsSecure == true,
                elapsedMs: Environment.TickCount64 - _agentStreamStartTicks,
                graceMs: 5000L,
                strict: StrictNoPlaintextFallback,
                peerRejected: _agentSecureSession?.IsBlockedPendingPeerApproval == true);
            // Unlike clipboard data, a dropped file chunk is neither held nor retried here.
            if (mode == E2ESendMode.Drop) return;

            try
            {
                if (mode == E2ESendMode.Encrypt)
                {
                    if (_agentSecureSession == null) return;
                    // When FileChunkAadGate.IsEnabled is set, the dedicated chunk encryption is
                    // used; otherwise the chunk goes through the generic EncryptMessage with the
                    // "FileChunk" label. Both results go to the same hub method.
                    var encryptedMessage = FileChunkAadGate.IsEnabled
                        ? _agentSecureSession.EncryptFileChunkMessage(chunk)
                        : _agentSecureSession.EncryptMessage("FileChunk", chunk);
                    await _connection.InvokeAsync("SendEncryptedFileChunk", sessionId, encryptedMessage);
                }
                else
                {
                    await _connection.InvokeAsync("SendFileChunk", sessionId, chunk);
                }
            }
            catch (Exception ex) { Log($"[AGENT] Error sending file chunk: {ex.Message}"); }
        }

        /// <summary>Client(뷰어→공유) 파일 전송 청크: 보안 세션이면 SendEncryptedFileChunk로 송신.</summary>
        private async Task SendFileChunkAsClientAsync(string sessionId, FileChunk chunk)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected) return;

            // This client path bypasses E2ESendPolicy: it encrypts whenever the session is secure
            // and otherwise sends plain unless strict mode is on, with no grace window or peer-rejected check.
            try
            {
                if (_clientSecureSession?.IsSecure == true)
                {
                    var encryptedMessage = FileChunkAadGate.IsEnabled
                        ? _clientSecureSession.EncryptFileChunkMessage(chunk)
                        : _clientSecureSession.EncryptMessage("FileChunk", chunk);
                    await _connection.InvokeAsync("SendEncryptedFileChunk", sessionId, encryptedMessage);
                }
                else
                {
                    // With strict mode on and no secure session, the chunk is skipped and nothing
                    // is logged.
                    if (StrictNoPlaintextFallback) return;
                    await _connection.InvokeAsync("SendFileChunk", sessionId, chunk);
                }
            }
            catch (Exception ex) { Log($"[CLIENT] Error sending file chunk: {ex.Message}"); }
        }

        /// <summary>
        /// Sends the transfer response as plaintext and logs failures under the AGENT tag.
        /// </summary>
        private async Task SendFileTransferResponseAsync(string sessionId, FileTransferResponse response)
        {
            if (_connection == null || _connection.State != HubConnectionState.Connected) return;

            try
            {
                await _connection.InvokeAsync("SendFileTransferResponse", sessionId, response);
            }
            catch (Exception ex) { Log($"[AGENT] Error sending file transfer response: {ex.Message}"); }
        }
    }
}
