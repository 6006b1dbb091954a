// A stand-in for WelveLio's web API, for tests and local runs: mailbox keys and signing envelopes.
// Keys, wraps and metadata are kept as the base64 the client sent; revisions as opaque blobs
// numbered from 0 (the document as created). Turns and statuses are enforced the way the client
// expects: one signer at a time holds the turn (409 for anyone else), in order when sequential.

using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace WelveLio.StubApi;

public sealed class StubSigner
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public string Name { get; init; } = "";
    public int Order { get; init; }
    public string? Locale { get; init; }
    /// <summary>The envelope key wrapped to this signer's public key; null until someone seals it.</summary>
    public string? Wrap { get; set; }
    /// <summary>invited, viewed, signed or declined (SignerStatus).</summary>
    public string Status { get; set; } = "invited";
}

public sealed record StubEvent(string Type, string? SignerId, string? SealedDetail, DateTimeOffset CreatedAt);

public sealed class StubEnvelope
{
    public required string Id { get; init; }
    public required int InitiatorId { get; init; }
    public bool Sequential { get; init; }
    public string SealedMetadata { get; init; } = "";
    public string? TitlePlain { get; init; }
    public string InitiatorWrap { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset? CompletedAt { get; set; }
    /// <summary>sent, completed, declined or cancelled (EnvelopeStatus); expired is worked out on reading.</summary>
    public string Status { get; set; } = "sent";
    public List<StubSigner> Signers { get; } = [];
    public List<(byte[] Blob, string? SignerId)> Revisions { get; } = [];
    public List<StubEvent> Events { get; } = [];
    /// <summary>Who holds the turn, until when.</summary>
    public (string SignerId, DateTimeOffset Until)? Turn { get; set; }

    public string StatusNow => Status == "sent" && ExpiresAt < DateTimeOffset.UtcNow ? "expired" : Status;
    /// <summary>Signers who still have to act; when sequential, only those of the lowest order left.</summary>
    public IEnumerable<StubSigner> Due
    {
        get
        {
            var open = Signers.Where(s => s.Status is "invited" or "viewed").ToList();
            return Sequential && open.Count > 0 ? open.Where(s => s.Order == open.Min(o => o.Order)) : open;
        }
    }
}

public sealed partial class StubState
{
    /// <summary>Published mailbox keys by account: public key and sealed private key, base64.</summary>
    private readonly Dictionary<int, (string PublicKey, string SealedPrivateKey)> _mailboxKeys = new();
    private readonly Dictionary<string, StubEnvelope> _envelopes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Runs <paramref name="work"/> on the keys and envelopes under the state's lock.</summary>
    public T Envelopes<T>(Func<Dictionary<int, (string PublicKey, string SealedPrivateKey)>, Dictionary<string, StubEnvelope>, T> work)
    {
        lock (_gate) return work(_mailboxKeys, _envelopes);
    }

    /// <summary>The account's published public key by email, or null.</summary>
    internal string? PublicKeyFor(string email)
    {
        lock (_gate)
            return _users.Values.FirstOrDefault(u => u.Email == NormalizeEmail(email)) is { } u && _mailboxKeys.TryGetValue(u.Id, out var k) ? k.PublicKey : null;
    }

    internal StubUser? FindUserById(int id)
    {
        lock (_gate) return _users.GetValueOrDefault(id);
    }
}

internal static class EnvelopeRoutes
{
    /// <summary>How long a claimed turn is held for its signer.</summary>
    public static readonly TimeSpan TurnLease = TimeSpan.FromMinutes(15);

