/*
 * Loads one translation dictionary at a time into static state and answers key lookups from it.
 * Available lists the codes on offer. Load replaces the current dictionary, reading it through
 * ReadSource, and TryGet reads whatever Load left in _entries. Until a Load succeeds, TryGet
 * always returns false and LoadedCode stays empty, so callers show their English text.
 */
using System.Text.Json;

namespace RemoteDesktop.Core.Config;

// The dictionaries behind the apps' interface text. English lives in the binary; other languages
// are JSON files, either in a diller folder beside the executable or embedded in the binary. Keys
// that are missing fall back to the built-in English, so a partial dictionary still shows a
// complete interface.
public static class LanguageCatalog
{
    const string FolderName = "diller";
    /// <summary>
    /// Null means no translation is loaded and every lookup falls back.
    /// </summary>
    static Dictionary<string, string>? _entries;

    // Where the loose files live.
    public static string Folder => Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, FolderName);
    /// <summary>
    /// An embedded name is this prefix, then the code, then .json, e.g.
    /// RemoteDesktop.Core.diller.de.json for de.
    /// </summary>
    const string ResourcePrefix = "RemoteDesktop.Core.diller.";

    // Codes available right now: the files in the folder plus the dictionaries baked into the
    // binary.
    public static IReadOnlyList<string> Available()
    {
        // The sorted set merges both sources, so a code that is both embedded and a file appears
        // once. English appears only if a file or resource exists for it.
        var codes = new SortedSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (var resource in typeof(LanguageCatalog).Assembly.GetManifestResourceNames())
            {
                if (resource.StartsWith(ResourcePrefix, StringComparison.Ordinal) && resource.EndsWith(".json", StringComparison.Ordinal))
                {
                    // Cuts off the prefix and the .json suffix and lowercases what is left.
                    var name = resource[ResourcePrefix.Length..^".json".Length].ToLowerInvariant();
                    if (name.Length > 0) codes.Add(name);
                }
            }
        }
        catch
        {
        }
        try
        {
            if (Directory.Exists(Folder))
            {
                foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    if (!string.IsNullOrWhiteSpace(name)) codes.Add(name.ToLowerInvariant());
                }
            }
        }
        catch
        {
            // An unreadable folder adds nothing; English still works.
        }
        return codes.ToArray();
    }

    // The dictionary itself: the loose file wins, so a translator can reword one line without
    // rebuilding; the copy baked into the binary is the fallback.
    static string? ReadSource(string code)
    {
        try
        {
            var loose = Path.Combine(Folder, code + ".json");
            // Any error reading the loose file falls through to the embedded copy.
            if (File.Exists(loose)) return File.ReadAllText(loose);
        }
        catch
        {
        }
        try
        {
            using var stream = typeof(LanguageCatalog).Assembly.GetManifestResourceStream(ResourcePrefix + code + ".json");
            // With no resource of that name the code is unknown, and Load keeps English.
            if (stream is null) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    public static void Load(string code)
    {
        // Cleared first, so a failed load leaves no earlier language behind.
        _entries = null;
        LoadedCode = string.Empty;
        if (string.IsNullOrWhiteSpace(code)) return;
        try
        {
            var text = ReadSource(code.ToLowerInvariant());
            if (text is null) return;
            // Only a flat object of string values parses. A number or a nested object throws, and
            // the exception is caught below.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(text);
            // An empty object counts as no dictionary.
            if (parsed is null || parsed.Count == 0) return;
            // Copied with an ordinal comparer, so keys must match exactly, case included.
            _entries = new Dictionary<string, string>(parsed, StringComparer.Ordinal);
            // LoadedCode is set only after the dictionary is in place.
            LoadedCode = code.ToLowerInvariant();
        }
        catch
        {
            // A broken file leaves English in place and never throws at startup.
            _entries = null;
            LoadedCode = string.Empty;
        }
    }

    public static bool TryGet(string key, out string value)
    {
        value = string.Empty;
        if (_entries is null || key.Length == 0)
        {
            return false;
        }
        if (!_entries.TryGetValue(key, out var found) || string.IsNullOrEmpty(found))
        {
            return false; // missing or empty key: the caller shows English
        }
        value = found;
        return true;
    }

    /// <summary>
    /// Empty whenever built-in English is in use; otherwise it holds the lowercased code that
    /// loaded.
    /// </summary>
    public static string LoadedCode { get; private set; } = string.Empty;
}
