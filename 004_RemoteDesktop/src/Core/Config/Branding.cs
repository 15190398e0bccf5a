/*
 * Holds the product's fixed names, service text and default endpoints. It also derives version
 * strings from the running program's assembly attributes. The informational version is read once,
 * when the class is first used, and is shared by Version and BuildId.
 */
using System.Reflection;

namespace RemoteDesktop.Core.Config;

public static class Branding
{
    public const string ProductName = "SelneRa";
    public const string ExecutableName = "SelneRa.exe";
    public const string DefaultOperatorName = "Uzak destek";

    public const string ServiceName = "SelneRaService";
    public const string ServiceDescription =
        "SelneRa uzak destek baglantisini yonetir. Baglanti kuruldugunda ekranda uyari bandi gosterilir.";

    public const string InstallFolder = "SelneRa";
    public const string DataFolder = "SelneRa";

    // The informational version, e.g. 0.5.2+abc1234. Version is the part before the '+'.
    // With a commit suffix: "0.5.3 (1a2b3c0)", so the header says which build it is. With no
    // suffix only the number shows.
    public static string Version => Informational.Split('+')[0];
    public static string BuildId
    {
        get
        {
            var parts = Informational.Split('+');
            // Example: 0.5.2+abc1234def gives 0.5.2 (abc1234). A suffix shorter than seven
            // characters shows only 0.5.2.
            return parts.Length > 1 && parts[1].Length >= 7 ? $"{parts[0]} ({parts[1][..7]})" : parts[0];
        }
    }

    // The default relay.
    public const string DefaultRelayUrl = "wss://relay.remote-support.example";

    // The update endpoint, read separately from the relay.
    public const string DefaultUpdateUrl = "https://www.remote-support.example/indir/surum.json";

    static readonly string Informational = ReadInformational();

    static string ReadInformational()
    {
        // The entry assembly is the app that is running. When there is none, this library's own
        // assembly is used.
        var asm = Assembly.GetEntryAssembly() ?? typeof(Branding).Assembly;
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            return informational;
        }
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