    public static void Map(RouteGroupBuilder api, StubState state)
    {
        // GET keys/me -> {key{public_key, sealed_private_key} or null}
        api.MapGet("keys/me", (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            return state.Envelopes((keys, _) => Results.Ok(new
            {
                key = keys.TryGetValue(user.Id, out var k) ? new { public_key = k.PublicKey, sealed_private_key = k.SealedPrivateKey } : null,
            }));
        });

        // PUT keys/me {public_key, sealed_private_key} -> 204
        api.MapPut("keys/me", async (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            var body = await Api.ReadObjectAsync(request);
            if (body is not { } b || Api.Text(b, "public_key") is not { Length: > 0 } pub || Api.Text(b, "sealed_private_key") is not { Length: > 0 } priv)
                return Api.Error(StatusCodes.Status422UnprocessableEntity, "Send public_key and sealed_private_key.");
            return state.Envelopes((keys, _) => { keys[user.Id] = (pub, priv); return Results.NoContent(); });
        });

        // POST keys/lookup {emails[]} -> {keys{email: public_key}} for the addresses that have one
        api.MapPost("keys/lookup", async (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is null) return error;
            var body = await Api.ReadObjectAsync(request);
            var emails = body is { } b && b.TryGetProperty("emails", out var e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => StubState.NormalizeEmail(x.GetString()!)).ToList() : [];
            var found = new Dictionary<string, string>();
            foreach (var email in emails.Distinct())
                if (state.PublicKeyFor(email) is { } key) found[email] = key;
            return Results.Ok(new { keys = found });
        });

        // GET envelopes?box=incoming|outgoing -> {envelopes[summary]}
        api.MapGet("envelopes", (HttpRequest request, string? box) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            if (box is not ("incoming" or "outgoing")) return Api.Error(StatusCodes.Status400BadRequest, "box is incoming or outgoing.");
            return state.Envelopes((_, envelopes) => Results.Ok(new
            {
                envelopes = envelopes.Values
                    .Where(v => box == "outgoing" ? v.InitiatorId == user.Id : MySigner(v, user) is not null)
                    .OrderByDescending(v => v.CreatedAt).Select(v => Summary(state, v, user)).ToList(),
            }));
        });

        // GET envelopes/pending-wraps -> {pending[{envelope_id, signer_id, email, public_key}]}: signers
        // without a wrap whose address now has a key, on envelopes the caller holds a wrap for.
        api.MapGet("envelopes/pending-wraps", (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            var pending = state.Envelopes((_, envelopes) => envelopes.Values.Where(v => MyWrap(v, user) is not null)
                .SelectMany(v => v.Signers.Where(s => s.Wrap is null).Select(s => (v.Id, Signer: s, Key: state.PublicKeyFor(s.Email))))
                .Where(p => p.Key is not null)
                .Select(p => new { envelope_id = p.Id, signer_id = p.Signer.Id, email = p.Signer.Email, public_key = p.Key }).ToList());
            return Results.Ok(new { pending });
        });

        // GET envelopes/{id} -> detail
        api.MapGet("envelopes/{id}", (HttpRequest request, string id) =>
            WithEnvelope(request, state, id, (user, v) => Results.Ok(Detail(state, v, user))));

