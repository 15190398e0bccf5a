/*
 * Decides which invitation addresses are accepted: Normalize checks one candidate and returns its
 * trimmed lower-case form or null, and Parse splits free text into tokens, runs each through
 * Normalize and collects the accepted ones in input order.
 */
using System.Net.Mail;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// E-mail addresses a meeting invitation can be sent to. One small rule set for
/// both the desktop (splits what the user types into addresses) and the relay,
/// which applies it again before handing anything to SMTP — so a client cannot
/// smuggle a second header or an extra recipient through the invite command.
/// </summary>
public static class MeetingAddresses
{
    /// <summary>
    /// The trimmed, lower-cased address, or null when it is not one we accept.
    /// Control characters are refused on principle: they are the only route to
    /// header injection, and no legitimate address contains one.
    /// </summary>
    public static string? Normalize(string? value)
    {
        var text = (value ?? "").Trim();
        // Any inner space or tab also fails here, and so does anything longer than 254 characters.
        if (text.Length is 0 or > 254 || text.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
            return null;
        // The parsed address must equal the whole input, so forms where the parser pulls an
        // address out of surrounding text, such as a display name, are refused.
        if (!MailAddress.TryCreate(text, out var parsed) || parsed.Address != text)
            return null;
        // A domain without a dot is almost never an address somebody typed.
        return !parsed.Host.Contains('.') ? null : text.ToLowerInvariant();
    }

    /// <summary>
    /// Splits a comma/semicolon/newline separated field into addresses, keeping
    /// order and dropping duplicates. What does not look like an address stays
    /// out of the result and is reported through <paramref name="invalid"/>.
    /// </summary>
    public static List<string> Parse(string text, out string? invalid)
    {
        invalid = null;
        var result = new List<string>();
        foreach (var piece in text.Split(['\r', '\n', ',', ';', ' ', '\t'],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var token = piece.Trim().Trim('<', '>', '"');
            if (token.Length == 0) continue;
            var address = Normalize(token);
            if (address is null)
            {
                // Only the first rejected token that contains '@' is reported; tokens without '@'
                // are dropped without a report.
                if (token.Contains('@') && invalid is null) invalid = token;
                continue;
            }
            if (!result.Contains(address)) result.Add(address);
        }
        return result;
    }
}
