using System.Text.Json.Nodes;

namespace WelveLio.Envelope;

/// <summary>
/// One envelope in a list row (§ 8.2.5) — both inbox sides (incoming/outgoing). For
/// <c>role == initiator</c> the envelope was created by this user and must appear in the outgoing inbox.
/// </summary>
public sealed record EnvelopeSummary(
    string Id,
    EnvelopeStatus Status,
    bool IsInitiator,
    EnvelopePerson? Initiator,
    string? TitlePlain,
    IReadOnlyList<SignerInfo> Signers,
    DateTime? SentAt,
    DateTime? CompletedAt,
    DateTime? CreatedAt)
{
    /// <summary>
    /// Maps one list row from server JSON. A missing id becomes an empty string rather than null.
    /// IsInitiator is true only when role is exactly "initiator", compared case-sensitively, so any
    /// other value or a missing role marks the envelope as incoming.
    /// </summary>
    internal static EnvelopeSummary From(JsonNode json) =>
        new(
            Id: json.Str("id") ?? "",
            Status: Json.Enum<EnvelopeStatus>(json.Str("status")),
            IsInitiator: json.Str("role") == "initiator",
            Initiator: json?["initiator"] is { } initiator ? Json.Person(initiator) : null,
            TitlePlain: json.Str("title_plain"),
            Signers: Json.Signers(json?["signers"]),
            SentAt: EnvelopeDates.Parse(json.Str("sent_at")),
            CompletedAt: EnvelopeDates.Parse(json.Str("completed_at")),
            CreatedAt: EnvelopeDates.Parse(json.Str("created_at")));
}

/// <summary>
/// One event in an envelope's history (§ 8.2.5). <paramref name="Type"/> is the event type.
/// </summary>
public sealed record EventInfo(
    string Type,
    string? SignerId,
    string? SealedDetail,
    DateTime? CreatedAt);

/// <summary>
/// The Revision object (§ 8.2.5) — one element of the timeline used to render edits
/// with attribution. <see cref="Number"/> is the revision number, <see cref="SignerId"/> =
/// who changed the bytes.
/// </summary>
public sealed record RevisionInfo(int Number, string? SignerId);

/// <summary>
/// Whose turn it is (§ 8.2.5). <paramref name="BaseRevision"/> —
/// proposals from the current actor carry this value as base_revision.
/// </summary>
public sealed record TurnInfo(string SignerId, int BaseRevision)
{
    /// <summary>
    /// A missing signer_id becomes an empty string. base_revision is the value the current actor's
    /// proposals must echo back.
    /// </summary>
    internal static TurnInfo From(JsonNode json) =>
        new(
            SignerId: json.Str("signer_id") ?? "",
            BaseRevision: json.Int("base_revision"));
}
