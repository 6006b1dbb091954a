/*
 * Wraps the server's sign-in, profile and settings endpoints behind one HTTP client with a
 * 20-second timeout. Each call builds its URL from Brand.ApiBaseUrl and, on a non-success status,
 * throws the exception that Fail builds from the response body. Sign-in runs RequestCode and then
 * VerifyCode, whose token the other calls send as a Bearer header. Settings are tied to this
 * machine through AccountSession.DeviceUuid, and the pulled object is converted by
 * SettingsSync.Coerce.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelveLio
{
    // Talks to the sign-in endpoints on the Worker. Two steps: ask for a code, then
    // trade the code for a token that identifies the person afterwards.
    internal sealed class AccountApi
    {
        /// <summary>
        /// One client serves every call on this instance, so a request that runs past 20 seconds
        /// fails and reaches the caller like any other error.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Only the status is checked; a successful reply's body is never read.
        /// </summary>
        public async Task RequestCode(string email)
        {
            var response = await _http.PostAsJsonAsync(
                Brand.ApiBaseUrl + "auth/request-code",
                new { email });
            if (!response.IsSuccessStatusCode)
                throw await Fail(response);
        }

        public async Task<(string Token, AccountUser User)> VerifyCode(string email, string code)
        {
            // This endpoint is public, so it has nothing to take the device from
            // except the body.
            var response = await _http.PostAsJsonAsync(
                Brand.ApiBaseUrl + "auth/verify-code",
                new
                {
                    email,
                    code,
                    device = new
                    {
                        uuid = AccountSession.DeviceUuid,
                        name = Environment.MachineName,
                        os = "windows",
                        app_version = Brand.Version,
                    },
                });
            if (!response.IsSuccessStatusCode)
                throw await Fail(response);

            // The whole reply is parsed into a JsonElement so that single properties can be picked
            // out without a matching type.
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            // GetProperty throws if "token" is absent, so "missing token" only appears when the
            // property exists but holds JSON null.
            string token = body.GetProperty("token").GetString()
                ?? throw new InvalidOperationException("missing token");
            var user = JsonSerializer.Deserialize<AccountUser>(body.GetProperty("user"))
                ?? throw new InvalidOperationException("missing user");
            return (token, user);
        }

        public async Task<AccountUser> Me(string token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Brand.ApiBaseUrl + "me");
            // The token arrives with each call, so it is set on the request rather than on the
            // shared client, whose headers every call would share.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
                throw await Fail(response);

            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            return JsonSerializer.Deserialize<AccountUser>(body.GetProperty("user"))
                ?? throw new InvalidOperationException("missing user");
        }

        // The same request, also reporting whether the account holds a paid
        // WelveLio Envelopes licence.
        public async Task<(AccountUser User, bool HasEnvelopes)> MeWithFeatures(string token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Brand.ApiBaseUrl + "me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
                throw await Fail(response);

            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            var user = JsonSerializer.Deserialize<AccountUser>(body.GetProperty("user"))
                ?? throw new InvalidOperationException("missing user");
            // The flag may sit under user or at the top level; either one counts.
            bool hasEnvelopes = HasEnvelopesFeature(body.GetProperty("user"))
                                || HasEnvelopesFeature(body);
            return (user, hasEnvelopes);
        }

        /// <summary>
        /// Only a real JSON true counts. For example, {"features":{"envelopes":true}} gives true,
        /// while "envelopes":"true" as a string, or features given as an array, gives false.
        /// </summary>
        internal static bool HasEnvelopesFeature(JsonElement holder)
        {
            // Checked first because TryGetProperty throws on anything that is not an object, such
            // as a null "user".
            if (holder.ValueKind != JsonValueKind.Object) return false;
            if (!holder.TryGetProperty("features", out var f) || f.ValueKind != JsonValueKind.Object)
                return false;
            return f.TryGetProperty("envelopes", out var e) && e.ValueKind == JsonValueKind.True;
        }

        public async Task SignOut(string token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Brand.ApiBaseUrl + "auth/logout");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The status is ignored and every exception is swallowed, so a local sign-out still
            // goes ahead when the server cannot be reached.
            try { await _http.SendAsync(req); } catch { }
        }

        // Deletes the signed-in account on the server. The body of a successful
        // response is never read.
        public async Task DeleteAccount(string token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete, Brand.ApiBaseUrl + "me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
                throw await Fail(response);
        }

        // The device id goes up as an escaped query value.
        public async Task<Dictionary<string, string>> PullSettings(string token)
        {
            // Escaping keeps characters such as "&" or "=" in the stored id from breaking the
            // query string.
            string url = Brand.ApiBaseUrl + "settings?device_uuid="
                         + Uri.EscapeDataString(AccountSession.DeviceUuid);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
                throw await Fail(response);

            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            // A reply without "settings" yields an empty dictionary rather than an error.
            return body.TryGetProperty("settings", out var s)
                ? SettingsSync.Coerce(s)
                : new Dictionary<string, string>();
        }

        public async Task PushSettings(string token, Dictionary<string, string> settings)
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, Brand.ApiBaseUrl + "settings");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Sends {"settings": {...}, "device_uuid": "..."}, so the server can file the values
            // under this machine.
            req.Content = JsonContent.Create(new { settings, device_uuid = AccountSession.DeviceUuid });
            var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
                throw await Fail(response);
        }

        // Turns an error response into something readable. The Worker returns a
        // message; without one a generic text is used.
        private static async Task<Exception> Fail(HttpResponseMessage response)
        {
            // The body is read as text first, so a reply that is not JSON can still fall through
            // to the generic message.
            string body = await response.Content.ReadAsStringAsync();
            try
            {
                // Any failure in this block, including TryGetProperty on a body that is not a JSON
                // object, lands in the empty catch and leads to the generic text.
                var doc = JsonSerializer.Deserialize<JsonElement>(body);
                if (doc.TryGetProperty("message", out var m))
                    return new InvalidOperationException(m.GetString());
            }
            catch { }
            // Used when the body is empty, is not JSON, or has no "message" property.
            return new InvalidOperationException(L10n.Get("account_error_generic"));
        }
    }
}
