/*
 * Defines an engine-independent contract for a WebRTC peer that carries video, audio, input and
 * file data. Callers drive signaling through the initialize, offer, answer and ICE candidate
 * methods. They send through the Send and TrySend methods. They learn of incoming data, ICE
 * candidates and connection changes by subscribing to the events. Read-only counters and GetStats
 * expose diagnostics, and IDisposable leaves releasing the peer to the caller.
 */
namespace RemoteDesktop.Shared.WebRTC;

/// <summary>
/// Engine-agnostic WebRTC peer abstraction.
/// </summary>
public interface IWebRtcPeer : IDisposable
{
    #region Events

    event Action? OnKeyFrameRequestedByPeer;
    event Action<ushort, ushort>? OnNackObservedByPeer;
    /// <summary>
    /// The argument types follow the same order as SendFrameAsync's frameData, width, height,
    /// codec, isKeyFrame and frameNumber parameters.
    /// </summary>
    event Action<byte[], int, int, int, bool, int>? OnFrameReceived;
    event Action<byte[]>? OnInputReceived;
    event Action<byte[]>? OnAudioReceived;
    /// <summary>
    /// The arguments follow the order of SendFileChunkAsync's transferId, chunkIndex, totalChunks
    /// and data parameters.
    /// </summary>
    event Action<string, int, int, byte[]>? OnFileChunkReceived;
    event Action<IceCandidateInfo>? OnIceCandidate;
    event Action<string>? OnIceRestartOffer;
    event Action<WebRtcPeerConnectionState>? OnConnectionStateChange;
    event Action? OnDataChannelOpen;
    event Action? OnDataChannelClose;
    event Action<string>? OnLog;

    #endregion

    #region Indicators

    long PliCount { get; }
    long FirCount { get; }
    long NackCount { get; }
    WebRtcPeerConnectionState ConnectionState { get; }
    bool IsDataChannelOpen { get; }
    bool IsFileChannelOpen { get; }
    bool IsReliableInputChannelOpen { get; }
    bool IsInitiator { get; }
    double RoundTripTimeMs { get; }
    bool IsRtpVideoActive { get; }
    bool IsRtpAudioActive { get; }
    long RtpFramesSent { get; }
    long RtpAudioFramesSent { get; }
    long RtxResentCount { get; }
    long RtxSendFailureCount { get; }
    bool? RtxNackNegotiated { get; }
    bool HasCipher { get; }
    bool RequireEncryption { get; set; }

    #endregion

    #region Configuration

    IceTransportMode IceTransportMode { get; set; }
    long PlaintextIngressDropped { get; }
    WebRTCRoute Route { get; }

    void EnableReliableInputChannel();

    #endregion

    #region Signaling lifecycle

    Task<string> InitializeAsInitiatorAsync();
    Task InitializeAsReceiverAsync();
    Task<bool> UpdateIceServersAsync(WebRTCConfig newConfig);
    Task<bool> TryRestartIceAsync();
    Task<string> ProcessOfferAsync(string sdpOffer);
    void ProcessAnswer(string sdpAnswer);
    void AddIceCandidate(IceCandidateInfo candidateInfo);
    /// <summary>
    /// Encryption is supplied as two byte-array transforms, one used as encryptor and one as
    /// decryptor.
    /// </summary>
    void SetCipher(Func<byte[], byte[]> encryptor, Func<byte[], byte[]> decryptor);

    #endregion

    #region Send (video / audio / input)

    /// <summary>
    /// Unlike the Task-returning send methods, the RTP send calls report success synchronously
    /// through their bool result.
    /// </summary>
    bool TrySendAudioRtp(byte[] opusFrame, uint durationRtpUnits);
    bool TrySendVideoAccessUnit(byte[] accessUnit, uint durationRtpUnits);

    /// <summary>
    /// If frameNumber is omitted, 0 is sent.
    /// </summary>
    Task<bool> SendFrameAsync(byte[] frameData, int width, int height, int codec, bool isKeyFrame, int frameNumber = 0);

    Task<bool> SendInputAsync(byte[] inputData);
    Task<bool> SendReliableInputAsync(byte[] inputData, bool ignoreBufferThreshold = false);
    Task<bool> SendAudioAsync(byte[] audioData);
    Task<bool> SendFileChunkAsync(string transferId, int chunkIndex, int totalChunks, byte[] data);
    Task SendPingAsync();

    #endregion

    #region Diagnostics

    WebRTCStats GetStats();

    #endregion
}
