using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace WelveLio.Envelope;

/// <summary>The signing envelopes API.
/// <para>All routes are bearer-authenticated and spelled out explicitly (<c>/envelopes...</c>,
/// <c>/keys...</c>). Keys, sealed metadata and wraps travel base64-encoded; revisions travel as
/// opaque binary blobs.</para></summary>
public sealed class EnvelopeApi
{
    private readonly HttpClient _http;
    private readonly Uri _base;

    public EnvelopeApi(Uri? baseUrl = null)
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        _base = baseUrl ?? Brand.ApiBaseUrl;
    }

    /// <summary>The caller's public mailbox key, or <c>null</c> if the response holds none.
    /// BOTH halves — the public key and the sealed private key — come from the one response.</summary>
    public async Task<StoredKey?> MyKeyAsync(string token)
    {
        var node = await SendAsync(HttpMethod.Get, "keys/me", token, null);
        // Returns null when "key" is missing or not an object. A missing field inside it is passed
        // to UnB64 as empty text.
        if (node?["key"] is not JsonObject key) return null;
        return new StoredKey(
            PublicKey: EnvelopeCrypto.UnB64(Json.Str(key, "public_key") ?? ""),
            SealedPrivateKey: EnvelopeCrypto.UnB64(Json.Str(key, "sealed_private_key") ?? ""));
    }

    /// <summary>Publish the caller's public mailbox key together with its sealed private key.
    /// The server only ever holds the sealed blob.</summary>
    public Task StoreMyKeyAsync(string token, byte[] publicKey, byte[] sealedPrivateKey)
        => SendAsync(HttpMethod.Put, "keys/me", token, new JsonObject
        {
            ["public_key"] = EnvelopeCrypto.B64(publicKey),
            ["sealed_private_key"] = EnvelopeCrypto.B64(sealedPrivateKey),
        });

    /// <summary>Look up signer keys by email; returns email→public key (only those that have one).</summary>
    public async Task<Dictionary<string, byte[]>> LookupKeysAsync(string token, IEnumerable<string> emails)
    {
        var node = await SendAsync(HttpMethod.Post, "keys/lookup", token, new JsonObject
        {
            ["emails"] = new JsonArray(emails.Select(e => (JsonNode?)e).ToArray()),
        });
        // Emails are matched case-insensitively, so callers can look up an address in any casing.
        // If two server keys differ only in case, the later one overwrites the earlier.
        var keys = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (node?["keys"] is JsonObject obj)
        {
            foreach (var (email, value) in obj)
            {
                // Entries that are null, not strings or empty strings count as signers without a
                // key and are left out.
                if (value is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0)
                {
                    keys[email] = EnvelopeCrypto.UnB64(s);
                }
            }
        }
        return keys;
    }

    /// <summary>List one of the caller's mailboxes.</summary>
    public async Task<List<EnvelopeSummary>> ListAsync(string token, EnvelopeBox box)
    {
        // The box is sent as its enum member name, lowercased.
        var node = await SendAsync(HttpMethod.Get, "envelopes?box=" + box.ToString().ToLowerInvariant(), token, null);
        var array = node?["envelopes"] as JsonArray ?? new JsonArray();
        return array.Select(EnvelopeSummary.From).ToList();
    }

    /// <summary>One envelope, with its per-version timeline.</summary>
    public async Task<EnvelopeDetail> DetailAsync(string token, string id)
        => EnvelopeDetail.From(await SendAsync(HttpMethod.Get, $"envelopes/{id}", token, null));

    /// <summary>Create an envelope + revision 1 in one go.</summary>
    public async Task<EnvelopeDetail> CreateAsync(
        string token,
        string id,
        string mode,
        string locale,
        byte[] sealedMetadata,
        string? title,
        int expiresInDays,
        byte[] myWrap,
        IReadOnlyList<NewSigner> signers,
        byte[] document)
    {
        using var form = new MultipartFormDataContent();
        void Add(string name, string value) => form.Add(new StringContent(value, Encoding.UTF8), name);

        Add("id", id);
        Add("order_mode", mode);
        Add("locale", locale);
        Add("sealed_metadata", EnvelopeCrypto.B64(sealedMetadata));
        Add("expires_in_days", expiresInDays.ToString(CultureInfo.InvariantCulture));
        Add("initiator_wrap", EnvelopeCrypto.B64(myWrap));
        Add("send", "1");
        // A blank or whitespace title is left out of the form entirely.
        if (!string.IsNullOrWhiteSpace(title)) Add("title_plain", title!);
        // The bracket index is the signer's position in the list, separate from the signing Order.
        // Locale and wrap parts are only added when they are set.
        for (var i = 0; i < signers.Count; i++)
        {
            var signer = signers[i];
            Add($"signers[{i}][email]", signer.Email);
            Add($"signers[{i}][name]", signer.Name);
            Add($"signers[{i}][order]", signer.Order.ToString(CultureInfo.InvariantCulture));
            if (signer.Locale is { } l) Add($"signers[{i}][locale]", l);
            if (signer.Wrap is { } w) Add($"signers[{i}][wrap]", EnvelopeCrypto.B64(w));
        }
        // The revision goes up as an octet-stream file part named "revision" with file name
        // "blob".
        form.Add(Blob(document), "revision", "blob");

        return EnvelopeDetail.From(await SendAsync(HttpMethod.Post, "envelopes", token, form));
    }

    /// <summary>One encrypted revision blob. Returns the raw body — the caller decrypts with its AES
    /// key. Checks only the HTTP status: a revision blob is opaque ciphertext, not a JSON envelope,
    /// so it must NOT go through the JSON <see cref="SendAsync"/> path.</summary>
    public async Task<byte[]> RevisionAsync(string token, string id, int number)
    {
        using var request = Request(HttpMethod.Get, $"envelopes/{id}/revisions/{number}", token);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Status 0 marks a transport failure. TaskCanceledException also covers the 120-second
            // client timeout, so a stalled download reads as offline.
            throw new EnvelopeApiException(L10n.Get("vault_error_offline"), 0);
        }
        using (response)
        {
            var data = await response.Content.ReadAsByteArrayAsync();
            // The body is read before the status check so a failed download can be decoded as
            // UTF-8 and sent through the same error mapping as JSON calls.
            if (!response.IsSuccessStatusCode)
                Check((int)response.StatusCode, Encoding.UTF8.GetString(data));
            return data;
        }
    }

    /// <summary>Claim the caller's turn.</summary>
    public async Task<TurnInfo?> TakeTurnAsync(string token, string id)
    {
        // The JSON object is empty but still sent, so the POST carries an "application/json" body.
        var node = await SendAsync(HttpMethod.Post, $"envelopes/{id}/turn", token, new JsonObject());
        return TurnInfo.From(node?["turn"]);
    }

    /// <summary>Upload a new revision on top of <paramref name="baseRevision"/>.</summary>
    public async Task<EnvelopeDetail> UploadRevisionAsync(
        string token,
        string id,
        int baseRevision,
        byte[] sealedDocument,
        byte[]? sealedSignatureInfo)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(baseRevision.ToString(CultureInfo.InvariantCulture)), "base_revision");
        if (sealedSignatureInfo is { } d) form.Add(new StringContent(EnvelopeCrypto.B64(d)), "sealed_detail");
        form.Add(Blob(sealedDocument), "revision", "blob");

        var node = await SendAsync(HttpMethod.Post, $"envelopes/{id}/revisions", token, form);
        // This endpoint nests the envelope under "envelope". CreateAsync instead parses the whole
        // reply body.
        return EnvelopeDetail.From(node?["envelope"]);
    }

    /// <summary>Note a signer's view. Best-effort (never thrown).</summary>
    public async Task MarkViewedAsync(string token, string id)
    {
        // Every failure is swallowed here, including signed-out and not-found errors.
        try
        {
            await SendAsync(HttpMethod.Post, $"envelopes/{id}/viewed", token, new JsonObject());
        }
        catch
        {
            // view tracking is best-effort
        }
    }

    public Task DeclineAsync(string token, string id, byte[]? sealedReason)
    {
        var body = new JsonObject();
        if (sealedReason is { } reason) body["sealed_reason"] = EnvelopeCrypto.B64(reason);
        return SendAsync(HttpMethod.Post, $"envelopes/{id}/decline", token, body);
    }

    public Task CancelAsync(string token, string id)
        => SendAsync(HttpMethod.Post, $"envelopes/{id}/cancel", token, new JsonObject());

    public async Task<int> RemindAsync(string token, string id)
    {
        var node = await SendAsync(HttpMethod.Post, $"envelopes/{id}/remind", token, new JsonObject());
        return Json.Int(node, "reminded");
    }

    /// <summary>Signers still needing a wrap, each with its own public key.</summary>
    public async Task<List<PendingWrap>> PendingWrapsAsync(string token)
    {
        var node = await SendAsync(HttpMethod.Get, "envelopes/pending-wraps", token, null);
        var array = node?["pending"] as JsonArray ?? new JsonArray();
        return array.Select(r => new PendingWrap(
            EnvelopeId: Json.Str(r, "envelope_id") ?? "",
            SignerId: Json.Str(r, "signer_id") ?? "",
            Email: Json.Str(r, "email") ?? "",
            PublicKey: EnvelopeCrypto.UnB64(Json.Str(r, "public_key") ?? ""))).ToList();
    }

    /// <summary>Store wraps sealed by this device.</summary>
    public Task StoreWrapsAsync(string token, string id, IEnumerable<(string SignerId, byte[] Wrap)> wraps)
        => SendAsync(HttpMethod.Post, $"envelopes/{id}/wraps", token, new JsonObject
        {
            ["wraps"] = new JsonArray(wraps.Select(w => (JsonNode?)new JsonObject
            {
                ["signer_id"] = w.SignerId,
                ["wrap"] = EnvelopeCrypto.B64(w.Wrap),
            }).ToArray()),
        });

    // ── HTTP plumbing ──────────────────────────────────────────────────────

    private static ByteArrayContent Blob(byte[] data) => new(data)
    {
        Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") },
    };

    /// <summary>
    /// Paths carry no leading slash and are resolved against the base URI. The base must end in
    /// "/", or its last segment is replaced by the path.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, string token)
        => new(method, new Uri(_base, path))
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", token),
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
            },
        };

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, string token, object? body)
    {
        // Disposing the request also disposes its content, so an HttpContent passed in here cannot
        // be sent again.
        using var request = Request(method, path, token);
        // Picks the body by type. A JsonNode is serialized as JSON, an HttpContent such as a
        // multipart form is sent as is, and with no body a GET sends nothing while other methods
        // send "{}".
        request.Content = body switch
        {
            JsonNode node => new StringContent(node.ToJsonString(), Encoding.UTF8, "application/json"),
            HttpContent content => content,
            _ => method == HttpMethod.Get ? null : new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new EnvelopeApiException(L10n.Get("vault_error_offline"), 0);
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            Check((int)response.StatusCode, text);
            // An empty or whitespace body becomes an empty JsonObject, so callers can index a
            // bodiless success reply and read missing fields.
            return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
        }
    }

    private static void Check(int status, string text)
    {
        if (status is >= 200 and < 300) return;
        string? serverMessage = null;
        // The server's "message" field is used where present. A non-JSON error body, such as a
        // proxy's HTML page, leaves it null.
        try { serverMessage = Json.Str(JsonNode.Parse(text), "message"); }
        catch { /* not JSON */ }

        // 413, 422 and 429 show the server's message as it stands. Any other status gets its code
        // appended, so a 500 with no message reads as the generic text followed by " (500)".
        throw status switch
        {
            401 => new EnvelopeApiException(L10n.Get("vault_error_signedOut"), status),
            404 => new EnvelopeNotFoundException(),
            409 => new EnvelopeConflictException(serverMessage ?? L10n.Get("envelope_error_conflict")),
            413 or 422 or 429 => new EnvelopeApiException(serverMessage ?? L10n.Get("envelope_error_generic"), status),
            _ => new EnvelopeApiException((serverMessage ?? L10n.Get("envelope_error_generic")) + $" ({status})", status),
        };
    }

    /// <summary>The caller's public mailbox key and its sealed private key.</summary>
    public sealed record StoredKey(byte[] PublicKey, byte[] SealedPrivateKey);
    /// <summary>One signer of a new envelope.</summary>
    public sealed record NewSigner(string Email, string Name, int Order, string? Locale, byte[]? Wrap);

    /// <summary>One outstanding wrap: an envelope signer by email plus that address's own public key.</summary>
    public sealed record PendingWrap(string EnvelopeId, string SignerId, string Email, byte[] PublicKey);
}
