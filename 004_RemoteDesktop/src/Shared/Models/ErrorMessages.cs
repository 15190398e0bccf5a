using RemoteDesktop.Shared.Localization;

namespace RemoteDesktop.Shared.Models;

public static class ErrorMessages
{
    /// <summary>
    /// Code 0 gives an empty string with no lookup. Other codes look up "error." plus the enum
    /// name.
    /// </summary>
    public static string Text(this ErrorCode code) => code == ErrorCode.None ? "" : Loc.T($"error.{code.ToString()}");
    public static string ToGerman(this ErrorCode code) => code == ErrorCode.None ? "" : Loc.German($"error.{code.ToString()}");

    /// <summary>
    /// Fixed German text that does not go through Loc.
    /// </summary>
    public const string P2PFailedText = "Eine direkte Verbindung konnte nicht hergestellt werden. Bitte überprüfen Sie die Netzwerkverbindung oder versuchen Sie es später erneut.";
}
