using System.IO;
using WelveLio.Pdf;
using WelveLio.Tokens;

namespace WelveLio.Win;

/// <summary>The whole app in one view model: every change raises one notification.</summary>
public sealed class AppModel
{
    public TokenBroker Tokens { get; } = new();
    public SignSettings Settings { get; } = new();
    public AccountSession Account { get; } = new();
    public DocumentHistory History { get; } = new();
    public VaultStore Vault { get; }

    public SignStyle Style { get; set; }
    public AppPhase Phase { get; set; } = AppPhase.Home;
    public string? SourcePath { get; set; }
    public string? OriginPath { get; set; }
    public string? SignedPath { get; set; }
    public IReadOnlyList<EmbeddedSignature> Signatures { get; set; } = Array.Empty<EmbeddedSignature>();
    public bool Verified { get; set; }
    public bool IsSigning { get; set; }

    public bool ShowPin { get; set; }
    public string Pin { get; set; } = "";
    public string? ErrorMessage { get; set; }

    public StampRect? PendingStamp { get; set; }
    public int PendingPage { get; set; }
    public bool ShowSettings { get; set; }
    public string? CollisionName { get; set; }


    public string? VerifyPath { get; set; }
    public IReadOnlyList<VerifiedSignature> VerifyResults { get; set; } = Array.Empty<VerifiedSignature>();
    public string? VerifyError { get; set; }

    /// <summary>Someone else wants us on this tab (the tray's Verify item). The Verify
    /// page clears it once it has jumped.</summary>
    public string? JumpTo { get; set; }


    public event Action? Changed;

    /// <summary>What a signed PDF's inspector shows as the signer, same rule as the
    /// sidebar's greeting: the plugged-in token is the truest answer, the account name
    /// is the fallback. Never the email address.</summary>
    public string PreviewSignerName
    {
        get
        {
            // Precedence is screenshot override, then the PKCS#11 holder name, then the selected
            // token's common name, then a display name without '@'.
            if (!string.IsNullOrEmpty(StoreShotSigner)) return StoreShotSigner!;
            if (Tokens.Selected is { Kind: TokenKind.Pkcs11 } t)
            {
                var holder = WelveLio.Crypto.CeiHolder.Name;
                if (!string.IsNullOrEmpty(holder)) return holder;
            }
            if (Tokens.Selected is { IsPlaceholder: false } sel) return sel.CommonName;
            if (Account.User is { } u && !u.DisplayName.Contains('@')) return u.DisplayName;
            return "WelveLio";
        }
    }

    public AppModel()
    {
        Style = Settings.DefaultStyle;
        SignLog.IsRecording = Settings.DiagnosticsEnabled;
        // The lambda reads Account.Token on every call, so the vault always sees the current
        // session's token.
        Vault = new VaultStore(() => Account.Token);
        Tokens.Changed += () => Changed?.Invoke();
        Account.Changed += () =>
        {
            // Any account change that leaves no one signed in locks the vault.
            if (!Account.IsSignedIn) Vault.Lock();
            Changed?.Invoke();
        };
        Vault.Changed += () => Changed?.Invoke();
        Settings.OnChange = () =>
        {
            Style = Settings.DefaultStyle;
            // Local first, then the account: off line the choice still sticks
            // here, and it follows when we next get a token.
            SchedulePush();
            Changed?.Invoke();
        };
        // Each sign-in repeats the settings pull and the vault refresh that the constructor also
        // starts.
        Account.OnSignedIn = () => { _ = PullSettingsAsync(); _ = Vault.RefreshAsync(); };
        _ = PullSettingsAsync();
        _ = Vault.RefreshAsync();
    }

    #region Settings cloud

    // What we changed but have not put in the cloud (a push may have lost its
    // race with sign-out), and the settles behind the toggles: rapid changes
    // become ONE request, so one thumb on the switch cannot fan out into ten.
    private bool _unpushed;
    private CancellationTokenSource? _pushWait;

