using System.Reflection;
using System.Runtime.CompilerServices;
using Concentus;
using NAudio.Wave;
using RemoteDesktop.Agent.Services;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Tests;

/// <summary>The agent's audio, from the buffers the capture device hands it to the Opus frames it sends.</summary>
public class AudioTests
{
    [Fact]
    public void Capture_At44kStereo_SendsOnePacketPerOpusFrame_CarriesTheRest_AndKeepsTheChannelsApart()
    {
        using var audio = new AudioCaptureService();
        audio.Initialize(); // 48 kHz stereo, 20 ms frames
        var frames = new List<AudioFrame>();
        audio.OnAudioFrameCaptured += frames.Add;
        // The capture device is Windows-only: an unstarted capture object is the sender, and the
        // capture flag is set as StartCapture sets it.
        var device = (WasapiLoopbackCapture)RuntimeHelpers.GetUninitializedObject(typeof(WasapiLoopbackCapture));
        device.WaveFormat = new WaveFormat(44100, 16, 2);
        typeof(AudioCaptureService).GetField("_isCapturing", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(audio, true);
        var onData = typeof(AudioCaptureService).GetMethod("OnDataAvailable", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var t = 0;
        void Capture(int ms)
        {
            // A 1 kHz tone on the left, silence on the right.
            var pcm = new byte[44100 * ms / 1000 * 4];
            for (var n = 0; n < pcm.Length / 4; n++, t++)
                BitConverter.TryWriteBytes(pcm.AsSpan(n * 4), (short)(8000 * Math.Sin(2 * Math.PI * 1000 * t / 44100)));
            onData.Invoke(audio, [device, new WaveInEventArgs(pcm, pcm.Length)]);
        }

        Capture(10);
        Assert.Empty(frames);
        Capture(10);
        Assert.Single(frames);
        Capture(50);
        Assert.Equal(3, frames.Count);

        var decoder = OpusCodecFactory.CreateDecoder(48000, 2);
        double left = 0, right = 0;
        foreach (var frame in frames)
        {
            Assert.Equal(20, frame.DurationMs);
            var pcm = new short[960 * 2];
            Assert.Equal(960, decoder.Decode(frame.Data, pcm, 960));
            for (var i = 0; i < pcm.Length; i += 2) { left += pcm[i] * pcm[i]; right += pcm[i + 1] * pcm[i + 1]; }
        }
        Assert.True(right < left / 100, $"left {left}, right {right}");
    }
}
