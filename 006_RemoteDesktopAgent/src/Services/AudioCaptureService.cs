/*
 * Captures audio through WASAPI, either as loopback from an output device or directly from an
 * input device, and turns it into Opus packets. Each capture buffer is converted to 16-bit PCM,
 * resampled to the configured rate and channel count, scaled by volume, and measured for levels.
 * It is then cut into fixed-size Opus frames, with the remainder carried in _leftover to the next
 * buffer. Every packet is raised as its own AudioFrame with a rising sequence number. Initialize
 * must create the encoder before capture, otherwise EncodeOpus yields nothing; UpdateSettings
 * stops capture, rebuilds the encoder and restarts it.
 */
using System.Buffers;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Concentus.Enums;
using Concentus.Structs;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Service untuk capture dan encode audio dari speaker/microphone.
/// Menggunakan Opus codec untuk encoding.
/// </summary>
public class AudioCaptureService : IDisposable
{
    /// <summary>
    /// At most one of the two capture objects is set by a StartCapture call, depending on the
    /// device type.
    /// </summary>
    private WasapiLoopbackCapture? _loopbackCapture;
    private WasapiCapture? _microphoneCapture;
    private OpusEncoder? _encoder;
    private readonly ArrayPool<byte> _bufferPool = ArrayPool<byte>.Shared;

    private AudioStreamSettings _settings = new();
    /// <summary>
    /// Reset to 0 on each StartCapture, and pre-incremented, so the first packet of a session is
    /// number 1.
    /// </summary>
    private long _sequenceNumber;
    /// <summary>Samples short of a whole Opus frame, held for the next capture buffer.</summary>
    private short[] _leftover = [];
    private bool _isCapturing;
    private bool _disposed;
    private string? _selectedDeviceId;

    public event Action<AudioFrame>? OnAudioFrameCaptured;
    public event Action<AudioLevelInfo>? OnAudioLevelChanged;

    public AudioStreamSettings Settings => _settings;
    public bool IsCapturing => _isCapturing;

