using System.Reflection;

namespace RemoteDesktop.Shared.P2P;

/// <summary>
/// Keeps SIPSorcery's SCTP sender sending back to back.
///
/// The sender's burst period is set to zero, and every 20 ms its congestion
/// window is raised back to at least <see cref="MinCongestionWindow"/> if it
/// has fallen below it. The sender's internals are reached by reflection and
/// can move between SIPSorcery releases; Start() checks every handle and
/// returns null (unpatched SCTP) if any of them is missing or of an unexpected
/// type, so an upgrade can cost the tuning, never the connection.
/// </summary>
internal sealed class SctpTuning : IDisposable
{
    internal const uint MinCongestionWindow = 131_072;
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;
    private static readonly FieldInfo? DataSenderField = typeof(SIPSorcery.Net.SctpAssociation)
        .GetField("_dataSender", Instance);
    private static readonly Type? SenderType = DataSenderField?.FieldType;
    private static readonly FieldInfo? BurstField = SenderType?.GetField("_burstPeriodMilliseconds", Instance);
    private static readonly FieldInfo? CwndField = SenderType?.GetField("_congestionWindow", Instance);
    private readonly object _sender;
    private readonly Timer _timer;

    private SctpTuning(object sender)
    {
        _sender = sender;
        // Set before the first KeepWindow call. The check in Start guarantees this field is an
        // int.
        BurstField!.SetValue(sender, 0);
        KeepWindow();
        // KeepWindow has already run once above, so the window is raised before the first 20 ms
        // tick.
        _timer = new Timer(_ => KeepWindow(), null, 20, 20);
    }

    public static SctpTuning? Start(SIPSorcery.Net.RTCPeerConnection pc)
    {
        try
        {
            // A null sctp or association makes GetValue throw on an instance field. The catch
            // below turns that into null.
            var sender = DataSenderField?.GetValue(pc.sctp?.RTCSctpAssociation);
            // Both field types are checked here because the constructor and KeepWindow write an
            // int and cast to uint without checking.
            if (sender is null || BurstField?.FieldType != typeof(int) || CwndField?.FieldType != typeof(uint))
                return null;
            return new SctpTuning(sender);
        }
        catch (Exception) { return null; } // all degrade to unpatched SCTP
    }

    private void KeepWindow()
    {
        try
        {
            // clamp UP only
            if ((uint)CwndField!.GetValue(_sender)! < MinCongestionWindow)
                CwndField.SetValue(_sender, MinCongestionWindow);
        }
        catch (Exception) { }
    }

    public void Dispose() => _timer.Dispose();
}
