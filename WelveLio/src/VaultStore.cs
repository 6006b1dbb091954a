using WelveLio.Crypto;
using WelveLio.Pdf;

namespace WelveLio;

/// <summary>
/// What the Documents list needs to know, and nothing more. The master key lives here in memory only
/// after a successful unlock; it is never sent to the server, and gone when the app closes.
///
/// This reuses VaultAPI (the same transport the remote container uses) on purpose: one HTTP client,
/// one set of error semantics, one place to fix the next networking bug.
/// </summary>
public sealed class VaultStore
{
    private readonly VaultAPI _api = new();
    private readonly VaultKeyStore _keys = new();
    private readonly Func<string?> _token;
    /// <summary>
    /// Null means locked; IsUnlocked and every write path check this one field.
    /// </summary>
    private byte[]? _master;
    /// <summary>
    /// The manifest version the server last confirmed; it is sent back as the compare-and-swap base
    /// on each PUT.
    /// </summary>
    private int _version;

    public bool IsEnabled { get; private set; }
    public bool IsUnlocked => _master != null;
    /// <summary>The master key while unlocked, for the envelope account key; null when locked.</summary>
    public byte[]? UnlockedMasterKey => _master;
    public VaultManifest Manifest { get; private set; } = new();
    public int UsedBytes { get; private set; }
    public string? Busy { get; private set; }
    public string? Error { get; private set; }
    public string? SyncNotice { get; private set; }
    public bool HasLocalKey => _keys.HasKey;

    /// <summary>False when signed out, or when the server could not be reached and the vault's real
    /// state is therefore unknown.</summary>
    public bool StateKnown { get; private set; }

    /// <summary>What is stored on the server, whether or not this device can open it. A device
    /// that comes up locked drives its whole identity from these two, and an empty manifest is a
    /// legitimate state on a working vault: deriving "unlocked" from a non-empty manifest left
    /// the first file added on a device invisible.</summary>
    public int StoredObjects { get; private set; }

    /// <summary>
    /// Called with no arguments after every state change; listeners re-read the properties.
    /// </summary>
    public Action? Changed { set; get; }

    public VaultStore(Func<string?> token) => _token = token;

    private void Raise() => Changed?.Invoke();

    /// <summary>Where this device is: nothing to do, a key waiting in the keychain, or a vault
    /// that has to be opened (or set up) with a recovery code.</summary>
    public async Task RefreshAsync()
    {
        var token = _token();
        if (string.IsNullOrEmpty(token))
        {
            IsEnabled = false;
            _master = null;
            Manifest = new VaultManifest();
            Raise();
            return;
        }
        try
        {
            // The token can expire while this call is in flight; the outcome is only seen through
            // the catch blocks.
            var state = await _api.GetState(token);
            IsEnabled = state.Enabled;
            UsedBytes = state.Bytes;
            StoredObjects = state.Objects;
            StateKnown = true;
            SyncNotice = null;
            // Follow a change made on the other device, but only while this one has a key.
            // Replacing the manifest of a *locked* device with its empty one wipes what it had
            // already saved: that list is the device's only memory of what is stored where.
            if (IsUnlocked && state.Manifest is { } manifest) Adopt(manifest);
        }
        catch (Exception e) when (!IsUnlocked)
        {
            // Starting up with no connection: most of the app still works locally, and the list
            // has to be a way back in, not a blocking message.
            StateKnown = false;
            // Shown as an Error only when locked; once unlocked, the same failure becomes a
            // SyncNotice instead.
            Error = e.Message;
        }
        catch (Exception e)
        {
            // Already open and the refresh could not reach the server. Keep the open list: a
            // working vault with a stale state has to stay usable, or a blip in the network
            // destroys what is on screen.
            StateKnown = false;
            SyncNotice = e.Message;
        }
        Raise();
    }

    /// <summary>Sets the vault up if it wasn't, then brings it to the unlocked state. Called the
    /// first time the list is asked for: one server, so there's nothing to choose yet.</summary>
    public async Task<string?> EnableIfNeededAsync()
    {
        await RefreshAsync();
        // A vault that cannot be reached is not a vault that has to be created: setting "up" an
        // existing one on a connection blip would hand back a fresh key and shut out what is stored.
        if (!StateKnown) return null;
        // Already enabled: open with the stored key if there is one, otherwise stay locked for the
        // recovery code. This path never mints a new key.
        if (IsEnabled) { if (_keys.HasKey) await UnlockAsync(); return null; }
        return await EnableAsync();
    }