        // POST envelopes (multipart: id, order_mode, locale, sealed_metadata, expires_in_days, initiator_wrap,
        // send, title_plain?, signers[i][email|name|order|locale|wrap], revision file) -> 201 detail
        api.MapPost("envelopes", async (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            if (!request.HasFormContentType) return Api.Error(StatusCodes.Status415UnsupportedMediaType, "Send multipart/form-data.");
            var form = await request.ReadFormAsync();
            string? Field(string name) => form.TryGetValue(name, out var value) && value.ToString().Length > 0 ? value.ToString() : null;
            if (Field("id") is not { } id || Field("sealed_metadata") is not { } metadata || Field("initiator_wrap") is not { } wrap
                || form.Files.GetFile("revision") is not { } file || Field("signers[0][email]") is null)
                return Api.Error(StatusCodes.Status422UnprocessableEntity, "Send id, sealed_metadata, initiator_wrap, signers and the revision.");
            var envelope = new StubEnvelope
            {
                Id = id.ToLowerInvariant(), InitiatorId = user.Id, Sequential = Field("order_mode") == "sequential",
                SealedMetadata = metadata, TitlePlain = Field("title_plain"), InitiatorWrap = wrap,
                ExpiresAt = DateTimeOffset.UtcNow.AddDays(int.TryParse(Field("expires_in_days"), out var days) && days > 0 ? days : 30),
            };
            for (var i = 0; Field($"signers[{i}][email]") is { } email; i++)
                envelope.Signers.Add(new StubSigner
                {
                    Id = Guid.NewGuid().ToString(), Email = StubState.NormalizeEmail(email), Name = Field($"signers[{i}][name]") ?? "",
                    Order = int.TryParse(Field($"signers[{i}][order]"), out var order) ? order : 1,
                    Locale = Field($"signers[{i}][locale]"), Wrap = Field($"signers[{i}][wrap]"),
                });
            envelope.Revisions.Add((await ReadAllAsync(file), null));
            envelope.Events.Add(new StubEvent("created", null, null, DateTimeOffset.UtcNow));
            return state.Envelopes((_, envelopes) =>
            {
                if (!envelopes.TryAdd(envelope.Id, envelope)) return Api.Error(StatusCodes.Status409Conflict, "That envelope id is taken.");
                return Results.Json(Detail(state, envelope, user), statusCode: 201);
            });
        }).WithMetadata(new RequestSizeLimitAttribute(VaultRoutes.MaxObjectBytes + 1024 * 1024));

        // GET envelopes/{id}/revisions/{n} -> the sealed revision
        api.MapGet("envelopes/{id}/revisions/{n:int}", (HttpRequest request, string id, int n) =>
            WithEnvelope(request, state, id, (_, v) => n >= 0 && n < v.Revisions.Count
                ? Results.Bytes(v.Revisions[n].Blob, "application/octet-stream")
                : Api.Error(StatusCodes.Status404NotFound, "No such revision.")));

        // POST envelopes/{id}/turn -> {turn{signer_id, base_revision}}; 409 when it is not the caller's turn
        api.MapPost("envelopes/{id}/turn", (HttpRequest request, string id) =>
            WithEnvelope(request, state, id, (user, v) =>
            {
                if (MySigner(v, user) is not { } me) return Api.Error(StatusCodes.Status403Forbidden, "You are not a signer of this envelope.");
                if (Closed(v) is { } closed) return closed;
                if (v.Turn is { } held && held.SignerId != me.Id && held.Until > DateTimeOffset.UtcNow)
                    return Api.Error(StatusCodes.Status409Conflict, "Another signer is signing right now.");
                if (!v.Due.Contains(me)) return Api.Error(StatusCodes.Status409Conflict, "It is not your turn.");
                v.Turn = (me.Id, DateTimeOffset.UtcNow + TurnLease);
                return Results.Ok(new { turn = new { signer_id = me.Id, base_revision = v.Revisions.Count - 1 } });
            }));

        // POST envelopes/{id}/revisions (multipart: base_revision, sealed_detail?, revision file) -> {envelope}
        api.MapPost("envelopes/{id}/revisions", async (HttpRequest request, string id) =>
        {
            if (!request.HasFormContentType) return Api.Error(StatusCodes.Status415UnsupportedMediaType, "Send multipart/form-data.");
            var form = await request.ReadFormAsync();
            if (form.Files.GetFile("revision") is not { } file || !int.TryParse(form["base_revision"].ToString(), out var baseRevision))
                return Api.Error(StatusCodes.Status422UnprocessableEntity, "Send base_revision and the revision.");
            var blob = await ReadAllAsync(file);
            var detail = form["sealed_detail"].ToString();
            return WithEnvelope(request, state, id, (user, v) =>
            {
                if (MySigner(v, user) is not { } me) return Api.Error(StatusCodes.Status403Forbidden, "You are not a signer of this envelope.");
                if (Closed(v) is { } closed) return closed;
                if (v.Turn?.SignerId != me.Id) return Api.Error(StatusCodes.Status409Conflict, "Claim the turn first.");
                if (baseRevision != v.Revisions.Count - 1) return Api.Error(StatusCodes.Status409Conflict, "The document changed since.");
                v.Revisions.Add((blob, me.Id));
                me.Status = "signed";
                v.Turn = null;
                v.Events.Add(new StubEvent("signed", me.Id, detail.Length > 0 ? detail : null, DateTimeOffset.UtcNow));
                if (v.Signers.All(s => s.Status == "signed")) { v.Status = "completed"; v.CompletedAt = DateTimeOffset.UtcNow; }
                return Results.Ok(new { envelope = Detail(state, v, user) });
            });
        }).WithMetadata(new RequestSizeLimitAttribute(VaultRoutes.MaxObjectBytes + 1024 * 1024));

