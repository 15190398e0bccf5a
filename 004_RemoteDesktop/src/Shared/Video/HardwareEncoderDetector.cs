/*
 * Finds which GPU H.264 encoders FFmpeg can use on this machine, and maps codec and encoder
 * choices to FFmpeg encoder and decoder names. InitializeFFmpeg locates the native libraries once,
 * sets FFmpeg's root path and initializes networking; the availability checks call it themselves.
 * An encoder counts as available only when FFmpeg knows its name and a display-adapter entry in
 * the Windows registry names a matching vendor. Results per type are cached for the process
 * lifetime. Selection prefers NVENC, then Quick Sync, then AMF, unless the encoder matching the
 * capture adapter is available.
 */
using System.Runtime.Versioning;
using FFmpeg.AutoGen;
using Microsoft.Win32;

namespace RemoteDesktop.Shared.Video;

public static class HardwareEncoderDetector
{
    /// <summary>
    /// One probe result. ErrorMessage is filled only when a check throws, and IsAvailable is then
    /// false.
    /// </summary>
    public class EncoderInfo
    {
        public HardwareEncoderType Type { get; set; }

        public string Name { get; set; } = string.Empty;

        public string FFmpegName { get; set; } = string.Empty;

        public VideoCodec[] SupportedCodecs { get; set; } = Array.Empty<VideoCodec>();

        public bool IsAvailable { get; set; }

        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// GetAvailableSoftwareH264Encoder tries these in this order. The first entry is also the name
    /// returned for H.264 when no hardware type matches.
    /// </summary>
    public static readonly IReadOnlyList<string> SoftwareH264Encoders = new string[3] { "h264_mf", "libopenh264", "libx264" };

    private static readonly object _initLock = new object();

    /// <summary>
    /// Set only after the native calls succeed, under _initLock. A failed attempt therefore leaves
    /// it false and is retried on the next call.
    /// </summary>
    private static bool _ffmpegInitialized;

    /// <summary>
    /// Holds the first availability answer for each type. Nothing clears it, so it does not change
    /// while the process runs.
    /// </summary>
    private static readonly Dictionary<HardwareEncoderType, bool> _availabilityCache = new Dictionary<HardwareEncoderType, bool>();

