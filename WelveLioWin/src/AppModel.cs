/*
 * Holds the window state for signing PDFs with a token: single files, batches of up to fifty
 * files, server-side envelopes, plus verification, settings sync and vault unlocking. Files are
 * first copied into a local inbox folder, and the copies are what gets signed and verified, while
 * outputs are placed beside the original. Each sign request records its intent in private fields
 * and raises the PIN prompt. ConfirmPinAsync then routes to envelope, batch or single-file signing
 * according to which intent is pending. When the token reports its last PIN try, the work is
 * parked through AskLastTry and rerun by ConfirmLastTryAsync with the same PIN. Nearly every
 * mutation ends with Raise so the view redraws.
 */
using WelveLio.Pdf;
using WelveLio.Tokens;

namespace WelveLio.Win;

/// <summary>
/// Viewmodel aplikace: stav okna nad <see cref="WelveLio.Tokens.TokenBroker"/>,
/// <see cref="WelveLio.Pdf.PadesSigner"/> a <see cref="SignSettings"/>.
/// </summary>
public sealed class AppModel
{
    /// <summary>
    /// OpenMany keeps at most this many distinct PDFs; for example, dropping 60 files gives 50 rows
    /// plus the batch_limit message.
    /// </summary>
    public const int BatchLimit = 50;

    /// <summary>Otevřená dávka; prázdná znamená, že okno je jednosouborové.</summary>
    public List<BatchItem> BatchItems { get; } = new();
    /// <summary>
    /// Set from the VisibleSignature setting each time a batch opens. RunBatchAsync turns it into
    /// Invisible or Automatic mode.
    /// </summary>
    public bool BatchInvisible { get; set; }
    public bool BatchRunning { get; private set; }
    public bool BatchFinished { get; private set; }
    /// <summary>
    /// Důvod, proč se dávka dál nepodepisuje — zamčený nebo vytažený čip.
    /// Řádky po něm „Skipped“, ne „Failed“.
    /// </summary>
    public string? BatchStopReason { get; private set; }
    /// <summary>
    /// Recomputed on every read by scanning all rows, so it follows state changes made during a
    /// run.
    /// </summary>
    public int BatchSignedCount => BatchItems.Count(i => i.State == BatchState.Signed);

