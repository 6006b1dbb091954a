using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelveLio.Envelope;

/// <summary>JsonObject indexer but treating a missing key and a null value the same —
/// JSON null maps to no value.</summary>
internal static class Json
{
    /// <summary>
    /// Only JSON strings count. A number, boolean or empty string gives null, so {"title": 5} reads
    /// as no title.
    /// </summary>
    public static string? Str(this JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? (s.Length > 0 ? s : null) : null;

    /// <summary>
    /// Tries int, then long, then double truncated (2.9 gives 2), then a numeric string ("3" gives
    /// 3). Anything else, or a missing key, gives 0.
    /// </summary>
    public static int Int(this JsonNode? node, string key) =>
        node?[key] is JsonValue v
            ? v.TryGetValue<int>(out var i) ? i
                : v.TryGetValue<long>(out var l) ? (int)l
                : v.TryGetValue<double>(out var d) ? (int)d
                : v.TryGetValue<string>(out var s) && int.TryParse(s, out var parsed) ? parsed
                : 0
            : 0;

    /// <summary>Enum by case name, case-insensitively — no exception on an unknown
    /// value, which gives the default instead.</summary>
    public static T Enum<T>(string? text) where T : struct, System.Enum =>
        System.Enum.TryParse<T>(text, true, out var v) ? v : default;

    public static EnvelopePerson Person(JsonNode json) =>
        new(json.Str("name") ?? "", json.Str("email") ?? "");

    public static IReadOnlyList<SignerInfo> Signers(JsonNode json) =>
        ((json as JsonArray) ?? []).Select(SignerInfo.From).ToList();
}
