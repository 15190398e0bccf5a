using System.Runtime.InteropServices;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Agent.Services;
using RemoteDesktop.Agent.UI;
using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Models.Telemetry;
using RemoteDesktop.Shared.Security;
using RemoteDesktop.Shared.Services;
using RemoteDesktop.Shared.Video;
using RemoteDesktop.Shared.WebRTC;
using TrayState = RemoteDesktop.Agent.UI.SystemTrayService.TrayState;

namespace RemoteDesktop.Agent;

/// <summary>
/// The agent's start: log, settings (agent.json), tray, the hub connection and the services the
/// hub's events feed. Main blocks until Exit is chosen in the tray.
/// </summary>
public static class Program
{
    private static readonly AgentLoggingService _log = new();
    private static readonly TaskCompletionSource _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static readonly SystemTrayService _tray = new();
    private static readonly AudioCaptureService _audio = new();
    private static readonly VideoEncodingService _video = new();
    private static readonly ScreenCaptureService _capture = new(_video);
    private static readonly InputInjectionService _input = new(() => _capture.CaptureBounds);
    private static readonly ClipboardService _clipboard = new(() => SessionAllows(SessionCapability.ClipboardRead));
    private static readonly ScreenBlankingService _blanking = new();
    private static ConfigurationService _config = null!;
    private static AppSettings _settings = null!;
    private static FileTransferService _files = null!;
    private static TelemetryCollectorService _telemetry = null!;
    private static SignalRService? _signalR;
    private static WebRTCAgentService? _webRtc;
    private static AutoUpdateService? _update;
    private static string? _sessionId;
    private static SessionPolicy? _policy;
    private static readonly System.Diagnostics.Stopwatch _sessionClock = new();
    private static SignalRService? _connectingHub;
    private static readonly object _gate = new();
    private static volatile bool _exiting;

    /// <summary>The agent's log (%LocalAppData%\QUATELOR\RemoteDesktop\Logs\agent.log).</summary>
    public static void Log(string message) => _log.Log(message);

    public static async Task Main()
    {
        // Capture and input work in physical pixels on every monitor.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        _config = new ConfigurationService(ConfigurationService.DefaultFilePath);
        var logDirectory = Path.Combine(Path.GetDirectoryName(_config.FilePath)!, "Logs");
        Directory.CreateDirectory(logDirectory);
        _log.Initialize(Path.Combine(logDirectory, "agent.log"));
        _settings = _config.Load(MissingConfigurationPolicy.CreateSecureDefaults);
        if (string.IsNullOrEmpty(_settings.PersistentAgentId))
        {
            _settings.PersistentAgentId = Guid.NewGuid().ToString("N");
            _config.Save();
        }
        Log($"Agent starting; settings {_config.FilePath}, server {_settings.Server.Url}");

        // Tray — runs on its own STA thread
        _tray.OnExitRequested += () => _exit.TrySetResult();
        _tray.OnSettingsRequested += () => Task.Run(ShowSettingsAsync);
        _tray.OnDisconnectSessionRequested += () => _ = DisconnectSessionAsync();
        _tray.Start();

        // Services the hub's events feed
        _files = new FileTransferService();
        _files.OnProgressUpdated += (transferId, progress) => { if (_sessionId is { } sid) _ = _signalR?.SendFileTransferProgressAsync(sid, progress); };
        _files.OnTransferComplete += (transferId, complete) => { if (_sessionId is { } sid) _ = _signalR?.SendFileTransferCompleteAsync(sid, complete); };
        _audio.Initialize();
        _audio.OnAudioFrameCaptured += frame => { if (_sessionId is { } sid) _ = _signalR?.SendAudioFrameAsync(sid, frame); };
        _telemetry = new TelemetryCollectorService(() => _signalR?.HubConnection, _settings.PersistentAgentId);
        _clipboard.OnLocalClipboardChanged += data =>
        {
            if (_sessionId is not { } sid) return;
            data.SessionId = sid;
            _ = _signalR?.SendClipboardDataAsync(sid, data, _sessionClock.ElapsedMilliseconds);
        };
        _clipboard.Start();
        // The P2P engine WebRTCAgentService creates its peers with (SIPSorcery).
        WebRtcPeerProvider.Current = new WebRTCPeerServiceFactory();

        _ = StartHubAsync();

        await _exit.Task;
        _exiting = true;
        Log("Agent exiting");
        await DisconnectSessionAsync();
        await StopHubAsync();
        _audio.Dispose();
        _video.Dispose();
        _files.Dispose();
        _clipboard.Dispose();
        _tray.Dispose();
        _log.Dispose();
    }

