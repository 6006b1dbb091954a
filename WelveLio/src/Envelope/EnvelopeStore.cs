using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelveLio.Pdf;

namespace WelveLio.Envelope;

/// <summary>
/// Everything the envelope screen needs, and the only place that crypto meets
/// the network. The envelope key exists in memory only; the server gets it
/// wrapped to the account key, never in clear.
/// </summary>
public sealed class EnvelopeStore
{
    private readonly Func<string?> _token;
    private readonly Func<byte[]?> _masterKey;
    private readonly EnvelopeApi _api;
    private EnvelopeCrypto.AccountKey? _account;
    private readonly ConcurrentDictionary<string, byte[]> _keys = new();

    public EnvelopeStore(Func<string?> token, Func<byte[]?> masterKey, EnvelopeApi? api = null)
    {
        _token = token;
        _masterKey = masterKey;
        _api = api ?? new EnvelopeApi();
    }

    public ConcurrentDictionary<string, string> Titles { get; } = new();

    private string RequireToken() =>
        _token() is { Length: > 0 } t ? t : throw EnvelopeStoreException.SignedOut();

    /// <summary>Drops everything that lets the screen read envelopes: the page
    /// is back to sealed until the vault opens again.</summary>
    public void Forget()
    {
        _account = null;
        _keys.Clear();
        // Titles are cleared too, since many of them came out of sealed headers.
        Titles.Clear();
    }

    // ---- reading ---------------------------------------------------------

    public async Task<Dictionary<EnvelopeBox, List<EnvelopeSummary>>> ListsAsync()
    {
        var token = RequireToken();
        var lists = new Dictionary<EnvelopeBox, List<EnvelopeSummary>>();
        foreach (EnvelopeBox box in Enum.GetValues<EnvelopeBox>())
            lists[box] = await _api.ListAsync(token, box);

        // Server-sent titles first, so a sealed sender's rows show a name at
        // all; the sealed headers below only fill in the rows still missing one.
        var all = lists.Values.SelectMany(l => l).ToList();
        foreach (var summary in all)
            if (summary.TitlePlain is { } plain) Titles.TryAdd(summary.Id, plain);

        if (await TryAccountKeyAsync())
        {
            // An older envelope still reads its title out of the sealed header.
            foreach (var summary in all)
                if (!Titles.ContainsKey(summary.Id))
                {
                    try
                    {
                        var detail = await _api.DetailAsync(token, summary.Id);
                        Titles[summary.Id] = Metadata(detail.SealedMetadata, EnvelopeKey(detail)).Title;
                    }
                    catch { }
                }
            await FulfilPendingWrapsAsync();
        }
        // Without a master key the account key does not exist yet; creating it
        // here would strand whatever was sealed to the old one.
        return lists;
    }

    private async Task<bool> TryAccountKeyAsync()
    {
        try { await EnsureAccountKeyAsync(create: false); return true; }
        catch { return false; }
    }

    public async Task<EnvelopeCrypto.AccountKey> EnsureAccountKeyAsync(bool create = true)
    {
        if (_account is { } held) return held;
        var token = RequireToken();
        var master = _masterKey() ?? throw EnvelopeStoreException.VaultLocked();
        var mine = await _api.MyKeyAsync(token);
        if (mine is not null)
            return _account = EnvelopeCrypto.AccountKey.Open(mine.SealedPrivateKey, master, mine.PublicKey);
        // With create off, a missing server key counts as a locked vault, so TryAccountKeyAsync
        // reports false instead of generating one.
        if (!create) throw EnvelopeStoreException.VaultLocked();
        var key = EnvelopeCrypto.AccountKey.Generate();
        // The key is stored on the server before it is cached, so a failed store leaves nothing
        // cached.
        await _api.StoreMyKeyAsync(token, key.PublicKey, key.Sealed(master));
        return _account = key;
    }

