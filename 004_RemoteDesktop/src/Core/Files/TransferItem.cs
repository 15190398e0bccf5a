namespace RemoteDesktop.Core.Files;

// One file to move: where it comes from and where it goes.
public sealed record TransferItem(string Source, string Destination, long Size);
