using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Tests;

public class CoreTests
{
    [Theory]
    [InlineData("123 456-789", "123 456 789", true)]
    [InlineData("12345678", "12345678", false)]
    [InlineData("1234567890", "1234567890", false)]
    [InlineData("abc123", "123", false)]
    public void SessionId_NormalizeFormatAndCheck(string input, string formatted, bool valid)
    {
        Assert.Equal(formatted, Credentials.FormatSessionId(input));
        Assert.Equal(valid, Credentials.IsValidSessionId(input));
    }

    [Fact]
    public void SessionId_NewIsValid() => Assert.True(Credentials.IsValidSessionId(Credentials.NewSessionId()));
}
