using System;
using System.Collections.Concurrent;
using System.Linq;

namespace RemoteDesktop.Shared.Video
{
    /// <summary>
    /// Encoder statistics
    /// </summary>
    public class EncoderStats
    {
        public long TotalFrames { get; set; }
        public long TotalBytes { get; set; }
        public double AverageEncodeTimeMs { get; set; }
        public double AverageCompressionRatio { get; set; }
        public double CurrentBitrate { get; set; }
        public long KeyFrameCount { get; set; }
        public HardwareEncoderType HardwareEncoder { get; set; }
        public bool IsHardwareEncoding => HardwareEncoder != HardwareEncoderType.None;
    }

    /// <summary>
    /// Evidence-backed capability record for pipeline-driven encoder bitrate updates.
    /// </summary>
    /// <param name="Mode">How the backend applies a rate-control change.</param>
    /// <param name="RuntimeChangeEmitsKeyframe">Whether the backend's own runtime reconfiguration emits a keyframe that the existing keyframe metadata plumbing carries to the receiver. False means a runtime change lands as ordinary delta frames.</param>
    /// <param name="Evidence">Stable citation for the capability decision.</param>
    /// <param name="RuntimeKeyframeGuaranteed">True only when the backend forces the change on a frame the caller marks as a keyframe candidate (the encoder honors a per-frame force flag). A soft "driver usually emits an IDR on reset" observation must use false so the pipeline keeps flushing deliberately.</param>
    public sealed record EncoderBitrateCapability(
        BitrateApplyMode Mode,
        bool RuntimeChangeEmitsKeyframe,
        string Evidence,
        bool RuntimeKeyframeGuaranteed = false)
    {
        /// <summary>
        /// True when applying a change costs a keyframe session boundary, either a
        /// full rebuild or a runtime reconfiguration that emits a keyframe. Those
        /// changes must retain the pipeline's debounce so a fast-moving adaptive
        /// target cannot force an encoder rebuild/IDR burst every second.
        /// </summary>
        public bool ChangeCostsKeyframe => Mode == BitrateApplyMode.Rebuild || RuntimeChangeEmitsKeyframe;
    }

    /// <summary>
    /// Single source of truth for how a pipeline-driven target-bitrate change is
    /// applied to an open encoder. The pipeline delegates to this policy instead of
    /// hard-coding rebuild-vs-retune per call site, so every encoder branch must
    /// carry an explicit capability record.
    /// </summary>
    public static class EncoderBitrateUpdatePolicy
    {
        // Evidence locator for all capability records: FFmpeg n7.1 libavcodec sources.

        /// <summary>
        /// nvenc.c reconfig_encoder(): nvEncReconfigureEncoder with resetEncoder=1,
        /// forceIDR=1; requires NV_ENC_CAPS_SUPPORT_DYN_BITRATE_CHANGE.
        /// </summary>
        private static readonly EncoderBitrateCapability Nvenc = new(
            BitrateApplyMode.RuntimeReconfigure,
            RuntimeChangeEmitsKeyframe: true,
            Evidence: "FFmpeg 7.1 nvenc.c reconfig_encoder(): nvEncReconfigureEncoder with resetEncoder=1, forceIDR=1 (needs NV_ENC_CAPS_SUPPORT_DYN_BITRATE_CHANGE)",
            RuntimeKeyframeGuaranteed: true);

        /// <summary>
        /// qsvenc.c update_bitrate() -> MFXVideoENCODE_Reset; whether Reset emits an
        /// IDR is driver-defined, so the change is treated as keyframe-costly.
        /// </summary>
        private static readonly EncoderBitrateCapability Qsv = new(
            BitrateApplyMode.RuntimeReconfigure,
            RuntimeChangeEmitsKeyframe: true,
            Evidence: "FFmpeg 7.1 qsvenc.c update_bitrate() -> MFXVideoENCODE_Reset (IDR on reset is driver-defined; treated as keyframe-costly)");

        /// <summary>
        /// libx264.c reconfig_encoder(): x264_encoder_reconfig on bit_rate / VBV change
        /// only, no forced IDR.
        /// </summary>
        private static readonly EncoderBitrateCapability X264 = new(
            BitrateApplyMode.RuntimeReconfigure,
            RuntimeChangeEmitsKeyframe: false,
            Evidence: "FFmpeg 7.1 libx264.c reconfig_encoder(): x264_encoder_reconfig on bit_rate / VBV change, no forced IDR");

        /// <summary>
        /// libopenh264enc.c: iTargetBitrate is set only in svc_encode_init(); no
        /// runtime SetOption(ENCODER_OPTION_BITRATE) exists in the FFmpeg wrapper.
        /// </summary>
        private static readonly EncoderBitrateCapability OpenH264 = new(
            BitrateApplyMode.Rebuild,
            RuntimeChangeEmitsKeyframe: true,
            Evidence: "FFmpeg 7.1 libopenh264enc.c: iTargetBitrate set only in svc_encode_init(); no runtime SetOption(ENCODER_OPTION_BITRATE)");

