using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RemoteDesktop.Agent.Services;

/// <summary>
/// Ctrl+Alt+Del for the viewer: SendSAS from sas.dll. Windows only honours it when the
/// SoftwareSASGeneration policy allows software SAS for the caller — services (1), or
/// ease-of-access programs with uiAccess (2), or both (3) — so an agent in the user's session
/// without uiAccess cannot raise it; that case is logged instead.
/// </summary>
public static class SecureAttentionService
{
    private const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    /// <returns>Whether SendSAS was called.</returns>
    public static bool Send()
    {
        // A service raises SAS for the console session; a user process for its own session.
        var asUser = Environment.UserInteractive;
        using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
        var policy = key?.GetValue("SoftwareSASGeneration") as int? ?? 0;
        if ((policy & (asUser ? 2 : 1)) == 0)
        {
            Program.Log($"Ctrl+Alt+Del not sent: SoftwareSASGeneration={policy} does not allow it for this {(asUser ? "user process" : "service")}");
            return false;
        }
        try
        {
            SendSAS(asUser);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Program.Log($"Ctrl+Alt+Del not available: {ex.Message}");
            return false;
        }
    }

    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);
}
