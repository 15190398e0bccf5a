using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Video;

namespace RemoteDesktop.Tests;

/// <summary>The agent's bitrate control as a viewer's bandwidth cap and quality preset set it.</summary>
public class VideoTests
{
    [Fact]
    public void BandwidthCap_ClampsTheBitrateAtOnce_AndAPresetWhoseFloorIsAboveItKeepsIt()
    {
        var abr = new AdaptiveBitrateController(AdaptiveBitrateSettings.CreateLan()); // 5 Mbps
        abr.SetBandwidthCap(4_800_000);
        Assert.Equal(4_800_000, abr.CurrentBitrate);

        abr.ApplyPreset(QualityPreset.Low);
        abr.SetBandwidthCap(600_000);
        abr.ApplyPreset(QualityPreset.Medium); // floor 1 Mbps
        Assert.Equal((QualityPreset.Medium, 600_000), (abr.CurrentPreset, abr.CurrentBitrate));
    }
}
