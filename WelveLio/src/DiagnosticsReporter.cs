/*
 * Scrubs a diagnostics log of caller-supplied names and file paths, then uploads it with device
 * and app details as a multipart POST to the API's diagnostics endpoint. SendAsync runs Redact
 * first, so the log is sent only after names are replaced and every path is masked line by line
 * through RedactLine and MatchPath. A report with no log still goes out if the user wrote a
 * message; with neither, it throws before any network call. Any status other than 201 Created is
 * logged and thrown; otherwise the report id from the JSON reply is returned, or "?".
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelveLio;

public static class DiagnosticsReporter
{
    /// <summary>
    /// A match starts at one of these four root folders and runs to the next whitespace character.
    /// </summary>
    static readonly Regex UnixPath = new(@"/(Users|var|private|Volumes)/[^\s]+", RegexOptions.Compiled);
    /// <summary>
    /// Covers drive-letter paths such as C:\… and UNC paths starting with two backslashes, again up
    /// to whitespace.
    /// </summary>
    static readonly Regex WinPath = new(@"[A-Za-z]:\\[^\s]+|\\\\[^\s]+", RegexOptions.Compiled);

    public static string Redact(string log, IEnumerable<string?> names)
    {
        var text = log;
        // A null entry (an unset account name or e-mail) has nothing to hide.
        names = names.OfType<string>();
        // Longest first, so a profile path is hidden before its own user name.
        foreach (var name in names.Where(n => n!.Trim().Length >= 3)
                                  .OrderByDescending(n => n!.Length))
        {
            // Ordinal and case-sensitive. Entries shorter than three characters after trimming are
            // skipped, so "Al" stays but "Ana" becomes «redacted».
            text = text.Replace(name!.Trim(), "«redacted»", StringComparison.Ordinal);
        }
        // Splitting on '\n' leaves a trailing '\r' on each line; it counts as whitespace, so it
        // also ends a path match.
        return string.Join('\n', text.Split('\n').Select(RedactLine));
    }

    /// <summary>Masks the course of every path — the profile directory catches anything personal
    /// the names above did not list — and keeps only the extension, which tells support more about
    /// the file than any name does.</summary>
    static string RedactLine(string line)
    {
        // Unix paths are replaced before Windows paths.
        line = UnixPath.Replace(line, MatchPath);
        return WinPath.Replace(line, MatchPath);
    }

    static string MatchPath(Match match)
    {
        // Trailing separators are trimmed first, so "C:\Users\ana\report.pdf" becomes «path».pdf
        // and a folder becomes plain «path».
        var extension = Path.GetExtension(match.Value.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(extension) ? "«path»" : $"«path»{extension}";
    }

    public static async Task<string> SendAsync(string log, string? message, byte[]? screenshot, string? token, IEnumerable<string?> redact)
    {
        var body = Redact(log, redact).Trim();
        var hasMessage = !string.IsNullOrWhiteSpace(message);
        var header = $"[Windows {Brand.Version} ({Brand.Build}) {AppUpdate.CurrentArch()}]";
        if (body.Length == 0)
        {
            // With no log and no message there is nothing to report, so this throws before any
            // form is built.
            if (!hasMessage) throw new InvalidOperationException(L10n.Get("diagnostics_error_empty"));
            body = header + " no signing trace recorded";
        }
        else if (!body.StartsWith("[Windows ", StringComparison.Ordinal)) body = header + "\n" + body;
        // For example, a 600,000-character body loses its first 100,000 characters, header
        // included.
        if (body.Length > 500_000)               // the server's limit; keep the newest tail
            body = body[^500_000..];

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(body), "log");
        if (hasMessage) form.Add(new StringContent(Clip(message!.Trim(), 2000)), "message");
        // Clip turns a null or empty value into "", so each field is still sent.
        form.Add(new StringContent(Clip(AccountSession.DeviceUuid, 64)), "device_uuid");
        form.Add(new StringContent(Clip(Environment.MachineName, 120)), "device_name");
        form.Add(new StringContent("Windows"), "platform");
        form.Add(new StringContent(OsVersion()), "os_version");
        form.Add(new StringContent(Clip(Brand.Version, 32)), "app_version");
        form.Add(new StringContent(Clip(Brand.Build, 32)), "app_build");
        form.Add(new StringContent(Clip(Brand.Channel, 32)), "channel");
        form.Add(new StringContent(Clip(System.Globalization.CultureInfo.CurrentUICulture.Name, 16)), "locale");
        // An empty or missing screenshot adds no part; otherwise it goes as a PNG file part.
        if (screenshot is { Length: > 0 })
        {
            var png = new ByteArrayContent(screenshot);
            png.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(png, "screenshot", "screenshot.png");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, Brand.ApiBaseUrl + "diagnostics") { Content = form };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A fresh client per report; a request that exceeds 40 seconds fails with an exception
        // from SendAsync.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };

        var response = await http.SendAsync(request);
        // The body is read before the status check so a rejection can be logged with the server's
        // text.
        var text = await response.Content.ReadAsStringAsync();
        // Only 201 counts as success; even a 200 is treated as a failure.
        if (response.StatusCode != System.Net.HttpStatusCode.Created)
        {
            SignLog.Line($"[diagnostics] HTTP {(int)response.StatusCode} {text}");
            throw new InvalidOperationException($"{L10n.Get("diagnostics_error_server")} ({(int)response.StatusCode})");
        }
        using var doc = JsonDocument.Parse(text);
        // A JSON null id gives "?", and so does a missing one.
        return doc.RootElement.TryGetProperty("report_id", out var id) ? id.GetString() ?? "?" : "?";
    }

    public static string OsVersion()
    {
        var version = Environment.OSVersion.Version.ToString();
        var arch = RuntimeInformation.OSArchitecture.ToString();
        var value = $"{version} {arch}";
        // If version and architecture together exceed 32 characters, only the clipped version is
        // sent and the architecture is dropped.
        return value.Length > 32 ? Clip(version, 32) : value;
    }

    static string Clip(string? value, int max)
        => string.IsNullOrEmpty(value) ? "" : (value.Length > max ? value[..max] : value);
}
