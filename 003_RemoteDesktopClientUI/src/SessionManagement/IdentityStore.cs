using System.IO;
using System.Text.Json;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Client.SessionManagement;

/// <summary>
/// This device's identity towards the server: the ID it was given last (asked for again on the next
/// start) and the secret that proves the ID is ours. Customer and support mode share it.
/// </summary>
public sealed class IdentityStore
{
    private readonly string _path;
    private readonly object _lock = new();

    public IdentityStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belleza", "identitaet.json");
        Data? data = null;
        try
        {
            if (File.Exists(_path))
                data = JsonSerializer.Deserialize<Data>(File.ReadAllText(_path));
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }

        CustomerId = data?.CustomerId;
        // A device without a stored secret makes one; losing the file means the old ID is not
        // ours any more.
        DeviceSecret = string.IsNullOrEmpty(data?.DeviceSecret) ? TokenGenerator.NewToken() : data!.DeviceSecret;
        if (data?.DeviceSecret != DeviceSecret) Save();
    }

    public string? CustomerId { get; private set; }
    public string DeviceSecret { get; }

    public void SaveCustomerId(string id)
    {
        CustomerId = id;
        Save();
    }

    private void Save()
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(new Data(CustomerId, DeviceSecret)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private sealed record Data(string? CustomerId, string DeviceSecret);
}
