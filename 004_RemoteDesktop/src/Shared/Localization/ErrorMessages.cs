/*
 * Maps each login and registration error to a literal in Hebrew or English: each public method
 * hands the caller's language tag and both strings to Pick, which resolves the tag through
 * LocaleConstants.ResolveToSupported.
 */
namespace RemoteDesktop.Shared.Localization;

/// <summary>
/// Login error strings shared by the web and avalonia branches. No ResX — just
/// resolve to the right literal for the target language.
/// </summary>
public static class ErrorMessages
{
    public static string InvalidCredentials(string? lang) => Pick(lang,
        he: "שם משתמש או סיסמה שגויים",
        en: "Invalid username or password");

    public static string TwoFactorRequired(string? lang) => Pick(lang,
        he: "נדרש קוד אימות דו-שלבי",
        en: "Two-factor authentication code required");

    public static string TwoFactorInvalid(string? lang) => Pick(lang,
        he: "קוד אימות דו-שלבי שגוי",
        en: "Invalid two-factor code");

    public static string RegistrationDisabled(string? lang) => Pick(lang,
        he: "הרישום סגור. פנה למנהל המערכת.",
        en: "Registration is disabled. Contact an administrator.");

    public static string EmailFormatInvalid(string? lang) => Pick(lang,
        he: "כתובת אימייל לא תקינה",
        en: "Invalid email format");

    public static string PasswordsDoNotMatchRegister(string? lang) => Pick(lang,
        he: "הסיסמאות אינן תואמות",
        en: "Passwords do not match");

    public static string TooManyRequests(string? lang) => Pick(lang,
        he: "יותר מדי בקשות. נסה שוב מאוחר יותר.",
        en: "Too many requests. Please try again later.");

    public static string SetLanguageUnsupported(string? lang) => Pick(lang,
        he: "שפה לא נתמכת",
        en: "Unsupported language");

    public static string SetLanguageFailed(string? lang) => Pick(lang,
        he: "כשל בעדכון השפה",
        en: "Failed to update language");

    /// <summary>
    /// English is returned only when the tag resolves exactly to "en". For example, "en-US"
    /// normalizes to "en" and gets English. Null, "fr" or any other unsupported tag falls back to
    /// Default and gets Hebrew. A newly supported language would also get Hebrew until another
    /// branch is added here.
    /// </summary>
    private static string Pick(string? lang, string he, string en)
        => LocaleConstants.ResolveToSupported(lang) == "en" ? en : he;
}