    private void SchedulePush()
    {
        // Without an account token no push is scheduled, and _unpushed is left as it was.
        if (Account.Token is not { Length: > 0 }) return;
        _unpushed = true;
        // Only the latest change in a burst pushes. Three toggles 300 ms apart produce one
        // request, sent 1200 ms after the last.
        _pushWait?.Cancel();
        var wait = new CancellationTokenSource();
        _pushWait = wait;
        _ = PushSoon(wait.Token);
    }

    private async Task PushSoon(CancellationToken cancel)
    {
        // A cancelled wait returns quietly, because the newer change that cancelled it will make
        // its own push.
        try { await Task.Delay(1200, cancel); } catch (TaskCanceledException) { return; }
        await PushSettingsAsync();
    }

    /// <summary>Adopt the account's settings. A brand new account holds nothing,
    /// so its first sign-in seeds it with ours; after that one device's choices
    /// follow the sign-in onto every other signed in device.</summary>
    private async Task PullSettingsAsync()
    {
        if (Account.Token is not { Length: > 0 }) return;
        // A pending local change goes up before the pull, so the pull cannot replace it with older
        // cloud values.
        if (_unpushed) await PushSettingsAsync();
        var remote = await Account.PullSettingsAsync();
        // A null result leaves the local settings as they are.
        if (remote is null) return;
        // An empty set means a new account, which is seeded with this device's settings instead of
        // adopting nothing.
        if (remote.Count == 0) { await PushSettingsAsync(); return; }
        // Style and the notification follow only when ApplyCloud returns true.
        if (Settings.ApplyCloud(remote))
        {
            Style = Settings.DefaultStyle;
            Changed?.Invoke();
        }
    }

    private async Task PushSettingsAsync()
    {
        // This is cleared before the await, so a change scheduled while the push runs sets it
        // again and is not lost.
        _unpushed = false;
        await Account.PushSettingsAsync(Settings.CloudSnapshot());
    }

    #endregion

    /// <summary>When set, this is the signer name shown in previews (store screenshots).</summary>
    public string? StoreShotSigner { get; set; }

    public void Raise() => Changed?.Invoke();

    /// <summary>Delete the account. On success the cached account data is thrown
    /// away with the session, since it described an account that no longer exists.</summary>
    public async Task<bool> DeleteAccountAsync()
    {
        if (!await Account.DeleteAccountAsync()) return false;
        // Local vault data is discarded only after the server confirms the deletion.
        Vault.DiscardLocal();
        Settings.VaultVisible = false;
        Raise();
        return true;
    }

    /// <summary>Tray's Verify item, or handed a signed PDF: jump to the Verify tab
    /// with this file.</summary>
    public void ShowVerify(string path)
    {
        CheckPdf(path);
        JumpTo = "verify";
        Raise();
    }

