using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace RemoteDesktop.Shared.Localization;

/// <summary>
/// The app's texts, in 20 languages.
///
/// The texts do not live in the code but as lists, one per language, embedded as a resource.
/// A text is addressed by its key.
/// A language without its own list falls back to German; a key that exists nowhere is written as
/// it is, so that a lack becomes visible instead of being empty.
/// </summary>
public static class Loc
{
    /// <summary>The language shown by default</summary>
    public const string Default = "DE";

    /// <summary>The language codes with their own list</summary>
    public static readonly string[] Languages = ["AR", "DA", "DE", "EL", "EN", "ES", "FI", "FR", "GA", "GD", "IT", "JA", "KO", "MS", "NL", "NO", "PT", "SV", "TR", "VL"];

    /// <summary>Languages that are read from right to left</summary>
    private static readonly string[] RightToLeftLanguages = ["AR"];

    /// <summary>Each list is only read once</summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Cache = new();

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = false };

    private static string _current = Default;

    /// <summary>The current language, for example "DE". Only holds the saved choice after <see cref="LoadSaved"/>.</summary>
    public static string Current
    {
        get => _current;
        set
        {
            var normalized = Normalize(value);
            // Setting the same language again neither writes the file nor raises Changed.
            if (normalized == _current) return;
            _current = normalized;
            // Save swallows a failed write, so Changed still fires and the choice lasts only until
            // the program exits.
            Save(normalized);
            Changed?.Invoke();
        }
    }

    /// <summary>Announced after every language change</summary>
    public static event Action? Changed;

    /// <summary>
    /// The text to a key, in the current language. Without its own text it takes German, without that it takes the
    /// key itself, so that a lack is visible in the program.
    /// </summary>
    public static string T(string key)
        => (Table(_current).TryGetValue(key, out var text) || Table(Default).TryGetValue(key, out text)) ? text : key;

    /// <summary>German independent of the current language.</summary>
    public static string German(string key) => Table(Default).TryGetValue(key, out var text) ? text : key;

    /// <summary>Whether the current language is written from right to left</summary>
    public static bool IsRightToLeft => Array.IndexOf(RightToLeftLanguages, _current) >= 0;

    /// <summary>
    /// The text with its slots filled in.
    /// </summary>
    public static string T(string key, params object[] args)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(key), args);

    /// <summary>
    /// Unknown or empty codes become German: " en " gives "EN", while "xx" or null gives "DE".
    /// </summary>
    public static string Normalize(string? code)
        => (code ?? "").Trim().ToUpperInvariant() is var c && Array.IndexOf(Languages, c) >= 0 ? c : Default;

    /// <summary>
    /// Sets the field directly, so loading neither writes the file back nor raises Changed.
    /// </summary>
    public static void LoadSaved()
    {
        try
        {
            if (File.Exists(SettingsPath))
                _current = Normalize(JsonSerializer.Deserialize<Stored>(File.ReadAllText(SettingsPath), Json)?.Language);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { _current = Default; }
    }

    private static Dictionary<string, string> Table(string code)
        => Cache.GetOrAdd(code, static c =>
        {
            var assembly = typeof(Loc).Assembly;
            // For "EN" this looks up "<assembly name>.Localization.strings.en.json", so resource
            // file names must be lower case.
            var name = $"{assembly.GetName().Name}.Localization.strings.{c.ToLowerInvariant()}.json";
            using var stream = assembly.GetManifestResourceStream(name);
            // A missing list is cached as empty and never retried, so lookups fall through to
            // German and then to the key.
            if (stream is null) return [];
            // A list that fails to parse is also cached as empty.
            try { return JsonSerializer.Deserialize<Dictionary<string, string>>(stream, Json) ?? []; }
            catch (JsonException) { return []; }
        });

    // Where the choice is remembered.
    private static string SettingsPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belleza", "sprache.json");

    private static void Save(string code)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Written with default options, so the property name stays "Language" and matches the
            // case-sensitive read in LoadSaved.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Stored(code)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A texts list, for tests</summary>
    internal static Dictionary<string, string> TableFor(string code) => Table(code);

    private sealed record Stored(string Language);
}