    /// <summary>Někdo shodil víc PDF najednou. Jeden soubor je starý dialog.</summary>
    public void OpenMany(IEnumerable<string> paths)
    {
        // Matching is case-insensitive both for the extension and for duplicates, so "a.PDF" and
        // "A.pdf" in the same folder count once.
        var pdfs = paths.Where(p => p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (pdfs.Count == 0) return;
        // The single-file path is taken before the BatchRunning check, so a single dropped PDF
        // still opens while a batch runs.
        if (pdfs.Count == 1) { Open(pdfs[0]); return; }
        // Clearing the list here would modify the collection that RunBatchAsync is iterating with
        // foreach, which throws on its next step.
        if (BatchRunning) return;
        BatchItems.Clear();
        foreach (var p in pdfs.Take(BatchLimit))
        {
            // Each file is copied on its own. One that is missing or fails to copy is only logged,
            // so the batch holds only the files that copied.
            try
            {
                if (!File.Exists(p)) throw new FileNotFoundException(p);
                BatchItems.Add(new BatchItem
                {
                    Origin = Path.GetFullPath(p),
                    Working = BatchWorkingCopy(p),
                });
            }
            catch (Exception e) { SignLog.Line($"batch open fail {e.Message}"); }
        }
        // When no file copied, the phase stays unchanged and only the open error is shown.
        if (BatchItems.Count == 0) { ErrorMessage = L10n.Get("error_openFailed"); Raise(); return; }
        // Run flags are reset so a fresh batch never inherits a stop reason or a finished state
        // from the previous one.
        BatchInvisible = !Settings.VisibleSignature;
        BatchRunning = false;
        BatchFinished = false;
        BatchStopReason = null;
        Phase = AppPhase.Batch;
        SignLog.Line($"batch opened {BatchItems.Count} of {pdfs.Count}");
        // The limit warning is set after the batch opens, so the first fifty rows are still shown
        // together with the message.
        if (pdfs.Count > BatchLimit) ErrorMessage = L10n.Get("batch_limit");
        Raise();
    }

    /// <summary>
    /// Pracovní kopie souboru dávky — každá ve vlastní složce pod vstupní složkou,
    /// smaže se při <see cref="CloseBatch"/> nebo úklidem v <see cref="PurgeInbox"/>.
    /// </summary>
    private static string BatchWorkingCopy(string path)
    {
        // Each file gets its own folder directly under the inbox, named "batch-" plus eight hex
        // characters of a new GUID. Equal file names from different source folders therefore never
        // collide, and DiscardWorkingCopy removes the whole folder because its parent is the inbox
        // root.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelveLio", "Inbox", "batch-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        var working = Path.Combine(folder, Path.GetFileName(path));
        File.Copy(path, working, overwrite: true);
        return working;
    }

    /// <summary>
    /// Tokens of kind CeiNfc or CeiContact are refused for batches; RequestBatchSign reports
    /// batch_cardNotYet for them.
    /// </summary>
    public bool BatchBlockedByCard =>
        Tokens.Selected?.Kind is TokenKind.CeiNfc or TokenKind.CeiContact;

    /// <summary>Zeptá se na PIN, pak teprve dávku pouští (<see cref="RunBatchAsync"/>).</summary>
    public void RequestBatchSign()
    {
        // The token checks come first, so their errors show even when there are no rows. An empty
        // or already running batch is ignored without a message.
        if (Tokens.Selected is null) { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }
        if (BatchBlockedByCard) { ErrorMessage = L10n.Get("batch_cardNotYet"); Raise(); return; }
        if (BatchItems.Count == 0 || BatchRunning) return;
        Pin = "";                          // nemá se vracet zbytek typování ze single režimu
        // Consumed once by TakeBatchPin. RequestSign and RequestEnvelopeSign clear it, so a later
        // single-file or envelope request overrides a pending batch.
        _batchAwaitingPin = true;
        ShowPin = true;
        Raise();
    }

    /// <summary>Zavře PIN prompt a zapomene, <i>co</i> se mělo po PINu stát.</summary>
    public void CancelPin()
    {
        // Both pending intents are dropped. A later confirm with no new request would then fall
        // through to single-file signing.
        _batchAwaitingPin = false;
        _envelopeSign = null;
        Pin = "";
        ShowPin = false;
        Raise();
    }

    private bool _batchAwaitingPin;

    /// <summary>
    /// One-shot read: it returns true only once per request and clears the flag, so a second PIN
    /// confirm cannot start the batch again.
    /// </summary>
    private bool TakeBatchPin()
    {
        if (!_batchAwaitingPin) return false;
        _batchAwaitingPin = false;
        return true;
    }

    /// <summary>
    /// Hlavní smyčka dávky. Jeden špatný soubor dávku nezastaví — chyba čipu ano.
    /// </summary>
    public async Task RunBatchAsync()
    {
        // Both the selected identity and its backend must resolve. Otherwise the run never starts
        // and no batch flag changes.
        if (Tokens.Selected is not { } identity || Tokens.BackendFor(identity) is not { } backend)
        { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }
        BatchRunning = true; BatchFinished = false; BatchStopReason = null;
        // HoldScans stays true for the whole run and is reset in finally, however the loop ends.
        Tokens.HoldScans = true; Raise();
        // Batches never use a placed stamp; visible rows get Automatic placement.
        var mode = BatchInvisible ? SignMode.Invisible : SignMode.Automatic;
        // These two flags are read in finally to decide whether the PIN is kept, whether the run
        // counts as finished and whether the last-try prompt is raised.
        var pausedLastAttempt = false;
        var wrongPin = false;
        try
        {
        foreach (var item in BatchItems)
        {
            // Signed, Failed and Skipped rows from an earlier run are passed over. A rerun after a
            // last-try pause therefore resumes at the Waiting row.
            if (item.State is not (BatchState.Queued or BatchState.Waiting)) continue;   // hotové vracet nemá
            // Once a card-level error has set the stop reason, every remaining row becomes Skipped
            // without touching the token.
            if (BatchStopReason is not null) { item.State = BatchState.Skipped; continue; }
            item.State = BatchState.Signing; Raise();
            try
            {
                // The output goes beside the original with the safe suffix. An existing file is
                // never replaced; KeepingBoth picks another name, because batches show no
                // collision prompt.
                var dest = SaveLocation.Prepare(item.Origin, Settings.SafeSuffix);
                if (File.Exists(dest)) dest = SaveLocation.KeepingBoth(dest);
                // The same typed PIN is used for every row. It is cleared only in finally.
                var signedPath = await PadesSigner.SignAsync(new SignRequest(item.Working, mode, identity, Pin,
                    Settings.Meta, Settings.SafeSuffix, Settings.Theme, dest,
                    TimestampPolicy.AttemptQualified), backend);
                // The signed output must pass this check before it is recorded. A failure lands in
                // the general catch and marks the row Failed.
                SignedFileCheck.Require(signedPath);
                var existing = ExistingSignatures.Scan(signedPath);
                History.Add(signedPath, identity.CommonName, existing.Count, true);
                if (Settings.AutoFileSigned) await Vault.FileAsync(signedPath);
                item.SignedPath = signedPath; item.State = BatchState.Signed;
                // The progress number is 1-based: the third of ten rows logs "3/10".
                SignLog.Line($"batch signed {BatchItems.IndexOf(item) + 1}/{BatchItems.Count}");
            }
            catch (TokenException t) when (t.Kind == TokenErrorKind.LastTry)
            {
                // The row goes back to Waiting and the loop stops. Finally keeps the PIN and
                // registers RunBatchAsync as the resume, so confirming continues with this row.
                SignLog.Line("batch paused: last PIN attempt");
                item.State = BatchState.Waiting; pausedLastAttempt = true;
                break;
            }
            catch (TokenException t) when (t.Kind == TokenErrorKind.PinIncorrect)
            {
                // The same wrong PIN would spend one more try on every later row, so the run stops
                // here. This row and the later ones stay Queued for a run with a newly typed PIN.
                item.State = BatchState.Queued; ErrorMessage = HumanError.Text(t); wrongPin = true;
                // wrongPin prevents finally from marking the batch finished.
                break;
            }
            catch (Exception e)
            {
                // Any other error fails only this row and the loop continues with the next one.
                SignLog.Line($"batch fail {e}");
                item.State = BatchState.Failed; item.Error = HumanError.Text(e);
                // Io, NotFound and Blocked token errors also set the stop reason, so every later
                // row becomes Skipped instead of being tried against the card.
                if (e is TokenException t && t.Kind is TokenErrorKind.Io
                    or TokenErrorKind.NotFound or TokenErrorKind.Blocked)
                    BatchStopReason = HumanError.Text(e);
            }
            // Raised after each row so progress shows row by row.
            Raise();
        }
        }
        finally
        {
            // The PIN survives only a last-try pause, because the resumed run signs with it again.
            if (!pausedLastAttempt) Pin = "";
            Tokens.HoldScans = false;
            BatchRunning = false;
            // A stop caused by a card error still counts as finished. Only a last-try pause or a
            // wrong PIN leaves the batch unfinished.
            BatchFinished = !pausedLastAttempt && !wrongPin;
            // Registered before the Raise below, so that same redraw shows the last-try prompt.
            if (pausedLastAttempt) AskLastTry(RunBatchAsync);
            Raise();
        }
    }

    /// <summary>
    /// Refused during a run. Working copies go through DiscardWorkingCopy, which ignores paths
    /// outside the inbox.
    /// </summary>
    public void CloseBatch()
    {
        if (BatchRunning) return;
        foreach (var i in BatchItems) DiscardWorkingCopy(i.Working);
        BatchItems.Clear(); BatchFinished = false; BatchStopReason = null;
        Phase = AppPhase.Home; Raise();
    }

    /// <summary>Tvar hotové dávky bez otevřené karty a bez souborů.</summary>
    public void PresentStoreBatch(IEnumerable<string> names, string suffix)
    {
        var shown = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Contracts");
        BatchItems.Clear();
        foreach (var name in names)
        {
            var origin = Path.Combine(shown, name);
            BatchItems.Add(new BatchItem { Origin = origin, Working = origin,
                State = BatchState.Signed,
                SignedPath = Path.Combine(shown, Path.GetFileNameWithoutExtension(name) + suffix + ".pdf") });
        }
        BatchInvisible = false; BatchRunning = false; BatchFinished = true;
        BatchStopReason = null;
        Phase = AppPhase.Batch; Raise();
    }

    /// <summary>
    /// Clears the rows without discarding working copies, which suits PresentStoreBatch rows
    /// because those have none in the inbox.
    /// </summary>
    public void CloseBatchShot()
    {
        BatchItems.Clear(); BatchFinished = false;
        Phase = AppPhase.Home; Raise();
    }

    public void RevealBatch()
    {
        // Picks the first row that has a signed path. If there is none, or the file is gone,
        // nothing happens.
        var i = BatchItems.FirstOrDefault(i => i.SignedPath is not null)?.SignedPath;
        if (i is null || !File.Exists(i)) return;
        // The /select switch with the quoted path opens Explorer on the folder with that file
        // highlighted.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", $"/select,\"{i}\"") { UseShellExecute = true });
    }

    public WelveLio.Envelope.EnvelopeStore Envelopes { get; }
    public bool ContractsLoading { get; private set; }
    public string? ContractsError { get; private set; }
    public WelveLio.Envelope.ContractLink? OpenContract { get; set; }
    public Dictionary<WelveLio.Envelope.EnvelopeBox, List<WelveLio.Envelope.EnvelopeSummary>> ContractLists { get; private set; } = new();

    public event Action<WelveLio.Envelope.EnvelopeDetail, string>? EnvelopeSigned;

    public bool ContractsAvailable => Account.IsSignedIn && Account.HasEnvelopes;

    /// <summary>Dotáhne obsah sbírky ze serveru; jen přihlášeně a s odemčeným trezorem.</summary>
    public async Task RefreshContractsAsync()
    {
        // Without sign-in or an unlocked vault it returns quietly and leaves the previous lists as
        // they were.
        if (!Account.IsSignedIn || !Vault.IsUnlocked) return;
        ContractsLoading = true;
        Raise();
        try
        {
            // Success replaces the whole dictionary. A failure keeps the old lists and only sets
            // the error text, and the loading flag is cleared in finally either way.
            ContractLists = await Envelopes.ListsAsync();
            ContractsError = null;
        }
        catch (Exception e)
        {
            ContractsError = HumanError.Text(e);
        }
        finally
        {
            ContractsLoading = false;
            Raise();
        }
    }

    /// <summary>
    /// JumpTo tells the view which page to switch to.
    /// </summary>
    public void ShowContract(WelveLio.Envelope.ContractLink link) { OpenContract = link; JumpTo = "contracts"; Raise(); }

    // ------------------------------------------------------------------

    public void RequestEnvelopeSign(WelveLio.Envelope.EnvelopeStore.Opened opened)
    {
        // The batch intent is cleared so that ConfirmPinAsync takes the envelope path; the opened
        // envelope is kept until the PIN is confirmed.
        _batchAwaitingPin = false;
        if (Tokens.Selected is null) { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }
        _envelopeSign = opened;
        Pin = "";
        ShowPin = true;
        Raise();
    }

    private WelveLio.Envelope.EnvelopeStore.Opened? _envelopeSign;

    /// <summary>
    /// Follows the same pattern as PerformSignAsync: on a last-try error the PIN is kept and a
    /// closure over the same opened envelope becomes the resume.
    /// </summary>
    private async Task PerformEnvelopeSignAsync(WelveLio.Envelope.EnvelopeStore.Opened opened)
    {
        if (Tokens.Selected is not { } identity || Tokens.BackendFor(identity) is not { } backend)
        { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }
        IsSigning = true; Tokens.HoldScans = true; Raise();
        WelveLio.Envelope.EnvelopeDetail? result = null;
        string? error = null;
        var pausedLastAttempt = false;
        try
        {
            SignLog.Line($"envelope sign start backend={backend.Id}");
            result = await Envelopes.SignAsync(opened, identity, backend, Pin,
                Settings.Meta, Settings.Theme);
            SignLog.Line("envelope sign ok");
        }
        catch (TokenException t) when (t.Kind == TokenErrorKind.LastTry)
        {
            SignLog.Line("envelope sign paused: last PIN attempt");
            pausedLastAttempt = true;
        }
        catch (Exception e) { SignLog.Line($"envelope sign fail {e}"); error = HumanError.Text(e); }
        finally
        {
            if (!pausedLastAttempt) Pin = "";
            IsSigning = false; Tokens.HoldScans = false;
            if (pausedLastAttempt) AskLastTry(() => PerformEnvelopeSignAsync(opened));
            Raise();
        }
        // A last-try pause raises no event; the resumed call raises it later.
        if (pausedLastAttempt) return;
        // Exactly one of result and error is set when this runs. The other is null despite the
        // null-forgiving operators, so handlers must check which one they got.
        EnvelopeSigned?.Invoke(result!, error!);
        // Started without awaiting, so the lists refresh in the background after signing.
        _ = RefreshContractsAsync();
    }

    // ------------------------------------------------------------------

    public SignStyle Style { get; set; }
    public AppPhase Phase { get; set; }

    public string? SourcePath { get; set; }
    public string? OriginPath { get; set; }
    public string? SignedPath { get; set; }
    public bool Verified { get; set; }
    public IReadOnlyList<EmbeddedSignature> Signatures { get; set; } = Array.Empty<EmbeddedSignature>();
    public IReadOnlyList<VerifiedSignature> SignedChecks { get; set; } = Array.Empty<VerifiedSignature>();
    public bool SignedVisibly { get; set; } = true;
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
    public string? JumpTo { get; set; }

    public TokenBroker Tokens { get; } = new();
    public SignSettings Settings { get; } = new();
    public AccountSession Account { get; } = new();
    public VaultStore Vault { get; }
    public DocumentHistory History { get; } = new();
    public event Action? Changed;

    private SignMode _pendingMode = SignMode.Automatic;
    private string? _pendingOutput;

    public AppModel()
    {
        // Old copies are purged before any new working copy can be made.
        PurgeInbox();
        Style = Settings.DefaultStyle;
        SignLog.IsRecording = Settings.DiagnosticsEnabled;
        // Vault and Envelopes receive delegates instead of values, so they read the current token
        // and key each time, even after a later sign-in or unlock.
        Vault = new VaultStore(() => Account.Token);
        Envelopes = new(() => Account.Token, () => Vault.UnlockedMasterKey);
        Tokens.Changed += () => Changed?.Invoke();   // karta se objevila/zmizela
        // Combined with the existing delegate instead of replacing it, so handlers attached
        // earlier keep running.
        Account.Changed = Account.Changed + (() =>
        {
            // Odhlášení zamkne i trezor.
            if (!Account.IsSignedIn) { Vault.Lock(); Envelopes.Forget(); }
            Changed?.Invoke();
        });
        // Locking the vault also makes Envelopes forget its state, since it reads the vault's
        // master key.
        Vault.Changed = Vault.Changed + (() => { if (!Vault.IsUnlocked) Envelopes.Forget(); Changed?.Invoke(); });
        // Every settings change re-syncs Style from DefaultStyle, schedules a cloud push and
        // notifies the view.
        Settings.OnChange = () =>
        {
            Style = Settings.DefaultStyle;
            SchedulePush();
            Changed?.Invoke();
        };
        // Runs after each sign-in; the two calls below do the same once at start. Neither call is
        // awaited.
        Account.OnSignedIn = () => { _ = PullSettingsAsync(); _ = RefreshVaultAsync(); };
        _ = PullSettingsAsync();
        _ = RefreshVaultAsync();
    }

    /// <summary>At start and after sign-in, while the Account page's storage switch is on, an enabled
    /// vault whose key this device holds opens with it (EnableIfNeededAsync's path, never a setup).</summary>
    private async Task RefreshVaultAsync()
    {
        // Unlocks only when all four conditions hold, so a vault without a local key is never set
        // up from here.
        await Vault.RefreshAsync();
        if (Settings.VaultVisible && Vault.IsEnabled && Vault.HasLocalKey && !Vault.IsUnlocked) await Vault.UnlockAsync();
    }

    /// <summary>
    /// Každá změna nastavení si vyžádá jeden zápis do cloudu; rychlé změny
    /// za sebou se slijí do jednoho odložného zápisu.
    /// </summary>
    private void SchedulePush()
    {
        // Without a token nothing is scheduled and the unpushed flag is left unchanged.
        if (Account.Token is not { Length: > 0 }) return;
        _unpushed = true;
        // Each call cancels the previous pending delay. Changes at 0, 500 and 900 ms therefore
        // give one push about 1200 ms after the last one.
        _pushWait?.Cancel();
        var wait = new CancellationTokenSource();
        _pushWait = wait;
        _ = PushSoon(wait.Token);
    }

    private async Task PushSoon(CancellationToken cancel)
    {
        try { await Task.Delay(1200, cancel); }
        catch (TaskCanceledException) { return; }
        await PushSettingsAsync();
    }

    private System.Threading.CancellationTokenSource? _pushWait;
    private bool _unpushed;

    private async Task PullSettingsAsync()
    {
        if (Account.Token is not { Length: > 0 }) return;
        // Neodeslané lokální změny jdou do cloudu dřív, než je stažené hodnoty přepíšou.
        if (_unpushed) await PushSettingsAsync();
        // A null result changes nothing. An empty one is answered by uploading the local settings
        // instead of applying nothing.
        var cloud = await Account.PullSettingsAsync();
        if (cloud is null) return;
        if (cloud.Count == 0) { await PushSettingsAsync(); return; }
        // Style and the view are updated only when ApplyCloud returns true.
        if (Settings.ApplyCloud(cloud))
        {
            Style = Settings.DefaultStyle;
            Changed?.Invoke();
        }
    }

    private async Task PushSettingsAsync()
    {
        // The flag is cleared before the upload starts, so a change made during the upload sets it
        // again through SchedulePush.
        _unpushed = false;
        await Account.PushSettingsAsync(Settings.CloudSnapshot());
    }

    /// <summary>Jméno podepisujícího, které vyhraje nad tokenem.</summary>
    public string? StoreShotSigner { get; set; }

    /// <summary>
    /// Precedence: StoreShotSigner, then the CEI holder name, then the common name of a
    /// non-placeholder token, then an account display name that contains no '@', and finally the
    /// fixed "WelveLio".
    /// </summary>
    public string PreviewSignerName
    {
        get
        {
            if (!string.IsNullOrEmpty(StoreShotSigner)) return StoreShotSigner!;
            // For the identity card (CEI) the holder name wins over the certificate common name, if it is
            // non-empty.
            if (Tokens.Selected is { Kind: TokenKind.CeiContact } &&
                WelveLio.Crypto.CeiHolder.Name is { Length: > 0 } holder) return holder;
            if (Tokens.Selected is { IsPlaceholder: false } id) return id.CommonName;
            if (Account.User is { } u && !u.DisplayName.Contains('@')) return u.DisplayName;
            return "WelveLio";
        }
    }

    public void Raise() => Changed?.Invoke();

    /// <summary>
    /// Owner and device token leave the service. Returns false without clearing
    /// the local state when the server keeps the account.
    /// </summary>
    public async Task<bool> DeleteAccountAsync()
    {
        // When the server refuses, false is returned before anything local changes.
        if (!await Account.DeleteAccountAsync()) return false;
        Vault.DiscardLocal();
        Settings.VaultVisible = false;
        Raise();
        return true;
    }

    // ------------------------------------------------------------------
    // Ověřování

    public void ShowVerify(string path)
    {
        CheckPdf(path);
        JumpTo = "verify";
        Raise();
    }

    /// <summary>
    /// Verifies the inbox working copy, not the given file. If copying or verifying throws,
    /// VerifyPath reverts to the given path and the results are emptied.
    /// </summary>
    public void CheckPdf(string path)
    {
        try
        {
            var working = WorkingCopy(path);
            VerifyPath = working;
            VerifyResults = WelveLio.Pdf.SignatureVerifier.Verify(working);
            VerifyError = null;
            SignLog.Line($"verify ok file={Path.GetFileName(working)} sigs={VerifyResults.Count}");
        }
        catch (Exception e)
        {
            SignLog.Line($"verify fail {e.Message}");
            VerifyPath = path;
            VerifyResults = Array.Empty<VerifiedSignature>();
            VerifyError = HumanError.Text(e);
        }

        Raise();
    }

    public void ClearVerify()
    {
        VerifyPath = null; VerifyResults = Array.Empty<VerifiedSignature>(); VerifyError = null;
        Raise();
    }

    // ------------------------------------------------------------------

    public void Open(string path)
    {
        // A non-PDF path is ignored with no message.
        if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException(path);
            // OriginPath decides where the output goes; the working copy is the file that gets
            // signed.
            OriginPath = Path.GetFullPath(path);
            Receive(WorkingCopy(path));
        }
        catch (Exception e)
        {
            SignLog.Line($"open fail {e.Message}");
            ErrorMessage = L10n.Get("error_openFailed"); Raise();
        }
    }