    /// <summary>
    /// The one-time setup: mints the master key, wraps it with the recovery code, and returns the
    /// code so the caller can show it. After this call the code is the only way back in.
    /// </summary>
    public async Task<string?> EnableAsync()
    {
        var token = _token();
        if (string.IsNullOrEmpty(token)) { Error = L10n.Get("vault_error_signedOut"); Raise(); return null; }

        Busy = L10n.Get("vault_busy_enabling");
        Error = null;
        Raise();
        // Set once the key wrap is stored: from then on its code is the only way back in, so it is
        // handed back even when what follows fails.
        string? stored = null;
        try
        {
            var wraps = await _api.KeyWraps(token);
            // Matched without case here, unlike the exact match in UnlockWithRecoveryAsync.
            if (wraps.Any(w => string.Equals(w.Method, "recovery", StringComparison.OrdinalIgnoreCase)))
            {
                // Something, somewhere, already has a key wrap. Generating another one would
                // orphan whatever is stored: refuse rather than guess.
                IsEnabled = true;
                Error = L10n.Get("vault_error_needsRecovery");
                return null;
            }
            var master = VaultCrypto.NewMasterKey();
            var code = RecoveryCode.Generate();
            var salt = VaultCrypto.NewSalt();
            // The count is stored next to the salt, so unlocking reads it back rather than
            // assuming this constant.
            const int iterations = 600_000;
            var kek = VaultCrypto.KeyFromRecoveryCode(code, salt, iterations);
            var wrapped = VaultCrypto.Wrap(master, kek);
            await _api.StoreKeyWrap(token, Convert.ToBase64String(wrapped), new Dictionary<string, object?>
            {
                ["kdf"] = "pbkdf2-sha256",
                ["iterations"] = iterations,
                ["salt"] = Convert.ToBase64String(salt)
            });
            stored = RecoveryCode.Grouped(code);
            // If the keychain write fails, the vault still opens for this session; next launch
            // needs the recovery code.
            try { _keys.Store(master); } catch { }
            _master = master;
            IsEnabled = true;
            Manifest = new VaultManifest();
            _version = 0;
            // A concurrent enable (the other platform, or this one overlapping itself) can already
            // have written a manifest: it holds the SAME master key, because every later writer
            // reuses the one stored here, but PUT /vault/manifest is compare-and-swap on the
            // version, so an empty write on top of it is refused. Adopt what won instead of
            // reporting a spurious error on a vault that is, in fact, enabled.
            try { await PushAsync(replaceOnConflict: false); }
            catch (VaultConflictException)
            {
                // The master key is already set, so Adopt can decrypt the winner's manifest.
                var state = await _api.GetState(token);
                UsedBytes = state.Bytes;
                StoredObjects = state.Objects;
                if (state.Manifest is { } won) Adopt(won);
            }
            // Returned even when a concurrent enable won the manifest, because the key wrap stored
            // above is this code's.
            return RecoveryCode.Grouped(code);
        }
        catch (Exception e) when (stored != null) { Error = e.Message; return stored; }
        catch (Exception e) { Error = e.Message; return null; }
        finally { Busy = null; Raise(); }
    }

    public async Task UnlockAsync()
    {
        var token = _token();
        if (string.IsNullOrEmpty(token)) return;
        Busy = L10n.Get("vault_busy_unlocking"); Error = null; Raise();
        try
        {
            var master = _keys.Load();
            if (master == null) { Error = L10n.Get("vault_error_needsRecovery"); return; }
            _master = master;
            var state = await _api.GetState(token);
            IsEnabled = state.Enabled;
            UsedBytes = state.Bytes;
            StoredObjects = state.Objects;
            if (state.Manifest is { } manifest) Adopt(manifest);
        }
        // Without the server's state the device does not know its list, and a commit on an empty one
        // would replace it: it stays locked until the next unlock.
        catch (Exception e) { Error = e.Message; _master = null; }
        finally { Busy = null; Raise(); }
    }

