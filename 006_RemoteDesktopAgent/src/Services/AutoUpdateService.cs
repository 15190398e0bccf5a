/*
 * Polls a server's release manifest for a newer agent build and, on request, downloads, verifies
 * and swaps in the new executable. CheckForUpdateAsync runs directly or on the timer from
 * StartPeriodicCheck; it builds an UpdateInfo and raises OnUpdateAvailable. DownloadAndApplyAsync
 * takes that UpdateInfo, checks its URL against the allowed hosts, streams the file to a temp path
 * and compares its SHA-256. It then hands the file replacement to a batch script run by cmd.exe.
 * Results go out through OnUpdateProgress and OnUpdateComplete, and both async methods catch
 * exceptions and return null or false.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;

namespace RemoteDesktop.Agent.Services;

public class AutoUpdateService
{
    private readonly string _serverUrl;
    private readonly string _currentVersion;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Compared case-insensitively; passed to UpdateUrlValidator together with the server URL
    /// before any download starts.
    /// </summary>
    private readonly HashSet<string> _allowedDownloadHosts;
    private Timer? _checkTimer;

    public event Action<UpdateInfo>? OnUpdateAvailable;
    public event Action<string>? OnUpdateProgress;
    public event Action<bool, string>? OnUpdateComplete;

    public AutoUpdateService(
        string serverUrl,
        IEnumerable<string>? allowedDownloadHosts = null)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        // Compared with the manifest version through System.Version, so it must stay parseable or
        // every check returns null.
        _currentVersion = "2.1.9";
        // The 1 MiB buffer limit applies to buffered reads such as the manifest string; the
        // package download streams after headers instead. The five-minute timeout covers each
        // request.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5),
            MaxResponseContentBufferSize = 1048576,
        };
        // A null argument falls back to the validator's default host list.
        _allowedDownloadHosts = new HashSet<string>(
            allowedDownloadHosts ?? RemoteDesktop.Shared.Security.UpdateUrlValidator.DefaultAllowedDownloadHosts,
            StringComparer.OrdinalIgnoreCase);
    }

    public void StartPeriodicCheck(TimeSpan? interval = null)
    {
        var checkInterval = interval ?? TimeSpan.FromHours(6);
        // The first check runs one minute after start, then every interval (six hours by default).
        // Timer does not await the async callback, and CheckForUpdateAsync catches its own
        // exceptions, so none reach the timer thread.
        _checkTimer = new Timer(async _ => await CheckForUpdateAsync(), null,
            TimeSpan.FromMinutes(1), checkInterval);
    }

    public void Stop()
    {
        // Disposing the timer stops further ticks; calling Stop twice is harmless because the
        // field is nulled.
        _checkTimer?.Dispose();
        _checkTimer = null;
    }

    /// <summary>Check the release manifest served at /api/manifest and offer
    /// this agent's download when a newer version is published.</summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            var manifestUrl = $"{_serverUrl}/api/manifest";
            var response = await _httpClient.GetAsync(manifestUrl);
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            // Case-insensitive binding lets "version" or "Version" fill the same property.
            var manifest = JsonSerializer.Deserialize<ManifestPayload>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest is null || string.IsNullOrEmpty(manifest.Version)) return null;

            // Example: manifest "2.2.0" against current "2.1.9" proceeds; "2.1.9", an older
            // version or an unparseable string returns null.
            if (!Version.TryParse(manifest.Version, out var latest)
                || !Version.TryParse(_currentVersion, out var current)
                || latest <= current)
                return null;

            // Mandatory only when MinAgentVersion parses and exceeds the current version, e.g.
            // "2.2" against "2.1.9"; a missing value gives false. It only changes ReleaseNotes.
            var mandatory = Version.TryParse(manifest.Compatibility?.MinAgentVersion, out var minAgent)
                && current < minAgent;

            var updateInfo = new UpdateInfo
            {
                Version = manifest.Version,
                DownloadUrl = manifest.Downloads?.Agent is not null
                    ? new Uri(new Uri(_serverUrl + "/"), manifest.Downloads.Agent).ToString()
                    : "",
                Sha256Hash = manifest.Downloads?.AgentSha256,
                ReleaseNotes = mandatory ? "עדכון חובה — הגרסה הנוכחית מתחת למינימום הנתמך" : null,
                ReleasedAt = manifest.BuildTimestamp,
            };

            // An update without a download URL is never offered.
            if (string.IsNullOrEmpty(updateInfo.DownloadUrl)) return null;

            OnUpdateAvailable?.Invoke(updateInfo);
            return updateInfo;
        }
        catch (Exception ex)
        {
            // JSON, Uri and network errors all end here and yield null.
            Program.Log($"Update check failed: {ex.Message}");
            return null;
        }
    }

    public async Task<bool> DownloadAndApplyAsync(UpdateInfo updateInfo)
    {
        // Held outside the try so the finally block can delete whatever was created.
        string? tempPath = null;
        string? scriptPath = null;
        // Becomes true only after cmd.exe starts, because the script then needs both staged files.
        var stagedForUpdater = false;
        try
        {
            // SECURITY: the download URL must target the configured server
            // or one of the allowed download hosts.
            if (!RemoteDesktop.Shared.Security.UpdateUrlValidator.IsUrlAllowed(updateInfo.DownloadUrl, _serverUrl, _allowedDownloadHosts))
            {
                Program.Log("Update rejected: download URL doesn't match configured server or allowed CDN host");
                OnUpdateComplete?.Invoke(false, "מקור העדכון לא מורשה");
                return false;
            }

            OnUpdateProgress?.Invoke("מוריד עדכון...");

            var tempDir = Path.GetTempPath();
            // A fresh GUID name plus FileMode.CreateNew below makes the write fail rather than
            // overwrite an existing file.
            tempPath = Path.Combine(tempDir, $"quatelor-agent-update-{Guid.NewGuid():N}.exe");

            // ResponseHeadersRead returns once headers arrive, so the Content-Length check runs
            // before any body bytes are read.
            using var response = await _httpClient.GetAsync(updateInfo.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                OnUpdateComplete?.Invoke(false, "שגיאה בהורדת העדכון");
                return false;
            }
            if (!RemoteDesktop.Shared.Security.UpdateDownloadPolicy.IsContentLengthAllowed(
                    response.Content.Headers.ContentLength))
            {
                Program.Log("Update rejected: response Content-Length exceeds the download limit");
                OnUpdateComplete?.Invoke(false, "Update package is larger than the allowed limit");
                return false;
            }

            // This token bounds reading and copying the body separately from the HttpClient
            // timeout.
            using var bodyCts = new CancellationTokenSource(
                RemoteDesktop.Shared.Security.UpdateDownloadPolicy.BodyReadTimeout);
            await using var fileStream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
            await using var responseStream = await response.Content.ReadAsStreamAsync(bodyCts.Token);
            await RemoteDesktop.Shared.Security.UpdateDownloadPolicy.CopyToAsync(
                responseStream,
                fileStream,
                cancellationToken: bodyCts.Token);
            // Flushing and closing before hashing is required: the stream was opened with
            // FileShare.None, which would block ComputeFileHashAsync from opening the file.
            await fileStream.FlushAsync(bodyCts.Token);
            fileStream.Close();

            // CRITICAL: never apply an update without a verified SHA-256.
            if (string.IsNullOrEmpty(updateInfo.Sha256Hash))
            {
                // Deleted here as well as in finally; File.Delete does not throw when the file is
                // already gone.
                File.Delete(tempPath);
                Program.Log("Update rejected: manifest missing SHA-256 hash; refusing to install unverified binary");
                OnUpdateComplete?.Invoke(false, "אימות SHA-256 לא זמין — העדכון לא הותקן");
                return false;
            }
            OnUpdateProgress?.Invoke("מאמת תקינות...");
            // The computed hash is lowercase hex, and the ignore-case comparison also accepts an
            // uppercase manifest hash.
            var downloadedHash = await ComputeFileHashAsync(tempPath);
            if (!string.Equals(downloadedHash, updateInfo.Sha256Hash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempPath);
                Program.Log($"Update hash mismatch: expected {updateInfo.Sha256Hash}, got {downloadedHash}");
                OnUpdateComplete?.Invoke(false, "שגיאת אימות - העדכון פגום");
                return false;
            }

            var currentExePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (currentExePath is null)
            {
                OnUpdateComplete?.Invoke(false, "לא ניתן לזהות את הקובץ הנוכחי");
                return false;
            }

            // The running executable is kept beside itself with a .bak suffix.
            var backupPath = currentExePath + ".bak";

            scriptPath = Path.Combine(tempDir, $"quatelor-agent-update-{Guid.NewGuid():N}.bat");
            // The script waits two seconds so this process can exit and release its executable,
            // moves it to the backup, moves the download into place, starts it and deletes itself
            // via %~f0. Every path is quoted for spaces.
            var script = $@"@echo off
timeout /t 2 /nobreak >nul
move /y ""{currentExePath}"" ""{backupPath}""
move /y ""{tempPath}"" ""{currentExePath}""
start """" ""{currentExePath}""
del ""%~f0""";
            await File.WriteAllTextAsync(scriptPath, script);

            OnUpdateProgress?.Invoke("מחיל עדכון...");
            // Success is reported before cmd.exe starts; the file swap happens later in the script
            // and is not observed here.
            OnUpdateComplete?.Invoke(true, $"עדכון {updateInfo.Version} מוכן. האפליקציה תופעל מחדש.");

            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{scriptPath}\"",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // Set after Process.Start so a failure to launch still cleans up the staged files.
            stagedForUpdater = true;
            return true;
        }
        catch (Exception ex)
        {
            Program.Log($"Update failed: {ex.Message}");
            OnUpdateComplete?.Invoke(false, $"שגיאה: {ex.Message}");
            return false;
        }
        finally
        {
            if (!stagedForUpdater)
            {
                DeleteStagingArtifactBestEffort(tempPath);
                DeleteStagingArtifactBestEffort(scriptPath);
            }
        }
    }

    /// <summary>
    /// Cleanup never throws; blank paths mean nothing was created yet.
    /// </summary>
    private static void DeleteStagingArtifactBestEffort(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try { File.Delete(path); }
        catch { }
    }

    private static async Task<string> ComputeFileHashAsync(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        var hashBytes = await SHA256.HashDataAsync(stream);
        // Lowercase hex of the 32-byte digest, 64 characters.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    // Only the manifest fields the agent needs are modelled; everything else is ignored.
    private class ManifestPayload
    {
        public string Version { get; set; } = "";
        public DownloadsPayload? Downloads { get; set; }
        public CompatibilityPayload? Compatibility { get; set; }
        public DateTime? BuildTimestamp { get; set; }
    }

    private class DownloadsPayload
    {
        public string? Agent { get; set; }
        public string? AgentSha256 { get; set; }
    }

    private class CompatibilityPayload
    {
        public string? MinAgentVersion { get; set; }
    }
}

/// <summary>
/// Carries a found release from CheckForUpdateAsync to DownloadAndApplyAsync; a null or empty
/// Sha256Hash makes the apply step refuse.
/// </summary>
public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string? Sha256Hash { get; set; }
    public string? ReleaseNotes { get; set; }
    public DateTime? ReleasedAt { get; set; }
}
