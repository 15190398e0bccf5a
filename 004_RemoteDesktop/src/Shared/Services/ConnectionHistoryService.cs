/*
 * Keeps a list of recently used servers, newest first, capped at 20 and stored as camelCase JSON.
 * The constructor loads the file, and each mutating method changes the list under one lock and
 * then rewrites the whole file. Entries are matched by server URL, ignoring case. Load and Save
 * swallow errors, so an unreadable file gives an empty history and a failed write leaves memory
 * ahead of disk.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesktop.Shared.Services;

public class ConnectionHistoryService
{
    private const int MaxEntries = 20;
    private readonly string _filePath;
    private readonly object _lock = new();

    /// <summary>
    /// Null DisplayName values are left out of the JSON and come back as null on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public ConnectionHistoryService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QUATELORRemoteDesktop", "connection-history.json"))
    {
    }

    public ConnectionHistoryService(string filePath)
    {
        _filePath = filePath;
        // Field initializers run before this body, so the empty _entries list exists and Load then
        // replaces it.
        Load();
    }

    private List<ConnectionEntry> _entries = new();

    public IReadOnlyList<ConnectionEntry> GetHistory()
    {
        lock (_lock)
        {
            // This wraps a copy taken under the lock; it does not reflect later edits.
            return _entries.ToList().AsReadOnly();
        }
    }

    public void AddEntry(string serverUrl, string username)
    {
        // A blank URL is ignored and nothing is saved.
        if (string.IsNullOrWhiteSpace(serverUrl))
            return;

        lock (_lock)
        {
            // Replace existing entry with same server URL and move it to the front
            var existing = _entries.FirstOrDefault(
                e => string.Equals(e.ServerUrl, serverUrl, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // A null username keeps the stored one, and the timestamp moves to now.
                var updated = existing with
                {
                    Username = username ?? existing.Username,
                    LastConnected = DateTime.UtcNow
                };
                _entries.Remove(existing);
                _entries.Insert(0, updated);
            }
            else
            {
                _entries.Insert(0, new ConnectionEntry(serverUrl, username, DateTime.UtcNow));
            }

            // The list is kept newest first, so dropping the tail removes the oldest; a 21st new
            // URL drops the former 20th.
            if (_entries.Count > MaxEntries)
            {
                _entries = _entries.Take(MaxEntries).ToList();
            }

            // Sorting restores time order in case the loaded or edited order differs.
            _entries = _entries.OrderByDescending(e => e.LastConnected).ToList();
            Save();
        }
    }

    public void RemoveEntry(string serverUrl)
    {
        lock (_lock)
        {
            // Every entry with a matching URL is removed, and the file is rewritten even when
            // nothing matched.
            _entries.RemoveAll(
                e => string.Equals(e.ServerUrl, serverUrl, StringComparison.OrdinalIgnoreCase));
            Save();
        }
    }

    public void SetDisplayName(string serverUrl, string displayName)
    {
        lock (_lock)
        {
            var existing = _entries.FirstOrDefault(
                e => string.Equals(e.ServerUrl, serverUrl, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                var index = _entries.IndexOf(existing);
                // The entry is replaced in place, so its position and LastConnected stay the same;
                // an unknown URL causes no save.
                _entries[index] = existing with { DisplayName = displayName };
                Save();
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            Save();
        }
    }

    private void Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    // A JSON null literal deserializes to null and becomes an empty list.
                    _entries = JsonSerializer.Deserialize<List<ConnectionEntry>>(json, JsonOptions) ?? new();
                    _entries = _entries.OrderByDescending(e => e.LastConnected).ToList();
                }
            }
            catch (Exception)
            {
                // Malformed JSON, access errors and any other failure leave an empty history.
                _entries = new();
            }
        }
    }

    /// <summary>
    /// Callers hold _lock, which keeps serialization from seeing a list that is being changed.
    /// </summary>
    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(_entries, JsonOptions);
            File.WriteAllText(_filePath, json);
        }
        catch (Exception)
        {
            // Ignore save failures silently — history is non-critical
        }
    }

    /// <summary>
    /// Entries are immutable; updates build copies with with-expressions, and Remove finds them by
    /// value equality.
    /// </summary>
    public record ConnectionEntry(
        string ServerUrl,
        string Username,
        DateTime LastConnected,
        string? DisplayName = null);
}