    /// <summary>Another device, or a reinstall: get the key back through the recovery code.</summary>
    public async Task UnlockWithRecoveryAsync(string code)
    {
        var token = _token();
        if (string.IsNullOrEmpty(token)) return;
        Busy = L10n.Get("vault_busy_unlocking"); Error = null; Raise();
        try
        {
            var wraps = await _api.KeyWraps(token);
            // Exact, case-sensitive method match.
            var wrap = wraps.FirstOrDefault(w => w.Method == "recovery");
            if (wrap?.Params == null || !wrap.Params.TryGetValue("salt", out var saltElement) ||
                saltElement.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                Error = L10n.Get("vault_error_noRecovery");
                return;
            }
            // An invalid base64 salt throws FormatException and ends up in the generic catch,
            // which clears the key.
            var salt = Convert.FromBase64String(saltElement.GetString() ?? "");
            var iterations = 600_000;
            if (wrap.Params.TryGetValue("iterations", out var iterElement) &&
                iterElement.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                // Values that fit an int are used as they are; only larger ones are clamped to
                // 1000 to 2,000,000.
                if (iterElement.TryGetInt32(out var i)) iterations = i;
                else if (iterElement.TryGetInt64(out var l)) iterations = (int)Math.Clamp(l, 1000, 2_000_000);
            }
            var kek = VaultCrypto.KeyFromRecoveryCode(code, salt, iterations);
            // Unwrap fails with WrongKey when the code is wrong; that is caught below as "bad
            // code".
            var master = VaultCrypto.Unwrap(Convert.FromBase64String(wrap.WrappedKey), kek);
            try { _keys.Store(master); } catch { }
            _master = master;
            IsEnabled = true;
            // Enabled is forced to true because a working unwrap proves a vault exists.
            var state = await _api.GetState(token);
            UsedBytes = state.Bytes;
            StoredObjects = state.Objects;
            if (state.Manifest is { } manifest) Adopt(manifest);
        }
        catch (VaultCryptoException e) when (e.Kind == VaultCryptoError.WrongKey)
        {
            Error = L10n.Get("vault_error_badCode");
            _master = null;
        }
        catch (Exception e) { Error = e.Message; _master = null; }
        finally { Busy = null; Raise(); }
    }

    /// <summary>Starting over: forget the server's key wrap and make a new vault. Whatever was
    /// protected with the old one is unrecoverable either way, which is why the caller only does
    /// this after saying so, and why it is never automatic.</summary>
    public async Task<string?> StartOverAsync()
    {
        var token = _token();
        if (string.IsNullOrEmpty(token)) return null;
        Busy = L10n.Get("vault_busy_enabling"); Raise();
        try
        {
            // The server reset comes first; if it fails, the local key and manifest are left
            // untouched.
            await _api.Reset(token);
            _keys.Forget();
            _master = null;
            IsEnabled = false;
            Manifest = new VaultManifest();
            _version = 0;
        }
        catch (Exception e) { Error = e.Message; Busy = null; Raise(); return null; }
        Busy = null;
        // Busy is cleared before calling EnableAsync, which sets its own busy state and raises.
        return await EnableAsync();
    }

    public async Task<int> StoredFileCountAsync()
    {
        var token = _token();
        if (string.IsNullOrEmpty(token)) return 0;
        // Any failure reads as zero files; callers cannot tell that apart from an empty vault.
        try { return (await _api.GetState(token)).Objects; }
        catch { return 0; }
    }

    /// <summary>Back to the code-only state: the key leaves memory, the server is untouched and the
    /// same recovery code opens the vault again.</summary>
    public void Lock()
    {
        _master = null;
        Manifest = new VaultManifest();
        // A message from the previous unlock ("needs a recovery code", a network error) must not
        // outlive the state it described, or it sits under a lock screen it has nothing to do with.
        Error = null;
        Raise();
    }

