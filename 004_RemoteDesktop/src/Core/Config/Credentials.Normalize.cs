namespace RemoteDesktop.Core.Config;

public static partial class Credentials
{
    /// <summary>
    /// Keeps only the digits, so "123 456 789" and "123-456-789" both read as 123456789.
    /// </summary>
    public static string Normalize(string value)
        => new((value ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
}
