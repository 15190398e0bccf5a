using System.Text.Json;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// Reads an <see cref="InputCommand"/> sent over the P2P input channel as JSON
/// (the sender writes it with JsonSerializer.Serialize).
/// </summary>
public static class P2PInputJson
{
    public static InputCommand? Parse(string json) => JsonSerializer.Deserialize<InputCommand>(json);
}
