using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace RemoteDesktop.Shared.Video;

public unsafe partial class FFmpegVideoEncoder
{
    /// <summary>
    /// Sets size, timing, rate control and pixel formats on the codec context, and puts the
    /// encoder's private options into opts for avcodec_open2.
    /// </summary>
    private void ConfigureCodecContext(AVCodec* codec, EncoderSettings settings, AVDictionary** opts)
    {
        int fps = Math.Max(1, settings.FrameRate);
        _codecContext->width = settings.Width;
        _codecContext->height = settings.Height;
        _codecContext->time_base = new AVRational { num = 1, den = fps };
        _codecContext->framerate = new AVRational { num = fps, den = 1 };
        _codecContext->gop_size = settings.GopSize;
        // No B-frames: every frame leaves the encoder as soon as it is encoded.
        _codecContext->max_b_frames = 0;
        _codecContext->bit_rate = settings.Bitrate;
        _codecContext->rc_max_rate = settings.Bitrate;
        // About one second of buffering, as UpdateSettings keeps it.
        _codecContext->rc_buffer_size = settings.Bitrate;
        if (settings.ZeroLatency)
            _codecContext->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;

        // A hardware encoder takes frames in its device's format; the CPU frame uploaded into it
        // is NV12, which InitializeHardwareContext and InitializeSwsContext expect.
        _codecContext->pix_fmt = _hwType switch
        {
            HardwareEncoderType.Nvenc => AVPixelFormat.AV_PIX_FMT_CUDA,
            HardwareEncoderType.QuickSync => AVPixelFormat.AV_PIX_FMT_QSV,
            HardwareEncoderType.Amf => AVPixelFormat.AV_PIX_FMT_D3D11,
            _ => AVPixelFormat.AV_PIX_FMT_YUV420P
        };
        if (_hwType != HardwareEncoderType.None)
            _codecContext->sw_pix_fmt = AVPixelFormat.AV_PIX_FMT_NV12;

        string name = Marshal.PtrToStringAnsi((IntPtr)codec->name) ?? string.Empty;
        string profile = settings.Profile switch
        {
            H264Profile.Main => "main",
            H264Profile.High => "high",
            _ => "baseline"
        };
        bool h264 = settings.Codec == VideoCodec.H264 || name.StartsWith("h264") || name is "libx264" or "libopenh264";

        if (name.Contains("nvenc"))
        {
            Set(opts, "preset", GetNvencPreset(settings.Preset));
            Set(opts, "tune", settings.UltraLowLatencyMode ? "ull" : "ll");
            Set(opts, "rc", "cbr");
            if (settings.ZeroLatency) { Set(opts, "zerolatency", "1"); Set(opts, "delay", "0"); }
            if (settings.UseIntraRefresh) Set(opts, "intra-refresh", "1");
        }
        else if (name.Contains("qsv"))
        {
            Set(opts, "preset", "veryfast");
            Set(opts, "look_ahead", "0");
            if (settings.ZeroLatency) Set(opts, "async_depth", "1");
        }
        else if (name.Contains("amf"))
        {
            Set(opts, "usage", settings.UltraLowLatencyMode ? "ultralowlatency" : "lowlatency");
            Set(opts, "rc", "cbr");
        }
        else if (name.EndsWith("_mf"))
        {
            Set(opts, "rate_control", "cbr");
            Set(opts, "scenario", "display_remoting");
        }
        else if (name == "libx264")
        {
            Set(opts, "preset", GetX264Preset(settings.Preset));
            if (settings.ZeroLatency) Set(opts, "tune", "zerolatency");
            if (settings.UseIntraRefresh) Set(opts, "intra-refresh", "1");
        }
        else if (name == "libopenh264")
        {
            Set(opts, "rc_mode", "bitrate");
            Set(opts, "allow_skip_frames", "0");
        }

        if (h264 && !name.EndsWith("_mf"))
            Set(opts, "profile", profile);
    }

    private static void Set(AVDictionary** opts, string key, string value)
        => ffmpeg.av_dict_set(opts, key, value, 0);
}
