/*
 * Builds the listings a remote file browser shows, plus small helpers around them. An empty path
 * yields the ready drives. Any other path yields its folders first and then its files, each made
 * into a FileEntry by a helper that returns null instead of throwing, so one unreadable entry
 * drops out while the rest of the folder still lists. Parent walks back up and returns an empty
 * string past a root, so the next List call lands on the drive list again. HumanSize formats byte
 * counts for display, and EnsureUnique picks a free name before something is written.
 */
namespace RemoteDesktop.Core.Files;

public static class FileService
{
    // Empty path → the drive list.
    public static FileEntry[] List(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return ListDrives();
        }

        // GetFullPath resolves a relative path against the process's current directory. A missing
        // or denied folder throws from the enumerations below to the caller, because only
        // per-entry failures are caught.
        var full = Path.GetFullPath(path);
        var entries = new List<FileEntry>();

        foreach (var dir in Directory.EnumerateDirectories(full))
        {
            var entry = TryDirectory(dir);
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }

        foreach (var file in Directory.EnumerateFiles(full))
        {
            var entry = TryFile(file);
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }

        // Within each group the order is the enumeration order; nothing is sorted here.
        return entries.ToArray();
    }

    public static FileEntry[] ListDrives()
    {
        var entries = new List<FileEntry>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            bool ready;
            // IsReady can throw for some drives, and those count as not ready. A drive that is not
            // ready is not listed at all.
            try { ready = drive.IsReady; } catch { ready = false; }
            if (ready)
            {
                // The drive name, e.g. C:\, doubles as the path, so passing it back to List lists
                // that root.
                entries.Add(new FileEntry { Name = drive.Name, IsDirectory = true, Size = 0, ModifiedUtc = DateTime.MinValue, FullPath = drive.Name });
            }
        }
        return entries.ToArray();
    }

    static FileEntry? TryDirectory(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);

            // Hidden system folders are left out of the listing.
            if ((info.Attributes & FileAttributes.System) != 0 && (info.Attributes & FileAttributes.Hidden) != 0)
            {
                return null;
            }

            return new FileEntry
            {
                Name = info.Name,
                IsDirectory = true,
                Size = 0,
                ModifiedUtc = info.LastWriteTimeUtc,
                FullPath = info.FullName,
            };
        }
        catch
        {
            return null; // locked folder: leave it out
        }
    }

    static FileEntry? TryFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return new FileEntry
            {
                Name = info.Name,
                IsDirectory = false,
                Size = info.Length,
                ModifiedUtc = info.LastWriteTimeUtc,
                FullPath = info.FullName,
            };
        }
        catch
        {
            // Any failure reading the length or the time drops just this file.
            return null;
        }
    }

    public static string Parent(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        try
        {
            // Example: C:\Work\Docs gives C:\Work, and C:\ has no parent, so it gives an empty
            // string.
            var parent = Directory.GetParent(Path.GetFullPath(path));
            return parent?.FullName ?? string.Empty; // beyond the root → the drive list
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string HumanSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int u = 0;
        // Divides by 1024 until the value is under 1024 or TB is reached. For example, 1536 gives
        // 1.5 KB and 512 stays 512 B. A negative count never enters the loop. Number formatting
        // follows the current culture.
        while (value >= 1024 && u < units.Length - 1)
        {
            value /= 1024;
            u++;
        }
        return u == 0 ? $"{bytes:N0} {units[u]}" : $"{value:N1} {units[u]}";
    }

    public static string EnsureUnique(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }

        var dir = Path.GetDirectoryName(path) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        // For report.txt the candidates are report (2).txt, report (3).txt and so on. A folder of
        // that name counts as taken too.
        for (var i = 2; i < 10000; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return path; // an implausible number of copies; let the transfer fail on its own
    }
}
