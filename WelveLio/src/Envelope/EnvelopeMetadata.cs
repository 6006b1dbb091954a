using System.Globalization;
using System.Text.Json.Nodes;

namespace WelveLio.Envelope;

/// <summary>Envelope metadata — what a document is, who is asked and in what order.</summary>
public sealed record EnvelopeMetadata(string Title, string Message,
    string FileName, int Pages, IReadOnlyList<EnvelopeMetadata.Signer> Signers)
{
    /// <summary>One signer, their turn, and the field they sign: its page and its
    /// rect as a list of coordinates.</summary>
    public sealed record Signer(
        string Id, string Name, string Email,
        int Order, string Field, int Page, IReadOnlyList<double> Rect);

    /// <summary>The signer record whose email matches, case-insensitively (emails are
    /// case-insensitive in practice). Null when it isn't anywhere in this envelope.</summary>
    public Signer? SignerFor(string email) =>
        Signers.FirstOrDefault(s => s.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

    /// <summary>JSON text, with a version tag ahead of the metadata fields.</summary>
    public string ToJson() =>
        new JsonObject
        {
            ["version"] = 1,
            ["title"] = Title,
            ["message"] = Message,
            ["fileName"] = FileName,
            ["pages"] = Pages,
            ["signers"] = new JsonArray(Signers.Select(s => (JsonNode?)new JsonObject
            {
                // These keys must match the ones Parse reads. A renamed key reads back as empty or
                // 0 without error.
                ["id"] = s.Id,
                ["name"] = s.Name,
                ["email"] = s.Email,
                ["order"] = s.Order,
                ["field"] = s.Field,
                ["page"] = s.Page,
                ["rect"] = new JsonArray(s.Rect.Select(
                    v => (JsonNode?)JsonValue.Create(v)).ToArray()),
            }).ToArray()),
        }.ToJsonString();

    /// <summary>Parses <see cref="ToJson"/> text. <c>version</c> is read past rather
    /// than required, so a body missing it still opens on this build.</summary>
    public static EnvelopeMetadata Parse(string text)
    {
        // Malformed text throws here. The literal null parses to a null root, which the helpers
        // accept, so it yields an envelope of defaults.
        var root = JsonNode.Parse(text);
        // Missing fields fall back instead of failing: strings to empty, order and page to 0,
        // signers to an empty list. Pages alone defaults to 1 when absent, but a present
        // non-numeric value still reads as 0. Signers keep array order and are not sorted by
        // Order.
        return new EnvelopeMetadata(
            Title: root.Str("title") ?? "",
            Message: root.Str("message") ?? "",
            FileName: root.Str("fileName") ?? "",
            Pages: root?["pages"] is null ? 1 : root.Int("pages"),
            Signers: ((root?["signers"] as JsonArray) ?? [])
                .Select(n => new
                {
                    id = n.Str("id") ?? "",
                    name = n.Str("name") ?? "",
                    email = n.Str("email") ?? "",
                    order = n.Int("order"),
                    field = n.Str("field") ?? "",
                    page = n.Int("page"),
                    rect = ((n?["rect"] as JsonArray) ?? []),
                })
                .Select(s => new Signer(s.id, s.name, s.email, s.order, s.field, s.page,
                    s.rect.Select(v => v?.GetValue<double>() ?? 0).ToList()))
                .ToList());
    }
}

public static class EnvelopeDates
{
    /// <summary>Accepts ISO-8601 in either "2026-07-01" or "2026-07-01T10:00:00Z"
    /// form.</summary>
    public static DateTime? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // AssumeUniversal reads a value without an offset as UTC. So "2026-07-01" is midnight UTC,
        // and "2026-07-01T10:00:00+02:00" becomes 08:00 UTC. Unparseable text gives null.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed) ? parsed.UtcDateTime : null;
    }

    /// <summary>"yyyy-MM-dd'T'HH:mm:ss'Z'" in UTC.</summary>
    public static string Iso(DateTime date) =>
        date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
