using System.Text.RegularExpressions;

namespace WelveLio.Envelope;

/// <summary>An envelope link pulled apart: the
/// https://contracts.example/e/&lt;id&gt;#&lt;fragment&gt; web link and the
/// welvelio://envelope/&lt;id&gt; app link.</summary>
public sealed record ContractLink(string Id, string? Fragment)
{
    /// <summary>
    /// Gives null for anything other than the two link shapes with a well-formed id.
    /// </summary>
    public static ContractLink? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) ||
            !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var link))
        {
            return null;
        }

        string[] segments = link.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string? id = null;
        if (link.Scheme == "welvelio" && link.Host == "envelope")
        {
            // welvelio://envelope/<id> puts the id in the first path segment;
            // https://contracts.example/e/<id> puts it after the "e" one.
            id = segments.FirstOrDefault();
        }
        else if (link.Scheme == "https" && link.Host == "contracts.example")
        {
            // The first "e" segment anywhere in the path counts, and segments after the id are
            // ignored.
            int i = Array.IndexOf(segments, "e");
            if (i >= 0 && i + 1 < segments.Length) id = segments[i + 1];
        }
        // Only the hyphenated 8-4-4-4-12 hex form passes. Braced or unhyphenated ids are rejected.
        if (id is null || !Uuid.IsMatch(id)) return null;

        string fragment = link.Fragment.TrimStart('#');
        // Lowercasing gives one Id per envelope whatever the link's casing. An absent or bare "#"
        // fragment becomes null.
        return new ContractLink(id.ToLowerInvariant(), fragment.Length == 0 ? null : fragment);
    }

    private static readonly Regex Uuid = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");
}
