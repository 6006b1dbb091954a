/*
 * Checks a remote endpoint for a newer Windows release, downloads its package to the temp folder
 * with size and SHA-256 checks, and installs it. One shared instance holds the available release
 * under a lock, together with snooze and prompted flags. It raises Changed when those change, so a
 * UI can use ShouldPrompt or ConsumePrompt to decide whether to offer the update. The expected
 * order is CheckAsync to fill Available, then DownloadAsync, which reads it and returns a file
 * path, then the static Apply on that path. Apply either launches an installer, or extracts a zip
 * and starts a script that waits for this process to exit, copies the files over the app folder
 * and restarts it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelveLio;

public sealed class AppUpdate
{
    public static AppUpdate Current { get; } = new();

    /// <summary>
    /// Checked by Start, CheckAsync, DownloadAsync and Apply; when false, CheckAsync clears
    /// Available and the other two throw.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Written only by SetAvailable, under _gate; null means no newer release is known.
    /// </summary>
    public AppRelease? Available { get; private set; }
    public bool Checking { get; private set; }
    /// <summary>
    /// Unlike ConsumePrompt this ignores _prompted, so it stays true after a prompt until a snooze
    /// or a cleared release.
    /// </summary>
    public bool ShouldPrompt
    {
        get { lock (_gate) return Available is not null && !_snoozed; }
    }

    public event Action? Changed;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(4) };
    private readonly object _gate = new();
    /// <summary>
    /// Set only by RemindLater and never cleared in this class, so after one snooze neither
    /// ShouldPrompt nor ConsumePrompt reports true again on this instance.
    /// </summary>
    private bool _snoozed;
    /// <summary>
    /// Set by MarkPrompted or ConsumePrompt; cleared by RemindLater and when SetAvailable stores
    /// null.
    /// </summary>
    private bool _prompted;

    public void Start()
    {
        if (!Enabled) return;
        // CheckAsync catches its own exceptions, so discarding the task loses only its bool
        // result.
        _ = CheckAsync();
    }

    public void Stop()
    {
    }

    public void RemindLater()
    {
        lock (_gate)
        {
            _snoozed = true;
            _prompted = false;
        }
        // Raised after the lock is released, so handlers run without _gate held.
        Changed?.Invoke();
    }

    public void MarkPrompted()
    {
        lock (_gate) _prompted = true;
    }

    /// <summary>
    /// Test and set happen under one lock, so among concurrent callers at most one gets true until
    /// _prompted is reset.
    /// </summary>
    public bool ConsumePrompt()
    {
        lock (_gate)
        {
            if (Available is null || _snoozed || _prompted) return false;
            _prompted = true;
            return true;
        }
    }

    /// <summary>
    /// Returns true when the server answered usefully, whether or not an update exists, and false
    /// on an HTTP error or exception; a false result leaves Available unchanged.
    /// </summary>
    public async Task<bool> CheckAsync()
    {
        if (!Enabled)
        {
            SetAvailable(null);
            return true;
        }
        Checking = true;
        try
        {
            var arch = CurrentArch();
            var lang = UiLanguage();
            // Only arch is escaped; lang is always "ro" or "en" from UiLanguage.
            var uri = new Uri(Brand.ApiBaseUrl, $"app/update?platform=windows&arch={Uri.EscapeDataString(arch)}&lang={lang}");
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            req.Headers.TryAddWithoutValidation("User-Agent", $"WelveLio/{Brand.Version} (Windows; {arch}; {Brand.Build})");
            using var res = await _http.SendAsync(req);
            // 204 No Content is the server's way of saying there is no update.
            if (res.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                SetAvailable(null);
                return true;
            }
            if (!res.IsSuccessStatusCode)
            {
                SignLog.Line($"[update] check HTTP {(int)res.StatusCode}");
                return false;
            }

            await using var stream = await res.Content.ReadAsStreamAsync();
            var dto = await JsonSerializer.DeserializeAsync<ReleaseDto>(stream);
            // A missing version or url counts as no update; an absent "available" field (null)
            // does not block the release.
            if (dto is null || dto.Available == false || string.IsNullOrEmpty(dto.Version) || string.IsNullOrEmpty(dto.Url))
            {
                SetAvailable(null);
                return true;
            }

            var release = new AppRelease(
                dto.Version,
                dto.Build ?? "0",
                dto.Url,
                dto.Sha256,
                dto.Notes,
                dto.Size,
                dto.Platform ?? "windows",
                dto.Arch ?? arch);
            // Example: server 1.4.0 build 12 against current 1.4 build 9 gives CompareVersion 0,
            // then CompareBuild 12 > 9, so the release is stored.
            SetAvailable(IsNewer(release.Version, release.Build) ? release : null);
            return true;
        }
        catch (Exception ex)
        {
            SignLog.Line("[update] check " + ex.Message);
            return false;
        }
        finally
        {
            Checking = false;
        }
    }

    public async Task<string> DownloadAsync(IProgress<double>? progress, CancellationToken cancel)
    {
        if (!Enabled) throw new InvalidOperationException("This build does not install site updates.");
        // Available is read once here, so a check finishing mid-download does not change what is
        // fetched.
        var release = Available ?? throw new InvalidOperationException("No update is waiting.");
        var destDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WelveLioUpdate");
        System.IO.Directory.CreateDirectory(destDir);

        using var req = new HttpRequestMessage(HttpMethod.Get, release.Url);
        req.Headers.TryAddWithoutValidation("User-Agent", $"WelveLio/{Brand.Version} (Windows; {release.Arch}; {Brand.Build})");
        // ResponseHeadersRead lets the body be streamed in chunks with progress instead of
        // buffered whole.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
        res.EnsureSuccessStatusCode();

        var dest = System.IO.Path.Combine(destDir, FileNameFrom(release, res));
        // Content-Length is preferred, then the advertised size; 0 means unknown and suppresses
        // intermediate progress.
        var total = res.Content.Headers.ContentLength ?? (release.Size > 0 ? release.Size : 0L);
        await using var input = await res.Content.ReadAsStreamAsync(cancel);
        await using var output = System.IO.File.Create(dest);
        var buffer = new byte[128 * 1024];
        long read = 0;
        int n;
        while ((n = await input.ReadAsync(buffer, cancel)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), cancel);
            read += n;
            // Example: 3 MiB read of 12 MiB reports 0.25; Math.Min caps the value at 1 if more
            // arrives than announced.
            if (total > 0) progress?.Report(Math.Min(1.0, read / (double)total));
        }
        await output.FlushAsync(cancel);
        // Closed so the data is complete and the handle released before the size check and the
        // reopen for hashing; the later dispose is then a no-op.
        output.Close();

        // Enforced only when the server gave a positive size; both short and long downloads fail.
        if (release.Size > 0 && read != release.Size)
            throw new InvalidOperationException($"The download stopped at {read} of {release.Size} bytes.");
        SignLog.Line($"[update] download {read} bytes from {release.Url}");
        if (!string.IsNullOrEmpty(release.Sha256))
        {
            await using var verify = System.IO.File.OpenRead(dest);
            // Convert.ToHexString returns uppercase, hence the case-insensitive comparison.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(verify, cancel));
            if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The downloaded file does not match the published checksum.");
        }
        progress?.Report(1);
        return dest;
    }

    /// <summary>
    /// Returns right after starting the installer or the script; the script loops until this
    /// process ID is gone, so copying and restarting happen only once the app exits.
    /// </summary>
    public static void Apply(string path)
    {
        if (!Enabled) throw new InvalidOperationException("This build does not install site updates.");
        // A WindowsApps segment in the base path marks a Store-installed package.
        if (AppContext.BaseDirectory.Contains($"{System.IO.Path.DirectorySeparatorChar}WindowsApps{System.IO.Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A Store package cannot be overwritten from the site.");
        if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException(path);

        var ext = System.IO.Path.GetExtension(path);
        if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".msi", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".msix", StringComparison.OrdinalIgnoreCase))
        {
            // Shell execute lets Windows open .msi and .msix files through their registered
            // handlers.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            return;
        }
        if (!ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This update package is not a zip or installer.");

        var staging = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio", "update-staging");
        // Cleared first so files from an earlier update cannot mix into this one.
        if (System.IO.Directory.Exists(staging))
            System.IO.Directory.Delete(staging, true);
        System.IO.Directory.CreateDirectory(staging);
        ZipFile.ExtractToDirectory(path, staging);

        // The folder holding the first WelveLio.exe found anywhere becomes the copy source, so the
        // archive may wrap the app in a top-level folder.
        var exe = System.IO.Directory.EnumerateFiles(staging, "WelveLio.exe", System.IO.SearchOption.AllDirectories).FirstOrDefault();
        if (exe is null) throw new InvalidOperationException("The update archive has no WelveLio.exe.");
        var source = System.IO.Path.GetDirectoryName(exe)!;
        var baseDirectory = AppContext.BaseDirectory;
        // BaseDirectory ends with a separator; a trailing backslash before the closing quote would
        // be read as escaping that quote in robocopy's arguments.
        var target = baseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        var script = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welvelio-apply-update.cmd");
        var pid = Environment.ProcessId;
        // The script polls tasklist each second, then robocopy copies subfolders (/E), overwrites
        // same and tweaked files (/IS /IT) and retries twice one second apart before starting the
        // new exe.
        System.IO.File.WriteAllText(script, $"""
@echo off
setlocal
:wait
timeout /t 1 /nobreak >nul
tasklist /fi "PID eq {pid}" | find "{pid}" >nul && goto wait
robocopy "{source}" "{target}" /E /IS /IT /R:2 /W:1 >nul
start "" "{System.IO.Path.Combine(target, "WelveLio.exe")}"
""");
        Process.Start(new ProcessStartInfo { FileName = script, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
    }

    /// <summary>
    /// The version decides first; the build only breaks a version tie.
    /// </summary>
    public static bool IsNewer(string version, string build) =>
        CompareVersion(version, Brand.Version) > 0
        || (CompareVersion(version, Brand.Version) == 0 && CompareBuild(build, Brand.Build) > 0);

    /// <summary>
    /// Other architectures fall through to the lowercase enum name, for example Arm becomes "arm".
    /// </summary>
    public static string CurrentArch() => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.Arm64 => "arm64",
        Architecture.X64 => "x64",
        Architecture.X86 => "x86",
        var a => a.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Compares numeric parts in order with missing parts as 0: "1.10" beats "1.9" because 10 &gt;
    /// 9, and "2.0.0" equals "2".
    /// </summary>
    public static int CompareVersion(string left, string right)
    {
        var a = ParseParts(left);
        var b = ParseParts(right);
        var n = Math.Max(a.Length, b.Length);
        for (var i = 0; i < n; i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// Numeric when both parse, otherwise text: "10" vs "9" is positive, but "10a" vs "9" compares
    /// as strings and is negative.
    /// </summary>
    private static int CompareBuild(string left, string right) =>
        int.TryParse(left, out var l) && int.TryParse(right, out var r)
            ? l.CompareTo(r)
            : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A non-numeric part becomes 0, so "1.2-beta" parses as [1, 0].
    /// </summary>
    private static int[] ParseParts(string version) =>
        version.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
               .Select(part => int.TryParse(part, out var n) ? n : 0)
               .ToArray();

    /// <summary>
    /// Only a Romanian UI culture asks for "ro"; every other culture asks for English notes.
    /// </summary>
    public static string UiLanguage() =>
        L10n.Culture.TwoLetterISOLanguageName.Equals("ro", StringComparison.OrdinalIgnoreCase) ? "ro" : "en";

    /// <summary>
    /// Record equality compares every field, so a repeated check returning the same release raises
    /// no Changed; storing null resets _prompted so a later release can prompt again.
    /// </summary>
    private void SetAvailable(AppRelease? release)
    {
        lock (_gate)
        {
            if (Equals(Available, release)) return;
            Available = release;
            if (release is null) _prompted = false;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Size is non-nullable and becomes 0 when absent, which disables the length check in
    /// DownloadAsync.
    /// </summary>
    private sealed class ReleaseDto
    {
        [JsonPropertyName("available")] public bool? Available { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("build")] public string? Build { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
        [JsonPropertyName("lang")] public string? Lang { get; set; }
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("platform")] public string? Platform { get; set; }
        [JsonPropertyName("arch")] public string? Arch { get; set; }
    }

    /// <summary>
    /// Tries the Content-Disposition filename* then filename, then the URL's last path segment if
    /// it contains a dot, then a built name; Path.GetFileName keeps only the final segment.
    /// </summary>
    private static string FileNameFrom(AppRelease release, HttpResponseMessage? response = null)
    {
        var disposition = response?.Content.Headers.ContentDisposition?.FileNameStar
            ?? response?.Content.Headers.ContentDisposition?.FileName;
        if (!string.IsNullOrEmpty(disposition))
        {
            var fromHeader = System.IO.Path.GetFileName(disposition.Trim().Trim('"'));
            if (!string.IsNullOrEmpty(fromHeader) && fromHeader != "." && fromHeader != "..") return fromHeader;
        }
        try
        {
            // A relative or malformed URL makes the Uri constructor throw, which falls back to the
            // built name; for ".../download?id=5" the segment "download" has no dot, giving
            // "welvelio-windows-x64-1.4.0.zip", which Apply treats as a zip.
            var name = System.IO.Path.GetFileName(new Uri(release.Url).AbsolutePath);
            if (!string.IsNullOrEmpty(name) && name.Contains('.')) return name;
        }
        catch
        {
        }
        return $"welvelio-windows-{release.Arch}-{release.Version}.zip";
    }
}

/// <summary>
/// Value equality of this record is what SetAvailable uses to skip unchanged releases.
/// </summary>
public sealed record AppRelease(
    string Version,
    string Build,
    string Url,
    string Sha256,
    string Notes,
    long Size,
    string Platform,
    string Arch);
