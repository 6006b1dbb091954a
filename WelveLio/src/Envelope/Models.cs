using System.Text.Json.Nodes;

namespace WelveLio.Envelope;

/// <summary>
/// A person the sender has used before.
/// </summary>
public sealed record EnvelopePerson(string Name, string Email);

/// <summary>
/// One signer's place in an order.
/// </summary>
public sealed record SignerInfo(
    string Id,
    string Email,
    string Name,
    int Order,
    SignerStatus Status,
    bool? KeyPending)
{
    internal static SignerInfo From(JsonNode? json)
    {
        // A missing or non-boolean "key_pending" gives null, which is kept apart from false.
        var keyPending = json?["key_pending"] is JsonValue value && value.TryGetValue<bool>(out var flag)
            ? flag
            : (bool?)null;

        // Missing string fields become empty strings rather than null.
        return new SignerInfo(
            Id: Json.Str(json, "id") ?? "",
            Email: Json.Str(json, "email") ?? "",
            Name: Json.Str(json, "name") ?? "",
            Order: Json.Int(json, "order"),
            Status: Json.Enum<SignerStatus>(Json.Str(json, "status")),
            KeyPending: keyPending);
    }
}

/// <summary>
/// The two mailboxes a list is read from. Sent as the lower-case member name (box=incoming).
/// </summary>
public enum EnvelopeBox { Incoming, Outgoing }

/// <summary>
/// An envelope's state, parsed by member name. Unknown is the 0 member, so a status this build
/// does not know reads as Unknown.
/// </summary>
public enum EnvelopeStatus { Unknown, Sent, Completed, Declined, Cancelled, Expired }

/// <summary>
/// One signer's state, parsed by member name. Unknown is the 0 member, so a status this build
/// does not know never reads as Invited.
/// </summary>
public enum SignerStatus { Unknown, Invited, Viewed, Signed, Declined }
