using System.Text.Json;

namespace WelveLio;

/// <summary>
/// Only the keys listed here travel between this device and the account; any other setting stays
/// local.
/// </summary>
public static class SettingsSync
{
    public static readonly string[] Keys =
        ["sign.reason", "sign.location", "sign.location.mode", "sign.suffix", "sign.theme", "sign.style", "sign.language", "sign.cei.rememberCAN", "vault.enabled", "vault.autoFile", "vault.usageStats"];

    /// <summary>
    /// Turns a server object into the string form stored locally: true becomes "1", false "0",
    /// numbers keep their JSON text. Empty results are dropped, so a blank value never clears a
    /// local one.
    /// </summary>
    public static Dictionary<string, string> Coerce(JsonElement settings)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // A non-object payload yields an empty map, which changes nothing when applied.
        if (settings.ValueKind != JsonValueKind.Object) return map;
        foreach (var key in Keys)
        {
            if (!settings.TryGetProperty(key, out var value)) continue;
            var text = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? "",
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                JsonValueKind.Number => value.ToString(),
                _ => "",
            };
            if (text.Length > 0) map[key] = text;
        }
        return map;
    }
}