    private byte[] EnvelopeKey(EnvelopeDetail detail)
    {
        if (_keys.TryGetValue(detail.Id, out var key)) return key;
        var account = _account ?? throw EnvelopeStoreException.VaultLocked();
        var wrap = EnvelopeCrypto.UnB64(detail.MyWrap ?? throw EnvelopeStoreException.NotShared());
        // Unwrapped keys are cached per envelope id until Forget. The same id passed here must
        // have been passed to Wrap.
        return _keys[detail.Id] = EnvelopeCrypto.Unwrap(wrap, account, detail.Id);
    }

    private static EnvelopeMetadata Metadata(string sealed_, byte[] key) =>
        EnvelopeMetadata.Parse(System.Text.Encoding.UTF8.GetString(
            EnvelopeCrypto.Open(EnvelopeCrypto.UnB64(sealed_), key)));

    // ---- sealing for signers the server could not reach -------------------

    /// <summary>
    /// Every wrap the server holds waiting: the envelope key is wrapped here to
    /// each waiting signer's public key and handed back. Safe without the key
    /// held: an envelope whose key cannot be opened is skipped.
    /// </summary>
    public async Task FulfilPendingWrapsAsync()
    {
        if (_token() is not { Length: > 0 } token || !await TryAccountKeyAsync()) return;
        List<EnvelopeApi.PendingWrap> pending;
        try { pending = await _api.PendingWrapsAsync(token); }
        catch { return; }   // best-effort: a retry happens on the next read
        // Grouped so each envelope's detail is fetched and its key unwrapped once. A signer whose
        // public key fails to wrap is skipped without losing the others in the group.
        foreach (var group in pending.GroupBy(p => p.EnvelopeId))
        {
            byte[] key;
            try { key = EnvelopeKey(await _api.DetailAsync(token, group.Key)); }
            catch { continue; }
            var wraps = new List<(string SignerId, byte[] Wrap)>();
            foreach (var p in group)
            {
                try { wraps.Add((p.SignerId, EnvelopeCrypto.Wrap(key, p.PublicKey, group.Key))); }
                catch { }
            }
            // Only the wraps that succeeded are uploaded. Any failure is left for the next pass.
            if (wraps.Count > 0) try { await _api.StoreWrapsAsync(token, group.Key, wraps); } catch { }
        }
    }

    // ---- sealing (the sender) ---------------------------------------------

    public sealed record DraftSigner(string Name, string Email, int Order, int Page, StampRect Rect)
        { public string Id { get; init; } = Guid.NewGuid().ToString().ToLowerInvariant(); }

    public sealed record Draft(
        string SourcePath, string FileName, string Title, string? Message,
        IReadOnlyList<DraftSigner> Signers, bool Sequential, int ExpiresInDays,
        bool ShowTitleInEmail, string Locale);

