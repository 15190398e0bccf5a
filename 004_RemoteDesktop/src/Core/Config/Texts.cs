/*
 * Supplies every piece of interface text through static members. Each member asks the catalog for
 * a translation under its own member name and otherwise falls back to the built-in Turkish or
 * English string. Use sets the language for the whole process: it resolves auto through the
 * Windows UI language, loads the matching catalog and picks the fallback. Every later T or F call
 * reads that shared state. Texts with arguments go through F, which fills placeholders with the
 * current culture and tolerates templates that do not fit. BuildTemplate walks the same members by
 * reflection and serialises their English templates into a JSON file keyed by member name.
 */
namespace RemoteDesktop.Core.Config;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

/// <summary>
/// Arayüz metinleri. Türkçe/English seçilebilir.
/// Auto: Windows dilini uygular (tr/en).
/// </summary>
public static class Texts
{
    /// <summary>
    /// The language as the user chose it: trimmed, lower-cased, or auto. It is never resolved here,
    /// so it can still read auto while the texts actually appear in the Windows language.
    /// EffectiveCode gives the resolved value.
    /// </summary>
    public static string Code { get; private set; } = Auto;
    /// <summary>
    /// Decides which built-in string of each pair is the fallback when the catalog has no entry. It
    /// starts false, so until Use is first called every member falls back to Turkish, even though
    /// Code already reads auto.
    /// </summary>
    private static bool _english;

    /// <summary>
    /// Reports the fallback flag, not the selected code. It is true for every resolved language
    /// other than tr, so de and en both give true.
    /// </summary>
    public static bool IsEnglish => _english;
    public const string Turkish = "tr";
    public const string English = "en";
    public const string Auto = "auto";

    private const string Tirnak = "\"";
    private const string NewLine = "\n";
    private const string NewParagraph = NewLine + NewLine;
    /// <summary>
    /// Set only by BuildTemplate while it walks the members. While it is set, F hands back its
    /// template with {0} and the other placeholders intact instead of formatting dummy arguments.
    /// ThreadStatic means only the building thread sees raw templates; every other thread starts
    /// with false and keeps formatting.
    /// </summary>
    [ThreadStatic] private static bool _capture;

    /// <summary>
    /// Resolves auto through SystemCode on every read. It therefore follows the Windows UI language
    /// and the catalog list as they are now, not as they were when Use last ran.
    /// </summary>
    public static string EffectiveCode => Code == Auto ? SystemCode() : Code;

    /// <summary>
    /// Switches the language for the whole process. T and F consult LanguageCatalog and _english on
    /// every call, so this must run before texts are read. Texts that were already fetched and
    /// placed on screen are not refreshed by this class.
    /// </summary>
    public static void Use(string? code)
    {
        // Null, empty or blank input means auto. Anything else is trimmed and lower-cased, so " DE
        // " is stored as de. The value is not checked against the known codes at this point.
        Code = string.IsNullOrWhiteSpace(code) ? Auto : code.Trim().ToLowerInvariant();
        // Auto is resolved only once per call. A later change to the Windows language takes effect
        // only when Use is called again.
        var effective = Code == Auto ? SystemCode() : Code;
        // The catalog is loaded before the fallback flag changes. For tr and en the catalog
        // receives an empty string instead of the code, so only other languages are requested from
        // it by name.
        LanguageCatalog.Load(effective is Turkish or English ? string.Empty : effective);
        // Any resolved code other than tr makes English the fallback. A catalog language such as
        // de that lacks a key therefore shows the English text for that key, not the Turkish one.
        _english = effective != Turkish;
    }

    /// <summary>
    /// Maps the Windows UI language to a code this class can show. The result is always tr, en, or
    /// a code that LanguageCatalog.Available lists at the moment of the call.
    /// </summary>
    private static string SystemCode()
    {
        try
        {
            // Uses the two-letter ISO name of CurrentUICulture, which is the display language.
            // This is independent of CurrentCulture, which F uses when formatting arguments.
            var code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // tr and en are accepted without asking the catalog, because their texts are built
            // into every member.
            if (code is Turkish or English) return code;
            // Any other code counts only if the catalog lists it. For a German Windows this
            // returns de when de is listed, and falls through to en otherwise.
            foreach (var known in LanguageCatalog.Available())
                if (known == code) return code;
            // Unknown languages end in English, and so does any exception while reading the
            // culture or listing the catalog. The method itself therefore never throws.
            return English;
        }
        catch { return English; }
    }

    /// <summary>
    /// Returns the native name of the language that auto would pick right now, for example Deutsch
    /// when SystemCode returns de. AutoName builds the auto entry of the picker from it.
    /// </summary>
    public static string SystemLanguageName() => DisplayName(SystemCode());

    /// <summary>
    /// Builds the list of choices for a language picker. Auto comes first, then the two built-in
    /// languages, then whatever the catalog lists.
    /// </summary>
    public static IReadOnlyList<string> AvailableCodes()
    {
        var list = new List<string> { Auto, Turkish, English };
        // tr and en are filtered out of the catalog list, so a catalog file for either does not
        // add a second entry. Other codes keep the catalog's order and are not deduplicated here.
        list.AddRange(LanguageCatalog.Available().Where(c => c is not (Turkish or English)));
        return list;
    }

    /// <summary>
    /// Gives each known code its name in its own language, so users can find their language
    /// whatever the interface currently shows. Codes without an entry are upper-cased, so a catalog
    /// for nl is listed as NL. A null code reaches the last arm and throws there, which is why
    /// BuildTemplate's invocation with null never adds DisplayName to the template.
    /// </summary>
    public static string DisplayName(string code) => code switch
    {
        Auto => AutoName(),
        Turkish => "Türkçe",
        English => "English",
        "de" => "Deutsch",
        "fr" => "Français",
        "es" => "Español",
        "it" => "Italiano",
        "pt" => "Português",
        "ru" => "Русский",
        "ar" => "العربية",
        "az" => "Azərbaycanca",
        "zh" => "中文（简体）",
        "ja" => "日本語",
        "id" => "Bahasa Indonesia",
        "hi" => "हिन्दी",
        _ => code.ToUpperInvariant()
    };
    /// <summary>
    /// The auto entry is the only display name that can be translated. Its key is AutoName and {0}
    /// holds the current system language name, giving for example Follow Windows (Deutsch). Being
    /// private, it is not reached by BuildTemplate's scan of public methods.
    /// </summary>
    private static string AutoName() => F(new object[] { SystemLanguageName() }, "Windows diline uy ({0})", "Follow Windows ({0})");

    /// <summary>
    /// Plain-text lookup. CallerMemberName fills key with the name of the calling property, so
    /// WindowSubtitle looks up WindowSubtitle. Renaming a property therefore changes its catalog
    /// key and orphans existing translations. Only when the catalog lacks the key does _english
    /// choose between the two built-in strings.
    /// </summary>
    private static string T(string tr, string en, [CallerMemberName] string key = "")
        => LanguageCatalog.TryGet(key, out var value) ? value : _english ? en : tr;