        /// <summary>
        /// mfenc.c: bitrate is negotiated into output types at init only
        /// (CODECAPI_AVEncCommonMeanBitRate), no runtime property change.
        /// </summary>
        private static readonly EncoderBitrateCapability MediaFoundation = new(
            BitrateApplyMode.Rebuild,
            RuntimeChangeEmitsKeyframe: true,
            Evidence: "FFmpeg 7.1 mfenc.c: CODECAPI_AVEncCommonMeanBitRate set only during output-type negotiation at init");

        /// <summary>
        /// amfenc_h264.c: TARGET_BITRATE/PEAK_BITRATE are set at init only.
        /// </summary>
        private static readonly EncoderBitrateCapability Amf = new(
            BitrateApplyMode.Rebuild,
            RuntimeChangeEmitsKeyframe: true,
            Evidence: "FFmpeg 7.1 amfenc_h264.c: TARGET_BITRATE/PEAK_BITRATE set only in amf_encode_init_h264()");

        /// <summary>
        /// Conservative fallback: unknown backends rebuild, which is always safe.
        /// </summary>
        private static readonly EncoderBitrateCapability Unknown = new(
            BitrateApplyMode.Rebuild,
            RuntimeChangeEmitsKeyframe: true,
            Evidence: "No FFmpeg 7.1 source evidence of runtime rate reconfiguration for this encoder");

        /// <summary>
        /// Minimum relative change (fraction of the current target) required to ship
        /// a cheap runtime target-bitrate update, with the absolute floor below. A
        /// runtime reconfigure is cheap, but applying every adaptive tick anyway would
        /// churn rate control, so sub-threshold target creep keeps the existing encoder
        /// settings and is ignored until the drift is significant.
        /// </summary>
        public const double CheapMinRelativeChange = 0.10;

        /// <summary>
        /// Absolute floor (bits/sec) for the cheap-update threshold, so small target
        /// changes do not issue a runtime change at all.
        /// </summary>
        public const int CheapMinAbsoluteChangeBps = 100_000;

        /// <summary>
        /// Cheap-runtime updates must also respect a debounce window so a fast-moving
        /// adaptive target cannot turn every tick into a reconfigure.
        /// </summary>
        public const double CheapDebounceSeconds = 1.0;

        /// <summary>
        /// Resolves the capability record for an FFmpeg encoder backend name.
        /// Null or unrecognized names resolve to <c>Unknown</c> (Rebuild + keyframe).
        /// </summary>
        public static EncoderBitrateCapability ForEncoder(string ffmpegEncoderName) => (ffmpegEncoderName ?? string.Empty).ToLowerInvariant() switch
        {
            "h264_nvenc" or "hevc_nvenc" => Nvenc,
            "h264_qsv" or "hevc_qsv" => Qsv,
            "libx264" => X264,
            "libopenh264" => OpenH264,
            "h264_mf" or "hevc_mf" => MediaFoundation,
            "h264_amf" or "hevc_amf" => Amf,
            _ => Unknown
        };

        /// <summary>
        /// Whether a target-bitrate change should be applied now. Changes that cost a
        /// keyframe follow <see cref="AdaptiveBitrateController.ShouldRecreateForBitrate"/>.
        /// Cheap runtime changes (e.g. x264) are gated on the relative-change and
        /// absolute floors and on <see cref="CheapDebounceSeconds"/>.
        /// </summary>
        /// <param name="targetBitrate">Desired encoder target in bits/sec.</param>
        /// <param name="appliedBitrate">Target currently applied to the encoder.</param>
        /// <param name="secondsSinceLastApply">Seconds since the last applied change.</param>
        /// <param name="capability">Backend capability from
        /// <see cref="ForEncoder"/> or a verified cache entry.</param>
        /// <param name="isDrop">Receives true when the change lowers the target.</param>
        public static bool ShouldApply(
            int targetBitrate,
            int appliedBitrate,
            double secondsSinceLastApply,
            EncoderBitrateCapability capability,
            out bool isDrop)
        {
            // A null capability throws rather than defaulting, so every caller must resolve one
            // through ForEncoder or a cache entry first.
            ArgumentNullException.ThrowIfNull(capability);

            // Changes that cost a keyframe session boundary (rebuild, or a runtime
            // reconfiguration that emits a keyframe) keep the full debounce and
            // down-debounce treatment: these are the adaptive-controller fallback.
            if (capability.ChangeCostsKeyframe)
            {
                // Keyframe-costly changes hand off entirely to the adaptive controller, including
                // how isDrop is reported, so the cheap thresholds below never apply to them.
                return AdaptiveBitrateController.ShouldRecreateForBitrate(
                    targetBitrate,
                    appliedBitrate,
                    secondsSinceLastApply,
                    out isDrop);
            }

            // isDrop is cleared before any early return, so a rejected cheap change always reports
            // false.
            isDrop = false;
            // A zero or negative bitrate on either side means there is nothing meaningful to
            // retune, so the change is refused instead of dividing or comparing against it.
            if (targetBitrate <= 0 || appliedBitrate <= 0)
            {
                return false;
            }

            // Math.Abs of the int difference can overflow only when the two values are far apart
            // in sign, which the positive-only guard above rules out.
            int change = Math.Abs(targetBitrate - appliedBitrate);
            // Both floors must be passed. At 3,000,000 applied, a move to 3,250,000 clears the
            // 100,000 floor but not 10% (300,000), so it is skipped; at 500,000 applied, 10% is
            // only 50,000, so the 100,000 floor is the one that bites.
            if (change < CheapMinAbsoluteChangeBps)
            {
                return false;
            }

            if (change < appliedBitrate * CheapMinRelativeChange)
            {
                return false;
            }

            // isDrop is set only once the change is big enough, even if the debounce then refuses
            // it, so callers can see the direction of a pending significant change.
            isDrop = targetBitrate < appliedBitrate;
            // A debounce shorter than one second still blocks the update, and the same check runs
            // again on the next tick with the larger elapsed time.
            return secondsSinceLastApply >= CheapDebounceSeconds;
        }
    }