    /// <summary>Creates the envelope and returns its id and share link.</summary>
    public async Task<(string Id, string Link)> CreateAsync(Draft draft)
    {
        var token = RequireToken();
        var account = await EnsureAccountKeyAsync();

        var original = await File.ReadAllBytesAsync(draft.SourcePath);
        // Fields are numbered from 1 in draft order. The same names go into the metadata, where a
        // signer later finds their field through SignerFor.
        var named = draft.Signers.Select((s, i) => (s, Field: $"WelveLio.Signer.{i + 1}")).ToList();
        var prepared = PadesSigner.PrepareFields(original,
            named.Select(n => new EnvelopeField(n.Field, n.s.Page, n.s.Rect)).ToList());

        int pages;
        // An unreadable page count falls back to 1 and does not stop the envelope.
        try { pages = new PdfReader(original).PageRefs().Count; } catch { pages = 1; }

        var id = Guid.NewGuid().ToString().ToLowerInvariant();
        var key = EnvelopeCrypto.NewEnvelopeKey();
        var metadata = new EnvelopeMetadata(
            draft.Title.Trim(),
            string.IsNullOrWhiteSpace(draft.Message) ? null : draft.Message.Trim(),
            draft.FileName, pages,
            named.Select(n => new EnvelopeMetadata.Signer(
                n.s.Id, n.s.Name.Trim(), n.s.Email.Trim().ToLowerInvariant(),
                draft.Sequential ? n.s.Order : 1, n.Field, n.s.Page,
                new[] { n.s.Rect.MinX, n.s.Rect.MinY, n.s.Rect.MaxX, n.s.Rect.MaxY })).ToList());

        // Emails are trimmed and lower-cased first, so the lookup keys and the metadata agree.
        var publicKeys = await _api.LookupKeysAsync(token, metadata.Signers.Select(s => s.Email));
        var signers = metadata.Signers.Select(s => new EnvelopeApi.NewSigner(
            s.Email, s.Name, s.Order, draft.Locale,
            publicKeys.TryGetValue(s.Email, out var pk) ? EnvelopeCrypto.Wrap(key, pk, id) : null)).ToList();

        await _api.CreateAsync(token, id,
            mode: draft.Sequential ? "sequential" : "any",
            locale: draft.Locale,
            sealedMetadata: EnvelopeCrypto.Seal(System.Text.Encoding.UTF8.GetBytes(metadata.ToJson()), key),
            // The one copy the server may keep in clear, and only on the
            // sender's say-so: a sealed inbox can then still say which
            // contract a row is. The body and the file stay sealed.
            title: draft.ShowTitleInEmail ? metadata.Title : null,
            expiresInDays: draft.ExpiresInDays,
            myWrap: EnvelopeCrypto.Wrap(key, account.PublicKey, id),
            signers: signers,
            document: EnvelopeCrypto.Seal(prepared, key));
        // Cached only after the server accepted the envelope, so the share link below can be built
        // from it.
        _keys[id] = key;
        Titles[id] = metadata.Title;
        return (id, ShareLink(id) ?? "");
    }

    // ---- reading one envelope ---------------------------------------------

    public sealed record Opened(
        EnvelopeDetail Detail, EnvelopeMetadata Metadata, string FilePath,
        IReadOnlyList<VerifiedSignature> Signatures,
        IReadOnlyList<(string Expected, string Found)> Mismatches);

