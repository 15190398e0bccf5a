/*
 * Records which keys and mouse buttons are currently down, from a stream of input commands, so
 * they can later be released synthetically. Observe updates a key map, a button set and the last
 * pointer position. DrainReleaseCommands turns that held state into KeyUp commands, then MouseUp
 * commands, and empties whatever it drained. Clear discards the held state without producing any
 * releases. Every member takes the same lock, so calls from different threads never see a
 * half-applied update.
 */
using System.Collections.Generic;

namespace RemoteDesktop.Shared.Models;

/// <summary>
/// Tracks keys and mouse buttons physically pressed on the observed desktop.
/// Thread-safe: shared between the control-stream input applier and the session
/// service's cleanup path.
/// </summary>
public sealed class HeldInputTracker
{
    /// <summary>
    /// The single lock that guards all four state fields below.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by virtual key code, keeping the scan code and extended flag from the latest KeyDown
    /// so a synthetic KeyUp can reproduce them. A repeated KeyDown overwrites the entry instead of
    /// adding a second one.
    /// </summary>
    private readonly Dictionary<int, (int ScanCode, bool IsExtendedKey)> _keys = new();
    private readonly HashSet<MouseButton> _buttons = new();
    /// <summary>
    /// The last pointer position seen from any mouse command, used for synthetic button releases;
    /// it is 0,0 until a mouse command arrives.
    /// </summary>
    private int _lastX;
    private int _lastY;

    public int HeldKeyCount
    {
        get { lock (_lock) return _keys.Count; }
    }

    public int HeldButtonCount
    {
        get { lock (_lock) return _buttons.Count; }
    }

    /// <summary>Records the held-state transition carried by a command.</summary>
    public void Observe(InputCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_lock)
        {
            // There is no default case, so any other command type leaves the tracked state
            // unchanged.
            switch (command.Type)
            {
                case InputType.KeyDown:
                    _keys[command.KeyCode] = (command.ScanCode, command.IsExtendedKey);
                    break;
                case InputType.KeyUp:
                    // Removing an untracked key does nothing, so a KeyUp without a matching down
                    // is harmless.
                    _keys.Remove(command.KeyCode);
                    break;
                case InputType.MouseDown:
                    // Because this is a set, a repeated MouseDown for the same button keeps a
                    // single entry.
                    _buttons.Add(command.Button);
                    _lastX = command.X;
                    _lastY = command.Y;
                    break;
                case InputType.MouseUp:
                    _buttons.Remove(command.Button);
                    _lastX = command.X;
                    _lastY = command.Y;
                    break;
                case InputType.MouseMove:
                    _lastX = command.X;
                    _lastY = command.Y;
                    break;
            }
        }
    }

    /// <summary>
    /// Removes all tracked keys and/or buttons and returns the synthetic releases to
    /// inject: key-ups first, then button-ups parked at the last known pointer position.
    /// </summary>
    public IReadOnlyList<InputCommand> DrainReleaseCommands(bool includeKeys = true, bool includeButtons = true)
    {
        // One timestamp is shared by every release produced in this drain.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var releases = new List<InputCommand>();
        lock (_lock)
        {
            if (includeKeys)
            {
                foreach (var (key, (scanCode, isExtendedKey)) in _keys)
                {
                    releases.Add(new InputCommand
                    {
                        Type = InputType.KeyUp,
                        KeyCode = key,
                        ScanCode = scanCode,
                        IsExtendedKey = isExtendedKey,
                        Timestamp = now
                    });
                }
                // Only the categories that were emitted are cleared, so with includeKeys false the
                // held keys remain for a later drain.
                _keys.Clear();
            }

            if (includeButtons)
            {
                // Every button is released at the same position: with left and right held and the
                // last move at (300,200), this yields two MouseUp commands at (300,200).
                foreach (var button in _buttons)
                {
                    releases.Add(new InputCommand
                    {
                        Type = InputType.MouseUp,
                        X = _lastX,
                        Y = _lastY,
                        Button = button,
                        Timestamp = now
                    });
                }
                _buttons.Clear();
            }
        }
        return releases;
    }

    /// <summary>
    /// Unlike a drain, this produces no releases and keeps the last pointer position.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _keys.Clear();
            _buttons.Clear();
        }
    }
}