        // POST envelopes/{id}/viewed -> 204; an invited signer becomes viewed.
        api.MapPost("envelopes/{id}/viewed", (HttpRequest request, string id) =>
            WithEnvelope(request, state, id, (user, v) =>
            {
                if (MySigner(v, user) is { Status: "invited" } me)
                {
                    me.Status = "viewed";
                    v.Events.Add(new StubEvent("viewed", me.Id, null, DateTimeOffset.UtcNow));
                }
                return Results.NoContent();
            }));

        // POST envelopes/{id}/decline {sealed_reason?} -> 204; the envelope ends as declined.
        api.MapPost("envelopes/{id}/decline", async (HttpRequest request, string id) =>
        {
            var reason = await Api.ReadObjectAsync(request) is { } b ? Api.Text(b, "sealed_reason") : null;
            return WithEnvelope(request, state, id, (user, v) =>
            {
                if (MySigner(v, user) is not { } me) return Api.Error(StatusCodes.Status403Forbidden, "You are not a signer of this envelope.");
                if (Closed(v) is { } closed) return closed;
                if (me.Status == "signed") return Api.Error(StatusCodes.Status409Conflict, "You have already signed.");
                me.Status = "declined";
                v.Status = "declined";
                v.Turn = null;
                v.Events.Add(new StubEvent("declined", me.Id, reason, DateTimeOffset.UtcNow));
                return Results.NoContent();
            });
        });

        // POST envelopes/{id}/cancel -> 204; the initiator ends an open envelope.
        api.MapPost("envelopes/{id}/cancel", (HttpRequest request, string id) =>
            WithEnvelope(request, state, id, (user, v) =>
            {
                if (v.InitiatorId != user.Id) return Api.Error(StatusCodes.Status403Forbidden, "Only the sender can cancel.");
                if (Closed(v) is { } closed) return closed;
                v.Status = "cancelled";
                v.Turn = null;
                v.Events.Add(new StubEvent("cancelled", null, null, DateTimeOffset.UtcNow));
                return Results.NoContent();
            }));

        // POST envelopes/{id}/remind -> {reminded}: how many signers who can act now were reminded.
        api.MapPost("envelopes/{id}/remind", (HttpRequest request, string id) =>
            WithEnvelope(request, state, id, (user, v) =>
            {
                if (v.InitiatorId != user.Id) return Api.Error(StatusCodes.Status403Forbidden, "Only the sender can remind.");
                if (Closed(v) is { } closed) return closed;
                var due = v.Due.ToList();
                foreach (var s in due) Console.WriteLine($"[mail] to {s.Email}: a reminder to sign envelope {v.Id}");
                v.Events.Add(new StubEvent("reminded", null, null, DateTimeOffset.UtcNow));
                return Results.Ok(new { reminded = due.Count });
            }));

