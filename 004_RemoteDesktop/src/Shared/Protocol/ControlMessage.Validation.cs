namespace RemoteDesktop.Shared.Protocol;

public sealed partial class ControlMessage
{
    /// <summary>Rad-Delta: so weit begrenzt der Sender (±10 Rasten).</summary>
    private const int MaxWheelDelta = 1200;

    /// <summary>
    /// Prüft die Nachricht nach ihrem Typ: bekanntes "t", Koordinaten normiert 0..1,
    /// Mausknopf l/r/m, virtueller Tastencode 1..254, Cursor-Form aus CursorShapes.
    /// </summary>
    public bool IsValid() => T switch
    {
        MouseMove => IsNormalized(X) && IsNormalized(Y),
        MouseDown or MouseUp => B is Left or Right or Middle && IsNormalized(X) && IsNormalized(Y),
        MouseWheel => D is >= -MaxWheelDelta and <= MaxWheelDelta,
        KeyDown or KeyUp => Vk is >= 1 and <= 254,
        FrameAck => F is not null,
        Heartbeat => true,
        Bye => R is null || R.Length <= 64,
        // "none" hides the cursor and carries no position; every other shape needs one.
        Cursor => C is not null && CursorShapes.Contains(C)
                  && (C == "none" ? X is null && Y is null : IsNormalized(X) && IsNormalized(Y)),
        _ => false
    };
}