    /// <summary>
    /// Encoder configuration settings
    /// </summary>
    public class EncoderSettings
    {
        /// <summary>
        /// These defaults apply when settings are built directly. CreateForRemoteDesktop overrides
        /// the bitrate, GOP and profile.
        /// </summary>
        public VideoCodec Codec { get; set; } = VideoCodec.H264;
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        public int FrameRate { get; set; } = 30;
        public int Bitrate { get; set; } = 3_000_000; // 3 Mbps
        public int MinBitrate { get; set; } = 500_000;
        public int MaxBitrate { get; set; } = 10_000_000;
        public int GopSize { get; set; } = 30; // Keyframe interval
        /// <summary>
        /// A zero input size means the input matches the output size, so no scaling step is
        /// implied.
        /// </summary>
        public int InputWidth { get; set; } // 0 -> Width
        public int InputHeight { get; set; } // 0 -> Height
        public bool ZeroLatency { get; set; } = true;
        public EncoderPreset Preset { get; set; } = EncoderPreset.LowLatency;
        public bool UseIntraRefresh { get; set; }

        /// <summary>
        /// Request ultra-low-latency encoder options.
        /// </summary>
        public bool UltraLowLatencyMode { get; set; }

        /// <summary>
        /// Force a specific hardware encoder backend. <c>None</c> keeps the
        /// automatic selection.
        /// </summary>
        public HardwareEncoderType PreferredHardwareEncoder { get; set; } = HardwareEncoderType.None;

        /// <summary>
        /// Description of the GPU adapter backing the capture source; null or empty
        /// when no adapter was resolved.
        /// </summary>
        public string CaptureAdapterDescription { get; set; }

        /// <summary>
        /// H264 profile override (Baseline / High). Ignored for other codecs.
        /// </summary>
        public H264Profile Profile { get; set; }

        /// <summary>
        /// Pixel format of the captured input frames.
        /// </summary>
        public PixelFormat InputFormat { get; set; }

        /// <summary>
        /// Create settings optimized for remote desktop
        /// </summary>
        public static EncoderSettings CreateForRemoteDesktop(int width, int height, int fps = 30)
        {
            // The GOP is tied to the frame rate, so a change in fps also changes the keyframe
            // spacing in frames while keeping it at about one second.
            return new EncoderSettings
            {
                Width = width,
                Height = height,
                FrameRate = fps,
                Bitrate = CalculateRecommendedBitrate(width, height, fps),
                GopSize = fps, // Keyframe every second
                UseIntraRefresh = false,
                ZeroLatency = true,
                Preset = EncoderPreset.LowLatency,
                Profile = H264Profile.Baseline // Widest client compatibility, no B-frames
            };
        }

        private static int CalculateRecommendedBitrate(int width, int height, int fps)
        {
            // Base bitrate on resolution and framerate
            // Rule of thumb: ~0.1 bits per pixel for good quality
            double bitsPerPixel = 0.1;
            // The product is computed in int before the double multiply, so very large sizes can
            // overflow. As a worked number, 1920 x 1080 x 30 x 0.1 gives 6,220,800, inside the
            // clamp, while 1280 x 720 x 5 x 0.1 gives 460,800, which is raised to 500,000.
            int bitrate = (int)(width * height * fps * bitsPerPixel);

            // Clamp to reasonable range
            return Math.Clamp(bitrate, 500_000, 15_000_000);
        }
    }
}
