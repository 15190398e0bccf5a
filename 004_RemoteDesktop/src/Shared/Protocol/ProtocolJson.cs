using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Shared.Protocol;

public static class ProtocolJson
{
    /// <summary>
    /// Input nested deeper than 16 levels throws JsonException, which TryParse turns into null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 16,
    };

    /// <summary>
    /// Payload is serialized by its runtime type, keeping derived-class properties; each envelope
    /// gets a fresh nonce.
    /// </summary>
    public static SignalingEnvelope Create(string type, object? payload, long seq, long ts,
        string? sessionId = null, string? token = null) => new()
    {
        Type = type,
        Seq = seq,
        Ts = ts,
        Nonce = TokenGenerator.NewNonce(),
        SessionId = sessionId,
        Token = token,
        Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType(), Options),
    };

    public static string Serialize(SignalingEnvelope env) => JsonSerializer.Serialize(env, Options);

    /// <summary>
    /// Never trusts incoming message content: length limits on strings.
    /// </summary>
    public static SignalingEnvelope? TryParse(string json)
    {
        try
        {
            var env = JsonSerializer.Deserialize<SignalingEnvelope>(json, Options);
            // Type and Nonce are required, at most 64 chars; SessionId (64) and Token (128) may be
            // absent.
            if (env is null || string.IsNullOrEmpty(env.Type) || env.Type.Length > 64) return null;
            if (string.IsNullOrEmpty(env.Nonce) || env.Nonce.Length > 64) return null;
            if ((env.SessionId?.Length ?? 0) > 64 || (env.Token?.Length ?? 0) > 128) return null;
            return env;
        }
        catch (JsonException) { return null; }
    }
}

public sealed class BellezaExpiredException : Exception
{
    public BellezaExpiredException() : base("Diese Belleza-Version ist abgelaufen.")
    {
    }
}
