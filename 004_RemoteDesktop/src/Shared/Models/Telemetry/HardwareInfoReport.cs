using System;
using System.Collections.Generic;

namespace RemoteDesktop.Shared.Models.Telemetry;

/// <summary>
/// Full hardware and software inventory — sent once per session by the Agent
/// </summary>
public class HardwareInfoReport
{
    /// <summary>
    /// Session ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Device ID
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Timestamp of measurement (Unix milliseconds UTC)
    /// </summary>
    public long Timestamp { get; set; }

    // ========================================
    // Processor Information
    // ========================================

    /// <summary>
    /// CPU name / model
    /// </summary>
    public string? CpuName { get; set; }

    /// <summary>
    /// Number of CPU cores
    /// </summary>
    public int CpuCoreCount { get; set; }

    /// <summary>
    /// Number of logical processors (threads)
    /// </summary>
    public int CpuLogicalProcessors { get; set; }

    /// <summary>
    /// CPU clock speed in MHz
    /// </summary>
    public int? CpuClockSpeedMhz { get; set; }

    // ========================================
    // Memory Information
    // ========================================

    /// <summary>
    /// Total physical memory (MB)
    /// </summary>
    public int TotalMemoryMB { get; set; }

    /// <summary>
    /// Available physical memory (MB)
    /// </summary>
    public int AvailableMemoryMB { get; set; }

    // ========================================
    // GPU Information
    // ========================================

    /// <summary>
    /// GPU vendor (NVIDIA, AMD, Intel)
    /// </summary>
    public string? GpuVendor { get; set; }

    /// <summary>
    /// GPU model
    /// </summary>
    public string? GpuModel { get; set; }

    /// <summary>
    /// GPU memory in MB
    /// </summary>
    public int? GpuMemoryMB { get; set; }

    /// <summary>
    /// GPU driver version
    /// </summary>
    public string? GpuDriverVersion { get; set; }

    /// <summary>
    /// Available hardware encoders (NVENC, AMF, QSV, none)
    /// </summary>
    public List<string> SupportedEncoders { get; set; } = new();

    /// <summary>
    /// Selected encoder for this session
    /// </summary>
    public string? SelectedEncoder { get; set; }

    // ========================================
    // Display Information
    // ========================================

    /// <summary>
    /// Number of monitors
    /// </summary>
    public int ScreenCount { get; set; }

    /// <summary>
    /// Primary monitor resolution
    /// </summary>
    public int PrimaryScreenWidth { get; set; }
    /// <summary>
    /// Pairs with PrimaryScreenWidth; both are required ints, so 0 means the value was not filled
    /// in.
    /// </summary>
    public int PrimaryScreenHeight { get; set; }

    /// <summary>
    /// Primary monitor refresh rate (Hz)
    /// </summary>
    public int? PrimaryScreenRefreshRate { get; set; }

    /// <summary>
    /// Combined virtual screen size (multi-monitor)
    /// </summary>
    public int VirtualScreenWidth { get; set; }
    /// <summary>
    /// Spans all monitors, so it can exceed the primary size; ScreenInfo X/Y are placed on this
    /// virtual screen and may be negative.
    /// </summary>
    public int VirtualScreenHeight { get; set; }

    /// <summary>
    /// List of screens with details
    /// </summary>
    public List<ScreenInfo> Screens { get; set; } = new();

    // ========================================
    // Operating System
    // ========================================

    /// <summary>
    /// OS name (Windows, MacOS, Linux)
    /// </summary>
    public string? OperatingSystem { get; set; }

    /// <summary>
    /// OS version
    /// </summary>
    public string? OsVersion { get; set; }

    /// <summary>
    /// OS architecture (x64, x86, ARM64)
    /// </summary>
    public string? OsArchitecture { get; set; }

    /// <summary>
    /// Whether OS is Server or Client edition
    /// </summary>
    public bool IsServerOs { get; set; }

    // ========================================
    // Network Information
    // ========================================

    /// <summary>
    /// Network adapter count
    /// </summary>
    public int NetworkInterfaceCount { get; set; }

    /// <summary>
    /// Primary network bandwidth (Mbps, if detectable)
    /// </summary>
    public int? BandwidthMbps { get; set; }

    /// <summary>
    /// External IP address (if retrieved)
    /// </summary>
    public string? PublicIpAddress { get; set; }

    /// <summary>
    /// Local IP address
    /// </summary>
    public string? LocalIpAddress { get; set; }

    /// <summary>
    /// Network type (Wired, WiFi, Cellular)
    /// </summary>
    public string? NetworkType { get; set; }

    // ========================================
    // Software Versions
    // ========================================

    /// <summary>
    /// Agent software version
    /// </summary>
    public string? AgentVersion { get; set; }

    /// <summary>
    /// .NET version
    /// </summary>
    public string? DotNetVersion { get; set; }

    /// <summary>
    /// FFmpeg available (true/false)
    /// </summary>
    public bool FfmpegAvailable { get; set; }

    /// <summary>
    /// FFmpeg version (if available)
    /// </summary>
    public string? FfmpegVersion { get; set; }
}

/// <summary>
/// Individual screen/monitor information
/// </summary>
public class ScreenInfo
{
    /// <summary>
    /// Monitor index (0-based)
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Monitor name
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Resolution width
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// Resolution height
    /// </summary>
    public int Height { get; set; }

    /// <summary>
    /// X coordinate on virtual screen
    /// </summary>
    public int X { get; set; }

    /// <summary>
    /// Y coordinate on virtual screen
    /// </summary>
    public int Y { get; set; }

    /// <summary>
    /// Is this the primary monitor?
    /// </summary>
    public bool IsPrimary { get; set; }

    /// <summary>
    /// Refresh rate (Hz)
    /// </summary>
    public int? RefreshRate { get; set; }

    /// <summary>
    /// Bits per pixel (color depth)
    /// </summary>
    public int? BitsPerPixel { get; set; }
}
