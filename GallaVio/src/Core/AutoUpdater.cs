/*
 * Checks a JSON manifest for a newer version in the background and, on request, downloads the new
 * executable to the temp folder. It verifies the download's SHA-256 and hands the file swap to a
 * PowerShell script that waits for this process to exit. Every mutable field is guarded by one
 * lock, and callers read them only through Snapshot, which copies them into an UpdateSnapshot.
 * StartBackgroundCheck runs once per instance, and BeginDownloadAndInstall acts only after that
 * check stored a manifest and set Available (or after a later Failed). ShouldQuitForUpdate turns
 * true once the script has been started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GallaVio.Core;

/// <summary>
/// Deserialized through AppJsonContext; absent fields keep empty strings or 0. The check needs
/// Version and Url, and the download refuses an empty Sha256.
/// </summary>
internal sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; } = string.Empty;
}

public sealed class AutoUpdater
{
    private const string DefaultManifestUrl = "https://volli.updates.example/api/version";
    /// <summary>
    /// Shared by every request; the 15 s timeout covers each call, and the check adds its own
    /// shorter 6 s token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    static AutoUpdater()
    {
        // Set once in the static constructor, before any instance can send a request.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("volli/" + GameConfig.AppVersion);
    }

    /// <summary>
    /// Guards every instance field below, so readers and the background tasks never see a
    /// half-updated state.
    /// </summary>
    private readonly object _gate = new();
    private UpdateStatus _status;
    private UpdateManifest? _manifest;
    private string _error = string.Empty;
    private float _progress;
    private bool _shouldQuit;
    /// <summary>
    /// Never reset, so a failed or finished check is not repeated within this instance.
    /// </summary>
    private bool _startedCheck;

    public UpdateSnapshot Snapshot
    {
        get
        {
            // Built inside the lock so all six values come from one moment; version and notes are
            // empty until a newer manifest is stored.
            lock (_gate)
                return new UpdateSnapshot(_status, _manifest?.Version ?? string.Empty, _manifest?.Notes ?? string.Empty, _progress, _error, _shouldQuit);
        }
    }

    public void StartBackgroundCheck()
    {
        lock (_gate)
        {
            // A second call returns without starting another task.
            if (_startedCheck)
                return;
            _startedCheck = true;
            _status = UpdateStatus.Checking;
        }
        // Intentional fire-and-forget: SetState/SetError are thread-safe.
        _ = Task.Run(CheckInternalAsync);
    }

    public void BeginDownloadAndInstall()
    {
        UpdateManifest? manifest;
        lock (_gate)
        {
            // Failed is accepted so a failed download can be retried with the manifest kept from
            // the check.
            if (_status != UpdateStatus.Available && _status != UpdateStatus.Failed)
                return;
            manifest = _manifest;
            // Returns with the status unchanged, so the snapshot keeps showing Available or
            // Failed.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Url))
                return;
            _status = UpdateStatus.Downloading;
            _progress = 0f;
            _error = string.Empty;
        }
        // The task gets the manifest reference read under the lock, not the field.
        _ = Task.Run(() => DownloadAndApplyAsync(manifest));
    }

    private async Task CheckInternalAsync()
    {
        try
        {
            // An environment variable, when set, replaces the built-in manifest address.
            var url = Environment.GetEnvironmentVariable("VOLLI_UPDATE_URL") ?? DefaultManifestUrl;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var json = await Http.GetStringAsync(url, cts.Token).ConfigureAwait(false);
            var manifest = System.Text.Json.JsonSerializer.Deserialize(json, AppJsonContext.Default.UpdateManifest);
            // An empty or incomplete manifest counts as up to date rather than as an error.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.Url))
            {
                SetState(UpdateStatus.UpToDate);
                return;
            }
            if (IsRemoteNewer(GameConfig.AppVersion, manifest.Version))
            {
                lock (_gate)
                {
                    _manifest = manifest;
                    _status = UpdateStatus.Available;
                    _error = string.Empty;
                }
            }
            else
            {
                SetState(UpdateStatus.UpToDate);
            }
        }
        catch
        {
            // Network errors, timeouts and bad JSON all end silently as Idle with no error text,
            // and _startedCheck keeps the check from running again.
            SetState(UpdateStatus.Idle);
        }
    }

    private async Task DownloadAndApplyAsync(UpdateManifest manifest)
    {
        var currentExe = Environment.ProcessPath;
        // When run through the dotnet host, ProcessPath names that host, so the swap would target
        // the wrong file; this reports an error instead.
        if (string.IsNullOrWhiteSpace(currentExe) || string.Equals(Path.GetFileNameWithoutExtension(currentExe), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            SetError("Dev mode: run installed volli.exe");
            return;
        }
        // Slashes are replaced so the version cannot add directory parts to the temp name; the
        // process id keeps concurrent instances apart.
        var safeVerForTemp = manifest.Version.Replace('/', '_').Replace('\\', '_');
        var tempExe = Path.Combine(Path.GetTempPath(), $"volli-update-{safeVerForTemp}-{Environment.ProcessId}.exe");
        try
        {
            // ResponseHeadersRead streams the body instead of buffering it. Input and output are
            // disposed when this block ends, so the file is closed before it is hashed and copied.
            using (var response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Content-Length wins, with the manifest size as fallback; if both are 0, progress
                // stays 0 until it is set to 1 after verification.
                var total = response.Content.Headers.ContentLength ?? manifest.Size;
                await using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await using var output = File.Create(tempExe);
                var buffer = new byte[1 << 16];
                long read = 0;
                int n;
                while ((n = await input.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n)).ConfigureAwait(false);
                    read += n;
                    // Example: 32768 of 131072 bytes gives a progress of 0.25; the clamp caps it
                    // at 1 when more bytes arrive than announced.
                    if (total > 0)
                        lock (_gate) _progress = Math.Clamp(read / (float)total, 0f, 1f);
                }
            }
            // A manifest without a checksum is refused like a wrong one: nothing unverified is applied.
            if (string.IsNullOrWhiteSpace(manifest.Sha256) || !string.Equals(ComputeSha256Hex(tempExe), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The rejected file is removed so it cannot be applied later.
                TryDelete(tempExe);
                SetError("Checksum mismatch");
                return;
            }
            lock (_gate)
            {
                _status = UpdateStatus.Applying;
                _progress = 1f;
            }
            // The swap copies the staged file's mode too: outside Windows it must stay executable.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tempExe, File.GetUnixFileMode(currentExe));
            // Only starts the script; the copy happens after this process exits.
            LaunchSwapScript(Environment.ProcessId, tempExe, currentExe);
            // Set last, so the host is told to quit only once the script is running.
            lock (_gate)
                _shouldQuit = true;
        }
        catch (Exception ex)
        {
            // A partial download is removed. Messages longer than 34 characters are replaced by a
            // short generic one.
            TryDelete(tempExe);
            SetError(ex.Message.Length > 34 ? "Update download failed" : ex.Message);
        }
    }

    /// <summary>
    /// Writes a PowerShell script to the temp folder, named by process id. The script waits up to
    /// 20 s for that process to exit, then tries the copy up to 25 times, 250 ms apart. On success
    /// it deletes the staged file, starts the replaced executable and deletes itself.
    /// </summary>
    private static void LaunchSwapScript(int pid, string stagedExe, string targetExe)
    {
        var scriptPath = Path.Combine(Path.GetTempPath(), $"volli-apply-{pid}.ps1");
        // Single quotes are doubled because each path is embedded in a PowerShell single-quoted
        // literal.
        var sourceEscaped = stagedExe.Replace("'", "''");
        var destEscaped = targetExe.Replace("'", "''");
        var scriptEscaped = scriptPath.Replace("'", "''");
        var script = $"$ErrorActionPreference = 'Stop'\n" +
                     $"try {{ Wait-Process -Id {pid} -Timeout 20 -ErrorAction SilentlyContinue }} catch {{}}\n" +
                     $"for ($i = 0; $i -lt 25; $i++) {{\n" +
                     $"    try {{\n" +
                     $"        Copy-Item -LiteralPath '{sourceEscaped}' -Destination '{destEscaped}' -Force\n" +
                     $"        Remove-Item -LiteralPath '{sourceEscaped}' -Force -ErrorAction SilentlyContinue\n" +
                     $"        Start-Process -FilePath '{destEscaped}'\n" +
                     $"        break\n" +
                     $"    }} catch {{\n" +
                     $"        Start-Sleep -Milliseconds 250\n" +
                     $"    }}\n" +
                     $"}}\n" +
                     $"Remove-Item -LiteralPath '{scriptEscaped}' -Force -ErrorAction SilentlyContinue";
        File.WriteAllText(scriptPath, script);
        // Started hidden and not awaited; Bypass lets the unsigned script run regardless of the
        // machine's execution policy.
        Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + scriptPath + "\"", UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>
    /// An unparsable current version counts as 0.0.0, so any parsable remote above that is newer;
    /// an unparsable remote is never newer.
    /// </summary>
    public static bool IsRemoteNewer(string currentVersion, string remoteVersion)
    {
        if (!TryParseSemVer(currentVersion, out var current))
            current = new Version(0, 0, 0);
        if (!TryParseSemVer(remoteVersion, out var remote))
            return false;
        return remote > current;
    }

    private static bool TryParseSemVer(string raw, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var normalized = raw.Trim();
        // Accepts a leading "v" or "V", as in "v1.3.0".
        if (normalized.StartsWith('v') || normalized.StartsWith('V'))
            normalized = normalized[1..];
        // Pre-release and build suffixes are cut, so "1.3.0-beta" equals "1.3.0"; a leading dash
        // or plus (index 0) is left and makes parsing fail.
        var dash = normalized.IndexOf('-');
        if (dash > 0)
            normalized = normalized[..dash];
        var plus = normalized.IndexOf('+');
        if (plus > 0)
            normalized = normalized[..plus];
        if (!Version.TryParse(normalized, out var parsed))
            return false;
        version = new Version(
            Math.Max(0, parsed.Major),
            Math.Max(0, parsed.Minor),
            Math.Max(0, parsed.Build),
            Math.Max(0, parsed.Revision));
        return true;
    }

    private static string ComputeSha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = SHA256.HashData(stream);
        // Lower-case hex; the comparison with the manifest value is case-insensitive anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Changes only the status; the error text and progress keep their last values.
    /// </summary>
    private void SetState(UpdateStatus status)
    {
        lock (_gate)
            _status = status;
    }

    private void SetError(string msg)
    {
        lock (_gate)
        {
            _status = UpdateStatus.Failed;
            _error = msg;
        }
    }

    /// <summary>
    /// Errors are swallowed, so the file may remain if it is locked.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
