using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesktop.Agent.Services;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Security;
using RemoteDesktop.Shared.Video;
using RemoteDesktop.Shared.WebRTC;

namespace RemoteDesktop.Tests;

/// <summary>
/// The agent's P2P path: its WebRTCAgentService on the agent's hub connection, with the engine Program
/// sets, and a viewer's WebRTCPeerService offer and answer through the hub stand-in and connect on
/// 127.0.0.1 (the SIPSorcery stand-in).
/// </summary>
public sealed partial class AgentHubTests
{
    /// <summary>The agent's P2P service as Program joins it, started for the session as OnStartStreaming does.</summary>
    private async Task<WebRTCAgentService> AgentP2P(Agent agent, string sid, WebRTCConfig? config = null)
    {
        WebRtcPeerProvider.Current = new WebRTCPeerServiceFactory();
        var p2p = new WebRTCAgentService(agent.S.HubConnection, config) { RequireEncryption = true };
        _owned.Add(p2p);
        agent.S.OnEncryptionStateChanged += _ =>
        {
            p2p.RefreshCipher(agent.S.FrameEncryptor, agent.S.FrameDecryptor);
            if (agent.S.FrameEncryptor != null) agent.In.Put("p2p cipher", true);
        };
        p2p.OnInputReceived += command => agent.In.Put("p2p input", command);
        p2p.OnP2PConnected += () => agent.In.Put("p2p", "connected");
        p2p.OnP2PFailed += reason => agent.In.Put("p2p", reason);
        await p2p.InitializeAsync(sid);
        return p2p;
    }

    /// <summary>The viewer's peer sends its offer and candidates through the hub; the agent's answer and
    /// candidates reach it only when it takes them.</summary>
    private static async Task<WebRTCPeerService> ViewerP2P(HubConnection viewer, string sid, SecureSessionManager? keys, bool takeAnswer)
    {
        var peer = new WebRTCPeerService { RequireEncryption = keys != null };
        if (keys != null) peer.SetCipher(keys.EncryptFrame, keys.DecryptFrame);
        if (takeAnswer)
            viewer.On<string, WebRTCSignal>("ReceiveWebRTCSignal", (_, signal) =>
            {
                if (signal.Type == WebRTCSignalType.Answer) peer.ProcessAnswer(signal.Sdp!);
                else if (signal.IceCandidate is { } candidate) peer.AddIceCandidate(candidate);
            });
        peer.OnIceCandidate += candidate => _ = viewer.InvokeAsync("SendWebRTCSignal", sid,
            new WebRTCSignal { Type = WebRTCSignalType.IceCandidate, SessionId = sid, IceCandidate = candidate });
        var offer = await peer.InitializeAsInitiatorAsync();
        await viewer.InvokeAsync("SendWebRTCSignal", sid, new WebRTCSignal { Type = WebRTCSignalType.Offer, SessionId = sid, Sdp = offer, SdpType = "offer" });
        return peer;
    }

    [Fact]
    public async Task P2P_CarriesAFrameToTheViewer_AndInputToTheAgent_UnderTheSessionKey()
    {
        var (agent, viewer, inbox, sid) = await Session(requireEncryption: true);
        var p2p = await AgentP2P(agent, sid);
        using var identity = DeviceIdentity.Generate();
        using var keys = new SecureSessionManager(identity, true, null, null, requireRemoteIdentityTrust: true);
        keys.Initialize(sid);
        await viewer.InvokeAsync("InitiateKeyExchange", sid, keys.CreateKeyExchangeRequest());
        var response = (KeyExchangeResponse)(await inbox.Next<object?[]>("ReceiveKeyExchangeResponse"))[1]!;
        Assert.True(keys.ProcessKeyExchangeResponse(response, out _));
        Assert.True(keys.ApprovePeerIdentity(out var confirm));
        await viewer.InvokeAsync("ConfirmKeyExchange", sid, confirm);
        Assert.True(await agent.In.Next<bool>("p2p cipher"));

        using var peer = await ViewerP2P(viewer, sid, keys, takeAnswer: true);
        var received = new TaskCompletionSource<(byte[] Data, int W, int H, int Codec, bool Key, int Number)>(TaskCreationOptions.RunContinuationsAsynchronously);
        peer.OnFrameReceived += (data, w, h, codec, key, number) => received.TrySetResult((data, w, h, codec, key, number));
        Assert.Equal("connected", await agent.In.Next<string>("p2p"));

        var jpeg = RandomNumberGenerator.GetBytes(50_000);
        Assert.True(await p2p.TrySendFrameAsync(jpeg, 1280, 720, (int)VideoCodec.Jpeg, true, frameNumber: 5));
        var frame = await received.Task.WaitAsync(Wait);
        Assert.Equal(jpeg, frame.Data);
        Assert.Equal((1280, 720, (int)VideoCodec.Jpeg, true, 5), (frame.W, frame.H, frame.Codec, frame.Key, frame.Number));
        Assert.True(await peer.SendInputAsync(JsonSerializer.SerializeToUtf8Bytes(new InputCommand { Type = InputType.MouseMove, X = 7 })));
        Assert.Equal(7, (await agent.In.Next<InputCommand>("p2p input")).X);
    }

    [Fact]
    public async Task P2P_WhenTheViewerNeverTakesTheAnswer_FailsAndTheHubCarriesTheFrames()
    {
        var (agent, viewer, inbox, sid) = await Session(requireEncryption: false);
        var p2p = await AgentP2P(agent, sid, new WebRTCConfig { ConnectionTimeoutMs = 1000 });
        using var peer = await ViewerP2P(viewer, sid, keys: null, takeAnswer: false);
        Assert.Equal("Connection failed", await agent.In.Next<string>("p2p"));

        // As the capture loop does: P2P refuses the frame, the hub carries it.
        var jpeg = RandomNumberGenerator.GetBytes(50_000);
        Assert.False(await p2p.TrySendFrameAsync(jpeg, 1280, 720, (int)VideoCodec.Jpeg, true));
        Assert.True(await agent.S.SendEncryptedFrameAsync(sid, jpeg, 1280, 720, VideoCodec.Jpeg, true, 1));
        Assert.Equal(new object?[] { jpeg, 1280, 720, (int)VideoCodec.Jpeg, true }, await inbox.Next<object?[]>("ReceiveFrameEx"));
    }
}
