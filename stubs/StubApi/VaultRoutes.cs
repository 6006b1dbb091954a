// A stand-in for WelveLio's web API, for tests and local runs: the encrypted vault. Per account it
// keeps the key wraps, the sealed objects and the sealed manifest; the manifest is compare-and-swap
// on its version. Nothing here can read what it keeps.

using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace WelveLio.StubApi;

/// <summary>One account's vault.</summary>
public sealed class StubVault
{
    /// <summary>Key wraps by method ("recovery"): the wrapped key and its params, as sent.</summary>
    public Dictionary<string, (string WrappedKey, JsonElement? Params)> Wraps { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, byte[]> Objects { get; } = new(StringComparer.Ordinal);
    /// <summary>The sealed manifest (base64), null until the first PUT; Version starts at 0.</summary>
    public string? Manifest { get; set; }
    public int Version { get; set; }
}

public sealed partial class StubState
{
    private readonly Dictionary<int, StubVault> _vaults = new();

    /// <summary>Runs <paramref name="work"/> on the account's vault (made when missing) under the state's lock.</summary>
    public T Vault<T>(int userId, Func<StubVault, T> work)
    {
        lock (_gate) return work(_vaults.TryGetValue(userId, out var v) ? v : _vaults[userId] = new StubVault());
    }
}

internal static class VaultRoutes
{
    /// <summary>The client's 50 MB per file, sealed.</summary>
    public const int MaxObjectBytes = 50 * 1024 * 1024 + 28;

    public static void Map(RouteGroupBuilder api, StubState state)
    {
        // GET vault -> {enabled, bytes, objects, manifest{ciphertext, version} or null}
        api.MapGet("vault", (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            return state.Vault(user.Id, v => Results.Ok(new
            {
                enabled = v.Wraps.Count > 0,
                bytes = v.Objects.Values.Sum(o => (long)o.Length),
                objects = v.Objects.Count,
                manifest = v.Manifest is null ? null : new { ciphertext = v.Manifest, version = v.Version },
            }));
        });

        // GET vault/key-wraps -> {wraps[{method, wrapped_key, params}]}
        api.MapGet("vault/key-wraps", (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            return state.Vault(user.Id, v => Results.Ok(new
            {
                wraps = v.Wraps.Select(w => new { method = w.Key, wrapped_key = w.Value.WrappedKey, @params = w.Value.Params }).ToList(),
            }));
        });

        // PUT vault/key-wraps/{method} {wrapped_key, params} -> 204; the vault is enabled from then on.
        api.MapPut("vault/key-wraps/{method}", async (HttpRequest request, string method) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            var body = await Api.ReadObjectAsync(request);
            if (body is not { } b || Api.Text(b, "wrapped_key") is not { Length: > 0 } wrapped)
                return Api.Error(StatusCodes.Status422UnprocessableEntity, "Send the wrapped key.");
            JsonElement? parameters = b.TryGetProperty("params", out var p) ? p.Clone() : null;
            return state.Vault(user.Id, v => { v.Wraps[method] = (wrapped, parameters); return Results.NoContent(); });
        });

        // POST vault/reset -> 204; wraps, objects and manifest are gone.
        api.MapPost("vault/reset", (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            return state.Vault(user.Id, v =>
            {
                v.Wraps.Clear(); v.Objects.Clear(); v.Manifest = null; v.Version = 0;
                return Results.NoContent();
            });
        });

        // POST vault/objects (the sealed bytes) -> 201 {id}; 413 over the limit.
        api.MapPost("vault/objects", async (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            if (buffer.Length > MaxObjectBytes) return Api.Error(StatusCodes.Status413PayloadTooLarge, "That file is over 50 MB.");
            var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            return state.Vault(user.Id, v => { v.Objects[id] = buffer.ToArray(); return Results.Json(new { id }, statusCode: 201); });
        }).WithMetadata(new RequestSizeLimitAttribute(MaxObjectBytes + 1));

        // GET vault/objects/{id} -> the sealed bytes; 404.
        api.MapGet("vault/objects/{id}", (HttpRequest request, string id) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            return state.Vault(user.Id, v => v.Objects.TryGetValue(id, out var data)
                ? Results.Bytes(data, "application/octet-stream")
                : Api.Error(StatusCodes.Status404NotFound, "No such object."));
        });

        // DELETE vault/objects/{id} -> 204; 404.
        api.MapDelete("vault/objects/{id}", (HttpRequest request, string id) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            return state.Vault(user.Id, v => v.Objects.Remove(id)
                ? Results.NoContent()
                : Api.Error(StatusCodes.Status404NotFound, "No such object."));
        });

        // PUT vault/manifest {ciphertext, base_version} -> 200 {version}; 409 {message, version} when
        // base_version is not the stored version.
        api.MapPut("vault/manifest", async (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            var body = await Api.ReadObjectAsync(request);
            if (body is not { } b || Api.Text(b, "ciphertext") is not { Length: > 0 } ciphertext
                || !b.TryGetProperty("base_version", out var bv) || !bv.TryGetInt32(out var baseVersion))
                return Api.Error(StatusCodes.Status422UnprocessableEntity, "Send the ciphertext and base_version.");
            return state.Vault(user.Id, v =>
            {
                if (baseVersion != v.Version)
                    return Results.Json(new { message = "The manifest changed on another device.", version = v.Version }, statusCode: 409);
                v.Manifest = ciphertext;
                return Results.Ok(new { version = ++v.Version });
            });
        });
    }
}
