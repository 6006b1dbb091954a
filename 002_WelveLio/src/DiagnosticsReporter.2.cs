using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WelveLio;

/// <summary>
/// Sends a bug report to the backend: the signing log (redacted on-device first), an
/// optional message and an optional PNG screenshot, as a multipart/form-data POST to
/// diagnostics (fields log, message, device_uuid, device_name, …; file screenshot).
/// Expects 201 with a report_id; throws on failure so the UI can prompt to retry.
/// </summary>
public static class DiagnosticsReporter
{
    // Absolute Unix-style and Windows paths are collapsed to a placeholder that keeps
    // only the file extension.
    private static readonly Regex UnixPath =
        new(@"/(Users|var|private|Volumes)/[^\s]+", RegexOptions.Compiled);
    private static readonly Regex WinPath =
        new(@"[A-Za-z]:\\[^\s]+|\\\\[^\s]+", RegexOptions.Compiled);

    public static string Redact(string log, System.Collections.Generic.IEnumerable<string> names)
    {
        var text = log;
        // Only names of at least 3 characters after trimming are replaced; longest first, so a
        // name that contains a shorter one is replaced whole before the shorter one can split it.
        foreach (var name in names
                     .Where(n => n.Trim().Length >= 3)
                     .OrderByDescending(n => n.Length))
            text = text.Replace(name.Trim(), "«redacted»", StringComparison.Ordinal);
        // Paths are matched line by line, so a path never runs across a newline into the next
        // entry.
        return string.Join('\n', text.Split('\n').Select(RedactLine));
    }

    private static string RedactLine(string line)
    {
        // Unix paths go first; a Windows path is then matched on the already-rewritten line.
        line = UnixPath.Replace(line, MatchPath);
        return WinPath.Replace(line, MatchPath);
    }
    private static string MatchPath(Match match)
    {
        // Trailing separators are trimmed so a directory path yields no extension:
        // "C:\logs\run.txt" becomes "«path».txt", "C:\logs\" becomes "«path»".
        var ext = Path.GetExtension(match.Value.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(ext) ? "«path»" : "«path»" + ext;
    }

    public static async Task<string> SendAsync(string log, string message, byte[]? screenshot,
        string? token, System.Collections.Generic.IEnumerable<string> redact)
    {
        var body = Redact(log, redact).Trim();
        // Prepend a header (version + architecture) so the server triages this report;
        // a message-only report still carries one so it's classifiable.
        var intel = $"[Windows {AppVersion.Short} ({AppVersion.Build}) {AppUpdate.CurrentArch()}]";
        // An empty log is accepted only with a message; the report then carries the header and a
        // fixed note instead.
        if (body.Length == 0)
        {
            if (string.IsNullOrWhiteSpace(message))
                throw new InvalidOperationException(L10n.Get("diagnostics_error_empty"));
            body = intel + " no signing trace recorded";
        }
        else if (!body.StartsWith("[Windows ", StringComparison.Ordinal))
        {
            // A log that already starts with "[Windows " keeps its own header, so the header is
            // not doubled.
            body = intel + "\n" + body;
        }

        // Cap so a runaway log can't produce an oversized upload.
        if (body.Length > 500_000)
            body = body[^500_000..];

        // When the cap applies, the last 500,000 characters are kept, so the newest entries
        // survive but the header at the start can be cut off.
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(body), "log");
        if (!string.IsNullOrWhiteSpace(message))
            form.Add(new StringContent(Clip(message.Trim(), 2000)), "message");
        form.Add(new StringContent(Clip(AccountSession.DeviceUuid, 64)), "device_uuid");
        form.Add(new StringContent(Clip(Environment.MachineName, 120)), "device_name");
        form.Add(new StringContent("Windows"), "platform");
        form.Add(new StringContent(Clip(OsVersion(), 32)), "os_version");
        form.Add(new StringContent(Clip(AppVersion.Short, 32)), "app_version");
        form.Add(new StringContent(Clip(AppVersion.Build, 32)), "app_build");
        form.Add(new StringContent(Clip("appstore", 32)), "channel");
        form.Add(new StringContent(Clip(CultureInfo.CurrentUICulture.Name, 16)), "locale");
        if (screenshot != null && screenshot.Length > 0)
        {
            var img = new ByteArrayContent(screenshot);
            img.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(img, "screenshot", "screenshot.png");
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, Brand.ApiBaseUrl?.ToString() + "diagnostics") { Content = form };
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // The client is created per call and disposed with it; the 40-second timeout covers the
        // whole upload and response.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
        var response = await http.SendAsync(req);
        var raw = await response.Content.ReadAsStringAsync();
        // Only 201 counts as success; any other status, including 200, is logged with the body and
        // thrown.
        if (response.StatusCode != HttpStatusCode.Created)
        {
            SignLog.Line($"[diagnostics] HTTP {(int)response.StatusCode} {raw}");
            throw new InvalidOperationException($"{L10n.Get("diagnostics_error_server")} ({(int)response.StatusCode})");
        }
        using var json = JsonDocument.Parse(raw);
        // A 201 whose report_id is missing or null yields "?" rather than failing, but a body that
        // is not JSON throws from Parse.
        return json.RootElement.TryGetProperty("report_id", out var id) ? id.GetString() ?? "?" : "?";
    }

    /// <summary>OS version + architecture, ≤ 32 chars.</summary>
    public static string OsVersion()
    {
        var v = Environment.OSVersion.Version.ToString();
        var arch = RuntimeInformation.OSArchitecture.ToString();
        var full = $"{v} {arch}";
        // If version plus architecture exceeds 32 characters, the architecture is dropped rather
        // than cut mid-word.
        return full.Length <= 32 ? full : Clip(v, 32);
    }

    private static string Clip(string value, int max) =>
        string.IsNullOrEmpty(value) ? "" : (value.Length <= max ? value : value[..max]);
}
