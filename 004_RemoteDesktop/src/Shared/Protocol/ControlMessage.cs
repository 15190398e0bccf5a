using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesktop.Shared.Protocol;

/// <summary>
/// Control-Nachrichten auf dem "lossy"-Kanal: Bildbestätigung, Eingabeereignisse,
/// Cursor-Form und Heartbeat. Die JSON-Nutzlast ist in der Größe begrenzt und wird vollständig geprüft.
/// </summary>
public sealed partial class ControlMessage
{
    public const string MouseMove = "mm";
    public const string MouseDown = "md";
    public const string MouseUp = "mu";
    public const string MouseWheel = "wh";
    public const string KeyDown = "kd";
    public const string KeyUp = "ku";
    public const string Heartbeat = "hb";
    public const string FrameAck = "ack";
    public const string Bye = "bye";
    public const string Cursor = "cur";

    public const string Left = "l", Right = "r", Middle = "m";

    /// <summary>
    /// The short keys are the wire format, and renaming them breaks the other side.
    /// </summary>
    [JsonPropertyName("t")] public string T { get; set; } = "";
    [JsonPropertyName("x")] public double? X { get; set; }   // normalisiert 0..1 im Sendebild
    [JsonPropertyName("y")] public double? Y { get; set; }
    [JsonPropertyName("b")] public string? B { get; set; }   // Mausknopf
    [JsonPropertyName("d")] public int? D { get; set; }      // Rad-Delta
    [JsonPropertyName("vk")] public int? Vk { get; set; }    // virtueller Tastencode
    [JsonPropertyName("f")] public uint? F { get; set; }     // FrameId für ack
    [JsonPropertyName("r")] public string? R { get; set; }   // Grund bei "bye"
    [JsonPropertyName("c")] public string? C { get; set; }   // Cursor-Form

    public static readonly IReadOnlySet<string> CursorShapes = new HashSet<string>
    { "arrow", "ibeam", "hand", "wait", "busy", "cross", "ns", "we", "nwse", "nesw", "move", "no", "help", "none" };

    /// <summary>
    /// Null members are left out, so a heartbeat serializes as {"t":"hb"}.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Liefert null bei JEDEM Verstoß: übergroße Nutzlast, ungültiges JSON oder eine Nachricht,
    /// die die Prüfung nicht besteht – niemals ein teilvalidiertes Objekt.
    /// </summary>
    public static ControlMessage? TryParse(string json)
    {
        // The limit counts UTF-16 characters before any parsing.
        if (json.Length > 1024) return null;
        try
        {
            var m = JsonSerializer.Deserialize<ControlMessage>(json, Json);
            // Returns a message only when IsValid accepts it, so callers never see a partly
            // checked object.
            return m is not null && m.IsValid() ? m : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Wahr für einen vorhandenen Wert im Bereich 0..1.</summary>
    internal static bool IsNormalized(double? v) => v is >= 0 and <= 1;

    /// <summary>
    /// Cursor, ack, heartbeat and bye are not input.
    /// </summary>
    public bool IsInput => T is MouseMove or MouseDown or MouseUp or MouseWheel or KeyDown or KeyUp;

    public static ControlMessage Move(double x, double y) => new() { T = MouseMove, X = x, Y = y };
    public static ControlMessage Button(bool down, string button, double x, double y) => new() { T = down ? MouseDown : MouseUp, B = button, X = x, Y = y };
    public static ControlMessage Wheel(int delta) => new() { T = MouseWheel, D = delta };
    public static ControlMessage Key(bool down, int vk) => new() { T = down ? KeyDown : KeyUp, Vk = vk };
    public static ControlMessage Ack(uint frameId) => new() { T = FrameAck, F = frameId };
    public static ControlMessage Hb() => new() { T = Heartbeat };
    public static ControlMessage ByeMsg(string reason) => new() { T = Bye, R = reason };
    public static ControlMessage CursorAt(double x, double y, string shape) => new() { T = Cursor, X = x, Y = y, C = shape };
    /// <summary>
    /// No coordinates are sent, and "none" is one of the CursorShapes.
    /// </summary>
    public static ControlMessage CursorHidden() => new() { T = Cursor, C = "none" };
}
