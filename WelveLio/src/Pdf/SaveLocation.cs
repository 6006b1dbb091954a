using System;
using System.IO;
using System.Text.RegularExpressions;

namespace WelveLio.Pdf;

/// <summary>
/// Where a signed PDF is saved, and how name conflicts with existing files are avoided.
/// </summary>
public static class SaveLocation
{
    /// <summary>
    /// The next free "keeping both" path.
    ///
    ///     report.pdf → report (1).pdf → report (2).pdf → …
    ///
    /// Stripping an existing counter first keeps the numbering off the nonsense it would
    /// otherwise produce: <c>report (1).pdf → report (1) (1).pdf</c>.
    /// </summary>
    public static string KeepingBoth(string intended)
    {
        // A bare file name gives an empty folder, so candidates stay relative to the current
        // directory.
        var folder = Path.GetDirectoryName(intended) ?? ".";
        var ext = Path.GetExtension(intended);
        var stem = StripCounter(Path.GetFileNameWithoutExtension(intended));

        // The cap bounds the number of File.Exists probes.
        for (var n = 1; n <= 999; n++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }

        // Practically unreachable, but never hand back a path that already exists.
        return Path.Combine(folder, stem + "-" + Guid.NewGuid().ToString("N")[..6] + ext);
    }

    /// <summary>
    /// The path the signed copy of <paramref name="source"/> is saved to: next to the source when
    /// that folder accepts writes, otherwise in the Documents\WelveLio folder.
    /// </summary>
    public static string Prepare(string source, string suffix)
    {
        var folder = Path.GetDirectoryName(source);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            try
            {
                // Probe that the folder really accepts writes before choosing it.
                var probe = Path.Combine(folder, ".welvelio-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);

                // This call sits inside the try, so an exception from SignedPath also sends the
                // save to the Documents fallback.
                return SignedPath(source, suffix, folder);
            }
            catch
            {
                // Read-only, offline-but-known, permission-denied: all handled by the same move.
            }
        }

        var documents = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "WelveLio");
        // Any failure here is not caught and reaches the caller.
        Directory.CreateDirectory(documents);
        return SignedPath(source, suffix, documents);
    }

    /// <summary>
    /// The signed path for <paramref name="source"/> in <paramref name="folder"/>.
    ///
    /// A source that already carries the suffix — <c>report (7) Signed.pdf</c> — gets a fresh
    /// counter rather than its own name, so saving can never overwrite the very document being signed.
    /// </summary>
    public static string SignedPath(string source, string suffix, string folder)
    {
        var stem = Path.GetFileNameWithoutExtension(source);
        var unnumbered = StripCounter(stem);

        // The suffix test runs on the counter-stripped stem. With suffix " Signed", "report Signed
        // (3).pdf" counts as already signed and leads to "report Signed (1).pdf" and onwards.
        if (string.IsNullOrEmpty(suffix) || !unnumbered.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            return Path.Combine(folder, stem + suffix + ".pdf");

        var original = Path.GetFullPath(source);
        for (var n = 1; n <= 999; n++)
        {
            var candidate = Path.Combine(folder, $"{unnumbered} ({n}).pdf");
            // The source itself is never a candidate — even if it already carries a counter.
            if (string.Equals(Path.GetFullPath(candidate), original, StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(candidate)) return candidate;
        }

        return Path.Combine(folder, unnumbered + "-" + Guid.NewGuid().ToString("N")[..6] + ".pdf");
    }

    /// <summary>
    /// Removes the <c> (N)</c> counter a "keeping both" save appends, so the next save
    /// versions from the original name instead of stacking counters on counters.
    ///
    /// Only a counter is stripped — <c>notes(final).pdf</c> keeps its parentheses.
    /// </summary>
    public static string StripCounter(string stem)
    {
        // Only a space, parentheses and digits at the very end count as a counter, so "notes (2)
        // draft" is left whole.
        var match = Regex.Match(stem, @" \(\d+\)$");
        return match.Success ? stem[..match.Index] : stem;
    }
}
