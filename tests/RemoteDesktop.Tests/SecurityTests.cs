using System.Text;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Tests;

public class SecurityTests
{
    [Fact]
    public void Generators_ProduceValidIdsAndPasswords()
    {
        Assert.True(IdGenerator.IsValid(IdGenerator.NewCustomerId()));
        Assert.True(AccessPassword.IsValid(AccessPassword.New()));
    }

    [Theory]
    [InlineData(" ab-cd ef", true)]
    [InlineData("ABCDE0", false)]   // 0, O, 1 and I are not in the alphabet
    [InlineData("ABCDEO", false)]
    [InlineData("ABCDE1", false)]
    [InlineData("ABCDEI", false)]
    [InlineData("ABCDEFG", false)]
    [InlineData(null, false)]
    public void CustomerId_ValidAfterNormalize(string? input, bool ok) =>
        Assert.Equal(ok, IdGenerator.IsValid(IdGenerator.Normalize(input)));

    [Fact]
    public void CustomerId_IsValidIsCaseSensitive() => Assert.False(IdGenerator.IsValid("abcdef"));

    [Theory]
    [InlineData("123-456-789", true)]
    [InlineData("12345678", false)]
    [InlineData("12345678a", false)]
    public void Password_ValidAfterNormalize(string input, bool ok) =>
        Assert.Equal(ok, AccessPassword.IsValid(AccessPassword.Normalize(input)));

    [Fact]
    public void Password_DisplayFormAndHashBoundToId()
    {
        Assert.Equal("123-456-789", AccessPassword.Format("123456789"));
        Assert.False(AccessPassword.IsValid("123-456-789"));
        Assert.NotEqual(AccessPassword.Hash("AAAAAA", "123456789"), AccessPassword.Hash("BBBBBB", "123456789"));
    }

    [Theory]
    [InlineData("12-34", 5, "123-4", 5)]
    [InlineData("1234", 3, "123-4", 4)]             // caret hops past the inserted dash
    [InlineData("a1b2", 4, "12", 2)]
    [InlineData("1234567890", 10, "123-456-789", 11)]
    [InlineData(null, 3, "", 0)]
    public void Password_FormatTyping(string? input, int caret, string text, int newCaret) =>
        Assert.Equal((text, newCaret), AccessPassword.FormatTyping(input, caret));

    static readonly DateTimeOffset T0 = DateTimeOffset.UnixEpoch;

    [Theory]
    [InlineData("xyz", PairResult.InvalidId)]
    [InlineData("xyz 234", PairResult.OwnId)]
    [InlineData("ab-cdef", PairResult.AlreadyPaired)]
    [InlineData("GHJKLM", PairResult.Ok)]
    public void Pairing_AddChecks(string id, PairResult expected)
    {
        var p = new DevicePairing();
        p.Add("ABCDEF", "Anna", "XYZ234", null, T0);
        Assert.Equal(expected, p.Add(id, null, "XYZ-234", null, T0));
    }

    [Fact]
    public void Pairing_FullListAndPasswordLifecycle()
    {
        var p = new DevicePairing();
        p.SetPassword("111111111");
        Assert.Null(p.Password);                                   // no devices, no password
        p.Add("ABCDEF", null, null, "123-456-789", T0);
        Assert.Null(p.Password);                                   // dashed form is not adopted
        p.Add("BCDEFG", null, null, "123456789", T0);
        p.Add("CDEFGH", null, null, "987654321", T0);
        Assert.Equal("123456789", p.Password);                     // the first adopted one is kept
        Assert.Equal("ABCDEF", p.Devices[0].Name);                 // blank name shows the ID
        for (var i = 3; i < DevicePairing.MaxDevices; i++)
            p.Add("DEFGH" + IdGenerator.Alphabet[i], null, null, null, T0);
        Assert.Equal(PairResult.TooMany, p.Add("ZZZZZZ", null, null, null, T0));
        foreach (var d in p.Devices.ToList()) p.Remove(d.Id);
        Assert.Null(p.Password);
    }

