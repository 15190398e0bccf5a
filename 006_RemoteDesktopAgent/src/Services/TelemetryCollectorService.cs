/*
 * Gathers performance, input, error, configuration and hardware telemetry for a remote desktop
 * session and pushes it to a SignalR hub with calls such as SendTelemetryBatch and SendInputStats.
 * Frame metrics and error reports queue in lists, and input events fold into a counter object; one
 * lock guards all three. Two timers created in Start flush frame metrics every five seconds and
 * input stats every sixty. A full batch of ten frames, or any new error, also starts a background
 * flush. Each send snapshots and clears its shared state under the lock, then sends only if the
 * hub connection it reads is connected.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Agent.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Shared.Models.Telemetry;
using RemoteDesktop.Shared.Video;

/// <summary>
/// Collects and sends telemetry data to server for analytics
/// </summary>
public class TelemetryCollectorService
{
    /// <summary>
    /// The connection is read through this delegate at every send rather than stored once, so a
    /// connection that is replaced or reconnected later is picked up. The accessor may return null,
    /// and every send treats that like a disconnected hub.
    /// </summary>
    private readonly Func<HubConnection?> _hubConnectionAccessor;
    private readonly string _agentId;

    // Batching
    private readonly object _metricsLock = new();
    /// <summary>
    /// Frame metrics wait here until a flush copies and clears the list under _metricsLock, and the
    /// same lock also guards _pendingErrors and _inputStats.
    /// </summary>
    private readonly List<AgentPerformanceMetrics> _pendingMetrics = new();
    private readonly List<ErrorReport> _pendingErrors = new();
    /// <summary>
    /// _frameNumber keeps counting for the whole session and numbers each metric. _frameCount is
    /// reset every second and only feeds the FPS calculation.
    /// </summary>
    private int _frameNumber;
    /// <summary>
    /// When the pending list reaches this many entries, a flush starts at once instead of waiting
    /// for the five-second timer.
    /// </summary>
    private const int MetricsBatchSize = 10;
    private const int MetricsSendIntervalMs = 5000;
    private Timer? _sendTimer;
    private string? _currentSessionId;

    // Performance tracking
    private readonly Stopwatch _fpsStopwatch = new();
    private int _frameCount;
    /// <summary>
    /// The last computed rate is kept and stamped on every frame until the next one-second window
    /// closes. It stays zero until the first window has elapsed.
    /// </summary>
    private decimal _currentFps;

    // Input stats - accumulate for periodic reporting
    private InputStatsAccumulator _inputStats = new();
    /// <summary>
    /// The start of the current input window. SendInputStatsAsync uses it to report the window's
    /// start time and duration, then resets it.
    /// </summary>
    private DateTime _inputStatsWindowStart = DateTime.UtcNow;
    private Timer? _inputStatsTimer;
    private const int InputStatsIntervalSeconds = 60;

    // Telemetry enabled flag
    private bool _isEnabled = true;

    /// <summary>
    /// A mutable set of counters for one input window. SendInputStatsAsync swaps in a fresh
    /// instance rather than zeroing fields, so the old instance can be read outside the lock.
    /// </summary>
    private class InputStatsAccumulator
    {
        public int KeyboardCount;
        public int MouseMoveCount;
        public int MouseClickCount;
        public int MouseWheelCount;
        public int TextInputCount;
        public int TotalCommands;
        public int DroppedCount;
        public int RateLimitedCount;
        public int DuplicatesFiltered;
        public int LatencySum;
        public int LatencyCount;
        public int MaxLatency;
        /// <summary>
        /// Holds the default 0 until the first latency sample arrives; RecordInputEvent overwrites
        /// it on the first sample, so 0 is never kept as a false minimum.
        /// </summary>
        public int MinLatency;
    }

    public enum InputType
    {
        Keyboard,
        MouseMove,
        MouseClick,
        MouseWheel,
        TextInput
    }

    /// <summary>
    /// Wraps a fixed connection in a delegate, so both constructors share the same accessor-based
    /// send path.
    /// </summary>
    public TelemetryCollectorService(HubConnection hubConnection, string agentId)
        : this(() => hubConnection, agentId)
    {
    }

    public TelemetryCollectorService(Func<HubConnection?> hubConnectionAccessor, string agentId)
    {
        _hubConnectionAccessor = hubConnectionAccessor;
        _agentId = agentId;
        // Starts timing at construction; Start restarts it so the first FPS window lines up with
        // the session.
        _fpsStopwatch.Start();
    }

    /// <summary>
    /// Start collecting telemetry for a session
    /// </summary>
    public void Start(string sessionId)
    {
        // Every counter and the input window are reset here, so a new session does not carry over
        // frames, FPS samples or input counts from the previous one.
        _currentSessionId = sessionId;
        _frameNumber = 0;
        _frameCount = 0;
        _fpsStopwatch.Restart();
        _inputStats = new InputStatsAccumulator();
        _inputStatsWindowStart = DateTime.UtcNow;

        // Start periodic send timer
        _sendTimer = new Timer(async _ => await SendPendingMetricsAsync(),
            null, MetricsSendIntervalMs, MetricsSendIntervalMs);

        // Start input stats reporting timer
        _inputStatsTimer = new Timer(async _ => await SendInputStatsAsync(),
            null, InputStatsIntervalSeconds * 1000, InputStatsIntervalSeconds * 1000);

        // Both timers use their period as the first due time, so the first metrics flush happens
        // after five seconds and the first input report after sixty.
        Program.Log($"Telemetry collection started for session {sessionId}");
    }

    /// <summary>
    /// Stop collecting telemetry
    /// </summary>
    public async Task StopAsync()
    {
        // The timers are disposed before the final flush, so no timer callback is started after
        // this point to race the flush below.
        _sendTimer?.Dispose();
        _inputStatsTimer?.Dispose();
        _sendTimer = null;
        _inputStatsTimer = null;

        // Send any remaining data
        await SendPendingMetricsAsync();
        // Both flushes need a non-empty session id to send, which is why the id is cleared only
        // after they finish.
        await SendInputStatsAsync();

        _currentSessionId = null;
        Program.Log("Telemetry collection stopped");
    }

    /// <summary>
    /// Record frame capture and encode metrics
    /// </summary>
    public void RecordFrameMetrics(
        int captureTimeMs,
        int encodeTimeMs,
        int frameSizeBytes,
        int width,
        int height,
        string encoderType,
        bool hardwareEncoder,
        string? hwEncoderName,
        bool isKeyFrame,
        int bitrateKbps,
        long? rtpFramesSent = null,
        bool? rtpVideoActive = null,
        long? pliCount = null,
        long? firCount = null,
        long? nackCount = null,
        long? droppedFrameCount = null,
        long? dropOldestEvictionCount = null)
    {
        // Frames recorded before Start or after StopAsync are dropped entirely and do not advance
        // the frame or FPS counters.
        if (!_isEnabled || string.IsNullOrEmpty(_currentSessionId)) return;

        _frameCount++;

        // Calculate FPS every second
        if (_fpsStopwatch.ElapsedMilliseconds >= 1000)
        {
            // Counts frames over the real elapsed time, not a fixed second. For example, 45 frames
            // seen by the time 1500 ms have passed gives 45 * 1000 / 1500 = 30 fps. The frame that
            // crosses the threshold is included in the count.
            _currentFps = (decimal)_frameCount * 1000 / _fpsStopwatch.ElapsedMilliseconds;
            _frameCount = 0;
            _fpsStopwatch.Restart();
        }

        _frameNumber++;

        var metrics = new AgentPerformanceMetrics
        {
            SessionId = _currentSessionId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            FrameNumber = _frameNumber,
            CaptureTimeMs = captureTimeMs,
            EncodeTimeMs = encodeTimeMs,
            FrameSizeBytes = frameSizeBytes,
            CurrentFps = _currentFps,
            BitrateKbps = bitrateKbps,
            ResolutionWidth = width,
            ResolutionHeight = height,
            EncoderType = encoderType,
            HardwareEncoderUsed = hardwareEncoder,
            HardwareEncoderName = hwEncoderName,
            IsKeyFrame = isKeyFrame,
            RtpFramesSent = rtpFramesSent,
            RtpVideoActive = rtpVideoActive,
            PliCount = pliCount,
            FirCount = firCount,
            NackCount = nackCount,
            DroppedFrameCount = droppedFrameCount,
            DropOldestEvictionCount = dropOldestEvictionCount
        };

        lock (_metricsLock)
        {
            // The add happens under the lock that the flush uses for copy-and-clear, so no metric
            // is lost between being copied and the list being cleared.
            _pendingMetrics.Add(metrics);

            // Send batch if full
            if (_pendingMetrics.Count >= MetricsBatchSize)
            {
                // Runs in the background so the capture path never waits on the network. If
                // several frames arrive before the flush runs, extra flushes may start, and any
                // flush that finds the list empty returns at once.
                _ = Task.Run(SendPendingMetricsAsync);
            }
        }
    }

    /// <summary>
    /// Record input event received
    /// </summary>
    public void RecordInputEvent(InputType inputType, int? latencyMs = null)
    {
        // No session or enabled check is made here, so input counts still build up between
        // sessions and go out with the next flush that has a session id.
        lock (_metricsLock)
        {
            // TotalCommands goes up for every call, even for an InputType value that no case
            // matches.
            _inputStats.TotalCommands++;
            switch (inputType)
            {
                case InputType.Keyboard:
                    _inputStats.KeyboardCount++;
                    break;
                case InputType.MouseMove:
                    _inputStats.MouseMoveCount++;
                    break;
                case InputType.MouseClick:
                    _inputStats.MouseClickCount++;
                    break;
                case InputType.MouseWheel:
                    _inputStats.MouseWheelCount++;
                    break;
                case InputType.TextInput:
                    _inputStats.TextInputCount++;
                    break;
            }

            // Example: latencies 20, 5 and 12 give a sum of 37, a count of 3, a max of 20 and a
            // min of 5. The report's average is then 37 / 3 = 12, because integer division
            // truncates.
            if (latencyMs.HasValue)
            {
                _inputStats.LatencySum += latencyMs.Value;
                _inputStats.LatencyCount++;
                if (latencyMs.Value > _inputStats.MaxLatency)
                    _inputStats.MaxLatency = latencyMs.Value;
                // The LatencyCount == 1 test lets the first sample set the minimum even though
                // MinLatency starts at 0.
                if (_inputStats.LatencyCount == 1 || latencyMs.Value < _inputStats.MinLatency)
                    _inputStats.MinLatency = latencyMs.Value;
            }
        }
    }

    /// <summary>
    /// Record an input drop. Rate-limited drops split into their own counter
    /// so the stats report separates "server flooded us" from real errors
    /// (closed system, queue full). Caller tells us which limiter tripped.
    /// </summary>
    public void RecordDroppedInput(bool rateLimited)
    {
        lock (_metricsLock)
        {
            if (rateLimited)
                _inputStats.RateLimitedCount++;
            else
                _inputStats.DroppedCount++;
        }
    }

    /// <summary>
    /// Record input commands collapsed by the mouse-move coalescing logic in
    /// InputSimulatorService, kept apart from real failures.
    /// </summary>
    public void RecordDuplicateFiltered()
    {
        lock (_metricsLock)
        {
            _inputStats.DuplicatesFiltered++;
        }
    }

    /// <summary>
    /// Report an error/exception
    /// </summary>
    public void ReportError(Exception ex, string method, bool recovered = false)
    {
        // Unlike frame metrics, errors are recorded even with no active session; SessionId is then
        // sent as an empty string.
        if (!_isEnabled) return;

        // Message is cut to 1000 characters and StackTrace to 4000. Only the inner exception's
        // message is kept, not its type or stack.
        var report = new ErrorReport
        {
            SessionId = _currentSessionId ?? string.Empty,
            DeviceId = _agentId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ErrorType = ex.GetType().Name,
            Message = ex.Message?.Length > 1000 ? ex.Message.Substring(0, 1000) : ex.Message,
            StackTrace = ex.StackTrace?.Length > 4000 ? ex.StackTrace.Substring(0, 4000) : ex.StackTrace,
            InnerException = ex.InnerException?.Message,
            Component = "Agent",
            Method = method,
            IsRecovered = recovered,
            Severity = DetermineSeverity(ex)
        };

        lock (_metricsLock)
        {
            _pendingErrors.Add(report);
        }

        // Each report starts its own background flush. A flush that finds the queue already
        // emptied by another returns without sending.
        _ = Task.Run(SendPendingErrorsAsync);
    }

    /// <summary>
    /// Send hardware info at session start
    /// </summary>
    public async Task SendHardwareInfoAsync(string sessionId)
    {
        // Failures are only logged, so a hub error here never reaches the session start-up code
        // that calls this method.
        try
        {
            var report = CollectHardwareInfo(sessionId);
            var conn = _hubConnectionAccessor();
            // If the hub is not connected the report is collected but silently not sent, and
            // nothing retries it.
            if (conn?.State == HubConnectionState.Connected)
            {
                await conn.InvokeAsync("SendHardwareInfo", report);
                Program.Log("Hardware info sent to server");
            }
        }
        catch (Exception ex)
        {
            Program.Log($"Failed to send hardware info: {ex.Message}");
        }
    }

    /// <summary>
    /// Send agent configuration snapshot at session start
    /// </summary>
    public async Task SendConfigurationAsync(
        string sessionId,
        int frameRate,
        int quality,
        string codec,
        string encoderPreset,
        bool hwAccel,
        string? hwEncoder,
        int monitorIndex,
        string resolution,
        string captureMethod)
    {
        try
        {
            // AgentVersion, EncryptionEnabled and P2PEnabled are fixed values here, not read from
            // the running configuration.
            var report = new ConfigurationReport
            {
                SessionId = sessionId,
                DeviceId = _agentId,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                FrameRate = frameRate,
                Quality = quality,
                Codec = codec,
                EncoderPreset = encoderPreset,
                HardwareAccelerationEnabled = hwAccel,
                PreferredHardwareEncoder = hwEncoder,
                MonitorIndex = monitorIndex,
                ScreenResolution = resolution,
                CaptureMethod = captureMethod,
                AgentVersion = "2.1.9",
                EncryptionEnabled = true,
                P2PEnabled = true
            };

            var conn = _hubConnectionAccessor();
            if (conn?.State == HubConnectionState.Connected)
            {
                await conn.InvokeAsync("SendConfigurationSnapshot", report);
                Program.Log("Configuration snapshot sent to server");
            }
        }
        catch (Exception ex)
        {
            Program.Log($"Failed to send configuration: {ex.Message}");
        }
    }

    /// <summary>
    /// Send a connection event (disconnect, reconnect, quality change, etc.)
    /// </summary>
    public async Task SendConnectionEventAsync(string eventType, ErrorSeverityLevel severity, string? reason = null)
    {
        // Returns without sending when no session is active, so events raised after StopAsync are
        // not reported.
        if (string.IsNullOrEmpty(_currentSessionId)) return;

        try
        {
            var report = new ConnectionEventReport
            {
                SessionId = _currentSessionId,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                EventType = eventType,
                Severity = severity,
                Reason = reason,
                Component = "Agent"
            };

            var conn = _hubConnectionAccessor();
            if (conn?.State == HubConnectionState.Connected)
            {
                await conn.InvokeAsync("SendConnectionEvent", report);
            }
        }
        catch (Exception ex)
        {
            Program.Log($"Failed to send connection event: {ex.Message}");
        }
    }

    private async Task SendPendingMetricsAsync()
    {
        List<AgentPerformanceMetrics> toSend;

        // The copy-and-clear happens under the lock, and the network call happens outside it, so
        // recording threads are never blocked by a slow hub.
        lock (_metricsLock)
        {
            if (_pendingMetrics.Count == 0) return;
            toSend = new List<AgentPerformanceMetrics>(_pendingMetrics);
            _pendingMetrics.Clear();
        }

        try
        {
            var conn = _hubConnectionAccessor();
            // The batch has already been taken from the queue, so when the hub is disconnected or
            // the session id is cleared, these metrics are discarded rather than put back.
            if (conn?.State == HubConnectionState.Connected && !string.IsNullOrEmpty(_currentSessionId))
            {
                var batch = new TelemetryBatch
                {
                    SessionId = _currentSessionId,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Component = "Agent",
                    AgentMetrics = toSend
                };

                await conn.InvokeAsync("SendTelemetryBatch", batch);
            }
        }
        catch (Exception ex)
        {
            Program.Log($"Failed to send metrics batch: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends the queued error reports, which ReportError adds and triggers.
    /// </summary>
    private async Task SendPendingErrorsAsync()
    {
        List<ErrorReport> toSend;

        lock (_metricsLock)
        {
            if (_pendingErrors.Count == 0) return;
            toSend = new List<ErrorReport>(_pendingErrors);
            _pendingErrors.Clear();
        }

        try
        {
            var conn = _hubConnectionAccessor();
            if (conn?.State == HubConnectionState.Connected)
            {
                // Reports go one call each, in queue order. If one call throws, the rest of this
                // snapshot is not sent and only the failure is logged.
                foreach (var error in toSend)
                {
                    await conn.InvokeAsync("SendErrorReport", error);
                }
            }
        }
        catch (Exception ex)
        {
            Program.Log($"Failed to send error reports: {ex.Message}");
        }
    }

    private async Task SendInputStatsAsync()
    {
        InputStatsAccumulator stats;
        DateTime windowStart;

        lock (_metricsLock)
        {
            // An empty window is not reported and its start time is left unchanged, so the next
            // report's window covers the quiet period too.
            if (_inputStats.TotalCommands == 0) return;

            // Swapping references under the lock lets the old accumulator be read after the lock
            // is released while new events go into the fresh instance.
            stats = _inputStats;
            windowStart = _inputStatsWindowStart;
            _inputStats = new InputStatsAccumulator();
            _inputStatsWindowStart = DateTime.UtcNow;
        }

        // Rounds to whole seconds with a floor of 1, so a 59.6 s window reports 60 and a 0.3 s
        // window reports 1 instead of dividing by zero.
        var elapsedSeconds = Math.Max(1, (int)Math.Round((DateTime.UtcNow - windowStart).TotalSeconds));

        try
        {
            var conn = _hubConnectionAccessor();
            if (conn?.State == HubConnectionState.Connected && !string.IsNullOrEmpty(_currentSessionId))
            {
                // The stats are skipped when no session id is set, which is why StopAsync clears
                // the id only after this flush.
                var report = new InputStatsReport
                {
                    SessionId = _currentSessionId,
                    WindowStartTimestamp = new DateTimeOffset(windowStart).ToUnixTimeMilliseconds(),
                    WindowDurationSeconds = elapsedSeconds,
                    KeyboardEventCount = stats.KeyboardCount,
                    MouseMoveCount = stats.MouseMoveCount,
                    MouseClickCount = stats.MouseClickCount,
                    MouseWheelCount = stats.MouseWheelCount,
                    TextInputCount = stats.TextInputCount,
                    AverageLatencyMs = stats.LatencyCount > 0 ? stats.LatencySum / stats.LatencyCount : null,
                    MaxLatencyMs = stats.MaxLatency > 0 ? stats.MaxLatency : null,
                    MinLatencyMs = stats.LatencyCount > 0 ? stats.MinLatency : null,
                    DroppedInputCount = stats.DroppedCount,
                    RateLimitedCount = stats.RateLimitedCount,
                    DuplicatesFiltered = stats.DuplicatesFiltered,
                    TotalInputCommands = stats.TotalCommands,
                    InputRatePerSecond = (decimal)stats.TotalCommands / elapsedSeconds
                };

                await conn.InvokeAsync("SendInputStats", report);
            }
        }
        catch (Exception ex)
        {
            Program.Log($"Failed to send input stats: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the hardware report in sections. The CPU, GPU and encoder sections each have their
    /// own try, so a failure there skips only that section. Any other failure stops collection at
    /// that point, and the partly filled report is still returned.
    /// </summary>
    private HardwareInfoReport CollectHardwareInfo(string sessionId)
    {
        var report = new HardwareInfoReport
        {
            SessionId = sessionId,
            DeviceId = _agentId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            AgentVersion = "2.1.9",
            DotNetVersion = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            OsArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()
        };

        try
        {
            report.OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            report.OsVersion = Environment.OSVersion.VersionString;

            // CPU info
            report.CpuLogicalProcessors = Environment.ProcessorCount;
            try
            {
                // Avoid SDK targeting pack dependency - use Registry to get CPU info on Windows
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    if (key != null)
                    {
                        // Reads the name and clock speed of the first processor entry. A missing
                        // clock value becomes 0 rather than throwing.
                        report.CpuName = key.GetValue("ProcessorNameString")?.ToString()?.Trim();
                        report.CpuClockSpeedMhz = Convert.ToInt32(key.GetValue("~MHz") ?? 0);
                    }
                    // Set whether or not the registry key exists, because it is derived only from
                    // the logical count. For example, 8 logical processors give 4 cores, and 1
                    // gives max(1, 0) = 1.
                    report.CpuCoreCount = Math.Max(1, report.CpuLogicalProcessors / 2); // Estimate: logical / 2 for hyperthreading
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Telemetry] CPU info collection failed: {ex.Message}");
            }

            // Memory info
            var gcMemoryInfo = GC.GetGCMemoryInfo();
            // Converts bytes to MB by dividing by 1024 twice, so 17,179,869,184 bytes becomes
            // 16384. Available memory is the total minus the current memory load, from the same GC
            // snapshot.
            report.TotalMemoryMB = (int)(gcMemoryInfo.TotalAvailableMemoryBytes / 1024 / 1024);
            report.AvailableMemoryMB = (int)((gcMemoryInfo.TotalAvailableMemoryBytes - gcMemoryInfo.MemoryLoadBytes) / 1024 / 1024);

            // GPU info (first display adapter entry in the registry)
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000"))
                {
                    if (key != null)
                    {
                        // Only the first adapter subkey is read. If it is missing, the GPU fields
                        // stay null, and DetermineGpuVendor then returns null.
                        report.GpuModel = key.GetValue("DriverDesc")?.ToString();
                        report.GpuDriverVersion = key.GetValue("DriverVersion")?.ToString();
                        report.GpuVendor = DetermineGpuVendor(report.GpuModel);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Telemetry] GPU info collection failed: {ex.Message}");
            }

            // Screen info
            var screens = System.Windows.Forms.Screen.AllScreens;
            // The screen count, the primary bounds, the virtual desktop size and the per-screen
            // list all come from Windows Forms. The index in the per-screen list is the order of
            // AllScreens, not a display number.
            report.ScreenCount = screens.Length;
            var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen;
            if (primaryScreen != null)
            {
                report.PrimaryScreenWidth = primaryScreen.Bounds.Width;
                report.PrimaryScreenHeight = primaryScreen.Bounds.Height;
            }

            var virtualScreen = System.Windows.Forms.SystemInformation.VirtualScreen;
            report.VirtualScreenWidth = virtualScreen.Width;
            report.VirtualScreenHeight = virtualScreen.Height;

            report.Screens = screens.Select((s, i) => new ScreenInfo
            {
                Index = i,
                Name = s.DeviceName,
                Width = s.Bounds.Width,
                Height = s.Bounds.Height,
                X = s.Bounds.X,
                Y = s.Bounds.Y,
                IsPrimary = s.Primary,
                BitsPerPixel = s.BitsPerPixel
            }).ToList();

            // Supported encoders
            report.SupportedEncoders = new List<string>();
            try
            {
                var encoders = HardwareEncoderDetector.DetectAvailableEncoders();
                // Only available encoders are listed. SelectedEncoder is the first available one
                // in the order the detector returns.
                report.SupportedEncoders.AddRange(encoders.Where(e => e.IsAvailable).Select(e => e.Type.ToString()));
                var selectedEncoder = encoders.FirstOrDefault(e => e.IsAvailable);
                if (selectedEncoder != null)
                {
                    report.SelectedEncoder = selectedEncoder.Type.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Telemetry] Encoder detection failed: {ex.Message}");
            }
            // The flag is true exactly when at least one encoder was listed as available, so it is
            // also false if detection threw.
            report.FfmpegAvailable = report.SupportedEncoders.Count > 0;

            // Network info
            var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .ToList();

            // This count includes the loopback adapter if it is up. Only the pick of the primary
            // interface below skips loopback.
            report.NetworkInterfaceCount = networkInterfaces.Count;

            // The primary interface is the first non-loopback interface that is up, in enumeration
            // order, and only its first IPv4 address is reported.
            var primaryInterface = networkInterfaces.FirstOrDefault(n =>
                n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback);

            if (primaryInterface != null)
            {
                report.NetworkType = primaryInterface.NetworkInterfaceType.ToString();
                var ipAddress = primaryInterface.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                report.LocalIpAddress = ipAddress?.Address.ToString();
            }
        }
        catch (Exception ex)
        {
            Program.Log($"Error collecting hardware info: {ex.Message}");
        }

        return report;
    }

    /// <summary>
    /// Matches upper-case substrings, checking NVIDIA names first, then AMD, then Intel. A null or
    /// empty model gives null, and a name that matches none gives "Unknown".
    /// </summary>
    private static string? DetermineGpuVendor(string? gpuModel)
    {
        if (string.IsNullOrEmpty(gpuModel)) return null;

        var model = gpuModel.ToUpperInvariant();
        if (model.Contains("NVIDIA") || model.Contains("GEFORCE") || model.Contains("QUADRO"))
            return "NVIDIA";
        if (model.Contains("AMD") || model.Contains("RADEON"))
            return "AMD";
        if (model.Contains("INTEL"))
            return "Intel";

        return "Unknown";
    }

    /// <summary>
    /// Switch arms are tested in order and match derived types too. So ArgumentNullException is a
    /// Warning, TaskCanceledException is Info, and ObjectDisposedException, which derives from
    /// InvalidOperationException, is a Warning.
    /// </summary>
    private static ErrorSeverityLevel DetermineSeverity(Exception ex)
    {
        return ex switch
        {
            InvalidOperationException => ErrorSeverityLevel.Warning,
            ArgumentException => ErrorSeverityLevel.Warning,
            TimeoutException => ErrorSeverityLevel.Warning,
            OperationCanceledException => ErrorSeverityLevel.Info,
            _ => ErrorSeverityLevel.Error
        };
    }
}
