using System.Text.Json;

namespace WelveLio;

/// <summary>The preferences mirrored onto the account. An explicit allow-list, so that
/// settings such as diagnostics.enabled stay on this device.</summary>
public static class SettingsSync
{
    /// <summary>
    /// Both CloudSnapshot and ApplyCloud read only these keys; adding one here makes it travel both
    /// ways.
    /// </summary>
    public static readonly string[] Keys =
    {
        "sign.reason", "sign.location", "sign.location.mode", "sign.suffix",
        "sign.theme", "sign.style", "sign.language", "sign.cei.rememberCAN",
        "vault.enabled", "vault.autoFile", "vault.usageStats",
    };

    /// <summary>Coerces incoming JSON to the non-empty string map: booleans become "1" or "0",
    /// numbers their text, anything else is dropped.</summary>
    public static Dictionary<string, string> Coerce(JsonElement settings)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // A non-object input gives an empty map.
        if (settings.ValueKind != JsonValueKind.Object) return values;
        foreach (var key in Keys)
        {
            if (!settings.TryGetProperty(key, out var node)) continue;
            var text = node.ValueKind switch
            {
                JsonValueKind.String => node.GetString() ?? "",
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                JsonValueKind.Number => node.ToString(),
                _ => "",
            };
            // Empty results are dropped so they never overwrite a local value. Example:
            // {"vault.enabled": true, "sign.suffix": ""} gives only vault.enabled = "1".
            if (text.Length > 0) values[key] = text;
        }
        return values;
    }
}