    /// <summary>
    /// Decrypts every revision, checks that each extends the previous (so the
    /// server cannot serve a subset that still verifies), verifies all
    /// signatures offline and matches the newest signatures against the signed
    /// rows. <paramref name="linkKey"/> is the envelope key from a share link's
    /// fragment: it opens an envelope whose wrap never reached the server, and
    /// leaves the account's wrap behind so later reads open it normally.
    /// </summary>
    public async Task<Opened> OpenAsync(string id, byte[]? linkKey = null)
    {
        var token = RequireToken();
        var account = await EnsureAccountKeyAsync();
        var detail = await _api.DetailAsync(token, id);
        byte[] key;
        // The link key is used only when the server holds no wrap for this account and the caller
        // is a signer. The key is cached first, so this session can read the envelope even if
        // storing the wrap fails.
        if (linkKey is not null && detail.MyWrap is null && detail.MySignerId is { } signerId)
        {
            // A corrupted or mistyped link key fails to open the metadata here, before it is cached
            // or wrapped for this account.
            Metadata(detail.SealedMetadata, linkKey);
            _keys[id] = linkKey;
            try { await _api.StoreWrapsAsync(token, id, new[] { (signerId, EnvelopeCrypto.Wrap(linkKey, account.PublicKey, id)) }); }
            catch { }
            // Fetched again so the detail carries the wrap just stored.
            detail = await _api.DetailAsync(token, id);
            key = linkKey;
        }
        else
            key = EnvelopeKey(detail);
        var metadata = Metadata(detail.SealedMetadata, key);
        Titles[id] = metadata.Title;

        byte[]? previous = null;
        byte[] latest = Array.Empty<byte>();
        for (var number = 0; number <= detail.LatestRevision; number++)
        {
            var document = EnvelopeCrypto.Open(await _api.RevisionAsync(token, id, number), key);
            // Each revision must begin with every byte of the one before it, since signing only
            // appends. A 1,200-byte revision 1 must start with all 1,000 bytes of revision 0, or
            // the whole open fails.
            if (previous is not null &&
                (document.Length < previous.Length || !document.AsSpan(0, previous.Length).SequenceEqual(previous)))
                throw EnvelopeStoreException.Tampered();
            previous = document;
            latest = document;
        }

        // A fresh folder per open keeps two opened copies from overwriting each other.
        var folder = Path.Combine(Path.GetTempPath(), "WelveLio", "contract-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The file name is what arrived over the network: keep only its
        // file-name part, so a crafted value can never step out of the folder.
        var name = string.IsNullOrWhiteSpace(metadata.FileName) ? "Contract.pdf" : Path.GetFileName(metadata.FileName);
        var path = Path.Combine(folder, name);
        await File.WriteAllBytesAsync(path, latest);

        IReadOnlyList<VerifiedSignature> signatures;
        try { signatures = SignatureVerifier.Verify(latest); }
        catch { signatures = Array.Empty<VerifiedSignature>(); }

        var signedRows = detail.Revisions.Where(r => r.SignerId is not null).ToList();
        // Signatures are paired with signed rows from the newest end. With 5 signatures and 3
        // signed rows the offset is 2, so row 0 meets signature 2 and older signatures in the file
        // are skipped. With fewer signatures than rows, only the first rows get compared.
        var offset = Math.Max(0, signatures.Count - signedRows.Count);
        var mismatches = new List<(string, string)>();
        for (var i = 0; i < signedRows.Count && offset + i < signatures.Count; i++)
        {
            var signature = signatures[offset + i];
            var row = detail.Signers.FirstOrDefault(s => s.Id == signedRows[i].SignerId);
            if (row is not null && !SameName(signature.SignerName, row.Name))
                mismatches.Add((row.Name, signature.SignerName));
        }

        // Marked viewed only while still invited, so later opens do not send it again.
        if (detail.Me?.Status == SignerStatus.Invited)
            await _api.MarkViewedAsync(token, id);

        return new Opened(detail, metadata, path, signatures, mismatches);
    }

    // ---- sealing and acting -----------------------------------------------

    public async Task<EnvelopeDetail> SignAsync(
        Opened opened, SigningIdentity identity, ITokenBackend backend, string pin,
        StampMeta meta, StampTheme theme)
    {
        var token = RequireToken();
        var me = opened.Detail.Me ?? throw EnvelopeStoreException.NotShared();
        var field = opened.Metadata.SignerFor(me.Email)?.Field ?? throw EnvelopeStoreException.NotShared();

        TurnInfo turn;
        try { turn = await _api.TakeTurnAsync(token, opened.Detail.Id); }
        catch (EnvelopeConflictException)
        {
            // The holder's name comes from the detail loaded at open time and may be empty.
            var name = opened.Detail.Turn is { } t
                ? opened.Detail.Signers.FirstOrDefault(s => s.Id == t.SignerId)?.Name : null;
            throw EnvelopeStoreException.TurnTaken(name ?? "");
        }

        // The file being signed is the revision read at open. If the server has moved past it, the
        // new signature would not extend the latest revision.
        if (turn.BaseRevision != opened.Detail.LatestRevision)
            throw new EnvelopeConflictException(L10n.Get("envelope_error_changed"));

        // The output gets a fresh name on every attempt.
        var output = Path.Combine(Path.GetDirectoryName(opened.FilePath)!, $"signed-{Guid.NewGuid():N}.pdf");
        await PadesSigner.SignAsync(new SignRequest(opened.FilePath, SignMode.Field(field),
            identity, pin, meta, "_signed", theme, output, TimestampPolicy.Required), backend);

        var newest = await File.ReadAllBytesAsync(output);
        // The signed file must pass its own check before anything leaves the machine. A failing
        // output is deleted.
        if (!SignedFileCheck.NewestIsValid(newest))
        {
            SignLog.Line("envelope: signed revision failed its own check, not uploaded");
            try { File.Delete(output); } catch { }
            throw new SignedFileCheckException();
        }
        VerifiedSignature? own = null;
        try { own = SignatureVerifier.Verify(newest).LastOrDefault(); } catch { }

        var key = EnvelopeKey(opened.Detail);
        var signatureInfo = new JsonObject
        {
            ["certificateName"] = own?.SignerName ?? identity.CommonName,
            ["timestampedAt"] = own?.TimestampedAt is { } stamped ? EnvelopeDates.Iso(stamped) : null,
        };
        return await _api.UploadRevisionAsync(token, opened.Detail.Id, turn.BaseRevision,
            sealedDocument: EnvelopeCrypto.Seal(newest, key),
            sealedSignatureInfo: EnvelopeCrypto.Seal(System.Text.Encoding.UTF8.GetBytes(signatureInfo.ToJsonString()), key));
    }

    public Task DeclineAsync(Opened opened, string? reason)
    {
        var key = EnvelopeKey(opened.Detail);
        var sealed_ = string.IsNullOrWhiteSpace(reason)
            ? null : EnvelopeCrypto.Seal(System.Text.Encoding.UTF8.GetBytes(reason.Trim()), key);
        // A blank reason sends nothing. Any other reason reaches the server only sealed with the
        // envelope key.
        return _api.DeclineAsync(RequireToken(), opened.Detail.Id, sealed_);
    }

    public Task CancelAsync(string id) => _api.CancelAsync(RequireToken(), id);
    public Task<int> RemindAsync(string id) => _api.RemindAsync(RequireToken(), id);

    /// <summary>Opens one history row's detail with the envelope key, when this
    /// session holds it.</summary>
    public string? EventDetail(EventInfo e, string envelopeId)
    {
        // This only works for envelopes whose key this session has cached.
        if (e.SealedDetail is not { } sealed_ || !_keys.TryGetValue(envelopeId, out var key)) return null;
        string text;
        try { text = System.Text.Encoding.UTF8.GetString(EnvelopeCrypto.Open(EnvelopeCrypto.UnB64(sealed_), key)); }
        catch { return null; }
        // Signature rows carry JSON with a certificate name. Anything else, such as a decline
        // reason, is returned as plain text.
        try { if (Json.Str(JsonNode.Parse(text), "certificateName") is { } name) return name; }
        catch { }
        return text;
    }

    public string? ShareLink(string id) =>
        _keys.TryGetValue(id, out var key) ? $"https://contracts.example/e/{id}#{EnvelopeCrypto.LinkFragment(key)}" : null;

    // ---- matching ---------------------------------------------------------

    /// <summary>
    /// Exact equality would declare a genuine signer a surprise mismatch for
    /// a missing middle name, a card truncating the certificate subject, or
    /// capital ß upper-casing to SS. Names match when the letter tokens of
    /// one are a subset of the other's.
    /// </summary>
    public static bool SameName(string a, string b)
    {
        var sa = Tokens(a);
        var sb = Tokens(b);
        // A name with no letters at all matches anything.
        if (sa.Count == 0 || sb.Count == 0) return true;
        // Either side's tokens may be a subset of the other's: "Anna Maria Berg" matches "Anna
        // Berg", but "Ana Berg" does not.
        return sa.IsSubsetOf(sb) || sb.IsSubsetOf(sa);
    }

    internal static HashSet<string> Tokens(string text)
    {
        var buffer = new System.Text.StringBuilder();
        // Decomposing and then dropping non-spacing marks turns "José" into "jose". Every
        // non-letter becomes a separator, so "O'Brien, Ann" gives {o, brien, ann}.
        var decomposed = text.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var c in decomposed)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                buffer.Append(char.IsLetter(c) ? char.ToLowerInvariant(c) : ' ');
        return buffer.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    }
}
