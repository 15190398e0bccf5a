using System.Security;
using System.Text;
using System.Text.Json;
using Sodium;
using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Manages secure session establishment and encrypted communication.
/// </summary>
public class SecureSessionManager : IDisposable
{
    private readonly EncryptionService _encryption;
    private readonly object _stateLock = new();
    private EncryptionState _state;
    private long _sendSequence;    // sent by us — increment on each send
    private long _receiveSequence; // received from peer — replay protection
    private long _receiveFrameSequence; // independent replay counter for screen frames
    private string? _sessionId;
    private string? _localNonce;
    private string? _remoteNonce;
    private DateTime _keyExchangeTime;
    private bool _disposed;
    private readonly DeviceIdentity? _localIdentity;
    private readonly bool _requireAuthenticatedKeyExchange;
    private readonly byte[]? _expectedRemoteIdentityPublicKey;
    private readonly Func<byte[], bool>? _remoteIdentityTrustValidator;
    private readonly bool _requireRemoteIdentityTrust;
    // Role of this session: the side that originated KeyExchangeRequest in the current
    // exchange. Drives the transcript party assignment (the initiator transcript order is
    // [initiatorPub, responderPub] regardless of which accessor the caller invoked).
    private bool _isInitiator;
    private byte[]? _remoteIdentityPublicKey;
    private byte[]? _transcriptHash;
    private string? _sas;
    private bool _peerIdentityVerified;
    private bool _peerIdentityTrusted;
    private KeyExchangeConfirm? _heldConfirm;
    private PeerVerificationRequest? _pendingPeerVerification;

    /// <summary>Current AAD version for stream encryption.</summary>
    private const int CurrentAadVersion = 1;

    /// <summary>
    /// Raised whenever the encryption state changes.
    /// </summary>
    public event Action<EncryptionState>? OnStateChanged;

    /// <summary>
    /// Current encryption state.
    /// </summary>
    public EncryptionState State
    {
        get { lock (_stateLock) return _state; }
    }

    /// <summary>
    /// Whether secure communication is established.
    /// </summary>
    public bool IsSecure
    {
        get { lock (_stateLock) return _state == EncryptionState.Established; }
    }

    /// <summary>
    /// Session identifier.
    /// </summary>
    public string? SessionId => _sessionId;

    /// <summary>
    /// Local public key for key exchange.
    /// </summary>
    public byte[] PublicKey => _encryption.PublicKey;

    /// <summary>
    /// Remote public key (only valid after key exchange).
    /// </summary>
    public byte[] RemotePublicKey => _encryption.RemotePublicKey;

    /// <summary>
    /// The peer device's identity (Ed25519) public key, if the peer supplied one during
    /// the key exchange. <c>null</c> until the exchange completes with a V2 peer.
    /// </summary>
    public byte[]? RemoteIdentityPublicKey
    {
        get { lock (_stateLock) return _remoteIdentityPublicKey; }
    }

    /// <summary>
    /// The peer device's fingerprint (same as <see cref="DeviceIdentity.Fingerprint"/> over
    /// the peer's identity public key), or <c>null</c> until the exchange completes with a
    /// V2 peer.
    /// </summary>
    public string? RemoteIdentityFingerprint
    {
        get
        {
            lock (_stateLock)
                return _remoteIdentityPublicKey != null ? DeviceIdentity.Fingerprint(_remoteIdentityPublicKey) : null;
        }
    }

    /// <summary>
    /// The 7-digit SAS derived from the authenticated transcript, or <c>null</c> before the
    /// V2 exchange completes. A MITM can never make this match across the two screens: it is
    /// bound to both endpoints' ephemeral public keys and both nonces.
    /// </summary>
    public string? Sas
    {
        get { lock (_stateLock) return _sas; }
    }

    /// <summary>
    /// True once a V2 peer's transcript signature verifies against its announced identity.
    /// This is authentication <em>material</em>, not authorization — pair it with
    /// <see cref="PeerIdentityTrusted"/> before acting on it.
    /// </summary>
    public bool PeerIdentityVerified
    {
        get { lock (_stateLock) return _peerIdentityVerified; }
    }

    /// <summary>
    /// True once the peer identity is accepted by this session's configured trust policy:
    /// either an explicitly compared trusted fingerprint, or an allow-new onboarding
    /// validator. Verification alone does not imply trust.
    /// </summary>
    public bool PeerIdentityTrusted
    {
        get { lock (_stateLock) return _peerIdentityTrusted; }
    }

    /// <summary>
    /// True while a verified but still-untrusted V2 peer is held behind the local SAS
    /// approval gate. The session stays <see cref="EncryptionState.AwaitingPeerApproval"/>
    /// (it never reports <see cref="EncryptionState.Established"/>) until
    /// <see cref="ApprovePeerIdentity"/> or <see cref="RejectPeerIdentity"/> is called.
    /// </summary>
    public bool IsBlockedPendingPeerApproval
    {
        get { lock (_stateLock) return _state == EncryptionState.AwaitingPeerApproval; }
    }

    /// <summary>
    /// True once this session is both cryptographically established <em>and</em> an accepted
    /// peer identity authenticated its side of the key exchange. A legacy V1 peer stays
    /// <see cref="IsSecure"/> == true but <see cref="IsAuthenticated"/> == false — callers
    /// that need peer authentication must check this, not just <see cref="IsSecure"/>.
    /// </summary>
    public bool IsAuthenticated
    {
        get { lock (_stateLock) return _state == EncryptionState.Established && _peerIdentityVerified && _peerIdentityTrusted; }
    }

    /// <summary>
    /// The local device's identity public key, if this session was constructed with one.
    /// </summary>
    public byte[]? LocalIdentityPublicKey => _localIdentity?.PublicKey;

    /// <summary>
    /// Raised exactly once when this side's V2 handshake has completed cryptography and the
    /// peer's signature verified, but the peer is not yet trusted by policy: no pinned
    /// expected identity is configured and the trust validator (if any) returned false.
    /// The session is then <see cref="EncryptionState.AwaitingPeerApproval"/>.
    /// The application must surface <see cref="PeerVerificationRequest.Sas"/> for local
    /// comparison with the other device, then call <see cref="ApprovePeerIdentity"/> or
    /// <see cref="RejectPeerIdentity"/>. Never raised for a peer that is already trusted or
    /// for a legacy V1 session.
    /// </summary>
    public event Action<PeerVerificationRequest>? OnPeerVerificationRequired;

    /// <summary>
    /// Creates a new secure session manager.
    /// </summary>
    public SecureSessionManager() : this(localIdentity: null, requireAuthenticatedKeyExchange: false)
    {
    }

