using System.ComponentModel.DataAnnotations;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Key exchange request sent by client to agent
/// </summary>
public class KeyExchangeRequest
{
    /// <summary>
    /// Client's public key (Curve25519, base64 encoded)
    /// </summary>
    [Required]
    public string PublicKey { get; set; } = string.Empty;

    /// <summary>
    /// Random nonce for session uniqueness (base64 encoded, 24 bytes)
    /// </summary>
    [Required]
    public string Nonce { get; set; } = string.Empty;

    /// <summary>
    /// Protocol version
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Timestamp for replay protection
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// Client's long-term identity public key, base64-encoded.
    /// Optional for backward compatibility with peers that do not send it.
    /// </summary>
    public string? IdentityPublicKey { get; set; }
}

/// <summary>
/// Key exchange response sent by agent to client
/// </summary>
public class KeyExchangeResponse
{
    /// <summary>
    /// Agent's public key (Curve25519, base64 encoded)
    /// </summary>
    [Required]
    public string PublicKey { get; set; } = string.Empty;

    /// <summary>
    /// Echo of request nonce for session binding (base64)
    /// </summary>
    [Required]
    public string RequestNonce { get; set; } = string.Empty;

    /// <summary>
    /// Agent's own nonce (base64)
    /// </summary>
    [Required]
    public string ResponseNonce { get; set; } = string.Empty;

    /// <summary>
    /// Protocol version
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Timestamp for replay protection
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// Whether key exchange was successful
    /// </summary>
    public bool Accepted { get; set; }

    /// <summary>
    /// Error message if key exchange failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Agent's long-term identity public key, base64-encoded. Same optional
    /// treatment as <see cref="KeyExchangeRequest.IdentityPublicKey"/>.
    /// </summary>
    public string? IdentityPublicKey { get; set; }

    /// <summary>
    /// Responder's detached identity signature (base64), produced with its
    /// long-term key so the initiator can verify it before trusting the new
    /// session. Optional for backward compatibility.
    /// </summary>
    public string? IdentitySignature { get; set; }
}

/// <summary>
/// Identity confirmation the initiator sends after it has verified the
/// responder's signed <see cref="KeyExchangeResponse"/>. Carries the
/// initiator's own signature so the responder can complete its side of the
/// verification.
/// </summary>
public class KeyExchangeConfirm
{
    /// <summary>
    /// Confirmation message schema version.
    /// </summary>
    public int Version { get; set; } = 2;

    /// <summary>
    /// Echo of the request nonce (base64) so the responder can bind the confirm
    /// to its own session's transcript.
    /// </summary>
    public string RequestNonce { get; set; } = string.Empty;

    /// <summary>
    /// Echo of the responder nonce (base64).
    /// </summary>
    public string ResponseNonce { get; set; } = string.Empty;

    /// <summary>
    /// Initiator's detached signature over the transcript hash with
    /// role "initiator".
    /// </summary>
    public string IdentitySignature { get; set; } = string.Empty;

    /// <summary>Timestamp for replay protection (unix ms).</summary>
    public long Timestamp { get; set; }

    public bool Accepted { get; set; }

    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Encrypted message wrapper
/// </summary>
public class EncryptedMessage
{
    /// <summary>
    /// Message type
    /// </summary>
    [Required]
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Encrypted payload (base64, XChaCha20-Poly1305 encrypted)
    /// Includes 24-byte nonce + ciphertext + 16-byte Poly1305 MAC
    /// </summary>
    [Required]
    public string Payload { get; set; } = string.Empty;

    /// <summary>
    /// Sequence number for ordering and replay protection
    /// </summary>
    public long SequenceNumber { get; set; }

    /// <summary>
    /// Message timestamp
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// AAD schema version. 0 = legacy (no AAD); ≥1 means the envelope is
    /// bound through <see cref="EncryptionService.Encrypt(byte[], byte[])"/>.
    /// </summary>
    public int AadVersion { get; set; }

    /// <summary>
    /// File transfer id this chunk belongs to. Populated only on
    /// file-transfer chunk messages so the receiver can dedup/order
    /// without decrypting the payload.
    /// </summary>
    public string? TransferId { get; set; }

    /// <summary>
    /// Zero-based chunk index of a file-transfer chunk.
    /// </summary>
    public int? ChunkIndex { get; set; }
}

/// <summary>
/// Encrypted frame data
/// </summary>
public class EncryptedFrame
{
    /// <summary>
    /// Encrypted image data (base64)
    /// </summary>
    [Required]
    public string Data { get; set; } = string.Empty;

    /// <summary>
    /// Frame number for ordering
    /// </summary>
    public long FrameNumber { get; set; }

    /// <summary>
    /// Frame width after decode
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// Frame height after decode
    /// </summary>
    public int Height { get; set; }

    /// <summary>
    /// Frame codec (0=raw/JPEG, 1=H.264, 2=H.265)
    /// </summary>
    public int Codec { get; set; }

    /// <summary>
    /// Whether this is a keyframe
    /// </summary>
    public bool IsKeyFrame { get; set; }

    /// <summary>
    /// AAD schema version. 0 = legacy (no AAD); ≥1 means the frame envelope
    /// is bound through <see cref="EncryptionService.Encrypt(byte[], byte[])"/>.
    /// </summary>
    public int AadVersion { get; set; }
}
