using System.Text.Json;
using RemoteDesktop.Shared.Protocol;

namespace RemoteDesktop.Tests;

public class ProtocolTests
{
    [Fact]
    public void Envelope_RoundTripsWithPayloadAndFreshNonce()
    {
        var a = ProtocolJson.Create("offer", new { Sdp = "v=0" }, 1, 5, "s1");
        var parsed = ProtocolJson.TryParse(ProtocolJson.Serialize(a));
        Assert.NotNull(parsed);
        Assert.Equal(("offer", 1L, 5L, "s1"), (parsed.Type, parsed.Seq, parsed.Ts, parsed.SessionId));
        Assert.Equal("v=0", parsed.Payload!.Value.GetProperty("sdp").GetString());
        Assert.NotEqual(a.Nonce, ProtocolJson.Create("offer", null, 2, 5).Nonce);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("""{"seq":1,"nonce":"n"}""")]                         // no type
    [InlineData("""{"type":"x","seq":1}""")]                          // no nonce
    [InlineData("""{"type":"x","nonce":"n","token":"TOKEN"}""")]      // token > 128
    [InlineData("""{"type":"x","nonce":"n","sessionId":"SID"}""")]    // session id > 64
    [InlineData("""{"type":"TYPE","nonce":"n"}""")]                   // type > 64
    [InlineData("""{"type":"x","nonce":"n","payload":DEEP}""")]       // nesting > 16
    public void Envelope_RejectsMissingOversizeOrDeepFields(string json) =>
        Assert.Null(ProtocolJson.TryParse(json.Replace("TOKEN", new string('t', 129))
            .Replace("SID", new string('s', 65)).Replace("TYPE", new string('y', 65))
            .Replace("DEEP", new string('[', 20) + new string(']', 20))));

    [Theory]
    [InlineData("""{"type":"x","nonce":"n","payload":[1,2]}""")]
    [InlineData("""{"type":"x","nonce":"n","payload":{"requestId":5}}""")]
    public void Envelope_PayloadOfWrongShapeGivesNull(string json) =>
        Assert.Null(ProtocolJson.TryParse(json)!.GetPayload<RemoteDesktop.Shared.Models.ConsentShownPayload>());