    /// <summary>
    /// Initialize audio capture with settings
    /// </summary>
    public void Initialize(AudioStreamSettings? settings = null)
    {
        // A null argument falls back to default settings.
        _settings = settings ?? new AudioStreamSettings();

        // Initialize Opus encoder
        _encoder = new OpusEncoder(_settings.SampleRate, _settings.Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        // The settings value is multiplied by 1000 before it reaches the encoder, so 64 becomes
        // 64000.
        _encoder.Bitrate = _settings.Bitrate * 1000;
        _encoder.Complexity = 10; // Maximum quality
        _encoder.UseVBR = true;
        // Each optional encoder setting has its own try block, so one that fails does not skip the
        // others.
        try
        {
            _encoder.UseInbandFEC = true;
        }
        catch
        {
            // Ignore if the installed Concentus build does not expose FEC controls.
        }

        try
        {
            _encoder.PacketLossPercent = 5;
        }
        catch
        {
            // Ignore if the installed Concentus build does not expose packet-loss hints.
        }

        try
        {
            _encoder.UseDTX = false;
        }
        catch
        {
            // Ignore if the installed Concentus build does not expose DTX controls.
        }
    }

    /// <summary>
    /// Get available audio devices
    /// </summary>
    public List<AudioDeviceInfo> GetAudioDevices()
    {
        // Device enumeration errors are swallowed, so the caller may receive an empty or partial
        // list.
        var devices = new List<AudioDeviceInfo>();

        try
        {
            var enumerator = new MMDeviceEnumerator();

            // Get output devices
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                devices.Add(new AudioDeviceInfo
                {
                    DeviceId = device.ID,
                    Name = device.FriendlyName,
                    IsDefault = device.ID == enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)?.ID,
                    DeviceType = AudioDeviceType.Output,
                    Channels = device.AudioClient?.MixFormat?.Channels ?? 2,
                    SampleRate = device.AudioClient?.MixFormat?.SampleRate ?? 48000
                });
            }

            // Get input devices
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                devices.Add(new AudioDeviceInfo
                {
                    DeviceId = device.ID,
                    Name = device.FriendlyName,
                    IsDefault = device.ID == enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)?.ID,
                    DeviceType = AudioDeviceType.Input,
                    Channels = device.AudioClient?.MixFormat?.Channels ?? 2,
                    SampleRate = device.AudioClient?.MixFormat?.SampleRate ?? 48000
                });
            }
        }
        catch (Exception)
        {
            // Failed to enumerate devices
        }

        return devices;
    }

    /// <summary>
    /// Start capturing audio
    /// </summary>
    public void StartCapture(string? deviceId = null)
    {
        // Calling StartCapture while running stops and replaces the current capture.
        if (_isCapturing)
        {
            StopCapture();
        }

        _selectedDeviceId = deviceId;
        _sequenceNumber = 0;
        // Clearing the carry-over keeps samples from a previous session out of the first new
        // frame.
        _leftover = [];

        try
        {
            // Use WasapiLoopbackCapture for speaker capture
            if (string.IsNullOrEmpty(deviceId))
            {
                _loopbackCapture = new WasapiLoopbackCapture();
                SetupCapture(_loopbackCapture);
                _loopbackCapture.StartRecording();
            }
            else
            {
                var enumerator = new MMDeviceEnumerator();
                var device = enumerator.GetDevice(deviceId);

                // An output (render) endpoint is captured by loopback; any other endpoint is
                // recorded directly as an input.
                if (device.DataFlow == DataFlow.Render)
                {
                    _loopbackCapture = new WasapiLoopbackCapture(device);
                    SetupCapture(_loopbackCapture);
                    _loopbackCapture.StartRecording();
                }
                else
                {
                    _microphoneCapture = new WasapiCapture(device);
                    SetupCapture(_microphoneCapture);
                    _microphoneCapture.StartRecording();
                }
            }

            // The flag is set only after recording started without throwing.
            _isCapturing = true;
        }
        catch (Exception)
        {
            throw;
        }
    }

    private void SetupCapture(IWaveIn capture)
    {
        capture.DataAvailable += OnDataAvailable;
        capture.RecordingStopped += OnRecordingStopped;
    }

    /// <summary>
    /// Stop capturing audio
    /// </summary>
    public void StopCapture()
    {
        // Cleared first so that DataAvailable callbacks arriving during the stop return early.
        _isCapturing = false;

        if (_loopbackCapture != null)
        {
            _loopbackCapture.StopRecording();
            _loopbackCapture.DataAvailable -= OnDataAvailable;
            _loopbackCapture.RecordingStopped -= OnRecordingStopped;
            _loopbackCapture.Dispose();
            _loopbackCapture = null;
        }

        if (_microphoneCapture != null)
        {
            _microphoneCapture.StopRecording();
            _microphoneCapture.DataAvailable -= OnDataAvailable;
            _microphoneCapture.RecordingStopped -= OnRecordingStopped;
            _microphoneCapture.Dispose();
            _microphoneCapture = null;
        }
    }

    /// <summary>
    /// Update audio settings dynamically
    /// </summary>
    public void UpdateSettings(AudioStreamSettings settings)
    {
        // Device and running state are read before StopCapture, so the same device can be
        // restarted afterwards.
        var wasCapturing = _isCapturing;
        var deviceId = _selectedDeviceId;

        if (wasCapturing)
        {
            StopCapture();
        }

        _settings = settings;
        _encoder?.Dispose();
        // A new encoder is built because the sample rate and channel count are fixed when an Opus
        // encoder is created.
        _encoder = new OpusEncoder(_settings.SampleRate, _settings.Channels, OpusApplication.OPUS_APPLICATION_AUDIO)
        {
            Bitrate = _settings.Bitrate * 1000,
            UseVBR = true
        };

        // Capture resumes only if it was running and the new settings are enabled and unmuted;
        // otherwise it stays stopped.
        if (wasCapturing && settings.Enabled && !settings.IsMuted)
        {
            StartCapture(deviceId);
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Muted or empty buffers are dropped whole, so nothing is encoded and no levels are
        // reported.
        if (!_isCapturing || _settings.IsMuted || e.BytesRecorded == 0)
            return;

        try
        {
            // The format comes from the sender's capture object; a sender of any other type drops
            // the buffer.
            var sourceFormat = (sender as WasapiLoopbackCapture)?.WaveFormat
                               ?? (sender as WasapiCapture)?.WaveFormat;

            if (sourceFormat == null)
                return;

            // Convert to PCM if needed
            var samples = ConvertToSamples(e.Buffer, e.BytesRecorded, sourceFormat);

            // Apply volume
            if (_settings.Volume < 1.0f)
            {
                // Only volumes below 1.0 are applied; for example 0.5 turns a sample of 1000 into
                // 500.
                for (int i = 0; i < samples.Length; i++)
                {
                    samples[i] = (short)(samples[i] * _settings.Volume);
                }
            }

            // Calculate audio levels
            CalculateAudioLevels(samples);

            // Encode with Opus, one AudioFrame per Opus packet
            foreach (var encodedData in EncodeOpus(samples))
            {
                var frame = new AudioFrame
                {
                    SequenceNumber = ++_sequenceNumber,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Codec = AudioCodec.Opus,
                    Data = encodedData,
                    SampleRate = _settings.SampleRate,
                    Channels = _settings.Channels,
                    DurationMs = _settings.FrameDurationMs
                };

                OnAudioFrameCaptured?.Invoke(frame);
            }
        }
        catch (Exception)
        {
            // Failed to encode audio
        }
    }

    private short[] ConvertToSamples(byte[] buffer, int bytesRecorded, WaveFormat sourceFormat)
    {
        // Convert to 16-bit PCM
        if (sourceFormat.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            // Convert 32-bit float to 16-bit PCM
            var sampleCount = bytesRecorded / 4;
            var samples = new short[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                var floatSample = BitConverter.ToSingle(buffer, i * 4);
                // Clamp to -1..1
                floatSample = Math.Clamp(floatSample, -1f, 1f);
                // Scales the clamped float to 16 bits, so 0.5 becomes 16383 and 1.5 is held at
                // 32767.
                samples[i] = (short)(floatSample * 32767);
            }

            // Resample if needed
            if (sourceFormat.SampleRate != _settings.SampleRate || sourceFormat.Channels != _settings.Channels)
            {
                return Resample(samples, sourceFormat.SampleRate, sourceFormat.Channels);
            }

            return samples;
        }
        else if (sourceFormat.BitsPerSample == 16)
        {
            // Already 16-bit PCM
            var samples = new short[bytesRecorded / 2];
            // Copies the raw little-endian bytes straight into the short array, two bytes per
            // sample.
            Buffer.BlockCopy(buffer, 0, samples, 0, bytesRecorded);

            if (sourceFormat.SampleRate != _settings.SampleRate || sourceFormat.Channels != _settings.Channels)
            {
                return Resample(samples, sourceFormat.SampleRate, sourceFormat.Channels);
            }

            return samples;
        }

        // Return empty array if format not supported
        return Array.Empty<short>();
    }

    private short[] Resample(short[] samples, int sourceSampleRate, int sourceChannels)
    {
        // Simple nearest-neighbor resampling, over whole sample frames
        var targetLength = (int)(samples.Length / sourceChannels * (_settings.SampleRate / (double)sourceSampleRate)) *
                           _settings.Channels;
        var resampled = new short[targetLength];

        var ratio = _settings.SampleRate / (double)sourceSampleRate;

        for (int i = 0; i < targetLength; i++)
        {
            // Nearest-neighbour per sample frame: each target channel takes the same source
            // channel, or the last one when the source has fewer, so channels are not mixed.
            var sourceIndex = (int)(i / _settings.Channels / ratio) * sourceChannels +
                              Math.Min(i % _settings.Channels, sourceChannels - 1);
            // The clamp stops rounding from indexing past the end of the source.
            sourceIndex = Math.Min(sourceIndex, samples.Length - 1);
            resampled[i] = samples[sourceIndex];
        }

        return resampled;
    }

    private List<byte[]> EncodeOpus(short[] samples)
    {
        if (_encoder == null || samples.Length == 0)
            return [];

        try
        {
            // Counts interleaved samples per Opus frame: 48000 Hz × 20 ms / 1000 × 2 channels
            // gives 1920.
            var frameSize = _settings.SampleRate * _settings.FrameDurationMs / 1000 * _settings.Channels;
            var encodedFrames = new List<byte[]>();
            // Carried-over samples go first so the audio stays continuous across capture buffers.
            samples = [.. _leftover, .. samples];

            // Process in frames
            var buffer = _bufferPool.Rent(4000);
            try
            {
                // Samples left over after the last whole frame are carried into the next buffer.
                int offset = 0;
                for (; offset + frameSize <= samples.Length; offset += frameSize)
                {
                    var frame = new short[frameSize];
                    Array.Copy(samples, offset, frame, 0, frameSize);

                    var encodedLength = _encoder.Encode(
                        frame.AsSpan(),
                        frameSize / _settings.Channels,
                        buffer.AsSpan(),
                        buffer.Length);

                    if (encodedLength > 0)
                    {
                        // Each Opus packet stays its own, as the receiver decodes one per frame.
                        encodedFrames.Add(buffer[..encodedLength]);
                    }
                }
                // For example, 2000 samples with a frame size of 1920 leave 80 samples for the
                // next buffer.
                _leftover = samples[offset..];
            }
            finally
            {
                _bufferPool.Return(buffer);
            }

            // Each packet becomes one AudioFrame, whose DurationMs is one frame duration.
            return encodedFrames;
        }
        catch (Exception)
        {
            return [];
        }
    }

    private void CalculateAudioLevels(short[] samples)
    {
        if (samples.Length == 0)
            return;

        float peak = 0;
        float sum = 0;

        foreach (var sample in samples)
        {
            // Scales to about 0..1, so a sample of 16384 gives 0.5; -32768 gives slightly above 1.
            var normalized = Math.Abs(sample) / 32767f;
            peak = Math.Max(peak, normalized);
            sum += normalized * normalized;
        }

        // Root mean square of the normalized samples: a buffer held at 0.5 gives 0.5.
        var rms = (float)Math.Sqrt(sum / samples.Length);

        OnAudioLevelChanged?.Invoke(new AudioLevelInfo
        {
            PeakLevel = peak,
            RmsLevel = rms,
            IsClipping = peak >= 0.99f
        });
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            // Recording stopped with error
        }
    }

    public void Dispose()
    {
        // The flag makes a second Dispose call do nothing.
        if (_disposed)
            return;

        _disposed = true;
        StopCapture();
        _encoder?.Dispose();
    }
}