    public static void InitializeFFmpeg()
    {
        lock (_initLock)
        {
            if (_ffmpegInitialized)
            {
                return;
            }
            try
            {
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string ffmpegDirectory = Path.Combine(baseDirectory, "ffmpeg");
                string rootPath = baseDirectory;
                bool found = false;
                // An ffmpeg subfolder of the app wins. Otherwise the candidates are tried in
                // order: the app folder, its win-x64 native folder, a sibling Agent folder and its
                // native folder, a fixed path on C:, then FFMPEG_PATH. Empty or missing entries
                // are skipped.
                if (Directory.Exists(ffmpegDirectory) && HasFFmpegDlls(ffmpegDirectory))
                {
                    rootPath = ffmpegDirectory;
                    found = true;
                }
                else
                {
                    string agentDirectory = Path.Combine(Path.GetFullPath(Path.Combine(baseDirectory, "..")), "Agent");
                    string[] candidates = new string[6]
                    {
                        baseDirectory,
                        Path.Combine(baseDirectory, "runtimes", "win-x64", "native"),
                        agentDirectory,
                        Path.Combine(agentDirectory, "runtimes", "win-x64", "native"),
                        "C:\\ffmpeg\\bin",
                        Environment.GetEnvironmentVariable("FFMPEG_PATH") ?? ""
                    };
                    foreach (string candidate in candidates.Where((string p) => !string.IsNullOrEmpty(p) && Directory.Exists(p)))
                    {
                        if (HasFFmpegDlls(candidate))
                        {
                            rootPath = candidate;
                            found = true;
                            break;
                        }
                    }
                }
                // With no match the root stays the app folder. Any exception from here on is
                // logged and rethrown as InvalidOperationException, and the initialized flag stays
                // unset.
                ffmpeg.RootPath = rootPath;
                ffmpeg.avformat_network_init();
                _ffmpegInitialized = true;
                if (found)
                {
                    Console.WriteLine("FFmpeg initialized from " + rootPath + ". Version: " + ffmpeg.av_version_info());
                }
                else
                {
                    Console.WriteLine("[WARN] FFmpeg DLLs not located in known paths (BaseDir=" + baseDirectory + "). Hardware encoders will be unavailable; will fall back to JpegFallbackEncoder. Set FFMPEG_PATH env var or place avcodec-61.dll alongside the executable.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("FFmpeg initialization failed: " + ex.Message);
                throw new InvalidOperationException("Failed to initialize FFmpeg. Ensure FFmpeg DLLs are available.", ex);
            }
        }
    }

    private static bool HasFFmpegDlls(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        // A folder counts as holding FFmpeg if it has either the versioned or the unversioned
        // avcodec library; no other library is checked.
        return File.Exists(Path.Combine(path, "avcodec-61.dll")) || File.Exists(Path.Combine(path, "avcodec.dll"));
    }

    [SupportedOSPlatform("windows")]
    public static List<EncoderInfo> DetectAvailableEncoders()
    {
        // Runs all three probes afresh on every call, neither reading nor filling the cache, and
        // lists the results in NVENC, Quick Sync, AMF order.
        InitializeFFmpeg();
        return new List<EncoderInfo> { DetectNvenc(), DetectQuickSync(), DetectAmf() };
    }

    /// <summary>
    /// Each lookup may run a probe and cache its answer; the first available type in fixed priority
    /// order wins.
    /// </summary>
    public static HardwareEncoderType GetBestAvailableEncoder()
    {
        if (IsEncoderAvailable(HardwareEncoderType.Nvenc))
        {
            return HardwareEncoderType.Nvenc;
        }
        if (IsEncoderAvailable(HardwareEncoderType.QuickSync))
        {
            return HardwareEncoderType.QuickSync;
        }
        if (IsEncoderAvailable(HardwareEncoderType.Amf))
        {
            return HardwareEncoderType.Amf;
        }
        return HardwareEncoderType.None;
    }

    /// <summary>
    /// Prefers the encoder on the GPU that captured the frames; for example, a description
    /// containing GeForce maps to NVENC. An unmatched or unavailable vendor is logged and falls
    /// back to the global priority order.
    /// </summary>
    public static HardwareEncoderType GetBestAvailableEncoderForCaptureAdapter(string? captureAdapterDescription)
    {
        if (string.IsNullOrWhiteSpace(captureAdapterDescription))
        {
            return GetBestAvailableEncoder();
        }
        HardwareEncoderType hardwareEncoderType = MatchEncoderToAdapter(captureAdapterDescription);
        if (hardwareEncoderType != HardwareEncoderType.None && IsEncoderAvailable(hardwareEncoderType))
        {
            return hardwareEncoderType;
        }
        Console.WriteLine($"[HardwareEncoder] Capture adapter '{captureAdapterDescription}' " + $"prefers {hardwareEncoderType} but it's unavailable; falling back to global priority. " + "Frames will incur a PCIe transfer if the chosen encoder lives on a different GPU.");
        return GetBestAvailableEncoder();
    }

    private static HardwareEncoderType MatchEncoderToAdapter(string adapterDescription)
    {
        // Vendors are checked as NVIDIA, then Intel, then AMD, ignoring case, and the first
        // keyword hit wins. A description naming two vendors therefore maps to the earlier one.
        if (adapterDescription.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || adapterDescription.Contains("GeForce", StringComparison.OrdinalIgnoreCase) || adapterDescription.Contains("Quadro", StringComparison.OrdinalIgnoreCase))
        {
            return HardwareEncoderType.Nvenc;
        }
        if (adapterDescription.Contains("Intel", StringComparison.OrdinalIgnoreCase) || adapterDescription.Contains("Iris", StringComparison.OrdinalIgnoreCase) || adapterDescription.Contains("UHD Graphics", StringComparison.OrdinalIgnoreCase) || adapterDescription.Contains("HD Graphics", StringComparison.OrdinalIgnoreCase) || adapterDescription.Contains("Arc(TM)", StringComparison.OrdinalIgnoreCase))
        {
            return HardwareEncoderType.QuickSync;
        }
        if (adapterDescription.Contains("AMD", StringComparison.OrdinalIgnoreCase) || adapterDescription.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
        {
            return HardwareEncoderType.Amf;
        }
        return HardwareEncoderType.None;
    }

    public static bool IsEncoderAvailable(HardwareEncoderType type)
    {
        // Off Windows the answer is always false, because the GPU checks read the Windows
        // registry; this answer is not cached.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        bool value;
        if (_availabilityCache.TryGetValue(type, out value))
        {
            return value;
        }
        InitializeFFmpeg();
        // The && skips the registry scan when FFmpeg lacks the encoder name. Any type other than
        // the three listed, such as None, is false.
        bool available = type switch
        {
            HardwareEncoderType.Nvenc => CheckEncoderExists("h264_nvenc") && CheckNvidiaGpu(),
            HardwareEncoderType.QuickSync => CheckEncoderExists("h264_qsv") && CheckIntelGpu(),
            HardwareEncoderType.Amf => CheckEncoderExists("h264_amf") && CheckAmdGpu(),
            _ => false,
        };
        _availabilityCache[type] = available;
        return available;
    }

    /// <summary>
    /// Only picks a name and does not check that FFmpeg has it. Without a hardware match, H.264
    /// gets the first software name, H.265 with None gets libx265, and AV1 gets libsvtav1. VP8 and
    /// VP9 ignore the hardware type.
    /// </summary>
    public static string GetFFmpegEncoderName(VideoCodec codec, HardwareEncoderType hwType)
    {
        return codec switch
        {
            VideoCodec.H264 => hwType switch
            {
                HardwareEncoderType.Nvenc => "h264_nvenc",
                HardwareEncoderType.QuickSync => "h264_qsv",
                HardwareEncoderType.Amf => "h264_amf",
                _ => SoftwareH264Encoders[0],
            },
            VideoCodec.H265 => hwType switch
            {
                HardwareEncoderType.Nvenc => "hevc_nvenc",
                HardwareEncoderType.QuickSync => "hevc_qsv",
                HardwareEncoderType.Amf => "hevc_amf",
                HardwareEncoderType.None => "libx265",
                _ => SoftwareH264Encoders[0],
            },
            VideoCodec.Av1 => hwType switch
            {
                HardwareEncoderType.Nvenc => "av1_nvenc",
                _ => "libsvtav1",
            },
            VideoCodec.Vp8 => "libvpx",
            VideoCodec.Vp9 => "libvpx-vp9",
            _ => SoftwareH264Encoders[0],
        };
    }

    /// <summary>
    /// Returns the first name FFmpeg recognizes, or null if none. Unlike IsEncoderAvailable, it
    /// does not call InitializeFFmpeg itself.
    /// </summary>
    public static string? GetAvailableSoftwareH264Encoder()
    {
        foreach (string softwareH264Encoder in SoftwareH264Encoders)
        {
            if (CheckEncoderExists(softwareH264Encoder))
            {
                return softwareH264Encoder;
            }
        }
        return null;
    }

    /// <summary>
    /// NVENC pairs with the cuvid decoders and Quick Sync with the qsv ones. AMF and None get the
    /// plain software decoders, and VP8, VP9 and AV1 always do.
    /// </summary>
    public static string GetFFmpegDecoderName(VideoCodec codec, HardwareEncoderType hwType = HardwareEncoderType.None)
    {
        return codec switch
        {
            VideoCodec.H264 => hwType switch
            {
                HardwareEncoderType.Nvenc => "h264_cuvid",
                HardwareEncoderType.QuickSync => "h264_qsv",
                _ => "h264",
            },
            VideoCodec.H265 => hwType switch
            {
                HardwareEncoderType.Nvenc => "hevc_cuvid",
                HardwareEncoderType.QuickSync => "hevc_qsv",
                _ => "hevc",
            },
            VideoCodec.Vp8 => "vp8",
            VideoCodec.Vp9 => "vp9",
            VideoCodec.Av1 => "av1",
            _ => "h264",
        };
    }

    [SupportedOSPlatform("windows")]
    private static EncoderInfo DetectNvenc()
    {
        EncoderInfo encoderInfo = new EncoderInfo
        {
            Type = HardwareEncoderType.Nvenc,
            Name = "NVIDIA NVENC",
            FFmpegName = "h264_nvenc",
            SupportedCodecs = new VideoCodec[3]
            {
                VideoCodec.H264,
                VideoCodec.H265,
                VideoCodec.Av1
            }
        };
        // Same two checks as IsEncoderAvailable, but the result is not cached and an exception is
        // recorded rather than thrown.
        try
        {
            encoderInfo.IsAvailable = CheckEncoderExists("h264_nvenc") && CheckNvidiaGpu();
        }
        catch (Exception ex)
        {
            encoderInfo.IsAvailable = false;
            encoderInfo.ErrorMessage = ex.Message;
        }
        return encoderInfo;
    }

    /// <summary>
    /// Mirrors DetectNvenc for Intel and lists only H.264 and H.265.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static EncoderInfo DetectQuickSync()
    {
        EncoderInfo encoderInfo = new EncoderInfo
        {
            Type = HardwareEncoderType.QuickSync,
            Name = "Intel Quick Sync",
            FFmpegName = "h264_qsv",
            SupportedCodecs = new VideoCodec[2]
            {
                VideoCodec.H264,
                VideoCodec.H265
            }
        };
        try
        {
            encoderInfo.IsAvailable = CheckEncoderExists("h264_qsv") && CheckIntelGpu();
        }
        catch (Exception ex)
        {
            encoderInfo.IsAvailable = false;
            encoderInfo.ErrorMessage = ex.Message;
        }
        return encoderInfo;
    }

    /// <summary>
    /// Mirrors DetectNvenc for AMD and lists only H.264 and H.265.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static EncoderInfo DetectAmf()
    {
        EncoderInfo encoderInfo = new EncoderInfo
        {
            Type = HardwareEncoderType.Amf,
            Name = "AMD AMF",
            FFmpegName = "h264_amf",
            SupportedCodecs = new VideoCodec[2]
            {
                VideoCodec.H264,
                VideoCodec.H265
            }
        };
        try
        {
            encoderInfo.IsAvailable = CheckEncoderExists("h264_amf") && CheckAmdGpu();
        }
        catch (Exception ex)
        {
            encoderInfo.IsAvailable = false;
            encoderInfo.ErrorMessage = ex.Message;
        }
        return encoderInfo;
    }

    private unsafe static bool CheckEncoderExists(string encoderName)
    {
        try
        {
            // A null pointer means this FFmpeg build has no encoder of that name. An exception,
            // such as a native library failing to load, also reads as absent.
            return ffmpeg.avcodec_find_encoder_by_name(encoderName) != null;
        }
        catch
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool CheckNvidiaGpu()
    {
        try
        {
            using RegistryKey? registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (registryKey == null)
            {
                return false;
            }
            string[] subKeyNames = registryKey.GetSubKeyNames();
            foreach (string subKeyName in subKeyNames)
            {
                // Only all-digit subkeys are opened; all others are skipped.
                if (!subKeyName.All(char.IsDigit))
                {
                    continue;
                }
                using RegistryKey? subKey = registryKey.OpenSubKey(subKeyName);
                if (!((subKey?.GetValue("DriverDesc")?.ToString() ?? "").Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                return true;
            }
        }
        catch
        {
        }
        // A missing key, a registry failure or no NVIDIA description all give false.
        return false;
    }

    [SupportedOSPlatform("windows")]
    private static bool CheckIntelGpu()
    {
        try
        {
            using RegistryKey? registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (registryKey == null)
            {
                return false;
            }
            string[] subKeyNames = registryKey.GetSubKeyNames();
            foreach (string subKeyName in subKeyNames)
            {
                if (!subKeyName.All(char.IsDigit))
                {
                    continue;
                }
                using RegistryKey? subKey = registryKey.OpenSubKey(subKeyName);
                string description = subKey?.GetValue("DriverDesc")?.ToString() ?? "";
                // Intel needs the vendor word together with one of Graphics, HD, UHD or Iris in
                // the description.
                if (!(description.Contains("Intel", StringComparison.OrdinalIgnoreCase) && (description.Contains("Graphics", StringComparison.OrdinalIgnoreCase) || description.Contains("HD", StringComparison.OrdinalIgnoreCase) || description.Contains("UHD", StringComparison.OrdinalIgnoreCase) || description.Contains("Iris", StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    [SupportedOSPlatform("windows")]
    private static bool CheckAmdGpu()
    {
        try
        {
            using RegistryKey? registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (registryKey == null)
            {
                return false;
            }
            string[] subKeyNames = registryKey.GetSubKeyNames();
            foreach (string subKeyName in subKeyNames)
            {
                if (!subKeyName.All(char.IsDigit))
                {
                    continue;
                }
                using RegistryKey? subKey = registryKey.OpenSubKey(subKeyName);
                string description = subKey?.GetValue("DriverDesc")?.ToString() ?? "";
                // A description containing either AMD or Radeon counts as an AMD GPU.
                if (!description.Contains("AMD", StringComparison.OrdinalIgnoreCase) && !description.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                return true;
            }
        }
        catch
        {
        }
        return false;
    }
}
