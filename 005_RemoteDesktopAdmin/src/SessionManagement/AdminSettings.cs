using System.IO;
using System.Text.Json;

namespace RemoteDesktop.Admin.SessionManagement;

public sealed class AdminSettings
{
    public string DisplayName { get; set; } = "";

    private static string LocalPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belleza", "helfer.json");
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Missing, unparsable or unreadable files (JsonException or IOException) yield default
    /// settings instead of throwing.
    /// </summary>
    public static AdminSettings Load()
    {
        var s = new AdminSettings();
        try
        {
            if (File.Exists(LocalPath))
            {
                var data = JsonSerializer.Deserialize<LocalData>(File.ReadAllText(LocalPath), Json);
                // A blank or whitespace-only stored name, or a file holding JSON null, leaves
                // DisplayName as the empty default.
                if (!string.IsNullOrWhiteSpace(data?.DisplayName)) s.DisplayName = data!.DisplayName;
            }
        }
        catch (Exception e) when (e is JsonException or IOException) { }
        return s;
    }

    public void SaveDisplayName(string name)
    {
        // The in-memory name changes even if writing the file then fails with an IOException.
        DisplayName = name;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LocalPath)!);
            File.WriteAllText(LocalPath, JsonSerializer.Serialize(new LocalData(name)));
        }
        catch (IOException) { }
    }

    private sealed record LocalData(string DisplayName);
}
