namespace RemoteDesktop.Shared.Security;

public enum PairResult
{
    /// <summary>
    /// Ok is first, so a default PairResult reads as success.
    /// </summary>
    Ok,
    InvalidId,
    OwnId,
    AlreadyPaired,
    TooMany
}
