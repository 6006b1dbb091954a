using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelveLio;

/// <summary>The plaintext folder tree. It is never shown to the server: it is sealed with the
/// master key before it leaves the Mac, exactly like the container index.</summary>
public sealed class VaultManifest
{
    /// <summary>Bumped only when the shape changes incompatibly. Old clients refuse a version
    /// they do not know rather than guessing.</summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Every node lives in this one flat list; the tree is only the Parent links, with a null
    /// Parent meaning top level.
    /// </summary>
    public List<VaultNode> Nodes { get; set; } = [];

    /// <summary>What's directly in one directory: folders first, each A to Z ignoring case. Both
    /// platforms have to produce this same order, or switching devices reshuffles the list.</summary>
    public IEnumerable<VaultNode> ChildrenOf(string? parent) =>
        Nodes.Where(n => n.Parent == parent)
             .OrderBy(n => n.Kind == VaultNodeKind.Folder ? 0 : 1)
             .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Newest first, across every folder, so a favourite deep in the tree still shows here.
    /// </summary>
    public IEnumerable<VaultNode> Favorites =>
        Nodes.Where(n => n.Favorite)
             .OrderByDescending(n => n.CreatedAt);

    public VaultNode? Node(string id) => Nodes.FirstOrDefault(n => n.Id == id);
    public void Add(VaultNode node) => Nodes.Add(node);

    public void Rename(string id, string name)
    {
        // A blank name is ignored rather than stored, and an unknown id does nothing.
        if (Node(id) is { } node && !string.IsNullOrWhiteSpace(name)) node.Name = name.Trim();
    }

    public void ToggleFavorite(string id)
    {
        if (Node(id) is { } node) node.Favorite = !node.Favorite;
    }

    /// <summary>A name that doesn't collide with a sibling, adding " 2" before the ".pdf" the way
    /// a filesystem does when you drop a second "Contract.pdf" into a folder that holds one.</summary>
    public string AvailableName(string proposed, string? parent)
    {
        // Compared in lower case, so "contract.pdf" counts as taken when "Contract.pdf" exists.
        var taken = ChildrenOf(parent).Select(n => n.Name.ToLowerInvariant()).ToHashSet();
        if (!taken.Contains(proposed.ToLowerInvariant())) return proposed;

        var ext = Path.GetExtension(proposed);
        // "Contract.pdf" gives stem "Contract" and ext ".pdf", so the first free candidate is
        // "Contract 2.pdf"; a name with no extension becomes "Notes 2".
        var stem = string.IsNullOrEmpty(ext) ? proposed : proposed[..^ext.Length];
        for (var i = 2; i <= 999; i++)
        {
            var candidate = string.IsNullOrEmpty(ext) ? $"{stem} {i}" : $"{stem} {i}{ext}";
            if (!taken.Contains(candidate.ToLowerInvariant())) return candidate;
        }
        // With 2 through 999 all taken, the proposed name comes back as it is and the collision
        // stands.
        return proposed;
    }

    /// <summary>Deleting a folder takes its whole subtree. Returns the object ids that nothing
    /// references any more, so the caller can ask the server to let go of the bytes.</summary>
    public List<string> Remove(string id)
    {
        // The subtree includes the node itself, so removing a single file still reports its object
        // id.
        var subtree = Subtree(id);
        var ids = subtree.Select(n => n.Id).ToHashSet();
        // Folders carry no Object, so only file nodes contribute ids.
        var orphaned = subtree.Select(n => n.Object).Where(o => !string.IsNullOrEmpty(o)).Cast<string>().ToList();
        // Removed by id set in one pass, so a child is never left behind pointing at a deleted
        // parent.
        Nodes.RemoveAll(n => ids.Contains(n.Id));
        return orphaned;
    }

    /// <summary>
    /// Depth-first with an explicit stack. An id that matches no node yields an empty list, and a
    /// Parent cycle would never end.
    /// </summary>
    public List<VaultNode> Subtree(string id)
    {
        var found = new List<VaultNode>();
        var toVisit = new List<string> { id };
        while (toVisit.Count > 0)
        {
            var current = toVisit[^1];
            toVisit.RemoveAt(toVisit.Count - 1);
            if (Node(current) is not { } node) continue;
            found.Add(node);
            toVisit.AddRange(Nodes.Where(n => n.Parent == current).Select(n => n.Id));
        }
        return found;
    }

    public byte[] Encoded() => JsonSerializer.SerializeToUtf8Bytes(this, Json);
    /// <summary>
    /// A JSON null document decodes to an empty manifest, while malformed JSON throws.
    /// </summary>
    public static VaultManifest Decoded(byte[] data) =>
        JsonSerializer.Deserialize<VaultManifest>(data, Json) ?? new VaultManifest();

    // Matches the Android client byte for byte (dates as ISO 8601 UTC, fields camelCase).
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new VaultDateConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
    };
}

public sealed class VaultNode
{
    /// <summary>
    /// A fresh id on every construction; a decoded node takes its id from the JSON instead.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string? Parent { get; set; }
    public VaultNodeKind Kind { get; set; }
    public string Name { get; set; } = "";
    public bool Favorite { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Only on files.
    public string? Object { get; set; }
    /// <summary>
    /// The per-file key. It sits in plaintext inside the manifest, so the manifest has to stay
    /// sealed with the master key.
    /// </summary>
    public string? Key { get; set; }          // base64
    /// <summary>
    /// An int holds up to about 2 GiB, well above MaxBytes.
    /// </summary>
    public int? Bytes { get; set; }
    public string? Ext { get; set; }
    /// <summary>
    /// Null when no signature was found, not false; false means at least one signature failed.
    /// </summary>
    public bool? Signed { get; set; }
    public int? SignatureCount { get; set; }
}

public static class VaultFileTypes
{
    /// <summary>Mirrors the limit the server enforces, so a file can't open and then fail to save.</summary>
    public const int MaxBytes = 50 * 1024 * 1024;

    // The server keeps anything, but a locked file you cannot open on the other device is a trap.
    public static readonly HashSet<string> Allowed = new()
    {
        "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "rtf", "odt",
        "ods", "csv", "xml", "json", "jpg", "jpeg", "png", "heic", "heif", "gif",
        "webp", "tiff", "zip"
    };

    /// <summary>
    /// Decided by extension only, case-insensitive: "Scan.PDF" passes, while a name without an
    /// extension fails.
    /// </summary>
    public static bool Accepts(string path) =>
        Allowed.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant());
}

/// <summary>Matches the Android client byte for byte: ISO 8601 UTC with milliseconds.</summary>
internal sealed class VaultDateConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString() ?? "";
        // RoundtripKind keeps a trailing "Z" as UTC and an offset as an instant, so converting to
        // UTC gives the same moment either way.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            return parsed.ToUniversalTime();
        throw new JsonException("not an ISO 8601 date: " + text);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // An Unspecified value goes through ToUniversalTime and is treated as local time.
        var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        // Always three fractional digits and a literal Z, for example "2024-01-02T03:04:05.678Z".
        writer.WriteStringValue(utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
    }
}
