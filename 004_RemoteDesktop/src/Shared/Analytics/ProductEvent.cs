namespace RemoteDesktop.Shared.Analytics;

/// <summary>
/// Immutable record of a product event ready for downstream shipping.
/// Property values are limited to PII-safe primitives; analytics sinks must
/// not insert raw Id / Token / Signature / ArgumentsJson / Stdout / Stderr or
/// WorkingDirectory.
/// </summary>
public sealed record ProductEvent(
    string Name,
    string DistinctId,
    IReadOnlyDictionary<string, object> Properties,
    DateTime Timestamp);

/// <summary>
/// Sink for the product analytics pipeline. Sinks MUST be non-blocking —
/// implementations should enqueue and return immediately, deferring network
/// I/O to background threads.
/// </summary>
public interface IProductEventSink
{
    /// <summary>
    /// Callers may be on hot paths such as frame or input handling, so an implementation that
    /// blocks here stalls the caller; throwing here surfaces in the caller too.
    /// </summary>
    void Enqueue(ProductEvent evt);
}

/// <summary>
/// Deterministic HMAC-SHA256 pseudonym helper for product analytics. The
/// pseudonym is the hex form of the first 16 bytes of the salted HMAC.
/// </summary>
public static class ProductEventPseudonym
{
    /// <summary>
    /// Same salt and id always give the same 32-character hex string, so one entity maps to a
    /// stable pseudonym across events without exposing the raw Guid.
    /// </summary>
    public static string Hmac(string salt, Guid id)
    {
        if (string.IsNullOrEmpty(salt))
            throw new ArgumentException("Posthog pseudonym salt must be non-empty.", nameof(salt));

        using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(salt));
        // Hashes the Guid's 16-byte binary form, not its string form, so this never matches the
        // string overload fed the same Guid as text.
        var bytes = hmac.ComputeHash(id.ToByteArray());
        // Keeps 16 of the 32 HMAC bytes; two hex characters per byte gives 32 characters.
        return Convert.ToHexString(bytes.AsSpan(0, 16));
    }

    public static string Hmac(string salt, string input)
    {
        if (string.IsNullOrEmpty(salt))
            throw new ArgumentException("Posthog pseudonym salt must be non-empty.", nameof(salt));

        using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(salt));
        // A null input is hashed as the empty string, so null and "" yield the same pseudonym.
        var bytes = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input ?? string.Empty));
        return Convert.ToHexString(bytes.AsSpan(0, 16));
    }
}
