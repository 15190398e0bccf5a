/*
 * Decodes compressed video packets with FFmpeg into pooled BGRA frames, using a hardware device
 * context when the detected backend allows it. Initialize picks a decoder through
 * HardwareEncoderDetector, opens the codec context and allocates one frame pair and one packet;
 * every later DecodeFrame and Flush call reuses those same native objects. Each decoded picture is
 * copied back from the GPU when needed, then converted by ConvertToBgra, which caches one scaling
 * context keyed to the last frame size. Decoding and flushing return null or an empty list until
 * Initialize has succeeded, and Cleanup, called on failure or Dispose, frees all native state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace RemoteDesktop.Shared.Video
{
    /// <summary>
    /// Cross-platform video decoder using FFmpeg.AutoGen with hardware acceleration support
    /// </summary>
    public class FFmpegVideoDecoder : IVideoDecoder
    {
        /// <summary>
        /// Native codec context owned by this instance; Cleanup releases it last, after the frames,
        /// packet and device reference.
        /// </summary>
        private unsafe AVCodecContext* _codecContext;
        private unsafe AVFrame* _frame;
        private unsafe AVFrame* _swFrame;      // Software frame for HW decode output
        private unsafe AVPacket* _packet;
        /// <summary>
        /// Cached colour conversion context, rebuilt by ConvertToBgra whenever the incoming frame
        /// size differs from _width/_height.
        /// </summary>
        private unsafe SwsContext* _swsContext;
        /// <summary>
        /// Device reference from av_hwdevice_ctx_create; the codec context receives its own extra
        /// reference, so Cleanup must unref this field separately.
        /// </summary>
        private unsafe AVBufferRef* _hwDeviceContext;

        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// Stamped onto each returned frame and incremented; Reset sets it back to zero.
        /// </summary>
        private int _frameNumber;
        private VideoCodec _codec;
        /// <summary>
        /// Set from Initialize's arguments, then updated to the size the current scaling context
        /// was built for.
        /// </summary>
        private int _width;
        private int _height;
        /// <summary>
        /// Starts as the detector's best backend and drops to None if device creation fails; the
        /// decode paths use it to decide on GPU transfer and on unreffing _swFrame.
        /// </summary>
        private HardwareEncoderType _hwType;

        private readonly Stopwatch _decodeTimer = new();
        private string _decoderName = "Unknown";

        /// <summary>
        /// Actual decoder backend — cuvid/qsv/etc. can fall back to
        /// the generic software decoder, so this reports the chosen codec name.
        /// </summary>
        public string DecoderName => _decoderName;

        /// <summary>
        /// The hardware decode backend actually in use (None = software fallback).
        /// </summary>
        public HardwareEncoderType HardwareType => _hwType;

        public VideoCodec Codec => _codec;
        public bool IsInitialized => _initialized;

        /// <summary>
        /// Initialize the video decoder, optionally with hardware acceleration.
        /// </summary>
        /// <returns>True on success; false on failure.</returns>
        public unsafe bool Initialize(VideoCodec codec, int width, int height)
        {
            // This guard sits outside the try block, so a second Initialize throws instead of
            // returning false.
            if (_initialized)
                throw new InvalidOperationException("Decoder already initialized. Call Reset() first.");

            _codec = codec;
            _width = width;
            _height = height;

            try
            {
                HardwareEncoderDetector.InitializeFFmpeg();
                _hwType = HardwareEncoderDetector.GetBestAvailableEncoder();

                // The backend-specific name is asked for first; it may not be registered in the
                // loaded FFmpeg build.
                string name = HardwareEncoderDetector.GetFFmpegDecoderName(codec, _hwType);
                _decoderName = name;
                Console.WriteLine($"Initializing decoder: {name} (Hardware: {_hwType})");

                AVCodec* decoder;
                if (_hwType != HardwareEncoderType.None)
                {
                    // When the named hardware decoder is missing, the generic decoder for the
                    // codec ID is used and the reported name becomes the lowercased codec, e.g.
                    // H264 gives "h264"; _hwType is left as it was here.
                    decoder = ffmpeg.avcodec_find_decoder_by_name(name);
                    if (decoder == null)
                    {
                        decoder = ffmpeg.avcodec_find_decoder(GetCodecId(codec));
                        _decoderName = codec.ToString().ToLower(); // fell back to software
                    }
                }
                else
                {
                    decoder = ffmpeg.avcodec_find_decoder(GetCodecId(codec));
                    _decoderName = codec.ToString().ToLower(); // software backend
                }

                if (decoder == null)
                    throw new InvalidOperationException($"Decoder for {codec} not found");

                _codecContext = ffmpeg.avcodec_alloc_context3(decoder);
                if (_codecContext == null)
                    throw new InvalidOperationException("Failed to allocate decoder context");

                _codecContext->width = width;
                _codecContext->height = height;
                // Decode threads are capped at 8, so a 16-core machine uses 8 and a 4-core machine
                // uses 4.
                _codecContext->thread_count = Math.Min(Environment.ProcessorCount, 8);

                // The device context must be attached before avcodec_open2; on failure decoding
                // continues in software and _hwType becomes None.
                if (_hwType != HardwareEncoderType.None && !InitializeHardwareDecoder())
                {
                    Console.WriteLine("Hardware decoder initialization failed, using software");
                    _hwType = HardwareEncoderType.None;
                }

                // Open decoder
                int ret = ffmpeg.avcodec_open2(_codecContext, decoder, null);
                if (ret < 0)
                    throw new InvalidOperationException($"Failed to open decoder: {GetErrorMessage(ret)}");

                // Allocate frames
                _frame = ffmpeg.av_frame_alloc();
                _swFrame = ffmpeg.av_frame_alloc();
                _packet = ffmpeg.av_packet_alloc();

                // A single failed allocation throws, and the catch block frees whatever was
                // already allocated.
                if (_frame == null || _swFrame == null || _packet == null)
                    throw new InvalidOperationException("Failed to allocate frame or packet");

                _initialized = true;
                Console.WriteLine($"Decoder initialized: {_decoderName} at {width}x{height}");
                return true;
            }
            catch (Exception ex)
            {
                // Every failure inside the try ends here: Cleanup checks each pointer for null, so
                // a partly built decoder is released and false is returned.
                Console.WriteLine($"Decoder initialization failed: {ex.Message}");
                Cleanup();
                return false;
            }
        }

        private unsafe bool InitializeHardwareDecoder()
        {
            AVHWDeviceType hwType;
            // Nvenc maps to CUDA, QuickSync to QSV and Amf to D3D11VA; any other type yields no
            // device and a false result.
            switch (_hwType)
            {
                case HardwareEncoderType.Nvenc:
                    hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA;
                    break;
                case HardwareEncoderType.QuickSync:
                    hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_QSV;
                    break;
                case HardwareEncoderType.Amf:
                    hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA;
                    break;
                default:
                    hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
                    break;
            }

            if (hwType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
                return false;

            // The field is pinned because FFmpeg writes the new buffer reference through a pointer
            // to it.
            fixed (AVBufferRef** contextRef = &_hwDeviceContext)
            {
                int ret = ffmpeg.av_hwdevice_ctx_create(contextRef, hwType, null, null, 0);
                if (ret < 0)
                {
                    Console.WriteLine($"Failed to create hardware device context: {GetErrorMessage(ret)}");
                    return false;
                }
            }

            // The codec context gets its own reference, so the field and the context each hold
            // one.
            _codecContext->hw_device_ctx = ffmpeg.av_buffer_ref(_hwDeviceContext);
            return true;
        }

        private AVCodecID GetCodecId(VideoCodec codec)
        {
            // Codecs outside this table decode as H264.
            return codec switch
            {
                VideoCodec.H264 => AVCodecID.AV_CODEC_ID_H264,
                VideoCodec.H265 => AVCodecID.AV_CODEC_ID_HEVC,
                VideoCodec.Vp8 => AVCodecID.AV_CODEC_ID_VP8,
                VideoCodec.Vp9 => AVCodecID.AV_CODEC_ID_VP9,
                VideoCodec.Av1 => AVCodecID.AV_CODEC_ID_AV1,
                _ => AVCodecID.AV_CODEC_ID_H264
            };
        }

        /// <summary>
        /// Decode a single frame
        /// </summary>
        public unsafe DecodedFrame? DecodeFrame(EncodedFrame encodedFrame)
        {
            return DecodeFrame(encodedFrame.Data, encodedFrame.Codec);
        }

        /// <summary>
        /// Decode raw encoded video data
        /// </summary>
        public unsafe DecodedFrame? DecodeFrame(byte[] encodedData, VideoCodec codec)
        {
            // Null is returned both for these invalid states and for "need more data", so callers
            // cannot tell them apart from the result.
            if (!_initialized || _disposed || encodedData == null || encodedData.Length == 0)
                return null;

            _decodeTimer.Restart();

            try
            {
                int receiveResult = 0;
                bool frameReceived = false;
                // The packet points straight into the pinned managed array, and the pointer is
                // valid only inside this block, so both send attempts happen here.
                fixed (byte* dataPtr = encodedData)
                {
                    _packet->data = dataPtr;
                    _packet->size = encodedData.Length;

                    // On EAGAIN one frame is pulled first, then the same packet is resent; if that
                    // second send still returns EAGAIN it is not treated as an error and the
                    // packet is not retried.
                    int ret = ffmpeg.avcodec_send_packet(_codecContext, _packet);
                    // EAGAIN on send means the decoder's output is full. A frame is received
                    // first to make room, then the same packet is sent again.
                    if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    {
                        receiveResult = ffmpeg.avcodec_receive_frame(_codecContext, _frame);
                        frameReceived = receiveResult >= 0;
                        ret = ffmpeg.avcodec_send_packet(_codecContext, _packet);
                    }
                    if (ret < 0 && ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    {
                        Console.WriteLine($"Failed to send packet: {GetErrorMessage(ret)}");
                        return null;
                    }
                }

                // Receive decoded frame
                if (!frameReceived)
                    receiveResult = ffmpeg.avcodec_receive_frame(_codecContext, _frame);
                // EAGAIN and EOF mean no picture is ready yet; they return null without logging.
                if (receiveResult == ffmpeg.AVERROR(ffmpeg.EAGAIN) || receiveResult == ffmpeg.AVERROR_EOF)
                {
                    return null; // Need more data
                }
                if (receiveResult < 0)
                {
                    Console.WriteLine($"Failed to receive frame: {GetErrorMessage(receiveResult)}");
                    return null;
                }

                // If using hardware decode, transfer frame from GPU to CPU
                AVFrame* srcFrame = _frame;
                // The transfer runs only for frames that really carry a hardware frames context;
                // frames from a software fallback go straight to conversion.
                if (_hwType != HardwareEncoderType.None && _frame->hw_frames_ctx != null)
                {
                    int ret = ffmpeg.av_hwframe_transfer_data(_swFrame, _frame, 0);
                    if (ret < 0)
                    {
                        Console.WriteLine($"Failed to transfer frame from GPU: {GetErrorMessage(ret)}");
                        ffmpeg.av_frame_unref(_frame);
                        return null;
                    }
                    srcFrame = _swFrame;
                }

                var decodedFrame = ConvertToBgra(srcFrame);
                // Both reused frames are unreferenced after conversion has copied the pixels, so
                // no decoder buffers are held between calls.
                ffmpeg.av_frame_unref(_frame);
                if (_hwType != HardwareEncoderType.None)
                    ffmpeg.av_frame_unref(_swFrame);

                if (decodedFrame != null)
                {
                    // The timing covers send, receive, GPU transfer and BGRA conversion for this
                    // call.
                    decodedFrame.DecodeTimeMs = _decodeTimer.Elapsed.TotalMilliseconds;
                    decodedFrame.FrameNumber = _frameNumber++;
                }

                return decodedFrame;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Decode error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Convert decoded YUV frame to BGRA
        /// </summary>
        private unsafe DecodedFrame? ConvertToBgra(AVFrame* srcFrame)
        {
            int width = srcFrame->width;
            int height = srcFrame->height;

            // Initialize or recreate color conversion context if needed
            // Must always recreate if dimensions don't match since buffers are tied to these dimensions
            if (_swsContext == null || width != _width || height != _height)
            {
                if (_swsContext != null)
                    ffmpeg.sws_freeContext(_swsContext);

                _swsContext = ffmpeg.sws_getContext(
                    width, height, (AVPixelFormat)srcFrame->format,
                    width, height, AVPixelFormat.AV_PIX_FMT_BGRA,
                    ffmpeg.SWS_FAST_BILINEAR, null, null, null);

                // The old context was already freed and the field is now null, so the next call
                // tries to build it again; the stored size is left unchanged.
                if (_swsContext == null)
                {
                    Console.WriteLine("Failed to create color conversion context");
                    return null;
                }

                _width = width;
                _height = height;
            }

            // Allocate output buffer
            var result = DecodedFrame.CreatePooled(width, height, PixelFormat.Bgra32);

            fixed (byte* dstPtr = result.Data)
            {
                byte*[] dstData = { dstPtr };
                int[] dstLineSize = { result.Stride };

                ffmpeg.sws_scale(
                    _swsContext,
                    srcFrame->data,
                    srcFrame->linesize,
                    0,
                    height,
                    dstData,
                    dstLineSize);
            }

            // The presentation timestamp is carried over from the decoded frame.
            result.Pts = srcFrame->pts;

            return result;
        }

        /// <summary>
        /// Flush decoder buffers
        /// </summary>
        public unsafe IEnumerable<DecodedFrame> Flush()
        {
            var frames = new List<DecodedFrame>();

            if (!_initialized || _disposed)
                return frames;

            // A null packet puts the decoder into draining mode; further packets are refused until
            // avcodec_flush_buffers runs, which Reset does.
            ffmpeg.avcodec_send_packet(_codecContext, null);

            while (true)
            {
                int ret = ffmpeg.avcodec_receive_frame(_codecContext, _frame);
                // Any negative result, including EOF and EAGAIN, ends the drain.
                if (ret == ffmpeg.AVERROR_EOF || ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret < 0)
                    break;

                AVFrame* srcFrame = _frame;
                if (_hwType != HardwareEncoderType.None && _frame->hw_frames_ctx != null)
                {
                    int xfer = ffmpeg.av_hwframe_transfer_data(_swFrame, _frame, 0);
                    if (xfer < 0)
                    {
                        Console.WriteLine($"[FFmpegDecoder] av_hwframe_transfer_data failed: {xfer}");
                        ffmpeg.av_frame_unref(_frame);
                        // A frame that fails the GPU transfer is dropped and draining continues
                        // with the next one.
                        continue;
                    }
                    srcFrame = _swFrame;
                }
                var frame = ConvertToBgra(srcFrame);
                ffmpeg.av_frame_unref(_frame);
                if (_hwType != HardwareEncoderType.None)
                    ffmpeg.av_frame_unref(_swFrame);

                if (frame != null)
                    frames.Add(frame);
            }

            return frames;
        }

        /// <summary>
        /// Reset the decoder
        /// </summary>
        public unsafe void Reset()
        {
            if (_codecContext != null)
            {
                // Buffered frames are discarded but the context, scaling cache and device stay in
                // place, and _initialized stays true.
                ffmpeg.avcodec_flush_buffers(_codecContext);
            }
            _frameNumber = 0;
        }

        private static unsafe string GetErrorMessage(int errorCode)
        {
            // av_strerror writes a text message into this buffer; if it cannot be read back, the
            // numeric code is used instead.
            byte[] buffer = new byte[1024];
            fixed (byte* bufferPtr = buffer)
            {
                ffmpeg.av_strerror(errorCode, bufferPtr, (ulong)buffer.Length);
                return Marshal.PtrToStringAnsi((IntPtr)bufferPtr) ?? $"Error {errorCode}";
            }
        }

        /// <summary>
        /// Each FFmpeg free function here also nulls the field it is given, so running Cleanup
        /// twice does no harm.
        /// </summary>
        private unsafe void Cleanup()
        {
            if (_swsContext != null)
            {
                ffmpeg.sws_freeContext(_swsContext);
                _swsContext = null;
            }

            if (_packet != null)
            {
                fixed (AVPacket** pktPtr = &_packet)
                    ffmpeg.av_packet_free(pktPtr);
            }

            if (_swFrame != null)
            {
                fixed (AVFrame** swFramePtr = &_swFrame)
                    ffmpeg.av_frame_free(swFramePtr);
            }

            if (_frame != null)
            {
                fixed (AVFrame** framePtr = &_frame)
                    ffmpeg.av_frame_free(framePtr);
            }

            if (_hwDeviceContext != null)
            {
                fixed (AVBufferRef** hwCtxPtr = &_hwDeviceContext)
                    ffmpeg.av_buffer_unref(hwCtxPtr);
            }

            if (_codecContext != null)
            {
                fixed (AVCodecContext** ctxPtr = &_codecContext)
                    ffmpeg.avcodec_free_context(ctxPtr);
            }

            // Clearing the flag after a failed Initialize lets a later Initialize call proceed.
            _initialized = false;
        }

        public void Dispose()
        {
            // The _disposed flag makes repeated Dispose calls, including the one from the
            // finalizer, do nothing.
            if (_disposed) return;
            _disposed = true;
            Cleanup();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the native memory when the object is collected without being disposed.
        /// </summary>
        ~FFmpegVideoDecoder()
        {
            Dispose();
        }
    }
}