    internal static string WorkingCopy(string path) => WorkingCopy(path, InboxFolder);

    /// <summary>Kopie souboru ve vstupní složce; soubor, který už v ní leží, se nekopíruje znovu.</summary>
    internal static string WorkingCopy(string path, string inbox)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator stops a sibling folder such as "Inbox2\a.pdf" from matching the
        // "Inbox" root.
        var root = Path.GetFullPath(inbox) + Path.DirectorySeparatorChar;
        if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return full;
        var copy = NewInboxPath(Path.GetFileName(path), inbox);
        // The target folder was just created with a new GUID, so refusing to overwrite should
        // never trip.
        File.Copy(path, copy, overwrite: false);
        return copy;
    }

    internal static string NewInboxPath(string fileName, string? inbox = null)
    {
        // The full 32-character GUID gives each copy its own folder, which DiscardWorkingCopy
        // later removes.
        var folder = Path.Combine(inbox ?? InboxFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, Path.GetFileName(fileName));
    }

    private static string InboxFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio", "Inbox");

    /// <summary>Uklidí pracovní kopie starší než den.</summary>
    private static void PurgeInbox()
    {
        try
        {
            if (!Directory.Exists(InboxFolder)) return;
            // The cutoff is one day before now in local time. Files and folders directly in the
            // inbox with an older last write time are deleted, and each failure is swallowed.
            var cutoff = DateTime.Now.AddDays(-1);
            foreach (var file in Directory.GetFiles(InboxFolder))
                if (File.GetLastWriteTime(file) < cutoff) TryDelete(() => File.Delete(file));
            foreach (var dir in Directory.GetDirectories(InboxFolder))
                if (Directory.GetLastWriteTime(dir) < cutoff) TryDelete(() => Directory.Delete(dir, true));
        }
        catch { }
    }

    private static void TryDelete(Action delete)
    {
        try { delete(); }
        catch { }
    }

    /// <summary>Smaže pracovní kopii — jen uvnitř vstupní složky, a s ní i její vlastní podsložku.</summary>
    internal static void DiscardWorkingCopy(string? path)
    {
        // Works only on paths under the inbox root; anything else returns without deleting.
        if (string.IsNullOrEmpty(path)) return;
        var full = Path.GetFullPath(path);
        var root = Path.GetFullPath(InboxFolder) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
        TryDelete(() => File.Delete(full));
        var parent = Path.GetDirectoryName(full);
        if (parent is null) return;
        // A file lying directly in the inbox root is deleted alone; the root itself is never
        // removed.
        if (string.Equals(Path.GetFullPath(parent) + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase)) return;
        // The parent folder is deleted recursively only when it is a direct child of the root, as
        // both copy helpers create. For example, "Inbox\ab12\x.pdf" removes "ab12", while deeper
        // nesting removes the file only.
        if (string.Equals(Path.GetFullPath(Path.GetDirectoryName(parent)!) + Path.DirectorySeparatorChar, root,
                StringComparison.OrdinalIgnoreCase))
            TryDelete(() => Directory.Delete(parent, true));
    }

    /// <summary>
    /// Uses the original location first, then the working path, then an empty string when neither
    /// is set.
    /// </summary>
    private string OutputBesideOrigin() =>
        SaveLocation.Prepare(OriginPath ?? SourcePath ?? "", Settings.SafeSuffix);

    /// <summary>
    /// Resets earlier results for the new file, then chooses invisible signing, automatic
    /// placement, or manual placing with a default stamp.
    /// </summary>
    public void Receive(string path)
    {
        SourcePath = path;
        SignedPath = null;
        Signatures = Array.Empty<EmbeddedSignature>();
        Verified = false;
        // This returns before the Raise below. RequestSign raises on each of its paths once
        // SourcePath is set.
        if (!Settings.VisibleSignature) { RequestSign(SignMode.Invisible); return; }
        if (Style == SignStyle.Auto) RequestSign(SignMode.Automatic);
        else
        {
            Phase = AppPhase.Placing;
            PlaceDefaultStamp();
        }
        Raise();
    }

    /// <summary>Výchozí razítko vpravo dole na poslední straně.</summary>
    public void PlaceDefaultStamp()
    {
        if (SourcePath is not { } source || !File.Exists(source)) return;
        try
        {
            var bytes = File.ReadAllBytes(source);
            var pages = new PdfReader(bytes).PageRefs();
            // Zero-based index of the last page; a document with no pages gives 0.
            var last = Math.Max(0, pages.Count - 1);
            var box = PdfReader.PageBox(bytes, last) ?? (0, 0, 612, 792);
            // The stamp sits 28 units in from the right edge and 28 up from the bottom of the page
            // box. For a box at X 0 with width 600, the left edge is 600 minus the stamp width
            // minus 28.
            SetPlacement(last, new StampRect(box.X + box.Width - StampMetrics.Width - 28.0, box.Y + 28, StampMetrics.Width, StampMetrics.Height));
        }
        catch
        {
            // Any read failure falls back to page 0 at fixed coordinates.
            SetPlacement(0, new StampRect(264, 28, StampMetrics.Width, StampMetrics.Height));
        }
    }

    public void SetPlacement(int page, StampRect rect)
    {
        PendingPage = page;
        PendingStamp = rect;
        Raise();
    }

    public void ConfirmPlacedSign()
    {
        // Without a placed stamp, confirming does nothing.
        if (PendingStamp is not { } rect) return;
        RequestSign(SignMode.Placed(PendingPage, rect));
    }

    public void CancelPlacing()
    {
        Phase = AppPhase.Home;
        // Only an inbox copy is deleted; the original file at OriginPath is left alone.
        DiscardWorkingCopy(SourcePath);
        SourcePath = OriginPath = null;
        PendingStamp = null;
        Raise();
    }

    /// <summary>
    /// Also clears the PIN and the signing results, so nothing from the previous document carries
    /// over.
    /// </summary>
    public void StartOver()
    {
        Phase = AppPhase.Home;
        DiscardWorkingCopy(SourcePath);
        SignedPath = null;
        SourcePath = OriginPath = null;
        Signatures = Array.Empty<EmbeddedSignature>();
        SignedChecks = Array.Empty<VerifiedSignature>();
        Verified = false;
        Pin = "";
        PendingStamp = null;
        Raise();
    }

    public void RequestSign(SignMode mode)
    {
        // Clears the other intents and stores the mode first, so the mode is kept even when this
        // request stops at a token error or a collision.
        _batchAwaitingPin = false;
        _envelopeSign = null;
        _pendingMode = mode;
        if (Tokens.Selected is null) { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }
        if (SourcePath is null) return;
        _pendingOutput = OutputBesideOrigin();
        // When the output already exists, the flow pauses here. KeepBoth, ReplaceExisting or
        // CancelCollision resumes or ends it.
        if (File.Exists(_pendingOutput))
        {
            CollisionName = Path.GetFileName(_pendingOutput);
            Raise();
            return;
        }
        ContinueTowardPin();
    }

    public void KeepBoth()
    {
        // KeepingBoth picks another name. ReplaceExisting keeps the same path, so the signer
        // writes over the existing file.
        if (_pendingOutput is not null) _pendingOutput = SaveLocation.KeepingBoth(_pendingOutput);
        CollisionName = null;
        ContinueTowardPin();
    }

    public void ReplaceExisting()
    {
        CollisionName = null;
        ContinueTowardPin();
    }

    public void CancelCollision()
    {
        CollisionName = null;
        _pendingOutput = null;
        Raise();
    }

    private void ContinueTowardPin()
    {
        if (Tokens.Selected is null) { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }
        Pin = "";
        ShowPin = true;
        Raise();
    }

    /// <summary>PIN zadán: podepíše obálku, dávku nebo jeden soubor — podle toho, co na PIN čekalo.</summary>
    public async Task ConfirmPinAsync()
    {
        ShowPin = false;
        Raise();
        if (_envelopeSign is { } opened)
        {
            _envelopeSign = null;
            await PerformEnvelopeSignAsync(opened);
        }
        else if (TakeBatchPin()) await RunBatchAsync();
        else await PerformSignAsync();
    }

    public async Task PerformSignAsync()
    {
        if (SourcePath is null || Tokens.Selected is not { } identity ||
            Tokens.BackendFor(identity) is not { } backend)
        { ErrorMessage = L10n.Get("error_noToken"); Raise(); return; }

        // A collision-resolved output is used once. Without one, for example after CancelLastTry,
        // the output is computed again beside the original.
        var output = _pendingOutput ?? OutputBesideOrigin();
        _pendingOutput = null;
        IsSigning = true; Tokens.HoldScans = true; Raise();
        try
        {
            SignLog.Line($"sign start backend={backend.Id} identity={identity.CommonName} dest={output}");
            var signed = await PadesSigner.SignAsync(
                new SignRequest(SourcePath!, _pendingMode, identity, Pin,
                    Settings.Meta, Settings.SafeSuffix, Settings.Theme, output,
                    TimestampPolicy.AttemptQualified), backend);
            // Cleared as soon as the signer returns, before the checks that could still throw.
            Pin = "";
            SignedFileCheck.Require(signed);
            SignedPath = signed;
            Signatures = ExistingSignatures.Scan(signed);
            Verified = true;
            // Checks swallows verifier errors and returns an empty list. Verified is true here
            // because Require has already passed.
            SignedChecks = Checks(signed);
            // Only the Invisible kind counts as not visible; Automatic and Placed both show a
            // stamp.
            SignedVisibly = _pendingMode.Kind != SignModeKind.Invisible;
            History.Add(signed, identity.CommonName, Signatures.Count, Verified);
            SignLog.Line($"sign ok verified={Verified} sigs={Signatures.Count}");
            if (Settings.AutoFileSigned) await Vault.FileAsync(signed);
            Phase = AppPhase.Signed;
        }
        catch (TokenException t) when (t.Kind == TokenErrorKind.LastTry)
        {
            SignLog.Line("sign paused: last PIN attempt");
            // The chosen output is restored and the PIN kept, so the resumed call writes to the
            // same place with the same PIN.
            _pendingOutput = output;
            AskLastTry(PerformSignAsync);
        }
        catch (Exception e)
        {
            SignLog.Line($"sign fail {e}");
            // Any other failure drops the PIN, so the next attempt needs it typed again.
            Pin = ""; ErrorMessage = HumanError.Text(e);
        }
        finally { IsSigning = false; Tokens.HoldScans = false; Raise(); }
    }

    public void RevealSigned()
    {
        if (SignedPath is null || !File.Exists(SignedPath)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", $"/select,\"{SignedPath}\"") { UseShellExecute = true });
    }

    private static IReadOnlyList<VerifiedSignature> Checks(string path)
    {
        try { return SignatureVerifier.Verify(path); }
        catch { return Array.Empty<VerifiedSignature>(); }
    }

    public static bool Validate(string path) => SignedFileCheck.NewestIsValid(path);

    public bool ShowLastTry { get; set; }
    private Func<System.Threading.Tasks.Task>? _lastTryResume;

    /// <summary>
    /// Holds a single resume, so a newer call replaces the older one. It does not raise; its
    /// callers do.
    /// </summary>
    private void AskLastTry(Func<System.Threading.Tasks.Task> resume)
    {
        _lastTryResume = resume;
        ShowLastTry = true;
    }

    public async Task ConfirmLastTryAsync()
    {
        ShowLastTry = false;
        var resume = _lastTryResume;
        // Without a parked resume it only clears the PIN, and no Raise follows.
        if (resume is null) { Pin = ""; return; }
        _lastTryResume = null;
        // Permission for the last attempt covers just this one resumed call and is reset in
        // finally even if that call throws.
        LastPinAttempt.Allow();
        try { await resume(); }
        finally { LastPinAttempt.Reset(); }
    }

    /// <summary>
    /// Drops the parked work and the PIN, and resets the last-attempt permission.
    /// </summary>
    public void CancelLastTry()
    {
        ShowLastTry = false;
        _lastTryResume = null;
        LastPinAttempt.Reset();
        Pin = "";
        _pendingOutput = null;     // další pokus má zvolit vlastní místo
        Raise();
    }
}
