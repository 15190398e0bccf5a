namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Outcome of applying a new bitrate to the encoder.
/// </summary>
public enum EncoderBitrateApplyResult
{
    /// <summary>
    /// None, meaning no update, is the default value of this enum.
    /// </summary>
    None = 0,
    RuntimeUpdated = 1,
    RuntimeUpdatedWithKeyframe = 2,
    Rebuilt = 3
}
