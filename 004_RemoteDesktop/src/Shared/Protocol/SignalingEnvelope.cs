using System;
using System.Text.Json;

namespace RemoteDesktop.Shared.Protocol;

/// <summary>
/// Umschlag jeder Nachricht zwischen Client und Signaling-Server.
///
/// Der Server ist in diesem Modell nicht vertrauenswürdig: alles, was er sendet,
/// wird prinzipiell als möglicher Angriff behandelt. Deshalb trägt JEDE Nachricht
/// eine monotone Sequenzzahl und einen Zeitstempel – dagegen schützt der
/// Replay-Schutz, falls der Server manipuliert wird.
/// </summary>
public sealed class SignalingEnvelope
{
    public string Type { get; set; } = "";
    public long Seq { get; set; }
    public long Ts { get; set; }
    /// <summary>
    /// ReplayGuard reads only Seq and Ts.
    /// </summary>
    public string Nonce { get; set; } = "";
    public string? SessionId { get; set; }
    public string? Token { get; set; }
    /// <summary>
    /// Null when the message has no payload.
    /// </summary>
    public JsonElement? Payload { get; set; }

    public T? GetPayload<T>() where T : class
    {
        // Arrays, primitives and JSON null all yield null.
        if (Payload is null || Payload.Value.ValueKind != JsonValueKind.Object) return null;
        // Only JsonException is turned into null; other exceptions propagate.
        try { return Payload.Value.Deserialize<T>(ProtocolJson.Options); }
        catch (JsonException) { return null; }
    }
}
