using System.IO;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Client.SessionManagement;

/// <summary>Keeps the paired admin devices and the fixed password that comes with them.</summary>
public sealed class PairingStore
{
    private readonly string _path;

    public PairingStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belleza", "kopplung.json");
    }

    /// <summary>A missing or unreadable file is an empty pairing.</summary>
    public DevicePairing Load()
    {
        try
        {
            if (File.Exists(_path)) return DevicePairing.Deserialize(File.ReadAllBytes(_path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return new DevicePairing();
    }

    public void Save(DevicePairing pairing)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path, pairing.Serialize());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
