/*
 * One file or directory in a listing: size, UTC modification time, name and full path.
 */
namespace RemoteDesktop.Core.Files;

public sealed class FileEntry
{
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public System.DateTime ModifiedUtc { get; init; }
    public string Name { get; init; } = string.Empty;
    public string FullPath { get; init; } = string.Empty;
}