    [Fact]
    public void ReplayGuard_RejectsReplayAndSkewWithoutAdvancing()
    {
        var now = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000);
        var g = new ReplayGuard(TimeSpan.FromMinutes(10));
        SignalingEnvelope E(long seq, TimeSpan age) => new() { Seq = seq, Ts = (now - age).ToUnixTimeMilliseconds() };
        Assert.False(g.Check(E(0, TimeSpan.Zero), now));                 // first seq must be >= 1
        Assert.True(g.Check(E(1, TimeSpan.Zero), now));
        Assert.False(g.Check(E(1, TimeSpan.Zero), now));                 // replay
        Assert.False(g.Check(E(5, TimeSpan.FromMinutes(11)), now));      // too old
        Assert.False(g.Check(E(5, TimeSpan.FromMinutes(-11)), now));     // too far ahead
        Assert.False(g.Check(new SignalingEnvelope { Seq = 5, Ts = long.MaxValue }, now)); // beyond the calendar
        Assert.True(g.Check(E(2, TimeSpan.FromMinutes(-9)), now));       // rejected 5 did not advance
        Assert.Equal(2, g.LastSeq);
    }

    static List<byte[]> Packets(uint id, byte[] jpeg, int chunk = 100) =>
        FrameCodec.Split(id, 640, 70000, jpeg, chunk).ToList();

    [Fact]
    public void Frame_AssemblesOutOfOrderIgnoringDuplicates()
    {
        var jpeg = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
        var p = Packets(7, jpeg);
        Assert.Equal([116, 116, 66], p.Select(x => x.Length));
        var asm = new FrameAssembler();
        Assert.Null(asm.Add(p[2]));
        Assert.Null(asm.Add(p[0]));
        Assert.Null(asm.Add(p[0]));
        var f = asm.Add(p[1]);
        Assert.Equal((7u, 640, 65535), (f!.FrameId, f.Width, f.Height));
        Assert.Equal(jpeg, f.Jpeg);
        Assert.Null(asm.Add(p[1]));   // a repeat after completion starts a new frame
    }

    [Fact]
    public void Frame_NewFrameIdDropsPartialPredecessor()
    {
        var asm = new FrameAssembler();
        var old = Packets(1, new byte[200]);
        var next = Packets(2, new byte[150]);
        asm.Add(old[0]);
        Assert.Null(asm.Add(next[0]));
        Assert.Null(asm.Add(old[1]));       // frame 1 restarts, frame 2 is dropped
        Assert.Null(asm.Add(next[1]));
        Assert.Equal(150, asm.Add(next[0])!.Jpeg.Length);
    }

    [Theory]
    [InlineData(0, (int)'X')]// bad magic
    [InlineData(2, 2)]     // unknown version
    [InlineData(8, 5)]     // index >= count
    [InlineData(10, 0)]    // count 0
    public void Frame_RejectsBadHeader(int offset, int value)
    {
        var pkt = Packets(1, new byte[10])[0];
        pkt[offset] = (byte)value;
        Assert.Null(new FrameAssembler().Add(pkt));
    }

    [Fact]
    public void Frame_RejectsHeaderOnlyPacketAndBadSplitInput()
    {
        Assert.Null(new FrameAssembler().Add(Packets(1, new byte[1])[0].AsSpan(0, FrameCodec.HeaderSize)));
        Assert.Throws<ArgumentOutOfRangeException>(() => Packets(1, []));
        Assert.Throws<ArgumentOutOfRangeException>(() => Packets(1, new byte[FrameCodec.MaxChunks + 1], 1));
    }

    [Theory]
    [InlineData("""{"t":"mm","x":0,"y":1}""", true)]
    [InlineData("""{"t":"mm","x":1.01,"y":0.5}""", false)]
    [InlineData("""{"t":"mm","x":0.5}""", false)]
    [InlineData("""{"t":"md","b":"l","x":0.5,"y":0.5}""", true)]
    [InlineData("""{"t":"mu","b":"x","x":0.5,"y":0.5}""", false)]
    [InlineData("""{"t":"wh","d":-1200}""", true)]
    [InlineData("""{"t":"wh","d":1201}""", false)]
    [InlineData("""{"t":"kd","vk":254}""", true)]
    [InlineData("""{"t":"ku","vk":0}""", false)]
    [InlineData("""{"t":"ack"}""", false)]
    [InlineData("""{"t":"bye","r":"LONG"}""", false)]
    [InlineData("""{"t":"cur","c":"none"}""", true)]
    [InlineData("""{"t":"cur","c":"none","x":0.5,"y":0.5}""", false)]
    [InlineData("""{"t":"cur","c":"arrow"}""", false)]
    [InlineData("""{"t":"cur","c":"skull","x":0.5,"y":0.5}""", false)]
    [InlineData("""{"t":"exec"}""", false)]
    [InlineData("""{"t":"mm","x":"0.5","y":0.5}""", false)]
    public void Control_ValidatesByType(string json, bool valid) =>
        Assert.Equal(valid, ControlMessage.TryParse(json.Replace("LONG", new string('r', 65))) is not null);

    [Fact]
    public void Control_RejectsOversizeAndRoundTripsFactories()
    {
        Assert.Null(ControlMessage.TryParse("{\"t\":\"hb\",\"r\":\"" + new string('a', 1010) + "\"}"));
        foreach (var m in new[] { ControlMessage.Button(true, ControlMessage.Right, 0.2, 0.8), ControlMessage.Ack(9),
                     ControlMessage.CursorHidden(), ControlMessage.ByeMsg("done") })
            Assert.Equal(m.Serialize(), ControlMessage.TryParse(m.Serialize())!.Serialize());
    }
}