        // POST envelopes/{id}/wraps {wraps[{signer_id, wrap}]} -> 204; a party to the envelope fills missing wraps.
        api.MapPost("envelopes/{id}/wraps", async (HttpRequest request, string id) =>
        {
            var body = await Api.ReadObjectAsync(request);
            var wraps = body is { } b && b.TryGetProperty("wraps", out var w) && w.ValueKind == JsonValueKind.Array
                ? w.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object)
                    .Select(x => (SignerId: Api.Text(x, "signer_id"), Wrap: Api.Text(x, "wrap"))).ToList() : [];
            return WithEnvelope(request, state, id, (user, v) =>
            {
                foreach (var (signerId, wrap) in wraps)
                    if (v.Signers.FirstOrDefault(s => s.Id == signerId) is { Wrap: null } signer && wrap is { Length: > 0 })
                        signer.Wrap = wrap;
                return Results.NoContent();
            });
        });
    }

    /// <summary>Authenticates, finds the envelope the caller is a party to (404 otherwise) and runs
    /// <paramref name="work"/> on it under the state's lock.</summary>
    private static IResult WithEnvelope(HttpRequest request, StubState state, string id, Func<StubUser, StubEnvelope, IResult> work)
    {
        if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
        return state.Envelopes((_, envelopes) =>
            envelopes.TryGetValue(id, out var v) && (v.InitiatorId == user.Id || MySigner(v, user) is not null)
                ? work(user, v)
                : Api.Error(StatusCodes.Status404NotFound, "No such envelope."));
    }

    /// <summary>409 once the envelope is no longer open for signing.</summary>
    private static IResult? Closed(StubEnvelope v) =>
        v.StatusNow == "sent" ? null : Api.Error(StatusCodes.Status409Conflict, $"This envelope is {v.StatusNow}.");

    private static StubSigner? MySigner(StubEnvelope v, StubUser user) => v.Signers.FirstOrDefault(s => s.Email == user.Email);

    private static string? MyWrap(StubEnvelope v, StubUser user) =>
        MySigner(v, user)?.Wrap ?? (v.InitiatorId == user.Id ? v.InitiatorWrap : null);

    private static async Task<byte[]> ReadAllAsync(IFormFile file)
    {
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static object Initiator(StubState state, StubEnvelope v) =>
        state.FindUserById(v.InitiatorId) is { } u
            ? new { name = $"{u.FirstName} {u.LastName}".Trim(), email = u.Email }
            : new { name = "", email = "" };

    private static object Signer(StubSigner s) =>
        new { id = s.Id, email = s.Email, name = s.Name, order = s.Order, status = s.Status, key_pending = s.Wrap is null };

    private static object Summary(StubState state, StubEnvelope v, StubUser user) => new
    {
        id = v.Id, status = v.StatusNow, role = v.InitiatorId == user.Id ? "initiator" : "signer",
        initiator = Initiator(state, v), title_plain = v.TitlePlain, signers = v.Signers.Select(Signer).ToList(),
        sent_at = v.CreatedAt, completed_at = v.CompletedAt, created_at = v.CreatedAt,
    };

    private static object Detail(StubState state, StubEnvelope v, StubUser user) => new
    {
        id = v.Id, status = v.StatusNow, role = v.InitiatorId == user.Id ? "initiator" : "signer",
        initiator = Initiator(state, v), sealed_metadata = v.SealedMetadata, signers = v.Signers.Select(Signer).ToList(),
        expires_at = v.ExpiresAt, my_signer_id = MySigner(v, user)?.Id, my_wrap = MyWrap(v, user),
        latest_revision = v.Revisions.Count - 1,
        revisions = v.Revisions.Select((r, i) => new { number = i, signer_id = r.SignerId }).ToList(),
        turn = v.Turn is { } t && t.Until > DateTimeOffset.UtcNow ? new { signer_id = t.SignerId, base_revision = v.Revisions.Count - 1 } : null,
        events = v.Events.Select(e => new { type = e.Type, signer_id = e.SignerId, sealed_detail = e.SealedDetail, created_at = e.CreatedAt }).ToList(),
    };
}