    private static bool FilesAllowed => LocalAgentFeaturePolicy.Allows(_settings.Agent, SessionCapability.TransferFiles);
    private static bool AudioAllowed => LocalAgentFeaturePolicy.Allows(_settings.Agent, SessionCapability.Audio);

    /// <summary>
    /// The running session's grant (StartStreaming's policy) for one capability, read as 001's agent
    /// reads it: bound to this session, version 1, with a lease, unexpired, digest intact — and not
    /// switched off in the local settings. The policy is immutable, so all but the binding and the
    /// expiry were checked once as it arrived (OnStartStreaming).
    /// </summary>
    private static bool SessionAllows(SessionCapability capability) =>
        _sessionId is { } sessionId && _policy is { } policy
        && policy.SessionId == sessionId
        && policy.ExpiresAtUtc > DateTime.UtcNow
        && policy.Allows(capability)
        && LocalAgentFeaturePolicy.Allows(_settings.Agent, capability);

    /// <summary>Creates the hub client for the configured server URL and connects it.</summary>
    private static async Task StartHubAsync()
    {
        SignalRService s;
        try
        {
            s = new SignalRService(_settings.Server.Url);
        }
        catch (Exception ex)
        {
            // The device identity (DPAPI) could not be loaded: no registration without it.
            Log($"Agent identity not available: {ex.Message}");
            _tray.UpdateState(TrayState.Error, "identity not available");
            return;
        }
        s.SetAgentSecret(_settings.AgentSecret);
        WireHub(s);
        _signalR = s;
        var updates = _update = new AutoUpdateService(_settings.Server.Url);
        updates.OnUpdateAvailable += update =>
        {
            _tray.ShowNotification("QUATELOR Remote Desktop", $"Update available: {update.Version}");
            _ = ApplyUpdateAsync(updates, update);
        };
        updates.StartPeriodicCheck();
        await ConnectLoopAsync(s);
    }

    /// <summary>Installs what the service's check found; once the restart script runs, the agent exits.</summary>
    private static async Task ApplyUpdateAsync(AutoUpdateService service, UpdateInfo update)
    {
        if (!await service.DownloadAndApplyAsync(update)) return;
        Log($"Update {update.Version} applied; exiting for the restart");
        _exit.TrySetResult();
    }

    private static async Task StopHubAsync()
    {
        var s = _signalR;
        _signalR = null;
        _update?.Stop();
        if (_webRtc != null) await _webRtc.DisposeAsync();
        _webRtc = null;
        if (s != null) await s.DisposeAsync();
    }

