/*
 * Appends timestamped lines to one machine-wide log file and tells in-process listeners about each
 * message. Every write runs under one lock, in this order: the file's folder is created, the file
 * is trimmed if too large, then the line is appended. Because of the lock, appends from different
 * threads of this process do not interleave. All failures are swallowed, so logging never
 * interrupts the caller.
 */
using System.Text;

namespace RemoteDesktop.Core.Files;

// The transfer log, so a machine nobody is sitting at can say what moved through it and when.
public static class TransferLog
{
    /// <summary>
    /// The limit is 1 MiB and is checked before each append.
    /// </summary>
    const long MaxBytes = 1024 * 1024;
    static readonly object Gate = new();
    static string? _path;

    /// <summary>
    /// Resolved on first use and cached for the rest of the process.
    /// </summary>
    public static string Path => _path ?? (_path = ResolvePath());

    // Raised after a line is written, so a listener can repaint its list without a disk watcher.
    public static event Action<string>? Appended;

    public static void Append(string message)
    {
        // Local time, day first, with two spaces before the message.
        var line = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss}  {message}";
        try
        {
            lock (Gate)
            {
                var path = Path;
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                Rotate(path);
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // A full disk or a locked file loses a log line, nothing more.
        }
        try
        {
            // Runs outside the lock, even when the write failed, and receives the message without
            // its timestamp.
            Appended?.Invoke(message);
        }
        catch
        {
            // A listener that throws must not decide the log entry
        }
    }

    // Keep the newer half once the file crosses the limit; no timestamps are parsed for this.
    static void Rotate(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < MaxBytes)
            {
                return;
            }
            var lines = File.ReadAllLines(path);
            // Counts lines, not bytes: 10,001 lines keep the last 5,001. A few very long lines can
            // leave the file still over the limit, and the next append trims it again.
            var keep = lines.Skip(lines.Length / 2);
            File.WriteAllLines(path, keep, Encoding.UTF8);
        }
        catch
        {
            // Leave the file as it is; appending a little past the limit is harmless.
        }
    }

    static string ResolvePath()
    {
        // In ProgramData so every account on the machine reads the same one.
        var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return System.IO.Path.Combine(data, "SelneRa", "aktarim.log");
    }
}