    /// <summary>
    /// Creates a new secure session manager with a device identity for the V2 authenticated
    /// key-exchange handshake, and optionally enforces that every key exchange is V2 + signed.
    /// </summary>
    /// <param name="localIdentity">
    /// This device's Ed25519 identity. Required to use the V2 handshake; unused and may be
    /// null for a purely legacy V1 session.
    /// </param>
    /// <param name="requireAuthenticatedKeyExchange">
    /// When true, every incoming key exchange must be a V2 message carrying a valid peer
    /// identity signature and must be completed with
    /// <see cref="ProcessKeyExchangeResponse(KeyExchangeResponse, out KeyExchangeConfirm)"/>
    /// on the initiator side, or <see cref="ProcessKeyExchangeConfirm"/> on the responder
    /// side. A peer that omits or invalidates the signature is rejected (the session fails
    /// closed) rather than silently treated as a legacy V1 peer. Defaults to false for
    /// backward compatibility with legacy peers, which never announce an identity or send
    /// a confirmation.
    /// </param>
    /// <param name="expectedRemoteIdentityPublicKey">
    /// Optional 32-byte Ed25519 identity public key the peer must present. When set, the
    /// peer's identity must match this key exactly; a mismatch is rejected and the session
    /// fails closed. This always implies <paramref name="requireAuthenticatedKeyExchange"/>.
    /// </param>
    /// <param name="remoteIdentityTrustValidator">
    /// Optional trust-on-first-use callback, invoked with a copy of the peer's presented
    /// identity public key once its signature verifies. The session is only established
    /// (and only reports a peer as trusted) when this callback returns true. Returning
    /// false, or throwing, fails the key exchange.
    /// </param>
    /// <param name="requireRemoteIdentityTrust">
    /// When true, the session fails unless the completed exchange is V2, signed, and
    /// accepted by the configured trust policy: <paramref name="expectedRemoteIdentityPublicKey"/>,
    /// <paramref name="remoteIdentityTrustValidator"/>, or — for allow-new pairing — local
    /// approval of a verified identity gated through <see cref="ApprovePeerIdentity"/> /
    /// <see cref="RejectPeerIdentity"/>. Use it for authorization flows that need a
    /// verified peer,
    /// not just confidential legacy encryption. A peer that never announces an identity
    /// is rejected rather than silently treated as legacy. Always implies
    /// <paramref name="requireAuthenticatedKeyExchange"/>, and requires a non-null
    /// <paramref name="localIdentity"/>.
    /// </param>
    /// <exception cref="ArgumentException">Thrown when <paramref name="expectedRemoteIdentityPublicKey"/> is not 32 bytes, or when a V2 trust policy is requested without a local identity.</exception>
    public SecureSessionManager(
        DeviceIdentity? localIdentity,
        bool requireAuthenticatedKeyExchange = false,
        byte[]? expectedRemoteIdentityPublicKey = null,
        Func<byte[], bool>? remoteIdentityTrustValidator = null,
        bool requireRemoteIdentityTrust = false)
    {
        if (expectedRemoteIdentityPublicKey != null &&
            expectedRemoteIdentityPublicKey.Length != 32)
        {
            throw new ArgumentException(
                "Expected remote identity public key must be 32 bytes.",
                nameof(expectedRemoteIdentityPublicKey));
        }
        // Any trust policy needs a signed V2 exchange, which needs a local identity to sign with.
        if ((expectedRemoteIdentityPublicKey != null || remoteIdentityTrustValidator != null || requireRemoteIdentityTrust) &&
            localIdentity == null)
        {
            throw new ArgumentException(
                "A local device identity is required when remote identity trust is enforced.",
                nameof(localIdentity));
        }

        _encryption = new EncryptionService();
        _localIdentity = localIdentity;
        // Pinning an expected remote identity implies the stricter authenticated mode;
        // there is no meaningful "expect a specific identity but don't check it" state.
        _requireAuthenticatedKeyExchange = requireAuthenticatedKeyExchange
            || expectedRemoteIdentityPublicKey != null
            || remoteIdentityTrustValidator != null
            || requireRemoteIdentityTrust;
        // A private copy, so the caller cannot change the pin after construction.
        _expectedRemoteIdentityPublicKey = expectedRemoteIdentityPublicKey != null
            ? expectedRemoteIdentityPublicKey.ToArray()
            : null;
        _remoteIdentityTrustValidator = remoteIdentityTrustValidator;
        _requireRemoteIdentityTrust = requireRemoteIdentityTrust;
    }