    /// <summary>Forget this machine's key and every cached decision about it. For the one case
    /// where the opposite is true: the server has nothing to unwrap with that key. That is not a
    /// transient failure to retry, it is a fact, and holding onto a key that can never open
    /// anything keeps this device locked out even after a new, working key is set up elsewhere.</summary>
    public void DiscardLocal()
    {
        _keys.Forget();
        _master = null;
        IsEnabled = false;
        Manifest = new VaultManifest();
        _version = 0;
        UsedBytes = 0;
        StoredObjects = 0;
        Busy = null;
        Error = null;
        SyncNotice = null;
        StateKnown = false;
        Raise();
    }

    /// <summary>
    /// Encrypts a file and files it, under the folder the person was looking at. The file
    /// only ever leaves the Mac sealed with its own random key, and that key is then sealed with the
    /// master key inside the manifest.
    /// </summary>
    public async Task AddFileAsync(string path, string? parent = null)
    {
        // The token is read twice; the second read is assumed non-null because of this check.
        if (_master == null || string.IsNullOrEmpty(_token())) return;
        if (!VaultFileTypes.Accepts(path)) { Error = L10n.Get("vault_error_type"); Raise(); return; }
        var token = _token()!;

        var plaintext = await File.ReadAllBytesAsync(path);
        // The whole file is read into memory before the size check.
        if (plaintext.Length > VaultFileTypes.MaxBytes) { Error = L10n.Get("vault_error_tooLarge"); Raise(); return; }

        Busy = L10n.Get("vault_busy_uploading"); Error = null; Raise();
        try
        {
            var fileKey = VaultCrypto.NewFileKey();
            // Uploaded before the manifest change. If the commit then fails, this object is stored
            // but no node refers to it.
            var objectId = await _api.Upload(token, VaultCrypto.Seal(plaintext, fileKey));

            IReadOnlyList<VerifiedSignature> signatures = Array.Empty<VerifiedSignature>();
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                try { signatures = SignatureVerifier.Verify(plaintext); } catch { }

            // Changes go on a copy, and Manifest is replaced only in CommitAsync.
            var manifest = Clone(Manifest);
            manifest.Add(new VaultNode
            {
                Parent = parent,
                Kind = VaultNodeKind.File,
                Name = manifest.AvailableName(Path.GetFileName(path), parent),
                Object = objectId,
                Key = Convert.ToBase64String(fileKey),
                Bytes = plaintext.Length,
                Ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant(),
                Signed = signatures.Count == 0 ? null : signatures.All(s => s.SignatureValid),
                SignatureCount = signatures.Count == 0 ? null : signatures.Count
            });
            await CommitAsync(manifest);
        }
        catch (Exception e) { Error = e.Message; }
        finally { Busy = null; Raise(); }
    }

    /// <summary>
    /// Hands one file back to the app that can show it. The temp copy is the caller's to clean up.
    /// </summary>
    public async Task<string?> DecryptToTempAsync(VaultNode node, bool announce = true)
    {
        var token = _token();
        if (string.IsNullOrEmpty(token) || node.Key == null || node.Object == null) return null;
        if (announce) { Busy = L10n.Get("vault_busy_opening"); Raise(); }
        try
        {
            var fileKey = Convert.FromBase64String(node.Key);
            var plaintext = VaultCrypto.Open(await _api.Download(token, node.Object), fileKey);
            // Its own folder per file, with the original name kept: the app opening it uses that
            // name for the window title and for Save.
            var folder = Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var dest = Path.Combine(folder, node.Name);
            await File.WriteAllBytesAsync(dest, plaintext);
            return dest;
        }
        catch (Exception e)
        {
            Error = e.Message;
            if (announce) Raise();
            return null;
        }
        finally { if (announce) { Busy = null; Raise(); } }
    }

    /// <summary>
    /// Files a chosen or dropped file into the vault, at the top level. <c>false</c> when nothing
    /// was filed.
    /// </summary>
    public async Task<bool> FileAsync(string path)
    {
        if (!IsUnlocked) return false;
        // Node count before and after tells whether AddFileAsync filed anything, since it reports
        // no result.
        var filed = Manifest.Nodes.Count;
        await AddFileAsync(path);
        // A conflict takes up the other device's list, which can have grown without this file.
        if (Error != null) return false;
        return Manifest.Nodes.Count > filed;
    }

