using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesktop.Client.SessionManagement;

/// <summary>
/// How the screen is shared. The ranges are the ones the settings tab shows; every value that is
/// applied or loaded is clamped to them.
/// </summary>
public sealed class ClientSettings
{
    public const int MinFramesPerSecond = 1, MaxFramesPerSecondLimit = 30;
    public const int MinJpegQuality = 20, MaxJpegQuality = 95;
    public const int MinWidth = 640, MaxWidthLimit = 3840;

    public int MaxFramesPerSecond { get; init; } = 10;
    public int JpegQuality { get; init; } = 70;
    public int MaxWidth { get; init; } = 1920;

    /// <summary>Where these settings were read from and are written back to.</summary>
    [JsonIgnore]
    internal string FilePath { get; private init; } = DefaultPath;

    private static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belleza", "kunde.json");

    /// <summary>
    /// A missing, unreadable or unparsable file gives the defaults; null reads the default place.
    /// </summary>
    public static ClientSettings Load(string? path)
    {
        path ??= DefaultPath;
        try
        {
            if (File.Exists(path))
                return (JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path)) ?? new()).ClampedFor(path);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
        return new ClientSettings { FilePath = path };
    }

    internal ClientSettings ClampedFor(string path) => new()
    {
        MaxFramesPerSecond = Math.Clamp(MaxFramesPerSecond, MinFramesPerSecond, MaxFramesPerSecondLimit),
        JpegQuality = Math.Clamp(JpegQuality, MinJpegQuality, MaxJpegQuality),
        MaxWidth = Math.Clamp(MaxWidth, MinWidth, MaxWidthLimit),
        FilePath = path,
    };

    /// <summary>A failed write keeps the values for this run only.</summary>
    internal void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