    // JSON options for encrypted message payloads: enums as strings, case-insensitive
    // property names.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Returns true only when the presented identity satisfies the pinned expectation (or no pin is configured).</summary>
    private bool MatchesExpectedRemoteIdentity(byte[] presentedIdentity)
    {
        // Any key that is not 32 bytes fails even without a pin. A set pin is compared in constant
        // time.
        return presentedIdentity.Length == 32 &&
               (_expectedRemoteIdentityPublicKey == null ||
                System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    _expectedRemoteIdentityPublicKey, presentedIdentity));
    }

    /// <summary>
    /// Runs after a peer's transcript signature has verified: returns true only if the
    /// peer's identity matches any pinned expected public key (constant-time comparison)
    /// and, when a trust validator is configured, the validator returns true.
    /// Neither source is mutated here; this is a pure read.
    /// </summary>
    private bool TrustsVerifiedRemoteIdentity(byte[] presentedIdentity)
    {
        // The pin is checked first. With a validator configured, the validator then has the final
        // say even when a pin has matched.
        if (!MatchesExpectedRemoteIdentity(presentedIdentity))
            return false;
        if (_remoteIdentityTrustValidator != null)
        {
            // The validator gets a copy, so it cannot change the stored identity key.
            return _remoteIdentityTrustValidator(presentedIdentity.ToArray());
        }
        if (_expectedRemoteIdentityPublicKey != null)
        {
            // A verification callback can be used for allow-new identity updates.
            // Pin matches remain sufficient when no callback is configured.
            return true;
        }
        // No configured policy: the session may proceed only when trust is not required,
        // without marking the peer trusted. Otherwise
        // approval can come later via ApprovePeerIdentity/RejectPeerIdentity.
        return !_requireRemoteIdentityTrust;
    }

    /// <summary>
    /// Builds the local-UI state for a verified peer awaiting SAS confirmation. Must be
    /// called under <see cref="_stateLock"/> once the remote identity is known.
    /// </summary>
    private PeerVerificationRequest CreatePeerVerificationRequest()
    {
        return new PeerVerificationRequest(
            _sessionId ?? string.Empty,
            DeviceIdentity.Fingerprint(_remoteIdentityPublicKey!),
            _sas ?? string.Empty,
            _isInitiator,
            _remoteIdentityPublicKey!.ToArray());
    }

    /// <summary>
    /// Initializes the session with a new session ID.
    /// </summary>
    public void Initialize(string sessionId)
    {
        lock (_stateLock)
        {
            // Reset clears counters, nonces and identity state from any previous session before
            // the new id is set.
            Reset();
            _sessionId = sessionId;
            _encryption.Initialize();
            _state = EncryptionState.None;
        }
    }

    /// <summary>
    /// Creates a key exchange request.
    /// </summary>
    public KeyExchangeRequest CreateKeyExchangeRequest()
    {
        bool usesV2;
        lock (_stateLock)
        {
            // An empty local public key means Initialize has not run since construction or the
            // last Reset.
            if (_encryption.PublicKey.Length == 0)
                throw new InvalidOperationException("Session not initialized");

            // This side originates the exchange — it is the transcript "initiator".
            _isInitiator = true;

            // A 16-byte random nonce. The responder must echo it, and the initiator checks the
            // echo in ProcessKeyExchangeResponse.
            _localNonce = Convert.ToBase64String(SodiumCore.GetRandomBytes(16));
            _state = EncryptionState.Negotiating;
            usesV2 = _localIdentity != null;
        }
        OnStateChanged?.Invoke(EncryptionState.Negotiating);

        return new KeyExchangeRequest
        {
            PublicKey = Convert.ToBase64String(_encryption.PublicKey),
            Nonce = _localNonce!,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            // Advertise the V2 handshake whenever we hold an identity; otherwise stay on
            // the legacy unsigned handshake (Version 1) for non-breaking interop.
            Version = usesV2 ? 2 : 1,
            IdentityPublicKey = usesV2 ? Convert.ToBase64String(_localIdentity!.PublicKey) : null
        };
    }

    /// <summary>
    /// Processes an incoming key exchange request (for responder side).
    /// </summary>
    public KeyExchangeResponse ProcessKeyExchangeRequest(KeyExchangeRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        KeyExchangeResponse response;
        EncryptionState? pendingStateChange = null;
        lock (_stateLock)
        {
            if (_encryption.PublicKey.Length == 0)
                throw new InvalidOperationException("Session not initialized");

            // Only a fresh session (state None) can answer. A second request in the same session
            // gets an error response, without changing state.
            if (_state != EncryptionState.None)
                return CreateErrorResponse(request.Nonce, "Key exchange already in progress or completed");

            try
            {
                // This side answers — it is the transcript "responder".
                _isInitiator = false;

                if (string.IsNullOrEmpty(request.PublicKey) || string.IsNullOrEmpty(request.Nonce))
                {
                    return CreateErrorResponse(request.Nonce, "Invalid key exchange request");
                }

                // Check timestamp (prevent replay attacks - 30 second window)
                var requestTime = DateTimeOffset.FromUnixTimeMilliseconds(request.Timestamp);
                // Requests more than 30 seconds from local time in either direction are refused.
                // Both clocks must agree within that window.
                if (Math.Abs((DateTimeOffset.UtcNow - requestTime).TotalSeconds) > 30)
                {
                    return CreateErrorResponse(request.Nonce, "Key exchange request expired");
                }

                // An identity key alone marks the request as V2 even when Version says 1, so a
                // peer cannot announce an identity yet skip verification by lowering the version.
                bool peerSentV2 = request.Version >= 2 || !string.IsNullOrEmpty(request.IdentityPublicKey);
                bool peerSentIdentity = !string.IsNullOrEmpty(request.IdentityPublicKey);
                // V2 without an identity is malformed and fails closed rather than being treated
                // as legacy.
                if (peerSentV2 && !peerSentIdentity)
                {
                    _state = EncryptionState.Failed;
                    pendingStateChange = EncryptionState.Failed;
                    response = CreateErrorResponse(request.Nonce, "Malformed authenticated key exchange request");
                }
                else if (peerSentV2 &&
                    !MatchesExpectedRemoteIdentity(Convert.FromBase64String(request.IdentityPublicKey!)))
                {
                    _encryption.Reset();
                    _state = EncryptionState.Failed;
                    pendingStateChange = EncryptionState.Failed;
                    response = CreateErrorResponse(request.Nonce, "Remote identity does not match the trusted key");
                }
                else if (!_encryption.CompleteKeyExchange(Convert.FromBase64String(request.PublicKey)))
                {
                    _encryption.Reset();
                    _state = EncryptionState.Failed;
                    pendingStateChange = EncryptionState.Failed;
                    response = CreateErrorResponse(request.Nonce, "Key exchange failed");
                }
                else
                {
                    // Snapshot the initiator's (remote) public key for the transcript.
                    var remoteKeyBytes = _encryption.RemotePublicKey;

                    _remoteNonce = request.Nonce;
                    _localNonce = Convert.ToBase64String(SodiumCore.GetRandomBytes(16));
                    _keyExchangeTime = DateTime.UtcNow;

                    bool localHasIdentity = _localIdentity != null;
                    bool handshakeUsesV2 = peerSentV2 && peerSentIdentity;

                    // A caller that required authentication explicitly must never be
                    // silently downgraded to legacy, regardless of whether a local identity
                    // happens to be loaded.
                    if (_requireAuthenticatedKeyExchange && !(handshakeUsesV2 && localHasIdentity))
                    {
                        _encryption.Reset();
                        _state = EncryptionState.Failed;
                        pendingStateChange = EncryptionState.Failed;
                        response = CreateErrorResponse(request.Nonce, "Authenticated key exchange required");
                    }
                    else if (handshakeUsesV2 && localHasIdentity)
                    {
                        // V2 authenticated handshake: both sides have a device identity.
                        // Sign and announce our response, but do NOT reach Established
                        // until the initiator's confirmation arrives — a verification
                        // failure there must fail closed, and nothing about state before
                        // that point is observable as "secure".
                        _remoteIdentityPublicKey = Convert.FromBase64String(request.IdentityPublicKey!);
                        // The initiator's key and nonce come first. The initiator computes the
                        // transcript with the same order, so both ends reach the same hash and
                        // SAS.
                        _transcriptHash = HandshakeTranscript.Compute(
                            sessionId: _sessionId ?? string.Empty,
                            initiatorPublicKey: remoteKeyBytes,
                            responderPublicKey: _encryption.PublicKey,
                            initiatorNonce: Convert.FromBase64String(_remoteNonce),
                            responderNonce: Convert.FromBase64String(_localNonce));
                        _sas = HandshakeTranscript.DeriveSas(_transcriptHash);

                        // The role label in the preimage keeps the responder's signature from
                        // being replayed as the initiator's confirmation over the same transcript,
                        // and the reverse.
                        byte[] preimage = HandshakeTranscript.BuildSignaturePreimage(
                            "responder", _transcriptHash);
                        byte[] signature = _localIdentity!.Sign(preimage);

                        // Not Established yet — deferred to ProcessKeyExchangeConfirm.
                        _state = EncryptionState.Negotiating;

                        response = new KeyExchangeResponse
                        {
                            PublicKey = Convert.ToBase64String(_encryption.PublicKey),
                            RequestNonce = request.Nonce,
                            ResponseNonce = _localNonce,
                            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            Accepted = true,
                            Version = 2,
                            IdentityPublicKey = Convert.ToBase64String(_localIdentity.PublicKey),
                            IdentitySignature = Convert.ToBase64String(signature)
                        };
                    }
                    else
                    {
                        // Legacy V1 path (either side lacks an identity): accept with the
                        // confidential, unauthenticated guarantee only — no identity,
                        // transcript, or signature fields, and no confirmation expected.
                        _peerIdentityVerified = false;
                        // The legacy path establishes immediately. IsAuthenticated stays false
                        // because the peer identity is neither verified nor trusted.
                        _state = EncryptionState.Established;
                        pendingStateChange = EncryptionState.Established;

                        response = new KeyExchangeResponse
                        {
                            PublicKey = Convert.ToBase64String(_encryption.PublicKey),
                            RequestNonce = request.Nonce,
                            ResponseNonce = _localNonce,
                            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            Accepted = true,
                            Version = 1
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed Base64 field or a signing failure lands here. Key material is reset
                // so the session can't be used half-negotiated.
                _encryption.Reset();
                _state = EncryptionState.Failed;
                pendingStateChange = EncryptionState.Failed;
                response = CreateErrorResponse(request.Nonce, "Key exchange error: " + ex.Message);
            }
        }
        if (pendingStateChange.HasValue)
            OnStateChanged?.Invoke(pendingStateChange.Value);
        return response;
    }

    /// <summary>
    /// Processes the key exchange response (for initiator side).
    /// </summary>
    /// <remarks>
    /// Legacy-only overload: throws when this session has a device identity, because a V2
    /// handshake needs the confirmation produced by
    /// <see cref="ProcessKeyExchangeResponse(KeyExchangeResponse, out KeyExchangeConfirm)"/>
    /// to be relayed to the responder.
    /// </remarks>
    public bool ProcessKeyExchangeResponse(KeyExchangeResponse response)
    {
        // With an identity, the one-argument overload would discard the confirmation. The
        // responder would then stay Negotiating forever, so this throws.
        if (_localIdentity != null)
        {
            throw new InvalidOperationException("This session has a device identity; use ProcessKeyExchangeResponse(response, out confirm) and relay the confirmation to the responder. The one-arg overload is for legacy sessions only.");
        }
        return ProcessKeyExchangeResponse(response, out _);
    }

    /// <summary>
    /// Processes the key exchange response (for initiator side).
    /// </summary>
    /// <param name="response">The <see cref="KeyExchangeResponse"/> to process.</param>
    /// <param name="confirm">
    /// On a successful V2 handshake, a <see cref="KeyExchangeConfirm"/> that must be
    /// transmitted to the peer over the now-secure channel. The peer will not reach
    /// <see cref="EncryptionState.Established"/> without it. <c>null</c> for a legacy V1
    /// handshake, which needs and produces no confirmation, and while the peer awaits local
    /// approval (the confirmation is then returned by <see cref="ApprovePeerIdentity"/>).
    /// </param>
    public bool ProcessKeyExchangeResponse(KeyExchangeResponse response, out KeyExchangeConfirm? confirm)
    {
        if (response == null)
            throw new ArgumentNullException(nameof(response));

        confirm = null;
        bool result;
        EncryptionState? pendingStateChange = null;
        PeerVerificationRequest? pendingVerificationRequest = null;
        lock (_stateLock)
        {
            if (_state != EncryptionState.Negotiating)
                throw new InvalidOperationException("Not in negotiating state");

            try
            {
                if (!response.Accepted)
                {
                    _state = EncryptionState.Failed;
                    pendingStateChange = _state;
                    result = false;
                }
                // Reject a response that doesn't echo the nonce this client minted for the
                // matching request.
                else if (response.RequestNonce != _localNonce)
                {
                    _state = EncryptionState.Failed;
                    pendingStateChange = _state;
                    result = false;
                }
                else
                {
                    // Any hint of V2 (version, identity key or signature) marks the response as
                    // V2. A partial V2 response is rejected, rather than falling back to legacy,
                    // which would strip the authentication.
                    bool peerSentV2 = response.Version >= 2 ||
                        !string.IsNullOrEmpty(response.IdentityPublicKey) ||
                        !string.IsNullOrEmpty(response.IdentitySignature);
                    // Both the identity key and the signature are required before the V2 path is
                    // taken.
                    bool peerSentIdentity = !string.IsNullOrEmpty(response.IdentityPublicKey) &&
                        !string.IsNullOrEmpty(response.IdentitySignature);
                    if (peerSentV2 && !peerSentIdentity)
                    {
                        _state = EncryptionState.Failed;
                        pendingStateChange = _state;
                        result = false;
                    }
                    else
                    {
                    byte[] keyBytes = Convert.FromBase64String(response.PublicKey);
                    if (!_encryption.CompleteKeyExchange(keyBytes))
                    {
                        _state = EncryptionState.Failed;
                        pendingStateChange = _state;
                        result = false;
                    }
                    else
                    {
                        _remoteNonce = response.ResponseNonce;
                        _keyExchangeTime = DateTime.UtcNow;

                        bool handshakeUsesV2 = peerSentV2 && peerSentIdentity;
                        bool localHasIdentity = _localIdentity != null;
                        if (_requireAuthenticatedKeyExchange && !(handshakeUsesV2 && localHasIdentity))
                        {
                            _encryption.Reset();
                            _state = EncryptionState.Failed;
                            pendingStateChange = _state;
                            result = false;
                        }
                        else if (handshakeUsesV2 && localHasIdentity)
                        {
                            // Verify the responder's signature over the same transcript the
                            // responder signed (initiator public key first, then responder's),
                            // before trusting its identity — and before any confirmation is
                            // minted or reaching Established.
                            _remoteIdentityPublicKey = Convert.FromBase64String(response.IdentityPublicKey!);
                            _transcriptHash = HandshakeTranscript.Compute(
                                sessionId: _sessionId ?? string.Empty,
                                initiatorPublicKey: _encryption.PublicKey,
                                responderPublicKey: keyBytes,
                                initiatorNonce: Convert.FromBase64String(_localNonce!),
                                responderNonce: Convert.FromBase64String(_remoteNonce));
                            _sas = HandshakeTranscript.DeriveSas(_transcriptHash);

                            byte[] preimage = HandshakeTranscript.BuildSignaturePreimage(
                                "responder", _transcriptHash);

                            // The pin is checked again after the signature. Both must hold before
                            // _peerIdentityVerified is set.
                            bool responderSignatureValid = DeviceIdentity.Verify(
                                Convert.FromBase64String(response.IdentitySignature!),
                                preimage,
                                _remoteIdentityPublicKey) &&
                                MatchesExpectedRemoteIdentity(_remoteIdentityPublicKey);

                            if (!responderSignatureValid)
                            {
                                _encryption.Reset();
                                _state = EncryptionState.Failed;
                                pendingStateChange = _state;
                                result = false;
                            }
                            else
                            {
                                _peerIdentityVerified = true;

                                // Sign the confirmation *before* any trust decision; the
                                // responder needs it to reach Established too.
                                byte[] confirmPreimage = HandshakeTranscript.BuildSignaturePreimage(
                                    "initiator", _transcriptHash);
                                byte[] confirmSignature = _localIdentity!.Sign(confirmPreimage);

                                confirm = new KeyExchangeConfirm
                                {
                                    RequestNonce = _localNonce!,
                                    ResponseNonce = _remoteNonce,
                                    IdentitySignature = Convert.ToBase64String(confirmSignature),
                                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                    Accepted = true,
                                    Version = 2
                                };

                                // The trust decision is made only after the confirmation exists,
                                // so each outcome below either releases the confirmation, holds
                                // it, or discards it.
                                if (TrustsVerifiedRemoteIdentity(_remoteIdentityPublicKey))
                                {
                                    _peerIdentityTrusted = _expectedRemoteIdentityPublicKey != null || _remoteIdentityTrustValidator != null;
                                    _state = EncryptionState.Established;
                                    pendingStateChange = _state;
                                    result = true;
                                }
                                else if (_requireRemoteIdentityTrust && _expectedRemoteIdentityPublicKey == null)
                                {
                                    // Hold the confirmation and freshness timestamp until the
                                    // operator explicitly compares the SAS across both devices.
                                    _heldConfirm = confirm;
                                    confirm = null;
                                    _state = EncryptionState.AwaitingPeerApproval;
                                    pendingStateChange = _state;
                                    // Events are raised after the lock is released, so a handler
                                    // that calls back into this object (for example
                                    // ApprovePeerIdentity) cannot run while the state is
                                    // half-updated.
                                    pendingVerificationRequest = _pendingPeerVerification =
                                        CreatePeerVerificationRequest();
                                    result = true;
                                }
                                else
                                {
                                    // Neither a pinned expectation nor an allow-new
                                    // callback recognized this (verified) peer — fail
                                    // closed.
                                    confirm = null;
                                    _encryption.Reset();
                                    _state = EncryptionState.Failed;
                                    pendingStateChange = _state;
                                    result = false;
                                }
                            }
                        }
                        else
                        {
                            // Legacy V1 path: completed key exchange alone (confidential,
                            // unauthenticated), no confirmation to produce.
                            _peerIdentityVerified = false;
                            _state = EncryptionState.Established;
                            pendingStateChange = _state;
                            result = true;
                        }
                    }
                    }
                }
            }
            catch (Exception)
            {
                // Fail closed
                _encryption.Reset();
                _state = EncryptionState.Failed;
                pendingStateChange = _state;
                result = false;
            }
        }
        if (pendingStateChange.HasValue)
            OnStateChanged?.Invoke(pendingStateChange.Value);
        if (pendingVerificationRequest != null)
            OnPeerVerificationRequired?.Invoke(pendingVerificationRequest);
        return result;
    }

    /// <summary>
    /// Responder-side counterpart to <see cref="ProcessKeyExchangeResponse(KeyExchangeResponse, out KeyExchangeConfirm)"/>:
    /// processes the initiator's <see cref="KeyExchangeConfirm"/> and, only once its
    /// signature verifies against the initiator's identity, moves this side to
    /// <see cref="EncryptionState.Established"/>. On any failure the session stays
    /// non-Established and its key material is reset (so EncryptMessage/DecryptMessage
    /// throw rather than silently running unauthenticated).
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when called from the initiator side of a session (use <see cref="ProcessKeyExchangeResponse(KeyExchangeResponse, out KeyExchangeConfirm)"/> there instead), or while not in <see cref="EncryptionState.Negotiating"/>.</exception>
    public bool ProcessKeyExchangeConfirm(KeyExchangeConfirm confirm)
    {
        if (confirm == null)
            throw new ArgumentNullException(nameof(confirm));

        bool result;
        EncryptionState? pendingStateChange = null;
        PeerVerificationRequest? pendingVerificationRequest = null;
        lock (_stateLock)
        {
            // Only a responder holds a transcript waiting to be confirmed. On the initiator,
            // _isInitiator is set by CreateKeyExchangeRequest.
            if (_isInitiator)
                throw new InvalidOperationException("Confirm is processed by the responder, not the initiator");
            if (_state != EncryptionState.Negotiating)
                throw new InvalidOperationException("Not awaiting key exchange confirmation");

            try
            {
                // The 30-second freshness window also applies to the confirmation. This is why
                // ApprovePeerIdentity restamps a held confirmation before it is sent.
                var confirmTime = DateTimeOffset.FromUnixTimeMilliseconds(confirm.Timestamp);

                if (_transcriptHash == null || _remoteIdentityPublicKey == null)
                {
                    _encryption.Reset();
                    _state = EncryptionState.Failed;
                    pendingStateChange = _state;
                    result = false;
                }
                else if (!confirm.Accepted)
                {
                    _encryption.Reset();
                    _state = EncryptionState.Failed;
                    pendingStateChange = _state;
                    result = false;
                }
                else if (Math.Abs((DateTimeOffset.UtcNow - confirmTime).TotalSeconds) > 30)
                {
                    _encryption.Reset();
                    _state = EncryptionState.Failed;
                    pendingStateChange = _state;
                    result = false;
                }
                else if (confirm.RequestNonce != _remoteNonce || confirm.ResponseNonce != _localNonce)
                {
                    // Bind the confirmation to this exact handshake: echo of the
                    // initiator's request nonce and our response nonce must match what
                    // this session actually exchanged.
                    _encryption.Reset();
                    _state = EncryptionState.Failed;
                    pendingStateChange = _state;
                    result = false;
                }
                else
                {
                    // Verified under the "initiator" label, the mirror of the responder's own
                    // signature.
                    byte[] confirmPreimage = HandshakeTranscript.BuildSignaturePreimage(
                        "initiator", _transcriptHash);

                    if (!DeviceIdentity.Verify(
                        Convert.FromBase64String(confirm.IdentitySignature),
                        confirmPreimage,
                        _remoteIdentityPublicKey) ||
                        !MatchesExpectedRemoteIdentity(_remoteIdentityPublicKey))
                    {
                        _encryption.Reset();
                        _state = EncryptionState.Failed;
                        pendingStateChange = _state;
                        result = false;
                    }
                    else
                    {
                        _peerIdentityVerified = true;
                        if (TrustsVerifiedRemoteIdentity(_remoteIdentityPublicKey))
                        {
                            _peerIdentityTrusted = _expectedRemoteIdentityPublicKey != null || _remoteIdentityTrustValidator != null;
                            _state = EncryptionState.Established;
                            pendingStateChange = _state;
                            result = true;
                        }
                        else if (_requireRemoteIdentityTrust && _expectedRemoteIdentityPublicKey == null)
                        {
                            _state = EncryptionState.AwaitingPeerApproval;
                            pendingStateChange = _state;
                            pendingVerificationRequest = _pendingPeerVerification =
                                CreatePeerVerificationRequest();
                            result = true;
                        }
                        else
                        {
                            // Verified, but neither a pinned expectation nor an allow-new
                            // callback nor policy recognized this peer as authorized.
                            // Fail closed.
                            _encryption.Reset();
                            _state = EncryptionState.Failed;
                            pendingStateChange = _state;
                            result = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                _encryption.Reset();
                _state = EncryptionState.Failed;
                pendingStateChange = _state;
                result = false;
            }
        }
        if (pendingStateChange.HasValue)
            OnStateChanged?.Invoke(pendingStateChange.Value);
        if (pendingVerificationRequest != null)
            OnPeerVerificationRequired?.Invoke(pendingVerificationRequest);
        return result;
    }

    /// <summary>
    /// Approves a peer identity that a local SAS confirmation was required for
    /// (<see cref="OnPeerVerificationRequired"/>) and moves the session to
    /// <see cref="EncryptionState.Established"/>.
    /// </summary>
    /// <param name="heldConfirm">
    /// On an initiator-side session, the held <see cref="KeyExchangeConfirm"/> (with a
    /// refreshed timestamp) that must now be transmitted to the responder over the secure
    /// channel; <c>null</c> on a responder-side session, which has no confirmation to send.
    /// </param>
    /// <returns>True when approved; false if there is no pending verification to approve.</returns>
    public bool ApprovePeerIdentity(out KeyExchangeConfirm? heldConfirm)
    {
        EncryptionState? pendingStateChange = null;
        lock (_stateLock)
        {
            heldConfirm = null;
            // Approval requires a pending request and a verified peer. A stray call in any other
            // state returns false and changes nothing.
            if (_state != EncryptionState.AwaitingPeerApproval || _pendingPeerVerification == null ||
                !_peerIdentityVerified)
            {
                return false;
            }

            _peerIdentityTrusted = true;
            heldConfirm = _heldConfirm;
            _heldConfirm = null;
            _pendingPeerVerification = null;
            _state = EncryptionState.Established;
            pendingStateChange = _state;
            // Freshness is enforced when the confirmation is received. This transport can
            // therefore wait for local SAS approval and still put a current timestamp on
            // the wire when it releases the held confirmation.
            if (heldConfirm != null)
                heldConfirm.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        OnStateChanged?.Invoke(pendingStateChange!.Value);
        return true;
    }

    /// <summary>
    /// Rejects a verified-but-untrusted peer identity pending approval and fails the
    /// session closed (<see cref="EncryptionState.Failed"/>), discarding any held
    /// confirmation. No-op if the session is not in
    /// <see cref="EncryptionState.AwaitingPeerApproval"/>.
    /// </summary>
    public void RejectPeerIdentity(PeerIdentityRejectionReason reason)
    {
        bool changed = false;
        lock (_stateLock)
        {
            if (_state != EncryptionState.AwaitingPeerApproval)
                return;

            _heldConfirm = null;
            _pendingPeerVerification = null;
            _peerIdentityTrusted = false;
            // Rejection wipes the key material, so any later encrypt or decrypt throws instead of
            // using the unapproved session.
            _encryption.Reset();
            _state = EncryptionState.Failed;
            changed = true;
        }
        if (changed) OnStateChanged?.Invoke(EncryptionState.Failed);
    }

    /// <summary>
    /// Directional prefix baked into every stream's AAD: "I2R" for frames and messages
    /// produced by this session's handshake initiator, "R2I" for the responder's own
    /// direction. Keeps the responder's nonce/sequence space disjoint from the
    /// initiator's even though both sides share one session key.
    /// </summary>
    private string OutgoingDirection => _isInitiator ? "I2R" : "R2I";

    /// <summary>The remote peer's direction, the mirror of <see cref="OutgoingDirection"/>.</summary>
    private string IncomingDirection => _isInitiator ? "R2I" : "I2R";

    private static string EncodeAadField(string value) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Builds the v1 canonical associated-data for an encrypted message (non-frame)
    /// envelope. The transfer id and chunk index form a pair:
    /// either both present (a file-chunk message) or both absent. Every
    /// variable-length/variable-character field is Base64-encoded so no delimiter byte can
    /// be smuggled through an unbounded field. A "1"/"0" flag records whether the
    /// file-chunk fields are present.
    /// </summary>
    private byte[] ComputeMessageAad(
        string direction,
        string type,
        long sequenceNumber,
        long timestamp,
        string? transferId,
        int? chunkIndex)
    {
        // A half-filled pair would make a chunk envelope and a plain message produce comparable
        // AAD shapes, so it throws instead of encoding one field as empty.
        if ((transferId != null) != chunkIndex.HasValue)
        {
            throw new SecurityException("Both TransferId and ChunkIndex are required for a file-chunk envelope");
        }

        // Fields are joined with '\n'. Free-text fields are Base64-encoded so they can never
        // contain '\n'; numbers are formatted with the invariant culture so both ends produce
        // identical bytes regardless of locale.
        var aad = string.Join('\n',
            "QUATELOR-RD-MESSAGE-AAD",
            CurrentAadVersion.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            EncodeAadField(_sessionId ?? string.Empty),
            direction,
            EncodeAadField(type),
            sequenceNumber.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            timestamp.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            transferId is null ? "0" : "1",
            transferId is null ? string.Empty : EncodeAadField(transferId),
            chunkIndex is null ? string.Empty : chunkIndex.Value.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        return System.Text.Encoding.UTF8.GetBytes(aad);
    }

    /// <summary>
    /// Builds the canonical associated-data for an encrypted screen frame. A separate
    /// token prevents an encrypted control message and a frame with the same numeric
    /// shape from being substituted for one another.
    /// </summary>
    private byte[] ComputeFrameAad(
        string direction,
        long frameNumber,
        int width,
        int height,
        int codec,
        bool isKeyFrame)
    {
        var aad = string.Join('\n',
            "QUATELOR-RD-FRAME-AAD",
            CurrentAadVersion.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            EncodeAadField(_sessionId ?? string.Empty),
            direction,
            frameNumber.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            width.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            height.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            codec.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
            isKeyFrame ? "1" : "0");
        return System.Text.Encoding.UTF8.GetBytes(aad);
    }

    /// <summary>
    /// Encrypts a message for transmission.
    /// </summary>
    public EncryptedMessage EncryptMessage(string type, object payload)
    {
        if (!IsSecure)
            throw new InvalidOperationException("Encryption not established");

        ArgumentException.ThrowIfNullOrWhiteSpace(type);

        var json = JsonSerializer.Serialize(payload, JsonOpts);
        var plaintext = Encoding.UTF8.GetBytes(json);
        // Messages, file chunks and auto-numbered frames all draw from this one send counter. The
        // receiver tracks messages and frames separately, so gaps in either received stream are
        // expected and allowed.
        long seq = Interlocked.Increment(ref _sendSequence);
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        byte[] aad = ComputeMessageAad(OutgoingDirection, type, seq, timestamp, null, null);
        var encrypted = _encryption.Encrypt(plaintext, aad);

        return new EncryptedMessage
        {
            AadVersion = CurrentAadVersion,
            Type = type,
            Payload = Convert.ToBase64String(encrypted),
            SequenceNumber = seq,
            Timestamp = timestamp
        };
    }

    /// <summary>
    /// Encrypts a file chunk message with file-specific AAD (TransferId + ChunkIndex).
    /// The receiver can decrypt without a pending transfer record — enables seek/resume.
    /// </summary>
    public EncryptedMessage EncryptFileChunkMessage(Models.FileChunk chunk)
    {
        if (!IsSecure)
            throw new InvalidOperationException("Encryption not established");

        if (chunk == null)
            throw new ArgumentNullException(nameof(chunk));

        ArgumentException.ThrowIfNullOrEmpty(chunk.TransferId);

        var json = JsonSerializer.Serialize(chunk);
        var plaintext = Encoding.UTF8.GetBytes(json);
        long seq = Interlocked.Increment(ref _sendSequence);
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        byte[] aad = ComputeMessageAad(
            OutgoingDirection,
            "FileChunk",
            seq,
            timestamp,
            chunk.TransferId,
            chunk.ChunkIndex);
        var encrypted = _encryption.Encrypt(plaintext, aad);

        return new EncryptedMessage
        {
            AadVersion = CurrentAadVersion,
            Type = "FileChunk",
            Payload = Convert.ToBase64String(encrypted),
            SequenceNumber = seq,
            Timestamp = timestamp,
            TransferId = chunk.TransferId,
            ChunkIndex = chunk.ChunkIndex
        };
    }

    /// <summary>
    /// Computes the <b>legacy</b> file-chunk AAD <c>"FileChunk|" + transferId + "|" + chunkIndex</c>,
    /// accepted only for envelopes whose <see cref="EncryptedMessage.AadVersion"/> is not
    /// the current version. See <see cref="DecryptMessage{T}"/>.
    /// </summary>
    private static byte[] ComputeLegacyFileChunkAad(string transferId, int chunkIndex)
    {
        if (transferId == null)
            throw new ArgumentNullException(nameof(transferId));

        var aad = "FileChunk|" + transferId + "|" + chunkIndex.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        return Encoding.UTF8.GetBytes(aad);
    }

    /// <summary>
    /// Decrypts a received encrypted message.
    /// </summary>
    public T? DecryptMessage<T>(EncryptedMessage message) where T : class
    {
        if (!IsSecure)
            throw new InvalidOperationException("Encryption not established");

        // Early replay check before any decrypt work. It is repeated after decryption because the
        // counter may have moved in the meantime; this first read only rejects obvious replays
        // cheaply.
        long lastSequence = Interlocked.Read(ref _receiveSequence);
        if (message.SequenceNumber <= lastSequence)
            throw new SecurityException("Replay attack detected - invalid sequence number");

        // A legacy envelope is only accepted on a session that is not an authenticated
        // one — reject before attempting any decrypt/verify.
        if (message.AadVersion != CurrentAadVersion &&
            (_peerIdentityVerified || _requireAuthenticatedKeyExchange))
        {
            throw new SecurityException("Legacy encrypted envelope rejected for authenticated session");
        }

        byte[] encryptedData = Convert.FromBase64String(message.Payload);

        // Version 1 encodes every variable-length field explicitly so separators cannot be
        // smuggled through freeform strings.
        bool hasTransferId = message.TransferId != null;
        bool hasChunkIndex = message.ChunkIndex.HasValue;
        // TransferId and ChunkIndex must be both present or both absent. This keeps the choice
        // between canonical, legacy file-chunk and plain decryption unambiguous, and matches the
        // rule ComputeMessageAad enforces.
        if (hasTransferId != hasChunkIndex)
        {
            throw new SecurityException($"Partial AAD envelope: TransferId={hasTransferId} ChunkIndex={hasChunkIndex} — both or neither required");
        }

        byte[] plaintext;
        if (message.AadVersion == CurrentAadVersion)
        {
            // The incoming direction must be the mirror of the sender's outgoing direction.
            // Otherwise a message this side sent could be reflected back and decrypted as if it
            // came from the peer.
            var canonicalAad = ComputeMessageAad(
                IncomingDirection,
                message.Type,
                message.SequenceNumber,
                message.Timestamp,
                message.TransferId,
                message.ChunkIndex);
            plaintext = _encryption.Decrypt(encryptedData, canonicalAad);
        }
        else if (hasTransferId)
        {
            byte[] legacyAad = ComputeLegacyFileChunkAad(
                message.TransferId!,
                message.ChunkIndex!.Value);
            plaintext = _encryption.Decrypt(encryptedData, legacyAad);
        }
        else
        {
            // Legacy non-chunk envelopes decrypt with no associated data at all. This path is
            // reachable only on unauthenticated sessions, because of the version check above.
            plaintext = _encryption.Decrypt(encryptedData);
        }

        // Commit the receive counter only after decryption succeeded, so a forged envelope with a
        // huge sequence number cannot push the counter forward and lock out genuine traffic. The
        // compare-exchange loop re-checks under contention: if another thread has already
        // committed an equal or higher number while this one was decrypting, this message counts
        // as a replay.
        while (true)
        {
            long currentSequence = Interlocked.Read(ref _receiveSequence);
            if (message.SequenceNumber <= currentSequence)
            {
                throw new SecurityException("Replay attack detected - invalid sequence number");
            }

            if (Interlocked.CompareExchange(
                    ref _receiveSequence,
                    message.SequenceNumber,
                    currentSequence) == currentSequence)
            {
                break;
            }
        }

        var json = Encoding.UTF8.GetString(plaintext);
        return JsonSerializer.Deserialize<T>(json, JsonOpts);
    }
    /// <summary>
    /// Encrypts raw frame data for transmission.
    /// </summary>
    public byte[] EncryptFrame(byte[] frameData)
    {
        if (!IsSecure)
            throw new InvalidOperationException("Encryption not established");

        // Raw frames have no sequence number in their AAD, so this binds only the session and
        // direction; replay protection here rests with the caller.
        byte[] aad = Encoding.UTF8.GetBytes(
            "QUATELOR-RD-RAW-FRAME-AAD\n" +
            EncodeAadField(_sessionId ?? string.Empty) + "\n" +
            OutgoingDirection);
        return _encryption.Encrypt(frameData, aad);
    }

    /// <summary>
    /// Decrypts raw frame data.
    /// </summary>
    public byte[] DecryptFrame(byte[] encryptedFrame)
    {
        if (!IsSecure)
            throw new InvalidOperationException("Encryption not established");

        byte[] aad = Encoding.UTF8.GetBytes(
            "QUATELOR-RD-RAW-FRAME-AAD\n" +
            EncodeAadField(_sessionId ?? string.Empty) + "\n" +
            IncomingDirection);
        return _encryption.Decrypt(encryptedFrame, aad);
    }

    /// <summary>
    /// Creates an encrypted frame structure.
    /// </summary>
    public EncryptedFrame CreateEncryptedFrame(byte[] frameData, int width, int height, int codec, bool isKeyFrame, long frameNumber = 0)
    {
        if (!IsSecure)
            throw new InvalidOperationException("Encryption not established");

        // Use provided frame number or generate new one
        long seq = frameNumber > 0 ? frameNumber : Interlocked.Increment(ref _sendSequence);
        byte[] aad = ComputeFrameAad(OutgoingDirection, seq, width, height, codec, isKeyFrame);
        var encrypted = _encryption.Encrypt(frameData, aad);

        return new EncryptedFrame
        {
            AadVersion = CurrentAadVersion,
            Data = Convert.ToBase64String(encrypted),
            FrameNumber = seq,
            Width = width,
            Height = height,
            Codec = codec,
            IsKeyFrame = isKeyFrame
        };
    }

    /// <summary>
    /// Decrypts an encrypted frame.
    /// </summary>
    public byte[] DecryptEncryptedFrame(EncryptedFrame frame)
    {
        if (!IsSecure)
            throw new InvalidOperationException("Encryption not established");

        if (frame.AadVersion != CurrentAadVersion)
            throw new SecurityException("Legacy encrypted frame rejected: authenticated metadata is required");
        // Zero or a negative number is rejected outright. The frame receive counter starts at 0,
        // so frame number 1 is the first one accepted after Reset.
        if (frame.FrameNumber <= 0)
            throw new SecurityException("Invalid encrypted frame sequence number");

        long lastFrameSequence = Interlocked.Read(ref _receiveFrameSequence);
        if (frame.FrameNumber <= lastFrameSequence)
            throw new SecurityException("Replay attack detected - invalid frame sequence number");

        byte[] encryptedData = Convert.FromBase64String(frame.Data);
        byte[] aad = ComputeFrameAad(
            IncomingDirection,
            frame.FrameNumber,
            frame.Width,
            frame.Height,
            frame.Codec,
            frame.IsKeyFrame);

        byte[] plaintext = _encryption.Decrypt(encryptedData, aad);

        // Same commit-after-decrypt pattern as DecryptMessage, but on the frame counter. Frames
        // and messages use separate receive counters, so a frame's number never has to exceed the
        // last message sequence.
        while (true)
        {
            long currentSequence = Interlocked.Read(ref _receiveFrameSequence);
            if (frame.FrameNumber <= currentSequence)
            {
                throw new SecurityException("Replay attack detected - invalid frame sequence number");
            }

            if (Interlocked.CompareExchange(
                    ref _receiveFrameSequence,
                    frame.FrameNumber,
                    currentSequence) == currentSequence)
            {
                return plaintext;
            }
        }
    }

    /// <summary>
    /// Resets the session.
    /// </summary>
    public void Reset()
    {
        lock (_stateLock)
        {
            _encryption.Reset();
            _state = EncryptionState.None;
            // The send and receive counters restart at zero. Reusing the same session key after
            // Reset would repeat sequence numbers, so Initialize must create fresh keys.
            Interlocked.Exchange(ref _sendSequence, 0);
            Interlocked.Exchange(ref _receiveSequence, 0);
            Interlocked.Exchange(ref _receiveFrameSequence, 0);
            _sessionId = null;
            _localNonce = null;
            _remoteNonce = null;
            _remoteIdentityPublicKey = null;
            _transcriptHash = null;
            _sas = null;
            _peerIdentityVerified = false;
            _peerIdentityTrusted = false;
            _heldConfirm = null;
            _pendingPeerVerification = null;
            _isInitiator = false;
        }
    }

    /// <summary>
    /// The ResponseNonce is empty and Accepted is false, so the initiator takes the failure branch.
    /// </summary>
    private KeyExchangeResponse CreateErrorResponse(string? requestNonce, string errorMessage)
    {
        return new KeyExchangeResponse
        {
            RequestNonce = requestNonce ?? string.Empty,
            ResponseNonce = string.Empty,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Accepted = false,
            ErrorMessage = errorMessage
        };
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Reset runs before the encryption service is disposed, so key material is cleared while
        // the service can still act on it.
        Reset();
        _encryption.Dispose();
        GC.SuppressFinalize(this);
    }
}
