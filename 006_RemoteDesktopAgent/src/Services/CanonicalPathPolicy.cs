/*
 * Decides whether a path lies inside configured root directories and opens files there for reading
 * or for creating new files. The constructor normalizes roots once. TryResolve rejects UNC and
 * device spellings, stream syntax, paths outside every root, and reparse points on the existing
 * part of the path. TryOpenRead and TryCreateWrite call TryResolve, open a handle, then on Windows
 * re-check the path the OS reports for that handle before wrapping it in a FileStream. Caught IO,
 * access and support errors come back as false plus an error string.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Canonical path authorization that survives an explicit relative path, a
/// .NET/Win32 path spelling or an external directory swap.  Containment is
/// evaluated on fully-qualified absolute path segments only, never with prefix
/// string tricks such as C:\Allowed-evil matching C:\Allowed.
///
/// The policy deliberately rejects reparse points in an already-existing path
/// chain.  A pre-created SafeFileHandle is then opened and its final Windows
/// path is confirmed to remain inside an allowed root; a valid handle keeps the
/// object stable, defending against a swap between policy check and I/O.
/// </summary>
internal sealed class CanonicalPathPolicy
{
    /// <summary>
    /// Normalized full paths without trailing separators, deduplicated; never empty after
    /// construction.
    /// </summary>
    private readonly string[] _allowedRoots;
    /// <summary>
    /// Windows paths compare case-insensitively; other systems compare exactly.
    /// </summary>
    private readonly StringComparison _comparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    public CanonicalPathPolicy(IEnumerable<string> allowedRoots)
    {
        ArgumentNullException.ThrowIfNull(allowedRoots);
        // Blank entries and entries that fail normalization (UNC, device or malformed) are dropped
        // silently. On Windows "C:\Data\" and "c:\data" collapse to one root.
        _allowedRoots = allowedRoots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(NormalizeLocalPath)
            .Where(root => root is not null)
            .Cast<string>()
            .Distinct(OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal)
            .ToArray();
        if (_allowedRoots.Length == 0)
            throw new ArgumentException("At least one valid local allowed root is required.", nameof(allowedRoots));
    }

    public IReadOnlyList<string> AllowedRoots => _allowedRoots;

    public bool TryResolve(string path, bool requireExists, out string canonicalPath)
    {
        canonicalPath = string.Empty;
        // UNC and device prefixes are tested on the raw input before GetFullPath can rewrite them.
        if (string.IsNullOrWhiteSpace(path) || IsNetworkOrDevicePath(path))
            return false;
        var full = NormalizeLocalPath(path);
        // Example: "C:\R\file.txt:hidden" has a second colon and is rejected.
        if (full is null || ContainsAlternateDataStream(full))
            return false;
        var root = FindContainingRoot(full);
        // The reparse walk only covers the stretch from the matched root down to the target.
        if (root is null || HasReparsePointInExistingChain(root, full))
            return false;
        // Write callers pass false so a not-yet-existing file can resolve.
        if (requireExists && !Path.Exists(full))
            return false;
        canonicalPath = full;
        return true;
    }

    public bool TryOpenRead(string path, int bufferSize, out FileStream? stream,
        out string canonicalPath, out string? error)
    {
        stream = null;
        canonicalPath = string.Empty;
        error = null;
        if (bufferSize <= 0)
        {
            error = "Invalid file buffer size.";
            return false;
        }
        if (!TryResolve(path, requireExists: true, out var resolved))
        {
            error = "Access denied: invalid, linked or restricted path.";
            return false;
        }

        SafeFileHandle? handle = null;
        try
        {
            // The handle is opened with buffer size 0; buffering comes from the FileStream built
            // on it below.
            handle = File.OpenHandle(
                resolved,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                FileOptions.Asynchronous,
                0);
            // Windows exposes the object connected to a valid handle. Closing
            // that filesystem/TOCTOU race requires rejecting the opened path,
            // not merely the pre-open pathname.
            var openedPath = OperatingSystem.IsWindows()
                ? GetFinalWindowsPath(handle)
                : resolved;
            // Containment is re-checked on the opened object's final path, so a link or directory
            // swap after TryResolve is caught here.
            if (IsNetworkOrDevicePath(openedPath) || FindContainingRoot(openedPath) is null)
            {
                error = "Access denied: opened file resolved outside allowed roots.";
                return false;
            }
            // The stream now owns the handle; nulling the local keeps finally from disposing it.
            stream = new FileStream(handle, FileAccess.Read, bufferSize, isAsync: true);
            handle = null;
            canonicalPath = openedPath;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            // Disposes only a handle that was not handed to a stream, i.e. after rejection or an
            // exception.
            handle?.Dispose();
        }
    }

    public bool TryCreateWrite(string path, int bufferSize, out FileStream? stream,
        out string canonicalPath, out string? error)
    {
        stream = null;
        canonicalPath = string.Empty;
        error = null;
        if (bufferSize <= 0)
        {
            error = "Invalid file buffer size.";
            return false;
        }
        if (!TryResolve(path, requireExists: false, out var resolved))
        {
            error = "Access denied: invalid, linked or restricted path.";
            return false;
        }

        SafeFileHandle? handle = null;
        try
        {
            // CreateNew is atomic: it refuses an existing file, including one
            // linked by another process after the policy check.
            handle = File.OpenHandle(
                resolved,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                FileOptions.Asynchronous,
                0);
            // Same post-open containment check as TryOpenRead, applied to the newly created file.
            var openedPath = OperatingSystem.IsWindows()
                ? GetFinalWindowsPath(handle)
                : resolved;
            if (IsNetworkOrDevicePath(openedPath) || FindContainingRoot(openedPath) is null)
            {
                error = "Access denied: opened file resolved outside allowed roots.";
                return false;
            }
            // Ownership passes to the stream exactly as in TryOpenRead.
            stream = new FileStream(handle, FileAccess.Write, bufferSize, isAsync: true);
            handle = null;
            canonicalPath = openedPath;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            handle?.Dispose();
        }
    }

    /// <summary>
    /// Containment uses the relative path, not a prefix. With root C:\Allowed, "C:\Allowed-evil\x"
    /// gives "..\Allowed-evil\x" and is rejected, while "C:\Allowed\a" gives "a". Another drive
    /// gives a rooted result, also rejected.
    /// </summary>
    private string? FindContainingRoot(string fullPath)
    {
        foreach (var root in _allowedRoots)
        {
            // An exact match returns early, since the relative path would be ".".
            if (string.Equals(fullPath, root, _comparison))
                return root;
            var relative = Path.GetRelativePath(root, fullPath);
            if (!Path.IsPathRooted(relative)
                && !string.Equals(relative, "..", StringComparison.Ordinal)
                && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                && !relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
                return root;
        }
        return null;
    }

    /// <summary>
    /// Walks from the target up to the root, checking only components that exist, and includes the
    /// root itself. Example: root C:\R and missing C:\R\a\new.txt checks C:\R\a, then C:\R.
    /// Reaching a volume root without meeting the root counts as a rejection.
    /// </summary>
    private bool HasReparsePointInExistingChain(string root, string fullPath)
    {
        // Only the existing portion needs chain authorization: this is what
        // prevents a symlink/junction swap while preserving upload support for
        // a final path component that does not exist yet.
        for (var cur = fullPath; cur is not null; cur = Path.GetDirectoryName(cur))
        {
            if (Path.Exists(cur))
            {
                try
                {
                    if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
                        return true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Attributes that cannot be read are treated like a reparse point.
                    return true;
                }
            }
            if (string.Equals(cur, root, _comparison))
                return false;
            var parent = Path.GetDirectoryName(cur);
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, cur, _comparison))
                return true;
        }
        return true;
    }

    private static string? NormalizeLocalPath(string path)
    {
        try
        {
            // Rooted UNC/device syntax is never meaningful for a local desktop
            // control root. Path.IsPathFullyQualified handles drive, DOS-device
            // and other OS-specific rooted spellings.
            if (IsNetworkOrDevicePath(path))
                return null;
            // GetFullPath resolves relative segments first, e.g. "C:\R\..\Windows" becomes
            // "C:\Windows" before containment is checked.
            var full = Path.GetFullPath(path);
            if (!Path.IsPathFullyQualified(full) || IsNetworkOrDevicePath(full))
                return null;
            // Trailing separators are removed so "C:\R\" and "C:\R" compare equal; a bare drive
            // root keeps its separator.
            return Path.TrimEndingDirectorySeparator(full);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    private static bool IsNetworkOrDevicePath(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal)
        || path.StartsWith("//", StringComparison.Ordinal)
        || path.StartsWith(@"\\?\", StringComparison.Ordinal)
        || path.StartsWith(@"\\.\", StringComparison.Ordinal);

    /// <summary>
    /// After normalization a drive path has one colon, at the volume separator; any later colon
    /// marks stream syntax. Other systems always return false.
    /// </summary>
    private static bool ContainsAlternateDataStream(string fullPath)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        var first = fullPath.IndexOf(Path.VolumeSeparatorChar);
        return first >= 0 && fullPath.IndexOf(Path.VolumeSeparatorChar, first + 1) >= 0;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2101:Specify marshaling for P/Invoke string arguments", Justification = "filePath is a fixed-size mutable Unicode StringBuilder, the Win32 ABI buffer required by GetFinalPathNameByHandle; marshaling only the borrowed SafeHandle.")]
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(
        SafeFileHandle file, StringBuilder filePath, uint filePathLength, uint flags);

    private static string GetFinalWindowsPath(SafeFileHandle handle)
    {
        // 32,768 characters fits the longest Windows path; a returned length at or above capacity
        // means the name did not fit and is treated as failure.
        var builder = new StringBuilder(32_768);
        var length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        if (length == 0 || length >= (uint)builder.Capacity)
        {
            throw new IOException(
                "Could not resolve opened file path.",
                new Win32Exception(Marshal.GetLastWin32Error()));
        }
        var value = builder.ToString();
        // Flag 0 returns a "\\?\" prefixed name. Example: "\\?\C:\R\f" becomes "C:\R\f", and
        // "\\?\UNC\srv\share\f" becomes "\\srv\share\f", which the caller's network check then
        // rejects.
        if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            return @"\\" + value[8..];
        if (value.StartsWith(@"\\?\", StringComparison.Ordinal))
            return value[4..];
        return value;
    }
}
