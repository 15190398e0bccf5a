using System.Security.Cryptography;
using RemoteDesktop.Shared.Protocol;

namespace RemoteDesktop.Tests;

public sealed class ChatTests : IDisposable
{
    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. new byte[100]];
    readonly string _inbox = Directory.CreateTempSubdirectory("chat-test-").FullName;
    readonly ChatReceiver _rx;
    readonly List<(uint Id, ChatFile? File)> _done = [];

    public ChatTests()
    {
        _rx = new ChatReceiver(_inbox);
        _rx.FileFinished += (id, f) => _done.Add((id, f));
    }

    public void Dispose() { _rx.Dispose(); Directory.Delete(_inbox, true); }

    [Theory]
    [InlineData("  hi\r\nthere\u0007\t ", "hi\nthere")]
    [InlineData("\u0001\u0002", "")]
    public void CleanText_DropsControlCharsAndTrims(string input, string expected) =>
        Assert.Equal(expected, ChatCodec.CleanText(input));

    [Fact]
    public void CleanText_CapsLength() => Assert.Equal(ChatCodec.MaxTextLength, ChatCodec.CleanText(new string('a', 5000)).Length);

    [Theory]
    [InlineData(@"..\..\Windows\evil.PNG", "evil.png")]
    [InlineData("/etc/x/a<b>:c.gif", "a_b__c.gif")]
    [InlineData("con.png", "_con.png")]
    [InlineData("LPT1.jpg", "_LPT1.jpg")]
    [InlineData(".png", "Datei.png")]
    [InlineData("name. .webp", "name.webp")]
    public void SafeName_StripsPathsAndReservedNames(string name, string expected) =>
        Assert.Equal(expected, ChatFiles.SafeName(name));

    [Theory]
    [InlineData("a.png", true)]
    [InlineData("a.exe", false)]   // disguised program: PNG bytes, wrong extension
    [InlineData("a.jpg", false)]   // PNG bytes under a JPEG name
    public void MatchesContent_NeedsExtensionAndMagic(string name, bool ok) =>
        Assert.Equal(ok, ChatFiles.MatchesContent(name, Png));

    [Theory]
    [InlineData(0L, false)]
    [InlineData(ChatFiles.MaxFileSize, true)]
    [InlineData(ChatFiles.MaxFileSize + 1, false)]
    public void IsAllowedSize_Limits(long size, bool ok) => Assert.Equal(ok, ChatFiles.IsAllowedSize(size));

    void Send(uint id, byte[] content, string name = "p.png", int chunk = 40, Func<uint, uint>? seqOf = null, byte[]? hash = null)
    {
        var now = DateTimeOffset.UnixEpoch;
        _rx.Add(ChatCodec.FileStart(id, name, content.Length), now);
        uint seq = 0;
        for (var o = 0; o < content.Length; o += chunk, seq++)
            _rx.Add(ChatCodec.FileData(id, seqOf?.Invoke(seq) ?? seq, content.AsSpan(o, Math.Min(chunk, content.Length - o))), now);
        _rx.Add(ChatCodec.FileEnd(id, seq, hash ?? SHA256.HashData(content)), now);
    }

    [Fact]
    public void Receiver_WritesCompleteFileUnderSafeName()
    {
        Send(1, Png, @"C:\x\Shot.PNG");
        var f = Assert.Single(_done).File!;
        Assert.Equal("Shot.png", f.Name);
        Assert.Equal(Png, File.ReadAllBytes(f.Path));
    }

    public static TheoryData<byte[], Func<uint, uint>?, byte[]?> BadTransfers => new()
    {
        { Png, s => s == 1 ? 2u : s, null },             // gap in sequence
        { Png, s => 0, null },                          // repeated seq
        { Png, null, new byte[32] },                    // wrong hash
        { [0x4D, 0x5A, .. new byte[100]], null, null }, // exe bytes named .png
        { [0x89, 0x50, 0x4E, 0x47], null, null },       // short file, still checked at end
    };

    [Theory, MemberData(nameof(BadTransfers))]
    public void Receiver_FailsAndDeletesBadTransfer(byte[] content, Func<uint, uint>? seqOf, byte[]? hash)
    {
        Send(2, content, seqOf: seqOf, hash: hash);
        Assert.Equal((2u, (ChatFile?)null), Assert.Single(_done));
        Assert.Empty(Directory.GetFiles(_inbox, "*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("a.exe", 10L)]
    [InlineData("a.png", 0L)]
    [InlineData("a.png", ChatFiles.MaxFileSize + 1)]
    public void Receiver_IgnoresDisallowedStart(string name, long size)
    {
        var started = 0;
        _rx.FileStarted += _ => started++;
        _rx.Add(ChatCodec.FileStart(3, name, size), DateTimeOffset.UnixEpoch);
        Assert.Equal(0, started);
    }

    [Fact]
    public void Receiver_IgnoresBadMagicAndDeliversText()
    {
        var texts = new List<string>();
        _rx.TextReceived += m => texts.Add(m.Text);
        var frame = ChatCodec.Text(1, "hallo");
        _rx.Add(frame, DateTimeOffset.UnixEpoch);
        frame[0] = (byte)'X';
        _rx.Add(frame, DateTimeOffset.UnixEpoch);
        Assert.Equal(["hallo"], texts);
    }
}
