using RemoteDesktop.Shared.Models;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Pure, platform-independent invariant gate for injectable input commands.
/// Lets the agent refuse out-of-range coordinates, unbounded text, invalid
/// enum values and stale messages even when they arrived over a valid E2E
/// session, while staying unit-testable without an OS display or the input
/// interface.
/// </summary>
public static class InputCommandPolicy
{
    /// <summary>
    /// Maximum number of characters for a single text-input frame, whether
    /// sent through <see cref="InputCommand.Text"/> or the single-character
    /// fallback.
    /// </summary>
    public const int MaxTextLength = 4096;

    /// <summary>
    /// Freshness window applied to command timestamps. Commands carrying a
    /// non-zero timestamp outside this window around the agent's own UTC
    /// clock are refused.
    /// </summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Upper bound on the absolute value of a wheel delta.
    /// </summary>
    public const int MaxWheelDeltaMagnitude = 12000;

    /// <summary>
    /// Validate <paramref name="command"/> against the pure invariants above.
    /// Does not touch the network, the OS input API or any shared state.
    /// </summary>
    /// <param name="screenWidth">The agent's current capture width in pixels.</param>
    /// <param name="screenHeight">The agent's current capture height in pixels.</param>
    /// <param name="reason">A short stable code describing the rejection, empty on success.</param>
    public static bool TryValidate(
        InputCommand? command,
        int screenWidth,
        int screenHeight,
        out string reason)
    {
        reason = string.Empty;

        if (command is null)
        {
            return Deny("missing-command", out reason);
        }

        if (!Enum.IsDefined(typeof(InputType), command.Type))
        {
            return Deny("invalid-input-type", out reason);
        }

        if (command.Timestamp != 0)
        {
            var now = DateTimeOffset.UtcNow;
            var skew = Math.Abs(now.ToUnixTimeMilliseconds() - command.Timestamp);
            if (skew > MaxClockSkew.TotalMilliseconds)
            {
                return Deny("stale-timestamp", out reason);
            }
        }

        switch (command.Type)
        {
            case InputType.MouseMove:
            case InputType.MouseDown:
            case InputType.MouseUp:
                // A zero-sized capture cannot legitimately receive any pointer
                // event.
                if (screenWidth <= 0 || screenHeight <= 0)
                {
                    return Deny("coordinates-out-of-bounds", out reason);
                }

                if (command.X < 0 || command.Y < 0 ||
                    command.X >= screenWidth || command.Y >= screenHeight)
                {
                    return Deny("coordinates-out-of-bounds", out reason);
                }

                if (command.Type != InputType.MouseMove &&
                    !Enum.IsDefined(typeof(MouseButton), command.Button))
                {
                    return Deny("invalid-mouse-button", out reason);
                }
                break;

            case InputType.MouseWheel:
                if (Math.Abs((long)command.WheelDelta) > MaxWheelDeltaMagnitude)
                {
                    return Deny("wheel-delta-out-of-bounds", out reason);
                }
                break;

            case InputType.KeyDown:
            case InputType.KeyUp:
                if (command.KeyCode is < 0 or > 255)
                {
                    return Deny("key-code-out-of-bounds", out reason);
                }
                if (command.ScanCode is < 0 or > 511)
                {
                    return Deny("scan-code-out-of-bounds", out reason);
                }
                break;

            case InputType.TextInput:
            {
                var textLength = command.Text?.Length
                    ?? (command.Character.HasValue ? 1 : 0);
                if (textLength < 1 || textLength > MaxTextLength)
                {
                    return Deny("text-length-out-of-bounds", out reason);
                }

                // NUL characters are never meaningful for real typing.
                if (command.Text?.IndexOf('\0') >= 0 ||
                    command.Character == 0)
                {
                    return Deny("null-character", out reason);
                }
                break;
            }

            default:
                return Deny("unsupported-input-type", out reason);
        }

        return true;
    }

    // Sets the rejection code and returns false.
    private static bool Deny(string value, out string reason)
    {
        reason = value;
        return false;
    }
}