    [Fact]
    public void Pairing_ChatOnlyRequestAlwaysNeedsConsent()
    {
        var p = new DevicePairing();
        p.Add("ABCDEF", "Anna", null, null, T0);
        Assert.True(p.AllowsWithoutConsent(new ConsentRequestPayload("r", "Anna", "abc-def", 0)));
        Assert.False(p.AllowsWithoutConsent(new ConsentRequestPayload("r", "Anna", "ABCDEF", 0, ChatOnly: true)));
    }

    [Fact]
    public void Pairing_DeserializeRechecksStoredEntries()
    {
        var json = """
            {"Devices":[{"Id":"ABCDEF","Name":" Anna\u0007 ","PairedAt":"2025-01-01T00:00:00+00:00"},
                        {"Id":"ABCDEF","Name":"dup","PairedAt":"2025-01-01T00:00:00+00:00"},
                        {"Id":"bad","Name":"x","PairedAt":"2025-01-01T00:00:00+00:00"}],
             "Password":"123456789"}
            """;
        var p = DevicePairing.Deserialize(Encoding.UTF8.GetBytes(json));
        Assert.Equal("Anna", Assert.Single(p.Devices).Name);
        Assert.Equal("123456789", DevicePairing.Deserialize(p.Serialize()).Password);
        Assert.False(DevicePairing.Deserialize("{oops"u8).HasDevices);
        Assert.Null(DevicePairing.Deserialize("""{"Devices":[],"Password":"123456789"}"""u8).Password);
    }

    static SessionPolicy Full() => SessionPolicy.Create(ConnectionPermissionLevel.FullAccess,
        ConnectionPermissionLevel.FullAccess, DateTime.UtcNow.AddHours(1), "consent", 1);

    [Theory]
    [InlineData(ConnectionPermissionLevel.ViewOnly, false, false)]
    [InlineData(ConnectionPermissionLevel.Control, true, false)]
    [InlineData(ConnectionPermissionLevel.FullAccess, true, true)]
    public void Policy_GrantsByLevel(ConnectionPermissionLevel max, bool control, bool plus)
    {
        var p = SessionPolicy.Create(ConnectionPermissionLevel.FullAccess, max, DateTime.UtcNow.AddHours(1), "consent", 1);
        Assert.True(p.HasValidDigest());
        Assert.Equal((true, control, plus, plus, plus, true),
            (p.Allows(SessionCapability.View), p.Allows(SessionCapability.Control), p.Allows(SessionCapability.TransferFiles),
             p.Allows(SessionCapability.ClipboardWrite), p.Allows(SessionCapability.SecureAttention), p.Allows(SessionCapability.Audio)));
        Assert.False(p.Allows((SessionCapability)99));
    }

    [Fact]
    public void Policy_TamperedOrExpiredRestrictsToDenyAll()
    {
        var tampered = SessionPolicy.Create(ConnectionPermissionLevel.Control, ConnectionPermissionLevel.Control,
            DateTime.UtcNow.AddHours(1), "consent", 1) with { CanTransferFiles = true };
        Assert.False(tampered.HasValidDigest());
        Assert.False(tampered.RestrictTo(ConnectionPermissionLevel.FullAccess).CanView);
        var expired = SessionPolicy.Create(ConnectionPermissionLevel.Control, ConnectionPermissionLevel.Control,
            DateTime.UtcNow.AddSeconds(-1), "consent", 1);
        Assert.Equal("deny-all", expired.RestrictTo(ConnectionPermissionLevel.Control).GrantSource);
    }

    [Fact]
    public void Policy_RestrictNarrowsAndKeepsBinding()
    {
        var bound = Full().BindToSession("s1", "host1");
        Assert.True(bound.HasValidDigest());
        var r = bound.RestrictTo(ConnectionPermissionLevel.ViewOnly);
        Assert.True(r.HasValidDigest());
        Assert.Equal(("s1", "host1", false, false), (r.SessionId, r.HostPersistentAgentId, r.CanControl, r.CanTransferFiles));
    }

    [Fact]
    public void Policy_CreateRejectsUndefinedLevelAndBlankSource()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => SessionPolicy.Create((ConnectionPermissionLevel)7,
            ConnectionPermissionLevel.Control, DateTime.UtcNow, "consent", 1));
        Assert.Throws<ArgumentException>(() => SessionPolicy.Create(ConnectionPermissionLevel.Control,
            ConnectionPermissionLevel.Control, DateTime.UtcNow, " ", 1));
    }
}
