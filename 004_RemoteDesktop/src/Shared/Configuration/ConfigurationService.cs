using System.Text.Json;

namespace RemoteDesktop.Shared.Configuration;

/// <summary>
/// Loads and saves the agent's <see cref="AppSettings"/> as one JSON file (agent.json).
/// </summary>
public class ConfigurationService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly object _lock = new();

    public ConfigurationService(string filePath)
    {
        FilePath = filePath;
    }

    /// <summary>%LocalAppData%\QUATELOR\RemoteDesktop\agent.json</summary>
    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QUATELOR", "RemoteDesktop", "agent.json");

    public string FilePath { get; }
    public AppSettings Settings { get; private set; } = new();

    public AppSettings Load(MissingConfigurationPolicy missing)
    {
        lock (_lock)
        {
            if (!File.Exists(FilePath))
            {
                if (missing == MissingConfigurationPolicy.Fail)
                    throw new FileNotFoundException("Agent configuration not found.", FilePath);
                Settings = new AppSettings();
                Save();
                return Settings;
            }
            Settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions)
                ?? throw new InvalidDataException($"Agent configuration is empty: {FilePath}");
            return Settings;
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Settings, JsonOptions));
        }
    }
}
