/*
 * Writes timestamped log lines to the console and, after Initialize, also appends them to a file,
 * with one lock guarding the writer.
 */
namespace RemoteDesktop.Agent.Services;

public sealed class AgentLoggingService : IDisposable
{
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private string? _filePath;

    public string? FilePath => _filePath;

    public void Initialize(string logFilePath)
    {
        lock (_lock)
        {
            _filePath = logFilePath;
            // Opens in append mode, so earlier runs' lines are kept.
            _writer = new StreamWriter(_filePath, append: true);
        }
    }

    public void Log(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
        Console.WriteLine(line);

        lock (_lock)
        {
            // Before Initialize or after Dispose the writer is null and lines go to the console
            // only.
            _writer?.WriteLine(line);
            // Flushing each line keeps the file current if the process ends abruptly.
            _writer?.Flush();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }
    }
}
