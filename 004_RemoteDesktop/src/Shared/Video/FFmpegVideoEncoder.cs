/*
 * Wraps an FFmpeg encoder behind IVideoEncoder. Initialize picks a hardware or software encoder,
 * opens it, and allocates a reusable CPU frame, an optional GPU frame, a packet and a scaler; if
 * hardware setup or opening fails it falls back to software once. Each EncodeFrame call converts
 * one packed RGB image into the CPU frame, uploads it when hardware is active, sends it, and takes
 * back at most one packet. Flush drains the packets the encoder still holds, and Dispose releases
 * the native objects. UpdateSettings changes bitrate in place only when the capability policy
 * allows it, and for NVENC it arms a check on the next packet that can revoke that permission.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace RemoteDesktop.Shared.Video;

/// <summary>
/// FFmpeg-based video encoder with hardware acceleration support
/// </summary>
public unsafe partial class FFmpegVideoEncoder : IVideoEncoder
{
    /// <summary>
    /// These are native FFmpeg objects owned by this instance. Each starts null and is freed and
    /// nulled by Cleanup or CleanupPartial, so those methods can run after any partial setup.
    /// </summary>
    private AVCodecContext* _codecContext;
    private AVFrame* _frame;
    /// <summary>
    /// This is allocated only when a hardware encoder runs with a frames context, and EncodeFrame
    /// refills it from that pool for every frame.
    /// </summary>
    private AVFrame* _hwFrame;
    private AVPacket* _packet;
    private SwsContext* _swsContext;
    private AVBufferRef* _hwDeviceContext;
    
    /// <summary>
    /// It is restarted at the start of each pointer-overload encode, so EncodeTimeMs covers
    /// conversion, upload, send and receive for that call.
    /// </summary>
    private readonly Stopwatch _encodeTimer = new();
    private EncoderSettings _settings = new();
    private readonly EncoderStats _stats = new();
    /// <summary>
    /// It serializes updates to the running totals in _stats.
    /// </summary>
    private readonly object _statsLock = new();
    
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Counts submitted frames and serves as each frame's pts. Reset sets it back to 0.
    /// </summary>
    private int _frameNumber;
    private string _encoderName = "Unknown";
    private HardwareEncoderType _hwType;

    /// <summary>
    /// The FFmpeg encoder currently in use. Set by <see cref="Initialize"/>; when no
    /// hardware encoder is found this reports the selected software encoder.
    /// "Unknown" before <see cref="Initialize"/> is called.
    /// </summary>
    public string EncoderName => _encoderName;
    public HardwareEncoderType HardwareType => _hwType;
    public VideoCodec Codec => _settings.Codec;
    public bool IsInitialized => _initialized;
    public EncoderSettings Settings => _settings;
    public EncoderStats Stats => _stats;

    /// <summary>
    /// How this encoder applies a runtime bitrate change. If encoding later shows
    /// the bitrate change wasn't honored, this flips to
    /// <see cref="BitrateApplyMode.Rebuild"/> with
    /// <see cref="EncoderBitrateCapability.RuntimeChangeEmitsKeyframe"/> true.
    /// </summary>
    public EncoderBitrateCapability BitrateCapability
    {
        get
        {
            // Until runtime evidence rejects the runtime path, this returns the policy chosen for
            // the encoder name at Initialize unchanged.
            if (!_runtimeBitrateRejected)
                return _bitrateCapability;

            // Returns a modified copy and leaves _bitrateCapability untouched. Because
            // UpdateSettings reads this property, every later runtime request returns false.
            return _bitrateCapability with
            {
                Mode = BitrateApplyMode.Rebuild,
                RuntimeChangeEmitsKeyframe = true,
                Evidence = "Runtime reconfigure produced no IDR on this device; falling back to rebuild. " + _bitrateCapability.Evidence
            };
        }
    }

    /// <summary>
    /// Set (once) when the encoder backend runtime bitrate reconfigure proved
    /// unreliable via runtime frame evidence.
    /// </summary>
    public bool RuntimeBitrateRejected => _runtimeBitrateRejected;
    /// <summary>
    /// Once set, nothing in this class clears it for the life of the instance.
    /// </summary>
    private bool _runtimeBitrateRejected;

    /// <summary>
    /// A one-shot flag set by UpdateSettings. The next EncodeFrame consumes it and records that
    /// frame's pts in _verifyRuntimeBitratePts.
    /// </summary>
    private bool _verifyRuntimeBitrateArmed;
    /// <summary>
    /// The bitrate that CheckRuntimeBitrateApplied restores if the check fails.
    /// </summary>
    private int _bitrateBeforeRuntimeUpdate;
    private EncoderBitrateCapability _bitrateCapability = EncoderBitrateUpdatePolicy.ForEncoder(null);
    /// <summary>
    /// The pts of the frame whose packet must be a keyframe; -1 means no check is pending.
    /// </summary>
    private long _verifyRuntimeBitratePts = -1;

    /// <summary>
    /// True only while InitializeSoftwareFallback's nested Initialize call runs. It makes that call
    /// skip hardware selection and blocks a second fallback.
    /// </summary>
    private bool _inSoftwareFallback;

    public bool Initialize(EncoderSettings settings)
    {
        // Initialize must not run over live native objects. A failed attempt goes through Cleanup,
        // which clears _initialized, so another call is then allowed.
        if (_initialized)
            throw new InvalidOperationException("Encoder already initialized. Call Reset() first.");

        _settings = settings;

        try
        {
            // Find suitable encoder
            HardwareEncoderDetector.InitializeFFmpeg();

            // The hardware type is chosen in this order: None inside the fallback, then an
            // explicit preference, then the detector's choice for the capture adapter description.
            if (_inSoftwareFallback)
            {
                // Already falling back to software; no hardware adapter to match against.
                _hwType = HardwareEncoderType.None;
            }
            else if (settings.PreferredHardwareEncoder != HardwareEncoderType.None)
            {
                _hwType = settings.PreferredHardwareEncoder;
            }
            else
            {
                // Pick the encoder that matches the GPU being captured.
                _hwType = HardwareEncoderDetector.GetBestAvailableEncoderForCaptureAdapter(settings.CaptureAdapterDescription);
            }

            // The detector maps codec plus hardware type to an FFmpeg encoder name. If that
            // encoder is absent from the FFmpeg build, the lookup below returns null.
            string encoderName = HardwareEncoderDetector.GetFFmpegEncoderName(settings.Codec, _hwType);
            _encoderName = encoderName;

            Console.WriteLine($"Initializing encoder: {encoderName} (Hardware: {_hwType})");

            AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name(encoderName);
            // The software fallback is an H.264 encoder even when settings.Codec asks for HEVC,
            // so it sets Codec to H.264 and emitted frames report what they hold.
            if (codec == null)
            {
                // Try software fallback
                string? softwareCodec = HardwareEncoderDetector.GetAvailableSoftwareH264Encoder();
                Console.WriteLine("Encoder " + encoderName + " not found, falling back to " + (softwareCodec ?? "(none)"));
                // When no software H.264 encoder exists, codec stays null and the throw below ends
                // initialization.
                if (softwareCodec != null)
                {
                    codec = ffmpeg.avcodec_find_encoder_by_name(softwareCodec);
                    _hwType = HardwareEncoderType.None;
                    _encoderName = softwareCodec;
                    settings.Codec = VideoCodec.H264;
                }
            }

            if (codec == null)
                throw new InvalidOperationException("No suitable encoder found");

            // Allocate codec context
            _codecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (_codecContext == null)
                throw new InvalidOperationException("Failed to allocate codec context");

            // Configure encoder
            AVDictionary* opts = null;
            // ConfigureCodecContext receives the options dictionary. Whatever it holds is consumed
            // by avcodec_open2 and freed on each path below, including the hardware-failure path.
            ConfigureCodecContext(codec, settings, &opts);

            // Initialize hardware context if needed
            if (_hwType != HardwareEncoderType.None)
            {
                // On failure the codec context is freed entirely, so the software attempt
                // allocates a fresh context for the software codec.
                if (!InitializeHardwareContext())
                {
                    Console.WriteLine("Hardware encoder initialization failed, falling back to software");
                    
                    // Free dictionary and clean up partially initialized hardware context
                    if (opts != null)
                    {
                        ffmpeg.av_dict_free(&opts);
                    }
                    CleanupPartial();
                    
                    // Try software encoding
                    return InitializeSoftwareFallback(settings);
                }
            }

            // Open codec
            int ret = ffmpeg.avcodec_open2(_codecContext, codec, &opts);
            if (opts != null)
            {
                ffmpeg.av_dict_free(&opts);
            }
            // A failed open with hardware falls back to software. A failed software open,
            // including one inside the fallback, throws and lands in the catch.
            if (ret < 0)
            {
                Console.WriteLine("Failed to open codec: " + GetErrorMessage(ret));
                
                // If we were attempting hardware encoding, fall back to software
                if (_hwType != HardwareEncoderType.None)
                {
                    CleanupPartial();
                    return InitializeSoftwareFallback(settings);
                }
                
                throw new InvalidOperationException("Failed to open codec: " + GetErrorMessage(ret));
            }

            // Allocate frame and packet
            _frame = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();

            if (_frame == null || _packet == null)
                throw new InvalidOperationException("Failed to allocate frame or packet");

            // In hardware mode _frame is the CPU staging image that gets uploaded, so it takes the
            // software-side format; otherwise it uses the encoder's own pixel format.
            _frame->format = (int)(_hwType != HardwareEncoderType.None 
                ? _codecContext->sw_pix_fmt 
                : _codecContext->pix_fmt);
            _frame->width = settings.Width;
            _frame->height = settings.Height;

            // Allocates pixel planes with 32-byte alignment for the width and height set above.
            ret = ffmpeg.av_frame_get_buffer(_frame, 32);
            if (ret < 0)
                throw new InvalidOperationException("Failed to allocate frame buffer: " + GetErrorMessage(ret));

            // Allocate hardware frame if needed
            if (_hwType != HardwareEncoderType.None && _codecContext->hw_frames_ctx != null)
            {
                _hwFrame = ffmpeg.av_frame_alloc();
                if (_hwFrame == null)
                    throw new InvalidOperationException("Failed to allocate hardware frame");

                // The buffer taken here is released and replaced on every encode call.
                ret = ffmpeg.av_hwframe_get_buffer(_codecContext->hw_frames_ctx, _hwFrame, 0);
                if (ret < 0)
                    throw new InvalidOperationException("Failed to allocate hardware frame buffer: " + GetErrorMessage(ret));
            }

            // Initialize color format converter
            InitializeSwsContext(settings);

            _initialized = true;
            _stats.HardwareEncoder = _hwType;
            // This is computed from the final encoder name, so a software fallback gets the
            // software policy rather than the one for the requested hardware encoder.
            _bitrateCapability = EncoderBitrateUpdatePolicy.ForEncoder(_encoderName);

            Console.WriteLine("Encoder initialized: " + _encoderName + " at " + settings.Width + "x" + settings.Height + "@" + settings.FrameRate + "fps");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Encoder initialization failed: " + ex.Message);
            // Frees whatever was allocated before the exception and clears _initialized.
            Cleanup();
            return false;
        }
    }

    private bool InitializeHardwareContext()
    {
        // Each hardware family needs a matching FFmpeg device type. An unlisted type yields NONE
        // and a false return, which Initialize treats as a hardware failure.
        AVHWDeviceType hwDeviceType = _hwType switch
        {
            HardwareEncoderType.Nvenc => AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA,
            HardwareEncoderType.QuickSync => AVHWDeviceType.AV_HWDEVICE_TYPE_QSV,
            HardwareEncoderType.Amf => AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,
            _ => AVHWDeviceType.AV_HWDEVICE_TYPE_NONE
        };

        if (hwDeviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
            return false;

        // fixed is needed to take the address of a field of a movable object;
        // av_hwdevice_ctx_create stores the new device reference through it.
        fixed (AVBufferRef** hwDevicePtr = &_hwDeviceContext)
        {
            int ret = ffmpeg.av_hwdevice_ctx_create(hwDevicePtr, hwDeviceType, null, null, 0);
            if (ret < 0)
            {
                Console.WriteLine("Failed to create hardware device context: " + GetErrorMessage(ret));
                return false;
            }
        }

        // The codec context gets its own reference, while _hwDeviceContext keeps this instance's
        // reference until CleanupPartial releases it.
        _codecContext->hw_device_ctx = ffmpeg.av_buffer_ref(_hwDeviceContext);

        // Create hardware frames context
        AVBufferRef* hwFramesRef = ffmpeg.av_hwframe_ctx_alloc(_hwDeviceContext);
        if (hwFramesRef == null)
        {
            Console.WriteLine("Failed to allocate hardware frames context");
            return false;
        }

        AVHWFramesContext* hwFramesContext = (AVHWFramesContext*)hwFramesRef->data;
        // GPU surfaces use the codec's hardware format, and CPU-side transfers use NV12, matching
        // the NV12 output that InitializeSwsContext picks in hardware mode.
        hwFramesContext->format = _codecContext->pix_fmt;
        hwFramesContext->sw_format = AVPixelFormat.AV_PIX_FMT_NV12;
        hwFramesContext->width = _settings.Width;
        hwFramesContext->height = _settings.Height;
        // A small fixed pool; _hwFrame takes a fresh buffer from it for each frame sent.
        hwFramesContext->initial_pool_size = 4;

        // On failure only the local frames reference is dropped here; the device references are
        // left for CleanupPartial.
        int err = ffmpeg.av_hwframe_ctx_init(hwFramesRef);
        if (err < 0)
        {
            Console.WriteLine("Failed to initialize hardware frames context: " + GetErrorMessage(err));
            ffmpeg.av_buffer_unref(&hwFramesRef);
            return false;
        }

        // After the local unref, the codec context holds the only reference to the frames context,
        // so its lifetime follows the codec context.
        _codecContext->hw_frames_ctx = ffmpeg.av_buffer_ref(hwFramesRef);
        ffmpeg.av_buffer_unref(&hwFramesRef);

        return true;
    }

    private bool InitializeSoftwareFallback(EncoderSettings settings)
    {
        // A call made while the nested software attempt is already running returns false instead
        // of recursing again.
        if (_inSoftwareFallback)
        {
            Console.WriteLine("Software fallback already attempted, giving up");
            return false;
        }
        _inSoftwareFallback = true;

        _hwType = HardwareEncoderType.None;
        // Clearing the preference and _hwType, with _inSoftwareFallback set, makes the nested
        // Initialize select hardware type None.
        settings.PreferredHardwareEncoder = HardwareEncoderType.None;
        bool success = Initialize(settings);
        // The flag is cleared afterwards so a later Initialize call can try hardware again.
        _inSoftwareFallback = false;
        return success;
    }

    private void InitializeSwsContext(EncoderSettings settings)
    {
        // Every listed input format is packed into one plane, which is why EncodeFrame passes a
        // single source pointer and stride. Unlisted values are treated as BGRA.
        AVPixelFormat inputPixelFormat = settings.InputFormat switch
        {
            PixelFormat.Bgra32 => AVPixelFormat.AV_PIX_FMT_BGRA,
            PixelFormat.Rgba32 => AVPixelFormat.AV_PIX_FMT_RGBA,
            PixelFormat.Bgr24 => AVPixelFormat.AV_PIX_FMT_BGR24,
            PixelFormat.Rgb24 => AVPixelFormat.AV_PIX_FMT_RGB24,
            _ => AVPixelFormat.AV_PIX_FMT_BGRA
        };

        // This must match _frame's format: NV12 for the hardware upload, YUV420P for software
        // encoders.
        AVPixelFormat outputPixelFormat = _hwType != HardwareEncoderType.None 
            ? AVPixelFormat.AV_PIX_FMT_NV12 
            : AVPixelFormat.AV_PIX_FMT_YUV420P;

        // Input size defaults to output size when it is 0 or negative. Example: 2560x1440 into
        // 1920x1080 selects SWS_BILINEAR, while 1920x1080 into 1920x1080 is only a format
        // conversion and selects SWS_FAST_BILINEAR.
        int inWidth = settings.InputWidth > 0 ? settings.InputWidth : settings.Width;
        int inHeight = settings.InputHeight > 0 ? settings.InputHeight : settings.Height;
        int flags = (inWidth == settings.Width && inHeight == settings.Height) ? ffmpeg.SWS_FAST_BILINEAR : ffmpeg.SWS_BILINEAR;
        
        _swsContext = ffmpeg.sws_getContext(
            inWidth,
            inHeight,
            inputPixelFormat,
            settings.Width,
            settings.Height,
            outputPixelFormat,
            flags,
            null,
            null,
            null);

        // A null context throws, and Initialize's catch turns that into cleanup and a false
        // return.
        if (_swsContext == null)
            throw new InvalidOperationException("Failed to create color conversion context");
    }

    public EncodedFrame? EncodeFrame(byte[] frameData, int stride, bool forceKeyFrame = false)
    {
        // Empty input returns null before any encoder state, including the frame counter, changes.
        if (frameData == null || frameData.Length == 0)
            return null;
        // Pinning stops the array from moving while the native scaler reads it.
        fixed (byte* dataPtr = frameData)
        {
            return EncodeFrame((IntPtr)dataPtr, frameData.Length, stride, forceKeyFrame);
        }
    }

    /// <summary>Span overload: pins the span and routes to the pointer overload.</summary>
    public EncodedFrame? EncodeFrame(ReadOnlySpan<byte> frameData, int stride, bool forceKeyFrame = false)
    {
        if (frameData.IsEmpty)
            return null;

        fixed (byte* dataPtr = &frameData.GetPinnableReference())
        {
            return EncodeFrame((IntPtr)dataPtr, frameData.Length, stride, forceKeyFrame);
        }
    }

    /// <summary>Pointer overload — the encode core itself. The caller keeps the
    /// input pinned; rows are read with the given stride during color conversion.</summary>
    public EncodedFrame? EncodeFrame(nint frameDataPtr, int dataSize, int stride, bool forceKeyFrame = false)
    {
        // Returns null, without throwing, before initialization, after Dispose and after a failed
        // Initialize.
        if (!_initialized || _disposed)
            return null;

        _encodeTimer.Restart();
        try
        {
            // Make frame writable
            int ret = ffmpeg.av_frame_make_writable(_frame);
            if (ret < 0)
            {
                Console.WriteLine("Failed to make frame writable: " + GetErrorMessage(ret));
                return null;
            }

            // Convert input to YUV/NV12 using data pointer
            int inputHeight = _settings.InputHeight > 0 ? _settings.InputHeight : _settings.Height;
            byte*[] srcData = new byte*[] { (byte*)frameDataPtr };
            // The stride is the caller's bytes per row and may exceed width times pixel size; for
            // 1920-wide BGRA it is at least 7680. dataSize is not used for bounds and only reaches
            // OriginalSize.
            int[] srcStride = new int[] { stride };
            
            ffmpeg.sws_scale(
                _swsContext,
                srcData,
                srcStride,
                0,
                inputHeight,
                _frame->data,
                _frame->linesize);

            // Set frame properties
            _frame->pts = _frameNumber;
            _frame->pict_type = forceKeyFrame ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;

            // Arm a one-shot verification that the packet for this frame carries a
            // keyframe flag matching the runtime reconfigure just accepted by
            // UpdateSettings. A forced keyframe can't prove anything, so it disarms.
            if (_verifyRuntimeBitrateArmed)
            {
                _verifyRuntimeBitrateArmed = false;
                _verifyRuntimeBitratePts = forceKeyFrame ? -1 : _frame->pts;
            }

            // Use hardware frame if available
            AVFrame* sendframe = _frame;
            // Hardware frames are used only when a frames context exists; the CPU frame is then
            // uploaded into a pool surface.
            if (_hwType != HardwareEncoderType.None && _hwFrame != null)
            {
                // The encoder keeps its own reference to the previous surface, so a new one is taken.
                ffmpeg.av_frame_unref(_hwFrame);
                // Failures here and below return null without advancing _frameNumber, so the next
                // call reuses the same pts.
                ret = ffmpeg.av_hwframe_get_buffer(_codecContext->hw_frames_ctx, _hwFrame, 0);
                if (ret < 0)
                {
                    Console.WriteLine("Failed to allocate hardware frame buffer: " + GetErrorMessage(ret));
                    return null;
                }

                // Transfer to GPU
                ret = ffmpeg.av_hwframe_transfer_data(_hwFrame, _frame, 0);
                if (ret < 0)
                {
                    Console.WriteLine("Failed to transfer frame to GPU: " + GetErrorMessage(ret));
                    return null;
                }
                // The upload moves pixel data, so the timestamp and forced picture type are copied
                // across by hand.
                _hwFrame->pts = _frame->pts;
                _hwFrame->pict_type = _frame->pict_type;
                sendframe = _hwFrame;
            }

            // Send frame for encoding
            ret = ffmpeg.avcodec_send_frame(_codecContext, sendframe);
            if (ret < 0)
            {
                Console.WriteLine("Failed to send frame: " + GetErrorMessage(ret));
                return null;
            }

            // Receive encoded packet
            ret = ffmpeg.avcodec_receive_packet(_codecContext, _packet);
            // EAGAIN means the encoder kept the frame without output yet. The frame still counts
            // as submitted, so the counter advances, and its packet comes out of a later call or
            // Flush.
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
            {
                _frameNumber++;
                return null; // Need more frames or EOF
            }

            if (ret < 0)
            {
                Console.WriteLine("Failed to receive packet: " + GetErrorMessage(ret));
                return null;
            }

            // Create encoded frame
            byte[] encodedData = new byte[_packet->size];
            Marshal.Copy((IntPtr)_packet->data, encodedData, 0, _packet->size);

            var isKeyFrame = (_packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0;
            // This runs before the result is built, so a failed check restores the previous
            // bitrate before the next frame is encoded.
            CheckRuntimeBitrateApplied(_packet->pts, isKeyFrame);

            // FrameNumber is the counter of the frame just submitted, which differs from the
            // packet's Pts when the encoder delays output.
            var result = new EncodedFrame
            {
                Data = encodedData,
                Width = _settings.Width,
                Height = _settings.Height,
                FrameType = isKeyFrame ? FrameType.IFrame : FrameType.PFrame,
                Codec = _settings.Codec,
                Pts = _packet->pts,
                Dts = _packet->dts,
                FrameNumber = _frameNumber,
                EncodeTimeMs = _encodeTimer.Elapsed.TotalMilliseconds,
                OriginalSize = dataSize
            };

            // Update stats
            lock (_statsLock)
            {
                _stats.TotalFrames++;
                _stats.TotalBytes += encodedData.Length;
                if (isKeyFrame)
                    _stats.KeyFrameCount++;
                // These are incremental means. With an average of 4 ms over 2 frames and a new 7
                // ms frame, TotalFrames becomes 3 and the average becomes (4*2+7)/3 = 5 ms. The
                // compression ratio below updates the same way.
                _stats.AverageEncodeTimeMs = 
                    (_stats.AverageEncodeTimeMs * (_stats.TotalFrames - 1) + result.EncodeTimeMs) / _stats.TotalFrames;
                _stats.AverageCompressionRatio = 
                    (_stats.AverageCompressionRatio * (_stats.TotalFrames - 1) + result.CompressionRatio) / _stats.TotalFrames;
            }

            ffmpeg.av_packet_unref(_packet);
            _frameNumber++;

            return result;
        }
        catch (Exception ex)
        {
            // Any exception is logged and reported as a null frame, with the counter unchanged.
            Console.WriteLine("Encode error: " + ex.Message);
            return null;
        }
    }

    public IEnumerable<EncodedFrame> Flush()
    {
        var frames = new List<EncodedFrame>();

        // Returns an empty list before initialization or after Dispose.
        if (!_initialized || _disposed)
            return frames;

        // Flush remaining frames
        ffmpeg.avcodec_send_frame(_codecContext, null);

        // Sending null puts the encoder into draining mode, and packets are read until EOF or any
        // error. Afterwards the context accepts no new frames until Reset flushes its buffers.
        while (true)
        {
            int ret = ffmpeg.avcodec_receive_packet(_codecContext, _packet);
            if (ret == ffmpeg.AVERROR_EOF || ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret < 0)
                break;

            byte[] encodedData = new byte[_packet->size];
            Marshal.Copy((IntPtr)_packet->data, encodedData, 0, _packet->size);

            // Each drained packet gets the next counter value. Stats and the runtime bitrate check
            // are not updated here.
            frames.Add(new EncodedFrame
            {
                Data = encodedData,
                Width = _settings.Width,
                Height = _settings.Height,
                FrameType = (_packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0 ? FrameType.IFrame : FrameType.PFrame,
                Codec = _settings.Codec,
                Pts = _packet->pts,
                Dts = _packet->dts,
                FrameNumber = _frameNumber++
            });

            ffmpeg.av_packet_unref(_packet);
        }

        return frames;
    }

    public void Reset()
    {
        if (_codecContext != null)
        {
            // Discards buffered frames and packets without freeing native objects, so the same
            // context can keep encoding. _initialized and the settings stay unchanged.
            ffmpeg.avcodec_flush_buffers(_codecContext);
        }
        _frameNumber = 0;
    }

    public bool UpdateSettings(int? bitrate = null, int? frameRate = null)
    {
        if (!_initialized || _codecContext == null)
            return false;

        // Only a positive bitrate proceeds, so a call that passes only frameRate returns false.
        if (bitrate is not int requestedBitrate || requestedBitrate <= 0)
            return false;

        var capability = BitrateCapability;
        // In Rebuild mode, or after the runtime path is revoked, this returns false so the caller
        // can rebuild instead.
        if (capability.Mode != BitrateApplyMode.RuntimeReconfigure)
            return false;

        int previousBitrate = _settings.Bitrate;
        _codecContext->bit_rate = requestedBitrate;
        // The rate-control buffer is set to one second of data at the new rate, e.g. 8000000 bits
        // for 8 Mbps.
        _codecContext->rc_buffer_size = requestedBitrate;
        // Only libx264 also gets its maximum rate updated here.
        if (_encoderName == "libx264")
            _codecContext->rc_max_rate = requestedBitrate;
        _settings.Bitrate = requestedBitrate;

        // NVENC accepting a runtime change is not proof it applied it. Arm a
        // one-shot check on the next frame's packet keyframe flag — see
        // CheckRuntimeBitrateApplied.
        if (_hwType == HardwareEncoderType.Nvenc && capability.RuntimeChangeEmitsKeyframe)
        {
            _bitrateBeforeRuntimeUpdate = previousBitrate;
            _verifyRuntimeBitrateArmed = true;
            // Cancels any check still pending from an earlier change, so only the newest change is
            // judged.
            _verifyRuntimeBitratePts = -1;
        }

        // True means the fields were written, not that the backend applied them.
        return true;
    }

    /// <summary>
    /// Runtime verification of a "Runtime" bitrate claim (currently only NVENC).
    /// A genuine reconfigure emits an IDR (RuntimeChangeEmitsKeyframe) on the next
    /// frame; proving that means checking the packet flag against AV_PKT_FLAG_KEY.
    /// If the awaited packet is not a keyframe, or a later packet arrives first,
    /// the previous bitrate is restored and bitrate changes fall back to rebuilding
    /// for this encoder instance via _runtimeBitrateRejected + BitrateCapability.
    /// </summary>
    private void CheckRuntimeBitrateApplied(long packetPts, bool isKeyFrame)
    {
        // Packets from older frames still in the pipeline are ignored. Example, with the check
        // armed at pts 10: a packet at pts 9 returns here, pts 10 with the key flag passes, and
        // pts 10 without it, or pts 11 arriving first, revokes the runtime path.
        if (_verifyRuntimeBitratePts < 0 || packetPts < _verifyRuntimeBitratePts)
            return;

        bool verified = packetPts == _verifyRuntimeBitratePts && isKeyFrame;
        _verifyRuntimeBitratePts = -1;
        if (verified)
            return;

        // This is permanent for the instance; from here BitrateCapability reports Rebuild.
        _runtimeBitrateRejected = true;
        int claimedBitrate = _settings.Bitrate;
        _settings.Bitrate = _bitrateBeforeRuntimeUpdate;
        if (_codecContext != null)
        {
            // Puts bit_rate and rc_buffer_size back to the bitrate in use before the change.
            _codecContext->bit_rate = _bitrateBeforeRuntimeUpdate;
            _codecContext->rc_buffer_size = _bitrateBeforeRuntimeUpdate;
        }
        Console.WriteLine(
            $"[Encoder] {_encoderName}: runtime bitrate change to {claimedBitrate / 1_000_000.0:F1} Mbps " +
            "produced no IDR (reconfigure not applied); bitrate changes will rebuild the encoder");
    }

    private string GetNvencPreset(EncoderPreset preset)
    {
        // Maps presets onto NVENC p1 through p7, from fastest to slowest. LowLatency and unlisted
        // values use p4.
        return preset switch
        {
            EncoderPreset.UltraFast => "p1",
            EncoderPreset.SuperFast => "p2",
            EncoderPreset.VeryFast => "p3",
            EncoderPreset.LowLatency => "p4",
            EncoderPreset.Medium => "p5",
            EncoderPreset.Slow => "p6",
            EncoderPreset.Placebo => "p7",
            _ => "p4"
        };
    }

    private string GetX264Preset(EncoderPreset preset)
    {
        // LowLatency maps to superfast, and unlisted values use fast.
        return preset switch
        {
            EncoderPreset.UltraFast => "ultrafast",
            EncoderPreset.SuperFast => "superfast",
            EncoderPreset.VeryFast => "veryfast",
            EncoderPreset.LowLatency => "superfast",
            EncoderPreset.Medium => "medium",
            EncoderPreset.Slow => "slow",
            EncoderPreset.Placebo => "placebo",
            _ => "fast"
        };
    }

    private static string GetErrorMessage(int errorCode)
    {
        // av_strerror writes a NUL-terminated message into the 1024-byte buffer. The formatted
        // fallback covers a null string.
        var buffer = new byte[1024];
        fixed (byte* bufferPtr = buffer)
        {
            ffmpeg.av_strerror(errorCode, bufferPtr, (ulong)buffer.Length);
            return Marshal.PtrToStringAnsi((IntPtr)bufferPtr) ?? $"Error {errorCode}";
        }
    }

    /// <summary>
    /// Cleans up partially initialized hardware context resources.
    /// Used when hardware initialization fails and we need to clean up before fallback.
    /// </summary>
    private void CleanupPartial()
    {
        // av_buffer_unref and avcodec_free_context set the field to null through the pointer, so a
        // repeated call skips these blocks.
        if (_hwDeviceContext != null)
        {
            fixed (AVBufferRef** hwDevicePtr = &_hwDeviceContext)
            {
                ffmpeg.av_buffer_unref(hwDevicePtr);
            }
        }

        if (_codecContext != null)
        {
            fixed (AVCodecContext** ctxPtr = &_codecContext)
            {
                // Freeing the codec context also drops its own device and frames references.
                ffmpeg.avcodec_free_context(ctxPtr);
            }
        }
    }

    private void Cleanup()
    {
        // Per-frame objects are freed first, then the codec and device through CleanupPartial.
        // Each step checks for null, so this works after any partial Initialize.
        if (_swsContext != null)
        {
            ffmpeg.sws_freeContext(_swsContext);
            _swsContext = null;
        }

        if (_packet != null)
        {
            fixed (AVPacket** pktPtr = &_packet)
            {
                ffmpeg.av_packet_free(pktPtr);
            }
        }

        if (_hwFrame != null)
        {
            fixed (AVFrame** frmPtr = &_hwFrame)
            {
                ffmpeg.av_frame_free(frmPtr);
            }
        }

        if (_frame != null)
        {
            fixed (AVFrame** framePtr = &_frame)
            {
                ffmpeg.av_frame_free(framePtr);
            }
        }

        CleanupPartial();

        // _frameNumber and the settings are left as they are.
        _initialized = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before Cleanup, so a second Dispose or the finalizer does nothing more.
        _disposed = true;

        Cleanup();

        GC.SuppressFinalize(this);
    }

    ~FFmpegVideoEncoder()
    {
        // The finalizer takes the same path, so native memory is freed even without an explicit
        // Dispose.
        Dispose();
    }
}