    /// <summary>
    /// Connects and registers (RegisterAgentSecure); retries with ReconnectBackoff until it
    /// succeeds, the server URL changes or the agent exits. One loop at a time.
    /// </summary>
    private static async Task ConnectLoopAsync(SignalRService s)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_connectingHub, s)) return;
            _connectingHub = s;
        }
        try
        {
            var delayMs = 0;
            while (!_exiting && ReferenceEquals(s, _signalR))
            {
                try
                {
                    await s.ConnectAsync(CreateAgentInfo());
                    // Every ConnectAsync builds a new HubConnection, so the WebRTC service is made anew.
                    if (_webRtc != null) await _webRtc.DisposeAsync();
                    _webRtc = new WebRTCAgentService(s.HubConnection) { RequireEncryption = true };
                    _webRtc.OnKeyFrameRequestedByPeer += _video.RequestKeyFrame;
                    _webRtc.OnInputReceived += command => { if (SessionAllows(SessionCapability.Control)) Inject(command); };
                    _tray.UpdateState(TrayState.Connected);
                    Log($"Connected and registered with {_settings.Server.Url}");
                    return;
                }
                catch (Exception ex)
                {
                    Log($"Connecting to {_settings.Server.Url} failed: {ex.Message}");
                    if (delayMs == 0) _tray.UpdateState(TrayState.Error, "server not reachable");
                }
                delayMs = ReconnectBackoff.Next(delayMs);
                await Task.Delay(delayMs);
            }
        }
        finally
        {
            lock (_gate) { if (ReferenceEquals(_connectingHub, s)) _connectingHub = null; }
        }
    }

    private static AgentInfo CreateAgentInfo()
    {
        var screen = Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
        return new AgentInfo
        {
            AgentId = _settings.PersistentAgentId,
            PersistentAgentId = _settings.PersistentAgentId,
            MachineName = Environment.MachineName,
            Username = Environment.UserName,
            OperatingSystem = RuntimeInformation.OSDescription,
            ScreenWidth = screen.Width,
            ScreenHeight = screen.Height,
            RequiresApproval = _settings.RequiresConnectionApproval,
            Monitors = ScreenCaptureService.GetMonitors()
        };
    }

    private static void WireHub(SignalRService s)
    {
        // ── Registration and connection ──
        s.OnSecureRegistrationComplete += result =>
        {
            // The server may rotate the agent secret; the new one is kept for the next start.
            if (!string.IsNullOrEmpty(result.AgentSecret) && result.AgentSecret != _settings.AgentSecret)
            {
                _settings.AgentSecret = result.AgentSecret;
                _config.Save();
            }
            if (!string.IsNullOrEmpty(result.TemporaryPassword))
                _tray.ShowNotification("QUATELOR Remote Desktop", $"Temporary password: {result.TemporaryPassword}");
        };
        s.OnAgentIdConflict += _ =>
        {
            _settings.PersistentAgentId = Guid.NewGuid().ToString("N");
            _settings.AgentSecret = null;
            _config.Save();
            return CreateAgentInfo();
        };
        s.OnConnectionStateChanged += state =>
        {
            Log($"Hub connection: {state}");
            _tray.UpdateState(state == "Connected" ? TrayState.Connected : TrayState.Disconnected);
            // Back after a drop during a session: the new transport carries no session, so it is
            // activated again for the viewer's new key exchange; the drop is told now that the hub hears.
            if (state == "Connected" && _sessionId is { } sessionId)
            {
                s.ActivateSession(sessionId, requireEncryption: true, strictNoPlaintextFallback: true);
                _ = ReportHubReturnAsync();
            }
            // Automatic reconnect gave up or re-registration failed: start over.
            if (state == "Disconnected" && !_exiting && ReferenceEquals(s, _signalR)) _ = ConnectLoopAsync(s);
        };

        // ── Approval: connection requests and new controller identities ──
        s.OnConnectionApprovalRequested += async request =>
        {
            var timeout = request.ExpiresAt is { } expires ? Math.Max(1, (int)(expires - DateTime.UtcNow).TotalSeconds) : 60;
            var approved = await Task.Run(() => ApprovalDialog.ShowApproval(
                request.DisplayName ?? request.Username ?? request.ClientId,
                $"{request.IpAddress} — {request.RequestedPermission}", "", timeout));
            Log($"Connection request {request.RequestId} {(approved ? "approved" : "denied")}");
            if (s.HubConnection is not { } hub) return;
            if (approved)
                await hub.InvokeAsync("ApproveConnectionRequest", request.RequestId, request.RequestedPermission);
            else
                await hub.InvokeAsync("DenyConnectionRequest", request.RequestId, "Denied by the local user");
        };
        // SignalRService trusts the key (TrustedControllerIdentityStore) once this returns true.
        s.OnPeerVerificationRequired += request => Task.Run(() => ApprovalDialog.ShowApproval(
            "אימות זהות השולט", $"קוד אימות: {request.Sas}", request.Fingerprint));
        s.OnEncryptionStateChanged += _ => _webRtc?.RefreshCipher(s.FrameEncryptor, s.FrameDecryptor);

        // ── Session lifecycle ──
        s.OnStartStreaming += async (sessionId, clientId, policy) =>
        {
            Log($"Session {sessionId} started by {clientId}");
            // A repeated activation keeps the running session; another session replaces it.
            s.ActivateSession(sessionId, requireEncryption: true, strictNoPlaintextFallback: true);
            // A renewed grant for the running session replaces the old one; one that is not version 1,
            // has no lease or a broken digest grants nothing.
            _policy = policy.Version == SessionPolicy.CurrentVersion && policy.AgentLeaseGeneration > 0
                && policy.HasValidDigest() ? policy : null;
            if (_sessionId == sessionId) return;
            if (_sessionId is { } previous) await EndLocalSessionAsync(previous);
            _sessionId = sessionId;
            if (_webRtc != null) await _webRtc.InitializeAsync(sessionId);
            // The capture loop opens the encoder at the selected monitor's size.
            _video.ResetForNewSession();
            _sessionClock.Restart();
            _telemetry.Start(sessionId);
            _ = _telemetry.SendHardwareInfoAsync(sessionId);
            SessionBanner.Show(clientId, () => _ = DisconnectSessionAsync());
            _tray.UpdateState(TrayState.SessionActive, clientId);

            // ── Screen capture; input, clipboard, blanking and SAS are wired below and in ConnectLoopAsync ──
            await _capture.StartAsync(sessionId, s, () => _webRtc, _telemetry, _settings.Capture.FrameRate, _settings.Capture.Quality,
                () => SessionAllows(SessionCapability.View));
        };
        s.OnStopStreaming += EndLocalSessionAsync;
        s.OnSessionEnded += (sessionId, reason) =>
        {
            Log($"Session {sessionId} ended: {reason}");
            return EndLocalSessionAsync(sessionId);
        };

        // ── Screen, input, clipboard, blanking and Ctrl+Alt+Del, each as the session's policy allows ──
        s.OnMonitorSwitchRequested += (sessionId, monitorIndex) =>
        {
            if (sessionId == _sessionId && SessionAllows(SessionCapability.View)) _capture.SwitchMonitor(monitorIndex);
            return Task.CompletedTask;
        };
        s.OnInputReceived += (sessionId, command) =>
        {
            if (sessionId == _sessionId && SessionAllows(SessionCapability.Control)) Inject(command);
        };
        s.OnClipboardDataReceived += data => { if (SessionAllows(SessionCapability.ClipboardWrite)) _clipboard.SetLocal(data); };
        s.OnClipboardSettingsReceived += settings => _clipboard.Settings = settings;
        s.OnScreenBlankingChanged += enabled => _blanking.SetBlanked(enabled && SessionAllows(SessionCapability.BlankScreen));
        s.OnSecureAttentionRequested += sessionId =>
        {
            if (sessionId == _sessionId && SessionAllows(SessionCapability.SecureAttention)) SecureAttentionService.Send();
        };

        // ── Files ──
        s.OnFileTransferRequest += async (sessionId, request) =>
        {
            var response = FilesAllowed
                ? _files.HandleTransferRequest(request)
                : new FileTransferResponse { TransferId = request.TransferId, ErrorMessage = "File transfer is disabled on this computer" };
            await s.SendFileTransferResponseAsync(sessionId, response);
            if (response.Accepted && request.Direction == FileTransferDirection.Download)
                _ = SendChunksAsync(s, sessionId, request.TransferId, token => _files.ReadChunksAsync(request.TransferId, token));
        };
        s.OnFileChunkReceived += chunk => _ = _files.ReceiveChunkAsync(chunk);
        s.OnFileTransferResume += (sessionId, transferId, fromChunkIndex) =>
        {
            _ = SendChunksAsync(s, sessionId, transferId, token => _files.ReadChunksFromAsync(transferId, fromChunkIndex, token));
            return Task.CompletedTask;
        };
        s.OnBrowseDirectoryRequest += (sessionId, request) => s.SendBrowseDirectoryResponseAsync(sessionId, FilesAllowed
            ? _files.BrowseDirectory(request)
            : new BrowseDirectoryResponse { Success = false, ErrorMessage = "File transfer is disabled on this computer" });

        // ── Audio ──
        s.OnAudioDeviceRequest += sessionId => s.SendAudioDeviceListAsync(sessionId, new AudioDeviceListResponse
        {
            Devices = AudioAllowed ? _audio.GetAudioDevices() : new(),
            Settings = _audio.Settings
        });
        s.OnAudioSettingsReceived += settings =>
        {
            try
            {
                _audio.UpdateSettings(settings);
                if (settings.Enabled && !settings.IsMuted && AudioAllowed && _sessionId != null)
                {
                    if (!_audio.IsCapturing) _audio.StartCapture();
                }
                else
                {
                    _audio.StopCapture();
                }
            }
            catch (Exception ex)
            {
                Log($"Audio capture failed: {ex.Message}");
                _telemetry.ReportError(ex, "AudioSettings");
            }
        };

        // ── Video feedback ──
        s.OnFrameAckReceived += (frameNumber, clientTimestampMs) => _video.BitrateController?.RecordFrameAckByTime(frameNumber, clientTimestampMs);
        s.OnKeyFrameRequested += _video.RequestKeyFrame;
        s.OnCodecChangeRequested += (_, codec, _) => _video.ForceCodecSwitch((VideoCodec)codec);
        s.OnBandwidthCapChanged += capBps => { if (SessionAllows(SessionCapability.View)) _video.BitrateController?.SetBandwidthCap(capBps); };
        s.OnQualityPresetChanged += preset => { if (SessionAllows(SessionCapability.View)) _video.BitrateController?.ApplyPreset(QualityPresetExtensions.Parse(preset)); };

        // ── Server notices ──
        s.OnRemoteCommandRequested += (commandId, _, _) =>
            s.SendCommandResultAsync(commandId, "", RemoteCommandPolicy.DisabledReason, -1, 0);
        s.OnPasswordRotated += password => _tray.ShowNotification("QUATELOR Remote Desktop", $"New access password: {password}");
        s.OnChatMessageReceived += message => _tray.ShowNotification("QUATELOR Remote Desktop — Chat", message.Content);
    }

    private static async Task SendChunksAsync(SignalRService s, string sessionId, string transferId,
        Func<CancellationToken, IAsyncEnumerable<FileChunk>> readChunks)
    {
        var cts = _files.CreateOrReplaceSendCts(transferId);
        if (cts == null) return;
        try
        {
            await foreach (var chunk in readChunks(cts.Token))
                await s.SendFileChunkAsync(sessionId, chunk);
        }
        catch (Exception ex)
        {
            Log($"Sending file {transferId} stopped: {ex.Message}");
            _telemetry.ReportError(ex, "SendFileChunks");
        }
    }

    private static async Task ReportHubReturnAsync()
    {
        await _telemetry.SendConnectionEventAsync("HubDisconnected", ErrorSeverityLevel.Warning, "The hub connection dropped");
        await _telemetry.SendConnectionEventAsync("HubReconnected", ErrorSeverityLevel.Info);
    }

    /// <summary>Plays a viewer's input and counts what was played, by kind.</summary>
    private static void Inject(InputCommand command)
    {
        if (!_input.Inject(command)) return;
        _telemetry.RecordInputEvent(command.Type switch
        {
            InputType.MouseMove => TelemetryCollectorService.InputType.MouseMove,
            InputType.MouseDown or InputType.MouseUp => TelemetryCollectorService.InputType.MouseClick,
            InputType.MouseWheel => TelemetryCollectorService.InputType.MouseWheel,
            InputType.TextInput => TelemetryCollectorService.InputType.TextInput,
            _ => TelemetryCollectorService.InputType.Keyboard
        });
    }

    /// <summary>Tray "Disconnect Session" and the banner's ✕: ask the hub to end the session, then tear down here.</summary>
    private static async Task DisconnectSessionAsync()
    {
        if (_sessionId is not { } sessionId || _signalR is not { } s) return;
        try
        {
            if (s.HubConnection is { } hub) await hub.InvokeAsync("EndSession", sessionId);
        }
        catch (Exception ex)
        {
            Log($"EndSession failed: {ex.Message}");
            _telemetry.ReportError(ex, "EndSession");
        }
        s.DeactivateSession(sessionId);
        await EndLocalSessionAsync(sessionId);
    }

    private static async Task EndLocalSessionAsync(string sessionId)
    {
        lock (_gate)
        {
            if (_sessionId != sessionId) return;
            _sessionId = null;
        }
        // Nothing the viewer pressed stays down, and the local screen comes back.
        _input.ReleaseAll();
        await _capture.StopAsync();
        _blanking.SetBlanked(false);
        _clipboard.Settings = new();
        _audio.StopCapture();
        await _telemetry.StopAsync();
        await _files.CancelSessionTransfersAsync(sessionId);
        SessionBanner.Hide();
        _tray.UpdateState(_signalR?.IsConnected == true ? TrayState.Connected : TrayState.Disconnected);
    }

    private static async Task ShowSettingsAsync()
    {
        var previousUrl = _settings.Server.Url;
        if (!SettingsDialog.ShowSettings(_settings, _config) || _settings.Server.Url == previousUrl) return;
        Log($"Server URL changed to {_settings.Server.Url}; reconnecting");
        await DisconnectSessionAsync();
        await StopHubAsync();
        _tray.UpdateState(TrayState.Disconnected);
        await StartHubAsync();
    }
}
