using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.P2P;
using RemoteDesktop.Shared.Protocol;

namespace RemoteDesktop.Tests;

public class P2PTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Admin offers and client answers on 127.0.0.1; offer, answer and candidates pass between
    /// them as AdminP2PSession and the client hand them to signaling. The heartbeat timeout is longer
    /// than the waits, so only the connection itself can report a close.</summary>
    private static async Task<(DirectPeerConnection Admin, DirectPeerConnection Client)> ConnectAsync()
    {
        var options = new P2POptions { HeartbeatTimeout = TimeSpan.FromMinutes(1) };
        var admin = new DirectPeerConnection(options);
        var client = new DirectPeerConnection(options);
        var adminUp = Signal<PeerPathInfo>();
        var clientUp = Signal<PeerPathInfo>();
        admin.Connected += p => adminUp.TrySetResult(p);
        client.Connected += p => clientUp.TrySetResult(p);
        admin.LocalCandidate += c => client.AddRemoteCandidate(c);
        client.LocalCandidate += c => admin.AddRemoteCandidate(c);

        var offer = await admin.CreateOfferAsync();
        admin.StartTrickle();
        var answer = await client.AcceptOfferAsync(offer);
        client.StartTrickle();
        Assert.True(admin.ApplyAnswer(answer!));
        await Task.WhenAll(adminUp.Task, clientUp.Task).WaitAsync(Wait);
        return (admin, client);
    }

    [Fact]
    public async Task Peers_connect_with_one_code_and_carry_screen_control_and_chat()
    {
        var (admin, client) = await ConnectAsync();
        using (admin) using (client)
        {
            Assert.Matches(@"^\d{3} \d{3}$", admin.VerificationCode!);
            Assert.Equal(admin.VerificationCode, client.VerificationCode);

            var frame = Signal<DesktopFrame>();
            var control = Signal<ControlMessage>();
            var chat = Signal<string>();
            admin.FrameReceived += f => frame.TrySetResult(f);
            client.ControlReceived += m => control.TrySetResult(m);
            client.ChatReceived += m => chat.TrySetResult(m.Text);

            var jpeg = Enumerable.Range(0, 40_000).Select(i => (byte)i).ToArray(); // three fragments
            Assert.True(client.SendFrame(7, 640, 480, jpeg));
            Assert.True(admin.SendControl(ControlMessage.Ack(7)));
            Assert.True(admin.SendChatText("Hallo"));

            var got = await frame.Task.WaitAsync(Wait);
            Assert.Equal((7u, 640, 480), (got.FrameId, got.Width, got.Height));
            Assert.Equal(jpeg, got.Jpeg);
            var ack = await control.Task.WaitAsync(Wait);
            Assert.Equal((ControlMessage.FrameAck, (uint?)7), (ack.T, ack.F));
            Assert.Equal("Hallo", await chat.Task.WaitAsync(Wait));
        }
    }

    /// <summary>With a bye the other side closes with the sender's reason; without one it sees the
    /// connection drop.</summary>
    [Theory]
    [InlineData(true, ErrorCode.AdminEnded)]
    [InlineData(false, ErrorCode.ConnectionLost)]
    public async Task Closing_one_side_closes_the_other(bool notifyRemote, ErrorCode expected)
    {
        var (admin, client) = await ConnectAsync();
        using (client)
        {
            var closed = Signal<ErrorCode>();
            client.Closed += r => closed.TrySetResult(r);
            admin.Close(ErrorCode.AdminEnded, notifyRemote);
            Assert.Equal(expected, await closed.Task.WaitAsync(Wait));
            Assert.True(client.IsClosed);
        }
    }

    [Fact]
    public async Task An_offer_with_media_is_refused()
    {
        var admin = new DirectPeerConnection(new P2POptions());
        using var client = new DirectPeerConnection(new P2POptions());
        var closed = Signal<ErrorCode>();
        client.Closed += r => closed.TrySetResult(r);
        var offer = await admin.CreateOfferAsync();
        admin.Dispose();

        Assert.Null(await client.AcceptOfferAsync(offer + "m=video 9 UDP/TLS/RTP/SAVPF 96\r\n"));
        Assert.Equal(ErrorCode.PolicyViolation, await closed.Task.WaitAsync(Wait));
    }
}
