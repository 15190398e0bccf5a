using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using RemoteDesktop.Client.P2P;
using RemoteDesktop.Client.SessionManagement;
using RemoteDesktop.Client.InputControl;
using RemoteDesktop.Client.ScreenSharing;
using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Protocol;
using static RemoteDesktop.Shared.Protocol.NativeInput;
using ChatMessage = RemoteDesktop.Shared.Protocol.ChatMessage;

namespace RemoteDesktop.Tests;

/// <summary>
/// Support mode and customer mode end to end: both controllers, the signaling stand-in and the
/// P2P link over the SIPSorcery stand-in. The screen and SendInput are Windows devices; here a
/// test source gives the frames and a test sink takes the inputs.
/// </summary>
[Collection("Belleza")]
public sealed class AdminClientTests
{
    [Fact]
    public async Task Session_ConnectsAndCarriesScreenInputAndChat_UntilTheAdminEnds()
    {
        var inputs = new ConcurrentQueue<INPUT>();
        ScreenSender.Grab = _ => new ScreenShot(4, 3, [0xFF, 0xD8, 1, 2, 3]);
        InputInjector.Send = batch => { foreach (var i in batch) inputs.Enqueue(i); return (uint)batch.Length; };
        await using var customer = new Customer(AccessLevel.FullControl);
        await using var admin = new Supporter();
        if (await customer.RegisterAsync() is not { } reg)
        {
            Assert.Equal((false, "error.Expired"), await admin.A.GoOnlineAsync("Anna"));
            return;
        }
        var connected = Customer.New<(string Code, AccessLevel Access)>();
        var frames = 0;
        var fiveFrames = Customer.New<bool>();
        var adminChat = Customer.New<ChatMessage>();
        var customerChat = Customer.New<ChatMessage>();
        admin.A.Connected += (code, _, access, _) => connected.TrySetResult((code, access));
        // Acked as the admin's window does; without acks the customer holds back after two frames.
        admin.A.FrameReceived += f => { admin.A.AckFrame(f.FrameId); if (Interlocked.Increment(ref frames) == 5) fiveFrames.TrySetResult(true); };
        admin.A.ChatReceived += m => adminChat.TrySetResult(m);
        customer.C.ChatReceived += m => customerChat.TrySetResult(m);

        Assert.Equal((true, null), await admin.A.GoOnlineAsync("Anna"));
        await admin.A.ConnectAsync(reg.Id, reg.Password);

        var (code, access) = await connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var info = await customer.Activated.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal((code, AccessLevel.FullControl, "Anna"), (info.VerificationCode, info.Access, info.AdminName));
        Assert.Equal(AccessLevel.FullControl, access);
        Assert.True(admin.A.CanControl);

        await fiveFrames.Task.WaitAsync(TimeSpan.FromSeconds(20));

        admin.A.SendInput(ControlMessage.Move(0.5, 0.25));
        admin.A.SendInput(ControlMessage.Key(true, 0x41));
        await Until(() => inputs.Count >= 2);
        var move = inputs.First(i => i.type == INPUT_MOUSE).u.mi;
        Assert.Equal((32768, 16384), (move.dx, move.dy));
        Assert.Equal(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, move.dwFlags);
        Assert.Contains(inputs, i => i.type == INPUT_KEYBOARD && i.u.ki.wVk == 0x41 && i.u.ki.dwFlags == 0);

        Assert.True(admin.A.SendChatText("Hallo"));
        Assert.Equal("Hallo", (await customerChat.Task.WaitAsync(TimeSpan.FromSeconds(10))).Text);
        Assert.True(customer.C.SendChatText("Danke"));
        Assert.Equal("Danke", (await adminChat.Task.WaitAsync(TimeSpan.FromSeconds(10))).Text);

        await admin.A.EndAsync();
        Assert.Equal(ErrorCode.AdminEnded, await customer.Ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The key the admin still held is let go at the end.
        await Until(() => inputs.Any(i => i.type == INPUT_KEYBOARD && i.u.ki.wVk == 0x41 && (i.u.ki.dwFlags & KEYEVENTF_KEYUP) != 0));
    }

    [Fact]
    public async Task WrongPasswordAndEmptyName_GiveTheirErrors()
    {
        await using var customer = new Customer();
        await using var admin = new Supporter();
        if (await customer.RegisterAsync() is not { } reg) return;

        Assert.Equal((false, "error.NameRequired"), await admin.A.GoOnlineAsync(" "));
        Assert.True((await admin.A.GoOnlineAsync("Anna")).Ok);
        await admin.A.ConnectAsync(reg.Id, "111-111-111");

        await admin.WaitFor(AdminStatus.Failed, "error.WrongPassword");
        Assert.Equal(0, customer.Prompts);
    }

    [Fact]
    public async Task GoOnline_ALinkThatDropsBeforeTheHello_IsUnreachable()
    {
        // A server that takes the WebSocket and drops it at once, so the hello's send fails.
        await using var dropper = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        dropper.UseWebSockets();
        dropper.Map("/ws", async ctx => (await ctx.WebSockets.AcceptWebSocketAsync()).Abort());
        await dropper.StartAsync();
        var fixtureServer = BellezaServer.CommandLine;
        BellezaServer.CommandLine = ["--testserver", dropper.Urls.First().Replace("http://", "ws://") + "/ws"];
        try
        {
            await using var admin = new Supporter();
            Assert.Equal((false, BellezaFixture.Expired ? "error.Expired" : "error.ServerUnreachable"),
                await admin.A.GoOnlineAsync("Anna"));
        }
        finally { BellezaServer.CommandLine = fixtureServer; }
    }

    [Fact]
    public async Task PeerLinkLost_BothSidesResumeTheSession()
    {
        ScreenSender.Grab = _ => new ScreenShot(4, 3, [0xFF, 0xD8, 1]);
        await using var customer = new Customer(AccessLevel.ViewOnly);
        await using var admin = new Supporter();
        if (await customer.RegisterAsync() is not { } reg) return;
        var adminResumed = Customer.New<bool>();
        var customerResumed = Customer.New<ActiveSessionInfo>();
        admin.A.Connected += (_, _, _, resumed) => { if (resumed) adminResumed.TrySetResult(true); };
        customer.C.SessionActivated += i => { if (i.Resumed) customerResumed.TrySetResult(i); };
        Assert.True((await admin.A.GoOnlineAsync("Anna")).Ok);
        await admin.A.ConnectAsync(reg.Id, reg.Password);
        await customer.Activated.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // The link drops without a goodbye, as when the network goes away.
        var p2p = (ClientP2PSession)typeof(ClientSessionController)
            .GetField("_p2p", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(customer.C)!;
        p2p.Peer.Close(ErrorCode.ConnectionLost, notifyRemote: false);

        await adminResumed.Task.WaitAsync(TimeSpan.FromSeconds(40));
        Assert.Equal(AccessLevel.ViewOnly, (await customerResumed.Task.WaitAsync(TimeSpan.FromSeconds(40))).Access);
        await admin.WaitFor(AdminStatus.Reconnecting, "admin.msg.reconnecting");
        Assert.False(customer.Ended.Task.IsCompleted);
    }

    [Fact]
    public async Task SignalingDropsWhileTheLinkStaysUp_CustomerIsActiveAgain()
    {
        ScreenSender.Grab = _ => new ScreenShot(4, 3, [0xFF, 0xD8, 1]);
        await using var customer = new Customer(AccessLevel.ViewOnly);
        await using var admin = new Supporter();
        if (await customer.RegisterAsync() is not { } reg) return;
        Assert.True((await admin.A.GoOnlineAsync("Anna")).Ok);
        // View only: frame acks still go out, here through SendInput; without them the customer
        // holds back after two frames.
        var frames = 0;
        var fiveFrames = Customer.New<bool>();
        admin.A.FrameReceived += f => { admin.A.SendInput(ControlMessage.Ack(f.FrameId)); if (Interlocked.Increment(ref frames) == 5) fiveFrames.TrySetResult(true); };
        await admin.A.ConnectAsync(reg.Id, reg.Password);
        await customer.Activated.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await fiveFrames.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var dropped = false;
        var activeAgain = Customer.New<bool>();
        customer.C.StatusChanged += (s, _) =>
        {
            if (s == ClientStatus.Reconnecting) dropped = true;
            else if (dropped && s == ClientStatus.Active) activeAgain.TrySetResult(true);
        };

        // Both signaling connections go away; the server and the peer link stay.
        object? Signaling(object controller) => controller.GetType()
            .GetField("_signaling", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(controller);
        await ((SignalingClient)Signaling(customer.C)!).DisposeAsync();
        await ((SignalingClient)Signaling(admin.A)!).DisposeAsync();

        await activeAgain.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(ClientStatus.Active, customer.C.Status);
        Assert.False(customer.Ended.Task.IsCompleted);
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
