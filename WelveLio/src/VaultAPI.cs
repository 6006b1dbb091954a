using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelveLio;

/// <summary>The vault endpoints: the state, the key wraps, the sealed objects and the sealed
/// manifest. Everything that leaves here is already encrypted; the server only counts bytes.</summary>
internal sealed class VaultAPI
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };

    public sealed record ManifestState(
        [property: JsonPropertyName("ciphertext")] string Ciphertext,
        [property: JsonPropertyName("version")] int Version);

    public sealed record State(
        [property: JsonPropertyName("enabled")] bool Enabled,
        [property: JsonPropertyName("bytes")] int Bytes,
        [property: JsonPropertyName("objects")] int Objects,
        [property: JsonPropertyName("manifest")] ManifestState? Manifest);

    public sealed record KeyWrap(
        [property: JsonPropertyName("method")] string Method,
        [property: JsonPropertyName("wrapped_key")] string WrappedKey,
        [property: JsonPropertyName("params")] Dictionary<string, JsonElement>? Params);

    private sealed record WrapList([property: JsonPropertyName("wraps")] List<KeyWrap>? Wraps);

    /// <summary>GET vault: {enabled, bytes, objects, manifest{ciphertext, version} or null}.</summary>
    public async Task<State> GetState(string token) =>
        await Json<State>(await Send(HttpMethod.Get, "vault", token, null));

    /// <summary>GET vault/key-wraps: {wraps[{method, wrapped_key, params}]}.</summary>
    public async Task<List<KeyWrap>> KeyWraps(string token) =>
        (await Json<WrapList>(await Send(HttpMethod.Get, "vault/key-wraps", token, null))).Wraps ?? [];

    /// <summary>PUT vault/key-wraps/recovery {wrapped_key, params}: the recovery code's wrap.</summary>
    public async Task StoreKeyWrap(string token, string wrappedKey, Dictionary<string, object?> parameters) =>
        (await Send(HttpMethod.Put, "vault/key-wraps/recovery", token,
            JsonContent.Create(new { wrapped_key = wrappedKey, @params = parameters }))).Dispose();

    /// <summary>POST vault/reset: the wraps, objects and manifest are gone.</summary>
    public async Task Reset(string token) =>
        (await Send(HttpMethod.Post, "vault/reset", token, null)).Dispose();

    /// <summary>POST vault/objects with the sealed bytes: 201 {id}.</summary>
    public async Task<string> Upload(string token, byte[] sealedData)
    {
        var content = new ByteArrayContent(sealedData);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var body = await Json<JsonElement>(await Send(HttpMethod.Post, "vault/objects", token, content));
        return body.GetProperty("id").GetString() ?? throw new InvalidOperationException(L10n.Get("vault_error_server"));
    }

    public async Task<byte[]> Download(string token, string objectId)
    {
        using var response = await Send(HttpMethod.Get, "vault/objects/" + Uri.EscapeDataString(objectId), token, null);
        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task DeleteObject(string token, string objectId) =>
        (await Send(HttpMethod.Delete, "vault/objects/" + Uri.EscapeDataString(objectId), token, null)).Dispose();

    /// <summary>PUT vault/manifest {ciphertext, base_version}: compare-and-swap on the version.
    /// Returns the new version; 409 {version} means another writer got there first.</summary>
    public async Task<int> PutManifest(string token, byte[] sealedManifest, int baseVersion)
    {
        var body = await Json<JsonElement>(await Send(HttpMethod.Put, "vault/manifest", token,
            JsonContent.Create(new { ciphertext = Convert.ToBase64String(sealedManifest), base_version = baseVersion })));
        return body.GetProperty("version").GetInt32();
    }

    private static async Task<T> Json<T>(HttpResponseMessage response)
    {
        using (response)
            return await response.Content.ReadFromJsonAsync<T>() ?? throw new InvalidOperationException(L10n.Get("vault_error_server"));
    }

    /// <summary>Sends one request; any status outside 2xx is thrown, with the server's message
    /// where it sent one.</summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, string token, HttpContent? content)
    {
        using var req = new HttpRequestMessage(method, Brand.ApiBaseUrl + path) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try { response = await _http.SendAsync(req); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { throw new InvalidOperationException(L10n.Get("vault_error_offline"), e); }
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            JsonElement body = default;
            try { body = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync()); } catch { }
            string? Field(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) ? v.ToString() : null;
            throw (int)response.StatusCode switch
            {
                401 => new InvalidOperationException(L10n.Get("vault_error_signedOut")),
                409 => new VaultConflictException(int.TryParse(Field("version"), out var v) ? v : 0),
                _ => new InvalidOperationException(Field("message") ?? L10n.Get("vault_error_server")),
            };
        }
    }
}

/// <summary>The manifest moved on the server; <see cref="Version"/> is where it stands now.</summary>
public sealed class VaultConflictException : Exception
{
    public int Version { get; }
    public VaultConflictException(int version) : base(L10n.Get("vault_error_conflict")) { Version = version; }
}