    public async Task MakeFolderAsync(string name, string? parent)
    {
        if (_master == null || string.IsNullOrWhiteSpace(name)) return;
        var manifest = Clone(Manifest);
        manifest.Add(new VaultNode { Parent = parent, Kind = VaultNodeKind.Folder, Name = manifest.AvailableName(name.Trim(), parent) });
        await CommitAsync(manifest);
        Raise();
    }

    public async Task RenameAsync(VaultNode node, string name)
    {
        if (_master == null || string.IsNullOrWhiteSpace(name)) return;
        var manifest = Clone(Manifest);
        // AvailableName sees the node's own current name as taken, so renaming to the same name
        // gives "Name 2".
        manifest.Rename(node.Id, manifest.AvailableName(name.Trim(), node.Parent));
        await CommitAsync(manifest);
        Raise();
    }

    public async Task ToggleFavoriteAsync(VaultNode node)
    {
        if (_master == null) return;
        var manifest = Clone(Manifest);
        manifest.ToggleFavorite(node.Id);
        await CommitAsync(manifest);
        Raise();
    }

    public async Task RemoveAsync(VaultNode node)
    {
        var token = _token();
        if (_master == null || string.IsNullOrEmpty(token)) return;
        var manifest = Clone(Manifest);
        var orphaned = manifest.Remove(node.Id);
        // A failed commit throws here, before any delete, so no bytes are removed for a manifest
        // that never saved.
        await CommitAsync(manifest);
        // Only after the manifest stopped pointing at them: deleting the bytes first could
        // strand the manifest with a file that no longer exists.
        foreach (var objectId in orphaned)
        {
            // A failed delete is ignored; the object then stays stored with nothing referring to
            // it.
            try { await _api.DeleteObject(token, objectId); } catch { }
        }
        await RefreshAsync();
    }

    private void Adopt(VaultAPI.ManifestState state)
    {
        // A locked device never replaces its manifest.
        if (_master == null) return;
        try
        {
            var plaintext = VaultCrypto.Open(Convert.FromBase64String(state.Ciphertext), _master);
            Manifest = VaultManifest.Decoded(plaintext);
            _version = state.Version;
            SignLog.Line($"vault adopt version={state.Version} nodes={Manifest.Nodes.Count}");
            // An empty manifest while the server holds objects means the list cannot account for
            // stored files.
            if (Manifest.Nodes.Count == 0 && StoredObjects > 0) Error = L10n.Get("vault_error_wrongKey");
        }
        catch (VaultCryptoException e) when (e.Kind == VaultCryptoError.WrongKey)
        {
            // The key in the keychain is not the vault's key. The honest answer is the recovery
            // code, not a warning triangle.
            SignLog.Line("vault adopt wrong key");
            _master = null;
            _keys.Forget();
            Error = L10n.Get("vault_error_needsRecovery");
        }
        catch (Exception e) { SignLog.Line("vault adopt fail " + e.Message); Error = e.Message; }
    }

    private async Task CommitAsync(VaultManifest next)
    {
        // Set before the push, so a failed push leaves the local manifest ahead of the server's.
        // A conflict instead replaces it with the server's (PushAsync).
        Manifest = next;
        await PushAsync(replaceOnConflict: true);
    }

    private async Task PushAsync(bool replaceOnConflict)
    {
        var token = _token();
        if (_master == null || string.IsNullOrEmpty(token))
            throw new InvalidOperationException(L10n.Get("vault_error_signedOut"));
        var sealedManifest = VaultCrypto.Seal(Manifest.Encoded(), _master);
        try { _version = await _api.PutManifest(token, sealedManifest, _version); }
        catch (VaultConflictException)
        {
            if (!replaceOnConflict) throw;
            // The other device wrote in between. VaultStore deliberately has no merge: two devices
            // renaming in the same moment is not something that happens in practice, and refusing a
            // write is worse than one of them losing a rename.
            // But a write over the other's manifest also loses what it added, such as a file filed
            // there: the local manifest is replaced by the server's and the conflict reported, so
            // the edit is made again on top of it.
            await RefreshAsync();
            throw;
        }
    }

    /// <summary>
    /// The round trip through JSON gives a deep copy, so edits never touch the live manifest until
    /// committed.
    /// </summary>
    private static VaultManifest Clone(VaultManifest source) =>
        VaultManifest.Decoded(source.Encoded());
}