    /// <summary>Verify a signed PDF. The file is first copied into our Inbox, since a
    /// share or open-with copy may be cleared by the app that handed it to us.</summary>
    public void CheckPdf(string path)
    {
        try
        {
            var inbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio", "Inbox");
            Directory.CreateDirectory(inbox);
            var kept = Path.Combine(inbox, Path.GetFileName(path));
            // A file already sitting in the Inbox is not copied onto itself. Any other path
            // overwrites an Inbox file with the same name.
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(kept), StringComparison.OrdinalIgnoreCase))
                File.Copy(path, kept, overwrite: true);
            VerifyPath = kept;
            VerifyResults = SignatureVerifier.Verify(kept);
            VerifyError = null;
            SignLog.Line($"verify ok file={Path.GetFileName(kept)} sigs={VerifyResults.Count}");
        }
        catch (Exception e)
        {
            SignLog.Line("verify fail " + e.Message);
            // On failure the caller's path is shown, because the Inbox copy may not exist.
            VerifyPath = path;
            VerifyResults = Array.Empty<VerifiedSignature>();
            VerifyError = e.Message;
        }
        Raise();
    }


    /// <summary>Drop the last file and its result: entering the Verify tab is not
    /// opening a document, so the empty drop zone comes back.</summary>
    public void ClearVerify()
    {
        VerifyPath = null;
        VerifyResults = Array.Empty<VerifiedSignature>();
        VerifyError = null;
        Raise();
    }

    /// <summary>A PDF anywhere (drop zone, share): adopted if it still exists,
    /// otherwise an error and the PDF that was open is untouched. Only the app's
    /// own working copy is ever the thing that changes; what sits next to the
    /// origin is the save-as, never the open one.</summary>
    public void Open(string path)
    {
        // A non-PDF is ignored without any error message.
        if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException(path);
            // OriginPath must be set before Receive, so the output lands beside the user's file
            // and not in the Inbox.
            OriginPath = Path.GetFullPath(path);
            Receive(WorkingCopy(path));
        }
        catch (Exception e)
        {
            SignLog.Line("open fail " + e.Message);
            ErrorMessage = L10n.Get("error_openFailed");
            Raise();
        }
    }

    // One working copy per document name: re-opening the same name is fine and the
    // other files are never disturbed.
    private static string WorkingCopy(string path)
    {
        var inbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio", "Inbox");
        Directory.CreateDirectory(inbox);
        var kept = Path.Combine(inbox, Path.GetFileName(path));
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(kept), StringComparison.OrdinalIgnoreCase)) return kept;
        File.Copy(path, kept, overwrite: true);
        return kept;
    }

    private string OutputBesideOrigin() =>
        SaveLocation.Prepare(OriginPath ?? SourcePath ?? "", Settings.SafeSuffix);

    #region Open, place, collide, sign

    /// <summary>One intent per rule: an invisible signature skips placement, Automatic
    /// signs at once, Placed goes to the placement screen.</summary>
    public void Receive(string path)
    {
        SourcePath = path;
        SignedPath = null;
        Signatures = Array.Empty<EmbeddedSignature>();
        Verified = false;
        if (!Settings.VisibleSignature)
        {
            // RequestSign raises on every path it takes, so this branch skips the Raise below.
            RequestSign(SignMode.Invisible);
            return;
        }
        else if (Style == SignStyle.Automatic)
        {
            RequestSign(SignMode.Automatic);
        }
        else
        {
            Phase = AppPhase.Placing;
            PlaceDefaultStamp();
        }
        Raise();
    }

    /// <summary>Bottom right of the last page.</summary>
    public void PlaceDefaultStamp()
    {
        if (SourcePath is not { } src || !File.Exists(src)) return;
        try
        {
            var bytes = File.ReadAllBytes(src);
            var pages = new WelveLio.Pdf.PdfReader(bytes).PageRefs();
            // A document with no page refs still gets page 0.
            var page = Math.Max(0, pages.Count - 1);
            var box = WelveLio.Pdf.PdfReader.PageBox(bytes, page) ?? (0, 0, 612, 792);
            // The stamp is 320 x 92 with a 28 pt margin from the right and bottom edges. On the
            // 612 x 792 default box, x = 612 - 320 - 28 = 264, which matches the fallback below.
            SetPlacement(page, new StampRect(box.Item1 + box.Item3 - 320d - 28d,
                box.Item2 + 28, 320d, 92d));
        }
        catch { SetPlacement(0, new StampRect(264, 28, 320d, 92d)); }
    }

    public void SetPlacement(int page, StampRect rect)
    {
        PendingPage = page;
        PendingStamp = rect;
        Raise();
    }

    public void ConfirmPlacedSign()
    {
        if (PendingStamp is not { } r) return;
        RequestSign(SignMode.Placed(PendingPage, r));
    }

    public void CancelPlacing() { Phase = AppPhase.Home; SourcePath = OriginPath = null; PendingStamp = null; Raise(); }

    /// <summary>Forget the signed file and its result (Verify tab "Start over",
    /// Sign another): it is the app's working copy, and someone else may own
    /// the document now.</summary>
    public void StartOver()
    {
        Phase = AppPhase.Home;
        SourcePath = OriginPath = SignedPath = null;
        Signatures = Array.Empty<EmbeddedSignature>();
        Verified = false;
        Pin = "";
        PendingStamp = null;
        Raise();
    }

    private SignMode _pendingMode = SignMode.Automatic;
    private string? _pendingOutput;

    /// <summary>Needs a token; if the output name is already taken the user is asked
    /// first, otherwise it goes on to the PIN step (<see cref="ContinueTowardPin"/>).</summary>
    public void RequestSign(SignMode mode)
    {
        // The mode is kept because collision and PIN prompts sit between here and
        // PerformSignAsync.
        _pendingMode = mode;
        if (Tokens.Selected is null) { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }
        if (SourcePath is null) return;
        _pendingOutput = OutputBesideOrigin();
        // Signing waits for KeepBoth, ReplaceExisting or CancelCollision.
        if (File.Exists(_pendingOutput)) { CollisionName = Path.GetFileName(_pendingOutput); Raise(); return; }
        ContinueTowardPin();
    }

    public void KeepBoth()
    {
        if (_pendingOutput is not null) _pendingOutput = SaveLocation.KeepingBoth(_pendingOutput);
        CollisionName = null;
        ContinueTowardPin();
    }

    /// <summary>"Replace": the existing file is overwritten with the signed one.</summary>
    public void ReplaceExisting() { CollisionName = null; ContinueTowardPin(); }

    public void CancelCollision() { CollisionName = null; _pendingOutput = null; Raise(); }

    private void ContinueTowardPin()
    {
        // The token is checked again because it may have been removed while the collision prompt
        // was open.
        if (Tokens.Selected is null) { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }
        Pin = "";
        ShowPin = true;
        Raise();
    }

    public async Task ConfirmPinAsync()
    {
        // The PIN prompt closes before signing starts, so the dialog is not left open during the
        // slow token work.
        ShowPin = false;
        Raise();
        await PerformSignAsync();
    }

    public async Task PerformSignAsync()
    {
        if (SourcePath is null || Tokens.Selected is not { } identity || Tokens.BackendFor(identity) is not { } token)
        { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }
        var dest = _pendingOutput ?? OutputBesideOrigin();
        // This is cleared at once, so a later sign cannot reuse a name chosen for this one.
        _pendingOutput = null;
        IsSigning = true;
        // HoldScans stays true for the whole signing and is reset in finally, whatever the
        // outcome.
        Tokens.HoldScans = true;
        Raise();
        try
        {
            SignLog.Line($"sign start backend={token.Id} identity={identity.CommonName} dest={dest}");
            var output = await PadesSigner.SignAsync(new SignRequest(
                SourcePath!, _pendingMode, identity, Pin, Settings.Meta, Settings.SafeSuffix,
                Settings.Theme, dest), token);
            Pin = "";
            SignedPath = output;
            Signatures = ExistingSignatures.Scan(output);
            Verified = Validate(output);
            // The attempt enters the history even when verification fails, because the file has
            // already been written.
            History.Add(output, identity.CommonName, Signatures.Count, Verified);
            // An unverified result goes to the error path. The file stays on disk, but the phase
            // never becomes Signed.
            if (!Verified) throw new TokenException(TokenErrorKind.SigningFailed,
                "The file was written but the signature does not match the certificate.");
            SignLog.Line($"sign ok verified={Verified} sigs={Signatures.Count}");
            // Only verified output is filed to the vault.
            if (Settings.AutoFileSigned) await Vault.FileAsync(output);
            Phase = AppPhase.Signed;
        }
        catch (Exception e)
        {
            SignLog.Line("sign fail " + e);
            // The PIN is wiped on failure as well as on success.
            Pin = "";
            ErrorMessage = e.Message;
        }
        finally
        {
            IsSigning = false;
            Tokens.HoldScans = false;
            Raise();
        }
    }

    public void RevealSigned()
    {
        if (SignedPath is null || !File.Exists(SignedPath)) return;
        // /select opens Explorer with the file highlighted. The quotes keep paths with spaces
        // whole.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
            $"/select,\"{SignedPath}\"") { UseShellExecute = true });
    }

    public static bool Validate(string path)
    {
        try
        {
            // This is true if at least one signature checks out with its digest intact. Any read
            // or parse exception counts as false.
            return SignatureVerifier.Verify(File.ReadAllBytes(path)).Any(r => r.SignatureValid && r.DigestIntact);
        }
        catch { return false; }
    }

    #endregion
}
