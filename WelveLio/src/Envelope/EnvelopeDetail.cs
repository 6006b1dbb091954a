/*
 * Turns a JSON node into an immutable envelope detail record, mapping its revisions, turn and
 * events into typed values and reading the other fields through the Json and EnvelopeDates
 * helpers. The Me property then picks this session's signer by matching MySignerId against
 * Signers.
 */
namespace WelveLio.Envelope;

using System.Text.Json.Nodes;

/// <summary>Chi tiết một phong bì, kèm lượt hiện tại và sổ nhật ký.</summary>
public sealed record EnvelopeDetail(
    string Id,
    EnvelopeStatus Status,
    bool IsInitiator,
    EnvelopePerson Initiator,
    string SealedMetadata,
    IReadOnlyList<SignerInfo> Signers,
    DateTime? ExpiresAt,
    string? MySignerId,
    string? MyWrap,
    int LatestRevision,
    IReadOnlyList<RevisionInfo> Revisions,
    TurnInfo? Turn,
    IReadOnlyList<EventInfo> Events)
{
    /// <summary>Ô ký của chính session này (nếu có).</summary>
    public SignerInfo? Me => Signers.FirstOrDefault(s => s.Id == MySignerId);

    internal static EnvelopeDetail From(JsonNode json)
    {
        // A revisions member that is absent or not a JSON array becomes an empty list. Each
        // revision keeps only its number and signer_id, in array order.
        var revisions = (json?["revisions"] as JsonArray ?? new JsonArray())
            .Select(r => new RevisionInfo(Json.Int(r, "number"), Json.Str(r, "signer_id")))
            .ToList();
        // Turn stays null unless the turn member is a JSON object, so any other JSON type is
        // ignored.
        var turn = json?["turn"] is JsonObject t ? TurnInfo.From(t) : null;
        // Events use the same empty-array fallback as revisions. A missing event type becomes "".
        var events = (json?["events"] as JsonArray ?? new JsonArray())
            .Select(e => new EventInfo(
                Json.Str(e, "type") ?? "",
                Json.Str(e, "signer_id"),
                Json.Str(e, "sealed_detail"),
                EnvelopeDates.Parse(Json.Str(e, "created_at"))))
            .ToList();

        // IsInitiator is true only when role is exactly "initiator", compared case-sensitively.
        return new EnvelopeDetail(
            Json.Str(json, "id") ?? "",
            Json.Enum<EnvelopeStatus>(Json.Str(json, "status")),
            Json.Str(json, "role") == "initiator",
            Json.Person(json?["initiator"]),
            Json.Str(json, "sealed_metadata") ?? "",
            Json.Signers(json?["signers"]),
            EnvelopeDates.Parse(Json.Str(json, "expires_at")),
            Json.Str(json, "my_signer_id"),
            Json.Str(json, "my_wrap"),
            Json.Int(json, "latest_revision"),
            revisions,
            turn,
            events);
    }
}
