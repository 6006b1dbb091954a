// AccountApi — talks to the account endpoints under Brand.ApiBaseUrl.
// Every call is async so the UI never blocks; failures surface as a thrown exception with a message
// worth showing.

using System.Net.Http.Json;
using System.Text.Json;

namespace WelveLio;

internal sealed class AccountApi
{
    /// <summary>
    /// A 20-second cap, so a hung server surfaces as a timeout exception instead of leaving Busy
    /// stuck.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task RequestCode(string email)
    {
        var url = Brand.ApiBaseUrl + "auth/request-code";
        var response = await _http.PostAsJsonAsync(url, new { email });
        if (!response.IsSuccessStatusCode) throw await Fail(response);
    }

    public async Task<(string token, AccountUser user)> VerifyCode(string email, string code)
    {
        var url = Brand.ApiBaseUrl + "auth/verify-code";
        var payload = new { email, code, device = new
        {
            id = AccountSession.DeviceUuid,
            name = Environment.MachineName,
            kind = "windows",
            app_version = "1.0.0"
        }};
        var response = await _http.PostAsJsonAsync(url, payload);
        if (!response.IsSuccessStatusCode) throw await Fail(response);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        // A missing "token" or "user" property throws KeyNotFoundException from GetProperty. Only
        // a JSON null reaches these explicit throws.
        var token = json.GetProperty("token").GetString() ?? throw new InvalidOperationException("missing token");
        // The user object is re-serialised and deserialised on its own, so AccountUser binds with
        // default (case-sensitive) JsonSerializer options.
        var user = JsonSerializer.Deserialize<AccountUser>(json.GetProperty("user").GetRawText()) ?? throw new InvalidOperationException("missing user");
        return (token, user);
    }

    public async Task<AccountUser> Me(string token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Brand.ApiBaseUrl + "me");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var response = await _http.SendAsync(req);
        if (!response.IsSuccessStatusCode) throw await Fail(response);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        return JsonSerializer.Deserialize<AccountUser>(json.GetProperty("user").GetRawText())
            ?? throw new InvalidOperationException("missing user");
    }

    public async Task SignOut(string token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Brand.ApiBaseUrl + "auth/logout");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The response status is ignored, so a rejected logout looks the same as a successful one.
        try { await _http.SendAsync(req); } catch { /* Logout is best-effort — we drop the token locally either way. */ }
    }

    /// Deletes the signed-in account. Returns when the server confirms; surfaces the message on failure.
    public async Task DeleteAccount(string token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, Brand.ApiBaseUrl + "me");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var response = await _http.SendAsync(req);
        if (!response.IsSuccessStatusCode) throw await Fail(response);
    }

    // ────────────────────────────────────────────────────────────────────────────────────────────────────
    // settings — pull and push.
    // ────────────────────────────────────────────────────────────────────────────────────────────────────

    public async Task<Dictionary<string, string>> PullSettings(string token)
    {
        // Escaped because the value comes from a local file and is placed in a query string.
        var url = Brand.ApiBaseUrl + "settings?device_uuid=" + Uri.EscapeDataString(AccountSession.DeviceUuid);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var response = await _http.SendAsync(req);
        if (!response.IsSuccessStatusCode) throw await Fail(response);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        // A response without "settings" yields an empty dictionary rather than null, so null from
        // the session always means signed out or failed.
        return json.TryGetProperty("settings", out var payload) ? SettingsSync.Coerce(payload) : new Dictionary<string, string>();
    }

    public async Task PushSettings(string token, Dictionary<string, string> settings)
    {
        using var req = new HttpRequestMessage(HttpMethod.Put, Brand.ApiBaseUrl + "settings");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // updated_by tags the push with this device's id.
        req.Content = JsonContent.Create(new { settings, updated_by = AccountSession.DeviceUuid });
        var response = await _http.SendAsync(req);
        if (!response.IsSuccessStatusCode) throw await Fail(response);
    }

    /// <summary>
    /// Returns rather than throws the exception, so callers write "throw await Fail(...)". The
    /// server's "message" is preferred and any non-JSON body falls back to the localized generic
    /// text. A JSON null message produces an exception with the default message.
    /// </summary>
    private static async Task<Exception> Fail(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(body);
            if (doc.TryGetProperty("message", out var message)) return new InvalidOperationException(message.GetString());
        }
        catch { }
        return new InvalidOperationException(L10n.Get("account_error_generic"));
    }
}
