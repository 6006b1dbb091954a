// A stand-in for WelveLio's web API, for tests and local runs: the app update check and the
// download it points at, answered from a releases folder.
//
// Releases folder: any number of release.json files anywhere under it, each beside its package:
//   <releases>/1.0.11/release.json   {"version": "1.0.11", "build": 87, "file": "WelveLio-1.0.11-x64.zip",
//                                     "notes": "Fixes." | {"en": "Fixes.", "ro": "Remedieri."},
//                                     "platform": "windows", "arch": "x64"}
//   <releases>/1.0.11/WelveLio-1.0.11-x64.zip
// platform defaults to "windows"; without arch a release suits every architecture. build may be a
// number or a string of digits. sha256 and size are computed from the file on each check, and the
// folder is read afresh on each check, so a test may add releases while the server runs.

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelveLio.StubApi;

internal static partial class UpdateRoutes
{
    private sealed record Release(string Version, long Build, string FilePath, JsonElement? Notes, string Platform, string? Arch);

    // The client's User-Agent: WelveLio/{version} (Windows; {arch}; {build})
    [GeneratedRegex(@"WelveLio/(?<version>[0-9.]+)\s*\([^;]*;\s*[^;]*;\s*(?<build>\d+)\)")]
    private static partial Regex UserAgent();

    public static void Map(RouteGroupBuilder api, StubState state)
    {
        // GET app/update?platform&arch&lang -> 204 when nothing newer, else 200 with the release.
        api.MapGet("app/update", (HttpRequest request, string? platform, string? arch, string? lang) =>
        {
            platform = string.IsNullOrEmpty(platform) ? "windows" : platform;
            lang = string.IsNullOrEmpty(lang) ? "en" : lang;
            // The client tells its own version and build only in its User-Agent. Without one,
            // every release counts as newer.
            var (clientVersion, clientBuild) = ("0", 0L);
            var ua = UserAgent().Match(request.Headers.UserAgent.ToString());
            if (ua.Success) (clientVersion, clientBuild) = (ua.Groups["version"].Value, long.Parse(ua.Groups["build"].Value));

            Release? best;
            try
            {
                best = ReadReleases(state.ReleasesDir)
                    .Where(r => r.Platform.Equals(platform, StringComparison.OrdinalIgnoreCase))
                    .Where(r => r.Arch is null || string.IsNullOrEmpty(arch) || r.Arch.Equals(arch, StringComparison.OrdinalIgnoreCase))
                    .Where(r => IsNewer(r.Version, r.Build, clientVersion, clientBuild))
                    .OrderByDescending(r => r.Version, Comparer<string>.Create(CompareVersion))
                    .ThenByDescending(r => r.Build)
                    .FirstOrDefault();
            }
            catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException)
            {
                return Api.Error(StatusCodes.Status500InternalServerError, "A release.json could not be read: " + ex.Message);
            }
            if (best is null) return Results.NoContent();

            var file = new FileInfo(best.FilePath);
            string sha256;
            using (var stream = file.OpenRead()) sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
            var relative = Path.GetRelativePath(state.ReleasesDir!, best.FilePath).Replace(Path.DirectorySeparatorChar, '/');
            var url = $"{request.Scheme}://{request.Host}{request.PathBase}/api/v1/app/download/"
                      + string.Join('/', relative.Split('/').Select(Uri.EscapeDataString));
            var (notes, notesLang) = PickNotes(best.Notes, lang);
            return Results.Ok(new
            {
                available = true,
                version = best.Version,
                build = best.Build.ToString(),
                url,
                sha256,
                notes,
                lang = notesLang,
                size = file.Length,
                platform = best.Platform,
                arch = best.Arch ?? arch ?? "",
            });
        });

        // GET app/download/{path} -> the package file, by its path under the releases folder.
        api.MapGet("app/download/{**path}", (string path) =>
        {
            if (state.ReleasesDir is null) return Api.Error(StatusCodes.Status404NotFound, "No such file.");
            var root = Path.GetFullPath(state.ReleasesDir);
            var full = Path.GetFullPath(Path.Combine(root, path));
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || !File.Exists(full) || Path.GetFileName(full) == "release.json")
                return Api.Error(StatusCodes.Status404NotFound, "No such file.");
            return Results.File(full, "application/octet-stream", Path.GetFileName(full));
        });
    }

    private static IEnumerable<Release> ReadReleases(string? dir)
    {
        if (dir is null || !Directory.Exists(dir)) yield break;
        foreach (var json in Directory.EnumerateFiles(dir, "release.json", SearchOption.AllDirectories))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            var r = doc.RootElement;
            var version = Api.Text(r, "version") ?? throw new InvalidDataException($"{json}: no version");
            var build = r.TryGetProperty("build", out var b)
                ? (b.ValueKind == JsonValueKind.Number ? b.GetInt64() : long.Parse(b.GetString() ?? ""))
                : throw new InvalidDataException($"{json}: no build");
            var file = Api.Text(r, "file") ?? throw new InvalidDataException($"{json}: no file");
            var path = Path.Combine(Path.GetDirectoryName(json)!, file);
            if (!File.Exists(path)) throw new InvalidDataException($"{json}: {file} is missing");
            JsonElement? notes = r.TryGetProperty("notes", out var n) ? n.Clone() : null;
            yield return new Release(version, build, path, notes, Api.Text(r, "platform") ?? "windows", Api.Text(r, "arch"));
        }
    }

    /// <summary>Notes as a string, or the entry for lang in a {"en": ..., "ro": ...} object (English when lang has none).</summary>
    private static (string Notes, string Lang) PickNotes(JsonElement? notes, string lang)
    {
        if (notes is not { } n) return ("", lang);
        if (n.ValueKind == JsonValueKind.String) return (n.GetString() ?? "", lang);
        if (n.ValueKind == JsonValueKind.Object)
        {
            if (Api.Text(n, lang) is { } own) return (own, lang);
            if (Api.Text(n, "en") is { } en) return (en, "en");
        }
        return ("", lang);
    }

    /// <summary>The client's own rule (AppUpdate.IsNewer): a higher version, or the same version with a higher build.</summary>
    private static bool IsNewer(string version, long build, string clientVersion, long clientBuild)
    {
        var c = CompareVersion(version, clientVersion);
        return c > 0 || (c == 0 && build > clientBuild);
    }

    private static int CompareVersion(string? left, string? right)
    {
        int[] Parts(string? v) => (v ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var (a, b) = (Parts(left), Parts(right));
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var (x, y) = (i < a.Length ? a[i] : 0, i < b.Length ? b[i] : 0);
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }
}