    /// <summary>
    /// Formatted counterpart of T with the same key rule; here the key is the calling method's
    /// name. args is passed by position, so the method's first argument is {0} in both built-in
    /// strings and in any translation.
    /// </summary>
    private static string F(object[] args, string tr, string en, [CallerMemberName] string key = "")
    {
        // The catalog supplies the template, not the finished text. Translators therefore keep the
        // placeholders and may reorder them, for example putting {1} before {0} where their
        // grammar needs it.
        var template = LanguageCatalog.TryGet(key, out var value) ? value : _english ? en : tr;
        // In capture mode the template is returned before any formatting. That is why
        // BuildTemplate can pass null or zero for every parameter without affecting the output.
        if (_capture) return template;
        try
        {
            // Formats with CurrentCulture, so culture-sensitive values in args follow the user's
            // regional settings rather than the chosen interface language.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException)
        {
            // A template whose placeholders do not fit the arguments throws FormatException.
            // Examples are a translation of Error that refers to {1} when only one argument is
            // passed, or a lone brace. In that case the unformatted template is shown instead of
            // failing the caller.
            return template;
        }
    }

    /// <summary>
    /// Produces the JSON template for a new translation. It holds one entry per public static text
    /// member, keyed by member name, with the English text and with placeholders left unfilled. The
    /// whole file comes back as a string; nothing is written to disk here.
    /// </summary>
    public static string BuildTemplate()
    {
        // The current selection, possibly auto, is saved so that it can be restored exactly after
        // the scan.
        var previous = Code;
        // English is selected so that members without a catalog entry return their English text.
        // This changes Code and the fallback for every thread until the restore below.
        Use(English);
        // Set after Use so that capture covers the whole scan, on this thread only.
        _capture = true;

        // Ordinal sorting yields the same key order on every run and machine, so templates
        // produced at different times can be compared line by line.
        var catalog = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Public static properties are read through their getters. Each getter calls T with the
        // property name as key, so every entry key matches what T will later look up in a
        // translation.
        foreach (var property in typeof(Texts).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            // Only string properties are texts. IsEnglish is skipped by its type, and Code and
            // EffectiveCode are skipped by name because they hold language codes, not interface
            // text.
            if (property.PropertyType != typeof(string) || property.Name is "Code" or "EffectiveCode") continue;
            try
            {
                // A getter that throws is skipped silently, and its key is simply missing from the
                // template.
                if (property.GetValue(null) is string text) catalog[property.Name] = text;
            }
            catch { }
        }

        // Public static methods that return string are the formatted texts. Each is invoked once,
        // so F, running in capture mode, returns its template under the method's name.
        foreach (var method in typeof(Texts).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            // IsSpecialName drops the get_ accessors of the properties handled in the loop above,
            // so no text is entered twice under an accessor name.
            if (method.ReturnType != typeof(string) || method.IsSpecialName) continue;
            var parameters = method.GetParameters();
            // Parameterless string methods, which are SystemLanguageName and BuildTemplate itself,
            // are not texts. Skipping them also keeps BuildTemplate from invoking itself and
            // resetting the language in the middle of the scan.
            if (parameters.Length == 0) continue;
            try
            {
                // Each parameter gets a dummy value: the default of a value type, such as 0 for an
                // int count, or null for a reference type such as string. The dummies are never
                // formatted because F returns early while capturing.
                var arguments = parameters.Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                // An invocation that throws is skipped, as happens with DisplayName and its null
                // argument. Two public methods with the same name would share one key, and the
                // later assignment would replace the earlier text.
                if (method.Invoke(null, arguments) is string text) catalog[method.Name] = text;
            }
            catch { }
        }

        // Capture is cleared before Use, so texts for the restored language format normally again.
        _capture = false;
        // Restoring through Use reloads the catalog for the saved selection and recomputes the
        // fallback, resolving auto afresh.
        Use(previous);
        return JsonSerializer.Serialize(catalog, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Every text below follows one shape: Turkish first and English second, matching T(tr, en) and
    /// F(args, tr, en). The member name is the catalog key and should stay stable once translation
    /// files exist.
    /// </summary>
    public static string WindowSubtitle => T("Bu pencere açıkken size bağlanılabilir. Sağdan siz de bağlanabilirsiniz.",
                                          "While this window is open others can connect to you. You can connect from the right.");


    /// <summary>
    /// ThisComputer and ThisComputerPanel carry the same Turkish and English words under separate
    /// keys, so each place can be translated separately. RemoteComputer and RemoteComputerPanel
    /// differ already in Turkish.
    /// </summary>
    public static string ThisComputer => T("BU BİLGİSAYAR", "THIS COMPUTER");

    public static string RemoteComputer => T("UZAK BİLGİSAYAR", "REMOTE COMPUTER");

    public static string YourNumber => T("Numaranız", "Your number");

    public static string Number => T("Numara", "Number");

    public static string Password => T("Şifre", "Password");

    public static string Copy => T("Kopyala", "Copy");

    public static string Renew => T("Yenile", "Renew");

    public static string Connect => T("Bağlan", "Connect");

    /// <summary>
    /// Disconnect's English is Drop, while DropConnection's English is Disconnect. The key, not the
    /// visible text, decides which one a screen shows.
    /// </summary>
    public static string Disconnect => T("Kes", "Drop");

    public static string RememberPassword => T("Şifreyi hatırla", "Remember password");

    public static string Permissions => T("SİZE BAĞLANANLARA İZİN VERİLENLER", "ALLOWED FOR THOSE WHO CONNECT TO YOU");

    /// <summary>
    /// AllowInput, AllowFiles and AllowClipboard are short labels. Their texts are independent of
    /// the permission values they describe, so relabeling one does not change any behaviour.
    /// </summary>
    public static string AllowInput => T("Klavye ve fareyi kullanabilsin", "May use keyboard and mouse");

    public static string AllowFiles => T("Dosya alıp gönderebilsin", "May send and receive files");

    public static string AllowClipboard => T("Panoyu paylaş", "Share clipboard");

    public static string YourDisplayName => T("Karşı tarafta görünen adınız", "Your name as shown to the other side");
    public static string DisplayNameHint => T("Bu ad karşı tarafın uyarı bandında görünür.",
                                                    "This name appears in the other side's warning banner.");
       /// <summary>
       /// Only whitespace sets this line apart; it is an ordinary T property whose key is
       /// DisplayNameExample.
       /// </summary>
       public static string DisplayNameExample         => T("örn. Örnek Yazılım Destek",            "e.g. Acme Support");

    public static string HistoryTab => T("Geçmiş", "History");

    public static string LogTab => T("Günlük", "Log");

    public static string Install => T("Kalıcı kurulum", "Install permanently");

    public static string Uninstall => T("Kurulumu kaldır", "Remove installation");
    public static string ServerSetting => T("Sunucu ayarı", "Server setting");
    public static string LanguageMenu => T("Dil", "Language");
    /// <summary>
    /// ConnectingToServer, ServerUnreachable and Authenticating end in the single … character in
    /// both languages, not three dots.
    /// </summary>
    public static string ConnectingToServer => T("Sunucuya bağlanılıyor…", "Connecting to server…");
    public static string ReadyForConnection => T("Bağlantıya hazır", "Ready for connections");
    public static string ServerUnreachable => T("Sunucuya ulaşılamıyor…", "Server unreachable…");
    public static string Authenticating => T("Kimlik doğrulanıyor…", "Authenticating…");
    /// <summary>
    /// ConnectedTo and ConnectedPeer take the same name argument with different wording. In Turkish
    /// the name leads in ConnectedTo and follows a colon in ConnectedPeer.
    /// </summary>
    public static string ConnectedTo(string name) => F(new object[] { name }, "{0} bağlı", "{0} connected");
    public static string ConnectedPeer(string name) => F(new object[] { name }, "Bağlanan: {0}", "Connected: {0}");
    public static string RemoteSessionEnded => T("Uzak bağlantı sona erdi.", "Remote session ended.");
    public static string PasswordRenewed => T("Şifre yenilendi. Eski şifre artık geçersiz.", "Password renewed. The old one no longer works.");
    /// <summary>
    /// The digit count is written into both texts and is not taken from any value. A change to the
    /// length rule means editing this text as well.
    /// </summary>
    public static string NumberMustBeNine => T("Numara 9 haneli olmalı.", "The number must be 9 digits.");
    public static string WrongPassword => T("Şifre hatalı.", "Wrong password.");
    public static string Cancelled => T("İptal edildi.", "Cancelled.");
    public static string Connecting => T("Bağlanılıyor…", "Connecting…");
       /// <summary>
       /// ConnectedToNumber has the same English as ConnectedPeer, Connected: {0}, while the
       /// Turkish differs. Separate keys keep them apart.
       /// </summary>
       public static string ConnectedToNumber(string number) => F(new object[] { number }, "Bağlanıldı: {0}", "Connected: {0}");
    public static string SessionClosed(string number) => F(new object[] { number }, "Oturum kapandı: {0}", "Session closed: {0}");
     public static string CouldNotConnect(string reason) => F(new object[] { reason }, "Bağlanılamadı: {0}", "Could not connect: {0}");
    public static string ColumnName => T("Ad", "Name");
    public static string ColumnNumber => T("Numara", "Number");
    public static string ColumnPassword => T("Şifre", "Password");
    public static string ColumnLastConnected => T("Son bağlantı", "Last connected");
    public static string Saved => T("kayıtlı", "saved");
    public static string Rename => T("Yeniden adlandır", "Rename");
    public static string ForgetPassword => T("Şifreyi unut", "Forget password");

    public static string RemoveFromList => T("Listeden kaldır", "Remove from list");
       public static string NoStoredPassword => T("Bu kayıtta şifre saklı değil, yazın.", "No password stored for this entry, type it.");
    /// <summary>
    /// Ends with a colon because it labels an input, in the same style as ServerAddress and
    /// FolderName.
    /// </summary>
    public static string NameForNumber(string number) => F(new object[] { number }, "{0} için ad:", "Name for {0}:");
    public static string StoredPasswordCleared(string entry) => F(new object[] { entry }, "{0} için saklanan şifre silindi.", "Stored password for {0} was deleted.");
    public static string ServerAddress => T("Sunucu adresi:", "Server address:");
    public static string ServerAddressSaved => T("Yeni adres kaydedildi. Uygulamayı kapatıp yeniden açtığınızda geçerli olacak.", "The new address was saved. It takes effect the next time you open the app.");
    /// <summary>
    /// \n\n separates paragraphs inside the message. In a JSON catalog the same escapes keep the
    /// paragraph layout.
    /// </summary>
    public static string InstallWarning => T("Kalıcı kurulum bu bilgisayara bir Windows servisi kurar.\n\nKurulumdan sonra bu pencere açık olmasa da bilgisayara bağlanılabilir; sabit bir numara ve şifre üretilir. Bağlantı sırasında ekranda uyarı bandı görünür.\n\nDevam edilsin mi?", "Installing permanently adds a Windows service to this computer.\n\nAfter that others can connect even when this window is closed; a fixed number and password are generated. A warning banner appears while connected.\n\nContinue?");
   public static string UninstallWarning => T("Kalıcı kurulum kaldırılacak. Bundan sonra bu bilgisayara ancak uygulama açıkken bağlanılabilir.\n\nDevam edilsin mi?", "The permanent installation will be removed. After that others can connect only while the app is open.\n\nContinue?");
    public static string InstallFailed => T("Kurulum başlatılamadı. Yönetici izni verilmedi.", "Could not start the installer. Administrator permission was denied.");
    public static string UninstallFailed => T("Kaldırma başlatılamadı. Yönetici izni verilmedi.", "Could not start the uninstaller. Administrator permission was denied.");
    public static string CloseWhileConnected => T("Şu anda birisi bu bilgisayara bağlı. Kapatırsanız bağlantı sona erer.\n\nKapatılsın mı?", "Someone is connected to this computer. Closing will end the session.\n\nClose anyway?");
    /// <summary>
    /// The text promises an effect after reopening. Use changes what T and F return at once, but
    /// this class sends no notice to texts already on screen.
    /// </summary>
    public static string LanguageChanged => T("Dil değiştirildi. Uygulamayı kapatıp yeniden açtığınızda geçerli olacak.", "Language changed. It takes effect the next time you open the app.");
    public static string ServiceRunning => T("Kalıcı kurulum çalışıyor", "Permanent installation running");
    public static string ServiceStopped => T("Kalıcı kurulum durduruldu", "Permanent installation stopped");
    public static string ServiceStoppedShort => T("Servis durduruldu", "Service stopped");
    public static string ServiceNotFound => T("Kurulum bulunamadı", "No installation found");
    public static string ServiceNeedsAdmin => T("Kalıcı kurulum var — yönetici gerekiyor", "Permanent installation present — administrator required");
    public static string ServicePresent => T("Kalıcı kurulum var", "Permanent installation present");
    public static string ServiceHandlesConnections => T("Gelen bağlantıları servis karşılıyor; bu pencere açık olmasa da bağlanılabilir.", "The service accepts incoming connections; others can connect even when this window is closed.");
    public static string ServiceStoppedHint => T("Servis durdurulmuş. Tepsi ikonuna sağ tıklayıp başlatabilirsiniz.", "The service is stopped. Right-click the tray icon to start it.");
    public static string AdminDenied => T("Yönetici izni verilmedi. Numara ve şifre gösterilemiyor.", "Administrator permission was denied. The number and password cannot be shown.");
    public static string AdminHint => T("Görmek için uygulamayı yönetici olarak açın.", "Open the app as administrator to see them.");
    public static string NewPassword => T("Yeni şifre", "New password");
    public static string PermissionsShort => T("İzinler", "Permissions");
    /// <summary>
    /// SettingSaved takes only the setting name; the restart wording is fixed text, not an
    /// argument.
    /// </summary>
    public static string SettingSaved(string what) => F(new object[] { what }, "{0} kaydedildi, servis yeniden başlatıldı.", "{0} saved, the service was restarted.");
    /// <summary>
    /// A translation may drop a placeholder without error, so omitting {1} just hides the error.
    /// Referring to {2} instead makes F fall back to the raw template.
    /// </summary>
    public static string SettingNotSaved(string what, string error) => F(new object[] { what, error }, "{0} kaydedilemedi: {1}", "{0} could not be saved: {1}");
    /// <summary>
    /// The error text sits in its own paragraph between two \n\n breaks. With error "Access denied"
    /// the middle line reads exactly that.
    /// </summary>
    public static string SettingSaveFailed(string error) => F(new object[] { error }, "Ayar kaydedilemedi:\n\n{0}\n\nUygulamayı yönetici olarak çalıştırmanız gerekebilir.", "The setting could not be saved:\n\n{0}\n\nYou may need to run the app as administrator.");
    public static string ConnectedToYourComputer(string name) => F(new object[] { name }, "{0} bilgisayarınıza bağlı", "{0} is connected to your computer");
    public static string SomeoneConnected(string name) => F(new object[] { name }, "{0} bilgisayarınıza bağlandı.", "{0} connected to your computer.");
    public static string DropConnection => T("Bağlantıyı Kes", "Disconnect");
    public static string OpenInterface => T("Arayüzü aç", "Open window");
    public static string CopyNumber => T("Numarayı kopyala", "Copy number");
    public static string OpenTransferLog => T("Aktarım kaydını aç", "Open transfer log");
    public static string StartService => T("Servisi başlat", "Start service");
    public static string StopService => T("Servisi durdur", "Stop service");
    public static string RestartService => T("Servisi yeniden başlat", "Restart service");
    public static string HideIcon => T("Simgeyi gizle", "Hide icon");
    public static string Exit => T("Çıkış", "Exit");
       public static string HideIconHint => T("Bağlantıyı kesmez; servis çalışmaya devam eder.", "Does not disconnect; the service keeps running.");
                                       public static string NoTransfersYet => T("Henüz dosya aktarımı yapılmadı.", "No file transfers yet.");
    public static string LogOpenFailed(string error) => F(new object[] { error }, "Kayıt açılamadı: {0}", "Could not open the log: {0}");
    public static string ServiceCommandFailed(string error) => F(new object[] { error }, "Servis işlemi başlatılamadı: {0}", "Could not run the service command: {0}");
    public static string WindowOpenFailed(string error) => F(new object[] { error }, "Arayüz açılamadı: {0}", "Could not open the window: {0}");
    public static string Files => T("Dosyalar", "Files");
    public static string FilesTip => T("Çift yönlü dosya aktarımı", "Two-way file transfer");
    /// <summary>
    /// Formats whatever level text it receives. Given QualityMedium in English, it shows Quality:
    /// Medium; the three level labels below are separate keys.
    /// </summary>
    public static string Quality(string level) => F(new object[] { level }, "Kalite: {0}", "Quality: {0}");
    public static string QualityLow => T("Düşük (hızlı)", "Low (fast)");
    public static string QualityMedium => T("Orta", "Medium");
    public static string QualityHigh => T("Yüksek (net)", "High (sharp)");
    public static string FitToWindow => T("Ekrana sığdır", "Fit to window");
    /// <summary>
    /// The key name F11 is part of both texts and is not derived from any binding here; ScaledDown
    /// also mentions it.
    /// </summary>
    public static string FullScreen => T("Tam ekran (F11)", "Full screen (F11)");
    public static string TaskManager => T("Görev Yöneticisi", "Task Manager");
    public static string TaskManagerTip => T("Karşı tarafta Ctrl+Shift+Esc gönderir", "Sends Ctrl+Shift+Esc to the other side");


    public static string Screenshot => T("Ekran görüntüsü", "Screenshot");
    public static string RefreshFrame => T("Yenile", "Refresh");
    public static string RefreshFrameTip => T("Tam kare iste", "Request a full frame");
    /// <summary>
    /// Connecting2 has the same English as Connecting but a different Turkish verb form, Bağlanıyor
    /// versus Bağlanılıyor. The two keys cannot be merged without changing one of them.
    /// </summary>
    public static string Connecting2 => T("Bağlanıyor…", "Connecting…");
     /// <summary>
     /// Both arguments are ready-made strings: number "123456789" and size "1920×1080" give
     /// Connected — 123456789 — 1920×1080.
     /// </summary>
     public static string ConnectedStatus(string number, string size) => F(new object[] { number, size }, "Bağlı — {0} — {1}", "Connected — {0} — {1}");
    /// <summary>
    /// Begins with two spaces, a bullet and two more spaces in both languages. A catalog entry
    /// replaces all of it, spacing included.
    /// </summary>
    public static string ViewOnlyNotice => T("  •  Karşı taraf klavye/fare kullanımını kapattı (yalnızca izleme)", "  •  The other side turned off keyboard/mouse (view only)");
    public static string ConnectionLost(string reason) => F(new object[] { reason }, "Bağlantı koptu:\n\n{0}", "Connection lost:\n\n{0}");
    public static string SaveFailed(string reason) => F(new object[] { reason }, "Kaydedilemedi: {0}", "Could not save: {0}");
        public static string TransferInProgress => T("Bir aktarım sürüyor, bitmesini bekleyin.", "A transfer is in progress, wait for it to finish.");
    public static string AskingTargetFolder => T("Hedef klasör soruluyor…", "Asking for the target folder…");
    public static string NothingToTransfer => T("Aktarılacak dosya bulunamadı.", "No files to transfer.");
    /// <summary>
    /// Count and size arrive as text: "3" and "12 MB" give Sending 3 files (12 MB)…; in Turkish the
    /// count also leads.
    /// </summary>
    public static string SendingFiles(string count, string size) => F(new object[] { count, size }, "{0} dosya gönderiliyor ({1})…", "Sending {0} files ({1})…");
    /// <summary>
    /// Identical in both languages, name — done / total; only a catalog entry can change its
    /// punctuation.
    /// </summary>
    public static string TransferProgress(string name, string done, string total) => F(new object[] { name, done, total }, "{0} — {1} / {2}", "{0} — {1} / {2}");
    public static string SentToDesktop(string count) => F(new object[] { count }, "{0} dosya karşı tarafın masaüstüne gönderildi.", "{0} files were sent to the other side's desktop.");

    public static string SentWithErrors(string done, string failed) => F(new object[] { done, failed }, "{0} gönderildi, {1} hatalı.", "{0} sent, {1} failed.");
    public static string ItemFailed(string name, string error) => F(new object[] { name, error }, "HATA — {0}: {1}", "ERROR — {0}: {1}");
    public static string SendFailed(string reason) => F(new object[] { reason }, "Gönderilemedi: {0}", "Could not send: {0}");
    public static string SendFailedDialog(string reason) => F(new object[] { reason }, "Dosyalar gönderilemedi:\n\n{0}", "The files could not be sent:\n\n{0}");
            public static string RemoteCopied(string count) => F(new object[] { count }, "Karşı taraf {0} öğe kopyaladı, hazırlanıyor…", "The other side copied {0} items, preparing…");
                    public static string CopiedItemsUnavailable => T("Kopyalanan öğe alınamadı.", "The copied items could not be fetched.");
        /// <summary>
        /// CopiedTooLargeIncoming takes a count and a size, while CopiedTooLargeOutgoing below
        /// takes only the size.
        /// </summary>
        public static string CopiedTooLargeIncoming(string count, string size) => F(new object[] { count, size }, "Kopyalanan {0} dosya çok büyük ({1}). Almak için Dosyalar penceresini kullanın.", "The {0} copied files are too large ({1}). Use the Files window to fetch them.");
    public static string CopiedTooLargeOutgoing(string size) => F(new object[] { size }, "Kopyalanan dosyalar çok büyük ({0}); panoya taşınmadı. Dosyalar penceresini kullanın.", "The copied files are too large ({0}); not moved to the clipboard. Use the Files window.");
    public static string FetchingToClipboard(string name, string done, string total) => F(new object[] { name, done, total }, "Panoya alınıyor: {0} — {1} / {2}", "Fetching to clipboard: {0} — {1} / {2}");
    public static string PushingToClipboard(string name, string done, string total) => F(new object[] { name, done, total }, "Karşı tarafın panosuna: {0} — {1} / {2}", "To the other side's clipboard: {0} — {1} / {2}");
    public static string ItemsOnClipboard(string count) => F(new object[] { count }, "{0} öğe panoda — Gezgin'de Ctrl+V ile yapıştırabilirsiniz.", "{0} items on the clipboard — paste with Ctrl+V in Explorer.");
    public static string ItemsOnRemoteClipboard(string count) => F(new object[] { count }, "{0} öğe karşı tarafın panosunda — orada Ctrl+V ile yapıştırılabilir.", "{0} items on the other side's clipboard — they can paste with Ctrl+V.");
    public static string ClipboardFetchFailed(string reason) => F(new object[] { reason }, "Panoya alınamadı: {0}", "Could not fetch to the clipboard: {0}");
    public static string ClipboardPushFailed(string reason) => F(new object[] { reason }, "Panoya taşınamadı: {0}", "Could not move to the clipboard: {0}");
    public static string FileTransferTitle => T("Dosya Aktarımı", "File Transfer");
    public static string ThisComputerPanel => T("BU BİLGİSAYAR", "THIS COMPUTER");
    public static string RemoteComputerPanel => T("KARŞI BİLGİSAYAR", "REMOTE COMPUTER");
    public static string ColumnSize => T("Boyut", "Size");
    public static string ColumnModified => T("Değiştirme", "Modified");
    public static string Up => T("Yukarı", "Up");
    public static string Refresh => T("Yenile", "Refresh");
    /// <summary>
    /// The arrows and double spaces are the same in both languages. The arrow sits on the right of
    /// Send and on the left of Receive.
    /// </summary>
    public static string SendArrow => T("Gönder  →", "Send  →");
    public static string ReceiveArrow => T("←  Al", "←  Receive");
    public static string NewFolder => T("Yeni klasör", "New folder");
    public static string DeleteRemote => T("Uzakta sil", "Delete remote");
    public static string Stop => T("Durdur", "Stop");
    public static string Ready => T("Hazır", "Ready");
    public static string FolderName => T("Klasör adı:", "Folder name:");
    /// <summary>
    /// The fixed \n breaks split the hint into short lines and a second paragraph. A translation
    /// sets its own breaks within the same string.
    /// </summary>
    public static string GestureHint => T("Sürükle-bırak ve\nCtrl+C / Ctrl+V\nçalışır.\n\nGezgin'den de\nsürükleyebilirsiniz.", "Drag-and-drop and\nCtrl+C / Ctrl+V\nwork.\n\nYou can drag from\nExplorer too.");
    public static string SelectFilesToSend => T("Gönderilecek dosya seçin.", "Select files to send.");
    public static string SelectFilesToReceive => T("Alınacak dosya seçin.", "Select files to receive.");
            public static string SelectItemsToCopy => T("Kopyalanacak öğe seçin.", "Select items to copy.");
                    public static string OpenRemoteFolderFirst => T("Önce karşı tarafta bir klasör açın (sürücü listesine gönderilemez).", "Open a folder on the other side first (cannot send to the drive list).");
        public static string OpenLocalFolderFirst => T("Önce bu bilgisayarda bir klasör açın.", "Open a folder on this computer first.");
        public static string TransferStopped => T("Aktarım durduruldu.", "Transfer stopped.");
    public static string TransferSummary(string count, string size) => F(new object[] { count, size }, "{0} dosya, toplam {1}", "{0} files, {1} total");
    public static string TransferDone(string done) => F(new object[] { done }, "Tamamlandı — {0} dosya", "Done — {0} files");
    public static string TransferDoneWithErrors(string done, string failed) => F(new object[] { done, failed }, "Tamamlandı — {0} başarılı, {1} hatalı", "Done — {0} succeeded, {1} failed");
    public static string LocalFolderFailed(string reason) => F(new object[] { reason }, "Yerel klasör açılamadı: {0}", "Could not open the local folder: {0}");
    public static string RemoteFolderFailed(string reason) => F(new object[] { reason }, "Uzak klasör açılamadı: {0}", "Could not open the remote folder: {0}");
    public static string FolderScanFailed(string reason) => F(new object[] { reason }, "Klasör taranamadı: {0}", "Could not scan the folder: {0}");
    public static string FolderCreateFailed(string reason) => F(new object[] { reason }, "Klasör oluşturulamadı: {0}", "Could not create the folder: {0}");
    public static string DeletedItem(string name) => F(new object[] { name }, "Silindi: {0}", "Deleted: {0}");
    public static string DeleteFailed(string name, string reason) => F(new object[] { name, reason }, "Silinemedi — {0}: {1}", "Could not delete — {0}: {1}");
    /// <summary>
    /// With count "4" it reads The selected 4 items will be permanently deleted…, followed by the
    /// question in its own paragraph.
    /// </summary>
    public static string DeleteConfirm(string count) => F(new object[] { count }, "Seçilen {0} öğe karşı tarafın bilgisayarından kalıcı olarak silinecek.\n\nDevam edilsin mi?", "The selected {0} items will be permanently deleted from the other computer.\n\nContinue?");
    public static string ClipboardReadFailed(string reason) => F(new object[] { reason }, "Pano okunamadı: {0}", "Could not read the clipboard: {0}");
    public static string ClipboardCopyFailed(string reason) => F(new object[] { reason }, "Panoya kopyalanamadı: {0}", "Could not copy to the clipboard: {0}");
    public static string ClipboardEmpty => T("Panoda dosya yok. Gezgin'den veya sol panelden Ctrl+C ile kopyalayın.", "No files on the clipboard. Copy with Ctrl+C from Explorer or the left panel.");
    public static string NoRemoteClipboard => T("Panoda karşı taraftan kopyalanmış dosya yok.", "No files copied from the other side on the clipboard.");
    public static string CopiedForRemote(string count) => F(new object[] { count }, "{0} öğe kopyalandı — sağ panele Ctrl+V ile yapıştırın.", "{0} items copied — paste into the right panel with Ctrl+V.");
    public static string CopiedForLocal(string count) => F(new object[] { count }, "{0} öğe kopyalandı — sol panele Ctrl+V ile yapıştırın.", "{0} items copied — paste into the left panel with Ctrl+V.");
    /// <summary>
    /// A file dialog filter: description, a vertical bar, then the pattern. Only the description is
    /// language-specific; a translation has to keep exactly one bar and the *.png pattern after it.
    /// </summary>
    public static string ScreenshotFilter => T("PNG görüntü (*.png)|*.png", "PNG image (*.png)|*.png");
    /// <summary>
    /// Three arguments: number, password and executable. The spaces after the labels line up the
    /// colons within each language, so a translation has to redo that padding. The /kaldir switch
    /// appears literally in both texts.
    /// </summary>
    public static string InstallDone(string number, string password, string executable) => F(new object[] { number, password, executable }, "Kurulum tamamlandı.\n\nDestek numarası : {0}\nŞifre           : {1}\n\nBu bilgileri kaydedin. Bilgisayar açık olduğu sürece bu numarayla bağlanılabilir; bağlantı sırasında ekranda uyarı bandı görünür.\n\nKaldırmak için: {2} /kaldir", "Installation complete.\n\nSupport number : {0}\nPassword       : {1}\n\nKeep these. Others can connect with this number while the computer is on; a warning banner appears during the session.\n\nTo remove: {2} /kaldir");
    public static string InstallError(string reason) => F(new object[] { reason }, "Kurulum başarısız:\n\n{0}", "Installation failed:\n\n{0}");
    public static string UninstallConfirm => T("DeskWarp bu bilgisayardan kaldırılacak. Devam edilsin mi?", "DeskWarp will be removed from this computer. Continue?");
    public static string UninstallDone => T("Kaldırma tamamlandı.", "Removal complete.");
    public static string UninstallError(string reason) => F(new object[] { reason }, "Kaldırma başarısız:\n\n{0}", "Removal failed:\n\n{0}");
    public static string ServiceCommandError(string reason) => F(new object[] { reason }, "Servis işlemi başarısız:\n\n{0}", "The service command failed:\n\n{0}");
    public static string UnexpectedError(string reason) => F(new object[] { reason }, "Beklenmeyen bir hata oluştu:\n\n{0}", "An unexpected error occurred:\n\n{0}");
    public static string UnknownError => T("Bilinmeyen hata", "Unknown error");
    /// <summary>
    /// Each line pairs a command-line switch with its description, padded to one column. The switch
    /// names are identical in both languages.
    /// </summary>
    public static string HelpText(string executable) => F(new object[] { executable }, "(parametresiz)  Uygulamayı açar\n/kur            Kalıcı kurulum yapar (yönetici gerekir)\n/kaldir         Kurulumu kaldırır (yönetici gerekir)\n/servis         Windows servisi olarak çalışır\n/oturum         Servisin başlattığı ajan modu\n/tepsi          Yalnızca bildirim alanı ikonu", "(no argument)   Opens the app\n/kur            Installs permanently (requires administrator)\n/kaldir         Removes the installation (requires administrator)\n/servis         Runs as a Windows service\n/oturum         Agent mode started by the service\n/tepsi          Notification area icon only");
    public static string AlreadyOpen => T("DeskWarp zaten açık.", "DeskWarp is already open.");
    public static string RepairingImage(string reason) => F(new object[] { reason }, "Görüntü onarılıyor: {0}", "Repairing image: {0}");
    /// <summary>
    /// SizeMismatch and FrameDecodeFailed begin in lower case in both languages, unlike the full
    /// sentences around them.
    /// </summary>
    public static string SizeMismatch(string frame, string canvas) => F(new object[] { frame, canvas }, "boyut uyuşmazlığı ({0} — tuval {1})", "size mismatch ({0} — canvas {1})");
    public static string FrameDecodeFailed => T("kare parçası çözülemedi", "a frame piece could not be decoded");
    public static string CouldNotRead(string path, string reason) => F(new object[] { path, reason }, "Okunamadı — {0}: {1}", "Could not read — {0}: {1}");
    /// <summary>
    /// The text asks for the file to be named by language code. Use passes that code to
    /// LanguageCatalog.Load, and SystemCode accepts it once Available lists it.
    /// </summary>
    public static string LanguageTemplateWritten(string path) => F(new object[] { path }, "Dil şablonu oluşturuldu:\n\n{0}\n\nDosyayı çevirip aynı klasöre dil koduyla kaydedin (örnek: de.json). Uygulama yeniden derlenmeden yeni dili görür.", "Language template created:\n\n{0}\n\nTranslate it and save it in the same folder with a language code (e.g. de.json). The app picks up the new language without a rebuild.");
    public static string WaitingForImage => T("Görüntü bekleniyor…", "Waiting for image…");
    public static string Chat => T("Sohbet", "Chat");
    public static string ChatTip => T("Karşı tarafla yazışın", "Chat with the other side");
    public static string ChatTitle(string peer) => F(new object[] { peer }, "Sohbet — {0}", "Chat — {0}");
    public static string ChatSend => T("Gönder", "Send");
    public static string ChatYou => T("Siz", "You");
    public static string ChatHint => T("Enter gönderir, Shift+Enter alt satır açar.", "Enter sends, Shift+Enter starts a new line.");
    public static string ChatDisconnected => T("Bağlantı kapandı; yazışma sürdürülemiyor.", "Connection closed; the conversation cannot continue.");
    /// <summary>
    /// Takes an int: 3 gives Chat (3). Nothing here hides a zero, so 0 gives Chat (0).
    /// </summary>
    public static string ChatUnread(int count) => F(new object[] { count }, "Sohbet ({0})", "Chat ({0})");
    public static string ChatSessionStarted => T("Oturum başladı. Yazdıklarınız yalnızca karşı tarafa gider.", "Session started. What you type goes only to the other side.");
    public static string ChatSessionEnded => T("Oturum sona erdi.", "Session ended.");
    public static string RestartRemote => T("Yeniden başlat", "Restart");
    public static string RestartRemoteTip => T("Karşı bilgisayarı yeniden başlat", "Restart the remote computer");
       public static string RestartNoticeTitle => T("Bilgisayarınız yeniden başlatılacak", "Your computer is about to restart");
    public static string RestartNoticeBody(string peer) => F(new object[] { peer }, "{0} destek oturumu sırasında yeniden başlatma istedi. Kaydedilmemiş işiniz varsa şimdi vazgeçin.", "{0} requested a restart during the support session. If you have unsaved work, cancel now.");
    /// <summary>
    /// With 10 it gives Restarting in 10 seconds…; the Turkish also puts the number first.
    /// </summary>
    public static string RestartCountdown(int seconds) => F(new object[] { seconds }, "{0} saniye içinde yeniden başlatılıyor…", "Restarting in {0} seconds…");
                       /// <summary>
                       /// RestartCancel and Cancel share both texts but not their keys, so a
                       /// translation may word them differently.
                       /// </summary>
                       public static string RestartCancel => T("Vazgeç", "Cancel");
    public static string RestartNow => T("Şimdi başlat", "Restart now");
    public static string RestartAsk(string peer) => F(new object[] { peer }, "{0} bilgisayarı yeniden başlatılsın mı?\n\nKarşı tarafta geri sayımlı bir uyarı çıkacak ve vazgeçebilecek.", "Restart the computer at {0}?\n\nThe other side will see a countdown warning and can cancel.");
    public static string RestartAskPortable => T("Karşı taraf kalıcı kurulum değil.\n\nBilgisayar açıldığında DeskWarp kendiliğinden çalışmayacağı için bağlantı geri gelmez; birinin uygulamayı yeniden açması gerekir.\n\nYine de devam edilsin mi?", "The other side is not a permanent installation.\n\nDeskWarp will not start by itself after the reboot, so the connection will not come back; someone has to reopen the app.\n\nContinue anyway?");
    public static string RestartSent => T("Yeniden başlatma isteği gönderildi; karşı taraf onaylarsa bağlantı kesilecek.", "Restart requested; the connection will drop if the other side accepts.");
    public static string RestartRefused(string reason) => F(new object[] { reason }, "Yeniden başlatma yapılmadı: {0}", "The restart did not happen: {0}");
    /// <summary>
    /// A lower-case fragment. Given to RestartRefused as reason, it reads The restart did not
    /// happen: cancelled.
    /// </summary>
    public static string RestartCancelledByUser => T("vazgeçildi", "cancelled");
       public static string ColumnState => T("Durum", "State");
    /// <summary>
    /// StateWaiting shows Online in English, although its name says waiting.
    /// </summary>
    public static string StateWaiting => T("Açık", "Online");
    public static string StateBusy => T("Meşgul", "In session");
    public static string StateOffline => T("Kapalı", "Offline");
    /// <summary>
    /// The same dash in both languages; it stays a translatable key like the others.
    /// </summary>
    public static string StateUnknown => T("—", "—");
    public static string StateBusyTip => T("Bu bilgisayar açık ama şu an başka biri bağlı.", "This computer is online but someone else is connected.");
    public static string UpdateAvailable(string version) => F(new object[] { version }, "Yeni sürüm var: {0}", "A new version is available: {0}");

    public static string UpdateNow => T("Şimdi güncelle", "Update now");
    public static string UpdateAskTitle => T("Güncelleme", "Update");
    /// <summary>
    /// Two versions: the new one in {0} and the running one in {1}. The last sentence states a rule
    /// that is not enforced anywhere in this class.
    /// </summary>
    public static string UpdateAsk(string version, string current) => F(new object[] { version, current }, "Yeni sürüm hazır: {0} (şu an {1}).\n\nŞimdi güncellensin mi? Uygulama kapanıp kendiliğinden yeniden açılacak.\nAçık bir destek oturumu varken güncelleme yapılmaz.", "A new version is ready: {0} (currently {1}).\n\nUpdate now? The app will close and reopen by itself.\nUpdates never run while a support session is open.");
    public static string UpdateAskForced(string version, string minimum) => F(new object[] { version, minimum }, "Yeni sürüm hazır: {0}.\n\nSunucu artık en az {1} sürümünü kabul ediyor; güncellemeden bağlantı kurulamıyor.\n\nŞimdi güncellensin mi?", "A new version is ready: {0}.\n\nThe server now requires at least version {1}; connections will not work without updating.\n\nUpdate now?");
    public static string UpdateInstalledRestartManually => T("Güncelleme kuruldu ama uygulama kendini yeniden açamadı.\n\nŞu an çalışan sürüm kullanılmaya devam edebilir; yeni sürüm için uygulamayı kapatıp yeniden açın.", "The update was installed but the app could not restart itself.\n\nThe running version keeps working; close and reopen the app to use the new one.");
    public static string UpdateLater => T("Güncelleme ertelendi. Uygulamayı yeniden açtığınızda tekrar sorulacak.", "Update postponed. You will be asked again next time you open the app.");
    /// <summary>
    /// The percent sign sits on different sides: 42 gives İndiriliyor… %42 in Turkish and
    /// Downloading… 42% in English.
    /// </summary>
    public static string UpdateDownloading(int percent) => F(new object[] { percent }, "İndiriliyor… %{0}", "Downloading… {0}%");
    public static string UpdateVerifying => T("Doğrulanıyor…", "Verifying…");
    public static string UpdateRestarting => T("Güncellendi, yeniden başlatılıyor…", "Updated, restarting…");
    public static string UpdateFailedCorrupt => T("İndirilen dosya doğrulanamadı; güncelleme yapılmadı.", "The downloaded file could not be verified; the update was not applied.");
    public static string UpdateFailedBlocked(string reason) => F(new object[] { reason }, "Güncelleme yazılamadı ({0}). Uygulamayı yönetici olarak çalıştırmayı deneyin.", "The update could not be written ({0}). Try running the app as administrator.");
    public static string UpdateUnavailable => T("Sürüm bilgisi alınamadı.", "Could not retrieve version information.");
    /// <summary>
    /// The minimum version fills {0}, and the text states that an update has already started.
    /// </summary>
    public static string UpdateTooOld(string minimum) => F(new object[] { minimum }, "Bu sürüm artık bağlanamıyor (en az {0} gerekiyor). Güncelleme başlatıldı.", "This version can no longer connect (at least {0} is required). The update has started.");

    public static string PeerOutdated(string version) => F(new object[] { version }, "Karşı taraf eski bir sürüm kullanıyor ({0}); bazı özellikler çalışmaz.", "The other side is on an older version ({0}); some features will not work.");
    public static string PeerOutdatedSuggested => T("Güncelleme önerildi; oturum bitince kendisi güncelleyecek.", "An update was suggested; it will update itself once the session ends.");
    public static string PeerOutdatedManual => T("Bu sürüm kendini güncelleyemiyor — karşı tarafa yeniden indirmesini söyleyin.", "That version cannot update itself — ask them to download it again.");
    public static string UpdateSuggestedByPeer => T("Karşı taraf daha yeni bir sürüm kullanıyor. Oturum bitince güncelleme denenecek.", "The other side is on a newer version. An update will be attempted once the session ends.");
    public static string FeatureNeedsNewer(string version) => F(new object[] { version }, "Karşı tarafın en az {0} sürümü gerekiyor.", "The other side needs at least version {0}.");

    public static string CopyAll => T("Tümünü kopyala", "Copy all");
    /// <summary>
    /// The reason comes first in parentheses, followed by a fixed sentence that suggests a cause.
    /// </summary>
    public static string ClipboardWriteFailed(string reason) => F(new object[] { reason }, "Panoya yazılamadı ({0}). Panoyu o an başka bir uygulama tutuyor olabilir.", "Could not write to the clipboard ({0}). Another application may be holding it.");

    public static string CameraOn => T("Kamera: açık", "Camera: on");
    public static string CameraOff => T("Kamera: kapalı", "Camera: off");
    public static string CameraNotFound => T("Kamera bulunamadı.", "No camera found.");
    public static string CameraFailed(string reason) => F(new object[] { reason }, "Kamera açılamadı ({0}). Başka bir uygulama kullanıyor olabilir.", "The camera could not be opened ({0}). Another application may be using it.");
    public static string CameraPeerOn => T("Karşı taraf kamerasını açtı.", "The other side turned their camera on.");

    public static string AccessTab => T("Erişimler", "Access");
    public static string ColumnWhen => T("Ne zaman", "When");
    public static string ColumnDuration => T("Süre", "Duration");
    public static string ColumnReportedName => T("Bildirilen ad (doğrulanmamış)", "Reported name (unverified)");
    public static string NoAccessYet => T("Bu bilgisayara henüz kimse bağlanmadı.", "Nobody has connected to this computer yet.");
    /// <summary>
    /// RestartWaiting, ReconnectWaiting, RestartBack and RestartReconnectFailed all take the remote
    /// number as their only argument.
    /// </summary>
    public static string RestartWaiting(string number) => F(new object[] { number }, "{0} yeniden başlatılıyor; döndüğünde kendiliğinden bağlanılacak.", "{0} is restarting; it will reconnect by itself when it comes back.");
    public static string ReconnectWaiting(string number) => F(new object[] { number }, "{0} ile bağlantı koptu; geri geldiğinde kendiliğinden bağlanılacak.", "Connection to {0} dropped; it will reconnect by itself when it comes back.");
    public static string RestartBack(string number) => F(new object[] { number }, "{0} geri geldi, bağlanılıyor…", "{0} is back, connecting…");
    public static string RestartReconnectFailed(string number) => F(new object[] { number }, "{0} beklenen sürede geri gelmedi; elle bağlanmanız gerekiyor.", "{0} did not come back in time; you will need to connect manually.");
    /// <summary>
    /// The placeholder lists four searchable fields; the search itself is not implemented in this
    /// class.
    /// </summary>
    public static string SearchPlaceholder => T("Ara — ad, numara, grup ya da not", "Search — name, number, group or note");
    public static string Ungrouped => T("Gruplanmamış", "Ungrouped");
    public static string SetGroup => T("Grup", "Group");
    /// <summary>
    /// Says the field may be left empty. No check here enforces or rejects an empty group.
    /// </summary>
    public static string GroupPrompt => T("Müşteri ya da saha adı (boş bırakılabilir):", "Customer or site name (may be left empty):");
    public static string SetNote => T("Not", "Note");
    public static string NotePrompt => T("Bu bilgisayar için not (fare üzerine gelince görünür):", "A note for this computer (shown on hover):");
    /// <summary>
    /// Uses the same two-space, bullet, two-space prefix as ViewOnlyNotice.
    /// </summary>
    public static string BannerRecording => T("  •  oturum kaydediliyor", "  •  the session is being recorded");
    public static string RecordSessions => T("Oturumları kaydet", "Record sessions");
    public static string RecordSessionsTip => T("Bağlandığınız oturumların görüntüsü bilgisayarınıza kaydedilir. Karşı tarafın uyarı bandında kaydedildiği yazar.", "The screen of the sessions you connect to is saved on your computer. The other side's banner says that it is being recorded.");
    public static string RecordingStarted(string path) => F(new object[] { path }, "Oturum kaydediliyor: {0}", "Recording the session: {0}");
    public static string RecordingFailed => T("Oturum kaydı yazılamadı; oturum kayıtsız sürüyor.", "The session recording could not be written; the session continues unrecorded.");
    public static string RecordingSaved(string size) => F(new object[] { size }, "Oturum kaydı yazıldı ({0}).", "Session recording written ({0}).");
    public static string RecordingShort => T("kaydediliyor", "recording");
    public static string RecordFolder => T("Kayıt klasörü", "Recording folder");
       public static string RecordingUnreadable => T("Kayıt dosyası okunamadı; bozuk ya da başka bir sürümle yazılmış olabilir.", "The recording could not be read; it may be corrupt or written by another version.");
    public static string RecordingNoSize => T("Kayıtta ekran boyutu yok; bu kayıt oynatılamıyor.", "The recording carries no screen size; it cannot be played.");
    public static string RecordingEmpty => T("Kayıtta görüntü yok.", "The recording contains no picture.");
    /// <summary>
    /// Mixes string and int arguments. With length "05:00" and 900 frames, the text ends · length
    /// 05:00 · 900 frames.
    /// </summary>
    public static string RecordingSummary(string sessionId, string started, string length, int frames) => F(new object[] { sessionId, started, length, frames }, "{0} · {1} · süre {2} · {3} kare", "{0} · {1} · length {2} · {3} frames");
    public static string Recordings => T("Kayıtlar", "Recordings");
    /// <summary>
    /// SecureDesktopShort is the one-line version; SecureDesktopTitle and SecureDesktopBody form
    /// the longer explanation.
    /// </summary>
    public static string SecureDesktopShort => T("karşı tarafta Windows onay ekranı açık — oraya tıklanamıyor", "a Windows consent screen is open on the other side — it cannot be clicked");
       public static string SecureDesktopTitle => T("Windows onay ekranı", "Windows consent screen");
    /// <summary>
    /// The longest text here: four paragraphs separated by \n\n, kept as one string under one key.
    /// </summary>
    public static string SecureDesktopBody => T("Karşı tarafta Windows'un güvenli onay ekranı açık — yönetici onayı ya da kilit ekranı.\n\nWindows bu ekranı ayrı bir masaüstünde gösterir ve oraya yalnızca kalıcı kurulum olarak çalışan DeskWarp erişebilir. Karşı tarafta kalıcı kurulum olmadığı için fareniz ve klavyeniz oraya ulaşmıyor; ekran da olduğu yerde donmuş görünüyor.\n\nYönetici yetkisi istemek bunu çözmez: yükseltilmiş olmak da yetmez, o masaüstüne yalnızca sistem hesabı bağlanabilir.\n\nŞimdi: müşteriden onayı kendi klavyesiyle vermesini isteyin. Kalıcı olarak: oturum bitince kalıcı kurulumu yapın; sonraki onay ekranları uzaktan çalışır.", "A secure Windows consent screen is open on the other side — an administrator prompt or the lock screen.\n\nWindows shows that screen on a separate desktop, and only a DeskWarp running as a permanent installation can reach it. There is no permanent installation on the other side, so your mouse and keyboard do not get through; the picture also looks frozen where it is.\n\nRequesting administrator rights will not fix this: being elevated is not enough either — only the system account can attach to that desktop.\n\nFor now: ask the customer to confirm it on their own keyboard. For good: install permanently once the session ends; later consent screens will then work remotely.");
    public static string UpdateBusy => T("Oturum açıkken güncelleme yapılmaz; bağlantı bitince denenecek.", "Updates are not applied during a session; it will be retried once the session ends.");
    public static string UpdateServiceInstalled(string version) => F(new object[] { version }, "Kalıcı kurulum {0} sürümünü kurdu; uygulama birazdan yeniden başlayacak.", "The permanent installation installed version {0}; the app will restart shortly.");
    public static string UpdateServiceUnreachable => T("Güncelleme isteği bırakılamadı; kalıcı kurulum çalışmıyor olabilir.", "The update request could not be submitted; the permanent installation may not be running.");
    public static string UpdateServiceNoAnswer => T("Kalıcı kurulum yanıt vermedi. Güncelleme daha sonra kendiliğinden denenecek.", "The permanent installation did not answer. The update will be retried automatically later.");

    /// <summary>
    /// With 2 it gives slow link — quality reduced (step 2); it begins in lower case.
    /// </summary>
    public static string RateReduced(int level) => F(new object[] { level }, "hat yavaş — kalite düşürüldü (kademe {0})", "slow link — quality reduced (step {0})");
    public static string RateHalfResolution => T("hat çok yavaş — yarı çözünürlükte gönderiliyor", "link very slow — sending at half resolution");
    /// <summary>
    /// The same percent placement as UpdateDownloading: 75 gives %75 in Turkish and 75% in English.
    /// </summary>
    public static string ScaledDown(int percent) => F(new object[] { percent }, "pencereye sığdırıldı (%{0}) — netlik için F11", "scaled to fit ({0}%) — press F11 for sharpness");

    public static string SmoothScaling => T("Yumuşat", "Smooth");
    public static string DisconnectNetwork => T("ağ bağlantısı koptu", "the network connection dropped");
    public static string DisconnectedWithReason(string reason) => F(new object[] { reason }, "Bağlantı kesildi: {0}", "Disconnected: {0}");
    /// <summary>
    /// With 15 it reads no response from the other side for 15 seconds; it is meant to fill
    /// DisconnectedWithReason's {0}.
    /// </summary>
    public static string DisconnectNoResponse(int seconds) => F(new object[] { seconds }, "karşı taraftan {0} saniyedir yanıt yok", "no response from the other side for {0} seconds");
    /// <summary>
    /// RunBadName through RunNoOneThere are complete sentences for the different outcomes of a run
    /// request, each under its own key.
    /// </summary>
    public static string RunBadName => T("Dosya adı kabul edilmedi.", "The file name was rejected.");
    public static string RunMissing => T("Dosya karşı tarafta bulunamadı.", "The file was not found on the other side.");
    public static string RunHashMismatch => T("Dosyanın özeti tutmuyor; çalıştırılmadı.", "The file digest does not match; it was not run.");
    public static string RunNotAllowed => T("Karşı taraf program çalıştırmaya izin vermiyor.", "The other side does not allow running programs.");
    public static string RunRefused => T("Karşı taraf çalıştırmayı onaylamadı.", "The other side did not approve running it.");
       public static string RunNoOneThere => T("Makinede oturum açmış kimse yok ve bu makinede onaysız çalıştırma kapalı.", "Nobody is signed in and unattended running is disabled on this machine.");
    public static string RunStarted(string file) => F(new object[] { file }, "{0} çalıştırıldı.", "{0} was started.");

    public static string AllowRun => T("Program çalıştırabilsin", "Allow running programs");
    public static string QueueTab => T("İş kuyruğu", "Queue");
    public static string QueueWaiting => T("bekliyor", "waiting");
    public static string QueueActive => T("aktarılıyor", "transferring");
    public static string QueueDone => T("bitti", "done");
    public static string QueueFailed => T("hata", "failed");
    public static string QueueCancelled => T("iptal", "cancelled");
    public static string QueueColumnFile => T("Dosya", "File");
    public static string QueueColumnSize => T("Boyut", "Size");
    public static string QueueColumnState => T("Durum", "State");
    /// <summary>
    /// With 4 it gives 4 items selected; the count is an int, formatted with the current culture.
    /// </summary>
    public static string SelectedCount(int count) => F(new object[] { count }, "{0} nesne seçildi", "{0} items selected");
    public static string NewFolderShort => T("Yeni klasör", "New folder");
    public static string DeleteShort => T("Sil", "Delete");
    /// <summary>
    /// Contains a line break in both languages, splitting the label over two lines.
    /// </summary>
    public static string SendAndRun => T("Gönder ve\nçalıştır", "Send and\nrun");
    public static string SendAndRunTip => T("Seçili dosyayı karşı bilgisayara gönderir ve orada yönetici yetkisiyle çalıştırır. Karşı tarafın onayı sorulur.", "Sends the selected file to the other computer and runs it there with administrator rights. The other side is asked to approve.");
    public static string SendAndRunPickOne => T("Çalıştırmak için tek bir dosya seçin.", "Select a single file to run.");
    /// <summary>
    /// Quotes AllowRun's label word for word in escaped quotes, in both languages. If AllowRun
    /// changes, this text has to follow.
    /// </summary>
    public static string SendAndRunNotAllowed => T("Karşı taraf program çalıştırmaya izin vermiyor. Müşteriden \"Program çalıştırabilsin\" kutusunu işaretlemesini isteyin.", "The other side does not allow running programs. Ask the customer to tick \"Allow running programs\".");
    public static string SendAndRunArgsTitle => T("Çalıştırma", "Run");
    public static string SendAndRunArgsPrompt => T("Komut satırı (isteğe bağlı, örn. /S):", "Command line (optional, e.g. /S):");
    public static string SendAndRunSending(string file) => F(new object[] { file }, "{0} gönderiliyor…", "Sending {0}…");
    public static string SendAndRunAsking => T("Gönderildi. Karşı tarafın onayı bekleniyor…", "Sent. Waiting for approval on the other side…");

    public static string AllowRunTip => T("Bağlanan taraf, gönderdiği bir kurulum dosyasını bu bilgisayarda çalıştırabilir. Her seferinde onayınız sorulur.", "The connecting side can run an installer it sent on this computer. You are asked to approve each time.");
    public static string RunConsentTitle => T("Program çalıştırılsın mı?", "Run this program?");
    /// <summary>
    /// Four arguments in order: who, file, size and publisher. Given RunUnsigned as publisher, the
    /// line reads Publisher: unsigned.
    /// </summary>
    public static string RunConsentBody(string who, string file, string size, string publisher) => F(new object[] { who, file, size, publisher }, "{0} bu bilgisayarda bir program çalıştırmak istiyor.\n\nDosya: {1}\nBoyut: {2}\nYayımcı: {3}\n\nTanımıyorsanız reddedin.", "{0} wants to run a program on this computer.\n\nFile: {1}\nSize: {2}\nPublisher: {3}\n\nIf you do not recognise it, refuse.");
    public static string RunUnsigned => T("imzasız", "unsigned");

    public static string RunUnattended => T("Kimse başında yokken de program çalıştırılabilsin", "Allow running programs when nobody is signed in");

    public static string UpdateFailedTitle => T("Güncelleme yapılamadı", "Update failed");
    /// <summary>
    /// UpdateBlocked and UpdateCorrupt are separate keys from UpdateFailedBlocked and
    /// UpdateFailedCorrupt above, with different wording.
    /// </summary>
    public static string UpdateBlocked(string detail) => F(new object[] { detail }, "Dosya değiştirilemedi. Uygulama yönetici yetkisi olmadan kurulu klasöre yazamıyor olabilir.\n\nAyrıntı: {0}", "The file could not be replaced. The application may lack administrator rights to write to the installation folder.\n\nDetail: {0}");
    public static string UpdateCorrupt => T("İndirilen dosyanın özeti tutmadı; güncelleme uygulanmadı.", "The downloaded file's digest did not match; the update was not applied.");

    public static string CheckUpdateNow => T("Güncellemeleri denetle", "Check for updates");
    public static string UpdateChecking => T("Denetleniyor…", "Checking…");
    /// <summary>
    /// Prefixes the version with v in both languages.
    /// </summary>
    public static string UpdateUpToDate(string version) => F(new object[] { version }, "En güncel sürümü kullanıyorsunuz (v{0}).", "You are on the latest version (v{0}).");
    public static string UpdateCheckTitle => T("Güncelleme", "Update");

    public static string ElevateButton => T("Yönetici yetkisi iste", "Request admin rights");
               public static string InputBlockedShort => T("bu pencereye tıklanamıyor — karşı taraf yönetici yetkisiyle çalışmıyor", "this window cannot be clicked — the other side is not running as administrator");
                    public static string InputBlockedTitle => T("Bu pencereye tıklanamıyor", "This window cannot be clicked");
    /// <summary>
    /// The window name fills {0}. The three paragraphs explain the elevation flow and end with the
    /// question.
    /// </summary>
    public static string InputBlockedBody(string window) => F(new object[] { window }, "Karşı taraftaki pencere ({0}) yönetici yetkisiyle çalışıyor. Oradaki DeskWarp normal kullanıcı yetkisinde olduğu için Windows tıklamalarınızı ve tuşlarınızı bu pencereye iletmiyor.\n\nYönetici yetkisi istenirse karşı tarafta bir Windows onayı çıkar. Onaylanırsa DeskWarp yeniden başlar; bağlantı birkaç saniye kopar, numara ve şifre değişmez.\n\nŞimdi istensin mi?", "The window on the other side ({0}) is running as administrator. Because DeskWarp there runs as a normal user, Windows does not deliver your clicks and keystrokes to that window.\n\nRequesting admin rights shows a Windows prompt on the other side. If it is approved, DeskWarp restarts; the connection drops for a few seconds, and the number and password stay the same.\n\nRequest it now?");
                    public static string ElevateFailed => T("Yetki yükseltmesi yapılamadı: oturum şifresi taşınamadı.", "Could not elevate: the session password could not be carried over.");
    public static string ElevateDenied => T("Yönetici izni verilmedi; yetki yükseltmesi yapılmadı.", "Administrator permission was denied; rights were not elevated.");
    public static string ElevateAsked => T("Yönetici yetkisi istendi; karşı tarafta onay bekleniyor.", "Admin rights requested; waiting for approval on the other side.");
    public static string SmoothScalingTip => T("Küçültülmüş görüntüyü yumuşatır. Yazılar okunaklı olur ama yüksek çözünürlüklü ekranlarda görüntüyü yavaşlatır.", "Smooths the scaled-down image. Text reads better, but it slows the picture down on high-resolution screens.");
    public static string SmoothTooSlow => T("yumuşatma kapatıldı — bu ekran için fazla ağır", "smoothing turned off — too slow for this screen");
    public static string Screen(string current) => F(new object[] { current }, "Ekran: {0}", "Screen: {0}");
    public static string ScreenAll => T("Tümü", "All");
    /// <summary>
    /// With 2 and "1920×1080" it gives Screen 2 (1920×1080); ScreenPrimary is a separate lower-case
    /// fragment.
    /// </summary>
    public static string ScreenNumbered(int number, string size) => F(new object[] { number, size }, "Ekran {0} ({1})", "Screen {0} ({1})");
    public static string ScreenPrimary => T("birincil", "primary");
    /// <summary>
    /// With 3 it gives 3 screens detected; pick one from the toolbar.
    /// </summary>
    public static string ScreenMultipleHint(int count) => F(new object[] { count }, "{0} ekran var; araç çubuğundan seçebilirsiniz.", "{0} screens detected; pick one from the toolbar.");

    public static string VoiceOff => T("Ses: kapalı", "Voice: off");
    public static string VoiceOn => T("Ses: açık", "Voice: on");
    public static string VoiceTalk => T("Konuş", "Talk");
    public static string VoiceTalkTip => T("Konuşurken basılı tutun", "Hold while speaking");
    public static string VoicePushToTalk => T("Bas-konuş", "Push to talk");
    public static string VoiceAlwaysOn => T("Sürekli açık", "Always on");
    public static string VoiceAlwaysOnWarning => T("Sürekli açık kipte iki taraf da hoparlör kullanırsa uğultu olur. Kulaklık takın ya da bas-konuş kipinde kalın.\n\nDevam edilsin mi?", "In always-on mode, using speakers on both sides causes howling. Use a headset or stay in push-to-talk mode.\n\nContinue?");
    public static string VoiceNoDevice => T("Ses aygıtı bulunamadı; yazışma çalışmaya devam ediyor.", "No audio device found; text chat still works.");
    public static string VoiceDeviceFailed(string reason) => F(new object[] { reason }, "Ses aygıtı açılamadı ({0}); yazışma çalışmaya devam ediyor.", "Could not open the audio device ({0}); text chat still works.");
    public static string VoiceWaitingPeer => T("Karşı taraf sesi açmadı.", "The other side has not turned on voice.");
    public static string VoicePeerReady => T("Karşı tarafın sesi açık.", "The other side has voice on.");
    /// <summary>
    /// Codec text and buffer milliseconds: a buffer of 60 makes the text end in · buffer 60 ms.
    /// </summary>
    public static string VoiceStatus(string codec, int bufferMs) => F(new object[] { codec, bufferMs }, "{0} · tampon {1} ms", "{0} · buffer {1} ms");
    public static string VoiceSystemOff => T("Sistem sesi: kapalı", "System audio: off");
    public static string VoiceSystemOn => T("Sistem sesi: açık", "System audio: on");
       public static string VoiceSystemTip => T("Bu bilgisayarın kendi sesini de karşı tarafa gönder (hata bipi, video, müzik)", "Also send this computer's own sound (error beeps, video, music)");
    public static string VoiceSystemFailed(string reason) => F(new object[] { reason }, "Sistem sesi başlatılamadı ({0}).", "Could not start system audio ({0}).");
    public static string VoiceSpeaking => T("Konuşuyorsunuz", "You are speaking");
    public static string VoiceMuted => T("Mikrofon kapalı", "Microphone off");

    public static string MeetingTab => T("Toplantı", "Meeting");
    public static string MeetingNew => T("Yeni toplantı", "New meeting");
    /// <summary>
    /// The limits of 6 and 25 people are written into this text and repeated in MeetingFull,
    /// LicenseFree, LicenseActive, MeetingLicenseFallback and MeetingLicensed. No shared constant
    /// links them, so a changed limit means editing each one.
    /// </summary>
    public static string MeetingNewHint => T("Katılanları siz onaylarsınız. Ücretsiz en fazla 6 kişi, lisansla 25.", "You approve who joins. Up to 6 people free, 25 with a license.");
    public static string MeetingJoin => T("Katıl", "Join");
    public static string MeetingNameLabel => T("Adınız", "Your name");
    public static string MeetingTitle(string number) => F(new object[] { number }, "Toplantı · {0}", "Meeting · {0}");
    public static string MeetingCopyInvite => T("Daveti kopyala", "Copy invitation");
    /// <summary>
    /// Number and password are the only arguments; the rest of the invitation, including the
    /// download line, is fixed text.
    /// </summary>
    public static string MeetingInvite(string number, string password) => F(new object[] { number, password }, "DeskWarp toplantısına davetlisiniz.\nNumara: {0}\nŞifre: {1}\n\nDeskWarp'ı açıp Toplantı sekmesinden katılın. İndirmek için: https://download.example", "You are invited to a DeskWarp meeting.\nNumber: {0}\nPassword: {1}\n\nOpen DeskWarp and join from the Meeting tab. Download: https://download.example");
    public static string MeetingInviteCopied => T("Davet panoya kopyalandı.", "Invitation copied to the clipboard.");
    public static string MeetingMicOn => T("Mikrofon: açık", "Microphone: on");
    public static string MeetingMicOff => T("Mikrofon: kapalı", "Microphone: off");
    public static string MeetingParticipants => T("Katılımcılar", "Participants");
    public static string MeetingLeave => T("Ayrıl", "Leave");
    public static string MeetingEnd => T("Toplantıyı bitir", "End meeting");
    public static string MeetingEndConfirm => T("Toplantı herkes için bitecek. Devam edilsin mi?", "The meeting will end for everyone. Continue?");
    public static string MeetingWantsToJoin(string name) => F(new object[] { name }, "{0} katılmak istiyor", "{0} wants to join");
    public static string MeetingAdmit => T("Kabul et", "Admit");
    public static string MeetingReject => T("Reddet", "Decline");
    public static string MeetingRemove => T("Çıkar", "Remove");
    public static string MeetingRemoveConfirm(string name) => F(new object[] { name }, "{0} toplantıdan çıkarılsın mı?", "Remove {0} from the meeting?");
    public static string MeetingWaitingRoom => T("Bekleme odası", "Waiting room");
    public static string MeetingYou(string name) => F(new object[] { name }, "{0} (siz)", "{0} (you)");
    public static string MeetingOrganizer => T("organizatör", "organizer");
    public static string MeetingConnecting => T("Toplantıya bağlanılıyor…", "Connecting to the meeting…");
    public static string MeetingStarting => T("Toplantı açılıyor…", "Starting the meeting…");
    public static string MeetingWaitingApproval => T("Organizatörün onayı bekleniyor…", "Waiting for the organizer to let you in…");
    public static string MeetingEndedHost => T("Organizatör toplantıyı bitirdi.", "The organizer ended the meeting.");
    /// <summary>
    /// The 2 and 30 hour limits also appear in MeetingLimitWarning, LicenseFree, LicenseActive,
    /// MeetingLicenseFallback and MeetingLicensed.
    /// </summary>
    public static string MeetingEndedLimit => T("Toplantı süresi doldu (ücretsiz kullanımda 2 saat, lisansla 30 saat).", "The meeting time is up (2 hours on the free plan, 30 hours with a license).");
    public static string MeetingEndedRemoved => T("Organizatör sizi toplantıdan çıkardı.", "The organizer removed you from the meeting.");
    public static string MeetingEndedClosed => T("Toplantı bağlantısı koptu.", "The connection to the meeting was lost.");
    /// <summary>
    /// With 10 it gives 10 minutes left in this meeting, followed by the limits in parentheses.
    /// </summary>
    public static string MeetingLimitWarning(int minutes) => F(new object[] { minutes }, "Toplantının bitmesine {0} dakika kaldı (ücretsiz kullanımda 2 saat, lisansla 30 saat).", "{0} minutes left in this meeting (2 hours on the free plan, 30 hours with a license).");
    public static string MeetingTimeLeft(string time) => F(new object[] { time }, "Kalan süre {0}", "Time left {0}");
    public static string MeetingFull => T("Toplantı dolu (ücretsiz en fazla 6, lisanslı 25 kişi).", "The meeting is full (6 people free, 25 with a license).");
    public static string MeetingJoinFailed(string reason) => F(new object[] { reason }, "Toplantıya katılınamadı: {0}", "Could not join the meeting: {0}");
    public static string MeetingStartFailed(string reason) => F(new object[] { reason }, "Toplantı açılamadı: {0}", "Could not start the meeting: {0}");
    public static string MeetingErrorNoRoom => T("Bu numarayla açık bir toplantı yok.", "There is no open meeting with this number.");
    public static string MeetingErrorPassword => T("Toplantı şifresi hatalı.", "The meeting password is wrong.");
    public static string MeetingErrorRejected => T("Organizatör katılım isteğinizi reddetti.", "The organizer declined your request to join.");
    /// <summary>
    /// The reason is placed in parentheses after the codec name, before a fixed hint about Windows
    /// N editions.
    /// </summary>
    public static string MeetingNoH264(string reason) => F(new object[] { reason }, "Bu bilgisayarda görüntü kodlayıcısı (H.264) yok ({0}). Windows'un N sürümlerinde Medya Özellik Paketi gerekir.", "This computer has no video codec (H.264) ({0}). Windows N editions need the Media Feature Pack.");
    public static string MeetingMicFailed(string reason) => F(new object[] { reason }, "Mikrofon açılamadı ({0}).", "Could not open the microphone ({0}).");
    public static string MeetingNoEcho => T("Yankı engelleme kullanılamıyor; kulaklık önerilir.", "Echo cancellation is unavailable; a headset is recommended.");
    public static string MeetingJoined(string name) => F(new object[] { name }, "{0} toplantıya katıldı.", "{0} joined.");
    public static string MeetingLeft(string name) => F(new object[] { name }, "{0} ayrıldı.", "{0} left.");
    public static string MeetingChatPlaceholder => T("Herkese mesaj yazın", "Message everyone");
    public static string MeetingAlreadyOpen => T("Zaten bir toplantıdasınız.", "You are already in a meeting.");
    public static string MeetingBackground => T("Arka plan", "Background");
    public static string MeetingBackgroundNone => T("Yok", "None");
    public static string MeetingBackgroundBlur => T("Bulanık", "Blur");
    public static string MeetingBlurLevel => T("Şiddet", "Strength");
    public static string MeetingBackgroundPicture => T("Resim seç…", "Choose a picture…");
    public static string MeetingBackgroundPictures => T("Resimler", "Pictures");
    public static string MeetingBackgroundFailed(string reason) => F(new object[] { reason }, "Arka plan efekti kapatıldı ({0}).", "The background effect was turned off ({0}).");
    public static string MeetingBackgroundPictureFailed(string reason) => F(new object[] { reason }, "Resim açılamadı ({0}).", "Could not open the picture ({0}).");

    public static string MeetingPlan => T("Planla…", "Schedule…");
    public static string MeetingPlannedTitle => T("Planlı toplantılar", "Scheduled meetings");
    /// <summary>
    /// MeetingPlannedSummary names the next meeting; MeetingPlannedNoneNext shows only the count.
    /// </summary>
    public static string MeetingPlannedSummary(int count, string next) => F(new object[] { count, next }, "Planlı toplantılar ({0}) · sıradaki: {1}", "Scheduled meetings ({0}) · next: {1}");
    public static string MeetingPlannedNoneNext(int count) => F(new object[] { count }, "Planlı toplantılar ({0})", "Scheduled meetings ({0})");
    public static string MeetingPlanNew => T("Yeni…", "New…");
    public static string MeetingPlanEdit => T("Düzenle…", "Edit…");
    public static string MeetingPlanStart => T("Başlat", "Start");
    public static string MeetingPlanDelete => T("Sil", "Delete");
    public static string MeetingPlanWhen => T("Zaman", "When");
    public static string MeetingPlanSubject => T("Konu", "Subject");
    public static string MeetingPlanRepeat => T("Tekrar", "Repeats");
    public static string MeetingPlanInvited => T("Davet", "Invitation");
    public static string MeetingRepeatNone => T("Tekrar yok", "Does not repeat");
    public static string MeetingRepeatDaily => T("Her gün", "Every day");
    public static string MeetingRepeatWeekdays => T("Hafta içi her gün", "Every weekday");
    public static string MeetingRepeatWeekly => T("Her hafta", "Every week");
    public static string MeetingRepeatMonthly => T("Her ay", "Every month");
    public static string MeetingPlanDialogNew => T("Toplantı planla", "Schedule a meeting");
    public static string MeetingPlanDialogEdit => T("Planlı toplantıyı düzenle", "Edit scheduled meeting");
    public static string MeetingPlanDate => T("Tarih", "Date");
    public static string MeetingPlanTime => T("Saat", "Time");
    public static string MeetingPlanDuration => T("Süre", "Duration");
    /// <summary>
    /// With 45 it gives 45 min in English and 45 dk in Turkish.
    /// </summary>
    public static string MeetingPlanMinutes(int minutes) => F(new object[] { minutes }, "{0} dk", "{0} min");
    /// <summary>
    /// The invitee limits of 5 and 24 are repeated in MeetingPlanTooMany.
    /// </summary>
    public static string MeetingPlanRecipients => T("Davetliler (e-posta; ücretsiz en fazla 5, lisansla 24)", "Invitees (email; up to 5 free, 24 with a license)");
    public static string MeetingPlanRecipientsHint => T("Her satıra bir adres. Davet, takvime eklenebilen bir toplantı isteği olarak gider.", "One address per line. The invitation arrives as a meeting request they can add to their calendar.");
    public static string MeetingPlanCopyMe => T("Bana da gönder (takvimime eklensin)", "Send me a copy (add it to my calendar)");
    public static string MeetingPlanSender(string email) => F(new object[] { email }, "Davetler {0} adına gönderilir; yanıtlar bu adrese gelir.", "Invitations are sent on behalf of {0}; replies go to this address.");
    public static string MeetingPlanSenderNone => T("Davet göndermek için kaydederken e-posta adresinizi bir kez doğrulayacaksınız.", "To send invitations, you'll verify your email address once when you save.");
    public static string MeetingPlanChangeSender => T("Adresi değiştir", "Change address");
    public static string MeetingPlanSave => T("Kaydet", "Save");
    public static string MeetingPlanSaveSend => T("Kaydet ve davet gönder", "Save and send invitations");
    public static string MeetingPlanSubjectMissing => T("Toplantının konusunu yazın.", "Enter a subject for the meeting.");
    public static string MeetingPlanBadEmail(string address) => F(new object[] { address }, "Geçersiz e-posta adresi: {0}", "Invalid email address: {0}");
    public static string MeetingPlanTooMany => T("Bu kadar kişi davet edilemez: ücretsiz en fazla 5, lisansla 24 davetli.", "Too many invitees: up to 5 free, 24 with a license.");
    public static string MeetingPlanPast => T("Seçilen zaman geçmişte kalıyor.", "The selected time is in the past.");
       /// <summary>
       /// The day range of 1 to 28 is written into the text only.
       /// </summary>
       public static string MeetingPlanMonthDay => T("Aylık tekrar için ayın 1'i ile 28'i arasında bir gün seçin.", "For monthly meetings, choose a day between the 1st and the 28th.");
    public static string MeetingPlanLink => T("Konuya ve adınıza bağlantı (web adresi) yazılamaz.", "The subject and your name can't contain a link (web address).");
    public static string MeetingPlanSent(int count) => F(new object[] { count }, "Davet {0} adrese gönderildi.", "Invitation sent to {0} addresses.");
    public static string MeetingPlanMailOff => T("Bu sunucuda e-posta daveti kapalı. Toplantı kaydedildi; daveti kopyalayıp kendiniz gönderin.", "Email invitations are turned off on this server. The meeting was saved; copy the invitation and send it yourself.");
    public static string MeetingPlanSendFailed(string reason) => F(new object[] { reason }, "Toplantı kaydedildi ama davet gönderilemedi ({0}). Daha sonra Düzenle ile yeniden deneyebilir ya da daveti kopyalayıp kendiniz gönderebilirsiniz.", "The meeting was saved but the invitation could not be sent ({0}). You can try again later with Edit, or copy the invitation and send it yourself.");
    public static string MeetingPlanUnsupported => T("sunucu planlı toplantıları desteklemiyor", "the server does not support scheduled meetings");
    public static string MeetingPlanNetwork => T("sunucuya ulaşılamadı", "could not reach the server");
    public static string MeetingPlanLimit => T("çok fazla davet gönderildi, biraz sonra tekrar deneyin", "too many invitations were sent, try again later");
    /// <summary>
    /// The subject is wrapped in escaped double quotes in both languages.
    /// </summary>
    public static string MeetingPlanDeleteConfirm(string subject) => F(new object[] { subject }, "\"{0}\" silinsin mi? Davetlilere iptal bildirimi gönderilir.", "Delete \"{0}\"? Invitees will be notified that it is cancelled.");
    public static string MeetingPlanDeleteOffline(string reason) => F(new object[] { reason }, "İptal bildirimi gönderilemedi ({0}). Toplantı yine de silinsin mi?", "The cancellation could not be sent ({0}). Delete the meeting anyway?");
    public static string MeetingPlanInvitedCount(int count) => F(new object[] { count }, "{0} kişi", "{0} people");
    public static string MeetingPlanInvitedNone => T("—", "—");
    public static string MeetingPlanNotSent => T("Gönderilmedi", "Not sent");
    public static string MeetingPlanNow(string time) => F(new object[] { time }, "Şimdi ({0})", "Now ({0})");
    public static string MeetingPlanEmpty => T("Planlı toplantı yok. Yeni… ile planlayın.", "No scheduled meetings. Use New… to schedule one.");
    /// <summary>
    /// Four arguments in order: subject, when, number and password. It follows the same layout as
    /// MeetingInvite plus a time line.
    /// </summary>
    public static string MeetingPlanInviteText(string subject, string when, string number, string password) => F(new object[] { subject, when, number, password }, "DeskWarp toplantısına davetlisiniz: {0}\nZaman: {1}\nNumara: {2}\nŞifre: {3}\n\nDeskWarp'ı açıp Toplantı sekmesinden katılın. İndirmek için: https://download.example", "You are invited to a DeskWarp meeting: {0}\nWhen: {1}\nNumber: {2}\nPassword: {3}\n\nOpen DeskWarp and join from the Meeting tab. Download: https://download.example");
    public static string MeetingVerifyTitle => T("E-posta adresinizi doğrulayın", "Verify your email address");
    public static string MeetingVerifyIntro => T("Davetler sizin adınıza gider ve yanıtlar bu adrese gelir. Adresin sizin olduğunu doğrulamak için bir kod göndereceğiz; bu bir kez yapılır.", "Invitations are sent on your behalf and replies come to this address. We'll send a code to confirm it's yours; you only do this once.");
    public static string MeetingVerifyEmail => T("E-posta adresiniz", "Your email address");
    public static string MeetingVerifySend => T("Kod gönder", "Send code");
    public static string MeetingVerifyCode => T("E-postadaki kod", "Code from the email");
    public static string MeetingVerifyConfirm => T("Doğrula", "Verify");
    public static string MeetingVerifySent(string email) => F(new object[] { email }, "Kod {0} adresine gönderildi. Gelmediyse istenmeyen e-posta klasörüne bakın.", "The code was sent to {0}. If it hasn't arrived, check your spam folder.");
    public static string MeetingVerifyWrongCode => T("Kod tutmadı ya da süresi geçti.", "The code is wrong or has expired.");
    public static string MeetingVerifyFailed(string reason) => F(new object[] { reason }, "Kod gönderilemedi ({0}).", "The code could not be sent ({0}).");

    /// <summary>
    /// Minutes first, then subject: 5 and "Weekly review" give In 5 minutes: Weekly review.
    /// </summary>
    public static string MeetingReminder(int minutes, string subject) => F(new object[] { minutes, subject }, "{0} dakika sonra: {1}", "In {0} minutes: {1}");
    public static string MeetingReminderTitle => T("Toplantı yaklaşıyor", "Meeting coming up");
    public static string MeetingReminderStart => T("Toplantıyı başlat", "Start meeting");
    public static string MeetingReminderDismiss => T("Kapat", "Dismiss");
    public static string MeetingNotStarted => T("Organizatör toplantıyı henüz başlatmadı. Başlattığında kendiliğinden katılacaksınız…", "The organizer hasn't started the meeting yet. You'll join automatically when they do…");
    public static string MeetingErrorReserved => T("Bu numara başka bir planlı toplantıya ayrılmış.", "This number is reserved for another scheduled meeting.");
    public static string MeetingErrorOpen => T("Bu toplantı zaten açık (başka bir pencerede ya da bilgisayarda).", "This meeting is already open (in another window or on another computer).");

    public static string MeetingShareScreen => T("Ekranı paylaş", "Share screen");
    public static string MeetingShareStop => T("Paylaşımı durdur", "Stop sharing");
    public static string MeetingShareFailed(string reason) => F(new object[] { reason }, "Ekran paylaşılamadı ({0}).", "Could not share the screen ({0}).");
    public static string MeetingShareEnded => T("Paylaşılan pencere kapandı; paylaşım durdu.", "The shared window was closed; sharing stopped.");
    public static string MeetingSharePickTitle => T("Neyi paylaşmak istiyorsunuz?", "What do you want to share?");
    public static string MeetingShareScreens => T("Ekranlar", "Screens");
    public static string MeetingShareWindows => T("Pencereler", "Windows");
    /// <summary>
    /// Three ints: 2, 1920 and 1080 give Screen 2 (1920×1080). The × sign is part of the text.
    /// </summary>
    public static string MeetingShareScreenLabel(int number, int width, int height) => F(new object[] { number, width, height }, "Ekran {0} ({1}×{2})", "Screen {0} ({1}×{2})");
    public static string MeetingShareMinimized => T("Simge durumunda", "Minimized");
    public static string MeetingShareStart => T("Paylaş", "Share");
    public static string MeetingSharingBar(string name) => F(new object[] { name }, "Paylaşıyorsunuz: {0}", "You are sharing: {0}");
    public static string MeetingSharing(string name) => F(new object[] { name }, "{0} ekranını paylaşıyor", "{0} is sharing their screen");
    public static string MeetingShareStarted(string name) => F(new object[] { name }, "{0} ekranını paylaşmaya başladı.", "{0} started sharing their screen.");
    /// <summary>
    /// MeetingSharing, MeetingShareStarted and MeetingShareTakenOver all take the sharer's name as
    /// their only argument.
    /// </summary>
    public static string MeetingShareTakenOver(string name) => F(new object[] { name }, "{0} paylaşmaya başladı; sizin paylaşımınız durdu.", "{0} started sharing; your sharing stopped.");
    public static string MeetingShareStoppedByHost => T("Organizatör ekran paylaşımınızı durdurdu.", "The organizer stopped your screen sharing.");
    public static string MeetingShareSelf => T("Ekranınızı paylaşıyorsunuz; toplantıdakiler bunu görüyor. Bu pencere paylaşılan görüntüye girmez.", "You are sharing your screen; everyone in the meeting can see it. This window is not included in what they see.");
    public static string MeetingShareFullscreen => T("Tam ekran için çift tıklayın", "Double-click for full screen");
    public static string MainViewSupport => T("Uzak destek", "Remote support");
    public static string MeetingNewSection => T("YENİ TOPLANTI", "NEW MEETING");
    public static string MeetingJoinSection => T("TOPLANTIYA KATIL", "JOIN A MEETING");
    public static string MeetingPlannedSection => T("PLANLI TOPLANTILAR", "SCHEDULED MEETINGS");
       /// <summary>
       /// Quotes MeetingPlan's label "Planla…"/"Schedule…" in escaped quotes, so it has to follow
       /// that label.
       /// </summary>
       public static string MeetingPlanEmptyHome => T("Planlı toplantı yok. \"Planla…\" ile ileri bir tarihe toplantı kurup davet gönderebilirsiniz.", "No scheduled meetings. Use \"Schedule…\" to set one up for later and send invitations.");
    public static string MeetingHomeReachable(string number) => F(new object[] { number }, "Bu bilgisayara uzak destek için yine bağlanılabilir: {0}", "This computer can still be reached for remote support: {0}");
    public static string MeetingPermissionsHeading => T("Katılımcılar şunları yapabilir", "Participants can");
    public static string MeetingAllowScreen => T("Ekran paylaşmak", "Share screen");
    /// <summary>
    /// The English is a single verb, Unmute, while the Turkish reads open the microphone.
    /// </summary>
    public static string MeetingAllowMicrophone => T("Mikrofon açmak", "Unmute");
    public static string MeetingAllowCamera => T("Kamera açmak", "Turn on camera");
    public static string MeetingAllowChat => T("Sohbete yazmak", "Chat");
    public static string MeetingMuteAll => T("Herkesi sessize al", "Mute all");
    public static string MeetingMute => T("Sessize al", "Mute");
    public static string MeetingGiveFloor => T("Söz ver", "Let speak");
    public static string MeetingPermissionsMenu => T("İzinler", "Permissions");
    public static string MeetingRaiseHand => T("El kaldır", "Raise hand");
    public static string MeetingLowerHand => T("Eli indir", "Lower hand");
    public static string MeetingHandRaised => T("El kaldırdı", "Hand raised");
    public static string MeetingViewSpeaker => T("Konuşmacı görünümü", "Speaker view");
    public static string MeetingViewGrid => T("Izgara görünümü", "Grid view");

    public static string RelayMultiLicense => T("Bu bilgisayara şu an başka biri bağlı. Aynı anda ek kişi olarak bağlanmak için lisans gerekir.", "Someone is already connected to this computer. Joining as an additional person requires a license.");
    /// <summary>
    /// The limit of 5 connected people is written into the text only.
    /// </summary>
    public static string RelayFull => T("Bu bilgisayara aynı anda en fazla 5 kişi bağlanabilir.", "At most 5 people can be connected to this computer at the same time.");
    public static string CoOperatorJoined(string name) => F(new object[] { name }, "{0} bu bilgisayara bağlandı.", "{0} connected to this computer.");
    public static string CoOperatorLeft(string name) => F(new object[] { name }, "{0} bu bilgisayardan ayrıldı.", "{0} left this computer.");
    public static string MeetingPinned => T("Sabitlendi · bırakmak için tıklayın", "Pinned · click to release");
    public static string MeetingWantsToSpeak(string name) => F(new object[] { name }, "{0} söz istiyor.", "{0} wants to speak.");
    public static string MeetingOldVersion => T("eski sürüm", "old version");
    public static string MeetingOldVersionNote => T("Eski sürümdeki katılımcılar kısıtlamaları kendi ekranında görmez; ama kısıtlanan sesleri, görüntüleri ve iletileri yeni sürümdekilere ulaşmaz.", "Participants on an old version do not see the restrictions themselves, but their restricted audio, video and messages do not reach anyone on the new version.");

    public static string MeetingMicRestricted => T("Mikrofon: kısıtlı", "Mic: restricted");
    public static string MeetingCameraRestricted => T("Kamera: kısıtlı", "Camera: restricted");
    public static string MeetingShareRestricted => T("Paylaşım: kısıtlı", "Sharing: restricted");
    /// <summary>
    /// Mentions the Raise hand button by the same words as MeetingRaiseHand in both languages.
    /// </summary>
    public static string MeetingMicNotAllowed => T("Organizatör mikrofon açmanıza izin vermiyor. Söz istemek için El kaldır'a basın.", "The organizer does not allow you to unmute. Use Raise hand to ask to speak.");
    public static string MeetingCameraNotAllowed => T("Organizatör kamera açmanıza izin vermiyor.", "The organizer does not allow you to turn on your camera.");
    public static string MeetingShareNotAllowed => T("Organizatör ekran paylaşmanıza izin vermiyor.", "The organizer does not allow you to share your screen.");
    public static string MeetingChatNotAllowed => T("Organizatör sohbete yazmayı kapattı.", "The organizer has turned off chat.");
    public static string MeetingMicRevoked => T("Organizatör mikrofon açma iznini kaldırdı.", "The organizer no longer allows you to unmute.");
    public static string MeetingCameraRevoked => T("Organizatör kamera açma iznini kaldırdı.", "The organizer no longer allows you to turn on your camera.");
    public static string MeetingShareRevoked => T("Organizatör ekran paylaşma iznini kaldırdı.", "The organizer no longer allows you to share your screen.");
    public static string MeetingMicAllowed => T("Organizatör mikrofon açmanıza izin verdi.", "The organizer now allows you to unmute.");
    public static string MeetingCameraAllowed => T("Organizatör kamera açmanıza izin verdi.", "The organizer now allows you to turn on your camera.");
    public static string MeetingShareAllowed => T("Organizatör ekran paylaşmanıza izin verdi.", "The organizer now allows you to share your screen.");
    public static string MeetingChatAllowed => T("Organizatör sohbete yazmayı açtı.", "The organizer has turned chat back on.");
    public static string MeetingMutedByHost => T("Organizatör mikrofonunuzu kapattı.", "The organizer muted you.");
    public static string MeetingPlanMuteOnEntry => T("Katılımcılar toplantıya mikrofonu kapalı girsin", "Participants join muted");

    public static string MeetingRecord => T("Kaydet", "Record");
    public static string MeetingRecordStop => T("Kaydı durdur", "Stop recording");
    /// <summary>
    /// The elapsed time arrives as text: "12:34" gives ● Recording 12:34.
    /// </summary>
    public static string MeetingRecordingTime(string time) => F(new object[] { time }, "● Kayıt {0}", "● Recording {0}");
    public static string MeetingBeingRecorded => T("● Bu toplantı kaydediliyor", "● This meeting is being recorded");
    public static string MeetingRecordStarted => T("Kayıt başladı; katılımcılara toplantının kaydedildiği bildirildi.", "Recording started; participants have been told that the meeting is being recorded.");
    public static string MeetingRecordStartedByHost => T("Organizatör toplantıyı kaydetmeye başladı. Kaydedilmek istemiyorsanız toplantıdan ayrılabilirsiniz.", "The organizer started recording this meeting. If you do not want to be recorded, you can leave the meeting.");
    public static string MeetingRecordStoppedByHost => T("Organizatör kaydı durdurdu.", "The organizer stopped recording.");
    public static string MeetingRecordSaved(string path) => F(new object[] { path }, "Kayıt kaydedildi: {0}", "Recording saved: {0}");
    public static string MeetingRecordOpenFolder => T("Klasörü aç", "Open folder");
    public static string MeetingRecordFailed(string reason) => F(new object[] { reason }, "Kayıt yapılamadı ({0}).", "Recording failed ({0}).");
    /// <summary>
    /// The 1 GB figure is written into both texts; no value here defines it.
    /// </summary>
    public static string MeetingRecordNoSpace => T("Diskte yeterli yer yok; kayıt için en az 1 GB boş alan gerekiyor.", "Not enough disk space; recording needs at least 1 GB free.");
    public static string MeetingRecordOldVersion(string names) => F(new object[] { names }, "Eski sürümdeki katılımcılar kayıt uyarısını göremez: {0}. Kaydedildiklerini onlara siz söyleyin.", "Participants on an old version cannot see the recording notice: {0}. Please tell them yourself.");
    public static string MeetingRecordStoppedAtEnd => T("Toplantı bittiği için kayıt durdu.", "Recording stopped because the meeting ended.");
    public static string License => T("Lisans", "License");
    public static string LicenseFree => T("Lisans girilmedi. Ücretsiz kullanımda toplantı en fazla 2 saat ve 6 kişi.", "No license entered. Free meetings last up to 2 hours with up to 6 people.");
    /// <summary>
    /// Customer and validity text. Given LicenseForever as until, it reads Licensed: name · no end
    /// date.
    /// </summary>
    public static string LicenseActive(string customer, string until) => F(new object[] { customer, until }, "Lisanslı: {0} · {1}. Toplantılar 30 saate ve 25 kişiye kadar.", "Licensed: {0} · {1}. Meetings last up to 30 hours with up to 25 people.");
    public static string LicenseUntil(string date) => F(new object[] { date }, "{0} tarihine kadar geçerli", "valid until {0}");
    public static string LicenseForever => T("süresiz", "no end date");
    public static string LicenseCode => T("Lisans kodu", "License code");
    public static string LicenseActivate => T("Etkinleştir", "Activate");
    public static string LicenseRemove => T("Bu cihazdan kaldır", "Remove from this device");
    public static string LicenseRemoveConfirm => T("Lisans bu cihazdan kaldırılsın mı? Kod başka bir cihazda kullanılabilir hale gelir.", "Remove the license from this device? The code can then be used on another device.");
    public static string LicenseChecking => T("Denetleniyor…", "Checking…");
    public static string LicenseActivated => T("Lisans etkinleştirildi.", "License activated.");
    public static string LicenseInvalid => T("Lisans kodu geçersiz.", "The license code is not valid.");
    public static string LicenseExpired => T("Lisansın süresi dolmuş.", "The license has expired.");
    public static string LicenseRevoked => T("Lisans iptal edilmiş.", "The license has been revoked.");
    public static string LicenseDeviceTaken => T("Bu lisans başka bir cihazda kullanılıyor (lisans bir bilgisayarda ve bir telefonda geçerli). Önce oradan kaldırın.", "This license is in use on another device (a license covers one computer and one phone). Remove it there first.");
    public static string LicenseThrottled => T("Çok fazla deneme yapıldı; biraz sonra tekrar deneyin.", "Too many attempts; try again later.");
    public static string LicenseFailed(string reason) => F(new object[] { reason }, "Lisans denetlenemedi ({0}).", "Could not check the license ({0}).");
    /// <summary>
    /// {0} is a whole sentence followed by a single space. An empty reason leaves the text starting
    /// with that space.
    /// </summary>
    public static string MeetingLicenseFallback(string reason) => F(new object[] { reason }, "{0} Toplantı ücretsiz sınırlarla açıldı (2 saat, 6 kişi).", "{0} The meeting opened with the free limits (2 hours, 6 people).");

    public static string CaptionsButtonOff => T("Altyazı: kapalı", "Captions: off");
    public static string CaptionsButtonOn => T("Altyazı: açık", "Captions: on");
    /// <summary>
    /// The text names the places where speech is sent, and a translation has to keep those names as
    /// they are.
    /// </summary>
    public static string CaptionsPrivacy => T("Altyazı açık: konuşmalar yazıya çevrilmek için DeskWarp sunucusuna ve OpenAI'ye gönderiliyor.", "Captions are on: speech is sent to the DeskWarp server and OpenAI to be transcribed.");
    public static string CaptionsNeedLicense => T("Altyazı yalnızca lisanslı toplantılarda kullanılabilir.", "Captions are available only in licensed meetings.");
    public static string CaptionsUnavailable => T("Altyazı hizmeti şu an kullanılamıyor.", "The caption service is not available right now.");
    public static string CaptionsQuota => T("Bu lisansın aylık altyazı süresi doldu.", "This license has used up its monthly caption time.");
    public static string CaptionsServiceError => T("Altyazı sunucusuna ulaşılamadı; bazı satırlar gelmeyebilir.", "Could not reach the caption server; some lines may be missing.");
    public static string CaptionsLanguage => T("Dil", "Language");
    public static string CaptionsReadIn => T("Okuduğum dil", "Show captions in");
    public static string CaptionsSpeakIn => T("Konuştuğum dil", "I speak");
    public static string CaptionsNoTranslate => T("Çevirme (olduğu gibi)", "Don't translate (as spoken)");
    public static string CaptionsTurnedOff => T("Altyazı kapatıldı.", "Captions were turned off.");
    public static string CaptionsOldVersion(string name) => F(new object[] { name }, "{0} eski bir sürüm kullanıyor; altyazıyı göremez.", "{0} is on an older version and won't see captions.");
    public static string MeetingLicensed => T("Lisanslı toplantı: 30 saate ve 25 kişiye kadar.", "Licensed meeting: up to 30 hours and 25 people.");
    /// <summary>
    /// Ok and Cancel are general button labels; RestartCancel keeps its own key even with the same
    /// words.
    /// </summary>
    public static string Ok => T("Tamam", "OK");
    public static string Cancel => T("Vazgeç", "Cancel");
    /// <summary>
    /// The Turkish and English differ only in the word before the colon: Error("x") gives Error: x
    /// or Hata: x.
    /// </summary>
    public static string Error(string message) => F(new object[] { message }, "Hata: {0}", "Error: {0}");
}
